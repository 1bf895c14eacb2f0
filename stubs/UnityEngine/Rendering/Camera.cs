// Stand-in for UnityEngine.Camera, Graphics and UnityEngine.Rendering.AsyncGPUReadback (Unity engine),
// and the render step of the frame (RenderRunner): real projection math, image effects
// (OnRenderImage) called with render textures that hold pixels, Blit that copies pixels. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour, IEngineBehaviour
    {
        static readonly List<Camera> enabledCams = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowDynamicResolution { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        Shader replacement;
        string replacementTag;
        /// <summary>
        /// The shader and tag are only stored, and nothing renders with them; in Unity they make
        /// the camera draw its objects with the replacement shader's matching subshaders.
        /// </summary>
        public void SetReplacementShader(Shader shader, string replacementTag) { replacement = shader; this.replacementTag = replacementTag; }
        public void ResetReplacementShader() { replacement = null; replacementTag = null; }

        // ---------- the cameras ----------
        void IEngineBehaviour.OnEngineEnable() { if (!enabledCams.Contains(this)) enabledCams.Add(this); }
        void IEngineBehaviour.OnEngineDisable() => enabledCams.Remove(this);
        void IEngineBehaviour.OnEngineDestroy() => enabledCams.Remove(this);

        public static Camera main
        {
            get
            {
                foreach (var c in enabledCams) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current { get; internal set; }
        internal static List<Camera> Enabled => enabledCams;

        // ---------- viewport ----------
        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get
            {
                var r = rect;
                float x0 = Mathf.Clamp01(r.xMin), y0 = Mathf.Clamp01(r.yMin), x1 = Mathf.Clamp01(r.xMax), y1 = Mathf.Clamp01(r.yMax);
                return new Rect(x0 * TargetWidth, y0 * TargetHeight, (x1 - x0) * TargetWidth, (y1 - y0) * TargetHeight);
            }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        float? aspectSet;
        public float aspect
        {
            get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectSet = value;
        }

        // ---------- matrices ----------
        // Camera space as Unity defines it: the camera looks down -z; the transform's scale is ignored.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect); m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float t = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                    m.m00 = t / aspect; m.m11 = t;
                    m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
                }
                return m;
            }
        }

        // ---------- projections ----------
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position);
            var p = projectionMatrix;
            float cx = p.m00 * v.x + p.m01 * v.y + p.m02 * v.z + p.m03;
            float cy = p.m10 * v.x + p.m11 * v.y + p.m12 * v.z + p.m13;
            float cw = p.m30 * v.x + p.m31 * v.y + p.m32 * v.z + p.m33;
            return new Vector3((cx / cw + 1f) * 0.5f, (cy / cw + 1f) * 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var vp = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + vp.x * r.width, r.y + vp.y * r.height, vp.z);
        }

        // Renders now: image effects run as in a frame, even when the camera is disabled.
        public void Render() => RenderRunner.RenderCamera(this);
    }

    public static class Graphics
    {
        // The frame's DrawMesh calls: kept as a record, nothing is drawn.
        internal struct MeshDraw
        {
            internal Mesh Mesh; internal Material Material; internal Matrix4x4 Matrix; internal int Layer, SubMesh, Count;
            internal Camera Camera; internal ShadowCastingMode Shadows; internal bool ReceiveShadows;
        }
        internal static readonly List<MeshDraw> Draws = new List<MeshDraw>();

        /// <summary>
        /// The property block is dropped, so the draw record keeps the material's own values; in
        /// Unity the block overrides them for this draw only.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Draws.Add(new MeshDraw { Mesh = mesh, Material = material, Matrix = matrix, Layer = layer, SubMesh = submeshIndex, Count = 1, Camera = camera,
                Shadows = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off, ReceiveShadows = receiveShadows });
        }
        /// <summary>
        /// The property block is dropped, and there is no check that the material has GPU
        /// instancing enabled; Unity throws an InvalidOperationException for such a material.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
            Draws.Add(new MeshDraw { Mesh = mesh, Material = material, Matrix = count > 0 ? matrices[0] : Matrix4x4.identity, SubMesh = submeshIndex,
                Count = Mathf.Min(count, matrices.Length), Shadows = castShadows, ReceiveShadows = receiveShadows });
        }

        // The screen's pixels (what a Blit to the screen leaves there); made when first needed.
        static Color32[] screen;
        internal static Color32[] ScreenPixels()
        {
            int n = Screen.width * Screen.height;
            if (screen == null || screen.Length != n) screen = new Color32[n];
            return screen;
        }

        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);
        // The material's passes are not run: the pixels are copied as they are, scaled to the destination.
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            RenderTexture.active = dest;
            if (source == null || ReferenceEquals(source, dest)) return;
            Color32[] s = source.Pixels, d = dest != null ? dest.Pixels : ScreenPixels();
            if (s == null) return;
            int sw = source.width, sh = source.height;
            int dw = dest != null ? dest.width : Screen.width, dh = dest != null ? dest.height : Screen.height;
            if (sw == dw && sh == dh) { Array.Copy(s, d, d.Length); return; }
            // The scaling takes the nearest source pixel, whatever the texture's filter mode;
            // Unity samples through the source's filter mode, so a bilinear source is blended.
            for (int y = 0; y < dh; y++)
            {
                int sy = Mathf.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                int so = sy * sw, dO = y * dw;
                for (int x = 0; x < dw; x++) d[dO + x] = s[so + Mathf.Min(sw - 1, (int)((x + 0.5f) * sw / dw))];
            }
        }
    }

    // The render step of the frame, after LateUpdate: completes GPU readbacks, then runs each enabled
    // camera's image effects in depth order.
    internal static class RenderRunner
    {
        static readonly List<Camera> order = new List<Camera>();
        static readonly List<MonoBehaviour> effects = new List<MonoBehaviour>();

        internal static void Frame()
        {
            AsyncGPUReadback.CompleteFrame();
            order.Clear();
            foreach (var c in Camera.Enabled) if (c.isActiveAndEnabled) order.Add(c);
            // Stable by depth: cameras of equal depth keep their enable order.
            var sorted = order.OrderBy(c => c.depth).ToArray();
            foreach (var c in sorted) if (c && c.isActiveAndEnabled) RenderCamera(c);
            Graphics.Draws.Clear();
        }

        internal static void RenderCamera(Camera cam)
        {
            effects.Clear();
            foreach (var comp in cam.gameObject.components)
                if (comp is MonoBehaviour mb && mb.isActiveAndEnabled && OnRenderImage(mb) != null) effects.Add(mb);
            var prev = Camera.current;
            Camera.current = cam;
            try
            {
                if (effects.Count == 0) return;
                int w = Mathf.Max(1, cam.pixelWidth), h = Mathf.Max(1, cam.pixelHeight);
                var target = cam.targetTexture;
                var src = RenderTexture.GetTemporary(w, h, 24);
                // The camera's image: what its target holds, or a blank picture (nothing is drawn).
                var sp = src.Pixels;
                if (target != null && target.width == w && target.height == h) Array.Copy(target.Pixels, sp, sp.Length);
                else Array.Clear(sp, 0, sp.Length);
                var list = effects.ToArray();
                for (int i = 0; i < list.Length; i++)
                {
                    bool last = i == list.Length - 1;
                    var dst = last ? target : RenderTexture.GetTemporary(w, h, 0);
                    if (list[i] && list[i].isActiveAndEnabled) Engine.Call(list[i], OnRenderImage(list[i]), src, dst);
                    else Graphics.Blit(src, dst);
                    RenderTexture.ReleaseTemporary(src);
                    src = dst;
                }
                RenderTexture.active = null;
            }
            finally { Camera.current = prev; }
        }

        static System.Reflection.MethodInfo OnRenderImage(MonoBehaviour mb)
        {
            var m = Engine.FindMethod(mb.GetType(), "OnRenderImage");
            return m != null && m.GetParameters().Length == 2 ? m : null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State { internal byte[] Data; internal bool Done, Error; internal int Frame; internal Action<AsyncGPUReadbackRequest> Callback; }
        internal State state;
        public bool hasError => state == null || state.Error;
        /// <summary>
        /// The layer argument is ignored and the whole buffer comes back; in Unity it selects one
        /// layer of an array or 3D texture readback.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (state == null || !state.Done || state.Error) throw new InvalidOperationException("Cannot access the data as it is not available");
            return Native.Of(MemoryMarshal.Cast<byte, T>(state.Data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();

        // The texture's pixels are copied now, in the asked format, and handed over on the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var st = new AsyncGPUReadbackRequest.State { Callback = callback, Frame = Time.frameCount };
            var px = src != null ? src.Pixels : null;
            // A mip level above 0 always fails here; Unity can read back any mip level the texture
            // has.
            if (px == null || mipIndex != 0) st.Error = true;
            else
            {
                // Any format other than RGB24 is written as four bytes in r, g, b, a order; in
                // Unity the bytes follow dstFormat, so BGRA32 or float formats lay out
                // differently.
                int bpp = dstFormat == TextureFormat.RGB24 ? 3 : 4;
                var data = new byte[px.Length * bpp];
                int o = 0;
                foreach (var c in px)
                {
                    data[o++] = c.r; data[o++] = c.g; data[o++] = c.b;
                    if (bpp == 4) data[o++] = c.a;
                }
                st.Data = data;
            }
            var r = new AsyncGPUReadbackRequest { state = st };
            pending.Add(r);
            return r;
        }

        public static void WaitAllRequests()
        {
            while (pending.Count > 0) Complete(int.MaxValue);
        }

        // Requests made in an earlier frame are done now.
        internal static void CompleteFrame() => Complete(Time.frameCount);
        static void Complete(int beforeFrame)
        {
            if (pending.Count == 0) return;
            var list = pending.Where(r => r.state.Frame < beforeFrame).ToArray();
            foreach (var r in list)
            {
                pending.Remove(r);
                r.state.Done = true;
                try { r.state.Callback?.Invoke(r); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
