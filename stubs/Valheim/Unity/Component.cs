// Stand-in for Unity's UnityEngine.Component and UnityEngine.Behaviour (UnityEngine.CoreModule).
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject m_GameObject;

        internal void Attach(GameObject owner)
        {
            m_GameObject = owner;
        }

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject.transform; }
        }

        // Unity: a component's name is its GameObject's name.
        public override string name
        {
            get { return m_GameObject != null ? m_GameObject.name : base.name; }
            set
            {
                if (m_GameObject != null)
                {
                    m_GameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_GameObject.GetComponent(type);
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed)
            {
                return;
            }
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            DestroyComponent(m_GameObject != null && m_GameObject.activeInHierarchy);
            if (m_GameObject != null)
            {
                m_GameObject.m_Components.Remove(this);
            }
        }

        // Runs the component's teardown; the GameObject removes it from its list.
        internal virtual void DestroyComponent(bool wasActive)
        {
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                OnEnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy; }
        }

        internal virtual void OnEnabledChanged(bool value)
        {
        }
    }
}
