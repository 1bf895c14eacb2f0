// Stand-in for UnityEngine.GUIStyle, GUIStyleState, RectOffset, GUIContent and GUISkin (Unity engine,
// IMGUI): styles as value holders, with text measured by an approximate proportional font.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left, right, top, bottom;
        internal RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        /// <summary>
        /// horizontal and vertical are internal here, while Unity exposes both as public read-only
        /// properties.
        /// </summary>
        internal int horizontal => left + right;
        internal int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        /// <summary>
        /// This string constructor is internal, unlike Unity's public one, and GUIContent here
        /// carries no image or tooltip.
        /// </summary>
        internal GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>
        /// Each read builds a new GUIContent, whereas Unity's none is one shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyle
    {
        static GUIStyle noneStyle;
        public static GUIStyle none => noneStyle ??= new GUIStyle();

        readonly GUIStyleState m_Normal = new GUIStyleState(), m_Hover = new GUIStyleState(),
            m_Active = new GUIStyleState(), m_Focused = new GUIStyleState();
        readonly RectOffset m_Padding = new RectOffset(), m_Margin = new RectOffset();

        // The states and offsets belong to the style, as in Unity: assigning an offset copies its values.
        public GUIStyleState normal => m_Normal;
        /// <summary>
        /// These states, like normal, have only getters here, so a state's fields must be changed
        /// in place; Unity also lets a whole state be assigned.
        /// </summary>
        public GUIStyleState hover => m_Hover;
        public GUIStyleState active => m_Active;
        public GUIStyleState focused => m_Focused;
        public RectOffset padding { get => m_Padding; set => Assign(m_Padding, value); }
        public RectOffset margin { get => m_Margin; set => Assign(m_Margin, value); }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        /// <summary>
        /// stretchWidth and stretchHeight are internal fields here; Unity has them as public
        /// properties that game code can set.
        /// </summary>
        internal bool stretchWidth = true, stretchHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            Assign(m_Normal, other.m_Normal); Assign(m_Hover, other.m_Hover);
            Assign(m_Active, other.m_Active); Assign(m_Focused, other.m_Focused);
            Assign(m_Padding, other.m_Padding); Assign(m_Margin, other.m_Margin);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static void Assign(GUIStyleState to, GUIStyleState from) { to.background = from.background; to.textColor = from.textColor; }
        static void Assign(RectOffset to, RectOffset from)
        {
            from ??= new RectOffset();
            to.left = from.left; to.right = from.right; to.top = from.top; to.bottom = from.bottom;
        }

        internal int EffectiveFontSize => fontSize > 0 ? fontSize : TextMetrics.DefaultFontSize;

        // Size of the content on one line (no wrapping), padding included; fixed sizes win.
        public Vector2 CalcSize(GUIContent content)
        {
            var t = TextMetrics.Measure(content?.text, EffectiveFontSize, richText, 0f);
            float w = t.x + padding.horizontal, h = t.y + padding.vertical;
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2(w, h);
        }
        // Height of the content at a given width, wrapped when wordWrap is on.
        internal float CalcHeight(GUIContent content, float width)
        {
            // CalcHeight is internal here, as is CalcMinMaxWidth below; Unity makes both public.
            if (fixedHeight > 0f) return fixedHeight;
            float inner = width - padding.horizontal;
            var t = TextMetrics.Measure(content?.text, EffectiveFontSize, richText, wordWrap ? Mathf.Max(1f, inner) : 0f);
            return t.y + padding.vertical;
        }
        // Narrowest (widest word) and widest (one line) widths, padding included.
        internal void CalcMinMaxWidth(GUIContent content, out float min, out float max)
        {
            max = CalcSize(content).x;
            if (fixedWidth > 0f || !wordWrap) { min = max; return; }
            min = TextMetrics.WidestWord(content?.text, EffectiveFontSize, richText) + padding.horizontal;
        }
    }

    // The default look of IMGUI controls. A ScriptableObject, as in Unity.
    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        /// <summary>
        /// Unity's skin styles can also be assigned, but here each is set once in the constructor.
        /// horizontalScrollbar and scrollView are internal fields rather than public properties.
        /// </summary>
        public GUIStyle box { get; }
        public GUIStyle label { get; }
        public GUIStyle textField { get; }
        public GUIStyle textArea { get; }
        public GUIStyle button { get; }
        public GUIStyle toggle { get; }
        public GUIStyle window { get; }
        public GUIStyle verticalScrollbar { get; }
        internal GUIStyle horizontalScrollbar, scrollView;

        public GUISkin()
        {
            static GUIStyle S(TextAnchor a, RectOffset pad, RectOffset margin, bool wrap = false)
                => new GUIStyle { alignment = a, padding = pad, margin = margin, wordWrap = wrap, richText = true,
                                  normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
            box = S(TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), true);
            label = S(TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), true);
            textField = S(TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2));
            textField.clipping = TextClipping.Clip;
            textArea = S(TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), true);
            button = S(TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 3, 3));
            toggle = S(TextAnchor.UpperLeft, new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2));
            window = S(TextAnchor.UpperCenter, new RectOffset(8, 8, 18, 8), new RectOffset(0, 0, 0, 0), true);
            verticalScrollbar = new GUIStyle { fixedWidth = 15f, margin = new RectOffset(1, 4, 4, 4), stretchWidth = false, stretchHeight = true };
            horizontalScrollbar = new GUIStyle { fixedHeight = 15f, margin = new RectOffset(4, 4, 1, 4) };
            scrollView = new GUIStyle();
        }
    }

    // The approximate font of this stand-in: a character is 0.55 x the font size wide ('\n' 0) and a
    // line is round(1.2 x the font size) high; rich-text tags take no room.
    internal static class TextMetrics
    {
        internal const int DefaultFontSize = 13;
        static readonly Regex Tag = new Regex(@"<(/?)(b|i|color|size|material)(=[^<>]*)?>|<quad[^<>]*>", RegexOptions.Compiled);

        internal static float CharWidth(int size) => 0.55f * size;
        internal static float LineHeight(int size) => Mathf.Round(1.2f * size);

        // The visible characters with the font size each is drawn at.
        static List<(char c, int size)> Glyphs(string text, int size, bool rich)
        {
            var list = new List<(char, int)>();
            if (string.IsNullOrEmpty(text)) return list;
            if (!rich) { foreach (char c in text) list.Add((c, size)); return list; }
            var sizes = new Stack<int>();
            int cur = size, at = 0;
            foreach (Match m in Tag.Matches(text))
            {
                for (int i = at; i < m.Index; i++) list.Add((text[i], cur));
                at = m.Index + m.Length;
                if (m.Groups[2].Value == "size")
                {
                    if (m.Groups[1].Value == "/") cur = sizes.Count > 0 ? sizes.Pop() : size;
                    else
                    {
                        sizes.Push(cur);
                        string v = m.Groups[3].Value.TrimStart('=').Trim('"', ' ');
                        if (int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0) cur = n;
                    }
                }
            }
            for (int i = at; i < text.Length; i++) list.Add((text[i], cur));
            return list;
        }

        internal static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return Tag.Replace(text, "");
        }

        // Width and height of the text; wrapped at wrapWidth when it is > 0. Empty text is one line high.
        internal static Vector2 Measure(string text, int size, bool rich, float wrapWidth)
        {
            var g = Glyphs(text, size, rich);
            float maxW = 0f, h = 0f, lineW = 0f;
            int lineSize = 0;
            float wordW = 0f; int wordStart = 0;
            void EndLine()
            {
                maxW = Mathf.Max(maxW, lineW);
                h += LineHeight(lineSize > 0 ? lineSize : size);
                lineW = 0f; lineSize = 0;
            }
            for (int i = 0; i < g.Count; i++)
            {
                var (c, s) = g[i];
                if (c == '\n') { EndLine(); wordW = 0f; wordStart = i + 1; continue; }
                float cw = CharWidth(s);
                if (wrapWidth > 0f && lineW + cw > wrapWidth && lineW > 0f && c != ' ')
                {
                    // Move the current word to a new line, or break it when it fills a whole line.
                    if (wordW > 0f && wordW < lineW) { lineW -= wordW; EndLine(); lineW = wordW; }
                    else { EndLine(); wordW = 0f; }
                    for (int k = wordStart; k < i; k++) lineSize = Mathf.Max(lineSize, g[k].size);
                }
                lineW += cw;
                lineSize = Mathf.Max(lineSize, s);
                if (c == ' ') { wordW = 0f; wordStart = i + 1; }
                else wordW += cw;
            }
            EndLine();
            return new Vector2(maxW, h);
        }

        internal static float WidestWord(string text, int size, bool rich)
        {
            float best = 0f, w = 0f;
            foreach (var (c, s) in Glyphs(text, size, rich))
            {
                if (c == ' ' || c == '\n') { best = Mathf.Max(best, w); w = 0f; }
                else w += CharWidth(s);
            }
            return Mathf.Max(best, w);
        }
    }
}
