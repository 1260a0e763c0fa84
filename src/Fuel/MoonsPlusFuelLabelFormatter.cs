/*
 * Builds a fuel cost label for a catalogue row and appends it to the row's suffix inside a marked
 * link. RemoveLabel strips that link, so each call replaces the label rather than stacking it.
 * AddLabel tries a full label placed by percentage, then a compact one appended directly, and
 * otherwise returns the bare suffix. It reports the choice and the widths it measured through its
 * out parameters.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TelviVia.ShipSystems.Fuel.Economy;

namespace TelviVia.ShipSystems.Fuel
{
    // Builds the optional fuel label for a Moons Plus catalogue row; the label
    // is added only when it fits the row's width.
    internal static class MoonsPlusFuelLabelFormatter
    {
        private const string Marker = "zenririx.moonsplus-fuel";
        /// <summary>
        /// The pattern is lazy and single-line, so each owned link is removed separately even when
        /// it spans lines.
        /// </summary>
        private static readonly Regex OwnedLabel = new Regex("<link=\"" + Marker + "\">.*?</link>", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private const float EdgePad = 2f;

        internal static string RemoveLabel(string suffix) { return OwnedLabel.Replace(suffix ?? string.Empty, string.Empty); }

        internal static string CostText(MoonFuelPrice price)
        {
            string text = MoonFuelCatalogueTagFormatter.FormatFuelBody(price.Cost, price.IsFuelExempt);
            // Drops a leading FUEL and a space, five characters, leaving only the cost.
            return text.StartsWith("FUEL ", StringComparison.Ordinal) ? text.Substring(5) : text;
        }

        // Returns the suffix without a fuel label when the label does not fit.
        internal static string AddLabel(string prefix, string name, string suffix, string icon, string cost, float width, float areaWidth, float slack, Func<string, float> measure, out MoonsPlusFuelLabelFit fit, out float rowWidth, out float budget)
        {
            fit = MoonsPlusFuelLabelFit.Omitted; rowWidth = 0f; budget = 0f; suffix = RemoveLabel(suffix);
            if (string.IsNullOrEmpty(cost) || measure == null) return suffix;
            // The budget is width minus slack, or the non-finite width itself.
            budget = Finite(width) ? width - slack : width;
            if (!Finite(width) || width <= 0f) return suffix;
            string baseRow = ">>> " + prefix + name + suffix;
            string payload = "<color=#" + FuelPalette.GoldHex + ">" + icon + cost + "</color>";
            float reservation = measure(payload) + EdgePad;
            // For example, width 400 in an area of 500 gives 80. The label moves to 80% and steps
            // back by its width plus pad, so it ends just short of that mark. With an area of
            // zero, the cap gives 100.
            float percent = Math.Min(100f, 100f * width / areaWidth);
            rowWidth = measure(baseRow) + reservation;
            if (percent > 0f && Fits(rowWidth, budget)) { fit = MoonsPlusFuelLabelFit.Full; return suffix + Own("<pos=" + Number(percent) + "%><space=-" + Number(reservation) + ">" + payload); }
            string compactLabel = Own(payload); rowWidth = measure(baseRow + compactLabel);
            if (Fits(rowWidth, budget)) { fit = MoonsPlusFuelLabelFit.Compact; return suffix + compactLabel; }
            return suffix;
        }

        private static string Own(string label) { return "<link=\"" + Marker + "\">" + label + "</link>"; }
        /// <summary>
        /// Invariant culture with up to three decimals, so 12.34567 becomes 12.346 and tags never
        /// get a comma.
        /// </summary>
        private static string Number(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// NaN, infinite and negative widths never fit.
        /// </summary>
        private static bool Fits(float rowWidth, float budget) { return Finite(rowWidth) && rowWidth >= 0f && rowWidth <= budget; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

}
