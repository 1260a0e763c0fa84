/*
 * Fuel pricing helpers built on BepInEx config values. ShipFuelConfig applies floors and defaults
 * and prices a moon in this order: company rate, then emergency rate, then a normalized risk tier
 * read from a "key=value" list. Several of its methods forward to MoonFuelCatalogue.
 * ShipFuelConstellationMap parses constellation listings from an external config file and caches
 * them until the file's write time changes. It matches a level to the first constellation that
 * names it and stores that constellation's level indexes in FuelRouteConstellationIndexCache.
 * NormalizeKey, which keeps lowercase letters and digits only, is the shared key form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel.Economy;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class ShipFuelConfig
    {
        internal const string MoonFuelCostByTierConfigName = "Moon Prices by Risk";

        /// <summary>
        /// At least 1, and 100 when the config entry is absent.
        /// </summary>
        internal static float TankSize => Math.Max(1f, ShipSystemsBootstrap.FuelTankSize?.Value ?? 100f);

        /// <summary>
        /// Never negative, and 14 when the config entry is absent.
        /// </summary>
        internal static float DefaultEntryCost => Math.Max(0f, ShipSystemsBootstrap.DefaultConstellationEntryFuelCost?.Value ?? 14f);

        /// <summary>
        /// The config string is parsed again on every call. If the normalized tier is not listed,
        /// the "Unknown" entry is used, and if that is not listed either, 12.
        /// </summary>
        internal static float GetMoonFuelCost(string moonName, string riskTier, bool isCompanyMoon)
        {
            if (isCompanyMoon)
            {
                return GetNamedFloat(ShipSystemsBootstrap.MoonFuelCostByTier?.Value, "Company", 0f);
            }

            if (IsEmergencyMoon(moonName))
            {
                return Math.Max(0f, ShipSystemsBootstrap.EmergencyMoonFuelCost?.Value ?? 0f);
            }

            string normalizedTier = NormalizeRiskTier(riskTier);
            return GetNamedFloat(ShipSystemsBootstrap.MoonFuelCostByTier?.Value, normalizedTier, GetNamedFloat(ShipSystemsBootstrap.MoonFuelCostByTier?.Value, "Unknown", 12f));
        }

        /// <summary>
        /// Company moons cost nothing here. Every other moon's cost is derived from its
        /// constellation's entry cost.
        /// </summary>
        internal static float GetMoonFuelCostForConstellation(string constellationName, bool isCompanyMoon)
        {
            if (isCompanyMoon)
            {
                return 0f;
            }

            return MoonFuelPriceResolver.DeriveMoonCostFromEntryCost(GetConstellationEntryFuelCost(constellationName));
        }

        internal static float GetMoonFuelCostForConstellation(string moonName, string riskTier, string constellationName, bool isCompanyMoon)
        {
            return MoonFuelCatalogue.ResolveMoonCost(moonName, riskTier, constellationName, isCompanyMoon).Cost;
        }

        internal static float GetConstellationEntryFuelCost(string constellationName)
        {
            return GetConstellationEntryFuelCost(null, constellationName, false);
        }

        internal static float GetConstellationEntryFuelCost(string moonName, string constellationName, bool isCompanyMoon)
        {
            return MoonFuelCatalogue.ResolveEntryCost(moonName, constellationName, isCompanyMoon).Cost;
        }

        internal static bool IsFuelBlacklistedMoon(string moonName)
        {
            return MoonFuelCatalogue.IsBlacklisted(moonName);
        }

        /// <summary>
        /// Matches when the normalized moon name contains any normalized comma-separated token. For
        /// example, the token "Emergency" matches a moon named "Emergency-Port". Tokens that
        /// normalize to empty are ignored.
        /// </summary>
        internal static bool IsEmergencyMoon(string moonName)
        {
            string normalized = NormalizeKey(moonName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            string[] tokens = (ShipSystemsBootstrap.EmergencyMoonNameContains?.Value ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = NormalizeKey(tokens[i]);
                if (token.Length > 0 && normalized.Contains(token))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A case-insensitive substring test for either word, so any name containing one of them
        /// counts.
        /// </summary>
        internal static bool IsCompanyMoonName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Parses "key=value" pairs separated by commas. Keys are normalized and values parsed with
        /// invariant culture. For example, "S=30, A=2.5, x=oops, =4" gives s→30 and a→2.5. Entries
        /// with no key, no '=' or a bad number are skipped, and a later duplicate key overwrites an
        /// earlier one.
        /// </summary>
        internal static Dictionary<string, float> ParseFloatMap(string raw)
        {
            Dictionary<string, float> parsed = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return parsed;
            }

            string[] entries = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                int split = entries[i].IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                string key = NormalizeKey(entries[i].Substring(0, split));
                string value = entries[i].Substring(split + 1).Trim();
                if (key.Length > 0 &&
                    float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float price))
                {
                    parsed[key] = price;
                }
            }

            return parsed;
        }

        /// <summary>
        /// For example, "  Route-B 7 " becomes "routeb7". Null or whitespace gives an empty string.
        /// </summary>
        internal static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] chars = value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
            return new string(chars);
        }

        /// <summary>
        /// A found value is clamped to zero or more, but the fallback is returned unchanged.
        /// </summary>
        private static float GetNamedFloat(string raw, string key, float fallback)
        {
            Dictionary<string, float> values = ParseFloatMap(raw);
            return values.TryGetValue(NormalizeKey(key), out float value)
                ? Math.Max(0f, value)
                : fallback;
        }

        /// <summary>
        /// Checks run in a fixed order: "company" or "safe" first, then the first of the letters s,
        /// a, b, c, d found anywhere in the normalized text. So "a+" gives "A", while "unknown"
        /// contains none of them and gives "Unknown".
        /// </summary>
        private static string NormalizeRiskTier(string riskTier)
        {
            string normalized = NormalizeKey(riskTier);
            if (string.IsNullOrEmpty(normalized))
            {
                return "Unknown";
            }

            if (normalized.Contains("company") || normalized.Contains("safe"))
            {
                return "Company";
            }

            if (normalized.Contains("s"))
            {
                return "S";
            }

            if (normalized.Contains("a"))
            {
                return "A";
            }

            if (normalized.Contains("b"))
            {
                return "B";
            }

            if (normalized.Contains("c"))
            {
                return "C";
            }

            if (normalized.Contains("d"))
            {
                return "D";
            }

            return "Unknown";
        }
    }

    internal static class ShipFuelConstellationMap
    {
        /// <summary>
        /// The parsed listing and the file write time it came from. A missing file is stored as
        /// MinValue with an empty list, so it is not read again until the file appears.
        /// </summary>
        private static List<Entry> _cachedEntries;
        private static DateTime _cachedWriteTimeUtc;

        /// <summary>
        /// Returns false with empty outputs when the level is null or no entry matches. Otherwise
        /// the first matching entry in file order wins. When no level in the array matches, the
        /// given routeIndex, if zero or more, becomes the only index.
        /// </summary>
        internal static bool TryResolveRoute(int routeIndex, SelectableLevel level, SelectableLevel[] levels, out string constellationKey, out string constellationName, out int[] routeIndexes)
        {
            constellationKey = string.Empty;
            constellationName = string.Empty;
            routeIndexes = Array.Empty<int>();
            if (level == null)
            {
                return false;
            }

            List<Entry> entries = Load();
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (MoonMatches(level, entry.MoonNames))
                {
                    constellationKey = entry.Key;
                    constellationName = entry.DisplayName;
                    routeIndexes = BuildRouteIndexes(levels, entry.MoonNames);
                    if (routeIndexes.Length == 0 && routeIndex >= 0)
                    {
                        routeIndexes = new[] { routeIndex };
                    }

                    FuelRouteConstellationIndexCache.Remember(constellationKey, routeIndexes);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads lines starting with the listing key and splits the value after '=' on ';' into
        /// "Name: moon, moon" groups. For example, "ManualSetupListing = Alpha: One, Two; Beta:
        /// Three" yields two entries. Groups without ':', a name or any moon are skipped. On a read
        /// error, whatever was parsed is cached under that write time.
        /// </summary>
        private static List<Entry> Load()
        {
            string path = Path.Combine(Paths.ConfigPath, "com.github.darmuh.LethalConstellations.cfg");
            DateTime writeTimeUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (_cachedEntries != null && writeTimeUtc == _cachedWriteTimeUtc)
            {
                return _cachedEntries;
            }

            List<Entry> entries = new List<Entry>();
            try
            {
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string trimmed = lines[i].Trim();
                        if (!trimmed.StartsWith("ManualSetupListing", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        int separator = trimmed.IndexOf('=');
                        if (separator < 0)
                        {
                            continue;
                        }

                        string[] constellations = trimmed.Substring(separator + 1).Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int c = 0; c < constellations.Length; c++)
                        {
                            int nameSplit = constellations[c].IndexOf(':');
                            if (nameSplit < 0)
                            {
                                continue;
                            }

                            string name = constellations[c].Substring(0, nameSplit).Trim();
                            List<string> moons = constellations[c].Substring(nameSplit + 1)
                                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(moon => moon.Trim())
                                .Where(moon => !string.IsNullOrWhiteSpace(moon))
                                .ToList();
                            if (string.IsNullOrWhiteSpace(name) || moons.Count == 0)
                            {
                                continue;
                            }

                            entries.Add(new Entry
                            {
                                Key = ShipFuelConfig.NormalizeKey(name),
                                DisplayName = name,
                                MoonNames = moons
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems.Fuel] Failed to read constellation map: " + ex.Message);
            }

            _cachedEntries = entries;
            _cachedWriteTimeUtc = writeTimeUtc;
            return entries;
        }

        /// <summary>
        /// Returns the indexes of matching non-null levels, unique and in ascending order, or an
        /// empty array when either input is null.
        /// </summary>
        private static int[] BuildRouteIndexes(SelectableLevel[] levels, List<string> moonNames)
        {
            if (levels == null || moonNames == null)
            {
                return Array.Empty<int>();
            }

            List<int> indexes = new List<int>();
            for (int i = 0; i < levels.Length; i++)
            {
                SelectableLevel level = levels[i];
                if (level != null && MoonMatches(level, moonNames))
                {
                    indexes.Add(i);
                }
            }

            return indexes.Distinct().OrderBy(index => index).ToArray();
        }

        /// <summary>
        /// Matches when either normalized name contains the other. For example, "41 Example"
        /// becomes "41example", which contains "example". Because every string contains the empty
        /// string, a level whose name normalizes to empty matches any entry with a non-empty moon
        /// name.
        /// </summary>
        private static bool MoonMatches(SelectableLevel level, List<string> moonNames)
        {
            if (level == null || moonNames == null)
            {
                return false;
            }

            string levelName = ShipFuelConfig.NormalizeKey(level.PlanetName);

            for (int i = 0; i < moonNames.Count; i++)
            {
                string candidate = ShipFuelConfig.NormalizeKey(moonNames[i]);
                if (candidate.Length == 0)
                {
                    continue;
                }

                if (levelName.Contains(candidate) ||
                    candidate.Contains(levelName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One parsed constellation: Key is the normalized name, DisplayName the trimmed original.
        /// </summary>
        private sealed class Entry
        {
            internal string Key;
            internal string DisplayName;
            internal List<string> MoonNames = new List<string>();
        }
    }
}
