/*
 * Describes a repeating four-row scanline overlay. Each row index maps to a fixed alpha from a
 * clear, shoulder, peak, shoulder cycle, and TilingY gives how many cycles span a texture's height
 * after fill scaling.
 */
namespace TelviVia.ShipSystems.Turret
{
    internal static class TurretConsoleScanlines
    {
        internal const int PeriodRows = 4;

        internal const float PeakAlpha = 0.10f;

        internal const float ShoulderAlpha = 0.025f;

        internal const float LiftMetres = 0.002f;

        internal const float SightLiftMetres = 0.004f;

        private static readonly float[] Pattern = { 0f, ShoulderAlpha, PeakAlpha, ShoulderAlpha };

        internal static float RowAlpha(int row)
        {
            // C# remainder keeps the sign, so row −1 gives −1, which is shifted to phase 3.
            int phase = row % PeriodRows;
            if (phase < 0)
            {
                phase += PeriodRows;
            }
            return Pattern[phase];
        }

        internal static byte RowAlphaByte(int row)
        {
            return (byte)(RowAlpha(row) * 255f + 0.5f);
        }

        internal static float TilingY(int textureHeight, float fillScaleY)
        {
            // Zero, negative, NaN or infinite input returns 0. For example, a height of 512 at
            // fill scale 0.68 gives 87.04 cycles.
            if (textureHeight <= 0 || !(fillScaleY > 0f) || float.IsInfinity(fillScaleY))
            {
                return 0f;
            }
            return textureHeight * fillScaleY / PeriodRows;
        }
    }
}
