using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using DordaLin;
using Debug = UnityEngine.Debug;

/// <summary>
/// Graphics profiles and the performance monitor. A profile (AUTO, LOW to ULTRA, or CUSTOM with
/// every control set by hand) gives a tier, 0 worst to 3 best; the tier sets the engine's
/// quality (view, shadows, detail, lights, anti-aliasing, textures), the effects budget and, on a
/// phone, the share of the screen drawn. AUTO starts from the tier detected for the machine and
/// learns from the frame rate while you play. FPS BOOST, the battery saver, the thermal guard,
/// dynamic resolution and potato mode lighten it further. The monitor measures frame rate, frame
/// times and heat for the performance HUD. Settings are kept under "we.perf.*".
/// </summary>
public static class WEPerfMode
{
    public static readonly string[] GfxNames = { "AUTO", "LOW", "MEDIUM", "HIGH", "ULTRA", "CUSTOM" };
    const int CustomGfx = 5;
    static readonly string[] tierNames = { "LOW", "MEDIUM", "HIGH", "ULTRA" };
    static readonly string[] customNames = { "Custom: LOW", "Custom: MEDIUM", "Custom: HIGH", "Custom: ULTRA" };

    static readonly bool mobile = Application.isMobilePlatform;

    // ------------------------------------------------------------------ settings

    /// <summary>The chosen profile: 0 AUTO, 1..4 LOW..ULTRA, 5 CUSTOM. Custom starts from the tier shown when it is picked.</summary>
    public static int Gfx
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt("we.perf.gfx", 0), 0, CustomGfx); }
        set
        {
            int v = Mathf.Clamp(value, 0, CustomGfx);
            if (v == CustomGfx && Gfx != CustomGfx) PlayerPrefs.SetInt("we.perf.cbase", Tier);
            PlayerPrefs.SetInt("we.perf.gfx", v);
            PlayerPrefs.Save();
        }
    }

    public static bool Custom { get { return Gfx == CustomGfx; } }

    /// <summary>What AUTO has learned: the tier steps taken off the detected one (0 = none).
    /// Setting it to 0 forgets the learned profile.</summary>
    public static int Mode
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt("we.perf.learn", 0), -3, 0); }
        set { PlayerPrefs.SetInt("we.perf.learn", Mathf.Clamp(value, -3, 0)); PlayerPrefs.Save(); slowFor = fastFor = 0f; }
    }

    public static bool Boost { get { return Flag("boost", false); } set { SetFlag("boost", value); } }
    /// <summary>Potato mode is the device's own setting (WEPotato); PC only by the launch flag.</summary>
    public static bool Potato { get { return WEPotato.On; } set { WEPotato.On = value; } }
    public static bool DynamicRes { get { return Flag("dynres", true); } set { SetFlag("dynres", value); } }
    public static bool BatterySaver { get { return Flag("battery", false); } set { SetFlag("battery", value); } }
    public static bool ThermalGuard { get { return Flag("thermal", true); } set { SetFlag("thermal", value); } }

    /// <summary>The performance HUD: 0 off, 1 frame rate, 2 everything.</summary>
    public static int Monitor
    {
        get { return Mathf.Clamp(PlayerPrefs.GetInt("we.perf.monitor", 0), 0, 2); }
        set { PlayerPrefs.SetInt("we.perf.monitor", Mathf.Clamp(value, 0, 2)); PlayerPrefs.Save(); }
    }

    static bool Flag(string k, bool def) { return PlayerPrefs.GetInt("we.perf." + k, def ? 1 : 0) == 1; }
    static void SetFlag(string k, bool v) { PlayerPrefs.SetInt("we.perf." + k, v ? 1 : 0); PlayerPrefs.Save(); }

    /// <summary>A custom control's value, or its default when never moved.</summary>
    public static float Adv(string key, float def) { return PlayerPrefs.GetFloat("we.perf.adv." + key, def); }

    /// <summary>Sets a custom control; the profile becomes CUSTOM so the value stays.</summary>
    public static void SetAdv(string key, float value)
    {
        if (!Custom) Gfx = CustomGfx;
        PlayerPrefs.SetFloat("we.perf.adv." + key, value);
        PlayerPrefs.Save();
    }

    // ------------------------------------------------------------------ tier

    static int detected = -1;
    static string detectInfo = "";

    /// <summary>The tier the machine was judged to manage, from its cores and memory.</summary>
    public static int Detected { get { Detect(); return detected; } }
    public static string DetectInfo { get { Detect(); return detectInfo; } }

    static void Detect()
    {
        if (detected >= 0) return;
        int cores = SystemInfo.processorCount, mb = SystemInfo.systemMemorySize;
        if (mobile)
            detected = mb >= 7500 && cores >= 8 ? 3 : mb >= 5500 ? 2 : mb >= 3500 ? 1 : 0;
        else
            detected = cores >= 6 && mb >= 12000 ? 3 : cores >= 4 && mb >= 7500 ? 2 : cores >= 2 ? 1 : 0;
        int api = AndroidApi();
        detectInfo = "Detected: " + cores + " cores, " + Mathf.RoundToInt(mb / 1024f) + " GB memory"
            + (api > 0 ? ", Android API " + api : "") + "  ->  " + tierNames[detected];
    }

    /// <summary>The Android API level, 0 off Android ("Android OS 13 / API-33 (...)").</summary>
    public static int AndroidApi()
    {
        if (Application.platform != RuntimePlatform.Android) return 0;
        string os = SystemInfo.operatingSystem ?? "";
        int i = os.IndexOf("API-", StringComparison.Ordinal);
        if (i < 0) return 0;
        int j = i + 4, n = 0;
        while (j < os.Length && char.IsDigit(os[j])) n = n * 10 + (os[j++] - '0');
        return n;
    }

    /// <summary>The tier in use, 0 worst to 3 best.</summary>
    public static int Tier
    {
        get
        {
            int g = Gfx;
            int t = g == CustomGfx ? PlayerPrefs.GetInt("we.perf.cbase", Detected)
                  : g > 0 ? g - 1
                  : Detected + Mode;
            // A hot phone steps down before it slows itself; the battery saver stays low.
            if (mobile && ThermalGuard && HeatLevel >= 2) t -= HeatLevel - 1;
            if (mobile && BatterySaver) t = Mathf.Min(t, 1);
            return Mathf.Clamp(t, 0, 3);
        }
    }

    public static string[] TierNames { get { return Custom ? customNames : tierNames; } }

    // ------------------------------------------------------------------ what the tier gives

    /// <summary>Effects level: 0 minimal, 1 reduced, 2 full.</summary>
    public static int Level
    {
        get
        {
            int l = Custom ? (CFx < 0.4f ? 0 : CFx < 0.75f ? 1 : 2) : Mathf.Min(2, Tier);
            if (Boost || Potato) l--;
            return Mathf.Clamp(l, 0, 2);
        }
    }

    /// <summary>The custom profile's effects control, 0.2..1.</summary>
    public static float CFx { get { return Mathf.Clamp(Adv("fx", 0.7f), 0.2f, 1f); } }

    static readonly float[] fxByTier = { 0.45f, 0.65f, 0.85f, 1f };

    /// <summary>Share of particles and debris drawn, 0.2..1.</summary>
    public static float FxScale
    {
        get
        {
            float f = Custom ? CFx : fxByTier[Tier];
            if (Boost) f *= 0.6f;
            if (Potato) f *= 0.7f;
            return Mathf.Clamp(f, 0.2f, 1f);
        }
    }

    /// <summary>The number of effects alive at once, from the level's own budget.</summary>
    public static int FxBudget(int n)
    {
        float k = Custom ? CFx : Boost ? 0.7f : 1f;
        return Mathf.Max(4, Mathf.RoundToInt(n * k));
    }

    /// <summary>Glow, contrast and vignette: PC only, on the best tier or as set by hand.</summary>
    public static bool PostWanted
    {
        get
        {
            if (mobile) return false;
            return Custom ? Adv("post", 0f) >= 0.5f : Tier >= 3 && !Boost;
        }
    }

    /// <summary>The screen in pixels that is not under a notch or rounded corner.</summary>
    public static Rect SafeArea { get { return Screen.safeArea; } }

    /// <summary>The screen's refresh rate (Hz), 60 when unknown.</summary>
    public static int ScreenHz
    {
        get { int hz = Screen.currentResolution.refreshRate; return hz > 0 ? hz : 60; }
    }

    /// <summary>The frame rate aimed at: the set cap, else the screen's rate.</summary>
    public static int TargetFps()
    {
        int f = Application.targetFrameRate;
        return f > 0 ? f : ScreenHz;
    }

    // ------------------------------------------------------------------ applying

    static readonly float[] viewPc = { 180f, 300f, 500f, 800f }, viewPhone = { 120f, 180f, 260f, 400f };
    static readonly float[] shadowPc = { 35f, 60f, 100f, 150f }, shadowPhone = { 0f, 15f, 30f, 50f };
    static readonly float[] lodBy = { 0.4f, 0.7f, 1f, 1.5f };
    static readonly int[] lightsPc = { 2, 3, 4, 6 }, lightsPhone = { 1, 1, 2, 3 };
    static readonly float[] resBy = { 0.6f, 0.7f, 0.8f, 0.9f };

    // What Apply last gave the engine, so the monitor can put it back when something else changes it.
    static float appliedView = -1f, appliedShadow = -1f;
    static int appliedFps = -1;
    static float dynScale = 1f;

    /// <summary>Share of the native resolution drawn (phones).</summary>
    public static float RenderScaleNow { get; private set; } = 1f;

    /// <summary>Puts the profile on the engine now, and again next frame after the settings' own apply.</summary>
    public static void Reapply()
    {
        Apply();
        pending = true;
    }

    static bool pending;

    static void Apply()
    {
        int t = Tier;
        bool custom = Custom, boost = Boost, potato = Potato, saver = mobile && BatterySaver;

        float view = custom ? Adv("view", 300f) : (mobile ? viewPhone : viewPc)[t];
        if (potato) view = Mathf.Min(view, 150f);
        appliedView = Mathf.Max(60f, view);
        Camera cam = Camera.main;
        if (cam) cam.farClipPlane = appliedView;

        float shadow = custom ? Adv("shadow", 15f) : (mobile ? shadowPhone : shadowPc)[t];
        if (boost) shadow = mobile ? 0f : shadow * 0.5f;
        if (potato || saver) shadow = 0f;
        appliedShadow = shadow;
        QualitySettings.shadowDistance = shadow;
        QualitySettings.shadows = shadow < 1f ? ShadowQuality.Disable
            : (custom ? Adv("shadowq", 0f) >= 0.5f : t >= 2) ? ShadowQuality.All : ShadowQuality.HardOnly;

        QualitySettings.lodBias = custom ? Adv("lod", 0.7f) : lodBy[t];
        QualitySettings.skinWeights = (custom ? Adv("chars", mobile ? 0f : 1f) >= 0.5f : t >= 2 && !boost) ? SkinWeights.FourBones : SkinWeights.TwoBones;
        QualitySettings.masterTextureLimit = custom ? Mathf.Clamp(Mathf.RoundToInt(Adv("tex", 0f)), 0, 2) : mobile && t == 0 ? 1 : 0;
        int aa = custom ? Mathf.RoundToInt(Adv("aa", 0f)) : t >= 3 ? (mobile ? 2 : 4) : t == 2 && !mobile ? 2 : 0;
        QualitySettings.antiAliasing = boost ? 0 : aa >= 3 ? 4 : aa >= 1 ? 2 : 0;
        QualitySettings.anisotropicFiltering = (custom ? Adv("aniso", mobile ? 0f : 1f) >= 0.5f : t >= 2) ? AnisotropicFiltering.Enable : AnisotropicFiltering.Disable;
        QualitySettings.pixelLightCount = custom ? Mathf.Clamp(Mathf.RoundToInt(Adv("lights", mobile ? 1f : 4f)), 1, 8) : (mobile ? lightsPhone : lightsPc)[t];
        if (custom) WEPrefs.BodiesKept = Mathf.Clamp(Mathf.RoundToInt(Adv("bodies", 12f)), 4, 24);

        // The battery saver holds 30 frames a second; otherwise the frame cap is the settings' own.
        appliedFps = saver ? 30 : -1;
        if (saver) Application.targetFrameRate = 30;

        if (mobile)
        {
            float res = custom ? Adv("res", 0.75f) : resBy[t];
            if (boost) res *= 0.85f;
            if (saver) res *= 0.85f;
            Scale(Mathf.Clamp(res * (DynamicRes ? dynScale : 1f), 0.35f, 1f));
        }
    }

    // Draws fewer pixels than the screen has; the picture is scaled up to the screen, whose size
    // (and so the interface) stays as it is.
    static void Scale(float s)
    {
        RenderScaleNow = s;
        Camera cam = Camera.main;
        if (cam) cam.allowDynamicResolution = true;
        ScalableBufferManager.ResizeBuffers(s, s);
    }

    // ------------------------------------------------------------------ monitor

    public static float FpsAvg { get; private set; } = 60f;
    /// <summary>The average rate of the slowest 1% of recent frames.</summary>
    public static float Fps1Low { get; private set; } = 60f;
    /// <summary>Main-thread and graphics time of a frame (ms); 0 when not measured.</summary>
    public static float CpuMs { get; private set; }
    public static float GpuMs { get; private set; }
    /// <summary>The phone's battery temperature (°C), 0 when it cannot be read.</summary>
    public static float BatteryTemp { get; private set; }
    /// <summary>0 cool, 1 warm, 2 hot, 3 very hot (from the battery temperature).</summary>
    public static int HeatLevel { get; private set; }

    const int Frames = 240;
    static readonly float[] dts = new float[Frames];
    static int dtCount, dtAt;
    static float slowFor, fastFor, lowFor, highFor;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (runner) return;
        var go = new GameObject("DordaLin performance");
        UnityEngine.Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<Runner>();
        if (!Application.isBatchMode) go.AddComponent<WEPerfHud>();
        Reapply();
    }

    static Runner runner;

    static void Measure(float dt)
    {
        if (dt <= 0f) return;
        dts[dtAt] = dt; dtAt = (dtAt + 1) % Frames; if (dtCount < Frames) dtCount++;
    }

    static void Summarise()
    {
        if (dtCount == 0) return;
        // Average over the last second or so of frames.
        float sum = 0f; int n = 0;
        for (int i = 0; i < dtCount && sum < 1f; i++) { sum += dts[(dtAt - 1 - i + Frames) % Frames]; n++; }
        FpsAvg = sum > 0f ? n / sum : FpsAvg;
        // The slowest 1% (at least one frame) of the whole window.
        var sorted = new float[dtCount];
        Array.Copy(dts, sorted, dtCount);
        Array.Sort(sorted);
        int k = Mathf.Max(1, dtCount / 100); float slow = 0f;
        for (int i = 0; i < k; i++) slow += sorted[dtCount - 1 - i];
        Fps1Low = slow > 0f ? k / slow : FpsAvg;
    }

    // Battery temperature, in tenths of a degree, as Android reports it.
    static void ReadHeat()
    {
        if (!mobile) return;
        float temp = 0f;
        try
        {
            const string f = "/sys/class/power_supply/battery/temp";
            if (File.Exists(f) && float.TryParse(File.ReadAllText(f).Trim(), out float raw)) temp = raw / 10f;
        }
        catch { }
        BatteryTemp = temp;
        HeatLevel = temp >= 44f ? 3 : temp >= 41f ? 2 : temp >= 38f ? 1 : 0;
    }

    // AUTO learns: a long stretch well below the aimed rate takes a tier off; a long stretch
    // well above gives one back. Dynamic resolution answers faster, a step at a time.
    static void Adapt(float dt)
    {
        float target = TargetFps();
        bool battle = WEBattle.Instance;
        if (Gfx == 0 && battle)
        {
            slowFor = FpsAvg < target * 0.75f ? slowFor + dt : 0f;
            fastFor = FpsAvg > target * 1.1f && Mode < 0 ? fastFor + dt : 0f;
            if (slowFor > 20f && Detected + Mode > 0)
            {
                Mode = Mode - 1; Reapply();
                Debug.Log("[WE] performance : palier abaissé à " + tierNames[Tier] + " (" + Mathf.RoundToInt(FpsAvg) + " FPS)");
            }
            else if (fastFor > 90f)
            {
                Mode = Mode + 1; Reapply();
                Debug.Log("[WE] performance : palier relevé à " + tierNames[Tier]);
            }
        }
        if (mobile && DynamicRes)
        {
            lowFor = FpsAvg < target * 0.85f ? lowFor + dt : 0f;
            highFor = FpsAvg > target * 0.97f ? highFor + dt : 0f;
            if (lowFor > 2f && dynScale > 0.7f) { dynScale = Mathf.Max(0.7f, dynScale - 0.05f); lowFor = 0f; Apply(); }
            else if (highFor > 5f && dynScale < 1f) { dynScale = Mathf.Min(1f, dynScale + 0.05f); highFor = 0f; Apply(); }
        }
        else dynScale = 1f;
    }

    [DefaultExecutionOrder(-32000)]
    class Runner : MonoBehaviour
    {
        readonly Stopwatch cpu = new Stopwatch();
        readonly FrameTiming[] timing = new FrameTiming[1];
        float nextSum, nextCheck, nextHeat;
        int heat = -1;

        void Awake() { StartCoroutine(EndOfFrame()); }

        void Update()
        {
            cpu.Restart();
            Measure(Time.unscaledDeltaTime);
            float now = Time.unscaledTime;
            if (pending) { pending = false; Apply(); }
            if (now >= nextSum)
            {
                nextSum = now + 0.5f;
                Summarise();
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, timing) > 0)
                {
                    if (timing[0].cpuFrameTime > 0) CpuMs = (float)timing[0].cpuFrameTime;
                    GpuMs = (float)timing[0].gpuFrameTime;
                }
                Adapt(0.5f);
            }
            if (now >= nextHeat)
            {
                nextHeat = now + 10f;
                ReadHeat();
                // The tier follows the heat when the thermal guard is on.
                if (HeatLevel != heat) { if (heat >= 0 && ThermalGuard) Reapply(); heat = HeatLevel; }
            }
            if (now >= nextCheck)
            {
                nextCheck = now + 1f;
                // The profile stays: a camera made since, or another setting written over it, gets it again.
                Camera cam = Camera.main;
                if ((cam && appliedView > 0f && !Mathf.Approximately(cam.farClipPlane, appliedView))
                    || (appliedShadow >= 0f && !Mathf.Approximately(QualitySettings.shadowDistance, appliedShadow))
                    || (appliedFps > 0 && Application.targetFrameRate != appliedFps))
                    Apply();
            }
        }

        IEnumerator EndOfFrame()
        {
            var eof = new WaitForEndOfFrame();
            while (true)
            {
                yield return eof;
                // Without the engine's own timing, the main thread's time from the first script
                // to the end of the frame.
                if (cpu.IsRunning)
                {
                    float ms = (float)cpu.Elapsed.TotalMilliseconds;
                    if (FrameTimingManager.GetLatestTimings(1, timing) == 0) CpuMs = CpuMs <= 0f ? ms : Mathf.Lerp(CpuMs, ms, 0.1f);
                    cpu.Stop();
                }
            }
        }
    }
}
