/*
 * Reads the constellation moon grouping from a fixed config file through
 * MoonCatalogueGrouping.ParseManualSetupListing and caches the parsed listings, rereading only
 * when the file's last write time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // One constellation from the Constellations plugin's own moon grouping (its
    // ManualSetupListing). Members are match tokens (planet path or multiword name).
    internal sealed class ConstellationListing
    {
        /// <summary>
        /// NormalizeKey form of DisplayName; a later group with the same key replaces the earlier
        /// one.
        /// </summary>
        internal string Key;
        internal string DisplayName;
        internal List<string> Moons;
    }

    internal static class ConstellationMoonMap
    {
        private static List<ConstellationListing> _cached;
        private static DateTime _cachedWriteTimeUtc;

        internal static IReadOnlyList<ConstellationListing> LoadListings()
        {
            string configPath = Path.Combine(BepInEx.Paths.ConfigPath, "com.github.darmuh.LethalConstellations.cfg");
            // A missing file maps to DateTime.MinValue, so its empty result stays cached until the
            // file appears.
            DateTime writeTimeUtc = File.Exists(configPath) ? File.GetLastWriteTimeUtc(configPath) : DateTime.MinValue;
            if (_cached != null && writeTimeUtc == _cachedWriteTimeUtc)
                return _cached;

            List<ConstellationListing> listings = null;
            try
            {
                if (File.Exists(configPath))
                    listings = MoonCatalogueGrouping.ParseManualSetupListing(File.ReadAllLines(configPath));
            }
            catch (Exception ex)
            {
                TerminalBootstrap.Log?.LogWarning("[Moons] Failed to read constellation moon map: " + ex.Message);
            }

            // A read or parse failure still caches an empty list under this write time, so it is
            // not retried until the file changes.
            _cached = listings ?? new List<ConstellationListing>();
            _cachedWriteTimeUtc = writeTimeUtc;
            return _cached;
        }
    }

}
