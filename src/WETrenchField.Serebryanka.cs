/*
 * Lays out the Serebryanka trench battlefield and dresses it. SerebLines fixes the two front lines
 * and their support lines from D and RunW. SerebTrenches and ZigNet turn those lines into mirrored
 * zigzag segment networks and pass each camp's network to DugGraph. MegaRevet and MegaWire then
 * place walls, duckboards, props, ladders, sandbags and barbed wire along dugLines, and keep away
 * from dugEnds. SerebDugouts, SerebForest and SerebField add dugouts, tree spots and ground cover.
 * SunkShelter and CollarPiece build meshes for dugouts, and SunkShelter caches its copies in
 * sunkCache by piece name. The shared counters, RevetSpots and the dug lists are partial-class
 * state, so whatever fills dugLines and dugEnds must run before MegaRevet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class WETrenchField
{
    /// <summary>
    /// Returns false without placing anything unless the Megascans set is on, the map is
    /// Serebryanka and MegaLoad succeeds. Otherwise it resets the counters and RevetSpots, dresses
    /// every dug line in turn and logs the totals.
    /// </summary>
    private static bool MegaRevet(Scatter sc)
    {
        // WE-12c : parois en dur (wall_wood / wall_wood_low) le long des tranchees creusees,
        // puis caillebotis, objets, echelles, sacs de sable et barbeles.
        if (!MegaOn || !sereb || !MegaLoad()) return false;
        // A fixed seed gives the same draw sequence for the same dugLines. The mobile and desktop
        // wall fractions consume draws differently, though, so the two layouts differ.
        var rng = new System.Random(9973);
        megaWire = megaLadders = megaBags = megaProps = megaBoards = megaWalls = 0;
        RevetSpots.Clear();
        float wire = Application.isMobilePlatform ? 0.08f : 0.12f;   // part des tirages qui ouvrent une serie de parois
        string[][] order = { new[] { "wall_wood", "wall_wood_low" } };
        float[] mix = { 1f };
        foreach (var line in dugLines)
        {
            // len is the polyline's total length. Every arc position s below is measured along the
            // line from its first point and kept inside 0..len.
            float len = 0f;
            for (int i = 1; i < line.Count; i++) len += Vector2.Distance(line[i - 1], line[i]);
            for (int side = 0; side < 2; side++)
            {
                int sign = side == 0 ? -1 : 1;
                // Each side of the line starts at a random offset of 1.2 to 3.2 m, so the two
                // walls do not begin in step.
                float s = 1.2f + (float)rng.NextDouble() * 2f;
                int burst = 0, cat = 0;
                bool wide = false;
                while (s < len - 1.2f)
                {
                    // A new run is drawn when the previous one is used up. A wall run is one or
                    // two walls, and a bare run is two to six empty stretches of 2 to 3.5 m each.
                    if (burst <= 0)
                    {
                        wide = rng.NextDouble() < wire;
                        double r = rng.NextDouble(); cat = 0; float c = 0f;
                        for (int i = 0; i < mix.Length; i++) { c += mix[i]; if (r < c) { cat = i; break; } }
                        burst = wide ? 1 + rng.Next(2) : 2 + rng.Next(5);
                    }
                    burst--;
                    if (!wide)
                    {
                        s += 2f + (float)rng.NextDouble() * 1.5f;  // troncon laisse nu
                        continue;
                    }
                    // If no model is available, the cursor moves 2 m and the loop keeps going, so
                    // a missing category only leaves gaps.
                    var m = MegaPick(rng, true, order[cat]);
                    if (m == null) { s += 2f; continue; }
                    float want = 0.92f + (float)rng.NextDouble() * 0.16f;
                    float segLen = m.Size.x * want;               // longueur le long de la fosse
                    Vector2 pos;
                    Vector2 along;
                    // The segment's centre is taken at half its length ahead of s, capped 0.5 m
                    // before the line's end so Along stays on the polyline.
                    Along(line, Mathf.Min(s + segLen * 0.5f, len - 0.5f), out pos, out along);
                    Vector2 outward = -new Vector2(-along.y, along.x) * sign;  // cote parapet
                    bool busy = false;
                    // A wall is dropped near a trench end: within 6 m plus half its length plus
                    // 0.4 m. For a 3 m segment that is 7.9 m.
                    foreach (var e in dugEnds) if (Vector2.Distance(e, pos) < 6f + segLen * 0.5f + 0.4f) busy = true;
                    // Three probes at the segment's start, middle and end, each 2.25 m along
                    // -outward, reject the wall if another dug line lies within 1.6 m. This keeps
                    // panels out of junctions.
                    if (!busy) foreach (float off in new[] { -segLen * 0.5f, 0f, segLen * 0.5f })
                        if (NearDug(pos + along * off - outward * 2.25f, 1.6f)) { busy = true; break; }
                    // On a rejection the run is cancelled, so the next pass draws a fresh one, and
                    // the cursor moves only 1.2 m.
                    if (busy) { s += 1.2f; burst = 0; continue; }
                    float gh = HeightAt(World(pos.x, pos.y, 0f));
                    Vector2 tp = pos - outward * 1.95f;          // pied de paroi vers le fond
                    // fh is the drop from the rim to the point 1.95 m toward the floor, kept
                    // between 0.8 and 2.4 m. It sets the wall height.
                    float fh = Mathf.Clamp(HeightAt(World(tp.x, tp.y, 0f)) - gh, 0.8f, 2.4f);
                    bool low = m.Cat == "wall_wood_low" && m.Size.y < 0.8f;
                    // Vertical scale is chosen so the model spans the drop. With fh 1.6 and Size.y
                    // 2, zs is 0.8. A low wall under 0.8 m tall fills half the drop: 1.6 × 0.5 /
                    // 0.6 ≈ 1.33. The result is clamped to 0.7..Deep.
                    float zs = Mathf.Clamp(fh * (low ? 0.5f : 1f) / Mathf.Max(0.3f, m.Size.y), 0.7f, Deep);
                    Vector3 up = (U * outward.x + V * outward.y).normalized;
                    // The anchor sits 0.64 m from the rim toward the trench. The model is then
                    // pushed half its face depth (at most 1.2 m) further in, and sunk by its
                    // Ground offset plus 7 cm.
                    Vector3 anchor = World(pos.x, pos.y, gh) - up * 0.64f;  // parement cote fosse
                    float faceW = Mathf.Min(m.Size.z, 1.2f);
                    Vector3 p = anchor - up * (faceW * 0.5f) + Vector3.down * (0.07f + m.Ground * zs);
                    Vector3 ax = Vector3.Cross(Vector3.up, up).normalized;
                    Quaternion tilt = Quaternion.AngleAxis(6f + (float)rng.NextDouble() * 3f, ax);
                    // AngleAxis can tip the top either way about ax. The dot test makes the 6 to 9
                    // degree lean always point against outward.
                    if (Vector3.Dot(tilt * Vector3.up, up) > 0f) tilt = Quaternion.Inverse(tilt);
                    Quaternion rot = tilt * Quaternion.LookRotation(up * m.FaceZ, Vector3.up)
                        * Quaternion.Euler(0f, (float)rng.NextDouble() * 3f - 1.5f, 0f);
                    sc.Add(m.Tpl, Matrix4x4.TRS(p,
                        rot, new Vector3(want, zs, 1f)), Zone(p));
                    megaWalls++;
                    // Only a sparse sample is recorded: walls 1, 24, 47 and so on, up to 14
                    // entries. Each entry holds the mid-height point of the face and its outward
                    // direction.
                    if (RevetSpots.Count < 14 && megaWalls % 23 == 1)
                        RevetSpots.Add(new KeyValuePair<string, Vector3[]>("mega_" + m.Cat,
                            new[] { anchor + Vector3.up * fh * 0.5f, up }));
                    // Advancing 97 % of the placed length makes neighbouring panels overlap
                    // slightly, so no seam shows.
                    s += segLen * 0.97f;
                }
            }
            {
                // ---- caillebotis Megascans sur la fosse ----
                for (float s2 = 2.5f; MegaBoardsOn && s2 < len - 2.5f; s2 += 2.2f + (float)rng.NextDouble() * KitTop)
                {
                    // About 58 % of the slots are skipped. Slots are 2.2 m plus a random share of
                    // KitTop apart.
                    if (rng.NextDouble() > 0.42) continue;
                    var m = MegaPick(rng, false, new[] { "duckboard" });
                    // When no duckboard model exists, the loop stops for this line instead of
                    // retrying every slot.
                    if (m == null) break;
                    Vector2 pos, along;
                    Along(line, s2, out pos, out along);
                    bool busy = false;
                    foreach (var e in dugEnds) if (Vector2.Distance(e, pos) < 7.5f) busy = true;
                    if (busy) continue;
                    Vector2 a0 = pos - along * m.Size.x * 0.5f, b0 = pos + along * m.Size.x * 0.5f;
                    float ha = HeightAt(World(a0.x, a0.y, 0f)), hb = HeightAt(World(b0.x, b0.y, 0f));
                    float hm = HeightAt(World(pos.x, pos.y, 0f));
                    // A board is placed only on a level floor. Its ends may differ by at most 0.35
                    // m, and the higher end may sit at most 0.15 m above the middle.
                    if (Mathf.Abs(ha - hb) > 0.35f || Mathf.Max(ha, hb) - hm > 0.15f) continue;  // sol reel
                    Vector3 p1 = World(a0.x, a0.y, ha), p2 = World(b0.x, b0.y, hb);
                    // The board is raised so it rests on its higher end. With ha 0.1 and hb 0.3
                    // the lift is 0.3 − 0.2 + 0.01 = 0.11 m.
                    Vector3 mid = (p1 + p2) * 0.5f + Vector3.up * (Mathf.Max(0f, Mathf.Max(ha, hb) - (ha + hb) * 0.5f) + 0.01f);
                    Vector3 dir = (p2 - p1).normalized;
                    Quaternion rot = Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up)
                        * Quaternion.Euler(0f, (float)rng.NextDouble() * 4f - 2f, 0f);
                    sc.Add(m.Tpl, Matrix4x4.TRS(mid, rot, Vector3.one), Zone(mid));
                    megaBoards++;
                }
                // ---- objets Megascans (debris, bois, roches) au pied de la paroi
                for (float s2 = 3f; s2 < len - 3f; s2 += 6f + (float)rng.NextDouble() * 7f)
                {
                    // Props use roughly 30 % of slots spaced 6 to 13 m apart. They keep 7 m from
                    // trench ends.
                    if (rng.NextDouble() > 0.3) continue;
                    Vector2 pos, along;
                    Along(line, s2, out pos, out along);
                    bool busy = false;
                    foreach (var e in dugEnds) if (Vector2.Distance(e, pos) < 7f) busy = true;
                    if (busy) continue;
                    int side = rng.NextDouble() < 0.5 ? -1 : 1;
                    Vector2 outward = -new Vector2(-along.y, along.x) * side;
                    bool wood = rng.NextDouble() < 0.55;
                    var m = wood
                        ? MegaPick(rng, false, new[] { "debris_cloth", "stick", "beam_metal" })
                        : MegaPick(rng, false, new[] { "rock_scatter", "debris_rock" });
                    if (m == null) continue;
                    float off = Mathf.Min(m.Size.z, 0.7f) * 0.5f + 0.05f;
                    // The prop goes toward the floor edge on a randomly chosen side, just inside
                    // HalfBottom, less half its clamped depth and a 5 cm margin.
                    Vector2 op = pos - outward * (HalfBottom - off - 0.05f);
                    float gf = m.Size.x * Wall;
                    float gfz = Mathf.Min(m.Size.z, 0.7f) * Wall;
                    float h0 = HeightAt(World(op.x, op.y, 0f));
                    // Four corner samples of the footprint, scaled by Wall, keep the lowest
                    // height, so no corner of the prop floats above the ground.
                    for (int k = 0; k < 4; k++)
                    {
                        Vector2 g = along * (k < 2 ? gf : -gf) + outward * ((k & 1) == 0 ? gfz : -gfz);
                        h0 = Mathf.Min(h0, HeightAt(World(op.x + g.x, op.y + g.y, 0f)));
                    }
                    Vector3 p = World(op.x, op.y, h0 - 0.02f - m.Ground);
                    Vector3 upOut = (U * along.x + V * along.y).normalized;
                    Quaternion dir = Quaternion.LookRotation(Vector3.Cross(upOut, Vector3.up), Vector3.up)
                        * Quaternion.Euler(0f, (float)rng.NextDouble() * 30f - 15f, 0f);
                    sc.Add(m.Tpl, Matrix4x4.TRS(p, dir, Vector3.one), Zone(p));
                    megaProps++;
                    // caisses & ammo_box en pile
                    if (m.Cat == "crate" && rng.NextDouble() < 0.4)
                    {
                        var m2 = MegaPick(rng, false, new[] { "crate", "ammo_box" });
                        if (m2 != null)
                        {
                            Vector3 p2 = p + Vector3.up * (m.Ground + m.Size.y * 0.98f - m2.Ground);
                            sc.Add(m2.Tpl, Matrix4x4.TRS(p2,
                                dir * Quaternion.Euler(0f, (float)rng.NextDouble() * 40f - 20f, 0f),
                                Vector3.one), Zone(p2));
                            megaProps++;
                        }
                    }
                }
                // ---- échelles Megascans appuyées contre la paroi
                for (float s2 = 8f; s2 < len - 8f;)
                {
                    // A missing ladder model ends ladder placement for this line.
                    var m = MegaPick(rng, false, new[] { "ladder" });
                    if (m == null) break;
                    Vector2 pos, along;
                    Along(line, s2, out pos, out along);
                    int side = rng.NextDouble() < 0.5 ? -1 : 1;
                    Vector2 outward = -new Vector2(-along.y, along.x) * side;
                    // No ladder goes where another dug line lies within 1.6 m of the probe point.
                    // s2 still advances, so a rejected slot is not retried.
                    if (!NearDug(pos - outward * 2.25f, 1.6f))
                    {
                        float gh = HeightAt(World(pos.x, pos.y, 0f));
                        Vector3 up = (U * outward.x + V * outward.y).normalized;
                        Vector3 upOut = (U * along.x + V * along.y).normalized;
                        // fall is vertical tipped away from outward. The ladder's long axis runs
                        // along it.
                        Vector3 fall = (Vector3.up * Mathf.Cos(0.314159274f)
                            - up * Mathf.Sin(0.314159274f)).normalized;  // 18 degres
                        // dir is the along-trench direction with its fall component removed.
                        // LookRotation(dir, right) turns the model so its local up points across
                        // the ladder.
                        Vector3 dir = Vector3.ProjectOnPlane(upOut, fall).normalized;
                        Vector3 right = Vector3.Cross(dir, fall);
                        Quaternion rot = Quaternion.LookRotation(dir, right);
                        // The base sits 0.35 m in from the rim. It is shifted by half the model's
                        // size along fall and across right, so the model is placed by its corner,
                        // not its centre.
                        Vector3 p = World(pos.x, pos.y, gh) - up * 0.35f
                            + fall * (m.Size.x * 0.5f) - right * (m.Size.y * 0.5f);
                        sc.Add(m.Tpl, Matrix4x4.TRS(p, rot, Vector3.one), Zone(p));
                        megaLadders++;
                    }
                    s2 += 16f + (float)rng.NextDouble() * 18f;   // 16..34 m
                }
                // ---- sacs de sable sur le parapet aux coudes de la tranchée
                for (float s2 = 4f; s2 < len - 4f; s2 += 1f)
                {
                    Vector2 o0, a0, o1, a1;
                    Along(line, s2 - 2.2f, out o0, out a0);
                    Along(line, s2 + 2.2f, out o1, out a1);
                    if (Vector2.Angle(a0, a1) < 35f) continue;   // pas de coude ici
                    Vector2 pos, along;
                    Along(line, Mathf.Min(s2 + 1.7f, len - 0.5f), out pos, out along);
                    // After a bend is found, 7 m is skipped even when the random draw below then
                    // rejects it, so one bend yields at most one barrier.
                    s2 += 7f;
                    if (rng.NextDouble() > 0.6) continue;
                    var m = MegaPick(rng, false, new[] { "sandbag_barrier" });
                    if (m == null) break;
                    bool busy = false;
                    foreach (var e in dugEnds) if (Vector2.Distance(e, pos) < 7.5f) busy = true;
                    if (busy) continue;
                    // dip points from the incoming direction to the outgoing one, that is out of
                    // the bend's inner corner. When the two directions nearly cancel, the
                    // normalised vector is too short and the spot is skipped.
                    Vector2 dip = (a0 - a1).normalized;
                    if (dip.sqrMagnitude < 0.5f) continue;
                    // The barrier is set 2.61 m out along dip. It is rejected if that point or one
                    // 0.6 m further lies within 1.45 m of a dug line.
                    Vector2 qsz = pos + dip * 1.8f * 1.45f;
                    if (NearDug(qsz, 1.45f) || NearDug(qsz + dip * 0.6f, 1.45f))
                        continue;
                    float gh = HeightAt(World(qsz.x, qsz.y, 0f));
                    Vector3 p = World(qsz.x, qsz.y, gh - 0.05f - m.Ground);
                    Vector3 face = (U * dip.x + V * dip.y).normalized;
                    Quaternion rot = Quaternion.LookRotation(face, Vector3.up)
                        * Quaternion.Euler(0f, (float)rng.NextDouble() * 10f - 5f, 0f);
                    sc.Add(m.Tpl, Matrix4x4.TRS(p, rot, Vector3.one), Zone(p));
                    megaBags++;
                }
            }
        }
        // Wire is placed only on desktop, 24 m from each front line toward the centre. Any
        // exception is only logged, so the trench dressing still counts as done.
        if (!Application.isMobilePlatform)
            try
            {
                float F0, F1, S0, S1;
                SerebLines(out F0, out F1, out S0, out S1);
                MegaWire(sc, F0 + 24f, rng);
                MegaWire(sc, F1 - 24f, rng);
            }
            catch (Exception e) { Debug.LogWarning("[WE] barbelés Megascans : " + e.Message); }
        Debug.Log("[WE] tranchées Megascans : " + megaWire + " barbelés, " + megaWalls + " parois, "
            + megaBoards + " caillebotis, " + megaProps + " objets, " + megaLadders + " échelles, "
            + megaBags + " sacs sur le parapet (part des parois " + Mathf.RoundToInt(wire * 100f) + " %)");
        return true;
    }

    /// <summary>WE-12c : barbelés Megascans (barbed_wire) en rouleaux le long d'un front,
    /// a la position u, de vMin + 20 m a vMax - 20 m.</summary>
    static void MegaWire(Scatter sc, float u, System.Random rng)
    {
        // This check repeats MegaRevet's gate, so MegaWire is a no-op when called on its own
        // elsewhere.
        if (!MegaOn || !sereb || !MegaLoad()) return;
        // v runs along the front between vMin + 20 and vMax − 20. Each coil is centred half its
        // length ahead of v, with u jittered by ±1.5 m.
        for (float v = vMin + 20f; v < vMax - 20f;)
        {
            var m = MegaPick(rng, true, new[] { "barbed_wire" });
            // A missing model ends the whole front at once, not just this coil.
            if (m == null) return;
            float step = m.Size.x;
            float v2 = v + step * 0.5f;
            float uj = u + ((float)rng.NextDouble() - 0.5f) * 3f;
            Vector3 p = World(uj, v2, 0f);
            // Coils that would fall in a trench or within 3 m of a house are skipped, but v still
            // advances past them.
            if (!InTrench(p, 1.5f) && !NearHouse(uj, v2, 3f))
            {
                p.y = HeightAt(p) - m.Ground;
                Quaternion rot = Quaternion.LookRotation(Vector3.Cross((V).normalized, Vector3.up),
                    Vector3.up) * Quaternion.Euler(0f, (float)rng.NextDouble() * 10f - 5f, 0f);
                sc.Add(m.Tpl, Matrix4x4.TRS(p, rot, Vector3.one), Zone(p));
                megaWire++;
            }
            // Coils overlap by 5 % of their length. One step in four also leaves a 3 to 8 m gap.
            v += step * 0.95f + (rng.NextDouble() < 0.25 ? 3f + (float)rng.NextDouble() * 5f : 0f);
        }
    }

    /// <summary>
    /// The fronts are 72 m apart, centred on 0.5 D. The support lines lie RunW further out on each
    /// side, and S0 is never above F0 when RunW is positive.
    /// </summary>
    static void SerebLines(out float F0, out float F1, out float S0, out float S1)
    {
        // lignes de front a 36 m de part et d'autre du centre, soutien RunW en arriere
        F0 = 0.5f * D - 36f; F1 = 0.5f * D + 36f;
        S0 = F0 - RunW; S1 = F1 + RunW;
    }

    static void SerebTrenches(float F0, float F1, float S0, float S1, System.Random rng)
    {
        var vf = new List<float>();              // troncons du front : pas de 16 m
        // The front runs from −176 to 176 in 16 m steps, giving 23 breakpoints and 22 segments.
        // The .1 tolerance keeps the last point despite float rounding.
        for (float v = -176f; v <= 176.1f; v += 16f) vf.Add(v);
        var vs = new List<float>();              // troncons du soutien : pas de RunW
        for (float u = -170f; u <= 170.1f; u += RunW) vs.Add(u);
        // Communication trenches sit at the five comm v values and saps at the three saps values.
        // Both are mirrored for the second camp inside ZigNet. Seeds 9600 and 9601 go to DugGraph.
        ZigNet(F0, F1, S0, S1, vf, vs, new float[] { -150f, -88f, -24f, 40f, 120f },
            new float[] { -120f, 8f, 136f }, true, false, 9600, "Serebryanka");
        Debug.Log("[WE] Serebryanka : lignes de front u " + F0.ToString("F0") + " / " + F1.ToString("F0")
            + ", soutien " + S0.ToString("F0") + " / " + S1.ToString("F0") + ", D " + D.ToString("F0"));
    }

    /// <summary>
    /// Builds, for each camp, segments as (u0, v0, u1, v1): front and support zigzags,
    /// communication trenches, saps, dead ends and support shelters. Each camp's net and its end
    /// points go to DugGraph.
    /// </summary>
    static void ZigNet(float F0, float F1, float S0, float S1, List<float> vf, List<float> vs,
        float[] comm, float[] saps, bool teethFwd, bool supFwd, int seed, string name)
    {
        baseUV0 = Vector2.zero; baseUV1 = new Vector2(D, 0f);
        for (int side = 0; side < 2; side++)
        {
            // Side 0 is the camp at F0 facing +u. Side 1 mirrors it: it faces −u and flips the v
            // of comm and saps.
            float d = side == 0 ? 1f : -1f;
            float e = side == 0 ? 1f : -1f;      // miroir des v pour le camp RU
            float front = side == 0 ? F0 : F1, support = side == 0 ? S0 : S1;
            float tDir = teethFwd ? d : -d, sDir = supFwd ? d : -d;
            var net = new List<Vector4>();
            var ends = new HashSet<Vector2>();
            // relais alternes : decalage 5 m cote front / 6 m cote soutien
            Func<int, float> RA = k => front + tDir * ((k + side) % 2 == 1 ? 5f : 0f);
            Func<int, float> RB = k => support + sDir * ((k + side) % 2 == 1 ? 6f : 0f);
            for (int k = 0; k < vf.Count - 1; k++)
            {
                net.Add(new Vector4(RA(k), vf[k], RA(k), vf[k + 1]));   // cote front
                // Each pair of segments is joined by a cross piece at the shared v, which forms
                // the step. The last segment has no successor and gets none.
                if (k < vf.Count - 2)                 // relais : un tronc en marche d'escalier
                    net.Add(new Vector4(RA(k), vf[k + 1], RA(k + 1), vf[k + 1]));
            }
            for (int k = 0; k < vs.Count - 1; k++)
            {
                net.Add(new Vector4(RB(k), vs[k], RB(k), vs[k + 1]));   // cote soutien
                if (k < vs.Count - 2)
                    net.Add(new Vector4(RB(k), vs[k + 1], RB(k + 1), vs[k + 1]));
            }
            // seg returns the index of the front segment containing v. Values beyond either end
            // clamp to the first or last segment, so RA(seg(v)) stays defined.
            Func<float, int> seg = v => { int s = 0; while (s < vf.Count - 2 && v > vf[s + 1]) s++; return s; };
            var used = new List<float>();
            foreach (float cu in comm)                // boyaux : soutien -> front
            {
                float u = cu * e;
                // A communication trench starts 14 m behind the support line, on the far side from
                // the front. It ends on the front segment at the same v.
                net.Add(new Vector4(support - d * 14f, u, RA(seg(u)), u));
                used.Add(u);
            }
            foreach (float cv in saps)                // sapes : du front vers l'avant
            {
                // A sap leaves from the middle of its segment and runs 6 m forward. Its head is
                // recorded as a trench end.
                float v = cv * e, t = (vf[seg(v)] + vf[seg(v) + 1]) * 0.5f;
                float top = teethFwd ? RA(seg(v)) : front;
                Vector2 q = new Vector2(top + d * 6f, t);  // tete de sape
                net.Add(new Vector4(RA(seg(v)), t, q.x, q.y));
                ends.Add(q);
                used.Add(t);
            }
            // Every third segment from the second gets a 9 m dead end behind the front. It is
            // skipped when within 13 m of any comm, sap or earlier dead end.
            for (int s = 1; s < vf.Count - 2; s += 3)  // culs-de-sac derriere le front
            {
                float t = (vf[s] + vf[s + 1]) * 0.5f;
                bool clash = false;
                foreach (float cu in used) if (Mathf.Abs(cu - t) < 13f) clash = true;
                if (clash) continue;
                Vector2 q = new Vector2(RA(s) - d * 9f, t);
                net.Add(new Vector4(RA(s), t, q.x, q.y));
                ends.Add(q);
                used.Add(t);
            }
            // ---- abris sur le soutien, en alternance
            for (int s = 0; s < vs.Count - 1; s++)
            {
                // Each support segment gets a shelter 7 m either side of its midpoint,
                // alternating. It is skipped within 12 m of a communication trench or within 6 m
                // of the segment's ends.
                float v = (vs[s] + vs[s + 1]) * 0.5f + (s % 2 == 0 ? 7f : -7f);
                bool clash = false;
                foreach (float cu in comm) if (Mathf.Abs(cu * e - v) < 12f) clash = true;
                if (clash || v <= vs[s] + 6f || v >= vs[s + 1] - 6f) continue;
                Vector2 q = new Vector2(RB(s) + sDir * 9f, v);
                net.Add(new Vector4(RB(s), v, q.x, q.y));
                ends.Add(q);
            }
            DugGraph(net, ends, seed + side, name + (side == 0 ? " UA" : " RU"));
        }
    }

    /// <summary>
    /// At each of nine spots, up to 14 random tries place at most two dugouts, 8 to 22 m away,
    /// facing one of four Cards. That allows at most 18 in all.
    /// </summary>
    static void SerebDugouts(System.Random rng)
    {
        float F0, F1, S0, S1;
        SerebLines(out F0, out F1, out S0, out S1);
        var spots = new[]
        {
            new Vector2(Mathf.Lerp(F0, F1, 0.22f), -34f),
            new Vector2(0.5f * D, 0f),
            new Vector2(Mathf.Lerp(F0, F1, 0.78f), 32f),
            new Vector2(Mathf.Lerp(F0, F1, 0.45f), -135f),
            new Vector2(Mathf.Lerp(F0, F1, 0.55f), 135f),
            new Vector2(S0 - PadSize, -60f), new Vector2(S0 - PadSize, 90f),
            new Vector2(S1 + PadSize, 60f), new Vector2(S1 + PadSize, -90f),
        };
        int n = 0;
        foreach (var c in spots)
        {
            // deux abris au plus autour de chaque emplacement, en 14 essais
            int landed = 0;
            for (int t = 0; t < 14 && landed < 2; t++)
            {
                // Only Cards[0..3] are used, so Cards must hold at least four entries.
                Vector2 card = Cards[rng.Next(4)];
                float rr = 8f + (float)rng.NextDouble() * 14f;
                float ag = (float)rng.NextDouble() * Mathf.PI * 2f;
                if (KitDugoutAt(c + new Vector2(Mathf.Cos(ag), Mathf.Sin(ag)) * rr,
                    card, rng, false)) landed++;
            }
            n += landed;
        }
        Debug.Log("[WE] Serebryanka : " + n + " abris creusés dans la forêt");
    }

    static void SerebForest(List<Vector2> spots, System.Random rng)
    {
        float F0, F1, S0, S1;
        SerebLines(out F0, out F1, out S0, out S1);
        // fond, pas de 6 m
        for (float u = uMin + 14f; u <= uMax - 14f; u += 6f)
        for (float v = -191f; v <= 191f; v += 6f)
        {
            // Ground more than 8 m inside both front lines loses 45 % of its trees. The rest of
            // the map loses only 7 %.
            bool front = u > F0 + 8f && u < F1 - 8f;
            if (front && rng.NextDouble() < 0.45) continue;     // terre labouree
            if (!front && rng.NextDouble() < 0.07) continue;    // forêt
            spots.Add(new Vector2(u + ((float)rng.NextDouble() - 0.5f) * 5f,
                v + ((float)rng.NextDouble() - 0.5f) * 5f));
        }
        // bosquets entre soutien et front, des deux cotes
        for (int i = 0; i < 125; i++)
        {
            float u = rng.NextDouble() < 0.5
                ? Mathf.Lerp(S0 - 10f, F0 + 3f, (float)rng.NextDouble())
                : Mathf.Lerp(F1 - 3f, S1 + 10f, (float)rng.NextDouble());
            Vector2 c = new Vector2(u, -185f + 370f * (float)rng.NextDouble());
            int n = 3 + rng.Next(4);
            for (int k = 0; k < n; k++)
                spots.Add(c + new Vector2(((float)rng.NextDouble() * 2f - 1f) * 6f,
                    ((float)rng.NextDouble() * 2f - 1f) * 6f));
        }
        Debug.Log("[WE] Serebryanka : forêt : " + spots.Count + " emplacements d'arbres (avant tri)");
    }

    static Field SerebField(float u, float v)
    {
        var f = new Field();
        // Three Perlin layers at different scales drive grass patches, straw and scorch. The
        // offsets keep the layers uncorrelated.
        float gv = Mathf.PerlinNoise(u * 0.06f + 4.3f, v * 0.06f + 9.1f);
        float pv = Mathf.PerlinNoise(u * 0.02f + 1.7f, v * 0.02f + 6.6f);
        float zg = Mathf.PerlinNoise(u * 0.035f + 8.2f, v * 0.035f + 3.4f);
        // Grass is 0.06 until gv passes 0.55, then rises to 0.22 at gv 0.95.
        f.Grass = 0.06f + 0.16f * Mathf.Clamp01((gv - 0.55f) * 2.5f);
        f.Straw = 0.18f + 0.30f * pv;
        // mid is 1 at the map's centre line and falls to 0 at 40 m either side. At the centre,
        // grass is cut to 30 % and straw to 50 %.
        float mid = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f * D) / 40f);
        f.Grass *= Mathf.Lerp(1f, 0.3f, mid);
        f.Straw *= Mathf.Lerp(1f, 0.5f, mid);
        // Scorch runs from 0.5 to 0.95 away from the centre. At the centre, 0.2 more pushes it up
        // to the clamp at 1.
        f.Scorch = Mathf.Clamp01(0.5f + 0.45f * zg + 0.2f * mid);   // plus de zones cramees au centre
        return f;
    }

    // ---------- WE-12c : enfoncement du sol sous l'abri (m) ----------
    static float ShelterSink { get { return 0.4f; } }

    /// <summary>Copie de l'abri dont les sommets sous KitTop sont decales d'au plus
    /// ShelterSink, en rampe le long de z depuis le plateau vers son bout.
    /// Cache par nom de piece.</summary>
    static KitPiece SunkShelter(KitPiece p)
    {
        // A null or meshless piece is returned unchanged. A cached copy is reused only while its
        // mesh still exists.
        if (p == null || !p.Mesh) return p;
        KitPiece s;
        if (sunkCache.TryGetValue(p.Name, out s) && s != null && s.Mesh) return s;
        // backZ picks which end ramps toward full displacement. With W1 < W0 the ramp ends at Z1,
        // otherwise at Z0.
        bool backZ = p.W1 < p.W0;
        float full = p.Z1 - p.Z0;
        // With a 6 m piece, c is 4. When backZ is false the ramp runs from Z0 + 2 at t 0 to Z0 at
        // t 1, and vertices beyond Z0 + 2 on the far side stay unmoved.
        float c = Mathf.Max(2f, full - 2f);
        float z0 = backZ ? p.Z0 + c : p.Z1 - c;       // debut de la rampe
        float z1 = backZ ? p.Z1 : p.Z0;               // fin de la rampe
        float s1 = ShelterSink / 1.25f;
        Vector3[] src = p.Mesh.vertices;
        Vector3[] dst = new Vector3[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            Vector3 w = src[i];
            float t = Mathf.Clamp01((w.z - z0) / (z1 - z0));
            t = Mathf.SmoothStep(0f, 1f, t);
            // Only vertices below KitTop are moved, by up to 0.32 m. The shift is scaled by t and
            // by how far below KitTop they sit, so the top edge keeps its shape.
            if (w.y < KitTop - 0.02f) w.y += s1 * t * (1f - w.y / KitTop);
            dst[i] = w;
        }
        var m = new Mesh { name = p.Name + " sunk", indexFormat = p.Mesh.indexFormat };
        m.vertices = dst;
        m.normals = p.Mesh.normals;
        m.uv = p.Mesh.uv;
        m.tangents = p.Mesh.tangents;
        m.triangles = p.Mesh.triangles;
        // Normals are recomputed, since the copied ones no longer match the moved vertices.
        m.RecalculateNormals();
        m.RecalculateBounds();
        s = new KitPiece { Name = p.Name, Mesh = m, Z0 = p.Z0, Z1 = p.Z1,
            X0 = p.X0, X1 = p.X1, W0 = p.W0, W1 = p.W1, MinY = p.MinY, Block = p.Block };
        // The copy is analysed again and cached under the source name, so later calls share one
        // mesh per piece.
        s.AnalyseLow();
        sunkCache[p.Name] = s;
        return s;
    }

    // ---------- collerette de terre autour du bord ----------
    static KitPiece CollarPiece(float ax, float hw, float y0, float y1, float z, float sg)
    {
        const float t = 0.62f, ext = 2.9f;            // semelle 62 cm, joues jusqu'a 2.9 m de l'axe
        var verts = new List<Vector3>();
        var nrms = new List<Vector3>();
        var tris = new List<int>();
        // Adds one rectangle in the plane z, twice, with opposite normals and opposite winding.
        // This makes it visible from both sides. sg decides which copy faces +z.
        void Quad(float xa, float xb, float ya, float yb)
        {
            for (int k = 0; k < 2; k++)   // recto puis verso
            {
                Vector3 nm = new Vector3(0f, 0f, k == 0 ? sg : -sg);
                int b = verts.Count;
                verts.Add(new Vector3(xa, ya, z));
                verts.Add(new Vector3(xb, ya, z));
                verts.Add(new Vector3(xb, yb, z));
                verts.Add(new Vector3(xa, yb, z));
                for (int i = 0; i < 4; i++) nrms.Add(nm);
                if ((k == 0) != (sg > 0f))
                {
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
                }
                else
                {
                    tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
                }
            }
        }
        Quad(ax - ext, ax - hw, y0, y1);             // joue gauche
        Quad(ax + hw, ax + ext, y0, y1);             // joue droite
        // The sill is 1 cm wider on each side than the opening, so it overlaps the cheeks and
        // leaves no gap at the joints.
        Quad(ax - hw - 0.01f, ax + hw + 0.01f, y0, y0 + t);   // semelle
        var m = new Mesh { name = "WE dugout collar" };
        m.SetVertices(verts);
        m.SetNormals(nrms);
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        // The collar is flat, so Z0 equals Z1. W0 and W1 are zero, which gives it no taper.
        return new KitPiece { Name = "collar", Mesh = m, Z0 = z, Z1 = z, X0 = ax - ext, X1 = ax + ext, W0 = 0f, W1 = 0f };
    }
}
