/*
 * Publishes the terminal's moon routes as a shared route catalog for other modules.
 * EnsureRegistered registers a provider under a capability key. The provider rebuilds the catalog
 * on every request from the live Terminal, walking each constellation's routes and keeping one
 * entry per route index. HasAnyActiveMarker uses the same build to test a route marker against
 * every listed route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelviVia.Core;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Modules;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class RouteCatalogPublisher
    {
        /// <summary>
        /// Set from the registry's result, so a failed registration is tried again on the next
        /// call.
        /// </summary>
        private static bool _registered;

        internal static void EnsureRegistered()
        {
            if (_registered)
            {
                return;
            }
            _registered = ModuleCapabilityRegistry.Register("zenririx.terminal.route_catalog", new Provider());
        }

        internal static IReadOnlyList<TelviVia.Core.RouteFeatureInfo> BuildCatalog()
        {
            // The scene is searched on every build; with no terminal loaded, the catalog is empty.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null)
            {
                return Array.Empty<TelviVia.Core.RouteFeatureInfo>();
            }
            var routes = new List<TelviVia.Core.RouteFeatureInfo>();
            foreach (var constellation in MoonDataProvider.BuildConstellations(terminal, out _, false))
            {
                if (constellation?.Routes == null)
                {
                    continue;
                }
                foreach (var route in constellation.Routes)
                {
                    if (route?.Level == null)
                    {
                        continue;
                    }
                    // Routes in the leftover constellation group are published with an empty
                    // constellation name. Null constellations, route lists, routes and levels are
                    // skipped.
                    routes.Add(new TelviVia.Core.RouteFeatureInfo(
                        route.RouteIndex,
                        route.Level.levelID,
                        route.DisplayName,
                        constellation.Key,
                        constellation.IsLeftover ? string.Empty : constellation.Name,
                        MoonDataProvider.IsCompanyMoon(route.Level),
                        MoonDataProvider.HasFacility(route.Level)));
                }
            }
            // A route index listed under several constellations keeps its first-seen entry, and
            // the result is sorted by index.
            return routes
                .GroupBy(route => route.RouteIndex)
                .Select(group => group.First())
                .OrderBy(route => route.RouteIndex)
                .ToArray();
        }

        internal static bool HasAnyActiveMarker(string markerId)
        {
            // A full catalog is built on each call, so every check repeats the scene search and
            // the constellation walk.
            IReadOnlyList<TelviVia.Core.RouteFeatureInfo> catalog = BuildCatalog();
            for (int i = 0; i < catalog.Count; i++)
            {
                if (RouteMarkers.IsActive(markerId, catalog[i].RouteIndex))
                {
                    return true;
                }
            }
            return false;
        }

        private sealed class Provider : IRouteCatalogProvider
        {
            public IReadOnlyList<TelviVia.Core.RouteFeatureInfo> GetRouteCatalog()
            {
                return BuildCatalog();
            }
        }
    }
}
