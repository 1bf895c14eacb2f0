/*
 * Lays a seeded chain of trench kit pieces along a polyline, then turns the placed instances into
 * layout entries, carved terrain and published segments. KitChain walks the line by arc length and
 * picks straights, zigzags or T junctions. Each T feeds KitShelter (which calls KitDugout,
 * RoofMesh, TarpMesh and FaceAll) or a side boyau, while other pieces get KitDress props.
 * Everything is built in local lists and is only pushed into the shared trenchSegs, kitSegs and
 * kitInst after the chain succeeds. H is lowered under each piece start, and kitH keeps a copy of
 * H from the first call. KitViews later reads kitInst to build camera pairs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class WETrenchField
{
    /// Pose une chaîne de pièces du pack le long du tracé : boyaux, zigzags,
    /// T avec abri ou boyau latéral, rampes aux deux bouts s'il ne boucle pas.
    static bool KitChain(Vector2[] tl, int seed, float rear, bool comm)
    {
        if (!KitReady() || tl == null || tl.Length < 2) return false;
        // The copy is taken once, on the first call, before the lowering of H further down this
        // method.
        if (kitH == null) kitH = (float[,])H.Clone();

        float L = LengthOf(tl);
        KitPiece ramp = K("trench_Ramp");
        // Open lines need room for a ramp at each end plus 24 m of chain; with a 4 m ramp pitch, a
        // 31 m line is refused.
        if (L < 24f + 2f * ramp.Pitch) { return false; }

        // Ends closer than 0.5 m count as a loop: the walk then starts at 0 and uses the whole
        // length, while an open line keeps one ramp pitch free at each end (end = L - s0).
        bool loop = Vector2.Distance(tl[0], tl[tl.Length - 1]) < 0.5f;
        float s0 = loop ? 0f : ramp.Pitch;
        float end = L - s0;
        System.Random rng = new System.Random(seed);

        List<KitInst> list = new List<KitInst>();
        List<Vector4> segs = new List<Vector4>();
        List<Vector3> probes = new List<Vector3>();

        Vector2 ori = Along(tl, s0, out Vector2 f0);
        Vector2 at = ori;
        float s = s0;
        // The first T is tried between 9 and 17 m past the start; the same seed always gives the
        // same chain.
        float nextShelter = s0 + 9f + (float)rng.NextDouble() * 8f;
        float floorY = FloorAt(at), firstFloor = floorY;
        Vector2 endFwd = f0, firstFwd = f0;
        int created = 0, shelters = 0, tees = 0, commpsts = 0, straights = 0;
        // Flip alternates the zigzag variants piece by piece, starting on a random one.
        int flip = rng.NextDouble() < 0.5 ? 1 : 0;

        bool hitTee = false;
        while (true)
        {
            float rem = end - s;
            KitPiece piece = null;
            bool isTee = false;
            bool isZig = false;
            // A T is only tried once nextShelter is passed and more than 12 m remain; a piece
            // without Branch falls back to the ordinary draw.
            if (s >= nextShelter && rem > 12f)
            {
                piece = K(rng.NextDouble() < 0.5 ? "trench_Trench_T-junction_01"
                                                 : "trench_Trench_T-junction_02")
                        ?? K("trench_Trench_T-junction_01");
                isTee = piece != null && piece.Branch;
                if (!isTee) piece = null;
            }
            if (piece == null)
            {
                // The draw gives 12% Straight_03, 8% Straight_01, 10% Straight_02 (treated as a
                // zig), and 70% zigzags.
                double r = rng.NextDouble();
                if (r < 0.12) { piece = K("trench_Trench_Straight_03"); straights++; }
                else if (r < 0.20) { piece = K("trench_Trench_Straight_01"); straights++; }
                else if (r < 0.30) { piece = K("trench_Trench_Straight_02"); isZig = true; }
                else
                {
                    // The conditional binds looser than ??, so with flip 1 there is a 25% chance
                    // of Zigzag_03 and otherwise Zigzag_01; the extra random draw only happens
                    // when flip is 1.
                    piece = flip == 0 ? K("trench_Trench_Zigzag_02")
                          : (rng.NextDouble() < 0.25 ? K("trench_Trench_Zigzag_03") : null)
                            ?? K("trench_Trench_Zigzag_01");
                    flip = 1 - flip;
                }
                if (piece == null) piece = K("trench_Trench_Straight_02");
            }
            // A piece may overshoot the remaining length by up to 0.6 m; if even Straight_02
            // overshoots more, the chain stops here.
            if (piece.Pitch > rem + 0.6f)
            {
                KitPiece last = K("trench_Trench_Straight_02");
                if (last.Pitch > rem + 0.6f) break;
                piece = last; isTee = false; isZig = true;
            }

            Vector2 to = Along(tl, s + piece.Pitch, out Vector2 fOut);
            // The piece's end, its midpoint and the point one ramp pitch further (clamped to L)
            // must all be clear of earlier kit. The very first piece must also leave ramp room
            // behind its start.
            if (KitNear(to, 2.5f) || KitNear((at + to) * 0.5f, 2.5f)
                || KitNear(Along(tl, Mathf.Min(L, s + piece.Pitch + ramp.Pitch), out _), 2.5f)
                || (created == 0 && KitNear(at, ramp.Pitch + 2.5f)))
            {
                // A blocked start slides forward; a later blockage ends the chain and forces ramps
                // at both ends.
                if (created == 0)
                {
                    // Le départ tombe sur un obstacle : on avance de 2 m et on
                    // recommence, tant qu'il reste de la place.
                    s += 2f;
                    if (s + 12f > end) break;
                    at = ori = Along(tl, s, out f0);
                    floorY = firstFloor = FloorAt(at);
                    endFwd = firstFwd = f0;
                    nextShelter = s + 9f + (float)rng.NextDouble() * 8f;
                    continue;
                }
                hitTee = true;
                break;
            }
            Vector2 fwd = to - at;
            // A chord shorter than 1 m would give an unreliable direction, so the chain stops.
            if (fwd.sqrMagnitude < 1f) break;
            fwd.Normalize();

            bool flipTee = false;
            // The sign and size of rear set which side of the line, and how far out, branches are
            // tested.
            Vector2 side = North(fwd) * rear;
            if (isTee)
            {
                Vector3 bwd = Facing(fwd) * Vector3.right;
                Vector2 bsd = new Vector2(Vector3.Dot(bwd, U), Vector3.Dot(bwd, V));
                // The branch direction of the piece, projected onto the U, V plane, is compared
                // with side; when they point apart (after BSide's sign), the T is mirrored so its
                // branch opens toward side.
                flipTee = Vector2.Dot(bsd, side) * piece.BSide < 0f;
                Vector2 mid = (at + to) * 0.5f;
                Vector2 ip = mid + side * 6f;
                // The branch mouth is tested 6 m out from mid. A road, house, base, concrete (when
                // hosto), nearby kit, or kit 11 m out turns the T into a plain Straight_02, and to
                // and fwd are recomputed for that pitch.
                if (OnRoad(ip.x, ip.y, 3f) || NearHouse(ip.x, ip.y, 4f)
                    || NearBase(ip, 30f) || (hosto && OnConcrete(ip, 4f))
                    || KitNear(ip, 5f) || KitNear(mid + side * 11f, 3f))
                { piece = K("trench_Trench_Straight_02"); isTee = false; isZig = true;
                  flipTee = false;
                  to = Along(tl, s + piece.Pitch, out fOut);
                  fwd = (to - at).normalized; }
            }
            else if (isZig || piece.Name.Contains("Straight"))
                flipTee = rng.NextDouble() < 0.5;

            // End heights of even-indexed pieces are raised by 1 cm, so consecutive pieces never
            // share exactly the same edit height.
            float editY = FloorAt(to) + ((created & 1) == 0 ? 0.01f : 0f);
            KitInst idx = KitPlace(piece, at, fwd, floorY, editY, flipTee, list,
                                   out Vector2 nxt, out float nextY, 1f);
            // Each piece start is recorded with its floor height for the terrain lowering after
            // the walk.
            probes.Add(new Vector3(at.x, at.y, floorY));
            segs.Add(new Vector4(at.x, at.y, nxt.x, nxt.y));

            endFwd = fwd;
            if (isTee)
            {
                // The branch mouth and branch direction come from the piece's local BEdge, BZ and
                // BSide through the placed matrix; the direction is flattened to horizontal before
                // being projected to the plane.
                Vector3 wx = idx.M.MultiplyPoint3x4(new Vector3(piece.BEdge, 0f, piece.BZ));
                Vector3 bd = idx.M.MultiplyVector(new Vector3(piece.BSide, 0f, 0f));
                bd.y = 0f; bd.Normalize();
                Vector2 wp = UV(wx);
                Vector2 dir = new Vector2(Vector3.Dot(bd, U), Vector3.Dot(bd, V));
                Vector2 dird = dir.normalized;

                tees++;
                // With comm set, every third T (the 3rd, 6th, ...) gets a side boyau of
                // Straight_02 plus an end ramp instead of a shelter.
                if (comm && tees % 3 == 0)
                {
                    KitPlace(K("trench_Trench_Straight_02"), wp, dird, wx.y, wx.y,
                             rng.NextDouble() < 0.5, list, out Vector2 far, out float farY, 1f);
                    segs.Add(new Vector4(wp.x, wp.y, far.x, far.y));
                    KitPlace(ramp, far, dird, farY, farY, false, list, out Vector2 farR,
                             out float farRY, 1f);
                    segs.Add(new Vector4(far.x, far.y, farR.x, farR.y));
                    commpsts++;
                }
                else { KitShelter(wp, dird, wx.y, rng, list, segs); shelters++; AuditAdd("shelter", World(wp.x, wp.y, wx.y + KitTop)); }
                AuditAdd("tjunction", World(at.x, at.y, floorY + KitTop));
                // The next T comes 16 to 26 m after the end of this one.
                nextShelter = s + piece.Pitch + 16f + (float)rng.NextDouble() * 10f;
            }
            else
            {
                KitDress(piece, idx, isZig, rng, list);
                // Mounds go on the block instance when there is one, and only for straight or
                // zigzag, non-ramp models.
                KitInst core = idx.Block ?? idx;
                if (core.P != null && (core.P.Name.Contains("Straight") || core.P.Name.Contains("Zigzag"))
                    && !core.P.Name.Contains("Ramp")) KitMounds(core, list);
                // Nets go on Straight_03 and Straight_01, the pieces counted in straights and
                // logged as nets.
                if (piece.Name.Contains("Straight_03") || piece.Name.Contains("Straight_01"))
                    KitNetAt(at, nxt, Mathf.Min(floorY, nextY), list, 0.55);
            }

            // The next piece starts at the exit KitPlace reported, not at to, so small offsets
            // from the piece geometry carry forward.
            at = nxt;
            s += piece.Pitch;
            floorY = nextY;
            created++;
        }

        // With fewer than two pieces nothing is published; list and segs are local and are simply
        // dropped.
        if (created < 2) return false;

        // Bout bloqué : la chaîne ne boucle pas, rampes aux deux bouts.
        if (hitTee) loop = false;

        // The start ramp faces back along -firstFwd from ori, and the end ramp continues along the
        // last piece's direction.
        if (!loop)
        {
            KitPlace(ramp, ori, -firstFwd, firstFloor, firstFloor, false, list, out Vector2 far,
                     out float farY, 1f);
            segs.Add(new Vector4(ori.x, ori.y, far.x, far.y));
            KitPlace(ramp, at, endFwd, floorY, floorY, false, list, out Vector2 end2, out float y2, 1f);
            segs.Add(new Vector4(at.x, at.y, end2.x, end2.y));
        }

        // Each instance gets the next id for its Kind. An override may move or turn it; if
        // Override returns false, the instance is cleared (removed at RemoveAll below) and gets no
        // entry.
        string map = DordaLin.WEScenes.CurrentMap;
        foreach (KitInst ii in list)
        {
            Vector3 pos = ii.M.GetColumn(3);
            float yaw = ii.M.rotation.eulerAngles.y;
            string id = WEMapLayout.NextId(ii.Kind); if (!WEMapLayout.Override(map, id, ref pos, ref yaw)) { ii.P = null; continue; }
            // A change of more than 0.01° in yaw, or any change in position, rebuilds the matrix
            // with a yaw-only rotation and the instance's vertical scale Ys.
            if (pos != ((Vector3)ii.M.GetColumn(3))
                || Mathf.Abs(Mathf.DeltaAngle(yaw, ii.M.rotation.eulerAngles.y)) > 0.01f)
            {
                Matrix4x4 prev = ii.M;
                ii.M = Matrix4x4.TRS(pos, Quaternion.Euler(0, yaw, 0), new Vector3(1f, ii.Ys, 1f));
                // The block keeps its pose relative to its parent: its matrix is taken back into
                // the old parent frame and then into the new one.
                if (ii.Block != null) ii.Block.M = ii.M * prev.inverse * ii.Block.M;
            }
            WEMapLayout.Entries.Add(new WEMapLayout.Entry {
                Id = id, Kind = ii.Kind, Model = ii.P.Name, Pos = pos, Yaw = yaw });
        }
        list.RemoveAll(x => x.P == null);

        foreach (KitInst ii in list)
        {
            // Carving runs after the overrides, so it uses the final poses and skips removed
            // instances.
            if (ii.Carve) KitCarve(ii);
            if (ii.Block != null && ii.Block.Carve) KitCarve(ii.Block);
        }

        // Sous chaque départ de pièce, le relief descend à 40 cm sous le sol du
        // boyau, hors des cases emballées.
        probes.Add(new Vector3(at.x, at.y, floorY));
        // KitRim runs before the lowering, so the mask checked below is the one it leaves.
        KitRim();
        if (kitMask != null) foreach (Vector3 mm in probes)
        {
            float rr = 1f;
            // The loops cover grid nodes within rr of the probe; with Cell = 0.5 and mm.x - uMin =
            // 10, i runs from 18 to 22.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((mm.x - rr - uMin) / Cell));
            int i1 = Mathf.Min(nu, Mathf.CeilToInt((mm.x + rr - uMin) / Cell));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((mm.y - rr - vMin) / Cell));
            int j1 = Mathf.Min(nv, Mathf.CeilToInt((mm.y + rr - vMin) / Cell));
            for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
            {
                if (kitMask != null && kitMask[i, j]) continue;
                float du = uMin + i * Cell - mm.x, dv = vMin + j * Cell - mm.y;
                // Only nodes inside the 1 m circle are touched, and Min means the height can only
                // go down to 40 cm below the recorded floor, never up.
                if (du * du + dv * dv <= rr * rr)
                    H[i, j] = Mathf.Min(H[i, j], mm.z - 0.4f);
            }
        }
        // A looped chain gets a cut between its last exit and its first start, joining the two
        // floors.
        if (loop) KitCut(at, ori, floorY, firstFloor);

        // Shared state is only touched here, once the chain is known to succeed; block instances
        // are published next to their parents.
        trenchSegs.AddRange(segs);
        kitSegs.AddRange(segs);
        foreach (KitInst ii in list) { kitInst.Add(ii); if (ii.Block != null) kitInst.Add(ii.Block); }

        Debug.Log("[WE] tranchée du pack : " + Mathf.RoundToInt(L) + " m, " + created
                  + " pièces, " + shelters + " abris, " + commpsts + " boyaux, "
                  + straights + " filets");
        return true;
    }

    /// L'abri au bout de la branche d'un T : la pièce abri enfoncée, son sol,
    /// son toit et sa bâche, des caisses et des sacs à l'entrée.
    static void KitShelter(Vector2 at, Vector2 outDir, float floorY, System.Random rng,
        List<KitInst> list, List<Vector4> segs)
    {
        rng.NextDouble();
        bool bunker = false;
        KitPiece pk = bunker ? K("trench_Trench_shelter_01") : K("trench_Trench_shelter");
        // The shelter is mirrored when its W1 end is narrower than its W0 end.
        bool flip = pk.W1 < pk.W0;

        KitInst it = KitPlace(pk, at, outDir, floorY, floorY, flip, list,
                              out Vector2 end, out float endY, 1.25f);
        // The block and the instance are sunk separately by ShelterSink; the instance matrix is
        // shifted in world space.
        if (it.Block != null) SinkShelter(it.Block);
        it.M = Matrix4x4.Translate(Vector3.down * ShelterSink) * it.M;

        Matrix4x4 m = it.M;
        // The floor slab is 0.2 m thick and centred 0.1 m below the piece's centre, so its top
        // sits at the sunk floor. It is 0.3 m wider than the widest end and 0.2 m longer than the
        // pitch.
        float hx = Mathf.Max(pk.W0, pk.W1) + 0.3f;        // hors-tout du toit
        float hz = pk.Pitch + 0.2f;
        Vector3 c = m.MultiplyPoint3x4(new Vector3((pk.X0 + pk.X1) * 0.5f, 0f, (pk.Z0 + pk.Z1) * 0.5f));
        kitFloors.Add(Matrix4x4.TRS(c - Vector3.up * 0.1f, m.rotation, new Vector3(hx, 0.2f, hz)));
        segs.Add(new Vector4(at.x, at.y, end.x, end.y));

        // Roof and tarp are only added when KitPlain is set and the shelter has a block.
        if (KitPlain && it.Block != null) KitDugout(it.Block, !bunker, list);

        // Props sit 1.45 m in from the Z end chosen by flip, on the X0 or X1 side matching the
        // back edge that KitDugout uses.
        float z1 = flip ? pk.Z0 + 1.45f : pk.Z1 - 1.45f;
        float x1 = flip ? pk.X0 : pk.X1;
        float half = (flip ? pk.W0 : pk.W1) * 0.5f;

        Matrix4x4 mK = it.M;
        Quaternion r = mK.rotation;

        if (bunker)
        {
            Vector3 gun = mK.MultiplyPoint3x4(new Vector3(x1, 1.56f, z1));
            KitProp("kit_Log_bunker", gun, r, list, true, 1f);
        }

        // Two or three ammo boxes alternate sides, at least 0.4 m off x1. With half = 1.2 they sit
        // 0.8 m each way. A spot where LowAt reports more than 12 cm of rise is skipped.
        int loaf = 2 + rng.Next(2);
        for (int i = 0; i < loaf; i++)
        {
            float side = (i & 1) == 0 ? 1f : -1f;
            float px = x1 + side * Mathf.Max(0.4f, half - 0.4f);
            float pz = z1 + (float)(rng.NextDouble() - 0.5) * KitTop;
            float pdy = it.P.LowAt(px, pz, 0.25f);
            if (pdy > 0.12f) continue;
            KitProp(rng.NextDouble() < 0.5 ? "kit_Ammunition_box_01" : "kit_Ammunition_box_02",
                    mK.MultiplyPoint3x4(new Vector3(px, 0.01f, pz)),
                    r * Quaternion.Euler(0f, (float)rng.NextDouble() * 20f - 10f, 0f), list, false, 1f);
            if (rng.NextDouble() < 0.4)
            {
                // The stacked box is raised by 0.206 m to sit on the one below.
                KitProp("kit_Ammunition_box_02",
                        mK.MultiplyPoint3x4(new Vector3(px, 0.01f + 0.206f, pz)),
                        r * Quaternion.Euler(0f, (float)rng.NextDouble() * 40f - 20f, 0f), list, false, 1f);
            }
        }

        // Three sandbags sit 0.7 m apart across the entry, Wall in from the Z end; each is turned
        // 90° ± 8° and skipped where the piece rises above 12 cm.
        float entZ = flip ? pk.Z0 + Wall : pk.Z1 - Wall;
        for (int i = 0; i < 3; i++)
        {
            float bx = x1 + (i - 1) * 0.7f;
            if (it.P.LowAt(bx, entZ, 0.2f) > 0.12f) continue;
            KitProp("kit_Sandbag", mK.MultiplyPoint3x4(new Vector3(bx, 0.01f, entZ)),
                    r * Quaternion.Euler(0f, 90f + (float)rng.NextDouble() * 16f - 8f, 0f), list, false, 1f);
        }
    }

    /// Toit et bâche d'entrée d'un abri du pack ; leurs maillages sont gardés
    /// en cache par pièce et par sens.
    static void KitDugout(KitInst blk, bool roof, List<KitInst> list)
    {
        KitPiece p = blk.P;
        if (p == null) return;
        // entZ1 uses the same width test as KitShelter's flip, so roof and tarp follow the
        // shelter's mirroring.
        bool entZ1 = p.W1 < p.W0;                          // azimut : Z1 du nœud
        float W = Mathf.Max(p.W0, p.W1), Wn = Mathf.Min(p.W0, p.W1);
        float bx = entZ1 ? p.X0 : p.X1;                    // fond (X)
        float depth = p.Z1 - p.Z0;
        // The roofed span is the piece depth minus 2 m but at least 2 m. With depth 6 and entZ1,
        // zA = Z0 and zAv = Z0 + 4; otherwise zA = Z1 - 4 and zAv = Z1.
        float zE = Mathf.Max(2f, depth - 2f);
        float zA = entZ1 ? p.Z0 : p.Z1 - zE;               // bord d'amont
        float zAv = entZ1 ? p.Z0 + zE : p.Z1;              // bord d'aval (couloir)
        float zz = entZ1 ? zAv : zA;
        float halfW = W * 0.5f;                            // demi-largeur utile

        if (roof)
        {
            string rk = p.Name + (entZ1 ? "+" : "-");
            // Roofs are cached per piece name and side; an entry is rebuilt when its mesh has been
            // destroyed, which the Unity bool cast reports as false.
            if (!roofCache.TryGetValue(rk, out KitPiece rp) || rp == null || !(bool)rp.Mesh)
                roofCache[rk] = rp = new KitPiece { Name = "we_dugout_roof",
                    Mesh = RoofMesh(bx - halfW, bx + halfW, zA, zAv, entZ1) };
            list.Add(new KitInst { P = rp, M = blk.M, Collide = true, Carve = false,
                Ground = true, Ys = blk.Ys, Kind = "TRENCH_ROOF" });
        }

        // Bâche d'entrée : un pan vertical pendu au bord du toit.
        string bk = "tarp" + Wn.ToString("F2");
        if (!roofCache.TryGetValue(bk, out KitPiece tp) || tp == null || !(bool)tp.Mesh)
            roofCache[bk] = tp = new KitPiece { Name = "we_dugout_tarp",
                Mesh = TarpMesh(Wn * 0.5f + 0.2f) };
        // The tarp hangs 12 cm beyond the roof edge zz, on the outside of the roofed span.
        Matrix4x4 tm = blk.M * Matrix4x4.Translate(new Vector3(bx,0f,zz + (entZ1 ? -0.12f : 0.12f)));
        list.Add(new KitInst { P = tp, M = tm, Collide = false, Carve = false,
            Tarp = true, Ys = blk.Ys, Kind = "TRENCH_TARP" });
    }

    /// Nappe du toit : bombée jusqu'à 1.94 au-dessus de l'ouverture, retombant
    /// de 1.72 à 1.57 sur le débord, avec une sous-face plane à 1.585.
    static Mesh RoofMesh(float x0, float x1, float z0, float z1, bool entZ1)
    {
        const float sx = 0.75f, sz = 0.12f;                // débord fond / ouverture
        float ax = x0 - sx, bx = x1 + sx;
        float bz = z0 - (entZ1 ? sx : sz), az = z1 + (entZ1 ? sz : sx);
        const int N = 8;
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int i = 0; i <= N; i++)
        for (int j = 0; j <= N; j++)
        {
            // On a 9 by 9 grid, u is the larger normalised distance on either axis: 0 at the
            // centre, 1 at the opening edge, and 2 at the outer edge of the overhang.
            float x = Mathf.Lerp(ax, bx, i / (float)N);
            float z = Mathf.Lerp(bz, az, j / (float)N);
            float dx = x < x0 ? 1f + (x0 - x) / sx : x > x1 ? 1f + (x - x1) / sx
                     : Mathf.Abs(x - (x0 + x1) * 0.5f) / Mathf.Max(0.1f, (x1 - x0) * 0.5f);
            float ex = entZ1 ? sx : sz, ea = entZ1 ? sz : sx;
            float dz = z < z0 ? 1f + (z0 - z) / ex : z > z1 ? 1f + (z - z1) / ea
                     : Mathf.Abs(z - (z0 + z1) * 0.5f) / Mathf.Max(0.1f, (z1 - z0) * 0.5f);
            float u = Mathf.Max(dx, dz);
            // Inside the opening, y = 1.72 + 0.22(1 - u²), which gives 1.94 at the centre and 1.72
            // at the edge. On the overhang y falls linearly; halfway out, u = 1.5 gives 1.645.
            float y = u <= 1f ? 1.72f + 0.22f * (1f - u * u) : Mathf.Lerp(1.72f, 1.57f, Mathf.Clamp01(u - 1f));
            v.Add(new Vector3(x, y, z));
        }
        for (int j = 0; j < N; j++)
        for (int i = 0; i < N; i++)
        {
            // Grid winding is not checked here; FaceAll later turns every grid triangle upward.
            int a0 = j * (N + 1) + i, a1 = a0 + 1, q0 = a0 + N + 1, q1 = q0 + 1;
            t.Add(a0); t.Add(a1); t.Add(q0);
            t.Add(a1); t.Add(q1); t.Add(q0);
        }
        // The underside quad starts at index rid, which FaceAll uses to turn it downward.
        int rid = v.Count;                                 // sous-face, tournée vers le bas
        const float rx = 0.25f, ry = 1.585f;
        float rz0 = z0 - (entZ1 ? 0.25f : 0.1f), rz1 = z1 + (entZ1 ? 0.1f : 0.25f);
        v.Add(new Vector3(x0 - rx, ry, rz0));
        v.Add(new Vector3(x1 + rx, ry, rz0));
        v.Add(new Vector3(x1 + rx, ry, rz1));
        v.Add(new Vector3(x0 - rx, ry, rz1));
        t.Add(rid); t.Add(rid + 1); t.Add(rid + 2);
        t.Add(rid); t.Add(rid + 2); t.Add(rid + 3);
        var mesh = new Mesh { name = "we_dugout_roof" };
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        FaceAll(mesh, rid, true);
        return mesh;
    }

    /// Bâche : pan vertical de 1.62 à 0.62, bord bas en dents, visible des deux faces.
    static Mesh TarpMesh(float hx)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int i = 0; i <= 6; i++)
        {
            float x = Mathf.Lerp(-hx, hx, i / 6f);
            // Bottom vertices alternate ±5 cm in z and shift 3 cm in x, giving the toothed edge.
            float bz = (i & 1) == 0 ? 0.05f : -0.05f;
            v.Add(new Vector3(x, 1.62f, 0f));              // bord de toit
            v.Add(new Vector3(x + bz * 0.6f, 0.62f, bz));
        }
        for (int i = 0; i < 6; i++)
        {
            int a0 = i * 2, at0 = a0 + 1, q0 = a0 + 2, q1 = a0 + 3;
            // Each quad is written in both windings so the tarp shows from either side.
            t.Add(a0); t.Add(q0); t.Add(at0); t.Add(q0); t.Add(q1); t.Add(at0);    // recto
            t.Add(a0); t.Add(at0); t.Add(q0); t.Add(q0); t.Add(at0); t.Add(q1);    // verso
        }
        var mesh = new Mesh { name = "we_dugout_tarp" };
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// Oriente les triangles pour que chaque moitié regarde vers le haut si
    /// `firstUp` (indices < split), l'inverse sinon.
    static void FaceAll(Mesh mesh, int split, bool firstUp)
    {
        Vector3[] vs = mesh.vertices;
        int[] ts = mesh.triangles;
        for (int k = 0; k + 2 < ts.Length; k += 3)
        {
            // A triangle's half is decided by its first index only.
            bool up = ts[k] < split ? firstUp : !firstUp;
            Vector3 n = Vector3.Cross(vs[ts[k + 1]] - vs[ts[k]], vs[ts[k + 2]] - vs[ts[k]]);
            // A triangle whose normal has y = 0 counts as facing down, so it is flipped where up
            // is wanted.
            if ((n.y > 0f) != up)
            {
                int sw = ts[k + 1]; ts[k + 1] = ts[k + 2]; ts[k + 2] = sw;
            }
        }
        mesh.triangles = ts;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    /// Un boyau occupé : parfois une caisse à munitions, ou trois sacs, posés
    /// sur le parapet d'un côté quand il se trouve à hauteur du sommet.
    static void KitDress(KitPiece p, KitInst it, bool plain, System.Random rng, List<KitInst> list)
    {
        Matrix4x4 M = it.M;
        Quaternion r = M.rotation;
        float xc = (p.X0 + p.X1) * 0.5f;
        // In 45% of calls one side is tried, 0.75 m beyond the widest half-width and at least 1 m
        // from either end.
        if (rng.NextDouble() < 0.45)
        {
            float side = rng.NextDouble() < 0.5 ? 1f : -1f;
            float x = xc + side * (Mathf.Max(p.W0, p.W1) * 0.5f + 0.75f);
            float z = Mathf.Lerp(p.Z0 + 1f, p.Z1 - 1f, (float)rng.NextDouble());
            float top = p.LowAt(x, z, 0.4f);
            // Props only go where LowAt finds a top between 1.5 and 1.7; MaxValue means nothing
            // was found there.
            if (top != float.MaxValue && top > 1.5f && top < 1.7f)
            {
                if (rng.NextDouble() < 0.5)
                {
                    KitProp("kit_Ammunition_box_01", M.MultiplyPoint3x4(new Vector3(x, KitTop, z)),
                            r * Quaternion.Euler(0f, (float)rng.NextDouble() * 30f - 15f, 0f), list, false, 1f);
                    if (rng.NextDouble() < 0.5)
                        KitProp("kit_Ammunition_box_02", M.MultiplyPoint3x4(new Vector3(x + side * 0.1f, 1.85f, z + 0.1f)),
                                r * Quaternion.Euler(0f, (float)rng.NextDouble() * 60f, 0f), list, false, 1f);
                }
                else
                {
                    // Two bags sit side by side at z ∓ 0.31 and the third lies 0.3 m higher on top
                    // of them.
                    for (int h = 0; h < 3; h++)
                        KitProp("kit_Sandbag",
                                M.MultiplyPoint3x4(new Vector3(x, KitTop + (h == 2 ? 0.3f : 0f),
                                                               z + (h == 2 ? 0f : (h - 0.5f) * 0.62f))),
                                r * Quaternion.Euler(0f, 90f + (float)rng.NextDouble() * 12f - 6f, 0f), list, false, 1f);
                }
            }
        }
    }

    /// Points de vue d'inspection : trois vues (au-dessus, dans l'axe, de côté)
    /// sur la troisième pièce posée de chaque sorte.
    public static List<Vector3[]> KitViews()
    {
        List<Vector3[]> views = new List<Vector3[]>();
        // Keys match by substring on TRENCH_PIECE instances; the third match in kitInst order is
        // used, and kinds with fewer than three placed pieces give no views.
        foreach (string key in new[] { "shelter", "Zigzag_01", "Straight_03", "Ramp", "Zigzag_02", "Corner", "Cross", "kit_Trench_Zigzag" })
        {
            KitInst it = null; int hits = 0;
            foreach (KitInst ii in kitInst)
                if (ii.P != null && ii.Kind == "TRENCH_PIECE" && ii.P.Name.Contains(key))
                    if (++hits == 3) { it = ii; break; }
            if (it == null) continue;
            Vector3 c = it.M.MultiplyPoint3x4(new Vector3((it.P.X0 + it.P.X1) * 0.5f, 0f, (it.P.Z0 + it.P.Z1) * 0.5f));
            Vector3 fwd = it.M.MultiplyVector(Vector3.forward); fwd.y = 0f; fwd.Normalize();
            Vector3 rght = Vector3.Cross(Vector3.up, fwd);
            // Each view pairs an eye position with a target; rght is the horizontal perpendicular
            // to the piece's forward.
            views.Add(new[] { c + rght * 7f - fwd * 6f + Vector3.up * 6.5f, c + Vector3.up * 0.6f });     // entrée
            views.Add(new[] { c - fwd * 3.5f + Vector3.up * 1.55f, c + fwd * 6f + Vector3.up * 1.1f });   // axe
            views.Add(new[] { c + rght * 5f - fwd * 2f + Vector3.up * 3.3f, c + Vector3.up * 1.2f });     // fourré
        }
        return views;
    }
}
