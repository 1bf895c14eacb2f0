// Stand-in for UnityEngine.Application (Unity engine): a desktop player, or Android with
// -platform android; data folders in the run's data folder.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor, WebGLPlayer }
    public enum ThreadPriority { Low, BelowNormal, Normal, High }

    public static class Application
    {
        internal static string DataFolder = Path.GetFullPath(".player");
        internal static string ProjectFolder = Directory.GetCurrentDirectory();
        internal static bool BatchMode;
        internal static RuntimePlatform Platform = RuntimePlatform.LinuxPlayer;

        public static bool isBatchMode => BatchMode;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => Platform == RuntimePlatform.Android || Platform == RuntimePlatform.IPhonePlayer;
        public static RuntimePlatform platform => Platform;
        public static string version => "0.0.3";
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        static string Sub(string name) { var p = Path.Combine(DataFolder, name); Directory.CreateDirectory(p); return p; }
        public static string persistentDataPath => Sub("persistent");
        public static string temporaryCachePath => Sub("cache");
        /// <summary>
        /// Project's Assets folder, as in the Unity Editor; a Unity player returns its own data
        /// folder.
        /// </summary>
        public static string dataPath => Path.Combine(ProjectFolder, "Assets");

        public static void Quit() => Engine.Quit();
        public static void OpenURL(string url) => Console.Out.WriteLine("[open url] " + url);
    }
}
