// Stand-in for UnityEngine.Physics, RaycastHit, LayerMask and QueryTriggerInteraction (Unity engine).
// Scene queries test the colliders' real shapes, with layers, triggers and the layer collision
// matrix; PhysicsWorld (internal) keeps the colliders, their world shapes and a grid over them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// UseGlobal is treated like Collide by every query here (PhysicsWorld.Triggers), because this
    /// Physics class has no queriesHitTriggers setting. In Unity, UseGlobal follows
    /// Physics.queriesHitTriggers, which a project can turn off.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal int m_Tri;
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        // The transform of the rigidbody that was hit, or of the collider when it has none.
        public Transform transform
        {
            get
            {
                var rb = rigidbody;
                if (rb != null) return rb.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public int triangleIndex => m_Tri;
    }

    /// <summary>
    /// Only NameToLayer is given here. Unity's LayerMask also carries a value, converts to and from
    /// int, and offers GetMask and LayerToName.
    /// </summary>
    public struct LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        // Unity's built-in layer names; a name the project does not define gives -1.
        public static int NameToLayer(string layerName)
        {
            // Only the built-in names in the table resolve, so a user layer named in the project's
            // settings gives -1 here, while Unity returns its number.
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(builtIn, layerName);
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }

        // Transform changes reach the physics scene at each simulation step and here.
        public static void SyncTransforms() => PhysicsWorld.SyncAll();

        // ---------- rays ----------
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.HitList();
            PhysicsWorld.RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, list);
            return list.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.HitList();
            PhysicsWorld.RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction, list);
            return PhysicsWorld.Fill(list, results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return PhysicsWorld.Raycast(start, d, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---------- sweeps ----------
        // A sphere that overlaps a collider where it starts does not report that collider.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.SphereCast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        // Colliders overlapping at the start are reported with distance 0, point zero and the
        // normal against the sweep, as Unity does.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.HitList();
            PhysicsWorld.CapsuleCastAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, list);
            return PhysicsWorld.Fill(list, results);
        }
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.HitList();
            PhysicsWorld.CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, list);
            return PhysicsWorld.Fill(list, results);
        }

        // ---------- overlaps ----------
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Overlap(position, position, radius, layerMask, queryTriggerInteraction, null);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Overlap(start, end, radius, layerMask, queryTriggerInteraction, null);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.ColliderList();
            PhysicsWorld.Overlap(position, position, radius, layerMask, queryTriggerInteraction, list);
            return list.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.ColliderList();
            PhysicsWorld.Overlap(position, position, radius, layerMask, queryTriggerInteraction, list);
            return PhysicsWorld.Fill(list, results);
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = PhysicsWorld.ColliderList();
            PhysicsWorld.Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, list);
            return PhysicsWorld.Fill(list, results);
        }

        // The smallest move of A (at its given pose) that separates it from B (at its pose).
        // Either collider may be disabled. Spheres, capsules and character controllers against
        // any shape, boxes against spheres, capsules and boxes.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            var sa = PhysicsWorld.ShapeAt(colliderA, positionA, rotationA);
            var sb = PhysicsWorld.ShapeAt(colliderB, positionB, rotationB);
            return Penetration.Compute(sa, sb, out direction, out distance);
        }

        // ---------- collision filtering ----------
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                Debug.LogError("IgnoreCollision was given a missing collider: nothing was changed.");
                return;
            }
            if (ignore)
            {
                (collider1.ignored ??= new HashSet<Collider>()).Add(collider2);
                (collider2.ignored ??= new HashSet<Collider>()).Add(collider1);
            }
            else
            {
                collider1.ignored?.Remove(collider2);
                collider2.ignored?.Remove(collider1);
            }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if ((uint)layer1 > 31 || (uint)layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            return (PhysicsWorld.layerIgnore[layer1] & (1u << layer2)) != 0;
        }
    }

    // The physics scene: every collider with its world shape and box, and a grid of 8 m columns
    // over x and z that tells which colliders a ray or a box may meet (colliders wider than 256 m
    // are kept apart and always tested). Transforms reach it as in Unity (autoSyncTransforms
    // off): at each simulation step, at Physics.SyncTransforms, and here also at the first query
    // of a frame; a collider added or changed is placed at its next query.
    internal static class PhysicsWorld
    {
        internal static Collider[] items = new Collider[256];
        internal static float[] box = new float[256 * 6];
        internal static int count;
        internal static int rbEpoch;
        internal static readonly uint[] layerIgnore = new uint[32];
        static int syncedFrame = -1;
        static readonly List<Collider> dirtyList = new List<Collider>();

        internal static void Add(Collider c)
        {
            if (count == items.Length)
            {
                Array.Resize(ref items, count * 2);
                Array.Resize(ref box, count * 2 * 6);
            }
            c.slot = count;
            items[count] = c;
            Empty(count);
            count++;
            MarkDirty(c);
        }
        internal static void Remove(Collider c)
        {
            int i = c.slot;
            if (i < 0 || i >= count || items[i] != (object)c) return;
            Unplace(c);
            int last = --count;
            if (i != last)
            {
                items[i] = items[last];
                items[i].slot = i;
                Array.Copy(box, last * 6, box, i * 6, 6);
            }
            items[last] = null;
            c.slot = -1;
            if (c.ignored != null)
            {
                foreach (var o in c.ignored) o.ignored?.Remove(c);
                c.ignored = null;
            }
            rbEpoch++;
            PhysicsRunner.WakeAll();
        }
        static void Empty(int i)
        {
            int o = i * 6;
            box[o] = box[o + 1] = box[o + 2] = float.PositiveInfinity;
            box[o + 3] = box[o + 4] = box[o + 5] = float.NegativeInfinity;
        }
        internal static void MarkDirty(Collider c) => dirtyList.Add(c);

        static bool Same(in Matrix4x4 a, in Matrix4x4 b)
            => a.m00 == b.m00 && a.m10 == b.m10 && a.m20 == b.m20 && a.m01 == b.m01 && a.m11 == b.m11 && a.m21 == b.m21
            && a.m02 == b.m02 && a.m12 == b.m12 && a.m22 == b.m22 && a.m03 == b.m03 && a.m13 == b.m13 && a.m23 == b.m23;

        // Places one collider at its transform as it is now.
        internal static void Refresh(Collider c)
        {
            if (c.slot < 0 || c.go == null || c.destroyed) return;
            var m = c.go.tr.localToWorldMatrix;
            if (!c.dirty && Same(m, c.lastM)) return;
            c.lastM = m;
            c.dirty = false;
            c.shape = default;
            c.Build(m, ref c.shape);
            int o = c.slot * 6;
            if (c.shape.kind == ShapeKind.None) { Empty(c.slot); Unplace(c); return; }
            var b = c.shape.WorldBounds();
            var mn = b.min; var mx = b.max;
            if (!(mn.x > float.NegativeInfinity && mx.x < float.PositiveInfinity && mn.z > float.NegativeInfinity && mx.z < float.PositiveInfinity
                && mn.y > float.NegativeInfinity && mx.y < float.PositiveInfinity))
            { Empty(c.slot); Unplace(c); return; }
            box[o] = mn.x; box[o + 1] = mn.y; box[o + 2] = mn.z;
            box[o + 3] = mx.x; box[o + 4] = mx.y; box[o + 5] = mx.z;
            Place(c, mn, mx);
        }
        internal static void SyncAll()
        {
            for (int i = 0; i < count; i++) Refresh(items[i]);
            dirtyList.Clear();
            syncedFrame = Time.frameCount;
            rbEpoch++;
        }
        internal static void EnsureSynced()
        {
            if (syncedFrame != Time.frameCount) { SyncAll(); return; }
            if (dirtyList.Count > 0)
            {
                for (int i = 0; i < dirtyList.Count; i++) Refresh(dirtyList[i]);
                dirtyList.Clear();
            }
        }

        // ---------- the grid ----------
        const float Cell = 8f, InvCell = 1f / Cell;
        const int BigSpan = 32;
        static readonly Dictionary<long, List<Collider>> grid = new Dictionary<long, List<Collider>>();
        static readonly List<Collider> big = new List<Collider>();
        static int minCx = int.MaxValue, maxCx = int.MinValue, minCz = int.MaxValue, maxCz = int.MinValue;
        static int stamp;

        static long Key(int x, int z) => ((long)x << 32) | (uint)z;
        static int CellOf(float v) => (int)Math.Floor(Math.Clamp(v * InvCell, -1e9f, 1e9f));

        static void Place(Collider c, Vector3 mn, Vector3 mx)
        {
            int x0 = CellOf(mn.x), x1 = CellOf(mx.x), z0 = CellOf(mn.z), z1 = CellOf(mx.z);
            bool isBig = x1 - x0 >= BigSpan || z1 - z0 >= BigSpan;
            if (c.placed && c.inBig == isBig && (isBig || (c.gx0 == x0 && c.gx1 == x1 && c.gz0 == z0 && c.gz1 == z1))) return;
            Unplace(c);
            c.placed = true; c.inBig = isBig;
            if (isBig) { big.Add(c); return; }
            c.gx0 = x0; c.gx1 = x1; c.gz0 = z0; c.gz1 = z1;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    if (!grid.TryGetValue(k, out var list)) grid[k] = list = new List<Collider>(4);
                    list.Add(c);
                }
            if (x0 < minCx) minCx = x0; if (x1 > maxCx) maxCx = x1;
            if (z0 < minCz) minCz = z0; if (z1 > maxCz) maxCz = z1;
        }
        static void Unplace(Collider c)
        {
            if (!c.placed) return;
            c.placed = false;
            if (c.inBig) { big.Remove(c); return; }
            for (int x = c.gx0; x <= c.gx1; x++)
                for (int z = c.gz0; z <= c.gz1; z++)
                    if (grid.TryGetValue(Key(x, z), out var list)) list.Remove(c);
        }

        // Colliders whose cells meet a box (each once); the caller tests their boxes.
        static readonly List<Collider> candidates = new List<Collider>();
        static List<Collider> Candidates(Vector3 mn, Vector3 mx)
        {
            var list = candidates;
            list.Clear();
            int s = ++stamp;
            foreach (var c in big) { c.stamp = s; list.Add(c); }
            if (minCx > maxCx) return list;
            int x0 = Math.Max(CellOf(mn.x), minCx), x1 = Math.Min(CellOf(mx.x), maxCx);
            int z0 = Math.Max(CellOf(mn.z), minCz), z1 = Math.Min(CellOf(mx.z), maxCz);
            if (x0 > x1 || z0 > z1) return list;
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > Math.Max(64, grid.Count))
            {
                // A box wider than the cells in use: every placed collider.
                for (int i = 0; i < count; i++) { var c = items[i]; if (c.placed && c.stamp != s) { c.stamp = s; list.Add(c); } }
                return list;
            }
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (grid.TryGetValue(Key(x, z), out var cell))
                        foreach (var c in cell) if (c.stamp != s) { c.stamp = s; list.Add(c); }
            return list;
        }
        static bool BoxOverlaps(Collider c, Vector3 mn, Vector3 mx)
        {
            int k = c.slot * 6;
            return !(box[k] > mx.x || box[k + 3] < mn.x || box[k + 1] > mx.y || box[k + 4] < mn.y || box[k + 2] > mx.z || box[k + 5] < mn.z);
        }

        // The cells a ray crosses over x and z, in order, with the distance at which it enters
        // each; the ray is first clipped to the cells in use.
        struct RayWalk
        {
            int cx, cz, sx, sz;
            float t, tEnd, nextX, nextZ, stepX, stepZ;
            bool started, done;

            public RayWalk(Vector3 o, Vector3 d, float maxT)
            {
                this = default;
                if (minCx > maxCx) { done = true; return; }
                float lo = 0f, hi = maxT;
                if (!Clip(o.x, d.x, minCx * Cell, (maxCx + 1) * Cell, ref lo, ref hi) || !Clip(o.z, d.z, minCz * Cell, (maxCz + 1) * Cell, ref lo, ref hi)) { done = true; return; }
                t = lo; tEnd = hi;
                var p = o + d * lo;
                cx = Math.Clamp(CellOf(p.x), minCx, maxCx); cz = Math.Clamp(CellOf(p.z), minCz, maxCz);
                sx = d.x > 0f ? 1 : d.x < 0f ? -1 : 0;
                sz = d.z > 0f ? 1 : d.z < 0f ? -1 : 0;
                stepX = sx != 0 ? Cell / Math.Abs(d.x) : float.PositiveInfinity;
                stepZ = sz != 0 ? Cell / Math.Abs(d.z) : float.PositiveInfinity;
                nextX = sx > 0 ? ((cx + 1) * Cell - o.x) / d.x : sx < 0 ? (cx * Cell - o.x) / d.x : float.PositiveInfinity;
                nextZ = sz > 0 ? ((cz + 1) * Cell - o.z) / d.z : sz < 0 ? (cz * Cell - o.z) / d.z : float.PositiveInfinity;
            }
            static bool Clip(float o, float d, float mn, float mx, ref float lo, ref float hi)
            {
                if (Math.Abs(d) < 1e-12f) return o >= mn && o <= mx;
                float a = (mn - o) / d, b = (mx - o) / d;
                if (a > b) { var x = a; a = b; b = x; }
                if (a > lo) lo = a;
                if (b < hi) hi = b;
                return lo <= hi;
            }
            public bool Next(out List<Collider> cell, out float enter)
            {
                cell = null; enter = t;
                if (done) return false;
                if (started)
                {
                    if (nextX < nextZ) { t = nextX; cx += sx; nextX += stepX; }
                    else { t = nextZ; cz += sz; nextZ += stepZ; }
                    if (t > tEnd || cx < minCx || cx > maxCx || cz < minCz || cz > maxCz || (sx == 0 && sz == 0)) { done = true; return false; }
                }
                started = true;
                enter = t;
                grid.TryGetValue(Key(cx, cz), out cell);
                return true;
            }
        }

        // A collider the ray's box crosses, not yet seen in this query.
        static bool RayCandidate(Collider c, int s, Vector3 o, float ix, float iy, float iz, float maxT, float grow)
        {
            if (c.stamp == s) return false;
            c.stamp = s;
            int k = c.slot * 6;
            return Geo.RayAabb(o.x, o.y, o.z, ix, iy, iz, box[k] - grow, box[k + 1] - grow, box[k + 2] - grow, box[k + 3] + grow, box[k + 4] + grow, box[k + 5] + grow, maxT);
        }

        // A collider's shape at another pose (for ComputePenetration); the scale stays its own.
        internal static Shape ShapeAt(Collider c, Vector3 pos, Quaternion rot)
        {
            var s = default(Shape);
            if (c.go == null) return s;
            c.Build(Matrix4x4.TRS(pos, rot, c.transform.lossyScale), ref s);
            return s;
        }

        // The mesh of the object's MeshFilter, if it has one.
        internal static Mesh MeshOfFilter(GameObject g) => g.GetComponent<MeshFilter>()?.sharedMesh;

        // ---------- filtering ----------
        internal static bool Triggers(QueryTriggerInteraction q)
            => q != QueryTriggerInteraction.Ignore;   // triggers are hit unless a query asks otherwise

        internal static bool Accept(Collider c, int mask, bool triggers)
        {
            if (c.shape.kind == ShapeKind.None || !c.enabled) return false;
            var g = c.go;
            if (((1 << g.layer) & mask) == 0) return false;
            if (c.isTrigger && !triggers) return false;
            return g.activeInHierarchy;
        }

        // Do two colliders take part in contacts with each other (layer matrix and ignore pairs)?
        internal static bool Collides(Collider a, Collider b)
        {
            if ((layerIgnore[a.go.layer & 31] & (1u << (b.go.layer & 31))) != 0) return false;
            return a.ignored == null || !a.ignored.Contains(b);
        }

        // ---------- scratch lists (queries do not nest) ----------
        static readonly List<RaycastHit> hits = new List<RaycastHit>();
        static readonly List<Collider> cols = new List<Collider>();
        internal static List<RaycastHit> HitList() { hits.Clear(); return hits; }
        internal static List<Collider> ColliderList() { cols.Clear(); return cols; }
        internal static int Fill<T>(List<T> list, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float distance, int tri)
            => new RaycastHit { m_Collider = c, m_Point = point, m_Normal = normal, m_Distance = distance, m_Tri = tri };

        static bool Direction(Vector3 dir, float maxDistance, out Vector3 d)
        {
            float l = dir.magnitude;
            d = l > 1e-12f ? dir / l : Vector3.zero;
            return l > 1e-12f && maxDistance >= 0f && !float.IsNaN(l);
        }

        // ---------- rays ----------
        internal static bool Raycast(Vector3 o, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            if (!Direction(dir, maxDistance, out var d)) return false;
            EnsureSynced();
            bool trig = Triggers(q), back = Physics.queriesHitBackfaces;
            float ix = Geo.SafeInv(d.x), iy = Geo.SafeInv(d.y), iz = Geo.SafeInv(d.z);
            float best = maxDistance;
            bool found = false;
            RaycastHit result = default;
            int s = ++stamp;
            void Test(Collider c)
            {
                if (!RayCandidate(c, s, o, ix, iy, iz, best, 0f) || !Accept(c, mask, trig)) return;
                if (Geo.Raycast(c.shape, o, d, best, back, out float t, out var n, out int tri, out _) && (found ? t < best : t <= best))
                {
                    best = t; found = true;
                    result = Hit(c, o + d * t, n, t, tri);
                }
            }
            for (int i = 0; i < big.Count; i++) Test(big[i]);
            var walk = new RayWalk(o, d, maxDistance);
            while (walk.Next(out var cell, out float enter))
            {
                if (found && enter > best) break;
                if (cell != null) for (int i = 0; i < cell.Count; i++) Test(cell[i]);
            }
            hit = result;
            return found;
        }

        internal static void RaycastAll(Vector3 o, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, List<RaycastHit> result)
        {
            if (!Direction(dir, maxDistance, out var d)) return;
            EnsureSynced();
            bool trig = Triggers(q), back = Physics.queriesHitBackfaces;
            float ix = Geo.SafeInv(d.x), iy = Geo.SafeInv(d.y), iz = Geo.SafeInv(d.z);
            int s = ++stamp;
            void Test(Collider c)
            {
                if (!RayCandidate(c, s, o, ix, iy, iz, maxDistance, 0f) || !Accept(c, mask, trig)) return;
                if (Geo.Raycast(c.shape, o, d, maxDistance, back, out float t, out var n, out int tri, out _))
                    result.Add(Hit(c, o + d * t, n, t, tri));
            }
            for (int i = 0; i < big.Count; i++) Test(big[i]);
            var walk = new RayWalk(o, d, maxDistance);
            while (walk.Next(out var cell, out _))
                if (cell != null) for (int i = 0; i < cell.Count; i++) Test(cell[i]);
        }

        internal static bool RayOne(Collider c, Vector3 o, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Direction(dir, maxDistance, out var d) || c.shape.kind == ShapeKind.None) return false;
            if (!Geo.Raycast(c.shape, o, d, maxDistance, Physics.queriesHitBackfaces, out float t, out var n, out int tri, out _)) return false;
            hit = Hit(c, o + d * t, n, t, tri);
            return true;
        }

        // ---------- sweeps ----------
        // The colliders whose cells meet a capsule swept from p0-p1 along d (clipped to the
        // cells in use when it is endless).
        static List<Collider> SweepCandidates(Vector3 p0, Vector3 p1, float r, Vector3 d, ref float maxDistance)
        {
            float reach = maxDistance;
            if (float.IsInfinity(reach) || reach > 1e6f)
            {
                // Far enough to leave every cell in use.
                float w = minCx > maxCx ? 0f : Math.Max(maxCx - minCx + 1, maxCz - minCz + 1) * Cell;
                var far = Vector3.Max(Abs(p0), Abs(p1));
                reach = Math.Min(reach, w + 2f * (far.x + far.z + Math.Abs(p0.y) + Math.Abs(p1.y)) + 1000f);
                foreach (var c in big) reach = Math.Max(reach, BigReach(c, p0) + 1f);
            }
            var e = d * reach;
            var mn = Vector3.Min(Vector3.Min(p0, p1), Vector3.Min(p0 + e, p1 + e)) - new Vector3(r, r, r);
            var mx = Vector3.Max(Vector3.Max(p0, p1), Vector3.Max(p0 + e, p1 + e)) + new Vector3(r, r, r);
            return Candidates(mn, mx);
        }
        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        static float BigReach(Collider c, Vector3 p)
        {
            int k = c.slot * 6;
            var mn = new Vector3(box[k], box[k + 1], box[k + 2]); var mx = new Vector3(box[k + 3], box[k + 4], box[k + 5]);
            return Math.Max((mn - p).magnitude, (mx - p).magnitude);
        }

        internal static bool SphereCast(Vector3 o, float radius, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            if (!Direction(dir, maxDistance, out var d)) return false;
            EnsureSynced();
            bool trig = Triggers(q), back = Physics.queriesHitBackfaces;
            float ix = Geo.SafeInv(d.x), iy = Geo.SafeInv(d.y), iz = Geo.SafeInv(d.z);
            float r = Mathf.Max(0f, radius);
            float best = maxDistance;
            bool found = false;
            var list = SweepCandidates(o, o, r, d, ref maxDistance);
            int s = ++stamp;
            foreach (var c in list)
            {
                if (!RayCandidate(c, s, o, ix, iy, iz, best, r) || !Accept(c, mask, trig)) continue;
                if (Geo.SphereCast(c.shape, o, d, r, best, back, false, out float t, out var n, out var p, out int tri) == 1 && (found ? t < best : t <= best))
                {
                    best = t; found = true;
                    hit = Hit(c, p, n, t, tri);
                }
            }
            return found;
        }

        // A capsule (a sphere when p0 == p1) swept along dir; one hit per collider, the start
        // overlaps included.
        internal static void CapsuleCastAll(Vector3 p0, Vector3 p1, float radius, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q, List<RaycastHit> result)
        {
            if (!Direction(dir, maxDistance, out var d)) return;
            EnsureSynced();
            bool trig = Triggers(q), back = Physics.queriesHitBackfaces;
            float r = Mathf.Max(0f, radius);
            var mid = (p0 + p1) * 0.5f;
            var half = Abs(p1 - p0) * 0.5f + new Vector3(r, r, r);
            float ix = Geo.SafeInv(d.x), iy = Geo.SafeInv(d.y), iz = Geo.SafeInv(d.z);
            // The capsule sweeps as spheres along its core, no further apart than half the radius.
            float len = (p1 - p0).magnitude;
            // Unity sweeps the true capsule, but here a row of sample spheres only approximates
            // it, so a hit distance can differ slightly from Unity's. With the cap of 64 samples,
            // the spheres of a capsule longer than about 31.5 radii lie more than half a radius
            // apart.
            int samples = len < 1e-6f ? 1 : Mathf.Clamp(Mathf.CeilToInt(len / Mathf.Max(1e-3f, r * 0.5f)) + 1, 2, 64);
            var list = SweepCandidates(p0, p1, r, d, ref maxDistance);
            foreach (var c in list)
            {
                int k = c.slot * 6;
                if (!Geo.RayAabb(mid.x, mid.y, mid.z, ix, iy, iz, box[k] - half.x, box[k + 1] - half.y, box[k + 2] - half.z,
                    box[k + 3] + half.x, box[k + 4] + half.y, box[k + 5] + half.z, maxDistance)) continue;
                if (!Accept(c, mask, trig)) continue;
                if (Geo.Overlaps(c.shape, p0, p1, r))
                {
                    result.Add(Hit(c, Vector3.zero, -d, 0f, -1));
                    continue;
                }
                float best = maxDistance; bool found = false;
                RaycastHit h = default;
                for (int si = 0; si < samples; si++)
                {
                    var o = samples == 1 ? p0 : Vector3.Lerp(p0, p1, si / (float)(samples - 1));
                    if (Geo.SphereCast(c.shape, o, d, r, best, back, false, out float t, out var n, out var p, out int tri) == 1 && (found ? t < best : t <= best))
                    {
                        best = t; found = true;
                        h = Hit(c, p, n, t, tri);
                    }
                }
                if (found) result.Add(h);
            }
        }

        // ---------- overlaps ----------
        // Colliders touching the capsule p0-p1 of radius r (a sphere when p0 == p1); with a null
        // list, whether there is any.
        internal static bool Overlap(Vector3 p0, Vector3 p1, float radius, int mask, QueryTriggerInteraction q, List<Collider> result)
        {
            EnsureSynced();
            bool trig = Triggers(q);
            float r = Mathf.Max(0f, radius);
            var mn = Vector3.Min(p0, p1) - new Vector3(r, r, r);
            var mx = Vector3.Max(p0, p1) + new Vector3(r, r, r);
            bool any = false;
            foreach (var c in Candidates(mn, mx))
            {
                if (!BoxOverlaps(c, mn, mx) || !Accept(c, mask, trig)) continue;
                if (!Geo.Overlaps(c.shape, p0, p1, r)) continue;
                any = true;
                if (result == null) return true;
                result.Add(c);
            }
            return any;
        }

        // Enabled, active colliders (triggers too) whose boxes meet a box, for the NavMesh build.
        internal static void InBox(Vector3 mn, Vector3 mx, int mask, List<Collider> result)
        {
            EnsureSynced();
            foreach (var c in Candidates(mn, mx))
                if (BoxOverlaps(c, mn, mx) && Accept(c, mask, true)) result.Add(c);
        }

        // ---------- contacts (character controller and rigidbody step) ----------
        // Colliders near a box that the given colliders collide with (enabled, active, not
        // triggers, not their own, not ignored by the layer matrix or by IgnoreCollision).
        internal static void Near(Vector3 mn, Vector3 mx, List<Collider> own, Collider self, List<Collider> result)
        {
            foreach (var c in Candidates(mn, mx))
            {
                if (!BoxOverlaps(c, mn, mx)) continue;
                if (c == self || c.isTrigger || !Accept(c, -1, false)) continue;
                if (own != null && own.Contains(c)) continue;
                var rb = c.attachedRigidbody;
                if (rb != null && !rb.detectCollisions) continue;
                if (self != null && !Collides(self, c)) continue;
                if (own != null)
                {
                    bool anyPair = false;
                    foreach (var oc in own) if (Collides(oc, c)) { anyPair = true; break; }
                    if (!anyPair) continue;
                }
                result.Add(c);
            }
        }
    }

    // Minimal separation of two shapes, for Physics.ComputePenetration.
    internal static class Penetration
    {
        internal static bool Compute(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = 0f;
            bool roundA = a.kind == ShapeKind.Sphere || a.kind == ShapeKind.Capsule;
            bool roundB = b.kind == ShapeKind.Sphere || b.kind == ShapeKind.Capsule;
            if (roundA) return Round(a, b, out dir, out depth);
            if (roundB && Round(b, a, out dir, out depth)) { dir = -dir; return true; }
            if (a.kind == ShapeKind.Box && b.kind == ShapeKind.Box) return Boxes(a, b, out dir, out depth);
            return false;
        }

        // A sphere or capsule a against any shape b.
        static bool Round(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = 0f;
            float r = a.r;
            switch (b.kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    {
                        float d2 = Geo.SegSeg(a.a, a.b, b.a, b.b, out var pa, out var pb);
                        float sum = r + b.r;
                        if (d2 >= sum * sum) return false;
                        float d = Mathf.Sqrt(d2);
                        dir = d > 1e-6f ? (pa - pb) / d : Fallback(a.c - b.c);
                        depth = sum - d;
                        return depth > 0f;
                    }
                case ShapeKind.Box:
                    {
                        float d2 = Geo.SegBox(b, a.a, a.b, out var onSeg, out var onBox);
                        if (d2 > 1e-12f)
                        {
                            if (d2 >= r * r) return false;
                            float d = Mathf.Sqrt(d2);
                            dir = (onSeg - onBox) / d;
                            depth = r - d;
                            return true;
                        }
                        // The core is inside: out along the box axis that needs the least.
                        Span<Vector3> axes = stackalloc Vector3[3] { b.ax, b.ay, b.az };
                        float best = float.PositiveInfinity;
                        for (int i = 0; i < 3; i++)
                        {
                            float pa = Vector3.Dot(a.a - b.c, axes[i]), pb = Vector3.Dot(a.b - b.c, axes[i]);
                            float lo = Mathf.Min(pa, pb), hi = Mathf.Max(pa, pb);
                            float up = b.h[i] - lo + r, down = hi + b.h[i] + r;
                            if (up < best) { best = up; dir = axes[i]; }
                            if (down < best) { best = down; dir = -axes[i]; }
                        }
                        depth = best;
                        return true;
                    }
                case ShapeKind.Mesh:
                    {
                        float d2 = Geo.SegmentToMesh(b, a.a, a.b, r, out var onSeg, out var onMesh, out var fn);
                        if (d2 >= r * r) return false;
                        float d = Mathf.Sqrt(d2);
                        dir = d > 1e-6f ? (onSeg - onMesh) / d : fn;
                        depth = r - d;
                        return depth > 0f;
                    }
            }
            return false;
        }

        static Vector3 Fallback(Vector3 v) => v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.up;

        // Two boxes by separating axes (faces and edge pairs).
        static bool Boxes(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.PositiveInfinity;
            Span<Vector3> ea = stackalloc Vector3[3] { a.ax, a.ay, a.az };
            Span<Vector3> eb = stackalloc Vector3[3] { b.ax, b.ay, b.az };
            var t = a.c - b.c;
            for (int n = 0; n < 15; n++)
            {
                Vector3 axis;
                if (n < 3) axis = ea[n];
                else if (n < 6) axis = eb[n - 3];
                else axis = Vector3.Cross(ea[(n - 6) / 3], eb[(n - 6) % 3]);
                float l = axis.magnitude;
                if (l < 1e-5f) continue;
                axis /= l;
                float ra = a.h.x * Mathf.Abs(Vector3.Dot(ea[0], axis)) + a.h.y * Mathf.Abs(Vector3.Dot(ea[1], axis)) + a.h.z * Mathf.Abs(Vector3.Dot(ea[2], axis));
                float rb = b.h.x * Mathf.Abs(Vector3.Dot(eb[0], axis)) + b.h.y * Mathf.Abs(Vector3.Dot(eb[1], axis)) + b.h.z * Mathf.Abs(Vector3.Dot(eb[2], axis));
                float dist = Vector3.Dot(t, axis);
                float overlap = ra + rb - Mathf.Abs(dist);
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; dir = dist >= 0f ? axis : -axis; }
            }
            return true;
        }
    }
}
