/*
 * Draws the multiplayer menus as an immediate-mode GUI overlay and drives the networking layer
 * from them. Open creates one persistent instance and a full-screen blocker canvas. Update hides
 * the panel during a battle, reopens it in the lobby and refreshes server info every few seconds.
 * OnGUI scales everything to a 1080-high layout and picks a screen: while WENet.State is not
 * Offline the lobby is drawn, otherwise the Home, Online, Direct or Offline page held in `page`.
 * Choices go to the server as WENet.Request calls, and name, address, port and soldier loadout are
 * kept in PlayerPrefs between sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using DordaLin;

/// <summary>
/// DordaLin multiplayer menus drawn in the DordaLin palette: online servers, play with friends
/// (LAN / direct address) and offline battles against bots, plus the lobby (side, squad, soldier).
/// Works in solo too, full screen on phones.
/// </summary>
public class WEMultiplayer : MonoBehaviour
{
    /// <summary>
    /// Holds the same array reference as WEClasses.Jobs, so it always lists the same classes;
    /// ClassChips lays out one chip per entry.
    /// </summary>
    public static readonly string[] PlayerJobs = WEClasses.Jobs;          // shared roster, also used offline
    /// <summary>
    /// Scene names for the offline page. offMap indexes this array and is saved as an index under
    /// "we.off.map", so changing the order changes which map a saved index selects.
    /// </summary>
    static readonly string[] OfflineMaps = new[] { "Andriivka", "Marnivka", "Bakhmut", "Hostomel", "Serebryanka" };
    /// <summary>
    /// Tint for lobby names of other players who share your team and a positive squad number.
    /// </summary>
    public static readonly Color SquadMate = new Color(0.45f, 0.95f, 0.45f);

    /// <summary>
    /// Created lazily by Open. The static field lets later Open calls reuse the same object after
    /// scene loads.
    /// </summary>
    static WEMultiplayer inst;
    /// <summary>
    /// Gates all drawing in OnGUI. Update also sets and clears it as the player enters and leaves
    /// battles.
    /// </summary>
    bool open;

    /// <summary>
    /// Only used while WENet.State is Offline; in any other state OnGUI draws the lobby whatever
    /// the page is.
    /// </summary>
    enum Page { Home, Online, Direct, Offline }
    Page page = Page.Home;

    /// <summary>
    /// Loaded in Awake and written back by SavePrefs. The port stays as text so the field can hold
    /// partial input; the Port property parses it.
    /// </summary>
    string playerName, address, portText;
    /// <summary>
    /// scroll belongs to the lobby's scroll view and listScroll to the server list.
    /// </summary>
    Vector2 scroll, listScroll;
    /// <summary>
    /// Query results keyed by server port, filled asynchronously by Refresh callbacks. A port with
    /// no entry yet is shown as "checking...".
    /// </summary>
    readonly Dictionary<int, WENet.ServerInfo> servers = new Dictionary<int, WENet.ServerInfo>();
    /// <summary>
    /// Two cached flag textures, index 0 and 1 by team, filled on first use by Flag.
    /// </summary>
    static readonly Texture2D[] flagTex = new Texture2D[2];
    /// <summary>
    /// The overlay canvas built by ShowBlocker; it is kept and toggled, never rebuilt while it
    /// exists.
    /// </summary>
    GameObject blocker;
    /// <summary>
    /// Unscaled time at which Update next queries the servers; setting it to zero forces a query on
    /// the next frame.
    /// </summary>
    float nextRefresh;
    /// <summary>
    /// Number of server queries still waiting for their callback; Refresh starts no new round while
    /// it is above zero.
    /// </summary>
    int pending;

    // styles (DordaLin palette)
    GUIStyle sPanel, sTitle, sBig, sLabel, sSmall, sButton, sAccent, sField, sCard, sCardMine, sBad, sSwatch;
    /// <summary>
    /// 1x1 white texture used as the background of sTeam and sSwatch, so GUI.color and
    /// GUI.backgroundColor decide their visible colour.
    /// </summary>
    Texture2D white;
    /// <summary>
    /// Opaque dark backdrop for the friend-bunker screen. It is static and built once on first
    /// need.
    /// </summary>
    static Texture2D loadBack;
    /// <summary>
    /// Offline side: 0 for the Ukraine button, 1 for the Russia button.
    /// </summary>
    int offTeam;
    GUIStyle sEyebrow, sChip, sChipOn, sTeam, sCode;
    /// <summary>
    /// offMap -1 means the offline settings have not been read from PlayerPrefs yet; Offline loads
    /// all four on its first draw.
    /// </summary>
    int offMap = -1, offBots = 5;
    /// <summary>
    /// True for CAPTURE mode, false for FRONTLINE.
    /// </summary>
    bool offCapture = true;
    /// <summary>
    /// Built lazily in Online because they copy sTitle and sLabel, which exist only after Styles
    /// has run.
    /// </summary>
    GUIStyle sSrv, sSides;
    /// <summary>
    /// 0 shows the side picker of OnlineLobby and 1 its squad screen. Lobby resets it to 0 while
    /// there is no local player.
    /// </summary>
    int sideStage;
    /// <summary>
    /// Latch read by WarLobby. OnGUI clears it whenever the network state is Offline, and Lobby
    /// clears it while the local player is null.
    /// </summary>
    static bool warSeen;
    /// <summary>
    /// Unscaled time before which FriendBunker sends nothing more, giving at most one request per
    /// second.
    /// </summary>
    float bunkerAskAt;
    /// <summary>
    /// Whether the saved loadout has been sent this session. Update clears it on going offline so
    /// the next session sends it again.
    /// </summary>
    bool sentSaved;
    /// <summary>
    /// The game master code typed on the landing page, sent once a session has joined.
    /// </summary>
    string masterCode = "";
    /// <summary>
    /// Ensures the master code goes out once per session; cleared with sentSaved when offline.
    /// </summary>
    bool sentCode;
    /// <summary>
    /// Index into WESquads.TapeNames for the current side; it is reset to 0 when out of range for a
    /// side with fewer tapes.
    /// </summary>
    int newTape;
    /// <summary>
    /// Text of the squad-name field, emptied after CREATE sends its request.
    /// </summary>
    string newSquad = "";

    /// <summary>
    /// Shows the menu on the Home page, creating the persistent instance and blocker on first call.
    /// </summary>
    public static void Open()
    {
        // Unity's overloaded bool test also treats a destroyed instance as missing, so a fresh one
        // is built.
        if (!inst)
        {
            var go = new GameObject("DordaLin Multiplayer");
            // Survives scene loads, so the menu still exists after a battle scene loads and Update
            // can reopen it afterwards.
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WEMultiplayer>();
        }
        inst.open = true;
        inst.page = Page.Home;
        inst.ShowBlocker(true);
        // A failing sound call is swallowed so that opening the menu never fails because of it.
        try { DordaLin.WEUiSound.Open(); } catch { }
    }

    /// <summary>Offline entry point: host a local game directly from the main menu.
    /// Leaves any online session first.</summary>
    public static void OpenOffline()
    {
        // Only a guest session is left; a session this device hosts stays running.
        if (WENet.Active && !WENet.IsHost) WENet.Leave("");
        WEMultiplayer.Open();
        // Set after Open because Open always resets the page to Home.
        inst.page = Page.Offline;
    }

    /// <summary>Valid when the nickname has at least 3 letters and is not the game's generic default.</summary>
    public static bool ValidName(string n, out string why)
    {
        // The leading star is stripped because Join prefixes VIP names with it, so a VIP-prefixed
        // name checks like the plain one.
        n = (n ?? "").Trim().TrimStart('★').Trim();
        why = "";
        if (n.Length < 3) { why = "Choose a nickname (3 letters or more) before playing online"; return false; }
        var letters = new System.Text.StringBuilder();
        string nl = n.ToLowerInvariant();
        foreach (char ch in nl) if (char.IsLetter(ch)) letters.Append(ch);
        string bare = letters.ToString();                       // accents/emojis/figures/spaces don't count
        // The comparison uses only the letters, so variants such as "Player_2" or "GUEST 99" also
        // match the generic list.
        if (bare.Length < 2 || bare == "player" || bare == "pkayer" || bare == "joueur"
            || bare == "soldier" || bare == "user" || bare == "guest" || bare == "plyer" || bare == "playr")
        { why = "Choose your own nickname before playing online (not \"" + n + "\")"; return false; }
        return true;
    }

    /// <summary>
    /// Reads the saved nickname, address and port; the port defaults to 7777 when none is stored.
    /// </summary>
    void Awake()
    {
        playerName = PlayerPrefs.GetString("we.name", "");
        address = PlayerPrefs.GetString("we.address", "");
        portText = PlayerPrefs.GetInt("we.port", 7777).ToString();
    }

    /// <summary>
    /// Writes name, address and port and flushes PlayerPrefs to disk. It is called before any join,
    /// host or page change that depends on these values.
    /// </summary>
    void SavePrefs()
    {
        PlayerPrefs.SetString("we.name", playerName);            // online name = the on-screen nickname
        PlayerPrefs.SetString("we.address", address);
        int p;
        // Port text that is not a number is not saved, so the stored port keeps its previous
        // value.
        if (int.TryParse(portText, out p)) PlayerPrefs.SetInt("we.port", p);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Falls back to 7777 for empty, non-numeric or out-of-range text; for example "70000" or "0"
    /// both give 7777.
    /// </summary>
    int Port { get { int p; return int.TryParse(portText, out p) && p > 0 && p < 65536 ? p : 7777; } }

    // ------------------------------------------------------------------ input blocking

    static bool HasOnline { get { return !string.IsNullOrEmpty(WEConfig.Server); } }
    /// <summary>
    /// Builds the overlay canvas once and afterwards only activates or deactivates it.
    /// </summary>
    void ShowBlocker(bool on)
    {
        // A full-screen raycast target stops every tap/drag from reaching the game behind the panel.
        if (on && !blocker)
        {
            blocker = new GameObject("MP input blocker");
            DontDestroyOnLoad(blocker);
            var c = blocker.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order puts the shade above overlay canvases that use a lower order.
            c.sortingOrder = 900;
            blocker.AddComponent<GraphicRaycaster>();
            var glat = new GameObject("Shade");
            glat.transform.SetParent(blocker.transform, false);
            var img = glat.AddComponent<Image>();
            // Half-transparent black darkens the game behind the panel, and as an Image it is the
            // raycast target that catches taps.
            img.color = new Color(0f, 0f, 0f, 0.55f);
            var rtChat = img.rectTransform;
            rtChat.anchorMin = Vector2.zero; rtChat.anchorMax = Vector2.one;
            rtChat.offsetMin = rtChat.offsetMax = Vector2.zero;
        }
        // Turning off only deactivates the object, so the next ShowBlocker(true) reuses it.
        if (blocker) blocker.SetActive(on);
    }

    /// <summary>
    /// Closing also saves the current name, address and port.
    /// </summary>
    void Close() { open = false; ShowBlocker(false); SavePrefs(); }

    /// <summary>
    /// Runs every frame, even while closed, to follow WENet state changes.
    /// </summary>
    void Update()
    {
        // Going offline re-arms both one-shot sends for the next session.
        if (WENet.State == WEState.Offline) sentSaved = sentCode = false;
        // Joined a server: it hears the game master code (request 47); only a dedicated server started with one takes it.
        if (!sentCode && masterCode.Length > 0 && !WENet.IsHost && WENet.Me != null) { sentCode = true; string code = masterCode; WENet.Request(47, w => w.Write(code)); }
        // In battle the panel and blocker are hidden so input reaches the game.
        if (WENet.InBattle && open) { open = false; ShowBlocker(false); }
        // Back to the home lobby after the match: the whole UI returns.
        if (!WENet.InBattle && !open && WENet.State == WEState.Lobby) { open = true; ShowBlocker(true); }
        // Automatic refresh happens only while the Online page is shown and no session is active,
        // at most once every five seconds.
        if (open && page == Page.Online && WENet.State == WEState.Offline && Time.unscaledTime > nextRefresh) Refresh();
    }

    /// <summary>
    /// Starts one asynchronous query per configured port.
    /// </summary>
    void Refresh()
    {
        // The next time is set before the early return, so a skipped round still waits five
        // seconds before the next try.
        nextRefresh = Time.unscaledTime + 5f;
        if (!HasOnline || pending > 0) return;
        foreach (int prt in WEConfig.ServerPorts)
        {
            pending++;
            // Each callback keeps its own port value, so each result is stored under the port it
            // came from.
            int captured = prt;
            WENet.Query(WEConfig.Server, captured, (WENet.ServerInfo info) =>
            {
                // A newer result replaces the old one for the same port; pending counts the answer
                // back in.
                servers[captured] = info;
                pending--;
            });
        }
    }

    // ------------------------------------------------------------------ drawing

    static Texture2D Tex(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave; return t; }

    /// <summary>
    /// Builds every style once; the sPanel null check makes later calls return at once.
    /// </summary>
    void Styles()
    {
        if (sPanel != null) return;
        Font bold = null;
        // If the skin font cannot be read, bold stays null and the styles use the default font.
        try { bold = WEUiSkin.FontBold; } catch { }           // DordaLin menu font
        white = Tex(Color.white);
        sPanel = new GUIStyle { normal = { background = Tex(WEUiSkin.Bg) }, padding = new RectOffset(32, 32, 24, 22) };
        sTitle = new GUIStyle { font = bold, fontSize = 40, fontStyle = WEUiSkin.BoldStyle, normal = { textColor = Color.white }, fixedHeight = 56f, alignment = TextAnchor.MiddleLeft, margin = new RectOffset(0, 0, 4, 8) };
        sBig = new GUIStyle { font = bold, fontSize = 60, fontStyle = WEUiSkin.BoldStyle, normal = { textColor = Color.white }, fixedHeight = 80f, alignment = TextAnchor.MiddleLeft, margin = new RectOffset(0, 0, 4, 4) };
        sLabel = new GUIStyle { font = bold, fontSize = 24, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) }, alignment = TextAnchor.MiddleLeft, fixedHeight = 40f, margin = new RectOffset(0, 0, 6, 4), clipping = TextClipping.Clip };
        sSmall = new GUIStyle { font = bold, fontSize = 19, normal = { textColor = new Color(0.65f, 0.67f, 0.7f) }, alignment = TextAnchor.UpperLeft, wordWrap = true, margin = new RectOffset(0, 0, 4, 8), padding = new RectOffset(0, 0, 2, 6) };
        sBad = new GUIStyle(sSmall) { normal = { textColor = new Color(1f, 0.6f, 0.45f) } };
        sButton = new GUIStyle { font = bold, fontSize = 24, fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleCenter, normal = { background = Tex(new Color(0.16f,0.185f,0.14f)), textColor = Color.white }, active = { background = Tex(new Color(0.26f,0.3f,0.2f)), textColor = Color.white }, hover = { background = Tex(new Color(0.2f,0.23f,0.16f)), textColor = Color.white }, margin = new RectOffset(4, 4, 4, 4) };
        sAccent = new GUIStyle(sButton) { normal = { background = Tex(WEUi.Accent), textColor = new Color(0.08f,0.08f,0.08f) }, active = { background = Tex(WEUi.Accent*0.8f), textColor = Color.black }, hover = { background = Tex(WEUi.Accent), textColor = Color.black } };
        sField = new GUIStyle { font = bold, fontSize = 26, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(14, 14, 6, 6), normal = { background = Tex(new Color(0.11f,0.13f,0.1f)), textColor = Color.white }, focused = { background = Tex(new Color(0.18f,0.19f,0.22f)), textColor = Color.white } };
        sCard = new GUIStyle { normal = { background = Tex(WEUiSkin.Panel) }, padding = new RectOffset(14, 14, 10, 10), margin = new RectOffset(0, 0, 4, 4) };
        sCardMine = new GUIStyle(sCard) { normal = { background = Tex(new Color(0.16f, 0.21f, 0.10f)) } };
        sEyebrow = new GUIStyle { font = bold, fontSize = 17, normal = { textColor = WEUiSkin.Accent }, alignment = TextAnchor.MiddleLeft, fixedHeight = 26f, margin = new RectOffset(0, 0, 8, 2) };
        sChip = new GUIStyle(sButton) { fontSize = 22, normal = { background = Tex(WEUiSkin.Panel), textColor = WEUiSkin.Text }, hover = { background = Tex(WEUiSkin.PanelHover), textColor = Color.white } };
        sChipOn = new GUIStyle(sChip) { normal = { background = Tex(WEUiSkin.Accent), textColor = new Color(0.06f,0.07f,0.05f) }, hover = { background = Tex(WEUiSkin.Accent), textColor = Color.black } };
        sTeam = new GUIStyle { normal = { background = white }, padding = new RectOffset(18, 18, 12, 12), margin = new RectOffset(0, 0, 0, 0) };
        sCode = new GUIStyle { font = bold, fontSize = 34, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        sSwatch = new GUIStyle { normal = { background = white }, margin = new RectOffset(0, 10, 12, 0) };
    }

    /// <summary>
    /// Draws whichever screen applies, inside one panel area, only while open.
    /// </summary>
    void OnGUI()
    {
        if (!open) return;
        Styles();
        GUI.depth = -100;
        // UI laid out at 1080p height, scaled to the device: same proportions on every screen.
        float k = Screen.height / 1080f;
        float vw = Screen.width / k;
        float uiH = 1080f;
        Matrix4x4 prev = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
        // The panel is at most 1760 units wide and centred. At vw 1920 it starts at x 80; at vw
        // 1600 the width limit gives 1560 starting at 20.
        var area = new Rect(Mathf.Max(20f, (vw - 1760f) / 2f), 30f, Mathf.Min(1760f, vw - 40f), uiH - 60f);
        // The friend bunker gets a full-screen opaque backdrop behind the panel.
        if (WENet.InFriendBunker) { if (!loadBack) { loadBack = new Texture2D(1,1); loadBack.SetPixel(0,0,new Color(0.03f,0.035f,0.03f,1f)); loadBack.Apply(); loadBack.hideFlags = HideFlags.HideAndDontSave; } GUI.DrawTexture(new Rect(0, 0, vw, uiH), loadBack); }
        GUILayout.BeginArea(area, sPanel);
        if (WENet.State == WEState.Offline) warSeen = false;
        // The network state, not the page, selects the lobby, so a join or host started from any
        // page switches to it.
        if (WENet.State != WEState.Offline) Lobby(area.width - 56f);
        else if (page == Page.Online) Online();
        else if (page == Page.Direct) Direct();
        else if (page == Page.Offline) Offline();
        else Home();
        GUILayout.EndArea();
        // Restores the matrix so other OnGUI code is not scaled by this one.
        GUI.matrix = prev;
    }

    /// <summary>
    /// The flexible space pushes the status and back button to the bottom of the page; the status
    /// line appears only when non-empty.
    /// </summary>
    void Footer(string back, Action onBack)
    {
        GUILayout.FlexibleSpace();
        if (!string.IsNullOrEmpty(WENet.Status)) GUILayout.Label(WENet.Status, sBad);
        GUILayout.Space(6f);
        if (GUILayout.Button(back, sButton, GUILayout.Height(64f), GUILayout.Width(260f))) onBack();
    }

    /// <summary>
    /// The nickname field holds at most 18 characters; the warning under it is checked again each
    /// frame.
    /// </summary>
    void NameField()
    {
        GUILayout.Label(WELang.T("Your nickname (required to play online)"), sLabel);
        playerName = GUILayout.TextField(playerName ?? "", 18, sField, GUILayout.Height(62f), GUILayout.MaxWidth(700f));
        string bad;
        if (!ValidName(playerName, out bad)) GUILayout.Label(bad, sBad);
    }

    /// <summary>
    /// Landing page: nickname, player ID and, when a server is configured, the code field and the
    /// online button.
    /// </summary>
    void Home()
    {
        GUILayout.Label(WELang.T("MULTIPLAYER"), sTitle);
        GUILayout.Label(WELang.T("Ukraine against Russia: join a game, pick your side and your squad, and fight alongside the others."), sSmall);
        GUILayout.Space(16f);
        NameField();
        if (!string.IsNullOrEmpty(WESocial.Pid)) GUILayout.Label("Your player ID:  #" + WESocial.Pid + (WEAccount.Linked ? "   (Discord account: always the same)" : "   (link Discord to keep it after a reinstall)"), sSmall);
        GUILayout.Space(24f);
        if (HasOnline)
        {
            GUILayout.Label(WELang.T("Game master code (optional)"), sLabel);
            // Masked field, at most 32 characters; Update sends it after joining as a guest.
            masterCode = GUILayout.PasswordField(masterCode ?? "", '*', 32, sField, GUILayout.Height(62f), GUILayout.MaxWidth(700f));
            GUILayout.Space(16f);
            string bad; bool okn = ValidName(playerName, out bad);
            // The online button is greyed out until ValidName accepts the nickname.
            GUI.enabled = okn;
            if (GUILayout.Button(okn ? "PLAY ONLINE" : "PLAY ONLINE  (choose a nickname first)", sAccent, GUILayout.Height(96f), GUILayout.MaxWidth(900f)))
            {
                // Clearing the list and zeroing nextRefresh makes every card show "checking..."
                // and lets Update query on the next frame.
                SavePrefs(); page = Page.Online; servers.Clear(); nextRefresh = 0f; WENet.Status = "";
            }
            GUI.enabled = true;
            GUILayout.Label(WELang.T("Ukraine vs Russia: the persistent war on the DordaLin server."), sSmall);
            GUILayout.Space(16f);
        }
        Footer("BACK", Close);
    }

    /// <summary>Highest offline bot count per side; lower while potato mode is on.</summary>
    static int OffBotMax
    {
        get
        {
            bool potato = false;
            // A failing read counts as potato mode off.
            try { potato = WEPotato.On; } catch { }
            return potato ? 5 : 30;
        }
    }

    /// <summary>
    /// Offline setup page: map, season, mode, side and bot count, then start or go to the friends
    /// page.
    /// </summary>
    void Offline()
    {
        if (offMap < 0)
        {
            // Each saved value is clamped to the current range. For example, a saved 20 bots with
            // potato mode on becomes 5.
            offMap = Mathf.Clamp(PlayerPrefs.GetInt("we.off.map", 0), 0, OfflineMaps.Length - 1);
            offTeam = Mathf.Clamp(PlayerPrefs.GetInt("we.off.team", 0), 0, 1);
            offBots = Mathf.Clamp(PlayerPrefs.GetInt("we.off.bots", 5), 1, OffBotMax);
            offCapture = PlayerPrefs.GetInt("we.off.capture", 1) == 1;
        }
        GUILayout.Label(WELang.T("OFFLINE"), sTitle);
        GUILayout.Label(WELang.T("The same war as online, on your phone, against bots. No internet needed. No Bravouanes or quests offline."), sSmall);
        GUILayout.Space(14f);
        GUILayout.Label(WELang.T("MAP"), sLabel);
        GUILayout.BeginHorizontal(GUILayout.MaxWidth(1100f));
        for (int i = 0; i < OfflineMaps.Length; i++)
            if (GUILayout.Button((i == offMap ? "✓ " : "") + OfflineMaps[i].ToUpperInvariant(), i == offMap ? sAccent : sButton, GUILayout.Height(70f))) offMap = i;
        GUILayout.EndHorizontal();
        // Winter variant of the map: only shown for maps that WEWinter offers in winter.
        if (WEWinter.HasWinter(OfflineMaps[offMap]))
        {
            string mapScene = OfflineMaps[offMap];
            // The season is read back from WEWinter each frame, so a button that writes the map's
            // preference key is reflected on the next draw.
            bool winter = WEWinter.OfflineChoice(mapScene);
            GUILayout.Space(8f);
            GUILayout.Label(WELang.T("SEASON"), sLabel);
            GUILayout.BeginHorizontal(GUILayout.MaxWidth(1100f));
            if (GUILayout.Button((winter ? "✓ " : "") + WELang.T("WINTER"), winter ? sAccent : sButton, GUILayout.Height(70f)))
            { PlayerPrefs.SetInt(WEWinter.PrefKey(mapScene), 1); PlayerPrefs.Save(); }
            if (GUILayout.Button((!winter ? "✓ " : "") + WELang.T("NORMAL"), !winter ? sAccent : sButton, GUILayout.Height(70f)))
            { PlayerPrefs.SetInt(WEWinter.PrefKey(mapScene), 0); PlayerPrefs.Save(); }
            GUILayout.EndHorizontal();
        }
        GUILayout.Space(8f);
        GUILayout.Label(WELang.T("MODE"), sLabel);
        GUILayout.BeginHorizontal(GUILayout.MaxWidth(1100f));
        if (GUILayout.Button((offCapture ? "✓ " : "") + WELang.T("CAPTURE"), offCapture ? sAccent : sButton, GUILayout.Height(70f))) offCapture = true;
        if (GUILayout.Button((!offCapture ? "✓ " : "") + WELang.T("FRONTLINE"), !offCapture ? sAccent : sButton, GUILayout.Height(70f))) offCapture = false;
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        GUILayout.Label(WELang.T("YOUR SIDE"), sLabel);
        GUILayout.BeginHorizontal(GUILayout.MaxWidth(1100f));
        if (GUILayout.Button((offTeam == 0 ? "✓ " : "") + WELang.T("UKRAINE"), offTeam == 0 ? sAccent : sButton, GUILayout.Height(70f))) offTeam = 0;
        if (GUILayout.Button((offTeam == 1 ? "✓ " : "") + WELang.T("RUSSIA"), offTeam == 1 ? sAccent : sButton, GUILayout.Height(70f))) offTeam = 1;
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        // Bot count per side with +/-, and a "+5" shortcut when the cap is above 5.
        GUILayout.BeginHorizontal(GUILayout.MaxWidth(1100f));
        GUILayout.Label(WELang.T("BOTS PER SIDE") + " : " + offBots, sLabel, GUILayout.Width(360f));
        if (GUILayout.Button("−", sButton, GUILayout.Width(90f), GUILayout.Height(60f))) offBots = Mathf.Max(1, offBots - 1);
        if (GUILayout.Button("+", sButton, GUILayout.Width(90f), GUILayout.Height(60f))) offBots = Mathf.Min(OffBotMax, offBots + 1);
        if (OffBotMax > 5 && GUILayout.Button("+5", sButton, GUILayout.Width(90f), GUILayout.Height(60f))) offBots = Mathf.Min(OffBotMax, offBots + 5);
        // Clamped again every frame, so switching potato mode on also lowers an already chosen
        // count.
        offBots = Mathf.Clamp(offBots, 1, OffBotMax);
        GUILayout.EndHorizontal();
        // Beyond the phone's soldier cap the others arrive as reinforcements instead.
        int cap = WENet.ServerSoldierCap;
        // Both sides' bots plus one are compared with ServerSoldierCap; for example 10 bots per
        // side gives 21, which shows the reinforcement note when the cap is below 21.
        if (offBots * 2 + 1 > cap) GUILayout.Label(WELang.T("Your phone keeps") + " " + cap + " " + WELang.T("soldiers alive at once: the others arrive as reinforcements (smooth game)."), sSmall);
        else if (offBots > 12) GUILayout.Label(WELang.T("Many bots: needs a strong phone."), sSmall);
        GUILayout.Space(16f);
        if (GUILayout.Button(WELang.T("START THE BATTLE"), sAccent, GUILayout.Height(96f), GUILayout.MaxWidth(1100f)))
        {
            SavePrefs();
            // The four offline choices are stored only when a battle is started, not on each tap.
            PlayerPrefs.SetInt("we.off.map", offMap); PlayerPrefs.SetInt("we.off.team", offTeam); PlayerPrefs.SetInt("we.off.bots", offBots); PlayerPrefs.SetInt("we.off.capture", offCapture ? 1 : 0); PlayerPrefs.Save();
            // The player takes one bot slot on the chosen side.
            string nm = string.IsNullOrEmpty((playerName ?? "").Trim()) ? "Soldier" : playerName.Trim();
            // Example: 5 bots with side 0 gives ua = 4 and ru = 5, because the player fills one
            // place on their own side. With 1 bot, Max(0, …) leaves the player's side with no
            // bots.
            int ua = offTeam == 0 ? offBots - 1 : offBots;
            int ru = offTeam == 1 ? offBots - 1 : offBots;
            // When HostOffline reports failure, a status message is shown under the button and the
            // page stays.
            if (!WENet.HostOffline(nm, OfflineMaps[offMap], offCapture, offTeam, Mathf.Max(0, ua), Mathf.Max(0, ru)))
                WENet.Status = "Could not start the game on this phone. Try again.";
        }
        if (!string.IsNullOrEmpty(WENet.Status)) GUILayout.Label(WENet.Status, sBad);
        GUILayout.Space(12f);
        if (GUILayout.Button(WELang.T("PLAY WITH FRIENDS  (LAN · same Wi-Fi)"), sButton, GUILayout.Height(80f), GUILayout.MaxWidth(1100f)))
        {
            SavePrefs();
            page = Page.Direct;
            WENet.Status = "";
            // A port left at the online default or empty is switched to 7827; a port the player
            // typed is kept.
            if (string.IsNullOrEmpty(portText) || portText == "7777") portText = "7827";   // direct game uses the 7827 lobby
        }
        Footer("BACK", Close);
    }

    /// <summary>Host the battle currently configured on the OFFLINE page for friends on the same Wi-Fi.</summary>
    void HostLan()
    {
        SavePrefs();
        string nm = string.IsNullOrEmpty((playerName ?? "").Trim()) ? "Soldier" : playerName.Trim();
        int ua = offTeam == 0 ? offBots - 1 : offBots;
        int ru = offTeam == 1 ? offBots - 1 : offBots;
        // The clamp turns an unloaded offMap of -1 into index 0 rather than an invalid index.
        if (!WENet.HostOffline(nm, OfflineMaps[Mathf.Clamp(offMap, 0, OfflineMaps.Length - 1)], offCapture, offTeam, Mathf.Max(0, ua), Mathf.Max(0, ru)))
            WENet.Status = "Could not start the game on this phone. Try again.";
    }

    /// <summary>Online server list: one card per server port, with its state and a join button.</summary>
    void Online()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(WELang.T("SERVERS"), sTitle);
        GUILayout.FlexibleSpace();
        // REFRESH starts a round at once, unless queries from the last round are still pending.
        if (GUILayout.Button(WELang.T("REFRESH"), sButton, GUILayout.Width(200f), GUILayout.Height(56f))) { nextRefresh = 0f; Refresh(); }
        GUILayout.EndHorizontal();
        GUILayout.Label(WELang.T("The war never stops: join it, pick your side and your soldier, and deploy."), sSmall);
        GUILayout.Space(10f);
        if (sSrv == null) sSrv = new GUIStyle(sTitle) { fontSize = 30, fixedHeight = 42f, clipping = TextClipping.Clip, margin = new RectOffset(0, 0, 2, 2) };
        if (sSides == null) sSides = new GUIStyle(sLabel) { fontSize = 22, fontStyle = WEUiSkin.BoldStyle, fixedHeight = 32f, margin = new RectOffset(0, 0, 0, 2) };
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.ExpandHeight(true));
        // Position in ServerPorts, used in the fallback title "DORDALIN #n".
        int no = 1;
        foreach (int prt in WEConfig.ServerPorts)
        {
            WENet.ServerInfo info;
            // For a port that has not answered yet, info stays null.
            servers.TryGetValue(prt, out info);
            GUILayout.BeginHorizontal(sCard, GUILayout.Height(124f));
            GUILayout.BeginVertical();
            var c = GUI.color;
            string title;
            // A name from WEAccount.ServerNames wins; a missing or empty name falls back to the
            // numbered title.
            if (!WEAccount.ServerNames.TryGetValue(prt, out title) || string.IsNullOrEmpty(title)) title = "DORDALIN #" + no;
            GUILayout.Label(title, sSrv);
            GUILayout.BeginHorizontal();
            GUI.color = WEFactions.TeamColors[0];
            GUILayout.Label(WELang.T("UKRAINE"), sSides, GUILayout.ExpandWidth(false));
            GUI.color = c;
            GUILayout.Label(WELang.T("  vs  "), sSides, GUILayout.ExpandWidth(false));
            // Online servers report their own mode. Before an answer, port 7779 shows CAPTURE and
            // every other port FRONTLINE.
            string mode = info != null && info.Online ? (info.OneLife ? "ONE LIFE" : info.Capture ? "CAPTURE" : "FRONTLINE") : (prt == 7779 ? "CAPTURE" : "FRONTLINE");
            GUI.color = WEFactions.TeamColors[1];
            GUILayout.Label(WELang.T("RUSSIA"), sSides, GUILayout.ExpandWidth(false));
            // The mode is added only when the title does not already contain it, ignoring case; a
            // title such as "Capture East" skips " · CAPTURE".
            if (title.IndexOf(mode, StringComparison.OrdinalIgnoreCase) < 0)
            {
                GUI.color = c;
                GUILayout.Label("  ·  " + mode, sSides, GUILayout.ExpandWidth(false));
            }
            GUI.color = c;
            GUILayout.EndHorizontal();
            if (info == null) GUILayout.Label(WELang.T("checking..."), sSmall);
            else if (!info.Online) GUILayout.Label(WELang.T("offline"), sBad);
            else if (!info.Compatible) GUILayout.Label(WELang.T("old version: download the latest version on Discord"), sBad);
            else GUILayout.Label(info.Players + (info.Players == 1 ? " player" : " players") + " connected  ·  " + (info.InBattle ? "war in progress" : "starting") + "  ·  " + MapName(info.Map) + "  ·  " + WELang.T(info.OneLife ? "one life only, no objective, 100 tickets" : info.Capture ? "take and hold 5 points" : "push the front line, 100 tickets"), sSmall);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // A server counts as full when Players is not below Max. Null info counts as not full,
            // but the button is disabled anyway.
            bool full = info != null && !(info.Players < info.Max);
            // Join needs an online, compatible server; a full one still accepts VIP accounts,
            // whose button then shows a star.
            GUI.enabled = info != null && info.Online && info.Compatible && (!full || WEAccount.Vip);
            GUILayout.Space(12f);
            if (GUILayout.Button(full && WEAccount.Vip ? "★ " + WELang.T("JOIN") : WELang.T("JOIN"), sAccent, GUILayout.Width(220f), GUILayout.Height(84f)))
            {
                SavePrefs();
                string bad;
                // An invalid nickname sends the player back to Home, where the reason is shown in
                // the status line.
                if (!ValidName(playerName, out bad)) { WENet.Status = bad; page = Page.Home; }
                else WENet.Join((WEAccount.Vip ? "★" : "") + playerName.Trim(), WEConfig.Server, prt);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            no++;
        }
        GUILayout.Space(18f);
        WESocial.OnlineColumn(Mathf.Min(900f, Screen.width * 0.6f));
        GUILayout.EndScrollView();
        Footer("BACK", () => { page = Page.Home; WENet.Status = ""; });
    }

    /// <summary>Play with friends: join a host by address, or host the OFFLINE page's battle.</summary>
    void Direct()
    {
        // Join by typed address and port on the left; host on the right with the offline page's
        // settings.
        GUILayout.Label(WELang.T("PLAY WITH FRIENDS"), sTitle);
        GUILayout.Label(WELang.T("One phone hosts the battle, the others join with its address. Works on the same Wi-Fi."), sSmall);
        // The shown port is always 7827, whatever the port field holds.
        GUILayout.Label(WELang.T("Your address on this Wi-Fi") + " :  " + WENet.LocalIP() + "   ·   " + WELang.T("port") + " " + 7827, sLabel);
        GUILayout.Space(14f);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(760f));
        GUILayout.Label(WELang.T("JOIN"), sLabel);
        GUILayout.Label(WELang.T("Host address"), sSmall);
        address = GUILayout.TextField(address ?? "", 64, sField, GUILayout.Height(62f));
        GUILayout.Label(WELang.T("Port"), sSmall);
        // At most 5 characters. An invalid value still joins, through Port's fallback to 7777.
        portText = GUILayout.TextField(portText ?? "", 5, sField, GUILayout.Height(62f), GUILayout.Width(200f));
        GUILayout.Space(10f);
        if (GUILayout.Button(WELang.T("JOIN"), sAccent, GUILayout.Height(74f)))
        {
            SavePrefs();
            // An empty address is refused with a status message and no join starts.
            if (string.IsNullOrEmpty(address.Trim())) WENet.Status = "Enter the host's address first";
            else WENet.Join((WEAccount.Vip ? "★" : "") + playerName, address.Trim(), Port);
        }
        GUILayout.EndVertical();
        GUILayout.Space(60f);
        GUILayout.BeginVertical(GUILayout.Width(640f));
        GUILayout.Label(WELang.T("HOST"), sLabel);
        GUILayout.Label(WELang.T("Your phone runs the battle with the map, mode, side and bots chosen on the OFFLINE page. Give your address to your friends."), sSmall);
        GUILayout.Space(10f);
        if (GUILayout.Button(WELang.T("HOST"), sAccent, GUILayout.Height(74f))) HostLan();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        Footer("BACK", () => { page = Page.Offline; WENet.Status = ""; });
    }

    /// <summary>Display name of a map scene (the scene name itself when unknown).</summary>
    static string MapName(string scene)
    {
        int mi = System.Array.FindIndex(WEScenes.Maps, m => m.Item2 == scene);
        return mi >= 0 ? WEScenes.Maps[mi].Item1 : scene;
    }
    /// <summary>Upper-cases a label and puts a space between its letters.</summary>
    static string Spaced(string t) { var sb = new System.Text.StringBuilder(); string u = t.ToUpperInvariant(); foreach (char ch in u) { if (sb.Length > 0) sb.Append(' '); sb.Append(ch); } return sb.ToString(); }

    /// <summary>Waiting-room side picker: who plays for whom, as big coloured tiles.</summary>
    void SideCard(WEPlayer me, int t, float w)
    {
        bool mine = me.Team == t;
        Color sc = t == 0 ? WEUiSkin.UA : WEUiSkin.RU;
        var prev = GUI.backgroundColor;
        // The current side is tinted with 42% of the side colour; the other side gets a fixed dark
        // green-grey.
        GUI.backgroundColor = mine ? new Color(sc.r * 0.42f, sc.g * 0.42f, sc.b * 0.42f, 1f) : new Color(0.09f, 0.106f, 0.078f, 1f);
        GUILayout.BeginVertical(sTeam, GUILayout.Width(w), GUILayout.Height(128f));
        GUI.backgroundColor = prev;
        GUILayout.BeginHorizontal();
        var flag = GUILayoutUtility.GetRect(78f, 78f, GUILayout.Width(78f), GUILayout.Height(78f));
        // Flag stripes are painted only during Repaint; in layout events the reserved rect is only
        // sized.
        if (Event.current.type == EventType.Repaint)
        {
            var oldC = GUI.color;
            if (t == 0)
            {   // blue over yellow
                GUI.color = new Color(0.00f, 0.36f, 0.73f); GUI.DrawTexture(new Rect(flag.x, flag.y, flag.width, flag.height * 0.5f), white);
                GUI.color = new Color(1f, 0.84f, 0f);       GUI.DrawTexture(new Rect(flag.x, flag.y + flag.height * 0.5f, flag.width, flag.height * 0.5f), white);
            }
            else
            {   // white / blue / red tricolour
                float th = flag.height / 3f;
                GUI.color = Color.white;                    GUI.DrawTexture(new Rect(flag.x, flag.y, flag.width, th), white);
                GUI.color = new Color(0.00f, 0.22f, 0.65f);  GUI.DrawTexture(new Rect(flag.x, flag.y + th, flag.width, th), white);
                GUI.color = new Color(0.84f, 0.17f, 0.12f);  GUI.DrawTexture(new Rect(flag.x, flag.y + 2f * th, flag.width, th), white);
            }
            // A translucent copy shifted by 2 units gives the code letters a drop shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.5f); GUI.Label(new Rect(flag.x + 2f, flag.y + 2f, flag.width, flag.height), t == 0 ? "UA" : "RU", sCode);
            GUI.color = Color.white; GUI.Label(flag, t == 0 ? "UA" : "RU", sCode);
            GUI.color = oldC;
        }
        GUILayout.Space(16f);
        GUILayout.BeginVertical();
        var c = GUI.color;
        GUI.color = mine ? Color.white : sc;
        GUILayout.Label(WEFactions.TeamNames[t], sTitle);
        GUI.color = c;
        int n = WENet.Players.Count(p => p.Team == t);
        GUILayout.Label(n + (n == 1 ? " player" : " players") + (mine ? "   ·   YOUR SIDE" : "   ·   tap to join"), sSmall);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        // After EndVertical, GetLastRect is the whole tile, so an invisible button over it makes
        // any tap count.
        if (GUI.Button(GUILayoutUtility.GetLastRect(), GUIContent.none, GUIStyle.none))
        {
            int team = t;
            // The side change sends the team byte and 0 as the squad byte; tapping your own side
            // sends nothing.
            if (!mine) WENet.Request(2, w2 => { w2.Write((byte)team); w2.Write((byte)0); });
            // A guest on a non-persistent server with a battle running also sends request 9, the
            // same request the DEPLOY button sends, so the tap goes straight into the battle.
            if (!WENet.IsHost && WENet.ServerInBattle && !WEWar.Persistent) WENet.Request(9, null);
        }
    }

    /// <summary>Squad picker as two-column cards with the squad colour and tape.</summary>
    void SquadGrid(WEPlayer me, float w)
    {
        int t = Mathf.Clamp(me.Team, 0, 1);
        var squads = WEFactions.Squads[t];
        // Two columns with a 16-unit gap; 16 units also separate the left card from the right.
        float colW = (w - 16f) / 2f;
        for (int s = 0; s < squads.Length; s += 2)
        {
            GUILayout.BeginHorizontal();
            for (int k = s; k < Mathf.Min(squads.Length, s + 2); k++)
            {
                bool mine = me.Squad == k;
                GUILayout.BeginVertical(mine ? sCardMine : sCard, GUILayout.Width(colW), GUILayout.MinHeight(104f));
                GUILayout.BeginHorizontal();
                Swatch(squads[k].Color, 26f);
                GUILayout.Label(squads[k].Name, sLabel);
                GUILayout.FlexibleSpace();
                if (mine) GUILayout.Label("✔", sLabel, GUILayout.Width(34f));
                GUILayout.EndHorizontal();
                // Names of players with the same team and squad index, with a check for those
                // marked ready.
                string[] mates = WENet.Players.Where(p => p.Team == t && p.Squad == k).Select(p => (p.Ready ? "✔ " : "") + p.Name).ToArray();
                GUILayout.Label(squads[k].Tape.ToLower() + " tape" + (mates.Length > 0 ? "   ·   " + string.Join(", ", mates) : "   ·   empty"), sSmall);
                GUILayout.EndVertical();
                var cell = GUILayoutUtility.GetLastRect();
                int team = t, squad = k;
                // Only cards other than the current squad take a tap; it sends team and squad
                // index.
                if (!mine && GUI.Button(cell, GUIContent.none, GUIStyle.none)) WENet.Request(2, x => { x.Write((byte)team); x.Write((byte)squad); });
                // The gap goes only after the first card of a row.
                if (k == s) GUILayout.Space(16f);
            }
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>Shared soldier summary (equipped drone and field gear).</summary>
    static string GearLine()
    {
        var parts = new System.Collections.Generic.List<string>();
        // The drone index is clamped into WEDrones.Kinds, so an index outside it shows the first
        // or last kind.
        parts.Add("Drone: " + WEDrones.Kinds[Mathf.Clamp(WEBravo.EquippedDrone(), 0, WEDrones.Kinds.Length - 1)]);
        if (WEBravo.EquippedGear("g:rpg7")) parts.Add("RPG-7");
        if (WEBravo.EquippedGear("g:jammer")) parts.Add("Jammer");
        if (WEBravo.EquippedGear("g:nvg")) parts.Add("NVG");
        if (WEBravo.EquippedGear("g:pack")) parts.Add("Backpack");
        return string.Join("   ·   ", parts);
    }

    /// <summary>Centered class-chip rows; 3 per row so the chips are big enough to tap.
    /// Returns the (possibly changed) selection.</summary>
    string ClassChips(string current, float w)
    {
        string pick = current;
        int perRow = 3;                                  // chips big enough to tap
        float cw = (w - 12f * (perRow - 1)) / perRow;
        for (int base2 = 0; base2 < PlayerJobs.Length; base2 += perRow)
        {
            GUILayout.BeginHorizontal();
            for (int i = base2; i < Mathf.Min(PlayerJobs.Length, base2 + perRow); i++)
            {
                string cj = PlayerJobs[i];
                // The highlight follows `current`, so a new pick shows as selected only once the
                // caller passes it back.
                if (GUILayout.Button(WEClasses.Name(cj).ToUpperInvariant(), cj == current ? sChipOn : sChip, GUILayout.Width(cw), GUILayout.Height(58f))) pick = cj;
                if (i < base2 + perRow - 1) GUILayout.Space(12f);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
        }
        return pick;
    }

    /// <summary>
    /// Draws a square box tinted by GUI.color over the white swatch background, then restores the
    /// colour.
    /// </summary>
    void Swatch(Color c, float size)
    {
        var old = GUI.color; GUI.color = c;
        GUILayout.Box(GUIContent.none, sSwatch, GUILayout.Width(size), GUILayout.Height(size));
        GUI.color = old;
    }

    /// <summary>Push the soldier to the server whenever weapons, field gear or bunker pieces changed.</summary>
    int sentGear = -1;
    /// <summary>
    /// Called every lobby frame. It compares the equipped loadout with the values stored on `me`
    /// and sends only when something differs.
    /// </summary>
    void SyncSoldier(WEPlayer me)
    {
        // The role is always "Rifleman" here.
        string role = "Rifleman";
        int t = Mathf.Clamp(me.Team, 0, 1);
        string prim = WEBravo.EquippedWeapon(t, true), pist = WEBravo.EquippedWeapon(t, false);
        int skinSel = WEBravo.EquippedUniform(t);   // only the active skin is worn
        int jacket = WESkin.PackJacket(skinSel, t);
        int vest = WESkin.PackVest(WEBravo.EquippedVest(t), t);                      // bunker vest replaces the skin's own
        int helmet = WEBravo.EquippedHelmet(t);
        int gear = WEBravo.GearBits();
        if (role != me.Role || prim != me.Primary || pist != me.Pistol || jacket != me.Jacket || helmet != me.Helmet || vest != me.Vest || gear != sentGear)
        {
            sentGear = gear;
            // `me` is updated before sending, so the next frame compares against the new values
            // and does not send again.
            me.Role = role; me.Primary = prim; me.Pistol = pist; me.Jacket = jacket; me.Helmet = helmet; me.Vest = vest;
            int bits = WEBravo.GearBits();
            // Payload order: role, primary, pistol, then jacket, helmet, vest and gear bits as
            // single bytes.
            WENet.Request(4, w => { w.Write(role); w.Write(prim); w.Write(pist); w.Write((byte)jacket); w.Write((byte)helmet); w.Write((byte)vest); w.Write((byte)bits); });
            // The loadout just sent is also stored as the one LoadSoldier reads next session.
            SaveSoldier(me);
        }
    }

    // ------------------------------------------------------------------ online lobby: side, then squads

    static Texture2D Flag(int t)
    {
        if (!flagTex[t]) flagTex[t] = WEEmote.FlagTex(t);             // the in-game flags
        return flagTex[t];
    }

    /// <summary>
    /// Two-stage lobby for guests in the persistent war: pick a side with big tiles, then manage
    /// squads and deploy.
    /// </summary>
    void OnlineLobby(WEPlayer me, float width)
    {
        // Layout is in the same 1080-high units OnGUI scales to, so fixed sizes here are fractions
        // of that height.
        const float UH = 1080f;                              // UI coordinates: OnGUI scales to a 1080 height
        if (sideStage == 0)
        {
            GUILayout.Label(Spaced("deployment · persistent war"), sEyebrow);
            GUILayout.Label(WELang.T("CHOOSE YOUR SIDE"), sTitle);
            GUILayout.Label(WELang.T("PERSISTENT WAR  ·  capture the points  ·  resets every day at 05:00 (in ") + WEWar.ResetText() + ")", sSmall);
            GUILayout.Space(16f);
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            for (int t = 0; t < 2; t++)
            {
                // Players and squads on side t are counted from the current lists each frame.
                int people = WENet.Players.Count(p => p.Team == t), count = WESquads.All.Count(q => q.Team == t);
                // Each tile asks for about half the width and half the height; ExpandWidth and
                // ExpandHeight let the two fill the row.
                var rect = GUILayoutUtility.GetRect(width * 0.48f, UH * 0.5f, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                if (Event.current.type == EventType.Repaint)
                {
                    var old = GUI.color;
                    GUI.color = new Color(0.08f, 0.09f, 0.07f, 0.95f); GUI.DrawTexture(rect, Texture2D.whiteTexture);
                    // The flag is centred horizontally and placed 14% down the tile, 0.24 by 0.16
                    // of the UI height.
                    GUI.color = Color.white; GUI.DrawTexture(new Rect(rect.x + rect.width * 0.5f - UH * 0.12f, rect.y + rect.height * 0.14f, UH * 0.24f, UH * 0.16f), Flag(t));
                    GUI.color = WEFactions.TeamColors[t]; GUI.DrawTexture(new Rect(rect.x, rect.yMax - 10f, rect.width, 10f), Texture2D.whiteTexture);
                    // A thin accent bar marks the side the player is on.
                    if (me.Team == t) { GUI.color = WEUi.Accent; GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 6f), Texture2D.whiteTexture); }
                    GUI.color = old;
                }
                var big = new GUIStyle(sTitle) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(UH * 0.075f) };
                GUI.Label(new Rect(rect.x, rect.y + rect.height * 0.42f, rect.width, UH * 0.1f), WELang.T(t == 0 ? "UKRAINE" : "RUSSIA"), big);
                var small = new GUIStyle(sLabel) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(rect.x, rect.y + rect.height * 0.42f + UH * 0.1f, rect.width, UH * 0.05f), people + (people == 1 ? " player" : " players") + "   ·   " + count + (count == 1 ? " squad" : " squads"), small);
                int tt = t;
                // An invisible button covering the tile makes the whole tile a tap target.
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                {
                    // Only a real side change sends a request; tapping the current side just opens
                    // the squad screen.
                    if (me.Team != tt) WENet.Request(2, w2 => { w2.Write((byte)tt); w2.Write((byte)0); });   // leaving another side clears the squad
                    sideStage = 1;                                  // squad screen; `me` is read fresh on every repaint
                }
                if (t == 0) GUILayout.Space(24f);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(14f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(WELang.T("LEAVE"), sButton, GUILayout.Height(70f), GUILayout.Width(240f))) WENet.Leave("");
            GUILayout.FlexibleSpace();
            GUILayout.Label(WENet.Status, sSmall, GUILayout.MaxWidth(820f));
            GUILayout.EndHorizontal();
            // The loadout is synced on the side screen too, before returning.
            SyncSoldier(me);
            return;
        }
        // Team clamped to 0 or 1 so a missing or odd team still indexes the two-entry arrays.
        int side = Mathf.Clamp(me.Team, 0, 1);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("‹  " + WELang.T("SIDE"), sButton, GUILayout.Height(64f), GUILayout.Width(220f))) sideStage = 0;
        GUILayout.Space(20f);
        var c = GUI.color; GUI.color = WEFactions.TeamColors[side];
        GUILayout.Label(WEFactions.TeamNames[side] + "  ·  " + WELang.T("SQUADS"), sTitle);
        GUI.color = c;
        GUILayout.FlexibleSpace();
        GUILayout.Label(WENet.Status, sSmall, GUILayout.MaxWidth(700f));
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);
        // With UH 1080 the squad area is 750 units high.
        float listH = UH - 330f;
        GUILayout.BeginHorizontal(GUILayout.Height(listH));
        float listW = width * 0.64f;
        GUILayout.BeginVertical(GUILayout.Width(listW), GUILayout.Height(listH));
        var squads = WESquads.All.Where(q => q.Team == side).OrderBy(q => q.Num).ToArray();
        string[] loose = WENet.Players.Where(p => p.Team == side && p.SquadNo <= 0).Select(p => p.Name).ToArray();
        if (squads.Length == 0) GUILayout.Label(WELang.T("No squad yet on your side: create the first one!"), sLabel);
        // Two squad cards per row; the card height shrinks with the number of rows
        int cols = Mathf.Max(1, (squads.Length + 1) / 2);
        float h = Mathf.Min(220f, (listH - 60f) / cols - 10f);
        float colW = (listW - 16f) / 2f;
        for (int i = 0; i < squads.Length; i += 2)
        {
            GUILayout.BeginHorizontal();
            for (int j = i; j < Mathf.Min(i + 2, squads.Length); j++)
            {
                var q = squads[j];
                bool mine = me.SquadNo == q.Num;
                // Occupancy is compared with a fixed 6 seats; at 6 or more, JOIN is replaced by
                // FULL.
                int seats = WESquads.Count(side, q.Num);
                GUILayout.BeginVertical(mine ? sCardMine : sCard, GUILayout.Width(colW), GUILayout.Height(h));
                GUILayout.BeginHorizontal();
                GUILayout.Label("(" + q.Num + ")", sLabel, GUILayout.Width(70f));
                Swatch(WESquads.TapeColor(side, q.Tape), 26f);
                GUILayout.Space(8f);
                GUILayout.Label(q.Name + "   " + seats + "/" + 6, sLabel);
                GUILayout.FlexibleSpace();
                int num = q.Num;
                if (mine)
                {
                    // Request 70 with sub-code 3 comes from the LEAVE button; JOIN sends sub-code
                    // 2 with the squad number and CREATE sends 1 with name and tape.
                    if (GUILayout.Button(WELang.T("LEAVE"), sButton, GUILayout.Width(150f), GUILayout.Height(50f))) WENet.Request(70, x => x.Write((byte)3));
                }
                else if (seats >= 6) GUILayout.Label(WELang.T("FULL"), sSmall, GUILayout.Width(150f));
                else if (GUILayout.Button(WELang.T("JOIN"), sAccent, GUILayout.Width(150f), GUILayout.Height(50f))) WENet.Request(70, x => { x.Write((byte)2); x.Write((byte)num); });
                GUILayout.EndHorizontal();
                // Members of this squad; the squad's leader gets a star.
                string[] mates = WENet.Players.Where(x => x.Team == side && x.SquadNo == q.Num).Select(x => (x.Id == q.Leader ? "★ " : "• ") + x.Name).ToArray();
                GUILayout.Label(string.Join("     ", mates), sSmall);
                GUILayout.EndVertical();
                if (j == i) GUILayout.Space(16f);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
        }
        GUILayout.FlexibleSpace();
        if (loose.Length > 0) GUILayout.Label(WELang.T("Not in a squad") + ":  " + string.Join(", ", loose), sSmall);
        GUILayout.EndVertical();
        GUILayout.Space(24f);
        GUILayout.BeginVertical(sCard, GUILayout.Height(listH));
        GUILayout.Label(WELang.T("CREATE A SQUAD"), sLabel);
        GUILayout.Label(WELang.T("Squad name"), sSmall);
        // Falls back to the skin's text field style if sField has not been built.
        newSquad = GUILayout.TextField(newSquad ?? "", 20, sField ?? GUI.skin.textField, GUILayout.Height(62f));
        GUILayout.Space(8f); GUILayout.Label(WELang.T("Tape colour"), sSmall);
        var tapes = WESquads.TapeNames[side];
        // Switching to a side with fewer tapes could leave the index out of range, so it is reset
        // to the first tape.
        if (newTape >= tapes.Length) newTape = 0;
        GUILayout.BeginHorizontal();
        for (int i = 0; i < tapes.Length; i++)
        {
            int k = i; var oldT = GUI.color; GUI.color = WESquads.TapeColor(side, i);
            if (GUILayout.Button((newTape == i ? "✔ " : "") + tapes[i].ToUpperInvariant(), newTape == i ? sChipOn : sChip, GUILayout.Height(60f))) newTape = k;
            GUI.color = oldT;
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
        // CREATE is enabled only when the trimmed name has at least 2 characters.
        GUI.enabled = (newSquad ?? "").Trim().Length >= 2;
        // Copies captured by the request lambda, taken before the field is cleared after the tap.
        string sname = (newSquad ?? "").Trim(); int stape = newTape;
        if (GUILayout.Button(WELang.T("CREATE"), sAccent, GUILayout.Height(70f))) { WENet.Request(70, x => { x.Write((byte)1); x.Write(sname); x.Write((byte)stape); }); newSquad = ""; }
        GUI.enabled = true;
        GUILayout.FlexibleSpace();
        GUILayout.Label(WELang.T("The squad leader places the rally point (squad spawn) and builds FOBs with the logistics truck (whole side spawns)."), sSmall);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(WELang.T("LEAVE"), sButton, GUILayout.Height(70f), GUILayout.Width(240f))) WENet.Leave("");
        GUILayout.FlexibleSpace();
        // A session joined on port 7827 may deploy without a squad.
        bool direct = WENet.JoinedPort == 7827;
        // Before the server battle starts there is only a waiting note; then squadless players on
        // other ports get a prompt, and the rest a DEPLOY button that sends request 9.
        if (!WENet.ServerInBattle) GUILayout.Label(WELang.T("The war is starting..."), sSmall, GUILayout.Width(320f));
        else if (me.SquadNo <= 0 && !direct) GUILayout.Label(WELang.T("Join or create a squad to deploy"), sLabel, GUILayout.Width(560f));
        else if (GUILayout.Button(WELang.T("DEPLOY  ·  ") + WEFactions.TeamNames[side] + (me.SquadNo > 0 ? "  ·  SQUAD " + me.SquadNo : ""), sAccent, GUILayout.Height(70f), GUILayout.Width(560f))) WENet.Request(9, null);
        GUILayout.EndHorizontal();
        SyncSoldier(me);
    }

    /// <summary>True in the persistent war lobby: once seen it stays set until the session ends.</summary>
    static bool WarLobby
    {
        get
        {
            if (WEWar.Persistent) warSeen = true;   // latched: the status can refresh into a frame where Persistent reads false
            // A guest joined on any port other than 7827 or 7900 also counts, even before
            // Persistent has read true.
            return warSeen || (!WENet.IsHost && WENet.JoinedPort != 7827 && WENet.JoinedPort != 7900);
        }
    }

    /// <summary>Friend-made bunker: a named waiting screen instead of the squad menu.</summary>
    void FriendBunker(WEPlayer me)
    {
        GUILayout.Label(Spaced("bunker"), sEyebrow);
        // Any failure reading the party leader leaves the title without a name.
        string who = ""; try { who = WESocial.State.party.leader_name; } catch { }
        GUILayout.Label(WELang.T("ENTERING THE BUNKER") + (who.Length > 0 ? "  ·  " + who : ""), sTitle);
        GUILayout.Space(20f);
        GUILayout.Label(WENet.Status, sSmall);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button(WELang.T("CANCEL"), sButton, GUILayout.Height(64f), GUILayout.Width(260f))) WENet.Leave("");
        // walking in: align to the host's side and go (and keep retrying while the server starts)
        if (me == null || Time.unscaledTime < bunkerAskAt) return;
        bunkerAskAt = Time.unscaledTime + 1f;
        int side = WEBunker.Side;
        // Example: if the player is on side 1 and the bunker on side 0, this frame asks for side 0
        // with squad 0, and a later retry sends the kit and deploys once the server battle runs.
        if (me.Team != side) WENet.Request(2, w => { w.Write((byte)side); w.Write((byte)0); });
        else if (WENet.ServerInBattle && !WENet.InBattle)
        {
            // Send the kit for this side, then deploy.
            WEBunker.SendKit(side);
            WENet.Request(9, null);
        }
    }

    /// <summary>Lobby: the two flags side by side with their players, your soldier on the right,
    /// the squads of your side below; the squads scroll.</summary>
    void Lobby(float width)
    {
        WEPlayer me = WENet.Me;
        // Friend bunker: walking in is its own screen.
        if (WENet.InFriendBunker) { FriendBunker(me); return; }
        GUILayout.Label(Spaced(WarLobby ? "deployment · persistent war" : "deployment"), sEyebrow);
        GUILayout.BeginHorizontal();
        GUILayout.Label(WarLobby ? "UKRAINE  vs  RUSSIA" : (WENet.IsHost ? "YOUR GAME" : WENet.IsLeader ? "LOBBY  ·  you lead this game" : "LOBBY"), sTitle);
        GUILayout.FlexibleSpace();
        GUILayout.Label(WENet.Status, sSmall, GUILayout.MaxWidth(820f));
        GUILayout.EndHorizontal();
        // Until WENet.Me exists only a connecting message and CANCEL are shown, and the war latch
        // and side stage are reset.
        if (me == null) { warSeen = false; sideStage = 0; GUILayout.Space(30f); GUILayout.Label(WELang.T("Connecting..."), sLabel); GUILayout.FlexibleSpace(); if (GUILayout.Button(WELang.T("CANCEL"), sButton, GUILayout.Height(64f), GUILayout.Width(260f))) WENet.Leave(""); return; }
        // Online: a tap choice of side first, then squads; the host lobby keeps its screen
        if (WarLobby && !WENet.IsHost) { OnlineLobby(me, width); if (!sentSaved) { sentSaved = true; LoadSoldier(me); var m0 = me; WENet.Request(4, w => { w.Write(m0.Role); w.Write(m0.Primary); w.Write(m0.Pistol); w.Write((byte)m0.Jacket); w.Write((byte)m0.Helmet); w.Write((byte)m0.Vest); }); } return; }
        if (WarLobby) { GUILayout.Label(WELang.T("PERSISTENT WAR  ·  capture the points  ·  resets every day at 05:00 (in ") + WEWar.ResetText() + ")", sLabel); GUILayout.Space(8f); }
        else
        {   // classic game: the leader picks the map and the bots per side
            GUILayout.BeginHorizontal();
            // mi is -1 when the current map is not in WEScenes.Maps.
            int mi = Array.FindIndex(WEScenes.Maps, m => m.Item2 == WENet.Map);
            GUILayout.Label(WELang.T("Map:"), sLabel, GUILayout.Width(80f));
            // Steps to the previous map with wrap-around. From mi = -1, "<" gives index length − 2
            // and ">" gives index 0.
            if (WENet.IsLeader && GUILayout.Button("<", sButton, GUILayout.Width(64f), GUILayout.Height(56f)))
                WENet.SetMatch(WEScenes.Maps[(mi + WEScenes.Maps.Length - 1) % WEScenes.Maps.Length].Item2, WENet.BotCode);
            GUILayout.Label(MapName(WENet.Map), sLabel, GUILayout.Width(260f));
            if (WENet.IsLeader && GUILayout.Button(">", sButton, GUILayout.Width(64f), GUILayout.Height(56f)))
                WENet.SetMatch(WEScenes.Maps[(mi + 1) % WEScenes.Maps.Length].Item2, WENet.BotCode);
            GUILayout.Space(40f);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            for (int t = 0; t < 2; t++)
            {
                // Both counts are read fresh so one side can change while the other is re-sent
                // unchanged through MakeBotCode.
                int ua = WENet.BotsFor(0), ru = WENet.BotsFor(1);
                var oc = GUI.color; GUI.color = WEFactions.TeamColors[t];
                GUILayout.Label(WELang.T("Bots ") + WEFactions.TeamNames[t] + ":", sLabel, GUILayout.Width(200f));
                GUI.color = oc;
                // Only the game leader sees the arrows and +/- buttons; everyone else sees the
                // values only.
                if (WENet.IsLeader && GUILayout.Button("-", sButton, GUILayout.Width(64f), GUILayout.Height(56f)))
                    WENet.SetMatch(WENet.Map, t == 0 ? WENet.MakeBotCode(ua - 1, ru) : WENet.MakeBotCode(ua, ru - 1));
                int n = t == 0 ? ua : ru;
                GUILayout.Label(n == 0 ? "0" : n.ToString(), sLabel, GUILayout.Width(50f));
                if (WENet.IsLeader && GUILayout.Button("+", sButton, GUILayout.Width(64f), GUILayout.Height(56f)))
                    WENet.SetMatch(WENet.Map, t == 0 ? WENet.MakeBotCode(ua + 1, ru) : WENet.MakeBotCode(ua, ru + 1));
                GUILayout.Space(30f);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
        }
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
        GUILayout.BeginHorizontal();
        // Sides: two big coloured flag tiles, each with its players; your soldier on the right.
        float spanW = width * 0.62f;
        // Example: panel width 1704 gives spanW about 1056, a soldier column of about 612 and side
        // cards of about 518.
        float colW = width - spanW - 36f;
        float cardW = (spanW - 20f) / 2f;                     // each side ≈ width/3
        for (int t = 0; t < 2; t++)
        {
            GUILayout.BeginVertical(GUILayout.Width(cardW));
            SideCard(me, t, cardW);                            // big coloured tile: tap to pick the side
            GUILayout.Space(8f);
            GUILayout.BeginVertical(sCard, GUILayout.MinHeight(260f));
            var mates = WENet.Players.Where(p => p.Team == t).ToArray();
            if (mates.Length == 0) GUILayout.Label(WELang.T("no player yet"), sSmall);
            foreach (var p in mates)
            {
                var o = GUI.color;
                if (p == me) GUI.color = WEUi.Accent;
                else if (p.SquadNo > 0 && p.SquadNo == me.SquadNo && p.Team == me.Team) GUI.color = SquadMate;
                // Each line shows the squad number, a star for a squad leader and, outside the war
                // lobby, a check for ready players.
                GUILayout.Label((p == me ? "▶ " : "• ") + (p.SquadNo > 0 ? "(" + p.SquadNo + ") " : "") + p.Name + (WESquads.IsLeader(p) ? "  ★" : "") + (!WarLobby && p.Ready ? "   ✔" : ""), sLabel);
                GUI.color = o;
            }
            GUILayout.EndVertical();
            GUILayout.EndVertical();
            if (t == 0) GUILayout.Space(20f);
        }
        GUILayout.Space(36f);
        GUILayout.BeginVertical(GUILayout.Width(colW));
        GUILayout.Label(Spaced("your soldier"), sEyebrow);
        GUILayout.BeginVertical(sCard);
        // The preview draws from the values on `me`, which SyncSoldier keeps in line with the
        // equipped loadout.
        WEPreview.Draw(GUILayoutUtility.GetRect(colW - 40f, 340f, GUILayout.ExpandWidth(true)), me.Team, me.Squad, me.Jacket, me.Vest, me.Helmet, me.Primary);
        GUILayout.Space(6f);
        GUILayout.Label(WeaponName(WEBravo.EquippedWeapon(Mathf.Clamp(me.Team, 0, 1), true)), sSmall);
        GUILayout.Label(GearLine(), sSmall);    // the active skin is this soldier's look, from the ARMORY
        GUILayout.Label(WELang.T("Weapons and uniform: ARMORY in the main menu"), sSmall);
        SyncSoldier(me);                        // the server sees the equipped loadout, not the menu's stale defaults
        GUILayout.EndVertical();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        // Squads of your side (guests only)
        if (!WENet.IsHost) { GUILayout.Space(14f); SquadPanel(me, width - 40f); }
        GUILayout.EndScrollView();
        GUILayout.BeginHorizontal();
        // LEAVE / DEPLOY / START: outside the scroll, so nothing can push them off screen
        if (GUILayout.Button(WELang.T("LEAVE"), sButton, GUILayout.Height(70f), GUILayout.Width(240f))) WENet.Leave("");
        GUILayout.FlexibleSpace();
        if (WENet.IsHost) GUILayout.Label(WELang.T("Address for your friends:  ") + WENet.LocalIP() + " : " + Port, sLabel, GUILayout.Width(640f));
        GUILayout.FlexibleSpace();
        // Online: a squaded soldier deploys straight into the running battle.
        if (!WENet.IsHost && WENet.ServerInBattle)
        {
            bool direct = WENet.JoinedPort == 7827;
            if (me.SquadNo <= 0 && !direct) GUILayout.Label(WELang.T("Join or create a squad to deploy"), sLabel, GUILayout.Width(520f));
            else if (GUILayout.Button(WELang.T("DEPLOY  ·  ") + WEFactions.TeamNames[Mathf.Clamp(me.Team, 0, 1)] + (me.SquadNo > 0 ? "  ·  SQUAD " + me.SquadNo : ""), sAccent, GUILayout.Height(70f), GUILayout.Width(520f)))
                WENet.Request(9, null);
        }
        else if (GUILayout.Button(me.Ready ? "READY ✔" : "READY", me.Ready ? sAccent : sButton, GUILayout.Height(70f), GUILayout.Width(220f))) { bool r = !me.Ready; me.Ready = r; WENet.Request(5, w => w.Write(r)); }
        // Only one right-hand item is drawn: war start note, START BATTLE for a leader before the
        // battle, or the name of the player who starts it.
        if (WarLobby && !WENet.ServerInBattle) { GUILayout.Space(16f); GUILayout.Label(WELang.T("The war is starting..."), sSmall, GUILayout.Width(320f)); }
        else if (WENet.IsLeader && !WENet.ServerInBattle) { GUILayout.Space(16f); if (GUILayout.Button(WELang.T("START BATTLE"), sAccent, GUILayout.Height(70f), GUILayout.Width(320f))) WENet.StartMatch(); }
        else if (!WENet.IsHost && !WENet.ServerInBattle) { GUILayout.Space(16f); var l = WENet.Players.Find(p => p.Id == WENet.LeaderId); GUILayout.Label(l != null ? l.Name + " starts the battle" : "Waiting for players", sSmall, GUILayout.Width(320f)); }
        GUILayout.EndHorizontal();
        // Runs once per session after the first full lobby draw: saved loadout into `me`, then
        // request 4 without the gear-bits byte.
        if (!sentSaved && me != null) { sentSaved = true; LoadSoldier(me); var m = me; WENet.Request(4, w => { w.Write(m.Role); w.Write(m.Primary); w.Write(m.Pistol); w.Write((byte)m.Jacket); w.Write((byte)m.Helmet); w.Write((byte)m.Vest); }); }
    }

    /// <summary>
    /// Squads of the player's side in full-width rows, followed by a one-row form to create a
    /// squad.
    /// </summary>
    void SquadPanel(WEPlayer me, float w)
    {
        int side = Mathf.Clamp(me.Team, 0, 1);
        GUILayout.Label(Spaced("squads · " + WEFactions.TeamNames[side]), sEyebrow);
        GUILayout.Label(WELang.T("Play as a team: join a squad (6 players max) or create yours. The squad leader places the rally point and builds FOBs."), sSmall);
        GUILayout.Space(6f);
        var squads = WESquads.All.Where(q => q.Team == side).OrderBy(q => q.Num).ToArray();
        if (squads.Length == 0) GUILayout.Label(WELang.T("No squad yet on your side: create the first one!"), sLabel);
        foreach (var q in squads)
        {
            bool mine = me.SquadNo == q.Num;
            int seats = WESquads.Count(side, q.Num);
            GUILayout.BeginHorizontal(mine ? sCardMine : sCard);
            GUILayout.Label("(" + q.Num + ")", sTitle, GUILayout.Width(90f));
            Swatch(WESquads.TapeColor(side, q.Tape), 30f);
            GUILayout.Space(10f);
            GUILayout.BeginVertical();                            // name, tape and leader line
            GUILayout.Label(q.Name + "   ·   " + seats + " / " + 6, sLabel);
            // The leader is looked up among current players; "?" is shown when no player matches.
            var leader = WENet.Players.Find(p => p.Id == q.Leader);
            string[] mates = WENet.Players.Where(x => x.Team == side && x.SquadNo == q.Num).Select(x => x.Name + (x.Id == q.Leader ? " ★" : "")).ToArray();
            GUILayout.Label(WESquads.TapeName(side, q.Tape).ToLower() + " tape   ·   leader: " + (leader != null ? leader.Name : "?") + "   ·   " + string.Join(", ", mates), sSmall);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            int num = q.Num;
            if (mine)
            {
                if (GUILayout.Button(WELang.T("LEAVE"), sButton, GUILayout.Width(200f), GUILayout.Height(60f))) WENet.Request(70, x => x.Write((byte)3));
            }
            else if (seats >= 6) GUILayout.Label(WELang.T("FULL"), sLabel, GUILayout.Width(200f));
            else if (GUILayout.Button(WELang.T("JOIN"), sAccent, GUILayout.Width(200f), GUILayout.Height(60f))) WENet.Request(70, x => { x.Write((byte)2); x.Write((byte)num); });
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }
        GUILayout.Space(8f);
        GUILayout.BeginHorizontal(sCard);
        GUILayout.Label(WELang.T("CREATE A SQUAD"), sLabel, GUILayout.Width(300f));
        // The same newSquad and newTape fields as the OnlineLobby form, so a name typed there
        // stays when switching screens.
        newSquad = GUILayout.TextField(newSquad ?? "", 20, sField ?? GUI.skin.textField, GUILayout.Width(420f), GUILayout.Height(60f));
        GUILayout.Space(12f);
        // Colour of your own tape
        var tapes = WESquads.TapeNames[side];
        if (newTape >= tapes.Length) newTape = 0;
        for (int i = 0; i < tapes.Length; i++)
        {
            int k = i; var oldT = GUI.color; GUI.color = WESquads.TapeColor(side, i);
            if (GUILayout.Button((newTape == i ? "✔ " : "") + tapes[i].ToUpperInvariant(), newTape == i ? sChipOn : sChip, GUILayout.Width(170f), GUILayout.Height(60f))) newTape = k;
            GUI.color = oldT;
        }
        GUILayout.FlexibleSpace();
        GUI.enabled = (newSquad ?? "").Trim().Length >= 2;
        string name = (newSquad ?? "").Trim(); int tape = newTape;
        // Sends sub-code 1 with the trimmed name and tape index, then empties the field.
        if (GUILayout.Button(WELang.T("CREATE"), sAccent, GUILayout.Width(220f), GUILayout.Height(60f))) { WENet.Request(70, x => { x.Write((byte)1); x.Write(name); x.Write((byte)tape); }); newSquad = ""; }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// One team's column: name, player count and a card for each WEFactions squad with its members
    /// and their weapons.
    /// </summary>
    void TeamColumn(WEPlayer me, int t, float col)
    {
        GUILayout.BeginVertical(GUILayout.Width(col));
        var old = GUI.color; GUI.color = WEFactions.TeamColors[t];
        GUILayout.Label(WEFactions.TeamNames[t], sBig);
        GUI.color = old;
        int count = WENet.Players.Count(p => p.Team == t);
        GUILayout.Label(count + (count == 1 ? " player" : " players"), sSmall);
        var squads = WEFactions.Squads[t];
        for (int s = 0; s < squads.Length; s++)
        {
            bool mine = me.Team == t && me.Squad == s;
            GUILayout.BeginVertical(mine ? sCardMine : sCard);
            GUILayout.BeginHorizontal();
            Swatch(squads[s].Color, 30f);
            GUILayout.Label(squads[s].Name, sLabel);
            GUILayout.FlexibleSpace();
            int team = t, squad = s;
            if (mine) GUILayout.Label("✔", sLabel, GUILayout.Width(40f));
            else if (GUILayout.Button(WELang.T("JOIN"), sButton, GUILayout.Width(150f), GUILayout.Height(64f))) WENet.Request(2, w => { w.Write((byte)team); w.Write((byte)squad); });
            GUILayout.EndHorizontal();
            GUILayout.Label(squads[s].Tape.ToLower() + " tape", sSmall);                 // squad identity
            foreach (var p in WENet.Players.Where(p => p.Team == t && p.Squad == s))     // each soldier with their weapon
                GUILayout.Label((p.Ready ? "✔ " : "• ") + p.Name + "  —  " + WeaponName(p.Primary), sSmall);
            GUILayout.EndVertical();
            GUILayout.Space(6f);
        }
        GUILayout.EndVertical();
    }

    // ------------------------------------------------------------------ persistent soldier

    static void SaveSoldier(WEPlayer p)
    {
        PlayerPrefs.SetString("we.role", p.Role); PlayerPrefs.SetString("we.primary", p.Primary); PlayerPrefs.SetString("we.pistol", p.Pistol);
        PlayerPrefs.SetInt("we.mix.body", p.Jacket); PlayerPrefs.SetInt("we.mix.helmet", p.Helmet); PlayerPrefs.SetInt("we.mix.vest", p.Vest);
    }
    /// <summary>
    /// Missing string keys keep the player's current values; missing piece keys become 0.
    /// </summary>
    static void LoadSoldier(WEPlayer p)
    {
        p.Role = PlayerPrefs.GetString("we.role", p.Role);
        p.Primary = PlayerPrefs.GetString("we.primary", p.Primary); p.Pistol = PlayerPrefs.GetString("we.pistol", p.Pistol);
        // Stored values are clamped, for example a saved helmet of 20 loads as 15.
        p.Jacket = Mathf.Clamp(PlayerPrefs.GetInt("we.mix.body", 0), 0, 255);    // mix pieces
        p.Helmet = Mathf.Clamp(PlayerPrefs.GetInt("we.mix.helmet", 0), 0, 15);
        p.Vest = Mathf.Clamp(PlayerPrefs.GetInt("we.mix.vest", 0), 0, 15);
    }

    // ------------------------------------------------------------------ pickers

    string Cycle(string label, string[] options, string current, Func<string, string> show)
    {
        if (options == null || options.Length == 0) return current;
        int i = Array.IndexOf(options, current);
        if (i < 0) i = 0;
        return options[CycleIndex(label, options.Select(show).ToArray(), i)];
    }

    /// <summary>
    /// Arrows wrap around: with 4 names, "&lt;" on 0 gives 3 and "&gt;" on 3 gives 0. An index
    /// outside the range is clamped first.
    /// </summary>
    int CycleIndex(string label, string[] names, int i)
    {
        if (names.Length == 0) return 0;
        i = Mathf.Clamp(i, 0, names.Length - 1);
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, sSmall, GUILayout.Width(110f));
        if (GUILayout.Button("<", sButton, GUILayout.Width(56f), GUILayout.Height(50f))) i = (i + names.Length - 1) % names.Length;
        GUILayout.Label(names[i], sLabel, GUILayout.Width(260f));
        if (GUILayout.Button(">", sButton, GUILayout.Width(56f), GUILayout.Height(50f))) i = (i + 1) % names.Length;
        GUILayout.EndHorizontal();
        return i;
    }

    /// <summary>
    /// Shows the weapon list's display name, or the raw id when the id is unknown or its name is
    /// empty.
    /// </summary>
    static string WeaponName(string id)
    {
        var d = WEWeaponList.Get(id);
        return d != null && !string.IsNullOrEmpty(d.Name) ? d.Name : id;
    }
}
