// Stand-in for the Unity engine's Screen, Cursor, SystemInfo and QualitySettings: the state the
// game sets and reads back; the screen is 1280x720 unless the player is told otherwise.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum SkinWeights { None, OneBone, TwoBones, FourBones, Unlimited }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public struct Resolution { public int width, height, refreshRate; }
    public struct FrameTiming { public double cpuFrameTime, gpuFrameTime; }

    // Frame timing statistics are not collected by this player: no timings are ever ready.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    // Nothing is drawn by this player, so the render scale the game asks for changes nothing.
    public static class ScalableBufferManager
    {
        public static void ResizeBuffers(float widthScale, float heightScale) { }
    }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Screen
    {
        internal static int W = 1280, H = 720;
        public static int width => W;
        public static int height => H;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        /// <summary>
        /// The size changes at once and fullscreenMode is ignored; Unity applies a resolution
        /// change when the current frame ends and keeps the mode in Screen.fullScreenMode.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { W = width; H = height; }
        public static Rect safeArea => new Rect(0f, 0f, W, H);
        /// <summary>
        /// The refresh rate is fixed at 60 here, where Unity reports the display's own rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = W, height = H, refreshRate = 60 };
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.W;
        public int systemHeight => Screen.H;
    }

    public static class ColorUtility
    {
        static string Hex(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");
        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        internal static Texture2D texture;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; }
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
        public static bool supportsGyroscope => false;
        public static int processorCount => System.Environment.ProcessorCount;
        public static int systemMemorySize => (int)(System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>
        /// On mobile a fixed Android string is returned here, not the device's real system as in
        /// Unity.
        /// </summary>
        public static string operatingSystem => Application.isMobilePlatform ? "Android OS 13 / API-33" : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public static class QualitySettings
    {
        static int level = 3;
        /// <summary>
        /// Six fixed level names, where Unity takes them from the project's quality settings.
        /// </summary>
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float lodBias { get; set; } = 1f;
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
        public static int masterTextureLimit { get; set; }
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int pixelLightCount { get; set; } = 4;
    }
}
