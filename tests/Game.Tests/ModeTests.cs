/*
 * Plays whole rounds to check the game modes: capture and frontline scoring, bot replacement, safe
 * bases, squads with their rallies and FOBs, one-life play, support calls, offensive orders, the
 * game master's end of round, and redeploying after death. Other players are Lan clients that send
 * numbered requests to the host and wait for its numbered replies. The local player works the map
 * tablet through simulated keys and clicks. Time advances frame by frame, mostly in bounded loops
 * that wait for a condition. Tests that change the round, the time scale or shared switches
 * restore them in finally blocks, usually by returning to the menu or removing the clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class ModeTests
    {
        /// <summary>
        /// Builds the list at once, so callers can kill the returned bots while walking it. The b
        /// check drops destroyed soldiers, and soldiers held by players are left out.
        /// </summary>
        static IEnumerable<WEBrain> Bots(int team) => WEBrain.All.Where(b => b && b.Alive && b.Team == team && !b.PlayerControlled && !WENet.IsPlayerSoldier(b)).ToList();

        // The player's own soldier, alive and in his hands (after a respawn if he had fallen).
        // The player's soldier standing in the battle, a new one if earlier tests left him dead, down or flying.
        static WEBrain Me() => Game.Soldier(WEBattle.Instance);

        // The map tablet on M; a button under it; a click on the map where a world point shows on it.
        static void Map(bool open) { if (WEMap.Open != open) VehicleTests.Press(KeyCode.M); Assert.Equal(open, WEMap.Open); }

        /// <summary>
        /// Turns a world point into a screen point on the open map, then moves, presses and
        /// releases the mouse a frame apart so each step is seen on its own.
        /// </summary>
        static void ClickMap(Vector3 world)
        {
            Assert.True(WEMap.MapUV(world, out var uv), "off the map: " + world);
            // At 1920×1080 the square is 928.8 px wide and starts 495.6 px from the left and 75.6
            // px from the bottom, so uv (0.5, 0.5) lands at (960, 540).
            float m = Mathf.Min(Screen.width, Screen.height) * 0.86f;      // the map's square in the middle of the screen
            InputState.MoveMouse(new Vector2((Screen.width - m) * 0.5f + uv.x * m, (Screen.height - m) * 0.5f + uv.y * m)); Game.Frames(1);
            InputState.KeyDown(KeyCode.Mouse0); Game.Frames(1);
            InputState.KeyUp(KeyCode.Mouse0); Game.Frames(1);
        }

        // The player leads a squad of his own, as CREATE on the lobby's squad page asks the host, or leaves it.
        static void Lead(bool lead) => WENet.Request(70, w => { w.Write((byte)(lead ? 1 : 3)); if (lead) { w.Write("Alpha"); w.Write((byte)0); } });

        /// <summary>
        /// Measures distance on the ground plane with height ignored: (3, 10, 4) and the origin are
        /// 5 apart.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Throws unless the round has exactly one home base for the team.
        /// </summary>
        static WEBasePoint HomeOf(int team) => WEFrontGame.Instance.Points.Single(p => p.HomeBase && p.HomeTeam == team);

        [Fact]
        public void ACaptureRoundIsWonByTakingTheEnemyBaseAndHoldingEveryPointTwoMinutes()
        {
            // Returning to the menu first makes the battle a new one with untouched points.
            Game.Menu();
            var battle = Game.Battle();
            var g = WEFrontGame.Instance;
            Assert.True(WEFrontGame.Active && g.Started && g.Winner < 0);
            Assert.Equal(WELang.T("CAPTURE"), WEFrontline.ModeName);
            Assert.Equal(new[] { 0, 1 }, g.Points.Where(p => p.HomeBase).Select(p => p.Owner).OrderBy(o => o));
            Assert.Equal(5, g.Points.Count(p => !p.HomeBase && p.Owner == -1));
            try
            {
                // Team 1 fields nobody more; two men of team 0 walk onto its base.
                WENet.OffBots[1] = 0;
                // With no team 1 bots left and none fielded again, nobody contests the base.
                foreach (var b in Bots(1)) WEHealth.KillNow(b.Body, null);
                var home = HomeOf(1);
                var events = new List<(WEBasePoint p, int from, int to)>();
                g.PointEvent += (p, from, to) => events.Add((p, from, to));
                // Places two bots 2 m apart on the enemy home.
                for (int i = 0; i < 2; i++) battle.SpawnBot(0, home.transform.position + new Vector3(i * 2f, 0f, 0f));
                Game.Seconds(0.5f);
                // Half a second on, the base is contested and closed to its own side's landing.
                Assert.False(g.CanSpawnAt(home, 1), "team 1 still lands on a base the enemy stands on");
                for (int i = 0; i < 1200 && home.Owner != 0; i++) Engine.Frame();
                Assert.Equal(0, home.Owner);
                // Ownership goes through neutral: team 1 loses the base to -1 first, then team 0
                // takes it.
                Assert.Equal(new[] { (home, 1, -1), (home, -1, 0) }, events.Where(e => e.p == home));
                // With its home gone, team 1 has no front spawn.
                Assert.Null(g.FrontSpawn(1));

                // Every point held: the round is won two minutes later, not before. Nobody fights
                // meanwhile, which keeps the two minutes short to run.
                foreach (var p in g.Points.Where(p => p.Owner != 0)) { p.Control = 1f; p.SetOwner(0); }
                // No side fields new bots and everyone is killed, so no point changes hands while
                // the clock runs.
                WENet.OffBots[0] = 0;
                foreach (var b in WEBrain.All.Where(b => b && b.Alive).ToList()) WEHealth.KillNow(b.Body, null);
                float from = Time.time;
                Time.timeScale = 30f; Time.fixedDeltaTime = 0.5f;     // two minutes of the round at speed
                while (g.Winner < 0 && Time.time - from < 130f) Engine.Frame();
                // Time is restored at once so the end-screen frames below run at normal speed; the
                // finally restores it again if an assert fails first.
                Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
                Assert.Equal(0, g.Winner);
                // The win comes no sooner than the hold time and within 2 s of it.
                Assert.InRange(Time.time - from, WEFrontGame.CaptureHold, WEFrontGame.CaptureHold + 2f);
                Assert.Equal("holds every point", g.EndReason);
                // Two frames let the end screen open and draw its text.
                Game.Frames(2);
                Assert.True(WEEndScreen.Open);
                Assert.True(Game.OnScreen(WELang.T("WINS THE BATTLE")) && Game.OnScreen(WELang.T("holds every point")), "no end screen");
            }
            finally
            {
                Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
                Game.Menu();
            }
        }

        [Fact]
        public void AFrontlineRoundCostsATicketADeathAndEndsWhenTheEnemyHasNone()
        {
            Game.Menu();
            // Passing capture: false starts the frontline mode instead.
            Game.Battle(capture: false);
            var g = WEFrontGame.Instance;
            try
            {
                Assert.False(WEFrontline.Points);
                Assert.Equal(WELang.T("FRONTLINE"), WEFrontline.ModeName);
                Assert.Equal(100, g.TicketsAtStart);      // "100 tickets per side", as the round's banner says
                // No flags between the bases: only the two homes.
                Assert.Equal(2, g.Points.Count);
                Assert.All(g.Points, p => Assert.True(p.HomeBase));
                // Bots land over several frames, so this waits up to 600 of them for two on side
                // 1.
                for (int i = 0; i < 600 && Bots(1).Count() < 2; i++) Engine.Frame();
                var enemy = Bots(1).ToList();
                int before = g.Tickets[1];
                WEHealth.KillNow(enemy[0].Body, null);
                Game.Seconds(0.5f);
                // One death costs exactly one ticket, and the round goes on.
                Assert.Equal(before - 1, g.Tickets[1]);
                Assert.Equal(-1, g.Winner);

                // Setting the tickets to 1 makes the next death the last one.
                g.Tickets[1] = 1;
                WEHealth.KillNow(enemy[1].Body, null);
                Game.Seconds(0.5f);
                Assert.Equal(0, g.Tickets[1]);
                // Side 0 wins as soon as side 1 reaches zero.
                Assert.Equal(0, g.Winner);
                Assert.Equal("the enemy is out of tickets", g.EndReason);
                Assert.True(WEEndScreen.Open);
            }
            finally { Game.Menu(); }
        }

        [Fact]
        public void FallenBotsCostTicketsAndAreReplacedAtTheirSidesBase()
        {
            Game.Battle();
            var g = WEFrontGame.Instance;
            var before = Bots(1).ToList();
            int tickets = g.Tickets[1];
            // Every team 1 bot dies at once, and each death takes one ticket.
            foreach (var b in before) WEHealth.KillNow(b.Body, null);
            Game.Seconds(0.5f);
            Assert.Equal(tickets - before.Count, g.Tickets[1]);
            // Replacements arrive over frames until side 1 is back at its bot count.
            for (int i = 0; i < 600 && Bots(1).Count() < WENet.BotsFor(1); i++) Engine.Frame();
            Assert.Equal(WENet.BotsFor(1), Bots(1).Count());
            Assert.All(Bots(1), b => Assert.True(WESafeZone.InBase(b.Here, 1), "a replacement did not land at his base: " + b.Here));
        }

        [Fact]
        public void ALanPlayerReequipsOnlyAtACrateOfHisSide()
        {
            Game.Battle(fresh: true);   // no crate dropped by an earlier test where he lands
            using var c = new Lan().Join("Yurii", "dev-yurii");
            try
            {
                // After request 9 the loop waits up to 600 frames for his soldier to be alive.
                c.Send(9);
                var p = WENet.Players.Single(x => x.Id == c.Id);
                for (int i = 0; i < 600 && !(p.Soldier && p.Soldier.Alive); i++) Engine.Frame();
                var b = p.Soldier;
                // Request 41 carries the primary and pistol ids followed by four zero bytes.
                Action<string, string> loadout = (primary, pistol) => c.Send(41, w =>
                {
                    w.Write(primary); w.Write(pistol); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
                });
                // Away from any crate of his side: nothing changes (unless he landed right by the
                // crate that stands where his side deploys).
                if (!WEBaseCrate.Near(b.Team, b.Here, 6f))
                {
                    loadout("m4a1", "deagle");
                    Game.Frames(30);
                    // Thirty frames give the host time to act, and the rifle stays what it was.
                    Assert.NotEqual("m4a1", b.Primary.Def.Id);
                }
                // He calls a supply crate onto himself (the tablet, request 52), then changes there;
                // a pistol asked for as his rifle is not given.
                Vector3 at = b.Here;
                c.Send(52, w => { w.Write((byte)1); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
                // Reply 141 announces the crate drop; once it arrives, the crate stands by him.
                c.Wait(141);
                Assert.True(WEBaseCrate.Near(b.Team, b.Here, 6f));
                loadout("m4a1", "deagle");
                // Reply 113 answers the loadout. Both the player's record and the soldier's
                // weapons change.
                c.Wait(113);
                Assert.Equal(("m4a1", "deagle"), (p.Primary, p.Pistol));
                Assert.Equal(("m4a1", "deagle"), (b.Primary.Def.Id, b.Sidearm.Def.Id));
                loadout("colt1911", "akm");
                c.Wait(113);
                // A pistol as primary with a rifle as pistol is refused whole, and the earlier
                // pair stays.
                Assert.Equal(("m4a1", "deagle"), (p.Primary, p.Pistol));
            }
            finally { Lan.Gone(c); }
        }

        [Fact]
        public void NobodyIsHurtInsideHisOwnMainBase()
        {
            var battle = Game.Battle();
            var enemy = battle.SpawnBot(1, new Vector3(60f, 0f, 20f));       // out in the field
            // A side 0 bot standing in his own base is the man to shoot at.
            var safe = Bots(0).First(b => WESafeZone.InOwnBase(b));
            float health = safe.Body.Health;
            battle.Host.Strike(enemy.Body, safe.Body.Body.Chest, safe.Here, Vector3.back, Vector3.forward, 2f, true);
            // No attacker is recorded and health is untouched, so the hit never landed.
            Assert.Null(safe.Body.LastAttacker);
            Assert.Equal(health, safe.Body.Health);

            // Out in the field a man can be hit, but not by a shot from inside the shooter's own base.
            var field = battle.SpawnBot(0, new Vector3(60f, 0f, -20f));
            // Both men must be out of their own bases for the next checks to mean anything.
            Assert.False(WESafeZone.InOwnBase(field) || WESafeZone.InOwnBase(enemy));
            var inBase = Bots(1).First(b => WESafeZone.InOwnBase(b));
            battle.Host.Strike(inBase.Body, field.Body.Body.Chest, field.Here, Vector3.back, Vector3.forward, 2f, true);
            // The shooter stands in his base, so the hit is dropped even though the target is in
            // the field.
            Assert.Null(field.Body.LastAttacker);
            battle.Host.Strike(enemy.Body, field.Body.Body.Chest, field.Here, Vector3.back, Vector3.forward, 2f, true);
            // Fired from the field, the same hit lands and names its attacker.
            Assert.Equal(enemy.Body, field.Body.LastAttacker);
            Assert.True(field.Body.Health < health);
        }

        [Fact]
        public void SquadsAreFormedLedAndSentWithTheLobbyAndTheLeadersRallyIsWhereTheyDeploy()
        {
            Game.Battle();
            using var a = new Lan().Join("Andriy", "dev-a");
            using var b = new Lan().Join("Borys", "dev-b");
            using var c = new Lan().Join("Vasyl", "dev-c");     // Andriy and Vasyl end up on side 1, Borys on side 0
            try
            {
                a.Send(70, w => { w.Write((byte)1); w.Write("X"); w.Write((byte)2); });     // a one-letter name is refused
                // Request 70 kind 1 creates a squad from a name and a byte, and the byte shows up
                // again in the lobby entry.
                a.Send(70, w => { w.Write((byte)1); w.Write("Wolves"); w.Write((byte)2); });
                var lobby = a.LobbyWhere(l => l.Squads.Count > 0);
                // Wolves is squad 1 of side 1, with Andriy as leader.
                Assert.Equal(new[] { (1, 1, 2, "Wolves", a.Id) }, lobby.Squads);
                // Kind 2 with squad 1 puts Vasyl into Wolves.
                c.Send(70, w => { w.Write((byte)2); w.Write((byte)1); });
                // LobbyWhere waits for a lobby state that matches the test. Player entries read as
                // id, name, side, squad.
                lobby = a.LobbyWhere(l => l.Players.Contains((c.Id, "Vasyl", 1, 1)));
                Assert.Contains((c.Id, "Vasyl", 1, 1), lobby.Players);
                Assert.Contains((a.Id, "Andriy", 1, 1), lobby.Players);

                // The leader goes: the squad passes to the man left in it.
                a.Send(70, w => w.Write((byte)3));
                lobby = c.LobbyWhere(l => l.Squads.Any(s => s.leader == c.Id));
                Assert.Equal(new[] { (1, 1, 2, "Wolves", c.Id) }, lobby.Squads);
                // Squad 0 marks Andriy as being in no squad.
                Assert.Contains((a.Id, "Andriy", 1, 0), lobby.Players);

                // In the field, the leader plants the squad's rally where he stands; his men deploy there.
                c.Send(9);
                var pc = WENet.Players.Single(p => p.Id == c.Id);
                for (int i = 0; i < 600 && !(pc.Soldier && pc.Soldier.Alive); i++) Engine.Frame();
                Vector3 at = pc.Soldier.Here;
                // Request 71 kind 1 with his position plants the rally.
                c.Send(71, w => { w.Write((byte)1); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
                for (int i = 0; i < 120 && WESquadField.Rallies.Count == 0; i++) Engine.Frame();
                var rally = Assert.Single(WESquadField.Rallies);
                Assert.Equal((1, 1), (rally.Team, rally.Squad));
                var spot = WESquadField.SpawnAt(pc);
                // Men of his squad deploy within 2.5 m of where he planted it.
                Assert.True(spot.HasValue && (spot.Value - at).magnitude < 2.5f);
                var pa = WENet.Players.Single(p => p.Id == a.Id);
                Assert.Null(WESquadField.SpawnAt(pa));     // not in the squad any more
            }
            finally { Lan.Gone(a, b, c); }
        }

        [Fact]
        public void TheSquadLeaderPlantsHisRallyPointWhereHeStandsAndTakesItDown()
        {
            Game.Battle();
            // Me gives a live soldier whose position the rally is measured against.
            var me = Me();
            try
            {
                // The player leads a squad first, so his map offers leader buttons; he leaves the
                // squad again in the finally.
                Lead(true);
                Map(true);
                Game.Click("Rally point");
                // Exactly one rally that is not a FOB must exist.
                var rally = Assert.Single(WESquadField.Rallies, s => !s.Fob);
                Assert.Equal((WENet.Me.Team, WENet.Me.SquadNo), (rally.Team, rally.Squad));
                // The rally sits within half a metre of him, height aside.
                Assert.InRange(Flat(rally.At, me.Here), 0f, 0.5f);
                var spot = WESquadField.SpawnAt(WENet.Me);      // where his squad deploys
                Assert.True(spot.HasValue && Flat(spot.Value, me.Here) < 2.5f);
                Game.Click("Take rally down");
                Assert.DoesNotContain(WESquadField.Rallies, s => !s.Fob);
            }
            finally { Map(false); Lead(false); }
        }

        [Fact]
        public void TheSquadLeaderLaysOutAFobSiteWhereHeStandsAndTheShovelBuildsItUp()
        {
            Game.Battle();
            var me = Me();
            try
            {
                Lead(true);
                Map(true);
                Game.Click("FOB");
                var fob = WESquadField.Rallies.Last();
                // A new site belongs to his side and starts with no build.
                Assert.Equal((true, WENet.Me.Team, 0f), (fob.Fob, fob.Team, fob.Build));
                Assert.InRange(Flat(fob.At, me.Here), 0f, 0.5f);
                // An unbuilt FOB gives his squad no deploy point.
                Assert.Null(WESquadField.SpawnAt(WENet.Me));     // no deploy point until the side builds it up
                // The shovel builds it up: FIRE with it out, beside the site.
                Map(false);
                // Period is pressed before the click and again after, taking the shovel out and
                // putting it back.
                BattleTests.Press(KeyCode.Period);
                BattleTests.Press(KeyCode.Mouse0);
                // Five frames pass for the swing to reach the site.
                Game.Frames(5);
                Assert.True(fob.Build > 0f, "the shovel did not build up the FOB");
                BattleTests.Press(KeyCode.Period);
            }
            finally { Map(false); Lead(false); }
        }

        [Fact]
        public void WithOneLifeAFallenPlayerIsOutUntilTheNextBattle()
        {
            Game.Battle();
            // One life stays on for the whole test and is switched off in the finally.
            WEOneLife.On = true;
            try
            {
                using var c = new Lan().Join("Mykola", "dev-one");
                c.Send(9);
                var p = WENet.Players.Single(x => x.Id == c.Id);
                for (int i = 0; i < 600 && !(p.Soldier && p.Soldier.Alive); i++) Engine.Frame();
                Assert.True(p.Soldier && p.Soldier.Alive);
                // Before his death, his device id is not barred.
                Assert.False(WEOneLife.Blocked("dev-one", "", out _));

                WEHealth.KillNow(p.Soldier.Body, null);
                Game.Frames(5);
                // Dying takes him out of the joined players.
                Assert.False(p.Joined);
                // The bar goes by device id: his own is refused with a reason starting ONE LIFE,
                // and another device is not.
                Assert.True(WEOneLife.Blocked("dev-one", "", out string why));
                Assert.StartsWith("ONE LIFE", why);
                Assert.False(WEOneLife.Blocked("dev-two", "", out _));
                // No new soldier for him; once his death has played out he is sent away.
                Assert.StartsWith("ONE LIFE - you died", c.Said("ONE LIFE", 10f));
                // The host then closes his connection.
                Assert.True(c.WaitClosed());
                Assert.False(p.Soldier && p.Soldier.Alive);

                Game.Menu();
                // A new battle lifts the bar.
                Game.Battle();
                Assert.False(WEOneLife.Blocked("dev-one", "", out _), "a new battle did not give a new life");
            }
            finally { WEOneLife.On = false; }
        }

        [Fact]
        public void SupportCallsDropACrateForTheSideShellTheSpotAndThenWait()
        {
            var battle = Game.Battle();
            // Me makes sure the local player has a live soldier to call from.
            Me();
            using var c = new Lan().Join("Ivan", "dev-ivan");      // another player hears of the calls
            try
            {
                var notices = new List<string>();
                battle.Notice += n => notices.Add(n);
                Vector3 at = new Vector3(-60f, 0f, -30f);
                Map(true);
                Game.Click("Supply crate");
                ClickMap(at);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);     // the pointer stays free on the map: the view took no click
                // The crate belongs to side 0 alone.
                Assert.True(WEBaseCrate.Near(0, at, 2f), "no crate; notices: " + string.Join(" | ", notices));
                Assert.False(WEBaseCrate.Near(1, at, 2f));
                var drop = c.Wait(141);
                Vector3 dropped = new Vector3(drop.ReadSingle(), drop.ReadSingle(), drop.ReadSingle());
                // Reply 141 carries the drop position and side; the crate sits at ground height
                // and belongs to side 0.
                Assert.Equal((WETrenchField.HeightAt(dropped), 0), (dropped.y, (int)drop.ReadByte()));
                Assert.InRange(Flat(dropped, at), 0f, 1f);
                // A second call straight after is turned down with a wait notice.
                Game.Click("Supply crate");
                ClickMap(at);
                Assert.Contains(notices, n => n == "Not ready yet: 120 s" || n == "Not ready yet: 121 s");   // 120 s to wait, rounded up

                // A mortar salvo: every player is warned of each round on its way to the spot.
                Vector3 target = new Vector3(60f, 0f, 30f);
                Game.Click("Artillery");
                ClickMap(target);
                // Reply 135 warns of a round on its way and is read here within 5 s.
                var shell = c.Wait(135, 5f);
                Vector3 lands = new Vector3(shell.ReadSingle(), shell.ReadSingle(), shell.ReadSingle());
                // The round lands within 14 m of the aim point.
                Assert.InRange(Flat(lands, target), 0f, 14f);
            }
            finally { Map(false); Lan.Gone(c); }
        }

        [Fact]
        public void AnOffensiveOrderSendsTheSidesBotsAndEveryPlayerHearsIt()
        {
            var battle = Game.Battle();
            Me();
            using var c = new Lan().Join("Petro", "dev-petro");
            try
            {
                // Only a squad leader has the orders on his map.
                Map(true);
                // ScreenRecord.Last holds what the last frame drew, and no clickable Attack is
                // there yet.
                Assert.DoesNotContain(ScreenRecord.Last, e => e.Clickable && e.Text == "Attack");
                Lead(true);
                // Two frames let the map redraw with the orders.
                Game.Frames(2);
                Vector3 at = new Vector3(0f, 0f, 20f);
                Game.Click("Attack");
                ClickMap(at);
                Assert.Equal(WEOffensive.Order.Attack, WEOffensive.Orders[0]);
                // The order also puts side 0's round posture on the offensive.
                Assert.Equal(WEFrontGame.Posture.Offensive, WEFrontGame.Instance.Stance[0]);
                Vector3 spot = WEOffensive.Spots[0];
                Assert.InRange(Flat(spot, at), 0f, 1f);
                // Every side 0 bot now attacks toward that spot, while side 1's bots do not take
                // it as an objective.
                Assert.All(Bots(0), b => Assert.True(b.Attack && b.HasObjective && b.Objective == spot));
                Assert.DoesNotContain(Bots(1), b => b.HasObjective && b.Objective == spot);
                var order = c.Wait(136);
                // Reply 136 carries side 0 and order 1.
                Assert.Equal((0, 1), (order.ReadByte(), order.ReadByte()));
                Assert.Equal("Tester : Attack order given", c.Said("Tester"));
            }
            finally { Map(false); Lead(false); Lan.Gone(c); }
        }

        [Fact]
        public void TheGameMasterEndsTheRoundForEveryoneAndTheWarGoesOnWithTheNextOne()
        {
            Game.Battle();
            using var c = new Lan().Join("Admin", "dev-admin");
            try
            {
                var p = WENet.Players.Single(x => x.Id == c.Id);
                var round = WEFrontGame.Instance;
                // Request 62 with bytes 1, 1 ends the round with side 1 as winner, but from a
                // non-admin it does nothing.
                c.Send(62, w => { w.Write((byte)1); w.Write((byte)1); });
                Game.Frames(30);
                Assert.Equal(-1, round.Winner);
                p.Admin = true;                           // as the site names him
                c.Send(62, w => { w.Write((byte)1); w.Write((byte)1); });
                // Reply 161 carries the winner, the reason, the map and the end screen's seconds.
                var end = c.Wait(161);
                Assert.Equal((1, "the game master ended the round", "Marnivka", WENet.EndScreenSeconds),
                    ((int)end.ReadByte(), end.ReadString(), end.ReadString(), (int)end.ReadByte()));
                Assert.Equal(1, round.Winner);
                Assert.True(WEEndScreen.Open);

                // The end screen counts down, then the war's next round starts on everyone's screen.
                WENet.OffBots[0] = WENet.OffBots[1] = 0;     // nobody fights meanwhile
                // Everyone dies and no bots come back, so nothing moves while the end screen runs.
                foreach (var b in WEBrain.All.Where(b => b && b.Alive).ToList()) WEHealth.KillNow(b.Body, null);
                // One second before the countdown ends, the end screen is still up.
                Game.Seconds(WENet.EndScreenSeconds - 1f);
                Assert.True(WEEndScreen.Open);
                // Reply 103 names the next round's map, here Marnivka again.
                Assert.Equal("Marnivka", c.Wait(103, 3f).ReadString());
                // The new round is a new instance, so the loop waits until the instance differs.
                for (int i = 0; i < 600 && !(WEFrontGame.Instance && WEFrontGame.Instance != round); i++) Engine.Frame();
                Assert.False(WEEndScreen.Open);
                Assert.True(WEFrontGame.Instance && WEFrontGame.Instance != round, "no new round");
                Assert.Equal(-1, WEFrontGame.Instance.Winner);
                // The new round starts with full tickets.
                Assert.Equal(WEFrontGame.Instance.TicketsAtStart, WEFrontGame.Instance.Tickets[1]);
            }
            finally { Lan.Gone(c); Game.Menu(); }
        }

        [Fact]
        public void TheDeathScreenNamesTheKillerAndThePlayerRedeploysWhereHePicks()
        {
            Game.Battle();
            var me = Me();
            var enemy = Bots(1).First();
            // The enemy bot is recorded as the killer.
            WEHealth.KillNow(me.Body, enemy.Body);
            Game.Frames(3);
            Assert.True(WERealism.DeadScreen);
            Assert.True(Game.OnScreen(WELang.T("KILLED IN ACTION")));
            // A bot killer's name is followed by two spaces and (BOT).
            Assert.True(Game.OnScreen(WELang.T("Killed by") + " " + enemy.name + "  (BOT)"), "the killer is not named");
            // Picking main base ends the wait early.
            Game.Click(WELang.T("MAIN BASE"));
            float dead = Time.time;
            for (int i = 0; i < 60 * 10 && !(WENet.MySoldier && WENet.MySoldier.Alive); i++) Engine.Frame();
            Assert.True(WENet.MySoldier && WENet.MySoldier.Alive && WENet.MySoldier != me, "no new soldier");
            // He is back before the automatic respawn time, so the pick took effect.
            Assert.True(Time.time - dead < WENet.AutoRespawn, "the pick did not shorten the wait");
            Assert.True(WESafeZone.InBase(WENet.MySoldier.Here, 0));
            Game.Frames(3);
            // With a live soldier again, the death screen closes.
            Assert.False(WERealism.DeadScreen);
        }
    }
}
