/*
 * Central sound front end: a single component, found or created on demand, that holds mixing
 * settings and forwards sound events to WEBoom with levels scaled by Volume. Clips come from
 * WESounds, either a random entry from the shot bank or a named set looked up with Any. Gunshot
 * counts each shot it actually plays, and BulletPassed projects a bullet's path onto the listener
 * to place a crack or a whiz.
 */
using UnityEngine;

namespace DordaLin
{
    [DisallowMultipleComponent]
    public sealed class WEAudio : MonoBehaviour
    {
        [Range(0f, 2f)] public float Volume = 1f;
        public float SpeedOfSound = 343f;
        [Range(16, 192)] public int Voices = 128;
        [Range(0.5f, 3f)] public float Headroom = 2.0f;
        [Range(2, 24)] public int EchoRays = 12;
        public float EchoRange = 70f;
        [Range(0f, 1f)] public float WallReflection = 0.5f;
        public bool Echoes = true;
        public bool Footsteps = true;
        [Range(0f, 2f)] public float FootstepVolume = 1f;
        public bool BodyFalls = true;
        public bool MetalClatter = true;
        public bool Ambience = true;
        [Range(0f, 1f)] public float AmbienceVolume = 0.35f;
        public Vector2 DistantBattleEvery = new Vector2(3f, 11f);
        public bool Tails = true;
        [Range(0f, 1.5f)] public float TailVolume = 1f;

        static WEAudio inst;
        /// <summary>
        /// Lazily finds an existing component or creates a persistent one; in batch mode it creates
        /// nothing and can return null, so callers must allow for null.
        /// </summary>
        public static WEAudio Instance
        {
            get
            {
                if (!inst && !Application.isBatchMode)
                {
                    inst = FindFirstObjectByType<WEAudio>();
                    if (!inst)
                    {
                        var go = new GameObject("DordaLin sound");
                        DontDestroyOnLoad(go);
                        inst = go.AddComponent<WEAudio>();
                    }
                }
                return inst;
            }
            set => inst = value;
        }

        /// <summary>
        /// Counts only gunshots that found a clip and were sent to WEBoom.
        /// </summary>
        public int Played { get; set; }
        public int EchoesPlayed { get; set; }
        public float LevelDistance = 8f;
        public float AbsorptionDistance = 50f;

        /// <summary>
        /// Adopts the first instance to wake; a later duplicate does not replace it.
        /// </summary>
        void Awake() { if (!inst) inst = this; }
        /// <summary>
        /// Clears the static only if it points here, so the getter can find or create a
        /// replacement.
        /// </summary>
        void OnDestroy() { if (inst == this) inst = null; }

        public void Gunshot(Vector3 at, WEGunSound kind, float loudness = 1f, int source = 0, float pitch = 1f,
            AudioClip recorded = null)
        {
            var clip = recorded;
            // A supplied recording wins; otherwise a random clip is taken from the shot bank, if
            // the bank has any.
            if (!clip && WESounds.Shots is { Length: > 0 })
                clip = WESounds.Shots[Random.Range(0, WESounds.Shots.Length)];
            // Without any clip the shot is dropped and not counted.
            if (!clip) return;
            Played++;
            // Loudness 0.8 at Volume 1.5 gives 1.2, which is clamped to 1.
            float vol = Mathf.Clamp01(loudness * Volume);
            WEBoom.Shot(clip, at, vol, pitch);
        }

        public void Explosion(Vector3 at, bool rocket = false)
        {
            WEBoom.Explosion(at, rocket);
        }

        public void Footstep(Vector3 at, float speed, float crouch = 0f, WESoldierBody who = null)
        {
            if (!Footsteps) return;
            WEBoom.Footstep(at, speed, crouch);
        }

        public void Foley(Vector3 at, AudioClip clip, float level = 1f, float range = 30f)
        {
            WEBoom.Near(clip, at, level * Volume, range);
        }

        public void Own(AudioClip clip, float level = 1f)
        {
            // The listener is looked up on each call, and the clip plays at its position so it is
            // heard as the player's own; nothing plays without both a clip and a listener.
            var ears = FindFirstObjectByType<AudioListener>();
            if (clip && ears) WEBoom.Near(clip, ears.transform.position, level * Volume, 10f);
        }
        public void Glass(Vector3 at, bool breaks) { }
        public void GlassTinkle(Vector3 at, float strength) { }
        public void Ricochet(Vector3 at) { WEBoom.Near(WESounds.Any("Ricochet"), at, 0.8f * Volume, 60f); }
        public void Distant(Vector3 at, bool blast, float loudness = 1f) { }
        public void Impact(Vector3 at, WEImpactSound kind, float loudness = 1f) { }
        /// <summary>
        /// Strength is clamped to 0..1 before Volume scales it.
        /// </summary>
        public void BodyFall(Vector3 at, float strength) { if (BodyFalls) WEBoom.Near(WESounds.Any("BodyFall"), at, Mathf.Clamp01(strength) * Volume, 25f); }
        /// <summary>
        /// A speed of 5 or more plays at full level; 2.5 gives half.
        /// </summary>
        public void RifleDrop(Vector3 at, float speed) { if (MetalClatter) WEBoom.Near(WESounds.Any("RifleDrop"), at, Mathf.Clamp01(speed / 5f) * Volume, 25f); }
        public void Heartbeat(float level) { }
        public void Click(Vector3 at) { WEBoom.Near(WESounds.Any("Click"), at, 0.6f * Volume, 10f); }
        public void BulletPassed(Vector3 from, Vector3 to, float speed)
        {
            // Heard where the line passes the listener, within 6 m and clear of the muzzle: a
            // supersonic round cracks, a subsonic one whizzes.
            var ears = FindFirstObjectByType<AudioListener>();
            if (!ears) return;
            // Finds the point on the segment nearest the listener: the projection factor is
            // clamped to 0..1 so the point never lies past either end, and the Max guards against
            // a zero-length line.
            Vector3 ear = ears.transform.position, line = to - from;
            Vector3 passed = from + line * Mathf.Clamp01(Vector3.Dot(ear - from, line) / Mathf.Max(0.001f, line.sqrMagnitude));
            float miss = Vector3.Distance(ear, passed);
            // The level falls linearly with the miss distance: a 1.5 m miss gives 0.75 times
            // Volume.
            if (miss < 6f && Vector3.Distance(ear, from) > 2f)
                WEBoom.Near(WESounds.Any(speed > SpeedOfSound ? "Crack" : "Whiz"), passed, (1f - miss / 6f) * Volume, 10f);
        }
    }
}
