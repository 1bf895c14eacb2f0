/*
 * Tests of the game's drones, driven through the one started game that Game keeps. Each test gets
 * a battle and either a player soldier who launches with X or bots given drones through
 * WEDrone.Launch. It then steps frames and checks flight, the drone camera, parking on the tablet
 * key, jamming, a refused bot launch and the DJI's controls. Ready, Launch and Gone are shared:
 * Ready ends any drone still flown and sends a soldier from his base, Launch presses X and waits
 * for the drone, and Gone ends and removes a drone. Game state is static and carries into the next
 * test, so soldiers and drones a test makes itself are removed in finally blocks.
 */
using System.Linq;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class DroneTests
    {
        static void Press(KeyCode k) => VehicleTests.Press(k);

        // The player's soldier, with drones to send.
        static WEBrain Ready(WEBattle bt)
        {
            // A drone the possessed soldier still flies from an earlier test is ended and removed
            // before a new soldier is sent; with no possessed soldier this step is skipped.
            if (bt.Possessed) Gone(bt.Possessed.Drone);
            // Out in the field a shot or a jammer can end a flight before the test's click: he flies from his base.
            WEBrain me = Game.Soldier(bt, home: true);
            Assert.True(me.Duty == WEBrain.Role.Operator || WEDrones.HasKit(me), "the player carries no drone");
            // At least two drones, so a launch can be counted down: 0 becomes 2, and 5 stays 5.
            me.Drones = Mathf.Max(me.Drones, 2);
            return me;
        }

        // A drone ended (its pilot takes his rifle back) and taken off the field before it falls on anyone.
        static void Gone(WEDrone d)
        {
            // The Unity-style test skips a null or already destroyed drone, so callers may pass
            // either; the frame after lets Destroy take effect.
            if (d) { d.Fall("test"); Object.Destroy(d.gameObject); }
            Game.Frames(1);
        }

        static WEDrone Launch(WEBrain me)
        {
            Press(KeyCode.X);
            // Waits up to 120 frames, two seconds at Game's 60 frames a second, for the drone to
            // appear; on failure the message carries the game's refusal text.
            for (int i = 0; i < 120 && !me.Drone; i++) Game.Frames(1);
            Assert.True(me.Drone, "no drone after X: " + WEBrain.LaunchRefusal);
            return me.Drone;
        }

        [Fact]
        public void XLaunchesADroneThatFliesOnTheKeysAndAClickDetonates()
        {
            var bt = Game.Battle();
            // A new empty data folder, so drone choices saved by other tests do not change which
            // drone is launched.
            Game.FreshData();
            WEBrain me = Ready(bt);
            int had = me.Drones;
            WEDrone d = Launch(me);
            Assert.True(d.Flying && d.PlayerFlown);
            Assert.Equal(had - 1, me.Drones);
            Assert.Equal(0, WEDrones.KindOf(d));
            Assert.True(WEDroneCam.Busy && WEDroneCam.Viewing == d, "the drone's camera is not up");

            Game.Seconds(1f);
            Vector3 from = d.transform.position;
            // Only the yaw is used, so the dot product counts travel along the level heading;
            // sideways drift and climbing do not count. With W held 1.5 s, more than 3 m means
            // over 2 m a second.
            Vector3 ahead = Quaternion.Euler(0f, d.Yaw, 0f) * Vector3.forward;
            InputState.KeyDown(KeyCode.W);
            Game.Seconds(1.5f);
            InputState.KeyUp(KeyCode.W);
            float went = Vector3.Dot(d.transform.position - from, ahead);
            Assert.True(went > 3f, "the drone went " + went + " m ahead");

            Press(KeyCode.Mouse0);
            // One click must end the drone within the press, so the destroyed object already reads
            // false; the message gathers the state that could have blocked it.
            Assert.False(d, "the drone is still there after the click: flying " + (d && d.Flying) + ", " + (d ? d.EndReason : "") + ", pilot alive " + me.Alive + ", menu " + WEPc.AnyMenu + ", view " + bt.Mode);
            Assert.False(me.Drone);
            // The lens stays with the drone for a while after it ends; by 1.3 s it must be back.
            Game.Seconds(1.3f);
            Assert.False(WEDroneCam.Busy, "the lens is still the drone's");
        }
    
        /// <summary>
        /// True when any element of the last recorded screen contains the text as a substring.
        /// </summary>
        static bool OnScreen(string text) => ScreenRecord.Last.Any(e => e.Text.Contains(text));

        [Fact]
        public void TheTabletKeyParksTheDroneAndConnectsToItAgain()
        {
            var bt = Game.Battle();
            Game.FreshData();
            WEBrain me = Ready(bt);
            WEDrone d = Launch(me);
            Game.Seconds(0.5f);
            Assert.True(WEDroneCam.Viewing == d && !WEMap.TabletOn);

            // Tablet away: the drone hovers where it is and the soldier is himself again.
            Press(KeyCode.Semicolon);
            Assert.True(WEDrones.Parked(d), "the drone is not parked");
            // A parked drone gets no stick input, and in one second it may move less than 1.5 m
            // from where it was parked.
            Assert.Equal(Vector3.zero, d.Stick);
            Assert.False(me.Piloting);
            Assert.False(WEDroneCam.Busy);
            Vector3 hover = d.transform.position;
            Game.Seconds(1f);
            Assert.True(d.Flying && Vector3.Distance(hover, d.transform.position) < 1.5f, "a parked drone wandered off");

            // CONNECT: the feed comes back on the tablet and the drone flies again.
            Press(KeyCode.Semicolon);
            Assert.False(WEDrones.Parked(d));
            Assert.True(WEMap.TabletOn && WEDroneCam.Viewing == d, "no feed on the tablet");
            // A third press parks it again, so the key toggles between parked and connected.
            Press(KeyCode.Semicolon);
            Assert.True(WEDrones.Parked(d) && !WEMap.TabletOn);
            // A parked drone that comes down does not take the player's screen.
            Gone(d);
            Assert.False(WEDroneCam.Busy, "the end of a parked drone took the lens");
        }

        [Fact]
        public void AnEnemyJammerCutsARadioLinkButNotAFibreOneAndStopsLaunchesInsideIt()
        {
            var bt = Game.Battle();
            Vector3 at = new Vector3(30f, 0f, 10f);
            // The jammer stands on one side, with an enemy of the other side 5 m away and a second
            // enemy 120 m away, outside the jam.
            WEBrain jammer = bt.Spawn(0, at), enemy = bt.Spawn(1, at + new Vector3(5f, 0f, 0f)), far = bt.Spawn(1, at + new Vector3(0f, 0f, 120f));
            Game.Frames(2);
            try
            {
                WEDrone radio = WEDrone.Launch(enemy, enemy.Here + Vector3.up * 2f, 0f, false, enemy.Here + Vector3.up * 2f);
                WEDrone fibre = WEDrone.Launch(enemy, enemy.Here + Vector3.up * 2f, 0f, false, enemy.Here + Vector3.up * 2f);
                // Kind 2 is the fibre drone, whose link the jam must leave whole.
                WEDrones.SetKind(fibre, 2);
                WEDrone farOne = WEDrone.Launch(far, far.Here + Vector3.up * 2f, 0f, false, far.Here + Vector3.up * 2f);

                // No jammer carried, no jam.
                WEDrones.ActivateJammer(jammer);
                // Activating without a jammer set leaves the link as given: 100 stays 100.
                Assert.Equal(100f, WEDrones.AdjustLink(radio, 100f));

                WEDrones.SetJammer(jammer, true);
                WEDrones.ActivateJammer(jammer);
                // Within the jam a radio link of 100 drops to 0, while the fibre drone and the one
                // 120 m off keep 100.
                Assert.Equal(0f, WEDrones.AdjustLink(radio, 100f));
                Assert.Equal(100f, WEDrones.AdjustLink(fibre, 100f));
                Assert.Equal(100f, WEDrones.AdjustLink(farOne, 100f));
                Assert.False(WEDrones.MayLaunch(enemy, out string refusal));
                Assert.Contains("Jammed", refusal);
                // The jammer's own launch may still be refused for another reason, so only the
                // absence of "Jammed" is checked.
                WEDrones.MayLaunch(jammer, out refusal);
                Assert.DoesNotContain("Jammed", refusal);

                // Inside the jam the radio drone loses its link and comes down; the fibre flies on.
                Game.Seconds(2f);
                Assert.False(radio.Flying);
                Assert.Equal("signal lost", radio.EndReason);
                Assert.True(fibre.Flying && fibre.Link == 100f);

                // The radio drone is already down; the other two are removed so they do not fall
                // on anyone.
                Gone(fibre); Gone(farOne);
            }
            finally
            {
                // Destroyed or missing soldiers are skipped, so cleanup works when the try block
                // failed early.
                foreach (WEBrain b in new[] { jammer, enemy, far }) if (b) Object.Destroy(b.gameObject);
                Game.Frames(1);
            }
        }

        [Fact]
        public void ABotOperatorToldNoAtTheLaunchGoesOnWithoutHisDroneForAWhile()
        {
            var bt = Game.Battle();
            Vector3 at = bt.BasePoint(0);
            WEBrain op = bt.Spawn(0, at, WEBrain.Role.Operator), mate = bt.Spawn(0, at + new Vector3(3f, 0f, 0f));
            WEDrone up = null;
            try
            {
                // His side's one bot drone is already up, so his launch is refused.
                up = WEDrone.Launch(mate, mate.Here + Vector3.up * 2f, 0f, false, mate.Here + Vector3.up * 2f);
                op.Drones = 1;
                op.HasObjective = true; op.Objective = op.Here + new Vector3(0f, 0f, 100f);
                // Up to 5 s for the operator to turn to piloting, then up to 20 s while he stays
                // in it, then 5 s more; he must have left it, still holding his one drone, so the
                // refused launch did not spend it.
                for (int i = 0; i < 60 * 5 && op.Current != WEBrain.Mode.Pilot; i++) Game.Frames(1);
                Assert.Equal(WEBrain.Mode.Pilot, op.Current);
                for (int i = 0; i < 60 * 20 && op.Current == WEBrain.Mode.Pilot; i++) Game.Frames(1);
                Game.Seconds(5f);
                Assert.NotEqual(WEBrain.Mode.Pilot, op.Current);
                Assert.Equal(1, op.Drones);
            }
            finally { Gone(up); BattleTests.Dismiss(bt, op); BattleTests.Dismiss(bt, mate); }
        }

        [Fact]
        public void TheDjiTiltsZoomsSeesInThermalAndDropsItsGrenades()
        {
            var bt = Game.Battle();
            Game.FreshData();
            // Ownership is set before equipping, and the equip before the launch, so X launches
            // the DJI.
            PlayerPrefs.SetInt("we.own.d:3", 1);
            WEBravo.Equip(WEBravo.Find("d:3"), 0);
            Assert.Equal(WEDji.Kind, WEBravo.EquippedDrone());
            WEBrain me = Ready(bt);
            WEDrone d = Launch(me);
            Assert.True(WEDji.Is(d), "the equipped DJI was not the one launched");
            for (int i = 0; i < 120 && !(OnScreen("IR OFF") && OnScreen("ZOOM 1x")); i++) Game.Frames(1);
            Assert.True(OnScreen("IR OFF") && OnScreen("ZOOM 1x"), "no DJI buttons");

            // The camera keys act in a player that draws (not in batch mode).
            Application.BatchMode = false;
            try
            {
                float fov = bt.View.fieldOfView;
                float pitch = d.Eye.eulerAngles.x;
                Press(KeyCode.T);
                // Zoom and tilt sit on Z and PAGE DOWN unless rebound.
                Press(KeyCode.Z);
                InputState.KeyDown(KeyCode.PageDown); Game.Seconds(0.5f); InputState.KeyUp(KeyCode.PageDown);
                Game.Frames(1);
                Assert.True(OnScreen("IR ON"), "T did not switch to thermal");
                Assert.True(OnScreen("ZOOM 2x"), string.Join("|", ScreenRecord.Last.Select(e => e.Text)));
                // 2x zoom halves the field of view, compared to one decimal place.
                Assert.Equal(fov / 2f, bt.View.fieldOfView, 1);
                // DeltaAngle takes wrap-around into account, so a tilt crossing 0° or 360° still
                // counts; it must exceed 20°.
                Assert.True(Mathf.DeltaAngle(pitch, d.Eye.eulerAngles.x) > 20f, "the camera did not tilt down");
            }
            finally { Application.BatchMode = true; }

            // Away from the pilot first: the grenades fall where the drone is.
            InputState.KeyDown(KeyCode.W); InputState.KeyDown(KeyCode.Space);
            Game.Seconds(2f);
            InputState.KeyUp(KeyCode.W); InputState.KeyUp(KeyCode.Space);
            int grenades = WEDji.GrenadesLeft(d);
            Press(KeyCode.Mouse0);
            Assert.Equal(grenades - 1, WEDji.GrenadesLeft(d));
            Assert.True(d.Flying, "a click blew the DJI up instead of dropping a grenade");
            // The extra clicks come after the grenades run out; the drone must stay flying, so a
            // click with no grenade left does not detonate it.
            for (int i = 0; i < 10; i++) Press(KeyCode.Mouse0);
            Assert.Equal(0, WEDji.GrenadesLeft(d));
            Assert.True(d.Flying);
            Gone(d);
            // A fresh data folder again, so the DJI owned and equipped here does not carry into
            // later tests.
            Game.FreshData();
        }
    }
}
