// Stand-in for UnityEngine.Random (Unity engine): deterministic pseudo-random numbers as Unity defines them.
using System;

namespace UnityEngine
{
    public static class Random
    {
        // Fixed start seed so that every run draws the same sequence.
        const int DefaultSeed = 12345;

        static System.Random rng = new System.Random(DefaultSeed);
        static readonly object gate = new object();

        // Uniform in [0, 1], both ends included.
        static float Next01()
        {
            lock (gate) return rng.Next(0, (1 << 24) + 1) / (float)(1 << 24);
        }

        // Random float in [0, 1] (both included).
        public static float value => Next01();

        // Random float in [minInclusive, maxInclusive].
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * Next01();
        }

        // Random int in [minInclusive, maxExclusive); minInclusive when both are equal.
        // With max below min, the result is in (maxExclusive, minInclusive].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            long offset;
            lock (gate) offset = rng.NextInt64(Math.Abs(span));
            return span > 0 ? (int)(minInclusive + offset) : (int)(minInclusive - offset);
        }

        // Uniform point on the surface of the unit sphere.
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float phi = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
                return new Vector3(r * MathF.Cos(phi), r * MathF.Sin(phi), z);
            }
        }

        // Uniform point inside the unit sphere.
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                return dir * MathF.Cbrt(Next01());
            }
        }

        // Uniform point inside the unit circle.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float phi = Range(0f, 2f * MathF.PI);
                float r = MathF.Sqrt(Next01());
                return new Vector2(r * MathF.Cos(phi), r * MathF.Sin(phi));
            }
        }
    }
}
