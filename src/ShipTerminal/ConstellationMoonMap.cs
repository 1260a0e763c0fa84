/*
 * Returns the constellation listings, reading the config file only when
 * ConstellationConfigFile.NeedsRead reports that the cache is missing or stale.
 */
using System;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Moons;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // The constellation map, read through ZENRIRIXCore's config reader and cached until the file changes.
    internal static class ConstellationMoonMap
    {
        private static List<ConstellationListing> _cached;
        private static DateTime _cachedWriteTimeUtc;

        internal static IReadOnlyList<ConstellationListing> LoadListings()
        {
            // NeedsRead receives whether a cache exists and the stored write time, and returns the
            // file's current stamp.
            if (!ConstellationConfigFile.NeedsRead(
                _cached != null, _cachedWriteTimeUtc, out DateTime stamp, out _))
                return _cached;

            List<ConstellationListing> read = null;
            try
            {
                read = ConstellationConfigFile.ReadListings(MoonCatalogueGrouping.NormalizeKey);
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning(
                    "[Moons] Failed to read constellation moon map: " + e.Message);
            }

            // A failed read still caches an empty list with the new stamp, so later calls return
            // that empty list until NeedsRead asks for another read.
            _cached = read ?? new List<ConstellationListing>();
            _cachedWriteTimeUtc = stamp;
            return _cached;
        }
    }
}
