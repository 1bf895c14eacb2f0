/*
 * Holds the body's fixed proportions as compile-time constants and read-only vectors, so every
 * caller builds segments from the same numbers. Heights are y values above the ground. The
 * segment-position helpers multiply a side offset by their sx argument, so opposite signs give
 * mirrored left and right positions. Lengths derived from joint heights follow automatically when
 * a height is edited.
 */
using UnityEngine;

namespace DordaLin {
	/// Proportions and masses of the humanoid body: joint heights, side
	/// offsets, segment centres and collider sizes, all in metres and kg.
	public static class WEBodyPlan {
		public const float Ankle    = 0.1f;
		public const float Knee     = 0.51f;
		public const float Hip      = 0.92f;
		public const float Waist    = 1.1f;
		public const float Neck     = 1.5f;
		/// <summary>
		/// Shoulder sits below Neck (1.45 against 1.5), so these heights are not in top-to-bottom
		/// order.
		/// </summary>
		public const float Shoulder = 1.45f;
		public const float Elbow    = 1.12f;
		public const float Wrist    = 0.84f;

		public const float HipSide      = 0.1f;
		public const float ShoulderSide = 0.22f;
		public const float ArmSide      = 0.25f;

		public const float NeckRadius = 0.06f;
		public const float NeckHeight = 0.16f;

		public const float PelvisMass   = 14f;
		public const float ChestMass    = 23f;
		public const float HeadMass     = 5.5f;
		public const float UpperArmMass = 2.3f;
		public const float ForearmMass  = 1.4f;
		public const float HandMass     = 0.55f;
		public const float ThighMass    = 7.8f;
		public const float ShinMass     = 3.5f;
		public const float FootMass     = 1.1f;

		/// <summary>
		/// Both lengths come from the joint heights. Thigh is 0.92 - 0.51 = 0.41 m, and shin is
		/// 0.51 - 0.1, also 0.41 m, so editing Hip, Knee or Ankle changes them too.
		/// </summary>
		public const float ThighLength = Hip - Knee;
		public const float ShinLength  = Knee - Ankle;

		public const float HipDrop  = 0.08f;
		public const float FootLift = 0.065f;

		/// <summary>
		/// Each centre is the arm or hip side offset times sx, at a height between its two joints.
		/// For example ThighAt(-1) gives (-0.1, 0.715, 0), and 0.715 is midway between Hip 0.92 and
		/// Knee 0.51.
		/// </summary>
		public static Vector3 UpperArmAt(float sx) => new Vector3(sx * ArmSide, 1.29f, 0f);
		public static Vector3 ForearmAt(float sx)  => new Vector3(sx * ArmSide, 0.98f, 0f);
		public static Vector3 HandAt(float sx)     => new Vector3(sx * ArmSide, 0.76f, 0.01f);
		public static Vector3 ThighAt(float sx)    => new Vector3(sx * HipSide, 0.715f, 0f);
		public static Vector3 ShinAt(float sx)     => new Vector3(sx * HipSide, 0.31f, 0f);
		public static Vector3 FootAt(float sx)     => new Vector3(sx * HipSide, 0.055f, 0.05f);

		public static readonly Vector3 PelvisAt     = new Vector3(0f, 1f, 0f);
		public static readonly Vector3 PelvisSize   = new Vector3(0.34f, 0.22f, 0.23f);
		public static readonly Vector3 ChestAt      = new Vector3(0f, 1.29f, 0f);
		public static readonly Vector3 ChestSize    = new Vector3(0.4f, 0.36f, 0.25f);
		public static readonly Vector3 HeadAt       = new Vector3(0f, 1.68f, 0f);
		public static readonly Vector3 HeadSize     = new Vector3(0.22f, 0.28f, 0.22f);
		public static readonly Vector3 NeckLocal    = new Vector3(0f, 0.23f, 0f);
		public static readonly Vector3 UpperArmSize = new Vector3(0.13f, 0.38f, 0.13f);
		public static readonly Vector3 ForearmSize  = new Vector3(0.11f, 0.32f, 0.11f);
		public static readonly Vector3 HandSize     = new Vector3(0.085f, 0.17f, 0.05f);
		public static readonly Vector3 ThighSize    = new Vector3(0.17f, 0.52f, 0.17f);
		public static readonly Vector3 ShinSize     = new Vector3(0.12f, 0.47f, 0.12f);
		public static readonly Vector3 FootSize     = new Vector3(0.11f, 0.1f, 0.27f);
	}
}
