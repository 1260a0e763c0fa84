using System;
using UnityEngine;
using TelviVia.ShipSystems.Layout;
using Quaternion = UnityEngine.Quaternion;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Turret;

/// <summary>Teardown reasons a console can report.</summary>
internal enum TurretConsoleExit : byte
{
    None,
    /// <summary>The operator walked off with Esc.</summary>
    Quit,
    /// <summary>The host refused the claim.</summary>
    Refused,
    /// <summary>The claim request could not be sent at all.</summary>
    ClaimFailed,
    /// <summary>The host never answered within the timeout.</summary>
    ClaimTimedOut,
    /// <summary>The host sent a release not asked for.</summary>
    HostReleased,
    /// <summary>The operator's body died under them.</summary>
    Died,
    /// <summary>The ship began its warp while they were seated.</summary>
    ShipLeaving,
    /// <summary>A new round reset the ship.</summary>
    RoundReset,
    /// <summary>The ship was unloaded or despawned under them.</summary>
    Despawned,
    /// <summary>The console was dropped while they were seated.</summary>
    Cancelled
}

/// <summary>
/// Claiming is the wait for the host's answer to a claim.
/// </summary>
internal enum TurretConsoleFocusState : byte { Idle, Claiming, Operating }

internal enum TurretConsoleBlock : byte
{
    None,
    NotInstalled,
    InUse,
    InOrbit,
    NoPower,
    Emergency,
    Offline
}

/// <summary>
/// Adopt takes a default pose; Follow keeps tracking it.
/// </summary>
internal enum TurretConsoleDefaultFollow
{
    Unchanged,
    Adopt,
    Follow
}

internal enum TurretConsolePoseSource
{
    Default,
    Saved
}

internal struct TurretConsoleBodyState
{
    internal bool ArmsEnabled;
    /// <summary>
    /// Saved shadow modes so the body can be restored after seating.
    /// </summary>
    internal int BodyShadow;
    internal int Lod1Shadow;
    internal int Lod2Shadow;
}

/// <summary>The ship layout as last seen by the console.</summary>
internal struct TurretConsoleLayoutWatch
{
    internal bool Seen;
    internal ShipLayoutType Layout;
    /// <summary>
    /// Armed and EdgeFixedTime mark a layout change waiting to be handled.
    /// </summary>
    internal bool Armed;
    internal float EdgeFixedTime;
}

/// <summary>Whether the console should be spawned or despawned.</summary>
internal enum TurretConsoleSpawnAction
{
    None,
    Spawn,
    Despawn
}
