/*
 * Names the ten terminal menu pages, with Moons first.
 */
namespace TelviVia.ShipSystems.ShipTerminal;

internal enum TerminalMenuPage
{
    Moons,
    ShipUpgrades,
    Store,
    Contracts,
    Bestiary,
    Storage,
    Scan,
    ViewMonitor,
    Logs,
    Other
}
