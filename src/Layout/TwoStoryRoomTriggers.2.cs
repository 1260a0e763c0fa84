/*
 * Holds fixed transform tables for the ship's reverb and leaving-ship trigger objects and for the
 * two short ladders, one set per two-story layout. For and LaddersFor return the TwoStory or
 * WiderAndTwoStory tables and an empty list for any other layout, and TryGetClone gives an extra
 * trigger pose only for WiderAndTwoStory. Paths are relative names under the ship object, built
 * from shared prefix constants so both tables address the same objects.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Layout;

/// <summary>Transforms pinned from upstream 2.2.14 ReverbTriggers and world LadderShort instances.</summary>
internal static class TwoStoryRoomTriggers
{
    /// <summary>
    /// Informational only, since no lookup in this class reads it.
    /// </summary>
    public const string UpstreamVersion = "2.2.14";
    public const string FrontLadderPath = "LadderShort";
    public const string RearLadderPath = "LadderShort (1)";
    public const string CloneSourcePath = "ReverbTriggers/OutsideShip";
    /// <summary>
    /// Name of the extra trigger in WiderAndTwoStoryClone, which sits under the reverb prefix next
    /// to the object at CloneSourcePath.
    /// </summary>
    public const string CloneName = "Demo.OutsideShip0";

    private const string Reverb = "ReverbTriggers/";
    /// <summary>
    /// Leaving-ship triggers sit two levels below the reverb root, so their paths extend the Reverb
    /// prefix.
    /// </summary>
    private const string Horizontal = Reverb + "LeavingShipTriggers/HorizontalTriggers/";

    /// <summary>
    /// Returns shared static arrays, not copies, so every caller sees the same instances.
    /// </summary>
    public static IReadOnlyList<TwoStoryTriggerPose> For(ShipLayoutType layout)
        => layout == ShipLayoutType.TwoStory
            ? TwoStoryRows
            : layout == ShipLayoutType.WiderAndTwoStory
                ? WiderAndTwoStoryRows
                : Array.Empty<TwoStoryTriggerPose>();

    public static bool TryGetClone(ShipLayoutType layout, out TwoStoryTriggerPose clone)
    {
        // Only WiderAndTwoStory has the extra trigger; for other layouts the out value is the
        // default pose and the method returns false.
        var hasClone = layout == ShipLayoutType.WiderAndTwoStory;
        clone = hasClone ? WiderAndTwoStoryClone : default;
        return hasClone;
    }

    public static IReadOnlyList<TwoStoryLadderPose> LaddersFor(ShipLayoutType layout)
        => layout == ShipLayoutType.TwoStory
            ? TwoStoryLadders
            : layout == ShipLayoutType.WiderAndTwoStory
                ? WiderAndTwoStoryLadders
                : Array.Empty<TwoStoryLadderPose>();

    /// <summary>
    /// Arguments are position x, y, z, then scale x, y, z, and active defaults to true, so only
    /// rows that pass false are inactive.
    /// </summary>
    private static TwoStoryTriggerPose Row(
        string path,
        float px, float py, float pz,
        float sx, float sy, float sz,
        bool active = true)
        => new(path, px, py, pz, sx, sy, sz, active);

    /// <summary>
    /// Lists the same 14 paths in the same order as TwoStoryRows; only the positions, scales and
    /// one active flag differ.
    /// </summary>
    private static readonly TwoStoryTriggerPose[] WiderAndTwoStoryRows = new[]
    {
        Row(Reverb + "ShipDoorClosed",     8f,    3f,     0f,      17f,    8f,   16f),
        Row(Reverb + "ShipDoorOpened",     8f,    3f,     0f,      17f,    8f,   16f),
        Row(Reverb + "OutsideShip",       -4.2f,  2.2f,   0.1f,     2.8f,  6f,   15f),
        Row(Reverb + "OutsideShip (1)",    7f,    4f,    -9f,       20f,   10f,   1f),
        Row(Reverb + "OutsideShip (2)",    7f,    4f,     9f,       20f,   10f,   1f),
        Row(Reverb + "OutsideShip (3)",   -2f,    5f,     0f,       2f,    1f,    16f),
        Row(Reverb + "OutsideShip (4)",    18.3918f,3.1894999f, -0.16f, 19f, 10f, 1f),
        Row(Horizontal + "LeavingShip (1)", 1f,   3f,    11f,      12.118789f, 12.233803f, 1.1885679f),
        Row(Horizontal + "LeavingShip (2)",-5.0305023f, 3.2812f, -0.19268894f, 1f,12f,20f),
        Row(Horizontal + "LeavingShip (3)", -1f,  3f,   -11f,     2.983845f,12.2338f, 0.8325825f),
        Row(Horizontal + "LeavingShip (4)", 14f,  3f,    12f,     11.72582f, 12.233803f, 1.1885679f),
        Row(Horizontal + "LeavingShip (5)", 20.736435f, 3.2812f, 0.45090008f,21f,12f,1f),
        Row(Horizontal + "LeavingShip (6)", 9f,   3f,   -11f,     3.0666373f,12.233803f,12.587798f,false),
        Row(Horizontal + "LeavingShip (7)", 18f,  3f,   -12f,     3.9304533f,12.233803f,1.3010062f)
    };

    /// <summary>
    /// The TwoStory ship is narrower, so several z positions and z scales are smaller, for example
    /// the door triggers span 7 instead of 16 on z.
    /// </summary>
    private static readonly TwoStoryTriggerPose[] TwoStoryRows = new[]
    {
        Row(Reverb + "ShipDoorClosed",      8f,    3f,     1f,     17f, 8f, 7f),
        Row(Reverb + "ShipDoorOpened",      8f,    3f,     1f,     17f, 8f, 7f),
        Row(Reverb + "OutsideShip",        -4.2f,  2.2f,   0.1f,    1f, 2f,  1f),
        Row(Reverb + "OutsideShip (1)",     7f,    4f,     -4f,     20f,10f,   1f),
        Row(Reverb + "OutsideShip (2)",     7f,    4f,      6f,     20f,10f,   1f),
        Row(Reverb + "OutsideShip (3)",    -2f,    5f,      1f,      2f, 1f,8f),
        Row(Reverb + "OutsideShip (4)",    18f,   3f,     -1.5f,   15f, 8f,   0f),
        Row(Horizontal + "LeavingShip (1)", 1f,   3f,      8f,    12.118789f, 12.233803f, 1.1885679f),
        Row(Horizontal + "LeavingShip (2)",-5f,    3f,      1.5f,    1f,12f,12f),
        Row(Horizontal + "LeavingShip (3)",-1.1875458f, 3.2812f, -5.7979565f, 5.967689f,12.233803f,0.8325825f),
        Row(Horizontal + "LeavingShip (4)", 14f,  3f,      9f,     11.72582f, 12.233803f, 1.1885679f),
        Row(Horizontal + "LeavingShip (5)", 21f,  3f,      0.5f,   14f,12f,1f),
        Row(Horizontal + "LeavingShip (6)", 8.859505f,3.2812f,-5.5214005f,3.0666373f,12.233803f,12.587798f),
        Row(Horizontal + "LeavingShip (7)", 18.1138f,3.2812f,-7.1261005f,3.9304533f,12.233803f,1.3010062f)
    };

    /// <summary>
    /// Position 8, 7, 6 with scale 22, 4, 1.
    /// </summary>
    private static readonly TwoStoryTriggerPose WiderAndTwoStoryClone = Row(
        Reverb + CloneName, 8f, 7f, 6f, 22f, 4f, 1f);

    /// <summary>
    /// Both ladder tables use the same two paths and x and y values; the WiderAndTwoStory front
    /// ladder sits at z 4.4 with last value 120, and the rear one at z -16.2.
    /// </summary>
    private static readonly TwoStoryLadderPose[] WiderAndTwoStoryLadders = new[]
    {
        new TwoStoryLadderPose(FrontLadderPath, 9.4f, -2.6f, 4.4f, true, 120f),
        new TwoStoryLadderPose(RearLadderPath, -9f, -2.6f, -16.2f, false, 0f)
    };

    /// <summary>
    /// Against the wider layout, the front ladder moves to z 1.4 with last value 90, and the rear
    /// one to z -11.2.
    /// </summary>
    private static readonly TwoStoryLadderPose[] TwoStoryLadders = new[]
    {
        new TwoStoryLadderPose(FrontLadderPath, 9.4f, -2.6f, 1.4f, true, 90f),
        new TwoStoryLadderPose(RearLadderPath, -9f, -2.6f, -11.2f, false, 0f)
    };
}
