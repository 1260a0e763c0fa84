// Stand-in for Unity (UnityEngine.GameObject): components, active state, tags/layers, Find.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            m_Name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
            m_Transform = new Transform();
            Attach(m_Transform);
        }

        public GameObject(string name, params Type[] components)
            : this(name)
        {
            if (components == null)
                return;
            foreach (Type type in components)
                AddComponent(type);
        }

        // Used by the cloner: a bare object that gets its transform from the copy.
        internal GameObject(string name, bool bare)
        {
            m_Name = name;
            m_SceneHandle = SceneManager.ActiveHandle;
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed)
                    return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf)
                        return false;
                return true;
            }
        }

        public int layer
        {
            get => m_Layer;
            // Any value is stored here, whereas Unity reports an error for a layer outside 0 to
            // 31.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any name is accepted here, whereas Unity raises an error for a tag that is not
            // defined in the project's tag list.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public Scene scene
        {
            get
            {
                GameObject root = m_Transform != null ? m_Transform.root.m_GameObject : this;
                if (root.m_DontDestroyOnLoad)
                    return SceneManager.DontDestroyOnLoadScene;
                return new Scene(root.m_SceneHandle);
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
                return;
            m_ActiveSelf = value;
            Lifecycle.Refresh(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added.");
                return null;
            }

            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform))
                    return m_Transform;
                return ReplaceTransform(componentType);
            }

            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb)
                StandInLoop.RegisterBehaviour(mb);
            if (!(c is Transform) && activeInHierarchy)
                Lifecycle.Activate(c);
        }

        // Adding a RectTransform swaps the plain Transform for it, keeping the place in the tree.
        private Transform ReplaceTransform(Type type)
        {
            Transform old = m_Transform;
            Transform t = (Transform)Activator.CreateInstance(type, true);
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (t.m_Parent != null)
            {
                int index = t.m_Parent.m_Children.IndexOf(old);
                t.m_Parent.m_Children[index] = t;
            }

            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = t;
                t.m_Children.Add(child);
            }

            old.m_Children.Clear();
            t.m_GameObject = this;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            StandInLoop.Unregister(old);
            old.m_Destroyed = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t)
                    return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        private void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t)
                    results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => FindInChildren<T>(this, includeInactive, out T found) ? found : default;

        // Depth first, the object itself before its children, as Unity searches.
        private static bool FindInChildren<T>(GameObject go, bool includeInactive, out T found)
        {
            found = default;
            if (!includeInactive && !go.activeInHierarchy)
                return false;
            foreach (Component c in go.m_Components)
            {
                if (!c.m_Destroyed && c is T t)
                {
                    found = t;
                    return true;
                }
            }

            foreach (Transform child in go.m_Transform.m_Children)
                if (FindInChildren(child.m_GameObject, includeInactive, out found))
                    return true;
            return false;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(this, includeInactive, results);
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && c is T t)
                    results.Add(t);
            foreach (Transform child in go.m_Transform.m_Children)
                CollectInChildren(child.m_GameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                T found = go.GetComponent<T>();
                if (found != null)
                    return found;
            }

            return default;
        }

        // ---- statics ----

        // A primitive carries a mesh filter, a renderer and a collider of the engine's shape. Its mesh holds the
        // corners of the engine's primitive (a unit cube; sphere radius 0.5; capsule and cylinder radius 0.5, y
        // from -1 to 1; plane 10 x 10 in xz; quad 1 x 1 in xy), so its bounds are the engine's.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Vector3 extents = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f)
                : type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f)
                : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : new Vector3(0.5f, 0.5f, 0.5f);
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y,
                    (i & 4) == 0 ? -extents.z : extents.z);
            var mesh = new Mesh { name = type.ToString(), vertices = corners };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // The collider's default shape is the primitive's: box size 1, sphere radius 0.5, capsule radius 0.5 and
            // height 2 (the cylinder's too, as in the engine); plane and quad collide with their mesh.
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }

            return go;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (name.IndexOf('/') >= 0)
                return FindPath(name);
            foreach (Object o in StandInLoop.LiveObjects())
                if (o is GameObject go && go.m_Name == name && go.activeInHierarchy)
                    return go;
            return null;
        }

        private static GameObject FindPath(string path)
        {
            bool rooted = path.StartsWith("/", StringComparison.Ordinal);
            string trimmed = path.TrimStart('/');
            int slash = trimmed.IndexOf('/');
            string first = slash < 0 ? trimmed : trimmed.Substring(0, slash);
            string rest = slash < 0 ? null : trimmed.Substring(slash + 1);
            foreach (Object o in StandInLoop.LiveObjects())
            {
                if (!(o is GameObject go) || go.m_Name != first || !go.activeInHierarchy)
                    continue;
                if (rooted && go.m_Transform.m_Parent != null)
                    continue;
                Transform found = rest == null ? go.m_Transform : go.m_Transform.Find(rest);
                if (found != null && found.m_GameObject.activeInHierarchy)
                    return found.m_GameObject;
            }

            return null;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array here, whereas Unity throws for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (Object o in StandInLoop.LiveObjects())
                if (o is GameObject go && go.m_Tag == tag && go.activeInHierarchy)
                    list.Add(go);
            return list.ToArray();
        }
    }
}
