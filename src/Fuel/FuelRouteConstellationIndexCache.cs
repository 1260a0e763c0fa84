/*
 * Keeps two static maps: from a constellation key to its sorted, distinct, non-negative route
 * indexes, and from a route index back to its key. Remember fills both maps, and Clear empties
 * them together. Keys are normalized by ShipFuelConfig.NormalizeKey and compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelviVia.ShipSystems.Fuel;

// Maps constellation keys to their route indexes and back.
internal static class FuelRouteConstellationIndexCache
{
    private static readonly Dictionary<string, int[]> RouteIndexesByConstellation = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, string> ConstellationKeyByRouteIndex = new();

    internal static void Remember(string constellationKey, int[] routeIndexes)
    {
        string normalized = ShipFuelConfig.NormalizeKey(constellationKey);
        // A blank key or a null or empty list is ignored, so an empty array cannot clear a key's
        // entry.
        if (string.IsNullOrWhiteSpace(normalized) || routeIndexes == null || routeIndexes.Length == 0)
        {
            return;
        }

        // E.g. {3, -1, 1, 3} is stored as {1, 3}.
        int[] indexes = routeIndexes.Where(index => index >= 0).Distinct().OrderBy(index => index).ToArray();
        RouteIndexesByConstellation[normalized] = indexes;
        foreach (int index in indexes)
        {
            // An index listed under two constellations maps back to whichever was remembered last.
            ConstellationKeyByRouteIndex[index] = normalized;
        }
    }

    internal static void SetRouteIndexes(string constellationKey, int[] routeIndexes) => Remember(constellationKey, routeIndexes);

    internal static int[] GetRouteIndexes(string constellationKey)
    {
        string normalized = ShipFuelConfig.NormalizeKey(constellationKey);
        return normalized.Length > 0 && RouteIndexesByConstellation.TryGetValue(normalized, out int[] indexes)
            ? indexes
            : Array.Empty<int>();
    }

    internal static bool TryGetConstellationKeyForRoute(int routeIndex, out string constellationKey)
    {
        return ConstellationKeyByRouteIndex.TryGetValue(routeIndex, out constellationKey);
    }

    // Cached route indexes in order; with none cached, the indexes of all non-null levels.
    internal static int[] GetKnownRouteIndexesOrFallback(SelectableLevel[] levels)
    {
        int[] cached = ConstellationKeyByRouteIndex.Keys.OrderBy(index => index).ToArray();
        if (cached.Length > 0)
        {
            return cached;
        }

        // Fallback when nothing is cached: the positions of non-null levels, e.g. [a, null, b]
        // gives [0, 2].
        return levels == null
            ? Array.Empty<int>()
            : levels.Select((level, index) => level != null ? index : -1).Where(index => index >= 0).ToArray();
    }

    internal static void Clear()
    {
        RouteIndexesByConstellation.Clear();
        ConstellationKeyByRouteIndex.Clear();
    }
}
