/*
 * Binds to an external upgrade API by reflection and turns its upgrade nodes into MitezoUpgradeRow
 * values for a status page. TryBind finds the static GetUpgradeNodes method, takes the node type
 * from its generic return type and checks GetCurrentPrice. The private constructor then compiles
 * expression-tree delegates for the node source, seven property getters and the price method, so
 * later reads do no per-call reflection. Read calls the node source, and ReadNode filters each
 * node and derives level, maximum and next price from the compiled getters. A binding failure
 * makes TryBind return null, and a read failure leaves the output list empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace TelviVia.ShipSystems.Store
{
    // One ship-upgrade row as the status page needs it. Pure value, safe to pass around freely.
    internal readonly struct MitezoUpgradeRow
    {
        internal readonly string Name;    // UpgradeNode.Name.
        internal readonly int Level;      // Next level to buy, 1-based. 0 when not unlocked.
        internal readonly int MaxLevel;   // MaxUpgrade + 1.
        internal readonly int NextPrice;  // Credits for Level. 0 when Maxed.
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

    // Reads MoreShipUpgrades through its public API by reflection.
    // Every call is guarded.
    internal sealed class MitezoUpgradeSource
    {
        internal const string PluginGuid = "com.malco.lethalcompany.moreshipupgrades";
        internal const string ApiTypeName = "MoreShipUpgrades.API.UpgradeApi";
        internal const string StoreCommand = "mitezo";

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
            // Compile once and keep the delegates.
            _getNodes = Expression.Lambda<Func<IEnumerable>>(
                Expression.Convert(Expression.Call(getNodes), typeof(IEnumerable))).Compile();

            _name = BindGetter<string>(nodeType, "Name");
            _prices = BindGetter<int[]>(nodeType, "Prices");
            _unlockPrice = BindGetter<int>(nodeType, "UnlockPrice");
            _unlocked = BindGetter<bool>(nodeType, "Unlocked");
            _maxUpgrade = BindGetter<int>(nodeType, "MaxUpgrade");
            _currentUpgrade = BindGetter<int>(nodeType, "CurrentUpgrade");
            _visible = BindGetter<bool>(nodeType, "Visible");

            ParameterExpression node = Expression.Parameter(typeof(object), "node");
            // GetCurrentPrice is called on the node cast to the node type. A node of another type
            // throws an invalid cast, which Read catches.
            _currentPrice = Expression.Lambda<Func<object, int>>(
                Expression.Call(Expression.Convert(node, nodeType), currentPrice), node).Compile();
        }

        // Returns null when the API is not present.
        internal static MitezoUpgradeSource TryBind(Func<string, Type> resolveType)
        {
            try
            {
                // A null resolver or an unresolved name gives a null api type, and the
                // null-conditional call carries that through to the null return below.
                Type api = resolveType != null ? resolveType(ApiTypeName) : null;
                MethodInfo getNodes = api?.GetMethod("GetUpgradeNodes", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                // The return type must be a closed generic enumerable, for example List<Node>, so
                // its type argument can serve as the node type. A non-generic IEnumerable offers
                // no type to bind getters against.
                if (getNodes == null || getNodes.ContainsGenericParameters || !typeof(IEnumerable).IsAssignableFrom(getNodes.ReturnType) || !getNodes.ReturnType.IsGenericType)
                    return null;

                Type[] args = getNodes.ReturnType.GetGenericArguments();
                // Generic return types with more than one type argument, such as a dictionary, are
                // rejected here.
                if (args.Length != 1) return null;

                Type nodeType = args[0];
                MethodInfo currentPrice = nodeType.GetMethod("GetCurrentPrice", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (currentPrice == null || currentPrice.ReturnType != typeof(int) || currentPrice.ContainsGenericParameters)
                    return null;

                // The constructor throws MissingMemberException when a required property is
                // absent, mistyped or indexed, and the catch below turns that into a null result.
                return new MitezoUpgradeSource(getNodes, nodeType, currentPrice);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Fills `into` with every currently visible upgrade node. `into` is cleared first, so callers can reuse one list.
        internal void Read(List<MitezoUpgradeRow> into)
        {
            into.Clear();
            try
            {
                IEnumerable nodes = _getNodes();

                // Walk by index when we can.
                IList list = nodes as IList;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++) ReadNode(list[i], into);
                    return;
                }
                if (nodes != null)
                    foreach (object node in nodes) ReadNode(node, into);
            }
            catch (Exception)
            {
                // Clearing again discards rows added before the failure, so callers get either the
                // full set or an empty list.
                into.Clear();
            }
        }

        private void ReadNode(object node, List<MitezoUpgradeRow> into)
        {
            if (node == null || !_visible(node)) return;

            // A node with no unlock price and no upgrade prices is not a purchase.
            int[] prices = _prices(node);
            // For example, unlock price 0 with a null or empty price array is skipped, while
            // unlock price 0 with prices [100] is kept.
            if (_unlockPrice(node) <= 0 && (prices == null || prices.Length == 0)) return;

            bool unlocked = _unlocked(node);
            int current = _currentUpgrade(node);
            int max = _maxUpgrade(node);

            // Worked cases: unlocked with current 2 and max 3 gives level 3 of MaxLevel 4, not
            // maxed, priced by GetCurrentPrice. Current 3 and max 3 gives level 4, maxed, price 0.
            // A negative current clamps to level 1. A locked node gives level 0, not maxed, and
            // still shows its current price.
            int level = unlocked ? Math.Min(Math.Max(current, 0), max) + 1 : 0;
            bool maxed = unlocked && current >= max;

            into.Add(new MitezoUpgradeRow(
                name: _name(node),
                level: level,
                maxLevel: max + 1,
                nextPrice: maxed ? 0 : _currentPrice(node),
                maxed: maxed));
        }

        // Resolves a concrete, non-indexed public getter once.
        private static Func<object, T> BindGetter<T>(Type nodeType, string name)
        {
            PropertyInfo property = nodeType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // The property type must equal T exactly, so for example a long or nullable-int
            // property fails binding instead of being converted.
            if (property == null || property.PropertyType != typeof(T) || property.GetGetMethod() == null
                || property.GetIndexParameters().Length != 0)
                throw new MissingMemberException(nodeType.FullName, name);

            ParameterExpression node = Expression.Parameter(typeof(object), "node");
            return Expression.Lambda<Func<object, T>>(Expression.Property(Expression.Convert(node, nodeType), property), node)
                .Compile();
        }
    }
}
