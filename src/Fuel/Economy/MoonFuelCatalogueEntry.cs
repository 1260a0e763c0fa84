using System.Collections.Generic;
using BepInEx.Configuration;

namespace TelviVia.ShipSystems.Fuel.Economy;

/// <summary>One authored moon, the config row exposing it, and the fuel price derived for that moon.</summary>
internal sealed class MoonFuelCatalogueEntry
{

    /// <summary>Further names the moon is filed under.</summary>
    internal List<string> Aliases { get; }

    internal MoonFuelCatalogueEntry(string displayName, string lookupKey, string configKey,
        float generatedDefault, ConfigEntry<float> binding)
    {
        // Aliases starts empty; callers fill it after construction.
        DisplayName = displayName;
        LookupKey = lookupKey;
        ConfigKey = configKey;
        GeneratedDefault = generatedDefault;
        Binding = binding;
        Aliases = new List<string>();
    }

    /// <summary>The moon's authored name.</summary>
    internal string DisplayName { get; }

    /// <summary>The key the moon is looked up by.</summary>
    internal string LookupKey { get; }

    /// <summary>The key this moon has in the config file.</summary>
    internal string ConfigKey { get; }

    /// <summary>The generated default price for this moon.</summary>
    internal float GeneratedDefault { get; }

    /// <summary>The live config row; `null` when no row is bound.</summary>
    internal ConfigEntry<float> Binding { get; }

    /// <summary>The price ship fuel currently costs at this moon: the config value, else the generated default.</summary>
    internal float Value => Binding == null ? GeneratedDefault : Binding.Value;

    /// <summary>True when the file holds a price that differs from the generated default.</summary>
    internal bool IsOverridden =>
        Binding != null && MoonFuelPriceResolver.IsOverridden(Binding.Value, GeneratedDefault);

    /// <summary>True when this moon is the company's own moon.</summary>
    internal bool IsCompanyMoon { get; set; }

    /// <summary>The moon's constellation name, or `""` when unknown.</summary>
    internal string ConstellationName { get; set; } = string.Empty;

    /// <summary>The moon's risk tier name, or `""` when unknown.</summary>
    internal string RiskTier { get; set; } = string.Empty;

}
