/*
 * Decides whether a constellation is unlocked from the number of quotas fulfilled so far. An
 * external quota gate is checked first; otherwise Load parses a config file of [Constellation:
 * Name] sections with Enabled and RequiredQuotaCount keys into rules keyed by
 * MoonCatalogueGrouping.NormalizeKey, cached until the file's write time changes. Flush commits
 * each section when the next header or the end of file is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class ConstellationUnlockRules
    {
        /// <summary>
        /// Captures the section name up to the closing bracket; e.g. "[Constellation: Outer Rim]"
        /// yields "Outer Rim".
        /// </summary>
        private static readonly Regex SectionPattern = new Regex(
            @"^\[Constellation:\s*(.+?)\]\s*$",
            RegexOptions.Compiled);

        private static Dictionary<string, Rule> _cachedRules;
        private static DateTime _cachedWriteTimeUtc;

        private sealed class Rule
        {
            internal string DisplayName;
            internal bool Enabled;
            internal int RequiredQuotaCount;
        }

        internal static bool IsUnlocked(string constellationName)
        {
            if (string.IsNullOrWhiteSpace(constellationName))
                return false;

            // A quota gate for this constellation wins over the file rule.
            if (ZENRIRIXCore.Modules.Quota.QuotaUnlockGates.TryGetUnlockQuota("constellation", constellationName, out int dawnQuota))
                return (TimeOfDay.Instance != null ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota) : 0) >= dawnQuota;

            // No rule for the normalized name means the constellation is open, as does a disabled
            // rule or a quota count of zero below.
            if (!Load().TryGetValue(MoonCatalogueGrouping.NormalizeKey(constellationName), out Rule rule))
                return true;

            if (!rule.Enabled || rule.RequiredQuotaCount <= 0)
                return true;

            // A missing TimeOfDay counts as zero quotas, so any rule needing one or more stays
            // locked; e.g. RequiredQuotaCount 3 with 2 fulfilled returns false.
            int fulfilledQuotas = TimeOfDay.Instance != null ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota) : 0;
            return fulfilledQuotas >= rule.RequiredQuotaCount;
        }

        /// <summary>
        /// Lists the names a given quota count opens by file rules only, ignoring the external
        /// gates; rules with a zero count are left out since they never lock. Names compare
        /// case-insensitively.
        /// </summary>
        internal static HashSet<string> ComputeUnlockedAtQuota(int quota)
        {
            HashSet<string> unlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Rule> entry in Load())
            {
                Rule rule = entry.Value;
                if (rule.Enabled && rule.RequiredQuotaCount > 0 && quota >= rule.RequiredQuotaCount)
                    unlocked.Add(string.IsNullOrWhiteSpace(rule.DisplayName) ? entry.Key : rule.DisplayName);
            }

            return unlocked;
        }

        private static Dictionary<string, Rule> Load()
        {
            string configPath = Path.Combine(BepInEx.Paths.ConfigPath, "LethalMoonUnlocks - Constellations.cfg");
            DateTime writeTimeUtc = File.Exists(configPath) ? File.GetLastWriteTimeUtc(configPath) : DateTime.MinValue;
            if (_cachedRules != null && writeTimeUtc == _cachedWriteTimeUtc)
                return _cachedRules;

            var result = new Dictionary<string, Rule>();
            try
            {
                if (!File.Exists(configPath))
                {
                    _cachedRules = result;
                    _cachedWriteTimeUtc = writeTimeUtc;
                    return result;
                }

                string currentSection = null;
                // Reset per section; a section with neither key yields a disabled rule, which
                // IsUnlocked treats as open.
                bool enabled = false;
                int quota = 0;

                foreach (string rawLine in File.ReadAllLines(configPath))
                {
                    string line = rawLine.Trim();
                    Match sectionMatch = SectionPattern.Match(line);
                    if (sectionMatch.Success)
                    {
                        Flush(result, currentSection, enabled, quota);
                        currentSection = sectionMatch.Groups[1].Value.Trim();
                        enabled = false;
                        quota = 0;
                        continue;
                    }

                    if (currentSection == null || line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    int equalsIndex = line.IndexOf('=');
                    if (equalsIndex < 0)
                        continue;

                    string key = line.Substring(0, equalsIndex).Trim();
                    string value = line.Substring(equalsIndex + 1).Trim();
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                        bool.TryParse(value, out enabled);
                    else if (key.Equals("RequiredQuotaCount", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(value, out quota);
                }

                // Commits the last section, which no following header flushes.
                Flush(result, currentSection, enabled, quota);
            }
            catch (Exception ex)
            {
                TerminalBootstrap.Log?.LogWarning("Failed to read constellation unlock rules: " + ex.Message);
            }

            // After an exception, sections flushed so far are kept and cached under this write
            // time, so the file is not reread until it changes.
            _cachedRules = result;
            _cachedWriteTimeUtc = writeTimeUtc;
            return result;
        }

        private static void Flush(Dictionary<string, Rule> result, string name, bool enabled, int quota)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            // Sections whose names normalize to the same key overwrite one another, so the last in
            // the file wins. Negative quotas clamp to zero, which leaves the rule open.
            result[MoonCatalogueGrouping.NormalizeKey(name)] = new Rule
            {
                DisplayName = name.Trim(),
                Enabled = enabled,
                RequiredQuotaCount = Math.Max(0, quota)
            };
        }
    }

    internal sealed class MoonGroupPlan
    {
        internal string Key;
        internal string DisplayName;
        internal List<int> Members;
        internal bool IsFlat;
        internal bool IsLeftover;
        internal bool IsSpecial;
    }
}
