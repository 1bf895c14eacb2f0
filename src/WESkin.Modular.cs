/*
 * Extends WESkin with a modular soldier: loading its prefab, dressing its skinned pieces by team
 * and style, correcting the standing pose, and baking rigid attachments such as the backpack.
 * LoadModular sets the static prefab and modular flag, unless LoadAAA succeeds first; ApplyModular
 * then picks module names into a set, enables only those renderers and gives each one materials
 * from Plain, Camo, Own, Tint or Skin. ModularBones adds alias names to a bone dictionary, so the
 * idle code and the mesh baking can find bones under either naming. PreviewIdle caches bones per
 * root and feeds IdleCore directly. Styles are kept in PlayerPrefs, clamped when read and wrapped
 * when written, and several static caches (pack mesh, textures, materials, preview bones) are
 * shared by all instances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public partial class WESkin : MonoBehaviour
{
    /// Cœur partagé : aplomb des segments + coulisse d'altitude engagée.
    private static bool IdleCore(Transform[] bones, Transform hips, float t, float w,
        bool torso, bool arms, Quaternion[] save)
    {
        // Every entry of bones must exist. Bones 0 and 4 give a horizontal heading, and the lower
        // y of bones 2 and 6 is taken as foot height.
        if (!hips) return false;
        for (int i = 0; i < bones.Length; i++) if (!bones[i]) return false;
        // Fills idlePos with reference positions at time t; if sampling fails, no bone has been
        // touched yet.
        if (!WEAnimPose.Sample("idle_straight", t, IdleSrc, idlePos)) return false;
        // Both headings are flattened to the ground plane so yaw turns only around the vertical.
        // Example: a reference heading along +z and a live heading along +x give a 90° yaw.
        Vector3 src = idlePos[4] - idlePos[0];
        src.y = 0f;
        Vector3 dst = bones[4].position - bones[0].position;
        dst.y = 0f;
        // A heading shorter than 1 mm (squared 1e-6) has no usable direction, so the pose is
        // refused.
        if (src.sqrMagnitude < 1e-6f || dst.sqrMagnitude < 1e-6f) return false;
        Quaternion yaw = Quaternion.FromToRotation(src.normalized, dst.normalized);
        // Foot height is recorded before any rotation so the hips can later be shifted to keep the
        // feet where they were.
        float feetH = Mathf.Min(bones[2].position.y, bones[6].position.y);
        // Local rotations are saved first so a partial weight can blend from them afterwards.
        for (int i = 0; i < bones.Length; i++) save[i] = bones[i].localRotation;
        Vector3 h = hips.position;
        // Segments run in table order, and each rotates its lo bone, which moves its children, so
        // a later segment measures positions after the earlier corrections.
        for (int s = 0; s < IdleSeg.GetLength(0); s++)
        {
            int lo = IdleSeg[s, 0], hi = IdleSeg[s, 1], layer = IdleSeg[s, 2];
            // Layer 1 segments are torso and layer 2 are arms; segments on any other layer are
            // always applied.
            if (layer == 1 && !torso) continue;
            if (layer == 2 && !arms) continue;
            Vector3 pose = yaw * (idlePos[hi] - idlePos[lo]);
            Vector3 here = bones[hi].position - bones[lo].position;
            if (pose.sqrMagnitude < 1e-8f || here.sqrMagnitude < 1e-8f) continue;
            // The minimal world rotation is prepended, turning the live segment onto the yawed
            // reference direction.
            bones[lo].rotation = Quaternion.FromToRotation(here, pose) * bones[lo].rotation;
        }
        float feetNow = Mathf.Min(bones[2].position.y, bones[6].position.y);
        // The hips are moved by how much the lowest foot shifted, clamped to ±0.25 m and scaled by
        // w. Example: feet rise 0.1 m with w 0.5, so the hips drop 0.05 m.
        hips.position = h + Vector3.up * Mathf.Clamp(feetH - feetNow, -0.25f, 0.25f) * w;
        // At full weight the corrected rotations stand; below it each bone is slerped from its
        // saved rotation, while the hips offset was already weighted above.
        if (w < 0.999f)
            for (int i = 0; i < bones.Length; i++)
                bones[i].localRotation = Quaternion.Slerp(save[i], bones[i].localRotation, w);
        return true;
    }

    /// Prévisualisation d'idle sur un avatar nu : même synthèse que la scène de jeu,
    /// transforms mis en cache par racine.
    public static bool PreviewIdle(Transform root, float t)
    {
        if (!aaa || !root) return false;
        Transform[] bones;
        Transform hips;
        // A cache entry counts only if its array is non-empty and its first bone still exists; a
        // destroyed Transform tests false and forces a rebuild.
        if (!previewIdle.TryGetValue(root, out bones) || bones == null
            || bones.Length == 0 || !bones[0])
        {
            // Once more than 8 roots are cached, both dictionaries are emptied together rather
            // than evicted one at a time.
            if (previewIdle.Count > 8) { previewIdle.Clear(); previewHips.Clear(); }
            var map = new Dictionary<string, Transform>();
            foreach (Transform x in root.GetComponentsInChildren<Transform>(true))
            {
                // Text up to the last ':' is dropped, so "rig:Hips" is stored as "Hips"; the first
                // Transform found under a name wins.
                string nm = x.name;
                int c = nm.LastIndexOf(':');
                if (c >= 0) nm = nm.Substring(c + 1);
                if (!map.ContainsKey(nm)) map[nm] = x;
            }
            // Adds alias names so the IdleDst names resolve whichever naming the rig uses.
            ModularBones(map, root.gameObject);
            bones = new Transform[IdleDst.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Transform b;
                // A name that is not found leaves a null slot, and IdleCore then refuses the pose.
                map.TryGetValue(IdleDst[i], out b);
                bones[i] = b;
            }
            Transform hh;
            map.TryGetValue("Hips", out hh);
            previewIdle[root] = bones;
            previewHips[root] = hh;
        }
        previewHips.TryGetValue(root, out hips);
        // Preview always uses full weight with torso and arms, sharing the static previewSave
        // buffer.
        return IdleCore(bones, hips, t, 1f, true, true, previewSave);
    }

    /// Au repos : l'aplomb s'engage quand le soldat est debout et presque immobile
    /// (vitesse des hanches lissée), et se relâche dès qu'il bouge.
    private void IdleStand(bool arms)
    {
        // On death, the weight and the velocity history are reset so a later stand starts from
        // rest.
        if (!aaa || !brain || !brain.Alive) { idleW = 0f; idleHad = false; return; }
        Transform hips = Bone("Hips");
        Transform lf = Bone("LeftFoot");
        Transform rf = Bone("RightFoot");
        if (!hips || !lf || !rf) return;
        // The 1 ms floor keeps the velocity division finite on zero-length frames.
        float dt = Mathf.Max(0.001f, Time.deltaTime);
        Vector3 h = hips.position;
        // Speed is measured only once a previous hips position exists; the first frame just
        // records it.
        if (idleHad)
        {
            Vector3 v = (h - idleLastHips) / dt;
            v.y = 0f;
            // Horizontal speed is capped at 8 and smoothed exponentially at rate 8 per second; at
            // 60 fps each frame moves about 12.5% toward the new value.
            idleSpeed = Mathf.Lerp(idleSpeed, Mathf.Min(v.magnitude, 8f), 1f - Mathf.Exp(-dt * 8f));
        }
        idleLastHips = h;
        idleHad = true;
        // The pose is wanted when the hips are more than 0.68 above the lower foot and smoothed
        // speed is under 0.6; in mode 2 it also needs EmoteView or ForceFull.
        bool want = h.y - Mathf.Min(lf.position.y, rf.position.y) > 0.68f && idleSpeed < 0.6f
            && (mode != 2 || EmoteView || ForceFull);
        // The weight rises at 2.5 per second (0 to 1 in 0.4 s) and falls at 6 per second (about
        // 0.17 s), so release is faster than engagement.
        idleW = Mathf.MoveTowards(idleW, want ? 1f : 0f, dt * (want ? 2.5f : 6f));
        if (idleW > 0.001f) IdleBody(Time.time, idleW, false, arms);
    }

    /// Pose droite complète ; sans référence d'idle, redresse le torse à 0.85 vers la verticale.
    public void StandStraight(float t, bool arms = false)
    {
        if (!brain || !brain.Alive) return;
        // When IdleBody succeeds, the straightening below is skipped.
        if (IdleBody(t, 1f, true, arms)) return;
        // Each consecutive Torso pair rotates its upper-listed bone so the segment turns 85% of
        // the way toward vertical. Example: a segment 40° off vertical ends about 6° off.
        for (int i = 0; i < Torso.Length - 1; i++)
        {
            Transform a = Bone(Torso[i]);
            Transform b = Bone(Torso[i + 1]);
            if (!a || !b) continue;
            Vector3 d = b.position - a.position;
            if (d.sqrMagnitude < 1e-6f) continue;
            a.rotation = Quaternion.FromToRotation(d, Vector3.Slerp(d.normalized, Vector3.up, 0.85f)) * a.rotation;
        }
        // The head is leveled after the torso, because torso rotations have moved it.
        KeepHeadLevel();
    }

    /// Sac à dos figé une seule fois depuis le prefab modulaire, exprimé dans l'espace de spine_03.
    private static Mesh PackMesh()
    {
        // packTried is set before loading, so a failed or null result is cached and never retried.
        if (packTried) return packMesh;
        packTried = true;
        try
        {
            GameObject p = Resources.Load<GameObject>("DordaLin/Soldier2/SK_Modular_Military");
            if (!p) return null;
            // A temporary copy is placed far below the origin and destroyed once the backpack has
            // been baked.
            GameObject tmp = Object.Instantiate(p, new Vector3(0f, -700f, 0f), Quaternion.identity);
            foreach (Animator an in tmp.GetComponentsInChildren<Animator>(true)) Object.Destroy(an);
            packMesh = RelMesh(tmp, "SK_Military_Backpack1_vest", "spine_03", "WE pack");
            // Falls back to the plain backpack piece when the vest variant yields no mesh.
            if (!packMesh) packMesh = RelMesh(tmp, "SK_Military_Backpack1", "spine_03", "WE pack");
            Object.Destroy(tmp);
        }
        catch (System.Exception e)
        {
            // Any exception is logged and leaves the cached mesh null.
            Debug.LogWarning("[WESkin] sac à dos : " + e.Message);
            packMesh = null;
        }
        return packMesh;
    }

    /// Cuit la pièce la plus détaillée et la ramène dans l'espace de l'os, à la taille de 1.81 m.
    private static Mesh RelMesh(GameObject go, string piece, string bone, string name)
    {
        var map = new Dictionary<string, Transform>();
        foreach (Transform x in go.GetComponentsInChildren<Transform>(true))
        {
            string nm = x.name;
            int c = nm.LastIndexOf(':');
            if (c >= 0) nm = nm.Substring(c + 1);
            if (!map.ContainsKey(nm)) map[nm] = x;
        }
        ModularBones(map, go);
        Transform top;
        // The whole object is scaled so the head top stands 1.81 above the root. Example: a top at
        // 1.70 gives a scale factor of about 1.065. Heights of 0.05 or less are ignored to avoid
        // dividing by a tiny value.
        if (map.TryGetValue("HeadTop_End", out top) && top.position.y - go.transform.position.y > 0.05f)
            go.transform.localScale *= 1.81f / (top.position.y - go.transform.position.y);
        Transform b;
        // Without the target bone there is no space to express the mesh in, so nothing is baked.
        if (!map.TryGetValue(bone, out b)) return null;
        SkinnedMeshRenderer src = null;
        foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // A renderer matches by its exact name or by its module name, and among the matches
            // the one with the most vertices is kept.
            if (r.name != piece && ModuleOf(r.name) != piece) continue;
            if (!src || (r.sharedMesh && src.sharedMesh && r.sharedMesh.vertexCount > src.sharedMesh.vertexCount))
                src = r;
        }
        if (!src || !src.sharedMesh) return null;
        Mesh m = new Mesh();
        // Baked vertices are in the renderer's local space; l takes them to world space, then
        // subtracting the bone position and applying the inverse bone rotation expresses them
        // relative to the bone without its scale.
        src.BakeMesh(m, false);
        Matrix4x4 l = src.transform.localToWorldMatrix;
        Quaternion inv = Quaternion.Inverse(b.rotation);
        Vector3[] v = m.vertices;
        Vector3[] nr = m.normals;
        for (int i = 0; i < v.Length; i++)
        {
            v[i] = inv * (l.MultiplyPoint3x4(v[i]) - b.position);
            // Normals go through the direction part of the matrix and are renormalized before the
            // rotation.
            if (nr != null && i < nr.Length) nr[i] = inv * l.MultiplyVector(nr[i]).normalized;
        }
        m.vertices = v;
        // Normals are written back only when their count matches the vertices.
        if (nr != null && nr.Length == v.Length) m.normals = nr;
        m.RecalculateBounds();
        m.name = name;
        return m;
    }

    /// Pièce rigide attachée à l'os, échelle de l'os annulée.
    private static void Rigid(Transform bone, string name, Mesh mesh, Material[] mats, bool on, int layer)
    {
        if (!bone) return;
        // The child is found by name, so repeated calls reuse one object instead of adding more.
        Transform t = bone.Find(name);
        if (!on || !mesh)
        {
            // Turning off hides the existing child without destroying it.
            if (t) t.gameObject.SetActive(false);
            return;
        }
        if (!t)
        {
            // Mesh and materials are set only on creation; later calls leave them as they are.
            t = new GameObject(name).transform;
            t.SetParent(bone, false);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }
        // The local scale is the inverse of the bone's world scale, so the bone-space mesh appears
        // at world size. Example: a bone scale of 2 gives 0.5, and the 0.0001 floor avoids
        // division by zero.
        Vector3 s = bone.lossyScale;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = new Vector3(1f / Mathf.Max(0.0001f, s.x), 1f / Mathf.Max(0.0001f, s.y),
            1f / Mathf.Max(0.0001f, s.z));
        t.gameObject.layer = layer;
        t.gameObject.SetActive(true);
    }

    /// <summary>
    /// Builds one material per submesh from the clamped team, using Own first and the vest tint as
    /// fallback, then attaches the pack on the spine bone's layer.
    /// </summary>
    public static void AttachPack(Transform spine3, bool on, int team)
    {
        if (!aaa || !spine3) return;
        Mesh m = on ? PackMesh() : null;
        Material[] mats = null;
        if (m)
        {
            mats = new Material[Mathf.Max(1, m.subMeshCount)];
            int tm = Mathf.Clamp(team, 0, 1);
            Fill(mats, Own("backpack", tm, 0, 0.2f) ?? Tint("backpack", VestTint[tm][0]));
        }
        Rigid(spine3, "WE pack", m, mats, on && m, spine3.gameObject.layer);
        Transform t = spine3.Find("WE pack");
        // Materials are assigned again here because Rigid sets them only when it creates the
        // child.
        if (t && mats != null) t.GetComponent<MeshRenderer>().sharedMaterials = mats;
    }

    /// Aperçu des jumelles de vision nocturne du casque, sous le parent donné.
    public static bool NvgPreview(Transform parent)
    {
        if (!aaa || !prefab) return false;
        SkinnedMeshRenderer src = null;
        // Picks the night-vision module with the most vertices from the prefab; every call adds a
        // new object showing that shared mesh unskinned.
        foreach (SkinnedMeshRenderer r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (ModuleOf(r.name) == "HelmetNVGPresetC"
                && (!src || r.sharedMesh.vertexCount > src.sharedMesh.vertexCount))
                src = r;
        if (!src || !src.sharedMesh) return false;
        GameObject go = new GameObject("WE nvg preview");
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
        Material[] mats = new Material[Mathf.Max(1, src.sharedMesh.subMeshCount)];
        // Every submesh slot gets the same material from MatFor.
        Fill(mats, MatFor(MatOf(src.name), false, "mm14", 0, false, "patch_ua_base", ""));
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return true;
    }

    private static bool HeadPart(string mod)
    {
        // Head and RU_Head must match exactly; the other head pieces match by prefix.
        return mod == "Head" || mod == "RU_Head"
            || mod.StartsWith("Balaclava") || mod.StartsWith("RU_Balaclava")
            || mod.StartsWith("Helmet") || mod.StartsWith("RU_Helmet")
            || mod.StartsWith("Glasses") || mod.StartsWith("RU_Glasses")
            || mod.StartsWith("HeadPhones") || mod.StartsWith("RU_Headphones")
            || mod.StartsWith("Hat");
    }

    /// Mode 2 : les pièces de tête ne rendent plus que leur ombre.
    private void AAAHeadShadow(int m)
    {
        // Mode 2 makes head pieces cast shadows only, without being drawn; any other mode restores
        // normal shadow casting.
        if (!aaa || smrs == null) return;
        foreach (SkinnedMeshRenderer r in smrs)
            if (r && HeadPart(ModuleOf(r.name)))
                r.shadowCastingMode = m == 2 ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
    }

    /// Vrai quand le soldat modulaire est chargé.
    public static bool Modular { get { return modular; } }

    /// Prévisualisations hors scène : avatar du prefab modulaire.
    public static UnityEngine.Avatar ModularAvatar
    {
        get
        {
            if (!prefab) return null;
            var an = prefab.GetComponent<Animator>();
            return an ? an.avatar : null;
        }
    }

    private static bool LoadModular()
    {
        // A successful LoadAAA takes precedence, and the modular prefab is then not loaded here.
        if (LoadAAA()) return true;
        // The "we.skin2" preference defaults to 1; any other value turns the modular soldier off.
        if (PlayerPrefs.GetInt("we.skin2", 1) != 1) return false;
        GameObject p = Resources.Load<GameObject>("DordaLin/Soldier2/SK_Modular_Military");
        if (!p) { Debug.Log("[WESkin] soldat modulaire absent : ancien soldat"); return false; }
        prefab = p;
        baseMat = Resources.Load<Material>("DordaLin/Soldier/SoldierMat");
        modular = true;
        Debug.Log("[WESkin] soldat modulaire chargé");
        return true;
    }

    /// Masque les bras de vue à la première personne livrés avec le prefab.
    private static void HideFps(Transform root)
    {
        // First-person hand objects are disabled by exact name or name prefix, including inactive
        // ones.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == "FPS_HANDS" || t.name.StartsWith("SK_Miliary_FPS")
                || t.name.StartsWith("SK_Miliary_Military_FPS"))
                t.gameObject.SetActive(false);
    }

    /// Table d'alias modulaire -> noms Synty. Gauche = _l, droite = _r.
    private static void ModularBones(
        Dictionary<string, Transform> bones, GameObject root)
    {
        // An alias is added only when its name is absent and the source name exists, so existing
        // entries are never overwritten.
        System.Action<string, string> add = delegate(string mx, string ep) {
            Transform t;
            if (!bones.ContainsKey(mx) && bones.TryGetValue(ep, out t)) bones[mx] = t;
        };
        add("Hips", "pelvis");
        add("Spine", "spine_01");
        add("Spine1", "spine_02");
        add("Spine2", "spine_03");
        add("Neck", "neck_01");
        add("Head", "head");
        foreach (string fr in new[] { "Left", "Right" })
        {
            string s = fr == "Left" ? "_l" : "_r";
            add(fr + "Shoulder", "clavicle" + s);
            add(fr + "Arm", "upperarm" + s);
            add(fr + "ForeArm", "lowerarm" + s);
            add(fr + "Hand", "hand" + s);
            add(fr + "UpLeg", "thigh" + s);
            add(fr + "Leg", "calf" + s);
            add(fr + "Foot", "foot" + s);
            add(fr + "ToeBase", "ball" + s);
            foreach (string fg in new[] { "Index", "Middle", "Ring", "Pinky", "Thumb" })
                for (int k = 1; k <= 3; k++)
                    add(fr + "Hand" + fg + (k), fg.ToLowerInvariant() + "_0" + k + s);
        }
        // Sommet du crâne : point le plus haut du maillage de tête, sinon 20 cm au-dessus de l'os.
        Transform head0;
        // Creates a head-top marker when none exists, defaulting to 20 cm above the head bone.
        if (!bones.ContainsKey("HeadTop_End") && bones.TryGetValue("Head", out head0))
        {
            float top = head0.position.y + 0.20f;
            foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string n = r.name;
                if (!n.StartsWith("SK_Military_Head") && !n.StartsWith("Head__M_Head")
                    && !n.StartsWith("RU_Head__MI_Head")) continue;
                if (!r.sharedMesh || !r.sharedMesh.isReadable) continue;
                Matrix4x4 l = r.transform.localToWorldMatrix;
                float tp = float.MinValue;
                foreach (Vector3 v in r.sharedMesh.vertices)
                    tp = Mathf.Max(tp, l.MultiplyPoint3x4(v).y);
                // The first readable head mesh whose highest world vertex is above the head bone
                // sets the top.
                if (tp > head0.position.y) { top = tp; break; }
            }
            Transform he = new GameObject("HeadTop_End").transform;
            // The marker is parented to the head so it follows it, and later name scans find it,
            // so it is created once per hierarchy.
            he.SetParent(head0, true);
            he.position = new Vector3(head0.position.x, top, head0.position.z);
            bones["HeadTop_End"] = he;
        }
    }

    private static SkinnedMeshRenderer FindModule(SkinnedMeshRenderer[] all, string name)
    {
        if (all == null) return null;
        foreach (SkinnedMeshRenderer r in all)
            if (r && r.name == name) return r;
        return null;
    }

    /// Styles par team, bornés à la lecture.
    public static int ShirtStyle(int t) { return Mathf.Clamp(PlayerPrefs.GetInt("we.style.shirt." + t), 0, 2); }
    // Team 0 : trois treillis, les autres teams deux.
    public static int PantsCount(int t) { return t == 0 ? 3 : 2; }
    public static int PantsStyle(int t) { return Mathf.Clamp(PlayerPrefs.GetInt("we.style.pants." + t), 0, PantsCount(t) - 1); }
    public static int VestStyle(int t) { return Mathf.Clamp(PlayerPrefs.GetInt("we.style.vest." + t), 0, 7); }

    /// Enregistre les styles de la team, ramenés dans leurs bornes par modulo.
    public static void SetStyles(int t, int shirt, int pantsS, int vestS)
    {
        // The double modulo maps negatives into range, so -1 becomes 2; for team 1 pants, 5
        // becomes 1.
        PlayerPrefs.SetInt("we.style.shirt." + t, (shirt % 3 + 3) % 3);
        int nP = PantsCount(t);
        PlayerPrefs.SetInt("we.style.pants." + t, (pantsS % nP + nP) % nP);
        PlayerPrefs.SetInt("we.style.vest." + t, (vestS % 8 + 8) % 8);
        PlayerPrefs.Save();
    }

    /// Paquets : uniforme bits 0-1 et chemise bits 2-3, le même couple avec le treillis
    /// décalé de 4 ; gilet = v | style de gilet << 4.
    public static int PackJacket(int uni, int t) { return (uni & 3) | (ShirtStyle(t) << 2) | ((((uni & 3) | (PantsStyle(t) << 2)) << 4)); }
    /// <summary>
    /// Example: v 5 with vest style 3 gives 5 | 48 = 53.
    /// </summary>
    public static int PackVest(int v, int t) { return (v & 15) | (VestStyle(t) << 4); }

    private static void ApplyModular(SkinnedMeshRenderer[] all, int team,
        int top, int pants, int vest, int helm, int seed, bool withPack,
        out SkinnedMeshRenderer head, out SkinnedMeshRenderer body, out SkinnedMeshRenderer helmet,
        int shirtStyle = 0, int pantsStyle = 0, int vestStyle = 0)
    {
        // Personnage unique : habillage dédié.
        if (aaa) { ApplyAAA(all, team, top, pants, vest, helm, seed, withPack,
            out head, out body, out helmet, shirtStyle, pantsStyle, vestStyle); return; }
        // Indices are clamped to the team's squad count, which must be at least 1.
        team = Mathf.Clamp(team, 0, 1);
        int n = WEFactions.Squads[team].Length;
        top = Mathf.Clamp(top, 0, n - 1);
        pants = Mathf.Clamp(pants, 0, n - 1);
        vest = Mathf.Clamp(vest, 0, n - 1);
        helm = Mathf.Clamp(helm, 0, n - 1);
        // The seed is multiplied with wrapping; bit 7 of the product chooses the head and bits
        // 11-12 choose a tone from 0 to 3.
        int s = seed * unchecked((int)2654435761u);
        string headMod = (((seed * unchecked((int)2654435761u)) >> 7) & 1) == 0
            ? "SK_Military_Head1" : "SK_Military_Head2";
        int tone = (s >> 11) & 3;
        // La team 1 n'a pas le troisième treillis.
        if (team == 1 && pantsStyle == 2) pantsStyle = 0;
        // Pants styles 0/1/2 map to Pants3/Pants1/Pants2, and shirt styles 0/1/2 to
        // Shirt2/Shirt1/Shirt3.
        string pantsMod = pantsStyle == 2 ? "SK_Military_Pants2"
            : (pantsStyle == 1 ? "SK_Military_Pants1" : "SK_Military_Pants3");
        string shirtMod = shirtStyle == 2 ? "SK_Military_Shirt3"
            : (shirtStyle == 1 ? "SK_Military_Shirt1" : "SK_Military_Shirt2");
        // Repli si le module choisi manque dans le prefab.
        if (FindModule(all, shirtMod) == null) shirtMod = "SK_Military_Shirt2";
        if (FindModule(all, pantsMod) == null) pantsMod = "SK_Military_Pants3";
        // Boots1 is worn only by team 0 with top 1.
        string boots = team == 0 && top == 1 ? "SK_Military_Boots1" : "SK_Military_Boots3";
        string vestMod = VestModel[team][Mathf.Clamp(vest, 0, VestModel[team].Length - 1)];
        // Style de gilet : variante Vest1_n si elle est présente.
        if (vestStyle > 0 && FindModule(all, "SK_Military_Vest1_" + vestStyle) != null)
            vestMod = "SK_Military_Vest1_" + vestStyle;
        // With Shirt2 the plain gloves are used; other shirts use the arms-with-gloves module when
        // present.
        string glovesMod = shirtMod == "SK_Military_Shirt2"
            ? "SK_Military_Male_Gloves1"
            : (FindModule(all, "SK_Military_Male_Arms1_Gloves1") != null ? "SK_Military_Male_Arms1_Gloves1" : "SK_Military_Male_Gloves1");
        // Dans ce prefab, Arms1_Gloves1 nomme des bras avec gants.
        var chosen = new HashSet<string>();
        chosen.Add(headMod); chosen.Add(shirtMod); chosen.Add(pantsMod); chosen.Add(boots);
        chosen.Add(vestMod); chosen.Add("SK_Military_Vest1_Belt");
        chosen.Add(glovesMod);
        chosen.Add("SK_Military_Helmet1"); chosen.Add("SK_Military_Helmet1_Fastering");
        // The helmet and its fastening are always chosen; the backpack piece only when withPack is
        // set.
        if (withPack) chosen.Add("SK_Military_Backpack1_vest");
        head = null; body = null; helmet = null;
        foreach (SkinnedMeshRenderer r in all)
        {
            if (!r) continue;
            // Each renderer is enabled exactly when its name is in the set, and enabled is written
            // only when it changes.
            bool on = chosen.Contains(r.name);
            if (r.enabled != on) r.enabled = on;
            if (!on) continue;
            int subs = r.sharedMesh ? Mathf.Max(1, r.sharedMesh.subMeshCount) : 1;
            Material[] mats = new Material[subs];
            string nm = r.name;
            if (nm.StartsWith("SK_Military_Head"))
            {
                // The out renderers stay null when no matching piece is enabled.
                head = r;
                // Yeux : le plus petit sous-maillage.
                int eye = -1;
                if (subs > 1)
                {
                    float best = float.MaxValue;
                    for (int i = 0; i < subs; i++)
                    {
                        float sz = 0f;
                        try { sz = r.sharedMesh.GetSubMesh(i).bounds.size.sqrMagnitude; }
                        catch { }
                        // Only with several submeshes: the one with the smallest bounds gets the
                        // eye material, and a failed query counts as size 0.
                        if (sz < best) { best = sz; eye = i; }
                    }
                }
                // Names ending in "2" use the head2 texture; the rest use head1 with the seeded
                // tone.
                for (int i = 0; i < subs; i++) mats[i] = i == eye
                    ? Plain("eyes", 0.6f) : Skin(nm.EndsWith("2") ? "head2" : "head1", tone);
            }
            else if (nm.StartsWith("SK_Military_Shirt"))
            {
                body = r;
                Fill(mats, Camo(nm.EndsWith("1") ? "shirt1"
                    : (nm.EndsWith("3") ? "shirt3" : "shirt2"), team, top));
            }
            else if (nm.StartsWith("SK_Military_Pants"))
            {
                Fill(mats, nm.EndsWith("2") ? Plain("pants2", 0.12f)
                    : Camo(nm.EndsWith("1") ? "pants1" : "pants3", team, pants));
            }
            else if (nm.StartsWith("SK_Military_Boots"))
            {
                Fill(mats, Plain(nm.EndsWith("1") ? "boots1" : "boots3", 0.2f));
            }
            else if (nm == "SK_Military_Male_Gloves1")
            {
                Fill(mats, Plain("gloves", 0.2f));
            }
            else if (nm == "SK_Military_Male_Arms1_Gloves1")
            {
                int hand = 0; int best = -1;
                for (int i = 0; i < subs; i++)
                {
                    // The submesh with the most indices gets the gloves material, the first one on
                    // ties; the others get the hands material.
                    int q = 0; try { q = r.sharedMesh.GetSubMesh(i).indexCount; } catch { }
                    if (q > best) { best = q; hand = i; }
                }
                for (int i = 0; i < subs; i++)
                    mats[i] = i == hand ? Plain("gloves", 0.2f) : Plain("hands", 0.25f);
            }
            else if (nm.StartsWith("SK_Military_Helmet1"))
            {
                // Only the exact helmet is returned; its fastening shares the same material.
                if (nm == "SK_Military_Helmet1") helmet = r;
                Fill(mats, Own("caps", team, helm, 0.25f)
                    ?? Plain(team == 0 ? (helm == 1 ? "caps4" : "caps3") : "caps4", 0.25f));
            }
            else if (nm.StartsWith("SK_Military_Backpack"))
            {
                // The backpack follows the vest index for both its own texture and its tint
                // fallback.
                Fill(mats, Own("backpack", team, vest, 0.2f)
                    ?? Tint("backpack", VestTint[team][vest]));
            }
            else if (nm.StartsWith("SK_Military_Vest1"))
            {
                // Sous-maillages : 0 = gilet, les autres = poches, teintées du ton du gilet.
                Material mVest = Own("vest", team, vest, 0.2f)
                    ?? Tint("vest", VestTint[team][vest]);
                // Submesh 0 is the vest and every other submesh is pouches, tinted at 95% of the
                // vest color.
                Material mPouch = Own("pouches", team, vest, 0.2f)
                    ?? Tint("pouches", VestTint[team][vest] * 0.95f);
                for (int i = 0; i < subs; i++) mats[i] = i == 0 ? mVest : mPouch;
            }
            else Fill(mats, Plain("shirt2", 0.2f));
            // A fresh material array is assigned on every call.
            r.sharedMaterials = mats;
        }
    }

    private static void Fill(Material[] mats, Material m)
    {
        // Puts the same material in every slot.
        for (int i = 0; i < mats.Length; i++) mats[i] = m;
    }

    /// Texture du soldat modulaire, lue depuis un TextAsset et mise en cache.
    private static Texture2D ModTex(string n, bool readable)
    {
        Texture2D t;
        // Readable and non-readable loads are cached under separate keys, so one name can yield
        // two textures.
        string key = n + (readable ? "#r" : "");
        if (modTex.TryGetValue(key, out t)) return t;
        TextAsset ta = Resources.Load<TextAsset>(Dir2 + n);
        t = null;
        if (ta)
        {
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
            // When not readable, LoadImage drops the CPU copy; a failed decode destroys the
            // texture and leaves null.
            if (!t.LoadImage(ta.bytes, !readable)) { Object.Destroy(t); t = null; }
            else { t.name = "WE2 " + n; t.wrapMode = TextureWrapMode.Clamp; t.anisoLevel = 2; }
            // The source TextAsset is unloaded once decoded.
            Resources.UnloadAsset(ta);
        }
        else Debug.LogWarning("[WESkin] texture du soldat modulaire absente : " + n);
        // Null results are cached too, so a missing texture is warned about once and not reloaded.
        modTex[key] = t;
        return t;
    }

    /// Tons 1/2/3 (Tones) appliqués à la couleur du matériau. Ton 0 : matériau inchangé.
    private static Material Skin(string tex, int tone)
    {
        Material basem = Plain(tex, 0.25f);
        // Tone 0 or below returns the plain material itself.
        if (tone <= 0) return basem;
        Material m;
        string key = "s_" + tex + tone;
        // Each texture and tone pair is cloned once and cached, for example "s_head12" for head1
        // tone 2; a destroyed cached material is rebuilt.
        if (modMats.TryGetValue(key, out m) && m) return m;
        m = new Material(basem) { name = basem.name + " tone" + tone };
        // The clone's color is replaced by the clamped Tones entry.
        m.color = Tones[Mathf.Clamp(tone, 0, Tones.Length - 1)];
        modMats[key] = m;
        return m;
    }
}
