/*
 * Draws a top-of-screen battle HUD with Unity's immediate-mode GUI. One component is created
 * before the first scene loads and kept across scene loads. Each frame, Update asks InBattle
 * whether the strip should show, and once a second it hides the stock Scoreboard and Mode children
 * under the battle object. On repaint, OnGUI collects the non-home objectives sorted by label and
 * counts held points and players per side. It then draws either the full layout or, when
 * WEPcHud.Realistic is set, the compact band, which keeps lastHeld and capAt between frames to
 * decide when to brighten.
 */
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// Top HUD strip: the two faction tallies with their player counts, the clock,
/// weather and mode, and a marker for every objective coloured by its owner
/// (blue = Ukraine, red = Russia). A point being taken gets a ring in the colour
/// of the side taking it.
/// </summary>
public class WEHudTop : MonoBehaviour
{
    /// <summary>
    /// Guard so Boot never creates a second HUD object.
    /// </summary>
    private static WEHudTop inst;
    /// <summary>
    /// Alpha-mask textures built once in Styles by Shape and Plate; white is Unity's built-in white
    /// texture, tinted through GUI.color for bars and flag stripes.
    /// </summary>
    private Texture2D disc, ring, plate, white;
    /// <summary>
    /// Written by every Update from InBattle and checked again at the top of OnGUI.
    /// </summary>
    public static bool Showing { get; private set; }

    /// <summary>
    /// With GUI layout off, OnGUI gets no layout events; every element here is placed with an
    /// explicit Rect.
    /// </summary>
    void Awake() { useGUILayout = false; }

    /// <summary>
    /// Runs before the first scene loads. Headless batch mode gets no HUD, and the inst check stops
    /// a second copy.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (Application.isBatchMode || inst) return;
        var go = new GameObject("DordaLin HUD top");
        UnityEngine.Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<WEHudTop>();
    }

    /// <summary>
    /// True only with a battle that has a possessed unit, no full-screen overlay up, and, in a
    /// network session, the InGame state. d is assigned before any early return, so callers get the
    /// battle even when this returns false.
    /// </summary>
    static bool InBattle(out WEBattle d)
    {
        d = WEBattle.Instance;
        if (!d || !d.Possessed) return false;
        if (WEBunker.On) return false;                                 // the bunker map is a map of its own
        if (WERealism.DeadScreen || WEMap.Open || WEPhone.Open || WEDroneCam.Busy) return false;
        if (WENet.Active && WENet.State != WEState.InGame) return false;
        return true;
    }

    private int lastHeld = -1;
    private float capAt = -100f;

    void Update()
    {
        WEBattle d;
        Showing = InBattle(out d);
        // Throttled to once a second of unscaled time, so a zero time scale does not stop it.
        if (Time.unscaledTime < nextHide) return;
        nextHide = Time.unscaledTime + 1f;
        // Because InBattle always fills d, the stock panels are hidden whenever a battle exists,
        // even while the strip itself is not showing.
        if (!d) return;
        // The stock scoreboard and mode panels are hidden; this strip replaces them.
        string[] old = { "Scoreboard", "Mode" };
        for (int i = 0; i < old.Length; i++)
        {
            // Path is relative to the battle's transform; a missing child is skipped.
            var t = d.transform.Find("Battle UI/" + old[i]);
            if (t && t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }
    }
    private float nextHide;

    /// <summary>
    /// Builds textures and styles on first draw, with sCode doubling as the built flag. sBig,
    /// sClock and sPt are separate copies of sCode, so setting one's font size leaves the others
    /// alone.
    /// </summary>
    void Styles()
    {
        if (sCode != null) return;
        disc = Shape(64, false);
        ring = Shape(64, true);
        plate = Plate(64, 32, 10);
        white = Texture2D.whiteTexture;
        var bold = WEUiSkin.FontBold;
        sCode = new GUIStyle { font = bold, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white } };
        sName = new GUIStyle(sCode) { alignment = TextAnchor.MiddleLeft };
        sSmall = new GUIStyle(sCode) { font = WEUiSkin.Font, alignment = TextAnchor.MiddleLeft,
            normal = { textColor = WEUiSkin.Muted } };
        sBig = new GUIStyle(sCode); sClock = new GUIStyle(sCode); sPt = new GUIStyle(sCode);
    }
    private GUIStyle sCode, sName, sSmall, sBig, sClock, sPt;

    void OnGUI()
    {
        if (WEGameMaster.On) return;                              // admin runs its own board
        if (WETouchControls.VehicleHud) return;                   // the touch vehicle board replaces ours
        // Only repaint events draw; every other event returns here.
        if (!Showing || Event.current.type != EventType.Repaint) return;
        WEBattle d;
        if (!InBattle(out d)) return;
        Styles();
        // Sizes are designed for a 1080-pixel-high screen and scaled by s; at 1440 pixels s is
        // about 1.333, so the 70-unit plate height becomes about 93 pixels.
        const float BASE = 1080f;
        float s = Screen.height / BASE;
        float cx = Screen.width * 0.5f, top = 12f * s;
        float team_w = 330f * s, center_w = 170f * s, h_ = 70f * s;

        var pts = new List<WEBasePoint>();
        foreach (var p in WEBasePoint.All)
            if (p && !p.HomeBase) pts.Add(p);                 // spawn bases: fields, not flags
        // Ordinal sort by label keeps the objective row in the same order every frame, whatever
        // the culture.
        pts.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));
        // Index 0 is owner 0 and index 1 is owner 1; any other owner value, such as neutral, is
        // not counted.
        var held = new int[2];                                // by standing, not by colour
        foreach (var p in pts) if (p.Owner == 0 || p.Owner == 1) held[p.Owner]++;
        var players = new int[2];
        // Online, each player on team 0 or 1 is counted. Offline, only the local side shows one
        // player, with its team clamped into range.
        if (WENet.Active)
        {
            foreach (var pl in WENet.Players)
                if (pl.Team == 0 || pl.Team == 1) players[pl.Team]++;
        }
        else players[Mathf.Clamp(d.Possessed.Team, 0, 1)] = 1;

        if (WEPcHud.Realistic)
        {
            // The compact band replaces the whole full layout, so the return skips everything
            // below.
            Compact(d, pts, held, players, s, cx);
            return;
        }

        for (int t = 0; t < 2; t++)
        {
            float sign = t == 0 ? -1f : 1f;
            // Each team plate sits beside the centre plate. With s = 1 and cx = 960, team 0 spans
            // 545 to 875 and team 1 spans 1045 to 1375, leaving 170 units in the middle.
            var r = new Rect(cx + sign * (center_w * 0.5f + team_w * 0.5f) - team_w * 0.5f, top, team_w, h_);
            Color col = t == 0 ? WEUiSkin.UA : WEUiSkin.RU;

            GUI.color = new Color(0.09f, 0.106f, 0.078f, 0.9f);
            GUI.DrawTexture(r, plate);
            GUI.color = new Color(col.r, col.g, col.b, 0.95f);
            // Team-coloured underline, 3 units tall and inset 10 units at each end.
            GUI.DrawTexture(new Rect(r.x + 10f * s, r.yMax - 4f * s, r.width - 20f * s, 3f * s), white);

            // National badge: the flag's stripes, with the side's code over them.
            float bs = h_ - 18f * s;
            // Square badge, h_ minus 18 units on a side, placed on the plate's outer edge: left
            // for team 0 and right for team 1.
            var b = new Rect(t == 0 ? r.x + 10f * s : r.xMax - 10f * s - bs, r.y + 7f * s, bs, bs);
            if (t == 0)
            {
                GUI.color = new Color(0f, 0.36f, 0.73f);
                GUI.DrawTexture(new Rect(b.x, b.y, b.width, b.height * 0.5f), white);
                GUI.color = new Color(1f, 0.84f, 0f);
                GUI.DrawTexture(new Rect(b.x, b.y + b.height * 0.5f, b.width, b.height * 0.5f), white);
            }
            else
            {
                float bh = b.height / 3f;
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(b.x, b.y, b.width, bh), white);
                GUI.color = new Color(0f, 0.22f, 0.65f);
                GUI.DrawTexture(new Rect(b.x, b.y + bh, b.width, bh), white);
                GUI.color = new Color(0.84f, 0.17f, 0.12f);
                GUI.DrawTexture(new Rect(b.x, b.y + 2f * bh, b.width, bh), white);
            }
            // Drop shadow: the code is first drawn 1 unit down and right in 55% black, then in
            // white on top.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            sCode.fontSize = Mathf.RoundToInt(22f * s);
            GUI.Label(new Rect(b.x + 1f * s, b.y + 1f * s, b.width, b.height), t == 0 ? "UA" : "RU", sCode);
            GUI.color = Color.white;
            GUI.Label(b, t == 0 ? "UA" : "RU", sCode);

            // Text block beside the badge: name, then how many are here.
            float tx_ = t == 0 ? b.xMax + 12f * s : r.x + 12f * s;
            // Width left for the text after the badge, its padding and the 70-unit number column.
            float tw = team_w - bs - 34f * s - 70f * s;
            sName.alignment = t == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            sSmall.alignment = sName.alignment;
            // For team 1 the text block ends 12 units left of the badge and is right-aligned
            // toward it.
            var tr = new Rect(t == 0 ? tx_ : b.x - 12f * s - tw, r.y + 8f * s, tw, 28f * s);
            sName.fontSize = Mathf.RoundToInt(21f * s);
            GUI.color = col;
            GUI.Label(tr, t == 0 ? "UKRAINE" : "RUSSIA", sName);
            GUI.color = Color.white;
            sSmall.fontSize = Mathf.RoundToInt(15f * s);
            int troops = 0;
            // If Alive throws, the count stays 0 instead of aborting the whole draw.
            try { troops = d.Alive(t); } catch { }
            // Shows tickets when WEFrontline.Points is off, otherwise living troops; "player" is
            // singular only for exactly one.
            GUI.Label(new Rect(tr.x, tr.yMax, tw, 24f * s),
                players[t] + (players[t] == 1 ? " player" : " players") + "  ·  "
                + (!WEFrontline.Points ? Tickets(t) + " tickets" : troops + " troops"),
                sSmall);

            // The single number worth looking at: how much of this world they hold.
            var cn = new Rect(t == 0 ? r.xMax - 70f * s : r.x, r.y, 70f * s, h_ - 6f * s);
            sBig.fontSize = Mathf.RoundToInt(38f * s);
            // Outside points mode the share is shown as a percentage, so 0.437 shows as 44%; in
            // points mode it is the held count.
            GUI.Label(cn, !WEFrontline.Points ? Mathf.RoundToInt(WEFrontline.Share(t) * 100f) + "%" : held[t].ToString(), sBig);
            // sSmall is shared and re-aligned before each use, so every label sets its alignment
            // and size first.
            sSmall.alignment = TextAnchor.MiddleCenter;
            sSmall.fontSize = Mathf.RoundToInt(11f * s);
            GUI.Label(new Rect(cn.x, cn.yMax - 20f * s, cn.width, 16f * s), WELang.T(!WEFrontline.Points ? "GROUND" : "POINTS"), sSmall);
        }

        // Centre plate: clock, weather and mode.
        var c = new Rect(cx - center_w * 0.5f + 6f * s, top, center_w - 12f * s, h_);
        GUI.color = new Color(0.059f, 0.071f, 0.051f, 0.94f);
        GUI.DrawTexture(c, plate);
        GUI.color = WEUiSkin.Accent;
        GUI.DrawTexture(new Rect(c.x + 14f * s, c.yMax - 4f * s, c.width - 28f * s, 3f * s), white);
        GUI.color = Color.white;
        // Clamping the weather index makes an out-of-range value show the first or last sky name
        // instead of throwing.
        string wx = WEWeather.SkyNames[Mathf.Clamp((int)WEWeather.Current, 0, WEWeather.SkyNames.Length - 1)];
        sClock.fontSize = Mathf.RoundToInt(28f * s);
        GUI.Label(new Rect(c.x, c.y + 4f * s, c.width, 34f * s), WEWeather.Clock(), sClock);
        sSmall.alignment = TextAnchor.MiddleCenter;
        sSmall.fontSize = Mathf.RoundToInt(13f * s);
        // The end countdown is added only for a persistent war that has a clock.
        string line = wx.ToUpperInvariant() + (WEWar.Persistent && WEWar.HasClock ? "  ·  " + WELang.T("ENDS IN") + " " + WEWar.ResetText() : "");
        GUI.Label(new Rect(c.x, c.y + 38f * s, c.width, 22f * s), line, sSmall);
        GUI.color = WEUiSkin.Accent;
        sSmall.fontSize = Mathf.RoundToInt(12f * s);
        // The mode name hangs just below the centre plate.
        GUI.Label(new Rect(c.x, c.yMax + 3f * s, c.width, 18f * s), WEFrontline.ModeName, sSmall);
        GUI.color = Color.white;

        // Objective ring row: owner colour and capture progress over each flag.
        if (pts.Count > 0)
        {
            float ps = 40f * s, gap = 12f * s;
            // The row is centred on cx. With five points and s = 1, the width is 5×40 + 4×12 =
            // 248, so it starts at cx − 124.
            float total = pts.Count * ps + (pts.Count - 1) * gap;
            float px0 = cx - total * 0.5f, py0 = top + h_ + 10f * s;
            sPt.fontSize = Mathf.RoundToInt(19f * s);
            foreach (var p in pts)
            {
                var pr = new Rect(px0, py0, ps, ps);
                // Owner 0 uses the first side colour, owner 1 the second, and anything else grey.
                Color oc = p.Owner == 0 ? WEUiSkin.UA : p.Owner == 1 ? WEUiSkin.RU : new Color(0.30f, 0.33f, 0.28f);
                GUI.color = new Color(0f, 0f, 0f, 0.5f);
                // Half-black disc 2 units larger on each side, acting as a shadow.
                GUI.DrawTexture(new Rect(pr.x - 2f * s, pr.y - 2f * s, pr.width + 4f * s, pr.height + 4f * s), disc);
                GUI.color = new Color(oc.r, oc.g, oc.b, 0.92f);
                GUI.DrawTexture(pr, disc);
                // A contested flag shows its weight.
                float a = Mathf.Clamp(p.Control, -1f, 1f);
                if (Mathf.Abs(a) > 0.01f && Mathf.Abs(a) < 0.99f)
                {
                    Color tc = a > 0 ? WEUiSkin.UA : WEUiSkin.RU;
                    GUI.color = new Color(tc.r, tc.g, tc.b, 0.35f + 0.65f * Mathf.Abs(a));
                    GUI.DrawTexture(new Rect(pr.x - 4f * s, pr.y - 4f * s, pr.width + 8f * s, pr.height + 8f * s), ring);
                }
                else { GUI.color = new Color(1f, 1f, 1f, 0.35f); GUI.DrawTexture(pr, ring); }
                GUI.color = Color.white;
                GUI.Label(pr, p.Label, sPt);
                px0 += ps + gap;
            }
        }
        // Reset so later GUI drawing is not tinted.
        GUI.color = Color.white;
    }

    /// <summary>
    /// The compact top band: the clock at centre with the two faction counts
    /// flanking it, a line of mode, weather and players while peeking, then the
    /// objective row. It rests faint and wakes when the held points change or a
    /// point is being taken.
    /// </summary>
    void Compact(WEBattle d, List<WEBasePoint> pts, int[] held, int[] players, float s, float cx)
    {
        // Packs both held counts into one key; the values stay distinct while each side holds
        // fewer than 64 points. For example, 3 and 2 give 194.
        int key = held[0] * 64 + held[1];
        if (key != lastHeld)
        {
            // The first draw only records the key, because lastHeld starts at −1, so entering a
            // battle does not wake the HUD.
            if (lastHeld >= 0) WEPcHud.Wake();
            lastHeld = key;
        }
        bool contest = false;
        foreach (var p in pts)
        {
            float a = Mathf.Abs(Mathf.Clamp(p.Control, -1, 1));
            if (a > 0.01f && a < 0.99f) contest = true;
        }
        // Any point strictly between 1% and 99% control stamps the time; the band stays at full
        // strength for 2 seconds after the last such frame.
        if (contest) capAt = Time.unscaledTime;              // a point moving wakes the band
        // Fade factor for the band: never below 0.55, raised to WEPcHud.Alpha when that is higher,
        // and forced to 1 right after a capture.
        float peek = Mathf.Max(0.55f, WEPcHud.Alpha);
        if (Time.unscaledTime - capAt < 2f) peek = 1f;

        bool tickets = !WEFrontline.Points;
        float band_h = 28f * s, top = 50f * s;
        float team_w = 104f * s, rail = 210f * s;
        // The plate behind the band: faint at rest, firm when woken.
        GUI.color = new Color(0.05f, 0.06f, 0.045f, 0.42f * peek);
        // The plate spans the clock box plus one rail on each side, centred on cx.
        GUI.DrawTexture(new Rect(cx - team_w * 0.5f - rail, top, team_w + rail * 2f, band_h), plate);

        // Clock at the centre of the band.
        GUI.color = new Color(1f, 1f, 1f, 0.95f * peek);
        sClock.fontSize = Mathf.RoundToInt(19f * s);
        GUI.Label(new Rect(cx - team_w * 0.5f, top, team_w, band_h), WEWeather.Clock(), sClock);

        float bottom = top + band_h;
        for (int t = 0; t < 2; t++)
        {
            float sign = t == 0 ? -1f : 1f;
            var col = t == 0 ? WEUiSkin.UA : WEUiSkin.RU;
            // 52-unit count box directly beside the clock box: left of it for team 0, right of it
            // for team 1.
            var r = new Rect(t == 0 ? cx - team_w * 0.5f - 52f * s : cx + team_w * 0.5f,
                top, 52f * s, band_h);
            sBig.fontSize = Mathf.RoundToInt(21f * s);
            GUI.color = new Color(col.r, col.g, col.b, peek);
            GUI.Label(r, tickets ? Mathf.RoundToInt(WEFrontline.Share(t) * 100f) + "%" : held[t].ToString(), sBig);
            int troops = 0;
            try { troops = d.Alive(t); } catch { }
            sSmall.fontSize = Mathf.RoundToInt(13f * s);
            sSmall.alignment = t == 0 ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            // 112-unit label placed outside the count box.
            var tr = new Rect(t == 0 ? r.x - 112f * s : r.xMax, top, 112f * s, band_h);
            GUI.color = new Color(1f, 1f, 1f, 0.9f * peek);
            GUI.Label(tr, tickets ? Tickets(t) + " " + WELang.T("tickets") : troops + " " + WELang.T("troops"), sSmall);
            // National flag beside the count.
            float sq = 24f * s;
            // 24 by 15 flag placed outside the label and centred vertically in the band.
            var sqr = new Rect(t == 0 ? tr.x - sq - 10f * s : tr.xMax + 10f * s, top + (band_h - 15f * s) * 0.5f, sq, 15f * s);
            if (t == 0)
            {
                GUI.color = new Color(0f, 0.36f, 0.73f, peek); GUI.DrawTexture(new Rect(sqr.x, sqr.y, sqr.width, sqr.height * 0.5f), white);
                GUI.color = new Color(1f, 0.84f, 0f, peek); GUI.DrawTexture(new Rect(sqr.x, sqr.y + sqr.height * 0.5f, sqr.width, sqr.height * 0.5f), white);
            }
            else
            {
                float bh = sqr.height / 3f;
                GUI.color = new Color(1f, 1f, 1f, peek); GUI.DrawTexture(new Rect(sqr.x, sqr.y, sqr.width, bh), white);
                GUI.color = new Color(0f, 0.22f, 0.65f, peek); GUI.DrawTexture(new Rect(sqr.x, sqr.y + bh, sqr.width, bh), white);
                GUI.color = new Color(0.84f, 0.17f, 0.12f, peek); GUI.DrawTexture(new Rect(sqr.x, sqr.y + 2f * bh, sqr.width, bh), white);
            }
            // The team's own colour as a hairline along its half of the band.
            GUI.color = new Color(col.r, col.g, col.b, 0.8f * peek);
            // Hairline on the band's bottom 2 units, running from 8 units inside the rail's outer
            // end to the clock box.
            GUI.DrawTexture(new Rect(sign < 0 ? cx - team_w * 0.5f - rail + 8f * s : cx + team_w * 0.5f,
                top + band_h - 2f * s, rail - 8f * s, 2f * s), white);
        }

        // The second line, shown only while peeking.
        float y = bottom + 6f * s;
        if (WEPcHud.Peek)
        {
            string wx = WEWeather.SkyNames[Mathf.Clamp((int)WEWeather.Current, 0, WEWeather.SkyNames.Length - 1)];
            string line = WEFrontline.ModeName + "  ·  " + wx.ToUpperInvariant() + "  ·  " + players[0] + " / " + players[1] + " " + WELang.T("players")
                + (WEWar.Persistent && WEWar.HasClock ? "  ·  " + WELang.T("ENDS IN") + " " + WEWar.ResetText() : "");
            sSmall.alignment = TextAnchor.MiddleCenter;
            sSmall.fontSize = Mathf.RoundToInt(13f * s);
            GUI.color = Color.white;
            GUI.Label(new Rect(cx - 400f * s, y, 800f * s, 18f * s), line, sSmall);
            y += 22f * s;
        }

        // The objective row, faded with the band.
        if (pts.Count > 0)
        {
            float ps = 20f * s, gap = 8f * s;
            // Centred row. With four points and s = 1, the width is 4×20 + 3×8 = 104, so it starts
            // at cx − 52.
            float x0 = cx - (pts.Count * ps + (pts.Count - 1) * gap) * 0.5f;
            sPt.fontSize = Mathf.RoundToInt(11f * s);
            foreach (var p in pts)
            {
                var pr = new Rect(x0, y, ps, ps);
                Color oc = p.Owner == 0 ? WEUiSkin.UA : p.Owner == 1 ? WEUiSkin.RU : new Color(0.30f, 0.33f, 0.28f);
                GUI.color = new Color(oc.r, oc.g, oc.b, 0.85f * peek);
                GUI.DrawTexture(pr, disc);
                float a2 = Mathf.Clamp(p.Control, -1f, 1f);
                // Same capture rule as the full layout, but an idle point gets no ring, and the
                // ring's alpha ignores peek.
                if (Mathf.Abs(a2) > 0.01f && Mathf.Abs(a2) < 0.99f)
                {
                    Color tc = a2 > 0 ? WEUiSkin.UA : WEUiSkin.RU;
                    GUI.color = new Color(tc.r, tc.g, tc.b, 0.35f + 0.65f * Mathf.Abs(a2));
                    GUI.DrawTexture(new Rect(pr.x - 3f * s, pr.y - 3f * s, pr.width + 6f * s, pr.height + 6f * s), ring);
                }
                GUI.color = new Color(1f, 1f, 1f, peek);
                GUI.Label(pr, p.Label, sPt);
                x0 += ps + gap;
            }
        }
        GUI.color = Color.white;
    }

    /// <summary>Antialiased filled or ring disc (alpha mask).</summary>
    static Texture2D Shape(int n, bool hollow)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[n * n];
        float c = n * 0.5f, r = n * 0.5f - 1f, w = n * 0.07f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Distance is measured from each pixel's centre, hence the 0.5 offsets.
                float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c));
                float a = Mathf.Clamp01(r - d);
                // The hollow case also fades alpha in across the inner edge at r − w.
                if (hollow) a *= Mathf.Clamp01(d - (r - w));
                px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        t.SetPixels32(px); t.Apply(); return t;
    }

    /// <summary>
    /// Antialiased plate with two opposite corners clipped: distance to the
    /// nearest edge, as an alpha mask.
    /// </summary>
    static Texture2D Plate(int w, int h, int cut)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float px_ = x + 0.5f, py_ = y + 0.5f;
                float d = Mathf.Min(Mathf.Min(px_, py_), Mathf.Min(w - px_, h - py_));
                // Cuts the corner at x = 0, y = h. With w = 64, h = 32 and cut = 10, the pixel at
                // (0.5, 31.5) gives (0.5 + 0.5 − 10) × 0.7071, which is negative, so it is
                // transparent.
                d = Mathf.Min(d, (px_ + (h - py_) - cut) * 0.7071f);
                // Cuts the opposite corner, at x = w, y = 0.
                d = Mathf.Min(d, (w - px_ + py_ - cut) * 0.7071f);
                px[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d) * 255f));
            }
        t.SetPixels32(px); t.Apply(); return t;
    }

    static int Tickets(int t)
    {
        // Clients read WEWar.Tickets with the team clamped to 0 or 1; every other case asks
        // WEHealth.TicketsOf.
        if (WENet.IsClient) return WEWar.Tickets[Mathf.Clamp(t, 0, 1)];
        return WEHealth.TicketsOf(t);
    }
}
