/*
 * Formats terminal text: selectable rows with a marker and palette colour, fixed-width columns,
 * word-wrapped paragraphs, and a header that fits a title against credits and optional fuel.
 * FormatColumns and Header shorten text with Trim, and Wrap normalises each paragraph with
 * SquashWhitespace before it breaks lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TelviVia.ShipSystems.ShipTerminal;

internal static class TerminalText
{
    internal const int MenuWidth = 78;
    internal const int DetailWidth = 68;
    internal const int HeaderWidth = 60;

    /// <summary>
    /// The "&gt; " marker appears only when the row is both selected and enabled. Colour precedence
    /// is greyed, then disabled, then whiteSelectable, then accent.
    /// </summary>
    internal static string Row(string text, bool selected, bool enabled, bool accent = false, bool greyed = false, bool whiteSelectable = false)
    {
        var row = $"{(selected && enabled ? "> " : "  ")}{text ?? string.Empty}";
        if (greyed) return TerminalPalette.GreyText(row);
        if (!enabled) return TerminalPalette.WhiteText(row);
        if (whiteSelectable) return TerminalPalette.WhiteText(row);
        return TerminalPalette.AccentText(row);
    }

    /// <summary>
    /// Each column's text is cut to its width, padded on the right and followed by two spaces
    /// unless it is last. For example, ("Fuel",6) and ("12",3) give "Fuel    12 ".
    /// </summary>
    internal static string FormatColumns(params Tuple<string, int, string>[] columns)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < columns.Length; index++)
        {
            var value = Trim(columns[index].Item1 ?? string.Empty, Math.Max(1, columns[index].Item2));
            builder.Append(value.PadRight(columns[index].Item2));
            if (index < columns.Length - 1)
                builder.Append("  ");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Breaks at the last space at or before index width, and blank paragraphs become empty lines.
    /// For example, width 10 turns "hello world again" into "hello", "world" and "again".
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield return "No survey notes are available.";
            yield break;
        }

        var normalized = text.Replace("\r", string.Empty);
        foreach (var paragraph in normalized.Split('\n'))
        {
            var remaining = SquashWhitespace(paragraph);
            if (remaining.Length == 0)
            {
                yield return string.Empty;
                continue;
            }

            while (remaining.Length > width)
            {
                var split = remaining.LastIndexOf(' ', width);
                // After squashing, no paragraph starts with a space, so 0 or -1 means there is no
                // break point and the word is cut hard at width.
                if (split <= 0) split = width;
                yield return remaining.Substring(0, split).TrimEnd();
                remaining = remaining.Substring(split).TrimStart();
            }

            if (remaining.Length > 0)
                yield return remaining;
        }
    }

    internal static string SquashWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return string.Join(" ", value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    internal static string Trim(string value, int width)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // For example, width 5 turns "TERMINAL" into "TERM.", and width 0 gives ".".
        return value.Length > width ? value.Substring(0, Mathf.Max(0, width - 1)) + "." : value;
    }

    internal static string NormalizeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Lower-cases and keeps only letters, digits and '/'; for example, "Moon/A-2 " becomes
        // "moon/a2".
        return new string(value.ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '/').ToArray());
    }

    internal static string Header(string title, int credits, string fuelUnits)
    {
        var left = string.IsNullOrWhiteSpace(title) ? "TERMINAL" : title.Trim().ToUpperInvariant();
        var right = TerminalGlyphs.Credits + credits;
        if (fuelUnits != null)
            right += "  " + TelviVia.ShipSystems.Fuel.FuelTerminalSprite.Icon + " " + fuelUnits;
        var rightVisible = TerminalFuelSprite.VisibleLength(right);
        // Leaves room for the right text and four spaces, measured with
        // TerminalFuelSprite.VisibleLength. For example, a right text 10 visible characters long
        // leaves 46 for the title.
        var leftWidth = Math.Max(1, HeaderWidth - rightVisible - 4);
        left = Trim(left, leftWidth);
        var useful = TerminalFuelSprite.VisibleLength(left) + rightVisible;
        // The gap fills the line to 60 visible characters with the outer spaces; for example, an
        // 8-character title and a 10-character right text give a gap of 40.
        var gap = Math.Max(2, HeaderWidth - useful - 2);
        return " " + TerminalPalette.WhiteText(left) + new string(' ', gap) + TerminalPalette.WhiteText(right) + " ";
    }
}
