using System;

namespace TelviVia.ShipSystems.Fuel.Economy;

// The pieces one price decision needs, carried as a struct instead of a long argument list.
internal readonly struct MoonFuelPriceInputs
{
    internal MoonFuelPriceInputs(
        bool isCompanyMoon,
        bool isBlacklistedMoon,
        bool isEmergencyMoon,
        float emergencyMoonCost,
        bool hasMoonOverride,
        float moonOverride,
        bool hasConstellationOverride,
        float constellationOverride,
        float constellationEntryDefault,
        float tierMoonCost)
    {
        IsCompanyMoon = isCompanyMoon;
        IsBlacklistedMoon = isBlacklistedMoon;
        IsEmergencyMoon = isEmergencyMoon;
        EmergencyMoonCost = emergencyMoonCost;
        HasMoonOverride = hasMoonOverride;
        MoonOverride = moonOverride;
        HasConstellationOverride = hasConstellationOverride;
        ConstellationOverride = constellationOverride;
        ConstellationEntryDefault = constellationEntryDefault;
        TierMoonCost = tierMoonCost;
    }

    internal bool IsCompanyMoon { get; }
    internal bool IsBlacklistedMoon { get; }
    internal bool IsEmergencyMoon { get; }
    internal float EmergencyMoonCost { get; }
    internal bool HasMoonOverride { get; }
    internal float MoonOverride { get; }
    internal bool HasConstellationOverride { get; }
    internal float ConstellationOverride { get; }
    internal float ConstellationEntryDefault { get; }
    internal float TierMoonCost { get; }
}

// The resolved price of one quantity, so a caller can show the number and say where it came
// from without rebuilding the decision.
internal readonly struct MoonFuelPrice
{
    internal MoonFuelPrice(float cost, MoonFuelPriceSource source)
    {
        // Negative costs are clamped to zero so no price source can refund fuel.
        Cost = cost < 0f ? 0f : cost;
        Source = source;
    }

    internal float Cost { get; }
    internal MoonFuelPriceSource Source { get; }

    // True when this quantity costs no fuel at all, whatever the raw number says.
    internal bool IsFuelExempt =>
        Source == MoonFuelPriceSource.CompanyMoon || Source == MoonFuelPriceSource.Blacklisted;
}

// Precedence per quantity:
//   moon cost:  company (0) > per-moon override > blacklist (0) > emergency moon > per-constellation override > tier default
//   entry cost: company (0) > blacklist (0) > per-constellation override > default entry cost
//
// An explicit per-moon price beats the emergency-only fee. A per-constellation override sets
// the landing price of its moons at a quarter of the entry fee, rounded up.
internal static class MoonFuelPriceResolver
{
    // Share of a constellation's entry fee charged for landing on one of its moons.
    internal const float ConstellationMoonCostFactor = 0.25f;

    internal static MoonFuelPrice ResolveMoonCost(in MoonFuelPriceInputs inputs)
    {
        if (inputs.IsCompanyMoon)
        {
            return new MoonFuelPrice(0f, MoonFuelPriceSource.CompanyMoon);
        }

        // The per-moon override is checked before the blacklist, so an edited price charges even a
        // blacklisted moon.
        if (inputs.HasMoonOverride)
        {
            return new MoonFuelPrice(inputs.MoonOverride, MoonFuelPriceSource.MoonOverride);
        }

        if (inputs.IsBlacklistedMoon)
        {
            return new MoonFuelPrice(0f, MoonFuelPriceSource.Blacklisted);
        }

        if (inputs.IsEmergencyMoon)
        {
            return new MoonFuelPrice(inputs.EmergencyMoonCost, MoonFuelPriceSource.EmergencyMoon);
        }

        if (inputs.HasConstellationOverride)
        {
            return new MoonFuelPrice(
                DeriveMoonCostFromEntryCost(inputs.ConstellationOverride),
                MoonFuelPriceSource.ConstellationOverride);
        }

        return new MoonFuelPrice(inputs.TierMoonCost, MoonFuelPriceSource.TierDefault);
    }

    internal static MoonFuelPrice ResolveEntryCost(in MoonFuelPriceInputs inputs)
    {
        if (inputs.IsCompanyMoon)
        {
            return new MoonFuelPrice(0f, MoonFuelPriceSource.CompanyMoon);
        }

        if (inputs.IsBlacklistedMoon)
        {
            return new MoonFuelPrice(0f, MoonFuelPriceSource.Blacklisted);
        }

        if (inputs.HasConstellationOverride)
        {
            return new MoonFuelPrice(inputs.ConstellationOverride, MoonFuelPriceSource.ConstellationOverride);
        }

        // Without an override the crossing uses the default entry fee.
        return new MoonFuelPrice(inputs.ConstellationEntryDefault, MoonFuelPriceSource.TierDefault);
    }

    // A moon's landing price derived from its constellation's entry price: a quarter of it,
    // rounded up. So a 40 fee and a 4 fee give 10 and 1. Any positive entry fee costs at least
    // one unit of fuel, and a zero fee stays free, so the rounding never turns a configured
    // zero into a charge.
    internal static float DeriveMoonCostFromEntryCost(float entryCost)
    {
        if (entryCost <= 0f)
        {
            return 0f;
        }

        // Ceiling on the float product: an entry fee of 41 gives 10.25, charged as 11.
        return (float)Math.Ceiling(entryCost * MoonFuelPriceResolver.ConstellationMoonCostFactor);
    }

    // A generated entry counts as edited once it differs from its generated default by more
    // than 0.05.
    internal static bool IsOverridden(float current, float generatedDefault)
    {
        // The 0.05 tolerance absorbs float rounding of values read back from the config file.
        return Math.Abs(current - generatedDefault) > 0.05f;
    }

}
