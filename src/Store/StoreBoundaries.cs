/*
 * Declares the store entry kinds, classification overrides, noun sources, mod hints and the lookup
 * contract.
 */
namespace TelviVia.ShipSystems.Store;

internal enum StoreEntryKind
{
    Upgrade,
    Furniture,
    Item,
    Vehicle
}

internal enum StoreClassificationOverride
{
    None,
    Upgrade,
    Furniture,
    Hide
}

internal enum StoreNounSource
{
    ShipUnlockable,
    Item,
    Vehicle,
    Other
}

internal enum StoreModHint
{
    None,
    ShipUpgrade,
    Decor
}

/// <summary>
/// Each lookup follows the Try pattern, where false means there are no facts for that id or index.
/// Unlockables and vehicles also take the terminal node.
/// </summary>
internal interface IStoreLookups
{
    bool TryGetUnlockable(int unlockableId, TerminalNode node, out StoreUnlockableFacts facts);
    bool TryGetItem(int buyItemIndex, out StoreItemFacts facts);
    bool TryGetVehicle(int buyVehicleIndex, TerminalNode node, out StoreVehicleFacts facts);
}
