/*
 * Shows a full-screen end-of-round banner drawn over other GUI. Show records the winning team, the
 * reason and the next round, and creates one persistent host object on first use; its OnGUI then
 * draws while Open holds. All state is static, so the banner survives scene loads. It closes
 * through Hide, when the network session ends, or when its deadline passes.
 */
using System.Collections; using UnityEngine; using DordaLin;
// Big end-of-round banner: who won, why, what's next and a countdown.
public class WEEndScreen : MonoBehaviour {
    private static WEEndScreen inst;
    private static float until, shownAt, countdownEnd;
    private GUIStyle sBig, sMid, sSmall;
    private Texture2D dark, band;
    /// <summary>
    /// Open needs both a recorded winner and a time before the close deadline, so setting winner to
    /// -1 closes the banner at once.
    /// </summary>
    public static bool Open { get { return winner >= 0 && Time.unscaledTime < until; } }
    private static int winner = -1;
    private static string reason = "", next = "";
    public static void Show(int win, string why, string nextRound, int seconds) {
        // Any team index is forced to 0 or 1, so the team-name lookup in OnGUI cannot go out of
        // range; null texts become empty.
        winner = Mathf.Clamp(win, 0, 1); reason = why ?? ""; next = nextRound ?? "";
        // The countdown lasts at least 5 seconds, so Show(1, ..., 2) still counts down from 5.
        shownAt = Time.unscaledTime; countdownEnd = Time.unscaledTime + Mathf.Max(5, seconds);
        // The banner stays up 40 seconds past the countdown, showing the loading text.
        until = countdownEnd + 40f;
        if (!inst) { var g = new GameObject("DordaLin end screen"); DontDestroyOnLoad(g); inst = g.AddComponent<WEEndScreen>(); }
    }
    public static void Hide() { winner = -1; }
    /// <summary>
    /// Leaving the network session closes the banner.
    /// </summary>
    void Update() { if (!WENet.Active) winner = -1; }
    void OnGUI() {
        if (!Open) return;
        GUI.depth = -1000;
        float sw = Screen.width, sh = Screen.height;
        if (sBig == null) {
            sBig = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sMid = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sSmall = new GUIStyle { alignment = TextAnchor.MiddleCenter };
            dark = new Texture2D(1, 1); dark.SetPixel(0, 0, new Color(0.03f, 0.035f, 0.03f, 0.88f)); dark.Apply();
        }
        // Font sizes follow the screen height: at 1080 pixels they are 119, 49 and 35.
        sBig.fontSize = Mathf.RoundToInt(sh * 0.11f);
        sMid.fontSize = Mathf.RoundToInt(sh * 0.045f);
        sSmall.fontSize = Mathf.RoundToInt(sh * 0.032f);
        Color col = winner == 0 ? new Color(0.35f, 0.62f, 1f) : new Color(1f, 0.32f, 0.28f);
        sBig.normal.textColor = col; sMid.normal.textColor = Color.white;
        sSmall.normal.textColor = new Color(0.85f, 0.88f, 0.82f);
        GUI.DrawTexture(new Rect(0, 0, sw, sh), dark);
        // The band texture is recoloured only when the winning team changes, which bandOf tracks.
        if (!band || bandOf != winner) {
            if (!band) band = new Texture2D(1, 1);
            band.SetPixel(0, 0, new Color(col.r, col.g, col.b, 0.9f)); band.Apply();
            bandOf = winner;
        }
        GUI.DrawTexture(new Rect(sw * 0.2f, sh * 0.27f, sw * 0.6f, sh * 0.006f), band);
        GUI.DrawTexture(new Rect(sw * 0.2f, sh * 0.62f, sw * 0.6f, sh * 0.006f), band);

        string who = WEFactions.TeamNames[winner].ToUpperInvariant();
        GUI.Label(new Rect(0, sh * 0.30f, sw, sh * 0.14f), who, sBig);
        GUI.Label(new Rect(0, sh * 0.44f, sw, sh * 0.07f), WELang.T("WINS THE BATTLE"), sMid);
        if (reason.Length > 0) GUI.Label(new Rect(0, sh * 0.52f, sw, sh * 0.06f), WELang.T(reason), sSmall);

        // Remaining seconds round up, so 3.2 s shows 4; at zero the text switches to the loading
        // line.
        int left = Mathf.Max(0, Mathf.CeilToInt(countdownEnd - Time.unscaledTime));
        GUI.Label(new Rect(0, sh * 0.66f, sw, sh * 0.06f), WELang.T("Next battle") + " : " + next, sMid);
        GUI.Label(new Rect(0, sh * 0.73f, sw, sh * 0.05f),
            left > 0 ? WELang.T("Starting in") + " " + left + " s" : WELang.T("Loading..."), sSmall);
    }
    private int bandOf = -1;
}
