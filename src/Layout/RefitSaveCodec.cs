using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Deterministic encoding of the ledger for the save file. v2 lines are
    /// the header `v2` followed by semicolon-separated `id:level` decimal
    /// pairs in ascending upgrade-id order; v1 lines carry no header and list
    /// bare ids, each read as level 1.
    /// </summary>
    internal static class RefitSaveCodec
    {
        /// <summary>
        /// The save-file key for the owned refits.
        /// </summary>
        public const string SaveKey = "PririVia.OwnedRefits";
        private const string V2Header = "v2";

        /// <summary>
        /// Encode the owned set as the <c>v2</c> header followed by
        /// ';'-prefixed <c>id:level</c> pairs in ascending id order.
        /// Identical owned state encodes to identical text.
        /// </summary>
        public static string Encode(RefitLedger ledger)
        {
            IReadOnlyList<RefitLevel> levels = ledger.Levels;
            StringBuilder builder = new StringBuilder(V2Header);
            for (int i = 0; i < levels.Count; i++)
            {
                builder.Append(';')
                    .Append(((int)levels[i].Id).ToString(CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(levels[i].Level.ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Decode one ledger line, v1 or v2. Returns only in-range,
        /// deduplicated (first occurrence wins) entries ascending by upgrade
        /// id; an empty or missing value is nothing owned, and malformed
        /// entries are skipped.
        /// </summary>
        public static IReadOnlyList<RefitLevel> Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Array.Empty<RefitLevel>();
            }

            // Split always yields at least one token, so tokens[0] is safe; an empty token between
            // semicolons fails parsing and is skipped.
            string[] tokens = value.Split(';', StringSplitOptions.None);
            // v2 contract exactly: the literal header token `v2`, optionally
            // whitespace-padded; anything else (including a v1 ledger, which
            // carries no header) decodes as the v1 line shape.
            bool v2 = string.Equals(tokens[0].Trim(), V2Header, StringComparison.Ordinal);
            RefitLedger ledger = new RefitLedger();
            for (int i = v2 ? 1 : 0; i < tokens.Length; i++)
            {
                // v1 tokens keep this default of 1; v2 tokens overwrite it with the parsed level.
                int level = 1;
                bool valid = v2
                    ? TryParsePair(tokens[i], out int id, out level)
                    : TryParse(tokens[i], out id);
                if (!valid)
                {
                    continue;
                }

                ShipUpgradeId upgrade = (ShipUpgradeId)id;
                // The first occurrence wins: a later duplicate of an id already set is ignored.
                if (ledger.LevelOf(upgrade) == 0)
                {
                    // SetLevel drops out-of-range levels, so a bad entry leaves the id unset and a
                    // later duplicate may still fill it.
                    ledger.SetLevel(upgrade, level);
                }
            }

            // Decoding through a ledger gives the same order and range rules as Encode, so
            // decoding then encoding reproduces a valid v2 line.
            return ledger.Levels;
        }

        private static bool TryParsePair(string token, out int id, out int level)
        {
            level = 0;
            int separator = token.IndexOf(':');
            if (separator < 0)
            {
                id = 0;
                return false;
            }

            return TryParse(token[..separator], out id)
                   && TryParse(token[(separator + 1)..], out level);
        }

        private static bool TryParse(string text, out int value)
        {
            return int.TryParse(
                text.Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value);
        }
    }
}
