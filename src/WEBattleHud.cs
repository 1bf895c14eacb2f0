using UnityEngine; using UnityEngine.UI;
using DordaLin;
/// <summary>The battlefield HUD.</summary>
public class WEBattleHud : MonoBehaviour
{
    public static bool On = true;
    string notice = ""; float noticeUntil, hitAt = -10f; bool hitKill; float seenHurt = -100f;
    float fps = 60f;
    // The parts of the interface already built in a scene are removed by hand, screen
    // by screen, each time you add one - and one is always missed. The screens are
    // recognised by their name instead, every few seconds.
    static readonly System.Collections.Generic.HashSet<string> oldScreens =
        new System.Collections.Generic.HashSet<string>
    { "Battle UI", "Capture UI", "Command", "Drone view", "Treatment",
      "Death canvas", "Battle setup", "Teams", "Soldier", "Armory", "Tactical map", "Periscope" };
    // Belong to this game and stay.
    static readonly System.Collections.Generic.HashSet<string> keep =
        new System.Collections.Generic.HashSet<string>
    { "Main menu", "Pause menu", "Settings", "Loading", "Fade", "Boot" };
    float nextSweep;
    string ammoText = "";
    string fpsText = "";
    int fpsShown = int.MinValue;
    int ammoLeft = int.MinValue, ammoSpare = int.MinValue;
    readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> pcKeys
        = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
    readonly GUIContent pcTmp = new GUIContent();
    GUIStyle sNoticePc, sPcBig, sPcSmall, sPcKey, sPcAct, sPcCompass;
    string pcName, pcHead = "", pcCount = "";
    bool pcSemi, pcReload;
    int pcLeft = int.MinValue, pcSpare = int.MinValue;
    float pcTurnAt = -100f, pcYaw;
    int pcBearing = -1; string pcBearingText = "";
    static readonly string[] pcDirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    public static void Attach(WEBattle d)
    {
        // Only one HUD ever exists, kept in the static inst. A destroyed instance compares false
        // under Unity's null check, so a later battle can attach again.
        if (!On || !d || inst) return;
        inst = d.gameObject.AddComponent<WEBattleHud>();
        inst.director = d;
    }
    static WEBattleHud inst;
    WEBattle director;
    void OnEnable() { WECombat.Hit += OnHit; }
    void OnDisable() { WECombat.Hit -= OnHit; }
    bool hooked;
    void Update()
    {
        if (!director) director = GetComponent<WEBattle>();
        if (director && !hooked)
        {
            hooked = true;
            // Subscribed once per HUD and never removed. A notice stays for 2.8 seconds of
            // unscaled time, and each one wakes the PC HUD.
            director.Notice += m => { notice = WELang.T(m); noticeUntil = Time.unscaledTime + 2.8f; WEPcHud.Wake(); };
        }
        // Smoothed average, moving 5% toward this frame's rate each frame. The 0.001 floor stops a
        // zero delta from dividing by zero, capping the reading at 1000.
        fps = Mathf.Lerp(fps, 1f / Mathf.Max(0.001f, Time.unscaledDeltaTime), 0.05f);
        // Set once, on the first Update. The -1 marks it as not yet taken.
        if (sweepFrom < 0f) sweepFrom = Time.unscaledTime;
        if (Time.unscaledTime >= nextSweep)
        {
            // The first 10 seconds after the first Update sweep once a second, to catch screens a
            // scene builds late. After that a sweep runs every 15 seconds. Timed on unscaled time,
            // so a paused game still sweeps.
            nextSweep = Time.unscaledTime + (Time.unscaledTime - sweepFrom < 10f ? 1f : 15f);
            Sweep();
        }
    }
    float sweepFrom = -1f;
    /// <summary>Removes the screens built before, where they are found.</summary>
    void Sweep()
    {
        // An exception ends only this sweep. The next one still runs on its schedule.
        try
        {
            // The true argument includes inactive canvases, so hidden screens are found too.
            foreach (var c in FindObjectsOfType<Canvas>(true))
            {
                if (!c) continue;
                string n = c.gameObject.name;
                bool old = oldScreens.Contains(n);
                // A canvas that is not one of this game's own and sits under the battle
                // is gone. The title screens, the settings and the loading screen are kept.
                if (!old && director && c.transform.IsChildOf(director.transform)
                    && !keep.Contains(n) && !n.StartsWith("WE") && !n.StartsWith("DordaLin")) old = true;
                // The text check runs only on canvases not already marked, not kept and not named
                // with a WE or DordaLin prefix.
                if (!old && !keep.Contains(n) && !n.StartsWith("WE") && !n.StartsWith("DordaLin"))
                    // The rest is told by its texts: the paused screen, the team list and
                    // the commander's menu.
                    foreach (var t in c.GetComponentsInChildren<Text>(true))
                        if (t && t.text != null && (t.text.StartsWith("PAUSED  ·") || t.text == "SOLDIERS"
                            || t.text.StartsWith("COMMAND"))) { old = true; break; }
                if (old)
                {
                    Debug.Log("[WE] ancien écran retiré : " + n);
                    // Destroy takes effect at the end of the frame, so the loop is not disturbed.
                    Destroy(c.gameObject);
                }
            }
        }
        catch (System.Exception e) { Debug.LogWarning("[WE] anciens écrans : " + e.Message); }
    }
    void OnHit(WESoldierBody shooter, WEBone zone)
    {
        var me = director && director.Possessed ? director.Possessed.Body : null;
        // Only the player's own shots answer with a hit marker - every hit of every
        // soldier passes through this same event.
        if (!me || shooter != me || !zone || zone.Owner == me.Body) return;
        hitAt = Time.unscaledTime;
        WEPcHud.Wake();
        // The marker turns red on a kill or on any head hit.
        hitKill = zone.Owner && zone.Owner.Dead || zone.Region == WEBodyPart.Head;
    }

    static Texture2D Tex(Color c)
    {
        var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply();
        // HideAndDontSave keeps the texture out of the scene and out of unloading. Nothing here
        // destroys it.
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    GUIStyle sAmmo, sSmall, sName, sChip, sNotice, sPrompt, sFeed, sCompass, sTag, sFps;
    Texture2D white;
    // The interface's own bold font, not the font Unity falls back to.
    void Styles()
    {
        // Built on the first repaint only. sAmmo stands as the built flag.
        if (sAmmo != null) return;
        Font fb = null;
        // A failed font lookup leaves null, and Unity's default font is used.
        try { fb = WEUiSkin.FontBold; } catch { }
        white = Tex(Color.white);
        sAmmo = new GUIStyle { font = fb, fontSize = 44, alignment = TextAnchor.MiddleRight,
            normal = { textColor = WEUiSkin.Text }, richText = true };
        sSmall = new GUIStyle { font = fb, fontSize = 20, alignment = TextAnchor.MiddleLeft,
            normal = { textColor = WEUiSkin.Muted }, richText = true };
        sName = new GUIStyle(sSmall) { fontSize = 19, normal = { textColor = WEUiSkin.Text } };
        sChip = new GUIStyle { font = fb, fontSize = 15, alignment = TextAnchor.MiddleCenter,
            normal = { background = Tex(WEUiSkin.Olive), textColor = new Color(.06f, .07f, .05f) } };
        sNotice = new GUIStyle { font = fb, fontSize = 34, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(.98f, .86f, .45f) } };
        sPrompt = new GUIStyle { font = fb, fontSize = 22, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = WEUiSkin.Text }, richText = true, wordWrap = true };
        sFeed = new GUIStyle { font = fb, fontSize = 19, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = WEUiSkin.Text }, richText = true };
        sCompass = new GUIStyle { font = fb, fontSize = 18, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = WEUiSkin.Text } };
        sTag = new GUIStyle { font = fb, fontSize = 18, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = WEUiSkin.Text } };
        sFps = new GUIStyle(sSmall) { alignment = TextAnchor.MiddleRight };
        sNoticePc = new GUIStyle(sNotice)
            { fontSize = 24, normal = { textColor = new Color(.93f, .90f, .80f) } };
        sPcBig = new GUIStyle { font = fb, fontSize = 34, alignment = TextAnchor.LowerRight,
            normal = { textColor = WEUiSkin.Text }, richText = true };
        sPcSmall = new GUIStyle { font = fb, fontSize = 16, alignment = TextAnchor.MiddleRight,
            normal = { textColor = WEUiSkin.Muted }, richText = true };
        sPcKey = new GUIStyle { font = fb, fontSize = 15, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = WEUiSkin.Text } };
        sPcAct = new GUIStyle { font = fb, fontSize = 15, alignment = TextAnchor.MiddleLeft,
            normal = { textColor = WEUiSkin.Muted } };
        sPcCompass = new GUIStyle { font = fb, fontSize = 15, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = WEUiSkin.Text } };
    }
    /// <summary>
    /// The white texture tinted by c, alpha included.
    /// </summary>
    void Box(Rect r, Color c) { GUI.DrawTexture(r, white, ScaleMode.StretchToFill, false, 0, c, 0, 0); }
    static void Shadow(Rect r, string text, GUIStyle s)
    {
        Color c = s.normal.textColor;
        s.normal.textColor = new Color(0, 0, 0, 0.7f * c.a);
        GUI.Label(new(r.x + 2, r.y + 2, r.width, r.height), text, s);
        s.normal.textColor = c;
        GUI.Label(r, text, s);
    }

    void OnGUI()
    {
        if (WEGameMaster.On) return;
        // The vehicle HUD draws its own sights - no rifle sight or ammunition over them.
        if (WEIntro.Active && WEBunker.On) return;
        if (WETouchControls.VehicleHud) return;
        // Only Repaint events draw. Layout and input events return here.
        if (!director || Event.current.type != EventType.Repaint) return;
        Styles();
        // Laid out on a 1080-row screen and scaled to fit, times the interface scale.
        float pk = 1f;
        try { pk = DordaLin.WEPrefs.InterfaceScale; } catch { }
        // Example: a 1440-row, 2560-wide screen at interface scale 1 gives scale 1.333 and a 1920
        // × 1080 layout. At interface scale 1.25 the layout is 1536 × 864.
        float scale = Screen.height / 1080f * pk;
        float w = Screen.width / scale, h = Screen.height / scale;
        var old = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        // The matrix is restored even when Draw throws.
        try { Draw(w, h, scale); }
        finally { GUI.matrix = old; }
    }
    bool Hidden
    {
        get
        {
            if (DordaLin.WEGameState.Current != DordaLin.WEGameState.State.Playing) return true;
            if (DordaLin.WEDroneCam.Busy) return true;
            if (WESettings.Open) return true;
            // An exception here counts as no death screen.
            try { if (WERealism.DeadScreen) return true; } catch { }
            return false;
        }
    }
    void Draw(float w, float h, float scale)
    {
        // The FPS readout comes first, even when the rest is hidden. The settings switch it off.
        if (DordaLin.WEPrefs.ShowFps)
        {
            // The string is rebuilt only when the rounded rate changes. int.MinValue forces the
            // first build.
            int f = Mathf.RoundToInt(fps); if (f != fpsShown) { fpsShown = f; fpsText = f + " FPS"; }
            Shadow(new Rect(w - 180, h - 30, 170, 26), fpsText, sFps);
        }
        if (Hidden) return;
        var me = director.Mode == WEBattle.ViewMode.Possessed ? director.Possessed : null;
        bool bay = WEBunker.On;
        // The kill feed is drawn before the alive check, so it stays up while the player is dead
        // or not possessing anyone.
        if (!bay) Feed(w);
        if (!me || !me.Alive || !me.Body) return;
        var pos = me.Body;
        // No names shown over them in the bay - soldiers stood in line, and a name per
        // head covered the lines.
        if (!bay) Tags(me, scale);
        HipDot(me, w, h, scale);
        HitMark(w, h);
        bool pc = WEPcHud.Realistic;
        HurtFrom(pos, w, h, pc);
        if (pc) AmmoPc(me, w, h); else Ammo(me, w, h);
        Prompt(me, w, h, pc);
        if (WEPrefs.Compass && !bay) { if (pc) CompassPc(w); else Compass(w, h); }
        if (pc && !bay) KeyBar(me, w, h);
        // Full strength until the last half second, then fading out. Example: 0.25 s left gives
        // alpha 0.5.
        float a = Mathf.Clamp01((noticeUntil - Time.unscaledTime) * 2f);
        if (a > 0 && notice.Length > 0)
        {
            GUIStyle ns = pc ? sNoticePc : sNotice;
            Color c = ns.normal.textColor;
            ns.normal.textColor = new Color(c.r, c.g, c.b, a * (pc ? 0.85f : 1f));
            Shadow(new Rect(w * 0.5f - 600, pc ? h - 190 : h - 205, 1200, 50), notice.ToUpperInvariant(), ns);
            ns.normal.textColor = c;
        }
    }

    void Ammo(WEBrain me, float w, float h)
    {
        var pos = me.Body;
        if (!pos.Armed || !pos.Rifle) return;
        var gun = pos.Rifle; var def = gun.Def;
        bool reloading = me.Reloading;
        int mag = me.Magazine;
        // A negative count is shown as a full magazine.
        int left = me.Ammo < 0 ? me.Magazine : me.Ammo;
        string weapon = def.Name;
        // Only a weapon with both modes follows the player's toggle. Auto-only reads AUTO, and
        // everything else reads SINGLE.
        string mode = def.Auto && def.Semi ? (me.SemiAuto ? "SINGLE" : "AUTO") : def.Auto ? "AUTO" : "SINGLE";
        Rect br = AmmoRect(w, h);
        Box(br, new Color(.06f, .07f, .05f, .3f));
        Box(new Rect(br.x, br.y, 4, br.height), WEUiSkin.Accent);
        Shadow(new Rect(br.x + 14, br.y + 4, 150, 24), weapon, sName);
        GUI.Label(new Rect(br.x + 14, br.y + 30, 66, 20), mode, sChip);
        if (reloading)
        {
            // A solid bar, where the thin one was read as missing.
            Shadow(new Rect(br.x, br.y + 2, br.width - 12, 50), "<size=24>RELOADING</size>", sAmmo);
            float p = pos.Rifle.ReloadProgress;
            Box(new Rect(br.x + 14, br.y + 60, br.width - 28, 6), new Color(1, 1, 1, .12f));
            Box(new Rect(br.x + 14, br.y + 60, (br.width - 28) * p, 6), WEUiSkin.Accent);
        }
        else
        {
            // Low is a quarter of the magazine, at least 1. Examples: 30 gives 7, 5 gives 1, and 0
            // rounds left is always low.
            bool low = left <= Mathf.Max(1, mag / 4);
            int nextSpare = WEInv.Current(me).Spare;
            // A negative spare count shows the magazine size instead.
            int spareShow = nextSpare >= 0 ? nextSpare : mag;
            // The whole reading is one string, rebuilt only when a number changes.
            if (left != ammoLeft || spareShow != ammoSpare)
            {
                ammoLeft = left; ammoSpare = spareShow;
                ammoText = (left == 0 ? "<color=#e8473a>" : "") + left +
                    (left == 0 ? "</color>" : "") + "<size=24><color=#8a9092> | " + spareShow + "</color></size>";
            }
            Shadow(new Rect(br.x, br.y, br.width - 12, 54), ammoText, sAmmo);
            // The magazine at a glance - one mark per few rounds, the spent ones dimmed.
            int perMark = Mathf.Max(1, Mathf.CeilToInt(mag / 40f));
            int marks = Mathf.CeilToInt(mag / (float)perMark);
            // The first `spent` marks are lit, and the rest are dimmed.
            int spent = Mathf.CeilToInt(left / (float)perMark);
            float cell = Mathf.Min(9f, (br.width - 28) / Mathf.Max(1, marks));
            for (int i = 0; i < marks; i++)
                Box(new Rect(br.x + 14 + i * cell, br.y + 58, Mathf.Max(2, cell - 3), 9),
                    i >= spent ? new Color(1, 1, 1, .12f)
                    : low ? new Color(.91f, .28f, .23f)
                    : WEUiSkin.Accent);
            if (low) Shadow(new Rect(br.x, br.y - 28, br.width, 24),
                left == 0 ? "<color=#e8473a>EMPTY — RELOAD</color>" : "<color=#87ab47>LOW — RELOAD</color>", sFps);
        }
    }

    /// <summary>The hand-held weapon's count at the bottom right; on mobile it is kept
    /// clear of the touch controls inside the safe area.</summary>
    static Rect AmmoRect(float w, float h)
    {
        // Physical pixels per layout unit, for converting the safe area.
        float phys = Screen.height > 0 ? Screen.height / h : 1f;
        if (!Application.isMobilePlatform) return new Rect(w - 250 - 20, h - 72 - 18, 250, 72);
        Rect sa = WEPerfMode.SafeArea;
        // On mobile, u is 12% of the shorter screen side, at least 48 px. The panel's right edge
        // sits 3.85u left of the safe area's right edge, and its left edge never goes left of
        // centre + 250.
        float u = Mathf.Max(48f, Mathf.Min(Screen.width, Screen.height) * 0.12f);
        float rightNow = (sa.xMax - 3.85f * u) / phys;
        return new Rect(Mathf.Max(w * 0.5f + 250f, rightNow - 250), h - 72 - 10, 250, 72);
    }
    /// <summary>
    /// The round's own path - the dot is the projection of the first thing along the barrel,
    /// not a reticle of its own, so the bullet lands where the dot appears.
    /// </summary>
    Vector2 dot;
    void HipDot(WEBrain me, float w, float h, float scale)
    {
        var pos = me.Body;
        bool aiming = director.FirstPerson && director.AimingDownSights;
        // No dot when aiming down sights in first person, through a gun sight, with the preference
        // off, or with no camera.
        if (!pos.Armed || aiming || !WEPrefs.HipDot || director.InGunSight
            || !director.View) return;
        WEGun gun = pos.Rifle;
        Vector3 from = gun.Muzzle, along = gun.Bore;
        Vector3 end = from + along * 300f;
        // Layer 2 (Unity's Ignore Raycast) and triggers are skipped. A miss leaves the point 300
        // units down the bore.
        if (Physics.Raycast(from, along, out var hit, 300f,
                            ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            // A hit on the shooter's own body carries no mark of its own.
            if (!WEShotQuery.ZoneOf(hit.collider) || WEShotQuery.ZoneOf(hit.collider).Owner != pos.Body)
                end = hit.point;
        }
        Vector3 v = WEBodycam.OnScreen(director.View.WorldToScreenPoint(end));
        // A z at or below zero lies behind the camera.
        if (v.z <= 0f) return;
        // Screen y runs up and GUI y runs down. Dividing by scale turns pixels into layout units.
        Vector2 p = new Vector2(v.x / scale, (Screen.height - v.y) / scale);
        // Moves 60% of the way to the new point each repaint. A zero dot is seeded directly.
        dot = Vector2.Lerp(dot == Vector2.zero ? p : dot, p, 0.6f);
        Box(new Rect(dot.x - 3, dot.y - 3, 6, 6), new Color(0, 0, 0, 0.5f));
        Box(new Rect(dot.x - 2, dot.y - 2, 4, 4), new Color(1, 1, 1, 0.85f));
    }
    /// <summary>The X mark on the aiming point - flashes where the shot struck.</summary>
    void HitMark(float w, float h)
    {
        if (!WEPrefs.HitMarker) return;
        // Lasts 0.22 s, fading linearly. Example: at 0.11 s, t is 0.5 and the arms are 1.175 times
        // their size.
        float t = Mathf.Clamp01(1f - (Time.unscaledTime - hitAt) / 0.22f);
        if (t <= 0f) return;
        Color c = hitKill ? new Color(1f, 0.2f, 0.15f, t) : new Color(1f, 1f, 1f, t * 0.95f);
        float grow = 1f + (1f - t) * 0.35f;   // the four arms open a little as it fades
        Vector2 o = new Vector2(w * 0.5f, h * 0.5f);
        Matrix4x4 save = GUI.matrix;
        for (int i = 0; i < 4; i++)
        {
            // RotateAroundPivot multiplies into GUI.matrix. Restoring it after each arm keeps the
            // rotations from adding up.
            GUIUtility.RotateAroundPivot(45f + i * 90f, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            Box(new Rect(o.x + 9 * grow, o.y - 1.5f, 12 * grow, 3), c);
            GUI.matrix = save;
        }
    }

    /// <summary>Where the last shots to this body came from - a caution needs nothing but an
    /// angle, which is why no arrow names a number.</summary>
    readonly Vector3[] hurtAt = new Vector3[4];
    /// <summary>
    /// Starting at -10 keeps any marker from showing at the start.
    /// </summary>
    readonly float[] hurtWhen = new float[] { -10f, -10f, -10f, -10f };
    void HurtFrom(WESoldierBody t, float w, float h, bool pc)
    {
        // Each new LastHurt value registers exactly one marker.
        if (director.LastHurt > seenHurt)
        {
            seenHurt = director.LastHurt;
            WEPcHud.Wake();
            // The place the fire came from - the attacker's chest when someone shot the
            // body within the last second.
            Vector3 from;
            // Attack age is measured in scaled time; marker age is unscaled.
            if (t.LastAttacker && Time.time - t.LastAttackTime < 1f && t.LastAttacker.Body)
                from = t.LastAttacker.Body.Chest.Body.position;
            // Otherwise where the last damage came from, or a point in front of the body.
            else if (WEHealth.Mine != null) from = WEHealth.Mine.HitFrom;
            else from = t.transform.position + t.transform.forward * 10f;
            int slot = 0;
            // Replaces the oldest of the four slots, so at most four markers show.
            for (int i = 1; i < hurtWhen.Length; i++) if (hurtWhen[i] < hurtWhen[slot]) slot = i;
            hurtAt[slot] = from; hurtWhen[slot] = Time.unscaledTime;
        }
        var cam = director.View; if (!cam) return;
        // The bearing off the way the camera is facing, drawn around the screen's centre.
        Vector3 forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
        Vector2 o = new Vector2(w * 0.5f, h * 0.5f);
        Matrix4x4 save = GUI.matrix;
        for (int i = 0; i < hurtAt.Length; i++)
        {
            // Each marker fades over 1.6 s.
            float a = Mathf.Clamp01(1f - (Time.unscaledTime - hurtWhen[i]) / 1.6f);
            Vector3 to = Vector3.ProjectOnPlane(hurtAt[i] - cam.transform.position, Vector3.up);
            // A source within 0.1 units horizontally has no bearing and is skipped.
            if (a <= 0f || to.sqrMagnitude < 0.01f) continue;
            // A bar drawn above centre and rotated by the signed yaw angle. 0° points to the top
            // of the screen and 90° to the right.
            float ang = Vector3.SignedAngle(forward, to, Vector3.up);
            GUIUtility.RotateAroundPivot(ang, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            if (pc) Box(new Rect(o.x - 46, o.y - 175, 92, 4), new Color(.75f, .08f, .05f, a * .6f));
            else Box(new Rect(o.x - 70, o.y - 190, 140, 10), new Color(.95f, .15f, .10f, a * .85f));
            GUI.matrix = save;
        }
    }

    void Prompt(WEBrain me, float w, float h, bool pc)
    {
        var pos = me.Body;
        string msg = "";
        if (WEBaseCrate.Near(me.Team, me.Here, 2.4f))
        {
            string t = WEBaseCrate.Short(me);
            msg = t.Length > 0 ? "USE  take supplies  <color=#9aa0a2>(" + t + ")</color>"
                               : "<color=#9aa0a2>Supplies - you have all you need</color>";
        }
        else if (pos.Rifle && !pos.Rifle.Held && !pos.Rifle.Stowed) msg = "USE  pick up the weapon";
        if (msg.Length == 0) return;
        // The five-character "USE  " is swapped for the E key's label on PC.
        if (pc && msg.StartsWith("USE  "))
            msg = "<color=#c9d3b0>[" + WEPcHud.Key(KeyCode.E) + "]</color>  " + msg.Substring(5);
        Shadow(new Rect(w * 0.5f - 450, h - 160, 900, 34), msg, sPrompt);
    }
    /// <summary>
    /// A compass along the bottom - the heading in degrees, the cardinals, a tick a bearing
    /// to be set against.
    /// </summary>
    void Compass(float w, float h)
    {
        var cam = director.View; if (!cam) return;
        float yaw = Mathf.Repeat(cam.transform.eulerAngles.y, 360f);
        float cx = w * 0.5f, y = h - 62f, span = 480f, px = 4.2f;
        // A rail, with the bearings ticking along it as the way turns.
        Box(new Rect(cx - span * 0.5f, y + 18, span, 2), new Color(1, 1, 1, .22f));
        string[] cards = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        for (int deg = 0; deg < 360; deg += 15)
        {
            float d = Mathf.DeltaAngle(yaw, deg);
            // Ticks every 15° within ±56° of the heading, at 4.2 units per degree: about ±235
            // units, inside the 480-unit rail.
            if (Mathf.Abs(d) > 56f) continue;
            float x = cx + d * px;
            bool major = deg % 45 == 0;
            Box(new Rect(x - 1, y + (major ? 8 : 12), 2, major ? 10 : 6),
                new Color(1, 1, 1, major ? .6f : .32f));
            // Major ticks fall every 45°, so deg / 45 indexes 0 to 7.
            if (major) Shadow(new Rect(x - 30, y - 16, 60, 22), cards[deg / 45], sCompass);
        }
        Box(new Rect(cx - 1, y + 4, 2, 16), WEUiSkin.Accent);
        // A yaw of 359.6 rounds to 360, and % 360 turns it into "000".
        Shadow(new Rect(cx - 40, y + 22, 80, 22), (Mathf.RoundToInt(yaw) % 360).ToString("000"), sCompass);
    }

    void BoxA(Rect r, Color c, float a) { c.a *= a; Box(r, c); }
    void AmmoPc(WEBrain me, float w, float h)
    {
        var pos = me.Body;
        if (!pos.Armed || !pos.Rifle) return;
        var gun = pos.Rifle; var def = gun.Def;
        bool reloading = me.Reloading;
        int mag = me.Magazine;
        int left = me.Ammo < 0 ? me.Magazine : me.Ammo;
        int more = WEInv.Current(me).Spare;
        int spare = more >= 0 ? more : mag;
        if (left != pcLeft || spare != pcSpare || me.SemiAuto != pcSemi || reloading != pcReload || !ReferenceEquals(def.Name, pcName))
        {
            // The first build does not wake the HUD; later changes do.
            if (pcLeft != int.MinValue) WEPcHud.Wake();
            pcLeft = left; pcSpare = spare; pcSemi = me.SemiAuto; pcReload = reloading; pcName = def.Name;
            string mode = def.Auto && def.Semi ? (me.SemiAuto ? "SEMI" : "AUTO") : def.Auto ? "AUTO" : "SEMI";
            pcHead = (def.Name ?? "").ToUpperInvariant() + "    " + mode;
            pcCount = (left == 0 ? "<color=#e8473a>" : "") + left + (left == 0 ? "</color>" : "")
                + "<size=19><color=#9aa092>  / " + spare + "</color></size>";
        }
        bool low = left <= Mathf.Max(1, mag / 4);
        float a = WEPcHud.Alpha;
        // The reload does not fade, and a count about to run out stays well visible.
        if (reloading) a = 1f;
        else if (low) a = Mathf.Max(a, 0.8f);
        // Below this, nothing is drawn, the meter included.
        if (a <= 0.01f) return;
        float pw = 280f, px = w - pw - 34;
        // Carried in the GUI colour's alpha - the lettering fades with it.
        Color prev = GUI.color;
        // GUI.color is multiplied, not replaced, and restored after the text.
        GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * a);
        Shadow(new Rect(px, h - 124, pw, 22), pcHead, sPcSmall);
        if (reloading) Shadow(new Rect(px, h - 102, pw, 44), "<size=22>" + WELang.T("RELOADING") + "</size>", sPcBig);
        else Shadow(new Rect(px, h - 102, pw, 44), pcCount, sPcBig);
        if (low && !reloading)
            Shadow(new Rect(px, h - 148, pw, 22), (left == 0 ? "<color=#e8473a>" : "<color=#c9b26a>")
                + "[" + WEPcHud.Key(KeyCode.R) + "]  " + WELang.T(left == 0 ? "EMPTY" : "RELOAD") + "</color>", sPcSmall);
        GUI.color = prev;
        // The magazine as a meter, or the reload's progress.
        float bw = 190f;
        float bx = w - 34 - bw, by = h - 54;
        float frac = reloading ? pos.Rifle.ReloadProgress
                     : mag > 0 ? Mathf.Clamp01(left / (float)mag) : 0f;
        BoxA(new Rect(bx, by, bw, 2), new Color(1, 1, 1, .16f), a);
        // Drawn from the right edge, so the bar shrinks toward the right. Example: 20 of 30 rounds
        // is 127 of 190 units.
        BoxA(new Rect(bx + bw * (1f - frac), by, bw * frac, 2),
            low && !reloading ? new Color(.91f, .28f, .23f, .9f) : new Color(.9f, .92f, .86f, .75f), a);
    }
    /// <summary>The compass along the top: fine ticks under the degree scale, a hairline
    /// rail, fading when the view is still.</summary>
    void CompassPc(float w)
    {
        var cam = director.View; if (!cam) return;
        float yaw = Mathf.Repeat(cam.transform.eulerAngles.y, 360f);
        // A turn over 0.35° since the last repaint restarts the idle timer.
        if (Mathf.Abs(Mathf.DeltaAngle(pcYaw, yaw)) > 0.35f) pcTurnAt = Time.unscaledTime;
        pcYaw = yaw;
        float fade = 1f;
        if (WEPcHud.IdleFade && !WEPcHud.Peek)
            fade = Mathf.Lerp(0.32f, 1f, Mathf.Clamp01(1f - (Time.unscaledTime - pcTurnAt - 1.2f) / 0.8f));
        // Never below 80% of the HUD's own alpha.
        fade = Mathf.Max(fade, WEPcHud.Alpha * 0.8f);
        // ±58° at 3.4 units per degree, so the rail spans about ±197 units.
        float cx = w * 0.5f, y = 8f, px = 3.4f, span = 58f;
        // The rail hairline and every tick along it carry the fade.
        BoxA(new Rect(cx - span * px, y + 24, span * px * 2, 1), new Color(1, 1, 1, .22f), fade);
        Color prevC = GUI.color;
        for (int deg = 0; deg < 360; deg += 15)
        {
            float d = Mathf.DeltaAngle(yaw, deg);
            if (Mathf.Abs(d) > span) continue;
            // Ticks fade over the last 14° at each end. Example: at 51° the factor is 0.5.
            float feather = Mathf.Clamp01((span - Mathf.Abs(d)) / 14f);
            float x = cx + d * px;
            bool major = deg % 45 == 0;
            BoxA(new Rect(x - .5f, y + (major ? 16 : 19), 1, major ? 8 : 5),
                new Color(1, 1, 1, major ? .7f : .4f), fade * feather);
            if (major)
            {
                GUI.color = new Color(prevC.r, prevC.g, prevC.b, prevC.a * fade * feather);
                Shadow(new Rect(x - 24, y - 2, 48, 18), pcDirs[deg / 45], sPcCompass);
                GUI.color = prevC;
            }
        }
        BoxA(new Rect(cx - 1, y + 12, 2, 14), WEUiSkin.Accent, fade);
        // The degree text is rebuilt only when a whole degree actually turns.
        int deg360 = Mathf.RoundToInt(yaw) % 360;
        if (deg360 != pcBearing) { pcBearing = deg360; pcBearingText = deg360.ToString("000"); }
        GUI.color = new Color(prevC.r, prevC.g, prevC.b, prevC.a * fade);
        Shadow(new Rect(cx - 30, y + 26, 60, 18), pcBearingText, sPcCompass);
        GUI.color = prevC;
    }
    /// <summary>The one row of key cards along the bottom - a card per thing the player can
    /// do right now.</summary>
    void KeyBar(WEBrain me, float w, float h)
    {
        if (!WEPcHud.KeyHints) return;
        float a = WEPcHud.Alpha;
        if (a <= 0.01f) return;
        // The same list is refilled on each repaint.
        pcKeys.Clear();
        var pos = me.Body;
        var inv = WEInv.Current(me);
        bool armed = pos.Armed && pos.Rifle;
        if (armed) pcKeys.Add(new(WEPcHud.Key(KeyCode.R), "Reload"));
        if (armed && pos.Rifle.Def.Auto && pos.Rifle.Def.Semi)
            pcKeys.Add(new(WEPcHud.Key(KeyCode.B), "Fire mode"));
        // Smoke takes the key whenever any is carried. Grenades show only without smoke.
        if (inv.Smokes > 0) pcKeys.Add(new(WEPcHud.Key(KeyCode.G), "Smoke"));
        else if (inv.Grenades > 0) pcKeys.Add(new(WEPcHud.Key(KeyCode.G), "Grenade"));
        if (inv.Bandages > 0) pcKeys.Add(new(WEPcHud.Key(KeyCode.Alpha4), "Bandage"));
        bool drone = false;
        // An exception leaves the drone card out.
        try { drone = me.Duty == DordaLin.WEBrain.Role.Operator || WEDrones.HasKit(me); }
        catch { }
        if (drone) pcKeys.Add(new(WEPcHud.Key(KeyCode.X), "Drone"));
        if (WEDrones.LocalJammerShown) pcKeys.Add(new(WEPcHud.Key(KeyCode.J), "Jammer"));
        pcKeys.Add(new(WEPcHud.Key(KeyCode.M), "Map"));
        if (WENet.Active && WENet.InBattle)
            pcKeys.Add(new(WEPcHud.Key(KeyCode.F9), "Mic"));
        pcKeys.Add(new("ALT", "Cursor"));
        pcKeys.Add(new("TAB", "HUD"));
        float x = 30, y = h - 46, kh = 24f;
        Color prevC = GUI.color;
        foreach (var kv in pcKeys)
        {
            pcTmp.text = kv.Key;
            // A card is at least as wide as it is tall.
            float kw = Mathf.Max(kh, sPcKey.CalcSize(pcTmp).x + 12);
            var r = new Rect(x, y, kw, kh);
            BoxA(r, new Color(.04f, .05f, .035f, .55f), a);
            // A bevel - a lit bottom line and a faint frame on the other sides.
            BoxA(new Rect(r.x, r.yMax - 1, r.width, 1), new Color(1, 1, 1, 0.45f), a);
            BoxA(new Rect(r.x, r.y, r.width, 1), new Color(1, 1, 1, 0.2f), a);
            BoxA(new Rect(r.x, r.y, 1, r.height), new Color(1, 1, 1, 0.2f), a);
            BoxA(new Rect(r.xMax - 1, r.y, 1, r.height), new Color(1, 1, 1, 0.2f), a);
            GUI.color = new Color(prevC.r, prevC.g, prevC.b, prevC.a * a);
            GUI.Label(r, kv.Key, sPcKey);
            string action = WELang.T(kv.Value);
            pcTmp.text = action;
            float aw = sPcAct.CalcSize(pcTmp).x;
            Shadow(new Rect(r.xMax + 7, y, aw + 4, kh), action, sPcAct);
            GUI.color = prevC;
            x = r.xMax + 7 + aw + 20;
            // The limit is checked after drawing, so the card that crosses it is still shown, and
            // the next is not.
            if (x > w * 0.5f - 160) break;
        }
    }

    void Feed(float w)
    {
        if (!WEPrefs.KillFeed) return;
        var kills = director.Kills;
        // The newest five, read from the end of the list. The first entry older than 12 s ends the
        // loop.
        for (int i = 0, n = kills.Count - 1; n >= 0 && i < 5; i++, n--)
        {
            var k = kills[n]; float age = Time.unscaledTime - k.Time;
            if (age > 12f) break;
            // Fades over the last 1.5 s. Example: age 11.25 gives 0.5.
            float a = Mathf.Clamp01((12f - age) / 1.5f);
            string line;
            if (k.IsEvent)
                line = "<color=#" + Hex(Team(k.VictimTeam)) + ">" + k.Text + "</color>";
            else
                line = (k.KillerTeam >= 0 ? "<color=#" + Hex(Team(k.KillerTeam)) + ">" + k.Killer + "</color>  ✕  " : "")
                    + "<color=#" + Hex(Team(k.VictimTeam)) + ">" + k.Victim + "</color>"
                    + (k.Cause != "" ? "  <color=#8d9395><size=15>" + k.Cause + "</size></color>" : "");
            var r = new Rect(w * 0.5f - 300, 112 + i * 30, 600, 28);
            Box(r, new Color(0.06f, 0.07f, 0.05f, 0.3f * a));
            Color tc = sFeed.normal.textColor; sFeed.normal.textColor = new Color(tc.r, tc.g, tc.b, a); GUI.Label(r, line, sFeed); sFeed.normal.textColor = tc;
        }
    }
    /// <summary>
    /// Teams 1 and 0 have their own colours; any other number is muted.
    /// </summary>
    static Color Team(int t) => t == 1 ? WEUiSkin.RU : t == 0 ? WEUiSkin.UA : WEUiSkin.Muted;
    /// <summary>
    /// Lightened 25% toward white. The rich-text colour tag takes RGB hex.
    /// </summary>
    static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(Color.Lerp(c, Color.white, 0.25f));

    /// <summary>
    /// Team-mates in view get their name above the head, and a blinking red cross when
    /// they are down or bleeding.
    /// </summary>
    void Tags(WEBrain me, float scale)
    {
        if (!director.View || Event.current.type != EventType.Repaint
            || WEGameMaster.On) return;
        var cam = director.View; var cp = cam.transform.position;
        // The mark's blink is a sine of the seconds - read once for all of them, not per body.
        float now = Time.unscaledTime;
        foreach (var b in WEBrain.All)
        {
            if (!b || b == me || !b.Alive || !b.Body || !b.Body.Body || !b.Body.Body.Head) continue;
            bool friendly = b.Team == me.Team;
            // 0.45 units above the head.
            Vector3 at = b.Body.Body.Head.Body.position + Vector3.up * 0.45f;
            // Team-mates show out to 150 units, others to 50.
            float d = Vector3.Distance(cp, at); float range = friendly ? 150f : 50f;
            if (d > range) continue;
            Vector3 v = WEBodycam.OnScreen(cam.WorldToScreenPoint(at));
            if (v.z <= 0f) continue;
            // The linecast sits after the range cull and the on-screen check.
            if (!friendly)
            {
                Vector3 tip = at - Vector3.up * 0.4f;
                // Layers 2 and 8 are ignored. A hit within 1 unit of the tip counts as reaching
                // the soldier.
                if (Physics.Linecast(cp, tip, out var blk, ~(1 << 2) & ~(1 << 8), QueryTriggerInteraction.Ignore))
                    if ((blk.point - tip).sqrMagnitude > 1f) continue;   // something stands in the way - no label
            }
            float x = v.x / scale, y = (Screen.height - v.y) / scale;
            // Full inside 75% of range, fading over the last quarter, capped at 0.92. Example: a
            // team-mate at 135 gets 0.37.
            float a = Mathf.Clamp01((range - d) / (range * 0.25f)) * 0.92f;
            // A blinking red cross over a team-mate who is down (faster) or bleeding.
            if (friendly && WEPrefs.NameTags)
            {
                bool init = WEHealth.IsDown(b);
                bool bleeding = !init && WEHealth.BleedMaskOf(b) != 0;
                if (init || bleeding)
                {
                    // Pulses between 0.35 and 1. Down blinks at 6 rad/s, bleeding at 3.5.
                    float pulse = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(now * (init ? 6f : 3.5f)));
                    // 26 units wide at the camera, 14 at 150 units, and 1.25 times larger when
                    // down.
                    float w = Mathf.Lerp(26f, 14f, Mathf.Clamp01(d / 150f)) * (init ? 1.25f : 1f);
                    float h = w * 0.34f;
                    float cy = y - 22 - w * 0.5f;   // above the name label
                    GUI.color = new Color(0, 0, 0, 0.55f * pulse);
                    GUI.DrawTexture(new Rect(x - w * 0.5f - 2, cy - h * 0.5f - 2, w + 4, h + 4), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x - h * 0.5f - 2, cy - w * 0.5f - 2, h + 4, w + 4), Texture2D.whiteTexture);
                    GUI.color = new Color(.95f, .08f, .06f, pulse);
                    GUI.DrawTexture(new Rect(x - w * 0.5f, cy - h * 0.5f, w, h), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(x - h * 0.5f, cy - w * 0.5f, h, w), Texture2D.whiteTexture);
                    // GUI.color is reset to white, not to its value before.
                    GUI.color = Color.white;
                }
            }
            // Names show only for team-mates.
            if (WEPrefs.NameTags)
            {
                if (friendly)
                {
                    Color oc = sTag.normal.textColor;
                    sTag.normal.textColor = friendly ? new Color(.55f, .75f, 1f, a)
                                                     : new Color(1, .42f, .36f, a);
                    GUI.Label(new Rect(x - 100, y - 12, 200, 24), b.name.Trim(), sTag);
                    sTag.normal.textColor = oc;
                }
            }
        }
    }
}
