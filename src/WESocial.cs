/*
 * Keeps the friends page and the online-friends column fed from one lazily created,
 * scene-persistent object whose Update polls the game site every 30 seconds while either view is
 * showing. Fetch sends this install's device id, stores the player id it gets back in PlayerPrefs,
 * and rebuilds the shared static State from the reply. OnGUI draws the full page while it is open,
 * and OnlineColumn is drawn by other GUI code. Join records the friend as party leader, closes the
 * page and hands his id to the relay.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using DordaLin;

// Friends: the player id the game site gives this install (the one the servers look up with the
// same "who" request), the friends it lists with who is online, and the party joined through a
// friend's bunker (the relay takes the leader's id).
public class WESocial : MonoBehaviour
{
    /// <summary>
    /// Fetch appends the escaped device id to this query.
    /// </summary>
    const string WhoUrl = "https://game-site.example/api/social/who?tag=";

    /// <summary>The party the player is in: its leader, whose bunker the relay joins.</summary>
    public class Party { public string leader_name = "", leader_pid = ""; }
    public class Friend { public string name = "", pid = ""; public bool online; }
    public class Social { public Party party; public readonly List<Friend> friends = new List<Friend>(); }

    /// <summary>
    /// Shared by both views; each successful fetch refills the friends list in place.
    /// </summary>
    public static Social State { get; private set; } = new Social();

    /// <summary>The player id, kept once the site has given it.</summary>
    public static string Pid { get { return PlayerPrefs.GetString("we.pid", ""); } }

    static WESocial inst;
    static bool open;
    /// <summary>
    /// Unscaled time of the next allowed request; setting it to 0 makes the next Update fetch at
    /// once.
    /// </summary>
    static float nextFetch;
    /// <summary>
    /// True while a request is in flight, so polls never overlap.
    /// </summary>
    static bool busy;
    /// <summary>
    /// Error or hint text shown in place of an empty list; a successful reply clears it.
    /// </summary>
    static string status = "";
    GameObject blocker;
    GUIStyle sTitle, sText, sSmall, sBtn;

    /// <summary>
    /// Static GUI callers such as OnlineColumn need this object to exist, since its Update is what
    /// polls.
    /// </summary>
    static WESocial Inst()
    {
        if (!inst)
        {
            var go = new GameObject("DordaLin Friends");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WESocial>();
        }
        return inst;
    }

    public static void Open()
    {
        Inst();
        open = true;
        // Forces an immediate fetch on opening.
        nextFetch = 0f;
        inst.Blocker(true);
        // A failing sound call must not stop the page from opening.
        try { WEUiSound.Open(); } catch { }
    }

    static void Close()
    {
        open = false;
        if (inst) inst.Blocker(false);
        try { WEUiSound.Back(); } catch { }
    }

    void Update()
    {
        // The list is asked again every 30 s while something shows it.
        if (busy || Time.unscaledTime < nextFetch || (!open && Time.unscaledTime - shownAt > 1f)) return;
        // The next time is set before sending, so a failed request also waits 30 s before
        // retrying.
        nextFetch = Time.unscaledTime + 30f;
        StartCoroutine(Fetch());
    }
    /// <summary>
    /// Starts in the past so nothing polls until Open or OnlineColumn runs; OnlineColumn restamps
    /// it on every draw, so polling stops about a second after the column stops being drawn.
    /// </summary>
    static float shownAt = -10f;

    static IEnumerator Fetch()
    {
        busy = true;
        using (UnityWebRequest r = UnityWebRequest.Get(WEConfig.Site(WhoUrl) + System.Uri.EscapeDataString(WEAccount.Device)))
        {
            r.timeout = 8;
            yield return r.SendWebRequest();
            // Cleared before the result is checked, so a failure cannot leave polling locked.
            busy = false;
            // On failure the earlier friends, party and player id stay as they were; only the
            // status changes.
            if (r.result != UnityWebRequest.Result.Success) { status = WELang.T("The friends service cannot be reached right now."); yield break; }
            string j = r.downloadHandler.text ?? "";
            status = "";
            // The player's own id comes first in the reply; the friends follow in their list.
            string pid = Field(j, "pid");
            // An empty or missing pid keeps the stored one.
            if (pid.Length > 0) { PlayerPrefs.SetString("we.pid", pid); PlayerPrefs.Save(); }
            string leader = Field(j, "leader_pid");
            // Without a leader_pid the previous party is kept, including one set by Join.
            State.party = leader.Length > 0 ? new Party { leader_name = Field(j, "leader_name"), leader_pid = leader } : State.party;
            State.friends.Clear();
            // A friend is read only when name, pid and online appear in exactly this order with
            // nothing between them; other layouts are silently skipped.
            foreach (Match m in Regex.Matches(j, "\\{\\s*\"name\"\\s*:\\s*\"([^\"]*)\"\\s*,\\s*\"pid\"\\s*:\\s*\"([^\"]*)\"\\s*,\\s*\"online\"\\s*:\\s*(true|false)"))
                State.friends.Add(new Friend { name = m.Groups[1].Value, pid = m.Groups[2].Value, online = m.Groups[3].Value == "true" });
        }
    }

    static string Field(string json, string key)
    {
        // Takes the first "key":"value" string pair in the text, or "" when none matches.
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>Walks into a friend's bunker: he leads the party, the relay joins his game.</summary>
    static void Join(Friend f)
    {
        string name = PlayerPrefs.GetString("we.name", "").Trim();
        // Joining needs a nickname; the reason is shown through status.
        if (name.Length == 0) { status = WELang.T("Choose your nickname on the PLAY ONLINE page first."); return; }
        // Set locally before the relay call so the page shows the party at once.
        State.party = new Party { leader_name = f.name, leader_pid = f.pid };
        Close();
        // VIP players get a star before their name; the relay receives the device id and the
        // leader's pid.
        WENet.JoinRelay((WEAccount.Vip ? "★" : "") + name, WEAccount.Device, f.pid);
    }

    static GUIStyle colText, colHead;

    /// <summary>The friends online, drawn in a GUILayout column (the online servers page).</summary>
    public static void OnlineColumn(float width)
    {
        Inst();
        shownAt = Time.unscaledTime;
        // Built on the first call, which happens inside a GUI pass where GUI.skin can be read.
        if (colText == null)
        {
            colText = new GUIStyle(GUI.skin.label) { fontSize = 22, wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.78f) } };
            colHead = new GUIStyle(colText) { fontSize = 26, fontStyle = WEUiSkin.BoldStyle, normal = { textColor = Color.white } };
        }
        GUIStyle st = colText;
        GUILayout.BeginVertical(GUILayout.Width(width));
        GUILayout.Label(WELang.T("FRIENDS ONLINE"), colHead);
        int n = 0;
        foreach (Friend f in State.friends)
        {
            if (!f.online) continue;
            n++;
            GUILayout.BeginHorizontal();
            GUILayout.Label("● " + f.name + "  #" + f.pid, st);
            GUILayout.FlexibleSpace();
            Friend cap = f;
            if (GUILayout.Button(WELang.T("JOIN"), GUI.skin.button, GUILayout.Width(160f), GUILayout.Height(48f))) Join(cap);
            GUILayout.EndHorizontal();
        }
        // n counts only the online friends drawn, so offline friends never suppress this message.
        if (n == 0) GUILayout.Label(status.Length > 0 ? status : WELang.T("No friend online right now."), st);
        GUILayout.EndVertical();
    }

    void Blocker(bool on) => WEUi.InputBlocker(ref blocker, "Friends input blocker", on);

    void OnGUI()
    {
        if (!open) return;
        float h = Screen.height, w = Screen.width;
        if (sTitle == null)
        {
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            sText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = true, normal = { textColor = Color.white } };
            sSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.78f) } };
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle };
        }
        // Sizes follow screen height each frame: at h = 1080 the title is 54, text 32, small 26
        // and buttons 30.
        sTitle.fontSize = Mathf.RoundToInt(h * 0.05f); sText.fontSize = Mathf.RoundToInt(h * 0.03f);
        sSmall.fontSize = Mathf.RoundToInt(h * 0.024f); sBtn.fontSize = Mathf.RoundToInt(h * 0.028f);
        // A lower depth draws over GUI with a higher depth.
        GUI.depth = -80;
        GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
        // A page 1.4h wide and centred: on 1920x1080 it is 1512 wide at x = 204, y = 86.4, height
        // 907.2.
        Rect page = new Rect(w * 0.5f - h * 0.7f, h * 0.08f, h * 1.4f, h * 0.84f);
        GUI.color = new Color(0.07f, 0.075f, 0.06f, 0.98f); GUI.DrawTexture(page, Texture2D.whiteTexture);
        GUI.color = WEUiSkin.Accent; GUI.DrawTexture(new Rect(page.x, page.y, page.width, h * 0.006f), Texture2D.whiteTexture);
        GUI.color = Color.white;

        float x = page.x + h * 0.05f, y = page.y + h * 0.03f, inner = page.width - h * 0.1f;
        GUI.Label(new Rect(x, y, inner, h * 0.08f), WELang.T("FRIENDS"), sTitle);
        y += h * 0.09f;
        GUI.Label(new Rect(x, y, inner, h * 0.05f), Pid.Length > 0 ? WELang.T("Your player ID:") + "  #" + Pid : WELang.T("Your player ID arrives once the game site answers."), sText);
        y += h * 0.05f;
        GUI.Label(new Rect(x, y, inner, h * 0.05f), WEAccount.Linked ? WELang.T("Discord account: ") + WEAccount.DiscordName
            : WELang.T("Link Discord (VIP page) to keep your ID and friends after a reinstall."), sSmall);
        y += h * 0.07f;
        if (State.party != null && State.party.leader_name.Length > 0)
        {
            GUI.Label(new Rect(x, y, inner, h * 0.05f), WELang.T("Party of") + " " + State.party.leader_name, sText);
            y += h * 0.06f;
        }
        if (State.friends.Count == 0)
            GUI.Label(new Rect(x, y, inner, h * 0.08f), status.Length > 0 ? status : busy ? WELang.T("checking...") : WELang.T("No friends yet: share your player ID."), sSmall);
        foreach (Friend f in State.friends)
        {
            // Rows stop once less than 0.2h remains above the bottom, leaving room for the
            // buttons; any further friends are not drawn.
            if (y > page.yMax - h * 0.2f) break;
            Rect row = new Rect(x, y, inner, h * 0.08f);
            GUI.color = new Color(0.12f, 0.13f, 0.1f, 1f); GUI.DrawTexture(row, Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(row.x + 16, row.y, inner * 0.6f, row.height), (f.online ? "● " : "○ ") + f.name + "  #" + f.pid, sText);
            // The lambda captures this row's friend.
            Friend cap = f;
            if (f.online) WETap.Button(new Rect(row.xMax - h * 0.25f, row.y + h * 0.01f, h * 0.23f, h * 0.06f), "JOIN", sBtn, () => Join(cap));
            y += h * 0.09f;
        }
        // Setting nextFetch to 0 makes the next Update fetch, unless a request is already running.
        WETap.Button(new Rect(page.x + h * 0.05f, page.yMax - h * 0.11f, h * 0.3f, h * 0.08f), "REFRESH", sBtn, () => nextFetch = 0f);
        WETap.Button(new Rect(page.xMax - h * 0.3f, page.yMax - h * 0.11f, h * 0.25f, h * 0.08f), "CLOSE", sBtn, Close);
    }
}
