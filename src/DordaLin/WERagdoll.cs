using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// The dead body, one physics step at a time: a short struggle of the limbs right after
    /// death (scaled by WEStruggle.Power), then the body is left to settle and put to sleep
    /// once it has lain still for a while.
    /// </summary>
    public static class WERagdoll
    {
        /// <summary>Seconds the struggle lasts at power 1.</summary>
        public const float StruggleTime = 1.6f;
        /// <summary>Seconds of stillness (centre below 0.08 m/s) before the body sleeps.</summary>
        public const float SettleTime = 2f;

        sealed class Dying
        {
            public float Since;
            public float StillFor;
            public bool Asleep;
            public System.Random Rng;
        }

        static readonly Dictionary<WESkeleton, Dying> bodies = new Dictionary<WESkeleton, Dying>();
        static readonly List<WESkeleton> gone = new List<WESkeleton>();
        static float nextSweep;

        public static void Take(WESkeleton body)
        {
            if (!body || !body.Dead) return;
            Sweep();
            if (!bodies.TryGetValue(body, out Dying d))
            {
                d = new Dying { Since = Time.time, Rng = new System.Random(body.GetInstanceID()) };
                bodies[body] = d;
            }
            float dt = Time.fixedDeltaTime;
            float power = Mathf.Max(0f, WEStruggle.Power);
            float age = Time.time - d.Since;
            float length = StruggleTime * power;
            if (age < length)
            {
                // The limbs twitch, weaker as the struggle runs out.
                float strength = power * (1f - age / length) * 2.4f * dt;
                foreach (WEBone p in body.Parts)
                {
                    if (!p || !p.Body || p.Lost || p.Body.isKinematic) continue;
                    if (p == body.Pelvis || p == body.Chest) continue;
                    Vector3 twist = new Vector3((float)d.Rng.NextDouble() - 0.5f, (float)d.Rng.NextDouble() - 0.5f,
                        (float)d.Rng.NextDouble() - 0.5f) * (p.IsLeg ? 6f : 9f);
                    p.Body.AddTorque(twist * strength, ForceMode.VelocityChange);
                }
                d.StillFor = 0f;
                return;
            }
            if (d.Asleep) return;
            // Settling: once the whole body has lain still long enough, every part sleeps.
            d.StillFor = body.CenterVelocity().magnitude < 0.08f ? d.StillFor + dt : 0f;
            if (d.StillFor < SettleTime) return;
            foreach (WEBone p in body.Parts)
                if (p && p.Body && !p.Body.isKinematic) p.Body.Sleep();
            d.Asleep = true;
        }

        /// <summary>Drops the entries of bodies destroyed since, every few seconds.</summary>
        static void Sweep()
        {
            if (Time.time < nextSweep) return;
            nextSweep = Time.time + 5f;
            gone.Clear();
            foreach (WESkeleton k in bodies.Keys) if (!k) gone.Add(k);
            foreach (WESkeleton k in gone) bodies.Remove(k);
        }
    }
}
