// Own missing type, written from its callers (ShipSystemsController.5.2, ConstellationsModBridge): the rules of the host's "Fuel Only Travel" setting.
namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Pure rules for the host setting under which routing the ship costs fuel but no credits
    /// (config "Fuel Pricing / Fuel Only Travel"). Kept free of game state so the controller,
    /// the constellation bridge and the terminal all decide it the same way.
    /// </summary>
    internal static class FuelOnlyTravelPolicy
    {
        /// <summary>
        /// The setting needs the fuel system: with General Enabled or Fuel Enabled off it does
        /// nothing, because a free route would then cost nothing at all.
        /// </summary>
        internal static bool IsActive(bool fuelSystemEnabled, bool hostFuelOnlyTravelSetting)
        {
            return fuelSystemEnabled && hostFuelOnlyTravelSetting;
        }

        /// <summary>
        /// The credits a route or constellation costs: nothing while fuel-only travel is active,
        /// otherwise its listed price unchanged.
        /// </summary>
        internal static int EffectiveRouteCredits(int price, bool fuelOnlyTravelActive)
        {
            return fuelOnlyTravelActive ? 0 : price;
        }
    }
}
