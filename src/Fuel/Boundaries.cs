/*
 * Declares the chute deposit outcomes and three fit levels for a fuel label.
 */
namespace TelviVia.ShipSystems.Fuel;

internal enum FuelChuteDeposit
{
    Wait,
    AcceptFuel,
    RejectItem
}

internal enum MoonsPlusFuelLabelFit
{
    Full,
    Compact,
    Omitted
}
