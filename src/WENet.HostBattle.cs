/*
 * Runs the host's per-frame battle loop: it settles persistent or dedicated-server state, waits
 * out a claim window, hooks game events once so they are relayed to clients, respawns players,
 * feeds local and remote input into soldiers, then runs scans, inventory and voice resyncs, a
 * scripted vehicle test, perf logging and snapshots, each on its own timer. SpawnPlayer chooses a
 * position through a chain of placement rules, equips the soldier with each step guarded on its
 * own, and starts HoldPrimary to keep the rifle in hand. Vehicles get ushort ids in vehId when
 * first seen and are announced with message 120 and removed with 121.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DordaLin;
using UnityEngine;

public partial class WENet : MonoBehaviour
{
    /// <summary>
    /// Each early return skips everything below it for this frame, so the work after the
    /// claim-window check only runs once the battle is settled and in game.
    /// </summary>
    void HostBattle(WEBattle d)
    {
        FirstPersonView(d);
        // PersistentBattle may end the battle, so the State check stops the rest of the frame once
        // the game has left InGame.
        if (OfflineWar && Persistent)
        {
            PersistentBattle(d);
            if (State != WEState.InGame) return;
        }
        else if (Dedicated)
        {
            if (Persistent) PersistentBattle(d);
            else if (Players.Count == 0)
            {
                // emptySince is -1 while not counting. The first empty frame stamps the time, and
                // the lobby is restored only after EndScreenSeconds of continuous emptiness. Any
                // frame with players resets the count.
                if (emptySince < 0f) emptySince = Time.unscaledTime;
                else if (Time.unscaledTime - emptySince > EndScreenSeconds)
                {
                    emptySince = -1f;
                    ReturnToLobby();
                    return;
                }
            }
            else emptySince = -1f;
            if (State != WEState.InGame) return;
        }

        // The first call only stamps battleStartedAt. Later calls return until ClaimWindow seconds
        // of unscaled time have passed.
        if (battleStartedAt < 0f) { battleStartedAt = Time.unscaledTime; return; }
        if (Time.unscaledTime - battleStartedAt < ClaimWindow) return;

        // shotHooked ties ShotFired to the current host object. rocketHooked guards the static
        // event subscriptions so their handlers are added once. Because they stay subscribed, each
        // handler rechecks IsHost and InGame when it fires.
        if (!shotHooked && d.Host)
        {
            hookedHost = d.Host;
            hookedHost.ShotFired += OnShotFired;
            shotHooked = true;
            if (!rocketHooked)
            {
                rocketHooked = true;
                WEDrones.RocketLaunched += (p, v) =>
                { if (IsHost && State == WEState.InGame) Broadcast(M.DroneRocket,
                    (w) => { Vec(w, p); Vec(w, v); }); };
                WEDrones.GrenadeThrown += (p, v, s) =>
                { if (IsHost && State == WEState.InGame) Broadcast(M.DroneGrenade,
                    (w) => { Vec(w, p); Vec(w, v); w.Write((byte)(s ? 1 : 0)); }); };
                // A local player (no Conn) is credited directly. A remote player gets an M.Bravo
                // message instead, built from locals copied for the closure.
                WEBravo.Granted += (soldier, amount, why) =>
                {
                    if (!IsHost || State != WEState.InGame) return;
                    foreach (var pl in Players)
                        if (pl.Soldier == soldier)
                        {
                            if (pl.Conn == null) WEBravo.Add(amount, why);
                            else if (I) { int a = amount; string wy = why;
                                I.Send(pl.Conn, M.Bravo, w => { w.Write(a); w.Write(wy); }); }
                        }
                };
                // The jam is relayed only for a soldier that already has a network id in idOf.
                WEDrones.JamStarted += (soldier, dur) =>
                {
                    ushort sid;
                    if (IsHost && State == WEState.InGame && I &&
                        I.idOf.TryGetValue(soldier, out sid))
                        I.Broadcast(M.DroneJam, w => { w.Write(sid); w.Write(dur); });
                };
            }
        }

        // Apparitions : une fois mort, réapparition après un délai
        // (AutoRespawn secondes par défaut).
        foreach (var p in Players)
        {
            // Each player is in one of three cases: alive (the death stamp is cleared), newly dead
            // (stamped once and reported to WEOneLife), or without a live soldier, which falls
            // through to the respawn path.
            if (p.Soldier && p.Soldier.Alive) p.DeadSince = -1f;
            else if (p.Soldier && p.DeadSince < 0f) { p.DeadSince = Time.time; WEOneLife.Died(p); }
            else
            {
            // A chosen spawn point shortens the wait to 4 s, one-life mode uses 8 s, and otherwise
            // AutoRespawn applies.
            float wait = p.SpawnChoice != null ? 4f : WEOneLife.On ? 8f : AutoRespawn;
            // No soldier and no death stamp marks a first appearance, which bypasses the death
            // delay.
            bool noProxy = !p.Soldier && p.DeadSince < 0f;
            // Example: a player dies at Time 100 with a spawn choice, so wait is 4. At 103 the
            // player is skipped, and at 104 the spawn goes ahead.
            if (!noProxy && p.DeadSince >= 0f && Time.time - p.DeadSince < wait) continue;
            if (p.Conn != null && p.Conn.Closed) continue;
            if (!p.Joined) continue;
            if (noProxy) p.SpawnChoice = BaseChoice;   // première apparition : à la base
            //  Une exception ici ne doit pas bloquer la boucle.
            //  Prochain essai dans 3 s.
            if (Time.time < p.SpawnRetryAt) continue;
            p.SpawnRetryAt = Time.time + 3f;
            try { SpawnPlayer(d, p); }
            catch (Exception e) { Debug.LogWarning("[WE] apparition " + p.Name + " impossible : " + e); }
            // The choice is cleared whether or not the spawn succeeded, so a later retry no longer
            // carries the chosen point or its 4 s wait.
            p.SpawnChoice = null;
            }
        }

        // le soldat local suit la possession de la vue (pas en dédié)
        WEPlayer self = Me;
        // The view is handed to the local soldier only while the game state is Playing and the
        // view is not already on it.
        if (self != null && self.Soldier && self.Soldier.Alive && !Dedicated && d.Possessed != self.Soldier)
            if (WEGameState.Current == WEGameState.State.Playing)
                d.Possess(self.Soldier);

        if (self != null && self.Soldier && self.Soldier.Alive && !Dedicated)
        {
            // A gunner's input is filled by the car camera. For a driver, the touch and keyboard
            // vectors are compared and the longer one wins. Example: touch (0.2, 0.5) has
            // sqrMagnitude 0.29 and keys (0, 1) have 1, so throttle is 1 and steer is 0. Any
            // vector shorter than 0.1 forces the brake.
            var g = self.Soldier.Input;
            if (WECar.CarOf(self.Soldier))
            {
                if (WECarCam.Gunner) WECarCam.FillGunner(ref g);
                else
                {
                    var drv = WETouch.Drive;
                    var key = WEPc.DriveKeys();
                    if (key.sqrMagnitude > drv.sqrMagnitude) drv = key;
                    g.Throttle = Mathf.Clamp(drv.y, -1f, 1f);
                    g.Steer = Mathf.Clamp(drv.x, -1f, 1f);
                    g.Brake = g.Brake || drv.magnitude < 0.1f;
                }
            }
            // The edited input is written back only when HostInput reports it handled the soldier.
            if (WECar.HostInput(self.Soldier, ref g)) self.Soldier.Input = g;
        }

        // transmet pour chaque joueur distant
        foreach (var p in Players)
        {
            // Only remote players with a soldier are driven here. TriggerPulled is raised but
            // never lowered, so a late packet cannot undo a pull.
            if (p.Conn == null || !p.Soldier) continue;
            p.Soldier.PlayerControlled = true;
            p.Soldier.SemiAuto = p.SemiAuto;
            if (p.TriggerPulled > p.Soldier.TriggerPulled) p.Soldier.TriggerPulled = p.TriggerPulled;
            // Input is filtered by health before it reaches the rifle and the car code.
            if (p.HasInput) WEHealth.FilterInput(p.Soldier, ref p.Pending);
            if (p.HasInput) DriveRifle(p.Soldier, p.Pending);   // fusil + lance-roquettes
            var dr = p.Soldier.Drone;
            if (dr && dr.Flying && p.HasDrone)
            {
                dr.Yaw = p.DroneYaw; dr.Pitch = p.DronePitch; dr.Stick = p.DroneStick;
                dr.Boost = p.DroneBoost;
                // In acro mode the drone takes attitude and throttle from the remote player.
                // Otherwise any earlier remote control is cleared.
                if (p.DroneAcro) WEFpv.SetRemote(dr, p.DroneAtt, p.DroneThr, p.DroneBoost);
                else WEFpv.ClearRemote(dr);
            }

            if (p.HasInput)
            {
                // Conduite avant affectation.
                WECar.HostInput(p.Soldier, ref p.Pending);
                // The one-shot actions are cleared right after assignment, so a single press is
                // applied once, while the continuous fields persist until the next packet.
                p.Soldier.Input = p.Pending;
                // consommé une seule fois
                p.Pending.Jump = false; p.Pending.Throw = false; p.Pending.Drag = false;
                p.Pending.PickUp = false; p.Pending.Reload = false; p.Pending.Weapon = 0;
            }
        }

        ManageBots(d);
        // The scans run every 0.25 s. The next time is measured from now, so a slow frame delays
        // later scans instead of bunching them.
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 0.25f;
            ScanSoldiers();
            ScanVehicles();
            ScanDrones();
        }
        // Once a second, each connected remote player with a living soldier is sent its inventory.
        if (Time.unscaledTime >= nextBag)
        {
            nextBag = Time.unscaledTime + 1f;
            foreach (var p in Players)
                if (p.Conn != null && !p.Conn.Closed && p.Soldier && p.Soldier.Alive)
                { var b = WEInv.Read(p.Soldier); Send(p.Conn, M.InvBag, wr => WEInv.Write(wr, b)); }
            //  resynchronisation périodique (~3 s) de la voix et du silencieux
            //  des autres joueurs
            if (++bagTick % 3 == 0)
                foreach (var p in Players)
                {
                    // Players whose soldier has no network id yet are skipped.
                    ushort mid; if (!p.Soldier || !p.Soldier.Alive || !idOf.TryGetValue(p.Soldier, out mid)) continue;
                    // Null values are sent as empty strings, because BinaryWriter.Write(string)
                    // rejects null.
                    string vc = p.VoiceCall ?? ""; string sl = p.Silenced ?? "";
                    Broadcast(M.VoiceSync, w => { w.Write(mid); w.Write(vc); });
                    Broadcast(M.ModSync, w => { w.Write(mid); w.Write(sl); });
                }
        }

        // Test offline des véhicules, 15 s après le chargement du niveau.
        if (AiTest && State == WEState.InGame && WETrenchField.Active)
        {
            // This runs once, 15 s after the level loads.
            if (!testCar && Time.timeSinceLevelLoad > 15f && !testCarDone)
            {
                testCarDone = true;
                // The car is placed 9 m from tent 0 toward the world origin on the ground plane.
                // Example: a tent at (100, 0, 0) gives dir (-1, 0, 0) and tp (91, 0, 0).
                Vector3 tp = WECarTent.TentAt(0);
                Vector3 dir = new Vector3(tp.x, 0, tp.z); dir = -dir.normalized;
                tp += dir * 9f;
                RaycastHit th;
                // A ray cast down 80 m from 40 m above the spot puts the car 0.6 m over the first
                // non-trigger hit.
                if (Physics.Raycast(tp + Vector3.up * 40f, Vector3.down, out th, 80f, -1, QueryTriggerInteraction.Ignore))
                    tp.y = th.point.y + 0.6f;
                testCar = WECar.Spawn("M1114", tp, Quaternion.LookRotation(dir), 0, false);
                testCarAt = Time.time;
                Debug.Log("[WE] test : véhicule de test " + (testCar ? "créé" : "introuvable"));
                // The BTR goes 10 m to the side. With dir (-1, 0, 0), Cross(up, dir) is (0, 0, 1),
                // so bp is (91, y, 10).
                Vector3 side = Vector3.Cross(Vector3.up, dir); side = side.normalized;
                Vector3 bp = tp + side * 10f;
                if (Physics.Raycast(bp + Vector3.up * 40f, Vector3.down, out th, 80f, -1, QueryTriggerInteraction.Ignore))
                    bp.y = th.point.y + 1f;
                testBtr = WECar.Spawn("BTR80", bp, Quaternion.LookRotation(dir), 0, false);
                Debug.Log("[WE] test : BTR-80 " + (testBtr ? "créé, " + testBtr.SeatCount + " places, arme " + testBtr.Armed : "introuvable"));
            }
            if (testBtr)
            {
                // age counts from testCarAt, which is set even when the car failed to spawn.
                float age = Time.time - testCarAt;
                // After 6 s, the first team-0 bot that is alive, not player-controlled, not
                // already in a car, and accepted into seat 1 becomes the gunner.
                if (age > 6f && !testGunner)
                {
                    testGunner = true;
                    foreach (var b in WEBrain.All)
                        if (b && b.Alive && b.Team == 0 && !b.PlayerControlled && !WECar.CarOf(b) && testBtr.GetIn(b, 1))
                        { Debug.Log("[WE] test : tireur du BTR-80 en place"); break; }
                }
                if (testGunner && age < 15f)
                {
                    // The gunner aims 120 m ahead and 45 m up, sweeping ±60 m sideways with a
                    // period of about 15.7 s. It fires only after 10 s and stops at 15 s.
                    Vector3 ga = testBtr.transform.position + testBtr.transform.forward * 120f
                        + testBtr.transform.right * Mathf.Sin(age * 0.4f) * 60f + Vector3.up * 45f;
                    testBtr.GunnerInput(ga, age > 10f);
                }
                // Turret state is logged every 4 s once a gunner is seated.
                if (Time.time >= nextBtrLog && testGunner)
                {
                    nextBtrLog = Time.time + 4f;
                    Debug.Log("[WE] test : BTR-80 tourelle " + testBtr.TurretYaw.ToString("0") + "° / " + testBtr.TurretPitch.ToString("0") + "°, munitions " + testBtr.Ammo + (testBtr.Reloading ? " (rechargement)" : "") + ", bouche " + testBtr.MuzzleWorld.ToString("F1"));
                }
            }
            if (testCar)
            {
                float age = Time.time - testCarAt;
                // After 3 s, up to three bots fill seats 1 to 3 in order. The seat index advances
                // only when a bot is accepted, so a refused seat is offered to the next bot.
                if (age > 3f && !testRiders)
                {
                    testRiders = true;
                    int taken = 0;
                    foreach (var b in WEBrain.All)
                        if (b && b.Alive && b.Team == 0 && !b.PlayerControlled && taken < 3 && testCar.GetIn(b, taken + 1)) taken++;
                    Debug.Log("[WE] test : " + taken + " passagers montés, " + testCar.Riders + " à bord");
                }
                // At 43 s every occupied seat from 1 upward is emptied, and seat 0 is left as it
                // is.
                if (age > 43f && testRiders && !testRidersOut)
                {
                    testRidersOut = true;
                    for (int s = 1; s < testCar.SeatCount; s++)
                        if (testCar.SeatBrain(s)) testCar.GetOut(s);
                    Debug.Log("[WE] test : passagers descendus, " + testCar.Riders + " à bord");
                }
                // At 50 s a blast is set off 1.6 m to the car's right and 1 m up, with its health
                // logged before and after.
                if (age > 50f && !testBoom && WECombat.Instance)
                {
                    testBoom = true;
                    Debug.Log("[WE] test : roquette contre le véhicule (" + testCar.Health.ToString("0") + " points)");
                    WECombat.Instance.Detonate(testCar.transform.position + testCar.transform.right * 1.6f + Vector3.up * 1f, null, 1.2f);
                    Debug.Log("[WE] test : après l'explosion : " + testCar.Health.ToString("0") + " points, détruit=" + testCar.Wrecked);
                }
                WECar.TestDrive(testCar, age);
                if (Time.time >= nextCarLog)
                {
                    nextCarLog = Time.time + 5f;
                    Debug.Log("[WE] test : véhicule " + testCar.transform.position.ToString("F1") + " "
                        + testCar.SpeedKmh.ToString("0") + " km/h, braquage " + testCar.Steer.ToString("0")
                        + "°, roues au sol " + testCar.WheelsDown + ", à bord " + testCar.Riders);
                }
            }
        }

        // ---- perf serveur ----
        perfFrames++;
        // perfWorst keeps the longest frame seen in the current 30 s window.
        perfWorst = Mathf.Max(perfWorst, Time.unscaledDeltaTime);
        if (Time.unscaledTime >= nextPerf)
        {
            // On the first pass nextPerf is still 0, so the window is only armed and nothing is
            // logged.
            if (nextPerf > 0f)
            {
                int q = 0;
                // The largest send queue over all connections is read under the conns lock.
                lock (conns) foreach (var c in conns) q = Mathf.Max(q, c.QBytes);
                // ff is at least 1 to avoid dividing by zero. The fps figure divides the frame
                // count by the 30 s window, so 1800 frames logs 60.
                int ff = Mathf.Max(1, perfFrames);
                Debug.Log("[WE] perf fps=" + (perfFrames / 30f).ToString("0")
                    + " pire=" + (perfWorst * 1000).ToString("0") + "ms"
                    + " joueurs=" + Players.Count + " file=" + (q / 1024) + "Ko"
                    + " soldats=" + WEBrain.All.Count
                    + " | par image : envois=" + (PerfSendMs / ff).ToString("0.0") + "ms"
                    + " commandes=" + (PerfInputMs / ff).ToString("0.0") + "ms"
                    + " pas_physique=" + ((float)PerfFixedSteps / ff).ToString("0.0")
                    + " corps=" + WECorpses.Dead
                    + " | fixed=" + (WEProf.FixedMs / ff).ToString("0.0") + "ms"
                    + " physique=" + (WEProf.PhysicsMs / ff).ToString("0.0") + "ms"
                    + " update=" + (WEProf.UpdateMs / ff).ToString("0.0") + "ms"
                    + " late=" + (WEProf.LateMs / ff).ToString("0.0") + "ms");
                // The accumulators are reset so each report covers only its own window.
                PerfSendMs = PerfInputMs = 0; PerfFixedSteps = 0;
                WEProf.FixedMs = WEProf.PhysicsMs = WEProf.UpdateMs = WEProf.LateMs = 0;
            }
            nextPerf = Time.unscaledTime + 30f;
            perfFrames = 0; perfWorst = 0f;
        }

        if (Time.unscaledTime >= nextSnapshot)
        {
            // The next snapshot time advances by a fixed step to hold the rate steady, for example
            // 0.05 s at 20 Hz. When it falls more than 50 ms behind, it snaps to now instead of
            // sending a burst to catch up.
            nextSnapshot += 1f / WEProto.SnapshotHz;
            if (nextSnapshot < Time.unscaledTime - 0.05f) nextSnapshot = Time.unscaledTime;
            perfSw.Restart();
            SendSnapshots();
            SendVehicleSnapshots();
            PerfSendMs += perfSw.Elapsed.TotalMilliseconds;
        }
    }

    /// Toute arme maintenue en main : fusil, lance-roquettes ou pistolet.
    public static void TestDriveRifle(WEBrain b, WEInput inp) { DriveRifle(b, inp); }

    /// Le soldat du joueur local, sur l'hôte comme sur un client — pour les
    /// tests.
    public static WEBrain TestMine()
    {
        // On a non-dedicated host this is the local player's soldier. Elsewhere it is the puppet
        // under mySoldierId, and an id of 0 means there is none.
        if (IsHost && !Dedicated) { var me = Me; return me != null ? me.Soldier : null; }
        Puppet mp;
        if (!I || I.mySoldierId == 0) return null;
        if (!I.puppets.TryGetValue(I.mySoldierId, out mp)) return null;
        return mp.Brain;
    }

    /// <summary>
    /// The hands follow the aim only for a living soldier with a chest, while it is armed, not
    /// reloading, and either aiming or firing.
    /// </summary>
    static void DriveRifle(WEBrain b, WEInput inp)
    {
        if (!b.Alive || !b.Body || !b.Body.Body || !b.Body.Body.Chest) return;
        var gun = b.Body.Rifle;
        if (!gun || !b.Body.Armed || gun.ReloadProgress != 0f || (!inp.Aim && !inp.Fire)) return;
        Vector3 cp = b.Body.Body.Chest.transform.position;
        // Forward is the flat direction from the chest to the aim point. It falls back to the
        // soldier's facing when the aim point is within about 0.1 m horizontally.
        Vector3 fwd = Vector3.ProjectOnPlane(inp.AimPoint - cp, Vector3.up);
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : b.transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        // Each weapon type uses its own muzzle offset from the chest. The launcher's offset
        // subtracts BoreHeight, so its bore ends 0.27 m above the chest.
        Vector3 muzzle = gun.Pistol ? cp + fwd * 0.44f + right * 0.05f + Vector3.up * 0.2f
                       : gun.Launcher ? cp + fwd * 0.19f + right * 0.15f + Vector3.up * (0.27f - gun.BoreHeight)
                       : cp + fwd * 0.2f + right * 0.13f + Vector3.up * 0.1f;
        // The aim ray starts at the bore, which is BoreHeight above the muzzle point. It is
        // skipped when the aim point is closer than about 0.71 m.
        Vector3 to = inp.AimPoint - (muzzle + Vector3.up * gun.BoreHeight);
        if (to.sqrMagnitude > 0.5f) gun.Drive(muzzle, Quaternion.LookRotation(to.normalized, Vector3.up));
    }

    /// <summary>
    /// Each placement rule overrides the one before it: front deploy or base ring, then route pick,
    /// then hamlet, then squad, then bunker.
    /// </summary>
    void SpawnPlayer(WEBattle d, WEPlayer p)
    {
        WEBrain.Role role = WEBrain.Role.Rifleman;

        Vector3 pos = WEFrontGame.Active
            ? DeployPoint(d, p.Team, p.SpawnChoice)
            : d.BasePoint(p.Team) + Quaternion.Euler(0, p.Squad * 70f + p.Id * 23f, 0) * Vector3.forward * (2f + p.Squad * 2.5f);
        bool routePick = !WEFrontGame.Active && !string.IsNullOrEmpty(p.SpawnChoice)
            && p.SpawnChoice != BaseChoice;
        if (!WEFrontGame.Active && routePick) pos = DeployPoint(d, p.Team, p.SpawnChoice);
        else if (!WEFrontGame.Active)
        {
            //  Bataille hors PointsTargets : les hameaux prennent la place de
            //  la base.
            Vector3? ham = WETrenchField.HamletSpawn(p.Team);
            // A hamlet position replaces the base only when no route was picked.
            if (ham != null) pos = ClearSpot(ham.Value, 3f, 4);
        }

        //  Escouade : le point d'apparition vient de l'escouade.
        Vector3? sq = WESquadField.SpawnAt(p);
        if (sq != null) pos = sq.Value;

        //  Bunker : chacun sort du sien à l'intérieur.
        bool bnk = WEBunker.On;
        if (bnk)
        {
            Quaternion face;
            pos = WEBunker.SpawnAt(p.Id, out face);
        }

        // The soldier cap is lifted to 999 just for this spawn so a player is not refused, then
        // restored at once.
        int savedMax = d.MaxSoldiers;
        d.MaxSoldiers = 999;
        var b = d.Spawn(p.Team, pos, role);
        d.MaxSoldiers = savedMax;
        // If the spawn fails, the player stays without a soldier and the respawn loop tries again
        // after its 3 s retry gap.
        if (!b) return;
        p.Soldier = b; p.DeadSince = -1f;
        // Remote soldiers start from an empty input until their first packet arrives.
        if (p.Conn != null) { b.PlayerControlled = true; b.Input = new WEInput(); }

        //  Armes choisies ; en cas d'échec, armes par défaut.
        try { b.Equip(p.Primary, p.Pistol, 2); }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] apparition " + p.Name + " : armes " + p.Primary + "/" + p.Pistol + " : " + e);
            // A failure in the fallback equip is ignored so the spawn still finishes.
            try { b.Equip("ak74", "g17", 2); } catch { }
        }
        try { WEFactions.Apply(b, p.Team, p.Squad, p.Jacket, p.Helmet, p.Vest); }
        catch (Exception e) { Debug.LogWarning("[WE] apparition " + p.Name + " : tenue : " + e); }
        //  Silencieux selon le choix du joueur.
        try { WEMods.SetSilenced(b, p.Silenced); }
        catch (Exception e) { Debug.LogWarning("[WE] apparition " + p.Name + " : accessoires : " + e); }
        //  Équipement choisi.
        try { if (p.Gear != 0) Gear(b, p.Gear); }
        catch (Exception e) { Debug.LogWarning("[WE] apparition " + p.Name + " : équipement : " + e); }
        //  Kit de drones, sauf dans le bunker.
        if (!bnk)
            try { WEDrones.GiveKit(b, 0); }
            catch (Exception e) { Debug.LogWarning("[WE] apparition " + p.Name + " : drones : " + e); }
        // Any pending weapon switch is dropped so a stale choice does not apply to the new
        // soldier.
        p.Pending.Weapon = 0;
        //  L'arme principale reste en main les premières secondes.
        StartCoroutine(HoldPrimary(b, Time.time));
        b.name = p.Name;
        Debug.Log("[WE] apparition " + p.Name + " (" + role + ", " + p.Primary + ")");
        // An immediate scan gives the new soldier an id without waiting up to 0.25 s for the timed
        // scan.
        ScanSoldiers();
    }

    /// <summary>
    /// The checks run six times, first at 0.1 s and then every 0.5 s, about 2.6 s in all. They stop
    /// once the soldier dies or the player picks a weapon after the spawn time.
    /// </summary>
    IEnumerator HoldPrimary(WEBrain b, float since)
    {
        for (int k = 0; k < 6; k++)
        {
            yield return new WaitForSeconds(k == 0 ? 0.1f : 0.5f);
            if (!b || !b.Alive || !b.Body || b.WeaponPickAt >= since) yield break;
            //  Pistolet ou lance-roquettes en main à la place du fusil : retour
            //  au fusil, puis une seule arme tenue.
            if (b.Primary && b.Body.Rifle != b.Primary &&
                (b.Body.Rifle == b.Sidearm || b.Body.Rifle == b.Launcher)) b.SwitchWeapon(0);
            // Once the rifle is in hand, every other held weapon is stowed.
            if (b.Body.Rifle == b.Primary) OnlyHeld(b, b.Primary);
        }
    }

    /// <summary>
    /// The primary, sidearm and launcher are each checked, and errors from Stow are ignored.
    /// </summary>
    static void OnlyHeld(WEBrain b, WEGun keep)   // on ne garde en main que l'arme donnée
    {
        if (!b || !keep) return;
        var gs = new[] { b.Primary, b.Sidearm, b.Launcher };
        foreach (var g in gs)
            if (g && g != keep && g.Held) { try { g.Stow(); } catch { } }
    }

    // ---- véhicules ----

    /// Type de véhicule transmis aux clients ; vide s'il n'est pas répliqué.
    static string KindOf(WEVehicle v)
    {
        // Cars report their own kind name, a BTR and a buggy use fixed names, and a Tigr is told
        // apart from the plain buggy.
        var c = v as WECar;
        if (c) return c.KindName;
        if (v is WEBtr) return "WEBtr";
        if (v is WEBuggy) return WEModels.IsTigr(v) ? "Tigr" : "WEBuggy";
        return "";
    }

    /// <summary>
    /// Destroyed vehicles show up as null keys. They are gathered first because the dictionary
    /// cannot change during enumeration, and each is removed and announced with message 121.
    /// </summary>
    void ScanVehicles()
    {
        var dead = new List<WEVehicle>();
        foreach (var kv in vehId) if (!kv.Key) dead.Add(kv.Key);
        foreach (var v in dead) { ushort id = vehId[v]; vehId.Remove(v);
            Broadcast(121, w => w.Write(id)); }
        foreach (var v in WEVehicle.All)
        {
            // Vehicles that are already known, or not replicated, are skipped.
            if (!v || vehId.ContainsKey(v) || KindOf(v) == "") continue;
            ushort id = nextVehId++; vehId[v] = id;
            // The id and vehicle are copied into locals so the broadcast closure captures this
            // iteration's values.
            var vv = v;
            Broadcast(120, w => WriteVehicleSpawn(w, id, vv));
        }
    }

    /// Apparition d'un véhicule : id, type, camp, position et rotation.
    static void WriteVehicleSpawn(BinaryWriter w, ushort id, WEVehicle v)
    {
        // The team is written as a signed byte, and the rotation is written as four floats in x,
        // y, z, w order, which readers must follow.
        w.Write(id); w.Write(KindOf(v)); w.Write((sbyte)v.Team);
        Vec(w, v.transform.position);
        var q = v.transform.rotation; w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
    }
}
