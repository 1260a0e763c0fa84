/*
 * Lays out the terminal's moon catalogue rich text so each moon row's name, cyan bracketed
 * contract tag and weather sit in aligned columns, with a fuel value pinned at the right edge.
 * Arrange measures every moon row through the caller's measure function and inserts TextMeshPro
 * space tags wrapped in a marker link. RemoveLayout strips those tags again, so arranging can be
 * repeated. Fuel moves between a raw orange "FUEL" form and a rendered right-aligned form through
 * RenderFuel and RestoreFuel. When rows hold other content or would not fit, PromoteToDetails
 * moves contract and fuel onto indented detail rows in the MoonCatalogueDetailRow format instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelviVia.TerminalCompatibility;

internal static class MoonCatalogueColumns
{
    /// <summary>
    /// Matches the padding that Padding inserts, together with its leading space, so RemoveLayout
    /// can undo a previous Arrange.
    /// </summary>
    private static readonly Regex Gap = new Regex(
        " ?<link=\"zenririx.catalogue-gap\"><space=[0-9.]+></link>", RegexOptions.CultureInvariant);
    private static readonly Regex Contract = new Regex(
        "<color=#00D7E6>\\[(?<value>[^<>\\r\\n\\]]+)\\]</color>",
        RegexOptions.CultureInvariant);
    private static readonly Regex RawFuel = new Regex(
        "<color=#FF5220>FUEL (?<value>[^<>\\r\\n]+)</color>",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The owned group marks fuel written by RenderFuel. The conditional requires the closing link
    /// only when the opening one was matched, and the icon is either the fuel sprite or the plain
    /// word.
    /// </summary>
    private static readonly Regex RenderedFuel = new Regex(
        "(?<owned><link=\"zenririx.catalogue-fuel\">)?<pos=100%><space=-[0-9.]+>" +
        "<color=#EFB939>(?<icon><sprite name=\"ship_fuel\" tint=1>|FUEL)(?<value>[^<>\\r\\n]+)</color>" +
        "(?(owned)</link>)",
        RegexOptions.CultureInvariant);
    private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.CultureInvariant);
    /// <summary>
    /// A moon row is any line whose first visible character, after whitespace and tags, is an
    /// asterisk.
    /// </summary>
    private static readonly Regex MoonRow = new Regex("^(?:\\s|<[^>]*>)*\\*", RegexOptions.CultureInvariant);
    private static readonly Regex ForeignLayout = new Regex(
        "<(?:pos|space|indent|line-indent|width|align|margin|size|mspace|cspace|sprite|link|font|b|i|voffset|rotate|nobr|style)\\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only parenthesised groups or the [planetTime] token, separated by whitespace. An
    /// empty string also matches, so a row with nothing after its contract counts as weather.
    /// </summary>
    private static readonly Regex Weather = new Regex(
        @"^(?:(?:\([^()\r\n]+\)|\[planetTime\])\s*)*$",
        RegexOptions.CultureInvariant);
    private const string GapLink = "zenririx.catalogue-gap";
    internal static string RemoveLayout(string text)
    {
        return string.IsNullOrEmpty(text) ? text : Gap.Replace(text, " ");
    }
    internal static string RestoreFuel(string text)
    {
        return string.IsNullOrEmpty(text) ? text : RenderedFuel.Replace(text,
            m => "<color=#FF5220>FUEL " + m.Groups["value"].Value + "</color>");
    }
    internal static string RemoveFuel(string line)
    {
        return RemoveMatches(RemoveMatches(line, RenderedFuel), RawFuel);
    }
        // Any layout the shared columns cannot reproduce promotes the whole text.
    internal static bool RequiresDetails(string text, Func<string, int> nameEnd)
    {
        // Layout tags anywhere, once fuel markup is removed, already require details. Otherwise
        // each line where nameEnd finds a name is checked for text after it that is not weather.
        if (ForeignLayout.IsMatch(RemoveFuel(text))) return true;
        foreach (string line in text.Split('\n'))
        {
            int end = nameEnd(line);
            if (end >= 0 && !IsWeather(RemoveMatches(RemoveFuel(line.Substring(end)), Contract)))
                return true;
        }

        return false;
    }
    // Right-aligns each raw fuel value at the row's end, prefixed with the icon, inside an
    // owned link so that it can be restored to the raw form later.
    internal static string RenderFuel(string text, string icon, Func<string, float> measure)
    {
        return RawFuel.Replace(text, m =>
        {
            string value = icon + m.Groups["value"].Value;
            // Two units of margin are added to the measured width, and the negative space after
            // pos=100% pulls the value back from the right edge by that amount. A non-finite or
            // non-positive width leaves the raw match unchanged.
            float width = measure(value) + 2f;
            return !Finite(width) || width <= 0f ? m.Value : "<link=\"zenririx.catalogue-fuel\">" +
                "<pos=100%><space=-" + Number(width) + "><color=#EFB939>" + value +
                "</color></link>";
        });
    }
    internal static string FixedFuelCell(string digits, string icon, int width)
    {
        // The icon counts as one character whatever its string length, since it may be a sprite
        // tag. Digits "45" with an icon and width 6 use 3, so 3 spaces lead.
        int used = digits.Length + (icon.Length > 0 ? 1 : 0);
        return new string(' ', Math.Max(0, width - used)) + icon + digits;
    }
    internal static string Arrange(string text, float availableWidth, Func<string, float> measure)
    {
        if (string.IsNullOrEmpty(text) || measure == null || !Finite(availableWidth) || availableWidth <= 0f)
            return text;

        // Earlier padding is removed first, and text that already carries detail rows is returned
        // as it is.
        text = RemoveLayout(text);
        if (MoonCatalogueDetailRow.HasDetails(text)) return text;

        string[] lines = text.Split('\n');
        List<Row> rows = new List<Row>();
        float nameWidth = 0f;
        float contractWidth = 0f;
        float spaceWidth = measure(" ");
        // The gap is twice the largest of one unit, a space, and the width an extra M adds. With a
        // space of 4 and M, MM measuring 10 and 20, it is 2 × 10 = 20.
        float columnGap = Math.Max(1f, Math.Max(spaceWidth, measure("MM") - measure("M"))) * 2f;
        if (!Finite(columnGap)) return PromoteToDetails(text);

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (!MoonRow.IsMatch(line)) continue;

            Match contract = Contract.Match(line);
            Match fuel = FuelMatch(line);
            if (!contract.Success && !fuel.Success) continue;
            string baseText = RemoveFuel(line).TrimEnd('\r');
            // The contract is matched again on the text without fuel, because removing the fuel
            // shifts the indices used for the substrings below.
            contract = Contract.Match(baseText);

            // Splitting on '\n' leaves a CRLF line's '\r' at its end. It is kept in Ending and
            // added back when the line is rebuilt.
            Row row = new Row
            {
                Index = i,
                Base = baseText,
                Fuel = fuel,
                Ending = line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : ""
            };
            if (contract.Success)
            {
                row.Name = baseText.Substring(0, contract.Index).TrimEnd();
                row.Contract = contract.Value;
                // Weather keeps its leading tags but loses leading whitespace, and HasWeather
                // ignores tags. A row whose tail is only markup therefore gets no weather padding.
                row.Weather = TrimVisibleStart(baseText.Substring(contract.Index + contract.Length));
                row.HasWeather = Tags.Replace(row.Weather, "").Trim().Length > 0;
                // Anything but weather after the contract, or layout tags in the name,
                // cannot be put into columns.
                if (!IsWeather(row.Weather) || ForeignLayout.IsMatch(row.Name)) return PromoteToDetails(text);
                // Column positions come from the widest name and the widest contract among rows
                // that have a contract.
                nameWidth = Math.Max(nameWidth, measure(row.Name));
                contractWidth = Math.Max(contractWidth, measure(row.Contract));
            }
            rows.Add(row);
        }

        float contractColumn = nameWidth + columnGap;
        float weatherColumn = contractColumn + contractWidth + columnGap;
        // Checks every row before changing any line. A row that would overrun availableWidth, with
        // fuel plus one gap reserved at its end, promotes the whole text instead of leaving a
        // partial layout.
        foreach (Row row in rows)
        {
            string fuel = row.Fuel.Success && row.Fuel.Groups["icon"].Success
                ? row.Fuel.Groups["icon"].Value + row.Fuel.Groups["value"].Value : row.Fuel.Value;
            float fuelDrawnWidth = row.Fuel.Success ? measure(fuel) + 2f : 0f;
            float existingWidth = row.Contract == null ? measure(row.Base)
                : row.HasWeather
                    ? weatherColumn + measure(row.Weather)
                    : contractColumn + measure(row.Contract);
            if (!Finite(existingWidth) || !Finite(fuelDrawnWidth) ||
                existingWidth > availableWidth - (row.Fuel.Success ? fuelDrawnWidth + columnGap : 0f))
                return PromoteToDetails(text);
        }

        foreach (Row row in rows)
        {
            string combined = row.Base;
            if (row.Contract != null)
            {
                // Padding brings the name out to contractColumn. For example, with contractColumn
                // 120 and a name 80 wide, 40 units are needed.
                combined = row.Name + Padding(contractColumn - measure(row.Name), spaceWidth)
                    + row.Contract;
                if (row.HasWeather) combined += Padding(weatherColumn - contractColumn - measure(row.Contract), spaceWidth);
                combined += row.Weather;
            }
            // Fuel is appended in whatever form it was found, so a rendered value still positions
            // itself at the right edge.
            if (row.Fuel.Success) combined = combined + " " + row.Fuel.Value;
            lines[row.Index] = combined + row.Ending;
        }

        return string.Join("\n", lines);
    }
    // Moves the contract and fuel fields of each moon row onto an indented detail row
    // below it, merging a detail row that is already there.
    internal static string PromoteToDetails(string text)
    {
        string[] lines = RemoveLayout(text).Split('\n');
        List<string> output = new List<string>(lines.Length);

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (!MoonRow.IsMatch(line)) { output.Add(line); continue; }

            Match contract = Contract.Match(line);
            Match fuel = FuelMatch(line);
            if (!contract.Success && !fuel.Success) { output.Add(line); continue; }

            // The moon line keeps everything except the contract and fuel, each of which is
            // removed along with one preceding space.
            string baseline = RemoveMatches(RemoveFuel(line), Contract);
            string contractField = "";
            string fuelField = "";
            // An existing detail row below is read and skipped so that it is replaced rather than
            // duplicated. On a miss, TryRead yields empty fields.
            if (i + 1 < lines.Length &&
                MoonCatalogueDetailRow.TryRead(lines[i + 1], out contractField, out fuelField))
                i++;

            // Fields from this line override those read from the old detail row, and a field
            // absent here keeps the old value.
            if (contract.Success)
                contractField = MoonCatalogueDetailRow.Field(
                    contract.Groups["value"].Value, true);
            if (fuel.Success)
                fuelField = MoonCatalogueDetailRow.Field(
                    fuel.Groups["value"].Value, false);

            output.Add(baseline);
            // The detail row takes the moon line's '\r' ending so CRLF text stays consistent.
            output.Add("  " + MoonCatalogueDetailRow.Join(contractField, fuelField) +
                (baseline.EndsWith("\r", StringComparison.Ordinal) ? "\r" : ""));
        }

        return string.Join("\n", output);
    }
    private static Match FuelMatch(string line)
    {
        // Rendered fuel is preferred, and raw fuel is searched for only when the line has no
        // rendered value.
        Match rendered = RenderedFuel.Match(line);
        return rendered.Success ? rendered : RawFuel.Match(line);
    }
    private static bool IsWeather(string text)
    {
        return Weather.IsMatch(Tags.Replace(text, "").Trim());
    }
    private static string Padding(float width, float spaceWidth)
    {
        // One literal space is emitted before the tag, so its width is subtracted. With 40 units
        // needed and a space of 4, the tag is <space=36>. Negative results are clamped to 0.
        return " <link=\"" + GapLink + "\"><space=" + Number(Math.Max(0f, width - spaceWidth)) +
            "></link>";
    }
    private static string Number(float value)
    {
        // Invariant formatting keeps a '.' decimal point, which the Gap pattern's [0-9.]+ expects.
        // For example, 36.12345 becomes "36.123".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
    private static string RemoveMatches(string line, Regex pattern)
    {
        MatchCollection matches = pattern.Matches(line);
        // Removes matches from last to first so earlier indices stay valid, and each match takes
        // one preceding space with it. For example, "* Vow [Bonus]" in the contract color becomes
        // "* Vow".
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            int index = matches[i].Index;
            int length = matches[i].Length;
            if (index > 0 && line[index - 1] == ' ')
            {
                index--;
                length++;
            }
            line = line.Remove(index, length);
        }
        return line;
    }
        // Drops leading whitespace while keeping any leading rich-text tags in order.
    private static string TrimVisibleStart(string text)
    {
        string prefix = "";
        int index = 0;
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index])) { index++; continue; }
            if (text[index] != '<') break;
            int end = text.IndexOf('>', index);
            if (end < 0) break;
            // For example, " <i> (Rainy)" becomes "<i>(Rainy)". An unclosed '<' stops the scan and
            // keeps the rest as it is.
            prefix += text.Substring(index, end - index + 1);
            index = end + 1;
        }

        return prefix + text.Substring(index);
    }
    /// <summary>
    /// One moon row awaiting layout. Index is its position in lines, and Base is the line without
    /// fuel or a trailing '\r'. Name, Contract and Weather are set only when a contract tag was
    /// found.
    /// </summary>
    private sealed class Row
    {
        internal int Index;
        internal string Base;
        internal string Name;
        internal string Contract;
        internal string Weather;
        internal string Ending;
        internal bool HasWeather;
        internal Match Fuel;
    }
}
