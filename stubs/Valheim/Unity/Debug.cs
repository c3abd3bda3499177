// Stand-in for Unity's UnityEngine.Debug: messages go to the BepInEx log through a ManualLogSource
// named "Unity Log", as BepInEx's Unity log listener does.
using System;
using BepInEx.Logging;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly ManualLogSource s_Log = new ManualLogSource("Unity Log");

        public static void Log(object message)
        {
            s_Log.LogMessage(message);
        }

        /// <summary>
        /// The context object is ignored; in Unity it only links the message to that object in the
        /// Editor, without changing the text.
        /// </summary>
        public static void Log(object message, Object context)
        {
            s_Log.LogMessage(message);
        }

        public static void LogWarning(object message)
        {
            s_Log.LogWarning(message);
        }

        public static void LogWarning(object message, Object context)
        {
            s_Log.LogWarning(message);
        }

        public static void LogError(object message)
        {
            s_Log.LogError(message);
        }

        public static void LogError(object message, Object context)
        {
            s_Log.LogError(message);
        }

        public static void LogException(Exception exception)
        {
            s_Log.LogError(exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            s_Log.LogError(exception);
        }
    }
}
