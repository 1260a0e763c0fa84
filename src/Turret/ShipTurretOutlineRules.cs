using UnityEngine;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// The pure decisions behind the gun turret's hostile outline - what counts as a visible
/// hostile and which layers the feed draws, nothing scene-touching.
/// </summary>
internal static class ShipTurretOutlineRules
{
    /// <summary>The host's detection cadence, seconds.</summary>
    internal const float ScanIntervalSeconds = 0.2f;

    /// <summary>Visibility lease channel every outline vote occupies.</summary>
    internal const int HostileChannel = 0;

    /// <summary>Lease name, for trace only.</summary>
    internal const string LeaseName = "turret-outline";

    /// <summary>Outline line width, in texels.</summary>
    internal const float LineTexels = 2f;

    /// <summary>
    /// Whether an object counts as a hostile to outline: not dead, active in the hierarchy,
    /// and inside the radius (inclusive at the boundary). Non-finite or non-positive radii and
    /// non-finite distances count as nothing.
    /// </summary>
    internal static bool IsHostileTarget(
        bool dead, bool activeInHierarchy, float distanceSq, float radius)
    {
        // Cheap flag checks come before the float checks.
        if (dead || !activeInHierarchy)
            return false;

        // A radius of 0 or below, or non-finite, matches nothing, so a bad setting outlines no
        // hostile.
        if (!IsFinite(radius) || radius <= 0f || !IsFinite(distanceSq))
            return false;

        // distanceSq <= radius², NOT Mathf.Sqrt per comparison; inclusive at the boundary.
        return distanceSq <= radius * radius;
    }

    /// <summary>
    /// Whether the feed camera renders <paramref name="layer"/> under
    /// <paramref name="feedCullingMask"/>.
    /// </summary>
    internal static bool IsFeedVisibleLayer(int layer, int feedCullingMask)
    {
        // Negative / out-of-range layers can never be in the 32-layer mask, and
        // the shift would make the bit test meaningless for them.
        if (layer < 0 || layer > 31)
            return false;

        // Example: layer 8 under a mask of 0x100 is visible; under 0xFF it is not.
        return (feedCullingMask & (1 << layer)) != 0;
    }

    private static bool IsFinite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);
}
