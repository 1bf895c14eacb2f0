// Stand-in for UnityEngine.Time (Unity engine): simulated time, 1/60 s a frame, so a run repeats.
namespace UnityEngine
{
    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;
        static float scaledTime, unscaled, scaledDelta, fixedT;
        static bool inFixed;
        static int frames;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => inFixed ? fixedT : scaledTime;
        public static float deltaTime => inFixed ? fixedDeltaTime : scaledDelta;
        public static float unscaledTime => unscaled;
        /// <summary>
        /// This is always one simulated frame, 1/60 s, whereas Unity measures the real time since
        /// the last frame.
        /// </summary>
        public static float unscaledDeltaTime => FrameSeconds;
        public static float fixedTime => fixedT;
        public static bool inFixedTimeStep => inFixed;
        public static int frameCount => frames;
        public static float realtimeSinceStartup => unscaled;
        public static float timeSinceLevelLoad => scaledTime - levelLoadTime;
        internal static float levelLoadTime;

        internal static void BeginFrame()
        {
            frames++;
            unscaled += FrameSeconds;
            scaledDelta = FrameSeconds * timeScale;
            scaledTime += scaledDelta;
        }
        internal static void BeginFixed() { fixedT += fixedDeltaTime; inFixed = true; }
        internal static void EndFixed() { inFixed = false; }
    }
}
