/*
 * Draws two drone camera overlays with Unity IMGUI: a racing-style OSD (Fpv) and a consumer-camera
 * screen with buttons, minimap and zoom slider (Dji). Both must be called from an OnGUI pass; each
 * first calls Init, which lazily builds the shared styles and circle textures. Tick must run once
 * per frame to keep the smoothed frame rate that Fpv prints. The styles are static and shared, so
 * draw helpers that change a font size or text colour put it back. Fpv keeps a running mAh total
 * for one drone between calls.
 */
using System;
using UnityEngine;
using DordaLin;

/// <summary>FPV and DJI-style drone HUDs drawn with IMGUI.</summary>
public static class WEDroneHud
{
    /// <summary>
    /// Shared by every draw call; font sizes are reassigned from the screen height on each Fpv or
    /// Dji call.
    /// </summary>
    static GUIStyle sOsd, sOsdC;
    /// <summary>
    /// Exponential smoothing: each call moves fps 5% toward the current rate. At a steady 50 fps it
    /// starts from 40 and converges on 50. The 0.001 s floor keeps a zero delta from dividing by
    /// zero.
    /// </summary>
    public static void Tick() { fps = Mathf.Lerp(fps, 1f / Mathf.Max(0.001f, Time.unscaledDeltaTime), 0.05f); }
    static float fps = 40f;

    // Примитивы кадра
    /// <summary>Russian text when there is no pilot or the pilot is on team 1, Ukrainian otherwise.</summary>
    static bool Ru(WEDrone d) { return !d || !d.Pilot || d.Pilot.Team == 1; }
    /// <summary>
    /// Picks the Russian or Ukrainian string by the same rule as Ru.
    /// </summary>
    static string T(WEDrone d, string ru, string ua) { return Ru(d) ? ru : ua; }
    static GUIStyle sDji, sDjiB, sDjiS, sDjiC;
    static Texture2D white, disc, ring;

    /// <summary>
    /// Runs on every draw call, but the work is done only once.
    /// </summary>
    static void Init()
    {
        // Texture2D.whiteTexture is assigned first, so after the first pass this guard returns at
        // once.
        if (white) return;
        white = Texture2D.whiteTexture;
        disc = Circle(64, false);
        ring = Circle(64, true);
        sOsd = new GUIStyle { alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white }, richText = true };
        // If creating the OS font throws, the style keeps Unity's default font and the HUD still
        // draws.
        try { sOsd.font = Font.CreateDynamicFontFromOSFont(new[] { "Droid Sans Mono", "DejaVu Sans Mono", "Courier New", "monospace" }, 16); }
        catch { }
        sOsdC = new GUIStyle(sOsd) { alignment = TextAnchor.MiddleCenter };
        sDji = new GUIStyle { alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white }, richText = true };
        sDjiB = new GUIStyle(sDji) { fontStyle = FontStyle.Bold };
        sDjiS = new GUIStyle(sDji) { normal = { textColor = new Color(1, 1, 1, 0.80f) } };
        sDjiC = new GUIStyle(sDji) { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>
    /// Builds an n×n white texture whose alpha forms an antialiased disc, or a ring when hollow is
    /// set.
    /// </summary>
    static Texture2D Circle(int n, bool hollow)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        float c = n * 0.5f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                // Gives a one-pixel soft edge. With n = 64, c = 32: a pixel at distance 31.5 gets
                // alpha 0.5, and one at 20 gets 1.
                float a = Mathf.Clamp01(c - dist);
                // Fades out the inside, leaving a band about five texture pixels wide. At distance
                // 20, 20 − 27 clamps to 0. At 30 the factor is 1.
                if (hollow) a *= Mathf.Clamp01(dist - (c - 5f));
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        t.Apply();
        return t;
    }

    static void Box(Rect r, Color c) { GUI.DrawTexture(r, white, ScaleMode.StretchToFill, true, 0, c, 0, 0); }
    static void Tex(Rect r, Texture t, Color c) { GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0, c, 0, 0); }
    /// <summary>
    /// Draws outlined text: four black copies offset one pixel diagonally, then the label in colour
    /// c. The outline alpha is 85% of c's alpha.
    /// </summary>
    static void Out(Rect r, string s, GUIStyle st, Color c)
    {
        Color o = st.normal.textColor;
        st.normal.textColor = new Color(0, 0, 0, c.a * 0.85f);
        for (int i = 0; i < 4; i++) GUI.Label(new Rect(r.x + (i < 2 ? -1 : 1), r.y + (i % 2 == 0 ? -1 : 1), r.width, r.height), s, st);
        st.normal.textColor = c;
        GUI.Label(r, s, st);
        // Restores the shared style's colour so later labels are not tinted.
        st.normal.textColor = o;
    }

    // ---- FPV display (big type on camera) ------------------

    static float usedMah; static WEDrone mahFor;
    /// <summary>
    /// Lays everything out in units of u, one hundredth of the screen height, so the OSD scales
    /// with resolution.
    /// </summary>
    public static void Fpv(WEDrone d, bool locked, bool recording, float w, float h)
    {
        if (!d) return;
        Init();
        float u = h / 100f;
        sOsdC.fontSize = sOsd.fontSize = Mathf.RoundToInt(u * 4.4f);
        var gw = new Color(0.95f, 0.95f, 0.95f, 0.95f);
        // Changing drones restarts the consumption counter.
        if (mahFor != d) { mahFor = d; usedMah = 0f; }
        // Maps stick y from −1..1 to 0..1. Boost adds 0.3 and the result is clamped.
        float thr = Mathf.Clamp01(d.Stick.y * 0.5f + 0.5f + (d.Boost ? 0.3f : 0f));
        // Simulated current. With thr 0.5 and speed 20: 4 + 19 + 5 = 28 A.
        float amp = 4f + thr * 38f + d.Velocity.magnitude * 0.25f;
        // A × 1000 / 3600 gives mAh per second, then scaled by 0.35. At 28 A that is about 2.7 mAh
        // each second.
        usedMah += amp * 1000f / 3600f * Time.unscaledDeltaTime * 0.35f;
        float batt = Mathf.Clamp01(d.Battery);
        // Full-charge span of 14.2–16.8 V, minus a load sag of 0.012 V per amp. Full battery at 28
        // A gives 16.46 V, shown below as 4.12 V per cell (divided by four).
        float volt = Mathf.Lerp(14.2f, 16.8f, batt) - amp * 0.012f;
        // Angle between the nose and its horizontal projection, taken around the right axis and
        // negated so nose-up reads positive.
        float pitch = -Vector3.SignedAngle(Vector3.ProjectOnPlane(d.transform.forward, Vector3.up), d.transform.forward, d.transform.right);
        bool signalLo = d.Link < 45f;

        // 1. Вольтаж + ячейки сверху (центр). Без плашки и без круга.
        Out(new Rect(0f, u * 4f, w, u * 6f), volt.ToString("0.0") + "V   " + (volt / 4f).ToString("0.00") + "V", sOsdC, gw);
        // The warning blinks: it is visible for 0.55 s of every 0.8 s.
        if (signalLo && Mathf.Repeat(Time.unscaledTime, 0.8f) < 0.55f)
            Out(new Rect(0f, h * 0.4f, w, u * 6f), T(d, "Слабый сигнал", "Слабкий сигнал"), sOsdC, gw);

        // 2. Горизонт/нос + 3. паддок.
        Horizon(d, w, h, u, locked);

        // 8. левый верх: чека / link / RXg / TXg
        float left = w * 0.05f; float ty = h * 0.56f, lh = u * 6.5f;
        // Speeds above 3 count as flying, which flips the "Чека" answer.
        bool flying = d.Velocity.magnitude > 3f;
        Out(new Rect(left, ty, w * 0.4f, lh), T(d, "Чека: ", "Чека: ") + (flying ? T(d, "нет", "ні") : T(d, "да", "так")), sOsd, gw);
        Out(new Rect(left, ty + lh, w * 0.4f, lh), signalLo ? "link-lo" : "link-ok", sOsd, gw);
        Out(new Rect(left, ty + lh * 2.4f, w * 0.4f, lh), "RXg: " + (!signalLo ? "--" : Mathf.RoundToInt(d.Link).ToString()), sOsd, gw);
        Out(new Rect(left, ty + lh * 3.4f, w * 0.4f, lh), "TXg: --", sOsd, gw);

        // 7. правый верх: A / mAh / % / газ / pitch
        float right = w * 0.84f; float y7 = h * 0.56f;
        Out(new Rect(right, y7, w * 0.15f, lh), amp.ToString("0.0") + " A", sOsd, gw);
        Out(new Rect(right, y7 + lh, w * 0.15f, lh), Mathf.RoundToInt(usedMah).ToString() + " mAh", sOsd, gw);
        Out(new Rect(right, y7 + lh * 2f, w * 0.15f, lh), Mathf.RoundToInt(batt * 100f).ToString() + " %", sOsd, gw);
        Out(new Rect(right, y7 + lh * 3.4f, w * 0.16f, lh), T(d, "газ: ", "газ: ") + Mathf.RoundToInt(thr * 100f).ToString() + " %", sOsd, gw);
        Out(new Rect(right, y7 + lh * 4.4f, w * 0.16f, lh), "pitch: " + pitch.ToString("0.0"), sOsd, gw);

        // 12. FPS снизу (центр)
        Out(new Rect(0f, h - u * 12f, w, u * 6f), "FPS: " + Mathf.RoundToInt(Mathf.Min(fps, 60f)), sOsdC, gw);

        // низ-центр: запись / темп / закрепить / вкл темп / стандарт
        float by = h - u * 6.5f;
        // The five labels are matched by index to the x fractions in sXf.
        string[] sL = Ru(d)
            ? new[] { "Запись", "Темп.", "Загр.", "Вкл. темп.", "Станд." }
            : new[] { "Запис", "Темп.", "Завант.", "Увім. темп.", "Станд." };
        float[] sXf = new[] { 0.22f, 0.43f, 0.50f, 0.60f, 0.71f };
        // Temporarily shrinks the shared font for the status row; restored after the loop.
        int fsO = sOsd.fontSize; sOsd.fontSize = Mathf.RoundToInt(u * 3.4f);
        for (int i = 0; i < sL.Length; i++)
        {
            // Index 4 is always green. Index 0 blinks red while recording: full alpha for 0.6 s of
            // each second, 0.35 otherwise. The rest are dim white.
            Color c = i == 4 ? new Color(0.35f, 0.9f, 0.35f, 0.95f) : (i == 0 && recording) ? new Color(1f, 0.25f, 0.2f, Mathf.Repeat(Time.unscaledTime, 1f) < 0.6f ? 1f : 0.35f) : new Color(1f, 1f, 1f, 0.55f);
            Out(new Rect(w * sXf[i], by, w * 0.12f, u * 5f), sL[i], sOsd, c);
        }
        sOsd.fontSize = fsO;

        // низ-право: SN
        Out(new Rect(w * 0.84f, by, w * 0.15f, u * 5f), "SN: MOD-FPV", sOsd, gw);
    }

    // 2. Линия горизонта (поворачивается на roll) с боковыми риски́
    static void Horizon(WEDrone d, float w, float h, float u, bool locked)
    {
        // Uses the camera rendering now, falling back to the battle view. With neither, the
        // horizon stays centred and unrotated.
        var cam = Camera.current ? Camera.current : (WEBattle.Instance ? WEBattle.Instance.View : null);
        Vector2 mid = new Vector2(w * 0.5f, h * 0.45f);
        float roll = 0f;
        if (cam)
        {
            var ct = cam.transform;
            var f = Vector3.ProjectOnPlane(ct.forward, Vector3.up);
            // Skipped when the camera looks nearly straight up or down, where the horizontal
            // forward vector degenerates.
            if (f.sqrMagnitude > 0.01f)
            {
                // Projects a point 1000 units ahead on the horizontal, so the dashes sit on the
                // visible horizon. Viewport y is flipped because GUI y grows downward.
                var vp = cam.WorldToViewportPoint(ct.position + f.normalized * 1000f);
                if (vp.z > 0f) mid = new Vector2(vp.x * w, (1f - vp.y) * h);
            }
            Vector3 wingRef = Vector3.ProjectOnPlane(Vector3.up, ct.forward);
            // Roll is the angle, about the view axis, between the camera's up and world up, both
            // projected onto the screen plane.
            roll = -Vector3.SignedAngle(Vector3.ProjectOnPlane(ct.up, ct.forward), wingRef, ct.forward);
        }
        Matrix4x4 gm = GUI.matrix;
        // Rotates every following draw around the horizon centre until GUI.matrix is restored.
        GUIUtility.RotateAroundPivot(roll, mid);
        var lineCol = new Color(1f, 1f, 1f, 0.8f);
        for (float x = -w * 0.32f; x <= w * 0.32f; x += u * 2.6f)
        {
            // Dashes every 2.6u across ±32% of the width, leaving a gap of ±5u in the middle.
            if (Mathf.Abs(x) > u * 5f) Box(new Rect(mid.x + x, mid.y - u * 0.2f, u * 0.6f, u * 0.4f), lineCol);
        }
        // Restoring the matrix here keeps the crosshair and later HUD elements unrotated.
        GUI.matrix = gm;
        // 3. Перекрестие под нос
        Color gwc = locked ? new Color(0.35f, 1f, 0.4f, 0.95f) : new Color(1f, 1f, 1f, 0.9f);
        // Arm half-length and line thickness; the thickness never drops below one pixel.
        float cs = u * 1.6f, ts = Mathf.Max(1f, u * 0.25f);
        Box(new Rect(w * 0.5f - cs, h * 0.52f - ts * 0.5f, cs * 2f, ts), gwc);
        Box(new Rect(w * 0.5f - ts * 0.5f, h * 0.52f - cs, ts, cs * 2f), gwc);
    }

    /// <summary>
    /// Any field, or the whole object, may be null; the matching control is then drawn without a
    /// tap handler.
    /// </summary>
    public class DjiButtons { public System.Action Rec, CamUp, CamDown, Zoom, IR, Back; }
    public struct DjiState { public float CamPitch, Zoom; public bool Thermal; public int Grenades; public float LightUntil; public Vector3 Home; }

    /// <summary>
    /// s is a copy, so nothing drawn here can change the caller's state; taps reach the caller only
    /// through the actions in b.
    /// </summary>
    public static void Dji(WEDrone d, DjiState s, bool recording, float recSeconds, float w, float h, DjiButtons b)
    {
        if (!d) return;
        Init();
        float u = h / 100f;
        // sTitle is the same object as sDji, so the next line also sets sDji's size.
        var sTitle = sDji;
        sDjiB.fontSize = sDjiC.fontSize = Mathf.RoundToInt(u * 3.6f);
        sTitle.fontSize = sDjiB.fontSize;
        sDjiS.fontSize = Mathf.RoundToInt(u * 2.7f);
        bool ru = Ru(d);

        // --- top bar ----------------------------------------------------
        var barCol = new Color(0, 0, 0, 0.38f);
        Box(new Rect(0f, 0f, w, u * 9f), barCol);
        Btn(new Rect(u * 1.5f, u * 1.5f, u * 6f, u * 6f), "‹", b != null ? b.Back : null, sDjiC, 2.2f);
        GUI.Label(new Rect(u * 9f, 0, u * 18f, u * 9f), WELang.T("N Mode"), sDjiB);
        Box(new Rect(u * 27f, u * 2.5f, Mathf.Max(1f, u * 0.25f), u * 4f), new Color(1, 1, 1, 0.5f));
        GUI.Label(new Rect(u * 30f, 0, u * 30f, u * 9f), d.Altitude > 0.4f ? (ru ? "В полёте" : "У польоті") : (ru ? "На земле" : "На землі"), sDjiB);

        float battFrac = Mathf.Clamp01(d.Battery);
        int batt = Mathf.RoundToInt(battFrac * 100f);
        // Battery ring colour: green above 30%, amber above 15%, red otherwise.
        var ringCol = batt > 30 ? new Color(0.25f, 0.85f, 0.35f) : batt > 15 ? new Color(1f, 0.7f, 0.1f) : new Color(1f, 0.25f, 0.2f);
        var br = new Rect(w * 0.5f - u * 9f, u * 1.2f, u * 6.6f, u * 6.6f);
        Tex(br, disc, new Color(0.05f, 0.05f, 0.05f, 0.9f));
        Tex(br, ring, ringCol);
        // Shrinks the shared centred style for the percentage inside the ring, then puts back the
        // 3.6u base size.
        sDjiC.fontSize = Mathf.RoundToInt(u * 2.8f);
        GUI.Label(br, batt.ToString(), sDjiC);
        sDjiC.fontSize = Mathf.RoundToInt(u * 3.6f);
        // Holds seconds, not minutes: a 31-minute full charge scaled by battery. At 50% it holds
        // 930, printed as "15 min : 30 sec".
        int totalMin = Mathf.RoundToInt(battFrac * 31f * 60f);          // ~31 min full charge
        GUI.Label(new Rect(br.xMax + u * 1.5f, 0, u * 30f, u * 9f), (totalMin / 60) + " min : " + (totalMin % 60).ToString("00") + " sec", sDjiB);

        float x = w - u * 44f;
        // One bar per 25 link points, rounded up and clamped to 0–4. Link 60 gives 3 bars.
        int bars = Mathf.Clamp(Mathf.CeilToInt(d.Link / 25f), 0, 4);
        for (int i = 0; i < 4; i++)
            Box(new Rect(x + i * u * 1.3f, u * 6f - (i + 1) * u * 0.9f, u * 0.9f, (i + 1) * u * 0.9f), i < bars ? Color.white : new Color(1, 1, 1, 0.3f));
        GUI.Label(new Rect(x + u * 5.6f, 0, u * 6f, u * 9f), WELang.T("RC"), sDjiS);
        var dd = new Rect(x + u * 12f, u * 1.8f, u * 5.4f, u * 5.4f);
        Tex(dd, disc, new Color(0.9f, 0.15f, 0.12f, 0.9f));
        sDjiC.fontSize = Mathf.RoundToInt(u * 2.6f);
        GUI.Label(dd, "!", sDjiC);
        sDjiC.fontSize = Mathf.RoundToInt(u * 3.6f);
        // A count derived from Link, clamped to 6–32. Link 100 gives 32 and link 0 gives 18.
        GUI.Label(new Rect(x + u * 20f, 0, u * 12f, u * 9f), "⌖ " + Mathf.Clamp(Mathf.RoundToInt(18 + d.Link * 0.14f), 6, 32), sDjiB);
        GUI.Label(new Rect(w - u * 9f, 0, u * 8f, u * 9f), "•••", sDjiC);

        // --- left column: camera up / down / IR -------------------------
        float cx = u * 3f, cy = h * 0.30f;
        Btn(new Rect(cx, cy, u * 9f, u * 9f), "⇡", b != null ? b.CamUp : null, sDjiC, 1.6f);
        float cc = u * 3f;
        Btn(new Rect(cc, cy + u * 11f, u * 9f, u * 9f), "⇣", b != null ? b.CamDown : null, sDjiC, 1.6f);
        // The label shows the current thermal mode; the tap goes to the IR action.
        Btn(new Rect(cc, cy + u * 22f, u * 9f, u * 9f), s.Thermal ? "IR" : "VIS", b != null ? b.IR : null, sDjiC, 0.9f);
        GUI.Label(new Rect(cc - u * 1f, cy + u * 32f, u * 12f, u * 5f), Mathf.RoundToInt(s.CamPitch) + "°", sDjiC);

        // --- right column: record / playback / auto ---------------------
        float R = w - u * 15f;
        float sc = R + u * 6f;
        GUI.Label(new Rect(R, h * 0.30f, u * 12f, u * 6f), "▣", sDjiC);
        var cap = new Rect(sc - u * 5f, h * 0.42f, u * 10f, u * 10f);
        Tex(cap, disc, new Color(0, 0, 0, 0.75f));
        GUI.Label(cap, WELang.T("AF"), sDjiC);

        var circ = new Rect(sc - u * 6.5f, h * 0.55f, u * 13f, u * 13f);
        Tex(circ, ring, new Color(1f, 1f, 1f, 0.9f));
        // While recording, the inner mark is a small 6u square. Otherwise it is a red disc inset
        // 1.5u inside the ring.
        var sq = recording ? new Rect(circ.center.x - u * 3f, circ.center.y - u * 3f, u * 6f, u * 6f) : new Rect(circ.x + u * 1.5f, circ.y + u * 1.5f, circ.width - u * 3f, circ.height - u * 3f);
        if (recording) Box(sq, new Color(0.95f, 0.15f, 0.12f)); else Tex(sq, disc, new Color(0.95f, 0.15f, 0.12f));
        // An invisible tap target over the whole ring.
        if (b != null && b.Rec != null) WETap.Button(circ, "", GUIStyle.none, b.Rec);

        GUI.Label(new Rect(R, h * 0.72f, u * 12f, u * 6f), "▶", sDjiC);
        GUI.Label(new Rect(R, h * 0.86f, u * 12f, u * 6f), WELang.T("AUTO"), sDjiC);

        // --- spotlight rig (popup under gimbal) -------------------------
        if (Time.time < s.LightUntil)
        {
            var rig = new Rect(w * 0.5f - u * 22f, h * 0.38f, u * 44f, u * 22f);
            Box(rig, new Color(0.15f, 0.15f, 0.15f, 0.72f));
            var lamp = new Rect(rig.center.x - u * 2.5f, rig.y + u * 3f, u * 5f, u * 6f);
            Tex(lamp, disc, new Color(1f, 1f, 1f, 0.95f));
            Box(new Rect(lamp.center.x - u * 1.2f, lamp.yMax - u * 0.5f, u * 2.4f, u * 1.4f), new Color(1, 1, 1, 0.95f));
            // Five rays fanned from −60° to +60° in 30° steps. The matrix is restored each pass so
            // rotations do not accumulate.
            for (int i = 0; i < 5; i++)
            {
                Matrix4x4 m = GUI.matrix;
                GUIUtility.RotateAroundPivot(-60f + i * 30f, lamp.center);
                Box(new Rect(lamp.center.x - u * 0.2f, lamp.y - u * 2.6f, u * 0.4f, u * 1.4f), Color.white);
                GUI.matrix = m;
            }
            GUI.Label(new Rect(rig.x, rig.y + u * 12f, rig.width, u * 7f), ru ? "Нижняя подсветка вкл" : "Нижнє підсвічування увімк.", sDjiC);
        }

        // --- bottom bar: minimap / telemetry / zoom ---------------------
        var mini = new Rect(u * 2f, h - u * 22f, u * 20f, u * 20f);
        MiniMap(d, s, mini, u);

        var vel = d.Velocity;
        // Horizontal speed from the x and z components only; vertical speed is shown unsigned next
        // to it.
        float horiz = new Vector2(vel.x, vel.z).magnitude;   // рядом с картой
        float vert = vel.y;
        GUI.Label(new Rect(mini.xMax + u * 2f, h - u * 17f, u * 16f, u * 5f), horiz.ToString("0.0") + "m/s", sDjiS);
        GUI.Label(new Rect(mini.xMax + u * 19f, h - u * 17f, u * 16f, u * 5f), Mathf.Abs(vert).ToString("0.0") + "m/s", sDjiS);
        // Home follows the pilot while the pilot has a body, and otherwise falls back to the
        // stored Home.
        Vector3 home = d.Pilot && d.Pilot.Body ? d.Pilot.Here : s.Home;
        // Ground distance only; height difference is ignored.
        float dist = Vector2.Distance(new Vector2(home.x, home.z), new Vector2(d.transform.position.x, d.transform.position.z));
        GUI.Label(new Rect(mini.xMax + u * 2f, h - u * 11f, u * 16f, u * 7f), "H " + Mathf.RoundToInt(d.Altitude) + "m", sDjiB);
        GUI.Label(new Rect(mini.xMax + u * 19f, h - u * 11f, u * 16f, u * 7f), "D " + Mathf.RoundToInt(dist) + "m", sDjiB);

        // zoom slider
        float sx = w * 0.36f, sy = h - u * 7f, slen = w * 0.2f;
        Box(new Rect(sx, sy, slen, Mathf.Max(1f, u * 0.25f)), new Color(1, 1, 1, 0.6f));
        // Nine ticks; indexes 0, 4 and 8 are drawn taller.
        for (int i = 0; i <= 8; i++)
            Box(new Rect(sx + slen * i / 8f, sy - u * (i % 4 == 0 ? 1.4f : 0.7f), Mathf.Max(1f, u * 0.2f), u * (i % 4 == 0 ? 1.4f : 0.7f)), new Color(1, 1, 1, 0.6f));
        // Log scale: zoom 2 puts the handle at one third and zoom 4 at two thirds. Zoom below 1 is
        // treated as 1, and InverseLerp pins anything past 8x to the end.
        float handle = Mathf.InverseLerp(0f, 3f, Mathf.Log(Mathf.Max(1f, s.Zoom), 2f));   // 1x..8x (log2(8)=3)
        Box(new Rect(sx + slen * handle - u * 0.3f, sy - u * 2.4f, u * 0.6f, u * 2.4f), new Color(1f, 0.85f, 0.2f));
        var zb = new Rect(sx + slen * handle - u * 4f, sy - u * 8f, u * 8f, u * 4.4f);
        Box(zb, new Color(0, 0, 0, 0.6f)); sDjiC.fontSize = Mathf.RoundToInt(u * 2.8f);
        // One decimal below 10x and whole numbers from 10x up.
        GUI.Label(zb, s.Zoom.ToString(s.Zoom < 10f ? "0.0" : "0") + "x", sDjiC);
        GUI.Label(new Rect(sx - u * 2f, sy + u * 0.8f, u * 6f, u * 4f), "1x", sDjiC);
        sDjiC.fontSize = Mathf.RoundToInt(u * 3.6f);
        // The tap area spans the slider plus padding; the Zoom action receives no position.
        if (b != null && b.Zoom != null) WETap.Button(new Rect(sx - u * 2f, sy - u * 9f, slen + u * 4f, u * 13f), "", GUIStyle.none, b.Zoom);

        float x2 = w * 0.72f, y2 = h - u * 12f;
        // Floored to whole seconds. 125.7 is printed as "02:05".
        int rs = Mathf.FloorToInt(recSeconds);
        GUI.Label(new Rect(x2, y2, u * 18f, u * 5f), ru ? "Память" : "Пам'ять", sDjiS);
        GUI.Label(new Rect(x2, y2 + u * 4.5f, u * 18f, u * 5f), (rs / 60).ToString("00") + ":" + (rs % 60).ToString("00"), sDjiB);
        GUI.Label(new Rect(x2 + u * 15f, y2, u * 14f, u * 5f), WELang.T("RES&FPS"), sDjiS);
        GUI.Label(new Rect(x2 + u * 15f, y2 + u * 4.5f, u * 14f, u * 5f), "4K 25", sDjiB);
        GUI.Label(new Rect(x2 + u * 30f, y2, u * 8f, u * 5f), WELang.T("EV"), sDjiS);
        GUI.Label(new Rect(x2 + u * 30f, y2 + u * 4.5f, u * 8f, u * 5f), "0.0", sDjiB);

        if (s.Thermal) GUI.Label(new Rect(w * 0.5f - u * 10f, u * 10f, u * 20f, u * 5f), WELang.T("IR"), sDjiC);
        // Filled dots for grenades held, hollow ones up to four. With more than four, no hollow
        // dots are drawn.
        if (s.Grenades > 0 || Time.time < s.LightUntil)
            GUI.Label(new Rect(w * 0.5f - u * 15f, u * 14f, u * 30f, u * 5f), new string('●', Mathf.Max(0, s.Grenades)) + new string('○', Mathf.Max(0, 4 - s.Grenades)), sDjiC);
    }

    /// <summary>Round gray button with a custom label (e.g. "‹" back).</summary>
    static void Btn(Rect r, string label, Action onTap, GUIStyle st, float scale)
    {
        Tex(r, disc, new Color(0, 0, 0, 0.45f));
        int fs = st.fontSize;
        st.fontSize = Mathf.RoundToInt(fs * scale);
        GUI.Label(r, label, st);
        st.fontSize = fs;
        if (onTap != null) WETap.Button(r, "", GUIStyle.none, onTap);
    }

    static void MiniMap(WEDrone d, DjiState s, Rect r, float u)
    {
        Box(r, new Color(0.12f, 0.13f, 0.12f, 0.9f));   // фон-полоска
        // Refreshed before reading MapTexture so the texture is current.
        WEMap.KeepFresh();
        Texture mapTex = WEMap.MapTexture;
        Vector2 pt;
        // Without a map texture, or if the drone maps to no UV, only the dark background, yaw
        // marker and border are drawn.
        if (mapTex && WEMap.MapUV(d.transform.position, out pt))
        {
            // Shows a square 140 metres across centred on the drone.
            float half = WEMap.MetersToUV(70f);
            Rect uvr = new Rect(pt.x - half, pt.y - half, half * 2f, half * 2f);
            GUI.DrawTextureWithTexCoords(r, mapTex, uvr, false);
            Vector2 hp;
            if (WEMap.MapUV(d.Pilot && d.Pilot.Body ? d.Pilot.Here : s.Home, out hp))   // H-метка дома
            {
                // Converts home UV into window pixels; v is flipped because UV grows upward while
                // GUI y grows downward.
                Vector2 hs = new Vector2(r.x + (hp.x - uvr.x) / uvr.width * r.width, r.y + (1f - (hp.y - uvr.y) / uvr.height) * r.height);
                // The home dot is drawn only when it falls inside the window.
                if (r.Contains(hs)) Tex(new Rect(hs.x - u * 1.2f, hs.y - u * 1.2f, u * 2.4f, u * 2.4f), disc, new Color(0.25f, 0.85f, 0.35f));
            }
        }
        // Yaw-риска в центре.
        Vector2 c = r.center;
        Matrix4x4 m = GUI.matrix;
        // The heading marker rotates with the drone's yaw around the map centre; the map itself
        // does not rotate.
        GUIUtility.RotateAroundPivot(d.Yaw, c);
        Box(new Rect(c.x - u * 0.5f, c.y - u * 2.2f, u * 1f, u * 3f), new Color(1f, 0.85f, 0.2f));
        Tex(new Rect(c.x - u * 1.1f, c.y - u * 0.4f, u * 2.2f, u * 2.2f), disc, new Color(1f, 0.85f, 0.2f));
        GUI.matrix = m;
        Tex(new Rect(r.x + u, r.y + u, u * 3f, u * 3f), disc, new Color(0.9f, 0.25f, 0.2f));
        var edge = new Color(1, 1, 1, 0.5f);
        // Border thickness is at least one pixel; four boxes frame the window.
        float es = Mathf.Max(1f, u * 0.2f);
        Box(new Rect(r.x, r.y, r.width, es), edge);
        Box(new Rect(r.x, r.yMax - es, r.width, es), edge);
        Box(new Rect(r.x, r.y, es, r.height), edge);
        Box(new Rect(r.xMax - es, r.y, es, r.height), edge);
    }
}
