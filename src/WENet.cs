using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

// Authoritative host networking. The host owns the battle; everyone else is a
// thin client that applies state snapshots.
// - One TCP connection per player, length-framed: [u16 len][byte type][body].
// - Listener and readers run on threads; packets are queued and applied on
//   Unity's main thread (Update), which never blocks on the network.
public partial class WENet : MonoBehaviour
{
    // Joins through the relay: every socket then starts with the device hash and
    // the chosen leader's hash.
    public static void JoinRelay(string name, string device, string leaderPid)
    {
        // Set before Join so the preamble is in place when the connection opens.
        joinPreamble = Encoding.ASCII.GetBytes("WEJOIN " + device + " " + leaderPid + "\n");
        Join(name, WEConfig.Server, RelayPort);
    }

    // ---------------------------------------------------------------- plumbing
    void ReadLoop(WEConn c)
    {
        byte[] hdr = new byte[3];
        try
        {
            while (running && !c.Closed)
            {
                ReadExact(c.Stream, hdr, 3);
                // Little-endian length: header bytes 0x34 0x12 give 0x1234 = 4660 body bytes.
                int len = hdr[0] | (hdr[1] << 8);
                byte type = hdr[2];
                byte[] body = new byte[len];
                // A zero-length body skips the read and is delivered as an empty array.
                if (len > 0) ReadExact(c.Stream, body, len);
                // body is a fresh array each pass, so the queued closure owns it after the next
                // header is read.
                Post(() => OnTcp(c, type, body));
            }
        }
        catch { /* closed */ }
        // Reached on both a socket error and a normal loop exit, so every reader reports its
        // disconnect once.
        Post(() => OnDisconnected(c));
    }

    static void ReadExact(Stream s, byte[] buf, int n)
    {
        int got = 0;
        while (got < n)
        {
            int r = s.Read(buf, got, n - got);
            // Read returns 0 at end of stream; throwing here is what ends ReadLoop on a clean
            // close.
            if (r <= 0) throw new IOException("closed");
            got += r;
        }
    }

    // Receives datagrams forever: never polls, never misses a packet, queues into the main thread.
    void UdpLoop()
    {
        // Read once: this loop never sees a later replacement of udp.
        UdpClient u = udp;
        while (running && u != null)
        {
            try
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = u.Receive(ref from);
                // At most 8192 datagrams wait for the main thread; further ones are discarded.
                lock (udpIn)
                    if (udpIn.Count < 8192) udpIn.Enqueue(new UdpIn { From = from, Data = data });
            }
            catch
            {
                if (!running) break;
                // Brief pause so a repeating receive error does not spin a core.
                Thread.Sleep(5);
            }
        }
    }

    // ----- reliable / positionally-critical sends ------------------------------
    // Builds [u16 len][byte type][body] and hands it to the connection's dedicated
    // sender thread. The main thread never touches the socket: if it blocks anywhere
    // on the network, Update() stops running, nobody answers, and nobody times out.
    void Send(WEConn c, byte type, Writer fill)
    {
        if (c == null || c.Closed) return;
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write((ushort)0); // patched below
        w.Write(type);
        if (fill != null) fill(w);
        byte[] all = ms.ToArray();
        // bodyLen excludes the 3-byte header, e.g. type 133 with two Vec writes of three floats
        // each gives 27 total bytes, bodyLen 24, header bytes 0x18 0x00. The reader treats it as a
        // u16, so a body must stay under 65536 bytes.
        int bodyLen = all.Length - 3;
        all[0] = (byte)(bodyLen & 0xFF);
        all[1] = (byte)(bodyLen >> 8);
        Enqueue(c, all, type == 112);
    }

    // Queue one finished frame for the connection's writer thread, dropping snapshots
    // and killing links that got too far behind.
    void Enqueue(WEConn c, byte[] buf, bool droppable)
    {
        bool dead = false;
        lock (c.SendQ)
        {
            if (c.Closed) return;
            // Only type 112 frames are droppable; they are discarded without notice while the
            // backlog exceeds DropSnapsAbove.
            if (droppable && c.QBytes > DropSnapsAbove) return;
            // Past KillAbove the frame is not queued and the connection is torn down instead.
            if (c.QBytes > KillAbove) dead = true;
            else
            {
                c.SendQ.Enqueue(buf);
                c.QBytes += buf.Length;
            }
            // The writer is created under the SendQ lock, so each connection gets at most one, and
            // SendSignal exists before it starts.
            if (c.Writer == null && !dead)
            {
                c.SendSignal = new AutoResetEvent(false);
                c.Writer = new Thread(() => WriteLoop(c)) { IsBackground = true, Name = "we-send" };
                c.Writer.Start();
            }
        }
        // Deferred through the main queue: Broadcast calls Send inside its foreach over conns, so
        // removing from conns right here would change that list mid-enumeration.
        if (dead) Post(() => OnDisconnected(c));
        else c.SendSignal.Set();
    }

    // One per connection: pushes queued frames into the socket. Its only job.
    void WriteLoop(WEConn c)
    {
        try
        {
            // Flushing keeps the writer alive after running goes false, until the queue is empty.
            while (!c.Closed && (running || c.Flushing))
            {
                byte[] buf = null;
                lock (c.SendQ)
                {
                    if (c.SendQ.Count > 0)
                    {
                        buf = c.SendQ.Dequeue();
                        c.QBytes -= buf.Length;
                    }
                }
                if (buf == null)
                {
                    // Flushing with an empty queue: everything queued has been written, so the
                    // link can close.
                    if (c.Flushing)
                    {
                        c.Flushing = false;
                        Close(c);
                        return;
                    }
                    // The 500 ms timeout bounds how long a close goes unnoticed without a signal.
                    c.SendSignal.WaitOne(500); // also wakes up to notice a close
                    continue;
                }
                lock (c.SendLock)
                    c.Stream.Write(buf, 0, buf.Length);
            }
        }
        catch
        {
            Post(() => OnDisconnected(c));
        }
    }

    // Reliable and in order with everything else sent to each player, through the
    // writer threads, so the game thread never blocks on a socket.
    // In an offline war a few message kinds are also applied locally.
    void Broadcast(byte type, Writer fill)
    {
        // fill runs once per connection and once more for the local copy below, so it must write
        // the same bytes every time and have no side effects.
        lock (conns)
            foreach (WEConn c in conns)
                if (c.Player != null) Send(c, type, fill);
        if (OfflineWar && (type == 140 || type == 161 || type == 190))
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                fill(w);
                w.Flush();
                byte[] body = ms.ToArray();
                ClientMessage(type, body, new BinaryReader(new MemoryStream(body)));
            }
            catch (Exception e) { Debug.LogWarning("[WE] hors ligne : message " + type + " : " + e.Message); }
        }
    }

    // ----- datagram sends through the single socket, never stalls the game thread ----
    // Host datagrams go through one queue and one sender thread, so a big state burst
    // never holds up the caller.
    void SendUdp(IPEndPoint to, byte[] data, int len)
    {
        if (udp == null || to == null) return;
        // Pool buffers are 1400 bytes, so larger datagrams and every client datagram are sent on
        // the caller's thread.
        if (!IsHost || len > 1400) // client path stays direct
        {
            try { udp.Send(data, len, to); } catch { }
            return;
        }
        byte[] copy;
        lock (udpOut)
        {
            // Beyond 4000 queued datagrams new ones are dropped without notice.
            if (udpOut.Count > 4000) return;
            copy = udpPool.Count > 0 ? udpPool.Pop() : new byte[1400];
        }
        // Copied outside the lock into a private buffer, so the caller may reuse data as soon as
        // this returns.
        Buffer.BlockCopy(data, 0, copy, 0, len);
        lock (udpOut)
        {
            udpOut.Enqueue(new UdpOut { To = to, Buf = copy, Len = len });
            if (udpSender == null)
            {
                udpSignal = new AutoResetEvent(false);
                udpSender = new Thread(UdpSendLoop) { IsBackground = true, Name = "we-udp-send" };
                udpSender.Start();
            }
        }
        udpSignal.Set();
    }

    void UdpSendLoop()
    {
        while (running)
        {
            UdpOut o = default(UdpOut);
            bool have = false;
            lock (udpOut)
                if (udpOut.Count > 0) { o = udpOut.Dequeue(); have = true; }
            if (!have) { udpSignal.WaitOne(50); continue; }
            UdpClient u = udp;
            try { if (u != null) u.Send(o.Buf, o.Len, o.To); } catch { }
            lock (udpOut)
                if (udpPool.Count < 512) udpPool.Push(o.Buf);
        }
        // Pending datagrams are discarded on stop; clearing udpSender lets the next SendUdp start
        // a new thread.
        lock (udpOut) { udpOut.Clear(); udpSender = null; }
    }

    // ----------------------------------------------------------------- frame
    void Update()
    {
        // Queued work from the network threads first.
        while (true)
        {
            Action act;
            // Dequeued under the lock but run outside it, so an action may Post more work; that
            // work runs in this same drain.
            lock (mainQueue) { if (mainQueue.Count == 0) break; act = mainQueue.Dequeue(); }
            // One failing action is logged and the rest still run.
            try { act(); } catch (Exception e) { Debug.LogException(e); }
        }
        // Datagrams from the receive thread, in order.
        while (true)
        {
            UdpIn d;
            lock (udpIn) { if (udpIn.Count == 0) break; d = udpIn.Dequeue(); }
            try { OnUdp(d.From, d.Data); } catch (Exception e) { Debug.LogException(e); }
        }

        // Ghosts first. A client whose connection dropped inside a battle must not keep
        // an offline battle running: any lost connection inside a battle ends the battle.
        if (onlineBattle && State == WEState.Offline && Time.unscaledTime > nextGhostCheck)
        {
            nextGhostCheck = Time.unscaledTime + 1f;
            if (SceneManager.GetActiveScene().name == "MainMenu") onlineBattle = false; // returned normally
            else if (!WELoader.Busy)
            {
                onlineBattle = false;
                Debug.Log("[WE] connexion perdue pendant la partie : retour au menu (pas de partie hors ligne fantôme)");
                if (string.IsNullOrEmpty(Status)) Status = "Disconnected from the host";
                // Restore normal speed in case the battle left time paused or scaled.
                Time.timeScale = 1f;
                WEScenes.ToMenu();
            }
        }
        if (State == WEState.Offline) return;

        // The host can only learn which client ports belong to whom from packets they send us;
        // a NATed client whose hello is dropped on the way out gets no UDP snapshots.
        // Keep greeting, faster until the first reply arrives.
        if (!IsHost && server != null && MyId >= 0 && Time.unscaledTime > nextUdpHello)
        {
            // Hello every 0.5 s until UDP is confirmed, then every 1 s.
            nextUdpHello = Time.unscaledTime + (udpConfirmed ? 1f : 0.5f);
            byte[] hb = new byte[5];
            hb[0] = 1;
            // Datagram layout: byte 1, then the 4-byte token in machine byte order.
            BitConverter.GetBytes(myToken).CopyTo(hb, 1);
            SendUdp(serverUdp, hb, 5);
        }

        if (!IsHost && server != null && MyId >= 0) ClientPing();
        if (!IsHost && server != null && MyId >= 0) LossWindow();

        if (WarHost) PersistentTick();
        if (IsHost) DropSilent();
        if (Dedicated) WEVipSlots.Tick(this);

        // Only run game steps during a live battle; the lobby/menu is just chat.
        if (State != WEState.InGame) return;

        WEBattle b = WEBattle.Instance;
        if (!b) return;
        if (IsHost) HostBattle(b);
        else ClientBattle(b);
    }

    void OnGUI()
    {
        // Nothing over the death screen.
        if (WERealism.DeadScreen) return;
        if (State != WEState.InGame || IsHost) return; // host/offline use the game's own counters
        // OnGUI runs several times per frame; counters and the label only change on repaint.
        if (Event.current.type != EventType.Repaint) return; // only draw on repaint

        // Once a second, move the traffic counters into their display copies.
        if (Time.unscaledTime >= nextNetStat)
        {
            nextNetStat = Time.unscaledTime + 1f;
            shownUdp = snapsUdp;
            shownTcp = snapsTcp;
            // Reset each second, so the shown values are per-second counts.
            snapsUdp = snapsTcp = 0;
        }
        string feed = shownUdp > 0 ? "UDP" : shownTcp > 0 ? "TCP" : "NO DATA";

        // Cached style: building one per repaint would allocate every frame.
        if (netStyle == null) netStyle = new GUIStyle();
        GUIStyle st = netStyle;
        st.fontSize = Mathf.RoundToInt(Screen.height * 0.018f);
        st.normal.textColor = shownUdp + shownTcp > 0
            ? new Color(0.6f, 1f, 0.6f, 0.80f)
            : new Color(1f, 0.4f, 0.3f, 0.95f);

        // Cache the whole string, rebuilt once per counter tick.
        if (netText == null || netTextAt != nextNetStat)
        {
            // Rebuilt whenever the counter tick has moved, at most once a second.
            netTextAt = nextNetStat;
            netText = WELang.T("NET ") + feed + " · " + (shownUdp + shownTcp) + "/s · in " + (udpConfirmed ? "UDP" : "TCP") +
                      (PingMs >= 0f ? " · " + Mathf.RoundToInt(PingMs) + " ms" : "") +
                      (LossPct >= 0f ? " · " + Mathf.RoundToInt(LossPct) + "% loss" : "");
        }
        GUI.Label(new Rect(Screen.width * 0.5f - 120f, Screen.height - Screen.height * 0.035f, 520f, 30f),
                  netText, st);
    }

    void LateUpdate()
    {
        if (State == WEState.InGame && !IsHost) AnimateDrones();
        // Periodic server-side net dump
        if (Dedicated && State == WEState.InGame && Time.unscaledTime >= nextServerStat)
        {
            nextServerStat = Time.unscaledTime + 15f;
            lock (conns)
                foreach (WEConn c in conns)
                    if (c.Player != null)
                        Debug.Log("[WE] net " + c.Player.Name + " : udp=" + (c.Udp != null) + " ack=" + c.UdpAck + " in udp=" + c.UdpIn + " tcp=" + c.TcpIn + " file=" + (c.QBytes / 1024) + "Ko soldier=" + (c.Player.Soldier ? "yes" : "no"));
        }
        if (State == WEState.InGame && !IsHost)
        {
            try { PredictOwnShot(); } catch (Exception e) { Debug.LogWarning("[WE] tir prédit : " + e.Message); }
            ClientSendInput();
        }
    }

    // --------------------------------------------------------------- host side
    void OnTcp(WEConn c, byte type, byte[] body)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(body));
        // Any frame at all from a connection resets its silence timer.
        c.LastIn = Time.unscaledTime;
        if (IsHost) HostMessage(c, type, r);
        else ClientMessage(type, body, r);
    }

    // A vanished connection never sends FIN, so TCP alone would keep its spot forever.
    void DropSilent()
    {
        if (Time.unscaledTime < nextSilentCheck) return;
        nextSilentCheck = Time.unscaledTime + 2f;
        // Collected first and disconnected after the lock, since OnDisconnected removes from
        // conns.
        List<WEConn> dead = new List<WEConn>();
        int anon = 0;
        lock (conns)
            foreach (WEConn c in conns)
            {
                // Connections that never said hello go after 20 s.
                if (c.LastIn < 0) { c.LastIn = Time.unscaledTime; continue; }
                float gap = Time.unscaledTime - c.LastIn;
                if (c.Player == null)
                {
                    if (gap > 20f) { dead.Add(c); anon++; }
                    continue;
                }
                // Connected but not yet joined: allowed 600 s of silence.
                if (!c.Player.Joined) { if (gap > 600f) dead.Add(c); continue; }
                // Players waiting to respawn get longer than those with a soldier in the field.
                if (gap > (c.Player.Soldier != null ? 15f : 75f)) dead.Add(c);
            }
        foreach (WEConn c in dead)
        {
            if (c.Player != null) Debug.Log("[WE] " + c.Player.Name + " ne répond plus : déconnecté");
            OnDisconnected(c);
        }
        if (anon > 0) Debug.Log("[WE] " + anon + " connexion(s) sans joueur fermée(s)");
    }

    void Despawn(WEBrain b)
    {
        if (!b) return;
        try
        {
            b.PlayerControlled = false;
            b.Input = default(WEInput);
            // Each leave is guarded separately so one failure still lets the other run.
            try { if (b.CrewOf) b.CrewOf.Leave(b.Body); } catch { }
            try { if (b.Lift) b.Lift.Leave(b.Body); } catch { }
            // Guns bolted to the model live and die with it. Carried hand pieces are
            // still unparented here and must be cleaned up explicitly.
            if (b.Primary && !b.Primary.transform.IsChildOf(b.transform))
                Destroy(b.Primary.gameObject);
            if (b.Sidearm && !b.Sidearm.transform.IsChildOf(b.transform))
                Destroy(b.Sidearm.gameObject);
            WEBrain.All.Remove(b);
            WEBattle bt = WEBattle.Instance;
            try { if (bt && bt.Host && b.Body) bt.Host.Unregister(b.Body); } catch { } // stop collisions resolving against a dead body
            Destroy(b.gameObject);
            }
        catch (Exception e) { Debug.LogWarning("[WE] retrait du soldat : " + e); }
    }

    void OnDisconnected(WEConn c)
    {
        if (c.Closed && State == WEState.Offline) return;
        if (IsHost)
        {
            bool removed;
            // Only the call that actually removes the connection runs the player cleanup. Reader,
            // writer, DropSilent and Enqueue can each report the same connection, and later calls
            // just Close it again.
            lock (conns) removed = conns.Remove(c);
            Close(c);
            if (!removed) return;
            if (c.Player != null)
            {
                WESquads.Gone(c.Player);
                Players.Remove(c.Player);
                WEAntiCheat.Forget(c.Player.Soldier);
                Despawn(c.Player.Soldier);
                c.Player.Soldier = null;
                if (LeaderId == c.Player.Id)
                    LeaderId = Players.Count > 0 ? Players[0].Id : -1; // succession
                Notice(c.Player.Name + " left");
                BroadcastLobby();
            }
        }
        else if (State != WEState.Offline)
            Shutdown("Disconnected from the host");
    }

    void HostMessage(WEConn c, byte type, BinaryReader r)
    {
        // Type 50 from a connection without a player is the server browser's query: answered, then
        // the connection is closed and forgotten. From a player, 50 is a squad order (ApplyRequest).
        if (type == 50 && c.Player == null)
        {
            WEPlayer lead = Players.Find(x => x.Id == LeaderId);
            Send(c, 150, w =>
            {
                w.Write(Version); w.Write(lead != null ? lead.Name : ""); w.Write(Map);
                // Counts go out as single bytes, so they must stay within 0..255.
                w.Write((byte)Players.Count); w.Write((byte)MaxPlayers); w.Write(State == WEState.InGame);
                w.Write((byte)BotCode);
                w.Write(WEFrontline.Points); w.Write(WEOneLife.On); // the browser shows what it takes to win
            });
            Close(c);
            lock (conns) conns.Remove(c);
            return;
        }
        if (type == 1)
        {
            string ver = r.ReadString();
            string rawName = r.ReadString();
            // A version mismatch is refused before name, ban or capacity checks.
            if (ver != Version)
            {
                // The browser lists servers of any release; joining one of another release is refused here.
                Send(c, 109, w => w.Write("Old version: download the latest DordaLin version on Discord to play"));
                Close(c);
                return;
            }
            // The per-install hash travels after the name; an old client sends nothing.
            string deviceId = "";
            string ip = "";
            // The device hash is read only if bytes remain; otherwise it stays empty.
            try { if (r.BaseStream.Position < r.BaseStream.Length) deviceId = r.ReadString(); } catch { }
            try { ip = ((IPEndPoint)c.Tcp.Client.RemoteEndPoint).Address.ToString(); } catch { }
            // Name, ban and one-life checks apply only on a dedicated server.
            if (Dedicated)
            {
                string isWhy;
                if (!WEMultiplayer.ValidName(rawName, out isWhy))
                {
                    Send(c, 109, w => w.Write(isWhy));
                    Close(c);
                    return;
                }
                string bpWhy;
                if (WEAdmin.Banned(ip, deviceId, out bpWhy, ""))
                {
                    Send(c, 109, w => w.Write(bpWhy));
                    Close(c);
                    return;
                }
                if (WEOneLife.Blocked(deviceId, "", out bpWhy))
                {
                    Send(c, 109, w => w.Write(bpWhy));
                    Close(c);
                    return;
                }
            }
            // A full dedicated server still makes room for a VIP.
            if (Players.Count >= MaxPlayers && !(Dedicated && WEVipSlots.IsVip(deviceId) && WEVipSlots.MakeRoom() && Players.Count < MaxPlayers))
            {
                Send(c, 109, w => w.Write("The server is full"));
                Close(c);
                return;
            }

            // Ids only count up and are never reused within a session.
            WEPlayer p = new WEPlayer { Id = nextPlayerId++, Name = Clean(rawName), Conn = c, Ip = ip, Device = deviceId };
            // Joins the smaller team; ties go to team 0.
            p.Team = Count(0) <= Count(1) ? 0 : 1; // balance
            c.Player = p;
            Players.Add(p);
            // The first player to arrive becomes leader when there is none.
            if (LeaderId < 0) LeaderId = p.Id;
            // Id and token back to this connection
            Send(c, 101, w => { w.Write(p.Id); w.Write(c.Token); });
            if (Dedicated && deviceId.Length > 0) StartCoroutine(WhoIs(p));
            if (Dedicated && PrivateTeams) StartCoroutine(TeamCheck(p));
            Notice(p.Name + " joined");
            BroadcastLobby();
        }
        else
        {
            WEPlayer p = c.Player;
            // Any other type from a connection without a player is ignored.
            if (p == null) return;
            if (type == 12)
            {
                c.UdpAck = true; // this client receives our UDP
                return;
            }
            if (type == 23)
            {
                // Ping: the host echoes the three fields back unchanged.
                uint pseq = r.ReadUInt32(); int pst = r.ReadInt32(); bool prtt = r.ReadBoolean();
                Send(c, 193, w => { w.Write(pseq); w.Write(pst); w.Write(prtt); });
                return;
            }
            if (type == 22)
            {
                int tap = r.ReadByte();
                WEBrain tb = p.Soldier;
                if (!tb || !tb.Alive) return;
                if (tap == 1)
                {
                    // The kind byte is optional; without it the pilot kind is left unchanged.
                    if (r.BaseStream.Position < r.BaseStream.Length) WEDrones.SetPilotKind(tb, r.ReadByte());
                    if (tb.PlayerLaunch()) TellPlayerOf(tb, "Drone up");
                }
                else if (tap == 2 && tb.Drone && tb.Drone.Flying) { if (WEDji.Is(tb.Drone)) WEDji.Drop(tb.Drone); else tb.Drone.Detonate(); }
                else if (tap == 3 && tb.Drone && tb.Drone.Flying) tb.Drone.Fall("abandoned");
                else if (tap == 4 && tb.Drone && tb.Drone.Flying) WEDrones.Unpark(tb.Drone);
                else if (tap == 5 && tb.Drone && tb.Drone.Flying) WEDrones.Park(tb.Drone, false);
                else if (tap == 6) WEHealth.StartBandage(tb);
                return;
            }
            // Everything after the type byte goes through as raw input bytes.
            if (type == 21) { c.TcpIn++; HostApplyInput(c, r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))); return; }
            ApplyRequest(p, type, r);
        }
    }

    static int Count(int team) { int n = 0; foreach (WEPlayer q in Players) if (q.Team == team) n++; return n; }

    // Late joiners carry live frontline points and the one-life mode flag, so the
    // match keeps ONE story instead of a half lobby of restarted scoreboards.
    void SendBattleState(WEConn c)
    {
        Send(c, 103, w => { w.Write(Map); w.Write((byte)BotCode); w.Write(WEFrontline.Points); w.Write(WEOneLife.On); });
        // Entries whose object has been destroyed are skipped; fill runs inside Send, before the
        // next pass.
        foreach (KeyValuePair<WEBrain, ushort> kv in idOf)
        {
            if (!kv.Key) continue;
            WEBrain b = kv.Key;
            ushort id = kv.Value;
            Send(c, 104, w => WriteSpawn(w, id, b));
        }
        foreach (KeyValuePair<WEVehicle, ushort> kv in vehId)
        {
            if (!kv.Key) continue;
            WEVehicle v = kv.Key;
            ushort id = kv.Value;
            Send(c, 120, w => WriteVehicleSpawn(w, id, v));
        }
        foreach (KeyValuePair<WEDrone, ushort> kv in droneId)
        {
            if (!kv.Key) continue;
            WEDrone d = kv.Key;
            ushort id = kv.Value;
            Send(c, 130, w => WriteDroneSpawn(w, id, d));
        }
        // trench digs so far
        foreach (Vector3[] dg in digs)
        {
            Vector3[] dgc = dg;
            Send(c, 133, w => { Vec(w, dgc[0]); Vec(w, dgc[1]); });
        }
    }

    // -------------------------------------------------------------------- orders
    // A player's squad order: clients ask the host, the host and offline games give it directly.
    public static void OrderRequest(byte order, Vector3 at)
    {
        WEBattle b = WEBattle.Instance;
        if (Active && !IsHost) { Request(50, w => { w.Write(order); Vec(w, at); }); return; }
        if (b && b.Possessed) WEOffensive.Give(b.Possessed.Team, (WEOffensive.Order)order, at, b.Possessed.name);
    }

    // Host: sends the order and its callout to every player.
    public static void OrderBroadcast(int team, byte order, Vector3 at, string by)
    {
        if (Active && IsHost && I)
        {
            I.Broadcast(136, w => { w.Write((byte)team); w.Write(order); Vec(w, at); });
            // Order 0 broadcasts no callout; other values index OrderNames directly.
            string said = order == 0 ? "" : ((by ?? "").Trim() + " : " + WEOffensive.OrderNames[order] + " order given");
            if (said.Length > 0) I.Broadcast(109, w => w.Write(said));
        }
    }

    // Warns every player of an incoming mortar round.
    public static void MortarIncoming(Vector3 at) { if (Active && IsHost && I) I.Broadcast(135, w => Vec(w, at)); }

    // ---------------------------------------------------------------- emotes
    public static void EmoteRequest(byte k)
    {
        if (Active && !IsHost) { Request(49, w => w.Write(k)); return; }
        if (Active && IsHost && I && WEBattle.Instance && WEBattle.Instance.Possessed)
        {
            ushort sid;
            // Emotes only go out for a soldier that has a network id.
            if (I.idOf.TryGetValue(WEBattle.Instance.Possessed, out sid))
                I.Broadcast(134, w => { w.Write(sid); w.Write(k); });
        }
    }

    // ---------------------------------------------------------------- DIG (trenches)
    // Anyone digging asks; the host sends everyone the same dig so the ground and
    // the collision agree everywhere.
    public static void DigRequest(Vector3 at, Vector3 fwd)
    {
        // Squad construction first: with an unfinished squad site nearby, this helps
        // build it up instead of digging a trench.
        if (Active && WESquadField.BuildNear(at)) return;
        // No digging in base perimeters (found live: F in base).
        if (WETrenchField.NoDigZone(at))
        {
            // Say why instead of cancelling silently.
            WEBattle b = WEBattle.Instance;
            // Within 4.5 of a map trench the notice names the trenches, otherwise the bases.
            if (b && b.Notice != null) b.Notice(WELang.T(WETrenchField.NearMapTrench(at, 4.5f) ? "No digging next to the trenches" : "No digging in the main bases"));
            return;
        }
        if (Active && !IsHost) { Request(48, w => { Vec(w, at); Vec(w, fwd); }); return; }
        if (Active && IsHost && I) { I.ServerDig(at, fwd); return; }
        // Offline: the dig only changes the local ground.
        WETrenchField.Dig(at, fwd);
    }

    void ServerDig(Vector3 at, Vector3 fwd)
    {
        // A dig that fails is neither recorded nor broadcast.
        if (!WETrenchField.Dig(at, fwd)) return;
        // Remembered for late joiners.
        digs.Add(new[] { at, fwd });
        Broadcast(133, w => { Vec(w, at); Vec(w, fwd); });
    }
}
