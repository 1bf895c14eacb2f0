using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Digging into the height grid: trenches along a line, shell craters, foxholes, dugouts and
/// covered sections, the wire belts, and the digs of the soldiers during the battle.
/// </summary>
public static partial class WETrenchField
{
    /// <summary>Length over which a trench end rises back to the ground.</summary>
    const float RampLen = 4f;

    /// <summary>
    /// Digs a trench along a line: a floor HalfBottom to each side, walls rising over Wall to the
    /// ground. rampStart and rampEnd let the floor climb to the ground at that end, closed joins
    /// the last point back to the first. side is the enemy's side along u (+1 when he is at
    /// higher u). Every trench gets its thrown-up earth, parapet and parados; a front trench
    /// also bags on the parapet and boards on its front wall.
    /// </summary>
    static void Trench(List<Vector2> line, bool rampStart, bool rampEnd, Props props, float side, bool front, float depth, bool closed = false)
    {
        if (H == null || line == null || line.Count < 2) return;
        var pts = new List<Vector2>(line);
        // A loop has no ends, so no ramps.
        if (closed) { pts.Add(pts[0]); rampStart = rampEnd = false; }
        float total = 0f;
        for (int i = 1; i < pts.Count; i++)
        {
            total += Vector2.Distance(pts[i - 1], pts[i]);
            trenchSegs.Add(new Vector4(pts[i - 1].x, pts[i - 1].y, pts[i].x, pts[i].y));
        }
        if (total < 0.1f) return;
        // The ground is read before anything is dug, so the floor keeps its depth where the line
        // crosses itself or another trench.
        float step = Cell * 0.4f;
        int n = Mathf.Max(1, Mathf.CeilToInt(total / step));
        var at = new Vector2[n + 1];
        var ground = new float[n + 1];
        for (int k = 0; k <= n; k++)
        {
            Vector2 d;
            Along(pts, total * k / n, out at[k], out d);
            ground[k] = HeightAt(World(at[k].x, at[k].y, 0f));
        }
        for (int k = 0; k <= n; k++)
        {
            float s = total * k / n;
            float ramp = 1f;
            if (rampStart) ramp = Mathf.Min(ramp, s / RampLen);
            if (rampEnd) ramp = Mathf.Min(ramp, (total - s) / RampLen);
            float g = ground[k];
            float floor = g - depth * Mathf.Clamp01(ramp);
            Carve(at[k], HalfBottom + Wall, dist => dist <= HalfBottom ? floor
                : Mathf.Lerp(floor, g + 0.02f, Mathf.SmoothStep(0f, 1f, (dist - HalfBottom) / Wall)));
        }
        if (props == null) return;
        // Earth and boards, every 2.4 m; the ends (ramps) keep clear.
        float lip = HalfBottom + Wall;
        for (float s = 1.2f; s < total - 1.2f; s += 2.4f)
        {
            Vector2 p, d;
            Along(pts, s, out p, out d);
            Vector2 n2 = North(d);
            // The parapet is the side that looks at the enemy along u; a line running along u
            // keeps its left side.
            float face = Mathf.Abs(n2.x) > 0.2f ? Mathf.Sign(n2.x * side) : 1f;
            Vector2 enemy = n2 * face;
            Quaternion rot = Facing(d);
            Vector2 para = p + enemy * (lip + 0.5f), back = p - enemy * (lip + 0.7f);
            float gp = HeightAt(World(para.x, para.y, 0f)), gb = HeightAt(World(back.x, back.y, 0f));
            // The parapet of thrown earth; a fighting trench lays a row of bags on it.
            props.Box(Props.K.Dirt, World(para.x, para.y, gp + 0.1f), rot, new Vector3(1.2f, 0.35f, 2.6f));
            if (front)
                props.Box(Props.K.Sandbag, World(para.x, para.y, gp + 0.4f), rot, new Vector3(0.45f, 0.24f, 2.3f));
            // The parados behind, lower.
            props.Box(Props.K.Dirt, World(back.x, back.y, gb + 0.05f), rot, new Vector3(1.4f, 0.3f, 2.6f));
            // Boards along the front wall of a fighting trench.
            if (front)
            {
                Vector2 w = p + enemy * (HalfBottom + Wall * 0.5f);
                float floorY = HeightAt(World(p.x, p.y, 0f));
                props.Box(Props.K.Wood, World(w.x, w.y, floorY + depth * 0.5f), rot, new Vector3(0.05f, depth * 0.9f, 2.2f));
            }
        }
    }

    /// <summary>A shell crater: a bowl depth deep at its centre and a low lip of thrown earth
    /// round it.</summary>
    static void Crater(Vector2 c, float radius, float depth)
    {
        if (H == null || radius <= 0f) return;
        float centre = HeightAt(World(c.x, c.y, 0f));
        float rim = radius * 1.35f;
        int i0 = Mathf.Max(0, Mathf.FloorToInt((c.x - rim - uMin) / Cell)), i1 = Mathf.Min(nu, Mathf.CeilToInt((c.x + rim - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((c.y - rim - vMin) / Cell)), j1 = Mathf.Min(nv, Mathf.CeilToInt((c.y + rim - vMin) / Cell));
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                float d = Vector2.Distance(new Vector2(uMin + i * Cell, vMin + j * Cell), c);
                if (d > rim) continue;
                if (d < radius)
                {
                    float t = d / radius;
                    // A parabolic bowl, level with the old ground at its edge.
                    float bottom = centre - depth * (1f - t * t);
                    if (bottom < H[i, j]) H[i, j] = bottom;
                }
                // The lip rises on open ground only: a trench or another bowl keeps its depth.
                else if (H[i, j] > centre - 0.3f)
                {
                    float t = (d - radius) / (rim - radius);
                    H[i, j] += depth * 0.14f * Mathf.Sin(t * Mathf.PI);
                }
            }
    }

    /// <summary>A one-man foxhole: a round pit a good metre deep with a ring of bags on its
    /// forward half.</summary>
    static void Foxhole(Vector2 c, Props props, System.Random rng)
    {
        float r = 0.8f + (float)rng.NextDouble() * 0.3f;
        float depth = 1.2f + (float)rng.NextDouble() * 0.2f;
        float turn = (float)rng.NextDouble() * Mathf.PI * 2f;
        if (H == null) return;
        float g = HeightAt(World(c.x, c.y, 0f));
        float floor = g - depth;
        Carve(c, r + Wall, dist => dist <= r ? floor : Mathf.Lerp(floor, g + 0.02f, Mathf.SmoothStep(0f, 1f, (dist - r) / Wall)));
        if (props == null) return;
        for (int k = 0; k < 5; k++)
        {
            float a = turn + (k - 2) * 0.5f;
            Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Vector2 p = c + dir * (r + Wall + 0.35f);
            float gp = HeightAt(World(p.x, p.y, 0f));
            props.Box(Props.K.Sandbag, World(p.x, p.y, gp + 0.12f), Facing(North(dir)), new Vector3(0.4f, 0.24f, 0.7f));
        }
    }

    /// <summary>A dugout behind a trench, entered from it: a chamber under a roof of logs and earth,
    /// its passage running toward the trench on the enemy's side.</summary>
    static void Dugout(Vector2 c, Props props, float side)
    {
        if (H == null) return;
        Vector2 dir = new Vector2(side >= 0f ? 1f : -1f, 0f);
        Vector2 across = North(dir);
        float floor = y0 - Deep - 0.3f;
        // The chamber, 2.2 m along the passage and 2.6 m across it.
        for (float a = -1.1f; a <= 1.1f; a += Cell * 0.5f)
            for (float b = -1.3f; b <= 1.3f; b += Cell * 0.5f)
                Carve(c + dir * a + across * b, 0.45f, dist => floor);
        // The passage to the trench floor.
        for (float s = 1.1f; s <= 3.6f; s += Cell * 0.4f)
        {
            float k = Mathf.Clamp01((s - 1.1f) / 2.5f);
            float fy = Mathf.Lerp(floor, y0 - Deep, k);
            Carve(c + dir * s, 0.55f, dist => fy);
        }
        if (props == null) return;
        // Logs across the chamber, earth over them, bags at the mouth.
        Quaternion logs = Facing(dir) * Quaternion.Euler(90f, 0f, 0f);
        for (int i = 0; i < 12; i++)
        {
            Vector2 t = c + across * (-1.32f + i * 0.24f);
            props.Log(World(t.x, t.y, y0 + 0.28f), logs, 0.11f, 3f);
        }
        props.Box(Props.K.Dirt, World(c.x, c.y, y0 + 0.55f), Facing(dir), new Vector3(3.1f, 0.35f, 2.8f));
        for (int s2 = -1; s2 <= 1; s2 += 2)
        {
            Vector2 e = c + dir * 1.5f + across * (s2 * 0.95f);
            props.Box(Props.K.Sandbag, World(e.x, e.y, y0 + 0.12f), Facing(dir), new Vector3(0.45f, 0.24f, 0.9f));
        }
    }

    /// <summary>A covered stretch of the front trench at c: six metres of logs across it under
    /// earth. The trench's own u is looked up in the dug ground, since the line zigzags.</summary>
    static void CoverTrench(Vector2 c, Props props)
    {
        if (H == null || props == null) return;
        for (float v = c.y - 3f; v <= c.y + 3f; v += 0.24f)
        {
            float u = LowestU(c.x, v, 3.5f);
            props.Log(World(u, v, y0 + 0.2f), Facing(new Vector2(1f, 0f)) * Quaternion.Euler(90f, 0f, 0f), 0.1f, 2f * (HalfBottom + Wall) + 1.4f);
        }
        float uc = LowestU(c.x, c.y, 3.5f);
        props.Box(Props.K.Dirt, World(uc, c.y, y0 + 0.45f), Facing(new Vector2(0f, 1f)), new Vector3(2f * (HalfBottom + Wall) + 1.6f, 0.3f, 6.3f));
    }

    /// <summary>The u of the lowest ground within reach of u at v: the trench floor near a line.</summary>
    static float LowestU(float u, float v, float reach)
    {
        float best = u, low = float.MaxValue;
        for (float x = u - reach; x <= u + reach; x += Cell * 0.5f)
        {
            float h = HeightAt(World(x, v, 0f));
            if (h < low) { low = h; best = x; }
        }
        return best;
    }

    /// <summary>A barbed-wire belt across the field at u: pickets every 3 m with three strands
    /// between them, kept off roads, houses and trenches. The row also goes to the coiled rolls
    /// of BarbEmit.</summary>
    static void Wire(float u, Props props)
    {
        barbLines.Add(u);
        if (props == null || H == null) return;
        Quaternion along = Facing(new Vector2(0f, 1f));
        Vector3 last = Vector3.zero;
        bool has = false;
        for (float v = -188f; v <= 188f; v += 3f)
        {
            // The belt wanders a little across u.
            float uu = u + Mathf.Sin(v * 0.11f) * 0.6f;
            Vector3 p = World(uu, v, 0f);
            if (OnRoad(uu, v, 1.5f) || NearHouse(uu, v, 1.5f) || InTrench(p, 1.2f)) { has = false; continue; }
            p.y = HeightAt(p);
            props.Box(Props.K.Wood, p + Vector3.up * 0.6f, along, new Vector3(0.07f, 1.2f, 0.07f));
            if (has)
            {
                Vector3 span = p - last;
                Quaternion rot = Quaternion.LookRotation(span.normalized, Vector3.up);
                foreach (float hy in new[] { 0.3f, 0.65f, 1f })
                    props.Box(Props.K.Wire, (p + last) * 0.5f + Vector3.up * hy, rot, new Vector3(0.02f, 0.02f, span.magnitude));
            }
            last = p;
            has = true;
        }
    }

    // ------------------------------------------------------------------ digging in battle

    /// <summary>Nobody digs in a main base, nor within NoDigMargin of a trench of the map.</summary>
    public static bool NoDigZone(Vector3 at)
    {
        return WESafeZone.InBase(at, 0) || WESafeZone.InBase(at, 1) || NearMapTrench(at, NoDigMargin);
    }

    /// <summary>A trench of the map (drawn, dug or of the kit) passes within r of the point.</summary>
    public static bool NearMapTrench(Vector3 at, float r)
    {
        if (H == null) return false;
        Vector2 q = UV(at);
        foreach (Vector4 s in trenchSegs)
        {
            Vector2 a = new Vector2(s.x, s.y), ab = new Vector2(s.z, s.w) - a;
            float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            if ((a + ab * t - q).sqrMagnitude < r * r) return true;
        }
        return NearDug(q, r) || KitNear(q, r);
    }

    /// <summary>
    /// A soldier digs in front of himself: the ground a metre ahead goes down by a spade's depth,
    /// never deeper than Deep under the ground as built, and the ground's mesh and collision are
    /// rebuilt there. False when nothing could be dug (off the field, or already at full depth).
    /// </summary>
    public static bool Dig(Vector3 at, Vector3 fwd)
    {
        if (!Active || H0 == null) return false;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 1e-6f) fwd = U;
        fwd.Normalize();
        Vector2 c = UV(at + fwd * 1.2f);
        // Off the field, or too close to its edge for the ground to be rebuilt cleanly.
        if (c.x < uMin + 2f || c.x > uMax - 2f || c.y < vMin + 2f || c.y > vMax - 2f) return false;
        const float Spade = 0.45f, R = 1.1f;
        int i0 = Mathf.Max(0, Mathf.FloorToInt((c.x - R - uMin) / Cell)), i1 = Mathf.Min(nu, Mathf.CeilToInt((c.x + R - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((c.y - R - vMin) / Cell)), j1 = Mathf.Min(nv, Mathf.CeilToInt((c.y + R - vMin) / Cell));
        bool dug = false;
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                if (KitHidden(i, j)) continue;
                float d = Vector2.Distance(new Vector2(uMin + i * Cell, vMin + j * Cell), c);
                if (d > R) continue;
                // Full spade in the middle, half at the rim, so the hole keeps sloping sides.
                float cut = Spade * (d <= R * 0.55f ? 1f : 0.5f);
                float floor = H0[i, j] - Deep;
                float to = Mathf.Max(floor, H[i, j] - cut);
                if (to < H[i, j] - 0.005f) { H[i, j] = to; dug = true; }
            }
        if (!dug) return false;
        RebuildGround(i0, i1, j0, j1);
        return true;
    }
}
