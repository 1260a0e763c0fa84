/*
 * Geometry and colour rules for the sight drawn on the console screen, in feed pixels measured
 * from the screen centre. TurretConsoleSightRect is an axis-aligned stroke box, and its Horizontal
 * and Vertical builders accept endpoints in either order. The layout class writes fixed card
 * strokes and moving pointer strokes into caller-supplied rect buffers, fills parallel arrays with
 * yaw-tape ticks around the current heading, and maps modes and status codes to inks. WrapDegrees
 * keeps tape angles in the range above −180 up to 180. Like the text writers, the buffer writers
 * stop storing when full but keep counting.
 */
namespace TelviVia.ShipSystems.Turret
{
    internal readonly struct TurretConsoleSightRect
    {
        internal readonly float MinX;

        internal readonly float MinY;

        internal readonly float MaxX;

        internal readonly float MaxY;

        internal TurretConsoleSightRect(float minX, float minY, float maxX, float maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        /// <summary>
        /// Thickness is centred on the line, so a 1-pixel hairline at y spans y ± 0.5.
        /// </summary>
        internal static TurretConsoleSightRect Horizontal(float x0, float x1, float y, float thickness)
        {
            return new TurretConsoleSightRect(
                System.Math.Min(x0, x1),
                y - thickness * 0.5f,
                System.Math.Max(x0, x1),
                y + thickness * 0.5f);
        }

        internal static TurretConsoleSightRect Vertical(float x, float y0, float y1, float thickness)
        {
            return new TurretConsoleSightRect(
                x - thickness * 0.5f,
                System.Math.Min(y0, y1),
                x + thickness * 0.5f,
                System.Math.Max(y0, y1));
        }
    }

    internal static class TurretConsoleSightLayout
    {
        internal const int FeedWidthPixels = 512;

        /// <summary>
        /// At 1/1024 m per pixel, the 512-pixel feed spans 0.5 m, matching the screen width.
        /// </summary>
        internal const float PixelMetres = 0.0009765625f;

        internal const float VisibleHalfWidth = FeedWidthPixels * 0.5f;

        /// <summary>
        /// This is half of the 0.34 m screen height in feed pixels: 0.17 × 1024 = 174.08.
        /// </summary>
        internal const float VisibleHalfHeight = 174.08f;

        internal const float HairlinePixels = 1f;

        internal const float AimStrokePixels = 2f;

        internal const float TextEdgeX = 220f;

        internal const float TopRowY = 135f;

        internal const float CaptionRowY = -135f;

        internal const float TopCapPixels = 11f;

        internal const float LabelCapPixels = 8f;

        internal const float TapeY = 100f;

        internal const float TapeHalfWidth = 150f;

        internal const float TapePixelsPerDegree = 5f;

        internal const int TapeMinorStepDegrees = 5;

        internal const int TapeMajorStepDegrees = 15;

        internal const float TapeMinorTickPixels = 4f;

        internal const float TapeMajorTickPixels = 8f;

        internal const float TapeLabelY = 114f;

        internal const float CaretPixels = 10f;

        /// <summary>
        /// Tape ticks sit every 5° within ±30° of the heading, which gives 13 positions.
        /// </summary>
        internal const int MaxTapeTicks = 13;

        /// <summary>
        /// Evaluates to 2 × (int)(150 / 75) + 1 = 5 major positions across the tape.
        /// </summary>
        internal const int MaxTapeLabels = 2 * (int)(TapeHalfWidth / (TapePixelsPerDegree * TapeMajorStepDegrees)) + 1;

        internal const float LadderX = 200f;

        internal const float LadderPixelsPerDegree = 1.6f;

        internal const int LadderFirstMarkDegrees = -40;

        internal const int LadderMarkStepDegrees = 10;

        internal const int LadderMarkCount = 7;

        internal const float LadderMarkPixels = 6f;

        internal const float LadderZeroMarkPixels = 10f;

        internal const float LadderLabelRightX = 176f;

        internal const float PointerLeftX = 182f;

        internal const float PointerRightX = 192f;

        internal const float ReticleGap = 8f;

        internal const float ReticleArmX = 28f;

        internal const float ReticleArmY = 20f;

        internal const float UpperStadiumY = -34f;

        internal const float UpperStadiumHalf = 10f;

        internal const float LowerStadiumY = -46f;

        internal const float LowerStadiumHalf = 6f;

        internal const float CornerX = 220f;

        internal const float CornerY = 88f;

        internal const float CornerArmX = 22f;

        internal const float CornerArmY = 16f;

        /// <summary>
        /// Four corners of two strokes each, four reticle arms, two stadium bars, the tape line,
        /// the ladder spine and seven ladder marks add up to the 23 strokes WriteCardStrokes emits.
        /// </summary>
        internal const int CardStrokeCount = 23;

        internal const int PointerStrokeCount = 2;

        internal const float CapRatio3270 = 0.6f;

        internal const float TmpWorldEmPerFontSize = 0.1f;

        internal const int GreenRgb = 0x8CFF9E;

        internal const int DimRgb = 0x46804F;

        internal const int AmberRgb = 0xFFB833;

        internal const int RedRgb = 0xFF5950;

        internal const int BackgroundRgb = 0x050E09;

        /// <summary>
        /// Any ink without its own case, including Green, uses the green value.
        /// </summary>
        internal static int InkRgb(TurretConsoleSightInk ink)
        {
            switch (ink)
            {
                case TurretConsoleSightInk.Dim:
                    return DimRgb;
                case TurretConsoleSightInk.Amber:
                    return AmberRgb;
                case TurretConsoleSightInk.Red:
                    return RedRgb;
                default:
                    return GreenRgb;
            }
        }

        internal static TurretConsoleSightInk LineInk(TurretConsoleSightMode mode)
        {
            return mode == TurretConsoleSightMode.Operating
                ? TurretConsoleSightInk.Green
                : TurretConsoleSightInk.Dim;
        }

        /// <summary>
        /// Mirrors WriteSlot's cases: red for a block code, green for ready, amber for cooling or
        /// in use, red for offline. Idle falls back to green.
        /// </summary>
        internal static TurretConsoleSightInk SlotInk(TurretConsoleSightMode mode, int statusKey)
        {
            switch (mode)
            {
                case TurretConsoleSightMode.Operating:
                    if (statusKey >= 1000)
                    {
                        return TurretConsoleSightInk.Red;
                    }
                    return statusKey <= 0 ? TurretConsoleSightInk.Green : TurretConsoleSightInk.Amber;
                case TurretConsoleSightMode.InUse:
                    return TurretConsoleSightInk.Amber;
                case TurretConsoleSightMode.Offline:
                    return TurretConsoleSightInk.Red;
                default:
                    return TurretConsoleSightInk.Green;
            }
        }

        /// <summary>
        /// Degrees become tenths using the default round-half-to-even rule, so 12.25 gives 122. NaN
        /// and magnitudes over a million fail the negated comparison and give 0.
        /// </summary>
        internal static int AimTenths(float degrees)
        {
            return !(System.Math.Abs(degrees) <= 1000000f)
                ? 0
                : (int)System.Math.Round(degrees * 10.0);
        }

        internal static float LadderY(float pitch)
        {
            // NaN puts the pointer at 0. Otherwise pitch is clamped to the authority's limits and
            // scaled at 1.6 px per degree, so 10° becomes 16 px.
            return float.IsNaN(pitch) ? 0f : System.Math.Max(ShipTurretAuthority.PitchMinDeg, System.Math.Min(ShipTurretAuthority.PitchMaxDeg, pitch)) * LadderPixelsPerDegree;
        }

        internal static int LadderMarkDegrees(int index)
        {
            return LadderFirstMarkDegrees + index * LadderMarkStepDegrees;
        }

        /// <summary>
        /// Emits the static sight in a fixed order: corner brackets, reticle, stadium bars, tape
        /// baseline, ladder spine, then ladder marks. The return value is clamped to the buffer
        /// length.
        /// </summary>
        internal static int WriteCardStrokes(TurretConsoleSightRect[] buffer)
        {
            int count = 0;
            for (int corner = 0; corner < 4; corner++)
            {
                // Bits 0 and 1 of the corner index choose the x and y signs, which covers all four
                // quadrants.
                float sx = (corner & 1) == 0 ? -1f : 1f;
                float sy = (corner & 2) == 0 ? -1f : 1f;
                Put(
                    buffer,
                    ref count,
                    TurretConsoleSightRect.Horizontal(sx * (CornerX + 0.5f), sx * (CornerX - CornerArmX), sy * CornerY, HairlinePixels));
                Put(buffer, ref count, TurretConsoleSightRect.Vertical(sx * CornerX, sy * CornerY, sy * (CornerY - CornerArmY), HairlinePixels));
            }
            Put(buffer, ref count, TurretConsoleSightRect.Horizontal(-ReticleArmX, -ReticleGap, 0f, AimStrokePixels));
            Put(buffer, ref count, TurretConsoleSightRect.Horizontal(ReticleGap, ReticleArmX, 0f, AimStrokePixels));
            Put(buffer, ref count, TurretConsoleSightRect.Vertical(0f, ReticleGap, ReticleArmY, AimStrokePixels));
            Put(buffer, ref count, TurretConsoleSightRect.Vertical(0f, -ReticleArmY, -ReticleGap, AimStrokePixels));
            Put(
                buffer,
                ref count,
                TurretConsoleSightRect.Horizontal(-UpperStadiumHalf, UpperStadiumHalf, UpperStadiumY, HairlinePixels));
            Put(
                buffer,
                ref count,
                TurretConsoleSightRect.Horizontal(-LowerStadiumHalf, LowerStadiumHalf, LowerStadiumY, HairlinePixels));
            // The half-pixel extension makes the baseline cover the full width of end ticks drawn
            // at ±150.
            float tapeHalf = TapeHalfWidth + 0.5f;
            Put(buffer, ref count, TurretConsoleSightRect.Horizontal(-tapeHalf, tapeHalf, TapeY, HairlinePixels));
            Put(
                buffer,
                ref count,
                TurretConsoleSightRect.Vertical(LadderX, -73.6f, 40f, HairlinePixels));
            for (int i = 0; i < LadderMarkCount; i++)
            {
                int markDegrees = LadderMarkDegrees(i);
                // Marks go from −40° to +20° in 10° steps and extend left of the spine. The 0°
                // mark is drawn longer.
                float half = markDegrees == 0 ? LadderZeroMarkPixels : LadderMarkPixels;
                float markY = markDegrees * LadderPixelsPerDegree;
                Put(
                    buffer,
                    ref count,
                    TurretConsoleSightRect.Horizontal(LadderX - half, LadderX, markY, HairlinePixels));
            }
            return System.Math.Min(count, buffer.Length);
        }

        /// <summary>
        /// The caret is fixed at the tape centre below the baseline. The ladder pointer moves with
        /// LadderY, so only these two strokes change with aim.
        /// </summary>
        internal static int WritePointerStrokes(TurretConsoleSightRect[] buffer, float pitch)
        {
            int count = 0;
            Put(
                buffer,
                ref count,
                TurretConsoleSightRect.Vertical(0f, TapeY, TapeY - CaretPixels, AimStrokePixels));
            Put(
                buffer,
                ref count,
                TurretConsoleSightRect.Horizontal(PointerLeftX, PointerRightX, LadderY(pitch), AimStrokePixels));
            return System.Math.Min(count, buffer.Length);
        }

        /// <summary>
        /// Ticks rise above the tape baseline, and majors are twice as tall as minors.
        /// </summary>
        internal static TurretConsoleSightRect TapeTickStroke(float x, bool major)
        {
            return TurretConsoleSightRect.Vertical(
                x,
                TapeY,
                TapeY + (major ? TapeMajorTickPixels : TapeMinorTickPixels),
                HairlinePixels);
        }

        /// <summary>
        /// Steps through whole multiples of 5° within 30° of the wrapped yaw and writes tick x,
        /// major flag and label angle into three parallel arrays. It stops at the shortest array's
        /// length. For example, yaw 12 covers −15° to 40°, putting 12 ticks between −135 and +140
        /// px.
        /// </summary>
        internal static int WriteTapeTicks(float yaw, float yawLimitDeg, float[] x, bool[] major, int[] degrees)
        {
            float yawDeg = WrapDegrees(yaw);
            const float reach = 30f;
            // The ±0.0001 slack keeps exact edges, such as yaw 10 reaching −20° and +40°, from
            // being lost to float error.
            int first = (int)System.Math.Ceiling((double)((yawDeg - reach) / TapeMinorStepDegrees - 0.0001f));
            int last = (int)System.Math.Floor((double)((yawDeg + reach) / TapeMinorStepDegrees + 0.0001f));
            int capacity = System.Math.Min(x.Length, System.Math.Min(major.Length, degrees.Length));
            int count = 0;
            for (int k = first; k <= last && count < capacity; k++)
            {
                int angle = k * TapeMinorStepDegrees;
                float px = (angle - yawDeg) * TapePixelsPerDegree;
                // Ticks beyond ±150 px are dropped, with a 0.01 tolerance. Kept values are clamped
                // back to ±150.
                if (px < -TapeHalfWidth - 0.01f || px > TapeHalfWidth + 0.01f)
                {
                    continue;
                }
                int wrapped = WrapDegrees(angle);
                // Angles past the mount's yaw limit get no tick. The limit is compared with the
                // wrapped angle, so yaw 175 tests 200° as −160°.
                if (System.Math.Abs(wrapped) > yawLimitDeg)
                {
                    continue;
                }
                x[count] = System.Math.Max(-TapeHalfWidth, System.Math.Min(TapeHalfWidth, px));
                // Multiples of 15° are major. Negative remainders are still zero for exact
                // multiples, so −30° counts.
                major[count] = wrapped % TapeMajorStepDegrees == 0;
                degrees[count] = wrapped;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Maps any int into the range above −180 up to 180: 190 becomes −170, and −540 becomes
        /// 180.
        /// </summary>
        internal static int WrapDegrees(int degrees)
        {
            int wrapped = degrees % 360;
            if (wrapped > 180)
            {
                wrapped -= 360;
            }
            else if (wrapped <= -180)
            {
                wrapped += 360;
            }
            return wrapped;
        }

        internal static float WrapDegrees(float degrees)
        {
            // NaN and infinities return 0.
            if (!(System.Math.Abs(degrees) <= float.MaxValue))
            {
                return 0f;
            }
            float wrapped = (float)System.Math.IEEERemainder((double)degrees, 360.0);
            // IEEERemainder returns −180 to 180 inclusive, so −180 is lifted to 180. For example,
            // 540 gives −180, which becomes 180.
            return wrapped <= -180f ? wrapped + 360f : wrapped;
        }

        /// <summary>
        /// Uses the font's cap height in ems when all three metrics are positive, otherwise the
        /// fixed 0.6 ratio. It divides the wanted cap size by that times 0.1. For example, 11 px at
        /// 0.6 gives a size of 183.3.
        /// </summary>
        internal static float FontSizeForCap(float capPixels, float capLine, float pointSize, float faceScale)
        {
            float capEm = capLine > 0f && pointSize > 0f && faceScale > 0f
                ? capLine / pointSize * faceScale
                : CapRatio3270;
            return capPixels / (capEm * TmpWorldEmPerFontSize);
        }

        private static void Put(
            TurretConsoleSightRect[] buffer,
            ref int count,
            TurretConsoleSightRect rect)
        {
            if (count < buffer.Length)
            {
                buffer[count] = rect;
            }
            count++;
        }
    }
}
