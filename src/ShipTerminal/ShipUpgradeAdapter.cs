/*
 * Bridges the terminal to the ship command controller for refits. ReadRefits builds one row per
 * catalog upgrade, priced at the next level, by handing controller-bound lookups to AppendRefits.
 * AppendRefits takes delegates so the row logic can run against any source. Purchase and
 * TryGetLevelPrice go to the same controller. Each controller call is wrapped, so an exception
 * becomes a logged warning or a neutral value.
 */
using System;
using System.Collections.Generic;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class ShipUpgradeAdapter
    {
        internal static void ReadRefits(List<ShipUpgradeRow> into)
        {
            // The list is cleared before the controller check, so a missing controller leaves it
            // empty rather than holding old rows.
            into.Clear();
            ShipCommandController controller = GetController();
            if (controller == null)
            {
                return;
            }

            try
            {
                // Upgrade state is refreshed before any level, price or availability is read, so
                // the rows reflect it.
                controller.RefreshUpgradeStateForTerminal();
                AppendRefits(
                    into,
                    ShipUpgradeCatalog.All,
                    controller,
                    (owner, id) => GetUpgradeLevel(owner, id),
                    (owner, id, level) => TryGetRefitPrice(owner, id, level, out int price) ? price : (int?)null,
                    (owner, id) => GetUpgradeAvailability(owner, id));
            }
            catch (Exception ex)
            {
                // A failure part-way through keeps any rows that were already added.
                TelviVia.Bootstrap.TerminalBootstrap.Log?.LogWarning($"[ShipUpgrades] Failed to read upgrades: {ex.Message}");
            }
        }

        internal static void AppendRefits<TSource>(
            List<ShipUpgradeRow> into,
            IReadOnlyList<ShipUpgradeDefinition> all,
            TSource source,
            Func<TSource, ShipUpgradeId, int> readLevel,
            Func<TSource, ShipUpgradeId, int, int?> readPrice,
            Func<TSource, ShipUpgradeId, ShipUpgradePurchaseResult> readAvailability)
        {
            for (int i = 0; i < all.Count; i++)
            {
                ShipUpgradeDefinition definition = all[i];
                ShipUpgradeId id = definition.Id;
                // Upgrades whose required mod is not present get no row.
                if (IsHiddenForMissingShipMod(id))
                {
                    continue;
                }

                int level = readLevel(source, id);
                // The row is priced for the next level. If that level has no price, the upgrade
                // gets no row at all.
                int? priceLookup = readPrice(source, id, level + 1);
                if (!priceLookup.HasValue)
                {
                    continue;
                }

                int price = priceLookup.Value;
                ShipUpgradePurchaseResult availability = readAvailability(source, id);
                // Only a Success availability makes the row purchasable. Any other result is
                // formatted into the locked reason, using the next-level price and zero credits.
                into.Add(new ShipUpgradeRow
                {
                    Id = id,
                    Title = definition.Title ?? "UNKNOWN",
                    ShortDescription = definition.ShortDescription ?? string.Empty,
                    Flavor = definition.Flavor ?? string.Empty,
                    Level = level,
                    Available = availability == ShipUpgradePurchaseResult.Success,
                    LockedReason = availability == ShipUpgradePurchaseResult.Success
                        ? string.Empty
                        : ShipCommandController.FormatPurchaseResult(availability, id, price, 0),
                    Cost = price
                });
            }
        }

        internal static bool TryGetLevelPrice(ShipUpgradeId id, int level, out int price)
        {
            price = 0;
            ShipCommandController controller = GetController();
            // Returns false with price 0 when the controller cannot be obtained or the lookup
            // fails.
            return controller != null && TryGetRefitPrice(controller, id, level, out price);
        }

        internal static string Purchase(Terminal terminal, ShipUpgradeId id, int level)
        {
            ShipCommandController controller = GetController();
            if (controller == null)
            {
                return "Company purchasing relay is unavailable.";
            }

            try
            {
                ShipUpgradePurchaseResult result = controller.TryPurchaseUpgradeFromTerminal(id, level, terminal, out int price);
                // Current group credits feed the message, or 0 when there is no terminal. An empty
                // message falls back to the result's enum name.
                string formatted = ShipCommandController.FormatPurchaseResult(result, id, price, terminal != null ? terminal.groupCredits : 0);
                return string.IsNullOrWhiteSpace(formatted) ? result.ToString() : formatted;
            }
            catch (Exception ex)
            {
                TelviVia.Bootstrap.TerminalBootstrap.Log?.LogWarning($"[ShipUpgrades] Purchase failed: {ex.Message}");
                return "Purchase failed.";
            }
        }

        private static ShipCommandController GetController()
        {
            try
            {
                // EnsureInstance runs before Instance is read. Any exception is logged and treated
                // as no controller.
                ShipCommandController.EnsureInstance();
                return ShipCommandController.Instance;
            }
            catch (Exception ex)
            {
                TelviVia.Bootstrap.TerminalBootstrap.Log?.LogWarning($"[ShipUpgrades] Controller unavailable: {ex.Message}");
                return null;
            }
        }

        private static int GetUpgradeLevel(ShipCommandController controller, ShipUpgradeId id)
        {
            try
            {
                return controller.GetUpgradeLevel(id);
            }
            catch
            {
                // A failed level read counts as level 0.
                return 0;
            }
        }

        private static bool TryGetRefitPrice(ShipCommandController controller, ShipUpgradeId id, int level, out int price)
        {
            try
            {
                return controller.TryGetRefitPrice(id, level, out price);
            }
            catch
            {
                price = 0;
                return false;
            }
        }

        private static ShipUpgradePurchaseResult GetUpgradeAvailability(ShipCommandController controller, ShipUpgradeId id)
        {
            try
            {
                return controller.GetUpgradeAvailability(id);
            }
            catch
            {
                // A failed availability read counts as NotAvailable, so the row shows as locked.
                return ShipUpgradePurchaseResult.NotAvailable;
            }
        }

        private static bool IsHiddenForMissingShipMod(ShipUpgradeId id)
        {
            return !RefitModPresence.IsRequiredModPresent(id);
        }
    }
}
