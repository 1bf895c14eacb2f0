/*
 * Runs the networked battle's message layer. ClientMessage decodes host messages by their type
 * byte, and OnUdp parses raw datagrams for both the host and the client role. SupportRequest
 * routes artillery, supply and reinforcement calls either to the host or to local execution in
 * Support. Static helpers let the battle prepare a networked scene, decide who may possess a
 * soldier or view a drone, top up bots and return to the lobby. Vectors travel as three floats
 * through the paired Vec helpers, so every read must mirror the matching write. Some message
 * bodies are only queued into pending collections rather than handled on arrival.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using DordaLin;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

public partial class WENet : MonoBehaviour
{
    // Soutien : 0 artillerie / 1 ravitaillement / 2 renforts. Client : demande réseau à l'hôte.
    public static void SupportRequest(byte kind, Vector3 at)
    {
        // A connected non-host client only forwards the call as message 52, with the kind byte
        // followed by the position. The host applies all guards.
        if (Active && !IsHost)
        {
            Request(52, delegate(BinaryWriter w) { w.Write(kind); Vec(w, at); });
            return;
        }
        // Solo / AI test / serveur hôte : exécuter ici, avec la garde ET le cooldown d'hôte.
        var d = DordaLin.WEBattle.Instance;
        // With no WENet instance, no battle or no possessed soldier, the call is dropped without
        // any notice.
        if (I == null || d == null || d.Possessed == null) return;
        var me = Me;
        // When Me is null, a throwaway WEPlayer is built from the possessed soldier so Support can
        // read a name and team. It has no Conn, so Tell falls back to the local battle notice.
        if (me == null) { me = new WEPlayer { Name = d.Possessed.name, Team = d.Possessed.Team, Soldier = d.Possessed }; }
        I.Support(me, kind, at);
    }
    /// <summary>
    /// Applies a support call. It checks the dedicated-server rule and the cooldown for this team
    /// and kind, stamps the cooldown, moves the point onto the trench-field height, then runs the
    /// effect and announces it to everyone.
    /// </summary>
    private void Support(WEPlayer p, byte kind, Vector3 at)
    {
        var d = DordaLin.WEBattle.Instance;
        // Team is clamped to 0 or 1 so it always indexes the first dimension of supportReady and
        // WEFactions.TeamNames.
        int team = Mathf.Clamp(p.Team, 0, 1);
        // Kinds above 2 are rejected before they can index supportReady or SupportCooldown.
        if (d == null || kind > 2) return;
        // Renforts : hors ligne uniquement sur un serveur dédié.
        if (kind == 2 && Dedicated && !OfflineWar && !AiTest) { Tell(p, "Reinforcements: offline only"); return; }
        // Cadence par équipe et par type.
        if (Time.time < supportReady[team, kind]) { Tell(p, "Not ready yet: " + Mathf.CeilToInt(supportReady[team, kind] - Time.time) + " s"); return; }
        // The cooldown is stamped before the effect runs, so it is consumed even if no soldier
        // spawns. Example: at time 100 with a cooldown of 60, ready becomes 160, and a request at
        // 130.2 gets "Not ready yet: 30 s" because 29.8 is rounded up.
        supportReady[team, kind] = Time.time + SupportCooldown[kind];
        at.y = WETrenchField.Active ? WETrenchField.HeightAt(at) : at.y;
        // A null name becomes an empty string, so the notices below never contain "null".
        string pname = (p.Name ?? "").Trim();
        // The supply crate is created on the host and sent to clients as message 141, laid out as
        // the position then the team byte, which is the order the client's 141 case reads.
        if (kind == 0) { WEMortar.Call(at, 6); Notice(WEFactions.TeamNames[team] + " : artillery strike called by " + pname); }
        else if (kind == 1) { WETabletCmd.Crate(at, (byte)team); if (Active && IsHost) Broadcast(141, w => { Vec(w, at); w.Write((byte)team); }); Notice(WEFactions.TeamNames[team] + " : supply crate dropped (" + pname + ")"); }
        else
        {
            // Renforts : 3 soldats du faction au point, squad faction random.
            int saveMax = d.MaxSoldiers; d.MaxSoldiers = 999;
            // MaxSoldiers was raised to 999 on the previous line so the battle's cap can't block
            // these three spawns. It is restored after the loop.
            for (int k = 0; k < 3; k++)
            {
                // Each reinforcement lands within a 4-unit horizontal radius of the point. On a
                // trench field it is placed 0.3 above the ground height at its own spot.
                Vector2 r = UnityEngine.Random.insideUnitCircle * 4f;
                Vector3 sp = at + new Vector3(r.x, 0f, r.y);
                if (WETrenchField.Active) sp.y = WETrenchField.HeightAt(sp) + 0.3f;
                var b = d.Spawn(team, sp, DordaLin.WEBrain.Role.Rifleman);
                // A random squad is recorded in botSquad. A failing WEFactions.Apply is swallowed,
                // so WEMove.Nerf and the remaining spawns still run.
                if (b != null) { int sq = UnityEngine.Random.Range(0, WEFactions.Squads[team].Length); botSquad[b] = sq;
                    try { WEFactions.Apply(b, team, sq, 0, 0, 0); } catch { } WEMove.Nerf(b); }
            }
            d.MaxSoldiers = saveMax; ScanSoldiers();
            Notice(WEFactions.TeamNames[team] + " : 3 reinforcements dropped (" + pname + ")");
        }
    }
    /// <summary>
    /// Remote players get the text as message 109 on their own connection. A player without Conn,
    /// such as the local or temporary one, sees it through the battle's Notice callback.
    /// </summary>
    private void Tell(WEPlayer p, string text)
    {
        if (p.Conn != null) Send(p.Conn, 109, w => w.Write(text));
        else { var d = DordaLin.WEBattle.Instance; if (d != null) d.Notice?.Invoke(text); }
    }

    /// <summary>
    /// Shows the text everywhere: it sets Status, logs it on a dedicated server, broadcasts it as
    /// message 109 when hosting and raises the local battle notice. The client's 109 case repeats
    /// the Status and notice steps on arrival.
    /// </summary>
    private void Notice(string text)
    {
        Status = text;
        if (Dedicated) Debug.Log("[WE] " + text);
        if (IsHost) Broadcast(109, w => w.Write(text));
        var d = DordaLin.WEBattle.Instance;
        if (d != null) d.Notice?.Invoke(text);
    }

    /// <summary>
    /// Dispatches one host message by type. Each case reads its fields in the exact order the host
    /// writes them, and unknown types are ignored. Cases 104, 112, 120 and 130 work on the raw body
    /// instead of the reader.
    /// </summary>
    private void ClientMessage(byte type, byte[] body, BinaryReader r)
    {
        switch (type)
        {
            case 101:
                // The token is what OnUdp on the host compares with bytes 1 to 4 of a type-1 or
                // type-3 datagram to find the sender's connection.
                MyId = r.ReadInt32();
                myToken = r.ReadInt32();
                break;

            case 102:
                ReadLobby(r);
                break;

            case 103:
                Map = r.ReadString();
                BotCode = r.ReadByte();
                // The two trailing booleans are optional. If they are absent, frontline points
                // default to on and one-life defaults to off.
                WEFrontline.Points = r.BaseStream.Position < r.BaseStream.Length ? r.ReadBoolean() : true;
                WEOneLife.On = r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean();
                WEEndScreen.Hide(); // retour en partie (le nouvel état périme l'écran de fin)
                BeginBattle();
                break;

            case 140:
                WEWar.Read(r);
                break;

            case 161:
                byte xcode = r.ReadByte();
                string xsum = r.ReadString(), xsquads = r.ReadString();
                int xlen = r.ReadByte();
                WEEndScreen.Show(xcode, xsum, xsquads, xlen);
                break;

            case 171:
                WEHealth.Read(r);
                break;

            case 173:
                WEHealth.ReadTarget(r);
                break;

            case 175:
                WEHealth.ReadOthers(r);
                break;

            case 176:
                WEHealth.ReadSever(r);
                break;

            case 185:
                WEGameMaster.SetAdmin(r.ReadBoolean());
                break;

            case 180:
            {
                // The final string is optional and becomes empty when the body ends after the
                // byte.
                string killer = r.ReadString(), what = r.ReadString();
                int kb = r.ReadByte();
                string tail = r.BaseStream.Position < r.BaseStream.Length ? r.ReadString() : "";
                WERealism.SetKiller(killer, what, kb, tail);
                break;
            }
            case 179:
            {
                ushort id = r.ReadUInt16(); int st = r.ReadByte();
                // Here, as in the other per-soldier cases, an id with no puppet or with a
                // destroyed brain makes the message a no-op.
                if (puppets.TryGetValue(id, out var pp) && pp.Brain != null) WEChute.Show(pp.Brain, st);
                break;
            }
            case 172:
                WEVehPanel.Show();
                break;

            case 141:
                WETabletCmd.Crate(Vec(r), r.ReadByte());
                break;

            case 124: case 125:
            {
                ushort wid = r.ReadUInt16();
                // Voice data carries a ushort length before its bytes. Type 125 differs from 124
                // only by the true flag passed to WEVoice.Receive.
                int n = r.ReadUInt16(); byte[] vbuf = r.ReadBytes(n);
                if (puppets.TryGetValue(wid, out var vp) && vp.Brain != null) WEVoice.Receive(vp.Brain, vbuf, type == 125);
                break;
            }
            case 117:
            {
                int bal = r.ReadInt32(); string msg = r.ReadString();
                // Rewards are refused, with only a warning, unless connected to an official
                // server.
                if (!OfficialServer) { Debug.LogWarning("[WE] gain refusé (pas un serveur officiel) : " + bal + " " + msg); break; }
                // An "item:" tag with lowercase letters, digits and colons marks that item as
                // owned. Example: "item:helmet:2" sets PlayerPrefs key "we.own.helmet:2" to 1.
                var wm = System.Text.RegularExpressions.Regex.Match(msg ?? "", "item:([a-z0-9:]+)");
                if (wm.Success) { PlayerPrefs.SetInt("we.own." + wm.Groups[1].Value, 1); PlayerPrefs.Save(); WEAccount.SaveNow(); }
                WEBravo.Add(bal, msg);
                break;
            }
            case 118:
                WEInv.Receive(r);
                break;

            case 119:
            {
                ushort id = r.ReadUInt16(); string m = r.ReadString();
                if (puppets.TryGetValue(id, out var pp) && pp.Brain != null) WEMods.SetMods(pp.Brain, m);
                break;
            }
            case 116:
            {
                ushort id = r.ReadUInt16(); float s = r.ReadSingle();
                if (puppets.TryGetValue(id, out var pp) && pp.Brain != null) WEDrones.ClientJam(pp.Brain, s);
                break;
            }
            case 115:
                // The grenade flag is true only when an optional trailing byte exists and equals
                // 1.
                WEDrones.ShowGrenade(Vec(r), Vec(r), r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == 1);
                break;

            case 114:
                WEDrones.ShowRocket(Vec(r), Vec(r));
                break;

            case 113:
            {
                ushort id = r.ReadUInt16(); string rf = r.ReadString(), sd = r.ReadString();
                // The rk byte is a bit set. Bit 1 equips launcher 3, bit 8 shows night vision and
                // bit 16 shows the parachute pack. Example: rk 9 gives a launcher and night vision
                // but no pack.
                int e = r.ReadByte(); int o = r.ReadByte(); int b = r.ReadByte(); int a = r.ReadByte(); int rot = r.ReadByte(); int rk = r.ReadByte();
                if (puppets.TryGetValue(id, out var pp) && pp.Brain != null)
                {
                    Reequip(pp.Brain, rf, sd, e, o, b, a, rot);
                    if ((rk & 1) != 0) { try { pp.Brain.EquipLauncher(3); FreezeRifle(pp.Brain.Launcher); } catch { } }
                    // Vision nocturne et sac de parachute, appliqués tout de suite.
                    try { WENvg.SetWorn(pp.Brain, (rk & 8) != 0); } catch { }
                    try { WEChute.ShowPack(pp.Brain, (rk & 16) != 0); } catch { }
                    FreezeRifle(pp.Brain.Primary); FreezeRifle(pp.Brain.Sidearm);
                    // pp.Rifle caches the body rifle's transform, or null when the body has no
                    // rifle.
                    if (pp.Brain.Body != null) { FreezeRifle(pp.Brain.Body.Rifle); pp.Rifle = pp.Brain.Body.Rifle ? pp.Brain.Body.Rifle.transform : null; }
                }
                break;
            }

            case 104:
                pendingSpawns.Enqueue(body);
                break;

            case 105:
            {
                ushort id = r.ReadUInt16();
                if (puppets.TryGetValue(id, out var pp))
                {
                    // The id is removed even when its brain is already gone, and DestroyPuppet
                    // runs only for a live brain.
                    puppets.Remove(id);
                    if (pp.Brain) DestroyPuppet(pp);
                }
                break;
            }
            case 106:
            {
                Vector3 from = Vec(r), to = Vec(r);
                string tid = r.ReadString();
                ushort shooterId = r.ReadUInt16();
                bool own = false;
                // Only this client's own soldier takes the prediction path; every other shot is
                // replayed as received.
                if (shooterId != 0 && shooterId == mySoldierId && puppets.TryGetValue(shooterId, out var opp) && opp.Brain != null)
                {
                    // Le client joue déjà son propre tir à l'appui (prédiction) : la diffusion
                    // de l'hôte n'est rejouée que si aucun tir prédit récent ne l'attend.
                    ownShotWid[tid.StartsWith("~") ? tid.Substring(1) : tid] = tid;
                    while (predictedShots.Count > 0 && Time.time - predictedShots.Peek() > 0.8f) predictedShots.Dequeue();
                    // Predictions older than 0.8 s are discarded first, and one fresh prediction
                    // absorbs this broadcast. Example: a prediction at 10.0 swallows a broadcast
                    // at 10.3, but at 10.9 it has expired and the shot is replayed from the
                    // muzzle.
                    if (predictedShots.Count > 0) { predictedShots.Dequeue(); break; }
                    own = true;
                    SetLastShot(opp.Brain);
                    var my = opp.Brain.Body != null ? opp.Brain.Body.Rifle : null;
                    if (my) { try { my.Fired(1f); } catch { } from = my.Muzzle; }
                }
                PlayShot(from, to, tid, own);
                break;
            }

            case 107:
                PlayExplosion(Vec(r));
                break;

            case 112:
                snapsTcp++;
                // A body starting with 11 is a vehicle snapshot, the same marker OnUdp uses on
                // datagrams, and it is counted as a TCP snapshot too.
                if (body.Length > 0 && body[0] == 11) { ClientReadVehicles(body); break; } // snapshot véhicules sur ce canal
                ClientReadSnapshot(body);
                break;

            case 120:
                pendingVehicles.Enqueue(body);
                break;

            case 130:
                pendingDrones.Enqueue(body);
                break;

            case 131:
                RemoveDrone(r.ReadUInt16());
                break;

            case 135:
                WEMortar.Incoming(Vec(r));
                break;

            case 136:
            {
                int team = r.ReadByte(); int o = r.ReadByte(); Vector3 spot = Vec(r);
                // An offensive order lasts 150 s from arrival. Team values other than 0 and 1 are
                // ignored.
                if (team >= 0 && team < 2) { WEOffensive.Orders[team] = (WEOffensive.Order)o; WEOffensive.Spots[team] = spot; WEOffensive.Until[team] = Time.time + 150f; }
                break;
            }
            case 134:
            {
                ushort wid = r.ReadUInt16();
                int ek = r.ReadByte();
                // Emotes for this client's own soldier are skipped.
                if (wid != mySoldierId && puppets.TryGetValue(wid, out var epup) && epup.Brain != null)
                    WEEmote.Apply(epup.Brain, (WEEmote.Kind)ek);
                break;
            }
            case 190:
                WESquadField.Read(r);
                break;

            case 191:
                WEGerbera.Read(r);
                break;

            case 133:
            {
                Vector3 pos = Vec(r), aim = Vec(r);
                pendingDigs.Add(new Vector3[] { pos, aim });
                WEEmote.SwingNear(pos);
                break;
            }
            case 132:
            {
                // Type du drone changé en direct.
                ushort wid = r.ReadUInt16(); int kk = r.ReadByte();
                // The drone's kind is changed only when it differs from the current one.
                if (dronePuppets.TryGetValue(wid, out var dp) && dp.D && WEDrones.KindOf(dp.D) != kk) WEDrones.SetKind(dp.D, kk);
                break;
            }
            case 121:
            {
                // Véhicule détruit : sa poupée part.
                ushort wid = r.ReadUInt16();
                // The vehicle is removed from vehPuppets even if its object is already gone.
                if (vehPuppets.TryGetValue(wid, out var vp)) { vehPuppets.Remove(wid); if (vp.V) UnityEngine.Object.Destroy(vp.V.gameObject); }
                break;
            }
            case 108:
                udpConfirmed = true;
                break;

            case 193:
                // Pong serveur.
                r.ReadUInt32(); // serveur seq (inutilisé)
                // Only the ping value and a boolean matter. The leading server sequence is read
                // just to advance the stream.
                OnPong(r.ReadInt32(), r.ReadBoolean());
                break;

            case 109:
                Status = r.ReadString();
                WEKickBox.Seen(Status);
                var d = DordaLin.WEBattle.Instance;
                if (d != null) d.Notice?.Invoke(Status);
                break;
        }
    }

    /// <summary>
    /// Reads three floats, x then y then z, which is 12 bytes in the order the writer overload
    /// below produces.
    /// </summary>
    private static Vector3 Vec(BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    private static void Vec(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    /// <summary>
    /// The first byte selects the datagram kind. The host handles 1 (address binding), 20 (input)
    /// and 3 (ping), and the client handles 4 (pong), 11 (vehicles) and 10 (snapshot). Other bytes
    /// are ignored.
    /// </summary>
    private void OnUdp(IPEndPoint from, byte[] data)
    {
        if (data.Length < 1) return;
        if (IsHost)
        {
            if (data[0] == 1 && data.Length >= 5)
            {
                // Rattachement de l'adresse UDP d'un joueur par son jeton.
                int token = BitConverter.ToInt32(data, 1);
                lock (conns)
                {
                    foreach (var c in conns)
                    {
                        if (c.Token != token || c.Player == null) continue;
                        bool first = c.Udp == null;
                        // A change of address is logged but accepted, so the newest address always
                        // wins.
                        if (!first && !c.Udp.Equals(from)) Debug.Log("[WE] " + c.Player.Name + " : nouvelle adresse UDP (réseau mobile), rattaché");
                        c.Udp = from;
                        c.LastIn = Time.unscaledTime;
                        if (first) Send(c, 108, null);
                    }
                }
                return;
            }
            if (data[0] == 20) { HostReadInput(from, data); return; }
            // A ping is 13 bytes: the type, a 4-byte token and 8 bytes echoed back. The reply is
            // byte 4 plus those 8 bytes, 9 in all. Closed or unknown connections get no reply.
            if (data[0] == 3 && data.Length >= 13)
            {
                // Ping : réponse immédiate avec le même horodatage.
                int token = BitConverter.ToInt32(data, 1);
                WEConn conn = null;
                lock (conns)
                {
                    foreach (var c in conns)
                        if (c.Token == token && c.Player != null && !c.Closed) { conn = c; break; }
                }
                if (conn == null) return;
                conn.LastIn = Time.unscaledTime;
                pongBuf[0] = 4;
                Buffer.BlockCopy(data, 5, pongBuf, 1, 8);
                SendUdp(from, pongBuf, 9);
            }
        }
        else
        {
            if (data[0] == 4 && data.Length >= 9)
            {
                lastUdpIn = Time.unscaledTime;
                // Reads the int at offset 5, the second half of the echoed 8 bytes, and reports
                // the pong as arriving over UDP.
                OnPong(BitConverter.ToInt32(data, 5), true);
                return;
            }
            if (data[0] == 11)
            {
                lastUdpIn = Time.unscaledTime;
                snapsUdp++;
                ClientReadVehicles(data);
                return;
            }
            if (data[0] == 10)
            {
                snapsUdp++;
                lastUdpIn = Time.unscaledTime;
                // The first UDP snapshot sends message 12 over TCP exactly once per udpAckSent
                // reset, presumably telling the host UDP reaches this client.
                if (!udpAckSent && server != null) { udpAckSent = true; Send(server, 12, null); }
                ClientReadSnapshot(data);
            }
        }
    }

    /// <summary>
    /// The host needs a cap of at least players plus 4. Example: 6 players and a cap of 8 give 10.
    /// Clients get 999 and a dedicated server is limited to ServerSoldierCap. Existing soldiers are
    /// destroyed through a copied list so WEBrain.All isn't enumerated while its objects go.
    /// </summary>
    public static void PrepareBattle(DordaLin.WEBattle d)
    {
        if (!Active) return;
        d.FirstPerson = true;
        d.MaxSoldiers = IsHost ? Mathf.Max(d.MaxSoldiers, Players.Count + 4) : 999;
        if (Dedicated) d.MaxSoldiers = Mathf.Min(d.MaxSoldiers, ServerSoldierCap);
        d.StartingSquad = 0;
        foreach (var b in new List<DordaLin.WEBrain>(DordaLin.WEBrain.All))
            if (b) UnityEngine.Object.DestroyImmediate(b.gameObject);
    }

    public static bool ViewDroneHere(DordaLin.WEBrain pilot)
    {
        // Outside a network game, and on clients, the drone view is always allowed. The host shows
        // only its own soldier's drone.
        if (!Active || !IsHost) return true;
        var me = Me;
        return me != null && me.Soldier == pilot;
    }

    public static bool MayPossess(DordaLin.WEBrain brain)
    {
        if (!Active || State != WEState.InGame) return true;
        var me = Me;
        // The host may possess only its own soldier. A client may possess only the puppet
        // registered under mySoldierId.
        if (IsHost) return me != null && brain == me.Soldier;
        return I != null && I.mySoldierId != 0 && I.puppets.ContainsKey(I.mySoldierId) && I.puppets[I.mySoldierId].Brain == brain;
    }

    private void ReturnToLobby()
    {
        // Clears every id-to-object map and player assignment before reloading MainMenu, so the
        // next battle starts with no leftover mappings.
        State = WEState.Lobby;
        foreach (var p in Players) { p.Soldier = null; p.Ready = false; }
        idOf.Clear();
        brainOf.Clear();
        vehId.Clear();
        droneId.Clear();
        shotHooked = false;
        hookedHost = null;
        Notice("Back to the lobby");
        BroadcastLobby();
        SceneManager.LoadScene("MainMenu");
    }

    private void ManageBots(DordaLin.WEBattle d)
    {
        if (Time.time < nextBot) return;
        // Runs at most every 0.6 s and spawns at most one bot per run.
        nextBot = Time.time + 0.6f;
        int humans = 0;
        foreach (var p in Players) if (p.Joined) humans++;
        int room = Mathf.Max(0, (Dedicated || OfflineWar ? ServerSoldierCap : MaxPerTeam) - humans);
        int[] want = { BotsFor(0), BotsFor(1) };
        // Bot targets are trimmed one at a time from the larger side until they fit in the room.
        // Example: with room 10 and targets 8 and 6, they pass through 7/6, 6/6 and 5/6 and end at
        // 5/5.
        while (want[0] + want[1] > room)
        {
            if (want[0] >= want[1]) want[0]--; else want[1]--;
        }
        int[] have = new int[2];
        foreach (var b in DordaLin.WEBrain.All)
            if (b && b.Alive && !IsPlayerSoldierStatic(b)) have[Mathf.Clamp(b.Team, 0, 1)]++;
        // The team with the larger shortfall gets the bot, and a tie goes to team 0.
        int team = want[0] - have[0] >= want[1] - have[1] ? 0 : 1;
        if (want[team] - have[team] <= 0) return;
        Vector3 at = DeployPoint(d, team, null);
        int saveMax = d.MaxSoldiers; d.MaxSoldiers = 999;
        int medics = 0, operators = 0;
        foreach (var b in DordaLin.WEBrain.All)
        {
            if (!b || !b.Alive || b.Team != team || IsPlayerSoldierStatic(b)) continue;
            if (b.Duty == DordaLin.WEBrain.Role.Medic) medics++;
            else if (b.Duty == DordaLin.WEBrain.Role.Operator) operators++;
        }
        int size = Mathf.Max(1, BotsFor(team));
        // Medics are filled first, up to max(2, size/5), then operators up to max(1, size/8).
        // Example: a size of 20 wants 4 medics and 2 operators. A dedicated server always spawns
        // riflemen.
        var role = medics < Mathf.Max(2, size / 5) ? DordaLin.WEBrain.Role.Medic
            : operators < Mathf.Max(1, size / 8) ? DordaLin.WEBrain.Role.Operator
            : DordaLin.WEBrain.Role.Rifleman;
        if (Dedicated) role = DordaLin.WEBrain.Role.Rifleman;
        var bot = d.Spawn(team, at, role);
        // Operator bots start with 3 drones.
        if (bot && role == DordaLin.WEBrain.Role.Operator) bot.Drones = 3;
        d.MaxSoldiers = saveMax;
        if (!bot) return;
        int sq = UnityEngine.Random.Range(0, WEFactions.Squads[team].Length);
        botSquad[bot] = sq;
        try { WEFactions.Apply(bot, team, sq, 0, 0, 0); }
        catch (Exception e) { Debug.LogWarning("[WE] bot squad: " + e.Message); }
        WEMove.Nerf(bot);
        ScanSoldiers();
    }

    public static bool IsPlayerSoldier(DordaLin.WEBrain b)
    {
        return IsPlayerSoldierStatic(b);
    }

    public static void ToOwner(DordaLin.WEBrain b, byte type, Action<BinaryWriter> fill)
    {
        // Only the host sends, and only to the first player owning this soldier who has a
        // connection. The local host player has none and gets nothing.
        if (I == null || !IsHost || !b) return;
        foreach (var p in Players)
        {
            if (p.Soldier == b && p.Conn != null)
            {
                I.Send(p.Conn, type, w => fill(w));
                return;
            }
        }
    }

    public static void ClientAction(byte act)
    {
        if (I == null || I.server == null) return;
        // Sends one action byte as message 22, only when a server connection exists.
        I.Send(I.server, 22, w => w.Write(act));
    }

    private static bool IsPlayerSoldierStatic(DordaLin.WEBrain b)
    {
        // A soldier counts as a player's when any player's Soldier references it, so bots never
        // match.
        foreach (var p in Players)
            if (p.Soldier == b) return true;
        return false;
    }
}
