// Stand-in for UnityEngine.Canvas, CanvasGroup and RenderMode (Unity engine) and uGUI's CanvasScaler and
// GraphicRaycaster: a root screen-space canvas covers the screen (size = screen / scale factor).
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour, IEngineBehaviour
    {
        // Enabled canvases in the order they were enabled: the render order of equal sorting orders.
        internal static readonly List<Canvas> Enabled = new List<Canvas>();
        RenderMode mode = RenderMode.ScreenSpaceOverlay;
        internal float scaleFactor = 1f;

        public RenderMode renderMode { get => mode; set { mode = value; UpdateRoot(); } }
        public int sortingOrder { get; set; }

        // The nearest enabled canvas on the object or above it (as Graphic.canvas reports it).
        internal static Canvas Of(Transform t)
        {
            for (; t != null; t = t.parentT)
                foreach (var c in t.go.components)
                    if (c is Canvas k && !k.destroyed && k.enabled) return k;
            return null;
        }
        internal bool IsRoot => Of(transform.parentT) == null;
        internal bool OnScreen => mode != RenderMode.WorldSpace;

        // A root screen-space canvas is driven by the screen: centred on it, scaled by the scale
        // factor (its CanvasScaler's when it has one), its size the screen's over that factor.
        // World units are then screen pixels (origin bottom-left). A screen-space camera canvas
        // without its camera shows as an overlay does.
        internal void UpdateRoot()
        {
            if (!isActiveAndEnabled || !OnScreen || !IsRoot || !(transform is RectTransform rt)) return;
            var scaler = go.GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) scaleFactor = scaler.Factor();
            float s = scaleFactor > 1e-5f ? scaleFactor : 1f;
            float w = Screen.width, h = Screen.height;
            rt.Set(Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(w / s, h / s), rt.anchoredPosition);
            var p = rt.parent;
            var ps = p != null ? p.lossyScale : Vector3.one;
            var ls = new Vector3(s / NonZero(ps.x), s / NonZero(ps.y), s / NonZero(ps.z));
            if (!Near(rt.localScale, ls)) rt.localScale = ls;
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            var at = new Vector3(w * 0.5f, h * 0.5f, 0f);
            if (!Near(rt.position, at)) rt.position = at;
        }
        static float NonZero(float f) => Mathf.Abs(f) < 1e-9f ? 1f : f;
        static bool Near(Vector3 a, Vector3 b) => Mathf.Abs(a.x - b.x) < 1e-4f && Mathf.Abs(a.y - b.y) < 1e-4f && Mathf.Abs(a.z - b.z) < 1e-4f;

        void IEngineBehaviour.OnEngineEnable() { Enabled.Remove(this); Enabled.Add(this); UpdateRoot(); }
        void IEngineBehaviour.OnEngineDisable() => Enabled.Remove(this);
        void IEngineBehaviour.OnEngineDestroy() => Enabled.Remove(this);
    }

    // Fades and blocks a whole branch: alpha multiplies the branch's graphics; with
    // blocksRaycasts false its graphics take no pointer raycasts.
    public sealed class CanvasGroup : Behaviour
    {
        float a = 1f;
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour, IEngineBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        ScaleMode mode = ScaleMode.ConstantPixelSize;
        Vector2 reference = new Vector2(800f, 600f);
        float match;

        public ScaleMode uiScaleMode { get => mode; set { mode = value; Refresh(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Refresh(); } }
        public float matchWidthOrHeight { get => match; set { match = value; Refresh(); } }

        // Scale with screen size, matching width or height: the width and height ratios to the
        // reference are blended in log2 space by the match weight (0 width, 1 height).
        // Constant pixel size (and physical size, the screen's DPI being unknown here) scale by 1.
        internal float Factor()
        {
            if (mode != ScaleMode.ScaleWithScreenSize) return 1f;
            float lw = Mathf.Log(Screen.width / Mathf.Max(1e-5f, reference.x), 2f);
            float lh = Mathf.Log(Screen.height / Mathf.Max(1e-5f, reference.y), 2f);
            return Mathf.Pow(2f, Mathf.Lerp(lw, lh, match));
        }
        void Refresh() { if (go != null) go.GetComponent<Canvas>()?.UpdateRoot(); }

        void IEngineBehaviour.OnEngineEnable() => Refresh();
        void IEngineBehaviour.OnEngineDisable() { var c = go.GetComponent<Canvas>(); if (c != null) { c.scaleFactor = 1f; c.UpdateRoot(); } }
        void IEngineBehaviour.OnEngineDestroy() { }
    }

    // Lets the pointer hit the graphics of its canvas (see UIScene.Raycast).
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }
}
