/*
 * Bundles the battery's charge, capacity and six status flags into one immutable value; the
 * constructor sets each field once from its matching argument, and nothing here checks or clamps
 * the values.
 */
namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// A read-only view of the ship battery's state at one moment.
    /// </summary>
    internal readonly struct ShipPowerSnapshot
    {
        /// <summary>
        /// Power and Capacity are stored as given and no ratio is computed here; a reader wanting a
        /// fraction divides them, so 50 of 200 gives 0.25.
        /// </summary>
        internal readonly float Power;
        internal readonly float Capacity;
        internal readonly bool Online;
        internal readonly bool Broken;
        internal readonly bool RestoreObjective;
        internal readonly bool UsesSpareBattery;
        internal readonly bool FreeRepair;
        internal readonly bool ShockSpent;

        internal ShipPowerSnapshot(float power, float capacity, bool online, bool broken,
                                   bool restoreObjective, bool usesSpareBattery, bool freeRepair,
                                   bool shockSpent)
        {
            Power = power;
            Capacity = capacity;
            Online = online;
            Broken = broken;
            RestoreObjective = restoreObjective;
            UsesSpareBattery = usesSpareBattery;
            FreeRepair = freeRepair;
            ShockSpent = shockSpent;
        }
    }
}
