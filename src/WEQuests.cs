/*
 * Quest progress lives in PlayerPrefs under one key pair per slot (0 to 2), not per quest, stamped
 * with the day it belongs to. Picks resets those slots when the day changes and caches the day's
 * draw. Count, called with award texts, and Tick, called each frame with the possessed soldier,
 * feed Advance, which updates the slots, pays and marks the save dirty. Open creates one
 * persistent page object whose OnGUI draws the cards until Close.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Daily quests: three quests a day, the same for everyone on that date, renewed at midnight UTC.
// Kills, headshots and points are counted from the battle awards (WEBravo.Add), time alive from
// the possessed soldier; a finished quest pays its Bravouanes once.
public class WEQuests : MonoBehaviour
{
    /// <summary>
    /// LifeMinutes, LifeKills, LifeHeads and KillsFast are counted as bests (Advance with best
    /// true); the other goals add up.
    /// </summary>
    enum Goal { Kills, Heads, Points, Minutes, LifeMinutes, LifeKills, LifeHeads, KillsFast }

    struct Quest
    {
        public string Text; public Goal Goal; public int Count, Reward;
        public Quest(string text, Goal goal, int count, int reward) { Text = text; Goal = goal; Count = count; Reward = reward; }
    }

    // The counts are written into the texts, which are the translation keys.
    static readonly Quest[] All =
    {
        new Quest("Get 5 headshots", Goal.Heads, 5, 150),
        new Quest("Stay alive 10 minutes in one life", Goal.LifeMinutes, 10, 200),
        new Quest("Get 2 kills in less than 5 minutes", Goal.KillsFast, 2, 150),
        new Quest("Kill 10 enemies", Goal.Kills, 10, 250),
        new Quest("Kill 5 enemies", Goal.Kills, 5, 120),
        new Quest("Capture 2 points", Goal.Points, 2, 200),
        new Quest("Capture a point", Goal.Points, 1, 100),
        new Quest("Spend 30 minutes alive on the front", Goal.Minutes, 30, 250),
        new Quest("Get 3 kills in one life", Goal.LifeKills, 3, 200),
        new Quest("Get 2 headshots in one life", Goal.LifeHeads, 2, 200),
    };
    /// <summary>
    /// Must stay at most All.Length, since Picks draws this many distinct quests from the pool.
    /// </summary>
    const int PerDay = 3;

    // ------------------------------------------------------------------ today's quests

    static int Today { get { DateTime d = DateTime.UtcNow; return d.Year * 10000 + d.Month * 100 + d.Day; } }

    /// <summary>Today's quests, drawn from the date so everyone gets the same three. A new day
    /// clears yesterday's progress.</summary>
    static int[] Picks()
    {
        int day = Today;
        // The reset runs before the cache check, so a day change clears the slots even when picks
        // is already cached.
        if (PlayerPrefs.GetInt("we.q.day", 0) != day)
        {
            PlayerPrefs.SetInt("we.q.day", day);
            for (int i = 0; i < PerDay; i++) { PlayerPrefs.SetInt("we.q." + i + ".n", 0); PlayerPrefs.SetInt("we.q." + i + ".done", 0); }
            WESaveLater.Mark();
        }
        if (picks != null && picksDay == day) return picks;
        // Each draw removes the picked index from the pool, so the three quests are always
        // different. A goal can still be shared by two picks, such as "Kill 5 enemies" and "Kill
        // 10 enemies", and Advance then moves both.
        var rng = new System.Random(day);
        var pool = new List<int>();
        for (int i = 0; i < All.Length; i++) pool.Add(i);
        picks = new int[PerDay];
        picksDay = day;
        for (int i = 0; i < PerDay; i++) { int k = rng.Next(pool.Count); picks[i] = pool[k]; pool.RemoveAt(k); }
        return picks;
    }
    static int[] picks;
    static int picksDay;

    static int Progress(int slot) { return PlayerPrefs.GetInt("we.q." + slot + ".n", 0); }
    static bool Done(int slot) { return PlayerPrefs.GetInt("we.q." + slot + ".done", 0) == 1; }

    // ------------------------------------------------------------------ counting

    // This life's tallies, and the times of the recent kills.
    static int lifeKills, lifeHeads;
    static float lifeSeconds, frontSeconds;
    static readonly List<float> killTimes = new List<float>();
    static WEBrain lifeOf;

    /// <summary>Counts a battle award toward today's quests.</summary>
    public static void Count(string why)
    {
        // Award texts are matched by prefix: "enemy killed…" counts a kill (a headshot if the text
        // contains "headshot"), "point…" a capture; anything else is ignored.
        if (string.IsNullOrEmpty(why)) return;
        if (why.StartsWith("enemy killed"))
        {
            bool head = why.Contains("headshot");
            lifeKills++; if (head) lifeHeads++;
            killTimes.Add(Time.time);
            // Only kills from the last 300 s (the 5 minutes of the KillsFast quest) are kept, so
            // the list's count is the number of recent kills offered as a best.
            killTimes.RemoveAll(t => Time.time - t > 300f);
            Advance(Goal.Kills, 1, false); Advance(Goal.LifeKills, lifeKills, true); Advance(Goal.KillsFast, killTimes.Count, true);
            if (head) { Advance(Goal.Heads, 1, false); Advance(Goal.LifeHeads, lifeHeads, true); }
        }
        else if (why.StartsWith("point")) Advance(Goal.Points, 1, false);
    }

    /// <summary>Follows the possessed soldier each frame: his minutes alive count, and his death
    /// ends the quests' "one life".</summary>
    public static void Tick(WEBrain me)
    {
        // When the soldier is dead, lifeOf becomes null and the tallies stay at zero until a
        // living soldier is possessed again.
        if (me != lifeOf || (me && !me.Alive)) { lifeOf = me && me.Alive ? me : null; lifeKills = lifeHeads = 0; lifeSeconds = 0f; }
        if (!lifeOf) return;
        lifeSeconds += Time.deltaTime; frontSeconds += Time.deltaTime;
        // The remainder is kept, so 61 s becomes 1 s toward the next minute instead of being lost.
        if (frontSeconds >= 60f) { frontSeconds -= 60f; Advance(Goal.Minutes, 1, false); }
        // For example, 125 s alive offers 2 minutes; Advance skips it on the many frames where
        // this equals the stored progress.
        Advance(Goal.LifeMinutes, Mathf.FloorToInt(lifeSeconds / 60f), true);
    }

    /// <summary>Adds to the quests of that goal (or raises them to a best, for the "one life" and
    /// "in less than" ones), and pays a quest the moment it is done.</summary>
    static void Advance(Goal goal, int n, bool best)
    {
        int[] today = Picks();
        for (int i = 0; i < today.Length; i++)
        {
            Quest q = All[today[i]];
            if (q.Goal != goal || Done(i)) continue;
            // Example: "Get 3 kills in one life" with 2 stored and a third kill in this life gives
            // now = max(2, 3) = 3, which reaches Count and pays 200. A second kill of a new life
            // offers 2, which is not above 2, so nothing changes.
            int had = Progress(i), now = best ? Mathf.Max(had, n) : had + n;
            if (now == had) continue;
            // Stored progress is capped at Count, so the page never shows more than the goal. Once
            // the done flag is set, the check above skips the quest, so the reward is paid only
            // once.
            PlayerPrefs.SetInt("we.q." + i + ".n", Mathf.Min(now, q.Count));
            if (now >= q.Count)
            {
                PlayerPrefs.SetInt("we.q." + i + ".done", 1);
                WEBravo.Popup(WELang.T("Quest done") + ": " + WELang.T(q.Text));
                WEBravo.Add(q.Reward, "quest: " + q.Text);
            }
            // Reached only when progress actually changed, so unchanged frames mark no save.
            WESaveLater.Mark();
        }
    }

    // ------------------------------------------------------------------ page

    static WEQuests inst;
    static bool open;
    GameObject blocker;
    GUIStyle sTitle, sText, sSmall, sGold, sBtn;

    public static void Open()
    {
        // The page object survives scene loads and is created only once; later calls just reopen
        // it.
        if (!inst)
        {
            var go = new GameObject("DordaLin Quests");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<WEQuests>();
        }
        open = true;
        inst.Blocker(true);
        try { WEUiSound.Open(); } catch { }
    }

    static void Close()
    {
        open = false;
        if (inst) inst.Blocker(false);
        try { WEUiSound.Back(); } catch { }
    }

    void Blocker(bool on) => WEUi.InputBlocker(ref blocker, "Quests input blocker", on);

    void OnGUI()
    {
        if (!open) return;
        float h = Screen.height, w = Screen.width;
        if (sTitle == null)
        {
            // Styles need GUI.skin, which is only usable inside OnGUI, so they are built here on
            // the first drawn frame.
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            sText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = true, normal = { textColor = Color.white } };
            sSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.8f, 0.8f, 0.78f) } };
            sGold = new GUIStyle(GUI.skin.label) { fontStyle = WEUiSkin.BoldStyle, alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.86f, 0.9f, 0.5f) } };
            sBtn = new GUIStyle(GUI.skin.button) { fontStyle = WEUiSkin.BoldStyle };
        }
        // Font sizes follow the screen height each frame, so a resize rescales the text.
        sTitle.fontSize = Mathf.RoundToInt(h * 0.05f); sText.fontSize = Mathf.RoundToInt(h * 0.03f);
        sSmall.fontSize = Mathf.RoundToInt(h * 0.024f); sGold.fontSize = Mathf.RoundToInt(h * 0.03f); sBtn.fontSize = Mathf.RoundToInt(h * 0.03f);
        GUI.depth = -80;
        GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
        Rect page = new Rect(w * 0.5f - h * 0.7f, h * 0.08f, h * 1.4f, h * 0.84f);
        GUI.color = new Color(0.07f, 0.075f, 0.06f, 0.98f); GUI.DrawTexture(page, Texture2D.whiteTexture);
        GUI.color = WEUiSkin.Accent; GUI.DrawTexture(new Rect(page.x, page.y, page.width, h * 0.006f), Texture2D.whiteTexture);
        GUI.color = Color.white;

        float x = page.x + h * 0.05f, y = page.y + h * 0.03f, inner = page.width - h * 0.1f;
        GUI.Label(new Rect(x, y, inner, h * 0.08f), WELang.T("DAILY QUESTS"), sTitle);
        // The same rect as the title, but sGold aligns right. Commas in the grouped number become
        // spaces, so 12,345 shows as "12 345" where the group separator is a comma.
        GUI.Label(new Rect(x, y, inner, h * 0.08f), WELang.T("Balance") + "  " + WEBravo.Balance.ToString("N0").Replace(",", " ") + " BRV", sGold);
        y += h * 0.1f;
        int[] today = Picks();
        for (int i = 0; i < today.Length; i++)
        {
            Quest q = All[today[i]];
            bool done = Done(i);
            Rect card = new Rect(x, y, inner, h * 0.15f);
            GUI.color = done ? new Color(0.16f, 0.22f, 0.1f, 1f) : new Color(0.12f, 0.13f, 0.1f, 1f);
            GUI.DrawTexture(card, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(card.x + 20, card.y + 8, inner * 0.7f, h * 0.06f), (done ? "✔  " : "") + WELang.T(q.Text), sText);
            GUI.Label(new Rect(card.x, card.y + 8, inner - 20, h * 0.06f), "+" + q.Reward + " BRV", sGold);
            // The bar shows how far the quest has come.
            Rect bar = new Rect(card.x + 20, card.y + h * 0.085f, inner * 0.7f, h * 0.02f);
            GUI.color = new Color(0, 0, 0, 0.5f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = WEUiSkin.Accent;
            // Fill is the progress share, clamped to 0..1: 3 of 5 fills 60 % of the bar.
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(Progress(i) / (float)q.Count), bar.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(bar.xMax + 16, card.y + h * 0.07f, inner * 0.25f, h * 0.05f), done ? WELang.T("Quest done") : Progress(i) + " / " + q.Count, sSmall);
            y += h * 0.17f;
        }
        // Time left until the next UTC midnight; for example, 5 h 7 min shows "05:07".
        TimeSpan left = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
        GUI.Label(new Rect(x, y, inner, h * 0.05f), WELang.T("New quests in") + " " + ((int)left.TotalHours).ToString("00") + ":" + left.Minutes.ToString("00"), sSmall);
        WETap.Button(new Rect(page.xMax - h * 0.3f, page.yMax - h * 0.11f, h * 0.25f, h * 0.08f), "CLOSE", sBtn, Close);
    }
}
