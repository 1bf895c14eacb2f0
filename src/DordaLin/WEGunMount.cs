/*
 * Describes one gun fitted to a vehicle seat. The constructor fixes its weapon definition, seat
 * index and pivot. Public fields hold the rest of its setup: local offsets for gun, grips, muzzle
 * and port, traverse and pitch limits, and tuning values. It also holds the transforms it is drawn
 * with, and the aim point and fire flag that callers set at runtime. Two shared weapon
 * definitions, Kpvt and M2, sit on the class as static fields that any mount can take as its Def.
 */
using UnityEngine;

namespace DordaLin
{
    public sealed class WEGunMount
    {
        /// <summary>
        /// Def, Seat and Pivot are readonly, so the constructor is the only place they are set; a
        /// different gun or seat needs a new mount.
        /// </summary>
        public readonly WEWeaponDef Def;
        public readonly int Seat;
        public readonly Vector3 Pivot;
        public System.Func<float, float> LowestAt;

        public Vector3 GunLocal;
        public Vector3 GripL;
        public Vector3 GripR;
        public Vector3 Muzzle = new Vector3(0f, 0.06f, 1.05f);
        public Vector3 Port = new Vector3(0f, 0f, 0.2f);
        public float MaxTraverse = 80f;
        public float MinPitch = -14f;
        public float MaxPitch = 40f;
        public bool GripsElevate = true;
        public float SeatTurn = 0.5f;
        public float Inertia = 2f;
        public float Laying = 900f;
        public float Damping = 60f;

        public Transform Turret, Cradle, Gun;
        /// <summary>
        /// Aim and Fire are kept out of Unity serialization, so they count as runtime input rather
        /// than saved setup and start at their defaults on any deserialized copy.
        /// </summary>
        [System.NonSerialized] public Vector3 Aim;
        [System.NonSerialized] public bool Fire;
        public int Rounds { get; set; }

        public bool Reloading => false;
        public float Yaw => 0f;
        public float Pitch => 0f;
        public float SeatYaw => 0f;
        public Quaternion BoreRotation => default;
        public Vector3 SightAt => default;
        public float Kick => 0f;

        public bool Casings = true;

        /// <summary>
        /// Only Def, Seat and Pivot are taken from the arguments; every other field keeps the
        /// initial value declared above until a caller changes it.
        /// </summary>
        public WEGunMount(WEVehicle vehicle, int seat, Vector3 pivot, WEWeaponDef def) { Def = def; Seat = seat; Pivot = pivot; }
        public float Off(Vector3 point, out bool inArc) { inArc = false; return 0f; }
        public Vector3 TurretPoint(Vector3 local) => default;
        public Vector3 Grip(int side) => default;
        public void Pull(Vector3 force, Vector3 at) { }
        public void Step(float dt, WESoldierBody[] riders) { }
        public void Visual() { }
        public Transform Build(Transform model) => null;

        /// <summary>
        /// Static readonly fixes this field to one instance, built at type initialisation and
        /// shared by every mount that uses it.
        /// </summary>
        public static readonly WEWeaponDef Kpvt = new WEWeaponDef
        {
            Id = "kpvt", Name = "KPVT", Caliber = "14.5×114 mm", Class = WEWeaponClass.MachineGun,
            MuzzleVelocity = 1000f, BulletMass = 0.064f, Drag = 0.0005f, Rpm = 600f,
            Magazine = 50, Reload = 9f, Auto = true, Semi = false,
            Recoil = 3f, Dispersion = 3f, Mass = 52f, Zero = 300f,
            TracerEvery = 3, Tracer = new Color(0.45f, 1f, 0.30f),
            CaseKit = "ak74m", CaseScale = new Vector3(2.3f, 2.3f, 2.6f),
            Sound = WEGunSound.Sniper, Pitch = 0.62f, Loudness = 1.6f, Flash = 1.8f,
            Eject = new Vector3(1f, -0.3f, 0f), EjectSpeed = 2f,
            Burst = new Vector2Int(4, 9), EffectiveRange = 2000f,
        };
        /// <summary>
        /// Compared with Kpvt, M2 has a larger Magazine (100 against 50), a lower MuzzleVelocity
        /// and Rpm, a lighter BulletMass and Mass, and an Eject vector along negative y instead of
        /// positive x.
        /// </summary>
        public static readonly WEWeaponDef M2 = new WEWeaponDef
        {
            Id = "m2", Name = "M2 Browning", Caliber = ".50 BMG", Class = WEWeaponClass.MachineGun,
            MuzzleVelocity = 890f, BulletMass = 0.042f, Drag = 0.0006f, Rpm = 550f,
            Magazine = 100, Reload = 8f, Auto = true, Semi = false,
            Recoil = 2.4f, Dispersion = 3f, Mass = 38f, Zero = 300f,
            TracerEvery = 4, Tracer = new Color(1f, 0.42f, 0.14f),
            CaseKit = "ak74m", CaseScale = new Vector3(2f, 2f, 2.2f),
            Sound = WEGunSound.Sniper, Pitch = 0.68f, Loudness = 1.5f, Flash = 1.6f,
            Eject = new Vector3(0f, -1f, 0f), EjectSpeed = 1.5f,
            Burst = new Vector2Int(5, 10), EffectiveRange = 1800f,
        };
    }
}
