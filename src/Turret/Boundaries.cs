using Unity.Netcode;
using UnityEngine;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// Byte sized so it can go on the wire in one byte.
/// </summary>
public enum TurretSide : byte { Port, Starboard }

/// <summary>The state of the two lights on a turret board.</summary>
internal enum ShipTurretLampState : byte
{
    /// <summary>The turret cannot fire; both lamps dark.</summary>
    Off,
    /// <summary>Lit; the turret is ready to fire.</summary>
    Ready,
    /// <summary>The turret is cooling down between shots.</summary>
    Cooling,
    /// <summary>The device refused its own last shot.</summary>
    Fault
}

public enum ShipTurretHitKind : byte { None, World, Enemy }

/// <summary>Why the host refused a claim on a seat.</summary>
internal enum TurretClaimReason : byte
{
    Accepted,
    NotUnlocked,
    NotSpawned,
    OperatorDead,
    Occupied,
    NoConsole,
    OutOfReach,
    /// <summary>The claim named a side the host does not know.</summary>
    InvalidSide
}

/// <summary>
/// Values start at 1 so a zero byte is never a valid operation.
/// </summary>
internal enum TurretOperatorOp : byte { Claim = 1, Release = 2, Select = 3 }

/// <summary>
/// Ship-side facts the host checks before granting a seat or a shot.
/// </summary>
internal struct TurretShipFacts
{
    public int Level;
    public bool Spawned;
    public bool PowerOnline;
    public bool Emergency;
    public bool InShipPhase;
}

/// <summary>
/// Accepted is the only value that lets a shot go through.
/// </summary>
public enum ShipTurretShotReason : byte
{
    Accepted,
    /// <summary>The caller holds no claim, for whatever reason.</summary>
    NotOperator,
    NotUnlocked,
    NotSpawned,
    /// <summary>The operator's body is dead or has gone away.</summary>
    OperatorDead,
    NoConsole,
    OutOfReach,
    InOrbit,
    PowerOffline,
    EmergencyProtocol,
    CoolingDown,
    /// <summary>The operator is at the console but has not chosen a side.</summary>
    SideNotSelected
}

/// <summary>
/// Facts about the sender used for reach and alive checks.
/// </summary>
internal struct TurretSenderFacts
{
    public bool Alive;
    public bool HasConsole;
    public float ConsoleDistance;
}

internal struct TurretSettings
{
    public float CooldownSeconds;
    /// <summary>
    /// Distance in metres the operator may be from the console.
    /// </summary>
    public float ReachMetres;
}

internal interface ITurretMountRig
{
    bool IsAlive { get; }
    void Destroy();
}

internal interface ITurretMuzzle
{
    /// <summary>
    /// Returns false when the side has no usable muzzle ray.
    /// </summary>
    bool TryGetRay(TurretSide side, float yawDeg, float pitchDeg, out Vector3 origin, out Vector3 direction);
}

/// <summary>
/// Each read returns false when the message has too few bytes left.
/// </summary>
internal interface ITurretWireReader
{
    bool TryReadByte(out byte value);
    bool TryReadULong(out ulong value);
    bool TryReadFloat(out float value);
}

/// <summary>
/// Write order must match the read order on the other end.
/// </summary>
internal interface ITurretWireWriter
{
    void WriteByte(byte value);
    void WriteULong(ulong value);
    void WriteFloat(float value);
}
