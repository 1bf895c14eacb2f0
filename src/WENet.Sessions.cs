using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

// Life of a session: start-up, hosting (offline, LAN or dedicated), joining, the server
// browser's query, leaving and shutting down.
public partial class WENet : MonoBehaviour
{
    // ---------------------------------------------------------------- start-up
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (I) return;
        GameObject go = new GameObject("DordaLin Net");
        // Lives across scene loads: the session outlasts the menu and every battle.
        DontDestroyOnLoad(go);
        go.AddComponent<WENet>();
    }

    void Awake()
    {
        I = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
        WECombat.Hit += OnServerHit;
        gameObject.AddComponent<WEProf.First>();
        gameObject.AddComponent<WEProf.Last>();
        // "-weserver [port]" runs a headless server; "-weaitest" adds the vehicle test to it.
        Dedicated = WEConfig.Arg("-weserver") != null;
        AiTest = WEConfig.Arg("-weaitest") != null;
    }

    void Start()
    {
        if (!Dedicated) return;
        int port;
        if (!int.TryParse(WEConfig.Arg("-weserver"), out port) || port <= 0 || port > 65535) port = WEConfig.ServerPorts[0];
        StartServer(port);
    }

    void OnDestroy()
    {
        if (I != this) return;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        WECombat.Hit -= OnServerHit;
        if (Active) Shutdown("");
        I = null;
    }

    void OnApplicationQuit()
    {
        if (Active) Shutdown("");
    }

    // Counted for the host's performance line.
    void FixedUpdate() { PerfFixedSteps++; }

    /// <summary>Hands work from a network thread to the main thread (run in Update).</summary>
    void Post(Action a)
    {
        lock (mainQueue) mainQueue.Enqueue(a);
    }

    // ---------------------------------------------------------------- host
    /// <summary>The battle of the OFFLINE page: this machine hosts it, the player's soldier is
    /// one of its players, and friends on the same Wi-Fi can join it on port 7827.</summary>
    public static bool HostOffline(string name, string map, bool capture, int team, int uaBots, int ruBots)
    {
        if (!I) return false;
        if (Active) I.Shutdown("");
        if (!I.Listen(LanPort)) return false;
        IsHost = true;
        OfflineWar = true;
        Persistent = true;
        Map = OfflineMap = map;
        OfflineCapture = capture;
        WEFrontline.Points = capture;
        WEOneLife.On = false; // only a private server's battle is one-life, not one left from the last server joined
        OffBots[0] = Mathf.Max(0, uaBots);
        OffBots[1] = Mathf.Max(0, ruBots);
        BotCode = MakeBotCode(OffBots[0], OffBots[1]);
        FillSquads();
        WEPlayer me = new WEPlayer { Id = I.nextPlayerId++, Name = Clean(name), Team = Mathf.Clamp(team, 0, 1) };
        Players.Clear();
        Players.Add(me);
        MyId = LeaderId = me.Id;
        ServerInBattle = false;
        Status = "";
        State = WEState.Lobby;
        HostStart();
        return true;
    }

    /// <summary>Headless server: official ports run the persistent war, any other port a lobby
    /// whose first player picks the map and the bots.</summary>
    void StartServer(int port)
    {
        if (!Listen(port))
        {
            Debug.LogError("[WE] serveur dédié : le port " + port + " est pris, arrêt");
            Application.Quit();
            return;
        }
        IsHost = true;
        WEStatusFile.Port = port;
        Persistent = Array.IndexOf(WEConfig.ServerPorts, port) >= 0;
        // A private server (WE_PRIVATE=1, its team gate the site's "onelife_access") is the one-life server.
        WEOneLife.On = PrivateTeams;
        FillSquads();
        Players.Clear();
        MyId = LeaderId = -1;
        if (Persistent)
        {
            RotationIndex = 0;
            Map = Rotation[0].Map;
            WEFrontline.Points = Rotation[0].Capture;
            BotCode = WarBots;
        }
        State = WEState.Lobby;
        Debug.Log("[WE] serveur dédié sur le port " + port + (Persistent ? " : guerre persistante" : " : salon") + ", version " + Version);
    }

    /// <summary>The squad names each side offers in the lobby.</summary>
    static void FillSquads()
    {
        for (int t = 0; t < 2; t++)
        {
            Squads[t].Clear();
            foreach (WEFactions.SquadDef s in WEFactions.Squads[t]) Squads[t].Add(s.Name);
        }
    }

    /// <summary>TCP listener and UDP socket on one port, each served by its own thread.</summary>
    bool Listen(int port)
    {
        try
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            udp = new UdpClient(port);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] écoute impossible sur le port " + port + " : " + e.Message);
            StopSockets();
            return false;
        }
        running = true;
        int s = session;
        acceptThread = new Thread(() => AcceptLoop(s)) { IsBackground = true, Name = "we-accept" };
        acceptThread.Start();
        udpThread = new Thread(UdpLoop) { IsBackground = true, Name = "we-udp" };
        udpThread.Start();
        Debug.Log("[WE] à l'écoute sur le port " + port + " (TCP et UDP)");
        return true;
    }

    // Each accepted socket gets its connection, a token for its datagrams and a reader thread.
    void AcceptLoop(int s)
    {
        TcpListener l = listener;
        while (running && s == session && l != null)
        {
            TcpClient t;
            try { t = l.AcceptTcpClient(); }
            catch
            {
                if (!running || s != session) break;
                Thread.Sleep(5);
                continue;
            }
            try
            {
                t.NoDelay = true;
                WEConn c = new WEConn { Tcp = t, Stream = t.GetStream(), Token = NewToken() };
                lock (conns) conns.Add(c);
                new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "we-read" }.Start();
            }
            catch { try { t.Close(); } catch { } }
        }
    }

    // Non-zero and unique among the open connections.
    int NewToken()
    {
        while (true)
        {
            int t;
            lock (rng) t = rng.Next(1, int.MaxValue);
            bool used = false;
            lock (conns)
                foreach (WEConn c in conns)
                    if (c.Token == t) { used = true; break; }
            if (!used) return t;
        }
    }

    /// <summary>Player names: no control characters, at most 20 characters, never empty.</summary>
    static string Clean(string rawName)
    {
        StringBuilder b = new StringBuilder();
        foreach (char ch in (rawName ?? "").Trim()) if (!char.IsControl(ch)) b.Append(ch);
        string n = b.ToString().Trim();
        if (n.Length > 20) n = n.Substring(0, 20).Trim();
        return n.Length > 0 ? n : "Soldier";
    }

    /// <summary>Host: tells the player why, then drops him at once (his place is free right away).</summary>
    public static void AdminKick(WEPlayer p, string reason)
    {
        if (!I || p == null) return;
        Debug.Log("[WE] " + p.Name + " renvoyé : " + (reason ?? "").Replace('\n', ' '));
        WEConn c = p.Conn;
        // The host's own player has no connection and is never sent away.
        if (c == null) return;
        string r = reason ?? "";
        I.Send(c, 109, w => w.Write(r));
        I.OnDisconnected(c);
    }

    // ---------------------------------------------------------------- client
    /// <summary>Joins a game: the connection opens on a thread, then the hello goes out.</summary>
    public static void Join(string name, string host, int port)
    {
        if (!I) return;
        if (Active) I.Shutdown("");
        // The relay hello belongs to this join only.
        byte[] pre = joinPreamble;
        joinPreamble = null;
        I.StartJoin(name ?? "", (host ?? "").Trim(), port, pre);
    }

    void StartJoin(string name, string host, int port, byte[] pre)
    {
        IsHost = false;
        Players.Clear();
        MyId = LeaderId = -1;
        ServerInBattle = false;
        JoinedPort = port;
        InFriendBunker = pre != null;
        OfficialServer = host == WEConfig.Server && Array.IndexOf(WEConfig.ServerPorts, port) >= 0;
        udpConfirmed = udpAckSent = false;
        myToken = 0;
        PingMs = LossPct = -1;
        lossInit = false;
        Status = "";
        running = true;
        State = WEState.Lobby;
        string device = WEAccount.Device;
        int s = session;
        new Thread(() => Connect(s, name, host, port, pre, device)) { IsBackground = true, Name = "we-connect" }.Start();
    }

    // Connection thread: connects, then becomes the link's reader.
    void Connect(int s, string name, string host, int port, byte[] pre, string device)
    {
        TcpClient t = new TcpClient(AddressFamily.InterNetwork);
        WEConn c;
        IPAddress at;
        try
        {
            IAsyncResult ar = t.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(5000)) throw new TimeoutException();
            t.EndConnect(ar);
            t.NoDelay = true;
            c = new WEConn { Tcp = t, Stream = t.GetStream() };
            at = ((IPEndPoint)t.Client.RemoteEndPoint).Address;
            if (pre != null) c.Stream.Write(pre, 0, pre.Length);
        }
        catch
        {
            try { t.Close(); } catch { }
            string why = "Cannot reach " + host + " : " + port;
            Post(() => { if (s == session) Shutdown(why); });
            return;
        }
        Post(() => Connected(s, c, at, port, name, device));
        // A session left while connecting never reads: its link is closed by Connected.
        if (s == session) ReadLoop(c);
    }

    void Connected(int s, WEConn c, IPAddress at, int port, string name, string device)
    {
        if (s != session) { Close(c); return; }
        server = c;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            udpThread = new Thread(UdpLoop) { IsBackground = true, Name = "we-udp" };
            udpThread.Start();
        }
        catch (Exception e)
        {
            // Everything still goes through the stream link (messages 112 and 21).
            Debug.LogWarning("[WE] UDP indisponible : " + e.Message);
            udp = null;
        }
        serverUdp = new IPEndPoint(at, port);
        Send(c, 1, w => { w.Write(Version); w.Write(name); w.Write(device); });
    }

    /// <summary>Leaves the session (a host ends it for everyone).</summary>
    public static void Leave(string reason)
    {
        if (I && Active) I.Shutdown(reason);
    }

    /// <summary>Ends the session: every link closes (after what is queued on it), the sockets
    /// and their threads stop, and the state goes back to Offline.</summary>
    void Shutdown(string reason)
    {
        reason = reason ?? "";
        bool host = IsHost;
        // Refused on the way in: the host's reason stays on screen rather than the drop after it.
        bool refused = !host && MyId < 0 && !string.IsNullOrEmpty(Status);
        List<WEConn> all;
        lock (conns) { all = new List<WEConn>(conns); conns.Clear(); }
        // Queued and closed while the writers still run: a closing link is flushed first.
        foreach (WEConn c in all)
        {
            if (host && c.Player != null) Send(c, 109, w => w.Write("The host has ended the game"));
            Close(c);
        }
        if (server != null) Close(server);
        session++;
        running = false;
        server = null;
        serverUdp = null;
        StopSockets();
        State = WEState.Offline;
        IsHost = OfflineWar = Persistent = false;
        Players.Clear();
        MyId = LeaderId = -1;
        ServerInBattle = InFriendBunker = OfficialServer = false;
        JoinedPort = 0;
        OffBots[0] = OffBots[1] = -1;
        myToken = 0;
        udpConfirmed = udpAckSent = false;
        PingMs = LossPct = -1;
        if (!refused) Status = reason;
        Debug.Log("[WE] session terminée" + (reason.Length > 0 ? " : " + reason : ""));
    }

    void StopSockets()
    {
        try { if (listener != null) listener.Stop(); } catch { }
        listener = null;
        try { if (udp != null) udp.Close(); } catch { }
        udp = null;
        // The accept and receive loops wake on their closed sockets and end before a next
        // session could start new ones.
        if (acceptThread != null) acceptThread.Join(200);
        if (udpThread != null) udpThread.Join(200);
        acceptThread = udpThread = null;
    }

    /// <summary>Closes a link. Frames still queued on it (a refusal, a kick reason) go out
    /// first: its writer closes it once the queue is empty.</summary>
    void Close(WEConn c)
    {
        if (c == null) return;
        lock (c.SendQ)
        {
            if (c.Closed) return;
            if (c.SendQ.Count > 0 && c.Writer != null && c.Writer.IsAlive && Thread.CurrentThread != c.Writer)
            {
                c.Flushing = true;
                if (c.SendSignal != null) c.SendSignal.Set();
                return;
            }
            c.Closed = true;
        }
        try { if (c.Stream != null) c.Stream.Close(); } catch { }
        try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
        if (c.SendSignal != null) c.SendSignal.Set();
    }

    // ---------------------------------------------------------------- server browser
    /// <summary>Asks a server for its card (message 50, answered by 150); the answer comes back
    /// on the main thread, marked offline when the server does not answer.</summary>
    public static void Query(string host, int port, Action<ServerInfo> done)
    {
        WENet net = I;
        new Thread(() =>
        {
            ServerInfo info = new ServerInfo { Address = host, Port = port };
            try { Ask(info); } catch { }
            if ((object)net != null) net.Post(() => done(info));
        }) { IsBackground = true, Name = "we-query" }.Start();
    }

    static void Ask(ServerInfo info)
    {
        using (TcpClient t = new TcpClient(AddressFamily.InterNetwork))
        {
            IAsyncResult ar = t.BeginConnect(info.Address, info.Port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(3000)) return;
            t.EndConnect(ar);
            NetworkStream s = t.GetStream();
            s.ReadTimeout = 3000;
            // An empty 50 from a link that never said hello.
            s.Write(new byte[] { 0, 0, 50 }, 0, 3);
            byte[] hdr = new byte[3];
            ReadExact(s, hdr, 3);
            byte[] body = new byte[hdr[0] | (hdr[1] << 8)];
            if (body.Length > 0) ReadExact(s, body, body.Length);
            if (hdr[2] != 150) return;
            BinaryReader r = new BinaryReader(new MemoryStream(body));
            string ver = r.ReadString();
            info.Online = true;
            info.Compatible = ver == Version;
            info.Leader = r.ReadString();
            info.Map = r.ReadString();
            info.Players = r.ReadByte();
            info.Max = r.ReadByte();
            info.InBattle = r.ReadBoolean();
            int code = r.ReadByte();
            // The bot code holds one decimal digit per side (MakeBotCode).
            info.BotCount = code / 10 + code % 10;
            info.Bots = info.BotCount > 0;
            info.Capture = r.ReadBoolean();
            info.OneLife = r.ReadBoolean();
        }
    }

    static string localIp;
    static float localIpAt = -1f;

    /// <summary>This machine's address on the local network, for friends to join.</summary>
    public static string LocalIP()
    {
        // Drawn every frame: the interfaces are read again at most every 5 s.
        if (localIp != null && Time.unscaledTime < localIpAt) return localIp;
        localIpAt = Time.unscaledTime + 5f;
        localIp = "127.0.0.1";
        try
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork) { localIp = a.Address.ToString(); return localIp; }
            }
        }
        catch { }
        return localIp;
    }
}
