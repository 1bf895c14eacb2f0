/*
 * Builds scenery for a generated map. It makes dirt-road strip meshes draped on the terrain,
 * places wreck models settled on the ground, and creates dead-pine templates from a procedural
 * trunk mesh and bark texture. It also lays out the Hosto airfield. World and HeightAt turn (u, v)
 * map coordinates into positions on the ground for the roads, wrecks and pads. The airfield
 * helpers share RunS/RunN, the Apron polygon, HostoPads and the cached taxiway list, so
 * OnConcrete, Taxiways and FreePad all read the same geometry. FlattenPoly writes straight into
 * the height grid H.
 */
using System.Collections.Generic;
using UnityEngine;

public static partial class WETrenchField
{
    /// <summary>
    /// True only while both the hosto flag and Active are set. FreePad finds no pad when this is
    /// false.
    /// </summary>
    public static bool HostoActive { get { return hosto && Active; } }

    /// <summary>Builds the dirt-road strip meshes along the strip centrelines, coloured for the
    /// ground shader's road blend. False when the ground material is not the expected shader.</summary>
    private static bool StripRoadsTextured(Transform parent, int layer)
    {
        // Only the named ground shader reads the vertex colours and the extra UV channel written
        // below. Any other material, or none, returns false before any geometry is built.
        if (!groundMix || !groundMix.shader || groundMix.shader.name != "DordaLin/Ground") return false;
        var vs = new List<Vector3>();
        var cs = new List<Color>();
        var ex = new List<Vector2>();
        var ts = new List<int>();
        int meshes = 0;
        // Turns the gathered lists into one static, shadowless mesh object under parent, empties
        // the lists and counts the mesh. A 32-bit index format is used above 65000 vertices,
        // because one long strip can push a batch past that even though batches are cut near
        // 50000. All normals point straight up, so the road shades like flat ground.
        System.Action flush = delegate
        {
            if (vs.Count == 0) return;
            var m = new Mesh { name = "WE dirt roads", indexFormat = vs.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            m.SetVertices(vs);
            m.SetColors(cs);
            m.SetUVs(2, ex);
            m.SetTriangles(ts, 0);
            var ups = new Vector3[vs.Count];
            for (int i = 0; i < ups.Length; i++) ups[i] = Vector3.up;
            m.normals = ups;
            m.RecalculateBounds();
            var go = new GameObject("WE dirt roads");
            go.transform.SetParent(parent, false);
            go.layer = layer;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = groundMix;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.isStatic = true;
            vs.Clear(); cs.Clear(); ex.Clear(); ts.Clear(); meshes++;
        };
        // Each row has w vertices across the strip. The colour cases below pair the two sides: 0
        // with w−1, 1 with w−2, 2 with w−3. Anything between them is the centre band.
        int w = RoadX.Length;
        for (int s = 0; s < StripRoads.Length; s++)
        {
            Vector2[] poly = StripRoads[s];
            float len = LengthOf(poly);
            float half = StripRoadW[s] * 0.5f + 0.5f;        // half a metre of ground past the track each side
            // One row at least every 1.6 m, with at least two rows. A 10 m strip gets n = 7
            // segments, so 8 rows of w vertices.
            int n = Mathf.Max(1, Mathf.CeilToInt(len / 1.6f));
            float yOff = s * 0.004f;                           // strips never z-fight each other at a crossing
            // baseIdx is read after any flush of earlier strips, so triangle indices are relative
            // to the batch this strip lands in. Batches are only cut between strips.
            int baseIdx = vs.Count;
            for (int k = 0; k <= n; k++)
            {
                float d = len * k / n;
                Vector2 dir;
                Vector2 p = Along(poly, d, out dir);
                Vector2 right = new Vector2(-dir.y, dir.x);
                // Varies slowly along the strip and differs per strip. It only drives grass in the
                // outer channels.
                float seed = Mathf.PerlinNoise(d * 0.11f + s * 7.3f, 0.5f);
                for (int i = 0; i < w; i++)
                {
                    float x = RoadX[i] * half;
                    // Interior vertices wander sideways by about ±0.3 m so the ruts are not
                    // straight. The two edge vertices stay at the full half width, so the outline
                    // is unchanged.
                    if (i > 0 && i < w - 1) x += (Mathf.PerlinNoise(d * 0.05f + s, 2.1f) - 0.5f) * 0.6f;
                    Vector2 pos = p + right * x;
                    Vector3 P = World(pos.x, pos.y, 0f);
                    float hh = HeightAt(P);
                    P.y = hh + RoadLift[i] + yOff;
                    Color col; Vector2 ext;
                    if (i == 0 || i == w - 1)
                    {
                        // Edge bands: the ground's own mix, tinted for the strip.
                        Color gm = GroundMix(pos.x, pos.y, hh);
                        col = StripTint(gm, pos.x, pos.y, hh, out ext);
                        // The extra channel is filled only when groundD is set. Otherwise every
                        // band writes zero.
                        if (!groundD) ext = Vector2.zero;
                    }
                    else if (i == 1 || i == w - 2)
                    {
                        // Outer channels: grass creeps back in where the seed says so.
                        float g = Mathf.Clamp01((seed - 0.55f) / 0.12f);
                        col = new Color(0.25f, 0.35f, 1f, Mathf.Lerp(0.55f, 0.08f, g));
                        ext = Vector2.zero;
                    }
                    else if (i == 2 || i == w - 3)
                    {
                        col = new Color(0.75f, Wall, 0.35f, 0.85f);
                        ext = groundD ? new Vector2(0.12f, 0.25f) : Vector2.zero;
                    }
                    else
                    {
                        col = new Color(0.6f, 0.4f, 0.2f, 0.92f);
                        ext = groundD ? new Vector2(0.32f, Wall) : Vector2.zero;
                    }
                    vs.Add(P); cs.Add(col); ex.Add(ext);
                }
                // Once a previous row exists, each quad between neighbouring columns is added in
                // both windings as four triangles, so the strip shows from either side.
                if (k > 0)
                {
                    int a0 = baseIdx + (k - 1) * w, a1 = baseIdx + k * w;
                    for (int i = 0; i < w - 1; i++)
                    {
                        int p0 = a0 + i, p1 = a0 + i + 1, q0 = a1 + i, q1 = a1 + i + 1;
                        ts.Add(p0); ts.Add(q0); ts.Add(p1);
                        ts.Add(p1); ts.Add(q0); ts.Add(q1);
                        ts.Add(p0); ts.Add(p1); ts.Add(q0);
                        ts.Add(p1); ts.Add(q1); ts.Add(q0);
                    }
                }
            }
            // Cutting batches only here, after whole strips, keeps a mesh to about 50000 vertices
            // plus one strip.
            if (vs.Count > 50000) flush();
        }
        // Emits the last partial batch. flush skips empty lists, so no empty mesh is made.
        flush();
        Debug.Log("[WE] Andriïvka vivante : chemins de terre avec ornières (" + meshes + " maillages)");
        return true;
    }

    /// <summary>Places the wreck models at the strip wreck sites, scaled to their length,
    /// tinted rusty or burnt, settled on the ground and given a box collider.</summary>
    private static void StripWrecks(Transform root)
    {
        // Each site packs x, y as the map position, z as the heading in degrees and w as the kind.
        // Nothing is created for an empty list.
        if (stripWrecks.Count == 0) return;
        var wholeholder = new GameObject("WE wrecks").transform;
        wholeholder.SetParent(root, false);
        // Tinted copies are cached per source material and variant, so wrecks sharing a material
        // share one rusty and one burnt clone for the whole call.
        var burnt = new Dictionary<Material, Material>();
        var rust = new Dictionary<Material, Material>();
        int n = 0;
        foreach (var c in stripWrecks)
        {
            // Example: w = 13 gives model 3, and being above 9.5 it is burnt. w = 3 gives the same
            // model unburnt.
            int model = Mathf.RoundToInt(c.w) % 10;
            bool isBurnt = c.w > 9.5f;                         // kinds 10 and up are the burnt variants
            var srcPrefab = WEModels.Get(WreckModel[model]);
            if (!srcPrefab) continue;
            var go = Object.Instantiate(srcPrefab, wholeholder);
            go.name = "WE wreck " + WreckModel[model];
            // The model's info markers and own colliders go; the wreck gets its own box below.
            foreach (var imark in go.GetComponentsInChildren<WEModelInfo>(true)) Object.Destroy(imark);
            foreach (var ic in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(ic);
            // The instance is measured at the origin, unrotated and at unit scale, so the combined
            // renderer bounds give the model's own extent.
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            Bounds b = new Bounds();
            bool seeded = false;
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            foreach (var rmr in renderers)
            {
                if (!seeded) { b = rmr.bounds; seeded = true; } else { b.Encapsulate(rmr.bounds); }
            }
            // A model with no renderers has nothing to size or show, so it is destroyed and the
            // site is skipped.
            if (!seeded) { Object.Destroy(go); continue; }
            // The longer horizontal side is scaled to the kind's length. The 0.5 floor stops tiny
            // or empty bounds from blowing up the scale. Example: length 4.5 with bounds 2 × 4.2
            // gives 4.5 / 4.2 ≈ 1.07.
            float scale = WreckLen[model] / Mathf.Max(0.5f, Mathf.Max(b.size.x, b.size.z));
            go.transform.localScale = Vector3.one * scale;
            Vector3 localC = b.center * scale, size = b.size * scale;
            // The scaled lowest point relative to the pivot. Subtracting it later puts that point
            // on the ground.
            float bottom = b.min.y * scale;
            // Burnt hulks lose their wheels and sink to sit on the ground.
            var settle = 0.05f;
            if (isBurnt)
            {
                // Each renderer whose name contains Wheel, in any case, is hidden. The sink
                // becomes three quarters of the largest wheel half-height, never below 0.05.
                foreach (var rmr in renderers)
                {
                    if (((Object)rmr).name.IndexOf("Wheel", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    float wheelBottom = rmr.bounds.extents.y * scale;
                    rmr.enabled = false;
                    settle = Mathf.Max(settle, wheelBottom * 0.75f);
                }
            }
            // Headless runs skip the material cloning and shadow settings. Placement and colliders
            // still happen.
            if (!Headless) foreach (var rmr in renderers)
            {
                var mats = rmr.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    if (!mats[m]) continue;
                    var map = isBurnt ? burnt : rust;
                    // The clone is made once per source material and variant. It gets the rusty or
                    // burnt colour, low gloss and zero metal, each only if the shader has that
                    // property.
                    if (!map.TryGetValue(mats[m], out var sm))
                    {
                        sm = new Material(mats[m]) { name = ((Object)mats[m]).name + (isBurnt ? " burnt" : " rusty") };
                        if (sm.HasProperty("_Color")) sm.color = isBurnt ? new Color(0.2f, 0.16f, 0.13f) : new Color(0.62f, 0.55f, 0.47f);
                        if (sm.HasProperty("_Glossiness")) sm.SetFloat("_Glossiness", isBurnt ? 0.04f : 0.1f);
                        if (sm.HasProperty("_Metallic")) sm.SetFloat("_Metallic", 0f);
                        map[mats[m]] = sm;
                    }
                    mats[m] = sm;
                }
                rmr.sharedMaterials = mats;
                rmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            // c.z is a heading measured from U towards V, so 90° points the wreck along V.
            float ang = c.z * Mathf.Deg2Rad;
            Vector3 fwd = (U * Mathf.Cos(ang) + V * Mathf.Sin(ang)).normalized;
            var rot = Quaternion.LookRotation(fwd, Vector3.up);
            // A per-site seed gives each wreck a fixed small tilt. Example: c.x = 10, c.y = 5
            // gives 135, so burnt pitch is (135 % 7 − 3) × 1.2 = −1.2°, rusty pitch is (135 % 5 −
            // 2) × 2.5 = −5°, and roll is −1.5°. Negative seeds give negative remainders.
            int seed2 = Mathf.RoundToInt(c.x * 7 + c.y * 13);
            float pitchDeg = isBurnt ? (seed2 % 7 - 3) * 1.2f : (seed2 % 5 - 2) * 2.5f;
            float rollDeg = (seed2 % 3 - 1) * 1.5f;
            Quaternion settled = rot * Quaternion.Euler(rollDeg, 0f, pitchDeg);
            Vector3 wp = World(c.x, c.y, 0f);
            float gy = HeightAt(wp);
            // The lowest ground around the footprint.
            for (int k = 0; k < 8; k++)
            {
                // Eight samples 45° apart, on a circle 0.4 wreck lengths wide, are each compared
                // with the centre height.
                float ang2 = k * Mathf.PI / 4f;
                gy = Mathf.Min(gy, HeightAt(wp + (U * Mathf.Cos(ang2) + V * Mathf.Sin(ang2)) * WreckLen[model] * 0.4f));
            }
            // Example: ground 12, bottom −0.1 and settle 0.05 give y = 12.05, so the lowest point
            // sits 5 cm below the lowest sample.
            wp.y = gy - bottom - settle;
            go.transform.SetPositionAndRotation(wp, settled);
            // Every child takes the root's layer and is marked static, including hidden wheels.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.isStatic = true;
                t.gameObject.layer = root.gameObject.layer;
            }
            // Collider: the body's box from the rendered bounds, a little inside.
            var col = new GameObject("WE wreck collider");
            col.transform.SetParent(wholeholder, false);
            col.transform.SetPositionAndRotation(wp, settled);
            col.layer = root.gameObject.layer;
            var bc = col.AddComponent<BoxCollider>();
            bc.center = localC;
            bc.size = new Vector3(size.x * 0.92f, size.y * HalfBottom, size.z * 0.95f);
            col.isStatic = true;
            // Registered under its model name, with burnt added when it applies, along with the
            // collider's transform.
            WEMapLayout.Add(go, "WRECK", WreckModel[model] + (isBurnt ? " burnt" : ""), col.transform);
            n++;
        }
        Debug.Log("[WE] Andriïvka vivante : " + n + " épaves posées");
    }

    /// <summary>Dead pine templates: every third one a broken stump, the rest whole trunks,
    /// each with the charred bark material and a capsule collider.</summary>
    private static List<GameObject> SnagTemplates(Transform holder, int count)
    {
        var list = new List<GameObject>();
        // A fixed seed makes the templates the same every run. SnagMesh draws from the same
        // generator, so any extra draw shifts every later trunk.
        var rng = new System.Random(8123);
        // Built on first use and shared by all templates.
        if (!snagMat) snagMat = SnagMaterial();
        for (int k = 0; k < count; k++)
        {
            // k = 2, 5, 8… are broken.
            bool broken = (k % 3) == 2;
            // Whole trunks are 10 to 19 m tall and broken ones are NoDigMargin plus up to 4 m. The
            // base radius is 0.13 to 0.24 m.
            float h = broken ? NoDigMargin + (float)rng.NextDouble() * 4f : 10f + (float)rng.NextDouble() * 9f;
            float r0 = 0.13f + (float)rng.NextDouble() * 0.11f;
            var mesh = SnagMesh(h, r0, broken, rng);
            var go = new GameObject("we_snag_pk" + k);
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = snagMat;
            // The mesh base is at y = 0, so the capsule is centred at half height. Its radius is
            // 5% over the base radius.
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = r0 * 1.05f;
            cap.height = h;
            cap.center = Vector3.up * h * 0.5f;
            list.Add(go);
        }
        return list;
    }

    /// <summary>
    /// Stacks rings of sides + 1 vertices, repeating the seam vertex so U runs 0 to 2 without
    /// wrapping. Boughs are then appended to the same lists through Branch.
    /// </summary>
    private static Mesh SnagMesh(float h, float r0, bool broken, System.Random rng)
    {
        const int sides = 9;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // About one ring per 1.2 m, clamped to 5..16 segments. h = 14 gives 12 segments and 13
        // rings.
        int segs = Mathf.Clamp(Mathf.CeilToInt(h / 1.2f), 5, 16);
        // The lean is up to 0.025 m sideways per metre of height on each axis, and a sine wobble
        // of up to 0.2 m bends the spine further.
        Vector3 lean = new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * 0.05f;
        float wT = ((float)rng.NextDouble() - 0.5f) * 0.4f;
        var spine = new List<Vector3>();
        for (int i = 0; i <= segs; i++)
        {
            float t = (float)i / segs, y = t * h;
            Vector3 c = lean * y + new Vector3(Mathf.Sin(t * 2.2f) * wT, y, Mathf.Cos(t * 1.7f) * wT * 0.6f);
            spine.Add(c);
            // The radius tapers linearly to 62% of the base on broken trunks and 18% on whole
            // ones. The bottom ring is flared by 35%.
            float rr = Mathf.Lerp(r0, r0 * (broken ? 0.62f : 0.18f), t) * (i == 0 ? 1.35f : 1f);
            for (int j = 0; j <= sides; j++)
            {
                float a = j * Mathf.PI * 2f / sides;
                // Only the top ring is ragged. (q − 1) moves each tip vertex vertically, scaled by
                // 0.55 on broken trunks and 0.25 on whole ones.
                float q = (i == segs) ? 0.5f + HalfBottom * (float)rng.NextDouble() : 1f;
                // Each ring vertex's radius varies between about 92% and 104% of the ring radius.
                float rad = rr * (0.92f + 0.12f * Mathf.PerlinNoise(j * 0.7f, i * HalfBottom));
                Vector3 p = c + new Vector3(Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad);
                if (i == segs) p.y += (q - 1f) * (broken ? 0.55f : 0.25f);
                verts.Add(p);
                uvs.Add(new Vector2((float)j / sides * 2f, y * Wall));
            }
        }
        // Adjacent rings are joined quad by quad in one winding only, unlike the road strip and
        // the boughs.
        for (int i = 0; i < segs; i++) for (int j = 0; j < sides; j++)
        {
            int v0 = i * (sides + 1) + j, v1 = v0 + 1, v2 = v0 + sides + 1, v3 = v2 + 1;
            tris.Add(v0); tris.Add(v2); tris.Add(v1);
            tris.Add(v1); tris.Add(v2); tris.Add(v3);
        }
        // Boughs: fewer and lower on broken trunks; whole trees get some long rising ones.
        int nB = broken ? 2 + rng.Next(3) : 4 + rng.Next(6);
        // Broken trunks get 2 to 4 boughs, whole ones 4 to 9.
        for (int b = 0; b < nB; b++)
        {
            float t = (broken ? 0.3f : 0.4f) + (float)rng.NextDouble() * 0.55f;
            // Clamped to 1..segs − 1 so no bough starts at the flared base or the ragged tip.
            int si = Mathf.Clamp(Mathf.RoundToInt(t * segs), 1, segs - 1);
            Vector3 from = spine[si];
            float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
            // Only whole trees have high boughs, each with a 45% chance. They are 1.2 to 3 m long
            // and rise steeply, while the rest are 0.25 to 0.75 m and near level.
            bool high = !broken && rng.NextDouble() < 0.45;
            float len = high ? 1.2f + (float)rng.NextDouble() * 1.8f : 0.25f + (float)rng.NextDouble() * 0.5f;
            Vector3 dir = new Vector3(Mathf.Cos(ang), high ? 0.35f + 0.5f * (float)rng.NextDouble() : -0.1f + 0.3f * (float)rng.NextDouble(), Mathf.Sin(ang)).normalized;
            // The bough radius shrinks higher up the trunk and never drops below 1.8 cm.
            float br = Mathf.Max(0.018f, r0 * (high ? 0.22f : 0.3f) * (1f - t * 0.6f));
            Branch(verts, uvs, tris, from, dir, len, br);
        }
        var m = new Mesh { name = "WE burnt pine" };
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        m.SetTriangles(tris, 0);
        // Normals are computed after the boughs are added. Tangents come last because they need
        // both normals and UVs.
        m.RecalculateNormals();
        m.RecalculateBounds();
        m.RecalculateTangents();
        return m;
    }

    /// <summary>
    /// Appends a tapered, drooping tube of three rings of six vertices. si is where its vertices
    /// start, so its indices skip everything already in the lists.
    /// </summary>
    private static void Branch(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 from, Vector3 dir, float len, float r)
    {
        const int sides = 5;
        Vector3 side = Vector3.Cross(dir, Vector3.up);
        // For a vertical dir the cross product with up vanishes, so any horizontal axis is used
        // instead.
        if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
        side.Normalize();
        // side and side2 are perpendicular to dir and to each other, and they span each ring.
        Vector3 side2 = Vector3.Cross(side, dir).normalized;
        int segs = 2, si = v.Count;
        for (int i = 0; i <= segs; i++)
        {
            float f = (float)i / segs;
            // Slight droop under the weight of the branch.
            Vector3 c = from + dir * len * f + Vector3.down * len * len * 0.04f * f * f;
            // The tip sags by len² × 0.04, so a 3 m bough drops 0.36 m at the tip and 0.09 m at
            // the middle ring. The radius tapers to 15% of r.
            float rr = Mathf.Lerp(r, r * 0.15f, f);
            for (int j = 0; j <= sides; j++)
            {
                float a = j * Mathf.PI * 2f / sides;
                v.Add(c + (side * Mathf.Cos(a) + side2 * Mathf.Sin(a)) * rr);
                uv.Add(new Vector2((float)j / sides, f * len * Wall));
            }
        }
        for (int i = 0; i < segs; i++) for (int j = 0; j < sides; j++)
        {
            int v0 = si + i * (sides + 1) + j, v1 = v0 + 1, v2 = v0 + sides + 1, v3 = v2 + 1;
            t.Add(v0); t.Add(v2); t.Add(v1);
            t.Add(v1); t.Add(v2); t.Add(v3);
            // Both windings are added, so the thin tube shows from any side.
            t.Add(v0); t.Add(v1); t.Add(v2);
            t.Add(v1); t.Add(v3); t.Add(v2);
        }
    }

    /// <summary>Procedural charred bark: dark grain, pale ash patches and streaks of warm brown.</summary>
    private static Material SnagMaterial()
    {
        // A 64 × 128 RGB texture with mipmaps and repeat wrap, so it tiles around and up the
        // trunk.
        const int texW = 64, texH = 128;
        var tex = new Texture2D(texW, texH, TextureFormat.RGB24, true) { name = "we_burnt_bark", wrapMode = TextureWrapMode.Repeat };
        var px = new Color[texW * texH];
        for (int y = 0; y < texH; y++) for (int x = 0; x < texW; x++)
        {
            // The grain is stretched along y (0.35 across, 0.06 along), giving vertical streaks
            // between near-black and dark grey.
            float grain = Mathf.PerlinNoise(x * 0.35f, y * 0.06f);
            float chip = Mathf.PerlinNoise(x * 0.09f + 3f, y * 0.09f + 7f);
            Color c = Color.Lerp(new Color(0.05f, 0.045f, 0.04f), new Color(0.2f, 0.19f, 0.18f), grain * 0.8f);
            // Ash fades in above 0.6. At chip 0.8 the pixel moves 44% towards pale grey.
            if (chip > 0.6f) c = Color.Lerp(c, new Color(0.42f, 0.4f, 0.38f), (chip - 0.6f) * 2.2f);
            // Thin streaks where a narrow noise passes 0.78 are pulled halfway to warm brown.
            if (Mathf.PerlinNoise(x * 1.3f, y * 0.04f) > 0.78f) c = Color.Lerp(c, new Color(0.34f, 0.27f, 0.2f), 0.5f);
            px[y * texW + x] = c;
        }
        tex.SetPixels(px);
        // Apply(true) also rebuilds the mip levels from the new pixels.
        tex.Apply(true);
        var m = new Material(Shader.Find("Standard")) { name = "we_burnt_bark", mainTexture = tex, color = Color.white };
        m.SetFloat("_Glossiness", 0.08f);
        m.SetFloat("_Metallic", 0f);
        return m;
    }

    /// <summary>
    /// Each call returns a new dictionary of five named points in map coordinates.
    /// </summary>
    private static Dictionary<string, Vector2> HostoSpots()
    {
        var d = new Dictionary<string, Vector2>();
        d["A"] = new Vector2(308f, 245f);
        d["B"] = new Vector2(520f, 95f);
        d["C"] = new Vector2(690f, -20f);
        d["D"] = new Vector2(1100f, 30f);
        d["E"] = new Vector2(1500f, -60f);
        return d;
    }

    /// <summary>The first Hostomel pad with no intact car within 12 m, raised 0.3 m above
    /// the ground and facing along −U.</summary>
    public static bool FreePad(out Vector3 at, out Quaternion rot)
    {
        // Zeroed first, so every false return leaves the origin and identity.
        at = Vector3.zero; rot = Quaternion.identity;
        if (!HostoActive) return false;
        // Pads are tried in list order and the first free one wins. The 12 m test is a 3D distance
        // to the raised point, and destroyed or wrecked cars never block a pad.
        foreach (var q in HostoPads)
        {
            var p = World(q.x, q.y, 0f);
            p.y = HeightAt(p) + 0.3f;
            bool taken = false;
            foreach (var car in WECar.Cars)
                if (car && !car.Wrecked && Vector3.Distance(car.transform.position, p) < 12f) { taken = true; break; }
            if (taken) continue;
            at = p;
            rot = Quaternion.LookRotation(-U, Vector3.up);
            return true;
        }
        return false;
    }

    /// <summary>Ground cover mix of the Hostomel field, by zone.</summary>
    private static Field HostoField(float u, float v)
    {
        // Fields that a zone does not set stay zero. Zones are tested in order and the first match
        // wins. The same low-frequency noise n varies every zone.
        Field f = default(Field);
        float n = Mathf.PerlinNoise(u * 0.05f + 21.3f, v * 0.05f + 7.9f);
        // Example: (800, 0) lands here with grass from 0.55 to about 0.8. (400, 300) misses every
        // earlier test, and since u is not above 650 it falls to the last case.
        if (u > 520f && u < 1700f && v > -120f && v < 140f)
        {
            f.Grass = 0.55f + 0.25f * n;
            f.Straw = 0.25f;
        }
        else if (v < -140f)
        {
            f.Grass = 0.8f; f.Straw = 0.15f * n;
        }
        else if (u < 330f)
        {
            f.Grass = 0.6f + 0.25f * n;
        }
        else if (v > 250f && u > 650f)
        {
            f.Plow = 0.75f; f.Rows = Rows(u, v, 1f, 3.2f);
            f.Grass = 0.1f;
        }
        else
        {
            f.Grass = 0.7f; f.Straw = 0.35f + 0.3f * n;
        }
        return f;
    }

    /// <summary>
    /// Even-odd ray cast towards +x. Each edge that straddles p.y and crosses right of p flips
    /// inside. Horizontal edges never straddle, so the division never meets a zero height. j trails
    /// i, so the closing edge is included. An empty polygon is outside.
    /// </summary>
    private static bool InPoly(Vector2[] poly, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// The shortest distance from p to any edge, closing edge included. The projection is clamped
    /// to the segment, and the 0.0001 floor covers repeated vertices. An empty polygon gives
    /// float.MaxValue.
    /// </summary>
    private static float PolyDist(Vector2[] poly, Vector2 p)
    {
        float best = float.MaxValue;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            Vector2 a = poly[j], ab = poly[i] - a;
            float s = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            best = Mathf.Min(best, Vector2.Distance(p, a + ab * s));
        }
        return best;
    }

    /// <summary>Levels the grid to y0 inside a polygon and blends back to the ground within
    /// blend metres of its edge.</summary>
    private static void FlattenPoly(Vector2[] poly, float blend)
    {
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        foreach (var p in poly) { minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x); minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y); }
        // The polygon's box, padded by blend, becomes grid indices clamped to 0..nu and 0..nv.
        // Both loops include their upper bound.
        int iu0 = Mathf.Max(0, Mathf.FloorToInt((minX - blend - uMin) / Cell)), iu1 = Mathf.Min(nu, Mathf.CeilToInt((maxX + blend - uMin) / Cell));
        int iv0 = Mathf.Max(0, Mathf.FloorToInt((minY - blend - vMin) / Cell)), iv1 = Mathf.Min(nv, Mathf.CeilToInt((maxY + blend - vMin) / Cell));
        for (int iu = iu0; iu <= iu1; iu++) for (int iv = iv0; iv <= iv1; iv++)
        {
            Vector2 p = new Vector2(uMin + iu * Cell, vMin + iv * Cell);
            // Nodes inside are set to y0 and skip the blend.
            if (InPoly(poly, p)) { H[iu, iv] = y0; continue; }
            float d = PolyDist(poly, p);
            if (d < blend)
            {
                // Squared falloff: the deck height holds near the edge, then eases into the ground.
                float tt = d / blend;
                // Example: at half the blend distance tt² = 0.25, so the node keeps 75% y0. Nodes
                // at or past blend are untouched, and overlapping calls blend from whatever H
                // already holds.
                H[iu, iv] = Mathf.Lerp(y0, H[iu, iv], tt * tt);
            }
        }
    }

    /// <summary>True when p lies within m metres of the runway, a taxiway, the apron or a pad.</summary>
    private static bool OnConcrete(Vector2 p, float m)
    {
        // The runway is the segment RunS–RunN with a 17 m half width plus m. The projection is
        // clamped, so the ends are rounded.
        Vector2 dir = RunN - RunS;
        float s = Mathf.Clamp01(Vector2.Dot(p - RunS, dir) / dir.sqrMagnitude);
        if (Vector2.Distance(p, RunS + dir * s) < 17f + m) return true;
        // Taxiways count within 7.5 m plus m of their segment. The 0.001 floor covers zero-length
        // ones.
        foreach (var t in Taxiways())
        {
            Vector2 td = t.Value - t.Key;
            float ts = Mathf.Clamp01(Vector2.Dot(p - t.Key, td) / Mathf.Max(0.001f, td.sqrMagnitude));
            if (Vector2.Distance(p, t.Key + td * ts) < 7.5f + m) return true;
        }
        // The apron counts inside it or within m of its edge. Pads are 22 m squares aligned to u
        // and v, widened by m.
        if (InPoly(Apron, p) || PolyDist(Apron, p) < m) return true;
        foreach (var q in HostoPads)
            if (Mathf.Abs(p.x - q.x) < 11f + m && Mathf.Abs(p.y - q.y) < 11f + m) return true;
        return false;
    }

    /// <summary>A taxiway parallel to the runway, 62 m off it, and three links between them;
    /// built once.</summary>
    private static List<KeyValuePair<Vector2, Vector2>> Taxiways()
    {
        // The list is built on the first call from RunS and RunN as they are then, and reused
        // afterwards.
        if (taxi != null) return taxi;
        taxi = new List<KeyValuePair<Vector2, Vector2>>();
        // f runs from RunS to RunN, and right is f turned a quarter turn as (−f.y, f.x). Every
        // offset below follows it.
        Vector2 f = (RunN - RunS).normalized, right = new Vector2(-f.y, f.x);
        float off = 62f;
        // The parallel taxiway spans 120 m to 760 m along the runway.
        Vector2 ts = RunS + f * 120f + right * off, tn = RunS + f * 760f + right * off;
        taxi.Add(new KeyValuePair<Vector2, Vector2>(ts, tn));
        foreach (float d in new float[] { 120f, 420f, 760f })
            taxi.Add(new KeyValuePair<Vector2, Vector2>(RunS + f * d + right * 15f, RunS + f * d + right * off));
        return taxi;
    }
}
