using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using DordaLin;

// Session state, limits and message numbers: what every other part reads.
public partial class WENet : MonoBehaviour
{
    // ----------------------------------------------------------------- session
    /// <summary>The running instance, made once at start-up and kept across scenes.</summary>
    public static WENet I { get; private set; }
    /// <summary>Offline until a game is hosted or joined.</summary>
    public static WEState State = WEState.Offline;
    /// <summary>Networking is running: a hosted game (offline ones too) or a joined one.</summary>
    public static bool Active => State != WEState.Offline;
    /// <summary>This machine owns the battle.</summary>
    public static bool IsHost;
    public static bool IsClient => Active && !IsHost;
    public static bool IsLeader => Active && MyId >= 0 && MyId == LeaderId;
    /// <summary>A headless server, turned on by the "-weserver [port]" launch flag.</summary>
    public static bool Dedicated;
    /// <summary>The battle hosted from the OFFLINE page (friends may join it on the LAN).</summary>
    public static bool OfflineWar;
    /// <summary>The war goes on round after round: the offline war and the official servers.</summary>
    public static bool Persistent;
    /// <summary>This host runs the war: it starts and restarts the rounds by itself.</summary>
    static bool WarHost => IsHost && Persistent;
    /// <summary>Automated vehicle test on a server, "-weaitest" launch flag.</summary>
    public static bool AiTest;
    /// <summary>The player rounds of the AI test are logged as they end.</summary>
    public static bool ShotLog => AiTest;
    /// <summary>Joined one of the official servers: only those may grant rewards.</summary>
    public static bool OfficialServer;
    /// <summary>Joined a friend's game through the relay (his bunker).</summary>
    public static bool InFriendBunker;
    /// <summary>This machine is in the battle (a guest may sit in the lobby of a running one).</summary>
    public static bool InBattle => State == WEState.InGame;
    /// <summary>The host is in battle, as its lobby says.</summary>
    public static bool ServerInBattle;
    /// <summary>Port of the joined game: 7827 is a LAN game, RelayPort a friend's.</summary>
    public static int JoinedPort;
    /// <summary>Datagrams from the host are arriving.</summary>
    public static bool UdpOn => I && I.udpConfirmed && I.lastUdpIn >= 0f && Time.unscaledTime - I.lastUdpIn < 2f;
    /// <summary>Release this build speaks: a client of another one is refused.</summary>
    public const string Version = WEScenes.Version;

    /// <summary>The local player's entry (none on a dedicated server).</summary>
    public static WEPlayer Me => MyId >= 0 ? Players.Find(p => p.Id == MyId) : null;

    /// <summary>The local player's soldier: his own on the host, his puppet on a client.</summary>
    public static WEBrain MySoldier
    {
        get
        {
            if (!Active) { WEBattle d = WEBattle.Instance; return d ? d.Possessed : null; }
            if (IsHost) { WEPlayer me = Me; return me != null ? me.Soldier : null; }
            Puppet pp;
            return I && I.mySoldierId != 0 && I.puppets.TryGetValue(I.mySoldierId, out pp) ? pp.Brain : null;
        }
    }

    /// <summary>The vehicle the local soldier rides, none on foot.</summary>
    public static Transform MyVehicle
    {
        get
        {
            if (!Active || IsHost) { WECar c = WECar.CarOf(MySoldier); return c ? c.transform : null; }
            Puppet pp;
            // A client knows it only from the snapshots: the puppet is posed relative to it.
            return I && I.mySoldierId != 0 && I.puppets.TryGetValue(I.mySoldierId, out pp) && pp.Brain && !pp.Dead ? pp.VehB : null;
        }
    }

    /// <summary>Seat of the local soldier in his vehicle (0 drives), -1 on foot or not known yet.</summary>
    public static int MySeat
    {
        get
        {
            Transform t = MyVehicle;
            if (!t) { seatSeen = -2; seatKept = -1; return -1; }
            WECar car = t.GetComponent<WECar>();
            if (!car) return 0;
            WEBrain me = MySoldier;
            if (!Active || IsHost) return car.SeatOf(me);
            // A client has no seat table: the seat is the station nearest the pelvis, kept once
            // it is seen twice running, so a pose between two stations does not flicker.
            WESkeleton sk = me && me.Body ? me.Body.Body : null;
            if (!sk || !sk.Pelvis) return seatKept;
            int s = car.SeatNear(t.InverseTransformPoint(sk.Pelvis.transform.position));
            if (s >= 0 && s == seatSeen) seatKept = s;
            seatSeen = s;
            return seatKept;
        }
    }
    public static bool MeSeated => MyVehicle != null;
    public static bool MyDriving => MySeat == 0;

    // ----------------------------------------------------------------- limits
    /// <summary>Players on one server.</summary>
    public const int MaxPlayers = 40;
    /// <summary>Players on one side ("Team full (20 max)").</summary>
    public const int MaxPerTeam = 20;
    /// <summary>Send backlog (bytes) above which snapshots are dropped.</summary>
    public const int DropSnapsAbove = 16384;
    /// <summary>Send backlog (bytes) above which the link is killed.</summary>
    public const int KillAbove = 512 * 1024;
    /// <summary>Port of the relay on WEConfig.Server.</summary>
    public const int RelayPort = 7900;
    /// <summary>Port a game hosted from the OFFLINE page listens on.</summary>
    const int LanPort = 7827;
    /// <summary>Seconds of the end screen, and of an empty server before it goes back to its lobby.</summary>
    public const int EndScreenSeconds = 15;
    /// <summary>Seconds a hit claim may trail its shot; also the start delay of a battle.</summary>
    public const float ClaimWindow = 3f;
    /// <summary>Seconds from a death to the respawn.</summary>
    public const float AutoRespawn = 15f;
    /// <summary>Seconds a semi-auto trigger pull stays good for a predicted shot.</summary>
    const float SemiPullWindow = 0.3f;
    /// <summary>SpawnChoice meaning "at the base".</summary>
    public const string BaseChoice = "base";

    /// <summary>Message numbers the parts send by name.</summary>
    static class M
    {
        public const byte DroneRocket = 114, DroneGrenade = 115, DroneJam = 116, Bravo = 117, InvBag = 118, ModSync = 119;
        /// <summary>The players' voice call signs; clients do not read it.</summary>
        public const byte VoiceSync = 126;
    }

    // ----------------------------------------------------------------- sockets
    volatile bool running;
    /// <summary>Bumped by every shutdown, so the threads of an ended session stop for good.</summary>
    volatile int session;
    TcpListener listener;
    Thread acceptThread, udpThread;
    UdpClient udp;
    /// <summary>Client: the link to the host and where its datagrams go.</summary>
    WEConn server;
    IPEndPoint serverUdp;
    int myToken;
    /// <summary>Relay hello sent first on the next joined socket.</summary>
    static byte[] joinPreamble;
    bool udpConfirmed, udpAckSent;
    Thread udpSender;
    AutoResetEvent udpSignal;

    // ----------------------------------------------------------------- host clocks
    uint tick;
    float nextSilentCheck, nextScan, nextBag, nextSnapshot, nextBot, nextPerf, nextDroneKind;
    float nextServerStat, nextWarState;
    int bagTick, perfFrames;
    float perfWorst;
    static double PerfSendMs, PerfInputMs;
    static int PerfFixedSteps;
    MemoryStream blockMs;
    BinaryWriter blockW;
    bool shotHooked, rocketHooked;
    WECombat hookedHost;

    // AI test (vehicles)
    WECar testCar, testBtr;
    float testCarAt;
    bool testCarDone, testGunner, testRiders, testRidersOut, testBoom;
    float nextBtrLog, nextCarLog;

    // ----------------------------------------------------------------- client clocks
    bool onlineBattle;
    float nextUdpHello, nextGhostCheck, nextNetStat, nextInputSend, nextPing, nextLoss;
    uint inputSeq, pingSeq;
    WEInput accum;
    bool accumHas;
    BinaryWriter inWr;
    byte weapCount;
    sbyte weapLast;
    float predNext, predPullServed;
    int shownUdp, shownTcp, snapsUdp, snapsTcp;
    GUIStyle netStyle;
    string netText;
    WEDrone myDrone;
    ushort mySoldierId;
    static Vector3 animEye;
    static bool animEyeOk;
    float vehRt;
    bool vehRtSet;
    float clockOffset, soldLate;
    bool clockInit;
    // loss over the last ten seconds: ticks expected and ticks seen, one slot a second
    int lossAt;
    uint tickTop;
    bool lossInit;
    static System.Reflection.FieldInfo fReloadStart, fReloadDur;
    static System.Reflection.MethodInfo lastShotSetter;
}
