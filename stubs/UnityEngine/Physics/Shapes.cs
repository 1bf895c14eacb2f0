// Stand-in for the geometry of Unity's physics scene (PhysX shapes), internal.
// Colliders as world-space spheres, capsules, oriented boxes and triangle meshes (with a tree),
// and the ray, sweep, overlap and closest-point math that the queries and the step use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Geo answers each query for one Shape at a time by switching on its kind. Spheres and
    /// capsules reduce to segment-and-radius math, boxes to slab tests in their own axes, and
    /// sphere sweeps to rays against the shape grown by the sweep radius. Mesh queries move the ray
    /// or query box into mesh space through inv, gather candidate triangles from MeshData's tree,
    /// then test them in world space through m, flipping normals by the sign of det. MeshData is
    /// baked once per unchanged Mesh. Tree walks share one per-thread stack, and mesh queries share
    /// one per-thread triangle list, so a caller must be done with the list before the next such
    /// call.
    /// </summary>
    internal enum ShapeKind : byte { None, Sphere, Capsule, Box, Mesh }

    // One collider placed in the world. Capsules are a segment a-b with a radius (a sphere is a
    // capsule with a == b for most of the math); boxes have unit axes and half extents; meshes
    // keep their local triangles and the matrices to and from the world.
    internal struct Shape
    {
        public ShapeKind kind;
        public Vector3 c;
        public Vector3 a, b;
        public float r;
        public Vector3 ax, ay, az;
        public Vector3 h;
        public Matrix4x4 m, inv;
        public float det;
        public MeshData mesh;

        public Bounds WorldBounds()
        {
            switch (kind)
            {
                case ShapeKind.Sphere: return new Bounds(c, new Vector3(2f * r, 2f * r, 2f * r));
                case ShapeKind.Capsule:
                    {
                        var mn = Vector3.Min(a, b) - new Vector3(r, r, r);
                        var mx = Vector3.Max(a, b) + new Vector3(r, r, r);
                        return new Bounds((mn + mx) * 0.5f, mx - mn);
                    }
                case ShapeKind.Box:
                    {
                        var e = new Vector3(
                            Mathf.Abs(ax.x) * h.x + Mathf.Abs(ay.x) * h.y + Mathf.Abs(az.x) * h.z,
                            Mathf.Abs(ax.y) * h.x + Mathf.Abs(ay.y) * h.y + Mathf.Abs(az.y) * h.z,
                            Mathf.Abs(ax.z) * h.x + Mathf.Abs(ay.z) * h.y + Mathf.Abs(az.z) * h.z);
                        return new Bounds(c, e * 2f);
                    }
                case ShapeKind.Mesh:
                    if (mesh == null || mesh.triCount == 0) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                    return Geo.TransformBounds(m, mesh.min, mesh.max);
            }
            return new Bounds(c, Vector3.zero);
        }
    }

    internal static class Geo
    {
        internal const float Eps = 1e-7f;

        internal static Bounds TransformBounds(Matrix4x4 m, Vector3 mn, Vector3 mx)
        {
            var ctr = m.MultiplyPoint3x4((mn + mx) * 0.5f);
            var e = (mx - mn) * 0.5f;
            var ext = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(ctr, ext * 2f);
        }

        internal static Vector3 Column(Matrix4x4 m, int i)
            => i == 0 ? new Vector3(m.m00, m.m10, m.m20) : i == 1 ? new Vector3(m.m01, m.m11, m.m21) : new Vector3(m.m02, m.m12, m.m22);

        // ---------- closest points ----------
        internal static float SegParam(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < Eps) return 0f;
            return Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b) => a + (b - a) * SegParam(p, a, b);

        // Closest points of segments p1-q1 and p2-q2; returns the squared distance.
        internal static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= Eps && e <= Eps) { c1 = p1; c2 = p2; return (c1 - c2).sqrMagnitude; }
            if (a <= Eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > Eps * a * e ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // Closest points between a segment and a triangle; returns the squared distance.
        internal static float SegTri(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSeg, out Vector3 onTri)
        {
            if (RayTri(p, q - p, a, b, c, false, out float t, out _, out _) && t <= 1f)
            {
                onSeg = onTri = p + (q - p) * t;
                return 0f;
            }
            onTri = ClosestOnTriangle(p, a, b, c); onSeg = p;
            float best = (onTri - p).sqrMagnitude;
            var t2 = ClosestOnTriangle(q, a, b, c);
            float d = (t2 - q).sqrMagnitude;
            if (d < best) { best = d; onTri = t2; onSeg = q; }
            d = SegSeg(p, q, a, b, out var s1, out var s2); if (d < best) { best = d; onSeg = s1; onTri = s2; }
            d = SegSeg(p, q, b, c, out s1, out s2); if (d < best) { best = d; onSeg = s1; onTri = s2; }
            d = SegSeg(p, q, c, a, out s1, out s2); if (d < best) { best = d; onSeg = s1; onTri = s2; }
            return best;
        }

        // Point in box frame, clamped.
        internal static Vector3 ClosestOnBox(in Shape s, Vector3 p, out bool inside)
        {
            var d = p - s.c;
            float x = Vector3.Dot(d, s.ax), y = Vector3.Dot(d, s.ay), z = Vector3.Dot(d, s.az);
            inside = Mathf.Abs(x) <= s.h.x && Mathf.Abs(y) <= s.h.y && Mathf.Abs(z) <= s.h.z;
            x = Mathf.Clamp(x, -s.h.x, s.h.x); y = Mathf.Clamp(y, -s.h.y, s.h.y); z = Mathf.Clamp(z, -s.h.z, s.h.z);
            return s.c + s.ax * x + s.ay * y + s.az * z;
        }

        // Closest points of a segment and a box (the distance along the segment is convex, so a
        // golden-section search finds it). Returns the squared distance.
        internal static float SegBox(in Shape s, Vector3 p, Vector3 q, out Vector3 onSeg, out Vector3 onBox)
        {
            if ((q - p).sqrMagnitude < Eps)
            {
                onSeg = p; onBox = ClosestOnBox(s, p, out _);
                return (onBox - p).sqrMagnitude;
            }
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = BoxSqr(s, p + (q - p) * x1), f2 = BoxSqr(s, p + (q - p) * x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxSqr(s, p + (q - p) * x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxSqr(s, p + (q - p) * x2); }
            }
            float best = (lo + hi) * 0.5f;
            float fb = BoxSqr(s, p + (q - p) * best), f0 = BoxSqr(s, p), fq = BoxSqr(s, q);
            if (f0 < fb) { best = 0f; fb = f0; }
            if (fq < fb) { best = 1f; fb = fq; }
            onSeg = p + (q - p) * best;
            onBox = ClosestOnBox(s, onSeg, out _);
            return fb;
        }
        static float BoxSqr(in Shape s, Vector3 p) => (ClosestOnBox(s, p, out _) - p).sqrMagnitude;

        // ---------- rays (direction d need not be unit; t is in units of d) ----------
        internal static bool RayTri(Vector3 o, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2, bool cullBack, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 e1 = v1 - v0, e2 = v2 - v0;
            var pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            // Front faces (clockwise as Unity winds them) have normal Cross(e1, e2); a ray meets a
            // front face when it runs against that normal, that is when det > 0.
            if (cullBack ? det < 1e-12f : Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var tv = o - v0;
            u = Vector3.Dot(tv, pv) * inv;
            // A small margin so that a ray through a shared edge or corner meets one of the triangles.
            const float edge = 1e-5f;
            if (u < -edge || u > 1f + edge) return false;
            var qv = Vector3.Cross(tv, e1);
            v = Vector3.Dot(d, qv) * inv;
            if (v < -edge || u + v > 1f + edge) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f;
        }

        // 0 miss, 1 hit, 2 the origin is inside. d is a unit vector.
        internal static int RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            var oc = o - c;
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return 2;
            float b = Vector3.Dot(oc, d);
            if (b > 0f) return 0;
            float disc = b * b - cc;
            if (disc < 0f) return 0;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f) t = 0f;
            return 1;
        }

        internal static int RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var ab = b - a;
            float abab = Vector3.Dot(ab, ab);
            if ((ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r) return 2;
            if (abab < Eps)
            {
                int k = RaySphere(o, d, a, r, out t);
                if (k == 1) n = (o + d * t - a).normalized;
                return k;
            }
            float best = float.PositiveInfinity;
            // Side of the cylinder.
            var ao = o - a;
            float abd = Vector3.Dot(ab, d), abao = Vector3.Dot(ab, ao);
            float qa = abab - abd * abd;
            if (qa > Eps)
            {
                float qb = abab * Vector3.Dot(ao, d) - abao * abd;
                float qc = abab * Vector3.Dot(ao, ao) - abao * abao - r * r * abab;
                float disc = qb * qb - qa * qc;
                if (disc >= 0f)
                {
                    float tt = (-qb - Mathf.Sqrt(disc)) / qa;
                    float y = abao + tt * abd;
                    if (tt >= 0f && y >= 0f && y <= abab) { best = tt; n = (ao + d * tt - ab * (y / abab)) / r; }
                }
            }
            // End spheres.
            if (RaySphere(o, d, a, r, out float ts) == 1 && ts < best) { best = ts; n = (o + d * ts - a).normalized; }
            if (RaySphere(o, d, b, r, out ts) == 1 && ts < best) { best = ts; n = (o + d * ts - b).normalized; }
            if (float.IsPositiveInfinity(best)) return 0;
            t = best; n = n.normalized;
            return 1;
        }

        internal static int RayBox(Vector3 o, Vector3 d, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, Vector3 h, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var p = o - c;
            float ox = Vector3.Dot(p, ax), oy = Vector3.Dot(p, ay), oz = Vector3.Dot(p, az);
            if (Mathf.Abs(ox) <= h.x && Mathf.Abs(oy) <= h.y && Mathf.Abs(oz) <= h.z) return 2;
            float dx = Vector3.Dot(d, ax), dy = Vector3.Dot(d, ay), dz = Vector3.Dot(d, az);
            float tmin = 0f, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            if (!Slab(ox, dx, h.x, 0, ref tmin, ref tmax, ref axis, ref sign)) return 0;
            if (!Slab(oy, dy, h.y, 1, ref tmin, ref tmax, ref axis, ref sign)) return 0;
            if (!Slab(oz, dz, h.z, 2, ref tmin, ref tmax, ref axis, ref sign)) return 0;
            if (axis < 0) return 0;
            t = tmin;
            n = (axis == 0 ? ax : axis == 1 ? ay : az) * sign;
            return 1;
        }
        static bool Slab(float o, float d, float h, int i, ref float tmin, ref float tmax, ref int axis, ref float sign)
        {
            if (Mathf.Abs(d) < 1e-12f) return o >= -h && o <= h;
            float inv = 1f / d;
            float t1 = (-h - o) * inv, t2 = (h - o) * inv;
            float s = -1f;
            if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1f; }
            if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        // Slab test of a ray against an AABB given as min/max.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool RayAabb(float ox, float oy, float oz, float ix, float iy, float iz,
            float minx, float miny, float minz, float maxx, float maxy, float maxz, float tmax)
        {
            float tmn = float.NegativeInfinity, tmx = float.PositiveInfinity;
            if (!Slab(ox, ix, minx, maxx, ref tmn, ref tmx) || !Slab(oy, iy, miny, maxy, ref tmn, ref tmx)
                || !Slab(oz, iz, minz, maxz, ref tmn, ref tmx)) return false;
            return tmx >= Math.Max(tmn, 0f) && tmn <= tmax;
        }
        // One axis of the box: a ray parallel to it is inside the slab or misses (no 0 * infinity).
        static bool Slab(float o, float inv, float mn, float mx, ref float tmn, ref float tmx)
        {
            if (float.IsInfinity(inv)) return o >= mn && o <= mx;
            float t1 = (mn - o) * inv, t2 = (mx - o) * inv;
            tmn = Math.Max(tmn, Math.Min(t1, t2)); tmx = Math.Min(tmx, Math.Max(t1, t2));
            return true;
        }
        internal static float SafeInv(float d) => d == 0f ? float.PositiveInfinity : 1f / d;

        // ---------- queries on a shape ----------
        // A ray (unit d) against a shape; rays that start inside a solid shape do not hit it.
        internal static bool Raycast(in Shape s, Vector3 o, Vector3 d, float maxT, bool backfaces,
            out float t, out Vector3 n, out int tri, out Vector3 bary)
        {
            tri = -1; bary = Vector3.zero; n = Vector3.zero; t = 0f;
            int k;
            switch (s.kind)
            {
                case ShapeKind.Sphere:
                    k = RaySphere(o, d, s.c, s.r, out t);
                    if (k != 1 || t > maxT) return false;
                    n = (o + d * t - s.c).normalized;
                    return true;
                case ShapeKind.Capsule:
                    k = RayCapsule(o, d, s.a, s.b, s.r, out t, out n);
                    return k == 1 && t <= maxT;
                case ShapeKind.Box:
                    k = RayBox(o, d, s.c, s.ax, s.ay, s.az, s.h, out t, out n);
                    return k == 1 && t <= maxT;
                case ShapeKind.Mesh:
                    return RayMesh(s, o, d, maxT, backfaces, out t, out n, out tri, out bary);
            }
            return false;
        }

        static bool RayMesh(in Shape s, Vector3 o, Vector3 d, float maxT, bool backfaces,
            out float t, out Vector3 n, out int tri, out Vector3 bary)
        {
            n = Vector3.zero; bary = Vector3.zero;
            var md = s.mesh;
            t = 0f; tri = -1;
            if (md == null || md.triCount == 0) return false;
            var lo = s.inv.MultiplyPoint3x4(o);
            var ld = s.inv.MultiplyVector(d);
            if (!md.Raycast(lo, ld, maxT, !backfaces, out t, out tri, out float u, out float v)) return false;
            var v0 = s.m.MultiplyPoint3x4(md.v[md.tri[tri * 3]]);
            var v1 = s.m.MultiplyPoint3x4(md.v[md.tri[tri * 3 + 1]]);
            var v2 = s.m.MultiplyPoint3x4(md.v[md.tri[tri * 3 + 2]]);
            n = Vector3.Cross(v1 - v0, v2 - v0).normalized * Mathf.Sign(s.det);
            if (Vector3.Dot(n, d) > 0f) n = -n;   // a back face seen from behind reports the side the ray came from
            bary = new Vector3(1f - u - v, u, v);
            return true;
        }

        // Sweeps a sphere (centre o, radius R, unit direction d) against a shape.
        // 0 miss, 1 hit (t, normal of the surface, point on it), 2 overlapping at the start.
        // In contact mode (the rigidbody step) a start overlap that moves further in is a hit at
        // t = 0 with the normal pushing out, and one that moves out is no hit.
        internal static int SphereCast(in Shape s, Vector3 o, Vector3 d, float R, float maxT, bool backfaces, bool contact,
            out float t, out Vector3 n, out Vector3 point, out int tri)
        {
            t = 0f; n = Vector3.zero; point = Vector3.zero; tri = -1;
            int k = 0;
            switch (s.kind)
            {
                case ShapeKind.Sphere:
                    k = RaySphere(o, d, s.c, s.r + R, out t);
                    if (k == 1)
                    {
                        if (t > maxT) return 0;
                        n = (o + d * t - s.c).normalized;
                        point = s.c + n * s.r;
                    }
                    break;
                case ShapeKind.Capsule:
                    k = RayCapsule(o, d, s.a, s.b, s.r + R, out t, out n);
                    if (k == 1)
                    {
                        if (t > maxT) return 0;
                        point = o + d * t - n * R;
                    }
                    break;
                case ShapeKind.Box:
                    k = SweepBox(s, o, d, R, out t, out n);
                    if (k == 1)
                    {
                        if (t > maxT) return 0;
                        point = ClosestOnBox(s, o + d * t, out _);
                    }
                    break;
                case ShapeKind.Mesh:
                    return SweepMesh(s, o, d, R, maxT, backfaces, contact, out t, out n, out point, out tri);
            }
            if (k == 2 && contact) return Touch(s, o, d, out t, out n, out point);
            return k;
        }
        static int Touch(in Shape s, Vector3 o, Vector3 d, out float t, out Vector3 n, out Vector3 point)
        {
            t = 0f;
            point = ClosestPoint(s, o);
            var away = o - point;
            n = Vector3.zero;
            if (away.sqrMagnitude < 1e-10f) return 0;     // the centre is inside: let it out
            n = away.normalized;
            return Vector3.Dot(d, n) < 0f ? 1 : 0;
        }

        // The Minkowski sum of a box and a sphere: three boxes grown along one axis each, and the
        // twelve edge capsules.
        static int SweepBox(in Shape s, Vector3 o, Vector3 d, float R, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            var cp = ClosestOnBox(s, o, out bool inside);
            if (inside || (cp - o).sqrMagnitude <= R * R) return 2;
            if (R <= 0f) return RayBox(o, d, s.c, s.ax, s.ay, s.az, s.h, out t, out n);
            float best = float.PositiveInfinity;
            Vector3 bn = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                var hh = s.h;
                hh[i] += R;
                if (RayBox(o, d, s.c, s.ax, s.ay, s.az, hh, out float tt, out var nn) == 1 && tt < best) { best = tt; bn = nn; }
            }
            Span<Vector3> axes = stackalloc Vector3[3] { s.ax, s.ay, s.az };
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        var mid = s.c + axes[j] * (sj * s.h[j]) + axes[k] * (sk * s.h[k]);
                        var e = axes[i] * s.h[i];
                        if (RayCapsule(o, d, mid - e, mid + e, R, out float tt, out var nn) == 1 && tt < best) { best = tt; bn = nn; }
                    }
            }
            if (float.IsPositiveInfinity(best)) return 0;
            t = best; n = bn;
            return 1;
        }

        [ThreadStatic] static List<int> triScratch;
        internal static List<int> TriScratch() => triScratch ??= new List<int>();

        static int SweepMesh(in Shape s, Vector3 o, Vector3 d, float R, float maxT, bool backfaces, bool contact,
            out float t, out Vector3 n, out Vector3 point, out int tri)
        {
            t = 0f; n = Vector3.zero; point = Vector3.zero; tri = -1;
            var md = s.mesh;
            if (md == null || md.triCount == 0) return 0;
            if (R <= 0f && !contact)
            {
                if (!RayMesh(s, o, d, maxT, backfaces, out t, out n, out tri, out _)) return 0;
                point = o + d * t;
                return 1;
            }
            var end = o + d * maxT;
            var wmin = Vector3.Min(o, end) - new Vector3(R, R, R);
            var wmax = Vector3.Max(o, end) + new Vector3(R, R, R);
            var list = TriScratch();
            list.Clear();
            var lb = TransformBounds(s.inv, wmin, wmax);
            md.Overlap(lb.min, lb.max, list);
            float best = float.PositiveInfinity;
            bool overlap = false;
            foreach (int i in list)
            {
                var v0 = s.m.MultiplyPoint3x4(md.v[md.tri[i * 3]]);
                var v1 = s.m.MultiplyPoint3x4(md.v[md.tri[i * 3 + 1]]);
                var v2 = s.m.MultiplyPoint3x4(md.v[md.tri[i * 3 + 2]]);
                var fn = Vector3.Cross(v1 - v0, v2 - v0);
                if (fn.sqrMagnitude < 1e-14f) continue;
                fn = fn.normalized * Mathf.Sign(s.det);
                var cp = ClosestOnTriangle(o, v0, v1, v2);
                if ((cp - o).sqrMagnitude <= R * R)
                {
                    if (!contact) { overlap = true; continue; }
                    var away = o - cp;
                    if (away.sqrMagnitude < 1e-10f) away = Vector3.Dot(d, fn) < 0f ? fn : -fn;
                    if (Vector3.Dot(d, away) < 0f && 0f < best) { best = 0f; n = away.normalized; tri = i; }
                    continue;
                }
                if (!backfaces && Vector3.Dot(fn, d) > 0f) continue;
                int k = SweepTri(o, d, R, v0, v1, v2, fn, out float tt, out var nn);
                if (k == 1 && tt <= maxT && tt < best) { best = tt; n = nn; tri = i; }
            }
            if (overlap) return 2;
            if (!float.IsPositiveInfinity(best))
            {
                t = best;
                var v0 = s.m.MultiplyPoint3x4(md.v[md.tri[tri * 3]]);
                var v1 = s.m.MultiplyPoint3x4(md.v[md.tri[tri * 3 + 1]]);
                var v2 = s.m.MultiplyPoint3x4(md.v[md.tri[tri * 3 + 2]]);
                point = ClosestOnTriangle(o + d * t, v0, v1, v2);
                return 1;
            }
            return 0;
        }

        // A sphere swept against one triangle: the triangle's two faces pushed out by R, and the
        // capsules around its edges.
        internal static int SweepTri(Vector3 o, Vector3 d, float R, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 fn, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            float best = float.PositiveInfinity;
            var off = fn * R;
            if (RayTri(o, d, v0 + off, v1 + off, v2 + off, false, out float tt, out _, out _) && tt < best) { best = tt; n = fn; }
            if (RayTri(o, d, v0 - off, v1 - off, v2 - off, false, out tt, out _, out _) && tt < best) { best = tt; n = -fn; }
            if (RayCapsule(o, d, v0, v1, R, out tt, out var nn) == 1 && tt < best) { best = tt; n = nn; }
            if (RayCapsule(o, d, v1, v2, R, out tt, out nn) == 1 && tt < best) { best = tt; n = nn; }
            if (RayCapsule(o, d, v2, v0, R, out tt, out nn) == 1 && tt < best) { best = tt; n = nn; }
            if (float.IsPositiveInfinity(best)) return 0;
            t = best;
            return 1;
        }

        // Closest points between a segment p-q (a capsule core or a point) and a shape's surface
        // or solid. Returns the squared distance (0 when they touch or the core is inside).
        internal static float SegmentToShape(in Shape s, Vector3 p, Vector3 q, out Vector3 onSeg, out Vector3 onShape)
        {
            switch (s.kind)
            {
                case ShapeKind.Sphere:
                    {
                        onSeg = ClosestOnSegment(s.c, p, q);
                        var dv = onSeg - s.c; float l = dv.magnitude;
                        if (l <= s.r) { onShape = onSeg; return 0f; }
                        onShape = s.c + dv * (s.r / l);
                        return (l - s.r) * (l - s.r);
                    }
                case ShapeKind.Capsule:
                    {
                        SegSeg(p, q, s.a, s.b, out onSeg, out var core);
                        var dv = onSeg - core; float l = dv.magnitude;
                        if (l <= s.r) { onShape = onSeg; return 0f; }
                        onShape = core + dv * (s.r / l);
                        return (l - s.r) * (l - s.r);
                    }
                case ShapeKind.Box:
                    return SegBox(s, p, q, out onSeg, out onShape);
            }
            // Meshes go through SegmentToMesh, which needs a reach.
            onSeg = p; onShape = p;
            return float.PositiveInfinity;
        }

        // Segment to mesh within a reach: only triangles whose boxes come within reach are tested.
        internal static float SegmentToMesh(in Shape s, Vector3 p, Vector3 q, float reach, out Vector3 onSeg, out Vector3 onShape, out Vector3 faceNormal)
            => SegmentToMesh(s, p, q, reach, false, out onSeg, out onShape, out faceNormal);
        // With anyWithin, stops at the first triangle within reach.
        internal static float SegmentToMesh(in Shape s, Vector3 p, Vector3 q, float reach, bool anyWithin, out Vector3 onSeg, out Vector3 onShape, out Vector3 faceNormal)
        {
            onSeg = p; onShape = p; faceNormal = Vector3.up;
            var md = s.mesh;
            if (md == null || md.triCount == 0) return float.PositiveInfinity;
            var wmin = Vector3.Min(p, q) - new Vector3(reach, reach, reach);
            var wmax = Vector3.Max(p, q) + new Vector3(reach, reach, reach);
            var lb = TransformBounds(s.inv, wmin, wmax);
            var list = TriScratch();
            list.Clear();
            md.Overlap(lb.min, lb.max, list);
            float best = float.PositiveInfinity;
            foreach (int i in list)
            {
                var v0 = s.m.MultiplyPoint3x4(md.v[md.tri[i * 3]]);
                var v1 = s.m.MultiplyPoint3x4(md.v[md.tri[i * 3 + 1]]);
                var v2 = s.m.MultiplyPoint3x4(md.v[md.tri[i * 3 + 2]]);
                float d = SegTri(p, q, v0, v1, v2, out var a, out var b);
                if (d < best)
                {
                    best = d; onSeg = a; onShape = b;
                    faceNormal = Vector3.Cross(v1 - v0, v2 - v0).normalized * Mathf.Sign(s.det);
                    if (anyWithin && d <= reach * reach) break;
                }
            }
            return best;
        }

        // Does a capsule (segment p-q with radius r; a sphere when p == q) touch the shape?
        internal static bool Overlaps(in Shape s, Vector3 p, Vector3 q, float r)
        {
            if (s.kind == ShapeKind.Mesh) return SegmentToMesh(s, p, q, r, true, out _, out _, out _) <= r * r;
            return SegmentToShape(s, p, q, out _, out _) <= r * r;
        }

        // Closest point of a shape to a point (the point itself when inside a solid shape).
        internal static Vector3 ClosestPoint(in Shape s, Vector3 p)
        {
            switch (s.kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                case ShapeKind.Box:
                    SegmentToShape(s, p, p, out _, out var on);
                    return on;
                case ShapeKind.Mesh:
                    {
                        float reach = 1f;
                        var bb = s.WorldBounds();
                        reach = Mathf.Max(reach, Mathf.Sqrt(bb.SqrDistance(p)) + bb.size.magnitude);
                        return SegmentToMesh(s, p, p, reach, out _, out var q, out _) < float.PositiveInfinity ? q : p;
                    }
            }
            return p;
        }
    }

    // A mesh collider's baked triangles with a bounding-volume tree, in the mesh's own space.
    internal sealed class MeshData
    {
        internal Vector3[] v;
        internal int[] tri;
        internal int triCount;
        internal Vector3 min, max;
        // Tree: per node its box, and either two children or a run of triangles in `order`.
        float[] nb;          // 6 floats per node
        int[] left, start, count;
        int[] order;
        int nodes;

        static readonly ConditionalWeakTable<Mesh, MeshData> cache = new ConditionalWeakTable<Mesh, MeshData>();

        // Bakes a mesh as Unity does when a MeshCollider's sharedMesh is set; shared by colliders
        // that use the same unchanged mesh.
        internal static MeshData Bake(Mesh mesh)
        {
            if (mesh == null) return null;
            var verts = mesh.vertices ?? new Vector3[0];
            var tris = mesh.triangles ?? new int[0];
            if (cache.TryGetValue(mesh, out var old) && Same(old, verts, tris)) return old;
            var md = new MeshData(verts, tris);
            cache.AddOrUpdate(mesh, md);
            return md;
        }
        static bool Same(MeshData md, Vector3[] verts, int[] tris)
        {
            if (md.v.Length != verts.Length || md.tri.Length != tris.Length) return false;
            for (int i = 0; i < verts.Length; i++) if (md.v[i] != verts[i]) return false;
            for (int i = 0; i < tris.Length; i++) if (md.tri[i] != tris[i]) return false;
            return true;
        }

        internal MeshData(Vector3[] verts, int[] tris)
        {
            v = (Vector3[])verts.Clone();
            tri = (int[])tris.Clone();
            triCount = tri.Length / 3;
            Build();
        }

        // Triangles keep their indices (as RaycastHit.triangleIndex reports them); those that
        // point past the vertices are left out of the tree.
        void Build()
        {
            var valid = new List<int>(triCount);
            for (int i = 0; i < triCount; i++)
            {
                int a = tri[i * 3], b = tri[i * 3 + 1], c = tri[i * 3 + 2];
                if ((uint)a < (uint)v.Length && (uint)b < (uint)v.Length && (uint)c < (uint)v.Length) valid.Add(i);
            }
            int n = valid.Count;
            order = valid.ToArray();
            var cen = new Vector3[triCount];
            var tmin = new Vector3[triCount];
            var tmax = new Vector3[triCount];
            min = max = Vector3.zero;
            for (int k = 0; k < n; k++)
            {
                int i = order[k];
                var a = v[tri[i * 3]]; var b = v[tri[i * 3 + 1]]; var c = v[tri[i * 3 + 2]];
                tmin[i] = Vector3.Min(a, Vector3.Min(b, c));
                tmax[i] = Vector3.Max(a, Vector3.Max(b, c));
                cen[i] = (tmin[i] + tmax[i]) * 0.5f;
                if (k == 0) { min = tmin[i]; max = tmax[i]; }
                else { min = Vector3.Min(min, tmin[i]); max = Vector3.Max(max, tmax[i]); }
            }
            int cap = Math.Max(1, 2 * n);
            nb = new float[cap * 6]; left = new int[cap]; start = new int[cap]; count = new int[cap];
            nodes = 0;
            if (n == 0) { triCount = 0; return; }
            var stack = new Stack<(int node, int s, int c)>();
            int root = NewNode();
            stack.Push((root, 0, n));
            while (stack.Count > 0)
            {
                var (node, s, c) = stack.Pop();
                Vector3 bmin = tmin[order[s]], bmax = tmax[order[s]];
                Vector3 cmin = cen[order[s]], cmax = cmin;
                for (int i = s + 1; i < s + c; i++)
                {
                    int k = order[i];
                    bmin = Vector3.Min(bmin, tmin[k]); bmax = Vector3.Max(bmax, tmax[k]);
                    cmin = Vector3.Min(cmin, cen[k]); cmax = Vector3.Max(cmax, cen[k]);
                }
                int o6 = node * 6;
                nb[o6] = bmin.x; nb[o6 + 1] = bmin.y; nb[o6 + 2] = bmin.z; nb[o6 + 3] = bmax.x; nb[o6 + 4] = bmax.y; nb[o6 + 5] = bmax.z;
                var ext = cmax - cmin;
                if (c <= 4 || ext.sqrMagnitude < 1e-12f) { left[node] = -1; start[node] = s; count[node] = c; continue; }
                int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                float split = (cmin[axis] + cmax[axis]) * 0.5f;
                int lo = s, hi = s + c - 1;
                while (lo <= hi)
                {
                    if (cen[order[lo]][axis] < split) lo++;
                    else { int t = order[lo]; order[lo] = order[hi]; order[hi] = t; hi--; }
                }
                int nl = lo - s;
                if (nl == 0 || nl == c) nl = c / 2;
                int l = NewNode(), r = NewNode();
                left[node] = l; start[node] = r; count[node] = 0;
                stack.Push((l, s, nl));
                stack.Push((r, s + nl, c - nl));
            }
        }
        int NewNode() { return nodes++; }

        [ThreadStatic] static int[] stackBuf;

        // Nearest triangle hit by a local ray (t in units of d).
        internal bool Raycast(Vector3 o, Vector3 d, float maxT, bool cullBack, out float bestT, out int bestTri, out float bu, out float bv)
        {
            bestT = maxT; bestTri = -1; bu = bv = 0f;
            if (triCount == 0) return false;
            float ix = Geo.SafeInv(d.x), iy = Geo.SafeInv(d.y), iz = Geo.SafeInv(d.z);
            var st = stackBuf ??= new int[128];
            int sp = 0;
            st[sp++] = 0;
            while (sp > 0)
            {
                int node = st[--sp];
                int o6 = node * 6;
                if (!Geo.RayAabb(o.x, o.y, o.z, ix, iy, iz, nb[o6], nb[o6 + 1], nb[o6 + 2], nb[o6 + 3], nb[o6 + 4], nb[o6 + 5], bestT)) continue;
                if (left[node] < 0)
                {
                    for (int i = start[node], e = start[node] + count[node]; i < e; i++)
                    {
                        int k = order[i];
                        if (Geo.RayTri(o, d, v[tri[k * 3]], v[tri[k * 3 + 1]], v[tri[k * 3 + 2]], cullBack, out float t, out float u, out float w) && t <= bestT)
                        { bestT = t; bestTri = k; bu = u; bv = w; }
                    }
                }
                else
                {
                    if (sp + 2 > st.Length) Array.Resize(ref stackBuf, st.Length * 2);
                    st = stackBuf;
                    st[sp++] = left[node]; st[sp++] = start[node];
                }
            }
            return bestTri >= 0;
        }

        // Triangles whose boxes overlap a local box.
        internal void Overlap(Vector3 mn, Vector3 mx, List<int> result)
        {
            if (triCount == 0) return;
            var st = stackBuf ??= new int[128];
            int sp = 0;
            st[sp++] = 0;
            while (sp > 0)
            {
                int node = st[--sp];
                int o6 = node * 6;
                if (nb[o6] > mx.x || nb[o6 + 3] < mn.x || nb[o6 + 1] > mx.y || nb[o6 + 4] < mn.y || nb[o6 + 2] > mx.z || nb[o6 + 5] < mn.z) continue;
                if (left[node] < 0)
                {
                    for (int i = start[node], e = start[node] + count[node]; i < e; i++) result.Add(order[i]);
                }
                else
                {
                    if (sp + 2 > st.Length) Array.Resize(ref stackBuf, st.Length * 2);
                    st = stackBuf;
                    st[sp++] = left[node]; st[sp++] = start[node];
                }
            }
        }
    }
}
