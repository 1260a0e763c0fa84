/*
 * Builds and queries a catalogue of fuel prices stored in the config file. EnsureBuilt takes the
 * Gate lock and scans the live level list. It binds one float entry under the moon section for
 * each newly seen moon, and one under the constellation section for each newly seen constellation.
 * It saves the file only when that scan added something. The lookups normalise names with
 * NormalizeLookup and read the same dictionaries under the lock. BuildInputs gathers overrides,
 * blacklist, emergency flag and tier cost into a MoonFuelPriceInputs, which MoonFuelPriceResolver
 * turns into a price and its source. Until a build has catalogued a moon, TryGetMoon finds
 * nothing, so constellation overrides can only come from the undetected-fee setting.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel.Economy;

/// <summary>
/// One generated fuel-price entry per in-game moon, built from the loaded level list at launch. Per-moon values outrank constellation fees and the configured tier table. The build is additive and saves only when it actually added something -- entries for moons you later uninstall are never trimmed. The value is fuel, can be 0 for a company moon, and can be quarter-priced from a constellation override, so the resolution rules below are fuel-specific.
/// </summary>
internal static class MoonFuelCatalogue
{
    /// <summary>
    /// These are the config section names the entries are bound under. Changing them binds fresh
    /// entries in a new section, so values users already saved under the old name stop being read.
    /// </summary>
    internal const string MoonPriceSection = "Fuel Moon Prices";
    internal const string ConstellationPriceSection = "Fuel Constellations";

    /// <summary>
    /// Serialises scans and lookups of Moons, Constellations and MoonOrder, so a build running
    /// alongside a lookup cannot be read half-finished.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Keyed by Normalize(display name).</summary>
    private static readonly Dictionary<string, MoonFuelCatalogueEntry> Moons = new(StringComparer.Ordinal);

    /// <summary>Keyed by Normalize(constellation name).</summary>
    private static readonly Dictionary<string, MoonFuelCatalogueEntry> Constellations = new(StringComparer.Ordinal);

    /// <summary>
    /// Moons in the order they were first seen in the level list. Levels whose names normalise to
    /// the same key appear only once.
    /// </summary>
    private static readonly List<MoonFuelCatalogueEntry> MoonOrder = [];

    /// <summary>
    /// The comma-separated blacklisted-moons setting, split once and re-split only when its raw value changes. Blank entries are skipped.
    /// </summary>
    private static string[] _blacklistParsed = [];
    /// <summary>
    /// Starts as null, which never equals the coalesced raw string, so the first
    /// GetBlacklistEntries call always parses, even for an empty setting.
    /// </summary>
    private static string _blacklistRaw;

    /// <summary>
    /// Returns the live list rather than a copy, so it grows when a later build adds moons.
    /// </summary>
    internal static IReadOnlyList<MoonFuelCatalogueEntry> DetectedMoons => MoonOrder;

    /// <summary>
    /// Idempotent; safe to call from Awake and again from StartOfRound.Awake once the level list exists. Every call that adds at least one entry writes the config file once.
    /// </summary>
    internal static void EnsureBuilt(string reason)
    {
        ConfigFile config = ShipSystemsBootstrap.ConfigFile;
        // Without a config file there is nothing to bind, so the build is skipped silently.
        if (config == null) return;

        try
        {
            // The save sits inside the lock so that two concurrent builds cannot both bind and
            // save the same new entries.
            lock (Gate)
            {
                // Only true when something new was catalogued. A repeat call over the same levels
                // returns false and skips the save.
                if (ScanLevels(config))
                {
                    config.Save();
                    ShipSystemsBootstrap.Log?.LogInfo(
                        $"[ShipSystems.Fuel] Fuel price catalogue built from {MoonOrder.Count} moon(s) "
                        + $"and {Constellations.Count} constellation(s) ({reason}).");
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a caller such as a plugin Awake keeps running
            // when the level data is unusable.
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[ShipSystems.Fuel] Fuel price catalogue build failed ({reason}): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static bool ScanLevels(ConfigFile config)
    {
        StartOfRound instance = StartOfRound.Instance;
        SelectableLevel[] levels = instance != null ? instance.levels : null;
        // Before StartOfRound exists this returns false, which makes an early call a harmless
        // no-op that a later call can repeat.
        if (levels == null || levels.Length == 0) return false;

        bool added = false;
        // The route index is passed on to the constellation resolver, so levels are walked by
        // index rather than with foreach.
        for (int routeIndex = 0; routeIndex < levels.Length; routeIndex++)
        {
            SelectableLevel level = levels[routeIndex];
            if (level == null || string.IsNullOrWhiteSpace(level.PlanetName)) continue;

            string name = level.PlanetName.Trim();
            // Example: "41 Experimentation" becomes "41experimentation". A name made only of
            // punctuation normalises to empty and is skipped next.
            string key = MoonFuelConfigKeys.NormalizeLookup(name);
            if (key.Length == 0) continue;

            // A known moon is not rebound, but its constellation is resolved again in case the
            // route changed. A constellation first seen this way still counts as an addition.
            if (Moons.TryGetValue(key, out MoonFuelCatalogueEntry existing))
            {
                existing.ConstellationName = ResolveConstellationName(routeIndex, level, levels);
                if (!string.IsNullOrWhiteSpace(existing.ConstellationName))
                    added |= EnsureConstellationEntry(config, existing.ConstellationName);
                continue;
            }

            bool isCompanyMoon = ShipFuelConfig.IsCompanyMoonName(name);
            string tier = level.riskLevel ?? string.Empty;
            float tierDefault = ShipFuelConfig.GetMoonFuelCost(name, tier, isCompanyMoon);

            // If the file already holds a value for this key, Bind returns that value, and
            // tierDefault only fills a missing entry. Stored values are limited to 0 to 300.
            ConfigEntry<float> entry = config.Bind(
                MoonPriceSection,
                MoonFuelConfigKeys.Sanitize(name),
                tierDefault,
                new ConfigDescription(
                    $"Fuel spent landing on {name}. Generated at launch from the risk tier ({DescribeTier(tier)}) using "
                    + "'Moon Prices by Risk', so leaving it alone keeps the tier pricing. Editing it makes this moon's "
                    + "price explicit, which outranks Free Travel Moons, the constellation price and the tier table. "
                    + "Entries for moons you later uninstall are kept, not deleted, so re-installing the pack restores this value.",
                    new AcceptableValueRange<float>(0f, 300f)));

            // The generated default is stored beside the entry, because TryGetMoonOverride relies
            // on the entry's IsOverridden to tell an edit from the untouched default.
            MoonFuelCatalogueEntry catalogued = new(name, key, MoonFuelConfigKeys.Sanitize(name), tierDefault, entry)
            {
                RiskTier = tier,
                IsCompanyMoon = isCompanyMoon
            };
            catalogued.Aliases.Add(name);
            // Example: "41 Experimentation" gains the second alias "Experimentation". A name with
            // no numeric prefix keeps a single alias.
            string bare = MoonFuelConfigKeys.StripRoutePrefix(name);
            if (!string.Equals(bare, name, StringComparison.Ordinal)) catalogued.Aliases.Add(bare);
            catalogued.ConstellationName = ResolveConstellationName(routeIndex, level, levels);
            if (!string.IsNullOrWhiteSpace(catalogued.ConstellationName))
                added |= EnsureConstellationEntry(config, catalogued.ConstellationName);

            Moons[key] = catalogued;
            MoonOrder.Add(catalogued);
            // Any newly catalogued moon forces the save, even when its constellation was already
            // known.
            added = true;
        }

        return added;
    }

    /// <summary>
    /// Returns an empty string when the route is not resolved or the resolver throws. The throw is
    /// logged so that one bad level cannot abort the whole scan.
    /// </summary>
    private static string ResolveConstellationName(int routeIndex, SelectableLevel level, SelectableLevel[] levels)
    {
        try
        {
            if (ShipFuelConstellationMap.TryResolveRoute(routeIndex, level, levels, out _, out string constellation, out _))
                return constellation ?? string.Empty;
        }
        catch (Exception ex)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[ShipSystems.Fuel] Constellation lookup failed for '{level?.PlanetName}': " + ex.Message);
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns true only when a constellation is bound for the first time. A blank normalised name
    /// or an already known key returns false.
    /// </summary>
    private static bool EnsureConstellationEntry(ConfigFile config, string constellationName)
    {
        string key = MoonFuelConfigKeys.NormalizeLookup(constellationName);
        if (key.Length == 0) return false;
        if (Constellations.ContainsKey(key)) return false;

        // The constellation's generated default is DefaultEntryCost as read at bind time, or an
        // existing 'Undetected Constellation Entry Fees' value for the same constellation.
        float fallback = ShipFuelConfig.DefaultEntryCost;
        // Example: if the undetected-fee setting maps this key to 40, the new entry's generated
        // default is 40 rather than DefaultEntryCost.
        if (TryGetUndetectedEntryFee(key, out float configured))
            fallback = configured;
        ConfigEntry<float> entry = config.Bind(
            ConstellationPriceSection,
            MoonFuelConfigKeys.Sanitize(constellationName),
            fallback,
            new ConfigDescription(
                $"Fuel spent once when crossing into the {constellationName} constellation. Generated at launch from "
                + "'Default Constellation Entry Fee'. Editing it also sets the per-moon price for every moon in the "
                + "constellation that has no explicit price of its own, at a quarter of this number, rounded up.",
                new AcceptableValueRange<float>(0f, 300f)));

        // The fallback is stored as the generated default, so an untouched entry is not treated as
        // an override.
        Constellations[key] = new MoonFuelCatalogueEntry(constellationName, key, MoonFuelConfigKeys.Sanitize(constellationName), fallback, entry);
        return true;
    }

    private static string DescribeTier(string riskTier)
    {
        // Only used in the entry description text. A blank tier reads as "unrated".
        return string.IsNullOrWhiteSpace(riskTier) ? "unrated" : riskTier.Trim();
    }

    // == Lookups ==

    internal static bool TryGetMoon(string moonName, out MoonFuelCatalogueEntry entry)
    {
        entry = null;
        string key = MoonFuelConfigKeys.NormalizeLookup(moonName);
        // A name that normalises to empty never matches anything, which also keeps the containment
        // match below from seeing an empty string.
        if (key.Length == 0) return false;

        lock (Gate)
        {
            // An exact normalised key is tried first.
            if (Moons.TryGetValue(key, out entry)) return true;

            // Fallback containment match. "Experimentation" finds "41experimentation". When
            // several keys contain the name, the one returned follows dictionary enumeration
            // order.
            foreach (KeyValuePair<string, MoonFuelCatalogueEntry> cached in Moons)
            {
                if (!MoonFuelConfigKeys.NameMatches(cached.Key, key)) continue;
                entry = cached.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>Only a value the user actually typed in counts as an override; the untouched generated default must not.</summary>
    internal static bool TryGetMoonOverride(string moonName, out float value)
    {
        value = 0f;
        if (!TryGetMoon(moonName, out MoonFuelCatalogueEntry entry) || !entry.IsOverridden) return false;
        // The stored value is clamped at 0 before it reaches the resolver.
        value = Math.Max(0f, entry.Value);
        return true;
    }

    internal static bool TryGetConstellationOverride(string constellationName, out float value)
    {
        value = 0f;
        string key = MoonFuelConfigKeys.NormalizeLookup(constellationName);
        if (key.Length == 0) return false;

        lock (Gate)
        {
            // Only an edited constellation entry counts here. An untouched generated value falls
            // through to the undetected-fee setting.
            if (Constellations.TryGetValue(key, out MoonFuelCatalogueEntry entry) && entry.IsOverridden)
            {
                value = Math.Max(0f, entry.Value);
                return true;
            }
        }

        // An unedited or undetected constellation falls back to 'Undetected Constellation Entry Fees'.
        return TryGetUndetectedEntryFee(key, out value);
    }

    // The 'Undetected Constellation Entry Fees' value for a normalized constellation key, clamped to 0.
    private static bool TryGetUndetectedEntryFee(string key, out float value)
    {
        // The setting string is parsed again on every call. Its keys are matched against the
        // already normalised constellation key.
        bool found = ShipFuelConfig.ParseFloatMap(ShipSystemsBootstrap.ConstellationEntryFuelCostByName?.Value).TryGetValue(key, out value);
        value = Math.Max(0f, value);
        return found;
    }

    /// <summary>Whether the moon matches an entry of the blacklisted-moons setting; the resolver makes such a moon free.</summary>
    internal static bool IsBlacklisted(string moonName)
    {
        // A blank moon name is never blacklisted.
        if (string.IsNullOrWhiteSpace(moonName)) return false;
        string[] blacklist = GetBlacklistEntries();
        for (int i = 0; i < blacklist.Length; i++)
        {
            // Uses containment in both directions, so the entry "March" matches "61 March", and a
            // very short entry can match several moons.
            if (MoonFuelConfigKeys.NameMatches(moonName, blacklist[i])) return true;
        }

        return false;
    }

    private static string[] GetBlacklistEntries()
    {
        string raw = ShipSystemsBootstrap.FuelBlacklistedMoons?.Value ?? string.Empty;
        // The cache is keyed on the raw string, so an edit made at runtime is picked up on the
        // next call.
        if (string.Equals(raw, _blacklistRaw, StringComparison.Ordinal)) return _blacklistParsed;

        List<string> parsed = [];
        // Example: "Vow, , March" parses to ["Vow", "March"]. Empty and whitespace-only parts are
        // dropped.
        foreach (string part in raw.Split([','], StringSplitOptions.RemoveEmptyEntries))
        {
            string value = part.Trim();
            if (value.Length > 0) parsed.Add(value);
        }

        _blacklistRaw = raw;
        _blacklistParsed = parsed.ToArray();
        return _blacklistParsed;
    }

    // == Price inputs ==

    internal static MoonFuelPriceInputs BuildInputs(string moonName, string riskTier, string constellationName, bool isCompanyMoon)
    {
        // When the caller passes no constellation, the one recorded at catalogue build time is
        // used instead.
        if (string.IsNullOrWhiteSpace(constellationName)
            && TryGetMoon(moonName, out MoonFuelCatalogueEntry entry)
            && !string.IsNullOrWhiteSpace(entry.ConstellationName))
        {
            constellationName = entry.ConstellationName;
        }

        bool hasMoonOverride = TryGetMoonOverride(moonName, out float moonOverride);
        // If the constellation is still blank, its key normalises to empty and no constellation
        // override applies.
        bool hasConstellationOverride = TryGetConstellationOverride(constellationName, out float constellationOverride);

        // A missing emergency cost setting counts as 0. The tier cost is recomputed from riskTier
        // rather than read from the catalogue.
        return new MoonFuelPriceInputs(
            isCompanyMoon: isCompanyMoon,
            isBlacklistedMoon: IsBlacklisted(moonName),
            isEmergencyMoon: ShipFuelConfig.IsEmergencyMoon(moonName),
            emergencyMoonCost: Math.Max(0f, ShipSystemsBootstrap.EmergencyMoonFuelCost?.Value ?? 0f),
            hasMoonOverride: hasMoonOverride,
            moonOverride: moonOverride,
            hasConstellationOverride: hasConstellationOverride,
            constellationOverride: constellationOverride,
            constellationEntryDefault: ShipFuelConfig.DefaultEntryCost,
            tierMoonCost: ShipFuelConfig.GetMoonFuelCost(moonName, riskTier, isCompanyMoon));
    }

    internal static MoonFuelPrice ResolveMoonCost(string moonName, string riskTier, string constellationName, bool isCompanyMoon)
    {
        MoonFuelPriceInputs inputs = BuildInputs(moonName, riskTier, constellationName, isCompanyMoon);
        return MoonFuelPriceResolver.ResolveMoonCost(in inputs);
    }

    internal static MoonFuelPrice ResolveEntryCost(string moonName, string constellationName, bool isCompanyMoon)
    {
        // The entry rules never read TierMoonCost, so an empty risk tier is enough here.
        MoonFuelPriceInputs inputs = BuildInputs(moonName, string.Empty, constellationName, isCompanyMoon);
        return MoonFuelPriceResolver.ResolveEntryCost(in inputs);
    }

    /// <summary>The catalogue's own constellation is the one a glanceable tag should reflect, not whatever the live route happens to be.</summary>
    internal static MoonFuelPrice ResolveCatalogueCost(MoonFuelCatalogueEntry entry)
    {
        // A null entry yields 0 with source TierDefault, which IsFuelExempt reports as not exempt.
        if (entry == null) return new MoonFuelPrice(0f, MoonFuelPriceSource.TierDefault);
        // Uses the catalogued tier and constellation rather than the caller's live route.
        MoonFuelPriceInputs inputs = BuildInputs(entry.DisplayName, entry.RiskTier, entry.ConstellationName, entry.IsCompanyMoon);
        return MoonFuelPriceResolver.ResolveMoonCost(in inputs);
    }
}
