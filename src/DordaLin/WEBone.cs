using System;
using UnityEngine;

namespace DordaLin {
	/// A single body segment: its own Rigidbody, the collider shaped for that
	/// body part, and optionally a joint back to its parent segment.
	public sealed class WEBone : MonoBehaviour {
		public WESkeleton  Owner;
		public Rigidbody   Body;
		public ConfigurableJoint Joint;
		/// The collider shaped for this bone.
		public Collider    Shape;
		public WEBodyPart  Region;
		public int         Index;

		/// Cut loose from its parent segment.
		public bool Severed;

		/// No longer part of the body.
		[NonSerialized] public bool Detached;

		/// Where a blast that threw it came from, and how hard.
		[NonSerialized] public Vector3 BlastFrom;
		[NonSerialized] public float   BlastPower;

		/// Rest pose relative to the body the joint is attached to; the muscle
		/// drives the joint toward it.
		public Quaternion RestRelative;
		public Action<WEBone, Collision> Collision;

		/// Severed or detached.
		public bool Lost => Severed || Detached;

		/// A leg bone: thigh, shin or foot.
		public bool IsLeg =>
			Region == WEBodyPart.Thigh ||
			Region == WEBodyPart.Shin  ||
			Region == WEBodyPart.Foot;

		/// How hard this bone is held, 1 = fully.
		public float Strength = 1f;

		/// Ground a bone is bearing on, stamped by its own contacts.
		public Vector3 SupportPoint { get; private set; }
		float supportAt = float.NegativeInfinity;
		/// <summary>
		/// Support lasts 1.5 fixed steps after the last stamp. With a 0.02 s step, a contact from
		/// the last 0.03 s still counts, so a single missed step is tolerated. Until the first
		/// contact the stamp is negative infinity, so there is no support.
		/// </summary>
		public bool  HasSupport    => Time.fixedTime - supportAt <= Time.fixedDeltaTime * 1.5f;

		// Records the first upward-facing contact as support.
		void Note(Collision c) {
			// Contacts with colliders on layer 8 never count as support.
			if (((Component)c.collider).gameObject.layer == 8 ||
			    c.contactCount == 0) return;
			// Each point on its own - one pair's representative point is wherever
			// on either body it ended up, and the ground is often below that.
			for (var i = 0; i < c.contactCount; i++) {
				var p = c.GetContact(i);
				// A normal with y above 0.55 means a surface tilted less than about 56.6 degrees
				// from flat.
				if (p.normal.y > 0.55f) {
					supportAt = Time.fixedTime;
					SupportPoint = p.point;
					return;
				}
			}
		}

		void OnCollisionEnter(Collision c) { Note(c); Collision?.Invoke(this, c); }
		/// <summary>
		/// Stay contacts only refresh support. The Collision callback fires on first contact only.
		/// </summary>
		void OnCollisionStay (Collision c) { Note(c); }
	}
}
