/*
 * Drives the animation pack's first-person rig each frame so it stands in for the game's own gun
 * view. Drive is called once per frame with the eye, look and gun orientation. It loads the rig
 * once through Ready and picks the pack weapon whose name packOf gives for our gun id. It then
 * builds the rig root's rotation and position from several smoothed weights (hip, ready, raise,
 * reload, measured hold) and writes aim, move, sprint, look and ammo into the pack player's
 * private fields by reflection. The nested Runner runs in LateUpdate after the pack animation: it
 * hides the rig if Drive skipped that frame, adds the rig camera's motion to our view, and feeds
 * Measure, whose averaged rest pose Correction turns into the hold correction on later frames.
 * Mods, Own and HideOwn keep mod copies, substitute meshes and shadow-only renderers in step with
 * the gun, and Hide puts them back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using KINEMATION.FPSAnimationPack.Scripts.Player;
using KINEMATION.FPSAnimationPack.Scripts.Sounds;
using KINEMATION.FPSAnimationPack.Scripts.Weapon;
using KINEMATION.ProceduralRecoilAnimationSystem.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using DordaLin;

// First person view through the KINEMATION FPS Animation Pack rig (Resources/DordaLin/Kin/FPRig).
// The pack player holds the matching pack weapon; we pose its root from our eye and aim,
// feed it aim/move/sprint input, sync its ammo and recoil, copy our weapon mods onto it and,
// for guns the pack does not model, show our own mesh in its hands.
public static class WEKinView
{
    /// <summary>
    /// Instance members of any visibility. Every FieldInfo and MethodInfo below is looked up by
    /// name once, when the type initialises, and is null if the name is not found. Ready checks
    /// only fWeapons, fIndex, mEquip, fLook and wAmmo, and marks the rig failed if any of those is
    /// null.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly System.Type PT = typeof(FPSPlayer), WT = typeof(FPSWeapon);
    /// <summary>
    /// Private state of the pack player. Drive writes aim, move, sprint, tactical sprint, look and
    /// active index here every frame; the weapon list, prefab list, IK job, recoil and sound are
    /// read back from it.
    /// </summary>
    static FieldInfo fAim = PT.GetField("_isAiming", F), fMove = PT.GetField("_moveInput", F), fSprint = PT.GetField("_bSprinting", F),
        fTac = PT.GetField("_bTacSprinting", F), fLook = PT.GetField("_lookInput", F), fIndex = PT.GetField("_activeWeaponIndex", F),
        fPrefabs = PT.GetField("_prefabComponents", F), fWeapons = PT.GetField("_weapons", F), fJob = PT.GetField("_job", F),
        fRecoil = PT.GetField("_recoilAnimation", F), fSound = PT.GetField("_playerSound", F);
    /// <summary>
    /// Invoked by Drive with two booleans, false and whether this is the first equip since the rig
    /// was shown.
    /// </summary>
    static MethodInfo mEquip = PT.GetMethod("EquipWeapon", F);
    /// <summary>
    /// Private state of each pack weapon: the ammo count and reload flag used by the ammo sync, and
    /// the three animators that Shot plays.
    /// </summary>
    static FieldInfo wAmmo = WT.GetField("_activeAmmo", F), wReloading = WT.GetField("_isReloading", F),
        wChar = WT.GetField("characterAnimator", F), wWeap = WT.GetField("weaponAnimator", F), wCam = WT.GetField("cameraAnimator", F);

    /// <summary>
    /// When false, Drive hides the rig and returns false for every gun.
    /// </summary>
    public static bool Enabled = true;
    // Hip and ready hold targets in camera space (m); -wehold / -weready x,y,z,a,b on the command line override them.
    public static Vector3 HoldAt = new Vector3(0.13f, -0.17f, 0.12f);
    /// <summary>
    /// Correction turns these into the hip target rotation Euler(-HoldRise, -HoldToe, 0).
    /// </summary>
    public static float HoldToe = 0f, HoldRise = 0f; // hold tilt: yaw / pitch in degrees
    /// <summary>
    /// ReadyAt is blended with HoldAt by the ready weight. StockFromGrip is added to the grip pivot
    /// that Drive rotates the gun lag about.
    /// </summary>
    public static Vector3 ReadyAt = new Vector3(0.045f, -0.2f, 0.06f), StockFromGrip;
    /// <summary>
    /// Scaled by the reload weight and added in the look's yaw-and-pitch frame.
    /// </summary>
    public static Vector3 RelLift = new Vector3(-0.03f, 0.075f, -0.02f); // reload lift (right, up, forward)
    /// <summary>
    /// Folded into the follow rotation as Euler(-RelPitch, -RelYaw, RelRoll), each scaled by the
    /// reload weight.
    /// </summary>
    public static float RelPitch = 14f, RelYaw = 8f, RelRoll = 12f;
    /// <summary>
    /// Drive lerps from 1 toward this by the hip weight. With 0.5 fully at the hip, a gun 10°
    /// behind the look is shown 5° behind; aiming or raised always shows the full 10°.
    /// </summary>
    public static float LeadVisual = 1f; // how much of the gun's lag behind the look is shown at the hip
    /// <summary>
    /// Multiplied by the absolute yaw lag in degrees and by the hip weight, in the look's
    /// yaw-and-pitch frame.
    /// </summary>
    public static Vector3 LeadDrop = Vector3.zero; // offset per degree of that lag at the hip
    /// <summary>
    /// Correction's ready target rotation is Euler(ReadyPitch, 0, ReadyCant); -weready sets both.
    /// </summary>
    public static float ReadyPitch = 0f, ReadyCant = 30f;

    /// <summary>
    /// Eight knobs, index-aligned with UserN, UserR, DefN and DefR and used as PlayerPrefs key
    /// suffixes. UserPose reads 0..2 as cm offsets, 3/4 and 5/6 as muzzle/stock heights and
    /// sideways offsets, and 7 as a roll in degrees.
    /// </summary>
    public static readonly string[] UserKeys = { "x", "y", "z", "mu", "su", "mr", "sr", "tilt" };
    /// <summary>
    /// Correction pairs UserN with the hip hold (HoldAt) and UserR with the ready hold (ReadyAt).
    /// </summary>
    public static readonly float[] UserN = new float[8], UserR = new float[8];
    /// <summary>
    /// Defaults that UserLoad uses for any knob with no saved preference.
    /// </summary>
    public static readonly float[] DefN = { -5.5f, 0f, 1.5f, -3f, 3f, 0f, 0f, 0f };
    public static readonly float[] DefR = { -3.5f, 3.5f, 0f, -1f, 3f, -0.5f, 0f, -7f };
    /// <summary>
    /// Forces the ready weight toward 1 whenever not aiming, the same as local pose mode 1.
    /// </summary>
    public static bool PreviewReady;
    /// <summary>
    /// Correction calls UserLoad lazily the first time it runs if nothing has loaded or saved the
    /// knobs yet.
    /// </summary>
    static bool userLoaded;

    // Measured rest pose of each pack weapon in camera space, averaged over time while the
    // weapon is idle at the hip; Correction turns it into the rotation/offset that brings it to our hold.
    static readonly Dictionary<FPSWeapon, HoldMeas> holdMeas = new Dictionary<FPSWeapon, HoldMeas>();
    /// <summary>
    /// Weapons whose measured pose failed Correction's sanity check. Nothing here removes an entry,
    /// so such a weapon gets no measured correction from then on.
    /// </summary>
    static readonly HashSet<FPSWeapon> holdBad = new HashSet<FPSWeapon>();
    /// <summary>
    /// Exponentially averaged grip position and forward/up axes in camera space. n counts samples
    /// up to 1000, and Correction needs at least 12.
    /// </summary>
    class HoldMeas { public Vector3 pos, dir, up; public int n; }
    /// <summary>
    /// The weapon Runner measures this frame. Drive sets it every frame (null for pistols and
    /// launchers) and Hide clears it.
    /// </summary>
    static FPSWeapon measW;
    /// <summary>
    /// Time.time before which Measure skips. Drive pushes it 0.6 s ahead on every unsuitable frame
    /// and 1 s ahead on a weapon change, and Shot pushes it 0.35 s ahead.
    /// </summary>
    static float measFrom;
    static float holdW; // blend of the measured hold correction
    /// <summary>
    /// Last successful correction, kept so the hold blend can fade out smoothly after Correction
    /// stops succeeding.
    /// </summary>
    static Quaternion lastCRot = Quaternion.identity;
    static Vector3 lastCPos;
    const float LampPower = 3.2f; // weapon light intensity
    /// <summary>
    /// Our own light whose intensity was set to zero because its beam moved to the copy. It is set
    /// back to LampPower when the gun's light changes or on Hide.
    /// </summary>
    static Light srcBeam;
    /// <summary>
    /// Child count of the gun's hierarchy at the last scan; a different count forces HideOwn to
    /// rescan before its timer expires.
    /// </summary>
    static int hiddenHier;
    /// <summary>
    /// Ids shown with the pack's own mesh. Any other id gets our kit mesh in the pack weapon's
    /// place when the kit has one.
    /// </summary>
    static readonly HashSet<string> packIds = new HashSet<string>
        { "ak200", "m16a4", "asval", "g3", "mk14", "svdm", "l96", "kar98k", "mp5", "p90",     // the pack's own models
          "vector", "mg5", "ksg12", "drake12", "colt1911", "g18", "deagle" };

    /// <summary>
    /// Loaded lazily by Own from a text resource, one "name x y z w" entry per line keyed by pack
    /// weapon name; lines that fail to parse are skipped.
    /// </summary>
    static Dictionary<string, Vector4> grips;
    /// <summary>
    /// offset is the shift applied to our mesh and its mods in pack weapon space; meshOff is the
    /// kit piece position, used when IronApply edits the body mesh.
    /// </summary>
    class OwnModel { public string id; public GameObject body, mag, rocket; public Vector3 offset, meshOff; }
    /// <summary>
    /// One substitute model per pack weapon, rebuilt when the gun id on that weapon changes.
    /// </summary>
    static readonly Dictionary<FPSWeapon, OwnModel> owned = new Dictionary<FPSWeapon, OwnModel>();
    /// <summary>
    /// Ready adds every pack weapon, because it forces all rig renderers off; PackVisible adds and
    /// removes entries as it switches weapon renderers.
    /// </summary>
    static readonly HashSet<FPSWeapon> packHidden = new HashSet<FPSWeapon>();

    /// <summary>
    /// Maps our gun id to the GameObject name of the pack prefab that animates it; Drive finds the
    /// weapon by comparing this name.
    /// </summary>
    static readonly Dictionary<string, string> packOf = new Dictionary<string, string>
    {
        { "akm","AK" },{ "ak74l","AK" },{ "ak74b","AK" },{ "ak74n","AK" },{ "ak74p","AK" },{ "ak74z","AK" },{ "ak74t","AK" },{ "ak12","AK" },{ "ak200","AK" },{ "ak74","AK" },{ "ak74m","AK" },
        { "m4a1","MX16A4" },{ "m4b2","MX16A4" },{ "mk18","MX16A4" },{ "acr","MX16A4" },{ "acwi","MX16A4" },{ "m16a4","MX16A4" },{ "hk416","MX16A4" },
        { "cm2000","L96X" },{ "scb750","L96X" },{ "l96","L96X" },
        { "m890","KXG12" },{ "ksg12","KXG12" },{ "drake12","Drake-12" },
        { "rpg7","RPG" },{ "asval","ASVal" },
        { "g3","G3" },    { "mk14","Mk14EBR" },{ "svdm","SVD" },   { "kar98k","Kar98k" },
        { "mp5","MPS5" }, { "p90","PDW90" },   { "vector","Striker-V" },
        { "mg5","MGX5" }, { "pkm","MGX5" },    { "rpk","AK" },
        { "colt1911","M1911" }, { "g18","X18" }, { "python","Viper-357" }, { "deagle","DGL50" },
    };

    public static bool Active { get; private set; }
    public static WEBrain Brain { get; private set; }
    /// <summary>
    /// The gun Drive last showed; Owns, Shot and Frame answer only for this gun.
    /// </summary>
    static WEGun ownGun;
    // Is this our live first person gun (the pack owns the view for it).
    public static bool Owns(WEGun g) { return Active && g && g == ownGun; }
    /// <summary>
    /// A null or unmapped id returns null, which makes Drive hide the rig.
    /// </summary>
    public static string PackOf(string id) { string s; return id != null && packOf.TryGetValue(id, out s) ? s : null; }

    /// <summary>
    /// Right hand position in rig root space, sampled by Runner while handLive. handOk holds while
    /// that sample is finite and under 2 m from the root.
    /// </summary>
    static Vector3 handLocal;
    static bool handOk, handLive;
    static GameObject rig;
    /// <summary>
    /// Debug readouts written in Runner's LateUpdate.
    /// </summary>
    public static Vector3 DbgGun, DbgGunPos, DbgRig; // weapon and rig relative to the view (euler degrees / m), written while Active
    static Transform rigRoot, arms, rigCam;
    static FPSPlayer player;
    /// <summary>
    /// Local position of the rig camera. Drive subtracts it, rotated, from the eye so that the rig
    /// camera lands on our eye.
    /// </summary>
    static Vector3 camLocal;

    /// <summary>
    /// Set once loading or binding fails; after that Drive hides the rig on every call without
    /// retrying.
    /// </summary>
    static bool failed;
    /// <summary>
    /// shownIndex -1 means nothing is equipped and forces an equip on the next Drive. lastLoaded
    /// remembers our round count before a reload.
    /// </summary>
    static int shownIndex = -1, lastLoaded = 1;
    /// <summary>
    /// A new reload is detected when our gun's ReloadStartTime differs from this value.
    /// </summary>
    static float lastReloadStart = -10f;
    /// <summary>
    /// aimDirty makes the first Drive after Hide push the aim state even when it has not changed.
    /// </summary>
    static bool wasAiming, aimDirty = true;
    static string shownFor;
    /// <summary>
    /// Unscaled times for the next renderer rescan in HideOwn and the next Mods pass.
    /// </summary>
    static float nextScan, nextMods;
    static Vector2 moveS;
    static Transform view;
    /// <summary>
    /// The camera pitch alone. The pack applies pitch itself from the look input, so root rotations
    /// are conjugated by this and Runner removes it from the rig camera's rotation.
    /// </summary>
    static Quaternion pitchRot = Quaternion.identity;
    /// <summary>
    /// Reused between scans to avoid allocating a list each time.
    /// </summary>
    static readonly List<Renderer> scanList = new List<Renderer>(256);
    /// <summary>
    /// Each renderer switched to shadows only, with the mode it had before, so HideOwn(false) can
    /// restore it.
    /// </summary>
    static readonly List<(Renderer, ShadowCastingMode)> hidden = new List<(Renderer, ShadowCastingMode)>();
    /// <summary>
    /// Weights in 0..1 that move at fixed rates and are eased with SmoothStep where they are used.
    /// </summary>
    static float hipW, readyW, raiseW, relW;
    // Mod meshes on this model, keyed by the mod's name (WE rail..WE aimpoint).
    static readonly Dictionary<string, Transform> mods = new Dictionary<string, Transform>();
    /// <summary>
    /// Order matters to Mods: the rail comes first, so its copy is already placed when an optic is
    /// seated on it in the same pass.
    /// </summary>
    static readonly string[] modNames = { "WE rail","WE silencer","WE brake","WE red dot","WE holo","WE holo T","WE acog","WE scope","WE light","WE reap","WE 1p29","WE aimpoint" };
    /// <summary>
    /// Farthest forward corner of the pack mesh, measured once by Mods; FlashPoint starts from it.
    /// </summary>
    static readonly Dictionary<FPSWeapon, Vector3> frontHome = new Dictionary<FPSWeapon, Vector3>(); // muzzle end, weapon space (measured once)
    static readonly Dictionary<FPSWeapon, List<Vector3>> topPts = new Dictionary<FPSWeapon, List<Vector3>>(); // body verts within 2 cm of the axis, weapon space
    /// <summary>
    /// The pack aim point's first local position, reused as the iron sight eye point and as the
    /// height reference for measuring the grip.
    /// </summary>
    static readonly Dictionary<FPSWeapon, Vector3> aimHome = new Dictionary<FPSWeapon, Vector3>(); // pack aim point, weapon space

    /// <summary>
    /// Every rig transform by name; when names repeat, the first one found wins.
    /// </summary>
    static readonly Dictionary<string, Transform> rigBones = new Dictionary<string, Transform>();
    static readonly string[] fingers = { "thumb", "index", "middle", "ring", "pinky" };
    /// <summary>
    /// SkinN and RigN are index-aligned per side (0 left, 1 right): upper arm, forearm, hand,
    /// shoulder/clavicle, then the middle, index and pinky first joints that PoseSkin uses to
    /// orient the hand.
    /// </summary>
    static readonly string[][] SkinN = { Names("Left"), Names("Right") }, RigN = { new[] { "upperarm_l", "lowerarm_l", "hand_l", "clavicle_l", "middle_01_l", "index_01_l", "pinky_01_l" }, new[] { "upperarm_r", "lowerarm_r", "hand_r", "clavicle_r", "middle_01_r", "index_01_r", "pinky_01_r" } };
    /// <summary>
    /// Three joint names per finger per side, e.g. "LeftHandIndex1..3" on our skin and
    /// "index_01_l".."index_03_l" on the rig.
    /// </summary>
    static readonly string[][][] FingerS = { FNames("Left", null), FNames("Right", null) }, FingerR = { FNames(null, "_l"), FNames(null, "_r") };

    static Runner runner;
    /// <summary>
    /// Frame count of the last Drive call; Runner hides the rig when it differs.
    /// </summary>
    static int driven;

    // Poses the pack rig for this frame. Returns false (and hides the rig) when the pack cannot show this gun.
    public static bool Drive(WEBrain me, WEGun rifle, bool ok, Vector3 eye, Quaternion look, Quaternion gun, bool aiming, Vector2 move, bool run, Transform cam)
    {
        // Kept for Runner, which turns this view by the rig camera's motion after animation.
        view = cam;
        driven = Time.frameCount;

        // A null pack name means the rig is disabled, the caller passed ok false, there is no gun
        // or definition, or the id has no pack weapon.
        string pack = ok && Enabled && rifle && rifle.Def != null ? PackOf(rifle.Def.Id) : null;
        // A scope-sighted gun aimed without an acog or scope child mod falls back to our own view.
        if (pack != null && aiming && rifle.Def.Sight == WESight.Scope && !rifle.transform.Find("WE acog") && !rifle.transform.Find("WE scope")) pack = null;
        // No pack view while WESuicide reports busy for this brain or locally.
        if (pack != null && (WESuicide.Busy(me) || WESuicide.LocalBusy)) pack = null;
        // Hide restores our renderers, the light and the aim state along with the rig.
        if (pack == null || failed || !Ready()) { Hide(); return false; }
        var weapons = (IList)fWeapons.GetValue(player);
        var comps = (IList)fPrefabs.GetValue(player);
        // With an empty pack weapon list, only our hidden renderers are restored; the rig itself
        // is left as it is.
        if (weapons == null || weapons.Count == 0) { HideOwn(false); return false; }

        int idx = -1;
        // The pack weapon is found by prefab GameObject name, and its index in the prefab list is
        // also used to index the weapon list.
        for (int i = 0; i < comps.Count; i++) if (((Component)comps[i]).gameObject.name == pack) { idx = i; break; }
        if (idx < 0) { Hide(); return false; }

        // Upright frame from the look (yaw and roll), then the gun's offset from the look on top.
        Vector3 ge = gun.eulerAngles, le = look.eulerAngles;
        // DeltaAngle gives the signed difference in -180..180: a look yaw of 350 and a gun yaw of
        // 5 give 15.
        float yaw = Mathf.DeltaAngle(le.y, ge.y);
        float pitch = Mathf.DeltaAngle(le.x, ge.x);
        // The root keeps only yaw and roll and stays upright; pitch reaches the pack as look input
        // and is reapplied about the camera.
        rigRoot.rotation = Quaternion.Euler(0f, le.y, 0f) * Quaternion.AngleAxis(Mathf.DeltaAngle(0f, le.z), Vector3.forward);
        // The lag shown is scaled down only at the hip and not while raised; lead is 1 when aiming
        // or fully raised.
        float lead = Mathf.Lerp(1f, LeadVisual, Mathf.SmoothStep(0f, 1f, hipW) * (1f - Mathf.SmoothStep(0f, 1f, raiseW)));
        Quaternion follow = Quaternion.Euler(pitch * lead, yaw * lead, 0f);
        // Absolute yaw lag in degrees, used with LeadDrop.
        float turn = Mathf.Abs(yaw);
        if (WEFpsFeel.Available)
        {
            // WEFpsFeel's gun rotation goes on top of the lag, with its pitch scaled to 60%.
            Vector3 fe = WEFpsFeel.GunRot.eulerAngles;
            follow *= Quaternion.Euler(Mathf.DeltaAngle(0f, fe.x) * 0.6f, Mathf.DeltaAngle(0f, fe.y), Mathf.DeltaAngle(0f, fe.z));
        }
        // Zero when aiming, 1 at the hip; at 3.2 per second a full change takes about 0.31 s.
        hipW = Mathf.MoveTowards(hipW, aiming ? 0f : 1f, Time.deltaTime * 3.2f);
        // Hip weight with the low ready raise taken out. Zero when aiming or fully raised, so
        // hip-only offsets vanish there.
        float down = Mathf.SmoothStep(0f, 1f, hipW) * (1f - Mathf.SmoothStep(0f, 1f, raiseW));
        // Unscaled time, so the ready pose still blends in while time is scaled to zero.
        readyW = Mathf.MoveTowards(readyW, ((WEWeaponPose.LocalMode == 1 || PreviewReady) && !aiming) ? 1f : 0f, Time.unscaledDeltaTime * 2.6f);
        float ready = Mathf.SmoothStep(0f, 1f, readyW);
        // Euler x is 0..360; DeltaAngle makes it signed, so 350 becomes -10, then it is clamped to
        // ±85.
        float dd = Mathf.Clamp(Mathf.DeltaAngle(0f, le.x), -85f, 85f); // camera pitch, given to the pack as look input
        pitchRot = Quaternion.Euler(dd, 0f, 0f);

        // Measured hold correction: only while the shown weapon rests at the hip.
        var pw = (FPSWeapon)weapons[idx];
        // Only rifles are measured and corrected; pistols and launchers always use the fixed
        // offsets.
        bool proper = !rifle.Pistol && !rifle.Launcher;
        bool reloading = rifle.ReloadProgress > 0f;
        // The hand is sampled only when idle at the hip on a weapon that was already equipped
        // before this frame.
        handLive = !reloading && !aiming && idx == shownIndex;
        // Any unsuitable frame pushes the start 0.6 s ahead, so sampling begins only after 0.6 s
        // of steady rest at the hip on an equipped weapon with the rig visible.
        if (!proper || aiming || run || reloading || idx != shownIndex || shownFor != rifle.Def.Id || !rig.activeSelf) measFrom = Time.time + 0.6f;
        measW = proper ? pw : null;
        Quaternion crot = Quaternion.identity; Vector3 cpos = Vector3.zero;
        // Correction fails until enough samples exist and stays failed for weapons in holdBad.
        bool grip = proper && Correction(pw, ready, out crot, out cpos);
        if (grip) { lastCRot = crot; lastCPos = cpos; }
        // Targets 0 while running or with no correction, 0.5 while reloading and 1 otherwise,
        // moving at 2 per second.
        holdW = proper ? Mathf.MoveTowards(holdW, grip ? (run ? 0f : reloading ? 0.5f : 1f) : 0f, Time.deltaTime * 2f) : 0f;
        float hold = Mathf.SmoothStep(0f, 1f, holdW);
        // The part of the pose not covered by the measured hold; the fixed hip and ready offsets
        // and the fixed ready tilt are scaled by it.
        float free = proper ? 1f - hold : 1f;
        // The measured correction applies only at the hip, not when aiming or raised.
        float fit = down * hold;
        // Conjugating by pitchRot applies the camera-space correction at the current pitch instead
        // of about the upright root.
        if (fit > 0.001f) rigRoot.rotation = rigRoot.rotation * pitchRot * Quaternion.Slerp(Quaternion.identity, lastCRot, fit) * Quaternion.Inverse(pitchRot); // rotate about the camera, not the root
        if (readyW > 0.001f && free > 0.001f)
        {   // High ready without a measured hold: a fixed tilt
            float t = ready * free;
            // At full weight, 4° of pitch and 11° of roll.
            rigRoot.rotation = rigRoot.rotation * Quaternion.Euler(4f * t, 0f, 11f * t);
        }
        // Low ready raise toward the face.
        raiseW = Mathf.MoveTowards(raiseW, WEWeaponPose.LocalMode == 2 && !aiming ? 1f : 0f, Time.deltaTime * 2.5f);
        float raise = Mathf.SmoothStep(0f, 1f, raiseW);
        if (raise > 0.001f)
        {
            // At full weight, -9° pitch, -6° yaw and 35° roll.
            rigRoot.rotation = rigRoot.rotation * Quaternion.Euler(-9f * raise, -6f * raise, 35f * raise);
        }
        // Eye minus the rotated camLocal puts the rig camera on our eye. Each further term is in
        // look space and scaled by its weight, so at 0 it contributes nothing.
        rigRoot.position = eye - rigRoot.rotation * camLocal + (WEFpsFeel.Available ? look * WEFpsFeel.GunPos : Vector3.zero)
                         + look * new Vector3( 0.085f, -0.012f, 0f) * (down * free)   // hip offset
                         + look * new Vector3(-0.065f, -0.03f, -0.075f) * (ready * free) // high ready offset
                         + look * lastCPos * fit                                         // measured hold offset
                         + look * new Vector3(0.15f, 0.13f, 0.03f) * raise;              // low ready raise
        if (raise > 0.001f)
        { Vector3 p = eye + look * new Vector3(0.15f, 0.1f, 0.38f); Quaternion h = Quaternion.AngleAxis(11f * raise, look*Vector3.up); rigRoot.position = p + h * (rigRoot.position - p) + look*new Vector3(-0.02f,-0.025f,0f)*raise; rigRoot.rotation = h * rigRoot.rotation; }

        // Reload tilt (rifles at the hip).
        relW = Mathf.MoveTowards(relW, reloading && proper && !aiming ? 1f : 0f, Time.deltaTime * 3f);
        float rel = Mathf.SmoothStep(0f, 1f, relW);
        if (rel > 0.001f) {
            follow *= Quaternion.Euler(-RelPitch*rel, -RelYaw*rel, RelRoll*rel);
        }
        // The gun's offset from the look, applied about the grip.
        Quaternion tilt = Quaternion.Euler(0f, le.y, 0f) * Quaternion.Euler(dd, 0f, 0f);
        // Grip pivot in camera space: the hip/ready hold point at the hip, collapsing to the eye
        // (zero) as the hip weight falls.
        Vector3 gp = Vector3.Lerp(Vector3.Lerp(HoldAt, ReadyAt, ready) + StockFromGrip, Vector3.zero, 1f - down);
        Vector3 target = eye + tilt * gp;
        // With a valid hand sample, the pivot becomes the real right hand position (plus the stock
        // offset), blended from the eye by the hip weight.
        if (handOk && down > 0.001f) target = Vector3.Lerp(eye, rigRoot.TransformPoint(handLocal) + tilt * StockFromGrip, down);
        // The lag rotation turned into world space by conjugating with tilt, so the gun swings
        // about the pivot in the look's frame.
        Quaternion E = tilt * follow * Quaternion.Inverse(tilt);
        rigRoot.position = target + E * (rigRoot.position - target)
                         + tilt * (RelLift * rel + LeadDrop * turn * down);
        rigRoot.rotation = E * rigRoot.rotation;

        // Reactivating the rig forces a fresh equip below.
        if (!rig.activeSelf) { rig.SetActive(true); shownIndex = -1; }
        // Re-equip when the pack slot changes or another of our ids maps to the same slot.
        if (idx != shownIndex || shownFor != rifle.Def.Id)
        {
            // On the first equip after showing the rig, only the target weapon is activated;
            // afterwards only the previously shown one is deactivated.
            bool first = shownIndex < 0;
            if (shownIndex >= 0 && shownIndex < weapons.Count) ((Component)weapons[shownIndex]).gameObject.SetActive(false);
            fIndex.SetValue(player, idx);
            if (first) for (int j = 0; j < weapons.Count; j++) ((Component)weapons[j]).gameObject.SetActive(j == idx);
            mEquip.Invoke(player, new object[] { false, first });

            var ew = (FPSWeapon)weapons[idx];
            var rec = (RecoilAnimation)fRecoil.GetValue(player);
            // Recoil is reinitialised from the new weapon's settings, always in semi-automatic
            // mode.
            if (rec && ew.weaponSettings) rec.Init(ew.weaponSettings.recoilAnimData, ew.weaponSettings.fireRate, FireMode.Semi);
            // The rest of the state resets: the measurement waits 1 s, the reload and ammo
            // baselines come from our gun, and the next HideOwn rescans.
            shownIndex = idx; shownFor = rifle.Def.Id; measFrom = Time.time + 1f; lastReloadStart = rifle.ReloadStartTime; lastLoaded = rifle.Loaded; nextScan = 0f;
            // Mod copies are parented to the previous weapon, so they are destroyed and Mods
            // rebuilds them.
            foreach (var t in mods.Values) if (t) Object.Destroy(t.gameObject);
            mods.Clear();
        }

        var fpw = (FPSWeapon)weapons[shownIndex];
        // Only the pitch is given as look input; yaw comes from the root rotation.
        fLook.SetValue(player, new Vector2(0f, dd));

        // own movement (animator drives the pack from it): smoothed so the direction cannot snap
        var m = Vector2.ClampMagnitude(move, 1f);
        // Speeding up (3.2 per second) is faster than slowing down (1.9 per second): from full
        // input, a stop takes about 0.53 s.
        moveS = Vector2.MoveTowards(moveS, m, Time.deltaTime * (m.sqrMagnitude > moveS.sqrMagnitude ? 3.2f : 1.9f));
        fMove.SetValue(player, moveS);
        // Tactical sprint is always off.
        fSprint.SetValue(player, run); fTac.SetValue(player, false);

        // The aim state, recoil flag, aim sound and IK motion are pushed only on a change, or on
        // the first frame after Hide.
        if (aiming != wasAiming || aimDirty)
        {
            wasAiming = aiming; aimDirty = false;
            fAim.SetValue(player, aiming);
            var rec = (RecoilAnimation)fRecoil.GetValue(player);
            if (rec) rec.isAiming = aiming;
            var snd = (FPSPlayerSound)fSound.GetValue(player);
            if (snd) snd.PlayAimSound(aiming);
            // Plays the pack's aiming IK motion when the player settings provide one.
            IkMotion(player.playerSettings ? player.playerSettings.aimingMotion : null);
        }

        // A missing or zero pack capacity becomes 30 or 1, and ours at least 1, so the scaling
        // below never divides by zero.
        int mag = fpw.weaponSettings ? Mathf.Max(1, fpw.weaponSettings.ammo) : 30; // pack magazine size
        int all = Mathf.Max(1, rifle.Def.Magazine);                               // our magazine size

        // Ammo sync: a new reload of ours starts the pack reload; otherwise the pack count follows ours, scaled.
        if (rifle.ReloadProgress > 0f && !Mathf.Approximately(rifle.ReloadStartTime, lastReloadStart)) {
            lastReloadStart = rifle.ReloadStartTime;
            // Example: pack mag 30, ours 30, 12 rounds before reload: eject = clamp(18, 1, 30) =
            // 18, pack ammo = clamp(12, 1, 29) = 12. An empty reload sets 0.
            bool empty = lastLoaded <= 0 || rifle.ReloadFromEmpty;
            int eject = Mathf.Clamp(all - lastLoaded, 1, mag);
            wAmmo.SetValue(fpw, empty ? 0 : Mathf.Clamp(mag - eject, 1, mag - 1));
            // The pack reload flag is cleared before OnReload; its exceptions are only logged.
            wReloading.SetValue(fpw, false);
            try { fpw.OnReload(); } catch (System.Exception e) { Debug.LogWarning("[WE] bras FPS : rechargement : " + e.Message); }
        } else if (rifle.ReloadProgress <= 0f && !(bool)wReloading.GetValue(fpw)) {
            int l = rifle.Loaded; lastLoaded = l;
            // Our count scaled to the pack magazine: 20 of 30 with a pack mag of 40 gives
            // round(26.67) = 27. Any nonzero count maps to at least 1.
            wAmmo.SetValue(fpw, l <= 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(l * (float)mag / all), 1, mag));
        }

        Vector3 ownOffset;
        bool owns = Own(rifle, fpw, out ownOffset);
        // Mods is rebuilt at most every 0.5 s of unscaled time.
        if (Time.unscaledTime >= nextMods) { nextMods = Time.unscaledTime + 0.5f; Mods(rifle, fpw, owns, ownOffset); }
        // Rescans our renderers only every 2.5 s, or when the gun's hierarchy size changes.
        HideOwn(true, me, rifle);
        LampSync(rifle); // one beam on our muzzle
        var cc = cam ? cam.GetComponent<Camera>() : null;
        // Only lowers the near clip to 12 mm; a smaller value is kept.
        if (cc && cc.nearClipPlane > 0.012f) cc.nearClipPlane = 0.012f;
        ownGun = rifle; Brain = me; Active = true;
        return true;
    }

    // Muzzle flash at our muzzle facing our ray.
    public static bool FlashPoint(WEGun rifle, out Vector3 pos, out Vector3 dir)
    {
        // Without the pack view this returns false and leaves both outputs at zero.
        pos = dir = Vector3.zero;
        if (!Owns(rifle)) return false;
        // Frame is null unless this gun is the one shown.
        var wt = Frame(rifle);
        if (!wt) return false;
        var fw = wt.GetComponent<FPSWeapon>();
        Vector3 mp;
        // Uses the measured pack front when Mods has recorded it, otherwise a fixed point in
        // weapon space.
        if (!fw || !frontHome.TryGetValue(fw, out mp)) mp = new Vector3(0f, 0.05f, 0.55f); // default muzzle, weapon space
        // An active silencer or brake copy extends the muzzle to its farthest forward bounds
        // corner.
        foreach (var suf in new[] { "WE silencer", "WE brake" })
        {
            Transform m;
            if (!mods.TryGetValue(suf, out m) || !m || !m.gameObject.activeInHierarchy) continue;
            foreach (var r in m.GetComponentsInChildren<Renderer>())
            {
                var b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0..2 of i pick the sign on x, y and z, giving the 8 corners of the
                    // world-space box.
                    var c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    float z = wt.InverseTransformPoint(c).z; // muzzle end corner, weapon space
                    if (z > mp.z) mp.z = z;
                }
            }
        }
        // One centimetre past the muzzle, along the pack weapon's forward axis.
        pos = wt.TransformPoint(mp + Vector3.forward * 0.01f); dir = wt.forward;
        return true;
    }

    // Our gun fired: play the pack's recoil, camera shake and fire clips.
    public static void Shot(WEGun rifle)
    {
        // Only for the gun currently shown.
        if (!Active || !player || rifle != ownGun) return;
        // A shot delays hold measurement by at least 0.35 s so recoil does not skew the average.
        measFrom = Mathf.Max(measFrom, Time.time + 0.35f);
        var weapons = (IList)fWeapons.GetValue(player);
        if (weapons == null || shownIndex < 0 || shownIndex >= weapons.Count) return;
        var fw = (FPSWeapon)weapons[shownIndex];
        var settings = fw.weaponSettings;
        try
        {
            var rec = (RecoilAnimation)fRecoil.GetValue(player);
            if (rec) rec.Play();
            var camAnim = (KINEMATION.FPSAnimationPack.Scripts.Camera.FPSCameraAnimator)wCam.GetValue(fw);
            if (camAnim && settings) camAnim.PlayCameraShake(settings.cameraShake);
            var charAnim = (Animator)wChar.GetValue(fw);
            // The character fire clip plays only when the weapon settings enable it.
            if (charAnim && settings && settings.useFireClip) charAnim.Play("Fire", -1, 0f);
            var weapAnim = (Animator)wWeap.GetValue(fw);
            // Plays FireOut when that shot left our gun empty and the settings have it, otherwise
            // Fire, always from the start.
            if (weapAnim) weapAnim.Play(settings && settings.hasFireOut && rifle.Loaded <= 0 ? "FireOut" : "Fire", -1, 0f);
        }
        catch (System.Exception e) { Debug.LogWarning("[WE] bras FPS : tir : " + e.Message); }
    }

    static void IkMotion(object motion)
    {
        // Nothing happens without a motion or a job field.
        if (motion == null || fJob == null) return;
        try
        {
            // If _job is a value type, GetValue returns a boxed copy; the method changes that
            // copy, so it is written back below.
            object job = fJob.GetValue(player);
            var play = job.GetType().GetMethod("PlayIkMotion", F);
            if (play == null) return;
            // Any failure here is silently ignored.
            play.Invoke(job, new[] { motion });
            fJob.SetValue(player, job); // write the updated job back
        }
        catch (System.Exception) { }
    }

    // Loads the pack rig once and binds the pack player.
    static bool Ready()
    {
        // Once the rig exists, returns whether a player was bound.
        if (rig) return player;
        var prefab = Resources.Load<GameObject>("DordaLin/Kin/FPRig");
        // A missing prefab marks the rig as failed for good.
        if (!prefab) { failed = true; Debug.Log("[WE] bras FPS du pack : absents"); return false; }
        rig = Object.Instantiate(prefab);
        rig.name = "WE FP Rig";
        rigRoot = rig.transform;
        player = rig.GetComponentInChildren<FPSPlayer>(true);
        // Only these lookups are required; without them the rig is destroyed and never retried.
        if (!player || fWeapons == null || fIndex == null || mEquip == null || fLook == null || wAmmo == null)
        {
            failed = true;
            Debug.LogWarning("[WE] bras FPS du pack : composants introuvables");
            Object.Destroy(rig);
            return false;
        }
        arms = player.transform;
        rigCam = rigRoot.Find("Camera");
        // The rig camera's local position, with a fixed fallback when no child named Camera
        // exists.
        camLocal = rigCam ? rigCam.localPosition : new Vector3(0f, 1.65f, 0.06f);
        var snd = rig.GetComponentInChildren<FPSPlayerSound>(true);
        // The pack's player sound component is disabled.
        if (snd) snd.enabled = false;
        // Rig audio is made 2D and its volume capped at 0.9.
        foreach (var src in rig.GetComponentsInChildren<AudioSource>(true)) { src.spatialBlend = 0f; src.volume = Mathf.Min(src.volume, 0.9f); }
        // All rig renderers are forced off; in this code only PackVisible turns weapon renderers
        // back on, so the rig's arms never draw and PoseSkin bends our skin onto them instead.
        foreach (var r in rig.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
        // Matches the forced-off state above, so PackVisible's state check holds.
        foreach (var pw in rig.GetComponentsInChildren<FPSWeapon>(true)) packHidden.Add(pw);
        if (player.playerSettings) player.playerSettings.aimSpeed = 3.2f;
        rigBones.Clear();
        // Bone lookup for R; the first transform with a given name wins.
        foreach (var t in rig.GetComponentsInChildren<Transform>(true)) if (!rigBones.ContainsKey(t.name)) rigBones[t.name] = t;
        // One Runner for the whole type, created the first time the rig loads.
        if (!runner) runner = new GameObject("WE FP Rig runner").AddComponent<Runner>();
        // Hold overrides are read from the command line, except on mobile platforms.
        if (!Application.isMobilePlatform) HoldArgs(System.Environment.GetCommandLineArgs());
        Debug.Log("[WE] bras FPS du pack prêts");
        return true;
    }

    public static void UserLoad()
    {
        // Keys have the form "we.wp.n.<knob>" for hip and "we.wp.r.<knob>" for ready, with the
        // defaults used when a key is absent.
        userLoaded = true;
        for (int i = 0; i < 8; i++)
        {
            UserN[i] = PlayerPrefs.GetFloat("we.wp.n." + UserKeys[i], DefN[i]);
            UserR[i] = PlayerPrefs.GetFloat("we.wp.r." + UserKeys[i], DefR[i]);
        }
    }

    public static void UserSave()
    {
        // Marks the knobs as loaded so Correction does not overwrite the values in memory.
        userLoaded = true;
        for (int i = 0; i < 8; i++)
        {
            PlayerPrefs.SetFloat("we.wp.n." + UserKeys[i], UserN[i]);
            PlayerPrefs.SetFloat("we.wp.r." + UserKeys[i], UserR[i]);
        }
        PlayerPrefs.Save();
    }

    // User knobs (cm and muzzle/stock heights over a 50 cm span) to an offset and rotation.
    static void UserPose(float[] u, out Vector3 off, out Quaternion rot)
    {
        // Height differences over a 50 cm span turned into angles. With the hip defaults, muzzle
        // -3 and stock 3: atan2(-6, 50) ≈ -6.84°, giving Euler(6.84, 0, 0).
        float rise = Mathf.Atan2(u[3] - u[4], 50f) * Mathf.Rad2Deg;
        float swing = Mathf.Atan2(u[5] - u[6], 50f) * Mathf.Rad2Deg;
        // cm to m; the muzzle/stock averages also shift the offset. With the hip defaults, off =
        // (-0.055, 0, 0.015).
        off = new Vector3(u[0] + (u[5] + u[6]) * 0.5f, u[1] + (u[3] + u[4]) * 0.5f, u[2]) * 0.01f;
        rot = Quaternion.Euler(-rise, swing, -u[7]);
    }

    public static void HoldArgs(string[] args)
    {
        // Every -wehold or -weready flag is read with the argument after it; a later flag
        // overrides an earlier one.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] != "-wehold" && args[i] != "-weready") continue;
            string[] parts = args[i + 1].Split(',');
            // Needs at least five comma-separated values, e.g. "0.13,-0.17,0.12,5,2"; extra values
            // are ignored.
            if (parts.Length < 5) continue;
            float[] v = new float[5];
            bool good = true;
            // Invariant culture, so a decimal point is required; if any value fails, the whole
            // flag is skipped.
            for (int k = 0; k < 5; k++) good &= float.TryParse(parts[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v[k]);
            if (!good) continue;
            if (args[i] == "-wehold") { HoldAt = new Vector3(v[0], v[1], v[2]); HoldToe = v[3]; HoldRise = v[4]; }
            else { ReadyAt = new Vector3(v[0], v[1], v[2]); ReadyPitch = v[3]; ReadyCant = v[4]; }
        }
    }

    // Averages the shown weapon's grip point and axes in camera space.
    static void Measure()
    {
        var w = measW;
        // Runs only for the flagged weapon, after its delay, while it is active and the rig root
        // exists.
        if (!w || !rigRoot || Time.time < measFrom || !w.gameObject.activeInHierarchy) return;
        Vector3 aim;
        // Needs the aim point recorded by Mods, because the grip height is taken relative to it.
        if (!aimHome.TryGetValue(w, out aim)) return;
        Transform wt = w.transform;
        Transform hand = R("hand_r");
        // Grip depth is the right hand's z in weapon space, falling back to 0 when the hand is
        // missing or over 0.4 m away.
        float gz = hand ? wt.InverseTransformPoint(hand.position).z : 0f;
        if (Mathf.Abs(gz) > 0.4f) gz = 0f;
        // Grip point on the centreline, 4.5 cm below the aim point height.
        Vector3 at = wt.TransformPoint(new Vector3(0f, aim.y - 0.045f, gz));
        // World into camera space: undo the root rotation, then the pitch the pack applies at the
        // camera.
        Quaternion toCam = Quaternion.Inverse(pitchRot) * Quaternion.Inverse(rigRoot.rotation);
        // Position relative to the rig camera, made relative by removing camLocal after undoing
        // the root transform.
        Vector3 pos = Quaternion.Inverse(pitchRot) * (Quaternion.Inverse(rigRoot.rotation) * (at - rigRoot.position) - camLocal);
        Vector3 dir = toCam * wt.forward;
        Vector3 up = toCam * wt.up;
        // Samples that are NaN or over 1 m from the camera are dropped.
        if (float.IsNaN(pos.x) || pos.sqrMagnitude > 1f) return;
        HoldMeas hm;
        if (!holdMeas.TryGetValue(w, out hm)) { hm = new HoldMeas { pos = pos, dir = dir, up = up }; holdMeas[w] = hm; }
        // The first sample is taken whole; after that it is an exponential average with a 0.6 s
        // time constant (k ≈ 0.027 per frame at 60 fps).
        float k = hm.n == 0 ? 1f : 1f - Mathf.Exp(-Time.deltaTime / 0.6f);
        hm.pos = Vector3.Lerp(hm.pos, pos, k);
        hm.dir = Vector3.Slerp(hm.dir, dir, k).normalized;
        hm.up = Vector3.Slerp(hm.up, up, k).normalized;
        if (hm.n < 1000) hm.n++;
    }

    // Rotation and offset (camera space) that move the measured rest pose onto our hold.
    static bool Correction(FPSWeapon w, float ready, out Quaternion rot, out Vector3 pos)
    {
        rot = Quaternion.identity;
        pos = Vector3.zero;
        HoldMeas hm;
        // Needs at least 12 samples for a weapon that is not in holdBad.
        if (!w || holdBad.Contains(w) || !holdMeas.TryGetValue(w, out hm) || hm.n < 12) return false;
        // Refuses degenerate axes: a short forward vector, or forward and up within about 26° of
        // parallel.
        if (hm.dir.sqrMagnitude < 0.5f || Mathf.Abs(Vector3.Dot(hm.dir, hm.up)) > 0.9f) return false;
        Quaternion held = Quaternion.LookRotation(hm.dir, hm.up);
        // A rest pose over 45° from straight ahead, or over 45 cm from HoldAt, is rejected for
        // good and logged.
        if (Quaternion.Angle(Quaternion.identity, held) > 45f || (HoldAt - hm.pos).magnitude > 0.45f)
        {
            holdBad.Add(w);
            Debug.LogWarning("[WE] bras FPS : tenue 2.5 ignorée pour " + w.name + " (pose de repos " + hm.pos.ToString() + " / " + hm.dir.ToString() + ")");
            return false;
        }
        if (!userLoaded) UserLoad();
        Vector3 offN, offR;
        Quaternion rotN, rotR;
        UserPose(UserN, out offN, out rotN);
        UserPose(UserR, out offR, out rotR);
        // The hip target (knob rotation plus HoldRise/HoldToe) blended toward the ready target
        // (knob rotation plus ReadyPitch/ReadyCant).
        Quaternion want = Quaternion.Slerp(rotN * Quaternion.Euler(-HoldRise, -HoldToe, 0f), rotR * Quaternion.Euler(ReadyPitch, 0f, ReadyCant), ready);
        // Maps the measured rest orientation onto the wanted one.
        rot = want * Quaternion.Inverse(held);
        // After rotating, the measured grip lands on the target point, which is HoldAt or ReadyAt
        // plus the knob offset.
        pos = Vector3.Lerp(HoldAt + offN, ReadyAt + offR, ready) - rot * hm.pos;
        return true;
    }

    // Moves our weapon light's beam onto the copy on the pack model.
    static void LampSync(WEGun rifle)
    {
        // Our light is found as a child named "WE light" on the gun.
        Transform lamp = rifle ? rifle.transform.Find("WE light") : null;
        Light src = lamp ? lamp.GetComponentInChildren<Light>(true) : null;
        // A previous light whose beam was moved gets its intensity back when the light changes.
        if (srcBeam && srcBeam != src) srcBeam.intensity = LampPower;
        srcBeam = src;
        Transform copy;
        if (!src || !mods.TryGetValue("WE light", out copy) || !copy)
        {
            if (src) src.intensity = LampPower;
            return;
        }
        Light dst = copy.GetComponentInChildren<Light>(true);
        if (!dst) { src.intensity = LampPower; return; }
        // The beam moves to the copy: the copy follows our light's enabled state and our light is
        // set to zero intensity.
        dst.enabled = src.enabled;
        dst.intensity = LampPower;
        src.intensity = 0f;
        Transform glassSrc = lamp.Find("Glass");
        Transform glassDst = copy.Find("Glass");
        // The glass material is copied from our light onto the copy when they differ.
        if (glassSrc && glassDst)
        {
            var rs = glassSrc.GetComponent<Renderer>();
            var rd = glassDst.GetComponent<Renderer>();
            if (rs && rd && rd.sharedMaterial != rs.sharedMaterial) rd.sharedMaterial = rs.sharedMaterial;
        }
    }

    public static void Hide()
    {
        // Our light's beam comes back and the rig is deactivated.
        if (srcBeam) { srcBeam.intensity = LampPower; srcBeam = null; }
        if (rig && rig.activeSelf) rig.SetActive(false);
        shownIndex = -1;
        shownFor = null;
        wasAiming = false;
        // Forces the aim state to be pushed again on the next Drive.
        aimDirty = true;
        measW = null;
        holdW = 0f;
        HideOwn(false);
        Active = false;
        ownGun = null;
    }

    // Our own gun and body keep only their shadows while the pack view is shown.
    static void HideOwn(bool hide, WEBrain me = null, WEGun rifle = null)
    {
        if (!hide)
        {
            // Restores the previous shadow mode of every recorded renderer that still exists.
            foreach (var h in hidden) if (h.Item1) h.Item1.shadowCastingMode = h.Item2;
            hidden.Clear();
            return;
        }
        int hier = rifle ? rifle.transform.hierarchyCount : 0;
        // Rescans only when nothing is hidden, the timer has run out, or the gun's hierarchy size
        // changed.
        if (hidden.Count > 0 && Time.unscaledTime < nextScan && hier == hiddenHier) return;
        hiddenHier = hier;
        nextScan = Time.unscaledTime + 2.5f;
        var list = scanList;
        list.Clear();
        if (rifle) list.AddRange(rifle.GetComponentsInChildren<Renderer>(true));
        if (me) list.AddRange(me.GetComponentsInChildren<Renderer>(true));
        // Our gun, our brain's hierarchy and our body, which may be a separate hierarchy.
        if (me && me.Body) list.AddRange(me.Body.GetComponentsInChildren<Renderer>(true));
        foreach (var r in list)
        {
            // Renderers already shadows-only are skipped, so a rescan never records one twice or
            // loses its first mode; rig renderers are never touched.
            if (!r || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly || r.transform.IsChildOf(rigRoot)) continue;
            hidden.Add((r, r.shadowCastingMode));
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
    }

    static bool UnderMod(Transform t, Transform stop)
    {
        // True if the transform or any ancestor below stop (stop excluded) has a name beginning
        // with "WE ", i.e. belongs to a mod copy or substitute part.
        for (; t && t != stop; t = t.parent) if (t.name.StartsWith("WE ")) return true;
        return false;
    }

    static void PackVisible(FPSWeapon w, bool visible)
    {
        // No-op when the weapon is already in the requested state.
        if (packHidden.Contains(w) != visible) return;
        if (visible) packHidden.Remove(w); else packHidden.Add(w);
        foreach (var r in w.GetComponentsInChildren<Renderer>(true))
            if (!UnderMod(r.transform, w.transform)) r.forceRenderingOff = !visible;
    }

    // Guns the pack does not model: our own mesh in the pack weapon's place, the pack mesh hidden.
    static bool Own(WEGun rifle, FPSWeapon w, out Vector3 offset)
    {
        offset = Vector3.zero;
        OwnModel om;
        owned.TryGetValue(w, out om);
        var kit = rifle.Def.Kit;
        // Our mesh replaces the pack's only for ids outside packIds whose kit has a first piece
        // with a mesh.
        bool useOwn = !packIds.Contains(rifle.Def.Id) && kit && kit.Pieces != null && kit.Pieces.Length > 0 && kit.Pieces[0].Mesh;
        if (!useOwn)
        {
            // Hides any substitute parts and shows the pack mesh again.
            if (om != null)
            {
                if (om.body) om.body.SetActive(false);
                if (om.mag) om.mag.SetActive(false);
                if (om.rocket) om.rocket.SetActive(false);
            }
            PackVisible(w, true);
            return false;
        }
        // The model is rebuilt when none exists, another of our ids was shown on this weapon, or
        // the body has been destroyed.
        if (om == null || om.id != rifle.Def.Id || !om.body)
        {
            if (om != null)
            {
                if (om.body) Object.Destroy(om.body);
                if (om.mag) Object.Destroy(om.mag);
                if (om.rocket) Object.Destroy(om.rocket);
            }
            om = new OwnModel { id = rifle.Def.Id };
            owned[w] = om;
            // Parsed once and shared by all weapons; a missing resource leaves the table empty.
            if (grips == null)
            {
                grips = new Dictionary<string, Vector4>();
                var txt = Resources.Load<TextAsset>("DordaLin/Kin/grips");
                if (txt)
                {
                    foreach (var line in txt.text.Split('\n'))
                    {
                        string[] p = line.Trim().Split(' ');
                        float gx, gy, gz, gw;
                        var ci = CultureInfo.InvariantCulture;
                        if (p.Length >= 5 && float.TryParse(p[1], NumberStyles.Float, ci, out gx) && float.TryParse(p[2], NumberStyles.Float, ci, out gy)
                            && float.TryParse(p[3], NumberStyles.Float, ci, out gz) && float.TryParse(p[4], NumberStyles.Float, ci, out gw))
                            grips[p[0]] = new Vector4(gx, gy, gz, gw);
                    }
                }
            }
            string pack = PackOf(rifle.Def.Id);
            Vector4 g;
            // Grip position comes from the pack weapon's entry, or zero when there is none.
            Vector3 grip = pack != null && grips.TryGetValue(pack, out g) ? new Vector3(g.x, g.y, g.z) : Vector3.zero;
            // The lift is the entry's w minus its y, or 0.08 without an entry.
            float rise = pack != null && grips.TryGetValue(pack, out g) ? g.w - g.y : 0.08f;
            float muzzleY = kit.Measured ? kit.Muzzle.y : 0.07f;
            // Example: entry y 0.02, w 0.10 and a measured muzzle height of 0.05 give offset =
            // grip + (0, 0.03, 0).
            om.offset = grip + Vector3.up * (rise - muzzleY);
            var piece = kit.Pieces[0];
            // A split body/magazine mesh for this id is preferred; otherwise the kit's first piece
            // is placed at its own position.
            var bodyMesh = Resources.Load<Mesh>("DordaLin/Kin/Own/" + rifle.Def.Id + "_body");
            var magMesh = Resources.Load<Mesh>("DordaLin/Kin/Own/" + rifle.Def.Id + "_mag");
            om.body = Part("WE own " + rifle.Def.Id, bodyMesh ? bodyMesh : piece.Mesh, piece.Materials, w.transform, om.offset + (bodyMesh ? Vector3.zero : piece.Position));
            om.meshOff = bodyMesh ? Vector3.zero : piece.Position;
            // A detachable magazine exists only with both split meshes present.
            if (bodyMesh && magMesh)
            {
                om.mag = Part("WE own mag", magMesh, piece.Materials, w.transform, om.offset);
                Transform slot = null;
                foreach (var t in w.GetComponentsInChildren<Transform>(true))
                {
                    // Parented to the first non-rendering transform with "mag" in its name that is
                    // not part of a mod, keeping its world pose so it follows that transform.
                    if (!UnderMod(t, w.transform) && t.name.IndexOf("mag", System.StringComparison.OrdinalIgnoreCase) >= 0 && !t.GetComponent<Renderer>()) { slot = t; break; }
                }
                if (slot) om.mag.transform.SetParent(slot, true);
            }
            if (kit.Round)
            {
                // A round mesh is parented to the first non-rendering transform named like a
                // rocket, grenade, warhead or projectile.
                om.rocket = Part("WE own rocket", kit.Round, kit.RoundMaterials, w.transform, om.offset + kit.RoundPosition);
                Transform slot = null;
                foreach (var t in w.GetComponentsInChildren<Transform>(true))
                {
                    if (UnderMod(t, w.transform) || t.GetComponent<Renderer>() || t == om.rocket.transform) continue;
                    string n = t.name.ToLowerInvariant();
                    if (n.Contains("rocket") || n.Contains("grenade") || n.Contains("warhead") || n.Contains("projectile")) { slot = t; break; }
                }
                if (slot) om.rocket.transform.SetParent(slot, true);
            }
            Debug.Log("[WE] bras FPS : " + rifle.Def.Id + " dans les animations de " + pack + (om.mag ? " (chargeur détachable)" : "") + (om.rocket ? " (roquette)" : ""));
        }
        om.body.SetActive(true);
        if (om.mag) om.mag.SetActive(true);
        if (om.rocket)
        {
            float rp = rifle.ReloadProgress;
            // The rocket shows when loaded and either not reloading or past 35%, or while a reload
            // runs between 35% and 100%. Example: empty at 0.2 is hidden, empty at 0.5 is shown.
            om.rocket.SetActive(rifle.Loaded > 0 && (rp == 0f || rp > 0.35f) || rp > 0.35f && rp < 1f);
        }
        PackVisible(w, false);
        offset = om.offset;
        return true;
    }

    static GameObject Part(string name, Mesh mesh, Material[] mats, Transform parent, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats;
        // No shadows; our hidden gun keeps casting its shadow.
        mr.shadowCastingMode = ShadowCastingMode.Off;
        return go;
    }

    static string[] Names(string prefix)
    {
        // Skin bone names for one side, in the index order RigN uses.
        return new[] { prefix + "Arm", prefix + "ForeArm", prefix + "Hand", prefix + "Shoulder", prefix + "HandMiddle1", prefix + "HandIndex1", prefix + "HandPinky1" };
    }

    static string[][] FNames(string prefix, string side)
    {
        var names = new string[5][];
        for (int i = 0; i < 5; i++)
        {
            names[i] = new string[3];
            // The finger name capitalised, e.g. "index" becomes "Index".
            string cap = char.ToUpperInvariant(fingers[i][0]) + fingers[i].Substring(1);
            for (int j = 1; j <= 3; j++)
                names[i][j - 1] = prefix != null ? prefix + "Hand" + cap + j : fingers[i] + "_0" + j + side;
        }
        return names;
    }

    /// <summary>
    /// Null when the rig has no bone with that name.
    /// </summary>
    static Transform R(string n) { Transform t; return rigBones.TryGetValue(n, out t) ? t : null; }

    // Bends our player's arm skin onto the pack rig's arms (shoulder, two-bone arm, hand, fingers).
    public static void PoseSkin(WESkin skin)
    {
        // Only while the pack view is shown.
        if (!Active || !skin || !rig || !rig.activeSelf) return;
        try
        {
            for (int s = 0; s < 2; s++)
            {
                string[] sn = SkinN[s], rn = RigN[s];
                Transform upper = skin.Bone(sn[0]), fore = skin.Bone(sn[1]), hand = skin.Bone(sn[2]);
                Transform rUpper = R(rn[0]), rFore = R(rn[1]), rHand = R(rn[2]);
                // A side is skipped when our skin or the rig lacks an upper arm, forearm or hand
                // bone.
                if (!upper || !fore || !hand || !rUpper || !rFore || !rHand) continue;
                Transform clav = skin.Bone(sn[3]), rClav = R(rn[3]);
                // The clavicle is moved to the rig's and aimed at the rig upper arm; without
                // clavicles the upper arm is simply moved.
                if (clav && rClav) { clav.position = rClav.position; Aim(clav, upper, rUpper.position - rClav.position); }
                else upper.position = rUpper.position;
                // Reaches our hand to the rig hand, with the rig forearm as the pole that sets the
                // elbow's side.
                TwoBone(upper, fore, hand, rHand.position, rFore.position);
                Transform mid = skin.Bone(sn[4]), index = skin.Bone(sn[5]), pinky = skin.Bone(sn[6]);
                Transform rMid = R(rn[4]), rIndex = R(rn[5]), rPinky = R(rn[6]);
                if (mid && index && pinky && rMid && rIndex && rPinky)
                {
                    Vector3 keep = hand.position;
                    // The hand is first turned so its middle finger base points as the rig's does,
                    // then rolled about that axis to line up the index-to-pinky direction.
                    Vector3 want = rMid.position - rHand.position;
                    Vector3 has = mid.position - hand.position;
                    if (want.sqrMagnitude > 1e-8f && has.sqrMagnitude > 1e-8f)
                    {
                        hand.rotation = Quaternion.FromToRotation(has, want) * hand.rotation;
                        has = mid.position - hand.position;
                        Vector3 across = Vector3.ProjectOnPlane(pinky.position - index.position, has);
                        Vector3 rAcross = Vector3.ProjectOnPlane(rPinky.position - rIndex.position, has);
                        if (across.sqrMagnitude > 1e-8f && rAcross.sqrMagnitude > 1e-8f)
                            hand.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(across, rAcross, has), has.normalized) * hand.rotation;
                    }
                    // The hand position is put back after the two rotations.
                    hand.position = keep;
                }
                else hand.rotation = rHand.rotation;
                for (int f = 0; f < fingers.Length; f++)
                {
                    // Two segments per finger: joint 1 toward joint 2, and joint 2 toward joint 3.
                    for (int j = 1; j <= 2; j++)
                    {
                        Transform a = skin.Bone(FingerS[s][f][j - 1]), b = skin.Bone(FingerS[s][f][j]);
                        Transform ra = R(FingerR[s][f][j - 1]), rb = R(FingerR[s][f][j]);
                        if (a && b && ra && rb) Aim(a, b, rb.position - ra.position);
                    }
                }
            }
        }
        catch (System.Exception e) { Debug.LogWarning("[WE] bras FPS : pose des bras : " + e.Message); }
    }

    static void Aim(Transform bone, Transform child, Vector3 dir)
    {
        Vector3 has = child.position - bone.position;
        // Skipped when the child coincides with the bone or the direction is zero.
        if (has.sqrMagnitude < 1e-8f || dir.sqrMagnitude < 1e-8f) return;
        // Turns the bone by the shortest rotation so the child lies along dir; bone lengths are
        // unchanged.
        bone.rotation = Quaternion.FromToRotation(has, dir) * bone.rotation;
    }

    static void TwoBone(Transform a, Transform b, Transform c, Vector3 target, Vector3 pole)
    {
        Vector3 root = a.position;
        float la = (b.position - root).magnitude;
        float lb = (c.position - b.position).magnitude;
        Vector3 to = target - root;
        // Reach is kept at 0.999 of the total length so the arm never fully straightens, and at
        // least 2 cm.
        float reach = Mathf.Clamp(to.magnitude, 0.02f, (la + lb) * 0.999f);
        if (to.sqrMagnitude < 1e-6f || la < 0.0001f || lb < 0.0001f) return;
        Vector3 axis = to.normalized;
        // The bend side is the pole projected across the shoulder-to-target axis, falling back to
        // the current elbow, then to world down.
        Vector3 bend = Vector3.ProjectOnPlane(pole - root, axis);
        if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(b.position - root, axis);
        if (bend.sqrMagnitude < 1e-6f) bend = Vector3.down;
        bend.Normalize();
        // Law of cosines for the shoulder angle. With upper 0.3, fore 0.25 and reach 0.4: cos =
        // (0.09 + 0.16 - 0.0625)/0.24 ≈ 0.78, about 38.6°.
        float cos = Mathf.Clamp((la * la + reach * reach - lb * lb) / (2f * la * reach), -1f, 1f);
        float sin = Mathf.Sqrt(1f - cos * cos);
        Vector3 elbow = root + axis * (la * cos) + bend * (la * sin);
        Aim(a, b, elbow - root);
        // The forearm is aimed after the upper arm has moved the elbow, toward the clamped target
        // point.
        Aim(b, c, root + axis * reach - b.position);
    }

    // The shown pack weapon's transform for our gun, or null.
    public static Transform Frame(WEGun g)
    {
        if (!Owns(g) || !player) return null;
        var weapons = (IList)fWeapons.GetValue(player);
        // Null unless a pack weapon is shown for this gun.
        if (weapons == null || shownIndex < 0 || shownIndex >= weapons.Count) return null;
        return ((Component)weapons[shownIndex]).transform;
    }

    // Copies our gun's mods onto the pack weapon and moves the pack's aim point to the sight in use.
    static void Mods(WEGun rifle, FPSWeapon w, bool own, Vector3 ownOffset)
    {
        Transform wt = w.transform;
        var kit = rifle.Def.Kit;
        if (!aimHome.ContainsKey(w))
        {
            // The aim point is moved under the weapon once and its first local position kept as
            // the home.
            if (w.aimPoint && w.aimPoint.parent != w.transform) w.aimPoint.SetParent(w.transform, true);
            aimHome[w] = w.aimPoint ? w.aimPoint.localPosition : Vector3.zero;
        }
        Vector3 aim = aimHome[w];
        Vector3 front;
        if (!frontHome.TryGetValue(w, out front))
        {
            // The pack front is the farthest forward bounds corner of the pack mesh, ignoring mods
            // and scopes, measured once per weapon. The minimum is 0.5 m forward.
            front = Vector3.forward * 0.5f;
            foreach (var r in wt.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.StartsWith("WE ") || r.GetComponentInParent<WEScope>()) continue;
                var b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 lp = wt.InverseTransformPoint(c);
                    if (lp.z > front.z) front = new Vector3(0f, aim.y - 0.045f, lp.z);
                }
            }
            frontHome[w] = front;
        }
        Transform optic = null;
        foreach (var name in modNames)
        {
            Transform src = rifle.transform.Find(name);
            // A mod counts only when a child with that name is active on our gun.
            bool on = src && src.gameObject.activeSelf;
            if (on && name == "WE rail")
            {
                bool seen = false;
                foreach (var r in src.GetComponentsInChildren<Renderer>(false)) if (!r.forceRenderingOff) seen = true;
                on = seen;
            }
            Transform copy;
            mods.TryGetValue(name, out copy);
            if (!on)
            {
                // Copies of mods that are off are destroyed.
                if (copy) Object.Destroy(copy.gameObject);
                mods.Remove(name);
                continue;
            }
            if (!copy)
            {
                // Copied once under the pack weapon; scopes in the copy are pointed at the pack
                // frame and our gun, and shadows are turned off.
                copy = Object.Instantiate(src.gameObject, wt, false).transform;
                copy.name = name;
                foreach (var sc in copy.GetComponentsInChildren<WEScope>(true)) { sc.Frame = wt; sc.Rifle = rifle; }
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
                mods[name] = copy;
            }
            Vector3 sp = src.localPosition;
            if (own)
            {
                // On our substitute mesh, mods keep our local position shifted by the same offset;
                // anything other than a muzzle part, light or rail is taken as the optic.
                copy.localPosition = sp + ownOffset;
                if (name != "WE silencer" && name != "WE brake" && name != "WE light" && name != "WE rail") optic = copy;
            }
            else if (name == "WE rail") copy.localPosition = new Vector3(0f, aim.y, aim.z + 0.05f);
            else if (name == "WE silencer" || name == "WE brake" || name == "WE light")
            {
                Vector3 muzzle = kit && kit.Measured ? kit.Muzzle : new Vector3(0f, 0.07f, 0.6f);
                // Muzzle parts keep their offset from our muzzle, moved to the pack front: our z
                // 0.62 with a muzzle at 0.6 and a front at 0.7 gives 0.72.
                copy.localPosition = sp - muzzle + front;
            }
            else
            {
                // Optics start 1.2 cm above and 1 cm ahead of the aim point, then Seat places them
                // on the weapon's top.
                copy.localPosition = new Vector3(0f, aim.y + 0.012f, aim.z + 0.01f);
                optic = copy;
            }
            copy.localRotation = src.localRotation;
            copy.localScale = src.localScale;
            if (!own && optic == copy)
            {
                Transform rail;
                Seat(w, wt, copy, mods.TryGetValue("WE rail", out rail) && rail ? rail : null);
            }
            foreach (var sc in copy.GetComponentsInChildren<WEScope>(true))
            {
                var orig = src.GetComponentInChildren<WEScope>(true);
                if (!orig) continue;
                // Lens points move by however far the copy moved from our mod.
                Vector3 shift = copy.localPosition - src.localPosition;
                sc.LensRear = orig.LensRear + shift;
                sc.LensFront = orig.LensFront + shift;
                sc.MuzzleZ = front.z;
            }
        }
        OwnModel om;
        if (own && owned.TryGetValue(w, out om) && om != null && om.body)
            WEMods.IronApply(om.body.GetComponent<MeshFilter>(), om.meshOff, rifle.Def, optic != null);
        if (own && kit && kit.Measured)
        {
            // With a measured kit, the iron sight eye point becomes our rear sight on the
            // substitute mesh, at the pack aim depth.
            Vector3 rear = ownOffset + kit.RearSight;
            aim = new Vector3(rear.x, rear.y, aimHome[w].z);
        }
        // On the mg5 with an optic, the optic is shifted so its eye point lines up with the aim
        // point in x and y and moved 0.36 m forward; its lenses move with it.
        if (optic && !own && rifle.Def.Id == "mg5")
        {
            Vector3 eyeAt = OpticEye(wt, optic);
            Vector3 shift = new Vector3(aim.x - eyeAt.x, aim.y - eyeAt.y, 0.36f);
            optic.localPosition += shift;
            foreach (var sc in optic.GetComponentsInChildren<WEScope>(true))
            {
                sc.LensRear = sc.LensRear + shift;
                sc.LensFront = sc.LensFront + shift;
            }
            if (w.aimPoint) w.aimPoint.localPosition = OpticEye(wt, optic);
            return;
        }
        if (!optic && !own && rifle.Def.Id == "mg5")
        {
            // On the mg5 without an optic, aiming uses a point 32 cm ahead of the aim home and
            // WEMg5Dot is requested.
            if (w.aimPoint) w.aimPoint.localPosition = aim + new Vector3(0f, 0f, 0.32f);
            WEMg5Dot.Need();
            return;
        }
        // Otherwise aiming goes to the optic's eye point, adjusted by the pack's aim offset, or to
        // the iron sight point.
        if (w.aimPoint) w.aimPoint.localPosition = optic ? OpticEye(wt, optic) + ReliefFix(w, wt) : aim;
    }

    static List<Vector3> TopPoints(FPSWeapon w, Transform wt)
    {
        List<Vector3> pts;
        // Computed once per weapon and cached, using the renderers active at that moment.
        if (topPts.TryGetValue(w, out pts)) return pts;
        pts = new List<Vector3>();
        int unreadable = 0;
        foreach (var r in wt.GetComponentsInChildren<Renderer>(false))
        {
            // Skips disabled renderers, particles, mod copies, substitute parts and scopes.
            if (!r.enabled || r is ParticleSystemRenderer || UnderMod(r.transform, wt) || r.GetComponentInParent<WEScope>()) continue;
            Mesh mesh;
            Matrix4x4 toWeapon;
            bool baked = false;
            var skinned = r as SkinnedMeshRenderer;
            if (skinned)
            {
                if (!skinned.sharedMesh || !skinned.sharedMesh.isReadable) { unreadable++; continue; }
                mesh = new Mesh();
                // Skinned meshes are baked in their current pose with scale applied, so only
                // position and rotation go into the matrix.
                skinned.BakeMesh(mesh, true);
                baked = true;
                toWeapon = wt.worldToLocalMatrix * Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
            }
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) continue;
                if (!mf.sharedMesh.isReadable) { unreadable++; continue; }
                mesh = mf.sharedMesh;
                toWeapon = wt.worldToLocalMatrix * r.transform.localToWorldMatrix;
            }
            foreach (var v in mesh.vertices)
            {
                Vector3 p = toWeapon.MultiplyPoint3x4(v);
                // Keeps only vertices within 2 cm of the centreline.
                if (Mathf.Abs(p.x) < 0.02f) pts.Add(p);
            }
            if (baked) Object.Destroy(mesh);
        }
        topPts[w] = pts;
        Debug.Log("[WE] bras FPS : dessus de " + w.name + " : " + pts.Count + " points" + (unreadable > 0 ? " (" + unreadable + " maillages illisibles)" : ""));
        return pts;
    }

    // Median height of the weapon's top between z0 and z1 (1 cm slices), NaN if too sparse.
    static float WeaponTop(FPSWeapon w, Transform wt, float z0, float z1)
    {
        List<Vector3> pts = TopPoints(w, wt);
        if (pts.Count == 0 || z1 <= z0) return float.NaN;
        // One slice per cm between 1 and 80. Example: z0 0.1 and z1 0.2 give 10 slices, of which
        // at least 2 must have points.
        int slices = Mathf.Clamp(Mathf.CeilToInt((z1 - z0) / 0.01f), 1, 80);
        float[] top = new float[slices];
        for (int i = 0; i < slices; i++) top[i] = float.NegativeInfinity;
        foreach (var p in pts)
        {
            if (p.z < z0 || p.z > z1) continue;
            int s = Mathf.Clamp((int)((p.z - z0) / 0.01f), 0, slices - 1);
            // Highest centreline point in each slice.
            if (p.y > top[s]) top[s] = p.y;
        }
        var heights = new List<float>();
        foreach (float t in top) if (!float.IsNegativeInfinity(t)) heights.Add(t);
        if (heights.Count < Mathf.Max(2, slices / 4)) return float.NaN;
        heights.Sort();
        // The median of the slice tops (the upper one for an even count), so a single sight post
        // or gap does not set the height.
        return heights[heights.Count / 2];
    }

    static bool Span(Transform wt, Transform t, out float bottom, out float z0, out float z1, out float top)
    {
        bottom = float.MaxValue;
        top = float.MinValue;
        z0 = float.MaxValue;
        z1 = float.MinValue;
        // Only readable meshes on active objects count.
        foreach (var mf in t.GetComponentsInChildren<MeshFilter>(false))
        {
            Mesh mesh = mf.sharedMesh;
            if (!mesh || !mesh.isReadable) continue;
            Matrix4x4 toWeapon = wt.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            foreach (var v in mesh.vertices)
            {
                Vector3 p = toWeapon.MultiplyPoint3x4(v);
                z0 = Mathf.Min(z0, p.z);
                z1 = Mathf.Max(z1, p.z);
                // Height bounds come only from vertices within 6 mm of the centreline; z bounds
                // come from all vertices.
                if (Mathf.Abs(p.x) < 0.006f)
                {
                    bottom = Mathf.Min(bottom, p.y);
                    top = Mathf.Max(top, p.y);
                }
            }
        }
        // False when no readable centreline vertex exists.
        return bottom < float.MaxValue && z1 > z0;
    }

    // Sits the optic (and its rail) on the weapon's top.
    static void Seat(FPSWeapon w, Transform wt, Transform optic, Transform rail)
    {
        float oBottom, oZ0, oZ1, oTop;
        if (!Span(wt, optic, out oBottom, out oZ0, out oZ1, out oTop)) return;
        float seat;
        if (rail)
        {
            float rBottom, rZ0, rZ1, rTop;
            if (!Span(wt, rail, out rBottom, out rZ0, out rZ1, out rTop)) return;
            // The rail is centred under the optic along z.
            rail.localPosition += new Vector3(0f, 0f, (oZ0 + oZ1) * 0.5f - (rZ0 + rZ1) * 0.5f);
            float mid = (oZ0 + oZ1) * 0.5f;
            float half = (rZ1 - rZ0) * 0.5f;
            // The weapon's top is measured over the rail length, minus 1 cm at each end; if it is
            // too sparse, nothing moves.
            float top = WeaponTop(w, wt, mid - half + 0.01f, mid + half - 0.01f);
            if (float.IsNaN(top)) return;
            rail.localPosition += new Vector3(0f, top - rBottom, 0f);
            // The rail's top after lifting its bottom onto the weapon.
            seat = rTop + (top - rBottom);
        }
        else
        {
            seat = WeaponTop(w, wt, oZ0 + 0.01f, oZ1 - 0.01f);
            if (float.IsNaN(seat)) return;
        }
        // The optic bottom goes 1 mm above the seat.
        optic.localPosition += new Vector3(0f, seat - oBottom + 0.001f, 0f);
    }

    static Vector3 ReliefFix(FPSWeapon w, Transform wt)
    {
        var settings = w.weaponSettings;
        Transform gunBone = R("ik_hand_gun");
        // Zero without weapon settings or the rig's gun IK bone.
        if (!settings || !gunBone) return Vector3.zero;
        Vector3 off = settings.aimPointOffset;
        if (off.sqrMagnitude < 1e-6f) return Vector3.zero;
        // The pack's aim point offset turned from the gun bone's frame into weapon space.
        Vector3 local = Quaternion.Inverse(wt.rotation) * (gunBone.rotation * off);
        // Keeps the offset's direction but sets its length to 10 cm; returned as the change to
        // add, e.g. 0.15 m forward gives -0.05 m.
        return local.normalized * 0.1f - local;
    }

    // Eye point behind the optic, weapon space.
    static Vector3 OpticEye(Transform wt, Transform optic)
    {
        Vector3 at = optic.localPosition;
        // Magnified sights put the eye 4.5 cm behind the optic's origin.
        bool magnified = optic.name == "WE acog" || optic.name == "WE scope" || optic.name == "WE 1p29";
        bool any = false;
        Bounds box = default(Bounds);
        foreach (var r in optic.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            var b = r.bounds;
            for (int i = 0; i < 8; i++)
            {
                var c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 lp = wt.InverseTransformPoint(c);
                // Weapon-space box around all corners of the optic's renderer bounds.
                if (any) box.Encapsulate(lp);
                else { box = new Bounds(lp, Vector3.zero); any = true; }
            }
        }
        Vector3 eyeAt = at - (magnified ? Vector3.forward * 0.045f : Vector3.zero);
        Bounds inner = box;
        inner.Expand(new Vector3(-0.01f, -0.01f, -0.01f));
        // The plain eye point is kept when the optic has no renderers, is over 50 cm long, or the
        // point is not at least 1 cm inside the box.
        if (!any || box.size.z > 0.5f || !inner.Contains(eyeAt)) return eyeAt;
        // Otherwise the eye moves behind the box: height between 45% of the box and its top, and 6
        // cm (magnified) or 3 cm behind its rear.
        float y = Mathf.Clamp(at.y, Mathf.Lerp(box.min.y, box.max.y, 0.45f), box.max.y);
        float z = Mathf.Min(at.z - (magnified ? 0.045f : 0f), box.min.z - (magnified ? 0.06f : 0.03f));
        return new Vector3(at.x, y, z);
    }

    // Runs after the pack's animation: hides the rig when nobody drove it this frame,
    // applies the rig camera's motion to our view and measures the pose.
    [DefaultExecutionOrder(10000)]
    class Runner : MonoBehaviour
    {
        void LateUpdate()
        {
            // Running at execution order 10000, after the pack's updates: if nothing drove the rig
            // this frame, everything is hidden.
            if ((Active || (rig && rig.activeSelf)) && driven != Time.frameCount) { Hide(); return; }
            if (!Active || !rig || !rig.activeSelf || !rigCam || !view) return;
            // The rig camera's local rotation without the pitch we supplied is the pack's camera
            // motion, and it is added to our view.
            view.rotation = view.rotation * (Quaternion.Inverse(pitchRot) * rigCam.localRotation);
            Measure();
            Transform hand = R("hand_r");
            if (hand && handLive)
            {
                // The right hand sample that Drive uses as the grip pivot.
                handLocal = rigRoot.InverseTransformPoint(hand.position);
                handOk = !float.IsNaN(handLocal.x) && handLocal.sqrMagnitude < 4f;
            }
            if (measW)
            {
                // Debug angles and offsets of the measured weapon and the rig relative to our
                // view.
                DbgGun = (Quaternion.Inverse(view.rotation) * measW.transform.rotation).eulerAngles;
                DbgGunPos = Quaternion.Inverse(view.rotation) * (measW.transform.position - view.position);
            }
            DbgRig = (Quaternion.Inverse(view.rotation) * rigRoot.rotation).eulerAngles;
        }
    }
}
