// Stand-in for UnityEngine's animation types (Unity engine): Animator, AnimationClip, Avatar and the
// humanoid pose (HumanBodyBones, HumanPose, HumanPoseHandler) as state. Clips and avatars come from
// assets, so a clip here holds no curves and an avatar maps bones only when an asset gave it a map.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes,
        LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }

    public class AnimationClip : Object
    {
        // Seconds; a clip made here holds no curves, so it is empty.
        internal float clipLength;
        public float length => clipLength;
    }

    // A humanoid avatar maps body bones to the names of the rig's transforms.
    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
        internal Avatar() { }
        public bool isHuman => humanBones.Count > 0;

        internal Transform Find(Transform root, HumanBodyBones bone)
        {
            if (root == null || !humanBones.TryGetValue(bone, out var n)) return null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }
    }

    public class Animator : Behaviour
    {
        // The state last asked for by Play, per layer (-1: the first layer that has it, layer 0 here).
        internal string stateName;
        internal int stateLayer;
        internal float stateTime;

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            this.stateName = stateName;
            stateLayer = layer < 0 ? 0 : layer;
            if (!float.IsNegativeInfinity(normalizedTime)) stateTime = normalizedTime;
        }

        // The transform mapped to a body bone by a humanoid avatar; null otherwise.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            if (avatar == null || !avatar.isHuman) return null;
            return avatar.Find(transform, humanBoneId);
        }
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    // Reads and writes a humanoid rig's pose. The pose is kept per rig root: what SetHumanPose put on
    // a rig is what GetHumanPose reads from it (a rig never posed reads the neutral pose).
    public class HumanPoseHandler : IDisposable
    {
        internal const int MuscleCount = 95;
        sealed class Rig { public Vector3 body; public Quaternion rot = Quaternion.identity; public float[] muscles = new float[MuscleCount]; }
        static readonly ConditionalWeakTable<Transform, Rig> rigs = new ConditionalWeakTable<Transform, Rig>();

        readonly Transform root;
        bool disposed;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (ReferenceEquals(avatar, null) || avatar == null) throw new ArgumentNullException(nameof(avatar));
            if (ReferenceEquals(root, null) || root == null) throw new ArgumentNullException(nameof(root));
            if (!avatar.isHuman) throw new ArgumentException("HumanPoseHandler avatar is invalid");
            this.root = root;
        }

        Rig Check()
        {
            if (disposed) throw new ObjectDisposedException(nameof(HumanPoseHandler));
            if (root == null) throw new NullReferenceException("HumanPoseHandler root is destroyed");
            return rigs.GetValue(root, _ => new Rig());
        }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            var r = Check();
            humanPose.bodyPosition = r.body;
            humanPose.bodyRotation = r.rot;
            if (humanPose.muscles == null || humanPose.muscles.Length != MuscleCount) humanPose.muscles = new float[MuscleCount];
            Array.Copy(r.muscles, humanPose.muscles, MuscleCount);
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            var r = Check();
            if (humanPose.muscles == null || humanPose.muscles.Length != MuscleCount) throw new ArgumentException("Bad array size for HumanPose.muscles. Size must equal HumanTrait.MuscleCount");
            r.body = humanPose.bodyPosition;
            r.rot = humanPose.bodyRotation;
            Array.Copy(humanPose.muscles, r.muscles, MuscleCount);
        }

        public void Dispose() { disposed = true; }
    }
}
