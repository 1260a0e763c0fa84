/*
 * Formats the moon catalogue text, whose rows are lines beginning with "*" that carry a bracketed
 * contract cell, weather groups and a fuel cell in rich-text tags. Arrange measures the rows with
 * a caller-supplied function and inserts link-wrapped space tags so that contracts and weather
 * start in shared columns. If any row cannot fit, or carries something other than weather, it
 * falls back to PromoteToDetails. PromoteToDetails splits each such row into the row itself and an
 * indented detail line built by MoonCatalogueDetailRow. RenderFuel and RestoreFuel switch a fuel
 * cell between its raw form and a right-aligned rendered form. The inserted gap and fuel links
 * mark this class's own markup, so RemoveLayout and RestoreFuel can undo it before the text is
 * formatted again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TelviVia.TerminalCompatibility
{
    /// <summary>
    /// Lines up the contract, weather and fuel cells of the moon catalogue rows, or
    /// moves them onto a detail line when the rows cannot be aligned.
    /// </summary>
    internal static class MoonCatalogueColumns
    {
        /// <summary>
        /// Wraps every padding that Padding inserts; the Gap pattern matches the same id, which
        /// lets RemoveLayout strip earlier alignment.
        /// </summary>
        private const string GapLink = "zenririx.catalogue-gap";

        /// <summary>
        /// Matches one inserted padding together with the literal space Padding puts before it, so
        /// replacing the match with a single space restores "name [contract]" spacing.
        /// </summary>
        private static readonly Regex Gap = new Regex(
            @" ?<link=""zenririx.catalogue-gap""><space=[0-9.]+></link>",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// A contract cell is a bracketed value in this colour; the value group excludes the
        /// brackets, angle brackets and line breaks.
        /// </summary>
        private static readonly Regex Contract = new Regex(
            @"<color=#00D7E6>\[(?<value>[^<>\r\n\]]+)\]</color>",
            RegexOptions.CultureInvariant);
        private static readonly Regex RawFuel = new Regex(
            @"<color=#FF5220>FUEL (?<value>[^<>\r\n]+)</color>",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The owned group is optional, and the conditional (?(owned)&lt;/link&gt;) expects a
        /// closing link only when the opening one was captured. A rendered cell without this
        /// class's link therefore still matches, but no stray closing tag is taken with it. The
        /// icon is either the fuel sprite or the literal word FUEL.
        /// </summary>
        private static readonly Regex RenderedFuel = new Regex(
            @"(?<owned><link=""zenririx.catalogue-fuel"">)?<pos=100%><space=-[0-9.]+><color=#EFB939>(?<icon><sprite name=""ship_fuel"" tint=1>|FUEL)(?<value>[^<>\r\n]+)</color>(?(owned)</link>)",
            RegexOptions.CultureInvariant);
        private static readonly Regex Tags = new Regex(
            @"<[^>]*>", RegexOptions.CultureInvariant);
        /// <summary>
        /// A row is any line whose first visible character, after whitespace and tags, is "*".
        /// </summary>
        private static readonly Regex MoonRow = new Regex(
            @"^(?:\s|<[^>]*>)*\*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Any of these tags changes position, size or style in a way the measurements here do not
        /// account for, so text carrying them goes to details instead of being aligned.
        /// </summary>
        private static readonly Regex ForeignLayout = new Regex(
            @"<(?:pos|space|indent|line-indent|width|align|margin|size|mspace|cspace|sprite|link|font|b|i|voffset|rotate|nobr|style)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Accepts zero or more parenthesised groups or the literal [planetTime] token separated by
        /// whitespace; an empty string also matches, so a row with nothing after its contract
        /// counts as weather.
        /// </summary>
        private static readonly Regex Weather = new Regex(
            @"^(?:(?:\([^()\r\n]+\)|\[planetTime\])\s*)*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Strips only the inserted gaps; fuel cells keep whichever form they have.
        /// </summary>
        internal static string RemoveLayout(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Gap.Replace(text, " ");
        }

        /// <summary>
        /// Reverses RenderFuel for linked and unlinked rendered cells alike, writing the captured
        /// value back after "FUEL ".
        /// </summary>
        internal static string RestoreFuel(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return RenderedFuel.Replace(text,
                match => "<color=#FF5220>FUEL " + match.Groups["value"].Value + "</color>");
        }

        /// <summary>
        /// Rendered cells are removed first, then raw ones, each together with one leading space.
        /// </summary>
        internal static string RemoveFuel(string line)
        {
            return RemoveMatches(RemoveMatches(line, RenderedFuel), RawFuel);
        }

        /// <summary>
        /// True when the text carries foreign layout markup, or when anything other than
        /// weather follows a moon name once contract and fuel are taken out.
        /// </summary>
        internal static bool RequiresDetails(string text, Func<string, int> nameEnd)
        {
            // Fuel is removed first because the rendered fuel cell itself uses pos, space, sprite
            // and link tags.
            if (ForeignLayout.IsMatch(RemoveFuel(text)))
            {
                return true;
            }

            foreach (var line in text.Split('\n', StringSplitOptions.None))
            {
                // nameEnd gives the index where the moon name ends, or a negative number for lines
                // it does not treat as rows; those lines are skipped.
                var end = nameEnd(line);
                // After the name, once fuel and contract are removed, only weather may remain.
                if (end >= 0 && !IsWeather(RemoveMatches(RemoveFuel(line.Substring(end)), Contract)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Right-aligns every raw fuel cell against the line's end.</summary>
        internal static string RenderFuel(string text, string icon, Func<string, float> measure)
        {
            return RawFuel.Replace(text, match =>
            {
                var content = icon + match.Groups["value"].Value;
                // The 2-unit margin matches the one Arrange adds to fuelWidth, so its fit check
                // uses the width rendered here.
                var width = measure(content) + 2f;
                // A NaN, infinite, zero or negative measurement leaves the raw cell unchanged.
                if (!Finite(width) || width <= 0f)
                {
                    return match.Value;
                }

                // pos=100% jumps to the line's end and the negative space pulls back by the cell
                // width, so the cell ends at the right edge whatever precedes it. Example: a
                // measure of 38.5 gives width 40.5 and "<space=-40.5>".
                return "<link=\"zenririx.catalogue-fuel\"><pos=100%><space=-" + Number(width) +
                    "><color=#EFB939>" + content + "</color></link>";
            });
        }

        /// <summary>
        /// A non-empty icon counts as one column whatever its length. Example: digits "120", a
        /// sprite icon and width 8 give used 4 and four leading spaces. When used exceeds width,
        /// nothing is padded or cut.
        /// </summary>
        internal static string FixedFuelCell(string digits, string icon, int width)
        {
            var used = digits.Length + (icon.Length > 0 ? 1 : 0);
            return new string(' ', Math.Max(0, width - used)) + icon + digits;
        }

        /// <summary>
        /// Pads the moon rows so that contracts and weather start in shared columns and
        /// the fuel stays clear of them; falls back to <see cref="PromoteToDetails"/>
        /// when a row cannot be aligned within <paramref name="availableWidth"/>.
        /// </summary>
        internal static string Arrange(string text, float availableWidth, Func<string, float> measure)
        {
            // Without a usable width or measure function, the text is returned unchanged.
            if (string.IsNullOrEmpty(text) || measure == null || !Finite(availableWidth) || availableWidth <= 0f)
            {
                return text;
            }

            // Earlier padding is removed first so that arranging already-arranged text starts from
            // the plain form instead of adding to it.
            text = RemoveLayout(text);
            // Text that already has detail lines was promoted before and is left as it is.
            if (MoonCatalogueDetailRow.HasDetails(text))
            {
                return text;
            }

            var lines = text.Split('\n', StringSplitOptions.None);
            var rows = new List<Row>();
            var nameWidth = 0f;
            var contractWidth = 0f;
            var spaceWidth = measure(" ");
            // The gutter is twice the largest of 1, a space, and the advance of one "M" measured
            // as "MM" minus "M". Example: space 5, M 12 and MM 25 give max(1, 5, 13) × 2 = 26.
            var gutter = Math.Max(1f, Math.Max(spaceWidth, measure("MM") - measure("M"))) * 2f;
            if (!Finite(gutter))
            {
                return PromoteToDetails(text);
            }

            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index];
                // Non-row lines, and rows without either cell, keep their original text in lines.
                if (!MoonRow.IsMatch(line))
                {
                    continue;
                }

                var contract = Contract.Match(line);
                var fuel = FuelMatch(line);
                if (!contract.Success && !fuel.Success)
                {
                    continue;
                }

                // The contract is matched again on the line without fuel so its index refers to
                // Base; a trailing carriage return goes into Ending so it is neither measured nor
                // padded.
                var lineBase = RemoveFuel(line).TrimEnd('\r');
                contract = Contract.Match(lineBase);
                var row = new Row
                {
                    Index = index,
                    Base = lineBase,
                    Fuel = fuel,
                    Ending = line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : "",
                };
                if (contract.Success)
                {
                    row.Name = lineBase.Substring(0, contract.Index).TrimEnd();
                    row.Contract = contract.Value;
                    // Leading whitespace after the contract is dropped but leading tags are kept,
                    // so the inserted padding replaces the original spacing.
                    row.Weather = TrimVisibleStart(lineBase.Substring(contract.Index + contract.Length));
                    // Weather counts only if visible text remains after the tags are stripped.
                    row.HasWeather = Tags.Replace(row.Weather, "").Trim().Length > 0;
                    // One bad row sends the whole text to details rather than aligning only some
                    // rows.
                    if (!IsWeather(row.Weather) || ForeignLayout.IsMatch(row.Name))
                    {
                        return PromoteToDetails(text);
                    }

                    // Only rows with a contract set the column widths; fuel-only rows keep their
                    // own text.
                    nameWidth = Math.Max(nameWidth, measure(row.Name));
                    contractWidth = Math.Max(contractWidth, measure(row.Contract));
                }

                rows.Add(row);
            }

            // Example: names 80 and 120, contracts 40 and 55, gutter 26 give a contract column of
            // 146 and a weather column of 146 + 55 + 26 = 227.
            var contractColumn = nameWidth + gutter;
            var weatherColumn = contractColumn + contractWidth + gutter;
            foreach (var row in rows)
            {
                // A rendered cell is measured as icon plus value, like RenderFuel; a raw cell is
                // measured as its whole matched text.
                var fuelText = row.Fuel.Success && row.Fuel.Groups["icon"].Success
                    ? row.Fuel.Groups["icon"].Value + row.Fuel.Groups["value"].Value
                    : row.Fuel.Value;
                var fuelWidth = row.Fuel.Success ? measure(fuelText) + 2f : 0f;
                // A fuel-only row keeps its base width; a contract row ends at its weather, or at
                // its contract when there is no weather.
                var rowWidth = row.Contract == null
                    ? measure(row.Base)
                    : row.HasWeather
                        ? weatherColumn + measure(row.Weather)
                        : contractColumn + measure(row.Contract);
                // Every row is checked before any line is changed, so the text is either fully
                // aligned or fully promoted. A row with fuel must leave room for the fuel and a
                // gutter. Example: available width 400, fuel 40 and gutter 26 allow a row width of
                // up to 334.
                if (!Finite(rowWidth) || !Finite(fuelWidth) ||
                    rowWidth > availableWidth - (row.Fuel.Success ? fuelWidth + gutter : 0f))
                {
                    return PromoteToDetails(text);
                }
            }

            foreach (var row in rows)
            {
                var arranged = row.Base;
                if (row.Contract != null)
                {
                    // Padding emits a literal space before its space tag and subtracts one space
                    // width, so the contract starts at contractColumn.
                    arranged = row.Name + Padding(contractColumn - measure(row.Name), spaceWidth) + row.Contract;
                    if (row.HasWeather)
                    {
                        // Without visible weather, no padding follows the contract, and any tags
                        // in Weather are appended directly.
                        arranged += Padding(weatherColumn - contractColumn - measure(row.Contract), spaceWidth);
                    }

                    arranged += row.Weather;
                }

                if (row.Fuel.Success)
                {
                    // Fuel is appended after one space in its existing raw or rendered form; the
                    // rendered form positions itself with pos=100%.
                    arranged = arranged + " " + row.Fuel.Value;
                }

                // Only row lines are replaced; their carriage return is put back.
                lines[row.Index] = arranged + row.Ending;
            }

            return string.Join("\n", lines);
        }

        /// <summary>Moves the contract and fuel cells of every moon row onto a detail line below it.</summary>
        internal static string PromoteToDetails(string text)
        {
            // Gaps are removed so that each row left after moving its cells out has no alignment
            // padding.
            var lines = RemoveLayout(text).Split('\n', StringSplitOptions.None);
            var result = new List<string>(lines.Length);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (!MoonRow.IsMatch(line))
                {
                    result.Add(line);
                    continue;
                }

                var contract = Contract.Match(line);
                var fuel = FuelMatch(line);
                if (!contract.Success && !fuel.Success)
                {
                    result.Add(line);
                    continue;
                }

                var remaining = RemoveMatches(RemoveFuel(line), Contract);
                var contractField = "";
                var fuelField = "";
                // An existing detail line under the row supplies default fields and is consumed,
                // so it is replaced rather than duplicated; when it does not match, both fields
                // stay empty.
                if (i + 1 < lines.Length && MoonCatalogueDetailRow.TryRead(lines[i + 1], out contractField, out fuelField))
                {
                    i++;
                }

                if (contract.Success)
                {
                    // Cells found on the row override the matching field of the old detail line.
                    contractField = MoonCatalogueDetailRow.Field(contract.Groups["value"].Value, true);
                }

                if (fuel.Success)
                {
                    fuelField = MoonCatalogueDetailRow.Field(fuel.Groups["value"].Value, false);
                }

                result.Add(remaining);
                // The two-space indent matches the detail pattern, so HasDetails later recognises
                // the text and Arrange leaves it alone; the row's carriage return is copied onto
                // the detail line.
                result.Add("  " + MoonCatalogueDetailRow.Join(contractField, fuelField) +
                    (remaining.EndsWith("\r", StringComparison.Ordinal) ? "\r" : ""));
            }

            return string.Join("\n", result);
        }

        private static Match FuelMatch(string line)
        {
            // When a line has both forms, the rendered cell is the one used.
            var rendered = RenderedFuel.Match(line);
            return rendered.Success ? rendered : RawFuel.Match(line);
        }

        private static bool IsWeather(string text)
        {
            return Weather.IsMatch(Tags.Replace(text, "").Trim());
        }

        /// <summary>
        /// Example: width 60 and space width 5 give "
        /// &lt;link=...&gt;&lt;space=55&gt;&lt;/link&gt;"; a negative result is clamped to 0.
        /// </summary>
        private static string Padding(float width, float spaceWidth)
        {
            return " <link=\"" + GapLink + "\"><space=" + Number(Math.Max(0f, width - spaceWidth)) + "></link>";
        }

        private static string Number(float value)
        {
            // The invariant culture always writes "." as the decimal separator, which the [0-9.]+
            // in Gap requires; up to three decimals are kept.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>Removes every match, together with one space in front of it.</summary>
        private static string RemoveMatches(string line, Regex pattern)
        {
            // Matches are removed from last to first so the indexes of earlier matches stay valid
            // after each Remove.
            var matches = pattern.Matches(line);
            for (var i = matches.Count - 1; i >= 0; i--)
            {
                var start = matches[i].Index;
                var length = matches[i].Length;
                if (start > 0 && line[start - 1] == ' ')
                {
                    start--;
                    length++;
                }

                line = line.Remove(start, length);
            }

            return line;
        }

        /// <summary>Drops leading whitespace while keeping any leading tags.</summary>
        private static string TrimVisibleStart(string text)
        {
            var tags = "";
            var position = 0;
            while (position < text.Length)
            {
                if (char.IsWhiteSpace(text[position]))
                {
                    position++;
                    continue;
                }

                if (text[position] != '<')
                {
                    break;
                }

                // An unclosed "<" ends the scan, and the rest is kept as text.
                var close = text.IndexOf('>', position);
                if (close < 0)
                {
                    break;
                }

                tags += text.Substring(position, close - position + 1);
                position = close + 1;
            }

            // Example: "  <b> (Rainy)" becomes "<b>(Rainy)".
            return tags + text.Substring(position);
        }

        /// <summary>
        /// Index points into the split lines and Base is the row without fuel or a carriage return;
        /// Name, Contract and Weather are set only when a contract was found, so a null Contract
        /// marks a fuel-only row.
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
}
