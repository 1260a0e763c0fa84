using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ZENRIRIXCore.Configuration;

namespace TelviVia.Bootstrap
{
    // Removes retired settings from this module's own config file before the entries
    // bind; the file is rewritten only when a removed setting is present.
    internal static class ShipSystemsConfigPrune
    {
        /// <summary>
        /// Matched by section and key. To retire another setting, add its pair here. A pair absent
        /// from the file is skipped.
        /// </summary>
        private static readonly ConfigDefinition[] RemovedSettings = new[]
        {
            new ConfigDefinition("Compatibility", "Undetected Constellation Entry Fees"),
            new ConfigDefinition("Debug", "Battery Placement Dev Tool")
        };

        private const string ConfigHeader = "## Ship Systems configuration. Removed settings were pruned automatically.";
        private const int UnstampedSchemaVersion = 0;

        // Best effort: a failure is logged and never stops the plugin from loading
        internal static void PruneSafely(ConfigFile config)
        {
            try
            {
                // The path must match the file BepInEx binds under the plugin GUID. Reload runs
                // only after a rewrite, so the in-memory config reflects the pruned file.
                if (Prune(Path.Combine(Paths.ConfigPath, ShipSystemsBootstrap.PluginGuid + ".cfg")))
                    config.Reload();
            }
            catch (Exception exception)
            {
                // Log may be null when this runs before Initialize sets it, and then the warning
                // is dropped.
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[ShipSystems.Config] Removing retired settings from " + ShipSystemsBootstrap.PluginGuid +
                    ".cfg did not finish (" + exception.GetType().Name + "); startup continues on the current " +
                    "config; check that the file is writable.");
            }
        }

        // True only when a removed setting was removed and the file rewritten (after a
        // backup). False when nothing had to go.
        internal static bool Prune(string configPath)
        {
            Dictionary<ConfigDefinition, string> entries = ConfigValuesFile.Read(configPath);
            List<string> removed = new List<string>(RemovedSettings.Length);
            foreach (ConfigDefinition definition in RemovedSettings)
                if (entries.Remove(definition))
                    removed.Add(definition.Section + " / " + definition.Key);

            // With nothing to remove, the file is left untouched and no backup is made.
            if (removed.Count == 0) return false;

            // Returns the backup file's path, which is named in the log below.
            string backup = ConfigValuesFile.WriteAtomic(configPath, entries, ConfigHeader, UnstampedSchemaVersion);
            ShipSystemsBootstrap.Log?.LogInfo(
                "[ShipSystems.Config] Removed retired settings " + string.Join(", ", removed) +
                " from " + Path.GetFileName(configPath) + "; backup: " + Path.GetFileName(backup) + ".");
            return true;
        }
    }
}
