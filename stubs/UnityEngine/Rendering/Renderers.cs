// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LineRenderer,
// TrailRenderer, TextMesh, LODGroup and LOD (Unity engine): the state Unity keeps, Unity's instance
// rule for .material and .mesh, world bounds from the mesh and transform, and BakeMesh skinning for
// real (linear blend of the bones' matrices with the bind poses). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        // The instances this renderer made by reading .material / .materials, per slot.
        Material[] owned = new Material[0];
        PropertySheet block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// Visibility here comes only from the enabled flags and whether the object is active in
        /// the hierarchy; no camera culling takes place, whereas Unity's isVisible is true only
        /// while some camera, the scene view included, is drawing the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        internal override void CopyState(Component source, Func<object, object> remap)
        {
            base.CopyState(source, remap);
            owned = new Material[mats.Length];
        }

        // ---------- materials ----------
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; owned = new Material[1]; }
                mats[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set
            {
                mats = value != null ? (Material[])value.Clone() : new Material[0];
                Array.Resize(ref owned, mats.Length);
            }
        }
        // Reading .material makes this renderer's own copy of the shared material, once.
        Material Instance(int i)
        {
            var m = mats[i];
            if (m == null) return null;
            if (ReferenceEquals(owned[i], m)) return m;
            var inst = new Material(m) { name = m.name + " (Instance)" };
            mats[i] = inst; owned[i] = inst;
            return inst;
        }
        public Material material
        {
            get => mats.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) Instance(i);
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.sheet.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null) dest.sheet.CopyFrom(block); else dest.sheet.Clear();
        }

        // ---------- bounds ----------
        // The renderer's box in its own space and the matrix that places it in the world.
        internal virtual bool LocalBox(out Bounds local, out Matrix4x4 toWorld)
        {
            local = default; toWorld = transform.localToWorldMatrix;
            return false;
        }
        public Bounds bounds
        {
            get
            {
                if (!LocalBox(out var b, out var m)) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(b, m);
            }
        }
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var ex = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, ex * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBox(out Bounds local, out Matrix4x4 toWorld)
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            toWorld = transform.localToWorldMatrix;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh shared;
        Bounds? boundsSet;
        public Mesh sharedMesh { get => shared; set => shared = value; }
        Transform[] boneList = new Transform[0];
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public Bounds localBounds
        {
            get => boundsSet ?? (shared != null ? shared.bounds : default);
            set => boundsSet = value;
        }
        internal override bool LocalBox(out Bounds local, out Matrix4x4 toWorld)
        {
            local = localBounds;
            toWorld = (rootBone != null ? rootBone : transform).localToWorldMatrix;
            return shared != null || boundsSet.HasValue;
        }

        // The skinned pose in the renderer's space: with useScale its scale is in the vertices
        // (only its position and rotation are taken out), without it the full transform is taken out.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // No blend-shape weights are applied in this stub, whereas Unity's BakeMesh folds the
            // current blend-shape weights into the baked vertices as well as the bone skinning.
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var src = shared;
            if (src == null) { mesh.Clear(); return; }
            var tr = transform;
            var toLocal = useScale ? Matrix4x4.TRS(tr.position, tr.rotation, Vector3.one).inverse : tr.worldToLocalMatrix;
            var l2w = tr.localToWorldMatrix;
            src.SkinningData(out var v, out var n, out var t, out var per, out var weights, out var binds);
            int count = v.Length;
            var bv = new Vector3[count];
            var bn = n.Length == count ? new Vector3[count] : null;
            var bt = t.Length == count ? new Vector4[count] : null;

            // Each bone's skinning matrix: its current local-to-world after the bind pose.
            var bs = boneList;
            var skin = new Matrix4x4[bs.Length];
            var valid = new bool[bs.Length];
            for (int i = 0; i < bs.Length; i++)
                if (bs[i] != null && i < binds.Length) { skin[i] = bs[i].localToWorldMatrix * binds[i]; valid[i] = true; }
            bool skinned = per.Length == count && bs.Length > 0;
            // Auto is treated as four bones per vertex here; in Unity, Auto takes the blend-weight
            // count from the current quality settings.
            int maxBones = quality == SkinQuality.Bone1 ? 1 : quality == SkinQuality.Bone2 ? 2 : 4;

            int o = 0;
            for (int i = 0; i < count; i++)
            {
                int k = skinned ? per[i] : 0;
                Vector3 p = Vector3.zero, nn = Vector3.zero, tt = Vector3.zero;
                float total = 0f;
                for (int j = 0; j < k && j < maxBones; j++)
                {
                    var w = weights[o + j];
                    if (w.boneIndex < 0 || w.boneIndex >= skin.Length || !valid[w.boneIndex] || w.weight <= 0f) continue;
                    var m = skin[w.boneIndex];
                    p += m.MultiplyPoint3x4(v[i]) * w.weight;
                    if (bn != null) nn += m.MultiplyVector(n[i]) * w.weight;
                    if (bt != null) tt += m.MultiplyVector(new Vector3(t[i].x, t[i].y, t[i].z)) * w.weight;
                    total += w.weight;
                }
                o += k;
                if (total > 0f)
                {
                    p /= total;
                }
                else
                {
                    // No usable bone: the vertex moves with the renderer.
                    p = l2w.MultiplyPoint3x4(v[i]);
                    if (bn != null) nn = l2w.MultiplyVector(n[i]);
                    if (bt != null) tt = l2w.MultiplyVector(new Vector3(t[i].x, t[i].y, t[i].z));
                }
                bv[i] = toLocal.MultiplyPoint3x4(p);
                if (bn != null) bn[i] = toLocal.MultiplyVector(nn).normalized;
                if (bt != null) { var d = toLocal.MultiplyVector(tt).normalized; bt[i] = new Vector4(d.x, d.y, d.z, t[i].w); }
            }
            mesh.SetBaked(src, bv, bn, bt);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        // A new line renderer has two points, a metre apart along z.
        Vector3[] points = { Vector3.zero, Vector3.forward };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Mathf.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        internal override bool LocalBox(out Bounds local, out Matrix4x4 toWorld)
        {
            toWorld = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            local = default;
            if (points.Length == 0) return false;
            local = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) local.Encapsulate(p);
            local.Expand(Mathf.Max(startWidth, endWidth));
            return true;
        }
    }

    /// <summary>
    /// This stub only stores trail settings and never records points as the object moves, so its
    /// bounds come from the base renderer as a zero-size box at the transform's position, while
    /// Unity's trail bounds enclose the emitted trail.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
    }

    /// <summary>
    /// Only the text settings are stored and, unlike Unity, no text mesh is generated, so unless a
    /// MeshFilter with a mesh is added, the required MeshRenderer's bounds collapse to a zero-size
    /// box at the transform's position.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        internal Vector3 localReferencePoint;
        internal float size = 1f;
        public void SetLODs(LOD[] lods)
        {
            this.lods = new LOD[lods?.Length ?? 0];
            for (int i = 0; i < this.lods.Length; i++)
                this.lods[i] = new LOD(lods[i].screenRelativeTransitionHeight, (Renderer[])lods[i].renderers?.Clone() ?? new Renderer[0]);
        }
        // A copied group points at the copy's renderers.
        internal override void CopyState(Component source, Func<object, object> remap)
        {
            var src = ((LODGroup)source).lods;
            lods = new LOD[src.Length];
            for (int i = 0; i < src.Length; i++)
                lods[i] = new LOD(src[i].screenRelativeTransitionHeight, Array.ConvertAll(src[i].renderers, r => (Renderer)remap(r)));
            localReferencePoint = ((LODGroup)source).localReferencePoint;
            size = ((LODGroup)source).size;
        }

        // The group's box: every renderer of every level, in the group's space; size is its largest side.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = default;
            var w2l = transform.worldToLocalMatrix;
            foreach (var l in lods)
                foreach (var r in l.renderers)
                {
                    if (r == null) continue;
                    var rb = Renderer.TransformBounds(r.bounds, w2l);
                    if (!any) { b = rb; any = true; } else b.Encapsulate(rb);
                }
            if (!any) return;
            localReferencePoint = b.center;
            var s = b.size;
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }
}
