using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Viewing a drone's camera.  The battle carries on while you watch through the lens.  This
    /// is only the eye and the controls: the camera is put at the lens every frame and a
    /// 100 degree view is asked of it.
    /// </summary>
    public sealed class WEDroneCam : MonoBehaviour
    {
        public static WEDroneCam Instance { get; private set; }
        public static bool Active { get { return Instance && (bool)Instance.drone; } }
        public static WEDrone Viewing { get { return Instance ? Instance.drone : null; } }

        /// <summary>True while a drone is viewed and through the ending: the lens is not to be taken over.</summary>
        public static bool Busy { get { return Instance && (Instance.drone || Instance.endUntil > Time.unscaledTime); } }

        public bool RenderWithCamera;
        [System.NonSerialized] public bool TestFly;
        [System.NonSerialized] public Vector3 TestStick;
        [System.NonSerialized] public float TestPitch;

        private WEBattle director;
        private WEDrone drone;
        private WEBrain pilot;
        private float endUntil = -1f, endedAt;
        private string endText = "";
        private bool blownUp;

        private void Awake() { Instance = this; useGUILayout = false; director = GetComponent<WEBattle>(); }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void Begin(WEDrone d)
        {
            if (!d) return;
            if (!director) director = GetComponent<WEBattle>() ?? WEBattle.Instance;

            drone = d; pilot = d.Pilot; endUntil = -1f;
            d.ShowHull(false);
            d.Ended += x => { if (x == drone) End(x.EndReason); };   // a drone parked since ends off screen
            d.Pitch = 0;
        }

        /// <summary>Every battle frame, ahead of the drone's sampling of its stick.</summary>
        public void Drive()
        {
            // the operator keeps still, crouched, facing where the chest points
            if (pilot && pilot.Alive && pilot.Body)
                pilot.Input = new WEInput
                {
                    Crouch = true,
                    AimPoint = pilot.Body.Body.Chest.Body.position + pilot.Body.Body.Chest.transform.forward * 5f,
                    FirstPerson = director && director.FirstPerson,
                };

            // A "" reason ends with SIGNAL LOST.
            if (!drone || !drone.Flying) { if (endUntil < 0) End(drone ? drone.EndReason : ""); if (Time.unscaledTime > endUntil) Stop(); return; }

            if (WECursor.lockState != CursorLockMode.Locked && !WEPc.Free) { WECursor.lockState = CursorLockMode.Locked; WECursor.visible = false; }

            float sens = (director ? director.LookSensitivity : 1f) * 0.9f;
            drone.Yaw += WETouch.GetAxis("Mouse X") * sens;
            // Pitch stays between -70° and 80°.
            drone.Pitch = Mathf.Clamp(drone.Pitch - WETouch.GetAxis("Mouse Y") * sens * (WEPrefs.InvertY ? -1f : 1f), -70f, 80f);

            drone.Stick = new Vector3(
                WETouch.GetAxisRaw("Horizontal"),
                (WETouch.GetKey(KeyCode.Space) ? 1f : 0f) - (WETouch.GetKey(KeyCode.LeftControl) ? 1f : 0f),
                WETouch.GetAxisRaw("Vertical"));
            drone.Boost = WETouch.GetKey(KeyCode.LeftShift);

            // Test values overwrite what was just read from input.
            if (TestFly) { drone.Stick = TestStick; drone.Pitch = TestPitch; }

            if (WETouch.GetMouseButtonDown(0))
            {
                // A click that WEDji.Fire does not take detonates the drone.
                if (!WEDji.Fire(drone)) drone.Detonate();
            }
            else if (WETouch.GetKeyDown(KeyCode.X)) drone.Fall("abandoned");
        }

        /// <summary>The drone has gone (felled, battery, detonate, lost) - between battles.</summary>
        public void Disconnect() { Stop(); }

        private void End(string why)
        {
            // End runs once per ending. Stop puts endUntil back to -1 so the next ending can
            // start.
            if (endUntil > 0) return;
            // Unscaled time keeps the 1.1 s ending running under slowed or paused time.
            endUntil = Time.unscaledTime + 1.1f;
            endedAt = Time.unscaledTime;
            blownUp = why == "detonated" || why == "on target" || why == "impact";
            endText = why == "battery dead" ? "BATTERY DEAD" : "SIGNAL LOST";
        }

        private void Stop()
        {
            if (drone) drone.ShowHull(true);
            drone = null; endUntil = -1f;
            // Puts back the field of view and near clip that LateUpdate overrides.
            if (director && director.View) { director.View.fieldOfView = WEPrefs.FieldOfView; director.View.nearClipPlane = 0.08f; }
        }

        private void LateUpdate()
        {
            if (!drone && endUntil < 0) return;
            if (!Busy) { Stop(); return; }
            Camera cam = director ? director.View : null;
            // The last lens pose is kept so the camera holds there after the drone is gone during
            // the ending.
            if (drone && drone.Eye) { lastEye = drone.Eye.position; lastLook = drone.Eye.rotation; }

            if (pilot && pilot.Alive && cam)
            {
                float since = endUntil > 0 ? Time.unscaledTime - endedAt : -1f;
                // For 70 ms after a blast-type ending the view jolts by up to 7° in pitch and yaw
                // and 12° in roll.
                Quaternion look = blownUp && since >= 0 && since < 0.07f
                    ? lastLook * Quaternion.Euler(Random.Range(-7f, 7f), Random.Range(-7f, 7f), Random.Range(-12f, 12f))
                    : lastLook;
                cam.transform.SetPositionAndRotation(lastEye, look);
                cam.fieldOfView = 100f;                      // what the glass pulls at the eye
                cam.nearClipPlane = 0.02f;
            }
        }

        private Vector3 lastEye;
        private Quaternion lastLook = Quaternion.identity;
        private Texture2D snow;
        private GUIStyle sEnd;

        /// <summary>Static and the end title, drawn over everything - the drone has left the battle.</summary>
        private void OnGUI()
        {
            if (endUntil < 0 || Event.current.type != EventType.Repaint) return;
            if (!snow)
            {
                snow = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                // The fixed seed always gives the same noise, with grey values from 30 to 229.
                System.Random r = new System.Random(3);
                Color32[] px = new Color32[128 * 128];
                for (int i = 0; i < px.Length; i++) { byte v = (byte)r.Next(30, 230); px[i] = new Color32(v, v, v, 255); }
                snow.SetPixels32(px); snow.Apply();
            }
            Matrix4x4 saved = GUI.matrix;
            // The overlay follows the tablet transform, and the saved matrix is restored
            // afterwards.
            if (WEMap.TabletOn) GUI.matrix = WEMap.TabletMatrix() * saved;
            float w = Screen.width, h = Screen.height;
            // With coordinates of w/256 and h/256 the 128-px texture repeats, so each texel covers
            // 2 screen pixels. A random offset on every repaint makes the static move.
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, w, h), snow, new Rect(Random.value, Random.value, w / 256f, h / 256f));
            if (sEnd == null) sEnd = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sEnd.fontSize = Mathf.RoundToInt(h * 0.07f);
            // The dark band runs from 42% to 58% of screen height behind the title.
            GUI.color = new Color(0, 0, 0, 0.55f); GUI.DrawTexture(new Rect(0, h * 0.42f, w, h * 0.16f), Texture2D.whiteTexture);
            GUI.color = Color.white; GUI.Label(new Rect(0, h * 0.42f, w, h * 0.16f), endText, sEnd);
            GUI.matrix = saved;
        }
    }

    /// <summary>Holds the frame rate up, taking asked-for flourish off rather than frames.</summary>
    public sealed class WEFrameGuard : MonoBehaviour
    {
        public static WEFrameGuard Instance { get; private set; }

        /// <summary>0 the setting as asked, then casings and shots, then the decor, then the dead.</summary>
        public int Level { get; private set; }

        public float Fps { get { return 1f / Mathf.Max(1e-4f, smoothDt); } }

        public float Patience = 1.5f;
        public float RecoverAfter = 10f;

        private float smoothDt = 1f / 60f;
        private float nextStep, lowSince = -1f, highSince = -1f, nextScan;
        private readonly List<(ParticleSystem p, float keptRate)> decor = new List<(ParticleSystem, float)>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Only particle systems present two seconds after start are found.
        /// </summary>
        private void Start() { Invoke("FindDecor", 2f); }

        private void FindDecor()
        {
            decor.Clear();
            // the looping things: snow, the ash in the air, the smoke a fire makes - never a shot's own flash
            foreach (ParticleSystem p in FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
                if (p.main.loop && p.emission.enabled && !p.GetComponentInParent<WEShotFx>())
                    decor.Add((p, p.emission.rateOverTimeMultiplier));
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Pauses and hitches over half a second are left out so they neither skew the average
            // nor count as slow time.
            if (Time.timeScale <= 0f || dt > 0.5f) return;
            // Exponential smoothing with a 0.8 s time constant that does not depend on frame rate.
            // At 60 fps, dt ≈ 0.0167 and each frame moves about 2% of the way toward the new dt.
            smoothDt = Mathf.Lerp(smoothDt, dt, 1f - Mathf.Exp(-dt / 0.8f));

            float now = Time.unscaledTime;
            // the long-dead are stilled every two seconds, whatever the meter says
            if (now >= nextScan) { nextScan = now + 2f; StillTheDead(); }

            if (!WEPrefs.CleanUp) { if (Level > 0) { Level = 0; ApplyDecor(); } return; }

            float target = WEPrefs.TargetFps;
            // Bands with a gap give hysteresis. With a target of 60, below 55.2 counts as low and
            // above 67.2 as high. Anything between clears both timers.
            if (Fps < target * 0.92f) { highSince = -1f; if (lowSince < 0) lowSince = now; }
            else { lowSince = -1f; if (Fps > target * 1.12f) { if (highSince < 0) highSince = now; } else highSince = -1f; }

            // Steps up only after Patience seconds of low rate, and then at most once a second.
            if (lowSince >= 0 && now - lowSince > Patience && now >= nextStep) { nextStep = now + 1f; Relieve(); }
            // Resetting highSince means each further step down needs another RecoverAfter seconds
            // of high rate.
            if (highSince >= 0 && now - highSince > RecoverAfter && Level > 0) { highSince = now; Level--; ApplyDecor(); }
        }

        private void Relieve()
        {
            Level = Mathf.Min(5, Level + 1);
            float keep = Level >= 3 ? 0.5f : 0.3f;
            if (WEShotFx.Instance) WEShotFx.Instance.Trim(keep);
            if (WECasings.Instance) WECasings.Instance.Trim(keep + 0.1f);
            ApplyDecor();
        }

        private void ApplyDecor()
        {
            // Levels 0–1 keep full decor rates, since level 1 only trims shots and casings. Level
            // 2 gives 0.6, level 3 gives 0.4, and levels 4–5 give 0.25.
            float k = Level <= 1 ? 1f : Level == 2 ? 0.6f : Level == 3 ? 0.4f : 0.25f;
            foreach (var (p, rate) in decor)
            {
                if (!p) continue;
                var e = p.emission;
                // ash goes first - from level 2 it is cut off entirely
                e.rateOverTimeMultiplier = rate * (p.name == "Ash in the air" && Level >= 2 ? 0f : k);
            }
        }

        /// <summary>Freezes bodies dead for longer than the setting allows - sooner as the level rises.</summary>
        private void StillTheDead()
        {
            float after = WEPrefs.FreezeBodiesAfter;
            // At high levels a limit applies even when the setting is off (0). Levels 0–1 with the
            // setting off freeze nothing.
            if (Level >= 4) after = after > 0 ? Mathf.Min(after, 10f) : 10f;
            else if (Level >= 2) after = after > 0 ? Mathf.Min(after, 60f) : 60f;
            if (after <= 0 || !WECombat.Instance) return;
            foreach (WESoldierBody t in WECombat.Instance.Targets)
                if (t && t.Body && t.Body.Dead && !t.Frozen && t.DeadFor > after) t.Freeze();
        }
    }
}
