// Stand-in for Unity's UnityEngine.GameObject (UnityEngine.CoreModule): components, hierarchy through
// its Transform, activation, Find. Awake runs when a component is added to an active object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            m_Components.Add(t);
            StubRuntime.RegisterGameObject(this);
        }

        public GameObject(string name, params Type[] components)
            : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform
        {
            get { return (Transform)m_Components[0]; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf)
                {
                    return false;
                }
                Transform parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive)
            {
                OnHierarchyActiveChanged(nowActive);
            }
        }

        // Runs Awake/OnEnable on activation and OnDisable (+ stops coroutines) on deactivation,
        // for this object and the children whose own active flag is set.
        internal void OnHierarchyActiveChanged(bool nowActive)
        {
            foreach (Component c in m_Components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null)
                {
                    continue;
                }
                if (nowActive)
                {
                    mb.OnBecameActive();
                }
                else
                {
                    mb.OnBecameInactive();
                }
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                if (child.gameObject.m_ActiveSelf)
                {
                    child.gameObject.OnHierarchyActiveChanged(nowActive);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // Unity throws a MissingReferenceException for a destroyed GameObject; this stub
            // throws an InvalidOperationException instead.
            if (m_Destroyed)
            {
                throw new InvalidOperationException("AddComponent on a destroyed GameObject '" + name + "'.");
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                throw new ArgumentException("AddComponent: '" + componentType + "' is not a concrete Component type.");
            }
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return ReplaceTransformWithRect();
            }
            // RequireComponent attributes on the type are not applied here, whereas Unity's
            // AddComponent also adds the components they require.
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            m_Components.Add(component);
            MonoBehaviour mb = component as MonoBehaviour;
            if (mb != null)
            {
                StubRuntime.RegisterBehaviour(mb);
                if (activeInHierarchy)
                {
                    mb.OnBecameActive();
                }
            }
            return component;
        }

        private RectTransform ReplaceTransformWithRect()
        {
            RectTransform existing = transform as RectTransform;
            if (existing != null)
            {
                return existing;
            }
            Transform old = transform;
            RectTransform rt = new RectTransform();
            rt.Attach(this);
            rt.TakeOver(old);
            m_Components[0] = rt;
            old.m_Destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T)
                {
                    result.Add((T)(object)c);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default(T);
            }
            Component own = GetComponent(typeof(T));
            if (own != null)
            {
                return (T)(object)own;
            }
            foreach (Transform child in transform.m_Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        // Unity: finds an active GameObject by name (a path "a/b" walks from a root object).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in StubRuntime.LiveGameObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1])
                {
                    continue;
                }
                if (parts.Length == 1)
                {
                    return go;
                }
                Transform t = go.transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parent;
                    match = !ReferenceEquals(t, null) && t.gameObject.name == parts[i];
                }
                if (match && (!name.StartsWith("/") || ReferenceEquals(t.parent, null)))
                {
                    return go;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            for (int i = m_Components.Count - 1; i >= 1; i--)
            {
                m_Components[i].DestroyComponent(wasActive);
            }
            Transform t = transform;
            if (!ReferenceEquals(t.parent, null))
            {
                t.parent.m_Children.Remove(t);
            }
            t.m_Parent = null;
            t.m_Destroyed = true;
            m_Destroyed = true;
            StubRuntime.UnregisterGameObject(this);
        }
    }
}
