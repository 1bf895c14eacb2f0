// The game's settings, kept between sessions. One static home for them, read by
// the whole game: the Settings window writes here, the game reads from here.

using UnityEngine;

namespace DordaLin
{
    /// <summary>Player settings, saved in PlayerPrefs.</summary>
    public static class WEPrefs
    {
        // Sound
        public static float Volume = .9f;
        /// <summary>
        /// The three secondary volumes are only loaded and saved here; Apply pushes just the master
        /// Volume to the engine.
        /// </summary>
        public static float EffectsVolume = 1f, InterfaceVolume = 1f, FootstepVolume = 1f;

        // Controls
        public static float Sensitivity = 2.2f;
        public static float AimSensitivity = 1f;
        public static bool InvertY = false;
        public static bool FirstPerson = true;
        public static bool ToggleAim = false, ToggleCrouch = false, ToggleRun = false;
        public static bool ToggleLean = true;
        public static bool BodycamView = false;

        public static bool FreeAim = true;

        public static float GyroSensitivity = 1f;
        public static float FieldOfView = 80f, CameraShake = 1f, InterfaceScale = 1f;

        public static bool Gyro = false, GyroInvert = false;
        // Graphics: -1 keeps whatever the project ships with.
        public static int Quality = -1, FrameLimit = 0, Shadows = 1;
        /// <summary>
        /// Chosen once, when the type initialises, by platform. Apply reads FrameLimit as a frame
        /// rate itself, not as an index into this list, and treats 0 as no limit.
        /// </summary>
        public static readonly int[] FrameLimits = Application.isMobilePlatform
            ? new[] { 0, 30, 45, 60, 90, 120 } : new[] { 0, 60, 80, 120, 144, 240 };
        public static readonly string[] ShadowNames = { "Near", "Medium", "Far" };
        /// <summary>
        /// Indexed by Shadows through a clamp in Apply: the default of 1 gives 80, and any value
        /// above 2 gives 150.
        /// </summary>
        static readonly float[] shadowReach = { 35f, 80f, 150f };

        public static int TargetFps = 45;
        public static bool VSync = true, Compass = true;

        /// <summary>
        /// Fields without an initialiser start false. Of this line, only Hints and ShowFps go
        /// through Load and Save; the others keep their initial value each session.
        /// </summary>
        public static bool NameTags = false, Hints, HipDot, KillFeed = false, PointMarkers = false, ShowFps = false, HitMarker;

        // Combat: difficulty, wave pace and how long the dead stay around.
        public static int Difficulty = 1;
        /// <summary>
        /// SoldierLimit, Waves and BodiesKept are persisted, and so is CleanUp below, but
        /// FreezeBodiesAfter is not.
        /// </summary>
        public static int SoldierLimit = 36, Waves = 1, BodiesKept = 16;
        public static bool CleanUp = true;
        public static float FreezeBodiesAfter = 300f;

        public static readonly string[] DifficultyNames = { "Easy", "Normal", "Hard", "Brutal" };
        /// <summary>Aim error of an enemy, per difficulty.</summary>
        static readonly float[] aimError = { 2.6f, 1.7f, 1.1f, .7f };
        /// <summary>Reaction time of an enemy, per difficulty.</summary>
        static readonly float[] reaction = { .9f, .6f, .42f, .3f };
        /// <summary>Seconds between reinforcement waves, one per Waves setting.</summary>
        public static readonly float[] WaveIntervals = { 12f, 20f, 30f };

        /// <summary>
        /// The clamp keeps any stored Difficulty inside the table: 5 reads index 3 and gives .7,
        /// and -1 reads index 0 and gives 2.6.
        /// </summary>
        public static float EnemyAimError => aimError[Mathf.Clamp(Difficulty, 0, aimError.Length - 1)];
        public static float EnemyReaction => reaction[Mathf.Clamp(Difficulty, 0, reaction.Length - 1)];

        /// <summary>
        /// Prefixed to every key, so "volume" is stored under "we2.volume".
        /// </summary>
        const string P = "we2.";
        static bool loaded;

        // -- tiny wrappers so Load/Save stay readable --

        static float F(string k, float d) => PlayerPrefs.GetFloat(P + k, d);
        /// <summary>
        /// The readers return the stored value, or the default given when the key is absent.
        /// </summary>
        static int I(string k, int d) => PlayerPrefs.GetInt(P + k, d);
        /// <summary>
        /// Bools are stored as the ints 1 and 0, and any nonzero int reads back as true.
        /// </summary>
        static bool B(string k, bool d) => PlayerPrefs.GetInt(P + k, d ? 1 : 0) != 0;
        /// <summary>
        /// The writers take an extra, unused bool only so that their signatures differ from the
        /// readers with the same name and parameter types.
        /// </summary>
        static void F(string k, float v, bool _) => PlayerPrefs.SetFloat(P + k, v);
        static void I(string k, int v, bool _) => PlayerPrefs.SetInt(P + k, v);
        static void B(string k, bool v, bool _) => PlayerPrefs.SetInt(P + k, v ? 1 : 0);

        public static void Load()
        {
            // The flag is set before any read, so Load runs once per session, and a load that
            // threw part way is not retried.
            if (loaded) return;
            loaded = true;
            // An exception stops the reads at that key: later settings keep their current values,
            // and Locked and Apply still run afterwards.
            try
            {
                Volume = F("volume", Volume);
                EffectsVolume = F("fx", EffectsVolume);
                InterfaceVolume = F("ui", InterfaceVolume);
                FootstepVolume = F("steps", FootstepVolume);
                Sensitivity = F("sens", Sensitivity);
                AimSensitivity = F("aimsens", AimSensitivity);
                InvertY = B("invert", InvertY);
                ToggleAim = B("taim", ToggleAim);
                ToggleCrouch = B("tcrouch", ToggleCrouch);
                ToggleRun = B("trun", ToggleRun);
                ToggleLean = B("tlean", ToggleLean);
                BodycamView = B("bodycam", BodycamView);
                FreeAim = B("freeaim", FreeAim);
                Gyro = B("gyro", Gyro);
                GyroInvert = B("gyroinv", GyroInvert);
                GyroSensitivity = F("gyrosens", GyroSensitivity);
                FieldOfView = F("fov", FieldOfView);
                CameraShake = F("shake", CameraShake);
                InterfaceScale = F("uiscale", InterfaceScale);
                Quality = I("quality", Quality);
                FrameLimit = I("fps", FrameLimit);
                Shadows = I("shadows", Shadows);
                VSync = B("vsync", VSync);
                Hints = B("hints", Hints);
                ShowFps = B("showfps", ShowFps);
                Difficulty = I("difficulty", Difficulty);
                SoldierLimit = I("soldiers", SoldierLimit);
                Waves = I("waves", Waves);
                BodiesKept = I("bodies", BodiesKept);
                CleanUp = B("cleanup", CleanUp);
            }
            catch (System.Exception e) { Debug.LogWarning("[WE] réglages : " + e.Message); }
            // Runs after the reads, so whatever field of view or body-cam value was stored is
            // overridden.
            Locked();
            // Nothing changes in storage while loading, because save is false.
            Apply(save: false);
        }

        /// <summary>Field of view forced on every load and save; the body-cam view is
        /// forced off too. Everything else still saves.</summary>
        public const float LockedFov = 80f;

        /// <summary>
        /// Both values are forced, so no saved or reset value of FieldOfView or BodycamView
        /// survives a load, save or reset.
        /// </summary>
        static void Locked()
        {
            FieldOfView = LockedFov;
            BodycamView = false;
        }

        public static void Save()
        {
            // Called before writing, so the stored "fov" is always 80 and the stored "bodycam" is
            // always 0.
            Locked();
            F("volume", Volume, true);
            F("fx", EffectsVolume, true);
            F("ui", InterfaceVolume, true);
            F("steps", FootstepVolume, true);
            F("sens", Sensitivity, true);
            F("aimsens", AimSensitivity, true);
            B("invert", InvertY, true);
            B("taim", ToggleAim, true);
            B("tcrouch", ToggleCrouch, true);
            B("trun", ToggleRun, true);
            B("tlean", ToggleLean, true);
            B("bodycam", BodycamView, true);
            B("freeaim", FreeAim, true);
            B("gyro", Gyro, true);
            B("gyroinv", GyroInvert, true);
            F("gyrosens", GyroSensitivity, true);
            F("fov", FieldOfView, true);
            F("shake", CameraShake, true);
            F("uiscale", InterfaceScale, true);
            I("quality", Quality, true);
            I("fps", FrameLimit, true);
            I("shadows", Shadows, true);
            B("vsync", VSync, true);
            B("hints", Hints, true);
            B("showfps", ShowFps, true);
            I("difficulty", Difficulty, true);
            I("soldiers", SoldierLimit, true);
            I("waves", Waves, true);
            I("bodies", BodiesKept, true);
            B("cleanup", CleanUp, true);
            // Writes the changed preferences out to disk at once.
            PlayerPrefs.Save();
        }

        public static void Reset()
        {
            Volume = .9f;
            EffectsVolume = InterfaceVolume = FootstepVolume = 1f;
            Sensitivity = 2.2f; AimSensitivity = 1f;
            InvertY = ToggleRun = ToggleCrouch = ToggleAim = false;
            BodycamView = FreeAim = true;
            Gyro = GyroInvert = false; GyroSensitivity = 1f;
            // The 65 here and the BodycamView true two lines up are replaced by Locked below with
            // 80 and false.
            FieldOfView = 65f; CameraShake = 1f; InterfaceScale = 1f;
            Quality = -1; FrameLimit = 0; Shadows = 1;
            VSync = true; Hints = ShowFps = false;
            Difficulty = 1; SoldierLimit = 36; Waves = 1; BodiesKept = 16; CleanUp = true;
            Locked();
            // Apply with its default save also writes the reset values to storage.
            Apply();
        }

        /// <summary>Pushes every setting out to the engine.</summary>
        public static void Apply(bool save = true)
        {
            // Quality: a level change reshuffles the whole renderer, do it once on change.
            string[] q = QualitySettings.names;
            // A Quality of -1, or one beyond the project's levels, leaves the current level as it
            // is. The level is set only when it differs, because a change rebuilds the renderer.
            if (Quality >= 0 && Quality < q.Length && QualitySettings.GetQualityLevel() != Quality)
                QualitySettings.SetQualityLevel(Quality, applyExpensiveChanges: true);
            // Vertical sync is turned on only on desktop, and only when VSync is set.
            QualitySettings.vSyncCount = VSync && !Application.isMobilePlatform ? 1 : 0;
            // Worked cases: batch mode gives 60. On desktop, a FrameLimit of 45 gives Max(60, 45)
            // = 60, and 0 gives -1 (uncapped). On mobile, 45 gives 45 and 0 gives 60. On desktop,
            // Unity ignores this cap while vSyncCount is nonzero.
            Application.targetFrameRate = Application.isBatchMode ? 60
                : FrameLimit > 0 ? Mathf.Max(Application.isMobilePlatform ? 30 : 60, FrameLimit)
                : Application.isMobilePlatform ? 60 : -1;                     // desktop: no artificial cap
            // With the default Shadows of 1, the shadow distance becomes 80.
            QualitySettings.shadowDistance = shadowReach[Mathf.Clamp(Shadows, 0, shadowReach.Length - 1)];
            // Out-of-range stored volumes are clamped into 0..1 before reaching the listener.
            AudioListener.volume = Mathf.Clamp01(Volume);
            if (save) Save();
        }

        /// <summary>
        /// These are the project's quality levels; Quality is an index into this array.
        /// </summary>
        public static string[] QualityNames() => QualitySettings.names;
    }
}
