// Stand-in for UnityEngine.GUILayout, GUILayoutOption and GUILayoutUtility (Unity engine, IMGUI):
// the Layout pass records what each call asks for, the layout is computed at the end of that
// pass, and the following pass of the same OnGUI hands out the computed rects in call order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        /// <summary>
        /// This stub can make Width, Height, MinWidth, MaxWidth, MinHeight, ExpandWidth and
        /// ExpandHeight options. Unity's GUILayout also has MaxHeight, which is missing here, so
        /// nothing in this class ever creates an option of the MaxHeight kind.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        // ---------- controls ----------
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            GUI.Label(Layout.ControlRect(c, style, options), c, style);
        }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Box(Layout.ControlRect(content, style, options), content, style);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text);
            return GUI.Button(Layout.ControlRect(c, style, options), c, style);
        }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(text ?? "");
            return GUI.DoTextField(Layout.ControlRect(c, style, options), text, maxLength, style, '\0');
        }
        public static string PasswordField(string password, char maskChar, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = new GUIContent(new string(maskChar, (password ?? "").Length));
            return GUI.DoTextField(Layout.ControlRect(c, style, options), password, maxLength, style, maskChar);
        }

        public static void Space(float pixels) => Layout.Space(pixels);
        public static void FlexibleSpace() => Layout.Space(-1f);

        // ---------- groups ----------
        public static void BeginHorizontal(params GUILayoutOption[] options) => Layout.BeginGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Layout.BeginGroup(false, style, options);
        public static void EndHorizontal() => Layout.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => Layout.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Layout.BeginGroup(true, style, options);
        public static void EndVertical() => Layout.EndGroup();

        /// <summary>
        /// This stub has only the BeginArea that takes a rect and a style. Unity also has
        /// BeginArea(Rect) without a style, plus overloads that take text, an image or GUIContent.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) => Layout.BeginArea(screenRect, style);
        public static void EndArea() => Layout.EndArea();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => Layout.BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => Layout.BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, options);
        public static void EndScrollView() => Layout.EndScrollView();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => Layout.Rect(new LayoutEntry(GUIStyle.none, width, width, height, height, options));
        public static Rect GetLastRect() => Layout.LastRect;
    }

    // ---------- the layout engine ----------

    // One thing laid out: its size range and stretch on each axis, then its rect.
    internal class LayoutEntry
    {
        internal float minW, maxW, minH, maxH, stretchW, stretchH;
        internal bool capW, capH;          // MaxWidth/MaxHeight given: stretching stops there
        internal GUIStyle style;
        internal GUILayoutOption[] options;
        internal GUIContent wrap;          // word-wrapped content: its height follows its width
        internal bool noMargin;            // Space and FlexibleSpace
        internal Rect rect;

        internal LayoutEntry(GUIStyle style, float minW, float maxW, float minH, float maxH, GUILayoutOption[] options)
        {
            this.style = style ?? GUIStyle.none;
            this.minW = minW; this.maxW = maxW; this.minH = minH; this.maxH = maxH;
            this.options = options;
            stretchW = this.style.stretchWidth ? 1f : 0f;
            stretchH = this.style.stretchHeight ? 1f : 0f;
            FixWidth(); FixHeight();
        }
        internal float Before(bool vertical) => noMargin ? 0f : vertical ? style.margin.top : style.margin.left;
        internal float After(bool vertical) => noMargin ? 0f : vertical ? style.margin.bottom : style.margin.right;

        // The style's fixed size, then the options, win over what the content asks.
        protected void FixWidth()
        {
            if (style.fixedWidth > 0f) { minW = maxW = style.fixedWidth; stretchW = 0f; }
            if (options == null) return;
            foreach (var o in options)
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: minW = maxW = o.value; stretchW = 0f; break;
                    case GUILayoutOption.Kind.MinWidth: minW = o.value; if (maxW < minW) maxW = minW; break;
                    case GUILayoutOption.Kind.MaxWidth: maxW = o.value; if (minW > maxW) minW = maxW; capW = true; break;
                    case GUILayoutOption.Kind.ExpandWidth: stretchW = o.value; break;
                }
        }
        protected void FixHeight()
        {
            if (style.fixedHeight > 0f) { minH = maxH = style.fixedHeight; stretchH = 0f; }
            if (options == null) return;
            foreach (var o in options)
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Height: minH = maxH = o.value; stretchH = 0f; break;
                    case GUILayoutOption.Kind.MinHeight: minH = o.value; if (maxH < minH) maxH = minH; break;
                    case GUILayoutOption.Kind.MaxHeight: maxH = o.value; if (minH > maxH) minH = maxH; capH = true; break;
                    case GUILayoutOption.Kind.ExpandHeight: stretchH = o.value; break;
                }
        }

        internal virtual void CalcWidth() { }
        internal virtual void SetHorizontal(float x, float w) { rect.x = x; rect.width = w; }
        internal virtual void CalcHeight()
        {
            if (wrap == null) return;
            minH = maxH = style.CalcHeight(wrap, rect.width);
            FixHeight();
        }
        internal virtual void SetVertical(float y, float h) { rect.y = y; rect.height = h; }

        // Size across a group's axis: the room there is when stretching (up to a MaxWidth), else up to max.
        internal float Across(bool vertical, float room)
        {
            float min = vertical ? minH : minW, max = vertical ? maxH : maxW;
            bool stretch = (vertical ? stretchH : stretchW) > 0f, cap = vertical ? capH : capW;
            float s = stretch ? (cap ? Mathf.Min(room, max) : room) : Mathf.Min(room, max);
            return Mathf.Max(s, min);
        }
    }

    // A vertical or horizontal group (also areas and the content of scroll views).
    internal class LayoutGroup : LayoutEntry
    {
        internal readonly bool vertical;
        internal readonly List<LayoutEntry> items = new List<LayoutEntry>();
        internal int cursor;
        internal Rect areaRect;            // BeginArea: the area's rect in the enclosing GUI space

        internal LayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) : base(style, 0f, 0f, 0f, 0f, options)
        {
            this.vertical = vertical;
        }

        // Margins along the axis: outer margins of the first and last, the larger of each touching pair.
        float Margins(bool axisVertical)
        {
            float m = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                m += i == 0 ? items[i].Before(axisVertical) : Mathf.Max(items[i - 1].After(axisVertical), items[i].Before(axisVertical));
                if (i == items.Count - 1) m += items[i].After(axisVertical);
            }
            return m;
        }

        void Measure(bool axisVertical)
        {
            float min = 0f, max = 0f; bool stretch = false;
            bool along = axisVertical == vertical;
            foreach (var c in items)
            {
                float cmin = axisVertical ? c.minH : c.minW, cmax = axisVertical ? c.maxH : c.maxW;
                stretch |= (axisVertical ? c.stretchH : c.stretchW) > 0f;
                if (along) { min += cmin; max += cmax; }
                else
                {
                    float m = c.Before(axisVertical) + c.After(axisVertical);
                    min = Mathf.Max(min, cmin + m); max = Mathf.Max(max, cmax + m);
                }
            }
            if (along) { float m = Margins(axisVertical); min += m; max += m; }
            float pad = axisVertical ? style.padding.vertical : style.padding.horizontal;
            if (axisVertical) { minH = min + pad; maxH = max + pad; stretchH = stretch ? 1f : 0f; FixHeight(); }
            else { minW = min + pad; maxW = max + pad; stretchW = stretch ? 1f : 0f; FixWidth(); }
        }

        void Arrange(bool axisVertical, float start, float size)
        {
            float before = axisVertical ? style.padding.top : style.padding.left;
            float room = size - (axisVertical ? style.padding.vertical : style.padding.horizontal);
            if (axisVertical != vertical)
            {
                foreach (var c in items)
                {
                    float m0 = c.Before(axisVertical), m1 = c.After(axisVertical);
                    float s = c.Across(axisVertical, room - m0 - m1);
                    if (axisVertical) c.SetVertical(start + before + m0, s); else c.SetHorizontal(start + before + m0, s);
                }
                return;
            }
            var sizes = Distribute(axisVertical, room - Margins(axisVertical));
            float pos = start + before;
            for (int i = 0; i < items.Count; i++)
            {
                var c = items[i];
                pos += i == 0 ? c.Before(axisVertical) : Mathf.Max(items[i - 1].After(axisVertical), c.Before(axisVertical));
                if (axisVertical) c.SetVertical(pos, sizes[i]); else c.SetHorizontal(pos, sizes[i]);
                pos += sizes[i];
            }
        }

        // Sizes along the axis: everyone gets its minimum, then all grow together towards their
        // maximum, then what is left goes to the stretching ones by weight (FlexibleSpace weighs most).
        float[] Distribute(bool axisVertical, float room)
        {
            int n = items.Count;
            var sizes = new float[n];
            float sumMin = 0f, sumMax = 0f;
            foreach (var c in items) { sumMin += axisVertical ? c.minH : c.minW; sumMax += axisVertical ? c.maxH : c.maxW; }
            float t = room <= sumMin ? 0f : sumMax <= sumMin ? 1f : Mathf.Clamp01((room - sumMin) / (sumMax - sumMin));
            for (int i = 0; i < n; i++)
            {
                var c = items[i];
                float min = axisVertical ? c.minH : c.minW, max = axisVertical ? c.maxH : c.maxW;
                sizes[i] = Mathf.Lerp(min, max, t);
            }
            float extra = room - Mathf.Max(sumMax, sumMin);
            if (extra <= 0f) return sizes;
            float weight = 0f;
            foreach (var c in items)
                if (!(axisVertical ? c.capH : c.capW)) weight += axisVertical ? c.stretchH : c.stretchW;
            if (weight <= 0f) return sizes;
            for (int i = 0; i < n; i++)
            {
                var c = items[i];
                if (axisVertical ? c.capH : c.capW) continue;
                sizes[i] += extra * (axisVertical ? c.stretchH : c.stretchW) / weight;
            }
            return sizes;
        }

        internal override void CalcWidth()
        {
            foreach (var c in items) c.CalcWidth();
            Measure(false);
        }
        internal override void SetHorizontal(float x, float w) { base.SetHorizontal(x, w); Arrange(false, x, w); }
        internal override void CalcHeight()
        {
            foreach (var c in items) c.CalcHeight();
            Measure(true);
        }
        internal override void SetVertical(float y, float h) { base.SetVertical(y, h); Arrange(true, y, h); }

        // Lays the group out alone in a rect of this size (the screen, an area).
        internal void LayoutIn(float w, float h)
        {
            CalcWidth(); SetHorizontal(0f, w);
            CalcHeight(); SetVertical(0f, h);
        }
    }

    // GUILayout.BeginScrollView: the view takes its place in the enclosing group; its content is a
    // vertical group laid out at the view's width (less the vertical bar when one shows).
    internal sealed class LayoutScroll : LayoutEntry
    {
        internal readonly LayoutGroup content;
        internal readonly bool alwaysH, alwaysV;
        internal readonly GUIStyle hStyle, vStyle;
        float vbw, hbh, hbar;
        bool needV;

        internal LayoutScroll(bool alwaysH, bool alwaysV, GUIStyle hStyle, GUIStyle vStyle, GUILayoutOption[] options)
            : base(GUIStyle.none, 0f, 0f, 0f, 0f, options)
        {
            this.alwaysH = alwaysH; this.alwaysV = alwaysV;
            this.hStyle = hStyle ?? GUIStyle.none; this.vStyle = vStyle ?? GUIStyle.none;
            vbw = GUI.ScrollbarWidth(this.vStyle); hbh = GUI.ScrollbarHeight(this.hStyle);
            content = new LayoutGroup(true, GUI.skin.scrollView, null);
        }

        internal override void CalcWidth()
        {
            content.CalcWidth();
            minW = 16f + vbw; maxW = content.maxW + vbw; stretchW = 1f;
            FixWidth();
        }
        internal override void SetHorizontal(float x, float w)
        {
            base.SetHorizontal(x, w);
            needV = alwaysV;
            LayContent();
        }
        void LayContent()
        {
            float view = rect.width - (needV ? vbw : 0f);
            content.SetHorizontal(0f, Mathf.Max(content.minW, view));
            hbar = alwaysH || content.minW > view ? hbh : 0f;
        }
        internal override void CalcHeight()
        {
            content.CalcHeight();
            minH = Mathf.Min(16f, content.minH) + hbar; maxH = content.minH + hbar; stretchH = 1f;
            FixHeight();
        }
        internal override void SetVertical(float y, float h)
        {
            base.SetVertical(y, h);
            if (!needV && content.minH > h - hbar)
            {
                needV = true;
                LayContent();
                content.CalcHeight();
            }
            content.SetVertical(0f, Mathf.Max(content.minH, h - hbar));
        }
        internal Rect ViewRect => new Rect(0f, 0f, content.rect.width, content.rect.height);
    }

    // The GUILayout state of the OnGUI call in progress.
    internal static class Layout
    {
        static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        static LayoutGroup root;
        static readonly List<LayoutGroup> areas = new List<LayoutGroup>();
        static readonly List<LayoutEntry> stack = new List<LayoutEntry>();   // groups and scroll views
        static int areaCursor;
        static bool ready;                 // a Layout pass ran for this call
        static Rect lastRect = Dummy;

        static bool LayoutPass => Event.current != null && Event.current.type == EventType.Layout;
        // Once an event is used, what follows is laid out afresh and gets dummy rects, as in
        // Unity: a click that changes what is drawn does not break the rest of the pass.
        static bool Building => Event.current != null && (Event.current.type == EventType.Layout || Event.current.type == EventType.Used);
        static LayoutGroup Current
        {
            get
            {
                if (!ready && !LayoutPass) throw new ArgumentException("GUILayout is used in an OnGUI without a Layout pass (useGUILayout is off).");
                var top = stack[stack.Count - 1];
                return top is LayoutScroll s ? s.content : (LayoutGroup)top;
            }
        }

        // Before the Layout pass of an OnGUI call.
        internal static void BeginLayoutPass()
        {
            root = new LayoutGroup(true, GUIStyle.none, null);
            areas.Clear(); stack.Clear(); stack.Add(root);
            ready = false; lastRect = Dummy;
        }
        // After it: compute every rect.
        internal static void EndLayoutPass()
        {
            root.LayoutIn(Screen.width, Screen.height);
            foreach (var a in areas) a.LayoutIn(a.areaRect.width, a.areaRect.height);
            stack.Clear(); stack.Add(root);
            ready = true;
        }
        // Before the event pass: hand out the rects from the start.
        internal static void BeginEventPass(bool hadLayout)
        {
            if (!hadLayout) { ready = false; root = null; areas.Clear(); }
            stack.Clear();
            if (root != null) { root.cursor = 0; stack.Add(root); }
            areaCursor = 0; lastRect = Dummy;
        }
        internal static void EndCall() { stack.Clear(); ready = false; root = null; areas.Clear(); }

        internal static Rect LastRect => Building ? Dummy : lastRect;

        static LayoutEntry Next(string what)
        {
            var g = Current;
            if (g.cursor >= g.items.Count)
                throw new ArgumentException($"Getting control {g.cursor}'s position in a group with only {g.items.Count} controls when doing {Event.current.type}");
            return g.items[g.cursor++];
        }

        // A control's rect: recorded in Layout (a dummy is returned then), handed out afterwards.
        internal static Rect Rect(LayoutEntry entry)
        {
            if (Building) { Current.items.Add(entry); return Dummy; }
            var e = Next("control");
            lastRect = e.rect;
            return e.rect;
        }
        internal static Rect ControlRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            if (!Building) return Rect(null);
            style ??= GUIStyle.none;
            var size = style.CalcSize(content);
            if (style.wordWrap && style.fixedWidth <= 0f)
            {
                style.CalcMinMaxWidth(content, out float min, out float max);
                return Rect(new LayoutEntry(style, min, max, size.y, size.y, options) { wrap = content });
            }
            return Rect(new LayoutEntry(style, size.x, size.x, size.y, size.y, options));
        }

        // Space (pixels >= 0) and FlexibleSpace (pixels < 0), along the enclosing group.
        internal static void Space(float pixels)
        {
            if (!Building) { Next("space"); return; }
            bool v = Current.vertical;
            var e = new LayoutEntry(GUIStyle.none, 0f, 0f, 0f, 0f, null) { noMargin = true, stretchW = 0f, stretchH = 0f };
            if (pixels >= 0f) { if (v) e.minH = e.maxH = pixels; else e.minW = e.maxW = pixels; }
            else if (v) e.stretchH = 10000f; else e.stretchW = 10000f;
            Current.items.Add(e);
        }

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            if (Building)
            {
                var g = new LayoutGroup(vertical, style, options);
                Current.items.Add(g);
                stack.Add(g);
                return;
            }
            if (!(Next("group") is LayoutGroup grp))
                throw new ArgumentException($"GUILayout: a group was begun where the Layout pass had a control, when doing {Event.current.type}");
            grp.cursor = 0;
            stack.Add(grp);
        }
        internal static void EndGroup()
        {
            if (stack.Count <= 1 || !(stack[stack.Count - 1] is LayoutGroup g) || areas.Contains(g))
                throw new ArgumentException("EndLayoutGroup: BeginLayoutGroup must be called first.");
            stack.RemoveAt(stack.Count - 1);
            if (!Building) lastRect = g.rect;
        }

        internal static void BeginArea(Rect screenRect, GUIStyle style)
        {
            LayoutGroup a;
            if (Building)
            {
                a = new LayoutGroup(true, style, null) { areaRect = screenRect };
                areas.Add(a);
            }
            else
            {
                if (!ready || areaCursor >= areas.Count)
                    throw new ArgumentException($"GUILayout: BeginArea number {areaCursor + 1} was not in the Layout pass, when doing {Event.current?.type}");
                a = areas[areaCursor++];
                a.cursor = 0;
            }
            GUI.BeginGroup(screenRect);
            stack.Add(a);
        }
        internal static void EndArea()
        {
            if (stack.Count <= 1 || !(stack[stack.Count - 1] is LayoutGroup a) || !areas.Contains(a))
                throw new ArgumentException("GUILayout: EndArea called without a matching BeginArea.");
            stack.RemoveAt(stack.Count - 1);
            GUI.EndGroup();
        }

        internal static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle hStyle, GUIStyle vStyle, GUILayoutOption[] options)
        {
            if (Building)
            {
                var s = new LayoutScroll(alwaysH, alwaysV, hStyle, vStyle, options);
                Current.items.Add(s);
                stack.Add(s);
                GUI.DoScrollView(Dummy, pos, Dummy, alwaysH, alwaysV, hStyle, vStyle);
                return pos;
            }
            if (!(Next("scroll view") is LayoutScroll sv))
                throw new ArgumentException($"GUILayout: a scroll view was begun where the Layout pass had something else, when doing {Event.current.type}");
            sv.content.cursor = 0;
            stack.Add(sv);
            return GUI.DoScrollView(sv.rect, pos, sv.ViewRect, alwaysH, alwaysV, hStyle, vStyle);
        }
        internal static void EndScrollView()
        {
            if (stack.Count <= 1 || !(stack[stack.Count - 1] is LayoutScroll sv))
                throw new ArgumentException("GUILayout: EndScrollView called without a matching BeginScrollView.");
            stack.RemoveAt(stack.Count - 1);
            if (!Building) lastRect = sv.rect;
            GUI.EndScrollView();
        }
    }
}
