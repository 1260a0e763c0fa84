/*
 * Shrinks a text's font size and tightens its line spacing once, remembering the original values
 * so they can be restored. TryApply and TryRestore only succeed when called in alternation; out of
 * turn they return false and leave the values as they were.
 */
using System;
using UnityEngine;

namespace TelviVia.ShipSystems.ShipTerminal;

internal sealed class TerminalTypography
{
    internal const float FontScale = 0.82f;

    internal const float LineSpacingOffset = -8f;

    private float _originalSize;
    private float _originalSpacing;
    private bool _applied;

    internal bool TryApply(float currentSize, float currentSpacing, out float size, out float spacing)
    {
        size = currentSize;
        spacing = currentSpacing;
        if (_applied)
        {
            return false;
        }

        _originalSize = currentSize;
        _originalSpacing = currentSpacing;
        _applied = true;
        // Size 20 becomes 16.4; size 9 would become 7.38 and is raised to 8. A size of zero or
        // less is left unchanged.
        size = currentSize > 0f ? Math.Max(8f, currentSize * FontScale) : currentSize;
        spacing = currentSpacing + LineSpacingOffset;
        return true;
    }

    internal bool TryRestore(out float size, out float spacing)
    {
        // When nothing is applied, these are the last stored originals, or zero if TryApply has
        // never run.
        size = _originalSize;
        spacing = _originalSpacing;
        if (!_applied)
        {
            return false;
        }

        _applied = false;
        return true;
    }
}
