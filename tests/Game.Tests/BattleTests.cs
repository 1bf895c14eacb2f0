using System.Linq;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class BattleTests
    {
        // A quiet corner of Marnivka, on the navmesh and far from the bases and capture points.
        static readonly Vector3 Range = new Vector3(100f, 0f, -60f);

        // A spot in our base, where the enemy does not shoot: for the men the tests hurt themselves.
        static Vector3 Safe { get { WESafeZone.BaseOf(0, out Vector3 at); return at + new Vector3(15f, 0f, 10f); } }

        [Fact]
        public void AnOfflineBattleStartsWithBotsOnBothSides()
        {
            var battle = Game.Battle("Marnivka", bots: 3, fresh: true);
            var soldiers = WEBrain.All.Where(b => b && b.Alive).ToList();
            Assert.Contains(soldiers, b => b.Team == 0);
            Assert.Contains(soldiers, b => b.Team == 1);
            Assert.All(soldiers, b =>
            {
                // Brain, body and skeleton on the one root, a catalogue rifle as his primary.
                Assert.NotNull(b.GetComponent<WESoldierBody>());
                Assert.Same(b.GetComponent<WESkeleton>(), b.Body.Body);
                Assert.NotNull(b.Primary);
                Assert.NotNull(WEWeaponList.Get(b.Primary.Def.Id));
                Assert.Same(b.Body, b.Primary.Owner);
            });
            // Untouched bots carry it in their hands, but for an operator flying his drone.
            Assert.All(soldiers.Where(b => !b.PlayerControlled && !b.Body.LastAttacker && b.Current != WEBrain.Mode.Pilot), b => Assert.True(b.Body.Armed, b.name + " is unarmed"));
            Assert.False(WESoldierTemplate.Template.activeSelf);
        }

        [Fact]
        public void BotsThatMeetAnEnemyFightAndKillHim()
        {
            var battle = Game.Battle(fresh: true);   // the corner as the map builds it, with nothing earlier tests left there
            var ours = battle.SpawnBot(0, Range);
            var theirs = battle.SpawnBot(1, Range + new Vector3(0f, 0f, 6f));
            try
            {
                int hits = WEBullets.Instance.Hits;
                bool fought = false;
                // A wounded man alone at close range may give up instead: hands up, nobody shoots him.
                bool Out(WEBrain b) => !b.Alive || b.HandsRaised;
                for (int i = 0; i < 1200 && !Out(ours) && !Out(theirs); i++)
                {
                    Game.Frames(1);
                    fought |= ours.Current == WEBrain.Mode.Fight && theirs.Current == WEBrain.Mode.Fight;
                }
                Game.Frames(2);
                Assert.True(fought, "they never engaged each other");
                WEBrain loser = Out(ours) ? ours : theirs, winner = loser == ours ? theirs : ours;
                Assert.True(Out(loser), "nobody fell or gave up in 20 s: " + string.Join(", ", new[] { ours, theirs }.Select(b =>
                    $"{b.name} {b.Current} health={b.Body.Health:0.00} down={WEHealth.IsDown(b)} phase={b.Body.Phase} shots={b.Body.Rifle?.ShotsFired} rounds={b.Body.Rifle?.Loaded} at={b.Here}")));
                Assert.True(ours.LastShotTime > 0f || theirs.LastShotTime > 0f, "neither fired");
                Assert.True(WEBullets.Instance.Hits > hits);
                // A dead man is in the kill feed, credited to the other side.
                if (!loser.Alive) Assert.Contains(battle.Kills, k => k.Victim == loser.name && k.KillerTeam == winner.Team);
            }
            finally { Dismiss(battle, ours); Dismiss(battle, theirs); }
        }

        [Fact]
        public void ThePlayersKeysMoveLeanAimFireAndSurrenderHisSoldier()
        {
            var battle = Game.Battle();
            var me = Player(battle, home: true);   // open ground ahead of him to run on
            var gun = me.Body.Rifle;
            try
            {
                Vector3 start = me.Here;
                Hold(KeyCode.W, KeyCode.LeftShift);
                Game.Seconds(1f);
                Assert.Equal(me.Body.RunSpeed, me.Body.Orders.Speed);
                Assert.Equal(WECarry.Sprint, me.Body.Orders.Carry);
                Game.Seconds(1f);
                Assert.True(Flat(me.Here - start) > 1f, "he did not run");
                Release(KeyCode.W, KeyCode.LeftShift);

                Hold(KeyCode.LeftControl);
                Game.Seconds(0.5f);
                Assert.True(me.Body.CrouchAmount > 0.5f, "he did not crouch");
                Release(KeyCode.LeftControl);

                // The fifth mouse button leans him right, again straightens him up.
                Press(KeyCode.Mouse4);
                Assert.Equal(1f, me.Body.Orders.Lean);
                Press(KeyCode.Mouse4);
                Assert.Equal(0f, me.Body.Orders.Lean);

                // Sights up on a point ahead, then the trigger.
                AimAhead(battle, me);
                int rounds = gun.Loaded;
                Hold(KeyCode.Mouse0);
                Game.Seconds(0.3f);
                Release(KeyCode.Mouse0, KeyCode.Mouse1);
                Assert.True(gun.Loaded < rounds, "no round left the gun");

                Press(KeyCode.H);
                Game.Seconds(0.2f);
                Assert.True(me.Body.Orders.HandsUp);
                Assert.True(gun.Stowed);
                Press(KeyCode.H);
                Game.Seconds(0.2f);
                Assert.False(me.Body.Orders.HandsUp);
                Assert.True(gun.Held);
            }
            finally
            {
                WEBattle.TestLook = false;
                Release(KeyCode.W, KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.Mouse0, KeyCode.Mouse1);
                if (WEBattle.Surrendering) Press(KeyCode.H);
                if (me.Body.Orders.Lean != 0f) Press(KeyCode.Mouse4);
            }
        }

        // The joints hold the player's soldier together through a minute of battle and a fall.
        [Fact]
        public void TheSoldiersBodyHoldsTogetherThroughABattleAndAFall()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            Game.Seconds(60f);
            Assert.True(me.Alive, Describe(battle, me));
            Assert.True(Gap(me) < 0.1f, "a part left its socket by " + Gap(me) + " m");
            // The rifle at the hip, in his hands: a click fires where he looks, over the heads ahead.
            LookAhead(me);
            int rounds = me.Body.Rifle.Loaded;
            try { Hold(KeyCode.Mouse0); Game.Seconds(0.5f); }
            finally { Release(KeyCode.Mouse0); WEBattle.TestLook = false; }
            Assert.True(me.Body.Rifle.Loaded < rounds, "no hip shot: " + Describe(battle, me) + " bore off the aim by " + Vector3.Angle(me.Body.Rifle.Bore, me.Input.AimPoint - me.Body.Rifle.Muzzle));
            var chest = me.Body.Body.Chest.transform;
            me.Body.Blast(chest.position + chest.forward, 0.3f);
            for (int i = 0; i < 180 && me.Body.Phase != WEBodyPhase.OnGround; i++) Game.Frames(1);
            Assert.Equal(WEBodyPhase.OnGround, me.Body.Phase);
            Assert.True(Gap(me) < 0.15f, "a part left its socket in the fall by " + Gap(me) + " m");
        }

        // The widest gap between a joint's two anchors on a soldier's body.
        static float Gap(WEBrain b) => b.Body.Body.Parts.Where(p => p && p.Joint && !p.Severed)
            .Max(p => Vector3.Distance(p.transform.TransformPoint(p.Joint.anchor), p.Joint.connectedBody.transform.TransformPoint(p.Joint.connectedAnchor)));

        [Fact]
        public void F10OnFootRecordsTheHelmetCameraIntoAVideoFile()
        {
            var battle = Game.Battle();
            Player(battle);
            string said = "";
            System.Action<string> hear = m => said = m;
            battle.Notice += hear;
            try
            {
                // Batch mode records nothing, and says so.
                Press(KeyCode.F10);
                Assert.Equal("Video recording is not available here", said);
                Application.BatchMode = false;
                Press(KeyCode.F10);
                Assert.Equal("Recording the helmet camera (no HUD)", said);
                Game.Seconds(1f);
                Press(KeyCode.F10);
                Assert.StartsWith("Video saved: ", said);
                string file = said.Substring(13, said.LastIndexOf(" (") - 13);
                Assert.True(new System.IO.FileInfo(file).Length > 100000, said);
                System.IO.File.Delete(file);
            }
            finally { Application.BatchMode = true; battle.Notice -= hear; }
        }

        [Fact]
        public void AKeyPressReachesTheSoldierHoweverTheFramesFall()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            // A frame in six runs no physics step: a press on any frame must still be served.
            // Each round is 41 frames, so the six presses fall on the six frames of the cycle.
            for (int phase = 0; phase < 6; phase++)
            {
                Press(phase % 2 == 0 ? KeyCode.Alpha2 : KeyCode.Alpha1);
                Game.Frames(38);
                Assert.True(phase % 2 == 0 ? me.OnSidearm : me.Body.Rifle == me.Primary, "slot press lost at phase " + phase);
            }
        }

        [Fact]
        public void WoundsBleedPutAManDownAndKillHim()
        {
            var battle = Game.Battle();
            var b = battle.SpawnBot(0, Safe + Vector3.right * 6f);
            try
            {
                var sk = b.Body.Body;
                WEHealth.Hit(null, sk.Chest, sk.Chest.transform.position, Vector3.back, Vector3.forward, 2f, false, false);
                var s = WEHealth.Peek(b);
                Assert.Equal(1, s.Hits);
                Assert.Equal(0.6f * 2f, s.Bleed[1], 3);
                Assert.Equal(1 << 1, WEHealth.BleedMaskOf(b));
                Assert.Equal(100f - 28f * 2f, b.Body.Health, 3);
                Assert.False(s.Down);

                // Blood runs out each physics step.
                float blood = s.Blood;
                Game.Seconds(1f);
                Assert.InRange(blood - s.Blood, 1.0f, 1.4f);

                // Under 45 % of his blood he goes down; at 15 % he dies.
                s.Blood = WEHealth.DownBlood + 0.01f;
                Game.Seconds(0.1f);
                Assert.True(WEHealth.IsDown(b));
                Assert.True(b.Body.Downed);
                Assert.True(b.Alive);
                s.Blood = WEHealth.DeadBlood + 0.01f;
                Game.Seconds(0.1f);
                Assert.False(b.Alive);
            }
            finally { Dismiss(battle, b); }

            // A head graze stuns; a real head hit kills outright.
            var c = battle.SpawnBot(0, Safe + Vector3.right * 9f);
            try
            {
                var head = c.Body.Body.Head;
                WEHealth.Hit(null, head, head.transform.position, Vector3.back, Vector3.forward, 0.4f, false, false);
                Assert.True(c.Alive);
                WEHealth.Hit(null, head, head.transform.position, Vector3.back, Vector3.forward, 0.5f, false, false);
                Assert.False(c.Alive);
            }
            finally { Dismiss(battle, c); }
        }

        [Fact]
        public void ThePlayerBandagesHimselfFromTheFirstAidKeysAndResupplies()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            var sk = me.Body.Body;
            int bandages = me.Bandages;
            Transform crate = null;
            try
            {
                WEHealth.Hit(null, sk.Chest, sk.Chest.transform.position, Vector3.back, Vector3.forward, 0.5f, false, false);
                Assert.True(WEHealth.Peek(me).Bleed[1] > 0f);
                // 4 opens the first-aid menu, 5 takes its first line: "Bandage yourself".
                Press(KeyCode.Alpha4);
                Assert.True(WEHealth.MenuOpen);
                Press(KeyCode.Alpha5);
                Game.Frames(2);
                Assert.True(WEHealth.IsTreating(me));

                // His hands are busy: he kneels and neither walks nor fires.
                Hold(KeyCode.W, KeyCode.Mouse0);
                Game.Seconds(0.5f);
                Assert.True(me.Input.Crouch);
                Assert.Equal(Vector3.zero, me.Input.Move);
                Assert.False(me.Input.Fire);
                Release(KeyCode.W, KeyCode.Mouse0);

                // A bandage takes 4 s, a third more on oneself.
                Game.Seconds(4f * 1.35f - 0.5f);
                Assert.False(WEHealth.IsTreating(me));
                Assert.Equal(0f, WEHealth.Peek(me).Bleed[1]);
                Assert.Equal(bandages - 1, me.Bandages);

                // E at a supply crate makes up what he used, and only that.
                me.SpareRounds = me.SpareFull - 31;
                me.Grenades = me.GrenadesIssued - 1;
                crate = WEBaseCrate.Make("Test crate", me.Here);
                WEBaseCrate.Dropped(me.Team, crate);
                Press(KeyCode.E);
                Assert.Equal((me.SpareFull, me.GrenadesIssued, bandages), (me.SpareRounds, me.Grenades, me.Bandages));
            }
            finally
            {
                if (crate) Object.Destroy(crate.gameObject);
                Release(KeyCode.W, KeyCode.Mouse0);
                if (WEHealth.MenuOpen) Press(KeyCode.Escape);
            }
        }

        [Fact]
        public void AManDownIsFetchedAndTreatedBackOnHisFeetByATeamMate()
        {
            var battle = Game.Battle();
            var patient = battle.SpawnBot(0, Safe + Vector3.left * 6f);
            var medic = battle.SpawnBot(0, Safe + Vector3.left * 9f);
            try
            {
                // The patient's brain is off and he lies still; the medic's brain answers.
                patient.enabled = false; patient.Body.Freeze();
                Game.Frames(2);
                var arm = patient.Body.Body.UpperArms[0];
                WEHealth.Hit(null, arm, arm.transform.position, Vector3.back, Vector3.forward, 2f, false, false);
                WEHealth.Peek(patient).Blood = 40f;
                Game.Frames(2);
                Assert.True(WEHealth.IsDown(patient));
                for (int i = 0; i < 60 * 60 && WEHealth.IsDown(patient); i++) Game.Frames(1);
                Assert.False(WEHealth.IsDown(patient), "no team-mate got him back on his feet");
                Assert.True(patient.Revived);
                Assert.Equal(0, WEHealth.BleedMaskOf(patient));
            }
            finally { Dismiss(battle, patient); Dismiss(battle, medic); }
        }

        [Fact]
        public void TheShovelKeyTakesTheShovelOutAndFireDigsWhereHeLooks()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            var notices = new System.Collections.Generic.List<string>();
            System.Action<string> heard = notices.Add;
            battle.Notice += heard;
            try
            {
                // In the main base nobody digs, and he is told so.
                Press(KeyCode.Period);
                Press(KeyCode.Mouse0);
                Assert.Contains(WELang.T("No digging in the main bases"), notices);
                Press(KeyCode.Period);
                notices.Clear();

                // Out of the main base: across the hamlet, away from the base.
                WESafeZone.BaseOf(me.Team, out Vector3 home);
                Vector3 away = Vector3.Cross(Vector3.up, me.Here - home).normalized;
                WEBattle.TestLook = true;
                WEBattle.TestLookAt = me.Here + away * 200f + Vector3.up;
                Hold(KeyCode.W, KeyCode.LeftShift);
                for (int i = 0; i < 60 * 40 && (WETrenchField.NoDigZone(me.Here - away) || WETrenchField.NoDigZone(me.Here + away * 3f)); i++) Game.Frames(1);
                Release(KeyCode.W, KeyCode.LeftShift);
                Game.Seconds(1f);
                Assert.False(WETrenchField.NoDigZone(me.Here), "he did not leave the base: " + me.Here);

                Press(KeyCode.Period);
                Assert.Contains("Shovel out - press FIRE to dig, SHOVEL again to put it away", notices);
                Vector3 at = me.Here, ahead = at + (WEBattle.TestLookAt - at).normalized * 1.2f;
                float ground = WETrenchField.HeightAt(ahead);
                int rounds = me.Body.Rifle.Loaded;
                Press(KeyCode.Mouse0);
                Assert.True(WETrenchField.HeightAt(ahead) < ground - 0.3f, "no hole where he looks");
                Assert.Equal(rounds, me.Body.Rifle.Loaded);
                Press(KeyCode.Period);
                AimAhead(battle, me);
                Hold(KeyCode.Mouse0);
                Game.Seconds(0.3f);
                Assert.True(me.Body.Rifle.Loaded < rounds, "the shovel stayed out");
            }
            finally { battle.Notice -= heard; WEBattle.TestLook = false; Release(KeyCode.W, KeyCode.LeftShift, KeyCode.Mouse0, KeyCode.Mouse1); }
        }

        [Fact]
        public void TheBagKeyShowsHisBagAndLetsHimTakeFromADeadMan()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            // The bodies of his earlier soldiers are taken away: the one beside him is the test's.
            foreach (var old in WEBrain.All.Where(x => x && !x.Alive).ToList()) Dismiss(battle, old);
            var dead = battle.SpawnBot(me.Team, me.Here + Vector3.right * 1.2f);
            try
            {
                WEHealth.KillNow(dead.Body, null);
                dead.Grenades = 3;
                int grenades = me.Grenades;
                Press(KeyCode.O);
                Assert.True(Game.OnScreen("Bag: "), "no bag on screen");
                // ALT frees the pointer for the bag's buttons.
                Hold(KeyCode.LeftAlt);
                Game.Frames(1);
                Game.Click("Take grenade - " + dead.name);
                Release(KeyCode.LeftAlt);
                Assert.Equal((grenades + 1, 2), (me.Grenades, dead.Grenades));
                Press(KeyCode.O);
                Assert.False(Game.OnScreen("Bag: "));
            }
            finally { Release(KeyCode.LeftAlt); Dismiss(battle, dead); }
        }

        [Fact]
        public void TheWeaponLightKeySwitchesTheBeamOfAFlashlightBoughtInTheArmory()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            var gun = me.Body.Rifle;
            string id = gun.Def.Id;
            bool had = WEMods.Has(id, 'l');
            var notices = new System.Collections.Generic.List<string>();
            System.Action<string> heard = notices.Add;
            battle.Notice += heard;
            Game.FreshData();
            try
            {
                WEMods.SetOn(id, 'l', false);
                Press(KeyCode.Quote);
                Assert.Contains("No flashlight on this weapon - buy one in the Armory (MODS)", notices);

                // Level and money enough; he does not aim before the key.
                PlayerPrefs.SetInt("we.xp", WEXp.XpFor(30));
                PlayerPrefs.SetInt("we.brv", 100000);
                // As the Armory's BUY: bought, then mounted.
                var light = WEBravo.Catalog.Find(i => i.Id == "m:" + id + ":l");
                Assert.True(WEBravo.Buy(light), WEBravo.FailText);
                WEBravo.Equip(light, me.Team);
                Assert.True(WEMods.Has(id, 'l'), "the flashlight was not bought and mounted");
                Press(KeyCode.Quote);
                var beam = gun.transform.Find("WE light")?.GetComponentInChildren<Light>(true);
                Assert.True(beam && beam.enabled, "no beam at the first press");
                Press(KeyCode.Quote);
                Assert.False(beam.enabled);
            }
            finally { battle.Notice -= heard; WEMods.SetOn(id, 'l', had); Game.FreshData(); }
        }

        [Fact]
        public void TheSidesSupplyCrateStandsByTheHamletWhereHeDeploys()
        {
            var battle = Game.Battle();
            var me = Player(battle);
            try
            {
                Assert.True(WEBaseCrate.Placed[me.Team]);
                Vector3 crate = WEBaseCrate.At[me.Team];
                Assert.True(Flat(crate - WETrenchField.HamletCentre(me.Team).Value) < 12f, "the crate is not by the hamlet");
                // He walks up to it, and E makes up the bandage he used.
                WEBattle.TestLook = true;
                WEBattle.TestLookAt = crate + Vector3.up;
                Hold(KeyCode.W);
                for (int i = 0; i < 60 * 30 && Flat(me.Here - crate) > 2f; i++) Game.Frames(1);
                Release(KeyCode.W);
                Assert.True(Flat(me.Here - crate) <= 2f, "he did not reach the crate: " + Flat(me.Here - crate) + " m");
                int bandages = me.Bandages--;
                Press(KeyCode.E);
                Assert.Equal(bandages, me.Bandages);
            }
            finally { WEBattle.TestLook = false; Release(KeyCode.W); }
        }

        // ------------------------------------------------------------------ helpers

        // The player's soldier, standing with his rifle in hand and done drawing and reloading it.
        internal static WEBrain Player(WEBattle battle, bool home = false)
        {
            Game.Soldier(battle, home);
            for (int i = 0; i < 300 && !Ready(battle.Possessed); i++) Game.Frames(1);
            Assert.True(Ready(battle.Possessed), "no player soldier ready");
            Game.Seconds(0.6f);
            return battle.Possessed;
        }

        static bool Ready(WEBrain b) => b && b.Alive && !WEHealth.IsDown(b) && !WEHealth.IsTreating(b)
            && b.Body.Phase == WEBodyPhase.Walking && b.Body.Armed && !b.Body.Throwing && !b.Reloading;

        // A bot of the test's own taken out of the battle again.
        internal static void Dismiss(WEBattle battle, WEBrain b)
        {
            if (!b) return;
            WEBrain.All.Remove(b);
            battle.Host.Unregister(b.Body);
            Object.Destroy(b.gameObject);
        }

        // The player's state, for a failure's message.
        internal static string Describe(WEBattle battle, WEBrain me) =>
            $"{me.name} t={Time.time:0.0} possessed={battle.Mode == WEBattle.ViewMode.Possessed} phase={me.Body.Phase} gun={me.Body.Rifle?.Def.Id} held={me.Body.Rifle?.Held} " +
            $"reloading={me.Reloading} busy={WEHealth.Busy} aim={me.Input.Aim} fire={me.Input.Fire} cursor={WECursor.lockState} fall={me.Body.FallReason} " +
            $"ads={battle.AimingDownSights} aimpoint={me.Input.AimPoint - me.Here}";

        // The player looks at a point 100 m ahead of his chest and a little up, over the heads
        // of anyone near, and raises his sights (right mouse button held) until they are on it.
        internal static void AimAhead(WEBattle battle, WEBrain me)
        {
            LookAhead(me);
            Hold(KeyCode.Mouse1);
            for (int i = 0; i < 180 && !OnSights(battle, me); i++) Game.Frames(1);
            Assert.True(OnSights(battle, me), "sights not on the aim: " + Describe(battle, me));
        }

        // The player looks at a point 100 m ahead of his chest and 10 m over his head.
        static void LookAhead(WEBrain me)
        {
            WEBattle.TestLook = true;
            WEBattle.TestLookAt = me.Body.Body.Head.transform.position + Vector3.up * 10f
                + Vector3.ProjectOnPlane(me.Body.Body.Chest.transform.forward, Vector3.up).normalized * 100f;
        }

        static bool OnSights(WEBattle battle, WEBrain me) =>
            battle.AimingDownSights && Vector3.Angle(me.Body.Rifle.SightLine, battle.View.transform.forward) < 5f;

        // A key pressed for one frame; two more frames and the soldier has acted on it (one frame
        // in six runs no physics step, never two in a row).
        internal static void Press(KeyCode key) { InputState.KeyDown(key); Game.Frames(1); InputState.KeyUp(key); Game.Frames(2); }
        internal static void Hold(params KeyCode[] keys) { foreach (var k in keys) InputState.KeyDown(k); }
        internal static void Release(params KeyCode[] keys) { foreach (var k in keys) InputState.KeyUp(k); }
        static float Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up).magnitude;
    }
}
