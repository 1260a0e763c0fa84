/*
 * Decides whether a store item is unlocked. It passes QuotaUnlockGates the number of fulfilled
 * quotas, floored at zero, or zero when there is no TimeOfDay instance.
 */
using System;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.Store
{
    internal static class QuotaStoreItemGate
    {
        internal static bool IsUnlocked(string itemName)
        {
            int quotasMet = TimeOfDay.Instance != null
                ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota)
                : 0;
            return QuotaUnlockGates.IsFeatureUnlocked("store_item", itemName, quotasMet);
        }
    }
}
