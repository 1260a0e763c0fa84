/*
 * Declares the value types and contracts used around the ship battery: pose and mount sources,
 * pose verdicts, drop results and candidates, damage modifiers, saboteur kinds, noise listeners
 * and events, and socket actions. The probe and modifier interfaces let placement and damage code
 * work with any implementation, while the structs carry plain facts between them.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Power;

internal enum BatteryPoseSource
{
    Default,
    Saved
}

internal enum BatteryMountSource
{
    Authored,
    Fallback,
    Debug
}

internal enum BatteryPoseVerdict
{
    Valid,
    Interior,
    OffHull,
    OutOfRange,
    NoRoomBounds
}

/// <summary>
/// Candidates counts the positions tried, and each Rejected field counts one reason for refusal;
/// the pose, ground, end point and rotation are carried alongside.
/// </summary>
internal struct BatteryDropResult
{
    internal BatteryDropPose Pose;
    internal bool Clear;
    internal Vector3 Ground;
    internal Vector3 End;
    internal Quaternion Rotation;
    internal int Candidates;
    internal int RejectedRoom;
    internal int RejectedBlocked;
    internal int RejectedSupport;
    internal int RejectedPath;
}

internal enum BatteryDropPose
{
    OnBack,
    Upright,
    Fallback
}

internal interface IBatteryDropProbe
{
    /// <summary>
    /// Overlaps tests an oriented box given by its centre, half extents and rotation.
    /// TryGroundHeight follows the Try pattern and reports the height through its out value.
    /// </summary>
    bool Overlaps(Vector3 centre, Vector3 halfExtents, Quaternion rotation);
    bool TryGroundHeight(Vector3 origin, float distance, out float height);
}

internal struct BatteryDropCandidate
{
    internal bool Hit;
    internal Vector3 Point;
    internal Vector3 Normal;
}

internal interface IBatteryDamageModifier
{
    int ModifyDamage(int damage);
    float ModifyHitInterval(float seconds);
}

internal enum BatterySaboteurKind
{
    /// <summary>
    /// None is 0, so a default BatteryNoiseListener has Kind None.
    /// </summary>
    None,
    Masked,
    Bundy,
    Mimic,
    Dog,
    Hawk
}

internal struct BatteryNoiseListener
{
    internal BatterySaboteurKind Kind;
    internal bool Alive;
    internal bool Outdoor;
    internal bool AlreadyTargeted;
    internal bool HasReachablePlayerTarget;
    internal float Distance;
    internal bool Occluded;
}

internal struct BatteryNoiseEvent
{
    internal float Range;
    internal float Loudness;
    internal bool InsideClosedShip;
}

internal enum BatterySocketAction
{
    None,
    Dock,
    TechnicianRepair
}

internal enum BatterySocketHeldItem
{
    None,
    Apparatus,
    Spare
}
