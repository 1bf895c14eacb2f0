using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DordaLin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // The game keeps its state in statics, as a Unity game does, and the engine stand-in is one
    // per process: tests run one at a time in one started game, each bringing it to the state it
    // needs (the menu, or a battle on a map) through the game's own entry points.
    public static class Game
    {
        static bool booted;

        public static void FreshData()
        {
            Application.DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Application.DataFolder);
            PlayerPrefs.Reload();
        }

        // A restart: PlayerPrefs read again from the file, and a class's "already loaded" flag cleared.
        public static void Restart(Type type, string field, object value)
        {
            PlayerPrefs.Reload();
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        // Starts the game as the player does (batch mode: the menu loads at once) and runs it to the menu.
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            FreshData();
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Program.sln"))) { Application.ProjectFolder = d.FullName; break; }
            Application.BatchMode = true;
            // GAME_LOG=file keeps the game's log of a test run in that file.
            string log = Environment.GetEnvironmentVariable("GAME_LOG");
            Debug.Quiet = true;
            if (log != null) Debug.Listener = (type, text) => File.AppendAllText(log, type + " " + text + "\n");
            Engine.Boot(typeof(WEScene).Assembly, "Boot");
            Frames(10);
        }

        // The player program (stubs/Player), built beside the tests in the same configuration.
        public static string PlayerDll
        {
            get
            {
                Boot();      // finds the project
                string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
                return Path.Combine(Application.ProjectFolder, "stubs", "Player", "bin", config, "net10.0", "Player.dll");
            }
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }
        public static void Seconds(float s) => Frames(Mathf.RoundToInt(s * 60f));

        public static string Scene => SceneManager.GetActiveScene().name;

        // The text view of the screen, as the player's `screen` shows it.
        public static bool OnScreen(string text) => System.Linq.Enumerable.Any(ScreenRecord.Last, e => e.Text.Contains(text));

        // As the player's `click "text"`: the pointer on the first clickable control reading so, pressed and released.
        public static void Click(string text)
        {
            var e = System.Linq.Enumerable.First(ScreenRecord.Last, x => x.Clickable && x.Text.Contains(text));
            InputState.MoveMouse(new Vector2(e.Rect.center.x, Screen.height - e.Rect.center.y)); Frames(1);
            InputState.KeyDown(KeyCode.Mouse0); Frames(1);
            InputState.KeyUp(KeyCode.Mouse0); Frames(1);
        }

        // Back to the main menu, leaving any battle.
        public static void Menu()
        {
            Boot();
            if (WENet.Active) WENet.Leave("");
            if (Scene != "MainMenu") { SceneManager.LoadScene("MainMenu"); Frames(5); }
        }

        // The player's soldier: the one he has, or a new one sent from the main base as after a
        // death when he is dead, down, not on his feet, surrendering, flying a drone or out of his
        // base (where any bot may shoot him in the middle of a test), or when the test needs him
        // fresh at the base (home).
        public static WEBrain Soldier(WEBattle battle, bool home = false)
        {
            WEBrain old = battle.Possessed;
            WEBrain me() => WENet.MySoldier;
            if (home || !(old && old.Alive && !WEHealth.IsDown(old) && old == me() && old.Body.Phase == WEBodyPhase.Walking
                && !WEBattle.Surrendering && !WEDroneCam.Busy && (WESafeZone.InOwnBase(old) || WEBunker.On)))
            {
                if (old && old.Alive) WEHealth.KillNow(old.Body, null);
                Frames(3);
                if (OnScreen(WELang.T("MAIN BASE"))) Click(WELang.T("MAIN BASE"));
                for (int i = 0; i < 60 * 20 && !(me() && me().Alive && me() != old && battle.Possessed == me() && me().Body.Armed); i++) Engine.Frame();
                Assert.True(me() && me() != old && battle.Possessed == me(), "no new soldier for the player");
            }
            // The enemy's drones aloft come down: one makes for the nearest man, even in his base.
            foreach (WEDrone d in WEDrone.All.ToArray())
                if (d && d.Team != me().Team && !d.PlayerFlown) { d.Fall("test"); UnityEngine.Object.Destroy(d.gameObject); }
            return me();
        }

        public static int Team(int team) => System.Linq.Enumerable.Count(WEBrain.All, b => b && b.Alive && b.Team == team);

        // An offline battle on a map, as START THE BATTLE on the Offline page starts it; a running
        // one on the same map is kept while its round goes on, unless a fresh one is asked for.
        public static WEBattle Battle(string map = "Marnivka", int bots = 3, bool capture = true, bool fresh = false)
        {
            Boot();
            if (!fresh && WEBattle.Instance && WEMatch.Map == map && WENet.Active && !WEGameState.Blocking) return WEBattle.Instance;
            Menu();
            Assert.True(WENet.HostOffline("Tester", map, capture, 0, bots, bots), "HostOffline");
            for (int i = 0; i < 600 && !(WEBattle.Instance && WETrenchField.Active); i++) Engine.Frame();
            Assert.True(WEBattle.Instance, "no battle after 10 s");
            // The first wave of bots comes a few seconds into the round.
            for (int i = 0; i < 1200 && !(Team(0) > 0 && Team(1) > 0); i++) Engine.Frame();
            return WEBattle.Instance;
        }
    }
}
