using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// The catalogue's side door: which weapons made it into WEWeaponList.All, the old ids the
    /// rest of the game still asks for, and the one way a soldier's shot leaves the barrel.
    /// </summary>
    public static class WEWeapons
    {
        /// <summary>
        /// Ids that the saves, the network and the defaults still use, and the catalogue weapon
        /// each one is now: the AK-74 is "akm", the 9 mm Glock the X18, the .357 revolver the
        /// big .50 pistol.
        /// </summary>
        static readonly Dictionary<string, string> renamed = new Dictionary<string, string>
        {
            { "ak74", WEWeaponList.DefaultPrimary },
            { "g17", "g18" },
            { "python", "deagle" },
        };

        static readonly HashSet<string> present = new HashSet<string>();
        static bool ourRpg;

        /// <summary>A buckshot load: this many pellets, each within this cone (radians) of the aim.</summary>
        const int Pellets = 6;
        const float PelletCone = 0.03f;

        /// <summary>True once the catalogue holds our own RPG-7, built from its kit.</summary>
        public static bool OurRpg
        {
            get
            {
                // Reading All builds the catalogue first, which is what sets this.
                if (WEWeaponList.All == null) return false;
                return ourRpg;
            }
            set => ourRpg = value;
        }

        /// <summary>The catalogue reports each weapon that survived its kit filter.</summary>
        public static void Present(string weaponId)
        {
            if (!string.IsNullOrEmpty(weaponId)) present.Add(weaponId);
        }

        /// <summary>
        /// The catalogue id for an id asked for: an id in the catalogue stays itself, an old one
        /// becomes its weapon, anything else is returned as it came (and finds nothing).
        /// </summary>
        public static string Remap(string weaponId)
        {
            if (weaponId == null || present.Contains(weaponId)) return weaponId;
            return renamed.TryGetValue(weaponId, out string now) ? now : weaponId;
        }

        /// <summary>Shotguns fire a load of pellets and sweep a wider corridor for drones.</summary>
        public static bool IsShotgun(WEWeaponDef def) => def != null && def.Sound == WEGunSound.Shotgun;

        /// <summary>
        /// One shot: the round (a shotgun's six pellets) into the ballistics, and its tracer
        /// drawn from the muzzle to the first thing on its line.
        /// </summary>
        public static void Shot(WESoldierBody shooter, Vector3 from, Vector3 dir, WEWeaponDef def, bool tracer, Vector3 inherit)
        {
            WEBullets bullets = WEBullets.Instance;
            if (!bullets || def == null || dir.sqrMagnitude < 1e-8f) return;
            dir.Normalize();
            if (IsShotgun(def))
            {
                // Fire spends the zero range on each round, so every pellet is given it again.
                float zero = WEBullets.NextZero;
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                if (right.sqrMagnitude < 1e-6f) right = Vector3.right;
                right.Normalize();
                Vector3 up = Vector3.Cross(dir, right);
                for (int i = 0; i < Pellets; i++)
                {
                    Vector2 spread = Random.insideUnitCircle * PelletCone;
                    WEBullets.NextZero = zero;
                    bullets.Fire(shooter, from, (dir + right * spread.x + up * spread.y).normalized, def, tracer, inherit);
                }
            }
            else bullets.Fire(shooter, from, dir, def, tracer, inherit);

            if (tracer && WEShotFx.Instance)
            {
                // Everything but Ignore Raycast, as the rounds see it; at most the weapon's reach
                // and a half.
                float reach = Mathf.Max(100f, def.EffectiveRange * 1.5f);
                Vector3 end = Physics.Raycast(from, dir, out RaycastHit hit, reach, ~(1 << 2), QueryTriggerInteraction.Ignore)
                    ? hit.point : from + dir * reach;
                WEShotFx.Instance.Fire(from, end);
            }
        }
    }
}
