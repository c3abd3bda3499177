/*
 * Runs queued actions in order on one lazily started background thread, fed by an unbounded
 * blocking queue. Enqueue starts the thread on first use and adds jobs. Drain adds a marker job
 * and waits up to ten seconds for it to run. Run catches and logs exceptions so that one failing
 * job does not stop the loop. If adding a job throws InvalidOperationException, Enqueue runs it on
 * the caller's thread instead.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using FiresCore.Async;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DordeBex.ClientLogRelay
{
    // Runs relayed-log jobs one after another on a single background thread.
    internal static class ClientLogRelayWorker
    {
        private const int DrainTimeoutMs = 10000;
        private const string ThreadName = "DordeBex.ClientLogRelay";

        /// <summary>
        /// The queue is shared by Enqueue, Drain and Loop, and jobs leave it in the order they were
        /// added.
        /// </summary>
        private static readonly BlockingCollection<Action> _jobs = new BlockingCollection<Action>();
        private static readonly object _startLock = new object();
        private static Thread _thread;
        private static int _queued;
        private static bool _prepared;

        internal static bool OnWorkerThread
        {
            get { return _thread != null && Thread.CurrentThread == _thread; }
        }

        // Queues one empty job on the main-thread dispatcher, once per session.
        internal static void Prepare()
        {
            if (_prepared) return;
            _prepared = true;
            MainThreadDispatcher.Enqueue(delegate { });
        }

        internal static void Enqueue(Action job)
        {
            if (job == null) return;
            EnsureThread();
            // This counter includes jobs that end up running inline, and Drain only uses it in its
            // log line.
            Interlocked.Increment(ref _queued);
            try { _jobs.Add(job); }
            catch (InvalidOperationException) { Run(job); }
        }

        // Waits, up to the timeout, for the worker to finish every job queued so far.
        internal static void Drain()
        {
            // If no job was ever enqueued, the thread does not exist and there is nothing to wait
            // for.
            if (_thread == null) return;
            var timer = Stopwatch.StartNew();
            var done = new ManualResetEventSlim(false);
            // With a single consumer and FIFO order, the marker is set only after every job added
            // before it has run. The marker is not counted in _queued.
            try { _jobs.Add(delegate { done.Set(); }); }
            catch (InvalidOperationException) { return; }
            if (done.Wait(DrainTimeoutMs))
            {
                Debug.Log("[ClientLogRelay] shutdown: relayed-log queue drained in " + timer.ElapsedMilliseconds + " ms (" + _queued + " job(s) this session).");
            }
            else
            {
                // 10000 / 1000 prints as 10 s.
                Debug.LogWarning("[ClientLogRelay] relayed logs still writing after " + (DrainTimeoutMs / 1000) + " s at shutdown.");
            }
        }

        private static void EnsureThread()
        {
            // The lock stops two concurrent first Enqueue calls from each starting a thread.
            lock (_startLock)
            {
                if (_thread != null) return;
                // As a background thread, it does not keep the process alive at exit.
                _thread = new Thread(Loop) { IsBackground = true, Name = ThreadName };
                _thread.Start();
            }
        }

        private static void Loop()
        {
            // The loop blocks while the queue is empty instead of spinning.
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                Run(job);
            }
        }

        private static void Run(Action job)
        {
            try { job(); }
            catch (Exception ex) { FiresLogger.LogWarning("[ClientLogRelay] background job failed: " + ex.Message); }
        }
    }
}
