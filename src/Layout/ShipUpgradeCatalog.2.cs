/*
 * Defines the fixed list of ship upgrades the terminal sells and looks them up by id. Each
 * ShipUpgradeDefinition validates its level count and price multipliers in its constructor, takes
 * private copies of the lists it is given, and builds its missing-mod text up front.
 * ShipUpgradeCatalog keeps the shipped definitions both as an array and as a dictionary keyed by
 * id, and every lookup reads only those two fields. OverrideForTests swaps both together and
 * returns an object that puts the earlier pair back the first time it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// One ship upgrade the terminal sells: its texts, default price, required mod and levels.
    /// </summary>
    internal sealed class ShipUpgradeDefinition
    {
        internal ShipUpgradeId Id { get; }
        internal string Title { get; }
        internal string ShortDescription { get; }
        internal string Flavor { get; }
        internal string IconCode { get; }
        internal string ConfigName { get; }
        internal int DefaultPrice { get; }
        /// <summary>
        /// True unless a definition passes false, and none of the shipped entries does.
        /// </summary>
        internal bool DefaultEnabled { get; }
        internal string RequiredModName { get; }
        internal string RequiredModGuid { get; }
        internal string MissingModText { get; }

        /// <summary>The terminal text shown when the upgrade's required mod is absent and no
        /// mod name is known.</summary>
        internal const string UnnamedMissingModText = "REQUIRED MOD NOT INSTALLED.";
        /// <summary>
        /// The highest level the upgrade can be bought up to.
        /// </summary>
        internal int MaxLevel { get; }
        /// <summary>
        /// When true the constructor demands exactly one price multiplier; the paint entry is the
        /// shipped example, with eight named levels.
        /// </summary>
        internal bool SelectableLevels { get; }
        /// <summary>
        /// Never null and never empty: an absent or empty list becomes the shared one-element list
        /// holding 1. Its length is not tied to MaxLevel, so FuelEfficiency has three entries for
        /// three levels while Turret has the single default.
        /// </summary>
        internal IReadOnlyList<float> LevelPriceMultipliers { get; }
        /// <summary>
        /// Null when no names were given; otherwise a read-only copy, so later changes to the
        /// caller's array do not reach it.
        /// </summary>
        internal IReadOnlyList<string> LevelNames { get; }

        internal ShipUpgradeDefinition(ShipUpgradeId id,
                                       string title,
                                       string shortDescription,
                                       string flavor,
                                       string iconCode,
                                       string configName,
                                       int defaultPrice,
                                       bool defaultEnabled = true,
                                       string requiredModName = null,
                                       string requiredModGuid = null,
                                       int maxLevel = 1,
                                       bool selectableLevels = false,
                                       IReadOnlyList<float> levelPriceMultipliers = null,
                                       IReadOnlyList<string> levelNames = null)
        {
            // Rejecting zero or negative counts makes MaxLevel at least 1 for every definition,
            // which lets MaxLevelOf use 0 to mean a missing id.
            if (maxLevel < 1)
                throw new ArgumentOutOfRangeException(
                    nameof(maxLevel), maxLevel, "An upgrade has at least one level.");

            Id = id;
            Title = title;
            ShortDescription = shortDescription;
            Flavor = flavor;
            IconCode = iconCode;
            ConfigName = configName;
            DefaultPrice = defaultPrice;
            DefaultEnabled = defaultEnabled;
            RequiredModName = requiredModName;
            RequiredModGuid = requiredModGuid;
            // Built once from the name alone; RequiredModGuid plays no part in the text.
            MissingModText = BuildMissingModText(requiredModName);
            MaxLevel = maxLevel;
            SelectableLevels = selectableLevels;
            // Copying before wrapping keeps the caller's array from changing the stored
            // multipliers later, and an empty list is treated like null.
            LevelPriceMultipliers = levelPriceMultipliers != null && levelPriceMultipliers.Count > 0
                ? Array.AsReadOnly(Copy(levelPriceMultipliers))
                : SinglePriceMultiplier;
            // Checked after the defaulting above, so a selectable entry that gives no multipliers
            // passes with the default 1, while one that gives two or more throws.
            if (SelectableLevels && LevelPriceMultipliers.Count != 1)
                throw new ArgumentException(
                    $"Upgrade '{id}' ({configName}): a selectable entry needs exactly one price multiplier.",
                    nameof(levelPriceMultipliers));
            LevelNames = levelNames == null ? null : Array.AsReadOnly(Copy(levelNames));
        }

        /// <summary>The display name of <paramref name="level"/>, such as
        /// "Company Standard" on paint. Without a name for it, a plain "Level N".</summary>
        internal string LevelName(int level)
        {
            // Levels are 1-based, so level 1 reads LevelNames[0]; an out-of-range level, an absent
            // list or an empty name falls back, so paint level 2 gives "Hazard Orange" and level 9
            // gives "Level 9".
            if (LevelNames != null && level >= 1 && level <= LevelNames.Count &&
                !string.IsNullOrEmpty(LevelNames[level - 1]))
                return LevelNames[level - 1];
            return "Level " + level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Upper-cases the name and adds " MOD" only when it does not already end that way: "Wider
        /// Ship Mod" gives "REQUIRES WIDER SHIP MOD." and "2 Story Ship" gives "REQUIRES 2 STORY
        /// SHIP MOD.".
        /// </summary>
        private static string BuildMissingModText(string requiredModName)
        {
            if (string.IsNullOrEmpty(requiredModName)) return UnnamedMissingModText;
            string modName = requiredModName.ToUpperInvariant();
            return "REQUIRES " + modName +
                (modName.EndsWith(" MOD", StringComparison.Ordinal) ? string.Empty : " MOD") + ".";
        }

        /// <summary>
        /// One shared read-only instance serves every definition that gives no multipliers, so all
        /// such entries hold the same list object.
        /// </summary>
        private static readonly IReadOnlyList<float> SinglePriceMultiplier =
            Array.AsReadOnly(new[] { 1f });

        /// <summary>
        /// Copies element by element into a fresh array of the same length, so the definition keeps
        /// no reference to the caller's list.
        /// </summary>
        private static T[] Copy<T>(IReadOnlyList<T> source)
        {
            T[] copy = new T[source.Count];
            for (int i = 0; i < copy.Length; i++)
                copy[i] = source[i];
            return copy;
        }
    }

    internal static class ShipUpgradeCatalog
    {
        /// <summary>
        /// Returns the current array itself as a read-only list, so it reflects any swap made by
        /// OverrideForTests.
        /// </summary>
        internal static IReadOnlyList<ShipUpgradeDefinition> All => _definitions;

        internal static bool TryGet(ShipUpgradeId id, out ShipUpgradeDefinition definition)
            => _byId.TryGetValue(id, out definition);

        /// <summary>
        /// An id counts as active only while it is in the current index; an enum value with no
        /// definition, or one left out of a test catalog, is inactive.
        /// </summary>
        internal static bool IsActive(ShipUpgradeId id) => _byId.ContainsKey(id);

        /// <summary>
        /// Gives 0 for an id not in the catalog, since every listed definition has at least one
        /// level; for example Beacon gives 2 and Turret gives 1.
        /// </summary>
        internal static int MaxLevelOf(ShipUpgradeId id) =>
            _byId.TryGetValue(id, out ShipUpgradeDefinition definition) ? definition.MaxLevel : 0;

        /// <summary>
        /// Twelve shipped entries, each with a distinct id; if two shared an id, Index would keep
        /// the later one for lookups while All still listed both.
        /// </summary>
        private static readonly ShipUpgradeDefinition[] ShippedDefinitions =
        {
            new ShipUpgradeDefinition(ShipUpgradeId.WiderShip,
                title: "WIDER SHIP",
                shortDescription: "Widens the hull for more floor space.",
                flavor: "Hull extension plates.",
                iconCode: "WS",
                configName: "Wider Ship",
                defaultPrice: 500,
                requiredModName: "Wider Ship Mod",
                requiredModGuid: "ExampleModderOne.WiderShipMod"),

            new ShipUpgradeDefinition(ShipUpgradeId.TwoStoryShip,
                title: "2-STORY SHIP",
                shortDescription: "Adds an upper deck above the crew quarters.",
                flavor: "Vertical expansion kit.",
                iconCode: "2S",
                configName: "Two-Story Ship",
                defaultPrice: 600,
                requiredModName: "2 Story Ship",
                requiredModGuid: "ExampleModderTwo.2StoryShip"),

            new ShipUpgradeDefinition(ShipUpgradeId.PaintJobs,
                title: "PAINT JOBS",
                shortDescription: "Repaints the exterior and interior. Once bought, you can switch colors for free.",
                flavor: "Eight schemes, from Company Standard to Safety Yellow. Same ship, fresh coat.",
                iconCode: "PJ",
                configName: "Paint Jobs",
                defaultPrice: 250,
                maxLevel: 8,
                selectableLevels: true,
                levelNames: new[]
                {
                    "Company Standard",
                    "Hazard Orange",
                    "Deep Navy",
                    "Matte Black",
                    "Forest Green",
                    "Arctic White",
                    "Crimson Red",
                    "Safety Yellow"
                }),

            new ShipUpgradeDefinition(ShipUpgradeId.BatteryShield,
                title: "BATTERY SHIELD",
                shortDescription: "A shield around the external battery that softens every hit.",
                flavor: "Monsters swing slower; gunfire, blasts and crew hits do less. The battery still breaks, it just takes longer.",
                iconCode: "SH",
                configName: "Battery Shield",
                defaultPrice: 400),

            new ShipUpgradeDefinition(ShipUpgradeId.SurgeGuard,
                title: "SURGE GUARD",
                shortDescription: "Once per landing, kills the monster whose blow would break the battery.",
                flavor: "The battery holds on its last point instead of breaking, and the guard re-arms each landing. Creatures that cannot die survive the jolt, but the battery is still saved. Gunfire and blasts are not stopped.",
                iconCode: "SG",
                configName: "Surge Guard",
                defaultPrice: 500),

            new ShipUpgradeDefinition(ShipUpgradeId.ReserveCell,
                title: "RESERVE CELL",
                shortDescription: "Allows one extra battery break per landing.",
                flavor: "A backup cell lets the battery break a third time each landing; the third break still needs an apparatus, a spare battery or a Field Mechanic III.",
                iconCode: "RC",
                configName: "Reserve Cell",
                defaultPrice: 600),

            new ShipUpgradeDefinition(ShipUpgradeId.FuelEfficiency,
                title: "FUEL EFFICIENCY",
                shortDescription: "Cuts route fuel costs by 10%, 20% or 30% across three levels.",
                flavor: "Auxiliary recovery tank. Less fuel burned between constellation entry and moon approach.",
                iconCode: "FE",
                configName: "Fuel Efficiency",
                defaultPrice: 400,
                maxLevel: 3,
                levelPriceMultipliers: new[] { 1f, 1.6f, 2.4f }),

            new ShipUpgradeDefinition(ShipUpgradeId.DoorCapacitor,
                title: "DOOR CAPACITOR",
                shortDescription: "Holds doors shut 1.5x, 2x or 2.5x as long across three levels.",
                flavor: "Auxiliary charge bank. The same charge lasts about 30, 40 or 50 seconds instead of 20.",
                iconCode: "DC",
                configName: "Door Capacitor",
                defaultPrice: 300,
                maxLevel: 3,
                levelPriceMultipliers: new[] { 1f, 1.6f, 2.4f }),
            new ShipUpgradeDefinition(ShipUpgradeId.ShipCameras,
                title: "SHIP CAMERAS",
                shortDescription: "Four cameras mounted on the exterior of the ship.",
                flavor: "Sealed exterior cameras watch the door, the rear and both flanks.",
                iconCode: "SC",
                configName: "Ship Cameras",
                defaultPrice: 300,
                requiredModName: "LethalCCTV",
                requiredModGuid: "com.zenririx.company.lethalcctv"),

            new ShipUpgradeDefinition(ShipUpgradeId.FlashlightShelf,
                title: "FLASHLIGHT SHELF",
                shortDescription: "Stocks four basic flashlights on a wall shelf.",
                flavor: "Lost shelf flashlights come back when refill is on. Flashlights you carry are never replaced.",
                iconCode: "FS",
                configName: "Flashlight Shelf",
                defaultPrice: 200),

            new ShipUpgradeDefinition(ShipUpgradeId.Beacon,
                title: "BRIGHTER FLOODLIGHTS",
                shortDescription: "Stronger, wider roof floodlights. Level 2 makes them sweep.",
                flavor: "So a crew lost in the dark can find the ship. Off with the ship lights or during an outage.",
                iconCode: "FL",
                configName: "Beacon",
                defaultPrice: 250,
                maxLevel: 2,
                levelPriceMultipliers: new[] { 1f, 1.6f }),

            new ShipUpgradeDefinition(ShipUpgradeId.Turret,
                title: "TURRET",
                shortDescription: "Mounted heavy weaponry, fired from the wall console inside the ship.",
                flavor: "A salvaged deck gun. One round every few seconds but does nothing without ship power.",
                iconCode: "TU",
                configName: "Turret",
                defaultPrice: 900)
        };

        /// <summary>
        /// Declared after ShippedDefinitions because static initializers run in textual order;
        /// placed above it, Index would receive null. Neither is readonly, so OverrideForTests can
        /// replace them, always as a pair so that All and the lookups agree.
        /// </summary>
        private static ShipUpgradeDefinition[] _definitions = ShippedDefinitions;
        private static Dictionary<ShipUpgradeId, ShipUpgradeDefinition> _byId =
            Index(ShippedDefinitions);

        /// <summary>
        /// Swap the catalog for a test and get the previous one back by disposing the result.
        /// </summary>
        internal static IDisposable OverrideForTests(params ShipUpgradeDefinition[] definitions)
        {
            // Captures the current pair before replacing it, so nested overrides disposed in
            // reverse order restore each earlier catalog in turn.
            CatalogRestore restore = new CatalogRestore(_definitions, _byId);
            // Null becomes an empty catalog; otherwise the array is cloned, so the test cannot
            // change the catalog through its own array afterwards, though the definition objects
            // are shared.
            ShipUpgradeDefinition[] definitionsCopy = definitions == null
                ? Array.Empty<ShipUpgradeDefinition>()
                : (ShipUpgradeDefinition[])definitions.Clone();
            _definitions = definitionsCopy;
            _byId = Index(definitionsCopy);
            return restore;
        }

        private static Dictionary<ShipUpgradeId, ShipUpgradeDefinition> Index(
            ShipUpgradeDefinition[] definitions)
        {
            // The indexer lets a later entry overwrite an earlier one with the same id, where Add
            // would throw.
            Dictionary<ShipUpgradeId, ShipUpgradeDefinition> byId =
                new Dictionary<ShipUpgradeId, ShipUpgradeDefinition>(definitions.Length);
            for (int i = 0; i < definitions.Length; i++)
                byId[definitions[i].Id] = definitions[i];
            return byId;
        }

        /// <summary>
        /// Holds the catalog pair that was in force before one override.
        /// </summary>
        private sealed class CatalogRestore : IDisposable
        {
            private ShipUpgradeDefinition[] _definitions;
            private readonly Dictionary<ShipUpgradeId, ShipUpgradeDefinition> _byId;

            internal CatalogRestore(ShipUpgradeDefinition[] definitions,
                Dictionary<ShipUpgradeId, ShipUpgradeDefinition> byId)
            {
                _definitions = definitions;
                _byId = byId;
            }

            public void Dispose()
            {
                // Nulling _definitions after the first restore turns any further Dispose into a
                // no-op, so disposing twice cannot undo a later override.
                if (_definitions == null) return;
                ShipUpgradeCatalog._definitions = _definitions;
                ShipUpgradeCatalog._byId = _byId;
                _definitions = null;
            }
        }
    }
}
