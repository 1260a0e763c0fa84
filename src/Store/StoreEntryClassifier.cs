/*
 * Decides the store kind of an entry and whether it is a modded upgrade to list under the ship
 * section. An explicit override comes first: Hide rejects the entry, while Upgrade or Furniture
 * set the kind directly and never list under the ship. Otherwise vehicles and items keep their
 * source kind. Ship unlockables go through ClassifyUnlockable and are listed under the ship only
 * when they classify as an upgrade and are not vanilla.
 */
namespace TelviVia.ShipSystems.Store
{
    internal static class StoreEntryClassifier
    {
        internal static bool TryClassify(
            StoreNounSource source,
            in StoreUnlockableFacts unlockable,
            StoreClassificationOverride classification,
            out StoreEntryKind kind,
            out bool listUnderShip)
        {
            listUnderShip = false;
            if (classification == StoreClassificationOverride.Hide)
            {
                // The kind is set only because the out parameter requires a value; the callers
                // shown drop the entry when this returns false.
                kind = StoreEntryKind.Item;
                return false;
            }

            if (classification == StoreClassificationOverride.Upgrade)
            {
                kind = StoreEntryKind.Upgrade;
                return true;
            }

            if (classification == StoreClassificationOverride.Furniture)
            {
                kind = StoreEntryKind.Furniture;
                return true;
            }

            switch (source)
            {
                case StoreNounSource.Vehicle:
                    kind = StoreEntryKind.Vehicle;
                    return true;
                case StoreNounSource.Item:
                case StoreNounSource.Other:
                    kind = StoreEntryKind.Item;
                    return true;
                default:
                    kind = ClassifyUnlockable(in unlockable);
                    listUnderShip = kind == StoreEntryKind.Upgrade && !VanillaUnlockables.IsVanilla(unlockable.UnlockableId, unlockable.Name);
                    return true;
            }
        }

        /// <summary>
        /// Checks suit, mod hint, always-in-stock and placeable in that order; the first match wins
        /// and anything else is an upgrade. Example: a placeable, always-in-stock unlockable with a
        /// Decor hint is Furniture, and the same unlockable without a hint is an Upgrade.
        /// </summary>
        internal static StoreEntryKind ClassifyUnlockable(in StoreUnlockableFacts facts)
        {
            if (facts.IsSuit)
            {
                return StoreEntryKind.Furniture;
            }
            if (facts.Hint == StoreModHint.ShipUpgrade)
            {
                return StoreEntryKind.Upgrade;
            }
            if (facts.Hint == StoreModHint.Decor)
            {
                return StoreEntryKind.Furniture;
            }
            if (facts.AlwaysInStock)
            {
                return StoreEntryKind.Upgrade;
            }
            if (facts.Placeable)
            {
                return StoreEntryKind.Furniture;
            }
            return StoreEntryKind.Upgrade;
        }
    }
}
