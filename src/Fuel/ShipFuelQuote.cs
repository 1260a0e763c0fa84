/*
 * Immutable value types for a fuel price quote and a route request. Both turn null strings into
 * empty strings. The quote derives its total cost and remaining fuel from the values passed in,
 * and the request builds its constellation key and route key from normalized names.
 */
using System;

namespace TelviVia.ShipSystems.Fuel
{
    public readonly struct ShipFuelQuote
    {
        public readonly bool FuelSystemAvailable;

        public readonly bool IsAffordable;

        public readonly bool IsCurrentConstellation;

        public readonly float FuelAvailable;

        public readonly float FuelCapacity;

        /// <summary>
        /// Stored only. It is not subtracted in FuelAfterRoute.
        /// </summary>
        public readonly float ReservedFuel;

        public readonly float EntryFuelCost;

        public readonly float MoonFuelCost;

        public readonly float TotalFuelCost;

        /// <summary>
        /// Can be negative when the route costs more than the fuel available.
        /// </summary>
        public readonly float FuelAfterRoute;

        public readonly string RouteKey;

        public readonly string ConstellationKey;

        public readonly string ConstellationName;

        public readonly string DenialText;

        internal ShipFuelQuote(
            bool fuelSystemAvailable,
            bool isAffordable,
            bool isCurrentConstellation,
            float fuelAvailable,
            float fuelCapacity,
            float reservedFuel,
            float entryFuelCost,
            float moonFuelCost,
            string routeKey,
            string constellationKey,
            string constellationName,
            string denialText)
        {
            FuelSystemAvailable = fuelSystemAvailable;
            IsAffordable = isAffordable;
            IsCurrentConstellation = isCurrentConstellation;
            FuelAvailable = fuelAvailable;
            FuelCapacity = fuelCapacity;
            ReservedFuel = reservedFuel;
            EntryFuelCost = entryFuelCost;
            MoonFuelCost = moonFuelCost;
            // For example, with 50 available, an entry cost of 14 and a moon cost of 12, the total
            // is 26 and 24 remains.
            TotalFuelCost = entryFuelCost + moonFuelCost;
            FuelAfterRoute = fuelAvailable - TotalFuelCost;
            RouteKey = routeKey ?? string.Empty;
            ConstellationKey = constellationKey ?? string.Empty;
            ConstellationName = constellationName ?? string.Empty;
            DenialText = denialText ?? string.Empty;
        }
    }

    internal readonly struct ShipFuelRouteRequest
    {
        internal readonly int RouteIndex;
        internal readonly int LevelId;
        internal readonly string MoonName;
        internal readonly string RiskTier;
        internal readonly string ConstellationKey;
        internal readonly string ConstellationName;
        internal readonly bool IsCompanyMoon;

        internal ShipFuelRouteRequest(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon)
        {
            RouteIndex = routeIndex;
            LevelId = levelId;
            MoonName = moonName ?? string.Empty;
            RiskTier = riskTier ?? string.Empty;
            // The key is always normalized. A blank display name falls back to that key, and any
            // other name is trimmed.
            ConstellationKey = ShipFuelConfig.NormalizeKey(constellationKey);
            ConstellationName = string.IsNullOrWhiteSpace(constellationName)
                ? ConstellationKey
                : constellationName.Trim();
            IsCompanyMoon = isCompanyMoon;
        }

        internal string RouteKey
        {
            get
            {
                // For example, route 3, level 5 and moon "Alpha 2" give "3:5:alpha2".
                return RouteIndex + ":" + LevelId + ":" + ShipFuelConfig.NormalizeKey(MoonName);
            }
        }
    }
}
