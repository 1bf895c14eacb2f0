/*
 * Runs both ends of the coop link: the host turns client input packets into commands, and clients
 * rebuild and show the world the host sends. On the host, HostReadInput finds the sender's
 * connection by UDP address or token, and HostApplyInputInner decodes the packet into a WEInput,
 * stamping actions with client-reported ages, before storing it as the player's pending command.
 * Host shots go out as message 106 with weapon and shooter id, or as 107 with only the muzzle, and
 * PlayShot replays them with sound, flash, suppression and a local impact that can report hits
 * back as message 56. Clients build frozen puppets from queued buffers in ClientBattle, and
 * snapshots drive them through ApplyRifleState and the packed transforms of WriteXf and PackQuat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using DordaLin;

/// <summary>
/// Coop multijoueur par commandes : l'hôte simule. Les clients envoient des actions,
/// l'hôte les joue sur leur soldat, puis diffuse un instantané compact du monde.
/// </summary>
public partial class WENet : MonoBehaviour
{
    /// <summary>Applique l'état de l'arme d'un instantané à un soldat distant : tirs (compteur modulo 256)
    /// et progression/durée de recharge. Shots&lt;0 = premier instantané, pas de tir rejoué.</summary>
    static void ApplyRifleState(Puppet pp, int shots, float progress, float duration, bool own)
    {
        // Without a brain, body or rifle there is nothing to mirror, and the whole state update is
        // skipped.
        var rifle = (pp.Brain && pp.Brain.Body) ? pp.Brain.Body.Rifle : null;
        if (!rifle) return;
        // Shot replay is skipped for the first snapshot and for the local player's own soldier;
        // the counter is still recorded below.
        if (pp.Shots >= 0 && !own)
        {
            // The shot counter wraps at 256. For example, a previous value of 254 and a new value
            // of 2 give (2-254+256)&255 = 4, and the loop below then fires only 3 times.
            int n = (shots - pp.Shots + 256) & 255;
            for (int k = 0; k < Mathf.Min(n, 3); k++) { try { rifle.Fired(1f); } catch { } }
        }
        pp.Shots = shots;
        // A change from reloading to not reloading marks the moment the local reload ended.
        bool curR = rifle.ReloadProgress > 0f;
        if (pp.RlWas && !curR) pp.RlEnd = Time.time;
        pp.RlWas = curR;
        // Juste après la fin locale d'une recharge, un instantané en retard ne doit pas la rouvrir.
        bool hysteresis = Time.time > pp.RlEnd - 0.1f && Time.time - pp.RlEnd < 0.9f && progress > 0.35f;
        if (progress > 0.01f && duration > 0.1f && rifle.ReloadProgress <= 0f && !hysteresis)
        {
            // With progress 0.4 and duration 2.5, RlEnd becomes now+1.5 and the reload start is
            // backdated by 1 s, so the rifle's own progress reads 0.4. RifleFields must run before
            // the two field handles are used; if either is null, the reload is not mirrored.
            pp.RlEnd = Time.time + (1f - progress) * duration;
            RifleFields();
            try { if (fReloadStart != null && fReloadDur != null) { fReloadDur.SetValue(rifle, duration); fReloadStart.SetValue(rifle, Time.time - progress * duration); } } catch { }
        }
    }

    /// <summary>
    /// Stores the position relative to root in millimetres as three shorts, which limits it to
    /// about ±32.767 m per axis. The 4-byte packed rotation follows, for 10 bytes in all.
    /// </summary>
    static void WriteXf(System.IO.BinaryWriter w, Vector3 root, Vector3 pos, Quaternion rot)
    {
        Vector3 p = (pos - root) * 1000f;
        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(p.x), -32767, 32767));
        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(p.y), -32767, 32767));
        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(p.z), -32767, 32767));
        w.Write(PackQuat(rot));
    }
    static float QC(Quaternion q, int i) { return i == 0 ? q.x : i == 1 ? q.y : i == 2 ? q.z : q.w; }
    /// <summary>
    /// Uses smallest-three packing. The top 2 bits hold the index of the largest-magnitude
    /// component, and the other three take 10 bits each at shifts 20, 10 and 0.
    /// </summary>
    static uint PackQuat(Quaternion q)
    {
        int i = 0;
        // On ties the earlier index wins.
        for (int k = 1; k < 4; k++) if (Mathf.Abs(QC(q, k)) > Mathf.Abs(QC(q, i))) i = k;
        // Flipping all components keeps the largest one positive, because q and -q are the same
        // rotation, so its sign never has to be stored.
        float sgn = QC(q, i) < 0 ? -1f : 1f;
        uint p = (uint)i << 30; int sh = 20;
        for (int k = 0; k < 4; k++)
        {
            if (k == i) continue;
            // The three remaining components lie within ±1/√2. Scaling by √2 maps them to [-1,1]
            // and then to 0..1023; for the identity rotation, i=3 and each field holds 512.
            uint v = (uint)Mathf.Clamp(Mathf.RoundToInt((QC(q, k) * sgn * 1.4142135f * 0.5f + 0.5f) * 1023f), 0, 1023);
            p |= v << sh; sh -= 10;
        }
        return p;
    }
    static Quaternion UnpackQuat(uint p)
    {
        int i = (int)(p >> 30);
        float[] c = new float[4];
        int sh = 20; float sumSq = 0f;
        for (int k = 0; k < 4; k++)
        {
            if (k == i) continue;
            // This reverses the packing: a field goes back to [-1,1], then is divided by √2.
            float v = ((p >> sh) & 1023u) / 1023f * 2f - 1f;
            v /= 1.4142135f;
            c[k] = v;
            sumSq += v * v;
            sh -= 10;
        }
        // The dropped component is rebuilt from unit length. Max guards against quantisation
        // pushing sumSq above 1, and the result is only exact for a normalised input.
        c[i] = Mathf.Sqrt(Mathf.Max(0f, 1f - sumSq));
        return new Quaternion(c[0], c[1], c[2], c[3]);
    }

    void OnShotFired(Vector3 muzzle, WESoldierBody shooter)
    {
        // Only the host in game broadcasts shots.
        if (!IsHost || State != WEState.InGame) return;
        // The event counts as this shooter's rifle only if the muzzle lies within √2.5 ≈ 1.58 m of
        // it. Otherwise message 107 carries just the position.
        if (shooter && shooter.Rifle && (shooter.Rifle.Muzzle - muzzle).sqrMagnitude < 2.5f)
        {
            var gun = shooter.Rifle;
            Vector3 dir = gun.transform.forward;
            // Falls back to "ak74" when the gun has no definition, and sid stays 0 when the brain
            // has no network id.
            string wid = gun.Def != null ? gun.Def.Id : "ak74";
            ushort sid = 0;
            var brain = shooter.GetComponent<WEBrain>();
            if (brain) idOf.TryGetValue(brain, out sid);
            // The "~" prefix marks a silenced shot, and PlayShot strips it again.
            if (WEMods.Silenced(brain, wid)) wid = "~" + wid;
            Broadcast(106, w => { Vec(w, muzzle); Vec(w, dir); w.Write(wid); w.Write(sid); });
            return;
        }
        Broadcast(107, w => Vec(w, muzzle));
    }
    static void SetLastShot(WEBrain b)
    {
        try
        {
            // The setter is looked up once through reflection, non-public included, then cached.
            // Any failure is silently ignored.
            if (lastShotSetter == null) lastShotSetter = typeof(WEBrain).GetProperty("LastShotTime").GetSetMethod(true);
            lastShotSetter.Invoke(b, new object[] { Time.time });
        }
        catch { }
    }
    public static void VehicleShot(Vector3 muzzle, Vector3 dir, string weapon)
    {
        if (!I || !IsHost) return;
        // Vehicle shots carry shooter id 0. A listen host also plays the shot itself, while a
        // dedicated host does not.
        I.Broadcast(106, w => { Vec(w, muzzle); Vec(w, dir); w.Write(weapon); w.Write((ushort)0); });
        if (!Dedicated) PlayShot(muzzle, dir, weapon);
    }
    static void PlayShot(Vector3 muzzle, Vector3 dir, string weapon, bool mine = false)
    {
        bool silenced = weapon != null && weapon.StartsWith("~");
        // baseId keeps the real weapon for pitch and visual effects, while weapon may be swapped
        // for a silenced-sound id.
        string baseId = silenced ? weapon.Substring(1) : weapon;
        if (silenced) weapon = WEMods.SilencedSound(baseId);
        var vw = WEVehKind.WeaponOf(weapon);
        if (vw != null) { try { WEVehFx.Shot(muzzle, dir, vw); } catch { } }
        // Lookup order is vehicle weapon, then the weapon list, then "ak74".
        var def = vw ?? WEWeaponList.Get(weapon) ?? WEWeaponList.Get("ak74");
        if (def == null) return;
        // RPG : roquette visuelle côté client
        if (IsClient && def.Id == "rpg7") { try { WERocket.FireVisual(def.Kit, muzzle + dir.normalized * 0.4f, dir); } catch { } }
        // son du modèle d'arme (version silencieuse si besoin)
        try
        {
            var clip = WEGunSounds.ShotOf(def, UnityEngine.Random.Range(0, 64));
            // The silenced clip is used only for non-vehicle weapons, and the normal clip is kept
            // when no silenced clip exists.
            if (silenced && vw == null) clip = WESounds.SilencedClip(WEWeaponList.Get(baseId) ?? def) ?? clip;
            // Loudness is scaled by the weapon level only when a clip was found.
            if (WEAudio.Instance) WEAudio.Instance.Gunshot(muzzle, def.Sound, def.Loudness * (clip ? WEGunSounds.LevelOf(def) : 1f), 1, vw != null ? 1f : WESounds.PitchOf(WEWeaponList.Get(baseId) ?? def, silenced), clip);
        } catch { }
        // flash de bouche, puis suppression + impact local côté client
        var shooter = WEShotFx.Instance;
        if (shooter)
        {
            var evM = muzzle; var evDir = dir;
            if (mine)
            {
                // tir perso : le VFX part du canon visuel (aligné sur la trace locale), pas du canon simulé
                var myBrain = MySoldier;
                var g = (myBrain && myBrain.Body) ? myBrain.Body.Rifle : null;
                if (g && WEKinView.FlashPoint(g, out var km, out var kd)) { evM = km; evDir = kd; }
            }
            // When WEVfx.Muzzle returns false, the fallback flash uses the simulated muzzle, not
            // the visual one.
            if (!WEVfx.Muzzle(evM, evDir, silenced ? (WEWeaponList.Get(baseId) ?? def) : def, silenced)) shooter.Flash(muzzle, dir, 1f, def.Suppressed);
            Vector3 far = muzzle + dir * 300f;
            // The ray starts 0.3 m past the muzzle, reaches up to 300 m, skips layer 2 (Unity's
            // Ignore Raycast) and ignores triggers. far becomes the hit point, or the 300 m end
            // when nothing is hit.
            bool hasImpact = Physics.Raycast(muzzle + dir * 0.3f, dir, out RaycastHit hit, 300f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            if (hasImpact) far = hit.point;
            if (IsClient) { try { WESuppress.Shot(muzzle, far, mine); } catch { } }
            if (hasImpact && IsClient) LocalImpact(hit, dir, mine);
        }
    }
    /// <summary>Impact local immédiat côté client : frappe sur le corps touché (sauf mon propre mannequin),
    /// sinon VFX d'impact. Mon tir sur un autre soldat envoie aussi à l'hôte le point touché.</summary>
    static void LocalImpact(RaycastHit hit, Vector3 dir, bool own = false)
    {
        try
        {
            var zone = WEShotQuery.ZoneOf(hit.collider);
            var b = WEBattle.Instance;
            // A body strike needs a hit zone and a battle host. Otherwise the surface impact VFX
            // plays, with WEShotFx as the fallback.
            if (zone && b && b.Host)
            {
                // Compares the zone's owner with my puppet's body so the local player's own
                // mannequin is never struck.
                bool mineHit = I && I.mySoldierId != 0 && I.puppets.TryGetValue(I.mySoldierId, out var mp)
                    && mp.Brain && mp.Brain.Body && zone.Owner == mp.Brain.Body.Body;
                if (!mineHit)
                    b.Host.Strike(null, zone, hit.point, hit.normal, dir, 1200f, true);
                // mon tir sur un autre soldat : point touché envoyé à l'hôte, relatif à l'os
                if (!mineHit && own && I && I.server != null && zone.Owner
                    && I.puppetOf.TryGetValue(zone.Owner, out ushort victim))
                {
                    // The hit point is made relative to the bone and sent in millimetres clamped
                    // to ±32000, with victim id and zone index (0..255) first. puppetOf is filled
                    // in CreatePuppet.
                    var loc = zone.transform.InverseTransformPoint(hit.point);
                    ushort victimId = victim; int zi = zone.Index;
                    I.Send(I.server, 56, w =>
                    {
                        w.Write(victimId); w.Write((byte)Mathf.Clamp(zi, 0, 255));
                        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(loc.x * 1000f), -32000, 32000));
                        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(loc.y * 1000f), -32000, 32000));
                        w.Write((short)Mathf.Clamp(Mathf.RoundToInt(loc.z * 1000f), -32000, 32000));
                    });
                }
            }
            else if (!WEVfx.Impact(hit, dir, true) && WEShotFx.Instance)
                WEShotFx.Instance.Impact(hit, dir);
        }
        catch { }
    }

    static void PlayExplosion(Vector3 at)
    {
        // A mortar impact gets a threefold explosion effect and its own boom, and skips the
        // generic explosion sound.
        bool mortar = WEMortar.IsMortar(at);
        if (WEShotFx.Instance) WEShotFx.Instance.Explosion(at, mortar ? 3f : 1f);
        if (mortar) { WEMortar.Boom(at); return; }
        if (WEAudio.Instance) WEAudio.Instance.Explosion(at, false);
    }
    void HostReadInput(IPEndPoint from, byte[] data)
    {
        // The token is the int32 at bytes 5..8, so shorter packets are dropped.
        if (data.Length < 9) return;
        int tok = BitConverter.ToInt32(data, 5);
        WEConn conn = null;
        lock (conns)
        {
            // The sender is matched by UDP address first, under the conns lock.
            foreach (var c in conns) if (c.Udp != null && c.Udp.Equals(from)) { conn = c; break; }
            if (conn == null || conn.Token != tok)
            {
                conn = null;
                // If the address is unknown or its token differs, the search falls back to open
                // connections with a player and the same token. A known but changed address is
                // then rebound.
                foreach (var c in conns)
                    if (c.Token == tok && c.Player != null && !c.Closed) { conn = c; break; }
                if (conn != null && conn.Udp != null && !conn.Udp.Equals(from))
                {
                    Debug.Log("[WE] " + conn.Player.Name + " : nouvelle adresse UDP (commandes), rattaché");
                    conn.Udp = from;
                }
            }
        }
        // Checked again because the match may have failed or belong to another token.
        if (conn == null || conn.Player == null || conn.Token != tok) return;
        // LastIn uses unscaled time, so pausing or slow motion does not affect it.
        conn.UdpIn++; conn.LastIn = Time.unscaledTime;
        HostApplyInput(conn, data);
    }
    void HostApplyInput(WEConn c, byte[] data)
    {
        if (data.Length < 5 || c.Player == null) return;
        long sw0 = System.Diagnostics.Stopwatch.GetTimestamp();
        try { HostApplyInputInner(c, data); }
        finally { PerfInputMs += (System.Diagnostics.Stopwatch.GetTimestamp() - sw0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency; }
    }
    void HostApplyInputInner(WEConn c, byte[] data)
    {
        BinaryReader r = Reader(inRd, data);
        uint seq = r.ReadUInt32(); r.ReadInt32();
        var p = c.Player;
        // Duplicates and older packets are dropped only within 1000 of the last sequence. With
        // LastSeq 5000, seq 4990 is dropped but seq 3 is accepted, as a restart or wrap.
        if (seq <= p.LastSeq && (p.LastSeq - seq) < 1000u) return;
        p.LastSeq = seq;
        WEInput i = default;
        i.Move = Vec(r); i.AimPoint = Vec(r);
        ushort bits = r.ReadUInt16();
        i.Run = (bits & 1) != 0; i.Crouch = (bits & 2) != 0; i.Aim = (bits & 4) != 0;
        i.Fire = (bits & 8) != 0; i.Reload = (bits & 16) != 0; i.PickUp = (bits & 32) != 0;
        i.Drag = (bits & 64) != 0; i.FirstPerson = (bits & 128) != 0;
        i.Throw = (bits & 256) != 0; i.Jump = (bits & 512) != 0; i.Brake = (bits & 1024) != 0;
        // Bit 13 (lean +1) wins over bit 12 (lean -1). Bit 11 is kept on the player as semi-auto
        // rather than on the command.
        i.Lean = (bits & (1 << 13)) != 0 ? 1f : (bits & (1 << 12)) != 0 ? -1f : 0f;
        i.Surrender = (bits & (1 << 14)) != 0;
        p.SemiAuto = (bits & (1 << 11)) != 0;
        i.Weapon = r.ReadSByte(); i.Throttle = r.ReadSingle(); i.Steer = r.ReadSingle();
        i.SeatTo = r.ReadByte();
        // Âges des actions annoncés par le client (émission → arrivée hôte).
        float recvT = Time.time;
        // inAges is a shared buffer that is overwritten on each packet and needs at least 7 slots:
        // six action ages, then the trigger age.
        float[] eAge = inAges;
        for (int k = 0; k < 6; k++) eAge[k] = r.ReadSingle();
        eAge[6] = r.ReadSingle();
        // compteurs d'actions discrètes : le premier reçu initialise, ensuite tout changement
        // déclenche l'action avec un instant latence-compensé
        for (int k = 0; k < 7; k++)
        {
            byte cnt = r.ReadByte();
            if (!p.ActInit) p.ActCount[k] = cnt;
            else if (cnt != p.ActCount[k]) { p.ActCount[k] = cnt; p.ActStamp[k] = Age(recvT, eAge[k]); }
        }
        p.ActInit = true;
        i.UseAt = p.ActStamp[0]; i.SeatAt = p.ActStamp[1]; i.BandageAt = p.ActStamp[2];
        i.InjectAt = p.ActStamp[3]; i.MedicAt = p.ActStamp[4]; i.RestAt = p.ActStamp[5];
        // TriggerPulled only ever moves forward in time.
        if (p.ActStamp[6] > p.TriggerPulled) p.TriggerPulled = p.ActStamp[6];
        // An optional hit hint carries target id, body part index and a local offset in
        // millimetres.
        if (r.ReadByte() != 0)
        {
            ushort tid = r.ReadUInt16(); int tz = r.ReadByte();
            Vector3 loc = new Vector3(r.ReadInt16(), r.ReadInt16(), r.ReadInt16()) * 0.001f;
            if (brainOf.TryGetValue(tid, out var tb) && tb && tb.Body && tb.Body.Body
                && tz < tb.Body.Body.Parts.Count)
            {
                var part = tb.Body.Body.Parts[tz];
                if (part)
                {
                    var w = part.transform.TransformPoint(loc);
                    // The hint replaces AimPoint only within 4 m (16 = 4²) of the sent aim point.
                    if ((w - i.AimPoint).sqrMagnitude < 16f) i.AimPoint = w;
                }
            }
        }
        byte dflags = r.ReadByte();
        // Bit 1 means a drone is present and bit 2 means boost. Bit 4 (acro) only counts when a
        // drone is present.
        p.HasDrone = (dflags & 1) != 0; p.DroneBoost = (dflags & 2) != 0;
        if (p.HasDrone)
        {
            p.DroneYaw = r.ReadSingle(); p.DronePitch = r.ReadSingle(); p.DroneStick = Vec(r);
        }
        p.DroneAcro = p.HasDrone && (dflags & 4) != 0;
        if (p.DroneAcro)
        {
            p.DroneThr = r.ReadSingle();
            p.DroneAtt = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
        // The fields from here on are optional and read only if bytes remain: carry byte, eye
        // position (12 bytes), then 7 counter bytes.
        if (r.BaseStream.Position < r.BaseStream.Length) p.Carry = r.ReadByte();
        if ((r.BaseStream.Length - r.BaseStream.Position) >= 12) { Vector3 ve = Vec(r); if (p.Soldier) { p.Soldier.ViewEye = ve; p.Soldier.ViewEyeAt = Time.time; } }
        // Applied on every packet, using the previous Carry when this packet had none.
        if (p.Soldier) WEWeaponPose.SetMode(p.Soldier, p.Carry);
        if ((r.BaseStream.Length - r.BaseStream.Position) >= 7)
        {
            bool seen = p.OneInit;
            for (int k = 0; k < 5; k++)
            {
                byte cnt = r.ReadByte();
                // A counter change counts as one press and overrides the held bit for reload,
                // pickup, drag, throw and jump. Before the first block, the bit values are kept.
                if (seen) { bool on = cnt != p.OneCount[k]; if (k == 0) i.Reload = on; else if (k == 1) i.PickUp = on; else if (k == 2) i.Drag = on; else if (k == 3) i.Throw = on; else i.Jump = on; }
                p.OneCount[k] = cnt;
            }
            byte wcnt = r.ReadByte(); sbyte wsel = r.ReadSByte();
            // Weapon 0 means no switch, and only a changed weapon counter applies the selection.
            if (seen) i.Weapon = wcnt != p.WeapCount ? wsel : (sbyte)0;
            p.WeapCount = wcnt; p.OneInit = true;
        }
        // S'il a pressé et relâché le bouton entre deux tops, le dernier état ne porte plus le front : on le
        // transporte depuis la commande encore en attente.
        if (p.HasInput)
        {
            i.Reload |= p.Pending.Reload; i.PickUp |= p.Pending.PickUp; i.Drag |= p.Pending.Drag; i.Throw |= p.Pending.Throw; i.Jump |= p.Pending.Jump;
            // idem pour le changement d'arme
            if (i.Weapon == 0) i.Weapon = p.Pending.Weapon;
        }
        // The command is passed through WEAntiCheat.Sanitize before it is stored.
        WEAntiCheat.Sanitize(p, ref i);
        p.Pending = i; p.HasInput = true;
    }
    /// <summary>
    /// A negative age means no time was reported and becomes -100, far in the past.
    /// </summary>
    static float Age(float now, float age) { return age < 0f ? -100f : (now - age); }
    void ClientBattle(WEBattle d)
    {
        FirstPersonView(d);
        // Each queued buffer is parsed separately; a failing one is logged and skipped without
        // blocking the rest.
        while (pendingSpawns.Count > 0)
        {
            var buf = pendingSpawns.Dequeue();
            try { CreatePuppet(d, new BinaryReader(new MemoryStream(buf))); } catch (Exception e) { Debug.LogException(e); }
        }
        while (pendingVehicles.Count > 0)
        {
            var buf = pendingVehicles.Dequeue();
            try { CreateVehicle(new BinaryReader(new MemoryStream(buf))); } catch (Exception e) { Debug.LogException(e); }
        }
        AnimateVehicles();
        // Digs stay queued until the trench field is active.
        if (pendingDigs.Count > 0 && WETrenchField.Active)
        {
            foreach (var ring in pendingDigs) WETrenchField.Dig(ring[0], ring[1]);
            pendingDigs.Clear();
        }
        while (pendingDrones.Count > 0)
        {
            var buf = pendingDrones.Dequeue();
            try { CreateDrone(new BinaryReader(new MemoryStream(buf))); } catch (Exception e) { Debug.LogException(e); }
        }
        // The camera position is captured before animating puppets, and animEyeOk records whether
        // a main camera exists.
        var cam = Camera.main; animEyeOk = cam;
        if (cam) animEye = cam.transform.position;
        foreach (var kv in puppets) { Animate(kv.Value, kv.Key == mySoldierId); PuppetSteps(kv.Value); }
        // drone : lancement (X), puis actions du drone piloté (clic, X)
        if (server != null && d.Possessed && mySoldierId != 0)
        {
            // andee is true while my drone exists and its camera is busy. Message 22 then sends 1
            // for launch plus drone kind, 2 for a click, and 3 for X while piloting.
            bool andee = (bool)myDrone && WEDroneCam.Busy;
            if (!andee && WETouch.GetKeyDown(KeyCode.X))
            {
                if (d.Possessed.Duty == WEBrain.Role.Operator || WEDrones.HasKit(d.Possessed))
                {
                    int lk = WEDrones.LaunchKind();
                    Send(server, 22, w => { w.Write((byte)1); w.Write((byte)lk); });
                }
            }
            else if (andee && WETouch.GetMouseButtonDown(0))
                Send(server, 22, w => w.Write((byte)2));
            else if (andee && WETouch.GetKeyDown(KeyCode.X))
                Send(server, 22, w => w.Write((byte)3));
        }
        // Re-possesses my puppet whenever it is alive, not already possessed, and the game is
        // playing.
        if (mySoldierId != 0 && puppets.TryGetValue(mySoldierId, out var mine)
            && mine.Brain && !mine.Dead && d.Possessed != mine.Brain
            && WEGameState.Current == WEGameState.State.Playing) d.Possess(mine.Brain);
    }
    void CreatePuppet(WEBattle d, System.IO.BinaryReader r)
    {
        ushort id = r.ReadUInt16(); int teamIdx = r.ReadByte();
        byte roleB = r.ReadByte();
        var role = (WEBrain.Role)roleB;
        string prim = r.ReadString(), side = r.ReadString(), nm = r.ReadString();
        int owner = r.ReadInt32();
        Vector3 pos = Vec(r);
        int fs = r.ReadByte(), fv = r.ReadByte(), fm = r.ReadByte(), face = r.ReadByte();
        // The inventory byte is optional: bit 8 marks night vision worn and bit 16 shows a
        // parachute.
        int inv = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : 0;
        // A duplicate id is ignored after its record has been read.
        if (puppets.ContainsKey(id)) return;
        // The soldier limit is raised to 999 before spawning.
        d.MaxSoldiers = 999;
        var brain = d.Spawn(teamIdx, pos, role);
        if (!brain) return;
        try { brain.Equip(prim, side, 2); } catch { }
        brain.name = nm;
        // fs 255 leaves the default faction appearance.
        if (fs != 255) WEFactions.Apply(brain, teamIdx, fs, fv, fm, face);
        try { WENvg.SetWorn(brain, (inv & 8) != 0); } catch { }
        try { if ((inv & 16) != 0) WEChute.Show(brain, 0); } catch { }
        Freeze(brain);
        var bones = brain.Body.Body.Parts;
        var pp = new Puppet { Brain = brain, OwnerId = owner, Parts = new Transform[bones.Count] };
        // The Parts array mirrors the bone list one to one, with null for missing bones.
        for (int k = 0; k < bones.Count; k++) pp.Parts[k] = bones[k] ? bones[k].transform : null;
        pp.Rifle = brain.Body.Rifle ? brain.Body.Rifle.transform : null;
        try
        {
            var sk = brain.Body.Body;
            var ap = new List<Transform>(); var ac = new List<Transform>(); var al = new List<float>();
            for (int s = 0; s < 2; s++)
            {
                Transform[] ch = { sk.Chest ? sk.Chest.transform : null, sk.UpperArms[s] ? sk.UpperArms[s].transform : null, sk.Forearms[s] ? sk.Forearms[s].transform : null, sk.Hands[s] ? sk.Hands[s].transform : null };
                // For each side, the chain chest→upper arm→forearm→hand is stored as parent/child
                // pairs with their current length. Only pairs with both ends present are kept, so
                // there are at most 6.
                for (int a = 0; a < 3; a++) if (ch[a] && ch[a + 1]) { ap.Add(ch[a]); ac.Add(ch[a + 1]); al.Add(Vector3.Distance(ch[a].position, ch[a + 1].position)); }
            }
            pp.ArmP = ap.ToArray(); pp.ArmC = ac.ToArray(); pp.ArmLen = al.ToArray();
        }
        catch { }
        // The arrays get one slot more than the bone count.
        int slots = pp.Parts.Length + 1;
        pp.PosA = new Vector3[slots]; pp.PosB = new Vector3[slots]; pp.RotA = new Quaternion[slots]; pp.RotB = new Quaternion[slots];
        puppets[id] = pp;
        if (brain.Body && brain.Body.Body) puppetOf[brain.Body.Body] = id;
        if (owner == MyId)
        {
            // Changing to a new own soldier id clears the own shot ids and predicted shots.
            if (mySoldierId != id) { ownShotWid.Clear(); predictedShots.Clear(); }
            mySoldierId = id;
        }
    }
    static void Freeze(WEBrain b)
    {
        b.enabled = false;
        if (b.Body) b.Body.enabled = false;
        // The search includes inactive children, so every rigidbody becomes kinematic and puppets
        // move only when code sets them.
        foreach (var rb in b.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.None; }
        foreach (var ag in b.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true)) ag.enabled = false;
        // armes du pion : physique figée aussi
        FreezeRifle(b.Primary); FreezeRifle(b.Sidearm);
        if (b.Body) FreezeRifle(b.Body.Rifle);
    }
    static void FreezeRifle(WEGun r)
    {
        if (!r) return;
        foreach (var rb in r.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
    }
    void DestroyPuppet(Puppet pp)
    {
        var br = pp.Brain;
        // Weapons not parented under the brain are destroyed separately, while child weapons go
        // with the brain's object.
        if (br.Primary && !br.Primary.transform.IsChildOf(br.transform)) Destroy(br.Primary.gameObject);
        if (br.Sidearm && !br.Sidearm.transform.IsChildOf(br.transform)) Destroy(br.Sidearm.gameObject);
        Destroy(br.gameObject);
    }
}
