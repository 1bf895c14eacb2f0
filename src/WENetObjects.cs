using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DordaLin;

public partial class WENet
{
    /// <summary>Positions and rotations of vehicles and drones, every tick.</summary>
    private void SendVehicleSnapshots()
    {
        if (vehId.Count == 0 && droneId.Count == 0) return;

        MemoryStream ms = new MemoryStream(vehBuf);
        BinaryWriter w = new BinaryWriter(ms);
        w.Write((byte)11);
        w.Write(tick);
        w.Write((byte)0); // vehicle count, patched below
        w.Write(Time.time);
        // Capped by size: entries past the cap are left out of this packet.
        int vc = 0;
        foreach (KeyValuePair<WEVehicle, ushort> e in vehId)
        {
            WEVehicle v = e.Key;
            if (!v) continue;
            if (ms.Position > 1060) break;
            w.Write(e.Value);
            Vector3 vp = v.transform.position;
            Quaternion vr = v.transform.rotation;
            if (v.Body && !v.Body.isKinematic)
            {
                // The body pose is pushed forward from the last physics step to frame time, by at
                // most 0.04 s.
                float dt = Mathf.Clamp(Time.time - Time.fixedTime, 0f, 0.04f);
                vp = v.Body.position + v.Body.velocity * dt;
                Vector3 av = v.Body.angularVelocity;
                // A near-zero spin is not normalised; the body rotation is used as is.
                vr = av.sqrMagnitude > 1e-6f
                    ? Quaternion.AngleAxis(av.magnitude * dt * Mathf.Rad2Deg, av.normalized) * v.Body.rotation
                    : v.Body.rotation;
            }
            Vec(w, vp);
            w.Write(PackQuat(vr));
            WEGunMount vg = v.Gun;
            WECar wc = v as WECar;
            w.Write(wc ? wc.TurretYaw : (vg != null ? vg.Yaw : 0f));
            w.Write(wc ? wc.TurretPitch : (vg != null ? vg.Pitch : 0f));
            w.Write(v.Wrecked);
            // Steering is rounded and clamped to -127..127 so it fits an sbyte.
            w.Write((sbyte)Mathf.Clamp(Mathf.RoundToInt(v.Steer), -127, 127));
            vc++;
        }
        // Byte 0 is the type, bytes 1-4 the tick and byte 5 the vehicle count. The count is
        // patched here once it is known.
        vehBuf[5] = (byte)vc;
        // Drones, after the cars (own count byte): id, pos Vec, quat.
        w.Write((byte)0); // drone count, patched below
        int dn = 0;
        // This is the offset of the drone count byte just written, recorded so it can be patched
        // after the loop.
        long dCountAt = ms.Position - 1;
        foreach (KeyValuePair<WEDrone, ushort> e in droneId)
        {
            WEDrone d = e.Key;
            if (!d || ms.Position > 1076) continue;
            w.Write(e.Value);
            Vec(w, d.transform.position);
            w.Write(PackQuat(d.transform.rotation));
            dn++;
        }
        vehBuf[(int)dCountAt] = (byte)dn;
        int vLen = (int)ms.Position;
        // Same packet to every client: UDP, plus the reliable channel until UDP is acked.
        lock (conns)
            foreach (WEConn c in conns)
            {
                if (c.Player == null || c.Closed) continue;
                if (c.Udp != null) SendUdp(c.Udp, vehBuf, vLen);
                if (!c.UdpAck)
                {
                    // The lambda gets its own copy because vehBuf is overwritten on every tick.
                    byte[] copy = new byte[vLen];
                    Buffer.BlockCopy(vehBuf, 0, copy, 0, vLen);
                    Send(c, 112, x => x.Write(copy));
                }
            }
    }

    private void ScanDrones()
    {
        // Destroyed or no longer flying: tell clients.
        List<WEDrone> gone = new List<WEDrone>();
        // Gone drones are gathered first because a Dictionary cannot be changed while it is
        // enumerated.
        foreach (KeyValuePair<WEDrone, ushort> e in droneId)
            if (!e.Key || !e.Key.Flying) gone.Add(e.Key);
        foreach (WEDrone d in gone)
        {
            ushort id = droneId[d];
            droneId.Remove(d);
            Broadcast(131, w => w.Write(id));
        }
        // New ones, announced so clients can build a puppet.
        foreach (WEDrone d in new List<WEDrone>(WEDrone.All))
            if (d && d.Flying && !droneId.ContainsKey(d))
            {
                ushort id = nextDroneId++;
                droneId[d] = id;
                WEDrone dd = d;
                Broadcast(130, w => WriteDroneSpawn(w, id, dd));
                UnityEngine.Debug.Log("[WE] drone réseau " + id + " : pilote " + (d.Pilot ? d.Pilot.name : "-") + ", type " + WEDrones.KindOf(d));
            }
        // Kind, re-sent once a second: a drone can be re-skinned in place.
        if (Time.unscaledTime >= nextDroneKind)
        {
            nextDroneKind = Time.unscaledTime + 1f;
            foreach (KeyValuePair<WEDrone, ushort> e in droneId)
                if (e.Key)
                {
                    ushort kid = e.Value;
                    byte kk = (byte)WEDrones.KindOf(e.Key);
                    Broadcast(132, w => { w.Write(kid); w.Write(kk); });
                }
        }
    }

    /// <summary>DroneNew payload: everything the puppet is built from.</summary>
    private void WriteDroneSpawn(BinaryWriter w, ushort id, WEDrone dd)
    {
        ushort pilot = 0;
        // With no soldier id the pilot stays 0, which the client reads as no pilot.
        if (dd.Pilot) idOf.TryGetValue(dd.Pilot, out pilot);
        w.Write(id);
        w.Write(pilot);
        Vec(w, dd.transform.position);
        w.Write(dd.Yaw); // heading
        w.Write((byte)WEDrones.KindOf(dd));
    }

    /// <summary>The drone this client is flying, if any.</summary>
    public static WEDrone MyDrone => I ? I.myDrone : null;

    public static void Request22(byte act)
    {
        // This does anything only when a server connection exists.
        if (I && I.server != null)
            I.Send(I.server, 22, w => w.Write(act));
    }

    /// <summary>Creates the drone puppet locally; if I am its pilot it becomes my drone.</summary>
    private void CreateDrone(BinaryReader r)
    {
        ushort id = r.ReadUInt16();
        ushort pilotId = r.ReadUInt16();
        Vector3 pos = Vec(r);
        float yaw = r.ReadSingle();
        // A repeated announcement is ignored once its fields have been read.
        if (dronePuppets.ContainsKey(id)) return;

        Puppet pp;
        puppets.TryGetValue(pilotId, out pp);
        bool mine = pilotId != 0 && pilotId == mySoldierId;
        // The kind byte is read only if the payload still has bytes; otherwise kind 0 is used.
        int kind = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : 0;
        WEDrone d = WEDrone.Launch(pp != null ? pp.Brain : null, pos, yaw, mine, pos);
        if (!d) return;
        WEDrones.SetKind(d, kind);
        WEDrones.TrackPuppet(d);
        DronePuppet dp = new DronePuppet
        {
            D = d, Mine = mine,
            PosA = pos, PosB = pos, RotA = d.transform.rotation, RotB = d.transform.rotation,
        };
        dronePuppets[id] = dp;
        if (mine)
        {
            myDrone = d;
            WEDrones.Park(d, true);
            WEBattle bt = WEBattle.Instance;
            if (bt && bt.Notice != null) bt.Notice("Drone deployed - press CONNECT to fly it from your tablet");
        }
        else d.enabled = false; // puppet: the transform is the network's decision
    }

    /// <summary>Delay before my own drone's object goes once it is removed.</summary>
    const float DroneFadeSec = 1.2f;

    private void RemoveDrone(ushort id)
    {
        DronePuppet dp;
        if (!dronePuppets.TryGetValue(id, out dp)) return;
        dronePuppets.Remove(id);
        if (dp.D)
        {
            if (dp.Mine && dp.D.Flying) dp.D.Fall("signal lost");
            // My own drone lingers for DroneFadeSec; other puppets go at once.
            UnityEngine.Object.Destroy(dp.D.gameObject, dp.Mine ? DroneFadeSec : 0f);
        }
        if (dp.Mine) myDrone = null;
    }

    /// <summary>Per-frame: drone puppets (interpolated, plus the local
    /// controller for my own drone).</summary>
    private void AnimateDrones()
    {
        foreach (DronePuppet dp in dronePuppets.Values)
        {
            // A negative TimeB means no snapshot has arrived yet.
            if (!dp.D || dp.TimeB < 0f) continue;
            float span = Mathf.Max(0.02f, dp.TimeB - dp.TimeA);
            // Playback runs one interval behind: at TimeB the puppet shows PosA and reaches PosB
            // one span later. With TimeA 1.00 and TimeB 1.05, at 1.075 tt is 0.5.
            float tt = Mathf.Clamp01((Time.time - dp.TimeB) / span);
            if (dp.Mine && WEFpv.LocalAcro(dp.D, out Quaternion q, out float th))
            {
                // The position eases at rate 4 toward the interpolated point, about 6% per frame
                // at 60 fps, while the rotation comes from the local controller.
                dp.D.transform.position = Vector3.Lerp(dp.D.transform.position,
                    Vector3.Lerp(dp.PosA, dp.PosB, tt), 1f - Mathf.Exp(-Time.deltaTime * 4f));
                dp.D.transform.rotation = q;
            }
            else dp.D.transform.SetPositionAndRotation(
                Vector3.Lerp(dp.PosA, dp.PosB, tt), Quaternion.Slerp(dp.RotA, dp.RotB, tt));
        }
    }

    /// <summary>Spawns a local puppet for what the server just announced. Kind
    /// picks WHICH puppet - tank, buggy or a gallery vehicle. Each puppet's
    /// physics are switched off: the snapshots are the truth of where it is.</summary>
    private void CreateVehicle(BinaryReader r)
    {
        ushort id = r.ReadUInt16();
        string kind = r.ReadString();
        int team = r.ReadSByte();
        Vector3 pos = Vec(r);
        Quaternion rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        // A repeated id is ignored. With an unknown kind no puppet is made, and later snapshots
        // for that id are skipped.
        if (vehPuppets.ContainsKey(id)) return;
        WEVehicle v = null;
        switch (kind)
        {
            case "WEBtr": v = WEVehicle.Create<WEBtr>(pos, rot, team); break;
            case "WEBuggy": v = WEVehicle.Create<WEBuggy>(pos, rot, team); break;
            default:
                if (WEVehKind.All.Exists(k => k.Id == kind))
                    v = WECar.Spawn(kind, pos, rot, team, true);
                break;
        }
        if (!v) return;
        // Puppet: no Rigidbody ticking of its own - kinematic, interpolation off.
        foreach (Rigidbody b in v.GetComponentsInChildren<Rigidbody>(true))
        {
            b.isKinematic = true;
            b.interpolation = RigidbodyInterpolation.None;
        }
        vehPuppets[id] = new VehPuppet { V = v, PosA = pos, PosB = pos, RotA = rot, RotB = rot };
    }

    /// <summary>Cars and drones from one packet; a bad packet only logs a warning.</summary>
    private void ClientReadVehicles(byte[] data)
    {
        // Untrusted vehicle coordinates must never take the network loop down.
        try { ClientReadObjects(data); }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[WE] objets : " + e.Message); }
    }

    private void ClientReadObjects(byte[] data)
    {
        if (State != WEState.InGame) return;
        BinaryReader rv = Reader(objRd, data);
        rv.ReadUInt32(); // tick
        int n = rv.ReadByte();
        float sent = rv.ReadSingle();
        float now = Time.time;
        for (int k = 0; k < n; k++)
        {
            ushort id = rv.ReadUInt16();
            Vector3 pos = Vec(rv);
            Quaternion rot = UnpackQuat(rv.ReadUInt32());
            float yaw = rv.ReadSingle();
            float pitch = rv.ReadSingle();
            bool wrecked = rv.ReadBoolean();
            sbyte steerQ = rv.ReadSByte();
            VehPuppet p;
            // The id and all fields are read before this check, so skipping an unknown or
            // destroyed puppet keeps the reader aligned on the next entry.
            if (!vehPuppets.TryGetValue(id, out p) || !p.V) continue;
            if (wrecked && !p.V.Wrecked)
            {
                // A car runs its own wreck routine; other vehicles just take the flag.
                WECar wc = p.V as WECar;
                if (wc) wc.Wreck(); else p.V.Wrecked = true;
            }
            // The first snapshot sets both ends to the same pose.
            p.PosA = p.TimeB < 0f ? pos : p.PosB;
            p.RotA = p.TimeB < 0f ? rot : p.RotB;
            p.YawA = p.TimeB < 0f ? yaw : p.YawB;
            p.PitchA = p.TimeB < 0f ? pitch : p.PitchB;
            p.TimeA = p.TimeB < 0f ? now : p.TimeB; // first snapshot has no prior: rest where spawned
            p.TimeB = now;
            p.PosB = pos; p.RotB = rot; p.YawB = yaw; p.PitchB = pitch;
            // Buffer snapshots for a render clock that trails real time.
            float kept = p.LastT;
            // The A/B pair above has already taken this entry; only the sample buffer and the
            // lateness estimate reject repeated or older send times.
            if (kept >= 0f && sent <= kept) continue; // stale or duplicate packet
            p.LastT = sent; p.Buf.Add(new VehSample { T = sent, Pos = pos, Rot = rot, Yaw = yaw, Pitch = pitch, Steer = steerQ });
            // Smoothed lateness of the snapshots: rises fast, falls slowly.
            float off = Time.time + clockOffset - sent;
            // The estimate rises by 25% of the gap and falls by 2%. From 0.1, an off of 0.3 gives
            // 0.15, while an off of 0 gives 0.098.
            vehLate = off > vehLate ? Mathf.Lerp(vehLate, off, 0.25f) : Mathf.Lerp(vehLate, off, 0.02f);
            // Only the newest 40 samples are kept.
            if (p.Buf.Count > 40)
                p.Buf.RemoveRange(0, p.Buf.Count - 40);
        }
        // The drone section is optional.
        if (rv.BaseStream.Position >= rv.BaseStream.Length) return; // no drone section
        // Drones, same packet: interpolated between the two latest states.
        int dn = rv.ReadByte();
        for (int k = 0; k < dn; k++)
        {
            ushort id = rv.ReadUInt16();
            Vector3 pos = Vec(rv);
            Quaternion rot = UnpackQuat(rv.ReadUInt32());
            DronePuppet p;
            // All of the entry is read before the check, so an unknown id still leaves the stream
            // on the next drone.
            if (!dronePuppets.TryGetValue(id, out p) || !p.D) continue;
            p.PosA = p.TimeB < 0f ? pos : p.PosB;
            p.RotA = p.TimeB < 0f ? rot : p.RotB;
            p.TimeA = p.TimeB < 0f ? now : p.TimeB;
            p.TimeB = now;
            p.PosB = pos; p.RotB = rot;
        }
    }

    /// <summary>Render clock for vehicle puppets: server time minus the smoothed
    /// lateness plus a margin, clamped to 0.16-0.4 s; computed once per frame.</summary>
    private float VehClock()
    {
        // AnimateVehicles calls this once per puppet. Caching per frame keeps the clock from
        // advancing more than once a frame.
        if (vehRtFrame == Time.frameCount) return vehRt;
        vehRtFrame = Time.frameCount;
        // A lateness of 0.05 gives 0.16 (raised to the floor), 0.2 gives 0.26, and 0.5 is held at
        // 0.4.
        float lag = Mathf.Clamp(vehLate + 0.06f, 0.16f, 0.4f);
        float target = Time.time + clockOffset - lag;
        // Re-anchors on a real jump, otherwise eases the rate toward the target.
        if (!vehRtSet || Mathf.Abs(target - vehRt) > 0.35f)
        {
            vehRt = target; vehRtSet = true;
        }
        else
        {
            // The error is measured after this frame's normal advance. At 60 fps about 3% of it is
            // corrected per frame.
            float err = target - vehRt - Time.deltaTime;
            vehRt += Time.deltaTime + err * Mathf.Min(1f, Time.deltaTime * 2f);
        }
        return vehRt;
    }

    private void AnimateVehicles()
    {
        foreach (VehPuppet p in vehPuppets.Values)
        {
            if (!p.V || p.TimeB < 0f || p.Buf.Count == 0) continue;
            List<VehSample> b = p.Buf;
            // Render between the two samples either side of the lag clock.
            float rt = VehClock();
            int i0 = -1;
            for (int k = b.Count - 1; k >= 0; k--)
                if (b[k].T <= rt) { i0 = k; break; }
            VehSample a, c;
            float f;
            // When the clock is older than every sample, the oldest sample is held.
            if (i0 < 0) { a = c = b[0]; f = 0f; }
            else if (i0 >= b.Count - 1)
            {
                // Past the newest sample: extrapolate along the last two, for at
                // most a quarter second.
                c = b[b.Count - 1];
                a = (b.Count > 1) ? b[b.Count - 2] : c;
                float dt = c.T - a.T;
                // When f is above 1 the pose is extrapolated. With a.T 1.0, c.T 1.1 and rt 1.15, f
                // is 1.5; the overrun is capped at 0.25 s.
                f = (dt > 0.001f) ? 1f + Mathf.Min(rt - c.T, 0.25f) / dt : 0f;
                if (dt <= 0.001f) a = c;
            }
            else { a = b[i0]; c = b[i0 + 1]; f = Mathf.Clamp01((rt - a.T) / Mathf.Max(0.001f, c.T - a.T)); }
            // Samples before i0-1 are dropped, so at least one sample older than the render clock
            // always remains.
            if (i0 > 1) b.RemoveRange(0, i0 - 1); // drop samples no longer needed
            Vector3 tp = Vector3.LerpUnclamped(a.Pos, c.Pos, f);
            Quaternion tr = Quaternion.SlerpUnclamped(a.Rot, c.Rot, f);
            // Re-anchor on any real jump instead of dragging the body along.
            if (!p.Smooth || (p.SPos - tp).sqrMagnitude > 25f)
            {
                p.SPos = tp; p.SRot = tr; p.Smooth = true;
            }
            // My own vehicle eases in faster than the others.
            float lambda = MyVehicle == p.V.transform ? 16f : 12f;
            // This is frame-rate independent. At 60 fps it is about 18% per frame for rate 12 and
            // 23% for rate 16.
            float prx = 1f - Mathf.Exp(-Time.deltaTime * lambda);
            p.SPos = Vector3.Lerp(p.SPos, tp, prx);
            p.SRot = Quaternion.Slerp(p.SRot, tr, prx);
            Vector3 pos = p.SPos; Quaternion rot = p.SRot;
            p.V.transform.SetPositionAndRotation(pos, rot);
            // Steering, interpolated with the pose.
            SteerOf[p.V] = Mathf.Lerp(a.Steer, c.Steer, Mathf.Clamp01(f));
            WECar wc = p.V as WECar;
            if (wc && wc.Armed)
                wc.SetTurret(Mathf.LerpAngle(a.Yaw, c.Yaw, f), Mathf.Lerp(a.Pitch, c.Pitch, f));
            else if (wc && wc.Kind != null && wc.Kind.Heli)
                wc.RotorFromNet(c.Pitch); // heli: the pitch slot carries the rotor
            WEGunMount g = p.V.Gun;
            if (g == null) continue;
            // Gun mount follows the snapshot yaw+pitch.
            float yaw = Mathf.LerpAngle(a.Yaw, c.Yaw, f);
            float pitch = Mathf.Lerp(a.Pitch, c.Pitch, f);
            if (g.Turret) g.Turret.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The pitch is negated because a positive Euler X turns the barrel down in Unity.
            if (g.Cradle) g.Cradle.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
        }
    }

    // ---- Soldiers: announcements (reliable) + per-tick poses -----

    /// <summary>Announces new soldiers to the clients and tells them about gone ones.</summary>
    private void ScanSoldiers()
    {
        // Gone soldiers (already destroyed): tell clients.
        List<WEBrain> gone = new List<WEBrain>();
        // Collected first; the dictionaries are changed only after enumeration.
        foreach (KeyValuePair<WEBrain, ushort> e in idOf)
            if (!e.Key) gone.Add(e.Key);
        foreach (WEBrain b in gone)
        {
            ushort id = idOf[b];
            idOf.Remove(b);
            brainOf.Remove(id);
            Broadcast(105, w => w.Write(id));
        }
        // New soldiers with a body.
        foreach (WEBrain b in new List<WEBrain>(WEBrain.All))
            if (b && b.Body && b.Body.Body && !idOf.ContainsKey(b))
            {
                ushort id = nextSoldierId++;
                // Id 0 means "none" (no pilot on a drone, on foot in a vehicle), so soldier ids
                // skip it when the counter wraps.
                if (nextSoldierId == 0) nextSoldierId = 1;
                idOf[b] = id;
                brainOf[id] = b;
                Broadcast(104, w => WriteSpawn(w, id, b));
            }
    }

    private void WriteSpawn(BinaryWriter w, ushort id, WEBrain b)
    {
        int si = -1;
        WEPlayer player = null;
        foreach (WEPlayer p in Players)
            if (p.Soldier == b) { si = p.Id; player = p; }
        w.Write(id);
        // The team is clamped to 0..1 so it fits its byte.
        w.Write((byte)Mathf.Clamp(b.Team, 0, 1));
        w.Write((byte)b.Duty);
        w.Write(b.Primary ? b.Primary.Def.Id : "ak74");
        w.Write(b.Sidearm ? b.Sidearm.Def.Id : "g17");
        w.Write(b.name);
        // A bot gets -1; if several players matched, the last one wins.
        w.Write(si);
        WEBone torso = b.Body.Body.Pelvis;
        Vec(w, torso ? torso.transform.position : b.transform.position);
        // Squad, then the player's outfit (zeros for bots).
        int sq = botSquad.TryGetValue(b, out int bsq) ? bsq : 255;
        w.Write((byte)(player != null ? player.Squad : sq));
        w.Write((byte)(player != null ? player.Jacket : 0));
        w.Write((byte)(player != null ? player.Helmet : 0));
        w.Write((byte)(player != null ? player.Vest : 0));
        w.Write((byte)(player != null ? player.Gear : 0));
    }

    /// <summary>Sends one built snapshot packet to a client.</summary>
    private void DeliverSnap(WEConn c, int len)
    {
        if (c.Udp != null) SendUdp(c.Udp, snapBuf, len);
        if (!c.UdpAck)
        {
            // Reliable fallback until this client's UDP path is acknowledged.
            byte[] copy = new byte[len];
            Buffer.BlockCopy(snapBuf, 0, copy, 0, len);
            Send(c, 112, w => w.Write(copy));
        }
    }

    private void SendSnapshots()
    {
        tick++;
        // The stream is rebuilt whenever blockBuf has grown past it.
        if (blockMs == null || blockMs.Capacity < blockBuf.Length)
        { blockMs = new MemoryStream(blockBuf, 0, blockBuf.Length, true, true); blockW = new BinaryWriter(blockMs); }
        blockMs.Position = 0;
        blocks.Clear();
        // Serialise each soldier once, into a block; clients only copy theirs.
        foreach (KeyValuePair<WEBrain, ushort> e in idOf)
        {
            WEBrain b = e.Key;
            if (!b || !b.Body || !b.Body.Body) continue; // no body to send
            // This keeps at least 600 bytes free before each soldier. The buffer doubles, the
            // written bytes are copied over, and the write position is restored.
            if (blockMs.Position > blockBuf.Length - 600)
            {
                byte[] n = new byte[blockBuf.Length * 2];
                Buffer.BlockCopy(blockBuf, 0, n, 0, (int)blockMs.Position);
                long at = blockMs.Position;
                blockBuf = n; blockMs = new MemoryStream(blockBuf, 0, blockBuf.Length, true, true); blockW = new BinaryWriter(blockMs);
                blockMs.Position = at;
            }
            int off = (int)blockMs.Position;
            WriteSoldier(blockW, e.Value, b);
            WEBone pelvis = b.Body.Body.Pelvis;
            blocks.Add(new SoldierBlock { Id = e.Value, At = pelvis ? pelvis.transform.position : b.transform.position, Off = off, Len = (int)blockMs.Position - off });
        }

        // Per client: soldiers within 70 m every tick, the rest every 3rd.
        lock (conns)
            foreach (WEConn c in conns)
            {
                if (c.Player == null || c.Closed) continue;
                Vector3 sp = c.Player.Soldier ? c.Player.Soldier.transform.position : Vector3.zero;
                bool play = c.Player.Soldier != null;
                // Split into packets that stay under the UDP datagram size.
                MemoryStream ms = new MemoryStream(snapBuf);
                BinaryWriter w = new BinaryWriter(ms);
                BeginSnap(w);
                int kept = 0;
                foreach (SoldierBlock bl in blocks)
                {
                    // The (tick + id) % 3 test staggers far soldiers over three ticks; for example
                    // tick 10 and id 2 give 12, so that one is sent. A client with no soldier gets
                    // every soldier on every tick.
                    if (play && (tick + bl.Id) % 3 != 0 && (bl.At - sp).sqrMagnitude > 70f * 70f)
                        continue;
                    // A full packet is sent before this block would pass 1100 bytes or 250
                    // soldiers; then the buffer restarts with a fresh header.
                    if (ms.Position + bl.Len > 1100 || kept >= 250) // under the datagram MTU
                    {
                        FinishSnap(w, kept);
                        DeliverSnap(c, (int)ms.Position);
                        ms.Position = 0; BeginSnap(w); kept = 0;
                    }
                    Buffer.BlockCopy(blockBuf, bl.Off, snapBuf, (int)ms.Position, bl.Len);
                    ms.Position += bl.Len; kept++;
                }
                // When nothing is kept, this client gets no soldier packet this tick.
                if (kept > 0)
                {
                    FinishSnap(w, kept);
                    DeliverSnap(c, (int)ms.Position);
                }
            }
    }

    private void BeginSnap(BinaryWriter w)
    {
        w.Write((byte)10);
        w.Write(tick);
        // Soldier packets carry fixedTime, while the vehicle packet carries Time.time.
        w.Write(Time.fixedTime);
        w.Write((byte)0); // soldier count, patched by FinishSnap
    }

    private void FinishSnap(BinaryWriter w, int count)
    {
        // Byte 0 is the type, 1-4 the tick, 5-8 fixedTime and 9 the count. The 250 cap in
        // SendSnapshots keeps that count within a byte.
        snapBuf[9] = (byte)count;
    }

    private void WriteSoldier(BinaryWriter w, ushort id, WEBrain b)
    {
        WESkeleton sk = b.Body.Body;
        List<WEBone> bones = sk.Parts;
        WEGun g = b.Body.Rifle;
        WEVehicle rider = WECar.CarOf(b); // in a vehicle: the body is sent vehicle-local
        ushort vehId = 0;
        // A vehicle with no id is sent as on foot.
        if (rider && !this.vehId.TryGetValue(rider, out vehId)) vehId = 0; // unmapped vehicle -> treat as foot
        Transform rt = vehId != 0 ? rider.transform : null;
        // This puts the rotations into the vehicle's frame when riding.
        Quaternion rinv = rt != null ? Quaternion.Inverse(rt.rotation) : Quaternion.identity;
        Vector3 wpelvis = sk.Pelvis ? sk.Pelvis.transform.position : b.transform.position;
        Vector3 pelvis = rt != null ? rt.InverseTransformPoint(wpelvis) : wpelvis;
        byte flags = 0;
        if (b.Alive) flags |= 1;
        if ((bool)g) flags |= 2;
        if (rt != null) flags |= 4;
        // Bits 2 and 8 are both set from the gun; 8 says the shot and reload bytes follow.
        if ((bool)g) flags |= 8; // shot/reload bytes follow
        flags |= 16; // the state byte follows
        w.Write(id);
        w.Write(flags);
        if (rt != null) w.Write(vehId);
        Vec(w, pelvis);
        // The bone count is capped at 20.
        int n = Mathf.Min(bones.Count, 20);
        w.Write((byte)n); // bone count, capped
        for (int i = 0; i < n; i++)
        {
            Transform tr = bones[i] ? bones[i].transform : null;
            // A missing bone is sent at the pelvis with identity rotation, so the bone order and
            // count still match.
            Vector3 wp = tr ? tr.position : wpelvis;
            Quaternion wr = tr ? tr.rotation : Quaternion.identity;
            WriteXf(w, pelvis, rt != null ? rt.InverseTransformPoint(wp) : wp, rinv * wr);
        }
        if ((bool)g)
        {
            WriteXf(w, pelvis, rt != null ? rt.InverseTransformPoint(g.transform.position) : g.transform.position, rinv * g.transform.rotation);
            // Only the low 8 bits of the shot counter are sent, so it wraps at 256.
            w.Write((byte)(g.ShotsFired & 255));
            // Reload phase and duration.
            float ph = g.ReloadProgress;
            w.Write((byte)Mathf.Clamp(Mathf.RoundToInt(ph * 255f), 0, 255));
            // The duration is sent in 1/20 s units, so 2.5 s becomes 50; anything above 12.75 s is
            // clamped.
            w.Write((byte)Mathf.Clamp(Mathf.RoundToInt(RifleReloadDuration(g) * 20f), 0, 255)); // in 1/20 s
        }
        // State byte: weapon in hand (sidearm/launcher), throwing, weapon pose,
        // launcher carried, jammer, surrendering.
        int which = (bool)g && g == b.Sidearm ? 1 : (bool)g && g == b.Launcher ? 2 : 0;
        // If Throwing throws, it is sent as false.
        bool thr = false; try { thr = b.Body.Throwing; } catch { }
        // Surrender is reported only with no gun or a stowed one.
        bool surrender = b.Input.Surrender && (!g || g.Stowed);
        w.Write((byte)(which | (thr ? 4 : 0) | (WEWeaponPose.ModeOf(b) << 3) | (b.Launcher ? 32 : 0) | (WEDrones.HasJammer(b) ? 64 : 0) | (surrender ? 128 : 0)));
    }

    /// <summary>Cached: called several times per soldier per tick with Reflection each.</summary>
    private static void RifleFields()
    {
        // The lookup runs once. A field that is not found stays null and gives a duration of 0.
        if (fReloadStart != null) return;
        System.Reflection.BindingFlags f = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        fReloadStart = typeof(WEGun).GetField("reloadStart", f);
        fReloadDur = typeof(WEGun).GetField("reloadDuration", f);
    }

    private static float RifleReloadDuration(WEGun r)
    {
        RifleFields();
        try { return fReloadDur != null ? (float)fReloadDur.GetValue(r) : 0f; }
        catch { return 0f; }
    }
}
