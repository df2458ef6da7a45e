// Stand-in for the Unity engine's Debug (UnityEngine): logs to the console (warnings and errors to stderr).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object LoggerLock = new object();

        /// <summary>In the stand-in only a lock target, as src uses it.</summary>
        public static object unityLogger
        {
            get { return LoggerLock; }
        }

        /// <summary>
        /// Always true here; in Unity it is true only in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild
        {
            get { return true; }
        }

        public static void Log(object message)
        {
            Write(Console.Out, null, message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(Console.Out, null, string.Format(format, args));
        }

        public static void LogWarning(object message)
        {
            Write(Console.Error, "Warning: ", message);
        }

        /// <summary>
        /// The context is ignored here; Unity uses it to link the message to an object in the
        /// editor.
        /// </summary>
        public static void LogWarning(object message, Object context)
        {
            Write(Console.Error, "Warning: ", message);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Write(Console.Error, "Warning: ", string.Format(format, args));
        }

        public static void LogError(object message)
        {
            Write(Console.Error, "Error: ", message);
        }

        public static void LogError(object message, Object context)
        {
            Write(Console.Error, "Error: ", message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Write(Console.Error, "Error: ", string.Format(format, args));
        }

        internal static void LogException(Exception exception)
        {
            Write(Console.Error, "Exception: ", exception);
        }

        private static void Write(System.IO.TextWriter writer, string prefix, object message)
        {
            lock (LoggerLock)
            {
                writer.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
            }
        }
    }
}
