/*
 * Builds and parses the detail line: two spaces, then a contract field and/or a fuel field, joined
 * by " | " when both are present. Field and Join write this shape, and the one pattern here
 * recognises it, so HasDetails and TryRead match only lines in that format. MoonCatalogueColumns
 * uses HasDetails to leave promoted text alone and TryRead to merge an existing detail line.
 * Annotate walks the text line by line, replacing one field from resolve and keeping the other.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelviVia.TerminalCompatibility
{
    /// <summary>
    /// Reads and writes the indented detail line that follows a moon row and carries
    /// its contract and fuel fields.
    /// </summary>
    internal static class MoonCatalogueDetailRow
    {
        /// <summary>
        /// The lookahead requires a colour tag right after the indent, so a bare two-space line
        /// does not match even though both groups are optional; an optional carriage return may end
        /// the line.
        /// </summary>
        private static readonly Regex OwnedRow = new Regex(
            @"^  (?=<color=)(?:(?<contract><color=#00D7E6>Contract: [^<>\r\n]+</color>)(?: \| )?)?(?<fuel><color=#EFB939>Fuel: [^<>\r\n]+</color>)?\r?$",
            RegexOptions.CultureInvariant);

        internal static bool HasDetails(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (var line in text.Split('\n', StringSplitOptions.None))
            {
                if (OwnedRow.IsMatch(line))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool TryRead(string line, out string contractField, out string fuelField)
        {
            var match = OwnedRow.Match(line);
            // On a failed match the groups return empty strings, so both out values are empty.
            contractField = match.Groups["contract"].Value;
            fuelField = match.Groups["fuel"].Value;
            return match.Success;
        }

        internal static string Field(string value, bool contract)
        {
            // Angle brackets are removed and line breaks become spaces, so the value cannot break
            // the tags or the single-line pattern. A null or blank value gives an empty field.
            // Example: "12" with contract false gives "<color=#EFB939>Fuel: 12</color>".
            var cleaned = value?.Replace("<", "").Replace(">", "").Replace("\r", " ").Replace("\n", " ");
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return string.Empty;
            }

            return contract
                ? "<color=#00D7E6>Contract: " + cleaned + "</color>"
                : "<color=#EFB939>Fuel: " + cleaned + "</color>";
        }

        internal static string Join(string contractField, string fuelField)
        {
            // The separator is used only when both fields are present, matching the optional " | "
            // in the pattern.
            var separator = contractField.Length > 0 && fuelField.Length > 0 ? " | " : "";
            return contractField + separator + fuelField;
        }

        /// <summary>
        /// Adds or updates the detail line under every line for which
        /// <paramref name="resolve"/> yields a value, keeping the other field of an
        /// existing detail line.
        /// </summary>
        internal static string Annotate(string text, Func<string, string> resolve, bool contract)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var lines = text.Split('\n', StringSplitOptions.None);
            var result = new List<string>(lines.Length);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                result.Add(line);
                var value = resolve(line);
                var existing = i + 1 < lines.Length ? OwnedRow.Match(lines[i + 1]) : Match.Empty;
                // A line with no value and no detail line below it is copied unchanged.
                if (value == null && !existing.Success)
                {
                    continue;
                }

                var contractField = existing.Success ? existing.Groups["contract"].Value : string.Empty;
                var fuelField = existing.Success ? existing.Groups["fuel"].Value : string.Empty;
                if (existing.Success)
                {
                    i++;
                }

                // A null value gives an empty field, which removes that field from an existing
                // detail line while keeping the other; if both end up empty, the detail line is
                // dropped.
                var field = Field(value, contract);
                if (contract)
                {
                    contractField = field;
                }
                else
                {
                    fuelField = field;
                }

                var row = Join(contractField, fuelField);
                if (row.Length > 0)
                {
                    // The carriage return is taken from the line being annotated, not from the
                    // replaced detail line.
                    result.Add("  " + row + (line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : ""));
                }
            }

            return string.Join("\n", result);
        }
    }
}
