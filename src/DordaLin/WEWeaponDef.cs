using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DordaLin
{
    // One weapon. Plain fields for the description rather than another indirection.
    public sealed class WEWeaponDef
    {
        // Identity.
        public string Id, Name, Caliber, Blurb;
        public string KitPath;
        public int Side;
        public WEWeaponClass Class;

        // The ballistics, which are what makes one thing lethal and another not.
        public float MuzzleVelocity;
        public float BulletMass;
        public float Drag;

        // How fast it fires and how long you wait afterwards.
        public float Rpm, Reload;
        public float ReloadEmpty, ReloadStart, ReloadRound, ReloadEnd; // See ReloadFor.
        public int Magazine;
        /// <summary>
        /// Semi defaults to true; Auto defaults to false.
        /// </summary>
        public bool Auto, Semi = true;
        public float Mass;
        public int TracerEvery;
        public bool Suppressed;
        public string CaseKit;

        /// <summary>
        /// An empty weapon with ReloadEmpty set takes exactly that time. A weapon loaded a round at
        /// a time always waits at least one step, even when full. With Magazine 5, 2 loaded, start
        /// 0.5, round 0.4 and end 0.6: 0.5 + 0.4 × 3 + 0.6 = 2.3 s.
        /// </summary>
        public float ReloadFor(int loaded) => loaded <= 0f && ReloadEmpty > 0
            ? ReloadEmpty
            // Loaded a round at a time: start, one step per missing round, then the end.
            : ReloadRound > 0 ? ReloadStart + ReloadRound * Mathf.Max(1, Magazine - Mathf.Max(0, loaded)) + ReloadEnd : Reload;
        /// <summary>
        /// Rpm is floored at 1, so 0 gives 60 s; 600 rpm gives 0.1 s.
        /// </summary>
        public float Interval => 60f / Mathf.Max(1f, Rpm);

        public float Recoil = 1f;
        public float Dispersion = 2f;
        public float Zero = 100f;       // what the sight is actually set for
        public bool Pistol => Class == WEWeaponClass.Pistol;
        public Color Tracer = new Color(1.0f, 0.3f, 0.12f);

        public WEGunSound Sound = WEGunSound.Rifle;
        public float Pitch = 1f, Loudness = 1f; // Per weapon tonal shift.
        public float Flash = 1f;

        public Vector3 CaseScale = Vector3.one;
        public Vector3 Eject = new Vector3(1f, 0.45f, -0.1f);
        public float EjectSpeed = 3.4f;

        public float MinZoom = 1f;
        public float MaxZoom = 1f;
        public float EyeRelief = 0.09f;
        public Vector2Int Burst = new Vector2Int(3, 6);

        // The assembled model, loaded on first use.
        private WEWeaponKit kit;
        private bool looked;
        public WEWeaponKit Kit
        {
            get
            {
                // The flag stops a missing kit from being looked up again on every read.
                if (looked) return kit;
                kit = Resources.Load<WEWeaponKit>(KitPath);
                looked = true;
                return kit;
            }
        }

        // Ratings from 0 to 1 for the menus.
        public float DamageStat => Mathf.Clamp01(Energy(MuzzleVelocity) / 3.6f);
        /// <summary>
        /// 900 or more scores 1.
        /// </summary>
        public float RangeStat => Mathf.Clamp01(EffectiveRange / 900f);
        /// <summary>
        /// Semi-automatic weapons score half: 600 rpm semi gives 0.33.
        /// </summary>
        public float RateStat => Mathf.Clamp01(Rpm / 900f) * (Auto ? 1f : 0.5f);
        /// <summary>
        /// Dispersion 2 gives 0.75; 8 or more gives 0.
        /// </summary>
        public float AccuracyStat => Mathf.Clamp01(1f - Dispersion / 8f);
        public float MobilityStat => Mathf.Clamp01(1f - Mass / 10f);

        public WESight Sight;
        public Reticle Reticle;
        public float EffectiveRange;

        // The kinetic energy it carries at a given speed, scaled as an indication of how lethal it is.
        public float Energy(float speed) =>
            Mathf.Pow(0.5f * BulletMass * speed * speed / 486f, 0.6f);

        /// <summary>
        /// Speed decays exponentially with distance: Drag 0.001 at 500 m leaves e^-0.5 ≈ 0.61 of
        /// the muzzle velocity. FlightTime integrates 1 / speed over this curve.
        /// </summary>
        public float SpeedAt(float distance) => MuzzleVelocity * Mathf.Exp(-Drag * distance);

        // How long the round takes to arrive, which is where the lead goes.
        public float FlightTime(float distance) => Drag > 1e-6f ? (Mathf.Exp(Drag * distance) - 1f) / (Drag * MuzzleVelocity) : distance / MuzzleVelocity;

        // How far below the aim point it lands: 1/2 g t².
        public float Drop(float distance) { float t = FlightTime(distance); return 0.5f * 9.81f * t * t; }

        /// <summary>
        /// A shallow copy: Sight, Reticle and the loaded kit stay shared, and the loaded flag
        /// carries over.
        /// </summary>
        public WEWeaponDef Copy() => (WEWeaponDef)MemberwiseClone();
    }
}
