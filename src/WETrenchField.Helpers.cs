using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// Helpers of the field frame: directions, polylines, the bases, the occupied cells and the
/// levelling of roads; and the last placing step, which sets the scene's objects on the new
/// ground.
/// </summary>
public static partial class WETrenchField
{
    /// <summary>The world rotation whose forward runs along the field direction dir.</summary>
    static Quaternion Facing(Vector2 dir)
    {
        Vector3 w = U * dir.x + V * dir.y;
        w.y = 0f;
        // A zero direction keeps the field's own axis.
        if (w.sqrMagnitude < 1e-8f) w = U;
        return Quaternion.LookRotation(w.normalized, Vector3.up);
    }

    /// <summary>The left-hand perpendicular of a field direction: (1, 0) gives (0, 1).</summary>
    static Vector2 North(Vector2 dir)
    {
        return new Vector2(-dir.y, dir.x);
    }

    static float LengthOf(Vector2[] pts)
    {
        float len = 0f;
        for (int i = 1; i < pts.Length; i++) len += Vector2.Distance(pts[i - 1], pts[i]);
        return len;
    }

    /// <summary>Point at a distance along a polyline and the direction there; past either end the
    /// end segment is clamped at its node, as the list form does.</summary>
    static Vector2 Along(Vector2[] pts, float at, out Vector2 dir)
    {
        if (pts.Length < 2)
        {
            dir = Vector2.right;
            return pts.Length > 0 ? pts[0] : Vector2.zero;
        }
        at = Mathf.Max(0f, at);
        for (int s = 1; s < pts.Length; s++)
        {
            float len = Vector2.Distance(pts[s - 1], pts[s]);
            if (at <= len || s == pts.Length - 1)
            {
                dir = len > 1e-5f ? (pts[s] - pts[s - 1]) / len : Vector2.right;
                return pts[s - 1] + dir * Mathf.Min(at, len);
            }
            at -= len;
        }
        dir = Vector2.right;
        return pts[0];
    }

    /// <summary>Within r of either base, in field coordinates.</summary>
    static bool NearBase(Vector2 p, float r)
    {
        return (p - baseUV0).sqrMagnitude < r * r || (p - baseUV1).sqrMagnitude < r * r;
    }

    /// <summary>Key of a grid cell (i, j), negative indices included.</summary>
    static long CellKey(int i, int j)
    {
        return ((long)i << 32) | (uint)j;
    }

    /// <summary>A prop or a tree stands within about r of p: the 1.5 m cells that props and trees
    /// took are searched.</summary>
    static bool NearProps(Vector2 p, float r)
    {
        if (propCells.Count == 0 && treeCells.Count == 0) return false;
        int i0 = Mathf.FloorToInt((p.x - r) / 1.5f), i1 = Mathf.FloorToInt((p.x + r) / 1.5f);
        int j0 = Mathf.FloorToInt((p.y - r) / 1.5f), j1 = Mathf.FloorToInt((p.y + r) / 1.5f);
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                long k = CellKey(i, j);
                if (propCells.Contains(k) || treeCells.Contains(k)) return true;
            }
        return false;
    }

    /// <summary>Levels the grid to y0 within halfWidth of the segment a–b, blending back to the
    /// ground over the next blend metres.</summary>
    static void FlattenSegment(Vector2 a, Vector2 b, float halfWidth, float blend)
    {
        float reach = halfWidth + blend;
        int i0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, b.x) - reach - uMin) / Cell));
        int i1 = Mathf.Min(nu, Mathf.CeilToInt((Mathf.Max(a.x, b.x) + reach - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, b.y) - reach - vMin) / Cell));
        int j1 = Mathf.Min(nv, Mathf.CeilToInt((Mathf.Max(a.y, b.y) + reach - vMin) / Cell));
        Vector2 ab = b - a;
        float l2 = Mathf.Max(0.0001f, ab.sqrMagnitude);
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                Vector2 p = new Vector2(uMin + i * Cell, vMin + j * Cell);
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
                float d = Vector2.Distance(p, a + ab * t);
                if (d >= reach) continue;
                // Full y0 on the road bed, then the same squared ease as FlattenPoly.
                float k = d <= halfWidth ? 0f : (d - halfWidth) / Mathf.Max(0.01f, blend);
                H[i, j] = Mathf.Lerp(y0, H[i, j], k * k);
            }
    }

    /// <summary>Furrow pattern of ploughed land, 0..a: ridges b metres apart, running along u.</summary>
    static float Rows(float u, float v, float a, float b)
    {
        // A slow wobble keeps the furrows from running ruler-straight.
        float w = v + Mathf.Sin(u * 0.013f) * 2.5f;
        return a * (0.5f + 0.5f * Mathf.Sin(w / Mathf.Max(0.1f, b) * Mathf.PI * 2f));
    }

    /// <summary>The bases of the map in field coordinates, from the battle's base markers; the
    /// relief of the strip maps is flattened around them.</summary>
    static void StripBases()
    {
        baseUV0 = Vector2.zero;
        baseUV1 = new Vector2(D, 0f);
        WEBattle battle = Object.FindFirstObjectByType<WEBattle>();
        if (!battle || battle.Teams == null || battle.Teams.Length < 2) return;
        if (battle.Teams[0].Base) baseUV0 = UV(battle.Teams[0].Base.position);
        if (battle.Teams[1].Base) baseUV1 = UV(battle.Teams[1].Base.position);
    }

    /// <summary>Relief factor of the strip maps: flat on the bases, full relief from 22 m out.</summary>
    static float StripFlat(float u, float v)
    {
        Vector2 p = new Vector2(u, v);
        float d = Mathf.Min(Vector2.Distance(p, baseUV0), Vector2.Distance(p, baseUV1));
        return Mathf.Clamp01((d - 10f) / 12f);
    }

    /// <summary>Sets the scene's standing objects on the finished ground: the base markers, the
    /// capture points and the vehicles inside the field.</summary>
    static void Snap()
    {
        if (H == null) return;
        int n = 0;
        var done = new HashSet<Transform>();
        WEBattle battle = Object.FindFirstObjectByType<WEBattle>();
        if (battle && battle.Teams != null)
            foreach (var t in battle.Teams)
                if (t != null && t.Base && done.Add(t.Base) && SnapOne(t.Base, 0f)) n++;
        foreach (var p in WEBasePoint.All)
            if (p && done.Add(p.transform) && SnapOne(p.transform, 0f)) n++;
        foreach (var v in Object.FindObjectsByType<WEVehicle>(FindObjectsSortMode.None))
            if (v && done.Add(v.transform) && SnapOne(v.transform, 0.3f)) n++;
        Debug.Log("[WE] champ de tranchées : " + n + " objets posés sur le sol");
    }

    static bool SnapOne(Transform t, float lift)
    {
        Vector3 p = t.position;
        if (!Inside(p, 0f)) return false;
        p.y = HeightAt(p) + lift;
        t.position = p;
        return true;
    }

    private partial class Props
    {
        /// <summary>Marks the 1.5 m cell of a placed piece as taken, so debris keeps off it.</summary>
        void Occupy(Vector3 at)
        {
            propCells.Add(CellKey(Mathf.FloorToInt(Vector3.Dot(at - origin, U) / 1.5f),
                                  Mathf.FloorToInt(Vector3.Dot(at - origin, V) / 1.5f)));
        }
    }
}
