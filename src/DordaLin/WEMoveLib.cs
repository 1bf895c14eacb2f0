using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// Clip library of the animation mode of WESoldierBody. Each clip is a humanoid animation
    /// from Resources (DordaLin/Anims/&lt;name&gt;, read through WEAnimPose), baked once into the
    /// fifteen body parts of the soldier: a rotation per part in the heading frame (identity is
    /// the rest pose of WESkeleton, limbs hanging down), the hip centre above the ground and the
    /// height of each ankle. Gaits come in eight directions, 45° apart clockwise from straight
    /// ahead. Without the idle and the forward walk the library stays empty and Load says so,
    /// and the bodies stay on their physical walk.
    /// </summary>
    public static class WEMoveLib
    {
        /// <summary>Frames baked per clip; sampling interpolates between them.</summary>
        public const int Frames = 32;
        /// <summary>Hip to ankle of WESkeleton, the scale every clip is brought to.</summary>
        const float LegLength = 0.82f;

        static readonly string[] Directions = { "f", "fr", "r", "br", "b", "bl", "l", "fl" };

        static bool tried, loaded;

        public static Clip Idle, IdleAim, IdleCrouch, IdleCrouchAim, JumpLoop;
        public static Clip[] Walk, Run, Sprint, Crouch;

        /// <summary>Bakes the library on the first call; true when its clips can be used.</summary>
        public static bool Load()
        {
            if (tried) return loaded;
            tried = true;
            // The two clips everything else falls back on are tried first, so a build without
            // the animations gives up after two look-ups.
            Idle = Bake("idle");
            Clip forward = Idle != null ? Bake("walk_f") : null;
            if (Idle == null || forward == null)
            {
                Idle = null;
                Debug.Log("[WE] animations de marche absentes : corps physiques");
                return loaded = false;
            }
            IdleAim = Bake("idle_aim");
            IdleCrouch = Bake("idle_crouch");
            IdleCrouchAim = Bake("idle_crouch_aim");
            JumpLoop = Bake("jump_loop");
            Walk = Gait("walk", forward);
            Run = Gait("run", null);
            Sprint = Gait("sprint", null);
            Crouch = Gait("crouch", null);
            return loaded = true;
        }

        /// <summary>The eight directions of one gait, or null when its forward clip is missing.</summary>
        static Clip[] Gait(string name, Clip forward)
        {
            Clip first = forward ?? Bake(name + "_" + Directions[0]);
            if (first == null) return null;
            var clips = new Clip[8];
            clips[0] = first;
            for (int i = 1; i < 8; i++) clips[i] = Bake(name + "_" + Directions[i]);
            return clips;
        }

        // Source bones, in the order the parts are built from.
        static readonly HumanBodyBones[] bones =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.UpperChest, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
        };
        const int Hips = 0, Spine = 1, Top = 2, Head = 3, UpperArm = 4, LowerArm = 6, Hand = 8, UpperLeg = 10, LowerLeg = 12, Foot = 14;

        static Clip Bake(string name)
        {
            float length = WEAnimPose.Length(name);
            if (length <= 0f) return null;
            var pos = new Vector3[bones.Length];
            var clip = new Clip(name, length);
            // The source stands at its spawn point, turned to world forward.
            Vector3 origin = new Vector3(0f, -600f, 0f);
            float scale = 1f;
            float lowest = float.MaxValue;
            int landing = 0;
            Vector3 lastL = Vector3.zero, lastR = Vector3.zero;
            float slide = 0f;
            for (int f = 0; f <= Frames; f++)
            {
                if (!WEAnimPose.Sample(name, length * f / Frames, bones, pos)) return null;
                if (f == 0)
                {
                    float leg = Vector3.Distance(pos[UpperLeg], pos[LowerLeg]) + Vector3.Distance(pos[LowerLeg], pos[Foot]);
                    scale = leg > 0.1f ? LegLength / leg : 1f;
                }
                if (f > 0)
                {
                    // The foot bearing the weight is the lower one; on an in-place gait it slides
                    // back at the walking speed.
                    bool left = pos[Foot].y < pos[Foot + 1].y;
                    slide += left ? Flat(pos[Foot] - lastL).magnitude : Flat(pos[Foot + 1] - lastR).magnitude;
                }
                lastL = pos[Foot];
                lastR = pos[Foot + 1];
                // The last sample only closes the loop for the foot speed.
                if (f == Frames) break;
                clip.Root[f] = (pos[Hips] - origin) * scale;
                clip.AnkleL[f] = (pos[Foot].y - origin.y) * scale;
                clip.AnkleR[f] = (pos[Foot + 1].y - origin.y) * scale;
                if (clip.AnkleL[f] < lowest) { lowest = clip.AnkleL[f]; landing = f; }

                Vector3 hipsRight = pos[UpperLeg + 1] - pos[UpperLeg];
                Vector3 chestRight = pos[UpperArm + 1] - pos[UpperArm];
                Quaternion[] q = clip.Parts[f];
                q[0] = Frame(pos[Spine] - pos[Hips], hipsRight);
                q[1] = Frame(pos[Top] - pos[Spine], chestRight);
                q[2] = Frame(pos[Head] - pos[Top], chestRight);
                for (int s = 0; s < 2; s++)
                {
                    q[3 + s] = Limb(pos[LowerArm + s] - pos[UpperArm + s]);
                    q[5 + s] = Limb(pos[Hand + s] - pos[LowerArm + s]);
                    // No finger is read, so the hand carries on the line of the forearm.
                    q[7 + s] = q[5 + s];
                    q[9 + s] = Limb(pos[LowerLeg + s] - pos[UpperLeg + s]);
                    q[11 + s] = Limb(pos[Foot + s] - pos[LowerLeg + s]);
                    // The foot keeps the hips' heading, flat on the ground.
                    Vector3 ahead = Flat(q[0] * Vector3.forward);
                    q[13 + s] = ahead.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(ahead) : Quaternion.identity;
                }
            }
            clip.Speed = slide * scale / length;
            // Every gait is lined up on the landing of its left foot.
            clip.Offset = (float)landing / Frames;
            return clip;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>A trunk part whose up and right are given.</summary>
        static Quaternion Frame(Vector3 up, Vector3 right)
        {
            Vector3 forward = Vector3.Cross(right, up);
            if (up.sqrMagnitude < 1e-8f || forward.sqrMagnitude < 1e-8f) return Quaternion.identity;
            return Quaternion.LookRotation(forward, up);
        }

        /// <summary>A limb part hanging along the given direction.</summary>
        static Quaternion Limb(Vector3 along)
        {
            return along.sqrMagnitude < 1e-8f ? Quaternion.identity : Quaternion.FromToRotation(Vector3.down, along);
        }

        public sealed class Clip
        {
            public readonly string Name;
            /// <summary>Length of the source animation, s.</summary>
            public readonly float Length;
            /// <summary>Ground speed the gait was made for, m/s (about zero for an idle).</summary>
            public float Speed;
            /// <summary>Phase of the left foot's landing, 0..1.</summary>
            public float Offset;

            internal readonly Vector3[] Root = new Vector3[Frames];
            internal readonly float[] AnkleL = new float[Frames], AnkleR = new float[Frames];
            internal readonly Quaternion[][] Parts = new Quaternion[Frames][];

            internal Clip(string name, float length)
            {
                Name = name;
                Length = Mathf.Max(0.1f, length);
                for (int f = 0; f < Frames; f++) Parts[f] = new Quaternion[15];
            }

            /// <summary>Splits a phase (wrapped to 0..1) into two frames and a blend.</summary>
            static void At(float t, out int a, out int b, out float k)
            {
                float x = Mathf.Repeat(t, 1f) * Frames;
                a = Mathf.Min(Frames - 1, Mathf.FloorToInt(x));
                b = (a + 1) % Frames;
                k = x - a;
            }

            /// <summary>Hip centre in the heading frame and ankle heights, at phase t.</summary>
            public void Sample(float t, out Vector3 rootOffset, out float leftAnkle, out float rightAnkle)
            {
                At(t, out int a, out int b, out float k);
                rootOffset = Vector3.Lerp(Root[a], Root[b], k);
                leftAnkle = Mathf.Lerp(AnkleL[a], AnkleL[b], k);
                rightAnkle = Mathf.Lerp(AnkleR[a], AnkleR[b], k);
            }

            /// <summary>Rotation of body part <paramref name="bone"/> (0..14, pelvis to feet) at phase t.</summary>
            public void Sample(float t, int bone, out Quaternion q)
            {
                At(t, out int a, out int b, out float k);
                q = Quaternion.Slerp(Parts[a][bone], Parts[b][bone], k);
            }
        }
    }
}
