using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The ground: its material, the mesh of the height grid in square chunks with their collision,
/// the colour mix each vertex carries for the ground shader, the dirt roads of the strips and
/// the grass cards of the green maps.
/// </summary>
/// <remarks>
/// The vertex colour is the ground shader's mix, as the road strips of part 1 write it:
/// r bare dry earth, g straw, b grass, a mud; uv2 carries the depth of the ruts.
/// </remarks>
public static partial class WETrenchField
{
    /// <summary>The field's ground material: the DordaLin/Ground shader with the scene's mud as
    /// its earth layer, or the mud itself when the shader is not there.</summary>
    static Material GroundMaterial(Material mud)
    {
        groundD = false;
        Shader sh = Shader.Find("DordaLin/Ground");
        if (!sh || !sh.isSupported) return mud;
        var m = new Material(sh) { name = "WE ground mix", color = mud.color };
        if (mud.mainTexture) m.mainTexture = mud.mainTexture;
        // The field is painted through its vertex colours; copies for the kit's earth turn UVs on.
        m.SetFloat("_UseUV", 0f);
        // The rut layer is optional art; without it uv2 stays empty.
        Texture2D ruts = null;
        try { ruts = Resources.Load<Texture2D>("DordaLin/Ground/ruts"); } catch { }
        if (ruts)
        {
            m.SetTexture("_RutTex", ruts);
            groundD = true;
        }
        // Winter keeps a snapshot of the relief, and the shader lays snow on it.
        m.SetFloat("_Snow", HRel != null ? 1f : 0f);
        return m;
    }

    /// <summary>
    /// Lays the ground: the thrown-up earth beside the trenches first, then the grid as meshes of
    /// ChunkCells cells a side, each with its mesh collider, named "WE ground". Cells hidden under
    /// kit pieces are left open, the pieces bring their own floor. The ground as built is kept
    /// for the digs.
    /// </summary>
    static void BuildGround(Transform root, Material mix, int layer)
    {
        KitDistBuild();
        KitBerms();
        H0 = (float[,])H.Clone();
        chunks.Clear();
        int cu = Mathf.CeilToInt(nu / (float)ChunkCells), cv = Mathf.CeilToInt(nv / (float)ChunkCells);
        int tris = 0;
        for (int ci = 0; ci < cu; ci++)
            for (int cj = 0; cj < cv; cj++)
            {
                var go = new GameObject("WE ground") { layer = layer };
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mix;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // Without a display only the collision counts.
                if (Headless) mr.enabled = false;
                go.AddComponent<MeshCollider>();
                go.isStatic = true;
                chunks[CellKey(ci, cj)] = go;
                tris += FillChunk(go, ci, cj);
            }
        Debug.Log("[WE] champ de tranchées : sol de " + chunks.Count + " morceaux, " + tris + " triangles");
    }

    /// <summary>Rebuilds the ground chunks over the nodes i0..i1, j0..j1 and the node round them,
    /// whose normals read the changed nodes; neighbouring chunks share their edge nodes.</summary>
    static void RebuildGround(int i0, int i1, int j0, int j1)
    {
        int c0 = Mathf.Max(0, (i0 - 2) / ChunkCells), c1 = Mathf.Min(nu, i1 + 1) / ChunkCells;
        int r0 = Mathf.Max(0, (j0 - 2) / ChunkCells), r1 = Mathf.Min(nv, j1 + 1) / ChunkCells;
        for (int ci = c0; ci <= c1; ci++)
            for (int cj = r0; cj <= r1; cj++)
            {
                GameObject go;
                if (chunks.TryGetValue(CellKey(ci, cj), out go) && go) FillChunk(go, ci, cj);
            }
    }

    /// <summary>Builds one chunk's mesh from the grid and hands it to its renderer and collider;
    /// returns its triangle count.</summary>
    static int FillChunk(GameObject go, int ci, int cj)
    {
        int i0 = ci * ChunkCells, j0 = cj * ChunkCells;
        int i1 = Mathf.Min(nu, i0 + ChunkCells), j1 = Mathf.Min(nv, j0 + ChunkCells);
        int w = i1 - i0 + 1, h = j1 - j0 + 1;
        if (w < 2 || h < 2) return 0;
        bool paint = !Headless;
        var vs = new Vector3[w * h];
        var ns = new Vector3[w * h];
        var uv = new Vector2[w * h];
        var cs = paint ? new Color[w * h] : null;
        var ex = paint ? new List<Vector2>(w * h) : null;
        for (int b = 0; b < h; b++)
            for (int a = 0; a < w; a++)
            {
                int i = i0 + a, j = j0 + b, k = b * w + a;
                float u = uMin + i * Cell, v = vMin + j * Cell, y = H[i, j];
                Vector3 p = World(u, v, y);
                vs[k] = p;
                uv[k] = new Vector2(p.x, p.z) / 8f;
                // The slope from the neighbouring nodes, so the shading runs on across chunks.
                int ia = Mathf.Max(0, i - 1), ib = Mathf.Min(nu, i + 1), ja = Mathf.Max(0, j - 1), jb = Mathf.Min(nv, j + 1);
                float du = (H[ib, j] - H[ia, j]) / Mathf.Max(Cell, (ib - ia) * Cell);
                float dv = (H[i, jb] - H[i, ja]) / Mathf.Max(Cell, (jb - ja) * Cell);
                ns[k] = (Vector3.up - U * du - V * dv).normalized;
                if (!paint) continue;
                Color c = GroundMix(u, v, y);
                Vector2 e = Vector2.zero;
                if (green) c = StripTint(c, u, v, y, out e);
                cs[k] = c;
                ex.Add(groundD ? e : Vector2.zero);
            }
        var ts = new List<int>((w - 1) * (h - 1) * 6);
        for (int b = 0; b < h - 1; b++)
            for (int a = 0; a < w - 1; a++)
            {
                int i = i0 + a, j = j0 + b;
                // Under a kit piece the piece is the floor.
                if (kitMask != null && KitHidden(i, j) && KitHidden(i + 1, j) && KitHidden(i, j + 1) && KitHidden(i + 1, j + 1)) continue;
                int p00 = b * w + a, p10 = p00 + 1, p01 = p00 + w, p11 = p01 + 1;
                // Cross(U, V) is up, so this winding faces the sky.
                ts.Add(p00); ts.Add(p10); ts.Add(p01);
                ts.Add(p10); ts.Add(p11); ts.Add(p01);
            }
        var mf = go.GetComponent<MeshFilter>();
        Mesh old = mf.sharedMesh;
        var mesh = new Mesh { name = "WE ground", indexFormat = vs.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.vertices = vs;
        mesh.normals = ns;
        mesh.uv = uv;
        if (paint)
        {
            mesh.colors = cs;
            mesh.SetUVs(2, ex);
        }
        mesh.SetTriangles(ts, 0);
        mesh.RecalculateBounds();
        mf.sharedMesh = mesh;
        go.GetComponent<MeshCollider>().sharedMesh = mesh;
        if (old) Object.Destroy(old);
        return ts.Count / 3;
    }

    /// <summary>Bilinear height of a grid laid like H.</summary>
    static float GridAt(float[,] g, float u, float v)
    {
        float x = (u - uMin) / Cell, y = (v - vMin) / Cell;
        int i = Mathf.Clamp(Mathf.FloorToInt(x), 0, nu - 1), j = Mathf.Clamp(Mathf.FloorToInt(y), 0, nv - 1);
        float a = Mathf.Clamp01(x - i), b = Mathf.Clamp01(y - j);
        return Mathf.Lerp(Mathf.Lerp(g[i, j], g[i + 1, j], a), Mathf.Lerp(g[i, j + 1], g[i + 1, j + 1], a), b);
    }

    /// <summary>The ground mix at (u, v), height h: the map's field cover, churned to mud beside
    /// the trenches and in the holes, and, in winter, where the ground was dug since.</summary>
    static Color GroundMix(float u, float v, float h)
    {
        Field f;
        if (hosto) f = HostoField(u, v);
        else if (marni) f = MarniField(u, v);
        else
        {
            // Open country: grass with patches of straw, ploughed strips far from the middle.
            f = new Field();
            float n = Mathf.PerlinNoise(u * 0.04f + 11.7f, v * 0.04f + 3.1f);
            float m = Mathf.PerlinNoise(u * 0.011f + 7.3f, v * 0.011f + 2.9f);
            f.Grass = 0.55f + 0.35f * n;
            f.Straw = Mathf.Clamp01((m - 0.45f) * 1.6f) * 0.7f;
            if (m > 0.68f) { f.Plow = Mathf.Clamp01((m - 0.68f) * 6f); f.Rows = Rows(u, v, 1f, 2.8f); }
        }
        float mud = 1f - KitMudFactor(u, v);
        // The bottom of a hole is bare earth.
        float before = kitH != null ? GridAt(kitH, u, v) : y0;
        mud = Mathf.Max(mud, Mathf.Clamp01((before - h - 0.4f) / 0.8f));
        if (HRel != null) mud = Mathf.Max(mud, Mathf.Clamp01((GridAt(HRel, u, v) - h - 0.2f) / 0.6f));
        float dirt = Mathf.Clamp01(f.Plow * (0.55f + 0.45f * f.Rows) + f.Scorch * 0.5f);
        return new Color(dirt, Mathf.Clamp01(f.Straw * (1f - mud)), Mathf.Clamp01(f.Grass * (1f - mud)), Mathf.Clamp01(mud));
    }

    /// <summary>
    /// The green maps' tint: the verges of the roads (and Marnivka's middle track) are trampled,
    /// less grass and more bare earth, with shallow ruts in uv2; the rest keeps its mix.
    /// </summary>
    static Color StripTint(Color c, float u, float v, float h, out Vector2 ext)
    {
        ext = Vector2.zero;
        Vector2 p = new Vector2(u, v);
        float edge = float.MaxValue;
        for (int i = 0; i < roads.Count; i++)
        {
            Vector4 r = roads[i];
            float m = roadW[i] * 0.5f + 3f;
            // Most roads are far: their box says so before any projection.
            if (u < Mathf.Min(r.x, r.z) - m || u > Mathf.Max(r.x, r.z) + m || v < Mathf.Min(r.y, r.w) - m || v > Mathf.Max(r.y, r.w) + m) continue;
            Vector2 a = new Vector2(r.x, r.y), ab = new Vector2(r.z, r.w) - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.01f, ab.sqrMagnitude));
            edge = Mathf.Min(edge, Vector2.Distance(p, a + ab * t) - roadW[i] * 0.5f);
        }
        if (marni && !sereb) edge = Mathf.Min(edge, Mathf.Abs(u - 0.5f * D) - 3f);
        if (edge >= 3f) return c;
        // Full wear at the road's edge, none 3 m out.
        float w = 1f - Mathf.Clamp01(edge / 3f);
        c.b *= 1f - 0.55f * w;
        c.g *= 1f - 0.3f * w;
        c.r = Mathf.Max(c.r, 0.45f * w);
        c.a = Mathf.Max(c.a, 0.35f * w);
        ext = new Vector2(0.06f, 0.12f) * w;
        return c;
    }

    /// <summary>The dirt roads of the strips: the textured ribbons when the ground shader takes
    /// them, plain earth-coloured strips otherwise.</summary>
    static void StripRoadMeshes(Transform root, int layer)
    {
        if (StripRoadsTextured(root, layer) || Headless) return;
        var vs = new List<Vector3>();
        var ts = new List<int>();
        for (int r = 0; r < StripRoads.Length; r++)
            for (int i = 1; i < StripRoads[r].Length; i++)
                Strip(vs, ts, StripRoads[r][i - 1], StripRoads[r][i], StripRoadW[r], 0.04f, false, 0f);
        if (vs.Count == 0) return;
        var go = MeshObject(root, "WE dirt roads", vs, ts, Mat(new Color(0.4f, 0.32f, 0.23f)), layer);
        go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>Grass cards over the green maps: pairs of crossed blades wherever the ground's
    /// grass is thick, off roads, houses and trenches, merged into one "WE grass cards" mesh with
    /// the grass's own material.</summary>
    static void StripCards(Transform g, Material host, int layer)
    {
        if (Headless) return;
        var rng = new System.Random(5151);
        var vs = new List<Vector3>();
        var uvs = new List<Vector2>();
        var ts = new List<int>();
        int cards = 0;
        const float Step = 2.6f;
        for (float u = uMin + 16f; u < uMax - 16f && vs.Count < 60000; u += Step)
            for (float v = vMin + 16f; v < vMax - 16f && vs.Count < 60000; v += Step)
            {
                float uu = u + (float)rng.NextDouble() * Step, vv = v + (float)rng.NextDouble() * Step;
                float keep = 0.45f + 0.3f * (float)rng.NextDouble();
                float yaw = (float)rng.NextDouble() * Mathf.PI;
                Vector3 w = World(uu, vv, 0f);
                w.y = HeightAt(w);
                if (GroundMix(uu, vv, w.y).b < keep) continue;
                if (OnRoad(uu, vv, 1f) || NearHouse(uu, vv, 1f) || InTrench(w, 0.6f)) continue;
                for (int q = 0; q < 2; q++)
                {
                    float a = yaw + q * Mathf.PI * 0.5f;
                    Vector3 side = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.45f;
                    int b = vs.Count;
                    vs.Add(w - side); vs.Add(w + side);
                    vs.Add(w + side + Vector3.up * 0.55f); vs.Add(w - side + Vector3.up * 0.55f);
                    uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f));
                    uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(0f, 1f));
                    // Both windings: a card shows from either side.
                    ts.Add(b); ts.Add(b + 2); ts.Add(b + 1); ts.Add(b); ts.Add(b + 3); ts.Add(b + 2);
                    ts.Add(b); ts.Add(b + 1); ts.Add(b + 2); ts.Add(b); ts.Add(b + 2); ts.Add(b + 3);
                }
                cards++;
            }
        if (cards == 0) return;
        var mesh = new Mesh { name = "WE grass cards", indexFormat = vs.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(vs);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(ts, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var go = new GameObject("WE grass cards") { layer = layer };
        go.transform.SetParent(g, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = host ? host : Mat(new Color(0.36f, 0.42f, 0.2f));
        mr.shadowCastingMode = ShadowCastingMode.Off;
        go.isStatic = true;
        Debug.Log("[WE] herbes : " + cards + " touffes en cartes");
    }
}
