/*
 * Gives a read-only snapshot of an upgrade plugin's store nodes. It binds by reflection to a
 * public static GetUpgradeNodes() and to named properties of the node type. TryBind checks each
 * expected member and returns null, with a reason naming the first one missing or mismatched. On
 * success the constructor compiles expression-tree delegates once, so later reads make no per-call
 * reflection lookups. Read then calls the node getter and turns each visible, priced node into a
 * MitezoUpgradeRow, replacing the caller's list contents on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace TelviVia.ShipSystems.Store
{
    // Read-only view of Lategame Upgrades, bound reflectively. This type never purchases and never
    // touches upgrade state.
    internal readonly struct MitezoUpgradeRow
    {
        /// <summary>
        /// Level is 1-based once unlocked and 0 before that. MaxLevel is the node's MaxUpgrade plus
        /// one. NextPrice is 0 when Maxed.
        /// </summary>
        internal readonly string Name;
        internal readonly int Level;
        internal readonly int MaxLevel;
        internal readonly int NextPrice;
        internal readonly bool Maxed;

        internal MitezoUpgradeRow(string name, int level, int maxLevel, int nextPrice, bool maxed)
        {
            Name = name;
            Level = level;
            MaxLevel = maxLevel;
            NextPrice = nextPrice;
            Maxed = maxed;
        }
    }

    internal sealed class MitezoUpgradeSource
    {
        internal const string PluginGuid = "com.malco.lethalcompany.moreshipupgrades";
        internal const string ApiTypeName = "MoreShipUpgrades.API.UpgradeApi";
        internal const string StoreCommand = "mitezo";

        /// <summary>
        /// Each per-node delegate takes the node as object and casts it to the bound node type, so
        /// a node of another type throws inside Read, and Read reports that as a failure.
        /// </summary>
        private readonly Func<IEnumerable> _getNodes;
        private readonly Func<object, string> _name;
        private readonly Func<object, int[]> _prices;
        private readonly Func<object, int> _unlockPrice;
        private readonly Func<object, bool> _unlocked;
        private readonly Func<object, int> _maxUpgrade;
        private readonly Func<object, int> _currentUpgrade;
        private readonly Func<object, bool> _visible;
        private readonly Func<object, int> _currentPrice;

        private MitezoUpgradeSource(MethodInfo getNodes, Type nodeType, MethodInfo currentPrice)
        {
            // Calls the static getter and casts its result to IEnumerable; TryBind has already
            // checked that the return type is assignable to it.
            _getNodes = Expression.Lambda<Func<IEnumerable>>(
                Expression.Convert(Expression.Call(getNodes), typeof(IEnumerable))).Compile();
            // BindGetter throws MissingMemberException for an absent or differently typed
            // property. TryBind's catch turns that message into the reason, so binding fails as a
            // whole and never leaves some delegates unset.
            _name = BindGetter<string>(nodeType, "Name");
            _prices = BindGetter<int[]>(nodeType, "Prices");
            _unlockPrice = BindGetter<int>(nodeType, "UnlockPrice");
            _unlocked = BindGetter<bool>(nodeType, "Unlocked");
            _maxUpgrade = BindGetter<int>(nodeType, "MaxUpgrade");
            _currentUpgrade = BindGetter<int>(nodeType, "CurrentUpgrade");
            _visible = BindGetter<bool>(nodeType, "Visible");
            ParameterExpression node = Expression.Parameter(typeof(object), "node");
            _currentPrice = Expression.Lambda<Func<object, int>>(
                Expression.Call(Expression.Convert(node, nodeType), currentPrice), node).Compile();
        }

        /// <summary>
        /// resolveType maps a type name to a Type and may return null. A null resolver is treated
        /// like an unresolved type. reason stays null only when binding succeeds.
        /// </summary>
        internal static MitezoUpgradeSource TryBind(Func<string, Type> resolveType, out string reason)
        {
            reason = null;
            try
            {
                Type api = resolveType == null ? null : resolveType(ApiTypeName);
                if (api == null)
                {
                    reason = ApiTypeName + " (type)";
                    return null;
                }

                MethodInfo getNodes = api.GetMethod("GetUpgradeNodes", BindingFlags.Public | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                if (getNodes == null)
                {
                    reason = ApiTypeName + ".GetUpgradeNodes() (public static method without parameters)";
                    return null;
                }

                // The return type must itself be a closed generic type, such as List<T> or
                // IEnumerable<T>, because its single type argument is taken as the node type. An
                // array return type fails here, since arrays are not generic types, and a
                // two-argument type fails the next check.
                if (getNodes.ContainsGenericParameters || !typeof(IEnumerable).IsAssignableFrom(getNodes.ReturnType)
                    || !getNodes.ReturnType.IsGenericType)
                {
                    reason = ApiTypeName + ".GetUpgradeNodes() return type "
                        + getNodes.ReturnType.FullName + " (expected a generic IEnumerable)";
                    return null;
                }

                Type[] elementTypes = getNodes.ReturnType.GetGenericArguments();
                if (elementTypes.Length != 1)
                {
                    reason = ApiTypeName + ".GetUpgradeNodes() return type "
                        + getNodes.ReturnType.FullName + " (expected one type argument)";
                    return null;
                }

                Type nodeType = elementTypes[0];
                // GetCurrentPrice must be a public, parameterless instance method returning
                // exactly int. ReadNode calls it only for rows that are not maxed.
                MethodInfo currentPrice = nodeType.GetMethod("GetCurrentPrice", BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (currentPrice == null)
                {
                    reason = nodeType.FullName + ".GetCurrentPrice() (public instance method without parameters)";
                    return null;
                }

                if (currentPrice.ReturnType != typeof(int) || currentPrice.ContainsGenericParameters)
                {
                    reason = nodeType.FullName + ".GetCurrentPrice() return type "
                        + currentPrice.ReturnType.FullName + " (expected int)";
                    return null;
                }

                return new MitezoUpgradeSource(getNodes, nodeType, currentPrice);
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        // Nodes with Visible == false are omitted.
        internal void Read(List<MitezoUpgradeRow> into, out string failure)
        {
            failure = null;
            into.Clear();
            try
            {
                // An IList is walked by index and any other sequence by foreach. A null result
                // leaves the list empty and reports no failure.
                IEnumerable nodes = _getNodes();
                if (nodes is IList list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        ReadNode(list[i], into);
                    }
                }
                else if (nodes != null)
                {
                    foreach (object node in nodes)
                    {
                        ReadNode(node, into);
                    }
                }
            }
            catch (Exception ex)
            {
                // Never keep a partial or stale upgrade list behind a failed read.
                into.Clear();
                failure = ex.GetType().Name + ": " + ex.Message;
            }
        }

        private void ReadNode(object node, List<MitezoUpgradeRow> into)
        {
            // Invisible nodes are skipped before any other property is read.
            if (node == null || !_visible(node))
            {
                return;
            }

            int[] levels = _prices(node);
            // A node with neither a base price nor any level cost is not a store entry.
            if (_unlockPrice(node) <= 0 && (levels == null || levels.Length == 0))
            {
                return;
            }

            bool unlocked = _unlocked(node);
            int current = _currentUpgrade(node);
            int max = _maxUpgrade(node);
            // current is clamped to the range 0 to max before one is added, while maxed compares
            // the raw value. Example: unlocked, CurrentUpgrade 1, MaxUpgrade 3 gives Level 2,
            // MaxLevel 4, not maxed, with the price from GetCurrentPrice. CurrentUpgrade 3 gives
            // Level 4, maxed, NextPrice 0. A node not yet unlocked gives Level 0, is never maxed
            // and shows its current price.
            int level = unlocked ? Math.Min(Math.Max(current, 0), max) + 1 : 0;
            bool maxed = unlocked && current >= max;
            into.Add(new MitezoUpgradeRow(_name(node), level, max + 1, maxed ? 0 : _currentPrice(node), maxed));
        }

        /// <summary>
        /// Requires a public, non-indexed instance property whose type is exactly T, with a public
        /// getter, so a long property does not bind as int. The compiled lambda casts its object
        /// argument to nodeType and reads the property.
        /// </summary>
        private static Func<object, T> BindGetter<T>(Type nodeType, string name)
        {
            PropertyInfo property = nodeType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || property.PropertyType != typeof(T) || property.GetGetMethod() == null
                || property.GetIndexParameters().Length != 0)
            {
                throw new MissingMemberException(nodeType.FullName + "." + name + " (public instance "
                    + typeof(T).Name + " property with a getter)");
            }

            ParameterExpression node = Expression.Parameter(typeof(object), "node");
            return Expression.Lambda<Func<object, T>>(
                Expression.Property(Expression.Convert(node, nodeType), property), node).Compile();
        }
    }
}
