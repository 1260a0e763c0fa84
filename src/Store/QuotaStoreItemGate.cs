using System;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.Store
{
    // Adapter between the ShipSystems store lists and ZENRIRIXCore's quota-unlock gates.
    internal static class QuotaStoreItemGate
    {
        /// <summary>
        /// Before TimeOfDay exists the quota count is 0, and a negative count is clamped to 0.
        /// </summary>
        internal static bool IsUnlocked(string itemName)
        {
            int quota = TimeOfDay.Instance != null ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota) : 0;
            return QuotaUnlockGates.IsFeatureUnlocked("store_item", itemName, quota);
        }
    }
}
