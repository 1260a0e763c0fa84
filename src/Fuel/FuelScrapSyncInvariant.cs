using System;

namespace TelviVia.ShipSystems.Fuel
{
    // Substitutes an empty array for a missing one.
    internal static class FuelScrapSyncInvariant
    {
        internal static T[] EnsureArray<T>(T[] values)
        {
            // A null array turns into a shared empty array, so callers can loop over the result
            // without a null check.
            return values ?? Array.Empty<T>();
        }
    }
}
