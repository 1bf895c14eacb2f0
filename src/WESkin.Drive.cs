/*
 * Keeps a character's skinned renderers in step with the brain it stands for, and poses its arms
 * each frame. Refresh reads the outfit stored for the brain and builds a text key from team,
 * squad, head, box, pk, pack, mods and nvg. It rebuilds materials or modular pieces only when that
 * key changes, then updates the tape colour, bleeding and a heat value that fades after death and
 * is pushed through one property block. Show applies a view mode (0 hides the pieces, 2 swaps in a
 * first-person body mesh and turns head pieces to shadows only) and does nothing when the mode is
 * unchanged. For that reason a rebuild sets mode to -1. Drive copies bound bone rotations, then
 * runs the two-bone arm IK in SolveArm for both arms, with IdleSafe adding a rest pose when aaa is
 * set.
 */
using UnityEngine;
using DordaLin;

public partial class WESkin : MonoBehaviour
{
    public void Refresh()
    {
        // Returns while brain or body is unset; nothing below checks them again.
        if (brain == null || body == null) return;
        if (helmetGone) KeepHelmetGone();
        // Team is clamped to 0 or 1 so it can index WEFactions.Squads; a stored outfit overrides
        // it, also clamped.
        int team = Mathf.Clamp(brain.Team, 0, 1);
        int[] look;
        int head = 0, box = 0, squad = -1, pk = 0;
        // The stored array holds, by position, team, squad, head, pk and box; without an entry
        // squad stays -1 and is inferred from the tape colour below.
        if (outfits.TryGetValue(brain, out look) && look != null) {
            team = Mathf.Clamp(look[0], 0, 1);
            squad = look[1];
            head = look[2];
            pk = look[3];
            box = look[4];
        }
        // Collect runs at most once per 2 unscaled seconds; rescanAt is moved forward before the
        // call, so a throw inside Collect still waits 2 s before the next try.
        if (rescanAt <= Time.unscaledTime) {
            rescanAt = Time.unscaledTime + 2f;
            Collect();
        }
        // d'abord, la couleur d'unité dont on vient d'habiller la tape
        Color tape = squad >= 0 ? WEFactions.Squad(team, squad).Color
                                : FindTape(team);
        // With no stored squad, the squad is chosen from the colour found on the tape, and
        // ShownSquad exposes the result.
        if (squad < 0) squad = NearestSquad(team, tape);
        ShownSquad = squad;
        string mods = aaa ? WEMods.LookCode(brain, team) : "";
        bool nvg = aaa && WENvg.Wears(brain);
        // The key changes when any of its eight parts changes; for team 1, squad 2, head 0, box 0,
        // pk 0, pack true, empty mods and nvg false it reads "1/2/0/0/0/1//False".
        string key = team + "/" + squad + "/" + head + "/"
            + box + "/" + pk + "/"
            + (pack ? 1 : 0) + "/" + mods + "/" + nvg;
        if (key != outfitKey) {
            outfitKey = key;
            if (modular) {
                try {
                    int n = WEFactions.Squads[team].Length;
                    // curLook and curNvg are set just before ApplyModular and cleared right after
                    // it returns.
                    curLook = WELook.Cached(mods);
                    curNvg = nvg;
                    // Le mesh du buste peut déjà être coupé (1re personne) : on le rend
                    // avant d'aller chercher les morceaux.
                    if (bodySmr != null && fullBody != null)
                        bodySmr.sharedMesh = fullBody;
                    // fullBody is cleared so the next Show records the newly built body mesh as
                    // the full mesh.
                    fullBody = null;
                    // head and box are split into bit fields: head bits 0-1, 4-5, 2-3 and 6-7, box
                    // bits 0-3 and 4-7; for head 37 (binary 00100101) head & 3 is 1, head >> 4 & 3
                    // is 2, head >> 2 & 3 is 1 and head >> 6 & 3 is 0.
                    ApplyModular(smrs, team, Pick(head & 3, squad, n),
                        Pick(head >> 4 & 3, squad, n), Pick(box & 15, squad, n),
                        Pick(pk, squad, n), brain.GetInstanceID(), pack,
                        out headSmr, out bodySmr, out helmSmr,
                        head >> 2 & 3, head >> 6 & 3, box >> 4 & 15);
                    curLook = null;
                    curNvg = false;
                    AaaVdv = LastVdv;
                    if (aaa) {
                        try { AttachPack(Bone("Spine2"), pack, team); }
                        catch (System.Exception ex) { UnityEngine.Debug.LogWarning("[WESkin] sac : " + ex.Message); }
                    }
                    // helmStrap is looked up by module name after each rebuild; Show and
                    // HelmetForCamera set its shadows.
                    helmStrap = FindModule(smrs, "SK_Military_Helmet1_Fastering");
                    if (aaa) {
                        try { FitTapesToOutfit(); }
                        catch (System.Exception ex) { UnityEngine.Debug.LogWarning("[WESkin] scotch ajusté : " + ex.Message); }
                    }
                    // -1 matches no view mode, so the next Show call reapplies visibility, shadows
                    // and the first-person mesh to the new pieces.
                    mode = -1;
                } catch (System.Exception e) { Debug.LogException(e); }
            } else {
                try {
                    int n = WEFactions.Squads[team].Length;
                    // In this path head is read as two 4-bit fields (bits 0-3 and 4-7), not the
                    // 2-bit fields of the modular path.
                    int hk = Pick(head & 15, squad, n);
                    int ck = Pick(head >> 4 & 15, squad, n);
                    int tk = Pick(box, squad, n);
                    int casK = Pick(pk, squad, n);
                    // The body material falls back in turn to the squad material, then to body
                    // material 0,0; the helmet material falls back to the body material.
                    Material m = MixMat(team, hk, ck, tk)
                        ?? SquadMat(team, squad) ?? BodyMat(team, 0, 0);
                    Material cas = SquadMat(team, casK) ?? m;
                    bodySmr.sharedMaterial = m;
                    if (headSmr != null) {
                        int sm = headSmr.sharedMesh != null
                            ? Mathf.Max(1, headSmr.sharedMesh.subMeshCount) : 1;
                        var mats = new Material[sm];
                        // Every head sub-mesh gets the head material except helmetSlot, which
                        // takes the helmet material only when the mesh has more than one sub-mesh;
                        // a null mesh counts as one slot.
                        for (int i = 0; i < sm; i++)
                            mats[i] = (i == helmetSlot && sm > 1) ? cas : HeadMat();
                        headSmr.sharedMaterials = mats;
                    }
                } catch (System.Exception e) { Debug.LogException(e); }
            }
        }
        // In the modular path ApplyTapeCfg runs on every Refresh, not only after a rebuild.
        if (modular) ApplyTapeCfg();
        // The tape material is swapped only when the colour changes, and one material is shared by
        // every tape renderer.
        if (tape != tapeColor) {
            tapeColor = tape;
            Material tm = TapeMat(tape);
            foreach (var t in tapes) if (t != null) t.sharedMaterial = tm;
        }
        // A Bleed failure is logged as a warning and does not stop the heat update below.
        try { Bleed(); } catch (System.Exception e) { Debug.LogWarning("[WESkin] sang : " + e.Message); }
        // à la mort, la chaleur (_WEHeat) retombe en 90 s
        float heatT = 1f;
        // deadAt holds the time of the first Refresh after death; heat falls linearly from 1 to
        // 0.2, e.g. 45 s after death gives 0.6, and Lerp holds it at 0.2 after 90 s. Coming back
        // alive resets deadAt to -1.
        if (!brain.Alive) {
            if (deadAt < 0) deadAt = Time.time;
            heatT = Mathf.Lerp(1f, 0.2f, (Time.time - deadAt) / 90f);
        } else deadAt = -1;
        // The block is pushed only when heat moves by more than 0.02, about every 2.25 s of the
        // fade. Clear drops any other values on the shared block before _WEHeat is set on all
        // pieces and tapes.
        if (Mathf.Abs(heatT - heat) > 0.02f) {
            heat = heatT;
            if (heatBlock == null) heatBlock = new MaterialPropertyBlock();
            heatBlock.Clear();
            heatBlock.SetFloat("_WEHeat", heatT);
            foreach (var r in smrs) if (r != null) r.SetPropertyBlock(heatBlock);
            foreach (var t in tapes) if (t != null) t.SetPropertyBlock(heatBlock);
        }
    }

    // Vue 1re personne : montre ou cache le casque (il garde son ombre).
    public static void HelmetForCamera(WESkeleton body, bool show)
    {
        // Acts only in view mode 2 and while the helmet has not been removed.
        WESkin s = Of(body);
        if (s == null || s.mode != 2 || s.helmetGone) return;
        // Hiding keeps the helmet and strap casting shadows, while the head tape and style
        // renderers are switched off entirely.
        var sh = show ? UnityEngine.Rendering.ShadowCastingMode.On
            : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        if (s.helmSmr != null) s.helmSmr.shadowCastingMode = sh;
        if (s.helmStrap != null) s.helmStrap.shadowCastingMode = sh;
        if (s.headTape != null) s.headTape.forceRenderingOff = !show;
        if (s.helmStyleR != null)
            foreach (var r in s.helmStyleR) if (r != null) r.forceRenderingOff = !show;
    }

    void Show(int m)
    {
        // The same mode returns at once, which is why Refresh sets mode to -1 after a rebuild.
        if (m == mode) return;
        mode = m;
        if (bodySmr != null) {
            // The first call stores the current body mesh as the full mesh so it can be put back
            // when leaving mode 2; if FpMesh returns null the full mesh stays.
            if (fullBody == null) fullBody = bodySmr.sharedMesh;
            Mesh fp = m == 2 ? FpMesh(bodySmr) : null;
            bodySmr.sharedMesh = fp != null ? fp : fullBody;
        }
        // Mode 0 hides all skinned pieces, tapes and wound renderers; any other mode shows them.
        foreach (var r in smrs) if (r != null) r.forceRenderingOff = m == 0;
        foreach (var t in tapes) if (t != null) t.forceRenderingOff = m == 0;
        foreach (var t in woundRends) if (t != null) t.forceRenderingOff = m == 0;
        if (headSmr != null) headSmr.shadowCastingMode = m == 2
            ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
            : UnityEngine.Rendering.ShadowCastingMode.On;
        if (helmSmr != null) helmSmr.shadowCastingMode = m == 2
            ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
            : UnityEngine.Rendering.ShadowCastingMode.On;
        if (helmStrap != null) helmStrap.shadowCastingMode = m == 2
            ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
            : UnityEngine.Rendering.ShadowCastingMode.On;
        AAAHeadShadow(m);
        // le scotch du casque et son style : en 3e personne seulement
        if (headTape != null) headTape.forceRenderingOff = m != 1;
        if (helmStyleR != null)
            foreach (var r in helmStyleR) if (r != null) r.forceRenderingOff = m != 1;
        // The old renderers work the other way: visible only in mode 0.
        foreach (var r in old) if (r != null) r.forceRenderingOff = m != 0;
        // KeepHelmetGone runs last, after every renderer flag above has been set.
        KeepHelmetGone();
    }

    void IdleSafe(bool arms)
    {
        // Only the first failure is logged, since idleErr is never reset here.
        try { IdleStand(arms); }
        catch (System.Exception e) {
            if (!idleErr) { idleErr = true; Debug.LogWarning("[WESkin] pose droite : " + e.Message); }
        }
    }

    // bras pendants : les deux mains bien sous les épaules (pas pendant un lancer
    // ni un ramassage)
    bool ArmsDown()
    {
        var L = Bone("LeftArm"); var R = Bone("RightArm");
        var L2 = Bone("LeftHand"); var R2 = Bone("RightHand");
        // If any of the four bones is missing, the arms count as not down.
        if (L == null || R == null || L2 == null || R2 == null) return false;
        try {
            var wb = brain != null ? brain.Body : null;
            // Errors from reading brain.Body are ignored, and the height test decides.
            if (wb != null && (wb.Throwing || wb.PickingUp)) return false;
        } catch { }
        // Each hand must sit more than 0.3 units below its arm bone; an arm at y 1.4 needs its
        // hand below 1.1.
        return L2.position.y < L.position.y - .3f
            && R2.position.y < R.position.y - .3f;
    }

    void Drive()
    {
        // Each bind takes A's rotation, slerped toward B by T when B exists, times Rot; Pin also
        // places Bone at A's position plus Off turned by A's rotation.
        for (int i = 0; i < binds.Count; i++) {
            var b = binds[i];
            if (b.Bone == null || b.A == null) continue;
            var from = b.A.rotation;
            var want = (b.B != null ? Quaternion.Slerp(from, b.B.rotation, b.T) : from) * b.Rot;
            b.Bone.rotation = want;
            if (b.Pin) b.Bone.position = b.A.position + b.A.rotation * b.Off;
        }
        if (aaa) KeepHeadLevel();
        // l'arme tenue en main (ni rangée, ni inactive)
        DordaLin.WEGun rifle = null;
        // A failure reading Body.Rifle leaves rifle null.
        try { rifle = brain != null && brain.Body != null ? brain.Body.Rifle : null; }
        catch { }
        // A rifle that is not held, is stowed or is inactive counts as no rifle.
        if (rifle != null && (!rifle.Held || rifle.Stowed
            || !rifle.isActiveAndEnabled)) rifle = null;
        // les mains sur l'arme ; sans arme, pose de repos
        if (aaa && rifle != null) IdleSafe(false);
        // The left arm (ai 0) is solved before the right; with aaa the rest pose runs before the
        // IK when armed and after it when unarmed, passing whether the arms hang down.
        for (int ai = 0; ai < 2; ai++)
            SolveArm(ref arms[ai], rifle, ai == 1);
        if (aaa && rifle == null) IdleSafe(ArmsDown());
    }

    // bras : IK à deux os (bras, avant-bras), la main posée sur l'arme ; sans arme,
    // la main garde sa pose.
    void SolveArm(ref ArmIK k, DordaLin.WEGun rifle, bool right)
    {
        // Missing bones or a segment under 1 mm skip the arm, leaving it as the animation set it.
        if (k.Arm == null || k.Fore == null || k.Hand == null || k.GripHand == null
            || k.L1 < 1e-3f || k.L2 < 1e-3f) return;
        // The hand's current rotation is the default goal, so a hand off the rifle keeps its pose.
        var goalHand = k.Hand.rotation;
        // on rend aux os leurs positions locales de repos avant de résoudre
        k.Arm.localPosition = k.ArmLocal;
        k.Fore.localPosition = k.ForeLocal;
        k.Hand.localPosition = k.HandLocal;
        if (k.Clav != null) k.Clav.localPosition = k.ClavLocal;
        // cible : la main d'origine (GripHand) plus son décalage
        Vector3 target = k.GripHand.position + k.GripHand.rotation * k.HandOff;
        float want = 0f;
        bool pin = false;
        Vector3 targetBase = target;
        if (rifle != null) {
            // main tenue seulement près de l'axe de l'arme
            var wt = rifle.transform;
            var toG = target - wt.position;
            float ahead = Vector3.Dot(toG, wt.forward);
            Vector3 lat = Vector3.ProjectOnPlane(toG, wt.forward);
            // Grip is wanted only when the target is within 0.16 of the rifle's forward axis and
            // from 0.25 behind to 0.85 ahead of its origin; 0.1 off-axis and 0.5 ahead gives 1.
            want = lat.magnitude < 0.16f && ahead > -0.25f && ahead < 0.85f ? 1f : 0f;
            // point de tenue : la poignée à droite, le soutien à gauche
            bool reloadEig = !right && rifle.ReloadProgress > 0f
                && rifle.ReloadProgress < 1f;
            // The right hand aims at the rifle origin, the left at SupportLocal taken into world
            // space.
            targetBase = right ? wt.position
                : wt.TransformPoint(rifle.SupportLocal);
            // soutien hors de portée : l'épaule pivote puis avance (1re personne),
            // puis le point de soutien recule le long de l'arme
            if (!right && k.L1 + k.L2 > 0.1f) {
                // For L1 0.3 and L2 0.28, hi is 0.5626.
                float hi = (k.L1 + k.L2) * 0.97f;   // bras presque tendu
                Vector3 w = targetBase - k.Arm.position;
                if (mode == 2 && k.Clav != null && w.magnitude > hi) {
                    var sh = Camera.main;
                    // pl goes from 0 to 1 as the camera tilts down: forward.y of -0.3 gives 0,
                    // -0.65 gives 1.
                    float pl = sh != null
                        ? Mathf.Clamp01((-sh.transform.forward.y - .3f) / .35f) : 0f;
                    float lim = 20f;
                    Vector3 ax = Vector3.Cross(k.Arm.position - k.Clav.position,
                        targetBase - k.Clav.position);
                    if (ax.sqrMagnitude > 1e-8f) {
                        var area = w.magnitude - hi;     // le manque de portée
                        // The clavicle turns 260 degrees per unit of missing reach, capped from 50
                        // degrees with a level view down to 20 looking down; 0.1 short gives 26,
                        // capped to 20 at pl 1.
                        float amt = Mathf.Clamp(area * 260f, 0f,
                            Mathf.Lerp(50f, lim, pl));
                        k.Clav.rotation = Quaternion.AngleAxis(amt,
                            ax.normalized) * k.Clav.rotation;
                        w = targetBase - k.Arm.position;
                    }
                }
                if (mode == 2 && k.Clav != null && w.magnitude > hi) {
                    var sh = Camera.main;
                    float pl = sh != null
                        ? Mathf.Clamp01((-sh.transform.forward.y - .3f) / .35f) : 0f;
                    // The clavicle slides toward the target by the remaining gap plus 1 cm, at
                    // most 0.3 with a level view and 0.06 looking down.
                    k.Clav.position += w.normalized * Mathf.Min(w.magnitude - hi + .01f,
                        Mathf.Lerp(0.3f, 0.06f, pl));
                    w = targetBase - k.Arm.position;
                }
                // Still out of reach, the support point slides back along the rifle: slack is the
                // smaller root of |w - slack·fwd| = hi, or sp when there is no root, clamped to 0
                // up to min(0.12, SupportLocal.z - 0.2).
                if (w.magnitude > hi) {
                    var fwd = rifle.transform.forward;
                    float sp = Vector3.Dot(w, fwd);
                    float c = w.sqrMagnitude - hi * hi;
                    var slack = sp * sp - c >= 0 ? sp - Mathf.Sqrt(sp * sp - c)
                        : sp;
                    targetBase -= fwd * Mathf.Clamp(slack, 0f,
                        Mathf.Min(0.12f, Mathf.Max(0f, rifle.SupportLocal.z - .2f)));
                }
            }
            // The hand is pinned unless it is the left hand mid-reload or the rifle is a Launcher;
            // pinning forces want to 1 whatever the axis test gave.
            if (!reloadEig && !rifle.Launcher) { pin = true; want = 1f; }
        }
        // Grip moves toward want at 6 per second, so a full change takes about 1/6 s.
        k.Grip = Mathf.MoveTowards(k.Grip, want, Time.deltaTime * 6f);
        if (k.Grip > 1e-3f && rifle != null) {
            var wt = rifle.transform;
            Vector3 fw, up;
            // orientation voulue de la main, dans le repère de l'arme
            if (right) {
                fw = (wt.forward * 0.7f - wt.up * 0.7f).normalized;
                up = -wt.right;
            } else {
                fw = (wt.forward * 0.55f + wt.right * 0.65f + wt.up * 0.15f).normalized;
                up = (wt.up * 0.75f + wt.right * 0.45f).normalized;
            }
            // repère de la main : mesuré, sinon paume vers le bas
            Quaternion frame = k.HasFrame ? k.HandFrame
                : Quaternion.LookRotation(Vector3.down, new Vector3(-k.Side, 0f, 0f));
            // The desired frame times the inverse of the hand's measured frame, times its rest
            // rotation, lines the hand's own axes up with fw and up.
            Quaternion goal = Quaternion.LookRotation(fw.normalized, up.normalized) * Quaternion.Inverse(frame)
                * k.HandRest;
            goalHand = Quaternion.Slerp(goalHand, goal, k.Grip);
            // The pinned target sits 7.5 cm back along fw and 2 cm (right) or 4.5 cm (left) below
            // along up, blended by Grip, or taken fully in mode 2.
            if (pin) target = Vector3.Lerp(target,
                targetBase - fw * 0.075f
                    - up * (right ? 0.02f : 0.045f),
                Mathf.Max(k.Grip, mode == 2 ? 1f : 0f));
        }
        // journal de mise au point (capture), toutes les 2 s
        bool logArm = false;
        // Logs only the left hand in mode 2 with capture on and a rifle, at most every 2 unscaled
        // seconds; logArm makes the end-of-solve log go with it.
        if (!right && mode == 2 && WECapture.On && rifle != null
            && Time.unscaledTime >= nextArmLog) {
            nextArmLog = Time.unscaledTime + 2f;
            logArm = true;
            UnityEngine.Debug.Log("[WE] main gauche : arme=" + rifle.name
                + " pin=" + pin + " grip=" + k.Grip.ToString("0.00")
                + " portée=" + (k.L1 + k.L2).ToString("0.00")
                + " épaule->arme=" + (targetBase - k.Arm.position).magnitude.ToString("0.00")
                + " main->arme=" + (target - targetBase).magnitude.ToString("0.00")
                + " support=" + rifle.SupportLocal.ToString("F3")
                + " recharge=" + rifle.ReloadProgress.ToString("0.00")
                + " doigts=" + (k.Fing != null ? k.Fing.Length : -1)
                + " repère=" + k.HasFrame
                + " paume=" + (k.HasFrame
                    ? (k.Hand.rotation * Quaternion.Inverse(k.HandRest) * (k.HandFrame * Vector3.up)).ToString("F2")
                    : "-")
                + " doigts->" + (k.HasFrame
                    ? (k.Hand.rotation * Quaternion.Inverse(k.HandRest) * (k.HandFrame * Vector3.forward)).ToString("F2")
                    : "-")
                + " arme avant=" + rifle.transform.forward.ToString("F2")
                + " haut=" + rifle.transform.up.ToString("F2"));
        }
        // cible hors de portée : la clavicule pivote, puis avance en 1re personne
        Vector3 s = k.Arm.position;
        Vector3 d = target - s;
        float L = k.L1 + k.L2;
        // Beyond 93% of reach the clavicle turns 160 degrees per unit of gap, at most 32.
        if (k.Clav && d.magnitude > L * 0.93f) {
            var ax = Vector3.Cross(s - k.Clav.position, target - k.Clav.position);
            if (ax.sqrMagnitude > 1e-8f) {
                float amt = Mathf.Clamp((d.magnitude - L * 0.93f) * 160f, 0f, 32f);
                k.Clav.rotation = Quaternion.AngleAxis(amt, ax.normalized) * k.Clav.rotation;
                s = k.Arm.position;
                d = target - s;
            }
        }
        // In mode 2 with a pinned hand the clavicle also slides, by at most 0.2, to bring the
        // target within 98% of reach.
        if (mode == 2 && pin && k.Clav && d.magnitude > L * 0.98f) {
            k.Clav.position += d.normalized * Mathf.Min(d.magnitude - L * 0.98f, 0.2f);
            s = k.Arm.position;
            d = target - s;
        }
        // dist is clamped so a triangle exists: from |L1 - L2| + 2 mm up to L1 + L2 - 2 mm.
        float dist = Mathf.Clamp(d.magnitude, Mathf.Abs(k.L1 - k.L2) + 2e-3f, k.L1 + k.L2 - 2e-3f);
        // A target on the shoulder stops here, leaving hand rotation and fingers as they were.
        if (d.sqrMagnitude < 1e-8f) return;
        var dir = d.normalized;
        // pôle du coude : sous l'avant-bras d'origine, écarté du buste
        var elbow = (k.GripFore != null
            ? k.GripFore.position + k.GripFore.up * 0.145f
            : s + Vector3.down) + (chestT != null
                ? -chestT.up * 0.08f + chestT.right * k.Side * 0.06f
                : Vector3.zero);
        // In mode 2 the elbow pole is fixed 1 unit below the shoulder and 0.45 out to the side.
        if (mode == 2 && chestT != null)
            elbow = s + Vector3.down * 1.0f + chestT.right * k.Side * 0.45f
                - chestT.forward * 0.05f;
        // The pole is projected onto the plane across dir; if degenerate, straight down is used,
        // and if that is also degenerate the arm is left unsolved.
        var pv = Vector3.ProjectOnPlane(elbow - s, dir);
        if (pv.sqrMagnitude < 1e-6f)
            pv = Vector3.ProjectOnPlane(Vector3.down, dir);
        if (pv.sqrMagnitude < 1e-6f) return;
        pv.Normalize();
        // Law of cosines: p1 is the distance along dir to the foot of the elbow, h its offset; L1
        // 0.3, L2 0.3 and dist 0.4 give p1 0.2 and h about 0.224.
        float p1 = (k.L1 * k.L1 + dist * dist - k.L2 * k.L2) / (2 * dist);
        float h = Mathf.Sqrt(Mathf.Max(0, k.L1 * k.L1 - p1 * p1));
        Vector3 joint = s + dir * p1 + pv * h;
        Vector3 bend = Vector3.Cross((joint - s).normalized, -pv);
        // With a known bone frame each bone is aimed with bend as its up, undoing the rest axes
        // AL/BL and FAL/FBL; otherwise the smallest turn is applied and twist is kept.
        if (k.Frame && bend.sqrMagnitude > 1e-6f
            && (target - joint).sqrMagnitude > 1e-8f) {
            // repère des os connu : bras et avant-bras orientés dans le plan de flexion
            bend.Normalize();
            k.Arm.rotation = Quaternion.LookRotation((joint - s).normalized, bend)
                * Quaternion.Inverse(Quaternion.LookRotation(k.AL, k.BL));
            k.Fore.rotation = Quaternion.LookRotation((target - k.Fore.position).normalized, bend)
                * Quaternion.Inverse(Quaternion.LookRotation(k.FAL, k.FBL));
        } else {
            var aFwd = k.Fore.position - s;
            if (aFwd.sqrMagnitude > 1e-8f)
                k.Arm.rotation = Quaternion.FromToRotation(aFwd, joint - s) * k.Arm.rotation;
            var fFwd = k.Hand.position - k.Fore.position;
            var hDir = target - k.Fore.position;
            if (fFwd.sqrMagnitude > 1e-8f && hDir.sqrMagnitude > 1e-8f)
                k.Fore.rotation = Quaternion.FromToRotation(fFwd, hDir) * k.Fore.rotation;
        }
        // The hand rotation is set after both parent bones so their turns do not change it.
        k.Hand.rotation = goalHand;
        // main tenue : alignée sur l'arme
        if (rifle != null && pin && k.Grip > 0.5f) AlignHand(k, rifle.transform, right);
        if (logArm) {
            UnityEngine.Debug.Log("[WE] main gauche (fin) : main->cible="
                + (k.Hand.position - target).magnitude.ToString("0.000")
                + " main->garde-main=" + (k.Hand.position - targetBase).magnitude.ToString("0.000")
                + " épaule->main=" + (k.Hand.position - k.Arm.position).magnitude.ToString("0.000")
                + " pin=" + pin
                + " voulu doigts=" + (k.Hand.rotation * Quaternion.Inverse(k.HandRest) * (k.HandFrame * Vector3.forward)).ToString("F2")
                + " paume=" + (k.Hand.rotation * Quaternion.Inverse(k.HandRest) * (k.HandFrame * Vector3.up)).ToString("F2")
                + " arme droite=" + (rifle != null ? rifle.transform.right.ToString("F2") : "-"));
        }
        // Each finger curls from its rest by FingAng times Grip around FingAxis; with no rifle it
        // returns to rest.
        if (k.Fing != null) {
            float clenche = rifle != null ? k.Grip : 0f;
            for (int f = 0; f < k.Fing.Length; f++)
                if (k.Fing[f]) k.Fing[f].localRotation = k.FingRest[f]
                    * Quaternion.AngleAxis(k.FingAng[f] * clenche, k.FingAxis[f]);
        }
    }
}
