// Stand-in for BepInEx.Configuration.ConfigFile: binds settings and reads/writes them in a plain INI-like .cfg file
// ([Section] headers, '#' comment lines, 'Key = Value' lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Config");

        private readonly object _gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bind order, so the file lists settings in the order the plug-in declared them.
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file that no setting is bound to (yet); kept and written back so nothing is lost.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!ConfigValueText.IsSupported(typeof(T)))
                throw new ArgumentException("Settings of type " + typeof(T).Name + " cannot be stored in a config file.");

            ConfigEntry<T> entry;
            lock (_gate)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    // A clash of types throws ArgumentException here, while BepInEx casts the
                    // existing entry and throws InvalidCastException.
                    throw new ArgumentException("Setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ".");
                }

                // A value already in the file wins over the default.
                T initial = defaultValue;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    if (ConfigValueText.TryRead(stored, typeof(T), out object parsed)) initial = (T)parsed;
                    else Warn("Value '" + stored + "' of " + configDefinition + " is not a valid " + typeof(T).Name + "; using the default.");
                    OrphanedEntries.Remove(configDefinition);
                }

                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, initial, configDescription);
                _entries.Add(configDefinition, entry);
                _order.Add(entry);
                if (SaveOnConfigSet) Save();
            }
            return entry;
        }

        // Re-reads the file: bound settings take the stored values, everything else becomes an orphaned entry.
        public void Reload()
        {
            lock (_gate)
            {
                List<KeyValuePair<ConfigDefinition, string>> stored = Read(ConfigFilePath);
                OrphanedEntries.Clear();
                _reloading = true;
                try
                {
                    foreach (KeyValuePair<ConfigDefinition, string> pair in stored)
                    {
                        if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                        else OrphanedEntries[pair.Key] = pair.Value;
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Written beside the target first and swapped in, so a failed write never leaves a half file.
                string temp = ConfigFilePath + ".tmp";
                // BepInEx writes the file in place with a UTF-8 byte-order mark; this stub writes
                // a temporary file without a mark and swaps it in.
                File.WriteAllText(temp, Format(), new UTF8Encoding(false));
                if (File.Exists(ConfigFilePath)) File.Replace(temp, ConfigFilePath, null);
                else File.Move(temp, ConfigFilePath);
            }
        }

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        internal static void Warn(string message) => Log.LogWarning(message);

        private string Format()
        {
            var sb = new StringBuilder();
            if (OwnerMetadata != null)
            {
                // The header wording differs from BepInEx, which writes "## Settings file was
                // created by plugin Name vVersion" and then "## Plugin GUID: GUID" on two lines.
                sb.Append("## Settings of ").Append(OwnerMetadata.Name).Append(' ').Append(OwnerMetadata.Version)
                    .Append(" (").Append(OwnerMetadata.GUID).AppendLine(")");
                sb.AppendLine();
            }

            // Orphans read from above any section header go back where they came from.
            foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section.Length == 0))
                sb.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value);

            IEnumerable<string> sections = _order.Select(e => e.Definition.Section)
                .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                .Where(s => s.Length > 0)
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]");
                sb.AppendLine();
                foreach (ConfigEntryBase entry in _order.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Replace("\r\n", "\n").Split('\n'))
                        if (line.Length > 0) sb.Append("## ").AppendLine(line);
                    sb.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(ConfigValueText.Write(entry.DefaultValue, entry.SettingType));
                    // For a [Flags] enum, BepInEx adds a line saying that several values can be
                    // combined with commas; this stub writes only the list of names.
                    if (entry.Description.AcceptableValues != null)
                        sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum)
                        sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
                    sb.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    sb.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value);
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        // Reads every 'Key = Value' line with its section; comments, blank and malformed lines are skipped, a repeated
        // key keeps its last value.
        private static List<KeyValuePair<ConfigDefinition, string>> Read(string path)
        {
            var result = new List<KeyValuePair<ConfigDefinition, string>>();
            if (!File.Exists(path)) return result;
            var index = new Dictionary<ConfigDefinition, int>();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                ConfigDefinition definition;
                try
                {
                    definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                }
                catch (ArgumentException)
                {
                    continue;
                }
                string value = line.Substring(eq + 1).Trim();
                if (index.TryGetValue(definition, out int at)) result[at] = new KeyValuePair<ConfigDefinition, string>(definition, value);
                else
                {
                    index[definition] = result.Count;
                    result.Add(new KeyValuePair<ConfigDefinition, string>(definition, value));
                }
            }
            return result;
        }
    }
}
