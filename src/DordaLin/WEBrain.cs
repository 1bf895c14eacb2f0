/*
 * Decides, every physics step, what one soldier body should do, and writes that as a WEOrders
 * value to the body, for bots and for a player alike. FixedUpdate first runs senses, reload,
 * grenade and launcher upkeep. It then either turns player input into orders, or picks a mode
 * through Choose and lets the matching mode method fill the orders, which Avoid bends around
 * obstacles and other men. Static state is shared by every brain: the All registry, a per-team
 * table of last sightings, a per-step position snapshot used to skip far men cheaply, and the
 * patient-to-rescuer map. Milsim behaviour (trench bounds, rescues, surrender, slower bot
 * reactions) applies only when the offline war runs outside a network client.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace DordaLin
{
    /// <summary>
    /// The bot's brain. Sits on the same soldier body the player uses and drives it
    /// through the same orders the keyboard does, so a bot that is running looks
    /// like one that is running, and a bot that fires goes through the same shot
    /// as the player.
    /// </summary>
    public sealed class WEBrain : MonoBehaviour
    {
        /// <summary>
        /// Time until which a jump request stays open: PlayerStep sets it 0.35 s past a jump key
        /// and retries TryMove each step until it succeeds or the window closes. While WEBunker.On
        /// is set it is zeroed.
        /// </summary>
        private float jumpWantedUntil;
        /// <summary>
        /// When set, PlayerStep writes each jump attempt, and the body's reason for refusing it, to
        /// the log.
        /// </summary>
        public static bool LogJumps;
        /// <summary>
        /// Slack in metres added to every radius FarFrom tests, so a man is skipped only when he
        /// lies at least this much beyond the radius at snapshot time.
        /// </summary>
        const float FarMargin = 10f;

        // ----- who is on the field, once per physics step (see FarReady) -----
        private static int farN;
        /// <summary>
        /// Fixed time of the last snapshot. NaN never equals a real time, so the first FarReady
        /// call in a physics step always builds one.
        /// </summary>
        private static float farT = float.NaN;
        /// <summary>
        /// Snapshot arrays run parallel to All by index: the brain, its flat pelvis position (x, z)
        /// and whether it had a pelvis body.
        /// </summary>
        private static WEBrain[] farB = new WEBrain[0];
        private static UnityEngine.Vector2[] farP = new UnityEngine.Vector2[0];
        private static bool[] farOk = new bool[0];

        /// <summary>
        /// Every enabled brain, added in OnEnable without duplicates and removed only in OnDestroy.
        /// Disabled brains therefore stay listed, and loops over it test for null and Alive.
        /// </summary>
        public static readonly List<WEBrain> All = new List<WEBrain>();
        /// <summary>
        /// Shared hit buffer for Visible and FriendInLine; a cast that finds more than 24 colliders
        /// keeps only 24 of them.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[24];
        /// <summary>
        /// Per-team sightings, indexed by Team clamped to 0 or 1: each enemy brain maps to where
        /// and when a teammate last saw him. Perceive writes it; Exposed, KnownEnemyNear, DroneArea
        /// and the spotting rate read it.
        /// </summary>
        private static readonly Dictionary<WEBrain, (Vector3 pos, float at)>[] intel =
        {
            new Dictionary<WEBrain, (Vector3 pos, float at)>(),
            new Dictionary<WEBrain, (Vector3 pos, float at)>()
        };
        /// <summary>
        /// Last refusal text from PlayerLaunch, emptied at the start of each call.
        /// </summary>
        public static string LaunchRefusal = "";
        /// <summary>
        /// Patient to rescuer, at most one rescuer per patient. ScanRescues fills it and drops
        /// pairs that no longer hold, and EndRescue removes its own pair.
        /// </summary>
        private static readonly Dictionary<WEBrain, WEBrain> rescuerOf = new Dictionary<WEBrain, WEBrain>();
        /// <summary>
        /// Scratch list so ScanRescues can collect stale patients first and remove them afterwards,
        /// since a dictionary cannot change while it is being enumerated.
        /// </summary>
        private static readonly List<WEBrain> rescueGone = new List<WEBrain>();

        /// <summary>
        /// The guns this man owns. target.Rifle points at whichever one is in use, and SwitchWeapon
        /// and LauncherStep keep the others stowed or released.
        /// </summary>
        public WEGun Primary, Sidearm, Launcher;
        /// <summary>
        /// Equip sets both to the issued count clamped to 0..5; Grenades drops by one per frag
        /// thrown.
        /// </summary>
        public int Grenades, GrenadesIssued;
        public int Smokes, SmokesIssued;
        /// <summary>
        /// Kind chosen in ThrowGrenade and read in LetGo when the throw is released, which happens
        /// later through the body's callback.
        /// </summary>
        private bool throwingSmoke;
        /// <summary>Spare magazines a man carries for his rifle.</summary>
        public const int SpareMagazines = 5;
        /// <summary>
        /// Spare rockets only; the one loaded in the launcher is not counted here (see
        /// RocketsLeft).
        /// </summary>
        public int Rockets;
        public const int DronesCarried = 1;
        public const int MaxTeamDrones = 1;
        /// <summary>
        /// Fluid still to run in from a bag; TransfuseStep drains it a little each call.
        /// </summary>
        public float TransfusionLeft;
        public int Team;
        public Role? PlannedRole;
        public Role Duty;
        public bool Attack;
        public Vector3 Objective;
        public bool HasObjective;
        public WEBasePoint CaptureGoal;
        public bool Storming;
        /// <summary>
        /// Size of the defended area around HomeBase. Hold picks posts within max(3, HoldRadius),
        /// and Alert sends the man back once he is more than max(6, HoldRadius + 4) from home.
        /// </summary>
        public float HoldRadius;
        public Vector3 HomeBase;
        public bool HasHome;
        /// <summary>
        /// When true, FixedUpdate builds orders from Input instead of through Choose, and the
        /// bot-only checks (burst pacing, first-shot wait, milsim penalties) are skipped.
        /// </summary>
        public bool PlayerControlled;
        public WEInput Input;
        public bool SemiAuto;
        /// <summary>
        /// Eye point of the player's view. Shoot uses it instead of the head only while ViewEyeAt
        /// is under 0.5 s old, and only if the point lies within 0.45 m of the head and no more
        /// than 0.12 m above it.
        /// </summary>
        [System.NonSerialized]
        public Vector3 ViewEye;
        public WEVehicle CrewOf;
        public int CrewSeat;
        public WEVehicle Lift;
        public Captivity Captive;
        public WEBrain Captor;
        public WEBrain EscortOf;
        public WEBrain ExecuteTarget;
        public WEBrain Patient;
        public Vector3 PrisonPoint;
        public Vector3 FiringSpot;
        public bool ExecuteFire;
        public bool CaptivityDecided;
        public bool Revived;

        /// <summary>Rounds carried for the rifle. -1 means "not counted yet".</summary>
        public int SpareRounds = -1;
        /// <summary>
        /// Drones left to launch; Launch spends one.
        /// </summary>
        public int Drones = 1;
        public int Bandages = 5, Tourniquets = 2, Injectors = 3, Seals = 2, Splints = 2;
        public int FluidBags = 2, Needles = 2;
        public WECombat.WeaponKind Weapon = WECombat.WeaponKind.AK74;
        public int RosterIndex = -1;
        public int Rank = 1;
        /// <summary>
        /// Perceive looks out to SightRange, inside a cone of FieldOfView degrees (half of it to
        /// each side of the facing), and also at anyone within 4 m.
        /// </summary>
        public float SightRange = 120f;
        public float FieldOfView = 130f;
        /// <summary>
        /// Base time to spot someone, multiplied by Skill and the milsim reaction factor in
        /// Perceive; a larger value fills the spotting clock more slowly.
        /// </summary>
        public float ReactionTime = 0.45f;
        public float HearingRange = 250f;
        /// <summary>
        /// Distance at which the spotting rate falls to half its close-range value.
        /// </summary>
        public float SpotDistance = 28f;
        /// <summary>
        /// Base aim error in degrees, before AimWithError adds its settle, movement, suppression
        /// and range terms.
        /// </summary>
        public float Accuracy = 0.45f;
        public float AimSettle = 0.9f;
        public Vector2Int BurstLength = new Vector2Int(3, 6);
        /// <summary>
        /// Range in seconds of the rest after each bot burst, scaled in Shoot by suppression and
        /// the milsim pause factor.
        /// </summary>
        public Vector2 BurstPause = new Vector2(0.35f, 0.9f);
        public float Kick = 1f;
        public float EngageRange = 65f;
        /// <summary>
        /// Radius within which Avoid steers round other living men, and the radius FarFrom tests
        /// when skipping distant ones.
        /// </summary>
        public float PersonalSpace = 1.5f;
        /// <summary>
        /// Height the right hand may be above a grounded rifle and still take it, unless the pelvis
        /// is lower than 0.62 m.
        /// </summary>
        public float PickupReach = 0.5f;
        /// <summary>
        /// Time of the last trigger pull sent for the player. PullTrigger and PlayerStep honour
        /// each pull once, and only within 0.35 s of it.
        /// </summary>
        public float TriggerPulled = -10f;
        public float WeaponPickAt = -10f;
        [System.NonSerialized]
        public float ViewEyeAt = -10f;
        /// <summary>
        /// While set, PlayerStep holds the player in a full kneel without moving and ignores every
        /// other input.
        /// </summary>
        [System.NonSerialized]
        public bool ForceKneel;
        [System.NonSerialized]
        public float CarCallAt = -100f;

        /// <summary>
        /// The body on the same GameObject, fetched in Awake (and again by Equip if still missing);
        /// most methods assume that it and its skeleton exist.
        /// </summary>
        private WESoldierBody target;
        /// <summary>
        /// Per-brain generator seeded with the instance id and used by Range; the other random
        /// draws in this class come from UnityEngine.Random.
        /// </summary>
        private System.Random rng;
        private NavMeshPath path;
        /// <summary>
        /// Path corner buffer for NextCorner; a path with more than 32 corners is cut to the first
        /// 32.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[32];
        private int cornerCount;
        private int corner;
        private Vector3 destination;
        private bool hasDestination;
        /// <summary>
        /// Time of the next forced repath in NextCorner, renewed every 1.2–2 s.
        /// </summary>
        private float repathAt;
        private WEBrain enemy;
        private Vector3 enemyLastSeen;
        /// <summary>
        /// Time of the last sighting; -100 keeps EnemyKnown and EnemyVisible false from the start.
        /// </summary>
        private float enemySeenAt = -100f;
        private float enemyAcquiredAt = -100f;
        /// <summary>
        /// Body part last seen on the enemy, as CanSee reports it (0 head, 1 chest, 2 pelvis);
        /// AimPoint aims at that part.
        /// </summary>
        private int enemyPart = 1;
        /// <summary>
        /// Spotting clock per hostile man: it climbs toward 1 while he is in view, is set to 1.5
        /// once he is spotted, and decays when he drops out of view.
        /// </summary>
        private readonly Dictionary<WEBrain, float> spotting = new Dictionary<WEBrain, float>();
        private float nextLook;
        private Vector3 heardAt;
        /// <summary>
        /// Time of the last heard shot. Choose goes to Alert for 6 s after it, and Advance turns
        /// toward the sound for 12 s.
        /// </summary>
        private float heardTime = -100f;
        private WECover cover;
        private float nextCoverLook;
        private Vector3 boundTo;
        /// <summary>
        /// True while running to boundTo during Advance; mates read it to limit how many of them
        /// move at once.
        /// </summary>
        private bool bounding;
        private float pauseUntil;
        private float holdShiftAt;
        private Vector3 holdSpot;
        private bool hasHoldSpot;
        private float nextShot;
        private float reloadUntil;
        private float switchUntil;
        private int burstLeft;
        private float burstRestUntil;
        /// <summary>
        /// Current aim offset in degrees (x right, y up), drifting toward aimErrorGoal in
        /// AimWithError.
        /// </summary>
        private Vector2 aimError;
        private Vector2 aimErrorGoal;
        private float nextAimDrift;
        private Transform heldGrenade;
        private Vector3 throwAt;
        /// <summary>
        /// Gun stowed for a throw; GrenadeStep takes it out again when the throw is over.
        /// </summary>
        private WEGun stowedForThrow;
        private float nextGrenadeLook;
        private bool restingByHand;
        private float nextRestLook;
        private bool restFound;
        private Vector3 restSeen;
        private float nextDrone;
        private bool playerLaunch;
        /// <summary>
        /// Time a pending drone launch fires, -1 when none is pending; Piloting counts a pending
        /// launch as piloting.
        /// </summary>
        private float launchAt = -1f;
        /// <summary>
        /// Time after a drone ends at which AfterDrone may take the primary out again; -1 when
        /// nothing is waiting.
        /// </summary>
        private float gogglesUpAt = -1f;
        /// <summary>
        /// Seat claim on a vehicle; FixedUpdate drops it every step.
        /// </summary>
        private WEVehicle vehicle;
        private int seatIndex;
        private Vector3 stuckFrom;
        /// <summary>
        /// Time the man started making no progress in Avoid; -1 when not tracking.
        /// </summary>
        private float stuckSince = -1f;
        private float unstuckUntil;
        private Vector3 lastStuckPos;
        private float lastStuckAt = -100f;
        /// <summary>
        /// Repeated stuck events within 14 s and 3 m of each other. At 3 he backs straight away; at
        /// 5 the body is moved.
        /// </summary>
        private int stuckCount;
        private Vector3 unstuckDir;
        private float nextVault;
        /// <summary>
        /// Navmesh obstacle laid over a still corpse so that others plan round it; ForgetCorpse
        /// destroys it.
        /// </summary>
        private NavMeshObstacle corpse;
        private float nextCorpseCheck;
        private float modeTime;
        private float stepTime;
        private float nextPickup;
        private float giveUpRifleUntil;
        private bool lastMove;
        private Vector3 lastMoveTo;
        private float lastSpeed;
        /// <summary>
        /// Weapon slot the player asked for while busy; it is served once he is free, or dropped
        /// after queuedUntil.
        /// </summary>
        private int queuedSlot = -1;
        private float queuedUntil;
        /// <summary>
        /// Rounds still to be put in when the current rifle reload ends; see FinishReload.
        /// </summary>
        private bool fillPending;
        private WEGun surrenderStowed;
        /// <summary>
        /// Last trigger pull that produced a semi-auto shot, so that no pull is served twice.
        /// </summary>
        private float pullServed = -10f;
        private float lastBlocked = -100f;
        private float restHandled = -10f;
        private float lastRestSeen = -100f;
        private float supplyServed = -10f;
        /// <summary>
        /// Duty the medical kit was last stocked for; null makes the first Stock call fill the kit.
        /// </summary>
        private Role? stockedAs;

        // ----- milsim -----
        private const int TrenchMask = 8;
        /// <summary>
        /// Earliest time a milsim bot may open a new burst after picking a new target.
        /// </summary>
        private float firstShotAt;
        private bool boundInDitch;
        private bool hasDitch;
        private Vector3 ditch;
        /// <summary>
        /// Bound speed factor, drawn once per brain on first use; -1 until then.
        /// </summary>
        private float pace = -1f;
        /// <summary>
        /// Corner buffer for MilPath, up to 64 corners.
        /// </summary>
        private readonly Vector3[] milCorners = new Vector3[64];
        /// <summary>
        /// Frame of the last MilPath computation; later calls in the same frame reuse its corners.
        /// </summary>
        private int milFrame = -1;
        private int milCount;
        private NavMeshPath milPath;
        private WEBrain rescuePatient;
        /// <summary>
        /// Rescue progress: 0 reaching the patient, 1 dragging him, 2 or more treating him.
        /// </summary>
        private int rescueStage;
        private int regrabs;
        private int treatFails;
        private float rescueSince;
        private float rescueStageAt;
        private float nextTreatTry;
        private bool hasSafe;
        private Vector3 safeSpot;
        /// <summary>
        /// Shared by all brains: the next time any brain's MilsimTick runs ScanRescues.
        /// </summary>
        private static float nextRescueScan;
        /// <summary>
        /// Shared time of the next milsim counter log entry.
        /// </summary>
        private static float nextMilLog;
        private bool surrendered;
        private float surrenderedAt;
        private float nextSurrenderLook;
        private float calmSince = -1f;
        /// <summary>
        /// Drawn once in SurrenderTick from 0..1; above 0.7 the man never gives up. It is -1 until
        /// drawn.
        /// </summary>
        private float bravery = -1f;
        /// <summary>
        /// Running counts of milsim events, logged every 60 s and never reset.
        /// </summary>
        private static int nTrench;
        private static int nPath;
        private static int nDitch;
        private static int nRescue;
        private static int nDrag;
        private static int nTreat;
        private static int nSaved;
        private static int nSurrender;
        private static int nRecover;

        /// <summary>
        /// Builds, at most once per physics step, a flat-position snapshot of All that FarFrom
        /// reads. Outside a fixed step it returns false, and callers then check every man in full.
        /// Later calls at the same fixedTime return true at once.
        /// </summary>
        internal static bool FarReady()
        {
            if (!UnityEngine.Time.inFixedTimeStep) { return false; }
            if (UnityEngine.Time.fixedTime == farT) { return true; }
            farT = UnityEngine.Time.fixedTime;
            int n = All.Count;
            // The arrays grow with 32 slots of slack: with 40 brains and room for 10, all three
            // arrays are rebuilt with 72 slots.
            if (farB.Length < n) { int c = n + 32; farB = new WEBrain[c]; farP = new UnityEngine.Vector2[c]; farOk = new bool[c]; }
            for (int i = 0; i < n; i++)
            {
                WEBrain b = All[i]; farB[i] = b;
                // A brain that is gone, or has no body, skeleton or pelvis, is marked not ok, so
                // FarFrom never skips it.
                UnityEngine.Rigidbody r = (b && b.target && b.target.Body && b.target.Body.Pelvis) ? b.target.Body.Pelvis.Body : null;
                bool ok = r != null; farOk[i] = ok;
                if (ok) { UnityEngine.Vector3 p = r.position; farP[i] = new UnityEngine.Vector2(p.x, p.z); }
            }
            // Slots past the new count are cleared, so a shrunken All cannot match an old entry.
            for (int i = n; i < farN; i++) { farB[i] = null; }
            farN = n; return true;
        }
        internal static bool FarFrom(int i, WEBrain b, UnityEngine.Vector3 p, float r)
        {
            // True only when slot i still holds this very brain and it had a pelvis, and its flat
            // distance exceeds r + FarMargin. Example: r = 40 gives R = 50; an offset of (30, 45)
            // gives 900 + 2025 = 2925 > 2500, so he is far.
            if (i >= farN || !ReferenceEquals(farB[i], b) || !farOk[i]) { return false; }
            float dx = farP[i].x - p.x, dz = farP[i].y - p.z, R = r + FarMargin;
            return dx * dx + dz * dz > R * R;
        }
        /// <summary>
        /// Full spare load is the magazine size times SpareMagazines, e.g. 30 × 5 = 150 rounds. A
        /// man with no rifle is counted as if he carried 30-round magazines.
        /// </summary>
        public int SpareFull => (target && target.Rifle ? target.Rifle.Def.Magazine : 30) * SpareMagazines;

        // ------------------------------------------------------------------ state

        public WESoldierBody Body => target;
        /// <summary>
        /// Pelvis rigidbody position, the point all distances to this man are measured from; it
        /// needs the body, skeleton and pelvis to exist.
        /// </summary>
        public Vector3 Here => target.Body.Pelvis.Body.position;
        public bool Alive => target && target.Body && !target.Body.Dead;
        public Mode Current { get; private set; }
        public AlertStep Step { get; private set; }
        public float Severity { get; private set; }
        public float Suppression { get; private set; }
        public int Kills { get; set; }
        public WEDrone Drone { get; private set; }
        public float LastShotTime { get; private set; } = -100f;
        public WEBrain Enemy => enemy;
        /// <summary>
        /// True for 0.35 s after the last sighting. Perceive refreshes sightings every 0.2–0.3 s,
        /// so this holds for as long as the enemy stays in view.
        /// </summary>
        public bool EnemyVisible => enemy && Time.time - enemySeenAt < 0.35f;
        public WECover Cover => cover;
        /// <summary>
        /// Within 0.8 m of the cover's position on the ground plane.
        /// </summary>
        public bool AtCover => cover && Flat(cover.Position - Here).magnitude < 0.8f;
        public bool Reloading => Time.time < reloadUntil;
        /// <summary>
        /// Rounds in the gun in hand, read through Loaded; Magazine falls back to 30 when no gun is
        /// held.
        /// </summary>
        public int Ammo => !target || !target.Rifle ? 0 : target.Rifle.Loaded;
        public int Magazine => !target || !target.Rifle ? 30 : target.Rifle.Def.Magazine;
        public bool OnSidearm => Sidearm && target.Rifle == Sidearm;
        public bool OnLauncher => Launcher && target.Rifle == Launcher;
        /// <summary>
        /// Spare rockets plus one if the launcher is loaded: 4 spares and a loaded tube give 5.
        /// </summary>
        public int RocketsLeft => Rockets + (Launcher && Launcher.Loaded > 0 ? 1 : 0);
        public WEVehicle ClaimedVehicle => vehicle;
        public bool Fighter => Duty == Role.Rifleman || Duty == Role.Sniper || Duty == Role.Gunner || Duty == Role.Grenadier;
        public string Describe => PlayerControlled ? "Player" : Current.ToString();
        public bool Piloting
        {
            get
            {
                // A parked drone does not count, nor a man without the operator duty or a drone
                // kit; otherwise an existing drone or a pending launch does.
                if (Drone && WEDrones.Parked(Drone)) { return false; }
                if (Duty != Role.Operator && !WEDrones.HasKit(this)) { return false; }
                return Drone || launchAt > 0f;
            }
        }

        // ------------------------------------------------------------------ first aid

        public bool CallingMedic => false;
        /// <summary>
        /// True only while a rescuer is registered for this man and that rescuer is still working
        /// on him.
        /// </summary>
        public bool MedicComing => rescuerOf.TryGetValue(this, out WEBrain rescuer) && rescuer && rescuer.rescuePatient == this;
        public bool Aiding => false;
        public bool Treating => false;
        public bool NeedsRescue => false;
        public float AidProgress => 0f;
        public float TreatProgress => 0f;
        public string AidLabel => "";
        public string RescueEnd => "";
        public WEBrain Dragging => null;
        public WEBrain DraggedBy => null;
        public float TreatedAt => -100f;
        public float CaptiveSince => -100f;
        public bool SealedChest => false;
        public bool Decompressed => false;
        public bool Stopping => false;
        public WEBrain TreatableNear() { return null; }
        public WEBrain DraggableNear() { return null; }
        public bool IsSplinted(WEBone part) { return false; }
        public bool MedBandage(WEBrain p, WEBone part) { return false; }
        public bool MedTourniquet(WEBrain p, WEBone limb) { return false; }
        public bool MedSeal(WEBrain p) { return false; }
        public bool MedNeedle(WEBrain p) { return false; }
        public bool MedSplint(WEBrain p, WEBone part) { return false; }
        public bool MedInject(WEBrain p) { return false; }
        public bool MedTransfusion(WEBrain p) { return false; }
        public bool MedLift(WEBrain p) { return false; }
        /// <summary>Runs a fluid bag into a man; the blood he took this step.</summary>
        public static float TransfuseStep(WEBrain p, float dt)
        {
            // Takes at most BagRate × dt from what is left: with 0.3 left and BagRate × dt = 0.5,
            // it takes 0.3, leaves 0 and returns what AddBlood reports.
            if (!p || p.TransfusionLeft <= 0f) { return 0f; }
            float step = Mathf.Min(p.TransfusionLeft, WEHealth.BagRate * dt);
            p.TransfusionLeft -= step;
            return WEHealth.AddBlood(p, step);
        }
        public static IEnumerable<WEBone> Below(WESkeleton body, WEBone limb)
        {
            if (limb) { yield return limb; }
        }
        /// <summary>Calls for a medic: the next rescue scan runs at once.</summary>
        public void CallMedic()
        {
            // Zeroing the shared scan time makes the next MilsimTick of any brain run ScanRescues
            // at once (milsim only); the notice tells a player whether a rescuer is already
            // assigned.
            nextRescueScan = 0f;
            Notice(MedicComing ? "A medic is on his way" : "Medic!");
        }
        public void Surrender() { }

        public static string RoleName(Role r)
        {
            // Display name per role; Rifleman, and any value not listed, reads as "Rifleman".
            switch (r)
            {
                case Role.Grenadier: return "RPG gunner";
                case Role.Operator: return "Drone operator";
                case Role.Gunner: return "Machine gunner";
                case Role.Sniper: return "Sniper";
                case Role.Medic: return "Medic";
                case Role.Commander: return "Officer";
                default: return "Rifleman";
            }
        }

        // ------------------------------------------------------------------ lifecycle

        private void Awake()
        {
            target = GetComponent<WESoldierBody>();
            rng = new System.Random(GetInstanceID());
            path = new NavMeshPath();
            // Near misses feed Suppression through OnNearMiss.
            if (target) { target.NearMiss += OnNearMiss; }
        }

        private void OnEnable()
        {
            // The check keeps a re-enabled brain from appearing twice in All.
            if (!All.Contains(this)) { All.Add(this); }
        }

        private void OnDisable()
        {
            // Frees the cover claim and blanks the orders so the body stops acting; the brain
            // itself stays in All.
            LeaveCover();
            if (target) { target.Orders = default; }
        }

        private void OnDestroy()
        {
            // Removed from the registry and from both teams' sightings; rescuerOf entries are
            // pruned later by ScanRescues.
            All.Remove(this);
            intel[0].Remove(this);
            intel[1].Remove(this);
        }

        public void ResetBrain()
        {
            LeaveCover();
            ForgetCorpse();
            Current = Mode.Patrol;
            Step = AlertStep.Hold;
            modeTime = stepTime = 0f;
            hasDestination = false;
            cornerCount = 0;
            enemy = null;
            enemySeenAt = heardTime = -100f;
            spotting.Clear();
            Suppression = 0f;
            // Rounds = -1 marks the magazine as uncounted; Shoot and FinishReload then treat it as
            // full.
            if (target && target.Rifle) { target.Rifle.Rounds = -1; }
            SpareRounds = -1;
            fillPending = false;
            reloadUntil = 0f;
            burstLeft = 0;
            bounding = false;
            pauseUntil = 0f;
            hasHoldSpot = false;
            // Milsim state (surrender, rescue, ditch, bravery, first-shot delay) is cleared in the
            // same pass.
            MilsimReset();
        }

        private void OnNearMiss(float miss)
        {
            // A closer miss suppresses more: a 0 m miss adds 0.4, a 2.5 m miss adds 0.1, and the
            // Lerp clamps so farther misses also add 0.1; the total stays within 0..1.
            Suppression = Mathf.Clamp01(Suppression + Mathf.Lerp(0.4f, 0.1f, miss / 2.5f));
        }

        private void FixedUpdate()
        {
            // Bodiless brains do nothing. A dead body keeps blanked orders and a corpse obstacle;
            // every other step ends by writing one fresh WEOrders to the body.
            if (!target || !target.Body) { return; }
            // Bots are held to Rifleman, Medic or Operator: any other duty is set back to Rifleman
            // every step, so it lasts only until the next step.
            if (!PlayerControlled && Duty != Role.Rifleman && Duty != Role.Medic && Duty != Role.Operator)
            {
                Duty = Role.Rifleman;
            }
            using (WEProfiling.Combat.Auto())
            {
                if (target.Body.Dead)
                {
                    if (Current != Mode.Dead) { LeaveCover(); Current = Mode.Dead; }
                    if (vehicle) { DropClaim(); }
                    target.Orders = default;
                    MarkCorpse();
                    return;
                }
                float dt = Time.fixedDeltaTime;
                modeTime += dt;
                stepTime += dt;
                // Suppression falls by one whole unit per 3.5 s: 0.7 clears in 2.45 s.
                Suppression = Mathf.MoveTowards(Suppression, 0f, dt / 3.5f);
                // Stock, FinishReload and Perceive run before any mode logic, so this step's
                // choices see the refilled kit, the finished reload and the newest sighting.
                Stock();
                FinishReload();
                Perceive();
                GrenadeStep();
                LauncherStep();
                // Crew and lift links are cleared and any seat claim dropped each step, so no
                // vehicle seat survives into the mode logic.
                CrewOf = null;
                Lift = null;
                if (vehicle) { DropClaim(); }
                UnstowWhenFree();

                if (PlayerControlled)
                {
                    WEOrders po = new WEOrders { Active = true, Speed = target.WalkSpeed, Carry = WECarry.HighReady };
                    PlayerStep(ref po);
                    PlayerSupplies();
                    // A piloting player who falls loses the drone link; otherwise the piloting
                    // pose overrides the movement orders built from input.
                    if (Piloting)
                    {
                        if (Fallen) { DropController(); }
                        else { PilotPose(ref po); }
                    }
                    AfterDrone();
                    target.Orders = po;
                    return;
                }

                // Bots start from walking, low-ready orders, and each mode method changes only
                // what it needs.
                WEOrders o = new WEOrders { Active = true, Speed = target.WalkSpeed, Carry = WECarry.LowReady };
                MilsimTick();
                Mode want = Choose();
                if (want != Current) { Enter(want); }
                switch (Current)
                {
                    case Mode.Fight: Fight(ref o); break;
                    case Mode.Advance: Advance(ref o); break;
                    case Mode.Defend: Hold(ref o); break;
                    case Mode.Pilot: Pilot(ref o); break;
                    case Mode.Alert: Alert(ref o); break;
                    case Mode.Retrieve: Retrieve(ref o); break;
                    case Mode.Captive: Captured(ref o); break;
                    case Mode.Rescue:
                    case Mode.Treat: RescueStep(ref o); break;
                    case Mode.Down: break;
                    default: Idle(ref o); break;
                }
                AfterDrone();
                // Only moving orders go through Avoid, which may rewrite MoveTo.
                if (o.Move) { Avoid(ref o); }
                target.Orders = o;
                // Kept only for Diag.
                lastMove = o.Move;
                lastMoveTo = o.MoveTo;
                lastSpeed = o.Speed;
            }
        }

        /// <summary>
        /// One-line state summary for debugging, with distances rounded to whole metres and the
        /// move target to 0.1 m.
        /// </summary>
        public string Diag =>
            name + " mode=" + Current.ToString() + " duty=" + Duty.ToString() + " attack=" + Attack.ToString()
            + " obj=" + (HasObjective ? Mathf.RoundToInt(Flat(Objective - Here).magnitude).ToString() + "m" : "-")
            + " home=" + (HasHome ? Mathf.RoundToInt(Flat(HomeBase - Here).magnitude).ToString() + "m" : "-")
            + " move=" + lastMove.ToString()
            + " to=" + (Mathf.RoundToInt(Flat(lastMoveTo - Here).magnitude * 10f) / 10f).ToString() + "m speed=" + lastSpeed.ToString("0.0")
            + " corners=" + cornerCount.ToString() + " phase=" + target.Phase.ToString()
            + " vel=" + (target.Body ? Flat(target.Body.PelvisVelocity).magnitude.ToString("0.00") : "?")
            + " pause=" + Mathf.Max(0f, pauseUntil - Time.time).ToString("0.0") + " bound=" + bounding.ToString();

        private bool Fallen
        {
            get
            {
                WEBodyPhase phase = target.Phase;
                // Falling, lying or collapsing. Choose sends such a man to Down, and rescue,
                // surrender and drone use refuse while it holds.
                return phase == WEBodyPhase.Falling || phase == WEBodyPhase.OnGround || phase == WEBodyPhase.Collapsing;
            }
        }
        /// <summary>
        /// Known for 8 s after the last sighting, and only while that enemy lives.
        /// </summary>
        private bool EnemyKnown => enemy && enemy.Alive && Time.time - enemySeenAt < 8f;
        private float EnemyRange => Flat(enemyLastSeen - Here).magnitude;
        /// <summary>
        /// Suppression above 0.15, or a hit taken in the last 3 s.
        /// </summary>
        private bool UnderFire => Suppression > 0.15f || Time.time - target.LastAttackTime < 3f;
        private bool Attacking => Attack && Fighter;
        private float MyEngageRange
        {
            get
            {
                // Snipers engage at 2.4× and gunners at 1.45× the base range: with 65 m, that is
                // 156 m and 94.25 m.
                if (Duty == Role.Sniper) { return EngageRange * 2.4f; }
                if (Duty == Role.Gunner) { return EngageRange * 1.45f; }
                return EngageRange;
            }
        }

        private Mode Choose()
        {
            // The first match wins, so falling, surrender, rescue, a loose rifle and drone work
            // all come before fighting.
            if (Fallen) { return Mode.Down; }
            if (HandsRaised) { return Mode.Captive; }
            if (RescueWanted(out Mode rescue)) { return rescue; }
            if (CanRetrieve()) { return Mode.Retrieve; }
            if (Duty == Role.Operator && (Drone || launchAt > 0f || ReadyToLaunch())) { return Mode.Pilot; }
            // Fight starts inside the engage range or under fire, and once fighting the man stays
            // in it out to 1.25× the range: he enters at 65 m and leaves past 81.25 m, so a man at
            // the edge does not switch modes every step.
            if (EnemyKnown && target.Armed
                && (EnemyRange < MyEngageRange || UnderFire || (Current == Mode.Fight && EnemyRange < MyEngageRange * 1.25f)))
            {
                return Mode.Fight;
            }
            if (GoingToCar && HasObjective) { return Mode.Advance; }
            // A recent shot puts only non-attackers on Alert; attackers keep advancing, and
            // Advance turns toward the sound itself.
            if (Time.time - heardTime < 6f && !Attacking) { return Mode.Alert; }
            if (Attacking && HasObjective) { return Mode.Advance; }
            if (HasHome) { return Mode.Defend; }
            return Mode.Patrol;
        }

        private void Enter(Mode m)
        {
            // Cover is kept only when entering Fight. Every mode change resets the mode timer and
            // any bound, and forces a repath.
            if (m != Mode.Fight) { LeaveCover(); }
            Current = m;
            modeTime = 0f;
            bounding = false;
            hasDestination = false;
            if (m == Mode.Fight) { SetStep(AlertStep.Hold); }
        }

        private void SetStep(AlertStep s)
        {
            // Setting the same step again does not restart stepTime, which the Search and ditch
            // runs time out on.
            if (Step != s) { Step = s; stepTime = 0f; }
        }

        private void Stock()
        {
            // Refills the medical kit whenever Duty differs from the duty it was last stocked for;
            // the counts are the same for every duty.
            if (stockedAs == Duty) { return; }
            stockedAs = Duty;
            Bandages = 5;
            Tourniquets = 2;
            Injectors = 3;
            Seals = Splints = FluidBags = Needles = 2;
        }

        private void UnstowWhenFree()
        {
            WEGun g = target.Rifle;
            // The gun comes back out only when nothing else uses the hands: no drone control,
            // surrender, throw or switch, the body walking, and GripCheck reporting its default
            // value.
            if (g && g.Stowed && !Piloting && !Input.Surrender && !target.Throwing && !Switching
                && target.Phase == WEBodyPhase.Walking && target.GripCheck() == default)
            {
                g.Unstow();
            }
        }

        // ------------------------------------------------------------------ senses

        private void Perceive()
        {
            // Looks every 0.2–0.3 s. Each hostile man within SightRange and the view cone (or
            // within 4 m, or the current enemy seen in the last 2 s) is ray-checked, and the
            // weighted nearest fully spotted man becomes the enemy.
            if (Time.time < nextLook) { return; }
            float between = Range(0.2f, 0.3f);
            nextLook = Time.time + between;

            Vector3 eye = target.Body.Head.Body.position;
            Vector3 fwd = Flat(target.Body.Head.transform.forward);
            if (fwd.sqrMagnitude < 0.01f) { fwd = Flat(target.Body.Chest.transform.forward); }
            // This team's sightings are read for the spotting bonus and written for teammates.
            Dictionary<WEBrain, (Vector3 pos, float at)> heard = intel[Mathf.Clamp(Team, 0, 1)];

            WEBrain best = null;
            float bestD = float.MaxValue;
            int bestPart = 1;
            int seen = 0;
            foreach (WEBrain other in All)
            {
                if (!Hostile(other)) { spotting.Remove(other); continue; }

                Vector3 to = other.target.Body.Chest.Body.position - eye;
                float d = to.magnitude;
                float theta = Vector3.Angle(fwd, Flat(to));
                // The current enemy seen within 2 s is tracked outside the cone and skips the
                // spotting wait.
                bool eyed = other == enemy && Time.time - enemySeenAt < 2f;

                bool candidate = d < SightRange && (theta < FieldOfView * 0.5f || d < 4f || eyed);
                spotting.TryGetValue(other, out float clock);
                // At most eight men are confirmed per look; past that, the rest are treated as
                // unseen for this look and their clocks decay.
                if (!candidate || seen >= 8 || !CanSee(eye, other, out int part))
                {
                    // A lost man's clock falls by 30% of the interval per look and is capped at
                    // 0.99. A spotted man (1.5) who drops out of view falls to 0.99 after 0.25 s,
                    // so he must be seen again before he counts, and then only a small gain is
                    // needed.
                    if (clock > 0f)
                    {
                        clock -= between * 0.3f;
                        if (clock <= 0f) { spotting.Remove(other); }
                        else { spotting[other] = Mathf.Min(clock, 0.99f); }
                    }
                    continue;
                }
                seen++;

                if (!eyed && clock < 1f)
                {
                    // Distance falloff 1 / (1 + d² / SpotDistance²): with SpotDistance 28, it is 1
                    // at 0 m, 0.5 at 28 m and 0.2 at 56 m.
                    float rate = 1f / (1f + d * d / (SpotDistance * SpotDistance));
                    // Movement raises the rate up to 2.5× at 1.5 m/s or faster.
                    rate *= 1f + Mathf.Clamp01(Flat(other.target.Body.PelvisVelocity).magnitude / 1.5f) * 1.5f;
                    // A man who fired in the last 1.2 s is spotted five times faster.
                    if (Time.time - other.LastShotTime < 1.2f) { rate *= 5f; }
                    if (part == 0) { rate *= 0.4f; }                              // head alone
                    else if (other.target.PelvisHeight < 0.6f) { rate *= 0.45f; }  // crouched
                    if (theta > 50f) { rate *= 0.4f; }                            // edge of the cone
                    // An enemy a teammate saw within 10 s is spotted twice as fast.
                    if (heard.TryGetValue(other, out var k) && Time.time - k.at < 10f) { rate *= 2f; }
                    rate *= Fog(d) * (1f - Suppression * 0.5f);

                    // Example: rate 0.5, interval 0.25 s, ReactionTime 0.45, Skill and the milsim
                    // factor 1 give 0.5 × 0.25 × 0.6 / 0.45 ≈ 0.167 per look, so about six looks,
                    // some 1.5 s, to spot him. The divisor never drops below 0.05.
                    clock += rate * between * 0.6f / Mathf.Max(0.05f, ReactionTime * Skill(false) * OffReaction);
                    spotting[other] = clock;
                    if (clock < 1f) { continue; }
                }
                // Spotted men are pinned at 1.5, so a short loss of sight does not reset them at
                // once.
                spotting[other] = 1.5f;
                // Distance is scaled by 0.7 for a man aiming at this one and by 0.8 for the
                // current enemy, so both are preferred over equally near men.
                float score = d * (other.enemy == this ? 0.7f : 1f) * (other == enemy ? 0.8f : 1f);
                if (score < bestD) { bestD = score; best = other; bestPart = part; }
            }

            if (best)
            {
                if (best != enemy)
                {
                    // A new enemy restarts aim settling, with a fresh offset of up to 3.5° ×
                    // OffAim and a milsim first-shot delay.
                    enemy = best;
                    enemyAcquiredAt = Time.time;
                    aimError = UnityEngine.Random.insideUnitCircle * 3.5f * OffAim;
                    NewTargetDelay();
                }
                enemySeenAt = Time.time;
                enemyLastSeen = best.target.Body.Chest.Body.position;
                enemyPart = bestPart;
                // The sighting goes into the team table, where teammates' spotting, Exposed and
                // drone choice read it.
                heard[best] = (enemyLastSeen, Time.time);
            }

            // Being shot at points straight at the shooter.
            WESoldierBody attacker = target.LastAttacker;
            // Being hit within the last 0.5 s makes the attacker the enemy, but only if there is
            // no known enemy or the current one has not been seen for 1.5 s.
            if (attacker && Time.time - target.LastAttackTime < 0.5f)
            {
                WEBrain ab = attacker.Brain;
                if (Hostile(ab) && (!EnemyKnown || Time.time - enemySeenAt > 1.5f))
                {
                    if (ab != enemy) { enemyAcquiredAt = Time.time; }
                    enemy = ab;
                    // Backdated 0.2 s, so EnemyVisible holds only 0.15 s unless he is actually
                    // seen.
                    enemySeenAt = Time.time - 0.2f;
                    enemyLastSeen = attacker.Body.Chest.Body.position;
                }
            }

            if (enemy)
            {
                // A dead or surrendered enemy is dropped at once, so Choose leaves Fight on the
                // next step.
                if (!enemy.Alive || enemy.HandsRaised) { enemy = null; enemySeenAt = -100f; }
            }
        }

        private bool Hostile(WEBrain other)
        {
            // Another living man of another team, with a body, who has not raised his hands;
            // surrendered men are neither spotted nor shot.
            return other && other != this && other.Team != Team && other.Alive
                && other.target && other.target.Body && !other.HandsRaised;
        }

        private float Skill(bool aim)
        {
            // Men on the player's team in a front game always get factor 1; everyone else uses the
            // preference multipliers on aim error or reaction time.
            if (WEFrontGame.Active && WEFrontGame.Instance.PlayerTeam >= 0 && Team == WEFrontGame.Instance.PlayerTeam) { return 1f; }
            return aim ? WEPrefs.EnemyAimError : WEPrefs.EnemyReaction;
        }

        private static float Fog(float d)
        {
            // 1 without fog. Linear fog falls from 1 at fogStartDistance to 0 at fogEndDistance;
            // the exponential modes use exp(-density·d) or exp(-(density·d)²).
            if (!RenderSettings.fog) { return 1f; }
            if (RenderSettings.fogMode == FogMode.Linear)
            {
                return Mathf.Sqrt(Mathf.InverseLerp(RenderSettings.fogEndDistance, RenderSettings.fogStartDistance, d));
            }
            float density = RenderSettings.fogDensity * d;
            // The square root softens the fog: with density 0.01 at 100 m, exp(-1) ≈ 0.37 becomes
            // about 0.61.
            return Mathf.Sqrt(RenderSettings.fogMode == FogMode.Exponential ? Mathf.Exp(-density) : Mathf.Exp(-density * density));
        }

        private bool CanSee(Vector3 eye, WEBrain other, out int part)
        {
            WESkeleton body = other.target.Body;
            // Tries the chest, then the head, then the pelvis; part is the first visible one (1, 0
            // or 2) and is left at 2 when none is.
            part = 1;
            if (Visible(eye, body.Chest.Body.position, body)) { return true; }
            part = 0;
            if (Visible(eye, body.Head.Body.position, body)) { return true; }
            part = 2;
            return Visible(eye, body.Pelvis.Body.position, body);
        }

        private bool Visible(Vector3 eye, Vector3 point, WESkeleton other)
        {
            Vector3 to = point - eye;
            float dist = to.magnitude;
            if (dist < 0.01f) { return true; }
            // Smoke is checked before any ray is cast.
            if (WESmoke.All.Count > 0 && WESmoke.Blocks(eye, point)) { return false; }
            // The ray runs 0.2 m past the point, so the target's own collider is reached.
            int count = Physics.RaycastNonAlloc(eye, to / dist, hits, dist + 0.2f, -5, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool hitOther = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                WEBone bone = WEShotQuery.ZoneOf(hit.collider);
                // His own bones, and loose rigidbodies that are not body parts, never block the
                // view.
                if (bone && bone.Owner == target.Body) { continue; }
                if (hit.rigidbody && !bone) { continue; }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    hitOther = bone && bone.Owner == other;
                }
            }
            // Visible when nothing solid was hit, or when the nearest solid hit is a bone of the
            // man being looked at.
            return nearest == float.MaxValue || hitOther;
        }

        public bool Sees(WEBrain other)
        {
            // Public sight test from the head, for callers outside the look cycle; it ignores
            // range, cone and smoke timing, and tests only the rays.
            return other && other.target && other.target.Body && CanSee(target.Body.Head.Body.position, other, out int _);
        }

        /// <summary>A shot is heard within hearing range; a suppressed one only close by.</summary>
        public static void HearShot(Vector3 at, WESoldierBody shooter)
        {
            // Tells every listener within hearing range where a shot came from; the range is cut
            // to 20% for a suppressed gun, so 250 m becomes 50 m.
            WEBrain side = shooter ? shooter.Brain : null;
            bool quiet = shooter && shooter.Rifle && shooter.Rifle.Def.Suppressed;
            foreach (WEBrain b in All)
            {
                // With a known shooter, the shooter and his team are skipped; a shot with no brain
                // behind it is heard by everyone in range.
                if (!b.Alive || side && (side == b || side.Team == b.Team)) { continue; }
                float d = Vector3.Distance(at, b.Here);
                if (d > b.HearingRange * (quiet ? 0.2f : 1f)) { continue; }
                // The heard point is scattered by up to 8% of the distance (up to 8 m at 100 m)
                // and kept at the shot's height.
                b.heardAt = at + UnityEngine.Random.insideUnitSphere * d * 0.08f;  // rough direction
                b.heardAt.y = at.y;
                b.heardTime = Time.time;
                // Within 35 m the shooter becomes the enemy unseen; backdating the sighting 3 s
                // leaves EnemyKnown true for 5 more seconds while EnemyVisible stays false.
                if (side && d < 35f && !b.EnemyKnown)
                {
                    b.enemy = side;
                    b.enemySeenAt = Time.time - 3f;
                    b.enemyLastSeen = b.heardAt;
                    b.enemyAcquiredAt = Time.time;
                }
            }
        }

        public bool Exposed(Vector3 point, float maxAge = 25f)
        {
            // True when any enemy this team saw within maxAge seconds, not heavily suppressed (0.6
            // or less), between 0.5 and 160 m from the point, has a clear line from his current
            // head to it.
            foreach (var k in intel[Mathf.Clamp(Team, 0, 1)])
            {
                if (!k.Key || !k.Key.Alive || Time.time - k.Value.at > maxAge) { continue; }
                if (k.Key.Suppression > 0.6f) { continue; }
                Vector3 eye = k.Key.target.Body.Head.Body.position;
                Vector3 d = point - eye;
                float dist = d.magnitude;
                if (dist > 160f || dist < 0.5f) { continue; }
                // The ray stops 0.4 m short, so whatever stands at the point does not block its
                // own line.
                if (!Physics.Raycast(eye, d / dist, dist - 0.4f, -261, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool KnownEnemyNear(int team, Vector3 at, float range, out Vector3 where)
        {
            where = default;
            // The best distance starts at range, so only sightings nearer than range and newer
            // than 25 s count; where is the nearest of them and stays default when none is found.
            float best = range;
            foreach (KeyValuePair<WEBrain, (Vector3 pos, float at)> k in intel[Mathf.Clamp(team, 0, 1)])
            {
                if (!k.Key || !k.Key.Alive || k.Key.Team == team || Time.time - k.Value.at > 25f) { continue; }
                float dist = Flat(k.Value.pos - at).magnitude;
                if (dist < best) { best = dist; where = k.Value.pos; }
            }
            return best < range;
        }

        // ------------------------------------------------------------------ modes

        private void Idle(ref WEOrders o)
        {
            // Patrol, and any mode without its own handler, just stands at low ready and tops up
            // the magazine.
            o.Carry = WECarry.LowReady;
            TopUp();
        }

        private void Alert(ref WEOrders o)
        {
            o.Carry = WECarry.HighReady;
            o.Face = true;
            o.FaceTo = heardAt + Vector3.up * 1.2f;
            o.Crouch = 0.5f;
            // A man with a post does not wander toward the sound: he goes back to it.
            if (HasHome)
            {
                float fromHome = Flat(HomeBase - Here).magnitude;
                // With HoldRadius 10 he heads back beyond 14 m from home; with HoldRadius 1 the
                // floor of 6 m applies.
                if (fromHome > Mathf.Max(6f, HoldRadius + 4f))
                {
                    o.Speed = target.RunSpeed * 0.8f; o.Hunch = 0.35f; o.Crouch = 0f;
                    Steer(HomeBase, ref o);
                    o.Strafe = true;                 // face the noise while going
                }
            }
            TopUp();
        }

        private void Hold(ref WEOrders o)
        {
            o.Carry = WECarry.HighReady;
            o.Hunch = 0.15f;

            // Each man takes his own spot in the area, and shifts it now and then.
            if (!hasHoldSpot || Time.time >= holdShiftAt || Flat(holdSpot - HomeBase).magnitude > HoldRadius + 6f)
            {
                // A new post is picked when there is none, when its 25–50 s timer runs out, or
                // when HomeBase has moved so that the post lies more than HoldRadius + 6 m from
                // it.
                hasHoldSpot = true;
                holdShiftAt = Time.time + Range(25f, 50f);
                holdSpot = PickPost(HomeBase, Mathf.Max(3f, HoldRadius));
            }

            // He watches the objective if he has one, else a point 20 m beyond home along his own
            // facing.
            Vector3 watch = HasObjective ? Objective : HomeBase + transform.forward * 20f;
            if (Flat(holdSpot - Here).magnitude > 0.9f)
            {
                o.Speed = target.RunSpeed * 0.75f; o.Hunch = 0.3f;
                Steer(holdSpot, ref o);
            }
            else
            {
                // At the post he faces the watch point and kneels lower behind low cover (0.85)
                // than elsewhere (0.55).
                o.Face = true; o.FaceTo = watch + Vector3.up * 1.2f;
                o.Crouch = cover && cover.Low ? 0.85f : 0.55f;
                TopUp();
            }
        }

        /// <summary>A post of his own near the area: cover that protects from what he watches,
        /// else a ditch, else a random spot on the navmesh.</summary>
        private Vector3 PickPost(Vector3 around, float radius)
        {
            // Releases any held cover first, so it can be chosen again or freed for others.
            LeaveCover();
            Vector3 watch = HasObjective ? Objective : around + transform.forward * 30f;
            WECover best = null;
            float bestScore = float.MaxValue;
            foreach (WECover c in WECover.All)
            {
                if (!c || (c.Occupant && c.Occupant != this)) { continue; }
                float from = Flat(c.Position - around).magnitude;
                if (from > radius || !c.Protects(watch)) { continue; }
                // Nearest free cover that protects wins, with up to 6 m of random score so that
                // men sharing an area spread over different covers.
                float score = from + Range(0f, 6f);
                if (score < bestScore) { bestScore = score; best = c; }
            }
            if (best) { TakeCover(best); return best.Position; }
            if (DitchPost(around, radius, out Vector3 inDitch)) { return inDitch; }

            Vector2 jit = UnityEngine.Random.insideUnitCircle * radius;
            // The fallback is a random point in the radius, snapped to the navmesh within 4 m, or
            // the centre itself if none is found.
            return NavMesh.SamplePosition(around + new Vector3(jit.x, 0f, jit.y), out NavMeshHit pt, 4f, -1) ? pt.position : around;
        }

        private void Advance(ref WEOrders o)
        {
            o.Carry = WECarry.HighReady;
            o.Hunch = 0.3f;

            if (GoingToCar)
            {
                // Heading to a car overrides bounding: he just runs to the objective.
                o.Speed = target.RunSpeed * 0.85f; o.Hunch = 0.25f;
                Steer(Objective, ref o);
                return;
            }

            Vector3 goal = Objective;
            if (Time.time - heardTime < 12f && Flat(heardAt - Here).magnitude < 60f)
            {
                goal = heardAt;                      // investigate the sound first
            }
            float dist = Flat(goal - Here).magnitude;

            if (bounding)
            {
                o.Speed = target.RunSpeed * 0.85f * PaceVar; o.Hunch = 0.4f;
                if (boundInDitch) { o.Speed = target.RunSpeed * 0.7f * PaceVar; o.Hunch = 0.5f; }
                Steer(boundTo, ref o);
                // A bound ends on arrival within 0.8 m or after 20 s.
                if (Flat(boundTo - Here).magnitude < 0.8f || modeTime > 20f)
                {
                    bounding = false;
                    // Pause after a bound: 0.4–1.2 s when storming, 0.3–1.2 s after a ditch bound,
                    // else 1.2–3.5 s.
                    pauseUntil = Time.time + (Storming ? Range(0.4f, 1.2f) : boundInDitch ? Range(0.3f, 1.2f) : Range(1.2f, 3.5f));
                    modeTime = 0f;
                }
                return;
            }

            o.Face = true; o.FaceTo = goal + Vector3.up * 1.2f;
            o.Crouch = cover && AtCover && cover.Low ? 0.85f : 0.5f;
            TopUp();

            if (Time.time < pauseUntil) { return; }
            // Within 6 m of the goal he waits 4–8 s between checks instead of bounding.
            if (dist < 6f) { pauseUntil = Time.time + Range(4f, 8f); return; }

            // Bound as a unit: only so many of the nearby mates move at once.
            int mates = 0, moving = 0;
            // mates counts every non-player fighter of his team within 40 m, himself included.
            // With 4 of them, (4 + 1) / 2 = 2, so he waits 0.8–2 s while 2 or more are bounding;
            // storming men and ditch bounds skip this.
            bool far = FarReady();
            Vector3 farHere = far ? Here : default;
            for (int i = 0; i < All.Count; i++)
            {
                WEBrain b = All[i];
                if (far && FarFrom(i, b, farHere, 40f)) { continue; }
                if (b.Team == Team && b.Alive && !b.PlayerControlled && b.Fighter
                    && Flat(b.Here - Here).magnitude <= 40f) { mates++; if (b.bounding) { moving++; } }
            }
            if (!Storming && !boundInDitch && moving >= Mathf.Max(1, (mates + 1) / 2)) { pauseUntil = Time.time + Range(0.8f, 2f); return; }

            LeaveCover();
            Vector3 ground = Flat(goal - Here).normalized;
            // Bound length of 8–18 m, never past the goal.
            float hop = Mathf.Min(Range(8f, 18f), dist);

            // In milsim a trench point along the path is preferred over cover when one qualifies.
            if (TrenchBound(goal, dist)) { return; }

            WECover best = null;
            float bestScore = float.MaxValue;
            foreach (WECover c in WECover.All)
            {
                if (!c || (c.Occupant && c.Occupant != this)) { continue; }
                Vector3 to = Flat(c.Position - Here);
                float forward = Vector3.Dot(to, ground);
                // Cover must lie 4 m to hop + 6 m ahead along the goal direction, no more than 8 m
                // to either side, and protect from the goal.
                if (forward < 4f || forward > hop + 6f) { continue; }
                if (Mathf.Abs(Vector3.Dot(to, Vector3.Cross(Vector3.up, ground))) > 8f) { continue; }
                if (!c.Protects(goal)) { continue; }
                // The cover whose forward distance is nearest the hop wins, with up to 3 m of
                // jitter.
                float score = Mathf.Abs(forward - hop) + Range(0f, 3f);
                if (score < bestScore) { bestScore = score; best = c; }
            }
            if (best)
            {
                TakeCover(best);
                boundTo = best.Position;
            }
            else if (!PathBound(goal, hop))
            {
                // With no cover and no milsim path point, he heads hop metres straight at the
                // goal, up to 3 m to either side, snapped to the navmesh within 4 m.
                Vector3 sideways = Vector3.Cross(Vector3.up, ground) * Range(-3f, 3f);
                Vector3 ahead = Here + ground * hop + sideways;
                boundTo = NavMesh.SamplePosition(ahead, out NavMeshHit pt, 4f, -1) ? pt.position : ahead;
            }
            // Every branch that reaches here starts a bound; clearing hasDestination makes
            // NextCorner plan to the new point at once.
            bounding = true;
            modeTime = 0f;
            hasDestination = false;
        }

        private void Fight(ref WEOrders o)
        {
            Vector3 shootAt = enemyLastSeen;
            bool eyed = EnemyVisible;
            float enemyDist = Flat(shootAt - Here).magnitude;

            o.Face = true; o.FaceTo = shootAt;
            o.Carry = WECarry.HighReady;
            o.Hunch = 0.3f;

            bool reloading = Reloading;

            // Every 3 s, if the enemy is over 12 m away and no held cover shields from him, he
            // looks for cover within 7 m (enemy under 25 m) or 14 m, and in milsim for a ditch.
            if (Time.time >= nextCoverLook)
            {
                nextCoverLook = Time.time + 3f;
                if (enemyDist > 12f && (!cover || !cover.Protects(shootAt)))
                {
                    WECover found = NearCover(shootAt, enemyDist < 25f ? 7f : 14f);
                    if (found)
                    {
                        LeaveCover();
                        TakeCover(found);
                        hasDitch = false;
                        SetStep(AlertStep.ToCover);
                    }
                    else if (!cover && Step != AlertStep.Search && DitchNear(shootAt, enemyDist < 25f ? 6f : 12f)) { SetStep(AlertStep.ToCover); }
                }
            }

            bool shootingOk = !reloading;

            if (Step == AlertStep.ToCover && cover)
            {
                if (AtCover) { SetStep(AlertStep.InCover); }
                else
                {
                    o.Speed = target.RunSpeed; o.Hunch = 0.45f;
                    Steer(cover.Position, ref o);
                    // On the way to cover he fires only at a seen enemy under 15 m, slowing to a
                    // strafing walk to do so.
                    shootingOk = eyed && enemyDist < 15f && !reloading;
                    if (shootingOk) { o.Strafe = true; o.Speed = target.WalkSpeed * 0.9f; }
                }
            }
            else if (Step == AlertStep.ToCover && hasDitch)
            {
                // A ditch run ends on arrival within 0.9 m or after 10 s in this step.
                if (Flat(ditch - Here).magnitude < 0.9f || stepTime > 10f)
                {
                    hasDitch = false;
                    SetStep(AlertStep.Hold);
                }
                else
                {
                    o.Speed = target.RunSpeed; o.Hunch = 0.5f;
                    Steer(ditch, ref o);
                    shootingOk = eyed && enemyDist < 15f && !reloading;
                    if (shootingOk) { o.Strafe = true; o.Speed = target.WalkSpeed * 0.9f; }
                }
            }
            else if (Step == AlertStep.ToCover)
            {
                SetStep(AlertStep.Hold);
            }

            if (Step == AlertStep.InCover && cover)
            {
                // He walks back if pushed off the cover spot.
                if (!AtCover) { Steer(cover.Position, ref o); }
                // Behind low cover he ducks to 0.9 while reloading or when suppression is over
                // 0.7, and cannot fire then; otherwise he kneels at 0.2. High cover is used
                // standing.
                bool ducking = cover.Low && (reloading || Suppression > 0.7f);
                o.Crouch = cover.Low ? (ducking ? 0.9f : 0.2f) : 0f;
                shootingOk = !ducking;
                if (!eyed && cover.Low) { TopUp(); }
            }
            if (Step == AlertStep.Hold)
            {
                // Holding in the open: crouch 0.6, or 0.9 when suppression is over 0.6.
                o.Crouch = Suppression > 0.6f ? 0.9f : 0.6f;
            }
            if (Step == AlertStep.Search)
            {
                // Search walks toward the last sighting and shoots only if the enemy shows, which
                // returns the step to Hold.
                o.Speed = target.WalkSpeed; o.Strafe = true;
                Steer(shootAt, ref o);
                shootingOk = eyed;
                if (eyed) { SetStep(AlertStep.Hold); }
                // Search ends after 15 s or within 3 m of the last sighting: the enemy is
                // forgotten and the man goes to Advance when attacking, else to Defend.
                if (stepTime > 15f || enemyDist < 3f) { enemy = null; Enter(Attacking ? Mode.Advance : Mode.Defend); return; }
            }

            // Only attackers start searching, after 5 s without a sighting; defenders stay where
            // they are.
            if (!eyed && Time.time - enemySeenAt > 5f && Attacking && Step != AlertStep.Search)
            {
                LeaveCover();
                SetStep(AlertStep.Search);
            }
            // After 2 s unseen he may lob a grenade at the last known spot; a throw ends this
            // step's fight logic.
            if (!eyed && Time.time - enemySeenAt > 2f && TryGrenade(shootAt)) { return; }

            if (shootingOk && target.Armed)
            {
                o.Carry = WECarry.Aim;
                // Standing still with a long gun, he looks for something to rest it on.
                if (!o.Move && !target.Rifle.Pistol) { RestOn(Flat(o.FaceTo - Here), ref o, false); }

                // A gunner keeps firing at where the enemy was for longer.
                float settleFor = Duty == Role.Gunner ? 6f : 1.5f;
                if (eyed || Time.time - enemySeenAt < settleFor)
                {
                    // Blind fire gets 2.5° of extra error on top of AimWithError's own.
                    Vector3 point = AimWithError(AimPoint(eyed), eyed ? 0f : 2.5f);
                    o.FaceTo = point;
                    Shoot(point);
                }

                // Just fired into a wall between him and the aim: stand up to clear it.
                if (Time.time - lastBlocked < 0.5f) { o.Crouch = 0f; }
            }
        }

        private WECover NearCover(Vector3 foe, float radius)
        {
            WECover best = null;
            float bestScore = float.MaxValue;
            Vector3 here = Here;
            Vector3 toFoe = Flat(foe - here).normalized;
            // Only free cover within the radius that protects from the foe and lies at least 8 m
            // from him is scored.
            foreach (WECover c in WECover.All)
            {
                if (!c || (c.Occupant && c.Occupant != this)) { continue; }
                Vector3 to = Flat(c.Position - here);
                float d = to.magnitude;
                if (d > radius || !c.Protects(foe)) { continue; }
                if (Flat(c.Position - foe).magnitude < 8f) { continue; }
                // Lowest score wins: distance + 1.1 × the part toward the foe + 3 × the height
                // difference. Cover 6 m away, 3 m of it toward him and 0.5 m higher, scores 6 +
                // 3.3 + 1.5 = 10.8.
                float score = d + Mathf.Max(0f, Vector3.Dot(to, toFoe)) * 1.1f + Mathf.Abs(c.Position.y - here.y) * 3f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

        private void TakeCover(WECover c)
        {
            // Setting Occupant claims the cover, so the other searches skip it; only LeaveCover
            // from the same brain frees it.
            cover = c;
            c.Occupant = this;
        }

        private void LeaveCover()
        {
            // Frees the claim only if it is still his, then forgets the cover either way.
            if (cover && cover.Occupant == this) { cover.Occupant = null; }
            cover = null;
        }

        // ------------------------------------------------------------------ aim and fire

        private Vector3 AimPoint(bool visible)
        {
            // An unseen enemy is aimed at his last seen chest point; a seen one at the live part
            // that was visible.
            if (!visible || !enemy || !enemy.target || !enemy.target.Body)
            {
                return enemyLastSeen;
            }
            WESkeleton body = enemy.target.Body;
            if (enemyPart == 0) { return body.Head.Body.position; }
            if (enemyPart == 2) { return body.Pelvis.Body.position; }
            return body.Chest.Body.position;
        }

        private Vector3 AimWithError(Vector3 point, float extra)
        {
            // Movement term: 0 standing, 1 at 1.5 m/s or more, worth up to 2.2°.
            float moving = Mathf.Clamp01(Flat(target.Body.PelvisVelocity).magnitude / 1.5f);
            // Range term: 0 up to 60 m, 1 at 260 m or more; a sniper feels 40% of it.
            float far = Mathf.Clamp01((Vector3.Distance(point, Here) - 60f) / 200f) * (Duty == Role.Sniper ? 0.4f : 1f);
            // Settling decays from 3.5° × OffAim to 0 over AimSettle × Skill × OffSettle × (1 +
            // 1.5 × range term) seconds since the target was acquired: with AimSettle 0.9 at short
            // range and factors of 1, 1.75° is left after 0.45 s.
            float settle = Mathf.Lerp(3.5f * OffAim, 0f, (Time.time - enemyAcquiredAt) / (AimSettle * Skill(false) * OffSettle * (1f + far * 1.5f)));
            // Total error in degrees is the sum of the base, settle, movement, suppression,
            // blind-fire and range terms, cut to 60% while the gun is rested.
            float error = (Accuracy * Skill(true) * OffAim + settle + moving * 2.2f + Suppression * 2f * OffAim + extra + far * 1.1f)
                * (target.Armed && target.Rifle.Rested ? 0.6f : 1f);
            if (Time.time >= nextAimDrift)
            {
                // A new random goal within that error is drawn every 0.25–0.6 s.
                nextAimDrift = Time.time + Range(0.25f, 0.6f);
                aimErrorGoal = UnityEngine.Random.insideUnitCircle * error;
            }
            // The offset drifts toward the goal at (2.5 × error + 1) degrees per second, so the
            // aim wanders rather than jumps.
            aimError = Vector2.MoveTowards(aimError, aimErrorGoal, Time.fixedDeltaTime * (error * 2.5f + 1f));
            Vector3 to = point - target.Body.Head.Body.position;
            float dist = to.magnitude;
            if (dist < 0.5f) { return point; }
            Vector3 right = Vector3.Cross(Vector3.up, to).normalized;
            Vector3 up = Vector3.Cross(to / dist, right);
            // Angles become an offset at the target's distance: 1° right at 100 m moves the point
            // about 1.75 m.
            return point + (right * Mathf.Tan(aimError.x * Mathf.Deg2Rad) + up * Mathf.Tan(aimError.y * Mathf.Deg2Rad)) * dist;
        }

        private void TopUp()
        {
            // Skipped while an enemy is in view, and for launchers or guns whose count is still
            // unknown (-1).
            if (!target.Armed || Reloading || EnemyVisible) { return; }
            WEGun g = target.Rifle;
            if (g.Launcher || g.Rounds < 0) { return; }
            // Integer division: a 30-round magazine reloads at 9 rounds or fewer, since 30 / 3 =
            // 10.
            if (g.Rounds < g.Def.Magazine / 3) { Reload(); }
        }

        private bool TryGrenade(Vector3 foe)
        {
            // No throw while the hands are busy or the body is not walking.
            if (Grenades <= 0 || Time.time < nextGrenadeLook
                || target.Throwing || Switching || Reloading || target.Phase != WEBodyPhase.Walking)
            {
                return false;
            }

            // Set before the checks below, so a failed look still waits 2–4 s.
            nextGrenadeLook = Time.time + Range(2f, 4f);

            float dist = Flat(foe - Here).magnitude;
            // Only between 10 and 30 m, and then only on a 35% roll.
            if (dist < 10f || dist > 30f || Range(0f, 1f) > 0.35f) { return false; }
            foreach (WEBrain b in All)
            {
                // No throw when any living teammate is within 10 m of the target spot.
                if (b && b != this && b.Team == Team && b.Alive && Flat(b.Here - foe).magnitude < 10f) { return false; }
            }

            // The arc must be clear both ways over its top.
            Vector3 eye = target.Body.Head.Body.position;
            // The apex sits above the midpoint by 0.28 × distance + 1 m: 6.6 m for a 20 m throw;
            // both halves of the arc must be clear.
            Vector3 apex = (eye + foe) * 0.5f + Vector3.up * (dist * 0.28f + 1f);
            if (Physics.Linecast(eye, apex, -261, QueryTriggerInteraction.Ignore)
                || Physics.Linecast(apex, foe + Vector3.up * 0.6f, -261, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            ThrowGrenade(foe, false);
            // After a throw, the next look waits 15–25 s.
            nextGrenadeLook = Time.time + Range(15f, 25f);
            return true;
        }

        // ------------------------------------------------------------------ rifle on the ground

        private bool CanRetrieve()
        {
            WEGun g = target.Rifle;
            // Only a rifle that is down (neither held nor stowed), when the man can hold one and
            // has not given up on it recently.
            if (!g || g.Held || g.Stowed || Time.time < giveUpRifleUntil || !target.CanHoldRifle) { return false; }
            if (Current == Mode.Retrieve) { return true; }
            // Only a rifle that has come to rest within 12 m is fetched; once Retrieve has
            // started, it keeps going until it succeeds or gives up.
            if (g.Settled) { return Flat(g.transform.position - Here).magnitude < 12f; }
            return false;
        }

        private void Retrieve(ref WEOrders o)
        {
            WEGun g = target.Rifle;
            o.Carry = WECarry.Loose;
            // Runs for it while an enemy is known, else walks.
            o.Speed = EnemyKnown ? target.RunSpeed * 0.8f : target.WalkSpeed;
            Vector3 p = g.transform.position;
            Vector3 d = Flat(p - Here);
            float dist = d.magnitude;
            if (dist > 0.38f && !target.PickingUp)
            {
                // Steers to a point 0.12 m short of the rifle, on his side of it.
                Steer(p - (dist > 0.01f ? d / dist : Vector3.zero) * 0.12f, ref o);
                o.Hunch = 0.3f;
            }
            else
            {
                o.Face = true; o.FaceTo = p;
                // Starts a pick-up only when walking, facing the rifle within 35°, and at most
                // every 3.5 s.
                if (!target.PickingUp && target.Phase == WEBodyPhase.Walking
                    && Vector3.Angle(Flat(target.Body.Pelvis.transform.forward), d) < 35f
                    && Time.time >= nextPickup)
                {
                    target.PickUp(p);
                    nextPickup = Time.time + 3.5f;
                }
            }

            Vector3 hand = target.Body.Hands[1].Body.position;
            // The rifle is taken once the right hand is within 0.45 m flat of it, and either not
            // higher above it than PickupReach or with the pelvis below 0.62 m.
            if (target.PickingUp && Flat(hand - p).magnitude < 0.45f && (hand.y - p.y < PickupReach || target.PelvisHeight < 0.62f))
            {
                g.Restore(true);
                Enter(Mode.Patrol);
                return;
            }

            // A rifle it cannot reach is given up for a while.
            if (modeTime > 14f)
            {
                // After 14 s without success, the rifle is left alone for 25 s.
                giveUpRifleUntil = Time.time + 25f;
                Enter(Mode.Patrol);
            }
        }

        // ------------------------------------------------------------------ movement

        /// <summary>Steer along the navigation mesh rather than at the goal.</summary>
        private void Steer(Vector3 goal, ref WEOrders o)
        {
            // Every mode moves through here, so all bot movement follows navmesh corners.
            o.Move = true;
            o.MoveTo = NextCorner(goal);
        }

        private Vector3 NextCorner(Vector3 goal)
        {
            Vector3 me = Here;
            // Replans when the goal moves more than 2 m (4 squared) or the 1.2–2 s timer runs out.
            bool repath = !hasDestination || (goal - destination).sqrMagnitude > 4f || Time.time >= repathAt;
            if (repath)
            {
                hasDestination = true;
                destination = goal;
                repathAt = Time.time + Range(1.2f, 2f);
                cornerCount = 0;
                corner = 0;
                // The start is snapped within 1.5 m and the goal within 2.5 m; if either snap or
                // the plan fails, cornerCount stays 0.
                if (NavMesh.SamplePosition(me, out NavMeshHit start, 1.5f, -1) && NavMesh.SamplePosition(goal, out NavMeshHit end, 2.5f, -1)
                    && NavMesh.CalculatePath(start.position, end.position, -1, path)
                    && path.status != NavMeshPathStatus.PathInvalid)
                {
                    cornerCount = path.GetCornersNonAlloc(corners);
                    // Corner 0 is the start point itself, so walking begins at corner 1.
                    corner = cornerCount > 1 ? 1 : 0;
                }
            }
            // Without a path, he heads straight for the goal.
            if (cornerCount == 0) { return goal; }
            // Corners within 0.5 m are passed, but the last corner is never skipped.
            while (corner < cornerCount - 1 && Flat(corners[corner] - me).magnitude < 0.5f) { corner++; }
            if (corner < cornerCount - 1)
            {
                Vector3 d = Flat(corners[corner] - me);
                float len = d.magnitude;
                // When the next intermediate corner is closer than 2.5 m, the target is pushed 2.5
                // m out in its direction: a corner 1 m ahead gives a target 2.5 m away in the same
                // direction.
                if (len > 0.01f && len < 2.5f) { return me + d / len * 2.5f; }
            }
            return corners[corner];
        }

        /// <summary>Vaulting, getting unstuck, and keeping apart from other men on the way.</summary>
        private void Avoid(ref WEOrders o)
        {
            // Keeps his move target from ending in a wall or another man: it may trigger a vault,
            // a stuck escape or a sideways push, and only rewrites MoveTo.
            Vector3 me = Here;
            Vector3 ahead = Flat(o.MoveTo - me);
            float range = ahead.magnitude;
            if (range < 0.05f) { return; }
            Vector3 dir = ahead / range;

            // The vault probe runs at most every 0.3 s, and only for a walking body not already
            // mid-move.
            if (Time.time >= nextVault && o.Speed > 0.5f && target.Phase == WEBodyPhase.Walking && target.Moving == WESoldierBody.MoveKind.None)
            {
                nextVault = Time.time + 0.3f;
                WESoldierBody.MoveKind kind = target.Probe(dir, out Vector3 _, out Vector3 _, out Vector3 landing, out Collider _);
                bool stuck = stuckSince >= 0f && Time.time - stuckSince > 1.2f;
                // The landing must fall at least 0.6 m short of the move target; a climb is
                // allowed only after 1.2 s stuck.
                if (Flat(landing - me).magnitude < range - 0.6f
                    && (kind == WESoldierBody.MoveKind.Vault || (kind == WESoldierBody.MoveKind.Climb && stuck))
                    && target.TryMove(dir, false))
                {
                    stuckSince = -1f;
                    return;
                }
            }
            // While an escape runs, he walks 1.5 m along the escape direction.
            if (Time.time < unstuckUntil) { o.MoveTo = me + unstuckDir * 1.5f; return; }

            // Moving more than 0.35 m from stuckFrom restarts the timer; staying within it for 2 s
            // while walking at a speed over 0.3 counts as stuck.
            if (stuckSince < 0f || Flat(me - stuckFrom).magnitude > 0.35f)
            {
                stuckFrom = me;
                stuckSince = Time.time;
            }
            else if (Time.time - stuckSince > 2f && o.Speed > 0.3f && target.Phase == WEBodyPhase.Walking)
            {
                // A stuck event within 14 s and 3 m of the last one adds to the count; anything
                // else restarts it at 1.
                if (Time.time - lastStuckAt < 14f && Flat(me - lastStuckPos).magnitude < 3f) { stuckCount++; }
                else { stuckCount = 1; }
                lastStuckAt = Time.time;
                lastStuckPos = me;

                // Stuck over and over in the same place: put the body somewhere free behind him.
                if (stuckCount >= 5 && !PlayerControlled && !WENet.IsClient && target.Body != null
                    && NavMesh.SamplePosition(me - dir * 2.5f + Flat(UnityEngine.Random.insideUnitSphere) * 1.5f, out NavMeshHit free, 3f, -1)
                    && Flat(free.position - me).magnitude > 1f)
                {
                    // Every bone rigidbody and transform moves by the same shift, lifted 0.05 m,
                    // with velocities zeroed, so the body keeps its shape at the free spot found
                    // about 2.5 m behind him.
                    Vector3 shift = free.position - me;
                    shift.y += 0.05f;
                    foreach (WEBone part in target.Body.Parts)
                    {
                        if (part && part.Body)
                        {
                            part.Body.position += shift;
                            part.transform.position += shift;
                            part.Body.velocity = Vector3.zero;
                        }
                    }
                    stuckCount = 0;
                }
                // Under 3 events he sidesteps left or right at random, leaning slightly back, for
                // 0.8–1.4 s; from 3 on he backs straight away for 1.6–2.2 s.
                unstuckDir = stuckCount < 3
                    ? (Vector3.Cross(Vector3.up, dir) * (Range(0f, 1f) < 0.5f ? 1f : -1f) - dir * 0.4f).normalized
                    : -dir;
                unstuckUntil = Time.time + (stuckCount >= 3 ? Range(1.6f, 2.2f) : Range(0.8f, 1.4f));
                stuckSince = -1f;
                // Forces a fresh path once the escape ends.
                hasDestination = false;
                return;
            }

            Vector3 push = Vector3.zero;
            bool far = FarReady();
            for (int i = 0; i < All.Count; i++)
            {
                WEBrain other = All[i];
                // The snapshot lets men clearly beyond PersonalSpace be skipped without further
                // tests.
                if (far && FarFrom(i, other, me, PersonalSpace)) { continue; }
                if (other == this || !other || !other.target || !other.target.Body || !other.Alive) { continue; }
                Vector3 away = Flat(me - other.Here);
                float d = away.magnitude;
                // Men beyond PersonalSpace, right on top of him, or behind him are skipped; a dot
                // under -0.3 puts the other more than about 107° from the heading.
                if (d > PersonalSpace || d < 0.01f || Vector3.Dot(-away / d, dir) < -0.3f) { continue; }
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                if (Vector3.Dot(side, away) < 0f) { side = -side; }
                // Each close man adds a small push away and a larger one toward the side he
                // already stands on, weighted by depth: with PersonalSpace 1.5 and a man 0.75 m
                // away, the weight is 0.5.
                push += (away / d * 0.4f + side * 0.9f) * ((PersonalSpace - d) / PersonalSpace);
            }
            if (push.sqrMagnitude > 0.0001f)
            {
                // The heading turns at most 45° toward the pushed direction, and the target is
                // placed 0.6–2 m out along it.
                Vector3 bent = Vector3.RotateTowards(dir, (dir + Vector3.ClampMagnitude(push, 1.2f)).normalized, Mathf.PI / 4f, 0f);
                o.MoveTo = me + bent * Mathf.Clamp(range, 0.6f, 2f);
            }
        }

        // ------------------------------------------------------------------ weapons

        private bool Switching => Time.time < switchUntil;

        public void Equip(string primary, string pistol, int grenades)
        {
            // Makes the first rifle found the Primary and puts it in hand, then loads names,
            // sidearm, grenades and spare ammunition.
            if (!target) { target = GetComponent<WESoldierBody>(); }
            if (!target || !target.Rifle) { return; }
            if (!Primary) { Primary = target.Rifle; }
            if (target.Rifle != Primary)
            {
                if (target.Rifle && target.Rifle.Held) { target.Rifle.Stow(); }
                if (Primary.Stowed) { Primary.Unstow(); }
                target.Rifle = Primary;
            }
            // Unknown primary names fall back to "ak74"; the sidearm falls back to "colt1911" when
            // its name is missing or not a pistol, and none is made if that is not a pistol
            // either.
            Primary.SetWeapon(WEWeaponList.GetOr(primary, "ak74"));
            // Any old sidearm is destroyed and rebuilt as a stowed child of the body.
            if (Sidearm) { Destroy(Sidearm.gameObject); }
            Sidearm = null;
            WEWeaponDef side = WEWeaponList.Get(pistol);
            if (side == null || !side.Pistol) { side = WEWeaponList.Get("colt1911"); }
            if (side != null && side.Pistol)
            {
                GameObject holder = new GameObject("Sidearm");
                holder.transform.SetParent(target.transform, false);
                Sidearm = holder.AddComponent<WEGun>();
                Sidearm.Owner = target;
                Sidearm.SetWeapon(side);
                Sidearm.Stow();
            }
            // Grenades are clamped to 0..5 and issued count reset to match.
            Grenades = GrenadesIssued = Mathf.Clamp(grenades, 0, 5);
            // The first issue of grenades also brings one smoke; later calls leave smokes alone.
            if (SmokesIssued == 0 && grenades > 0) { Smokes = SmokesIssued = 1; }
            // Spare ammunition is refilled to five of the new primary's magazines.
            SpareRounds = Primary.Def.Magazine * SpareMagazines;
        }

        public void EquipLauncher(int grenades = 5)
        {
            if (!target) { target = GetComponent<WESoldierBody>(); }
            // The launcher is made once and kept stowed; later calls only reset the rocket count.
            WEWeaponDef def = WEWeaponList.Get("rpg7");
            if (def == null || !target) { return; }
            if (!Launcher)
            {
                GameObject holder = new GameObject("Launcher");
                holder.transform.SetParent(target.transform, false);
                Launcher = holder.AddComponent<WEGun>();
                Launcher.Owner = target;
                Launcher.SetWeapon(def);
                Launcher.Stow();
            }
            // Spares are one fewer than the number passed: 5 gives 4 spares, and RocketsLeft adds
            // one back while the tube is loaded.
            Rockets = Mathf.Max(0, grenades - 1);
        }

        public void SwitchWeapon(int slot)
        {
            // Slot 2 is the launcher, 1 the sidearm, any other value the primary; a slot with no
            // gun does nothing.
            WEGun want = slot == 2 ? Launcher : slot == 1 ? Sidearm : Primary;
            if (!want) { return; }
            if (target.Rifle == want)
            {
                // Asking for the gun already in hand clears any queue, draws it if stowed and
                // stows every other held gun.
                queuedSlot = -1;
                if (want.Stowed && !Switching)
                {
                    want.Unstow();
                    switchUntil = nextShot = Time.time + 0.55f;
                }
                foreach (WEGun other in new WEGun[] { Primary, Sidearm, Launcher })
                {
                    if (other && other != want && other.Held) { other.Stow(); }
                }
                return;
            }
            // While switching, throwing or reloading, the request waits up to 3 s.
            if (Switching || target.Throwing || Reloading)
            {
                queuedSlot = slot;
                queuedUntil = Time.time + 3f;
                return;
            }
            // A gun that is neither current nor stowed cannot be drawn.
            if (!want.Stowed) { return; }
            queuedSlot = -1;
            WEGun current = target.Rifle;
            // An empty launcher is thrown away rather than stowed.
            if (current && current == Launcher && RocketsLeft <= 0) { ThrowAwayLauncher(); }
            else if (current && current.Held) { current.Stow(); }
            foreach (WEGun other in new WEGun[] { Primary, Sidearm, Launcher })
            {
                if (other && other != want && other.Held) { other.Stow(); }
            }
            want.Unstow();
            target.Rifle = want;
            // Switching blocks firing for 0.55 s and ends any burst.
            switchUntil = nextShot = Time.time + 0.55f;
            burstLeft = 0;
        }

        private void Reload()
        {
            WEGun g = target.Rifle;
            // Launchers reload only when the tube is his own, empty, and a spare rocket is left;
            // the rocket is spent and the tube refilled at once.
            if (Reloading || !g) { return; }
            if (g.Launcher)
            {
                if (g != Launcher || Rockets <= 0 || g.Loaded > 0) { return; }
                Rockets--;
            }
            if (!g.Launcher)
            {
                if (SpareRounds < 0) { SpareRounds = SpareFull; }
                // Only players are refused for an empty pouch; bots reload regardless.
                if (PlayerControlled && SpareRounds <= 0)
                {
                    Notice("No magazines left - take some at a supply crate");
                    return;
                }
            }
            // Duration comes from the weapon and the rounds still loaded.
            float duration = g.Def.ReloadFor(g.Loaded);
            reloadUntil = Time.time + duration;
            // A rifle's rounds arrive when the timer ends, in FinishReload.
            if (g.Launcher) { g.Refill(); }
            else { fillPending = true; }
            burstLeft = 0;
            g.BeginReload(duration);
        }

        private void FinishReload()
        {
            // Runs once, the first step after a rifle reload's timer ends.
            if (!fillPending || Reloading) { return; }
            fillPending = false;
            WEGun g = target.Rifle;
            if (!g || g.Launcher) { return; }
            int magazine = g.Def.Magazine;
            int rounds = g.Rounds < 0 ? magazine : g.Rounds;
            int missing = Mathf.Max(0, magazine - rounds);
            if (SpareRounds < 0) { SpareRounds = SpareFull; }
            // A player takes only what he carries: a 30-round magazine with 12 in it is missing
            // 18; with 10 spare he ends at 22 and 0 spare. Bots fill fully and keep their spare
            // count unchanged.
            int taken = PlayerControlled ? Mathf.Min(missing, SpareRounds) : missing;
            g.Rounds = rounds + taken;
            if (PlayerControlled) { SpareRounds -= taken; }
        }

        private bool MuzzleBlocked(Vector3 from, Vector3 dir, float reach)
        {
            // Any solid, non-trigger collider that is not a body part and not part of his own
            // object blocks the muzzle.
            foreach (RaycastHit hit in Physics.RaycastAll(from, dir, reach, -5, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider && !hit.collider.isTrigger && !WEShotQuery.ZoneOf(hit.collider) && !hit.collider.transform.IsChildOf(transform))
                {
                    return true;
                }
            }
            return false;
        }

        private void Shoot(Vector3 aimPoint)
        {
            WECombat combat = WECombat.Instance;
            // Nothing fires while reloading or before nextShot.
            if (!combat || !target.Armed || Reloading || Time.time < nextShot) { return; }
            WEGun gun = target.Rifle;
            WEWeaponDef def = gun.Def;
            // Launchers fire only through FireRocket, and only for a player.
            if (gun.Launcher)
            {
                if (PlayerControlled) { FireRocket(aimPoint); }
                return;
            }
            // An uncounted magazine (-1) is taken as full.
            if (gun.Rounds < 0) { gun.Rounds = def.Magazine; }
            if (gun.Rounds == 0) { Reload(); return; }

            Vector3 muzzle = gun.Muzzle;
            Vector3 dir = aimPoint - muzzle;
            float dist = Mathf.Max(0.01f, dir.magnitude);
            dir /= dist;
            bool player = PlayerControlled;
            bool sighted = player && Input.Aim && Input.FirstPerson;
            Vector3 line = sighted ? gun.SightLine : gun.Bore;
            float off = Vector3.Angle(line, dir);
            if (player)
            {
                // A player's shot is refused when the gun points more than 35° away from the aim.
                if (off > 35f) { return; }
            }
            else
            {
                if (burstLeft <= 0)
                {
                    // A bot opens a burst only after its rest, with the gun within max(3°,
                    // atan(0.45 m / distance)) of the aim: about 24° at 1 m, and 3° from about 8.6
                    // m on.
                    if (Time.time < burstRestUntil || off > Mathf.Max(3f, Mathf.Atan(0.45f / Mathf.Max(1f, dist)) * Mathf.Rad2Deg)) { return; }
                    // In milsim, a new target is not fired on before the first-shot delay.
                    if (FirstShotWait()) { return; }
                    // During a burst, swinging more than 18° off the aim ends it.
                    burstLeft = BurstFor(def);
                }
                else if (off > 18f) { burstLeft = 0; return; }
                // A teammate in the way ends the burst and rests 0.4 s; a wall near the firer ends
                // it too.
                if (FriendInLine(muzzle, dir, dist)) { burstLeft = 0; burstRestUntil = Time.time + 0.4f; return; }
                if (WallInLine(muzzle, dir, dist)) { burstLeft = 0; return; }
            }

            // Random spread in a circle of radius tan(Dispersion / 120 degrees), scaled by 0.3 for
            // a sighted player.
            Vector2 spread = UnityEngine.Random.insideUnitCircle * Mathf.Tan(def.Dispersion / 120f * Mathf.Deg2Rad) * (sighted ? 0.3f : 1f);
            Vector3 right = Vector3.Cross(Vector3.up, line).normalized;
            Vector3 up = Vector3.Cross(line, right);
            // A player's shot goes toward the aim point; a bot's goes along the gun's actual line,
            // so its pose and drift matter.
            Vector3 shot = ((player ? dir : line) + right * spread.x + up * spread.y).normalized;
            if (!player)
            {
                float range = Mathf.Max(10f, dist);
                // Bots lift the shot by atan(drop / range) to offset bullet drop, with range at
                // least 10 m.
                shot = Quaternion.AngleAxis(-Mathf.Atan(def.Drop(range) / range) * Mathf.Rad2Deg, right) * shot;
            }
            combat.Report(muzzle, def, target);
            // A tracer when ShotsFired % TracerEvery equals TracerEvery − 1: with 3, on counts 2,
            // 5, 8.
            bool tracer = def.TracerEvery > 0 && gun.ShotsFired % def.TracerEvery == def.TracerEvery - 1;
            Vector3 inherit = target.Body.PelvisVelocity;
            Vector3 from = muzzle;

            // A player whose muzzle is blocked right in front fires from the eye instead.
            if (player && target.Body && target.Body.Head)
            {
                // The player's view eye is used only while it is fresh and close to the head.
                Vector3 headEye = target.Body.Head.transform.position + Vector3.up * 0.05f;
                Vector3 eye = Time.time - ViewEyeAt < 0.5f && (ViewEye - headEye).sqrMagnitude < 0.45f * 0.45f && ViewEye.y < headEye.y + 0.12f
                    ? ViewEye : headEye;
                // Checks up to 15 m and at least 1.5 m, stopping 1 m short of the aim point.
                float reach = Mathf.Min(15f, Mathf.Max(1.5f, (aimPoint - muzzle).magnitude - 1f));
                // Only when the muzzle's path is blocked and the eye's path is not does the shot
                // start 0.25 m in front of the eye.
                if (MuzzleBlocked(muzzle, shot, reach) && !MuzzleBlocked(eye, (aimPoint - eye).normalized, reach))
                {
                    shot = ((aimPoint - eye).normalized + right * spread.x + up * spread.y).normalized;
                    from = eye + shot * 0.25f;
                }
            }
            if (target.Body && target.Body.Head)
            {
                Vector3 head = target.Body.Head.transform.position;
                Vector3 toFrom = from - head;
                // If the span from the head to the firing origin crosses something solid, the shot
                // starts at the head, so a muzzle pushed through a wall does not fire from its far
                // side.
                if (toFrom.sqrMagnitude > 0.0004f && MuzzleBlocked(head, toFrom.normalized, toFrom.magnitude)) { from = head; }
            }
            if (player) { WEBullets.NextZero = Vector3.Distance(from, aimPoint); }
            if (WEBullets.Instance) { WEWeapons.Shot(target, from, shot, def, tracer, inherit); }

            Vector3 flashAt = muzzle;
            Vector3 flashDir = shot;
            if (WEKinView.FlashPoint(gun, out Vector3 kinAt, out Vector3 kinDir)) { flashAt = kinAt; flashDir = kinDir; }
            bool silenced = false;
            // Any exception from the mod lookup leaves the shot unsilenced.
            try { silenced = WEMods.Silenced(this, def.Id); }
            catch { }
            // When WEVfx draws no flash, the other flash effect is drawn at the muzzle.
            if (!WEVfx.Muzzle(flashAt, flashDir, def, silenced) && WEShotFx.Instance)
            {
                WEShotFx.Instance.Flash(muzzle, shot, def.Flash, def.Suppressed);
            }
            gun.Fired(1f);
            if (WECasings.Instance) { WECasings.Instance.Eject(gun.EjectionPort, gun.transform, inherit, def); }
            // Recoil impulse on the right hand (back and up) and the chest (back), scaled by Kick,
            // 0.55 and the weapon's Recoil.
            float kick = Kick * 0.55f * def.Recoil;
            if (kick > 0f)
            {
                target.Body.Hands[1].Body.AddForce((-line * 1.2f + Vector3.up * 0.7f) * kick, ForceMode.Impulse);
                target.Body.Chest.Body.AddForce(-line * 0.4f * kick, ForceMode.Impulse);
            }
            LastShotTime = Time.time;
            if (player)
            {
                WENet.ShotFired(this);
                if (WENet.Active && WENet.IsHost) { WEAntiCheat.Fired(this, from, shot); }
            }
            // Bots add 0–10% to the weapon interval.
            nextShot = Time.time + def.Interval * (player ? 1f : Range(1f, 1.1f));
            if (!player)
            {
                burstLeft--;
                // Rest after a burst: a 0.5 s draw with suppression 0.5 and the milsim factor 1.6
                // gives 0.5 × 1.5 × 1.6 = 1.2 s.
                if (burstLeft <= 0) { burstRestUntil = Time.time + Range(BurstPause.x, BurstPause.y) * (1f + Suppression) * OffPause; }
                // A bot reloads the moment the magazine runs dry.
                if (gun.Rounds == 0) { Reload(); }
            }
        }

        private bool FriendInLine(Vector3 muzzle, Vector3 dir, float dist)
        {
            // Sweeps a 0.3 m sphere along the shot; a living teammate counts only if met more than
            // 0.5 m before the aim distance, so one right beside the target does not stop fire.
            int count = Physics.SphereCastNonAlloc(muzzle, 0.3f, dir, hits, dist, 256, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                WEBone bone = WEShotQuery.ZoneOf(hits[i].collider);
                if (!bone || bone.Owner == target.Body) { continue; }
                WEBrain brain = bone.Owner.GetComponent<WEBrain>();
                if (brain && brain.Team == Team && brain.Alive && hits[i].distance < dist - 0.5f) { return true; }
            }
            return false;
        }

        private bool WallInLine(Vector3 muzzle, Vector3 dir, float dist)
        {
            // Under 2.5 m nothing is treated as a wall.
            if (dist < 2.5f) { return false; }
            // The ray starts 0.35 m behind the muzzle and stops 2.2 m short of the aim, so cover
            // at the target does not count; a hit is stamped in lastBlocked, which makes Fight
            // stand him up.
            if (!Physics.Raycast(muzzle - dir * 0.35f, dir, dist + 0.35f - 2.2f, -261, QueryTriggerInteraction.Ignore)) { return false; }
            lastBlocked = Time.time;
            return true;
        }

        private void RestOn(Vector3 flatAim, ref WEOrders o, bool player)
        {
            // Pistols are never rested.
            if (!target.Armed || target.Rifle.Pistol) { return; }
            if (Time.time >= nextRestLook)
            {
                // The rest search runs every 0.4 s for bots and 0.1 s for the player; between
                // searches the last result is reused.
                nextRestLook = Time.time + (player ? 0.1f : 0.4f);
                restFound = WEGun.FindRest(target.Body.Chest.Body.position + Vector3.up * 0.17f, flatAim, target.GroundHeight, out restSeen);
            }
            // With no rest, a player's hand rest holds only if one was found within 0.4 s.
            if (!restFound) { if (player) { restingByHand = Time.time - lastRestSeen < 0.4f; } return; }
            lastRestSeen = Time.time;
            target.Rifle.Rest(restSeen);
            // Crouch brings the gun down to the rest: a rest 1.0 m above the ground gives (1.42 −
            // 1.12) / 0.3 = 1, full crouch; at 1.15 m, 0.5; at 1.3 m, 0, standing.
            o.Crouch = Mathf.Clamp01((target.GroundHeight + 1.42f - (restSeen.y + 0.12f)) / 0.3f);
        }

        // ------------------------------------------------------------------ grenades and rockets

        public void ThrowGrenade(Vector3 aim, bool human = false)
        {
            // A player's throw uses a smoke while any are left; bots throw frags only.
            bool smoke = human && Smokes > 0;
            if ((Grenades <= 0 && !smoke) || target.Throwing || Switching || target.Phase != WEBodyPhase.Walking) { return; }
            throwAt = aim;
            // If the body refuses the throw, nothing is spent.
            if (!target.BeginThrow(aim, LetGo)) { return; }
            throwingSmoke = smoke;
            if (smoke) { Smokes--; } else { Grenades--; }
            WEBoom.Throw(target.Body.Hands[1].Body.position);
            // The gun in hand is stowed for the throw, and GrenadeStep takes it out again
            // afterwards.
            stowedForThrow = target.Armed ? target.Rifle : null;
            if (stowedForThrow) { stowedForThrow.Stow(); }
            Transform hand = target.Body.Hands[1].transform;
            heldGrenade = smoke ? WEGrenade.SmokeModel(hand, true) : WEGrenade.Model(hand, true);
            heldGrenade.localPosition = new Vector3(0f, -0.065f, 0.035f);
            heldGrenade.localRotation = Quaternion.Euler(0f, 0f, 90f);
        }

        private void LetGo(Vector3 hand, Vector3 handVelocity)
        {
            // The model in hand is removed and its rotation passed on to the real grenade.
            Quaternion rotation = heldGrenade ? heldGrenade.rotation : Quaternion.identity;
            if (heldGrenade)
            {
                Destroy(heldGrenade.gameObject);
                heldGrenade = null;
            }
            Vector3 velocity;
            // A standing thrower aims: the direction to throwAt is raised 16°, with speed from 8.5
            // m/s up to 17 m/s at 32 m (12.75 m/s at 16 m), plus 60% of the body's velocity.
            if (target.Phase == WEBodyPhase.Walking && !target.Body.Dead)
            {
                Vector3 eye = target.Body.Head.Body.position;
                Vector3 to = throwAt - eye;
                float dist = Mathf.Max(1f, to.magnitude);
                Vector3 dir = to / dist;
                Vector3 axis = Vector3.Cross(Vector3.up, dir);
                if (axis.sqrMagnitude < 0.01f) { axis = target.Body.Chest.transform.right; }
                velocity = Quaternion.AngleAxis(-16f, axis.normalized) * dir * Mathf.Lerp(8.5f, 17f, Mathf.Clamp01(dist / 32f))
                    + target.Body.PelvisVelocity * 0.6f;
            }
            else
            {
                // A thrower who is down lets it fall with half the hand's velocity.
                velocity = handVelocity * 0.5f;
            }
            WEGrenade.Throw(target, hand, rotation, velocity, throwingSmoke);
        }

        private void GrenadeStep()
        {
            if (heldGrenade)
            {
                Transform pin = heldGrenade.Find("Pin");
                // The pin is shown until the throw is 24% done.
                if (pin) { pin.gameObject.SetActive(target.ThrowProgress < 0.24f); }
            }
            if (stowedForThrow && !target.Throwing)
            {
                // The gun comes out again only if it is still his current gun and he is walking.
                if (stowedForThrow.Stowed && target.Rifle == stowedForThrow && target.Phase == WEBodyPhase.Walking) { stowedForThrow.Unstow(); }
                stowedForThrow = null;
            }
            // A throw in progress keeps turning toward throwAt, which PlayerStep updates from the
            // aim.
            if (target.Throwing) { target.SteerThrow(throwAt); }
        }

        private void FireRocket(Vector3 aimPoint)
        {
            WEGun launcher = Launcher;
            // Fires only with his own launcher in hand and no reload or shot delay pending.
            if (!launcher || !OnLauncher || !launcher.Held || Reloading || Time.time < nextShot) { return; }
            // An empty tube reloads if a spare rocket is left; otherwise the player is told none
            // are left.
            if (launcher.Loaded <= 0)
            {
                if (Rockets > 0) { Reload(); return; }
                Notice("No RPG grenades left");
                return;
            }
            Vector3 seat = launcher.GrenadeSeat;
            Vector3 bore = launcher.Bore;
            Vector3 dir = bore;
            // Sighted: the direction is the sight line, pitched to hit a point 150 m out along the
            // same heading.
            if (Input.Aim && Input.FirstPerson)
            {
                dir = launcher.SightLine;
                Vector3 heading = Flat(dir).sqrMagnitude > 0.01f ? Flat(dir).normalized : Flat(target.Body.Chest.transform.forward).normalized;
                if (WERocket.Solve(seat, seat + heading * 150f, out Vector3 solved, out float _))
                {
                    // Pitch from the solved direction's vertical part, applied about the right
                    // axis on top of the sight line.
                    float pitch = -Mathf.Asin(Mathf.Clamp(solved.y, -1f, 1f)) * Mathf.Rad2Deg;
                    dir = Quaternion.AngleAxis(pitch, Vector3.Cross(Vector3.up, heading).normalized) * dir;
                }
            }
            else
            {
                Vector3 aim = aimPoint;
                float range = Flat(aim - seat).magnitude;
                // A far aim is pulled in to 320 m on the ground plane, along the same line: 400 m
                // becomes 320 m.
                if (range > 320f) { aim = seat + (aim - seat) * (320f / range); }
                // The solved direction is used if within 25° of the bore; otherwise it fires along
                // the bore, unless the aim is more than 35° off it.
                if (WERocket.Solve(seat, aim, out Vector3 solved, out float _) && Vector3.Angle(solved, bore) < 25f) { dir = solved; }
                else if (Vector3.Angle(bore, aimPoint - seat) > 35f) { return; }
            }
            Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 up = Vector3.Cross(dir, right);
            Vector2 spread = UnityEngine.Random.insideUnitCircle * Mathf.Tan(launcher.Def.Dispersion / 120f * Mathf.Deg2Rad);
            dir = (dir + right * spread.x + up * spread.y).normalized;
            WERocket.Fire(target, launcher.Kit, seat, dir, target.Body.PelvisVelocity);
            if (WECombat.Instance) { WECombat.Instance.Report(launcher.Muzzle, launcher.Def, target); }
            WERocketFx.Instance.Launch(launcher, target);
            launcher.Fired(1f);
            if (WEBattle.Instance) { WEBattle.Instance.Shake(launcher.Muzzle, 0.7f); }
            // Back-blast push on the chest against the bore.
            target.Body.Chest.Body.AddForce(-bore * 18f, ForceMode.Impulse);
            LastShotTime = Time.time;
            // One second between rockets.
            nextShot = Time.time + 1f;
        }

        private void LauncherStep()
        {
            if (!Launcher) { return; }
            // A launcher in hand that is neither held nor stowed has left his hands; he lets it go
            // and goes back to the primary.
            if (OnLauncher && !Launcher.Held && !Launcher.Stowed)
            {
                Launcher.Owner = null;
                Launcher = null;
                target.Rifle = Primary;
            }
        }

        private void ThrowAwayLauncher()
        {
            WEGun launcher = Launcher;
            if (!launcher) { return; }
            Launcher = null;
            if (launcher.Held || launcher.Stowed)
            {
                // Thrown to his right, slightly forward and up.
                launcher.Drop(Flat(target.Body.Chest.transform.right) * 2.2f + Flat(target.Body.Chest.transform.forward) * 0.6f + Vector3.up * 1.4f, false);
            }
            launcher.Owner = null;
            if (target.Rifle == launcher) { target.Rifle = Primary; }
        }

        // ------------------------------------------------------------------ the player

        private void PlayerStep(ref WEOrders o)
        {
            WEInput input = Input;
            // A forced kneel overrides all input.
            if (ForceKneel)
            {
                o.Crouch = 1f;
                o.Move = false;
                o.Lean = 0f;
                o.Strafe = true;
                o.Face = false;
                o.Carry = WECarry.LowReady;
                o.Speed = 0f;
                return;
            }
            bool shooting = input.Aim || input.Fire;
            o.Speed = input.Run ? target.RunSpeed : target.WalkSpeed;
            o.Face = true;
            o.FaceTo = input.AimPoint;
            // Aims when the aim key is held, or when firing in third person; sprints when running;
            // otherwise first-person or high-ready carry.
            if (shooting && (input.Aim || !input.FirstPerson)) { o.Carry = WECarry.Aim; }
            else if (input.Run) { o.Carry = WECarry.Sprint; }
            else { o.Carry = input.FirstPerson ? WECarry.FirstPerson : WECarry.HighReady; }
            // Strafes when shooting, or when armed or in first person and not running.
            if (shooting || ((target.Armed || input.FirstPerson) && !input.Run)) { o.Strafe = true; }
            // Shooting slows him to 60% of walk speed when aiming, 75% when only firing.
            if (shooting) { o.Speed = target.WalkSpeed * (input.Aim ? 0.6f : 0.75f); }
            o.Crouch = input.Crouch ? 0.9f : 0f;
            o.Hunch = input.Run ? 0.25f : 0f;
            o.Lean = input.Run ? 0f : Mathf.Clamp(input.Lean, -1f, 1f);

            // Hands up: the gun is stowed once and remembered, and he may still walk slowly.
            if (input.Surrender)
            {
                o.HandsUp = true;
                o.Lean = 0f;
                o.Crouch = 0f;
                o.Speed = target.WalkSpeed * 0.6f;
                o.Carry = WECarry.LowReady;
                if (target.Rifle && target.Rifle.Held && !target.Rifle.Stowed)
                {
                    target.Rifle.Stow();
                    surrenderStowed = target.Rifle;
                }
                if (input.Move.sqrMagnitude > 0.01f)
                {
                    o.Move = true;
                    o.MoveTo = Here + Flat(input.Move).normalized * 2.5f;
                }
                return;
            }
            // After surrender ends, the stowed gun comes back out if it is still his current one.
            if (surrenderStowed)
            {
                if (surrenderStowed.Stowed && target.Rifle == surrenderStowed) { surrenderStowed.Unstow(); }
                surrenderStowed = null;
            }
            if (input.Move.sqrMagnitude > 0.01f)
            {
                o.Move = true;
                o.MoveTo = Here + Flat(input.Move).normalized * 2.5f;
                if (!o.Strafe) { o.Face = false; }
            }
            // Reloads only when the magazine is not already full.
            if (input.Reload && target.Armed && Ammo < Magazine) { Reload(); }
            // Weapon keys count from 1: key 1 the primary, 2 the sidearm, 3 the launcher.
            if (input.Weapon > 0)
            {
                WeaponPickAt = Time.time;
                SwitchWeapon(input.Weapon - 1);
            }
            else if (queuedSlot >= 0 && (Time.time > queuedUntil || !Alive))
            {
                // A queued switch is dropped after its 3 s window or if he dies.
                queuedSlot = -1;
            }
            else if (queuedSlot >= 0 && !Switching && !target.Throwing && !Reloading)
            {
                // A queued switch is served as soon as he is free.
                SwitchWeapon(queuedSlot);
            }
            // A throw always targets the current aim point, and throwAt follows the aim while the
            // throw runs.
            if (input.Throw) { ThrowGrenade(input.AimPoint, true); }
            if (target.Throwing) { throwAt = input.AimPoint; }
            // Each new RestAt toggles the hand rest, or tells him why none is possible.
            if (input.RestAt > restHandled)
            {
                restHandled = input.RestAt;
                if (restingByHand) { restingByHand = false; }
                else if (target.Armed && !target.Rifle.Pistol
                    && WEGun.FindRest(target.Body.Chest.Body.position + Vector3.up * 0.17f, Flat(input.AimPoint - Here), target.GroundHeight, out Vector3 _))
                {
                    restingByHand = true;
                }
                else
                {
                    Notice(target.Armed && target.Rifle.Pistol ? "A pistol is not rested" : "Nothing to rest the weapon on here");
                }
            }
            if (restingByHand)
            {
                if (input.Move.sqrMagnitude > 0.01f || !target.Armed || target.Rifle.Pistol || target.Phase != WEBodyPhase.Walking) { restingByHand = false; }
                else { RestOn(Flat(input.AimPoint - Here), ref o, true); }
            }
            // A jump key opens a 0.35 s window of retries; WEBunker closes it.
            if (input.Jump && !WEBunker.On) { jumpWantedUntil = Time.time + 0.35f; }
            if (WEBunker.On) { jumpWantedUntil = 0f; }
            if (Time.time < jumpWantedUntil)
            {
                string why = LogJumps ? target.JumpWhy : null;
                bool jumped = target.TryMove(input.Move.sqrMagnitude > 0.01f ? Flat(input.Move) : Flat(target.Body.Chest.transform.forward), true);
                if (jumped) { jumpWantedUntil = 0f; }
                if (LogJumps && (jumped || input.Jump))
                {
                    Debug.Log("[WE] SERVEUR saut " + name + " : " + (jumped ? "OK " + target.MoveNow : "refusé (" + why + "), réessayé"));
                }
            }
            // Fires while the button is held, or within 0.35 s of an unserved tap, and only where
            // WEBunker allows.
            if (input.Fire || (TriggerPulled > pullServed && Time.time - TriggerPulled < 0.35f))
            {
                if (target.Armed && WEBunker.CanFire(Here)) { PullTrigger(input.AimPoint); }
            }
            WEGun rifle = target.Rifle;
            // A player may pick up his own dropped rifle within 1.4 m.
            if (input.PickUp && rifle && !rifle.Held && Flat(rifle.transform.position - Here).magnitude < 1.4f && target.CanHoldRifle)
            {
                target.PickUp(rifle.transform.position);
            }
            // A pick-up completes when the hand is within 0.5 m flat and low enough, or the pelvis
            // is low.
            if (rifle && !rifle.Held && target.PickingUp)
            {
                Vector3 hand = target.Body.Hands[1].Body.position;
                Vector3 at = rifle.transform.position;
                if (Flat(hand - at).magnitude < 0.5f && (hand.y - at.y < PickupReach || target.PelvisHeight < 0.62f))
                {
                    rifle.Restore(true);
                }
            }
        }

        private void PullTrigger(Vector3 aim)
        {
            WEWeaponDef def = target.Rifle.Def;
            // Full auto unless he chose semi and the weapon has it.
            if (def.Auto && (!SemiAuto || !def.Semi)) { Shoot(aim); return; }
            // In semi, each pull stamp yields one shot; it is marked served only if a shot
            // actually fired, so a pull during the shot delay retries for up to 0.35 s.
            if (TriggerPulled > pullServed && Time.time - TriggerPulled < 0.35f)
            {
                float before = LastShotTime;
                Shoot(aim);
                if (LastShotTime != before) { pullServed = TriggerPulled; }
            }
        }

        private void PlayerSupplies()
        {
            // Serves each new UseAt once, within 0.3 s of it, and only near a crate of his team
            // within 2.4 m.
            if (!(Input.UseAt > supplyServed) || Time.time - Input.UseAt >= 0.3f) { return; }
            if (!WEBaseCrate.Near(Team, Here, 2.4f)) { return; }
            supplyServed = Input.UseAt;
            string took = WEBaseCrate.Resupply(this);
            Notice(took.Length > 0 ? "Supplies: took " + took : "Nothing here you are short of");
        }

        public void SendForSupplies() { }

        private void Notice(string text)
        {
            // Only a player gets notices.
            if (PlayerControlled && WEBattle.Instance) { WEBattle.Instance.Notice?.Invoke(text); }
        }

        // ------------------------------------------------------------------ drones

        /// <summary>Where to send a drone: the nearest known enemy further than 25 m,
        /// else a sound heard lately, else the objective if it is not too far.</summary>
        public bool DroneArea(out Vector3 area)
        {
            // Looks at this team's sightings newer than 20 s: farther than 25 m (625 squared) and
            // within 320 m, nearest first.
            area = default;
            Vector3 here = Here; float best = 320f * 320f;
            bool found = false;
            foreach (KeyValuePair<WEBrain, (Vector3 pos, float at)> k in intel[Mathf.Clamp(Team, 0, 1)])
            {
                if (!k.Key || !k.Key.Alive || Time.time - k.Value.at > 20f) { continue; }
                float d = (k.Value.pos - here).sqrMagnitude;
                if (d < best && d > 625f) { best = d; area = k.Value.pos; found = true; }
            }
            if (found) { return true; }
            // Next, a shot heard in the last 20 s more than 40 m away.
            if (Time.time - heardTime < 20f && Flat(heardAt - here).magnitude > 40f) { area = heardAt; return true; }
            // Last, the objective if it is within 320 m.
            if (HasObjective && Flat(Objective - here).magnitude < 320f) { area = Objective; return true; }
            return false;
        }

        private bool ReadyToLaunch()
        {
            // Only a bot operator with a drone left and none flying, after the cool-down.
            if (Duty != Role.Operator || Drones <= 0 || Drone || PlayerControlled || Time.time < nextDrone) { return false; }
            if (!target.CanHoldRifle || target.Phase != WEBodyPhase.Walking || Time.time - target.LastAttackTime < 4f) { return false; }
            // Not while hit in the last 4 s or with a seen enemy under 35 m.
            if (EnemyVisible && EnemyRange < 35f) { return false; }
            return DroneArea(out _);
        }

        private void Pilot(ref WEOrders o)
        {
            o.Carry = WECarry.LowReady;
            if (!Drone && launchAt < 0f)
            {
                if (!cover && HasHome)
                {
                    // A defending operator first claims cover within 18 m of himself that shields
                    // from the drone area.
                    DroneArea(out Vector3 area);
                    WECover near = NearCover(area, 18f);
                    if (near) { TakeCover(near); }
                }
                // He runs up to 15 s to that cover before settling.
                if (cover && !AtCover && modeTime < 15f)
                {
                    o.Speed = target.RunSpeed * 0.8f;
                    o.Hunch = 0.4f;
                    Steer(cover.Position, ref o);
                    return;
                }
                if (target.Rifle && target.Rifle.Held) { target.Rifle.Stow(); }
                // Launch follows 1.2–2 s after the gun is put away.
                launchAt = Time.time + Range(1.2f, 2f);
            }
            PilotPose(ref o);
            if (!Drone && launchAt > 0f && Time.time >= launchAt) { Launch(false); }
        }

        private void PilotPose(ref WEOrders o)
        {
            Transform chest = target.Body.Chest.transform;
            Vector3 forward = Flat(chest.forward).normalized;
            if (forward.sqrMagnitude < 0.1f) { forward = transform.forward; }
            o.Move = false;
            o.Crouch = 1f;
            o.Hunch = 0.25f;
            o.Reach = true;
            o.TwoHands = true;
            // Kneeling, both hands 0.3 m ahead of and 0.22 m below the chest, facing ahead.
            o.ReachTo = chest.position + forward * 0.3f - Vector3.up * 0.22f;
            o.Face = true;
            o.FaceTo = Here + forward * 5f;
            // A player's launch fires from the pose once its 0.9 s delay has passed.
            if (PlayerControlled && playerLaunch && !Drone && Time.time >= launchAt) { Launch(true); }
        }

        private void Launch(bool player)
        {
            // The pending launch is cleared first, so a refusal does not repeat every step.
            launchAt = -1f;
            playerLaunch = false;
            if (Drones <= 0) { return; }
            // A refused player is told why; a refused bot waits 25–45 s.
            if (!WEDrones.MayLaunch(this, out string refusal))
            {
                if (player) { WENet.TellPlayerOf(this, refusal); }
                else { nextDrone = Time.time + Range(25f, 45f); }
                return;
            }
            DroneArea(out Vector3 area);
            Vector3 forward = Flat(target.Body.Chest.transform.forward).normalized;
            Vector3 spawn = Here + forward * 1.1f + Vector3.up * 0.5f;
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            Drones--;
            // The drone spawns 1.1 m ahead and 0.5 m up; with no area found, it is sent 120 m
            // ahead.
            Drone = WEDrone.Launch(this, spawn, yaw, player, area == default ? Here + forward * 120f : area);
            WEDrones.Launched(this);
            Drone.Ended += DroneEnded;
            // The drone camera starts only for a player, when the drone is not parked on launch
            // and this machine views it.
            if (player && WEDroneCam.Instance && !WEDrones.ParkOnLaunch(Drone) && WENet.ViewDroneHere(this))
            {
                WEDroneCam.Instance.Begin(Drone);
            }
        }

        private void DroneEnded(WEDrone d)
        {
            // Ignores drones that are not his current one.
            if (d != Drone) { return; }
            Drone = null;
            launchAt = -1f;
            // Next bot launch waits 25–45 s; the primary may come out 0.8 s later.
            nextDrone = Time.time + Range(25f, 45f);
            gogglesUpAt = Time.time + 0.8f;
            LeaveCover();
        }

        public bool PlayerLaunch()
        {
            LaunchRefusal = "";
            // Refused without a role or kit, with a drone up, a launch pending, or no drones left.
            if ((Duty != Role.Operator && !WEDrones.HasKit(this)) || Drone || launchAt > 0f || Drones <= 0) { return false; }
            if (!WEDrones.MayLaunch(this, out string refusal))
            {
                LaunchRefusal = refusal;
                WENet.TellPlayerOf(this, refusal);
                return false;
            }
            if (target.Rifle && target.Rifle.Held) { target.Rifle.Stow(); }
            playerLaunch = true;
            // Stows the gun and starts the 0.9 s pose before launch.
            launchAt = Time.time + 0.9f;
            return true;
        }

        private void AfterDrone()
        {
            // Waits for the goggles delay and for piloting to end.
            if (gogglesUpAt < 0f || Time.time < gogglesUpAt || Piloting) { return; }
            gogglesUpAt = -1f;
            if (Primary && Primary.Stowed && target.Rifle == Primary && target.Phase == WEBodyPhase.Walking) { Primary.Unstow(); }
        }

        private void DropController()
        {
            // The drone falls rather than vanishing.
            launchAt = -1f;
            playerLaunch = false;
            if (Drone) { Drone.Fall("signal lost"); }
        }

        // ------------------------------------------------------------------ vehicles

        public void TakeCrew(WEVehicle v, int seat) { if (vehicle) { DropClaim(); } CrewOf = null; Lift = null; }
        public void TakeLift(WEVehicle v, int seat) { if (vehicle) { DropClaim(); } Lift = null; }

        /// <summary>A far place to head for: the objective when attacking, else home when far from it.</summary>
        public bool FarGoal(out UnityEngine.Vector3 goal)
        {
            // Attackers head to the objective; others head home only when more than 90 m from it.
            goal = default;
            if (Attacking && HasObjective) { goal = Objective; return true; }
            if (HasHome && !Attack && Flat(HomeBase - Here).magnitude > 90f) { goal = HomeBase; return true; }
            return false;
        }
        private void DropClaim()
        {
            // Frees the seat only if the claim is still his.
            if (vehicle && vehicle.Claims[seatIndex] == this) { vehicle.Claims[seatIndex] = null; }
            vehicle = null;
        }

        // ------------------------------------------------------------------ bodies

        /// <summary>A fallen man is left as a navmesh blocker from his head to his feet,
        /// so that the living plan round him.</summary>
        private void MarkCorpse()
        {
            // Runs every 2 s, and only once the pelvis moves slower than 0.5 m/s (0.25 squared).
            if (Time.time < nextCorpseCheck) { return; }
            nextCorpseCheck = Time.time + 2f;
            WESkeleton body = target.Body;
            if (body.PelvisVelocity.sqrMagnitude > 0.25f) { return; }
            Vector3 head = body.Head.Body.position;
            Vector3 feet = (body.Feet[0].Body.position + body.Feet[1].Body.position) * 0.5f;
            Vector3 along = Flat(head - feet);
            float length = along.magnitude;
            if (!corpse)
            {
                GameObject holder = new GameObject("Body (walk round)") { layer = 2 };
                holder.transform.SetParent(transform, true);
                corpse = holder.AddComponent<NavMeshObstacle>();
                // Carves only once stationary: the obstacle counts as moved after 0.2 m and as
                // still after 0.3 s.
                corpse.carving = true;
                corpse.carveOnlyStationary = true;
                corpse.carvingMoveThreshold = 0.2f;
                corpse.carvingTimeToStationary = 0.3f;
                corpse.shape = NavMeshObstacleShape.Box;
            }
            Vector3 middle = (head + feet) * 0.5f;
            // The box sits at the lower of head and feet height.
            middle.y = Mathf.Min(head.y, feet.y);
            corpse.transform.SetPositionAndRotation(middle, Quaternion.LookRotation(length > 0.1f ? along / length : Vector3.forward));
            // Box 0.55 m wide, 0.5 m high, and the body length plus 0.25 m, at least 0.8 m.
            corpse.size = new Vector3(0.55f, 0.5f, Mathf.Max(0.8f, length + 0.25f));
            corpse.center = new Vector3(0f, 0.25f, 0f);
        }

        private void ForgetCorpse()
        {
            // Called from ResetBrain, so a revived man no longer blocks the navmesh.
            if (corpse) { Destroy(corpse.gameObject); }
            corpse = null;
        }

        // ------------------------------------------------------------------ helpers

        private static Vector3 Flat(Vector3 v)
        {
            // Drops height for ground-plane distances and directions.
            v.y = 0f;
            return v;
        }

        private float Range(float a, float b)
        {
            // Uniform in [a, b) from this brain's own generator.
            return a + (b - a) * (float)rng.NextDouble();
        }

        // ------------------------------------------------------------------ milsim

        private static bool Milsim => WENet.OfflineWar && !WENet.IsClient;
        /// <summary>
        /// In milsim, bots aim 1.45× wider, settle 1.5× slower, spot 1.35× slower and rest 1.6×
        /// longer between bursts; players, and every other game, use 1.
        /// </summary>
        private float OffAim => !Milsim || PlayerControlled ? 1f : 1.45f;
        private float OffSettle => !Milsim || PlayerControlled ? 1f : 1.5f;
        private float OffReaction => !Milsim || PlayerControlled ? 1f : 1.35f;
        private float OffPause => !Milsim || PlayerControlled ? 1f : 1.6f;
        /// <summary>
        /// True for 1.5 s after a car call, in milsim only.
        /// </summary>
        public bool GoingToCar => Milsim && Time.time - CarCallAt < 1.5f;
        /// <summary>
        /// A player's surrender goes through Input.Surrender only, so this stays false for him.
        /// </summary>
        public bool HandsRaised => surrendered && !PlayerControlled;
        public WEBrain RescuePatient => rescuePatient;
        /// <summary>
        /// True while surrendered or on a rescue.
        /// </summary>
        public bool MilsimBusy => surrendered || rescuePatient;
        private float PaceVar
        {
            get
            {
                // Bound speed factor of 0.88–1.08 in milsim, else 1, drawn once per brain.
                if (pace < 0f) { pace = Milsim ? Range(0.88f, 1.08f) : 1f; }
                return pace;
            }
        }

        private void MilsimTick()
        {
            // Leaving milsim ends any surrender and rescue at once.
            if (!Milsim)
            {
                if (surrendered) { Recover("plus hors ligne"); }
                if (rescuePatient) { EndRescue(false); }
                return;
            }
            float now = Time.time;
            // One scan per second for all brains together.
            if (now >= nextRescueScan)
            {
                nextRescueScan = now + 1f;
                ScanRescues();
            }
            if (now >= nextMilLog)
            {
                // The first log is skipped, so the counters are first written a minute in.
                if (nextMilLog > 0f)
                {
                    Debug.Log("[WE] milsim : bonds dans les tranchées " + nTrench + ", bonds le long du chemin " + nPath
                        + ", sauts dans une tranchée " + nDitch + ", secours " + nRescue + ", blessés traînés " + nDrag
                        + ", soins " + nTreat + ", relevés " + nSaved + ", redditions " + nSurrender + ", armes reprises " + nRecover);
                }
                nextMilLog = now + 60f;
            }
            SurrenderTick();
        }

        private void MilsimReset()
        {
            // Clears the surrender flag on the input too, for bots.
            if (surrendered)
            {
                surrendered = false;
                if (!PlayerControlled) { Input.Surrender = false; }
            }
            if (rescuePatient) { EndRescue(false); }
            hasDitch = boundInDitch = false;
            bravery = -1f;
            calmSince = -1f;
            firstShotAt = 0f;
            CarCallAt = -100f;
        }

        private void NewTargetDelay()
        {
            // Outside milsim, and for players, there is no delay.
            if (!Milsim || PlayerControlled) { firstShotAt = 0f; return; }
            // Delay of 0.35–0.9 s times Skill / 0.6, clamped to 0.6..1.6: Skill 0.6 gives 0.35–0.9
            // s; Skill 1.2 gives 0.56–1.44 s.
            firstShotAt = Time.time + Range(0.35f, 0.9f) * Mathf.Clamp(Skill(false) / 0.6f, 0.6f, 1.6f);
        }

        private bool FirstShotWait()
        {
            // True only for milsim bots before firstShotAt.
            return Milsim && !PlayerControlled && Time.time < firstShotAt;
        }

        private int BurstFor(WEWeaponDef def)
        {
            // Draws from the weapon's burst range, upper bound included.
            int count = UnityEngine.Random.Range(def.Burst.x, def.Burst.y + 1);
            if (!Milsim || PlayerControlled || Duty == Role.Gunner) { return count; }
            // Milsim bots other than gunners fire 70% bursts clamped to 2..4: for a 3–6 range,
            // 3→2, 4→3, 5→4 and 6→4.
            return Mathf.Clamp(Mathf.RoundToInt(count * 0.7f), def.Burst.x > 1 ? 2 : 1, Mathf.Max(1, Mathf.Min(4, def.Burst.y)));
        }

        private static bool InDitch(Vector3 p)
        {
            // On the trench area within 1.5 m, and within 0.8 m of it on the ground plane.
            return NavMesh.SamplePosition(p, out NavMeshHit hit, 1.5f, TrenchMask) && Flat(hit.position - p).sqrMagnitude < 0.8f * 0.8f;
        }

        private int MilPath(Vector3 goal)
        {
            // Computed at most once per frame; a second call in the same frame returns the first
            // result, whatever the goal.
            if (milFrame == Time.frameCount) { return milCount; }
            milFrame = Time.frameCount;
            milCount = 0;
            if (milPath == null) { milPath = new NavMeshPath(); }
            // Start snapped within 1.5 m, goal within 4 m.
            if (NavMesh.SamplePosition(Here, out NavMeshHit start, 1.5f, -1) && NavMesh.SamplePosition(goal, out NavMeshHit end, 4f, -1)
                && NavMesh.CalculatePath(start.position, end.position, -1, milPath) && milPath.status != NavMeshPathStatus.PathInvalid)
            {
                milCount = milPath.GetCornersNonAlloc(milCorners);
            }
            return milCount;
        }

        private Vector3 AlongPath(int n, float hop)
        {
            // Walks the legs from the path start: with corners 0, 10 and 25 m along a straight
            // path, a 14 m hop lands 4 m into the second leg; past the end it returns the last
            // corner.
            Vector3 from = milCorners[0];
            for (int i = 1; i < n; i++)
            {
                Vector3 to = milCorners[i];
                float leg = Vector3.Distance(from, to);
                if (leg >= hop) { return from + (to - from) * (hop / Mathf.Max(0.01f, leg)); }
                hop -= leg;
                from = to;
            }
            return milCorners[n - 1];
        }

        private bool TrenchBound(Vector3 goal, float dist)
        {
            // Cleared first, so a failed try leaves no ditch bound behind.
            boundInDitch = false;
            // Milsim only, and only with 12 m or more to go.
            if (!Milsim || dist < 12f) { return false; }
            int n = MilPath(goal);
            if (n < 2) { return false; }
            // Hop of 14–24 m along the path, capped at the distance.
            Vector3 spot = AlongPath(n, Mathf.Min(dist, Range(14f, 24f)));
            // Rejected if under 4 m away, if it gains less than 4 m toward the goal, or if no
            // trench lies under it (tested 0.9 m up).
            if (Flat(spot - Here).magnitude < 4f || Flat(goal - spot).magnitude > dist - 4f || !InDitch(spot + Vector3.up * 0.9f)) { return false; }
            boundTo = spot;
            boundInDitch = true;
            bounding = true;
            modeTime = 0f;
            hasDestination = false;
            nTrench++;
            return true;
        }

        private bool PathBound(Vector3 goal, float hop)
        {
            // Milsim only; otherwise Advance goes straight ahead.
            if (!Milsim) { return false; }
            int n = MilPath(goal);
            if (n < 2) { return false; }
            Vector3 spot = AlongPath(n, hop);
            // A point under 3 m away is not worth a bound.
            if (Flat(spot - Here).magnitude < 3f) { return false; }
            boundTo = spot;
            nPath++;
            return true;
        }

        private bool DitchNear(Vector3 foe, float radius)
        {
            // Milsim only, and not when he already stands in a ditch.
            if (!Milsim || InDitch(Here)) { return false; }
            if (!NavMesh.SamplePosition(Here, out NavMeshHit hit, radius, TrenchMask)) { return false; }
            Vector3 to = Flat(hit.position - Here);
            // Rejects a ditch under 1 m away, one whose part toward the foe exceeds 60% of the
            // radius, or one within 8 m of the foe: with a 12 m radius, up to 7.2 m toward him is
            // allowed.
            if (to.magnitude < 1f || Vector3.Dot(to, Flat(foe - Here).normalized) > radius * 0.6f || Flat(hit.position - foe).magnitude < 8f) { return false; }
            ditch = hit.position;
            hasDitch = true;
            nDitch++;
            return true;
        }

        private bool DitchPost(Vector3 around, float radius, out Vector3 post)
        {
            post = around;
            // Milsim only, on a 60% roll, with three random tries.
            if (!Milsim || Range(0f, 1f) > 0.6f) { return false; }
            for (int i = 0; i < 3; i++)
            {
                Vector2 jit = UnityEngine.Random.insideUnitCircle * radius;
                // Each try searches the trench area within max(4, radius / 2) and accepts a point
                // within radius + 2 m of the centre.
                if (NavMesh.SamplePosition(around + new Vector3(jit.x, 0f, jit.y), out NavMeshHit hit, Mathf.Max(4f, radius * 0.5f), TrenchMask)
                    && Flat(hit.position - around).magnitude <= radius + 2f)
                {
                    post = hit.position;
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ rescue

        private static bool DownNow(WEBrain b)
        {
            // Down as WEHealth reports it; no state means not down.
            WEHealth.State state = WEHealth.Peek(b);
            return state != null && state.Down;
        }

        private bool CanRescue
        {
            get
            {
                // Any busy, controlled, fallen or piloting man is ruled out.
                if (!Alive || PlayerControlled || surrendered || rescuePatient || Fallen || Piloting) { return false; }
                // Needs a bandage or a tourniquet.
                if (Bandages <= 0 && Tourniquets <= 0) { return false; }
                WEHealth.State state = WEHealth.Peek(this);
                // Not while down, treating, or with MinBlood under 45.
                if (state != null && (state.Down || state.Treating || state.MinBlood < 45f)) { return false; }
                if (WEHealth.Dragging(this) || WEHealth.Caring(this) || WENet.IsPlayerSoldier(this)) { return false; }
                return !WECar.CarOf(this);
            }
        }

        private static void ScanRescues()
        {
            // First drops pairs whose patient is gone, dead or up, or whose rescuer is gone, dead
            // or working on someone else.
            rescueGone.Clear();
            foreach (KeyValuePair<WEBrain, WEBrain> pair in rescuerOf)
            {
                WEBrain patient = pair.Key;
                WEBrain rescuer = pair.Value;
                if (!patient || !patient.Alive || !DownNow(patient) || !rescuer || !rescuer.Alive || rescuer.rescuePatient != patient)
                {
                    rescueGone.Add(patient);
                }
            }
            foreach (WEBrain gone in rescueGone) { rescuerOf.Remove(gone); }

            // Then every downed patient without a rescuer gets the best-scored eligible teammate.
            foreach (WEBrain patient in All)
            {
                if (!patient || !patient.Alive || rescuerOf.ContainsKey(patient) || !DownNow(patient)) { continue; }
                WEBrain best = null;
                float bestScore = float.MaxValue;
                Vector3 at = patient.Here;
                foreach (WEBrain b in All)
                {
                    if (!b || b == patient || b.Team != patient.Team || !b.Alive || b.PlayerControlled) { continue; }
                    float score = Flat(b.Here - at).magnitude;
                    // Medics answer from 90 m at half their distance, others from 45 m: a medic 60
                    // m away scores 30 and beats a rifleman 35 m away.
                    if (score > (b.Duty == Role.Medic ? 90f : 45f)) { continue; }
                    if (b.Duty == Role.Medic) { score *= 0.5f; }
                    // A man with a seen enemy under 20 m is penalised by 30.
                    if (b.EnemyVisible && b.EnemyRange < 20f) { score += 30f; }
                    // CanRescue is tested only for a candidate who would beat the current best.
                    if (score < bestScore && b.CanRescue) { bestScore = score; best = b; }
                }
                // A patient in a car gets no rescuer.
                if (best && !WECar.CarOf(patient))
                {
                    rescuerOf[patient] = best;
                    best.BeginRescue(patient);
                }
            }
        }

        private void BeginRescue(WEBrain patient)
        {
            // Resets the stage, retry counts and timers for a new patient.
            rescuePatient = patient;
            rescueStage = 0;
            regrabs = treatFails = 0;
            rescueSince = rescueStageAt = Time.time;
            hasSafe = false;
            nRescue++;
            Debug.Log("[WE] secours : " + name + " (" + Duty.ToString() + ") va chercher " + patient.name + " à "
                + Mathf.RoundToInt(Flat(patient.Here - Here).magnitude).ToString() + " m");
        }

        private void EndRescue(bool saved)
        {
            WEBrain patient = rescuePatient;
            // Lets go of a dragged body and removes his own pair only.
            if (WEHealth.Dragging(this)) { WEHealth.BotRelease(this); }
            if (patient && rescuerOf.TryGetValue(patient, out WEBrain rescuer) && rescuer == this) { rescuerOf.Remove(patient); }
            if (saved)
            {
                nSaved++;
                Debug.Log("[WE] secours : " + (patient ? patient.name : "?") + " relevé par " + name + " en "
                    + Mathf.RoundToInt(Time.time - rescueSince).ToString() + " s");
            }
            rescuePatient = null;
            rescueStage = 0;
            hasSafe = false;
        }

        private bool RescueWanted(out Mode m)
        {
            m = Mode.Rescue;
            WEBrain patient = rescuePatient;
            if (!patient) { return false; }
            // Ends when milsim is off, the patient dies or gets up, or after 120 s; it counts as
            // saved only if milsim is on and he is alive and up.
            if (!Milsim || !patient.Alive || !DownNow(patient) || Time.time - rescueSince > 120f)
            {
                EndRescue(Milsim && patient.Alive && !DownNow(patient));
                return false;
            }
            // A seen enemy under 15 m interrupts the rescue for fighting while armed, unless
            // already dragging; the rescue stays registered.
            if (!WEHealth.Dragging(this) && EnemyVisible && EnemyRange < 15f && target.Armed) { return false; }
            // Stage 2 and beyond is reported as Treat, earlier stages as Rescue.
            m = rescueStage >= 2 ? Mode.Treat : Mode.Rescue;
            return true;
        }

        private void RescueStep(ref WEOrders o)
        {
            WEBrain patient = rescuePatient;
            if (!patient) { return; }
            Vector3 at = patient.Here;
            float dist = Flat(at - Here).magnitude;
            o.Carry = WECarry.LowReady;

            // Stage 0 runs to within 1.6 m of the patient.
            if (rescueStage == 0)
            {
                o.Speed = target.RunSpeed * (UnderFire ? 0.95f : 0.8f);
                o.Hunch = 0.45f;
                if (dist > 1.6f) { Steer(at, ref o); return; }
                // The safe spot is picked once, on arrival.
                if (!hasSafe) { PickSafe(patient); }
                // Drags only when a safe spot was found more than 1.5 m from the patient and
                // BotDrag accepts; otherwise treatment starts where he lies.
                if (hasSafe && Flat(safeSpot - at).magnitude > 1.5f && WEHealth.BotDrag(this, patient))
                {
                    rescueStage = 1;
                    rescueStageAt = Time.time;
                    nDrag++;
                    Debug.Log("[WE] secours : " + name + " traîne " + patient.name + " sur "
                        + Mathf.RoundToInt(Flat(safeSpot - at).magnitude).ToString() + " m"
                        + (InDitch(safeSpot + Vector3.up * 0.9f) ? " (tranchée)" : ""));
                    return;
                }
                rescueStage = 2;
                rescueStageAt = Time.time;
                return;
            }
            if (rescueStage == 1)
            {
                // A lost grip goes back to reaching him; after more than three losses he treats in
                // place instead.
                if (!WEHealth.Dragging(this))
                {
                    regrabs++;
                    rescueStage = regrabs > 3 ? 2 : 0;
                    rescueStageAt = Time.time;
                    return;
                }
                // Drags backward, facing the patient, at 45% of walking speed.
                o.Face = true;
                o.FaceTo = at + Vector3.up * 0.3f;
                o.Strafe = true;
                o.Speed = target.WalkSpeed * 0.45f;
                o.Hunch = 0.5f;
                o.Crouch = 0.25f;
                // Lets go on arrival within 1 m or after 30 s of dragging.
                if (Flat(safeSpot - Here).magnitude < 1f || Time.time - rescueStageAt > 30f)
                {
                    WEHealth.BotRelease(this);
                    rescueStage = 2;
                    rescueStageAt = Time.time;
                    return;
                }
                Steer(safeSpot, ref o);
                return;
            }
            // Stage 2 walks back to within 1.9 m of the patient first.
            if (dist > 1.9f)
            {
                o.Speed = target.WalkSpeed;
                o.Hunch = 0.4f;
                Steer(at, ref o);
                return;
            }
            o.Move = false;
            o.Face = true;
            o.FaceTo = at;
            o.Crouch = 0.9f;
            // Waits while a treatment runs and retries every 0.6 s; the fifth failure in a row
            // ends the rescue unsaved.
            if (WEHealth.IsTreating(this) || Time.time < nextTreatTry) { return; }
            nextTreatTry = Time.time + 0.6f;
            if (WEHealth.BotTreat(this, patient))
            {
                treatFails = 0;
                nTreat++;
                return;
            }
            treatFails++;
            if (treatFails > 4) { EndRescue(false); }
        }

        private void PickSafe(WEBrain patient)
        {
            hasSafe = false;
            Vector3 at = patient.Here;
            // A patient already in a ditch is treated where he lies.
            if (InDitch(at)) { return; }
            // The threat is the nearest known enemy within 150 m, else his own enemy; without
            // either, nowhere is sought.
            if (!KnownEnemyNear(Team, at, 150f, out Vector3 threat))
            {
                if (!EnemyKnown) { return; }
                threat = enemyLastSeen;
            }
            float threatDist = Flat(at - threat).magnitude;
            WECover bestCover = null;
            float coverDist = float.MaxValue;
            foreach (WECover c in WECover.All)
            {
                if (!c || (c.Occupant && c.Occupant != this)) { continue; }
                float d = Flat(c.Position - at).magnitude;
                if (d > 18f || !c.Protects(threat)) { continue; }
                // Cover within 18 m of the patient that protects and is not more than 6 m nearer
                // the threat than he is; the nearest wins.
                if (Flat(c.Position - threat).magnitude < threatDist - 6f || d >= coverDist) { continue; }
                coverDist = d;
                bestCover = c;
            }
            float trenchDist = float.MaxValue;
            Vector3 trenchSpot = at;
            // A trench point within 16 m counts under the same 6 m rule.
            if (NavMesh.SamplePosition(at, out NavMeshHit trench, 16f, TrenchMask) && Flat(trench.position - threat).magnitude > threatDist - 6f)
            {
                trenchDist = Flat(trench.position - at).magnitude;
                trenchSpot = trench.position;
            }
            if (bestCover || trenchDist < float.MaxValue)
            {
                // The trench wins unless it is more than 4 m farther than the cover: trench 9 m,
                // cover 4 m picks the cover.
                safeSpot = trenchDist <= coverDist + 4f ? trenchSpot : bestCover.Position;
                hasSafe = true;
                return;
            }
            // Otherwise a point 10 m directly away from the threat, snapped within 4 m.
            Vector3 away = Flat(at - threat);
            if (away.sqrMagnitude < 1f) { away = -Flat(transform.forward); }
            if (NavMesh.SamplePosition(at + away.normalized * 10f, out NavMeshHit back, 4f, -1))
            {
                safeSpot = back.position;
                hasSafe = true;
            }
        }

        // ------------------------------------------------------------------ surrender

        private void SurrenderTick()
        {
            // Checks every 1.5–2.5 s; a surrendered man only looks for a chance to recover.
            if (Time.time < nextSurrenderLook) { return; }
            nextSurrenderLook = Time.time + Range(1.5f, 2.5f);
            if (surrendered) { MaybeRecover(); return; }
            if (bravery < 0f) { bravery = Range(0f, 1f); }
            // Never for the brave (over 0.7), nor while fallen, down, rescuing, piloting or
            // dragging.
            if (bravery > 0.7f || Fallen || rescuePatient || Piloting || WEHealth.Dragging(this) || DownNow(this)) { return; }
            if (WESafeZone.InBase(Here, Team) || WECar.CarOf(this)) { return; }

            int enemies = 0;
            int friends = 0;
            float nearest = 999f;
            Vector3 here = Here;
            foreach (WEBrain b in All)
            {
                if (!b || b == this || !b.Alive || b.HandsRaised) { continue; }
                float d = Flat(b.Here - here).magnitude;
                if (b.Team == Team)
                {
                    if (d < 35f && !DownNow(b)) { friends++; }
                }
                else if (d <= 30f)
                {
                    // An enemy counts only within 30 m, and only as his known enemy or when fully
                    // spotted.
                    if ((b == enemy && EnemyKnown) || (spotting.TryGetValue(b, out float clock) && clock >= 1f))
                    {
                        enemies++;
                        nearest = Mathf.Min(nearest, d);
                    }
                }
            }
            // Any standing friend within 35 m, or no counted enemy, and he holds.
            if (friends > 0 || enemies == 0) { return; }
            WEHealth.State state = WEHealth.Peek(this);
            bool wounded = state != null && (state.Wounded || state.MinBlood < 70f || state.Hits >= 2);
            // Unwounded men give up only to two enemies or more.
            if (!wounded && enemies < 2) { return; }
            // Example: wounded, two enemies, nearest under 12 m: 0.08 + 0.22 + 0.15 + 0.1 = 0.55;
            // with bravery 0.4 that is 0.33 per check.
            float chance = 0.08f + (wounded ? 0.22f : 0f) + (enemies >= 2 ? 0.15f : 0f) + (Suppression > 0.5f ? 0.12f : 0f)
                + (nearest < 12f ? 0.1f : 0f) + (!target.Armed ? 0.2f : 0f);
            if (Range(0f, 1f) >= chance * (1f - bravery)) { return; }

            surrendered = true;
            surrenderedAt = Time.time;
            calmSince = -1f;
            LeaveCover();
            bounding = false;
            burstLeft = 0;
            // Hands go up through the same Input.Surrender flag the player uses; HandsRaised then
            // sends him to Captive and makes him no longer hostile to anyone.
            Input.Surrender = true;
            WEGun g = target.Rifle;
            if (g && g.Held && !g.Stowed) { g.Stow(); }
            nSurrender++;
            Debug.Log("[WE] reddition : " + name + " (camp " + Team.ToString() + ") lève les mains : " + enemies.ToString()
                + " ennemi(s), le plus proche à " + Mathf.RoundToInt(nearest).ToString() + " m, blessé " + wounded.ToString());
        }

        private void Captured(ref WEOrders o)
        {
            // Stands still, hands up, gun stowed, facing the current enemy if he lives.
            o.HandsUp = true;
            o.Carry = WECarry.LowReady;
            o.Crouch = 0f;
            o.Lean = 0f;
            o.Move = false;
            o.Speed = target.WalkSpeed * 0.6f;
            WEGun g = target.Rifle;
            if (g && g.Held && !g.Stowed) { g.Stow(); }
            if (enemy && enemy.Alive && enemy.target && enemy.target.Body)
            {
                o.Face = true;
                o.FaceTo = enemy.Here + Vector3.up;
            }
        }

        private void MaybeRecover()
        {
            // Friends count within 20 m if not down; the nearest enemy counts at any range.
            int friends = 0;
            float nearestEnemy = 999f;
            Vector3 here = Here;
            foreach (WEBrain b in All)
            {
                if (!b || b == this || !b.Alive || b.HandsRaised) { continue; }
                float d = Flat(b.Here - here).magnitude;
                if (b.Team == Team)
                {
                    if (d < 20f && !DownNow(b)) { friends++; }
                }
                else
                {
                    nearestEnemy = Mathf.Min(nearestEnemy, d);
                }
            }
            // The calm clock starts when no enemy is within 40 m and resets when one comes closer.
            if (nearestEnemy > 40f)
            {
                if (calmSince < 0f) { calmSince = Time.time; }
            }
            else
            {
                calmSince = -1f;
            }
            // Recovers when a friend is near and no enemy is within 40 m, after 45 s of calm, or
            // after 180 s with no enemy within 20 m.
            if (friends > 0 && nearestEnemy > 40f) { Recover("des amis arrivent"); return; }
            if (calmSince > 0f && Time.time - calmSince > 45f) { Recover("plus d'ennemi autour"); return; }
            if (Time.time - surrenderedAt > 180f && nearestEnemy > 20f) { Recover("3 min"); }
        }

        private void Recover(string why)
        {
            surrendered = false;
            if (!PlayerControlled) { Input.Surrender = false; }
            calmSince = -1f;
            // Bravery rises to at least a fresh 0.5–0.9 draw, so a draw over 0.7 ends any further
            // surrender.
            bravery = Mathf.Max(bravery, Range(0.5f, 0.9f));
            nRecover++;
            Debug.Log("[WE] reddition : " + name + " reprend son arme (" + why + ")");
        }

        // ------------------------------------------------------------------ enums

        public enum AlertStep
        {
            /// <summary>
            /// Fight's sub-steps: running to claimed cover or a ditch, fighting at cover, holding
            /// where he stands, and walking to the last sighting.
            /// </summary>
            ToCover = 0,
            InCover = 1,
            Hold = 2,
            Search = 3,
        }

        public enum Captivity
        {
            None = 0,
            Surrendered = 1,
            Escorted = 2,
            Held = 3,
            Condemned = 4,
        }

        public enum Mode
        {
            Patrol = 0,
            Alert = 1,
            Panic = 2,
            Retrieve = 3,
            Down = 4,
            Dead = 5,
            Fight = 6,
            Advance = 7,
            Rescue = 8,
            Treat = 9,
            Standby = 10,
            Guard = 11,
            Captive = 12,
            Escort = 13,
            Execute = 14,
            Defend = 15,
            Pilot = 16,
            Aid = 17,
            Resupply = 18,
        }

        /// <summary>
        /// Fighter counts Rifleman, Sniper, Gunner and Grenadier; bot duties are held to Rifleman,
        /// Medic or Operator by FixedUpdate.
        /// </summary>
        public enum Role
        {
            Rifleman = 0,
            Medic = 1,
            Commander = 2,
            Sniper = 3,
            Gunner = 4,
            Operator = 5,
            Grenadier = 6,
        }
    }
}
