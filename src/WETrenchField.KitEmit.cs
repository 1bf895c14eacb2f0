/*
 * Builds the static trench kit geometry. KitEmit sorts every visible piece instance into 32 m grid
 * cells. It makes one static GameObject per cell, holding combined near, far, tarp and collider
 * meshes, plus a rebuilt ground mesh from GroundPart. Near and far renderers are handed to
 * KitLod.Add, each floor matrix becomes a box collider, and KitSelfTest then raycasts the trench
 * floors and logs what it finds. DugMounds and DugRevet place mound pieces and revetment (panels,
 * stakes, duckboards) along the dug lines using seeded System.Random, so the same seed and the
 * same order of draws give the same layout. PanelMatrix fits a panel mesh to a wall.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class WETrenchField
{
    // Regroupe les pièces du pack par carré de 32 m : près, loin, terre, bâches et collisions
    static void KitEmit(Transform root, int layer)
    {
        // With no instances or no kitMat the method returns at once, so ground, tarps, colliders
        // and floors are skipped too.
        if (kitInst.Count == 0 || !kitMat) return;
        // Each dictionary maps a CellKey of the 32 m grid to that cell's meshes or instances.
        var near = new Dictionary<long, List<CombineInstance>>();
        var far = new Dictionary<long, List<CombineInstance>>();
        var colliders = new Dictionary<long, List<CombineInstance>>();
        var groundCells = new Dictionary<long, List<KitInst>>();
        var tarps = new Dictionary<long, List<CombineInstance>>();
        // Ground pieces get the recoloured path only when groundMix exists and its shader is named
        // "DordaLin/Ground"; otherwise they go into the far mesh with kitMat.
        bool mixGround = groundMix && groundMix.shader && groundMix.shader.name == "DordaLin/Ground";

        foreach (KitInst inst in kitInst)
        {
            // Pieceless or hidden instances add nothing, not even a collider.
            if (inst.P == null || inst.Hidden) continue;
            // Column 3 of the matrix is its translation, so a piece lands wholly in the cell of
            // its origin even if its bounds cross a border.
            Vector3 pos = inst.M.GetColumn(3);
            // FloorToInt keeps negatives in their own cell: x = -5 gives -1, x = 40 gives 1.
            long cell = CellKey(Mathf.FloorToInt(pos.x / 32f), Mathf.FloorToInt(pos.z / 32f));
            var ci = new CombineInstance { mesh = inst.P.Mesh, transform = inst.M };
            // The collider test is separate from the visual branch below, so a colliding piece
            // also gets its tarp, ground, near or far mesh.
            if (inst.Collide) Add(colliders, cell, ci);
            // Test order sets priority: Tarp over Ground, Ground over Both, Both over Far.
            if (inst.Tarp)
            {
                Add(tarps, cell, ci);
            }
            else if (inst.Ground)
            {
                if (mixGround)
                {
                    List<KitInst> list;
                    // Ground instances are kept whole rather than as CombineInstance because
                    // GroundPart reads their vertices and matrix itself.
                    if (!groundCells.TryGetValue(cell, out list)) groundCells[cell] = list = new List<KitInst>();
                    list.Add(inst);
                }
                else
                {
                    Add(far, cell, ci);
                }
            }
            else if (inst.Both)
            {
                // A Both piece gives its Top and Shell meshes to the near set and its full Mesh to
                // the far set, all at the same matrix.
                Add(near, cell, new CombineInstance { mesh = inst.P.Top, transform = inst.M });
                Add(near, cell, new CombineInstance { mesh = inst.P.Shell, transform = inst.M });
                Add(far, cell, ci);
            }
            else
            {
                Add(inst.Far ? far : near, cell, ci);
            }
        }

        int cells = 0, nearTris = 0, farTris = 0;
        // The union of all keys lets a cell holding only colliders, tarps or ground still get an
        // object.
        var keys = new HashSet<long>(near.Keys);
        keys.UnionWith(far.Keys);
        keys.UnionWith(colliders.Keys);
        keys.UnionWith(groundCells.Keys);
        keys.UnionWith(tarps.Keys);

        Material groundMat = null, tarpMat = null;
        // In headless mode neither material is made, so the groundMat and tarpMat checks below
        // skip those parts while colliders are still built.
        if (!Headless & mixGround)
        {
            // A copy, so setting _UseUV does not change the shared groundMix material.
            groundMat = new Material(groundMix) { name = "WE trench ground" };
            groundMat.SetFloat("_UseUV", 1f);
        }
        if (!Headless && tarps.Count > 0)
        {
            // One dark olive Standard material is shared by every tarp part.
            tarpMat = new Material(Shader.Find("Standard")) { name = "WE dugout tarp", color = new Color(0.13f, 0.16f, 0.11f) };
            tarpMat.SetFloat("_Glossiness", 0.08f);
        }

        foreach (long key in keys)
        {
            var go = new GameObject("WE trench kit");
            go.layer = layer;
            go.transform.SetParent(root, false);
            go.isStatic = true;
            List<CombineInstance> l;
            List<KitInst> groundList;
            Renderer nearR = null, farR = null;
            // Headless runs build no near or far renderers either.
            if (!Headless && near.TryGetValue(key, out l))
            {
                int t;
                nearR = Part(go, "near", l, layer, out t);
                nearTris += t;
            }
            if (!Headless && far.TryGetValue(key, out l))
            {
                int t;
                farR = Part(go, "far", l, layer, out t);
                farTris += t;
            }
            if (groundMat && groundCells.TryGetValue(key, out groundList))
            {
                int t;
                GroundPart(go, groundList, groundMat, layer, out t);
                farTris += t;
            }
            if (tarpMat && tarps.TryGetValue(key, out l))
            {
                int t;
                // Part assigns kitMat, which is overwritten here; tarp triangles count toward the
                // near total.
                Part(go, "tarp", l, layer, out t).sharedMaterial = tarpMat;
                nearTris += t;
            }
            if (colliders.TryGetValue(key, out l))
            {
                // The collider mesh uses 32-bit indices, so large cells need not stay under 65535
                // vertices; CombineMeshes merges into one submesh and applies each instance
                // matrix.
                var mesh = new Mesh { name = "WE trench kit collider", indexFormat = IndexFormat.UInt32 };
                mesh.CombineMeshes(l.ToArray(), true, true);
                var col = new GameObject("collider") { layer = layer };
                col.transform.SetParent(go.transform, false);
                col.isStatic = true;
                col.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            // Only cells with a near or far renderer are registered; ground-only, tarp-only and
            // collider-only cells are not.
            if (nearR || farR) KitLod.Add(go.transform, nearR, farR);
            cells++;
        }

        // Each floor matrix becomes a BoxCollider placed at its translation and rotation, with the
        // matrix's lossyScale as the box size.
        foreach (Matrix4x4 m in kitFloors)
        {
            var floor = new GameObject("WE trench floor") { layer = layer };
            floor.transform.SetParent(root, false);
            floor.isStatic = true;
            floor.transform.SetPositionAndRotation(m.GetColumn(3), m.rotation);
            floor.AddComponent<BoxCollider>().size = m.lossyScale;
        }

        Debug.Log("[WE] tranchées du pack 3.2 : " + mounds + " buttes de terre retournée, " + nets + " filets, " + overlaps + " chevauchements, " + Audit.Count + " points de contrôle");
        Debug.Log("[WE] tranchées du pack : " + kitInst.Count + " pièces, blocs et accessoires, " + cells + " carrés, " + nearTris + " triangles de près, " + farTris + " de loin, " + kitFloors.Count + " dalles d'abri");
        // An exception in the self-test is logged as a warning, so the objects already built are
        // kept.
        try
        {
            KitSelfTest();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] tranchées du pack : contrôle " + e.Message);
        }
    }

    // Terre du pack recolorée comme le sol : triangles aplatis, UV projetées, couleur par sommet
    static void GroundPart(GameObject parent, List<KitInst> l, Material mat, int layer, out int tris)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var colors = new List<Color>();
        var tri = new List<int>();

        foreach (KitInst inst in l)
        {
            Vector3[] src = inst.P.Mesh.vertices;
            int[] idx = inst.P.Mesh.triangles;
            Vector3[] nrm = inst.P.Mesh.normals;
            // Source normals only decide winding; if their count differs from the vertex count,
            // each triangle keeps its winding.
            bool hasNormals = nrm.Length == src.Length;
            Matrix4x4 m = inst.M;
            var world = new Vector3[src.Length];
            // Vertices are baked with the instance matrix, so the merged ground mesh needs no
            // per-instance transform.
            for (int i = 0; i < src.Length; i++) world[i] = m.MultiplyPoint3x4(src[i]);

            // The i + 2 bound ignores a trailing incomplete triangle.
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                Vector3 p0 = world[idx[i]];
                Vector3 p1 = world[idx[i + 1]];
                Vector3 p2 = world[idx[i + 2]];
                Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                // Near-zero-area triangles (cross product squared length under 1e-10) are dropped
                // because their normal cannot be normalised.
                if (n.sqrMagnitude < 1e-10f) continue;
                n.Normalize();
                // If the summed source normals point against the winding normal, two corners are
                // swapped and n negated, so winding and normal agree with the source shading.
                if (hasNormals && Vector3.Dot(m.MultiplyVector(nrm[idx[i]] + nrm[idx[i + 1]] + nrm[idx[i + 2]]), n) < 0f)
                {
                    Vector3 tmp = p1;
                    p1 = p2;
                    p2 = tmp;
                    n = -n;
                }
                // Each triangle gets three vertices of its own, giving flat shading; vertex count
                // is three times the triangle count.
                int start = verts.Count;
                foreach (Vector3 p in new[] { p0, p1, p2 })
                {
                    verts.Add(p);
                    normals.Add(n);
                    // The planar UV comes from the dominant normal axis: |n.y| >= 0.7 uses world
                    // XZ, otherwise ZY or XY. For n = (0.8, 0.6, 0), 0.6 < 0.7 and |x| > |z|, so
                    // the UV is (p.z, p.y).
                    uvs.Add(Mathf.Abs(n.y) >= 0.7f ? new Vector2(p.x, p.z)
                        : Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y));
                    float u, v;
                    // Colour is sampled per vertex from GroundMix at the vertex's ToUV position
                    // and height; StripTint is applied only when green is set.
                    ToUV(p, out u, out v);
                    Color col = GroundMix(u, v, p.y);
                    if (green)
                    {
                        Vector2 strip;
                        col = StripTint(col, u, v, p.y, out strip);
                    }
                    colors.Add(col);
                }
                tri.Add(start);
                tri.Add(start + 1);
                tri.Add(start + 2);
            }
        }

        // tris is set before the empty check, so an empty list reports 0 and creates no object.
        tris = tri.Count / 3;
        if (verts.Count == 0) return;
        // 16-bit indices up to 65000 vertices, 32-bit above.
        var mesh = new Mesh { name = "WE trench ground", indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetColors(colors);
        mesh.SetTriangles(tri, 0);
        // UV channel 2 is filled with zeros, one per vertex.
        mesh.SetUVs(2, new List<Vector2>(new Vector2[verts.Count]));
        // Tangents are computed after the UVs and normals they depend on are set.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        var go = new GameObject("ground") { layer = layer };
        go.transform.SetParent(parent.transform, false);
        go.isStatic = true;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
    }

    static void Add(Dictionary<long, List<CombineInstance>> d, long key, CombineInstance ci)
    {
        List<CombineInstance> l;
        // The list for a key is created on first use.
        if (!d.TryGetValue(key, out l)) d[key] = l = new List<CombineInstance>();
        l.Add(ci);
    }

    static Renderer Part(GameObject parent, string name, List<CombineInstance> l, int layer, out int tris)
    {
        // 32-bit indices let a cell's combined mesh exceed 65535 vertices.
        var mesh = new Mesh { name = "WE trench kit " + name, indexFormat = IndexFormat.UInt32 };
        mesh.CombineMeshes(l.ToArray(), true, true);
        mesh.RecalculateBounds();
        // mesh.triangles holds the indices of the single merged submesh, so dividing by 3 gives
        // the triangle count.
        tris = mesh.triangles.Length / 3;
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        go.isStatic = true;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = kitMat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        // The renderer is returned so the caller can swap its material or pass it to KitLod.
        return mr;
    }

    // Sonde le fond des boyaux : terre restée dans le passage, ou vide sous les pieds
    static void KitSelfTest()
    {
        // SyncTransforms pushes the just-created colliders' transforms to physics before the
        // raycasts run in the same frame.
        Physics.SyncTransforms();
        int points = 0, earth = 0, empty = 0;
        var samples = new List<string>();
        var perPiece = new Dictionary<string, int>();

        foreach (KitInst inst in kitInst)
        {
            if (inst.P == null) continue;
            // && binds tighter than ||, so the probe covers Both pieces and Ground pieces of Kind
            // "TRENCH_PIECE".
            if (!(inst.Both || inst.Ground && inst.Kind == "TRENCH_PIECE")) continue;
            if (inst.P.Low == null) continue;
            KitPiece piece = inst.P;
            // Every third Low cell is probed, 0.6 m apart at 0.2 m per cell, and only cells whose
            // Low value is at most 0.1.
            for (int x = 0; x < piece.GW; x += 3)
                for (int z = 0; z < piece.GH; z += 3)
                {
                    if (piece.Low[x, z] > 0.1f) continue;
                    // The grid point is built in piece space at y = 0, then moved to world space
                    // by the instance matrix.
                    Vector3 p = inst.M.MultiplyPoint3x4(new Vector3(piece.GX + x * 0.2f, 0f, piece.GZ + z * 0.2f));
                    points++;
                    RaycastHit hit;
                    // The ray starts 1.45 m above the point and runs 3 m down, to 1.55 m below, on
                    // all layers and ignoring triggers; no hit counts as empty.
                    if (!Physics.Raycast(p + Vector3.up * 1.45f, Vector3.down, out hit, 3f, -1, QueryTriggerInteraction.Ignore))
                    {
                        empty++;
                        RaycastHit under;
                        // For an empty point, a 1.2 m upward ray from 1 m below looks for a
                        // surface that is only hit from underneath; failing that, CheckSphere
                        // tests whether the probe started inside a collider. The label becomes
                        // part of the per-piece key.
                        Count(perPiece, piece.Name + (Physics.Raycast(p - Vector3.up * 1f, Vector3.up, out under, 1.2f, -1, QueryTriggerInteraction.Ignore)
                            ? " (vide, fond à l'envers : " + under.collider.name + ")"
                            : Physics.CheckSphere(p + Vector3.up * 1.45f, 0.05f) ? " (vide, départ dans un objet)" : " (vide)"));
                        // At most six samples are kept, shared between empty and earth results.
                        if (samples.Count < 6) samples.Add("vide " + p.ToString("F0"));
                    }
                    else if (hit.collider.name.StartsWith("WE ground") && hit.point.y > p.y - 0.05f)
                    {
                        // A hit counts as earth when the collider name starts with "WE ground" and
                        // the hit is no more than 5 cm below the point; a hit 0.3 m above is
                        // logged as "+0.30".
                        earth++;
                        Count(perPiece, piece.Name);
                        if (samples.Count < 6) samples.Add("terre " + p.ToString("F0") + " +" + (hit.point.y - p.y).ToString("F2"));
                    }
                }
        }

        var byPiece = new List<string>();
        foreach (KeyValuePair<string, int> kv in perPiece) byPiece.Add(kv.Key + " " + kv.Value);
        Debug.Log("[WE] tranchées du pack : contrôle du fond : " + points + " points, " + earth + " avec de la terre dans le boyau, " + empty + " vides"
            + (samples.Count > 0 ? " (" + string.Join(" ; ", samples) + ")" : "")
            + (byPiece.Count > 0 ? " | par pièce : " + string.Join(", ", byPiece) : ""));
    }

    static void Count(Dictionary<string, int> d, string k)
    {
        int n;
        // TryGetValue leaves n at 0 for a new key, so the first count is 1.
        d.TryGetValue(k, out n);
        d[k] = n + 1;
    }

    // Buttes de sacs de terre le long des tranchées creusées, des deux côtés
    static void DugMounds(int line0, int seed, List<KitInst> list)
    {
        if (!KitReady()) return;
        // The seed is derived as seed * 31 + 7; adding or removing any draw below shifts every
        // later placement.
        var rnd = new System.Random(seed * 31 + 7);
        // Only lines from line0 onward are processed.
        for (int li = line0; li < dugLines.Count; li++)
        {
            List<Vector2> line = dugLines[li];
            float len = 0f;
            for (int i = 1; i < line.Count; i++) len += Vector2.Distance(line[i - 1], line[i]);

            for (int side = -1; side <= 1; side += 2)
            {
                // The first mound starts 2.5 to 4.5 m along the line, and mounds stop 2.5 m before
                // the end.
                float s = 2.5f + (float)rnd.NextDouble() * 2f;
                while (s < len - 2.5f)
                {
                    string[] names = rnd.NextDouble() < 0.55 ? MoundLong : MoundShort;
                    KitPiece piece = K(names[rnd.Next(names.Length)]);
                    if (piece == null)
                    {
                        // A missing piece advances 2 m; the draws already taken still count.
                        s += 2f;
                        continue;
                    }
                    Bounds b = piece.Mesh.bounds;
                    // The mesh's Z extent is its length along the trench and its X extent its
                    // depth away from it.
                    float length = b.size.z;
                    float depth = b.size.x;
                    Vector2 at, dir;
                    Along(line, s + length * 0.5f, out at, out dir);
                    // Left normal of the line direction, negated for side -1.
                    Vector2 side2 = new Vector2(-dir.y, dir.x) * side;
                    // Offset from the centreline is 1.5 m plus half the depth plus 0 to 0.5 m; a 1
                    // m deep mound sits 2.0 to 2.5 m out.
                    Vector2 p = at + side2 * (1.4999999f + depth * 0.5f + (float)rnd.NextDouble() * 0.5f);
                    // The 70% draw is always taken, even when a later check rejects the spot.
                    bool place = rnd.NextDouble() < 0.7;
                    foreach (Vector2 end in dugEnds)
                        if (Vector2.Distance(end, at) < 3.5f) place = false;
                    // The inner edge, 0.45 depth back toward the trench, is rejected if NearDug
                    // finds a dug line within 1.4 m.
                    if (place && NearDug(p - side2 * depth * 0.45f, 1.3999999f)) place = false;
                    if (place && (NearHouse(p.x, p.y, 2f) || OnRoad(p.x, p.y, 2f))) place = false;
                    if (place)
                    {
                        float ys = 0.7f + (float)rnd.NextDouble() * 0.6f;
                        // Height comes from Gpre when kitH exists, else from HeightAt.
                        float h = kitH != null ? Gpre(p) : HeightAt(World(p.x, p.y, 0f));
                        Vector3 pos = World(p.x, p.y, h - 0.14f);
                        // Sunk 0.14 m, then raised by -MinY scaled by ys so the mesh bottom sits
                        // at that level: MinY -0.2 and ys 1 lift it 0.2 m.
                        pos.y -= piece.MinY * ys;
                        // Yaw follows the line with ±5° jitter, and half the mounds are turned
                        // 180°.
                        Quaternion rot = Facing(dir) * Quaternion.Euler(0f, (float)rnd.NextDouble() * 10f - 5f + (rnd.NextDouble() < 0.5 ? 180f : 0f), 0f);
                        list.Add(new KitInst
                        {
                            P = piece,
                            M = Matrix4x4.TRS(pos, rot, new Vector3(0.9f + (float)rnd.NextDouble() * 0.3f, ys, 1f)),
                            Collide = false,
                            Carve = false,
                            Ground = true,
                            Ys = ys,
                            Kind = "TRENCH_MOUND"
                        });
                        dugMounds++;
                    }
                    // Spacing uses the unscaled length plus a 0.3 to 1.9 m gap, whether or not the
                    // mound was placed.
                    s += length + 0.3f + (float)rnd.NextDouble() * 1.6f;
                }
            }
        }
    }

    // Habillage des tranchées creusées : panneaux de planches, tôles, piquets et caillebotis
    static void DugRevet(Scatter sc)
    {
        // When MegaRevet returns true, none of this runs.
        if (MegaRevet(sc)) return;
        if (!KitReady()) return;

        var panels = new List<GameObject>();
        foreach (string name in new[] { "kit_Wooden_side_planks_01", "kit_Wooden_side_planks_02", "kit_Wooden_side_planks_03" })
        {
            // Only prefabs found in Resources with a MeshFilter on their root are used.
            var go = Resources.Load<GameObject>("DordaLin/Models/Trench/" + name);
            if (go && go.GetComponent<MeshFilter>()) panels.Add(go);
        }
        var boards = new List<GameObject>();
        foreach (string name in new[] { "kit_Wooden_floor_planks_01", "kit_Wooden_floor_planks_02" })
        {
            var go = Resources.Load<GameObject>("DordaLin/Models/Trench/" + name);
            if (go && go.GetComponent<MeshFilter>()) boards.Add(go);
        }
        MakeRevetTemplates();
        RevetSpots.Clear();
        // The fixed seed gives the same revetment for the same lines.
        var rnd = new System.Random(5113);
        // The lean is atan2(0.1575, 1.6), about 5.6°.
        float lean = Mathf.Atan2(0.1575f, 1.6f) * Mathf.Rad2Deg;

        foreach (List<Vector2> line in dugLines)
        {
            float len = 0f;
            for (int i = 1; i < line.Count; i++) len += Vector2.Distance(line[i - 1], line[i]);
            // Per-side run state: steps left, kind (0 is planks) and model index.
            var runLeft = new int[2];
            var runKind = new int[2];
            var runModel = new int[2];

            // One step every 1.72 m, from 2.2 m in to 2.2 m before the end.
            for (float s = 2.2f; s < len - 2.2f; s += 1.72f)
            {
                Vector2 at, dir;
                Along(line, s, out at, out dir);
                Vector2 normal = new Vector2(-dir.y, dir.x);
                bool nearEnd = false;
                foreach (Vector2 end in dugEnds)
                    if (Vector2.Distance(end, at) < 7.6f) nearEnd = true;

                for (int side = 0; side < 2; side++)
                {
                    int sign = side == 0 ? -1 : 1;
                    if (runLeft[side] <= 0)
                    {
                        // A new run starts away from ends with a 7% chance per step and lasts one
                        // or two steps.
                        if (nearEnd || rnd.NextDouble() > 0.07) continue;
                        runLeft[side] = 1 + rnd.Next(2);
                        // This draw is discarded; removing it would change every later choice.
                        rnd.NextDouble();
                        if (panels.Count == 0)
                        {
                            runLeft[side] = 0;
                            continue;
                        }
                        runKind[side] = 0;
                        runModel[side] = rnd.Next(Mathf.Max(1, panels.Count));
                    }
                    runLeft[side]--;
                    // A run that reaches the 7.6 m end zone is cut short.
                    if (nearEnd)
                    {
                        runLeft[side] = 0;
                        continue;
                    }

                    // face points from this side's wall toward the inside of the trench.
                    Vector2 face = -normal * sign;
                    bool blocked = false;
                    // Points 0.9 m either way along the line, 2.25 m behind the wall, are checked;
                    // a nearby dug line ends the run.
                    foreach (float off in new[] { -0.9f, 0f, 0.9f })
                    {
                        if (NearDug(at + dir * off - face * 2.25f, 1.5999999f))
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (blocked)
                    {
                        runLeft[side] = 0;
                        continue;
                    }

                    float floorY = HeightAt(World(at.x, at.y, 0f));
                    Vector2 top = at - face * 1.9499999f;
                    // Height is the ground 1.95 m out minus the floor, clamped to 0.8–2.2 m, times
                    // 0.78–0.90: a 1.5 m step at 0.8 gives 1.2 m.
                    float height = Mathf.Clamp(HeightAt(World(top.x, top.y, 0f)) - floorY, 0.8f, 2.2f) * (0.78f + 0.12f * (float)rnd.NextDouble());
                    Vector3 dirW = (U * dir.x + V * dir.y).normalized;
                    Vector3 faceW = (U * face.x + V * face.y).normalized;
                    Quaternion tilt = Quaternion.AngleAxis(-(lean + (float)rnd.NextDouble() * 4f - 2f), dirW);
                    Vector3 upW = tilt * Vector3.up;
                    // If the tilted up axis leans toward the trench, the tilt is redone at +lean
                    // without jitter, so the top rests back against the wall.
                    if (Vector3.Dot(upW, faceW) > 0f)
                    {
                        tilt = Quaternion.AngleAxis(lean, dirW);
                        upW = tilt * Vector3.up;
                    }
                    Vector3 faceT = tilt * faceW;
                    // The foot is 0.83 m from the centreline toward the wall and 2 cm above the
                    // floor.
                    Vector3 foot = World(at.x, at.y, floorY + 0.02f) - faceW * 0.83f;
                    Vector3 mid = foot + upW * height * 0.5f;

                    if (runKind[side] == 0)
                    {
                        GameObject model = panels[runModel[side] % panels.Count];
                        // PanelMatrix scales the panel's longest side to 1.06 × 1.6 ≈ 1.7 m, close
                        // to the 1.72 m step.
                        sc.Add(model, PanelMatrix(model.GetComponent<MeshFilter>().sharedMesh.bounds, mid, dirW, upW, faceT, 1.06f, height), Zone(mid));
                        revPanels++;
                        // Up to 12 spots are kept, from panels 1, 10, 19 and so on.
                        if (RevetSpots.Count < 12 && revPanels % 9 == 1)
                            RevetSpots.Add(new KeyValuePair<string, Vector3[]>("planks", new[] { mid, faceT }));
                    }
                    else
                    {
                        Quaternion roll = Quaternion.AngleAxis((float)rnd.NextDouble() * 6f - 3f, faceT);
                        sc.Add(corrTpl, Matrix4x4.TRS(mid + faceT * 0.015f, Quaternion.LookRotation(faceT, roll * upW),
                            new Vector3(1.75f, height * (0.9f + 0.15f * (float)rnd.NextDouble()), 1f)), Zone(mid));
                        revSheets++;
                        if (RevetSpots.Count < 12 && revSheets % 9 == 1)
                            RevetSpots.Add(new KeyValuePair<string, Vector3[]>("sheet", new[] { mid, faceT }));
                    }

                    // The stake is 0.86 m along from the foot and 5 cm out, height + 0.3 m long;
                    // its bottom ends about 0.15 m below the foot.
                    Vector3 stake = foot + dirW * 0.86f + faceT * 0.05f;
                    sc.Add(stakeTpl, Matrix4x4.TRS(stake + upW * (height + 0.2f) * 0.5f - Vector3.up * 0.1f, Quaternion.LookRotation(dirW, upW),
                        new Vector3(0.07f, height + 0.3f, 0.07f)), Zone(stake));
                }
            }

            // Duckboards need loaded board models and DugBoardsOn.
            if (boards.Count > 0 && DugBoardsOn)
            {
                for (float s = 3.5f; s < len - 3.5f; s += 3.4f)
                {
                    // One try every 3.4 m with a 24% chance; the draw comes before the end check.
                    if (rnd.NextDouble() > 0.24) continue;
                    Vector2 at, dir;
                    Along(line, s, out at, out dir);
                    bool nearEnd = false;
                    foreach (Vector2 end in dugEnds)
                        if (Vector2.Distance(end, at) < 8f) nearEnd = true;
                    if (nearEnd) continue;

                    Vector2 a = at - dir * 1.5f;
                    Vector2 b = at + dir * 1.5f;
                    float ha = HeightAt(World(a.x, a.y, 0f));
                    float hb = HeightAt(World(b.x, b.y, 0f));
                    float hm = HeightAt(World(at.x, at.y, 0f));
                    // Skipped when the ends differ by over 0.3 m or the middle dips more than 0.12
                    // m below the higher end: ha 0, hb 0.2, hm 0.05 gives 0.15, so it is skipped.
                    if (Mathf.Abs(ha - hb) > 0.3f || Mathf.Max(ha, hb) - hm > 0.12f) continue;

                    Vector3 wa = World(a.x, a.y, ha);
                    Vector3 wb = World(b.x, b.y, hb);
                    Vector3 fwd = (wb - wa).normalized;
                    GameObject model = boards[rnd.Next(boards.Count)];
                    Bounds bounds = model.GetComponent<MeshFilter>().sharedMesh.bounds;
                    // Raised by half the end difference plus 2.5 cm, so the board clears the
                    // higher end.
                    Vector3 pos = (wa + wb) * 0.5f + Vector3.up * (Mathf.Max(0f, Mathf.Max(ha, hb) - (ha + hb) * 0.5f) + 0.025f);
                    Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(0f, (float)rnd.NextDouble() * 4f - 2f, 0f);
                    // Translating by -bounds.center centres the mesh on pos.
                    sc.Add(model, Matrix4x4.TRS(pos, rot, Vector3.one) * Matrix4x4.Translate(-bounds.center), Zone(pos));
                    revBoards++;
                    // Board spots share the list with a cap of 14.
                    if (RevetSpots.Count < 14 && revBoards % 9 == 1)
                        RevetSpots.Add(new KeyValuePair<string, Vector3[]>("boards", new[] { pos, Vector3.up }));
                }
            }
        }
        Debug.Log("[WE] tranchées creusées habillées : " + revPanels + " panneaux de planches, " + revSheets + " tôles, " + revBoards + " caillebotis, " + dugMounds + " buttes de terre");
    }

    // Couche un panneau : son axe le plus mince face au boyau, le plus long le long du tracé
    static Matrix4x4 PanelMatrix(Bounds b, Vector3 mid, Vector3 dirW, Vector3 upW, Vector3 faceW, float width, float height)
    {
        Vector3 size = b.size;
        // Index of the smallest extent; ties favour x, then y.
        int thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
        int longest = -1;
        for (int i = 0; i < 3; i++)
        {
            if (i == thin) continue;
            if (longest < 0 || size[i] > size[longest]) longest = i;
        }
        // The three indices sum to 3, so this is the remaining axis.
        int other = 3 - thin - longest;
        Vector3 ax = Vector3.zero, ay = Vector3.zero, az = Vector3.zero;
        ax[longest] = 1f;
        ay[other] = 1f;
        az[thin] = 1f;
        // dirW is flipped so that Cross(dirW, upW) points along faceW.
        if (Vector3.Dot(Vector3.Cross(dirW, upW), faceW) < 0f) dirW = -dirW;

        Matrix4x4 basis = Matrix4x4.identity;
        basis.SetColumn(0, ToV4(dirW));
        basis.SetColumn(1, ToV4(upW));
        basis.SetColumn(2, ToV4(faceW));
        Matrix4x4 pick = Matrix4x4.identity;
        // pick sends the mesh's longest axis to x, other to y and thin to z; basis then maps these
        // to dirW, upW and faceW.
        pick.SetRow(0, ToV4(ax));
        pick.SetRow(1, ToV4(ay));
        pick.SetRow(2, ToV4(az));
        // Longest side scales to width × 1.6 and other to height, thickness unchanged; the 0.1
        // floor avoids dividing by tiny sizes. A 2 m panel at width 1.06 scales by 0.848.
        Matrix4x4 scale = Matrix4x4.Scale(new Vector3(width * 1.6f / Mathf.Max(0.1f, size[longest]), height / Mathf.Max(0.1f, size[other]), 1f));
        // Applied right to left: centre the mesh, reorder axes, scale, orient, move to mid.
        Matrix4x4 m = Matrix4x4.Translate(mid) * basis * scale * pick * Matrix4x4.Translate(-b.center);
        // pick can be a reflection: thin 0, longest 2, other 1 swaps x and z, giving determinant
        // -1. Mirroring along the longest axis first brings the determinant back to positive.
        if (m.determinant < 0f)
        {
            Vector3 flip = Vector3.one;
            flip[longest] = -1f;
            m = Matrix4x4.Translate(mid) * basis * scale * pick * Matrix4x4.Scale(flip) * Matrix4x4.Translate(-b.center);
        }
        return m;
    }
}
