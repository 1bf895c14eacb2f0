/*
 * Builds the town and city dressing for the trench field. The planners (PlanTown, PlanUrban)
 * decide where buildings, play equipment and houses go and write into shared static lists
 * (housePads, townPads, outskirts) and townSide, which Hamlets reads. PlanUrban also adds houses
 * to the caller's village list and digs street craters. PlaceCity and PlaceTown turn plans into
 * scene objects, adding far-distance box impostors through Impostor unless Headless. Strip appends
 * quads to shared vertex and index lists and MeshObject bakes those lists into one static mesh, so
 * the lists are cleared between meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class WETrenchField
{
    // the first material in the scene whose name holds one of the keys, else a plain one of the fallback colour
    static Material SceneMat(string[] keys, Color fallback)
    {
        // Every renderer in the scene is scanned on each call, unsorted, so when several materials
        // match, which one is returned is not fixed.
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            if (r && r.sharedMaterial) { string n = r.sharedMaterial.name;
                // A case-insensitive substring test; the first renderer whose material matches any
                // key ends the search.
                foreach (string k in keys) if (n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return r.sharedMaterial; }
        // Reached when no material name holds any key, including a scene with no renderers.
        return Mat(fallback);
    }

    /// <summary>A flat two-sided ribbon from a to b, w wide, cut in ~6m pieces: it follows the ground
    /// (or sits at yFix when flatY), lifted by lift.</summary>
    static void Strip(List<Vector3> vs, List<int> ts, Vector2 a, Vector2 b, float w, float lift, bool flatY, float yFix)
    {
        // Pieces shorter than 0.1 add nothing, which also keeps the division by len below away
        // from zero.
        Vector2 dir = b - a; float len = dir.magnitude; if (len < 0.1f) return;
        // The direction turned a quarter and scaled to half the width: a=(0,0), b=(10,0), w=4
        // gives dir=(10,0) and nrm=(0,2).
        Vector2 nrm = new Vector2(-dir.y, dir.x) / len * (w * 0.5f);

        // A 10m run gives 2 pieces of 5m, and a 0.5m run still gives 1, so the ribbon can bend
        // with the ground at each cut.
        int segs = Mathf.Max(1, Mathf.CeilToInt(len / 6f));
        for (int s = 0; s < segs; s++)
        {
            Vector2 p0 = a + dir * (s / (float)segs), p1 = a + dir * ((s + 1) / (float)segs);
            // The base index is taken before adding this piece's corners, so the triangles below
            // address only these four vertices even when vs already holds earlier strips.
            int i = vs.Count;
            foreach (Vector2 q in new[] { p0 - nrm, p0 + nrm, p1 + nrm, p1 - nrm })
            {
                Vector3 wq = World(q.x, q.y, 0f);
                // With flatY the ground is ignored and every corner sits at yFix, as the river
                // surface does.
                wq.y = (flatY ? yFix : HeightAt(wq)) + lift;
                vs.Add(wq);
            }
            ts.Add(i); ts.Add(i + 1); ts.Add(i + 2); ts.Add(i); ts.Add(i + 2); ts.Add(i + 3);          // up
            ts.Add(i); ts.Add(i + 2); ts.Add(i + 1); ts.Add(i); ts.Add(i + 3); ts.Add(i + 2);          // down
        }
    }
    /// <summary>
    /// Bakes the vertex and index lists into one static object with a filter and renderer, plus a
    /// collider sharing the same mesh only when collide is set.
    /// </summary>
    static GameObject MeshObject(Transform parent, string name, List<Vector3> vs, List<int> ts, Material m, int layer, bool collide = false)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false); go.layer = layer;
        // 16-bit indices reach only 65535, so larger vertex lists switch to 32-bit indices.
        var mesh = new Mesh { name = name, indexFormat = vs.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(vs); mesh.SetTriangles(ts, 0);
        // All normals point straight up, which lights these flat ribbons like the ground beneath
        // them.
        var up = new Vector3[vs.Count]; for (int i = 0; i < up.Length; i++) up[i] = Vector3.up;
        mesh.normals = up; mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
        if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        go.isStatic = true;
        return go;
    }

    /// <summary>
    /// Instantiates every cityPlan entry, then, outside Headless, adds streets, river, rails,
    /// sleepers and bridges. The boxes dictionary lives for the whole loop, so each template's
    /// impostor mesh is built once and shared.
    /// </summary>
    static void PlaceCity(Transform root, int layer)
    {
        var cityRoot = new GameObject("WE city").transform; cityRoot.SetParent(root, false);
        var boxes = new Dictionary<GameObject, Mesh>();
        foreach (var whereTo in cityPlan)
        {
            Vector3 at = World(whereTo.U, whereTo.V, y0 - 0.15f);
            var go = GameObject.Instantiate(whereTo.Tpl, at, Quaternion.LookRotation(whereTo.Face, Vector3.up), cityRoot);
            go.name = whereTo.Tpl.name; go.isStatic = true;
            // A failed impostor only logs a warning; that building keeps its full renderers and
            // gets no LOD group.
            if (!Headless) try { Impostor(go, whereTo.Tpl, boxes); } catch (Exception e) { Debug.LogWarning("[WE] Bakhmout : LOD " + e.Message); }
        }
        // Headless runs skip all generated meshes but still get bridge colliders, since a null
        // material makes Bridges switch renderers off.
        if (Headless) { Bridges(cityRoot, layer, null); return; }

        // _Glossiness is the Standard shader's smoothness, so the tarmac reads as matte.
        var tarmac = Mat(new Color(.27f, .27f, .26f)); tarmac.SetFloat("_Glossiness", .12f);
        var vs = new List<Vector3>(); var ts = new List<int>();
        // roads packs each street as (x,y) start and (z,w) end, with roadW[r] its width; the two
        // lists are read by the same index. Streets lie 0.04 above the ground.
        for (int r = 0; r < roads.Count; r++) Strip(vs, ts, new Vector2(roads[r].x, roads[r].y), new Vector2(roads[r].z, roads[r].w), roadW[r], .04f, false, 0);
        MeshObject(cityRoot, "WE city streets", vs, ts, tarmac, layer, false);

        var water = Mat(new Color(.3f, .37f, .38f)); water.SetFloat("_Glossiness", .85f);   // wet grey-green, a glint of water
        // Clearing the shared lists keeps each MeshObject call to its own geometry.
        vs.Clear(); ts.Clear();
        // The river is built in 6m steps along v, each strip joining RiverU at both ends, 11 wide
        // and flat at y0-1.05. The last step can pass vMax: vMin=0, vMax=10 gives steps at 0 and
        // 6, the last ending at 12.
        for (float v = vMin; v < vMax; v += 6f)
            Strip(vs, ts, new Vector2(RiverU(v), v), new Vector2(RiverU(v + 6f), v + 6f), 11f, 0f, true, y0 - 1.05f);
        MeshObject(cityRoot, "WE river water", vs, ts, water, layer, false);

        var steel = Mat(new Color(.32f, .30f, .28f)); steel.SetFloat("_Glossiness", .5f);
        var timber = Mat(new Color(.22f, .18f, .14f));
        vs.Clear(); ts.Clear();
        // Each rail is 0.09 wide and lifted 0.22, the two 1.5 apart across RailV, stopping 2m
        // short of both u edges.
        foreach (float f in new[] { -.75f, +.75f })                 // the two rails
            Strip(vs, ts, new Vector2(uMin + 2f, RailV + f), new Vector2(uMax - 2f, RailV + f), .09f, .22f, false, 0);
        MeshObject(cityRoot, "WE rails", vs, ts, steel, layer, false);
        vs.Clear(); ts.Clear();
        // One sleeper every 1.3m, 2.5 long across the rails and lifted 0.12, below the rails'
        // 0.22.
        for (float u = uMin + 2f; u < uMax - 2f; u += 1.3f)
            Strip(vs, ts, new Vector2(u, RailV - 1.25f), new Vector2(u, RailV + 1.25f), .25f, .12f, false, 0);    // sleepers
        MeshObject(cityRoot, "WE sleepers", vs, ts, timber, layer, false);

        var concrete = Mat(new Color(.5f, .49f, .46f));
        Bridges(cityRoot, layer, concrete);
    }

    /// <summary>A <see cref="LODGroup"/> per placed building: its own renderers up close, then a plain box the
    /// colour of its kind (one mesh per template, shared) from 0.008 of the screen, then culled.</summary>
    static void Impostor(GameObject go, GameObject tpl, Dictionary<GameObject, Mesh> boxes)
    {
        // Without renderers there is nothing to hand over from, so no LOD group is added.
        var rends = go.GetComponentsInChildren<Renderer>();
        if (rends.Length == 0) return;
        // The box mesh is cached per template, so every copy of a building shares one mesh.
        if (!boxes.TryGetValue(tpl, out Mesh box))
        {
            Vector3 s = SizeOf(tpl);
            box = new Mesh { name = tpl.name + " far" };
            // The box is centred on the pivot in x and z and rises from 0 to 96% of the template's
            // height.
            float hx = s.x * .5f, hz = s.z * .5f, h = s.y * .96f;
            var vs2 = new List<Vector3>(); var ns2 = new List<Vector3>(); var ts2 = new List<int>();
            // Each face gets four vertices of its own sharing normal n, so the box stays
            // flat-shaded. Five faces are built and the bottom is left open.
            Action<Vector3, Vector3, Vector3, Vector3, Vector3> q = (a, b, c, d, n) => { int i = vs2.Count;
                vs2.Add(a); vs2.Add(b); vs2.Add(c); vs2.Add(d); for (int j = 0; j < 4; j++) ns2.Add(n);
                ts2.Add(i); ts2.Add(i + 1); ts2.Add(i + 2); ts2.Add(i); ts2.Add(i + 2); ts2.Add(i + 3); };
            q(new Vector3(-hx, 0, hz), new Vector3(-hx, h, hz), new Vector3(hx, h, hz), new Vector3(hx, 0, hz), Vector3.forward);
            q(new Vector3(hx, 0, -hz), new Vector3(hx, h, -hz), new Vector3(-hx, h, -hz), new Vector3(-hx, 0, -hz), Vector3.back);
            q(new Vector3(hx, 0, hz), new Vector3(hx, h, hz), new Vector3(hx, h, -hz), new Vector3(hx, 0, -hz), Vector3.right);
            q(new Vector3(-hx, 0, -hz), new Vector3(-hx, h, -hz), new Vector3(-hx, h, hz), new Vector3(-hx, 0, hz), Vector3.left);
            q(new Vector3(-hx, h, -hz), new Vector3(-hx, h, hz), new Vector3(hx, h, hz), new Vector3(hx, h, -hz), Vector3.up);
            box.SetVertices(vs2); box.SetNormals(ns2); box.SetTriangles(ts2, 0); box.RecalculateBounds();
            boxes[tpl] = box;
        }
        // Both impostor materials are made on first use and then shared by every impostor.
        if (!impostorGray) { impostorGray = Mat(new Color(.56f, .55f, .52f)); impostorBrick = Mat(new Color(.50f, .31f, .26f)); }
        var lod2 = new GameObject("far"); lod2.transform.SetParent(go.transform, false);
        lod2.AddComponent<MeshFilter>().sharedMesh = box;
        var fr = lod2.AddComponent<MeshRenderer>();
        // Intact Building03 templates get the brick colour, ruined ones and all others the grey.
        fr.sharedMaterial = tpl.name.Contains("Building03") && !tpl.name.Contains("Ruined") ? impostorBrick : impostorGray;
        fr.shadowCastingMode = ShadowCastingMode.Off;
        var group = go.AddComponent<LODGroup>();
        // Full renderers show until the building fills less than 0.032 of the screen height when
        // hosto (0.22 otherwise), then the box down to 0.008, and below that nothing.
        group.SetLODs(new[] { new LOD(hosto ? .032f : .22f, rends), new LOD(.008f, new[] { fr }) });
        group.RecalculateBounds();
    }

    /// <summary>A deck with two railings wherever a street running along U crosses the river. Without a
    /// material the colliders stay and the renderers are switched off.</summary>
    static void Bridges(Transform parent, int layer, Material concrete)
    {
        // Only streets of constant v (y and w within 0.1) qualify, and only when the river's u at
        // that v lies between their ends: a street (0,50)-(200,50) with RiverU(50)=120 gets a deck
        // at (120,50).
        for (int r = 0; r < roads.Count; r++)
        {
            Vector4 road = roads[r];
            if (Mathf.Abs(road.y - road.w) > 0.1f) continue;
            float v = road.y;
            float u = RiverU(v);
            if (u < Mathf.Min(road.x, road.z) || u > Mathf.Max(road.x, road.z)) continue;
            // The deck runs 1m past the street on each side.
            float width = roadW[r] + 2f;
            var deck = GameObject.CreatePrimitive(PrimitiveType.Cube);
            deck.name = "WE bridge";
            deck.transform.SetParent(parent, false);
            deck.transform.position = World(u, v, y0 - 0.2f);
            // The deck's local z points along U, so its HamletBack length set next runs along U.
            deck.transform.rotation = Quaternion.LookRotation(U, Vector3.up);
            deck.transform.localScale = new Vector3(width, 0.5f, HamletBack);
            deck.layer = layer;
            deck.isStatic = true;
            var dr = deck.GetComponent<Renderer>();
            // CreatePrimitive cubes carry a BoxCollider, so a disabled renderer still leaves a
            // walkable deck.
            if (concrete) dr.sharedMaterial = concrete; else dr.enabled = false;
            foreach (int side in new[] { -1, 1 })
            {
                var rail = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rail.name = "WE bridge railing";
                rail.transform.SetParent(deck.transform, false);
                // Railings are children of the scaled deck, so ±0.47 sits just inside each edge of
                // the width and a local height of 2.2 on a 0.5 deck gives 1.1m; their width is
                // 0.04 of the deck's.
                rail.transform.localPosition = new Vector3(side * 0.47f, KitTop, 0f);
                rail.transform.localScale = new Vector3(0.04f, 2.2f, 1f);
                var rr = rail.GetComponent<Renderer>();
                if (concrete) rr.sharedMaterial = concrete; else rr.enabled = false;
            }
        }
    }

    /// <summary>
    /// SerebWall when sereb is set, otherwise a fixed 165.
    /// </summary>
    static float MarniWall => sereb ? SerebWall : 165f;

    /// <summary>Four invisible 60m walls round the city: the U edges 8m in, the V edges at the field's wall
    /// when marni, else 8m in.</summary>
    static void CityBorder(Transform root)
    {
        var border = new GameObject("WE city border").transform;
        border.SetParent(root, false);
        float vMid = (vMin + vMax) * 0.5f;
        float uMid = (uMin + uMax) * 0.5f;
        // With marni the two v walls sit at ±MarniWall instead of 8m inside the v range.
        float vNear = marni ? -MarniWall : vMin + 8f;
        float vFar = marni ? MarniWall : vMax - 8f;
        // The first two walls stand 8m in from the u edges and span the full v range; the last two
        // span the full u range. Each is centred 15 above y0 and 60 tall, so it covers y0-15 to
        // y0+45.
        foreach (var side in new[] {
            new { At = World(uMin + 8f, vMid, y0 + 15f), Along = V, Len = vMax - vMin },
            new { At = World(uMax - 8f, vMid, y0 + 15f), Along = V, Len = vMax - vMin },
            new { At = World(uMid, vNear, y0 + 15f), Along = U, Len = uMax - uMin },
            new { At = World(uMid, vFar, y0 + 15f), Along = U, Len = uMax - uMin } })
        {
            var wall = new GameObject("WE border");
            wall.transform.SetParent(border, false);
            wall.transform.SetPositionAndRotation(side.At, Quaternion.LookRotation(side.Along, Vector3.up));
            // Only a collider is added, so the walls block without being drawn; the box's long
            // side follows the Along direction set by LookRotation.
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 60f, side.Len);
            wall.isStatic = true;
        }
    }

    /// <summary>World bounds of every renderer under t (particles aside), and how many there were.</summary>
    static Bounds Combined(Transform t, out int count)
    {
        // The start is a zero box at t's position, replaced by the first renderer's bounds so t's
        // position is not forced inside; with no renderers this zero box comes back with count 0.
        var b = new Bounds(t.position, Vector3.zero);
        bool first = true;
        count = 0;
        // Inactive children count too.
        foreach (var r in t.GetComponentsInChildren<Renderer>(true))
        {
            if (!r || r is ParticleSystemRenderer) continue;
            if (first) { b = r.bounds; first = false; } else b.Encapsulate(r.bounds);
            count++;
        }
        return b;
    }

    /// <summary>A behaviour-free copy of a scene object under the holder, with its foot and radius noted.</summary>
    static GameObject Capture(Transform src, Bounds b)
    {
        // Instantiate parents the copy under holder, so its world pose is set afterwards. Setting
        // localScale to lossyScale matches the source's world scale only when holder is unscaled.
        var copy = UnityEngine.Object.Instantiate(src.gameObject, holder);
        copy.transform.SetPositionAndRotation(src.position, src.rotation);
        copy.transform.localScale = src.lossyScale;
        var info = copy.AddComponent<WETemplateInfo>();
        // The drop from the pivot to the bottom of the bounds.
        info.Foot = src.position.y - b.min.y;
        // The horizontal half-diagonal: extents 3 and 4 give 5.
        info.Radius = Mathf.Sqrt(b.extents.x * b.extents.x + b.extents.z * b.extents.z);
        // Every other behaviour, inactive ones included, is destroyed at once, so the copy runs no
        // logic.
        foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb && !(mb is WETemplateInfo)) UnityEngine.Object.DestroyImmediate(mb);
        return copy;
    }

    // the hamlets' roads: the side away from the town, or both when there is none
    static float[] Hamlets()
    {
        // townSide above zero puts the hamlet at -135 only, below zero at 135 only; 0 (no town
        // planned) gives both.
        if (townSide > 0) return new[] { -135f };
        if (townSide < 0) return new[] { 135f };
        return new[] { -135f, 135f };
    }

    /// <summary>The town on one side of the road at v = ±135: blocks along both kerbs, a square with play
    /// equipment (z ≥ 100 marks a free yaw), and outlying houses further out.</summary>
    static List<KeyValuePair<GameObject, Vector3>> PlanTown(float F0, float F1, System.Random rng, List<GameObject> houses)
    {
        // townSide, townPads and outskirts restart on each call, while housePads is only added to.
        var plan = new List<KeyValuePair<GameObject, Vector3>>();
        townSide = 0;
        townPads.Clear();
        outskirts.Clear();
        List<GameObject> town = WEModels.Town();
        // With no town models the plan is empty and townSide stays 0.
        if (town.Count == 0) return plan;
        // The town side follows the sign of V's x component.
        townSide = Vector3.Dot(V, Vector3.right) >= 0f ? 1 : -1;
        float road = townSide * 135f;
        float mid = 0.5f * D;
        float square = Mathf.Lerp(F0, F1, townSide > 0 ? 0.55f : Wall);
        // The kerb rows span at most 100m around mid and keep 14m from F0 and F1: F0=0, F1=300,
        // D=300 give 100 to 200.
        float f0 = Mathf.Max(F0 + 14f, mid - 50f);
        float f1 = Mathf.Min(F1 - 14f, mid + 50f);
        int pick = 0;
        for (int side = -1; side <= 1; side += 2)
        {
            float at = f0;
            int tries = 0;
            // The second side jumps 5 more templates, so the two kerbs do not repeat the same
            // sequence.
            pick += side > 0 ? 5 : 0;
            // Each side stops after 60 tries even when the row is not yet full.
            while (at < f1 && tries++ < 60)
            {
                GameObject tpl = town[pick % town.Count];
                pick++;
                var info = tpl.GetComponent<WEModelInfo>();
                Vector3 size = info ? info.Size : tpl.GetComponent<MeshFilter>().sharedMesh.bounds.size;
                float w = size.x;
                float d = Mathf.Min(size.z, 24f);
                // A building too wide for the space left is skipped for the next template during
                // the first 40 tries, then the side ends.
                if (at + w > f1)
                {
                    if (tries <= 40) continue;
                    break;
                }
                float u = at + w * 0.5f;
                // 11m is kept clear around the square: with square=150, w=20 and at=135, u=145 is
                // within 21, so at jumps to max(137, 161)=161.
                if (Mathf.Abs(u - square) < w * 0.5f + 11f)
                {
                    at = Mathf.Max(at + 2f, square + 11f);
                    continue;
                }
                // Each building is set back 6m plus half its depth (capped at 24m) plus up to
                // 1.5m, on the kerb given by townSide*side.
                float v = road + townSide * side * (6f + d * 0.5f + (float)rng.NextDouble() * 1.5f);
                // z stores the facing sign ±1, which PlaceTown uses to turn the building toward
                // the road.
                plan.Add(new KeyValuePair<GameObject, Vector3>(tpl, new Vector3(u, v, townSide * side)));
                // Pads carry the half-diagonal of the footprint as radius.
                var pad = new Vector3(u, v, Mathf.Sqrt(w * w + d * d) * 0.5f);
                housePads.Add(pad);
                townPads.Add(pad);
                // Gaps between buildings run 3 to 7m.
                at += w + 3f + (float)rng.NextDouble() * 4f;
            }
        }

        List<GameObject> play = WEModels.Play();
        // The square is reserved with a 13m pad at the road line.
        var squarePad = new Vector3(square, road, 13f);
        housePads.Add(squarePad);
        townPads.Add(squarePad);
        if (play.Count > 0)
        {
            // Offsets are (along u, across v), the v part flipped by townSide; at most ten play
            // models are placed and any beyond are left out.
            Vector2[] spots = {
                new Vector2(-7f, 9f), new Vector2(-1.5f, 10.5f), new Vector2(NoDigMargin, 9f), new Vector2(-6f, 14.5f), new Vector2(1f, 15.5f),
                new Vector2(7f, 14f), new Vector2(-7f, -9f), new Vector2(-1f, -10.5f), new Vector2(5f, -9f), new Vector2(0f, -15f) };
            for (int k = 0; k < play.Count && k < spots.Length; k++)
            {
                Vector2 o = spots[k];
                float yaw = (float)rng.NextDouble() * 360f;
                // z=100+yaw lies in [100,460), well above the ±1 facing signs, and PlaceTown tests
                // for it with z ≥ 99.
                plan.Add(new KeyValuePair<GameObject, Vector3>(play[k], new Vector3(square + o.x, road + townSide * o.y, 100f + yaw)));
            }
        }

        if (houses != null && houses.Count > 0)
        {
            // Outlying houses start from the fourth house model and run 4m past the kerb rows at
            // both ends.
            int next = 3;
            float at = f0 - 4f;
            while (at < f1 + 4f)
            {
                GameObject house = houses[next++ % houses.Count];
                float r = Mathf.Clamp(RadiusOf(house), 2f, 8f);
                float u = at + r;
                // Set back 168m plus 0.6r plus up to 2m: r=5 gives 171 to 173 on the town side.
                float v = townSide * (168f + r * 0.6f + (float)rng.NextDouble() * 2f);
                // A house close to an existing pad or reaching past 186 is dropped, but at still
                // advances, leaving a gap.
                if (!NearHouse(u, v, 1.5f) && Mathf.Abs(v) + r < 186f)
                {
                    outskirts.Add(new KeyValuePair<GameObject, Vector3>(house, new Vector3(u, v, townSide)));
                    housePads.Add(new Vector3(u, v, r));
                }
                at = u + r + 4f + (float)rng.NextDouble() * 5f;
            }
        }
        Debug.Log("[WE] champ de tranchées : ville de " + plan.Count + " immeubles et jeux, " + outskirts.Count + " maisons autour (côté " + (townSide > 0 ? "+" : "-") + "V)");
        return plan;
    }

    /// <summary>
    /// Five fixed points, built anew on each call; E's u is SerebWall.
    /// </summary>
    static Dictionary<string, Vector2> UrbanSpots()
    {
        var spots = new Dictionary<string, Vector2>();
        spots.Add("A", new Vector2(60f, -40f));
        spots.Add("B", new Vector2(150f, 0f));
        spots.Add("C", new Vector2(240f, 40f));
        spots.Add("D", new Vector2(105f, -120f));
        spots.Add("E", new Vector2(SerebWall, 120f));
        return spots;
    }

    /// <summary>
    /// A box test with an 11m margin: spot B (150,0) and a centre (165,5) with halves 5 and 4
    /// match, since 15&lt;16 and 5&lt;15.
    /// </summary>
    static bool NearUrbanPoint(float uc, float vc, float halfU, float halfV)
    {
        foreach (var spot in UrbanSpots())
            if (Mathf.Abs(uc - spot.Value.x) < halfU + 11f && Mathf.Abs(vc - spot.Value.y) < halfV + 11f) return true;
        return false;
    }

    /// <summary>The urban grid: blocks along the inner streets, houses along the outer ones (into village),
    /// the blocks between the cross streets, the spots kept clear, and shell craters in the streets.</summary>
    static List<KeyValuePair<GameObject, Vector3>> PlanUrban(System.Random rng, List<GameObject> houses, List<KeyValuePair<GameObject, Vector3>> village, Props props)
    {
        var plan = new List<KeyValuePair<GameObject, Vector3>>();
        // The urban layout always uses the + side and restarts townPads and outskirts.
        townSide = 1;
        townPads.Clear();
        outskirts.Clear();
        List<GameObject> town = WEModels.Town();
        var blocks = new List<Vector2>();         // (u0,u1) between the cross streets
        // Blocks leave 16m around each cross street and 18m at both ends: cross streets 100 and
        // 200 with D=300 give (18,92), (108,192), (208,282).
        float start = 18f;
        foreach (float cross in UrbanCross)
        {
            blocks.Add(new Vector2(start, cross - 8f));
            start = cross + 8f;
        }
        blocks.Add(new Vector2(start, D - 18f));

        int nextTown = 0, nextHouse = 0, towers = 0, homes = 0;
        foreach (float street in UrbanStreets)
        {
            // Streets within 80 of the centre line get tall blocks, the others houses.
            bool core = Mathf.Abs(street) < 80f;
            for (int side = -1; side <= 1; side += 2)
                foreach (Vector2 block in blocks)
                {
                    // On streets beyond ±100 the outer side skips the block at that end: u below
                    // 30 for +, past D-30 for -.
                    if (side > 0 && street > 100f && block.x < 30f) continue;
                    if (side < 0 && street < -100f && block.y > D - 30f) continue;
                    float at = block.x + (float)rng.NextDouble() * 3f;
                    int tries = 0;
                    // 40 tries per block and side cap the filling.
                    while (at < block.y && tries++ < 40)
                    {
                        // A core street without town models falls through to houses.
                        if (core && town.Count > 0)
                        {
                            GameObject tpl = town[nextTown++ % town.Count];
                            var info = tpl.GetComponent<WEModelInfo>();
                            Vector3 size = info ? info.Size : tpl.GetComponent<MeshFilter>().sharedMesh.bounds.size;
                            float w = size.x;
                            float d = Mathf.Min(size.z, 24f);
                            // Unlike PlanTown, a building that does not fit ends the block at
                            // once.
                            if (at + w > block.y) break;
                            float u = at + w * 0.5f;
                            float v = street + side * (6f + d * 0.5f + (float)rng.NextDouble() * 1.2f);
                            // Near a kept-clear spot the cursor slides 6m and the next template is
                            // tried.
                            if (NearUrbanPoint(u, v, w * 0.5f, d * 0.5f)) { at += 6f; continue; }
                            plan.Add(new KeyValuePair<GameObject, Vector3>(tpl, new Vector3(u, v, side)));
                            var pad = new Vector3(u, v, Mathf.Sqrt(w * w + d * d) * 0.5f);
                            housePads.Add(pad);
                            townPads.Add(pad);
                            towers++;
                            at += w + 3f + (float)rng.NextDouble() * 4f;
                        }
                        else
                        {
                            // An empty house list stops the block; the list must not be null.
                            if (houses.Count <= 0) break;
                            GameObject house = houses[nextHouse++ % houses.Count];
                            float r = Mathf.Clamp(RadiusOf(house), 2f, 9f);
                            float u = at + r;
                            if (u + r > block.y) break;
                            // Houses sit 5m plus their radius plus up to 1.5m off the street.
                            float v = street + side * (5f + r + (float)rng.NextDouble() * 1.5f);
                            if (NearUrbanPoint(u, v, r, r) || NearHouse(u, v, 1.5f)) { at += 4f; continue; }
                            // Houses go to the caller's village list, not to the returned plan.
                            village.Add(new KeyValuePair<GameObject, Vector3>(house, new Vector3(u, v, side)));
                            housePads.Add(new Vector3(u, v, r));
                            homes++;
                            at = u + r + 3f + (float)rng.NextDouble() * 4f;
                        }
                    }
                }
        }

        int craters = 0;
        // At most 60 attempts for up to 22 craters, each within 3m of a random street's line and
        // 25m inside both u ends.
        for (int k = 0; k < 60 && craters < 22; k++)
        {
            float v = UrbanStreets[rng.Next(UrbanStreets.Length)] + ((float)rng.NextDouble() - 0.5f) * 6f;
            float u = 25f + (float)rng.NextDouble() * (D - 50f);
            // Zero half sizes make this an 11m clearance around each spot.
            if (NearHouse(u, v, 2f) || NearUrbanPoint(u, v, 0f, 0f)) continue;
            // Crater radius runs from 1.3 to 2.5.
            Crater(new Vector2(u, v), 1.3f + 1.2f * (float)rng.NextDouble(), 0.5f);
            craters++;
        }
        foreach (var spot in UrbanSpots())
        {
            // Each spot is reserved with a 12m pad in both pad lists.
            var pad = new Vector3(spot.Value.x, spot.Value.y, 12f);
            housePads.Add(pad);
            townPads.Add(pad);
        }
        Debug.Log("[WE] Bakhmout : quartier de " + towers + " immeubles et " + homes + " maisons, " + craters + " trous d'obus");
        return plan;
    }

    static void PlaceTown(Transform root, List<KeyValuePair<GameObject, Vector3>> plan)
    {
        // An empty plan creates no parent object.
        if (plan.Count == 0) return;
        var town = new GameObject("WE town").transform;
        town.SetParent(root, false);
        // Instancing is switched on in the templates' shared Standard materials, so the change
        // reaches every object using them.
        if (!Headless)
            foreach (var p in plan)
            {
                if (!p.Key) continue;
                foreach (var r in p.Key.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m && !m.enableInstancing && m.shader && m.shader.name == "Standard") m.enableInstancing = true;
            }
        foreach (var p in plan)
        {
            Vector3 at = p.Value;
            // Free-yaw entries sit on the local ground 0.03 down and turn by z-100 degrees; hosto
            // adds map registration and impostors sharing townBoxes.
            if (at.z >= 99f)
            {
                var go = GameObject.Instantiate(p.Key, World(at.x, at.y, HeightAt(World(at.x, at.y, 0f)) - 0.03f), Quaternion.Euler(0f, at.z - 100f, 0f), town);
                go.name = p.Key.name; go.isStatic = true;
                if (hosto) WEMapLayout.Add(go, "BLDG", p.Key.name);
                if (hosto && !Headless) try { Impostor(go, p.Key, townBoxes); } catch (Exception e) { Debug.LogWarning("[WE] Hostomel : LOD " + e.Message); }
            }
            else
            {
                // Kerb entries sit at y0-0.15 and face V*-z, so z=1 faces -V and z=-1 faces +V.
                var go = GameObject.Instantiate(p.Key, World(at.x, at.y, y0 - 0.15f), Quaternion.LookRotation(V * -at.z, Vector3.up), town);
                go.name = p.Key.name; go.isStatic = true;
            }
        }
    }
}
