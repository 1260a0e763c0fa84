using System;

namespace TelviVia.ShipSystems.Fuel.Economy;

/// <summary>
/// Every input the fuel price rules need, gathered up front. Kept free of Unity and config access so the precedence the config file documents ("a per-moon value outranks both constellation fees and the configured tier table") can be asserted without a running game.
/// </summary>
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

/// <summary>
/// One fuel amount together with which rule produced it. The terminal needs the source as much as the number: a zero cost must read as FUEL FREE only when something actually exempted the moon.
/// </summary>
internal readonly struct MoonFuelPrice
{
    internal MoonFuelPrice(float cost, MoonFuelPriceSource source)
    {
        // Negative costs are clamped to 0 here, so every rule yields a non-negative amount.
        Cost = cost < 0f ? 0f : cost;
        Source = source;
    }

    internal float Cost { get; }

    internal MoonFuelPriceSource Source { get; }

    /// <summary>
    /// True when the value came from a rule that guarantees zero, as opposed to an operator who configured a genuine cost of zero through the price file.
    /// </summary>
    internal bool IsFuelExempt
    {
        get
        {
            // A zero from a per-moon override or an emergency cost is not exempt, so it shows as
            // an amount of 0 rather than FUEL FREE.
            return Source == MoonFuelPriceSource.CompanyMoon
                   || Source == MoonFuelPriceSource.Blacklisted;
        }
    }
}

/// <summary>
/// The full moon and entry precedence, in one place so the landing path, the terminal and the config generator cannot disagree about which number wins.
///
/// MOON   : company moon -> per-moon override -> blacklisted moon -> emergency moon -> constellation override / 4, rounded up -> tier default.
/// ENTRY  : company moon -> blacklisted moon -> constellation override -> Default Constellation Entry Fee.
///
/// Company and blacklisted moons always cost nothing; an emergency moon costs the configured emergency fuel cost.
/// </summary>
internal static class MoonFuelPriceResolver
{
    /// <summary>A moon in a constellation with an overridden entry fee costs this fraction of that fee, rounded up.</summary>
    internal const float ConstellationMoonCostFactor = 0.25f;

    internal static MoonFuelPrice ResolveMoonCost(in MoonFuelPriceInputs inputs)
    {
        if (inputs.IsCompanyMoon)
        {
            return new MoonFuelPrice(0f, MoonFuelPriceSource.CompanyMoon);
        }

        // The override sits above blacklist and emergency, so a blacklisted moon with an edited
        // price pays the edited price.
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
            // This rule applies only when the moon has no override and is neither blacklisted nor
            // an emergency moon.
            return new MoonFuelPrice(DeriveMoonCostFromEntryCost(inputs.ConstellationOverride), MoonFuelPriceSource.ConstellationOverride);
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

        // The untouched entry fee reports source TierDefault; entry pricing has no separate
        // default source.
        return new MoonFuelPrice(inputs.ConstellationEntryDefault, MoonFuelPriceSource.TierDefault);
    }

    internal static float DeriveMoonCostFromEntryCost(float entryCost)
    {
        if (entryCost <= 0f) return 0f;
        // Examples: 10 gives ceil(2.5) = 3, 1 gives 1, and 0 or any negative value gives 0.
        return (float)Math.Ceiling(entryCost * ConstellationMoonCostFactor);
    }

    /// <summary>
    /// A stored value counts as edited by the operator only when it differs from the generated default by more than 0.05.
    /// </summary>
    internal static bool IsOverridden(float current, float generatedDefault)
    {
        // Example: with a default of 20, a stored 20.04 is not overridden but 20.1 is. The
        // tolerance absorbs small float differences in a value read back from the file.
        return Math.Abs(current - generatedDefault) > 0.05f;
    }
}
