/*
 * Finds the constellation whose configured moon names match a level, and lists the route indexes
 * of every level that belongs to it. Listings are read from a constellation config file only when
 * that file reports a read is needed, and are cached together with its write time. Matching is a
 * two-way substring test on normalised names. Each resolved set of indexes is passed to
 * FuelRouteConstellationIndexCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRIRIXCore.Moons;
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class ShipFuelConstellationMap
    {
        private static List<ConstellationListing> _cachedEntries;
        private static DateTime _cachedWriteTimeUtc = DateTime.MinValue;

        /// <summary>
        /// The first listing with a matching moon wins. If no entry of levels matches that listing
        /// and routeIndex is non-negative, the route becomes just that index. When level is null or
        /// nothing matches, the outputs stay empty and the result is false.
        /// </summary>
        internal static bool TryResolveRoute(int routeIndex, SelectableLevel level, SelectableLevel[] levels, out string constellationKey, out string constellationName, out int[] routeIndexes)
        {
            constellationKey = string.Empty;
            constellationName = string.Empty;
            routeIndexes = Array.Empty<int>();
            if (level == null)
                return false;

            List<ConstellationListing> entries = Load();
            for (int i = 0; i < entries.Count; i++)
            {
                ConstellationListing entry = entries[i];
                if (!MoonMatches(level, entry.Moons))
                    continue;

                constellationKey = entry.Key;
                constellationName = entry.DisplayName;
                routeIndexes = BuildRouteIndexes(levels, entry.Moons);
                if (routeIndexes.Length == 0 && routeIndex >= 0)
                    routeIndexes = new[] { routeIndex };
                FuelRouteConstellationIndexCache.Remember(constellationKey, routeIndexes);
                return true;
            }

            return false;
        }

        private static List<ConstellationListing> Load()
        {
            // NeedsRead decides from whether a cache exists and the stored write time; when no
            // read is needed the cached list is returned as it is.
            if (!ConstellationConfigFile.NeedsRead(_cachedEntries != null, _cachedWriteTimeUtc, out DateTime writeTimeUtc, out _))
                return _cachedEntries;

            List<ConstellationListing> loaded = null;
            try
            {
                loaded = ConstellationConfigFile.ReadSegments(ShipFuelConfig.NormalizeKey);
            }
            catch (Exception e)
            {
                Bootstrap.ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems.Fuel] Failed to read constellation map: " + e.Message);
            }

            // A failed or null read still replaces the cache, with an empty list, and records the
            // write time.
            _cachedEntries = loaded ?? new List<ConstellationListing>();
            _cachedWriteTimeUtc = writeTimeUtc;
            return _cachedEntries;
        }

        /// <summary>
        /// Returns the positions in levels whose planet matches any listed moon, in ascending
        /// order; null levels are skipped.
        /// </summary>
        private static int[] BuildRouteIndexes(SelectableLevel[] levels, List<string> moonNames)
        {
            if (levels == null || moonNames == null)
                return Array.Empty<int>();

            List<int> indexes = new List<int>();
            for (int i = 0; i < levels.Length; i++)
            {
                SelectableLevel level = levels[i];
                if (level != null && MoonMatches(level, moonNames))
                    indexes.Add(i);
            }

            return indexes.Distinct().OrderBy(index => index).ToArray();
        }

        /// <summary>
        /// Either normalised name may contain the other: level "7 Alpha" gives "7alpha", which
        /// matches both "Alpha" and "7 Alpha Prime". Names that normalise to empty are skipped,
        /// since an empty key would be contained in every name.
        /// </summary>
        private static bool MoonMatches(SelectableLevel level, List<string> moonNames)
        {
            if (level == null || moonNames == null)
                return false;

            string normalizedLevel = ShipFuelConfig.NormalizeKey(level.PlanetName);
            foreach (string moonName in moonNames)
            {
                string key = ShipFuelConfig.NormalizeKey(moonName);
                if (key.Length == 0)
                    continue;
                if (normalizedLevel.Contains(key) || key.Contains(normalizedLevel))
                    return true;
            }

            return false;
        }
    }
}
