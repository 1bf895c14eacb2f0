// Stand-in for UnityEngine.Joint and ConfigurableJoint with their drives and limits (Unity engine).
// JointSolver, in each physics step before the bodies move: a few times over, locked and limited
// linear axes, the angular drives' springs (toward targetRotation) and the angular limits pull the
// two bodies together, shared by their masses and inertias, as position corrections that also
// change their velocities; then the drives' dampers slow them, and projection snaps the joint's
// own body back past projectionDistance / projectionAngle.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum JointProjectionMode { None, PositionAndRotation }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class Joint : Component
    {
        internal Vector3 connected;
        // The rest pose, taken at the first step that sees the joint (as Unity takes it when the
        // joint is made or configured): the relative rotation, or the world one in world space.
        internal bool framed;
        internal Quaternion rest;
        internal Vector3 pushed;        // the drive's springs this step, about the joint's axes
        internal Rigidbody own;
        internal Quaternion frame;      // the joint's axes, this step
        Rigidbody connectedRb;

        internal Joint() { JointSolver.joints.Add(this); }

        public Rigidbody connectedBody { get => connectedRb; set { connectedRb = value; framed = false; } }
        public Vector3 anchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        // With autoConfigureConnectedAnchor, the anchor's place in the connected body's space
        // (or in the world when there is none).
        public Vector3 connectedAnchor
        {
            get
            {
                if (!autoConfigureConnectedAnchor || framed) return connected;
                var p = transform.TransformPoint(anchor);
                return connectedBody != null ? connectedBody.transform.InverseTransformPoint(p) : p;
            }
            set => connected = value;
        }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public bool configuredInWorldSpace { get => worldSpace; set { worldSpace = value; framed = false; } }
        bool worldSpace;
    }

    internal static class JointSolver
    {
        internal static readonly List<Joint> joints = new List<Joint>();
        const int Iterations = 4;

        // A body of the joint, with its inverse mass and inertia and its centre of mass in its own
        // space, as they are at the start of the step.
        struct Side { public Rigidbody rb; public float im, ii; public Vector3 com; }
        static Side SideOf(Rigidbody rb) => rb == null ? default : new Side
        {
            rb = rb,
            im = rb.isKinematic ? 0f : 1f / rb.mass,
            ii = rb.isKinematic ? 0f : 1f / rb.Inertia(),
            com = rb.transform.InverseTransformPoint(rb.worldCenterOfMass)
        };
        static Vector3 Com(Side s) => s.rb.transform.TransformPoint(s.com);

        // The joints that act this step: both bodies alive and active, one of them moving.
        static readonly List<(ConfigurableJoint j, Side a, Side b)> live = new List<(ConfigurableJoint, Side, Side)>();
        static void Gather()
        {
            live.Clear();
            joints.RemoveAll(j => j.destroyed);
            foreach (var joint in joints)
            {
                if (!(joint is ConfigurableJoint j) || j.go == null || !j.go.activeInHierarchy) continue;
                if (j.own == null || j.own.destroyed) j.own = j.GetComponent<Rigidbody>();
                if (j.own == null) continue;
                var a = SideOf(j.own);
                var cb = j.connectedBody;
                if (cb != null && (cb.destroyed || !cb.go.activeInHierarchy)) continue;
                var b = SideOf(cb);
                j.frame = Frame(j);
                if (!j.framed)
                {
                    j.connected = j.connectedAnchor;
                    j.rest = cb == null || j.configuredInWorldSpace ? a.rb.rotation : Quaternion.Inverse(cb.rotation) * a.rb.rotation;
                    j.framed = true;
                }
                if (a.im + b.im > 0f) live.Add((j, a, b));
            }
        }

        // The joint's axes (x = axis, y = secondaryAxis) as a rotation of its body's space, or of
        // the world's.
        static Quaternion Frame(ConfigurableJoint j)
        {
            var x = j.axis.normalized;
            var z = Vector3.Cross(x, j.secondaryAxis).normalized;
            return Quaternion.LookRotation(z, Vector3.Cross(z, x));
        }

        // The body's rotation for a turn d away from the rest pose, in the joint's frame.
        static Quaternion Pose(ConfigurableJoint j, Side b, Quaternion d)
        {
            var f = j.frame;
            d = f * d * Quaternion.Inverse(f);
            if (b.rb == null || j.configuredInWorldSpace) return d * j.rest;
            return b.rb.rotation * j.rest * d;
        }
        // The turn from the rest pose of the body's rotation now, in the joint's frame.
        static Quaternion Turn(ConfigurableJoint j, Side a, Side b)
        {
            var f = j.frame;
            Quaternion d = b.rb == null || j.configuredInWorldSpace ? a.rb.rotation * Quaternion.Inverse(j.rest)
                : Quaternion.Inverse(j.rest) * Quaternion.Inverse(b.rb.rotation) * a.rb.rotation;
            return Quaternion.Inverse(f) * d * f;
        }
        // The joint's axes in the world.
        static Quaternion WorldFrame(ConfigurableJoint j, Side a, Side b) =>
            (b.rb == null || j.configuredInWorldSpace ? Quaternion.identity : a.rb.rotation) * j.frame;

        // A rotation as a vector along its axis, as long as its angle in radians, and back.
        static Vector3 Log(Quaternion q)
        {
            if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            var v = new Vector3(q.x, q.y, q.z);
            float s = v.magnitude;
            return s < 1e-9f ? v * 2f : v * (2f * Mathf.Atan2(s, q.w) / s);
        }
        static Quaternion Exp(Vector3 r)
        {
            float a = r.magnitude;
            return a < 1e-9f ? Quaternion.identity : Quaternion.AngleAxis(a * Mathf.Rad2Deg, r / a);
        }

        // Before the bodies move: a few times over, the linear axes, the drives' springs and the
        // angular limits pull the two bodies together, each by its share, as moves that also
        // change their velocities; then the drives' dampers slow them, and projection snaps the
        // joint's own body back past projectionDistance / projectionAngle.
        internal static void Hold(float dt)
        {
            Gather();
            foreach (var (j, _, _) in live) j.pushed = Vector3.zero;
            for (int it = 0; it < Iterations; it++)
                foreach (var (j, a, b) in live)
                {
                    var err = Linear(j, a, b, out var pa, out var pb, out var past);
                    var s = j.linearLimitSpring.spring;
                    if (err.sqrMagnitude > 1e-10f) Pull(a, b, pa, pb, err, dt, 0f);
                    if (past.sqrMagnitude > 1e-10f) Pull(a, b, pa, pb, past, dt, s > 0f ? 1f / (s * dt * dt) : 0f);
                    Spring(j, a, b, dt);
                    var turn = Angular(j, a, b);
                    if (turn.sqrMagnitude > 1e-10f) Twist(a, b, turn, dt);
                }
            foreach (var (j, a, b) in live) Damp(j, a, b, dt);
            foreach (var (j, a, b) in live)
            {
                if (j.projectionMode != JointProjectionMode.PositionAndRotation || a.im <= 0f) continue;
                var turn = Angular(j, a, b);
                float over = turn.magnitude * Mathf.Rad2Deg - j.projectionAngle;
                if (over > 0f) Move(a.rb, Vector3.zero, turn * (over * Mathf.Deg2Rad / turn.magnitude), Com(a));
                var err = Linear(j, a, b, out _, out _, out _);
                float far = err.magnitude - j.projectionDistance;
                if (far > 0f) Move(a.rb, -err * (far / err.magnitude), Vector3.zero, Vector3.zero);
            }
            Placed();
        }

        static void Placed()
        {
            foreach (var rb in moved) foreach (var c in rb.cols) PhysicsWorld.Refresh(c);
            moved.Clear();
        }

        // Moves the anchors together by err (a's anchor pa onto b's pb), each body by its share.
        static void Pull(Side a, Side b, Vector3 pa, Vector3 pb, Vector3 err, float dt, float compliance)
        {
            float c = err.magnitude;
            var n = err / c;
            var ra = pa - Com(a);
            var rb = b.rb != null ? pb - Com(b) : Vector3.zero;
            float w = a.im + Vector3.Cross(ra, n).sqrMagnitude * a.ii + b.im + Vector3.Cross(rb, n).sqrMagnitude * b.ii;
            if (w <= 0f) return;
            var p = n * (c / (w + compliance));
            Shift(a, -p * a.im, -Vector3.Cross(ra, p) * a.ii, dt);
            if (b.rb != null) Shift(b, p * b.im, Vector3.Cross(rb, p) * b.ii, dt);
        }
        // Turns a by turn and b the other way, each by its share.
        static void Twist(Side a, Side b, Vector3 turn, float dt)
        {
            float ii = a.ii + b.ii;
            if (ii <= 0f) return;
            Shift(a, Vector3.zero, turn * (a.ii / ii), dt);
            if (b.rb != null) Shift(b, Vector3.zero, -turn * (b.ii / ii), dt);
        }
        // A correction moves the body and changes its velocities to match, so it does not come back.
        static void Shift(Side s, Vector3 move, Vector3 turn, float dt)
        {
            if (s.im <= 0f && s.ii <= 0f) return;
            Move(s.rb, move, turn, Com(s));
            s.rb.v += move / dt; s.rb.w += turn / dt;
            s.rb.WakeUp();
        }

        // The springs turn the body toward targetRotation (Unity's: the inverse of the wanted turn
        // from the rest pose) as a soft constraint, their torque held to maximumForce.
        static void Spring(ConfigurableJoint j, Side a, Side b, float dt)
        {
            float ii = a.ii + b.ii;
            if (ii <= 0f) return;
            var wf = WorldFrame(j, a, b);
            var err = Quaternion.Inverse(wf) * Log(Pose(j, b, Quaternion.Inverse(j.targetRotation)) * Quaternion.Inverse(a.rb.rotation));
            var step = Vector3.zero;
            for (int k = 0; k < 3; k++)
            {
                var d = DriveOf(j, k);
                if (d.positionSpring <= 0f) continue;
                float soft = 1f / (d.positionSpring * dt * dt), max = d.maximumForce * dt * dt;
                float was = j.pushed[k];
                float now = Mathf.Clamp(was + (err[k] - soft * was) / (ii + soft), -max, max);
                step[k] = now - was;
                j.pushed[k] = now;
            }
            if (step.sqrMagnitude < 1e-14f) return;
            Twist(a, b, wf * step * ii, dt);
        }
        // The dampers slow the two bodies' turn against each other.
        static void Damp(ConfigurableJoint j, Side a, Side b, float dt)
        {
            float ii = a.ii + b.ii;
            if (ii <= 0f) return;
            var wf = WorldFrame(j, a, b);
            var rel = Quaternion.Inverse(wf) * (a.rb.w - (b.rb != null ? b.rb.w : Vector3.zero));
            var dw = Vector3.zero;
            for (int k = 0; k < 3; k++)
            {
                float c = DriveOf(j, k).positionDamper * dt * ii;
                dw[k] = -rel[k] * c / (1f + c);
            }
            if (dw.sqrMagnitude < 1e-12f) return;
            dw = wf * dw;
            a.rb.w += dw * (a.ii / ii);
            if (b.rb != null) b.rb.w -= dw * (b.ii / ii);
        }

        // The drives along the joint's x axis and its other two: one slerpDrive, or angularXDrive
        // and angularYZDrive.
        static JointDrive DriveOf(ConfigurableJoint j, int k) =>
            j.rotationDriveMode == RotationDriveMode.Slerp ? j.slerpDrive : k == 0 ? j.angularXDrive : j.angularYZDrive;

        // How far the joint's anchor is off along its locked axes, and past the limit of its
        // limited ones (out), from where the connected anchor is.
        static Vector3 Linear(ConfigurableJoint j, Side a, Side b, out Vector3 pa, out Vector3 pb, out Vector3 past)
        {
            pa = a.rb.transform.TransformPoint(j.anchor);
            pb = b.rb != null ? b.rb.transform.TransformPoint(j.connected) : j.connected;
            var e = pa - pb;
            var wf = WorldFrame(j, a, b);
            Vector3 locked = Vector3.zero, limited = Vector3.zero;
            for (int k = 0; k < 3; k++)
            {
                var m = k == 0 ? j.xMotion : k == 1 ? j.yMotion : j.zMotion;
                if (m == ConfigurableJointMotion.Free) continue;
                var ax = wf * (k == 0 ? Vector3.right : k == 1 ? Vector3.up : Vector3.forward);
                var part = ax * Vector3.Dot(e, ax);
                if (m == ConfigurableJointMotion.Locked) locked += part;
                else limited += part;
            }
            float l = limited.magnitude, lim = j.linearLimit.limit;
            past = l > lim ? limited * (1f - lim / l) : Vector3.zero;
            return locked;
        }

        // The turn that brings the body back within its angular limits (Unity measures the X
        // turn the other way round, so lowAngularXLimit..highAngularXLimit bound its negative),
        // as a world rotation vector.
        static Vector3 Angular(ConfigurableJoint j, Side a, Side b)
        {
            if (j.angularXMotion == ConfigurableJointMotion.Free && j.angularYMotion == ConfigurableJointMotion.Free
                && j.angularZMotion == ConfigurableJointMotion.Free) return Vector3.zero;
            var d = Turn(j, a, b);
            var twist = new Quaternion(d.x, 0f, 0f, d.w);
            float n = Mathf.Sqrt(twist.x * twist.x + twist.w * twist.w);
            twist = n < 1e-9f ? Quaternion.identity : new Quaternion(twist.x / n, 0f, 0f, twist.w / n);
            var swing = Log(d * Quaternion.Inverse(twist));
            float tx = -Log(twist).x * Mathf.Rad2Deg;
            float cx = j.angularXMotion == ConfigurableJointMotion.Locked ? 0f
                : j.angularXMotion == ConfigurableJointMotion.Limited ? Mathf.Clamp(tx, j.lowAngularXLimit.limit, j.highAngularXLimit.limit) : tx;
            float ly = Limit(j.angularYMotion, j.angularYLimit.limit), lz = Limit(j.angularZMotion, j.angularZLimit.limit);
            float sy = swing.y * Mathf.Rad2Deg, sz = swing.z * Mathf.Rad2Deg;
            sy = ly <= 0f ? 0f : sy; sz = lz <= 0f ? 0f : sz;
            float r = (ly > 0f && ly < 1e9f ? sy * sy / (ly * ly) : 0f) + (lz > 0f && lz < 1e9f ? sz * sz / (lz * lz) : 0f);
            if (r > 1f) { sy /= Mathf.Sqrt(r); sz /= Mathf.Sqrt(r); }
            if (cx == tx && sy == swing.y * Mathf.Rad2Deg && sz == swing.z * Mathf.Rad2Deg) return Vector3.zero;
            var clamped = Exp(new Vector3(0f, sy, sz) * Mathf.Deg2Rad) * Quaternion.AngleAxis(-cx, Vector3.right);
            return Log(Pose(j, b, clamped) * Quaternion.Inverse(a.rb.rotation));
        }
        static float Limit(ConfigurableJointMotion m, float limit) =>
            m == ConfigurableJointMotion.Locked ? 0f : m == ConfigurableJointMotion.Limited ? Mathf.Max(1e-3f, Mathf.Abs(limit)) : 1e10f;

        static void Move(Rigidbody rb, Vector3 move, Vector3 turn, Vector3 cm)
        {
            var t = rb.transform;
            if (turn.sqrMagnitude > 1e-14f)
            {
                var q = Exp(turn);
                var pos = t.position;
                t.rotation = q * t.rotation;
                t.position = cm + q * (pos - cm);
            }
            t.position += move;
            moved.Add(rb);
        }
        static readonly HashSet<Rigidbody> moved = new HashSet<Rigidbody>();
    }
}
