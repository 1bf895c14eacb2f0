// Stand-in for uGUI's Selectable, Button, ColorBlock and AspectRatioFitter (Unity UI package): a
// button invokes onClick on a pointer click (see EventSystem); the fitter sizes its rect at layout.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // The tints of a selectable's states (state only: nothing is drawn).
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        internal static ColorBlock Default => new ColorBlock
        {
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f)
        };
    }

    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; } = ColorBlock.Default;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A left click released over the object that took the press.
        internal void Click()
        {
            if (!isActiveAndEnabled) return;
            onClick.Invoke();
        }

        // Listeners added at run time are not serialized, so a copy starts with none.
        internal override void CopyState(Component source, Func<object, object> remap)
        {
            base.CopyState(source, remap);
            onClick = new ButtonClickedEvent();
        }
    }

    // Sizes its rect to an aspect ratio at the layout pass (UIRunner), as Unity's layout does
    // before the canvas is drawn: FitInParent/EnvelopeParent stretch the anchors over the parent
    // and fit inside it / cover it.
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, IEngineBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        internal static readonly List<AspectRatioFitter> Enabled = new List<AspectRatioFitter>();

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;

        internal void Apply()
        {
            if (!(transform is RectTransform rt)) return;
            float ratio = Mathf.Max(aspectRatio, 0.001f);
            switch (aspectMode)
            {
                case AspectMode.WidthControlsHeight: rt.SetSize(1, rt.rect.width / ratio); break;
                case AspectMode.HeightControlsWidth: rt.SetSize(0, rt.rect.height * ratio); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rt.parent is RectTransform p)) return;
                    var ps = p.rect.size;
                    var s = ps;
                    if ((ps.y * ratio < ps.x) != (aspectMode == AspectMode.FitInParent)) s.y = ps.x / ratio;
                    else s.x = ps.y * ratio;
                    rt.Set(Vector2.zero, Vector2.one, rt.pivot, s - ps, Vector2.zero);
                    break;
            }
        }

        void IEngineBehaviour.OnEngineEnable() { if (!Enabled.Contains(this)) Enabled.Add(this); }
        void IEngineBehaviour.OnEngineDisable() => Enabled.Remove(this);
        void IEngineBehaviour.OnEngineDestroy() => Enabled.Remove(this);
    }
}
