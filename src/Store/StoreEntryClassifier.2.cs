/*
 * Maps a store noun to the kind of entry it is shown as. An operator override decides first: Hide
 * makes TryClassify return false, and Upgrade or Furniture fixes the kind. Otherwise the noun's
 * source decides, and only sources other than Vehicle, Item and Other fall through to
 * ClassifyUnlockable's ordered checks.
 */
namespace TelviVia.ShipSystems.Store
{
    internal static class StoreEntryClassifier
    {
        internal static bool TryClassify(
            StoreNounSource source,
            in StoreUnlockableFacts unlockable,
            StoreClassificationOverride classification,
            out StoreEntryKind kind)
        {
            if (classification == StoreClassificationOverride.Hide)
            {
                kind = StoreEntryKind.Item;
                return false;
            }

            // operator overrides win over every signal derived from the source below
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
                    kind = StoreEntryKind.Item;
                    return true;

                case StoreNounSource.Other:
                    kind = StoreEntryKind.Item;
                    return true;

                default:
                    kind = ClassifyUnlockable(in unlockable);
                    return true;
            }
        }

        /// <summary>
        /// The first matching fact wins, in this order: suits are furniture even with an upgrade
        /// hint, then the mod hint, then always-in-stock counts as an upgrade before placeable
        /// counts as furniture; anything left is an upgrade.
        /// </summary>
        internal static StoreEntryKind ClassifyUnlockable(in StoreUnlockableFacts facts)
        {
            if (facts.IsSuit)
                return StoreEntryKind.Furniture;

            if (facts.Hint == StoreModHint.ShipUpgrade)
                return StoreEntryKind.Upgrade;

            if (facts.Hint == StoreModHint.Decor)
                return StoreEntryKind.Furniture;

            if (facts.AlwaysInStock)
                return StoreEntryKind.Upgrade;

            if (facts.Placeable)
                return StoreEntryKind.Furniture;

            return StoreEntryKind.Upgrade;
        }
    }
}
