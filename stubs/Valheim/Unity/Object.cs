// Stand-in for Unity's UnityEngine.Object (UnityEngine.CoreModule): names, Unity's "== null" for
// destroyed objects, deferred Destroy, DontDestroyOnLoad.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A destroyed Object compares equal to null through ==, != and the bool conversion. Destroy
    /// only queues it in StubRuntime, which destroys it at the end of a Frame once Time.time
    /// reaches its delay, while DestroyImmediate marks it at once.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_InstanceID = System.Threading.Interlocked.Increment(ref s_nextId);
        private string m_Name = "";

        internal bool m_Destroyed;

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        // Called by StubRuntime when the object is really destroyed (end of frame or Reset).
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
            {
                return;
            }
            StubRuntime.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is a single scene in the stand-in; nothing is unloaded.
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.m_Destroyed;
            bool yNull = ReferenceEquals(y, null) || y.m_Destroyed;
            if (xNull || yNull)
            {
                // Unity: a destroyed object compares equal to null, two different destroyed objects are not equal.
                if (xNull && yNull)
                {
                    return ReferenceEquals(x, null) || ReferenceEquals(y, null) || ReferenceEquals(x, y);
                }
                return false;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.m_Destroyed;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object))
            {
                return false;
            }
            return this == o;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }
}
