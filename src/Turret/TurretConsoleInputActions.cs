namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// The plug-in creates the one instance in Awake. The console declares no rebindable keys of
/// its own: interact reads the vanilla Interact binding (TurretConsoleInteractKey), and aim,
/// fire, side switch and leave are read by TurretConsole from the vanilla actions and devices,
/// so the instance carries no actions.
/// </summary>
internal sealed class TurretConsoleInputActions
{
    internal static TurretConsoleInputActions Instance { get; set; }
}
