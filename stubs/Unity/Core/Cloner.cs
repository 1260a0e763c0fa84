// Stand-in for Unity's Object.Instantiate: copies a GameObject tree and its components. Fields of the Unity stand-in
// classes are copied whole (Unity copies a built-in component's native state); fields of script classes follow Unity's
// serialisation rule (public or [SerializeField], serialisable type), so private runtime state starts fresh as in Unity.
// References to objects inside the copied tree are pointed at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly s_UnityAssembly = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject sourceGo = original as GameObject ?? (original as Component)?.m_GameObject;
            if (sourceGo == null)
                return CloneAsset(original);

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            GameObject copy = CopyTree(sourceGo, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                CopyFields(pair.Key, pair.Value, map);
            copy.m_Name = sourceGo.m_Name + "(Clone)";

            Transform src = sourceGo.m_Transform;
            Transform dst = copy.m_Transform;
            if (parent != null)
            {
                dst.m_Parent = parent;
                parent.m_Children.Add(dst);
            }

            if (position.HasValue)
            {
                dst.position = position.Value;
                dst.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null && worldPositionStays)
            {
                dst.position = src.position;
                dst.rotation = src.rotation;
            }

            if (copy.activeInHierarchy)
                Lifecycle.Refresh(copy);

            return map[original];
        }

        // ScriptableObjects, materials and other assets: one new object with the same state.
        private static Object CloneAsset(Object original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.m_Name = original.m_Name + "(Clone)";
            if (copy is ScriptableObject so)
            {
                MessageSet messages = Lifecycle.MessagesOf(so.GetType());
                Lifecycle.Send(so, messages.Awake);
                so.m_Enabled = true;
                Lifecycle.Send(so, messages.OnEnable);
            }

            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.m_Name, true);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.m_Layer = source.m_Layer;
            go.m_Tag = source.m_Tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;

            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed)
                    continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_GameObject = go;
                go.m_Components.Add(cc);
                if (cc is Transform t)
                    go.m_Transform = t;
                if (cc is MonoBehaviour mb)
                    StandInLoop.RegisterBehaviour(mb);
                map[c] = cc;
            }

            Transform srcT = source.m_Transform;
            Transform dstT = go.m_Transform;
            foreach (Transform child in srcT.m_Children)
            {
                if (child.m_GameObject.m_Destroyed)
                    continue;
                GameObject childCopy = CopyTree(child.m_GameObject, map);
                childCopy.m_Transform.m_Parent = dstT;
                dstT.m_Children.Add(childCopy.m_Transform);
            }

            return go;
        }

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(GameObject) || type == typeof(Component) || type == typeof(MonoBehaviour))
                    continue;
                bool builtIn = type.Assembly == s_UnityAssembly;
                foreach (FieldInfo field in type.GetFields(InstanceFields))
                {
                    if (builtIn)
                    {
                        if (IsBookkeeping(field))
                            continue;
                        field.SetValue(target, CopyBuiltIn(field.GetValue(source), map, 0));
                    }
                    else if (IsSerialized(field) && TryCopySerialized(field.GetValue(source), field.FieldType, map, 0, out object value))
                    {
                        field.SetValue(target, value);
                    }
                }
            }

            if (source is Behaviour b)
                ((Behaviour)target).m_Enabled = b.m_Enabled;
        }

        // Tree links and life-cycle flags belong to the copy itself.
        private static bool IsBookkeeping(FieldInfo field)
        {
            Type t = field.DeclaringType;
            if (t == typeof(Behaviour))
                return true;
            if (t == typeof(Transform))
                return field.Name == nameof(Transform.m_Parent) || field.Name == nameof(Transform.m_Children);
            if (t == typeof(ScriptableObject))
                return true;
            return false;
        }

        // Like a native copy: own collections get their own copy, so the two objects don't share mutable state.
        private static object CopyBuiltIn(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return Remap(o, map);
                case Array array:
                    Array arrayCopy = (Array)array.Clone();
                    if (typeof(Object).IsAssignableFrom(array.GetType().GetElementType()) && array.Rank == 1)
                        for (int i = 0; i < arrayCopy.Length; i++)
                            arrayCopy.SetValue(Remap((Object)arrayCopy.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when IsGeneric(list.GetType(), typeof(List<>)):
                    IList listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list)
                        listCopy.Add(item is Object o ? Remap(o, map) : item);
                    return listCopy;
                case IDictionary dict when IsGeneric(dict.GetType(), typeof(Dictionary<,>)):
                    IDictionary dictCopy = (IDictionary)Activator.CreateInstance(dict.GetType());
                    foreach (DictionaryEntry entry in dict)
                        dictCopy[entry.Key] = entry.Value is Object o ? Remap(o, map) : entry.Value;
                    return dictCopy;
                case UnityEngine.Events.UnityEventBase _:
                    // Runtime listeners are not copied by Unity: the copy gets an empty event.
                    return CreateLike(value) ?? value;
                default:
                    Type type = value.GetType();
                    if (type.IsValueType || type.Assembly != s_UnityAssembly || value is Delegate || depth > 4)
                        return value;
                    object copy = CreateLike(value);
                    if (copy == null)
                        return value;
                    for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(InstanceFields))
                            f.SetValue(copy, CopyBuiltIn(f.GetValue(value), map, depth + 1));
                    return copy;
            }
        }

        private static bool IsGeneric(Type type, Type definition) => type.IsGenericType && type.GetGenericTypeDefinition() == definition;

        private static Object Remap(Object o, Dictionary<Object, Object> map) =>
            (object)o != null && map.TryGetValue(o, out Object copy) ? copy : o;

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized)
                return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        // Unity's rule: primitives, enums, strings, Unity objects and structs, [Serializable] classes/structs,
        // and arrays/List<T> of those; nesting stops after a few levels.
        private static bool TryCopySerialized(object value, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = null;
            // Nesting stops past depth 7 here, which is a lower limit than the ten levels Unity's
            // serializer allows.
            if (depth > 7)
                return false;
            // A decimal field is copied as a serialised value here, though Unity's serializer does
            // not save decimal fields.
            if (declared.IsPrimitive || declared.IsEnum || declared == typeof(string) || declared == typeof(decimal))
            {
                result = value;
                return true;
            }

            if (typeof(Object).IsAssignableFrom(declared))
            {
                result = Remap(value as Object, map);
                return true;
            }

            if (declared.IsValueType && declared.Assembly == s_UnityAssembly)
            {
                result = value;
                return true;
            }

            if (declared.IsArray && declared.GetArrayRank() == 1)
            {
                Type element = declared.GetElementType();
                if (!IsSerializableType(element))
                    return false;
                if (value == null)
                {
                    result = Array.CreateInstance(element, 0);
                    return true;
                }

                Array source = (Array)value;
                Array copy = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                    if (TryCopySerialized(source.GetValue(i), element, map, depth + 1, out object item))
                        copy.SetValue(item, i);
                result = copy;
                return true;
            }

            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = declared.GetGenericArguments()[0];
                if (!IsSerializableType(element))
                    return false;
                IList copy = (IList)Activator.CreateInstance(declared);
                if (value != null)
                {
                    foreach (object item in (IList)value)
                        copy.Add(TryCopySerialized(item, element, map, depth + 1, out object itemCopy) ? itemCopy : null);
                }

                result = copy;
                return true;
            }

            if (declared.IsDefined(typeof(SerializableAttribute), false) && !declared.IsAbstract && !declared.IsInterface &&
                !declared.IsGenericTypeDefinition && !typeof(Delegate).IsAssignableFrom(declared))
            {
                if (value == null)
                {
                    if (declared.IsValueType || declared.GetConstructor(Type.EmptyTypes) == null)
                        return false;
                    value = Activator.CreateInstance(declared);
                }

                object copy = declared.IsValueType ? value : CreateLike(value);
                if (copy == null)
                    return false;
                for (Type t = value.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(InstanceFields))
                        if (IsSerialized(f) && TryCopySerialized(f.GetValue(value), f.FieldType, map, depth + 1, out object fv))
                            f.SetValue(copy, fv);
                }

                result = copy;
                return true;
            }

            return false;
        }

        private static object CreateLike(object value)
        {
            try
            {
                return Activator.CreateInstance(value.GetType(), true);
            }
            catch (MissingMethodException)
            {
                return null;
            }
        }

        private static bool IsSerializableType(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
            (t.IsValueType && t.Assembly == s_UnityAssembly) ||
            (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)));

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);

            public int GetHashCode(Object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
