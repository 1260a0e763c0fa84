using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class MoonCatalogueGrouping
    {
        // Key of the leftover flat group: routes in no constellation group.
        internal const string UngroupedKey = "frontier";
        internal const string LeftoverDisplayName = "Other";

        /// <summary>
        /// Lowercases the value and keeps only letters, digits and '/'; for example "Vow Moon-2"
        /// becomes "vowmoon2". Blank input gives an empty string.
        /// </summary>
        internal static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string lowered = value.ToLowerInvariant();
            // Scans the leading run that needs no change so the common already-clean value returns
            // without copying.
            int firstKept = 0;
            while (firstKept < lowered.Length && (char.IsLetterOrDigit(lowered[firstKept]) || lowered[firstKept] == '/'))
                firstKept++;

            if (firstKept == lowered.Length)
                return lowered;

            char[] compacted = lowered.ToCharArray();
            int write = firstKept;
            // Compaction starts after firstKept, which is the first dropped character, so it is
            // never copied.
            for (int read = firstKept + 1; read < compacted.Length; read++)
            {
                char c = compacted[read];
                if (char.IsLetterOrDigit(c) || c == '/')
                    compacted[write++] = c;
            }

            return new string(compacted, 0, write);
        }

        // The Constellations plugin's manual grouping, as written in its config:
        // ';'-separated groups of "Name: moon, moon". A later group with the same
        // key replaces the earlier one in place.
        internal static List<ConstellationListing> ParseManualSetupListing(IEnumerable<string> cfgLines)
        {
            var listings = new List<ConstellationListing>();
            var indexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in cfgLines)
            {
                string line = rawLine.Trim();
                if (!line.StartsWith("ManualSetupListing", StringComparison.OrdinalIgnoreCase))
                    continue;

                int equalsIndex = line.IndexOf('=');
                if (equalsIndex < 0)
                    continue;

                // Everything after the first '=' is the value, and empty groups from ";;" or a
                // trailing ';' are skipped.
                string[] groups = line.Substring(equalsIndex + 1).Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string group in groups)
                {
                    int colonIndex = group.IndexOf(':');
                    if (colonIndex < 0)
                        continue;

                    string name = group.Substring(0, colonIndex).Trim();
                    var moons = new List<string>();
                    foreach (string moon in group.Substring(colonIndex + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string trimmed = moon.Trim();
                        if (!string.IsNullOrWhiteSpace(trimmed))
                            moons.Add(trimmed);
                    }

                    // A group with no name or no moons is skipped and does not replace an earlier
                    // group with the same key.
                    if (string.IsNullOrWhiteSpace(name) || moons.Count == 0)
                        continue;

                    string key = NormalizeKey(name);
                    var listing = new ConstellationListing { Key = key, DisplayName = name, Moons = moons };
                    if (indexByKey.TryGetValue(key, out int existing))
                    {
                        listings[existing] = listing;
                    }
                    else
                    {
                        indexByKey[key] = listings.Count;
                        listings.Add(listing);
                    }
                }
            }

            return listings;
        }

        // Orders the special moons: Gordion first, then the configured names in
        // config order, then the auto-detected specials by name. config is a comma
        // list of catalogue names (a leading catalogue number is ignored); a '-'
        // prefix excludes a moon. Configured names that match no route are ignored.
        internal static List<int> OrderSpecials(
            IReadOnlyList<IReadOnlyList<string>> routeNames,
            IReadOnlyList<bool> autoDetected,
            string config)
        {
            var configured = new List<string>();
            var excluded = new HashSet<string>(StringComparer.Ordinal);
            // A null config is treated as empty, which leaves only Gordion and auto-detected
            // specials.
            foreach (string raw in (config ?? string.Empty).Split(','))
            {
                string entry = raw.Trim();
                bool removes = entry.StartsWith("-", StringComparison.Ordinal);
                // The '-' is removed before the catalogue number is stripped, so "-3 Name"
                // excludes Name.
                string name = NormalizeSpecialConfigName(removes ? entry.Substring(1) : entry);
                if (name.Length == 0)
                    continue;

                if (removes)
                    excluded.Add(name);
                else if (!configured.Contains(name))
                    configured.Add(name);
            }

            var ordered = new List<(int Index, int Rank, string Name)>();
            for (int i = 0; i < (routeNames?.Count ?? 0); i++)
            {
                IReadOnlyList<string> names = routeNames[i];
                // Display name and noun.
                string displayKey = NormalizeKey(names != null && names.Count > 1 ? names[1] : null);
                string nounKey = NormalizeKey(names != null && names.Count > 2 ? names[2] : null);
                // Exclusion beats both configuration and auto-detection.
                if (excluded.Contains(displayKey) || excluded.Contains(nounKey))
                    continue;

                int rank = configured.IndexOf(displayKey);
                if (rank < 0)
                    rank = configured.IndexOf(nounKey);
                // A route that is neither configured nor auto-detected is not special at all.
                if (rank < 0 && !(autoDetected != null && i < autoDetected.Count && autoDetected[i]))
                    continue;

                // Gordion leads the group: the ship's home moon first, custom ranks only after it.
                ordered.Add((i, displayKey == "gordion" ? -1 : rank >= 0 ? rank : configured.Count, displayKey));
            }

            // Ties break by normalized name, then by route index, so the order is fully
            // determined.
            ordered.Sort((left, right) =>
            {
                int byRank = left.Rank.CompareTo(right.Rank);
                if (byRank == 0)
                    byRank = string.Compare(left.Name, right.Name, StringComparison.Ordinal);

                if (byRank == 0)
                    byRank = left.Index.CompareTo(right.Index);

                return byRank;
            });

            var result = new List<int>(ordered.Count);
            foreach ((int Index, int Rank, string Name) in ordered)
                result.Add(Index);
            return result;
        }

        // A name as the config reader strips it: a leading catalogue number followed
        // by whitespace is removed raw, then the whole name is normalized.
        private static string NormalizeSpecialConfigName(string name)
        {
            // Example: "12 Gordion" becomes "gordion", while "12Gordion" keeps its digits because
            // no whitespace follows them.
            name = name.TrimStart();
            int digitCount = 0;
            while (digitCount < name.Length && char.IsDigit(name[digitCount]))
                digitCount++;

            if (digitCount > 0 && digitCount < name.Length && char.IsWhiteSpace(name[digitCount]))
                name = name.Substring(digitCount).TrimStart();

            return NormalizeKey(name);
        }

        // Builds the left catalogue's groups. Route names are {planet, display, noun}.
        // A group's members are routes matched to that constellation's moon tokens
        // (planet path or multiword name); each plugin group keeps the plugin's own member
        // order, and unmatched routes form the trailing ungrouped list. Member indices are
        // into routeNames, which the caller's catalogue indexing must share.
        // specialOrder, when present, becomes its own catalogue at the top and its moons
        // are taken out of the constellation groups below.
        internal static List<MoonGroupPlan> Plan(
            IReadOnlyList<IReadOnlyList<string>> routeNames,
            bool constellationsPluginLoaded,
            Func<IReadOnlyList<ConstellationListing>> loadListings,
            IReadOnlyList<int> specialOrder = null)
        {
            int count = routeNames?.Count ?? 0;
            if (count == 0)
                return new List<MoonGroupPlan>();

            var isSpecial = new bool[count];
            var specials = new List<int>();
            if (specialOrder != null)
            {
                foreach (int index in specialOrder)
                {
                    // Out-of-range and duplicate indices are dropped, so each route appears at
                    // most once among the specials.
                    if (index < 0 || index >= count || isSpecial[index])
                        continue;

                    isSpecial[index] = true;
                    specials.Add(index);
                }
            }

            var result = new List<MoonGroupPlan>();
            if (specials.Count > 0)
            {
                result.Add(new MoonGroupPlan
                {
                    Key = "special",
                    DisplayName = "Special Moons",
                    Members = specials,
                    IsSpecial = true
                });
            }

            // Without the plugin, or with no listings, every non-special route goes into one flat
            // group.
            if (!constellationsPluginLoaded)
            {
                result.Add(FlatPlan(count, isSpecial));
                return result;
            }

            IReadOnlyList<ConstellationListing> listings = loadListings();
            if (listings == null || listings.Count == 0)
            {
                result.Add(FlatPlan(count, isSpecial));
                return result;
            }

            var routes = new RouteNames[count];
            for (int i = 0; i < count; i++)
                routes[i] = new RouteNames(routeNames[i]);

            var grouped = new bool[count];
            var order = new int[count];
            // Sorts members by token position, then by route index for routes matched by the same
            // token.
            Comparison<int> byOrder = (left, right) =>
            {
                int byToken = order[left].CompareTo(order[right]);
                return byToken != 0 ? byToken : left.CompareTo(right);
            };

            var groups = new List<MoonGroupPlan>(listings.Count + 1);
            for (int l = 0; l < listings.Count; l++)
            {
                ConstellationListing listing = listings[l];
                int tokenCount = listing.Moons?.Count ?? 0;
                var tokens = new string[tokenCount];
                for (int t = 0; t < tokenCount; t++)
                    tokens[t] = NormalizeKey(listing.Moons[t]);

                var members = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    // A route may match several listings and then appears in each group; only
                    // specials are withheld.
                    if (isSpecial[i] || !MoonMatches(routes[i], tokens))
                        continue;

                    members.Add(i);
                    grouped[i] = true;
                    // Because the order array is shared, it is rewritten for each listing before
                    // that group's sort.
                    order[i] = GetOrder(routes[i], tokens);
                }

                members.Sort(byOrder);
                groups.Add(new MoonGroupPlan
                {
                    Key = listing.Key,
                    DisplayName = listing.DisplayName,
                    Members = members
                });
            }

            List<int> ungrouped = null;
            for (int i = 0; i < count; i++)
            {
                if (isSpecial[i] || grouped[i])
                    continue;

                if (ungrouped == null)
                    ungrouped = new List<int>();
                ungrouped.Add(i);
            }

            // The leftover group is added only when some route is unmatched.
            if (ungrouped != null)
            {
                groups.Add(new MoonGroupPlan
                {
                    Key = UngroupedKey,
                    DisplayName = LeftoverDisplayName,
                    Members = ungrouped,
                    IsLeftover = true
                });
            }

            result.AddRange(groups);
            return result;
        }

        // A source-catalogue locked row opens its group's unlock gate; the flat view
        // has no groups and the leftover group is never gated, so those rows are
        // permanently open. Shared membership (a route in two constellations)
        // is open if any of its groups is.
        internal static MoonSourceAccess[] GetSourceAccess(
            int routeCount,
            IReadOnlyList<MoonGroupPlan> sourceGroups,
            Func<string, bool> isUnlocked)
        {
            // Entries start with Unlocked false and no locked name; a route in no group stays that
            // way.
            var access = new MoonSourceAccess[routeCount];
            foreach (MoonGroupPlan group in sourceGroups)
            {
                // isUnlocked gets the display name, which IsUnlocked normalizes before lookup.
                bool open = group.IsFlat || group.IsLeftover || isUnlocked(group.DisplayName);
                foreach (int member in group.Members)
                {
                    if (open)
                    {
                        access[member].Unlocked = true;
                        access[member].LockedConstellationName = null;
                    }
                    else if (!access[member].Unlocked && access[member].LockedConstellationName == null)
                    {
                        access[member].LockedConstellationName = group.DisplayName;
                    }
                }
            }

            return access;
        }

        private static MoonGroupPlan FlatPlan(int routeCount, bool[] isSpecial)
        {
            var members = new List<int>(routeCount);
            for (int i = 0; i < routeCount; i++)
            {
                if (!isSpecial[i])
                    members.Add(i);
            }

            return new MoonGroupPlan { Key = UngroupedKey, DisplayName = string.Empty, Members = members, IsFlat = true };
        }

        private static bool MoonMatches(in RouteNames names, string[] moons)
        {
            for (int t = 0; t < moons.Length; t++)
            {
                string moon = moons[t];
                if (moon.Length > 0 && Matches(names, moon))
                    return true;
            }

            return false;
        }

        // Position of the first moon token that names the route; config order
        // drives each plugin group's member order.
        private static int GetOrder(in RouteNames names, string[] moons)
        {
            for (int t = 0; t < moons.Length; t++)
            {
                if (Matches(names, moons[t]))
                    return t;
            }

            // Only reached when no token matches, which Plan's match check prevents for members.
            return 9999;
        }

        // A token matches when the display or planet name contains it, or when the
        // noun and the token contain one another. All names are compared normalized.
        private static bool Matches(in RouteNames names, string moon)
        {
            // Containment, not equality: a token like "vow" also matches any longer name
            // containing it.
            return names.Display.Contains(moon)
                || names.Planet.Contains(moon)
                || (names.Noun.Length > 0 && (names.Noun.Contains(moon) || moon.Contains(names.Noun)));
        }

        private readonly struct RouteNames
        {
            internal readonly string Planet;
            internal readonly string Display;
            internal readonly string Noun;

            internal RouteNames(IReadOnlyList<string> names)
            {
                int count = names?.Count ?? 0;
                Planet = NormalizeKey(count > 0 ? names[0] : null);
                Display = NormalizeKey(count > 1 ? names[1] : null);
                Noun = NormalizeKey(count > 2 ? names[2] : null);
            }
        }
    }

    // Clamps the scroll window to the catalogue and keeps a step-wise selection visible.
    internal static class MoonListWindow
    {
        // Clamped window top that keeps the cursor inside [top, top + rows); rows <= 0
        // reports no window.
        internal static int Follow(int top, int cursor, int count, int rows)
        {
            if (count <= 0 || rows <= 0)
                return 0;

            // The cursor is clamped first, so an out-of-range cursor still gives a valid top.
            cursor = Math.Min(Math.Max(cursor, 0), count - 1);
            if (cursor < top)
                top = cursor;
            else if (cursor >= top + rows)
                top = cursor - rows + 1;

            // Example: count 10, rows 4 keeps top within 0..6; when count is at most rows, top is
            // always 0.
            return Math.Min(Math.Max(top, 0), Math.Max(0, count - rows));
        }

        internal static int Step(int cursor, int count, int delta)
        {
            if (count <= 0)
                return 0;

            // C# % keeps the sign of the dividend, so a negative result is shifted back. Example:
            // cursor 0, delta -1, count 5 gives 4.
            int wrapped = (cursor + delta) % count;
            return wrapped < 0 ? wrapped + count : wrapped;
        }
    }
}
