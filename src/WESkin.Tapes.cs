/*
 * Builds and configures the coloured tape markings on a soldier: ribbon meshes around the limbs,
 * the helmet and the shoulders, plus the tinted and camouflage materials and the backpack preview
 * used with them. The tape choice is a 4-bit limb mask plus a helmet style index, kept in
 * PlayerPrefs and applied either to a live body (ApplyTapeCfg) or to a preview model. When `aaa`
 * is set, that work goes to the AAA tape helpers instead of these ribbons. For a preview,
 * PreviewTapeBuild must run first, because PreviewTapes only looks up the renderers it stored in
 * `previewTapes`. Generated materials are cached in `modMats` under a key that encodes their
 * inputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

public partial class WESkin : MonoBehaviour
{
    /// <summary>
    /// Only the low four bits are kept, and an empty mask reads and writes as 15, so at least one
    /// limb is always taped; for example, 16 is stored as 15.
    /// </summary>
    public static int TapeMask { get { int m = PlayerPrefs.GetInt("we.tape.mask", 15) & 15; return m == 0 ? 15 : m; } set { PlayerPrefs.SetInt("we.tape.mask", (value & 15) == 0 ? 15 : value & 15); PlayerPrefs.Save(); } }
    /// <summary>
    /// Out-of-range values are clamped into the current HelmStyles array, on both read and write.
    /// </summary>
    public static int HelmStyle { get { return Mathf.Clamp(PlayerPrefs.GetInt("we.tape.helm", 0), 0, HelmStyles.Length - 1); } set { PlayerPrefs.SetInt("we.tape.helm", Mathf.Clamp(value, 0, HelmStyles.Length - 1)); PlayerPrefs.Save(); } }
    public static string[] HelmStyles => aaa ? HelmStylesAAA : HelmStylesOld;
    // mask bits: 1 left arm, 2 right arm, 4 left leg, 8 right leg
    public static string MaskName(int m)
    {
        // Masks with no low bits set, such as 0 or 16, leave `parts` empty and also end up named
        // as the full set at the check below.
        if (m == 15) return "Both arms + both legs";
        var parts = new List<string>();
        if ((m & 1) != 0) parts.Add("left arm");
        if ((m & 2) != 0) parts.Add("right arm");
        if ((m & 4) != 0) parts.Add("left leg");
        if ((m & 8) != 0) parts.Add("right leg");
        if (m == 3) return "Both arms";
        if (m == 12) return "Both legs";
        string s = string.Join(" + ", parts.ToArray());
        if (s.Length <= 0) return "Both arms + both legs";
        // Parts are joined in bit order and the first letter is capitalised, so 5 gives "Left arm
        // + left leg".
        return char.ToUpper(s[0]) + s.Substring(1);
    }
    void ApplyTapeCfg()
    {
        WEMods.TapeCfg(brain, out int mask, out int style);
        if (aaa)
        {
            // In AAA mode the legacy ribbons and helmet styles are all hidden before delegating,
            // and `appliedTape` is neither read nor updated.
            foreach (var t in tapes) if (t) t.enabled = false;
            if (helmStyleR != null) foreach (var hr in helmStyleR) if (hr) hr.gameObject.SetActive(false);
            ApplyAAATape(mask, style); return;
        }
        // Packs mask and style into one number so the renderers are only touched when either
        // changes; for example, mask 5 and style 2 give 52.
        int cfg = mask * 10 + style;
        if (cfg == appliedTape) return;
        appliedTape = cfg;
        // The `tapes` list is ordered arm, leg, arm, leg per side, the same layout
        // PreviewTapeBuild uses, so the bits are looked up in that order.
        int[] maskBit = { 1, 4, 2, 8 };                     // left arm, left leg, right arm, right leg
        for (int i = 0; i < 4 && i < tapes.Count; i++) if (tapes[i]) tapes[i].enabled = (mask & maskBit[i]) != 0;
        // Exactly the helmet object whose index equals the style is shown; all the others are
        // hidden.
        if (helmStyleR != null) for (int s = 0; s < helmStyleR.Length; s++) if (helmStyleR[s]) helmStyleR[s].gameObject.SetActive(s == style);
    }
    static MeshRenderer[] HelmetTapes(Transform head, SkinnedMeshRenderer helmet)
    {
        // Reading the vertices requires a CPU-readable mesh, so unreadable helmets get no helmet
        // tapes and the result is null.
        if (head == null || helmet == null || helmet.sharedMesh == null || !helmet.sharedMesh.isReadable) return null;
        // work directly in the helmet's own mesh, so the band follows its proportions
        var m2w = helmet.transform.localToWorldMatrix;
        Vector3[] v = helmet.sharedMesh.vertices;
        if (v.Length == 0) return null;
        // Bounds are taken in world space by transforming each vertex through the helmet's
        // local-to-world matrix.
        Bounds hb = new Bounds(m2w.MultiplyPoint3x4(v[0]), Vector3.zero);
        foreach (var q in v) hb.Encapsulate(m2w.MultiplyPoint3x4(q));
        if (aaa)
        {
            float topM = hb.max.y; bool first = true;
            // For AAA helmets the bounds are rebuilt from only the vertices within 0.17 units of
            // the highest point, so the band fits the crown rather than the whole model.
            foreach (var q in v) { var p = m2w.MultiplyPoint3x4(q); if (p.y < topM - 0.17f) continue; if (first) { hb = new Bounds(p, Vector3.zero); first = false; } else hb.Encapsulate(p); }
        }
        float H = hb.size.y;
        // Tapes are placed around an ellipsoid centred 30% of the way up the bounds, with radii
        // scaled by 1.007 so the tape sits just outside the shell.
        Vector3 handleC = new Vector3(hb.center.x, hb.min.y + H * 0.30f, hb.center.z);
        float rx = hb.extents.x * 1.007f, rz = hb.extents.z * 1.007f, ry = (hb.max.y - handleC.y) * 1.007f;
        // Maps a unit direction to the matching point on that ellipsoid.
        Func<Vector3, Vector3> NomP = d => handleC + new Vector3(d.x * rx, d.y * ry, d.z * rz);
        Func<Vector3, Vector3> Nom = NomP;
        if (aaa)
        {
            var samp = new List<Vector3>();
            // Keeps about 4000 samples at most; with 12000 vertices the stride is 3.
            int h0 = Mathf.Max(1, v.Length / 4000);
            for (int i = 0; i < v.Length; i += h0) samp.Add(m2w.MultiplyPoint3x4(v[i]) - handleC);
            Nom = d =>
            {
                // Projects the direction onto the real mesh by finding the farthest sample within
                // roughly a 7-degree cone of it (cosine above 0.9925). The point is pushed 4 mm
                // past that sample, or falls back to the ellipsoid when no sample lies in the
                // cone.
                var raw = NomP(d) - handleC; var dir = raw.normalized;
                float far = 0f;
                foreach (var p in samp)
                {
                    float len = p.magnitude; if (len <= 1e-4f) continue;
                    if (Vector3.Dot(p, dir) > len * 0.9925f && len > far) far = len;
                }
                return far > 0f ? handleC + dir * (far + 0.004f) : handleC + raw;
            };
        }
        // Surface normal of the ellipsoid, from the gradient (dx/rx², dy/ry², dz/rz²). The same
        // normal is used even when Nom has snapped the point to the mesh.
        Func<Vector3, Vector3> Nmf = p => { Vector3 d = p - handleC; return new Vector3(d.x / (rx * rx), d.y / (ry * ry), d.z / (rz * rz)).normalized; };
        var outM = new MeshRenderer[3];
        var ring = new List<Vector3>();
        // u = sqrt(1 - 0.18²) keeps each ring direction at unit length, at a fixed height of 0.18
        // on the unit sphere.
        const float T = 0.18f; float u = Mathf.Sqrt(1 - T * T);
        // 41 points, with the first and last at the same angle, close the loop.
        for (int i = 0; i <= 40; i++) { float a = i * Mathf.PI * 2 / 40; ring.Add(Nom(new Vector3(Mathf.Cos(a) * u, T, Mathf.Sin(a) * u))); }
        outM[0] = Ribbon(head, "Helmet tape ring", new List<List<Vector3>> { ring }, Nmf, 0.034f);
        const float G = 78f;
        // One arc runs front to back in the y-z plane and the other side to side in the x-y plane,
        // each spanning ±78° from the top.
        var cross = new List<Vector3>(); for (int i = 0; i <= 16; i++) { float a = Mathf.Lerp(-G, G, i / 16f) * Mathf.Deg2Rad; cross.Add(Nom(new Vector3(0, Mathf.Cos(a), Mathf.Sin(a)))); }
        var cross2 = new List<Vector3>(); for (int i = 0; i <= 16; i++) { float a = Mathf.Lerp(-G, G, i / 16f) * Mathf.Deg2Rad; cross2.Add(Nom(new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0))); }
        outM[1] = Ribbon(head, "Helmet tape cross", new List<List<Vector3>> { cross, cross2 }, Nmf, 0.034f);
        // H: two uprights and a bar joining them
        const float JX = 0.4f, JG = 72f, J0 = -0.4f;
        // s5 = sqrt(1 - 0.4²) keeps the upright directions at unit length for x = ±0.4.
        float s5 = Mathf.Sqrt(1 - 0.16f);
        // The bar spans ±asin(0.4), so its ends sit at x = ±0.4 and y = s5, which are the tops of
        // the two uprights; that is how the bar joins them.
        float hA = Mathf.Asin(0.4f);
        var hUp = new List<Vector3>(); for (int i = 0; i <= 14; i++) { float a = Mathf.Lerp(-JG, JG, i / 14f) * Mathf.Deg2Rad; hUp.Add(Nom(new Vector3(J0, Mathf.Cos(a) * s5, Mathf.Sin(a) * s5))); }
        var hUp2 = new List<Vector3>(); for (int i = 0; i <= 14; i++) { float a = Mathf.Lerp(-JG, JG, i / 14f) * Mathf.Deg2Rad; hUp2.Add(Nom(new Vector3(JX, Mathf.Cos(a) * s5, Mathf.Sin(a) * s5))); }
        var hBar = new List<Vector3>(); for (int i = 0; i <= 6; i++) { float a = Mathf.Lerp(-hA, hA, i / 6f); hBar.Add(Nom(new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0))); }
        outM[2] = Ribbon(head, "Helmet tape H", new List<List<Vector3>> { hUp, hUp2, hBar }, Nmf, 0.034f);
        // Only the ring starts visible; the style choice later switches between the three.
        for (int s = 0; s < 3; s++) if (outM[s]) outM[s].gameObject.SetActive(s == 0);
        return outM;
    }
    static MeshRenderer[] ShoulderTapes(Transform chest, Transform neck, Transform armL, Transform armR, Transform root, float k)
    {
        // If any bone is missing, an empty array is returned instead of null, so callers can loop
        // over it.
        if (chest == null || neck == null || armL == null || armR == null || root == null) return new MeshRenderer[0];
        var outM = new MeshRenderer[2];
        Vector3 up = root.up, fwd = root.forward;
        for (int side = 0; side < 2; side++)
        {
            Transform arm = side == 0 ? armL : armR;
            Vector3 c = Vector3.Lerp(neck.position, arm.position, 0.5f);
            // Lifts the point halfway between neck and arm by 15% of the neck's height above it,
            // plus 0.062 scaled units.
            c += up * (Vector3.Dot(neck.position - c, up) * 0.15f + 0.062f * k);
            Vector3 root_ = c - up * (0.075f * k);
            float or_ = 0.118f * k; float oSide = 0.082f * k;
            var curve = new List<Vector3>();
            // An arc of ±115° around root_ in the forward/up plane. Its top, where a = 0, sits
            // oSide above root_, and its ends wrap down toward the front and back.
            for (int i = 0; i <= 18; i++) { float a = Mathf.Lerp(-115f, 115f, i / 18f) * Mathf.Deg2Rad; curve.Add(root_ + fwd * (-Mathf.Sin(a) * or_) + up * (Mathf.Cos(a) * oSide)); }
            Vector3 c2 = root_;
            outM[side] = Ribbon(chest, side == 0 ? "Shoulder tape L" : "Shoulder tape R",
                new List<List<Vector3>> { curve }, p => { var dd = p - c2; return dd.sqrMagnitude > 1e-8f ? dd.normalized : up; }, 0.042f * k);
        }
        return outM;
    }
    static MeshRenderer Ribbon(Transform bone, string name, List<List<Vector3>> curves, Func<Vector3, Vector3> normalAt, float w)
    {
        var verts = new List<Vector3>(); var norms = new List<Vector3>(); var tris = new List<int>();
        foreach (var curve in curves)
        {
            int b = verts.Count;
            for (int i = 0; i < curve.Count; i++)
            {
                Vector3 p = curve[i], n = normalAt(p);
                // The tangent is a central difference, one-sided at the ends. Crossing it with the
                // normal gives the sideways offset, which is then scaled to half the ribbon width.
                Vector3 t = Vector3.Cross(curve[Mathf.Min(curve.Count - 1, i + 1)] - curve[Mathf.Max(0, i - 1)], n).normalized * (w * 0.5f);
                Vector3 c = p + n * 0.001f;             // 1 mm proud of this curve's own surface
                // Vertices are stored in the bone's local space because the object is parented
                // with worldPositionStays false, so the ribbon follows the bone.
                verts.Add(bone.InverseTransformPoint(c - t)); verts.Add(bone.InverseTransformPoint(c + t));
                norms.Add(bone.InverseTransformDirection(n)); norms.Add(bone.InverseTransformDirection(n));
            }
            for (int i = 0; i < curve.Count - 1; i++)
            {
                // Each curve is indexed from its own base `b`, so separate curves in one mesh are
                // never stitched together.
                int o = b + i * 2;
                tris.Add(o); tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 1); tris.Add(o + 2); tris.Add(o + 3);   // double-sided
                tris.Add(o); tris.Add(o + 1); tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 3); tris.Add(o + 2);
            }
        }
        var mesh = new Mesh { name = name }; mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds();
        var go = new GameObject(name); go.transform.SetParent(bone, false); go.layer = bone.gameObject.layer;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        // No material is assigned here; PreviewTapes assigns the tape material to the preview
        // ribbons.
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return r;
    }
    static void PreviewTapeBuild(GameObject go, Dictionary<string, Transform> bones)
    {
        Func<string, Transform> B = nm => { bones.TryGetValue(nm, out var x); return x; };
        if (B("LeftArm") == null || B("LeftForeArm") == null) return;
        // 0.2769 is the reference upper-arm length, so all offsets scale with the rig; an arm of
        // 0.5538 gives a scale of 2.
        float scale = Vector3.Distance(B("LeftArm").position, B("LeftForeArm").position) / 0.2769f;
        // Slots 0–3 hold the limb rings (left arm, left leg, right arm, right leg), 4–6 the helmet
        // styles and 7–8 the shoulders.
        var mine = new MeshRenderer[9];
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? "Left" : "Right";
            Transform arm = B(s + "Arm"), fore = B(s + "ForeArm"), up = B(s + "UpLeg"), leg = B(s + "Leg");
            // A missing limb bone returns before anything is stored in `previewTapes`, so
            // PreviewTapes later finds no entry for this model.
            if (arm == null || fore == null || up == null || leg == null) return;
            Vector3 c = Vector3.Lerp(arm.position, fore.position, 0.48f);
            mine[side * 2] = TapeRing(arm, c, fore.position - arm.position, 0.079f * scale, 0.050f * scale, -1f);
            // Picks the world x side of the thigh relative to the model root, so the leg ring is
            // pushed outward.
            Vector3 away = new Vector3(Mathf.Sign(up.position.x - go.transform.position.x), 0, 0);   // off the side of the limb
            c = Vector3.Lerp(up.position, leg.position, 0.55f) + away * 0.020f * scale;
            mine[side * 2 + 1] = TapeRing(up, c, leg.position - up.position, 0.117f * scale, 0.055f * scale, -1f);
        }
        SkinnedMeshRenderer helmet = null;
        // If several renderers share this name, the last one found wins.
        foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (r.name == "SK_Military_Helmet1") helmet = r;
        if (helmet == null && aaa) helmet = AAAHelmet(go.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        var h = HelmetTapes(B("Head"), helmet);
        if (h != null) for (int i = 0; i < 3; i++) mine[4 + i] = h[i];
        try
        {
            var sh = ShoulderTapes(B("Spine2"), B("Neck"), B("LeftArm"), B("RightArm"), go.transform, scale);
            for (int i = 0; i < sh.Length && i < 2; i++) mine[7 + i] = sh[i];
        } catch (Exception e) { Debug.LogWarning("[WE] scotch d'épaule (aperçu) : " + e.Message); }
        previewTapes[go] = mine;
    }
    public static void PreviewTapes(GameObject go, int team, int squad, int mask, int style)
    {
        if (aaa && go)
        {
            Color h = WEFactions.Squad(team, squad).Color;
            LookTape(WELook.PreviewLook(team), team, ref mask, ref style, ref h);
            // Team 1 passes 0 or 1 from LastVdv in place of the squad number.
            ApplyTapeTo(go.GetComponentsInChildren<SkinnedMeshRenderer>(false), team, team == 1 ? (LastVdv ? 0 : 1) : squad, mask, style, h); return;
        }
        if (!go || !previewTapes.TryGetValue(go, out var r) || r == null) return;
        var mat = TapeMat(WEFactions.Squad(team, squad).Color);
        int[] bit = { 1, 4, 2, 8 };
        for (int i = 0; i < r.Length; i++) if (r[i])
        {
            r[i].sharedMaterial = mat;
            // Limb rings follow the mask bits and helmet slots follow the style. The shoulder
            // slots (7 and 8) only get the material and are never hidden.
            if (i < 4) r[i].enabled = (mask & bit[i]) != 0; else if (i < 7) r[i].gameObject.SetActive(i - 4 == style);
        }
    }
    public static bool PackPreview(Transform parent, int team)
    {
        if (!Load() || !modular || !prefab) return false;
        SkinnedMeshRenderer pack = null;
        // In AAA mode the backpack mesh comes from a resource prefab instead of `prefab`.
        var armourGo = aaa ? Resources.Load<GameObject>("DordaLin/Soldier2/SK_Modular_Military") : prefab;
        if (!armourGo) return false;
        foreach (var r in armourGo.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (r.name == "SK_Military_Backpack1") pack = r;
        if (!pack || !pack.sharedMesh) return false;
        var go = new GameObject("WE pack preview"); go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = pack.sharedMesh;
        // One material slot per submesh, at least one, all filled with the same material.
        var mats = new Material[Mathf.Max(1, pack.sharedMesh.subMeshCount)];
        // A team-specific "backpack" texture is preferred; otherwise the first vest tint of team 0
        // or 1 is used, with the team clamped to that range.
        Fill(mats, Own("backpack", Mathf.Clamp(team, 0, 1), 0, 0.2f) ?? Tint("backpack", VestTint[Mathf.Clamp(team, 0, 1)][0]));
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return true;
    }
    static Material Tint(string tex, Color c)
    {
        // The cache key includes the RGB hex of the colour, so each colour gets its own texture.
        string key = "t_" + tex + "_" + ColorUtility.ToHtmlStringRGB(c);
        if (modMats.TryGetValue(key, out Material m) && m) return m;
        var src = ModTex(tex, true);
        // With no source texture, the plain material is stored under this tint key.
        if (!src) return modMats[key] = Plain(tex, 0.20f);
        int w = src.width, h = src.height;
        Color32[] px = src.GetPixels32(); double sum = 0; for (int i = 0; i < px.Length; i += 7) sum += .3f * px[i].r + .59f * px[i].g + .11f * px[i].b;
        // Mean luminance from every 7th pixel, floored at 8 to avoid dividing by a near-black
        // mean.
        float mean = Mathf.Max(8f, (float)(sum / ((px.Length / 7) + 1)));
        var o = new Color32[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            Color32 q = px[i]; float l = .3f * q.r + .59f * q.g + .11f * q.b; float sh = Mathf.Clamp(l / mean, 0.25f, 1.9f);
            // Blend weight is 0 at luminance 6 or below and ramps up to 0.85 by luminance 36; for
            // example, a luminance of 21 gives 0.425. Dark seams keep their original colour.
            float k = Mathf.Clamp01((l - 6) / 30) * 0.85f;
            // Each channel moves toward the tint colour multiplied by the pixel's relative
            // brightness, which keeps the texture's shading.
            float rr = q.r / 255f + (c.r * sh - q.r / 255f) * k, gg = q.g / 255f + (c.g * sh - q.g / 255f) * k, bb = q.b / 255f + (c.b * sh - q.b / 255f) * k;
            o[i] = new Color32((byte)(Mathf.Clamp01(rr) * 255), (byte)(Mathf.Clamp01(gg) * 255), (byte)(Mathf.Clamp01(bb) * 255), 255);
        }
        return FromPixels(key, o, w, h, 0.20f);
    }
    public static bool SetPack(WEBrain b, bool on)
    {
        if (!modular || !b || !b.Body) return false;
        var s = Of(b.Body.Body);
        if (!s) return false;
        // Only a real change clears `outfitKey`; the result is true whether or not anything
        // changed.
        if (s.pack != on) { s.pack = on; s.outfitKey = null; }
        return true;
    }
    static Material Plain(string tex, float gloss)
    {
        // The key depends on the texture name alone, so the first call's gloss is kept for later
        // calls with the same name.
        string key = "p_" + tex;
        if (modMats.TryGetValue(key, out Material m) && m) return m;
        m = NewMat("WE2 " + tex);
        // The normal map is dropped so the generated albedo is shown without the source bumps.
        m.SetTexture("_BumpMap", null); m.DisableKeyword("_NORMALMAP");
        var src = ModTex(tex, false); if (src) m.mainTexture = src;
        m.SetFloat("_Glossiness", gloss);
        return modMats[key] = m;
    }
    static Material FromPixels(string key, Color32[] px, int w, int h, float gloss)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = "WE2 " + key, wrapMode = TextureWrapMode.Clamp, anisoLevel = 2 };
        // Builds the mipmaps and drops the CPU copy of the pixels, so this texture can't be read
        // back afterwards.
        tex.SetPixels32(px); tex.Apply(true, true);
        var m = NewMat("WE2 " + key); m.SetTexture("_BumpMap", null); m.DisableKeyword("_NORMALMAP");
        m.mainTexture = tex; m.SetFloat("_Glossiness", gloss);
        return modMats[key] = m;
    }
    static Material Camo(string tex, int team, int squad)
    {
        string key = "c_" + tex + "_" + team + "_" + squad;
        if (modMats.TryGetValue(key, out Material m) && m) return m;
        // A team-specific texture, when present, takes the place of the generated camo.
        Material own = Own(tex, team, squad, 0.12f);
        if (own) return modMats[key] = own;
        var src = ModTex(tex, true);
        if (!src) return modMats[key] = Plain(tex, 0.12f);
        int w = src.width, h = src.height;
        Color32[] px = src.GetPixels32();
        Color[] fade; float[] th; int block, blob;
        // Team 0 squad 1 uses the MULTI palette with blob thresholds and 2-pixel cells. Other team
        // 0 squads use MM14 and other teams use EMR, both with 6-pixel blocks and a noise size
        // that grows with the squad.
        if (team == 0 && squad == 1) { fade = MULTI; th = BlobTh; block = 0; blob = 21; }
        else if (team == 0) { fade = MM14; th = PixTh; block = 6; blob = 3 + squad; }
        else { fade = EMR; th = PixTh; block = 6; blob = 11 + squad * 5; }
        Color[] bands = Bands(fade, th);
        double sum = 0; for (int i = 0; i < px.Length; i += 7) sum += .3f * px[i].r + .59f * px[i].g + .11f * px[i].b;
        float mean = Mathf.Max(8f, (float)(sum / ((px.Length / 7) + 1)));
        // Block size scales with texture width; for example, a block of 6 on a 2048-wide texture
        // gives 12-pixel cells.
        float scale = w / 1024f;
        int b = block > 0 ? Mathf.Max(1, Mathf.RoundToInt(block * scale)) : 2;
        var o = new Color32[px.Length];
        for (int py = 0; py < h; py += b)
        for (int px_ = 0; px_ < w; px_ += b)
        {
            // One noise sample per block picks a palette band by its 0–255 level, so each block is
            // a single flat colour.
            float t = Noise3(px_, py, blob, scale); byte luma = (byte)(Mathf.Clamp01(t) * 255);
            Color c = bands[luma];
            // The Min bounds clip the last row and column of blocks at the texture edge.
            for (int dy = py; dy < Mathf.Min(h, py + b); dy++)
            for (int dx = px_; dx < Mathf.Min(w, px_ + b); dx++)
            {
                int i = dy * w + dx;
                Color32 q = px[i]; float l = .3f * q.r + .59f * q.g + .11f * q.b;
                // Shading stays within 0.35–1.6 and equals 1 at the mean luminance, so the camo
                // keeps the source folds while staying in the palette colours.
                float sh = Mathf.Clamp(.45f + .55f * l / mean, .35f, 1.6f);
                o[i] = new Color32((byte)(Mathf.Clamp01(c.r * sh) * 255), (byte)(Mathf.Clamp01(c.g * sh) * 255), (byte)(Mathf.Clamp01(c.b * sh) * 255), 255);
            }
        }
        return FromPixels(key, o, w, h, 0.12f);
    }
    static bool Exists(string n)
    {
        // Results are cached in `hasOwn`, so each name is loaded from Resources at most once, and
        // the asset is unloaded right after the check.
        if (hasOwn.TryGetValue(n, out bool has)) return has;
        var asset = Resources.Load<TextAsset>(Dir2 + n);
        has = asset != null;
        if (asset) Resources.UnloadAsset(asset);
        return hasOwn[n] = has;
    }
    static Material Own(string tex, int team, int squad, float gloss)
    {
        // Tries "tex_team_squad" first, then "tex_team"; null means neither exists and the caller
        // should generate a material.
        string name = tex + "_" + team + "_" + squad;
        if (Exists(name)) return Plain(name, gloss);
        name = tex + "_" + team;
        if (Exists(name)) return Plain(name, gloss);
        return null;
    }
}
