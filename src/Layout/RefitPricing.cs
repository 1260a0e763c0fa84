using System;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Per-level terminal pricing over an immutable level-one price: the
    /// actual price applies the definition's multiplier for the purchased
    /// level.
    /// </summary>
    internal static class RefitPricing
    {
        /// <summary>
        /// Actual price for purchasing <paramref name="requestedLevel"/>.
        /// Advancing upgrades use the multiplier for level
        /// <c>requestedLevel - 1</c>, clamped to the multiplier table; a
        /// selectable upgrade uses the first multiplier and is free once
        /// owned. Without a definition the level-one price applies.
        /// </summary>
        public static int PriceFor(
            ShipUpgradeDefinition definition,
            int levelOnePrice,
            int currentLevel,
            int requestedLevel)
        {
            double multiplier = 1;
            if (definition != null)
            {
                // A selectable upgrade already owned switches level for free.
                if (definition.SelectableLevels && currentLevel >= 1)
                {
                    return 0;
                }

                int tableLength = definition.LevelPriceMultipliers.Count;
                // Example: a table of [1, 1.5, 2] with requestedLevel 5 clamps to index 2; a price
                // of 100 gives 200.
                int index = definition.SelectableLevels
                    ? 0
                    : Math.Max(0, Math.Min(requestedLevel - 1, tableLength - 1));
                multiplier = definition.LevelPriceMultipliers[index];
            }

            // Example: 75 times 1.5 is 112.5, which rounds away from zero to 113.
            double price = Math.Round(levelOnePrice * multiplier, MidpointRounding.AwayFromZero);
            if (price <= 0 || double.IsNaN(price))
            {
                return 0;
            }

            // The comparison runs in double before the cast, so large products pin to int.MaxValue
            // and do not wrap.
            return price >= int.MaxValue ? int.MaxValue : (int)price;
        }
    }
}
