using UnityEngine;

/// <summary>The fixed key names the game references, plus the player's
/// desktop key rebinds.</summary>
public static class WEKeys {
    public const KeyCode Forward = KeyCode.W, Back = KeyCode.S, Left = KeyCode.A, Right = KeyCode.D;

    /// <summary>Desktop rebinds. A placed key map redirects the shimmed
    /// GetKey*("name") calls and the WEKeys.Phys reads to a chosen physical
    /// key (set in Settings), so controls stay rebindable without touching
    /// any game script. Off on mobile - touch controls apply there.</summary>
    private static System.Collections.Generic.Dictionary<KeyCode, KeyCode> map;
    // Map just the DRONE bindings while the drone cam drives, so the same
    // keys stop driving the soldier.
    private static System.Collections.Generic.Dictionary<KeyCode, KeyCode> droneMap;
    /// <summary>
    /// Any exception while reading WEDroneCam.Busy counts as not busy, so the soldier bindings
    /// apply.
    /// </summary>
    private static bool DroneContext { get { try { return DordaLin.WEDroneCam.Busy; } catch { return false; } } }
    /// <summary>The desktop pref keys this tool owns (used by the restore to
    /// clear only our own rebinds, not the game's other settings).</summary>
    public static System.Collections.Generic.IEnumerable<string> SaveKeys() {
        // Yields one key per control, with the same prefix rule as Pref, so soldier and drone
        // entries that share a Code still get distinct keys.
        foreach (var b in All) yield return Pref(b);
    }
    /// <summary>One rebindable control. Default = the original key; Code = the
    /// key the game reads for it. The player's choice is stored as a PlayerPref.</summary>
    public class Action { public string Name; public KeyCode Code, Default; public bool Drone;
        public Action(string name, KeyCode code, KeyCode def, bool drone = false) {
            Name = name; Code = code; Default = def; Drone = drone; } }
    /// <summary>Every control, in Settings order (soldier block, then the
    /// drone block). These ARE the binding data: Load() builds its maps from
    /// this table.</summary>
    public static readonly Action[] All = {
        new Action("Move forward", KeyCode.W, KeyCode.W),
        new Action("Move back", KeyCode.S, KeyCode.S),
        new Action("Move left", KeyCode.A, KeyCode.A),
        new Action("Move right", KeyCode.D, KeyCode.D),
        new Action("Sprint", KeyCode.LeftShift, KeyCode.LeftShift),
        new Action("Crouch", KeyCode.LeftControl, KeyCode.LeftControl),
        new Action("Jump", KeyCode.Space, KeyCode.Space),
        new Action("Reload", KeyCode.R, KeyCode.R),
        new Action("Use / pick up", KeyCode.E, KeyCode.E),
        new Action("Throw a grenade", KeyCode.G, KeyCode.G),
        new Action("Lean left", KeyCode.F13, KeyCode.Mouse3),
        new Action("Lean right", KeyCode.F14, KeyCode.Mouse4),
        new Action("Bandage", KeyCode.Alpha4, KeyCode.Alpha4),
        new Action("Rest the weapon", KeyCode.C, KeyCode.C),
        new Action("Primary weapon", KeyCode.Alpha1, KeyCode.Alpha1),
        new Action("Sidearm", KeyCode.Alpha2, KeyCode.Alpha2),
        new Action("Launcher", KeyCode.Alpha3, KeyCode.Alpha3),
        new Action("Fire mode", KeyCode.B, KeyCode.B),
        new Action("Weapon ready", KeyCode.Y, KeyCode.Y),
        new Action("Raise the weapon", KeyCode.Z, KeyCode.Z),
        new Action("Map", KeyCode.M, KeyCode.M),
        new Action("Launch a drone", KeyCode.X, KeyCode.X),
        new Action("Tablet (fly the drone)", KeyCode.Semicolon, KeyCode.Semicolon),
        new Action("Shovel", KeyCode.Period, KeyCode.Period),
        new Action("Emotes", KeyCode.Comma, KeyCode.Comma),
        new Action("Weapon light", KeyCode.Quote, KeyCode.Quote),
        new Action("Phone", KeyCode.F8, KeyCode.F8),
        new Action("Bag", KeyCode.O, KeyCode.O),
        new Action("Surrender", KeyCode.H, KeyCode.H),
        new Action("Helmet cam REC", KeyCode.F10, KeyCode.F10),
        new Action("Night vision", KeyCode.F11, KeyCode.F11),
        new Action("Drone jammer", KeyCode.J, KeyCode.J),
        new Action("Drone crate", KeyCode.U, KeyCode.U),
        new Action("Loadout", KeyCode.L, KeyCode.L),
        new Action("Voice chat (mic)", KeyCode.F9, KeyCode.F9),
        new Action("Hold breath (aiming)", KeyCode.F7, KeyCode.V),

        // ---- the drone cam (same rebind table, its own context) ----
        new Action("Drone: climb", KeyCode.Space, KeyCode.Space, true),
        new Action("Drone: descend", KeyCode.LeftControl, KeyCode.LeftControl, true),
        new Action("Drone: boost", KeyCode.LeftShift, KeyCode.LeftShift, true),
        new Action("Drone: drop / leave", KeyCode.X, KeyCode.X, true),
        new Action("Drone: put the tablet away", KeyCode.Semicolon, KeyCode.Semicolon, true),
        new Action("Drone: record", KeyCode.F10, KeyCode.F10, true),
        new Action("DJI: camera up", KeyCode.Keypad8, KeyCode.PageUp, true),
        new Action("DJI: camera down", KeyCode.Keypad2, KeyCode.PageDown, true),
        new Action("DJI: zoom", KeyCode.Keypad5, KeyCode.Z, true),
        new Action("DJI: thermal", KeyCode.Keypad0, KeyCode.T, true),
    };
    /// <summary>
    /// The key is built from Code, not Name. Changing a Code in All orphans that control's saved
    /// rebind. Example: "Drone: climb" is stored under "we.bindd.32" and "Jump" under "we.bind.32".
    /// </summary>
    private static string Pref(Action a) { return (a.Drone ? "we.bindd." : "we.bind.") + ((int)a.Code).ToString(); }
    private static void Load() {
        // A non-null map is the loaded flag, and droneMap is always built alongside it. ResetAll
        // nulls map to force a rebuild.
        if (map != null) return;
        map = new System.Collections.Generic.Dictionary<KeyCode, KeyCode>();
        droneMap = new System.Collections.Generic.Dictionary<KeyCode, KeyCode>();
        // With no saved pref, the entry maps Code to Default. Example: Lean left maps F13 to
        // Mouse3, so the game reads F13 and the player presses mouse button 4.
        foreach (var b in All)
            (b.Drone ? droneMap : map)[b.Code] = (KeyCode)UnityEngine.PlayerPrefs.GetInt(Pref(b), (int)b.Default);
    }
    /// <summary>The real key a game binding reads. Drone controls drive only
    /// while the drone cam is busy.</summary>
    public static KeyCode Phys(KeyCode code) {
        // On mobile no prefs are loaded and every code passes through unchanged.
        if (Application.isMobilePlatform) return code;
        Load();
        KeyCode v;
        // The drone map is checked first only while the drone cam is busy. Codes it lacks, such as
        // R, still fall through to the soldier map.
        if (DroneContext && droneMap.TryGetValue(code, out v)) return v;
        // A code with no binding entry reads as itself.
        return map.TryGetValue(code, out v) ? v : code;
    }
    /// <summary>What a control is bound to NOW (the rebind, else its original key).</summary>
    public static KeyCode Shown(Action a) { Load(); var m = a.Drone ? droneMap : map; KeyCode k; return m.TryGetValue(a.Code, out k) ? k : a.Code; }
    /// <summary>True when this control has been rebound from its original key.</summary>
    public static bool Custom(KeyCode code) { Load(); KeyCode k; return map.TryGetValue(code, out k) && k != code; }
    /// <summary>Rebind a control, Settings-side only. Bindings stay unique
    /// within a context: a control that already held the new key gets this
    /// control's old key. Drone controls are their own context.</summary>
    public static void Bind(Action a, KeyCode key) {
        Load();
        var m = a.Drone ? droneMap : map;
        // Captured before any write. A control holding the new key is handed this old key, which
        // keeps bindings unique.
        KeyCode old = Shown(a);
        foreach (var b in All)
            if (b != a && b.Drone == a.Drone && Shown(b) == key) {
                m[b.Code] = old;
                UnityEngine.PlayerPrefs.SetInt(Pref(b), (int)old);
            }
        m[a.Code] = key;
        UnityEngine.PlayerPrefs.SetInt(Pref(a), (int)key);
        UnityEngine.PlayerPrefs.Save();
    }
    /// <summary>All bindings back to their original keys.</summary>
    public static void ResetAll() {
        // Deletes only this tool's pref keys. Nulling map makes the next read rebuild both maps
        // from the defaults.
        foreach (var b in All) UnityEngine.PlayerPrefs.DeleteKey(Pref(b));
        UnityEngine.PlayerPrefs.Save();
        map = null;
    }
    /// <summary>Short display name for a key, for the Settings row.</summary>
    public static string Label(KeyCode k) {
        switch (k) {
            // Unity numbers mouse buttons from Mouse0, so the labels are one-based: Mouse3 is
            // shown as "Mouse 4".
            case KeyCode.Mouse3: return "Mouse 4";
            case KeyCode.Mouse4: return "Mouse 5";
            case KeyCode.LeftShift: return "L-Shift"; case KeyCode.LeftControl: return "L-Ctrl";
            case KeyCode.Semicolon: return ";"; case KeyCode.Period: return ".";
            case KeyCode.Comma: return ","; case KeyCode.Quote: return "'";
            case KeyCode.None: return "-";
        }
        string s = k.ToString();
        // "Alpha4" becomes "4".
        return s.StartsWith("Alpha") ? s.Substring(5) : s;
    }
    /// <summary>The first key pressed this frame - so the binding waiter
    /// captures normal keys, not the clicks we open and close the panel with.</summary>
    public static bool Pressed(out KeyCode key) {
        // Scans KeyCode in enum order, so when several keys go down in the same frame the lowest
        // value wins. Returns false with None when nothing was pressed.
        key = KeyCode.None;
        foreach (var k in keys)
            if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1
             || k >= KeyCode.JoystickButton0) continue; // not waitable: mouse 0/1 are our controls
            else { bool d; try { d = UnityEngine.Input.GetKeyDown(k); } catch { d = false; }
                // A GetKeyDown that throws counts as not pressed and the scan continues.
                if (d) { key = k; return true; } }
        return false;
    }

    private static readonly KeyCode[] keys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

    /// <summary> True while any movement key is rebound - the touch Axis()
    /// then takes Horizontal/Vertical from MoveAxis(). </summary>
    public static bool MoveCustom { get {
        // Always false on mobile, whatever prefs are stored.
        return !Application.isMobilePlatform && (Custom(KeyCode.W) || Custom(KeyCode.S)
            || Custom(KeyCode.A) || Custom(KeyCode.D)); } }

    /// <summary> -1/0/1 move axis built from the player's WASD bindings (or any
    /// key rebound ONTO a direction). vertical selects forward/back
    /// instead of strafe. </summary>
    public static float MoveAxis(bool vertical) {
        // Each direction reads its physical key through Phys, so a rebound W reads the key chosen
        // for it.
        System.Func<KeyCode, bool> k = c => {
            try { return Input.GetKey(Phys(c)); } catch { return false; } };
        // Opposite keys cancel: holding D and A gives 1 - 1 = 0.
        if (!vertical) return (k(KeyCode.D) ? 1f : 0f) - (k(KeyCode.A) ? 1f : 0f);
        return (k(KeyCode.W) ? 1f : 0f) - (k(KeyCode.S) ? 1f : 0f);
    }
}
