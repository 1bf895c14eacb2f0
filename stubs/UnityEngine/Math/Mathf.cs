// Stand-in for UnityEngine.Mathf (Unity engine): plain float math helpers as Unity defines them.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only part of Unity's Mathf is here: Acos, Ceil, Log10, PingPong, SmoothDamp and the
    /// one-argument Log are among the members that are absent.
    /// </summary>
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        // Smallest positive float, as Unity's Mathf.Epsilon (used by Approximately).
        internal const float Epsilon = float.Epsilon;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Asin(float f) => MathF.Asin(f);
        public static float Atan(float f) => MathF.Atan(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Log(float f, float p) => MathF.Log(f) / MathF.Log(p);

        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int value) => Math.Abs(value);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        // 1 for zero and positive values, -1 for negative ones.
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Floor(float f) => MathF.Floor(f);
        // Round to nearest, halves to even (as System.Math.Round).
        public static float Round(float f) => MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);

        public static float Clamp(float value, float min, float max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }

        public static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value)
        {
            if (a == b) return 0f;
            return Clamp01((value - a) / (b - a));
        }

        // Hermite ease between from and to, t clamped to 0..1.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (MathF.Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }

        // Wraps t into [0, length].
        public static float Repeat(float t, float length)
        {
            return Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        }

        // Shortest signed difference from current to target, in degrees (-180..180].
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            if (d > 180f) d -= 360f;
            return d;
        }

        public static float LerpAngle(float a, float b, float t)
        {
            return a + DeltaAngle(a, b) * Clamp01(t);
        }

        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = DeltaAngle(current, target);
            if (-maxDelta < delta && delta < maxDelta) return target;
            return MoveTowards(current, current + delta, maxDelta);
        }

        public static bool Approximately(float a, float b)
        {
            return MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), Epsilon * 8f);
        }

        // Deterministic 2D gradient noise, smooth, about 0..1 (0.5 at integer lattice points).
        public static float PerlinNoise(float x, float y)
        {
            float fx = MathF.Floor(x), fy = MathF.Floor(y);
            int ix = (int)fx & 255, iy = (int)fy & 255;
            float dx = x - fx, dy = y - fy;
            float u = Fade(dx), v = Fade(dy);

            float n00 = Grad(Perm[Perm[ix] + iy], dx, dy);
            float n10 = Grad(Perm[Perm[ix + 1] + iy], dx - 1f, dy);
            float n01 = Grad(Perm[Perm[ix] + iy + 1], dx, dy - 1f);
            float n11 = Grad(Perm[Perm[ix + 1] + iy + 1], dx - 1f, dy - 1f);

            float nx0 = n00 + (n10 - n00) * u;
            float nx1 = n01 + (n11 - n01) * u;
            float n = nx0 + (nx1 - nx0) * v; // roughly -1..1
            return Clamp01(0.5f + 0.5f * n);
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        // Permutation table (0..255 shuffled with a fixed seed), doubled to avoid wrapping.
        static readonly int[] Perm = BuildPerm();

        static int[] BuildPerm()
        {
            var p = new int[512];
            for (int i = 0; i < 256; i++) p[i] = i;
            uint s = 0x9E3779B9u;
            for (int i = 255; i > 0; i--)
            {
                s ^= s << 13; s ^= s >> 17; s ^= s << 5;
                int j = (int)(s % (uint)(i + 1));
                int tmp = p[i]; p[i] = p[j]; p[j] = tmp;
            }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }
    }
}
