/*
 * Handles the host's side of client requests and keeps every client's lobby view in sync. A
 * request arrives in ApplyRequest as a type byte and a reader over its body. The host's own player
 * reaches it through Request, which builds that reader locally. A remote client's Request sends
 * the same bytes to the server connection instead. Most handlers change the requesting WEPlayer
 * and then call BroadcastLobby, whose WriteLobby layout ReadLobby must read back in the same
 * order. Coroutines ask the game site about identity, admin rights and private-server access, and
 * can end in AdminKick. HostStart announces the match and calls BeginBattle, which resets every
 * network id table before the battle scene starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Networking;
using DordaLin;

public partial class WENet : MonoBehaviour {
    /// <summary>
    /// Reads r in exactly the order the sender wrote the body. An unknown type matches no case and
    /// is ignored. Many cases check State == WEState.InGame because a request can arrive after the
    /// battle has ended or before it starts.
    /// </summary>
    void ApplyRequest(WEPlayer p, byte type, BinaryReader r) {
        switch (type) {
        case 60: // container of his squad
            if (p.Soldier) WEHealth.ServerRequest(p.Soldier, r);
            break;
        case 70: // squad roster order (chief only, checked in WESquads)
            WESquads.ServerRequest(p, r);
            // Rebroadcasts after every squad order so all clients see the roster WESquads just
            // changed.
            BroadcastLobby();
            break;
        case 71: // field assignment
            WESquadField.ServerRequest(p, r);
            break;
        case 62: // admin order
            WEGameMaster.ServerRequest(p, r);
            break;
        case 9: { // soldier ready → spawn
            // A player who already joined, or who has no connection, is ignored, so a repeated
            // ready request does nothing.
            if (State != WEState.InGame || p.Joined || p.Conn == null) break;
            // his clan already deployed : he joins that squad right away
            if (!string.IsNullOrEmpty(p.Clan)) {
                // Takes the first other joined player with the same non-empty clan and team, and
                // moves p to that player's squad index before the squad check below.
                var live = Players.Find(q => q != p && q.Joined && q.Clan == p.Clan && q.Team == p.Team);
                if (live != null && live.Squad != p.Squad) { p.Squad = live.Squad; BroadcastLobby(); }
            }
            // On a dedicated server a SquadNo of zero or less refuses the deploy with a text
            // reply. Joined stays false, so the player can send the request again after joining a
            // squad.
            if (Dedicated && p.SquadNo <= 0) {
                Send(p.Conn, 109, w => w.Write("Join or create a squad to deploy"));
                break;
            }
            p.Joined = true;
            // Clears any previous soldier and death time, then sends this connection the current
            // battle through SendBattleState.
            p.Soldier = null; p.DeadSince = -1f; p.HasInput = false;
            SendBattleState(p.Conn);
            break;
        }
        case 2: { // swap team
            // The team is clamped, so a byte of 7 becomes team 1. The squad is only
            // bounds-checked: with 3 squads in that team, sq = 3 drops the request.
            int team = Mathf.Clamp(r.ReadByte(), 0, 1);
            int sq = r.ReadByte();
            if (sq >= Squads[team].Count) break;
            // The cap applies only to a real team change, so a move between squads inside the same
            // team is never refused. The rebroadcast sends the refused player the unchanged lobby.
            if (team != p.Team && Count(team) >= MaxPerTeam) {
                if (p.Conn != null) Send(p.Conn, 109, w => w.Write("Team full (20 max)"));
                BroadcastLobby();
                break;
            }
            // Leaves his WESquads membership before switching sides. A squad move inside the same
            // team keeps that membership.
            if (team != p.Team) WESquads.Leave(p);
            p.Team = team;
            p.Squad = sq;
            // Any team or squad change clears Ready, so the player has to confirm again.
            p.Ready = false;
            BroadcastLobby();
            break;
        }
        // Takes role, weapons and clothing as sent. Unlike case 41, these names are not checked
        // against WEWeaponList.
        case 4: // his custom loadout
            p.Role = r.ReadString();
            p.Primary = r.ReadString();
            p.Pistol = r.ReadString();
            p.Jacket = r.ReadByte();
            p.Helmet = r.ReadByte();
            p.Vest = r.ReadByte();
            // The gear byte is optional. A body that ends after Vest gives gear 0, so a shorter
            // message still reads without an end-of-stream error.
            p.Gear = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : 0;
            BroadcastLobby();
            break;
        case 5: // ready
            p.Ready = r.ReadBoolean();
            BroadcastLobby();
            break;
        case 72: // adopte un poste de bunker
            if (WEBunker.On && p.Soldier) {
                WEBunker.KeepSpot(p.Id, p.Soldier);
                BunkerRespawn(p);
            }
            break;
        case 40: // crash/denied line his client wants in the LOGS
            // Logs each non-empty line separately, prefixed with the player's name.
            foreach (var crashLine in r.ReadString().Split('\n'))
                if (crashLine.Length > 0) UnityEngine.Debug.Log("[WE-CRASH] " + p.Name + " | " + crashLine);
            BroadcastLobby();
            break;
        case 41: { // new loadout at his base crate, applied server side
            // Every field is read before the checks below, some of which break out early.
            string primary = r.ReadString(), pistol = r.ReadString();
            int jacket = r.ReadByte(), helmet = r.ReadByte(), vest = r.ReadByte();
            int egear = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : 0;
            var b = p.Soldier;
            // only a live soldier at his team's base crate (or in bunker mode)
            if (State != WEState.InGame || !b || !b.Alive || !b.Body) break;
            // The soldier must be alive, have a body, and be within 6 m of his team's base crate.
            // In bunker mode the distance is not checked.
            if (!WEBaseCrate.Near(b.Team, b.Here, 6f) && !WEBunker.On) break;
            // a primary must not be a pistol, a sidearm must be one
            var gun = WEWeaponList.Get(primary);
            var pk = WEWeaponList.Get(pistol);
            if (gun != null && !gun.Pistol) p.Primary = primary;
            if (pk != null && pk.Pistol) p.Pistol = pistol;
            p.Jacket = jacket;
            p.Helmet = Mathf.Clamp(helmet, 0, EndScreenSeconds);
            p.Vest = Mathf.Clamp(vest, 0, EndScreenSeconds);
            // Re-equips using the player record, so any refused weapon falls back to the one he
            // already had. Gear then applies the optional gear bits.
            Reequip(b, p.Primary, p.Pistol, p.Team, p.Squad, p.Jacket, p.Helmet, p.Vest);
            Gear(b, egear);
            // Only a soldier with a network id is announced. Type 113 carries his id and full
            // layout, and DoLoot uses the same layout.
            if (idOf.TryGetValue(b, out ushort sid))
                Broadcast(113, w => { w.Write(sid); w.Write(p.Primary); w.Write(p.Pistol); w.Write((byte)p.Team); w.Write((byte)p.Squad); w.Write((byte)p.Jacket); w.Write((byte)p.Helmet); w.Write((byte)p.Vest); w.Write((byte)egear); });
            BroadcastLobby();
            break;
        }
        case 42: { // his drone kit at the squad's base crate
            int kind = r.ReadByte();
            var s = p.Soldier;
            if (State != WEState.InGame || !s || !s.Alive) break;
            // The kit is given only within 6 m of the drone crate of the soldier's team.
            if (!WEDrones.NearCrate(s.Team, s.Here, 6f)) break;
            WEDrones.GiveKit(s, kind);
            break;
        }
        case 43: // he scrambles the enemy drones near him
            if (State == WEState.InGame && p.Soldier) WEDrones.ActivateJammer(p.Soldier);
            break;
        case 44: // spawn-map clic : préférence de pose
            p.SpawnChoice = r.ReadString();
            break;
        case 52: { // support call : host resolves it
            byte sup = r.ReadByte();
            Vector3 tposs = Vec(r);
            // Vec reads the target position. Support resolves the call only for a living soldier.
            if (State == WEState.InGame && p.Soldier && p.Soldier.Alive) Support(p, sup, tposs);
            break;
        }
        case 57: { // take a vehicle of the chosen kind at the car tent
            string kind = r.ReadString();
            if (State == WEState.InGame && p.Soldier && p.Soldier.Alive) WECarTent.TakeKind(p.Soldier, kind);
            break;
        }
        case 56: {                        // client hit claim: only verified on host
            int sid = r.ReadUInt16();
            int part = r.ReadByte();
            // The direction is sent as three signed 16-bit values in thousandths, so (1000, 0,
            // -500) becomes (1, 0, -0.5).
            Vector3 dir = new Vector3(r.ReadInt16(), r.ReadInt16(), r.ReadInt16()) * 0.001f;
            if (State == WEState.InGame) HitClaim(p, (ushort)sid, part, dir);
            break;
        }
        case 51: // re-deploy (death screen : respawn here)
            if (p.Soldier && p.Soldier.Alive) {
                // Only a living soldier starts WESuicide. A dead one is left to the normal death
                // flow.
                WESuicide.Begin(p.Soldier);
                UnityEngine.Debug.Log("[WE] " + p.Name + " : réapparition demandée");
            }
            break;
        case 46: { // body search : he takes an item from a corpse
            int did = r.ReadUInt16();
            string what = r.ReadString();
            // The corpse id is looked up in brainOf. An unknown id makes the request do nothing.
            if (State == WEState.InGame && p.Soldier && brainOf.TryGetValue((ushort)did, out WEBrain dead))
                DoLoot(p, dead, what);
            break;
        }
        case 50: { // order to my squad (squad leader)
            int ord = r.ReadByte();
            Vector3 target = Vec(r);
            // Order values above 4 are dropped. Values 0 to 4 are cast to WEOffensive.Order and
            // given to the whole team, tagged with the soldier's object name.
            if (State == WEState.InGame && p.Soldier && p.Soldier.Alive && ord <= 4)
                WEOffensive.Give(p.Team, (WEOffensive.Order)ord, target, p.Soldier.name);
            break;
        }
        case 49: { // voice emote : animation + icon, broadcast to everyone
            int emote = r.ReadByte();
            // The emote byte is relayed as received, with the speaker's network id, on type 134.
            if (State == WEState.InGame && p.Soldier && p.Soldier.Alive && idOf.TryGetValue(p.Soldier, out ushort esid))
                Broadcast(134, w => { w.Write(esid); w.Write((byte)emote); });
            break;
        }
        case 48: { // spade dig relayed to everyone
            Vector3 at = Vec(r), away = Vec(r);
            if (State == WEState.InGame && p.Soldier && p.Soldier.Alive
                && (p.Soldier.Here - at).magnitude < 4f) ServerDig(at, away);
            break;
        }
        case 54: case 58: { // voice : heard within 60 m (58 = squadmates also hear at any range)
            bool sqLong = type == 58;
            int vlen = r.ReadUInt16();
            // ReadUInt16 cannot be negative, so this keeps bodies of 1 to 4000 bytes. The voice
            // bytes are read before the soldier checks.
            if (vlen <= 0 || vlen > 4000) break;
            byte[] vdata = r.ReadBytes(vlen);
            if (State != WEState.InGame || !p.Soldier || !p.Soldier.Alive) break;
            if (!idOf.TryGetValue(p.Soldier, out ushort svid)) break;
            Vector3 vat = p.Soldier.Here;
            // The outgoing packet is built once, at the first listener, and the same Writer is
            // reused for every later connection.
            Writer vb = null;
            lock (conns) {
                foreach (var c in conns) {
                    var lp = c.Player;
                    if (lp == null || lp == p || !lp.Soldier) continue;
                    // Listeners within 60 m get type 124. Beyond that, only a type 58 message
                    // reaches a listener with the same positive SquadNo and team, on type 125. At
                    // 80 m a squadmate hears type 58 but not type 54.
                    bool near = (lp.Soldier.Here - vat).magnitude <= 60f;
                    bool squad = !near && sqLong && p.SquadNo > 0
                        && lp.SquadNo == p.SquadNo && lp.Team == p.Team;
                    if (near || squad)
                        Send(c, (byte)(near ? 124 : 125),
                            vb ?? (vb = new Writer(bw => { bw.Write((ushort)svid); bw.Write((ushort)vlen); bw.Write(vdata); })));
                }
            }
            // On a listen host the local player is handed the audio directly through
            // WEVoice.Receive, under the same 60 m and squad rule. The last argument is true when
            // only squad range applies.
            var ls = Me;   // the host's own loopback talker gets the same rule
            if (!Dedicated && ls != null && ls != p && ls.Soldier && ls.Soldier.Alive) {
                bool near = (ls.Soldier.Here - vat).magnitude <= 60f;
                bool squad = !near && sqLong && p.SquadNo > 0
                    && ls.SquadNo == p.SquadNo && ls.Team == p.Team;
                if (near || squad) WEVoice.Receive(p.Soldier, vdata, !near);
            }
            break;
        }
        case 47: { // admin code entered on the landing page
            string code = r.ReadString();
            // Stops after success or after 5 failed attempts, and further codes are then dropped
            // without a log line.
            if (p.Admin || p.CodeTries >= 5) break;   // 5 tries, then silence
            // On a listen host even a correct code counts as a failed try. On success AdminKeep
            // starts the 20 s keepalive.
            if (WEGameMaster.CodeOk(code) && Dedicated) {   // no code admin on a listen host
                p.Admin = true;
                UnityEngine.Debug.Log("[WE] admin en jeu (code) : " + p.Name);
                StartCoroutine(AdminKeep(p));
            } else {
                p.CodeTries++;
                UnityEngine.Debug.LogWarning("[WE] code admin faux : " + p.Name);
            }
            break;
        }
        case 45: // mute state set from the web app
            p.Silenced = r.ReadString();
            if (p.Soldier) WEMods.SetSilenced(p.Soldier, p.Silenced);
            // A null silence string is broadcast as an empty string, together with the soldier's
            // id on type 119.
            if (p.Soldier && idOf.TryGetValue(p.Soldier, out ushort lsid)) {
                string sx = p.Silenced ?? "";
                Broadcast(119, w => { w.Write(lsid); w.Write(sx); });
            }
            break;
        case 6: // match setup (leader, lobby only)
            // Only the leader may change the map. BotCode is clamped, so a byte of 150 becomes 99.
            if (p.Id != LeaderId) break;
            if (Dedicated && Persistent) break;   // persistent server : the leader does not pick map/bots
            Map = r.ReadString();
            BotCode = Mathf.Clamp(r.ReadByte(), 0, 99);
            BroadcastLobby();
            break;
        case 8: // start
            // HostStart checks that this is the host and the lobby state.
            if (p.Id != LeaderId) break;
            HostStart();
            break;
        }
    }

    /// <summary>
    /// Weapons and cosmetics sit in separate try blocks, so a faction failure cannot undo an equip.
    /// Grenades are issued at a minimum of 2: with GrenadesIssued 0 the soldier gets 2, with 3 he
    /// gets 3.
    /// </summary>
    public static void Reequip(WEBrain b, string prim, string pist, int team, int squad,
                               int jacket, int helmet, int vest) {
        if (!b) return;
        try { b.Equip(prim, pist, Mathf.Max(2, b.GrenadesIssued)); }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[WE] rééquipement : " + e.Message); }
        try { WEFactions.Apply(b, team, squad, jacket, helmet, vest); }
        catch { /* cosmetics are best effort ; the weapons are not */ }
    }

    // ---- kill feed ---------------------------------------------------
    // side : 0 no killer, 1 enemy, 2 friendly, 3 self
    public static void KilledBy(WEBrain victim, WEBrain killer) {
        if (!victim) return;
        string name = "", pid = "", weapon = "";
        // No killer gives 0, the victim himself gives 3, a teammate gives 2, and anyone else gives
        // 1.
        int side = !killer ? 0
            : killer == victim ? 3
            : killer.Team == victim.Team ? 2 : 1;
        if (killer) {
            WEPlayer kp = null;
            foreach (var q in Players)
                if (q.Soldier == killer) { kp = q; break; }
            // A player-controlled killer shows the player's name. Otherwise the killer's object
            // name is used.
            name = kp != null ? kp.Name : killer.name ?? "soldier";
            // TrimStart removes every leading '#', so a Pid of "##42" becomes "#42". An empty Pid
            // shows "player" plus the player id, and a killer with no player shows "BOT".
            pid = kp != null ? (string.IsNullOrEmpty(kp.Pid) ? "player " + kp.Id
                                                             : "#" + kp.Pid.TrimStart('#')) : "BOT";
            try {
                // Any exception while reading the weapon leaves weapon empty. A car the killer is
                // in then overrides it with the vehicle's name.
                if (killer.Drone) weapon = "drone";
                else if (killer.Body && killer.Body.Rifle && killer.Body.Rifle.Def != null)
                    weapon = killer.Body.Rifle.Def.Name;
            } catch { }
            // a car killed him : the feed shows the vehicle
            WECar inCar = WECar.CarOf(killer);
            if (inCar && inCar.Kind != null) weapon = inCar.Kind.Name;
        }
        var my = WEBattle.Instance;
        // When this machine is possessing the victim, the killer details are shown locally without
        // any network message.
        if (!Dedicated && my && my.Possessed == victim)
            WERealism.SetKiller(name, pid, side, weapon);
        // The rest runs only on an active host. It logs the kill and sends type 180 to the
        // connection of each player whose soldier is the victim.
        if (I == null || !Active || !IsHost) return;
        WEKillLog.Kill(victim, killer);
        foreach (var q in Players) {
            if (q.Soldier != victim || q.Conn == null) continue;
            string n = name, p = pid, w2 = weapon; int s = side;
            I.Send(q.Conn, 180, w => { w.Write(n); w.Write(p); w.Write((byte)s); w.Write(w2); });
        }
    }

    // chute open/ground, relayed to everyone (host only ; ev 0/1)
    public static void ChuteEvent(WEBrain b, int ev) {
        // Runs only on an active host and only for a soldier that has a network id.
        if (I == null || !IsHost || !Active || !b) return;
        if (I.idOf.TryGetValue(b, out ushort sid))
            I.Broadcast(179, w => { w.Write(sid); w.Write((byte)ev); });
    }

    /// <summary>
    /// Gear bits: 1 launcher, 2 jammer, 4 extra supplies, 8 night vision, 16 parachute. For
    /// example, 5 gives the launcher and the supplies. Jammer, night vision and parachute are
    /// turned on or off on every call.
    /// </summary>
    public static void Gear(WEBrain b, int gear) {
        if (!b) return;
        try {
            if ((gear & 1) != 0) b.EquipLauncher(4);
            else if (b.Launcher && b.Duty != WEBrain.Role.Grenadier) {
                if (b.Body && b.Body.Rifle == b.Launcher) b.SwitchWeapon(0);
                UnityEngine.Object.Destroy(b.Launcher.gameObject);
                b.Launcher = null;
            }
        } catch (Exception e) { UnityEngine.Debug.LogWarning("[WE] lance-roquettes : " + e.Message); }
        WEDrones.SetJammer(b, (gear & 2) != 0);
        WENvg.SetWorn(b, (gear & 8) != 0);
        WEChute.Give(b, (gear & 16) != 0);
        // packed.Add is false for a soldier already in the set, so the extra grenades, bandages,
        // tourniquet and injector are given only once per soldier.
        if ((gear & 4) != 0 && packed.Add(b)) { b.Grenades += 2; b.Bandages += 2; b.Tourniquets += 1; b.Injectors += 1; }
    }

    // ---- body search -------------------------------------------------
    void DoLoot(WEPlayer p, WEBrain dead, string item) {
        // Does nothing if WEInv.Loot refuses. Otherwise the weapons the soldier now holds are
        // copied into the player record, so later re-equips and lobby broadcasts use the looted
        // guns.
        var b = p.Soldier;
        if (!WEInv.Loot(b, dead, item)) return;
        if (b.Primary && b.Primary.Def != null) p.Primary = b.Primary.Def.Id;
        if (b.Sidearm && b.Sidearm.Def != null) p.Pistol = b.Sidearm.Def.Id;
        // refresh his layout everywhere
        if (idOf.TryGetValue(b, out ushort sid)) {
            var pl = p;
            // This gear byte carries only bit 1 (launcher) and bit 2 (jammer).
            int gear = (b.Launcher ? 1 : 0) | (WEDrones.HasJammer(b) ? 2 : 0);
            Broadcast(113, w => { w.Write(sid); w.Write(pl.Primary); w.Write(pl.Pistol);
                w.Write((byte)pl.Team); w.Write((byte)pl.Squad); w.Write((byte)pl.Jacket);
                w.Write((byte)pl.Helmet); w.Write((byte)pl.Vest); w.Write((byte)gear); });
        }
    }

    // Loot taken on the host machine : the host's own soldier goes through
    // the same path (no message needed), anyone else loots directly.
    public static void HostLoot(WEBrain me, WEBrain dead, string item) {
        // The host's own soldier loots through DoLoot so his player record and broadcast are
        // updated. Any other soldier loots directly without a broadcast.
        if (!I) return;
        var p = Me;
        if (p != null && p.Soldier == me) I.DoLoot(p, dead, item);
        else WEInv.Loot(me, dead, item);
    }

    /// <summary>
    /// Returns 0 when there is no instance, the soldier is null, or he has no id.
    /// </summary>
    public static ushort HostIdOf(WEBrain b) =>
        (I != null && b && I.idOf.TryGetValue(b, out ushort id)) ? id : (ushort)0;
    public static WEBrain HostBrain(ushort id) =>
        I != null && I.brainOf.TryGetValue(id, out WEBrain b) ? b : null;
    /// <summary>
    /// The client-side lookup goes through puppets rather than brainOf.
    /// </summary>
    public static WEBrain ClientBrain(ushort id) =>
        I != null && I.puppets.TryGetValue(id, out Puppet pp) && pp != null ? pp.Brain : null;
    public static void BroadcastAll(byte type, Action<BinaryWriter> fill) {
        // Sends only when this machine is the active host, and does nothing otherwise.
        if (I && IsHost && Active) I.Broadcast(type, w => fill(w));
    }
    public static ushort PuppetIdOf(WEBrain b) {
        if (!I || !b) return 0;
        // Scans the puppets linearly and returns 0 if no puppet matches.
        foreach (var kv in I.puppets) if (kv.Value.Brain == b) return kv.Key;
        return 0;
    }

    /// <summary>
    /// Writes the body into memory. On the host it is applied at once to Me through a fresh reader,
    /// and dropped if there is no Me. On a client the raw bytes are sent to the server connection.
    /// A null fill gives an empty body, as StartMatch uses.
    /// </summary>
    public static void Request(byte type, Action<BinaryWriter> fill) {
        if (!I) return;
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        fill?.Invoke(bw);
        if (IsHost) {
            var me = Me;
            if (me != null)
                I.ApplyRequest(me, type, new BinaryReader(new MemoryStream(ms.ToArray())));
        } else if (I.server != null) {
            byte[] body = ms.ToArray();
            I.Send(I.server, type, w => w.Write(body));
        }
    }

    // match setup, leader only (works from a phone : host applies, clients ask)
    public static void SetMatch(string map, int bots) {
        // A client sets Map and BotCode locally at once, then asks the host with type 6, where
        // ApplyRequest checks the leader and persistence again.
        if (!IsLeader) return;
        bots = Mathf.Clamp(bots, 0, 99);
        if (IsHost) { Map = map; BotCode = bots; I.BroadcastLobby(); }
        else { Map = map; BotCode = bots; Request(6, w => { w.Write(map); w.Write((byte)bots); }); }
    }

    public static void StartMatch() {
        if (!IsLeader) return;
        if (IsHost) HostStart(); else Request(8, null);
    }

    /// <summary>
    /// Resends type 185 every 20 s of real time while the player is present, connected and admin.
    /// Send exceptions are swallowed so the loop keeps going.
    /// </summary>
    IEnumerator AdminKeep(WEPlayer p) {
        while (Players.Contains(p) && p.Conn != null && p.Admin) {
            try { Send(p.Conn, 185, w => w.Write(true)); } catch { }
            yield return new WaitForSecondsRealtime(20f);
        }
    }

    // Asks the website whether his device belongs to a game admin. Retried,
    // because the site can be slow to answer. Non-admin verdicts are never
    // sent and never shown.
    IEnumerator AdminCheck(WEPlayer p) {
        // Makes up to 4 attempts, 3 s apart, each with an 8 s timeout. It stops at the first
        // successful HTTP response whatever its content. The player counts as admin if the body,
        // with spaces removed, contains "admin":true.
        bool yes = false, answered = false;
        for (int tries = 0; tries < 4 && !answered; tries++) {
            if (tries > 0) yield return new WaitForSecondsRealtime(3f);
            // If the player left or lost his connection, the check ends without changing Admin.
            if (!Players.Contains(p) || p.Conn == null) yield break;   // left / disconnected
            using (var req = UnityWebRequest.Get(
                WEConfig.Site("https://game-site.example/api/game_admin?device=")
                + Uri.EscapeDataString(p.Device))) {
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (!Players.Contains(p) || p.Conn == null) yield break;
                if (req.result == UnityWebRequest.Result.Success) {
                    answered = true;
                    yes = req.downloadHandler.text.Replace(" ", "").Contains("\"admin\":true");
                }
            }
        }
        p.Admin = yes || p.Admin;   // never down-grade a code validation that raced in
        // A negative answer sends nothing. A positive one starts the same 20 s keepalive loop as
        // AdminKeep.
        if (!yes) yield break;
        UnityEngine.Debug.Log("[WE] admin en jeu : " + p.Name);
        // keepalive : re-sent every 20 s until the player leaves
        while (Players.Contains(p) && p.Conn != null && p.Admin) {
            try { Send(p.Conn, 185, w => w.Write(true)); } catch { }
            yield return new WaitForSecondsRealtime(20f);
        }
    }

    // Private server gate : only a member of an approved team may play.
    IEnumerator TeamCheck(WEPlayer p) {
        string why = "noteam", team = "";
        bool ok = false, answered = false;
        // Makes up to 3 attempts, 2 s apart. A missing device counts as answered with "nolink" and
        // sends no request. If the player leaves meanwhile, the check ends without a kick.
        for (int tries = 0; tries < 3 && !answered; tries++) {
            if (tries > 0) yield return new WaitForSecondsRealtime(2f);
            if (string.IsNullOrEmpty(p.Device)) { why = "nolink"; answered = true; break; }
            using (var req = UnityWebRequest.Get(
                WEConfig.Site("https://game-site.example/api/onelife_access?device=") + Uri.EscapeDataString(p.Device))) {
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (!Players.Contains(p) || p.Conn == null) yield break;
                if (req.result == UnityWebRequest.Result.Success) {
                    string t = req.downloadHandler.text.Replace(" ", "");
                    answered = true;
                    ok = t.Contains("\"ok\":true");
                    why = JsonField(t, "why");
                    team = JsonField(t, "team");
                }
            }
        }
        if (ok) UnityEngine.Debug.Log("[WE] serveur privé : " + p.Name + " entre (team " + team + ")");
        else {
            // No successful response gives the try-again message. Otherwise the why field picks
            // the text, and an empty or unknown why falls to the last message.
            string msg = !answered
                ? "KICKED - PRIVATE SERVER\nThe team check is not available right now. Try again in a minute."
                : why == "nolink"
                ? "KICKED - PRIVATE SERVER (teams only)\nLink your Discord account in the game first (main menu), then join again.\nNo team yet? Request one in #team-requests on the DordaLin Discord."
                : why == "nomember"
                ? "KICKED - PRIVATE SERVER (teams only)\nJoin the DordaLin Discord with the account linked in the game,\nthen request a team in #team-requests."
                : "KICKED - PRIVATE SERVER (teams only)\nOnly players of an approved team can play here.\nCreate your team (5 players min.) in #team-requests on the DordaLin Discord.";
            UnityEngine.Debug.Log("[WE] serveur privé : " + p.Name + " refusé (" + (answered ? why : "site injoignable") + ")");
            AdminKick(p, msg);
        }
    }

    IEnumerator WhoIs(WEPlayer p) {
        // AdminAsked makes sure AdminCheck starts only once per player.
        if (!p.AdminAsked) { p.AdminAsked = true; StartCoroutine(AdminCheck(p)); }
        using (var req = UnityWebRequest.Get(
            WEConfig.Site("https://game-site.example/api/social/who?tag=") + Uri.EscapeDataString(p.Device))) {
            req.timeout = 8;
            yield return req.SendWebRequest();
            // A failed request, or a player who left, ends here before any ban check.
            if (req.result != UnityWebRequest.Result.Success || !Players.Contains(p)) yield break;
            string r = req.downloadHandler.text;
            p.Pid = JsonField(r, "pid");
            // The clan is reset to empty here, and Pid is empty when the response has no pid
            // string.
            p.Clan = "";
            if (p.Soldier) p.Soldier.name = p.Name;
            if (p.Pid.Length > 0) UnityEngine.Debug.Log("[WE] joueur " + p.Name + " #" + p.Pid);
            if (!p.AdminAsked) { p.AdminAsked = true; StartCoroutine(AdminCheck(p)); }
            // bans are checked against the device and the player id
            string reason;
            // The ban list is checked only once a Pid is known. WEOneLife.Blocked is checked next,
            // and a player who passes both is welcomed and the lobby is rebroadcast.
            if (p.Pid.Length > 0 && WEAdmin.Banned("", p.Device, out reason, p.Pid)) {
                AdminKick(p, reason);
                yield break;
            }
            if (WEOneLife.Blocked(p.Device, p.Pid, out reason)) { AdminKick(p, reason); yield break; }
            WEOneLife.Welcome(p);
            BroadcastLobby();
        }
    }

    /// <summary>
    /// Matches only string values, so {"pid":"42"} gives "42" but {"pid":42} gives "". Only the
    /// first match is used, and the value cannot contain a quote. Null json or no match returns "".
    /// </summary>
    static string JsonField(string json, string key) {
        var m = System.Text.RegularExpressions.Regex.Match(json ?? "",
            "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }

    void BroadcastLobby() => Broadcast(102, WriteLobby);

    /// <summary>
    /// The layout must mirror ReadLobby. It writes map, bot byte, leader int, the in-battle flag,
    /// then per team a squad count byte and names. Next come a player count byte and fixed fields
    /// per player, then a second pass of Pid and Clan, and finally WESquads.
    /// </summary>
    static void WriteLobby(BinaryWriter w) {
        w.Write(Map);
        w.Write((byte)BotCode);
        w.Write(LeaderId);
        // lets a lobby know the server is already in battle
        w.Write(State == WEState.InGame);
        for (int t = 0; t < 2; t++) {
            w.Write((byte)Squads[t].Count);
            foreach (string s in Squads[t]) w.Write(s);
        }
        w.Write((byte)Players.Count);
        foreach (var p in Players) {
            w.Write(p.Id);
            w.Write(p.Name);
            w.Write((byte)p.Team);
            w.Write((byte)p.Squad);
            w.Write(p.Role);
            w.Write(p.Primary);
            w.Write(p.Pistol);
            w.Write(p.Ready);
            w.Write((byte)p.Jacket);
            w.Write((byte)p.Helmet);
            w.Write((byte)p.Vest);
        }
        // appended after 'ready' so an older build stops reading where it needs to
        foreach (var p in Players) {
            // A null Pid or Clan is written as an empty string.
            w.Write(p.Pid ?? "");
            w.Write(p.Clan ?? "");
        }
        WESquads.Write(w);
    }

    /// <summary>
    /// Replaces Squads and Players with new objects, so per-player fields not in the lobby, such as
    /// Soldier and Conn, keep their defaults. The trailing sections are read only when bytes
    /// remain, which lets a shorter message still load.
    /// </summary>
    static void ReadLobby(BinaryReader r) {
        Map = r.ReadString();
        BotCode = r.ReadByte();
        LeaderId = r.ReadInt32();
        ServerInBattle = r.ReadBoolean();
        for (int t = 0; t < 2; t++) {
            Squads[t].Clear();
            int c = r.ReadByte();
            for (int i = 0; i < c; i++) Squads[t].Add(r.ReadString());
        }
        Players.Clear();
        int n = r.ReadByte();
        for (int i = 0; i < n; i++) {
            Players.Add(new WEPlayer {
                Id = r.ReadInt32(),
                Name = r.ReadString(),
                Team = r.ReadByte(),
                Squad = r.ReadByte(),
                Role = r.ReadString(),
                Primary = r.ReadString(),
                Pistol = r.ReadString(),
                Ready = r.ReadBoolean(),
                Jacket = r.ReadByte(),
                Helmet = r.ReadByte(),
                Vest = r.ReadByte(),
            });
        }
        try {
            if (r.BaseStream.Position < r.BaseStream.Length) {
                foreach (var p in Players) {
                    p.Pid = r.ReadString();
                    p.Clan = r.ReadString();
                }
            }
        } catch { }
        try {
            if (r.BaseStream.Position < r.BaseStream.Length) WESquads.Read(r);
        } catch (Exception e) { UnityEngine.Debug.LogWarning("[WE] escouades : " + e.Message); }
    }

    public static void HostStart() {
        // Runs only on a host still in the lobby. It sends map, bots, frontline points and the
        // one-life flag on type 103 before switching state.
        if (!IsHost || State != WEState.Lobby) return;
        I.Broadcast(103, w => {
            w.Write(Map);
            w.Write((byte)BotCode);
            w.Write(WEFrontline.Points);
            w.Write(WEOneLife.On);
        });
        I.BeginBattle();
    }

    /// <summary>
    /// Every id, puppet and pending table is cleared, so ids from a previous battle cannot resolve.
    /// Every listed player is marked Joined with no soldier. onlineBattle is true only on clients.
    /// </summary>
    void BeginBattle() {
        State = WEState.InGame;
        onlineBattle = !IsHost;
        battleStartedAt = -1f;
        idOf.Clear();
        brainOf.Clear();
        puppets.Clear();
        pendingSpawns.Clear();
        vehId.Clear();
        vehPuppets.Clear();
        pendingVehicles.Clear();
        droneId.Clear();
        dronePuppets.Clear();
        pendingDrones.Clear();
        myDrone = null;
        digs.Clear();
        pendingDigs.Clear();
        mySoldierId = 0;
        shotHooked = false;
        hookedHost = null;
        foreach (var p in Players) { p.Soldier = null; p.DeadSince = -1f; p.HasInput = false; p.Joined = true; }
        DordaLin.WEMatch.Map = Map;
        // Solo mode applies when WarHost is off, the map is "Bunker", or WECine is on. Any other
        // case plays Capture.
        DordaLin.WEMatch.Mode = !WarHost || Map == "Bunker" || WECine.On
            ? DordaLin.WEGameMode.Solo
            : DordaLin.WEGameMode.Capture;
        WEFactions.SetupTeams(false);
        if (Dedicated) {
            // dedicated server : load the battle scene directly
            DordaLin.WEScenes.CurrentMap = Map;
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                DordaLin.WEScenes.SceneOf(Map));
            return;
        }
        // Starts the battle in place when a WEGameState exists and the loader is not busy.
        // Otherwise it switches to the battle scene for Map.
        var gs = UnityEngine.Object.FindFirstObjectByType<DordaLin.WEGameState>();
        if (gs && !DordaLin.WELoader.Busy) gs.StartBattle();
        else DordaLin.WEScenes.ToBattle(Map);
    }
}
