// Stand-in for Unity (UnityEngine.ScriptableObject): data objects; CreateInstance sends Awake and OnEnable like Unity.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_Enabled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("CreateInstance: '" + type + "' is not a ScriptableObject type that can be created.");
                return null;
            }

            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            MessageSet messages = Lifecycle.MessagesOf(type);
            Lifecycle.Send(so, messages.Awake);
            if (!so.m_Destroyed)
            {
                so.m_Enabled = true;
                Lifecycle.Send(so, messages.OnEnable);
            }

            return so;
        }

        internal static void SendDestroy(ScriptableObject so)
        {
            MessageSet messages = Lifecycle.MessagesOf(so.GetType());
            if (so.m_Enabled)
            {
                so.m_Enabled = false;
                Lifecycle.Send(so, messages.OnDisable);
            }

            Lifecycle.Send(so, messages.OnDestroy);
        }
    }
}
