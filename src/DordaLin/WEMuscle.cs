using UnityEngine;

namespace DordaLin {
	/// Joint drives that hold a bone toward a target pose.
	public static class WEMuscle {
		/// The slerp drive gets the 1-DOF drive values scaled by this.
		const float SlerpBoost = 4f;

		/// `authority` = how hard the instinct is allowed to be; it scales the
		/// spring and the force limit, and only its square root reaches the
		/// damper, so a weak instinct does not also buy a stiff joint.
		public static JointDrive Build(float spring, float damping, float max,
				float authority) {
			// Negative authority clamps to zero, which zeroes every drive and keeps Sqrt off
			// negatives. For example, authority 0.25 scales spring and force by 0.25 and the
			// damper by 0.5.
			authority = Mathf.Max(0f, authority);
			return new JointDrive {
				positionSpring  = Mathf.Max(0f, spring)  * authority,
				positionDamper  = Mathf.Max(0f, damping) * Mathf.Sqrt(authority),
				maximumForce    = Mathf.Max(0f, max)     * authority
			};
		}

		/// Sets the target rotation, and rewrites the drives only when the ones
		/// in use differ from the instructed ones. `forceWrite` writes them
		/// regardless of what they now hold.
		public static void Apply(WEBone zone, Quaternion pose,
				float spring, float damping, float max, float authority,
				bool forceWrite = false) {
			// Bones without a joint, and severed bones, are left as they are.
			if (!zone || !zone.Joint || zone.Severed) return;
			var joint = zone.Joint;

			// Express the pose in the joint's own axis space.
			var local = joint.axis.normalized;
			// axis and secondaryAxis must not be parallel. If they are, the cross product is zero
			// and the basis collapses.
			var n     = Vector3.Cross(local, joint.secondaryAxis).normalized;
			var world = Quaternion.LookRotation(n, Vector3.Cross(n, local));
			joint.targetRotation =
				Quaternion.Inverse(world) * Quaternion.Inverse(pose) *
				zone.RestRelative * world;

			var motor    = Build(spring, damping, max, authority);
			var slerp    = new JointDrive {
				positionSpring = motor.positionSpring * SlerpBoost,
				positionDamper = motor.positionDamper * SlerpBoost,
				maximumForce   = motor.maximumForce   * SlerpBoost
			};

			// A joint uses one drive family or the other, so compare only the
			// family in use.
			var slerpMode = joint.rotationDriveMode == RotationDriveMode.Slerp;
			var current   = slerpMode ? joint.slerpDrive  : joint.angularXDrive;
			var instructed = slerpMode ? slerp : motor;
			// Exact comparison works here because the same inputs rebuild identical values.
			// Unchanged inputs therefore skip the write.
			if (forceWrite || current.positionSpring != instructed.positionSpring ||
			    current.positionDamper != instructed.positionDamper ||
			    current.maximumForce   != instructed.maximumForce) {
				// All drive families are written together, so switching rotationDriveMode later
				// finds matching values.
				joint.slerpDrive    = slerp;
				joint.angularXDrive = motor;
				joint.angularYZDrive = motor;
			}
		}
	}
}
