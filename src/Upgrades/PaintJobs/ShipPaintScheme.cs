/*
 * Maps paint levels to tint colors and tracks the last applied level, raising AppliedLevelChanged
 * only when that level changes.
 */
using System;

namespace TelviVia.ShipSystems.Upgrades.PaintJobs
{
    // The seven painted schemes at levels 2 to 8; any other level has no tint.
    internal static class ShipPaintScheme
    {
        internal readonly struct Rgb
        {
            internal readonly byte R;
            internal readonly byte G;
            internal readonly byte B;

            internal Rgb(byte r, byte g, byte b)
            {
                R = r;
                G = g;
                B = b;
            }
        }

        internal const int FirstPaintedLevel = 2;
        internal const int MaxLevel = 8;
        /// <summary>
        /// Equals MaxLevel minus FirstPaintedLevel plus one, and sizes the per-scheme clone arrays.
        /// </summary>
        internal const int PaintedSchemeCount = 7;
        internal static readonly Rgb HazardOrange = new Rgb(180, 87, 30);
        internal static readonly Rgb DeepNavy = new Rgb(36, 57, 86);
        internal static readonly Rgb MatteBlack = new Rgb(37, 40, 43);
        internal static readonly Rgb ForestGreen = new Rgb(50, 84, 44);
        internal static readonly Rgb ArcticWhite = new Rgb(184, 192, 198);
        internal static readonly Rgb CrimsonRed = new Rgb(150, 30, 40);
        internal static readonly Rgb SafetyYellow = new Rgb(194, 164, 30);

        /// <summary>
        /// Returns false with a zeroed tint for any level outside 2..8, including 0 and 1.
        /// </summary>
        internal static bool TryGetTint(int level, out Rgb tint)
        {
            switch (level)
            {
                case 2:
                    tint = HazardOrange; return true;
                case 3:
                    tint = DeepNavy; return true;
                case 4:
                    tint = MatteBlack; return true;
                case 5:
                    tint = ForestGreen; return true;
                case 6:
                    tint = ArcticWhite; return true;
                case 7:
                    tint = CrimsonRed; return true;
                case 8:
                    tint = SafetyYellow; return true;
                default:
                    tint = default(Rgb); return false;
            }
        }


        // The level last applied to the hull; listeners are told when it changes.
        internal static int AppliedLevel { get; private set; }

        internal static event System.Action<int> AppliedLevelChanged;

        /// <summary>
        /// Repeated calls with the same level do nothing; because AppliedLevel starts at 0, a first
        /// call with 0 raises no event.
        /// </summary>
        internal static void NotifyApplied(int level)
        {
            if (level == AppliedLevel)
            {
                return;
            }
            AppliedLevel = level;
            // Raised after AppliedLevel is updated, so handlers that read it see the new value.
            AppliedLevelChanged?.Invoke(level);
        }
    }
}
