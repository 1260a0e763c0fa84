/*
 * Describes a 24x24 icon shape that is mirrored about x = 11.5 and has an outline band two pixels
 * thick.
 */
namespace TelviVia.ShipSystems.Fuel;

internal static class FuelIconPixels
{
    internal const int Size = 24;
    internal const int InteriorTop = 5;
    internal const int InteriorBottom = 19;

    private static readonly int[] Left =
    {
        11, 10, 10, 9, 8, 8, 7, 6, 5, 4,
         4,  3,  3, 3, 3, 4, 4, 5, 6,  8
    };

    /// <summary>
    /// Left holds the left edge for rows 2 to 21, so row 2 covers x 11 to 12.
    /// </summary>
    private static bool IsShape(int x, int y)
        => y is >= 2 and <= 21 && x >= Left[y - 2] && x <= 23 - Left[y - 2];

    internal static bool IsInterior(int x, int y)
        => IsShape(x, y)
            && IsShape(x - 2, y) && IsShape(x + 2, y)
            && IsShape(x, y - 2) && IsShape(x, y + 2);

    internal static bool IsInk(int x, int y) => IsShape(x, y) && !IsInterior(x, y);
}
