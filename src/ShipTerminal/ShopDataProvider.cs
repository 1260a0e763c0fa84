/*
 * Supplies store discovery with facts read from the game's terminal and unlockables list. Discover
 * reloads LethalLib store hints and warns if they cannot be read. It then passes the terminal's
 * keywords, with this object as the IStoreLookups, to StoreCatalog.Discover, which can call back
 * into TryGetUnlockable, TryGetItem and TryGetVehicle. ParseOverrides reads the classification
 * override config. Item and vehicle prices apply the terminal's sale percentages, where 100 means
 * full price.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Store;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal sealed class ShopDataProvider : IStoreLookups
    {
        private readonly Terminal _terminal;
        /// <summary>
        /// Per-instance flag, so the unreadable-hints warning appears at most once per provider.
        /// </summary>
        private bool _warnedHintsUnreadable;
        private LethalLibStoreHints _hints = LethalLibStoreHints.Empty;

        internal ShopDataProvider(Terminal terminal)
        {
            _terminal = terminal;
        }

        internal void Discover(StoreClassificationOverrides overrides, List<StoreEntry> into)
        {
            // Hints are reloaded on every Discover, and TryGetUnlockable uses the most recent
            // load.
            _hints = LethalLibStoreHints.Load();
            if (!_hints.Readable && !_warnedHintsUnreadable)
            {
                _warnedHintsUnreadable = true;
                TerminalBootstrap.Log?.LogWarning(
                    "[Store] LethalLib's unlockable StoreType could not be read; modded unlockables "
                    + "fall back to the placeable and always-in-stock rule.");
            }
            TerminalNodesList nodes = _terminal != null ? _terminal.terminalNodes : null;
            // With no terminal or no node list, null keywords are passed to the catalog.
            StoreCatalog.Discover(nodes != null ? nodes.allKeywords : null, this, overrides, into);
        }

        internal static StoreClassificationOverrides ParseOverrides()
        {
            string raw = ShipSystemsBootstrap.UpgradeClassificationOverrides?.Value;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return StoreClassificationOverrides.Empty;
            }

            var invalid = new List<string>();
            StoreClassificationOverrides parsed = StoreClassificationOverrides.Parse(raw, invalid);
            // The warning repeats only when the raw config text differs from the text last warned
            // about, so the same bad setting is not logged on every parse.
            if (invalid.Count > 0 && !string.Equals(raw, _warnedOverrideConfig, System.StringComparison.Ordinal))
            {
                _warnedOverrideConfig = raw;
                TerminalBootstrap.Log?.LogWarning(
                    "[Store] Upgrade Classification Overrides ignored "
                    + string.Join(", ", invalid)
                    + "; each entry must be Name=Upgrade, Name=Furniture or Name=Hide.");
            }
            return parsed;
        }

        /// <summary>
        /// Shared by all instances; holds the raw override text that was last reported.
        /// </summary>
        private static string _warnedOverrideConfig;

        public bool TryGetUnlockable(int unlockableId, TerminalNode node, out StoreUnlockableFacts facts)
        {
            facts = default;
            StartOfRound roundInstance = StartOfRound.Instance;
            UnlockablesList unlockablesList = roundInstance != null ? roundInstance.unlockablesList : null;
            List<UnlockableItem> all = unlockablesList != null ? unlockablesList.unlockables : null;
            // Out-of-range ids, or a missing round or unlockables list, give no facts.
            if (all == null || unlockableId < 0 || unlockableId >= all.Count)
            {
                return false;
            }
            UnlockableItem unlockable = all[unlockableId];
            if (unlockable == null)
            {
                return false;
            }
            // An unlockable counts as placeable if it is flagged so, or if it spawns a prefab with
            // a PlaceableShipObject anywhere below it, inactive children included.
            bool placeable = unlockable.IsPlaceable
                || (unlockable.spawnPrefab
                    && unlockable.prefabObject != null
                    && unlockable.prefabObject.GetComponentInChildren<PlaceableShipObject>(true) != null);
            // Type 0 is reported as a suit. It is in stock if it is always in stock, or if either
            // its own shop node or the given node is in the terminal's decor selection.
            facts = new StoreUnlockableFacts(
                unlockable.unlockableName,
                unlockable.alwaysInStock,
                placeable,
                isSuit: unlockable.unlockableType == 0,
                owned: unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked,
                inStorage: unlockable.inStorage,
                inStock: unlockable.alwaysInStock || InDecorRotation(unlockable.shopSelectionNode) || InDecorRotation(node),
                hint: _hints.Lookup(unlockable));
            return true;
        }

        public bool TryGetItem(int buyItemIndex, out StoreItemFacts facts)
        {
            facts = default;
            Item[] items = _terminal != null ? _terminal.buyableItemsList : null;
            if (items == null || buyItemIndex < 0 || buyItemIndex >= items.Length)
            {
                return false;
            }
            Item item = items[buyItemIndex];
            // Null items and items still locked by the quota gate are reported as not found.
            if (item == null || !QuotaStoreItemGate.IsUnlocked(item.itemName))
            {
                return false;
            }
            // The price is credits times the sale percentage, truncated toward zero; for example,
            // 50 credits at 75 percent gives 37.
            facts = new StoreItemFacts(
                item.itemName,
                (int)(item.creditsWorth * (SalePercent(buyItemIndex) / 100f)));
            return true;
        }

        /// <summary>
        /// A vehicle's sale percentage record sits after all of the terminal's items.
        /// </summary>
        public bool TryGetVehicle(int buyVehicleIndex, TerminalNode node, out StoreVehicleFacts facts)
        {
            facts = default;
            BuyableVehicle[] vehicles = _terminal != null ? _terminal.buyableVehicles : null;
            if (vehicles == null || node == null || buyVehicleIndex < 0 || buyVehicleIndex >= vehicles.Length)
            {
                return false;
            }
            BuyableVehicle vehicle = vehicles[buyVehicleIndex];
            if (vehicle == null)
            {
                return false;
            }
            Item[] items = _terminal.buyableItemsList;
            // With 12 buyable items, vehicle index 1 reads sale slot 13. A missing items list
            // starts vehicles at slot 0.
            int saleSlot = (items != null ? items.Length : 0) + buyVehicleIndex;
            // The vehicle price comes from the node's itemCost rather than from the vehicle
            // record.
            facts = new StoreVehicleFacts(
                vehicle.vehicleDisplayName,
                (int)(node.itemCost * (SalePercent(saleSlot) / 100f)));
            return true;
        }

        private bool InDecorRotation(TerminalNode node)
        {
            List<TerminalNode> decor = _terminal != null ? _terminal.ShipDecorSelection : null;
            return node != null && decor != null && decor.Contains(node);
        }

        private int SalePercent(int index)
        {
            int[] sales = _terminal != null ? _terminal.itemSalesPercentages : null;
            // A missing table or an out-of-range slot means no discount, which is treated as 100
            // percent.
            return sales == null || index < 0 || index >= sales.Length ? 100 : sales[index];
        }
    }
}
