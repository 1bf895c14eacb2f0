/*
 * Dresses a modular character and fits its accessories. ApplyAAA turns a team, squad choices and a
 * seed into a set of wanted module names, then walks every skinned renderer to show or hide it,
 * assign materials and report the head, body and helmet renderers. Most choices pass through LK
 * with a default and an option count. FitTapesToOutfit rebuilds the ring meshes recorded by
 * RememberTape so they wrap the visible outfit, and ApplyTapeTo sets per-renderer tape properties
 * from a look dictionary read by LookTape. The rest logs head and helmet bounds for diagnostics
 * and keeps the head level during idle poses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WESkin : MonoBehaviour
{
    static void ApplyAAA(SkinnedMeshRenderer[] all, int team, int top, int pants, int vest, int helm, int seed, bool withPack,
                  out SkinnedMeshRenderer head, out SkinnedMeshRenderer body, out SkinnedMeshRenderer helmet,
                  int shirtStyle, int pantsStyle, int vestStyle)
    {
        // Team is forced to 0 or 1; 1 selects the RU_-prefixed pieces and 0 the other set, and the
        // result is also kept in the static curTeam.
        team = Mathf.Clamp(team, 0, 1);
        curTeam = team;
        bool ru = team == 1;
        // The seed is scrambled into u, and separate bit ranges of u feed the defaults: bits 11–12
        // give v (0–3), bits from 3 up the balaclava default and bits from 7 up the team 1 camo
        // default.
        uint u = (uint)(seed * -1640531535);
        int v = (int)(u >> 11) & 3;
        // Collects module names; a renderer is later enabled only when its module is in this set.
        var want = new HashSet<string>();
        string naKey, shell;
        // These camo keys are read only on team 0, since team 1 chooses camK without them.
        string cTop="mm14", cPants="mm14", cVest="mm14", cHelm="mm14", cBala="mm14";
        string patKey;
        bool vdv = ru && top == 0;
        curRuCam = "emr";
        if (!ru)
        {
            // Top, and then pants, vest, helmet and balaclava, default to the same camo index so
            // the parts match unless each is overridden.
            int camIdx = top == 1 ? 1 : 0;
            cTop = UaCamoKeys[LK("cam_top", camIdx, 4)];
            int camIdx2 = Array.IndexOf(UaCamoKeys, cTop);
            cPants = UaCamoKeys[LK("cam_pants", camIdx2, 4)];
            // Top and pants have four camo options but the other parts only three, so index 3
            // falls back to 0 for them.
            if (camIdx2 == 3) camIdx2 = 0;
            cVest = UaCamoKeys[LK("cam_vest", camIdx2, 3)];
            cHelm = UaCamoKeys[LK("cam_helm", camIdx2, 3)];
            cBala = UaCamoKeys[LK("cam_bala", camIdx2, 3)];
            // Values 0–3 pick balaclava A–D, for example 2 gives "BalaclavaC"; 4 shows the bare
            // head.
            int bala = LK("bala", (int)(u >> 3) & 3, 5);
            if (bala < 4) want.Add("Balaclava" + "ABCD"[bala]);
            else want.Add("Head");
            int shirt = LK("top", shirtStyle == 1 ? 1 : 0, 2);
            naKey = shirt == 1 ? "ShirtB" : "ShirtA";
            want.Add(naKey);
            want.Add("Pants" + "ABCD"[LK("pants", Mathf.Clamp(pantsStyle, 0, 2), 4)]);
            want.Add("BootsA");
            int gloveVar = LK("gloves", 0, 4);
            want.Add(gloveVar == 2 ? "Gloves1B" : gloveVar == 1 ? "Gloves1A" : gloveVar == 0 ? "GlovesA" : "Hands");
            bool plainVest = LK("vest", 0, 2) == 0;
            if (plainVest) want.Add("VestA");
            // A positive vestStyle picks from UaVest at vestStyle-1; otherwise the squad vest
            // index is used. Both indexes are clamped into their arrays.
            string vestSel = vestStyle > 0
                ? UaVest[Mathf.Clamp(vestStyle - 1, 0, UaVest.Length - 1)]
                : UaSquadVest[Mathf.Clamp(vest, 0, UaSquadVest.Length - 1)];
            // The letter after "VestPreset" becomes the default pouch choice; the extra last
            // option (Length) means no pouch preset, leaving vpL null.
            int pendIdx = Array.IndexOf(WELook.UaPouchLetters, vestSel.Substring("VestPreset".Length));
            int vp = LK("pouch", pendIdx < 0 ? 0 : pendIdx, WELook.UaPouchLetters.Length + 1);
            string vpL = vp < WELook.UaPouchLetters.Length ? WELook.UaPouchLetters[vp] : null;
            if (vpL != null)
                want.Add("VestPreset" + vpL + (LK("akmag", 0, 2) == 1 ? "_AKMag" : ""));
            // 0–3 give belt presets A–D, 4 the plain belt and 5 no belt.
            int bm = LK("belt", 0, 6);
            if (bm < 4) want.Add("WarBeltPreset" + "ABCD"[bm]); else if (bm == 4) want.Add("WarBeltA");
            if (LK("groin", 0, 2) == 1) want.Add("DropPouch");
            if (LK("radio", 0, 2) == 1) want.Add("VestSpeakerA");
            // A helmet choice may join several modules with '+'; the first part is the shell used
            // for NVG and helmet lookup, and every non-empty part is shown.
            int hi = Array.IndexOf(WELook.UaHelmMods, UaSquadHelm[Mathf.Clamp(helm, 0, UaSquadHelm.Length - 1)]);
            string ch = WELook.UaHelmMods[LK("helm", hi < 0 ? 0 : hi, WELook.UaHelmMods.Length)];
            shell = ch.Split('+')[0];
            foreach (var m in ch.Split('+')) if (m.Length > 0) want.Add(m);
            bool helmetHat = ch.StartsWith("Helmet");
            int huba = LK("headset", 0, 5);
            // Headphones 1–4 map to A–D and are shown only with a Helmet-prefixed choice; 0 shows
            // none.
            if (huba > 0 && helmetHat) want.Add("HeadPhones" + "ABCD"[huba - 1]);
            // 0 shows no glasses, 1–4 ballistic A–D and 5 the tactical pair.
            int gla = LK("glasses", 0, 6);
            if (gla >= 1 && gla <= 4) want.Add("GlassesBallistic" + "ABCD"[gla - 1]);
            else if (gla == 5) want.Add("GlassesTacticalA");
            // The default patch follows the top: top 1 gives 2 (legion), top 0 gives 1 (azov),
            // anything else 0. Option 3 hides all patch pieces, but patKey still reads
            // "patch_ua_base".
            int patUa = LK("patch", top == 1 ? 2 : (top == 0 ? 1 : 0), 4);
            patKey = patUa == 2 ? "patch_ua_legion" : patUa == 1 ? "patch_ua_azov" : "patch_ua_base";
            if (patUa < 3)
            {
                // For each patch location, an LK value of 0 means the patch is shown.
                if (LK("patch_arm", 0, 2) == 0) want.Add(shirt == 1 ? "ShirtPatchB" : "ShirtPatchA");
                if (LK("patch_vest", 0, 2) == 0)
                {
                    // The vest patch matches the pouch letter and falls back to plain vest patches
                    // only when the plain vest is shown.
                    if (vpL != null) want.Add("VestPresetPatch" + vpL);
                    else if (plainVest) want.Add("VestPatchesA");
                }
                if (LK("patch_helm", 0, 2) == 0)
                {
                    // The patch suffix is the rest of the full helmet choice, for example
                    // "HelmetPresetB" gives "HelmetPatchB".
                    if (ch.StartsWith("HelmetPreset")) want.Add("HelmetPatch" + ch.Substring("HelmetPreset".Length));
                    else if (ch.StartsWith("HelmetA")) want.Add("HelmetClearPatchA");
                    else if (ch.StartsWith("Hat")) want.Add("HatPatch" + ch.Substring(3));
                }
            }
        }
        else
        {
            // 0 is the vdv patch, 1 army, 2 none (empty key).
            int patRu = LK("patch", vdv ? 0 : 1, 3);
            // Once a look is loaded, vdv follows the chosen patch instead of the squad top.
            if (curLook != null) vdv = patRu == 0;
            patKey = patRu == 1 ? "patch_ru_army" : patRu == 0 ? "patch_ru_vdv" : "";
            bool armPatch = patRu < 2 && LK("patch_arm", 0, 2) == 0;
            bool vestPatch = patRu < 2 && LK("patch_vest", 0, 2) == 0;
            // These statics keep the arm and vest patch keys, empty when hidden, for code outside
            // this method.
            curRuArm = armPatch ? patKey : "";
            curRuVest = vestPatch ? patKey : "";
            // Defaults to emr unless (u>>7) mod 3 is 0, which defaults to moss.
            curRuCam = LK("cam", (u >> 7) % 3u != 0u ? 0 : 1, 2) == 1 ? "moss" : "emr";
            // Per-piece overrides; null means RuCamFor falls back to curRuCam.
            ruCamTop = PieceCam("cam_top");
            ruCamPants = PieceCam("cam_pants");
            ruCamVest = PieceCam("cam_vest");
            ruCamHelm = PieceCam("cam_helm");
            // The default is 0–4 from the seed; 0 gives "RU_Balaclava_01", and 5 shows the bare
            // RU_Head.
            int bala = LK("bala", (int)((u >> 3) % 5u), 6);
            if (bala < 5) want.Add("RU_Balaclava_0" + (bala + 1));
            else want.Add("RU_Head");
            naKey = LK("top", shirtStyle == 1 ? 1 : 0, 2) == 1 ? "RU_Jacket_02" : "RU_Jacket_01";
            want.Add(naKey);
            want.Add("RU_Pants_0" + (LK("pants", pantsStyle == 1 ? 1 : 0, 4) + 1));
            want.Add("RU_Boots_03");
            int bga = LK("gloves", 0, 4);
            want.Add(bga == 2 ? "RU_Gloves2A" : bga == 1 ? "RU_Gloves3B" : bga == 0 ? "RU_Gloves3A" : "RU_Hands");
            int rv = LK("vest", 0, 6);
            // The last entry is empty, so option 5 shows no vest.
            string[] vestRu = { "RU_Vest_D_01", "RU_Vest_D_02", "RU_Bulletproof_01", "RU_Unloading_A_01", "RU_Unloading_A_02", "" };
            if (vestRu[rv].Length != 0) want.Add(vestRu[rv]);
            // Indexes 0–11 pick vest fronts 01–12 and 12–21 unloading presets 01–10, for example
            // 13 gives "RU_UnloadingPreset_D_02_AKMag"; 22 shows none.
            int ibFront = LK("front", Mathf.Clamp(vestStyle > 0 ? vestStyle - 1 : vest, 0, 7), 23);
            if (ibFront < 12) want.Add("RU_VestPreset_D_Front_" + (ibFront + 1).ToString("00") + "_AKMag");
            else if (ibFront < 22) want.Add("RU_UnloadingPreset_D_" + (ibFront - 11).ToString("00") + "_AKMag");
            // 0 shows no back panel; 1–12 give "RU_VestPreset_D_Back_01" to "_12".
            int vsRu = LK("back", 0, 13);
            if (vsRu > 0) want.Add("RU_VestPreset_D_Back_" + vsRu.ToString("00"));
            // 1 gives RU_Groin_01, 2–4 give RU_Groin_D_01 to _03, and 0 shows none.
            int groin = LK("groin", 0, 5);
            if (groin == 1) want.Add("RU_Groin_01");
            else if (groin > 1) want.Add("RU_Groin_D_0" + (groin - 1));
            int ruHelm = LK("helmet", helm == 1 ? 1 : 0, 3);
            shell = ruHelm == 1 ? "RU_Helmet_01" : ruHelm == 0 ? "RU_Helmet_02" : "";
            if (shell.Length > 0) want.Add(shell);
            if (LK("headset", 0, 2) == 1) want.Add("RU_Headphones_01");
        }
        // A Hat shell or an empty RU shell gets no NVG, because only Helmet- and
        // RU_Helmet-prefixed shells pass.
        if (curNvg && (shell.StartsWith("Helmet") || shell.StartsWith("RU_Helmet"))) want.Add("HelmetNVGPresetC");   // the night vision kit on the helmet
        // The outs start null so callers get null when no renderer matches.
        head = null;
        body = null;
        helmet = null;
        SkinnedMeshRenderer torso = null;
        foreach (var r in all)
        {
            if (!r) continue;
            var moduleKey = ModuleOf(r.name);
            var matKey = MatOf(r.name);
            // Renderers whose material name contains "lash" stay hidden even inside a wanted
            // module.
            bool on = want.Contains(moduleKey) && !matKey.ToLowerInvariant().Contains("lash");
            // The enabled flag is written only when it actually changes.
            if (r.enabled != on) r.enabled = on;
            if (!on) continue;
            // One material slot per submesh, with at least one slot even when the mesh is missing.
            var mmR = new Material[r.sharedMesh ? Mathf.Max(1, r.sharedMesh.subMeshCount) : 1];
            bool naRu = ru && moduleKey.StartsWith("RU_");
            // On team 1, RU_ pieces use the "emr" key and other pieces "khaki"; team 0 pieces get
            // their part's camo through CamoOfModule.
            string camK = naRu ? "emr" : ru ? "khaki" : CamoOfModule(moduleKey, cTop, cPants, cVest, cHelm, cBala);
            Fill(mmR, MatFor(matKey, naRu, camK, v, vdv, patKey, moduleKey));
            r.sharedMaterials = mmR;
            string dok=matKey.ToLowerInvariant();
            // Because && binds tighter than ||, the "headgear" exclusion applies only to names
            // starting with mi_head. When several renderers match, the last one wins.
            if ((moduleKey == "Head" || moduleKey == "RU_Head" || moduleKey.StartsWith("Balaclava") || moduleKey.StartsWith("RU_Balaclava")) && (dok.StartsWith("m_head") || dok == "head" || dok.StartsWith("mi_head") && !dok.Contains("headgear")))
                head = r;
            // Body becomes the shirt or jacket renderer with the most vertices, while torso keeps
            // the last one seen.
            if (moduleKey == naKey)
            {
                torso = r;
                if (!body || r.sharedMesh && body.sharedMesh && r.sharedMesh.vertexCount > body.sharedMesh.vertexCount) body = r;
            }
            if (moduleKey == shell)
                if (!helmet || r.sharedMesh && helmet.sharedMesh && r.sharedMesh.vertexCount > helmet.sharedMesh.vertexCount)   helmet = r;
        }
        if (!body) body = torso;
        LastVdv = vdv;
    }

    /// <summary>
    /// Picks a camo from the texture name; the tests run in order, so a name containing both "vest"
    /// and "head" gets the vest camo.
    /// </summary>
    static string RuCamFor(string tex)
    {
        string cam = tex.Contains("jacket") ? ruCamTop
                   : tex.Contains("pants") ? ruCamPants
                   : tex.Contains("vest") || tex.Contains("pouch") ? ruCamVest
                   : tex.Contains("head") ? ruCamHelm
                   : null;
        // A null or empty per-piece choice falls back to the shared curRuCam.
        if (!string.IsNullOrEmpty(cam)) return cam;
        return curRuCam;
    }

    /// <summary>
    /// Top and pants offer four options, with 3 meaning snow; other parts offer three. Option 0
    /// yields null, meaning no override.
    /// </summary>
    static string PieceCam(string key) =>
        LK(key, 0, key == "cam_top" || key == "cam_pants" ? 4 : 3) switch {
            3 => "snow", 2 => "moss", 1 => "emr", _ => null,
        };

    /// <summary>
    /// Returns the enabled helmet-like renderer with the most vertices. The "Helmet" prefix also
    /// matches modules such as HelmetPatch… and HelmetNVGPresetC.
    /// </summary>
    static SkinnedMeshRenderer AAAHelmet(SkinnedMeshRenderer[] all)
    {
        if (all == null) return null;
        SkinnedMeshRenderer helmet = null;
        foreach (var r in all)
            if (r && r.enabled && r.sharedMesh)
            {
                string m = ModuleOf(r.name);
                if (!(m.StartsWith("HelmetPreset") || m.StartsWith("RU_Helmet") || m.StartsWith("Helmet")))
                    continue;
                if (!helmet || r.sharedMesh.vertexCount > helmet.sharedMesh.vertexCount) helmet = r;
            }
        return helmet;
    }

    /// <summary>
    /// Looks for one fixed module per team, whether or not it is enabled, and keeps the largest
    /// mesh.
    /// </summary>
    static SkinnedMeshRenderer AAAShell(SkinnedMeshRenderer[] all, int team)
    {
        string key = team == 1 ? "RU_Helmet_01" : "HelmetA";
        SkinnedMeshRenderer shell = null;
        if (all != null)
            foreach (var r in all)
                if (r && r.sharedMesh && ModuleOf(r.name) == key)
                    if (!shell || r.sharedMesh.vertexCount > shell.sharedMesh.vertexCount) shell = r;
        return shell;
    }

    /// <summary>
    /// Center and axis are stored in the bone's local space so the ring can later be built in that
    /// space.
    /// </summary>
    void RememberTape(MeshRenderer mr, Transform bone, Vector3 center, Vector3 axis, float radius, float width)
    {
        if (aaa && mr && bone) fitTapes.Add(new FitTape(){ R = mr, Bone = bone,
            C = bone.InverseTransformPoint(center), A = bone.InverseTransformDirection(axis).normalized,
            W = width, R0 = radius });
    }

    /// <summary>
    /// For each tape, measures how far the visible outfit reaches from the axis in 28 angular
    /// sectors and replaces the tape mesh with a ring of that shape.
    /// </summary>
    void FitTapesToOutfit()
    {
        if (!aaa || fitTapes.Count == 0 || smrs == null) return;
        foreach (FitTape t in fitTapes)
        {
            if (!t.R || !t.Bone) continue;
            const int N = 28;
            var r = new float[N];
            Vector3 axis = t.A;
            // e0 and e1 form a basis perpendicular to the axis; world up is the helper vector
            // unless the axis is nearly vertical.
            Vector3 e0 = Vector3.Cross(axis, Mathf.Abs(axis.y) < .9f ? Vector3.up : Vector3.right).normalized;
            Vector3 e1 = Vector3.Cross(axis, e0);
            foreach (var s in smrs)
            {
                if (!s || !s.enabled || !s.sharedMesh || !s.sharedMesh.isReadable) continue;
                var bones = s.bones;
                int bi = -1; var tb = new List<int>();
                // bi is the tape bone's index; tb collects child bones whose names contain
                // "twist", so their weights count as well.
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] == t.Bone) bi = i;
                    else if (bones[i] && bones[i].parent == t.Bone && bones[i].name.Contains("twist")) tb.Add(i);
                if (bi < 0) continue;
                var binds = s.sharedMesh.bindposes;
                var verts = s.sharedMesh.vertices;
                var wts = s.sharedMesh.boneWeights;
                if (wts.Length != verts.Length) continue;
                // The bind pose maps mesh vertices into the bone's rest space, the same space as
                // t.C and t.A, so the fit uses the rest pose, not the current animation.
                Matrix4x4 boneMat = binds[bi];
                for (int k = 0; k < verts.Length; k++)
                {
                    var wt = wts[k];
                    // Only the first two weights are summed, and a vertex needs at least 0.35 of
                    // them on these bones.
                    float infl = (wt.boneIndex0 == bi || tb.Contains(wt.boneIndex0) ? wt.weight0 : 0)
                               + (wt.boneIndex1 == bi || tb.Contains(wt.boneIndex1) ? wt.weight1 : 0);
                    if (infl < 0.35f) continue;
                    Vector3 p = boneMat.MultiplyPoint3x4(verts[k]) - t.C;
                    float ph = Vector3.Dot(p, axis);
                    // Keeps vertices within 0.75·W of the center along the axis, a slab 1.5 times
                    // the tape width.
                    if (Mathf.Abs(ph) > t.W * 0.75f) continue;
                    Vector3 d = p - axis * ph;
                    float len = d.magnitude;
                    if (len < 1e-4f || len > t.R0 * 2.2f) continue;
                    // The angle in [-π, π] is shifted and scaled to a sector; a point along e0
                    // (angle 0) lands in sector 14.
                    int sct = Mathf.Clamp(Mathf.FloorToInt((Mathf.Atan2(Vector3.Dot(d, e1), Vector3.Dot(d, e0)) + Mathf.PI) / (2f * Mathf.PI) * N), 0, N - 1);
                    if (len > r[sct]) r[sct] = len;
                }
            }
            int filled = 0; foreach (float x in r) if (x > 0f) filled++;
            // Fewer than 9 hit sectors leaves this tape's mesh unchanged.
            if (filled < 9) continue;
            // Each pass fills empty sectors from a filled neighbor, so N passes can close any gap
            // around the ring.
            for (int pass = 0; pass < N; pass++)
                for (int i = 0; i < N; i++) if (r[i] <= 0f)
                    { float a = r[(i + N - 1) % N], b = r[(i + 1) % N]; if (a > 0 || b > 0) r[i] = Mathf.Max(a, b); }
            var frr = new float[N];
            // The result is the larger of the sector's own radius and a 1-2-1 average, plus 0.003.
            // For example, neighbors 0.05 and 0.04 with 0.06 give max(0.06, 0.0525) + 0.003 =
            // 0.063.
            for (int i = 0; i < N; i++) frr[i] = Mathf.Max(r[i], (r[(i + N - 1) % N] + r[i] * 2 + r[(i + 1) % N]) * 0.25f) + .003f;
            var me = new Mesh { name = "WE tape fit" };
            var vs = new List<Vector3>(); var no = new List<Vector3>(); var tri = new List<int>();
            for (int i = 0; i <= N; i++)
            {
                float an = ((i % N) + .5f) / N * Mathf.PI * 2 - Mathf.PI;
                Vector3 dir = e0 * Mathf.Cos(an) + e1 * Mathf.Sin(an);
                float rr = frr[i % N];
                vs.Add(t.C + dir * rr + axis * t.W * .5f); no.Add(dir);
                vs.Add(t.C + dir * rr - axis * t.W * .5f); no.Add(dir);
            }
            for (int i = 0; i < N; i++)
            {
                int k = i * 2;
                // Every quad is emitted with both windings so the ring shows from inside and
                // outside.
                tri.AddRange(new[] { k, k + 1, k + 2, k + 1, k + 3, k + 2,
                                     k, k + 2, k + 1, k + 1, k + 2, k + 3 });
            }
            me.SetVertices(vs); me.SetNormals(no); me.SetTriangles(tri, 0);
            me.RecalculateBounds();
            var mf = t.R.GetComponent<MeshFilter>();
            // The bone-space vertices are correct only once the renderer sits on the bone with an
            // identity local transform.
            if (mf) { mf.sharedMesh = me; t.R.transform.localPosition = Vector3.zero;
                      t.R.transform.localRotation = Quaternion.identity; t.R.transform.localScale = Vector3.one; if (t.R.transform.parent != t.Bone) t.R.transform.SetParent(t.Bone, false); }
        }
    }

    /// <summary>
    /// Once scheduled, waits six unscaled seconds and then logs world bounds and the Head bone
    /// index for head, helmet and balaclava renderers, up to four logs in total.
    /// </summary>
    void AAADiag()
    {
        if (!aaa || !WECapture.On || aaaDiagCount >= 4 || smrs == null) return;
        // A negative time means no log is scheduled yet; the first call only sets the deadline.
        if (aaaDiagAt < 0) { aaaDiagAt = Time.unscaledTime + 6f; return; }
        if (Time.unscaledTime < aaaDiagAt) return;
        aaaDiagAt = float.MaxValue;
        aaaDiagCount++;
        var nx = Bone("Head");
        string s = "[WE] AAA casque : tête(os)=" + (nx ? nx.position.ToString("F3") : "-");
        foreach (var r in smrs)
        {
            if (!r || !r.enabled || !r.sharedMesh) continue;
            string m = ModuleOf(r.name);
            if (!(m == "Head" || m == "RU_Head" || m.StartsWith("Helmet") || m.StartsWith("RU_Helmet") || m.StartsWith("Balaclava"))) continue;
            var baked = new Mesh();
            // Baked vertices are in the renderer's local space, so localToWorldMatrix converts
            // them to world bounds.
            r.BakeMesh(baked, true);
            var vv = baked.vertices;
            Matrix4x4 l2w = r.transform.localToWorldMatrix;
            if (vv.Length == 0) { UnityEngine.Object.Destroy(baked); continue; }
            var b = new Bounds(l2w.MultiplyPoint3x4(vv[0]), Vector3.zero);
            foreach (var v in vv) b.Encapsulate(l2w.MultiplyPoint3x4(v));
            s += " | " + r.name + " min=" + b.min.ToString("F3") + " max=" + b.max.ToString("F3");
            int hi = -1; var bs = r.bones;
            // hi stays -1 when the Head bone is not in this renderer's bone list.
            for (int i = 0; i < bs.Length; i++) if (bs[i] == nx) hi = i;
            s += " os_tête#" + hi + "/" + bs.Length + (r.rootBone ? " racine=" + r.rootBone.name : "");
            UnityEngine.Object.Destroy(baked);
        }
        Debug.Log(s + " team=" + (brain ? brain.Team : -1));
    }

    /// <summary>
    /// Key "tm" selects a mask preset when in range, and "th" a helmet style. When key "v" is
    /// present, the missing ones reset to preset 0 and style 0, and the color is set from "tc"
    /// (default 0). Without "v", any value not overridden keeps its value.
    /// </summary>
    public static void LookTape(System.Collections.Generic.Dictionary<string,int> lk, int team, ref int mask, ref int style, ref Color col)
    {
        if (lk == null) return;
        int t;
        if (lk.TryGetValue("tm", out t) && t >= 0 && t < WELook.MaskPresets.Length) mask = WELook.MaskPresets[t];
        else if (lk.ContainsKey("v")) mask = WELook.MaskPresets[0];
        if (lk.TryGetValue("th", out t)) style = WELook.HelmStyleOf(team, t);
        else if (lk.ContainsKey("v")) style = 0;
        if (lk.ContainsKey("v")) col = WELook.TapeColorFor(team, lk.TryGetValue("tc", out t) ? t : 0);
    }

    /// <summary>
    /// Style 1 lights x, style 2 y (team 0 only) and style 0 w. Mask bits 1 and 2 set chest x and
    /// y, and bits 4 and 8 pelvis x and y; for example, mask 5 gives chest (1,0) and pelvis (1,0).
    /// </summary>
    static void ApplyTapeTo(SkinnedMeshRenderer[] rs, int team, int squad, int mask, int style, Color col)
    {
        if (rs == null) return;
        // One static block is reused for every renderer.
        if (tapeBlock == null) tapeBlock = new MaterialPropertyBlock();
        bool ru = team == 1;
        bool ruvdv = ru && squad == 0;
        Vector4 pHead = style == 1 ? new Vector4(1, 0, 0, 0)
                     : style == 2 && !ru ? new Vector4(0, 1, 0, 0)
                     : style == 0 ? new Vector4(0, 0, 0, 1)
                     : Vector4.zero;
        Vector4 pChest = new Vector4((mask & 1) != 0 ? 1 : 0, (mask & 2) != 0 ? 1 : 0, 0, 0),
                pPelvis = new Vector4((mask & 4) != 0 ? 1 : 0, (mask & 8) != 0 ? 1 : 0, 0, 0);
        foreach (var r in rs)
        {
            if (!r || !r.enabled) continue;
            var mat = r.sharedMaterial;
            if (!mat || !mat.HasProperty("_TapeMask")) continue;
            var tex = mat.GetTexture("_TapeMask");
            if (!tex) continue;
            string id = tex.name;
            // The channel follows the mask texture's suffix; on vdv team 1, the RU_Helmet_02 head
            // tape is turned off.
            Vector4 on = id.EndsWith("_head") ? ruvdv && id.StartsWith("tape_ru")
                         && ModuleOf(r.name) == "RU_Helmet_02" ? Vector4.zero : pHead
                       : id.EndsWith("_shirt") ? pChest
                       : id.EndsWith("_pants") ? pPelvis
                       : id.EndsWith("_vest") ? new Vector4(1, 0, 0, 0)
                       : Vector4.zero;
            // Reading the existing block first keeps other properties set on the renderer.
            r.GetPropertyBlock(tapeBlock);
            tapeBlock.SetVector("_TapeOn", on);
            tapeBlock.SetColor("_TapeColor", col);
            r.SetPropertyBlock(tapeBlock);
        }
    }

    void ApplyAAATape(int mask, int style)
    {
        // Without a brain, team 0 and its look are used; on team 1 the squad passed on is 0 for
        // vdv and 1 otherwise.
        int t = brain ? Mathf.Clamp(brain.Team, 0, 1) : 0;
        var lk = WELook.Cached(WEMods.LookCode(brain, t));
        Color col = TapeColorOf(brain);
        LookTape(lk, t, ref mask, ref style, ref col);
        ApplyTapeTo(smrs, t, t == 1 ? (AaaVdv ? 0 : 1) : ShownSquad, mask, style, col);
    }

    /// <summary>
    /// Removes 90% of the head's roll around its forward axis by comparing its up vector with world
    /// up, both projected onto the plane normal to forward.
    /// </summary>
    void KeepHeadLevel()
    {
        if (!brain || !brain.Alive) return;
        var h = Bone("Head");
        if (!h) return;
        Vector3 fwdN = h.rotation * headFwdL;
        Vector3 upN = h.rotation * headUpL;
        Vector3 verL = Vector3.ProjectOnPlane(Vector3.up, fwdN);
        Vector3 verN = Vector3.ProjectOnPlane(upN, fwdN);
        // Skips when forward is almost parallel to world up or to the head's up, where the
        // projections vanish.
        if (verL.sqrMagnitude < .0001f || verN.sqrMagnitude < .0001f) return;
        float side = Vector3.SignedAngle(verN, verL, fwdN);
        // Rotating by 0.9 of the signed angle leaves a tenth of the roll; a 20° tilt becomes 2°.
        h.rotation = Quaternion.AngleAxis(side * .9f, fwdN.normalized) * h.rotation;
    }

    bool IdleBody(float t, float w, bool torso, bool arms)
    {
        if (!brain || !brain.Alive || w <= .001f) return false;
        // Idle bones are looked up once and cached, null entries included.
        if (idleBones == null)
        {
            idleBones = new Transform[IdleDst.Length];
            for (int i = 0; i < IdleDst.Length; i++) idleBones[i] = Bone(IdleDst[i]);
        }
        // Head leveling and the counter run only after IdleCore reports success.
        if (!IdleCore(idleBones, Bone("Hips"), t, w, torso, arms, idleSave)) return false;
        if (torso) KeepHeadLevel();
        IdleApplied++;
        return true;
    }
}
