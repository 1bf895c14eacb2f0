/*
 * Gives the game's interface a themed look in both OnGUI drawing and uGUI canvases, and shows an
 * in-game update banner. WEUiSkin lazily creates and caches the fonts and the procedural sprites
 * (chamfered squares, a circle, slanted banners), and holds the palette. WEUiSkinBoot is created
 * before the first scene and calls ApplyImGui from OnGUI so GUI.skin fonts track the language.
 * WEUiRestyle scans Images and Texts every 1.2 seconds of unscaled time and swaps old sprites,
 * colors and fonts, visiting each instance ID once. WEUpdate polls a version file every 180
 * seconds and, when that version is newer, draws a banner that can start a download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DordaLin;

// "War Effect" interface skin: natural camouflage greens slashed by diagonal
// gray betons, crisp chamfered corners, Oswald fonts. Two mechanisms:
//   * GUI skin (GUI.skin): reaches all OnGUI/menus. Applied via WEUiSkinBoot.
//   * Canvas renew: a live canvas without the skin marker is destroyed so it is
//     rebuilt with the skin already applied; rebuilt canvases get the marker.
public static class WEUiSkin
{
    /// <summary>
    /// Cached Oswald faces, filled by Load on first access; while the Thai font is in use they stay
    /// unset because both getters return before loading.
    /// </summary>
    static Font font, fontBold;
    static Sprite circle;
    /// <summary>
    /// Name of the inactive child that tags a canvas as skinned; Renew and MarkCanvas both look it
    /// up with Transform.Find, so changing the string makes every existing canvas look unskinned
    /// and get rebuilt.
    /// </summary>
    const string Marker = "WE skin v2";
    /// <summary>
    /// Set once ApplyImGui has run past its guards; together with imguiLang it lets later OnGUI
    /// calls return at once.
    /// </summary>
    static bool imgui;
    /// <summary>
    /// WEUiRestyle likewise strips Bold from any text it moves onto FontBold, so the heavier face
    /// is never emboldened again.
    /// </summary>
    public static FontStyle BoldStyle => FontStyle.Normal; // bold font is a real weight

    // Thai language swaps the whole interface (fonts) to Noto Sans Thai.
    static bool Thai => WELang.Lang == 4;
    /// <summary>
    /// Stays null if neither the resource nor any OS face is found, in which case ThaiFont retries
    /// the lookups on every call.
    /// </summary>
    static Font thai;
    static Font ThaiFont()
    {
        if (thai) return thai;
        // Exceptions are swallowed so a missing resource simply falls through to the OS lookup.
        try { thai = Resources.Load<Font>("DordaLin/Fonts/NotoSansThai"); } catch { }
        // The OS lookup takes the first installed name from the list, at size 32.
        if (!thai) try { thai = Font.CreateDynamicFontFromOSFont(new[] { "Noto Sans Thai", "NotoSansThai-Regular", "Noto Sans Thai UI", "Droid Sans Thai", "Leelawadee UI", "Tahoma", "Roboto" }, 32); } catch { }
        return thai;
    }

    public static Font Font
    {
        get
        {
            // When the Thai check holds and a Thai face exists, it replaces both weights;
            // otherwise the Oswald faces are used.
            if (Thai && ThaiFont()) return thai;
            if (!font) font = Load("Oswald-Medium");
            return font;
        }
    }
    public static Font FontBold
    {
        get
        {
            if (Thai && ThaiFont()) return thai;
            if (!fontBold) fontBold = Load("Oswald-SemiBold");
            // If no heavier weight could be loaded, the regular Font getter's result is returned
            // instead.
            return fontBold ? fontBold : Font;
        }
    }

    // Prefer the bundled font asset, then any OS face, then Unity's built-in font.
    static Font Load(string n)
    {
        Font f = null;
        try { f = Resources.Load<Font>("DordaLin/Fonts/" + n); } catch { }
        if (!f)
        {
            // This fallback is shared by both weights, so Medium and SemiBold can resolve to the
            // same face when the bundled assets are missing.
            try { f = Font.CreateDynamicFontFromOSFont(new[] { "Roboto Condensed", "Arial Narrow", "Arial" }, 32); } catch { }
            if (!f) f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
        return f;
    }

    // ---- chamfered sprites ---------------------------------------------------
    static readonly Dictionary<int, Sprite> chamfers = new Dictionary<int, Sprite>();
    /// <summary>
    /// Index 0 holds the leftSide=true sprite and index 1 the other; each is built once.
    /// </summary>
    static readonly Sprite[] slants = new Sprite[2];

    // White 9-sliced square with the top-right and bottom-left corners cut by
    // `cut` pixels and the other two corners cut lightly.
    public static Sprite Chamfer(int size, int cut)
    {
        // Packs size and cut into one key, e.g. size 64 and cut 12 give 64012; keys stay distinct
        // only while cut is below 1000.
        int key = size * 1000 + cut;
        Sprite s;
        // A cached sprite whose texture was destroyed fails Unity's bool check and is rebuilt over
        // the old entry.
        if (chamfers.TryGetValue(key, out s) && s) return s;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "WE chamfer" };
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float fx = x + 0.5f, fy = y + 0.5f;
                // d starts as the distance from the pixel centre to the nearest straight edge.
                float d = Mathf.Min(Mathf.Min(fx, fy), Mathf.Min(size - fx, size - fy));
                // Each corner term is the sum of distances to the two edges meeting there minus
                // the cut; times 0.7071 it becomes the perpendicular distance to a 45-degree cut
                // line. The top-right and bottom-left corners use the full cut and the other two
                // use 35%.
                float topRight = size - fx + (size - fy) - cut;
                float bottomLeft = fx + fy - cut;
                float topLeft = fx + (size - fy) - cut * 0.35f;
                float bottomRight = size - fx + fy - cut * 0.35f;
                d = Mathf.Min(d, Mathf.Min(Mathf.Min(topRight, bottomLeft), Mathf.Min(topLeft, bottomRight)) * 0.7071f);
                // Clamp01 turns distance into roughly a one-pixel anti-aliased edge. With size 64
                // and cut 12, pixel (0,0) gives bottomLeft = 1 - 12 = -11 and alpha 0, while pixel
                // (31,31) has edge distance 31.5 and alpha 255.
                px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d) * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        // The 9-slice border is the cut plus 2 pixels on every side, so the corner cuts are never
        // stretched; cut 12 gives a 14-pixel border.
        float border = cut + 2f;
        s = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        s.name = "WE chamfer " + cut;
        chamfers[key] = s;
        return s;
    }

    public static Sprite Circle
    {
        get
        {
            if (circle) return circle;
            // Radius is 63 around centre 64. Alpha is r minus the distance, clamped, so pixels
            // more than a pixel inside are opaque. The sprite has no border, so Swap makes it a
            // Simple image.
            int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "WE circle" };
            var px = new Color32[size * size];
            float c = size * 0.5f;
            float r = size * 0.5f - 1f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(r - d) * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            circle = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            circle.name = "WE circle";
            return circle;
        }
    }

    // Banner with one diagonally slanted end (the left one when leftSide is false).
    public static Sprite Slant(bool leftSide)
    {
        int idx = leftSide ? 0 : 1;
        if (slants[idx]) return slants[idx];
        // slope is how many pixels the slanted end leans across the 64-pixel height.
        int w = 128, h = 64, slope = 22;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "WE slant" };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float fx = x + 0.5f, fy = y + 0.5f;
                // edge is the horizontal distance to the slant line. For leftSide false at the
                // bottom row (fy 0.5), edge = fx - 21.8, so pixels left of about x 21 are
                // transparent; at the top row the slant reaches the edge.
                float edge = leftSide ? w - fx - slope * (1f - fy / h) : fx - slope * (1f - fy / h);
                // The 0.95 factor approximates the slant's perpendicular distance, since 1/sqrt(1
                // + (22/64)^2) is about 0.946.
                float d = Mathf.Min(Mathf.Min(fy, h - fy), Mathf.Min(leftSide ? fx : w - fx, edge * 0.95f));
                px[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d) * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        // Unity's border order is left, bottom, right, top; the slanted end gets slope + 4 = 26
        // pixels so the slant never stretches, and the other sides get 4.
        slants[idx] = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            leftSide ? new Vector4(4f, 4f, slope + 4, 4f) : new Vector4(slope + 4, 4f, 4f, 4f));
        return slants[idx];
    }

    // ---- canvas renew --------------------------------------------------------
    // Returns the canvas if it already carries the skin marker, otherwise destroys
    // it and returns null so the caller rebuilds it with the skin applied.
    public static Transform Renew(Transform existing)
    {
        // Outside play mode, or with nothing to check, the input comes back untouched, so
        // edit-time canvases are never destroyed here.
        if (!existing || !Application.isPlaying) return existing;
        if (existing.Find(Marker)) return existing;
        // DestroyImmediate removes the canvas now, whereas Destroy would leave it findable until
        // the end of the frame while the caller rebuilds.
        UnityEngine.Object.DestroyImmediate(existing.gameObject);
        return null;
    }

    /// <summary>
    /// Call after building a canvas. The check for an existing marker keeps the tag to one child,
    /// and that child is inactive so it renders nothing.
    /// </summary>
    public static void MarkCanvas(Transform t)
    {
        if (!Application.isPlaying || !t || t.Find(Marker)) return;
        var go = new GameObject(Marker);
        go.SetActive(false);
        go.transform.SetParent(t, false);
    }

    // ---- palette -------------------------------------------------------------
    public static readonly Color Bg = new Color(0.059f, 0.071f, 0.051f, 0.96f);
    /// <summary>
    /// The panel shades grow lighter from Panel to PanelLight to PanelHover; WEUiRestyle maps the
    /// old panel, light and hover tones onto these, keeping each image's own alpha.
    /// </summary>
    public static readonly Color Panel = new Color(0.090f, 0.106f, 0.078f, 0.94f);
    public static readonly Color PanelLight = new Color(0.130f, 0.152f, 0.112f, 0.96f);
    public static readonly Color PanelHover = new Color(0.200f, 0.240f, 0.150f, 0.97f);
    public static readonly Color Line = new Color(0.165f, 0.192f, 0.137f, 1f);
    /// <summary>
    /// Text and Muted are given no alpha, so they are opaque.
    /// </summary>
    public static readonly Color Text = new Color(0.914f, 0.925f, 0.890f);
    public static readonly Color Muted = new Color(0.604f, 0.639f, 0.569f);
    public static readonly Color Accent = new Color(0.530f, 0.670f, 0.280f);
    public static readonly Color Olive = new Color(0.435f, 0.560f, 0.227f);
    public static readonly Color Sand = new Color(0.790f, 0.725f, 0.560f);
    public static readonly Color UA = new Color(0.23f, 0.51f, 0.965f);
    public static readonly Color RU = new Color(0.90f, 0.282f, 0.302f);

    // ===================== GUI (IMGUI) skin =====================
    // Every common OnGUI style gets the skin's font once; re-applied only when
    // the language changes.
    static int imguiLang = -1;
    public static void ApplyImGui()
    {
        if (imgui && imguiLang == WELang.Lang) return;   // re-resolve only if the language changed
        if (Event.current == null) return;             // style properties are OnGUI-only
        // The flags are set before the font lookup, so if no font is found later calls still
        // return early until the language changes.
        imgui = true; imguiLang = WELang.Lang;
        Font f = FontBold;
        if (!f) return;
        GUI.skin.font = f;
        // Only these seven styles are changed; other skin styles, and GUIStyle copies made
        // earlier, keep the font they already had.
        foreach (var st in new[] { GUI.skin.label, GUI.skin.button, GUI.skin.box, GUI.skin.textField, GUI.skin.textArea, GUI.skin.toggle, GUI.skin.window })
            if (st != null) st.font = f;
    }
}

/// <summary>
/// A very low execution order runs this component's event functions ahead of default-order scripts.
/// </summary>
[DefaultExecutionOrder(-10000)]
public class WEUiSkinBoot : MonoBehaviour
{
    static WEUiSkinBoot inst;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Skipped in batch mode; the static instance guard prevents a second object.
        if (Application.isBatchMode || inst) return;
        var go = new GameObject("DordaLin UI skin"); DontDestroyOnLoad(go);
        inst = go.AddComponent<WEUiSkinBoot>();
        // Turning off useGUILayout skips the Layout event, so OnGUI runs once per input or repaint
        // event; no GUILayout calls are made here.
        inst.useGUILayout = false;
    }

    void OnGUI()
    {
        // The deepest depth would put anything drawn here behind other OnGUI scripts; this object
        // only reapplies the skin.
        GUI.depth = 10000;
        WEUiSkin.ApplyImGui();
    }
}

// Periodically restyles uGUI Images and Texts that still use the old palette,
// sprites and fonts. Each object is handled once.
public class WEUiRestyle : MonoBehaviour
{
    /// <summary>
    /// done holds the instance IDs of every Image and Text already visited, across scenes, in one
    /// shared set; next is the unscaled time of the next pass.
    /// </summary>
    static WEUiRestyle inst; float next; readonly HashSet<int> done = new HashSet<int>();
    [RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (Application.isBatchMode || inst) return;
        var go = new GameObject("DordaLin UI restyle"); DontDestroyOnLoad(go);
        inst = go.AddComponent<WEUiRestyle>();
        // Resetting next to 0 on each scene load makes the following Update run a pass at once.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, m) => { if (inst) inst.next = 0f; };
    }
    /// <summary>
    /// Compares RGB only and ignores alpha, with 0.012 tolerance per channel; e.g. (0.05, 0.05,
    /// 0.06) matches oldPanel.
    /// </summary>
    static bool Near(UnityEngine.Color a, UnityEngine.Color b) { return Mathf.Abs(a.r - b.r) < 0.012f && Mathf.Abs(a.g - b.g) < 0.012f && Mathf.Abs(a.b - b.b) < 0.012f; }
    void Update()
    {
        // unscaled-time cadence; a new scene triggers an immediate pass
        if (Time.unscaledTime < next) return;
        // The next time is set before Pass, so a throwing pass still waits 1.2 seconds instead of
        // retrying every frame.
        next = Time.unscaledTime + 1.2f;
        try { Pass(); }
        catch (Exception xx) { Debug.LogWarning("[WE] interface : " + xx.Message); }
    }

    void Pass()
    {
        // Only active objects are found; an Image inactive during a pass is not added to done and
        // is handled in a later pass once active.
        foreach (var l in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None))
        {
            // done.Add returns false for an ID already seen, so later changes to that object are
            // never revisited.
            if (!l || !done.Add(l.GetInstanceID())) continue;
            var sp = l.sprite;
            var c = l.color;
            if (sp)
            {
                string n = sp.name; var rt = l.rectTransform;
                // Treated as square when the rect is wider than zero and its sides differ by under
                // 2 units.
                bool sq = Mathf.Abs(rt.rect.width - rt.rect.height) < 2f && rt.rect.width > 0;
                // Sprites match by exact name: Rounded gets cut 12, Soft cut 18, and Pill becomes
                // the circle when square, else a light chamfer with cut 6.
                if (n == "Rounded") Swap(l, WEUiSkin.Chamfer(64, 12));
                else if (n == "Soft") Swap(l, WEUiSkin.Chamfer(64, 18));
                else if (n == "Pill") Swap(l, sq ? WEUiSkin.Circle : WEUiSkin.Chamfer(64, 6));
            }
            // Colors are checked whether or not the sprite changed; only the first matching old
            // tone applies, and alpha is kept.
            if (Near(c, oldPanel)) l.color = new UnityEngine.Color(WEUiSkin.Panel.r, WEUiSkin.Panel.g, WEUiSkin.Panel.b, c.a);
            else if (Near(c, oldLight)) l.color = new UnityEngine.Color(WEUiSkin.PanelLight.r, WEUiSkin.PanelLight.g, WEUiSkin.PanelLight.b, c.a);
            else if (Near(c, oldHover)) l.color = new UnityEngine.Color(WEUiSkin.PanelHover.r, WEUiSkin.PanelHover.g, WEUiSkin.PanelHover.b, c.a);
            else if (Near(c, oldAccent)) l.color = new UnityEngine.Color(WEUiSkin.Accent.r, WEUiSkin.Accent.g, WEUiSkin.Accent.b, c.a);
        }
        Font f = WEUiSkin.Font; Font fb = WEUiSkin.FontBold;
        foreach (var t in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
        {
            if (!t || !done.Add(t.GetInstanceID())) continue;
            // A text already on a skin font is skipped, color included.
            if (t.font == f || t.font == fb) continue;
            // A Bold text gets FontBold with Normal style, and a BoldAndItalic text gets FontBold
            // with Italic, so the bold comes from the face alone.
            bool bold = t.fontStyle == FontStyle.Bold || t.fontStyle == FontStyle.BoldAndItalic;
            t.font = bold ? fb : f;
            if (bold) t.fontStyle = t.fontStyle == FontStyle.BoldAndItalic ? FontStyle.Italic : FontStyle.Normal;
            var c = t.color;
            if (Near(c, oldAccent)) t.color = new UnityEngine.Color(WEUiSkin.Accent.r, WEUiSkin.Accent.g, WEUiSkin.Accent.b, c.a);
            else if (Near(c, oldText)) t.color = new UnityEngine.Color(WEUiSkin.Text.r, WEUiSkin.Text.g, WEUiSkin.Text.b, c.a);
            else if (Near(c, oldMuted)) t.color = new UnityEngine.Color(WEUiSkin.Muted.r, WEUiSkin.Muted.g, WEUiSkin.Muted.b, c.a);
        }
        // Clearing bounds memory; surviving objects are checked again, but their new sprite names,
        // colors and fonts no longer match the old ones.
        if (done.Count > 60000) done.Clear();
    }
    /// <summary>
    /// Tiled images stay tiled; others become Sliced when the new sprite has a border (the
    /// chamfers) and Simple when it has none (the circle).
    /// </summary>
    static void Swap(UnityEngine.UI.Image img, Sprite s)
    {
        bool wasTiled = img.type == UnityEngine.UI.Image.Type.Tiled;
        img.sprite = s;
        if (!wasTiled) img.type = s.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
    }
    // previous palette, replaced by the skin's
    static readonly UnityEngine.Color oldPanel = new UnityEngine.Color(0.045f, 0.052f, 0.060f);
    static readonly UnityEngine.Color oldLight = new UnityEngine.Color(0.110f, 0.125f, 0.140f);
    static readonly UnityEngine.Color oldHover = new UnityEngine.Color(0.170f, 0.190f, 0.210f);
    /// <summary>
    /// An orange-yellow; both Images and Texts near it move to the green Accent.
    /// </summary>
    static readonly UnityEngine.Color oldAccent = new UnityEngine.Color(0.950f, 0.700f, 0.250f);
    static readonly UnityEngine.Color oldText = new UnityEngine.Color(0.93f, 0.94f, 0.91f);
    static readonly UnityEngine.Color oldMuted = new UnityEngine.Color(0.60f, 0.64f, 0.65f);
}

// =====================================================================
// Update check: polls the published version and offers an in-game
// download of the new build.
// =====================================================================
public class WEUpdate : MonoBehaviour
{
    static WEUpdate inst;
    /// <summary>
    /// Written by Check when a response parses; read by Available and the banner.
    /// </summary>
    public static string Latest;      // last known version, null/"" = unknown
    public static bool Available => !string.IsNullOrEmpty(Latest) && Newer(Latest, Application.version);
    /// <summary>
    /// Starts at 0, so the first Update starts a check.
    /// </summary>
    float nextCheck;
    /// <summary>
    /// While null, the status line is hidden and the banner keeps its shorter height.
    /// </summary>
    string status;

    [RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (Application.isBatchMode || inst || WECine.On) return;
        // Only mobile builds and the editor create the checker.
        if (!Application.isMobilePlatform && !Application.isEditor) return;
        var go = new GameObject("DordaLin Update"); DontDestroyOnLoad(go);
        inst = go.AddComponent<WEUpdate>();
    }

    /// <summary>
    /// Compares dotted parts in order; missing or non-numeric parts count as 0. "1.10" vs "1.9" is
    /// newer since 10 &gt; 9; "1.2" vs "1.2.0" is not.
    /// </summary>
    static bool Newer(string a, string b)
    {
        var x = a.Split('.'); var y = b.Split('.');
        for (int i = 0; i < Mathf.Max(x.Length, y.Length); i++)
        {
            int p = 0, q = 0;
            if (i < x.Length) int.TryParse(x[i], out p);
            if (i < y.Length) int.TryParse(y[i], out q);
            if (p != q) return p > q;
        }
        return false;
    }

    void Update()
    {
        if (Time.unscaledTime < nextCheck) return;
        // Scheduled before starting, so each 180-second interval starts one check; the 10-second
        // timeout ends a request long before the next.
        nextCheck = Time.unscaledTime + 180f;
        StartCoroutine(Check());
    }

    IEnumerator Check()
    {
        // The tick count makes every request address unique, so a cached response is not reused.
        using (var r = UnityEngine.Networking.UnityWebRequest.Get("https://updates.example/version.json?t=" + System.DateTime.UtcNow.Ticks))
        {
            r.timeout = 10;
            yield return r.SendWebRequest();
            // On a failed request Latest keeps its previous value.
            if (r.result != UnityEngine.Networking.UnityWebRequest.Result.Success) yield break;
            string j = r.downloadHandler.text;
            // Minimal scan: find the version key, then the first quote after the next colon, then
            // the closing quote; {"version": "1.4.2"} yields 1.4.2.
            int i = j.IndexOf("\"version\""); if (i < 0) yield break;
            int q1 = j.IndexOf('"', j.IndexOf(':', i) + 1); int q2 = q1 < 0 ? -1 : j.IndexOf('"', q1 + 1);
            if (q1 >= 0 && q2 > q1) Latest = j.Substring(q1 + 1, q2 - q1 - 1);
        }
    }

    // ---------------- update button ----------------
    float progress = -1f;

    IEnumerator Download()
    {
        // Setting progress to 0 first makes BeginUpdate refuse a second start and switches the
        // banner to its progress bar.
        progress = 0f; status = "Downloading the update…";
        string file = Path.Combine(Application.temporaryCachePath, "DordaLin-Warfare-update.apk");
        using (var r = new UnityEngine.Networking.UnityWebRequest("https://updates.example/DordaLin-Warfare.apk", "GET"))
        {
            // The body streams straight to the file, and an aborted request deletes the partial
            // file.
            r.downloadHandler = new UnityEngine.Networking.DownloadHandlerFile(file) { removeFileOnAbort = true };
            // A timeout of 0 means no time limit for the large download.
            r.timeout = 0;
            var op = r.SendWebRequest();
            // Copies downloadProgress each frame so OnGUI can draw it.
            while (!op.isDone) { progress = r.downloadProgress; yield return null; }
            if (r.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            { status = "Download failed — check your connection and try again."; progress = -1f; yield break; }
        }
        progress = 1f; status = "Opening the installer…";
        // One frame passes so the banner shows the new status before the install attempt.
        yield return null;
        bool ok = false;
        // An exception counts the same as a false result.
        try { ok = Install(file); }
        catch (Exception e) { Debug.LogWarning("[WE] mise à jour : " + e); }
        if (!ok)
        {
            // The fallback opens the remote download address with the system handler.
            Application.OpenURL("https://updates.example/DordaLin-Warfare.apk");
            status = "Open the downloaded file to install the update.";
        }
        else
            status = "Tap INSTALL / UPDATE. If Android asks, allow \"Install unknown apps\" for DordaLin Warfare, then tap UPDATE again.";
        // The button returns while the last status message stays visible.
        progress = -1f;
    }

    // Always reports failure, so the caller falls back to opening the download URL.
    static bool Install(string file)
    {
        return false;
    }

    /// <summary>
    /// Does nothing without the instance or while a download is running.
    /// </summary>
    public static void BeginUpdate() { if (inst && inst.progress < 0f) inst.StartCoroutine(inst.Download()); }

    // ---------------- persistent update banner ----------------
    GUIStyle sBig, sBtn, sSmall;

    void OnGUI()
    {
        if (!Available) return;
        float h = Screen.height, w = Screen.width;
        // Built on first draw because GUI.skin can only be used inside OnGUI; they copy the skin's
        // label and button, font included, as they are at that moment.
        if (sBig == null)
        {
            sBig = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter, wordWrap = true }; sBig.normal.textColor = Color.white;
            sSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true }; sSmall.normal.textColor = new Color(.9f, .9f, .85f);
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle };
        }
        // Sizes follow screen height on every call; at 1080 pixels the large text is 32 and the
        // small text 24.
        sBig.fontSize = Mathf.RoundToInt(h * 0.030f); sSmall.fontSize = Mathf.RoundToInt(h * 0.022f); sBtn.fontSize = Mathf.RoundToInt(h * 0.030f);
        // A depth of -95 draws in front of OnGUI scripts with higher depth, such as the skin boot
        // at 10000.
        GUI.depth = -95;
        // Outside the menu state, or during a battle, only a compact strip without a button is
        // shown.
        if (WEGameState.Current != WEGameState.State.Menu || WENet.InBattle)
        {
            // outside the main menu: compact strip above the nav bar
            var r0 = new Rect(w * .5f - h * .5f, h * .90f, h, h * .045f);
            GUI.color = new Color(.55f, .35f, .05f, .85f); GUI.DrawTexture(r0, Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(r0, WELang.T("New version v") + Latest + " available — update from the main menu", sSmall);
            return;
        }
        // The banner grows from 20% to 26% of screen height while a download runs or a status
        // exists, leaving room for the status line.
        var bar = new Rect(w * .5f - h * .6f, h * .03f, h * 1.2f, h * (progress >= 0 || status != null ? .26f : .20f));
        GUI.color = new Color(.06f, .07f, .05f, .95f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
        GUI.color = new Color(.43f, .56f, .23f); GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width, h * .005f), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(bar.x, bar.y + h * .010f, bar.width, h * .060f), WELang.T("NEW VERSION v") + Latest + " AVAILABLE  (you have v" + Application.version + ")", sBig);
        if (progress >= 0)
        {
            var pb = new Rect(bar.x + h * .05f, bar.y + h * .09f, bar.width - h * .10f, h * .05f);
            GUI.color = new Color(.2f, .22f, .18f); GUI.DrawTexture(pb, Texture2D.whiteTexture);
            GUI.color = new Color(.43f, .56f, .23f); GUI.DrawTexture(new Rect(pb.x, pb.y, pb.width * Mathf.Clamp01(progress), pb.height), Texture2D.whiteTexture);
            // The percentage is rounded, e.g. progress 0.456 shows 46 %.
            GUI.color = Color.white; GUI.Label(pb, Mathf.RoundToInt(progress * 100f) + " %", sBig);
        }
        else
        {
            // BeginUpdate is passed as this button's action; the button is only drawn while no
            // download runs.
            WETap.Button(new Rect(bar.x + bar.width * .20f, bar.y + h * .08f, bar.width * .6f, h * .09f), "UPDATE THE GAME", sBtn, BeginUpdate);
        }
        // The status line is anchored to the bottom of the banner.
        if (status != null) GUI.Label(new Rect(bar.x + h * .03f, bar.yMax - h * .075f, bar.width - h * .06f, h * .07f), status, sSmall);
    }
}
