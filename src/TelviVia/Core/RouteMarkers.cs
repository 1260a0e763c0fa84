using System;
using ZENRIRIXCore.Modules;

namespace TelviVia.Core;

/// <summary>
/// Answers whether a marker (e.g. "lucky8", drawn as a terminal icon) is on a route. Markers are
/// set by whichever module owns them, which finds the routes through the route catalog and
/// answers here through the capability registry; with no such module loaded no route is marked.
/// </summary>
internal static class RouteMarkers
{
    internal const string CapabilityId = "zenririx.terminal.route_markers";

    internal static bool IsActive(string markerId, int routeIndex)
    {
        if (string.IsNullOrWhiteSpace(markerId) || routeIndex < 0) return false;
        if (!ModuleCapabilityRegistry.TryGet(CapabilityId, out IRouteMarkerSource source) || source == null) return false;
        try
        {
            return source.IsActive(markerId, routeIndex);
        }
        catch (Exception)
        {
            // A failing marker owner must not break the terminal page that asked.
            return false;
        }
    }
}

/// <summary>What a marker-owning module registers under RouteMarkers.CapabilityId.</summary>
internal interface IRouteMarkerSource
{
    bool IsActive(string markerId, int routeIndex);
}
