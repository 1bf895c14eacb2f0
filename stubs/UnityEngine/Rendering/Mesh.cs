// Stand-in for UnityEngine.Mesh, CombineInstance, BoneWeight, BoneWeight1 and
// UnityEngine.Rendering.SubMeshDescriptor (Unity engine): real vertex data, sub-meshes, bounds,
// normals and tangents computed for real, CombineMeshes that transforms and merges for real.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        // Vertex data: positions, then optional channels (empty when absent, as Unity reports them).
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        Vector4[][] uvs = new Vector4[8][];
        // Per vertex: how many bone influences, then all influences in vertex order (heaviest first).
        byte[] bonesPerVertex = new byte[0];
        BoneWeight1[] weights = new BoneWeight1[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds box;
        IndexFormat format = IndexFormat.UInt16;
        bool readable = true;

        public Mesh() { }

        internal override void AfterClone()
        {
            verts = (Vector3[])verts.Clone(); norms = (Vector3[])norms.Clone(); tans = (Vector4[])tans.Clone();
            cols = (Color[])cols.Clone();
            var u = uvs;
            uvs = new Vector4[8][];
            for (int i = 0; i < 8; i++) uvs[i] = (Vector4[])u[i]?.Clone();
            bonesPerVertex = (byte[])bonesPerVertex.Clone(); weights = (BoneWeight1[])weights.Clone(); binds = (Matrix4x4[])binds.Clone();
            subs = subs.ConvertAll(s => (int[])s.Clone());
        }

        // ---------- state ----------
        public bool isReadable => readable;
        public int vertexCount => verts.Length;
        public Bounds bounds { get => box; set => box = value; }
        public IndexFormat indexFormat
        {
            get => format;
            set
            {
                // Changing the format clears the index buffer to a single empty sub-mesh.
                if (value == format) return;
                format = value;
                subs = new List<int[]> { new int[0] };
            }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can not be negative."); return; }
                while (subs.Count < value) subs.Add(new int[0]);
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        /// <summary>
        /// This does nothing in this stub; in Unity it tells the engine to keep the mesh buffers
        /// ready for frequent updates.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// No data goes anywhere in this stub, and the only effect is that the vertex and index
        /// data can no longer be read or written; Unity also sends the data to the graphics card.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        bool CanAccess(string what)
        {
            if (readable) return true;
            Debug.LogError($"Mesh '{name}' is not readable, so its {what} cannot be read or written.");
            return false;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored in this stub, unlike Unity, where it decides whether the
        /// vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < 8; i++) uvs[i] = null;
            bonesPerVertex = new byte[0]; weights = new BoneWeight1[0];
            subs = new List<int[]> { new int[0] };
            box = default;
        }

        // ---------- vertex channels ----------
        public Vector3[] vertices
        {
            get => CanAccess("vertices") ? (Vector3[])verts.Clone() : new Vector3[0];
            set => SetPositions(value ?? new Vector3[0], "vertices");
        }
        void SetPositions(Vector3[] v, string what)
        {
            if (!CanAccess(what)) return;
            int maxIndex = -1;
            foreach (var s in subs) foreach (int i in s) if (i > maxIndex) maxIndex = i;
            if (maxIndex >= v.Length)
            {
                Debug.LogError($"Mesh.{what} is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            int n = v.Length;
            if (n != verts.Length)
            {
                // The other channels follow the new vertex count.
                if (norms.Length > 0) Array.Resize(ref norms, n);
                if (tans.Length > 0) Array.Resize(ref tans, n);
                if (cols.Length > 0) Array.Resize(ref cols, n);
                for (int c = 0; c < 8; c++) if (uvs[c] != null) Array.Resize(ref uvs[c], n);
                if (bonesPerVertex.Length > 0) { bonesPerVertex = new byte[0]; weights = new BoneWeight1[0]; }
            }
            verts = (Vector3[])v.Clone();
        }

        T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != verts.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])value.Clone();
        }

        public Vector3[] normals
        {
            get => CanAccess("normals") ? (Vector3[])norms.Clone() : new Vector3[0];
            set { if (CanAccess("normals")) norms = Channel(value, "normals") ?? norms; }
        }
        public Vector4[] tangents
        {
            get => CanAccess("tangents") ? (Vector4[])tans.Clone() : new Vector4[0];
            set { if (CanAccess("tangents")) tans = Channel(value, "tangents") ?? tans; }
        }
        public Color[] colors
        {
            get => CanAccess("colors") ? (Color[])cols.Clone() : new Color[0];
            set { if (CanAccess("colors")) cols = Channel(value, "colors") ?? cols; }
        }
        public Color32[] colors32
        {
            get => CanAccess("colors") ? Array.ConvertAll(cols, c => (Color32)c) : new Color32[0];
            set { if (CanAccess("colors")) cols = Channel(value == null ? null : Array.ConvertAll(value, c => (Color)c), "colors32") ?? cols; }
        }

        Vector2[] GetUV2(int ch) => uvs[ch] == null ? new Vector2[0] : Array.ConvertAll(uvs[ch], v => new Vector2(v.x, v.y));
        void SetUV(int ch, Vector4[] v, string what)
        {
            if (!CanAccess(what)) return;
            if (v == null || v.Length == 0) { uvs[ch] = null; return; }
            var c = Channel(v, what);
            if (c != null) uvs[ch] = c;
        }
        static Vector4[] Widen(Vector2[] a) => a == null ? null : Array.ConvertAll(a, v => new Vector4(v.x, v.y, 0f, 0f));

        public Vector2[] uv { get => CanAccess("uv") ? GetUV2(0) : new Vector2[0]; set => SetUV(0, Widen(value), "uv"); }
        public Vector2[] uv2 { get => CanAccess("uv2") ? GetUV2(1) : new Vector2[0]; set => SetUV(1, Widen(value), "uv2"); }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); if (CanAccess("vertices")) vertices.AddRange(verts); }
        public void SetVertices(List<Vector3> inVertices) => SetPositions(inVertices.ToArray(), "vertices");
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();

        static bool UVChannel(int ch)
        {
            if (ch >= 0 && ch < 8) return true;
            Debug.LogError($"There is no uv channel {ch}: a mesh has channels 0 to 7.");
            return false;
        }
        public void SetUVs(int channel, List<Vector2> uvs) { if (UVChannel(channel)) SetUV(channel, Widen(uvs.ToArray()), "uv"); }
        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            if (UVChannel(channel) && CanAccess("uv") && this.uvs[channel] != null) foreach (var v in this.uvs[channel]) uvs.Add(new Vector2(v.x, v.y));
        }

        // ---------- skinning data ----------
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }

        public BoneWeight[] boneWeights
        {
            get
            {
                if (!CanAccess("boneWeights") || bonesPerVertex.Length == 0) return new BoneWeight[0];
                var r = new BoneWeight[verts.Length];
                int o = 0;
                for (int v = 0; v < r.Length; v++)
                {
                    int n = bonesPerVertex[v];
                    var b = new BoneWeight();
                    if (n > 0) { b.boneIndex0 = weights[o].boneIndex; b.weight0 = weights[o].weight; }
                    if (n > 1) { b.boneIndex1 = weights[o + 1].boneIndex; b.weight1 = weights[o + 1].weight; }
                    if (n > 2) { b.boneIndex2 = weights[o + 2].boneIndex; b.weight2 = weights[o + 2].weight; }
                    if (n > 3) { b.boneIndex3 = weights[o + 3].boneIndex; b.weight3 = weights[o + 3].weight; }
                    r[v] = b; o += n;
                }
                return r;
            }
            set
            {
                if (!CanAccess("boneWeights")) return;
                if (value == null || value.Length == 0) { bonesPerVertex = new byte[0]; weights = new BoneWeight1[0]; return; }
                if (value.Length != verts.Length) { Debug.LogError("Mesh.boneWeights is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array."); return; }
                var per = new byte[value.Length];
                var all = new List<BoneWeight1>(value.Length * 2);
                var tmp = new List<BoneWeight1>(4);
                for (int v = 0; v < value.Length; v++)
                {
                    var b = value[v];
                    tmp.Clear();
                    void Add(int i, float w) { if (w > 0f) tmp.Add(new BoneWeight1 { boneIndex = i, weight = w }); }
                    Add(b.boneIndex0, b.weight0); Add(b.boneIndex1, b.weight1); Add(b.boneIndex2, b.weight2); Add(b.boneIndex3, b.weight3);
                    tmp.Sort((x, y) => y.weight.CompareTo(x.weight));
                    per[v] = (byte)tmp.Count;
                    all.AddRange(tmp);
                }
                bonesPerVertex = per; weights = all.ToArray();
            }
        }

        /// <summary>
        /// This stub hands back a fresh copy each time, so writing to the array never changes the
        /// mesh; Unity's array points straight at the mesh's own data.
        /// </summary>
        public NativeArray<byte> GetBonesPerVertex() => Native.Of(bonesPerVertex);
        public NativeArray<BoneWeight1> GetAllBoneWeights() => Native.Of(weights);
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            if (!CanAccess("boneWeights")) return;
            if (bonesPerVertex.Length != verts.Length) { Debug.LogError("Mesh.SetBoneWeights: bonesPerVertex must have one entry per vertex."); return; }
            var per = new byte[bonesPerVertex.Length];
            int total = 0;
            for (int i = 0; i < per.Length; i++) { per[i] = bonesPerVertex[i]; total += per[i]; }
            if (total != weights.Length) { Debug.LogError("Mesh.SetBoneWeights: the weights array does not match the counts in bonesPerVertex."); return; }
            var all = new BoneWeight1[total];
            for (int i = 0; i < total; i++) all[i] = weights[i];
            this.bonesPerVertex = per; this.weights = all;
        }

        // ---------- indices ----------
        public int[] triangles
        {
            get
            {
                if (!CanAccess("triangles")) return new int[0];
                var all = new List<int>();
                foreach (var s in subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                if (!CanAccess("triangles") || !ValidIndices(value ?? new int[0], 0)) return;
                subs = new List<int[]> { Stored(value ?? new int[0], 0) };
                RecalculateBounds();
            }
        }

        bool ValidIndices(IList<int> t, int baseVertex)
        {
            if (t.Count % 3 != 0) { Debug.LogError($"Triangles not set: {t.Count} indices do not make whole triangles of 3."); return false; }
            foreach (int i in t)
                if (i + baseVertex < 0 || i + baseVertex >= verts.Length)
                {
                    Debug.LogError($"Triangles not set: index {i + baseVertex} names no vertex of the {verts.Length} in mesh '{name}'.");
                    return false;
                }
            return true;
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex)
            => SetTrianglesImpl(triangles?.ToArray() ?? new int[0], submesh, calculateBounds, baseVertex);

        void SetTrianglesImpl(int[] t, int submesh, bool calculateBounds, int baseVertex)
        {
            if (!CanAccess("triangles")) return;
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError($"Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!ValidIndices(t, baseVertex)) return;
            subs[submesh] = Stored(t, baseVertex);
            if (calculateBounds) RecalculateBounds();
        }

        // The indices as the index buffer keeps them: a 16 bit buffer keeps the low 16 bits.
        int[] Stored(int[] t, int baseVertex)
        {
            var copy = new int[t.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] = format == IndexFormat.UInt16 ? (t[i] + baseVertex) & 0xFFFF : t[i] + baseVertex;
            return copy;
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return CanAccess("triangles") ? (int[])subs[submesh].Clone() : new int[0];
        }
        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return; }
            if (CanAccess("triangles")) triangles.AddRange(subs[submesh]);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException($"Specified submesh ({index}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({subs.Count}).");
            var t = subs[index];
            var d = new SubMeshDescriptor { indexCount = t.Length };
            if (t.Length == 0) return d;
            int lo = int.MaxValue, hi = -1;
            foreach (int i in t) { if (i < lo) lo = i; if (i > hi) hi = i; }
            var b = new Bounds(verts[t[0]], Vector3.zero);
            foreach (int i in t) b.Encapsulate(verts[i]);
            d.vertexCount = hi - lo + 1; d.bounds = b;
            return d;
        }

        // ---------- computed data ----------
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            for (int i = 1; i < verts.Length; i++) b.Encapsulate(verts[i]);
            box = b;
        }

        // Each vertex gets the normalized sum of the (area-weighted) normals of the triangles using it.
        public void RecalculateNormals()
        {
            if (!CanAccess("normals")) return;
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    var fn = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += fn; n[b] += fn; n[c] += fn;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents from the first UV set, made orthogonal to the normal; w is the handedness so that
        // binormal = cross(normal, tangent.xyz) * w.
        public void RecalculateTangents()
        {
            if (!CanAccess("tangents")) return;
            int n = verts.Length;
            if (uvs[0] == null || n == 0) { Debug.LogError("Mesh.RecalculateTangents: the mesh needs texture coordinates (uv) to compute tangents."); return; }
            if (norms.Length != n) RecalculateNormals();
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            var uv = uvs[0];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float s1 = uv[b].x - uv[a].x, s2 = uv[c].x - uv[a].x, t1 = uv[b].y - uv[a].y, t2 = uv[c].y - uv[a].y;
                    float d = s1 * t2 - s2 * t1;
                    if (Mathf.Abs(d) < 1e-12f) continue;
                    float r = 1f / d;
                    var sdir = (e1 * t2 - e2 * t1) * r;
                    var tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            var result = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                var nm = norms[i];
                var t = (tan[i] - nm * Vector3.Dot(nm, tan[i])).normalized;
                if (t.sqrMagnitude < 1e-12f)
                {
                    // No UV gradient here: any direction perpendicular to the normal.
                    t = Vector3.Cross(nm, Mathf.Abs(nm.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
                }
                float w = Vector3.Dot(Vector3.Cross(nm, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tans = result;
        }

        // ---------- for SkinnedMeshRenderer.BakeMesh ----------
        internal void SkinningData(out Vector3[] v, out Vector3[] n, out Vector4[] t, out byte[] per, out BoneWeight1[] w, out Matrix4x4[] b)
        {
            v = verts; n = norms; t = tans; per = bonesPerVertex; w = weights; b = binds;
        }
        // This mesh becomes src posed: the given vertex data, src's other channels and sub-meshes, no skinning data.
        internal void SetBaked(Mesh src, Vector3[] v, Vector3[] n, Vector4[] t)
        {
            format = src.format;
            verts = v; norms = n ?? new Vector3[0]; tans = t ?? new Vector4[0];
            cols = (Color[])src.cols.Clone();
            for (int c = 0; c < 8; c++) uvs[c] = (Vector4[])src.uvs[c]?.Clone();
            bonesPerVertex = new byte[0]; weights = new BoneWeight1[0]; binds = new Matrix4x4[0];
            subs = src.subs.ConvertAll(s => (int[])s.Clone());
            RecalculateBounds();
        }

        // ---------- CombineMeshes ----------
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        /// <summary>
        /// hasLightmapData is ignored in this stub, while Unity uses it to apply each part's
        /// lightmap scale and offset to its second uv set.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var parts = new List<CombineInstance>();
            for (int i = 0; i < combine.Length; i++)
            {
                var m = combine[i].mesh;
                if (m == null) { Debug.LogError($"Combine mesh instance {i} is null."); continue; }
                if (!m.readable) { Debug.LogWarning($"Cannot combine mesh that does not allow access: {m.name}"); continue; }
                if (combine[i].subMeshIndex < 0 || combine[i].subMeshIndex >= m.subs.Count)
                {
                    Debug.LogError($"Submesh index {combine[i].subMeshIndex} is invalid for mesh {m.name}.");
                    continue;
                }
                parts.Add(combine[i]);
            }
            int total = 0;
            bool hasN = false, hasT = false, hasC = false;
            var hasUV = new bool[8];
            foreach (var p in parts)
            {
                var m = p.mesh;
                total += m.verts.Length;
                hasN |= m.norms.Length > 0; hasT |= m.tans.Length > 0; hasC |= m.cols.Length > 0;
                for (int c = 0; c < 8; c++) hasUV[c] |= m.uvs[c] != null;
            }
            var v = new Vector3[total];
            var n = hasN ? new Vector3[total] : new Vector3[0];
            var t = hasT ? new Vector4[total] : new Vector4[0];
            var col = hasC ? new Color[total] : new Color[0];
            var uv = new Vector4[8][];
            for (int c = 0; c < 8; c++) if (hasUV[c]) uv[c] = new Vector4[total];
            var newSubs = new List<int[]>();
            var merged = new List<int>();
            int o = 0;
            foreach (var p in parts)
            {
                var m = p.mesh;
                var mx = useMatrices ? p.transform : Matrix4x4.identity;
                // Normals go through the inverse transpose; a mirroring matrix turns the triangles over.
                var nmx = mx.inverse.transpose;
                bool flip = mx.determinant < 0f;
                int k = m.verts.Length;
                for (int i = 0; i < k; i++)
                {
                    v[o + i] = mx.MultiplyPoint3x4(m.verts[i]);
                    if (hasN) n[o + i] = m.norms.Length == k ? nmx.MultiplyVector(m.norms[i]).normalized : Vector3.zero;
                    if (hasT)
                    {
                        if (m.tans.Length == k)
                        {
                            var tv = mx.MultiplyVector(new Vector3(m.tans[i].x, m.tans[i].y, m.tans[i].z)).normalized;
                            t[o + i] = new Vector4(tv.x, tv.y, tv.z, m.tans[i].w);
                        }
                        else t[o + i] = new Vector4(1f, 0f, 0f, 1f);
                    }
                    if (hasC) col[o + i] = m.cols.Length == k ? m.cols[i] : Color.white;
                    for (int c = 0; c < 8; c++) if (hasUV[c]) uv[c][o + i] = m.uvs[c] != null ? m.uvs[c][i] : default;
                }
                var src = m.subs[p.subMeshIndex];
                var dst = new int[src.Length];
                for (int i = 0; i + 2 < src.Length; i += 3)
                {
                    dst[i] = src[i] + o;
                    dst[i + 1] = (flip ? src[i + 2] : src[i + 1]) + o;
                    dst[i + 2] = (flip ? src[i + 1] : src[i + 2]) + o;
                }
                if (mergeSubMeshes) merged.AddRange(dst); else newSubs.Add(dst);
                o += k;
            }
            // More than 65535 vertices need 32 bit indices.
            if (total > 65535) format = IndexFormat.UInt32;
            verts = v; norms = n; tans = t; cols = col;
            for (int c = 0; c < 8; c++) uvs[c] = uv[c];
            bonesPerVertex = new byte[0]; weights = new BoneWeight1[0];
            subs = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : newSubs;
            if (subs.Count == 0) subs.Add(new int[0]);
            RecalculateBounds();
        }
    }
}

namespace UnityEngine
{
    // A NativeArray (Unity.Collections, written by the media part) filled with a copy of an array.
    internal static class Native
    {
        internal static NativeArray<T> Of<T>(T[] items) where T : struct
        {
            var n = new NativeArray<T>(items.Length, Allocator.Temp);
            for (int i = 0; i < items.Length; i++) n[i] = items[i];
            return n;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// This stub has only these three members, unlike Unity's descriptor, which also has
    /// indexStart, baseVertex, firstVertex and topology.
    /// </summary>
    public struct SubMeshDescriptor
    {
        public int indexCount { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}
