// Own missing type, written from its caller (RouteCatalogPublisher): one route of the published route catalog.
namespace TelviVia.Core;

/// <summary>
/// One routable moon as other modules see it, keyed by its route index in the terminal's
/// route list. Immutable, since it is handed out through the capability registry.
/// </summary>
internal sealed class RouteFeatureInfo
{
    internal RouteFeatureInfo(int routeIndex, int levelId, string displayName, string constellationKey,
        string constellationName, bool isCompanyMoon, bool hasFacility)
    {
        RouteIndex = routeIndex;
        LevelId = levelId;
        DisplayName = displayName ?? string.Empty;
        ConstellationKey = constellationKey ?? string.Empty;
        // Empty for a route outside any named constellation.
        ConstellationName = constellationName ?? string.Empty;
        IsCompanyMoon = isCompanyMoon;
        HasFacility = hasFacility;
    }

    internal int RouteIndex { get; }
    internal int LevelId { get; }
    internal string DisplayName { get; }
    internal string ConstellationKey { get; }
    internal string ConstellationName { get; }
    internal bool IsCompanyMoon { get; }
    internal bool HasFacility { get; }
}
