// Stand-in for Unity's script messages: finds Awake/OnEnable/Start/... by reflection and sends them as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class MessageSet
    {
        public MethodInfo Awake;
        public MethodInfo OnEnable;
        public MethodInfo Start;
        public MethodInfo FixedUpdate;
        public MethodInfo Update;
        public MethodInfo LateUpdate;
        public MethodInfo OnDisable;
        public MethodInfo OnDestroy;
        public MethodInfo OnApplicationQuit;
        public int ExecutionOrder;
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<Type, MessageSet> s_Messages = new Dictionary<Type, MessageSet>();

        internal static MessageSet MessagesOf(Type type)
        {
            if (s_Messages.TryGetValue(type, out MessageSet set))
                return set;
            set = new MessageSet
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                FixedUpdate = Find(type, "FixedUpdate"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit"),
                ExecutionOrder = OrderOf(type),
            };
            s_Messages[type] = set;
            return set;
        }

        // Any access level, declared on the type or a base below the Unity stand-in classes; no parameters.
        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition)
                        return m;
                }
            }

            return null;
        }

        private static int OrderOf(Type type)
        {
            foreach (object attr in type.GetCustomAttributes(typeof(DefaultExecutionOrder), true))
                return ((DefaultExecutionOrder)attr).order;
            return 0;
        }

        // Exceptions are logged and the frame goes on, as in Unity.
        internal static void Send(Object target, MethodInfo method)
        {
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(target, null);
                // Any message that returns an enumerator is started as a coroutine here, whereas
                // Unity allows this for Start but not for Awake, Update, FixedUpdate or
                // LateUpdate.
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                StandInLoop.ReportException(e.InnerException ?? e);
            }
        }

        // The component's GameObject is (now) active in the hierarchy.
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed || !(c is Behaviour b))
                return;
            if (!(c is MonoBehaviour mb))
            {
                b.m_EnabledState = b.m_Enabled;
                return;
            }

            MessageSet messages = MessagesOf(mb.GetType());
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, messages.Awake);
                if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy)
                    return;
            }

            if (mb.m_Enabled && !mb.m_EnabledState)
            {
                mb.m_EnabledState = true;
                Send(mb, messages.OnEnable);
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!(c is Behaviour b))
                return;
            if (b.m_EnabledState)
            {
                b.m_EnabledState = false;
                if (b is MonoBehaviour mb)
                    Send(mb, MessagesOf(mb.GetType()).OnDisable);
            }

            if (c is MonoBehaviour owner)
                CoroutineRunner.StopAll(owner);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            GameObject go = b.m_GameObject;
            if (go == null || !go.activeInHierarchy)
                return;
            if (!(b is MonoBehaviour mb))
            {
                b.m_EnabledState = b.m_Enabled;
                return;
            }

            if (!mb.m_Awoken)
            {
                Activate(mb);
                return;
            }

            if (mb.m_Enabled && !mb.m_EnabledState)
            {
                mb.m_EnabledState = true;
                Send(mb, MessagesOf(mb.GetType()).OnEnable);
            }
            else if (!mb.m_Enabled && mb.m_EnabledState)
            {
                mb.m_EnabledState = false;
                Send(mb, MessagesOf(mb.GetType()).OnDisable);
            }
        }

        // Brings every component below go in line with its activeInHierarchy (after SetActive / SetParent).
        internal static void Refresh(GameObject go)
        {
            if (go.m_Destroyed)
                return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (active && !go.activeInHierarchy)
                    break;
                if (active)
                    Activate(c);
                else
                    Deactivate(c);
            }

            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                GameObject cgo = child.m_GameObject;
                if (cgo != null && cgo.m_ActiveSelf && child.m_Parent == go.m_Transform)
                    Refresh(cgo);
            }
        }
    }
}
