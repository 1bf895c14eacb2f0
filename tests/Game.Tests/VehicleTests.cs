/*
 * Drives vehicles in an offline battle frame by frame, with keys fed through InputState. It checks
 * the tent's team kinds and per-team limit, host and puppet builds of every kind, boarding and
 * driving with USE and W, a helicopter climbing on JUMP with chutes on the way out, a gunner
 * wrecking an enemy car, and Gerbera strikes outside a base. WECar.Cars is a static list that
 * outlives each test. Every test therefore calls ClearCars before and in finally, so team counts
 * start at zero.
 */
using System.Linq;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class VehicleTests
    {
        // The keys the player gives, a frame each way.
        internal static void Press(KeyCode k)
        {
            // A frame after the key goes down and another after it comes up, so the game sees a
            // press and a release on separate frames.
            InputState.KeyDown(k); Game.Frames(1);
            InputState.KeyUp(k); Game.Frames(1);
        }

        // Vehicles left by a test go, so the team limits start from nothing.
        static void ClearCars()
        {
            // Walks a copy and skips entries whose object is already destroyed. DestroyImmediate
            // removes each car at once, before the next test spawns any.
            foreach (WECar c in WECar.Cars.ToArray()) if (c) Object.DestroyImmediate(c.gameObject);
            WECar.Cars.Clear();
        }

        /// <summary>
        /// The player's own soldier in the battle.
        /// </summary>
        static WEBrain Me(WEBattle bt) => BattleTests.Player(bt);

        [Fact]
        public void TheTentSeatsASoldierInHisTeamsKindsUpToTheTeamLimit()
        {
            var bt = Game.Battle();
            ClearCars();
            try
            {
                // A soldier 2 m east of team 0's tent, given two frames before taking a vehicle.
                WEBrain b = bt.Spawn(0, WECarTent.TentAt(0) + new Vector3(2f, 0f, 0f));
                Game.Frames(2);
                WECarTent.TakeKind(b, "Tigr");
                // Asking for the Tigr gives team 0 no vehicle, so CarOf stays false.
                Assert.False(WECar.CarOf(b), "team 0 took the other side's Tigr");

                WECarTent.TakeKind(b, "M1114");
                WECar car = WECar.CarOf(b);
                Assert.True(car, "no vehicle from the tent");
                Assert.Equal("M1114", car.KindName);
                // The one who takes a vehicle from the tent is put in seat 0.
                Assert.Equal(0, car.SeatOf(b));
                Assert.Equal(0, car.Team);

                // Starts at 1 because the M1114 already counts. With a limit of 4, three Hilux
                // follow and the team is full.
                for (int i = 1; i < WECar.MaxPerTeam; i++)
                {
                    WEBrain o = bt.Spawn(0, WECarTent.TentAt(0) - new Vector3(2f, 0f, 0f));
                    Game.Frames(1);
                    WECarTent.TakeKind(o, "Hilux");
                    Assert.True(WECar.CarOf(o), "vehicle " + (i + 1) + " refused");
                }
                WEBrain late = bt.Spawn(0, WECarTent.TentAt(0) - new Vector3(2f, 0f, 0f));
                Game.Frames(1);
                WECarTent.TakeKind(late, "Hilux");
                // The limit counts all the team's vehicles, whatever their kind.
                Assert.False(WECar.CarOf(late), "a vehicle past the team's limit");
                Assert.Equal(WECar.MaxPerTeam, WECar.CountTeam(0));
            }
            finally { ClearCars(); }
        }

        [Fact]
        public void EveryKindIsBuiltForTheHostAndAsAClientsPuppet()
        {
            var bt = Game.Battle();
            ClearCars();
            try
            {
                int n = 0;
                foreach (WEVehKind k in WEVehKind.All)
                {
                    // Kinds are laid 15 m apart along x from -60: the first at -60, the second at
                    // -45, so none overlap.
                    Vector3 at = new Vector3(-60f + 15f * n++, 2f, 0f);
                    WECar host = WECar.Spawn(k.Id, at, Quaternion.identity, 0, false);
                    Assert.True(host, k.Id + " not built");
                    Assert.Equal(k.Id, host.KindName);
                    Assert.Contains(host, WEVehicle.All);
                    Assert.False(host.Body.isKinematic);
                    // A kind with no seats still gets one.
                    Assert.Equal(Mathf.Max(1, k.Seats), host.SeatCount);
                    Assert.Equal(k.Armed, host.Armed);
                    // The last argument builds a puppet: a kinematic body with no wheel colliders,
                    // placed 8 m ahead for team 1.
                    WECar puppet = WECar.Spawn(k.Id, at + Vector3.forward * 8f, Quaternion.identity, 1, true);
                    Assert.True(puppet, k.Id + " puppet not built");
                    Assert.True(puppet.Body.isKinematic, k.Id + " puppet moves by itself");
                    Assert.Empty(puppet.GetComponentsInChildren<WheelCollider>());
                }
                // The network's own vehicle classes, made by kind as a client does.
                WEBtr btr = WEVehicle.Create<WEBtr>(new Vector3(0f, 2f, 30f), Quaternion.identity, 1);
                Assert.True(btr);
                Assert.Equal(1, btr.Team);
                Assert.Contains(btr, WEVehicle.All);
                Assert.NotNull(btr.Body);
                // DestroyImmediate takes it out of WEVehicle.All in the same frame.
                Object.DestroyImmediate(btr.gameObject);
                Assert.DoesNotContain(btr, WEVehicle.All);
            }
            finally { ClearCars(); }
        }

        [Fact]
        public void ThePlayerGetsInWithUseDrivesWithTheKeysAndGetsOut()
        {
            var bt = Game.Battle();
            ClearCars();
            try
            {
                WEBrain me = Me(bt);
                // On the open ground before his team's car tent, the player beside the car's door
                // (where getting out puts him).
                Vector3 tent = WECarTent.TentAt(me.Team), fwd = new Vector3(0f, 0f, -Mathf.Sign(tent.z));
                WECar car = WECar.Spawn("Hilux", tent + fwd * 9f + Vector3.up * 0.6f, Quaternion.LookRotation(fwd), me.Team, false);
                // Set down on its wheels first.
                for (int i = 0; i < 120 && (car.WheelsDown < 4 || car.Body.velocity.magnitude > 0.2f); i++) Game.Frames(1);
                Assert.True(car.GetIn(me));
                // Getting in and out once places the soldier at the door, where USE should reach
                // the car.
                car.GetOut(me);
                Game.Frames(30);
                Press(KeyCode.E);
                Game.Frames(2);
                // Unity's == compares the car objects, and the message gives the distance if
                // boarding failed.
                Assert.True(car == WECar.CarOf(me), "USE did not board: " + Vector3.Distance(me.Here, car.transform.position) + " m from the car");
                Assert.Equal(0, car.SeatOf(me));

                Vector3 from = car.transform.position;
                InputState.KeyDown(KeyCode.W);
                Game.Seconds(2f);
                InputState.KeyUp(KeyCode.W);
                Vector3 moved = car.transform.position - from;
                // Only motion along the car's own forward counts: more than 3 m in 2 s of W.
                Assert.True(Vector3.Dot(moved, car.transform.forward) > 3f, "the car went " + moved);

                Game.Seconds(2f);
                Press(KeyCode.E);
                Game.Frames(2);
                Assert.False(WECar.CarOf(me), "still aboard after USE");
                // Getting out leaves him within 5 m of the car.
                Assert.True(Vector3.Distance(me.Here, car.transform.position) < 5f);
            }
            finally { ClearCars(); }
        }
    
        [Fact]
        public void ThePilotClimbsWithJumpAndAJumpWithAPackOpensAChuteThatClosesOnTheGround()
        {
            var bt = Game.Battle();
            ClearCars();
            try
            {
                WEBrain me = Me(bt);
                // On the open ground before his team's car tent, where the tent puts vehicles.
                Vector3 tent = WECarTent.TentAt(me.Team), fwd = new Vector3(0f, 0f, -Mathf.Sign(tent.z));
                // The helicopter sits 14 m out facing +x; one wheel down is enough for it to
                // settle.
                WECar heli = WECar.Spawn("Mi8", tent + fwd * 14f + Vector3.up * 0.6f, Quaternion.LookRotation(Vector3.right), me.Team, false);
                for (int i = 0; i < 120 && (heli.WheelsDown < 1 || heli.Body.velocity.magnitude > 0.2f); i++) Game.Frames(1);
                Assert.True(heli.GetIn(me, WEVehicle.Driver));
                // Two more soldiers of his team at his spot, one frame before they board seats 2
                // and 3.
                WEBrain withPack = bt.Spawn(me.Team, me.Here), player = bt.Spawn(me.Team, me.Here);
                Game.Frames(1);
                // The second soldier is marked as a player's soldier, then handed a chute with
                // false.
                player.PlayerControlled = true;     // as the host marks a remote player's soldier
                WEChute.Give(player, false);
                Assert.True(heli.GetIn(withPack, 2) && heli.GetIn(player, 3));
                // On the ground nobody's chute opens.
                heli.GetOut(withPack);
                Assert.False(withPack.Body.Chute, "a chute on the ground");
                Assert.True(heli.GetIn(withPack, 2));
                Game.Frames(2);
                // Height is measured from where the helicopter rests with everyone aboard.
                float ground = heli.transform.position.y, up = 0f;
                // Each JUMP press raises the held height by 10 m.
                Press(KeyCode.Space);
                // At most 900 frames, until 8 m up, just below the 10 m a single press sets.
                for (int i = 0; i < 900 && up < 8f; i++) { Game.Frames(1); up = heli.transform.position.y - ground; }
                Assert.True(up >= 8f, "the helicopter rose " + up + " m");
                // Out in the air: a soldier with a pack (bots always carry one) glides down under a
                // chute that closes on the ground; a player's soldier without a pack just drops.
                heli.GetOut(withPack);
                Assert.True(withPack.Body.Chute, "no chute from " + up + " m");
                heli.GetOut(player);
                Assert.False(player.Body.Chute, "a chute without a pack");
                // At most 1800 frames for the chute to close on landing.
                for (int i = 0; i < 1800 && withPack.Body.Chute; i++) Game.Frames(1);
                Assert.False(withPack.Body.Chute, "the chute stayed open on the ground");
                Assert.True(withPack.Alive);
            }
            finally { ClearCars(); }
        }
    
        [Fact]
        public void TheGunnerShootsAnEnemyVehicleIntoAWreckThatItsCrewLeaves()
        {
            var bt = Game.Battle();
            ClearCars();
            try
            {
                Vector3 at = new Vector3(-40f, 1f, -20f);
                // A team 0 Humvee and, 30 m ahead along z, a team 1 Tigr turned 90 degrees across
                // the gun's line.
                WECar humvee = WECar.Spawn("M1114", at, Quaternion.identity, 0, false);
                WECar tigr = WECar.Spawn("Tigr", at + new Vector3(0f, 0f, 30f), Quaternion.Euler(0f, 90f, 0f), 1, false);
                // The cars settle for 30 frames before crews board.
                Game.Frames(30);
                WEBrain gunner = bt.Spawn(0, at + Vector3.left * 4f), driver = bt.Spawn(1, at + new Vector3(-4f, 0f, 30f));
                Game.Frames(1);
                Assert.True(humvee.GetIn(gunner, WECar.GunnerSeat) && tigr.GetIn(driver, WEVehicle.Driver));
                Assert.True(humvee.Armed);
                int full = humvee.Ammo;

                // At most 600 frames, aiming 1.2 m above the Tigr's origin with the trigger held
                // on each one.
                for (int i = 0; i < 600 && !tigr.Wrecked; i++)
                {
                    // As the host hands a gunner's aim and trigger on each frame.
                    humvee.GunnerInput(tigr.transform.position + Vector3.up * 1.2f, true);
                    Game.Frames(1);
                }
                Assert.True(tigr.Wrecked, "the Tigr took " + (100f - tigr.Health) + " damage");
                Assert.True(humvee.Ammo < full);
                // The target lies straight ahead along z, so the turret ends within 5 degrees of
                // its rest yaw.
                Assert.True(Mathf.Abs(humvee.TurretYaw) < 5f, "turret at " + humvee.TurretYaw);
                Assert.False(WECar.CarOf(driver), "the crew stayed in the wreck");
                // A wreck takes no more damage, nobody and counts for no team.
                tigr.Damage(50f, null);
                Assert.Equal(0f, tigr.Health);
                Assert.False(tigr.GetIn(driver));
                // The wreck no longer counts toward team 1's vehicles.
                Assert.Equal(0, WECar.CountTeam(1));
                // Without fresh input the gun stops within 0.6 s.
                Game.Seconds(0.7f);
                // Ammo read after 0.7 s without input must not move in the next second.
                int left = humvee.Ammo;
                Game.Seconds(1f);
                Assert.Equal(left, humvee.Ammo);
            }
            finally { ClearCars(); }
        }

        [Fact]
        public void AGerberaStrikesAVehicleLeftOutsideItsBaseButNotInside()
        {
            Game.Battle();
            ClearCars();
            try
            {
                // A Hilux 6 m from team 0's tent, inside its own base, cannot be struck.
                WECar home = WECar.Spawn("Hilux", WECarTent.TentAt(0) + new Vector3(6f, 1f, 0f), Quaternion.identity, 0, false);
                Assert.False(WEGerbera.Strike(home), "a strike inside the vehicle's own base");

                // Out at x = 20 the same kind is outside the base.
                WECar left = WECar.Spawn("Hilux", new Vector3(20f, 1f, 0f), Quaternion.identity, 0, false);
                Assert.True(WEGerbera.Strike(left));
                // A second strike on the same car still returns true, yet only one Gerbera object
                // exists.
                Assert.True(WEGerbera.Strike(left));
                Assert.Single(Object.FindObjectsOfType<Transform>().Where(t => t.name == "WE Gerbera"));
                // At most 900 frames for the strike to wreck it, while the car in base is
                // untouched.
                for (int i = 0; i < 900 && !left.Wrecked; i++) Game.Frames(1);
                Assert.True(left.Wrecked, "the Gerbera did not wreck it");
                Assert.False(home.Wrecked);
                Assert.False(WEGerbera.Strike(left), "a wreck struck again");
            }
            finally { ClearCars(); }
        }
    }
}
