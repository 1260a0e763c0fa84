/*
 * Holds the terminal's current screen colour and a UiPalette derived from its hue, and turns them
 * into "#RRGGBBAA" strings and rich-text colour tags for menu text. CaptureScreenColour swaps both
 * together. Every colour property reads them at call time, so text formatted before a capture
 * keeps the old colours.
 */
using TelviVia.Experience.UITheme;
using UnityEngine;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class TerminalPalette
    {
        /// <summary>
        /// Fraction of ChromeShadow blended into the palette's dim colour by OpaqueChrome: 0 would
        /// give plain Dim and 1 the shadow tone.
        /// </summary>
        private const float ChromeShadowMix = 0.42f;

        private static readonly Color VanillaScreenGreen = new(0.011764706f, 0.90588236f, 0.08235294f, 1f);
        /// <summary>
        /// Built once from the default green, so CaptureScreenColour(null) can restore it without
        /// computing it again.
        /// </summary>
        private static readonly UiPalette VanillaScreenPalette = PaletteForScreenColour(VanillaScreenGreen);

        private static Color _screenColour = VanillaScreenGreen;
        private static UiPalette _screenPalette = VanillaScreenPalette;

        private static Color AccentColour => _screenColour;

        private static UiPalette Palette => _screenPalette;

        internal static string Accent => Hex(AccentColour);
        
        internal static string Grey => Hex(Palette.Muted);
        
        internal static string Warning => Hex(Palette.Warning);
        
        internal static string White => Hex(Palette.White);
        
        internal static string Dim => Hex(Palette.Dim);
        
        internal static string Danger => Hex(Palette.Danger);
        
        internal static string Chrome => Hex(OpaqueChrome());
        
        /// <summary>
        /// The accent colour with its alpha forced to 0.19.
        /// </summary>
        internal static string SelectionMark => Hex(UiPalette.WithAlpha(AccentColour, 0.19f));
        
        internal static void CaptureScreenColour(Color? colour)
        {
            // Alpha is forced to 1, so a translucent capture still gives an opaque accent; a null
            // capture restores the default green and its prebuilt palette.
            _screenColour = UiPalette.WithAlpha(colour ?? VanillaScreenGreen, 1f);
            _screenPalette = colour.HasValue ? PaletteForScreenColour(_screenColour) : VanillaScreenPalette;
        }

        private static UiPalette PaletteForScreenColour(Color colour)
        {
            // Only the hue is kept; saturation and value are discarded, so two colours with the
            // same hue give the same palette.
            Color.RGBToHSV(colour, out var hue, out _, out _);
            return UiPalette.ForHue(hue);
        }

        /// <summary>
        /// Maps a risk label's first letter to a colour: S a hue derived from the palette hue, A
        /// warning, B accent, C dim, and anything else, including empty labels or labels over two
        /// characters, muted.
        /// </summary>
        internal static string RiskTier(string risk)
        {
            var tier = NormalizeRiskTier(risk);
            switch (tier)
            {
                case 'S':
                    // Example: a palette hue of 0.35 gives 0.35 × 0.3 − 0.045 = 0.06; Repeat wraps
                    // a negative result, so hue 0.1 gives −0.015, which becomes 0.985.
                    var fifthHue = Mathf.Repeat(Palette.Hue * 0.3f - 0.045f, 1f);
                    return Hex(FromHue(fifthHue));
                case 'A':
                    return Hex(Palette.Warning);
                case 'B':
                    return Accent;
                case 'C':
                    return Hex(Palette.Dim);
                default:
                    return Hex(Palette.Muted);
            }
        }

        internal static string AccentText(string text) => Colorize(text, Accent);
        internal static string DimText(string text) => Colorize(text, Dim);
        internal static string WhiteText(string text) => Colorize(text, White);
        internal static string GreyText(string text) => Colorize(text, Grey);
        internal static string ChromeText(string text) => Colorize(text, Chrome);
        internal static string WarningText(string text) => Colorize(text, Warning);
        internal static string DangerText(string text) => Colorize(text, Danger);

        internal static string Colorize(string text, string color)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Empty or null text yields an empty string with no tags; a blank colour returns the
            // text untagged.
            return string.IsNullOrWhiteSpace(color) ? text : $"<color={color}>{text}</color>";
        }

        private static char NormalizeRiskTier(string risk)
        {
            var normalized = (risk ?? string.Empty).Trim();
            // Accepts one or two characters after trimming: "s+" gives 'S', while "" or "SSS"
            // gives '?'.
            return normalized.Length == 0 || normalized.Length > 2 ? '?' : char.ToUpperInvariant(normalized[0]);
        }

        private static Color OpaqueChrome()
        {
            var c = Color.Lerp(Palette.Dim, ChromeShadow, ChromeShadowMix);
            c.a = 1f;
            return c;
        }

        private static Color FromHue(float hue)
        {
            // Saturation and value are fixed, so only the hue differs from one palette to another.
            var c = Color.HSVToRGB(hue, 0.94f, 1f);
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// ToHtmlStringRGBA yields eight hex digits including alpha, so every colour string here
        /// has the form #RRGGBBAA.
        /// </summary>
        private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGBA(color);

        // Dark tone mixed into the chrome colour.
        private static readonly Color ChromeShadow = new(0.16f, 0.16f, 0.18f, 1f);
    }
}
