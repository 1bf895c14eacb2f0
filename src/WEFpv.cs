using System.Collections.Generic; using UnityEngine; using DordaLin;
// FPV acro flight for a player-flown quadcopter: right stick = pitch / roll
// rate, left stick x = yaw rate, left stick y = throttle with the centre at
// hover. Rates come through a dead zone and an expo curve onto a persistent
// attitude quaternion; a proxied drone takes the attitude the host streams in.
// DJI airframes keep their own steering.
public static class WEFpv {
    /// <summary>
    /// Full-stick rotation rates in degrees per second; CamTilt is the camera pitch while flying
    /// acro.
    /// </summary>
    private const float RateRP = 430f, RateYaw = 230f, CamTilt = 26f; // deg/s off a full stick
    private static bool LocalPilot(WEDrone d) {
        WEBattle g = WEBattle.Instance;
        // Local only when the player's possessed unit is this drone's pilot and the drone camera
        // is in use.
        return g && d.Pilot && d.Pilot == g.Possessed && WEDroneCam.Busy;
    }
    /// <summary>
    /// Dead zone of 0.07, rescaled so full stick still gives 1: an input of 0.535 gives 0.5.
    /// </summary>
    private static float Dz(float v) { float a = Mathf.Abs(v); return a < 0.07f ? 0f : Mathf.Sign(v) * (a - 0.07f) / 0.93f; }
    /// <summary>
    /// Soft centre, full rate at the ends: 1 gives 1, 0.5 gives 0.23.
    /// </summary>
    private static float Expo(float s) { return s * (0.28f + 0.72f * s * s); }
    private class St {
        public Quaternion Att = Quaternion.identity; public float Thr = 0.5f;
        public bool Boost; public bool Remote; public float At;
    }
    private static readonly Dictionary<WEDrone, St> st = new Dictionary<WEDrone, St>();
    private static float nextClean;
    // acro state for one drone: the local pilot's own, or whatever the host
    // streamed in for a proxied drone; null = not flown acro
    private static St Get(WEDrone d) {
        if (!d) return null;
        // Destroyed drones are dropped every 5 s, gathered first because the dictionary cannot
        // change while it is enumerated.
        if (Time.unscaledTime > nextClean) {
            nextClean = Time.unscaledTime + 5f;
            List<WEDrone> gone = new List<WEDrone>();
            foreach (KeyValuePair<WEDrone, St> kv in st) if (!kv.Key) gone.Add(kv.Key);
            foreach (WEDrone k in gone) st.Remove(k);
        }
        st.TryGetValue(d, out St s);
        if (LocalPilot(d)) {
            if (!WETouchControls.PadRecent) {
                // The camera goes back to its normal -8 degree tilt.
                if (s != null) { st.Remove(d); if (d.Eye) d.Eye.localEulerAngles = new Vector3(-8f, 0f, 0f); }
                return null; // pad idle: the normal steering takes over again
            }
            // A fresh local state keeps only the heading and starts level, replacing any streamed
            // state.
            if (s == null || s.Remote) {
                s = new St { Att = Quaternion.Euler(0f, d.transform.eulerAngles.y, 0f) };
                st[d] = s;
            }
            s.Thr = Mathf.Clamp01(0.5f + 0.5f * Dz(WETouchControls.PadL.y));
            s.Boost = WETouchControls.PadRB;
            return s;
        }
        // Streamed state older than 1 s is ignored, so a silent host lets the drone fall back.
        return s != null && s.Remote && Time.time - s.At < 1f ? s : null;
    }
    // acceleration for an acro-flown drone: thrust along the attitude's up,
    // gravity and drag; DJI keeps its own
    public static bool Steer(WEDrone d, out Vector3 acc) {
        acc = Vector3.zero;
        if (WEDji.Is(d)) { acc = WEDji.Steer(d); return true; }
        St s = Get(d); if (s == null) return false;
        float g = -Physics.gravity.y; const float w = 0.5f;
        float boost = s.Boost ? 4.2f : 3f;
        // Throttle 0.5 hovers at 1 g, 0 gives no thrust, 1 gives 3 g (4.2 g boosted); 0.75 gives 2
        // g.
        float a = s.Thr <= w ? g * s.Thr / w : g * (1f + (s.Thr - w) / w * (boost - 1f));
        Vector3 v = d.Velocity;
        // Linear plus quadratic drag limits top speed.
        acc = s.Att * Vector3.up * a + Physics.gravity - v * 0.35f - v * v.magnitude * 0.012f;
        return true;
    }
    // with a pilot: the stick rates (local) integrate the attitude, or the
    // host's streamed attitude (proxy) is taken as it is; the body follows it
    public static bool Orient(WEDrone d, float dt) {
        if (!d.Flying || !d.PlayerFlown) return false;
        if (WEDji.Is(d)) { WEDji.Orient(d, dt); return true; }
        St s = Get(d);
        if (s == null) return false;
        if (!s.Remote) {
            float pitch = Expo(Dz(WETouchControls.PadR.y)) * RateRP;
            float roll = Expo(Dz(WETouchControls.PadR.x)) * RateRP;
            float yaw = Expo(Dz(WETouchControls.PadL.x)) * RateYaw;
            // Rates apply in the body frame; normalising stops drift from repeated products.
            s.Att = (s.Att * Quaternion.Euler(pitch * dt, yaw * dt, -roll * dt)).normalized;
            if (d.Eye) d.Eye.localEulerAngles = new Vector3(-CamTilt, 0f, 0f);
        }
        d.transform.rotation = s.Att;
        Vector3 e = s.Att.eulerAngles; d.Yaw = e.y;
        return true;
    }
    public static void SetRemote(WEDrone d, Quaternion att, float thr, bool boost) {
        if (!d) return;
        if (!st.TryGetValue(d, out St s)) st[d] = s = new St();
        s.Remote = true; s.Att = att; s.Thr = Mathf.Clamp01(thr); s.Boost = boost; s.At = Time.time;
    }
    public static void ClearRemote(WEDrone d) {
        // Only streamed state is cleared; a local pilot's state is left alone.
        if (d && st.TryGetValue(d, out St s) && s.Remote) st.Remove(d);
    }
    // the locally flown attitude and throttle of a drone
    public static bool LocalAcro(WEDrone d, out Quaternion att, out float thr) {
        att = Quaternion.identity; thr = 0.5f;
        if (!d || !st.TryGetValue(d, out St s) || s.Remote) return false;
        att = s.Att; thr = s.Thr; return true;
    }
}
