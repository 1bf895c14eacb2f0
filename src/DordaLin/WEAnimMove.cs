using UnityEngine;

namespace DordaLin
{
    // Read-only vault/movement collision queries. The mask leaves out the body layer and what it ignores.
    public static class WEAnimMove
    {
        /// <summary>
        /// Zero means the mask is not yet built.
        /// </summary>
        static int mask;
        // 24 is enough for roof lips, hulls, barriers, decals, and masked cover containers (wall/wood/metal).
        // A ray or sphere usually stops at the first plausible hit; the wider buffer is the occluded worst case.
        static readonly RaycastHit[] rh = new RaycastHit[24];
        internal static readonly RaycastHit[] rhDbg = new RaycastHit[24];
        // 64 hits before falling back to RaycastAll.
        static readonly RaycastHit[] rhAll = new RaycastHit[64];
        // Bone lookups are cached per body so a probe does not call GetComponent every time.
        static readonly System.Collections.Generic.Dictionary<Rigidbody, WEBone> boneOf =
            new System.Collections.Generic.Dictionary<Rigidbody, WEBone>(new RefEq());
        /// <summary>
        /// Compares by reference and hashes by object identity, bypassing Unity's overloaded ==, so
        /// a destroyed body still finds its own entry.
        /// </summary>
        sealed class RefEq : System.Collections.Generic.IEqualityComparer<Rigidbody>
        {
            public bool Equals(Rigidbody a, Rigidbody b) { return (object)a == (object)b; }
            public int GetHashCode(Rigidbody r) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(r); }
        }

        public static int Mask
        {
            get
            {
                // Built once; later changes to the layer collision matrix are not picked up. Layer
                // 0 is always added, so the mask never returns to 0 and is never rebuilt.
                if (mask == 0)
                {
                    for (int i = 0; i < 32; i++)
                        if (i != 8 && !Physics.GetIgnoreLayerCollision(8, i)) mask |= 1 << i;
                    mask |= 1;
                }
                return mask;
            }
        }

        // Nearest solid obstacle that is not one of ourselves.
        static bool Pick(int n, WESkeleton own, out RaycastHit best, bool floor = false)
        {
            // Skips triggers, cast-origin overlaps, any body carrying a WEBone, and non-kinematic
            // bodies under 60 kg. With floor set, surfaces within about 14.5° of vertical
            // (|normal.y| < 0.25) are skipped.
            best = default(RaycastHit);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = rh[i];
                var col = h.collider;
                if (!col || col.isTrigger) continue;
                // An overlap at the cast origin reports distance 0 and point (0,0,0).
                if (h.distance <= 0f && h.point == Vector3.zero) continue;
                var rb = col.attachedRigidbody;
                if (rb && (BoneOf(rb) || (!rb.isKinematic && rb.mass < 60f))) continue;
                if (floor && Mathf.Abs(h.normal.y) < 0.25f) continue;
                if (h.distance < nearest) { nearest = h.distance; best = h; }
            }
            return nearest < float.MaxValue;
        }

        // Nearest acceptable static hit along a ray. The caller's own body and loose clutter never
        // stop the probe.
        public static bool Ray(Vector3 o, Vector3 dir, float len, WESkeleton own, out RaycastHit h, bool floor = true)
        {
            // Most probes are settled by the first hit; only when that one is rejected are all hits along the ray checked.
            if (Physics.Raycast(o, dir, out h, len, Mask, QueryTriggerInteraction.Ignore) && Good(h, floor)) return true;
            // Non-alloc results are unordered, so the nearest one is searched for. A full buffer
            // may have been truncated, so the ray is redone with RaycastAll, which allocates.
            var all = rhAll;
            int n = Physics.RaycastNonAlloc(o, dir, all, len, Mask, QueryTriggerInteraction.Ignore);
            if (n >= all.Length) { all = Physics.RaycastAll(o, dir, len, Mask, QueryTriggerInteraction.Ignore); n = all.Length; }
            float best = float.MaxValue; bool found = false;
            for (int j = 0; j < n; j++)
            {
                var hit = all[j]; if (!Good(hit, floor)) continue;
                if (hit.distance < best) { best = hit.distance; h = hit; found = true; }
            }
            return found;
        }
        /// <summary>
        /// Null results are cached too, so bodies without a bone aren't queried again. The whole
        /// cache is dropped once it passes 4096 entries.
        /// </summary>
        internal static WEBone BoneOf(Rigidbody rb) { WEBone b; if (boneOf.TryGetValue(rb,out b)) return b;
            if (boneOf.Count>4096) boneOf.Clear();
            b = rb.GetComponent<WEBone>(); boneOf[rb]=b; return b; }
        /// <summary>
        /// Same acceptance rules as Pick.
        /// </summary>
        static bool Good(RaycastHit h, bool floor)
        {
            var col = h.collider; if (!col || col.isTrigger) return false;
            var rb = col.attachedRigidbody;
            if (rb && (BoneOf(rb) || (!rb.isKinematic && rb.mass < 60f))) return false;
            if (floor && Mathf.Abs(h.normal.y) < 0.25f) return false;
            return true;
        }

        /// <summary>
        /// Sphere hits must pass the floor test. If none do, a ray along the centre reaching len +
        /// r, the sphere's far edge, is tried, also with the floor test.
        /// </summary>
        public static bool Sphere(Vector3 o, float r, Vector3 dir, float len, WESkeleton own, out RaycastHit h)
        {
            int n = Physics.SphereCastNonAlloc(o, r, dir, rh, len, Mask, QueryTriggerInteraction.Ignore);
            return Pick(n, own, out h, true) || Ray(o, dir, len + r, own, out h);
        }

        /// <summary>
        /// No floor test and no ray fallback.
        /// </summary>
        public static bool Capsule(Vector3 a, Vector3 b, float r, Vector3 dir, float len, WESkeleton own, out RaycastHit h)
        {
            int n = Physics.CapsuleCastNonAlloc(a, b, r, dir, rh, len, Mask, QueryTriggerInteraction.Ignore);
            return Pick(n, own, out h);
        }

        internal static CapsuleCollider probe;
        // Reused, hidden probe collider; DontDestroyOnLoad keeps it alive across level loads.
        internal static CapsuleCollider Probe()
        {
            if (probe) return probe;
            // Layer 2 is Unity's Ignore Raycast layer. The collider starts disabled and stands
            // upright along Y.
            var go = new GameObject("WE move probe") { layer = 2, hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            probe = go.AddComponent<CapsuleCollider>(); probe.direction = 1; probe.enabled = false;
            return probe;
        }

        /// <summary>
        /// Two-bone solve: returns the middle joint for segments l1 from a and l2 to c, bent toward
        /// pole. With l1 = l2 = 0.4 and c 0.4 away, the joint sits 0.2 along the line and about
        /// 0.346 out from it.
        /// </summary>
        public static Vector3 Bend(Vector3 a, Vector3 c, float l1, float l2, Vector3 pole)
        {
            Vector3 v = c - a;
            // Clamped so a triangle always exists, never fully folded or fully straight.
            float d = Mathf.Clamp(v.magnitude, Mathf.Abs(l1 - l2) + 0.01f, l1 + l2 - 0.001f);
            Vector3 u = v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.down;
            Vector3 n = Vector3.ProjectOnPlane(pole - a, u);
            // A pole on the line falls back to forward.
            if (n.sqrMagnitude < 1e-6f) n = Vector3.ProjectOnPlane(Vector3.forward, u);
            n.Normalize();
            float along = (d * d + l1 * l1 - l2 * l2) / (2f * d);
            // Max guards against a small negative from rounding.
            return a + u * along + n * Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
        }
        public static bool Enabled = true;
        internal static readonly Collider[] hits = new Collider[16];
    }
}
