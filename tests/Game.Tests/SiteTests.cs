/*
 * Runs a site process (stubs/Site) on a local port that reads one fact per line from a temp file,
 * then starts a dedicated server with -wesite pointed at it. Each test joins Lan clients and
 * checks what the server does with those facts: admin rights, refusal by player id after a kick, a
 * VIP slot on a full server, the one-life rule and the private-server team check. The site must
 * exist before its server because the server is given site.Url. Facts can rewrite the file
 * mid-test to change what the site reports. Every test uses its own pair of site and server ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The site stand-in (stubs/Site) on a port of this machine, its data file holding a test's facts.
    sealed class SiteProcess : IDisposable
    {
        /// <summary>
        /// The dotnet child process running the site DLL; Dispose kills it.
        /// </summary>
        readonly Process p;
        /// <summary>
        /// Created empty at construction, passed to the site as --data, and deleted in Dispose.
        /// </summary>
        readonly string file = Path.GetTempFileName();
        public readonly string Url;

        public SiteProcess(int port, params string[] facts)
        {
            Game.Boot();
            Facts(facts);
            // Build configuration of this test run, taken from the output path: a base directory
            // of ".../bin/Debug/net10.0/" is trimmed to ".../net10.0", whose parent is named
            // "Debug". The site DLL is then loaded from the same configuration.
            string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            string dll = Path.Combine(Application.ProjectFolder, "stubs", "Site", "bin", config, "net10.0", "Site.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // ArgumentList passes each value as one argument, so a temp path with spaces needs no
            // quoting.
            foreach (var a in new[] { dll, "--data", file, "--port", port.ToString() }) psi.ArgumentList.Add(a);
            p = Process.Start(psi);
            // The first output line must be the site's start banner. A null line means the process
            // ended before printing it.
            string first = p.StandardOutput.ReadLine();
            // Dispose runs before Assert.Fail throws, so the child and the temp file are still
            // cleaned up.
            if (first == null || !first.StartsWith("site stand-in on")) { Dispose(); Assert.Fail("no site: " + first); }
            // The rest of the output is read and dropped on a background thread so the redirected
            // pipe keeps draining. IsBackground lets the test host exit without joining it.
            new Thread(() => { while (p.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
            Url = "http://127.0.0.1:" + port;
        }

        // What the site knows from now on, as a person writes it in its file.
        public void Facts(params string[] facts) => File.WriteAllLines(file, facts);

        public void Dispose()
        {
            // Kill or the bounded 5 s wait may throw if the process has already ended. The error
            // is swallowed so the file is still deleted.
            try { p.Kill(); p.WaitForExit(5000); } catch { }
            p.Dispose();
            File.Delete(file);
        }
    }

    // A dedicated server pointed at the site stand-in (-wesite), as the README starts them.
    public class SiteTests
    {
        /// <summary>
        /// The Tick given to each Lan client runs three server frames and then sleeps 5 ms, so the
        /// server makes progress while the client is waiting.
        /// </summary>
        static Action Tick(ServerProcess server) => () => { server.Frames(3); Thread.Sleep(5); };

        // A dedicated server on that port pointed at the site, run to its menu.
        static ServerProcess Server(int port, SiteProcess site, bool privateServer = false)
        {
            var server = new ServerProcess(port, privateServer, null, "-wesite", site.Url);
            // The log is read before Dispose so the failure message holds the server's output.
            if (!server.InMenu()) { string log = server.Log; server.Dispose(); Assert.Fail(log); }
            return server;
        }

        [Fact]
        public void AnAdminDeviceGetsItsAdminRights()
        {
            // The fact line is "admin" and a device id; only the second client's device matches
            // it.
            using var site = new SiteProcess(8781, "admin dev-olena");
            using var server = Server(7863, site);
            using var plain = new Lan(7863) { Tick = Tick(server) }.Join("Bogdan", "dev-bogdan");
            using var admin = new Lan(7863) { Tick = Tick(server) }.Join("Olena", "dev-olena");
            // Message 185 reaches the matching device within 20 s, carrying true. The other device
            // gets none within 1 s.
            Assert.True(admin.Wait(185, 20f).ReadBoolean());
            Assert.Null(plain.TryWait(185, 1f));
            Assert.Contains("admin en jeu : Olena", server.Log);
        }

        [Fact]
        public void ACheatKickedPlayerIsRefusedByHisPlayerIdOnceTheSiteNamesHim()
        {
            // A "player" fact ties a device to a player id, here 2002.
            using var site = new SiteProcess(8782, "player dev-ruslan-1 2002");
            using var server = Server(7864, site);
            using var c = new Lan(7864) { Tick = Tick(server) }.Join("Ruslan", "dev-ruslan-1");
            // The server log shows the player id the site gave for this device.
            Assert.True(server.LogSays("joueur Ruslan #2002"), server.Log);
            // Commands asking to move far faster than a man can (request 21): the anti-cheat kicks him.
            for (uint seq = 1; seq <= 14; seq++)
                c.Send(21, w =>
                {
                    // Fourteen requests with rising sequence numbers 1 to 14, each carrying the
                    // client's token and a first float of 10.
                    w.Write((byte)20); w.Write(seq); w.Write(c.Token);
                    foreach (float f in new[] { 10f, 0, 0, 0, 0, 0 }) w.Write(f);
                    w.Write((ushort)0); w.Write((sbyte)0); w.Write(0f); w.Write(0f); w.Write((byte)0);
                    for (int k = 0; k < 7; k++) w.Write(-1f);
                    w.Write(new byte[9]);
                });
            const string kicked = "KICKED: Anti-cheat: déplacement trop rapide demandé\nYou can come back in 30 min.";
            Assert.Equal(kicked, c.Said("KICKED", 20f));
            Assert.True(c.WaitClosed(20f));
            // Back on another install: his hello passes, then the site names him and he is refused.
            site.Facts("player dev-ruslan-1 2002", "player dev-ruslan-2 2002");
            using var again = new Lan(7864) { Tick = Tick(server) }.Join("Ruslan", "dev-ruslan-2");
            // The new install gets the same kick text, 30 min notice included, as the first one.
            Assert.Equal(kicked, again.Said("KICKED", 20f));
            Assert.True(again.WaitClosed(20f));
        }

        [Fact]
        public void AVipTakesASlotOnAFullServer()
        {
            const string vip = "vip-device-00001";
            using var site = new SiteProcess(8783, "vip " + vip);
            using var server = Server(7865, site);
            // Forty clients fill the server, each with a distinct name and device: i = 27 gives
            // "Guardb27", since 'a' + 27 % 26 is 'b'.
            var full = Enumerable.Range(0, 40).Select(i => new Lan(7865) { Tick = Tick(server) }.Join("Guard" + (char)('a' + i % 26) + i, "dev-guard-" + i)).ToList();
            try
            {
                using var late = new Lan(7865) { Tick = Tick(server) };
                late.Hello("Maksym", "dev-maksym");
                // A device with no VIP fact is refused with message 109 carrying the full-server
                // text.
                Assert.Equal("The server is full", late.Wait(109, 20f).ReadString());
                using var v = new Lan(7865) { Tick = Tick(server) }.Join("Vira", vip);
                // The first non-VIP to come made room for her.
                Assert.StartsWith("KICKED: a VIP player took your place on this full server.", full[0].Said("KICKED", 20f));
                Assert.True(full[0].WaitClosed(20f));
                // Only one seat was freed: the other 39 clients stay connected.
                Assert.All(full.Skip(1), q => Assert.False(q.Closed));
            }
            finally { full.ForEach(q => q.Dispose()); }
        }

        [Fact]
        public void APlayerWhoDiedOnAOneLifeServerCannotComeBackThatRound()
        {
            // A "team" fact puts the device in team Wolves, which lets it into a private server.
            using var site = new SiteProcess(8784, "team dev-ivan Wolves");
            // The third argument makes this a private server, which the log line checked below
            // reflects.
            using var server = Server(7866, site, true);
            using var c = new Lan(7866) { Tick = Tick(server) }.Join("Ivan", "dev-ivan");
            Assert.True(server.LogSays("serveur privé : Ivan entre (team Wolves)"), server.Log);
            // Request 6 sends a map name and a byte, then request 8 follows. Message 103 then
            // reports the start.
            c.Send(6, w => { w.Write("Serebryanka"); w.Write((byte)0); });
            c.Send(8);
            var start = c.Wait(103, 30f);
            // The first three fields are skipped to reach the one-life flag.
            start.ReadString(); start.ReadByte(); start.ReadBoolean();
            Assert.True(start.ReadBoolean(), "the battle is not one-life");
            // He falls (the death screen's redeploy), and after his 8 s he is sent away.
            for (int i = 0; i < 20 && c.TryWait(180, 1f) == null; i++) c.Send(51);
            Assert.Equal("ONE LIFE - you died.\nYou can come back when the next round starts.", c.Said("ONE LIFE", 20f));
            Assert.True(c.WaitClosed(20f));
            using var again = new Lan(7866) { Tick = Tick(server) };
            again.Hello("Ivan", "dev-ivan");
            // Coming back in the same round is refused at the hello with message 109.
            Assert.Equal("ONE LIFE - you already died in this round.\nCome back when the next round starts.", again.Wait(109, 20f).ReadString());
        }

        // The game itself on that server: after his death the box over the menu tells him why.
        [Fact]
        public void APlayerSentAwayByTheOneLifeRuleIsToldWhyInABox()
        {
            Game.Menu();
            Game.FreshData();
            // The team fact names this install's own device, so the game's own client passes the
            // private-server check.
            using var site = new SiteProcess(8786, "team " + WEAccount.Device + " Wolves");
            using var server = Server(7868, site, true);
            // Up to 60 * 30 = 1800 steps, each one game frame, one server frame and a 2 ms sleep,
            // stopping as soon as done returns true.
            void Until(Func<bool> done) { for (int i = 0; i < 60 * 30 && !done(); i++) { Engine.Frame(); server.Frames(1); Thread.Sleep(2); } }
            const string why = "ONE LIFE - you died.";
            try
            {
                WENet.Join("Bohdan", "127.0.0.1", 7868);
                Until(() => WENet.IsLeader);
                WENet.SetMatch("Serebryanka", 0);
                WENet.StartMatch();
                Until(() => WENet.MySoldier && WENet.MySoldier.Alive);
                Assert.True(WENet.MySoldier, server.Log);
                // Batch mode is off from the respawn request until the box is dismissed. Finally
                // sets it back whatever fails.
                Application.BatchMode = false;
                WENet.RequestRespawn();
                Until(() => Game.OnScreen(why));
                Assert.True(Game.OnScreen(why), server.Log);
                Game.Click("OK");
                Assert.False(Game.OnScreen(why));
                // The offline battle he starts next is not one-life: a death brings a new soldier.
                Application.BatchMode = true;
                // The second argument asks for the player's soldier at home, in a battle started
                // offline after leaving the server.
                BattleTests.Player(Game.Battle(), home: true);
            }
            finally { Application.BatchMode = true; if (WENet.Active && !WENet.IsHost) WENet.Leave(""); Game.FreshData(); }
        }

        [Fact]
        public void ADeviceWithoutATeamIsRefusedOnAPrivateServer()
        {
            // A "refuse" fact with the word noteam for this device.
            using var site = new SiteProcess(8785, "refuse dev-taras noteam");
            using var server = Server(7867, site, true);
            using var c = new Lan(7867) { Tick = Tick(server) }.Join("Taras", "dev-taras");
            // The kick text tells a refused player how to get a team approved.
            Assert.Equal("KICKED - PRIVATE SERVER (teams only)\nOnly players of an approved team can play here.\nCreate your team (5 players min.) in #team-requests on the DordaLin Discord.", c.Said("KICKED", 20f));
            Assert.True(c.WaitClosed(20f));
        }
    }
}
