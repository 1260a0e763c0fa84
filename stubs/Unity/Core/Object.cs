// Stand-in for Unity (UnityEngine.Object): identity, fake-null after Destroy, Destroy/Instantiate/Find*.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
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
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public class Object
    {
        private static int s_NextInstanceId;

        internal int m_InstanceID;
        internal string m_Name;
        internal bool m_Destroyed;
        internal bool m_DontDestroyOnLoad;

        public Object()
        {
            m_InstanceID = ++s_NextInstanceId;
            StandInLoop.Register(this);
        }

        // A component's name is its GameObject's name, as in Unity.
        public string name
        {
            // A destroyed object still reports its name here, whereas Unity throws
            // MissingReferenceException when the name of a destroyed object is read.
            get
            {
                if (this is Component c)
                    return c.m_GameObject != null ? c.m_GameObject.m_Name ?? string.Empty : string.Empty;
                return m_Name ?? string.Empty;
            }
            set
            {
                if (this is Component c)
                {
                    if (c.m_GameObject != null)
                        c.m_GameObject.m_Name = value;
                    return;
                }

                m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
                return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsAlive = IsAlive(lhs);
            bool rhsAlive = IsAlive(rhs);
            if (!lhsAlive && !rhsAlive)
                return true;
            if (!lhsAlive || !rhsAlive)
                return false;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
                return;
            StandInLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsAlive(obj))
                StandInLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target))
                return;
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go == null)
            {
                target.m_DontDestroyOnLoad = true;
                return;
            }

            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }

            go.m_DontDestroyOnLoad = true;
        }

        // ---- Instantiate ----

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloner.Clone(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in StandInLoop.LiveObjects())
                if (o is T t && Matches(o, false))
                    return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in StandInLoop.LiveObjects())
                if (o is T t && Matches(o, includeInactive))
                    found.Add(t);
            return found.ToArray();
        }

        // Live objects are kept in instance-id order, so both sort modes give the same order here.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        // Components and GameObjects count only while active in the hierarchy; assets always count.
        private static bool Matches(Object o, bool includeInactive)
        {
            if (includeInactive)
                return true;
            if (o is GameObject go)
                return go.activeInHierarchy;
            if (o is Component c)
                return c.m_GameObject != null && c.m_GameObject.activeInHierarchy;
            return true;
        }
    }
}
