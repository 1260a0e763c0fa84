/*
 * Decides whether a moon route is open by passing the count of fulfilled quotas to the shared
 * quota gate; the count is clamped at zero, and is zero when no TimeOfDay exists.
 */
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class QuotaMoonRouteGate
    {
        internal static bool IsUnlocked(string moonName)
        {
            int fulfilledQuota = TimeOfDay.Instance != null
                ? System.Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota)
                : 0;
            return QuotaUnlockGates.IsFeatureUnlocked("moon", moonName, fulfilledQuota);
        }
    }
}
