using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Andriivka, the strip map: the dirt roads and the village at the end of the long road, the
/// trenches dug along the tree belts, the burnt-out vehicles, the shell holes of the tree line,
/// and the trees of the belts.
/// </summary>
public static partial class WETrenchField
{
    static List<KeyValuePair<GameObject, Vector3>> StripPlan(List<GameObject> houses, Props props, System.Random rng)
    {
        var plan = new List<KeyValuePair<GameObject, Vector3>>();
        stripWrecks.Clear();

        // ---- 1. ROADS, levelled under their width ----
        for (int r = 0; r < StripRoads.Length; r++)
        {
            Vector2[] pts = StripRoads[r];
            float w = StripRoadW[r];
            for (int i = 1; i < pts.Length; i++)
            {
                Road(pts[i - 1].x, pts[i - 1].y, pts[i].x, pts[i].y, w);
                FlattenSegment(pts[i - 1], pts[i], w * 0.5f + 0.4f, 2.4f);
            }
        }

        // ---- 2. THE VILLAGE: small houses along its lanes, facing the lane, a cellar behind
        // every third one. A blocked spot tries the four soft offsets before moving on. ----
        var lanes = new List<GameObject>();
        foreach (var h in houses) if (RadiusOf(h) <= 8f) lanes.Add(h);
        if (lanes.Count < 3) lanes = houses;
        int fi = 0, placed = 0;
        if (lanes.Count > 0)
            for (int lane = 0; lane < StripLaneRoad.Length; lane++)
            {
                int road = StripLaneRoad[lane];
                Vector2[] pts = StripRoads[road];
                float side = StripLaneSide[lane];
                float len = LengthOf(pts);
                float gap = 5f + (float)rng.NextDouble() * 4f;
                int guard = 0;
                while (gap < len - 4f && guard++ < 60)
                {
                    GameObject h = lanes[(fi++ * 7 + lane) % lanes.Count];
                    float rh = Mathf.Clamp(RadiusOf(h), 2f, 8f);
                    Vector2 d;
                    Vector2 a = Along(pts, gap + rh, out d);
                    Vector2 n = North(d) * side;
                    Vector2 c = a + n * (StripRoadW[road] * 0.5f + 2.5f + rh + (float)rng.NextDouble() * 2f);
                    bool ok = StripHouseFree(c, rh);
                    if (!ok)
                        foreach (Vector2 o in SoftOffsets)
                            if (StripHouseFree(c + o, rh)) { c += o; ok = true; break; }
                    if (!ok) { gap += 4f; continue; }
                    Vector2 f = -n;
                    float yaw = Mathf.Atan2(f.y, f.x) * Mathf.Rad2Deg;
                    // z = 1000 + yaw: PlaceHouses turns the house to that heading.
                    plan.Add(new KeyValuePair<GameObject, Vector3>(h, new Vector3(c.x, c.y, 1000f + Mathf.Repeat(yaw, 360f))));
                    housePads.Add(new Vector3(c.x, c.y, rh));
                    placed++;
                    if (placed % 3 == 0)
                    {
                        Vector2 cp = c + n * (rh + 3.4f);
                        if (!NearHouse(cp.x, cp.y, 2.2f) && !OnRoad(cp.x, cp.y, 2.5f)) Cellar(cp, -n, props);
                    }
                    gap += 2f * rh + 4f + (float)rng.NextDouble() * 6f;
                }
            }

        // Flat ground under every house pad, blended out over 2.5 m.
        foreach (var t in housePads)
        {
            float r2 = t.z + 1.2f, fo = 2.5f;
            int i0 = Mathf.Max(0, Mathf.FloorToInt((t.x - r2 - fo - uMin) / Cell)), i1 = Mathf.Min(nu, Mathf.CeilToInt((t.x + r2 + fo - uMin) / Cell));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((t.y - r2 - fo - vMin) / Cell)), j1 = Mathf.Min(nv, Mathf.CeilToInt((t.y + r2 + fo - vMin) / Cell));
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                {
                    float du = uMin + i * Cell - t.x, dv = vMin + j * Cell - t.y;
                    H[i, j] = Mathf.Lerp(y0, H[i, j], Mathf.Clamp01((Mathf.Sqrt(du * du + dv * dv) - r2) / fo));
                }
        }

        // ---- 3. TRENCHES along the belts: dug in, or the kit's chains, or zigzag walls ----
        var lines = new List<Vector2[]>(StripTrenches);
        lines.AddRange(LifeTrenches);
        int nets = 0;
        if (AndriDug)
        {
            var net = new List<Vector4>();
            foreach (Vector2[] t in lines)
                for (int i = 1; i < t.Length; i++) net.Add(new Vector4(t[i - 1].x, t[i - 1].y, t[i].x, t[i].y));
            DugGraph(net, null, 9700, "Andriïvka");
            nets = lines.Count;
        }
        else
            foreach (Vector2[] t in lines)
            {
                float total = LengthOf(t);
                if (KitChain(t, 9700 + nets, -1f, total > 60f) || KitReady()) { nets++; continue; }
                var wall = new List<Vector2>();
                int seg = Mathf.Max(2, Mathf.RoundToInt(total / 5.5f));
                for (int i = 0; i <= seg; i++)
                {
                    Vector2 dd;
                    Vector2 a = Along(t, total * i / seg, out dd);
                    float off = i == 0 || i == seg ? 0f : ((i & 1) == 0 ? 1.4f : -1.4f);
                    wall.Add(a + North(dd) * off);
                }
                // The loop (last point on the first) has no ends to ramp.
                bool loop = Vector2.Distance(t[0], t[t.Length - 1]) < 0.5f;
                Trench(wall, !loop, !loop, props, 1f, true, Deep, loop);
                nets++;
            }

        // ---- 4. WRECKS: u, v, heading, model, burnt ----
        for (int k = 0; k < LifeWreckPlan.GetLength(0); k++)
            stripWrecks.Add(new Vector4(LifeWreckPlan[k, 0], LifeWreckPlan[k, 1], LifeWreckPlan[k, 2],
                LifeWreckPlan[k, 3] + (LifeWreckPlan[k, 4] > 0.5f ? 10f : 0f)));

        // ---- 5. THE SHELLED TREE LINE: foxholes along the belts, shell holes round the road ----
        int holes = 0, foxes = 0;
        for (int k = 0; k < 48; k++)
        {
            Vector2[] belt = StripBelts[rng.Next(StripBelts.Length)];
            Vector2 d;
            Vector2 c = Along(belt, (float)rng.NextDouble() * LengthOf(belt), out d) + North(d) * (((float)rng.NextDouble() - 0.5f) * 16f);
            if (OnRoad(c.x, c.y, 3f) || NearHouse(c.x, c.y, 3f) || NearBase(c, 40f) || InTrench(World(c.x, c.y, 0f), 2.5f)) continue;
            Foxhole(c, props, rng);
            foxes++;
        }
        float roadLen = LengthOf(StripRoads[0]);
        for (int tries = 0; tries < 700 && holes < 260; tries++)
        {
            Vector2 d;
            Vector2 c = Along(StripRoads[0], (float)rng.NextDouble() * roadLen, out d) + North(d) * (((float)rng.NextDouble() - 0.5f) * 120f);
            float rr = 1.3f + (float)rng.NextDouble() * 2.6f;
            if (c.y < vMin + 16f || c.y > vMax - 16f) continue;
            if (OnRoad(c.x, c.y, rr + 1f) || NearHouse(c.x, c.y, rr + 2f) || NearBase(c, RunW) || InTrench(World(c.x, c.y, 0f), rr + 1.5f)) continue;
            Crater(c, rr, 0.6f + rr * 0.32f);
            holes++;
        }
        Debug.Log("[WE] Andriïvka : " + StripRoads.Length + " routes, " + placed + " maisons, " + nets + " tranchées, "
                  + stripWrecks.Count + " épaves prévues, " + foxes + " trous individuels, " + holes + " trous d'obus");
        return plan;
    }

    static bool StripHouseFree(Vector2 c, float rh)
    {
        return !(NearHouse(c.x, c.y, 2f) || OnRoad(c.x, c.y, rh + 0.5f) || NearBase(c, HamletBack + rh)
                 || c.x < uMin + 14f || c.x > uMax - 14f || c.y > vMax - 14f || c.y < vMin + 14f);
    }

    /// <summary>Andriivka's trees: the belts along the fields, a few round the village houses, and
    /// rings along the field's edge.</summary>
    static void StripTreeSpots(List<Vector2> spots, System.Random rng)
    {
        for (int set = 0; set < 2; set++)
        {
            Vector2[][] belts = set == 0 ? StripBelts : LifeBelts;
            float[] widths = set == 0 ? StripBeltW : LifeBeltW;
            for (int i = 0; i < belts.Length; i++)
            {
                float len = LengthOf(belts[i]), w = widths[i];
                for (float s = 0f; s <= len; s += 2.2f)
                {
                    Vector2 d;
                    Vector2 a = Along(belts[i], s, out d);
                    Vector2 n = North(d);
                    for (int k = 0; k < 2; k++)
                    {
                        Vector2 c = a + n * (((float)rng.NextDouble() * 2f - 1f) * w) + d * (((float)rng.NextDouble() - 0.5f) * 2f);
                        if (OnRoad(c.x, c.y, 1.5f)) continue;
                        spots.Add(c);
                    }
                }
            }
        }
        // Gardens: three trees round each small house, 4 to 11 m past its pad.
        foreach (var t in housePads)
        {
            if (t.z > 8f) continue;
            for (int k = 0; k < 3; k++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, r2 = t.z + 4f + (float)rng.NextDouble() * 7f;
                Vector2 c = new Vector2(t.x + Mathf.Cos(a) * r2, t.y + Mathf.Sin(a) * r2);
                if (!OnRoad(c.x, c.y, 1.5f) && !NearHouse(c.x, c.y, 1f)) spots.Add(c);
            }
        }
        // Two rings just inside the field's edge.
        for (int k = 0; k < 2; k++)
        {
            float d0 = 15.5f + k * NoDigMargin;
            float xa = uMin + d0, xb = uMax - d0, za = vMin + d0, zb = vMax - d0;
            for (float u = xa + k * 3f; u <= xb; u += 6.5f * (0.8f + 0.4f * (float)rng.NextDouble()))
            {
                spots.Add(new Vector2(u, za + ((float)rng.NextDouble() - 0.5f) * 1.5f));
                spots.Add(new Vector2(u, zb + ((float)rng.NextDouble() - 0.5f) * 1.5f));
            }
            for (float v = za + k * 3f; v <= zb; v += 6.5f * (0.8f + 0.4f * (float)rng.NextDouble()))
            {
                spots.Add(new Vector2(xa + ((float)rng.NextDouble() - 0.5f) * 1.5f, v));
                spots.Add(new Vector2(xb + ((float)rng.NextDouble() - 0.5f) * 1.5f, v));
            }
        }
    }

    /// <summary>Andriivka's own entries of the editable plan: its road signs (the houses and
    /// wrecks registered themselves when placed).</summary>
    static void StripRegister()
    {
        GameObject signs = GameObject.Find("WE road signs");
        if (!signs) return;
        int n = 0;
        foreach (Transform s in signs.transform)
        {
            WEMapLayout.Add(s.gameObject, "SIGN", s.name.Replace("WE sign ", ""));
            n++;
        }
        Debug.Log("[WE] Andriïvka : " + n + " panneaux dans le plan éditable");
    }
}
