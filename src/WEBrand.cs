/*
 * Restyles the game's menus from a single component that persists across scenes. Ensure runs
 * before the first scene loads, creates that component and starts Sweep after every later scene
 * load. Each Sweep adds the menu poster once, then calls Fix 24 times, a quarter second apart in
 * real time, so menu UI that appears during that window is still caught. Fix edits texts and hides
 * elements, then calls TidyMenu and LayoutMenu; all of these find their targets by visible text
 * and by canvas or object names. NoticeImage is a separate static entry point that takes the
 * notice it replaces.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// DordaLin branding for the main menu. A single shared instance persists across
// scene changes and re-applies the menu presentation after every scene load.

public class WEBrand : MonoBehaviour
{
    /// <summary>
    /// Unity's overloaded bool test treats a destroyed instance as missing, so the guard in Ensure
    /// only blocks while the object is alive.
    /// </summary>
    private static WEBrand inst;
    /// <summary>
    /// Root of the poster canvas; MenuBackground skips building while it exists, and the same bool
    /// test lets a destroyed poster be rebuilt on a later MainMenu load.
    /// </summary>
    private GameObject background;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Ensure()
    {
        if (inst) return;
        GameObject g = new GameObject("DordaLin Brand");
        DontDestroyOnLoad(g);
        inst = g.AddComponent<WEBrand>();
        // The handler reads the static field rather than a captured object, and each load starts a
        // new Sweep, so sweeps from quick successive loads run side by side.
        SceneManager.sceneLoaded += (s, m) => { if (inst) inst.StartCoroutine(inst.Sweep()); };
        inst.StartCoroutine(inst.Sweep());
    }

    // Replaces the game's notice with the DordaLin notice image: every graphic under
    // the notice is hidden and the image is placed as its first child.
    public static void NoticeImage(RectTransform notice)
    {
        // A missing texture returns before anything is hidden, leaving the original notice intact.
        Texture2D tex = Resources.Load<Texture2D>("dordalin_notice");
        if (!notice || !tex) return;
        foreach (Graphic g in notice.GetComponentsInChildren<Graphic>(true))
        {
            Text t = g as Text;
            // the "Press any key" prompt stays visible
            if (t && t.text.Contains("Press any key"))
            {
                t.color = Color.white;
                continue;
            }
            // Only the Graphic component is turned off, so the objects, their layout and their
            // children stay active.
            g.enabled = false;
        }
        GameObject o = new GameObject("DordaLin notice", typeof(RectTransform));
        RawImage ri = o.AddComponent<RawImage>();
        o.transform.SetParent(notice.transform, false);
        o.transform.SetAsFirstSibling();
        ri.texture = tex;
        ri.raycastTarget = false;
        RectTransform rt = ri.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        AspectRatioFitter f = o.AddComponent<AspectRatioFitter>();
        f.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
        // With EnvelopeParent the image grows until it covers the parent and overflow is cropped;
        // a 2048x1024 texture gives a ratio of 2.0.
        f.aspectRatio = (float)tex.width / tex.height;
    }

    // poster for the main menu on its own overlay canvas

    private void MenuBackground()
    {
        if (SceneManager.GetActiveScene().name != "MainMenu") return;
        if (background) return;
        Texture2D tex = Resources.Load<Texture2D>("dordalin_menu");
        if (!tex) return;
        background = new GameObject("DordaLin menu background");
        Canvas canvas = background.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Overlay canvases are ordered by sortingOrder, and this poster sits at 5.
        canvas.sortingOrder = 5;
        RawImage ri = new GameObject("Poster").AddComponent<RawImage>();
        ri.transform.SetParent(background.transform, false);
        ri.texture = tex;
        ri.raycastTarget = false;
        AspectRatioFitter f = ri.gameObject.AddComponent<AspectRatioFitter>();
        f.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
        f.aspectRatio = (float)tex.width / tex.height;
    }

    // Narrows and dims the menu shade and hides the separator line and logo images.
    private static void TidyMenu()
    {
        if (SceneManager.GetActiveScene().name != "MainMenu") return;
        // Inactive images are included, so menu parts that are hidden at the moment are adjusted
        // too.
        foreach (Image im in Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!im) continue;
            Canvas c = im.canvas;
            if (!c || c.name != "Main menu") continue;
            if (im.name == "Shade")
            {
                // Moves the shade's right anchor to 36% of the parent's width.
                im.rectTransform.anchorMax = new Vector2(0.36f, 1f);
                Color col = im.color;
                col.a = 0.75f;
                im.color = col;
            }
            else if (im.name == "Line" || im.name.ToLower().Contains("logo"))
                im.enabled = false;
        }
    }

    // order of the main menu buttons, top to bottom
    private static readonly string[] MenuOrder = new string[]
            { "Multiplayer", "Armory", "Settings", "Get VIP", "Quit" };

    private System.Collections.IEnumerator Sweep()
    {
        MenuBackground();
        // 24 passes at 0.25 s is about 6 s; the realtime wait ignores Time.timeScale.
        for (int i = 0; i < 24; i++)
        {
            Fix();
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    private static void LayoutMenu()
    {
        Dictionary<string, RectTransform> bs = new Dictionary<string, RectTransform>();
        foreach (Text t in Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!t || !t.canvas || t.canvas.name != "Main menu") continue;
            if (t.text == "Play")
            {
                Button play = t.GetComponentInParent<Button>(true);
                if (play && play.gameObject.activeSelf) play.gameObject.SetActive(false);
                continue;
            }
            // Only the first text found for each label is kept; later duplicates are ignored.
            if (System.Array.IndexOf(MenuOrder, t.text) < 0 || bs.ContainsKey(t.text)) continue;
            Button b = t.GetComponentInParent<Button>(true);
            if (b) bs[t.text] = b.transform as RectTransform;
        }
        int r = 0;
        foreach (string n in MenuOrder)
        {
            RectTransform rt;
            if (!bs.TryGetValue(n, out rt) || !rt) continue;
            if (!rt.gameObject.activeSelf) rt.gameObject.SetActive(true);
            // Only x is kept. Rows are spaced 82 units down from 90: Multiplayer 90, Armory 8,
            // Settings -74, Get VIP -156, Quit -238. A missing button leaves no gap because r only
            // grows when a button is placed.
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, 90f - 82f * r);
            r++;
        }
    }

    private static void Fix()
    {
        // TidyMenu acts only in the MainMenu scene, while the text edits below run in every scene.
        TidyMenu();
        string version = Application.version;
        foreach (Text t in Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!t || string.IsNullOrEmpty(t.text)) continue;
            string s = t.text;
            // The text is written back only when it changed, so repeated passes leave unchanged
            // texts alone.
            if (s.Contains("0.0.3")) s = s.Replace("0.0.3", version);
            if (s != t.text) t.text = s;
            // the large title text on the main menu
            if (s == "DORDALIN WARFARE" && t.fontSize >= 60 &&
                t.canvas && t.canvas.name == "Main menu")
                t.enabled = false;
            // hide the Interface tab in the settings
            if (s == "Interface" && t.canvas && t.canvas.name == "Settings")
            {
                Button b = t.GetComponentInParent<Button>(true);
                if (b && b.gameObject.activeSelf) b.gameObject.SetActive(false);
            }
            // hide the Teams button on the main menu
            if (s == "Teams" && t.canvas && t.canvas.name == "Main menu")
            {
                Button b = t.GetComponentInParent<Button>(true);
                if (b && b.gameObject.activeSelf) b.gameObject.SetActive(false);
            }
            // hide the Discord community link
            if (s.Contains("Join the community on Discord"))
            {
                Button b = t.GetComponentInParent<Button>(true);
                // Without a parent button, the text object itself is hidden.
                if (b) b.gameObject.SetActive(false);
                else t.gameObject.SetActive(false);
            }
        }
        // Runs after the hides above, so the Play button is also hidden on every pass.
        LayoutMenu();
    }
}
