using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using BepInEx.Bootstrap;

using ZENRIRIXCore.Modules;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Whether the mod an upgrade depends on is loaded. Upgrades without a
    /// required mod are never affected.
    /// </summary>
    internal static class RefitModPresence
    {
        private static readonly Dictionary<string, bool> LoadedByGuid = new(StringComparer.Ordinal);

        private static Func<string, bool> _probeForTests;

        /// <summary>
        /// True unless the upgrade is known and needs a mod that is not loaded.
        /// </summary>
        internal static bool IsRequiredModPresent(ShipUpgradeId upgrade)
        {
            // An id missing from the catalog counts as present here; availability is decided by
            // the catalog lookups elsewhere.
            return !ShipUpgradeCatalog.TryGet(upgrade, out ShipUpgradeDefinition definition)
                || string.IsNullOrEmpty(definition.RequiredModGuid)
                || IsPluginLoaded(definition.RequiredModGuid);
        }

        /// <summary>
        /// Loaded-plugin set read, cached per GUID. A failed read answers
        /// false, fail-closed.
        /// </summary>
        internal static bool IsPluginLoaded(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            // The outcome is cached for the process, so a failed read stays false until the cache
            // is cleared.
            if (LoadedByGuid.TryGetValue(guid, out bool cached))
            {
                return cached;
            }

            Func<string, bool> probe = _probeForTests;
            bool loaded;
            try
            {
                loaded = probe != null ? probe(guid) : ChainloaderHasPlugin(guid);
            }
            catch (Exception exception)
            {
                loaded = false;
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.upgrades.requiredMod." + guid,
                    "[ShipSystems] Could not read whether plugin '" + guid + "' is loaded; upgrades needing it stay unavailable: "
                    + exception.GetType().Name + ": " + exception.Message);
            }

            LoadedByGuid[guid] = loaded;
            return loaded;
        }

        /// <summary>
        /// Not inlining keeps the BepInEx Chainloader reference inside this method, so a test probe
        /// never runs code that touches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ChainloaderHasPlugin(string guid)
        {
            return Chainloader.PluginInfos.ContainsKey(guid);
        }

        /// <summary>
        /// Redirects the probe and resets the cache for injectable tests;
        /// disposing restores the previous probe with a fresh cache.
        /// </summary>
        internal static IDisposable OverrideForTests(Func<string, bool> isPluginLoaded)
        {
            // Overrides can nest; each restore returns the probe that was active when it was
            // created.
            ProbeRestore restore = new ProbeRestore(_probeForTests);
            _probeForTests = isPluginLoaded;
            LoadedByGuid.Clear();
            return restore;
        }

        private sealed class ProbeRestore : IDisposable
        {
            private readonly Func<string, bool> _probe;
            private bool _disposed;

            internal ProbeRestore(Func<string, bool> probe)
            {
                _probe = probe;
            }

            public void Dispose()
            {
                // A second Dispose must not restore a probe that a later override has since set.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _probeForTests = _probe;
                LoadedByGuid.Clear();
            }
        }
    }
}
