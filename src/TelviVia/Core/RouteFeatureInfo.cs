namespace TelviVia.Core;

/// <summary>
/// One routable moon as other modules see it, keyed by its route index in the terminal's
/// route list. Immutable, since it is handed out through the capability registry.
/// </summary>
public sealed class RouteFeatureInfo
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

    public int RouteIndex { get; }
    public int LevelId { get; }
    public string DisplayName { get; }
    public string ConstellationKey { get; }
    public string ConstellationName { get; }
    public bool IsCompanyMoon { get; }
    public bool HasFacility { get; }
}
