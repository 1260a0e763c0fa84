using System;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.ShipTerminal;

/// <summary>
/// One committed answer to whether this terminal font carries the MITEZO glyph
/// set. Every missing character would draw as a hollow box, so the whole
/// terminal switches glyph sets together, never a per-frame ASCII/Unicode mix.
/// </summary>
internal static class TerminalGlyphs
{
    // Exactly the glyphs the screens use: box art and separators, the
    // selection/focus brackets, and arrows. One miss commits a non-Unicode
    // terminal.
    private const string UnicodeProbeSet = "┌┐└┘─│├┤▌▐◄►↑↓—▮";

    /// <summary>
    /// Starts false, so until a probe commits, every glyph is ASCII.
    /// </summary>
    private static bool _unicode;
    private static bool _probed;

    internal static bool UnicodeEnabled => _unicode;

    internal static string BoxTopLeft => _unicode ? "┌" : "+";
    internal static string BoxTopRight => _unicode ? "┐" : "+";
    internal static string BoxBottomLeft => _unicode ? "└" : "+";
    internal static string BoxBottomRight => _unicode ? "┘" : "+";
    internal static string BoxTeeLeft => _unicode ? "├" : "+";
    internal static string BoxTeeRight => _unicode ? "┤" : "+";
    internal static char BoxHorizontal => _unicode ? '─' : '-';
    internal static string BoxVertical => _unicode ? "│" : "|";

    internal static string SelectionLeft => _unicode ? "▌" : ">";
    internal static string SelectionRight => _unicode ? "▐" : "<";
    internal static string FocusLeft => _unicode ? "◄" : "<";
    internal static string FocusRight => _unicode ? "►" : ">";
    internal static string ArrowUp => _unicode ? "↑" : "^";
    internal static string ArrowDown => _unicode ? "↓" : "v";
    internal static string EmDash => _unicode ? "—" : "-";
    internal static string Credits => _unicode ? "▮" : "$";

    /// <summary>
    /// A zero or negative width gives an empty rule rather than an exception.
    /// </summary>
    internal static string Rule(int width) => width > 0 ? new string(BoxHorizontal, width) : string.Empty;
    internal static string BoxTop(int innerWidth) => BoxTopLeft + Rule(innerWidth) + BoxTopRight;
    internal static string BoxBottom(int innerWidth) => BoxBottomLeft + Rule(innerWidth) + BoxBottomRight;

    internal static void Commit(bool unicode)
    {
        _unicode = unicode;
    }

    internal static void Probe(TMPro.TMP_Text textComponent)
    {
        if (_probed)
        {
            return;
        }

        try
        {
            TMPro.TMP_FontAsset font = textComponent?.font;
            if (font == null)
            {
                // No asset yet: stay unresolved (ASCII) and try next time.
                return;
            }

            // Latched only once a font exists, so a text component without a font yet is probed
            // again on a later call.
            _probed = true;
            foreach (char c in UnicodeProbeSet)
            {
                // Any single missing char switches the whole set to ASCII.
                if (!font.HasCharacter(c, false, true))
                {
                    Commit(false);
                    return;
                }
            }

            Commit(true);
        }
        catch (Exception e)
        {
            // A throwing probe also latches, so it is not retried every call.
            _probed = true;
            Commit(false);
            TerminalBootstrap.Log?.LogWarning("[TerminalGlyphs] Glyph probe failed; using the ASCII moon-screen set. " + e.Message);
        }
    }
}
