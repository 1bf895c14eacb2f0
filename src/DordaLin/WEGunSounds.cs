using System;
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Clips and audio cues for the whole gun library, gathered into one asset.
    /// </summary>
    public sealed class WEGunSounds : ScriptableObject
    {
        public const string Path = "DordaLin/GunSounds";

        [Serializable] public sealed class Cue
        {
            [Range(0, 1)] public float At;
            public AudioClip Clip;
            [Range(0, 2)] public float Level = 1f;
        }

        [Serializable] public sealed class Set
        {
            public string Weapons;
            public AudioClip Shot;
            public bool Burst;
            public AudioClip AutoShot;
            public bool AutoBurst;
            public float Soften;
            public AudioClip Draw, MagazineDown, Overheat;
            public float ShotLevel = 1f;
            public float AutoLevel = 1f;
            public float Gain = 1f;
            public Cue[] Reload = new Cue[0];
            /// <summary>
            /// Filled at run time by For and never stored in the asset.
            /// </summary>
            [NonSerialized] public AudioClip[] Shots, AutoShots;
        }

        public Set[] Sets = new Set[0];

        public AudioClip AimIn;
        public AudioClip AimOut, LongGunDown, PistolDraw, RifleDraw;
        public AudioClip Explosion, RocketBlast;
        public AudioClip FireModeSwitch;

        static WEGunSounds bank;
        public static WEGunSounds Bank
        {
            get
            {
                // Unity's bool test on an object, so a destroyed bank is rebuilt as well as a
                // missing one: the library asset at Path, else an empty one. HideAndDontSave keeps
                // that hidden and unsaved.
                if (!bank) bank = Resources.Load<WEGunSounds>(Path);
                if (!bank)
                {
                    bank = CreateInstance<WEGunSounds>();
                    bank.hideFlags = HideFlags.HideAndDontSave;
                }
                return bank;
            }
        }

        static readonly Dictionary<string, Set> byWeapon = new Dictionary<string, Set>();

        public static Set For(WEWeaponDef def)
        {
            if (def == null) return null;
            // A def with a null Id uses the empty key, so all such defs share one set.
            if (byWeapon.TryGetValue(def.Id ?? "", out Set ready)) return ready;
            // No set for this gun yet: build one from the library's clips for it.
            AudioClip[] shots = WESounds.ClipsFor(def);
            // Shots and AutoShots point at the same array.
            Set set = new Set
            {
                Weapons = def.Id,
                Shots = shots,
                AutoShots = shots,
                Shot = shots != null && shots.Length > 0 ? shots[0] : null,
            };
            AudioClip reload = WESounds.ReloadOf(def);
            // One cue at 1% into the reload, at full level.
            if (reload) set.Reload = new[] { new Cue { At = .01f, Clip = reload, Level = 1f } };
            byWeapon[def.Id ?? ""] = set;
            return set;
        }
        public static float LevelOf(WEWeaponDef def) => 1f;

        public static AudioClip DrawOf(WEWeaponDef def)
        {
            return null;
        }

        public static AudioClip ShotOf(WEWeaponDef def, int variant, bool inBurst = false)
        {
            Set set = For(def);
            if (set == null) return null;
            AudioClip[] pool = inBurst && set.AutoShots is { Length: > 0 } ? set.AutoShots : set.Shots;
            // The variant picks the take, wrapped into the pool. An empty or null pool gives null.
            return pool != null && pool.Length > 0 ? pool[Mathf.Abs(variant) % pool.Length] : null;
        }
    }
}
