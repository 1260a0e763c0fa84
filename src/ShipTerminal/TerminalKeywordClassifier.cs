using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>One keyword as the terminal's node graph answers it.</summary>
    internal readonly struct TerminalKeywordInfo
    {
        public TerminalKeywordInfo(string word, bool isVerb, bool hasDefaultVerb, bool isCompatibleNoun, bool hasResult, bool accessesTerminalObject)
        {
            Word = word;
            IsVerb = isVerb;
            HasDefaultVerb = hasDefaultVerb;
            IsCompatibleNoun = isCompatibleNoun;
            HasResult = hasResult;
            AccessesTerminalObject = accessesTerminalObject;
        }

        public string Word { get; }

        public bool IsVerb { get; }

        public bool HasDefaultVerb { get; }

        public bool IsCompatibleNoun { get; }

        public bool HasResult { get; }

        /// <summary>
        /// The answer is stored on or delivered through the terminal object.
        /// </summary>
        public bool AccessesTerminalObject { get; }
    }

    /// <summary>
    /// Classified view of the terminal's keyword table. It decides what is drawn.
    /// </summary>
    internal sealed class TerminalKeywordCatalog
    {
        private readonly int _pages;

        internal TerminalKeywordCatalog(int pages, IReadOnlyList<string> other)
        {
            _pages = pages;
            Other = other;
        }

        /// <summary>
        /// Standalone vanilla words and external apps' commands, sorted case-insensitively.
        /// </summary>
        public IReadOnlyList<string> Other { get; }

        public bool Has(TerminalMenuPage page)
        {
            // The page bit is tested only for indexes 0 through Other, so a cast outside that
            // range gives false instead of a shifted garbage bit.
            return (int)page >= 0 && page <= TerminalMenuPage.Other
                && (_pages & (1 << (int)page)) != 0;
        }

        /// <summary>
        /// The word submitted to display <paramref name="page"/>; null when the
        /// page is absent or has no such word.
        /// </summary>
        public string SubmitWord(TerminalMenuPage page)
        {
            if (!Has(page))
            {
                return null;
            }

            switch (page)
            {
                case TerminalMenuPage.Moons: return "moons";
                case TerminalMenuPage.Store: return "store";
                case TerminalMenuPage.Contracts: return TerminalKeywordClassifier.ContractsWord;
                case TerminalMenuPage.Bestiary: return "bestiary";
                case TerminalMenuPage.Storage: return "storage";
                case TerminalMenuPage.Scan: return "scan";
                case TerminalMenuPage.ViewMonitor: return "view monitor";
                case TerminalMenuPage.Logs: return "sigurd";
                default: return null;
            }
        }
    }

    /// <summary>Sorts the terminal's keywords into menu pages and the Other list.</summary>
    internal static class TerminalKeywordClassifier
    {
        /// <summary>The keyword that opens the contracts page.</summary>
        internal const string ContractsWord = "contractlist";

        internal static TerminalKeywordCatalog Classify(
            IReadOnlyList<TerminalKeywordInfo> keywords, IReadOnlyList<string> externalAppCommands, bool contractsPublished)
        {
            // The SHIP UPGRADES page is listed whatever the keywords are.
            var pages = 1 << (int)TerminalMenuPage.ShipUpgrades; // the SHIP UPGRADES page is always listed
            var viewVerb = false;
            var monitorNoun = false;
            var other = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var info in keywords)
            {
                var page = PageForWord(info.Word);
                if (page != TerminalMenuPage.Other)
                {
                    // The view pair is settled after the loop, because "view" and "monitor" may
                    // arrive in either order.
                    if (page == TerminalMenuPage.ViewMonitor)
                    {
                        // Display "view monitor" needs both graph words to exist.
                        viewVerb |= info.IsVerb && string.Equals(info.Word, "view", StringComparison.OrdinalIgnoreCase);
                        monitorNoun |= string.Equals(info.Word, "monitor", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (page != TerminalMenuPage.Contracts || contractsPublished)
                    {
                        pages |= 1 << (int)page;
                    }

                    continue;
                }

                // A bare searchable node: its answer displays the moment the word is
                // submitted. Verbs and their nouns are command pairs.
                if (!info.IsVerb
                    && !info.HasDefaultVerb
                    && info.HasResult
                    && !info.AccessesTerminalObject)
                {
                    AddOther(info.Word, other, seen);
                }
            }

            foreach (var command in externalAppCommands)
            {
                AddOther(command, other, seen);
            }

            if (viewVerb && monitorNoun)
            {
                pages |= 1 << (int)TerminalMenuPage.ViewMonitor;
            }

            if (other.Count > 0)
            {
                pages |= 1 << (int)TerminalMenuPage.Other;
            }

            // Sorting happens last, so the order of Other does not depend on keyword order. Words
            // that differ only in case were already collapsed to the first one seen.
            other.Sort(StringComparer.OrdinalIgnoreCase);

            return new TerminalKeywordCatalog(pages, other);
        }

        private static void AddOther(string word, List<string> other, HashSet<string> seen)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                return;
            }

            // The trimmed word is the one checked and stored, so " foo " and "foo" count as one
            // entry.
            word = word.Trim();
            if (PageForWord(word) != TerminalMenuPage.Other)
            {
                return; // a vanilla verb or noun rides its own page's command
            }

            foreach (var vanillaWord in VanillaWords)
            {
                if (string.Equals(word, vanillaWord, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            if (seen.Add(word))
            {
                other.Add(word);
            }
        }

        /// <summary>Vanilla command words that never join the Other list.</summary>
        internal static readonly string[] VanillaWords =
        {
            "help", "other", "upgrades", "decor", "eject", "switch", "ping",
            "transmit", "flash", "confirm", "deny", "reset credits", "buy",
            "route", "info",
        };

        // Command words of a mod that lists the moons under its own word (Constellations); each
        // opens the Moons page like "moons". Null clears them.
        private static readonly HashSet<string> MoonsPageAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void SetMoonsPageAliases(IEnumerable<string> wordsOrNull)
        {
            MoonsPageAliases.Clear();
            if (wordsOrNull == null)
            {
                return;
            }
            foreach (var word in wordsOrNull)
            {
                if (!string.IsNullOrWhiteSpace(word))
                {
                    MoonsPageAliases.Add(word.Trim());
                }
            }
        }

        internal static bool IsMoonsPageAlias(string word)
        {
            return word != null && MoonsPageAliases.Contains(word.Trim());
        }

        private static TerminalMenuPage PageForWord(string word)
        {
            if (string.Equals(word, "moons", StringComparison.OrdinalIgnoreCase) || IsMoonsPageAlias(word))
            {
                return TerminalMenuPage.Moons;
            }

            if (string.Equals(word, "store", StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.Store;
            }

            if (string.Equals(word, ContractsWord, StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.Contracts;
            }

            if (string.Equals(word, "bestiary", StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.Bestiary;
            }

            if (string.Equals(word, "storage", StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.Storage;
            }

            if (string.Equals(word, "scan", StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.Scan;
            }

            // Either half belongs to the display pair.
            if (string.Equals(word, "view", StringComparison.OrdinalIgnoreCase)
                || string.Equals(word, "monitor", StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.ViewMonitor;
            }

            if (string.Equals(word, "sigurd", StringComparison.OrdinalIgnoreCase))
            {
                return TerminalMenuPage.Logs;
            }

            return TerminalMenuPage.Other;
        }
    }
}
