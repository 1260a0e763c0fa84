/*
 * Builds the coloured FUEL tag for moons in terminal text. A MoonFuelCatalogueTag pairs a moon's
 * cleaned alias list with its tag body, and the formatter builds bodies and inserts tags.
 * AddFuelTags normalises the column layout and turns every alias into a match candidate. It then
 * either switches the text to detail rows and annotates matching rows with the bare amount, or
 * appends a coloured tag to each line whose moon name matches. When no line changes, the plain
 * path returns the normalised text unchanged.
 */
using System;
using System.Collections.Generic;
using TelviVia.TerminalCompatibility;
using ZENRIRIXCore.Moons;
using static ZENRIRIXCore.Moons.MoonRowText;

namespace TelviVia.ShipSystems.Fuel.Economy;

/// <summary>
/// One moon's FUEL tag: the names it may appear under in a terminal row, trimmed and de-duplicated case-insensitively, and the tag body.
/// </summary>
internal sealed class MoonFuelCatalogueTag
{
    internal MoonFuelCatalogueTag(IEnumerable<string> aliases, string body)
    {
        Body = body?.Trim() ?? string.Empty;

        List<string> deduped = [];
        if (aliases != null)
        {
            foreach (string alias in aliases)
            {
                if (string.IsNullOrWhiteSpace(alias)) continue;

                string trimmed = alias.Trim();
                // Aliases shorter than two characters after trimming, such as "A", are dropped.
                if (trimmed.Length < 2) continue;

                bool seen = false;
                for (int i = 0; i < deduped.Count; i++)
                {
                    // This is a linear case-insensitive check that keeps the first spelling, so
                    // "Vow" followed by "vow" keeps only "Vow".
                    if (!string.Equals(deduped[i], trimmed, StringComparison.OrdinalIgnoreCase)) continue;
                    seen = true;
                    break;
                }

                if (!seen) deduped.Add(trimmed);
            }
        }

        Aliases = deduped;
    }

    /// <summary>The tag text without its colour markup: 'FUEL ' + amount, or 'FUEL FREE' for an exempt moon.</summary>
    internal string Body { get; }

    internal IReadOnlyList<string> Aliases { get; }
}

/// <summary>
/// Adds the colour along with the body. Keeping the markup out of the caller is what guarantees every surface spells and colours the token identically.
/// </summary>
internal static class MoonFuelCatalogueTagFormatter
{
    /// <summary>
    /// Colour of the FUEL tag.
    /// </summary>
    internal const string FuelTagColor = "#FF5220";

    internal const string ExemptBody = "FUEL FREE";

    internal static string FormatFuelTag(string body)
    {
        return $"<color={FuelTagColor}>{body}</color>";
    }

    internal static string FormatFuelBody(float cost, bool isExempt)
    {
        // Example: cost 12 gives "FUEL " plus the FuelPresentation form of 12. An exempt moon
        // gives "FUEL FREE" whatever the cost.
        return isExempt ? ExemptBody : "FUEL " + FuelPresentation.Amount(cost);
    }

    internal static string AddFuelTags(string text, IEnumerable<MoonFuelCatalogueTag> tags, bool detailRows = false)
    {
        // Null or empty text and null tags are returned as they came, without layout changes.
        if (string.IsNullOrEmpty(text) || tags == null) return text;

        // Both branches below start from this same base form of the text, passed through
        // RemoveLayout and then RestoreFuel.
        text = MoonCatalogueColumns.RestoreFuel(MoonCatalogueColumns.RemoveLayout(text));

        List<Candidate<string>> candidates = BuildCandidates(tags);
        // The detail layout is used when the caller asks for it, when the text already has detail
        // rows, or when RequiresDetails decides so. Its callback returns the index just past a
        // matched alias, or -1 when no alias matches.
        if (detailRows
            || MoonCatalogueDetailRow.HasDetails(text)
            || MoonCatalogueColumns.RequiresDetails(text, line =>
            {
                int s = FindMoonNameStart(line);
                foreach (Candidate<string> c in candidates)
                    if (MatchesAtMoonName(line, s, c.Alias)) return s + c.Alias.Length;
                return -1;
            }))
        {
            text = MoonCatalogueColumns.PromoteToDetails(text);
            // Each matched row gets the body without its "FUEL " prefix, so "FUEL 12" becomes "12"
            // and "FUEL FREE" becomes "FREE". Null leaves a row unannotated. The plain path below
            // is skipped.
            return MoonCatalogueDetailRow.Annotate(text, line =>
            {
                int s = FindMoonNameStart(line);
                Candidate<string> best = null;
                foreach (Candidate<string> cand in candidates)
                {
                    if (MatchesAtMoonName(line, s, cand.Alias)) { best = cand; break; }
                }

                return best == null
                    ? null
                    : best.Payload.StartsWith("FUEL ", StringComparison.Ordinal) ? best.Payload[5..] : best.Payload;
            }, false);
        }

        // With no usable tags, the layout-normalised text is returned.
        if (candidates.Count == 0) return text;

        // Splitting on '\n' leaves any '\r' at the end of each line, and that '\r' is restored
        // after tagging.
        string[] lines = text.Split('\n');
        bool changed = false;

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            string line = lines[lineIndex];

            int nameStart = FindMoonNameStart(line);
            if (nameStart < 0) continue;

            for (int i = 0; i < candidates.Count; i++)
            {
                Candidate<string> candidate = candidates[i];
                if (!MatchesAtMoonName(line, nameStart, candidate.Alias)) continue;

                string carriage = line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : string.Empty;
                // Any fuel text already on the line is removed and trailing spaces are trimmed
                // before a single space and the tag are added. Only the first matching candidate
                // is applied.
                lines[lineIndex] = MoonCatalogueColumns.RemoveFuel(line).TrimEnd() + " " + FormatFuelTag(candidate.Payload) + carriage;
                changed |= lines[lineIndex] != line;
                break;
            }
        }

        return changed ? string.Join("\n", lines) : text;
    }

    private static List<Candidate<string>> BuildCandidates(IEnumerable<MoonFuelCatalogueTag> tags)
    {
        List<Candidate<string>> candidates = [];
        foreach (MoonFuelCatalogueTag tag in tags)
        {
            // Tags with a blank body are skipped. Every alias of a kept tag becomes its own
            // candidate carrying that body.
            if (tag == null || string.IsNullOrWhiteSpace(tag.Body)) continue;
            foreach (string alias in tag.Aliases)
                candidates.Add(new Candidate<string>(alias, tag.Body, tag.Body));
        }

        return DedupeLongestFirst(candidates, StringComparer.Ordinal);
    }
}
