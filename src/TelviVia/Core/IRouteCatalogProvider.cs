using System.Collections.Generic;

namespace TelviVia.Core;

/// <summary>
/// Hands out the current route catalog, ordered by route index. Registered in the capability
/// registry so modules that mark routes can find them without referencing the terminal.
/// </summary>
public interface IRouteCatalogProvider
{
    IReadOnlyList<RouteFeatureInfo> GetRouteCatalog();
}
