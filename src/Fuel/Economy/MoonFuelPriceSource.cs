/*
 * Names six sources that a moon's fuel price can come from.
 */
namespace TelviVia.ShipSystems.Fuel.Economy;

internal enum MoonFuelPriceSource
{
    CompanyMoon,
    MoonOverride,
    Blacklisted,
    EmergencyMoon,
    ConstellationOverride,
    TierDefault
}
