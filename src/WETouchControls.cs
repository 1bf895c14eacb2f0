/*
 * Turns touch-screen fingers and gamepad input into the shared WETouch channels (held and
 * one-frame key sets, mouse-button flags, look, move, drive, turret, scroll), which the game reads
 * in place of a keyboard and mouse. Each frame Update clears the one-frame channels and releases
 * taps queued from the previous frame. It then picks a Mode from game state, part of it read by
 * reflection, and lays out that mode's buttons. After that it runs the HUD editor, or only the pad
 * on desktop builds, or routes every touch to Began, Moved or Ended before updating gestures,
 * vehicle keys, the virtual stick and the pad. In this file, held keys and mouse buttons change
 * only through Press, Release and SetMouse, which also record the down and up edges. OnGUI draws
 * the result on repaint events, and button placement, look sensitivity and pad calibration are
 * saved in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// On-screen controls for touch screens (phones, tablets).  One place for the whole game:
/// the mode is detected from the game (menu, soldier, spectator, drone…), the UI canvases are
/// scaled to the device, and these virtual buttons send the same KeyCodes and mouse buttons as
/// a keyboard.
/// </summary>
[DefaultExecutionOrder(-32000)]
public class WETouchControls : MonoBehaviour
{
    /// <summary>
    /// Mode selects which button list Cur returns. Update works it out again every frame, and a
    /// change of value releases the buttons that leave the screen.
    /// </summary>
    enum Mode { Hidden, Menu, Soldier, Spectate, Drone, Gunner, Wheel, Map, Phone, Treat, GM, Car, CarGun }
    /// <summary>
    /// Hold keeps the key down while the finger stays on the button. Tap presses for a single frame
    /// through TapKey. Latch flips between pressed and released on each touch.
    /// </summary>
    enum Kind { Hold, Tap, Latch }
    /// <summary>
    /// Gesture states for fingers that are not on a button or the stick. Pending means a tap or a
    /// drag is not yet decided, Pointer drags with the left mouse button held, Look only turns the
    /// view, and Two means a second finger arrived while pending, which holds the right mouse
    /// button.
    /// </summary>
    enum Gesture { None, Pending, Pointer, Look, Two }

    /// <summary>
    /// Btn position: x and y are in units of u measured from a safe-area edge. A positive x counts
    /// leftward from the right edge and a negative x counts rightward from the left edge. A
    /// positive y counts up from the bottom and a negative y counts down from the top. r is the
    /// radius in units.
    /// </summary>
    class Btn
    {
        /// <summary>
        /// finger holds the id of the touch pressing the button, or -1 when none does. Began, Ended
        /// and CarKeys all test it.
        /// </summary>
        public string label; public string altLabel; public KeyCode key; public Kind kind; public float x, y, r; public bool small; public bool solo;
        /// <summary>
        /// rect is rebuilt every frame by LayoutRects in GUI coordinates. hudMode and hudVer record
        /// which mode and editor version the cached hud vector was loaded for, so Custom reads
        /// PlayerPrefs again only when one of them changes.
        /// </summary>
        public Rect rect; public bool latched; public int finger = -1; public int shape = -1; public int hudMode = -1; public int hudVer = -1;
        public Vector4 hud = new Vector4(0, 0, 1, 1); // x,y offset (fraction of screen), scale, alpha — edited by hand
        /// <summary>
        /// small is derived from the radius: 0.38 or 0.42 gives the smaller label style, while 0.45
        /// and above get the normal one.
        /// </summary>
        public Btn(string l, KeyCode k, Kind kd, float x, float y, float r = 0.5f) { label = l; key = k; kind = kd; this.x = x; this.y = y; this.r = r; small = r < 0.45f; }
    }

    /// <summary>
    /// PlayerPrefs key for the look sensitivity that ChangeSens stores and Awake loads.
    /// </summary>
    const string SensPref = "dw.touch.sens";
    /// <summary>
    /// editFinger encodes what the editing finger drags: its own fingerId means a button, -2 - id
    /// the size bar, and this constant minus id the opacity bar, with -1 meaning nothing. OnGUI
    /// also uses the value as its GUI depth.
    /// </summary>
    const int AlphaFinger = -1000;

    /// <summary>
    /// Single instance created by Boot. The static helpers check it before use and do nothing, or
    /// return a default, when it is missing.
    /// </summary>
    static WETouchControls inst;
    /// <summary>
    /// Lists per mode, built once in BuildLayouts. The online lists come from FindAll, so they
    /// reference the same Btn objects as these lists; only the online TEL button is a separate
    /// instance.
    /// </summary>
    readonly Dictionary<Mode, List<Btn>> layouts = new Dictionary<Mode, List<Btn>>();
    readonly Dictionary<Mode, List<Btn>> layoutsMP = new Dictionary<Mode, List<Btn>>(); // same, minus what's off-limits in online games
    /// <summary>
    /// Extra keys and settings shown in the pull-out panel. Their rects are set by LayoutRects only
    /// while the panel is open.
    /// </summary>
    readonly List<Btn> drawer = new List<Btn>();
    /// <summary>
    /// Keys pressed by TapKey, each paired with the frame number at which Update releases it.
    /// </summary>
    readonly List<KeyValuePair<KeyCode, int>> pendingUp = new List<KeyValuePair<KeyCode, int>>();
    /// <summary>
    /// Labels the bunker still allows. "FEU " with a trailing space is a separate button from
    /// "FEU", so both are listed.
    /// </summary>
    static readonly HashSet<string> BunkerKeep = new HashSet<string>
        { "II", "FEU", "FEU ", "VISER", "RECH.", "ACCR.", "COURIR", "UTILISER", "LEAN L", "LEAN R",
          "1", "2", "3", "EMOTE", "TEL", "SOUFFLE" };
    // Buttons only the driver uses; passengers don't get them
    static readonly HashSet<string> CarDriveOnly = new HashSet<string> { "VEH L", "VEH R", "GAZ", "FREIN", "HELI H", "HELI B" };
    /// <summary>
    /// bunkerSrc remembers which source list bunkerBtns was filtered from, so the filter runs again
    /// only when Cur starts returning a different list.
    /// </summary>
    List<Btn> bunkerSrc, bunkerBtns;      // cached filtered list for the bunker layout
    /// <summary>
    /// Filtered copies of the car list for helicopters, ground vehicles and passengers, rebuilt by
    /// CarButtons when carSrc no longer matches the source list.
    /// </summary>
    List<Btn> carSrc, carGround, carHeli, carPass; // cached filters per situation

    /// <summary>
    /// lastMode lets Update notice a mode switch and call ResetAll once.
    /// </summary>
    Mode mode = Mode.Menu, lastMode = Mode.Menu;
    bool drawerOpen;
    Rect drawerToggle;
    /// <summary>
    /// Touch that owns the virtual stick, or -1. joyOrigin and joyPos are in screen pixels with the
    /// origin at the bottom left, as in Touch.position.
    /// </summary>
    int joyFinger = -1;
    Vector2 joyOrigin, joyPos;
    Gesture gesture;
    float gestureStart;
    Vector2 gestureStartPos;
    float lastPinch;
    bool tapUpNextFrame;
    /// <summary>
    /// Ids of fingers not on a button or the stick, in the order they landed. The first two feed
    /// the pinch distance, and the first one alone turns the view in Look.
    /// </summary>
    readonly List<int> free = new List<int>();
    /// <summary>
    /// Look sensitivity multiplier, kept between 0.2 and 4 by ChangeSens.
    /// </summary>
    float sens = 1f;
    Texture2D circle, ring;
    readonly Texture2D[] shapeFill = new Texture2D[4];
    readonly Texture2D[] shapeLine = new Texture2D[4];
    GUIStyle label, smallLabel, hint;
    /// <summary>
    /// Layout unit in pixels, set in Update: 12% of the shorter screen side, but never less than
    /// 48.
    /// </summary>
    float u;
    /// <summary>
    /// Safe area for this frame. The code treats it as bottom-left-origin pixels and converts to
    /// GUI space with Screen.height - y.
    /// </summary>
    Rect safe;
    /// <summary>
    /// Types resolved by name in Awake, which may be null. Instances are looked up every 0.5 s by
    /// DetectMode, and Get reads their members.
    /// </summary>
    Type tDirector, tDrone, tWheel, tMenu;
    UnityEngine.Object director, droneObj, wheelObj, menuObj;
    float nextLookup;
    /// <summary>
    /// Throttle state for FitCanvases. It holds the next check time, the time of the last scene or
    /// size change, and the scene handle, scene count and screen size last seen.
    /// </summary>
    float nextScaler, scalerSince;
    int scalerScene = -1, scalerCount = -1, scalerW = -1, scalerH = -1;

    /// <summary>
    /// Set from outside to enter the layout editor. While it is true Update runs EditStep instead
    /// of touch and pad input, and EditStep clears it on Done.
    /// </summary>
    public static bool Editing;
    /// <summary>
    /// Raised after each editor write. Every Btn whose hudVer differs reloads its hud vector from
    /// PlayerPrefs in Custom.
    /// </summary>
    static int hudVer;
    Btn editing;
    int editFinger = -1;
    Vector2 grabOffset;
    Rect doneRect, resetRect, sizeRect, alphaRect;

    /// <summary>
    /// Compared with lastPadTime: the more recent of the two decides whether PadInUse hides the
    /// touch controls.
    /// </summary>
    float lastTouchTime;
    /// <summary>
    /// padRun is the pad's run toggle, sent as LeftShift. padM0 and padM1 remember the mouse state
    /// the pad last set, so SetMouse is called only on a change.
    /// </summary>
    bool padRun, padM0, padM1;
    float padPrevDx;
    /// <summary>
    /// Keys the pad held last frame and keys wanted this frame. Their difference gives the Press
    /// and Release calls at the end of Pad.
    /// </summary>
    readonly HashSet<KeyCode> padHeld = new HashSet<KeyCode>();
    readonly HashSet<KeyCode> padNow = new HashSet<KeyCode>();
    float lastPadTime = -100f;
    /// <summary>
    /// Raw pad buttons: 0 south, 1 east, 2 west, 3 north, 4 and 5 shoulders, 6 select, 7 start, 8
    /// left stick click, 9 right stick click.
    /// </summary>
    readonly bool[] padBtns = new bool[12];
    readonly bool[] padSlot = new bool[14];
    readonly bool[] padSlotWas = new bool[14];
    /// <summary>
    /// Which legacy axis names Ax reads: 0 tries "WE_AXIS_n", 1 tries "DW_AXIS_n", 2 means neither
    /// is defined, so Ax returns 0.
    /// </summary>
    static int axName;
    /// <summary>
    /// Snapshot of the pad, published by Pad each frame for other code. PadR has up as positive y.
    /// </summary>
    public static Vector2 PadL, PadR, PadDpad;
    public static float PadLT, PadRT;
    public static bool PadA, PadB, PadX, PadY, PadLB, PadRB;
    public static Vector2 PadCursorPos;
    public static bool PadCursorShown;
    /// <summary>
    /// Time Select was pressed, or -1 while it is up. selDone blocks a second toggle during the
    /// same long press.
    /// </summary>
    float selDown = -1f;
    bool selDone;
    bool padAWas, padBWas;
    float curDx, curDy;
    /// <summary>
    /// PadPresent caches its device scan for 2 s in these statics.
    /// </summary>
    static float padCheckAt = -10f;
    static bool padPresent;

    // Pad calibration: per channel (axis or -(button+1), sign, rest value, span)
    Vector4[] cal;
    /// <summary>
    /// True when the calibration came from the "we.pad.cal2" key or a finished calibration run.
    /// Only then does it override the sticks of an Input System pad.
    /// </summary>
    bool calAll;
    /// <summary>
    /// -1 when idle, 0 while sampling the resting state, 1 to 4 for the steps listed in CalText.
    /// Any value of 0 or more shows the dialog and blocks pad output.
    /// </summary>
    int calStep = -1;
    float calHold, calStepAt;
    bool calWaitRelease;
    /// <summary>
    /// Resting values of legacy axes 1 to 20. Index 0 is unused because axis numbers start at 1.
    /// </summary>
    float[] calBase = new float[21];
    readonly bool[] calBtnBase = new bool[20];
    /// <summary>
    /// Indexed by calStep, from 0 for the rest sample to 4 for stick down.
    /// </summary>
    static readonly string[] CalText = { "Don't touch the gamepad...", "Press the RIGHT trigger (RT) all the way and hold it",
        "Press the LEFT trigger (LT) all the way and hold it", "Push the RIGHT stick to the RIGHT", "Push the RIGHT stick DOWN" };
    /// <summary>
    /// Calibration result being built. Slot 0 is right stick X, 1 right stick Y, 2 the right
    /// trigger, 3 the left trigger.
    /// </summary>
    Vector4[] calNew;
    bool calFailed;
    float calDoneUntil;
    /// <summary>
    /// Device id the rest check last started for. -1 makes the next call start a new check.
    /// </summary>
    int padRestDev = -1;
    float padRestT0, padRestStableT;
    Vector2 padRestRs;
    bool padRestBadX, padRestBadY;
    float padHintUntil;
    bool padHintShown;
    int legacyDev = 1000;
    float legacyDevAt = -10f;

    /// <summary>
    /// Icon textures by resource name. A failed load is stored as null, so it is not tried again.
    /// </summary>
    static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, Texture2D> carIcons = new Dictionary<string, Texture2D>();

    /// <summary>The buttons of the current screen: the layout, minus what the game doesn't accept
    /// at the moment (in the bunker only the buttons listed in BunkerKeep).
    /// Inside a car: driving buttons for the driver, the rest for passengers.</summary>
    List<Btn> Cur
    {
        // Picks the online or offline set, then narrows it for a car or for the bunker. The
        // filtered lists are cached, so the getter can run several times per frame without
        // allocating.
        get
        {
            // Indexing throws for a mode missing from the dictionary. BuildLayouts fills every
            // Mode in both sets.
            var all = (WENet.Active ? layoutsMP : layouts)[mode];
            if (mode == Mode.Car) return CarButtons(all);
            if (mode != Mode.Soldier || !WEBunker.On) return all;
            // Compares references, not contents, so the filter runs again only when the source
            // list itself changes, for example when going online swaps in the layoutsMP list.
            if (!ReferenceEquals(bunkerSrc, all))
            {
                bunkerSrc = all;
                bunkerBtns = all.FindAll(b => BunkerKeep.Contains(b.label));
            }
            return bunkerBtns;
        }
    }

    /// <summary>
    /// Builds three views of the car list the first time a given list arrives. It then chooses
    /// between them each call from the seat and the vehicle kind.
    /// </summary>
    List<Btn> CarButtons(List<Btn> l)
    {
        if (!ReferenceEquals(carSrc, l))
        {
            // carHeli is the source list itself, with nothing removed.
            carSrc = l;
            // Helicopters keep the altitude buttons; ground vehicles drop them.
            carHeli = l;
            // Ground vehicles lose only the two altitude buttons.
            carGround = l.FindAll(b => b.label != "HELI H" && b.label != "HELI B");
            carPass = l.FindAll(b => !CarDriveOnly.Contains(b.label));
        }
        // Any seat other than 0 gets the passenger list, which drops every label in CarDriveOnly.
        if (WENet.MySeat != 0) return carPass;
        var veh = WENet.MyVehicle;
        var car = veh ? veh.GetComponent<WECar>() : null;
        // With no vehicle, no WECar component or no kind, the ground list is used.
        return car != null && car.Kind != null && car.Kind.Heli ? carHeli : carGround;
    }

    /// <summary>True while the vehicle controls are on screen (touch devices only).</summary>
    public static bool VehicleHud
    { get { return inst && !WETouchControls.Desktop && (inst.mode == Mode.Car || inst.mode == Mode.CarGun); } }

    /// <summary>
    /// True only for non-mobile players. The editor counts as not desktop, so editor play runs the
    /// touch path.
    /// </summary>
    public static bool Desktop { get { return !Application.isMobilePlatform && !Application.isEditor; } }

    /// <summary>
    /// Runs before the first scene loads. The object survives scene changes, and the guard on inst
    /// keeps it to one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (inst != null) return;
        // Batch mode gets no object at all, so every static helper sees inst as missing.
        if (Application.isBatchMode) return;
        var go = new GameObject("DW Touch Controls");
        UnityEngine.Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<WETouchControls>();
        // Desktop builds keep the component so Pad still runs, but skip the touch and screen
        // settings below.
        if (Desktop) return;
        Input.multiTouchEnabled = true;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        // A frame-rate cap is set only when none is set already.
        if (Application.targetFrameRate <= 0) Application.targetFrameRate = 60;
        if (Application.isMobilePlatform) WEScreen.Native();
    }

    /// <summary>
    /// Sets matchWidthOrHeight on every ScaleWithScreenSize canvas scaler. A new scene, a new scene
    /// count or a new screen size triggers a check at once; otherwise checks are throttled.
    /// </summary>
    void FitCanvases()
    {
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        int h = scene.handle, c = UnityEngine.SceneManagement.SceneManager.sceneCount;
        // A new scene or screen size is handled right away, otherwise only now and then
        if (h != scalerScene || c != scalerCount || Screen.width != scalerW || Screen.height != scalerH)
        {
            // Records the new state and restarts the settle timer that the interval below depends
            // on.
            scalerScene = h; scalerCount = c; scalerW = Screen.width; scalerH = Screen.height;
            scalerSince = Time.unscaledTime;
        }
        else if (Time.unscaledTime < nextScaler) return;
        // Once a play mode has settled, a check every 5 s is enough
        bool stillFps = mode == Mode.Soldier || mode == Mode.Spectate || mode == Mode.Drone || mode == Mode.Gunner || mode == Mode.GM || mode == Mode.Wheel;
        // Example: in Soldier mode, more than 10 s after the last scene or size change, the next
        // check is 5 s away; in menus, or right after a change, it is 0.5 s away.
        nextScaler = Time.unscaledTime + (stillFps && Time.unscaledTime - scalerSince > 10f ? 5f : 0.5f);
        // Wider than 16:9: match the height, otherwise the width
        float match = (float)Screen.width / Mathf.Max(1, Screen.height) > 16f / 9f ? 1 : 0;
        // A scaler is written only when its value differs, which avoids needless canvas rebuilds.
        foreach (var s in FindObjectsOfType<UnityEngine.UI.CanvasScaler>())
            if (s.uiScaleMode == UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize && s.matchWidthOrHeight != match)
                s.matchWidthOrHeight = match;
    }

    /// <summary>
    /// Loads sensitivity and calibration, builds the drawing textures and the reflection types,
    /// then the layouts. Each load is wrapped, so a bad stored value leaves the defaults in place.
    /// </summary>
    void Awake()
    {
        // Turns off the GUILayout pass. OnGUI below uses only fixed rects.
        useGUILayout = false;
        try { sens = PlayerPrefs.GetFloat(SensPref, 1f); } catch { }
        try { LoadCalib(); } catch { cal = null; }
        circle = MakeCircle(128, false);
        ring = MakeCircle(128, true);
        // Fills the four button shapes, each as a filled and an outline texture, indexed by
        // Btn.shape.
        for (int k = 0; k < 4; k++) { shapeFill[k] = MakeShape(128, k, false); shapeLine[k] = MakeShape(128, k, true); }
        // Each type may come back null. Get and DetectMode check for null, so a missing type only
        // removes that mode check.
        tDirector = FindType("DordaLin.WEBattle");
        tDrone = FindType("DordaLin.WEDroneCam");
        tWheel = FindType("DordaLin.CommandWheel");
        tMenu = FindType("DordaLin.WEGameState");
        BuildLayouts();
    }

    // ------------------------------------------------------------------
    // Types and members — resolved once by reflection, everything is optional
    // ------------------------------------------------------------------

    static Type FindType(string full)
    {
        // Returns the type from the first loaded assembly that defines this full name, or null.
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = a.GetType(full, false);
            if (t != null) return t;
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Layouts
    // ------------------------------------------------------------------

    string HudKey(Btn b)
    { return "we.hud." + mode + "." + b.label.Replace(' ', '_'); }

    /// <summary>Every PlayerPrefs key the button editor can write, for all layouts.</summary>
    public static System.Collections.Generic.IEnumerable<string> HudSaveKeys()
    {
        // Without an instance there is nothing to list. Most buttons sit in both sets, so the same
        // key can be yielded twice.
        if (!inst) yield break;
        // The local name hides the field of the same name; both dictionaries of the instance are
        // walked.
        foreach (var layouts in new[] { inst.layouts, inst.layoutsMP })
            foreach (var kv in layouts)
                foreach (var b in kv.Value)
                {
                    // Same key as HudKey, built from the dictionary's mode, for example
                    // "we.hud.Soldier.LEAN_L" followed by ".x", ".y", ".s" or ".a".
                    string k = "we.hud." + kv.Key + "." + b.label.Replace(' ', '_');
                    yield return k + ".x"; yield return k + ".y";
                    yield return k + ".s"; yield return k + ".a";
                }
    }

    /// <summary>The same button, moved and resized (saved on the device).</summary>
    Rect Custom(Btn b, Rect r)
    {
        // Reloads the saved offset, scale and alpha when the button was last loaded for another
        // mode or before the latest hudVer bump. Missing keys give no move, scale 1 and full
        // opacity.
        if (b.hudMode != (int)mode || b.hudVer != hudVer)
        {
            string k = HudKey(b);
            b.hud = new Vector4(PlayerPrefs.GetFloat(k + ".x", 0), PlayerPrefs.GetFloat(k + ".y", 0),
                PlayerPrefs.GetFloat(k + ".s", 1), PlayerPrefs.GetFloat(k + ".a", 1));
            b.hudMode = (int)mode; b.hudVer = hudVer;
        }
        float ox = b.hud.x, oy = b.hud.y, sc = b.hud.z;
        // An unmoved, unscaled button keeps its default rect as is, without the screen clamp
        // below.
        if (ox == 0 && oy == 0 && sc == 1) return r;
        // Offsets are fractions of the screen. Example: an x offset of 0.1 on a 2000 px wide
        // screen moves the centre 200 px to the right.
        Vector2 c = r.center + new Vector2(ox * Screen.width, oy * Screen.height);
        // The stored scale is clamped to 0.5 to 2 here as well. Example: 1.5 on a 170 px button
        // gives 255 px.
        Vector2 s = r.size * Mathf.Clamp(sc, 0.5f, 2f);
        // Keeps the whole button on screen by clamping its centre at least half a size from each
        // edge.
        c.x = Mathf.Clamp(c.x, s.x * 0.5f, Screen.width - s.x * 0.5f);
        c.y = Mathf.Clamp(c.y, s.y * 0.5f, Screen.height - s.y * 0.5f);
        return new Rect(c - s * 0.5f, s);
    }

    /// <summary>
    /// One editor frame. It places the Done and Default buttons near the top centre and the size
    /// and opacity bars under them, then handles the touches that begin, move and end.
    /// </summary>
    void EditStep(List<Btn> buttons)
    {
        float u0 = u * 1.6f;
        doneRect = new Rect(Screen.width * 0.5f - u0 * 1.1f, safe.yMin + u * 0.15f + Screen.height - safe.yMax, u0, u * 0.6f);
        resetRect = new Rect(Screen.width * 0.5f + u0 * 0.1f, doneRect.y, u0, u * 0.6f);
        sizeRect = new Rect(Screen.width * 0.5f - u * 3f, doneRect.yMax + u * 0.25f, u * 6f, u * 0.48f);
        alphaRect = new Rect(sizeRect.x, sizeRect.yMax + u * 0.15f, sizeRect.width, sizeRect.height);
        for (int i = 0; i < Input.touchCount; i++)
        {
            var t = Input.GetTouch(i);
            // Touch positions are flipped to GUI space to match the rects.
            Vector2 p = new Vector2(t.position.x, Screen.height - t.position.y);
            if (t.phase == UnityEngine.TouchPhase.Began)
            {
                // Done leaves editing and saves the preferences. It returns at once, so the other
                // touches of this frame are ignored.
                if (doneRect.Contains(p)) { Editing = false; editing = null; PlayerPrefs.Save(); return; }
                // Default deletes the saved keys only for the buttons of the current screen. The
                // hudVer bump makes them snap back on the next layout.
                if (resetRect.Contains(p))
                    { foreach (var b in buttons) { string k = HudKey(b); PlayerPrefs.DeleteKey(k + ".x"); PlayerPrefs.DeleteKey(k + ".y"); PlayerPrefs.DeleteKey(k + ".s"); PlayerPrefs.DeleteKey(k + ".a"); } PlayerPrefs.Save(); hudVer++; editing = null; }
                else if (editing != null && sizeRect.Contains(p)) { editFinger = -2 - t.fingerId; SetSize(p); }
                else if (alphaRect.Contains(p)) { editFinger = AlphaFinger - t.fingerId; SetAlpha(p, buttons); }
                else
                {
                    editing = null;
                    // Searches from the end, so the button drawn last, which is on top, wins where
                    // buttons overlap.
                    for (int k = buttons.Count - 1; k >= 0; k--)
                        if (buttons[k].rect.Contains(p)) { editing = buttons[k]; grabOffset = p - buttons[k].rect.center; editFinger = t.fingerId; break; }
                }
            }
            else if (t.phase == UnityEngine.TouchPhase.Moved || t.phase == UnityEngine.TouchPhase.Stationary)
            {
                // The size and opacity drags follow their own finger codes, whether or not the
                // finger is still over the bar.
                if (editFinger == -2 - t.fingerId) SetSize(p);
                else if (editFinger == AlphaFinger - t.fingerId) SetAlpha(p, buttons);
                else if (editing != null && t.fingerId == editFinger)
                {
                    // delta from default position as a fraction of the screen
                    var d0 = Place(editing.x, editing.y, editing.r);
                    // grabOffset keeps the point where the finger first gripped the button, so the
                    // button does not jump to centre under the finger.
                    Vector2 c = p - grabOffset;
                    string k = HudKey(editing);
                    // Stored relative to the default centre from Place. Example: default centre x
                    // 1800, new centre x 1700, screen 2000 wide, gives -0.05.
                    PlayerPrefs.SetFloat(k + ".x", (c.x - d0.center.x) / Screen.width);
                    PlayerPrefs.SetFloat(k + ".y", (c.y - d0.center.y) / Screen.height);
                    // Every frame of a drag bumps hudVer, so Custom reloads all buttons from
                    // PlayerPrefs. The values are written to disk only on Done or Default.
                    hudVer++;
                }
            }
            else if (t.fingerId == editFinger || editFinger == -2 - t.fingerId || editFinger == AlphaFinger - t.fingerId) editFinger = -1;
        }
    }

    /// <summary>
    /// Does nothing when no button is selected.
    /// </summary>
    void SetSize(Vector2 p)
    {
        if (editing == null) return;
        // Maps the finger across the bar to 0..1. Example: the middle of the bar gives 0.5, then
        // Lerp gives a scale of 1.25.
        float v = Mathf.Clamp01((p.x - sizeRect.x) / sizeRect.width);
        PlayerPrefs.SetFloat(HudKey(editing) + ".s", Mathf.Lerp(0.5f, 2f, v)); hudVer++;
    }

    // Transparency of the buttons: one button selected -> that one, otherwise all of them
    void SetAlpha(Vector2 p, List<Btn> buttons)
    {
        // The opacity range is 0.15 to 1. Example: a finger at the middle of the bar gives 0.575.
        float v = Mathf.Lerp(0.15f, 1f, Mathf.Clamp01((p.x - alphaRect.x) / alphaRect.width));
        if (editing != null) PlayerPrefs.SetFloat(HudKey(editing) + ".a", v);
        else foreach (var b in buttons) PlayerPrefs.SetFloat(HudKey(b) + ".a", v);
        hudVer++;
    }

    /// <summary>
    /// Draws a titled bar with a percentage and an 8 px marker at the value's place in lo..hi.
    /// </summary>
    void Bar(Rect r, string title, float value, float lo, float hi, GUIStyle st)
    {
        GUI.Box(r, title + "  " + Mathf.RoundToInt(value * 100) + " %", st);
        // Example: a size of 1 in 0.5..2 places the marker a third of the way along and reads "100
        // %".
        float cur = Mathf.InverseLerp(lo, hi, value);
        GUI.color = new Color(0.55f, 0.8f, 0.4f, 0.9f);
        GUI.DrawTexture(new Rect(r.x + cur * r.width - 4, r.y, 8, r.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// Draws the editor layer: a frame around the selected button, Done and Default, then either
    /// the two bars or a hint with the average opacity bar.
    /// </summary>
    void EditGUI()
    {
        var big = new GUIStyle(GUI.skin.box) { fontSize = Mathf.RoundToInt(u * 0.26f), alignment = TextAnchor.MiddleCenter };
        if (editing != null)
        {
            GUI.color = new Color(0.55f, 0.85f, 0.4f, 0.8f);
            // The frame is 3 px thick and drawn just outside the rect as four strips.
            var r = editing.rect; float t = 3f;
            GUI.DrawTexture(new Rect(r.x - t, r.y - t, r.width + 2 * t, t), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - t, r.yMax, r.width + 2 * t, t), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - t, r.y, t, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x + r.width, r.y, t, r.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        GUI.Box(doneRect, WELang.T("DONE"), big);
        GUI.Box(resetRect, WELang.T("DEFAULT"), big);
        var small = new GUIStyle(big) { fontSize = Mathf.RoundToInt(u * 0.2f) };
        if (editing != null)
        {
            Bar(sizeRect, WELang.T("Size"), editing.hud.z, 0.5f, 2f, small);
            Bar(alphaRect, WELang.T("Opacity"), editing.hud.w, 0.15f, 1f, small);
        }
        else
        {
            GUI.Box(new Rect(sizeRect.x - u, sizeRect.y, sizeRect.width + 2 * u, sizeRect.height), WELang.T("Drag a button to move it, then use the bars to resize it"), small);
            // Without a selection, moving the bar moves all the buttons of the current screen
            float sum = 0; int n = 0;
            // Average opacity of the current screen. An empty screen shows 1.
            foreach (var b in Cur) { sum += b.hud.w; n++; }
            Bar(alphaRect, WELang.T("Opacity of all buttons"), n > 0 ? sum / n : 1f, 0.15f, 1f, small);
        }
    }

    /// <summary>
    /// Builds every layout from fixed positions, then derives the online copies, adds TEL, moves
    /// some buttons with the override tables, and fills the drawer. baseLayout returns new Btn
    /// objects on each call, so the same label in two modes never shares press state.
    /// </summary>
    void BuildLayouts()
    {
        // Common base: pause and bag
        Func<List<Btn>> baseLayout = () => new List<Btn> {
            new Btn("II", KeyCode.Escape, Kind.Tap, -0.6f, -0.6f, 0.38f),
            new Btn("SAC", KeyCode.O, Kind.Tap, -5.1f, -0.6f, 0.38f)
        };
        // Soldier on foot
        var bs = baseLayout();
        // The soldier positions given here are partly replaced by the "at" table further down.
        foreach (var b in new[] {
            new Btn("FEU", KeyCode.Mouse0, Kind.Hold, 1.5f, 1.9f, 0.85f),
            new Btn("FEU ", KeyCode.Mouse0, Kind.Hold, -1f, -2f, 0.6f),
            new Btn("VISER", KeyCode.Mouse1, Kind.Hold, 3.1f, 1.0f, 0.55f), // aim down sights
            new Btn("SOUFFLE", KeyCode.F7, Kind.Hold, 4.3f, 0.75f, 0.4f), // hold breath to aim
            new Btn("SAUT", KeyCode.Space, Kind.Hold, 0.9f, 3.6f, 0.5f), // jump
            new Btn("RECH.", KeyCode.R, Kind.Tap, 3.0f, 2.5f, 0.45f), new Btn("ACCR.", KeyCode.LeftControl, Kind.Hold, 2.2f, 3.9f, 0.45f),
            new Btn("LEAN L", KeyCode.F13, Kind.Hold, 4.2f, 4.9f, 0.4f), new Btn("LEAN R", KeyCode.F14, Kind.Hold, 3.1f, 4.9f, 0.4f),
            new Btn("COURIR", KeyCode.LeftShift, Kind.Latch, -1.9f, 4.4f, 0.45f),
            new Btn("UTILISER", KeyCode.E, Kind.Tap, 4.3f, 1.9f, 0.45f), new Btn("GRENADE", KeyCode.G, Kind.Tap, 4.1f, 3.3f, 0.42f), new Btn("PANSEMENT 4", KeyCode.Alpha4, Kind.Tap, 0.6f, -1.6f, 0.4f), new Btn("TIR B", KeyCode.B, Kind.Tap, 3.3f, -1.6f, 0.38f), new Btn("PRÊT", KeyCode.Y, Kind.Tap, 4.2f, -1.6f, 0.38f),
            new Btn("LEVER", KeyCode.Z, Kind.Tap, 5.1f, -1.6f, 0.38f), new Btn("DRONE X", KeyCode.X, Kind.Tap, 6.0f, -1.6f, 0.38f), new Btn("CARTE", KeyCode.M, Kind.Tap, 6.9f, -1.6f, 0.38f),
            new Btn("1", KeyCode.Alpha1, Kind.Tap, 0.6f, -2.5f, 0.3f), new Btn("2", KeyCode.Alpha2, Kind.Tap, 1.3f, -2.5f, 0.3f), new Btn("3", KeyCode.Alpha3, Kind.Tap, 2.0f, -2.5f, 0.3f),
            new Btn("PELLE", KeyCode.Period, Kind.Tap, 3.8f, -2.5f, 0.34f), new Btn("EMOTE", KeyCode.Comma, Kind.Tap, 4.7f, -2.5f, 0.34f), new Btn("CONNECT", KeyCode.Semicolon, Kind.Tap, 5.6f, -2.5f, 0.34f), new Btn("LAMPE", KeyCode.Quote, Kind.Tap, 6.5f, -2.5f, 0.34f), new Btn("RENDRE", KeyCode.F15, Kind.Tap, 3.75f, -2.4f, 0.38f),
            new Btn("REC", KeyCode.F10, Kind.Tap, -5.1f, -0.6f, 0.38f), new Btn("VN", KeyCode.F11, Kind.Tap, 4.65f, -2.4f, 0.38f),
        }) bs.Add(b);
        // Soldier layout; the online copy is derived below.
        layouts[Mode.Soldier] = bs;
        // Spectator layout.
        var bw = baseLayout();
        foreach (var b in new[] {
            new Btn("PRENDRE F", KeyCode.F, Kind.Tap, 1.4f, 1.6f, 0.65f), new Btn("SUIVRE C", KeyCode.C, Kind.Tap, 2.9f, 1.0f, 0.5f),
            new Btn("MONTER E", KeyCode.E, Kind.Hold, 0.8f, 3.3f, 0.45f), new Btn("DESC. Q", KeyCode.Q, Kind.Hold, 2.0f, 3.3f, 0.45f), new Btn("RAPIDE", KeyCode.LeftShift, Kind.Hold, -1.9f, 4.4f, 0.45f),
            new Btn("CARTE", KeyCode.M, Kind.Tap, 0.6f, -1.6f, 0.38f)
        }) bw.Add(b);
        // Spectate also runs the virtual stick and the gesture camera.
        layouts[Mode.Spectate] = bw;
        var bd = baseLayout();
        foreach (var b in new[] {
            new Btn("EXPLOSER", KeyCode.Mouse0, Kind.Hold, 1.5f, 1.9f, 0.8f),
            new Btn("MONTÉE", KeyCode.Space, Kind.Hold, 3.0f, 2.6f, 0.5f), new Btn("DESCENTE", KeyCode.LeftControl, Kind.Hold, 3.0f, 1.2f, 0.5f), new Btn("TURBO", KeyCode.LeftShift, Kind.Hold, -1.9f, 4.4f, 0.45f), new Btn("LÂCHER X", KeyCode.X, Kind.Tap, 5.4f, -1.6f, 0.38f), new Btn("CONNECT", KeyCode.Semicolon, Kind.Tap, 6.4f, -1.6f, 0.38f)
        }) bd.Add(b);
        layouts[Mode.Drone] = bd;
        // Gunner layout. The two zoom buttons have no key; Update turns holding them into scroll.
        var bg = baseLayout();
        foreach (var b in new[] {
            new Btn("FEU", KeyCode.Mouse0, Kind.Hold, 1.5f, 1.9f, 0.85f),
            new Btn("SORTIR", KeyCode.Mouse1, Kind.Tap, 3.1f, 1.0f, 0.5f), new Btn("MODE N", KeyCode.N, Kind.Tap, 3.0f, 2.5f, 0.45f),
            new Btn("ZOOM +", KeyCode.None, Kind.Hold, 0.8f, 3.6f, 0.42f), new Btn("ZOOM -", KeyCode.None, Kind.Hold, 2.0f, 3.9f, 0.42f),
        }) bg.Add(b);
        // Gunner mode gets no virtual stick, since JoystickActive leaves it out.
        layouts[Mode.Gunner] = bg;
        // Driving
        layouts[Mode.Car] = new List<Btn> {
            new Btn("II", KeyCode.Escape, Kind.Tap, -0.6f, -0.6f, 0.38f), new Btn("UTILISER", KeyCode.E, Kind.Tap, 1.75f, 2.75f, 0.45f),
            new Btn("VEH L", KeyCode.None, Kind.Hold, -1.0f, 1.2f, 0.62f), new Btn("VEH R", KeyCode.None, Kind.Hold, -2.45f, 1.2f, 0.62f),
            new Btn("FREIN", KeyCode.None, Kind.Hold, 2.45f, 1.2f, 0.62f), new Btn("GAZ", KeyCode.None, Kind.Hold, 1.0f, 1.2f, 0.62f),
            new Btn("HELI H", KeyCode.Space, Kind.Hold, 3.9f, 2.5f, 0.5f), new Btn("HELI B", KeyCode.LeftControl, Kind.Hold, 3.9f, 1.2f, 0.5f)
        };
        // Passenger gunner seat: the same steering buttons turn the turret through CarKeys instead
        // of steering.
        layouts[Mode.CarGun] = new List<Btn> {
            new Btn("II", KeyCode.Escape, Kind.Tap, -0.6f, -0.6f, 0.38f), new Btn("UTILISER", KeyCode.E, Kind.Tap, 4.3f, 1.9f, 0.45f),
            new Btn("VEH L", KeyCode.None, Kind.Hold, -1.0f, 1.2f, 0.62f), new Btn("VEH R", KeyCode.None, Kind.Hold, -2.45f, 1.2f, 0.62f),
            new Btn("FEU", KeyCode.Mouse0, Kind.Hold, 1.5f, 1.9f, 0.85f), new Btn("VISER", KeyCode.Mouse1, Kind.Hold, 3.1f, 1.0f, 0.5f)
        };
        // Game Master: up/down and fast
        layouts[Mode.GM] = new List<Btn> {
            new Btn("II", KeyCode.Escape, Kind.Tap, -0.6f, -0.6f, 0.38f),
            new Btn("MONTER E", KeyCode.E, Kind.Hold, 0.8f, 2.2f, 0.55f), new Btn("DESC. Q", KeyCode.Q, Kind.Hold, 0.8f, 0.9f, 0.55f),
            new Btn("RAPIDE", KeyCode.LeftShift, Kind.Hold, -1.9f, 4.4f, 0.45f)
        };
        // Wheel / menus / invisible modes: no buttons
        layouts[Mode.Wheel] = new List<Btn>();
        // Empty lists keep Cur valid in modes without buttons.
        layouts[Mode.Menu] = new List<Btn>();
        layouts[Mode.Hidden] = new List<Btn>();
        // Map: one button to close it
        layouts[Mode.Map] = new List<Btn>
        { new Btn("FERMER", KeyCode.M, Kind.Tap, 0.8f, -0.8f, 0.55f) };
        // Phone mode has no buttons but still runs the virtual stick.
        layouts[Mode.Phone] = new List<Btn>();
        // The close button here sends I, while the map's close button sends M.
        layouts[Mode.Treat] = new List<Btn>
        { new Btn("FERMER", KeyCode.I, Kind.Tap, 0.8f, -0.8f, 0.55f) };
        // Online games: buttons marked solo are left out
        foreach (var kv in new List<KeyValuePair<Mode, List<Btn>>>(layouts))
            layoutsMP[kv.Key] = kv.Value.FindAll(b => !b.solo);
        // Telephone button, online and offline
        layoutsMP[Mode.Soldier].Add(new Btn("TEL", KeyCode.F8, Kind.Tap, -2.4f, -0.6f, 0.38f));
        // Offline soldiers get their own TEL instance. The Exists check stops a second copy from
        // being added.
        if (!layouts[Mode.Soldier].Exists(b => b.label == "TEL"))
            layouts[Mode.Soldier].Add(new Btn("TEL", KeyCode.F8, Kind.Tap, -2.4f, -0.6f, 0.38f));
        // Final positions of the corner buttons (soldier) and of the drone buttons
        var at = new Dictionary<string, Vector3> {
            { "II", new Vector3(-0.6f, -0.6f, 0.38f) }, { "SAC", new Vector3(-1.5f, -0.6f, 0.38f) }, { "TEL", new Vector3(-2.4f, -0.6f, 0.38f) }, { "CAM", new Vector3(-3.3f, -0.6f, 0.38f) },
            { "CARTE", new Vector3(0.6f, -0.6f, 0.38f) }, { "DRONE X", new Vector3(1.5f, -0.6f, 0.38f) }, { "CONNECT", new Vector3(2.4f, -0.6f, 0.38f) },
            { "LAMPE", new Vector3(0.6f, -1.5f, 0.38f) }, { "TIR B", new Vector3(1.5f, -1.5f, 0.38f) }, { "PRÊT", new Vector3(2.4f, -1.5f, 0.38f) },
            { "LEVER", new Vector3(3.3f, -1.5f, 0.38f) }, { "PELLE", new Vector3(4.2f, -1.5f, 0.38f) }, { "EMOTE", new Vector3(5.1f, -1.5f, 0.38f) },
            { "PANSEMENT 4", new Vector3(0.6f, -2.4f, 0.38f) }, { "RENDRE", new Vector3(3.75f, -2.4f, 0.38f) }, { "VN", new Vector3(4.65f, -2.4f, 0.38f) }, { "REC", new Vector3(-5.1f, -0.6f, 0.38f) },
            { "1", new Vector3(1.45f, -2.4f, 0.30f) }, { "2", new Vector3(2.15f, -2.4f, 0.30f) }, { "3", new Vector3(2.85f, -2.4f, 0.30f) }
        };
        // Drone positions, applied to both sets below.
        var ah = new Dictionary<string, Vector3> {
            { "EXPLOSER", new Vector3(1.6f, 1.6f, 0.75f) },
            { "MONTÉE", new Vector3(0.95f, 3.45f, 0.45f) }, { "DESCENTE", new Vector3(2.35f, 3.3f, 0.45f) },
            { "CONNECT", new Vector3(0.6f, -0.6f, 0.38f) }, { "LÂCHER X", new Vector3(0.6f, -1.5f, 0.38f) },
            { "TURBO", new Vector3(-2.6f, 3.9f, 0.42f) }
        };
        // Applies the overrides to both sets. Shared Btn objects are simply written twice with the
        // same values, while the two separate TEL buttons each need their own write.
        foreach (var set in new[] { layouts, layoutsMP })
        {
            // Only the soldier layout takes the full corner table.
            foreach (var m in new[] { Mode.Soldier })
                foreach (var b in set[m])
                {
                    Vector3 pos;
                    if (at.TryGetValue(b.label, out pos)) { b.x = pos.x; b.y = pos.y; b.r = pos.z; }
               }
            // Drone layout: each button listed in the drone table takes its position.
            foreach (var b in set[Mode.Drone])
            {
                Vector3 pos;
                if (ah.TryGetValue(b.label, out pos)) { b.x = pos.x; b.y = pos.y; b.r = pos.z; }
            }
            // Other modes move only their corner buttons to the soldier's corner spots, so pause
            // and bag stay in the same place across modes.
            foreach (var m in new[] { Mode.Drone, Mode.Spectate, Mode.Gunner, Mode.Map, Mode.Treat })
                foreach (var b in set[m])
                    if (b.label == "II" || b.label == "SAC" || b.label == "CAM")
                    {
                        Vector3 pos; at.TryGetValue(b.label, out pos); b.x = pos.x; b.y = pos.y; b.r = pos.z;
                    }
        }
        // Drawer: the keys that have no button of their own
        string[,] keys = { { "X", "X drone" }, { "B", "B mode tir" }, { "R", "R recharger" }, { "E", "E utiliser" },
            { "G", "G grenade" }, { "P", "P pause" }, { "Alpha1", "1" }, { "Alpha2", "2" },
            { "Alpha3", "3" }, { "Alpha4", "4 pansement" }, { "Space", "ESPACE" } };
        // The first column is parsed as a KeyCode name and the second is the shown label; an
        // unknown name would throw here.
        for (int i = 0; i < keys.GetLength(0); i++)
            drawer.Add(new Btn(keys[i, 1], (KeyCode)Enum.Parse(typeof(KeyCode), keys[i, 0]), Kind.Tap, 0, 0, 0.4f));
        // Entries with KeyCode.None are actions, not keys; Began handles them by label before the
        // generic TapKey.
        drawer.Add(new Btn("SENSI -", KeyCode.None, Kind.Tap, 0, 0, 0.4f));
        drawer.Add(new Btn("SENSI +", KeyCode.None, Kind.Tap, 0, 0, 0.4f));
        drawer.Add(new Btn("CALIB. MANETTE", KeyCode.None, Kind.Tap, 0, 0, 0.4f));
        drawer.Add(new Btn("LANGUE : FRANÇAIS", KeyCode.None, Kind.Tap, 0, 0, 0.4f));
        drawer.Add(new Btn("RÉAPPARAÎTRE", KeyCode.None, Kind.Tap, 0, 0, 0.4f));
        drawer.Add(new Btn("SCOTCH ARME", KeyCode.None, Kind.Tap, 0, 0, 0.4f));
    }

    /// <summary>
    /// Cached result of one reflection lookup. Bad marks a lookup that threw.
    /// </summary>
    class Member { public PropertyInfo P; public FieldInfo F; public bool Static; public bool Bad; }
    static readonly Dictionary<string, Member> members = new Dictionary<string, Member>();

    /// <summary>
    /// Looks up a property first, then a field, of any visibility, static or instance. Misses are
    /// cached too, so each type and name pair is resolved only once.
    /// </summary>
    static Member Find(Type t, string name)
    {
        string k = t.FullName + "." + name;
        Member m;
        if (members.TryGetValue(k, out m)) return m;
        m = new Member();
        try
        {
            // Both P and F can end up null; Get then returns null.
            m.P = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (m.P == null) m.F = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // A property without a getter makes GetGetMethod return null and throw here; the catch
            // marks the member Bad.
            m.Static = m.P != null ? m.P.GetGetMethod(true).IsStatic : m.F != null && m.F.IsStatic;
        }
        catch { m.Bad = true; }
        // The key combines the type's full name and the member name.
        members[k] = m;
        return m;
    }

    /// <summary>
    /// Reads a property or field by reflection. Static members ignore cache; instance members need
    /// a live cached object. Any failure returns null, which Truthy treats as false.
    /// </summary>
    object Get(Type t, ref UnityEngine.Object cache, string name)
    {
        if (t == null) return null;
        var m = Find(t, name); if (m.Bad) return null;
        try
        {
            var p = m.P; var f = m.F; bool st = m.Static;
            if (p == null && f == null) return null;
            object target = null;
            // For an instance member the cached object is the target.
            if (!st)
            {
                // Unity's == treats a destroyed object as null, so a stale reference returns null
                // until DetectMode finds a new instance.
                if (cache == null) return null;
                target = cache;
            }
            return p != null ? p.GetValue(target, null) : f.GetValue(target);
        }
        catch { return null; }
    }

    // Reflection results: a bool as it is, a Unity object while it is alive, anything else when not null
    static bool Truthy(object o)
    {
        // Null counts as false.
        if (o == null) return false;
        if (o is bool) return (bool)o;
        return !(o is UnityEngine.Object) || (UnityEngine.Object)o != null;
    }

    static bool TreatOpen()
    {
        return false;
    }

    /// <summary>
    /// Decides the in-game mode. The order of the checks is the priority: blocking menu, Game
    /// Master, wheel, drone, a seat in a vehicle, gun sight or periscope, possessed soldier, else
    /// spectating.
    /// </summary>
    Mode DetectMode()
    {
        // Looks up only the missing instances, at most every 0.5 s, because FindObjectOfType scans
        // the scene.
        if (Time.unscaledTime > nextLookup)
        {
            nextLookup = Time.unscaledTime + 0.5f;
            if (tDirector != null && director == null) director = FindObjectOfType(tDirector);
            if (tDrone != null && droneObj == null) droneObj = FindObjectOfType(tDrone);
            if (tWheel != null && wheelObj == null) wheelObj = FindObjectOfType(tWheel);
            if (tMenu != null && menuObj == null) menuObj = FindObjectOfType(tMenu);
        }
        // Without the battle object the screen is treated as a menu with no buttons.
        if (director == null) return Mode.Menu;
        // Any blocking menu takes over the screen
        if (Truthy(Get(tMenu, ref menuObj, "Blocking"))) return Mode.Menu;
        // Game Master mode, checked before the drone/turret modes
        if (WEGameMaster.On) return Mode.GM;
        // Each Get returns null when its type or instance is missing, so that check is skipped.
        if (Truthy(Get(tWheel, ref wheelObj, "Open"))) return Mode.Wheel;
        if (Truthy(Get(tDrone, ref droneObj, "Active"))) return Mode.Drone;
        // Seated in a vehicle (online mode): the vehicle's own controls instead of the foot soldier's.
        if (WENet.Active && !WEBunker.On && WENet.MeSeated) return WECarCam.Gunner ? Mode.CarGun : Mode.Car;
        // Either flag selects the gunner layout.
        if (Truthy(Get(tDirector, ref director, "InGunSight")) || Truthy(Get(tDirector, ref director, "InPeriscope"))) return Mode.Gunner;
        // Possessed = you play a character; otherwise you spectate
        if (Truthy(Get(tDirector, ref director, "Possessed"))) return Mode.Soldier;
        // In-game but not possessing anyone means spectating.
        return Mode.Spectate;
    }

    /// <summary>
    /// Modes that show and read the virtual stick in the lower left.
    /// </summary>
    bool JoystickActive { get { return mode == Mode.GM || mode == Mode.Soldier || mode == Mode.Spectate || mode == Mode.Drone || mode == Mode.Phone; } }

    // ------------------------------------------------------------------
    // Input — the fingers fold into the same channels the game reads
    // ------------------------------------------------------------------

    void Update()
    {
        // Scaler fitting runs before input, every frame, on every platform.
        FitCanvases();
        // One-frame channels are cleared at the top of each frame. The held sets stay, so held
        // keys survive between frames.
        WETouch.down.Clear();
        WETouch.up.Clear();
        for (int i = 0; i < 3; i++) { WETouch.mDown[i] = false; WETouch.mUp[i] = false; }
        WETouch.look = Vector2.zero; WETouch.scroll = 0;
        WETouch.anyDown = false;
        // Walks backwards so RemoveAt does not skip entries. A key tapped in frame N carries N + 1
        // and is released here in the next frame, so it stays held for exactly one frame.
        for (int i = pendingUp.Count - 1; i >= 0; i--)
            if (pendingUp[i].Value <= Time.frameCount) { Release(pendingUp[i].Key); pendingUp.RemoveAt(i); }
        // Ends the one-frame left click of a tap gesture from the previous frame.
        if (tapUpNextFrame) { tapUpNextFrame = false; SetMouse(0, false); }

        // Layout inputs for this frame, read before any rect is built.
        safe = WEPerfMode.SafeArea;
        // Example: a 2400x1080 screen gives 129.6 px; a 360 px high window gives 43.2, raised to
        // 48.
        u = Mathf.Max(48f, Mathf.Min(Screen.width, Screen.height) * 0.12f);
        // Overlays win over DetectMode: cinematics hide everything, then the map, the phone, then
        // any open panel counts as a menu.
        mode = WECine.On ? Mode.Hidden : WEMap.Open ? Mode.Map
            : WEPhone.Open ? Mode.Phone
            : ((DordaLin.WELoadout.Open || WEDrones.CrateOpen || WEVehPanel.Open || WEHealth.MenuOpen
            || WEBunker.MenuOpen || WEWelcome.Open) ? Mode.Menu : (TreatOpen() ? Mode.Treat : DetectMode()));
        // On a mode change, buttons that are not on the new screen are released, so no key stays
        // stuck.
        if (mode != lastMode)
        {
            ResetAll(Cur);
            lastMode = mode;
            // No drawer while treating
            if (mode == Mode.Treat) drawerOpen = false;
        }
        // Button list for the rest of this frame's input and layout.
        var buttons = Cur;
        LayoutRects(buttons);

        // Edit mode consumes the touches; pad and touch input are both skipped.
        if (Editing) { EditStep(buttons); return; }
        // Desktop zeroes the touch-driven channels and reads only the pad.
        if (Desktop)
        {
            WETouch.move = Vector2.zero; WETouch.drive = Vector2.zero; WETouch.turret = 0;
            Pad();
            return;
        }

        for (int i = 0; i < Input.touchCount; i++)
        {
            var t = Input.GetTouch(i);
            switch (t.phase)
            {
                case UnityEngine.TouchPhase.Began: Began(t, buttons); break;
                case UnityEngine.TouchPhase.Moved: case UnityEngine.TouchPhase.Stationary: Moved(t); break;
                // Ended and Canceled both go to Ended.
                default: Ended(t, buttons); break;
            }
        }
        // Runs after all touches so the hold timer and pinch use this frame's positions.
        UpdateGesture();

        // Zoom buttons act every frame while held(scroll-wheel substitute)
        foreach (var b in buttons)
            if (b.key == KeyCode.None && b.finger >= 0)
            {
                // Example: holding zoom for one second adds 0.6 to scroll, about 0.01 per frame at
                // 60 fps.
                if (b.label == "ZOOM +") WETouch.scroll += 0.6f * Time.unscaledDeltaTime;
                if (b.label == "ZOOM -") WETouch.scroll -= 0.6f * Time.unscaledDeltaTime;
            }

        // VEH L/R / GAZ / FREIN: steering and gas/brake, with a gentle glide
        CarKeys(buttons);

        if (joyFinger >= 0 && JoystickActive)
        {
            // Stick deflection is the drag divided by 1.1 u, clamped to length 1. Example: with u
            // = 129.6, a 71 px drag gives about 0.5.
            WETouch.move = Vector2.ClampMagnitude((joyPos - joyOrigin) / (u * 1.1f), 1f);
            // Dead zone: anything shorter than 0.12 counts as no movement.
            if (WETouch.move.magnitude < 0.12f) WETouch.move = Vector2.zero;
        }
        else WETouch.move = Vector2.zero;
        // Pad runs last, so it can raise move when its stick is stronger and add to look.
        Pad();
    }

    /// <summary>
    /// Smoothed steering value kept across frames for Car mode.
    /// </summary>
    float carSteer;
    /// <summary>
    /// Turns held VEH L, VEH R, GAZ and FREIN buttons into WETouch.drive and WETouch.turret.
    /// Outside the two vehicle modes all inputs are zero, so both channels reset.
    /// </summary>
    void CarKeys(List<Btn> buttons)
    {
        float L = 0, R = 0, G = 0, F = 0;
        if (mode == Mode.Car || mode == Mode.CarGun)
            foreach (var b in buttons)
            {
                if (b.finger < 0) continue;
                if (b.label == "VEH L") L = 1;
                else if (b.label == "VEH R") R = 1;
                else if (b.label == "GAZ") G = 1;
                else if (b.label == "FREIN") F = 1;
            }
        if (mode == Mode.Car)
        {
            // Right minus left: -1, 0 or 1, and 0 when both are held.
            float s = R - L;
            // A direction change glides through zero instead of flipping
            carSteer = Mathf.MoveTowards(carSteer, s,
                Time.unscaledDeltaTime * (Mathf.Abs(s) < 0.01f || s * carSteer < 0 ? 6f : 3.5f));
            // drive.y is gas minus brake, so holding both gives 0.
            WETouch.drive = new Vector2(carSteer, G - F); WETouch.turret = 0;
        }
        else
        {   // CarGun: L/R turn the turret
            // Outside Car mode the steering is zeroed, so it does not carry over into the next
            // drive.
            carSteer = 0; WETouch.drive = Vector2.zero;
            // Turret turn comes from the same buttons, only in CarGun.
            WETouch.turret = mode == Mode.CarGun ? R - L : 0f;
        }
    }

    // ------------------------------------------------------------------
    // Game pad
    // ------------------------------------------------------------------

    // Legacy input axis n, from the WE_ axes or else the DW_ axes, whichever the project defines
    static float Ax(int n)
    {
        // Input.GetAxisRaw throws for an axis name the project does not define. The first failure
        // moves axName on for good, and the same call then tries the next name.
        if (axName == 0)
        {
            try { return Input.GetAxisRaw("WE_AXIS_" + n); } catch { axName = 1; }
        }
        // When "DW_" fails too, axName becomes 2 and every later call returns 0 without trying
        // again.
        if (axName == 1)
        {
            try { return Input.GetAxisRaw("DW_AXIS_" + n); } catch { axName = 2; }
        }
        return 0f;
    }

    /// <summary>
    /// Reads JoystickButton0 + n; failures count as not pressed.
    /// </summary>
    static bool JB(int n)
    {
        try { return Input.GetKey(KeyCode.JoystickButton0 + n); } catch { return false; }
    }

    /// <summary>
    /// Same as JB but true only in the frame the button went down.
    /// </summary>
    static bool JBDown(int n)
    {
        try { return Input.GetKeyDown(KeyCode.JoystickButton0 + n); } catch { return false; }
    }

    /// <summary>
    /// Public one-frame key press, routed through TapKey so it is released in the next frame.
    /// </summary>
    public static void PressOnce(KeyCode k)
    {
        if (inst) inst.TapKey(k);
    }

    public static bool PadCursor { get; private set; }

    /// <summary>A button rectangle placed like the touch buttons, optionally wider.</summary>
    public static Rect SlotRect(float x, float y, float r, float wide = 1f)
    {
        // Same placement math as Place, but static and with its own unit, so other UI can line up
        // with the touch buttons.
        Rect s = WEPerfMode.SafeArea;
        float unit = Mathf.Max(48f, Mathf.Min(Screen.width, Screen.height) * 0.12f);
        // x is measured from the right edge when positive and from the left edge when negative, as
        // for Btn.
        float px = x >= 0 ? s.xMax - x * unit : s.xMin + (-x) * unit;
        float py = y >= 0 ? s.yMin + y * unit : s.yMax + y * unit;
        float d = r * 2f * unit;
        // wide stretches the width around the same centre. Example: d = 100 and wide = 2 gives a
        // 200 px wide rect centred at px.
        return new Rect(px - d * wide / 2, Screen.height - py - d / 2, d * wide, d);
    }

    /// <summary>Draws a button in the touch controls' style.</summary>
    public static void DrawSlot(Rect r, string text, bool on)
    {
        // Draws in the touch button style; the caller's GUI color is restored at the end.
        var oc = GUI.color;
        // Before Awake has built the textures a plain dark box is drawn instead.
        if (inst != null && inst.shapeFill[0])
        {
            GUI.color = on ? new Color(0.72f, 0.82f, 0.36f, 0.8f) : new Color(0.03f, 0.04f, 0.03f, 0.5f);
            GUI.DrawTexture(r, inst.shapeFill[0]);
            GUI.color = on ? new Color(1, 1, 1, 0.85f) : new Color(0.82f, 0.88f, 0.62f, 0.55f);
            GUI.DrawTexture(r, inst.shapeLine[0]);
        }
        else
        {
            GUI.color = new Color(0, 0, 0, 0.5f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }
        GUI.color = on ? new Color(0.05f, 0.06f, 0.04f) : Color.white;
        var st = inst != null && inst.smallLabel != null ? inst.smallLabel : GUI.skin.label;
        GUI.Label(r, WELang.T(text), st);
        GUI.color = oc;
    }

    public static bool PadRecent
    {
        get
        {
            // True when the pad was used in the last 8 s, or when a pad is connected and was used
            // after the last touch.
            return inst && inst.lastPadTime > 0f
                && (Time.unscaledTime - inst.lastPadTime < 8f || PadPresent && inst.lastTouchTime < inst.lastPadTime);
        }
    }

    static bool PadPresent
    {
        get
        {
            // The device scan runs at most every 2 s; in between the cached answer is returned.
            if (Time.unscaledTime - padCheckAt < 2f) return padPresent;
            padCheckAt = Time.unscaledTime;
            // Input System devices are checked first, then the legacy joystick names, where an
            // empty name means no device.
            bool any = Gamepad.current != null || Joystick.current != null;
            if (!any)
            {
                try { foreach (var nm in Input.GetJoystickNames()) if (!string.IsNullOrEmpty(nm)) { any = true; break; } }
                catch { }
            }
            padPresent = any;
            return any;
        }
    }

    // A pad used more recently than the touch screen hides the touch controls
    bool PadInUse { get { return Time.unscaledTime - lastPadTime < 20f && lastTouchTime < lastPadTime; } }

    /// <summary>
    /// Public entry to start the calibration dialog; it does nothing without an instance.
    /// </summary>
    public static void StartCalibration()
    {
        if (inst) inst.StartCalib();
    }

    public static bool Calibrating { get { return inst && inst.calStep >= 0; } }

    /// <summary>
    /// Deletes the stored full calibration, stops any run in progress and reloads. The older
    /// "dw.pad.cal" key, if set, then applies again.
    /// </summary>
    public static void ResetCalibration()
    {
        try { PlayerPrefs.DeleteKey("we.pad.cal2"); PlayerPrefs.Save(); } catch { }
        if (!inst) return;
        inst.calStep = -1;
        // A failed reload leaves no calibration at all.
        try { inst.LoadCalib(); } catch { inst.cal = null; inst.calAll = false; }
        // Re-arms the rest check for the current pad.
        inst.padRestDev = -1;
    }

    /// <summary>
    /// Reads one calibrated channel as -1..1 for a stick or 0..1 for a trigger.
    /// </summary>
    float CalAxis(int k, bool stick)
    {
        Vector4 c = cal[k];
        // Negative x stores a button as -(button + 1); it counts only for triggers. Example: -3
        // reads JoystickButton2.
        if (c.x <= -1f) return !stick && JB((int)(-c.x) - 1) ? 1f : 0f;   // a trigger that reports as a button
        // An x between -1 and 1, such as 0 for an empty slot, maps no channel.
        if (c.x < 1f) return 0f;
        // Subtracts the resting value and applies the sign. Example: a trigger resting at -1 with
        // sign 1 reads 1 at full press, giving 2.
        float v = (Ax((int)c.x) - c.z) * c.y;
        // Triggers are divided by their measured span. Example: span 2 turns 2 into 1 and a half
        // press into 0.5; the floor of 0.2 keeps a tiny span from blowing up.
        if (!stick) v /= Mathf.Max(0.2f, c.w);
        // Same 0.12 dead zone as the touch stick, then clamped.
        return Mathf.Abs(v) < 0.12f ? 0f : Mathf.Clamp(v, -1f, 1f);
    }

    /// <summary>
    /// Parses "x,y,z,w;x,y,z,w;x,y,z,w;x,y,z,w" with invariant culture. Empty text or wrong counts
    /// give null; a bad number throws to the caller.
    /// </summary>
    static Vector4[] ParseCalib(string sv)
    {
        if (string.IsNullOrEmpty(sv)) return null;
        string[] parts = sv.Split(';');
        if (parts.Length != 4) return null;
        var res = new Vector4[4];
        var ci = CultureInfo.InvariantCulture;
        for (int i = 0; i < 4; i++)
        {
            string[] v = parts[i].Split(',');
            if (v.Length != 4) return null;
            res[i] = new Vector4(float.Parse(v[0], ci), float.Parse(v[1], ci), float.Parse(v[2], ci), float.Parse(v[3], ci));
        }
        return res;
    }

    /// <summary>
    /// Prefers the full calibration key, which also sets calAll. Otherwise it falls back to the
    /// older key with calAll false, which LoadCalib's callers catch on a parse error.
    /// </summary>
    void LoadCalib()
    {
        calAll = false;
        cal = null;
        // A broken new entry is ignored, so the older key is tried.
        try { cal = ParseCalib(PlayerPrefs.GetString("we.pad.cal2", "")); } catch { cal = null; }
        if (cal != null) { calAll = true; return; }
        cal = ParseCalib(PlayerPrefs.GetString("dw.pad.cal", ""));
    }

    /// <summary>
    /// Resets the run state and clears the hint timer. CalibUpdate then advances the steps from the
    /// next Pad call.
    /// </summary>
    void StartCalib()
    {
        calStep = 0;
        calStepAt = Time.unscaledTime;
        calHold = 0f;
        calWaitRelease = false;
        calNew = new Vector4[4];
        calDoneUntil = 0f;
        calFailed = false;
        padHintUntil = 0f;
    }

    /// <summary>
    /// Stops one physical axis or button from being assigned to two slots. Buttons are stored as
    /// -(i + 1), as in the result vectors.
    /// </summary>
    bool CalUsed(int ch)
    {
        for (int i = 0; i < 4; i++)
            if ((int)calNew[i].x == ch) return true;
        return false;
    }

    // Step 0 records the resting values; steps 1-4 wait for RT, LT, right stick right, right stick down
    void CalibUpdate()
    {
        // Advances the calibration by one frame. Pad calls it before any early return.
        if (calStep < 0) return;
        if (calStep == 0)
        {
            // Waits 1.2 s after the dialog opens before sampling, so the player has let go of the
            // pad.
            if (Time.unscaledTime - calStepAt < 1.2f) return;
            // Samples all 20 legacy axes and buttons as the resting baseline.
            for (int i = 1; i <= 20; i++) calBase[i] = Ax(i);
            for (int i = 0; i < 20; i++) calBtnBase[i] = JB(i);
            calStep = 1; calHold = 0f; calStepAt = Time.unscaledTime;
            return;
        }
        // A step with no input for 30 s cancels the run and shows the cancelled message for 4 s.
        if (Time.unscaledTime - calStepAt > 30f)
        {
            calStep = -1; calFailed = true; calDoneUntil = Time.unscaledTime + 4f;
            return;
        }
        // After each capture, the next step waits until every axis is back within 0.3 of rest and
        // no new button is held.
        if (calWaitRelease)
        {
            bool rest = true;
            for (int i = 1; i <= 20; i++) if (Mathf.Abs(Ax(i) - calBase[i]) > 0.3f) rest = false;
            for (int i = 0; i < 20; i++) if (JB(i) && !calBtnBase[i]) rest = false;
            if (rest) { calWaitRelease = false; calHold = 0f; calStepAt = Time.unscaledTime; }
            return;
        }
        // The axis that moved most from rest (not the left stick, axes 1 and 2)
        int axis = 0; float delta = 0f;
        // Picks the axis that moved furthest from rest, skipping axes already used and the left
        // stick on axes 1 and 2.
        for (int i = 1; i <= 20; i++)
        {
            if (CalUsed(i) || i == 1 || i == 2) continue;
            float dv = Ax(i) - calBase[i];
            if (Mathf.Abs(dv) > Mathf.Abs(delta)) { delta = dv; axis = i; }
        }
        // An axis counts only after moving at least 0.5 from rest.
        bool gotAxis = axis != 0 && Mathf.Abs(delta) >= 0.5f;
        int button = -1;
        // Triggers may also report as buttons
        if (!gotAxis && (calStep == 1 || calStep == 2))
            for (int i = 0; i < 20; i++)
                if (JB(i) && !calBtnBase[i] && !CalUsed(-(i + 1))) { button = i; break; }
        // Nothing found resets the hold timer, so the input must be held without a break.
        if (!gotAxis && button < 0) { calHold = 0f; return; }
        calHold += Time.unscaledDeltaTime;
        // The input must be held for 0.3 s before it is taken.
        if (calHold < 0.3f) return;
        // Step to slot: step 1 (RT) fills 2, step 2 (LT) fills 3, step 3 (stick right) fills 0,
        // step 4 (stick down) fills 1.
        int slot = calStep == 1 ? 2 : calStep == 2 ? 3 : calStep == 3 ? 0 : 1;
        if (gotAxis)
        {
            float sign = Mathf.Sign(delta);
            // Stores axis, sign, rest and span. Slot 1 flips its sign: pushing down from 0 to 1
            // stores -1, so CalAxis reads -1 and Pad's ry = -CalAxis gives 1, which is down in
            // ry's convention.
            calNew[slot] = new Vector4(axis, slot == 1 ? -sign : sign, calBase[axis], Mathf.Abs(delta));
        }
        else calNew[slot] = new Vector4(-(button + 1), 1f, 0f, 1f);
        calStep++;
        calWaitRelease = true;
        // After step 4 the result replaces the current calibration and is saved in the same comma
        // and semicolon format that ParseCalib reads.
        if (calStep > 4)
        {
            cal = calNew;
            calAll = true;
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(cal[i].x.ToString(ci)).Append(',').Append(cal[i].y.ToString(ci)).Append(',')
                  .Append(cal[i].z.ToString(ci)).Append(',').Append(cal[i].w.ToString(ci));
            }
            try { PlayerPrefs.SetString("we.pad.cal2", sb.ToString()); PlayerPrefs.Save(); } catch { }
            calStep = -1;
            calDoneUntil = Time.unscaledTime + 3f;
            // A full calibration supersedes the rest-check flags.
            padRestBadX = padRestBadY = false;
        }
    }

    // A right stick that settles far off centre shortly after a pad appears is flagged as a bad axis
    void PadRestCheck(int dev, Vector2 rs)
    {
        // A new device starts a fresh check that records its start time and first reading.
        if (dev != padRestDev)
        {
            padRestDev = dev;
            padRestT0 = Time.unscaledTime;
            padRestStableT = Time.unscaledTime;
            padRestRs = rs;
            padRestBadX = padRestBadY = false;
            return;
        }
        float now = Time.unscaledTime;
        // Only the first 4 s after the device appears are checked.
        if (now - padRestT0 > 4f) return;
        // Any movement over 0.05 restarts the stillness timer.
        if ((rs - padRestRs).magnitude > 0.05f) { padRestRs = rs; padRestStableT = now; return; }
        // The stick must stay still for 1 s before it is judged.
        if (now - padRestStableT < 1f) return;
        // Example: a right stick that settles at 0.8 on X soon after connecting gets X flagged,
        // and Pad forces rx to 0 until calibration.
        if (Mathf.Abs(rs.x) > 0.6f) padRestBadX = true;
        if (Mathf.Abs(rs.y) > 0.6f) padRestBadY = true;
    }

    // Calibration dialog, its result, or the calibration hint
    void CalibGUI()
    {
        // With no run and no result message, only the hint may show, for as long as padHintUntil
        // allows.
        if (calStep < 0 && Time.unscaledTime > calDoneUntil)
        {
            if (Time.unscaledTime < padHintUntil)
            {
                GUI.depth = -2000;
                var hs = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = WEUiSkin.BoldStyle, fontSize = Mathf.RoundToInt(Screen.height * 0.028f), wordWrap = true };
                var hr = new Rect(Screen.width * 0.12f, Screen.height * 0.08f, Screen.width * 0.76f, Screen.height * 0.12f);
                GUI.color = new Color(0, 0, 0, 0.75f);
                GUI.DrawTexture(hr, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(hr, WELang.T("Gamepad: if the view moves when you fire, calibrate it: Settings > Controls > Calibrate gamepad"), hs);
            }
            return;
        }
        // Drawn on top of the touch controls, which use depth -1000.
        GUI.depth = -2000;
        var st = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = WEUiSkin.BoldStyle, fontSize = Mathf.RoundToInt(Screen.height * 0.04f), wordWrap = true };
        GUI.color = new Color(0, 0, 0, 0.8f);
        var r = new Rect(Screen.width * 0.15f, Screen.height * 0.3f, Screen.width * 0.7f, Screen.height * 0.3f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = Color.white;
        // Step 0 is shown as 1/4 with the "don't touch" text. Between steps the release prompt
        // replaces the instruction.
        string text = calStep < 0
            ? (calFailed ? WELang.T("Calibration cancelled (nothing received)") : WELang.T("Gamepad calibrated ✔"))
            : WELang.T("GAMEPAD CALIBRATION") + " (" + Mathf.Max(1, calStep) + "/4)\n"
              + (calWaitRelease ? WELang.T("Release...") : WELang.T(CalText[Mathf.Clamp(calStep, 0, 4)]));
        GUI.Label(r, text, st);
    }

    // Game pad: an Input System pad first, on Android the legacy axes otherwise. The left stick
    // moves, the right stick looks, buttons send keys and mouse buttons unless remapped in
    // WEPadMap; holding Select toggles a cursor for menus.
    void Pad()
    {
        // A slot mapped to -1 keeps its built-in action.
        bool IsDefault(int slot) { return WEPadMap.Get(slot) == -1; }
        // Runs even on desktop and during calibration, because Update always reaches Pad unless
        // editing.
        CalibUpdate(); // once per frame regardless of which branch below returns early
        for (int i = 0; i < padBtns.Length; i++) padBtns[i] = false;
        float lx, ly, rx, ry, lt, rt, dx, dy;
        bool l3Down;
        // An Input System pad is used first; the legacy axes and buttons are used when there is
        // none.
        var pad = Gamepad.current;
        if (pad != null)
        {
            Vector2 stickL = pad.leftStick.ReadValue(), stickR = pad.rightStick.ReadValue(),
                    dpad = pad.dpad.ReadValue();
            // ry is inverted here, so a positive ry means stick down, the same convention the
            // legacy axes and calibration use.
            lx = stickL.x; ly = stickL.y; rx = stickR.x; ry = -stickR.y;
            dx = dpad.x; dy = dpad.y;
            // Only Android, and only without a full calibration, runs the rest check on the Input
            // System pad.
            if (Application.platform == RuntimePlatform.Android && !calAll)
            {
                PadRestCheck(pad.deviceId, stickR);
                if (padRestBadX) rx = 0;
                if (padRestBadY) ry = 0;
            }
            lt = pad.leftTrigger.ReadValue(); rt = pad.rightTrigger.ReadValue();
            padBtns[0] = pad.buttonSouth.isPressed; padBtns[1] = pad.buttonEast.isPressed;
            padBtns[2] = pad.buttonWest.isPressed; padBtns[3] = pad.buttonNorth.isPressed;
            padBtns[4] = pad.leftShoulder.isPressed; padBtns[5] = pad.rightShoulder.isPressed;
            padBtns[6] = pad.selectButton.isPressed; padBtns[7] = pad.startButton.isPressed;
            // Index 8 is the left stick click and 9 the right stick click, matching slots 8 and 9.
            padBtns[9] = pad.rightStickButton.isPressed; padBtns[8] = pad.leftStickButton.isPressed;
            l3Down = pad.leftStickButton.wasPressedThisFrame;
        }
        else
        {
            // Legacy axes are read only on Android; other platforms get buttons only.
            if (Application.platform == RuntimePlatform.Android)
            {
                // Legacy axes: the triggers land on different axes depending on the pad
                lx = Ax(1); ly = -Ax(2); rx = Ax(3); ry = Ax(4);
                // The triggers take the largest value among the axes different pads use.
                lt = Mathf.Max(Ax(7), Mathf.Max(Ax(9), Mathf.Max(Ax(13), Ax(15))));
                rt = Mathf.Max(Ax(8), Mathf.Max(Ax(10), Mathf.Max(Ax(12), Ax(14))));
                dx = Ax(5); dy = -Ax(6);
                // The legacy rest check runs only when no calibration of either kind exists.
                if (!calAll && cal == null)
                {
                    // numbered devices join and leave: ask for the joypad count every couple of
                    // seconds so a change re-arms the rest check
                    if (Time.unscaledTime - legacyDevAt > 2f)
                    {
                        legacyDevAt = Time.unscaledTime;
                        int n = 0;
                        try { foreach (var nm in Input.GetJoystickNames()) if (!string.IsNullOrEmpty(nm)) n++; }
                        catch { }
                        // A new joystick count gives a new id, which restarts PadRestCheck.
                        legacyDev = 1000 + n;
                    }
                    // Same check and zeroing as on the Input System path.
                    PadRestCheck(legacyDev, new Vector2(rx, ry));
                    if (padRestBadX) rx = 0;
                    if (padRestBadY) ry = 0;
                }
            }
            else { lx = ly = rx = ry = lt = rt = dx = dy = 0f; }
            // Raw legacy buttons 0 to 11.
            for (int d = 0; d < 12; d++) padBtns[d] = JB(d);
            // Buttons 11 and 10 also count as select and start.
            padBtns[6] |= JB(11); padBtns[7] |= JB(10); // start / back
            l3Down = JBDown(8);
        }
        // A calibration dialog owns the pad
        if (calStep >= 0) return;
        // hasPad decides whether the older calibration may apply.
        bool hasPad = Gamepad.current != null;
        // A full calibration overrides the right stick and the triggers; the older one only without an Input System pad
        if (cal != null && (calAll || !hasPad))
        {
            // A slot whose x is 0 leaves the raw value untouched.
            if (cal[0].x != 0) rx = CalAxis(0, true);
            // Slot 1 is negated into ry's down-positive convention.
            if (cal[1].x != 0) ry = -CalAxis(1, true);
            if (cal[2].x != 0) rt = Mathf.Clamp01(CalAxis(2, false));
            if (cal[3].x != 0) lt = Mathf.Clamp01(CalAxis(3, false));
        }
        // PadR is flipped back to up-positive for readers.
        PadL = new Vector2(lx, ly); PadR = new Vector2(rx, -ry); PadLT = lt; PadRT = rt;
        PadDpad = new Vector2(dx, dy);
        PadA = padBtns[0]; PadB = padBtns[1]; PadX = padBtns[2]; PadY = padBtns[3];
        PadLB = padBtns[4]; PadRB = padBtns[5];
        // Deliberate use: a stick past 0.3, a trigger or d-pad past 0.5, an L3 press or any
        // button. Drift below these limits does not count as pad use.
        bool human = Mathf.Abs(lx) > 0.3f || Mathf.Abs(ly) > 0.3f || Mathf.Abs(rx) > 0.3f || Mathf.Abs(ry) > 0.3f ||
            lt > 0.5f || rt > 0.5f || Mathf.Abs(dx) > 0.5f || Mathf.Abs(dy) > 0.5f || l3Down;
        // Buttons are checked only when nothing above already counted.
        for (int i = 0; i < padBtns.Length && !human; i++) human = padBtns[i];
        if (human) lastPadTime = Time.unscaledTime;
        // Once per session on Android without full calibration, the first real pad input may show
        // the calibration hint.
        if (human && !padHintShown && !calAll && Application.platform == RuntimePlatform.Android) // once per session
        {
            padHintShown = true;
            int hints = 0;
            // Counts the hint in PlayerPrefs; the hint shows for 7 s in the first three sessions,
            // or any time the rest check flagged an axis.
            try { hints = PlayerPrefs.GetInt("we.pad.hint", 0); if (hints < 3) PlayerPrefs.SetInt("we.pad.hint", hints + 1); } catch { }
            if (hints < 3 || padRestBadX || padRestBadY) padHintUntil = Time.unscaledTime + 7f;
        }
        // Until the first deliberate input nothing is sent, so a connected but idle pad does not
        // take over.
        if (lastPadTime < 0f) return;
        float now = Time.unscaledTime;
        // Select held >0.6s toggles the cursor; a short tap opens the map
        bool selAccept = false;
        // Select held past 0.6 s toggles the cursor once per hold. Releasing it earlier counts as
        // a short tap.
        if (padBtns[6])
        {
            if (selDown < 0f) selDown = now;
            if (!selDone && now - selDown > 0.6f)
            {
                selDone = true;
                PadCursor = !PadCursor;
                if (PadCursorPos == Vector2.zero)
                    PadCursorPos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }
        }
        else
        {
            // A release before the long press fired makes a short tap, which is used further down.
            if (selDown >= 0f && !selDone) selAccept = true;
            selDown = -1f; selDone = false;
        }
        // Panels where the d-pad and sticks drive a cursor instead of the game.
        bool mainMenu = WEHealth.MenuOpen || WEVehPanel.Open || WESettings.Open || WESpawnPick.Showing || WEBunker.MenuOpen || WEWelcome.Open;
        bool uiNav = (mainMenu || (WEGameMaster.On && PadCursor)) && !DordaLin.WELoadout.Open;
        // Cursor mode runs when the player toggled it or a main menu is open; the load-out sheet
        // is excluded.
        if (PadCursor || (uiNav && mainMenu))
        {
            if (!DordaLin.WELoadout.Open) // the load-out sheet handles the pad itself
            {
                // Snap the cursor onto the first button of a new screen
                if (!PadCursorShown && WETap.FirstButton(out Vector2 first) && !WETap.OnButton(PadCursorPos))
                    PadCursorPos = first;
                // D-pad steps to the nearest button in that direction
                if (dx > 0.5f && curDx <= 0.5f)
                    PadCursorPos = WETap.NextButton(PadCursorPos, Vector2.right);
                if (dx < -0.5f && curDx >= -0.5f)
                    PadCursorPos = WETap.NextButton(PadCursorPos, Vector2.left);
                if (dy > 0.5f && curDy <= 0.5f)
                    PadCursorPos = WETap.NextButton(PadCursorPos, Vector2.down);
                if (dy < -0.5f && curDy >= -0.5f)
                    PadCursorPos = WETap.NextButton(PadCursorPos, Vector2.up);
                // Remembers the d-pad, so each direction steps only once per press.
                curDx = dx; curDy = dy;
                // No game keys while the cursor is up
                foreach (var k in padHeld) Release(k);
                // Releases every pad key and mouse button, so nothing stays pressed while the
                // cursor is up.
                padHeld.Clear();
                if (padM0) { padM0 = false; SetMouse(0, false); }
                if (padM1) { padM1 = false; SetMouse(1, false); }
                // The stronger stick moves the cursor. lv's y is flipped to screen direction; rv
                // already is.
                Vector2 lv = new Vector2(lx, -ly), rv = new Vector2(rx, ry);
                Vector2 mv = rv.magnitude > lv.magnitude ? rv : lv;
                // Speed grows with the square of the deflection. Example: a full stick at 60 fps
                // on a 1080 px high screen moves about 20 px per frame; the delta is capped at
                // 0.05 s.
                if (mv.magnitude > 0.15f)
                    PadCursorPos += mv * mv.magnitude * Screen.height * 1.1f * Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                PadCursorPos.x = Mathf.Clamp(PadCursorPos.x, 0, Screen.width);
                PadCursorPos.y = Mathf.Clamp(PadCursorPos.y, 0, Screen.height);
                // A clicks where the cursor is, on the press edge only.
                if (padBtns[0] && !padAWas) WETap.ClickAt(PadCursorPos);
                // B hides the cursor only when the player turned it on; a menu keeps its cursor.
                if (padBtns[1] && !padBWas && PadCursor) PadCursor = false;
                padAWas = padBtns[0]; padBWas = padBtns[1];
                // A cursor still at the origin is treated as unset and centred.
                if (PadCursorPos == Vector2.zero) // first frame of a menu: start centered
                    PadCursorPos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                PadCursorShown = true;
                return;
            }
        }
        // Normal game path: the A and B edges are still tracked so re-entering the cursor does not
        // click at once.
        PadCursorShown = false;
        padAWas = padBtns[0]; padBWas = padBtns[1];
        // The load-out sheet reads the pad itself, so this class releases its keys and stops.
        if (DordaLin.WELoadout.Open)
        {
            // Release held keys and mouse buttons while the load-out sheet is open
            foreach (var k in padHeld) Release(k);
            padHeld.Clear();
            if (padM0) { padM0 = false; SetMouse(0, false); }
            if (padM1) { padM1 = false; SetMouse(1, false); }
            return;
        }
        // Left stick walks
        Vector2 move = new Vector2(lx, ly);
        // The pad only raises move when its stick is stronger than the touch stick.
        if (move.magnitude > 0.15f && move.magnitude > WETouch.move.magnitude) WETouch.move = Vector2.ClampMagnitude(move, 1f);
        // Right stick looks
        Vector2 look = new Vector2(rx, -ry);
        // Quadratic response, scaled by frame time relative to 60 fps and clamped to 0.5..3.
        // Example: at 30 fps the factor is 2.
        if (look.magnitude > 0.15f) WETouch.look += look * look.magnitude * sens * 1.2f * Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0.5f, 3f);

        // Slots: A B X Y LB RB LT RT L3 R3 Up Down Left Right
        bool[] s = padSlot;
        // Slots 0 to 9 mirror the buttons and triggers. 10 to 13 are d-pad up, down, left and
        // right at a 0.5 threshold.
        s[0] = padBtns[0];
        s[1] = padBtns[1];
        s[2] = padBtns[2];
        s[3] = padBtns[3];
        s[4] = padBtns[4];
        s[5] = padBtns[5];
        s[6] = lt > 0.5f;
        s[7] = rt > 0.5f;
        s[8] = padBtns[8] || l3Down;
        s[9] = padBtns[9];
        s[10] = dy > 0.5f;
        s[11] = dy < -0.5f;
        s[12] = dx < -0.5f;
        s[13] = dx > 0.5f;
        // fire and aim collect from remapped slots first; the defaults below add to them.
        bool fire = false, aim = false;
        padNow.Clear();
        // Remapped slots: -1 keeps the default action below, -2 does nothing, -3 toggles running
        for (int i = 0; i < s.Length; i++)
        {
            // A remap value is a KeyCode number, or -1 default, -2 none, -3 run toggle.
            int c = WEPadMap.Get(i);
            // The previous state is stored before the skip below, so edges stay correct for slots
            // that are not remapped.
            bool was = padSlotWas[i]; padSlotWas[i] = s[i];
            // A released slot or a default or disabled slot adds nothing here.
            if (c == -1 || !s[i] || c == -2) continue;
            if (c == (int)KeyCode.Mouse0) fire = true;
            else if (c == (int)KeyCode.Mouse1) aim = true;
            else if (c == -3) { if (!was) padRun = !padRun; }
            else padNow.Add((KeyCode)c);
        }
        // Default actions
        if (IsDefault(7)) fire |= rt > 0.5f;
        if (IsDefault(6)) aim |= lt > 0.5f;
        // Mouse changes are sent only when the state changes.
        if (fire != padM0) { padM0 = fire; SetMouse(0, padM0); }
        if (aim != padM1) { padM1 = aim; SetMouse(1, padM1); }
        // L3 toggles running on its press edge when not remapped.
        if (l3Down && IsDefault(8)) padRun = !padRun;
        if (padBtns[0] && IsDefault(0)) padNow.Add(KeyCode.Space);
        if (padBtns[1] && IsDefault(1)) padNow.Add(KeyCode.LeftControl);
        if (padBtns[2] && IsDefault(2)) padNow.Add(KeyCode.R);
        if (padBtns[3] && IsDefault(3)) padNow.Add(KeyCode.E);
        // Several defaults differ online and offline, chosen from WENet.Active.
        if (padBtns[4] && IsDefault(4)) padNow.Add(WENet.Active ? KeyCode.Y : KeyCode.Q);
        if (padBtns[5] && IsDefault(5)) padNow.Add(KeyCode.G);
        if (padBtns[9] && IsDefault(9)) padNow.Add(WENet.Active ? KeyCode.Z : KeyCode.C);
        // A short Select tap sends a one-frame key: Semicolon while the drone camera is busy,
        // otherwise M.
        if (selAccept) TapKey(DordaLin.WEDroneCam.Busy ? KeyCode.Semicolon : KeyCode.M);
        // Start has no slot and cannot be remapped here; it always holds Escape.
        if (padBtns[7]) padNow.Add(KeyCode.Escape);
        if (padRun) padNow.Add(KeyCode.LeftShift);
        // D-pad up and down map to held keys chosen from the game state.
        if (dy > 0.5f && IsDefault(10)) padNow.Add(WENet.Active ? KeyCode.I : KeyCode.F);
        if (dy < -0.5f && IsDefault(11)) padNow.Add(WEDrones.LocalJammerShown ? KeyCode.J : KeyCode.F7);
        // Aiming down sights turns d-pad left and right into zoom steps.
        DordaLin.WEBattle wb = DordaLin.WEBattle.Instance;
        if (wb && wb.AimingDownSights)
        {
            // Aiming down sights: d-pad left/right zooms a step per press
            if (dx < -0.5f && padPrevDx >= -0.5f && IsDefault(12))
                WETouch.scroll += 0.1f;
            // Each press edge changes scroll by 0.1; holding does not repeat.
            if (dx > 0.5f && padPrevDx <= 0.5f && IsDefault(13))
                WETouch.scroll -= 0.1f;
        }
        else
        {
            // Without sights, d-pad left and right are held keys for as long as they are pressed.
            if (dx < -0.5f && IsDefault(12))
                padNow.Add(WENet.Active && !DordaLin.WEDroneCam.Busy ? KeyCode.Semicolon : KeyCode.T);
            if (dx > 0.5f && IsDefault(13))
                padNow.Add(KeyCode.B);              // mode tir
        }
        // Remembered for the zoom edge test of the next frame.
        padPrevDx = dx;
        // Releases keys no longer wanted, then presses new ones, so a key held across frames gives
        // no repeated down edge.
        foreach (var k in padHeld)
            if (!padNow.Contains(k)) Release(k);
        foreach (var k in padNow)
            if (!padHeld.Contains(k)) Press(k);
        // padHeld becomes this frame's set.
        padHeld.Clear();
        foreach (var k in padNow) padHeld.Add(k);
    }

    /// <summary>
    /// Clears input state when the screen changes. Buttons in the offline layouts that are not in
    /// keep are released and unlatched, and the stick, drawer and gesture are dropped.
    /// </summary>
    void ResetAll(List<Btn> keep)
    {
        foreach (var kv in layouts)
            foreach (var b in kv.Value)
                if (!keep.Contains(b))
                {
                    // Held or latched buttons send a release; Release ignores KeyCode.None.
                    if (b.finger >= 0 || b.latched) Release(b.key);
                    b.finger = -1; b.latched = false;
                }
        // The stick finger is forgotten, so its movement stops on the new screen.
        joyFinger = -1; drawerOpen = false;
        // The mouse button a gesture holds is released with the gesture.
        if (gesture == Gesture.Pointer) SetMouse(0, false);
        if (gesture == Gesture.Two) SetMouse(1, false);
        gesture = Gesture.None; free.Clear();
    }

    /// <summary>
    /// Computes this frame's rects: each button's default place adjusted by Custom, the drawer
    /// toggle, and the drawer grid when it is open.
    /// </summary>
    void LayoutRects(List<Btn> buttons)
    {
        // Custom may reload saved settings here, which is how edits and mode changes reach the
        // screen.
        foreach (var b in buttons) b.rect = Custom(b, Place(b.x, b.y, b.r));
        // The toggle sits in the corner row 4.2 units from the left edge.
        drawerToggle = Place(-4.2f, -0.6f, 0.3f); // bottom of the corner column
        // No drawer in menus, on the wheel, in vehicles and in the bunker
        if (mode == Mode.Menu || mode == Mode.Wheel || mode == Mode.Car || mode == Mode.CarGun || WEBunker.On) { drawerToggle = new Rect(-1000, -1000, 0, 0); drawerOpen = false; }
        // An off-screen empty rect disables the toggle's hit test, and the panel is closed in
        // those modes.
        if (drawerOpen)
            // The panel is centred inside the safe area, 6 keys per row
            {
                int per = 6;
                float bw = u * 1.45f, bh = u * 0.75f, g = u * 0.12f;
                // Centres the grid. Example: u = 100 gives 145 px keys with 12 px gaps, 942 px per
                // row of 6; on a 2000 px safe width that starts 529 px in.
                float ox = safe.x + (safe.width - per * (bw + g)) * 0.5f;
                // The first row starts 1.2 u below the top of the safe area; the 17 drawer entries
                // fill three rows.
                float oy = Screen.height - (safe.y + safe.height) + u * 1.2f;
                for (int i = 0; i < drawer.Count; i++)
                    drawer[i].rect = new Rect(ox + (i % per) * (bw + g), oy + (i / per) * (bh + g), bw, bh);
            }
    }

    /// <summary>
    /// Turns a layout position into a square GUI rect. Example: u = 100, safe area 2000x1000 at the
    /// origin, position (1.5, 1.9, 0.85) gives px 1850, py 190, size 170, rect (1765, 725, 170,
    /// 170).
    /// </summary>
    Rect Place(float x, float y, float r)
    {
        // A positive x counts inward from the right edge, a negative x inward from the left.
        float px = x >= 0 ? safe.xMax - x * u : safe.xMin + (-x) * u;
        // A positive y counts up from the bottom, a negative y down from the top, in bottom-origin
        // pixels.
        float py = y >= 0 ? safe.yMin + y * u : safe.yMax + y * u;
        float d = r * 2f * u;
        // Flipped to top-origin GUI space and centred on the point.
        return new Rect(px - d / 2, Screen.height - py - d / 2, d, d);
    }

    /// <summary>
    /// Converts a bottom-origin screen point to GUI space.
    /// </summary>
    static Vector2 Gui(Vector2 screen) { return new Vector2(screen.x, Screen.height - screen.y); }

    // ------------------------------------------------------------------
    // Buttons & gestures
    // ------------------------------------------------------------------

    void Began(Touch t, List<Btn> buttons)
    {
        // Any new touch marks touch as the latest input, which hides the pad cursor logic in
        // PadInUse.
        WETouch.anyDown = true; lastTouchTime = Time.unscaledTime;
        // Hit tests use GUI coordinates; the stick zone further down uses raw screen coordinates.
        var p = Gui(t.position);
        // Menus and the hidden screen skip buttons and the stick, so every finger goes to the
        // gesture handling.
        if (mode != Mode.Menu && mode != Mode.Hidden)
        {
            // The toggle comes before everything else on screen. It is not used on the map or
            // treat screens.
            if (mode != Mode.Map && mode != Mode.Treat && drawerToggle.Contains(p)) { drawerOpen = !drawerOpen; return; }
            if (drawerOpen)
                foreach (var b in drawer)
                    if (b.rect.Contains(p))
                    {
                        // Each step changes sensitivity by 0.15, inside 0.2..4.
                        if (b.label == "SENSI -") { ChangeSens(-0.15f); return; }
                        if (b.label == "SENSI +") { ChangeSens(0.15f); return; }
                        if (b.label == "CALIB. MANETTE") { drawerOpen = false; StartCalib(); return; }
                        // Cycles through the languages by index, wrapping at the end of
                        // WELang.Names.
                        if (b.label == "LANGUE : FRANÇAIS") { WELang.Lang = (WELang.Lang + 1) % WELang.Names.Length; return; }
                        if (b.label == "RÉAPPARAÎTRE") { drawerOpen = false; WENet.RequestRespawn(); return; }
                        // Cycles the tape setting 0..3 and shows its name through the battle
                        // notice when one exists.
                        if (b.label == "SCOTCH ARME") { WEMods.GunTape = (WEMods.GunTape + 1) % 4; var bg = DordaLin.WEBattle.Instance;
                          string nm = WELang.French ? WEMods.GunTapeNamesFr[WEMods.GunTape] : WEMods.GunTapeNames[WEMods.GunTape];
                          if (bg && bg.Notice != null) bg.Notice(WELang.French ? "Scotch sur l'arme : " + nm : "Gun tape: " + nm); }
                        else TapKey(b.key);
                        return;
                    }
            // A button is hit only inside its circle, and the hidden breath button cannot be
            // pressed.
            foreach (var b in buttons)
                if (Hit(b.rect, p) && !Hidden(b))
                {
                    b.finger = t.fingerId;
                    // Buttons without a key only record the finger; Update and CarKeys read that.
                    if (b.key == KeyCode.None) return;
                    // A Hold button presses now and is released in Ended.
                    if (b.kind == Kind.Hold) { Press(b.key); return; }
                    if (b.kind == Kind.Tap) { TapKey(b.key); return; }
                    // A Latch button flips on each touch and stays on after the finger lifts.
                    b.latched = !b.latched;
                    if (b.latched) Press(b.key); else Release(b.key);
                    return;
                }
            // The stick can only start in the lower left: 42% of the safe width and 62% of its
            // height, in bottom-origin coordinates, and only when no stick is active.
            if (JoystickActive && joyFinger < 0 && t.position.x < safe.xMin + safe.width * 0.42f && t.position.y < safe.yMin + safe.height * 0.62f)
            {
                joyFinger = t.fingerId; joyOrigin = t.position; joyPos = t.position;
                return;
            }
        }
        // Anything else becomes a free finger for the camera gestures.
        free.Add(t.fingerId);
        // The first free finger starts a gesture and sets the pointer position.
        if (gesture == Gesture.None)
        {
            gestureStart = Time.unscaledTime; gestureStartPos = t.position;
            WETouch.pointer = t.position;
            // With a locked cursor outside menus the finger only looks; otherwise it waits to see
            // whether it is a tap or a drag.
            gesture = WECursor.lockState == CursorLockMode.Locked && mode != Mode.Menu ? Gesture.Look : Gesture.Pending;
        }
        else if (free.Count == 2)
        {
            // A second finger during Pending starts Two and holds the right mouse button; pinch
            // tracking starts in any gesture.
            if (gesture == Gesture.Pending) { gesture = Gesture.Two; SetMouse(1, true); }
            // The starting distance, so the first pinch frame does not jump.
            lastPinch = PinchDistance();
        }
    }

    /// <summary>
    /// Round hit area: half the width plus 6 px from the centre. The corners of the square rect do
    /// not count, so a finger on the corner of one button can still start the stick or a gesture.
    /// </summary>
    static bool Hit(Rect r, Vector2 p) { var c = r.center; float radius = r.width * 0.5f + 6; return (p - c).sqrMagnitude <= radius * radius; }

    void Moved(Touch t)
    {
        // The stick finger only updates its position.
        if (t.fingerId == joyFinger) { joyPos = t.position; return; }
        // Look per pixel, normalised to a 1080 px high screen. Example: sensitivity 1 on a 720 px
        // high screen gives 0.15 per pixel.
        float scale = sens * 0.1f * (1080f / Mathf.Max(1, Screen.height));
        foreach (var b in Cur)
            if (b.finger == t.fingerId && b.key == KeyCode.Mouse0) return;   // a finger on FIRE doesn't steer the view
        // Fingers on buttons are not in free and do not steer the view.
        int i = free.IndexOf(t.fingerId); if (i < 0) return;
        switch (gesture)
        {
            case Gesture.Pending:
                // A Pending finger that travels more than a quarter unit becomes a Pointer drag
                // with the left button held.
                if ((t.position - gestureStartPos).magnitude > u * 0.25f)
                { gesture = Gesture.Pointer; SetMouse(0, true); }
                WETouch.pointer = t.position;
                break;
            // A drag both moves the pointer and turns the view.
            case Gesture.Pointer: WETouch.pointer = t.position; WETouch.look += t.deltaPosition * scale; break;
            // Only the first free finger turns the view, so later fingers do not add to it.
            case Gesture.Look: if (i == 0) WETouch.look += t.deltaPosition * scale; break;      // 1 finger looks around
            // The motion of two fingers is split by the finger count, so the view turns at the
            // same rate as with one.
            case Gesture.Two: WETouch.look += t.deltaPosition * scale / Mathf.Max(1, free.Count); break;
        }
    }

    void Ended(Touch t, List<Btn> buttons)
    {
        // Lifting the stick finger frees the stick; move goes to zero in the same frame.
        if (t.fingerId == joyFinger) { joyFinger = -1; return; }
        foreach (var b in buttons)
            if (b.finger == t.fingerId)
            {
                b.finger = -1;
                // Only Hold buttons are released here. Tap keys are already scheduled, and a Latch
                // stays pressed until its next touch.
                if (b.kind == Kind.Hold && b.key != KeyCode.None) Release(b.key);
                return;
            }
        // Fingers that never joined free, such as the drawer toggle, end here.
        int i = free.IndexOf(t.fingerId); if (i < 0) return;
        free.RemoveAt(i);
        // The gesture lasts until the last free finger lifts; going down to one finger resets the
        // pinch baseline.
        if (free.Count > 0) { if (free.Count == 1) lastPinch = 0; return; }
        switch (gesture)
        {
            // A quick release without moving is a click: the left button is down for this frame,
            // and Update releases it in the next one.
            case Gesture.Pending:        // a tap: click here, with the button down exactly one frame
                WETouch.pointer = t.position;
                SetMouse(0, true); tapUpNextFrame = true;
                break;
            case Gesture.Pointer: SetMouse(0, false); break;
            case Gesture.Two: SetMouse(1, false); break;
        }
        // Every free finger is gone, so the next touch starts fresh.
        gesture = Gesture.None;
    }

    void UpdateGesture()
    {
        // A finger held still for more than 0.14 s becomes a Pointer drag, so pressing and holding
        // selects like a mouse drag.
        if (gesture == Gesture.Pending && Time.unscaledTime - gestureStart > 0.14f && free.Count == 1)
        { gesture = Gesture.Pointer; SetMouse(0, true); }
        // With two or more free fingers, the change in their distance becomes scroll.
        if (free.Count >= 2)
        {
            float d = PinchDistance();
            // Example: the fingers move 108 px apart on a 1080 px high screen, adding 0.15. A
            // baseline of 0 skips the first frame.
            if (lastPinch > 0) WETouch.scroll += (d - lastPinch) / Mathf.Max(1, Screen.height) * 1.5f;
            lastPinch = d;
        }
    }

    float PinchDistance()
    {
        // Uses only the first two free fingers, looked up by id among the current touches.
        Vector2? a = null, b = null;
        for (int i = 0; i < Input.touchCount; i++)
        {
            var t = Input.GetTouch(i);
            if (free.Count > 0 && t.fingerId == free[0]) a = t.position;
            if (free.Count > 1 && t.fingerId == free[1]) b = t.position;
        }
        // Returns 0 when either finger is missing, which UpdateGesture treats as no baseline.
        return a.HasValue && b.HasValue ? Vector2.Distance(a.Value, b.Value) : 0;
    }

    void ChangeSens(float d)
    {
        // Clamped before saving, so repeated taps stop at 0.2 and 4.
        sens = Mathf.Clamp(sens + d, 0.2f, 4f);
        try { PlayerPrefs.SetFloat(SensPref, sens); PlayerPrefs.Save(); } catch { }
    }

    static void SetMouse(int b, bool on)
    {
        // Repeated calls with the same state add no edge, so the game sees one down and one up per
        // change.
        if (WETouch.mHeld[b] == on) return;
        WETouch.mHeld[b] = on;
        if (on) WETouch.mDown[b] = true; else WETouch.mUp[b] = true;
    }

    static void Press(KeyCode k)
    {
        // Mouse0 to Mouse2 go to the mouse channels by index; every other key goes to the key
        // sets.
        if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2) { SetMouse(k - KeyCode.Mouse0, true); return; }
        // The down edge is added only when the key was not already held.
        if (WETouch.held.Add(k)) WETouch.down.Add(k);
    }

    static void Release(KeyCode k)
    {
        // None is ignored, so keyless buttons can be released without any check.
        if (k == KeyCode.None) return;
        if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2) { SetMouse(k - KeyCode.Mouse0, false); return; }
        if (WETouch.held.Remove(k)) WETouch.up.Add(k);
    }

    void TapKey(KeyCode k)
    {
        // Keyless buttons send nothing.
        if (k == KeyCode.None) return;
        Press(k);
        // Released in Update on the next frame, so the key is held for one frame.
        pendingUp.Add(new KeyValuePair<KeyCode, int>(k, Time.frameCount + 1));
    }

    // ------------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------------

    void OnGUI()
    {
        // Nothing is drawn on the death screen, or during the intro inside the bunker.
        if (WERealism.DeadScreen) return;
        if (WEIntro.Active && WEBunker.On) return;
        // Only repaint events draw; input comes from Update, not from GUI events.
        if (Event.current.type != EventType.Repaint) return;
        // The calibration dialog is drawn before the desktop return, so desktop players see it
        // too.
        CalibGUI(); // draws the calibration dialog and the calibration hint
        // Desktop builds draw no touch controls.
        if (Desktop) return;
        if (mode == Mode.Menu || mode == Mode.Hidden) return;
        // A pad in use hides the touch controls
        if (PadInUse) return;
        // -1000 puts these controls above GUI drawn at the default depth 0; the calibration dialog
        // at -2000 stays above them.
        GUI.depth = AlphaFinger;
        // Styles are built lazily because GUI.skin can only be used inside OnGUI.
        if (label == null)
        {
            label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = WEUiSkin.BoldStyle, wordWrap = true };
            smallLabel = new GUIStyle(label); hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true };
        }
        // Font sizes follow u every frame, so rotation or resizing rescales the text.
        label.fontSize = Mathf.RoundToInt(u * 0.2f); smallLabel.fontSize = Mathf.RoundToInt(u * 0.16f);
        hint.fontSize = Mathf.RoundToInt(u * 0.17f);
        var oc = GUI.color;

        // Editing layer: everything is faded out behind the buttons to move
        if (Editing) { GUI.color = new Color(0, 0, 0, 0.5f); GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = oc; }

        // The stick is drawn in any mode that uses it, at its rest spot when no finger holds it.
        if (JoystickActive)
        {
            // Rest spot 1.9 units in from the lower-left of the safe area.
            var org = joyFinger >= 0 ? Gui(joyOrigin) : new Vector2(safe.xMin + u * 1.9f, Screen.height - (safe.yMin + u * 1.9f));
            // The knob follows the finger but stays within 1.1 units of the origin, the same
            // radius that gives full deflection.
            var knob = joyFinger >= 0 ? org + Vector2.ClampMagnitude(Gui(joyPos) - org, u * 1.1f) : org;
            GUI.color = new Color(1, 1, 1, 0.25f);
            GUI.DrawTexture(new Rect(org.x - u * 1.2f, org.y - u * 1.2f, u * 2.4f, u * 2.4f), ring);
            GUI.color = new Color(1, 1, 1, joyFinger >= 0 ? 0.55f : 0.3f);
            GUI.DrawTexture(new Rect(knob.x - u * 0.5f, knob.y - u * 0.5f, u, u), circle);
        }

        // The buttons are drawn in list order, so later buttons sit on top, which is why EditStep
        // searches from the end.
        foreach (var b in Cur) DrawBtn(b);
        // In the editor only the editor controls are drawn on top.
        if (Editing) { EditGUI(); GUI.color = oc; return; }

        // The drawer toggle is drawn only on screens that accept it; elsewhere its rect may be
        // off-screen.
        if (mode != Mode.Wheel && mode != Mode.Map && mode != Mode.Phone && mode != Mode.Treat)
        {
            GUI.color = new Color(0, 0, 0, drawerOpen ? 0.7f : 0.4f);
            GUI.DrawTexture(drawerToggle, circle);
            GUI.color = Color.white;
            GUI.Label(drawerToggle, drawerOpen ? "×" : "•••", label);
        }
        // The drawer grid, with the current sensitivity shown above it.
        if (drawerOpen)
        {
            foreach (var b in drawer)
            {
                GUI.color = new Color(0, 0, 0, 0.65f);
                GUI.DrawTexture(b.rect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(b.rect, WELang.T(b.label), smallLabel);
            }
            GUI.color = new Color(1, 1, 1, 0.8f);
            GUI.Label(new Rect(0, Screen.height - (safe.y + safe.height) + u * 0.85f, Screen.width, u * 0.4f),
                WELang.T("Sensibilité : ") + sens.ToString("0.00"), smallLabel);
        }
        // Spectating also shows a line of gesture help along the bottom.
        if (mode == Mode.Spectate)
        {
            GUI.color = new Color(1, 1, 1, 0.55f);
            GUI.Label(new Rect(safe.xMin + u * 3.4f, Screen.height - safe.yMin - u * 0.55f, safe.width - u * 7, u * 0.5f),
                WELang.T("Toucher : sélectionner  •  Double-toucher : prendre le contrôle  •  2 doigts : tourner / zoomer"), hint);
        }
        GUI.color = oc;
    }

    /// <summary>
    /// A negative shape is set to 0 on first use and stays there.
    /// </summary>
    int ShapeOf(Btn b) { return b.shape >= 0 ? b.shape : (b.shape = 0); }
    /// <summary>
    /// The breath button is hidden unless held, being edited, or the player is aiming. Began uses
    /// the same test, so hidden means not pressable.
    /// </summary>
    static bool Hidden(Btn b) { return b.label == "SOUFFLE" && b.finger < 0 && !Editing && !WEBreath.Aiming; }

    void DrawBtn(Btn b)
    {
        // Nothing is drawn for a hidden button, so its rect takes no space on screen.
        if (Hidden(b)) return;
        // Lit while a finger holds it or while it is latched.
        bool on = b.finger >= 0 || b.latched;
        int sh = ShapeOf(b);
        Rect r = b.rect;
        // Opacity from the editor, raised to at least 0.4 while editing so faint buttons can still
        // be found.
        float a = Mathf.Clamp(b.hud.w, Editing ? 0.4f : 0.15f, 1f); // while editing every button stays findable
        // Vehicle buttons get a round style with a drawn icon and skip the label path.
        Texture2D car = CarIcon(b.label);
        if (car)
        {
            GUI.color = on ? new Color(0.72f, 0.82f, 0.36f, 0.85f * a) : new Color(0.08f, 0.08f, 0.08f, 0.62f * a);
            GUI.DrawTexture(r, circle);
            GUI.color = on ? new Color(1f, 1f, 1f, 0.9f * a) : new Color(0.75f, 0.75f, 0.75f, 0.75f * a);
            GUI.DrawTexture(new Rect(r.x - r.width * 0.06f, r.y - r.height * 0.06f, r.width * 1.12f, r.height * 1.12f), ring);
            GUI.color = on ? new Color(0.05f, 0.06f, 0.04f, a) : new Color(0.85f, 0.85f, 0.85f, 0.95f * a);
            float ir = r.width * 0.26f;
            GUI.DrawTexture(new Rect(r.x + ir, r.y + ir, r.width - 2 * ir, r.height - 2 * ir), car, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
            return;
        }
        GUI.color = on ? new Color(0.72f, 0.82f, 0.36f, 0.8f * a) : new Color(0.03f, 0.04f, 0.03f, 0.32f * a);
        // The first-aid button flashes: red for 1, green otherwise
        if (b.label == "PANSEMENT 4")
        {
            // A flash value of 1 pulses red; other positive values pulse green, with alpha varying
            // between 0.5 and 1 of 0.95.
            int fl = WEHealth.MedicFlash;
            if (fl > 0)
            {
                // |sin(4t)| repeats about 1.27 times per second.
                float pulse = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f));
                GUI.color = fl == 1 ? new Color(0.8f, 0.07f, 0.06f, 0.95f * pulse)
                    : new Color(0.12f, 0.7f, 0.22f, 0.95f * pulse);
            }
        }
        // Fill and outline come from the same shape index.
        GUI.DrawTexture(r, shapeFill[sh]);
        GUI.color = on ? new Color(1, 1, 1, 0.85f * a) : new Color(0.82f, 0.88f, 0.62f, 0.4f * a);
        GUI.DrawTexture(r, shapeLine[sh]);
        GUI.color = on ? new Color(0.05f, 0.06f, 0.04f, a) : new Color(1, 1, 1, 0.8f * a);
        // Triangles shrink the label area toward their wide side so the text fits inside.
        Rect lr = sh == 2 ? new Rect(r.x, r.y + r.height * 0.34f, r.width, r.height * 0.62f)  // triangle, wide at the bottom
            : sh == 1 ? new Rect(r.x, r.y + r.height * 0.04f, r.width, r.height * 0.62f)     // triangle, wide at the top
            : r;
        // A latched button shows its alternate label when it has one.
        string shown = b.latched && b.altLabel != null ? b.altLabel : b.label;
        // Labels with an icon draw the icon instead of text.
        Texture2D icon = Icon(shown);
        if (icon)
        {
            // 24% of the label height is kept free as padding around the icon.
            float pad = lr.height * 0.24f;
            GUI.DrawTexture(new Rect(lr.x + pad, lr.y + pad, lr.width - 2 * pad, lr.height - 2 * pad),
                icon, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
            return;
        }
        // Small buttons and triangles use the smaller font.
        GUI.Label(lr, WELang.T(shown), b.small || sh == 1 || sh == 2 ? smallLabel : label);
        GUI.color = Color.white;
    }

    /// <summary>Button shapes: 0 rounded octagon, 1 and 2 triangles, 3 hexagon; filled or as an outline.</summary>
    static Texture2D MakeShape(int n, int kind, bool hollow)
    {
        // Bilinear filtering and clamped edges keep the anti-aliased edge soft when scaled.
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[n * n];
        Vector2[] p;
        // A 2 px margin keeps the edge inside the texture; m cuts the octagon's corners at 18% of
        // the size.
        float c = 2f, e = n - 1 - c, m = n * 0.18f;
        // Shape 0 is an octagon with cut corners, 1 and 2 are triangles pointing opposite ways,
        // and 3 is a hexagon.
        if (kind == 0) p = new[] { new Vector2(c + m, c), new Vector2(e - m, c), new Vector2(e, c + m), new Vector2(e, e - m), new Vector2(e - m, e), new Vector2(c + m, e), new Vector2(c, e - m), new Vector2(c, c + m) };
        else if (kind == 1) p = new[] { new Vector2(c, e), new Vector2(e, e), new Vector2(n * 0.5f, c) };
        else if (kind == 2) p = new[] { new Vector2(c, c), new Vector2(n * 0.5f, e), new Vector2(e, c) };
        else
        {
            p = new Vector2[6];
            for (int i = 0; i < 6; i++)
            {
                float a = Mathf.Deg2Rad * (60 * i);
                // The hexagon is flattened vertically to 92%.
                p[i] = new Vector2(n * 0.5f + Mathf.Cos(a) * (n * 0.5f - c), n * 0.5f + Mathf.Sin(a) * (n * 0.5f - c) * 0.92f);
            }
        }
        // Outline width is 3.5% of the texture, about 4.5 px at 128.
        float line = n * 0.035f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                var v = new Vector2(x + 0.5f, y + 0.5f);
                // Sampled at pixel centres. PolyDist is positive inside, the distance to the
                // nearest edge, and negative outside.
                float d = PolyDist(p, v);
                // About one pixel of ramp across the edge gives anti-aliasing.
                float a = Mathf.Clamp01(d + 0.5f);
                // Hollow keeps only the band within the line width of the edge.
                if (hollow) a *= Mathf.Clamp01(line - d + 0.5f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        t.SetPixels32(px); t.Apply();
        return t;
    }

    /// <summary>
    /// Signed distance to a convex polygon: the smallest distance to any edge line, positive
    /// inside. The sign fix makes either winding order work.
    /// </summary>
    static float PolyDist(Vector2[] poly, Vector2 p)
    {
        float d = float.MaxValue; int n = poly.Length;
        float area = 0;
        // Shoelace sum; its sign gives the winding.
        for (int i = 0; i < n; i++) { var a = poly[i]; var b = poly[(i + 1) % n]; area += a.x * b.y - b.x * a.y; }   // >0 when counter-clockwise
        // Flips the normals for clockwise points, so inside always comes out positive.
        float s = area > 0 ? 1 : -1;
        for (int i = 0; i < n; i++)
        {
            var a = poly[i];
            var e = poly[(i + 1) % n] - a;
            var outward = new Vector2(-e.y, e.x).normalized * s;
            // For a convex shape the nearest edge line gives the distance; the minimum across
            // edges is that value.
            d = Mathf.Min(d, Vector2.Dot(p - a, outward));
        }
        return d;
    }

    // ------------------------------------------------------------------

    /// <summary>Icon for a button label, loaded once from Resources.</summary>
    static Texture2D Icon(string label)
    {
        // Only these labels have icons; any other label, including null, returns null and falls
        // back to text.
        string name = label == "PELLE" ? "shovel" : label == "SAC" ? "backpack" : label == "SOINS" ? "medic" : label == "TEL" ? "phone" : label != null && label.StartsWith("DRONE") ? "drone" : null;
        if (name == null) return null;
        Texture2D t;
        // The cache also holds failed loads as null, so a missing icon is not loaded again each
        // frame.
        if (icons.TryGetValue(name, out t)) return t;
        // The icon is stored as image bytes in a TextAsset and decoded with LoadImage.
        TextAsset asset = Resources.Load<TextAsset>("DordaLin/Icons/" + name);
        // A failed decode leaves null, so the button shows its text instead.
        if (asset) { t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "icon " + name }; if (!t.LoadImage(asset.bytes)) t = null; }
        icons[name] = t;
        return t;
    }

    // Drawn icons for the vehicle buttons: arrows and pedals
    static Texture2D CarIcon(string label)
    {
        // Maps the six vehicle labels to a drawing; any other label returns null, which sends
        // DrawBtn down the normal path.
        int mode = label == "VEH L" ? 0 : label == "VEH R" ? 1 : label == "GAZ" ? 2 : label == "FREIN" ? 3 : label == "HELI H" ? 4 : label == "HELI B" ? 5 : -1;if (mode<0)
            return null;
        Texture2D t;
        // A cached texture that was destroyed fails the Unity truth test and is drawn again.
        if (carIcons.TryGetValue(label, out t) && t) return t;
        // Each icon is drawn once at 96x96 with soft edges.
        t = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "car icon " + label, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[96 * 96];
        Vector2[] poly = null; Rect box = new Rect();
        if (mode == 0) poly = new[] { new Vector2(10, 48), new Vector2(82, 88), new Vector2(82, 8) };  // ◀
        else if (mode == 1) poly = new[] { new Vector2(86, 48), new Vector2(14, 8), new Vector2(14, 88) }; // ▶
        else if (mode == 4) poly = new[] { new Vector2(48, 88), new Vector2(8, 16), new Vector2(88, 16) };  // ▲
        else if (mode == 5) poly = new[] { new Vector2(48, 8), new Vector2(88, 80), new Vector2(8, 80) };  // ▼
        else if (mode == 2) box = new Rect(28, 4, 40, 88);   // accelerator pedal
        else box = new Rect(6, 22, 84, 52);                  // brake pedal
        // Pixels are filled from the bottom row up, in the texture's bottom-origin layout.
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float a;
                if (poly != null)
                {
                    a = Mathf.Clamp01(PolyDist(poly, p) + 0.5f);
                    // The left and right arrows dim to 70% the lower part of their wide back half,
                    // which gives a two-tone look.
                    if (mode <= 1 && (mode == 0 ? x > 46 : x < 50) && y < 48) a *= 0.7f;
                }
                else
                {   // rounded rectangle with a grid of studs
                    // Pedals are rounded rectangles with a 9 px corner radius, using a distance to
                    // the inner rectangle.
                    float r = 9;
                    float dx = Mathf.Max(Mathf.Abs(p.x - box.center.x) - (box.width * 0.5f - r), 0),
                          dy = Mathf.Max(Mathf.Abs(p.y - box.center.y) - (box.height * 0.5f - r), 0);
                    // Example: a pixel 9.5 px from the inner box lies half a pixel outside the
                    // corner, giving alpha 0.
                    a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    // Studs sit on an 11 px grid starting 8 px inside the pedal and stopping 4 px
                    // before its far edges.
                    float cw = 11, ch = 11;
                    float col = (p.x - box.x - 8) / cw, row = (p.y - box.y - 8) / ch;
                    if (col > -0.5f && row > -0.5f && p.x < box.xMax - 4 && p.y < box.yMax - 4)
                    {
                        // Offset from the nearest stud centre in pixels.
                        float fx = (col - Mathf.Round(col)) * cw, fy = (row - Mathf.Round(row)) * ch;
                        float d = Mathf.Sqrt(fx * fx + fy * fy);
                        // Within about 2.4 px of a stud centre the alpha drops to 15%, which
                        // punches soft holes.
                        a *= Mathf.Clamp01(d - 2.4f + 0.5f) * 0.85f + 0.15f;
                    }
                }
                // White with alpha only; DrawBtn tints it through GUI.color.
                px[y * 96 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        // Upload, then cache by label.
        t.SetPixels32(px);t.Apply();carIcons[label] = t;
        return t;
    }

    /// <summary>A filled disc or a thin ring.</summary>
    static Texture2D MakeCircle(int n, bool hollow)
    {
        // One texture serves both the stick ring and the round buttons; GUI.color tints it.
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[n * n];
        // The centre sits between the middle pixels. The radius leaves a 1 px margin, 63 px for
        // 128.
        float c = (n - 1) * 0.5f, radius = n * 0.5f - 1;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // About one pixel of ramp at the outer edge.
                float a = Mathf.Clamp01(radius - d);
                // The ring keeps a band of 4% of the size, about 5 px at 128, inside the outer
                // edge.
                if (hollow) a *= Mathf.Clamp01(d - (radius - n * 0.04f));
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        t.SetPixels32(px);t.Apply();
        return t;
    }
}
