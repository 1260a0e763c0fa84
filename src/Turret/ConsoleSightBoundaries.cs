/*
 * Declares byte-backed ink colours and modes for the console sight.
 */
namespace TelviVia.ShipSystems.Turret;

internal enum TurretConsoleSightInk : byte { Green, Dim, Amber, Red }
internal enum TurretConsoleSightMode : byte { Idle, Operating, InUse, Offline }
