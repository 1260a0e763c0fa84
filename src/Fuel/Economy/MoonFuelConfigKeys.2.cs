using System;
using System.Text;

namespace TelviVia.ShipSystems.Fuel.Economy;

// Config section and key names generated from live planet names (moons, constellations) are
// not guaranteed to be config-format safe: a name with '=' or a leading '[' would corrupt the
// .cfg, and BepInEx logs a warning for every forbidden character it sanitizes. The fuel pack
// sanitizes such names itself so the stored key is always the one the pack reads back, and
// compares names in a normalized form for lookups.
internal static class MoonFuelConfigKeys
{
    internal const char ReplacementCharacter = '_';
    internal const string UnnamedKey = "Unnamed";

    static readonly char[] ForbiddenCharacters = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

    internal static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return UnnamedKey;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (IsForbidden(character))
            {
                // Replacing (not dropping) keeps two distinct names distinct as keys.
                builder.Append(ReplacementCharacter);
            }
            else if (char.IsControl(character))
            {
                // Control characters other than the forbidden ones become spaces, then the trim
                // removes any at the ends.
                builder.Append(' ');
            }
            else
            {
                builder.Append(character);
            }
        }

        var result = builder.ToString().Trim();
        // A name made only of spaces after sanitizing still gets a usable key.
        return result.Length != 0 ? result : UnnamedKey;
    }

    internal static string NormalizeLookup(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        // A name with no letters or digits normalizes to empty, which every caller treats as no
        // match.
        return builder.ToString();
    }

    // A route-order prefix, "05 Lovage", names the same level as "Lovage", so the bare name
    // is the fallback candidate.
    internal static string StripRoutePrefix(string planetName)
    {
        if (string.IsNullOrWhiteSpace(planetName))
        {
            return string.Empty;
        }

        var trimmed = planetName.Trim();
        var separator = trimmed.IndexOf(' ');
        // No space, or a leading space, means there is no prefix to strip.
        if (separator <= 0)
        {
            return trimmed;
        }

        for (var index = 0; index < separator; index++)
        {
            if (!char.IsDigit(trimmed[index]))
            {
                return trimmed;
            }
        }

        var stripped = trimmed.Substring(separator + 1).Trim();
        // "05 " trims to "05" earlier, so a prefix with nothing after it keeps the original name.
        return stripped.Length != 0 ? stripped : trimmed;
    }

    static bool IsForbidden(char character)
    {
        for (var index = 0; index < ForbiddenCharacters.Length; index++)
        {
            if (ForbiddenCharacters[index] == character)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool NameMatches(string moonName, string candidate)
    {
        var normalizedMoon = NormalizeLookup(moonName);
        var normalizedCandidate = NormalizeLookup(candidate);
        if (normalizedMoon.Length == 0 || normalizedCandidate.Length == 0)
        {
            return false;
        }

        if (string.Equals(normalizedMoon, normalizedCandidate, StringComparison.Ordinal))
        {
            return true;
        }

        // Containment in either direction, so "Lovage" matches "05 Lovage" and the other way
        // round.
        return normalizedMoon.Contains(normalizedCandidate) || normalizedCandidate.Contains(normalizedMoon);
    }
}
