/*
 * Builds and runs a jointed physics body. Assemble creates fifteen box or capsule bones as
 * children on layer 8, each with a kinematic Rigidbody, and Link joins each child to its parent
 * with a ConfigurableJoint. Release makes every bone dynamic. Kill releases the body, stiffens the
 * neck and relaxes the muscles. Sever stows a part and every part jointed below it and takes most
 * of their mass off TotalMass; LateUpdate then snaps kinematic lost parts back onto their parents.
 * While Animated is set, the velocity queries report AnimVelocity instead of the Rigidbody
 * velocities.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    public sealed class WESkeleton : MonoBehaviour
    {
        public WEBone Pelvis;
        public WEBone Chest;
        public WEBone Head;
        public CapsuleCollider Neck;
        public List<WEBone> Parts = new List<WEBone>();
            public WEBone[] UpperArms = new WEBone[2], Forearms = new WEBone[2], Hands = new WEBone[2];
            public WEBone[] Thighs = new WEBone[2], Shins = new WEBone[2], Feet = new WEBone[2];
            /// <summary>
            /// Applied to every bone when it is built and again in Release.
            /// </summary>
            public const int SolverIterations=48,SolverVelocityIterations=12;
            static UnityEngine.PhysicMaterial skin,soles;
            [System.NonSerialized] public bool Animated;
            [System.NonSerialized] public Vector3 AnimVelocity;
            /// <summary>
            /// Lazily creates one material for feet and one for the rest of the body, cached in
            /// static fields and shared by every skeleton. Soles use Maximum friction combine, so a
            /// foot gets its own 0.95/0.8 friction or the other surface's, whichever is higher.
            /// Bounciness 0 with Minimum combine means contacts never bounce.
            /// </summary>
            static UnityEngine.PhysicMaterial Contact(bool sole)
            {
                UnityEngine.PhysicMaterial c=sole?soles:skin;
                // This is Unity's null test, so a destroyed cached material is rebuilt.
                if(c)return c;
                c=new UnityEngine.PhysicMaterial(sole?"DordaLin soles":"DordaLin body"){
                    staticFriction=sole?0.95f:0.45f,dynamicFriction=sole?0.8f:0.35f,bounciness=0,
                    frictionCombine=sole?UnityEngine.PhysicMaterialCombine.Maximum:UnityEngine.PhysicMaterialCombine.Average,
                    bounceCombine=UnityEngine.PhysicMaterialCombine.Minimum,hideFlags=UnityEngine.HideFlags.HideAndDontSave};
                if(sole)soles=c;else skin=c;
                return c;
            }
        /// <summary>
        /// The sum of bone masses added in Bone. Sever lowers it but never below 1.
        /// </summary>
        [field: SerializeField] public float TotalMass { get; private set; }
            public bool Dead { get; private set; }

            /// <summary>
            /// Mass-weighted mean over parts not Lost. For example, pelvis 14 at y 0.9 and chest 23
            /// at y 1.3 give (12.6 + 29.9) / 37 ≈ 1.15. With no mass it falls back to the root
            /// position.
            /// </summary>
            public Vector3 CenterOfMass {
                get {
                    Vector3 wsum = Vector3.zero; float m = 0f;
                    foreach (var p in Parts) if (p && !p.Lost) { wsum += p.Body.worldCenterOfMass * p.Body.mass; m += p.Body.mass; }
                    return m > 0 ? wsum / m : transform.position;
                }
            }
            /// <summary>
            /// Zero when there is no pelvis or pelvis body.
            /// </summary>
            public Vector3 PelvisVelocity => Animated ? AnimVelocity : (Pelvis && Pelvis.Body ? Pelvis.Body.velocity : Vector3.zero);
            /// <summary>
            /// Total momentum divided by total mass of the parts not Lost. Zero when there is no
            /// mass.
            /// </summary>
            public Vector3 CenterVelocity()
            {
                if (Animated) return AnimVelocity;
                Vector3 s = Vector3.zero; float m = 0f;
                foreach (var p in Parts) if (p && !p.Lost) { s += p.Body.velocity * p.Body.mass; m += p.Body.mass; }
                return m > 0 ? s / m : Vector3.zero;
            }

            /// <summary>
            /// Dead is set first, so later GroundNeck calls return early and cannot loosen the
            /// stiff neck. Release makes the bodies dynamic before the neck and muscles are
            /// changed.
            /// </summary>
            public void Kill()
            {
                Dead = true;
                Release();
                StiffNeck();
                foreach (var p in Parts)
                {
                    // Null parts still get a call, with an identity rest rotation.
                    WEMuscle.Apply(p, p ? p.RestRelative : Quaternion.identity, 0f, 0f, 0f, 0f, true);
                    // Raises angular drag from the 0.08 that Release set.
                    if (p && p.Body) p.Body.angularDrag = 0.6f;
                }
            }
            /// <summary>
            /// Narrows the head joint to -14..10 on X, 12 on Y and 8 on Z, tightens projection,
            /// gives the head at least 24 solver iterations and caps its mass at 3.5 (it is built
            /// at 5.5).
            /// </summary>
            void StiffNeck()
            {
                if (!Head || !Head.Joint || Head.Severed) return;
                var j = Head.Joint;
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                j.lowAngularXLimit = new SoftJointLimit { limit = -14 };
                j.highAngularXLimit = new SoftJointLimit { limit = 10 };
                j.angularYLimit = new SoftJointLimit { limit = 12 };
                j.angularZLimit = new SoftJointLimit { limit = 8 };
                j.projectionMode = JointProjectionMode.PositionAndRotation;
                j.projectionDistance = 0.005f; j.projectionAngle = 3f;
                if (Head.Body) { Head.Body.solverIterations = Mathf.Max(Head.Body.solverIterations, 24); Head.Body.mass = Mathf.Min(Head.Body.mass, 3.5f); }
            }

            /// <summary>
            /// Remembers the current mode so that repeated calls with the same value do nothing. It
            /// starts false, so an initial GroundNeck(false) changes nothing.
            /// </summary>
            [System.NonSerialized] bool groundNeck;
            public void GroundNeck(bool on)
            {
                if (on == groundNeck || !Head || !Head.Joint || Head.Severed || Dead) return;
                groundNeck = on;
                var j = Head.Joint;
                if (on)
                {
                    j.lowAngularXLimit = new SoftJointLimit { limit = -22 };
                    j.highAngularXLimit = new SoftJointLimit { limit = 18 };
                    j.angularYLimit = new SoftJointLimit { limit = 22 };
                    j.angularZLimit = new SoftJointLimit { limit = 12 };
                    j.projectionDistance = 0.008f; j.projectionAngle = 5f;
                }
                else
                {
                    // These are the exact limits and projection that Link gave the head (-40, 50,
                    // 60, 30 become X -50..40, Y 60, Z 30), so switching off restores the built
                    // neck.
                    j.lowAngularXLimit = new SoftJointLimit { limit = -50 };
                    j.highAngularXLimit = new SoftJointLimit { limit = 40 };
                    j.angularYLimit = new SoftJointLimit { limit = 60 };
                    j.angularZLimit = new SoftJointLimit { limit = 30 };
                    j.projectionDistance = 0.018f; j.projectionAngle = 12f;
                }
            }

        // ------------------------------------------------------------------
        public void Release()
        {
            // Cleared first so the velocity queries read the Rigidbodies from now on.
            Animated = false;
            IgnoreNeighbours();
            // Added only once, however often Release runs.
            if (!GetComponent<WEBodyGuard>()) gameObject.AddComponent<WEBodyGuard>();
            foreach (var p in Parts)
            {
                if (!p || !p.Body) continue;
                // Only fills in a missing material and keeps any material already set.
                if (p.Shape && !p.Shape.sharedMaterial) p.Shape.sharedMaterial = Contact(p.Region == WEBodyPart.Foot);
                p.Body.isKinematic = false;
                p.Body.solverIterations = SolverIterations;
                p.Body.solverVelocityIterations = SolverVelocityIterations;
                p.Body.angularDrag = 0.08f;
                p.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // Wakes sleeping bodies so they start simulating at once.
                p.Body.WakeUp();
            }
        }

        // Two bodies that are constrained to each other must not create joint-vs-contact fights.
        void IgnoreNeighbours()
        {
            // Checks every pair of child colliders, n(n-1)/2 pairs. Passing false re-enables
            // collision for pairs that are not linked, so this also undoes ignores set earlier
            // between these colliders.
            var cols = GetComponentsInChildren<Collider>();
            for (int i = 0; i < cols.Length; i++)
                for (int k = i + 1; k < cols.Length; k++)
                {
                    var a = cols[i].attachedRigidbody; var b = cols[k].attachedRigidbody;
                    // Pairs where either collider has no body are left unchanged.
                    if (!a || !b) continue;
                    var ja = a.GetComponent<ConfigurableJoint>(); var jb = b.GetComponent<ConfigurableJoint>();
                    // The Neck collider has no body of its own, so it counts as the chest: it
                    // ignores the chest (same body) and the head (the head's joint connects to the
                    // chest).
                    bool linked = a == b || (ja && ja.connectedBody == b) || (jb && jb.connectedBody == a);
                    Physics.IgnoreCollision(cols[i], cols[k], linked);
                }
        }

        // ------------------------------------------------------------------
        public static WESkeleton Create(Vector3 position, Quaternion rotation, PhysicMaterial material = null)
        {
            var go = new GameObject("DordaLin body");
            var sk = go.AddComponent<WESkeleton>();
            // Bones are built in local space under the root, so setting the pose afterwards moves
            // the whole body.
            sk.Assemble(material);
            sk.transform.SetPositionAndRotation(position, rotation);
            return sk;
        }

        /// <summary>
        /// Bones are created before the links that need their bodies. Index and Parts order follow
        /// creation order. Masses total 75.8: 42.5 for the trunk and head plus 16.65 for each side.
        /// </summary>
        public void Assemble(PhysicMaterial material = null)
        {
            Pelvis = Bone("Pelvis", WEBodyPart.Pelvis, WEBodyPlan.PelvisAt, WEBodyPlan.PelvisSize, 14f, false, material);
            Chest = Bone("Chest", WEBodyPart.Chest, WEBodyPlan.ChestAt, WEBodyPlan.ChestSize, 23f, false, material);
            Head = Bone("Head", WEBodyPart.Head, WEBodyPlan.HeadAt, WEBodyPlan.HeadSize, 5.5f, true, material);
            // A bodiless collider parented to the chest, so it moves with and belongs to the
            // chest's Rigidbody.
            var neck = new GameObject("Neck") { layer = 8 };
            neck.transform.SetParent(Chest.transform, false);
            neck.transform.localPosition = WEBodyPlan.NeckLocal;
            Neck = neck.AddComponent<CapsuleCollider>();
            Neck.radius = 0.06f; Neck.height = 0.16f;

            // Anchors are in skeleton space; the waist sits at height 1.10. The four angles are
            // forward/back low and high, then swing and tilt.
            Link(Chest, Pelvis, new Vector3(0, 1.10f, 0), -30, 40, 25, 25);
            Link(Head, Chest, new Vector3(0, 1.50f, 0), -40, 50, 60, 30);
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f; string tag = s == 0 ? "Left " : "Right ";
                UpperArms[s] = Bone(tag + "upper arm", WEBodyPart.UpperArm, WEBodyPlan.UpperArmAt(side), WEBodyPlan.UpperArmSize, 2.3f, true, material);
                Forearms[s] = Bone(tag + "forearm", WEBodyPart.Forearm, WEBodyPlan.ForearmAt(side), WEBodyPlan.ForearmSize, 1.4f, true, material);
                Hands[s] = Bone(tag + "hand", WEBodyPart.Hand, WEBodyPlan.HandAt(side), WEBodyPlan.HandSize, 0.55f, false, material);
                Thighs[s] = Bone(tag + "thigh", WEBodyPart.Thigh, WEBodyPlan.ThighAt(side), WEBodyPlan.ThighSize, 7.8f, true, material);
                Shins[s] = Bone(tag + "shin", WEBodyPart.Shin, WEBodyPlan.ShinAt(side), WEBodyPlan.ShinSize, 3.5f, true, material);
                Feet[s] = Bone(tag + "foot", WEBodyPart.Foot, WEBodyPlan.FootAt(side), WEBodyPlan.FootSize, 1.1f, false, material);

                Link(UpperArms[s], Chest, new Vector3(side * 0.22f, 1.45f, 0), -120, 70, 80, 80);
                // Zero swing and tilt lock Y and Z, which leaves an elbow hinge from -140 to 0.
                // The knee on the shin line uses 0..140, so it bends the opposite way.
                Link(Forearms[s], UpperArms[s], new Vector3(side * 0.25f, 1.12f, 0), -140, 0, 0, 0);
                Link(Hands[s], Forearms[s], new Vector3(side * 0.25f, 0.84f, 0), -50, 50, 0, 20);
                Link(Thighs[s], Pelvis, new Vector3(side * 0.10f, 0.92f, 0), -110, 30, 35, 45);
                Link(Shins[s], Thighs[s], new Vector3(side * 0.10f, 0.51f, 0), 0, 140, 0, 0);
                Link(Feet[s], Shins[s], new Vector3(side * 0.10f, 0.10f, 0), -45, 25, 0, 15);
            }
            // Runs again once every joint exists, because the linked test reads connectedBody.
            IgnoreNeighbours();
        }

        /// <summary>
        /// A round part gets a capsule with radius half of size.x and height size.y, so size.z is
        /// not used. Otherwise it gets a box of the full size.
        /// </summary>
        WEBone Bone(string label, WEBodyPart region, Vector3 at, Vector3 size, float mass, bool round, PhysicMaterial material)
        {
            var go = new GameObject(label) { layer = 8 };
            go.transform.SetParent(transform, false);
            go.transform.localPosition = at;
            Collider col;
            if (round)
            {
                var c = go.AddComponent<CapsuleCollider>();
                c.radius = size.x * 0.5f;
                c.height = size.y;
                col = c;
            }
            else
            {
                var b = go.AddComponent<BoxCollider>();
                b.size = size;
                col = b;
            }
            // Always use a real body material, not Unity's default.
            col.sharedMaterial = material ? material : Contact(region == WEBodyPart.Foot);
            // A small contact offset keeps contacts from being generated early between close body
            // parts.
            col.contactOffset = 0.003f;

            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            // Stays kinematic until Release.
            rb.isKinematic = true;
            rb.drag = 0.06f;
            rb.angularDrag = 0.08f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.solverIterations = SolverIterations;
            rb.solverVelocityIterations = SolverVelocityIterations;
            rb.maxAngularVelocity = 24f;
            rb.maxDepenetrationVelocity = 2f;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

            var bone = go.AddComponent<WEBone>();
            bone.Owner = this;
            bone.Body = rb;
            bone.Region = region;
            bone.Shape = col;
            // Index equals the bone's position in Parts, read before the add.
            bone.Index = Parts.Count;
            TotalMass += mass;
            Parts.Add(bone);
            return bone;
        }

        /// <summary>
        /// The low/high angles are negated and swapped into the joint's X limits; for example, the
        /// thigh's -110, 30 becomes lowAngularX -30 and highAngularX 110. A zero swing or tilt
        /// locks that axis, and Slerp drive is used only when both are non-zero.
        /// </summary>
        void Link(WEBone child, WEBone parent, Vector3 anchor,
                  float low, float high, float swing, float tilt)
        {
            var joint = child.gameObject.AddComponent<ConfigurableJoint>();
            child.Joint = joint;
            joint.connectedBody = parent.Body;
            // Auto-configuration is off so that connectedAnchor keeps the value set below.
            joint.autoConfigureConnectedAnchor = false;
            // anchor is a point in skeleton space; express it in each body's local space.
            Vector3 pw = transform.TransformPoint(anchor);
            // Both anchors name the same world point, so the joint starts already satisfied.
            joint.anchor = child.transform.InverseTransformPoint(pw);
            joint.connectedAnchor = parent.transform.InverseTransformPoint(pw);
            joint.axis = Vector3.right;          // the X limit is the forward/back limit
            joint.secondaryAxis = Vector3.up;

            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = ConfigurableJointMotion.Limited;
            joint.angularYMotion = swing != 0 ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
            joint.angularZMotion = tilt != 0 ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
            joint.lowAngularXLimit = new SoftJointLimit { limit = -high };
            joint.highAngularXLimit = new SoftJointLimit { limit = -low };
            joint.angularYLimit = new SoftJointLimit { limit = swing };
            joint.angularZLimit = new SoftJointLimit { limit = tilt };
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.018f;
            joint.projectionAngle = 12f;
            joint.enablePreprocessing = false;
            // Joined pairs also never collide, because IgnoreNeighbours treats them as linked.
            joint.enableCollision = false;
            joint.configuredInWorldSpace = false;
            joint.rotationDriveMode = (swing != 0 && tilt != 0) ? RotationDriveMode.Slerp : RotationDriveMode.XYAndZ;

            // Child rotation relative to the parent at build time. Kill uses it as the rest pose
            // and FollowLost uses it to place lost parts.
            child.RestRelative = Quaternion.Inverse(parent.Body.rotation) * child.Body.rotation;
        }

        // A severed part and everything below it keep their own bodies, locked to their parents with no drive;
        // LateUpdate snaps kinematic lost parts to their parent at the saved relative pose.
        [System.NonSerialized] public System.Collections.Generic.List<WEBone> LostOrder;

        /// <summary>
        /// Returns early for a null or unjointed part (the pelvis has no joint) or one already
        /// Lost. Example: severing a thigh (7.8) with its shin (3.5) and foot (1.1) takes 0.85 ×
        /// 12.4 = 10.54 off 75.8, leaving 65.26.
        /// </summary>
        public void Sever(WEBone part)
        {
            if (!part || !part.Joint || part.Lost) return;
            part.Severed = true;
            var below = new List<WEBone>();
            Below(part, below);
            foreach (var b in below) b.Detached = true;
            (LostOrder ?? (LostOrder = new List<WEBone>())).Add(part);
            LostOrder.AddRange(below);
            TotalMass = Mathf.Max(1f, TotalMass - Stow(part));
            foreach (var b in below) TotalMass = Mathf.Max(1f, TotalMass - Stow(b));
        }

        /// <summary>
        /// Locks every joint axis and zeroes the drives so the part rides rigidly, then turns off
        /// its collider and collisions. It keeps 15% of the mass (at least 0.05) and returns the
        /// other 85% for TotalMass.
        /// </summary>
        static float Stow(WEBone p)
        {
            var j = p.Joint;
            if (j) { j.xMotion=j.yMotion=j.zMotion=j.angularXMotion=j.angularYMotion=j.angularZMotion=ConfigurableJointMotion.Locked;
                j.slerpDrive=j.angularXDrive=j.angularYZDrive=new JointDrive();
                j.projectionMode=JointProjectionMode.PositionAndRotation; j.projectionDistance=0.005f; j.projectionAngle=2f; }
            if (p.Shape) p.Shape.enabled = false;
            float was = 0f;
            if (p.Body)
            {
                p.Body.detectCollisions = false; was = p.Body.mass * 0.85f;
                p.Body.mass = Mathf.Max(0.05f, p.Body.mass * 0.15f);
                p.Body.velocity = p.Body.angularVelocity = Vector3.zero;
            }
            return was;
        }

        /// <summary>
        /// Runs after animation each frame, so snapped parts follow the final parent pose.
        /// </summary>
        void LateUpdate() { if (LostOrder != null) FollowLost(); }
        /// <summary>
        /// Only kinematic lost parts are moved; dynamic ones stay on their locked joints. Because
        /// LostOrder lists parents first, a chain settles in one pass.
        /// </summary>
        public void FollowLost()
        {
            foreach (var p in LostOrder)
                if (p && p.Body && p.Joint && p.Body.isKinematic)
                {
                    var parent = p.Joint.connectedBody;
                    if (!parent) continue;
                    var t = p.transform; var pt = parent.transform;
                    // Rotation is set first so that the anchor offset below is measured with the
                    // new orientation.
                    t.rotation = pt.rotation * p.RestRelative;
                    // Shifts the part by the gap between the parent's connected anchor and the
                    // part's own anchor, so the two meet at one world point.
                    t.position += pt.TransformPoint(p.Joint.connectedAnchor) - t.TransformPoint(p.Joint.anchor);
                }
        }
        /// <summary>
        /// Depth-first walk over parts jointed to root's body. The Contains check skips parts
        /// already collected.
        /// </summary>
        void Below(WEBone root, List<WEBone> into)
        {
            foreach (var p in Parts) if (p && p.Joint && p.Joint.connectedBody == root.Body && !into.Contains(p)) { into.Add(p); Below(p, into); }
        }
    }
}
