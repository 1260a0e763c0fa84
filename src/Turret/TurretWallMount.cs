// their aim limits, and the bracket boxes the rig builds between wall and gun.
using System;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// A mount's origin in ship-local space (the elevator transform the refit effects receive) and
/// the mount's yaw. The mount's +Z points away from the wall; the gun model is built along it.
/// </summary>
internal readonly struct TurretWallPose
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;
    public readonly float YawDeg;

    public TurretWallPose(float x, float y, float z, float yawDeg)
    {
        X = x;
        Y = y;
        Z = z;
        YawDeg = yawDeg;
    }
}

/// <summary>
/// A raised lower pitch limit for one side on one layout, over the yaw band
/// |yaw| in (YawAboveDeg, YawUpToDeg]. YawUpToDeg may be +infinity.
/// </summary>
internal readonly struct TurretPitchFloor
{
    public readonly ShipLayoutType Layout;
    public readonly TurretSide Side;
    public readonly float YawAboveDeg;
    public readonly float YawUpToDeg;
    public readonly float MinPitchDeg;

    public TurretPitchFloor(ShipLayoutType layout, TurretSide side, float yawAboveDeg, float yawUpToDeg, float minPitchDeg)
    {
        Layout = layout;
        Side = side;
        YawAboveDeg = yawAboveDeg;
        YawUpToDeg = yawUpToDeg;
        MinPitchDeg = minPitchDeg;
    }
}

/// <summary>
/// One box of the wall bracket, as a centre and size under the gun model's root (mount space,
/// metres). The rig builds it both as a visible stand-in part and as a collider proxy.
/// </summary>
internal readonly struct TurretBracketBox
{
    public readonly string Name;
    public readonly float CenterX;
    public readonly float CenterY;
    public readonly float CenterZ;
    public readonly float SizeX;
    public readonly float SizeY;
    public readonly float SizeZ;

    public TurretBracketBox(string name, float cx, float cy, float cz, float sx, float sy, float sz)
    {
        Name = name;
        CenterX = cx;
        CenterY = cy;
        CenterZ = cz;
        SizeX = sx;
        SizeY = sy;
        SizeZ = sz;
    }
}

/// <summary>
/// Where the two guns hang on the hull for each layout, and how far each may turn. The aim
/// clamp here is the single source of the limits: the host authority, the console input and the
/// peers' display all go through <see cref="ClampAim"/>.
/// </summary>
/// <remarks>
/// The poses are estimates for the outer side walls, just below the roof line and a little aft
/// of mid-ship: port on the ship's +Z wall facing +Z, starboard on the -Z wall facing -Z. The
/// Wider layouts widen the hull toward -Z (the way the console's default mount shifts), so the
/// starboard mount moves out with that wall. The pitch floors keep the barrels off the hull when
/// a gun is turned along the ship; ShipTurretDebugApi's clearance sweep checks them against the
/// real hull.
/// </remarks>
internal static class TurretWallMount
{
    private const float MountX = 1.6f;
    private const float MountY = 2.7f;
    private const float PortWallZ = -2.0f;
    private const float StarboardWallZ = -10.4f;
    // How far the Wider layouts move the starboard wall out.
    private const float WiderOutset = 5f;

    // Both mounts sit on a flat wall, so neither may swing the barrels back into it.
    private const float PortYawLimitDeg = 80f;
    private const float StarboardYawLimitDeg = 80f;

    private static readonly TurretWallPose VanillaPort = new TurretWallPose(MountX, MountY, PortWallZ, 0f);
    private static readonly TurretWallPose VanillaStarboard = new TurretWallPose(MountX, MountY, StarboardWallZ, 180f);
    private static readonly TurretWallPose WiderStarboard = new TurretWallPose(MountX, MountY, StarboardWallZ - WiderOutset, 180f);

    /// <summary>
    /// The wall plate, the arm out to the yaw ring and a strut under the arm. The arm's top ends
    /// at 0.42 m, where the rig puts the yaw pivot, and reaches past the ring's far edge (0.6 +
    /// 0.23 m) so the ring always rests on it.
    /// </summary>
    internal static readonly TurretBracketBox[] BracketBoxes =
    {
        new TurretBracketBox("Plate", 0f, 0.15f, 0.04f, 0.7f, 0.7f, 0.08f),
        new TurretBracketBox("Arm", 0f, 0.36f, 0.455f, 0.3f, 0.12f, 0.75f),
        new TurretBracketBox("Strut", 0f, 0.15f, 0.2f, 0.1f, 0.3f, 0.24f),
    };

    private static readonly TurretPitchFloor[] Floors = BuildFloors();

    internal static TurretPitchFloor[] PitchFloors => Floors;

    /// <summary>
    /// An unknown layout uses the vanilla mounts.
    /// </summary>
    internal static TurretWallPose Get(TurretSide side, ShipLayoutType layout)
    {
        if (side == TurretSide.Starboard)
            return IsWider(layout) ? WiderStarboard : VanillaStarboard;
        return VanillaPort;
    }

    /// <summary>
    /// The yaw limit either way from the mount's forward, in degrees; 0 for a side that names no
    /// gun, so such a side can aim nowhere.
    /// </summary>
    internal static float YawLimitDeg(TurretSide side)
    {
        switch (side)
        {
            case TurretSide.Port:
                return PortYawLimitDeg;
            case TurretSide.Starboard:
                return StarboardYawLimitDeg;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// The lowest pitch allowed at this yaw: the authority's -46 degrees, raised by every floor
    /// of this side and layout whose yaw band holds |yaw|. The highest floor wins.
    /// </summary>
    internal static float PitchMinDeg(TurretSide side, ShipLayoutType layout, float yawDeg)
    {
        float min = ShipTurretAuthority.PitchMinDeg;
        if (float.IsNaN(yawDeg)) return min;
        float yaw = Math.Abs(yawDeg);
        for (int i = 0; i < Floors.Length; i++)
        {
            TurretPitchFloor floor = Floors[i];
            if (floor.Side != side || floor.Layout != layout) continue;
            if (yaw > floor.YawAboveDeg && yaw <= floor.YawUpToDeg && floor.MinPitchDeg > min)
                min = floor.MinPitchDeg;
        }
        return Math.Min(min, ShipTurretAuthority.PitchMaxDeg);
    }

    /// <summary>
    /// Yaw first, then pitch against the floor at the clamped yaw, so the pair that comes out is
    /// always a pose the gun can hold. A NaN angle becomes 0 before clamping, because the result
    /// is stored as the host's aim.
    /// </summary>
    internal static void ClampAim(TurretSide side, ShipLayoutType layout, float yawDeg, float pitchDeg, out float clampedYaw, out float clampedPitch)
    {
        float limit = YawLimitDeg(side);
        float yaw = float.IsNaN(yawDeg) ? 0f : yawDeg;
        float pitch = float.IsNaN(pitchDeg) ? 0f : pitchDeg;
        clampedYaw = Math.Max(-limit, Math.Min(limit, yaw));
        float min = PitchMinDeg(side, layout, clampedYaw);
        clampedPitch = Math.Max(min, Math.Min(ShipTurretAuthority.PitchMaxDeg, pitch));
    }

    private static bool IsWider(ShipLayoutType layout)
    {
        return layout == ShipLayoutType.Wider || layout == ShipLayoutType.WiderAndTwoStory;
    }

    /// <summary>
    /// Every layout: turned more than 60 degrees along the hull, a steep down aim would bring the
    /// barrels to the hull flank. Two-story layouts add a lower storey under the mount wall, so a
    /// milder floor already applies from 35 degrees.
    /// </summary>
    private static TurretPitchFloor[] BuildFloors()
    {
        ShipLayoutType[] layouts = { ShipLayoutType.Vanilla, ShipLayoutType.Wider, ShipLayoutType.TwoStory, ShipLayoutType.WiderAndTwoStory };
        TurretSide[] sides = { TurretSide.Port, TurretSide.Starboard };
        System.Collections.Generic.List<TurretPitchFloor> floors = new System.Collections.Generic.List<TurretPitchFloor>();
        for (int l = 0; l < layouts.Length; l++)
        {
            bool twoStory = layouts[l] == ShipLayoutType.TwoStory || layouts[l] == ShipLayoutType.WiderAndTwoStory;
            for (int s = 0; s < sides.Length; s++)
            {
                if (twoStory)
                    floors.Add(new TurretPitchFloor(layouts[l], sides[s], 35f, 60f, -32f));
                floors.Add(new TurretPitchFloor(layouts[l], sides[s], 60f, float.PositiveInfinity, -20f));
            }
        }
        return floors.ToArray();
    }
}
