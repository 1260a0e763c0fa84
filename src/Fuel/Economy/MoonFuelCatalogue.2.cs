/*
 * Builds a catalogue of the moons and constellations on the current route and answers fuel-price
 * questions from it. EnsureBuilt scans StartOfRound's level list under Gate and binds one BepInEx
 * config entry per new moon and per newly resolved constellation, keyed by a normalized name, then
 * saves the file if anything was added. The lookup methods read the same dictionaries under Gate,
 * so they find no moons until a build has run. BuildInputs gathers the moon override, the
 * constellation override, the blacklist, the emergency flag and the tier cost into a
 * MoonFuelPriceInputs, and MoonFuelPriceResolver turns that into the final price.
 */
using System;
using System.Collections.Generic;

using BepInEx.Configuration;

using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel.Economy;

// The detected moon list plus the price and blacklist switches the fuel pack reads for it.
//
// Every moon and constellation found on the route gets its own config entry, generated at
// launch and filled with the price it would have without one, so leaving an entry alone keeps
// the generated pricing. The launch-time pass saves the file whenever it added an entry.
internal static class MoonFuelCatalogue
{
    /// <summary>
    /// Config sections the generated keys go under; each key is the display name after
    /// MoonFuelConfigKeys.Sanitize.
    /// </summary>
    internal const string MoonPriceSection = "Fuel Moon Prices";
    internal const string ConstellationPriceSection = "Fuel Constellations";

    /// <summary>
    /// Guards Moons, Constellations and MoonOrder; the scan and the lookups both take it.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keyed by NormalizeLookup form, which keeps only letters and digits, lowercased, so "05
    /// Lovage" is stored under "05lovage".
    /// </summary>
    static readonly Dictionary<string, MoonFuelCatalogueEntry> Moons =
        new(StringComparer.Ordinal);
    static readonly Dictionary<string, MoonFuelCatalogueEntry> Constellations =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Route order of first detection; each moon is appended once because the Moons check comes
    /// first.
    /// </summary>
    static readonly List<MoonFuelCatalogueEntry> MoonOrder = new();

    /// <summary>
    /// The last raw blacklist string and its parsed tokens; the blacklist is parsed again only when
    /// the raw text changes.
    /// </summary>
    static string _blacklistRaw;
    static string[] _blacklistParsed = Array.Empty<string>();

    internal static IReadOnlyList<MoonFuelCatalogueEntry> DetectedMoons => MoonOrder;

    // Build the per-moon / per-constellation sections from StartOfRound's level list and save
    // the config file when anything was added.
    internal static void EnsureBuilt(string reason)
    {
        var config = ShipSystemsBootstrap.ConfigFile;
        // With no config file nothing is built, and moon lookups keep failing.
        if (config == null)
        {
            return;
        }

        try
        {
            lock (Gate)
            {
                // The save happens only when ScanLevels reports a new moon or constellation, so
                // later calls over the same route leave the file alone.
                if (ScanLevels(config))
                {
                    config.Save();
                    ShipSystemsBootstrap.Log?.LogInfo(
                        $"[ShipSystems.Fuel] Fuel price catalogue built from {MoonOrder.Count} moon(s) " +
                        $"and {Constellations.Count} constellation(s) ({reason}).");
                }
            }
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[ShipSystems.Fuel] Fuel price catalogue build failed ({reason}): " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    static bool ScanLevels(ConfigFile config)
    {
        var startOfRound = StartOfRound.Instance;
        // Before StartOfRound exists, or with an empty level list, the scan does nothing and
        // returns false.
        var levels = startOfRound != null ? startOfRound.levels : null;
        if (levels == null || levels.Length == 0)
        {
            return false;
        }

        var createdEntry = false;
        for (var routeIndex = 0; routeIndex < levels.Length; routeIndex++)
        {
            var level = levels[routeIndex];
            // Skipped levels still advance routeIndex, so it stays a valid index into levels for
            // the constellation lookup.
            if (level == null || string.IsNullOrWhiteSpace(level.PlanetName))
            {
                continue;
            }

            var displayName = level.PlanetName.Trim();
            // A name with no letters or digits normalizes to an empty key and is not catalogued.
            var lookupKey = MoonFuelConfigKeys.NormalizeLookup(displayName);
            if (lookupKey.Length == 0)
            {
                continue;
            }

            if (Moons.TryGetValue(lookupKey, out var existing))
            {
                // A known moon gets its constellation resolved again, so a name that could not
                // be matched earlier still gets a chance now the route data is whole.
                existing.ConstellationName = ResolveConstellationName(routeIndex, level, levels);
                if (!string.IsNullOrWhiteSpace(existing.ConstellationName))
                {
                    createdEntry |= EnsureConstellationEntry(config, existing.ConstellationName);
                }

                continue;
            }

            var isCompanyMoon = ShipFuelConfig.IsCompanyMoonName(displayName);
            var tierName = level.riskLevel ?? string.Empty;
            // The tier cost becomes the default the entry is bound with. If the file already holds
            // this key, Bind returns the stored value instead.
            var tierCost = ShipFuelConfig.GetMoonFuelCost(displayName, tierName, isCompanyMoon);
            var section = MoonFuelConfigKeys.Sanitize(displayName);

            // AcceptableValueRange keeps the configured price between 0 and 300.
            var entry = config.Bind(MoonPriceSection, section, tierCost, new ConfigDescription(
                $"Fuel spent landing on {displayName}. Generated at launch from the risk tier " +
                $"({DescribeTier(tierName)}) using 'Moon Prices by Risk', so leaving it alone keeps " +
                "the tier pricing. Editing it makes this moon's price explicit, which outranks Free " +
                "Travel Moons, the constellation price and the tier table. Entries for moons you " +
                "later uninstall are kept, not deleted, so re-installing the pack restores this value.",
                new AcceptableValueRange<float>(0f, 300f)));

            var moon = new MoonFuelCatalogueEntry(displayName, lookupKey, section, tierCost, entry)
            {
                RiskTier = tierName,
                IsCompanyMoon = isCompanyMoon
            };
            // The display name is always the first alias.
            moon.Aliases.Add(displayName);

            // A route-prefixed name such as "05 Lovage" also answers to the bare "Lovage", so a
            // price for one reaches the other.
            var strippedName = MoonFuelConfigKeys.StripRoutePrefix(displayName);
            if (!string.Equals(strippedName, displayName, StringComparison.Ordinal))
            {
                moon.Aliases.Add(strippedName);
            }

            moon.ConstellationName = ResolveConstellationName(routeIndex, level, levels);
            if (!string.IsNullOrWhiteSpace(moon.ConstellationName))
            {
                createdEntry |= EnsureConstellationEntry(config, moon.ConstellationName);
            }

            // Every newly catalogued moon sets createdEntry, even when its key already existed in
            // the file. As a result, the first scan that finds any moon always saves.
            Moons[lookupKey] = moon;
            MoonOrder.Add(moon);
            createdEntry = true;
        }

        return createdEntry;
    }

    static string ResolveConstellationName(
        int routeIndex,
        SelectableLevel level,
        SelectableLevel[] levels)
    {
        try
        {
            // Only the constellation name is used; the other resolved values are discarded.
            if (ShipFuelConstellationMap.TryResolveRoute(
                    routeIndex, level, levels, out _, out var constellationName, out _))
            {
                // A null name becomes empty, so callers test it with IsNullOrWhiteSpace.
                return constellationName ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            // A failed lookup is logged for that level only, and the moon is still catalogued
            // without a constellation.
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[ShipSystems.Fuel] Constellation lookup failed for '{level?.PlanetName}': {ex.Message}");
        }

        return string.Empty;
    }

    // Constellations are generated from their name alone: no risk tier belongs to a
    // constellation, so the default entry fee (or a pre-existing “Undetected Constellation
    // Entry Fees” override for it) is the only input. Assumes the caller holds Gate.
    static bool EnsureConstellationEntry(ConfigFile config, string constellationName)
    {
        var lookupKey = MoonFuelConfigKeys.NormalizeLookup(constellationName);
        // Several moons share one constellation, so it is bound only for the first moon that
        // resolves to it. Later calls return false.
        if (lookupKey.Length == 0 || Constellations.ContainsKey(lookupKey))
        {
            return false;
        }

        var cost = ShipFuelConfig.DefaultEntryCost;
        // The legacy name-to-fee map is looked up by the normalized key, and a negative value is
        // raised to 0.
        if (ShipFuelConfig.ParseFloatMap(ShipSystemsBootstrap.ConstellationEntryFuelCostByName?.Value)
                .TryGetValue(lookupKey, out var configured))
        {
            cost = Math.Max(0f, configured);
        }

        var section = MoonFuelConfigKeys.Sanitize(constellationName);
        var entry = config.Bind(ConstellationPriceSection, section, cost, new ConfigDescription(
            $"Fuel spent once when crossing into the {constellationName} constellation. Generated at " +
            "launch from 'Default Constellation Entry Fee' (or from an existing 'Undetected " +
            "Constellation Entry Fees' override for the same constellation). Editing it also sets the " +
            "per-moon price for every moon in the constellation that has no explicit price of its own, " +
            "at a quarter of this number, rounded up.",
            new AcceptableValueRange<float>(0f, 300f)));

        // The cost stored here is the generated default the entry was bound with.
        Constellations[lookupKey] = new MoonFuelCatalogueEntry(constellationName, lookupKey, section, cost, entry);
        return true;
    }

    static string DescribeTier(string riskTier)
    {
        // A blank tier appears as "unrated" in the entry description.
        return !string.IsNullOrWhiteSpace(riskTier) ? riskTier.Trim() : "unrated";
    }

    // ----- Lookup and resolution -------------------------------------------

    // Exact key first, then any moon whose normalized name contains or is contained by it.
    internal static bool TryGetMoon(string moonName, out MoonFuelCatalogueEntry entry)
    {
        entry = null;
        var lookupKey = MoonFuelConfigKeys.NormalizeLookup(moonName);
        if (lookupKey.Length == 0)
        {
            return false;
        }

        lock (Gate)
        {
            // An exact key match is tried before the slower containment scan.
            if (Moons.TryGetValue(lookupKey, out entry))
            {
                return true;
            }

            // The first containment match in dictionary order wins. For example, "Lovage" finds
            // "05lovage" because one contains the other.
            foreach (var candidate in Moons)
            {
                if (MoonFuelConfigKeys.NameMatches(candidate.Key, lookupKey))
                {
                    entry = candidate.Value;
                    return true;
                }
            }
        }

        return false;
    }

    internal static bool TryGetMoonOverride(string moonName, out float value)
    {
        value = 0f;
        // Only an edited entry counts as an override; an untouched generated price falls through
        // to the later rules in the resolver.
        if (!TryGetMoon(moonName, out var entry) || !entry.IsOverridden)
        {
            return false;
        }

        value = Math.Max(0f, entry.Value);
        return true;
    }

    // An edited generated section wins, with the legacy name list kept as a read-only fallback.
    internal static bool TryGetConstellationOverride(string constellationName, out float value)
    {
        value = 0f;
        var lookupKey = MoonFuelConfigKeys.NormalizeLookup(constellationName);
        if (lookupKey.Length == 0)
        {
            return false;
        }

        lock (Gate)
        {
            // An unedited generated entry falls through to the legacy map. That map was also the
            // source of its generated value, so the answer matches either way.
            if (Constellations.TryGetValue(lookupKey, out var entry) && entry.IsOverridden)
            {
                value = Math.Max(0f, entry.Value);
                return true;
            }
        }

        if (ShipFuelConfig.ParseFloatMap(ShipSystemsBootstrap.ConstellationEntryFuelCostByName?.Value)
                .TryGetValue(lookupKey, out var configured))
        {
            value = Math.Max(0f, configured);
            return true;
        }

        return false;
    }

    internal static bool IsBlacklisted(string moonName)
    {
        if (string.IsNullOrWhiteSpace(moonName))
        {
            return false;
        }

        // Matching goes through NameMatches, so a blacklist token "Lov" also matches "05 Lovage"
        // ("lov" is contained in "05lovage").
        var entries = GetBlacklistEntries();
        for (var index = 0; index < entries.Length; index++)
        {
            if (MoonFuelConfigKeys.NameMatches(moonName, entries[index]))
            {
                return true;
            }
        }

        return false;
    }

    static string[] GetBlacklistEntries()
    {
        var raw = ShipSystemsBootstrap.FuelBlacklistedMoons?.Value ?? string.Empty;
        // The first call always parses, because _blacklistRaw starts null and raw is at least
        // empty.
        if (string.Equals(raw, _blacklistRaw, StringComparison.Ordinal))
        {
            return _blacklistParsed;
        }

        var entries = new List<string>();
        // Blank and whitespace-only tokens are dropped, so "a, ,b" parses to two entries.
        foreach (var token in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = token.Trim();
            if (trimmed.Length > 0)
            {
                entries.Add(trimmed);
            }
        }

        _blacklistRaw = raw;
        _blacklistParsed = entries.ToArray();
        return _blacklistParsed;
    }

    // ----- Price resolution entry points ------------------------------------
    //
    // The inputs for the shared MoonFuelPriceResolver are assembled in one place, so every
    // caller gets the same answer for the same moon.

    internal static MoonFuelPriceInputs BuildInputs(
        string moonName,
        string riskTier,
        string constellationName,
        bool isCompanyMoon)
    {
        // When the caller passes no constellation, the one recorded in the catalogue for this moon
        // is used.
        if (string.IsNullOrWhiteSpace(constellationName) &&
            TryGetMoon(moonName, out var entry) &&
            !string.IsNullOrWhiteSpace(entry.ConstellationName))
        {
            constellationName = entry.ConstellationName;
        }

        var hasMoonOverride = TryGetMoonOverride(moonName, out var moonOverride);
        // An empty constellation name yields no constellation override.
        var hasConstellationOverride = TryGetConstellationOverride(constellationName, out var constellationOverride);
        return new MoonFuelPriceInputs(
            isCompanyMoon,
            IsBlacklisted(moonName),
            ShipFuelConfig.IsEmergencyMoon(moonName),
            Math.Max(0f, ShipSystemsBootstrap.EmergencyMoonFuelCost?.Value ?? 0f),
            hasMoonOverride,
            moonOverride,
            hasConstellationOverride,
            constellationOverride,
            ShipFuelConfig.DefaultEntryCost,
            ShipFuelConfig.GetMoonFuelCost(moonName, riskTier, isCompanyMoon));
    }

    internal static MoonFuelPrice ResolveMoonCost(
        string moonName,
        string riskTier,
        string constellationName,
        bool isCompanyMoon)
    {
        var inputs = BuildInputs(moonName, riskTier, constellationName, isCompanyMoon);
        return MoonFuelPriceResolver.ResolveMoonCost(in inputs);
    }

    internal static MoonFuelPrice ResolveEntryCost(
        string moonName,
        string constellationName,
        bool isCompanyMoon)
    {
        // The entry fee does not depend on the risk tier, so an empty tier is passed.
        var inputs = BuildInputs(moonName, string.Empty, constellationName, isCompanyMoon);
        return MoonFuelPriceResolver.ResolveEntryCost(in inputs);
    }

    // The landing price of one catalogue entry; a missing entry costs nothing.
    internal static MoonFuelPrice ResolveCatalogueCost(MoonFuelCatalogueEntry entry)
    {
        if (entry == null)
        {
            // A missing entry costs 0 under TierDefault, so it is not reported as fuel-exempt.
            return new MoonFuelPrice(0f, MoonFuelPriceSource.TierDefault);
        }

        var inputs = BuildInputs(entry.DisplayName, entry.RiskTier, entry.ConstellationName, entry.IsCompanyMoon);
        return MoonFuelPriceResolver.ResolveMoonCost(in inputs);
    }
}
