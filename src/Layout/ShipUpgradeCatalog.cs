/*
 * Holds the fixed list of purchasable ship upgrades and a lookup by id built from that list.
 * Callers read All for the ordered list, and TryGet, IsActive or MaxLevelOf for single entries.
 * All four read the same pair of static fields, and both fields are always replaced together.
 * OverrideForTests swaps that pair at once and hands back a disposable that puts the captured pair
 * back.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// The shipped upgrades, the single list store panels and builders
    /// iterate so no feature edits a switch to add another. This order is
    /// the store's display order.
    /// </summary>
    internal static class ShipUpgradeCatalog
    {
        /// <summary>
        /// Twelve entries. Arguments left out take the constructor defaults: enabled, one level, no
        /// required mod and a single price multiplier of 1. Paint Jobs is the only selectable
        /// entry, so it passes no multiplier list and gets that single multiplier, which the
        /// constructor demands of selectable entries; its eight names fill levels 1 to 8. The
        /// leveled entries give one multiplier per level, so Fuel Efficiency's three levels take 1,
        /// 1.6 and 2.4 in that order.
        /// </summary>
        private static readonly ShipUpgradeDefinition[] ShippedDefinitions =
        {
            new(ShipUpgradeId.WiderShip, "WIDER SHIP", "Widens the hull for more floor space.",
                "Hull extension plates.", "WS", "Wider Ship", 500, true,
                "Wider Ship Mod", "mborsh.WiderShipMod"),
            new(ShipUpgradeId.TwoStoryShip, "2-STORY SHIP", "Adds an upper deck above the crew quarters.",
                "Vertical expansion kit.", "2S", "Two-Story Ship", 600, true,
                "2 Story Ship", "MelanieMelicious.2StoryShip"),
            new(ShipUpgradeId.PaintJobs, "PAINT JOBS", "Repaints the exterior and interior. Once bought, you can switch colors for free.",
                "Eight schemes, from Company Standard to Safety Yellow. Same ship, fresh coat.", "PJ",
                "Paint Jobs", 250, true, null, null,
                8, true, null,
                new[] { "Company Standard", "Hazard Orange", "Deep Navy", "Matte Black",
                    "Forest Green", "Arctic White", "Crimson Red", "Safety Yellow" }),
            new(ShipUpgradeId.BatteryShield, "BATTERY SHIELD", "A shield around the external battery that softens every hit.",
                "Monsters swing slower; gunfire, blasts and crew hits do less. The battery still breaks, it just takes longer.", "SH", "Battery Shield", 400),
            new(ShipUpgradeId.SurgeGuard, "SURGE GUARD", "Once per landing, kills the monster whose blow would break the battery.",
                "The battery holds on its last point instead of breaking, and the guard re-arms each landing. "
                    + "Creatures that cannot die survive the jolt, but the battery is still saved. "
                    + "Gunfire and blasts are not stopped.", "SG", "Surge Guard", 500),
            new(ShipUpgradeId.ReserveCell, "RESERVE CELL", "Allows one extra battery break per landing.",
                "A backup cell lets the battery break a third time each landing; the third break still needs an apparatus, "
                    + "a spare battery or a Field Mechanic III.", "RC", "Reserve Cell", 600),
            new(ShipUpgradeId.FuelEfficiency, "FUEL EFFICIENCY", "Cuts route fuel costs by 10%, 20% or 30% across three levels.",
                "Auxiliary recovery tank. Less fuel burned between constellation entry and moon approach.", "FE",
                "Fuel Efficiency", 400, true, null, null,
                3, false, new float[] { 1f, 1.6f, 2.4f }),
            new(ShipUpgradeId.DoorCapacitor, "DOOR CAPACITOR", "Holds doors shut 1.5x, 2x or 2.5x as long across three levels.",
                "Auxiliary charge bank. The same charge lasts about 30, 40 or 50 seconds instead of 20.", "DC",
                "Door Capacitor", 300, true, null, null,
                3, false, new float[] { 1f, 1.6f, 2.4f }),
            new(ShipUpgradeId.ShipCameras, "SHIP CAMERAS", "Four cameras mounted on the exterior of the ship.",
                "Sealed exterior cameras watch the door, the rear and both flanks.", "SC",
                "Ship Cameras", 300, true,
                "LethalCCTV", "com.zenririx.company.lethalcctv"),
            new(ShipUpgradeId.FlashlightShelf, "FLASHLIGHT SHELF", "Stocks four basic flashlights on a wall shelf.",
                "Lost shelf flashlights come back when refill is on. Flashlights you carry are never replaced.", "FS",
                "Flashlight Shelf", 200),
            new(ShipUpgradeId.Beacon, "BRIGHTER FLOODLIGHTS", "Stronger, wider roof floodlights. Level 2 makes them sweep.",
                "So a crew lost in the dark can find the ship. Off with the ship lights or during an outage.", "FL",
                "Beacon", 250, true, null, null,
                2, false, new float[] { 1f, 1.6f }),
            new(ShipUpgradeId.Turret, "TURRET", "Mounted heavy weaponry, fired from the wall console inside the ship.",
                "A salvaged deck gun. One round every few seconds but does nothing without ship power.", "TU", "Turret", 900),
        };

        /// <summary>
        /// Returns the current array behind the read-only interface, so during an override it lists
        /// the test definitions rather than the shipped ones.
        /// </summary>
        internal static IReadOnlyList<ShipUpgradeDefinition> All => _definitions;
        /// <summary>
        /// Goes through the id index, so when two definitions share an id it finds the later one;
        /// on a miss the out value is null.
        /// </summary>
        internal static bool TryGet(ShipUpgradeId id, out ShipUpgradeDefinition definition) => _byId.TryGetValue(id, out definition);

        // Registered in the current catalog.
        internal static bool IsActive(ShipUpgradeId id) => _byId.ContainsKey(id);

        // Highest level an upgrade has; 0 when it is not registered.
        internal static int MaxLevelOf(ShipUpgradeId id)
        {
            // Door Capacitor gives 3, Turret gives 1, and an id left out by a test override gives
            // 0.
            return _byId.TryGetValue(id, out var definition) ? definition.MaxLevel : 0;
        }

        // Test seam: swap the catalog, restore on dispose.
        internal static IDisposable OverrideForTests(params ShipUpgradeDefinition[] definitions)
        {
            // Captures the current pair before replacing it, so nested overrides unwind step by
            // step when they are disposed in reverse order.
            var restore = new CatalogRestore(_definitions, _byId);
            // Cloning keeps later edits to the caller's array out of the catalog. A null argument
            // yields an empty catalog in which every lookup misses.
            var replacement = definitions is null ? Array.Empty<ShipUpgradeDefinition>() : (ShipUpgradeDefinition[])definitions.Clone();
            _definitions = replacement;
            // Rebuilds the index from the replacement so that TryGet and All describe the same
            // set.
            _byId = Index(replacement);
            return restore;
        }

        private sealed class CatalogRestore : IDisposable
        {
            /// <summary>
            /// Not readonly, because Dispose sets it to null to mark the restore as done.
            /// </summary>
            private ShipUpgradeDefinition[] _definitions;
            private readonly Dictionary<ShipUpgradeId, ShipUpgradeDefinition> _byId;

            internal CatalogRestore(ShipUpgradeDefinition[] definitions, Dictionary<ShipUpgradeId, ShipUpgradeDefinition> byId)
            {
                _definitions = definitions;
                _byId = byId;
            }

            public void Dispose()
            {
                // A second Dispose finds null here and leaves whatever catalog is current
                // untouched.
                if (_definitions is null) return;
                // Writes the enclosing class's private statics, which a nested class may reach.
                ShipUpgradeCatalog._definitions = _definitions;
                ShipUpgradeCatalog._byId = _byId;
                _definitions = null;
            }
        }

        private static Dictionary<ShipUpgradeId, ShipUpgradeDefinition> Index(ShipUpgradeDefinition[] definitions)
        {
            // Sized to the array length up front; duplicate ids leave the map smaller than the
            // array.
            var map = new Dictionary<ShipUpgradeId, ShipUpgradeDefinition>(definitions.Length);
            // Uses assignment rather than Add, so a repeated id overwrites the earlier entry
            // instead of throwing.
            for (int i = 0; i < definitions.Length; i++) map[definitions[i].Id] = definitions[i];
            return map;
        }

        /// <summary>
        /// Static initializers run in textual order, so ShippedDefinitions, declared above, is
        /// already built here. Moving these two fields above it would hand Index a null array and
        /// fail the type's initialization.
        /// </summary>
        private static ShipUpgradeDefinition[] _definitions = ShippedDefinitions;
        private static Dictionary<ShipUpgradeId, ShipUpgradeDefinition> _byId = Index(ShippedDefinitions);
    }
}
