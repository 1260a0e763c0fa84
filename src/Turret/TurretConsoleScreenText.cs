/*
 * Produces the screen's text into fixed char buffers and computes the UV fit between the feed
 * texture and the physical screen. All writers go through the Put helpers, which store a character
 * only while there is room but keep counting. Overflowing text is therefore cut off, and each
 * writer returns the stored length clamped to the buffer. WriteSlot turns a sight mode and a
 * StatusKey code into status text, and WriteScaleLabel prints signed, wrapped degrees. The idle
 * caption can end in a cursor whose blink is timed by CursorVisible.
 */
namespace TelviVia.ShipSystems.Turret
{
    internal static class TurretConsoleScreenText
    {
        internal const float ScreenWidthMetres = 0.50f;

        internal const float ScreenHeightMetres = 0.34f;

        internal const float ScreenFaceCentreZ = 0.2625f;

        /// <summary>
        /// Nine characters fit the longest slot strings, "EMERGENCY" and "COOL 99.9".
        /// </summary>
        internal const int SlotBufferLength = 9;

        /// <summary>
        /// Four characters fit any wrapped label, such as "-170", "+179" or "180".
        /// </summary>
        internal const int LabelBufferLength = 4;

        internal const int CaptionBufferLength = 33;

        internal static readonly string IdleCaption = TurretSides.Tag(TurretSide.Port)
            + "  " + TurretSides.Tag(TurretSide.Starboard) + "  NO OPERATOR";

        /// <summary>
        /// Returns UV scale and offset that fill the screen by cropping the texture's longer axis
        /// around its centre. For example, a square texture on this 0.50 × 0.34 m screen (aspect
        /// 1.47) gets scaleY 0.68 and offsetY 0.16, sampling the middle 68% of its height. Equal
        /// aspects, or a zero, negative or NaN aspect, leave the identity mapping.
        /// </summary>
        internal static void FillScale(
            float textureAspect,
            float screenAspect,
            out float scaleX,
            out float scaleY,
            out float offsetX,
            out float offsetY)
        {
            scaleX = 1f;
            scaleY = 1f;
            offsetX = 0f;
            offsetY = 0f;
            if (!(textureAspect > 0f) || !(screenAspect > 0f))
            {
                return;
            }
            if (textureAspect < screenAspect)
            {
                scaleY = textureAspect / screenAspect;
                offsetY = (1f - scaleY) * 0.5f;
            }
            else if (textureAspect > screenAspect)
            {
                scaleX = screenAspect / textureAspect;
                offsetX = (1f - scaleX) * 0.5f;
            }
        }

        /// <summary>
        /// Idle mode writes nothing and returns 0.
        /// </summary>
        internal static int WriteSlot(char[] buffer, TurretConsoleSightMode mode, int statusKey)
        {
            int pos = 0;
            switch (mode)
            {
                case TurretConsoleSightMode.Operating:
                    if (statusKey >= 1000)
                    {
                        // Reverses StatusKey's 1000 + block encoding to recover the block.
                        PutText(buffer, ref pos, SlotBlockText((TurretConsoleBlock)(byte)(statusKey - 1000)));
                    }
                    else if (statusKey <= 0)
                    {
                        PutText(buffer, ref pos, "READY");
                    }
                    else
                    {
                        PutText(buffer, ref pos, "COOL ");
                        // Tenths are split into whole seconds and one decimal, so 13 prints as
                        // "COOL 1.3".
                        PutNumber(buffer, ref pos, statusKey / 10);
                        Put(buffer, ref pos, '.');
                        PutNumber(buffer, ref pos, statusKey % 10);
                    }
                    break;
                case TurretConsoleSightMode.InUse:
                    PutText(buffer, ref pos, "IN USE");
                    break;
                case TurretConsoleSightMode.Offline:
                    PutText(buffer, ref pos, "OFFLINE");
                    break;
            }
            return System.Math.Min(pos, buffer.Length);
        }

        internal static string SlotBlockText(TurretConsoleBlock block)
        {
            switch (block)
            {
                case TurretConsoleBlock.NoPower:
                    return "NO POWER";
                case TurretConsoleBlock.Emergency:
                    return "EMERGENCY";
                case TurretConsoleBlock.InOrbit:
                    return "IN ORBIT";
                default:
                    return "FAULT";
            }
        }

        /// <summary>
        /// The angle is wrapped first, then prefixed with − for negatives and + for 1 to 179. Zero
        /// and 180 get no sign, so 30 prints "+30", −45 prints "-45" and 180 prints "180".
        /// </summary>
        internal static int WriteScaleLabel(char[] buffer, int degrees)
        {
            int wrapped = TurretConsoleSightLayout.WrapDegrees(degrees);
            int pos = 0;
            if (wrapped < 0)
            {
                Put(buffer, ref pos, '-');
            }
            else if (wrapped > 0 && wrapped < 180)
            {
                Put(buffer, ref pos, '+');
            }
            PutNumber(buffer, ref pos, System.Math.Abs(wrapped));
            return System.Math.Min(pos, buffer.Length);
        }

        internal static int WriteIdleCaption(char[] buffer, bool cursorVisible)
        {
            int pos = 0;
            PutText(buffer, ref pos, IdleCaption);
            if (cursorVisible)
            {
                Put(buffer, ref pos, ' ');
                Put(buffer, ref pos, '_');
            }
            return System.Math.Min(pos, buffer.Length);
        }

        /// <summary>
        /// Compares the fractional part of the time with one half, so the cursor is shown for the
        /// first half of each second. Floor keeps this right for negative times: −0.3 has a
        /// fraction of 0.7, so the cursor is hidden.
        /// </summary>
        internal static bool CursorVisible(float seconds)
        {
            return seconds - System.Math.Floor(seconds) < 0.5;
        }

        private static void PutText(char[] buffer, ref int pos, string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                Put(buffer, ref pos, text[i]);
            }
        }

        private static void Put(char[] buffer, ref int pos, char c)
        {
            if (pos < buffer.Length)
            {
                buffer[pos] = c;
            }
            pos++;
        }

        /// <summary>
        /// Finds the highest power of ten not above the value, then emits digits from that place
        /// down. Zero emits a single "0".
        /// </summary>
        private static void PutNumber(char[] buffer, ref int pos, int value)
        {
            int divisor = 1;
            while (value / divisor >= 10)
            {
                divisor *= 10;
            }
            for (; divisor > 0; divisor /= 10)
            {
                Put(buffer, ref pos, (char)('0' + (value / divisor % 10)));
            }
        }
    }
}
