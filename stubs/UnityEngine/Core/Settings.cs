// Stand-in for the Unity engine's Screen, Cursor, SystemInfo and QualitySettings: the state the
// game sets and reads back; the screen is 1280x720 unless the player is told otherwise.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Screen
    {
        internal static int W = 1280, H = 720;
        public static int width => W;
        public static int height => H;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { W = width; H = height; fullScreenMode = fullscreenMode; }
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
    }

    public static class QualitySettings
    {
        static int level = 3;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
    }
}
