/*
 * Formats text for a fixed-width ship terminal: menu rows with a selection marker and palette
 * colour, word-wrapped paragraphs, truncated labels, and a header line that puts a title on the
 * left and credits with optional fuel on the right. Wrap and Trim count plain characters, while
 * Header measures widths with TerminalFuelSprite.VisibleLength rather than string length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.ShipSystems.Fuel;

namespace TelviVia.ShipSystems.ShipTerminal;

internal static class TerminalText
{
    internal const int MenuWidth = 78;
    internal const int DetailWidth = 68;
    internal const int HeaderWidth = 60;

    internal static string Row(string text, bool selected, bool enabled, bool accent = false, bool greyed = false, bool whiteSelectable = false)
    {
        // Only a row that is both selected and enabled gets the marker; greyed takes precedence
        // over every other flag, then disabled and whiteSelectable both render white, and only
        // enabled rows without those flags get the accent colour.
        string prefix = (selected && enabled) ? "> " : "  ";
        string value = prefix + (text ?? string.Empty);
        if (greyed)
        {
            return TerminalPalette.GreyText(value);
        }

        if (!enabled)
        {
            return TerminalPalette.WhiteText(value);
        }

        if (whiteSelectable)
        {
            return TerminalPalette.WhiteText(value);
        }

        return TerminalPalette.AccentText(value);
    }

    internal static IEnumerable<string> Wrap(string text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Null, empty or whitespace-only input yields this one placeholder line instead of
            // nothing.
            yield return "No survey notes are available.";
            yield break;
        }

        string normalized = text.Replace("\r", string.Empty);
        string[] paragraphs = normalized.Split('\n');
        foreach (string paragraph in paragraphs)
        {
            string remaining = SquashWhitespace(paragraph);
            if (remaining.Length == 0)
            {
                // Blank or whitespace-only paragraphs stay as empty lines so paragraph breaks
                // survive wrapping.
                yield return string.Empty;
                continue;
            }

            while (remaining.Length > width)
            {
                // The search starts at index width, so a space exactly at the limit still counts:
                // width 10 and "alpha beta gamma" split at 10, giving "alpha beta" then "gamma".
                // With no usable space the word is cut hard at width.
                int split = remaining.LastIndexOf(' ', width);
                if (split <= 0)
                {
                    split = width;
                }

                yield return remaining.Substring(0, split).TrimEnd();
                remaining = remaining.Substring(split).TrimStart();
            }

            if (remaining.Length > 0)
            {
                yield return remaining;
            }
        }
    }

    internal static string SquashWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string[] parts = value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    internal static string Trim(string value, int width)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.Length <= width)
        {
            return value;
        }

        // The result keeps the given width with a dot as the last character: width 5 and "abcdefg"
        // give "abcd.". Width 1 or less gives just ".".
        return value.Substring(0, Mathf.Max(0, width - 1)) + ".";
    }

    internal static string Header(string title, int credits, string fuelUnits)
    {
        string label = string.IsNullOrWhiteSpace(title) ? "TERMINAL" : title.Trim().ToUpperInvariant();
        string credit = "$" + credits.ToString();
        string amount = credit;
        if (fuelUnits != null)
        {
            string icon = FuelTerminalSprite.Icon;
            // The separating space is left out only when the icon is this exact sprite tag.
            amount += "  " + icon + (icon == "<sprite name=\"ship_fuel\" tint=1>" ? string.Empty : " ") + fuelUnits;
        }

        int amountWidth = TerminalFuelSprite.VisibleLength(amount);
        // Four columns are reserved for the leading space, the minimum two-column gap and the
        // trailing space.
        label = Trim(label, Math.Max(1, HeaderWidth - amountWidth - 4));
        // With amount "$1500" (5) and label "CARGO" (5), the gap is 48 and the line spans
        // 1+5+48+5+1 = 60 columns.
        int gap = Math.Max(2, HeaderWidth - TerminalFuelSprite.VisibleLength(label) - amountWidth - 2);
        return " " + TerminalPalette.WhiteText(label) + new string(' ', gap) + TerminalPalette.WhiteText(amount) + " ";
    }
}
