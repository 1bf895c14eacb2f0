/*
 * Client-side replay of soldier snapshots. ClientReadSnapshot decodes each server packet, keeps a
 * smoothed offset between the server's horizon time and local Time.time, and appends one pose
 * sample per soldier to that puppet's buffer; it also applies rifle, held-item, jammer and death
 * state. Animate later samples the buffer at local time plus offset minus SoldierDelay,
 * interpolating or briefly extrapolating between two samples. It skips pose writes for far or
 * unseen puppets on mobile, hides renderers in vehicle seats, and finishes with NeckHold and
 * ClampArms. Sample positions are vehicle-local whenever a vehicle transform is set. PuppetSteps
 * turns pelvis and foot motion into footsteps, and PredictOwnShot fires the local soldier's shots
 * before the server confirms them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class WENet : MonoBehaviour
{
    void ClientReadSnapshot(byte[] data)
    {
        // Packets outside a game are dropped; snapRd is a reader reused across packets.
        if (State != WEState.InGame) return;
        var r = Reader(snapRd, data);
        uint tick = r.ReadUInt32();
        float horizon = r.ReadSingle();
        int n = r.ReadByte();
        float now = Time.time, off = horizon - now;
        // The offset snaps when uninitialised or more than 0.6 s off; otherwise it rises at 6% per
        // packet and falls at 2%, so one late packet, which lowers off, barely moves it. Example:
        // clockOffset 10, off 10.5 gives 10.03.
        if (!clockInit || Mathf.Abs(off - clockOffset) > 0.6f) { clockOffset = off; clockInit = true; }
        else clockOffset = off > clockOffset ? Mathf.Lerp(clockOffset, off, 0.06f) : Mathf.Lerp(clockOffset, off, 0.02f);
        CountTick(tick);
        // late is how far the smoothed clock sits past this packet's horizon; soldLate follows
        // rises at 25% per packet and decays at 2%.
        float late = now + clockOffset - horizon;
        soldLate = late > soldLate ? Mathf.Lerp(soldLate, late, 0.25f) : Mathf.Lerp(soldLate, late, 0.02f);
        for (int i = 0; i < n; i++)
        {
            // Flag bits as read below: 1 alive, 2 gun pose follows, 4 in vehicle, 8 rifle state
            // follows, 16 held state follows.
            ushort sid = r.ReadUInt16(); byte fl = r.ReadByte();
            Transform rideT = null; bool inV = (fl & 4) != 0;
            // The vehicle id is read whenever bit 4 is set, even for unknown puppets, so the
            // stream stays aligned.
            if (inV) { ushort vi = r.ReadUInt16(); VehPuppet vp; if (vehPuppets.TryGetValue(vi, out vp) && vp.V) rideT = vp.V.transform; }
            Vector3 root = Vec(r); int pc = r.ReadByte();
            Puppet pp; puppets.TryGetValue(sid, out pp);
            // A sample is built only for a puppet with a brain whose vehicle, if any, resolved;
            // otherwise the bytes are read and discarded.
            bool live = pp != null && pp.Brain && (!inV || rideT);
            Sample s = null;
            // The sample is seeded from the previous one so parts absent from this packet keep
            // their last pose; with no previous sample, rotations start at identity. Its size
            // follows the puppet's current PosB length.
            if (live) { int pn = pp.PosB.Length; s = NewSample(pp, pn); s.T = horizon; s.Veh = rideT; var prev = pp.Buf.Count > 0 ? pp.Buf[pp.Buf.Count - 1] : null;
                if (prev != null) { Array.Copy(prev.Pos, s.Pos, pn); Array.Copy(prev.Rot, s.Rot, pn); } else for (int k = 0; k < pn; k++) s.Rot[k] = Quaternion.identity; }
            // Parts beyond pp.Parts.Length are still read to keep the stream aligned, then
            // dropped.
            for (int k = 0; k < pc; k++) { ReadXf(r, root, out Vector3 sp, out Quaternion sr); if (s != null && k < pp.Parts.Length) { s.Pos[k] = sp; s.Rot[k] = sr; } }
            // The gun pose goes in the last slot, which Animate treats as absent while it is
            // Vector3.zero.
            if ((fl & 2) != 0) { ReadXf(r, root, out Vector3 gp, out Quaternion gr); if (s != null) { int g = s.Pos.Length - 1; s.Pos[g] = gp; s.Rot[g] = gr; } }
            // Only samples strictly newer than the last buffered one are kept, and the buffer
            // holds at most 12, the oldest being recycled.
            if (s != null) { var b = pp.Buf; if (b.Count == 0 || horizon > b[b.Count - 1].T) b.Add(s); else Recycle(pp, s); if (b.Count > 12) { var old = b[0]; b.RemoveAt(0); Recycle(pp, old); } }
            // Ammo byte maps 0..255 to 0..1, and the reload byte is divided by 20.
            if ((fl & 8) != 0) { int gi = r.ReadByte(), am = r.ReadByte(), rl = r.ReadByte();
                if (pp != null && pp.Brain) ApplyRifleState(pp, gi, am / 255f, rl / 20f, sid == mySoldierId); }
            if ((fl & 16) != 0) {
                int h = r.ReadByte();
                // Held byte: bits 0-1 slot, bit 2 throwing, bits 3-4 carry mode, bit 5 launcher,
                // bit 6 jammer, bit 7 hands up.
                if (pp != null && pp.Brain) { pp.HandsUp = (h & 0x80) != 0; ApplyHeld(pp, h & 3, (h & 4) != 0, h >> 3 & 3, (h & 32) != 0); WEDrones.SetJammer(pp.Brain, (h & 64) != 0); }
            }
            // Death is applied once: Dead is never cleared here, so a later alive flag does not
            // revive the body.
            if (live && (fl & 1) == 0 && !pp.Dead)
            {
                pp.Dead = true;
                // Each step has its own try so one failure does not skip the others; making the
                // parts kinematic keeps physics from moving the body.
                try { WEHitSound.Grunt(pp.Brain, root, true); } catch { }
                try { pp.Brain.Body.Body.Kill(); } catch { }
                try { foreach (var b in pp.Brain.Body.Body.Parts) if (b && b.Body) b.Body.isKinematic = true; } catch { }
            }
        }
    }
    /// <summary>
    /// Slot 0 is primary, 1 sidearm, 2 launcher; a missing gun falls back to the primary.
    /// </summary>
    void ApplyHeld(Puppet pp, int slot, bool throwing, int carry, bool hasLauncher)
    {
        var br = pp.Brain; var body = br.Body;
        if (!body) return;
        WEWeaponPose.SetMode(br, carry);
        // The launcher is equipped only when reported and not yet present.
        if (hasLauncher && !br.Launcher) { try { br.EquipLauncher(3); FreezeRifle(br.Launcher); } catch { } }
        // The grenade model is created or destroyed only when the throwing state changes.
        if (throwing != pp.Throwing)
        {
            pp.Throwing = throwing;
            if (throwing)
            {
                if (body.Rifle && body.Rifle.Held) body.Rifle.Stow();
                // The grenade is parented to Hands[1] at a fixed local offset and rotation.
                try { if (!pp.Grenade && body.Body && body.Body.Hands[1])
                    { pp.Grenade = DordaLin.WEGrenade.Model(body.Body.Hands[1].transform, true); pp.Grenade.localPosition = new Vector3(0f, -0.065f, 0.035f); pp.Grenade.localRotation = Quaternion.Euler(0f, 0f, 90f); } } catch { }
            }
            else if (pp.Grenade) { Destroy(pp.Grenade.gameObject); pp.Grenade = null; }
        }
        // While throwing, no gun is selected or unstowed.
        if (throwing) return;
        if (pp.HandsUp) { if (body.Rifle && body.Rifle.Held) body.Rifle.Stow(); return; }
        DordaLin.WEGun g = slot == 2 ? br.Launcher : (slot == 1 ? br.Sidearm : br.Primary);
        if (!g) g = br.Primary;
        if (!g) return;
        // Guns are swapped only when a different gun is wanted or the wanted one is stowed; the
        // previous gun is stowed first.
        if (body.Rifle != g || g.Stowed)
        {
            var old = body.Rifle;
            if (old && old != g && old.Held) old.Stow();
            if (g.Stowed) g.Unstow();
            body.Rifle = g; FreezeRifle(g); pp.Rifle = g.transform;
        }
        OnlyHeld(br, g);
    }
    /// <summary>
    /// Positions arrive as three int16 millimetre offsets from root, so ±32.767 m; 1500 gives 1.5
    /// m. Rotation is a quaternion packed in 32 bits.
    /// </summary>
    static void ReadXf(BinaryReader r, Vector3 root, out Vector3 pos, out Quaternion rot)
    {
        float x = r.ReadInt16(), y = r.ReadInt16(), z = r.ReadInt16();
        pos = root + new Vector3(x, y, z) * 0.001f;
        rot = UnpackQuat(r.ReadUInt32());
    }
    /// <summary>
    /// Limits the head's angle from the chest-relative rest pose to 55° alive or 18° dead; with a
    /// 90° gap and a 55° cap, the slerp factor 55/90 leaves it 55° from rest. The head is then
    /// shifted so its joint anchor meets the connected anchor on the chest.
    /// </summary>
    static void NeckHold(Puppet pp)
    {
        var sk = pp.Brain && pp.Brain.Body ? pp.Brain.Body.Body : null;
        if (!sk || !sk.Head || !sk.Chest || !sk.Head.Joint || sk.Head.Severed) return;
        var j = sk.Head.Joint; var ht = sk.Head.transform; var ch = sk.Chest.transform;
        Quaternion want = ch.rotation * sk.Head.RestRelative;
        float gap = Quaternion.Angle(want, ht.rotation);
        float cap = pp.Brain.Alive ? 55f : 18f;
        if (gap > cap) ht.rotation = Quaternion.Slerp(want, ht.rotation, cap / gap);
        Vector3 link = ch.TransformPoint(j.connectedAnchor);
        ht.position += link - ht.TransformPoint(j.anchor);
    }
    void Animate(Puppet pp, bool own)
    {
        if (!pp.Brain || pp.Buf.Count == 0) return;
        var b = pp.Buf;
        UpdateSoldierDelay();                                 // délai de rendu des soldats
        // Render time: server-aligned clock minus the soldier display delay.
        float now = Time.time + clockOffset - SoldierDelay, a = 0f;
        int bi = -1;
        // bi is the newest sample at or before render time, or -1 if all are in the future.
        for (int i = b.Count - 1; i >= 0; i--) if (b[i].T <= now) { bi = i; break; }
        Sample sa, sb;
        // All samples lie ahead, so the first one is held.
        if (bi < 0) { sa = sb = b[0]; }
        else if (bi >= b.Count - 1) { sb = b[b.Count - 1]; sa = b.Count > 1 ? b[b.Count - 2] : sb;
            // Past the last sample, a exceeds 1 to extrapolate. Example: sa.T 10, sb.T 10.05, now
            // 10.2 gives 1 + 0.12/0.05 = 3.4, later capped to 1.6.
            float gap = sb.T - sa.T; a = gap > 0.001f ? 1f + Mathf.Min(now - sb.T, 0.12f) / gap : 0f; if (gap <= 0.001f) sa = sb; }  // au-delà du dernier échantillon → extrapolation limitée à 0,12 s
        else { sa = b[bi]; sb = b[bi + 1]; a = Mathf.Clamp01((now - sa.T) / Mathf.Max(0.001f, sb.T - sa.T)); }
        // Samples before bi-1 are recycled, keeping one sample older than sa; bi 5 removes indices
        // 0 to 3.
        if (bi > 1) { for (int i = 0; i < bi - 1; i++) Recycle(pp, b[i]); b.RemoveRange(0, bi - 1); }
        a = Mathf.Min(a, 1.6f);
        // These are references to the sample arrays, not copies.
        pp.PosA = sa.Pos; pp.RotA = sa.Rot; pp.VehA = sa.Veh;
        pp.PosB = sb.Pos; pp.RotB = sb.Rot; pp.VehB = sb.Veh;
        pp.TimeA = sa.T; pp.TimeB = sb.T;
        // LOD mobile : soldat lointain, caché ou mort depuis un moment → pose non appliquée cette frame
        bool lite = false;
        // The LOD applies only to other players' puppets on mobile, outside vehicles and not
        // throwing.
        if (!own && Application.isMobilePlatform && !pp.VehB && !pp.WasSeated && !pp.Throwing && pp.Parts.Length != 0)
        {
            // mort depuis plus de 0,5 s : corps figé
            if (pp.Dead && (now - sb.T) > 0.5f) lite = true;
            else if (((Time.frameCount + pp.Slot) & 3) != 0 && animEyeOk && pp.Parts[0])
            {
                // Distance is checked on three frames of four, staggered by slot; 225 is 15 m
                // squared.
                var off = pp.Parts[0].position - animEye;
                if (off.sqrMagnitude > 225f)   // > 15 m
                {
                    var sk = pp.Brain.Body ? pp.Brain.Body.Body : null;
                    var sk_ = sk ? WESkin.Of(sk) : null;
                    // A puppet counts as hidden only if it has a WESkin reporting SeenNow false.
                    lite = sk_ && !sk_.SeenNow;                // peau hors champ
                    // > 40 m en mode économie : une frame sur deux selon la parité du slot
                    if (!lite && (pp.Slot & 1) == (Time.frameCount & 1)
                        && WEPotato.On) { off = pp.Parts[0].position - animEye; if (off.sqrMagnitude > 1600f) lite = true; }
                }
            }
        }
        // PuppetSteps reads Lite to silence LOD puppets.
        pp.Lite = lite;
        if (!lite)
        {
            // Parts are blended in world space, so vehicle motion between two samples is followed.
            for (int i = 0; i < pp.Parts.Length; i++) {
                var t = pp.Parts[i]; if (!t) continue;
                t.SetPositionAndRotation(Vector3.LerpUnclamped(WorldA(pp, i), WorldB(pp, i), a),
                                         Quaternion.SlerpUnclamped(RotWA(pp, i), RotWB(pp, i), a)); }
            NeckHold(pp);                                       // tête recollée au cou
        }
        bool seated = pp.VehB != null;
        var grun = pp.Brain.Body ? pp.Brain.Body.Rifle : null;
        if (grun)
        {
            if (seated && grun.enabled) grun.enabled = false;   // en siège, l'arme ne met plus à jour sa pose
            else if (!seated && !grun.enabled) grun.enabled = true;
        }
        // The own soldier's gun pose from the server is used only while seated.
        if (pp.Rifle && (!own || seated) && !lite)   // pose de l'arme reçue du serveur (zéro = absente)
        {
            int li = pp.PosB.Length - 1;
            if (pp.PosB[li] != Vector3.zero)
                pp.Rifle.SetPositionAndRotation(Vector3.LerpUnclamped(WorldA(pp, li), WorldB(pp, li), a), Quaternion.SlerpUnclamped(RotWA(pp, li), RotWB(pp, li), a));
        }
        if (pp.WasSeated && !seated && grun)
        {
            try { if (grun.Stowed) grun.Unstow(); } catch { }   // fin de siège : l'arme revient en main
        }
        // pantin en véhicule : masqué à l'arrivée en siège, réaffiché à la sortie
        bool seatedL = pp.VehB != null, houseRider = false;   // siège visible de l'extérieur : le pantin reste affiché
        // houseRider is true when the car reports the seat visible at the pelvis position.
        if (seatedL && !own && pp.Brain && pp.Brain.Body && pp.Brain.Body.Body && pp.Brain.Body.Body.Pelvis)
        { var cr = pp.VehB.GetComponent<WECar>();
          houseRider = cr && cr.SeatVisibleAt(pp.Brain.Body.Body.Pelvis.transform.position); }
        // If the seat becomes visible while renderers are hidden, they are shown again.
        if (seatedL && houseRider && pp.HiddenInCar.Count > 0)
        {
            foreach (var h in pp.HiddenInCar) if (h) h.forceRenderingOff = false;
            pp.HiddenInCar.Clear();
        }
        // Acts only on seat entry or exit; entering a visible seat hides nothing.
        if (seatedL != pp.WasSeated && pp.Brain && !(seatedL && houseRider))
        {
            if (seatedL)
            {
                // Only renderers not already forced off are recorded, so exit restores just those
                // hidden here.
                pp.HiddenInCar.Clear(); var hs = new List<Renderer>(pp.Brain.GetComponentsInChildren<Renderer>(true));
                var echo = pp.Brain.Body ? WESkin.Of(pp.Brain.Body.Body) : null;  // peau du soldat
                if (echo) hs.AddRange(echo.GetComponentsInChildren<Renderer>(true));
                if (grun) hs.AddRange(grun.GetComponentsInChildren<Renderer>(true));   // et son arme
                foreach (var r in hs) if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; pp.HiddenInCar.Add(r); }
            }
            else { foreach (var h in pp.HiddenInCar) if (h) h.forceRenderingOff = false; pp.HiddenInCar.Clear(); }
        }
        // en siège masqué : on re-masque régulièrement les renderers que le jeu a pu réactiver
        if (seatedL && !houseRider && pp.Brain && (Time.frameCount + pp.Parts.Length) % 20 == 0)
        {
            // Every 20 frames, staggered by part count, renderers switched back on are hidden and
            // recorded again.
            var skn = pp.Brain.Body ? WESkin.Of(pp.Brain.Body.Body) : null;
            foreach (var r in pp.Brain.GetComponentsInChildren<Renderer>(true))
                if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; pp.HiddenInCar.Add(r); }
            if (skn) foreach (var r in skn.GetComponentsInChildren<Renderer>(true))
                if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; pp.HiddenInCar.Add(r); }
        }
        pp.WasSeated = seatedL;
        // The own puppet gets prediction after interpolation; failures are logged, not rethrown.
        if (own) { try { var sk = pp.Brain.Body ? pp.Brain.Body.Body : null; WEPredict.Apply(pp.Brain, pp.Parts, sk && sk.Pelvis ? sk.Pelvis.transform : null, seatedL); } catch (Exception e) { Debug.LogWarning("[WE] prédiction : " + e.Message); } }
        // Runs after all pose writes so it corrects the final displayed bones.
        if (!lite) ClampArms(pp);
    }
    static void PuppetSteps(Puppet pp)   // bruits de pas des pantins
    {
        if (pp.Dead || !pp.Brain || pp.VehB) return;
        // soldat en LOD → aucun bruit
        if (pp.Lite) return;
        var sk = pp.Brain.Body ? pp.Brain.Body.Body : null;
        if (!sk || !sk.Pelvis || sk.Feet == null) return;
        Vector3 p = sk.Pelvis.transform.position;
        // Time since the previous call, clamped to 0.001..0.25 s; the first call uses the frame
        // time.
        float dt = pp.StepT > 0f ? Mathf.Clamp(Time.time - pp.StepT, 0.001f, 0.25f) : Mathf.Max(Time.deltaTime, 0.001f);
        pp.StepT = Time.time;
        // Horizontal pelvis speed in metres per second.
        float speed = Vector3.ProjectOnPlane(p - pp.LastPelvis, Vector3.up).magnitude / dt;
        // A zero LastPelvis marks the first call, whose speed is meaningless.
        bool warm = pp.LastPelvis != Vector3.zero; pp.LastPelvis = p;
        if (!warm || speed > 12f) return;   // premier échantillon, ou saut de position
        pp.StepCd -= dt;
        var wa = DordaLin.WEAudio.Instance;
        if (!wa) return;
        Vector3 ear = animEyeOk ? animEye : p;
        // 32 m cutoff, compared squared.
        if ((ear - p).sqrMagnitude > 32f * 32f) return;   // inaudible à cette distance
        for (int f = 0; f < 2; f++)
        {
            var fo = sk.Feet[f]; if (!fo) continue;
            Vector3 c = fo.transform.position;
            float gy = c.y - 0.06f;
            // Ray from 0.3 m above the foot down 1.2 m, excluding layers 2 and 8; without a hit
            // the ground is assumed 6 cm below the foot.
            if (Physics.Raycast(c + Vector3.up * 0.3f, Vector3.down, out var h, 1.2f, ~0x104, QueryTriggerInteraction.Ignore)) gy = h.point.y;
            float rise = c.y - gy;
            // Hysteresis: the foot is up above 11 cm and lands below 7.5 cm, so one contact gives
            // one step.
            if (rise > 0.11f) pp.FootUp[f] = true;
            else if (rise < 0.075f && pp.FootUp[f]) { pp.FootUp[f] = false;
                if (speed > 0.45f && pp.StepCd <= 0f) {
                    pp.StepCd = 0.18f;   // au moins 0,18 s entre deux pas
                    // band is 1 when the pelvis is under 0.75 m above the ground found under this
                    // foot, else 0.
                    float band = (p.y - gy) < 0.75f ? 1f : 0f; wa.Footstep(c, speed, band, null); } }
        }
    }
    /// <summary>Empêche chaque os de membre de s'éloigner de son parent au-delà de sa longueur réelle (tolérance 12 %).
    /// Les PosB/RotB ne sont pas touchés ; seule la position affichée est corrigée.</summary>
    static void ClampArms(Puppet pp)
    {
        // ArmP, ArmC and ArmLen are parallel arrays of parent bone, child bone and rest length.
        if (pp.ArmP == null) return;
        for (int a = 0; a < pp.ArmP.Length; a++)
        {
            var pt = pp.ArmP[a]; var ct = pp.ArmC[a];
            if (!pt || !ct) continue;
            Vector3 seg = ct.position - pt.position;
            float want = pp.ArmLen[a];
            float have = seg.magnitude;
            // tolérance 12 %
            if (have > want * 1.12f && have > 0.0001f)
            {
                // Example: want 0.3, have 0.4 exceeds 0.336, so the child moves to 0.315 m from
                // its parent.
                Vector3 fix = pt.position + seg * (want * 1.05f / have);   // ramené à 105 % de la longueur
                Vector3 push = fix - ct.position;
                ct.position = fix;
                // Only entries after this one are shifted, so a child bone must be listed after
                // the entry that moves its parent.
                for (int j = a + 1; j < pp.ArmP.Length; j++)
                    if (pp.ArmP[j] == ct && pp.ArmC[j]) pp.ArmC[j].position += push;   // l'os distal suit son coude
            }
        }
    }
    /// <summary>
    /// Converts vehicle-local sample data to world space when a vehicle is set.
    /// </summary>
    static Vector3 WorldA(Puppet pp, int i) { return pp.VehA ? pp.VehA.TransformPoint(pp.PosA[i]) : pp.PosA[i]; }
    static Vector3 WorldB(Puppet pp, int i) { return pp.VehB ? pp.VehB.TransformPoint(pp.PosB[i]) : pp.PosB[i]; }
    static Quaternion RotWA(Puppet pp, int i) { return pp.VehA ? pp.VehA.rotation * pp.RotA[i] : pp.RotA[i]; }
    static Quaternion RotWB(Puppet pp, int i) { return pp.VehB ? pp.VehB.rotation * pp.RotB[i] : pp.RotB[i]; }
    void AnimateUnused() { }
    // Tir local prédit : traçante, recul et son sans attendre le serveur.
    void PredictOwnShot()
    {
        while (predictedShots.Count > 0 && Time.time - predictedShots.Peek() > 0.8f) predictedShots.Dequeue();  // tirs prédits de plus de 0,8 s oubliés
        // Runs only for the possessed local soldier outside vehicles, with a held, loaded,
        // non-launcher gun that is not reloading.
        var bt = DordaLin.WEBattle.Instance;
        Puppet pp;
        if (!bt || mySoldierId == 0 || !puppets.TryGetValue(mySoldierId, out pp) || !pp.Brain || bt.Possessed != pp.Brain || pp.VehB) return;
        var br = pp.Brain;
        var g = br.Body ? br.Body.Rifle : null;
        if (!br.Alive || !g || g.Def == null || g.Stowed || !g.Held || g.Launcher || g.ReloadProgress > 0f || g.Loaded <= 0) return;
        if (WETouch.BlockFire || WEEmote.Holstering(br) || !WEBunker.CanFire(br.Here) || br.Body.Throwing) return;
        // Weapons without an entry in ownShotWid are never predicted.
        string wid; if (!ownShotWid.TryGetValue(g.Def.Id, out wid)) return;
        var inp = br.Input;
        // auto = maintien de la détente, semi = nouvelle pression
        bool wantsFire = g.Def.Auto && (!br.SemiAuto || !g.Def.Semi);
        // Semi-auto fires only on a trigger pull not yet served and younger than SemiPullWindow seconds.
        if (!(wantsFire ? inp.Fire : (br.TriggerPulled > predPullServed && Time.time - br.TriggerPulled < SemiPullWindow)) || Time.time < predNext) return;
        // The pull is marked served so one pull yields one semi shot.
        if (!wantsFire) predPullServed = br.TriggerPulled;
        // Shot interval is 60/Rpm with Rpm floored at 60, so at most 1 s; 600 rpm gives 0.1 s.
        predNext = Time.time + 60f / Mathf.Max(60f, g.Def.Rpm);
        predictedShots.Enqueue(Time.time);
        SetLastShot(br);
        try { g.Fired(1.0f); } catch { }
        Vector3 d = inp.AimPoint - g.Muzzle;
        // Aims at the aim point, falling back to the gun's forward when it lies within 0.1 m of
        // the muzzle.
        PlayShot(g.Muzzle, d.sqrMagnitude > 0.01f ? d.normalized : g.transform.forward, wid, true);
    }
}
