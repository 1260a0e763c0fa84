namespace TelviVia.ShipSystems.Turret;

// Why focus on the console ended.
internal enum TurretConsoleExit : byte
{
    /// <summary>
    /// No exit; also the result of ResolveAbort when nothing aborts.
    /// </summary>
    None,
    Refused,
    ClaimFailed,
    ClaimTimedOut,
    Died,
    ShipLeaving,
    RoundReset,
    Quit,
    Cancelled,
    /// <summary>
    /// Control was lost after operating began.
    /// </summary>
    HostReleased,
}
