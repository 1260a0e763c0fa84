using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TelviVia.ShipSystems.ShipTerminal;

namespace TelviVia.Core;

/// <summary>
/// A routable moon is special when it spawns no enemies or scrap, when it has no interior that
/// can generate, when a scrap drop-off desk was seen there while the ship was landed (remembered
/// for the game session), or when the setting names it. "-name" entries exclude a moon, and an
/// exclusion beats every inclusion. Names match on planet name, display name (the planet name
/// without its leading number) and every route noun seen for the moon, case-insensitively on
/// letters, digits and '/' only.
/// </summary>
internal static class SpecialMoonRule
{
    private static readonly HashSet<string> Named = new HashSet<string>(StringComparer.Ordinal);
    private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.Ordinal);

    // Route nouns per level, so a moon named by its noun ("company") matches on every page,
    // including pages that do not pass the noun.
    private static readonly ConditionalWeakTable<SelectableLevel, HashSet<string>> Nouns =
        new ConditionalWeakTable<SelectableLevel, HashSet<string>>();

    // Levels where a drop-off desk was seen, by name, for the game session they were seen in.
    private static readonly HashSet<string> DeskLevels = new HashSet<string>(StringComparer.Ordinal);
    private static StartOfRound _deskSession;

    /// <summary>Reads the comma list; null or empty leaves only the automatic rules.</summary>
    internal static void Configure(string csv)
    {
        Named.Clear();
        Excluded.Clear();
        foreach (string raw in (csv ?? string.Empty).Split(','))
        {
            string entry = raw.Trim();
            bool excludes = entry.StartsWith("-", StringComparison.Ordinal);
            // The '-' goes first, so "-71 Gordion" excludes Gordion.
            string key = NameKey(excludes ? entry.Substring(1) : entry);
            if (key.Length == 0) continue;
            (excludes ? Excluded : Named).Add(key);
        }
    }

    internal static void RememberRouteNoun(SelectableLevel level, string noun)
    {
        string key = MoonCatalogueGrouping.NormalizeKey(noun);
        if (level == null || key.Length == 0) return;
        Nouns.GetValue(level, _ => new HashSet<string>(StringComparer.Ordinal)).Add(key);
    }

    internal static bool IsSpecial(SelectableLevel level, string routeNoun)
    {
        SpecialMoonReason reason = Classify(level, routeNoun);
        return reason != SpecialMoonReason.None && reason != SpecialMoonReason.Excluded;
    }

    internal static SpecialMoonReason Classify(SelectableLevel level, string nounWord)
    {
        if (level == null) return SpecialMoonReason.None;

        List<string> keys = KeysOf(level, nounWord);
        for (int i = 0; i < keys.Count; i++)
        {
            if (Excluded.Contains(keys[i])) return SpecialMoonReason.Excluded;
        }

        if (!level.spawnEnemiesAndScrap) return SpecialMoonReason.NoEnemiesOrScrap;
        if (HasNoGeneratableInterior(level)) return SpecialMoonReason.NoInterior;
        if (HasSeenDropOffDesk(level)) return SpecialMoonReason.DropOffDesk;

        for (int i = 0; i < keys.Count; i++)
        {
            if (Named.Contains(keys[i])) return SpecialMoonReason.Named;
        }

        return SpecialMoonReason.None;
    }

    private static List<string> KeysOf(SelectableLevel level, string nounWord)
    {
        var keys = new List<string>(4);
        Add(keys, MoonCatalogueGrouping.NormalizeKey(level.PlanetName));
        Add(keys, NameKey(level.PlanetName));
        Add(keys, MoonCatalogueGrouping.NormalizeKey(nounWord));
        if (Nouns.TryGetValue(level, out HashSet<string> nouns))
        {
            foreach (string noun in nouns) Add(keys, noun);
        }
        return keys;
    }

    private static void Add(List<string> keys, string key)
    {
        if (key.Length > 0 && !keys.Contains(key)) keys.Add(key);
    }

    // An empty interior list says nothing about the moon, so only a non-empty list whose
    // rarities are all zero counts.
    private static bool HasNoGeneratableInterior(SelectableLevel level)
    {
        IntWithRarity[] flows = level.dungeonFlowTypes;
        if (flows == null || flows.Length == 0) return false;
        for (int i = 0; i < flows.Length; i++)
        {
            if (flows[i] is IntWithRarity flow && flow.rarity > 0) return false;
        }
        return true;
    }

    // The desk exists only in the landed scene, so it is looked for while the ship is landed on
    // that moon and then remembered until the game session (its StartOfRound) ends.
    private static bool HasSeenDropOffDesk(SelectableLevel level)
    {
        StartOfRound round = StartOfRound.Instance;
        if (!ReferenceEquals(round, _deskSession))
        {
            _deskSession = round;
            DeskLevels.Clear();
        }

        string key = MoonCatalogueGrouping.NormalizeKey(level.PlanetName);
        if (key.Length == 0) return false;
        if (DeskLevels.Contains(key)) return true;

        if (round != null && round.shipHasLanded && round.currentLevel == level
            && UnityEngine.Object.FindObjectOfType<DepositItemsDesk>() != null)
        {
            DeskLevels.Add(key);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A leading number followed by whitespace is dropped ("71 Gordion" is "gordion"); digits
    /// not followed by whitespace stay part of the name.
    /// </summary>
    private static string NameKey(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        string trimmed = name.TrimStart();
        int digits = 0;
        while (digits < trimmed.Length && char.IsDigit(trimmed[digits])) digits++;
        if (digits > 0 && digits < trimmed.Length && char.IsWhiteSpace(trimmed[digits]))
        {
            trimmed = trimmed.Substring(digits);
        }
        return MoonCatalogueGrouping.NormalizeKey(trimmed);
    }
}
