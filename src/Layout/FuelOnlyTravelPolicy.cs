using System;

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

        /// <summary>
        /// The credit total the server accepts for a route: while active, a requested total is
        /// never above the host's own credits (a route is free, so nothing may be gained) and never
        /// negative; otherwise the request passes unchanged.
        /// </summary>
        internal static int ServerAcceptedCredits(int requestedTotal, int hostCredits, bool fuelOnlyTravelActive)
        {
            if (!fuelOnlyTravelActive)
            {
                return requestedTotal;
            }

            return Math.Max(0, Math.Min(requestedTotal, hostCredits));
        }

        /// <summary>A route's confirm node names the level it routes to.</summary>
        internal static bool IsRouteConfirm(int buyRerouteToMoon)
        {
            return buyRerouteToMoon >= 0;
        }

        /// <summary>Both route pages: the question (-2) and the confirm (a level id).</summary>
        internal static bool IsRouteNode(int buyRerouteToMoon)
        {
            return buyRerouteToMoon == -2 || IsRouteConfirm(buyRerouteToMoon);
        }

        /// <summary>
        /// Zeroes a credit value for the length of one call while active; returns what
        /// RestoreAfterCall puts back (0: nothing was changed).
        /// </summary>
        internal static int ZeroForCall(ref int credits, bool fuelOnlyTravelActive)
        {
            if (!fuelOnlyTravelActive || credits == 0)
            {
                return 0;
            }

            int saved = credits;
            credits = 0;
            return saved;
        }

        internal static void RestoreAfterCall(ref int credits, int saved)
        {
            if (saved != 0)
            {
                credits = saved;
            }
        }
    }
}
