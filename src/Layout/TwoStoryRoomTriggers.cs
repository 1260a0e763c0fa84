/*
 * Supplies fixed hierarchy paths and local poses for the reverb triggers and the two short ladders
 * on the two-story layouts. For, TryGetClone and LaddersFor each pick a table by layout. TwoStory
 * and WiderAndTwoStory get their own tables, and every other layout gets an empty list or no
 * clone. Each pose names an object by its path from the ship root and gives the local position to
 * set. Trigger poses add a size and an active flag; ladder poses add an optional yaw. The tables
 * are shared static arrays handed out as read-only lists.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Layout
{
    // One inside trigger: path from the ship root plus the local position,
    // size and active state on the two-story hull.
    internal readonly struct TwoStoryTriggerPose
    {
        /// <summary>
        /// Path from the ship root, with slash-separated segments built from the prefixes below.
        /// </summary>
        public readonly string Path;
        public readonly float PX, PY, PZ;
        /// <summary>
        /// Local size, one value per axis.
        /// </summary>
        public readonly float SX, SY, SZ;
        /// <summary>
        /// Whether the trigger object should be on. Every row except the wider layout's LeavingShip
        /// (6) keeps the default of true.
        /// </summary>
        public readonly bool Active;

        public TwoStoryTriggerPose(string path, float px, float py, float pz, float sx, float sy, float sz, bool active)
        {
            Path = path;
            PX = px;
            PY = py;
            PZ = pz;
            SX = sx;
            SY = sy;
            SZ = sz;
            Active = active;
        }
    }

    // One ladder: its path, local position and optional yaw.
    internal readonly struct TwoStoryLadderPose
    {
        public readonly string Path;
        public readonly float PX, PY, PZ;
        /// <summary>
        /// When false, the ladder's current yaw is left as is and Yaw is ignored; both rear ladders
        /// use this, with Yaw 0.
        /// </summary>
        public readonly bool SetsYaw;
        /// <summary>
        /// Set only on the front ladder: 120 on the wider two-story layout and 90 on the plain one.
        /// </summary>
        public readonly float Yaw;

        public TwoStoryLadderPose(string path, float px, float py, float pz, bool setsYaw, float yaw)
        {
            Path = path;
            PX = px;
            PY = py;
            PZ = pz;
            SetsYaw = setsYaw;
            Yaw = yaw;
        }
    }

    // The reverb trigger and ladder poses for the two-story layouts.
    internal static class TwoStoryRoomTriggers
    {
        // The 2-Story version these poses were taken from.
        public const string UpstreamVersion = "2.2.14";

        // The two ladders under the ship root.
        public const string FrontLadderPath = "LadderShort";
        /// <summary>
        /// These names have to match the hierarchy exactly, including the space and the
        /// parentheses. The ladder tables below use these constants.
        /// </summary>
        public const string RearLadderPath = "LadderShort (1)";
        // The trigger 2-Story clones, and the name of the clone.
        public const string CloneSourcePath = "ReverbTriggers/OutsideShip";
        /// <summary>
        /// The clone row's path is the reverb prefix plus this name, so renaming the clone here
        /// also changes the path its pose is given under.
        /// </summary>
        public const string CloneName = "MelMel.OutsideShip0";

        // Path prefixes of the trigger groups.
        private const string Reverb = "ReverbTriggers/";
        /// <summary>
        /// Both prefixes end in a slash, so appending a child name yields a full path; dropping the
        /// slash would join two names into one that matches nothing.
        /// </summary>
        private const string Horizontal = "ReverbTriggers/LeavingShipTriggers/HorizontalTriggers/";

        public static IReadOnlyList<TwoStoryTriggerPose> For(ShipLayoutType layout)
        {
            // Each call returns the same array instance, not a fresh copy.
            if (layout == ShipLayoutType.TwoStory) return TwoStoryRows;
            if (layout == ShipLayoutType.WiderAndTwoStory) return WiderAndTwoStoryRows;
            // Any other layout, including Vanilla and Wider, gets no trigger changes.
            return Array.Empty<TwoStoryTriggerPose>();
        }

        // The clone's pose; only the wider two-story layout has one.
        public static bool TryGetClone(ShipLayoutType layout, out TwoStoryTriggerPose clone)
        {
            // The plain two-story layout has no clone and falls through to false.
            if (layout == ShipLayoutType.WiderAndTwoStory)
            {
                clone = WiderAndTwoStoryClone;
                return true;
            }
            // The default pose has a null path, zero position and size, and Active false, so
            // callers must check the return value before using it.
            clone = default;
            return false;
        }

        public static IReadOnlyList<TwoStoryLadderPose> LaddersFor(ShipLayoutType layout)
        {
            if (layout == ShipLayoutType.TwoStory) return TwoStoryLadders;
            if (layout == ShipLayoutType.WiderAndTwoStory) return WiderAndTwoStoryLadders;
            return Array.Empty<TwoStoryLadderPose>();
        }

        /// <summary>
        /// Active defaults to true, so only a disabled row has to spell it out.
        /// </summary>
        private static TwoStoryTriggerPose Row(string path, float px, float py, float pz, float sx, float sy, float sz, bool active = true)
            => new TwoStoryTriggerPose(path, px, py, pz, sx, sy, sz, active);

        /// <summary>
        /// Holds the same fourteen paths in the same order as TwoStoryRows; only the positions,
        /// sizes and one active flag differ. For example, ShipDoorClosed has a z size of 16 here
        /// against 7 on the plain two-story hull, and OutsideShip (1) and (2) sit at z -9 and 9
        /// instead of -4 and 6.
        /// </summary>
        private static readonly TwoStoryTriggerPose[] WiderAndTwoStoryRows =
        {
            Row(Reverb + "ShipDoorClosed", 8f, 3f, 0f, 17f, 8f, 16f),
            Row(Reverb + "ShipDoorOpened", 8f, 3f, 0f, 17f, 8f, 16f),
            Row(Reverb + "OutsideShip", -4.2f, 2.2f, 0.1f, 2.8f, 6f, 15f),
            Row(Reverb + "OutsideShip (1)", 7f, 4f, -9f, 20f, 10f, 1f),
            Row(Reverb + "OutsideShip (2)", 7f, 4f, 9f, 20f, 10f, 1f),
            Row(Reverb + "OutsideShip (3)", -2f, 5f, 0f, 2f, 1f, 16f),
            Row(Reverb + "OutsideShip (4)", 18.3918f, 3.1894999f, -0.16f, 19f, 10f, 1f),
            Row(Horizontal + "LeavingShip (1)", 1f, 3f, 11f, 12.118789f, 12.233803f, 1.1885679f),
            Row(Horizontal + "LeavingShip (2)", -5.0305023f, 3.2812f, -0.19268894f, 1f, 12f, 20f),
            Row(Horizontal + "LeavingShip (3)", -1f, 3f, -11f, 2.983845f, 12.2338f, 0.8325825f),
            Row(Horizontal + "LeavingShip (4)", 14f, 3f, 12f, 11.72582f, 12.233803f, 1.1885679f),
            Row(Horizontal + "LeavingShip (5)", 20.736435f, 3.2812f, 0.45090008f, 21f, 12f, 1f),
            Row(Horizontal + "LeavingShip (6)", 9f, 3f, -11f, 3.0666373f, 12.233803f, 12.587798f, false),
            Row(Horizontal + "LeavingShip (7)", 18f, 3f, -12f, 3.9304533f, 12.233803f, 1.3010062f),
        };

        /// <summary>
        /// Every row in this table is active.
        /// </summary>
        private static readonly TwoStoryTriggerPose[] TwoStoryRows =
        {
            Row(Reverb + "ShipDoorClosed", 8f, 3f, 1f, 17f, 8f, 7f),
            Row(Reverb + "ShipDoorOpened", 8f, 3f, 1f, 17f, 8f, 7f),
            Row(Reverb + "OutsideShip", -4.2f, 2.2f, 0.1f, 1f, 2f, 1f),
            Row(Reverb + "OutsideShip (1)", 7f, 4f, -4f, 20f, 10f, 1f),
            Row(Reverb + "OutsideShip (2)", 7f, 4f, 6f, 20f, 10f, 1f),
            Row(Reverb + "OutsideShip (3)", -2f, 5f, 1f, 2f, 1f, 8f),
            Row(Reverb + "OutsideShip (4)", 18f, 3f, -1.5f, 15f, 8f, 0f),
            Row(Horizontal + "LeavingShip (1)", 1f, 3f, 8f, 12.118789f, 12.233803f, 1.1885679f),
            Row(Horizontal + "LeavingShip (2)", -5f, 3f, 1.5f, 1f, 12f, 12f),
            Row(Horizontal + "LeavingShip (3)", -1.1875458f, 3.2812f, -5.7979565f, 5.967689f, 12.233803f, 0.8325825f),
            Row(Horizontal + "LeavingShip (4)", 14f, 3f, 9f, 11.72582f, 12.233803f, 1.1885679f),
            Row(Horizontal + "LeavingShip (5)", 21f, 3f, 0.5f, 14f, 12f, 1f),
            Row(Horizontal + "LeavingShip (6)", 8.859505f, 3.2812f, -5.5214005f, 3.0666373f, 12.233803f, 12.587798f),
            Row(Horizontal + "LeavingShip (7)", 18.1138f, 3.2812f, -7.1261005f, 3.9304533f, 12.233803f, 1.3010062f),
        };

        /// <summary>
        /// A single row kept outside the tables. For does not include it, so callers get it only
        /// through TryGetClone.
        /// </summary>
        private static readonly TwoStoryTriggerPose WiderAndTwoStoryClone =
            Row(Reverb + CloneName, 8f, 7f, 6f, 22f, 4f, 1f);

        /// <summary>
        /// In both ladder tables, index 0 is the front ladder and index 1 the rear one, and both
        /// share the same x and a y of -2.6. The wider layout moves the front ladder 3 higher along
        /// z (4.4 against 1.4) and the rear one 5 lower (-16.2 against -11.2).
        /// </summary>
        private static readonly TwoStoryLadderPose[] WiderAndTwoStoryLadders =
        {
            new TwoStoryLadderPose(FrontLadderPath, 9.4f, -2.6f, 4.4f, true, 120f),
            new TwoStoryLadderPose(RearLadderPath, -9f, -2.6f, -16.2f, false, 0f),
        };
        private static readonly TwoStoryLadderPose[] TwoStoryLadders =
        {
            new TwoStoryLadderPose(FrontLadderPath, 9.4f, -2.6f, 1.4f, true, 90f),
            new TwoStoryLadderPose(RearLadderPath, -9f, -2.6f, -11.2f, false, 0f),
        };
    }
}
