// Stand-in for UnityEngine.GUI, GUIUtility and ScaleMode (Unity engine, IMGUI): immediate-mode
// controls that answer the current Event as Unity's do and record what Repaint draws (ScreenRecord).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>
    /// Only some of Unity's GUI members are present here: there is no Toggle, TextArea, Window or
    /// slider, and Label, Box, Button and TextField have no overloads without a GUIStyle.
    /// </summary>
    public static class GUI
    {
        static GUISkin defaultSkin, currentSkin;
        internal static GUISkin DefaultSkin
        {
            get
            {
                // The default skin here is a newly made GUISkin named GameSkin, where Unity falls
                // back to its built-in skin.
                if (defaultSkin == null) { defaultSkin = ScriptableObject.CreateInstance<GUISkin>(); defaultSkin.name = "GameSkin"; }
                return defaultSkin;
            }
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get => GUIState.Matrix; set { GUIState.Matrix = value; GUIState.InverseValid = false; } }
        // As in Unity, the skin is only there while OnGUI runs.
        public static GUISkin skin
        {
            get
            {
                if (GUIState.Script == null) throw new System.ArgumentException("GUI.skin is only there while a script's OnGUI runs.");
                return currentSkin != null ? currentSkin : DefaultSkin;
            }
            set => currentSkin = value;
        }
        // The depth of the script whose OnGUI is running: lower depths are drawn later, on top.
        public static int depth { get => GUIState.Depth; set => GUIState.Depth = value; }

        // Unity resets these before each OnGUI call.
        internal static void ResetState()
        {
            color = Color.white; backgroundColor = Color.white; enabled = true;
            matrix = Matrix4x4.identity; currentSkin = null;
        }

        // ---------- labels and boxes ----------
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        internal static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (Event.current?.type == EventType.Repaint) GUIState.Record("label", content, style, position, false);
        }
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (Event.current?.type == EventType.Repaint) GUIState.Record("box", content, style, position, false);
        }

        // ---------- images ----------
        public static void DrawTexture(Rect position, Texture image) => DoDrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DoDrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DoDrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// Color, borderWidth and borderRadius are ignored here, whereas Unity tints the texture
        /// with color and draws the rounded border.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) => DoDrawTexture(position, image, scaleMode, alphaBlend, imageAspect);
        static void DoDrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (Event.current?.type != EventType.Repaint || image == null) return;
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                float aspect = imageAspect > 0f ? imageAspect : image.height > 0 ? (float)image.width / image.height : 1f;
                float w = position.width, h = position.height;
                if (w / Mathf.Max(h, 1e-5f) > aspect) w = h * aspect; else h = w / aspect;
                position = new Rect(position.center.x - w * 0.5f, position.center.y - h * 0.5f, w, h);
            }
            GUIState.RecordImage(image, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (Event.current?.type == EventType.Repaint && image != null) GUIState.RecordImage(image, position);
        }

        // ---------- buttons ----------
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIState.NextId();
            var e = Event.current;
            if (e == null) return false;
            switch (GUIState.TypeFor(e))
            {
                case EventType.MouseDown:
                    if (GUIState.Hit(position, e)) { GUIState.HotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIState.HotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIState.HotControl == id)
                    {
                        GUIState.HotControl = 0;
                        e.Use();
                        return GUIState.Hit(position, e);
                    }
                    break;
                case EventType.Repaint:
                    GUIState.Record("button", content, style, position, enabled, always: true);
                    break;
            }
            return false;
        }

        // ---------- text fields ----------
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
            => DoTextField(position, text, maxLength, style, '\0');
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
            => DoTextField(position, password, maxLength, style, maskChar);

        internal static string DoTextField(Rect position, string text, int maxLength, GUIStyle style, char mask)
        {
            text ??= "";
            int id = GUIState.NextId();
            var e = Event.current;
            if (e == null) return text;
            switch (GUIState.TypeFor(e))
            {
                case EventType.MouseDown:
                    if (GUIState.Hit(position, e)) { GUIState.HotControl = id; GUIState.KeyboardControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIState.HotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIState.HotControl == id) { GUIState.HotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIState.KeyboardControl != id) break;
                    // Editing happens only at the end of the text: Backspace drops the last
                    // character and a printable character is appended; Unity's field keeps a
                    // cursor and a selection and handles arrow keys and Delete.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape)
                        GUIState.KeyboardControl = 0;   // a single-line field stops editing
                    else if (e.character >= ' ' && e.character != (char)127)
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                    }
                    else if (e.keyCode == KeyCode.None) break;   // nothing a field takes
                    e.Use();
                    break;
                case EventType.Repaint:
                    string shown = mask != '\0' ? new string(mask, text.Length) : text;
                    GUIState.Record("field", new GUIContent(shown), style, position, enabled, always: true, rich: false);
                    break;
            }
            return text;
        }

        // ---------- groups and scroll views ----------
        internal static void BeginGroup(Rect position) => GUIState.PushClip(position, Vector2.zero);
        internal static void EndGroup() => GUIState.PopClip(false);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => DoScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);

        internal static Vector2 DoScrollView(Rect position, Vector2 pos, Rect view, bool alwaysH, bool alwaysV, GUIStyle hStyle, GUIStyle vStyle)
        {
            int idH = GUIState.NextId(), idV = GUIState.NextId();
            hStyle ??= GUIStyle.none; vStyle ??= GUIStyle.none;
            float vbw = ScrollbarWidth(vStyle), hbh = ScrollbarHeight(hStyle);
            bool needV = alwaysV || view.height > position.height;
            bool needH = alwaysH || view.width > position.width - (needV ? vbw : 0f);
            if (needH && !needV) needV = view.height > position.height - hbh;
            var clip = new Rect(position.x, position.y, position.width - (needV ? vbw : 0f), position.height - (needH ? hbh : 0f));
            float maxX = Mathf.Max(0f, view.width - clip.width), maxY = Mathf.Max(0f, view.height - clip.height);
            pos.x = Mathf.Clamp(pos.x, 0f, maxX); pos.y = Mathf.Clamp(pos.y, 0f, maxY);
            var e = Event.current;
            if (e != null)
            {
                if (GUIState.TypeFor(e) == EventType.ScrollWheel && GUIState.Hit(position, e) && (maxX > 0f || maxY > 0f))
                {
                    pos.x = Mathf.Clamp(pos.x + e.delta.x * 20f, 0f, maxX);
                    pos.y = Mathf.Clamp(pos.y + e.delta.y * 20f, 0f, maxY);
                    e.Use();
                }
                if (needV && vStyle.fixedWidth > 0f)
                    pos.y = Scrollbar(idV, new Rect(position.xMax - vStyle.fixedWidth, position.y, vStyle.fixedWidth, clip.height), pos.y, clip.height, view.height, true);
                if (needH && hStyle.fixedHeight > 0f)
                    pos.x = Scrollbar(idH, new Rect(position.x, position.yMax - hStyle.fixedHeight, clip.width, hStyle.fixedHeight), pos.x, clip.width, view.width, false);
            }
            GUIState.PushClip(clip, pos + view.position);
            return pos;
        }
        public static void EndScrollView() => GUIState.PopClip(true);

        internal static float ScrollbarWidth(GUIStyle s) => s.fixedWidth > 0f ? s.fixedWidth + s.margin.left : 0f;
        internal static float ScrollbarHeight(GUIStyle s) => s.fixedHeight > 0f ? s.fixedHeight + s.margin.top : 0f;

        // A scroll view's bar: dragging the thumb follows the pointer; a press on the track moves the
        // thumb's centre there.
        static readonly Dictionary<int, float> grabs = new Dictionary<int, float>();
        static float Scrollbar(int id, Rect bar, float value, float page, float total, bool vertical)
        {
            var e = Event.current;
            float max = total - page;
            if (max <= 0f) return 0f;
            float len = vertical ? bar.height : bar.width;
            float thumb = Mathf.Clamp(len * page / total, Mathf.Min(20f, len), len);
            float start = (vertical ? bar.y : bar.x) + (len - thumb) * value / max;
            float Mouse() { var m = e.mousePosition; return vertical ? m.y : m.x; }
            float ValueAt(float thumbStart) => Mathf.Clamp((thumbStart - (vertical ? bar.y : bar.x)) / Mathf.Max(1f, len - thumb), 0f, 1f) * max;
            switch (GUIState.TypeFor(e))
            {
                case EventType.MouseDown:
                    if (!GUIState.Hit(bar, e)) break;
                    float m = Mouse();
                    float grab = m >= start && m <= start + thumb ? m - start : thumb * 0.5f;
                    grabs[id] = grab;
                    GUIState.HotControl = id;
                    value = ValueAt(m - grab);
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIState.HotControl != id) break;
                    value = ValueAt(Mouse() - (grabs.TryGetValue(id, out var g) ? g : thumb * 0.5f));
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIState.HotControl == id) { GUIState.HotControl = 0; grabs.Remove(id); e.Use(); }
                    break;
                case EventType.Repaint:
                    GUIState.Record("slider", GUIContent.none, GUIStyle.none, bar, enabled, always: true);
                    break;
            }
            return value;
        }
    }

    /// <summary>
    /// Only RotateAroundPivot is public here; Unity's GUIUtility also offers hotControl,
    /// keyboardControl and GetControlID, which this stub keeps internal in GUIState.
    /// </summary>
    public static class GUIUtility
    {
        // Rotates what is drawn after this call around a point given in screen space: as in Unity,
        // the pivot does not go through GUI.matrix, and the rotation applies after it.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GUIState.Origin;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    // The IMGUI state between OnGUI calls: clips (groups, areas, scroll views), GUI.matrix, control
    // ids, hot and keyboard controls, and what the Repaint pass records.
    internal static class GUIState
    {
        struct Clip { public Rect Visible; public Vector2 Origin; }
        static readonly List<Clip> clips = new List<Clip>();
        static readonly Rect Everything = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        internal static Matrix4x4 Matrix = Matrix4x4.identity;
        static Matrix4x4 inverse = Matrix4x4.identity;
        internal static bool InverseValid;
        internal static int HotControl, KeyboardControl;
        internal static int DrawOrder;
        // IMGUI is drawn over uGUI overlays: its entries are above theirs.
        internal const int DepthBase = 1000000;

        internal static MonoBehaviour Script;
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        static readonly Dictionary<MonoBehaviour, int> idBases = new Dictionary<MonoBehaviour, int>();
        static int idBase, idNext, scriptCount;

        internal static int Depth
        {
            get => Script != null && depths.TryGetValue(Script, out var d) ? d : 0;
            set { if (Script != null) depths[Script] = value; }
        }
        internal static int DepthOf(MonoBehaviour mb) => depths.TryGetValue(mb, out var d) ? d : 0;

        internal static void BeginScript(MonoBehaviour mb)
        {
            Script = mb;
            if (!idBases.TryGetValue(mb, out idBase)) idBases[mb] = idBase = ++scriptCount * 100000;
            idNext = 0;
            clips.Clear();
            clips.Add(new Clip { Visible = Everything, Origin = Vector2.zero });
            GUI.ResetState();
        }
        internal static void EndScript()
        {
            Script = null;
            clips.Clear();
            GUI.ResetState();
        }
        // Drops what is kept for destroyed scripts.
        internal static void Prune()
        {
            foreach (var mb in depths.Keys.Where(m => m.destroyed).ToList()) depths.Remove(mb);
            foreach (var mb in idBases.Keys.Where(m => m.destroyed).ToList()) idBases.Remove(mb);
        }

        // Sequential per script and per pass, so a control gets the same id in every pass.
        internal static int NextId() => idBase + ++idNext;

        // The event type as a control sees it: input is ignored while GUI.enabled is off.
        internal static EventType TypeFor(Event e)
        {
            var t = e.type;
            if (!GUI.enabled && t != EventType.Repaint && t != EventType.Layout && t != EventType.Used) return EventType.Ignore;
            return t;
        }

        internal static Vector2 Origin => clips.Count > 0 ? clips[clips.Count - 1].Origin : Vector2.zero;
        static Rect Visible => clips.Count > 0 ? clips[clips.Count - 1].Visible : Everything;

        static Matrix4x4 Inverse
        {
            get
            {
                if (!InverseValid) { inverse = Matrix.inverse; InverseValid = true; }
                return inverse;
            }
        }
        // Screen pixels (top-left origin) to the current GUI space.
        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector2 p = Inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return p - Origin;
        }
        internal static bool Hit(Rect local, Event e)
        {
            var p = ToLocal(e.screenMouse);
            return local.Contains(p) && Visible.Contains(p + Origin);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
            float x1 = Mathf.Min(a.xMax, b.xMax), y1 = Mathf.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0));
        }
        internal static void PushClip(Rect local, Vector2 scroll)
        {
            var abs = new Rect(local.position + Origin, local.size);
            clips.Add(new Clip { Visible = Intersect(abs, Visible), Origin = abs.position - scroll });
        }
        internal static void PopClip(bool scroll)
        {
            if (clips.Count <= 1)
            {
                Debug.LogError(scroll ? "GUI Error: EndScrollView called without a matching BeginScrollView." : "GUI Error: EndGroup called without a matching BeginGroup.");
                return;
            }
            clips.RemoveAt(clips.Count - 1);
        }

        // The visible part of a local rect, in screen pixels (bounding box after GUI.matrix).
        static bool ToScreen(Rect local, out Rect screen)
        {
            screen = default;
            var abs = Intersect(new Rect(local.position + Origin, local.size), Visible);
            if (abs.width <= 0f || abs.height <= 0f) return false;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var c in new[] { abs.min, new Vector2(abs.xMax, abs.yMin), abs.max, new Vector2(abs.xMin, abs.yMax) })
            {
                var p = Matrix.MultiplyPoint3x4(new Vector3(c.x, c.y, 0f));
                x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
            }
            screen = Intersect(new Rect(x0, y0, x1 - x0, y1 - y0), new Rect(0f, 0f, Screen.width, Screen.height));
            return screen.width > 0f && screen.height > 0f;
        }

        // Records a control drawn in Repaint. Text without characters is left out unless `always`
        // (buttons, fields, scroll bars).
        internal static void Record(string kind, GUIContent content, GUIStyle style, Rect rect, bool clickable, bool always = false, bool rich = true)
        {
            if (GUI.color.a <= 0.001f) return;
            string text = content?.text ?? "";
            if (rich && style != null && style.richText) text = TextMetrics.Strip(text);
            if (!always && string.IsNullOrWhiteSpace(text)) return;
            if (!ToScreen(rect, out var r)) return;
            ScreenRecord.Add(kind, text, r, clickable, DepthBase + DrawOrder++);
        }
        // Only named textures of some size: the solid-colour bits that panels are built from would
        // bury the screen's text.
        internal static void RecordImage(Texture image, Rect rect)
        {
            if (GUI.color.a <= 0.001f || string.IsNullOrEmpty(image.name) || (image.width <= 4 && image.height <= 4)) return;
            if (!ToScreen(rect, out var r)) return;
            ScreenRecord.Add("image", image.name, r, false, DepthBase + DrawOrder++);
        }
    }
}
