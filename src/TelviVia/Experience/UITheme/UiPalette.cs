using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// The terminal's text colours, all derived from the screen colour's hue so a recoloured screen
/// keeps a matching set. Warning and danger keep their distance from the base hue: on the
/// vanilla green screen they come out amber and red.
/// </summary>
internal readonly struct UiPalette
{
    // Hue turns (0..1) from the base hue to the warning and danger hues.
    private const float WarningShift = -0.22f;
    private const float DangerShift = -0.34f;

    private UiPalette(float hue, Color muted, Color warning, Color white, Color dim, Color danger)
    {
        Hue = hue;
        Muted = muted;
        Warning = warning;
        White = white;
        Dim = dim;
        Danger = danger;
    }

    internal float Hue { get; }

    /// <summary>Secondary text: a greyed tone of the hue.</summary>
    internal Color Muted { get; }

    internal Color Warning { get; }

    /// <summary>Bright text, barely tinted so it still belongs to the screen.</summary>
    internal Color White { get; }

    /// <summary>A darker, saturated tone of the hue for frames and less important text.</summary>
    internal Color Dim { get; }

    internal Color Danger { get; }

    internal static UiPalette ForHue(float hue)
    {
        hue = Mathf.Repeat(hue, 1f);
        return new UiPalette(
            hue,
            Opaque(Color.HSVToRGB(hue, 0.30f, 0.62f)),
            Opaque(Color.HSVToRGB(Mathf.Repeat(hue + WarningShift, 1f), 0.90f, 1f)),
            Opaque(Color.HSVToRGB(hue, 0.08f, 1f)),
            Opaque(Color.HSVToRGB(hue, 0.85f, 0.50f)),
            Opaque(Color.HSVToRGB(Mathf.Repeat(hue + DangerShift, 1f), 0.90f, 1f)));
    }

    internal static Color WithAlpha(Color c, float alpha)
    {
        c.a = alpha;
        return c;
    }

    private static Color Opaque(Color c) => WithAlpha(c, 1f);
}
