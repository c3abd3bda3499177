// Stand-in for Unity's UnityEngine.Time: real seconds from a Stopwatch started when the type loads.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static float s_LastFrameTime;
        private static float s_DeltaTime;
        private static int s_FrameCount;

        public static float realtimeSinceStartup
        {
            get { return (float)s_Clock.Elapsed.TotalSeconds; }
        }

        public static float unscaledTime
        {
            get { return realtimeSinceStartup; }
        }

        /// <summary>
        /// Reads the stopwatch on each call, unlike Unity, whose time stays fixed within a frame.
        /// </summary>
        public static float time
        {
            get { return realtimeSinceStartup; }
        }

        public static float deltaTime
        {
            get { return s_DeltaTime; }
        }

        public static int frameCount
        {
            get { return s_FrameCount; }
        }

        internal static void BeginFrame()
        {
            float now = realtimeSinceStartup;
            s_DeltaTime = s_FrameCount == 0 ? 0f : now - s_LastFrameTime;
            s_LastFrameTime = now;
            s_FrameCount++;
        }
    }
}
