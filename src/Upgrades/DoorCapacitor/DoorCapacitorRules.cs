using System;

namespace TelviVia.ShipSystems.Upgrades.DoorCapacitor
{
    // Pure derivation from rank to effect; the Unity door and Harmony wiring stay
    // outside this type. Each level adds 50% of the authored duration.
    internal static class DoorCapacitorRules
    {
        internal const int MaxLevel = 3;

        /// <summary>
        /// Levels outside 0..3 are clamped, e.g. -1 to 0 and 5 to 3.
        /// </summary>
        internal static int ClampLevel(int level) => Math.Max(0, Math.Min(MaxLevel, level));

        /// <summary>
        /// Level 3 gives a multiplier of 2.5, so an authored 30 s becomes 75 s.
        /// </summary>
        internal static float DurationMultiplier(int level) => 1f + 0.5f * ClampLevel(level);

        internal static float DurationFor(float baseDuration, int level) =>
            baseDuration * DurationMultiplier(level);
    }
}
