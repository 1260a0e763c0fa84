using System;
using TMPro;
using UnityEngine;

namespace TelviVia.Experience.Fonts;

/// <summary>
/// The game's HUD uses an IBM 3270 signed-distance-field font. It is not addressable by path, so
/// it is found among the loaded font assets by name and kept once found.
/// </summary>
internal static class VanillaFonts
{
    private static TMP_FontAsset _hud3270Sdf;

    internal static bool TryGetHud3270Sdf(out TMP_FontAsset font)
    {
        if (_hud3270Sdf == null)
        {
            _hud3270Sdf = Find();
        }
        font = _hud3270Sdf;
        return font != null;
    }

    // A 3270 SDF asset whose name also says HUD wins over any other 3270 SDF asset.
    private static TMP_FontAsset Find()
    {
        TMP_FontAsset any = null;
        foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (candidate == null || string.IsNullOrEmpty(candidate.name)) continue;
            string name = candidate.name;
            if (name.IndexOf("3270", StringComparison.OrdinalIgnoreCase) < 0
                || name.IndexOf("SDF", StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (name.IndexOf("HUD", StringComparison.OrdinalIgnoreCase) >= 0) return candidate;
            if (any == null) any = candidate;
        }
        return any;
    }
}
