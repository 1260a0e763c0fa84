// Working replacement for ZENRIRIXCore.Configuration (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace ZENRIRIXCore.Configuration
{
    /// <summary>
    /// Reads and rewrites a BepInEx .cfg file as plain text (section, key and raw value), without
    /// binding anything; used to drop retired settings before a plug-in binds its entries.
    /// </summary>
    public static class ConfigValuesFile
    {
        private sealed class DefinitionComparer : IEqualityComparer<ConfigDefinition>
        {
            public bool Equals(ConfigDefinition a, ConfigDefinition b)
            {
                if (ReferenceEquals(a, b)) return true;
                if (a == null || b == null) return false;
                return string.Equals(a.Section, b.Section, StringComparison.Ordinal)
                    && string.Equals(a.Key, b.Key, StringComparison.Ordinal);
            }

            public int GetHashCode(ConfigDefinition d)
            {
                return ((d.Section ?? string.Empty).GetHashCode() * 397) ^ (d.Key ?? string.Empty).GetHashCode();
            }
        }

        /// <summary>Every "Key = Value" line by section and key, in file order; empty when the file is missing.</summary>
        public static Dictionary<ConfigDefinition, string> Read(string configPath)
        {
            var entries = new Dictionary<ConfigDefinition, string>(new DefinitionComparer());
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            {
                return entries;
            }

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                ConfigDefinition definition;
                try
                {
                    definition = new ConfigDefinition(section, key);
                }
                catch (ArgumentException)
                {
                    // A line no setting could have been written as; it is not carried over.
                    continue;
                }

                entries[definition] = value;
            }

            return entries;
        }

        /// <summary>
        /// Writes the entries (grouped by section in the order met) under the header, through a
        /// temporary file that replaces the original, after copying the original to a timestamped
        /// backup. A positive schema version is stamped below the header. Returns the backup's path
        /// (null when there was no file to back up).
        /// </summary>
        public static string WriteAtomic(string configPath, Dictionary<ConfigDefinition, string> entries, string header, int schemaVersion)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                throw new ArgumentException("A config path is required.", nameof(configPath));
            }

            var sections = new List<string>();
            var bySection = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, string> entry in entries ?? new Dictionary<ConfigDefinition, string>())
            {
                string section = entry.Key.Section ?? string.Empty;
                if (!bySection.TryGetValue(section, out List<KeyValuePair<string, string>> list))
                {
                    list = new List<KeyValuePair<string, string>>();
                    bySection.Add(section, list);
                    sections.Add(section);
                }

                list.Add(new KeyValuePair<string, string>(entry.Key.Key, entry.Value ?? string.Empty));
            }

            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(header))
            {
                text.Append(header).Append('\n');
            }

            if (schemaVersion > 0)
            {
                text.Append("## Schema version: ").Append(schemaVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            foreach (string section in sections)
            {
                text.Append('\n').Append('[').Append(section).Append("]\n");
                foreach (KeyValuePair<string, string> pair in bySection[section])
                {
                    text.Append(pair.Key).Append(" = ").Append(pair.Value).Append('\n');
                }
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(configPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string backup = null;
            if (File.Exists(configPath))
            {
                backup = configPath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".bak";
                File.Copy(configPath, backup, true);
            }

            string temporary = configPath + ".tmp";
            File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(configPath))
            {
                File.Replace(temporary, configPath, null);
            }
            else
            {
                File.Move(temporary, configPath);
            }

            return backup;
        }
    }
}
