/*
 * Builds trench-field earthworks and dressing on the height grid H, which is laid over a
 * horizontal (u, v) plane set by origin and the axes U and V. Shelters are queued in sunk by
 * SinkShelter, then KitClearRooms lowers the grid under them, records door camera views and adds
 * earth collars, and empties the queue. Mounds and nets take their random numbers from generators
 * seeded by position, so the same placement gives the same dressing. Boot runs Build when the map
 * or city scene loads, and World, ToUV and HeightAt convert between world space and grid space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public static partial class WETrenchField
{
    /// <summary>
    /// Swaps in the sunk version of the piece, lowers it and queues it for KitClearRooms, which
    /// must run later to clear the ground and empty the queue.
    /// </summary>
    static void SinkShelter(KitInst it)
    {
        if (it == null || it.P == null) return;
        it.P = SunkShelter(it.P);
        // The translation goes on the left, so the drop is straight down in world space whatever
        // rotation or scale M holds.
        it.M = Matrix4x4.Translate(Vector3.down * ShelterSink) * it.M;
        sunk.Add(it);
    }

    // Abaisse la table sous chaque abri enfoui, relève la vue de sa porte et ferme son entrée.
    static void KitClearRooms()
    {
        // With no grid the queued shelters are dropped, so none carry over into a later build.
        if (H == null || kitMask == null)
        {
            sunk.Clear();
            return;
        }
        int cleared = 0;
        foreach (KitInst it in sunk)
        {
            if (it.P == null) continue;
            KitPiece p = it.P;
            Matrix4x4 m = it.M;
            Matrix4x4 inv = m.inverse;
            Bounds bb = p.Mesh.bounds;
            float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
            // Bit 0 of c picks min or max x and bit 1 picks min or max z, so c = 0..3 visits all
            // four footprint corners at local y 0, and their uv bounding box is kept.
            for (int c = 0; c < 4; c++)
            {
                Vector2 q = UV(m.MultiplyPoint3x4(new Vector3((c & 1) == 0 ? bb.min.x : bb.max.x, 0f, (c & 2) == 0 ? bb.min.z : bb.max.z)));
                u0 = Mathf.Min(u0, q.x);
                u1 = Mathf.Max(u1, q.x);
                v0 = Mathf.Min(v0, q.y);
                v1 = Mathf.Max(v1, q.y);
            }
            // Example: u0 = 12.3, uMin = 10 and Cell = 0.5 give i0 = floor(4.6) = 4. The upper
            // ends clamp to nu and nv and the loops include them, the same last index that
            // HeightAt reads through i + 1.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((u0 - uMin) / Cell));
            int i1 = Mathf.Min(nu, Mathf.CeilToInt((u1 - uMin) / Cell));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((v0 - vMin) / Cell));
            int j1 = Mathf.Min(nv, Mathf.CeilToInt((v1 - vMin) / Cell));
            for (int i = i0; i <= i1; i++)
            {
                for (int j = j0; j <= j1; j++)
                {
                    // Each grid node goes into the piece's local space; only local x and z are
                    // used, so the height m.m13 is just a placeholder.
                    Vector3 local = inv.MultiplyPoint3x4(World(uMin + i * Cell, vMin + j * Cell, m.m13));
                    float low = p.LowAt(local.x, local.z, 0.3f);
                    // Nodes skip when there is no floor within 0.3 or the floor sits above local
                    // 1.3. Below that the grid is lowered to floor minus Wall and is never raised.
                    if (low == float.MaxValue || low > 1.3f) continue;
                    float floor = m.MultiplyPoint3x4(new Vector3(local.x, Mathf.Max(0f, low), local.z)).y;
                    if (H[i, j] > floor - Wall)
                    {
                        H[i, j] = floor - Wall;
                        cleared++;
                    }
                    // Nodes whose floor lies within the tighter 0.04 radius are marked as both kit
                    // and deep.
                    float tight = p.LowAt(local.x, local.z, 0.04f);
                    if (tight != float.MaxValue && tight <= 1.3f)
                    {
                        kitMask[i, j] = true;
                        kitDeep[i, j] = true;
                    }
                }
            }
        }

        // Door views stop once 40 are stored.
        foreach (KitInst it in sunk)
        {
            if (it.P == null || DoorViews.Count >= 40) continue;
            KitPiece p = it.P;
            Matrix4x4 m = it.M;
            // The entrance is at the narrower end. Example: with W1 >= W0 the end is Z0, dir is
            // -1, the door sample is at Z0 + 0.3 and outward is local -z.
            bool back = p.W1 < p.W0;
            float zEnd = back ? p.Z1 : p.Z0;
            float dir = back ? 1f : -1f;
            float zIn = zEnd - dir * 0.3f;
            float x = PieceAxisX(p, zIn);
            float y = p.LowAt(x, zIn, 0.1f);
            if (y == float.MaxValue) y = 0f;
            Vector3 door = m.MultiplyPoint3x4(new Vector3(x, y, zIn));
            Vector3 outward = m.MultiplyVector(new Vector3(0f, 0f, dir));
            outward.y = 0f;
            // Outward is flattened, so a piece whose local z points straight up has no usable
            // direction and is skipped.
            if (outward.sqrMagnitude < 0.0001f) continue;
            outward.Normalize();
            // The eye stands 2.6 outside the door and 1.55 up, looking at the door raised by
            // HalfBottom.
            Vector3 eye = door + outward * 2.6f + Vector3.up * 1.55f;
            DoorViews.Add(new KeyValuePair<Vector3, Vector3>(eye, door + Vector3.up * HalfBottom));
        }

        int collars = 0;
        foreach (KitInst it in sunk)
        {
            if (it.P == null || it.P.Low == null) continue;
            KitPiece p = it.P;
            bool back = p.W1 < p.W0;
            float zEnd = back ? p.Z1 : p.Z0;
            float dir = back ? 1f : -1f;
            // The collar sits 0.03 inside the entrance end and uses the floor height found 0.3
            // inside. Its half width is at least 0.35 plus 0.02; a 1.0 wide end gives 0.52.
            float zCollar = zEnd - dir * 0.03f;
            float x = PieceAxisX(p, zEnd - dir * 0.3f);
            float y = p.LowAt(x, zEnd - dir * 0.3f, 0.1f);
            if (y == float.MaxValue) y = 0f;
            float half = Mathf.Max(0.35f, (back ? p.W1 : p.W0) * 0.5f) + 0.02f;
            kitInst.Add(new KitInst { P = CollarPiece(x, half, y - 0.6f, KitTop, zCollar, dir), M = it.M, Collide = true, Carve = false, Ground = true, Kind = "TRENCH_COLLAR" });
            collars++;
        }
        if (collars > 0)
            Debug.Log("[WE] tranchées : " + collars + " entrées d'abri fermées par un col de terre");
        if (sunk.Count > 0)
            Debug.Log("[WE] tranchées du pack 3.2 : sol dégagé sous " + sunk.Count + " abris (" + cleared + " cases)");
        sunk.Clear();
    }

    /// <summary>
    /// Audit keeps at most 400 entries.
    /// </summary>
    static void AuditAdd(string what, Vector3 at)
    {
        if (Audit.Count < 400)
            Audit.Add(new KeyValuePair<string, Vector3>(what, at));
    }

    static System.Random DressRng(Matrix4x4 M)
    {
        Vector3 pos = M.GetColumn(3);
        // Only the translation column feeds the seed, so rotating a piece in place leaves its
        // dressing unchanged. In C#, * binds tighter than ^, so the three terms are combined with
        // XOR.
        return new System.Random(Mathf.RoundToInt(pos.x * 7.31f) * 73856093 ^ Mathf.RoundToInt(pos.z * 5.17f) * 19349663 ^ 1540483477);
    }

    // Remblais de part et d'autre d'une tranchée, posés là où la pièce n'est pas creusée.
    static void KitMounds(KitInst it, List<KitInst> list)
    {
        if (it == null || it.P == null || it.P.Low == null) return;
        KitPiece p = it.P;
        Matrix4x4 m = it.M;
        System.Random rng = DressRng(m);
        float zMin = Mathf.Min(p.Z0, p.Z1);
        float zMax = Mathf.Max(p.Z0, p.Z1);
        float half = Mathf.Max(p.W0, p.W1) * 0.5f;
        // This is the world length of the piece's local z axis. Dividing the mound's world-sized
        // mesh length by it gives a length in piece units; the divisor is at least 0.2.
        float zScale = new Vector3(m.m02, m.m12, m.m22).magnitude;
        for (int side = -1; side <= 1; side += 2)
        {
            float z = zMin + 0.3f;
            int tries = 0;
            // Each side walks from zMin + 0.3 and stops before zMax - 0.8 or after 8 attempts,
            // counting misses as well as placements.
            while (z < zMax - 0.8f && tries++ < 8)
            {
                // About 60% of picks come from the long pool.
                string[] pool = rng.NextDouble() < 0.6 ? MoundLong : MoundShort;
                KitPiece mound = K(pool[rng.Next(pool.Length)]);
                if (mound == null)
                {
                    z++;
                    continue;
                }
                Bounds mb = mound.Mesh.bounds;
                float len = mb.size.z / Mathf.Max(0.2f, zScale);
                float width = mb.size.x;
                // A mound that overshoots the end by more than 0.4 is swapped for a short one, and
                // if that still overshoots the side ends.
                if (z + len > zMax + 0.4f)
                {
                    mound = K(MoundShort[rng.Next(MoundShort.Length)]);
                    if (mound == null) break;
                    mb = mound.Mesh.bounds;
                    len = mb.size.z / Mathf.Max(0.2f, zScale);
                    width = mb.size.x;
                    if (z + len > zMax + 0.4f) break;
                }
                float zc = z + len * 0.5f;
                float x = float.NaN;
                // The offset slides outward in 0.1 steps, up to 0.6 past half + 0.32 * width. Five
                // samples along the mound's inner edge must find no floor below 1.48 within 0.12,
                // and the first clear offset wins.
                for (float off = half + width * 0.32f; off <= half + width * 0.32f + 0.6f; off += 0.1f)
                {
                    float candidate = PieceAxisX(p, zc) + side * off;
                    bool clear = true;
                    for (int k = -2; k <= 2 && clear; k++)
                    {
                        float zs = zc + k * len * 0.22f;
                        float xs = PieceAxisX(p, zs) + side * off - side * width * 0.45f;
                        float low = p.LowAt(xs, zs, 0.12f);
                        if (low != float.MaxValue && low < 1.48f) clear = false;
                    }
                    if (clear)
                    {
                        x = candidate;
                        break;
                    }
                }
                // When no offset is clear, no mound is placed, but z still advances.
                if (!float.IsNaN(x))
                {
                    Vector3 pos = m.MultiplyPoint3x4(new Vector3(x, 1.44f, zc));
                    // Yaw jitters by ±3° and half the mounds turn 180°. Vertical scale runs from
                    // 0.75 to 1.2, and subtracting MinY * ys puts the scaled mesh bottom at local
                    // height 1.44.
                    Quaternion rot = m.rotation * Quaternion.Euler(0f, (float)rng.NextDouble() * 6f - 3f + (rng.NextDouble() < 0.5 ? 180f : 0f), 0f);
                    float ys = 0.75f + (float)rng.NextDouble() * 0.45f;
                    pos.y -= mound.MinY * ys;
                    list.Add(new KitInst { P = mound, M = Matrix4x4.TRS(pos, rot, new Vector3(1f, ys, 1f)), Collide = false, Carve = false, Ground = true, Ys = ys, Kind = "TRENCH_MOUND" });
                    mounds++;
                }
                // Gaps between mounds run from 0.15 to 1.05.
                z += len + 0.15f + (float)rng.NextDouble() * 0.9f;
            }
        }
    }

    // L'axe de la tranchée à la hauteur z : le milieu des colonnes les plus creuses.
    static float PieceAxisX(KitPiece p, float z)
    {
        if (p.Low == null) return (p.X0 + p.X1) * 0.5f;
        float best = float.MaxValue;
        float mid = (p.X0 + p.X1) * 0.5f;
        float sum = 0f;
        int count = 0;
        // The scan samples GW columns at 0.2 spacing. A value deeper by more than 0.05 restarts
        // the average, and one within 0.05 of the best joins it. Example: lows 1.5, 0.4, 0.42, 1.5
        // at x = 0, 0.2, 0.4, 0.6 give (0.2 + 0.4) / 2 = 0.3.
        for (float x = p.GX; x <= p.GX + (p.GW - 1) * 0.2f; x += 0.2f)
        {
            float low = p.LowAt(x, z, 0.05f);
            if (low == float.MaxValue) continue;
            if (low < best - 0.05f)
            {
                best = low;
                sum = x;
                count = 1;
            }
            else if (Mathf.Abs(low - best) <= 0.05f)
            {
                sum += x;
                count++;
            }
        }
        // If nothing is found, or the deepest floor is not below 1.1, the centre of the X0..X1
        // span is returned.
        if (count <= 0 || !(best < 1.1f)) return mid;
        return sum / count;
    }

    static void KitNet(KitInst it, List<KitInst> list, double chance)
    {
        if (it == null || it.P == null) return;
        // The local offset moves the seed position, so a net roll differs from the mound sequence
        // of the same piece.
        System.Random rng = DressRng(it.M * Matrix4x4.Translate(new Vector3(0.37f, 0f, 0.91f)));
        if (rng.NextDouble() >= chance) return;
        KitPiece net = K("kit_Camo_net");
        if (net == null) return;
        KitPiece p = it.P;
        float zc = (p.Z0 + p.Z1) * 0.5f;
        // The net is centred on the trench axis at mid z and local height 1.72, with its mesh
        // bottom moved onto that height.
        Vector3 pos = it.M.MultiplyPoint3x4(new Vector3(PieceAxisX(p, zc), 1.72f, zc));
        pos.y -= net.MinY;
        Quaternion rot = it.M.rotation * Quaternion.Euler(0f, (float)rng.NextDouble() * 10f - 5f, 0f);
        list.Add(new KitInst { P = net, M = Matrix4x4.TRS(pos, rot, Vector3.one), Collide = false, Carve = false, Tarp = true, Kind = "TRENCH_NET" });
        nets++;
    }

    static void KitNetAt(Vector2 from, Vector2 to, float y, List<KitInst> list, double chance)
    {
        KitPiece net = K("kit_Camo_net");
        // Spans shorter than 2 get no net; the seed comes from the midpoint, so a given span
        // always rolls the same way.
        if (net == null || (from - to).sqrMagnitude < 4f) return;
        Vector2 mid = (from + to) * 0.5f;
        Vector2 dir = (to - from).normalized;
        System.Random rng = new System.Random(Mathf.RoundToInt(mid.x * 13.7f) * 92837111 ^ Mathf.RoundToInt(mid.y * 7.9f) * 689287499);
        if (rng.NextDouble() >= chance) return;
        Vector3 pos = World(mid.x, mid.y, y + KitTop + 0.12f);
        pos.y -= net.MinY;
        Quaternion rot = Facing(dir) * Quaternion.Euler(0f, (float)rng.NextDouble() * 10f - 5f, 0f);
        list.Add(new KitInst { P = net, M = Matrix4x4.TRS(pos, rot, Vector3.one), Collide = false, Carve = false, Tarp = true, Kind = "TRENCH_NET" });
        nets++;
    }

    static void KitOverlapCheck(List<KitInst> list, string tag)
    {
        foreach (KitInst it in list)
        {
            // Only carving pieces of kind TRENCH_PIECE are checked, at their footprint centre at
            // local height 0.
            if (it.P == null || !it.Carve || it.Kind != "TRENCH_PIECE") continue;
            KitPiece p = it.P;
            Vector3 centre = it.M.MultiplyPoint3x4(new Vector3((p.X0 + p.X1) * 0.5f, 0f, (p.Z0 + p.Z1) * 0.5f));
            if (KitNear(UV(centre), 1f))
            {
                overlaps++;
                AuditAdd("overlap", centre + Vector3.up * KitTop);
                Debug.LogWarning("[WE] tranchées : CHEVAUCHEMENT " + tag + " " + p.Name + " à " + centre.ToString("F0"));
            }
        }
    }

    /// <summary>
    /// Scenes loaded later come through sceneLoaded, and only the map and city scenes build.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (s, m) =>
        {
            if (s.name == MapScene || s.name == CityScene) SafeBuild();
        };
        // La scène déjà chargée au démarrage ne reçoit pas sceneLoaded : on la traite ici.
        string startup = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (startup == MapScene || startup == CityScene) SafeBuild();
    }

    public static void EditorBuild()
    {
        // While the flag is set, Headless is false even in batch mode, and finally clears it even
        // when Build throws.
        visualInBatch = true;
        try { Build(); } finally { visualInBatch = false; }
    }

    static bool Headless { get { return Application.isBatchMode && !visualInBatch; } }

    private static void SafeBuild()
    {
        // Errors from Build are logged instead of escaping the scene-load handler.
        try { Build(); }
        catch (Exception e) { Debug.LogError("[WE] champ de tranchées : " + e); }
    }

    private static float Flat(Vector3 d) { d.y = 0; return d.magnitude; }

    static Vector3 World(float u, float v, float y)
    {
        // Only origin's horizontal position is used; the height comes from y.
        return new Vector3(origin.x, y, origin.z) + U * u + V * v;
    }

    public static Vector3[] Corners()
    {
        if (H == null) return null;
        // The four grid corners sit 25 above origin's height.
        float y = origin.y + 25f;
        return new Vector3[] { World(uMin, vMin, y), World(uMin, vMax, y), World(uMax, vMin, y), World(uMax, vMax, y) };
    }

    static void ToUV(Vector3 w, out float u, out float v)
    {
        // Projects the horizontal offset onto U and V, which undoes World when U and V are
        // orthogonal unit vectors.
        Vector3 d = w - origin;
        d.y = 0f;
        u = Vector3.Dot(d, U);
        v = Vector3.Dot(d, V);
    }

    public static bool CityActive { get { return city && Active; } }

    public static bool SampleDump(Vector3 p, out Vector3 at)
    {
        NavMeshHit nav;
        // A navmesh point within 1.2 wins. Otherwise, only in the active city, a ray cast down
        // from 20 above over 40 units skips layer 2, layer 8 and triggers.
        if (NavMesh.SamplePosition(p, out nav, 1.2f, NavMesh.AllAreas))
        {
            at = nav.position;
            return true;
        }
        at = p;
        if (!CityActive) return false;
        RaycastHit hit;
        if (!Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out hit, 40f, ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore))
            return false;
        float u, v;
        ToUV(hit.point, out u, out v);
        // Hits within 10 of the grid edge are rejected. On failure at keeps the input point.
        if (u < uMin + 10f || u > uMax - 10f || v < vMin + 10f || v > vMax - 10f) return false;
        at = hit.point;
        return true;
    }

    public static Bounds CityArea
    {
        get
        {
            // All four inset corners are added because U and V may be rotated in the world.
            Bounds b = new Bounds(World(uMin + 20f, vMin + 20f, y0), Vector3.zero);
            b.Encapsulate(World(uMax - 20f, vMax - 20f, y0));
            b.Encapsulate(World(uMin + 20f, vMax - 20f, y0));
            b.Encapsulate(World(uMax - 20f, vMin + 20f, y0));
            return b;
        }
    }

    public static bool Active
    {
        get
        {
            if (H == null) return false;
            // The grid must exist and the active scene must match the current mode.
            return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == (city ? CityScene : MapScene);
        }
    }

    public static float HeightAt(Vector3 w)
    {
        if (H == null) return w.y;
        float u, v;
        ToUV(w, out u, out v);
        float fu = (u - uMin) / Cell;
        float fv = (v - vMin) / Cell;
        // Indices clamp, so points outside the grid take edge values. Example: uMin = 0, Cell = 2
        // and u = 5 give i = 2 and tu = 0.5, then bilinear blending uses the four surrounding
        // nodes.
        int i = Mathf.Clamp(Mathf.FloorToInt(fu), 0, nu - 1);
        int j = Mathf.Clamp(Mathf.FloorToInt(fv), 0, nv - 1);
        float tu = Mathf.Clamp01(fu - i);
        float tv = Mathf.Clamp01(fv - j);
        float low = Mathf.Lerp(H[i, j], H[i + 1, j], tu);
        float high = Mathf.Lerp(H[i, j + 1], H[i + 1, j + 1], tu);
        return Mathf.Lerp(low, high, tv);
    }
}
