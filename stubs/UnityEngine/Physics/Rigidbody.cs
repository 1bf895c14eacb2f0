// Stand-in for UnityEngine.Rigidbody, Collision and ContactPoint, and the physics step (Unity engine).
// PhysicsRunner.Step, once per fixed step: joints hold their bodies together and turn them with
// their drives (Joints.cs); gravity, forces and drag move each awake non-kinematic body, which
// stops at the first collider in its way; wheels push their bodies; contacts send
// OnCollisionEnter/Stay.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Rigidbody holds velocities, pending forces and queued moves that PhysicsRunner.Step uses and
    /// clears each fixed step. Gather rebuilds every body's collider and wheel lists first, so cols
    /// holds what the last step found. Contacts collected while bodies move become Collision
    /// messages only after every body has stepped.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component, IEngineBehaviour
    {
        internal Vector3 v, w;
        float m = 1f;
        Vector3? com;
        internal Vector3 accV, accW, dV, dW;       // forces to apply at the next step
        internal bool moveP, moveR;
        internal Vector3 movePos;
        internal Quaternion moveRot;
        internal bool sleeping;
        internal float stillFor;
        internal readonly List<Collider> cols = new List<Collider>();
        internal readonly List<WheelCollider> wheels = new List<WheelCollider>();
        internal int slot = -1;

        internal Rigidbody() { PhysicsRunner.Add(this); }

        public Vector3 velocity { get => v; set { v = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 angularVelocity { get => w; set { w = value; if (value != Vector3.zero) WakeUp(); } }
        public float mass { get => m; set => m = Mathf.Max(1e-7f, value); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get => kinematic; set { if (kinematic && !value) WakeUp(); kinematic = value; } }
        bool kinematic;
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// interpolation, collisionDetectionMode and the two solver iteration counts are only
        /// stored, and the step never reads them. Unity uses them to smooth rendered poses, choose
        /// continuous detection and set the solver's passes.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        /// <summary>
        /// This is an internal field here, unlike Unity, where sleepThreshold is a public Rigidbody
        /// property. The step compares it with half of the squared speed plus the squared spin
        /// times a size factor.
        /// </summary>
        internal float sleepThreshold = 0.005f;

        // Local centre of mass: set by the game, or the middle of the body's colliders.
        public Vector3 centerOfMass
        {
            get => com ?? transform.InverseTransformPoint(ShapeCentre());
            set { com = value; }
        }
        public Vector3 worldCenterOfMass => com.HasValue ? transform.TransformPoint(com.Value) : ShapeCentre();
        // The middle of the body's colliders, weighted by their volumes (those found at the last
        // step, or looked up when there are none yet).
        Vector3 ShapeCentre()
        {
            IEnumerable<Collider> list = cols;
            if (cols.Count == 0)
            {
                PhysicsWorld.EnsureSynced();
                list = go.GetComponentsInChildren<Collider>();
            }
            Vector3 sum = Vector3.zero; float vol = 0f;
            foreach (var c in list)
            {
                if (c.destroyed || c.attachedRigidbody != this || c.isTrigger || !c.enabled) continue;
                if (c.shape.kind == ShapeKind.None) continue;
                var b = c.shape.WorldBounds();
                float k = Mathf.Max(1e-9f, b.size.x * b.size.y * b.size.z);
                sum += b.center * k; vol += k;
            }
            return vol > 0f ? sum / vol : transform.position;
        }

        // The body's pose is its transform's.
        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; PhysicsRunner.Moved(this); }
        }
        public Quaternion rotation
        {
            get => transform.rotation;
            set { transform.rotation = value; PhysicsRunner.Moved(this); }
        }

        // Kinematic bodies (and others, as a teleport) reach these at the next step.
        public void MovePosition(Vector3 position) { moveP = true; movePos = position; }
        public void MoveRotation(Quaternion rot) { moveR = true; moveRot = rot; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic || !IsFinite(force)) return;
            switch (mode)
            {
                case ForceMode.Force: accV += force / m; break;
                case ForceMode.Acceleration: accV += force; break;
                case ForceMode.Impulse: dV += force / m; break;
                case ForceMode.VelocityChange: dV += force; break;
            }
            WakeUp();
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic || !IsFinite(torque)) return;
            // One scalar inertia, taken from the colliders' overall bounds, serves every axis
            // here. Unity divides torque per axis by the body's inertia tensor in its principal
            // frame.
            float inertia = Inertia();
            switch (mode)
            {
                case ForceMode.Force: accW += torque / inertia; break;
                case ForceMode.Acceleration: accW += torque; break;
                case ForceMode.Impulse: dW += torque / inertia; break;
                case ForceMode.VelocityChange: dW += torque; break;
            }
            WakeUp();
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        // Pushes away from the explosion, weaker with distance, none beyond the radius; the
        // upwards modifier moves the explosion down, so the push lifts.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var c = worldCenterOfMass;
            float dist = Vector3.Distance(c, explosionPosition);
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float k = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            var from = explosionPosition - Vector3.up * upwardsModifier;
            var dir = c - from;
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
            AddForce(dir * (explosionForce * k), mode);
        }
        internal Vector3 GetPointVelocity(Vector3 worldPoint) => v + Vector3.Cross(w, worldPoint - worldCenterOfMass);

        public void WakeUp() { sleeping = false; stillFor = 0f; }
        public void Sleep() { sleeping = true; v = w = Vector3.zero; }
        public bool IsSleeping() => sleeping;

        static bool IsFinite(Vector3 x) => !(float.IsNaN(x.x) || float.IsNaN(x.y) || float.IsNaN(x.z) || float.IsInfinity(x.x) || float.IsInfinity(x.y) || float.IsInfinity(x.z));

        // A scalar inertia from the size of the body's colliders (a solid box, averaged over its axes).
        internal float Inertia()
        {
            var s = PhysicsRunner.SizeOf(this);
            return Mathf.Max(1e-7f, m * (s.x * s.x + s.y * s.y + s.z * s.z) / 18f);
        }

        internal override void CopyState(Component source, Func<object, object> remap)
        {
            int keep = slot;
            base.CopyState(source, remap);
            slot = keep;
            cols.Clear(); wheels.Clear();
            v = w = Vector3.zero;
            sleeping = false; stillFor = 0f;
            moveP = moveR = false;
            accV = accW = dV = dW = Vector3.zero;
        }

        void IEngineBehaviour.OnEngineEnable() { }
        void IEngineBehaviour.OnEngineDisable() { }
        void IEngineBehaviour.OnEngineDestroy() => PhysicsRunner.Remove(this);
    }

    public struct ContactPoint
    {
        /// <summary>
        /// Only point and normal are kept, unlike Unity's ContactPoint, which also gives
        /// thisCollider, otherCollider and separation.
        /// </summary>
        internal Vector3 m_Point, m_Normal;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    // What one side of a contact is told: the other collider and body, and the contact points.
    public class Collision
    {
        /// <summary>
        /// Unlike Unity's Collision, there is no gameObject, transform or contacts array. Contacts
        /// are reached only through contactCount and GetContact, and each Collision built here
        /// carries a single point.
        /// </summary>
        internal Collider other;
        internal Vector3 relVel, imp;
        internal ContactPoint[] points;

        public Collider collider => other;
        public Rigidbody rigidbody => other != null ? other.attachedRigidbody : null;
        public Vector3 relativeVelocity => relVel;
        public Vector3 impulse => imp;
        public int contactCount => points.Length;
        public ContactPoint GetContact(int index) => points[index];
    }

    // The simulation step, called by the engine once per fixed step.
    internal static class PhysicsRunner
    {
        static Rigidbody[] bodies = new Rigidbody[64];
        static int count;
        internal const float Skin = 0.01f;
        static readonly List<Collider> near = new List<Collider>();
        static readonly List<Vector3> probes = new List<Vector3>();
        static readonly List<float> probeR = new List<float>();
        static readonly List<Collider> probeOwner = new List<Collider>();

        internal static void Add(Rigidbody rb)
        {
            if (count == bodies.Length) Array.Resize(ref bodies, count * 2);
            rb.slot = count;
            bodies[count++] = rb;
            PhysicsWorld.rbEpoch++;
        }
        internal static void Remove(Rigidbody rb)
        {
            int i = rb.slot;
            if (i < 0 || i >= count || bodies[i] != (object)rb) return;
            bodies[i] = bodies[--count];
            bodies[i].slot = i;
            bodies[count] = null;
            rb.slot = -1;
            PhysicsWorld.rbEpoch++;
        }
        // A collider went away or was switched off: sleeping bodies look again.
        static bool wakeAll;
        internal static void WakeAll() => wakeAll = true;

        // Setting rb.position or rb.rotation places its colliders at once.
        internal static void Moved(Rigidbody rb)
        {
            rb.WakeUp();
            foreach (var c in rb.go.GetComponentsInChildren<Collider>(true)) PhysicsWorld.Refresh(c);
        }

        internal static Vector3 SizeOf(Rigidbody rb)
        {
            bool any = false; Bounds b = default;
            var list = rb.cols.Count > 0 ? rb.cols : null;
            if (list == null) return new Vector3(0.5f, 0.5f, 0.5f);
            foreach (var c in list)
            {
                if (c.shape.kind == ShapeKind.None) continue;
                var cb = c.shape.WorldBounds();
                if (!any) { b = cb; any = true; } else b.Encapsulate(cb);
            }
            return any ? b.size : new Vector3(0.5f, 0.5f, 0.5f);
        }

        // ---------- contacts of this step ----------
        sealed class Contact
        {
            public Collider a, b;           // a belongs to the moving body
            public Vector3 point, normal;    // normal points from b to a
            public Vector3 relVel, impulse;
        }
        static readonly List<Contact> contacts = new List<Contact>();
        // Pairs in contact, with the step they were last seen touching: a pair seen again within
        // two steps is still the same contact (resting contacts can skip a step).
        static readonly Dictionary<(int, int), int> touching = new Dictionary<(int, int), int>();
        static readonly HashSet<(int, int)> seenNow = new HashSet<(int, int)>();
        static int stepIndex;

        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            PhysicsWorld.SyncAll();
            Gather();
            stepIndex++;
            if (wakeAll) { wakeAll = false; for (int i = 0; i < count; i++) if (bodies[i].sleeping) bodies[i].WakeUp(); }
            contacts.Clear();
            var list = new Rigidbody[count];
            Array.Copy(bodies, list, count);
            JointSolver.Hold(dt);
            foreach (var rb in list)
            {
                if (rb.destroyed || rb.go == null || !rb.go.activeInHierarchy) continue;
                try { StepBody(rb, dt); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Messages();
        }

        // Each body's colliders and wheels, as the hierarchy is now.
        static void Gather()
        {
            for (int i = 0; i < count; i++) { bodies[i].cols.Clear(); bodies[i].wheels.Clear(); }
            var items = PhysicsWorld.items;
            for (int i = 0; i < PhysicsWorld.count; i++)
            {
                var c = items[i];
                if (c.go == null || !c.enabled || !c.go.activeInHierarchy) continue;
                var rb = c.attachedRigidbody;
                if (rb == null) continue;
                if (c is WheelCollider wc) rb.wheels.Add(wc);
                else if (!c.isTrigger && c.shape.kind != ShapeKind.None) rb.cols.Add(c);
            }
        }

        static void StepBody(Rigidbody rb, float dt)
        {
            var t = rb.transform;
            if (rb.isKinematic)
            {
                var p0 = t.position;
                bool moved = false;
                if (rb.moveR) { t.rotation = rb.moveRot; moved = true; }
                if (rb.moveP) { t.position = rb.movePos; moved = true; rb.v = (rb.movePos - p0) / dt; }
                rb.moveP = rb.moveR = false;
                rb.accV = rb.accW = rb.dV = rb.dW = Vector3.zero;
                if (moved) foreach (var c in rb.cols) PhysicsWorld.Refresh(c);
                return;
            }
            if (rb.moveP || rb.moveR)
            {
                if (rb.moveR) t.rotation = rb.moveRot;
                if (rb.moveP) t.position = rb.movePos;
                rb.moveP = rb.moveR = false;
                foreach (var c in rb.cols) PhysicsWorld.Refresh(c);
                rb.WakeUp();
            }
            if (rb.wheels.Count > 0) Wheels(rb, dt);
            if (rb.sleeping) { rb.accV = rb.accW = rb.dV = rb.dW = Vector3.zero; return; }

            // Velocities: impulses, forces, gravity, then drag.
            var v = rb.v + rb.dV + rb.accV * dt;
            if (rb.useGravity) v += Physics.gravity * dt;
            var w = rb.w + rb.dW + rb.accW * dt;
            rb.accV = rb.accW = rb.dV = rb.dW = Vector3.zero;
            v *= 1f / (1f + rb.drag * dt);
            w *= 1f / (1f + rb.angularDrag * dt);
            if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
            if (!IsFinite(v)) v = Vector3.zero;
            if (!IsFinite(w)) w = Vector3.zero;

            // Turn about the centre of mass.
            float wm = w.magnitude;
            if (wm * dt > 1e-6f)
            {
                var cm = rb.worldCenterOfMass;
                var q = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm);
                var pos = t.position;
                t.rotation = q * t.rotation;
                t.position = cm + q * (pos - cm);
                foreach (var c in rb.cols) PhysicsWorld.Refresh(c);
            }
            // Out of what the turn, a teleport or another body put it into.
            Depenetrate(rb, ref v, ref w);

            // Move, stopping at what is in the way and sliding on along it.
            float left = dt;
            for (int it = 0; it < 3 && left > 1e-6f; it++)
            {
                var disp = v * left;
                float len = disp.magnitude;
                if (len < 1e-7f) break;
                var dir = disp / len;
                if (!Sweep(rb, dir, len, out float dist, out var n, out var point, out var own, out var other))
                {
                    Translate(rb, disp);
                    break;
                }
                float go = Mathf.Min(len, Mathf.Max(0f, dist - Skin));
                if (go > 0f) Translate(rb, dir * go);
                left *= 1f - Mathf.Clamp01(go / len);
                Resolve(rb, own, other, point, n, ref v, ref w, dt);
                if (go >= len) break;
            }
            rb.v = v; rb.w = w;

            // Sleep once still for a while.
            float k2 = SizeOf(rb).sqrMagnitude / 18f;
            float energy = 0.5f * (v.sqrMagnitude + w.sqrMagnitude * k2);
            if (energy < rb.sleepThreshold) { rb.stillFor += dt; if (rb.stillFor >= 0.4f) { rb.sleeping = true; rb.v = rb.w = Vector3.zero; } }
            else rb.stillFor = 0f;
        }

        static bool IsFinite(Vector3 x) => !(float.IsNaN(x.x) || float.IsNaN(x.y) || float.IsNaN(x.z) || float.IsInfinity(x.x) || float.IsInfinity(x.y) || float.IsInfinity(x.z));

        static void Translate(Rigidbody rb, Vector3 d)
        {
            rb.transform.position += d;
            foreach (var c in rb.cols) PhysicsWorld.Refresh(c);
        }

        // Points (radius 0) or spheres that stand for the body's colliders when it moves: the
        // corners, edge middles and face middles of boxes (and of meshes' boxes), spheres along
        // capsules.
        static void Probes(Rigidbody rb)
        {
            probes.Clear(); probeR.Clear(); probeOwner.Clear();
            foreach (var c in rb.cols)
            {
                var s = c.shape;
                switch (s.kind)
                {
                    case ShapeKind.Sphere: Add(s.c, s.r, c); break;
                    case ShapeKind.Capsule:
                        {
                            float l = (s.b - s.a).magnitude;
                            int n = Mathf.Clamp(Mathf.CeilToInt(l / Mathf.Max(1e-3f, s.r)) + 1, 2, 16);
                            for (int i = 0; i < n; i++) Add(Vector3.Lerp(s.a, s.b, i / (float)(n - 1)), s.r, c);
                            break;
                        }
                    case ShapeKind.Box: BoxProbes(s.c, s.ax * s.h.x, s.ay * s.h.y, s.az * s.h.z, c); break;
                    case ShapeKind.Mesh:
                        {
                            var md = s.mesh;
                            var ctr = s.m.MultiplyPoint3x4((md.min + md.max) * 0.5f);
                            var e = (md.max - md.min) * 0.5f;
                            BoxProbes(ctr, s.m.MultiplyVector(new Vector3(e.x, 0, 0)), s.m.MultiplyVector(new Vector3(0, e.y, 0)), s.m.MultiplyVector(new Vector3(0, 0, e.z)), c);
                            break;
                        }
                }
            }
        }
        static void Add(Vector3 p, float r, Collider c) { probes.Add(p); probeR.Add(r); probeOwner.Add(c); }
        static void BoxProbes(Vector3 c, Vector3 x, Vector3 y, Vector3 z, Collider owner)
        {
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                        if (i != 0 || j != 0 || k != 0) Add(c + x * i + y * j + z * k, 0f, owner);
        }

        static void NearBody(Rigidbody rb, Vector3 disp, float extra)
        {
            near.Clear();
            bool any = false; Bounds b = default;
            foreach (var c in rb.cols)
            {
                var cb = c.shape.WorldBounds();
                if (!any) { b = cb; any = true; } else b.Encapsulate(cb);
            }
            if (!any) return;
            var mn = Vector3.Min(b.min, b.min + disp) - Vector3.one * extra;
            var mx = Vector3.Max(b.max, b.max + disp) + Vector3.one * extra;
            PhysicsWorld.Near(mn, mx, rb.cols, null, near);
        }

        // First contact of the body's colliders moving len along dir.
        static bool Sweep(Rigidbody rb, Vector3 dir, float len, out float dist, out Vector3 normal, out Vector3 point, out Collider own, out Collider other)
        {
            dist = len; normal = Vector3.zero; point = Vector3.zero; own = other = null;
            if (rb.cols.Count == 0 || !rb.detectCollisions) return false;
            NearBody(rb, dir * len, Skin * 2f);
            if (near.Count == 0) return false;
            Probes(rb);
            bool found = false;
            // Contacts count up to Skin beyond the move, so a body at rest keeps touching.
            float reach = len + Skin;
            dist = reach;
            foreach (var c in near)
            {
                for (int i = 0; i < probes.Count; i++)
                {
                    var oc = probeOwner[i];
                    if (!PhysicsWorld.Collides(oc, c)) continue;
                    var o = probes[i] - dir * Skin;
                    if (Geo.SphereCast(c.shape, o, dir, probeR[i], reach + Skin, false, true, out float tt, out var n, out var p, out _) != 1) continue;
                    float d = tt - Skin;
                    if (found && d >= dist) continue;
                    dist = d; normal = n; point = p; own = oc; other = c; found = true;
                    reach = d + Skin;
                }
            }
            if (found && dist < 0f) dist = 0f;
            if (!found) dist = len;
            return found;
        }

        // Pushes the body out of what its turn put it into.
        static void Depenetrate(Rigidbody rb, ref Vector3 v, ref Vector3 w)
        {
            if (rb.cols.Count == 0 || !rb.detectCollisions) return;
            NearBody(rb, Vector3.zero, Skin);
            if (near.Count == 0) return;
            Probes(rb);
            Vector3 push = Vector3.zero;
            foreach (var c in near)
            {
                for (int i = 0; i < probes.Count; i++)
                {
                    var oc = probeOwner[i];
                    if (!PhysicsWorld.Collides(oc, c)) continue;
                    var p = probes[i];
                    float r = probeR[i];
                    Vector3 n; float depth;
                    if (r > 0f)
                    {
                        float d2;
                        Vector3 onP, onS, fn = Vector3.up;
                        if (c.shape.kind == ShapeKind.Mesh) d2 = Geo.SegmentToMesh(c.shape, p, p, r, out onP, out onS, out fn);
                        else d2 = Geo.SegmentToShape(c.shape, p, p, out onP, out onS);
                        if (d2 >= r * r) continue;
                        float d = Mathf.Sqrt(d2);
                        if (d < 1e-6f) { if (c.shape.kind != ShapeKind.Mesh) continue; n = fn; } else n = (onP - onS) / d;
                        depth = r - d;
                    }
                    else
                    {
                        // A point is in when the way to it from the middle of its shape crosses a surface.
                        var from = oc.shape.kind == ShapeKind.Box ? oc.shape.c : (oc.shape.kind == ShapeKind.Mesh ? oc.shape.m.MultiplyPoint3x4((oc.shape.mesh.min + oc.shape.mesh.max) * 0.5f) : oc.shape.c);
                        var ray = p - from;
                        float l = ray.magnitude;
                        if (l < 1e-6f) continue;
                        var rd = ray / l;
                        if (!Geo.Raycast(c.shape, from, rd, l, false, out float tt, out n, out _, out _)) continue;
                        depth = (l - tt) * Mathf.Max(0f, -Vector3.Dot(rd, n));
                    }
                    if (depth <= 0f) continue;
                    var pv = n * depth;
                    for (int a = 0; a < 3; a++)
                        if (Mathf.Abs(pv[a]) > Mathf.Abs(push[a]) && (push[a] == 0f || Mathf.Sign(pv[a]) == Mathf.Sign(push[a]))) push[a] = pv[a];
                }
            }
            if (push.sqrMagnitude < 1e-12f) return;
            float most = rb.maxDepenetrationVelocity * Time.fixedDeltaTime;
            if (push.magnitude > most) push = push.normalized * most;
            Translate(rb, push);
            var pn = push.normalized;
            float vn = Vector3.Dot(v, pn);
            if (vn < 0f) v -= pn * vn;
        }

        // A hit: the body loses its speed into the surface (bouncing back by the combined
        // bounciness), friction slows its slide, and a moving body that is hit is pushed.
        static void Resolve(Rigidbody rb, Collider own, Collider other, Vector3 point, Vector3 n, ref Vector3 v, ref Vector3 w, float dt)
        {
            var orb = other.attachedRigidbody;
            bool dynamic = orb != null && orb != rb && !orb.isKinematic;
            var ov = orb != null && orb != rb ? orb.v : Vector3.zero;
            var rel = v - ov;
            float vn = Vector3.Dot(rel, n);
            var before = v;
            var ma = own.Material; var mb = other.Material;
            float e = PhysicMaterial.Combine(ma.bounciness, mb.bounciness, ma.bounceCombine, mb.bounceCombine);
            // Only dynamicFriction is combined, even for slow or resting contacts, unlike Unity,
            // which uses staticFriction for bodies at rest.
            float mu = PhysicMaterial.Combine(ma.dynamicFriction, mb.dynamicFriction, ma.frictionCombine, mb.frictionCombine);
            Vector3 impulse = Vector3.zero;
            if (vn < 0f)
            {
                // The threshold is a fixed literal here, so Physics.bounceThreshold is not read,
                // unlike Unity, where that setting applies.
                float bounce = -vn > 2f ? e : 0f;           // Unity's bounce threshold is 2 m/s
                float dvn = -(1f + bounce) * vn;
                float inv = 1f / rb.mass + (dynamic ? 1f / orb.mass : 0f);
                float j = dvn / inv;
                impulse = n * j;
                v += n * (j / rb.mass);
                if (dynamic) { orb.v -= n * (j / orb.mass); orb.WakeUp(); }
                // Friction: the slide loses up to mu times the normal change.
                var vt = v - ov - n * Vector3.Dot(v - ov, n);
                float vtm = vt.magnitude;
                if (vtm > 1e-6f) v -= vt * (Mathf.Min(vtm, mu * (j / rb.mass)) / vtm);
                // The contact stops tumbling across the normal and brakes the spin about it.
                var wn = n * Vector3.Dot(w, n);
                var wt = w - wn;
                w = wn * Mathf.Max(0f, 1f - mu * 0.5f) + wt * 0.5f;
            }
            contacts.Add(new Contact { a = own, b = other, point = point, normal = n, relVel = before - ov, impulse = impulse });
        }

        // ---------- wheels ----------
        // A simple raycast vehicle: each wheel finds the ground down its suspension, pushes the
        // body up with its spring and damper (holding the body's weight at the target position),
        // drives and brakes along its heading and grips sideways.
        static void Wheels(Rigidbody rb, float dt)
        {
            int n = rb.wheels.Count;
            float share = rb.mass / n;
            float g = Physics.gravity.magnitude;
            foreach (var wc in rb.wheels)
            {
                var wt = wc.transform;
                var up = wt.up;
                var top = wt.TransformPoint(wc.center);
                float travel = Mathf.Max(0.001f, wc.suspensionDistance);
                float reach = travel + wc.radius;
                bool was = wc.grounded;
                float lastCompression = wc.compression;
                wc.grounded = false;
                if (!WheelRay(rb, top, -up, reach, out var hit)) { wc.compression = 0f; wc.rpm *= 0.98f; continue; }
                float ext = Mathf.Clamp(hit.distance - wc.radius, 0f, travel);
                wc.compression = 1f - ext / travel;
                wc.grounded = true;
                var sp = wc.suspensionSpring;
                float rest = Mathf.Clamp01(sp.targetPosition) * travel;
                float speed = was ? (wc.compression - lastCompression) * travel / dt : 0f;
                float load = Mathf.Max(0f, share * g + sp.spring * (rest - ext) + sp.damper * speed);
                var contactPt = hit.point;
                var steer = Quaternion.AngleAxis(wc.steerAngle, up) * wt.forward;
                var fwd = Vector3.ProjectOnPlane(steer, hit.normal).normalized;
                var side = Vector3.Cross(hit.normal, fwd).normalized;
                var pv = rb.GetPointVelocity(contactPt);
                float vf = Vector3.Dot(pv, fwd), vs = Vector3.Dot(pv, side);
                float grip = load;
                float drive = wc.motorTorque / Mathf.Max(0.05f, wc.radius);
                float brake = wc.brakeTorque / Mathf.Max(0.05f, wc.radius);
                float stopF = Mathf.Abs(vf) * share / dt;
                float fLong = drive - Mathf.Sign(vf) * Mathf.Min(brake, stopF);
                // Only the stiffness of each friction curve is used, as a multiplier on load.
                // Unity's WheelCollider also shapes grip by slip through the curve's extremum and
                // asymptote points.
                fLong = Mathf.Clamp(fLong, -grip * wc.forwardFriction.stiffness, grip * wc.forwardFriction.stiffness);
                float fSide = Mathf.Clamp(-vs * share / dt * 0.5f, -grip * wc.sidewaysFriction.stiffness, grip * wc.sidewaysFriction.stiffness);
                var force = up * load + fwd * fLong + side * fSide;
                rb.AddForceAtPosition(force, wt.position);
                wc.rpm = vf / (2f * Mathf.PI * Mathf.Max(0.05f, wc.radius)) * 60f;
                wc.rotation = Mathf.Repeat(wc.rotation + wc.rpm * 6f * dt, 360f);
                wc.hit = new WheelHit { point = contactPt, normal = hit.normal };
            }
        }
        static bool WheelRay(Rigidbody rb, Vector3 o, Vector3 d, float len, out RaycastHit best)
        {
            best = default;
            near.Clear();
            var end = o + d * len;
            PhysicsWorld.Near(Vector3.Min(o, end) - Vector3.one * 0.01f, Vector3.Max(o, end) + Vector3.one * 0.01f, rb.cols, null, near);
            float bt = len; bool found = false;
            foreach (var c in near)
            {
                if (!Geo.Raycast(c.shape, o, d, bt, false, out float t, out var n, out _, out _)) continue;
                bt = t; found = true;
                best = new RaycastHit { m_Collider = c, m_Point = o + d * t, m_Normal = n, m_Distance = t, m_Tri = -1 };
            }
            return found;
        }

        // ---------- messages ----------
        // OnCollisionEnter on the first step of a contact, OnCollisionStay while it lasts, to the
        // scripts of both objects (disabled ones too, as Unity does).
        static void Messages()
        {
            // No OnCollisionExit is ever sent when a pair stops touching, unlike Unity, which
            // sends it. A stale pair is simply dropped from touching later.
            seenNow.Clear();
            var sent = new List<(Contact c, bool enter)>();
            foreach (var c in contacts)
            {
                var key = Key(c.a, c.b);
                if (!seenNow.Add(key)) continue;
                bool enter = !(touching.TryGetValue(key, out int last) && stepIndex - last <= 2);
                touching[key] = stepIndex;
                sent.Add((c, enter));
            }
            if (touching.Count > 4 * Math.Max(64, contacts.Count))
            {
                var stale = new List<(int, int)>();
                foreach (var kv in touching) if (stepIndex - kv.Value > 2) stale.Add(kv.Key);
                foreach (var k in stale) touching.Remove(k);
            }
            foreach (var (c, enter) in sent)
            {
                if (c.a == null || c.b == null) continue;
                string msg = enter ? "OnCollisionEnter" : "OnCollisionStay";
                var forA = new Collision
                {
                    other = c.b, relVel = c.relVel, imp = c.impulse,
                    points = new[] { new ContactPoint { m_Point = c.point, m_Normal = c.normal } }
                };
                var forB = new Collision
                {
                    other = c.a, relVel = -c.relVel, imp = -c.impulse,
                    points = new[] { new ContactPoint { m_Point = c.point, m_Normal = -c.normal } }
                };
                Send(c.a, msg, forA);
                Send(c.b, msg, forB);
            }
        }
        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        static void Send(Collider c, string msg, Collision col)
        {
            if (c == null) return;
            var g = c.gameObject;
            var rb = c.attachedRigidbody;
            SendTo(g, msg, col);
            if (rb != null && rb.gameObject != g) SendTo(rb.gameObject, msg, col);
        }
        static void SendTo(GameObject g, string msg, Collision col)
        {
            if (g == null) return;
            foreach (var comp in g.components.ToArray())
                if (comp is MonoBehaviour mb && !mb.destroyed) Engine.SendMessage(mb, msg, col);
        }
    }
}
