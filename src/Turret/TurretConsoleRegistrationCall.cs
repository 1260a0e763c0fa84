/*
 * Names a registration call to make; None, the default, means neither call.
 */
namespace TelviVia.ShipSystems.Turret;

internal enum TurretConsoleRegistrationCall { None, Register, Unregister }
