/*
 * Cuts a limb off a character: the severed part of each skinned mesh and any loose equipment
 * become a separate physics object with a wound cap and jutting bone, while the body keeps a
 * trimmed mesh and a stump cap parented to the bone above the cut. Apply reads the skeleton's
 * Severed flags and calls Split once per bone per skin. Split does the mesh surgery, builds wound
 * meshes with Radii and WoundMesh, then registers a Gib and two Bleed entries. The lazily created
 * Runner ages gibs and emits blood from those entries each frame. Blast must be called before
 * Apply picks the part up, and Forget releases the meshes left on a body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Amputation des membres d'un corps.
/// Le membre tranché devient un morceau physique avec sa plaie et ses os ; le corps garde un moignon,
/// enfant de l'os parent, et les deux saignent un moment.
/// </summary>
public static class WEDismember
{
    /// <summary>
    /// Live gibs, oldest first. Split evicts index 0 once MaxGibs is reached, and Runner.Update
    /// removes entries that expire, fall or are destroyed.
    /// </summary>
    public static readonly List<Gib> Gibs = new List<Gib>();
    /// <summary>
    /// Blood emitters for stumps and gib wounds. Runner.Update fires each one on its own schedule
    /// and drops it once DripUntil has passed.
    /// </summary>
    static readonly List<Bleed> bleeds = new List<Bleed>();
    /// <summary>
    /// Per skin, the bones already split. A bone that stays flagged Severed on later Apply calls is
    /// not cut a second time. Forget clears the entry.
    /// </summary>
    static readonly Dictionary<WESkin, HashSet<DordaLin.WEBone>> done = new Dictionary<WESkin, HashSet<DordaLin.WEBone>>();
    /// <summary>
    /// Per skin, the assets created here that stay on the body: trimmed body meshes and stump
    /// meshes. Forget destroys them. Gib objects are not listed here, so their cleanup is left to
    /// Remove.
    /// </summary>
    static readonly Dictionary<WESkin, List<UnityEngine.Object>> made = new Dictionary<WESkin, List<UnityEngine.Object>>();
    /// <summary>
    /// Built on the first successful split by Mats. A null fleshMat is the "not built yet" test.
    /// </summary>
    static Material fleshMat, boneMat;
    static PhysicMaterial gibPhys;
    /// <summary>
    /// Single host whose Update drives every gib and bleed. It is created on the first gib.
    /// </summary>
    static Runner runner;
    /// <summary>
    /// Number of splits that produced something visible. It also feeds the wound random seed, so
    /// two cuts of the same bone get different shapes.
    /// </summary>
    public static int Count;
    const int MaxGibs = 40;
    /// <summary>
    /// Seconds a gib is kept before Runner removes it.
    /// </summary>
    const float GibLife = 150f;
    /// <summary>
    /// Angular sectors of a cut section. Radii returns Seg radii and WoundMesh builds rings of Seg
    /// vertices, so both must agree.
    /// </summary>
    const int Seg = 16;

    public sealed class Gib
    {
        public GameObject Go;
        public Rigidbody Rb;
        public Collider Col;
        public float Born;
        public string Name;
        public Transform Stump;
    }

    /// <summary>
    /// Timing for one emitter: spurts until Until, drips until DripUntil, and fires next at Next
    /// (all in Time.time seconds).
    /// </summary>
    sealed class Bleed
    {
        public Transform At;
        public float Until, Next;
        public float DripUntil;
        public bool Stump;
    }

    sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Per-frame upkeep: gib lifetime, speed cap and freezing, then blood emission.
        /// </summary>
        void Update()
        {
            float now = Time.time;
            // Both loops run backwards because entries are deleted during iteration.
            for (int i = Gibs.Count - 1; i >= 0; i--)
            {
                var g = Gibs[i];
                // A gib goes when its object has been destroyed elsewhere, when it is older than
                // GibLife, or when it has fallen below y = -300.
                if (g.Go == null || now - g.Born > GibLife || g.Go.transform.position.y < -300f)
                {
                    // Only removals within the first 30 s are logged, since those are unexpected.
                    if (now - g.Born < 30f) Debug.Log($"[WE] morceau {g.Name} retiré tôt ({(g.Go==null?"détruit":"tombé sous la carte")}, {now-g.Born:F1} s)");
                    Remove(i);
                    continue;
                }
                // vitesse bornée
                if (g.Rb != null && !g.Rb.isKinematic && g.Rb.velocity.sqrMagnitude > 12f * 12f)
                    g.Rb.velocity = g.Rb.velocity.normalized * 12f;
                // au repos (ou après 10 s), le morceau perd sa physique
                if (g.Rb != null && ((now - g.Born > 1.5f && g.Rb.IsSleeping()) || now - g.Born > 10f))
                {
                    // Once the gib is asleep after 1.5 s, or after 10 s regardless, its Rigidbody
                    // and collider are destroyed and it stays where it lies as a prop. Clearing Rb
                    // also stops the speed cap and this check on later frames.
                    UnityEngine.Object.Destroy(g.Rb); g.Rb = null;
                    if (g.Col != null) { UnityEngine.Object.Destroy(g.Col); g.Col = null; }
                }
            }
            for (int i = bleeds.Count - 1; i >= 0; i--)
            {
                var b = bleeds[i];
                // The entry is dropped when its transform is gone (gib removed, stump destroyed)
                // or when dripping time has ended.
                if (b.At == null || now > b.DripUntil) { bleeds.RemoveAt(i); continue; }
                if (now < b.Next) continue;
                // Backward along the emitter's Z. The stump's Z points into the body, so this aims
                // out of the stump. The gib wound's Z points into the limb, so this aims out of
                // its cut face.
                Vector3 dir = -b.At.forward;
                // Spurt phase. The stump fires strength 3 every 0.28–0.4 s and the gib wound fires
                // strength 2 every 0.2 s. After Until, both switch to single drips every 0.25–0.6
                // s. Blood errors are swallowed, so they cannot break the update loop.
                if (now < b.Until)
                { try { WEPixelBlood.Impact(b.At.position + dir * 0.02f, dir, dir, b.Stump ? 3 : 2); } catch {}
                  b.Next = now + (b.Stump ? UnityEngine.Random.Range(0.28f, 0.4f) : 0.2f); }
                else
                { try { WEPixelBlood.Drip(b.At.position + dir * 0.02f); } catch {}
                  b.Next = now + UnityEngine.Random.Range(0.25f, 0.6f); }
            }
        }
    }

    /// <summary>Membre emporté par une explosion : le panache pousse le morceau au lieu de juste le poser.</summary>
    public static void Blast(DordaLin.WEBone p, Vector3 centre, float power)
    {
        // Stores the blast on the bone, and Split reads it when the part is cut, so this must
        // happen before Apply reaches the bone. The power floor of 0.3 keeps any recorded blast
        // above zero, which is the test Split uses to tell a blast from a plain cut.
        if (p == null) return;
        p.BlastFrom = centre;
        p.BlastPower = Mathf.Max(0.3f, power);
    }

    /// <summary>
    /// Maps a skeleton part to the skin's bone name by checking the head, then the left and right
    /// limb arrays. For example, sk.Forearms[1] gives "RightForeArm". Parts not in these arrays
    /// give null, and Split then does nothing.
    /// </summary>
    static string SkinBone(DordaLin.WESkeleton sk, DordaLin.WEBone p)
    {
        if (sk == null || p == null) return null;
        if (p == sk.Head) return "Head";
        for (int side = 0; side < 2; side++)
        {
            string s = side == 0 ? "Left" : "Right";
            if (p == sk.UpperArms[side]) return s + "Arm";
            if (p == sk.Forearms[side]) return s + "ForeArm";
            if (p == sk.Hands[side]) return s + "Hand";
            if (p == sk.Thighs[side]) return s + "UpLeg";
            if (p == sk.Shins[side]) return s + "Leg";
            if (p == sk.Feet[side]) return s + "Foot";
        }
        return null;
    }

    /// <summary>
    /// Can be called every frame. Only parts flagged Severed and not yet in done are split. The
    /// per-skin set is fetched or created only when a severed part is seen, so untouched skins get
    /// no entry.
    /// </summary>
    public static void Apply(WESkin skin, DordaLin.WESkeleton sk)
    {
        if (skin == null || sk == null) return;
        HashSet<DordaLin.WEBone> cut = null;
        foreach (var p in sk.Parts)
        {
            if (p == null || !p.Severed) continue;
            if (cut == null && !done.TryGetValue(skin, out cut)) { cut = new HashSet<DordaLin.WEBone>(); done[skin] = cut; }
            if (cut.Contains(p)) continue;
            // The bone is recorded before Split runs. A split that throws is logged and is not
            // retried on the next call.
            cut.Add(p);
            try { Split(skin, sk, p); } catch (Exception e) { Debug.LogWarning("[WE] membre arraché : " + e); }
        }
    }

    /// <summary>
    /// Drops the record of cut bones and destroys the body-side meshes created for this skin. Gibs
    /// already flying are not affected.
    /// </summary>
    public static void Forget(WESkin skin)
    {
        done.Remove(skin);
        List<UnityEngine.Object> list;
        if (made.TryGetValue(skin, out list))
        {
            foreach (var o in list) if (o != null) UnityEngine.Object.Destroy(o);
            made.Remove(skin);
        }
    }

    static void Keep(WESkin skin, UnityEngine.Object o)
    {
        List<UnityEngine.Object> list;
        if (!made.TryGetValue(skin, out list)) { list = new List<UnityEngine.Object>(); made[skin] = list; }
        list.Add(o);
    }

    /// <summary>
    /// Si la pose cuite place des sommets du membre à plus de 2,5 m de la coupe, refait le skinning
    /// à la main depuis les bindposes ; les os trop éloignés suivent l'os d'ancrage.
    /// </summary>
    static bool SaneSkin(SkinnedMeshRenderer r, Mesh mesh, Transform[] bones, Transform root,
                                Vector3 P, List<int>[] lose, ref Vector3[] bv, ref Vector3[] bn, ref Vector4[] bt)
    {
        // BakeMesh is called with scale applied, so position and rotation alone map baked vertices
        // to world space.
        var L2W = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
        bool aberrant = false;
        // The pose counts as aberrant if any vertex that leaves with the limb lies more than 2.5 m
        // from the cut point P.
        foreach (var set in lose) foreach (int i in set)
        { var w = L2W.MultiplyPoint3x4(bv[i]) - P; if (w.sqrMagnitude > 2.5f*2.5f) { aberrant = true; break; } }
        // A sane pose keeps the baked arrays untouched, and the caller keeps its local-to-gib
        // matrix.
        if (!aberrant) return false;
        var binds = mesh.bindposes;
        // Rebuilding needs one bindpose per renderer bone. Otherwise the baked data is left as it
        // is.
        if (binds == null || binds.Length != bones.Length) return false;
        Vector3[] src = mesh.vertices, srcN = mesh.normals;
        Vector4[] srcT = mesh.tangents;
        BoneWeight[] ws = mesh.boneWeights;
        // The anchor is the limb root's slot in the bone list. If the root is missing, or lies
        // more than 1 m from P, the root's parent is used instead. Without an anchor there is
        // nothing to pin bad bones to, so the method gives up.
        int anchor = -1;
        for (int i = 0; i < bones.Length; i++) if (bones[i] == root) anchor = i;
        if (anchor < 0 || (root.position - P).sqrMagnitude > 1f*1f)
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && root.parent != null && bones[i] == root.parent) anchor = i;
        if (anchor < 0) return false;
        var mat = new Matrix4x4[bones.Length];
        // Skinning matrix of the anchor. Bones judged unreliable, and vertices with no usable
        // result, use it in their place.
        var fixM = bones[anchor].localToWorldMatrix * binds[anchor];
        int frozen = 0;
        for (int i = 0; i < bones.Length; i++)
        {
            // A bone is trusted only if it exists, sits within 1.5 m of the cut, and has a non-NaN
            // position. Any other bone takes fixM, and the frozen count records how many did.
            bool sane = bones[i] != null && (bones[i].position - P).sqrMagnitude < (1.5f * 1.5f) && !float.IsNaN(bones[i].position.x);
            mat[i] = sane ? bones[i].localToWorldMatrix * binds[i] : fixM;
            if (!sane) frozen++;
        }
        var nv = new Vector3[src.Length]; var nn = new Vector3[src.Length];
        Vector4[] nt = srcT != null && srcT.Length == src.Length ? new Vector4[src.Length] : null;
        // Linear blend skinning in world space. Each vertex sums its up-to-four weighted bone
        // transforms of position, normal and tangent.
        for (int v = 0; v < src.Length; v++)
        {
            var w = ws[v]; Vector3 p = Vector3.zero, n = Vector3.zero, tg = Vector3.zero;
            void Acc(int i, float wt) { if (wt <= 0f || i < 0 || i >= mat.Length) return;
                p += mat[i].MultiplyPoint3x4(src[v]) * wt;
                if (srcN != null && srcN.Length > v) n += mat[i].MultiplyVector(srcN[v]) * wt;
                if (nt != null) tg += mat[i].MultiplyVector((Vector3)srcT[v]) * wt; }
            Acc(w.boneIndex0, w.weight0); Acc(w.boneIndex1, w.weight1);
            Acc(w.boneIndex2, w.weight2); Acc(w.boneIndex3, w.weight3);
            float wsum = w.weight0 + w.weight1 + w.weight2 + w.weight3;
            // The position is divided by the weight sum, so partial weights still give a proper
            // average. A vertex with weights summing to about zero follows the anchor.
            if (wsum > 1e-4f) p /= wsum; else p = fixM.MultiplyPoint3x4(src[v]);
            // A second guard: any result still beyond 2.5 m from the cut snaps to the anchor
            // transform.
            if ((p - P).sqrMagnitude > 2.5f * 2.5f) p = fixM.MultiplyPoint3x4(src[v]);
            // Degenerate normals fall back to up and degenerate tangents to right. The tangent
            // keeps its original handedness in w.
            nv[v] = p; nn[v] = n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up;
            if (nt != null) { var td = tg.sqrMagnitude > 1e-8f ? tg.normalized : Vector3.right;
                nt[v] = new Vector4(td.x, td.y, td.z, srcT[v].w); }
        }
        // The caller's arrays are replaced and are now in world space. Split then switches its
        // transform to w2l only.
        bv = nv; bn = nn; bt = nt;
        Debug.Log($"[WE] membre arraché : {root.name} : pose figée aberrante sur {r.name}, refaite à la main ({frozen} os écartés)");
        return true;
    }

    /// <summary>Axe du membre en repère monde (du parent de l'os vers cet os).</summary>
    static Vector3 Axis(WESkin skin, string name, Transform root)
    {
        // The side prefix is split off so the tip bone is looked up on the same side. For
        // "LeftForeArm", rest is "ForeArm" and the lookup is "LeftHand".
        string s1 = name.StartsWith("Left") ? "Left" : name.StartsWith("Right") ? "Right" : "";
        string rest = name.Substring(s1.Length);
        // The first distal bone found that is not on top of the root gives the axis, from the root
        // toward that bone. Hands try finger bases and feet try toes. The head and any other name
        // try "HeadTop_End".
        foreach (var tip in rest == "Arm"
                     ? new[] { "ForeArm" }
                     : rest == "ForeArm" ? new[] { "Hand" }
                     : rest == "UpLeg" ? new[] { "Leg" }
                     : rest == "Leg" ? new[] { "Foot" }
                     : rest == "Hand" ? new[] { "HandMiddle1", "HandIndex1" }
                     : rest == "Foot" ? new[] { "ToeBase", "Toe_End" }
                     : new[] { "HeadTop_End" })
        {
            var t = skin.Bone(s1 + tip);
            if (t != null && (t.position - root.position).sqrMagnitude > 1e-4f)
                return (t.position - root.position).normalized;
        }
        // If no tip bone is found, the head uses its own up, other parts use the direction from
        // parent to root, and the last resort is straight down.
        if (rest == "Head") return root.up;
        if (root.parent != null && (root.position - root.parent.position).sqrMagnitude > 1e-4f)
            return (root.position - root.parent.position).normalized;
        return Vector3.down;
    }

    /// <summary>Rayon de repli quand le maillage ne couvre pas la coupe.</summary>
    static float DefRadius(string part)
    {
        // Unlisted names get 5 cm.
        switch (part) { case "Head": return 0.060f; case "Arm": return 0.060f; case "ForeArm": return 0.047f;
            case "Hand": return 0.035f; case "UpLeg": return 0.085f; case "Leg": return 0.060f;
            case "Foot": return 0.045f; default: return 0.05f; }
    }
    /// <summary>Masse du morceau (kg).</summary>
    static float Mass(string part)
    {
        // Unlisted names get 2 kg. Split also scales the launch speed by these values.
        switch (part) { case "Head": return 4.5f; case "Arm": return 3.6f; case "ForeArm": return 1.9f;
            case "Hand": return 0.5f; case "UpLeg": return 11f; case "Leg": return 4.2f;
            case "Foot": return 1.1f; default: return 2f; }
    }

    static void Split(WESkin skin, DordaLin.WESkeleton sk, DordaLin.WEBone part)
    {
        // Nothing happens unless the part maps to a named skin bone that has a parent, since the
        // parent hosts the stump.
        string boneName = SkinBone(sk, part);
        var root = boneName != null ? skin.Bone(boneName) : null;
        if (root == null || root.parent == null) return;
        // Side-free part name used by the per-part tables. For example, "RightUpLeg" becomes
        // "UpLeg".
        string gName = boneName.StartsWith("Left") ? boneName.Substring(4)
                     : boneName.StartsWith("Right") ? boneName.Substring(5) : boneName;
        var torso = root.parent;
        var P = root.position;
        var axis = Axis(skin, boneName, root);
        // A reference up perpendicular to the limb axis. When the axis is nearly vertical, world
        // forward is projected instead, so LookRotation gets a usable up.
        var up = Vector3.ProjectOnPlane(Vector3.up, axis);
        if (up.sqrMagnitude < 1e-3f) up = Vector3.ProjectOnPlane(Vector3.forward, axis);
        // frame's Z runs from the cut into the severed limb, and stumpRot's Z runs from the cut
        // back into the body. WoundMesh pushes bone toward -Z, so on both caps the bone sticks out
        // of the cut face.
        var frame = Quaternion.LookRotation(axis, up.normalized);       // axe du membre en Z
        var stumpRot = Quaternion.LookRotation(-axis, up.normalized);

        var obj = new GameObject("WE gib " + boneName);
        obj.layer = 2;                            // Ignore Raycast
        obj.transform.SetPositionAndRotation(P, frame);
        // World to gib-local space. Gib mesh vertices and the bounding box are expressed in this
        // space.
        var w2l = obj.transform.worldToLocalMatrix;

        var kept = new List<Vector3>();           // points du corps près de la coupe
        var exposed = new List<Vector3>();        // points du morceau
        // Bounding box of gib vertices in gib space. It starts inverted, so d.x < 0 later means no
        // vertex was added.
        Vector3 lo = new Vector3(1e9f, 1e9f, 1e9f), hi = -lo;
        // Count of visible pieces attached to the gib (mesh slices and equipment copies).
        int parts = 0;

        // --- 1. Géométrie des maillages skinnés --------------
        var skins = skin.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var r in skins)
        {
            var mesh = r.sharedMesh;
            if (mesh == null || !mesh.isReadable || r.bones == null || r.bones.Length == 0) continue;
            var bones = r.bones;
            var lose = new bool[bones.Length];
            bool touches = false;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && (bones[i] == root || bones[i].IsChildOf(root))) { lose[i] = true; touches = true; }
            if (!touches) continue;
            var ws = mesh.boneWeights;
            // Meshes without one BoneWeight per vertex cannot be partitioned and are skipped.
            if (ws.Length != mesh.vertexCount) continue;
            var side = new bool[ws.Length];
            // A vertex goes with the limb when its heaviest bone is a limb bone. On equal weights,
            // the earlier slot wins.
            for (int v = 0; v < ws.Length; v++)
            {
                var w = ws[v];
                int dom = w.boneIndex0; float domW = w.weight0;
                if (w.weight1 > domW) { dom = w.boneIndex1; domW = w.weight1; }
                if (w.weight2 > domW) { dom = w.boneIndex2; domW = w.weight2; }
                if (w.weight3 > domW) { dom = w.boneIndex3; }
                side[v] = dom >= 0 && dom < lose.Length && lose[dom];
            }
            int sub = mesh.subMeshCount;
            var keepT = new List<int>[sub]; var loseT = new List<int>[sub];
            int midCrossings = 0;
            for (int m = 0; m < sub; m++)
            {
                var tris = mesh.GetTriangles(m);
                keepT[m] = new List<int>(tris.Length); loseT[m] = new List<int>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    // A triangle leaves when at least two of its three corners do. For example, a
                    // triangle with one limb vertex stays on the body.
                    int cnt = (side[tris[t]] ? 1 : 0) + (side[tris[t + 1]] ? 1 : 0) + (side[tris[t + 2]] ? 1 : 0);
                    var dest = cnt >= 2 ? loseT[m] : keepT[m];
                    dest.Add(tris[t]); dest.Add(tris[t + 1]); dest.Add(tris[t + 2]);
                    if (cnt >= 2) midCrossings++;
                }
            }
            if (midCrossings == 0) continue;       // aucun triangle ne part avec le membre

            // Hidden or disabled renderers give no gib geometry, but the body mesh below is still
            // trimmed for them.
            bool live = r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff;
            if (live)
            {
                var bake = new Mesh();
                // Captures the current animated pose, so the gib starts in exactly the shape shown
                // at the moment of the cut.
                r.BakeMesh(bake, true);
                var src = bake.vertices; var srcN = bake.normals; var srcUv = bake.uv; var srcT = bake.tangents;
                // pose aberrante : sommets recalculés en monde depuis les bindposes
                var toGib = w2l * Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                if (SaneSkin(r, mesh, bones, root, P, loseT, ref src, ref srcN, ref srcT)) toGib = w2l;
                // map compacts indices, so each source vertex is copied once. For example,
                // triangles using 120, 121, 120 become 0, 1, 0 in the new mesh.
                var map = new Dictionary<int, int>(); var nv = new List<Vector3>(); var nn = new List<Vector3>();
                var nuv = new List<Vector2>(); var nt = new List<Vector4>();
                var newT = new List<int>[sub];
                for (int m = 0; m < sub; m++)
                {
                    newT[m] = new List<int>(loseT[m].Count);
                    foreach (int old in loseT[m])
                    {
                        if (!map.TryGetValue(old, out int id))
                        {
                            id = nv.Count; map[old] = id;
                            var pw = toGib.MultiplyPoint3x4(src[old]);
                            nv.Add(pw);
                            nn.Add(srcN != null && srcN.Length > old ? toGib.MultiplyVector(srcN[old]).normalized : Vector3.up);
                            nuv.Add(srcUv != null && srcUv.Length > old ? srcUv[old] : Vector2.zero);
                            if (srcT != null && srcT.Length > old)
                            {
                                // Tangents are collected only when the source has them for that
                                // vertex. If the count ends up different from the vertex count,
                                // they are not applied.
                                var tg = toGib.MultiplyVector((Vector3)srcT[old]); nt.Add(new Vector4(tg.x, tg.y, tg.z, srcT[old].w));
                            }
                            lo = Vector3.Min(lo, pw); hi = Vector3.Max(hi, pw);
                            // Every other new vertex is converted back to world space as a sample
                            // for measuring the gib's cut section.
                            if ((id & 1) == 0) exposed.Add(obj.transform.TransformPoint(pw));
                        }
                        newT[m].Add(id);
                    }
                }
                // Maps body-side baked vertices to world space. After a rebuild they are already
                // in world space, hence identity.
                var kToGib = toGib == w2l ? Matrix4x4.identity
                    : Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                // Every other body vertex within 20 cm of the cut becomes a sample for the stump's
                // section.
                for (int v = 0; v < src.Length; v += 2)
                    if (!side[v]) { var pw = kToGib.MultiplyPoint3x4(src[v]);
                        if ((pw - P).sqrMagnitude < 0.2f * 0.2f) kept.Add(pw); }
                UnityEngine.Object.Destroy(bake);
                if (nv.Count > 0)
                {
                    var m2 = new Mesh { name = r.sharedMesh.name + " (gib)" };
                    // Meshes past the 16-bit index range need 32-bit indices.
                    if (nv.Count > 65000) m2.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    m2.SetVertices(nv); m2.SetNormals(nn); m2.SetUVs(0, nuv);
                    if (nt.Count == nv.Count) m2.SetTangents(nt);
                    m2.subMeshCount = sub;
                    // Bounds are skipped per submesh and computed once afterwards.
                    for (int m = 0; m < sub; m++) m2.SetTriangles(newT[m], m, false);
                    m2.RecalculateBounds();
                    var go = new GameObject(r.name) { layer = 2 };
                    go.transform.SetParent(obj.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = m2;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = r.sharedMaterials; mr.shadowCastingMode = r.shadowCastingMode;
                    // Per-renderer overrides such as tints are copied so the gib matches the body.
                    var mpb = new MaterialPropertyBlock(); r.GetPropertyBlock(mpb);
                    if (!mpb.isEmpty) mr.SetPropertyBlock(mpb);
                    parts++;
                }
            }
            // le maillage du corps perd les triangles du membre ; leurs poids passent au premier os restant
            int limbRoot = -1;
            // Nearest bone at or above the cut's parent that this renderer is actually skinned to.
            // Weights taken from limb bones are given to it.
            for (var p = torso; p != null && limbRoot < 0; p = p.parent) limbRoot = Array.IndexOf(bones, p);
            // The body gets a copy with the limb's triangles removed. Its vertices stay, so
            // existing UVs and indices remain valid.
            var limb = UnityEngine.Object.Instantiate(mesh);
            // Keeps a single " (cut)" suffix when a mesh is cut again.
            limb.name = mesh.name.EndsWith(" (cut)") ? mesh.name : mesh.name + " (cut)";
            for (int m = 0; m < sub; m++) limb.SetTriangles(keepT[m], m, false);
            if (limbRoot >= 0)
            {
                // Vertices that stay but were partly weighted to limb bones would follow the
                // departing bones. Their lost weight is moved to limbRoot: first onto its existing
                // slot, otherwise into a free slot, otherwise over slot 3. For example, Hand 0.6
                // and ForeArm 0.4, with the hand cut, gives ForeArm 1.0.
                var bwn = (BoneWeight[])ws.Clone();
                for (int i = 0; i < bwn.Length; i++)
                {
                    var bw = bwn[i]; float lost = 0f;
                    if (Lim(lose, bw.boneIndex0)) { lost += bw.weight0; bw.weight0 = 0f; }
                    if (Lim(lose, bw.boneIndex1)) { lost += bw.weight1; bw.weight1 = 0f; }
                    if (Lim(lose, bw.boneIndex2)) { lost += bw.weight2; bw.weight2 = 0f; }
                    if (Lim(lose, bw.boneIndex3)) { lost += bw.weight3; bw.weight3 = 0f; }
                    if (lost <= 0f) continue;
                    if (bw.boneIndex0 == limbRoot) bw.weight0 += lost;
                    else if (bw.boneIndex1 == limbRoot) bw.weight1 += lost;
                    else if (bw.boneIndex2 == limbRoot) bw.weight2 += lost;
                    else if (bw.boneIndex3 == limbRoot) bw.weight3 += lost;
                    else if (bw.weight0 <= 0f) { bw.boneIndex0 = limbRoot; bw.weight0 = lost; }
                    else if (bw.weight1 <= 0f) { bw.boneIndex1 = limbRoot; bw.weight1 = lost; }
                    else if (bw.weight2 <= 0f) { bw.boneIndex2 = limbRoot; bw.weight2 = lost; }
                    else { bw.boneIndex3 = limbRoot; bw.weight3 = lost; }
                    bwn[i] = Sorted(bw);
                }
                limb.boneWeights = bwn;
            }
            // The mesh being replaced is destroyed only if it is an earlier cut copy. The imported
            // original is never destroyed here.
            var oldMesh = r.sharedMesh; r.sharedMesh = limb; Keep(skin, limb);
            if (oldMesh != null && oldMesh.name.EndsWith(" (cut)")) UnityEngine.Object.Destroy(oldMesh);
        }

        // --- 2. Équipement non skinné du membre et des os qui y pendent -----
        var sources = new List<Renderer>();
        // Rigid meshes under the limb bone, plus those on other detached parts that hang by joints
        // from this part. Renderers under a WEGun are excluded from the second group only.
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true)) sources.Add(mr);
        var subtrees = new List<DordaLin.WEBone> { part };
        foreach (var p2 in sk.Parts)
            if (p2 != null && p2.Detached && p2.transform.IsChildOf(sk.transform) && Hangs(p2, part)) subtrees.Add(p2);
        foreach (var p2 in subtrees)
        {
            foreach (var mr in p2.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.GetComponentInParent<DordaLin.WEGun>() != null) continue;
                if (!sources.Contains(mr)) sources.Add(mr);
            }
        }
        foreach (var r in sources)
        {
            // Only visible renderers are copied. The copy gets the world pose and world scale, and
            // the original is then hidden.
            if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            var go = new GameObject(r.name) { layer = 2 };
            go.transform.SetParent(obj.transform, false);
            go.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
            go.transform.localScale = r.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials; mr.shadowCastingMode = r.shadowCastingMode;
            var mpb = new MaterialPropertyBlock(); r.GetPropertyBlock(mpb);
            if (!mpb.isEmpty) mr.SetPropertyBlock(mpb);
            r.enabled = false;                     // le maillage part avec le morceau
            parts++;
        }

        // With nothing visible to throw, the gib object is discarded. The body mesh has still been
        // trimmed, and the bone stays in done.
        if (parts == 0)
        {
            UnityEngine.Object.Destroy(obj);
            Debug.Log($"[WE] membre arraché : {boneName} (rien de visible)");
            return;
        }
        Count++;
        Mats();

        // --- 3. Plaies du morceau et du moignon ---------------
        // Rayons mesurés sur le maillage, repli sur un rayon par membre.
        float defR = DefRadius(gName);
        // The gib section is measured around the limb axis. The stump uses body samples when there
        // are at least 8, and otherwise borrows the gib's samples seen from the other side.
        var giRad = Radii(exposed, P, frame, defR);
        var stRad = Radii(kept.Count >= 8 ? kept : exposed, P, stumpRot, defR);
        float giAvg = Avg(giRad), stAvg = Avg(stRad);
        // Number of bone stubs per cap: two on the gib for forearm, lower leg, hand and foot, and
        // two on the stump only for hand and foot.
        int giSides = (gName == "ForeArm" || gName == "Leg" || gName == "Hand" || gName == "Foot") ? 2 : 1;
        int stSides = (gName == "Hand" || gName == "Foot") ? 2 : 1;
        // Both caps draw from one sequence, so the gib wound consumes numbers first and the stump
        // continues from there. Count changes the seed between cuts.
        var rnd = new System.Random(boneName.GetHashCode() ^ (Count * 7919));

        // plaie du morceau
        var gi = new GameObject("WE wound") { layer = 2 };
        gi.transform.SetParent(obj.transform, false);
        // The third argument sets how far the bone juts out of the cap, chosen per part.
        gi.AddComponent<MeshFilter>().sharedMesh =
            WoundMesh(giRad, giAvg, giSides, gName == "UpLeg" || gName == "Arm" ? 0.075f
                      : gName == "Head" ? 0.040f : 0.055f, rnd);
        gi.AddComponent<MeshRenderer>().sharedMaterials = new[] { fleshMat, boneMat };

        // moignon : enfant de l'os parent
        var stumpGo = new GameObject("WE stump") { layer = torso.gameObject.layer };
        stumpGo.transform.SetPositionAndRotation(P, stumpRot);
        stumpGo.transform.SetParent(torso, true);
        stumpGo.AddComponent<MeshFilter>().sharedMesh =
            WoundMesh(stRad, stAvg, stSides, gName == "Head" ? 0.035f
                      : gName == "Arm" || gName == "UpLeg" ? 0.025f : 0.045f, rnd);
        stumpGo.AddComponent<MeshRenderer>().sharedMaterials = new[] { fleshMat, boneMat };
        // The stump mesh lives on the body and is released by Forget. The gib wound mesh is
        // released by Remove.
        Keep(skin, stumpGo.GetComponent<MeshFilter>().sharedMesh);

        // --- 4. Collision, corps rigide, projection -------------------------------
        var d = hi - lo; var c = (hi + lo) * 0.5f;
        // No mesh vertices (inverted box), a diagonal over 2.5 m, or a centre over 1.2 m from the
        // cut all lead to a box of side 2·defR centred defR along the limb. The log is skipped
        // only in the empty case.
        if (d.x < 0f || d.magnitude > 2.5f || c.magnitude > 1.2f)
        {
            // boîte hors norme : taille par défaut
            if (d.x >= 0f) Debug.Log($"[WE] membre arraché : {boneName} : boîte étrange {d:F2} centre {c:F2} (corrigée)");
            d = Vector3.one * defR * 2f; c = new Vector3(0f, 0f, defR);
        }
        Collider col;
        if (gName == "Head")
        {
            var s = obj.AddComponent<SphereCollider>();
            // Half the smallest extent, kept between 6 and 14 cm.
            s.center = c; s.radius = Mathf.Clamp(Mathf.Min(d.x, Mathf.Min(d.y, d.z)) * 0.5f, 0.060f, 0.14f);
            col = s;
        }
        else if (gName == "Hand" || gName == "Foot")
        {
            // Hands and feet get a box at 90 % of the extent, at least 4 cm per side.
            var b = obj.AddComponent<BoxCollider>(); b.center = c; b.size = Vector3.Max(d * 0.9f, Vector3.one * 0.04f);
            col = b;
        }
        else
        {
            var cap = obj.AddComponent<CapsuleCollider>();
            // The capsule lies along the longest extent, with a radius from the other two. For
            // example, d = (0.10, 0.12, 0.40) gives Z, length 0.40, cross 0.055, radius about 0.05
            // and height 0.40.
            int longAxis = d.x >= d.y && d.x >= d.z ? 0 : d.y >= d.z ? 1 : 2;
            float len = d[longAxis];
            float cross = (d[(longAxis + 1) % 3] + d[(longAxis + 2) % 3]) * 0.25f;
            cap.direction = longAxis; cap.center = c;
            cap.radius = Mathf.Clamp(cross * 0.9f, 0.030f, 0.12f);
            // Height is never below the capsule's diameter plus 1 cm.
            cap.height = Mathf.Max(len, cap.radius * 2f + 0.01f);
            col = cap;
        }
        col.sharedMaterial = gibPhys;
        var rb = obj.AddComponent<Rigidbody>();
        rb.mass = Mass(gName); rb.drag = 0.05f; rb.angularDrag = 0.9f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        rb.maxDepenetrationVelocity = 3f; rb.maxAngularVelocity = 25f;
        rb.centerOfMass = c;
        // pas de collision avec les corps rigides, les soldats et les couches 2 et 8 voisins
        foreach (var other in Physics.OverlapSphere(P, 6f, ~0, QueryTriggerInteraction.Ignore))
            if (other != null && other != col &&
                (other.attachedRigidbody != null || other.gameObject.layer == 8 || other.gameObject.layer == 2
                 || other.GetComponentInParent<DordaLin.WESoldierBody>() != null))
                Physics.IgnoreCollision(col, other, true);
        // Without a recorded blast, the push comes from 1 m back along the body side of the axis
        // with power 1, so the limb flies outward from the body.
        var blast = part.BlastPower > 0f ? part.BlastFrom : P - axis;
        float bp = part.BlastPower > 0f ? part.BlastPower : 1f;
        var fromPos = obj.transform.TransformPoint(c);
        // The launch direction has its upward component raised to at least a quarter of its length
        // before normalizing, so gibs never leave flat or downward.
        var awayV = fromPos - blast; awayV.y = Mathf.Max(awayV.y, 0.25f * awayV.magnitude); awayV.Normalize();
        float bdist = Vector3.Distance(fromPos, blast);
        // Speed is 2–4.2 m/s × √power × 1.25 near the source, easing to 0.6 at 3 m, × 0.7 above 5
        // kg or 1.25 below 1.5 kg. For a plain forearm cut at about 1 m, this gives roughly
        // 2.1–4.3 m/s, plus 0.8–2 m/s straight up.
        float pushV = UnityEngine.Random.Range(2f, 4.2f) * Mathf.Sqrt(bp) * Mathf.Lerp(1.25f, 0.6f, Mathf.Clamp01(bdist / 3f))
                      * (rb.mass > 5f ? 0.7f : rb.mass < 1.5f ? 1.25f : 1f);
        rb.velocity = awayV * pushV + Vector3.up * UnityEngine.Random.Range(0.8f, 2f);
        rb.angularVelocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(6f, 16f);

        // --- 5. Maintenance
        if (Gibs.Count >= MaxGibs) Remove(0);
        Gibs.Add(new Gib { Go = obj, Rb = rb, Col = col, Born = Time.time, Name = boneName, Stump = stumpGo.transform });
        if (runner == null) runner = new GameObject("DordaLin gibs").AddComponent<Runner>();
        // One large burst at the cut, then timed bleeding: the stump spurts for 4 s and drips
        // until 20 s, and the gib spurts for 1.2 s and drips until 8 s.
        try { WEPixelBlood.Impact(P, axis, awayV, 30); } catch { }
        bleeds.Add(new Bleed { At = stumpGo.transform, Stump = true, Until = Time.time + 4f, DripUntil = Time.time + 20f, Next = Time.time + 0.1f });
        bleeds.Add(new Bleed { At = gi.transform, Stump = false, Until = Time.time + 1.2f, DripUntil = Time.time + 8f, Next = Time.time + 0.15f });
        Debug.Log($"[WE] membre arraché : {boneName} ({parts} pièces, plaie {giAvg*100f:F1} cm, {rb.mass:F1} kg, {pushV:F1} m/s)");
    }

    /// <summary>L'os q pend-il, par ses articulations, au membre emporté ?</summary>
    static bool Hangs(DordaLin.WEBone q, DordaLin.WEBone from)
    {
        // Follows joint connections from q for up to six links. It answers true when one of them
        // connects to the severed part's body, and false at the first missing joint, body or
        // WEBone.
        for (int i = 0; i < 6 && q != null && q.Joint != null; i++)
        {
            var c = q.Joint.connectedBody;
            if (c == null) return false;
            if (c == from.Body) return true;
            q = c.GetComponent<DordaLin.WEBone>();
        }
        return false;
    }

    /// <summary>
    /// True only for an index inside the array whose bone is a limb bone. Negative or oversized
    /// indices count as not in the limb.
    /// </summary>
    static bool Lim(bool[] inLimb, int i) { return i >= 0 && i < inLimb.Length && inLimb[i]; }

    /// <summary>Range par poids décroissants (invariant de BoneWeight).</summary>
    static BoneWeight Sorted(BoneWeight w)
    {
        int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
        float[] wt = { w.weight0, w.weight1, w.weight2, w.weight3 };
        // Sorts the weight keys with their indices, then reverses to get descending order. Weights
        // are renormalised to sum to 1, and an all-zero set stays zero instead of dividing by
        // zero. For example, (0.2, 0, 0.5, 0.3) becomes (0.5, 0.3, 0.2, 0).
        Array.Sort(wt, idx); Array.Reverse(wt); Array.Reverse(idx);
        float s = wt[0] + wt[1] + wt[2] + wt[3];
        if (s <= 0f) s = 1f;
        return new BoneWeight { boneIndex0 = idx[0], weight0 = wt[0] / s, boneIndex1 = idx[1], weight1 = wt[1] / s,
                                boneIndex2 = idx[2], weight2 = wt[2] / s, boneIndex3 = idx[3], weight3 = wt[3] / s };
    }

    /// <summary>Section mesurée sur un maillage : rayon extérieur maximal par secteur angulaire.</summary>
    static float[] Radii(List<Vector3> pts, Vector3 P, Quaternion frame, float def)
    {
        var max = new float[Seg];
        var inv = Quaternion.Inverse(frame);
        foreach (var w in pts)
        {
            // Samples are moved into the cut's frame, and only those within 5 cm of the cut plane
            // count.
            Vector3 L = inv * (w - P);            // seuls les points proches du plan de coupe
            if (Mathf.Abs(L.z) > 0.05f) continue;
            float r = new Vector2(L.x, L.y).magnitude;
            if (r < 0.010f || r > def * 2.2f) continue;   // trop près de l'axe ou trop loin
            // Angle to sector: atan2 in [-π, π] is shifted by one turn and wrapped. For example,
            // -π/2 gives (−0.25 + 1)·16 = 12, and +π/2 gives 20 % 16 = 4.
            int k = (int)Mathf.Floor((Mathf.Atan2(L.y, L.x) / (2f * Mathf.PI) + 1f) * Seg) % Seg;
            max[k] = Mathf.Max(max[k], r);
        }
        int known = 0; foreach (var v in max) if (v > 0f) known++;
        // Fewer than Seg/3 sectors with samples (5 of 16) is too little to trust, so the whole
        // ring falls back to the default radius.
        if (known < Seg / 3)
        {
            for (int i = 0; i < Seg; i++) max[i] = def;     // trop peu de secteurs : rayon par défaut
            return max;
        }
        // Empty sectors take the mean of filled neighbours, or the one filled neighbour. Seg
        // passes are enough for gaps to close from both sides.
        for (int pass = 0; pass < Seg; pass++)
            for (int i = 0; i < Seg; i++)
                if (max[i] <= 0f)
                {
                    float a = max[(i + Seg - 1) % Seg], b = max[(i + 1) % Seg];
                    max[i] = a > 0f && b > 0f ? (a + b) * 0.5f : Mathf.Max(a, b);
                }
        var smooth = new float[Seg];
        for (int i = 0; i < Seg; i++)                       // lissage + marge
            smooth[i] = Mathf.Clamp((max[(i + Seg - 1) % Seg] + 2f * max[i] + max[(i + 1) % Seg]) * 0.25f * 1.06f,
                                    def * 0.55f, def * 1.8f);
        return smooth;
    }

    /// <summary>
    /// Mean radius. Callers pass Seg values, so the division is never by zero.
    /// </summary>
    static float Avg(float[] r) { float s = 0f; foreach (var v in r) s += v; return s / r.Length; }

    /// <summary>
    /// Plaie : disque de chair creusé, anneau extérieur, bord vers +Z, et un ou deux os qui
    /// dépassent vers -Z. Le maillage est en espace du morceau.
    /// </summary>
    static Mesh WoundMesh(float[] rad, float avg, int nBones, float boneOut, System.Random rnd)
    {
        // Vertex layout: centre at 0, inner ring from 1, outer ring from Seg + 1, rim from 2·Seg +
        // 1, then 25 vertices per bone. Triangle indices below depend on this order.
        var v = new List<Vector3>(); var uv = new List<Vector2>();
        var flesh = new List<int>(); var bone = new List<int>();
        Func<float> r = () => (float)rnd.NextDouble();

        v.Add(new Vector3(0f, 0f, -0.22f * avg)); uv.Add(new Vector2(.5f, .5f));   // centre tissu
        int rIn = v.Count;
        for (int i = 0; i < Seg; i++)
        {
            // Inner ring sits at 55–65 % of the section radius. Its UVs land at radial 0.6 of the
            // flesh texture, the dark inner zone.
            float a = i * Mathf.PI * 2f / Seg, l = rad[i] * (0.55f + 0.1f * r());
            v.Add(new Vector3(Mathf.Cos(a) * l, Mathf.Sin(a) * l, -0.16f * avg - 0.04f * avg * r()));
            uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.3f, 0.5f + Mathf.Sin(a) * 0.3f));
        }
        int rOut = v.Count;                                      // anneau extérieur
        for (int i = 0; i < Seg; i++)
        {
            // Outer ring UVs sit at radial 0.88, in the muscle-to-fat band. The rim at 1.0 falls
            // in the outer fat band.
            float a = i * Mathf.PI * 2f / Seg, l = rad[i] * (1f + 0.12f * (r() - 0.3f));
            v.Add(new Vector3(Mathf.Cos(a) * l, Mathf.Sin(a) * l, -0.03f * avg + 0.05f * avg * (r() - 0.5f)));
            uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.44f, 0.5f + Mathf.Sin(a) * 0.44f));
        }
        int rEnd = v.Count;                                      // bord (à +Z)
        for (int i = 0; i < Seg; i++)
        {
            // The rim is a fixed 3.5 cm toward +Z, not scaled by the radius, slightly inside the
            // section.
            float a = i * Mathf.PI * 2f / Seg, l = rad[i] * 0.97f;
            v.Add(new Vector3(Mathf.Cos(a) * l, Mathf.Sin(a) * l, 0.035f));
            uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
        }
        for (int i = 0; i < Seg; i++)
        {
            int j = (i + 1) % Seg;
            flesh.Add(0); flesh.Add(rIn + i); flesh.Add(rIn + j);                 // disque
            flesh.Add(rIn + i); flesh.Add(rOut + i); flesh.Add(rOut + j);         // paroi
            flesh.Add(rIn + i); flesh.Add(rOut + j); flesh.Add(rIn + j);
            flesh.Add(rOut + i); flesh.Add(rEnd + i); flesh.Add(rEnd + j);        // bord
            flesh.Add(rOut + i); flesh.Add(rEnd + j); flesh.Add(rOut + j);
        }

        // os : collerette, pointe éclatée, bout et col
        float boneR = Mathf.Clamp(avg * (nBones == 1 ? 0.24f : 0.15f), 0.007f, 0.024f);
        for (int b = 0; b < nBones; b++)
        {
            // A single bone sits near the centre. Two bones sit at ±32 % of the mean radius on X,
            // and the second is shorter and thinner.
            float bx = nBones == 1 ? avg * 0.12f * (r() - 0.5f) : (b == 0 ? -1f : 1f) * avg * 0.32f;
            float by = avg * 0.15f * (r() - 0.5f);
            float depth = boneOut * (b == 0 ? 1f : 0.7f) * (0.8f + 0.4f * r());
            float h = boneR * (b == 0 ? 1f : 0.8f);
            int start = v.Count;
            for (int i = 0; i < 8; i++) { float a = i * Mathf.PI * 2f / 8f;                       // collerette
                // Collar UV v 0.05 samples the bloody base of the bone texture. The jagged tip at
                // 0.8 is ivory, and the shaft and point above 0.88 are dark red.
                v.Add(new Vector3(bx + Mathf.Cos(a) * h * 1.15f, by + Mathf.Sin(a) * h * 1.15f, 0.010f)); uv.Add(new Vector2(i / 8f, 0.05f)); }
            int tip = v.Count;
            for (int i = 0; i < 8; i++) { float a = i * Mathf.PI * 2f / 8f;
                float jag = (r() - 0.5f) * h * 2.4f;                                              // éclats
                v.Add(new Vector3(bx + Mathf.Cos(a) * h, by + Mathf.Sin(a) * h, -depth + jag)); uv.Add(new Vector2(i / 8f, 0.8f)); }
            int point = v.Count;
            v.Add(new Vector3(bx, by, -depth + h * 0.3f)); uv.Add(new Vector2(0.5f, 0.97f));
            int shaft = v.Count;
            for (int i = 0; i < 8; i++) { float a = i * Mathf.PI * 2f / 8f; var p2 = v[tip + i];     // col
                v.Add(new Vector3(bx + Mathf.Cos(a) * h * 0.55f, by + Mathf.Sin(a) * h * 0.55f, p2.z + h * 0.25f)); uv.Add(new Vector2(i / 8f, 0.93f)); }
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                bone.Add(start + i); bone.Add(tip + j);   bone.Add(tip + i);
                bone.Add(start + i); bone.Add(start + j); bone.Add(tip + j);
                bone.Add(tip + i);   bone.Add(tip + j);   bone.Add(shaft + j);
                bone.Add(tip + i);   bone.Add(shaft + j); bone.Add(shaft + i);
                bone.Add(shaft + i); bone.Add(shaft + j); bone.Add(point);
            }
        }

        var m = new Mesh { name = "WE wound" };
        m.SetVertices(v); m.SetUVs(0, uv);
        // Submesh 0 is flesh and 1 is bone, matching the { fleshMat, boneMat } order set by Split.
        m.subMeshCount = 2; m.SetTriangles(flesh, 0); m.SetTriangles(bone, 1);
        // Faces are doubled before normals are computed. The copies use separate vertices, so each
        // side gets its own outward normals.
        DoubleSide(m);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Double face : la plaie reste visible des deux côtés.</summary>
    static void DoubleSide(Mesh m)
    {
        var v = new List<Vector3>(); m.GetVertices(v);
        var uv = new List<Vector2>(); m.GetUVs(0, uv);
        int n = v.Count;
        // Vertices are duplicated, and copy k sits at index k + n.
        var nv = new List<Vector3>(v); nv.AddRange(v);
        var nuv = new List<Vector2>(uv); nuv.AddRange(uv);
        var f = new List<int>(); m.GetTriangles(f, 0);
        var b = new List<int>(); m.GetTriangles(b, 1);
        Func<List<int>, List<int>> add = t =>
        {
            var o = new List<int>(t);
            // Each copied triangle swaps its second and third index, which reverses the winding so
            // it faces the other way.
            for (int i = 0; i + 2 < t.Count; i += 3) { o.Add(t[i] + n); o.Add(t[i + 2] + n); o.Add(t[i + 1] + n); }
            return o;
        };
        var flesh = add(f); var bone = add(b);
        // Clear wipes the old submeshes before the doubled data is written back. Normals are left
        // to the caller.
        m.Clear();
        m.SetVertices(nv); m.SetUVs(0, nuv);
        m.subMeshCount = 2; m.SetTriangles(flesh, 0); m.SetTriangles(bone, 1);
    }

    /// <summary>Matériaux de chair et d'os, textures générées au bruit de Perlin.</summary>
    static void Mats()
    {
        // Builds the materials once and reuses them for every later wound.
        if (fleshMat != null) return;
        var tex = new Texture2D(128, 128, TextureFormat.RGB24, true) { name = "we_flesh" };
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float nx = x / 127f - 0.5f, ny = y / 127f - 0.5f;
                // Distance from the texture centre: 0 at the centre, 1 at mid-edge, above 1 in the
                // corners. WoundMesh UVs reach at most 1.
                float radial = Mathf.Sqrt(nx * nx + ny * ny) * 2f;         // 0 au centre, 1 en bordure
                float ftv = Mathf.PerlinNoise(x * 0.11f, y * 0.11f);
                float fine = Mathf.PerlinNoise(x * 0.5f + 7f, y * 0.06f + 3f);
                var spec = Color.Lerp(new Color(0.30f, 0.025f, 0.020f), new Color(0.62f, 0.09f, 0.07f), ftv * 0.7f + fine * 0.45f);
                if (Mathf.PerlinNoise(x * 0.07f + 11f, y * 0.07f) > 0.68f) spec = new Color(0.16f, 0.01f, 0.01f);
                var muscle = Color.Lerp(new Color(0.80f, 0.66f, 0.42f), new Color(0.62f, 0.20f, 0.12f), ftv * 0.6f);
                var fat = Color.Lerp(new Color(0.58f, 0.36f, 0.28f), new Color(0.35f, 0.04f, 0.030f), fine * 0.7f);
                var c2 = radial < 0.74f ? spec
                    : radial < 0.86f ? Color.Lerp(spec, muscle, Mathf.InverseLerp(0.74f, 0.80f, radial))
                    : radial < 0.95f ? Color.Lerp(muscle, fat, Mathf.InverseLerp(0.86f, 0.92f, radial))
                    : fat * 0.8f;
                px[y * 128 + x] = c2;
            }
        tex.SetPixels(px); tex.Apply(true);
        fleshMat = new Material(Shader.Find("Standard")) { name = "we_flesh", mainTexture = tex, color = Color.white };
        fleshMat.SetFloat("_Glossiness", 0.62f); fleshMat.SetFloat("_Metallic", 0f);

        var bt = new Texture2D(32, 64, TextureFormat.RGB24, true) { name = "we_bone" };
        bt.wrapMode = TextureWrapMode.Clamp;
        var bp = new Color[32 * 64];
        for (int v = 0; v < 64; v++)
            for (int u = 0; u < 32; u++)
            {
                // The bone texture runs along V: the low end is blood-stained and blends to ivory,
                // the middle is ivory with occasional stains, and the top is dark red.
                float t = v / 63f;                                         // 0 fracture, 1 extrémité
                float grain = Mathf.PerlinNoise(u * 0.4f, v * 0.25f);
                var ivory = Color.Lerp(new Color(0.88f, 0.84f, 0.72f), new Color(0.72f, 0.66f, 0.52f), grain);
                var bloody = new Color(0.38f, 0.030f, 0.030f);
                Color c2 = t < 0.30f ? Color.Lerp(bloody, ivory, (t / 0.3f) * (0.6f + 0.4f * grain))
                    : t > 0.88f ? Color.Lerp(new Color(0.55f, 0.12f, 0.10f), new Color(0.30f, 0.020f, 0.020f), grain)
                    : ivory;
                if (t >= 0.30f && t <= 0.88f && Mathf.PerlinNoise(u * 0.30f + 5f, v * 0.12f) > 0.72f)
                    c2 = Color.Lerp(c2, bloody, 0.6f);                     // taches de sang
                bp[v * 32 + u] = c2;
            }
        bt.SetPixels(bp); bt.Apply(true);
        boneMat = new Material(Shader.Find("Standard")) { name = "we_bone", mainTexture = bt, color = Color.white };
        boneMat.SetFloat("_Glossiness", 0.35f); boneMat.SetFloat("_Metallic", 0f);

        // Maximum friction and minimum bounce when combined with other surfaces, so gibs grip and
        // come to rest quickly.
        gibPhys = new PhysicMaterial("DordaLin gib")
        { staticFriction = 0.9f, dynamicFriction = 0.75f, bounciness = 0.05f,
          frictionCombine = PhysicMaterialCombine.Maximum, bounceCombine = PhysicMaterialCombine.Minimum };
    }

    static void Remove(int i)
    {
        // Destroys only meshes created for this gib, recognised by the " (gib)" suffix or the "WE
        // wound" object. Equipment copies share the original meshes, which must survive.
        var g = Gibs[i]; Gibs.RemoveAt(i);
        if (g.Go != null)
        {
            foreach (var mf in g.Go.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && (mf.sharedMesh.name.EndsWith(" (gib)") || mf.gameObject.name == "WE wound"))
                    UnityEngine.Object.Destroy(mf.sharedMesh);
            UnityEngine.Object.Destroy(g.Go);
        }
    }
}
