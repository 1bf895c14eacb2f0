/*
 * Builds the battlefield dressing around the dug trench polylines: wall blocks lining both sides
 * of each trench, rows of barbed-wire coils, road signs with drawn faces, clumps of dead-wood tree
 * spots, and a distance field that raises berms and fades mud and field cover near the holes.
 * Walls and wire are gathered into a Scatter with Add and then built under a new parent with Emit.
 * Fixed random seeds make each layout repeat from run to run. Prefab templates and sign textures
 * are cached by name, and KitDistBuild must run before KitBerms or KitMudFactor can use kitDist.
 */
using System.Collections.Generic;
using UnityEngine;

/// Trench walls, barbed wire, dead wood, road signs and the churned ground
/// around the dug lines of the WW1 battlefield.
public static partial class WETrenchField
{
    /// <summary>
    /// Walks each dug polyline at random steps of 3.5 to 4.1 m and tries to place one wall block on
    /// each side. A side is skipped near a trench end, at a junction, or near a house or road.
    /// </summary>
    static void DugWalls(Transform root)
    {
        if (Headless || dugLines.Count == 0 || !Ww1Ready()) return;
        Transform parent = new GameObject("WE trench walls (scan)").transform;
        parent.SetParent(root, false);
        Scatter sc = new Scatter();
        // A fixed seed keeps the choice of blocks and every jitter the same on each build.
        System.Random rng = new System.Random(4711);
        int n = 0, skipped = 0;
        // The distance from the centre line to the wall block; the jitter below moves it between
        // about 0.98 and 1.18 m.
        const float Cap = 1.02f;
        // The template's long axis is x when ww1Long is 0 and z otherwise. The face axis is the
        // other horizontal axis.
        Vector3 along = ww1Long == 0 ? Vector3.right : Vector3.forward;
        Vector3 face = ww1Long == 0 ? Vector3.forward : Vector3.right;

        foreach (List<Vector2> line in dugLines)
        {
            float total = 0f;
            // The total length bounds the walk, so the last block stays at least 1 m short of the
            // end.
            for (int s = 1; s < line.Count; s++) total += Vector2.Distance(line[s - 1], line[s]);
            for (float at = KitTop; at < total - 1f; at += 3.5f + (float)rng.NextDouble() * 0.6f)
            {
                Vector2 mid; Vector2 dir;
                Along(line, at, out mid, out dir);
                Vector2 side = new Vector2(-dir.y, dir.x);

                bool atEnd = false;
                // Any point within 7.2 m of a dug end gets no wall on either side.
                foreach (Vector2 en in dugEnds) if (Vector2.Distance(en, mid) < 7.2f) atEnd = true;
                if (atEnd) { skipped++; continue; }

                for (int fs = -1; fs <= 1; fs += 2)
                {
                    // from points away from the wall side, so mid - from * d lies d metres toward
                    // the wall.
                    Vector2 from = -side * fs;
                    bool open = false;
                    foreach (float off in new float[] { -2f, 0f, 2f })
                    {
                        // The three probes lie 2.25 m out on the wall side, at -2, 0 and +2 m
                        // along the trench. If one falls within 1.6 m of any dug line, another
                        // trench opens there and the gap is left free.
                        Vector2 w = mid + dir * off - from * 2.25f;
                        if (NearDug(w, 1.5999999f)) { open = true; break; }
                    }
                    if (open) { skipped++; continue; }
                    if (NearHouse(mid.x, mid.y, 3f) || OnRoad(mid.x, mid.y, 2f)) { skipped++; continue; }
                    int W = rng.Next(2);
                    Vector2 pos = mid - from * (Cap + (float)(rng.NextDouble() * 0.2 - 0.04));
                    // surface is sampled on the centre line and innerSur 1.95 m toward the wall.
                    // Their difference plus 6 cm, divided by the template's height span, gives the
                    // vertical scale s, clamped to 0.7..2. Example: a lift of 1.5 m on a span of 1
                    // m gives s = 1.5.
                    float surface = HeightAt(World(mid.x, mid.y, 0f));
                    Vector2 mid2 = mid - from * 1.9499999f;
                    float innerSur = HeightAt(World(mid2.x, mid2.y, 0f));
                    float span = ww1Top[W] - ww1Floor;
                    float lift = innerSur + 0.06f - surface;
                    float s = Mathf.Clamp(lift / Mathf.Max(0.5f, span), 0.7f, 2f);
                    // floor multiplies the along-trench column of rotCol below, so each block is
                    // stretched along the trench by HalfBottom plus up to 0.2.
                    float floor = HalfBottom + 0.2f * (float)rng.NextDouble();

                    Vector3 along2 = (U * dir.x + V * dir.y).normalized;
                    Vector3 side2 = (U * from.x + V * from.y).normalized;
                    // rotRow holds the template's own long, up and signed face axes as columns.
                    // Its transpose is used to turn those axes back onto x, y and z.
                    Matrix4x4 rotRow = Matrix4x4.identity;
                    rotRow.SetColumn(0, ToV4(along));
                    rotRow.SetColumn(1, ToV4(Vector3.up));
                    rotRow.SetColumn(2, ToV4(face * ww1Side[W]));
                    // rotCol then sends x along the trench (scaled by floor), y up and z toward
                    // the wall side in world space.
                    Matrix4x4 rotCol = Matrix4x4.identity;
                    rotCol.SetColumn(0, ToV4(along2 * floor));
                    rotCol.SetColumn(1, ToV4(Vector3.up));
                    rotCol.SetColumn(2, ToV4(side2));
                    Bounds b = ww1Tpl[W].GetComponent<MeshFilter>().sharedMesh.bounds;
                    // place is the template's anchor: its bounds centre on the long axis, ww1Floor
                    // in height and ww1Face[W] on the face axis. Translating by -place puts that
                    // anchor at the origin before rotation and scaling.
                    Vector3 place = Vector3.zero;
                    place[ww1Long] = b.center[ww1Long];
                    place.y = ww1Floor;
                    place[ww1Long == 0 ? 2 : 0] = ww1Face[W];
                    float yaw = ((float)rng.NextDouble() - 0.5f) * 6f;    // not one mould per wall
                    // Applied right to left: anchor to origin, template axes onto x/y/z, vertical
                    // scale, trench axes, small yaw, then the move to the wall position at
                    // centre-line height.
                    Matrix4x4 m = Matrix4x4.TRS(World(pos.x, pos.y, surface), Quaternion.AngleAxis(yaw, Vector3.up), Vector3.one)
                        * rotCol * Matrix4x4.Scale(new Vector3(1f, s, 1f)) * rotRow.transpose * Matrix4x4.Translate(-place);
                    sc.Add(ww1Tpl[W], m, Zone(World(pos.x, pos.y, surface)));
                    n++;
                }
            }
        }
        // Trench dressing is added to the same Scatter. If it throws, only a warning is logged and
        // the walls still emit.
        try { DugRevet(sc); } catch (System.Exception ex) { Debug.LogWarning("[WE] habillage des boyaux : " + ex.Message); }
        sc.Emit(parent, "WE trench wall", true, root.gameObject.layer);
        Debug.Log("[WE] Marnivka : " + n + " blocs de paroi scannés (" + skipped + " places laissées libres : ouvertures, bouts)");
    }

    /// <summary>
    /// w = 0 marks the vector as a direction, so it fills a matrix column without adding
    /// translation.
    /// </summary>
    static Vector4 ToV4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }

    // Point and direction at a distance along a polyline; past the end the
    // last segment is clamped at its far node.
    static void Along(List<Vector2> line, float at, out Vector2 p, out Vector2 d)
    {
        // Subtracts each segment's length from at until the distance falls inside a segment.
        // Example: for (0,0),(3,0),(3,4) and at = 5, at drops to 2 on the second segment, giving p
        // = (3,2) and d = (0,1).
        for (int s = 1; s < line.Count; s++)
        {
            float len = Vector2.Distance(line[s - 1], line[s]);
            if (at <= len || s == line.Count - 1)
            {
                d = (line[s] - line[s - 1]).normalized;
                p = line[s - 1] + d * Mathf.Min(at, len);
                return;
            }
            at -= len;
        }
        // A line with fewer than two points gives its first point and a +x direction.
        p = line[0];
        d = Vector2.right;
    }

    /// <summary>
    /// True as soon as q lies within r of any segment of any dug line. Each test projects q onto
    /// the segment, clamps to its ends, and compares squared distances.
    /// </summary>
    static bool NearDug(Vector2 q, float r)
    {
        foreach (List<Vector2> line in dugLines)
            for (int s = 1; s < line.Count; s++)
            {
                Vector2 a = line[s - 1];
                Vector2 ab = line[s] - a;
                // The 0.0001 floor keeps a zero-length segment from dividing by zero; t becomes 0
                // and the test uses point a.
                float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
                if ((a + ab * t - q).sqrMagnitude < r * r) return true;
            }
        return false;
    }

    /// Load a prefab from the private art folder and bake its first mesh into
    /// the prefab root's space; a missing or empty file is remembered as null.
    public static GameObject PrivTemplate(string name)
    {
        GameObject tpl;
        // Failed loads are cached as null too, so each name is loaded from Resources at most once.
        if (privTpl.TryGetValue(name, out tpl)) return tpl;
        GameObject src = null;
        try { src = Resources.Load<GameObject>("DordaLin/Private/" + name); } catch { }
        if (!src)
        {
            privTpl[name] = null;
            return null;
        }

        MeshFilter mf = src.GetComponentInChildren<MeshFilter>(true);
        MeshRenderer mr = mf ? mf.GetComponent<MeshRenderer>() : null;
        // A prefab with no MeshFilter, mesh or sibling MeshRenderer counts as missing.
        if (!mf || !mf.sharedMesh || !mr)
        {
            privTpl[name] = null;
            return null;
        }

        // Maps the child mesh's local space into the prefab root's space, so the child's offset,
        // rotation and scale end up in the baked vertices.
        Matrix4x4 toRoot = src.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
        // The copy is edited, so the loaded asset's mesh stays as it was.
        Mesh mesh = Object.Instantiate(mf.sharedMesh);
        mesh.name = name;
        Vector3[] verts = mesh.vertices;
        Vector3[] norms = mesh.normals;
        for (int i = 0; i < verts.Length; i++) verts[i] = toRoot.MultiplyPoint3x4(verts[i]);
        for (int i = 0; i < norms.Length; i++) norms[i] = toRoot.MultiplyVector(norms[i]).normalized;
        mesh.vertices = verts;
        // Normals are written back only when there is one per vertex.
        if (norms.Length == verts.Length) mesh.normals = norms;
        mesh.RecalculateBounds();

        // The template stays inactive and hidden. Callers only read its mesh and materials.
        tpl = new GameObject("tpl " + name);
        tpl.SetActive(false);
        tpl.hideFlags = HideFlags.HideAndDontSave;
        tpl.AddComponent<MeshFilter>().sharedMesh = mesh;
        tpl.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
        privTpl[name] = tpl;
        return tpl;
    }

    // Dead wood: clumps mostly along the outer edges of the two lines, a few
    // thinner ones between them, none near the middle road.
    static void MarniForest(List<Vector2> spots, float F0, float F1, float S0, float S1, System.Random rng)
    {
        int before = spots.Count;
        // Seventy clumps, three in four on the outer flanks: from 20 m beyond S0 to 4 m inside F0,
        // or from 4 m inside F1 to 20 m beyond S1. The rest fall between F0 + 14 and F1 - 14.
        for (int c = 0; c < 70; c++)
        {
            bool edge = rng.NextDouble() < 0.75;
            float u;
            if (edge)
                u = rng.NextDouble() < 0.5
                    ? Mathf.Lerp(S0 - 20f, F0 + 4f, (float)rng.NextDouble())
                    : Mathf.Lerp(F1 - 4f, S1 + 20f, (float)rng.NextDouble());
            else
                u = Mathf.Lerp(F0 + 14f, F1 - 14f, (float)rng.NextDouble());
            Vector2 centre = new Vector2(u, -150f + 300f * (float)rng.NextDouble());
            // Only inner clumps within 30 m of the middle line u = 0.5 * D are dropped; flank
            // clumps are kept wherever they land.
            if (!edge && Mathf.Abs(centre.x - 0.5f * D) < 30f) continue;
            // Flank clumps hold 4 to 8 trees spread up to ±9 m; inner clumps hold 2 to 4 trees
            // spread up to ±6 m.
            int count = edge ? 4 + rng.Next(5) : 2 + rng.Next(3);
            float spread = edge ? 9f : 6f;
            for (int t = 0; t < count; t++)
                spots.Add(centre + new Vector2(((float)rng.NextDouble() * 2f - 1f) * spread,
                                               ((float)rng.NextDouble() * 2f - 1f) * spread));
        }
        Debug.Log("[WE] Marnivka : bois morts : " + (spots.Count - before) + " arbres de plus (avant tri)");
    }

    static void BarbEmit(Transform root)
    {
        if (barbLines.Count == 0) return;
        GameObject tpl = PrivTemplate("barb_long");
        // Without the coil prefab the rows are dropped, so nothing is left pending.
        if (!tpl)
        {
            barbLines.Clear();
            return;
        }
        Bounds b = tpl.GetComponent<MeshFilter>().sharedMesh.bounds;
        // The coil's length axis is whichever horizontal bound is longer.
        bool alongX = b.size.x >= b.size.z;
        // Coils are drawn at half scale, so one step is half the mesh length with 4% overlap, but
        // at least 1 m. Example: a 6 m mesh gives 2.88 m steps.
        float step = Mathf.Max(1f, (alongX ? b.size.x : b.size.z) * 0.96f * 0.5f);
        Transform parent = new GameObject("WE barbed wire").transform;
        parent.SetParent(root, false);
        Scatter sc = new Scatter();
        System.Random rng = new System.Random(99);
        int n = 0;
        foreach (float row in barbLines)
        {
            // Each row runs in v from -188 to 188. Every coil sits at the middle of its step,
            // jittered ±0.2 m along the row and ±0.25 m across it.
            for (float at = -188f; at + step <= 188f; at += step)
            {
                float v = at + step * 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
                float u = row + ((float)rng.NextDouble() - 0.5f) * 0.5f;
                if (OnRoad(u, v, 2f) || NearHouse(u, v, 2f)) continue;
                Vector3 p = World(u, v, 0f);
                if (InTrench(p, 1.5f)) continue;
                // Sampling at the centre and at both ends and taking the lowest keeps a coil on a
                // slope from floating at either end.
                float ground = Mathf.Min(HeightAt(World(u, v - step * Wall, 0f)),
                    Mathf.Min(HeightAt(p), HeightAt(World(u, v + step * Wall, 0f))));
                // Lowers the coil so its half-scale bottom sits 5 cm below that ground height.
                p.y = ground - b.min.y * 0.5f - 0.05f;
                // Aims the coil along +v, turns it 90° when the mesh is long in x, and adds ±3° of
                // jitter.
                Quaternion rot = Facing(new Vector2(0f, 1f)) * Quaternion.Euler(0f, alongX ? 90f : 0f, 0f)
                    * Quaternion.Euler(0f, ((float)rng.NextDouble() - 0.5f) * 6f, 0f);
                sc.Add(tpl, Matrix4x4.TRS(p, rot, Vector3.one * 0.5f), Zone(p));
                n++;
            }
        }
        sc.Emit(parent, "WE barbed wire", false, root.gameObject.layer);
        // Clearing after the emit makes a repeated call place no more wire.
        barbLines.Clear();
        Debug.Log("[WE] barbelés : " + n + " rouleaux (" + step.ToString("F1") + " m chacun)");
    }

    static void RoadSigns(Transform root)
    {
        if (Headless) return;
        List<Vector4> all = new List<Vector4>(); List<float> Ws = new List<float>();
        // Roads without a width entry are taken as 6 m wide.
        for (int i = 0; i < roads.Count; i++) { all.Add(roads[i]); Ws.Add(i < roadW.Count ? roadW[i] : 6f); }
        if (marni && !sereb)
        {
            // In Marnivka, unless sereb is set, an extra 280 m road runs along the middle line u =
            // 0.5 * D.
            all.Add(new Vector4(0.5f * D, -140f, 0.5f * D, 140f));
            Ws.Add(6f);
        }
        if (all.Count == 0) return;
        string[] kinds = { "sign_50", "sign_60", "sign_40", "sign_Give_Way", "sign_the_main_road", "sign_brick", "sign_90" };
        Transform parent = new GameObject("WE road signs").transform;
        parent.SetParent(root, false);
        System.Random rng = new System.Random(321);
        int count = 0;
        // The first sign comes 25 m along the first road long enough to hold it; after that each
        // road starts at 0. Signs are then spaced 85 to 115 m apart.
        float nextAt = 25f;
        for (int i = 0; i < all.Count; i++)
        {
            Vector4 rd = all[i];
            Vector2 a = new Vector2(rd.x, rd.y), b = new Vector2(rd.z, rd.w);
            float len = Vector2.Distance(a, b);
            if (len < 1f) continue;
            Vector2 un = (b - a) / len, side = new Vector2(-un.y, un.x);
            for (float at = nextAt; at < len; at += 85f + (float)rng.NextDouble() * 30f)
            {
                nextAt = 0f;
                float fs = rng.NextDouble() < 0.5 ? 1f : -1f;
                // Signs stand on a random side, 1.1 m beyond the road edge.
                Vector2 q = a + un * at + side * fs * (Ws[i] * 0.5f + 1.1f);
                // Sites near houses, within 10 m of the field bounds, or in a trench are skipped.
                if (NearHouse(q.x, q.y, 1.5f) || q.x < uMin + 10f || q.x > uMax - 10f || q.y < vMin + 10f || q.y > vMax - 10f) continue;
                Vector3 at3 = World(q.x, q.y, 0f);
                if (InTrench(at3, 1.2f)) continue;
                string kind = kinds[rng.Next(kinds.Length)];
                // A sign on the +side faces back along the road; one on the other side faces
                // forward.
                Vector2 toward = fs > 0 ? -un : un;
                if (Sign(parent, kind, at3 + Vector3.up * (HeightAt(at3) - at3.y), toward)) count++;
            }
        }
        Debug.Log("[WE] panneaux routiers : " + count);
    }

    /// <summary>
    /// Builds one sign from its template at 1.7× scale, turned to face toward, with a post and a
    /// drawn face. Returns false only when the template is missing.
    /// </summary>
    static bool Sign(Transform parent, string kind, Vector3 at, Vector2 toward)
    {
        GameObject tpl = PrivTemplate(kind);
        if (!tpl) return false;
        Mesh mesh = tpl.GetComponent<MeshFilter>().sharedMesh;
        Bounds ob = mesh.bounds;
        // The thinner horizontal bound is the sign's depth; the wider one is used as the disc
        // diameter.
        bool whichm = ob.size.x < ob.size.z;
        float wide = whichm ? ob.size.z : ob.size.x, thin = whichm ? ob.size.x : ob.size.z;

        Vector3 hub = (U * toward.x + V * toward.y).normalized;
        // Turns the face normal onto the facing direction and keeps only the yaw, so the sign
        // stays upright.
        Quaternion rotStart = Quaternion.FromToRotation(whichm ? Vector3.right : Vector3.forward, hub);
        rotStart = Quaternion.Euler(0, rotStart.eulerAngles.y, 0);

        GameObject nc = new GameObject("WE sign " + kind);
        nc.transform.SetParent(parent, false);
        // ob.min.y * 1.7 matches the 1.7× scale, so the mesh bottom ends 5 cm below ground.
        nc.transform.SetPositionAndRotation(at - Vector3.up * (ob.min.y * 1.7f + 0.05f), rotStart);
        nc.transform.localScale = Vector3.one * 1.7f;
        nc.AddComponent<MeshFilter>().sharedMesh = mesh;
        nc.AddComponent<MeshRenderer>().sharedMaterials = tpl.GetComponent<MeshRenderer>().sharedMaterials;

        // a metal post from the foot of the stem up to the middle of the disc
        try
        {
            const float PostR = 0.029411765f;
            Vector3 foot = Vector3.zero;
            int feet = 0;
            // The foot is the mean of all vertices within 0.5 m of the mesh bottom, taken as the
            // stem; if there are none, the bounds centre is used.
            foreach (Vector3 p in mesh.vertices)
                if (p.y < ob.min.y + 0.5f) { foot += p; feet++; }
            foot = feet > 0 ? foot / feet : ob.center;
            // Treats the disc as a circle as tall as the sign is wide, so its centre is half that
            // width below the top.
            float discMid = ob.max.y - wide * 0.5f;
            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(post.GetComponent<Collider>());
            post.name = "post";
            post.transform.SetParent(nc.transform, false);
            float postLen = discMid - ob.min.y + PostR;
            // The primitive cylinder is 2 units tall, so a y scale of postLen / 2 and this centre
            // make the post run from ob.min.y - PostR up to discMid.
            post.transform.localPosition = new Vector3(foot.x, ob.min.y + postLen * 0.5f - PostR, foot.z);
            post.transform.localScale = new Vector3(PostR, postLen * 0.5f, PostR);
            // One post material is created and shared by every sign.
            if (!signPostMat)
            {
                signPostMat = new Material(Shader.Find("Standard")) { name = "WE sign post", color = new Color(0.42f, 0.43f, 0.44f) };
                signPostMat.SetFloat("_Glossiness", 0.35f);
                signPostMat.SetFloat("_Metallic", 0.6f);
            }
            post.GetComponent<MeshRenderer>().sharedMaterial = signPostMat;
        }
        catch (System.Exception ex) { Debug.LogWarning("[WE] poteau de panneau : " + ex.Message); }

        Texture2D face = SignFace(kind);
        if (face)
        {
            if (!signFaceMat) signFaceMat = new Material(Shader.Find("Sprites/Default"));
            GameObject qv = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(qv.GetComponent<Collider>());
            qv.transform.SetParent(nc.transform, false);
            // The Give Way triangle is drawn lower and 15% larger than the round faces.
            float disc = ob.max.y - wide * (kind == "sign_Give_Way" ? 0.55f : 0.5f);
            Vector3 centre = new Vector3(ob.center.x, disc, ob.center.z);
            Vector3 localHub = Quaternion.Inverse(rotStart) * hub;
            // The quad sits 4 mm in front of the sign's front face. Looking along -localHub turns
            // its visible side outward.
            qv.transform.localPosition = centre + localHub * (thin * 0.5f + 0.004f);
            qv.transform.localRotation = Quaternion.LookRotation(-localHub, Vector3.up);
            float d = wide * (kind == "sign_Give_Way" ? 1.15f : 1.0f);
            qv.transform.localScale = new Vector3(d, d, 1f);
            MeshRenderer qr = qv.GetComponent<MeshRenderer>();
            // Each sign gets its own material instance, so each face can carry its own texture.
            qr.sharedMaterial = new Material(signFaceMat) { mainTexture = face };
            qr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            string num = kind.Replace("sign_", "");
            int limit;
            // Only the speed kinds (50, 60, 40, 90) parse as numbers and get a number in text; the
            // others show only the drawn face.
            if (int.TryParse(num, out limit))
            {
                if (!signFaceFont)
                {
                    try { signFaceFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                    catch { }
                }
                if (signFaceFont)
                {
                    TextMesh ch = new GameObject("number").AddComponent<TextMesh>();
                    ch.transform.SetParent(qv.transform, false);
                    // 2 mm in front of the quad, so the digits are not hidden behind the face.
                    ch.transform.localPosition = new Vector3(0f, 0f, -0.002f);
                    ch.font = signFaceFont;
                    ch.text = num;
                    ch.fontSize = 96;
                    // Numbers of three or more digits are drawn at 80% size.
                    ch.characterSize = 0.0062f * (num.Length > 2 ? 0.8f : 1f);
                    ch.anchor = TextAnchor.MiddleCenter;
                    ch.alignment = TextAlignment.Center;
                    ch.color = Color.black;
                    ch.fontStyle = FontStyle.Bold;
                    MeshRenderer mr = ch.GetComponent<MeshRenderer>();
                    Shader ts = null;
                    try { ts = Resources.Load<Shader>("dordalin_signtext"); }
                    catch { }
                    // Without the custom text shader, the font's own material is used.
                    mr.sharedMaterial = ts != null
                        ? new Material(ts) { mainTexture = signFaceFont.material.mainTexture }
                        : signFaceFont.material;
                }
            }
        }
        nc.isStatic = true;
        return true;
    }

    static Texture2D SignFace(string kind)
    {
        Texture2D t;
        if (signFaces.TryGetValue(kind, out t)) return t;
        // 128 by 128 RGBA with mipmaps, built once per kind and cached.
        t = new Texture2D(128, 128, TextureFormat.RGBA32, true);
        t.wrapMode = TextureWrapMode.Clamp;
        t.name = "sign face " + kind;

        Color[] px = new Color[128 * 128];
        Color red = new Color(0.78f, 0.08f, 0.10f), white = new Color(0.97f, 0.97f, 0.95f);
        Color yellow = new Color(0.98f, 0.78f, 0.10f), clear = new Color(0, 0, 0, 0);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
        {
            // Maps pixel centres onto -1..1. Example: pixel (64, 64) gives u = v ≈ 0.0078 and r ≈
            // 0.011, which is white on a speed sign.
            float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
            float r = Mathf.Sqrt(u * u + v * v);
            Color c = clear;
            if (kind == "sign_Give_Way")
            {
                // a red triangle point-down: the apex carries the low v
                float top = 0.82f, bottom = -0.92f;
                // half grows from 0 at bottom to 1 at top, so the triangle's width grows with v.
                // The inner white area is a smaller triangle inset 0.2 from the top and 0.38 from
                // the bottom.
                float half = Mathf.InverseLerp(bottom, top, v);
                bool edge = v <= top && v >= bottom && Mathf.Abs(u) <= half * 0.98f;
                bool inner = v <= top - 0.2f && v >= bottom + 0.38f
                    && Mathf.Abs(u) <= Mathf.InverseLerp(bottom + 0.38f, top - 0.2f, v) * 0.66f;
                c = inner ? white : (edge ? red : clear);
            }
            else if (kind == "sign_the_main_road")
            {
                // By |u| + |v|: yellow core below 0.62, white band to 0.92, dark rim to 0.97,
                // clear outside.
                float d = Mathf.Abs(u) + Mathf.Abs(v);   // a diamond
                c = d < 0.62f ? yellow : (d < 0.92f ? white
                    : (d < 0.97f ? new Color(0.2f, 0.2f, 0.2f) : clear));
            }
            else if (kind == "sign_brick")
            {
                // a white bar across a red disc
                c = r > 0.97f ? clear : ((Mathf.Abs(v) < 0.16f && Mathf.Abs(u) < 0.66f) ? white : red);
            }
            else
            {
                // The speed signs and any other kind get a white disc with a red ring from r =
                // 0.76 to 0.97.
                c = r > 0.97f ? clear : (r > 0.76f ? red : white);
            }
            px[y * 128 + x] = c;
        }
        t.SetPixels(px);
        // Apply(true) also updates the mipmap levels from the new pixels.
        t.Apply(true);
        signFaces[kind] = t;
        return t;
    }

    static bool green => strip || marni;

    // How far each cell sits from the kit holes and the dug trenches, by a
    // two-pass chamfer distance capped at 12 m.
    static void KitDistBuild()
    {
        // Rooms are cleared and the dug mask is rebuilt before the field is measured. kitDist is
        // reset to null, so callers see no field when both masks are missing.
        KitClearRooms();
        kitDist = null;
        DugMaskBuild();
        if (kitMask == null && dugMask == null) return;
        int GW = nu + 1, GH = nv + 1;
        float[,] dd = new float[GW, GH];
        for (int i = 0; i < GW; i++)
            for (int j = 0; j < GH; j++)
                dd[i, j] = (kitMask != null && kitMask[i, j]) || DugCell(i, j) ? 0f : 1e6f;
        // Straight steps cost one cell and diagonal steps √2 cells. Example: with Cell = 1, a node
        // one step across and one diagonal away from a seed gets 2.41.
        float s = Cell, sd = Cell * 1.4142f;
        // The forward pass pulls distances from the left, below and both left diagonals. The
        // backward pass mirrors it, so every node sees seeds in all directions.
        for (int i = 0; i < GW; i++)
            for (int j = 0; j < GH; j++)
            {
                float m = dd[i, j];
                if (i > 0) m = Mathf.Min(m, dd[i - 1, j] + s);
                if (j > 0) m = Mathf.Min(m, dd[i, j - 1] + s);
                if (i > 0 && j > 0) m = Mathf.Min(m, dd[i - 1, j - 1] + sd);
                if (i > 0 && j < GH - 1) m = Mathf.Min(m, dd[i - 1, j + 1] + sd);
                dd[i, j] = m;
            }
        for (int i = GW - 1; i >= 0; i--)
            for (int j = GH - 1; j >= 0; j--)
            {
                float m = dd[i, j];
                if (i < GW - 1) m = Mathf.Min(m, dd[i + 1, j] + s);
                if (j < GH - 1) m = Mathf.Min(m, dd[i, j + 1] + s);
                if (i < GW - 1 && j < GH - 1) m = Mathf.Min(m, dd[i + 1, j + 1] + sd);
                if (i < GW - 1 && j > 0) m = Mathf.Min(m, dd[i + 1, j - 1] + sd);
                // The 12 m cap is applied only on the second pass, once both directions are in.
                dd[i, j] = Mathf.Min(m, 12f);
            }
        kitDist = dd;
    }

    /// <summary>
    /// Raises heights in a ring from HalfBottom to 3.6 m out from the holes and trenches, skipping
    /// the holes, roads and house plots.
    /// </summary>
    static void KitBerms()
    {
        if (kitDist == null || (kitMask == null && dugMask == null) || H == null) return;
        int GW = nu + 1, GH = nv + 1, n = 0;
        for (int i = 0; i < GW; i++)
            for (int j = 0; j < GH; j++)
            {
                if (kitMask != null && kitMask[i, j]) continue;
                if (DugCell(i, j)) continue;
                float k = kitDist[i, j];
                if (k < HalfBottom || k > 3.6f) continue;
                float u = uMin + i * Cell, v = vMin + j * Cell;
                if (OnRoad(u, v, 0.8f) || NearHouse(u, v, 0.5f)) continue;
                // The weight rises smoothly from 0 at HalfBottom to 1 at Deep, then falls back to
                // 0 at 3.6 m, so the berm peaks at distance Deep.
                float w = k < Deep
                    ? Mathf.SmoothStep(0f, 1f, (k - HalfBottom) / (Deep - HalfBottom))
                    : Mathf.SmoothStep(0f, 1f, (3.6f - k) / (3.6f - Deep));
                float big = Mathf.PerlinNoise(u * 0.55f + 31.7f, v * 0.55f + 12.3f);
                float small = Mathf.PerlinNoise(u * 2.3f + 5.1f, v * 2.3f + 77.9f);
                // At full weight the raise is 0.22 to 0.52 m from the broad noise, plus up to ±5
                // cm of fine noise. Raises of 1 cm or less are skipped.
                float dh = w * (0.22f + 0.30f * big) + w * (small - 0.5f) * 0.1f;
                if (dh > 0.01f) { H[i, j] += dh; n++; }
            }
        Debug.Log("[WE] Marnivka : terre retournée sur " + n + " cases");
    }

    static float KitMudFactor(float u, float v)
    {
        if (kitDist == null) return 1f;
        // Reads the nearest grid node, clamped to the grid.
        int i = Mathf.Clamp(Mathf.RoundToInt((u - uMin) / Cell), 0, nu);
        int j = Mathf.Clamp(Mathf.RoundToInt((v - vMin) / Cell), 0, nv);
        // Gives 0 within 3.5 m of a hole or trench and 1 beyond 7 m. Example: at 5.25 m the ramp
        // is 0.5 and so is the smoothstep. Before the field is built, it always returns 1.
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((kitDist[i, j] - 3.5f) / (7f - 3.5f)));
    }

    static WETrenchField.Field MarniField(float u, float v)
    {
        if (sereb) return SerebField(u, v);
        Field f = new Field();
        // nf varies the grass over about 20 m; ng varies the wheat patches over about 60 m.
        float nf = Mathf.PerlinNoise(u * 0.05f + 2.1f, v * 0.05f + 7.7f);
        float ng = Mathf.PerlinNoise(u * 0.017f + 5.3f, v * 0.017f + 1.9f);
        f.Grass = 0.6f + 0.32f * nf;
        // Straw is 0 wherever ng ≤ 0.5 and reaches 0.54 at ng = 1.
        f.Straw = Mathf.Clamp01((ng - 0.5f) * 1.8f) * 0.6f; // patches of ripe wheat
        // mid is 1 on the middle line and falls to 0 at 0.2 * D to either side. Grass is
        // multiplied by a factor that drops from 1 to 0.6 as mid rises.
        float mid = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f * D) / (0.2f * D));
        f.Grass *= Mathf.Lerp(1f, 0.6f, mid);              // thinner grass toward the middle line
        // Within 4 m of the middle line, grass is cut further and straw halved. Example: with nf =
        // 0.5 on the line itself, grass is 0.76 × 0.6 × 0.35 ≈ 0.16.
        if (Mathf.Abs(u - 0.5f * D) < 4f) { f.Grass *= 0.35f; f.Straw *= 0.5f; }
        return f;
    }
}
