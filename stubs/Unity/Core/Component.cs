// Stand-in for Unity (UnityEngine.Component, UnityEngine.Behaviour): component lookup on the owning GameObject, enabled state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        /// <summary>
        /// A component with no GameObject gives default or an empty array here, whereas in Unity
        /// every live component belongs to a GameObject.
        /// </summary>
        public T GetComponent<T>() => m_GameObject != null ? m_GameObject.GetComponent<T>() : default;

        public T[] GetComponents<T>() => m_GameObject != null ? m_GameObject.GetComponents<T>() : new T[0];

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) =>
            m_GameObject != null ? m_GameObject.GetComponentInChildren<T>(includeInactive) : default;

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            m_GameObject != null ? m_GameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) =>
            m_GameObject?.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) =>
            m_GameObject != null ? m_GameObject.GetComponentInParent<T>(includeInactive) : default;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        // True between the OnEnable and the OnDisable that the stand-in loop sent (active and enabled).
        internal bool m_EnabledState;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (!m_Destroyed)
                    Lifecycle.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_EnabledState;
    }
}
