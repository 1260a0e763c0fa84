/*
 * Holds the fixed placement data for one ship layout, read when positioning the battery mount; for
 * example, its ladder X gives the default spot. Every field is readonly and set once by the
 * constructor.
 */
namespace TelviVia.ShipSystems.Power
{
    internal sealed class BatteryMountSpec
    {
        internal readonly string Layout;
        internal readonly string HullColliderPath;
        internal readonly string SkinRendererName;
        internal readonly float SkinOutset;
        internal readonly float FallbackFaceZ;
        internal readonly float LadderX;
        internal readonly float StandFloorY;

        /// <summary>
        /// Copies each argument into the matching field unchanged, without checking any of them.
        /// </summary>
        internal BatteryMountSpec(
            string layout,
            string hullColliderPath,
            string skinRendererName,
            float skinOutset,
            float fallbackFaceZ,
            float ladderX,
            float standFloorY)
        {
            Layout = layout;
            HullColliderPath = hullColliderPath;
            SkinRendererName = skinRendererName;
            SkinOutset = skinOutset;
            FallbackFaceZ = fallbackFaceZ;
            LadderX = ladderX;
            StandFloorY = standFloorY;
        }
    }
}
