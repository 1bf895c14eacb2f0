/*
 * Scatters trees over the trench field and tidies the surrounding scene. PlantTrees first fills a
 * list of 2D (u, v) spots from jittered bands, clusters and corridor rows; the strip, hosto, sereb
 * and marni flags can replace that list or hand it to another generator. Each spot is then
 * filtered against the field edges, bases, houses, trenches and props, and turned into a batched
 * mesh instance with a separate trunk collider, a prefab copy, or a procedural dead tree. The
 * other helpers sample the original ground by raycasts, switch off stray renderers and colliders
 * inside the field, and lower the height grid H.
 */
using System.Collections.Generic;
using UnityEngine;

public static partial class WETrenchField
{
    static void PlantTrees(Transform root, List<GameObject> templates, float F0, float F1, float S0, float S1,
                           System.Random rng, Material bark)
    {
        // Every tree, trunk collider and scatter batch is parented under this holder, so the whole
        // forest sits below root; n counts the trees actually placed and is only used in the final
        // log.
        var holder = new GameObject("WE trees").transform;
        holder.SetParent(root, false);
        int n = 0;

        var scatter = new Scatter();
        var spots = new List<Vector2>();
        // Adds one row of spots along v at a fixed u. Each step is the given step scaled by
        // 0.75–1.25, and u is jittered by up to ±jitter. For example, step 4.2 gives gaps between
        // 3.15 and 5.25.
        System.Action<float, float, float, float, float> band =
            (u, va, vb, step, jitter) =>
            {
                for (float v = va; v <= vb; v += step * (0.75f + 0.5f * (float)rng.NextDouble()))
                    spots.Add(new Vector2(u + ((float)rng.NextDouble() - 0.5f) * 2f * jitter, v));
            };

        for (int side = 0; side < 2; side++)
        {
            // s mirrors the offsets so both sides get the same layout. Side 0 uses F0/S0 with s =
            // +1, and side 1 uses F1/S1 with s = -1.
            float s = side == 0 ? 1f : -1f;
            float ux = side == 0 ? F0 : F1, sux = side == 0 ? S0 : S1;
            // The two bands on the -s side of ux are denser (steps 4.2 and 6.5) than the one on
            // the +s side (step 9). Around sux there are two bands, one 4.8 m either way.
            band(ux - s * 5.2f, -190f, 190f, 4.2f, 0.9f);
            band(ux - s * 8.5f, -190f, 190f, 6.5f, 1.2f);
            band(ux + s * 5.5f, -190f, 190f, 9f, 1f);
            band(sux - s * 4.8f, -182f, 182f, 4.8f, 0.9f);
            band(sux + s * 4.8f, -182f, 182f, 8f, 1f);
        }

        if (villageEdge > 0f)
        {
            // Runs once for v = -villageEdge and once for +villageEdge. It lays one row 3.6 m
            // outward from that line across u = D/2 ± 52, and a second row 3.4 m inward with a 60%
            // chance per step, shifted 1.5 m in u.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                float v = sign * villageEdge;
                for (float u = 0.5f * D - 52f; u <= 0.5f * D + 52f; u += 4f * (0.75f + 0.5f * (float)rng.NextDouble()))
                {
                    spots.Add(new Vector2(u, v + sign * 3.6f + ((float)rng.NextDouble() - 0.5f) * 1.5f));
                    if (rng.NextDouble() < 0.6)
                        spots.Add(new Vector2(u + 1.5f, v - sign * 3.4f + ((float)rng.NextDouble() - 0.5f) * 1.5f));
                }
            }
        }

        for (int i = 0; i < 52; i++)
        {
            var at = new Vector2(Mathf.Lerp(S0 + 6f, F0 - 6f, (float)rng.NextDouble()),
                                 -185f + 370f * (float)rng.NextDouble());
            // The loop bound is redrawn on every test. Round 3 stops if Next(3) returns 0, and
            // round 5 always stops, so each cluster gets 3 to 5 points.
            for (int round = 0; round < 3 + rng.Next(3); round++)
                spots.Add(at + new Vector2((float)rng.NextDouble() * 8f - 4f, (float)rng.NextDouble() * 8f - 4f));
            at = new Vector2(Mathf.Lerp(F1 + 6f, S1 - 6f, (float)rng.NextDouble()),
                             -185f + 370f * (float)rng.NextDouble());
            for (int round = 0; round < 3 + rng.Next(3); round++)
                spots.Add(at + new Vector2((float)rng.NextDouble() * 8f - 4f, (float)rng.NextDouble() * 8f - 4f));
        }

        // Clusters between F0+12 and F1-12. Here the point count is drawn once, so each cluster
        // gets 3 to 6 points within ±5 m of its centre.
        for (int i = 0; i < 110; i++)
        {
            var at = new Vector2(Mathf.Lerp(F0 + 12f, F1 - 12f, (float)rng.NextDouble()),
                                 -188f + 376f * (float)rng.NextDouble());
            int round = 3 + rng.Next(4);
            for (int q = 0; q < round; q++)
                spots.Add(at + new Vector2((float)rng.NextDouble() * 10f - 5f, (float)rng.NextDouble() * 10f - 5f));
        }

        // Le couloir : deux lisières pour les flancs, quelques tiges près de l'axe
        float mid = 0.5f * D;
        // Two edge rows, one at 24–32 m on each side of mid, with v steps of 3.5–6.5 m.
        for (float v = -182f; v <= 182f; v += 5f * (0.7f + 0.6f * (float)rng.NextDouble()))
            for (int sign = -1; sign <= 1; sign += 2)
                spots.Add(new Vector2(mid + sign * (24f + (float)rng.NextDouble() * 8f), v));
        // Every 9 m there is a 50% chance of one stem 5.2 m to either side of mid, shifted 0–4 m
        // forward in v.
        for (float v = -182f; v <= 182f; v += 9f)
            if (rng.NextDouble() < 0.5)
                spots.Add(new Vector2(mid + (rng.NextDouble() < 0.5 ? -1f : 1f) * 5.2f, v + (float)rng.NextDouble() * 4f));

        if (strip)
        {
            // In strip mode every spot built above is discarded, and HostoTreeSpots or
            // StripTreeSpots fills the list from scratch.
            spots.Clear();
            if (hosto) HostoTreeSpots(spots, rng);
            else StripTreeSpots(spots, rng);
        }
        // sereb is checked after strip, so when both are set SerebForest's spots win.
        if (sereb)
        {
            spots.Clear();
            SerebForest(spots, rng);
        }
        else if (marni && MarniDug)
        {
            // The list is not cleared here, so MarniForest receives the spots already built.
            MarniForest(spots, F0, F1, S0, S1, rng);
        }

        // rawSpots drives the one-in-three thinning, and split alternates between the two scatter
        // batches. idx and flips count plain and "we_snag" templates separately for the marni
        // thinning.
        int rawSpots = 0, split = 0, idx = 0, flips = 0;
        var extraScatter = new Scatter();
        foreach (var p in spots)
        {
            // Spots within 14 m of the vMin/vMax ends are dropped before any counter moves.
            if (p.y < vMin + 14f || p.y > vMax - 14f)
                continue;
            // Outside city and marni, every third spot reaching this test is skipped. rawSpots
            // only advances when both flags are false, because of short-circuit evaluation.
            if (!city && !marni && (rawSpots++ % 3) == 2) continue;
            // In urban mode only spots where rawSpots % 3 == 1 survive.
            if (urban && rawSpots % 3 != 1) continue;
            if (urban && NearHouse(p.x, p.y, 3f)) continue;
            if (!city)
            {
                Vector3 pb = World(p.x, p.y, 0f);
                // Outside city, a spot is dropped when the Flat value of its offset to either base
                // is below 24.
                if (Flat(pb - WEScene.BaseUA) < 24f || Flat(pb - WEScene.BaseRU) < 24f) continue;
            }
            if (city && InCityBlocks(p.x, p.y, 8f)) continue;
            if (NearHouse(p.x, p.y, 1.5f)) continue;

            Vector3 pw = World(p.x, p.y, 0f);
            float cliff = HeightAt(pw);
            // The spot is rejected if the ground sits more than 0.25 below y0, if it lies in a
            // trench at either tested width, or if it is within 1.5 of a prop.
            if (cliff < y0 - 0.25f || InTrench(pw, 1.4f) || InTrench(pw, 2.6f) || NearProps(p, 1.5f)) continue;

            var rot = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            // The batched path is taken only when templates exist and the first one has no
            // WETemplateInfo. Otherwise each tree becomes its own GameObject in the else branch.
            if (templates.Count > 0 && !templates[0].GetComponent<WETemplateInfo>())
            {
                var src = templates[rng.Next(templates.Count)];
                if (marni)
                {
                    bool snag = src.name.StartsWith("we_snag");
                    int seen = snag ? flips++ : idx++;
                    // With sereb, snags keep only every third (seen % 3 == 0), and other templates
                    // skip every third (seen % 3 == 2). Without sereb, every odd count is skipped.
                    // For example, counts 0, 1, 2, 3 keep 0 and 2.
                    if (sereb ? (snag ? seen % 3 != 0 : seen % 3 == 2) : seen % 2 == 1)
                        continue;
                }
                var mfO = src.GetComponent<MeshFilter>();
                bool madeArch = src.name.StartsWith("we_");
                if (!madeArch && mfO && mfO.sharedMesh)
                {
                    var be = mfO.sharedMesh.bounds.size;
                    // Only meshes not named "we_" are checked. A mesh whose height is below
                    // HalfBottom times its widest horizontal size is skipped.
                    if (be.y < Mathf.Max(be.x, be.z) * HalfBottom) continue;   // coiffe, pas un arbre
                }
                // Random scale is 0.85–1.2. Templates starting with "we_" that lack "_pk" are
                // further shrunk to 68%.
                float scale = (0.85f + 0.35f * (float)rng.NextDouble())
                              * (madeArch && !src.name.Contains("_pk") ? 0.68f : 1f);
                var mfR = src.GetComponent<MeshFilter>();
                // Footprint radius is the larger horizontal extent, capped at 6, then times scale
                // and 0.7. For example, extents 4 at scale 1 give 2.8. Without a mesh the radius
                // is 0.5.
                float cover = mfR && mfR.sharedMesh
                    ? Mathf.Min(6f, Mathf.Max(mfR.sharedMesh.bounds.extents.x, mfR.sharedMesh.bounds.extents.z)) * scale * 0.7f
                    : 0.5f;
                float relief = cliff;
                // The footprint is sampled every 45° along U/V, and relief keeps the lowest height
                // found, so on a slope the tree is seated at its lowest point.
                for (int k = 0; k < 8; k++)   // 8 échantillons sous l'empreinte
                {
                    float a = k * Mathf.PI * 0.25f;
                    relief = Mathf.Min(relief, HeightAt(pw + (U * Mathf.Cos(a) + V * Mathf.Sin(a)) * cover));
                }
                float aabbBottom = mfR && mfR.sharedMesh ? mfR.sharedMesh.bounds.min.y * scale : 0f;
                // The tree can sink at most 0.6 below the centre height. For example, cliff 10 and
                // relief 9.2 give max(9.2, 9.4) = 9.4, so a "we_" tree lands at 9.28. Other meshes
                // are also raised by their scaled bounds bottom so the mesh base meets the ground
                // 0.25 lower.
                pw.y = madeArch
                    ? Mathf.Max(relief, cliff - 0.6f) - 0.12f
                    : Mathf.Max(relief, cliff - 0.6f) - aabbBottom - 0.25f;
                // "we_" templates within 3 of a house are skipped here entirely: no instance,
                // collider, count or cell.
                if (!madeArch || !NearHouse(p.x, p.y, 3f))
                {
                    if (!Headless)
                    {
                        // split only advances when SplitTrees is set. In each run of ten, the
                        // first three go to the main batch and the other seven go to extraScatter.
                        if (SplitTrees && split++ % 10 >= 3) extraScatter.Add(src, Matrix4x4.TRS(pw, rot, Vector3.one * scale), Zone(pw));
                        else scatter.Add(src, Matrix4x4.TRS(pw, rot, Vector3.one * scale), Zone(pw));
                    }
                    // Rendering is batched, so collision needs its own object. It copies the
                    // template capsule's radius, height and centre onto a static "WE tree trunk"
                    // under holder with the same pose and scale. It is created even when Headless
                    // skips the batch.
                    var coll = src.GetComponent<CapsuleCollider>();
                    if (coll)
                    {
                        var cg = new GameObject("WE tree trunk"); cg.transform.SetParent(holder, false);
                        cg.transform.SetPositionAndRotation(pw, rot);
                        cg.transform.localScale = Vector3.one * scale;
                        var cc = cg.AddComponent<CapsuleCollider>(); cc.radius = coll.radius; cc.height = coll.height; cc.center = coll.center;
                        cg.isStatic = true;
                    }
                    n++;
                    // Marks the 1.5 m cell of the spot in treeCells. For example, u = 4.2 falls in
                    // cell 2.
                    treeCells.Add(CellKey(Mathf.FloorToInt(p.x / 1.5f), Mathf.FloorToInt(p.y / 1.5f)));
                }
            }
            else
            {
                GameObject tr;
                if (templates.Count > 0)
                {
                    var src = templates[rng.Next(templates.Count)];
                    var info = src.GetComponent<WETemplateInfo>();
                    float scale = 0.85f + 0.35f * (float)rng.NextDouble();
                    // Prefab trees sit at ground height plus the template's Foot times scale,
                    // minus 0.2. Foot is 0 when the template has no WETemplateInfo.
                    pw.y = cliff + (info ? info.Foot : 0f) * scale - 0.2f;
                    tr = Object.Instantiate(src, pw, rot * src.transform.rotation, holder);
                    // Scale is taken from the template's world scale, so templates whose own
                    // transform is scaled keep their proportions.
                    tr.transform.localScale = src.transform.lossyScale * scale;
                }
                else
                {
                    // With no templates at all, a procedural dead tree is built, sunk 0.15 below
                    // the ground.
                    pw.y = cliff - 0.15f;
                    tr = DeadTree(holder, pw, rot, rng, bark);
                }
                if (tr) { tr.isStatic = true; n++; treeCells.Add(CellKey(Mathf.FloorToInt(p.x / 1.5f), Mathf.FloorToInt(p.y / 1.5f))); }
            }
        }
        // Both batches are emitted on root's layer. extraScatter stays empty unless SplitTrees is
        // set.
        scatter.Emit(holder, "WE trees", true, root.gameObject.layer);
        extraScatter.Emit(holder, "WE trees extra", true, root.gameObject.layer);
        Debug.Log("[WE] champ de tranchées : " + n + " arbres (" + templates.Count + " modèles de la carte)"
                  + (SplitTrees ? ", dont " + (split - (split + 7) / 10 * 3) + " seulement de près en POTATO" : ""));
    }

    /// <summary>Arbre mort stylisé si la carte est vide d'arbres</summary>
    static GameObject DeadTree(Transform parent, Vector3 at, Quaternion rot, System.Random rng, Material bark)
    {
        // The trunk and its 3–6 branches are merged into one mesh with one material and a capsule
        // collider covering the trunk only.
        var go = new GameObject("WE dead tree");
        go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(at, rot);
        var cyl = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
        float h = 4f + (float)rng.NextDouble() * 5f;
        float rr = 0.12f + (float)rng.NextDouble() * 0.12f;
        var list = new List<CombineInstance>();
        // Unity's built-in cylinder is 2 units tall and 1 wide. Scaling y by h/2 and x/z by 2·rr
        // gives a trunk of height h and radius rr, centred at h/2 so its base rests at the origin,
        // with up to ±3° of lean.
        list.Add(new CombineInstance { mesh = cyl, transform = Matrix4x4.TRS(Vector3.up * h * 0.5f, Quaternion.Euler((float)rng.NextDouble() * 6f - 3f, 0f, (float)rng.NextDouble() * 6f - 3f), new Vector3(rr * 2f, h * 0.5f, rr * 2f)) });
        int nBr = 3 + rng.Next(4);
        for (int i = 0; i < nBr; i++)
        {
            // Branches start at 40–90% of the trunk height. Each one is tilted 35–75° from
            // vertical around a random yaw.
            float from = h * (0.4f + 0.5f * (float)rng.NextDouble());
            float len = 0.8f + KitTop * (float)rng.NextDouble();
            var dir = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 35f + (float)rng.NextDouble() * 40f);
            // Offsetting the centre by half the length along dir puts one end of the branch at its
            // start point. The branch radius is 0.35·rr.
            list.Add(new CombineInstance { mesh = cyl, transform = Matrix4x4.TRS(Vector3.up * from + dir * Vector3.up * len * 0.5f, dir, new Vector3(rr * 0.7f, len * 0.5f, rr * 0.7f)) });
        }
        var mesh = new Mesh { name = "WE dead tree" };
        // With mergeSubMeshes and useMatrices both true, the parts become a single submesh, so one
        // material covers the whole tree.
        mesh.CombineMeshes(list.ToArray(), true, true);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = bark;
        var c = go.AddComponent<CapsuleCollider>();
        c.center = Vector3.up * h * 0.5f; c.radius = rr; c.height = h;
        return go;
    }

    static void Step(string name, System.Action a)
    {
        WEHitch.Mark("carte : " + name);
        // An exception is logged and swallowed, so the closing mark always runs and later steps
        // still execute.
        try { a(); }
        catch (System.Exception e) { Debug.LogError("[WE] champ de tranchées (" + name + ") : " + e); }
        WEHitch.Mark("carte : après " + name);
    }

    // Hauteur d'origine de la colline, lue en rayons verticaux sur une grille de 6 m
    static float[,] SampleOriginal()
    {
        // ceil(range / 6) + 1 nodes make the grid reach at least uMax. For example, a 400 m range
        // gives 68 nodes, the last one at +402.
        int nu0 = Mathf.CeilToInt((uMax - uMin) / 6f) + 1, nv0 = Mathf.CeilToInt((vMax - vMin) / 6f) + 1;
        var g = new float[nu0, nv0];
        for (int i = 0; i < nu0; i++)
            for (int j = 0; j < nv0; j++)
            {
                Vector3 from = World(uMin + i * 6f, vMin + j * 6f, y0 + 150f);
                float best = float.MaxValue;
                // The ray starts 150 above y0 and covers 400 downward, ignoring layers 2 and 8 and
                // triggers.
                foreach (var hit in Physics.RaycastAll(from, Vector3.down, 400f, ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore))
                {
                    // Rigidbody hits and anything under a Keep component are ignored.
                    if (!hit.collider || hit.rigidbody || Keep(hit.collider.transform)) continue;
                    if (Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up)) < 0.6f) continue;   // mur ou face verticale
                    // The lowest remaining hit wins, so roofs or canopies above the ground are
                    // ignored wherever the ray also reaches the ground below.
                    if (hit.point.y < best) best = hit.point.y;
                }
                // With no usable hit the node falls back to y0. Otherwise the height is clamped to
                // y0 ± 6.
                g[i, j] = best == float.MaxValue ? y0 : Mathf.Clamp(best, y0 - 6f, y0 + 6f);
            }
        return g;
    }

    static float OrigAt(float[,] g, float u, float v)
    {
        float x = (u - uMin) / 6f, y = (v - vMin) / 6f;
        // Clamping the index to Length - 2 keeps i+1 and j+1 in range, which requires a grid of at
        // least 2×2. Beyond the grid, the clamped fractions return the edge value.
        int i = Mathf.Clamp(Mathf.FloorToInt(x), 0, g.GetLength(0) - 2), j = Mathf.Clamp(Mathf.FloorToInt(y), 0, g.GetLength(1) - 2);
        float tu = Mathf.Clamp01(x - i), tv = Mathf.Clamp01(y - j);
        return Mathf.Lerp(Mathf.Lerp(g[i, j], g[i + 1, j], tu), Mathf.Lerp(g[i, j + 1], g[i + 1, j + 1], tu), tv);
    }

    /// <summary>Raccord plat autour d'une base</summary>
    static float Flat(float u, float v, float bu) => Mathf.Clamp01((Mathf.Sqrt((u - bu) * (u - bu) + v * v) - 10f) / 12f);


    static Material Mat(Color c)
    {
        var m = new Material(Shader.Find("Standard")) { color = c };
        m.SetFloat("_Glossiness", 0.05f);
        return m;
    }

    static void Wipe()
    {
        // Renderers and colliders are only disabled, never destroyed. Anything whose bounds centre
        // lies at least 12 m inside the field edge is switched off, except Keep objects and
        // particle renderers.
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r || Keep(r.transform)) continue;
            if (r is ParticleSystemRenderer) continue;
            if (city)
            {
                // In city mode, Protected centres and anything wider than 1500 on x are spared.
                if (Protected(r.bounds.center)) continue;
                if (r.bounds.size.x > 1500f) continue;
            }
            if (Inside(r.bounds.center, 0)) r.enabled = false;
        }
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!c || Keep(c.transform)) continue;
            if (city)
            {
                if (Protected(c.bounds.center)) continue;
                if (c.bounds.size.x > 1500f) continue;
            }
            if (Inside(c.bounds.center, 0)) c.enabled = false;
        }
    }

    /// <summary>
    /// True if the transform or any of its ancestors carries one of these components.
    /// </summary>
    static bool Keep(Transform t) =>
        t.GetComponentInParent<DordaLin.WEBasePoint>() || t.GetComponentInParent<DordaLin.WEVehicle>()
        || t.GetComponentInParent<DordaLin.WEBrain>() || t.GetComponentInParent<DordaLin.WESkeleton>()
        || t.GetComponentInParent<Camera>() || t.GetComponentInParent<Canvas>()
        || t.GetComponentInParent<DordaLin.WEBattle>();

    /// <summary>
    /// Unlike Keep, this also covers Rigidbody and WEBone ancestors, plus a component whose own
    /// object is on layer 31.
    /// </summary>
    static bool Dynamic(Component c) =>
        c.GetComponentInParent<Rigidbody>() || c.GetComponentInParent<DordaLin.WEVehicle>()
        || c.GetComponentInParent<DordaLin.WEBrain>() || c.GetComponentInParent<DordaLin.WEBone>()
        || c.GetComponentInParent<DordaLin.WEBasePoint>() || c.GetComponentInParent<Camera>()
        || c.gameObject.layer == 31;

    /// <summary>Retire les murs invisibles et les blocs blancs sans texture autour du champ</summary>
    static void Tidy(Transform root)
    {
        int walls = 0, blanks = 0;
        var names = new HashSet<string>();
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            // Invisible-wall candidates are enabled, solid, non-terrain colliders outside root
            // that are not named "Ground" or "WE " and are not Dynamic.
            if (!c || !c.enabled || c.isTrigger || c is TerrainCollider || c.transform.IsChildOf(root)) continue;
            if (c.name.StartsWith("Ground") || c.name.StartsWith("WE ") || Dynamic(c)) continue;
            if (c.GetComponentInChildren<Renderer>()) continue;
            // A parent with any renderer in its subtree counts as visible, so colliders that sit
            // beside a visible mesh are kept.
            if (c.transform.parent && c.transform.parent.GetComponentInChildren<Renderer>()) continue;
            if (c.GetComponentInParent<LODGroup>() || c.name.Contains("Trunk") || c.name.Contains("Tree")) continue;
            var b = c.bounds;
            // Only wall-sized boxes are removed: at least 1.2 tall and 3 wide, with a centre no
            // more than 68 m beyond the field edges (margin 80 minus the 12 m inset).
            if (b.size.y < 1.2f || Mathf.Max(b.size.x, b.size.z) < 3f || !Inside(b.center, 80f)) continue;
            if (city && Protected(b.center) && Mathf.Max(Mathf.Abs(b.center.x), Mathf.Abs(b.center.z)) < 112f) continue;
            c.enabled = false;
            walls++;
            // The name list is a HashSet capped at 12 entries for walls and 24 overall, so the log
            // stays short and repeated names appear once.
            if (names.Count < 12) names.Add("mur:" + c.name);
        }
        foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (!r || !r.enabled || r.transform.IsChildOf(root)) continue;
            if (r.name.StartsWith("WE ") || r.name.StartsWith("Ground") || Dynamic(r) || r.GetComponentInParent<LODGroup>()) continue;
            if (!Inside(r.bounds.center, 20f)) continue;
            if (city && Protected(r.bounds.center)) continue;
            var mats = r.sharedMaterials;
            // A renderer with no materials is never blank. Null materials are skipped, so one with
            // only null materials stays blank.
            bool blank = mats.Length != 0;
            foreach (var m in mats)
            {
                if (!m) continue;
                Color tint = m.HasProperty("_Color") ? m.color : Color.white;
                bool textured = false;
                foreach (var prop in m.GetTexturePropertyNames())
                    if (m.GetTexture(prop)) { textured = true; break; }
                bool drawable = Headless || (m.shader && m.shader.isSupported);
                string shader = m.shader ? m.shader.name : "";
                // A material keeps the renderer visible if it is textured and drawable, if its
                // luminance is below 0.8, or if it uses a particle, UI or sky shader. For example,
                // grey 0.7 passes, while untextured white scores 1.0 and counts as blank.
                if (textured && drawable || 0.3f * tint.r + 0.59f * tint.g + 0.11f * tint.b < 0.8f
                    || shader.Contains("Particle") || shader.Contains("UI") || shader.Contains("Sky"))
                {
                    blank = false;
                    break;
                }
            }
            if (!blank) continue;
            r.enabled = false;
            // A hidden blank block also loses all colliders on the same object, so it cannot leave
            // an invisible obstacle behind.
            foreach (var cl in r.GetComponents<Collider>()) cl.enabled = false;
            blanks++;
            if (names.Count < 24) names.Add("blanc:" + r.name);
        }
        Debug.Log("[WE] nettoyage de la carte : " + walls + " murs invisibles, " + blanks + " blocs blancs retirés ("
                  + string.Join(", ", new List<string>(names).ToArray()) + ")");
    }

    /// <summary>
    /// Désactive les petites collisions sans rendu visible près des bases, des hameaux et des caisses.
    /// </summary>
    /// <returns>Le nombre de collisions retirées.</returns>
    public static int GhostSweep(Transform root)
    {
        var anchors = new List<Vector3>();
        for (int side = 0; side < 2; side++)
        {
            // Up to six anchors, one base, one hamlet centre and one crate per side. Without any
            // anchor the sweep returns 0 and logs nothing.
            if (WESafeZone.BaseOf(side, out var b)) anchors.Add(b);
            if (HamletCentre(side) is Vector3 h) anchors.Add(h);
            if (WEBaseCrate.Placed[side]) anchors.Add(WEBaseCrate.At[side]);
        }
        if (anchors.Count == 0) return 0;
        int n = 0;
        var zone = new List<string>();
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!c || !c.enabled || c.isTrigger || c is TerrainCollider) continue;
            if (c.name.StartsWith("Ground") || c.name.StartsWith("WE ")) continue;
            if (c.GetComponentInParent<Rigidbody>() || c.GetComponentInParent<DordaLin.WEBrain>()
                || c.GetComponentInParent<DordaLin.WEBone>() || c.GetComponentInParent<WECar>()
                || c.gameObject.layer == 31) continue;
            var b = c.bounds;
            // Only small pieces qualify: at most 6 wide on x and z, and between 0.25 and 4 tall.
            if (b.size.x > 6f || b.size.z > 6f || b.size.y > 4f || b.size.y < 0.25f) continue;
            bool near = false;
            foreach (var a in anchors)
            {
                float dx = b.center.x - a.x, dz = b.center.z - a.z;
                // Distances are compared squared on the horizontal plane, against a 48 m radius.
                if (dx * dx + dz * dz < 48f * 48f) { near = true; break; }
            }
            // A collider is kept if it or its parent has a visible renderer anywhere in its
            // subtree.
            if (!near || Seen(c.transform)) continue;
            if (c.transform.parent && Seen(c.transform.parent)) continue;
            c.enabled = false;
            n++;
            if (zone.Count < 16) zone.Add(c.name + "@" + b.center.ToString("F0"));
        }
        Debug.Log("[WE] bases : " + n + " collisions invisibles retirées (" + string.Join(", ", zone.ToArray()) + ")");
        return n;
    }

    /// <summary>Le transform ou un descendant a encore un rendu visible</summary>
    static bool Seen(Transform t)
    {
        // Counts only enabled, active, non-particle renderers on t or its descendants.
        foreach (var r in t.GetComponentsInChildren<Renderer>())
            if (r && r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)) return true;
        return false;
    }

    static bool Inside(Vector3 w, float margin)
    {
        ToUV(w, out float u, out float v);
        // The field box is inset 12 m, and margin widens it again. With margin 0 only points 12 m
        // inside the edges match, and the bounds are exclusive.
        return u > uMin + 12f - margin && u < uMax - 12f + margin && v > vMin + 12f - margin && v < vMax - 12f + margin;
    }

    static List<Vector2> Zigzag(float u, float va, float vb, float step, float amp)
    {
        var p = new List<Vector2>();
        int k = 0;
        // The 0.01 tolerance keeps vb despite float drift. For example, va 0, vb 10, step 5 gives
        // u+amp, u-amp, u+amp at v = 0, 5, 10.
        for (float v = va; v <= vb + 0.01f; v += step)
        { p.Add(new Vector2(u + ((k & 1) == 0 ? amp : -amp), v)); k++; }
        return p;
    }

    static void Carve(Vector2 p, float radius, System.Func<float, float> depthOf)
    {
        // The loop covers the grid square bounding the circle, with indices clamped to 0..nu and
        // 0..nv.
        int i0 = Mathf.Max(0, Mathf.FloorToInt((p.x - radius - uMin) / Cell));
        int i1 = Mathf.Min(nu, Mathf.CeilToInt((p.x + radius - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((p.y - radius - vMin) / Cell));
        int j1 = Mathf.Min(nv, Mathf.CeilToInt((p.y + radius - vMin) / Cell));
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                float u = uMin + i * Cell, v = vMin + j * Cell;
                float d = Vector2.Distance(new Vector2(u, v), p);
                if (d > radius) continue;
                float depth = depthOf(d);
                // depthOf returns a target height compared directly with H, and H only ever goes
                // down. For example, if one carve sets 3.5, a later overlapping carve of 4 leaves
                // 3.5, so the deepest cut wins.
                if (depth < H[i, j]) H[i, j] = depth;
            }
    }
}
