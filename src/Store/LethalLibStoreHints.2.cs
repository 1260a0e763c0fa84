/*
 * Builds a lookup from registered unlockable objects to a store hint by reading a static registry
 * through reflection, so there is no compile-time reference to the library. Load() resolves the
 * type by its assembly-qualified name and hands it to Load(Type). Load(Type) finds the registry
 * field, works out the element type with DeclaredElementType, and copies each registration's
 * unlockable and store-type fields into a dictionary keyed by object identity. Lookup then answers
 * per unlockable, giving None for anything unknown. A reflection failure yields an instance whose
 * Readable is false and whose lookups all return None.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TelviVia.ShipSystems.Store
{
    // Adapter around LethalLib's unlockable registry, read by reflection.
    internal sealed class LethalLibStoreHints
    {
        internal const string UnlockablesTypeName = "LethalLib.Modules.Unlockables, LethalLib";

        /// <summary>
        /// Readable but with no map: returned when the library type is absent, so a missing library
        /// counts as readable and every Lookup returns None.
        /// </summary>
        internal static readonly LethalLibStoreHints Empty = new LethalLibStoreHints(true, null);

        private readonly Dictionary<object, StoreModHint> _hints;

        private LethalLibStoreHints(bool readable, Dictionary<object, StoreModHint> hints)
        {
            Readable = readable;
            _hints = hints;
        }

        // False when the registry could not be read.
        internal bool Readable { get; }

        internal static LethalLibStoreHints Load()
        {
            Type unlockables;
            // With throwOnError false a missing type comes back as null, which Load(Type) maps to
            // Empty; only an exception raised during resolution itself, such as an assembly load
            // failure, reaches the catch and marks the result unreadable.
            try { unlockables = Type.GetType(UnlockablesTypeName, false); }
            catch (Exception) { return new LethalLibStoreHints(false, null); }

            return Load(unlockables);
        }

        internal static LethalLibStoreHints Load(Type unlockablesType)
        {
            if (unlockablesType == null) return Empty;

            try
            {
                // Static fields of either visibility are searched. A missing field, or a value
                // that is not enumerable, makes the result unreadable rather than empty.
                FieldInfo registered = unlockablesType.GetField("registeredUnlockables", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                IEnumerable snapshot = registered == null ? null : registered.GetValue(null) as IEnumerable;
                if (snapshot == null) return new LethalLibStoreHints(false, null);

                // Recover the element type via the implemented IEnumerable<T> interface.
                Type registrationType = DeclaredElementType(registered.FieldType);
                if (registrationType == null) return new LethalLibStoreHints(false, null);

                FieldInfo unlockableField = registrationType.GetField("unlockable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo storeTypeField = registrationType.GetField("StoreType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (unlockableField == null || storeTypeField == null) return new LethalLibStoreHints(false, null);

                // Keyed by reference, so two distinct unlockable objects that compare equal by
                // value still get separate hints. The same object registered twice keeps the hint
                // from the last registration.
                Dictionary<object, StoreModHint> map = new Dictionary<object, StoreModHint>(ReferenceComparer.Instance);
                foreach (object registration in snapshot)
                {
                    if (registration == null) continue;

                    object unlockable = unlockableField.GetValue(registration);
                    object rawStoreType = storeTypeField.GetValue(registration);
                    if (unlockable == null || rawStoreType == null) continue;

                    // The store type is matched by its ToString text, so an enum value named
                    // ShipUpgrade or Decor maps without binding to the enum type; any other value
                    // is skipped and later looks up as None.
                    string storeType = rawStoreType.ToString();
                    if (string.Equals(storeType, "ShipUpgrade", StringComparison.Ordinal))
                        map[unlockable] = StoreModHint.ShipUpgrade;
                    else if (string.Equals(storeType, "Decor", StringComparison.Ordinal))
                        map[unlockable] = StoreModHint.Decor;
                }

                return new LethalLibStoreHints(true, map);
            }
            catch (Exception)
            {
                return new LethalLibStoreHints(false, null);
            }
        }

        /// <summary>
        /// Returns T from the first IEnumerable&lt;T&gt; found among the field type's interfaces,
        /// so for example List&lt;X&gt; gives X. A non-generic field type returns null, which Load
        /// treats as unreadable.
        /// </summary>
        private static Type DeclaredElementType(Type fieldType)
        {
            if (!fieldType.IsGenericType) return null;

            foreach (Type interfaceType in fieldType.GetInterfaces())
            {
                if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return interfaceType.GetGenericArguments()[0];
            }
            return null;
        }

        internal StoreModHint Lookup(object unlockable)
        {
            if (unlockable == null || _hints == null) return StoreModHint.None;
            StoreModHint hint;
            return _hints.TryGetValue(unlockable, out hint) ? hint : StoreModHint.None;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);
            int IEqualityComparer<object>.GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
