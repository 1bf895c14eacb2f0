using UnityEngine;
using System.Collections.Generic;

/// <summary>Gamepad buttons rebindable to the full control set, stored as
/// PlayerPrefs. Values: a KeyCode (bound to that control), -1 = default,
/// -2 = none, -3 = sprint toggle.</summary>
public static class WEPadMap {
    /// <summary>Slot order = the Settings controller screen's row order.</summary>
    public static readonly string[] Slots = { "A", "B", "X", "Y", "LB", "RB",
        "LT", "RT", "L3", "R3", "D-pad up", "D-pad down", "D-pad left", "D-pad right" };
    /// <summary>
    /// These indices must match the order of Slots.
    /// </summary>
    public const int A = 0, B = 1, X = 2, Y = 3, LB = 4, RB = 5, LT = 6, RT = 7,
        L3 = 8, R3 = 9, Up = 10, Down = 11, Left = 12, Right = 13;
    /// <summary>
    /// Negative sentinels never collide with a stored KeyCode value.
    /// </summary>
    public const int Default = -1, None = -2, SprintToggle = -3;
    private static readonly List<KeyValuePair<string, int>> choices =
        new List<KeyValuePair<string, int>>();
    /// <summary>What a slot can be bound to: the default, fire, aim, a sprint
    /// toggle, every soldier control from WEKeys.All except movement, or
    /// nothing. Built once from WEKeys.All.</summary>
    public static List<KeyValuePair<string, int>> Choices {
        get {
            // Built only once, on first use. After that the list is reused as is.
            if (choices.Count == 0) {
                choices.Add(new KeyValuePair<string, int>("Default", Default));
                choices.Add(new KeyValuePair<string, int>("Fire", 323));
                choices.Add(new KeyValuePair<string, int>("Aim", 324));
                choices.Add(new KeyValuePair<string, int>("Sprint (toggle)", SprintToggle));
                // The drone block and the four move keys are excluded. A choice stores the
                // game-side Code, not the player's rebind.
                foreach (var k in WEKeys.All)
                    if (!k.Drone && k.Code != KeyCode.W && k.Code != KeyCode.S
                        && k.Code != KeyCode.A && k.Code != KeyCode.D)
                        choices.Add(new KeyValuePair<string, int>(k.Name, (int)k.Code));
                // Kept last so that stepping right from "Nothing" wraps back to "Default".
                choices.Add(new KeyValuePair<string, int>("Nothing", None));
            }
            return choices;
        }
    }
    private static int[] map;
    private static void Load() {
        if (map != null) return;
        map = new int[Slots.Length];
        // One-time cleanup of the old saved slot values.
        try { if (PlayerPrefs.GetInt("we.pad.reset301", 0) == 0) {
            for (int i = 0; i < Slots.Length; i++) PlayerPrefs.DeleteKey("we.pad." + i);
            PlayerPrefs.SetInt("we.pad.reset301", 1);
            PlayerPrefs.Save(); } } catch { }
        // A missing or unreadable pref reads as Default.
        for (int i = 0; i < map.Length; i++)
            try { map[i] = PlayerPrefs.GetInt("we.pad." + i, Default); }
            catch { map[i] = Default; }
    }
    /// <summary>
    /// An out-of-range slot reads as Default instead of throwing.
    /// </summary>
    public static int Get(int slot) { Load(); return (slot >= 0 && slot < map.Length) ? map[slot] : Default; }
    public static void Set(int slot, int v) {
        // Writes to an out-of-range slot are ignored.
        Load(); if (slot < 0 || slot >= map.Length) return;
        map[slot] = v;
        try { PlayerPrefs.SetInt("we.pad." + slot, v); PlayerPrefs.Save(); } catch { }
    }
    /// <summary>Back to the defaults.</summary>
    public static void ResetAll() {
        Load();
        // Goes through Set, so every slot is written and saved on its own.
        for (int i = 0; i < map.Length; i++) Set(i, Default);
    }
    public static string Label(int v) {
        // A stored value that is not in Choices is shown as "?".
        foreach (var c in Choices) if (c.Value == v) return c.Key;
        return "?";
    }
    /// <summary>Step to the previous/next choice (Settings left/right arrows).</summary>
    public static void Next(int slot, int dir) {
        var cs = Choices; int cur = Get(slot), i = 0;
        // A current value not in the list starts the step from index 0 (Default).
        for (int k = 0; k < cs.Count; k++) if (cs[k].Value == cur) { i = k; break; }
        // Adding Count keeps the index non-negative for dir = -1. Example: from 0, (0 - 1 + N) % N
        // = N - 1, which is "Nothing".
        i = (i + dir + cs.Count) % cs.Count;
        Set(slot, cs[i].Value);
    }
}
