// Stand-in for FiresCore.Async.MainThreadDispatcher (FiresUnifiedCore): any thread queues work,
// the FiresUnifiedCore plugin's Update runs it on the main thread, once per frame.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FiresCore.Async
{
    public static class MainThreadDispatcher
    {
        private static readonly ConcurrentQueue<Action> s_Queue = new ConcurrentQueue<Action>();
        private static int s_MainThreadId = -1;

        /// <summary>Actions waiting for the next frame.</summary>
        public static int PendingCount => s_Queue.Count;

        /// <summary>True on the thread that runs the frame loop (known once the plugin has woken).</summary>
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == s_MainThreadId;

        /// <summary>Queues an action for the main thread; safe from any thread. Null is ignored.</summary>
        public static void Enqueue(Action action)
        {
            if (action == null) return;
            s_Queue.Enqueue(action);
        }

        internal static void MarkMainThread()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>Runs what was queued before this call (work queued meanwhile waits for the next
        /// frame). An action that throws is logged and the rest still run.</summary>
        public static void RunPending()
        {
            int count = s_Queue.Count;
            for (int i = 0; i < count && s_Queue.TryDequeue(out Action action); i++)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[FiresCore] main-thread action failed: " + e);
                }
            }
        }
    }
}
