/*
 * Detects whether the plugin registered under PluginGuid is loaded by the BepInEx chainloader, and
 * reports that plugin's version string. Installed probes once and then returns the cached answer,
 * even if the plugin table changes later. Version looks the table up again on every read and falls
 * back to the literal "unknown" when the entry, its metadata or its version is missing, or the
 * lookup throws.
 */
using System;
using BepInEx.Bootstrap;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class ClickableTerminalCompat
    {
        internal const string PluginGuid = "dev.davesco.ClickableTerminal";

        /// <summary>
        /// _probed is set before the lookup runs, so a lookup that throws still counts as probed
        /// and leaves _present false for the rest of the session.
        /// </summary>
        private static bool _probed;
        private static bool _present;

        internal static bool Installed
        {
            get
            {
                if (_probed)
                {
                    return _present;
                }
                _probed = true;
                try
                {
                    _present = Chainloader.PluginInfos != null
                        && Chainloader.PluginInfos.ContainsKey(PluginGuid);
                }
                catch
                {
                    _present = false;
                }
                return _present;
            }
        }

        internal static string Version
        {
            get
            {
                try
                {
                    BepInEx.PluginInfo info;
                    if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.TryGetValue(PluginGuid, out info))
                    {
                        if (info != null && info.Metadata != null && info.Metadata.Version != null)
                        {
                            return info.Metadata.Version.ToString();
                        }
                    }
                }
                catch
                {
                    // fall through
                }
                return "unknown";
            }
        }
    }
}
