/*
 * Checks constellation unlocks against the number of fulfilled quotas. IsUnlocked asks
 * QuotaUnlockGates first and falls back to rules that Load parses from the config file and caches
 * by its last write time; ComputeUnlockedAtQuota uses only the parsed rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // Decides whether a constellation is unlocked. A quota gate known to ZENRIRIXCore wins; otherwise
    // the quota count from LethalMoonUnlocks' constellation config applies.
    internal static class ConstellationUnlockRules
    {
        /// <summary>
        /// Matches a header such as "[Constellation: Name]" and captures the name without
        /// surrounding spaces.
        /// </summary>
        private static readonly Regex SectionPattern = new Regex(
            @"^\[Constellation:\s*(.+?)\]\s*$", RegexOptions.Compiled);

        private static Dictionary<string, Rule> _cachedRules;
        private static DateTime _cachedWriteTimeUtc;

        /// <summary>
        /// Blank names are locked; with a quota gate of 3 and 2 fulfilled quotas the result is
        /// false. Without TimeOfDay the count is 0, and a negative count is clamped to 0.
        /// </summary>
        internal static bool IsUnlocked(string constellationName)
        {
            if (string.IsNullOrWhiteSpace(constellationName)) return false;
            if (QuotaUnlockGates.TryGetUnlockQuota("constellation", constellationName, out int catalogueQuota))
                return (TimeOfDay.Instance != null ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota) : 0) >= catalogueQuota;

            // A constellation with no parsed rule, a disabled rule or a required count of 0 is
            // unlocked.
            if (!Load().TryGetValue(MoonCatalogueGrouping.NormalizeKey(constellationName), out var rule))
                return true;
            if (!rule.Enabled || rule.RequiredQuotaCount <= 0)
                return true;

            int current = TimeOfDay.Instance != null ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota) : 0;
            return current >= rule.RequiredQuotaCount;
        }

        // The constellations whose enabled config rule is met at the given quota count.
        internal static HashSet<string> ComputeUnlockedAtQuota(int quota)
        {
            // Case-insensitive set of display names, falling back to the normalized key when the
            // name is blank; quota gates and zero-count rules are not included.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Load())
            {
                Rule rule = pair.Value;
                if (!rule.Enabled || rule.RequiredQuotaCount <= 0 || quota < rule.RequiredQuotaCount)
                    continue;

                result.Add(string.IsNullOrWhiteSpace(rule.DisplayName) ? pair.Key : rule.DisplayName);
            }

            return result;
        }

        /// <summary>
        /// Rereads the file only when its last write time differs from the cached one; a missing
        /// file uses DateTime.MinValue as its stamp and caches an empty set.
        /// </summary>
        private static Dictionary<string, Rule> Load()
        {
            string filePath = Path.Combine(Paths.ConfigPath, "LethalMoonUnlocks - Constellations.cfg");
            var stamp = File.Exists(filePath) ? File.GetLastWriteTimeUtc(filePath) : DateTime.MinValue;
            if (_cachedRules != null && stamp == _cachedWriteTimeUtc)
                return _cachedRules;

            var result = new Dictionary<string, Rule>();
            try
            {
                if (!File.Exists(filePath))
                {
                    _cachedRules = result;
                    _cachedWriteTimeUtc = stamp;
                    return result;
                }

                string currentName = null;
                bool enabled = false;
                int quota = 0;

                // Key/value lines before the first header are ignored, and each header flushes the
                // previous section before resetting the defaults to disabled and 0.
                foreach (string raw in File.ReadAllLines(filePath))
                {
                    string line = raw.Trim();
                    Match match = SectionPattern.Match(line);
                    if (match.Success)
                    {
                        Flush(result, currentName, enabled, quota);
                        currentName = match.Groups[1].Value.Trim();
                        enabled = false;
                        quota = 0;
                        continue;
                    }

                    if (currentName == null || line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    int separator = line.IndexOf('=');
                    if (separator < 0)
                        continue;

                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    // A failed TryParse sets enabled to false or quota to 0, so an unreadable
                    // value counts as disabled or as no requirement.
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                        bool.TryParse(value, out enabled);
                    else if (key.Equals("RequiredQuotaCount", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(value, out quota);
                }

                // Flushes the last section, which has no following header.
                Flush(result, currentName, enabled, quota);
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning("Failed to read constellation unlock rules: " + e.Message);
            }

            // After an exception the partly filled rules are cached with the new stamp, so the
            // file is not reread until its write time changes.
            _cachedRules = result;
            _cachedWriteTimeUtc = stamp;
            return result;
        }

        /// <summary>
        /// A later section with the same normalized name replaces the earlier one, and negative
        /// counts are stored as 0.
        /// </summary>
        private static void Flush(Dictionary<string, Rule> result, string name, bool enabled, int quota)
        {
            if (string.IsNullOrWhiteSpace(name)) return;

            result[MoonCatalogueGrouping.NormalizeKey(name)] = new Rule
            {
                DisplayName = name.Trim(),
                Enabled = enabled,
                RequiredQuotaCount = Math.Max(0, quota)
            };
        }

        private sealed class Rule
        {
            internal string DisplayName;
            internal bool Enabled;
            internal int RequiredQuotaCount;
        }
    }
}
