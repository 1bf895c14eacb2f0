using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// The ravaged plain, real geometry — holes, ruins and a house shell.
/// </summary>
public static partial class WETrenchField
{
    /// <summary>
    /// The vicinity plan: house rows beside the town buildings, the hamlets and
    /// the outer rows. Pads are recorded for the dig ring; returns the
    /// house→pose links.
    /// </summary>
    static List<KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>> PlanVillage(
        List<UnityEngine.GameObject> houses, Props props, System.Random rng)
    {
        // Starts as a copy of outskirts, so those poses come first.
        var plan = new List<KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>>(outskirts);
        // This returns before any house is planned or any pad is levelled.
        if (sereb) { SerebDugouts(rng); return plan; }
        float ch = 0.5f * D;

        float halfEdge = 4f;
        if (houses.Count > 0)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                float u = ch - 46f;
                for (int i = 0; i < 6; i++)
                {
                    // Left takes even entries and right takes odd ones. The modulo repeats houses
                    // when the list is short.
                    var house = houses[(i * 2 + (side > 0 ? 1 : 0)) % houses.Count];
                    float r = Mathf.Clamp(RadiusOf(house), 2f, 9f);
                    // Only the vicinity rows raise halfEdge, from a floor of 4. It sets
                    // villageEdge below, e.g. halfEdge 9 gives 5 + 18 + 6 = 29.
                    halfEdge = Mathf.Max(halfEdge, r);
                    // u is moved to the house centre before the bound test, so a house whose
                    // centre passes ch+46 is dropped.
                    u += r;
                    if (u > ch + 46f) break;
                    float v = side * (5f + r) + ((float)rng.NextDouble() - 0.5f) * 1.5f;
                    plan.Add(new KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>(house, new Vector3(u, v, side)));
                    housePads.Add(new Vector3(u, v, r));
                    u += r + 2.5f + (float)rng.NextDouble() * 2f;
                }
            }
        }

        // The hamlets: three houses a side beside each hamlet line.
        if (houses.Count > 0)
            foreach (float su in Hamlets())
                for (int side = -1; side <= 1; side += 2)
                {
                    float u = ch - 24f + (su > 0 ? 6f : 0f);
                    for (int i = 0; i < 3; i++)
                    {
                        var house = houses[(i * 3 + (side > 0 ? 1 : 2) + (su > 0 ? 4 : 0)) % houses.Count];
                        float r = Mathf.Clamp(RadiusOf(house), 2f, 9f);
                        u += r;
                        float v = su + side * (NoDigMargin + r) + ((float)rng.NextDouble() - 0.5f) * 2f;
                        plan.Add(new KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>(house, new Vector3(u, v, side)));
                        housePads.Add(new Vector3(u, v, r));
                        u += r + 3f + (float)rng.NextDouble() * 4f;
                    }
                }

        // The outer rows along v, both sides: they stop short of the march
        // corridor, the hamlets and the far edge.
        var hamletOuts = new List<Vector3>();
        if (houses.Count > 0)
        {
            // Fixed seed, so the outer rows come out the same on every run and don't move when
            // draws on rng are added or removed.
            var rngAn = new System.Random(4242);   // own stream
            for (int side = -1; side <= 1; side += 2)
            {
                float u = marni ? -MarniWall + 4f : -180f;
                int i = 0;
                while (u < (marni ? MarniWall - 8f : 176f))
                {
                    var house = houses[(i * 5 + (side > 0 ? 2 : 0)) % houses.Count];
                    i++;
                    float r = Mathf.Clamp(RadiusOf(house), 2f, 9f);
                    float v = u + r;
                    // Excluded: the |v| < 42 corridor, anything within HamletBack of v = ±135, a
                    // house whose far edge passes the wall or 186, and anything past 98 on the
                    // town side.
                    bool march = Mathf.Abs(v) < 42f
                        || Mathf.Abs(Mathf.Abs(v) - 135f) < HamletBack
                        || v + r > (marni ? MarniWall - 4f : 186f)
                        || (townSide != 0 && v * townSide > 98f);   // BAIP: never past this battle's outskirts
                    if (!march)
                    {
                    float x = ch + side * (7f + r) + ((float)rngAn.NextDouble() - 0.5f) * 2f;
                    // The pose's z is side*2, so PlaceHouses sees |z| > 1.5 and turns these houses
                    // along U towards the centre line. The rows above pass ±1, which turns them
                    // along V.
                    plan.Add(new KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>(house, new Vector3(x, v, side * 2f)));
                    housePads.Add(new Vector3(x, v, r));
                    // z packs the side into its sign and the radius into its size. The flank
                    // trenches below read them back with Sign and Abs.
                    hamletOuts.Add(new Vector3(x, v, r * side));
                    }
                    // The cursor advances even for a skipped house, so each excluded stretch stays
                    // a gap.
                    u = v + r + 4f + (float)rngAn.NextDouble() * 6f;
                }
            }
        }

        // Level the ground under and around every house pad.
        foreach (Vector3 h in housePads)
        {
            // Inside r + 1.2 the ground is set to y0. Over the next 2.5 m it blends back to the
            // terrain. Example: r = 4 gives y0 out to 5.2 m and a half blend at 6.45 m.
            float clr = h.z + 1.2f, wid = 2.5f;
            int u0 = Mathf.Max(0, Mathf.FloorToInt((h.x - clr - wid - uMin) / Cell));
            int u1 = Mathf.Min(nu, Mathf.CeilToInt((h.x + clr + wid - uMin) / Cell));
            int v0 = Mathf.Max(0, Mathf.FloorToInt((h.y - clr - wid - vMin) / Cell));
            int v1 = Mathf.Min(nv, Mathf.CeilToInt((h.y + clr + wid - vMin) / Cell));
            for (int i = u0; i <= u1; i++)
                for (int j = v0; j <= v1; j++)
                {
                    float du = uMin + i * Cell - h.x, dv = vMin + j * Cell - h.y;
                    float f = Mathf.Clamp01((Mathf.Sqrt(du * du + dv * dv) - clr) / wid);
                    H[i, j] = Mathf.Lerp(y0, H[i, j], f);
                }
        }

        // This returns after levelling only. No trenches, cellars or villageEdge are made here.
        if (marni)
        {
            MarniVillage(hamletOuts, ch, halfEdge, rng);
            return plan;
        }

        // A short trench beyond every other outer house, on its flank.
        for (int i = 0; i < hamletOuts.Count; i++)
        {
            // Only even entries get a trench. The list holds the -1 side first, then the +1 side.
            if (i % 2 == 1) continue;
            Vector3 hh = hamletOuts[i];
            float borr = Mathf.Sign(hh.z);
            float hv = Mathf.Abs(hh.z);
            // Just past the house's far edge along v.
            float tv = hh.y + hv + 2.4f;
            // The trench is dropped when another house stands near its start.
            if (NearHouse(ch + borr * 10f, tv, 1.5f)) continue;
            var line = new List<Vector2>();
            line.Add(new Vector2(ch + borr * 9f, tv));
            line.Add(new Vector2(ch + borr * 19f, tv + 1.2f));
            line.Add(new Vector2(ch + borr * 30f, tv - 0.8f));
            Trench(line, true, true, props, borr, false, Deep, false);
        }

        // The main lines: two 60 m trenches at either end.
        foreach (float v in new float[] { -184f, 184f })
        {
            var line = new List<Vector2>();
            line.Add(new Vector2(ch - 30f, v));
            line.Add(new Vector2(ch - 10f, v + 1.5f));
            line.Add(new Vector2(ch + 10f, v - 1.5f));
            line.Add(new Vector2(ch + 30f, v));
            Trench(line, true, true, props, v > 0 ? 1f : -1f, false, Deep, false);
        }

        // One cellar beside every house outside the town pads, entered from the
        // house's side; turned to the flank when another house is in the way.
        foreach (Vector3 hp in new List<Vector3>(housePads))
        {
            // Contains matches by exact value, so a town pad must be the same vector that went
            // into housePads.
            if (townPads.Contains(hp)) continue;
            var centre = new Vector2(hp.x, hp.y);
            // A house close to the centre line with |v| > 40 gets its cellar outward along U. Any
            // other house gets it along V, away from v = 0.
            Vector2 dir = Mathf.Abs(hp.x - ch) < 7f + hp.z + 2f && Mathf.Abs(hp.y) > 40f
                ? new Vector2(Mathf.Sign(hp.x - ch + 0.001f), 0f)
                : new Vector2(0f, Mathf.Sign(hp.y + 0.001f));
            Vector2 spot = centre + dir * (hp.z + 3.4f);
            Vector2 across = new Vector2(-dir.y, dir.x);
            // The first fallback is the opposite flank. If both spots are blocked, the house gets
            // no cellar.
            if (NearHouse(spot.x, spot.y, 2.2f)) spot = centre - across * (hp.z + 3.4f);
            if (!NearHouse(spot.x, spot.y, 2.2f)) Cellar(spot, -dir, props);
        }
        villageEdge = 5f + halfEdge * 2f + 6f;     // both house ranks' setback, measured
        for (int side = -1; side <= 1; side += 2)
        {
            float v = side * villageEdge;
            var line = new List<Vector2>();
            for (float u = ch - 50f; u <= ch + 50f + 0.1f; u += 8f)
                line.Add(new Vector2(u, v + (((int)((u - ch) / 8f) & 1) == 0 ? 1.2f : -1.2f)));
            Trench(line, true, true, props, side > 0 ? 1f : -1f, false, Deep, false);
            for (float u = ch - 42f; u <= ch + 42f; u += 14f)
                NetOver(new Vector2(u, v), new Vector2(1f, 0f), 6.5f, props);
        }
        return plan;
    }

    static void NetOver(Vector2 p, Vector2 along, float len, Props props)
    {
        // A camouflage net 2 m over the trench, on a pole at each corner.
        Quaternion f = Facing(along);
        props.Net(World(p.x, p.y, y0 + 2f), f, new Vector3(3.6f, 0.04f, len));
        Vector2 a = North(along);
        for (int k = 0; k < 4; k++)
        {
            Vector2 c = p + along * (len * ((k & 1) == 0 ? -0.5f : 0.5f)) + a * ((k & 2) == 0 ? -1.8f : 1.8f);
            props.Box(Props.K.Wood, World(c.x, c.y, y0 + 1f), f, new Vector3(0.08f, 2f, 0.08f));
        }
    }

    static void Cellar(Vector2 p, Vector2 entry, Props props)     // the walked shaft - the dugout's mouth
    {
        float floor = y0 - 2.1f;   // the pit floor, 2.1 m down
        // the pit, then a ramp from 1.2 m out rising to the surface at 4.8 m.
        for (float lu = -1.3f; lu <= 1.3f; lu += Cell * 0.5f)
            for (float lv = -1.3f; lv <= 1.3f; lv += Cell * 0.5f)
                Carve(p + new Vector2(lu, lv), 0.5f, dist => floor);
        for (float s = 1.2f; s <= 4.8f; s += Cell * 0.4f)
        {
            // k reaches 1 at s = 4.6, so the last 0.2 m is at ground level. Example: s = 2.9 gives
            // k = 0.5, a floor at y0 - 1.05.
            float k = Mathf.Clamp01((s - 1.2f) / 3.4f);
            float floorY = Mathf.Lerp(floor, y0, k);
            Carve(p + entry * s, 0.75f, dist => floorY);
        }
        Vector2 a = new Vector2(-entry.y, entry.x);
        // the roof: a row of logs across the pit, sandbags on three sides.
        Quaternion rq = Facing(a) * Quaternion.Euler(90f, 0f, 0f);
        for (int i = 0; i < 13; i++)
        {
            // The 13 logs run from -1.35 to +1.23 along the entry, across the 2.6 m pit.
            Vector2 t = p + entry * (-1.35f + i * 0.215f);
            props.Log(World(t.x, t.y, y0 + 0.32f), rq, 0.1f, 3.6f);
        }
        Quaternion f = Facing(entry);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector2 e = p + a * (side * KitTop);
            props.Box(Props.K.Sandbag, World(e.x, e.y, y0 + 0.11f), f, new Vector3(Wall, 0.3f, 3f));
        }
        // This bag is on the back side. The entry side stays open for the ramp.
        Vector2 n = p - entry * KitTop;
        props.Box(Props.K.Sandbag, World(n.x, n.y, y0 + 0.11f), Facing(a), new Vector3(Wall, 0.3f, 3f));
    }

    /// <summary>
    /// The vicinity plan drawn into the world: one house per plan entry, turned to face
    /// the settlement or the trench and set down on the lowest ground around its footprint.
    /// </summary>
    static void PlaceHouses(Transform root, List<KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>> plan)
    {
        // With no plan, no empty "WE village" object is made.
        if (plan.Count == 0) return;
        var full = new GameObject("WE village").transform;
        full.SetParent(root, false);
        foreach (var kv in plan)
        {
            UnityEngine.GameObject h = kv.Key;                   // a source clone - only to be copied
            Vector3 p = kv.Value;                                // (u, v, side)
            Vector3 wp = World(p.x, p.y, 0f);
            Quaternion srcRot = Quaternion.Euler(0f, h.transform.eulerAngles.y, 0f);
            Vector3 inward = Mathf.Abs(p.z) > 1.5f ? -U * Mathf.Sign(p.z) : -V * p.z;  // face the settlement / the trench
            // Checked after the flank rule and overrides it. z = 1000 faces +U and z = 1090 faces
            // +V.
            if (p.z >= 500f) {                                   // BAIP: p.z - 1000 is the facing in degrees, not a flank
                float a = (p.z - 1000f) * Mathf.Deg2Rad;
                inward = U * Mathf.Cos(a) + V * Mathf.Sin(a);
            }
            // Drops the source's yaw and keeps its tilt, then yaws it to inward.
            Quaternion rot = Quaternion.LookRotation(inward, Vector3.up)
                           * Quaternion.Inverse(srcRot) * h.transform.rotation;
            // The lowest of y0 and eight samples at 0.7 radius, so a house never sits above y0.
            float y = y0;
            float r = RadiusOf(h) * 0.7f;
            for (int i = 0; i < 8; i++) { float t = i * Mathf.PI / 4f;
                y = Mathf.Min(y, HeightAt(wp + (U * Mathf.Cos(t) + V * Mathf.Sin(t)) * r)); }
            // Sunk 0.7 m below its footprint ring to hide gaps on uneven ground.
            wp.y = y + FootOf(h) - 0.7f;
            UnityEngine.GameObject g = UnityEngine.Object.Instantiate(h, wp, rot, full);
            g.name = h.name;
            g.transform.localScale = h.transform.lossyScale;
            g.isStatic = true;
            RecordHouse(g.transform, inward);
            if (strip) WEMapLayout.Add(g, "HOUSE", h.name);
        }
    }
    static float RadiusOf(UnityEngine.GameObject g)
    {
        var ti = g.GetComponent<WETemplateInfo>();
        if ((bool)ti) return ti.Radius;
        var mf = g.GetComponent<MeshFilter>();
        // Horizontal half-diagonal of the mesh bounds. Extents (3, _, 4) give 5.
        if ((bool)mf && (bool)mf.sharedMesh) { Vector3 e = mf.sharedMesh.bounds.extents; return Mathf.Sqrt(e.x*e.x + e.z*e.z); }
        return 5f;
    }
    static float FootOf(UnityEngine.GameObject g)   // world height of the kit mesh's footprint ring
    {
        var ti = g.GetComponent<WETemplateInfo>();
        return (bool)ti ? ti.Foot : 0f;
    }
    static bool SplitTrees { get { return PhoneScatter || WEPotato.Forced; } }     // phone scatter or the forced-potato mode
    static bool PhoneScatter
    {
        get
        {
            // Negative means not yet known. It is worked out once and cached. -exportmap turns
            // phone scatter off.
            if (phoneScatter < 0)
                phoneScatter = (Application.isMobilePlatform
                    && !Application.isEditor
                    && !Application.isBatchMode
                    && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-exportmap") < 0)
                    ? 1 : 0;
            return phoneScatter == 1;
        }
    }

    static int Zone(Vector3 w)   // a 50 m grid zone over the plateau, in (u,v)
    {
        float fu, fv;
        ToUV(w, out fu, out fv);
        // Zones stay distinct only while v - vMin < 400 m. Past that, row 8 runs into the next
        // column's row 0.
        return Mathf.FloorToInt((fu - uMin) / 50f) * 8 + Mathf.FloorToInt((fv - vMin) / 50f);
    }

    static bool InTrench(Vector3 w, float r)   // the trench lattice is the structure - never plant over it.
    {
        if (kitMask != null) {
            float u, v;
            ToUV(w, out u, out v);
            if (KitNear(new Vector2(u, v), r + 0.6f)) return true;
        }
        // A drop of more than 0.25 m below y0 at the point or at r out on either axis counts as
        // trench.
        if (HeightAt(w) < y0 - 0.25f
            || HeightAt(w + U * r) < y0 - 0.25f
            || HeightAt(w - U * r) < y0 - 0.25f
            || HeightAt(w + V * r) < y0 - 0.25f
            || HeightAt(w - V * r) < y0 - 0.25f) return true;
        return dugLines.Count > 0 && kitH != null               // dig mode only
            && (DugBelow(w) || DugBelow(w + U * r) || DugBelow(w - U * r)
             || DugBelow(w + V * r) || DugBelow(w - V * r));
    }
    static bool DugBelow(Vector3 w)
    {
        float fu, fv;
        ToUV(w, out fu, out fv);
        // Dug means more than 0.6 m below the ground before digging.
        return HeightAt(w) < Gpre(new Vector2(fu, fv)) - 0.6f;
    }
    // ── grass: a Perlin field over the plateau gives the stands, then loose
    //   tufts in the open strip; nothing near a house, nothing in a trench. ──
    static void PlantGrass(Transform root, List<UnityEngine.GameObject> kinds, System.Random rng)
    {
        if (kinds.Count == 0 || Headless) return;
        var g = new GameObject("WE grass").transform;
        g.SetParent(root, false);
        var sc = new Scatter();
        // This shifts the noise per seed so the stands move with rng.
        float ox = (float)rng.NextDouble() * 50f;
        int placed = 0;
        bool full = false;
        for (float u = uMin + 14f; u < uMax - 14f && !full; u += 2.2f)
            for (float v = vMin + 14f; v < vMax - 14f && !full; v += 2.2f)
            {
                float n = Mathf.PerlinNoise(u * 0.045f + ox, v * 0.045f - ox);
                if (n < 0.42f) continue;
                int k = n > 0.62f ? 2 : 1;          // denser stands, one or two per cell
                for (int t = 0; t < k; t++)
                {
                    float uu = u + (float)rng.NextDouble() * 2.2f, vv = v + (float)rng.NextDouble() * 2.2f;
                    // This roll is made after the position draws, so the stream stays aligned
                    // whether the tuft is kept or not.
                    if (rng.NextDouble() < (city ? 0.6 : 0.25)) continue;   // sparser scatter, randomised per placement
                    if (city && (InCityBlocks(uu, vv, 2f) || InCore(uu, vv, 2f)
                        || OnRoad(uu, vv, 1f))) continue;   // sealed surfaces: no plants on blocks/core/road
                    if (NearHouse(uu, vv, 0.8f)) continue;
                    Vector3 w = World(uu, vv, 0f);
                    if (InTrench(w, 0.5f)) continue;
                    w.y = HeightAt(w) - 0.04f;
                    float s = 0.75f + 0.6f * (float)rng.NextDouble();
                    UnityEngine.GameObject kind = kinds[rng.Next(kinds.Count)];
                    if (kind.name.StartsWith("we_grass_short")) s *= 1.4f;
                    sc.Add(kind, Matrix4x4.TRS(w, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), Vector3.one * s), Zone(w));
                    placed++;
                    // The vertex cap ends both loops. Strip mode has the lower cap.
                    if (sc.Verts > (strip ? 300000 : 420000)) { full = true; break; }
                }
            }
        // the open strip: individual tufts and small patches.
        int tufts = 0;
        // The cap is checked per pass only, so the last burst can overshoot it by up to five
        // tufts.
        for (int pass = 0; pass < (city ? 180 : 390) && sc.Verts < (strip ? 400000 : 520000); pass++)
        {
            float pu = Mathf.Lerp(uMin + 20f, uMax - 20f, (float)rng.NextDouble());
            float pv = Mathf.Lerp(vMin + 18f, vMax - 18f, (float)rng.NextDouble());
            int burst = 2 + rng.Next(4);
            for (int j = 0; j < burst; j++)
            {
                float uu = pu + ((float)rng.NextDouble() - 0.5f) * 3.5f;
                float vv = pv + ((float)rng.NextDouble() - 0.5f) * 3.5f;
                if (NearHouse(uu, vv, 0.6f)) continue;
                if (city && (InCityBlocks(uu, vv, 2f) || InCore(uu, vv, 2f) || OnRoad(uu, vv, 1f))) continue;
                Vector3 w = World(uu, vv, 0f);
                if (InTrench(w, 0.8f)) continue;
                w.y = HeightAt(w) - 0.08f;
                float s = 1.0f + 0.6f * (float)rng.NextDouble();
                sc.Add(kinds[rng.Next(kinds.Count)], Matrix4x4.TRS(w, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f),
                    new Vector3(s, s * 0.8f, s)), Zone(w));
                tufts++;
            }
        }
        Debug.Log("[WE] champ de tranchées : " + tufts + " buissons");
        sc.Emit(g, "WE grass", false, root.gameObject.layer);
        if (green)    // green mode: cards over the grass branch, with the first kind's material
        {
            Material host = null;
            foreach (UnityEngine.GameObject k in kinds)
            {
                var mr = k.GetComponent<MeshRenderer>();
                if ((bool)mr && (bool)mr.sharedMaterial) { host = mr.sharedMaterial; break; }
            }
            // A failure here is logged and not thrown, so the grass already emitted stays. host is
            // null when no kind has a material.
            try { StripCards(g, host, root.gameObject.layer); }
            catch (System.Exception ex) { Debug.LogWarning("[WE] Andriïvka : touffes d'herbe : " + ex.Message); }
        }
        Debug.Log("[WE] champ de tranchées : " + placed + " touffes d'herbe (" + sc.Verts + " sommets)");
    }

    // ── the plateau's own debris: stumps, fallen logs and branches, kept off
    //   roads, houses, props and trenches, and never on a scarp. ──
    static void PlantDebris(Transform root, float F0, float F1, System.Random rng)
    {
        if (debris.Count == 0) return;
        var g = new GameObject("WE debris").transform;
        g.SetParent(root, false);
        var stumps = debris.FindAll(delegate (UnityEngine.GameObject d) { return !d.name.StartsWith("we_branch_"); });
        var scatter = debris.FindAll(delegate (UnityEngine.GameObject d) { return d.name.StartsWith("we_branch_"); });
        var sc = new Scatter();
        int n = 0;
        int target = sereb ? 1700 : (marni && MarniDug ? 900 : 420);
        // target counts attempts. Rejected spots lower n.
        for (int i = 0; i < target; i++)
        {
            // With no stumps it always picks branches. With no branches it always picks stumps.
            bool scat = scatter.Count > 0 && (stumps.Count == 0 || rng.NextDouble() < 0.45);
            UnityEngine.GameObject src = scat ? scatter[rng.Next(scatter.Count)] : stumps[rng.Next(stumps.Count)];
            // debris goes mostly between F0 and F1, the rest anywhere on the field
            float u = rng.NextDouble() < 0.6
                ? Mathf.Lerp(F0 + 10f, F1 - 10f, (float)rng.NextDouble())
                : Mathf.Lerp(uMin + 25f, uMax - 25f, (float)rng.NextDouble());
            float v = Mathf.Lerp(vMin + 16f, vMax - 16f, (float)rng.NextDouble());
            Vector3 size = SizeOf(src);
            float rr = Mathf.Max(size.x, size.z) * 0.5f;
            if (city && (InCityBlocks(u, v, rr + 2f) || OnRoad(u, v, rr + 1f))) continue;
            if (!city && OnRoad(u, v, rr + 1f)) continue;   // and never on the road
            if (NearHouse(u, v, rr + 1.5f) || NearProps(new Vector2(u, v), rr + 1f)) continue;
            Vector3 p = World(u, v, 0f);
            if (InTrench(p, rr + 1.2f)) continue;
            Quaternion rot = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            float lo = HeightAt(p), hi = lo;
            for (int i2 = 0; i2 < 8; i2++)
            {
                float t = i2 * Mathf.PI / 4f;
                float hh = HeightAt(p + (U * Mathf.Cos(t) + V * Mathf.Sin(t)) * rr * 0.8f);
                lo = Mathf.Min(lo, hh); hi = Mathf.Max(hi, hh);
            }
            // More than 1.2 m of height change around the footprint means a lip or a scarp.
            if (hi - lo > 1.2f) continue;                   // never on a lip or a scarp
            p.y = lo - (scat ? 0.05f : 0.12f);              // half buried
            float s = 0.85f + 0.3f * (float)rng.NextDouble();
            // The colliders below are still built when Headless.
            if (!Headless) sc.Add(src, Matrix4x4.TRS(p, rot, Vector3.one * s), Zone(p));
            var box = src.GetComponent<BoxCollider>();
            if ((bool)box)
            {
                var col = new GameObject("WE debris collider");
                col.transform.SetParent(g, false);
                col.transform.SetPositionAndRotation(p, rot);
                col.transform.localScale = Vector3.one * s;
                var c = col.AddComponent<BoxCollider>();
                c.center = box.center;
                c.size = box.size;
                col.isStatic = true;
            }
            // This marks the 1.5 m cell as taken so later props avoid it.
            propCells.Add(CellKey(Mathf.FloorToInt(u / 1.5f), Mathf.FloorToInt(v / 1.5f)));
            n++;
        }
        sc.Emit(g, "WE debris", true, root.gameObject.layer);
        Debug.Log("[WE] champ de tranchées : " + n + " souches, troncs couchés et branches");
    }

    /// <summary>Hamlet centre for a team: world point on its base parade
    /// ground, or null when no hamlet is known or city mode is active.</summary>
    public static Vector3? HamletCentre(int team)
    {
        // Only teams 0 and 1 are valid.
        if (team < 0 || team > 1 || !HamletKnown[team] || CityActive) return null;
        return hamletCentre[team];
    }

    /// <summary>A walk-in spawn for a team: hamlet centre with a small jitter over
    /// the parade ground, ground-snapped. Null when no hamlet is known or city
    /// mode is active.</summary>
    public static Vector3? HamletSpawn(int team)
    {
        if (team < 0 || team > 1 || !HamletKnown[team] || CityActive) return null;
        // This uses UnityEngine.Random, not the seeded rng, so each call gives a different spot.
        Vector3 p = hamletCentre[team]
                  + hamletU[team] * UnityEngine.Random.Range(-6f, 6f)
                  + HamletFacing[team] * UnityEngine.Random.Range(-2.5f, 2.5f);
        RaycastHit info;
        // The ray starts 60 m up and reaches 60 m down, on all layers, ignoring triggers. On a
        // miss the centre's height is kept.
        if (UnityEngine.Physics.Raycast(p + Vector3.up * 60f, Vector3.down,
                out info, 120f, ~0, QueryTriggerInteraction.Ignore))
            p.y = info.point.y + 0.05f;
        return p;
    }

    /// <summary>The two base hamlets: behind each team's base, four houses in two
    /// rows. Records the hamlet's crate, facing and centre for the team, and the
    /// house pads for the dig ring.</summary>
    static List<KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>>
        BaseHamlets(DordaLin.WEBattle d, List<UnityEngine.GameObject> houses)
    {
        var plan = new List<KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>>();
        if (!d || d.Teams == null || d.Teams.Length < 2 || houses.Count == 0) return plan;
        for (int team = 0; team < 2; team++)
        {
            Transform b = d.Teams[team].Base;
            if (!b) continue;
            float bu, bv;
            ToUV(b.position, out bu, out bv);
            float side = team == 0 ? -1f : 1f;
            // The hamlet lies HamletBack behind the base, away from the other team, and 14 m
            // inside the field edge.
            float hu = bu + side * HamletBack;
            hu = Mathf.Clamp(hu, uMin + 14f, uMax - 14f);
            // Team 0 takes houses 0-3 and team 1 takes 2-5, so two houses overlap.
            int ifile = team * 2;
            HamletCrate[team] = World(hu - 9f, bv - NoDigMargin, 0f);
            HamletFacing[team] = V;
            hamletCentre[team] = World(hu, bv, 0f);
            hamletU[team] = U;
            HamletKnown[team] = true;
            for (int row = -1; row <= 1; row += 2)
                for (int col = -1; col <= 1; col += 2)
                {
                    var house = houses[(ifile++) % houses.Count];
                    float pu = hu + col * 9f;
                    float pv = bv + row * 12f;
                    // z = row (±1) turns each house along V towards bv.
                    plan.Add(new KeyValuePair<UnityEngine.GameObject, UnityEngine.Vector3>(house, new Vector3(pu, pv, row)));
                    // The pad is 1 m wider than the house and its radius is unclamped, unlike the
                    // other rows.
                    housePads.Add(new Vector3(pu, pv, RadiusOf(house) + 1f));
                }
        }
        return plan;
    }

    static bool NearHouse(float u, float v, float margin)
    {
        foreach (Vector3 p in housePads)
        {
            float du = u - p.x, dv = v - p.y;
            // Each pad's z is its radius. With no pads this is always false.
            if (du * du + dv * dv < (p.z + margin) * (p.z + margin)) return true;
        }
        return false;
    }
}
