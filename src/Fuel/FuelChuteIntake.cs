/*
 * Decides what a chute does with a deposited item. It waits when there is no item, the chute is
 * not ready, or the item value, fuel or capacity is non-finite, or the capacity is not positive.
 * It rejects items without a positive FuelValue, and rejects once fuel is within 0.001 of
 * capacity. For example, 99.9995 of 100 is rejected; otherwise it accepts and reports the item's
 * value.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class FuelChuteIntake
    {
        internal static FuelChuteDeposit Classify(
            GrabbableObject item,
            bool ready,
            float fuel,
            float capacity,
            out float value)
        {
            value = 0f;
            if (item == null || !ready) return FuelChuteDeposit.Wait;
            var loot = item.GetComponent<FuelLootItem>();
            if (loot != null) value = loot.FuelValue;
            if (float.IsNaN(value) || float.IsInfinity(value)) return FuelChuteDeposit.Wait;
            if (value <= 0f) return FuelChuteDeposit.RejectItem;
            if (float.IsNaN(fuel) || float.IsNaN(capacity) ||
                float.IsInfinity(fuel) || float.IsInfinity(capacity) ||
                capacity <= 0f)
            {
                return FuelChuteDeposit.Wait;
            }
            return fuel >= capacity - 0.001f
                ? FuelChuteDeposit.RejectItem
                : FuelChuteDeposit.AcceptFuel;
        }
    }
}
