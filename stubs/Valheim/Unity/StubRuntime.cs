// Stand-in for Unity's player loop (not a Unity type): StubRuntime.Frame() runs one frame on the
// calling thread (Start/Update of live active behaviours, coroutine steps, pending Destroy);
// StubRuntime.Reset() destroys everything immediately.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Keeps locked lists of game objects, behaviours, coroutines and pending destroys. Frame
    /// copies each list under the lock and works on the copy, so a behaviour added during a frame
    /// gets no Update or LateUpdate until the next frame. Each frame calls Update, steps every
    /// coroutine once, calls LateUpdate and then destroys whatever is due. Reset destroys root
    /// objects first, then all the others, and clears every list.
    /// </summary>
    public static class StubRuntime
    {
        private struct PendingDestroy
        {
            public Object Target;
            public float Time;
        }

        private static readonly object s_Lock = new object();
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<PendingDestroy> s_PendingDestroy = new List<PendingDestroy>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_MessageCache = new Dictionary<(Type, string), MethodInfo>();

        // The thread that last ran Frame().
        public static Thread MainThread { get; private set; }

        // Set by Application.Quit().
        public static bool QuitRequested { get; set; }

        public static void Frame()
        {
            MainThread = Thread.CurrentThread;
            Time.BeginFrame();

            MonoBehaviour[] behaviours;
            lock (s_Lock)
            {
                behaviours = s_Behaviours.ToArray();
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                if (!mb.isActiveAndEnabled)
                {
                    continue;
                }
                try
                {
                    // Start runs just before this behaviour's own first Update in the same pass,
                    // so an earlier behaviour can run Update before a later one's Start. Unity
                    // runs all pending Start calls before any Update in the frame.
                    if (!mb.m_Started)
                    {
                        mb.m_Started = true;
                        SendMessageUnguarded(mb, "Start");
                        if (!mb.isActiveAndEnabled)
                        {
                            continue;
                        }
                    }
                    SendMessageUnguarded(mb, "Update");
                }
                catch (Exception e)
                {
                    Debug.LogException(UnwrapInvocation(e));
                }
            }

            Coroutine[] coroutines;
            lock (s_Lock)
            {
                coroutines = s_Coroutines.ToArray();
            }
            foreach (Coroutine co in coroutines)
            {
                co.Step();
            }

            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.isActiveAndEnabled)
                {
                    SendMessage(mb, "LateUpdate");
                }
            }

            RunPendingDestroys(false);
        }

        public static void Reset()
        {
            RunPendingDestroys(true);
            GameObject[] all;
            lock (s_Lock)
            {
                all = s_GameObjects.ToArray();
            }
            foreach (GameObject go in all)
            {
                if (!go.m_Destroyed && ReferenceEquals(go.transform.parent, null))
                {
                    go.DestroyNow();
                }
            }
            foreach (GameObject go in all)
            {
                go.DestroyNow();
            }
            lock (s_Lock)
            {
                s_GameObjects.Clear();
                s_Behaviours.Clear();
                s_Coroutines.Clear();
                s_PendingDestroy.Clear();
            }
            QuitRequested = false;
        }

        private static void RunPendingDestroys(bool all)
        {
            List<Object> due = new List<Object>();
            float now = Time.time;
            lock (s_Lock)
            {
                for (int i = 0; i < s_PendingDestroy.Count; i++)
                {
                    if (all || s_PendingDestroy[i].Time <= now)
                    {
                        due.Add(s_PendingDestroy[i].Target);
                        s_PendingDestroy.RemoveAt(i);
                        i--;
                    }
                }
            }
            foreach (Object o in due)
            {
                try
                {
                    o.DestroyNow();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (s_Lock)
            {
                s_PendingDestroy.Add(new PendingDestroy { Target = obj, Time = Time.time + Math.Max(0f, delay) });
            }
        }

        internal static void RegisterGameObject(GameObject go)
        {
            lock (s_Lock)
            {
                s_GameObjects.Add(go);
            }
        }

        internal static void UnregisterGameObject(GameObject go)
        {
            lock (s_Lock)
            {
                s_GameObjects.Remove(go);
            }
        }

        internal static GameObject[] LiveGameObjects()
        {
            lock (s_Lock)
            {
                return s_GameObjects.ToArray();
            }
        }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            lock (s_Lock)
            {
                s_Behaviours.Add(mb);
            }
        }

        internal static void UnregisterBehaviour(MonoBehaviour mb)
        {
            lock (s_Lock)
            {
                s_Behaviours.Remove(mb);
            }
        }

        internal static void RegisterCoroutine(Coroutine co)
        {
            lock (s_Lock)
            {
                s_Coroutines.Add(co);
            }
        }

        internal static void UnregisterCoroutine(Coroutine co)
        {
            lock (s_Lock)
            {
                s_Coroutines.Remove(co);
            }
        }

        // Calls a parameterless message method (any visibility, declared anywhere below MonoBehaviour);
        // an exception is logged, as Unity does.
        internal static void SendMessage(MonoBehaviour target, string method)
        {
            try
            {
                SendMessageUnguarded(target, method);
            }
            catch (Exception e)
            {
                Debug.LogException(UnwrapInvocation(e));
            }
        }

        private static void SendMessageUnguarded(MonoBehaviour target, string method)
        {
            MethodInfo mi = FindMessage(target.GetType(), method);
            if (mi != null)
            {
                mi.Invoke(target, null);
            }
        }

        private static MethodInfo FindMessage(Type type, string method)
        {
            lock (s_MessageCache)
            {
                MethodInfo mi;
                if (s_MessageCache.TryGetValue((type, method), out mi))
                {
                    return mi;
                }
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (mi != null)
                    {
                        break;
                    }
                }
                s_MessageCache[(type, method)] = mi;
                return mi;
            }
        }

        private static Exception UnwrapInvocation(Exception e)
        {
            return e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
        }
    }
}
