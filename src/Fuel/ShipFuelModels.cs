/*
 * Immutable value types for fuel routing: ShipFuelQuote holds the fuel figures and outcome of a
 * priced route, and ShipFuelRouteRequest describes the route being priced. Both constructors turn
 * null strings into empty ones. The quote works out its total and remaining fuel instead of taking
 * them as arguments.
 */
namespace TelviVia.ShipSystems.Fuel
{
    public readonly struct ShipFuelQuote
    {
        public readonly bool FuelSystemAvailable;
        public readonly bool IsAffordable;
        public readonly bool IsCurrentConstellation;
        public readonly float FuelAvailable;
        public readonly float FuelCapacity;
        public readonly float ReservedFuel;
        public readonly float EntryFuelCost;
        public readonly float MoonFuelCost;
        public readonly float TotalFuelCost;
        public readonly float FuelAfterRoute;
        public readonly string RouteKey;
        public readonly string ConstellationKey;
        public readonly string ConstellationName;
        public readonly string DenialText;

        /// <summary>
        /// Example: entry cost 14, moon cost 12 and 30 fuel available give a total of 26 and 4 fuel
        /// left after the route. FuelAfterRoute can go negative, and IsAffordable is stored exactly
        /// as passed, not computed here.
        /// </summary>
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

        /// <summary>
        /// The constellation key is normalised; a blank name falls back to that key, so " Outer
        /// Belt " with a null name gives "outerbelt" for both.
        /// </summary>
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
            ConstellationKey = ShipFuelConfig.NormalizeKey(constellationKey);
            ConstellationName = string.IsNullOrWhiteSpace(constellationName) ? ConstellationKey : constellationName.Trim();
            IsCompanyMoon = isCompanyMoon;
        }

        /// <summary>
        /// Joins the route index, level id and normalised moon name: index 3, id 12 and moon "Red
        /// Rock" give "3:12:redrock".
        /// </summary>
        internal string RouteKey => $"{RouteIndex}:{LevelId}:{ShipFuelConfig.NormalizeKey(MoonName)}";
    }
}
