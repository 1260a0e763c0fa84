/*
 * Immutable reading of ship power, set once through the constructor: a power amount and a
 * capacity, plus six flags covering online, broken, restore objective, spare battery, free repair
 * and shock spent.
 */
namespace TelviVia.ShipSystems.Layout;

internal readonly struct ShipPowerSnapshot
{
    internal readonly float Power;
    internal readonly float Capacity;
    internal readonly bool Online;
    internal readonly bool Broken;
    internal readonly bool RestoreObjective;
    internal readonly bool UsesSpareBattery;
    internal readonly bool FreeRepair;
    internal readonly bool ShockSpent;

    /// <summary>
    /// Arguments are stored in order into the fields with no clamping or checks, so a power above
    /// capacity, or a negative value, passes through unchanged.
    /// </summary>
    internal ShipPowerSnapshot(float power, float capacity, bool online, bool broken, bool restoreObjective, bool usesSpareBattery, bool freeRepair, bool shockSpent)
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
