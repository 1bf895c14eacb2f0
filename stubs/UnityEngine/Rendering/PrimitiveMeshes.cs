// Stand-in for the Unity engine's built-in primitive meshes (Sphere, Capsule, Cylinder, Cube, Plane,
// Quad): generated once, with Unity's sizes, normals, uvs and clockwise front faces.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Get(PrimitiveType type)
        {
            if (cache.TryGetValue(type, out var m) && m) return m;
            m = Build(type);
            m.name = type.ToString();
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[type] = m;
            return m;
        }

        sealed class Builder
        {
            internal readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            internal readonly List<Vector2> UV = new List<Vector2>();
            internal readonly List<int> T = new List<int>();
            internal int Add(Vector3 v, Vector3 n, Vector2 uv) { V.Add(v); N.Add(n); UV.Add(uv); return V.Count - 1; }
            internal Mesh ToMesh()
            {
                var m = new Mesh();
                m.SetVertices(V); m.SetNormals(N); m.SetUVs(0, UV); m.SetTriangles(T, 0);
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }

        static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Face(b, Vector3.forward, Vector3.left, Vector3.up);
                    Face(b, Vector3.back, Vector3.right, Vector3.up);
                    Face(b, Vector3.right, Vector3.forward, Vector3.up);
                    Face(b, Vector3.left, Vector3.back, Vector3.up);
                    Face(b, Vector3.up, Vector3.right, Vector3.forward);
                    Face(b, Vector3.down, Vector3.right, Vector3.back);
                    break;
                case PrimitiveType.Quad:
                    b.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
                    b.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
                    b.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
                    b.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
                    b.T.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    // 10 x 10 units in XZ, 11 x 11 vertices, facing up.
                    for (int z = 0; z <= 10; z++)
                        for (int x = 0; x <= 10; x++)
                            b.Add(new Vector3(5f - x, 0f, 5f - z), Vector3.up, new Vector2(x / 10f, z / 10f));
                    for (int z = 0; z < 10; z++)
                        for (int x = 0; x < 10; x++)
                        {
                            int a = z * 11 + x, r = a + 1, u = a + 11, ur = u + 1;
                            b.T.AddRange(new[] { a, u, r, r, u, ur });
                        }
                    break;
                case PrimitiveType.Sphere:
                {
                    var rings = new List<(float r, float y, Vector3 n, float v)>();
                    const int L = 16;
                    for (int i = 0; i <= L; i++)
                    {
                        float th = Mathf.PI * i / L;
                        rings.Add((0.5f * Mathf.Sin(th), 0.5f * Mathf.Cos(th), new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f), 1f - (float)i / L));
                    }
                    Lathe(b, rings);
                    break;
                }
                case PrimitiveType.Capsule:
                {
                    // Height 2, radius 0.5, along Y: two hemispheres joined by a cylinder.
                    var rings = new List<(float r, float y, Vector3 n, float v)>();
                    const int H = 8;
                    for (int i = 0; i <= H; i++)
                    {
                        float th = 0.5f * Mathf.PI * i / H;
                        float y = 0.5f + 0.5f * Mathf.Cos(th);
                        rings.Add((0.5f * Mathf.Sin(th), y, new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f), (y + 1f) / 2f));
                    }
                    for (int i = 0; i <= H; i++)
                    {
                        float th = 0.5f * Mathf.PI + 0.5f * Mathf.PI * i / H;
                        float y = -0.5f + 0.5f * Mathf.Cos(th);
                        rings.Add((0.5f * Mathf.Sin(th), y, new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0f), (y + 1f) / 2f));
                    }
                    Lathe(b, rings);
                    break;
                }
                case PrimitiveType.Cylinder:
                {
                    // Height 2, radius 0.5, along Y, with flat caps.
                    Lathe(b, new List<(float, float, Vector3, float)> { (0.5f, 1f, Vector3.right, 1f), (0.5f, -1f, Vector3.right, 0f) });
                    Cap(b, 1f);
                    Cap(b, -1f);
                    break;
                }
            }
            return b.ToMesh();
        }

        // A unit cube face: its centre at normal * 0.5, spanned by u (right) and v (up), seen from outside.
        static void Face(Builder b, Vector3 n, Vector3 u, Vector3 v)
        {
            var c = n * 0.5f;
            int i = b.Add(c - u * 0.5f - v * 0.5f, n, new Vector2(0f, 0f));
            b.Add(c + u * 0.5f - v * 0.5f, n, new Vector2(1f, 0f));
            b.Add(c - u * 0.5f + v * 0.5f, n, new Vector2(0f, 1f));
            b.Add(c + u * 0.5f + v * 0.5f, n, new Vector2(1f, 1f));
            b.T.AddRange(new[] { i, i + 3, i + 1, i + 3, i, i + 2 });
        }

        const int Segments = 24;

        // Rings from top to bottom, turned around Y; n is the normal in the XY plane at angle 0.
        static void Lathe(Builder b, List<(float r, float y, Vector3 n, float v)> rings)
        {
            int start = b.V.Count;
            foreach (var (r, y, n, v) in rings)
                for (int j = 0; j <= Segments; j++)
                {
                    float ph = 2f * Mathf.PI * j / Segments;
                    float c = Mathf.Cos(ph), s = Mathf.Sin(ph);
                    b.Add(new Vector3(r * c, y, r * s), new Vector3(n.x * c, n.y, n.x * s).normalized, new Vector2(1f - (float)j / Segments, v));
                }
            int row = Segments + 1;
            for (int i = 0; i + 1 < rings.Count; i++)
                for (int j = 0; j < Segments; j++)
                {
                    int a = start + i * row + j, bb = a + 1, c = a + row, d = c + 1;
                    b.T.AddRange(new[] { a, bb, c, bb, d, c });
                }
        }

        static void Cap(Builder b, float y)
        {
            var n = new Vector3(0f, Mathf.Sign(y), 0f);
            int centre = b.Add(new Vector3(0f, y, 0f), n, new Vector2(0.5f, 0.5f));
            for (int j = 0; j <= Segments; j++)
            {
                float ph = 2f * Mathf.PI * j / Segments;
                float c = Mathf.Cos(ph), s = Mathf.Sin(ph);
                b.Add(new Vector3(0.5f * c, y, 0.5f * s), n, new Vector2(0.5f + 0.5f * c, 0.5f + 0.5f * s));
            }
            for (int j = 0; j < Segments; j++)
            {
                int p = centre + 1 + j, q = p + 1;
                if (y > 0f) b.T.AddRange(new[] { centre, q, p }); else b.T.AddRange(new[] { centre, p, q });
            }
        }
    }
}
