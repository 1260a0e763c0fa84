/*
 * Turns the fuel settings held in the bootstrap's config entries into numbers: tank size, default
 * entry cost, and per-moon costs chosen by company status, an emergency-name match or a normalised
 * risk tier. Per-tier costs come from a comma-separated name=value map that is parsed again on
 * every lookup. Keys are normalised to lowercase letters and digits, so case, spacing and
 * punctuation don't matter. The constellation-aware cost methods hand off to the moon fuel
 * catalogue and return only its cost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class ShipFuelConfig
    {
        internal const string MoonFuelCostByTierConfigName = "Moon Prices by Risk";

        /// <summary>
        /// At least 1, and 100 when the config entry is absent; the default entry cost is clamped
        /// at 0 and falls back to 14.
        /// </summary>
        internal static float TankSize => Math.Max(1f, ShipSystemsBootstrap.FuelTankSize?.Value ?? 100f);
        internal static float DefaultEntryCost => Math.Max(0f, ShipSystemsBootstrap.DefaultConstellationEntryFuelCost?.Value ?? 14f);

        /// <summary>
        /// Company moons take the map's Company value, or 0. Emergency moons take the emergency
        /// cost. Any other moon takes the value for its normalised tier, otherwise the map's
        /// Unknown value, otherwise 12. Map values found are clamped at 0.
        /// </summary>
        internal static float GetMoonFuelCost(string moonName, string riskTier, bool isCompanyMoon)
        {
            if (isCompanyMoon)
                return GetNamedFloat(ShipSystemsBootstrap.MoonFuelCostByTier?.Value, "Company", 0f);
            if (IsEmergencyMoon(moonName))
                return Math.Max(0f, ShipSystemsBootstrap.EmergencyMoonFuelCost?.Value ?? 0f);

            string normalizedRisk = NormalizeRiskTier(riskTier);
            return GetNamedFloat(ShipSystemsBootstrap.MoonFuelCostByTier?.Value, normalizedRisk, GetNamedFloat(ShipSystemsBootstrap.MoonFuelCostByTier?.Value, "Unknown", 12f));
        }

        internal static float GetMoonFuelCostForConstellation(string moonName, string riskTier, string constellationName, bool isCompanyMoon)
        {
            return MoonFuelCatalogue.ResolveMoonCost(moonName, riskTier, constellationName, isCompanyMoon).Cost;
        }

        internal static float GetConstellationEntryFuelCost(string moonName, string constellationName, bool isCompanyMoon)
        {
            return MoonFuelCatalogue.ResolveEntryCost(moonName, constellationName, isCompanyMoon).Cost;
        }

        /// <summary>
        /// Both sides are normalised, then the needles are matched as substrings: with the setting
        /// "test, emerg", moon "Test-Moon 7" becomes "testmoon7" and matches "test".
        /// </summary>
        internal static bool IsEmergencyMoon(string moonName)
        {
            string normalizedMoon = NormalizeKey(moonName);
            if (string.IsNullOrWhiteSpace(normalizedMoon))
                return false;

            string rawNames = ShipSystemsBootstrap.EmergencyMoonNameContains?.Value ?? string.Empty;
            string[] needles = rawNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawNeedle in needles)
            {
                string needle = NormalizeKey(rawNeedle);
                if (needle.Length > 0 && normalizedMoon.Contains(needle))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test for either of two fixed words; null or blank names are
        /// never company moons.
        /// </summary>
        internal static bool IsCompanyMoonName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return name.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Skips entries with no '=' or with '=' first, entries whose key normalises to empty, and
        /// values that don't parse; a later duplicate key overwrites an earlier one. Example: "S =
        /// 30, a=20.5, =4" yields s=30 and a=20.5.
        /// </summary>
        internal static Dictionary<string, float> ParseFloatMap(string raw)
        {
            Dictionary<string, float> result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw))
                return result;

            string[] entries = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                int split = entry.IndexOf('=');
                if (split <= 0)
                    continue;

                string key = NormalizeKey(entry.Substring(0, split));
                string valueText = entry.Substring(split + 1).Trim();
                if (key.Length > 0 && float.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    result[key] = value;
            }

            return result;
        }

        /// <summary>
        /// Example: " Risk-Level A+ " becomes "risklevela".
        /// </summary>
        internal static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Looks the key up after normalising it the same way as the map keys; negative values
        /// become 0, and a missing key yields the fallback unchanged.
        /// </summary>
        private static float GetNamedFloat(string raw, string key, float fallback)
        {
            Dictionary<string, float> values = ParseFloatMap(raw);
            return values.TryGetValue(NormalizeKey(key), out float value) ? Math.Max(0f, value) : fallback;
        }

        /// <summary>
        /// The first hit in the order company or safe, then s, a, b, c and d wins, wherever it
        /// appears in the normalised text: "B+" gives B and "Company" gives Company.
        /// </summary>
        private static string NormalizeRiskTier(string riskTier)
        {
            string normalized = NormalizeKey(riskTier);
            if (normalized.Length == 0)
                return "Unknown";
            if (normalized.Contains("company") || normalized.Contains("safe"))
                return "Company";
            if (normalized.Contains("s"))
                return "S";
            if (normalized.Contains("a"))
                return "A";
            if (normalized.Contains("b"))
                return "B";
            if (normalized.Contains("c"))
                return "C";
            if (normalized.Contains("d"))
                return "D";
            return "Unknown";
        }
    }
}
