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
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) { Errors++; Write(LogType.Error, message?.ToString() ?? "Null"); }
        public static void LogException(Exception exception) { Exceptions++; Write(LogType.Exception, exception?.ToString()); }
        /// <summary>
        /// The context argument is ignored here. In Unity it links the log entry to that object.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
