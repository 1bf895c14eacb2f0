/*
 * Declares a body's bleeding state and wound operations: counters for wounds, blood lost and
 * emitted drops, tuning for drop rate and compression, and queries for open or worst wounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    public sealed class WEWound : MonoBehaviour
    {
        public int WoundCount { get; set; }
        public float BloodLostMl { get; set; }
        public int EmittedDrops { get; set; }
        public const int Capacity = 24;
        [System.NonSerialized] public WEBone Compressed;
        [System.NonSerialized] public bool Lying;
        [Range(1,180)] public int MaxDropsPerSecond = 90;
        /// <summary>
        /// Pressure and HeartPhase start at -1.
        /// </summary>
        [System.NonSerialized] public float Pressure = -1f;
        [System.NonSerialized] public float HeartPhase = -1f;
        [Range(0, 1)] public float Compression = 0.30f;
        [System.NonSerialized] public bool DrawWoundDecals = true;

        public int BandagedWounds { get; }
        public int OpenWounds { get; }
        public float OpenBleeding { get; }

        public void Initialize(WESkeleton owner, System.Action<WEBone, Vector3, Vector3, float> emitDrop, Material woundMaterial = null) { }
        public void RegisterHit(WEBone zone, Vector3 position, Vector3 outwardNormal, float damage, bool arterial = false, bool venous = false) { }
        public void Step(float deltaTime) { }

        /// <summary>
        /// Forwards to the three-output overload and discards the heavy flag.
        /// </summary>
        public bool WorstOpenWound(out WEBone zone, out Vector3 point) { bool h; return WorstOpenWound(out zone, out point, out h); }
        public bool WorstOpenWound(out WEBone zone, out Vector3 point, out bool heavy)
        {
            zone = null; point = Vector3.zero; heavy = false;
            return false;
        }

        public void Wounds(List<WoundInfo> into) { }

        public int WoundsOn(WEBone zone, List<Vector3> points)
        {
            return 0;
        }

        public int Clamp(WEBone zone)  { return 0; }
        public int Bandage(WEBone zone){ return 0; }

        public void ResetWounds() { }

        /// <summary>
        /// One wound record: its zone, its point local to that zone, its severity, arterial and
        /// venous flags, and whether it is bandaged or clamped.
        /// </summary>
        public struct WoundInfo
        {
            public WEBone Zone;
            public Vector3 LocalPoint;
            public float Severity;
            public bool Arterial;
            public bool Venous;
            public bool Bandaged;
            public bool Clamped;
        }
    }
}
