using System;
using System.Collections.Generic;
using UnityEngine;

// ============================================================
//  WEGen_Trenches.cs — réseau de tranchées GRAPHE
//    - les points d'un tracé sont des NŒUDS : selon le nombre de bras on
//      pose un coude, un T ou une croix, orientés sur les directions réelles.
//    - entre deux nœuds, les BOYAUX sont des pièces droites (ou zigzag)
//      étirées au pas et inclinées selon le sol.
//    - une extrémité reçoit un abri ou une rampe.
// ============================================================
public static partial class WETrenchField
{
    // bras d'une pièce lus dans le maillage : sommets au sol sur chaque face
    // de la boîte englobante, largeur d'ouverture d'au moins 0.5 m.
    private static GPiece GP(string name) {
        GPiece g;
        // A cached entry is reused only while its mesh still exists. Otherwise it is rebuilt from
        // the kit.
        if (gpieces.TryGetValue(name, out g) && g != null && g.P != null && g.P.Mesh) return g;
        KitPiece p = K(name);
        if (p == null || !p.Mesh) return null;
        g = new GPiece { P = p };
        Vector3[] mv = p.Mesh.vertices;
        Bounds b = p.Mesh.bounds;
        Vector3[] dsAll = {
            new Vector3(-1, 0, 0), new Vector3(1, 0, 0),
            new Vector3(0, 0, -1), new Vector3(0, 0, 1)
        };
        foreach (Vector3 d in dsAll) {
            bool xaxis = d.x != 0f;
            float py = xaxis ? (d.x < 0 ? b.min.x : b.max.x) : (d.z < 0 ? b.min.z : b.max.z);
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 v in mv) {
                if (v.y > 0.05f) continue;
                if (Mathf.Abs((xaxis ? v.x : v.z) - py) > 0.04f) continue;
                float t = xaxis ? v.z : v.x;
                if (t < lo) lo = t;
                if (t > hi) hi = t;
            }
            // A face counts as an arm only if ground vertices (y ≤ 0.05) lie within 0.04 of it and
            // span at least 0.5 m. For example, z from -1 to 1 on the -X face gives an arm at
            // (minX, 0, 0).
            if (lo > hi || hi - lo < 0.5f) continue;
            float mid = (lo + hi) * 0.5f;
            g.Dir.Add(d);
            g.Pt.Add(xaxis ? new Vector3(py, 0, mid) : new Vector3(mid, 0, py));
        }
        float cx = 0f, cz = 0f; int n0 = 0, n1 = 0;
        for (int i = 0; i < g.Dir.Count; i++) {
            if (g.Dir[i].x != 0f) { cz += g.Pt[i].z; n1++; } else { cx += g.Pt[i].x; n0++; }
        }
        // The hub centre takes x from the arms facing Z and z from the arms facing X. It falls
        // back to the bounds centre on an axis with no arms.
        g.Center = new Vector3(n0 > 0 ? cx / n0 : b.center.x, 0,
                               n1 > 0 ? cz / n1 : b.center.z);
        g.ZMin = b.min.z; g.ZMax = b.max.z; g.XC = g.Center.x;
        for (int i = 0; i < g.Dir.Count; i++) {
            // ZMin and XC come from the -Z arm mouth and ZMax from the +Z arm. Without those arms
            // they keep the bounds values and the centre x.
            if (g.Dir[i].z < 0) { g.ZMin = g.Pt[i].z; g.XC = g.Pt[i].x; }
            if (g.Dir[i].z > 0) g.ZMax = g.Pt[i].z;
        }
        gpieces[name] = g;
        return g;
    }

    // direction monde -> direction cardinale dans le repère (U, V)
    private static Vector2 Card(Vector3 w) {
        Vector2 c = new Vector2(Vector3.Dot(w, U), Vector3.Dot(w, V));
        // Ties go to the U axis.
        return Mathf.Abs(c.x) >= Mathf.Abs(c.y)
            ? new Vector2(Mathf.Sign(c.x), 0f) : new Vector2(0f, Mathf.Sign(c.y));
    }

    // Première rotation monde qui recopie l'ENSEMBLE des bras EXPORT vers
    // l'ensemble des directions voulues.
    private static bool Orient(GPiece g, List<Vector2> want, out Quaternion R) {
        foreach (Vector2 o in Cards) {
            R = Facing(o);
            if (g.Dir.Count != want.Count) continue;
            bool all = true;
            foreach (Vector3 b in g.Dir) {
                Vector2 a = Card(R * b);
                bool hit = false;
                foreach (Vector2 w in want) if ((w - a).sqrMagnitude < 0.01f) hit = true;
                if (!hit) { all = false; break; }
            }
            // Each rotated arm must land on some wanted direction. With equal counts of distinct
            // directions, this matches the whole set.
            if (all) return true;
        }
        R = Quaternion.identity; return false;
    }

    // Une seule direction EXPORT → une direction voulue, en gardant le contrôle
    // total des axes du moyeu (pas de Quaternion.FromToRotation : le roulis autour
    // de la direction du bras serait non déterministe).
    private static Quaternion OrientOne(GPiece g, int k, Vector2 want) {
        foreach (Vector2 o in Cards) {
            Quaternion R = Facing(o);
            if ((Card(R * g.Dir[k]) - want).sqrMagnitude < 0.01f) return R;
        }
        // This fallback is used when no cardinal facing brings arm k onto want.
        return Facing(want);
    }
    // clé de direction : 0..3 = E/N/W/S
    private static int DirKey(Vector2 d) {
        if (d.x > 0.5f) return 0;
        if (d.y > 0.5f) return 1;
        if (d.x < -0.5f) return 2;
        // Any vector not clearly E, N or W, including zero, maps to S.
        return 3;
    }
    // réseau à partir des segments bruts : nœuds, boyaux, puis pose des pièces
    // du kit. tag identifie le réseau dans les journaux et le contrôle des
    // chevauchements.
    private static int KitGraph(List<Vector4> segIn, HashSet<Vector2> shelters,
        int seed, string tag) {
        if (!KitReady()) return 0;
        if (kitH == null) kitH = (float[,])H.Clone();
        GPiece gS = GP("kit_Trench_Straight");
        GPiece gZ = GP("kit_Trench_Zigzag");
        GPiece gC = GP("kit_Trench_Corner_01");
        GPiece gT = GP("kit_T_orig");
        GPiece gX = GP("kit_Trench_Cross");
        GPiece gR = GP("kit_Ramp");
        GPiece gA = GP("kit_Trench_shelter");
        if (gS == null || gC == null || gT == null || gX == null || gR == null) {
            Debug.LogWarning("[WE] réseau de tranchées : pièces manquantes");
            return 0;
        }
        System.Random rng = new System.Random(seed);
        // 1) segments bruts -> segments axiaux (un oblique est ramené sur son axe dominant)
        var rsegs = new List<KeyValuePair<Vector2, Vector2>>();
        foreach (Vector4 s in segIn) {
            Vector2 a = new Vector2(s.x, s.y), b = new Vector2(s.z, s.w);
            // An oblique segment keeps its start and moves its end onto the dominant axis. For
            // example, (0,0)-(10,3) becomes (0,0)-(10,0).
            if (Mathf.Abs(a.x - b.x) > 0.01f && Mathf.Abs(a.y - b.y) > 0.01f)
                b = Mathf.Abs(a.x - b.x) > Mathf.Abs(a.y - b.y)
                    ? new Vector2(b.x, a.y) : new Vector2(a.x, b.y);
            // Segments shorter than 1 m are dropped.
            if ((a - b).sqrMagnitude < 1f) continue;
            rsegs.Add(new KeyValuePair<Vector2, Vector2>(a, b));
        }
        // 2) nœuds UNIQUES (rayon 0.5 m) : extrémités + intersections
        var nodes = new List<GNode>();
        Func<Vector2, GNode> GetNode = p => {
            foreach (GNode n in nodes)
                if ((n.P - p).sqrMagnitude < 0.25f) return n;
            GNode nw = new GNode { P = p };
            nodes.Add(nw);
            return nw;
        };
        // extrémités
        foreach (var s in rsegs) { GetNode(s.Key); GetNode(s.Value); }
        // intersections analytiques : paires perpendiculaires, point intérieur
        for (int i = 0; i < rsegs.Count; i++)
            for (int j = 0; j < rsegs.Count; j++) {
                if (i == j) continue;
                var A = rsegs[i]; var B = rsegs[j];
                // Only perpendicular pairs can cross. Both orders (i,j) and (j,i) are tested, and
                // GetNode merges the duplicate.
                if ((Mathf.Abs(A.Key.y - A.Value.y) < 0.01f) ==
                    (Mathf.Abs(B.Key.y - B.Value.y) < 0.01f)) continue;
                Vector2 q = Mathf.Abs(A.Key.y - A.Value.y) < 0.01f
                    ? new Vector2(B.Key.x, A.Key.y) : new Vector2(A.Key.x, B.Key.y);
                if (OnSeg(q, A.Key, A.Value) && OnSeg(q, B.Key, B.Value)) GetNode(q);
            }
        // 3) boyaux : entre noeuds consécutifs d'un même segment
        var kitSegments = new List<KeyValuePair<GNode, GNode>>();
        foreach (var s in rsegs) {
            List<GNode> on = new List<GNode>();
            foreach (GNode n in nodes)
                if (OnSeg(n.P, s.Key, s.Value)) on.Add(n);
            Vector2 dir = (s.Value - s.Key).normalized;
            // Nodes are ordered by their distance along the segment from its start, so consecutive
            // entries are neighbours.
            on.Sort((p, q) => Vector2.Dot(p.P - s.Key, dir).CompareTo(
                                 Vector2.Dot(q.P - s.Key, dir)));
            for (int k = 1; k < on.Count; k++) {
                GNode p = on[k - 1], q = on[k];
                // Nodes closer than 0.5 m produce no passage.
                if ((p.P - q.P).sqrMagnitude < 0.25f) continue;
                Vector2 d = (q.P - p.P).normalized;
                Vector2 dc = Snap(d);
                if (!p.Dirs.Contains(dc)) p.Dirs.Add(dc);
                if (!q.Dirs.Contains(-dc)) q.Dirs.Add(-dc);
                kitSegments.Add(new KeyValuePair<GNode, GNode>(p, q));
            }
        }
        // 4) hauteurs (sol au point exact) et abris
        foreach (GNode n in nodes) {
            n.Y = FloorAt(n.P);
            if (shelters != null)
                foreach (Vector2 sh in shelters)
                    if ((sh - n.P).sqrMagnitude < 0.25f) n.Shelter = true;
        }
        // 5) pièces par nœud : abri ou rampe (1 dir), sinon coude / T / croix orientés
        var inst = new List<KitInst>();
        var segs = new List<Vector4>();
        int pieces = 0, dugouts = 0;
        Vector3 ka = new Vector3(1f, 1f, 1.25f);   // échelle des pièces : +25 % en Z
        foreach (GNode n in nodes) {
            int deg = n.Dirs.Count;
            if (deg == 0) continue;
            // Two opposite arms make a straight pass-through. No piece is placed, and zero arm
            // lengths let the passage run to the node.
            if (deg == 2 && Vector2.Dot(n.Dirs[0], n.Dirs[1]) < -0.5f) {
                n.Arm[DirKey(n.Dirs[0])] = 0f; n.Arm[DirKey(n.Dirs[1])] = 0f; continue;
            }
            if (deg == 1) {
                n.Arm[DirKey(n.Dirs[0])] = 0f;
                Vector3 at = World(n.P.x, n.P.y, n.Y);
                if (n.Shelter && gA != null && gA.Dir.Count >= 1) {
                    // l'abri s'oriente sur le bras unique du nœud, posé au sol
                    // du nœud et creusé comme tout kit.
                    var wa = OrientOne(gA, 0, n.Dirs[0]);
                    var sca = new Vector3(1f, 1.25f, 1.25f);
                    KitInst ab = new KitInst {
                        P = gA.P, M = Matrix4x4.TRS(at - wa * Vector3.Scale(sca,
                            gA.Pt[0]), wa, sca),
                        Collide = true, Carve = true, Ground = true,
                        Ys = 1.25f, Kind = "TRENCH_PIECE",
                    };
                    inst.Add(ab);
                    // This draw is consumed on purpose. Removing it would shift every later draw
                    // for this seed, including the crate models, offsets and yaws.
                    rng.NextDouble();   // (réservé)
                    SinkShelter(ab);
                    bool logRoof = false;
                    KitDugout(ab, !logRoof, inst);
                    KitPiece abP = gA.P;
                    bool deepAb = abP.W1 < abP.W0;
                    // The dugout interior is at least 2 m deep. For example, Z0 0 and Z1 6 give 4,
                    // so the entry is at z 2 when deep and at z 4 otherwise.
                    float inAb = Mathf.Max(2f, abP.Z1 - abP.Z0 - 2f);
                    float oaAb = deepAb ? abP.Z0 + inAb * 0.5f : abP.Z1 - inAb * 0.5f;
                    float wiAb = deepAb ? abP.X0 : abP.X1;
                    if (logRoof)
                        // poutre de couverture au plafond, au droit de l'entrée
                        KitProp("kit_Log_bunker", ab.M.MultiplyPoint3x4(
                            new Vector3(wiAb, 1.56f, oaAb)), ab.M.rotation,
                            inst, true);
                    Vector3 oEntry = ab.M.MultiplyPoint3x4(
                        new Vector3(wiAb, 0f, oaAb));
                    // The floor slab is centred 0.10 m below the entry and is 0.2 m thick, so its
                    // top is flush with the entry level.
                    kitFloors.Add(Matrix4x4.TRS(oEntry - Vector3.up * 0.10f, ab.M.rotation, new Vector3(Mathf.Max(abP.W0, abP.W1) + 0.3f, 0.2f, inAb * 1.25f + 0.3f)));
                    // deux caisses de munitions de part et d'autre de l'entrée,
                    // modèle, décalage et lacet tirés au hasard.
                    for (int bx = 0; bx < 2; bx++) {
                        string box = rng.NextDouble() < 0.5 ? "kit_Ammunition_box_01" : "kit_Ammunition_box_02";
                        // Crates sit inside the walls on each side. jz spans ±0.5 m and yaw spans
                        // ±10°, drawn in a fixed order per crate.
                        float side = (bx == 0 ? 1f : -1f) * (Mathf.Max(abP.W0, abP.W1) * 0.5f - Wall);
                        float jz = (float)(rng.NextDouble() - 0.5);
                        float yaw = (float)rng.NextDouble() * 20f - 10f;
                        KitProp(box,
                            ab.M.MultiplyPoint3x4(new Vector3(wiAb + side, 0.01f, oaAb + jz)),
                            ab.M.rotation * Quaternion.Euler(0f, yaw, 0f), inst, false);
                    }
                    Vector2 halfS = UV(oEntry);
                    segs.Add(new Vector4(n.P.x, n.P.y, halfS.x, halfS.y));
                    pieces++; dugouts++;
                    AuditAdd("shelter", World(n.P.x, n.P.y, n.Y + KitTop));
                } else if (!n.NoRamp) {
                    // rampe à l'opposé du boyau
                    Vector2 rn = -n.Dirs[0];
                    Quaternion rr = Facing(rn);
                    KitInst rp = new KitInst {
                        P = gR.P, M = Matrix4x4.TRS(at - rr * Vector3.Scale(ka,
                            new Vector3(gR.XC, 0, gR.ZMin)), rr, ka),
                        Collide = true, Carve = true, Ground = true,
                        Kind = "TRENCH_PIECE",
                    };
                    inst.Add(rp);
                    // The ramp end uses the same 1.25 Z stretch as ka.
                    Vector2 er = n.P + rn * (gR.ZMax - gR.ZMin) * 1.25f;
                    segs.Add(new Vector4(n.P.x, n.P.y, er.x, er.y));
                    pieces++;
                }
                continue;
            }
            // pièce selon le nombre de bras : coude, T ou croix
            GPiece gp;
            // Four or more arms use the cross piece.
            switch (deg) { case 3: gp = gT; break; case 2: gp = gC; break;
                          default: gp = gX; break; }
            Quaternion rr2;
            // On failure the node keeps no arm lengths, so adjoining passages run to its centre.
            if (!Orient(gp, n.Dirs, out rr2)) {
                // repli : aucune orientation de la pièce ne convient
                Debug.LogWarning("[WE] réseau de tranchées : noeud " + n.P +
                                 " sans pièce (" + deg + ")");
                continue;
            }
            Vector3 at2 = World(n.P.x, n.P.y, n.Y);
            Vector3 s2 = ka;
            KitInst ks = new KitInst {
                P = gp.P, M = Matrix4x4.TRS(at2 - rr2 * Vector3.Scale(s2, gp.Center),
                    rr2, s2),
                Collide = true, Carve = true, Ground = true,
                Kind = "TRENCH_PIECE",
            };
            inst.Add(ks);
            AuditAdd(deg == 3 ? "tjunction" : deg == 2 ? "corner" : "cross",
                     World(n.P.x, n.P.y, n.Y + KitTop));
            // longueur par bras = distance réelle moyeu -> bout du bras
            for (int i = 0; i < gp.Dir.Count; i++) {
                Vector2 wd = Card(rr2 * gp.Dir[i]);
                // Arm length is the scaled distance from hub centre to arm mouth, so the passage
                // starts where the piece ends. For example, Pt (0,0,2) with Center at the origin
                // and Z scale 1.25 gives 2.5 m.
                n.Arm[DirKey(wd)] = Vector3.Scale(s2, gp.Pt[i] - gp.Center).magnitude;
            }
            pieces++;
        }
        // 6) boyaux : entre nœuds, découpés à la longueur d'une pièce droite posée
        foreach (var ks in kitSegments) {
            GNode A = ks.Key, B = ks.Value;
            Vector2 e = B.P - A.P, d = Snap(e.normalized);
            float a0, b0;
            // A missing arm length counts as zero, so the passage starts at the node itself.
            if (!A.Arm.TryGetValue(DirKey(d), out a0)) a0 = 0f;
            if (!B.Arm.TryGetValue(DirKey(-d), out b0)) b0 = 0f;
            float boyau = Vector2.Distance(A.P, B.P);
            float axis = boyau - a0 - b0;
            // The segment is recorded even when the trimmed span is too short for a piece.
            segs.Add(new Vector4(A.P.x, A.P.y, B.P.x, B.P.y));
            if (axis < 0.25f) continue;
            float reach = (gS.ZMax - gS.ZMin) * 1.25f;   // longueur d'une pièce droite posée
            // The piece count is rounded and kept at least 1, and step = axis / seg, so the pieces
            // always fill the trimmed span exactly and are stretched or squeezed in Z. For
            // example, axis 17 m with reach 5 m gives 3 pieces of 5.67 m.
            int seg = Mathf.Max(1, Mathf.RoundToInt(axis / reach));
            float step = axis / seg;
            for (int k = 0; k < seg; k++) {
                float ta = (a0 + k * step) / boyau;
                float tb = (a0 + (k + 1) * step) / boyau;
                Vector2 at = A.P + d * (a0 + k * step);
                float y = Mathf.Lerp(A.Y, B.Y, ta), yb = Mathf.Lerp(A.Y, B.Y, tb);
                // zigzag en option sur les pas moyens
                bool slope = gZ != null && step > 6.5f && step < 13f
                    && rng.NextDouble() < 0.45;
                GPiece gd = slope ? gZ : gS;
                float lenZ = gd.ZMax - gd.ZMin;
                var sc = new Vector3(1f, 1f, step / lenZ);
                // The pitch follows the floor height change over one step. A negative X rotation
                // raises the far end when yb > y.
                float pitch = Mathf.Atan2(yb - y, step) * Mathf.Rad2Deg;
                Quaternion rot = Facing(d) * Quaternion.Euler(-pitch, 0, 0);
                Vector3 p = World(at.x, at.y, y);
                KitInst ki = new KitInst {
                    P = gd.P, M = Matrix4x4.TRS(p - rot * Vector3.Scale(sc,
                        new Vector3(gd.XC, 0, gd.ZMin)), rot, sc),
                    Collide = true, Carve = true, Ground = true,
                    Kind = "TRENCH_PIECE",
                };
                inst.Add(ki);
                pieces++;
                KitMounds(ki, inst);
                // Only straight pieces get the narrow net.
                if (!slope)
                    KitNet(ki, inst, 0.14);   // filet étroit
            }
        }
        // 7) surcharges de disposition de la carte : déplacement ou suppression
        //    de chaque pièce par son identifiant.
        string map = DordaLin.WEScenes.CurrentMap;
        foreach (KitInst r in inst) {
            Vector3 p = r.M.GetColumn(3);
            float y = r.M.rotation.eulerAngles.y;
            string routeId = WEMapLayout.NextId(r.Kind);
            Vector3 before = p;
            float beforeYaw = y;
            // A false return drops the piece. Its P is set to null here and the piece is removed
            // after the loop, but an id has already been requested for it, since NextId runs once
            // per instance in list order.
            if (!WEMapLayout.Override(map, routeId, ref p, ref y)) { r.P = null; continue; }
            // The yaw change is applied on top of the existing rotation, so pitch and roll from
            // sloped passages are kept.
            if (p != before || Mathf.Abs(Mathf.DeltaAngle(y, beforeYaw)) > 0.01f)
                r.M = Matrix4x4.TRS(p, Quaternion.Euler(0f, y, 0f) *
                    Quaternion.Inverse(Quaternion.Euler(0f, beforeYaw, 0f)) *
                    r.M.rotation, r.M.lossyScale);
            WEMapLayout.Entries.Add(new WEMapLayout.Entry { Id = routeId, Kind = r.Kind, Model = r.P.Name, Pos = p, Yaw = y });
        }
        // The overlap check, carving and rim run only on the pieces left after the overrides.
        inst.RemoveAll(r => r.P == null);
        // contrôle des chevauchements
        KitOverlapCheck(inst, tag);
        foreach (KitInst r in inst)
            if (r.Carve) KitCarve(r);
        // The rim pass runs once, after every piece of this network is carved.
        KitRim();
        trenchSegs.AddRange(segs);
        kitSegs.AddRange(segs);
        kitInst.AddRange(inst);
        Debug.Log("[WE] réseau de tranchées " + tag + " : " + nodes.Count +
                  " noeuds, " + kitSegments.Count + " boyaux, " + pieces + " pièces, " + dugouts + " abris");
        return pieces;
    }

    // direction ramenée à l'axe cardinal le plus proche
    private static Vector2 Snap(Vector2 d) {
        return Mathf.Abs(d.x) >= Mathf.Abs(d.y) ? new Vector2(Mathf.Sign(d.x), 0)
                                                : new Vector2(0, Mathf.Sign(d.y));
    }

    // p sur le segment axial [a, b], à 0.3 m près
    private static bool OnSeg(Vector2 p, Vector2 a, Vector2 b) {
        float tol = 0.3f;
        if (p.x < Mathf.Min(a.x, b.x) - tol || p.x > Mathf.Max(a.x, b.x) + tol) return false;
        if (p.y < Mathf.Min(a.y, b.y) - tol || p.y > Mathf.Max(a.y, b.y) + tol) return false;
        // A segment whose ends share x is vertical, so distance is measured in x. Otherwise it is
        // measured in y.
        return Mathf.Abs(a.x - b.x) < 0.01f ? Mathf.Abs(p.x - a.x) < tol
                                            : Mathf.Abs(p.y - a.y) < tol;
    }

    // Un abri isolé : rampe depuis le point d'accès, abri au bout de la rampe,
    // collision et creusement comme les autres kits. Refusé près des routes,
    // maisons, autres kits, bases et bords de carte.
    private static bool KitDugoutAt(Vector2 at, Vector2 w, System.Random rng, bool logsAllowed) {
        if (!KitReady()) return false;
        GPiece gR = GP("kit_Ramp");
        GPiece gA = GP("kit_Trench_shelter");
        if (gR == null || gA == null || gA.Dir.Count < 1) return false;
        w = Snap(w);
        float span = gR.ZMax - gR.ZMin;
        float ztop = span + (gA.P.Z1 - gA.P.Z0) + 1.0f;   // rampe + abri + marge
        // The full footprint is probed every 1.5 m from the access point. Any sample near a road,
        // house, kit or base, or within 20 m of the map edge, rejects the dugout before anything
        // is placed.
        for (float z = 0f; z <= ztop; z += 1.5f) {
            Vector2 c = at + w * z;
            if (OnRoad(c.x, c.y, 2f) || NearHouse(c.x, c.y, 2.2f) || KitNear(c, 3.2f) ||
                NearBase(c, 28f) || c.x < uMin + 20f || c.x > uMax - 20f ||
                c.y < vMin + 20f || c.y > vMax - 20f)
                return false;
        }
        // kitH is cloned from H only when it is still null, and later calls reuse that copy.
        if (kitH == null) kitH = (float[,])H.Clone();
        var inst = new List<KitInst>();
        Vector2 anchor = at + w * span;
        float yA = FloorAt(anchor);
        Quaternion rRot = Facing(-w);
        inst.Add(new KitInst {
            P = gR.P, M = Matrix4x4.TRS(World(anchor.x, anchor.y, yA) -
                rRot * new Vector3(gR.XC, 0, gR.ZMin), rRot, Vector3.one),
            Collide = true, Carve = true, Ground = true,
            Kind = "TRENCH_PIECE",
        });
        Quaternion sRot = OrientOne(gA, 0, -w);
        // The Z scale here is 1, so the floor depth below has no 1.25 factor.
        Vector3 sSc = new Vector3(1f, 1.25f, 1f);
        var sh = new KitInst {
            P = gA.P, M = Matrix4x4.TRS(World(anchor.x, anchor.y, yA) -
                sRot * Vector3.Scale(sSc, gA.Pt[0]), sRot, sSc),
            Collide = true, Carve = true, Ground = true, Ys = 1.25f,
            Kind = "TRENCH_PIECE",
        };
        inst.Add(sh);
        // This draw keeps the rng sequence aligned with the network dugout path.
        rng.NextDouble();   // (réservé)
        SinkShelter(sh);
        // Pas de poutre de couverture à l'entrée.
        KitDugout(sh, true, inst);
        // une caisse de munitions standard contre la paroi, à l'entrée
        KitPiece sp = gA.P;
        bool deep = sp.W1 < sp.W0;
        float inSp = Mathf.Max(2f, sp.Z1 - sp.Z0 - 2f);
        float oa = deep ? sp.Z0 + inSp * 0.5f : sp.Z1 - inSp * 0.5f;
        float wi = deep ? sp.X0 : sp.X1;
        Vector3 qEntry = sh.M.MultiplyPoint3x4(new Vector3(wi, 0f, oa));
        kitFloors.Add(Matrix4x4.TRS(qEntry - Vector3.up * 0.10f, sh.M.rotation, new Vector3(Mathf.Max(sp.W0, sp.W1) + 0.3f, 0.2f, inSp + 0.3f)));
        KitProp("kit_Ammunition_box_01",
            sh.M.MultiplyPoint3x4(new Vector3(wi + Mathf.Max(sp.W0, sp.W1) * 0.5f - Wall, 0.01f, oa)),
            sh.M.rotation, inst, false);
        string map = DordaLin.WEScenes.CurrentMap;
        foreach (KitInst r in inst) {
            Vector3 p = r.M.GetColumn(3);
            float y = r.M.rotation.eulerAngles.y;
            string routeId = WEMapLayout.NextId(r.Kind);
            Vector3 before = p;
            float beforeYaw = y;
            if (!WEMapLayout.Override(map, routeId, ref p, ref y)) { r.P = null; continue; }
            if (p != before || Mathf.Abs(Mathf.DeltaAngle(y, beforeYaw)) > 0.01f)
                r.M = Matrix4x4.TRS(p, Quaternion.Euler(0f, y, 0f) *
                    Quaternion.Inverse(Quaternion.Euler(0f, beforeYaw, 0f)) *
                    r.M.rotation, r.M.lossyScale);
            WEMapLayout.Entries.Add(new WEMapLayout.Entry { Id = routeId, Kind = r.Kind, Model = r.P.Name, Pos = p, Yaw = y });
        }
        inst.RemoveAll(r => r.P == null);
        foreach (KitInst r in inst)
            if (r.Carve) KitCarve(r);
        KitRim();
        AuditAdd("dugout", World(at.x, at.y, yA + KitTop));
        Vector2 exEntry = UV(qEntry);
        // The recorded trench segment runs from the access point to the dugout entry.
        Vector4 seg = new Vector4(at.x, at.y, exEntry.x, exEntry.y);
        trenchSegs.Add(seg);
        kitSegs.Add(seg);
        kitInst.AddRange(inst);
        return true;
    }
}
