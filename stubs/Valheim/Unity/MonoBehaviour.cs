// Stand-in for Unity's UnityEngine.MonoBehaviour (UnityEngine.CoreModule): message methods (Awake,
// OnEnable, Start, Update, OnDisable, OnDestroy) found by reflection, and coroutines run by StubRuntime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_EnabledCalled;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("StartCoroutine: routine is null");
            }
            if (m_Destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            StubRuntime.RegisterCoroutine(co);
            // Unity runs a new coroutine up to its first yield right away.
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this)
            {
                routine.Stop();
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                if (co.Root == routine)
                {
                    co.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
            {
                co.Stop();
            }
        }

        // The GameObject became active in the hierarchy (or the component was added to an active one).
        internal void OnBecameActive()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                StubRuntime.SendMessage(this, "Awake");
            }
            if (enabled && !m_EnabledCalled && !m_Destroyed)
            {
                m_EnabledCalled = true;
                StubRuntime.SendMessage(this, "OnEnable");
            }
        }

        internal void OnBecameInactive()
        {
            StopAllCoroutines();
            if (m_EnabledCalled)
            {
                m_EnabledCalled = false;
                StubRuntime.SendMessage(this, "OnDisable");
            }
        }

        internal override void OnEnabledChanged(bool value)
        {
            if (m_Destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            if (value && !m_EnabledCalled)
            {
                m_EnabledCalled = true;
                StubRuntime.SendMessage(this, "OnEnable");
            }
            else if (!value && m_EnabledCalled)
            {
                m_EnabledCalled = false;
                StubRuntime.SendMessage(this, "OnDisable");
            }
        }

        internal override void DestroyComponent(bool wasActive)
        {
            if (m_Destroyed)
            {
                return;
            }
            StopAllCoroutines();
            if (m_EnabledCalled)
            {
                m_EnabledCalled = false;
                StubRuntime.SendMessage(this, "OnDisable");
            }
            m_Destroyed = true;
            StubRuntime.UnregisterBehaviour(this);
            if (m_Awoken)
            {
                StubRuntime.SendMessage(this, "OnDestroy");
            }
        }
    }
}
