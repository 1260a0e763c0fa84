using System;
using System.Collections.Generic;

using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Provider installation kept out of the server config scope so tests
    /// never bind a server config file.
    /// </summary>
    internal static class RefitProviderRegistration
    {
        /// <summary>
        /// Registers the upgrade-state provider, the external quota unlock
        /// source and the upgrade catalog, recording a release in
        /// <paramref name="scope"/> for each registration that was accepted.
        /// </summary>
        public static void Register(
            RefitRegistrations scope,
            IShipUpgradeStateProvider upgradeState,
            IExternalQuotaUnlockSource externalUnlocks,
            Func<IReadOnlyList<string>> upgradeCatalog)
        {
            if (scope == null)
            {
                throw new ArgumentNullException(nameof(scope));
            }

            // A release is recorded only for accepted registrations, so tearing down never
            // unregisters something another owner installed.
            if (ModuleCapabilityRegistry.Register("zenririx.shipsystems.upgrade_state", upgradeState))
            {
                scope.Add("zenririx.shipsystems.upgrade_state", () =>
                    ModuleCapabilityRegistry.Unregister("zenririx.shipsystems.upgrade_state", upgradeState));
            }

            if (ModuleCapabilityRegistry.Register(
                "zenririx.quota.external_unlocks", externalUnlocks))
            {
                scope.Add("zenririx.quota.external_unlocks", () =>
                    ModuleCapabilityRegistry.Unregister(
                        "zenririx.quota.external_unlocks", externalUnlocks));
            }

            // Each release closes over the same delegate that was registered, so Unregister can
            // match it.
            if (QuotaUnlockCatalogs.Register("ship_upgrade", upgradeCatalog))
            {
                scope.Add("ship_upgrade", () =>
                    QuotaUnlockCatalogs.Unregister(
                        "ship_upgrade", upgradeCatalog));
            }
        }
    }
}
