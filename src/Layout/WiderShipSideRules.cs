namespace TelviVia.ShipSystems.Layout
{
    // Which hull faces the wider layout extends, and the asset names used
    // for each side.
    internal static class WiderShipSideRules
    {
        private const string LeftName = "Left";
        private const string RightName = "Right";
        private const string BothName = "Both";

        /// <summary>
        /// 0 is Left and 1 is Right. Any other value, negatives included, is Both, which also
        /// normalises enum values that are not defined.
        /// </summary>
        internal static WiderShipSide FromRaw(int raw)
        {
            switch (raw)
            {
                case 0: return WiderShipSide.Left;
                case 1: return WiderShipSide.Right;
                default: return WiderShipSide.Both;
            }
        }

        internal static WiderShipSide Effective(ShipLayoutType layout, WiderShipSide configured)
        {
            // Only plain Wider uses the setting. WiderAndTwoStory and every other layout are
            // always Both. The cast round trip maps undefined values to Both.
            return layout != ShipLayoutType.Wider ? WiderShipSide.Both : FromRaw((int)configured);
        }

        // The face actually built for a layout and setting: on the wider
        // layouts Both is both faces, either one covers its own face.
        internal static bool Extends(ShipLayoutType layout, WiderShipSide side, HullFace face)
        {
            // A layout that is not wider never extends any face.
            if (layout != ShipLayoutType.Wider && layout != ShipLayoutType.WiderAndTwoStory) return false;
            if (side == WiderShipSide.Both) return true;
            // A single side extends only its own face, e.g. Left extends HullFace.Left and no
            // other face.
            return (side == WiderShipSide.Left && face == HullFace.Left)
                || (side == WiderShipSide.Right && face == HullFace.Right);
        }

        // A face the wider layout does not extend keeps the vanilla fixtures.
        internal static ShipLayoutType FixtureLayout(ShipLayoutType layout, WiderShipSide side, HullFace face)
        {
            // Only plain Wider falls back to Vanilla on a face it does not extend.
            // WiderAndTwoStory keeps its layout on every face.
            return layout == ShipLayoutType.Wider && !Extends(layout, side, face)
                ? ShipLayoutType.Vanilla
                : layout;
        }

        internal static string RootName(WiderShipSide side)
        {
            switch (side)
            {
                case WiderShipSide.Left: return "ShipLeft_MITEZO";
                case WiderShipSide.Right: return "ShipRight_MITEZO";
                default: return "ShipBoth_MITEZO";
            }
        }

        internal static bool IsWiderRootName(string name)
        {
            // An exact, case-sensitive match against the three root names.
            return name == RootName(WiderShipSide.Left) || name == RootName(WiderShipSide.Right) || name == RootName(WiderShipSide.Both);
        }

        // The prefab file name for a side.
        internal static string PrefabName(WiderShipSide side)
        {
            // Example: Right gives "ShipRight.prefab" and "Plane.001Right.fbx". An undefined side
            // is named as Both.
            return "Ship" + SideName(side) + ".prefab";
        }

        // The underside mesh file name for a side.
        internal static string PosterMeshName(WiderShipSide side)
        {
            return "Plane.001" + SideName(side) + ".fbx";
        }

        // The poster set name for a side.
        internal static string CustomPostersName(WiderShipSide side)
        {
            return SideName(side);
        }

        // The left wall is built for Left or Both; the right wall for Right
        // or Both, but never on a two-story ship.
        internal static bool BuildsLeftWall(WiderShipSide side, bool twoStoryActive)
        {
            return side == WiderShipSide.Left || side == WiderShipSide.Both;
        }

        internal static bool BuildsRightWall(WiderShipSide side, bool twoStoryActive)
        {
            return (side == WiderShipSide.Right || side == WiderShipSide.Both) && !twoStoryActive;
        }

        private static string SideName(WiderShipSide side)
        {
            switch (side)
            {
                case WiderShipSide.Left: return LeftName;
                case WiderShipSide.Right: return RightName;
                default: return BothName;
            }
        }
    }
}
