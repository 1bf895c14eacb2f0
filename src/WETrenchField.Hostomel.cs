/*
 * Builds the Hostomel battlefield entirely in code. HostoPlan edits the height grid H for roads,
 * runway, taxiways, apron and pads, places small houses along lane roads and apartment blocks in
 * rows, then carves trenches, foxholes and craters. HostoTreeSpots fills a list of tree positions.
 * HostoConcrete meshes the airport surfaces and paint and builds the hangar, tower and tanks.
 * These steps share static state, above all housePads (x, y = centre, z = radius), which several
 * steps append to and later steps read. Each placement filter consults what was already built, so
 * the order of steps decides which feature keeps a contested spot.
 */
using System; using System.Collections.Generic; using UnityEngine;

// WE Hostomel battle ground, 100% code-generated: roads, houses and
// apartment blocks, trenches, foxholes and craters, tree spots, and the
// airport concrete with its paint, control tower and fuel tanks.
public static partial class WETrenchField {
    /// <summary>
    /// Returns the small-house plan, each entry's z packed as 1000 + yaw. Apartment blocks go into
    /// the caller's town list instead, with z packed as 100 + yaw.
    /// </summary>
    static List<KeyValuePair<GameObject, Vector3>> HostoPlan(List<GameObject> houses, List<KeyValuePair<GameObject, Vector3>> town, Props props, System.Random rng) {
        var plan = new List<KeyValuePair<GameObject, Vector3>>();
        taxi = null; // built from the eval points near the end

        StripBases();

        // ---- 1. ROADS, then flat ground under the runway, taxiways, apron
        // and helicopter pads ----
        for (int r = 0; r < HostoRoads.Length; r++) {
            var pts = HostoRoads[r]; float w = HostoRoadW[r];
            for (int i = 1; i < pts.Length; i++) {
                Road(pts[i-1].x, pts[i-1].y, pts[i].x, pts[i].y, w);
                // The flatten half-width is the road's half-width plus 0.4 m, so a 6 m road
                // flattens 3.4 m each side of its line.
                FlattenSegment(pts[i-1], pts[i], w * 0.5f + 0.4f, 2.4f);
            }
        }

        // Flattens the runway to its half-width plus 1 m.
        FlattenSegment(RunS, RunN, RunW * 0.5f + 1f, 6f);
        foreach (var t in Taxiways()) { FlattenSegment(t.Key, t.Value, 8f, 4f); }
        FlattenPoly(Apron, 6f);
        foreach (var pad in HostoPads) {
            // Flattens a 22 m square centred on each helicopter pad.
            FlattenPoly(new[] {
                pad + new Vector2(-11f, -11f), pad + new Vector2(11f, -11f),
                pad + new Vector2(11f, 11f), pad + new Vector2(-11f, 11f),
            }, 4f);
        }
        // The hangar is recorded as a 32 m pad, so the pad-flattening pass levels it and later
        // placement checks can see it.
        housePads.Add(new Vector3(HangarAt.x, HangarAt.y, 32f));

        // Concrete/paint rings stay even — they read lower than gravel (y0).
        int c0 = Mathf.Max(0, Mathf.FloorToInt((360f - uMin) / Cell));
        int c1 = Mathf.Min(nu, Mathf.CeilToInt((1870f - uMin) / Cell));
        int r0 = Mathf.Max(0, Mathf.FloorToInt((-140f - vMin) / Cell));
        int r1 = Mathf.Min(nv, Mathf.CeilToInt((260f - vMin) / Cell));
        for (int i = c0; i <= c1; i++) for (int q = r0; q <= r1; q++) {
            Vector2 cp = new Vector2(uMin + i * Cell, vMin + q * Cell);
            // Concrete cells drop to y0 − 0.22. The slabs are laid at y0 + 0.02, so the ground
            // stays 0.24 m below the concrete and cannot poke through it.
            if (OnConcrete(cp, -0.6f)) { H[i, q] = y0 - 0.22f; }
        }

        // ---- 2. HOUSES: small houses along each lane road, facing the
        // road, with a cellar behind every third one ----
        var lanes = new List<GameObject>();
        // Lane houses use only models of radius 8 m or less. If fewer than three qualify, all
        // houses are used.
        foreach (var h in houses) { if (RadiusOf(h) <= 8f) { lanes.Add(h); }}
        if (lanes.Count < 3) { lanes = houses; }

        int fi = 0, placed = 0;
        if (lanes.Count > 0) {
            for (int lane = 0; lane < HostoLaneRoad.Length; lane++) {
                Vector2[] pts = HostoRoads[HostoLaneRoad[lane]]; float side = HostoLaneSide[lane];
                float len = LengthOf(pts);
                // On road 0, only the first 230 m carry houses.
                float lim = HostoLaneRoad[lane] == 0 ? Mathf.Min(len, 230f) : len;
                float gap = 6f + (float)rng.NextDouble() * 4f;
                int guard = 0;
                // A rejected spot only moves gap 4 m forward, so the guard caps each lane at 80
                // tries.
                while (gap < lim - 4f && guard++ < 80) {
                    // Models cycle by (fi·7 + lane) mod count, so neighbouring slots and lanes get
                    // different models.
                    GameObject h = lanes[(fi++ * 7 + lane) % lanes.Count];
                    float rh = Mathf.Clamp(RadiusOf(h), 2f, 8f);
                    // The house centre sits rh further along the road than gap, so its near edge
                    // starts at gap.
                    Vector2 d; Vector2 a = Along(pts, gap + rh, out d);
                    Vector2 n = North(d) * side;
                    // Setback from the road line = half road width + 2.5 m + radius + 0–2 m. For a
                    // 6 m road and rh 5 that is 10.5–12.5 m.
                    Vector2 c = a + n * (HostoRoadW[HostoLaneRoad[lane]] * 0.5f + 2.5f + rh + (float)rng.NextDouble() * 2f);
                    // Rejected when too close to a house, road, base, concrete or the military
                    // town, or within 14 m of the west, north or south edge.
                    if (NearHouse(c.x, c.y, 2f) || OnRoad(c.x, c.y, rh + 0.5f) || NearBase(c, HamletBack + rh) || OnConcrete(c, rh + 2f) || InPoly(MilTown, c) || c.x < uMin + 14f || c.y > vMax - 14f || c.y < vMin + 14f) { gap += 4f; continue; }
                    Vector2 f = -n;
                    // f = −n points back at the road, so every house faces its lane.
                    float yaw = Mathf.Atan2(f.y, f.x) * Mathf.Rad2Deg;
                    plan.Add(new KeyValuePair<GameObject, Vector3>(h, new Vector3(c.x, c.y, 1000f + Mathf.Repeat(yaw, 360f))));
                    housePads.Add(new Vector3(c.x, c.y, rh));
                    placed++;
                    // cellar just behind every third house, skipped next to
                    // another house or on a road
                    if (placed % 3 == 0) {
                        Vector2 cp = c + n * (rh + 3.4f);
                        if (!NearHouse(cp.x, cp.y, 2.2f) && !OnRoad(cp.x, cp.y, 2.5f)) { Cellar(cp, -n, props); }
                    }
                    // Advances by the house's diameter plus a 4–10 m gap.
                    gap += 2f * rh + 4f + (float)rng.NextDouble() * 6f;
                }
            }
        }

        // ---- 3. FULL BUILDINGS: whole apartment-block models (never a
        // ruined one) in rows inside the terminal block and off the apron
        // edges ----
        var townModels = WEModels.City().FindAll((GameObject g) => g && g.name.IndexOf("Ruined", StringComparison.OrdinalIgnoreCase) < 0);
        // Falls back to the Town set only when no non-ruined City model exists.
        if (townModels.Count == 0) { townModels = WEModels.Town(); }
        Debug.Log("[WE] Hostomel : " + townModels.Count + " modèles d'immeubles entiers");
        int placedTown = 0;
        if (townModels.Count > 0) {
            // Builds a local frame at MilTown corner 3, with unit axes dU and dV toward corners 0
            // and 2 and lengths lU and lV.
            Vector2 o = MilTown[3];
            Vector2 dU = MilTown[0] - MilTown[3], dV = MilTown[2] - MilTown[3];
            float lU = dU.magnitude, lV = dV.magnitude;
            dU /= lU; dV /= lV;
            float yawMagM = Mathf.Atan2(dV.y, dV.x) * Mathf.Rad2Deg;
            int idx = 0;

            // rows 46 m apart, starting 28 m in and 24 m from the corner,
            // 14-22 m gaps between blocks; none near spot A or on a road.
            for (float v = 28f; v < lV - 20f; v += 46f) {
                for (float u = 24f; u < lU - 20f; ) {
                    GameObject m = townModels[(idx++ * 5 + 1) % townModels.Count];
                    var inf = m.GetComponent<WEModelInfo>();
                    // Footprint comes from WEModelInfo when present, otherwise from the mesh
                    // bounds.
                    Vector3 sz = inf ? inf.Size : m.GetComponent<MeshFilter>().sharedMesh.bounds.size;
                    float lenX = Mathf.Max(8f, sz.x);
                    Vector2 c = o + dU * (u + lenX * 0.5f) + dV * v;
                    // rr is half the footprint's diagonal, the block's bounding radius.
                    float rr = Mathf.Sqrt(lenX * lenX + sz.z * sz.z) * 0.5f;
                    if (Vector2.Distance(c, HostoSpots()["A"]) > rr + 12f && !OnRoad(c.x, c.y, rr * 0.6f)) {
                        // The yaw is stored as 90° minus the dV-axis angle, wrapped to 0–360, so
                        // each row shares one heading.
                        town.Add(new KeyValuePair<GameObject, Vector3>(m, new Vector3(c.x, c.y, 100f + Mathf.Repeat(90f - yawMagM, 360f))));
                        housePads.Add(new Vector3(c.x, c.y, rr));
                        placedTown++;
                    }
                    // Advances along the row by the block's length plus 14–22 m.
                    u += lenX + 14f + (float)rng.NextDouble() * 8f;
                }
            }

            // blocks 22 m out from the apron edges, every 55 m, facing the
            // apron, on the side away from (560, 60).
            for (int k = 1; k < 4; k++) {
                Vector2 p0 = Apron[k], p1 = Apron[k + 1];
                Vector2 edge = (p1 - p0).normalized;
                // A perpendicular to the edge. It is flipped when it points toward (560, 60), so
                // blocks land on the far side.
                Vector2 outward = new Vector2(edge.y, -edge.x);
                if (Vector2.Dot(outward, (p0 + p1) * 0.5f - new Vector2(560f, 60f)) < 0f) { outward = -outward; }
                for (float s = 20f; s < Vector2.Distance(p0, p1) - 20; s += 55f) {
                    GameObject m = townModels[(idx++ * 3) % townModels.Count];
                    Vector2 c = p0 + edge * s + outward * 22f;
                    if (NearHouse(c.x, c.y, 6f) || OnRoad(c.x, c.y, 8f) || c.y > vMax - 20f) { continue; }
                    // The yaw looks back along −outward, toward the apron.
                    float yaw = Mathf.Atan2(-outward.y, -outward.x) * Mathf.Rad2Deg;
                    town.Add(new KeyValuePair<GameObject, Vector3>(m, new Vector3(c.x, c.y, 100f + Mathf.Repeat(90f - yaw, 360f))));
                    housePads.Add(new Vector3(c.x, c.y, 14f));
                    placedTown++;
                }
            }
        }

        // Flat ground under every house pad, blended out over 2.5 m.
        foreach (var t in housePads) {
            // The level disc is the pad radius plus 1.2 m. Beyond that, height blends back to the
            // original over fo = 2.5 m.
            float r2 = t.z + 1.2f, fo = 2.5f;
            int mc0 = Mathf.Max(0, Mathf.FloorToInt((t.x - (r2 + fo) - uMin) / Cell));
            int mc1 = Mathf.Min(nu, Mathf.CeilToInt((t.x + (r2 + fo) - uMin) / Cell));
            int mr0 = Mathf.Max(0, Mathf.FloorToInt((t.y - (r2 + fo) - vMin) / Cell));
            int mr1 = Mathf.Min(nv, Mathf.CeilToInt((t.y + (r2 + fo) - vMin) / Cell));
            for (int i = mc0; i <= mc1; i++) for (int q = mr0; q <= mr1; q++) {
                float dx = uMin + i * Cell - t.x, dz = vMin + q * Cell - t.y;
                // w2 is 0 inside r2 and 1 past r2 + fo. For radius 5 at distance 7.2 m: r2 = 6.2
                // and w2 = 0.4, so the height lies 40% of the way from y0 back to the original.
                float w2 = Mathf.Clamp01((Mathf.Sqrt(dx*dx+dz*dz) - r2) / fo);
                H[i, q] = Mathf.Lerp(y0, H[i, q], w2);
        }}

        // ---- 4. TRENCHES: one batch per infantry net (terrain + hole) ----
        int nets = 0;
        foreach (var net in HostoTrenches) {
            // When KitChain or KitReady reports true, the net is counted and the hand-carved
            // trench below is skipped. Seeds run 9300, 9301… by net index.
            if (KitChain(net, 9300 + nets, -1f, LengthOf(net) > 60f) || KitReady()) { nets++; continue; }
            float total = LengthOf(net);
            // zig-zag the line every ~5.5 m; nets longer than 60 m also get
            // a side ramp every 36 m
            List<Vector2> wall = new List<Vector2>();
            // A 44 m net gives 8 segments. Inner vertices alternate ±1.4 m across the line, and
            // the ends stay on it.
            int seg = Mathf.Max(2, Mathf.RoundToInt(total / 5.5f));
            for (int i = 0; i <= seg; i++) {
                Vector2 dd; Vector2 a = Along(net, total * i / seg, out dd);
                float off = i == 0 || i == seg ? 0f : ((i & 1) == 0 ? 1.4f : -1.4f);
                wall.Add(a + North(dd) * off);
            }
            Trench(wall, true, true, props, 1f, true, Deep, false); nets++;
            // Ramps start at 20 m, repeat every 36 m and stop 12 m short of the end. Each runs
            // from 0.8 m to 9 m off the line, leaning 1.5 m forward.
            if (total > 60f) { for (float s = 20f; s < total - 12f; s += 36f) {
                Vector2 d; Vector2 a = Along(net, s, out d);
                Vector2 n = North(d);
                List<Vector2> rampPts = new List<Vector2>(); rampPts.Add(a - n * 0.8f); rampPts.Add(a - n * 9f + d * 1.5f);
                Trench(rampPts, false, true, props, 1f, false, Deep, false); }}
        }

        // ---- 5. FOXHOLES + CRATERS in open ground ----
        for (int k = 0; k < 60; k++) {
            // Sixty candidates, not sixty foxholes: rejected ones are simply dropped.
            Vector2 c = new Vector2(Mathf.Lerp(420f, 1650f, (float)rng.NextDouble()), Mathf.Lerp(-200f, 260f, (float)rng.NextDouble()));
            if (OnRoad(c.x, c.y, 3f) || NearHouse(c.x, c.y, 3f) || NearBase(c, 40f) || OnConcrete(c, 3f) || InTrench(World(c.x, c.y, 0f), 2.5f)) { continue; }
            Foxhole(c, props, rng);
        }

        int spots = 0;
        // Stops after 900 tries or 420 craters. Three in four candidates fall in the airfield box,
        // the rest anywhere in the field margins.
        for (int tries = 0; tries < 900 && spots < 420; tries++) {
            Vector2 c = rng.NextDouble() < 0.75
                ? new Vector2(Mathf.Lerp(380f, 1700f, (float)rng.NextDouble()), Mathf.Lerp(-230f, 330f, (float)rng.NextDouble()))
                : new Vector2(Mathf.Lerp(uMin + 20f, uMax - 20f, (float)rng.NextDouble()), Mathf.Lerp(vMin + 16f, vMax - 16f, (float)rng.NextDouble()));
            float rr = 1.5f + (float)rng.NextDouble() * 2.8f;
            if (OnRoad(c.x, c.y, rr + 1.5f) || NearHouse(c.x, c.y, rr + 2f) || NearBase(c, RunW) || OnConcrete(c, rr + 1f) || InTrench(World(c.x, c.y, 0f), rr + 1.5f)) { continue; }
            // Depth grows with radius: r = 3 gives 0.6 + 0.96 = 1.56.
            Crater(c, rr, 0.6f + rr * 0.32f);
            spots++;
        }

        Debug.Log("[WE] Hostomel : " + HostoRoads.Length + " routes, " + placed + " maisons, " + placedTown + " immeubles, " + nets + " tranchées, " + spots + " trous d'obus");
        return plan;
    }

    // Tree spots: belts along the roads, open woods south, clumps north,
    // a few round small pads, and rings along the field's edge.
    static void HostoTreeSpots(List<Vector2> spots, System.Random rng) {
        // Every 2.2 m along a belt, two trees are scattered up to ±w across and ±1 m along the
        // line.
        for (int i = 0; i < HostoBelts.Length; i++) {
            var pts = HostoBelts[i]; float len = LengthOf(pts); float w = HostoBeltW[i];
            for (float s = 0f; s <= len; s += 2.2f) {
                Vector2 d; Vector2 a = Along(pts, s, out d); Vector2 n = North(d);
                for (int k = 0; k < 2; k++) {
                    Vector2 c = a + n * (((float)rng.NextDouble() * 2f - 1f) * w) + d * (((float)rng.NextDouble() - 0.5f) * 2f);
                    if (OnRoad(c.x, c.y, 1.5f) || OnConcrete(c, 3f)) { continue; }
                    spots.Add(c);
                }
            }
        }
        // 5200 samples in the southern band. Perlin noise below 0.38 leaves gaps, so the trees
        // form patchy woods.
        for (int i = 0; i < 5200; i++) {
            Vector2 c = new Vector2(Mathf.Lerp(420f, 1700f, (float)rng.NextDouble()), Mathf.Lerp(vMin + 18f, -150f, (float)rng.NextDouble()));
            if (Mathf.PerlinNoise(c.x * 0.012f + 4.1f, c.y * 0.012f + 9.3f) < 0.38f || OnRoad(c.x, c.y, 2f) || OnConcrete(c, 4f) || NearHouse(c.x, c.y, 2f) || InTrench(World(c.x, c.y, 0f), 2f)) { continue; }
            spots.Add(c);
        }
        // Seventy clumps of 4–9 trees, each within ±7 m of a random centre north of v 150.
        for (int b = 0; b < 70; b++) {
            Vector2 c = new Vector2(Mathf.Lerp(300f, 1800f, (float)rng.NextDouble()), Mathf.Lerp(150f, vMax - 20f, (float)rng.NextDouble()));
            int n = 4 + rng.Next(6);
            for (int k = 0; k < n; k++) {
                Vector2 t = c + new Vector2((float)rng.NextDouble() * 14 - 7, (float)rng.NextDouble() * 14 - 7);
                if (OnRoad(t.x, t.y, 1.5f) || OnConcrete(t, 3f) || NearHouse(t.x, t.y, 1.5f) || InPoly(MilTown, t)) { continue; }
                spots.Add(t);
            }
        }

        // three trees round each small pad west of x 330, 4-11 m past its
        // footprint.
        foreach (var t in housePads) { if (t.x > 330f || t.z > 12f) { continue; }
            for (int k = 0; k < 3; k++) { float a = (float)rng.NextDouble() * Mathf.PI * 2f, r2 = t.z + 4f + (float)rng.NextDouble() * 7f;
                Vector2 c = new Vector2(t.x + Mathf.Cos(a) * r2, t.y + Mathf.Sin(a) * r2);
                if (!OnRoad(c.x, c.y, 1.5f) && !NearHouse(c.x, c.y, 1f)) { spots.Add(c); }}}

        // Three rings of trees just inside the field's edge, 4.5 m apart,
        // with posts every ~6.5 m.
        for (int k = 0; k < 3; k++) {
            // Ring k is inset 15.5 + k·NoDigMargin. Its start is offset by k·3 m, so the rings
            // stagger.
            float d0 = 15.5f + k * NoDigMargin;
            float st = 6.5f;
            float xa = uMin + d0, xb = uMax - d0, za = vMin + d0, zb = vMax - d0;
            // The step is 6.5 m × 0.8–1.2, i.e. 5.2–7.8 m. Each tree is jittered ±0.75 m across
            // the ring.
            for (float u = xa + k * 3f; u <= xb; u += st * (0.8f + 0.4f * (float)rng.NextDouble())) { spots.Add(new Vector2(u, za + ((float)rng.NextDouble() - .5f) * 1.5f)); spots.Add(new Vector2(u, zb + ((float)rng.NextDouble() - .5f) * 1.5f)); }
            for (float v = za + k * 3f; v <= zb; v += st * (0.8f + 0.4f * (float)rng.NextDouble())) { spots.Add(new Vector2(xa + ((float)rng.NextDouble() - .5f) * 1.5f, v)); spots.Add(new Vector2(xb + ((float)rng.NextDouble() - .5f) * 1.5f, v)); }
        }
    }

    // ---------------------------------------------------------------------
    // Airport concrete + paint: runway, taxiways, apron, helicopter pads,
    // the hangar, control tower and fuel tanks.
    // ---------------------------------------------------------------------
    static void HostoConcrete(Transform root, int layer) {
        var holder = new GameObject("WE airport"); var t = holder.transform; t.SetParent(root, false);

        // Shared by both slabs: adds a mesh under the holder, turns off its shadows and hides it
        // when headless.
        void Slab(string name, List<Vector3> verts, List<int> tris, Material mat) {
            var mr = MeshObject(t, name, verts, tris, mat, layer, true).GetComponent<MeshRenderer>();
            // ground slabs cast no shadow
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (Headless) { mr.enabled = false; }
        }
        Hangar(t, layer);
        AirportProps(t, layer);     // the control tower and the fuel tanks
        // Materials stay null when headless, so the null checks guard SetFloat.
        Material concrete = Headless ? null : Mat(new Color(0.52f, 0.52f, 0.5f)); if (concrete) { concrete.SetFloat("_Glossiness", 0.12f); }
        Material apronMat = Headless ? null : Mat(new Color(0.44f, 0.44f, 0.42f)); if (apronMat) { apronMat.SetFloat("_Glossiness", 0.1f); }
        // Taxiways, apron and pads sit 0.004–0.006 m above the runway, so overlapping surfaces
        // never share a height.
        float ay = y0 + 0.02f;
        var vs = new List<Vector3>(); var ts = new List<int>();
        Strip(vs, ts, RunS, RunN, RunW, 0f, true, ay);
        Slab("WE runway", vs, ts, concrete);

        vs.Clear(); ts.Clear();
        foreach (var tw in Taxiways()) { Strip(vs, ts, tw.Key, tw.Value, 15f, 0f, true, ay + 0.005f); }
        // Fans triangles from the apron's vertex average. This covers the polygon only if every
        // corner is visible from that point.
        Vector2 apc = Vector2.zero; foreach (var p in Apron) { apc += p; } apc /= Apron.Length;
        for (int i = 0; i < Apron.Length; i++) { AddTri(vs, ts, apc, Apron[i], Apron[(i + 1) % Apron.Length], ay + 0.004f); }
        foreach (var pad in HostoPads) { Strip(vs, ts, pad + new Vector2(-11f, 0f), pad + new Vector2(11f, 0f), PadSize, 0f, true, ay + 0.006f); }
        Slab("WE apron", vs, ts, apronMat);

        // Headless runs stop here, so no paint meshes are built.
        if (Headless) { return; }

        // paint: runway centerline, edges, threshold bars, an H and an
        // aiming ring on every pad, taxi lines.
        Material white = Mat(new Color(0.92f, 0.92f, 0.88f)), yellow = Mat(new Color(0.85f, 0.7f, 0.15f));
        float py = ay + 0.03f; vs.Clear(); ts.Clear();
        Vector2 rd = RunN - RunS, rdn = rd.normalized;
        // rdr is the runway's perpendicular, used for the edge lines, threshold bars and pad H.
        Vector2 rdr = new Vector2(-rdn.y, rdn.x);
        float rlen = Vector2.Distance(RunS, RunN);
        // 15 m dashes every 30 m, from 40 m in to 40 m short of the north end.
        for (float s = 40f; s < rlen - 40f; s += 30f) { // centerline
            Strip(vs, ts, RunS + rdn * s, RunS + rdn * (s + 15f), HalfBottom, 0f, true, py);
        }
        foreach (float side in new[] {-1f, 1f}) {
            // Edge lines run 1 m inside each runway edge.
            Strip(vs, ts, RunS + rdr * side * (RunW * 0.5f - 1f), RunN + rdr * side * (RunW * 0.5f - 1f), 0.6f, 0f, true, py);
        }
        foreach (float end in new[] { 0f, 1f }) { // thresholds
            // The south threshold sits 8 m in, the north one HamletBack in from the end.
            Vector2 thr = end < 0.5f ? RunS + rdn * 8f : RunN - rdn * HamletBack;
            // Twelve 18 m bars, 2.3 m apart, with the centre slot left empty.
            for (int i = -6; i <= 6; i++) { if (i == 0) { continue; }
                Strip(vs, ts, thr + rdr * i * 2.3f, thr + rdr * i * 2.3f + rdn * 18f, 1.1f, 0f, true, py);
            }
        }
        // an H on every pad
        foreach (var pad in HostoPads) {
            // The H's two legs and crossbar follow the runway axes, not the pad's.
            Strip(vs, ts, pad - rdn * 4f - rdr * 3f, pad + rdn * 4f - rdr * 3f, 1f, 0f, true, py);
            Strip(vs, ts, pad - rdn * 4f + rdr * 3f, pad + rdn * 4f + rdr * 3f, 1f, 0f, true, py);
            Strip(vs, ts, pad - rdr * 3f, pad + rdr * 3f, 1f, 0f, true, py);
            // the touchdown aiming ring, a segmented circle
            for (int k = 0; k < 24; k++) {
                // Each of the 24 strips spans a 15° arc of the 8.5 m ring.
                float a0 = (float)k / 24 * Mathf.PI * 2f, a1 = (float)(k + 1) / 24 * Mathf.PI * 2f;
                Strip(vs, ts, pad + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 8.5f, pad + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 8.5f, 0.6f, 0f, true, py);
            }
        }
        var mo = MeshObject(t, "WE runway paint", vs, ts, white, layer, false);
        mo.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        vs.Clear(); ts.Clear(); // taxi lines
        foreach (var tw in Taxiways()) { Strip(vs, ts, tw.Key, tw.Value, 0.4f, 0f, true, py); }
        var tm = MeshObject(t, "WE taxi paint", vs, ts, yellow, layer, false);
        tm.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Returns the lattice point c + (r/n)(a − c) + (s/n)(b − c). For r = 1, s = 2, n = 4 that is c
    /// + 0.25(a − c) + 0.5(b − c).
    /// </summary>
    static Vector2 Bary(Vector2 c, Vector2 a, Vector2 b, int r, int s, int n) {
        float fa = (float)r / n, fb = (float)s / n;
        return c + (a - c) * fa + (b - c) * fb;
    }

    /// <summary>
    /// Adds the triangle with both windings, so it shows from above and below.
    /// </summary>
    static void AddTri(List<Vector3> vs, List<int> ts, Vector2 p0, Vector2 p1, Vector2 p2, float y) {
        int v = vs.Count;
        foreach (var p in new[] { p0, p1, p2 }) { var w = World(p.x, p.y, 0f); w.y = y; vs.Add(w); }
        ts.Add(v); ts.Add(v + 1); ts.Add(v + 2); ts.Add(v); ts.Add(v + 2); ts.Add(v + 1);
    }

    // control tower and fuel tanks, recorded in airportProps.
    static void AirportProps(Transform parent, int layer) {
        // Clearing first keeps a rebuild from listing the tower and tanks twice.
        airportProps.Clear();
        Material conc = Headless ? null : Mat(new Color(0.62f, 0.62f, 0.6f));
        Material cab = Headless ? null : Mat(new Color(0.18f, 0.24f, 0.28f));
        Material whiteish = Headless ? null : Mat(new Color(0.72f, 0.73f, 0.7f));
        // control tower
        Vector2 tp = new Vector2(468f, 238f);
        var twr = new GameObject("WE tower"); twr.layer = layer; twr.transform.SetParent(parent, false);
        // The tower stands at the base height y0, not the sampled terrain.
        twr.transform.position = World(tp.x, tp.y, y0);
        GameObject Part(Transform p, PrimitiveType tt, Vector3 at, Vector3 size, Material m) {
            var o = GameObject.CreatePrimitive(tt); o.layer = layer; o.transform.SetParent(p, false);
            o.transform.localPosition = at; o.transform.localScale = size;
            var mr = o.GetComponent<MeshRenderer>();
            if (Headless) { mr.enabled = false; } else { mr.sharedMaterial = m; }
            o.isStatic = true;
            return o;
        }
        // The shaft is 18 m tall. The cab spans 18–20.8 m, and the roof slab sits on top at 21 m.
        Part(twr.transform, PrimitiveType.Cube, new Vector3(0f, 9f, 0f), new Vector3(5f, 18f, 5f), conc);
        Part(twr.transform, PrimitiveType.Cube, new Vector3(0f, 19.4f, 0f), new Vector3(7.5f, 2.8f, 7.5f), cab);
        Part(twr.transform, PrimitiveType.Cube, new Vector3(0f, 21f, 0f), new Vector3(8f, 0.4f, 8f), conc);
        housePads.Add(new Vector3(tp.x, tp.y, 5f));
        airportProps.Add(new KeyValuePair<GameObject, string>(twr, "TOWER"));
        for (int i = 0; i < 6; i++) { // fuel tanks, two rows of three
            // Tank centres: x 400, 416, 432 by y −125, −141. Tanks on concrete or roads are
            // skipped.
            Vector2 c = new Vector2(400f + (i % 3) * 16f, -125f - (i / 3) * 16f);
            if (OnConcrete(c, 7f) || OnRoad(c.x, c.y, 7f)) { continue; }
            var holder = new GameObject("WE fuel tank"); holder.layer = layer; holder.transform.SetParent(parent, false);
            // Each tank sits on the sampled terrain height.
            holder.transform.position = World(c.x, c.y, HeightAt(World(c.x, c.y, 0f)));
            // Unity's cylinder is 2 units tall, so a y scale of 4 makes it 8 m high, and the 4 m
            // lift puts its base on the ground.
            Part(holder.transform, PrimitiveType.Cylinder, new Vector3(0f, 4f, 0f), new Vector3(11f, 4f, 11f), whiteish);
            housePads.Add(new Vector3(c.x, c.y, 6f));
            airportProps.Add(new KeyValuePair<GameObject, string>(holder, "TANK"));
        }
    }
}
