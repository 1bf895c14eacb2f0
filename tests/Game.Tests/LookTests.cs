/*
 * Drives the player's look, HUD, graphics, night-vision, breath, weapon-pose and phone features
 * through the game's own loop, then checks what each leaves in game state or in the engine's
 * settings. Input goes through simulated key and mouse presses, and time advances through
 * Game.Frames and Game.Seconds. Features that start only for a player who draws are booted by
 * DesktopStart. Each test that changes shared static state (look choices, key bindings, quality
 * tiers, worn goggles, held keys) puts it back in a finally block.
 */
using System;
using System.Linq;
using System.Reflection;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class LookTests
    {
        /// <summary>
        /// Uses the vehicle tests' key-press helper, so a press here behaves the same as one there.
        /// </summary>
        static void Press(KeyCode k) => VehicleTests.Press(k);

        // The player's own screen helpers (breath, weapon pose, night vision) start with a player
        // that draws; the tests run the game in batch mode, so they are started as that start does.
        static void DesktopStart(Type type)
        {
            // Batch mode is lifted only around the Boot call, and the finally restores it even if
            // Boot throws, so the rest of the run stays in batch mode.
            Application.BatchMode = false;
            // Boot is looked up as a non-public static method with no arguments, so any type
            // passed here must declare one.
            try { type.GetMethod("Boot", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); }
            finally { Application.BatchMode = true; }
        }

        [Fact]
        public void ThePlayersSoldierWearsHisChosenLookAndTheArmoryShowsTheOneTriedOn()
        {
            var bt = Game.Battle();
            BattleTests.Player(bt);
            Game.FreshData();
            try
            {
                WELook.Set(0, "cam_top", 2);
                Assert.Equal(2, WELook.Value(0, "cam_top"));
                // One frame passes before the worn look is read, giving the soldier the chance to
                // take up the new choice.
                Game.Frames(1);
                WEBrain me = bt.Possessed, bot = WEBrain.All.First(b => b && b.Alive && b != me);
                var worn = WELook.Cached(WEMods.LookCode(me, 0));
                Assert.Equal(2, worn["cam_top"]);
                // Asking twice returns the same object, so the look is built once and then served
                // from the cache.
                Assert.Same(worn, WELook.Cached(WEMods.LookCode(me, 0)));
                // A bot's look code finds nothing cached; only the player's chosen look is stored.
                Assert.Null(WELook.Cached(WEMods.LookCode(bot, bot.Team)));
                // An out-of-range option is held to the slot's options.
                WELook.Set(0, "cam_top", 99);
                // With four labels, for example, asking for 99 stores 3, the last option.
                Assert.Equal(WELook.Find(0, "cam_top").Labels.Length - 1, WELook.Value(0, "cam_top"));

                // Trying on shows the option on the armory's soldier, for that side only.
                WELook.TryTeam = 0; WELook.TryKey = "cam_top"; WELook.TryVal = 1;
                // Side 0 shows the tried-on value 1 whatever is saved, while side 1 keeps its
                // saved choice.
                Assert.Equal(1, WELook.PreviewLook(0)["cam_top"]);
                Assert.Equal(WELook.Value(1, "cam_top"), WELook.PreviewLook(1)["cam_top"]);
            }
            finally { WELook.TryKey = null; WELook.TryVal = -1; Game.FreshData(); }
        }

        [Fact]
        public void TheRealisticHudFadesWhenNothingHappensAndNamesTheReboundKeys()
        {
            Game.Boot();
            Game.FreshData();
            try
            {
                // Wake puts the HUD at full opacity. After 4.75 s it is near half, and after 6 s
                // in all it is gone.
                WEPcHud.Wake();
                Assert.Equal(1f, WEPcHud.Alpha);
                Game.Seconds(4.75f);
                Assert.Equal(0.5f, WEPcHud.Alpha, 1);
                Game.Seconds(1.25f);
                Assert.Equal(0f, WEPcHud.Alpha);
                // Turning idle fading off brings the HUD back to full at once, without a wake.
                WEPcHud.IdleFade = false;
                Assert.Equal(1f, WEPcHud.Alpha);

                // Key takes a default key and names whatever key that control now sits on; R is
                // the reload default.
                Assert.Equal("R", WEPcHud.Key(KeyCode.R));
                WEKeys.Bind(WEKeys.All.First(a => a.Name == "Reload"), KeyCode.T);
                Assert.Equal("T", WEPcHud.Key(KeyCode.R));
                // Binding a taken key hands the other control the old one.
                WEKeys.Bind(WEKeys.All.First(a => a.Name == "Reload"), KeyCode.G);
                // G belonged to another control, which now sits on T, so asking for G's name gives
                // T.
                Assert.Equal("T", WEPcHud.Key(KeyCode.G));
            }
            finally { WEKeys.ResetAll(); Game.FreshData(); }
        }

        [Fact]
        public void GraphicsProfilesSetTheEngineAndACustomChangeStartsFromTheTierInUse()
        {
            Game.Boot();
            Game.FreshData();
            try
            {
                // Profile 1 maps to tier 0, with a 35 m shadow distance and LOD bias 0.4.
                WEPerfMode.Gfx = 1;
                WEPerfMode.Reapply();
                Assert.Equal(0, WEPerfMode.Tier);
                Assert.Equal(35f, QualitySettings.shadowDistance);
                Assert.Equal(0.4f, QualitySettings.lodBias);

                WEPerfMode.Gfx = 4;
                WEPerfMode.Reapply();
                Assert.Equal(150f, QualitySettings.shadowDistance);
                Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
                // Boost on top of profile 4 takes the shadow distance from 150 m to 75 m and turns
                // antialiasing off.
                WEPerfMode.Boost = true;
                WEPerfMode.Reapply();
                Assert.Equal(75f, QualitySettings.shadowDistance);
                Assert.Equal(0, QualitySettings.antiAliasing);
                WEPerfMode.Boost = false;

                // Moving one control makes the profile CUSTOM, built on the tier that was in use.
                WEPerfMode.SetAdv("shadow", 40f);
                // Profile 4 ran at tier 3, so the custom profile is built on tier 3 with only the
                // shadow distance changed.
                Assert.True(WEPerfMode.Custom);
                Assert.Equal(3, WEPerfMode.Tier);
                WEPerfMode.Reapply();
                Assert.Equal(40f, QualitySettings.shadowDistance);
            }
            finally { Game.FreshData(); WEPerfMode.Reapply(); }
        }

        [Fact]
        public void NightVisionGogglesSitOnTheHelmetWithoutStoppingBulletsAndF11LowersThem()
        {
            var bt = Game.Battle();
            WEBrain me = BattleTests.Player(bt);
            DesktopStart(typeof(WENvg));
            Transform head = me.Body.Body.Head.transform;
            try
            {
                WENvg.SetWorn(me, true);
                Transform nvg = head.Find("WE nvg");
                Assert.NotNull(nvg);
                // Passing true includes inactive children, so no collider sits anywhere under the
                // goggles to stop a bullet.
                Assert.Empty(nvg.GetComponentsInChildren<Collider>(true));
                // The same key lowers and raises the goggles, so two presses bring them back up.
                Press(WENvg.Key);
                Assert.True(WENvg.Down, "F11 did not lower the goggles");
                Press(WENvg.Key);
                Assert.False(WENvg.Down);
            }
            finally { WENvg.SetWorn(me, false); Game.Frames(1); }
            // Once the goggles are taken off in the finally and a frame has passed, their object
            // is gone from the head.
            Assert.Null(head.Find("WE nvg"));
        }

        [Fact]
        public void HoldingBreathWhileAimingSteadiesTheAimUntilLetGo()
        {
            var bt = Game.Battle();
            var me = BattleTests.Player(bt);
            DesktopStart(typeof(WEBreath));
            Game.Frames(1);
            // The right mouse button stays held for the whole test and is released in the finally.
            InputState.KeyDown(KeyCode.Mouse1);
            try
            {
                // Raising the sights takes several frames, so the loop waits up to 180 of them.
                for (int i = 0; i < 180 && !WEBreath.Aiming; i++) Game.Frames(1);
                Assert.True(WEBreath.Aiming, "not aiming down the sights: " + BattleTests.Describe(bt, me));
                // The game's F7 sits on V unless rebound.
                InputState.KeyDown(KeyCode.V);
                Game.Seconds(0.5f);
                Assert.True(WEBreath.Holding, $"breath not held: aiming={WEBreath.Aiming} stock={WEBreath.Stock} " + BattleTests.Describe(bt, me));
                Assert.True(WEBreath.SwayK < 0.2f, "sway " + WEBreath.SwayK);
                Assert.True(WEBreath.Stock < 1f);
                // Let go, the aim sways as before and the breath comes back.
                InputState.KeyUp(KeyCode.V);
                Game.Seconds(0.6f);
                Assert.False(WEBreath.Holding);
                // 0.6 s after V is let go, the sway is back above 0.9.
                Assert.True(WEBreath.SwayK > 0.9f, "sway " + WEBreath.SwayK);
            }
            finally { InputState.KeyUp(KeyCode.V); InputState.KeyUp(KeyCode.Mouse1); Game.Frames(1); }
        }
    
        [Fact]
        public void TheReadyAndRaiseKeysSetThePlayersCarry()
        {
            var bt = Game.Battle();
            WEBrain me = BattleTests.Player(bt);
            DesktopStart(typeof(WEWeaponPose));
            Game.Frames(1);
            // Ready gives mode 1. Raise gives 2 and, pressed again, goes back to 0.
            Press(WEWeaponPose.ReadyKey);
            Assert.Equal(1, WEWeaponPose.ModeOf(me));
            Press(WEWeaponPose.RaiseKey);
            Assert.Equal(2, WEWeaponPose.ModeOf(me));
            Press(WEWeaponPose.RaiseKey);
            Assert.Equal(0, WEWeaponPose.ModeOf(me));
        }

        // With the phone out (F8), a click on its shutter takes a photo and fires no round, even
        // with the sights up.
        [Fact]
        public void ThePhonesShutterTakesAPhotoAndFiresNoRound()
        {
            var bt = Game.Battle();
            WEBrain me = BattleTests.Player(bt);
            // Both prefs mark the phone as owned and equipped before the phone is booted.
            PlayerPrefs.SetInt("we.own." + WEPhone.ItemId, 1);
            PlayerPrefs.SetInt("we.gear." + WEPhone.ItemId, 1);
            DesktopStart(typeof(WEPhone));
            WEGun gun = me.Body.Rifle;
            try
            {
                BattleTests.AimAhead(bt, me);
                Press(KeyCode.F8);
                Assert.True(WEPhone.Open, "no phone after F8");
                int rounds = gun.Loaded;
                // Photos are counted before the shutter, so the check does not need an empty
                // folder.
                int photos = System.IO.Directory.GetFiles(Application.persistentDataPath, "DordaLin_*.jpg").Length;
                // The shutter, in the middle of the phone's bottom bar.
                InputState.MoveMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.12f));
                Press(KeyCode.Mouse0);
                // 0.3 s leaves time for the photo to be written to disk.
                Game.Seconds(0.3f);
                Assert.True(System.IO.Directory.GetFiles(Application.persistentDataPath, "DordaLin_*.jpg").Length > photos, "no photo");
                // The loaded count is unchanged, so the click went to the phone and not to the
                // rifle.
                Assert.Equal(rounds, gun.Loaded);
            }
            finally
            {
                InputState.KeyUp(KeyCode.Mouse1);
                // F8 closes the phone if the test stopped with it open.
                if (WEPhone.Open) Press(KeyCode.F8);
                WEBattle.TestLook = false;
            }
        }
    }
}
