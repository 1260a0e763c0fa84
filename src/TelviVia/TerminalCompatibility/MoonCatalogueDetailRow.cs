/*
 * Reads and writes the indented detail row that carries a moon's contract and fuel beneath its
 * catalogue line. A row is two spaces followed by an optional cyan "Contract: " field and an
 * optional amber "Fuel: " field, joined by " | " when both are present. Annotate lets one caller
 * rewrite its own field while keeping the other, and MoonCatalogueColumns uses TryRead, Field and
 * Join for the same merge.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelviVia.TerminalCompatibility;

internal static class MoonCatalogueDetailRow
{
    /// <summary>
    /// The lookahead requires a color tag right after the indent, so a line of only two spaces is
    /// not a detail row.
    /// </summary>
    private static readonly Regex OwnedRow = new Regex(
        "^  (?=<color=)(?:(?<contract><color=#00D7E6>Contract: [^<>\\r\\n]+</color>)" +
        "(?: \\| )?)?(?<fuel><color=#EFB939>Fuel: [^<>\\r\\n]+</color>)?\\r?$",
        RegexOptions.CultureInvariant);
    internal static bool HasDetails(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        foreach (string line in text.Split('\n'))
            if (OwnedRow.IsMatch(line)) return true;

        return false;
    }
    internal static bool TryRead(string line, out string contractField, out string fuelField)
    {
        Match row = OwnedRow.Match(line);
        // Group values are empty when the match fails, so the out fields are empty strings rather
        // than null.
        contractField = row.Groups["contract"].Value;
        fuelField = row.Groups["fuel"].Value;
        return row.Success;
    }
    internal static string Field(string value, bool contract)
    {
        // Angle brackets are stripped so a value cannot open tags or break the OwnedRow pattern,
        // and line breaks become spaces. For example, Field("12<b>", false) gives
        // "<color=#EFB939>Fuel: 12b</color>".
        string sanitized = value?.Replace("<", "")
            .Replace(">", "").Replace("\r", " ").Replace("\n", " ");
        if (string.IsNullOrWhiteSpace(sanitized)) return string.Empty;
        return contract
            ? "<color=#00D7E6>Contract: " + sanitized + "</color>"
            : "<color=#EFB939>Fuel: " + sanitized + "</color>";
    }
    internal static string Join(string contractField, string fuelField)
    {
        // The " | " separator appears only when both fields are non-empty, and two empty fields
        // give an empty string.
        return contractField + (contractField.Length > 0 && fuelField.Length > 0 ? " | " : "") + fuelField;
    }
    // An existing detail row below a line is merged: the other module's field is kept and
    // this module's field is rewritten, so running twice still leaves a single row.
    internal static string Annotate(string text, Func<string, string> resolve, bool contract)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string[] lines = text.Split('\n');
        List<string> annotated = new List<string>(lines.Length);

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            annotated.Add(line);
            // A null from resolve with a detail row below clears this module's field. The row is
            // then dropped when both fields end up empty.
            string own = resolve(line);
            Match nextRow = i + 1 < lines.Length
                ? OwnedRow.Match(lines[i + 1]) : Match.Empty;
            if (own == null && !nextRow.Success) continue;

            string contractField = nextRow.Success
                ? nextRow.Groups["contract"].Value : string.Empty;
            string fuelField = nextRow.Success
                ? nextRow.Groups["fuel"].Value : string.Empty;
            if (nextRow.Success) i++;
            string field = Field(own, contract);
            if (contract) contractField = field;
            else fuelField = field;
            string joined = Join(contractField, fuelField);
            if (joined.Length > 0)
                annotated.Add("  " + joined + (line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : ""));
        }

        return string.Join("\n", annotated);
    }
}
