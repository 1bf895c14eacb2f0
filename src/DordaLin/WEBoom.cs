using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// The world's sounds, each played from where it happens. Every gunshot, blast, step and
    /// close sound takes a voice from one pool of 3D sources (at most WEAudio.Voices). A loud
    /// sound reaches the ear late, by its distance over the speed of sound, and throws echoes
    /// off the walls around it; close sounds play at once. A sound farther from the ear than its
    /// range is not played at all.
    /// </summary>
    public static class WEBoom
    {
        sealed class Voice
        {
            public AudioSource Source;
            public float Until;
        }

        struct Pending
        {
            public float At;
            public AudioClip Clip;
            public Vector3 Where;
            public float Level, Pitch, Range;
        }

        /// <summary>Ignore Raycast and layer 8 do not reflect.</summary>
        const int Walls = ~((1 << 2) | (1 << 8));

        static Transform root;
        static readonly List<Voice> voices = new List<Voice>();
        static readonly List<Pending> pending = new List<Pending>();
        static AudioListener ears;

        /// <summary>A gunshot: heard to 900 m, late with distance, with its echoes.</summary>
        public static void Shot(AudioClip clip, Vector3 at, float volume, float pitch)
        {
            Loud(clip, at, volume, pitch, 900f);
        }

        /// <summary>A blast: the rocket's own when it has one, else the grenade's.</summary>
        public static void Explosion(Vector3 at, bool rocket)
        {
            WEGunSounds bank = WEGunSounds.Bank;
            AudioClip clip = rocket && bank.RocketBlast ? bank.RocketBlast : bank.Explosion;
            if (!clip) clip = WESounds.Any("Explosions");
            Loud(clip, at, Settings ? Settings.Volume : 1f, Random.Range(0.92f, 1.04f), 1500f);
        }

        /// <summary>
        /// One step. Faster steps are louder, a crouch is softer: a walk at 1.5 m/s plays at half
        /// level, a run from 3 m/s at full, and a full crouch takes 60 % off.
        /// </summary>
        public static void Footstep(Vector3 at, float speed, float crouch)
        {
            float level = Mathf.Clamp(speed / 3f, 0.2f, 1f) * Mathf.Lerp(1f, 0.4f, Mathf.Clamp01(crouch))
                * WEPrefs.FootstepVolume;
            if (Settings) level *= Settings.FootstepVolume * Settings.Volume;
            Place(WESounds.Any("Steps"), at, level, Random.Range(0.94f, 1.06f), 25f, 0f);
        }

        /// <summary>A close sound (foley, a magazine, a click): at once, heard to its range.</summary>
        public static void Near(AudioClip clip, Vector3 at, float level, float range)
        {
            Place(clip, at, level, 1f, range, 0f);
        }

        /// <summary>The launcher's report, at the back of the tube.</summary>
        public static void Launch(Vector3 at)
        {
            AudioClip clip = WESounds.Any("Launch");
            if (!clip) clip = WEGunSounds.Bank.RocketBlast;
            Loud(clip, at, Settings ? Settings.Volume : 1f, 1f, 900f);
        }

        /// <summary>The swish of a grenade leaving the hand.</summary>
        public static void Throw(Vector3 at)
        {
            Place(WESounds.Any("Throw"), at, 0.7f * (Settings ? Settings.Volume : 1f), Random.Range(0.95f, 1.08f), 15f, 0f);
        }

        static WEAudio Settings => WEAudio.Instance;

        static Transform Ear
        {
            get
            {
                if (!ears || !ears.isActiveAndEnabled) ears = Object.FindFirstObjectByType<AudioListener>();
                if (ears) return ears.transform;
                Camera cam = Camera.main;
                return cam ? cam.transform : null;
            }
        }

        // A loud sound: late by its distance, and echoed.
        static void Loud(AudioClip clip, Vector3 at, float level, float pitch, float range)
        {
            if (!clip) return;
            Transform ear = Ear;
            float c = Settings ? Mathf.Max(1f, Settings.SpeedOfSound) : 343f;
            float delay = ear ? Vector3.Distance(ear.position, at) / c : 0f;
            Place(clip, at, level, pitch, range, delay);
            if (ear) Echoes(clip, at, level, pitch, range, ear.position, c);
        }

        // Up to EchoRays level rays around the source; each wall they meet inside EchoRange
        // sends the sound back, weaker by WallReflection and by how far the wall is, and later by
        // the longer path. A wall 35 m off with the defaults returns 1/4 of the level.
        static void Echoes(AudioClip clip, Vector3 at, float level, float pitch, float range, Vector3 ear, float c)
        {
            WEAudio a = Settings;
            if (!a || !a.Echoes || a.EchoRays <= 0 || a.EchoRange <= 0f) return;
            Vector3 from = at + Vector3.up * 0.5f;
            float turn = Random.Range(0f, 360f);
            for (int i = 0; i < a.EchoRays; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, turn + i * 360f / a.EchoRays, 0f) * Vector3.forward;
                if (!Physics.Raycast(from, dir, out RaycastHit hit, a.EchoRange, Walls, QueryTriggerInteraction.Ignore)) continue;
                float back = level * a.WallReflection * (1f - hit.distance / a.EchoRange);
                if (back < 0.02f) continue;
                float path = hit.distance + Vector3.Distance(hit.point, ear);
                Place(clip, hit.point + hit.normal * 0.1f, back, pitch, range, path / c);
                a.EchoesPlayed++;
            }
        }

        static void Place(AudioClip clip, Vector3 at, float level, float pitch, float range, float delay)
        {
            if (!clip || Application.isBatchMode || level <= 0f) return;
            Transform ear = Ear;
            if (ear && (ear.position - at).sqrMagnitude > range * range) return;
            level *= WEPrefs.EffectsVolume;
            Runner();
            if (delay > 0.01f)
            {
                pending.Add(new Pending { At = Time.time + delay, Clip = clip, Where = at, Level = level, Pitch = pitch, Range = range });
                return;
            }
            Sound(clip, at, level, pitch, range);
        }

        static void Sound(AudioClip clip, Vector3 at, float level, float pitch, float range)
        {
            Voice v = Free();
            AudioSource s = v.Source;
            s.Stop();
            s.transform.position = at;
            s.clip = clip;
            s.volume = Mathf.Clamp01(level);
            s.pitch = pitch;
            s.spatialBlend = 1f;
            s.minDistance = Settings ? Settings.LevelDistance : 8f;
            s.maxDistance = Mathf.Max(s.minDistance, range);
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.dopplerLevel = 0f;
            s.Play();
            v.Until = Time.time + clip.length / Mathf.Max(0.05f, Mathf.Abs(pitch));
        }

        // A voice that is done, a new one while under the limit, else the one nearest its end.
        static Voice Free()
        {
            Voice best = null;
            foreach (Voice v in voices)
            {
                if (!v.Source) continue;
                if (Time.time >= v.Until) return v;
                if (best == null || v.Until < best.Until) best = v;
            }
            voices.RemoveAll(v => !v.Source);
            int limit = Settings ? Settings.Voices : 64;
            if (best != null && voices.Count >= limit) return best;
            var go = new GameObject("WE voice");
            go.transform.SetParent(root, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            var made = new Voice { Source = s };
            voices.Add(made);
            return made;
        }

        static void Runner()
        {
            if (root) return;
            var go = new GameObject("DordaLin boom");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Clock>();
            root = go.transform;
        }

        // Plays the late sounds when their time comes.
        sealed class Clock : MonoBehaviour
        {
            void Update()
            {
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    Pending p = pending[i];
                    if (Time.time < p.At) continue;
                    pending.RemoveAt(i);
                    if (p.Clip) Sound(p.Clip, p.Where, p.Level, p.Pitch, p.Range);
                }
            }
        }
    }
}
