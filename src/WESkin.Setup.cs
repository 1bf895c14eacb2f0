/*
 * Fits a loaded character visual onto a ragdoll skeleton so that each visual bone follows a body
 * part. Setup runs in a fixed order. It strips Animators, indexes bones by name and rejects rigs
 * that lack a required bone. It then scales and turns the model, picks the head and body skinned
 * renderers, adds tape bands and bends the rig into a rest pose. Next it records a Bind for each
 * bone, plus arm IK and finger data taken from that pose. Finally it hides the body's original
 * renderers and registers itself in byBody. Conceal and Collect hide original pieces, KeepVisible
 * exempts some of them, and FindTape reads an armband colour from the hidden pieces.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DordaLin;

// Habille un combattant : le visuel est posé sur le squelette du corps —
// la colonne passe par la colonne, la main se ferme sur la poignée.
public partial class WESkin : MonoBehaviour
{
    // ───────────────────────────────────────────────────────
    bool Setup(WEBrain b, WESkeleton rb)
    {
        // Stored first because later steps read body.Chest and the brain's Team.
        brain = b; body = rb;
        // Animators are destroyed so that nothing overwrites the hand-set pose below.
        foreach (var an in GetComponentsInChildren<Animator>(true)) Destroy(an);
        // At the origin with no rotation, world coordinates read below equal model coordinates, so
        // targets such as (±0.25, 1.12, 0) are model-space points.
        transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

        // os par nom, sans préfixe (« xxx:Hips » → « Hips »)
        var bones = new Dictionary<string, Transform>();
        // Inactive transforms are included; after the prefix is cut, the first transform with a
        // given name wins and later duplicates are ignored.
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            string nm = t.name; int dots = nm.LastIndexOf(':');
            if (dots >= 0) nm = nm.Substring(dots + 1);
            if (!bones.ContainsKey(nm)) bones[nm] = t;
        }
        // In modular mode ModularBones gets the dictionary before it is published in Bones and
        // checked.
        if (modular) ModularBones(bones, gameObject);
        Bones = bones;
        // Returns null for an unknown name, because TryGetValue leaves t at its default.
        Transform B(string nm) { bones.TryGetValue(nm, out var t); return t; }
        // A missing required bone sets Broken and aborts before any tape or bind is created.
        foreach (var n in new[] { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "HeadTop_End" })
            if (!B(n)) { Debug.LogWarning("[WESkin] os manquant " + n); Broken = true; return false; }
        foreach (var s in new[] { "Left", "Right" })
            foreach (var n in new[] { "Shoulder", "Arm", "ForeArm", "Hand", "HandMiddle1", "UpLeg", "Leg", "Foot" })
                if (!B(s + n)) { Debug.LogWarning("[WESkin] os manquant " + s + n); Broken = true; return false; }

        // le visuel est mis à l'échelle du modèle
        float vH = B("HeadTop_End").position.y;
        // A head top below 0.05 gives no usable height; this returns false without setting Broken.
        if (vH < 0.05f) return false;
        // Scales the model so the head top sits at 1.81; for example, vH = 0.905 doubles the
        // scale.
        transform.localScale *= 1.81f / vH;
        // If the left arm lies on +x, the model faces the other way, so a 180° turn puts Left at
        // −x, matching z = −1 for Left below.
        if (B("LeftArm").position.x > 0) transform.rotation = Quaternion.Euler(0, 180, 0);
        if (modular) HideFps(transform);
        if (aaa) HideStatic(transform);
        // Inactive renderers count only outside modular mode.
        smrs = GetComponentsInChildren<SkinnedMeshRenderer>(!modular);
        foreach (var r in smrs)
        {
            // A renderer whose name or mesh name contains "head" becomes headSmr; any other
            // becomes bodySmr, and the last one wins.
            if ((r.name + " " + (r.sharedMesh ? r.sharedMesh.name : "")).ToLowerInvariant().Contains("head")) headSmr = r; else bodySmr = r;
            r.updateWhenOffscreen = false;
            r.rootBone = B("Hips");
            // localBounds are in rootBone space, so the 2.6 world-unit box is divided by the hips
            // scale; a scale of 0.01 gives a local size of 260. Max guards against division by
            // zero.
            float hs = Mathf.Max(1e-4f, B("Hips").lossyScale.x);
            r.localBounds = new Bounds(Vector3.zero, Vector3.one * (2.6f / hs));
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.skinnedMotionVectors = false;
        }
        // Without a body renderer the setup fails.
        if (!bodySmr) return false;

        // la tête en deux sous-maillages : le casque est le plus large
        if (headSmr && headSmr.sharedMesh && headSmr.sharedMesh.subMeshCount > 1)
            try {
                // The submesh wider in x is taken as the helmet; on a tie, or if reading fails,
                // slot 0 is used.
                var a0 = headSmr.sharedMesh.GetSubMesh(0).bounds.size.x;
                var a1 = headSmr.sharedMesh.GetSubMesh(1).bounds.size.x;
                helmetSlot = a0 >= a1 ? 0 : 1;
            } catch (System.Exception) { helmetSlot = 0; }

        // k scales the tapes to the rig: an upper arm of 0.2769 gives k = 1, so an arm band of
        // radius 0.079 and width 0.05.
        float k = Vector3.Distance(B("LeftArm").position, B("LeftForeArm").position) / 0.2769f;
        // The loop condition skips arm and leg bands entirely when aaa is set.
        for (int side = 0; side < 2 && !aaa; side++)
        {
            string s = side == 0 ? "Left" : "Right";
            var arm = B(s + "Arm"); var fore = B(s + "ForeArm");
            var up = B(s + "UpLeg"); var sh = B(s + "Leg");
            Vector3 c = Vector3.Lerp(arm.position, fore.position, 0.48f);
            Tape(arm, c, (fore.position - arm.position), 0.079f * k, 0.05f * k);
            // The sign of the thigh's x pushes the band outward on each leg: −x for the left
            // thigh.
            Vector3 outward = new Vector3(Mathf.Sign(up.position.x), 0, 0);
            c = Vector3.Lerp(up.position, sh.position, 0.55f) + outward * (0.02f * k);
            Tape(up, c, (sh.position - up.position), 0.117f * k, 0.055f * k);
        }
        if (modular && !aaa)
        {
            Transform head = B("Head");
            // un soldat modulaire porte le scotch sur son casque
            var mst = FindModule(smrs, "SK_Military_Helmet1") ?? (aaa ? (AAAShell(smrs, brain ? brain.Team : 0) ?? AAAHelmet(smrs)) : null);
            helmStyleR = HelmetTapes(head, mst);
            if (helmStyleR != null) foreach (var m in helmStyleR) if (m) tapes.Add(m);
            // A failure in the shoulder tapes is logged, and setup goes on without them.
            try { foreach (var m in ShoulderTapes(B("Spine2"), B("Neck"), B("LeftArm"), B("RightArm"), transform, k)) if (m) tapes.Add(m); }
            catch (Exception e) { Debug.LogWarning("[WESkin] scotch d'épaule : " + e.Message); }
        }
        // le scotch de tête : une bande horizontale autour de la tête
        if (headSmr && !modular)
        {
            Transform head = B("Head");
            // The offset is rotated by the model's rotation so it follows the 180° turn, and it is
            // scaled by k.
            Vector3 c = head.position + transform.rotation * (new Vector3(0f, 0.0977f, 0.0064f) * k);
            // The separate depth makes the head band elliptical: 0.112 across and 0.134 deep at k
            // = 1.
            Tape(head, c, transform.up, 0.112f * k, 0.045f * k, 0.134f * k);
            // Tape has just appended this band, so it is the last entry in tapes.
            headTape = tapes[tapes.Count - 1];
        }

        // pose de repos : bras le long du corps, jambes droites
        for (int side = 0; side < 2; side++)
        {
            // z is −1 for Left and +1 for Right; it mirrors every x target.
            float z = side == 0 ? -1 : 1;
            string s = side == 0 ? "Left" : "Right";
            var arm = B(s + "Arm"); var fore = B(s + "ForeArm"); var hand = B(s + "Hand");
            // The rest pose puts the elbow at (±0.25, 1.12, 0) and the wrist at (±0.25, 0.84, 0),
            // so the arms hang beside the body.
            Aim(arm, fore, new Vector3(z * 0.25f, 1.12f, 0) - arm.position);
            Aim(fore, hand, new Vector3(z * 0.25f, 0.84f, 0) - fore.position);
            Aim(hand, B(s + "HandMiddle1"), Vector3.down);
            // pronation : le pouce vers l'avant
            // (le thumb2 indique le côté du pouce)
            var thumb2 = B(s + "HandThumb2");
            if (thumb2)
            {
                // Twists the forearm about its own axis until the thumb, projected off that axis,
                // points forward and slightly inward; near-zero projections skip the twist.
                Vector3 axisF = (hand.position - fore.position).normalized;
                Vector3 curT = Vector3.ProjectOnPlane(thumb2.position - hand.position, axisF);
                Vector3 wantT = Vector3.ProjectOnPlane(new Vector3(-z * 0.4f, 0, 1), axisF);
                if (curT.sqrMagnitude > 1e-8f && wantT.sqrMagnitude > 1e-8f)
                    fore.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(curT, wantT, axisF), axisF) * fore.rotation;
                // Re-aimed because the forearm twist carried the hand with it.
                Aim(hand, B(s + "HandMiddle1"), Vector3.down);
            }
            // les doigts se plient légèrement : 22/42/30°
            Vector3 fwd = new Vector3(-z, 0, 0);
            // Curl angles for phalanges 1, 2 and 3.
            float[] fang = { 22f, 42f, 30f };
            foreach (var fn in new[] { "Index", "Middle", "Ring", "Pinky" })
                for (int d = 1; d <= 3; d++)
                {
                    var seg = B(s + "Hand" + fn + d);
                    var tip = B(s + "Hand" + fn + (d + 1));
                    // A segment is bent only if the next joint exists, because the next joint
                    // gives its direction.
                    if (!seg || !tip) continue;
                    Vector3 axis = (tip.position - seg.position).normalized;
                    // The bend axis is perpendicular to the finger and to the sideways vector fwd;
                    // a finger nearly parallel to fwd is left straight.
                    Vector3 curlAxis = Vector3.Cross(axis, fwd);
                    if (curlAxis.sqrMagnitude > 1e-4f)
                        seg.rotation = Quaternion.AngleAxis(fang[d - 1], curlAxis.normalized) * seg.rotation;
                }
            var up = B(s + "UpLeg"); var sh = B(s + "Leg"); var foot = B(s + "Foot");
            // The legs hang straight: knee at (±0.1, 0.51, 0) and ankle at (±0.1, 0.10, 0).
            Aim(up, sh, new Vector3(z * 0.1f, 0.51f, 0) - up.position);
            Aim(sh, foot, new Vector3(z * 0.1f, 0.10f, 0) - sh.position);
        }

        Vector3 pelvis = WEBodyPlan.PelvisAt, chest = WEBodyPlan.ChestAt, head0 = WEBodyPlan.HeadAt; // offsets de la pose de repos
        chestT = body.Chest.transform;

        // A bone follows part a, or a blend of a and b at fraction t; a pinned bone also keeps Off
        // = bone position − plan position.
        Add(B("Hips"), rb.Pelvis, null, 0, true, pelvis, B("Hips").position);       // Hips, pin
        Add(B("Spine"), rb.Pelvis, rb.Chest, 0.3f);                                 // tiers bas du tronc
        Add(B("Spine1"), rb.Pelvis, rb.Chest, 0.65f);                               // milieu du tronc
        Add(B("Spine2"), rb.Chest, null, 0);                                        // torse, au complet
        Add(B("Neck"), rb.Chest, rb.Head, 0.5f);                                    // entre torse et crâne
        Add(B("Head"), rb.Head, null, 0, !aaa, head0, B("Head").position);          // la tête, en entier — pin sauf aaa
        if (B("Head"))
        {
            // The head's up and forward are stored in head-local space, as they stand in the rest
            // pose.
            headUpL = Quaternion.Inverse(B("Head").rotation) * Vector3.up;
            headFwdL = Quaternion.Inverse(B("Head").rotation) * transform.forward;
        }

        for (int side = 0; side < 2; side++)
        {
            float z = side == 0 ? -1 : 1; string s = side == 0 ? "Left" : "Right";
            var cl = B(s + "Shoulder"); var ua = B(s + "Arm"); var fa = B(s + "ForeArm"); var ha = B(s + "Hand");
            Add(cl, rb.Chest, null, 0);  // Clavicule — sous chaque épaule
            // Each arm part gets a fresh "WE grip" child; the bind targets the grip and partBone
            // is keyed by its parent.
            Transform gU = Grip(rb.UpperArms[side]), gF = Grip(rb.Forearms[side]), gH = Grip(rb.Hands[side]);
            Add(ua, gU, null, 0);               // haut du bras
            Add(fa, gF, null, 0);               // avant-bras
            // The wrist is pinned at the rest hand point relative to WEBodyPlan.HandAt.
            Add(ha, gH, null, 0, true, WEBodyPlan.HandAt(z), new Vector3(z * 0.25f, 0.84f, 0)); // pin — le poignet
            var ra = B(s + "Arm"); var rfo = B(s + "ForeArm"); var rha = B(s + "Hand");
            // Rest data for arm IK: segment lengths L1 and L2, local positions, and HandOff
            // between the skin's rest wrist and the plan's hand.
            arms[side] = new ArmIK
            {
                Arm = ra, Fore = rfo, Hand = rha,
                GripHand = gH, GripFore = gF, Side = z,
                Clav = B(s + "Shoulder"),
                ClavLocal = B(s + "Shoulder") ? B(s + "Shoulder").localPosition : Vector3.zero,
                HandRest = rha.rotation, HandOff = new Vector3(z * 0.25f, 0.84f, 0) - WEBodyPlan.HandAt(z),
                L1 = Vector3.Distance(ra.position, rfo.position), L2 = Vector3.Distance(rfo.position, rha.position),
                ArmLocal = ra.localPosition, ForeLocal = rfo.localPosition, HandLocal = rha.localPosition,
            };
            {
                // The upper-arm and forearm directions and a bend normal (crossed with forward)
                // are stored in bone-local space; Frame stays false when they are degenerate.
                Vector3 lw = (rfo.position - ra.position).normalized, lf = (rha.position - rfo.position).normalized;
                Vector3 lk = Vector3.Cross(lw, Vector3.forward);
                if (lk.sqrMagnitude > 1e-4f && lf.sqrMagnitude > 1e-6f)
                {
                    lk.Normalize();
                    arms[side].AL = Quaternion.Inverse(ra.rotation) * lw;
                    arms[side].BL = Quaternion.Inverse(ra.rotation) * lk;
                    arms[side].FAL = Quaternion.Inverse(rfo.rotation) * lf;
                    arms[side].FBL = Quaternion.Inverse(rfo.rotation) * lk;
                    arms[side].Frame = true;
                }
                // trièdre de la paume : l'avant vers le majeur, le haut selon la normale
                List<Transform> fing = new List<Transform>();
                List<Quaternion> frest = new List<Quaternion>();
                List<Vector3> faxis = new List<Vector3>();
                List<float> fang = new List<float>();
                // The default palm normal points along −z·right.
                Vector3 pe = -z * Vector3.right; // par défaut si la main ne se lit pas
                var mid1 = B(s + "HandMiddle1"); var idx1 = B(s + "HandIndex1"); var pin1 = B(s + "HandPinky1");
                if (mid1 && idx1 && pin1 && rha)
                {
                    // nx points toward the middle knuckle and pb runs index to pinky. The cross
                    // order flips per side so both hands get a normal of the same sense, and
                    // HandFrame looks along nx with pe up.
                    Vector3 nx = (mid1.position - rha.position).normalized;
                    Vector3 pb = pin1.position - idx1.position;
                    Vector3 nz = Vector3.ProjectOnPlane(z > 0 ? Vector3.Cross(pb, nx) : Vector3.Cross(nx, pb), nx);
                    if (nx.sqrMagnitude > 0.5f && nz.sqrMagnitude > 1e-6f) { pe = nz.normalized; arms[side].HandFrame = Quaternion.LookRotation(nx, pe); arms[side].HasFrame = true; }
                }
                // Closing angles for phalanges 1–3; every thumb segment uses 14° instead.
                float[] fval = { 34f, 38f, 26f }; // fermeture par phalange
                foreach (var fn in new[] { "Index", "Middle", "Ring", "Pinky", "Thumb" })
                    for (int d = 1; d <= 3; d++)
                    {
                        var f1 = B(s + "Hand" + fn + d); var f2 = B(s + "Hand" + fn + (d + 1));
                        if (!f1 || !f2) continue;
                        Vector3 fd = (f2.position - f1.position).normalized;
                        // The thumb bends about an axis built from forward rather than from the
                        // palm normal.
                        Vector3 ax = fn == "Thumb" ? Vector3.Cross(fd, Vector3.forward) : Vector3.Cross(fd, pe);
                        if (ax.sqrMagnitude < 1e-4f) continue;
                        fing.Add(f1); frest.Add(f1.localRotation);
                        // Each axis is kept in the finger's local space so it stays valid as the
                        // hand moves.
                        faxis.Add(Quaternion.Inverse(f1.rotation) * ax.normalized);
                        fang.Add(fn == "Thumb" ? 14f : fval[d - 1]);
                    }
                arms[side].Fing = fing.ToArray(); arms[side].FingRest = frest.ToArray();
                arms[side].FingAxis = faxis.ToArray(); arms[side].FingAng = fang.ToArray();
            }
            var upw = B(s + "UpLeg"); var shw = B(s + "Leg");
            Add(upw, rb.Thighs[side], null, 0);                                     // cuisse — tout, jusqu'au genou
            Add(shw, rb.Shins[side], null, 0);                                      // tibia — tout, jusqu'au pied
            // The foot is pinned at the ankle rest point relative to WEBodyPlan.FootAt.
            Add(B(s + "Foot"), rb.Feet[side], null, 0, true, WEBodyPlan.FootAt(z), new Vector3(z * 0.1f, 0.1f, 0)); // pin — cheville
        }

        // Original renderers are hidden only after every bind exists. Refresh and Drive run once
        // before the skin is registered and marked ready.
        Collect();
        rescanAt = Time.unscaledTime + 1.5f;
        Refresh();
        Drive();
        byBody[rb] = this;
        ready = true;
        return true;
    }

    static Transform Grip(WEBone z)
    {
        // worldPositionStays false puts the grip at the bone's origin with identity local
        // rotation; its name feeds the "WE grip" check and the "WE " prefix in KeepVisible.
        var t = new GameObject("WE grip").transform; t.SetParent(z.transform, false); return t;
    }
    // attribue les parties à leur os ; `at` : où est l'os à la pose de repos,
    // `partRest` : où est la partie — l'écart est gardé
    void Add(Transform bone, WEBone a, WEBone b, float t, bool pin = false, Vector3 partRest = default, Vector3 at = default) // os du visuel, partie du perso(A, B, fraction en A), verrou de position
    {
        // partBone keeps the first visual bone bound wholly to a part; later Adds do not replace
        // it.
        if (!b && a && !partBone.ContainsKey(a.transform)) partBone[a.transform] = bone;
        Add(bone, a.transform, b ? b.transform : null, t, pin, partRest, at);
    }
    void Add(Transform bone, Transform a, Transform b, float t, bool pin = false, Vector3 partRest = default, Vector3 at = default)
    {
        if (!b && a && a.name == "WE grip" && a.parent && !partBone.ContainsKey(a.parent)) partBone[a.parent] = bone;
        // Rot keeps the bone's rest world rotation; with default arguments Off is zero.
        binds.Add(new Bind { Bone = bone, A = a, B = b, T = t, Rot = bone.rotation, Pin = pin, Off = at - partRest });
    }
    void Tape(Transform bone, Vector3 center, Vector3 axis, float radius, float width, float depth = -1f)
    {
        var mr = TapeRing(bone, center, axis, radius, width, depth);
        tapes.Add(mr);
        // The band is kept in tapes and passed to RememberTape with its ring geometry.
        RememberTape(mr, bone, center, axis, radius, width);
    }
    public static MeshRenderer TapeRing(Transform bone, Vector3 center, Vector3 axis, float radius, float width, float depth = -1f)
    {
        var go = new GameObject("Tape band");
        go.AddComponent<MeshFilter>().sharedMesh = Ring();
        var mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The ring's local Y is turned onto axis.
        go.transform.SetPositionAndRotation(center, Quaternion.FromToRotation(Vector3.up, axis.normalized));
        // Scale x is the radius and y the width; z is the depth, or the radius when depth ≤ 0.
        go.transform.localScale = new Vector3(radius, width, depth > 0 ? depth : radius);
        // worldPositionStays true keeps the band where it was placed while making it follow the
        // bone.
        go.transform.SetParent(bone, true);
        go.layer = bone.gameObject.layer;
        return mr;
    }

    // ───────────────────────────────────────────────────────
    // Masque (ou rend) les pièces d'origine du corps, sauf celles qui restent visibles
    public static void Conceal(WEBrain b, bool hide)
    {
        // Returns quietly when the brain, body or parts are missing; hide sets forceRenderingOff
        // both ways.
        var sk = b && b.Body ? b.Body.Body : null;
        if (!sk || sk.Parts == null) return;
        foreach (var p in sk.Parts)
            if (p) foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                    if (r && !KeepVisible(r.transform, p.transform)) r.forceRenderingOff = hide;
    }
    void Collect() // tout rendu qui n'est pas dans l'outillage est une pièce d'origine
    {
        foreach (var part in body.Parts) if (part)
                foreach (var r in part.GetComponentsInChildren<Renderer>(true))
                {
                    // oldSet prevents duplicates across repeated Collect calls, while old keeps
                    // insertion order.
                    if (!r || oldSet.Contains(r)) continue;
                    if (KeepVisible(r.transform, part.transform)) continue;
                    oldSet.Add(r); old.Add(r);
                    // Hidden at once only when mode > 0.
                    if (mode > 0) r.forceRenderingOff = true;
                }
    }
    // pièces qui restent visibles pour tous : médical, grenades, et l'outillage DordaLin lui-même
    static bool KeepVisible(Transform t, Transform stop)
    {
        // Walks from the renderer up to the part root, exclusive; one matching ancestor keeps it
        // visible, and the root's own name is not checked.
        for (; t && t != stop; t = t.parent)
        {
            string nm = t.name;
            if (nm.StartsWith("Bandage") || nm.StartsWith("Splint") || nm.StartsWith("Tourniquet") ||
                nm.Contains("grenade") || nm.Contains("Grenade") || t.GetComponent<WEGun>() || nm.StartsWith("WE ") ||
                nm == "Drone pack" || nm == "FPV goggles" || nm == "Controller")
                return true;
        }
        return false;
    }
    // couleur de brassard relevée sur le visuel chargé
    Color FindTape(int team)
    {
        // The first MeshRenderer in old whose shared material name starts with "Armband", but not
        // "Armband Medic", supplies the colour.
        foreach (var r in old)
        {
            var mr = r as MeshRenderer; if (!mr) continue;
            var m = mr.sharedMaterial;
            if (m && m.name.StartsWith("Armband") && !m.name.StartsWith("Armband Medic"))
                return m.color;
        }
        // Fallback: team 1 uses squad 1 and any other team uses squad 2.
        return WEFactions.Squad(team, team == 1 ? 1 : 2).Color;
    }
}
