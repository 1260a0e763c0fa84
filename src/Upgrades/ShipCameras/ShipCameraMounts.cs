/*
 * Holds a fixed table of four camera placements, each a label with a ship-local position, a local
 * rotation and a separate swivel rotation, all as plain float triples. The table's order fixes
 * each index: ShipCameraRig sizes its arrays from this table's length and pairs each prop index
 * with the label at the same position.
 */
namespace TelviVia.ShipSystems.Upgrades.ShipCameras;

using UnityEngine;

internal static class ShipCameraMounts
{
    internal readonly struct Mount
    {
        internal readonly string Label;
        internal readonly (float X, float Y, float Z) LocalPosition;
        internal readonly (float X, float Y, float Z) LocalEulerAngles;
        /// <summary>
        /// A second rotation kept apart from LocalEulerAngles; nothing shown here combines the two.
        /// </summary>
        internal readonly (float X, float Y, float Z) SwivelLocalEulerAngles;

        internal Mount(
            string label,
            (float x, float y, float z) localPosition,
            (float x, float y, float z) localEulerAngles,
            (float x, float y, float z) swivelLocalEulerAngles)
        {
            Label = label;
            LocalPosition = localPosition;
            LocalEulerAngles = localEulerAngles;
            SwivelLocalEulerAngles = swivelLocalEulerAngles;
        }
    }

    // Ship-local camera positions and angles, one per monitor label.
    internal static readonly Mount[] All =
    {
        new("SHIP DOOR", (-7.551876f, 3.000000f, -9.099232f), (0f, -87.066505f, 0f), (30f, 20f, 0f)),
        new("SHIP REAR", (11.296872f, 3.300000f, -5.500000f), (0f, 90f, 0f), (30f, 0f, 0f)),
        new("SHIP LEFT", (4.395189f, 3.302852f, -2.839003f), (-10.959491f, -19.067510f, 0f), (40.959491f, -30f, 0f)),
        new("SHIP RIGHT", (-3.500000f, 3.302295f, -9.701332f), (-8.799781f, 180f, 0f), (38.799780f, -30f, 0f))
    };
}
