using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// One purchasable upgrade. A simple upgrade has one level (bought or
    /// not); a selectable entry has several, and the level you hold is the
    /// setting in use. Cost, text, the dependency and the levels live here
    /// so every caller reads the same values.
    /// </summary>
    internal sealed class ShipUpgradeDefinition
    {
        internal ShipUpgradeDefinition(ShipUpgradeId id, string title, string shortDescription, string flavor, string iconCode,
            string configName, int defaultPrice, bool defaultEnabled = true, string requiredModName = null, string requiredModGuid = null,
            int maxLevel = 1, bool selectableLevels = false, IReadOnlyList<float> levelPriceMultipliers = null,
            IReadOnlyList<string> levelNames = null)
        {
            // MaxLevel is therefore always at least 1, so level 1 always exists for LevelName and
            // the price list.
            if (maxLevel < 1) throw new ArgumentOutOfRangeException("maxLevel", maxLevel, "An upgrade has at least one level.");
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
            MissingModText = BuildMissingModText(requiredModName);
            MaxLevel = maxLevel;
            SelectableLevels = selectableLevels;
            // A null or empty list falls back to one shared 1x multiplier, so this list is never
            // empty. A given list is copied, so later changes to the caller's list do not reach
            // the definition.
            LevelPriceMultipliers = levelPriceMultipliers is null || levelPriceMultipliers.Count == 0
                ? SinglePriceMultiplier
                : Array.AsReadOnly(Copy(levelPriceMultipliers));
            // This check runs after the fallback, so a selectable entry given no multipliers
            // passes with the single 1x. It is priced once however many levels it has, e.g. Paint
            // Jobs: 8 levels, one price.
            if (SelectableLevels && LevelPriceMultipliers.Count != 1)
                throw new ArgumentException("Upgrade '" + id + "' (" + configName + "): a selectable entry needs exactly one "
                    + "price multiplier.", "levelPriceMultipliers");
            // LevelNames stays null when none are given, and LevelName then falls back to numbered
            // text.
            LevelNames = levelNames is null ? null : Array.AsReadOnly(Copy(levelNames));
        }

        internal ShipUpgradeId Id { get; }
        internal string Title { get; }
        internal string ShortDescription { get; }
        internal string Flavor { get; }
        internal string IconCode { get; }
        internal string ConfigName { get; }
        // Tier 1 default price.
        internal int DefaultPrice { get; }
        internal bool DefaultEnabled { get; }
        internal string RequiredModName { get; }
        internal string RequiredModGuid { get; }
        // Store-panel text while the required mod is absent.
        internal string MissingModText { get; }
        // 1 is a one-time buy; N>1 has N levels.
        internal int MaxLevel { get; }
        // One level you pick among several, a setting rather than a stage:
        // the level you hold is what the upgrade does.
        internal bool SelectableLevels { get; }
        // One price multiplier per level (index 0 = level 1).
        internal IReadOnlyList<float> LevelPriceMultipliers { get; }
        // Optional name per level.
        internal IReadOnlyList<string> LevelNames { get; }

        // Store-panel text when no mod name is given.
        internal const string UnnamedMissingModText = "REQUIRED MOD NOT INSTALLED.";

        internal string LevelName(int level)
        {
            // Levels are 1-based. A missing list, an out-of-range level or a null or empty name
            // all give the numbered form, e.g. level 3 with no names gives "Level 3".
            if (LevelNames is not null && level >= 1 && level <= LevelNames.Count
                && !string.IsNullOrEmpty(LevelNames[level - 1]))
                return LevelNames[level - 1];
            return "Level " + level.ToString(CultureInfo.InvariantCulture);
        }

        // Names the mod that must be installed.
        private static string BuildMissingModText(string requiredModName)
        {
            if (string.IsNullOrEmpty(requiredModName)) return UnnamedMissingModText;
            string name = requiredModName.ToUpperInvariant();
            // The suffix is tested after uppercasing, so no name ends in "MOD MOD": "Wider Ship
            // Mod" gives "REQUIRES WIDER SHIP MOD." and "2 Story Ship" gives "REQUIRES 2 STORY
            // SHIP MOD."
            return "REQUIRES " + name + (name.EndsWith(" MOD", StringComparison.Ordinal) ? string.Empty : " MOD") + ".";
        }

        private static readonly IReadOnlyList<float> SinglePriceMultiplier = Array.AsReadOnly(new[] { 1f });

        private static T[] Copy<T>(IReadOnlyList<T> source)
        {
            var copy = new T[source.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = source[i];
            return copy;
        }
    }
}
