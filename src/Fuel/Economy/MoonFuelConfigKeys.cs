using System;

namespace TelviVia.ShipSystems.Fuel.Economy;

/// <summary>
/// Config key sanitising and name normalisation for the fuel price sections.
/// </summary>
internal static class MoonFuelConfigKeys
{
    internal const char ReplacementCharacter = '_';
    internal const string UnnamedKey = "Unnamed";

    private static readonly char[] ForbiddenCharacters = ['=', '\n', '\t', '\\', '"', '\'', '[', ']'];

    /// <summary>
    /// Substitutes '_' for '=', newlines, tabs, backslashes, quotes and brackets and a space for any other control character, so a display name stays legible in the file, then trims; an empty result becomes 'Unnamed'.
    /// </summary>
    internal static string Sanitize(string value)
    {
        // Whitespace-only names also become "Unnamed", so different blank names share one key.
        if (string.IsNullOrWhiteSpace(value)) return UnnamedKey;

        char[] chars = new char[value.Length];
        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            if (IsForbidden(character))
            {
                chars[i] = ReplacementCharacter;
            }
            else if (char.IsControl(character))
            {
                chars[i] = ' ';
            }
            else
            {
                chars[i] = character;
            }
        }

        // Example: " 7 Foo=Bar\t" gives "7 Foo_Bar_", because tab is on the forbidden list and
        // becomes '_' rather than a space.
        string sanitized = new string(chars).Trim();
        return sanitized.Length == 0 ? UnnamedKey : sanitized;
    }

    /// <summary>
    /// Letters and digits only, lowercased, so names that differ only in punctuation, spacing or case compare equal. All lookup sites share this one definition instead of each growing their own.
    /// </summary>
    internal static string NormalizeLookup(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        System.Text.StringBuilder builder = new(value.Length);
        foreach (char character in value)
        {
            // Example: "7-Foo Bar" gives "7foobar"; non-ASCII letters and digits are kept.
            if (char.IsLetterOrDigit(character)) builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Drops a leading all-digit route number and the space after it. The trimmed name is returned unchanged when there is no such prefix or nothing follows it.
    /// </summary>
    internal static string StripRoutePrefix(string planetName)
    {
        if (string.IsNullOrWhiteSpace(planetName)) return string.Empty;

        string value = planetName.Trim();
        int space = value.IndexOf(' ');
        // Example: "7 Foo" gives "Foo", while "Foo 7" and "7" are returned unchanged.
        if (space <= 0) return value;

        for (int i = 0; i < space; i++)
        {
            if (!char.IsDigit(value[i])) return value;
        }

        string stripped = value[(space + 1)..].Trim();
        return stripped.Length == 0 ? value : stripped;
    }

    private static bool IsForbidden(char character)
    {
        foreach (char forbidden in ForbiddenCharacters)
        {
            if (forbidden == character) return true;
        }

        return false;
    }

    internal static bool NameMatches(string moonName, string candidate)
    {
        string moon = NormalizeLookup(moonName);
        string entry = NormalizeLookup(candidate);
        if (moon.Length == 0 || entry.Length == 0) return false;
        if (string.Equals(moon, entry, StringComparison.Ordinal)) return true;
        // Matching is substring in both directions: "foo" matches "foobar". A short entry
        // therefore matches every name that contains it.
        return moon.Contains(entry) || entry.Contains(moon);
    }
}
