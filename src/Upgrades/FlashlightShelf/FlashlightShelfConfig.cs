/*
 * Binds one host-side boolean that FlashlightShelfEffect reads to decide whether missing shelf
 * flashlights get respawned. Until Bind runs, HostRefillEnabled reads as true.
 */
using BepInEx.Configuration;

namespace TelviVia.ShipSystems.Upgrades.FlashlightShelf;

// The only tunable FlashlightShelf behavior is host refill.
internal static class FlashlightShelfConfig
{
    private const string Section = "Ship Upgrades: Flashlight Shelf";
    private static ConfigEntry<bool>? _refill;

    internal static bool HostRefillEnabled => _refill?.Value ?? true;

    internal static void Bind(ConfigFile config)
    {
        // Each call replaces the cached entry, so the value comes from the most recently bound
        // config file.
        _refill = config.Bind(
            Section,
            "Refill",
            true,
            "Host: replace lost shelf flashlights while the refit is owned "
            + "and enabled; never replace flashlights carried by any player. "
            + "When false, missing slots stay empty after loading an owned shelf; "
            + "a new purchase still supplies four basic flashlights.");
    }
}
