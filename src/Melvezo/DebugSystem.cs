/*
 * Static logging facade whose methods forward straight to GameSystem.Logger with
 * LogSource.DebugSystem; the Log, LogWarning, LogError and LogCritical families differ only in the
 * level they pass. Overloads without a channel pass Null.Value in its place. Overloads taking
 * arguments build the text with string.Format before logging, while the plain ones pass the text
 * unformatted. LogException forwards the exception object through a separate Logger overload that
 * takes no level. CrashScreenText bypasses the logger and goes to CrashScreen.Print.
 */
using System;
namespace Melvezo
{
	public class DebugSystem
	{
		/// <summary>
		/// The text is passed as is, so braces need no escaping here; Log("a {0}") records the
		/// literal text a {0}.
		/// </summary>
		public static void Log(string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, log);
		}
        /// <summary>
        /// For one or two arguments the compiler picks these fixed overloads over the params form,
        /// so no argument array is built; Log("hp {0}", 5) records hp 5.
        /// </summary>
        public static void Log(string log, object p1)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, string.Format(log, p1));
        }
        public static void Log(string log, object p1, object p2)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, string.Format(log, p1, p2));
        }
        /// <summary>
        /// Placeholders beyond the supplied arguments make string.Format throw a FormatException
        /// before anything reaches the logger, and the same holds for every formatted overload in
        /// this class.
        /// </summary>
        public static void Log(string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, string.Format(log, p));
        }
        /// <summary>
        /// The channel object is handed through untouched as the logger's channel argument, in the
        /// position where the channel-less overloads pass Null.Value.
        /// </summary>
        public static void Log(object channel, string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, channel, log);
        }
        public static void Log(object channel, string log, object p1)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, channel, string.Format(log, p1));
        }
        public static void Log(object channel, string log, object p1, object p2)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, channel, string.Format(log, p1, p2));
        }
        public static void Log(object channel, string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Info, channel, string.Format(log, p));
        }

        /// <summary>
        /// Same overload set and formatting rules as Log, but every call carries LogLevel.Warning.
        /// </summary>
        public static void LogWarning(string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, log);
        }
        public static void LogWarning(string log, object p1)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, string.Format(log, p1));
        }
        public static void LogWarning(string log, object p1, object p2)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, string.Format(log, p1, p2));
        }
        public static void LogWarning(string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, string.Format(log, p));
        }
        public static void LogWarning(object channel, string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, channel, log);
        }
        public static void LogWarning(object channel, string log, object p1)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, channel, string.Format(log, p1));
        }
        public static void LogWarning(object channel, string log, object p1, object p2)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, channel, string.Format(log, p1, p2));
        }
        public static void LogWarning(object channel, string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Warning, channel, string.Format(log, p));
        }

        /// <summary>
        /// LogError has no fixed one- or two-argument forms, so every formatted error goes through
        /// the params overload and builds an argument array.
        /// </summary>
        public static void LogError(string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Error, Null.Value, log);
        }
        public static void LogError(string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Error, Null.Value, string.Format(log, p));
        }
        public static void LogError(object channel, string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Error, channel, log);
        }
        public static void LogError(object channel, string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Error, channel, string.Format(log, p));
        }

        /// <summary>
        /// Critical-level set mirroring Log, including the fixed one- and two-argument overloads
        /// that LogError lacks.
        /// </summary>
        public static void LogCritical(string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, log);
        }
        public static void LogCritical(string log, object p1)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, string.Format(log, p1));
        }
        public static void LogCritical(string log, object p1, object p2)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, string.Format(log, p1, p2));
        }
        public static void LogCritical(string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, string.Format(log, p));
        }
        public static void LogCritical(object channel, string log)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, channel, log);
        }
        public static void LogCritical(object channel, string log, object p1)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, channel, string.Format(log, p1));
        }
        public static void LogCritical(object channel, string log, object p1, object p2)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, channel, string.Format(log, p1, p2));
        }
        public static void LogCritical(object channel, string log, params object[] p)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, LogLevel.Critical, channel, string.Format(log, p));
        }

        /// <summary>
        /// No level or message text is supplied; the exception object itself goes to the logger
        /// with Null.Value as the channel.
        /// </summary>
        public static void LogException(Exception e)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, Null.Value, e);
        }
        public static void LogException(object channel, Exception e)
        {
            GameSystem.Logger.Log(LogSource.DebugSystem, channel, e);
        }

        /// <summary>
        /// Calls CrashScreen.Print directly, so this text never passes through GameSystem.Logger
        /// and carries no level or channel.
        /// </summary>
        public static void CrashScreenText(string text)
        {
            CrashScreen.Print(text);
        }
	}
}
