/*
 * Reads LethalLib's registered unlockables through reflection and maps each unlockable object to a
 * ShipUpgrade or Decor hint, chosen by the entry's StoreType name. Load resolves the type by its
 * assembly-qualified name and hands it to Load(Type), which builds the map keyed by object
 * identity. Lookup then answers per unlockable and defaults to None. Readable tells callers
 * whether the registration list could be read. An absent type yields Empty, which is readable but
 * holds no hints. A member shape that doesn't match, or any exception, yields an unreadable
 * instance with no map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace TelviVia.ShipSystems.Store
{
    internal sealed class LethalLibStoreHints
    {
        internal const string UnlockablesTypeName = "LethalLib.Modules.Unlockables, LethalLib";

        internal static readonly LethalLibStoreHints Empty = new LethalLibStoreHints(true, null);

        private readonly Dictionary<object, StoreModHint> _hints;

        private LethalLibStoreHints(bool readable, Dictionary<object, StoreModHint> hints)
        {
            Readable = readable;
            _hints = hints;
        }

        internal bool Readable { get; }

        internal static LethalLibStoreHints Load()
        {
            Type type;
            // Type.GetType with throwOnError false returns null when the type cannot be found,
            // which leads to Empty. The catch covers the exceptions it can still throw, which are
            // reported as unreadable instead.
            try
            {
                type = Type.GetType(UnlockablesTypeName, false);
            }
            catch (Exception)
            {
                return new LethalLibStoreHints(false, null);
            }

            return Load(type);
        }

        internal static LethalLibStoreHints Load(Type unlockablesType)
        {
            if (unlockablesType == null)
            {
                return Empty;
            }

            try
            {
                // The field is looked up as static, public or not, and read with a null target. A
                // missing field, or a value that is not an IEnumerable, counts as unreadable.
                FieldInfo field = unlockablesType.GetField("registeredUnlockables", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                IEnumerable registered = field == null ? null : field.GetValue(null) as IEnumerable;
                if (registered == null)
                {
                    return new LethalLibStoreHints(false, null);
                }

                // The element type comes from the field's declared type, not from the runtime
                // items. A non-generic collection field is therefore rejected even if its items
                // would have suitable fields.
                Type registeredItemType = DeclaredElementType(field.FieldType);
                if (registeredItemType == null)
                {
                    return new LethalLibStoreHints(false, null);
                }

                FieldInfo unlockableField = registeredItemType.GetField("unlockable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo storeTypeField = registeredItemType.GetField("StoreType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (unlockableField == null || storeTypeField == null)
                {
                    return new LethalLibStoreHints(false, null);
                }

                // Keys compare by reference, so two distinct unlockables that are equal by their
                // own Equals still get separate hints. Lookup must be given the very instance that
                // was registered.
                Dictionary<object, StoreModHint> hints = new Dictionary<object, StoreModHint>(ReferenceComparer.Instance);
                foreach (object item in registered)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    object unlockable = unlockableField.GetValue(item);
                    object storeType = storeTypeField.GetValue(item);
                    if (unlockable == null || storeType == null)
                    {
                        continue;
                    }

                    // StoreType is matched by its ToString text, so an enum value named
                    // ShipUpgrade or Decor is recognised without binding the enum type. Any other
                    // value leaves the unlockable unhinted. A later entry for the same unlockable
                    // overwrites the earlier hint.
                    string storeTypeName = storeType.ToString();
                    if (string.Equals(storeTypeName, "ShipUpgrade", StringComparison.Ordinal))
                    {
                        hints[unlockable] = StoreModHint.ShipUpgrade;
                    }
                    else if (string.Equals(storeTypeName, "Decor", StringComparison.Ordinal))
                    {
                        hints[unlockable] = StoreModHint.Decor;
                    }
                }

                return new LethalLibStoreHints(true, hints);
            }
            catch (Exception)
            {
                return new LethalLibStoreHints(false, null);
            }
        }

        internal StoreModHint Lookup(object unlockable)
        {
            // A null unlockable gets None, and so does any lookup on Empty or an unreadable
            // instance, since neither has a map.
            if (unlockable == null || _hints == null)
            {
                return StoreModHint.None;
            }

            StoreModHint hint;
            return _hints.TryGetValue(unlockable, out hint) ? hint : StoreModHint.None;
        }

        /// <summary>
        /// Scans the interfaces the declared field type implements for IEnumerable&lt;T&gt; and
        /// returns T; for example, a List&lt;X&gt; field yields X. A non-generic field type returns
        /// null before any scan.
        /// </summary>
        private static Type DeclaredElementType(Type fieldType)
        {
            if (!fieldType.IsGenericType)
            {
                return null;
            }

            Type[] interfaces = fieldType.GetInterfaces();
            for (int i = 0; i < interfaces.Length; i++)
            {
                Type iface = interfaces[i];
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    return iface.GetGenericArguments()[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Hashing and equality go by object identity, ignoring any Equals or GetHashCode override
        /// on the keys; RuntimeHelpers.GetHashCode gives the identity-based hash.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            int IEqualityComparer<object>.GetHashCode(object obj)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
