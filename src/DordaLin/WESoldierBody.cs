/*
 * Drives one articulated soldier ragdoll each physics step in one of two ways: joint motors with a
 * balance joint on the pelvis, or, when animation mode is available, motion clips blended into
 * bone targets that are moved kinematically or pulled by velocity. FixedUpdate is the hub. It
 * handles death, pending throws and rifle grip, then either lets AnimDrive pose the body or runs
 * the phase machine: walking, staggering, falling, lying, then three get-up phases back to
 * walking. Physical walking flows from WEControl (wished velocity and heading) through WESteps
 * (foot placement) and WEBalance (pelvis force and orientation) to DriveStandingPose and WEPose
 * (arms, chest, head, legs). Initialize must run first, because it sizes the per-part motor
 * arrays, creates the balance joint and subscribes to part collisions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin {
    // Corps physique articulé : en train de marcher, rattrapant son équilibre ou à terre.
    public sealed class WESoldierBody : MonoBehaviour {
        public WESkeleton Body;
        public bool CarryRifle = false;
        /// <summary>
        /// Optional patrol waypoints. With two or more, WEControl visits them in order and wraps at
        /// the end, starting from the waypoint that Initialize found nearest the spawn point.
        /// </summary>
        public UnityEngine.Vector3[] Route;
        [System.NonSerialized] public WESoldierBody LastAttacker;
        /// <summary>
        /// Command block read every step by WEControl and by the arm, look and pose code; when
        /// Orders.Active is false the soldier falls back to patrol, an alert-driven carry or
        /// standing still.
        /// </summary>
        [System.NonSerialized] public WEOrders Orders;
        /// <summary>
        /// Base wished velocity in WEControl, flattened onto the ground plane; active move orders
        /// or the patrol replace it.
        /// </summary>
        [System.NonSerialized] public UnityEngine.Vector3 DesiredVelocity;
        /// <summary>
        /// Called by SenseShot with the chest-to-shot distance when a shot passes within 2.5 m.
        /// </summary>
        public Action<float> NearMiss;

        public float Health = 100f;
        public bool PatrolEnabled = true;
        [UnityEngine.Range(0.6f, 2f)] public float WalkSpeed = 1.25f;
        [UnityEngine.Range(1f, 4.5f)] public float RunSpeed = 2.1f;
        [UnityEngine.Range(0.88f, 1.02f)] public float StandHeight = 1f;
        [System.NonSerialized] public float LastAttackTime = -100f;
        /// <summary>
        /// Time of the last revive. AnimDrive keeps the physics controller in charge for 4 s after
        /// it unless the phase is already Walking or Staggering; the negative start keeps that
        /// window closed at spawn.
        /// </summary>
        public float ReviveAt = -10f;
        /// <summary>
        /// When set, WEControl replaces walking with a 6.5 m/s glide toward the wish direction, and
        /// animation mode caps the fall speed at 4.2 m/s.
        /// </summary>
        public bool Chute;

        /// <summary>
        /// The one soldier, if any, that turns far faster toward its facing target: 900 or 600
        /// degrees per second instead of 540, 260 or 110.
        /// </summary>
        public static WESoldierBody FastTurn;
        /// <summary>
        /// Global switch for FootPlant, which pins feet in place while an animated soldier near the
        /// camera stands or creeps.
        /// </summary>
        public static bool FeetPlanted = true;
        /// <summary>
        /// When false, animated bones are only moved kinematically. When true, bones 1 to 8 of a
        /// soldier near a player follow their pose through velocity (Muscle), so hits can push
        /// them.
        /// </summary>
        public static bool Physical = true;
        /// <summary>
        /// Distances in metres. Beyond InterpRange from the camera, rigidbody interpolation is
        /// switched off. PhysRange and PhoneRange bound how near a player must be for
        /// velocity-driven bones.
        /// </summary>
        public static float InterpRange = 60f;
        public static float PhysRange = 45f;
        public static float PhoneRange = 25f;
        /// <summary>
        /// Multiplier on the push Flinch gives to hit bones; SetTune clamps it to 0–3.
        /// </summary>
        public static float HitPower = 1f;
        /// <summary>
        /// Labels for the seven tune indices, in the same order as the switch cases of GetTune and
        /// SetTune.
        /// </summary>
        public static readonly string[] TuneNames = new string[] { "LEGS", "CHEST", "HEAD", "ARMS", "HIT POWER", "PHYSICS ON", "STRUGGLE" };

        // Durée du jet, et moment où la grenade quitte la main.
        public const float ThrowTime = 1.35f;
        /// <summary>
        /// ReleaseAt is a fraction of ThrowTime, so the grenade leaves the hand about 0.945 s into
        /// the 1.35 s throw.
        /// </summary>
        public const float ReleaseAt = 0.7f;
        /// <summary>
        /// One layer mask shared by every ground, wall, ledge and clearance query of the physics
        /// controller.
        /// </summary>
        private const int GroundMask = -261;

        /// <summary>
        /// Leg geometry for the solvers. WELeg uses the squares of WEThigh and WEShin in its
        /// law-of-cosines knee placement, and AnimPose limits hip-to-foot reach to just under their
        /// sum. WEFootLift is the height of a planted foot goal above the ground.
        /// </summary>
        private const float WEThigh = 0.41000003f;
        private const float WEShin = 0.41f;
        private const float WEHipSide = 0.1f;
        private const float WEHipDrop = 0.08f;
        private const float WEKneelHeight = 0.5f;
        private const float WEFootLift = 0.065f;

        public WEBodyPhase Phase { get; private set; }
        public WEGun Rifle { get; set; }
        public bool Aiming { get; private set; }
        public bool IsGrounded { get; private set; }
        public float BalanceError { get; private set; }
        public float SupportStrength { get; private set; }
        /// <summary>
        /// Incremented by WELand, by animated foot touchdowns and by FootPlant corrective steps.
        /// </summary>
        public int StepsTaken { get; private set; }
        public bool Frozen { get; private set; }
        public UnityEngine.Vector3 GazePoint { get; private set; }
        public string FallReason { get; private set; } = "";
        /// <summary>
        /// Only Kill sets this. It stays -1 otherwise, so DeadFor reads 0 for a body that died some
        /// other way.
        /// </summary>
        public float DiedAt { get; private set; } = -1f;

        private WEBrain brain;
        private bool brainLooked;

        /// <summary>
        /// Looks up the WEBrain once and caches the result, a missing one included, so later reads
        /// skip GetComponent.
        /// </summary>
        public WEBrain Brain {
            get {
                if (!brainLooked) {
                    brain = GetComponent<WEBrain>();
                    brainLooked = true;
                }
                return brain;
            }
        }

        public bool Played => Brain && Brain.PlayerControlled;
        public bool Armed => Rifle && Rifle.Held;
        public bool Patrol {
            get => PatrolEnabled;
            set => PatrolEnabled = value;
        }
        public float LeanAmount => leanBlend;
        public float ReachAmount => reachBlend;
        public float CrouchAmount => crouchBlend;
        public float GroundHeight => groundHeight;
        public bool PickingUp => pickingUp;
        public MoveKind Moving => move.Kind;
        /// <summary>
        /// True for ThrowTime seconds after BeginThrow; throwStart starts at -10 so no throw is
        /// active at spawn.
        /// </summary>
        public bool Throwing => Time.time - throwStart < ThrowTime;
        /// <summary>
        /// Fraction of the throw elapsed, floored at 0.001 so that throwT &gt; 0 holds even on the
        /// first step of a throw, and 0 when no throw runs.
        /// </summary>
        public float ThrowProgress => Throwing ? Mathf.Max(0.001f, (Time.time - throwStart) / ThrowTime) : 0f;
        public bool IsRecovering => Phase == WEBodyPhase.Tucking || Phase == WEBodyPhase.Kneeling || Phase == WEBodyPhase.Standing;
        /// <summary>
        /// Pelvis height above the last measured ground; this is the main signal for the sinking,
        /// dropped-off and get-up checks.
        /// </summary>
        public float PelvisHeight => Body ? Body.Pelvis.Body.position.y - groundHeight : 0f;
        public float DeadFor => Body && Body.Dead && DiedAt >= 0f ? Time.time - DiedAt : 0f;
        public bool Animated => animOn;
        public float KneelAmount => weKneel;
        /// <summary>
        /// The worse of the two leg hurt values, which StrideVariation refreshes from WEHealth
        /// every half second.
        /// </summary>
        public float HurtLimp => Mathf.Max(hurt[5], hurt[6]);

        /// <summary>
        /// Upright test used before re-gripping a slung rifle: a standing phase, pelvis more than
        /// 0.7 m above ground, and pelvis up axis within about 45.6 degrees of vertical (cosine
        /// 0.7).
        /// </summary>
        public bool IsBalanced {
            get {
                if (!Body || Body.Dead) return false;
                if (Phase != WEBodyPhase.Walking && Phase != WEBodyPhase.Staggering) return false;
                return PelvisHeight > 0.7f && Vector3.Dot(Body.Pelvis.transform.up, Vector3.up) > 0.7f;
            }
        }

        public bool CanHoldRifle => ArmWorks(0) && ArmWorks(1) && !Body.Hands[0].Lost && !Body.Hands[1].Lost;

        /// <summary>
        /// Short status text. Death wins, then lying down, then walking, tagged as hurt below 99
        /// health; any other phase shows its name.
        /// </summary>
        public string State {
            get {
                if (Body && Body.Dead) return "Dead";
                if (Phase == WEBodyPhase.OnGround) return "Down";
                if (Phase == WEBodyPhase.Walking) return Health < 99f ? "Hurt / walking" : "Walking";
                return Phase.ToString();
            }
        }

        /// <summary>
        /// Standing needs average leg support above 0.42 and each leg above 0.12. Legs at 1.0 and
        /// 0.1 give support 0.55 but still fail on the weaker leg.
        /// </summary>
        private bool CanStand => SupportStrength > 0.42f && LegStrength(0) > 0.12f && LegStrength(1) > 0.12f;
        /// <summary>
        /// Limp is the larger of the weaker leg's weakness and 60% of the hurt limp. Legs at 1.0
        /// and 0.5 give 0.5, which is over the 0.45 limit that blocks TryMove.
        /// </summary>
        private float Limp => Mathf.Max(Mathf.Clamp01(1f - Mathf.Min(LegStrength(0), LegStrength(1))), HurtLimp * 0.6f);
        /// <summary>
        /// On equal strength the right leg (1) counts as the weak one.
        /// </summary>
        private int WeakLeg => LegStrength(0) < LegStrength(1) ? 0 : 1;
        /// <summary>
        /// The alert decays linearly by 0.08 per second from the level last set. A level of 0.85
        /// falls below the 0.35 high-ready threshold after 6.25 s.
        /// </summary>
        private float Alert => Mathf.Max(0f, alertLevel - (Time.time - alertTime) * 0.08f);

        /// <summary>
        /// A real change sets all six leg parts to strength 0.04 or 1, and clearing it stamps
        /// ReviveAt. With no change, or no Body, only the flag is stored.
        /// </summary>
        public bool Downed {
            get => downed;
            set {
                if (downed == value || !Body) {
                    downed = value;
                    return;
                }
                downed = value;
                foreach (WEBone leg in new WEBone[] { Body.Thighs[0], Body.Thighs[1], Body.Shins[0], Body.Shins[1], Body.Feet[0], Body.Feet[1] }) {
                    if (leg) leg.Strength = value ? 0.04f : 1f;
                }
                if (!value) ReviveAt = Time.time;
            }
        }

        /// <summary>
        /// Reports the first TryMove precondition that fails, checked in the same order TryMove
        /// uses, or "ok".
        /// </summary>
        public string JumpWhy {
            get {
                if (move.Kind != MoveKind.None) return "move " + move.Kind;
                if (Phase != WEBodyPhase.Walking) return "phase " + Phase;
                if (Body.Dead) return "dead";
                if (!CanStand) return "stand";
                if (Limp > 0.45f) return "limp";
                if (Throwing) return "throw";
                if (pickingUp) return "pickup";
                if (airTime > 0.18f) return "air " + airTime.ToString("0.00");
                return "ok";
            }
        }

        public string MoveNow => move.Kind.ToString();

        private bool initialized;
        /// <summary>
        /// Created in Initialize and seeded with the instance ID; all pace jitter, patrol pauses
        /// and random glances draw from it.
        /// </summary>
        private System.Random rng;
        private Vector3 origin;
        /// <summary>
        /// Yaw-only facing that the controller turns. Foot homes, carry layouts, leg IK and
        /// animated bones are laid out in this frame rather than in the pelvis's own rotation.
        /// </summary>
        private Quaternion heading = Quaternion.identity;
        private float paceJitter = 1f;
        /// <summary>
        /// Ground level under the body. UpdateGround refreshes it each step, or AnimMove sets it
        /// from animRoot, and GroundAt returns it when its own ray misses.
        /// </summary>
        private float groundHeight;
        /// <summary>
        /// Value of age when a late step last recovered off balance; a second off-balance miss
        /// within 0.6 s counts as a fall.
        /// </summary>
        private float lastCatch = -10f;
        private int routeIndex;

        // === État des pas ===
        private readonly Vector3[] planted = new Vector3[2];
        /// <summary>
        /// planted is each foot's resting place. footGoals is where WEFoot pulls each foot this
        /// step; it equals planted except for a swinging or kneeling foot.
        /// </summary>
        private readonly Vector3[] footGoals = new Vector3[2];
        private readonly bool[] footContact = new bool[2];
        /// <summary>
        /// Previous goal and the physics step it was set in, so that WEFoot derives a goal velocity
        /// only from consecutive steps; -10 means none yet.
        /// </summary>
        private readonly Vector3[] lastFootGoal = new Vector3[2];
        private readonly int[] footGoalStep = new int[] { -10, -10 };
        /// <summary>
        /// -1 while both feet are planted, otherwise the foot in flight from stepStart to stepEnd
        /// over stepDuration.
        /// </summary>
        private int swingFoot = -1;
        private Vector3 stepStart, stepEnd;
        private float stepTime, stepDuration, nextStep;

        // === État du mouvement ===
        private Vector3 requestedVelocity;
        private Vector3 smoothVelocity;
        private Vector3 intent;
        private float phaseTime, age;
        private int nextFoot, patrolDirection = 1;
        private float patrolPause, nextLook;
        private float airTime;
        /// <summary>
        /// Step lift height, extra clearance for obstacles, time spent sinking, and gait phase in
        /// 0..1 (first half left swing, second half right).
        /// </summary>
        private float weLift, stepClearance, fallEvidence, gaitCycle;
        private float hitDip, jolt, crouchBlend, hunchBlend, leanBlend, reachBlend;
        private float hipsLeanHeld, catchUntil, weKneel;
        private Vector3 weFront, weKnee;
        /// <summary>
        /// Size of the wished velocity before kneel scaling; kneeling needs it below 0.2.
        /// </summary>
        private float weWant;
        private int weKneelLeg = 1;
        private float weHeight = 1f;
        private Vector3 flinch;
        private Vector3 stagger;

        // === Mémoire d'exécution ===
        private ConfigurableJoint balanceJoint;
        /// <summary>
        /// Pelvis rotation captured in Initialize; the world-space balance joint target is
        /// expressed relative to it.
        /// </summary>
        private Quaternion balanceRest;
        /// <summary>
        /// Per-part motor state indexed by WEBone.Index: the smoothed target rotation, the smoothed
        /// spring, damper and maximum packed into a Vector3, and whether the part has been driven
        /// since the last reset.
        /// </summary>
        private Quaternion[] pose;
        private Vector3[] force;
        private bool[] primed;
        /// <summary>
        /// Limb group of each part, from LimbOf: 0 trunk, 1–2 arms, 3–4 legs.
        /// </summary>
        private int[] limbOf;
        /// <summary>
        /// Seconds that the conditions for taking a slung rifle back have held in a row; the regrip
        /// happens after 0.6 s.
        /// </summary>
        private float regrab;
        /// <summary>
        /// Physics step counter that lets WEFoot tell consecutive goals apart.
        /// </summary>
        private int stepCount;
        /// <summary>
        /// Arm targets rate-limited toward each step's solved pose, so swing and reach changes do
        /// not snap.
        /// </summary>
        private readonly Quaternion[] armPose = new Quaternion[] { Quaternion.identity, Quaternion.identity };
        private readonly float[] elbowPose = new float[] { -16f, -16f };
        private Vector3 throwAim;
        private Action<Vector3, Vector3> throwRelease;
        private float throwStart = -10f;
        private bool thrown;
        private bool pickingUp;
        private Vector3 pickPoint;
        /// <summary>
        /// Per hand: whether HoldRifle ran last step, its previous goal, and a smoothed goal
        /// velocity used for damping.
        /// </summary>
        private readonly bool[] holdingRifle = new bool[2];
        private readonly Vector3[] heldPoint = new Vector3[2];
        private readonly Vector3[] heldVelocity = new Vector3[2];
        /// <summary>
        /// Last stimulus time, level and position; Alert, LookTarget and carry choice read them.
        /// </summary>
        private float alertTime = -100f;
        private float alertLevel;
        private Vector3 alertAt;
        private Vector3 fallDirection;
        private bool landed;
        private float landedAge;
        /// <summary>
        /// Chosen when a get-up starts: true when the chest faces up, which mirrors the torso pitch
        /// and moves the hand plants behind the shoulders.
        /// </summary>
        private bool getUpFromBack;
        /// <summary>
        /// Grows by 0.6 per failed get-up, capped at 3, and adds half of itself in seconds to the
        /// wait before the next attempt.
        /// </summary>
        private float recoveryRetry;
        private float collisionCooldown;
        private float nextThud;
        /// <summary>
        /// Each foot's own material is saved while the shared low-friction material is swapped in
        /// for the swing.
        /// </summary>
        private readonly PhysicMaterial[] footGrip = new PhysicMaterial[2];
        private readonly bool[] footSlipping = new bool[2];
        private static PhysicMaterial slipFoot;
        /// <summary>
        /// Time a soldier with an enabled brain was first seen uninitialised; FixedUpdate
        /// initialises it after 1 s.
        /// </summary>
        private float notReadySince = -1f;
        private bool downed;

        // === État des sauts ===
        private Leap move;
        public enum MoveKind { None, Jump, Vault, Climb }
        /// <summary>
        /// One jump, vault or climb: A is the pelvis start, B the apex or ledge point, C the
        /// landing target, Hand the grip point, Over the obstacle whose collisions are ignored, and
        /// Stowed the rifle put away for the move.
        /// </summary>
        private struct Leap {
            public MoveKind Kind;
            public Vector3 A, B, C, Hand;
            public float Start, Duration;
            public Collider Over;
            public WEGun Stowed;
        }

        /// <summary>
        /// Result of GripCheck. FixedUpdate passes Sling to Rifle.Drop as true and Drop as false.
        /// </summary>
        public enum GripLoss { None, Sling, Drop }

        // === État du mode animation ===
        private bool animOn;
        private float animLog;
        private float animLog2;
        /// <summary>
        /// Start time of an animated pickup, read by AnimDrive to time the rifle restore and the
        /// end of the pickup.
        /// </summary>
        private float animPickAt;
        /// <summary>
        /// Downhill push added to the next step's travel when the floor under the root is steeper
        /// than normal.y 0.62.
        /// </summary>
        private Vector3 animSlope;
        /// <summary>
        /// Bone pose recorded by AnimEnter; AnimPose blends from it to the animated pose while
        /// animIn rises to 1 over 0.25 s.
        /// </summary>
        private readonly Quaternion[] animFromR = new Quaternion[15];
        private readonly Vector3[] animFromP = new Vector3[15];
        /// <summary>
        /// Target position and rotation of each of the 15 AnimParts bones for this step.
        /// </summary>
        private readonly Vector3[] animP = new Vector3[15];
        private readonly Quaternion[] animR = new Quaternion[15];
        private readonly Quaternion[] animSum = new Quaternion[15];
        private float animIn;
        /// <summary>
        /// animU is the gait phase in 0..1, animIdle the idle clip clock, animVy the vertical
        /// speed, animAir the airborne flag as a float (tested against 0.5), animAirT the time
        /// airborne, and animDrop the pelvis lowering that keeps the feet reachable.
        /// </summary>
        private float animU, animIdle, animVy, animAir, animAirT, animDrop;
        private readonly bool[] animFootUp = new bool[2];
        /// <summary>
        /// Ground-level point under the pelvis on which the animated body is built.
        /// </summary>
        private Vector3 animRoot;
        private Vector3 animLastRoot;
        private Vector3 animVel;
        private WEBone[] animParts;
        private Quaternion rawChest = Quaternion.identity;
        private Quaternion rawHead = Quaternion.identity;

        /// <summary>
        /// Static scratch for the clip blend that Mix builds; all soldiers share it, so its
        /// contents are only valid during one AnimPose call. It holds at most 12 entries.
        /// </summary>
        private static readonly WEMoveLib.Clip[] mixC = new WEMoveLib.Clip[12];
        private static readonly float[] mixW = new float[12];
        private static readonly bool[] mixIdle = new bool[12];
        private int mixN;

        // Statistiques de marche et diagnostic de la tête.
        private float statT;
        /// <summary>
        /// Walk speed statistics for SpeedStat's periodic log.
        /// </summary>
        private float statSum;
        private float statMin = 99f;
        private float statMax;
        private int statN;
        private int statSlow;
        /// <summary>
        /// State from the previous animated step, used by the head-backward diagnostics in
        /// AnimPose.
        /// </summary>
        private Vector3 headLast;
        private Vector3 diagRoot;
        private Vector3 diagPel;
        private Vector3 diagChest;
        private Quaternion diagHeading = Quaternion.identity;
        private int headDiag;
        private bool headLastSet;
        private int statHeadBack;
        private float statHeadMin = 99f;

        /// <summary>
        /// Main camera position, cached once per frame for NearView.
        /// </summary>
        private static Vector3 viewPos;
        private static bool viewOk;
        private static int viewFrame = -1;

        // Pieds posés à l'arrêt.
        private readonly Vector3[] fpPlant = new Vector3[2];
        /// <summary>
        /// FootPlant state per foot: pinned point, step start, current position, rotations, lock
        /// flag and rest target. fpFoot is the foot stepping (-1 for none), fpLast the last foot
        /// moved, fpT and fpDur the step timing, fpW the plant blend weight.
        /// </summary>
        private readonly Vector3[] fpFrom = new Vector3[2];
        private readonly Vector3[] fpPos = new Vector3[2];
        private readonly Quaternion[] fpRot = new Quaternion[2];
        private readonly Quaternion[] fpRotFrom = new Quaternion[2];
        private readonly bool[] fpLocked = new bool[2];
        private readonly Vector3[] fpRest = new Vector3[2];
        private int fpFoot = -1;
        private int fpLast = -1;
        private float fpT;
        private float fpDur;
        private float fpW;

        /// <summary>
        /// Per-bone hit weight from Flinch, decaying over 1.1 s; Muscle loosens its grip by up to
        /// 85% while it is high.
        /// </summary>
        private readonly float[] hitW = new float[15];
        private float strideAmp = 1f;
        private float strideSide;
        private float strideLastU;
        private int strideSeed = -1;
        /// <summary>
        /// Next InterpCheck time; -1 marks the first check, which gets a per-instance offset.
        /// </summary>
        private float interpAt = -1f;
        private bool interpOff;
        private bool physNear = true;
        /// <summary>
        /// Until this time, animation mode holds crouchBlend near 0.9 after a trunk or leg hit.
        /// </summary>
        private float hitCrouchUntil;
        private float hitTilt;
        private float hitSide;
        private Vector3 hitAxis = Vector3.right;
        private float hurtAt;
        /// <summary>
        /// Hurt values from WEHealth, indices 0 to 6; HurtOf maps arm bones to 3 and 4 and leg
        /// bones to 5 and 6.
        /// </summary>
        private float[] hurt = new float[7];

        /// <summary>
        /// Per-bone grip, in AnimParts order, for velocity-driven bones: the share of the pose
        /// error Muscle closes each step. SetTune overwrites these values.
        /// </summary>
        private static readonly float[] muscle = new float[] { 1f, 0.55f, 0.45f, 0.62f, 0.62f, 0.7f, 0.7f, 0.82f, 0.82f, 0.8f, 0.8f, 0.86f, 0.86f, 1f, 1f };

        /// <summary>
        /// The weakest of thigh, shin and foot, with a lost part counting as 0, so one broken
        /// segment weakens the whole leg.
        /// </summary>
        private float LegStrength(int side) {
            float strength = 1f;
            foreach (WEBone part in new WEBone[] { Body.Thighs[side], Body.Shins[side], Body.Feet[side] }) {
                strength = Mathf.Min(strength, part.Lost ? 0f : part.Strength);
            }
            return strength;
        }

        public bool ArmWorks(int side) {
            return !Body.UpperArms[side].Lost && !Body.Forearms[side].Lost && Body.UpperArms[side].Strength > 0.2f && Body.Forearms[side].Strength > 0.2f;
        }

        private float Range(float low, float high) {
            return low + (high - low) * (float)rng.NextDouble();
        }

        public void Initialize(WESkeleton body, Vector3 spawn) {
            // Only the first call creates the generator, so initialising again continues its
            // sequence instead of restarting it.
            if (rng == null) {
                rng = new System.Random(GetInstanceID());
            }
            Body = body;
            origin = spawn;
            Health = 100f;
            StepsTaken = 0;
            requestedVelocity = smoothVelocity = DesiredVelocity = flinch = stagger = Vector3.zero;
            age = phaseTime = fallEvidence = recoveryRetry = gaitCycle = hitDip = jolt = collisionCooldown = nextStep = 0f;
            swingFoot = -1;
            nextFoot = 0;
            patrolPause = nextLook = 0f;
            paceJitter = Range(0.92f, 1.08f);
            patrolDirection = spawn.x < 0f ? 1 : -1;
            routeIndex = 0;
            // The patrol starts at the waypoint nearest the spawn point.
            if (Route != null) {
                for (int i = 1; i < Route.Length; i++) {
                    if ((Route[i] - spawn).sqrMagnitude < (Route[routeIndex] - spawn).sqrMagnitude) {
                        routeIndex = i;
                    }
                }
            }
            // Only the pelvis yaw is kept, so the first heading is level.
            heading = Quaternion.Euler(0f, body.Pelvis.Body.rotation.eulerAngles.y, 0f);
            fallDirection = heading * Vector3.forward;
            int count = body.Parts.Count;
            // Per-part arrays are reallocated only when the part count changes; the loop below
            // resets every entry either way.
            if (pose == null || pose.Length != count) {
                pose = new Quaternion[count];
                force = new Vector3[count];
                primed = new bool[count];
                limbOf = new int[count];
            }
            for (int i = 0; i < count; i++) {
                primed[i] = false;
                force[i] = Vector3.zero;
                pose[i] = body.Parts[i].RestRelative;
                limbOf[i] = LimbOf(body, body.Parts[i]);
            }
            // The skeleton is moved and the transforms are synced so that Release and the ground
            // queries below see the new position.
            body.transform.position = spawn;
            Physics.SyncTransforms();
            body.Release();
            balanceRest = body.Pelvis.Body.rotation;
            // The joint is added once with no connected body, in world space and with all motion
            // free, so only its slerp drive acts, turning the pelvis toward targetRotation.
            // FixedUpdate clears the drive each step and WEBalance or DoLeap set it again.
            if (!balanceJoint) {
                balanceJoint = body.Pelvis.gameObject.AddComponent<ConfigurableJoint>();
            }
            balanceJoint.configuredInWorldSpace = true;
            balanceJoint.xMotion = balanceJoint.yMotion = balanceJoint.zMotion = ConfigurableJointMotion.Free;
            balanceJoint.angularXMotion = balanceJoint.angularYMotion = balanceJoint.angularZMotion = ConfigurableJointMotion.Free;
            balanceJoint.rotationDriveMode = RotationDriveMode.Slerp;
            foreach (WEBone part in body.Parts) {
                part.Body.velocity = Vector3.zero;
                part.Body.angularVelocity = Vector3.zero;
                part.Strength = 1f;
                // Unsubscribing first leaves exactly one OnBump handler per part after repeated
                // Initialize calls.
                part.Collision -= OnBump;
                part.Collision += OnBump;
            }
            groundHeight = spawn.y;
            // groundHeight is seeded from the spawn height first, because GroundAt falls back to
            // it when its ray misses.
            UpdateGround();
            ReplantFeet();
            Phase = WEBodyPhase.Walking;
            initialized = true;
        }

        private static int LimbOf(WESkeleton body, WEBone part) {
            for (int side = 0; side < 2; side++) {
                if (part == body.UpperArms[side] || part == body.Forearms[side] || part == body.Hands[side]) {
                    return 1 + side;
                }
                if (part == body.Thighs[side] || part == body.Shins[side] || part == body.Feet[side]) {
                    return 3 + side;
                }
            }
            return 0;
        }

        /// <summary>
        /// Refused during another throw, outside Walking, or when dead. ReleaseThrow later calls
        /// release once with the right hand's position and velocity.
        /// </summary>
        public bool BeginThrow(Vector3 aim, Action<Vector3, Vector3> release) {
            if (Throwing || Phase != WEBodyPhase.Walking || Body.Dead) {
                return false;
            }
            throwStart = Time.time;
            throwAim = aim;
            throwRelease = release;
            thrown = false;
            return true;
        }

        /// <summary>
        /// The aim can still change until the grenade leaves the hand.
        /// </summary>
        public void SteerThrow(Vector3 aim) {
            if (Throwing && !thrown) {
                throwAim = aim;
            }
        }

        /// <summary>
        /// thrown guards against a second release; the callback is cleared after its one use.
        /// </summary>
        private void ReleaseThrow() {
            if (thrown) return;
            thrown = true;
            Rigidbody hand = Body.Hands[1].Body;
            throwRelease?.Invoke(hand.position, hand.velocity);
            throwRelease = null;
        }

        /// <summary>
        /// In animation mode the pickup only records its start time, and AnimDrive crouches and
        /// reaches. The physics path replants the feet and kneels through the Tucking phase.
        /// </summary>
        public void PickUp(Vector3 point) {
            if (Phase != WEBodyPhase.Walking || pickingUp) return;
            pickPoint = point;
            pickingUp = true;
            if (animOn) {
                animPickAt = Time.time;
                return;
            }
            getUpFromBack = false;
            ReplantFeet();
            Enter(WEBodyPhase.Tucking);
        }

        /// <summary>
        /// Finds the closest approach of the shot segment to the chest: along is the projection
        /// parameter clamped to the segment, miss the distance to that point. A miss of 0.9 m gives
        /// level 0.6; a miss over 1.8 m alerts at 0.15 only if the muzzle is within 14 m of the
        /// head.
        /// </summary>
        public void SenseShot(Vector3 muzzle, Vector3 end) {
            if (!initialized || !Body || Body.Dead || !Body.Chest || !Body.Head) return;
            Vector3 line = end - muzzle;
            Vector3 chest = Body.Chest.Body.position;
            float along = Mathf.Clamp01(Vector3.Dot(chest - muzzle, line) / Mathf.Max(0.001f, line.sqrMagnitude));
            float miss = Vector3.Distance(chest, muzzle + line * along);
            if (miss < 2.5f) {
                NearMiss?.Invoke(miss);
            }
            float level = miss < 1.8f ? Mathf.Lerp(0.85f, 0.35f, miss / 1.8f)
                : Vector3.Distance(muzzle, Body.Head.Body.position) < 14f ? 0.15f : 0f;
            // A new stimulus replaces the current one only if it is at least as strong as the
            // decayed alert.
            if (level > 0f && level >= Alert) {
                alertAt = muzzle;
                alertTime = Time.time;
                alertLevel = level;
            }
        }

        /// <summary>
        /// Sets full alert and, above strength 0.35, drops a held rifle with probability equal to
        /// strength. In animation mode a blast over 0.12 only staggers; in physics mode it starts a
        /// fall directed away from the centre.
        /// </summary>
        public void Blast(Vector3 centre, float strength) {
            if (!initialized || Body.Dead || strength <= 0f) return;
            alertAt = centre;
            alertTime = Time.time;
            alertLevel = 1f;
            if (Armed && strength > 0.35f && Range(0f, 1f) < strength) {
                Rifle.Drop((Body.Chest.Body.position - centre).normalized * 4f * strength + Vector3.up * 2f, false);
            }
            jolt = 1f;
            if (animOn) {
                if (strength > 0.12f) Enter(WEBodyPhase.Staggering);
                return;
            }
            if (strength > 0.12f && Phase != WEBodyPhase.OnGround) {
                FallReason = "blast";
                Enter(WEBodyPhase.Falling);
                fallDirection = Vector3.ProjectOnPlane(Body.Chest.Body.position - centre, Vector3.up).normalized;
            }
        }

        /// <summary>
        /// Two independent jobs. First a thud sound for impacts over 2 m/s of non-foot parts
        /// against bodies without a rigidbody, at most one per 0.3 s. Then the balance reaction
        /// below.
        /// </summary>
        private void OnBump(WEBone part, Collision hit) {
            if (initialized && Time.time >= nextThud && part != Body.Feet[0] && part != Body.Feet[1] && WEAudio.Instance) {
                float impact = hit.relativeVelocity.magnitude;
                if (impact > 2f && !hit.collider.attachedRigidbody) {
                    nextThud = Time.time + 0.3f;
                    WEAudio.Instance.BodyFall(hit.GetContact(0).point, impact / 5f * Mathf.Sqrt(part.Body.mass / 10f));
                }
            }
            // No reaction in the first second of life, during the 0.5 s cooldown, while falling or
            // lying, or in animation mode.
            if (!initialized || Body.Dead || age < 1f || age < collisionCooldown || Phase == WEBodyPhase.Falling || Phase == WEBodyPhase.OnGround) return;
            if (animOn) return;
            WEBone other = hit.collider.GetComponentInParent<WEBone>();
            // The body's own parts are ignored. A played soldier reacts to another ragdoll part
            // only if its owner is dead and the hit is faster than 6 m/s.
            if (other && other.Owner == Body) return;
            if (other && Played) {
                if (!other.Owner || !other.Owner.Dead || !(hit.relativeVelocity.magnitude > 6f)) return;
            }
            // shove is the velocity change the contact gives the whole body. Hits under 2.5 m/s
            // relative speed or under 0.2 shove are ignored, and a shove below 6 also needs a
            // non-kinematic rigidbody moving at 2 m/s or more.
            float shove = hit.impulse.magnitude / Body.TotalMass;
            if (hit.relativeVelocity.magnitude < 2.5f || shove < 0.2f) return;
            bool movingBody = hit.rigidbody && !hit.rigidbody.isKinematic && hit.rigidbody.velocity.magnitude >= 2f;
            if (shove < 6f && !movingBody) return;
            collisionCooldown = age + 0.5f;
            hitDip = Mathf.Max(hitDip, Mathf.Clamp(shove * 0.04f, 0.015f, 0.06f));
            // A played soldier only staggers below shove 1.8 (above 0.6) when not recovering.
            // Otherwise the body falls above 1.25, or above 0.5 while recovering, and anything
            // smaller staggers a standing body. Example: shove 1.0 staggers a played soldier but
            // makes a recovering AI soldier fall.
            if (Played && shove < 1.8f && !IsRecovering) {
                if (shove > 0.6f) Enter(WEBodyPhase.Staggering);
                return;
            }
            if (shove > 1.25f || IsRecovering && shove > 0.5f) {
                FallReason = "knocked by " + hit.collider.name;
                Enter(WEBodyPhase.Falling);
                return;
            }
            if (!IsRecovering) Enter(WEBodyPhase.Staggering);
        }

        private void FootSlip(int side, bool slip) {
            if (side < 0 || side > 1) return;
            Collider shape = Body.Feet[side].Shape;
            if (!shape || footSlipping[side] == slip) return;
            // One low-friction material is created on first use and shared by every soldier.
            if (!slipFoot) {
                slipFoot = new PhysicMaterial("DordaLin swinging foot") {
                    staticFriction = 0.05f,
                    dynamicFriction = 0.03f,
                    frictionCombine = PhysicMaterialCombine.Minimum
                };
            }
            // The foot's material is saved only on the switch to slipping, and footSlipping blocks
            // a repeat switch that would overwrite the saved material with the slip one.
            if (slip) {
                footGrip[side] = shape.sharedMaterial;
                shape.sharedMaterial = slipFoot;
            } else {
                shape.sharedMaterial = footGrip[side];
            }
            footSlipping[side] = slip;
        }

        private void FixedUpdate() {
            // A soldier with an enabled brain that was never initialised is given 1 s, then
            // initialised where it stands; a failure logs and restarts the 1 s wait.
            if (!initialized && Body && Brain && Brain.enabled) {
                if (notReadySince < 0f) {
                    notReadySince = Time.time;
                } else if (Time.time - notReadySince > 1f) {
                    Debug.LogWarning("[WE] soldat " + name + " pas mis en route à l'apparition : remise en route");
                    try {
                        Initialize(Body, transform.position);
                    } catch (Exception e) {
                        Debug.LogWarning("[WE] remise en route : " + e.Message);
                        notReadySince = Time.time;
                    }
                }
            }
            if (!initialized || !Body) return;
            InterpCheck();
            float dt = Time.fixedDeltaTime;
            stepCount++;
            // Death path, repeated every step while dead: leave animation, drop the rifle (slung
            // or not at random), release a pending throw, clear the balance drive and hand the
            // body to WERagdoll unless frozen.
            if (Body.Dead) {
                if (animOn) AnimExit();
                if (Armed) Rifle.Drop(Vector3.zero, Range(0f, 1f) < 0.5f);
                if (!thrown && Time.time - throwStart < ThrowTime + 0.2f) ReleaseThrow();
                balanceJoint.slerpDrive = default;
                Phase = WEBodyPhase.Dead;
                if (!Frozen) WERagdoll.Take(Body);
                return;
            }
            // A pending throw releases at ReleaseAt, or early if the phase leaves Walking; the
            // extra 0.2 s window catches a throw whose time ran out before it released.
            if (Time.time - throwStart < ThrowTime + 0.2f && !thrown) {
                if (ThrowProgress >= ReleaseAt || Phase != WEBodyPhase.Walking || !Throwing) ReleaseThrow();
            }
            if (Armed) {
                GripLoss loss = GripCheck();
                if (loss != GripLoss.None) Rifle.Drop(Vector3.zero, loss == GripLoss.Sling);
            }
            // A slung rifle is taken back once the soldier has stood balanced in Walking, with a
            // good grip, not reaching, and within 1.4 m of it for 0.6 s in a row.
            if (Rifle && !Rifle.Held && Rifle.Slung) {
                bool canRegrab = IsBalanced && Phase == WEBodyPhase.Walking && GripCheck() == GripLoss.None && !Orders.Reach
                    && Vector3.Distance(Rifle.transform.position, Body.Chest.Body.position) < 1.4f;
                regrab = canRegrab ? regrab + dt : 0f;
                if (regrab > 0.6f) {
                    Rifle.Restore(true);
                    regrab = 0f;
                }
            }
            // The balance drive is cleared every step; only code that wants balance this step
            // (WEBalance, DoLeap) sets it again.
            balanceJoint.slerpDrive = default;
            // Transient reactions decay here: flinch eases toward zero, stagger and hitDip with
            // time constants of 0.45 s and 0.42 s, and jolt linearly over 0.22 s.
            flinch = Vector3.Lerp(flinch, Vector3.zero, dt * 3.6f);
            stagger = Vector3.Lerp(stagger, Vector3.zero, 1f - Mathf.Exp(-dt / 0.45f));
            hitDip = Mathf.Lerp(hitDip, 0f, 1f - Mathf.Exp(-dt / 0.42f));
            jolt = Mathf.MoveTowards(jolt, 0f, dt / 0.22f);
            age += dt;
            phaseTime += dt;
            UpdateGround();
            SupportStrength = Mathf.Clamp01((LegStrength(0) + LegStrength(1)) * 0.5f);
            // Animation mode takes over the whole step when it is available; it only ends a
            // stagger after 1.1 s.
            if (AnimDrive(dt)) {
                if (Phase == WEBodyPhase.Staggering && phaseTime > 1.1f) Enter(WEBodyPhase.Walking);
                return;
            }
            switch (Phase) {
                // A fall becomes OnGround once settled and grounded and either the centre moves
                // below 1.6 m/s or WEMove.FallMax has passed.
                case WEBodyPhase.Falling:
                    BraceFall(dt);
                    if (phaseTime > WEMove.FallSettle && IsGrounded) {
                        if (Body.CenterVelocity().magnitude < 1.6f || phaseTime > WEMove.FallMax) Enter(WEBodyPhase.OnGround);
                    }
                    return;
                case WEBodyPhase.OnGround:
                    LieStill();
                    // Played soldiers may start getting up after 0.2 s; each failed attempt adds
                    // 0.3 s through recoveryRetry. The chest's forward pointing up selects the
                    // get-up from the back.
                    if (phaseTime > (Played ? 0.2f : WEMove.GroundWait) + recoveryRetry * 0.5f && CanStand && IsGrounded) {
                        getUpFromBack = Vector3.Dot(Body.Chest.transform.forward, Vector3.up) > 0f;
                        Vector3 facing = Vector3.ProjectOnPlane(Body.Pelvis.transform.forward, Vector3.up);
                        if (facing.sqrMagnitude > 0.08f) heading = Quaternion.LookRotation(facing.normalized);
                        ReplantFeet();
                        Enter(WEBodyPhase.Tucking);
                    }
                    return;
                case WEBodyPhase.Tucking:
                case WEBodyPhase.Kneeling:
                case WEBodyPhase.Standing:
                    GetUp(dt);
                    return;
                default:
                    // Walking and Staggering land here.
                    if (!CanStand) {
                        FallReason = "legs gave way";
                        Enter(WEBodyPhase.Falling);
                        return;
                    }
                    if (move.Kind != MoveKind.None) {
                        DoLeap();
                        return;
                    }
                    WEWalk(dt);
                    // sinking means the pelvis is too low (0.5 m, 0.42 m when played, less 0.12 m
                    // at full crouch) or tilted past the cosine threshold. fallEvidence builds
                    // while sinking and drains twice as fast otherwise; a fall needs 0.75 s of net
                    // evidence, or 1.7 s when played.
                    bool sinking = PelvisHeight < (Played ? 0.42f : 0.5f) - crouchBlend * 0.12f
                        || Vector3.Dot(Body.Pelvis.transform.up, Vector3.up) < (Played ? 0.15f : 0.25f);
                    fallEvidence = sinking ? fallEvidence + dt : Mathf.Max(0f, fallEvidence - dt * 2f);
                    // catchUntil strengthens WEBalance for 0.7 s after any sign of trouble.
                    if (sinking || BalanceError > 0.4f) catchUntil = age + 0.7f;
                    airTime = IsGrounded ? 0f : airTime + dt;
                    Vector3 pelvis = Body.Pelvis.Body.position;
                    // droppedOff: airborne long enough, pelvis low over the ground below it, and
                    // descending faster than 1.6 m/s.
                    bool droppedOff = airTime > (Played ? 1.5f : 0.8f)
                        && pelvis.y - GroundAt(pelvis) < 0.62f - crouchBlend * 0.2f - hunchBlend * 0.06f
                        && Body.Pelvis.Body.velocity.y < -1.6f;
                    if (fallEvidence > (Played ? 1.7f : 0.75f) || droppedOff) {
                        FallReason = fallEvidence > 0.4f ? "sank or tipped" : "lost footing";
                        Enter(WEBodyPhase.Falling);
                        return;
                    }
                    if (Phase == WEBodyPhase.Staggering && phaseTime > 1.1f) Enter(WEBodyPhase.Walking);
                    return;
            }
        }

        /// <summary>
        /// Computes right-hand grip and left-hand support points for the weapon from the chest
        /// position and the heading frame. Pistols use three layouts (aim, raised, low), long guns
        /// one per carry mode. dir is the barrel direction; for pistols when raised and for aim and
        /// hip carries it is replaced by the forward axis when the target lies more than 55 degrees
        /// to the side, so the arms do not cross behind the body.
        /// </summary>
        private void CarryHands(Vector3 chest, Vector3 fwd, Vector3 right, WECarry carry, Vector3 aimAt, out Vector3 grip, out Vector3 support) {
            Vector3 up = Vector3.up;
            Vector3 dir;
            // The first person carry is held at the hip, pointed where the player looks.
            if (carry == WECarry.FirstPerson) carry = WECarry.Hip;
            if (Rifle.Pistol) {
                bool raised = carry == WECarry.Aim || carry == WECarry.Hip || carry == WECarry.HighReady;
                grip = carry == WECarry.Aim ? chest + fwd * 0.42f + right * 0.05f + up * 0.2f
                    : raised ? chest + fwd * 0.3f + right * 0.06f + up * 0.06f
                    : chest + fwd * 0.27f + right * 0.04f - up * 0.14f;
                dir = raised ? aimAt - grip : fwd * 0.6f - up * 0.8f;
                if (Vector3.Angle(Vector3.ProjectOnPlane(dir, up), fwd) > 55f) dir = fwd;
                support = grip + Quaternion.LookRotation(dir.normalized, up) * Rifle.SupportLocal;
                return;
            }
            switch (carry) {
                case WECarry.Aim:
                    grip = Rifle.Launcher ? chest + fwd * 0.19f + right * 0.15f + up * (0.27f - Rifle.BoreHeight)
                        : chest + fwd * 0.2f + right * 0.13f + up * 0.1f;
                    dir = aimAt + up * 0.3f - grip;
                    break;
                case WECarry.Hip:
                    grip = chest + fwd * 0.25f + right * 0.17f + up * 0.03f;
                    dir = aimAt - grip;
                    break;
                case WECarry.HighReady:
                    grip = chest + fwd * 0.2f + right * 0.13f - up * 0.1f;
                    dir = Quaternion.AngleAxis(-12f, up) * fwd - up * 0.18f;
                    break;
                case WECarry.Sprint:
                    grip = chest + fwd * 0.22f + right * 0.13f - up * 0.16f;
                    dir = Quaternion.AngleAxis(-32f, up) * fwd - up * 0.32f;
                    break;
                case WECarry.Loose:
                    grip = chest + fwd * 0.14f + right * 0.18f - up * 0.4f;
                    dir = Quaternion.AngleAxis(-35f, up) * fwd * 0.45f - up * 0.9f;
                    break;
                default:
                    grip = chest + fwd * 0.2f + right * 0.14f - up * 0.3f;
                    dir = Quaternion.AngleAxis(-28f, up) * fwd - up * 0.62f;
                    break;
            }
            if (carry == WECarry.Aim || carry == WECarry.Hip) {
                if (Vector3.Angle(Vector3.ProjectOnPlane(dir, up), fwd) > 55f) dir = fwd;
            }
            // For long guns the support hand sits Rifle.Reach along the barrel from the grip.
            support = grip + dir.normalized * Rifle.Reach;
        }

        /// <summary>
        /// Keyframed path of one hand during a throw: five points in the chest and aim frame with
        /// per-side key times, each segment eased with SmoothStep. Right hand at t = 0.68: between
        /// keys 0.6 and 0.76, fraction 0.5, eased 0.5, halfway from the wind-up point behind the
        /// shoulder to the release point ahead.
        /// </summary>
        private static Vector3 ThrowArc(int side, float t, Vector3 c, Vector3 f) {
            Vector3 r = Vector3.Cross(Vector3.up, f);
            Vector3 u = Vector3.up;
            Vector3[] points = side == 1
                ? new Vector3[] { c + f * 0.2f + r * 0.14f - u * 0.12f, c + f * 0.27f + r * 0.03f + u * 0.02f, c - f * 0.2f + r * 0.25f + u * 0.36f, c + f * 0.55f + r * 0.07f + u * 0.34f, c + f * 0.3f - r * 0.14f - u * 0.22f }
                : new Vector3[] { c + f * 0.16f - r * 0.16f - u * 0.24f, c + f * 0.27f - r * 0.01f + u * 0.05f, c + f * 0.25f - r * 0.32f + u * 0.05f, c + f * 0.52f - r * 0.12f + u * 0.26f, c + f * 0.16f - r * 0.16f - u * 0.24f };
            float[] times = side == 1 ? new float[] { 0f, 0.28f, 0.6f, 0.76f, 1f } : new float[] { 0f, 0.16f, 0.3f, 0.62f, 0.9f };
            for (int i = 1; i < times.Length; i++) {
                // The last segment serves any t past the second-to-last key, its fraction clamped
                // to 1.
                if (t < times[i] || i == times.Length - 1) {
                    return Vector3.Lerp(points[i - 1], points[i], Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - times[i - 1]) / (times[i] - times[i - 1]))));
                }
            }
            return points[points.Length - 1];
        }

        /// <summary>
        /// Arm motors for standing and walking. Each arm starts from a swing pose tied to gaitCycle
        /// and blends toward an IK solution when it has a hand goal: rifle, hands up, reach, or a
        /// throw that overrides the others. The result is rate-limited into armPose and elbowPose
        /// before the joints are driven, and WEPose then handles chest, head and legs.
        /// </summary>
        private void DriveStandingPose() {
            float speed = Vector3.ProjectOnPlane(requestedVelocity - stagger, Vector3.up).magnitude;
            float walk = Mathf.Clamp01(speed / Mathf.Max(0.3f, WalkSpeed));
            float run = Mathf.Clamp01(speed / RunSpeed);
            float cycle = gaitCycle * Mathf.PI * 2f;
            float swing = Mathf.Lerp(6f, 38f, run);
            Vector3 chest = Body.Chest.Body.position;
            Vector3 chestRight = Body.Chest.transform.right;
            Vector3 chestForward = Body.Chest.transform.forward;
            Vector3 gripGoal = Vector3.zero;
            Vector3 supportGoal = Vector3.zero;
            Aiming = false;
            if (Armed) {
                // Without orders, an alert above 0.35 raises the rifle to high ready.
                WECarry carry = Orders.Active ? Orders.Carry : Alert > 0.35f ? WECarry.HighReady : default(WECarry);
                Aiming = carry == WECarry.Aim;
                Vector3 aimAt = Orders.Active && Orders.Face ? Orders.FaceTo : alertAt;
                CarryHands(chest, heading * Vector3.forward, heading * Vector3.right, carry, aimAt, out gripGoal, out supportGoal);
                // When the rifle is driven, the hands follow the rifle's actual transform instead
                // of the carry layout.
                if (Rifle.Driven) {
                    gripGoal = Rifle.transform.position + Body.Hands[1].transform.up * 0.03f;
                    supportGoal = Rifle.transform.TransformPoint(Rifle.SupportLocal) + Body.Hands[0].transform.up * 0.02f;
                }
                if (Aiming) {
                    Rifle.Aim(aimAt, 0.95f - run * 0.55f - walk * 0.12f);
                } else if (carry == WECarry.Hip) {
                    Rifle.Aim(aimAt, 0.6f - run * 0.4f);
                }
            }
            float throwT = ThrowProgress;
            for (int side = 0; side < 2; side++) {
                float phase = side == 0 ? Mathf.Cos(cycle) : -Mathf.Cos(cycle);
                Quaternion arm = Quaternion.Euler(-4f - phase * swing - jolt * 10f, 0f, (side == 0 ? -8f : 8f) * (1f + jolt * 0.6f));
                float elbow = -14f - Mathf.Max(0f, phase) * swing * 0.7f - walk * 6f - run * 55f - jolt * 25f;
                Vector3 handGoal = Vector3.zero;
                float reach = 0f;
                if (Armed) {
                    handGoal = side == 1 ? gripGoal : supportGoal;
                    reach = 1f;
                    float reload = Rifle.ReloadProgress;
                    if (reload > 0f && reload < 1f) {
                        handGoal = WEReload.Hand(this, side, reload, handGoal, chest, chestForward, chestRight);
                    }
                } else if (Orders.Active && Orders.HandsUp) {
                    handGoal = chest + Vector3.up * 0.52f + chestRight * (side == 0 ? -0.24f : 0.24f) + chestForward * 0.06f;
                    reach = 1f;
                } else if (reachBlend > 0.01f) {
                    if (side == 1 || Orders.TwoHands) {
                        handGoal = Orders.ReachTo + Vector3.up * 0.04f + (Orders.TwoHands ? chestRight * (side == 0 ? -0.11f : 0.11f) : Vector3.zero);
                        reach = reachBlend;
                    }
                }
                if (throwT > 0f) {
                    Vector3 toAim = Vector3.ProjectOnPlane(throwAim - chest, Vector3.up);
                    handGoal = ThrowArc(side, throwT, chest, toAim.sqrMagnitude > 0.01f ? toAim.normalized : chestForward);
                    reach = 1f;
                }
                // reach is scaled by 2.2 before easing, so a partial reach of about 0.45 already
                // gives a full blend.
                float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(reach * 2.2f));
                if (blend > 0f && SolveArm(side, handGoal, out Quaternion solved, out float solvedElbow)) {
                    arm = Quaternion.Slerp(arm, solved, blend);
                    elbow = Mathf.Lerp(elbow, solvedElbow, blend);
                }
                bool holds = Armed && Rifle.Driven && blend > 0.5f;
                // Rate limit in degrees per step: 240 to 500 per second for free swing, 3000 per
                // second while holding a driven rifle or throwing. The elbow angle uses the same
                // number.
                float turn = (holds || throwT > 0f ? 3000f : 240f + run * 260f) * Time.fixedDeltaTime;
                armPose[side] = Quaternion.RotateTowards(armPose[side], arm, turn);
                elbowPose[side] = Mathf.MoveTowards(elbowPose[side], elbow, turn);
                float stiff = throwT > 0f ? 1.7f : Armed ? 1.35f : 1f;
                Drive(Body.UpperArms[side], armPose[side], 190f * stiff, 24f * stiff, 62f * stiff, 0.04f, 1f);
                Drive(Body.Forearms[side], Quaternion.Euler(elbowPose[side], 0f, 0f), 150f * stiff, 19f * stiff, 45f * stiff, 0.04f, 1f);
                if (holds) {
                    HoldRifle(side, handGoal);
                } else {
                    holdingRifle[side] = false;
                }
                Drive(Body.Hands[side], Quaternion.Euler(Armed ? -22f : -14f * blend - 6f, 0f, 0f), 50f, 9f, 20f, 0.05f, 1f);
            }
            WEPose(walk, run, 0f);
        }

        /// <summary>
        /// Extra spring force pulling a hand onto its grip point, half of it applied back to the
        /// chest. The goal velocity comes from consecutive goals and is smoothed, so the hand
        /// tracks a moving rifle. A hand more than 0.35 m off (0.1225 is its square) is left to the
        /// joint motors, and the force is capped at 260.
        /// </summary>
        private void HoldRifle(int side, Vector3 goal) {
            Rigidbody hand = Body.Hands[side].Body;
            float dt = Time.fixedDeltaTime;
            Vector3 goalVelocity = holdingRifle[side] ? (goal - heldPoint[side]) / dt : Vector3.zero;
            heldVelocity[side] = holdingRifle[side] ? Vector3.Lerp(heldVelocity[side], goalVelocity, 0.25f) : Vector3.zero;
            heldPoint[side] = goal;
            holdingRifle[side] = true;
            Vector3 error = goal - hand.position;
            if (error.sqrMagnitude > 0.1225f) return;
            Vector3 pull = Vector3.ClampMagnitude((error * 1600f + (heldVelocity[side] - hand.velocity) * 60f) * hand.mass, 260f);
            hand.AddForce(pull);
            Body.Chest.Body.AddForce(-pull * 0.5f);
        }

        /// <summary>
        /// Two-bone IK from the shoulder anchor to goal. Reach is clamped to 0.12–0.59 m, and along
        /// is the law-of-cosines distance along the reach to the elbow's foot point, the first
        /// constant acting as the squared upper-arm length and the second as the squared forearm
        /// length. The pole pushes the elbow out, down and back. It outputs the upper-arm rotation
        /// relative to the chest and a negative elbow angle of 8–140 degrees; false means
        /// degenerate geometry, and callers keep their fallback pose.
        /// </summary>
        private bool SolveArm(int side, Vector3 goal, out Quaternion relative, out float elbow) {
            relative = Quaternion.identity;
            elbow = -16f;
            Vector3 shoulder = Body.Chest.Body.position + Body.Chest.Body.rotation * Body.UpperArms[side].Joint.connectedAnchor;
            Vector3 reach = goal - shoulder;
            if (reach.sqrMagnitude < 0.0001f) return false;
            float length = Mathf.Clamp(reach.magnitude, 0.12f, 0.59f);
            Vector3 dir = reach.normalized;
            Vector3 pole = Vector3.ProjectOnPlane(Body.Chest.transform.right * (side == 0 ? -1f : 1f) + Vector3.down * 0.4f - Body.Chest.transform.forward * 0.2f, dir).normalized;
            if (pole.sqrMagnitude < 0.1f) {
                pole = Vector3.ProjectOnPlane(Vector3.forward, dir).normalized;
            }
            float along = (length * length + 0.08409999f - 0.12602499f) / (2f * length);
            Vector3 elbowPoint = shoulder + dir * along + pole * Mathf.Sqrt(Mathf.Max(0.0001f, 0.08409999f - along * along));
            Vector3 upper = (elbowPoint - shoulder).normalized;
            Vector3 lower = (shoulder + dir * length - elbowPoint).normalized;
            Vector3 bend = Vector3.ProjectOnPlane(lower, upper).normalized;
            if (bend.sqrMagnitude < 0.01f) return false;
            relative = Quaternion.Inverse(Body.Chest.Body.rotation) * Quaternion.LookRotation(bend, -upper);
            elbow = -Mathf.Clamp(Vector3.Angle(upper, lower), 8f, 140f);
            return true;
        }

        /// <summary>
        /// Priority order: facing order, then a fresh alert (above 0.3, under 6 s old), then down
        /// the path when moving faster than 70% of walk speed, then a random glance every 1.2–3.6
        /// s. Otherwise GazePoint keeps its last value. threat is true for the first two.
        /// </summary>
        private Vector3 LookTarget(out bool threat) {
            threat = false;
            Vector3 head = Body.Head.Body.position;
            if (Orders.Active && Orders.Face) {
                threat = true;
                GazePoint = Orders.FaceTo;
            } else if (Alert > 0.3f && Time.time - alertTime < 6f) {
                threat = true;
                GazePoint = alertAt;
            } else if (smoothVelocity.magnitude > WalkSpeed * 0.7f) {
                GazePoint = head + heading * Vector3.forward * 3f + Vector3.down * 0.55f;
            } else if (age >= nextLook) {
                nextLook = age + Range(1.2f, 3.6f);
                GazePoint = head + heading * Quaternion.Euler(Range(-8f, 16f), Range(-60f, 60f), 0f) * Vector3.forward * 4f;
            }
            return GazePoint;
        }

        /// <summary>
        /// Yaw in degrees of the target seen from the given frame, positive to the right, with
        /// local z floored at -0.2 before the atan2.
        /// </summary>
        private static float YawTowards(Quaternion frame, Vector3 from, Vector3 target) {
            Vector3 local = Quaternion.Inverse(frame) * (target - from);
            return Mathf.Atan2(local.x, Mathf.Max(local.z, -0.2f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Losing any arm part drops the weapon; falling, lying, or a get-up phase that is not a
        /// pickup slings it.
        /// </summary>
        public GripLoss GripCheck() {
            for (int side = 0; side < 2; side++) {
                if (Body.UpperArms[side].Lost || Body.Forearms[side].Lost || Body.Hands[side].Lost) {
                    return GripLoss.Drop;
                }
            }
            bool down = Phase == WEBodyPhase.Falling || Phase == WEBodyPhase.OnGround || IsRecovering && !pickingUp;
            return down ? GripLoss.Sling : GripLoss.None;
        }

        /// <summary>
        /// Reaches both arms toward the fall to catch the body. fallDirection follows the
        /// horizontal centre velocity, or the chest's up axis when nearly still, with a 0.12 s time
        /// constant. brace fades from 1 to 0 between 0.9 and 1.4 s into the fall, and over 0.35 s
        /// after the chest, pelvis or head first finds support; each drive keeps a floor of 0.06.
        /// </summary>
        private void BraceFall(float dt) {
            Vector3 flat = Vector3.ProjectOnPlane(Body.CenterVelocity(), Vector3.up);
            Vector3 chestUp = Vector3.ProjectOnPlane(Body.Chest.transform.up, Vector3.up);
            Vector3 toward = flat.sqrMagnitude > 0.04f ? flat.normalized : chestUp.sqrMagnitude > 0.01f ? chestUp.normalized : fallDirection;
            fallDirection = Vector3.Slerp(fallDirection, toward, 1f - Mathf.Exp(-dt / 0.12f)).normalized;
            if (!landed && phaseTime > 0.12f) {
                if (Supported(Body.Chest, out _) || Supported(Body.Pelvis, out _) || Supported(Body.Head, out _)) {
                    landed = true;
                    landedAge = phaseTime;
                }
            }
            float brace = Mathf.Clamp01(1f - (phaseTime - 0.9f) / 0.5f) * (landed ? Mathf.Clamp01(1f - (phaseTime - landedAge) / 0.35f) : 1f);
            // A positive value means falling forward and a negative one backward; the head and
            // chest pitch are chosen from it.
            float facing = Vector3.Dot(fallDirection, Vector3.ProjectOnPlane(Body.Chest.transform.forward, Vector3.up).normalized);
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                Vector3 shoulder = Body.Chest.transform.TransformPoint(Body.UpperArms[side].Joint.connectedAnchor);
                Vector3 reachDir = (fallDirection * 0.75f + Vector3.down * 0.55f + Body.Chest.transform.right * (sign * 0.25f)).normalized;
                Quaternion arm = Quaternion.Euler(-20f, 0f, sign * 18f);
                float elbow = -30f;
                if (SolveArm(side, shoulder + reachDir * 0.58f, out Quaternion solved, out float solvedElbow)) {
                    arm = solved;
                    elbow = Mathf.Max(solvedElbow, -35f);
                }
                Drive(Body.UpperArms[side], arm, 170f, 16f, 60f, 0.05f, Mathf.Max(0.06f, brace));
                Drive(Body.Forearms[side], Quaternion.Euler(elbow, 0f, 0f), 120f, 12f, 40f, 0.05f, Mathf.Max(0.06f, brace));
                Drive(Body.Hands[side], Quaternion.Euler(18f, 0f, 0f), 40f, 6f, 15f, 0.05f, Mathf.Max(0.06f, brace * 0.8f));
                Drive(Body.Thighs[side], Quaternion.Euler(-26f, 0f, sign * 4f), 260f, 22f, 80f, 0.06f, Mathf.Max(0.06f, brace * 0.45f));
                Drive(Body.Shins[side], Quaternion.Euler(40f, 0f, 0f), 260f, 22f, 80f, 0.06f, Mathf.Max(0.06f, brace * 0.45f));
                Drive(Body.Feet[side], Body.Feet[side].RestRelative, 45f, 9f, 18f, 0.06f, 0.06f);
            }
            float headPitch = facing < -0.3f ? 34f : facing > 0.3f ? -24f : 14f;
            Drive(Body.Head, Quaternion.Euler(headPitch, 0f, 0f), 110f, 12f, 38f, 0.06f, Mathf.Max(0.1f, brace * 0.9f));
            Drive(Body.Chest, Quaternion.Euler(facing < -0.3f ? 18f : 4f, 0f, 0f), 500f, 40f, 150f, 0.08f, Mathf.Max(0.06f, brace * 0.55f));
        }

        /// <summary>
        /// A soft, heavily smoothed lying pose; scales of 0.3 or less let the body settle under
        /// gravity.
        /// </summary>
        private void LieStill() {
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                Drive(Body.Thighs[side], Quaternion.Euler(-15f, 0f, sign * 3f), 250f, 22f, 80f, 0.25f, 0.3f);
                Drive(Body.Shins[side], Quaternion.Euler(25f, 0f, 0f), 250f, 22f, 80f, 0.25f, 0.3f);
                Drive(Body.Feet[side], Body.Feet[side].RestRelative, 45f, 9f, 18f, 0.2f, 0.15f);
                Drive(Body.UpperArms[side], Quaternion.Euler(-15f, 0f, sign * 12f), 140f, 14f, 45f, 0.25f, 0.3f);
                Drive(Body.Forearms[side], Quaternion.Euler(-30f, 0f, 0f), 110f, 12f, 35f, 0.25f, 0.3f);
                Drive(Body.Hands[side], Quaternion.Euler(-20f, 0f, 0f), 40f, 6f, 15f, 0.2f, 0.3f);
            }
            Drive(Body.Chest, Quaternion.Euler(6f, 0f, 0f), 400f, 32f, 130f, 0.15f, 0.3f);
            Drive(Body.Head, Quaternion.Euler(10f, 0f, 0f), 100f, 10f, 34f, 0.12f, 0.3f);
        }

        /// <summary>
        /// Three timed recovery phases. phaseTime gets an extra dt times WEMove.RecoverBoost (plus
        /// 0.9 when played) on top of FixedUpdate's advance. Each phase lerps pelvis height, torso
        /// pitch, hip, knee and shoulder angles and a hand push weight, and moves on when its time
        /// and body checks pass. Lost leg strength sends the body back to OnGround; overrunning or
        /// leaving the ground calls Retry.
        /// </summary>
        private void GetUp(float dt) {
            phaseTime += dt * (WEMove.RecoverBoost + (Played ? 0.9f : 0f));
            if (!CanStand) {
                Enter(WEBodyPhase.OnGround);
                return;
            }
            requestedVelocity = smoothVelocity = Vector3.zero;
            float height, pitch, hip, knee, shoulder, push;
            // A pickup uses Tucking from standing, going down rather than up. It moves to Kneeling
            // once past 1.1 s with the pelvis below 0.62 m, or after 2.2 s.
            if (Phase == WEBodyPhase.Tucking && pickingUp) {
                float t = Mathf.SmoothStep(0f, 1f, phaseTime / 0.9f);
                height = Mathf.Lerp(StandHeight * 0.95f, 0.45f, t);
                pitch = Mathf.Lerp(4f, 22f, t);
                hip = Mathf.Lerp(-8f, -82f, t);
                knee = Mathf.Lerp(14f, 118f, t);
                shoulder = -40f;
                push = t;
                if (phaseTime > 1.1f && PelvisHeight < 0.62f || phaseTime > 2.2f) {
                    Enter(WEBodyPhase.Kneeling);
                }
            } else if (Phase == WEBodyPhase.Tucking) {
                float t = Mathf.Clamp01(phaseTime / 1.05f);
                height = Mathf.Lerp(0.29f, 0.42f, t);
                pitch = Mathf.Lerp(getUpFromBack ? -28f : 65f, 38f, t);
                hip = -82f;
                knee = 118f;
                shoulder = -72f;
                push = 1f - 0.6f * t;
                if (phaseTime > 1.1f && IsGrounded && PelvisHeight > 0.32f && Vector3.Dot(Body.Pelvis.transform.up, Vector3.up) > 0.4f) {
                    Enter(WEBodyPhase.Kneeling);
                }
            } else if (Phase == WEBodyPhase.Kneeling) {
                float t = Mathf.SmoothStep(0f, 1f, phaseTime / 1.15f);
                height = Mathf.Lerp(0.42f, 0.73f, t);
                pitch = Mathf.Lerp(38f, 17f, t);
                hip = Mathf.Lerp(-82f, -38f, t);
                knee = Mathf.Lerp(118f, 70f, t);
                shoulder = Mathf.Lerp(-72f, -28f, t);
                push = 0.4f * (1f - t);
                // Kneeling needs at least one foot in contact and the pelvis above 0.6 m after 1.2
                // s.
                if (phaseTime > 1.2f && (footContact[0] || footContact[1]) && PelvisHeight > 0.6f) {
                    Enter(WEBodyPhase.Standing);
                }
            } else {
                float t = Mathf.SmoothStep(0f, 1f, phaseTime / 1.35f);
                height = Mathf.Lerp(0.73f, StandHeight, t);
                pitch = Mathf.Lerp(17f, 0f, t);
                hip = Mathf.Lerp(-38f, -6f, t);
                knee = Mathf.Lerp(70f, 12f, t);
                shoulder = Mathf.Lerp(-28f, 0f, t);
                push = 0f;
                // Success resets the retry penalty, replants the feet where they stand and delays
                // the first step by 0.25 s.
                if (phaseTime > 1.45f && PelvisHeight > 0.78f && Vector3.Dot(Body.Pelvis.transform.up, Vector3.up) > 0.75f) {
                    recoveryRetry = 0f;
                    ReplantFeet();
                    nextStep = age + 0.25f;
                    Enter(WEBodyPhase.Walking);
                    return;
                }
                if (phaseTime > 3.6f) {
                    Retry();
                    return;
                }
            }
            // Watchdog shared by all three phases: Retry falls again and lengthens the next wait.
            if (phaseTime > 4.5f || !IsGrounded && phaseTime > 0.7f) {
                Retry();
                return;
            }
            Vector3 pelvis = Body.Pelvis.Body.position;
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                // Feet slide toward points under the hips at most 0.8 m/s; during a pickup tuck
                // they stay where they are.
                Vector3 footGoal = pelvis + heading * new Vector3(sign * 0.17f, 0f, Phase == WEBodyPhase.Tucking ? -0.13f : -0.02f);
                footGoal.y = GroundAt(footGoal) + 0.07f;
                if (!pickingUp || Phase != WEBodyPhase.Tucking) {
                    footGoals[side] = Vector3.MoveTowards(footGoals[side], footGoal, dt * 0.8f);
                }
                DriveFoot(side, footGoals[side], 1f);
                Drive(Body.Thighs[side], Quaternion.Euler(hip, 0f, sign * 5f), 950f, 58f, 270f, 0.06f, 1f);
                Drive(Body.Shins[side], Quaternion.Euler(knee, 0f, 0f), 1100f, 60f, 280f, 0.06f, 1f);
                // Foot angle offsets hip, knee and torso pitch so the sole stays roughly flat,
                // limited to ±35 degrees.
                Drive(Body.Feet[side], Quaternion.Euler(Mathf.Clamp(-hip - knee - pitch, -35f, 35f), 0f, 0f), 680f, 36f, 170f, 0.06f, 1f);
                Quaternion arm = Quaternion.Euler(shoulder, 0f, sign * 18f);
                float elbow = -25f;
                // During a pickup the right hand reaches for the pick point while tucking; when
                // armed, both hands instead hold the rifle at the low carry.
                if (pickingUp && (side == 1 && Phase == WEBodyPhase.Tucking || Armed)) {
                    Vector3 forward = heading * Vector3.forward;
                    Vector3 right = heading * Vector3.right;
                    Vector3 carry = Body.Chest.Body.position + forward * 0.2f + right * 0.14f - Vector3.up * 0.3f;
                    Vector3 handGoal;
                    if (Armed) {
                        handGoal = side != 1
                            ? carry + (Quaternion.AngleAxis(-28f, Vector3.up) * forward - Vector3.up * 0.62f).normalized * 0.36f
                            : carry;
                    } else {
                        handGoal = pickPoint + Vector3.up * 0.03f;
                    }
                    if (SolveArm(side, handGoal, out Quaternion solved, out float solvedElbow)) {
                        arm = solved;
                        elbow = solvedElbow;
                    }
                } else if (push > 0.01f) {
                    Vector3 palm = Body.Chest.transform.TransformPoint(Body.UpperArms[side].Joint.connectedAnchor)
                        + heading * new Vector3(sign * 0.1f, 0f, getUpFromBack ? -0.12f : 0.16f);
                    palm.y = GroundAt(palm) + 0.05f;
                    if (SolveArm(side, palm, out Quaternion solved, out float solvedElbow)) {
                        arm = Quaternion.Slerp(arm, solved, push);
                        elbow = Mathf.Lerp(elbow, solvedElbow, push);
                    }
                }
                Drive(Body.UpperArms[side], arm, 250f, 24f, 85f, 0.07f, 1f);
                Drive(Body.Forearms[side], Quaternion.Euler(elbow, 0f, 0f), 170f, 18f, 65f, 0.07f, 1f);
                Drive(Body.Hands[side], Quaternion.Euler(-15f + 30f * push, 0f, 0f), 70f, 9f, 30f, 0.07f, 1f);
            }
            Drive(Body.Chest, Quaternion.Euler(-pitch * 0.35f, 0f, 0f), 850f, 60f, 260f, 0.09f, 1f);
            Drive(Body.Head, Quaternion.Euler(-10f - pitch * 0.15f, 0f, 0f), 110f, 15f, 38f, 0.1f, 1f);
            // recovering = true lets WEBalance act on any supported part, not only the feet.
            Balance(height, heading * Quaternion.Euler(pitch, 0f, 0f), 1f, true);
        }

        private void Retry() {
            recoveryRetry = Mathf.Min(3f, recoveryRetry + 0.6f);
            Enter(WEBodyPhase.Falling);
        }

        /// <summary>
        /// Scales the requested motor by part strength, the caller's scale and a jolt boost of up
        /// to 30%; leg parts lose up to another 45% when SupportStrength is low. Example: a leg
        /// part at strength 1 with support 0.5 and no jolt gets authority 0.775.
        /// </summary>
        private void Drive(WEBone part, Quaternion relative, float spring, float damping, float maximum, float smoothing = 0f, float scale = 1f) {
            if (part.Lost) return;
            float authority = Mathf.Clamp01(part.Strength) * scale * (1f + jolt * 0.3f);
            if (part.IsLeg) {
                authority *= Mathf.Lerp(0.55f, 1f, SupportStrength);
            }
            Motor(part, relative, spring, damping, maximum, authority, smoothing);
        }

        /// <summary>
        /// Smooths the motor settings and target before WEMuscle.Apply. The first drive of a part
        /// snaps both; later, force rises at rate 10 and falls at rate 24 per second, and the
        /// target slerps with time constant smoothing, where 0 means immediate. Spring and maximum
        /// scale linearly with authority, damping with its square root.
        /// </summary>
        private void Motor(WEBone part, Quaternion relative, float spring, float damping, float maximum, float authority, float smoothing) {
            if (!part || !part.Joint || part.Severed) return;
            int index = part.Index;
            float dt = Time.fixedDeltaTime;
            authority = Mathf.Max(0f, authority);
            Vector3 target = new Vector3(spring * authority, damping * Mathf.Sqrt(authority), maximum * authority);
            if (!primed[index]) {
                primed[index] = true;
                force[index] = target;
                pose[index] = relative;
            } else {
                force[index] = Vector3.Lerp(force[index], target, 1f - Mathf.Exp(-dt * (target.x > force[index].x ? 10f : 24f)));
                pose[index] = smoothing > 0f ? Quaternion.Slerp(pose[index], relative, 1f - Mathf.Exp(-dt / smoothing)) : relative;
            }
            WEMuscle.Apply(part, pose[index], force[index].x, force[index].y, force[index].z, 1f, false);
        }

        /// <summary>
        /// Clears the balance drive and eases every part toward its rest pose at the given
        /// authority.
        /// </summary>
        private void Relax(float authority) {
            balanceJoint.slerpDrive = default;
            foreach (WEBone part in Body.Parts) {
                Motor(part, part.RestRelative, 45f, 9f, 18f, authority, 0.05f);
            }
        }

        private void DriveFoot(int side, Vector3 goal, float strength) {
            WEFoot(side, goal, strength);
        }

        private void Balance(float height, Quaternion orientation, float authority, bool recovering) {
            WEBalance(height, orientation, authority, recovering);
        }

        /// <summary>
        /// groundHeight becomes the mean support height of the feet in contact. When neither foot
        /// is down, any supported part counts; with no contact at all, a 3 m ray below the pelvis
        /// is tried, and if that misses too the old value stays. IsGrounded is true for any support
        /// contact.
        /// </summary>
        private void UpdateGround() {
            float sum = 0f;
            int count = 0;
            for (int side = 0; side < 2; side++) {
                footContact[side] = Supported(Body.Feet[side], out Vector3 point);
                if (footContact[side]) {
                    sum += point.y;
                    count++;
                }
            }
            IsGrounded = footContact[0] || footContact[1];
            if (!IsGrounded) {
                foreach (WEBone part in Body.Parts) {
                    if (Supported(part, out Vector3 point)) {
                        IsGrounded = true;
                        sum += point.y;
                        count++;
                    }
                }
            }
            if (count > 0) {
                groundHeight = sum / count;
                return;
            }
            if (Physics.Raycast(Body.Pelvis.Body.position + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 3f, GroundMask, QueryTriggerInteraction.Ignore)) {
                groundHeight = hit.point.y;
            }
        }

        /// <summary>
        /// A part is supported if its bone reports a support point, or else if a 7 cm ray from just
        /// above the bottom of its collider hits ground with normal.y of at least 0.55, about 57
        /// degrees of slope.
        /// </summary>
        private static bool Supported(WEBone part, out Vector3 point) {
            point = Vector3.zero;
            if (!part || part.Severed || !part.Shape) return false;
            if (part.HasSupport) {
                point = part.SupportPoint;
                return true;
            }
            Bounds bounds = part.Shape.bounds;
            if (!Physics.Raycast(new Vector3(bounds.center.x, bounds.min.y + 0.04f, bounds.center.z), Vector3.down, out RaycastHit hit, 0.07f, GroundMask, QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.55f) {
                return false;
            }
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Fallback landing test for a swinging foot: the collider bottom within 4.5 cm of the
        /// ground below it.
        /// </summary>
        private bool FootDown(int side) {
            Collider shape = Body.Feet[side].Shape;
            if (shape) {
                return shape.bounds.min.y - GroundAt(Body.Feet[side].Body.position) < 0.045f;
            }
            return false;
        }

        /// <summary>
        /// Casts down 2.6 m from 0.6 m above the pelvis height at p's x and z, accepting only
        /// walkable normals, and falls back to groundHeight; p.y itself is ignored.
        /// </summary>
        private float GroundAt(Vector3 p) {
            if (Physics.Raycast(new Vector3(p.x, Body.Pelvis.Body.position.y + 0.6f, p.z), Vector3.down, out RaycastHit hit, 2.6f, GroundMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.55f) {
                return hit.point.y;
            }
            return groundHeight;
        }

        /// <summary>
        /// Cancels any swing and plants each foot where it is, at ground plus 7 cm.
        /// </summary>
        private void ReplantFeet() {
            swingFoot = -1;
            for (int side = 0; side < 2; side++) {
                planted[side] = Body.Feet[side].Body.position;
                planted[side].y = GroundAt(planted[side]) + 0.07f;
                footGoals[side] = planted[side];
            }
        }

        /// <summary>
        /// Central phase switch. Leaving walking restores foot grip; any phase other than Walking
        /// ends a leap, which restores collisions; Walking, Falling and OnGround cancel a pickup;
        /// Falling also cancels the swing and nearly relaxes every motor. phaseTime and
        /// fallEvidence restart.
        /// </summary>
        private void Enter(WEBodyPhase phase) {
            if (phase != WEBodyPhase.Walking && phase != WEBodyPhase.Staggering) {
                FootSlip(0, false);
                FootSlip(1, false);
            }
            if (move.Kind != MoveKind.None && phase != WEBodyPhase.Walking) {
                EndLeap();
            }
            Phase = phase;
            phaseTime = 0f;
            fallEvidence = 0f;
            if (phase == WEBodyPhase.Walking || phase == WEBodyPhase.Falling || phase == WEBodyPhase.OnGround) {
                pickingUp = false;
            }
            if (phase == WEBodyPhase.Falling) {
                swingFoot = -1;
                landed = false;
                Relax(0.02f);
            }
        }

        /// <summary>
        /// Makes every part kinematic and motionless with interpolation off; while Frozen,
        /// FixedUpdate does not hand a dead body to WERagdoll and animation mode is not used.
        /// </summary>
        public void Freeze() {
            if (Frozen || !Body) return;
            Frozen = true;
            foreach (WEBone part in Body.Parts) {
                if (part && part.Body) {
                    part.Body.velocity = Vector3.zero;
                    part.Body.angularVelocity = Vector3.zero;
                    part.Body.interpolation = RigidbodyInterpolation.None;
                    part.Body.isKinematic = true;
                }
            }
        }

        public void Unfreeze() {
            if (!Frozen || !Body) return;
            Frozen = false;
            foreach (WEBone part in Body.Parts) {
                if (part && part.Body) {
                    part.Body.isKinematic = false;
                }
            }
        }

        /// <summary>
        /// Chooses the leap for the given direction and returns the wall point, top, landing and
        /// obstacle for TryMove. Anything that does not fit a vault or climb falls back to Jump.
        /// </summary>
        public MoveKind Probe(Vector3 direction, out Vector3 near, out Vector3 top, out Vector3 landing, out Collider obstacle) {
            near = top = landing = Vector3.zero;
            obstacle = null;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude < 0.0001f) return MoveKind.Jump;
            direction.Normalize();
            Vector3 pelvis = Body.Pelvis.Body.position;
            float floor = GroundAt(pelvis);
            // A sphere at knee height, 0.45 m above the floor, sweeps 1.3 m ahead; no hit, or a
            // walkable slope, means a plain jump.
            if (!Physics.SphereCast(new Vector3(pelvis.x, floor + 0.45f, pelvis.z), 0.15f, direction, out RaycastHit wall, 1.3f, GroundMask, QueryTriggerInteraction.Ignore)
                || wall.normal.y > 0.6f) {
                return MoveKind.Jump;
            }
            obstacle = wall.collider;
            Vector3 over = wall.point + direction * 0.2f;
            // Finds the top surface just past the wall face. Rises of 0.3 to 1.85 m qualify, and
            // the top needs 1 m of headroom.
            if (!Physics.Raycast(new Vector3(over.x, floor + 2.6f, over.z), Vector3.down, out RaycastHit surface, 2.6f, GroundMask, QueryTriggerInteraction.Ignore)) {
                return MoveKind.Jump;
            }
            float rise = surface.point.y - floor;
            if (rise < 0.3f || rise > 1.85f) return MoveKind.Jump;
            near = wall.point;
            top = surface.point;
            if (Physics.Raycast(top + Vector3.up * 0.05f, Vector3.up, 1f, GroundMask, QueryTriggerInteraction.Ignore)) {
                return MoveKind.Jump;
            }
            // Walks along the top in 0.15 m steps up to 2 m to measure its depth. It ends where
            // the surface drops more than 0.25 m or vanishes; a rise over 0.12 m means another
            // wall and falls back to a jump.
            float depth = 0f;
            for (float d = 0.3f; d <= 2f; d += 0.15f) {
                Vector3 p = wall.point + direction * d;
                if (!Physics.Raycast(new Vector3(p.x, floor + 2.6f, p.z), Vector3.down, out surface, 2.6f, GroundMask, QueryTriggerInteraction.Ignore)
                    || surface.point.y < top.y - 0.25f) {
                    depth = d;
                    break;
                }
                if (surface.point.y > top.y + 0.12f) return MoveKind.Jump;
                depth = d;
            }
            // Low, thin obstacles are vaulted if flat, free ground lies 0.55 m beyond the far
            // edge, at most 1.6 m lower. Rise 1.0 m and depth 0.45 m can vault; rise 1.5 m and
            // depth 1.2 m fails the vault test and becomes a climb, since depth exceeds 0.7.
            if (rise <= 1.25f && depth <= 1.25f) {
                Vector3 beyond = wall.point + direction * (depth + 0.55f);
                if (!Physics.Raycast(new Vector3(beyond.x, top.y + 1f, beyond.z), Vector3.down, out surface, top.y + 1f - floor + 1.2f, GroundMask, QueryTriggerInteraction.Ignore)) {
                    return MoveKind.Jump;
                }
                landing = surface.point;
                if (surface.normal.y < 0.7f || top.y - landing.y > 1.6f) return MoveKind.Jump;
                if (Physics.CheckCapsule(landing + Vector3.up * 0.5f, landing + Vector3.up * 1.6f, 0.25f, GroundMask, QueryTriggerInteraction.Ignore)) {
                    return MoveKind.Jump;
                }
                return MoveKind.Vault;
            }
            // A climb onto a deep top needs a clear capsule where the pelvis will end.
            if (depth > 0.7f) {
                landing = wall.point + direction * 0.65f;
                landing.y = top.y;
                if (Physics.CheckCapsule(landing + Vector3.up * 0.4f, landing + Vector3.up * 1.7f, 0.25f, GroundMask, QueryTriggerInteraction.Ignore)) {
                    return MoveKind.Jump;
                }
                return MoveKind.Climb;
            }
            return MoveKind.Jump;
        }

        /// <summary>
        /// Starts a leap if all the preconditions listed in JumpWhy hold. With jumpIfNothing false
        /// it only commits to a vault or climb. While WEBunker.On, vaults and climbs become plain
        /// jumps. A, B and C are pelvis targets for DoLeap's or AnimLeap's path.
        /// </summary>
        public bool TryMove(Vector3 direction, bool jumpIfNothing = true) {
            if (move.Kind != MoveKind.None || Phase != WEBodyPhase.Walking || Body.Dead || !CanStand || Limp > 0.45f || Throwing || pickingUp || airTime > 0.18f) {
                return false;
            }
            MoveKind kind = Probe(direction, out Vector3 near, out Vector3 top, out Vector3 landing, out Collider obstacle);
            if (kind == MoveKind.Jump && !jumpIfNothing) return false;
            if (kind != MoveKind.Jump && WEBunker.On) {
                if (!jumpIfNothing) return false;
                kind = MoveKind.Jump;
                obstacle = null;
            }
            Vector3 start = Body.Pelvis.Body.position;
            Vector3 dir = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            float floor = GroundAt(start);
            move = new Leap { Kind = kind, Start = Time.time, Over = obstacle, A = start };
            switch (kind) {
                case MoveKind.Jump: {
                    // A jump carries the current horizontal velocity, or 0.8 m/s along dir when
                    // nearly still, for 0.62 s, peaks 0.8 m above the start and lands at standing
                    // height over the ground there.
                    Vector3 run = Vector3.ProjectOnPlane(Body.CenterVelocity(), Vector3.up);
                    if (run.magnitude < 0.5f) run = dir * 0.8f;
                    move.Duration = 0.62f;
                    move.B = start + run * 0.31f + Vector3.up * 0.8f;
                    move.C = start + run * 0.62f;
                    move.C.y = GroundAt(move.C) + StandHeight;
                    // In bunker mode the landing may not end more than 0.12 m above standing
                    // height over the start floor.
                    if (WEBunker.On && move.C.y > floor + StandHeight + 0.12f) {
                        move.C.y = floor + StandHeight;
                    }
                    break;
                }
                case MoveKind.Vault:
                    // Vaults and climbs take longer the higher the top: a 1 m rise gives 1.2 s for
                    // a vault and 1.6 s for a climb.
                    move.Duration = 0.75f + (top.y - floor) * 0.45f;
                    move.B = top + dir * 0.15f + Vector3.up * 0.9f;
                    move.C = landing + Vector3.up * StandHeight + dir * 0.25f;
                    move.Hand = top + dir * 0.05f - Vector3.Cross(Vector3.up, dir) * 0.18f;
                    break;
                default:
                    move.Duration = 1.05f + (top.y - floor) * 0.55f;
                    move.B = near - dir * 0.05f;
                    move.B.y = top.y + 0.25f;
                    move.C = landing + Vector3.up * StandHeight;
                    move.Hand = top - dir * 0.02f;
                    break;
            }
            heading = Quaternion.LookRotation(dir);
            // The rifle is stowed for vaults and climbs to free both hands; EndLeap unstows it if
            // it is still the same rifle.
            if (kind != MoveKind.Jump && Armed) {
                move.Stowed = Rifle;
                Rifle.Stow();
            }
            // Collisions between every body part and the obstacle stay disabled until EndLeap.
            if (obstacle) {
                foreach (WEBone part in Body.Parts) {
                    if (part && part.Shape) {
                        Physics.IgnoreCollision(part.Shape, obstacle, true);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Physics leap. Jumps and vaults follow a quadratic Bézier from A through control point B
        /// to C; climbs follow two eased straight segments, up to B and then over to C. The pull is
        /// a spring-damper on the whole mass with gravity cancelled, split 65/35 between pelvis and
        /// chest, while a stiff balance drive pitches the torso forward.
        /// </summary>
        private void DoLeap() {
            float t = Mathf.Clamp01((Time.time - move.Start) / move.Duration);
            float s = Mathf.SmoothStep(0f, 1f, t);
            Vector3 target = move.Kind == MoveKind.Climb
                ? (t < 0.5f ? Vector3.Lerp(move.A, move.B, Mathf.SmoothStep(0f, 1f, t * 2f)) : Vector3.Lerp(move.B, move.C, Mathf.SmoothStep(0f, 1f, t * 2f - 1f)))
                : (1f - s) * (1f - s) * move.A + 2f * (1f - s) * s * move.B + s * s * move.C;
            Rigidbody pelvis = Body.Pelvis.Body;
            Vector3 pull = ((target - pelvis.position) * 140f - Body.CenterVelocity() * 18f + Vector3.up * 9.81f) * Body.TotalMass;
            pelvis.AddForce(pull * 0.65f, ForceMode.Force);
            Body.Chest.Body.AddForce(pull * 0.35f, ForceMode.Force);
            float lean = move.Kind == MoveKind.Climb ? 25f * (1f - Mathf.Abs(t * 2f - 1f)) : 12f;
            balanceJoint.targetRotation = balanceRest * Quaternion.Inverse(heading * Quaternion.Euler(lean, 0f, 0f));
            balanceJoint.slerpDrive = WEMuscle.Build(7200f, 720f, 2000f, 1f);
            // Leg tuck peaks at mid-leap; in a vault the right leg lifts more than the left.
            float tuck = Mathf.Sin(t * Mathf.PI);
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                float lift = move.Kind != MoveKind.Vault ? 1f : side == 1 ? 1.2f : 0.7f;
                Drive(Body.Thighs[side], Quaternion.Euler(-15f - 75f * tuck * lift, 0f, sign * 8f), 950f, 58f, 270f, 0.05f, 1f);
                Drive(Body.Shins[side], Quaternion.Euler(20f + 95f * tuck, 0f, 0f), 1100f, 60f, 280f, 0.05f, 1f);
                Drive(Body.Feet[side], Body.Feet[side].RestRelative, 400f, 30f, 120f, 0.05f, 1f);
                // Arms are driven unless this is a jump with a rifle in hand. A vault plants the
                // left hand until 70% of the move; a climb plants both hands either side of the
                // grip point.
                if (move.Kind != MoveKind.Jump || !Armed) {
                    Quaternion arm = Quaternion.Euler(-40f, 0f, sign * 35f);
                    float elbow = -40f;
                    if (move.Kind == MoveKind.Climb || move.Kind == MoveKind.Vault && side == 0 && t < 0.7f) {
                        Vector3 hand = move.Hand + Vector3.Cross(Vector3.up, heading * Vector3.forward) * (move.Kind == MoveKind.Climb ? sign * 0.22f : 0f);
                        if (SolveArm(side, hand, out Quaternion solved, out float solvedElbow)) {
                            arm = solved;
                            elbow = solvedElbow;
                        }
                    }
                    Drive(Body.UpperArms[side], arm, 280f, 24f, 95f, 0.05f, 1f);
                    Drive(Body.Forearms[side], Quaternion.Euler(elbow, 0f, 0f), 190f, 18f, 65f, 0.05f, 1f);
                    Drive(Body.Hands[side], Quaternion.Euler(10f, 0f, 0f), 70f, 9f, 30f, 0.05f, 1f);
                }
            }
            Drive(Body.Chest, Quaternion.Euler(10f * tuck, 0f, 0f), 850f, 60f, 260f, 0.06f, 1f);
            Drive(Body.Head, Quaternion.Euler(-12f, 0f, 0f), 110f, 15f, 38f, 0.08f, 1f);
            if (t >= 1f || Time.time - move.Start > move.Duration + 0.6f) {
                EndLeap();
            }
        }

        /// <summary>
        /// Restores collisions with the obstacle, unstows the rifle if it is still the one stowed,
        /// and replants the feet, with the next step 0.1 s away.
        /// </summary>
        private void EndLeap() {
            if (move.Over) {
                foreach (WEBone part in Body.Parts) {
                    if (part && part.Shape) {
                        Physics.IgnoreCollision(part.Shape, move.Over, false);
                    }
                }
            }
            WEGun stowed = move.Stowed;
            move = default;
            if (stowed && stowed.Stowed && Rifle == stowed) {
                stowed.Unstow();
            }
            ReplantFeet();
            fallEvidence = 0f;
            airTime = 0f;
            nextStep = age + 0.1f;
        }

        /// <summary>
        /// The grunt plays only when not a network client, and any exception from it is swallowed
        /// so the death goes ahead. DiedAt is stamped here for DeadFor.
        /// </summary>
        public void Kill() {
            if (!Body || Body.Dead) return;
            try {
                if (!WENet.IsClient && Body.Pelvis) {
                    WEHitSound.Grunt(Brain, Body.Pelvis.transform.position, true);
                }
            } catch {
            }
            DiedAt = Time.time;
            Health = 0f;
            Phase = WEBodyPhase.Dead;
            if (balanceJoint) {
                balanceJoint.slerpDrive = default;
            }
            Body.Kill();
        }

        /// <summary>
        /// Fixed 15-bone order used by all animation code: 0 pelvis, 1 chest, 2 head, 3–4 upper
        /// arms, 5–6 forearms, 7–8 hands, 9–10 thighs, 11–12 shins, 13–14 feet, the first of each
        /// pair being side 0. Built once and reused.
        /// </summary>
        private WEBone[] AnimParts() {
            if (animParts != null && animParts.Length == 15) {
                return animParts;
            }
            WESkeleton b = Body;
            animParts = new WEBone[] {
                b.Pelvis, b.Chest, b.Head, b.UpperArms[0], b.UpperArms[1], b.Forearms[0], b.Forearms[1],
                b.Hands[0], b.Hands[1], b.Thighs[0], b.Thighs[1], b.Shins[0], b.Shins[1], b.Feet[0], b.Feet[1]
            };
            return animParts;
        }

        /// <summary>
        /// Decides each step whether animation mode runs. It needs the feature enabled, the clip
        /// library loaded, no freeze or death, not downed, not within 4 s of a revive unless
        /// already walking, a rigidbody on every bone, and pelvis, chest and head not lost. When it
        /// runs it forces Walking, updates control and crouch, then plays a leap or moves the root,
        /// and poses the bones; false hands the step back to the physics controller.
        /// </summary>
        private bool AnimDrive(float dt) {
            bool use = WEAnimMove.Enabled && !Frozen && !Body.Dead && WEMoveLib.Load();
            if (downed || Time.time - ReviveAt < 4f && Phase != WEBodyPhase.Walking && Phase != WEBodyPhase.Staggering) {
                use = false;
            }
            if (use) {
                foreach (WEBone part in AnimParts()) {
                    // Read as: missing part, missing rigidbody, or a lost pelvis, chest or head.
                    if (!part || !part.Body || part.Lost && (part == Body.Pelvis || part == Body.Chest || part == Body.Head)) {
                        use = false;
                        break;
                    }
                }
            }
            if (!use) {
                if (animOn) AnimExit();
                return false;
            }
            if (!animOn) AnimEnter();
            if (Phase != WEBodyPhase.Walking && Phase != WEBodyPhase.Staggering) {
                Phase = WEBodyPhase.Walking;
                phaseTime = 0f;
            }
            WEControl(dt);
            if (Time.time < hitCrouchUntil) {
                crouchBlend = Mathf.MoveTowards(crouchBlend, 0.9f, dt * 9f);
            }
            weKneel = 0f;
            // An animated pickup crouches fully. After 1.1 s it restores the rifle if it lies
            // within 1.5 m (2.25 is its square) of the pick point, and it ends once armed or after
            // 1.8 s.
            if (pickingUp) {
                crouchBlend = Mathf.MoveTowards(crouchBlend, 1f, dt * 4f);
                float since = Time.time - animPickAt;
                if (since > 1.1f && Rifle && !Rifle.Held && !Rifle.Stowed) {
                    if ((Rifle.transform.position - pickPoint).sqrMagnitude < 2.25f) {
                        Rifle.Restore(true);
                    }
                }
                if (Armed || since > 1.8f) {
                    pickingUp = false;
                }
            }
            // Backface hits are enabled for the movement queries and restored in finally, even if
            // a query throws.
            bool backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try {
                if (move.Kind != MoveKind.None && AnimLeap(dt)) {
                    AnimPose(dt);
                    return true;
                }
                if (!AnimMove(dt)) {
                    return false;
                }
                AnimPose(dt);
            } finally {
                Physics.queriesHitBackfaces = backfaces;
            }
            return true;
        }

        /// <summary>
        /// The root goes on the ground found by a 3.4 m ray from 1.2 m above the pelvis, the
        /// current pose is recorded for the 0.25 s blend-in, and every present bone becomes
        /// kinematic and still.
        /// </summary>
        private void AnimEnter() {
            if (age > 3f) {
                Debug.Log("[WE] anim : " + name + " repris par l'animation (phase " + Phase + ")");
            }
            WEBone[] parts = AnimParts();
            Vector3 pelvis = Body.Pelvis.transform.position;
            animRoot = new Vector3(pelvis.x, pelvis.y - WEBodyPlan.PelvisAt.y, pelvis.z);
            bool backfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            if (WEAnimMove.Ray(pelvis + Vector3.up * 1.2f, Vector3.down, 3.4f, Body, out RaycastHit hit, true)) {
                animRoot.y = hit.point.y;
            }
            Physics.queriesHitBackfaces = backfaces;
            animLastRoot = animRoot;
            animVel = Vector3.ProjectOnPlane(Body.CenterVelocity(), Vector3.up);
            animVy = 0f;
            animAir = 0f;
            animAirT = 0f;
            animDrop = 0f;
            animIn = 0f;
            for (int i = 0; i < parts.Length; i++) {
                if (!parts[i].Lost) {
                    Rigidbody rb = parts[i].Body;
                    animFromP[i] = rb.transform.position;
                    animFromR[i] = rb.transform.rotation;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.isKinematic = true;
                }
            }
            FootSlip(0, false);
            FootSlip(1, false);
            swingFoot = -1;
            Body.Animated = true;
            Body.AnimVelocity = animVel;
            animOn = true;
        }

        /// <summary>
        /// Returns bones to physics with the last animated velocity so the body keeps its momentum,
        /// clears motor priming so each part's first Drive snaps to its target, and replants the
        /// feet. Frozen bodies stay kinematic.
        /// </summary>
        private void AnimExit() {
            animOn = false;
            if (!Body) return;
            Body.Animated = false;
            Vector3 velocity = animVel + Vector3.up * animVy;
            if (Frozen) return;
            foreach (WEBone part in AnimParts()) {
                if (part && part.Body) {
                    part.Body.isKinematic = false;
                    part.Body.useGravity = true;
                    part.Body.velocity = velocity;
                    part.Body.angularVelocity = Vector3.zero;
                    part.Body.WakeUp();
                }
            }
            if (primed != null) {
                for (int i = 0; i < primed.Length; i++) {
                    primed[i] = false;
                }
            }
            ReplantFeet();
        }

        /// <summary>
        /// Moves animRoot as a capsule: separation from nearby soldiers, collide-and-slide,
        /// depenetration, then ground following or falling. It derives the velocity the rest of the
        /// code sees and returns false only when the soldier falls off the map.
        /// </summary>
        private bool AnimMove(float dt) {
            float height = Mathf.Lerp(1.75f, 1.2f, crouchBlend);
            Vector3 velocity = Vector3.ProjectOnPlane(requestedVelocity, Vector3.up) + animSlope;
            List<WEBrain> brains = WEBrain.All;
            bool farReady = WEBrain.FarReady();
            // Soft separation: within 0.55 m of another soldier's pelvis the root is pushed away
            // at 4 m/s per metre of overlap, so at 0.3 m it gains 1 m/s.
            for (int i = 0; i < brains.Count; i++) {
                WEBrain other = brains[i];
                if (farReady && WEBrain.FarFrom(i, other, animRoot, 0.55f)) continue;
                if (!other || !other.Alive) continue;
                WESoldierBody otherBody = other.Body;
                if (!otherBody || otherBody == this || !otherBody.Body || !otherBody.Body.Pelvis) continue;
                Vector3 away = animRoot - otherBody.Body.Pelvis.Body.position;
                away.y = 0f;
                float dist = away.magnitude;
                if (dist < 0.55f && dist > 0.001f) {
                    velocity += away / dist * (0.55f - dist) * 4f;
                }
            }
            Vector3 travel = velocity * dt;
            CapsuleCollider probe = WEAnimMove.Probe();
            // Collide-and-slide: up to three capsule sweeps, each moving to 3 cm short of the hit
            // and sliding the remainder along the wall's horizontal normal.
            for (int pass = 0; pass < 3 && travel.sqrMagnitude > 1e-08f; pass++) {
                Vector3 bottom = animRoot + Vector3.up * 0.65999997f;
                Vector3 top = animRoot + Vector3.up * Mathf.Max(0.71f, height - 0.24f);
                float length = travel.magnitude;
                Vector3 dir = travel / length;
                if (WEAnimMove.Capsule(bottom, top, 0.24f, dir, length + 0.03f, Body, out RaycastHit hit)) {
                    float free = Mathf.Max(0f, hit.distance - 0.03f);
                    animRoot += dir * free;
                    Vector3 rest = travel - dir * free;
                    Vector3 wall = hit.normal;
                    wall.y = 0f;
                    if (wall.sqrMagnitude < 0.0001f) break;
                    travel = Vector3.ProjectOnPlane(rest, wall.normalized);
                } else {
                    animRoot += travel;
                    break;
                }
            }
            Vector3 low = animRoot + Vector3.up * 0.65999997f;
            Vector3 high = animRoot + Vector3.up * Mathf.Max(0.71f, height - 0.24f);
            // Depenetration from static or heavy colliders. The scratch capsule is sized to the
            // same shape, and the root is pushed out horizontally, at most 8 cm per collider per
            // step. Own parts, terrain, any ragdoll bone and dynamic bodies under 60 kg are
            // skipped.
            int overlaps = Physics.OverlapCapsuleNonAlloc(low, high, 0.24f, WEAnimMove.hits, WEAnimMove.Mask, QueryTriggerInteraction.Ignore);
            if (overlaps > 0) {
                probe.radius = 0.24f;
                probe.height = high.y - low.y + 0.48f;
                probe.center = Vector3.zero;
                Vector3 mid = (low + high) * 0.5f;
                for (int i = 0; i < overlaps; i++) {
                    Collider other = WEAnimMove.hits[i];
                    if (!other || OwnPart(other) || other is TerrainCollider) continue;
                    Rigidbody rb = other.attachedRigidbody;
                    if (rb && (WEAnimMove.BoneOf(rb) || !rb.isKinematic && rb.mass < 60f)) continue;
                    if (Physics.ComputePenetration(probe, mid, Quaternion.identity, other, other.transform.position, other.transform.rotation, out Vector3 pushDir, out float depth)) {
                        pushDir.y = 0f;
                        if (pushDir.sqrMagnitude > 0.0001f) {
                            animRoot += pushDir.normalized * Mathf.Min(depth, 0.08f);
                        }
                    }
                }
            }
            float ground = float.NegativeInfinity;
            // Ground probe: a sphere from 0.62 m up. On the ground it reaches 0.5 m past the root;
            // in the air only slightly past this step's fall. The floor used is capped at 0.42 m
            // above the root, the largest step up.
            float reach = 0.62f + (animAir > 0.5f ? Mathf.Max(0.05f, -animVy * dt + 0.05f) : 0.5f);
            animSlope = Vector3.zero;
            if (WEAnimMove.Sphere(animRoot + Vector3.up * 0.62f, 0.18f, Vector3.down, reach, Body, out RaycastHit floor)) {
                ground = Mathf.Min(floor.point.y, animRoot.y + 0.42f);
                Vector3 normal = floor.normal.y < 0f ? -floor.normal : floor.normal;
                // Slopes steeper than normal.y 0.62 push the root downhill, up to 1.2 m/s at
                // normal.y 0.25.
                if (normal.y < 0.62f) {
                    animSlope = new Vector3(normal.x, 0f, normal.z).normalized * Mathf.Lerp(1.2f, 0f, Mathf.InverseLerp(0.25f, 0.62f, normal.y));
                }
            }
            // Grounded: ease toward the floor, faster going down, or snap to a ray hit; with
            // neither, the root starts to fall and a log throttled to one per 5 s lists what the
            // sphere found.
            if (!(animAir > 0.5f)) {
                if (ground > float.NegativeInfinity) {
                    animRoot.y = Mathf.Lerp(animRoot.y, ground, 1f - Mathf.Exp(-dt * (ground > animRoot.y ? 16f : 22f)));
                } else if (WEAnimMove.Ray(animRoot + Vector3.up * 2.2f, Vector3.down, 2.2f, Body, out RaycastHit below, true) && Mathf.Abs(below.normal.y) > 0.25f) {
                    animRoot.y = below.point.y;
                } else {
                    animAir = 1f;
                    animVy = Mathf.Min(0f, animVy);
                    animAirT = 0f;
                    if (Time.time > animLog2) {
                        animLog2 = Time.time + 5f;
                        Vector3 from = animRoot + Vector3.up * 0.62f;
                        int count = Physics.SphereCastNonAlloc(from, 0.18f, Vector3.down, WEAnimMove.rhDbg, reach, WEAnimMove.Mask, QueryTriggerInteraction.Ignore);
                        string found = "";
                        for (int i = 0; i < count; i++) {
                            RaycastHit h = WEAnimMove.rhDbg[i];
                            found = found + " " + h.collider.name + "@" + h.point.y.ToString("F2") + "/d" + h.distance.ToString("F2") + "/n" + h.normal.y.ToString("F2");
                        }
                        bool anything = Physics.Raycast(from, Vector3.down, out RaycastHit any, 3f, -1, QueryTriggerInteraction.Ignore);
                        Debug.Log("[WE] anim décroche : " + name + " pied " + animRoot.ToString("F2") + " masque " + WEAnimMove.Mask + " sphère" + found + " | rayon "
                            + (anything ? any.collider.name + "@" + any.point.y.ToString("F2") + " L" + any.collider.gameObject.layer : "rien"));
                    }
                }
            } else {
                // Airborne: land at once if the sphere missed but the ray finds a floor; otherwise
                // apply gravity and land on reaching the sphere's floor. Landing faster than 4.5
                // m/s adds a dip of up to 9 cm.
                if (ground == float.NegativeInfinity && WEAnimMove.Ray(animRoot + Vector3.up * 2.2f, Vector3.down, 2.2f, Body, out RaycastHit landingHit, true) && Mathf.Abs(landingHit.normal.y) > 0.25f) {
                    animRoot.y = landingHit.point.y;
                    animVy = 0f;
                    animAir = 0f;
                    animAirT = 0f;
                } else {
                    animVy -= 9.81f * dt;
                    if (Chute) {
                        animVy = Mathf.Max(animVy, -4.2f);
                    }
                    animRoot.y += animVy * dt;
                    animAirT += dt;
                    if (ground > float.NegativeInfinity && animRoot.y <= ground + 0.02f && animVy <= 0f) {
                        if (animVy < -4.5f) {
                            hitDip = Mathf.Max(hitDip, Mathf.Clamp(-animVy * 0.012f, 0.02f, 0.09f));
                        }
                        animRoot.y = ground;
                        animVy = 0f;
                        animAir = 0f;
                        animAirT = 0f;
                    }
                }
            }
            if (animAir > 0.5f && animAirT > 0.4f && Time.time > animLog) {
                animLog = Time.time + 5f;
                string under = "";
                foreach (RaycastHit h in Physics.RaycastAll(animRoot + Vector3.up * 1.5f, Vector3.down, 6f, -1, QueryTriggerInteraction.Collide)) {
                    under = under + " " + h.collider.name + "/L" + h.collider.gameObject.layer + (h.collider.isTrigger ? "/T" : "") + "@" + h.point.y.ToString("F1");
                }
                Debug.Log("[WE] anim en l'air : sous lui" + under);
                Debug.Log("[WE] anim en l'air : " + name + " pied " + animRoot.ToString("F2") + " vy " + animVy.ToString("F1") + " sol "
                    + (ground > -1e+09f ? ground.ToString("F2") : "aucun") + " t " + animAirT.ToString("F1"));
            }
            // Below -60 m the soldier is treated as out of the map and killed.
            if (animAir > 0.5f && animRoot.y < -60f) {
                Debug.Log("[WE] anim : " + name + " tombé hors de la carte");
                Body.Kill();
                return false;
            }
            Vector3 rootVelocity = (animRoot - animLastRoot) / Mathf.Max(dt, 0.0001f);
            animLastRoot = animRoot;
            if (Played) {
                SpeedStat(new Vector2(rootVelocity.x, rootVelocity.z).magnitude, dt);
            }
            Vector3 flat = Vector3.ProjectOnPlane(rootVelocity, Vector3.up);
            // Horizontal velocity is smoothed with rate 8 and capped at 9 m/s before it feeds gait
            // blending and the body's reported velocity.
            animVel = Vector3.Lerp(animVel, Vector3.ClampMagnitude(flat, 9f), 1f - Mathf.Exp(-dt * 8f));
            Body.AnimVelocity = animVel + Vector3.up * (animAir > 0.5f ? animVy : 0f);
            smoothVelocity = Vector3.Lerp(smoothVelocity, animVel, 0.25f);
            // While airborne groundHeight only goes down, following the lowest point reached.
            groundHeight = animAir > 0.5f ? Mathf.Min(groundHeight, animRoot.y) : animRoot.y;
            IsGrounded = animAir < 0.5f;
            footContact[0] = footContact[1] = IsGrounded;
            BalanceError = 0f;
            return true;
        }

        /// <summary>
        /// Jumps become a 4.3 m/s hop that AnimMove's gravity carries, so the leap ends at once.
        /// Vaults and climbs place the root straight on the path; the vault's nested lerps trace
        /// the same quadratic Bézier as DoLeap. At the end the root is dropped onto the floor under
        /// it.
        /// </summary>
        private bool AnimLeap(float dt) {
            if (move.Kind == MoveKind.Jump) {
                if (animAir < 0.5f) {
                    animVy = 4.3f;
                    animAir = 1f;
                    animAirT = 0.13f;
                    animRoot.y += 0.03f;
                }
                EndLeap();
                return false;
            }
            float t = Mathf.Clamp01((Time.time - move.Start) / Mathf.Max(0.2f, move.Duration));
            Vector3 path = move.Kind == MoveKind.Climb
                ? (t < 0.5f ? Vector3.Lerp(move.A, move.B, Mathf.SmoothStep(0f, 1f, t * 2f)) : Vector3.Lerp(move.B, move.C, Mathf.SmoothStep(0f, 1f, t * 2f - 1f)))
                : Vector3.Lerp(Vector3.Lerp(move.A, move.B, t), Vector3.Lerp(move.B, move.C, t), t);
            Vector3 root = path - Vector3.up * WEBodyPlan.PelvisAt.y;
            Vector3 velocity = (root - animRoot) / Mathf.Max(dt, 0.0001f);
            animRoot = root;
            animLastRoot = root;
            animVel = Vector3.ProjectOnPlane(velocity, Vector3.up);
            Body.AnimVelocity = velocity;
            animAir = 1f;
            animAirT = 0.3f;
            animVy = 0f;
            IsGrounded = false;
            if (t >= 1f) {
                EndLeap();
                animAir = 0f;
                animAirT = 0f;
                if (WEAnimMove.Ray(animRoot + Vector3.up * 1.2f, Vector3.down, 2.5f, Body, out RaycastHit hit, true)) {
                    animRoot.y = hit.point.y;
                }
                animLastRoot = animRoot;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walk diagnostics, called only for played soldiers: while the requested speed is at least
        /// 0.5 m/s it gathers achieved-speed statistics and logs them every 4 s; stopping resets
        /// them.
        /// </summary>
        private void SpeedStat(float sp, float dt) {
            if (requestedVelocity.sqrMagnitude < 0.25f) {
                statT = 0f;
                statSum = 0f;
                statN = 0;
                statSlow = 0;
                statMin = 99f;
                statMax = 0f;
                return;
            }
            statT += dt;
            statSum += sp;
            statN++;
            statMin = Mathf.Min(statMin, sp);
            statMax = Mathf.Max(statMax, sp);
            float wanted = Vector3.ProjectOnPlane(requestedVelocity, Vector3.up).magnitude;
            if (sp < wanted * 0.5f) {
                statSlow++;
            }
            if (statT >= 4f) {
                Debug.Log("[WE] marche " + name + " : voulue " + wanted.ToString("0.00") + " m/s, moyenne " + (statSum / statN).ToString("0.00")
                    + ", min " + statMin.ToString("0.00") + ", max " + statMax.ToString("0.00") + ", pas lents " + statSlow + "/" + statN
                    + ", tête : à-coups " + statHeadBack + ", min " + (statHeadMin > 90f ? "-" : statHeadMin.ToString("0.00"))
                    + (animAir > 0.5f ? " (en l'air)" : ""));
                statHeadBack = 0;
                statHeadMin = 99f;
                statT = 0f;
                statSum = 0f;
                statN = 0;
                statSlow = 0;
                statMin = 99f;
                statMax = 0f;
            }
        }

        private bool OwnPart(Collider c) {
            Rigidbody rb = c ? c.attachedRigidbody : null;
            if (!rb) return false;
            WEBone bone = WEAnimMove.BoneOf(rb);
            return bone && bone.Owner == Body;
        }

        /// <summary>
        /// Adds a weighted clip, merging weights when the same clip with the same idle flag is
        /// already in; weights up to 0.001 and entries past 12 are dropped.
        /// </summary>
        private void Mix(WEMoveLib.Clip clip, float w, bool idle) {
            if (clip == null || w <= 0.001f || mixN >= mixC.Length) return;
            for (int i = 0; i < mixN; i++) {
                if (ReferenceEquals(mixC[i], clip) && mixIdle[i] == idle) {
                    mixW[i] += w;
                    return;
                }
            }
            mixC[mixN] = clip;
            mixW[mixN] = w;
            mixIdle[mixN] = idle;
            mixN++;
        }

        /// <summary>
        /// Ground speed of the first clip of a set if it exceeds 0.3 m/s, else the fallback.
        /// </summary>
        private static float Nominal(WEMoveLib.Clip[] clips, float fallback) {
            WEMoveLib.Clip first = clips != null ? clips[0] : null;
            if (first == null || !(first.Speed > 0.3f)) return fallback;
            return first.Speed;
        }

        /// <summary>
        /// Splits the weight between the two of eight directional clips, 45 degrees apart from
        /// forward, that bracket the movement angle. 100 degrees gives sector 2.22: clips 2 and 3
        /// with 0.78 and 0.22 of w. Missing directions use clip 0.
        /// </summary>
        private void MixGait(WEMoveLib.Clip[] clips, float angle, float w) {
            if (clips == null || w <= 0.001f) return;
            float sector = Mathf.Repeat(angle, 360f) / 45f;
            int from = Mathf.FloorToInt(sector) % 8;
            int to = (from + 1) % 8;
            float t = sector - Mathf.Floor(sector);
            WEMoveLib.Clip a = clips[from] ?? clips[0];
            WEMoveLib.Clip b = clips[to] ?? clips[0];
            Mix(a, w * (1f - t), false);
            Mix(b, w * t, false);
        }

        /// <summary>
        /// Splits q into its twist about world up (vector part projected onto up, renormalised) and
        /// the remainder, and scales only the twist by k: k = 0 removes the yaw twist, k = 1
        /// returns q.
        /// </summary>
        private static Quaternion KeepTwist(Quaternion q, float k) {
            Vector3 axis = Vector3.Project(new Vector3(q.x, q.y, q.z), Vector3.up);
            Quaternion twist = new Quaternion(axis.x, axis.y, axis.z, q.w);
            float len = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            if (len < 1e-06f) return q;
            twist = new Quaternion(twist.x / len, twist.y / len, twist.z / len, twist.w / len);
            return q * Quaternion.Inverse(twist) * Quaternion.Slerp(Quaternion.identity, twist, k);
        }

        /// <summary>
        /// Same split, but scales the swing, the tilt away from up, by keep while leaving the twist
        /// whole: keep = 0 leaves pure yaw, 1 returns q.
        /// </summary>
        private static Quaternion Straighten(Quaternion q, float keep) {
            Vector3 axis = Vector3.Project(new Vector3(q.x, q.y, q.z), Vector3.up);
            Quaternion twist = new Quaternion(axis.x, axis.y, axis.z, q.w);
            float len = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            if (len < 1e-06f) return q;
            twist = new Quaternion(twist.x / len, twist.y / len, twist.z / len, twist.w / len);
            Quaternion swing = q * Quaternion.Inverse(twist);
            return Quaternion.Slerp(Quaternion.identity, swing, keep) * twist;
        }

        /// <summary>
        /// Builds the animated pose. It blends clips by speed, direction, crouch and air time,
        /// advances the gait phase, solves legs to the ground with foot planting and pelvis
        /// lowering, aims chest and head at the gaze point, solves arms, adds stride and hit
        /// variation, and finally moves or muscles each bone.
        /// </summary>
        private void AnimPose(float dt) {
            WEMoveLib.Clip idle = WEMoveLib.Idle;
            Vector3 velocity = animVel;
            float speed = velocity.magnitude;
            float still = Mathf.Clamp01(1f - speed / 0.9f);
            if (Brain && WEEmote.Current(Brain) != default) {
                still = 1f;
            }
            Vector3 local = Quaternion.Inverse(heading) * velocity;
            float angle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float walkSpeed = Nominal(WEMoveLib.Walk, 1.45f);
            float runSpeed = Mathf.Max(walkSpeed + 0.5f, Nominal(WEMoveLib.Run, 3.4f));
            float sprintSpeed = Mathf.Max(runSpeed + 0.5f, Nominal(WEMoveLib.Sprint, 5.6f));
            float crouchSpeed = Nominal(WEMoveLib.Crouch, 1.05f);
            float crouch = Mathf.Clamp01(crouchBlend / 0.9f);
            bool aimPose = Aiming || Orders.Active && (Orders.Carry == WECarry.Aim || Orders.Carry == WECarry.Hip);
            mixN = 0;
            float standing = 1f - crouch;
            // Standing: idle weight drops linearly to 0 at 60% of walk speed and the rest goes to
            // gait clips, crossfading linearly from walk to run and from run to sprint. With walk
            // 1.45 and run 3.4, speed 2.4 is 0.49 of the way to run.
            if (standing > 0f) {
                float idleW = Mathf.Clamp01(1f - speed / (walkSpeed * 0.6f));
                float gaitW = 1f - idleW;
                Mix(aimPose ? WEMoveLib.IdleAim : WEMoveLib.Idle, standing * idleW, true);
                if (gaitW > 0f) {
                    if (speed <= walkSpeed || WEMoveLib.Run == null) {
                        MixGait(WEMoveLib.Walk, angle, standing * gaitW);
                    } else if (speed <= runSpeed || WEMoveLib.Sprint == null) {
                        float t = Mathf.Clamp01((speed - walkSpeed) / (runSpeed - walkSpeed));
                        MixGait(WEMoveLib.Walk, angle, standing * gaitW * (1f - t));
                        MixGait(WEMoveLib.Run, angle, standing * gaitW * t);
                    } else {
                        float t = Mathf.Clamp01((speed - runSpeed) / (sprintSpeed - runSpeed));
                        MixGait(WEMoveLib.Run, angle, standing * gaitW * (1f - t));
                        MixGait(WEMoveLib.Sprint, angle, standing * gaitW * t);
                    }
                }
            }
            if (crouch > 0f) {
                float idleW = Mathf.Clamp01(1f - speed / (crouchSpeed * 0.6f));
                Mix(aimPose ? WEMoveLib.IdleCrouchAim : WEMoveLib.IdleCrouch, crouch * idleW, true);
                MixGait(WEMoveLib.Crouch ?? WEMoveLib.Walk, angle, crouch * (1f - idleW));
            }
            // The jump loop fades in between 0.12 and 0.27 s airborne, scaling every other weight
            // down by the same amount.
            animAir = Mathf.MoveTowards(animAir, animAir > 0.5f ? 1f : 0f, dt * 6f);
            float airW = animAirT > 0.12f && WEMoveLib.JumpLoop != null ? Mathf.Clamp01((animAirT - 0.12f) / 0.15f) : 0f;
            if (airW > 0f) {
                for (int i = 0; i < mixN; i++) {
                    mixW[i] *= 1f - airW;
                }
                Mix(WEMoveLib.JumpLoop, airW, true);
            }
            // Gait phase rate is the weighted mean of clip cycles per second, times body speed
            // over the clips' own speed (clamped 0.55–1.7), slowed by up to 20% with limp. Idle
            // clips run on their own clock.
            float gaitTotal = 0f;
            float rate = 0f;
            float clipSpeed = 0f;
            for (int i = 0; i < mixN; i++) {
                if (!mixIdle[i]) {
                    gaitTotal += mixW[i];
                    rate += mixW[i] / mixC[i].Length;
                    clipSpeed += mixW[i] * mixC[i].Speed;
                }
            }
            if (gaitTotal > 0.001f) {
                rate /= gaitTotal;
                clipSpeed /= gaitTotal;
                float playback = clipSpeed > 0.3f ? Mathf.Clamp(speed / clipSpeed, 0.55f, 1.7f) : 1f;
                playback *= Mathf.Lerp(1f, 0.8f, Limp);
                animU = Mathf.Repeat(animU + dt * rate * playback, 1f);
            }
            animIdle += dt;
            gaitCycle = animU;
            float total = 0f;
            Vector3 rootOffset = Vector3.zero;
            float ankleL = 0f;
            float ankleR = 0f;
            for (int i = 0; i < 15; i++) {
                animSum[i] = new Quaternion(0f, 0f, 0f, 0f);
            }
            // Quaternion blend by weighted sum: each sample is flipped into the running sum's
            // hemisphere when their dot is negative so opposite signs do not cancel, and the sum
            // is normalised later. The first sample meets a zero sum and stays as it is.
            for (int k = 0; k < mixN; k++) {
                WEMoveLib.Clip clip = mixC[k];
                float w = mixW[k];
                float time = mixIdle[k] ? animIdle / clip.Length : animU + clip.Offset;
                clip.Sample(time, out Vector3 offset, out float left, out float rightAnkle);
                rootOffset += offset * w;
                ankleL += left * w;
                ankleR += rightAnkle * w;
                total += w;
                for (int bone = 0; bone < 15; bone++) {
                    clip.Sample(time, bone, out Quaternion q);
                    Quaternion sum = animSum[bone];
                    if (sum.x * q.x + sum.y * q.y + sum.z * q.z + sum.w * q.w < 0f) {
                        q.x = -q.x;
                        q.y = -q.y;
                        q.z = -q.z;
                        q.w = -q.w;
                    }
                    animSum[bone] = new Quaternion(sum.x + q.x * w, sum.y + q.y * w, sum.z + q.z * w, sum.w + q.w * w);
                }
            }
            // With no weight at all the idle clip is sampled directly.
            if (total < 0.001f) {
                idle.Sample(animIdle / idle.Length, out rootOffset, out ankleL, out ankleR);
                for (int bone = 0; bone < 15; bone++) {
                    idle.Sample(animIdle / idle.Length, bone, out Quaternion q);
                    animSum[bone] = q;
                }
            } else {
                rootOffset /= total;
                ankleL /= total;
                ankleR /= total;
            }
            for (int bone = 0; bone < 15; bone++) {
                Quaternion sum = animSum[bone];
                float len = Mathf.Sqrt(sum.x * sum.x + sum.y * sum.y + sum.z * sum.z + sum.w * sum.w);
                Quaternion q = len > 1e-05f ? new Quaternion(sum.x / len, sum.y / len, sum.z / len, sum.w / len) : Quaternion.identity;
                // The raw chest and head rotations are kept before the torso is straightened
                // below.
                if (bone == 1) rawChest = q;
                if (bone == 2) rawHead = q;
                // Pelvis and chest twist and tilt from the clips are damped while moving and kept
                // more when still, so clip torso motion does not fight the heading.
                if (bone == 1 || bone == 0) {
                    q = KeepTwist(q, Mathf.Lerp(bone == 1 ? 0.15f : 0.35f, 0f, still));
                }
                if (bone == 1) {
                    q = Straighten(q, Mathf.Lerp(0.45f, 0.08f, still));
                }
                if (bone == 0) {
                    q = Straighten(q, Mathf.Lerp(1f, 0.15f, still));
                }
                animR[bone] = heading * q;
            }
            Vector3 up = Vector3.up;
            Vector3 forward = heading * Vector3.forward;
            Vector3 right = heading * Vector3.right;
            Quaternion pelvisRot = animR[0];
            // Clip root offset: sideways sway halved and forward motion cut to 15% so the body
            // stays over animRoot; hit dip and limp lower it.
            Vector3 hipCentre = animRoot + heading * new Vector3(rootOffset.x * 0.5f, rootOffset.y - hitDip - Mathf.Lerp(0f, 0.02f, Limp), rootOffset.z * 0.15f);
            Vector3 pelvis = hipCentre + pelvisRot * (WEBodyPlan.PelvisAt - new Vector3(0f, 0.92f, 0f));
            Vector3[] feet = new Vector3[] { Vector3.zero, Vector3.zero };
            Vector3[] knees = new Vector3[] { Vector3.zero, Vector3.zero };
            Vector3[] normals = new Vector3[] { up, up };
            float drop = 0f;
            // First pass: clip angles give each ankle, which is dropped to the floor under it
            // (clamped to 0.4 m below and 0.42 m above the root) plus the clip's ankle lift,
            // recording how far the hip would overreach the leg.
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                Vector3 hipLocal = new Vector3(sign * WEHipSide, 0.92f, 0f);
                Vector3 kneeLocal = new Vector3(sign * WEHipSide, 0.51f, 0f);
                Vector3 ankleLocal = new Vector3(sign * WEHipSide, 0.1f, 0f);
                Vector3 hip = pelvis + pelvisRot * (hipLocal - WEBodyPlan.PelvisAt);
                knees[side] = hip + animR[9 + side] * (kneeLocal - hipLocal);
                Vector3 ankle = knees[side] + animR[11 + side] * (ankleLocal - kneeLocal);
                float lift = side == 0 ? ankleL : ankleR;
                float floorY = animRoot.y;
                if (animAir < 0.5f && WEAnimMove.Ray(new Vector3(ankle.x, animRoot.y + 0.55f, ankle.z), Vector3.down, 1.1f, Body, out RaycastHit hit, true) && Mathf.Abs(hit.normal.y) > 0.25f) {
                    floorY = Mathf.Clamp(hit.point.y, animRoot.y - 0.4f, animRoot.y + 0.42f);
                    normals[side] = hit.normal.y < 0f ? -hit.normal : hit.normal;
                }
                feet[side] = new Vector3(ankle.x, animAir > 0.5f ? ankle.y : floorY + lift, ankle.z);
                float overreach = Vector3.Distance(hip, feet[side]) - 0.8159f;
                if (overreach > drop) drop = overreach;
            }
            // FootPlant may move the feet and shift the pelvis, so the overreach is measured again
            // when it is active.
            FootPlant(dt, speed, feet, ref pelvis, ref hipCentre, ankleL, ankleR);
            if (fpW > 0.001f) {
                for (int side = 0; side < 2; side++) {
                    float overreach = Vector3.Distance(pelvis + pelvisRot * (new Vector3((side == 0 ? -1f : 1f) * WEHipSide, 0.92f, 0f) - WEBodyPlan.PelvisAt), feet[side]) - 0.8159f;
                    if (overreach > drop) drop = overreach;
                }
            }
            // The pelvis lowers by the worst overreach, up to 38 cm, easing in at rate 30 and out
            // at rate 10.
            drop = Mathf.Clamp(drop, 0f, 0.38f);
            animDrop = Mathf.Lerp(animDrop, drop, 1f - Mathf.Exp(-dt * (drop > animDrop ? 30f : 10f)));
            pelvis += Vector3.down * animDrop;
            hipCentre += Vector3.down * animDrop;
            for (int side = 0; side < 2; side++) {
                knees[side] += Vector3.down * animDrop;
            }
            animP[0] = pelvis;
            // Second pass: two-bone knee solve to the final feet, thigh and shin re-aimed at the
            // solved knee and ankle, and feet with low lift tilted 70% toward the floor normal.
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                Vector3 hipLocal = new Vector3(sign * WEHipSide, 0.92f, 0f);
                Vector3 kneeLocal = new Vector3(sign * WEHipSide, 0.51f, 0f);
                Vector3 ankleLocal = new Vector3(sign * WEHipSide, 0.1f, 0f);
                Vector3 hip = pelvis + pelvisRot * (hipLocal - WEBodyPlan.PelvisAt);
                Vector3 knee = WEAnimMove.Bend(hip, feet[side], WEThigh, WEShin, knees[side] + forward * 0.05f);
                Vector3 ankle = hip + Vector3.ClampMagnitude(feet[side] - hip, 0.81900007f);
                Quaternion thigh = animR[9 + side];
                Quaternion shin = animR[11 + side];
                Quaternion foot = animR[13 + side];
                thigh = Quaternion.FromToRotation(thigh * Vector3.down, (knee - hip).normalized) * thigh;
                shin = Quaternion.FromToRotation(shin * Vector3.down, (ankle - knee).normalized) * shin;
                float lift = side == 0 ? ankleL : ankleR;
                if (animAir < 0.5f && lift < 0.16f) {
                    foot = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(up, normals[side]), 0.7f) * foot;
                }
                animR[9 + side] = thigh;
                animR[11 + side] = shin;
                animR[13 + side] = foot;
                animP[9 + side] = hip + thigh * (WEBodyPlan.ThighAt(sign) - hipLocal);
                animP[11 + side] = knee + shin * (WEBodyPlan.ShinAt(sign) - kneeLocal);
                animP[13 + side] = ankle + foot * (WEBodyPlan.FootAt(sign) - ankleLocal);
                // Touchdown with hysteresis: a foot counts as lifted above 0.16 and landed below
                // 0.125; a landing counts a step and plays a footstep while moving on the ground
                // and not planting.
                if (lift > 0.16f) {
                    animFootUp[side] = true;
                } else if (lift < 0.125f && animFootUp[side]) {
                    animFootUp[side] = false;
                    if (speed > 0.3f && animAir < 0.5f && fpW <= 0.3f) {
                        StepsTaken++;
                        if (WEAudio.Instance) {
                            WEAudio.Instance.Footstep(new Vector3(ankle.x, animRoot.y, ankle.z), speed, crouchBlend, this);
                        }
                    }
                }
                // planted and footGoals follow the animated feet, so the physics controller starts
                // from them when it takes over.
                planted[side] = footGoals[side] = new Vector3(ankle.x, animRoot.y + WEFootLift, ankle.z);
            }
            Vector3 gaze = LookTarget(out bool threat);
            Vector3 waist = pelvis + pelvisRot * (new Vector3(0f, 1.1f, 0f) - WEBodyPlan.PelvisAt);
            Quaternion chestRot = animR[1];
            Vector3 toGaze = gaze - (waist + chestRot * (WEBodyPlan.ChestAt - new Vector3(0f, 1.1f, 0f)));
            float gazePitch = Mathf.Atan2(toGaze.y, Mathf.Max(0.3f, new Vector2(toGaze.x, toGaze.z).magnitude)) * Mathf.Rad2Deg;
            bool aimingPose = Armed && (Aiming || Orders.Active && (Orders.Carry == WECarry.Aim || Orders.Carry == WECarry.Hip));
            // Chest pitch follows the gaze, by 60% when an AI soldier aims, otherwise 30%, plus
            // hunch and jolt.
            float chestPitch = -Mathf.Clamp(gazePitch, -50f, 50f) * (aimingPose ? (Played ? 0.3f : 0.6f) : 0.3f) + hunchBlend * 6f + jolt * 7f;
            chestRot = Quaternion.AngleAxis(-leanBlend * 22f, forward) * Quaternion.AngleAxis(chestPitch, right) * chestRot * Quaternion.Euler(flinch);
            Vector3 chest = waist + chestRot * (WEBodyPlan.ChestAt - new Vector3(0f, 1.1f, 0f));
            animR[1] = chestRot;
            animP[1] = chest;
            Vector3 neck = chest + chestRot * (new Vector3(0f, 1.5f, 0f) - WEBodyPlan.ChestAt);
            Vector3 look = Quaternion.Inverse(chestRot) * (gaze - (neck + chestRot * Vector3.up * 0.15f));
            float yaw = Mathf.Clamp(Mathf.Atan2(look.x, Mathf.Max(look.z, 0.05f)) * Mathf.Rad2Deg, -50f, 50f);
            float pitch = Mathf.Clamp(-Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg, -30f, 35f);
            Quaternion headRot = chestRot * Quaternion.Euler(pitch * 0.85f, yaw * 0.85f, 0f);
            Vector3 headForward = headRot * Vector3.forward;
            // The head is rebuilt around its forward axis to add lean roll, except when it points
            // almost straight up or down.
            if (Mathf.Abs(headForward.y) < 0.95f) {
                headRot = Quaternion.LookRotation(headForward, Quaternion.AngleAxis(-leanBlend * 14f, headForward) * Vector3.up);
            }
            headRot *= Quaternion.Euler(-flinch * 0.45f);
            animR[2] = headRot;
            animP[2] = neck + headRot * (WEBodyPlan.HeadAt - new Vector3(0f, 1.5f, 0f));
            AnimArms(chest, chestRot, speed);
            Vector3 head = animP[2];
            // Diagnostics: counts steps where the head moves forward at less than a quarter of
            // body speed, and logs up to six cases where it moves backward faster than the body
            // moves forward.
            if (speed > 0.8f && headLastSet) {
                float headSpeed = Vector3.Dot(head - headLast, velocity / speed) / Mathf.Max(dt, 0.0001f);
                statHeadMin = Mathf.Min(statHeadMin, headSpeed / speed);
                if (headSpeed < speed * 0.25f) {
                    statHeadBack++;
                    if (headDiag < 6 && headSpeed < -speed) {
                        headDiag++;
                        Vector3 dir = velocity / speed;
                        string clips = "";
                        for (int i = 0; i < mixN; i++) {
                            clips = clips + " " + mixC[i].Name + ":" + mixW[i].ToString("0.00");
                        }
                        Debug.Log("[WE] tête recule " + name + " : v " + speed.ToString("0.00") + " tête " + headSpeed.ToString("0.0")
                            + " m/s | pied " + (Vector3.Dot(animRoot - diagRoot, dir) / dt).ToString("0.0")
                            + " bassin " + (Vector3.Dot(animP[0] - diagPel, dir) / dt).ToString("0.0")
                            + " buste " + (Vector3.Dot(animP[1] - diagChest, dir) / dt).ToString("0.0")
                            + " | cap " + Quaternion.Angle(heading, diagHeading).ToString("0") + "° u " + animU.ToString("0.00")
                            + " air " + animAir.ToString("0") + " move " + move.Kind + " visée " + Aiming
                            + " accroupi " + crouchBlend.ToString("0.0") + " |" + clips);
                    }
                }
            }
            headLast = head;
            headLastSet = true;
            diagRoot = animRoot;
            diagPel = animP[0];
            diagChest = animP[1];
            diagHeading = heading;
            StrideVariation(speed);
            animIn = Mathf.Min(1f, animIn + dt / 0.25f);
            float blendIn = Mathf.SmoothStep(0f, 1f, animIn);
            WEBone[] parts = AnimParts();
            for (int i = 0; i < parts.Length; i++) {
                if (parts[i].Lost) continue;
                Rigidbody rb = parts[i].Body;
                Vector3 p = animP[i];
                Quaternion r = animR[i];
                if (blendIn < 1f) {
                    p = Vector3.Lerp(animFromP[i], p, blendIn);
                    r = Quaternion.Slerp(animFromR[i], r, blendIn);
                }
                // Once fully blended, bones that Muscled marks physical follow by velocity; the
                // others are moved kinematically.
                if (blendIn >= 1f && Muscled(i, rb)) {
                    Muscle(i, rb, p, r, dt);
                } else {
                    rb.MovePosition(p);
                    rb.MoveRotation(r);
                }
            }
            // Hit weights fade over 1.1 s and the hit tilt over 0.7 s.
            for (int i = 0; i < hitW.Length; i++) {
                hitW[i] = Mathf.Max(0f, hitW[i] - dt / 1.1f);
            }
            hitTilt = Mathf.Max(0f, hitTilt - dt / 0.7f);
        }

        /// <summary>
        /// True within 30 m of the main camera (900 is its square); the camera position is read
        /// once per frame for all soldiers.
        /// </summary>
        private static bool NearView(Vector3 p) {
            if (viewFrame != Time.frameCount) {
                viewFrame = Time.frameCount;
                Camera cam = Camera.main;
                viewOk = cam;
                if (viewOk) {
                    viewPos = cam.transform.position;
                }
            }
            return viewOk && (p - viewPos).sqrMagnitude < 900f;
        }

        /// <summary>
        /// When nearly still near the camera, pins each animated foot so idle motion does not slide
        /// it, and takes small corrective steps toward rest spots under the hips. The target weight
        /// is full at 0.6 m/s and zero at 1.15 m/s; 0.875 m/s gives 0.5. It rises at 5 and falls at
        /// 6 per second.
        /// </summary>
        private void FootPlant(float dt, float speed, Vector3[] goal, ref Vector3 pelvis, ref Vector3 hipC, float ankL, float ankR) {
            float target = FeetPlanted && !Application.isBatchMode && NearView(animRoot) && animAir < 0.5f && move.Kind == MoveKind.None && !pickingUp && animIn >= 1f
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.15f, 0.6f, speed))
                : 0f;
            fpW = Mathf.MoveTowards(fpW, target, dt * (target > fpW ? 5f : 6f));
            if (fpW <= 0.001f) {
                for (int side = 0; side < 2; side++) {
                    fpPlant[side] = fpPos[side] = goal[side];
                    fpRot[side] = animR[13 + side];
                    fpLocked[side] = false;
                }
                fpFoot = -1;
                return;
            }
            Vector3 right = heading * Vector3.right;
            Vector3 lead = Vector3.ClampMagnitude(animVel, 1f) * 0.32f;
            Vector3 RestOf(int foot) {
                float footSign = foot == 0 ? -1f : 1f;
                Vector3 rest = animRoot + right * footSign * 0.120000005f + lead;
                rest.y = animRoot.y + 0.1f;
                if (WEAnimMove.Ray(new Vector3(rest.x, animRoot.y + 0.55f, rest.z), Vector3.down, 1.1f, Body, out RaycastHit restHit, true) && Mathf.Abs(restHit.normal.y) > 0.25f) {
                    rest.y = Mathf.Clamp(restHit.point.y, animRoot.y - 0.4f, animRoot.y + 0.42f) + 0.1f;
                }
                return rest;
            }
            for (int side = 0; side < 2; side++) {
                float ankle = side == 0 ? ankL : ankR;
                // An unlocked foot locks once its clip lift is low or the plant weight is past
                // 0.6, pressed down by any lift above 0.1.
                if (!fpLocked[side]) {
                    if (ankle < 0.13f || fpW > 0.6f) {
                        fpLocked[side] = true;
                        fpPlant[side] = goal[side];
                        fpPlant[side].y = goal[side].y - Mathf.Max(0f, ankle - 0.1f);
                        fpRot[side] = animR[13 + side];
                    } else {
                        fpPlant[side] = goal[side];
                        fpRot[side] = animR[13 + side];
                    }
                }
            }
            fpRest[0] = RestOf(0);
            fpRest[1] = RestOf(1);
            // A corrective step starts only with both feet locked, for the foot furthest from its
            // rest spot beyond 8.5 cm, or 20 cm if it moved last, which avoids shuffling. Rotation
            // error adds 0.0022 per degree, so 40 degrees weighs like 8.8 cm.
            if (fpFoot < 0 && fpLocked[0] && fpLocked[1]) {
                int pick = -1;
                float worst = 0f;
                for (int side = 0; side < 2; side++) {
                    Vector3 off = fpPlant[side] - fpRest[side];
                    off.y = 0f;
                    float error = off.magnitude + Quaternion.Angle(fpRot[side], animR[13 + side]) * 0.0022f;
                    float threshold = side == fpLast ? 0.2f : 0.085f;
                    if (error > threshold && error > worst) {
                        worst = error;
                        pick = side;
                    }
                }
                if (pick >= 0) {
                    fpFoot = pick;
                    fpT = 0f;
                    // 0.34 s when still down to 0.24 s at 0.9 m/s, up to 50% longer with limp.
                    fpDur = Mathf.Lerp(0.34f, 0.24f, Mathf.Clamp01(speed / 0.9f)) * (1f + Limp * 0.5f);
                    fpFrom[pick] = fpPlant[pick];
                    fpRotFrom[pick] = fpRot[pick];
                }
            }
            for (int side = 0; side < 2; side++) {
                fpPos[side] = fpPlant[side];
            }
            float sway = 0f;
            if (fpFoot >= 0) {
                int stepping = fpFoot;
                fpT += dt / Mathf.Max(0.1f, fpDur);
                float t = Mathf.Clamp01(fpT);
                float eased = Mathf.SmoothStep(0f, 1f, t);
                Vector3 rest = fpRest[stepping];
                // The stepping foot travels an eased line to its rest spot with a sine arc of 7 to
                // 11 cm.
                fpPos[stepping] = Vector3.Lerp(fpFrom[stepping], rest, eased) + Vector3.up * Mathf.Sin(t * Mathf.PI) * Mathf.Lerp(0.07f, 0.11f, Mathf.Clamp01(speed / 0.9f));
                fpRot[stepping] = Quaternion.Slerp(fpRotFrom[stepping], animR[13 + stepping], eased);
                sway = Mathf.Sin(t * Mathf.PI) * (stepping == 0 ? 1f : -1f);
                if (t >= 1f) {
                    fpPlant[stepping] = rest;
                    fpLast = stepping;
                    fpFoot = -1;
                    StepsTaken++;
                    if (WEAudio.Instance && fpW > 0.3f) {
                        WEAudio.Instance.Footstep(new Vector3(rest.x, animRoot.y, rest.z), 0.7f, crouchBlend, this);
                    }
                }
            }
            for (int side = 0; side < 2; side++) {
                goal[side] = Vector3.Lerp(goal[side], fpPos[side], fpW);
                animR[13 + side] = Quaternion.Slerp(animR[13 + side], fpRot[side], fpW);
            }
            // The pelvis sways toward the stance side and dips slightly during a corrective step,
            // scaled by the plant weight.
            Vector3 shift = right * sway * 0.035f * fpW + Vector3.down * Mathf.Abs(sway) * 0.012f * fpW;
            pelvis = pelvis + shift;
            hipC = hipC + shift;
        }

        /// <summary>
        /// Per bone, decides whether it is physical: only bones 1 to 8 (chest, head, arms, hands),
        /// with Physical on, a player near and not frozen. Switching to physical zeroes velocity
        /// and sets interpolation; a physical bone ignores gravity unless its limb's hurt is over
        /// 0.3, which lets a wounded arm sag.
        /// </summary>
        private bool Muscled(int i, Rigidbody rb) {
            bool physical = Physical && physNear && i >= 1 && i < 9 && !Frozen;
            if (physical == rb.isKinematic) {
                rb.isKinematic = !physical;
                rb.useGravity = !physical;
                if (physical) {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.interpolation = interpOff ? RigidbodyInterpolation.None : RigidbodyInterpolation.Interpolate;
                }
            }
            if (physical) {
                bool sagging = HurtOf(i) > 0.3f;
                if (rb.useGravity != sagging) {
                    rb.useGravity = sagging;
                }
            }
            return physical;
        }

        /// <summary>
        /// Pulls a physical bone toward its pose by blending its velocity toward the one that
        /// closes the error in one step, weighted by its grip: the muscle value, reduced by up to
        /// 85% for a fresh hit and 45% for hurt. Errors over 0.5 m teleport instead. Angular
        /// velocity uses the shortest rotation and is capped at 40 rad/s.
        /// </summary>
        private void Muscle(int i, Rigidbody rb, Vector3 p, Quaternion r, float dt) {
            float grip = Mathf.Clamp01(muscle[i] * (1f - hitW[i] * 0.85f) * (1f - HurtOf(i) * 0.45f));
            Vector3 error = p - rb.position;
            if (error.sqrMagnitude > 0.25f) {
                rb.position = p;
                rb.rotation = r;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                return;
            }
            rb.velocity = Vector3.Lerp(rb.velocity, error / dt, grip);
            Quaternion turn = r * Quaternion.Inverse(rb.rotation);
            if (turn.w < 0f) {
                turn.x = -turn.x;
                turn.y = -turn.y;
                turn.z = -turn.z;
                turn.w = -turn.w;
            }
            turn.ToAngleAxis(out float degrees, out Vector3 axis);
            Vector3 spin = float.IsNaN(axis.x) || degrees < 0.01f ? Vector3.zero : axis.normalized * (degrees * Mathf.Deg2Rad / dt);
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.ClampMagnitude(spin, 40f), grip);
        }

        /// <summary>
        /// Only in animation mode with Physical on. It marks the hit bone and its neighbours in
        /// hitW, loosening their grip in Muscle, and kicks those that are physical, with power
        /// scaled by 2.2 times HitPower. Hits start a torso tilt away from the shot, strongest for
        /// the head, with a twist for arm hits.
        /// </summary>
        public void Flinch(WEBone part, Vector3 dir, float power) {
            if (!animOn || !Physical || !part) return;
            WEBone[] parts = AnimParts();
            void Hit(int bone, float weight, float push) {
                if (bone < 0 || bone >= parts.Length || !parts[bone] || !parts[bone].Body) return;
                hitW[bone] = Mathf.Max(hitW[bone], weight);
                Rigidbody rb = parts[bone].Body;
                if (!rb.isKinematic) {
                    rb.AddForce(dir.normalized * power * push, ForceMode.VelocityChange);
                }
            }
            int index = Array.IndexOf(parts, part);
            if (index < 0) return;
            power = power * (HitPower * 2.2f);
            Vector3 flat = Vector3.ProjectOnPlane(dir, Vector3.up);
            if (flat.sqrMagnitude > 0.0001f) {
                hitAxis = Vector3.Cross(Vector3.up, flat.normalized);
                hitTilt = Mathf.Min(1f, hitTilt + (index == 2 ? 0.9f : index >= 9 && index < 13 ? 0.45f : 0.75f));
                hitSide = index >= 3 && index < 9 ? ((index - 3) % 2 == 0 ? -1f : 1f) : 0f;
            }
            // Pelvis, chest, leg and foot hits crouch the body for 0.6 s plus 0.08 s per unit of
            // scaled power.
            if (index != 2 && (index < 3 || index >= 9)) {
                hitCrouchUntil = Time.time + 0.6f + 0.08f * power;
            }
            Hit(index, 1f, 1f);
            if (index == 0) {
                Hit(1, 0.7f, 0.6f);
                Hit(9, 0.8f, 0.5f);
                Hit(10, 0.8f, 0.5f);
            }
            if (index == 1) {
                Hit(2, 0.8f, 0.7f);
                Hit(3, 0.5f, 0.3f);
                Hit(4, 0.5f, 0.3f);
            }
            if (index >= 3 && index < 9) {
                int side = (index - 3) % 2;
                Hit(3 + side, 0.9f, 0.6f);
                Hit(5 + side, 0.9f, 0.6f);
                Hit(1, 0.3f, 0.15f);
            }
            if (index >= 9 && index < 13) {
                int side = (index - 9) % 2;
                Hit(9 + side, 0.9f, 0.5f);
                Hit(11 + side, 0.9f, 0.5f);
                Hit(1, 0.35f, 0.2f);
            }
            if (index == 2) {
                Hit(1, 0.5f, 0.3f);
            }
        }

        /// <summary>
        /// Every 0.5 s, turns rigidbody interpolation off for living, non-played soldiers beyond
        /// InterpRange from the camera or whose skin is not seen, and on otherwise. The first check
        /// is offset by up to about 0.47 s from the instance ID to spread soldiers over frames, and
        /// parts are only touched when the decision changes.
        /// </summary>
        private void InterpCheck() {
            if (Application.isBatchMode || !Body) return;
            if (Frozen) {
                interpOff = false;
                return;
            }
            float now = Time.time;
            if (now < interpAt) return;
            if (interpAt < 0f) {
                now += (GetInstanceID() & 15) * 0.03125f;
            }
            interpAt = now + 0.5f;
            bool off = false;
            if (!Body.Dead && !Played) {
                Camera cam = Camera.main;
                if (cam && Body.Pelvis) {
                    if ((cam.transform.position - Body.Pelvis.transform.position).sqrMagnitude > InterpRange * InterpRange) {
                        off = true;
                    } else {
                        WESkin skin = WESkin.Of(Body);
                        off = skin && !skin.SeenNow;
                    }
                }
            }
            if (off == interpOff) return;
            interpOff = off;
            RigidbodyInterpolation mode = off ? RigidbodyInterpolation.None : RigidbodyInterpolation.Interpolate;
            foreach (WEBone part in Body.Parts) {
                if (part && part.Body) {
                    part.Body.interpolation = mode;
                }
            }
        }

        /// <summary>
        /// Sets physNear. On a network host, any player's soldier within PhysRange counts;
        /// otherwise the possessed soldier, else the main camera; batch mode or no camera counts as
        /// near. On phones the local check uses PhoneNear instead.
        /// </summary>
        private bool NearPlayer() {
            if (!Body || !Body.Pelvis) return false;
            Vector3 here = Body.Pelvis.transform.position;
            float range = PhysRange * PhysRange;
            bool phone = Application.isMobilePlatform && !Application.isBatchMode;
            if (WENet.Active && WENet.IsHost) {
                foreach (WEPlayer player in WENet.Players) {
                    WEBrain soldier = player != null ? player.Soldier : null;
                    if (!soldier) continue;
                    if (phone && player.Id == WENet.MyId) {
                        if (PhoneNear(soldier.Here, here)) return true;
                        continue;
                    }
                    if ((soldier.Here - here).sqrMagnitude < range) return true;
                }
                return false;
            }
            WEBattle battle = WEBattle.Instance;
            if (battle && battle.Possessed) {
                return phone ? PhoneNear(battle.Possessed.Here, here) : (battle.Possessed.Here - here).sqrMagnitude < range;
            }
            if (Application.isBatchMode) return true;
            Camera cam = Camera.main;
            if (!cam) return true;
            Vector3 eye = cam.transform.position;
            return phone ? PhoneNear(eye, here) : (eye - here).sqrMagnitude < range;
        }

        /// <summary>
        /// Within 8 m (64 is its square) it is near, beyond PhoneRange it is not, and in between
        /// only while the skin is seen or there is no skin.
        /// </summary>
        private bool PhoneNear(Vector3 from, Vector3 here) {
            float distance = (from - here).sqrMagnitude;
            if (distance < 64f) return true;
            if (distance >= PhoneRange * PhoneRange) return false;
            WESkin skin = WESkin.Of(Body);
            return !skin || skin.SeenNow;
        }

        /// <summary>
        /// Arm bones 3–8 map to hurt[3] and hurt[4] by side, leg bones 9–12 to hurt[5] and hurt[6];
        /// the trunk, head and feet read 0.
        /// </summary>
        private float HurtOf(int i) {
            if (i >= 3 && i < 9) {
                return hurt[3 + (i - 3) % 2];
            }
            if (i >= 9 && i < 13) {
                return hurt[5 + (i - 9) % 2];
            }
            return 0f;
        }

        /// <summary>
        /// Returns one representative value per tune group, matching what SetTune writes.
        /// </summary>
        public static float GetTune(int i) {
            switch (i) {
                case 0: return muscle[9];
                case 1: return muscle[1];
                case 2: return muscle[2];
                case 3: return muscle[3];
                case 4: return HitPower;
                case 5: return Physical ? 1f : 0f;
                case 6: return WEStruggle.Power;
                default: return 0f;
            }
        }

        /// <summary>
        /// Clamps to 0–3 for hit power and struggle, else 0–1. Leg and arm tunes set whole groups:
        /// shins get 0.06 more than thighs, forearms 0.08 and hands 0.2 more than upper arms, each
        /// capped at 1. Arms at 0.7 give forearms 0.78 and hands 0.9.
        /// </summary>
        public static void SetTune(int i, float v) {
            if (float.IsNaN(v)) return;
            v = Mathf.Clamp(v, 0f, i == 4 || i == 6 ? 3f : 1f);
            switch (i) {
                case 0:
                    muscle[9] = muscle[10] = v;
                    muscle[11] = muscle[12] = Mathf.Min(1f, v + 0.06f);
                    break;
                case 1:
                    muscle[1] = v;
                    break;
                case 2:
                    muscle[2] = v;
                    break;
                case 3:
                    muscle[3] = muscle[4] = v;
                    muscle[5] = muscle[6] = Mathf.Min(1f, v + 0.08f);
                    muscle[7] = muscle[8] = Mathf.Min(1f, v + 0.2f);
                    break;
                case 4:
                    HitPower = v;
                    break;
                case 5:
                    Physical = v >= 0.5f;
                    break;
                case 6:
                    WEStruggle.Power = v;
                    break;
            }
            // An out-of-range index only logs, using the nearest label.
            Debug.Log("[WE] corps physique : " + TuneNames[Mathf.Clamp(i, 0, TuneNames.Length - 1)] + " = " + v.ToString("0.00"));
        }

        /// <summary>
        /// Also refreshes hurt and physNear every 0.5 s. Then it applies a hit tilt around the
        /// pelvis, a chest and head sway scaled by pace and by a stride amplitude and side bias
        /// redrawn at each gait cycle, and a limp sag during the hurt leg's half of the cycle.
        /// </summary>
        private void StrideVariation(float speed) {
            if (Time.time >= hurtAt) {
                hurtAt = Time.time + 0.5f;
                for (int i = 0; i < hurt.Length; i++) {
                    hurt[i] = WEHealth.Hurt(Brain, i);
                }
                physNear = NearPlayer();
            }
            if (strideSeed < 0) {
                strideSeed = GetInstanceID() & 32767;
            }
            // animU wrapping below its last value marks a new gait cycle; the seed mixes the
            // instance ID with tenths of a second.
            if (animU < strideLastU) {
                System.Random random = new System.Random(strideSeed * 7919 + (int)(Time.time * 10f));
                strideAmp = 0.6f + (float)random.NextDouble() * 0.9f;
                strideSide = ((float)random.NextDouble() - 0.5f) * 2f;
            }
            strideLastU = animU;
            if (hitTilt > 0.01f) {
                float tilt = Mathf.Sin(Mathf.Min(1f, hitTilt) * Mathf.PI * 0.5f);
                Vector3 pivot = animP[0];
                Quaternion lean = Quaternion.AngleAxis(24f * tilt, hitAxis) * Quaternion.AngleAxis(hitSide * 18f * tilt, Vector3.up);
                animR[1] = lean * animR[1];
                animP[1] = pivot + lean * (animP[1] - pivot);
                animP[2] = pivot + lean * (animP[2] - pivot);
                animR[2] = lean * animR[2];
            }
            float pace = Mathf.Clamp01(speed / 3f);
            if (pace < 0.05f) return;
            float bob = Mathf.Sin(animU * Mathf.PI * 4f);
            Vector3 chest = animP[1];
            Quaternion sway = Quaternion.Euler(bob * 1.6f * strideAmp * pace, (bob * 2.5f + strideSide * 2f) * strideAmp * pace,
                (Mathf.Sin(animU * Mathf.PI * 2f) * 2.4f + strideSide) * strideAmp * pace);
            animR[1] = sway * animR[1];
            animP[2] = chest + sway * (animP[2] - chest);
            animR[2] = sway * animR[2];
            float hurtLeft = hurt[5];
            float hurtRight = hurt[6];
            if (hurtLeft + hurtRight > 0.05f) {
                float step = Mathf.Sin(animU * Mathf.PI * 2f);
                float limp = (step > 0f ? hurtLeft : hurtRight) * Mathf.Abs(step);
                Quaternion sag = Quaternion.AngleAxis((step > 0f ? -1f : 1f) * 13f * limp, heading * Vector3.forward) * Quaternion.AngleAxis(9f * limp, heading * Vector3.right);
                Vector3 sink = Vector3.down * 0.09f * limp;
                animR[1] = sag * animR[1];
                animP[1] += sink;
                animP[2] = animP[1] + sag * (animP[2] - chest);
                animR[2] = sag * animR[2];
            }
        }

        /// <summary>
        /// Animation counterpart of the arm half of DriveStandingPose. Hand goals follow the same
        /// priorities (rifle, pickup, hands up, reach, with a throw overriding) and blend from a
        /// swinging rest hand; WEAnimMove.Bend solves the elbow, and segment rotations map rest
        /// bone directions onto the solved ones. Hands take the forearm's rotation.
        /// </summary>
        private void AnimArms(Vector3 chest, Quaternion rc, float speed) {
            Vector3 forward = heading * Vector3.forward;
            Vector3 headingRight = heading * Vector3.right;
            Vector3 gripGoal = Vector3.zero;
            Vector3 supportGoal = Vector3.zero;
            Aiming = false;
            float walk = Mathf.Clamp01(speed / Mathf.Max(0.3f, WalkSpeed));
            float run = Mathf.Clamp01(speed / Mathf.Max(0.5f, RunSpeed));
            bool holding = Armed && !Rifle.Stowed;
            if (holding) {
                WECarry carry = Orders.Active ? Orders.Carry : Alert > 0.35f ? WECarry.HighReady : default(WECarry);
                Aiming = carry == WECarry.Aim;
                Vector3 aimAt = Orders.Active && Orders.Face ? Orders.FaceTo : alertAt;
                CarryHands(chest, forward, headingRight, carry, aimAt, out gripGoal, out supportGoal);
                if (Rifle.Driven) {
                    gripGoal = Rifle.transform.position + Body.Hands[1].transform.up * 0.03f;
                    supportGoal = Rifle.transform.TransformPoint(Rifle.SupportLocal) + Body.Hands[0].transform.up * 0.02f;
                }
                if (Aiming) {
                    Rifle.Aim(aimAt, 0.95f - run * 0.55f - walk * 0.12f);
                } else if (carry == WECarry.Hip) {
                    Rifle.Aim(aimAt, 0.6f - run * 0.4f);
                }
            }
            float throwT = ThrowProgress;
            for (int side = 0; side < 2; side++) {
                float sign = side == 0 ? -1f : 1f;
                Vector3 shoulderLocal = new Vector3(sign * 0.22f, 1.45f, 0f);
                Vector3 elbowLocal = new Vector3(sign * 0.25f, 1.12f, 0f);
                Vector3 handLocal = WEBodyPlan.HandAt(sign);
                float upperLength = (elbowLocal - shoulderLocal).magnitude;
                float lowerLength = (handLocal - elbowLocal).magnitude;
                Vector3 shoulder = chest + rc * (shoulderLocal - WEBodyPlan.ChestAt);
                float swing = Mathf.Sin((animU + (side == 0 ? 0f : 0.5f)) * Mathf.PI * 2f) * 0.16f * Mathf.Clamp01(speed / 2f);
                Vector3 hand = shoulder + rc * new Vector3(sign * 0.05f, -0.6f, 0.06f + swing);
                float reach = 0f;
                Vector3 goal = hand;
                if (holding) {
                    goal = side == 1 ? gripGoal : supportGoal;
                    reach = 1f;
                    float reload = Rifle.ReloadProgress;
                    if (reload > 0f && reload < 1f) {
                        goal = WEReload.Hand(this, side, reload, goal, chest, forward, headingRight);
                    }
                } else if (pickingUp && side == 1) {
                    goal = pickPoint + Vector3.up * 0.06f;
                    reach = 1f;
                } else if (Orders.Active && Orders.HandsUp) {
                    goal = chest + Vector3.up * 0.52f + headingRight * (sign * 0.24f) + forward * 0.06f;
                    reach = 1f;
                } else if (reachBlend > 0.01f) {
                    if (side == 1 || Orders.TwoHands) {
                        goal = Orders.ReachTo + Vector3.up * 0.04f + (Orders.TwoHands ? headingRight * (sign * 0.11f) : Vector3.zero);
                        reach = reachBlend;
                    }
                }
                if (throwT > 0f) {
                    Vector3 toAim = Vector3.ProjectOnPlane(throwAim - chest, Vector3.up);
                    goal = ThrowArc(side, throwT, chest, toAim.sqrMagnitude > 0.01f ? toAim.normalized : forward);
                    reach = 1f;
                }
                hand = Vector3.Lerp(hand, goal, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(reach * 2.2f)));
                // Pole toward the arm's outer side, down and back, so elbows bend outward and
                // behind.
                Vector3 pole = shoulder + (rc * Vector3.right * sign + Vector3.down * 0.5f - forward * 0.25f) * 0.4f;
                Vector3 elbow = WEAnimMove.Bend(shoulder, hand, upperLength, lowerLength, pole);
                Vector3 wrist = elbow + Vector3.ClampMagnitude(hand - elbow, lowerLength);
                // The wrist is set at exactly the forearm length from the elbow, so segment
                // positions match the rest layout.
                wrist = elbow + (wrist - elbow).normalized * lowerLength;
                Vector3 upperDir = (elbow - shoulder).normalized;
                Vector3 lowerDir = (wrist - elbow).normalized;
                Vector3 restUpper = (elbowLocal - shoulderLocal) / upperLength;
                Vector3 restLower = (handLocal - elbowLocal) / lowerLength;
                Vector3 bendUp = Vector3.ProjectOnPlane(lowerDir, upperDir);
                if (bendUp.sqrMagnitude < 0.0001f) {
                    bendUp = Vector3.ProjectOnPlane(forward, upperDir);
                }
                Quaternion upperRot = Quaternion.LookRotation(upperDir, bendUp.normalized)
                    * Quaternion.Inverse(Quaternion.LookRotation(restUpper, Vector3.ProjectOnPlane(Vector3.forward, restUpper).normalized));
                Quaternion lowerRot = Quaternion.FromToRotation(upperRot * restLower, lowerDir) * upperRot;
                animR[3 + side] = upperRot;
                animP[3 + side] = shoulder + upperRot * (WEBodyPlan.UpperArmAt(sign) - shoulderLocal);
                animR[5 + side] = lowerRot;
                animP[5 + side] = elbow + lowerRot * (WEBodyPlan.ForearmAt(sign) - elbowLocal);
                animR[7 + side] = lowerRot;
                animP[7 + side] = elbow + lowerRot * (handLocal - elbowLocal);
                // Cleared so HoldRifle starts fresh if the physics controller takes over.
                holdingRifle[side] = false;
            }
        }

        /// <summary>
        /// Adds d to every cached world-space point (foot state, leap points, kneel points,
        /// animation root and bone targets), keeping them in step when the body and world are moved
        /// by d.
        /// </summary>
        public void Shift(Vector3 d) {
            for (int side = 0; side < 2; side++) {
                planted[side] += d;
                footGoals[side] += d;
                lastFootGoal[side] += d;
                fpPlant[side] += d;
                fpFrom[side] += d;
                fpPos[side] += d;
                fpRest[side] += d;
            }
            stepStart += d;
            stepEnd += d;
            move.A += d;
            move.B += d;
            move.C += d;
            move.Hand += d;
            weFront += d;
            weKnee += d;
            animRoot += d;
            animLastRoot += d;
            for (int i = 0; i < animFromP.Length; i++) {
                animFromP[i] += d;
                animP[i] += d;
            }
        }

        /// <summary>
        /// Runs control, then decides whether to kneel: deep crouch, almost no wish to move, strong
        /// legs and no swing. It picks kneel points when kneeling starts, eases weKneel in at 2.4
        /// per second and out at 3.2, then stands.
        /// </summary>
        private void WEWalk(float dt) {
            Vector3 go = WEControl(dt);
            float speed = Vector3.ProjectOnPlane(requestedVelocity - stagger, Vector3.up).magnitude;
            bool kneel = crouchBlend > 0.6f && weWant < 0.2f && speed < 0.35f && SupportStrength > 0.5f && LegStrength(0) > 0.4f && LegStrength(1) > 0.4f
                && Phase == WEBodyPhase.Walking && swingFoot < 0;
            if (kneel && weKneel <= 0f) {
                WEKneelPlace();
            }
            weKneel = Mathf.MoveTowards(weKneel, kneel ? 1f : 0f, dt * (kneel ? 2.4f : 3.2f));
            WEStand(dt, go);
        }

        /// <summary>
        /// Turns orders, patrol or DesiredVelocity into smoothVelocity, heading and the crouch,
        /// hunch, lean and reach blends. Order moves slow near the goal at 0.3 + 1.1 × distance, so
        /// 0.5 m away caps speed at 0.85 m/s. The patrol walks the route or shuttles 1.45 m either
        /// side of the origin, pausing at each end.
        /// </summary>
        private Vector3 WEControl(float dt) {
            float speed = WalkSpeed * paceJitter;
            Vector3 want = Vector3.ProjectOnPlane(DesiredVelocity, Vector3.up);
            Vector3 here = Body.Pelvis.Body.position;
            if (Orders.Active) {
                speed = Orders.Speed;
                if (Brain && Brain.PlayerControlled) {
                    speed *= 0.88f;
                }
                if (Orders.Move && age > 0.6f) {
                    Vector3 toGoal = Vector3.ProjectOnPlane(Orders.MoveTo - here, Vector3.up);
                    float dist = toGoal.magnitude;
                    if (dist > 0.12f) {
                        want = toGoal / dist * Mathf.Min(speed, 0.3f + dist * 1.1f);
                    }
                }
            } else if (PatrolEnabled && age > 1.2f) {
                bool onRoute = Route != null && Route.Length > 1;
                Vector3 toGoal = Vector3.ProjectOnPlane((onRoute ? Route[routeIndex] : origin + Vector3.right * (patrolDirection * 1.45f)) - here, Vector3.up);
                if (toGoal.magnitude < (onRoute ? 0.7f : 0.28f)) {
                    if (onRoute) {
                        routeIndex = (routeIndex + 1) % Route.Length;
                    } else {
                        patrolDirection = -patrolDirection;
                    }
                    patrolPause = age + (onRoute ? Range(0.8f, 3f) : Range(0.6f, 2.2f));
                    paceJitter = Range(0.85f, 1.08f);
                    nextLook = age;
                    toGoal = Vector3.ProjectOnPlane((onRoute ? Route[routeIndex] : origin + Vector3.right * (patrolDirection * 1.45f)) - here, Vector3.up);
                }
                want = age < patrolPause ? Vector3.zero : toGoal.normalized * speed;
            }
            // The glide accelerates at 3 m/s² and turns at 120 degrees per second, skipping all
            // walking limits.
            if (Chute) {
                Vector3 glide = want.sqrMagnitude > 0.01f ? want.normalized * 6.5f : Vector3.zero;
                smoothVelocity = Vector3.MoveTowards(smoothVelocity, glide, dt * 3f);
                if (smoothVelocity.sqrMagnitude > 0.05f) {
                    heading = Quaternion.RotateTowards(heading, Quaternion.LookRotation(smoothVelocity.normalized, Vector3.up), dt * 120f);
                }
                intent = glide;
                requestedVelocity = smoothVelocity;
                return smoothVelocity;
            }
            // Crouch cuts speed to 38%, no support to 28%, full limp to 60%, and staggering to a
            // quarter.
            want *= Mathf.Lerp(1f, 0.38f, crouchBlend);
            want = Vector3.ClampMagnitude(want, speed) * Mathf.Lerp(0.28f, 1f, SupportStrength) * Mathf.Lerp(1f, 0.6f, Limp);
            if (Phase == WEBodyPhase.Staggering) {
                want *= 0.25f;
            }
            weWant = want.magnitude;
            if (weKneel > 0.05f) {
                want *= 1f - weKneel;
            }
            bool player = Brain && Brain.PlayerControlled;
            float current = smoothVelocity.magnitude;
            // AI soldiers faster than walk speed slow down for turns over 30 degrees, to 80% of
            // walk speed at 90 degrees.
            if (!player && current > WalkSpeed && want.sqrMagnitude > 0.01f) {
                float turn = Vector3.Angle(smoothVelocity, want);
                if (turn > 30f) {
                    want = want.normalized * Mathf.Min(want.magnitude, Mathf.Lerp(current, WalkSpeed * 0.8f, (turn - 30f) / 60f));
                }
            }
            float accel = want.sqrMagnitude > smoothVelocity.sqrMagnitude ? 3.2f : 4f;
            // Players get the wish at once; AI soldiers accelerate at 3.2 m/s² and slow at 4.
            if (player) {
                smoothVelocity = want;
            } else {
                smoothVelocity = Vector3.MoveTowards(smoothVelocity, want, dt * accel);
            }
            intent = want;
            Vector3 go = smoothVelocity;
            // Strafing faces the target while moving any way; an AI soldier keeps 80% to 100% of
            // its speed depending on how much it walks backward.
            if (Orders.Active && Orders.Strafe && Orders.Face) {
                Vector3 toFace = Vector3.ProjectOnPlane(Orders.FaceTo - here, Vector3.up);
                if (toFace.sqrMagnitude > 0.04f) {
                    heading = Quaternion.RotateTowards(heading, Quaternion.LookRotation(toFace.normalized),
                        dt * (ReferenceEquals(this, FastTurn) ? 900f : Armed && Rifle.Driven ? 540f : 260f));
                }
                if (go.sqrMagnitude > 0.015f && !Orders.TwoHands) {
                    go *= player ? 1f : Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(Vector3.Dot(heading * Vector3.forward, go.normalized) * 0.5f + 0.5f));
                }
            } else if (go.sqrMagnitude > 0.015f) {
                // Otherwise the heading turns toward travel at 720 degrees per second for players
                // and 150 for AI, and an AI soldier only moves as fast as it faces its direction,
                // so a sharp turn starts on the spot.
                heading = Quaternion.RotateTowards(heading, Quaternion.LookRotation(go.normalized, Vector3.up), dt * (player ? 720f : 150f));
                if (!player) {
                    go *= Mathf.Clamp01(Vector3.Dot(heading * Vector3.forward, go.normalized));
                }
            } else if (Orders.Active && Orders.Face) {
                Vector3 toFace = Vector3.ProjectOnPlane(Orders.FaceTo - here, Vector3.up);
                if (toFace.sqrMagnitude > 0.04f) {
                    heading = Quaternion.RotateTowards(heading, Quaternion.LookRotation(toFace.normalized), dt * (ReferenceEquals(this, FastTurn) ? 600f : 110f));
                }
            }
            // Stagger is added after smoothing, so a shove moves the balance target without being
            // damped away.
            requestedVelocity = go + stagger;
            float crouchGoal = Orders.Active ? Orders.Crouch : 0f;
            crouchBlend = Mathf.MoveTowards(crouchBlend, crouchGoal, dt * (crouchGoal < crouchBlend && Orders.Move ? 3.5f : 2f));
            hunchBlend = Mathf.MoveTowards(hunchBlend, Orders.Active ? Orders.Hunch : 0f, dt * 2.5f);
            leanBlend = Mathf.MoveTowards(leanBlend, Orders.Active ? Orders.Lean : 0f, dt * 4f);
            reachBlend = Mathf.MoveTowards(reachBlend, Orders.Active && Orders.Reach && !Armed ? 1f : 0f, dt * 2.2f);
            return go;
        }

        /// <summary>
        /// After the steps, sets the pelvis height: stand height less dips for hits, limp, running,
        /// crouch, reach and hunch and less up to 8 cm for weak support, then blended to kneel
        /// height. Staggering softens balance for 0.65 s, and a swinging foot adds a little roll
        /// and yaw.
        /// </summary>
        private void WEStand(float dt, Vector3 go) {
            WESteps(dt);
            if (Phase == WEBodyPhase.Falling) return;
            float run = Mathf.Clamp01(go.magnitude / RunSpeed);
            // The limp dip applies while the standing foot is the weak leg.
            float limpDip = swingFoot >= 0 && 1 - swingFoot == WeakLeg ? Limp * 0.035f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(stepTime / stepDuration)) : 0f;
            float dip = hitDip + limpDip + run * 0.045f + crouchBlend * 0.24f + reachBlend * 0.1f + hunchBlend * run * 0.05f;
            float height = StandHeight - (1f - SupportStrength) * 0.08f - dip;
            height = Mathf.Lerp(height, WEKneelHeight, weKneel);
            weHeight = height;
            float authority = Phase == WEBodyPhase.Staggering ? Mathf.Lerp(0.64f, 1f, phaseTime / 0.65f) : 1f;
            float roll = 0f;
            float yaw = 0f;
            if (swingFoot >= 0 && weKneel < 0.5f) {
                float arc = Mathf.Sin(Mathf.PI * Mathf.Clamp01(stepTime / Mathf.Max(0.05f, stepDuration)));
                float walk = Mathf.Clamp01(go.magnitude / Mathf.Max(0.3f, WalkSpeed));
                roll = (swingFoot == 0 ? 1f : -1f) * arc * 3f * walk;
                yaw = (swingFoot == 0 ? 1f : -1f) * arc * (3f + run * 4f) * walk;
            }
            Balance(height, heading * Quaternion.Euler(0f, yaw, roll), authority, false);
            DriveStandingPose();
        }

        /// <summary>
        /// The rear foot kneels, the right one when the feet are within 12 cm of level; the other
        /// foot goes 36 cm ahead and 12 cm inward.
        /// </summary>
        private void WEKneelPlace() {
            Vector3 forward = heading * Vector3.forward;
            Vector3 right = heading * Vector3.right;
            Vector3 pelvis = Body.Pelvis.Body.position;
            float left = Vector3.Dot(planted[0] - pelvis, forward);
            float rightFoot = Vector3.Dot(planted[1] - pelvis, forward);
            weKneelLeg = Mathf.Abs(left - rightFoot) > 0.12f ? (left < rightFoot ? 0 : 1) : 1;
            float sign = weKneelLeg == 0 ? -1f : 1f;
            weFront = pelvis + forward * 0.36f - right * sign * 0.12f;
            weFront.y = GroundAt(weFront) + WEFootLift;
            weKnee = pelvis - forward * 0.04f + right * sign * 0.13f;
            weKnee.y = GroundAt(weKnee) + 0.06f;
        }

        /// <summary>
        /// Keeps stance feet on their planted spots, handles the kneel, advances the swing foot,
        /// and decides when the next step starts; each foot is then pulled toward its goal.
        /// </summary>
        private void WESteps(float dt) {
            Vector3 pelvis = Body.Pelvis.Body.position;
            Vector3 right = heading * Vector3.right;
            Vector3 forward = heading * Vector3.forward;
            for (int side = 0; side < 2; side++) {
                if (side != swingFoot) {
                    footGoals[side] = planted[side];
                }
            }
            // While kneeling, the front foot moves to weFront, the kneeling toe behind the knee
            // point, and the shin is pulled toward the ground.
            if (weKneel > 0.01f && swingFoot < 0) {
                int kneeLeg = weKneelLeg;
                int frontLeg = 1 - weKneelLeg;
                Vector3 toe = weKnee - forward * 0.3485f;
                toe.y = GroundAt(toe) + 0.05f;
                footGoals[frontLeg] = Vector3.Lerp(planted[frontLeg], weFront, Mathf.SmoothStep(0f, 1f, weKneel));
                footGoals[kneeLeg] = Vector3.Lerp(planted[kneeLeg], toe, Mathf.SmoothStep(0f, 1f, weKneel));
                if (weKneel >= 1f) {
                    planted[frontLeg] = weFront;
                }
                WEBone shin = Body.Shins[kneeLeg];
                if (shin && !shin.Severed && shin.Body) {
                    Vector3 pull = ((weKnee + toe) * 0.5f + Vector3.up * 0.03f - shin.Body.position) * 70f - shin.Body.velocity * 9f;
                    shin.Body.AddForce(Vector3.ClampMagnitude(pull, 40f) * weKneel * LegStrength(kneeLeg), ForceMode.Acceleration);
                }
                for (int side = 0; side < 2; side++) {
                    DriveFoot(side, footGoals[side], side == kneeLeg ? 0.35f : 0.8f);
                }
                gaitCycle = 0f;
                return;
            }
            // Swing: quintic ease t³(6t² − 15t + 10) for travel, a sine arc for lift that peaks
            // early through the 0.8 exponent, and a faster rise when clearing an obstacle.
            if (swingFoot >= 0) {
                stepTime += dt;
                float t = Mathf.Clamp01(stepTime / stepDuration);
                gaitCycle = (swingFoot == 0 ? 0f : 0.5f) + 0.5f * t;
                float ease = t * t * t * (t * (t * 6f - 15f) + 10f);
                float arc = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f));
                float rise = stepClearance > 0.01f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.8f)) : ease;
                Vector3 foot = Vector3.Lerp(stepStart, stepEnd, ease);
                foot.y = Mathf.Lerp(stepStart.y, stepEnd.y, rise) + arc * weLift;
                footGoals[swingFoot] = foot;
                // The step lands once time is up and the foot touches. Past 0.35 s late, a tipped
                // pelvis, or a second off-balance miss within 0.6 s, means a fall; otherwise the
                // swing is abandoned and the other foot steps next.
                if (t >= 1f && (footContact[swingFoot] || FootDown(swingFoot))) {
                    WELand();
                } else if (stepTime > stepDuration + 0.35f) {
                    bool tipped = Vector3.Dot(Body.Pelvis.transform.up, Vector3.up) < 0.5f;
                    bool offBalance = BalanceError > (Played ? 0.95f : 0.8f);
                    if (tipped || offBalance && age - lastCatch < 0.6f) {
                        FallReason = "missed step (balance " + BalanceError.ToString("0.00") + ")";
                        Enter(WEBodyPhase.Falling);
                        return;
                    }
                    if (offBalance) {
                        lastCatch = age;
                    }
                    FootSlip(swingFoot, false);
                    nextFoot = 1 - swingFoot;
                    swingFoot = -1;
                    nextStep = age + (offBalance ? 0f : 0.05f);
                }
            }
            // A new step needs the stance foot down and either a requested speed over 0.12 m/s, a
            // drift over 14 cm from the feet's middle, or the next foot over 19 cm from its home.
            // Strong sideways motion picks the leading foot.
            if (swingFoot < 0 && age > nextStep) {
                Vector3 middle = (planted[0] + planted[1]) * 0.5f;
                float drift = Vector3.ProjectOnPlane(pelvis - middle, Vector3.up).magnitude;
                Vector3 going = intent + Vector3.ProjectOnPlane(Body.CenterVelocity(), Vector3.up) * 0.5f;
                float sideways = going.sqrMagnitude > 0.0025f ? Vector3.Dot(going.normalized, right) : 0f;
                if (Mathf.Abs(sideways) > 0.35f && footContact[0] && footContact[1]) {
                    nextFoot = sideways > 0f ? 1 : 0;
                }
                Vector3 home = pelvis + right * (nextFoot == 0 ? -0.13f : 0.13f) + forward * 0.06f;
                float off = Vector3.ProjectOnPlane(home - planted[nextFoot], Vector3.up).magnitude;
                if (footContact[1 - nextFoot]) {
                    if (requestedVelocity.magnitude > 0.12f || drift > 0.14f || off > 0.19f) {
                        WEStart(home);
                    }
                }
            }
            // Stance feet are pulled at 65% strength, the swinging foot at full.
            for (int side = 0; side < 2; side++) {
                DriveFoot(side, footGoals[side], side == swingFoot ? 1f : 0.65f);
            }
        }

        /// <summary>
        /// Plans a step. Cadence rises from 1.75 to 3.1 steps per second over 0 to 3 m/s; a weak
        /// swing leg lengthens the step and a weak stance leg shortens it. At 1.25 m/s with healthy
        /// legs, cadence is 2.31 and the step lasts about 0.37 s. The landing goes ahead by
        /// velocity times about 0.56 s, plus a catch-up for drift.
        /// </summary>
        private void WEStart(Vector3 home) {
            swingFoot = nextFoot;
            stepStart = Body.Feet[swingFoot].Body.position;
            FootSlip(swingFoot, true);
            float speed = requestedVelocity.magnitude;
            float running = Mathf.Clamp01((speed - WalkSpeed) / Mathf.Max(0.3f, RunSpeed - WalkSpeed));
            float cadence = Mathf.Lerp(1.75f, 3.1f, Mathf.Clamp01(speed / 3f));
            stepDuration = 0.86f / cadence + (1f - LegStrength(swingFoot)) * 0.12f;
            stepDuration *= Mathf.Lerp(1f, 0.82f, 1f - LegStrength(1 - swingFoot));
            Vector3 catchUp = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(Body.CenterVelocity() - requestedVelocity, Vector3.up) * 0.2f, 0.24f);
            stepEnd = home + requestedVelocity * Mathf.Max(0.26f, stepDuration + 0.5f / cadence * Mathf.Lerp(0.85f, 1f, running)) + catchUp;
            stepEnd.y = GroundAt(stepEnd) + WEFootLift;
            weLift = Mathf.Lerp(0.1f, 0.17f, Mathf.Clamp01(speed / RunSpeed));
            float highest = Mathf.Max(stepStart.y, stepEnd.y) - WEFootLift;
            // Ground heights at quarter points set extra clearance, as do height changes between
            // start and end.
            for (int i = 1; i <= 3; i++) {
                highest = Mathf.Max(highest, GroundAt(Vector3.Lerp(stepStart, stepEnd, i * 0.25f)));
            }
            stepClearance = Mathf.Clamp(highest + WEFootLift - Mathf.Max(stepStart.y, stepEnd.y) + Mathf.Abs(stepEnd.y - stepStart.y) * 0.6f, 0f, 0.25f);
            Vector3 from = stepStart + Vector3.up * 0.13f;
            Vector3 path = stepEnd + Vector3.up * 0.13f - from;
            float length = path.magnitude;
            // A steep static surface across the path raises the lift if the ledge top is under 40
            // cm above; otherwise the step ends 20 cm short of it.
            if (length > 0.05f && Physics.SphereCast(from, 0.07f, path / length, out RaycastHit hit, length, GroundMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y < 0.6f && !hit.rigidbody) {
                float ledge = hit.point.y;
                if (Physics.Raycast(hit.point + Vector3.up * 0.7f + path / length * 0.06f, Vector3.down, out RaycastHit top, 0.9f, GroundMask, QueryTriggerInteraction.Ignore)) {
                    ledge = top.point.y;
                }
                float climb = ledge + 0.09f - Mathf.Max(stepStart.y, stepEnd.y);
                if (climb < 0.4f) {
                    stepClearance = Mathf.Max(stepClearance, Mathf.Clamp(climb, 0f, 0.4f));
                } else {
                    stepEnd = hit.point - path / length * 0.2f;
                    stepEnd.y = GroundAt(stepEnd) + WEFootLift;
                }
            }
            // A rise over 45 cm is shortened to 35% of the way and at most 30 cm up.
            if (stepEnd.y - stepStart.y > 0.45f) {
                stepEnd = Vector3.Lerp(stepStart, stepEnd, 0.35f);
                stepEnd.y = Mathf.Min(GroundAt(stepEnd) + WEFootLift, stepStart.y + 0.3f);
                stepClearance = Mathf.Min(stepClearance, 0.15f);
            }
            weLift += stepClearance;
            weLift = Mathf.Min(weLift, 0.42f);
            stepTime = 0f;
        }

        /// <summary>
        /// Plants the swing foot where it actually is, plays a footstep, and makes the other foot
        /// next after 0.04 s.
        /// </summary>
        private void WELand() {
            planted[swingFoot] = Body.Feet[swingFoot].Body.position;
            planted[swingFoot].y = GroundAt(planted[swingFoot]) + WEFootLift;
            footGoals[swingFoot] = planted[swingFoot];
            if (WEAudio.Instance) {
                WEAudio.Instance.Footstep(planted[swingFoot], Vector3.ProjectOnPlane(Body.Pelvis.Body.velocity, Vector3.up).magnitude, crouchBlend, this);
            }
            FootSlip(swingFoot, false);
            nextFoot = 1 - swingFoot;
            swingFoot = -1;
            nextStep = age + 0.04f;
            StepsTaken++;
        }

        /// <summary>
        /// Needs ground contact. A horizontal force steers the centre of mass toward the requested
        /// velocity and over the feet (the offset capped at 24 cm). A vertical force of 85% of
        /// gravity plus a height spring and damper, capped at 26 m/s² with full support, holds the
        /// pelvis height. boost strengthens it for 0.7 s after trouble, for players and when
        /// running; the balance joint then turns the pelvis to the given orientation.
        /// </summary>
        private void WEBalance(float height, Quaternion orientation, float authority, bool recovering) {
            if (!(recovering ? IsGrounded : footContact[0] || footContact[1])) return;
            Rigidbody pelvis = Body.Pelvis.Body;
            Vector3 centre = Body.CenterOfMass;
            Vector3 velocity = Body.CenterVelocity();
            Vector3 support = (footGoals[0] + footGoals[1]) * 0.5f;
            if (!recovering && weKneel > 0.5f) {
                support = Vector3.Lerp(support, (weFront + weKnee) * 0.5f, weKneel);
            }
            Vector3 toSupport = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(support - centre, Vector3.up), 0.24f);
            BalanceError = Vector3.ProjectOnPlane(centre - support, Vector3.up).magnitude;
            float boost = age < catchUntil ? 1.45f : 1f;
            if (Played) {
                boost *= 1.15f;
            }
            float pace = Mathf.Clamp01(Vector3.ProjectOnPlane(requestedVelocity, Vector3.up).magnitude / Mathf.Max(1f, RunSpeed));
            boost *= 1f + 0.4f * pace;
            Vector3 push = Vector3.ProjectOnPlane((requestedVelocity - velocity) * 5f + toSupport * 9f, Vector3.up);
            push = Vector3.ClampMagnitude(push, (recovering ? 2.5f : 6.5f) * boost);
            float heightError = groundHeight + height - pelvis.position.y;
            float lift = Mathf.Clamp(Physics.gravity.magnitude * 0.85f + heightError * 68f - velocity.y * 13f, 0f, 26f * Mathf.Lerp(0.5f, 1f, SupportStrength));
            pelvis.AddForce((push + Vector3.up * lift * Mathf.Min(boost, 1.25f)) * Body.TotalMass * authority, ForceMode.Force);
            balanceJoint.targetRotation = balanceRest * Quaternion.Inverse(orientation);
            float stiffness = 4f * boost * (1f + pace);
            balanceJoint.slerpDrive = WEMuscle.Build(1800f * stiffness, 180f * stiffness, 500f * stiffness * (1f + pace), authority * Mathf.Lerp(0.55f, 1f, SupportStrength));
        }

        /// <summary>
        /// Spring-damper acceleration toward the goal, with goal velocity from consecutive steps
        /// capped at 8 m/s, limited to 75 m/s², scaled by strength and leg strength, and cut to 15%
        /// when nothing touches the ground.
        /// </summary>
        private void WEFoot(int side, Vector3 goal, float strength) {
            WEBone foot = Body.Feet[side];
            if (foot.Severed) return;
            float dt = Time.fixedDeltaTime;
            Vector3 goalVelocity = footGoalStep[side] == stepCount - 1 ? Vector3.ClampMagnitude((goal - lastFootGoal[side]) / dt, 8f) : Vector3.zero;
            lastFootGoal[side] = goal;
            footGoalStep[side] = stepCount;
            Vector3 accel = (goal - foot.Body.position) * 160f + (goalVelocity - foot.Body.velocity) * 23f;
            if (!IsGrounded) {
                strength *= 0.15f;
            }
            foot.Body.AddForce(Vector3.ClampMagnitude(accel, 75f) * strength * LegStrength(side), ForceMode.Acceleration);
        }

        /// <summary>
        /// Analytic leg IK. The ankle is 5 cm above and 6 cm behind the foot goal; the knee bends
        /// forward along heading by the law of cosines, with constants matching the squares of
        /// WEThigh and WEShin. Thigh, shin and foot targets are expressed relative to their
        /// parents. While walking, the hip is held no higher than the commanded height, so a lifted
        /// pelvis does not straighten the legs.
        /// </summary>
        private void WELeg(int side, Vector3 foot, float footPitch) {
            Quaternion pelvisRot = Body.Pelvis.Body.rotation;
            Vector3 hip = Body.Pelvis.Body.position + pelvisRot * new Vector3(side == 0 ? -WEHipSide : WEHipSide, -WEHipDrop, 0f);
            if (Phase == WEBodyPhase.Walking || Phase == WEBodyPhase.Staggering) {
                hip.y = Mathf.Min(hip.y, groundHeight + weHeight - WEHipDrop);
            }
            Vector3 ankle = foot + heading * new Vector3(0f, 0.05f, -0.06f);
            Vector3 reach = ankle - hip;
            float length = Mathf.Clamp(reach.magnitude, 0.15f, 0.813f);
            Vector3 dir = reach.sqrMagnitude > 0.001f ? reach.normalized : Vector3.down;
            Vector3 bend = Vector3.ProjectOnPlane(heading * Vector3.forward, dir).normalized;
            float along = (length * length + 0.16810001f - 0.1681f) / (2f * length);
            float outward = Mathf.Sqrt(Mathf.Max(0.0001f, 0.16810001f - along * along));
            Vector3 knee = hip + dir * along + bend * outward;
            Quaternion thigh = Quaternion.FromToRotation(Vector3.down, (knee - hip).normalized) * heading;
            Quaternion shin = Quaternion.FromToRotation(Vector3.down, (ankle - knee).normalized) * heading;
            float give = weKneel > 0.5f && side == weKneelLeg ? 0.8f : 1f;
            Drive(Body.Thighs[side], Quaternion.Inverse(pelvisRot) * thigh, 1000f * give, 62f, 300f, 0f, 1f);
            Drive(Body.Shins[side], Quaternion.Inverse(thigh) * shin, 1150f * give, 62f, 290f, 0f, 1f);
            Drive(Body.Feet[side], Quaternion.Inverse(shin) * heading * Quaternion.Euler(footPitch, 0f, 0f), 620f, 36f, 170f, 0f, 1f);
        }

        /// <summary>
        /// Chest pitch adds up lean from walking, running, hunch, crouch, kneel and reaching; yaw
        /// swings with the gait and turns toward threats; a throw adds wind-up and follow-through.
        /// Forward hip lean beyond 2 degrees is taken off the chest pitch to keep the upper body
        /// upright, and then the head and both legs are driven.
        /// </summary>
        private void WEPose(float walk, float run, float guard) {
            Vector3 target = LookTarget(out bool threat);
            Vector3 chest = Body.Chest.Body.position;
            float turn = threat ? Mathf.Clamp(YawTowards(Body.Pelvis.Body.rotation, chest, target) * 0.3f, -18f, 18f) : 0f;
            float pitch = 2.5f + walk * 1.5f + run * 9f + guard + jolt * 7f + hunchBlend * (6f + run * 3f) + crouchBlend * 9f + weKneel * 3f
                + reachBlend * (Orders.TwoHands ? 24f : 40f);
            float yaw = Mathf.Cos(gaitCycle * Mathf.PI * 2f) * (3.5f + run * 6f) * walk * (Armed && Rifle.Driven ? 0.2f : 1f) + turn;
            float throwT = ThrowProgress;
            if (throwT > 0f) {
                yaw += throwT < 0.6f ? Mathf.SmoothStep(0f, 32f, throwT / 0.6f)
                    : throwT < 0.8f ? Mathf.Lerp(32f, -26f, Mathf.SmoothStep(0f, 1f, (throwT - 0.6f) / 0.2f))
                    : Mathf.Lerp(-26f, 0f, Mathf.SmoothStep(0f, 1f, (throwT - 0.8f) / 0.2f));
                pitch += throwT < 0.6f ? -7f * Mathf.SmoothStep(0f, 1f, throwT / 0.6f)
                    : throwT < 0.8f ? Mathf.Lerp(-7f, 14f, (throwT - 0.6f) / 0.2f)
                    : Mathf.Lerp(14f, 0f, (throwT - 0.8f) / 0.2f);
            }
            Vector3 right = heading * Vector3.right;
            float hipsLean = Vector3.SignedAngle(Vector3.up, Vector3.ProjectOnPlane(Body.Pelvis.transform.up, right), right);
            hipsLeanHeld = Mathf.Lerp(hipsLeanHeld, hipsLean, 1f - Mathf.Exp(-Time.fixedDeltaTime / 0.35f));
            pitch -= Mathf.Max(0f, hipsLeanHeld - 2f) * 0.85f;
            float roll = 0f;
            if (swingFoot >= 0 && 1 - swingFoot == WeakLeg) {
                roll = (WeakLeg == 0 ? 1f : -1f) * Limp * 7f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(stepTime / stepDuration));
            }
            roll -= leanBlend * 24f;
            float stiff = 1f + 0.6f * Mathf.Clamp01(run * 1.4f - 0.4f);
            Drive(Body.Chest, Quaternion.Euler(new Vector3(pitch, yaw, roll) + flinch), 680f * stiff, 58f * stiff, 230f * stiff, 0.08f, 1f);
            Drive(Body.Head, WELook(target) * Quaternion.Euler(new Vector3(hunchBlend * 8f, 0f, -leanBlend * 12f) - flinch * 0.45f), 110f, 15f, 38f, 0.12f, 1f);
            for (int side = 0; side < 2; side++) {
                float footPitch = 0f;
                if (side == swingFoot) {
                    footPitch = -10f * walk * Mathf.Sin(Mathf.PI * Mathf.Clamp01(stepTime / stepDuration * 1.1f));
                }
                if (weKneel > 0.3f && side == weKneelLeg) {
                    footPitch = 55f * weKneel;
                }
                WELeg(side, footGoals[side], footPitch);
            }
        }

        /// <summary>
        /// Head rotation relative to the chest toward the target, clamped to ±55 degrees of yaw and
        /// -35 to 42 of pitch, with a 1 degree downward bias.
        /// </summary>
        private Quaternion WELook(Vector3 target) {
            Vector3 local = Quaternion.Inverse(Body.Chest.Body.rotation) * (target - Body.Head.Body.position);
            if (local.sqrMagnitude < 0.0001f) {
                return Quaternion.Euler(-1f, 0f, 0f);
            }
            float yaw = Mathf.Clamp(Mathf.Atan2(local.x, Mathf.Max(local.z, 0.05f)) * Mathf.Rad2Deg, -55f, 55f);
            float pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -35f, 42f) - 1f;
            return Quaternion.Euler(pitch, yaw, 0f);
        }
    }
}
