// Stand-in for Unity's coroutine machinery (UnityEngine.Coroutine, YieldInstruction, WaitForSeconds,
// WaitForSecondsRealtime, CustomYieldInstruction, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private int m_WaitFrame = -1;
        private bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            Root = routine;
            m_Stack.Push(routine);
        }

        internal IEnumerator Root { get; private set; }

        internal bool IsDone
        {
            get { return m_Done; }
        }

        // Advances the coroutine as far as it can go this frame.
        internal void Step()
        {
            if (m_Done)
            {
                return;
            }
            if (m_Owner.m_Destroyed || !m_Owner.gameObject.activeInHierarchy)
            {
                Stop();
                return;
            }
            while (!m_Done)
            {
                if (!WaitOver())
                {
                    return;
                }
                m_Wait = null;
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_Done)
                {
                    // Stopped from inside its own body.
                    return;
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    DisposeQuietly(top);
                    if (m_Stack.Count == 0)
                    {
                        Finish();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator && !(current is CustomYieldInstruction))
                {
                    // A nested routine runs to completion before the outer one continues.
                    m_Stack.Push((IEnumerator)current);
                    continue;
                }
                m_Wait = current;
                m_WaitFrame = Time.frameCount;
                if (current == null)
                {
                    return;
                }
            }
        }

        private bool WaitOver()
        {
            object w = m_Wait;
            if (w == null)
            {
                return m_WaitFrame < 0 || Time.frameCount > m_WaitFrame;
            }
            if (w is CustomYieldInstruction)
            {
                return !((CustomYieldInstruction)w).keepWaiting;
            }
            if (w is WaitForSeconds)
            {
                return ((WaitForSeconds)w).Elapsed();
            }
            if (w is Coroutine)
            {
                return ((Coroutine)w).m_Done;
            }
            if (w is AsyncOperation)
            {
                return ((AsyncOperation)w).isDone;
            }
            // Any other yielded value waits one frame, as in Unity.
            return Time.frameCount > m_WaitFrame;
        }

        // Ends the coroutine; every enumerator still on the stack is disposed so its finally blocks run.
        internal void Stop()
        {
            if (m_Done)
            {
                return;
            }
            m_Done = true;
            while (m_Stack.Count > 0)
            {
                DisposeQuietly(m_Stack.Pop());
            }
            Finish();
        }

        private void Finish()
        {
            m_Done = true;
            m_Wait = null;
            m_Owner.m_Coroutines.Remove(this);
            StubRuntime.UnregisterCoroutine(this);
        }

        private static void DisposeQuietly(IEnumerator e)
        {
            IDisposable d = e as IDisposable;
            if (d == null)
            {
                return;
            }
            try
            {
                d.Dispose();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }

    /// <summary>
    /// Unlike Unity's CustomYieldInstruction, this one does not implement IEnumerator, so it has no
    /// MoveNext or Current, and a coroutine can only wait on it through keepWaiting.
    /// </summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f)
                {
                    m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                }
                bool waiting = Time.realtimeSinceStartup < m_WaitUntil;
                if (!waiting)
                {
                    // Unity resets it so the instance can be yielded again.
                    m_WaitUntil = -1f;
                }
                return waiting;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        private readonly float m_Seconds;
        private float m_Until = -1f;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }

        internal bool Elapsed()
        {
            if (m_Until < 0f)
            {
                m_Until = Time.time + m_Seconds;
            }
            if (Time.time < m_Until)
            {
                return false;
            }
            m_Until = -1f;
            return true;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone
        {
            // This always reports true, so yielding an AsyncOperation never delays a coroutine
            // here; Unity's isDone stays false until the operation has finished.
            get { return true; }
        }
    }
}
