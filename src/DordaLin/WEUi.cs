/*
 * Static helpers that build Unity UI pieces in code: overlay canvases, bare RectTransform nodes,
 * boxes, labels and buttons, plus sprites drawn pixel by pixel. MakeButton is the main composite:
 * it uses Node for its root, Label for its text and Icon for its glyph, and returns the pieces in
 * a ButtonParts. Most colours and fonts come from WEUiSkin, and label text goes through WELang.T.
 * Gradient and icon sprites are cached in static fields for the life of the process; their
 * textures are HideAndDontSave and nothing here destroys them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DordaLin
{
    // Shared building blocks for the interface. Larger type than the game's default, more contrast.
    public static class WEUi
    {
        public static Color Accent => WEUiSkin.Accent;
        public static Color Muted => WEUiSkin.Muted;
        /// <summary>
        /// Fixed colours, unlike Accent and Muted, which read WEUiSkin again on every access.
        /// </summary>
        public static readonly Color Bad = new Color(0.86f, 0.25f, 0.22f);
        public static readonly Color Good = new Color(0.45f, 0.8f, 0.42f);

        /// <summary>
        /// Caches for the two gradient sprites; Unity's bool test on an Object treats a destroyed
        /// sprite as missing, so it would be rebuilt.
        /// </summary>
        static Sprite up, left;

        // While a page drawn with IMGUI is open, a full-screen layer over the menus catches their
        // clicks: built once into blocker, then switched on and off.
        public static void InputBlocker(ref GameObject blocker, string name, bool on)
        {
            // Builds only when switching on with no live blocker; switching off before anything
            // was built does nothing.
            if (on && !blocker)
            {
                blocker = new GameObject(name);
                // Survives scene loads, so the caller's ref field keeps pointing at a live object.
                Object.DontDestroyOnLoad(blocker);
                Canvas c = blocker.AddComponent<Canvas>();
                // Sorting order 900 draws this overlay above overlay canvases with a lower order,
                // so its raycaster is hit first.
                c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 900;
                blocker.AddComponent<GraphicRaycaster>();
                Image img = new GameObject("Shade").AddComponent<Image>();
                img.transform.SetParent(blocker.transform, false);
                // Almost invisible at alpha 0.01, but the Image is still a raycast target and so
                // swallows clicks meant for what lies beneath.
                img.color = new Color(0, 0, 0, 0.01f);
                RectTransform rt = img.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            // The null check also covers a blocker that was destroyed elsewhere.
            if (blocker) blocker.SetActive(on);
        }

        // Soft gradients from opaque to clear, built once and kept.
        public static Sprite GradientUp
        {
            get
            {
                if (up) return up;
                return up = Gradient(true);
            }
        }

        public static Sprite GradientLeft
        {
            get
            {
                if (left) return left;
                return left = Gradient(false);
            }
        }

        /// <summary>
        /// Alpha runs from SmoothStep(1, 0, i/63): pixel 0 is opaque, pixel 63 is clear, and the
        /// middle is about 0.5. Vertically, the bottom row is opaque and it fades upward;
        /// horizontally, the left column is opaque and it fades to the right.
        /// </summary>
        static Sprite Gradient(bool vertical)
        {
            // Clamp wrapping keeps filtering from blending the opaque edge into the clear one
            // across the texture seam.
            var t = new Texture2D(vertical ? 2 : 64, vertical ? 64 : 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            const int n = 64;
            for (int i = 0; i < n; i++)
            {
                var c = new Color(1, 1, 1, Mathf.SmoothStep(1f, 0f, i / (float)(n - 1)));
                // The texture is two pixels across the fade, and both get the same colour.
                for (int j = 0; j < 2; j++)
                    if (vertical) t.SetPixel(j, i, c);
                    else t.SetPixel(i, j, c);
            }
            // Apply uploads the SetPixel writes; without it the sprite would show the blank
            // texture.
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
        }

        // Anchored box relative to an anchor point.
        public static void Place(RectTransform r, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // Anchor and pivot are the same point, so position offsets that corner of the box from
            // the same corner of the parent. Example: anchor (1,0) with position (-20,20) sets the
            // bottom-right corner 20 units in from the parent's bottom-right.
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = anchor;
            r.anchoredPosition = position;
            r.sizeDelta = size;
        }

        /// <summary>
        /// Stretches to the parent with insets; offsetMax is negated so that positive right and top
        /// move inward. Example: Fill(r, 10, 10, 40) leaves 10 units at each side and 40 at the
        /// top.
        /// </summary>
        public static void Fill(RectTransform r, float left = 0, float right = 0, float top = 0, float bottom = 0)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(left, bottom);
            r.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Creating the object with a RectTransform makes the cast valid; passing false to
        /// SetParent keeps local rather than world values.
        /// </summary>
        public static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static Canvas Canvas(Transform parent, string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With a match value of 1, scale follows height only: at 1280×720 the scale is
            // 720/1080 ≈ 0.67, and a wider aspect just gives more horizontal room.
            scaler.matchWidthOrHeight = 1;
            go.AddComponent<GraphicRaycaster>();
            return c;
        }

        public static Image Box(Transform parent, string name, Color color, Sprite sprite = null)
        {
            var i = Node(parent, name).gameObject.AddComponent<Image>();
            i.color = color;
            // The default chamfer sprite is sliced so its corners keep their size when stretched;
            // a supplied sprite is stretched whole.
            i.sprite = sprite ? sprite : WEUiSkin.Chamfer(64, 12);
            i.type = sprite ? Image.Type.Simple : Image.Type.Sliced;
            return i;
        }

        public static Text Label(Transform parent, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft, bool bold = false)
        {
            var t = Node(parent, "Text").gameObject.AddComponent<Text>();
            t.text = WELang.T(text);
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.font = bold ? WEUiSkin.FontBold : WEUiSkin.Font;
            // Both overflows are on so text is never wrapped or clipped by its rect; labels also
            // stay out of raycasts so they don't block buttons beneath.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        public sealed class ButtonParts
        {
            public Button Button;
            public Image Back;
            public Image Accent;
            public Image Icon;
            public Text Label;
        }

        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        // A button in the game's language: dark chamfered panel at rest, a coloured rule down the left
        // edge, an optional glyph, and the label after it.
        public static ButtonParts MakeButton(Transform parent, string text, string icon, Color accent, System.Action action, int fontSize = 17, bool big = false)
        {
            var parts = new ButtonParts();
            RectTransform root = Node(parent, text + " button");
            parts.Back = root.gameObject.AddComponent<Image>();
            parts.Back.sprite = WEUiSkin.Chamfer(64, 12);
            parts.Back.type = Image.Type.Sliced;
            parts.Back.color = WEUiSkin.Panel;

            parts.Button = root.gameObject.AddComponent<Button>();
            // Just lighter when highlighted, darker when pressed.
            var block = parts.Button.colors;
            // Button tints multiply the Image colour, so 1.15 lightens the Panel colour and 0.8
            // darkens it.
            block.highlightedColor = new Color(1.15f, 1.15f, 1.15f);
            block.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            parts.Button.colors = block;
            // The sound plays before the action, inside the same try block; an exception from
            // either is logged rather than thrown out of onClick, and if Click throws, the action
            // is skipped.
            if (action != null) parts.Button.onClick.AddListener(() =>
            {
                try { WEUiSound.Click(); action(); }
                catch (System.Exception e) { Debug.LogException(e); }
            });

            parts.Accent = Node(root, "Accent").gameObject.AddComponent<Image>();
            parts.Accent.color = accent;
            parts.Accent.raycastTarget = false;
            RectTransform bar = parts.Accent.rectTransform;
            // The accent bar is pinned to the left edge at full height: 4 units wide, or 6 when
            // big.
            bar.anchorMin = Vector2.zero;
            bar.anchorMax = new Vector2(0, 1);
            bar.pivot = new Vector2(0, 0.5f);
            bar.sizeDelta = new Vector2(big ? 6 : 4, 0);
            bar.anchoredPosition = Vector2.zero;

            // Example: with fontSize 17 and not big, pad is 14 and iconSize is 18.7, so with a
            // glyph the label starts at 14 + 18.7 + 12 = 44.7 from the left, and at 14 without
            // one.
            float pad = big ? 22 : 14;
            float iconSize = fontSize * 1.1f;
            Sprite glyph = Icon(icon);
            if (glyph)
            {
                parts.Icon = Node(root, "Icon").gameObject.AddComponent<Image>();
                parts.Icon.sprite = glyph;
                parts.Icon.color = accent;
                parts.Icon.raycastTarget = false;
                parts.Icon.preserveAspect = true;
                RectTransform gb = parts.Icon.rectTransform;
                // Big buttons place the icon at the bottom-left, (pad, pad) = (22, 22) in; small
                // ones centre it vertically.
                gb.anchorMin = gb.anchorMax = new Vector2(0, big ? 0 : 0.5f);
                gb.pivot = new Vector2(0, big ? 0 : 0.5f);
                gb.sizeDelta = new Vector2(iconSize, iconSize);
                gb.anchoredPosition = new Vector2(pad, big ? pad : 0);
            }

            parts.Label = Label(root, WELang.T(text).ToUpperInvariant(), fontSize, WEUiSkin.Text, big ? TextAnchor.LowerLeft : TextAnchor.MiddleLeft, true);
            RectTransform l = parts.Label.rectTransform;
            l.anchorMin = Vector2.zero;
            l.anchorMax = Vector2.one;
            // Big labels sit pad − 6 = 16 units above the bottom, matching their LowerLeft
            // alignment.
            l.offsetMin = new Vector2(pad + (glyph ? iconSize + 12 : 0), big ? pad - 6 : 0);
            l.offsetMax = new Vector2(-pad, 0);
            return parts;
        }

        // A white glyph on transparent, tinted by the image colour; built once per name and kept.
        public static Sprite Icon(string name)
        {
            // A null or empty name means no icon, and MakeButton then skips the glyph and its
            // spacing.
            if (string.IsNullOrEmpty(name)) return null;
            if (icons.TryGetValue(name, out Sprite have)) return have;

            // Only "crown" tries a texture from WEIcons, and falls back to drawing if that is
            // missing.
            Texture2D t = name == "crown" ? WEIcons.Get("crown") : null;
            if (!t) t = Draw(name);
            Sprite s = t ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)) : null;
            // Whatever was built is cached under the name, so later calls skip drawing.
            icons[name] = s;
            return s;
        }

        static Texture2D Draw(string name)
        {
            // Shapes are tested in unit-square coordinates, with x to the right and y up, over a
            // 64×64 texture.
            const int N = 64;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[N * N];

            System.Func<float, float, bool> shape;
            switch (name)
            {
                case "play":
                    // A triangle pointing right.
                    shape = (x, y) => x > 0.25f && x < 0.8f && Mathf.Abs(y - 0.5f) < (0.8f - x) * 0.55f;
                    break;
                case "exit":
                    // A door frame with an arrow leaving it.
                    shape = (x, y) =>
                        x > 0.15f && x < 0.45f && y > 0.15f && y < 0.85f && !(x > 0.21f && x < 0.39f && y > 0.21f && y < 0.79f) ||
                        (y > 0.44f && y < 0.56f && x > 0.4f && x < 0.75f) ||
                        (x >= 0.7f && x < 0.88f && Mathf.Abs(y - 0.5f) < (0.88f - x) * 1.1f);
                    break;
                case "team":
                    // Two heads and shoulders side by side.
                    shape = (x, y) =>
                    {
                        for (int s = 0; s < 2; s++)
                        {
                            float cx = s == 0 ? 0.36f : 0.64f;
                            // Heads are circles of radius √0.012 ≈ 0.11 centred at y = 0.68.
                            if (new Vector2(x - cx, y - 0.68f).sqrMagnitude < 0.012f) return true;
                            float dy = y - 0.2f, dx = x - cx;
                            // Bodies are ellipses about 0.17 wide and 0.32 high, centred at y =
                            // 0.2 and cut to y between 0.15 and 0.5.
                            if (y > 0.15f && y < 0.5f && (dx * dx) / 0.03f + (dy * dy) / 0.1f < 1f) return true;
                        }
                        return false;
                    };
                    break;
                default:
                    // A plain diamond.
                    shape = (x, y) => x > 0.2f && x < 0.8f && y > 0.2f && y < 0.8f && Mathf.Abs(x - 0.5f) + Mathf.Abs(y - 0.5f) < 0.52f;
                    break;
            }

            // Pixels are sampled at their centres, (i + 0.5)/64: pixel 0 maps to about 0.008 and
            // pixel 63 to about 0.992. Row j is stored at j*N + i, with row 0 at the bottom, which
            // is the order SetPixels32 expects.
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                    px[j * N + i] = shape((i + 0.5f) / N, (j + 0.5f) / N) ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            t.SetPixels32(px);
            t.Apply();
            return t;
        }
    }
}
