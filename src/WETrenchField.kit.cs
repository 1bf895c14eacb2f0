/*
 * Lays trench pieces from a mesh kit onto the field's height grid and builds the field's NavMesh.
 * KitReady loads and analyses the pieces once and caches them in kit. KitPlace and Make chain
 * pieces end to end in (u, v) space: each placement returns the exit point where the next piece
 * starts. KitCarve lowers the grid H under each placed piece and fills kitMask, kitDeep, kitTopY
 * and the rim box, which KitRim then reads and resets. KitCut carves plain segments into
 * trenchSegs, RebuildNav turns trenchSegs and kitSegs into cheap area-3 trench floors, and
 * KitReset clears the kit state between builds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public static partial class WETrenchField
{
    /// <summary>Reconstruit le NavMesh du champ : réglages de l'agent et du voxel, fonds des tranchées en zone 3.</summary>
    static void RebuildNav(DordaLin.WEBattle d)
    {
        // When a WENavArea exists, its settings are reused and the component is disabled, so only
        // the bake below produces navigation data.
        var area = Object.FindFirstObjectByType<DordaLin.WENavArea>();
        NavMeshBuildSettings s;
        if (area)
        {
            s = area.Settings();
            area.enabled = false;               // notre passe, pas la sienne
        }
        else
            s = NavMesh.GetSettingsByID(0);     // valeurs de Unity si besoin

        s.overrideVoxelSize = true;
        // city and hosto only choose the voxel size here; a smaller voxel keeps the narrow kit
        // trenches from closing up in the bake.
        s.voxelSize = city ? 0.22f : hosto ? 0.24f : 0.16f;
        if (kitInst.Count > 0)
            s.agentRadius = Mathf.Min(s.agentRadius, 0.30f);   // rayon réduit pour passer dans les boyaux du kit
        s.overrideTileSize = true;              // une seule zone, pas de jointures
        s.tileSize = 128;

        // World maps (u, v) to world space and may rotate it, so the bake bounds come from the
        // world x/z extent of all four corners of the (u, v) rectangle.
        var c = World((uMin + uMax) * 0.5f, (vMin + vMax) * 0.5f, y0);
        var p00 = World(uMin, vMin, 0f); var p10 = World(uMax, vMin, 0f);
        var p01 = World(uMin, vMax, 0f); var p11 = World(uMax, vMax, 0f);
        float W = Mathf.Max(Mathf.Max(p00.x, p10.x), Mathf.Max(p01.x, p11.x))
                - Mathf.Min(Mathf.Min(p00.x, p10.x), Mathf.Min(p01.x, p11.x));
        float L = Mathf.Max(Mathf.Max(p00.z, p10.z), Mathf.Max(p01.z, p11.z))
                - Mathf.Min(Mathf.Min(p00.z, p10.z), Mathf.Min(p01.z, p11.z));

        // The box is 24 m tall and centred on y0, so it spans 12 m above and below the reference
        // height.
        var bounds = new Bounds(new Vector3(c.x, y0, c.z), new Vector3(W, 24f, L));
        if (area)
        {
            // The component's box sits 8 m below y0 and is 20 m tall, so it reaches from y0-18 to
            // y0+2.
            area.transform.position = new Vector3(c.x, y0 - 8f, c.z);
            area.Size = new Vector3(W, 20f, L);
        }

        var sources = new List<NavMeshBuildSource>();
        // The mask -1 - 256 includes every layer except layer 8 (256 is 1 << 8); geometry on that
        // layer never enters the bake.
        NavMeshBuilder.CollectSources(bounds, -1 - 256, NavMeshCollectGeometry.PhysicsColliders, 0,
            new List<NavMeshBuildMarkup>(), sources);
        // Véhicules, os et corps physiques dynamiques bougent : ils ne comptent pas comme obstacles.
        sources.RemoveAll(src => src.component && (src.component.GetComponentInParent<DordaLin.WEVehicle>()
            || src.component.GetComponentInParent<DordaLin.WEBone>()
            || (src.component.GetComponentInParent<Rigidbody>() && !src.component.GetComponentInParent<Rigidbody>().isKinematic)));

        // Fonds des pièces du kit : boîtes de modification de zone.
        foreach (var sg in kitSegs)
        {
            // Each segment is a Vector4: x, y hold the start (u, v) and z, w hold the end. Boxes
            // for segments shorter than 0.2 m are skipped, because dv / len would be undefined.
            var p0 = World(sg.x, sg.y, y0 - 1f); var p1 = World(sg.z, sg.w, y0 - 1f);
            var dv = p1 - p0; dv.y = 0f;
            float len = dv.magnitude; if (len < 0.2f) continue;
            sources.Add(new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.ModifierBox,
                transform = Matrix4x4.TRS((p0 + p1) * 0.5f, Quaternion.LookRotation(dv / len, Vector3.up), Vector3.one),
                size = new Vector3(3.6f, 4f, len + 0.6f),
                area = 3,                            // fond de tranchée
            });
        }

        // Segments creusés hors kit.
        foreach (var sg in trenchSegs)
        {
            // kitSegs are already covered by the wider 3.6 m boxes, so each segment gets only one
            // area-3 box.
            if (kitSegs.Contains(sg)) continue;      // déjà couvert
            // This box is centred in height at the carved floor (y0 - Deep + HalfBottom) and
            // reaches 0.6 m past each end, since its length is len + 1.2.
            var p0 = World(sg.x, sg.y, y0 - Deep + HalfBottom);
            var p1 = World(sg.z, sg.w, y0 - Deep + HalfBottom);
            var dv = p1 - p0;
            dv.y = 0f;
            float len = dv.magnitude;
            if (len < 0.2f) continue;
            sources.Add(new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.ModifierBox,
                transform = Matrix4x4.TRS((p0 + p1) * 0.5f, Quaternion.LookRotation(dv / len, Vector3.up), Vector3.one),
                size = new Vector3(2.3f, 3.4f, len + 1.2f),
                area = 3,                            // fond de tranchée
            });
        }
        // These area costs apply to the whole NavMesh. Plain ground costs four times as much as a
        // trench floor, so agents prefer to walk along the trenches.
        NavMesh.SetAreaCost(0, 4.0f);                // Walkable : plus cher
        NavMesh.SetAreaCost(3, 1.0f);                // zone 3 : fonds de tranchées

        // The new data is added next to any NavMesh data already present, and the voxel and tile
        // settings chosen above apply to the whole bake.
        var data = NavMeshBuilder.BuildNavMeshData(s, sources, bounds, Vector3.zero, Quaternion.identity);
        if (data != null) NavMesh.AddNavMeshData(data);
        else Debug.LogWarning("[WE] champ de tranchées : navigation non construite");
    }

    /// <summary>Remet à zéro l'état du kit.</summary>
    static void KitReset()
    {
        sunk.Clear(); Audit.Clear();
        overlaps = nets = mounds = 0;
        kitFloors.Clear(); kitInst.Clear(); kitSegs.Clear();
        kitH = null; kitMask = null; kitDeep = null; kitTopY = null; kitDist = null;
    }
    /// <summary>Vrai si une case du kit se trouve dans le rayon donné.</summary>
    static bool KitNear(Vector2 uv, float r)
    {
        if (kitMask == null) return false;
        // The loop scans a square of grid nodes, not a circle. Example with Cell 0.5, uv.x - uMin
        // = 3 and r = 1: i0 = 4 and i1 = 8. Indices are clamped to 0..nu, the size of kitMask.
        int i0 = Mathf.Max(0, Mathf.FloorToInt((uv.x - r - uMin) / Cell)), i1 = Mathf.Min(nu, Mathf.CeilToInt((uv.x + r - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((uv.y - r - vMin) / Cell)), j1 = Mathf.Min(nv, Mathf.CeilToInt((uv.y + r - vMin) / Cell));
        for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++) if (kitMask[i, j]) return true;
        return false;
    }
    /// <summary>Vrai si la case est couverte par une pièce du kit.</summary>
    static bool KitHidden(int i, int j) => kitMask != null && kitMask[i, j];

    /// <summary>Charge les pièces de "Resources/DordaLin/Models/Trench" et vérifie que les pièces requises sont là.</summary>
    static bool KitReady()
    {
        // Loading happens only once: a cache that lacks required pieces stays in place, and later
        // calls only repeat the check at the end.
        if (kit == null)
        {
            kit = new Dictionary<string, KitPiece>();
            foreach (var prefab in Resources.LoadAll<GameObject>("DordaLin/Models/Trench"))
            {
                var mf = prefab ? prefab.GetComponent<MeshFilter>() : null;
                if (!mf || !mf.sharedMesh) continue;
                var mr = prefab.GetComponent<MeshRenderer>();
                // The first renderer material found becomes the shared material for every piece.
                if (!kitMat && mr) kitMat = mr.sharedMaterial;
                try
                {
                    // Analyse and the mesh copies below read vertex data, so meshes without CPU
                    // read access are skipped.
                    if (!mf.sharedMesh.isReadable)
                    {
                        Debug.LogWarning($"[WE] tranchées du pack : {prefab.name} illisible");
                        continue;
                    }
                    var pc = new KitPiece { Name = prefab.name, Mesh = mf.sharedMesh };
                    pc.Analyse();
                    kit[prefab.name] = pc;
                }
                catch (System.Exception e) { Debug.LogWarning($"[WE] tranchées du pack : {prefab.name} : {e.Message}"); }
            }
            // The unrotated T piece stays reachable as kit_T_orig before its key is overwritten
            // below.
            if (kit.TryGetValue("kit_Trench_T-junction", out var orig)) kit["kit_T_orig"] = orig;
            // Bloc en T tourné d'un quart de tour et étiré de 1,25 en largeur.
            if (kit.TryGetValue("kit_Trench_T-junction", out orig))
                try
                {
                    var sm = orig.Mesh;
                    var vs = sm.vertices; var nrm = sm.normals; var tan = sm.tangents;
                    // Each vertex (x, y, z) becomes (1.25z, y, -x/1.25): a quarter turn about Y
                    // plus a stretch. Example: (1, 0, 2) becomes (2.5, 0, -0.8).
                    for (int i = 0; i < vs.Length; i++) vs[i] = new Vector3(vs[i].z * 1.25f, vs[i].y, -vs[i].x / 1.25f);
                    // Normals get the inverse-transpose scaling (z/1.25 and x*1.25), so they stay
                    // perpendicular to the stretched surface; they are then normalised.
                    for (int i = 0; i < nrm.Length; i++) nrm[i] = new Vector3(nrm[i].z / 1.25f, nrm[i].y, -nrm[i].x * 1.25f).normalized;
                    for (int i = 0; i < tan.Length; i++)
                    {
                        // Tangents follow the vertex mapping, and w keeps its handedness sign.
                        var tv = new Vector3(tan[i].z * 1.25f, tan[i].y, -tan[i].x / 1.25f).normalized;
                        tan[i] = new Vector4(tv.x, tv.y, tv.z, tan[i].w);
                    }
                    var m = new Mesh { name = "kit_Trench_T-junction", indexFormat = sm.indexFormat };
                    m.vertices = vs; m.normals = nrm; m.uv = sm.uv;
                    // Tangents are copied only when there is one per vertex; otherwise the mesh
                    // has none.
                    if (tan.Length == vs.Length) m.tangents = tan;
                    m.triangles = sm.triangles; m.RecalculateBounds();
                    var pc = new KitPiece { Name = "kit_Trench_T-junction", Mesh = m };
                    pc.Analyse();
                    kit["kit_Trench_T-junction"] = pc;
                }
                catch (System.Exception e) { Debug.LogWarning($"[WE] tranchées du pack : bloc en T : {e.Message}"); }
            // Only keys that start with "trench_" receive a block, chosen by the substring in the
            // name; the kit_ entries themselves stay without one.
            foreach (var kv in kit)    // chaque pièce visible reçoit son bloc du kit
            {
                string key = kv.Key.Contains("Trench_Straight") ? "kit_Trench_Straight" : kv.Key.Contains("Trench_Zigzag") ? "kit_Trench_Zigzag"
                           : kv.Key.Contains("Trench_T-junction") ? "kit_Trench_T-junction" : kv.Key.Contains("Trench_shelter") ? "kit_Trench_shelter" : null;
                if (key != null && kv.Key.StartsWith("trench_") && kit.TryGetValue(key, out var b)) kv.Value.Block = b;
            }
            // The ramp pair is built from the straight pieces and is added only if both exist; the
            // visible ramp gets the kit ramp as its block.
            if (kit.TryGetValue("trench_Trench_Straight_02", out var ra) && kit.TryGetValue("kit_Trench_Straight", out var rk))
                try
                {
                    var rp = ra.Ramp("trench_Ramp"); var rd = rk.Ramp("kit_Ramp");
                    rp.Block = rd;
                    kit[rp.Name] = rp; kit[rd.Name] = rd;
                }
                catch (System.Exception e) { Debug.LogWarning($"[WE] tranchées du pack : rampe : {e.Message}"); }
            Debug.Log($"[WE] tranchées du pack : {kit.Count} pièces{(kit.Count > 0 ? "" : " (anciennes tranchées gardées)")}");
            if (kit.TryGetValue("trench_Trench_Zigzag_01", out var z1))
                Debug.Log($"[WE] tranchées du pack : zigzag {z1.Pitch:F2} m, bouts x {z1.X0:F2} / {z1.X1:F2}, boyau {z1.W0:F2} m, coude {z1.Bend}"
                        + (z1.Block != null ? $", bloc {z1.Block.Pitch:F2} m coude {z1.Block.Bend}" : ", SANS BLOC"));
            if (kit.TryGetValue("trench_Trench_T-junction_01", out z1))
                Debug.Log($"[WE] tranchées du pack : jonction en T {(z1.Branch ? $"branche côté {z1.BSide} à z {z1.BZ:F2}, bord {z1.BEdge:F2}" : "SANS BRANCHE")}"
                        + (z1.Block != null ? $", bloc côté {z1.Block.BSide}" : ""));
        }
        // All six visible pieces must exist and a material must have been found; otherwise the
        // caller gets false and the kit is not used.
        foreach (var need in new[] { "trench_Trench_Zigzag_01", "trench_Trench_Zigzag_02", "trench_Trench_Straight_02", "trench_Trench_T-junction_01", "trench_Trench_shelter", "trench_Ramp" })
            if (!kit.ContainsKey(need)) return false;
        return kitMat != null;
    }
    static KitPiece K(string n) => kit.TryGetValue(n, out var p) ? p : null;

    /// <summary>Hauteur du sol interpolée dans la grille (celle d'avant le kit si elle existe).</summary>
    static float Gpre(Vector2 uv)
    {
        // kitH is used when present, so heights read here ignore the kit's own carving.
        var H2 = kitH ?? H;
        float u = (uv.x - uMin) / Cell, v = (uv.y - vMin) / Cell;
        // i stays at most nu-1, so i+1 is still inside the grid; a and b are clamped as well, so
        // points outside the rectangle take the edge values.
        int i = Mathf.Clamp(Mathf.FloorToInt(u), 0, nu - 1), j = Mathf.Clamp(Mathf.FloorToInt(v), 0, nv - 1);
        float a = Mathf.Clamp01(u - i), b = Mathf.Clamp01(v - j);
        return Mathf.Lerp(Mathf.Lerp(H2[i, j], H2[i + 1, j], a),
                          Mathf.Lerp(H2[i, j + 1], H2[i + 1, j + 1], a), b);
    }

    /// <summary>Hauteur de pose d'une pièce : moyenne de cinq échantillons, moins le haut du kit.</summary>
    static float FloorAt(Vector2 uv)
    {
        float h = 0f;
        for (int p = 0; p < 5; p++)
        {
            // Sample 0 is the point itself, and samples 1-4 lie 2 m away along ±u and ±v.
            Vector2 q = uv + (p == 1 ? new Vector2(2f, 0) : p == 2 ? new Vector2(-2f, 0) : p == 3 ? new Vector2(0, 2) : p == 4 ? new Vector2(0, -2) : Vector2.zero);
            h += Gpre(q);
        }
        // Example: samples 10, 10.4, 9.6, 10 and 10 average to 10, and KitTop is subtracted so the
        // piece's top lands at ground level.
        return h / 5f - KitTop;
    }

    static Vector2 UV(Vector3 w) { ToUV(w, out float u, out float v); return new Vector2(u, v); }

    /// <summary>Pose une pièce (et son bloc) depuis a dans la direction dir, de la hauteur ya à yb.</summary>
    static KitInst KitPlace(KitPiece p, Vector2 a, Vector2 dir, float ya, float yb, bool flip, List<KitInst> list, out Vector2 end, out float endY, float ys = 1f)
    {
        // The horizontal run never drops below 0.5 m, which keeps the tilt bounded for very short
        // pieces.
        float s = Mathf.Max(0.5f, p.Pitch);
        // Example: ya = 0, yb = 1 and s = 2 give atan(0.5) ≈ 26.6°. The negative X rotation in the
        // next line raises the piece's forward end.
        float pitch = Mathf.Atan2(yb - ya, s) * Mathf.Rad2Deg;
        var R0 = Facing(dir) * Quaternion.Euler(-pitch, 0, 0);
        var ki = Make(p, R0, World(a.x, a.y, ya), flip, ys, 1f);
        ki.Kind = "TRENCH_PIECE";
        ki.Carve = true;
        // The exit is the opposite end from the one Make pins to a; end and endY are where the
        // caller lays the next piece.
        var eg = flip ? new Vector3(p.X0, 0f, p.Z0) : new Vector3(p.X1, 0f, p.Z1);
        var WE = ki.M.MultiplyPoint3x4(eg);
        end = UV(WE); endY = WE.y;
        if (p.Block != null)
        {
            bool bflip = flip;
            // A block modelled for the other side is mirrored by toggling its flip.
            if (p.Side != 0 && p.Block.Side != 0 && p.Side != p.Block.Side) bflip = !bflip;
            if (p.Name.Contains("shelter"))
                bflip = flip == (p.W1 < p.W0) ? p.Block.W1 < p.Block.W0 : !(p.Block.W1 < p.Block.W0);
            // The block is set 0.012 m lower, so its surfaces sit just under the visible mesh.
            ki.Block = Make(p.Block, R0, World(a.x, a.y, ya - 0.012f), bflip, ys, 1f);
            // From here on the block collides and carves and the visible piece does neither.
            ki.Block.Both = true; ki.Block.Collide = true; ki.Block.Carve = true; ki.Collide = false; ki.Carve = false;
            // With KitPlain, only the block is drawn, and it acts as the ground.
            if (KitPlain)
            {
                ki.Hidden = true;
                ki.Block.Both = false; ki.Block.Ground = true;
                ki.Block.Kind = "TRENCH_PIECE";
            }
        }
        list.Add(ki);
        return ki;
    }
    /// <summary>Instance d'une pièce dont l'extrémité d'entrée tombe sur le point donné.</summary>
    static KitInst Make(KitPiece p, Quaternion R0, Vector3 at, bool flip, float ys, float xs)
    {
        // A flipped piece is turned 180° about Y and enters through its (X1, Z1) end instead of
        // (X0, Z0).
        var R = flip ? R0 * Quaternion.Euler(0, 180f, 0) : R0;
        var eg = flip ? new Vector3(p.X1 * xs, 0f, p.Z1) : new Vector3(p.X0 * xs, 0f, p.Z0);
        // The translation at - R*eg sends the entry end exactly to at. Its y is 0, so ys does not
        // move it.
        return new KitInst { P = p, M = Matrix4x4.TRS(at - R * eg, R, new Vector3(xs, ys, 1f)), Collide = true, Ys = ys };
    }
    static void KitProp(string name, Vector3 at, Quaternion rot, List<KitInst> list, bool collide = false, float ys = 1f)
    {
        var p = K(name); if (p == null) return;
        // The prop is lifted so that its lowest vertex, scaled by ys, rests on at.y.
        at.y -= p.MinY * ys;
        list.Add(new KitInst { P = p, M = Matrix4x4.TRS(at, rot, new Vector3(1, ys, 1)), Collide = collide, Carve = false, Ys = ys, Kind = "TRENCH_PROP" });
    }

    /// <summary>Creuse la grille le long d'un segment et l'enregistre comme segment de tranchée.</summary>
    static void KitCut(Vector2 a, Vector2 b, float ya, float yb)
    {
        float len = Vector2.Distance(a, b);
        if (len < 0.05f) return;
        // Samples are spaced at most 0.4 cells apart. Example: len 2 with Cell 0.5 gives n = 10,
        // so 11 carve centres.
        int n = Mathf.CeilToInt(len / (Cell * 0.4f));
        for (int i = 0; i <= n; i++)
        {
            float t = (float)i / n;
            float y = Mathf.Lerp(ya, yb, t) - 0.02f;
            // Within 0.65 m of the centre the ground is flat at y. Farther out it rises smoothly
            // by up to 2.2 m over Wall, and beyond that it stays at y + 2.2.
            Carve(Vector2.Lerp(a, b, t), 1.1f, dist => dist <= 0.65f ? y
                : y + 2.2f * Mathf.SmoothStep(0f, 1f, (dist - 0.65f) / Wall));
        }
        // The segment is recorded so that RebuildNav gives it a trench-floor box.
        trenchSegs.Add(new Vector4(a.x, a.y, b.x, b.y));
    }

    /// <summary>Abaisse la grille sous une pièce posée et note ses cases dans les masques du kit.</summary>
    static void KitCarve(KitInst it)
    {
        var p = it.P; var M = it.M; var Mi = M.inverse;
        // The masks are created on first use with one entry per grid node, (nu+1) × (nv+1).
        if (kitMask == null) { kitMask = new bool[nu + 1, nv + 1]; kitDeep = new bool[nu + 1, nv + 1]; kitTopY = new float[nu + 1, nv + 1]; }
        var bd = p.Mesh.bounds;
        float uLo = float.MaxValue, uHi = float.MinValue, vLo = float.MaxValue, vHi = float.MinValue;
        for (int k = 0; k < 4; k++)
        {
            // The footprint is the (u, v) box around the mesh bounds' four x/z corners after
            // transformation; it only limits which nodes are tested.
            var q = UV(M.MultiplyPoint3x4(new Vector3((k & 1) == 0 ? bd.min.x : bd.max.x, 0f, (k & 2) == 0 ? bd.min.z : bd.max.z)));
            uLo = Mathf.Min(uLo, q.x); uHi = Mathf.Max(uHi, q.x);
            vLo = Mathf.Min(vLo, q.y); vHi = Mathf.Max(vHi, q.y);
        }
        int i0 = Mathf.Max(0, Mathf.FloorToInt((uLo - uMin) / Cell)), i1 = Mathf.Min(nu, Mathf.CeilToInt((uHi - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((vLo - vMin) / Cell)), j1 = Mathf.Min(nv, Mathf.CeilToInt((vHi - vMin) / Cell));
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                // Each node is taken at the piece's origin height (M.m13) and brought into the
                // piece's local space to query the mesh there.
                var pw = Mi.MultiplyPoint3x4(World(uMin + i * Cell, vMin + j * Cell, M.m13));
                float yl = p.LowAt(pw.x, pw.z, 0.12f);
                // MaxValue means no surface under the node, and surfaces above 1.65 m local count
                // as outside the trench.
                if (yl == float.MaxValue || yl > 1.65f) continue;
                kitMask[i, j] = true;
                rimI0 = Mathf.Min(rimI0, i); rimI1 = Mathf.Max(rimI1, i);
                rimJ0 = Mathf.Min(rimJ0, j); rimJ1 = Mathf.Max(rimJ1, j);
                // A stored 0 means "unset"; otherwise the highest piece top over the node wins.
                kitTopY[i, j] = Mathf.Max(kitTopY[i, j] == 0f ? float.MinValue : kitTopY[i, j], M.MultiplyPoint3x4(new Vector3(pw.x, KitTop, pw.z)).y);
                if (yl < 1.3f)   // fond de la pièce
                {
                    // Floor nodes go 0.4 m below the piece floor, clamped to at most 0.05 m local.
                    // Where pieces overlap, the lowest value wins.
                    float r = M.MultiplyPoint3x4(new Vector3(pw.x, Mathf.Min(yl, 0.05f), pw.z)).y - 0.4f;
                    H[i, j] = kitDeep[i, j] ? Mathf.Min(H[i, j], r) : r;
                    kitDeep[i, j] = true;
                }
                else if (!kitDeep[i, j])
                    H[i, j] = M.MultiplyPoint3x4(new Vector3(pw.x, yl, pw.z)).y - 0.02f;
            }
    }
    /// <summary>Relève le sol autour des pièces jusqu'au haut de leurs parois.</summary>
    static void KitRim()
    {
        if (kitMask == null) return;
        // The margin covers about 1.2 m and is at least one cell. Example: Cell 0.5 gives m = 3.
        int m = Mathf.Max(1, Mathf.CeilToInt(1.2f / Cell));
        int i0 = Mathf.Max(0, rimI0 - m), i1 = Mathf.Min(nu, rimI1 + m);
        int j0 = Mathf.Max(0, rimJ0 - m), j1 = Mathf.Min(nv, rimJ1 + m);
        // The rim box is reset to empty, so the next call covers only pieces carved after this
        // one. With an empty box, the loop bounds cross and nothing runs.
        rimI0 = rimJ0 = int.MaxValue; rimI1 = rimJ1 = -1;
        for (int I = i0; I <= i1; I++)
            for (int J = j0; J <= j1; J++)
            {
                if (kitMask[I, J]) continue;
                if (dugKeep != null && dugKeep[I, J]) continue;
                float cap = float.MinValue;
                // The ground at each outside node is raised to 0.03 m above the highest kit top
                // within m cells; it is never lowered, and nodes in dugKeep are left alone.
                for (int a = Mathf.Max(0, I - m); a <= Mathf.Min(nu, I + m); a++)
                    for (int c = Mathf.Max(0, J - m); c <= Mathf.Min(nv, J + m); c++)
                        if (kitMask[a, c]) cap = Mathf.Max(cap, kitTopY[a, c]);
                if (cap > float.MinValue && H[I, J] < cap + 0.03f) H[I, J] = cap + 0.03f;
            }
    }
}
