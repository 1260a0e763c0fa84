namespace TelviVia.ShipSystems.Upgrades.FuelEfficiency;

/// <summary>Adjusts the entry and moon fuel costs.</summary>
internal interface IFuelCostModifier
{
    /// <summary>
    /// Costs are passed by ref so several modifiers can stack.
    /// </summary>
    void ModifyFuelCosts(ref float entryCost, ref float moonCost);
}
