// Part of the engine stand-in: uGUI's canvas update (layout, then what the screen-space canvases
// show, recorded for the player's `screen` and `click "text"`) and the graphic raycast that the
// event system uses.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class UIRunner
    {
        // Once a frame, after IMGUI: layout, then the record of the frame.
        internal static void Frame()
        {
            foreach (var c in Canvas.Enabled.ToArray()) if (c != null) c.UpdateRoot();
            Layout();
            UIScene.Build().Record();
        }

        // Parents before children, so a fitter sees its parent's final size.
        static void Layout()
        {
            if (AspectRatioFitter.Enabled.Count == 0) return;
            foreach (var f in AspectRatioFitter.Enabled.OrderBy(f => Depth(f.transform)).ToArray())
                if (f != null && f.isActiveAndEnabled) f.Apply();
        }
        static int Depth(Transform t) { int d = 0; for (; t != null; t = t.parentT) d++; return d; }
    }

    // The screen-space canvases at one moment: each graphic and button under them with its rect
    // on screen, in draw order (lowest sorting order first, then enabling order, then hierarchy
    // order: later siblings on top).
    internal sealed class UIScene
    {
        internal sealed class Item
        {
            public GameObject Go;
            public RectTransform Rt;
            public Rect Local, Screen;      // Screen: pixels, bottom-left origin (world units of a screen canvas)
            public Graphic Graphic;
            public Button Button;
            public Button Owner;            // the nearest button at or above
            public float Alpha;             // product of the CanvasGroup alphas above
            public bool Blocks, Raycaster;  // CanvasGroups let raycasts through; the canvas has a GraphicRaycaster
            Matrix4x4 toLocal; bool hasToLocal;
            public bool Contains(Vector2 p)
            {
                if (!hasToLocal) { toLocal = Rt.worldToLocalMatrix; hasToLocal = true; }
                return Local.Contains(toLocal.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f)));
            }
        }
        internal readonly List<Item> Items = new List<Item>();

        internal static UIScene Build()
        {
            var s = new UIScene();
            var roots = Canvas.Enabled.Where(c => c != null && c.isActiveAndEnabled && c.OnScreen && c.IsRoot)
                                      .OrderBy(c => c.sortingOrder).ToList();
            foreach (var c in roots)
            {
                c.UpdateRoot();
                s.Walk(c.transform, Vector2.zero, 1f, true, false, null);
            }
            return s;
        }

        void Walk(Transform t, Vector2 parentSize, float alpha, bool blocks, bool raycaster, Button owner)
        {
            var g = t.go;
            if (!g.activeSelf) return;
            var rt = t as RectTransform;
            Rect local = rt != null ? rt.RectIn(parentSize) : new Rect(0f, 0f, 0f, 0f);
            Graphic graphic = null; Button button = null;
            foreach (var c in g.components)
            {
                if (c.destroyed) continue;
                switch (c)
                {
                    case CanvasGroup cg when cg.enabled: alpha *= cg.alpha; blocks &= cg.blocksRaycasts; break;
                    case Canvas cv when cv.enabled: raycaster = g.components.Any(x => x is GraphicRaycaster r && !r.destroyed && r.enabled); break;
                    case Graphic gr when gr.enabled && graphic == null: graphic = gr; break;
                    case Button b when b.enabled && button == null: button = b; break;
                }
            }
            if (button != null) owner = button;
            if (rt != null && (graphic != null || button != null))
                Items.Add(new Item
                {
                    Go = g, Rt = rt, Local = local, Screen = ScreenRect(rt, local), Graphic = graphic, Button = button,
                    Owner = owner, Alpha = alpha, Blocks = blocks, Raycaster = raycaster
                });
            foreach (var child in t.children) Walk(child, local.size, alpha, blocks, raycaster, owner);
        }

        static Rect ScreenRect(Transform t, Rect r)
        {
            var m = t.localToWorldMatrix;
            var a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            var b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
            var c = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            var d = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            float x0 = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), x1 = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float y0 = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), y1 = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        // The top-most graphic under a screen point that takes raycasts: raycastTarget, on a canvas
        // with a GraphicRaycaster, not under a CanvasGroup that lets raycasts through. Alpha does
        // not matter.
        internal Item Raycast(Vector2 p)
        {
            if (targets == null)
            {
                var list = new List<Item>();
                foreach (var it in Items)
                    if (it.Graphic != null && it.Graphic.raycastTarget && it.Raycaster && it.Blocks) list.Add(it);
                targets = list.ToArray();
                boxes = new float[targets.Length * 4];
                for (int i = 0; i < targets.Length; i++)
                {
                    var r = targets[i].Screen;
                    boxes[4 * i] = r.xMin; boxes[4 * i + 1] = r.yMin; boxes[4 * i + 2] = r.xMax; boxes[4 * i + 3] = r.yMax;
                }
            }
            float x = p.x, y = p.y;
            for (int i = targets.Length - 1; i >= 0; i--)
            {
                int k = 4 * i;
                if (x >= boxes[k] && y >= boxes[k + 1] && x < boxes[k + 2] && y < boxes[k + 3] && targets[i].Contains(p)) return targets[i];
            }
            return null;
        }
        Item[] targets;
        float[] boxes;      // the targets' screen boxes: xMin, yMin, xMax, yMax

        // The first active and enabled button at or above the hit object.
        internal static Button ClickHandler(Item hit)
        {
            if (hit == null) return null;
            for (var t = hit.Go.transform; t != null; t = t.parentT)
                foreach (var c in t.go.components)
                    if (c is Button b && !b.destroyed && b.isActiveAndEnabled) return b;
            return null;
        }

        // ---------- the record ----------
        internal void Record()
        {
            int n = Items.Count;
            // The visible texts without their rich-text tags; a button reads as the texts under it.
            var plain = new string[n];
            var labels = new Dictionary<Button, StringBuilder>();
            for (int i = 0; i < n; i++)
            {
                var it = Items[i];
                if (!(it.Graphic is Text t) || t.text.Length == 0 || !Visible(it)) continue;
                plain[i] = Plain(t.text);
                if (it.Owner == null) continue;
                if (!labels.TryGetValue(it.Owner, out var sb)) labels[it.Owner] = sb = new StringBuilder();
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(plain[i]);
            }
            for (int i = 0; i < n; i++)
            {
                var it = Items[i];
                int depth = i - n;      // below IMGUI (depth >= 0), top-most UGUI item -1
                if (it.Graphic is Text text)
                {
                    if (plain[i] != null) ScreenRecord.Add("text", plain[i], TopLeft(TextRect(it, text, plain[i])), false, depth);
                }
                else if (it.Graphic != null && it.Button == null && it.Graphic.raycastTarget && Visible(it)
                         && it.Screen.width > 4f && it.Screen.height > 4f)
                    ScreenRecord.Add("image", "", TopLeft(it.Screen), false, depth);
                if (it.Button != null && it.Alpha > 0f)
                {
                    bool reachable = ClickHandler(Raycast(it.Screen.center)) == it.Button;
                    ScreenRecord.Add("button", labels.TryGetValue(it.Button, out var sb) ? sb.ToString() : "", TopLeft(it.Screen), reachable, depth);
                }
            }
        }

        static bool Visible(Item it) => it.Alpha * it.Graphic.color.a > 0f;
        static Rect TopLeft(Rect r) => new Rect(r.x, UnityEngine.Screen.height - r.yMax, r.width, r.height);

        static readonly Regex tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static string Plain(string s) => s.IndexOf('<') < 0 ? s : tags.Replace(s, "");

        // Text that overflows its box shows beyond it: its extent is estimated (a character
        // 0.55 of the font size wide, a line 1.2 high) and placed by the alignment.
        static Rect TextRect(Item it, Text t, string plain)
        {
            var r = it.Screen;
            bool hOver = t.horizontalOverflow == HorizontalWrapMode.Overflow, vOver = t.verticalOverflow == VerticalWrapMode.Overflow;
            if (!hOver && !vOver) return r;
            float scale = Mathf.Abs(it.Rt.lossyScale.y);
            float charW = 0.55f * t.fontSize * scale, lineH = 1.2f * t.fontSize * scale;
            float w = 0f; int lines = 0;
            foreach (var line in plain.Split('\n'))
            {
                float lw = line.Length * charW;
                w = Mathf.Max(w, hOver ? lw : Mathf.Min(lw, r.width));
                lines += hOver || r.width <= 0f ? 1 : Mathf.Max(1, Mathf.CeilToInt(lw / r.width));
            }
            float h = lines * lineH;
            int col = (int)t.alignment % 3, row = (int)t.alignment / 3;
            if (hOver && w > r.width)
            {
                float x = col == 0 ? r.xMin : col == 1 ? r.center.x - w * 0.5f : r.xMax - w;
                r = new Rect(x, r.y, w, r.height);
            }
            if (vOver && h > r.height)
            {
                float y = row == 0 ? r.yMax - h : row == 1 ? r.center.y - h * 0.5f : r.yMin;
                r = new Rect(r.x, y, r.width, h);
            }
            return r;
        }
    }
}
