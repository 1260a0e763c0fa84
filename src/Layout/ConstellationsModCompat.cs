/*
 * Reads optional constellation subtitles and descriptions from the config that Lethal
 * Constellations generates, but only when that plugin is loaded. Installed checks the BepInEx
 * chainloader once and caches the result. Lookups go through LoadDescriptions, which parses the
 * config again only when its last write time changes. It keeps keys ending in " infoText" and runs
 * each value through FormatDescription to split off a subtitle. GetDescription and GetSubtitle
 * return empty strings when the plugin is absent, the name is blank or no entry matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Optional metadata from Lethal Constellations. The existing
    /// public API has no metadata accessor, so this bounded read-only compatibility
    /// path parses its generated config when that plugin is present.
    /// </summary>
    internal static class ConstellationsModCompat
    {
        internal const string PluginGuid = "com.github.darmuh.LethalConstellations";

        private const string GeneratedConfigFileName = "LethalConstellations_Generated.cfg";
        private const string InfoTextKeySuffix = " infoText";
        private static bool _probed;
        private static bool _present;
        private static Dictionary<string, Description> _cachedDescriptions;
        private static DateTime _cachedWriteTimeUtc = DateTime.MinValue;

        internal static bool Installed
        {
            get
            {
                // The probe runs once; an exception from the chainloader counts as absent, and the
                // cached answer is never refreshed.
                if (_probed) return _present;
                _probed = true;
                try
                {
                    _present = Chainloader.PluginInfos != null &&
                               Chainloader.PluginInfos.ContainsKey(PluginGuid);
                }
                catch
                {
                    _present = false;
                }

                return _present;
            }
        }

        internal static bool CanDisplay(string constellationName, string constellationKey)
        {
            // Checks only that the plugin is present and that either the name or the key is
            // non-blank; the config file is not consulted.
            return Installed &&
                (!string.IsNullOrWhiteSpace(constellationName) ||
                 !string.IsNullOrWhiteSpace(constellationKey));
        }

        internal static string GetDescription(string constellationName)
        {
            return Lookup(constellationName).Body;
        }

        internal static string GetSubtitle(string constellationName)
        {
            var metadata = Lookup(constellationName);
            // A subtitle that matches the trimmed name, ignoring case, is suppressed: name "Orion
            // " with subtitle "orion" returns an empty string.
            return string.Equals(
                metadata.Subtitle,
                (constellationName ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : metadata.Subtitle;
        }

        private static Description Lookup(string constellationName)
        {
            if (!Installed || string.IsNullOrWhiteSpace(constellationName))
                return Description.Empty;

            Dictionary<string, Description> descriptions = LoadDescriptions();
            // The dictionary ignores case, so the trimmed name matches keys regardless of case.
            return descriptions.TryGetValue(constellationName.Trim(), out Description metadata)
                ? metadata
                : Description.Empty;
        }

        private static Dictionary<string, Description> LoadDescriptions()
        {
            string filePath = Path.Combine(Paths.ConfigPath, GeneratedConfigFileName);
            // A missing file maps to DateTime.MinValue, so an empty result stays cached until the
            // file appears or changes.
            DateTime currentWriteTimeUtc = File.Exists(filePath)
                ? File.GetLastWriteTimeUtc(filePath)
                : DateTime.MinValue;
            if (_cachedDescriptions != null && currentWriteTimeUtc == _cachedWriteTimeUtc)
                return _cachedDescriptions;

            var descriptions = new Dictionary<string, Description>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(filePath))
                {
                    string[] lines = File.ReadAllLines(filePath);
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        // Skips blank lines, '#' comments and '[' section headers.
                        if (line.Length == 0 || line[0] == '#' || line[0] == '[')
                            continue;

                        int separator = line.IndexOf('=');
                        if (separator < 0) continue;

                        // Splits at the first '=' only, so a value may itself contain '='.
                        string key = line.Substring(0, separator).TrimEnd();
                        // The suffix match is ordinal and case-sensitive: "Alpha Sector infoText =
                        // ..." yields the name "Alpha Sector".
                        if (!key.EndsWith(InfoTextKeySuffix, StringComparison.Ordinal))
                            continue;

                        string constellationName = key
                            .Substring(0, key.Length - InfoTextKeySuffix.Length)
                            .Trim();
                        if (constellationName.Length == 0) continue;

                        Description metadata = FormatDescription(
                            line.Substring(separator + 1).Trim());
                        // Entries whose subtitle and body are both empty are dropped, and a later
                        // duplicate key overwrites an earlier one.
                        if (metadata.Subtitle.Length > 0 || metadata.Body.Length > 0)
                            descriptions[constellationName] = metadata;
                    }
                }
            }
            catch (Exception e)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[ShipLayout] Failed to read constellation descriptions: " + e.Message);
            }

            // After a read error, whatever was parsed so far is cached under the current write
            // time, so the file is not read again until it changes.
            _cachedDescriptions = descriptions;
            _cachedWriteTimeUtc = currentWriteTimeUtc;
            return descriptions;
        }

        /// <summary>
        /// TOML descriptions are stored as single-line strings. Literal escape
        /// sequences become line breaks; a leading title line followed by a blank
        /// line is split off as the subtitle and the remaining lines are joined.
        /// </summary>
        private static Description FormatDescription(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return Description.Empty;

            // The two-character literal \r\n is replaced first so it becomes one break; replacing
            // \n first would leave a \r that turns into a second break. Literal tabs become
            // spaces.
            string normalized = raw
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\\r", "\n")
                .Replace("\\t", " ");

            string[] rawLines = normalized.Split('\n');
            var lines = new List<string>(rawLines.Length);
            string detachedHeading = string.Empty;
            for (int index = 0; index < rawLines.Length; index++)
            {
                string line = rawLines[index].Trim();
                if (line.Length == 0) continue;

                // Only the first non-blank line can become the heading, and only if it looks like
                // a title, is followed directly by a blank line and has content after it. For
                // "Sector A - Outer Rim\n\nBody text.", the subtitle is "Outer Rim" and the body
                // is "Body text."; the part before " - " is discarded.
                if (lines.Count == 0 &&
                    detachedHeading.Length == 0 &&
                    IsTitleLine(line) &&
                    HasLaterContent(rawLines, index) &&
                    index + 1 < rawLines.Length &&
                    rawLines[index + 1].Trim().Length == 0)
                {
                    int separator = line.IndexOf(" - ", StringComparison.Ordinal);
                    detachedHeading = line.Substring(separator + 3).Trim();
                    continue;
                }

                lines.Add(line);
            }
            // The remaining lines are joined with single spaces, so line breaks in the body do not
            // survive.
            return new Description(detachedHeading, string.Join(" ", lines.ToArray()).Trim());
        }

        private static bool IsTitleLine(string line)
        {
            // A title line contains " - ", has no period and is at most 64 characters long.
            return line.IndexOf(" - ", StringComparison.Ordinal) >= 0 &&
                   line.IndexOf('.') < 0 &&
                   line.Length <= 64;
        }

        private static bool HasLaterContent(string[] lines, int index)
        {
            for (int later = index + 1; later < lines.Length; later++)
            {
                if (lines[later].Trim().Length > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// The constructor turns nulls into empty strings, so callers can test Length without null
        /// checks.
        /// </summary>
        private struct Description
        {
            internal static readonly Description Empty = new Description(string.Empty, string.Empty);

            internal readonly string Subtitle;
            internal readonly string Body;

            internal Description(string subtitle, string body)
            {
                Subtitle = subtitle ?? string.Empty;
                Body = body ?? string.Empty;
            }
        }
    }
}
