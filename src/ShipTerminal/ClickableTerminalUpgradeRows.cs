/*
 * Builds store rows from the offered upgrade list. An upgrade found in ShipUpgradeCatalog becomes
 * one row when its levels are climbed in order, or one row per level when levels are selectable.
 * Build clears the output list first, prices each purchasable level through the caller's
 * LevelPrice delegate and hands each row to Finish, which sets the dim flag and the small subtitle
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // Turns the offered upgrade catalog into rows for Clickable Terminal's store, without touching
    // Unity or the game.
    internal static class ClickableTerminalUpgradeRows
    {
        internal const string OwnedText = "Owned";
        internal const string LockedText = "Locked";

        internal const string SchemeSeparator = " - ";

        internal const string Kind = "Ship upgrade";

        /// <summary>
        /// A null list or price delegate gives an empty result; null rows and ids missing from the
        /// catalog are skipped.
        /// </summary>
        internal static void Build(
            IReadOnlyList<ShipUpgradeRow> offered,
            LevelPrice priceOf,
            int groupCredits,
            List<Row> into)
        {
            into.Clear();
            if (offered == null || priceOf == null) return;

            for (int i = 0; i < offered.Count; i++)
            {
                ShipUpgradeRow row = offered[i];
                if (row == null || !ShipUpgradeCatalog.TryGet(row.Id, out ShipUpgradeDefinition definition)) continue;

                if (definition.SelectableLevels)
                {
                    AddSchemes(row, definition, priceOf, groupCredits, into);
                }
                else
                {
                    AddSequential(row, definition, priceOf, groupCredits, into);
                }
            }
        }

        /// <summary>
        /// Offers only the next level: owned level 1 of 3 priced at 150 gives OwnedCell "1/3",
        /// Level 2 and PriceCell "$150". The owned check comes first, so a maxed upgrade reads
        /// Owned even when unavailable.
        /// </summary>
        private static void AddSequential(
            ShipUpgradeRow row, ShipUpgradeDefinition definition, LevelPrice priceOf, int groupCredits, List<Row> into)
        {
            int max = definition.MaxLevel;
            int owned = row.Level;

            var entry = new Row
            {
                Id = row.Id,
                Label = row.Title,
                Command = "buy " + VanillaUpgradesCommand.Normalize(definition.Title),
                OwnedCell = max > 1 ? Number(owned) + "/" + Number(max) : string.Empty,
                OwnedLevel = owned,
                Text = Describe(row),
            };

            if (owned >= max)
            {
                entry.PriceCell = OwnedText;
            }
            else if (!row.Available)
            {
                entry.PriceCell = LockedText;
                // Locked rows keep the row's Cost as Price, which feeds the sort keys and the dim
                // check while the row stays unbuyable.
                entry.Price = row.Cost;
            }
            else
            {
                int level = owned + 1;
                // Without a price for the next level, the upgrade is left out entirely.
                if (!priceOf(row.Id, level, out int price)) return;

                entry.Buyable = true;
                entry.Level = level;
                entry.Price = price;
                entry.PriceCell = "$" + Number(price);
            }

            Finish(entry, row, definition, groupCredits);
            into.Add(entry);
        }

        // An upgrade whose levels are chosen rather than climbed gets one row per level.
        private static void AddSchemes(
            ShipUpgradeRow row, ShipUpgradeDefinition definition, LevelPrice priceOf, int groupCredits, List<Row> into)
        {
            string normalized = VanillaUpgradesCommand.Normalize(definition.Title);
            string text = Describe(row);

            // With MaxLevel 3 and owned level 2, level 2 reads Owned and levels 1 and 3 are
            // offered; an owned level of 0 marks no level as Owned.
            for (int level = 1; level <= definition.MaxLevel; level++)
            {
                var entry = new Row
                {
                    Id = row.Id,
                    Label = row.Title + SchemeSeparator + definition.LevelName(level),
                    Command = "buy " + normalized + " " + Number(level),
                    OwnedCell = string.Empty,
                    OwnedLevel = row.Level,
                    Text = text,
                };

                if (level == row.Level)
                {
                    entry.PriceCell = OwnedText;
                }
                else if (!row.Available)
                {
                    entry.PriceCell = LockedText;
                    entry.Price = row.Cost;
                }
                else
                {
                    // A level without a price is not listed.
                    if (!priceOf(row.Id, level, out int price)) continue;

                    entry.Buyable = true;
                    entry.Level = level;
                    entry.Price = price;
                    entry.PriceCell = "$" + Number(price);
                }

                Finish(entry, row, definition, groupCredits);
                into.Add(entry);
            }
        }

        private static void Finish(Row entry, ShipUpgradeRow row, ShipUpgradeDefinition definition, int groupCredits)
        {
            // A row is dimmed when it cannot be bought or costs more than the group's credits: a
            // $150 row with 100 credits is dimmed.
            entry.Dim = !entry.Buyable || entry.Price > groupCredits;

            // A locked row spends its small line on the reason it cannot be bought.
            if (string.Equals(entry.PriceCell, LockedText, StringComparison.Ordinal))
            {
                entry.Sub = VanillaUpgradesCommand.RowReason(row, definition);
                return;
            }

            // Otherwise the small line carries the level, when there is one, and the short description.
            string summary = row.ShortDescription ?? string.Empty;
            // Only sequential rows with a max level above 1 have an OwnedCell, giving for example
            // "Level 1/3. summary", or "Level 1/3." without a summary.
            entry.Sub = entry.OwnedCell.Length > 0
                ? "Level " + entry.OwnedCell + (summary.Length > 0 ? ". " + summary : ".")
                : summary;
        }

        private static string Describe(ShipUpgradeRow row)
        {
            return row.ShortDescription ?? string.Empty;
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives the price of one level of an upgrade; false means the level has no price and its
        /// row is not listed.
        /// </summary>
        internal delegate bool LevelPrice(ShipUpgradeId id, int level, out int price);

        /// <summary>
        /// Buyable and Level are set only for a purchasable level; OwnedLevel and Price also become
        /// sort keys on the bridge's menu entries.
        /// </summary>
        internal sealed class Row
        {
            internal ShipUpgradeId Id;
            internal int Level;
            internal bool Buyable;
            internal string Label;
            internal string Command;
            internal string OwnedCell;
            internal string PriceCell;
            internal int OwnedLevel;
            internal int Price;
            internal bool Dim;
            internal string Sub;
            internal string Text;
        }
    }
}
