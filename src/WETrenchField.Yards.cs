/*
 * Builds procedural village scenery: one-off templates for a corrugated revetment sheet and a
 * wooden stake, and fenced yards around recorded houses. RecordHouse must run first; it appends
 * each house and its footprint box to the parallel lists villageHouses and villageBoxes, which
 * DressYards later reads by the same index. DressYards loads the prefab pieces once through
 * YardReady and LoadPiece, then lays out each yard from a per-house seeded random source. It tests
 * every fence module with YardFree against roads, the kit, dug ground, house pads, base points,
 * earlier yards and slope. It collects the accepted pieces as CombineInstance lists, and YEmit
 * merges each list into one static mesh.
 */
using System;
using UnityEngine;

public static partial class WETrenchField
{
    // ---- revetment templates --------------------------------------------
    // corrugated sheet: a strip of 40 columns with sine ridges, two-sided.
    // Built once, then cloned.

    static void MakeRevetTemplates()
    {
        // Both templates are built together, and the early return fires only when both already
        // exist.
        if (corrTpl && stakeTpl) return;
        const int NX = 40;
        // two rows of vertices: bottom edge, top edge
        var verts = new System.Collections.Generic.List<Vector3>();
        var uvs   = new System.Collections.Generic.List<Vector2>();
        var tris  = new System.Collections.Generic.List<int>();
        for (int i = 0; i <= NX; i++)
        {
            // The strip is one unit wide and one unit tall, centred on the origin, so a clone's
            // scale sets its real size.
            float u = i / (float)NX - 0.5f;                          // -0.5 .. 0.5
            // The strip has 13 full sine periods across it, with 0.018 depth in z; at i = 10,
            // sin(0.25·2π·13) = sin(6.5π) = 1, giving 0.018.
            float corrug = Mathf.Sin((i / (float)NX) * Mathf.PI * 2f * 13f) * 0.018f;
            verts.Add(new Vector3(u, -0.5f, corrug));                // bottom edge
            uvs.Add(new Vector2(i / (float)NX, 0f));
            verts.Add(new Vector3(u, 0.5f, corrug));                 // top edge
            uvs.Add(new Vector2(i / (float)NX, 1f));
        }
        // Even indices are bottom-edge vertices and odd ones top-edge; with NX = 40 this is 82,
        // and the back-face copies start at index n.
        int n = verts.Count;                       // 2 * (NX + 1)
        // a second copy of every vertex for the back face
        for (int i = 0; i < n; i++)
        {
            // The copies are separate vertices so RecalculateNormals gives the back face its own
            // normals; shared vertices would average front and back normals toward zero.
            verts.Add(verts[i]);
            uvs.Add(uvs[i]);
        }

        for (int i = 0; i < NX; i++)
        {
            // a and c are the bottom vertices of columns i and i+1, b and d the matching top ones.
            int a = i * 2, b = i * 2 + 1, c = i * 2 + 2, d = i * 2 + 3;
            // front face
            tris.Add(a); tris.Add(b); tris.Add(c);
            tris.Add(c); tris.Add(b); tris.Add(d);
            // back face (offset copy, reversed winding)
            a += n; b += n; c += n; d += n;
            // The reversed winding makes these triangles face the other way, so the sheet shows
            // from both sides under back-face culling.
            tris.Add(a); tris.Add(c); tris.Add(b);
            tris.Add(c); tris.Add(d); tris.Add(b);
        }

        var mesh = new Mesh { name = "WE corrugated sheet" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        // the sheet material: a grey base with rust and soot tint
        var tex = new Texture2D(64, 64, TextureFormat.RGB24, true) { name = "we_corrugated" };
        tex.wrapMode = TextureWrapMode.Repeat;
        var cols = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // The rust noise uses a lower x frequency and a higher y frequency than the base, so
            // its patches are wide and thin.
            float n2 = Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
            float rust = Mathf.PerlinNoise(x * 0.07f + 5f, y * 0.25f);
            Color c = Color.Lerp(new Color(0.42f, 0.43f, 0.42f), new Color(0.58f, 0.59f, 0.57f), n2);
            // Rust starts at noise 0.52 and is full at about 0.853; for example, rust = 0.7 gives
            // a weight of (0.18)·3 = 0.54.
            c = Color.Lerp(c, new Color(0.36f, 0.20f, 0.11f), Mathf.Clamp01((rust - 0.52f) * 3f));
            // soot at the bottom edge (v=0)
            c = Color.Lerp(c, new Color(0.22f, 0.18f, 0.14f), Mathf.Clamp01((0.25f - y / 63f) * 3f));
            // The soot weight above is 0.75 at row 0 and falls to zero at row 15.75 (0.25·63), so
            // only the lowest quarter darkens.
            cols[y * 64 + x] = c;
        }
        tex.SetPixels(cols);
        // Apply(true) regenerates the mip chain requested when the texture was created.
        tex.Apply(true);
        var mat = new Material(Shader.Find("Standard")) { name = "we_corrugated", mainTexture = tex, color = Color.white };
        mat.SetFloat("_Metallic", 0.35f);
        mat.SetFloat("_Glossiness", 0.3f);

        corrTpl = new GameObject("we_corrugated");
        // The templates sit under holder with their local pose kept, ready to be cloned.
        corrTpl.transform.SetParent(holder, false);
        corrTpl.AddComponent<MeshFilter>().sharedMesh = mesh;
        corrTpl.AddComponent<MeshRenderer>().sharedMaterial = mat;

        // picket: the built-in cube in a dark wood colour
        stakeTpl = new GameObject("we_stake");
        stakeTpl.transform.SetParent(holder, false);
        var stake = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
        stakeTpl.AddComponent<MeshFilter>().sharedMesh = stake;
        var mat2 = new Material(Shader.Find("Standard")) { name = "we_stake", color = new Color(0.27f, 0.21f, 0.15f) };
        mat2.SetFloat("_Glossiness", 0.1f);
        stakeTpl.AddComponent<MeshRenderer>().sharedMaterial = mat2;
    }
    // ================= private yards =======================================
    // fences, gates, posts, wells and ladders around the village houses,
    // built from prefab pieces and combined into static meshes.

    /// <summary>Records a house with its front direction, together with its
    /// footprint box in the house's own frame.</summary>
    static void RecordHouse(Transform house, Vector3 face)
    {
        // The face is flattened so only its yaw counts; a vertical face normalizes to zero, and
        // DressYards later skips it.
        face.y = 0; face.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, face);
        // The bounds start at opposite extremes; if no child has a mesh, bL < bR fails and a zero
        // box is stored.
        float bL = float.MaxValue, bR = float.MinValue, bB = float.MaxValue, bF = float.MinValue;
        foreach (var mf in house.GetComponentsInChildren<MeshFilter>())
        {
            if (!mf.sharedMesh) continue;
            var b = mf.sharedMesh.bounds;
            var m = mf.transform.localToWorldMatrix;
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k choose the sign on x, y and z, giving the eight corners of
                // the mesh-local bounds.
                Vector3 c = b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                Vector3 wv = m.MultiplyPoint3x4(c) - house.position;
                // Each corner is measured from house.position along right (u) and face (v), so the
                // box is in the frame set by face, not by the house's rotation.
                float u = Vector3.Dot(wv, right), v = Vector3.Dot(wv, face);
                bL = Mathf.Min(bL, u); bR = Mathf.Max(bR, u); bB = Mathf.Min(bB, v); bF = Mathf.Max(bF, v);
            }
        }
        // Both lists grow together here, which keeps index i of villageHouses matching index i of
        // villageBoxes.
        villageHouses.Add(new System.Collections.Generic.KeyValuePair<Transform, Vector3>(house, face));
        villageBoxes.Add(bL < bR ? new Vector4(bL, bR, bB, bF) : Vector4.zero);
    }
    /// <summary>Whether village plots get their yards. Off in batch mode and
    /// on mobile platforms, forced on by the "-weyards" launch flag, off while
    /// the potato setting is on, otherwise on.</summary>
    public static bool YardsWanted
    {
        get
        {
            if (Application.isBatchMode || Application.isMobilePlatform) return false;
            foreach (string a in Environment.GetCommandLineArgs()) if (a == "-weyards") return true;
            // Any exception while reading the setting counts as the setting being off.
            try { if (WEPotato.On) return false; }
            catch { }
            return true;
        }
    }

    // prefab pieces, mesh + the world->local matrix that seats each one
    // centred on the origin, ground at y = 0, its length along x

    static YardPiece LoadPiece(string name, bool longX)
    {
        // A missing prefab returns a piece with Ok false, and every caller checks Ok before use.
        var p = new YardPiece();
        GameObject go = null;
        try { go = Resources.Load<GameObject>("DordaLin/Private/" + name); } catch { }
        if (!go) return p;
        // The instance exists only to read the child mesh's world matrix with all prefab
        // transforms applied, at the origin.
        var inst = UnityEngine.Object.Instantiate(go);
        inst.transform.position = Vector3.zero;
        var mf = inst.GetComponentInChildren<MeshFilter>();
        if (!mf || !mf.sharedMesh) { UnityEngine.Object.Destroy(inst); return p; }
        Matrix4x4 world = mf.transform.localToWorldMatrix;
        UnityEngine.Object.Destroy(inst);

        var b = mf.sharedMesh.bounds;
        Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
        // Uses the same eight-corner scheme as RecordHouse, here giving world-space axis-aligned
        // bounds lo and hi.
        for (int k = 0; k < 8; k++)
        {
            Vector3 c = b.center + Vector3.Scale(b.extents,
                new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
            Vector3 wv = world.MultiplyPoint3x4(c);
            lo = Vector3.Min(lo, wv); hi = Vector3.Max(hi, wv);
        }
        Vector3 size = hi - lo;
        Vector3 ctr  = (lo + hi) * 0.5f;
        // turn the piece a quarter if the caller wants its long side along x
        Quaternion flip = Quaternion.identity;
        // For example, size (0.3, 1.2, 2.5) gets a 90° yaw and becomes (2.5, 1.2, 0.3), so Len is
        // 2.5.
        if (longX && size.z > size.x) { flip = Quaternion.Euler(0, 90, 0); size = new Vector3(size.z, size.y, size.x); }

        p.Mesh = mf.sharedMesh;
        // Applied right to left: the prefab's world matrix, then a shift putting the x/z centre at
        // the origin and the lowest point at y = 0, then the yaw, which keeps both.
        p.C = Matrix4x4.Rotate(flip) * Matrix4x4.Translate(new Vector3(-ctr.x, -lo.y, -ctr.z)) * world;
        // Len is the x extent after any flip; pieces loaded with longX false keep their own x
        // extent whatever their shape.
        p.Len = size.x; p.Size = size; p.Ok = true;
        return p;
    }

    static Material YardMat(string tex, Color tint)
    {
        Texture2D alb = null, nrm = null;
        try
        {
            // Missing textures leave null, and the material is still built with the tint alone.
            alb = Resources.Load<Texture2D>("DordaLin/Private/" + tex + "_albedo");
            nrm = Resources.Load<Texture2D>("DordaLin/Private/" + tex + "_normal");
        }
        catch { }
        var mat = new Material(Shader.Find("Standard")) { name = "WE yard " + tex };
        mat.color = tint;
        if (alb) mat.mainTexture = alb;
        // The Standard shader samples _BumpMap only with the _NORMALMAP keyword enabled.
        if (nrm) { mat.SetTexture("_BumpMap", nrm); mat.EnableKeyword("_NORMALMAP"); }
        mat.SetFloat("_Glossiness", 0.12f);
        mat.SetFloat("_Metallic", 0f);
        return mat;
    }

    static bool YardReady()
    {
        if (!yTried)
        {
            // Loading is tried once per run, so a missing prefab is not retried on later calls.
            yTried = true;
            yModule   = LoadPiece("fence_old_module", true);
            yGatePost = LoadPiece("fence_old_gatepost", true);
            yGate     = LoadPiece("fence_old_gate", true);
            yPost     = LoadPiece("fence_old_post", false);
            yWell     = LoadPiece("well", false);
            if (yModule.Ok)  yFenceMat = YardMat("fence_old", Color.white);
            if (yWell.Ok)    yWellMat  = YardMat("well", Color.white);
            Debug.Log("[WE] cours des maisons : clôture " + (yModule.Ok ? "ok (" + yModule.Len.ToString("F2") + " m)" : "absente")
                      + ", puits " + (yWell.Ok ? "ok" : "absent"));
        }
        // Yards need only the fence module and its material; the gate, post and well are optional
        // and checked where used.
        return yModule.Ok && yFenceMat;
    }

    static bool YardFree(Vector3 a, Vector3 b, Transform self, System.Collections.Generic.List<Vector4> rects)
    {
        // Only the midpoint of segment a–b is tested for the position rules, in the UV space given
        // by UV.
        Vector3 mid = (a + b) * 0.5f;
        Vector2 uv = UV(mid);
        if (OnRoad(uv.x, uv.y, 0.6f) || KitNear(uv, 1.4f)) return false;
        try { if (NearDug(uv, WETrenchField.KitTop)) return false; } catch { }
        // A pad blocks when the midpoint lies within 0.62 of its p.z, unless the pad is within 0.5
        // of the house's own UV position, so a house's own pad never blocks its yard.
        foreach (var p in housePads)
            if (Vector2.Distance(new Vector2(p.x, p.y), uv) < p.z * 0.62f
                && Vector2.Distance(new Vector2(p.x, p.y), UV(self.position)) > 0.5f) return false;
        // stay clear of every base point but the home base
        foreach (var bp in DordaLin.WEBasePoint.All)
            if (bp && !bp.HomeBase && Vector3.Distance(YFlat(bp.transform.position), YFlat(mid)) < 9f) return false;
        // Each rect carries only the index of an earlier yard's quad, so yards already laid out
        // keep later ones out.
        foreach (var r in rects)
            if (YInRect(mid, r)) return false;
        // A terrain drop over 1.1 between the segment ends refuses it as too steep.
        if (Mathf.Abs(HeightAt(a) - HeightAt(b)) > 1.1f) return false;
        return true;
    }

    static Vector3 YFlat(Vector3 v) { v.y = 0f; return v; }

    static bool YInRect(Vector3 q, Vector4 r)
    {
        // Only r.w is read, as an index into yardQuads.
        Vector3[] qd = yardQuads[(int)r.w];
        Vector3 c = (qd[0] + qd[1] + qd[2] + qd[3]) * 0.25f;
        for (int i = 0; i < 4; i++)
        {
            // The corners are pulled 4% toward the centre, so points on a shared edge of
            // neighbouring yards don't count as inside.
            Vector3 p = Vector3.Lerp(qd[i], c, 0.04f);
            Vector3 e = Vector3.Lerp(qd[(i + 1) % 4], c, 0.04f) - p;
            Vector3 t = q - p;
            // The quads are stored back-left, back-right, front-right, front-left, which makes an
            // inside point give a non-negative cross product on all four edges; the quad centre
            // passes every edge.
            if (e.x * t.z - e.z * t.x < 0f) return false;   // outside one side
        }
        return true;
    }

    static void YAddPiece(System.Collections.Generic.List<CombineInstance> list, YardPiece p,
                          Vector3 at, Vector3 dir, float stretch, float extraYaw = 0f)
    {
        if (p == null || !p.Ok) return;
        // The piece's length axis, which LoadPiece put along x, is turned onto dir, and extraYaw
        // then turns it about its own y.
        Quaternion rot = Quaternion.FromToRotation(Vector3.right, dir) * Quaternion.Euler(0f, extraYaw, 0f);
        // The stretch scales only the length axis, after C has seated the piece.
        Matrix4x4 m = Matrix4x4.TRS(at, rot, new Vector3(stretch, 1f, 1f)) * p.C;
        // Each submesh gets its own instance, because YEmit merges all submeshes into one that
        // uses a single material.
        for (int s = 0; s < p.Mesh.subMeshCount; s++)
            list.Add(new CombineInstance { mesh = p.Mesh, subMeshIndex = s, transform = m });
    }

    /// <summary>Fence run from a to b: whole modules stretched to fit, a
    /// module left out wherever its ground is not free.</summary>
    static void YFenceRun(System.Collections.Generic.List<CombineInstance> list,
                          Vector3 a, Vector3 b, Transform self, System.Collections.Generic.List<Vector4> rects)
    {
        Vector3 d = YFlat(b - a);
        float tot = d.magnitude;
        // Runs shorter than 0.6 are dropped entirely.
        if (tot < 0.6f) return;
        // For example, tot 7.3 with Len 2.0 gives round(3.65) = 4 modules, seg 1.825 and stretch
        // 0.9125.
        int n = Mathf.Max(1, Mathf.RoundToInt(tot / yModule.Len));
        float seg = tot / n, stretch = seg / yModule.Len;
        Vector3 step = d / tot;
        for (int i = 0; i < n; i++)
        {
            Vector3 p0 = a + step * (seg * i), p1 = a + step * (seg * (i + 1));
            // Both ends follow the terrain, and dir keeps the height difference, so each module
            // tilts with the slope.
            p0.y = HeightAt(p0); p1.y = HeightAt(p1);
            // A refused module leaves a gap in the run; both counters feed the summary log.
            if (!YardFree(p0, p1, self, rects)) { yRefused++; continue; }
            yPlaced++;
            // The centre sits at the lower end's height minus 0.04, so the module is sunk into the
            // ground rather than hovering.
            Vector3 mid = (p0 + p1) * 0.5f; mid.y = Mathf.Min(p0.y, p1.y) - 0.04f;
            Vector3 dir = (p1 - p0).normalized;
            YAddPiece(list, yModule, mid, dir, stretch);
        }
    }

    static void YPostAt(System.Collections.Generic.List<CombineInstance> list, Vector3 p, Transform self, System.Collections.Generic.List<Vector4> rects)
    {
        p.y = HeightAt(p) - 0.05f;
        // A 0.01-long segment makes YardFree test essentially the post's own spot.
        if (!yPost.Ok || !YardFree(p, p + Vector3.right * 0.01f, self, rects)) return;
        YAddPiece(list, yPost, p, Vector3.right, 1f);
    }

    static void YLadder(System.Collections.Generic.List<CombineInstance> list, Vector3 foot, Vector3 wallDir, float h)
    {
        var mesh = YCube();
        // stiles lean back off the wall
        Vector3 off = Vector3.Cross(Vector3.up, wallDir).normalized;
        // The -14° pitch tips the ladder's up axis toward -wallDir; at h = 3.1 the top ends about
        // 0.75 (3.1·sin 14°) further that way than the foot.
        Quaternion rot = Quaternion.LookRotation(wallDir, Vector3.up) * Quaternion.Euler(-14f, 0f, 0f);
        for (int s = -1; s <= 1; s += 2)
        {
            Vector3 at = foot + off * (0.22f * s) + rot * Vector3.up * (h * 0.5f);
            list.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(at, rot, new Vector3(0.06f, h, 0.05f)) });
        }
        // At h = 3.1, rungs go at 0.3, 0.62 … 2.86 while r stays below 3.0, which makes nine
        // rungs.
        for (float r = 0.3f; r < h - 0.1f; r += 0.32f)
        {
            Vector3 at = foot + rot * Vector3.up * r;
            list.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(at, rot, new Vector3(0.46f, 0.035f, 0.035f)) });
        }
    }

    static Mesh YCube()
    {
        // The primitive's mesh is cached, and the temporary cube object is destroyed.
        if (weCube) return weCube;
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        weCube = g.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(g);
        return weCube;
    }

    static void DressYards(Transform root)
    {
        // Nothing is built when yards are unwanted, no house was recorded, or the fence module
        // failed to load.
        if (!YardsWanted || villageHouses.Count == 0 || !YardReady()) return;
        var holderY = new GameObject("WE yards").transform;
        holderY.SetParent(root, false);
        var rects = new System.Collections.Generic.List<Vector4>();
        // Quads and rects start empty on each call, so overlap tests see only the yards of this
        // call.
        yardQuads.Clear();
        int made = 0, wells = 0, ladders = 0;
        yPlaced = yRefused = 0;

        for (int i = 0; i < villageHouses.Count; i++)
        {
            var house = villageHouses[i].Key;
            Vector3 face = YFlat(villageHouses[i].Value).normalized;
            if (!house || face.sqrMagnitude < 0.5f) continue;
            Vector3 right = Vector3.Cross(Vector3.up, face);
            // footprint box in the house's frame: uL, uR along the front,
            // vB, vF back from and forward of the house origin
            Vector4 box = villageBoxes[i];
            float uL = box.x, uR = box.y, vB = box.z, vF = box.w;
            // Footprints narrower than 2, or wider or deeper than HamletBack, are skipped; a zero
            // box has width 0 and is skipped too.
            if (uR - uL < 2f || uR - uL > WETrenchField.HamletBack || vF - vB > WETrenchField.HamletBack) continue;
            // The seed uses the position rounded to 0.1, so the same house gets the same yard on
            // each build; at (12.34, 5.67) it is 123·7919 ^ 57 = 974037 ^ 57.
            System.Random rng = new System.Random(
                Mathf.RoundToInt(house.position.x * 10) * 7919 ^ Mathf.RoundToInt(house.position.z * 10));
            // The yard extends 3.2–4.7 ahead of the front, 5.5–8.5 behind the back and 2.2–3.6
            // past each side; the draws below run in a fixed order, so adding or moving one
            // reshuffles every later value for the house.
            float setback = 3.2f + (float)rng.NextDouble() * 1.5f;
            float scanBack = 5.5f + (float)rng.NextDouble() * 3f;
            float side = 2.2f + (float)rng.NextDouble() * 1.4f;
            Vector3 P(float bu, float bx)   // bu: along the front; bx: outward
            { return house.position + right * bu + face * bx; }
            // yard corners: back-left, back-right, front-right, front-left
            Vector3 p0 = P(uL - side, vB - scanBack);
            Vector3 p1 = P(uR + side, vB - scanBack), p2 = P(uR + side, vF + setback);
            Vector3 p3 = P(uL - side, vF + setback);
            var list = new System.Collections.Generic.List<CombineInstance>();
            // front run, with a gateway near the middle of the house front
            float xg = (uL + uR) * 0.5f + ((float)rng.NextDouble() - 0.5f) * 2f;
            // Without a gatepost piece the gap is 2.4 wide and stays empty.
            float gateHalf = (yGatePost.Ok ? yGatePost.Len : 2.4f) * 0.5f;
            Vector3 g0 = P(xg - gateHalf, vF + setback);
            Vector3 g1 = P(xg + gateHalf, vF + setback);
            YFenceRun(list, p3, g0, house, rects);
            YFenceRun(list, g1, p2, house, rects);
            if (yGatePost.Ok)
            {
                Vector3 c = (g0 + g1) * 0.5f; c.y = HeightAt(c) - 0.04f;
                // The gate pieces go in only if the gap's midpoint is free.
                if (YardFree(g0, g1, house, rects))
                {
                    YAddPiece(list, yGatePost, c, right, 1f);
                    // The gate is turned 80° about its own y and offset back from the fence line
                    // by yGate.Len * Wall.
                    if (yGate.Ok) YAddPiece(list, yGate,
                        c + right * (yGate.Len * 0.5f - 0.05f) - face * (yGate.Len * Wall), right, 1f, 80f);
                }
            }
            // These are the right side (p2 to p1) and the left side (p0 to p3).
            YFenceRun(list, p2, p1, house, rects);
            YFenceRun(list, p0, p3, house, rects);
            // back: one run with a gap of ldW left at a random point along it
            float backLen = Vector3.Distance(YFlat(p0), YFlat(p1));
            float ldW = KitTop;
            // The gap starts 1.5 to backLen − 1.5 − ldW from p0; for example, backLen 14 with ldW
            // 1 gives 1.5 to 11.5.
            float lz = Mathf.Lerp(1.5f, backLen - 1.5f - ldW, (float)rng.NextDouble());
            Vector3 back = YFlat(p1 - p0).normalized;
            // The two runs leave uncovered the span from lz to lz + ldW measured from p0.
            YFenceRun(list, p1, p0 + back * (lz + ldW), house, rects);
            YFenceRun(list, p0 + back * lz, p0, house, rects);
            foreach (var cp in new Vector3[] { p0, p1, p2, p3 }) YPostAt(list, cp, house, rects);

            // the well: sometimes, in the back part of the yard, scaled to
            // about 2.9 m high and turned at random
            var wellL = new System.Collections.Generic.List<CombineInstance>();
            // About one yard in three gets a well, placed 25–75% across the width and
            // 0.55·scanBack behind the back edge.
            if (yWell.Ok && rng.NextDouble() < 0.34)
            {
                Vector3 at = P(Mathf.Lerp(uL, uR, 0.25f + (float)rng.NextDouble() * 0.5f), vB - scanBack * 0.55f);
                at.y = HeightAt(at) - 0.08f;
                // The well is scaled so it stands 2.9 high; for example, Size.y 1.45 gives 2.0,
                // with heights floored at 0.3 and the scale clamped to 0.2–3.
                float s = Mathf.Clamp(2.9f / Mathf.Max(0.3f, yWell.Size.y), 0.2f, 3f);
                var m = Matrix4x4.TRS(at, Quaternion.LookRotation(face)
                        * Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f),
                        Vector3.one * s) * yWell.C;
                for (int k = 0; k < yWell.Mesh.subMeshCount; k++)
                    wellL.Add(new CombineInstance { mesh = yWell.Mesh, subMeshIndex = k, transform = m });
                wells++;
            }
            if (rng.NextDouble() < 0.5)
            {
                // A ladder goes into half the yards, 0.75 behind the back edge, drawn into the
                // fence list so it uses the fence material.
                Vector3 lf = P(Mathf.Lerp(uL, uR, 0.2f + (float)rng.NextDouble() * 0.6f), vB - 0.75f);
                lf.y = HeightAt(lf);
                YLadder(list, lf, face, 3.1f);
                ladders++;
            }
            if (list.Count > 0)
            {
                // Fence modules, posts, gate and ladder all share the fence material in one mesh.
                YEmit(holderY, "yard", list, yFenceMat);
                made++;
            }
            // The well gets its own mesh because it uses a different material.
            if (wellL.Count > 0) YEmit(holderY, "well", wellL, yWellMat);
            // register the footprint so later yards keep out of it
            yardQuads.Add(new Vector3[] { YFlat(p0), YFlat(p1), YFlat(p2), YFlat(p3) });
            rects.Add(new Vector4(0f, 0f, 0f, yardQuads.Count - 1));
        }
        Debug.Log("[WE] cours des maisons : " + made + " cours clôturées, " + wells + " puits, "
            + ladders + " échelles, " + yPlaced + " pans de clôture posés, " + yRefused
            + " refusés (route, tranchée, maison, point, pente, cour voisine)");
    }

    static void YEmit(Transform parent, string name, System.Collections.Generic.List<CombineInstance> list, Material mat)
    {
        // 32-bit indices let a combined mesh hold more than 65535 vertices.
        var m = new Mesh { name = "WE " + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // With mergeSubMeshes and useMatrices on, each instance's transform is baked into
        // world-space vertices in a single submesh.
        m.CombineMeshes(list.ToArray(), true, true);
        m.RecalculateBounds();
        var go = new GameObject("WE " + name);
        // The new object sits at the origin, and keeping its world pose cancels any parent
        // transform, so the baked world vertices stay in place.
        go.transform.SetParent(parent, true);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        go.isStatic = true;
    }
}
