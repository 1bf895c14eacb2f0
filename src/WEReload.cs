using UnityEngine;
using DordaLin;

public static class WEReload
{
    private struct Key
    {
        public float T;
        public Vector3 P;

        public Key(float t, Vector3 p)
        {
            T = t;
            P = p;
        }
    }

    /// <summary>
    /// Keys must be in ascending T. Before the first key the first P holds, and after the last key
    /// the last P holds. Between two keys the move is eased with SmoothStep, so each leg starts and
    /// ends at rest.
    /// </summary>
    private static Vector3 Path(Key[] keys, float p)
    {
        if (p <= keys[0].T)
        {
            return keys[0].P;
        }
        // Finds the first key whose T is at or above p and blends from the key before it.
        for (int i = 1; i < keys.Length; i++)
        {
            if (p > keys[i].T)
            {
                continue;
            }
            // With keys at 0.36 and 0.46 and p = 0.41, f = 0.5. SmoothStep gives 0.5, so the hand
            // is midway.
            float f = Mathf.InverseLerp(keys[i - 1].T, keys[i].T, p);
            return Vector3.Lerp(keys[i - 1].P, keys[i].P, Mathf.SmoothStep(0f, 1f, f));
        }
        return keys[keys.Length - 1].P;
    }

    // Where the hand is, in cycle p.
    //
    //   side 0  the rifle hand
    //        launcher  up over the left shoulder, to the muzzle, off,
    //                  and back down
    //        rifle     up to the side of the gun, down to the hip, back,
    //                  onto the gun and back down
    //   side 1  the support hand, lifted a little
    public static Vector3 Hand(WESoldierBody t, int side, float p, Vector3 rest, Vector3 chest,
        Vector3 fwd, Vector3 right)
    {
        WEGun g = t ? t.Rifle : null;
        // With no gun or no body the hand stays at rest for the whole cycle.
        if (!g || !t.Body)
        {
            return rest;
        }

        // The whole gesture lives in the middle of the cycle.
        float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p / 0.12f))
            * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - p) / 0.12f));

        // env is 0 at p = 0 and p = 1, so the support hand starts and ends exactly at rest.
        // Between 0.12 and 0.88 the full lift is 0.1 up and 0.04 back.
        if (side == 1)
        {
            return rest + Vector3.up * 0.1f * env - fwd * 0.04f * env;
        }

        Vector3 aim;
        Vector3 across;
        Vector3 keyed;
        Vector3 carry;

        if (g.Launcher)
        {
            // Over the left, to the muzzle, off it, and back.
            Vector3 left = chest - fwd * 0.14f - right * 0.24f + Vector3.down * 0.04f;
            Vector3 home = g.Muzzle + g.Bore * 0.12f;
            // The launcher path ignores env. It holds rest until 0.12.
            return Path(new Key[]
            {
                new Key(0f, rest),
                new Key(0.12f, rest),
                new Key(0.36f, left),
                new Key(0.46f, left),
                new Key(0.68f, home),
                new Key(0.78f, home - g.Bore * 0.1f),
                new Key(1f, rest),
            }, p);
        }

        // aim rises with env, so the upper keys drift slightly as the cycle ramps in and out.
        aim = g.transform.TransformPoint(0f, -0.07f, 0.2f) + Vector3.up * 0.1f * env;
        across = aim + Vector3.down * 0.13f;
        keyed = t.Body.Pelvis.Body.position - right * 0.17f + fwd * 0.06f + Vector3.up * 0.03f;
        carry = g.transform.TransformPoint(-0.035f, 0.01f, 0.06f);
        return Path(new Key[]
        {
            new Key(0f, rest),
            new Key(0.12f, aim),
            new Key(0.20f, across),
            new Key(0.38f, keyed),
            new Key(0.48f, keyed + Vector3.down * 0.02f),
            new Key(0.66f, across),
            new Key(0.76f, aim),
            new Key(0.80f, aim + Vector3.up * 0.025f),
            new Key(0.88f, carry),
            new Key(1f, rest),
        }, p);
    }
}
