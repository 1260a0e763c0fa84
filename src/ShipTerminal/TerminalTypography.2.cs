using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.ShipSystems.ShipTerminal;

/// <summary>
/// Gives the ship terminal's line-driven text enough breathing room. Original
/// values are captured before the first modification and can therefore be
/// restored exactly.
/// </summary>
internal sealed class TerminalTypography
{
    internal const float FontScale = 0.82f;
    internal const float LineSpacingOffset = -8f;

    private float _originalSize;
    private float _originalSpacing;
    private bool _applied;

    /// <summary>
    /// Only the first call captures originals and changes values; later calls return the inputs
    /// unchanged and false until restored.
    /// </summary>
    internal bool TryApply(float currentSize, float currentSpacing, out float size, out float spacing)
    {
        size = currentSize;
        spacing = currentSpacing;
        if (_applied)
            return false;

        _originalSize = currentSize;
        _originalSpacing = currentSpacing;
        _applied = true;
        // Non-positive sizes are left as-is; others shrink to 82% with an 8pt floor, e.g. 20
        // becomes 16.4.
        size = currentSize > 0f ? Math.Max(8f, currentSize * FontScale) : currentSize;
        spacing = currentSpacing + LineSpacingOffset;
        return true;
    }

    /// <summary>
    /// Returns false while not applied, but still hands out the last captured values.
    /// </summary>
    internal bool TryRestore(out float size, out float spacing)
    {
        size = _originalSize;
        spacing = _originalSpacing;
        if (!_applied)
            return false;

        _applied = false;
        return true;
    }
}
