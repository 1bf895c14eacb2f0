using System.Collections.Generic;
using UnityEngine;

namespace DordaLin {
	/// Marks the colliders beneath it as belonging to the shooter.
	public sealed class WEShooterRig : MonoBehaviour { }

	/// Cached collider lookups for shot queries.
	public static class WEShotQuery {
		static readonly Dictionary<int, bool>  rig   = new Dictionary<int, bool>();
		static readonly Dictionary<int, WEBone> zones = new Dictionary<int, WEBone>();

		public static bool IsShooter(Collider c) {
			if (!c) return false;
			var id = c.GetInstanceID();
			if (!rig.TryGetValue(id, out var isShooter)) {
				// False results are cached too. A WEShooterRig added or removed later is never
				// seen for that collider.
				rig[id] = isShooter = c.GetComponentInParent<WEShooterRig>();
			}
			return isShooter;
		}

		/// Bone above whichever collider the ray struck, cached per collider.
		public static WEBone ZoneOf(Collider c) {
			if (!c) return null;
			var id = c.GetInstanceID();
			// A destroyed bone fails Unity's null check, so it is looked up again. Neither cache
			// ever shrinks.
			if (!zones.TryGetValue(id, out var bone) || !bone) {
				zones[id] = bone = c.GetComponentInParent<WEBone>();
			}
			return bone;
		}
	}
}
