using System.Collections.Generic;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>
    /// The live host: rows, prices and purchases go through ShipUpgradeAdapter, the same path
    /// the custom terminal uses, so both terminals show and charge the same thing.
    /// </summary>
    internal sealed class VanillaUpgradesGameHost : IVanillaUpgradesHost
    {
        internal static readonly IVanillaUpgradesHost Instance = new VanillaUpgradesGameHost();

        private VanillaUpgradesGameHost()
        {
        }

        public bool HasHostState
        {
            get
            {
                ShipCommandController controller = ShipCommandController.Instance;
                // The host (or a game that is not listening) always has its own state; a client
                // only once the join sync has delivered the host's refit state.
                return ShipCommandController.IsServerRuntime()
                    || (controller != null && controller.HasHostRefitState);
            }
        }

        public bool CustomTerminalEnabled => TerminalBootstrap.CustomPresentationEnabled;

        // Same test the purchase path uses to decide between buying here and sending a request,
        // so "the result appears on your HUD" is shown exactly when a request was sent.
        public bool IsServer => ShipCommandController.IsServerRuntime();

        public bool IsApplicationCommand(string word)
        {
            return ExternalTerminalApps.ContainsApplication(word);
        }

        public bool IsUpgradePresent(ShipUpgradeId id)
        {
            // The level-one price exists exactly when the host offers the upgrade; a refit whose
            // mod is missing on this machine is hidden as in the custom terminal.
            return ShipUpgradeCatalog.IsActive(id)
                && RefitModPresence.IsRequiredModPresent(id)
                && ShipUpgradeAdapter.TryGetLevelPrice(id, 1, out _);
        }

        public void ReadRows(List<ShipUpgradeRow> into)
        {
            ShipUpgradeAdapter.ReadRefits(into);
        }

        public bool TryGetLevelPrice(ShipUpgradeId id, int level, out int price)
        {
            return ShipUpgradeAdapter.TryGetLevelPrice(id, level, out price);
        }

        public string Purchase(Terminal terminal, ShipUpgradeId id, int level)
        {
            return ShipUpgradeAdapter.Purchase(terminal, id, level);
        }
    }
}
