// Stand-in for Unity (UnityEngine.Debug): log lines go to the console.
using System;

namespace UnityEngine
{
    public class Debug
    {
        public static void Log(object message) => Write("", message);

        /// <summary>
        /// The context is ignored here, whereas in Unity's editor it marks the object tied to the
        /// entry.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);

        public static void LogWarning(object message) => Write("[Warning] ", message);

        public static void LogWarning(object message, Object context) => Write("[Warning] ", message);

        public static void LogError(object message) => Write("[Error] ", message);

        public static void LogError(object message, Object context) => Write("[Error] ", message);

        public static void LogException(Exception exception) => Write("[Exception] ", exception);

        public static void LogException(Exception exception, Object context) => Write("[Exception] ", exception);

        private static void Write(string prefix, object message)
        {
            Console.WriteLine("[Unity] " + prefix + (message ?? "Null"));
        }
    }
}
