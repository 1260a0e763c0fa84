/*
 * Turns a refit definition, its current level, its availability and a level-to-price lookup into
 * the text shown on terminal rows. It builds a main price and state column pair, per-level
 * sub-rows for refits whose levels are chosen one by one, and a short detail status word. Prices
 * come from the caller's delegate, where null means no price is known and gives empty text.
 */
using System.Collections.Generic;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal readonly struct RefitMainColumns
    {
        internal readonly string Price;
        internal readonly string State;

        internal RefitMainColumns(string price, string state)
        {
            Price = price;
            State = state;
        }
    }

    internal readonly struct RefitSubRow
    {
        internal readonly int Level;
        internal readonly string Label;
        internal readonly string PriceText;
        internal readonly bool IsCurrent;
        internal readonly bool Requestable;

        internal RefitSubRow(int level, string label, string priceText, bool isCurrent, bool requestable)
        {
            Level = level;
            Label = label;
            PriceText = priceText;
            IsCurrent = isCurrent;
            Requestable = requestable;
        }
    }

    internal static class RefitLevelRows
    {
        internal const string LockedState = "LOCKED";
        internal const string CurrentState = "CURRENT";
        internal const string FreePrice = "FREE";

        internal static RefitMainColumns MainColumns(
            ShipUpgradeDefinition definition,
            int currentLevel,
            bool available,
            System.Func<int, int?> priceOf)
        {
            int max = definition.MaxLevel;
            // The level is clamped into 0..max so an out-of-range reading still prints sensibly;
            // for example, current 7 with max 5 shows 5/5.
            int level = System.Math.Max(0, System.Math.Min(currentLevel, max));
            string levelText = $"{level}/{max}";
            // Selectable-level refits show a price only while no level is owned. Once any level is
            // held, the sub-rows carry the per-level prices.
            if (definition.SelectableLevels)
            {
                return level >= 1
                    ? new RefitMainColumns(string.Empty, levelText)
                    : new RefitMainColumns(PriceText(priceOf, 1), available ? levelText : LockedState);
            }
            // At max there is no next level to price, so the price column is blank.
            if (level >= max)
            {
                return new RefitMainColumns(string.Empty, levelText + " MAX");
            }
            string price = PriceText(priceOf, level + 1);
            if (available)
            {
                return new RefitMainColumns(price, levelText);
            }
            // An unavailable refit shows LOCKED alone at level 0, or after the level text once
            // partly bought, as in 2/4 LOCKED.
            return new RefitMainColumns(price, level >= 1 ? levelText + " LOCKED" : LockedState);
        }

        internal static void SubRows(
            ShipUpgradeDefinition definition,
            int currentLevel,
            bool available,
            System.Func<int, int?> priceOf,
            List<RefitSubRow> into)
        {
            // The caller reuses this list, so it is cleared first. It is left empty for refits
            // without selectable levels.
            into.Clear();
            if (!definition.SelectableLevels)
            {
                return;
            }
            for (int level = 1; level <= definition.MaxLevel; level++)
            {
                int? price = priceOf(level);
                // A zero price reads FREE. A missing price leaves the text empty and also makes
                // the row non-requestable.
                string priceText = !price.HasValue ? string.Empty : price.Value == 0 ? FreePrice : $"${price.Value}";
                into.Add(new RefitSubRow(
                    level,
                    definition.LevelName(level),
                    priceText,
                    level == currentLevel,
                    available && price.HasValue && RefitPurchaseRules.IsRequestableLevel(definition, currentLevel, level)));
            }
        }

        internal static string DetailStatus(ShipUpgradeDefinition definition, int currentLevel, bool available)
        {
            if (available)
            {
                return "Ready";
            }
            // Unavailable below max counts as locked; unavailable at or above max is reported as
            // installed.
            if (currentLevel < definition.MaxLevel)
            {
                return "Locked";
            }
            return "Installed";
        }

        /// <summary>
        /// Helper for the main columns only; unlike the sub-rows, it prints $0 rather than FREE for
        /// a zero price.
        /// </summary>
        private static string PriceText(System.Func<int, int?> priceOf, int level)
        {
            int? price = priceOf(level);
            return price.HasValue ? $"${price.Value}" : string.Empty;
        }
    }
}
