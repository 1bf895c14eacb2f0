/*
 * Runs a two-team battle: it sets up the camera and soldiers when the scene starts, spawns and
 * dresses bots, lets the player take over one soldier, and keeps a short feed of deaths and
 * events. Start takes over the camera of the host WECombat, trims or fills each team to the match
 * count, and then attaches the HUD, game state and drone camera. Each frame, Update advances the
 * battle clock and records new deaths. While a soldier is possessed, it either plays the dying
 * view and then calls Release, or calls Control, which reads input, places the camera, casts the
 * aim ray and writes the WEInput that the brain reads in the physics step. Possess and Release
 * switch between spectator and possessed and reset the view state they share: aim blend, shake,
 * smoothing flags and hidden head renderers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;

namespace DordaLin
{
    /// <summary>
    /// Unity runs this component's Awake and Update before scripts at the default order 0, so
    /// Instance is set and the view has moved before they run.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    public sealed class WEBattle : MonoBehaviour
    {
        /// <summary>
        /// Display settings and materials for one team; it is serializable so it can be edited in
        /// the inspector. A material left null leaves the matching renderers unchanged in Dress.
        /// </summary>
        [Serializable]
        public sealed class TeamSetup
        {
            /// <summary>
            /// Start overwrites this with WEFactions.TeamNames, so the value set here is replaced
            /// at runtime.
            /// </summary>
            public string Name = "Alpha";
            public Color Color = new Color(0.25f, 0.55f, 1f);
            /// <summary>
            /// The base position is the spawn centre, the enemy's objective and the team's home.
            /// When it is null, BasePoint uses the world origin, Spawn faces +z and ApplyRole uses
            /// the soldier's own position.
            /// </summary>
            public Transform Base;
            /// <summary>
            /// Configure copies this to each soldier, and ApplyRole then sets it to false for any
            /// soldier that is not a Fighter.
            /// </summary>
            public bool Attack;
            public Material Uniform;
            public Material Helmet;
            public Material Armband;
            public Material Carrier;
            public Material Pocket;
            public Material Cuff;
        }

        /// <summary>
        /// One feed entry. It is either a death, with Killer and Victim set, or a plain line with
        /// IsEvent and Text set. A KillerTeam of -1 means no killer is known.
        /// </summary>
        public struct Kill
        {
            public string Killer;
            public string Victim;
            public string Cause;
            public string Text;       // feed line for events
            public int KillerTeam;
            public int VictimTeam;
            /// <summary>
            /// Taken from Time.unscaledTime.
            /// </summary>
            public float Time;
            public bool IsEvent;
        }

        public enum ViewMode { Spectator, Possessed }

        public WECombat Host;
        public GameObject SoldierPrefab;
        /// <summary>
        /// The code reads only indices 0 and 1, clamps team numbers to that range and treats
        /// Teams[1 - team] as the enemy, so at least two entries are required.
        /// </summary>
        public TeamSetup[] Teams = { new TeamSetup(), new TeamSetup { Name = "Bravo", Color = new Color(1f, 0.35f, 0.25f) } };
        /// <summary>
        /// Start replaces this with WEPrefs.SoldierLimit. Spawn refuses once the number of living
        /// soldiers on both teams reaches it.
        /// </summary>
        [Range(4, 60)] public int MaxSoldiers = 36;
        /// <summary>
        /// Extra riflemen spawned per team in Start, after the match fill and in every game mode.
        /// </summary>
        [Range(0, 16)] public int StartingSquad;
        public float LookSensitivity = 2.2f;
        public Vector3 ShoulderOffset = new Vector3(0.55f, 0.45f, -2.3f);   // camera offset from the chest
        public Vector3 AimOffset = new Vector3(0.42f, -0.04f, -1.05f);      // tighter shoulder while aiming
        /// <summary>
        /// Field-of-view multiplier at full aim in third person.
        /// </summary>
        [Range(0.4f, 1f)] public float AimZoom = 0.7f;
        /// <summary>
        /// Loaded from prefs in Start. It decides whether Control builds an eye-point camera or an
        /// over-the-shoulder camera.
        /// </summary>
        public bool FirstPerson;
        /// <summary>
        /// When set, Control ignores the mouse and gyro and points the camera at TestLookAt every
        /// frame.
        /// </summary>
        public static bool TestLook;
        public static Vector3 TestLookAt;


        /// <summary>
        /// Scales the per-shot view shake in Control; aiming reduces it further.
        /// </summary>
        [Range(0f, 2f)] public float ShotShake = 1f;
        // Field of view fraction when aiming down the sights in first person.
        [Range(0.4f, 1f)] public float SightZoom = 0.82f;
        // Camera rise per shot, scaled by the weapon's recoil.
        [Range(0f, 1.5f)] public float MuzzleClimb = 0.3f;
        /// <summary>
        /// AddKill caps this at 40 entries by dropping the oldest.
        /// </summary>
        public readonly List<Kill> Kills = new List<Kill>();
        /// <summary>
        /// Indexed by the killer's team. Only kills on an enemy are counted.
        /// </summary>
        public int[] TeamKills = new int[2];
        /// <summary>
        /// Time.time of the last frame in which the possessed soldier lost more than 0.5 health. It
        /// starts at -100 so it reads as long ago.
        /// </summary>
        public float LastHurt { get; private set; } = -100f;
        /// <summary>
        /// Holds -1 while no death view is playing. It is set to unscaledTime the first frame the
        /// possessed soldier is seen dead.
        /// </summary>
        float dyingSince = -1f;
        /// <summary>
        /// Both press fields hold a Time.time stamp, not a flag, and are copied into every input,
        /// so the brain can tell a new press by a changed stamp; -10 means never pressed.
        /// </summary>
        float restPressedAt = -10f;
        /// <summary>
        /// Time.fixedTime of the last frame that wrote input, used to tell whether a physics step
        /// has run since then.
        /// </summary>
        float inputStep = -1f;
        float usePressedAt = -10f;
        /// <summary>
        /// Receives short messages for the player, such as limits, toggles and refusals.
        /// </summary>
        public System.Action<string> Notice;
        /// <summary>
        /// Renderers that ShowOwnHead switched to shadows-only, each with its former mode so the
        /// mode can be restored exactly.
        /// </summary>
        readonly List<(Renderer r, UnityEngine.Rendering.ShadowCastingMode mode)> hiddenHead = new();
        public bool AmbientBattle = true;                       // ambient soldier radio chatter
        /// <summary>
        /// Applied to AudioListener.volume once, in Start.
        /// </summary>
        [Range(0f, 1f)] public float MasterVolume = 0.9f;       // overall loudness

        /// <summary>
        /// Roll, in degrees, of a first-person lean at full aim; at the hip the roll is 9 degrees.
        /// </summary>
        public static float LeanCantAds = 22f;

        /// <summary>
        /// The host's camera, taken in Start and detached from its parent.
        /// </summary>
        Camera view;
        /// <summary>
        /// camYaw and camPitch are degrees driven by input. aimBlend runs from 0 to 1, and shake
        /// decays toward 0 each frame.
        /// </summary>
        float leanView, camYaw, camPitch, aimBlend, shake, lastOwnShot, lastHealth;
        /// <summary>
        /// Smoothing state for Steady, plus deathOffset and deathHead, which hold the camera's pose
        /// relative to the head at the moment of death.
        /// </summary>
        Vector3 aimPoint, eyes, cheek, shoulder, eyesVelocity, eyesLast, steadyPivot, pivotVelocity, pivotLast, deathOffset;
        Quaternion deathHead;
        /// <summary>
        /// Each *Set flag that is false makes the next use of its value snap instead of easing.
        /// </summary>
        bool eyesSet, pivotSet, cheekSet, shoulderSet, wasAiming, aimOn, crouchOn, runOn;
        /// <summary>
        /// -1 leans left, 0 stands straight and 1 leans right.
        /// </summary>
        float leanOn;
        bool surrenderOn, shovelOn, bagOn;
        /// <summary>
        /// A looping one-second clip while the talk key is held; micAt is the last sample read from
        /// it.
        /// </summary>
        AudioClip mic;
        int micAt;
        /// <summary>
        /// The order here is the order of the loot buttons in OnGUI, and each string is sent as it
        /// stands in the loot request.
        /// </summary>
        static readonly string[] LootItems = { "ammo", "grenade", "smoke", "bandage", "primary", "pistol" };
        /// <summary>
        /// Eased forward, height and side parts of the head-to-pelvis offset used for the
        /// first-person eye.
        /// </summary>
        float headAhead, headY, headX;
        bool headAheadSet, headYSet;

        public ViewMode Mode { get; private set; }
        public WEBrain Possessed { get; private set; }
        public float BattleTime { get; private set; }

        public static WEBattle Instance { get; private set; }

        public bool SlowMotion => false; // time is always normal
        public static float SlowScale => 1f;

        public bool InPeriscope => false; // no vehicles yet
        public bool InGunSight => false;

        /// <summary>
        /// Scans WEBrain.All and skips null entries, so its cost grows with every brain ever
        /// listed.
        /// </summary>
        public int Alive(int team)
        {
            int n = 0;
            foreach (WEBrain b in WEBrain.All) if (b != null && b.Team == team && b.Alive) n++;
            return n;
        }
        public Camera View => view;
        public Vector3 AimPoint => aimPoint;
        public bool AimingDownSights => Mode == ViewMode.Possessed && aimBlend > 0.5f;
        /// <summary>
        /// Spawns a rifleman.
        /// </summary>
        public WEBrain SpawnBot(int team, Vector3 at) => Spawn(team, at);
        /// <summary>
        /// Brains whose death has been recorded, so that each death enters the feed only once.
        /// </summary>
        readonly HashSet<WEBrain> dead = new HashSet<WEBrain>();
        /// <summary>
        /// Per-team counters used for soldier names. Pre-placed soldiers are counted too, so
        /// numbering carries on after them.
        /// </summary>
        readonly int[] spawned = new int[2];
        /// <summary>
        /// Lazily enumerated and includes dead soldiers that still have a body. Callers that
        /// destroy soldiers must copy it first, as Start does with ToList.
        /// </summary>
        public IEnumerable<WEBrain> Soldiers
        {
            get { foreach (WEBrain b in WEBrain.All) if (b != null && b.Body != null) yield return b; }
        }
        /// <summary>
        /// Vertical mouse movement with the invert preference applied.
        /// </summary>
        static float MouseY { get { return WETouch.GetAxis("Mouse Y") * (WEPrefs.InvertY ? -1f : 1f); } }

        /// <summary>
        /// Set early so other components' Awake and Start can already find the battle.
        /// </summary>
        void Awake() { Instance = this; }

        /// <summary>
        /// The order matters: prefs load before MaxSoldiers and FirstPerson are read, the view is
        /// taken before ShowStart, and pre-placed soldiers are dressed and counted before trimming,
        /// so new names continue their numbering.
        /// </summary>
        void Start()
        {
            Instance = this;
            WEPrefs.Load();
            MaxSoldiers = WEPrefs.SoldierLimit;
            FirstPerson = WEPrefs.FirstPerson;
            // Hands the battle to the network layer, which stays idle offline.
            WENet.PrepareBattle(this);
            // A WECombat must be assigned or present in the scene; the next line dereferences it.
            if (Host == null) Host = FindFirstObjectByType<WECombat>();
            view = Host.View;
            Host.AcceptInput = false;
            // Keeps the camera's world pose while making it independent of the host's hierarchy.
            view.transform.SetParent(null, true);   // own its motion

            // The sandbox player's own equipment must not appear when we possess a soldier.
            if (Host.Player) Host.Player.gameObject.SetActive(false);
            foreach (WECombat.WeaponSpec w in Host.Weapons) if (w != null && w.Model) w.Model.gameObject.SetActive(false);
            if (Host.Weapon) Host.Weapon.gameObject.SetActive(false);

            view.nearClipPlane = 0.08f;
            if (!FindFirstObjectByType<WESky>()) gameObject.AddComponent<WESky>();
            // Two soldiers count as friendly only when both have a brain and share a team; any
            // missing piece makes them hostile.
            Host.Friendly = (shooter, listener) => shooter && listener && shooter.Brain &&
                listener.Brain && shooter.Brain.Team == listener.Brain.Team;
            // Every shot the host fires is passed to WEBrain.HearShot.
            Host.ShotFired += WEBrain.HearShot;
            // WEFactions.TeamNames must hold at least two names.
            for (int i = 0; i < 2; i++) Teams[i].Name = WEFactions.TeamNames[i];
            // Everyone placed already, dressed and set up in one pass.
            foreach (WEBrain b in Soldiers.ToList())
            {
                Dress(b.gameObject, Mathf.Clamp(b.Team, 0, 1));
                Configure(b);
                // For example, with three Alpha soldiers already placed, the next Alpha spawned is
                // named "Alpha 04".
                spawned[Mathf.Clamp(b.Team, 0, 1)]++;
                ApplyRole(b);
            }
            // Placed soldiers beyond the match's count are removed; on the bunker map all of them go.
            if (WEMatch.Mode != WEGameMode.Capture)
            {
                // Each team's soldiers are sorted by name in ordinal order, the first
                // WEMatch.Bots[t] are kept and the rest are removed; on the Bunker map none are
                // kept. For example, with Bots[0] = 2 and placed soldiers "Alpha 01" to "Alpha
                // 05", soldiers 03, 04 and 05 go. They are taken out of All and unregistered first
                // because Destroy only takes effect at the end of the frame.
                for (int t0 = 0; t0 < 2; t0++)
                    foreach (WEBrain s in Soldiers.Where(s => s.Team == t0).OrderBy(s => s.name, StringComparer.Ordinal)
                        .Skip(WEScenes.CurrentMap == "Bunker" ? 0 : WEMatch.Bots[t0]).ToList())
                    {
                        WEBrain.All.Remove(s);
                        Host.Unregister(s.Body);
                        Destroy(s.gameObject);
                    }
            }
            // Bring each side up to the match's count with squad members.
            if (WEMatch.Mode != WEGameMode.Capture)
            {
                // alive is incremented even when Spawn returns null at the soldier limit, so the
                // loop always ends.
                for (int t = 0; t < 2; t++)
                {
                    int alive = Alive(t);
                    while (alive < (WEScenes.CurrentMap == "Bunker" ? 0 : WEMatch.Bots[t]))
                    { SpawnBot(t, BasePoint(t)); alive++; }
                }
            }
            // Runs in every mode, Capture included, after the fill.
            for (int i = 0; i < 2; i++)
                for (int n = 0; n < StartingSquad; n++) Spawn(i, BasePoint(i));

            // Places the camera over team 0's base while the menus are up.
            ShowStart();
            WECursor.lockState = CursorLockMode.None; // menus start with a free cursor
            WECursor.visible = true;
            // Menu buttons need an event system to receive clicks.
            if (!FindFirstObjectByType<EventSystem>())
            {
                GameObject es = new GameObject("Event system");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }
            // The HUD, game state and drone camera are added only when missing, so a scene may
            // supply its own.
            WEBattleHud.Attach(this);
            if (!GetComponent<WEGameState>()) gameObject.AddComponent<WEGameState>();
            if (!GetComponent<WEDroneCam>()) gameObject.AddComponent<WEDroneCam>();
            if (WEAudio.Instance) WEAudio.Instance.Ambience = false;   // a battle is fought in the open
            AudioListener.volume = MasterVolume;
            // In Capture mode, the trimming and filling above are skipped and a front round is
            // started instead.
            if (WEMatch.Mode == WEGameMode.Capture) WEFrontGame.Begin(this).StartRound();
        }

        /// <summary>
        /// Restores normal time scale and a 0.02 s physics step, clears the fire block, and clears
        /// Instance only if it still points at this battle.
        /// </summary>
        void OnDestroy()
        {
            Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f;
            WETouch.BlockFire = false;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// With team 0's base at the origin, the camera goes to (0, 14, -14) and looks at (0, 0,
        /// 30). Without a base, the current camera position is used as the start.
        /// </summary>
        public void ShowStart()
        {
            Vector3 start = Teams[0].Base ? Teams[0].Base.position : view.transform.position;
            LookFrom(start + new Vector3(0f, 14f, -14f), start + Vector3.forward * 30f);
        }

        /// <summary>
        /// Resets the BattleTime counter that Update advances.
        /// </summary>
        public void ResetBattleClock() => BattleTime = 0f;

        public void LookFrom(Vector3 position, Vector3 target)
        {
            view.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position));
        }

        /// <summary>
        /// A 160 m battlefield is the baseline, and the scale is clamped to the range 1 to 2.6, so
        /// ranges never drop below their base values. For example, a 320 by 200 navigation area
        /// gives scale 2: sight 120 * 1.8 = 216, spotting 28 * 2^0.55 ≈ 41 and engagement 65 * 1.45
        /// ≈ 94. Without a WENavArea the scale is 1.
        /// </summary>
        void Configure(WEBrain b)
        {
            int team = Mathf.Clamp(b.Team, 0, 1);
            b.Attack = Teams[team].Attack;
            if (Teams[1 - team].Base)
            {
                b.Objective = Teams[1 - team].Base.position;
                b.HasObjective = true;
            }
            // Bigger battlefields get longer sight, spotting and engagement ranges.
            WENavArea nav = FindFirstObjectByType<WENavArea>();
            float scale = Mathf.Clamp((nav ? Mathf.Max(nav.Size.x, nav.Size.z) : 160f) / 160f, 1f, 2.6f);
            b.SightRange = 120f * Mathf.Min(scale, 1.8f);
            b.SpotDistance = 28f * Mathf.Pow(scale, 0.55f);
            b.EngageRange = 65f * Mathf.Lerp(1f, scale, 0.45f);
        }

        /// <summary>
        /// Makes up to 12 tries at a radius growing from 5 to 16 m around the base, snapping each
        /// try to the navmesh within 4 m, and stops at the first free point. If none is free, the
        /// last try is returned anyway.
        /// </summary>
        public Vector3 BasePoint(int team)
        {
            Vector3 origin = Teams[team].Base ? Teams[team].Base.position : Vector3.zero;
            Vector3 p = origin;
            for (int i = 0; i < 12; i++)
            {
                Vector2 r = UnityEngine.Random.insideUnitCircle * (5f + i);
                p = origin + new Vector3(r.x, 0f, r.y);
                if (NavMesh.SamplePosition(p, out NavMeshHit hit, 4f, NavMesh.AllAreas)) p = hit.position;
                if (Free(p)) break;
            }
            return p;
        }

        /// <summary>
        /// A point is free when no soldier's pelvis, dead or alive, is within 1.3 m horizontally,
        /// and a capsule 0.35 m in radius from 0.4 to 1.6 m above the point touches no collider in
        /// the Solid layers.
        /// </summary>
        bool Free(Vector3 p)
        {
            foreach (WEBrain b in WEBrain.All)
                if (b != null && b.Body != null &&
                    Vector3.ProjectOnPlane(b.Body.Body.Pelvis.Body.position - p, Vector3.up).magnitude < 1.3f)
                    return false;
            return !Physics.CheckCapsule(p + Vector3.up * 0.4f, p + Vector3.up * 1.6f, 0.35f, Solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Counts living soldiers on both teams; Spawn compares this against MaxSoldiers.
        /// </summary>
        int CountAll() { int n = 0; foreach (WEBrain b in WEBrain.All) if (b != null && b.Alive) n++; return n; }

        // Each team draws its rifles from its own list; an id missing from the catalogue is skipped.
        static readonly string[][] botRifles =
        {
            new[] { "akm", "akm", "ak74l", "ak74b", "ak74z", "m4a1" },
            new[] { "ak74p", "ak74p", "ak74n", "ak74t", "ak12" },
        };

        /// <summary>
        /// Repeated ids weigh the draw, so "akm" comes up about one time in three for team 0. The
        /// method makes up to six draws and falls back to "akm" when none of them is in
        /// WEWeaponList.
        /// </summary>
        public static string BotRifle(int team)
        {
            string[] all = botRifles[Mathf.Clamp(team, 0, 1)];
            for (int i = 0; i < 6; i++)
            {
                string id = all[UnityEngine.Random.Range(0, all.Length)];
                if (WEWeaponList.Get(id) != null) return id;
            }
            return "akm";
        }

        // Spawns a dressed, configured soldier for a team.
        public WEBrain Spawn(int team, Vector3 at) => Spawn(team, at, WEBrain.Role.Rifleman);

        /// <summary>
        /// Returns null at the soldier limit or without a prefab. Otherwise it instantiates the
        /// prefab facing the enemy base horizontally, 3.5 cm above the point, then names, dresses,
        /// configures and skins the soldier, registers its body with the host, and equips it before
        /// the role is applied.
        /// </summary>
        public WEBrain Spawn(int team, Vector3 at, WEBrain.Role role)
        {
            if (!SoldierPrefab) SoldierPrefab = WESoldierTemplate.Template;
            if (!SoldierPrefab || CountAll() >= MaxSoldiers)
            {
                Notice?.Invoke("Soldier limit reached: " + MaxSoldiers);
                return null;
            }

            // Snap to the navmesh, except inside the bunker.
            if (!WEBunker.On && NavMesh.SamplePosition(at, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                at = hit.position;

            Transform enemyBase = Teams[1 - team].Base;
            // When the enemy base is almost straight above or below the point, the flattened
            // direction is near zero and +z is used instead.
            Vector3 face = enemyBase ? Vector3.ProjectOnPlane(enemyBase.position - at, Vector3.up) : Vector3.forward;
            GameObject go = Instantiate(SoldierPrefab, at + Vector3.up * 0.035f,
                Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward));
            // Makes the copy visible and active whatever the template's own flags and active state
            // are.
            go.hideFlags = HideFlags.None;
            go.SetActive(true);
            // The team name plus a two-digit counter, for example "Bravo 07".
            go.name = $"{Teams[team].Name} {++spawned[team]:00}";

            Dress(go, team);
            WEBrain b = go.GetComponent<WEBrain>();
            b.Team = team;
            Configure(b);
            WESkin.Create(b);
            Host.Register(go.GetComponent<WESoldierBody>());
            b.Equip(BotRifle(team), "g17", 2);
            b.Duty = role;
            // Random.Range with integers excludes its maximum, so the rank is 1 to 7.
            b.Rank = UnityEngine.Random.Range(1, 8);
            ApplyRole(b);
            return b;
        }

        // Sets a soldier's home base and role kit; grenadiers get the launcher.
        public void ApplyRole(WEBrain b)
        {
            // The home base falls back to the soldier's current position when the team has no
            // base.
            TeamSetup my = Teams[Mathf.Clamp(b.Team, 0, 1)];
            b.HomeBase = my.Base ? my.Base.position : b.Body.transform.position;   // the garrison point
            b.HasHome = true;
            if (!b.Fighter) b.Attack = false;
            if (b.Duty == WEBrain.Role.Grenadier) b.EquipLauncher(5);
        }

        // Paints a soldier with its team's materials.
        public void Dress(GameObject soldier, int team)
        {
            // Matches each renderer by the prefix of its material's name, and the first matching
            // branch wins; "Armband Medic" materials are kept. Assigning sharedMaterial makes the
            // renderer use the team's asset directly, and inactive children are included.
            TeamSetup t = Teams[team];
            foreach (MeshRenderer m in soldier.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material mat = m.sharedMaterial;
                if (!mat) continue;
                string name = mat.name;
                if (t.Uniform && name.StartsWith("Clothing uniform")) m.sharedMaterial = t.Uniform;
                else if (t.Helmet && name.StartsWith("Helmet")) m.sharedMaterial = t.Helmet;
                else if (t.Armband && name.StartsWith("Armband") && !name.StartsWith("Armband Medic")) m.sharedMaterial = t.Armband;
                else if (t.Carrier && name.StartsWith("Plate carrier")) m.sharedMaterial = t.Carrier;
                else if (t.Pocket && name.StartsWith("Clothing pocket")) m.sharedMaterial = t.Pocket;
                else if (t.Cuff && name.StartsWith("Clothing cuff")) m.sharedMaterial = t.Cuff;
            }
        }

        /// <summary>
        /// Network permission is checked first. A dead or null brain is refused, and any previously
        /// possessed soldier is handed back to its AI before the new one is taken.
        /// </summary>
        public void Possess(WEBrain brain)
        {
            // Seats are handed out by the server, a client cannot take one for itself.
            if (!WENet.MayPossess(brain) || brain == null || !brain.Alive) return;
            if (Possessed) Possessed.PlayerControlled = false;
            // Restores the head renderers hidden for the previous soldier before Possessed
            // changes.
            ShowOwnHead(true);
            // Clearing these makes the first frame of the new soldier snap the eye and pivot
            // instead of easing from the old body.
            eyesSet = pivotSet = false;
            Possessed = brain;
            brain.PlayerControlled = true;
            Mode = ViewMode.Possessed;
            aimOn = crouchOn = runOn = shovelOn = false;
            aimBlend = shake = 0f;
            wasAiming = false;
            // Any exception from hiding the kinematic view is swallowed, so possession still
            // completes.
            try
            {
                WEKinView.Hide();
            }
            catch { }
            if (WEFrontGame.Active) WEFrontGame.Instance.Took(brain);
            // Face the way the soldier is already pointing so nothing snaps on entry.
            camYaw = brain.Body.Body.Chest.transform.eulerAngles.y;
            // Positive pitch in Unity Euler angles tilts the view downward.
            camPitch = 5f;
            // Seeds the health tracking so the first frame does not count as a hit.
            lastHealth = brain.Body.Health;
            WECursor.lockState = CursorLockMode.Locked;
            WECursor.visible = false;
        }

        /// <summary>
        /// Clears the soldier's input so it stops acting on the last command. The view is reset and
        /// the camera is left 3 m above and 5 m behind the soldier's chest, along the last yaw.
        /// </summary>
        public void Release()
        {
            if (Possessed) { Possessed.PlayerControlled = false; Possessed.Input = default; }
            WEBrain departing = Possessed;
            Possessed = null;
            Mode = ViewMode.Spectator;
            aimBlend = shake = 0f;
            if (view) { view.fieldOfView = WEPrefs.FieldOfView; view.nearClipPlane = 0.08f; }
            ShowOwnHead(true);
            if (departing && view)
                view.transform.position = departing.Body.Body.Chest.Body.position + Quaternion.Euler(0f, camYaw, 0f) * new Vector3(0f, 3f, -5f);
            WECursor.lockState = CursorLockMode.None;
            WECursor.visible = true;
        }

        /// <summary>
        /// TrackDeaths runs before the blocking check, so deaths that happen behind the end screen
        /// are still recorded.
        /// </summary>
        void Update()
        {
            // A menu or the phone takes the clicks, so the left button does not fire.
            WETouch.BlockFire = WEPc.AnyMenu;
            if (WEGameState.Current == WEGameState.State.Menu) return;
            BattleTime += Time.deltaTime;
            TrackDeaths();
            if (WEGameState.Blocking) return; // the end screen owns the time, nothing moves behind it

            // On the first frame of death, the camera's pose is stored relative to the head. Then
            // DyingView runs until the fade ends, and after that the view is released. If the
            // soldier object is gone, release happens at once.
            if (Mode == ViewMode.Possessed && (!Possessed || !Possessed.Alive))
            {
                WEDeathScreen fade = WEDeathScreen.Ensure();
                if (Possessed && dyingSince < 0f)
                {
                    dyingSince = Time.unscaledTime;
                    fade.Play(WEDeathScreen.Kind.Dark);
                    Transform head = Possessed.Body.Body.Head.transform;
                    // Expressed in head space, so head.rotation * deathHead later rebuilds the
                    // same relative view as the body falls.
                    deathHead = Quaternion.Inverse(head.rotation) * view.transform.rotation;
                    deathOffset = Quaternion.Inverse(head.rotation) * (view.transform.position - head.position);
                }
                if (Possessed && fade.Remaining > 0f) { DyingView(); return; }
                fade.Stop();
                dyingSince = -1f;
                Release();
            }
            if (Mode != ViewMode.Possessed) return;
            if (WEDroneCam.Busy) { WEDroneCam.Instance.Drive(); return; }   // the drone owns the view
            Control();
        }

        // Logs the walking camera's ground speed over four seconds of movement.
        void ViewStat(Vector3 p)
        {
            float dt = Time.unscaledDeltaTime;
            Vector3 d = p - vsLast;
            d.y = 0f;
            vsLast = p;
            float v = dt > 0.0001f ? d.magnitude / dt : 0f;
            if (v > 15f || !Possessed || Possessed.Input.Move.sqrMagnitude < 0.01f)
            {
                vsT = vsSum = 0f;
                vsN = vsStall = 0;
                vsMin = 99f;
                vsMax = 0f;
                return;
            }
            vsT += dt;
            vsSum += v;
            vsN++;
            vsMin = Mathf.Min(vsMin, v);
            vsMax = Mathf.Max(vsMax, v);
            if (v < 0.05f) vsStall++;
            if (vsT >= 4f)
            {
                Debug.Log("[WE] vue marche : moyenne " + (vsSum / vsN).ToString("0.00") + " m/s, min " + vsMin.ToString("0.00")
                    + ", max " + vsMax.ToString("0.00") + ", images figées " + vsStall + "/" + vsN);
                vsT = vsSum = 0f;
                vsN = vsStall = 0;
                vsMin = 99f;
                vsMax = 0f;
            }
        }

        // The gyroscope as a second mouse, aimed by turning the device. Off, or on a machine
        // without a gyroscope, it contributes nothing.
        static bool gyroOn;

        /// <summary>
        /// The gyroscope is switched only when the wanted state changes, and any failure to switch
        /// is ignored. Its rate is in radians per second, converted to degrees, with the frame time
        /// capped at 0.05 s so a hitch does not jerk the view. For example, 1 rad/s at 0.016 s with
        /// sensitivity 1 gives about 0.92 degrees, or 70% of that at full aim.
        /// </summary>
        void GyroLook(ref float dYaw, ref float dPitch, float ads)
        {
            bool want = WEPrefs.Gyro && SystemInfo.supportsGyroscope && !TestLook;
            if (want != gyroOn)
            {
                try
                {
                    Input.gyro.enabled = want;
                }
                catch { }
                gyroOn = want;
            }
            if (!want) return;
            Vector3 turn = Input.gyro.rotationRateUnbiased;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float rate = 57.29578f * dt * WEPrefs.GyroSensitivity
                * Mathf.Lerp(1f, 0.7f, ads) * (WEPrefs.GyroInvert ? -1f : 1f);
            float portrait = 1f;
            dYaw += -turn.y * portrait * rate;
            dPitch += -turn.x * portrait * rate * (WEPrefs.InvertY ? -1f : 1f);
        }

        /// <summary>
        /// Surrendering mirrors the player's state each Control frame. ForceAim and ForceLean, when
        /// set, override the player's aim and lean.
        /// </summary>
        public static bool Surrendering;
        public static bool ForceAim;
        public static float ForceLean;

        /// <summary>
        /// ShowOwnHead rescans the head renderers at most every 0.25 s once some are hidden.
        /// </summary>
        float nextHeadScan;

        /// <summary>
        /// Shake decays at 4 per second, and the tremor is Perlin noise of up to plus or minus
        /// shake degrees. In first person the camera rides the head at its stored offset; in third
        /// person it stays where it is and turns toward the chest.
        /// </summary>
        void DyingView()
        {
            Transform head = Possessed.Body.Body.Head.transform;
            // A fading tremor while the view follows the falling body.
            shake = Mathf.MoveTowards(shake, 0f, Time.unscaledDeltaTime * 4f);
            Quaternion tremor = Quaternion.Euler(
                (Mathf.PerlinNoise(Time.unscaledTime * 25f, 1f) - 0.5f) * shake * 2f,
                (Mathf.PerlinNoise(Time.unscaledTime * 25f, 7f) - 0.5f) * shake * 2f, 0f);
            if (FirstPerson)
            {
                view.transform.position = head.position + head.rotation * deathOffset;
                view.transform.rotation = Quaternion.Slerp(view.transform.rotation, head.rotation * deathHead,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime * 12f)) * tremor;
                return;
            }
            Quaternion look = Quaternion.LookRotation(Possessed.Body.Body.Chest.Body.position - view.transform.position);
            view.transform.rotation = Quaternion.Slerp(view.transform.rotation, look,
                1f - Mathf.Exp(-Time.unscaledDeltaTime * 3f)) * tremor;
        }

        /// <summary>
        /// Every layer except 2 and 8. It is used by Free's capsule test and by the third-person
        /// camera's sphere cast.
        /// </summary>
        const int Solid = ~((1 << 2) | (1 << 8));

        /// <summary>
        /// Order matters. Toggles and overrides settle first, then look angles, recoil and pose,
        /// then the camera position and viewmodel. The aim ray is cast from the final camera, and
        /// the WEInput is written last, with movement axes taken from the camera's final forward.
        /// </summary>
        void Control()
        {
            WEBrain b = Possessed;
            WESkeleton sk = b.Body.Body;
            // Only a drone operator or a soldier carrying the drone kit can launch with X.
            if (WETouch.GetKeyDown(KeyCode.X) && ((b.Duty == WEBrain.Role.Operator) || WEDrones.HasKit(b)))
                // A host talking to its own battle names the reason a launch fails; a guest's refusal
                // comes back from the host instead.
                if (!WENet.Active || (WENet.IsHost && !WENet.Dedicated)) Notice?.Invoke(b.PlayerLaunch() ? "Drone up - " + b.Drones + " left" : b.Drones <= 0 ? "No drones left" : WEBrain.LaunchRefusal.Length > 0 ? WEBrain.LaunchRefusal : "A drone is already up");
            // Clicking back onto the window recaptures the pointer, unless the free cursor or the map is up.
            if (WECursor.lockState != CursorLockMode.Locked && !WEPc.Free && !WEMap.Open && WETouch.GetMouseButtonDown(0))
            {
                WECursor.lockState = CursorLockMode.Locked;
                WECursor.visible = false;
            }
            WEGun gun = b.Body.Rifle;
            // Set to the possessed body only in first person; third person clears it.
            WESoldierBody.FastTurn = FirstPerson ? b.Body : null;
            // Held either returns the live button state or flips the stored toggle on each press,
            // depending on the preference.
            aimOn = Held(WEPrefs.ToggleAim, ref aimOn, WETouch.GetMouseButtonDown(1), WETouch.GetMouseButton(1));
            crouchOn = Held(WEPrefs.ToggleCrouch, ref crouchOn, WETouch.GetKeyDown(KeyCode.LeftControl), WETouch.GetKey(KeyCode.LeftControl));
            runOn = Held(WEPrefs.ToggleRun, ref runOn, WETouch.GetKeyDown(KeyCode.LeftShift), WETouch.GetKey(KeyCode.LeftShift));
            // Lean left on the fourth mouse button or F13, right on the fifth or F14.
            bool q = WETouch.GetKeyDown(KeyCode.F13) || WETouch.GetKeyDown(KeyCode.Mouse3);
            bool e = WETouch.GetKeyDown(KeyCode.F14) || WETouch.GetKeyDown(KeyCode.Mouse4);
            // In toggle mode a press leans to that side.
            // Pressing the side you are already leaning to straightens you up again.
            if (WEPrefs.ToggleLean)
            {
                // A press while already leaning more than halfway to that side straightens up;
                // otherwise it leans fully to that side.
                if (q) leanOn = leanOn < -0.5f ? 0f : -1f;
                if (e) leanOn = leanOn > 0.5f ? 0f : 1f;
            }
            else
            {
                // Holding both sides cancels out to 0.
                leanOn = (WETouch.GetKey(KeyCode.F14) || WETouch.GetKey(KeyCode.Mouse4) ? 1f : 0f)
                       - (WETouch.GetKey(KeyCode.F13) || WETouch.GetKey(KeyCode.Mouse3) ? 1f : 0f);
            }
            if (q || e) runOn = false; // leaning ends a sprint
            if (ForceLean != 0f) { leanOn = ForceLean; runOn = false; }
            if (runOn) leanOn = 0f;
            if (WETouch.GetKeyDown(KeyCode.F15) || WETouch.GetKeyDown(KeyCode.H))
            {
                surrenderOn = !surrenderOn;
                Notice?.Invoke(surrenderOn ? "Hands up: you surrender" : "You take your weapon back");
            }
            // The assignment inside the condition flips shovelOn on every press, and the notice
            // shows only when it turns on.
            if (WETouch.GetKeyDown(KeyCode.Period) && (shovelOn = !shovelOn))
                Notice?.Invoke("Shovel out - press FIRE to dig, SHOVEL again to put it away");
            if (WETouch.GetKeyDown(KeyCode.O)) bagOn = !bagOn;
            if (WETouch.GetKeyDown(KeyCode.Quote))
            {
                if (gun) WEMods.Fit(gun); // the gun wears its mods before the lamp is looked for
                Transform lamp = gun ? gun.transform.Find("WE light") : null;
                Light beam = lamp ? lamp.GetComponentInChildren<Light>(true) : null;
                if (beam) beam.enabled = !beam.enabled;
                else Notice?.Invoke("No flashlight on this weapon - buy one in the Armory (MODS)");
            }
            // Called every frame with the key state, so releasing the key sends the last chunk and
            // stops the microphone.
            Talk(WETouch.GetKey(KeyCode.F9));
            // Hands up: no aiming, running or leaning.
            if (surrenderOn) { aimOn = false; runOn = false; leanOn = 0f; }
            Surrendering = surrenderOn;
            // A toggled sprint ends when there is no forward input and no strafe.
            if (runOn && WEPrefs.ToggleRun && WETouch.GetAxisRaw("Vertical") <= 0f && WETouch.GetAxisRaw("Horizontal") == 0f)
                runOn = false; // stopping ends a toggled sprint like every shooter
            if (ForceAim) aimOn = true;
            if (WEEmote.Holstering(b)) aimOn = false; // emotes keep the weapon slung
            // Aiming down the sights needs an armed soldier that is not reloading or throwing.
            bool iron = aimOn && b.Body.Armed && gun.ReloadProgress == 0f && !b.Body.Throwing; // reloading ends the iron settle
            WEBuiltinScope sightingScope = iron && FirstPerson ? gun.GetComponentInChildren<WEBuiltinScope>() : null;
            // Heavier weapons come up to the sights more slowly.
            float aimSpeed = gun ? Mathf.Clamp(6.5f / Mathf.Sqrt(Mathf.Max(0.5f, gun.Def.Mass)), 2.2f, 5.4f) : 3.8f;
            aimBlend = Mathf.MoveTowards(aimBlend, iron ? 1f : 0f, Time.unscaledDeltaTime * aimSpeed);
            wasAiming = iron;
            // SmoothStep eases the start and end of the aim transition.
            float ads = Mathf.SmoothStep(0f, 1f, aimBlend);
            // For example, LookSensitivity 2.2 in first person at full aim with AimSensitivity 1
            // gives 1.54, and a live scope at 4x divides that by 2, to 0.77.
            float sensitivity = LookSensitivity * Mathf.Lerp(1f, (FirstPerson ? 0.7f : 0.8f) * WEPrefs.AimSensitivity, ads)
                                / (sightingScope && sightingScope.Live ? Mathf.Sqrt(sightingScope.Zoom) : 1f);
            float dYaw = WETouch.GetAxis("Mouse X") * sensitivity;
            float dPitch = -MouseY * sensitivity;
            GyroLook(ref dYaw, ref dPitch, ads);
            WEBodycam.FreeAim(ref dYaw, ref dPitch, FirstPerson && b.Body.Armed && !TestLook && !surrenderOn, ads, runOn || (gun && gun.ReloadProgress > 0f));
            camYaw += dYaw;
            // Pitch is limited to 70 degrees up and 75 degrees down.
            camPitch = Mathf.Clamp(camPitch + dPitch, -70f, 75f);
            if (TestLook)
            {
                Vector3 f = TestLookAt - view.transform.position;
                camYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                // For a target 45 degrees above the horizon, the normalized y is 0.707 and the
                // pitch becomes -45, which looks up.
                camPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(f.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -70f, 75f);
            }

            // The fire mode switches only on weapons that support both automatic and single fire.
            if (WETouch.GetKeyDown(KeyCode.B) && b.Body.Armed && gun.Def.Auto && gun.Def.Semi)
            {
                b.SemiAuto = !b.SemiAuto;
                Notice?.Invoke("Fire mode: " + (b.SemiAuto ? "single" : "automatic"));
            }
            float wheel = WETouch.GetAxis("Mouse ScrollWheel");
            if (sightingScope && wheel != 0f)
                sightingScope.ChangeZoom(wheel > 0f ? 1 : -1); // magnification belongs to its own scope
            if (WETouch.GetMouseButtonDown(0))
            {
                // A click pulls the trigger only with the pointer captured or on mobile.
                bool captured = WECursor.lockState == CursorLockMode.Locked || Application.isMobilePlatform;
                if (captured && !WEHealth.Busy && !surrenderOn && !WEPc.AnyMenu)
                    if (shovelOn) WENet.DigRequest(b.Here, Quaternion.Euler(0f, camYaw, 0f) * Vector3.forward); // FIRE digs where he looks
                    else b.TriggerPulled = Time.time;
            }
            // The first matching case wins, so the "mg5" id overrides every class rule. A launcher
            // uses 30/81, about 0.37 of the field of view; other guns fall back to SightZoom.
            float sightZoom =
                gun && gun.Def.Id == "mg5" ? 1f / 2f :
                   gun && gun.Def.Sight == WESight.Scope ? 0.92f :
                   gun && gun.Def.Sight == WESight.Reflex ? SightZoom * 0.95f :
                   gun && gun.Pistol ? Mathf.Lerp(1f, SightZoom, 0.55f) :
                   gun && gun.Launcher ? 30f / 81f :
                   gun && gun.Def.Class == WEWeaponClass.MachineGun ? SightZoom * 0.78f :
                   SightZoom;
            // In third person, for example, a 70-degree field of view at full aim with AimZoom 0.7
            // becomes 49 degrees.
            view.fieldOfView = (FirstPerson ? WEBodycam.Fov(WEPrefs.FieldOfView, ads) : WEPrefs.FieldOfView)
                               * Mathf.Lerp(1f, FirstPerson ? sightZoom : AimZoom, ads);
            // Each new shot adds 0.5 shake, capped at 1.5, and climbs the view. For example,
            // MuzzleClimb 0.3 with recoil 2 while standing raises the view 0.45 to 0.75 degrees
            // and turns it -0.18 to +0.27 degrees; a pelvis lower than 0.8 m scales this by 0.7.
            if (b.LastShotTime != lastOwnShot)
            {
                lastOwnShot = b.LastShotTime;
                shake = Mathf.Min(1.5f, shake + 0.5f);
                // Low stances climb less.
                float flick = b.Body.PelvisHeight < 0.8f ? 0.7f : 1f;
                float rise = MuzzleClimb * (gun ? gun.Def.Recoil : 1f);
                camPitch -= rise * flick * UnityEngine.Random.Range(0.75f, 1.25f);
                camYaw += rise * flick * UnityEngine.Random.Range(-0.3f, 0.45f);
                if (FirstPerson && gun && !WEKinView.Active)
                    WEFpsFeel.Shot(gun.Def.Recoil, ads, gun.Pistol);
                WEKinView.Shot(gun);
            }

            // The camera is driven by input, not by the soldier's bone stack, so bullet impacts
            // do not change where the player is looking.
            Quaternion look = Quaternion.Euler(camPitch, camYaw, 0f);
            shake = Mathf.MoveTowards(shake, 0f, Time.unscaledDeltaTime * 7f);
            float recoilShake = ShotShake * Mathf.Lerp(1f, FirstPerson ? 0.25f : 0.6f, ads);
            // Shake pitches the view upward and adds a noise-based yaw jitter, both in degrees.
            Quaternion jerk = look * Quaternion.Euler(-shake * 0.9f * recoilShake,
                (Mathf.PerlinNoise(Time.time * 30f, 3f) - 0.5f) * shake * 0.8f * recoilShake, 0f);

            Vector3 aimFwd = Vector3.ProjectOnPlane(look * Vector3.forward, Vector3.up);
            Vector3 forward = aimFwd.normalized, right = Vector3.Cross(Vector3.up, forward);
            // Exponential, so the lag reads the same at any frame rate.
            float follow = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 40f);
            // Moves from the shoulder offset to the aim offset as aiming comes up, keeping the
            // shoulder's height.
            Vector3 bodyTarget = Vector3.Lerp(ShoulderOffset, AimOffset + Vector3.up * ShoulderOffset.y, ads);
            // A held launcher moves the camera over the left shoulder.
            if (gun && gun.Launcher && gun.Held) bodyTarget.x = -Mathf.Abs(bodyTarget.x) - 0.1f;
            Vector3 siteTarget = sk.Chest.Body.position + Vector3.up * bodyTarget.y;
            Vector3 siteBase = Steady(ref steadyPivot, ref pivotVelocity, ref pivotLast, ref pivotSet, siteTarget, Time.unscaledDeltaTime);
            Quaternion pose = jerk;
            // In first person the head, neck and upper arms are hidden; in third person they are
            // restored.
            ShowOwnHead(!FirstPerson);
            view.nearClipPlane = FirstPerson ? 0.025f : 0.08f;
            // A full lean takes 0.25 s to reach.
            leanView = Mathf.MoveTowards(leanView, leanOn, Time.unscaledDeltaTime * 4f);
            if (FirstPerson && Mathf.Abs(leanView) > 0.01f)
            {
                // The head banks more than it slides, which is most of what makes the peek read.
                pose = Quaternion.AngleAxis(-leanView * Mathf.Lerp(9f, LeanCantAds, ads), look * Vector3.forward) * pose;
            }

            Vector3 atPosition;
            if (FirstPerson)
            {
                // The eye point is built from the head's offset to the pelvis; its forward, height
                // and side parts are each eased so the stride does not shake the view.
                Vector3 headPos = sk.Head.transform.position;
                Vector3 pelvisPos = sk.Pelvis.transform.position;
                Vector3 offAxis = headPos - pelvisPos;
                ViewStat(pelvisPos);
                // The forward part of the head offset eases slowly, at rate 2.5, while height and
                // side ease at rate 7; the first frame takes the raw values.
                float headGoing = Vector3.Dot(offAxis, forward);
                headAhead = headAheadSet ? Mathf.Lerp(headAhead, headGoing, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 2.5f))
                    : headGoing;
                headAheadSet = true;
                float headHeight = offAxis.y;
                float headSide = Vector3.Dot(offAxis, right);
                headY = headYSet ? Mathf.Lerp(headY, headHeight, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 7f)) : headHeight;
                headX = headYSet ? Mathf.Lerp(headX, headSide, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 7f)) : headSide;
                headYSet = true;
                Vector3 head = pelvisPos + Vector3.up * headY + right * headX + forward * headAhead;
                // The eye sits at WEView's eye offsets plus 6 cm forward and 3 cm along the look
                // direction.
                Vector3 eyesTarget = head + Vector3.up * WEView.EyeUp + forward * (WEView.EyeForward + 0.06f)
                                   + look * Vector3.forward * 0.03f;
                // The eye point is smoothed as a whole.
                eyes = Steady(ref eyes, ref eyesVelocity, ref eyesLast, ref eyesSet, eyesTarget, Time.unscaledDeltaTime);
                atPosition = eyes;
                if (ads > 0f && gun && gun.Held)
                {
                    // Aiming, the eye moves to the cheek weld and the gun is driven to it.
                    Vector3 cheekTarget = gun.Pistol ? eyesTarget - look * Vector3.forward * 0.1f :
                        // Rifles put the cheek below and ahead of the head.
                        head + Vector3.down * 0.13f + right * 0.1f + forward * 0.2f;
                    // Leaning shifts the cheek toward the lean.
                    float sideLean = leanView;
                    // At full lean, a rifle's cheek point moves 19 cm to the side and 4 cm down.
                    if (Mathf.Abs(sideLean) > 0.01f && !gun.Pistol)
                        cheekTarget += right * sideLean * 0.19f - Vector3.up * Mathf.Abs(sideLean) * 0.04f;
                    // Cleared whenever aiming stops, so the next aim snaps to the cheek instead of
                    // easing from an old point.
                    cheek = cheekSet ? Vector3.Lerp(cheek, cheekTarget, follow) : cheekTarget;
                    cheekSet = true;
                    atPosition = Vector3.Lerp(eyes, cheek, ads);
                    gun.DriveToEye(cheek, look);
                    // When the weapon is rested, the eye also moves toward the gun's own sight
                    // eye.
                    if (gun.RestBlend > 0f)
                        atPosition = Vector3.Lerp(atPosition, gun.SightEye, gun.RestBlend * ads);
                    // At full aim, 35% of the gun's lag rotation is added to the view.
                    pose = Quaternion.Slerp(Quaternion.identity, gun.Lag, 0.35f * ads) * pose;
                }
                else cheekSet = false;
            }
            else
            {
                // The camera is pulled in front of anything in the Solid layers between the pivot
                // and the wanted point, stopping 5 cm short but never nearer than 0.3 m. For
                // example, a wall 1.0 m along a 2.4 m offset leaves the camera at 0.95 m.
                Vector3 wanted = siteBase + look * new Vector3(bodyTarget.x, 0f, bodyTarget.z);
                Vector3 offset = wanted - siteBase;
                atPosition = Physics.SphereCast(siteBase, 0.2f, offset.normalized,
                    out RaycastHit block, offset.magnitude, Solid, QueryTriggerInteraction.Ignore)
                    ? siteBase + offset.normalized * Mathf.Max(0.3f, block.distance - 0.05f)
                    : wanted;
            }

            // First person sits on the eye point directly; third person eases toward it.
            float heightRate = FirstPerson ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f);
            view.transform.SetPositionAndRotation(
                Vector3.Lerp(view.transform.position, atPosition, heightRate), pose);
            // WEBodycam may change the camera after it is placed.
            WEBodycam.Camera(view.transform, sk, FirstPerson, aimOn);
            // At the hip, outside vehicles, the gun is held in view.
            bool vehiclePose = WEVehView.Active || WECar.CarOf(b) != null;
            if (FirstPerson && !vehiclePose && b.Body.Armed && ads <= 0.001f && !runOn && gun.ReloadProgress == 0f
                && !b.Body.Throwing && !surrenderOn && !WEHealth.Busy)
                WEBodycam.HoldInView(gun, view.transform.position, look, ads);

            // The animated viewmodel drives the gun where it can; the simpler feel takes over otherwise.
            bool hip = FirstPerson && !vehiclePose && b.Body.Armed && gun && !b.Body.Throwing && !surrenderOn;
            Vector2 walk = new Vector2(WETouch.GetAxis("Horizontal"), WETouch.GetAxis("Vertical"));
            // The speed passed on is 2.5 when walking and 5 when running, scaled by the stick's
            // magnitude.
            WEFpsFeel.Tick(dYaw, dPitch, walk, Mathf.Clamp01(walk.magnitude) * (runOn ? 5f : 2.5f),
                ads, gun ? gun.Def.Mass : 3.5f, hip);
            // When the kinematic view does not take the gun, the simpler feel positions it and
            // adds its kick to the camera.
            bool drive = WEKinView.Drive(b, gun, hip && !WEHealth.Busy && !WEEmote.Holstering(b) && !gun.Stowed,
                view.transform.position, look, WEBodycam.Gun(look), iron, walk, runOn && walk.sqrMagnitude > 0.01f, view.transform);
            if (hip && !drive && WEFpsFeel.Available)
            {
                WEFpsFeel.Apply(gun, view.transform.rotation);
                view.transform.rotation = view.transform.rotation * WEFpsFeel.CamKick;
            }

            // In third person the weapon is held at the shoulder while aiming or firing.
            bool held = !FirstPerson && b.Body.Armed && gun.ReloadProgress == 0f
                && (iron || (WETouch.GetMouseButton(0) && WECursor.lockState == CursorLockMode.Locked));
            if (held)
            {
                Vector3 chest = sk.Chest.transform.position;
                Vector3 grip = gun.Pistol ? chest + forward * 0.44f + right * 0.05f + Vector3.up * 0.2f
                    : gun.Launcher ? chest + forward * 0.19f + right * 0.15f + Vector3.up * (0.27f - gun.BoreHeight)
                    : chest + forward * 0.2f + right * 0.13f + Vector3.up * 0.1f;
                shoulder = shoulderSet ? Vector3.Lerp(shoulder, grip, follow) : grip;
                shoulderSet = true;
            }
            else shoulderSet = false;

            // The aim ray leaves the camera along the crosshair.
            Vector3 eye = view.transform.position;
            Vector3 crosshair = (FirstPerson ? WEBodycam.Gun(look) : look) * Vector3.forward;
            aimPoint = eye + crosshair * 3000f;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(eye, crosshair, 3000f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                WEBone zone = WEShotQuery.ZoneOf(hit.collider);
                if (zone && zone.Owner == sk) continue; // never your own body
                if (hit.distance < nearest && hit.distance > 0.08f) { nearest = hit.distance; aimPoint = hit.point; }
            }
            // Movement uses the final camera forward, after bodycam and feel adjustments.
            forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
            right = Vector3.Cross(Vector3.up, forward);

            // C rests the weapon.
            if (WETouch.GetKeyDown(KeyCode.C)) restPressedAt = Time.time;
            // E uses whatever the aim ray is on.
            if (WETouch.GetKeyDown(KeyCode.E)) usePressedAt = Time.time;
            if (WETouch.GetKeyDown(KeyCode.Alpha4)) WEHealth.BandagePressed();
            // The brain reads the command in the physics step: a press no step has seen yet is
            // kept for the next one.
            WEInput unseen = Time.fixedTime == inputStep ? b.Input : default;
            inputStep = Time.fixedTime;
            b.Input = new WEInput
            {
                Move = WEBodycam.Move(forward * WETouch.GetAxisRaw("Vertical") + right * WETouch.GetAxisRaw("Horizontal"), runOn),
                AimPoint = WEBodycam.Aim(aimPoint, eye, aimOn, runOn),
                Run = runOn && !WEHealth.Busy,
                Crouch = crouchOn || WEHealth.Kneel, // a wound cannot be bandaged standing up
                Lean = leanOn,
                Surrender = surrenderOn,
                RestAt = restPressedAt,
                Aim = aimOn && !WEHealth.Busy,
                Fire = !WEHealth.Busy && !surrenderOn && !shovelOn && WETouch.GetMouseButton(0) && WECursor.lockState == CursorLockMode.Locked,
                FirstPerson = FirstPerson,
                Reload = WETouch.GetKeyDown(KeyCode.R) || unseen.Reload,
                PickUp = WETouch.GetKeyDown(KeyCode.E) || unseen.PickUp,
                Throw = WETouch.GetKeyDown(KeyCode.G) || unseen.Throw,
                Jump = WETouch.GetKeyDown(KeyCode.Space) || unseen.Jump,
                Weapon = WETouch.GetKeyDown(KeyCode.Alpha1) ? 1 : WETouch.GetKeyDown(KeyCode.Alpha2) ? 2 :
                         WETouch.GetKeyDown(KeyCode.Alpha3) ? 3 : unseen.Weapon,
                UseAt = usePressedAt
            };
            // The health and game-master filters may change the input after it is built.
            WEHealth.FilterInput(b, ref b.Input);
            WEGameMaster.FilterInput(ref b.Input);
            // In third person the held weapon points from the shoulder at the aim point.
            if (held)
            {
                Vector3 hold = shoulder + Vector3.up * gun.BoreHeight;
                Vector3 want = aimPoint - hold;
                if (want.sqrMagnitude > 0.5f)
                    gun.Drive(shoulder, Quaternion.LookRotation(want.normalized, Vector3.up));
            }
            float health = b.Body.Health;
            // Losses of 0.5 or less in a frame do not count as being hurt.
            if (health < lastHealth - 0.5f) LastHurt = Time.time;
            lastHealth = health;
        }

        // Voice chat: while the mic key is held, what the microphone took since the last frame goes
        // to the host as 16-bit PCM; in a squad as 58, so his squadmates hear him at any range.
        void Talk(bool on)
        {
            if (on && !mic) { mic = Microphone.Start(null, true, 1, WEVoice.Rate); micAt = 0; }
            if (!mic) return;
            int at = Microphone.GetPosition(null), n = (at - micAt + WEVoice.Rate) % WEVoice.Rate;
            float[] heard = new float[n];
            if (n > 0 && mic.GetData(heard, micAt))
            {
                byte[] pcm = new byte[n * 2];
                for (int i = 0; i < n; i++) { short v = (short)(Mathf.Clamp(heard[i], -1f, 1f) * 32767f); pcm[2 * i] = (byte)v; pcm[2 * i + 1] = (byte)(v >> 8); }
                WENet.Request((byte)(WENet.Me != null && WENet.Me.SquadNo > 0 ? 58 : 54), w => { w.Write((ushort)pcm.Length); w.Write(pcm); });
            }
            micAt = at;
            if (!on) { Microphone.End(null); mic = null; }
        }

        // The bag (O): what he carries and, beside a dead man, what he may take from him.
        void OnGUI()
        {
            WEBrain me = Possessed;
            if (!bagOn || Mode != ViewMode.Possessed || !me) return;
            WEInv.Bag bag = WEInv.Current(me);
            Rect r = new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.25f, 400f, 30f);
            GUI.Box(r, WELang.T("Bag") + ": " + (bag.Spare < 0 ? me.SpareFull : bag.Spare) + " rounds, " + bag.Smokes + " smokes, "
                + bag.Grenades + " grenades, " + bag.Bandages + " bandages", GUI.skin.box);
            WEBrain dead = WEBrain.All.Where(d => d && !d.Alive && d.Body && (d.Here - me.Here).magnitude < 2.5f)
                .OrderBy(d => (d.Here - me.Here).sqrMagnitude).FirstOrDefault();
            for (int i = 0; dead && i < LootItems.Length; i++)
                if (GUI.Button(new Rect(r.x, r.yMax + 4f + i * 30f, r.width, 28f), "Take " + LootItems[i] + " - " + dead.name, GUI.skin.button))
                {
                    string item = LootItems[i];
                    if (WENet.IsClient) WENet.Request(46, w => { w.Write(WENet.PuppetIdOf(dead)); w.Write(item); });
                    else WENet.HostLoot(me, dead, item);
                }
        }

        int vsN;
        float vsT, vsSum, vsMin = 99f, vsMax;
        Vector3 vsLast;
        int vsStall;

        // Follows a moving point by its recent velocity, eases toward it and never trails it
        // by more than 7 cm.
        static Vector3 Steady(ref Vector3 at, ref Vector3 velocity, ref Vector3 last, ref bool set, Vector3 target, float dt)
        {
            if (!set)
            {
                at = last = target;
                velocity = Vector3.zero;
                set = true;
                return at;
            }
            if (dt <= 0f) return at;
            velocity = Vector3.Lerp(velocity, (target - last) / dt, 1f - Mathf.Exp(-dt * 4f));
            last = target;
            at = Vector3.Lerp(at + velocity * dt, target, 1f - Mathf.Exp(-dt * 9f));
            return at = target + Vector3.ClampMagnitude(at - target, 0.07f);
        }

        /// <summary>
        /// Showing restores every recorded renderer and clears the list. Hiding adds only renderers
        /// that are not already shadows-only, so renderers that appear later are caught by the next
        /// rescan and none is recorded twice.
        /// </summary>
        void ShowOwnHead(bool show)
        {
            if (show)
            {
                foreach (var (r, mode) in hiddenHead) if (r) r.shadowCastingMode = mode;
                hiddenHead.Clear();
                return;
            }
            if (!Possessed) return;
            if (hiddenHead.Count > 0 && Time.unscaledTime < nextHeadScan) return;
            // Head, neck and upper arms of the possessed body only cast shadows.
            nextHeadScan = Time.unscaledTime + 0.25f;
            WESkeleton sk = Possessed.Body.Body;
            Transform neck = sk.Chest.transform.Find("Neck");
            foreach (Renderer r in sk.Head.GetComponentsInChildren<Renderer>(true)
                .Concat(neck ? neck.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
                .Concat(sk.UpperArms.SelectMany(a => a.GetComponentsInChildren<Renderer>(true))))
                if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                {
                    hiddenHead.Add((r, r.shadowCastingMode));
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                }
        }

        /// <summary>
        /// In hold mode the raw button state is returned; in toggle mode each press flips the
        /// stored value and that value is returned.
        /// </summary>
        static bool Held(bool toggle, ref bool on, bool pressed, bool held)
        {
            if (!toggle) return held;
            if (pressed) on = !on;
            return on;
        }

        // Nearby impacts shake the view.
        public void Shake(Vector3 at, float strength)
        {
            if (!view) return;
            float dist = Vector3.Distance(view.transform.position, at);
            shake = Mathf.Min(3f, shake + strength * Mathf.Clamp01(1f - dist / 30f) * 3f * WEPrefs.CameraShake);
        }

        /// <summary>
        /// A death is credited to the last attacker only if that attacker hit within the last 180
        /// s. Killing a teammate adds no kill count, but the killer's name is still recorded; with
        /// no credited killer, the name is empty and the team is -1.
        /// </summary>
        void TrackDeaths()
        {
            foreach (WEBrain b in WEBrain.All)
            {
                if (b == null || b.Body == null || b.Alive || dead.Contains(b)) continue;
                dead.Add(b);
                WEBrain who = b.Body.LastAttacker && Time.time - b.Body.LastAttackTime < 180f ? b.Body.LastAttacker.Brain : null;
                if (who && who.Team != b.Team) { who.Kills++; TeamKills[who.Team]++; }
                WENet.KilledBy(b, who);
                AddKill(new Kill { Killer = who ? who.name : "", KillerTeam = who ? who.Team : -1,
                    Victim = b.name, VictimTeam = b.Team, Cause = "", Time = Time.unscaledTime });
            }
        }

        /// <summary>
        /// Appends an entry and removes the oldest once the feed grows past 40.
        /// </summary>
        void AddKill(Kill k)
        {
            Kills.Add(k);
            if (Kills.Count > 40) Kills.RemoveAt(0);
        }

        // Adds a plain line to the feed; safe when no battle is running.
        public static void Report(string text, int team)
        {
            if (Instance) Instance.Event(text, team);
        }

        /// <summary>
        /// The team is stored in VictimTeam and KillerTeam is set to -1, the value for no killer.
        /// </summary>
        public void Event(string text, int team) =>
            AddKill(new Kill { IsEvent = true, Text = text, VictimTeam = team, KillerTeam = -1, Time = Time.unscaledTime });
    }
}
