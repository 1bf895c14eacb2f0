using System.Collections.Generic;
using System.Linq;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class WeaponTests
    {
        // A quiet corner of Marnivka, and the open sky high above it for the ballistics.
        static readonly Vector3 Range = new Vector3(100f, 0f, -60f);
        static readonly Vector3 Sky = new Vector3(100f, 300f, -60f);

        [Fact]
        public void WeaponIdsCallersAskForResolveToCatalogueWeapons()
        {
            var battle = Game.Battle();
            // A bot is armed as "g17" asks: with the catalogue's X18.
            var b = battle.SpawnBot(0, Range);
            try
            {
                Assert.Equal("g18", b.Sidearm.Def.Id);
                Assert.True(b.Sidearm.Stowed);
                Assert.Equal(b.Primary.Def.Magazine * WEBrain.SpareMagazines, b.SpareRounds);
            }
            finally { BattleTests.Dismiss(battle, b); }
        }

        [Fact]
        public void ARoundFliesZeroedPiercesWoodStopsInConcreteAndRicochets()
        {
            Game.Battle();
            var ends = new List<(Vector3 from, Vector3 at, string end)>();
            System.Action<Vector3, Vector3, string> log = (f, a, e) => ends.Add((f, a, e));
            var made = new List<GameObject>
            {
                Block("concrete wall", Sky + new Vector3(0f, 0f, 100f), new Vector3(20f, 20f, 0.3f)),
                Block("wood plank", Sky + new Vector3(20f, 0f, 10f), new Vector3(2f, 2f, 0.05f)),
                Block("concrete backstop", Sky + new Vector3(20f, 0f, 30f), new Vector3(4f, 4f, 1f)),
                Block("concrete slab", Sky + new Vector3(40f, -1.5f, 30f), new Vector3(4f, 1f, 40f)),
                Block("concrete catcher", Sky + new Vector3(40f, 0f, 60f), new Vector3(30f, 30f, 1f)),
            };
            var akm = WEWeaponList.Get("akm");
            WEBullets.Ended += log;
            try
            {
                var bullets = WEBullets.Instance;
                int flying = bullets.Flying, shots = WEShotFx.Instance.Shots, marks = WEShotFx.Instance.SurfaceHits;
                // Zeroed at 100 m: the round comes back onto the line of sight there.
                WEWeapons.Shot(null, Sky, Vector3.forward, akm, true, Vector3.zero);
                Assert.Equal(flying + 1, bullets.Flying);
                Assert.Equal(shots + 1, WEShotFx.Instance.Shots);
                // A shotgun fires its load of six pellets.
                WEWeapons.Shot(null, Sky + Vector3.right * 2f, Vector3.forward, WEWeaponList.Get("m890"), false, Vector3.zero);
                Assert.Equal(flying + 7, bullets.Flying);
                // Through 5 cm of wood into the concrete behind.
                WEWeapons.Shot(null, Sky + Vector3.right * 20f, Vector3.forward, akm, false, Vector3.zero);
                // Grazing a slab at 2 degrees, about half the rounds glance off.
                for (int i = 0; i < 24; i++)
                    WEWeapons.Shot(null, Sky + Vector3.right * 40f, new Vector3(0f, -Mathf.Sin(2f * Mathf.Deg2Rad), Mathf.Cos(2f * Mathf.Deg2Rad)), akm, false, Vector3.zero);
                Game.Seconds(0.5f);

                var zeroed = ends.Single(e => e.from == Sky);
                Assert.Equal("on concrete wall", zeroed.end);
                Assert.InRange(zeroed.at.y - Sky.y, -0.05f, 0.05f);
                Assert.Equal(6, ends.Count(e => e.from == Sky + Vector3.right * 2f && e.end == "on concrete wall"));
                Assert.Equal("on concrete backstop", ends.Single(e => e.from == Sky + Vector3.right * 20f).end);
                var grazes = ends.Where(e => e.from == Sky + Vector3.right * 40f).ToList();
                Assert.Contains(grazes, e => e.end == "on concrete slab");
                Assert.Contains(grazes, e => e.end == "on concrete catcher");
                // Every round that struck a surface left its impact.
                Assert.True(WEShotFx.Instance.SurfaceHits - marks >= ends.Count);
            }
            finally
            {
                WEBullets.Ended -= log;
                foreach (var g in made) Object.Destroy(g);
            }
        }

        // On a phone (the player started with -platform android), a finger held on FIRE fires the
        // rifle: from the bunker (the stick, then USE at the terminal) to an offline battle on
        // Marnivka, the intro's OK (which fires nothing), then a second on FIRE.
        [Fact]
        public void AFingerHeldOnTheTouchFireButtonFiresTheRifle()
        {
            Game.Menu();   // the tests' own battle leaves the LAN port to the phone's
            string script = string.Join("\n", "wait 400", "touch down 1 640 294", "touch up 1 640 294", "wait 10",
                "touch down 2 200 200", "touch move 2 200 330", "wait 5s", "touch move 2 70 330", "wait 2s",
                "touch move 2 70 200", "wait 1s", "touch up 2 70 200", "wait 5", "touch down 3 909 164", "touch up 3 909 164",
                "wait 10", "click \"Offline\"", "wait 150", "click \"MARNIVKA\"", "wait 5", "click \"START THE BATTLE\"",
                "wait 600", "screen", "touch down 1 640 294", "touch up 1 640 294", "wait 60", "screen",
                "touch down 0 1150 165", "wait 1s", "touch up 0 1150 165", "wait 10", "screen", "quit");
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, script);
            var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = Application.ProjectFolder, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { Game.PlayerDll, "-platform", "android", "--data", file + ".data", "--script", file }) psi.ArgumentList.Add(a);
            using var player = System.Diagnostics.Process.Start(psi);
            string output = player.StandardOutput.ReadToEnd();
            player.WaitForExit();
            // The magazine as each screen reads it: before the intro's OK, after it, after FIRE.
            var rounds = output.Split("> screen").Skip(1).Select(v => System.Text.RegularExpressions.Regex.Match(v, @"\) (\d+) \| \d+\n"))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.True(rounds.Count == 3 && rounds[1] == rounds[0] && rounds[2] < rounds[1], "the magazine read " + string.Join(", ", rounds) + " on the phone's screen");
        }

        [Fact]
        public void TheTriggerFiresAtTheWeaponsRateAndAReloadTakesTheDefinitionsTime()
        {
            var battle = Game.Battle();
            WEBrain me = null;
            float kick = 1f;
            try
            {
                foreach (var slot in new[] { KeyCode.Alpha1, KeyCode.Alpha2 })
                {
                    // A soldier standing for each weapon, with no kick on the body: the rate is
                    // the weapon's, not how well the man holds it.
                    me = BattleTests.Player(battle);
                    kick = me.Kick;
                    me.Kick = 0f;
                    BattleTests.Press(slot);
                    Game.Seconds(0.6f);
                    var gun = me.Body.Rifle;
                    gun.Refill();
                    BattleTests.AimAhead(battle, me);
                    var times = new List<float>();
                    BattleTests.Hold(KeyCode.Mouse0);
                    for (int i = 0; i < 30; i++)
                    {
                        float last = me.LastShotTime;
                        Game.Frames(1);
                        if (me.LastShotTime != last) times.Add(me.LastShotTime);
                    }
                    BattleTests.Release(KeyCode.Mouse0, KeyCode.Mouse1);
                    Game.Frames(2);
                    Assert.True(times.Count >= 3, BattleTests.Describe(battle, me));
                    // Shots leave on physics steps: the interval is rounded up to the next 20 ms.
                    float interval = Mathf.CeilToInt(gun.Def.Interval / 0.02f - 0.01f) * 0.02f;
                    float gap = Enumerable.Range(1, times.Count - 1).Min(i => times[i] - times[i - 1]);
                    Assert.InRange(gap, interval - 0.005f, interval + 0.005f);

                    // R: the magazine is full again after exactly the definition's time.
                    int left = gun.Loaded;
                    float duration = gun.Def.ReloadFor(left);
                    BattleTests.Press(KeyCode.R);
                    Assert.True(me.Reloading, $"{slot}: {left} of {gun.Def.Magazine}, {me.SpareRounds} spare; " + BattleTests.Describe(battle, me));
                    Game.Seconds(duration - 0.1f);
                    Assert.Equal(left, gun.Loaded);
                    Game.Seconds(0.15f);
                    Assert.Equal(gun.Def.Magazine, gun.Loaded);
                }
            }
            finally
            {
                if (me) me.Kick = kick;
                WEBattle.TestLook = false;
                BattleTests.Release(KeyCode.Mouse0, KeyCode.Mouse1);
                BattleTests.Press(KeyCode.Alpha1);
                Game.Seconds(0.6f);
            }
            // An empty magazine takes its longer time; a pump gun loads shell by shell.
            var akm = WEWeaponList.Get("akm");
            Assert.Equal(3.07f, akm.ReloadFor(0));
            var m890 = WEWeaponList.Get("m890");
            Assert.Equal(0.8f + 0.77f * 2 + 1.17f, m890.ReloadFor(6), 3);
        }

        [Fact]
        public void ASilencerQuietsTheShotAndAnotherPlayersModsAreHisOwn()
        {
            var battle = Game.Battle();
            var me = BattleTests.Player(battle);
            string id = me.Primary.Def.Id;
            var def = me.Primary.Def;
            var other = battle.SpawnBot(0, Range);
            try
            {
                Assert.False(WEMods.Silenced(me, id));
                Assert.Same(def, WEMods.SoundDef(def, me.Body));
                WEMods.SetOn(id, 's', true);
                Assert.True(WEMods.Has(id, 's'));
                Assert.True(WEMods.Silenced(me, id));
                var quiet = WEMods.SoundDef(def, me.Body);
                Assert.Equal(WEGunSound.Suppressed, quiet.Sound);
                Assert.True(quiet.Loudness < def.Loudness);
                // The can is fitted on his gun.
                WEMods.EyeLine(me.Primary, out _, out _);
                Assert.NotNull(me.Primary.transform.Find("WE silencer"));
                // A bot without mods is not silenced by the player's choice.
                Assert.False(WEMods.Silenced(other, id));

                // Another player's declared list: his weapon's letters and his look.
                WEMods.SetMods(other, "akm:sr,top=2");
                Assert.True(WEMods.Silenced(other, "akm"));
                Assert.False(WEMods.Silenced(other, "m4a1"));
                Assert.Equal("top=2", WEMods.LookCode(other, 0));
                WEMods.SetMods(other, "akm");
                Assert.True(WEMods.Silenced(other, "akm"));
            }
            finally
            {
                WEMods.SetOn(id, 's', false);
                BattleTests.Dismiss(battle, other);
            }
            Assert.Same(def, WEMods.SoundDef(def, me.Body));
        }

        [Fact]
        public void AnOpticFittedOnTheGunBecomesItsSightLine()
        {
            var battle = Game.Battle();
            var me = BattleTests.Player(battle);
            var gun = me.Primary;
            string id = gun.Def.Id;
            try
            {
                Assert.False(WEMods.EyeLine(gun, out _, out _));
                Vector3 irons = gun.transform.InverseTransformPoint(gun.SightEye);
                // The gun is dressed anew on the next frame.
                WEMods.SetOn(id, 'r', true);
                Game.Frames(1);
                Assert.True(WEMods.EyeLine(gun, out Vector3 aperture, out Vector3 reticle));
                Assert.NotNull(gun.transform.Find("WE red dot"));
                // The eye sits behind the dot, above the iron sights.
                Vector3 dot = gun.transform.InverseTransformPoint(gun.SightEye);
                Assert.True(dot.y > irons.y, "the eye did not rise to the optic");
                Assert.True((reticle - aperture).normalized == Quaternion.Inverse(gun.transform.rotation) * gun.SightLine);

                // A magnifying scope brings its own glass.
                WEMods.SetOn(id, 'o', true);
                Game.Frames(1);
                WEMods.EyeLine(gun, out _, out _);
                var scope = gun.transform.Find("WE scope");
                Assert.NotNull(scope);
                Assert.Equal(4f, scope.GetComponentInChildren<WEScope>(true).Zoom);
            }
            finally
            {
                WEMods.SetOn(id, 'r', false);
                WEMods.SetOn(id, 'o', false);
            }
            Game.Frames(1);
            Assert.False(WEMods.EyeLine(gun, out _, out _));
        }

        [Fact]
        public void GrenadesAndTheRocketFlyArmAndExplode()
        {
            var battle = Game.Battle();
            var me = BattleTests.Player(battle);
            var victim = battle.SpawnBot(1, Range);
            int smokes = me.Smokes;
            me.Smokes = 1;
            // Where blasts go off: the battle's own shots and grenades are told apart by place.
            var combat = WECombat.Instance;
            var blasts = new List<Vector3>();
            System.Action<Vector3, WESoldierBody> heard = (at, by) => { if (!by) blasts.Add(at); };
            combat.ShotFired += heard;
            try
            {
                victim.enabled = false;
                victim.Body.Freeze();
                // The player's G throws his smoke first.
                BattleTests.Press(KeyCode.G);
                Assert.True(me.Body.Throwing, BattleTests.Describe(battle, me));
                Assert.Equal(0, me.Smokes);

                // A frag at a man's feet; a rocket into a wall 30 m off, and one into a wall too
                // near for it to arm.
                var frag = WEGrenade.Throw(null, victim.Here + Vector3.right, Quaternion.identity, Vector3.zero);
                Assert.InRange(frag.Fuse, 4f, 4.8f);
                var kit = WEWeaponList.Get("rpg7").Kit;
                var far = Block("concrete wall", Sky + new Vector3(0f, 0f, 30f), new Vector3(3f, 3f, 0.5f));
                var near = Block("concrete wall", Sky + new Vector3(30f, 0f, 2f), new Vector3(3f, 3f, 0.5f));
                WERocket.Fire(null, kit, Sky, Vector3.forward, Vector3.zero);
                WERocket.Fire(null, kit, Sky + Vector3.right * 30f, Vector3.forward, Vector3.zero);
                Game.Seconds(1.5f);
                Assert.Contains(blasts, at => (at - (Sky + Vector3.forward * 29.75f)).magnitude < 0.5f);
                Assert.DoesNotContain(blasts, at => (at - (Sky + new Vector3(30f, 0f, 1.75f))).magnitude < 1f);
                Object.Destroy(far);
                Object.Destroy(near);

                var smoke = Object.FindObjectsByType<WEGrenade>(FindObjectsSortMode.None).Single(g => g.Smoke && g.Thrower == me.Body);
                Assert.Equal(WESmoke.Fuse, smoke.Fuse);
                Assert.Same(me.Body, smoke.Thrower);
                Game.Seconds(WESmoke.Fuse);
                // The cloud stands where the can popped; the spent can may roll on a little.
                Assert.True(WESmoke.All.Any(c => c && (c.transform.position - smoke.transform.position).magnitude < 3f),
                    "no cloud by the can at " + smoke.transform.position + ": " + string.Join(", ", WESmoke.All.Where(c => c).Select(c => c.transform.position)));

                Vector3 fragAt = frag.transform.position;
                Game.Seconds(4.8f - 1.5f - WESmoke.Fuse + 0.1f);
                Assert.Contains(blasts, at => (at - fragAt).magnitude < 0.5f);
                Assert.False(frag);
                Assert.False(victim.Alive);
            }
            finally
            {
                combat.ShotFired -= heard;
                me.Smokes = smokes;
                BattleTests.Dismiss(battle, victim);
            }
        }

        [Fact]
        public void ARoundPassingASoldierSuppressesHimAndOneInHisChestWoundsHim()
        {
            var battle = Game.Battle();
            var target = battle.SpawnBot(0, Range);
            var enemy = battle.SpawnBot(1, Range + new Vector3(0f, 0f, 8f));
            var friend = battle.SpawnBot(0, Range + new Vector3(0f, 0f, -8f));
            var akm = WEWeaponList.Get("akm");
            try
            {
                foreach (var b in new[] { target, enemy, friend }) { b.enabled = false; b.Body.Freeze(); }
                target.enabled = true;
                Game.Frames(2);
                Vector3 chest = target.Body.Body.Chest.Body.position;
                // A friend's round a metre past him does not suppress him; an enemy's does. Both
                // go on into the ground behind him.
                Vector3 from = friend.Body.Body.Chest.Body.position;
                WEWeapons.Shot(friend.Body, from, chest + Vector3.right + Vector3.down * 0.3f - from, akm, false, Vector3.zero);
                Game.Seconds(0.3f);
                Assert.Equal(0f, target.Suppression);
                from = enemy.Body.Body.Chest.Body.position;
                WEWeapons.Shot(enemy.Body, from, chest + Vector3.left + Vector3.down * 0.3f - from, akm, false, Vector3.zero);
                Game.Seconds(0.3f);
                Assert.True(target.Suppression > 0.1f, "no suppression");

                // Into his chest: a wound that bleeds, and the shooter is who hurt him.
                from = enemy.Body.Body.Chest.Body.position;
                chest = target.Body.Body.Chest.Body.position;
                int hits = WEBullets.Instance.Hits;
                WEWeapons.Shot(enemy.Body, from, chest - from, akm, false, Vector3.zero);
                Game.Seconds(0.2f);
                Assert.True(WEBullets.Instance.Hits > hits);
                var s = WEHealth.Peek(target);
                Assert.NotNull(s);
                Assert.True(s.Hits >= 1);
                Assert.NotEqual(0, s.Mask);
                Assert.Same(enemy.Body, target.Body.LastAttacker);
            }
            finally
            {
                BattleTests.Dismiss(battle, target);
                BattleTests.Dismiss(battle, enemy);
                BattleTests.Dismiss(battle, friend);
            }
        }

        [Fact]
        public void EveryShotBlastAndStepPlaysItsSound()
        {
            var battle = Game.Battle();
            var me = BattleTests.Player(battle);
            // The sound is played, as the player does it, only outside batch mode.
            Application.BatchMode = false;
            try
            {
                var ear = Object.FindFirstObjectByType<AudioListener>().transform.position;
                var def = me.Primary.Def;
                WECombat.Instance.Report(ear, def, me.Body);
                Assert.Contains(Playing(), s => s.clip == WEGunSounds.ShotOf(def, 0));
                // Through a silencer the report is the silenced clip.
                WEMods.SetOn(def.Id, 's', true);
                WECombat.Instance.Report(ear, def, me.Body);
                Assert.Contains(Playing(), s => s.clip == WESounds.SilencedClip(def));
                WEMods.SetOn(def.Id, 's', false);

                WEAudio.Instance.Explosion(ear);
                Assert.Contains(Playing(), s => s.clip == WESounds.Any("Explosions"));

                // His steps as he walks.
                bool stepped = false;
                BattleTests.Hold(KeyCode.W);
                for (int i = 0; i < 120 && !stepped; i++)
                {
                    Game.Frames(1);
                    stepped = Playing().Any(s => s.clip == WESounds.Any("Steps"));
                }
                BattleTests.Release(KeyCode.W);
                Assert.True(stepped, "no footstep heard");
            }
            finally
            {
                Application.BatchMode = true;
                BattleTests.Release(KeyCode.W);
                WEMods.SetOn(me.Primary.Def.Id, 's', false);
            }
        }

        static List<AudioSource> Playing() =>
            Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.IsSounding).ToList();

        static GameObject Block(string name, Vector3 at, Vector3 size)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }
    }
}
