// Stand-in for the engine's Debug: writes log lines to the console and raises Application.logMessageReceived(Threaded).
using System;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public static class Debug
    {
        static readonly object consoleGate = new object();
        internal static int mainThreadId = Thread.CurrentThread.ManagedThreadId;

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }

        public static void LogException(Exception exception) { LogException(exception, null); }

        public static void LogException(Exception exception, Object context)
        {
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        /// <summary>
        /// This check runs in every build of this stub; Unity marks Debug.Assert as conditional on
        /// UNITY_ASSERTIONS, so calls are compiled out where that symbol is not defined.
        /// </summary>
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }

        // No debugger to pause in the player.
        public static void Break() { }

        // Lines are drawn only in an editor scene view; there is none.
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }

        static void Write(LogType type, object message)
        {
            // Log and warning entries get an empty stack trace in this stub; by default Unity
            // passes a script stack trace for them as well.
            string stackTrace = type == LogType.Log || type == LogType.Warning ? "" : new StackTrace(2, true).ToString();
            Emit(type, message == null ? "Null" : message.ToString(), stackTrace);
        }

        static void Emit(LogType type, string text, string stackTrace)
        {
            lock (consoleGate)
            {
                if (type == LogType.Log)
                    Console.Out.WriteLine(text);
                else
                    Console.Error.WriteLine(type + ": " + text + (type == LogType.Exception && stackTrace.Length > 0 ? Environment.NewLine + stackTrace : ""));
            }
            Application.RaiseLog(text, stackTrace, type, Thread.CurrentThread.ManagedThreadId == mainThreadId);
        }
    }
}
