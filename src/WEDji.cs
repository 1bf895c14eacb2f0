using DordaLin;

/// <summary>Kind 3: the camera drone. Its autopilot turns the stick into an acceleration and
/// keeps the body level in flight. A gamepad flies it while the local pilot has the tablet camera
/// up. The camera can be tilted and panned with the DPAD, tilted with keypad 8/2, zoomed with RB
/// or keypad 5, and switched to IR with LB or keypad 0. Firing drops a grenade and lights the
/// ground below for a few seconds.</summary>
[UnityEngine.DefaultExecutionOrder(1000)]
public class WEDji : UnityEngine.MonoBehaviour {
    public const int Kind = 3;
    private static WEDji inst;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() {
        // One persistent instance, created after the first scene load.
        if (inst) return;
        var go = new UnityEngine.GameObject("DordaLin DJI"); UnityEngine.Object.DontDestroyOnLoad(go);
        inst = go.AddComponent<WEDji>();
    }

    /* -------------------- autopilot -------------------- */

    public static bool Is(WEDrone d) => d && WEDrones.KindOf(d) == Kind;

    class St {
        public float CamPitch = -20f, CamYaw, Zoom = 1f;
        public bool  Thermal;
        public float Tilt, Roll;                      // smoothed body tilt in level flight
        public int   Grenades = 4;
        public UnityEngine.Vector3 Home;              // where the drone was first seen
        public float LightUntil;
        public UnityEngine.Light Aux;                 // spot light under the airframe
    }
    static readonly System.Collections.Generic.Dictionary<WEDrone, St> st = new System.Collections.Generic.Dictionary<WEDrone, St>();

    static St Of(WEDrone d) {
        // Home is the position at the first lookup of this drone's state.
        if (!st.TryGetValue(d, out St s)) st[d] = s = new St { Home = d.transform.position };
        return s;
    }

    static bool LocalPilot(WEDrone d) {
        var net = WEBattle.Instance;
        return net && d.Pilot && d.Pilot == net.Possessed && WEDroneCam.Busy;
    }
    /// <summary>
    /// Deadzone that rescales the remainder back to a full range: |v| &lt; 0.08 gives 0, 1 stays 1,
    /// and 0.54 becomes (0.54 - 0.08) / 0.92 = 0.5, so there is no jump at the edge.
    /// </summary>
    static float Dz(float v) { float a = UnityEngine.Mathf.Abs(v); return a < 0.08f ? 0f : UnityEngine.Mathf.Sign(v) * (a - .08f) / (1f - .08f); }

    /// <summary>Stick in, acceleration toward the wanted velocity out. While the local pilot has
    /// the camera up and a gamepad was used recently, the pad sticks fly it (0.08 deadzone).</summary>
    public static UnityEngine.Vector3 Steer(WEDrone d) {
        if (LocalPilot(d) && WETouchControls.PadRecent) {
            // The right stick strafes (x) and drives forward (y). The left stick's y climbs.
            d.Stick = new UnityEngine.Vector3(Dz(WETouchControls.PadR.x), Dz(WETouchControls.PadL.y), Dz(WETouchControls.PadR.y));
            // Left stick x turns the heading at up to 90 degrees per second.
            d.Yaw += Dz(WETouchControls.PadL.x) * 90f * UnityEngine.Time.deltaTime;
        }
        var f = UnityEngine.Quaternion.Euler(0, d.Yaw, 0);
        float speed = d.Boost ? 16f : 11f;
        // Sideways speed is 75% of forward speed (8.25 of 11, or 12 of 16 with boost). Climb and
        // sink are at most 4.5 and ignore boost.
        var want = f * new UnityEngine.Vector3(d.Stick.x * speed * 0.75f, 0, d.Stick.z * speed)
                 + UnityEngine.Vector3.up * d.Stick.y * 4.5f;
        // The velocity error times 2.4 per second, capped at 14. From a hover at full forward
        // stick without boost the error is 11, which gives 26.4, so the cap sets the start.
        return UnityEngine.Vector3.ClampMagnitude((want - d.Velocity) * 2.4f, 14f);
    }

    public static void Orient(WEDrone d, float dt) {
        var s = Of(d);
        var local = UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.Euler(0, d.Yaw, 0)) * d.Velocity;
        // 1.6 degrees per unit of local speed, clamped at 13.75. Full forward at 11 settles near
        // 17.6 degrees.
        s.Tilt = UnityEngine.Mathf.Lerp(s.Tilt, UnityEngine.Mathf.Clamp(local.z * 1.6f, -22f, 22f), dt * 4f);
        s.Roll = UnityEngine.Mathf.Lerp(s.Roll, UnityEngine.Mathf.Clamp(-local.x * 1.6f, -22f, 22f), dt * 4f);
        d.transform.rotation = UnityEngine.Quaternion.Euler(s.Tilt, d.Yaw, s.Roll);
        // Pitch is negated, so a negative CamPitch looks down: -90 is straight down and 15 is the
        // top.
        if (d.Eye) d.Eye.rotation = UnityEngine.Quaternion.Euler(-s.CamPitch, d.Yaw + s.CamYaw, 0);
    }

    /// <summary>
    /// Returns false only for drones of another kind. With no grenades left it still returns true,
    /// but lights nothing.
    /// </summary>
    public static bool Fire(WEDrone d) { if (!Is(d)) return false; var s = Of(d); if (s.Grenades <= 0) return true;
        // The light is set before the host/client split, so both sides show it.
        AuxLight(d, s);                                    // light the ground below
        // On a networked client only the local count drops. The grenade itself is spawned only
        // where Drop runs.
        if (WENet.Active && !WENet.IsHost) { s.Grenades--; return true; }   // client: only count it
        Drop(d); return true; }
    /// <summary>Drop a grenade just below the drone, carrying the drone's velocity.</summary>
    public static void Drop(WEDrone d) {
        if (!Is(d)) return;
        var s = Of(d); if (s.Grenades <= 0) return;
        s.Grenades--;
        // The grenade is already counted off before the throw, so a failed throw still costs one
        // and is only logged.
        try { WEGrenade.Throw(d.Pilot ? d.Pilot.Body : null, d.transform.position + UnityEngine.Vector3.down * 0.3f, UnityEngine.Quaternion.identity,
                              d.Velocity + UnityEngine.Vector3.down * 1.5f, false); }
        catch (System.Exception e) { UnityEngine.Debug.LogWarning("[WE] DJI : " + e.Message); }
    }

    /// <summary>The auxiliary light: a spot under the fuselage pointing down, switched on for a
    /// few seconds after each shot.</summary>
    static void AuxLight(WEDrone d, St s) {
        // LightUntil is stamped even in batch mode, because the HUD reads it.
        s.LightUntil = UnityEngine.Time.time + 3.5f;
        if (UnityEngine.Application.isBatchMode) return;
        if (!s.Aux) {
            var go = new UnityEngine.GameObject("WE DJI aux light");
            go.transform.SetParent(d.transform, false);
            go.transform.localPosition = new UnityEngine.Vector3(0f, -0.12f, 0f);
            go.transform.localRotation = UnityEngine.Quaternion.Euler(90f, 0f, 0f);   // points straight down
            s.Aux = go.AddComponent<UnityEngine.Light>();
            s.Aux.type = UnityEngine.LightType.Spot; s.Aux.spotAngle = 70f; s.Aux.range = 25f;
            s.Aux.intensity = 2.2f; s.Aux.color = new UnityEngine.Color(1f, .97f, .9f); s.Aux.shadows = UnityEngine.LightShadows.None;
            // a small bulb as the emitter on the airframe
            var bulb = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
            // Removed so the bulb takes no part in physics.
            UnityEngine.Object.Destroy(bulb.GetComponent<UnityEngine.Collider>());
            bulb.transform.SetParent(go.transform, false);
            bulb.transform.localScale = UnityEngine.Vector3.one * 0.05f;
            var mr = bulb.GetComponent<UnityEngine.MeshRenderer>();
            var unlit = UnityEngine.Shader.Find("Unlit/Color");
            // If the shader is missing, the primitive keeps its default material.
            if (unlit) mr.sharedMaterial = new UnityEngine.Material(unlit) { color = new UnityEngine.Color(1f, .98f, .92f) };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        s.Aux.gameObject.SetActive(true);
    }
    public static int GrenadesLeft(WEDrone d) => Is(d) ? Of(d).Grenades : 0;

    /* -------------------- tablet camera -------------------- */

    static WEDrone Mine() {
        var net = WEBattle.Instance;
        if (!net || !net.Possessed || !WEDroneCam.Busy) return null;
        foreach (var d in WEDrone.All)
            if (d && d.Pilot == net.Possessed && Is(d)) return d;
        return null;
    }

    /// <summary>Keeps the camera eye pointed by the stored pitch and yaw while the local pilot
    /// has the camera up.</summary>
    void Update() {
        var d = Mine();
        if (d && d.Eye) {
            var s = Of(d);
            d.Eye.rotation = UnityEngine.Quaternion.Euler(-s.CamPitch, d.Yaw + s.CamYaw, 0);
        }
    }

    bool prevLB, prevRB;
    float baseFov = -1f;
    UnityEngine.Camera fovCam;
    UnityEngine.Shader thermal;
    bool thermalOn;

    void LateUpdate() {
        // forget destroyed drones
        var gone = new System.Collections.Generic.List<WEDrone>();
        // Destroyed drones still sit as keys. They are collected first because removing while
        // enumerating the dictionary throws.
        foreach (var d in st.Keys) if (!d) gone.Add(d);
        foreach (var d in gone) st.Remove(d);

        foreach (var kv in st)                             // aux light goes off a while after it lapses
            if (kv.Value.Aux && kv.Value.Aux.gameObject.activeSelf && UnityEngine.Time.time > kv.Value.LightUntil + 8)
                kv.Value.Aux.gameObject.SetActive(false);
        if (UnityEngine.Application.isBatchMode) return;
        var d0 = Mine(); var cam = WEBattle.Instance ? WEBattle.Instance.View : null;
        if (d0 && cam) {
            var s = Of(d0);
            var dp = WETouchControls.PadDpad;             // the DPAD tilts and pans the camera
            // Unscaled time keeps the 60 degrees per second tilt working while game time is slowed
            // or paused. Pitch stays in -90..15 and yaw in -70..70.
            s.CamPitch = UnityEngine.Mathf.Clamp(s.CamPitch + (dp.y > .5f ? 60f : dp.y < -.5f ? -60f : 0f) * UnityEngine.Time.unscaledDeltaTime, -90f, 15f);
            s.CamYaw   = UnityEngine.Mathf.Clamp(s.CamYaw   + (dp.x > .5f ? 60f : dp.x < -.5f ? -60f : 0f) * UnityEngine.Time.unscaledDeltaTime, -70f, 70f);
            // These act only on the frame the button goes down.
            if (WETouchControls.PadRB && !prevRB) CycleZoom(s);           // RB cycles the zoom
            if (WETouchControls.PadLB && !prevLB) s.Thermal = !s.Thermal; // LB toggles IR
            prevRB = WETouchControls.PadRB; prevLB = WETouchControls.PadLB;
            if (WETouch.GetKey(UnityEngine.KeyCode.Keypad8))    s.CamPitch = UnityEngine.Mathf.Min(15f,  s.CamPitch + 60 * UnityEngine.Time.unscaledDeltaTime);
            if (WETouch.GetKey(UnityEngine.KeyCode.Keypad2))    s.CamPitch = UnityEngine.Mathf.Max(-90f, s.CamPitch - 60 * UnityEngine.Time.unscaledDeltaTime);
            if (WETouch.GetKeyDown(UnityEngine.KeyCode.Keypad5)) CycleZoom(s);
            if (WETouch.GetKeyDown(UnityEngine.KeyCode.Keypad0) || WETouch.GetKeyDown(UnityEngine.KeyCode.T)) s.Thermal = !s.Thermal;   // T: the pad's D-pad left
            // remember the base fov once per camera and clamp the zoomed one
            if (fovCam != cam) { fovCam = cam; baseFov = cam.fieldOfView; }
            // With a base of 60, zoom 8 gives 7.5. The result is held within 4..120.
            cam.fieldOfView = UnityEngine.Mathf.Clamp(baseFov / s.Zoom, 4f, 120f);
            // The shader is swapped only when the IR state changes. If the thermal shader is not
            // found, the normal look is used.
            if (s.Thermal != thermalOn) {                      // swap the camera's look
                thermalOn = s.Thermal;
                if (!thermal) thermal = UnityEngine.Shader.Find("Hidden/DordaLin/Thermal");
                if (thermalOn && thermal) cam.SetReplacementShader(thermal, "RenderType");
                else cam.ResetReplacementShader();
            }
        } else if (fovCam) {                              // leaving the camera view: restore it
            fovCam.fieldOfView = baseFov;
            if (thermalOn) fovCam.ResetReplacementShader();
            thermalOn = false; fovCam = null;
        }
    }

    /// <summary>
    /// The zoom steps through 1, 2, 4, 8 and then back to 1.
    /// </summary>
    static void CycleZoom(object so) { var s = (St)so; s.Zoom = s.Zoom >= 8f ? 1f : s.Zoom * 2f; }

    /* -------------------- screen -------------------- */

    void OnGUI() {
        // drawn onto the tablet while it is up
        var old = UnityEngine.GUI.matrix; if (WEMap.TabletOn) UnityEngine.GUI.matrix = WEMap.TabletMatrix() * old;
        // The matrix is restored even if drawing throws. The buttons are then drawn in plain
        // screen space.
        try { DrawGUI(); } finally { UnityEngine.GUI.matrix = old; }
        Buttons();
    }

    /// <summary>On-screen buttons: record / IR / zoom / camera tilt. Only while the camera is
    /// up.</summary>
    void Buttons() {
        var d = Mine();
        if (!d || !WEDroneCam.Busy) return;
        var s = Of(d);
        bool rec = WEDronePov.Recording;
        // Recording time as m:ss, for example 75 s shows "1:15".
        Slot(-1.05f, -1.6f, rec ? "■ " + ((int)WEDronePov.RecordSeconds/60) + ":" + ((int)WEDronePov.RecordSeconds%60).ToString("00") : "● REC", rec, WEDronePov.ToggleRecording);
        Slot(-1.05f, -2.5f, s.Thermal ? "IR ON" : "IR OFF", s.Thermal, () => s.Thermal = !s.Thermal);
        Slot(-1.05f, -3.4f, "ZOOM " + s.Zoom.ToString("0") + "x", s.Zoom > 1f, () => CycleZoom(s));
        Slot(-2.75f, -1.6f, "CAM ▲", false, () => s.CamPitch = UnityEngine.Mathf.Min(15f, s.CamPitch + 15));
        Slot(-2.75f, -2.5f, "CAM ▼", false, () => s.CamPitch = UnityEngine.Mathf.Max(-90f, s.CamPitch - 15));
    }

    static void Slot(float x, float y, string label, bool on, System.Action act) {
        // The left column (x < -2) is narrower than the right one.
        var r = WETouchControls.SlotRect(x, y, .4f, x < -2f ? 1.4f : 1.9f);
        // Only painted on Repaint. The button call runs on every event so taps are handled.
        if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) WETouchControls.DrawSlot(r, label, on);
        WETap.Button(r, "", UnityEngine.GUIStyle.none, act);
    }

    /// <summary>Draws the drone's HUD scaled by sx and sy, for rendering onto a video
    /// surface.</summary>
    public static void DrawForVideo(float sx, float sy) {
        // Event.current is null outside OnGUI, so nothing is drawn then.
        if (!inst || UnityEngine.Event.current == null) return;
        var old = UnityEngine.GUI.matrix; UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.Scale(new UnityEngine.Vector3(sx, sy, 1));
        try { inst.video = true; inst.DrawGUI(); } finally { inst.video = false; UnityEngine.GUI.matrix = old; }
    }
    bool video;
    void DrawGUI() {
        var d = Mine(); if (!d) return;
        var s = Of(d);
        UnityEngine.GUI.depth = -40;
        var ds = new WEDroneHud.DjiState { CamPitch = s.CamPitch, Zoom = s.Zoom, Thermal = s.Thermal,
                             Grenades = s.Grenades, LightUntil = s.LightUntil, Home = s.Home };
        WEDroneHud.DjiButtons btns = video ? null : new WEDroneHud.DjiButtons { Rec = WEDronePov.ToggleRecording, Zoom = () => CycleZoom(s), IR = () => s.Thermal = !s.Thermal,
            CamUp = () => s.CamPitch = UnityEngine.Mathf.Min(15f, s.CamPitch + 15), CamDown = () => s.CamPitch = UnityEngine.Mathf.Max(-90f, s.CamPitch - 15), Back = WEMap.ToggleTablet };
        WEDroneHud.Dji(d, ds, WEDronePov.Recording, WEDronePov.RecordSeconds,
                      UnityEngine.Screen.width, UnityEngine.Screen.height, btns);
    }

    // drop a drone's state
    public static void ResetFor(WEDrone d) { if (d) st.Remove(d); }
}
