// Stand-in for UnityEngine.Quaternion (Unity engine): plain rotation math as Unity defines it (left-handed, Euler order Z, X, Y).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Quaternion : IEquatable<Quaternion>
    {
        // Two unit quaternions with |dot| above 1 - this are the same rotation.
        const float DotEpsilon = 0.000001f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public Quaternion normalized
        {
            get
            {
                float m = MathF.Sqrt(x * x + y * y + z * z + w * w);
                if (m < Mathf.Epsilon) return identity;
                return new Quaternion(x / m, y / m, z / m, w / m);
            }
        }

        // Euler angles in degrees (each 0..360) such that Euler(eulerAngles) gives this rotation.
        // Worked in double: near a pitch of +-90 the y and z angles are ill-conditioned, and float
        // rounding of the matrix terms there would show as a visible error in the rebuilt rotation.
        public Vector3 eulerAngles
        {
            get
            {
                double qx = x, qy = y, qz = z, qw = w;
                double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
                if (n < 1e-30) return new Vector3(0f, 0f, 0f);
                qx /= n; qy /= n; qz /= n; qw /= n;
                // Rotation matrix terms (R = Ry * Rx * Rz):
                // m12 = -sin(ex), m02 = sin(ey)cos(ex), m22 = cos(ey)cos(ex),
                // m10 = cos(ex)sin(ez), m11 = cos(ex)cos(ez).
                double m12 = 2.0 * (qy * qz - qw * qx);
                double m10 = 2.0 * (qx * qy + qw * qz);
                double m11 = 1.0 - 2.0 * (qx * qx + qz * qz);
                double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
                double ex = Math.Atan2(-m12, cosX), ey, ez;
                if (cosX > 1e-7)
                {
                    double m02 = 2.0 * (qx * qz + qw * qy);
                    double m22 = 1.0 - 2.0 * (qx * qx + qy * qy);
                    ey = Math.Atan2(m02, m22);
                    ez = Math.Atan2(m10, m11);
                }
                else
                {
                    // Gimbal lock (pitch of +-90): y and z turn about the same axis, so put it all in y.
                    double m00 = 1.0 - 2.0 * (qy * qy + qz * qz);
                    double m20 = 2.0 * (qx * qz - qw * qy);
                    ey = Math.Atan2(-m20, m00);
                    ez = 0.0;
                }
                const double toDeg = 180.0 / Math.PI;
                return new Vector3(Wrap360(ex * toDeg), Wrap360(ey * toDeg), Wrap360(ez * toDeg));
            }
            set { this = Euler(value); }
        }

        static float Wrap360(double a)
        {
            a %= 360.0;
            if (a < 0.0) a += 360.0;
            float f = (float)a;
            return f >= 360f ? 0f : f; // a tiny negative angle can round up to 360
        }

        // Rotation by z degrees about Z, then x about X, then y about Y (q = qY * qX * qZ).
        public static Quaternion Euler(float x, float y, float z)
        {
            float hx = x * Mathf.Deg2Rad * 0.5f, hy = y * Mathf.Deg2Rad * 0.5f, hz = z * Mathf.Deg2Rad * 0.5f;
            float sx = MathF.Sin(hx), cx = MathF.Cos(hx);
            float sy = MathF.Sin(hy), cy = MathF.Cos(hy);
            float sz = MathF.Sin(hz), cz = MathF.Cos(hz);
            // qY * qX * qZ expanded.
            return new Quaternion(
                cy * sx * cz + sy * cx * sz,
                sy * cx * cz - cy * sx * sz,
                cy * cx * sz - sy * sx * cz,
                cy * cx * cz + sy * sx * sz);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float m = axis.magnitude;
            if (m < Vector3.NormalizeEpsilon) return identity;
            float h = angle * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(h) / m;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Angle in degrees (0..360) and unit axis of this rotation.
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Quaternion q = normalized;
            float cw = Mathf.Clamp(q.w, -1f, 1f);
            angle = 2f * MathF.Acos(cw) * Mathf.Rad2Deg;
            float s = MathF.Sqrt(MathF.Max(0f, 1f - cw * cw));
            if (s < 1e-6f) axis = new Vector3(1f, 0f, 0f);
            else axis = new Vector3(q.x / s, q.y / s, q.z / s);
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        // Rotation whose +Z points along forward and whose +Y is as close to upwards as possible.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 0.5f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // Quaternion of the rotation matrix whose columns are the orthonormal axes r, u, f.
        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m10 = r.y, m20 = r.z;
            float m01 = u.x, m11 = u.y, m21 = u.z;
            float m02 = f.x, m12 = f.y, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q.normalized;
        }

        // Shortest rotation that turns fromDirection onto toDirection.
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            if (a.sqrMagnitude < 0.5f || b.sqrMagnitude < 0.5f) return identity;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.AnyPerpendicular(a).normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0f);
            }
            Vector3 c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < Mathf.Epsilon) return q;
            float inv = 1f / n;
            return new Quaternion(-q.x * inv, -q.y * inv, -q.z * inv, q.w * inv);
        }

        internal static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        // Angle in degrees (0..180) between two rotations.
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
            return d > 1f - DotEpsilon ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { d = -d; b = new Quaternion(-b.x, -b.y, -b.z, -b.w); }
            float wa, wb;
            if (d > 0.9995f)
            {
                wa = 1f - t; wb = t;
            }
            else
            {
                float theta = MathF.Acos(d);
                float s = MathF.Sin(theta);
                wa = MathF.Sin((1f - t) * theta) / s;
                wb = MathF.Sin(t * theta) / s;
            }
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).normalized;
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f) return to;
            return SlerpUnclamped(from, to, MathF.Min(1f, maxDegreesDelta / angle));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        // Rotates the point by the rotation.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + w*t + cross(q.xyz, t), t = 2*cross(q.xyz, v)
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }

        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - DotEpsilon;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public bool Equals(Quaternion other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);

        public override string ToString() => ToString(null);

        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format)) format = "F5";
            IFormatProvider fp = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, fp) + ", " + y.ToString(format, fp) + ", " + z.ToString(format, fp) + ", " + w.ToString(format, fp) + ")";
        }
    }
}
