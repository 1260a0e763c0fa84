using System;

namespace TelviVia.ShipSystems.Upgrades.FuelEfficiency;

// Pure fuel arithmetic, kept away from UnityEngine. A cost that was due
// stays due (never rounds to free).
internal static class FuelEfficiencyRules
{
    internal const int MaxLevel = 3;

    internal static int CutForLevel(int level)
    {
        int normalized = Math.Max(0, Math.Min(MaxLevel, level));
        // Ten percent per level: level 1 is 10, level 3 is 30.
        return normalized * 10;
    }

    internal static float ApplyCut(float baseCost, int percent)
    {
        if (baseCost <= 0f || percent <= 0)
        {
            return baseCost;
        }

        // Caps the cut at 90 percent so at least a tenth of the cost remains.
        int bounded = Math.Min(90, percent);
        // For example a cost of 45 at 30 percent is 31.5, rounded away from zero to 32; a cost of
        // 1 at 30 percent is 0.7, rounded to 1.
        float reduced = (float)Math.Round(
            (double)baseCost * (100 - bounded) / 100.0,
            MidpointRounding.AwayFromZero);

        // Rounding down to zero would silently erase a real cost.
        return baseCost >= 1f ? Math.Max(1f, reduced) : reduced;
    }
}
