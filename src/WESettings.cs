/*
 * Draws a full-screen settings screen with Unity's immediate-mode GUI and turns each click, slider
 * drag or key press into a change on the game's preference and profile classes. Show creates one
 * persistent instance on demand and opens it. From then on, Update scrolls the page by drag,
 * keyboard or D-pad, and OnGUI scales everything to a canvas 1080 units tall and draws the chosen
 * tab. While an action is being re-bound, LateUpdate captures the next key. Every tab is built
 * from the row widgets Slider, Switch, Choice and Step, which edit a value by ref and report
 * whether it changed, so that OnGUI can apply the preferences. The scrollingNow flag set by Update
 * is checked by the widgets, so a drag that scrolls the page is not also taken as a click, and
 * Hide saves the preferences and may reload the main menu.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

// The settings screen - tidy tabs in black and olive drab, like the rest of the game.
public class WESettings : MonoBehaviour
{
    /// <summary>
    /// The single component created by Show. It survives scene loads, so its tab, scroll position
    /// and built styles carry over from one opening to the next.
    /// </summary>
    private static WESettings inst;
    /// <summary>
    /// Update, OnGUI and LateUpdate each return at once while this is false, so after Hide the
    /// instance stays alive but idle.
    /// </summary>
    private static bool open;
    /// <summary>
    /// Index into Tabs. Every reader clamps it, because Tabs holds six or seven names depending on
    /// WEPcHud.Pc.
    /// </summary>
    private int tab;
    /// <summary>
    /// Scroll position of the page's scroll view. Its y is written by dragging and keys in Update
    /// and by BeginScrollView in OnGUI, and it is reset to zero by Show and by a tab click.
    /// </summary>
    private Vector2 scroll;
    private GUIStyle sVBar;
    /// <summary>
    /// All built together by Styles on the first OnGUI, so a null sPanel means none of them exist
    /// yet.
    /// </summary>
    private GUIStyle sPanel, sTitle, sTab, sTabOn, sRow, sLabel, sAbout, sValue, sButton, sChip, sChipOn, sBack, sTrack, sThumb;
    /// <summary>
    /// A 1x1 white texture that DrawTexture tints through its color argument, used for the
    /// backdrop, slider fills and the centre mark of Step.
    /// </summary>
    private Texture2D white;
    /// <summary>
    /// Pointer y of the previous frame, in screen pixels. Each frame the difference from it moves
    /// the page.
    /// </summary>
    private float dragY;
    private bool dragging, scrollingNow;   // scrollingNow: the drag scrolls the page, it is not a click on a control
    /// <summary>
    /// Where the press began. The total movement from this point decides when a press turns into a
    /// scroll.
    /// </summary>
    private Vector2 dragStart;
    /// <summary>
    /// While this is non-null, Update leaves Escape and the scroll keys alone so the key goes to
    /// LateUpdate.
    /// </summary>
    private WEKeys.Action listening;          // keys screen: the action being re-bound

    /// <summary>
    /// Lets other code check whether the screen is showing.
    /// </summary>
    public static bool Open { get { return open; } }

    /// <summary>
    /// Object handed by ref to WEUi.InputBlocker, with true on Show and false on Hide.
    /// </summary>
    private static GameObject blocker;

    /// <summary>
    /// These names are labels passed through WELang.T and also the keys of the switch in OnGUI and
    /// of the WEAPON checks, so a renamed entry must match those string tests.
    /// </summary>
    private static readonly string[] TabsPhone = { "SOUND", "CONTROLS", "GRAPHICS", "INTERFACE", "GAME", "WEAPON" };
    private static readonly string[] TabsPc = { "SOUND", "CONTROLS", "GRAPHICS", "INTERFACE", "HUD", "GAME", "WEAPON" };
    // On the phone the HUD is adjusted in battle (gear inside the game), so that tab
    // only shows on PC.
    private static string[] Tabs { get { return WEPcHud.Pc ? TabsPc : TabsPhone; } }

    /// <summary>
    /// Opens the screen, creating the component on its first call and reusing it afterwards. The
    /// page always opens scrolled to the top of the last tab viewed.
    /// </summary>
    public static void Show()
    {
        if (!inst)
        {
            GameObject g = new GameObject("WE settings");
            // Keeps the instance alive across scene loads, including the MainMenu reload that Hide
            // can trigger.
            DontDestroyOnLoad(g);
            inst = g.AddComponent<WESettings>();
        }
        open = true;
        DordaLin.WEUi.InputBlocker(ref blocker, "Settings input blocker", true);
        inst.scroll = Vector2.zero;
        // The sound call is wrapped so a failure there cannot stop the screen from opening. The
        // same pattern guards every UI sound in this class.
        try { DordaLin.WEUiSound.Open(); } catch { }
    }

    public static void Hide()
    {
        // Makes a second call do nothing, so Back, Escape and the buttons that close the screen
        // never save twice or play the back sound twice.
        if (!open) return;
        open = false;
        DordaLin.WEUi.InputBlocker(ref blocker, "Settings input blocker", false);
        WEKinView.PreviewReady = false;   // the readiness test stance ends with the screen
        // Saves before the possible scene reload below.
        try { DordaLin.WEPrefs.Save(); } catch { }
        // Language changed: reload the main menu so it is rebuilt (not while in a game).
        if (WELang.Changed)
        {
            // The flag is cleared first, so the rebuild happens once per language change. Outside
            // the main menu, or while in a game, the flag is cleared without a reload.
            WELang.Changed = false;
            Scene s = SceneManager.GetActiveScene();
            if (s.name == "MainMenu" && WENet.State != WEState.InGame)
                SceneManager.LoadScene(s.name);
        }
        try { DordaLin.WEUiSound.Back(); } catch { }
    }

    /// <summary>
    /// Runs every frame while open. It decides whether a press is a scroll drag and applies
    /// keyboard and D-pad scrolling; OnGUI later in the same frame reads the resulting scroll and
    /// scrollingNow.
    /// </summary>
    private void Update()
    {
        if (!open) return;
        // Escape during a re-bind is skipped here. LateUpdate runs later in the same frame and
        // treats it as a cancel, so it ends the re-bind without closing the screen.
        if (WETouch.GetKeyDown(KeyCode.Escape) && listening == null) Hide();

        // Drag with the finger or the mouse to scroll. scroll.y is written straight
        // and kept at zero or above.
        float k = Screen.height / 1080f;
        if (WETouch.touchCount > 0)
        {
            Touch t = WETouch.GetTouch(0);
            // Each new press starts as a possible click, not a scroll.
            if (t.phase == TouchPhase.Began) { dragging = true; scrollingNow = false; dragStart = t.position; dragY = t.position.y; }
            else if (dragging && (t.phase == TouchPhase.Moved || t.phase == TouchPhase.Stationary))
            {
                Vector2 dd = t.position - dragStart;
                // A touch becomes a scroll once it has moved more than 18 pixels vertically and
                // further vertically than sideways. A 10-pixel wobble stays a tap, while 30 up and
                // 5 across becomes a scroll.
                if (!scrollingNow && Mathf.Abs(dd.y) > 18f && Mathf.Abs(dd.y) > Mathf.Abs(dd.x)) scrollingNow = true;
                // Screen y grows upward, so moving the finger up raises scroll.y and brings lower
                // rows into view. The value is only kept at zero or above here.
                if (scrollingNow) scroll.y = Mathf.Max(0f, scroll.y + (t.position.y - dragY) / k);
                dragY = t.position.y;
            }
            else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) dragging = false;
        }
        else if (!Application.isMobilePlatform && WETouch.touchCount == 0)
        {
            Vector2 p = Input.mousePosition;
            if (Input.GetMouseButtonDown(0)) { dragging = true; scrollingNow = false; dragStart = p; dragY = p.y; }
            else if (dragging && Input.GetMouseButton(0))
            {
                Vector2 dd = p - dragStart;
                // The mouse needs a larger and more clearly vertical move than a finger: over 22
                // pixels, and 1.5 times the sideways move.
                if (!scrollingNow && Mathf.Abs(dd.y) > 22f && Mathf.Abs(dd.y) > Mathf.Abs(dd.x) * 1.5f) scrollingNow = true;
                if (scrollingNow) scroll.y = Mathf.Max(0f, scroll.y + (p.y - dragY) / k);
                dragY = p.y;
            }
            else
            {
                dragging = false;
                // scrollingNow is kept through the frame in which the button is released.
                // GUILayout.Button reports a click on release, and OnGUI runs after Update, so the
                // buttons still see the flag and ignore the release that ends a drag. The flag is
                // then cleared on the next frame.
                if (!Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0)) scrollingNow = false;
            }
        }
        else { dragging = false; scrollingNow = false; }

        // Keyboard / D-pad: arrows and page keys scroll the page.
        if (listening == null)
        {
            float dy = 0f;
            // Holding an arrow scrolls 900 units per second. Unscaled time keeps it moving even
            // when Time.timeScale is zero.
            if (Input.GetKey(KeyCode.DownArrow)) dy += 900f * Time.unscaledDeltaTime;
            if (Input.GetKey(KeyCode.UpArrow)) dy -= 900f * Time.unscaledDeltaTime;
            // Page keys jump 600 units once per press rather than while held.
            if (Input.GetKeyDown(KeyCode.PageDown)) dy += 600f;
            if (Input.GetKeyDown(KeyCode.PageUp)) dy -= 600f;
            Vector2 dp = WETouchControls.PadDpad;
            // Pushing the D-pad up (positive y) subtracts and moves toward the top; the 0.5
            // threshold ignores small stick readings.
            if (Mathf.Abs(dp.y) > 0.5f) dy -= dp.y * 900f * Time.unscaledDeltaTime;
            if (dy != 0f) scroll.y = Mathf.Max(0f, scroll.y + dy);
        }
    }
    /// <summary>
    /// Reports whether the current press is scrolling the page, and false when no instance exists
    /// yet.
    /// </summary>
    public static bool Scrolling { get { return inst && inst.scrollingNow; } }

    private static Texture2D Tex(Color c)
    {
        // The texture is flagged HideAndDontSave, which keeps Unity from unloading it as unused
        // and keeps it out of the scene.
        Texture2D t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave; return t;
    }
    /// <summary>
    /// Builds every style once, on the first OnGUI, with colours from WEUiSkin. If reading the bold
    /// font throws, bold stays null and the styles fall back to the default font.
    /// </summary>
    private void Styles()
    {
        if (sPanel != null) return;
        Font bold = null;
        try { bold = WEUiSkin.FontBold; } catch { }
        white = Tex(Color.white);
        sPanel = new GUIStyle { normal = { background = Tex(WEUiSkin.Bg) }, padding = new RectOffset(36, 36, 26, 24) };
        sTitle = new GUIStyle { font = bold, fontSize = 44, normal = { textColor = Color.white }, fixedHeight = 60f, alignment = TextAnchor.MiddleLeft };
        sTab = new GUIStyle { font = bold, fontSize = 24, alignment = TextAnchor.MiddleCenter, normal = { background = Tex(WEUiSkin.Panel), textColor = WEUiSkin.Muted }, hover = { background = Tex(WEUiSkin.PanelHover), textColor = Color.white }, margin = new RectOffset(0, 8, 0, 0) };
        // Styles made with the GUIStyle copy constructor start from their base (sTab, sLabel,
        // sButton, sChip) and override only colours. A size or margin changed on the base carries
        // over to them.
        sTabOn = new GUIStyle(sTab) { normal = { background = Tex(WEUiSkin.Accent), textColor = new Color(0.06f, 0.07f, 0.05f) }, hover = { background = Tex(WEUiSkin.Accent), textColor = Color.black } };
        sRow = new GUIStyle { normal = { background = Tex(WEUiSkin.Panel) }, padding = new RectOffset(20, 20, 12, 12), margin = new RectOffset(0, 0, 0, 8) };
        sLabel = new GUIStyle { font = bold, fontSize = 26, normal = { textColor = WEUiSkin.Text }, alignment = TextAnchor.MiddleLeft, fixedHeight = 36f };
        sAbout = new GUIStyle { font = bold, fontSize = 19, normal = { textColor = WEUiSkin.Muted }, alignment = TextAnchor.UpperLeft, wordWrap = true };
        sValue = new GUIStyle(sLabel) { alignment = TextAnchor.MiddleRight, normal = { textColor = WEUiSkin.Accent } };
        sButton = new GUIStyle { font = bold, fontSize = 24, alignment = TextAnchor.MiddleCenter, normal = { background = Tex(new Color(0.16f, 0.185f, 0.14f)), textColor = Color.white }, hover = { background = Tex(new Color(0.20f, 0.23f, 0.16f)), textColor = Color.white }, active = { background = Tex(new Color(0.26f, 0.30f, 0.20f)), textColor = Color.white }, margin = new RectOffset(4, 4, 4, 4) };
        sChip = new GUIStyle(sButton) { fontSize = 21, normal = { background = Tex(WEUiSkin.PanelLight), textColor = WEUiSkin.Text } };
        sChipOn = new GUIStyle(sChip) { normal = { background = Tex(WEUiSkin.Accent), textColor = new Color(0.06f, 0.07f, 0.05f) }, hover = { background = Tex(WEUiSkin.Accent), textColor = Color.black } };
        sBack = new GUIStyle(sButton) { normal = { background = Tex(WEUiSkin.Accent), textColor = new Color(0.06f, 0.07f, 0.05f) }, hover = { background = Tex(WEUiSkin.Accent), textColor = Color.black } };
        sTrack = new GUIStyle { normal = { background = Tex(WEUiSkin.Line) }, fixedHeight = 14f };
        sThumb = new GUIStyle { normal = { background = Tex(WEUiSkin.Accent) }, fixedWidth = 34f, fixedHeight = 44f };
    }

    private void OnGUI()
    {
        if (!open) return;
        // A lower GUI.depth draws on top of OnGUI code with higher depth values.
        Styles(); GUI.depth = -120;
        // All layout works on a canvas 1080 units tall whose width follows the screen's aspect.
        // For example, a 3840x2160 screen gives k = 2 and a width of 1920.
        float k = Screen.height / 1080f, width = Screen.width / k, height = 1080f;
        Matrix4x4 old = GUI.matrix;
        // From here every rect is in canvas units. The original matrix is restored after EndArea,
        // so later GUI code is not scaled.
        GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
        // Weapon tab in battle: a narrow panel on the left so the weapon stays visible.
        bool narrow = Tabs[Mathf.Clamp(tab, 0, Tabs.Length - 1)] == "WEAPON" && SceneManager.GetActiveScene().name != "MainMenu";
        // Square edges: no gradient corners, everything is a flat rectangle (web UI).
        if (!narrow) GUI.DrawTexture(new Rect(0, 0, width, height), white, ScaleMode.StretchToFill, false, 0, new Color(0.04f, 0.05f, 0.035f, 1f), 0, 0);

        // For a 1920-wide canvas, the full panel sits at x = max(20, 210) = 210 and is 1500 wide.
        // The narrow panel is at most 820 units, or 46% of the width, starting at the left.
        GUILayout.BeginArea(narrow ? new Rect(20f, 30f, Mathf.Min(820f, width * 0.46f), height - 60f)
                                   : new Rect(Mathf.Max(20f, (width - 1500f) / 2f), 30f, Mathf.Min(1500f, width - 40f), height - 60f), sPanel);
        GUILayout.BeginHorizontal();
        GUILayout.Label(WELang.T("SETTINGS"), sTitle);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button(WELang.T("Reset all"), sButton, GUILayout.Width(200f), GUILayout.Height(58f)))
        {
            WEPrefs.Reset();
            WEPerfMode.Mode = 0;   // thorough: forget the learned profile too
        }
        if (GUILayout.Button(WELang.T("Back"), sBack, GUILayout.Width(200f), GUILayout.Height(58f))) Hide();
        GUILayout.EndHorizontal();

        GUILayout.Space(14f);
        GUILayout.BeginHorizontal();
        for (int i = 0; i < Tabs.Length; i++)
        {
            // Clicking a tab also resets the scroll, so each page opens at its top.
            if (GUILayout.Button(WELang.T(Tabs[i]), i == tab ? sTabOn : sTab, GUILayout.Height(64f)))
            { tab = i; scroll = Vector2.zero; }
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(16f);
        // Square scroll bar at the right of the page (web look; default Unity bar).
        if (sVBar == null)
            sVBar = new GUIStyle(GUI.skin.verticalScrollbar) { fixedWidth = 26f, margin = new RectOffset(10, 0, 0, 0) };
        // The horizontal bar is hidden (GUIStyle.none) and the vertical one always shows. sVBar is
        // created inside OnGUI because GUI.skin can only be read there.
        scroll = GUILayout.BeginScrollView(scroll, false, true, GUIStyle.none, sVBar);
        bool changed = false;
        // Clamped because tab may point past the end of the shorter phone list.
        string page = Tabs[Mathf.Clamp(tab, 0, Tabs.Length - 1)];
        // Any page other than WEAPON turns the weapon preview off.
        if (page != "WEAPON") WEKinView.PreviewReady = false;
        switch (page)
        {
            case "SOUND": changed = SoundTab(); break;
            case "CONTROLS": changed = ControlsTab(); break;
            case "HUD": changed = PcHudTab(); break;
            case "INTERFACE": changed = InterfaceTab(); break;
            case "GAME": changed = GameTab(); break;
            // WEAPON saves its own values and reports nothing, and the HUD tab always returns
            // false, so neither triggers WEPrefs.Apply.
            case "WEAPON": WeaponTab(); break;
            // The default branch also covers "GRAPHICS".
            default: changed = GraphicsTab(); break;
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        GUI.matrix = old;

        // Applied once after the layout closes, and only when a tab reported a change. An
        // exception is logged as a warning so drawing goes on.
        if (changed) { try { WEPrefs.Apply(false); } catch (Exception e) { Debug.LogWarning("[WE] réglages : " + e.Message); } }
    }

    // ------------------------------------------------------------- tabs

    private bool SoundTab()
    {
        // Results are combined with |= rather than ||, so every row is still drawn after an
        // earlier one reports a change.
        bool c = false;
        c |= Slider("Master volume", "Everything at once.", ref WEPrefs.Volume, 0f, 1f, Pct);
        // Battle sounds go up to 150% and footsteps up to 200%, while master and interface volume
        // stop at 100%.
        c |= Slider("Battle sounds", "Gunfire, explosions and hits.", ref WEPrefs.EffectsVolume, 0.00f, 1.5f, Pct);
        c |= Slider("Footsteps", "Boots on mud, wood, concrete and metal.", ref WEPrefs.FootstepVolume, 0f, 2f, Pct);
        c |= Slider("Interface sounds", "Clicks and signals of the menus.", ref WEPrefs.InterfaceVolume, 0f, 1f, Pct);
        return c;
    }

    private bool ControlsTab()
    {
        bool c = false;
        // Copied to a local because a property cannot be passed by ref. It is written back only
        // when Choice reports a new pick.
        int lang = WELang.Lang;
        if (Choice("Language", "The language of the game menus, buttons and messages.", WELang.Names, ref lang))
        { WELang.Lang = lang; c = true; }
        // Look sensitivity shows one decimal. Aiming sensitivity shows two, as a multiplier of
        // normal speed.
        c |= Slider("Look sensitivity", "How fast the view turns.", ref WEPrefs.Sensitivity, 0.5f, 5f, v => v.ToString("0.0"));
        c |= Slider("Aiming sensitivity", "The view turning while aiming, against the normal speed.", ref WEPrefs.AimSensitivity, 0.30f, 1.5f, v => v.ToString("0.00"));
        c |= Switch("Invert look", "Pushing forward looks down.", ref WEPrefs.InvertY);
        c |= Switch("Free aim", "Your finger moves the weapon on screen first; the view and body follow when it reaches the edge.", ref WEPrefs.FreeAim);
        // Gyroscope rows appear only when the device reports a gyroscope. Its sensitivity and
        // invert rows appear only while it is on, so they show from the frame after the switch is
        // turned on.
        if (SystemInfo.supportsGyroscope)
        {
            c |= Switch("Gyroscope", "Aim by moving your phone (on top of the finger). Hold the phone steady to keep the view still.", ref WEPrefs.Gyro);
            if (WEPrefs.Gyro)
            {
                c |= Slider("Gyroscope sensitivity", "How far the view turns when you turn the phone.", ref WEPrefs.GyroSensitivity, 0.30f, 3f, v => v.ToString("0.0"));
                c |= Switch("Invert gyroscope", "Turn this on if the view moves the wrong way.", ref WEPrefs.GyroInvert);
            }
        }
        c |= Switch("Toggle aim", "Tap AIM once to aim and again to stop (off: hold the button).", ref WEPrefs.ToggleAim);
        c |= Switch("Toggle crouch", "Tap CROUCH to crouch and again to stand (off: hold the button).", ref WEPrefs.ToggleCrouch);
        c |= Switch("Toggle sprint", "Tap SPRINT to run until you stop (off: hold the button).", ref WEPrefs.ToggleRun);
        c |= Switch("Toggle lean", "Tap LEAN to lean and again to stand straight (off: hold the button). On PC: mouse side buttons.", ref WEPrefs.ToggleLean);
        // Desktop platforms get the key list; mobile gets the button that opens the on-screen
        // button editor.
        if (!Application.isMobilePlatform)
            KeysList();
        else
            HudButton();
        // The gamepad rows are drawn on every platform.
        PadList();
        return c;
    }

    // The editor lives in battle (offline or online); the screen turns to the game.
    private void HudButton()
    {
        // Shows one row with a button that closes settings and turns on WETouchControls.Editing;
        // the button works only outside the MainMenu scene.
        GUILayout.Space(10f);
        GUILayout.BeginVertical(sRow);
        GUILayout.Label(WELang.T("Customize buttons"), sLabel);
        bool battle = SceneManager.GetActiveScene().name != "MainMenu";
        GUILayout.Label(WELang.T(battle ? "Move and resize every button of the game screen. Tap DONE when finished."
                                        : "Open this during a battle (offline or online) to move and resize the buttons."), sAbout);
        // Greys out and disables the button in the main menu. GUI.enabled is set back to true
        // afterwards so later rows stay clickable.
        GUI.enabled = battle;
        // The button is ignored when its release ends a scroll drag. Hide runs before editing
        // starts, so settings are saved and the input blocker is removed.
        if (GUILayout.Button(WELang.T("Customize buttons"), sChip, GUILayout.Height(60f)) && !scrollingNow)
        {
            Hide();
            WETouchControls.Editing = true;
        }
        GUI.enabled = true;
        GUILayout.EndVertical();
    }

    private void PadList()
    {
        GUILayout.Space(10f);
        GUILayout.BeginVertical(sRow);
        GUILayout.Label(WELang.T("Calibrate gamepad"), sLabel);
        GUILayout.Label(WELang.T("If firing turns the view or looks at the sky, or the right stick does not aim: calibrate, then follow the steps (RT, LT, right stick)."), sAbout);
        GUILayout.BeginHorizontal();
        // Closes the screen before calibration starts, so the calibration steps are not hidden
        // behind the settings.
        if (GUILayout.Button(WELang.T("Calibrate gamepad"), sChip, GUILayout.Height(60f)) && !scrollingNow)
        { Hide(); WETouchControls.StartCalibration(); }
        if (GUILayout.Button(WELang.T("Reset calibration"), sChip, GUILayout.Width(300f), GUILayout.Height(60f)) && !scrollingNow)
        { WETouchControls.ResetCalibration(); }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        GUILayout.Space(10f);
        GUILayout.BeginVertical(sRow);
        GUILayout.BeginHorizontal();
        GUILayout.Label(WELang.T("Gamepad buttons"), sLabel);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button(WELang.T("Default buttons"), sChip, GUILayout.Width(260f), GUILayout.Height(52f)) && !scrollingNow)
            WEPadMap.ResetAll();
        GUILayout.EndHorizontal();
        GUILayout.Label(WELang.T("Default: A jump · B crouch · X reload · Y use · LB weapon ready · RB grenade · LT aim · RT fire · L3 sprint · R3 raise · D-pad: up NVG, down view, left CONNECT, right fire mode · SELECT map (hold: cursor) · START pause. Click a button to change its action."), sAbout);
        GUILayout.EndVertical();
        // One row per pad slot: "<" steps the action backward, and the action button steps it
        // forward.
        for (int i = 0; i < WEPadMap.Slots.Length; i++)
        {
            GUILayout.BeginHorizontal(sRow);
            GUILayout.Label(WEPadMap.Slots[i], sLabel, GUILayout.Width(220f));
            GUILayout.FlexibleSpace();
            int a = WEPadMap.Get(i);
            if (GUILayout.Button("<", sChip, GUILayout.Width(70f), GUILayout.Height(52f)) && !scrollingNow) WEPadMap.Next(i, -1);
            // An action value of -1 is drawn with the plain chip; any other value uses the
            // highlighted chip.
            if (GUILayout.Button(WELang.T(WEPadMap.Label(a)), a == -1 ? sChip : sChipOn, GUILayout.Width(360f), GUILayout.Height(52f)) && !scrollingNow) WEPadMap.Next(i, 1);
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Lists every rebindable action with its current key. Clicking a row puts it in listening
    /// mode, and LateUpdate then takes the next key.
    /// </summary>
    private void KeysList()
    {
        GUILayout.Space(10f);
        GUILayout.BeginVertical(sRow);
        GUILayout.BeginHorizontal();
        GUILayout.Label(WELang.T("Keyboard keys"), sLabel);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button(WELang.T("Default keys"), sChip, GUILayout.Width(260f), GUILayout.Height(52f)) && !scrollingNow)
        { WEKeys.ResetAll(); listening = null; }
        GUILayout.EndHorizontal();
        GUILayout.Label(WELang.T("Click an action, then press the new key (Escape: cancel). Mouse side buttons work too."), sAbout);
        GUILayout.EndVertical();
        foreach (WEKeys.Action a in WEKeys.All)
        {
            GUILayout.BeginHorizontal(sRow);
            GUILayout.Label(WELang.T(a.Name), sLabel);
            GUILayout.FlexibleSpace();
            // Only the row being re-bound shows the prompt and highlighted chip. Clicking it again
            // cancels, and clicking another row moves the wait to that action.
            bool wait = listening == a;
            if (GUILayout.Button(wait ? WELang.T("Press a key...") : WEKeys.Label(WEKeys.Shown(a)), wait ? sChipOn : sChip, GUILayout.Width(300f), GUILayout.Height(52f)) && !scrollingNow)
                listening = wait ? null : a;
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Runs after Update, so on the frame Escape is pressed during a re-bind, Update has already
    /// skipped closing the screen.
    /// </summary>
    private void LateUpdate()
    {
        if (!open || listening == null) return;
        KeyCode k;
        // With no key this frame the action keeps waiting.
        if (!WEKeys.Pressed(out k)) return;
        // Escape cancels without binding, and any other key is bound with a click sound. In both
        // cases listening ends.
        if (k != KeyCode.Escape) { WEKeys.Bind(listening, k); try { DordaLin.WEUiSound.Click(); } catch { } }
        listening = null;
    }

    // One quality slider: changing it switches the profile to Custom so it stays.
    private bool Adv(string label, string about, string key, float def, float min, float max, Func<float, string> show, float step = 0)
    {
        // Reads the stored level value, or def when none is stored. Slider edits only this local,
        // so a change is stored only through SetAdv below.
        float v = WEPerfMode.Adv(key, def);
        if (!Slider(label, about, ref v, min, max, show)) return false;
        // Snaps to the step. For view distance with step 10, a drag giving 347.3 becomes 350.
        if (step > 0) v = Mathf.Round(v / step) * step;
        // Clamped after snapping, so rounding cannot push the value outside min..max.
        WEPerfMode.SetAdv(key, Mathf.Clamp(v, min, max));
        return true;
    }

    private bool GraphicsTab()
    {
        bool c = false;
        bool mobile = Application.isMobilePlatform;
        int gfx = WEPerfMode.Gfx;
        // The tier name is shown in the profile description and reflects the level actually in
        // use.
        string tier = WEPerfMode.TierNames[WEPerfMode.Tier];   // "Custom: X" while tuned by hand
        if (Choice("Graphics profile",
            (gfx == 0 ? "AUTO picked " + tier + " for your " + (mobile ? "phone" : "PC") + " and adapts while you play. " : "Now: " + tier + ". ")
            + "LOW = smooth on weak " + (mobile ? "phones" : "PCs") + ", ULTRA = everything at its best.",
            WEPerfMode.GfxNames, ref gfx))
        { WEPerfMode.Gfx = gfx; c = true; }

        // Switches and choices backed by properties are read into locals and written back only
        // when the widget reports a change.
        bool boost = WEPerfMode.Boost;
        if (Switch("FPS BOOST", "More frames now: fewer pixels, "
            + (mobile ? "no shadows" : "shorter shadows") + ", less grass and effects. Soldiers, weapons and view distance stay. Also in the pause menu.",
            ref boost))
        { WEPerfMode.Boost = boost; c = true; }

        if (mobile)
        {
            bool potato = WEPerfMode.Potato;
            if (Switch("POTATO MODE", "For weak phones: far trees, debris and grass removed, no shadows, shorter view in the fog, distant soldiers simplified. The picture stays sharp. On by itself on weak phones.", ref potato))
            { WEPerfMode.Potato = potato; c = true; }
        }

        // On phones, limits up to 60 are always listed, and higher ones only up to the screen rate
        // plus one. With a 90 Hz screen, 90 is listed and 120 is not; desktop lists every limit.
        int[] limits = WEPrefs.FrameLimits;
        List<int> shown = new List<int>();
        int screenHz = WEPerfMode.ScreenHz;
        foreach (int f in limits)
        {
            // On phones, up to 60 is always offered; higher only up to the screen rate
            if (f == 0 || !mobile || f <= 60 || f <= screenHz + 1) shown.Add(f);
        }
        // IndexOf returns -1 when the saved limit is not in the filtered list, and Max turns that
        // into the first entry.
        int fi = Mathf.Max(0, shown.IndexOf(WEPrefs.FrameLimit));
        // Picking a frame rate also turns VSync off in the preferences.
        if (Choice("Frame rate", mobile
            ? "Auto: 60 fps, up to " + Mathf.Min(screenHz, 120) + " on fast phones; 30 if the phone can't keep up. 30 / 45 = steadier and cooler on weak phones."
            : "Auto: your screen rate, at least 120.",
            shown.ConvertAll(f => f > 0 ? f + " fps" : "Auto").ToArray(), ref fi))
        { WEPrefs.FrameLimit = shown[fi]; WEPrefs.VSync = false; c = true; }

        if (mobile)
        {
            bool dyn = WEPerfMode.DynamicRes;
            if (Switch("Dynamic resolution", "Draws a little fewer pixels for a moment when the phone falls behind, then comes back.", ref dyn))
            { WEPerfMode.DynamicRes = dyn; c = true; }
            bool bat = WEPerfMode.BatterySaver;
            if (Switch("Battery saver", "30 fps, no shadows, fewer pixels: the phone lasts longer and stays cooler.", ref bat))
            { WEPerfMode.BatterySaver = bat; c = true; }
            bool thermal = WEPerfMode.ThermalGuard;
            if (Switch("Thermal protection", "When the phone gets hot, the picture gets lighter before the phone slows itself down.", ref thermal))
            { WEPerfMode.ThermalGuard = thermal; c = true; }
        }

        int mon = WEPerfMode.Monitor;
        // Choosing a monitor mode also clears the older ShowFps flag.
        if (Choice("Performance monitor", "Real frames a second (and 1% slowest), CPU / GPU time, resolution, heat, ping.", new[] { "Off", "FPS", "Full" }, ref mon))
        { WEPerfMode.Monitor = mon; WEPrefs.ShowFps = false; c = true; }
        // Every control: tune each quality level by hand. Moving one switches the profile
        // to Custom (the Graphics profile choice shows which level started).
        if (gfx == 5)
        {
            // Shown only when gfx is 5. With step 10 and a maximum of 800, the label switches to
            // "Max" at 799 and above.
            c |= Adv("View distance", "How far you see. Shorter = much smoother (fog hides the edge).", "view", 300f, 60f, 800f,
                v => v >= 799f ? "Max" : Mathf.RoundToInt(v) + " m", 10f);
            if (mobile)
                c |= Adv("Render resolution", "Pixels drawn, as a share of your screen. Lower = smoother, a little blurrier.", "res", 0.75f, 0.35f, 1f, Pct, 0.05f);
            c |= Adv("Shadow distance", "How far shadows are drawn. 0 = no shadows (big gain).", "shadow", 15f, 0f, mobile ? 80f : 150f,
                v => v < 1f ? "Off" : Mathf.RoundToInt(v) + " m", 5f);
            c |= Adv("Shadow quality", "Sharp (cheaper) or soft shadows.", "shadowq", 0f, 0f, 1f, v => v < 0.5f ? "Sharp" : "Soft", 1f);
            c |= Adv("Grass and bushes", "Grass drawn around you. 0 = none (big gain on weak phones).", "grass", 30f, 0f, 100f,
                v => v < 1f ? "Off" : (v >= 99f ? "All" : Mathf.RoundToInt(v) + " m"), 5f);
            c |= Adv("Object detail", "Detail of houses, trees and soldiers in the distance.", "lod", 0.7f, 0.3f, mobile ? 2f : 3f, Pct, 0.05f);
            c |= Adv("Character detail", "Smoother bending of uniforms and gear (4 bones a vertex).", "chars", mobile ? 0f : 1f, 0f, 1f, v => v < 0.5f ? "Normal" : "Fine", 1f);
            c |= Adv("Texture quality", "Full, half or quarter size textures (less memory, fewer crashes).", "tex", 0f, 0f, 2f, v => v < 0.5f ? "Full" : (v < 1.5f ? "Half" : "Quarter"), 1f);
            // A step of 2 leaves only 0, 2 and 4, matching the three labels.
            c |= Adv("Anti-aliasing", "Smooth edges (MSAA). Costs on weak phones.", "aa", 0f, 0f, 4f, v => v < 1f ? "Off" : (v < 3f ? "2x" : "4x"), 2f);
            c |= Adv("Texture filtering", "Sharper ground at grazing angles (anisotropic).", "aniso", mobile ? 0f : 1f, 0f, 1f, v => v < 0.5f ? "Off" : "On", 1f);
            c |= Adv("Lights", "Lights drawn per object (muzzle flashes, lamps).", "lights", mobile ? 1f : 4f, 1f, 8f, v => Mathf.RoundToInt(v).ToString(), 1f);
            c |= Adv("Effects", "Smoke, dust, rain, blood and impacts on screen at the same time.", "fx", 0.7f, 0.2f, 1f, Pct, 0.05f);
            c |= Adv("Bodies kept", "Dead soldiers left on the ground.", "bodies", 12f, 4f, 24f, v => Mathf.RoundToInt(v).ToString(), 1f);
            if (!mobile)
                c |= Adv("Post-processing", "Glow, contrast and vignette (PC).", "post", 0f, 0f, 1f, v => v < 0.5f ? "Off" : "On", 1f);
        }
        // Camera shake stays with its own control (not tied to a level here).
        c |= Slider("Camera shake", "Shots and explosions shaking the view.", ref WEPrefs.CameraShake, 0f, 2f, Pct);

        if (WEPerfMode.DetectInfo.Length > 0)
            GUILayout.Label(WEPerfMode.DetectInfo, sAbout);

        // WEPerfMode.Reapply runs here, and OnGUI then also runs WEPrefs.Apply because this tab
        // returns true.
        if (c) WEPerfMode.Reapply();
        return c;
    }

    private bool InterfaceTab()
    {
        // Interface size runs from 75% to 130%; the control-hints switch exists only off mobile.
        bool c = false;
        c |= Slider("Interface size", "The battle screens, larger or smaller.", ref WEPrefs.InterfaceScale, 0.75f, 1.30f, Pct);
        c |= Switch("Hit marker", "A cross flashes when your shot hits a man.", ref WEPrefs.HitMarker);
        c |= Switch("Compass", "The bearing you look along.", ref WEPrefs.Compass);
        c |= Switch("Kill feed", "Who killed whom, top right.", ref WEPrefs.KillFeed);
        c |= Switch("Hip-fire dot", "Where the barrel points when not aiming.", ref WEPrefs.HipDot);
        if (!Application.isMobilePlatform) c |= Switch("Control hints", "The keys along the bottom of the screen.", ref WEPrefs.Hints);
        return c;
    }

    // The PC play screen: REALISTIC (a minimal style: a small ammo readout that fades,
    // a thin compass on top, a compact score, keyboard keys) or the classic look.
    private bool PcHudTab()
    {
        // Writes each choice straight to WEPcHud properties and always returns false, so OnGUI
        // does not apply preferences for this tab.
        int s = WEPcHud.Style;
        if (Choice("HUD style", "REALISTIC: minimal screen like Bodycam / Arma Reforger (small ammo readout that fades, thin compass on top, compact score, keyboard keys). CLASSIC: the previous HUD. Hold TAB in battle to see the whole HUD.", WEPcHud.StyleNames, ref s))
            WEPcHud.Style = s;
        // The fade and key-hint switches appear only while style 0 is selected.
        if (WEPcHud.Style == 0)
        {
            bool fade = WEPcHud.IdleFade;
            if (Switch("Fade when idle", "Ammo, keys and compass fade out a few seconds after the last shot, reload or turn; they come back at once.", ref fade)) WEPcHud.IdleFade = fade;
            bool keys = WEPcHud.KeyHints;
            if (Switch("Keyboard keys", "Your keys along the bottom left ([R] Reload, [B] Fire mode...), only the useful ones.", ref keys)) WEPcHud.KeyHints = keys;
        }
        bool lens = WEPcHud.Lens;
        if (Switch("Bodycam lens", "Light body-camera lens in first person: slightly curved edges and darker corners. Straight again when aiming. The view angle does not change.", ref lens)) WEPcHud.Lens = lens;
        return false;
    }

    // Weapon placement: live, first person, in battle or in the garage.
    private int wpSel;

    /// <summary>
    /// WpNames and WpMax run in parallel, eight entries each. Entry 7 is the tilt, in degrees; the
    /// others are in centimetres.
    /// </summary>
    private static readonly string[] WpNames = { "Weapon left / right", "Weapon down / up", "Weapon closer / further", "Muzzle down / up", "Stock down / up", "Muzzle left / right", "Stock left / right", "Tilt left / right" };
    private static readonly float[] WpMax = { 12f, 12f, 12f, 10f, 10f, 10f, 10f, 45f };

    /// <summary>
    /// Lets the player move the weapon in NORMAL or READY placement with eight Step rows, or reset
    /// them to the defaults, and saves the values through WEKinView whenever one changes.
    /// </summary>
    private void WeaponTab()
    {
        // In battle the weapon appears in front of you as you adjust it (an aiming
        // model, like the in-game readiness viewer). NORMAL / READY choose which
        // one is being adjusted. Rifles and machine guns.
        bool inBattle = SceneManager.GetActiveScene().name != "MainMenu";
        // The return value is ignored; wpSel is written through ref and read on the next line.
        Choice("Adjust", inBattle ? "Move your weapon as you like it: you see it at once on the right. Rifles and machine guns. Aiming does not change."
                                  : "Open this during a battle to see your weapon move while you adjust it. Rifles and machine guns. Aiming does not change.",
               new[] { "NORMAL", "READY" }, ref wpSel);
        WEKinView.PreviewReady = (wpSel == 1);
        // The rows below edit the elements of whichever array is fetched here, NORMAL for 0 and
        // READY for 1.
        float[] v = (wpSel == 0) ? WEKinView.UserN : WEKinView.UserR;
        bool c = false;
        // Each value stays within plus or minus its WpMax. The tilt moves in 1-degree steps and
        // the others in 0.5 cm steps.
        for (int i = 0; i < 8; i++)
            c |= Step(WpNames[i], ref v[i], -WpMax[i], WpMax[i], (i == 7) ? 1f : 0.5f, (i == 7) ? " deg" : " cm");
        if (GUILayout.Button(WELang.T(wpSel == 0 ? "Reset NORMAL" : "Reset READY"), sChip, GUILayout.Height(60f)) && !scrollingNow)
        {
            float[] d = (wpSel == 0) ? WEKinView.DefN : WEKinView.DefR;
            // Copies the defaults element by element into the same array the rows edit.
            for (int i = 0; i < 8; i++) v[i] = d[i];
            c = true;
        }
        if (c) WEKinView.UserSave();
    }

    // A numeric value you can change in steps: [-] value [+] and a bar to drag. For
    // placement values, where a fine step is what you want.
    private bool Step(string label, ref float v, float min, float max, float step, string unit)
    {
        // Draws a row with [-] value [+] and a bar beneath it, and returns true when the value
        // moved by a button or by a press or drag on the bar.
        GUILayout.BeginVertical(sRow);
        GUILayout.BeginHorizontal();
        GUILayout.Label(WELang.T(label), sLabel);
        GUILayout.FlexibleSpace();
        bool c = false;
        // Buttons clamp to min or max, so repeated clicks stop at the ends.
        if (GUILayout.Button("-", sChip, GUILayout.Width(70f), GUILayout.Height(48f)) && !scrollingNow)
        { v = Mathf.Max(min, v - step); c = true; }
        // Positive values get a "+" and negative ones carry their own sign. For example, -1.5 with
        // a 0.5 step shows "-1.5 cm", and a tilt of 2 shows "+2 deg".
        GUILayout.Label((v > 0.001f ? "+" : "") + v.ToString(step < 1f ? "0.0" : "0") + unit, sValue, GUILayout.Width(150f));
        if (GUILayout.Button("+", sChip, GUILayout.Width(70f), GUILayout.Height(48f)) && !scrollingNow)
        { v = Mathf.Min(max, v + step); c = true; }
        GUILayout.EndHorizontal();
        Rect r = GUILayoutUtility.GetRect(100f, 50f, GUILayout.ExpandWidth(true));
        GUILayout.EndVertical();
        float f = Mathf.InverseLerp(min, max, v);
        Rect track = new Rect(r.x, r.y + 18f, r.width, 14f);
        GUI.Box(track, GUIContent.none, sTrack);
        // A thin mark at the middle of the track, which is zero for the symmetric ranges used by
        // WeaponTab.
        GUI.DrawTexture(new Rect(track.x + track.width * 0.5f - 1f, track.y - 6f, 2f, track.height + 12f), white, ScaleMode.StretchToFill, false, 0, WEUiSkin.Muted, 0, 0);
        GUI.Box(new Rect(r.x + (r.width - 34f) * f, r.y + 3f, 34f, 44f), GUIContent.none, sThumb);
        Event e = Event.current;
        if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition) && !scrollingNow)
        {
            // The 17 units taken off are half the thumb width, so the pointer maps to the thumb
            // centre. With r.x = 0 and a width of 634, a pointer at 317 gives 0.5, and a range of
            // -12..12 yields 0.
            float g = Mathf.Lerp(min, max, Mathf.Clamp01((e.mousePosition.x - r.x - 17f) / Mathf.Max(1f, r.width - 34f)));
            // The bar snaps to the same step as the buttons.
            g = Mathf.Round(g / step) * step;
            // The event is consumed so no other control reacts to the same press.
            e.Use();
            if (!Mathf.Approximately(g, v)) { v = g; c = true; }
        }
        return c;
    }

    private bool GameTab()
    {
        bool c = false;
        // The difficulty field is passed by ref, so a new pick is stored as soon as Choice returns
        // true.
        c |= Choice("Bot difficulty (offline)", "How well the bots aim and how fast they react.", WEPrefs.DifficultyNames, ref WEPrefs.Difficulty);
        c |= Switch("Clear debris when the frame rate drops", "Spent cases and loose magazines go first.", ref WEPrefs.CleanUp);
        return c;
    }

    // ------------------------------------------------------------- widgets

    private static string Pct(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }

    /// <summary>
    /// Draws the row heading: the label, an optional value on the right (skipped when value is
    /// null) and the description below.
    /// </summary>
    private void Head(string label, string about, string value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(WELang.T(label), sLabel);
        if (value != null) GUILayout.Label(WELang.T(value), sValue, GUILayout.Width(200f));
        GUILayout.EndHorizontal();
        GUILayout.Label(WELang.T(about), sAbout);
    }

    /// <summary>
    /// A full-width slider row. It returns true only when a press or drag on the bar produces a new
    /// value, and writes that value through v without snapping.
    /// </summary>
    private bool Slider(string label, string about, ref float v, float min, float max, Func<float, string> show)
    {
        GUILayout.BeginVertical(sRow);
        Head(label, about, show(v));
        Rect r = GUILayoutUtility.GetRect(100f, 56f, GUILayout.ExpandWidth(true));
        GUILayout.EndVertical();
        float f = Mathf.InverseLerp(min, max, v);
        Rect track = new Rect(r.x, r.y + 21f, r.width, 14f);
        GUI.Box(track, GUIContent.none, sTrack);
        // The olive fill covers the track up to the current fraction, so a value at 0.5 of the
        // range fills half the track.
        GUI.DrawTexture(new Rect(track.x, track.y, track.width * f, track.height), white, ScaleMode.StretchToFill, false, 0, WEUiSkin.Olive, 0, 0);
        GUI.Box(new Rect(r.x + (r.width - 34f) * f, r.y + 6f, 34f, 44f), GUIContent.none, sThumb);
        Event e = Event.current;
        if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition) && !scrollingNow)
        {
            // Pointer x is mapped to 0..1 across the track, less the thumb width. Max(1, ...)
            // avoids dividing by zero on a very narrow rect.
            float t = Mathf.Clamp01((e.mousePosition.x - r.x - 17f) / Mathf.Max(1f, r.width - 34f));
            float n = Mathf.Lerp(min, max, t);
            e.Use();
            // Approximately keeps a press on the value's own position from being reported as a
            // change.
            if (!Mathf.Approximately(n, v)) { v = n; return true; }
        }
        return false;
    }

    /// <summary>
    /// An OFF/ON pair; the highlighted chip marks the current state.
    /// </summary>
    private bool Switch(string label, string about, ref bool v)
    {
        GUILayout.BeginVertical(sRow);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label(WELang.T(label), sLabel);
        GUILayout.Label(WELang.T(about), sAbout);
        GUILayout.EndVertical();
        GUILayout.Space(16f);
        bool nv = v;
        if (GUILayout.Button(WELang.T("OFF"), !nv ? sChipOn : sChip, GUILayout.Width(110f), GUILayout.Height(56f))) nv = false;
        if (GUILayout.Button(WELang.T("ON"), nv ? sChipOn : sChip, GUILayout.Width(110f), GUILayout.Height(56f))) nv = true;
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        // A click whose release ends a scroll drag is dropped, as is a click on the state already
        // set; a real change plays the click sound.
        if (nv == v || scrollingNow) return false;
        v = nv;
        try { DordaLin.WEUiSound.Click(); } catch { }
        return true;
    }

    /// <summary>
    /// One chip per name, with the selected index highlighted. A new pick is written through v and
    /// plays the click sound.
    /// </summary>
    private bool Choice(string label, string about, string[] names, ref int v)
    {
        GUILayout.BeginVertical(sRow);
        Head(label, about, null);
        GUILayout.BeginHorizontal();
        int nv = v;
        for (int i = 0; i < names.Length; i++)
            if (GUILayout.Button(WELang.T(names[i]), i == nv ? sChipOn : sChip, GUILayout.Height(56f), GUILayout.MinWidth(120f))) nv = i;
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        // As in Switch, a pick made while the page is scrolling is dropped.
        if (nv == v || scrollingNow) return false;
        v = nv;
        try { DordaLin.WEUiSound.Click(); } catch { }
        return true;
    }
}
