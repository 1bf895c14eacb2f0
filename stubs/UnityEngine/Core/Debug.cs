// Stand-in for UnityEngine.Debug (Unity engine): each log call prints one line to standard output.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // The player counts exceptions and errors that reach the log.
        internal static int Exceptions, Errors;
        internal static Action<LogType, string> Listener;
        internal static bool Quiet;

        static void Write(LogType type, string text)
        {
            Listener?.Invoke(type, text);
            if (Quiet) return;
            string tag = type switch { LogType.Warning => "[warning] ", LogType.Error => "[error] ", LogType.Exception => "[exception] ", LogType.Assert => "[assert] ", _ => "" };
            Console.Out.WriteLine(tag + (text ?? "").Replace("\r", "").Replace("\n", "\n    "));
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) { Errors++; Write(LogType.Error, message?.ToString() ?? "Null"); }
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) { Exceptions++; Write(LogType.Exception, exception?.ToString()); }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
        public static bool isDebugBuild => false;
    }
}
