/*
 * A persistent object, created before the first scene loads, draws the VIP page with
 * immediate-mode GUI on every pass while the static Open flag is set. Show sets the flag, asks the
 * account to refresh and raises a full-screen canvas that swallows clicks; Hide clears the flag
 * and deactivates that canvas. Every size and position is a fraction of the screen height, so the
 * page keeps its proportions at any resolution. The right panel follows the account state: a
 * connect button when unlinked, a load-or-merge choice when a cloud save exists and the
 * "we.cloud.ok" preference is 0, and otherwise a saved notice.
 */
using UnityEngine;
using UnityEngine.Networking;
using DordaLin;

// The in-game VIP page: the perks, the Discord link status, and the pay, Discord and refresh buttons.
public class WEVip : MonoBehaviour
{
    public const string Invite = "https://vip.example/discord";
    static WEVip inst;
    // Our own label and button styles, sized from the screen height. Built inside OnGUI, the only place GUI.skin can be used.
    GUIStyle sTitle, sText, sBtn, sGold, sSmall;
    // The page's crown icon, loaded once from the game's resources.
    static Texture2D crown;

    public static bool Open { get; private set; }

    /// <summary>
    /// Skipped in batch mode; the inst check keeps a second object from being made, and
    /// DontDestroyOnLoad keeps the page alive across scene changes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() { if (Application.isBatchMode || inst) return; GameObject go = new GameObject("DordaLin VIP"); DontDestroyOnLoad(go); inst = go.AddComponent<WEVip>(); }

    /// <summary>
    /// Open is set before the sound plays, and the sound call is wrapped, so a failure there cannot
    /// keep the page closed.
    /// </summary>
    public static void Show() { Open = true; WEAccount.Refresh(); if (inst) inst.Blocker(true); try { WEUiSound.Open(); } catch { } }
    static void Hide() { Open = false; if (inst) inst.Blocker(false); }
    // While the page is open, a full-screen UI layer catches the clicks, so the menus behind the page do not react to them.
    void Blocker(bool on)
    {
        // The blocker is built on the first Show only; later Show and Hide calls just switch the
        // same object on or off.
        if (on && !blocker)
        {
            blocker = new GameObject("VIP input blocker");
            DontDestroyOnLoad(blocker);
            Canvas c = blocker.AddComponent<Canvas>();
            // Sorting order 900 puts this canvas above screen-space overlay canvases with a lower
            // order, so their buttons never get the click.
            c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 900;
            blocker.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            UnityEngine.UI.Image img = new GameObject("Shade").AddComponent<UnityEngine.UI.Image>();
            img.transform.SetParent(blocker.transform, false);
            img.color = new Color(0, 0, 0, 0.01f);     // almost invisible, but still catches the clicks
            // Anchors from 0 to 1 with zero offsets stretch the shade over the whole canvas, so
            // every point on the screen is covered.
            RectTransform rt = img.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
        if (blocker) blocker.SetActive(on);
    }
    GameObject blocker;

    // The crown icon, decoded the first time it is needed.
    public static Texture2D Crown()
    {
        if (crown) return crown;
        TextAsset rs = Resources.Load<TextAsset>("DordaLin/Icons/crown");
        // LoadImage replaces the 2×2 placeholder with the decoded size; on failure crown goes back
        // to null, so the next call tries to load it again.
        if (rs) { crown = new Texture2D(2, 2, TextureFormat.RGBA32, true); if (!crown.LoadImage(rs.bytes)) crown = null; }
        return crown;
    }

    void OnGUI()
    {
        if (!Open) return;
        float h = Screen.height, w = Screen.width;
        if (sTitle == null)
        {
            // Only the colors and alignment are set here; the font sizes follow the screen below.
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.95f, 0.78f, 0.25f) } };
            sText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = true, normal = { textColor = Color.white } };
            sSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.78f) } };
            sGold = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.95f, 0.78f, 0.25f) } };
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle, wordWrap = true };
        }
        // Font sizes are set on every pass, so a window resize applies on the next frame; at a
        // height of 1080 the title is 54 and body text 32 (32.4 rounded).
        sTitle.fontSize = Mathf.RoundToInt(h * 0.05f); sText.fontSize = Mathf.RoundToInt(h * 0.03f);
        sSmall.fontSize = Mathf.RoundToInt(h * 0.024f); sGold.fontSize = Mathf.RoundToInt(h * 0.032f); sBtn.fontSize = Mathf.RoundToInt(h * 0.03f);
        GUI.depth = -80;
        GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
        // The page is 1.9 heights wide and centered: at 2560×1080 it is 2052 wide and starts at
        // 1280 − 1026 = 254.
        Rect page = new Rect(w * 0.5f - h * 0.95f, h * 0.06f, h * 1.9f, h * 0.88f);
        GUI.color = new Color(0.07f, 0.075f, 0.06f, 0.98f);
        GUI.DrawTexture(page, Texture2D.whiteTexture);
        GUI.color = new Color(0.95f, 0.78f, 0.25f);
        GUI.DrawTexture(new Rect(page.x, page.y, page.width, h * 0.006f), Texture2D.whiteTexture);
        GUI.color = Color.white;

        // x and y start inside a 0.05h side margin and a 0.03h top margin; half is the page width
        // minus both side margins, the width the two columns share.
        float x = page.x + h * 0.05f, y = page.y + h * 0.03f, half = page.width - h * 0.1f;
        Texture2D bull = Crown();
        if (bull) GUI.DrawTexture(new Rect(x, y, h * 0.08f, h * 0.08f), bull, ScaleMode.ScaleToFit);
        GUI.Label(new Rect(x + h * 0.1f, y, half, h * 0.08f), WELang.T("DORDALIN VIP  ·  ") + WEAccount.Price + "  ·  PERMANENT", sTitle);
        y += h * 0.1f;
        // Left side: the perks.
        float left = half * 0.55f;
        // Each perk takes a row 0.055h tall, so the five perks fill 0.275h below the title.
        string[] perks = Perks;
        foreach (string p in perks) { GUI.Label(new Rect(x, y, left, h * 0.055f), "★  " + p, sText); y += h * 0.055f; }

        // Right side: the Discord link and the VIP status.
        float rx = x + left + h * 0.03f, rw = half - left - h * 0.03f, ry = page.y + h * 0.13f;
        GUI.color = new Color(0.12f, 0.13f, 0.1f, 1); GUI.DrawTexture(new Rect(rx, ry, rw, h * 0.3f), Texture2D.whiteTexture); GUI.color = Color.white;
        string who = !WEAccount.Linked ? "Not connected to Discord yet"
            : "Connected: " + WEAccount.DiscordName + "\n" + (WEAccount.Vip ? "★ You are VIP — thank you!" : "Not VIP yet");
        GUI.Label(new Rect(rx + 14, ry + 10, rw - 28, h * 0.12f), who, WEAccount.Vip ? sGold : sText);
        if (!string.IsNullOrEmpty(WEAccount.LastError)) GUI.Label(new Rect(rx + 14, ry + h * 0.13f, rw - 28, h * 0.05f), WEAccount.LastError, sSmall);
        if (!WEAccount.Linked)
            WETap.Button(new Rect(rx + 14, ry + h * 0.19f, rw - 28, h * 0.09f), "CONNECT WITH DISCORD", sBtn, WEAccount.Connect);
        else if (WEAccount.HasCloudSave && PlayerPrefs.GetInt("we.cloud.ok", 0) == 0)
        {
            // The two buttons share the panel width minus three 14-pixel gaps; with rw = 500, bw =
            // 229 and the second button ends 14 pixels from the panel's right edge.
            float bw = (rw - 42f) * 0.5f;
            WETap.Button(new Rect(rx + 14, ry + h * 0.19f, bw, h * 0.09f), "LOAD MY SAVE", sBtn, WEAccount.LoadCloud);
            WETap.Button(new Rect(rx + 28 + bw, ry + h * 0.19f, bw, h * 0.09f), "MERGE BOTH", sBtn, WEAccount.MergeCloud);
        }
        else GUI.Label(new Rect(rx + 14, ry + h * 0.19f, rw - 28, h * 0.09f), WELang.T("✓ Progress saved on your Discord account"), sSmall);
        // The lower section starts at a fixed 0.47h from the page top, whatever the right panel
        // shows.
        y = page.y + h * 0.47f;
        GUI.Label(new Rect(x, y, half, h * 0.05f), WELang.T("HOW TO GET VIP"), sGold);
        y += h * 0.06f;
        GUI.Label(new Rect(x, y, half, h * 0.12f),
            WELang.T("1. Tap CONNECT WITH DISCORD above (VIP is kept on your Discord account).") + "\n" +
            WELang.T("2. Tap PAY and pay by card or Google Pay: VIP is given automatically.") + "\n" +
            WELang.T("3. Tap REFRESH: your Bravouanes and perks arrive in the game."), sSmall);
        y += h * 0.16f;
        // Three buttons with two 0.03h gaps share the column width, hence the 0.06h taken off
        // before dividing by three.
        float bw2 = (half - h * 0.06f) / 3f;
        WETap.Button(new Rect(x, y, bw2, h * 0.09f), WEAccount.PayLabel("PAY " + WEAccount.Price), sBtn, () => { WEAccount.OpenPay("vip", 10); });
        WETap.Button(new Rect(x + bw2 + h * 0.03f, y, bw2, h * 0.09f), "OPEN THE DISCORD", sBtn, () => Application.OpenURL(Invite));
        WETap.Button(new Rect(x + 2f * (bw2 + h * 0.03f), y, bw2, h * 0.09f), "REFRESH", sBtn, WEAccount.Refresh);
        // The close button ends 0.05h from the page's right edge and calls Hide, which also
        // switches off the click blocker.
        WETap.Button(new Rect(page.xMax - h * 0.25f, page.y + h * 0.025f, h * 0.2f, h * 0.075f), "CLOSE", sBtn, Hide);
    }

    /// <summary>
    /// The perk texts are shown as written here, without going through WELang.T like the other
    /// labels.
    /// </summary>
    static readonly string[] Perks = { "3000 Bravouanes right away (once)", "+50 % Bravouanes earned in every battle",
        "Gold ★ name in game, seen by everyone", "VIP role + private VIP channels on Discord (chat and leaks)",
        "Priority for alpha tests and community events" };
}
