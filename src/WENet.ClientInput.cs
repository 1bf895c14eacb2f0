/*
 * Builds and sends the local player's control message to the game server, and declares the shared
 * state used by this networking class. ClientSendInput can be called often: each call merges the
 * newest input into an accumulator. At most 30 times a second it serializes that input into a
 * message tagged 20 and sends it. The message holds a sequence number, a token, movement, button
 * flags, action ages and counters, an optional hit claim from a camera raycast, drone state,
 * weapon pose and view position. It goes by UDP once udpConfirmed is set, and otherwise inside a
 * message with code 21 on the server connection. OnSceneLoaded ends an in-game session when the
 * main menu loads, and the host grenade methods broadcast grenade events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
public partial class WENet : MonoBehaviour
{
    public static string Status = "";
    public static int LeaderId = -1;
    public static string Map = "Marnivka";
    /// <summary>
    /// Reflection handles for the private instance fields eyesSet and pivotSet of WEBattle;
    /// GetField returns null if the field does not exist.
    /// </summary>
    static readonly System.Reflection.FieldInfo eyesSetF = typeof(DordaLin.WEBattle).GetField("eyesSet", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly System.Reflection.FieldInfo pivotSetF = typeof(DordaLin.WEBattle).GetField("pivotSet", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    public static int BotCode = 0;
    public static readonly int[] OffBots = new int[2] { -1, -1 };
    public static string OfflineMap = "Andriivka";
    public static bool OfflineCapture = true;
    public static int WarBots = 77;
    public struct Round { public string Map; public bool Capture; public Round(string m, bool c) { Map = m; Capture = c; } }
    /// <summary>
    /// Six rounds that cover each of the three maps twice, once with Capture true and once with it
    /// false; RotationIndex starts at -1, before the first entry.
    /// </summary>
    public static readonly Round[] Rotation = { new Round("Andriivka", true), new Round("Marnivka", false), new Round("Serebryanka", true),
        new Round("Andriivka", false), new Round("Marnivka", true), new Round("Serebryanka", false) };
    public static int RotationIndex = -1;

    static readonly Dictionary<DordaLin.WEBrain, Queue<float>> openShots = new Dictionary<DordaLin.WEBrain, Queue<float>>();
    static readonly Dictionary<DordaLin.WEBrain, List<KeyValuePair<DordaLin.WEBrain, float>>> serverHits = new Dictionary<DordaLin.WEBrain, List<KeyValuePair<DordaLin.WEBrain, float>>>();

    public static readonly List<string>[] Squads = new[] { new List<string>(), new List<string>() };
    public static string GameName = "";
    public static int ServerSoldierCap = 20;
    public class ServerInfo
    {
        public string Address; public int Port; public bool Online, Compatible, InBattle, Bots, OneLife; public int Players, Max, BotCount;
        public bool Capture = true; public string Leader = ""; public string Map = "";
    }
    public static readonly List<WEPlayer> Players = new List<WEPlayer>();
    public static int MyId = -1;
    public static readonly string[] SquadNames = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel" };

    public static float PingMs = -1, LossPct = -1;
    float lastPong = -1;
    float lastUdpIn = -1;
    readonly uint[] tickSeen = new uint[256];
    readonly int[] lossExp = new int[10], lossGot = new int[10];
    readonly byte[] pingBuf = new byte[13], pongBuf = new byte[9];
    float emptySince = -1;

    DateTime nextReset = DateTime.MinValue;
    float lobbySince = -1;
    float warWonAt = -1;
    float battleStartedAt = -1;

    readonly Dictionary<DordaLin.WEBrain, ushort> idOf = new Dictionary<DordaLin.WEBrain, ushort>();
    readonly Dictionary<ushort, DordaLin.WEBrain> brainOf = new Dictionary<ushort, DordaLin.WEBrain>();
    ushort nextSoldierId = 1;

    readonly Dictionary<DordaLin.WEVehicle, ushort> vehId = new Dictionary<DordaLin.WEVehicle, ushort>();
    ushort nextVehId = 1;
    readonly byte[] vehBuf = new byte[1100];
    readonly Dictionary<DordaLin.WEDrone, ushort> droneId = new Dictionary<DordaLin.WEDrone, ushort>();
    ushort nextDroneId = 1;
    readonly Dictionary<ushort, DronePuppet> dronePuppets = new Dictionary<ushort, DronePuppet>();
    readonly Queue<byte[]> pendingDrones = new Queue<byte[]>();
    readonly Dictionary<ushort, VehPuppet> vehPuppets = new Dictionary<ushort, VehPuppet>();
    readonly Queue<byte[]> pendingVehicles = new Queue<byte[]>();

    class Puppet
    {
        public DordaLin.WEBrain Brain;
        public bool RlWas, HandsUp;
        public Transform[] Parts;
        public Transform Rifle;
        public Vector3[] PosA, PosB;
        public Quaternion[] RotA, RotB;
        public Transform VehA, VehB;
        public Transform[] ArmP, ArmC;
        public float[] ArmLen;
        public bool WasSeated, Dead;
        public int OwnerId;
        public bool Throwing;
        public Transform Grenade;
        public readonly List<Renderer> HiddenInCar = new List<Renderer>();
        public float StepCd;
        public Vector3 LastPelvis;
        public bool Lite;
        public float StepT;
        public float RlEnd = -10;
        public int Shots = -1;
        public float TimeA = -1, TimeB = -1;
        public readonly bool[] FootUp = new bool[2];
        static int slotSeed;
        /// <summary>
        /// slotSeed is shared by all puppets and counts up with each construction, and the mask
        /// keeps the result in 0..3, so the first four puppets get 0, 1, 2 and 3 and the fifth gets
        /// 0 again.
        /// </summary>
        public readonly int Slot = slotSeed++ & 3;
        public readonly List<Sample> Buf = new List<Sample>();
        public readonly Stack<Sample> Free = new Stack<Sample>();
    }
    class Sample { public float T; public Vector3[] Pos; public Quaternion[] Rot; public Transform Veh; }
    readonly Dictionary<ushort, Puppet> puppets = new Dictionary<ushort, Puppet>();
    readonly Queue<byte[]> pendingSpawns = new Queue<byte[]>();
    readonly Dictionary<DordaLin.WESkeleton, ushort> puppetOf = new Dictionary<DordaLin.WESkeleton, ushort>();

    delegate void Writer(BinaryWriter w);

    sealed class PacketReader
    {
        public readonly MemoryStream Ms = new MemoryStream(1536);
        public BinaryReader R;
    }

    readonly PacketReader snapRd = new PacketReader();
    readonly PacketReader objRd = new PacketReader();
    readonly PacketReader inRd = new PacketReader();

    struct UdpIn { public IPEndPoint From; public byte[] Data; }
    struct UdpOut { public IPEndPoint To; public byte[] Buf; public int Len; }

    readonly Queue<UdpOut> udpOut = new Queue<UdpOut>();
    readonly Stack<byte[]> udpPool = new Stack<byte[]>();
    readonly Queue<UdpIn> udpIn = new Queue<UdpIn>();

    readonly byte[] snapBuf = new byte[1100];
    readonly List<SoldierBlock> blocks = new List<SoldierBlock>(64);
    byte[] blockBuf = new byte[64 * 1024];
    struct SoldierBlock { public ushort Id; public Vector3 At; public int Off, Len; }

    readonly float[] inAges = new float[7];
    readonly MemoryStream inMs = new MemoryStream(256);
    readonly float[] actStamps = new float[7];
    readonly byte[] oneCount = new byte[5];
    readonly float[] actLast = new float[7]; readonly byte[] actCount = new byte[7];
    /// <summary>
    /// The writer is created on first use and then reused, so every send rewrites the same inMs.
    /// </summary>
    BinaryWriter inW => inWr ?? (inWr = new BinaryWriter(inMs));
    /// <summary>
    /// Returns -1 when a stamp was never set (not positive), and otherwise the seconds since it,
    /// clamped at 0; for example now 10 and at 9.75 give 0.25, while at 0 gives -1.
    /// </summary>
    static float AgeOf(float now, float at) { return at > 0 ? Mathf.Max(0, now - at) : -1; }
    /// <summary>
    /// Needs a battle instance, a server connection with a UDP endpoint, and a local soldier id
    /// whose puppet still has a brain; otherwise it returns without sending.
    /// </summary>
    void ClientSendInput()
    {
        DordaLin.WEBattle b = DordaLin.WEBattle.Instance;
        if (!b || server == null || serverUdp == null) return;
        if (mySoldierId == 0 || !puppets.TryGetValue(mySoldierId, out Puppet me) || !me.Brain) return;
        // Input is only sent while the battle possesses our own puppet's brain, unless the test
        // client is on without Phone, in which case WETestClient.Drive supplies the input.
        if (b.Possessed != me.Brain && !(WETestClient.On && !WETestClient.Phone)) return;

        DordaLin.WEInput inp = WETestClient.On && !WETestClient.Phone ? WETestClient.Drive(me.Brain) : me.Brain.Input;

        // One-shot buttons are OR-ed across every call between sends, so a Reload pressed and
        // released in between is still sent as true. The latest nonzero Weapon is kept, and all
        // other fields take the newest input.
        if (!accumHas) { accum = inp; accumHas = true; }
        else
        {
            bool ov = accum.Reload | inp.Reload, op = accum.PickUp | inp.PickUp, og = accum.Drag | inp.Drag, ot = accum.Throw | inp.Throw, oj = accum.Jump | inp.Jump;
            int ow = inp.Weapon != 0 ? inp.Weapon : accum.Weapon;
            accum = inp;
            accum.Reload = ov; accum.PickUp = op; accum.Drag = og; accum.Throw = ot; accum.Jump = oj; accum.Weapon = ow;
        }
        // Throttles sends to 30 per second of unscaled time; the accumulator is consumed and
        // cleared only when a send actually happens.
        if (Time.unscaledTime < nextInputSend) return;
        nextInputSend = Time.unscaledTime + 1f / 30f;
        inp = accum;
        accumHas = false;
        if (WETouch.BlockFire) inp.Fire = false;
        // In a vehicle the gunner seat fills its own input. A driver uses whichever of touch stick
        // or keys has the larger squared magnitude, clamps it to -1..1, forces Brake when the
        // stick is under 0.1, clears walking, and keeps Jump only in a helicopter kind.
        if (me.VehB && WECarCam.Gunner) WECarCam.FillGunner(ref inp);
        else if (me.VehB)
        {
            Vector2 d = WETouch.Drive, k = WEPc.DriveKeys();
            if (k.sqrMagnitude > d.sqrMagnitude) d = k;
            inp.Throttle = Mathf.Clamp(d.y, -1f, 1f);
            inp.Steer = Mathf.Clamp(d.x, -1f, 1f);
            inp.Brake |= d.magnitude < 0.1f;
            inp.Move = Vector3.zero; inp.Run = false;
            WECar air = me.VehB.GetComponent<WECar>();
            if (!air || air.Kind == null || !air.Kind.Heli) inp.Jump = false;
        }

        // Truncating the stream reuses its buffer; GetBuffer below may return a longer array, so
        // only len bytes are sent.
        inMs.SetLength(0);
        BinaryWriter w = inW;
        w.Write((byte)20);
        w.Write(++inputSeq); w.Write(myToken);
        Vec(w, inp.Move); Vec(w, inp.AimPoint);
        // Bits 0 to 14 pack the button states; Lean becomes two bits, so a lean between -0.5 and
        // 0.5 sets neither.
        int fl = (inp.Run ? 1 << 0 : 0) | (inp.Crouch ? 1 << 1 : 0) | (inp.Aim ? 1 << 2 : 0) | (inp.Fire ? 1 << 3 : 0)
               | (inp.Reload ? 1 << 4 : 0) | (inp.PickUp ? 1 << 5 : 0) | (inp.Drag ? 1 << 6 : 0) | (inp.FirstPerson ? 1 << 7 : 0)
               | (inp.Throw ? 1 << 8 : 0) | (inp.Jump ? 1 << 9 : 0) | (inp.Brake ? 1 << 10 : 0) | (me.Brain.SemiAuto ? 1 << 11 : 0)
               | (inp.Lean < -.5f ? 1 << 12 : 0) | (inp.Lean > .5f ? 1 << 13 : 0)
               | (inp.Surrender ? 1 << 14 : 0);
        w.Write((ushort)fl);
        // Weapon is clamped into the signed byte range before writing; SeatTo is likewise clamped
        // to 0..255.
        w.Write((sbyte)Mathf.Clamp(inp.Weapon, -128, 127));
        w.Write(inp.Throttle);
        w.Write(inp.Steer);
        w.Write((byte)Mathf.Clamp(inp.SeatTo, 0, 255));
        float now = Time.time;
        // Action times are sent as ages relative to Time.time rather than as absolute stamps, with
        // -1 for an action that never happened.
        w.Write(AgeOf(now, inp.UseAt));
        w.Write(AgeOf(now, inp.SeatAt));
        w.Write(AgeOf(now, inp.BandageAt));
        w.Write(AgeOf(now, inp.InjectAt));
        w.Write(AgeOf(now, inp.MedicAt));
        w.Write(AgeOf(now, inp.RestAt));
        w.Write(AgeOf(now, me.Brain.TriggerPulled));
        actStamps[0] = inp.UseAt; actStamps[1] = inp.SeatAt; actStamps[2] = inp.BandageAt;
        actStamps[3] = inp.InjectAt; actStamps[4] = inp.MedicAt; actStamps[5] = inp.RestAt; actStamps[6] = me.Brain.TriggerPulled;
        // Each action's byte counter advances only when its stamp changes to a new positive value,
        // so repeated sends of one stamp count it once; the counter wraps from 255 to 0.
        for (int q = 0; q < 7; q++)
        {
            if (actStamps[q] > 0 && actStamps[q] != actLast[q]) { actLast[q] = actStamps[q]; actCount[q]++; }
            w.Write(actCount[q]);
        }
        byte sf = 0; ushort tSid = 0; byte tPart = 0;
        short sx = 0, sy = 0, sz = 0;
        Vector3 sload = Vector3.zero;
        Camera cam = b.View;
        // A hit claim is raycast from the view camera only while firing or aiming.
        if (cam && (inp.Fire || inp.Aim))
        {
            // The 128-entry buffer may be filled and truncated, so a full result falls back to
            // RaycastAll to get every hit.
            int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, rayHits, 3000f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = rayHits;
            if (n >= rayHits.Length) { hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 3000f, ~0, QueryTriggerInteraction.Ignore); n = hits.Length; }
            // Insertion sort by distance, since Unity does not guarantee the order of raycast hits
            // and the loop below needs the nearest hit first.
            for (int i = 1; i < n; i++) { RaycastHit h = hits[i]; int j = i - 1; while (j >= 0 && hits[j].distance > h.distance) { hits[j + 1] = hits[j]; j--; } hits[j + 1] = h; }
            DordaLin.WESkeleton mine = me.Brain.Body ? me.Brain.Body.Body : null;
            // Bones of our own skeleton are skipped. The first other hit that is not a bone of a
            // known puppet ends the search, so anything in front blocks the claim.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                DordaLin.WEBone bone = h.collider ? h.collider.GetComponentInParent<DordaLin.WEBone>() : null;
                if (bone && bone.Owner == mine) continue;
                if (!bone || !bone.Owner || !puppetOf.TryGetValue(bone.Owner, out ushort psid)) break;
                sf = 1; tSid = psid;
                // The hit point is stored in the bone's local space in thousandths of a unit,
                // clamped to ±32000; a local x of 0.1234 becomes 123.
                tPart = (byte)Mathf.Clamp(bone.Index, 0, 255);
                Vector3 l = bone.transform.InverseTransformPoint(h.point);
                sx = (short)Mathf.Clamp(Mathf.RoundToInt(l.x * 1000f), -32000, 32000);
                sy = (short)Mathf.Clamp(Mathf.RoundToInt(l.y * 1000f), -32000, 32000);
                sz = (short)Mathf.Clamp(Mathf.RoundToInt(l.z * 1000f), -32000, 32000);
                break;
            }
        }
        w.Write(sf);
        // The claim is a flag byte, followed only when set by the soldier id, bone index and three
        // shorts.
        if (sf != 0) { w.Write(tSid); w.Write(tPart); w.Write(sx); w.Write(sy); w.Write(sz); }
        DordaLin.WEDrone dr = myDrone;
        bool dHas = dr && DordaLin.WEDroneCam.Busy;
        Quaternion gKey = Quaternion.identity;
        float gKeyAge = .5f;
        bool gHas = dHas && WEFpv.LocalAcro(dr, out gKey, out gKeyAge);
        // Drone flags: bit 0 means a drone is flown with its camera busy, bit 1 means boost (or RB
        // while in acro), and bit 2 means an acro attitude and its age follow.
        w.Write((byte)((dHas ? 1 : 0) | ((dHas && (dr.Boost || (gHas && WETouchControls.PadRB))) ? 2 : 0) | (gHas ? 4 : 0)));
        if (dHas)
        {
            w.Write(dr.Yaw);
            w.Write(dr.Pitch);
            Vec(w, dr.Stick);
        }
        if (gHas)
        {
            w.Write(gKeyAge);
            w.Write(gKey.x); w.Write(gKey.y); w.Write(gKey.z); w.Write(gKey.w);
        }
        w.Write((byte)WEWeaponPose.LocalMode);
        // The view position is the camera, except in test-client mode. There it is the head raised
        // 0.05, or the brain position raised 1.6 when there is no head.
        Vector3 pos = cam && !WETestClient.On ? cam.transform.position
            : (me.Brain.Body && me.Brain.Body.Body && me.Brain.Body.Body.Head ? me.Brain.Body.Body.Head.transform.position + Vector3.up * 0.05f : me.Brain.Here + Vector3.up * 1.6f);
        Vec(w, pos);

        // These per-button counters add up over the session, one for each send with the button
        // set, and wrap at 256. Weapon changes keep their own count plus the last weapon chosen.
        if (inp.Reload) oneCount[0]++;
        if (inp.PickUp) oneCount[1]++;
        if (inp.Drag) oneCount[2]++;
        if (inp.Throw) oneCount[3]++;
        if (inp.Jump) oneCount[4]++;
        if (inp.Weapon != 0) { weapCount++; weapLast = (sbyte)Mathf.Clamp(inp.Weapon, -128, 127); }
        w.Write(oneCount, 0, 5);
        w.Write(weapCount);
        w.Write(weapLast);

        int len = (int)inMs.Length;
        byte[] buf = inMs.GetBuffer();
        // The whole packet, leading tag 20 included, is sent by UDP once it is confirmed;
        // otherwise it is wrapped as message 21 on the server connection.
        if (udpConfirmed) { SendUdp(serverUdp, buf, len); return; }
        Send(server, 21, x => x.Write(buf, 0, len));
    }

    static int delayFrame = -1;
    static readonly Stopwatch perfSw = new Stopwatch();
    static int seatSeen = -2, seatKept = -1;
    public static float SoldierDelay = 0.14f;

    void OnSceneLoaded(Scene s, LoadSceneMode mode)
    {
        // Loading the main menu during a game shuts the session down, and any other scene resets
        // the shot hook so it can be set again.
        if (State == WEState.InGame && s.name == "MainMenu") Shutdown("You left the battle");
        if (s.name != "MainMenu") { shotHooked = false; hookedHost = null; }
    }

    static float vehLate = .1f;
    static int vehRtFrame = -1;
    static readonly System.Random rng = new System.Random();
    static readonly HashSet<DordaLin.WEBrain> packed = new HashSet<DordaLin.WEBrain>();
    readonly Dictionary<DordaLin.WEBrain, Vector3> aiLastPos = new Dictionary<DordaLin.WEBrain, Vector3>();
    readonly Dictionary<DordaLin.WEBrain, int> botSquad = new Dictionary<DordaLin.WEBrain, int>();
    readonly List<WEConn> conns = new List<WEConn>();
    readonly Queue<Action> mainQueue = new Queue<Action>();
    int nextPlayerId = 1;
    /// <summary>
    /// Read once when the type initializes; only the exact value "1" turns private teams on.
    /// </summary>
    static readonly bool PrivateTeams = Environment.GetEnvironmentVariable("WE_PRIVATE") == "1";
    float netTextAt = -1;

    readonly List<Vector3[]> digs = new List<Vector3[]>();
    readonly List<Vector3[]> pendingDigs = new List<Vector3[]>();
    /// <summary>
    /// Indexed by two rows and by the three cooldown entries; SupportCooldown gives those cooldowns
    /// in seconds.
    /// </summary>
    readonly float[,] supportReady = new float[2, 3];
    public static readonly float[] SupportCooldown = { 90f, 120f, 180f };
    public static readonly Dictionary<DordaLin.WEVehicle, float> SteerOf = new Dictionary<DordaLin.WEVehicle, float>();
    sealed class VehSample { public float T; public Vector3 Pos; public Quaternion Rot; public float Yaw, Pitch, Steer; }
    sealed class DronePuppet
    {
        public DordaLin.WEDrone D;
        public Vector3 PosA, PosB;
        public Quaternion RotA, RotB;
        public float TimeA = -1, TimeB = -1;
        public bool Mine;
    }
    /// <summary>
    /// Only the host broadcasts grenade throws (114) and blasts (115), and only while in game; the
    /// blast adds a smoke byte after position and velocity.
    /// </summary>
    void HostGrenadeThrown(Vector3 pos, Vector3 vel) { if (IsHost && State == WEState.InGame) Broadcast(114, w => { Vec(w, pos); Vec(w, vel); }); }
    void HostGrenadeBoom(Vector3 pos, Vector3 vel, bool smoke) { if (IsHost && State == WEState.InGame) Broadcast(115, w => { Vec(w, pos); Vec(w, vel); w.Write((byte)(smoke ? 1 : 0)); }); }
    sealed class VehPuppet
    {
        public DordaLin.WEVehicle V;
        public float LastT = -1;
        public float Interval = 0.05f;
        public Vector3 PosA, PosB;
        public Quaternion RotA, RotB, SRot = Quaternion.identity;
        public float YawA, YawB, PitchA, PitchB;
        public float TimeA = -1, TimeB = -1;
        public bool Smooth;
        public Vector3 SPos;
        public readonly List<VehSample> Buf = new List<VehSample>();
    }

    static readonly Dictionary<string, string> ownShotWid = new Dictionary<string, string>();

    static readonly Queue<float> predictedShots = new Queue<float>();
    /// <summary>
    /// Shared raycast buffer, so ClientSendInput allocates no hit array unless it overflows.
    /// </summary>
    static readonly RaycastHit[] rayHits = new RaycastHit[128];
}
