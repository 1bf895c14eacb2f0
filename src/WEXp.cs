/*
 * Keeps the player's experience and lifetime stats in PlayerPrefs, turns XP into a level from 1 to
 * 50 on a quadratic curve, maps catalogue prices to required levels and checks ten trophies
 * against the stats and level. Gain adds XP, bumps the matching stat, and shows popups for the XP,
 * any level-up with its count of newly unlocked items, and new trophies. Xp, Stat and Gain first
 * run a one-time migration from an older kill counter.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Experience is permanent identity, kept in PlayerPrefs. Legacy kills are only credited when
// there is no persistent XP yet.
public static class WEXp {
    public const int MaxLevel = 50;
    public static readonly string[] TrophyNames = {
        "First blood", "Rifleman (50 kills)", "Veteran (250 kills)", "Hero (1000 kills)",
        "Tank hunter (10 vehicles)", "Sharpshooter (50 headshots)", "Flag bearer (25 points)",
        "Sergeant (level 10)", "Officer (level 25)", "Legend (level 50)" };
    /// <summary>
    /// Makes the migration run at most once per session.
    /// </summary>
    static bool init;
    public static int Xp { get { Init(); return PlayerPrefs.GetInt("we.xp", 0); } }

    static void Init () {
        if (init) return; init = true;
        // Only when no XP key exists: each old kill earns 100 XP, capped at XpFor(20) = 61,750,
        // and the kill count is also copied into the kill stat.
        if (!PlayerPrefs.HasKey("we.xp")) {
            int kills = PlayerPrefs.GetInt("we.kills", 0);
            int xp = Mathf.Min(kills * 100, XpFor(20));
            PlayerPrefs.SetInt("we.xp", xp);
            PlayerPrefs.SetInt("we.st.kills", kills);
            PlayerPrefs.Save();
        }
    }

    public static int XpFor (int level) {
        // Quadratic curve: each level costs 250 XP more than the one before.
        int n = Mathf.Clamp(level, 1, MaxLevel) - 1;
        // With n = level - 1, level 2 needs 1,000, level 3 needs 2,250 and level 50 needs 343,000;
        // levels below 1 or above 50 are clamped.
        return 1000 * n + 125 * n * (n - 1);
    }

    public static int Level {
        get {
            // Counts up while the next level's threshold is reached; 1,600 XP stops at level 2.
            int xp = Xp, level = 1;
            while (level < MaxLevel && xp >= XpFor(level + 1)) level++;
            return level;
        }
    }

    public static float Progress {
        get {
            int lv = Level;
            if (lv >= MaxLevel) return 1f;
            // Fraction of the way through the current level: 1,600 XP gives (1,600 - 1,000) /
            // 1,250 = 0.48.
            int a = XpFor(lv), b = XpFor(lv + 1);
            return Mathf.Clamp01((float)(Xp - a) / (b - a));
        }
    }

    public static string ProgressText {
        get {
            int lv = Level;
            // Shows the same span as text, such as 600 / 1,250 XP, grouped by the current culture;
            // at level 50 only the total is shown.
            return lv >= MaxLevel ? Xp.ToString("N0") + " XP"
                : (Xp - XpFor(lv)).ToString("N0") + " / " + (XpFor(lv + 1) - XpFor(lv)).ToString("N0") + " XP";
        }
    }

    // Catalogue prices map to a required level between 2 and 30.
    public static int Required (WEBravo.Item it) {
        if (it == null || it.Price <= 0 || it.Id == "-") return 1;
        // A price of 550 gives 1 + 10 = 11; prices that round to 0 are raised to 2, and large
        // prices cap at 30.
        return Mathf.Clamp(1 + Mathf.RoundToInt(it.Price / 55f), 2, 30);
    }

    public static bool Unlocked (WEBravo.Item it) { return Level >= Required(it); }

    // ---- lifetime stats: feed the trophies
    public static int Stat (string k) { Init(); return PlayerPrefs.GetInt("we.st." + k, 0); }
    /// <summary>
    /// Runs neither Init nor a save; Gain calls Init before bumping and WESaveLater.Mark after.
    /// </summary>
    static void Bump (string k, int n = 1) { PlayerPrefs.SetInt("we.st." + k, PlayerPrefs.GetInt("we.st." + k, 0) + n); }

    public static bool Trophy (int i) {
        // Indexes follow the order of TrophyNames; any other index, including out-of-range ones,
        // falls to the level 50 check.
        switch (i) {
            case 0: return Stat("kills") >= 1;
            case 1: return Stat("kills") >= 50;
            case 2: return Stat("kills") >= 250;
            case 3: return Stat("kills") >= 1000;
            case 4: return Stat("vehicles") >= 10;
            case 5: return Stat("heads") >= 50;
            case 6: return Stat("points") >= 25;
            case 7: return Level >= 10;
            case 8: return Level >= 25;
            default: return Level >= 50;
        }
    }

    public static int Trophies { get { int n = 0; for (int i = 0; i < TrophyNames.Length; i++) if (Trophy(i)) n++; return n; } }

    // ---- awards
    public static void Gain (int bravo, string why, bool offline = false) {
        if (bravo <= 0 || why == null) return;
        Init();
        // gifts and purchases earn no XP
        if (why.StartsWith("Gift") || why.StartsWith("VIP") || why.StartsWith("Purchase")) return;
        // Quest rewards give 2 XP per bravo and everything else 4, so 25 bravo gives 100 XP, or 50
        // offline after integer halving.
        int xp = why.StartsWith("quest") ? 2 : 4;
        int add = bravo * xp;
        if (offline) add /= 2; // offline earns half
        // Taken before the stats change, so trophies earned through either the stat bump or the
        // level gain are caught.
        int t0 = Trophies;
        // One kill per 25 bravo, and at least one: a 50 bravo kill counts as two.
        if (why.StartsWith("enemy killed")) { Bump("kills", Mathf.Max(1, bravo / 25)); if (why.Contains("headshot")) Bump("heads"); }
        else if (why.StartsWith("vehicle")) Bump("vehicles");
        else if (why.StartsWith("point")) Bump("points");
        else if (why.StartsWith("quest")) Bump("quests");
        int before = Level;
        PlayerPrefs.SetInt("we.xp", Xp + add);
        Bump("xp", add);
        WESaveLater.Mark();
        WEBravo.Popup("+" + add + " XP");
        int after = Level;
        if (after > before)
            WEBravo.Popup(WELang.T("LEVEL UP!") + "  " + WELang.T("Level") + " " + after + NewUnlocks(before, after));
        if (Trophies > t0) WEBravo.Popup("🏆 " + WELang.T("New war trophy!"));
    }

    static string NewUnlocks (int from, int to) {
        int n = 0;
        // Counts items whose requirement lies above the old level and at or below the new one.
        foreach (WEBravo.Item it in WEBravo.Catalog) { int r = Required(it); if (r > from && r <= to) n++; }
        return n > 0 ? "  ·  " + n + " " + WELang.T("new items in the Armory") : "";
    }

    // the next locked items on the way up, cheapest requirement first
    public static System.Collections.Generic.List<WEBravo.Item> Next (int count) {
        System.Collections.Generic.List<WEBravo.Item> l = new System.Collections.Generic.List<WEBravo.Item>();
        int lv = Level;
        foreach (WEBravo.Item it in WEBravo.Catalog) {
            if (Required(it) <= lv || it.Cat == "MODS") continue; // mods are never offered
            l.Add(it);
        }
        // List.Sort is not stable, so items with equal requirements may come in any order.
        l.Sort(delegate(WEBravo.Item a, WEBravo.Item b) { return Required(a).CompareTo(Required(b)); });
        if (l.Count > count) l.RemoveRange(count, l.Count - count);
        return l;
    }

    public static IEnumerable<string> SaveKeys () {
        // Lists every PlayerPrefs key this class writes.
        yield return "we.xp";
        foreach (string s in new[] { "kills", "heads", "vehicles", "points", "quests", "xp" }) yield return "we.st." + s;
    }
}
