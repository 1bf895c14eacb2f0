using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // A second player on the LAN, speaking the game's own wire format over a raw socket: a second
    // game cannot run in this process (the game keeps one WENet), so the test is the client.
    // Frames [u16 len][byte type][body]; the host is this process, so waiting runs its frames.
    sealed class Lan : IDisposable
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly ConcurrentQueue<(byte type, byte[] body)> inbox = new ConcurrentQueue<(byte, byte[])>();
        public readonly List<(byte type, byte[] body)> Seen = new List<(byte, byte[])>();
        public volatile bool Closed;
        public int Id, Token;
        UdpClient udp;
        // What runs the host while the client waits: this process's frames, or another program's.
        public Action Tick = () => { Engine.Frame(); Thread.Sleep(1); };

        public Lan(int port = 7827)
        {
            tcp = new TcpClient(AddressFamily.InterNetwork);
            tcp.Connect(IPAddress.Loopback, port);
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            new Thread(Read) { IsBackground = true }.Start();
        }

        void Read()
        {
            try
            {
                var hdr = new byte[3];
                while (true)
                {
                    Exact(hdr);
                    var body = new byte[hdr[0] | (hdr[1] << 8)];
                    Exact(body);
                    inbox.Enqueue((hdr[2], body));
                }
            }
            catch { }
            Closed = true;
        }

        void Exact(byte[] b)
        {
            for (int got = 0; got < b.Length;)
            {
                int n = stream.Read(b, got, b.Length - got);
                if (n <= 0) throw new IOException("closed");
                got += n;
            }
        }

        public void Send(byte type, Action<BinaryWriter> fill = null)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((ushort)0);
            w.Write(type);
            fill?.Invoke(w);
            var all = ms.ToArray();
            all[0] = (byte)((all.Length - 3) & 0xFF);
            all[1] = (byte)((all.Length - 3) >> 8);
            stream.Write(all, 0, all.Length);
        }

        // The hello of WENet.Connected: [version][name][device].
        public void Hello(string name, string device, string version = WENet.Version)
            => Send(1, w => { w.Write(version); w.Write(name); w.Write(device); });

        // Says hello and reads the id and token of message 101.
        public Lan Join(string name, string device)
        {
            Hello(name, device);
            Wait(101);
            return this;
        }

        // Runs the game's frames until a frame of this type comes (the others are kept in Seen).
        public BinaryReader Wait(byte type, float seconds = 5f)
        {
            var r = TryWait(type, seconds);
            Assert.True(r != null, "no message " + type + " within " + seconds + " s; seen " + string.Join(",", Seen.Select(s => s.type).Distinct()));
            return r;
        }

        public BinaryReader TryWait(byte type, float seconds)
        {
            for (int i = 0; i < seconds * 60f; i++)
            {
                while (inbox.TryDequeue(out var m))
                {
                    Seen.Add(m);
                    if (m.type == 101) { var h = new BinaryReader(new MemoryStream(m.body)); Id = h.ReadInt32(); Token = h.ReadInt32(); }
                    if (m.type == type) return new BinaryReader(new MemoryStream(m.body));
                }
                Tick();
            }
            return null;
        }

        // The next line the host says (message 109) that starts so, the notices before it skipped.
        public string Said(string start, float seconds = 5f)
        {
            for (int i = 0; i < 60; i++)
            {
                string line = Wait(109, seconds).ReadString();
                if (line.StartsWith(start)) return line;
            }
            return null;
        }

        // Runs frames until the host closes the link.
        public bool WaitClosed(float seconds = 5f)
        {
            for (int i = 0; i < seconds * 60f && !Closed; i++) Tick();
            return Closed;
        }

        public void Udp(params byte[] data)
        {
            udp ??= new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 7827));
        }

        // The next datagram of that kind from the host, frames running meanwhile.
        public byte[] UdpWait(byte kind, float seconds = 5f)
        {
            for (int i = 0; i < seconds * 60f; i++)
            {
                while (udp.Available > 0)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var d = udp.Receive(ref from);
                    if (d.Length > 0 && d[0] == kind) return d;
                }
                Tick();
            }
            return null;
        }

        public byte[] WithToken(byte kind, params byte[] tail)
            => new[] { kind }.Concat(BitConverter.GetBytes(Token)).Concat(tail).ToArray();

        public void Dispose()
        {
            try { tcp.Close(); } catch { }
            try { udp?.Close(); } catch { }
        }

        // Closes the links and runs the host until it has let the players go.
        public static void Gone(params Lan[] all)
        {
            foreach (var c in all) c.Dispose();
            for (int i = 0; i < 300 && WENet.Players.Any(p => all.Any(c => c.Id == p.Id && p.Conn != null)); i++) { Engine.Frame(); Thread.Sleep(1); }
        }

        // Message 102 as WENet.WriteLobby writes it.
        public sealed class Lobby
        {
            public string Map; public int BotCode, Leader; public bool InBattle;
            public List<(int id, string name, int team, int squadNo)> Players = new List<(int, string, int, int)>();
            public List<(int team, int num, int tape, string name, int leader)> Squads = new List<(int, int, int, string, int)>();
        }

        public static Lobby ReadLobby(BinaryReader r)
        {
            var l = new Lobby { Map = r.ReadString(), BotCode = r.ReadByte(), Leader = r.ReadInt32(), InBattle = r.ReadBoolean() };
            for (int t = 0; t < 2; t++) for (int n = r.ReadByte(); n > 0; n--) r.ReadString();
            int count = r.ReadByte();
            var seen = new List<(int, string, int)>();
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt32(); string name = r.ReadString(); int team = r.ReadByte();
                r.ReadByte(); r.ReadString(); r.ReadString(); r.ReadString(); r.ReadBoolean(); r.ReadByte(); r.ReadByte(); r.ReadByte();
                seen.Add((id, name, team));
            }
            for (int i = 0; i < count; i++) { r.ReadString(); r.ReadString(); }
            for (int n = r.ReadByte(); n > 0; n--)
                l.Squads.Add((r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadString(), r.ReadInt32()));
            foreach (var (id, name, team) in seen) l.Players.Add((id, name, team, r.ReadByte()));
            return l;
        }

        // The first lobby the host sends (message 102) that reads so, the older ones skipped.
        public Lobby LobbyWhere(Func<Lobby, bool> ok)
        {
            Lobby l = null;
            for (int i = 0; i < 20 && (l == null || !ok(l)); i++) l = ReadLobby(Wait(102));
            return l;
        }
    }

    // The real program (stubs/Player) started headless as a dedicated server, its frames run
    // a few at a time through its standard input.
    sealed class ServerProcess : IDisposable
    {
        readonly System.Diagnostics.Process p;
        readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "game-tests-server-" + Guid.NewGuid().ToString("N"));

        // Started in a folder of its own that stands for the install (the project's Assets
        // linked in), so what the server writes beside its install lands in Data.
        // privateServer: WE_PRIVATE=1, the private (team) server; adminCode: WE_ADMIN_CODE;
        // flags: more of its launch flags.
        public ServerProcess(int port, bool privateServer = false, string adminCode = null, params string[] flags)
        {
            Game.Boot();      // finds the project
            string install = Path.Combine(Data, "install");
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "Program.sln"), "");
            Directory.CreateSymbolicLink(Path.Combine(install, "Assets"), Path.Combine(Application.ProjectFolder, "Assets"));
            var psi = new System.Diagnostics.ProcessStartInfo("dotnet")
            {
                WorkingDirectory = install,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var a in new[] { Game.PlayerDll, "--data", Path.Combine(Data, "data"), "-batchmode", "-weserver", port.ToString() }.Concat(flags)) psi.ArgumentList.Add(a);
            if (privateServer) psi.Environment["WE_PRIVATE"] = "1";
            if (adminCode != null) psi.Environment["WE_ADMIN_CODE"] = adminCode;
            p = System.Diagnostics.Process.Start(psi);
            p.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        public string Log { get { lock (log) return log.ToString(); } }

        public void Frames(int n) { if (!p.HasExited) p.StandardInput.WriteLine("wait " + n); }

        // Runs the server until its log reads so.
        public bool LogSays(string text, float seconds = 20f)
        {
            for (int i = 0; i < seconds * 50 && !Log.Contains(text) && !p.HasExited; i++) { Frames(1); Thread.Sleep(20); }
            return Log.Contains(text);
        }

        // Runs the server until it has booted into its menu scene (the player's `screen` names it).
        public bool InMenu()
        {
            for (int i = 0; i < 500 && !Log.Contains("[screen] MainMenu") && !p.HasExited; i++) { Frames(1); p.StandardInput.WriteLine("screen"); Thread.Sleep(20); }
            return Log.Contains("[screen] MainMenu");
        }

        public void Dispose()
        {
            try { p.StandardInput.WriteLine("quit"); p.StandardInput.Close(); if (!p.WaitForExit(5000)) p.Kill(); } catch { }
            p.Dispose();
            try { Directory.Delete(Data, true); } catch { }
        }
    }

    public class NetworkTests
    {
        [Fact]
        public void AnOfflineBattleIsHostedThroughWENetAndLeavingItFreesThePort()
        {
            Game.Menu();
            // Another program on the LAN port: the battle cannot be hosted, and nothing is left half open.
            var squatter = new TcpListener(IPAddress.Any, 7827);
            squatter.Start();
            try { Assert.False(WENet.HostOffline("Tester", "Marnivka", true, 0, 4, 5)); }
            finally { squatter.Stop(); }
            Assert.False(WENet.Active);

            Assert.True(WENet.HostOffline("Tester", "Marnivka", true, 0, 4, 5));
            Assert.Equal(WEState.InGame, WENet.State);
            Assert.True(WENet.IsHost && WENet.OfflineWar && WENet.IsLeader);
            Assert.Equal(0, WENet.Me.Team);
            Assert.Equal(45, WENet.BotCode);
            Assert.Equal((4, 5), (WENet.BotsFor(0), WENet.BotsFor(1)));
            // The host hands the player his soldier, and the battle's view takes it.
            for (int i = 0; i < 900 && !(WENet.MySoldier && WENet.MySoldier.Alive && WEBattle.Instance.Possessed == WENet.MySoldier); i++) Engine.Frame();
            Assert.True(WENet.MySoldier && WENet.MySoldier.Alive, "no soldier for the player");
            Assert.Equal(WENet.MySoldier, WEBattle.Instance.Possessed);
            Assert.Equal(0, WENet.MySoldier.Team);

            WENet.Leave("");
            Assert.Equal(WEState.Offline, WENet.State);
            Assert.False(WENet.IsHost || WENet.OfflineWar || WENet.IsLeader);
            Assert.Null(WENet.Me);
            // Without offline counts, a side's bots are its digit of the lobby's code; a code keeps one digit a side.
            Assert.Equal((4, 5), (WENet.BotsFor(0), WENet.BotsFor(1)));
            Assert.Equal(90, WENet.MakeBotCode(12, -1));

            Assert.True(WENet.HostOffline("Tester", "Marnivka", true, 1, 0, 0), "the port was not freed");
            Assert.Equal(1, WENet.Me.Team);
            for (int i = 0; i < 600 && !WEBattle.Instance; i++) Engine.Frame();
            Game.Menu();
        }

        [Fact]
        public void AHelloIsAnsweredWithAnIdAndTheLobbyAndAnOtherReleaseIsRefused()
        {
            Game.Battle();
            using var anna = new Lan();
            anna.Hello("  Anna\u0007Kovalenko-Petrenko  ", "dev-anna");
            anna.Wait(101);
            int id = anna.Id;
            Assert.NotEqual(0, anna.Token);
            var lobby = anna.LobbyWhere(l => true);
            Assert.Equal("Marnivka", lobby.Map);
            Assert.True(lobby.InBattle);
            Assert.Equal(WENet.MyId, lobby.Leader);
            // Control characters go, the name is cut at 20, and the newcomer joins the smaller side.
            Assert.Contains((id, "AnnaKovalenko-Petren", 1, 0), lobby.Players);
            var p = WENet.Players.Single(x => x.Id == id);
            Assert.Equal("dev-anna", p.Device);
            Assert.False(p.Joined);

            using var old = new Lan();
            old.Hello("Oleg", "dev-oleg", "0.0.1");
            Assert.NotNull(old.Said("Old version"));
            Assert.True(old.WaitClosed(), "the host kept an old client's link");
            Assert.DoesNotContain(WENet.Players, x => x.Name == "Oleg");
            Lan.Gone(anna, old);
            Assert.DoesNotContain(WENet.Players, x => x.Id == id);
        }

        [Fact]
        public void ALanPlayerGetsHisSoldierSnapshotsHisBagAndTheWarState()
        {
            var battle = Game.Battle();
            using var c = new Lan().Join("Bohdan", "dev-bohdan");
            // UDP: the first datagram with the token binds the address (108 on the link), a ping
            // is echoed, and a ping with someone else's token is not.
            c.Udp(c.WithToken(1));
            c.Wait(108);
            var stamp = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            var forged = c.WithToken(3, 9, 9, 9, 9, 9, 9, 9, 9);
            forged[1] ^= 0x55;
            c.Udp(forged);
            c.Udp(c.WithToken(3, stamp));
            Assert.Equal(new byte[] { 4 }.Concat(stamp), c.UdpWait(4));

            c.Send(9);     // ready: into the battle
            var b103 = c.Wait(103);
            Assert.Equal("Marnivka", b103.ReadString());
            Assert.Equal(WENet.BotCode, b103.ReadByte());
            Assert.True(b103.ReadBoolean());       // capture
            Assert.False(b103.ReadBoolean());      // not one life
            c.Wait(104);                           // the soldiers already in the field
            var p = WENet.Players.Single(x => x.Id == c.Id);
            for (int i = 0; i < 300 && !(p.Soldier && p.Soldier.Alive); i++) Engine.Frame();
            Assert.True(p.Soldier && p.Soldier.Alive, "no soldier for the LAN player");
            Assert.Equal(1, p.Soldier.Team);
            Assert.True(WESafeZone.InBase(p.Soldier.Here, 1), "the first deployment is not at his base");
            Assert.NotNull(c.UdpWait(10));         // snapshots over UDP

            // His bag, once a second (message 118), as his soldier holds it.
            p.Soldier.Grenades = 1;
            BinaryReader bag = null;
            for (int i = 0; i < 3 && (bag == null || bag.PeekGrenades() != 1); i++) bag = c.Wait(118);
            var want = WEInv.Read(p.Soldier);
            Assert.Equal(want.Spare, bag.ReadInt32());
            Assert.Equal((want.Smokes, 1, want.Bandages), ((int)bag.ReadByte(), (int)bag.ReadByte(), (int)bag.ReadByte()));

            // The war's state (message 140): tickets as the host counts them.
            var war = c.Wait(140);
            Assert.False(war.ReadBoolean());
            war.ReadBoolean(); war.ReadInt32();
            var g = WEFrontGame.Instance;
            Assert.Equal((g.Tickets[0], g.Tickets[1]), (war.ReadInt32(), war.ReadInt32()));

            // Killed by a bot: his death screen learns who did it (message 180).
            var enemy = WEBrain.All.First(b => b && b.Alive && b.Team == 0 && !WENet.IsPlayerSoldier(b));
            WEHealth.KillNow(p.Soldier.Body, enemy.Body);
            var death = c.Wait(180);
            Assert.Equal(enemy.name, death.ReadString());
            Assert.Equal("BOT", death.ReadString());
            Assert.Equal(1, death.ReadByte());
            Lan.Gone(c);
        }

        [Fact]
        public void TheServerListReadsALiveHostAndMarksAClosedPortOffline()
        {
            Game.Battle();
            WENet.ServerInfo live = null, closed = null;
            WENet.Query("127.0.0.1", 7827, i => live = i);
            WENet.Query("127.0.0.1", 7830, i => closed = i);
            for (int i = 0; i < 600 && (live == null || closed == null); i++) { Engine.Frame(); Thread.Sleep(1); }
            Assert.True(live != null && closed != null, "no answer");
            Assert.True(live.Online && live.Compatible && live.InBattle && live.Capture && !live.OneLife);
            Assert.Equal(("Marnivka", "Tester", 40, WENet.Players.Count), (live.Map, live.Leader, live.Max, live.Players));
            Assert.Equal(WENet.BotsFor(0) + WENet.BotsFor(1), live.BotCount);
            Assert.False(closed.Online);
            // The host forgot the query's link.
            Assert.Single(WENet.Players);
        }

        [Fact]
        public void ADedicatedServerRefusesBadNamesAndGoesOnWhenTheSiteCannotBeReached()
        {
            Game.Menu();      // no battle left running here to slow the frames the server's answers wait on
            using var server = new ServerProcess(7861);
            Assert.True(server.LogSays("serveur dédié sur le port 7861 : salon"), server.Log);
            Assert.True(server.InMenu(), server.Log);
            Action tick = () => { server.Frames(2); Thread.Sleep(5); };

            using var nobody = new Lan(7861) { Tick = tick };
            nobody.Hello("Player_1", "dev-nobody");
            Assert.Equal("Choose your own nickname before playing online (not \"Player_1\")", nobody.Wait(109, 20f).ReadString());
            Assert.True(nobody.WaitClosed(20f));

            using var old = new Lan(7861) { Tick = tick };
            old.Hello("Oksana", "dev-oksana", "0.0.1");
            Assert.StartsWith("Old version", old.Wait(109, 20f).ReadString());

            // A good hello is let in; the site that would name him is out of reach, and he stays.
            using var c = new Lan(7861) { Tick = tick }.Join("Bogdan", "dev-bogdan");
            var lobby = c.LobbyWhere(l => l.Players.Any(q => q.id == c.Id));
            Assert.False(lobby.InBattle);
            Assert.Equal(c.Id, lobby.Leader);                  // the first player leads the lobby
            Assert.Contains(lobby.Players, q => q.name == "Bogdan");
            for (int i = 0; i < 60; i++) tick();
            Assert.False(c.Closed, "the server dropped the player when the site failed");
            Assert.DoesNotContain("Exception", server.Log);

            // The server list's card of this server, read by this game as its online page does
            // (asked again when a busy machine let its 3 s answer time pass).
            WENet.ServerInfo card = null;
            for (int tries = 0; tries < 3 && !(card != null && card.Online); tries++)
            {
                card = null;
                WENet.Query(WEConfig.Server, 7861, i => card = i);
                for (int i = 0; i < 600 && card == null; i++) { Engine.Frame(); tick(); }
            }
            Assert.True(card != null && card.Online && card.Compatible && card.Capture && !card.InBattle);
            Assert.Equal((lobby.Map, "Bogdan", 1, 40), (card.Map, card.Leader, card.Players, card.Max));
        }

        [Fact]
        public void ADedicatedServerRunsTheLeadersBattleAndLogsAPlayersDeath()
        {
            using var server = new ServerProcess(7862);
            Assert.True(server.LogSays("salon"), server.Log);
            Assert.True(server.InMenu(), server.Log);
            Action tick = () => { server.Frames(3); Thread.Sleep(5); };
            using var c = new Lan(7862) { Tick = tick }.Join("Bogdan", "dev-bogdan");
            // The lobby's leader picks the map and no bots, and starts.
            c.Send(6, w => { w.Write("Serebryanka"); w.Write((byte)0); });
            c.Send(8);
            var start = c.Wait(103, 30f);
            Assert.Equal(("Serebryanka", 0), (start.ReadString(), (int)start.ReadByte()));
            // Everyone in the lobby goes in with it; he asks to redeploy as soon as he stands in
            // the field (the death screen's button): his soldier falls.
            BinaryReader death = null;
            for (int i = 0; i < 20 && death == null; i++)
            {
                Assert.False(c.Closed, "the server dropped him:\n" + server.Log.Replace("> wait 3\n", ""));
                c.Send(51);
                death = c.TryWait(180, 1f);
            }
            Assert.NotNull(death);
            Assert.Equal(("", "", 0), (death.ReadString(), death.ReadString(), (int)death.ReadByte()));
            string log = Path.Combine(server.Data, "kills-7862.log");
            for (int i = 0; i < 100 && !File.Exists(log); i++) tick();
            var line = Assert.Single(File.ReadAllLines(log));
            Assert.EndsWith(",\"killer\":\"-\",\"kteam\":-1,\"kplayer\":false,\"victim\":\"Bogdan\",\"vteam\":0,\"vplayer\":true,\"ally\":false,\"weapon\":\"\"}", line);
        }

        [Fact]
        public void TheOnlinePageListsTheWarServersAtTheConfiguredAddress()
        {
            using var server = new ServerProcess(7779);
            Assert.True(server.LogSays("serveur dédié sur le port 7779 : guerre persistante"), server.Log);
            Game.Menu();
            Game.FreshData();
            try
            {
                WEMultiplayer.Open();
                Game.Frames(3);
                // A nickname first, typed into its field.
                var field = ScreenRecord.Last.First(e => e.Kind == "field");
                InputState.MoveMouse(new Vector2(field.Rect.center.x, Screen.height - field.Rect.center.y));
                InputState.KeyDown(KeyCode.Mouse0); Game.Frames(1); InputState.KeyUp(KeyCode.Mouse0); Game.Frames(1);
                InputState.Type("Bogdan"); Game.Frames(2);
                Game.Click("PLAY ONLINE");
                // The war server of this machine (WEConfig.Server) answers on 7779; nothing listens on 7777.
                for (int i = 0; i < 600 && !(Game.OnScreen(WELang.T("take and hold 5 points")) && Game.OnScreen(WELang.T("offline"))); i++) { Engine.Frame(); server.Frames(1); Thread.Sleep(2); }
                Assert.True(Game.OnScreen("0 players connected  ·  starting  ·  "), "no card for the war server");
                Assert.True(Game.OnScreen(WELang.T("take and hold 5 points")));
                Assert.True(Game.OnScreen(WELang.T("offline")));
                // Only the live one can be joined.
                Assert.Single(ScreenRecord.Last, e => e.Clickable && e.Text == WELang.T("JOIN"));
                Assert.Single(ScreenRecord.Last, e => !e.Clickable && e.Text == WELang.T("JOIN"));
            }
            finally
            {
                for (int i = 0; i < 3 && Game.OnScreen("BACK"); i++) Game.Click("BACK");
                Game.FreshData();
            }
        }

        [Fact]
        public void TheGameMasterCodeTypedOnTheLandingPageMakesTheJoinedPlayerAdmin()
        {
            using var server = new ServerProcess(7777, adminCode: "gm-4711");
            Assert.True(server.LogSays("serveur dédié sur le port 7777"), server.Log);
            Game.Menu();
            Game.FreshData();
            // Clicks a field of the page (0 the nickname, 1 the code) and types into it.
            void Type(int field, string text)
            {
                var f = ScreenRecord.Last.Where(e => e.Kind == "field").ElementAt(field);
                InputState.MoveMouse(new Vector2(f.Rect.center.x, Screen.height - f.Rect.center.y));
                InputState.KeyDown(KeyCode.Mouse0); Game.Frames(1); InputState.KeyUp(KeyCode.Mouse0); Game.Frames(1);
                InputState.Type(text); Game.Frames(2);
            }
            try
            {
                WEMultiplayer.Open();
                Game.Frames(3);
                Type(0, "Bogdan");
                Type(1, "gm-4711");
                Assert.True(Game.OnScreen("*******"));
                Game.Click("PLAY ONLINE");
                for (int i = 0; i < 600 && !ScreenRecord.Last.Any(e => e.Clickable && e.Text == WELang.T("JOIN")); i++) { Engine.Frame(); server.Frames(1); Thread.Sleep(2); }
                Game.Click(WELang.T("JOIN"));
                for (int i = 0; i < 600 && !server.Log.Contains("admin en jeu (code) : Bogdan"); i++) { Engine.Frame(); server.Frames(1); Thread.Sleep(2); }
                Assert.Contains("admin en jeu (code) : Bogdan", server.Log);
            }
            finally
            {
                WENet.Leave("");
                Game.Frames(2);
                for (int i = 0; i < 3 && Game.OnScreen("BACK"); i++) Game.Click("BACK");
                Game.FreshData();
            }
        }

        [Fact]
        public void HitsClaimedWithoutAShotGetThePlayerKickedByTheAntiCheat()
        {
            Game.Battle();
            using var c = new Lan().Join("Sniper", "dev-sniper");
            c.Send(9);
            var p = WENet.Players.Single(x => x.Id == c.Id);
            for (int i = 0; i < 600 && !(p.Soldier && p.Soldier.Alive); i++) Engine.Frame();
            // A bot of the other side, as the spawn messages (104) name him.
            c.Wait(104);
            c.TryWait(0, 0.2f);      // the rest of them
            var bot = c.Seen.Where(m => m.type == 104).Select(m =>
            {
                var r = new BinaryReader(new MemoryStream(m.body));
                ushort sid = r.ReadUInt16(); int team = r.ReadByte(); r.ReadByte(); r.ReadString(); r.ReadString();
                return (id: sid, team, name: r.ReadString(), player: r.ReadInt32());
            }).First(x => x.team == 0 && x.player < 0);
            var victim = WEBrain.All.First(b => b && b.name == bot.name);
            float health = victim.Body.Health;
            // Seven claims of a hit (request 56) with no round fired.
            for (int k = 0; k < 7; k++) c.Send(56, w => { w.Write(bot.id); w.Write((byte)0); w.Write((short)0); w.Write((short)0); w.Write((short)0); });
            Assert.Equal("KICKED: Anti-cheat: touche sans tir\nYou can come back in 30 min.", c.Said("KICKED"));
            Assert.True(c.WaitClosed());
            Assert.DoesNotContain(p, WENet.Players);
            // Barred for that device (and what the hello of a dedicated server then tells him), not another.
            Assert.True(WEAdmin.Banned("10.0.0.9", "dev-sniper", out string why, ""));
            Assert.Equal("KICKED: Anti-cheat: touche sans tir\nYou can come back in 30 min.", why);
            Assert.False(WEAdmin.Banned("10.0.0.9", "dev-other", out why, ""));
            Assert.Equal(health, victim.Body.Health);
            Lan.Gone(c);
        }

        [Fact]
        public void WhileTheMicKeyIsHeldAPlayerBesideHimHearsHisVoice()
        {
            var battle = Game.Battle();
            var me = BattleTests.Player(battle);
            // The microphone hears a 440 Hz tone, from a 16-bit mono WAV at the voice's rate.
            short[] tone = Enumerable.Range(0, WEVoice.Rate).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / WEVoice.Rate))).ToArray();
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            w.Write("RIFF".ToCharArray()); w.Write(36 + tone.Length * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(WEVoice.Rate); w.Write(WEVoice.Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(tone.Length * 2); foreach (short v in tone) w.Write(v);
            Microphone.Feed = Path.Combine(Application.DataFolder, "voice.wav");
            File.WriteAllBytes(Microphone.Feed, wav.ToArray());
            // A LAN player on his side deploys by the same hamlet.
            using var c = new Lan().Join("Vira", "dev-vira");
            c.Send(2, x => { x.Write((byte)me.Team); x.Write((byte)0); });
            c.Send(9);
            var p = WENet.Players.Single(x => x.Id == c.Id);
            for (int i = 0; i < 600 && !(p.Soldier && p.Soldier.Alive); i++) Engine.Frame();
            try
            {
                BattleTests.Hold(KeyCode.F9);
                var voice = c.Wait(124);
                Assert.Equal(WENet.HostIdOf(me), voice.ReadUInt16());
                var heard = voice.ReadBytes(voice.ReadUInt16());
                Assert.True(heard.Length >= 2 * 100, "too little voice: " + heard.Length);
                for (int i = 0; i < heard.Length / 2; i++) Assert.InRange(BitConverter.ToInt16(heard, 2 * i) - tone[i], -1, 1);
            }
            finally { BattleTests.Release(KeyCode.F9); Game.Frames(1); Microphone.Feed = null; Lan.Gone(c); }
        }
    }

    static class ReaderPeek
    {
        // The grenade count of a message 118 body, leaving the reader where it was.
        public static int PeekGrenades(this BinaryReader r)
        {
            long at = r.BaseStream.Position;
            r.BaseStream.Position = at + 5;
            int g = r.ReadByte();
            r.BaseStream.Position = at;
            return g;
        }
    }
}
