/*
 * Appends coloured fuel-price tags to moon rows in terminal text. Each MoonFuelCatalogueTag
 * carries trimmed, de-duplicated aliases and a display body. AddFuelTags first normalizes the
 * column layout. It then either switches to detail rows and annotates them, or appends a tag to
 * each line whose bullet text starts with a known alias. Candidate aliases are built once per
 * call: aliases with conflicting bodies are dropped, and the rest are sorted longest first so the
 * most specific name matches.
 */
using System;
using System.Collections.Generic;

using TelviVia.TerminalCompatibility;

namespace TelviVia.ShipSystems.Fuel.Economy;

// One moon-name-to-price pair used when adding display-only fuel tags. Body is the
// complete display text without angle-bracket markup, for example "FUEL 12".
internal sealed class MoonFuelCatalogueTag
{
    internal MoonFuelCatalogueTag(IEnumerable<string> aliases, string body)
    {
        // A null body becomes empty, and BuildCandidates later skips such a tag.
        Body = body?.Trim() ?? string.Empty;
        Aliases = NormalizeAliases(aliases);
    }

    internal string Body { get; }
    internal IReadOnlyList<string> Aliases { get; }

    static IReadOnlyList<string> NormalizeAliases(IEnumerable<string> values)
    {
        var result = new List<string>();
        if (values == null)
        {
            return result;
        }

        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var trimmed = value.Trim();
            // Aliases shorter than two characters are ignored, so a one-letter name never gets
            // tagged.
            if (trimmed.Length < 2)
            {
                continue;
            }

            var duplicate = false;
            for (var index = 0; index < result.Count; index++)
            {
                // Duplicates are compared without case, and the first spelling is kept.
                if (string.Equals(result[index], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                result.Add(trimmed);
            }
        }

        return result;
    }
}

// Adds prices only after a moon name in terminal output so compact terminals keep their
// existing columnar layout while every plugin still receives the same underlying base text.
internal static class MoonFuelCatalogueTagFormatter
{
    internal const string FuelTagColor = "#FF5220";
    internal const string ExemptBody = "FUEL FREE";
    internal static string FormatFuelTag(string body)
    {
        // Wraps the body in a Unity rich-text colour tag.
        return $"<color={FuelTagColor}>{body}</color>";
    }

    internal static string FormatFuelBody(float cost, bool isExempt)
    {
        // An exempt price always shows "FUEL FREE", whatever the cost.
        return isExempt ? ExemptBody : $"FUEL {FuelPresentation.Amount(cost)}";
    }

    internal static string AddFuelTags(
        string text,
        IEnumerable<MoonFuelCatalogueTag> tags,
        bool detailRows = false)
    {
        if (string.IsNullOrEmpty(text) || tags == null)
        {
            return text;
        }

        // Strip any column layout produced for an older base, then restore the fuel column
        // from the current text.
        text = MoonCatalogueColumns.RestoreFuel(MoonCatalogueColumns.RemoveLayout(text));

        // Built before the detail-row check because both callbacks below use the same candidates.
        var candidates = BuildCandidates(tags);
        // Detail rows are used when requested, when the text already has them, or when the
        // column layout needs them for a row naming a priced moon.
        if (detailRows ||
            MoonCatalogueDetailRow.HasDetails(text) ||
            MoonCatalogueColumns.RequiresDetails(text, line =>
            {
                // For RequiresDetails this returns the index just past the matched alias, or -1
                // when the line names no priced moon.
                var moonNameStart = FindMoonNameStart(line);
                for (var index = 0; index < candidates.Count; index++)
                {
                    var candidate = candidates[index];
                    if (MatchesAtMoonName(line, moonNameStart, candidate.Alias))
                    {
                        return moonNameStart + candidate.Alias.Length;
                    }
                }

                return -1;
            }))
        {
            text = MoonCatalogueColumns.PromoteToDetails(text);
            // Detail rows get the body without its "FUEL " prefix, so "FUEL 12" becomes "12" and
            // "FUEL FREE" becomes "FREE". This branch returns early, so no inline tags are added.
            return MoonCatalogueDetailRow.Annotate(text, line =>
            {
                var moonNameStart = FindMoonNameStart(line);
                for (var index = 0; index < candidates.Count; index++)
                {
                    var candidate = candidates[index];
                    if (MatchesAtMoonName(line, moonNameStart, candidate.Alias))
                    {
                        return candidate.Body.StartsWith("FUEL ", StringComparison.Ordinal)
                            ? candidate.Body.Substring(5)
                            : candidate.Body;
                    }
                }

                return null;
            }, false);
        }

        // With no usable aliases, the layout-normalized text is returned without tags.
        if (candidates.Count == 0)
        {
            return text;
        }

        // Splitting on '\n' leaves any '\r' at the end of the line. The '\r' is taken off with the
        // old fuel text and put back after the tag.
        var lines = text.Split('\n');
        var changed = false;
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex];
            var moonNameStart = FindMoonNameStart(line);
            if (moonNameStart < 0)
            {
                continue;
            }

            for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                var candidate = candidates[candidateIndex];
                if (!MatchesAtMoonName(line, moonNameStart, candidate.Alias))
                {
                    continue;
                }

                var suffix = line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : string.Empty;
                // The line is rebuilt from RemoveFuel's result, with trailing spaces trimmed, plus
                // one space and the coloured tag.
                lines[lineIndex] =
                    MoonCatalogueColumns.RemoveFuel(line).TrimEnd() + " " +
                    FormatFuelTag(candidate.Body) + suffix;
                changed |= lines[lineIndex] != line;
                // Only the first match counts. Because candidates are sorted longest first,
                // "Lovage Prime" wins over "Lovage".
                break;
            }
        }

        // The original string is returned when no line changed.
        return changed ? string.Join("\n", lines) : text;
    }

    static List<AliasCandidate> BuildCandidates(IEnumerable<MoonFuelCatalogueTag> tags)
    {
        var candidates = new List<AliasCandidate>();
        // An alias given two different bodies, such as "Lovage" with "FUEL 10" and "FUEL 12", is
        // dropped entirely. The same body given twice is kept once.
        var conflicting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var tag in tags)
        {
            if (tag == null || string.IsNullOrWhiteSpace(tag.Body))
            {
                continue;
            }

            foreach (var alias in tag.Aliases)
            {
                var existingIndex = IndexOfAlias(candidates, alias);
                if (existingIndex < 0)
                {
                    candidates.Add(new AliasCandidate(alias, tag.Body));
                }
                else if (!string.Equals(candidates[existingIndex].Body, tag.Body, StringComparison.Ordinal))
                {
                    conflicting.Add(alias);
                }
            }
        }

        candidates.RemoveAll(candidate => conflicting.Contains(candidate.Alias));
        // Longest alias first, with ties ordered case-insensitively, so matching does not depend
        // on tag order.
        candidates.Sort((left, right) =>
        {
            var lengthCompare = right.Alias.Length.CompareTo(left.Alias.Length);
            return lengthCompare != 0 ? lengthCompare :
                string.Compare(left.Alias, right.Alias, StringComparison.OrdinalIgnoreCase);
        });
        return candidates;
    }

    static int IndexOfAlias(List<AliasCandidate> candidates, string alias)
    {
        for (var index = 0; index < candidates.Count; index++)
        {
            if (string.Equals(candidates[index].Alias, alias, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    static int FindMoonNameStart(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return -1;
        }

        var index = SkipWhitespaceAndRichTextTags(line, 0);
        // Only bullet rows count: in "  <b>* Lovage" the result is the index of "L". A line with
        // no '*' gives -1.
        if (index >= line.Length || line[index] != '*')
        {
            return -1;
        }

        index = SkipWhitespaceAndRichTextTags(line, index + 1);
        return index < line.Length ? index : -1;
    }

    static int SkipWhitespaceAndRichTextTags(string line, int index)
    {
        while (index < line.Length)
        {
            while (index < line.Length && char.IsWhiteSpace(line[index]))
            {
                index++;
            }

            if (index >= line.Length || line[index] != '<')
            {
                return index;
            }

            // An unclosed '<' swallows the rest of the line, which then yields no moon name.
            var end = line.IndexOf('>', index + 1);
            if (end < 0)
            {
                return line.Length;
            }

            index = end + 1;
        }

        return index;
    }

    // The alias must start exactly at the moon name and end at a name boundary, so longer
    // names that merely begin with the alias are rejected.
    static bool MatchesAtMoonName(string line, int moonNameStart, string alias)
    {
        if (moonNameStart < 0 || moonNameStart + alias.Length > line.Length)
        {
            return false;
        }

        // The alias must be found exactly at moonNameStart, ignoring case; a match later in the
        // line does not count.
        if (line.IndexOf(alias, moonNameStart, StringComparison.OrdinalIgnoreCase) != moonNameStart)
        {
            return false;
        }

        var after = moonNameStart + alias.Length;
        // "* Lovage [x]" matches "Lovage", but "* Lovages" and "* Lovage-2" do not, because '-'
        // counts as a name character.
        return after >= line.Length || !IsNameCharacter(line[after]);
    }

    static bool IsNameCharacter(char value)
    {
        return char.IsLetterOrDigit(value) || value == '_' || value == '-';
    }

    /// <summary>
    /// Pairs one alias with the body to show for it.
    /// </summary>
    private readonly struct AliasCandidate
    {
        internal AliasCandidate(string alias, string body)
        {
            Alias = alias;
            Body = body;
        }

        internal string Alias { get; }
        internal string Body { get; }
    }

}
