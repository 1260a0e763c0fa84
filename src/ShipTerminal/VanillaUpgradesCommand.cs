/*
 * Adds a ship-upgrade purchase flow to the game's terminal. Register builds per-terminal state,
 * creates the page, request, confirm, deny and result nodes, and adds or repoints the 'upgrades'
 * keyword, one buy noun per offered upgrade and the CONFIRM/DENY options. State is created only by
 * Register or DirectPurchaseNode, and OnParsed, OnLoad, TypedAnswerText and the text hooks do
 * nothing for a terminal without it. At parse time OnParsed maps the typed sentence to a request
 * node and records a pending level; when that node loads, RenderRequest shows the price and arms
 * the state, and a later CONFIRM load buys through the host and swaps in the result node, while
 * direct-purchase nodes buy at once. The text hooks add an UPGRADES help line and upgrade rows or
 * a hint line to the help and store pages, and the registration, parse, load and text hooks catch
 * their exceptions and log one warning per kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>
    /// All members are static: per-terminal data lives in State objects looked up through States,
    /// and whether a node is ours is decided by its OwnNodes tag, not by its name.
    /// </summary>
    internal static class VanillaUpgradesCommand
    {
        /// <summary>
        /// The command word, compared case-insensitively with keyword words in RegisterWord and
        /// TryReadPage.
        /// </summary>
        internal const string Word = "upgrades";
        /// <summary>
        /// Every keyword and node created here is named under this prefix; IsOwnKeyword and
        /// IsOwnNoun recognise ours by it, so a foreign keyword using the prefix would be treated
        /// as ours.
        /// </summary>
        internal const string NamePrefix = "ShipSystemsUpgrades.";
        internal const string KeywordName = NamePrefix + "Keyword";
        internal const string PageName = NamePrefix + "Page";
        internal const string RequestNamePrefix = NamePrefix + "Request.";
        internal const string NounNamePrefix = NamePrefix + "Noun.";
        internal const string ConfirmName = NamePrefix + "Confirm";
        internal const string DenyName = NamePrefix + "Deny";
        internal const string ResultName = NamePrefix + "Result";
        internal const string DirectNamePrefix = NamePrefix + "Direct.";
        /// <summary>
        /// Name of the game's node that an existing 'upgrades' keyword may point at and still be
        /// taken over by RegisterWord.
        /// </summary>
        internal const string VanillaUpgradesNodeName = "ShipCosmeticsList";
        internal const string AwaitingHostText = "Awaiting host data. Try again in a moment.";
        /// <summary>
        /// Appended to purchase results only when host.IsServer is false.
        /// </summary>
        internal const string HudResultText = "\nThe result appears on your HUD.";
        private const string NotAvailableYetText = "Not available yet.";
        private const string PageHeading = "SHIP UPGRADES\n";
        private const string HelpHeading = ">UPGRADES\n";
        private const string HelpText = "\n>UPGRADES\nTo see the ship upgrades and buy them.\n";
        private const string StoreHeading = "SHIP UPGRADES:\n";
        /// <summary>
        /// The WORD forms are used when 'upgrades' leads to our page, the BUY forms otherwise;
        /// WithStoreLine looks for the current form in the text before inserting it, so repeated
        /// passes do not add it twice.
        /// </summary>
        private const string StoreLineWord = "* More ship upgrades    //    Type UPGRADES\n";
        private const string StoreLineBuy = "* More ship upgrades    //    Type BUY and the upgrade name\n";
        private const string StoreAppendWord = "\nSHIP UPGRADES: type UPGRADES to see the ship upgrades.\n";
        private const string StoreAppendBuy = "\nSHIP UPGRADES: type BUY and the upgrade name to buy a ship upgrade.\n";
        private const string StoreSeparator = "    //    ";
        /// <summary>
        /// Set as maxCharactersToType on every node made by CreateNode.
        /// </summary>
        private const int PageCharacters = 35;
        /// <summary>
        /// Line width limit used when wrapping the level list in AppendLevelList.
        /// </summary>
        internal const int ScreenColumns = 51;
        internal const int ScreenLines = 21;

        /// <summary>
        /// ConditionalWeakTable holds no terminal alive, so a State lives only as long as its
        /// Terminal; GetState creates entries, and methods that use TryGetValue do nothing until
        /// one exists.
        /// </summary>
        private static readonly ConditionalWeakTable<Terminal, State> States = new ConditionalWeakTable<Terminal, State>();
        /// <summary>
        /// Tags each node made by CreateNode with its kind, upgrade id and level; OnLoad and
        /// OnParsed dispatch on this tag.
        /// </summary>
        private static readonly ConditionalWeakTable<TerminalNode, NodeTag> OwnNodes = new ConditionalWeakTable<TerminalNode, NodeTag>();
        /// <summary>
        /// Warning keys already logged, compared case-insensitively and kept for the process
        /// lifetime, so each warning appears once even across several terminals.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True for any node tagged here, whichever terminal's State holds it.
        /// </summary>
        internal static bool IsOwnNode(TerminalNode node)
        {
            NodeTag tag;
            return node != null && OwnNodes.TryGetValue(node, out tag);
        }

        /// <summary>
        /// Matches a page node of any terminal's State; IsRepointable relies on this to treat a
        /// keyword already pointing at one of our pages as free to take.
        /// </summary>
        internal static bool IsPageNode(TerminalNode node)
        {
            NodeTag tag;
            return node != null && OwnNodes.TryGetValue(node, out tag) && tag.Kind == NodeKind.Page;
        }

        // Every upgrade the host currently offers gets its request node and
        // its title and config name as aliases.
        internal static void Register(Terminal terminal, IVanillaUpgradesHost host)
        {
            // Missing terminal data or host makes registration a quiet no-op.
            if (terminal == null || terminal.terminalNodes == null || host == null)
            {
                return;
            }

            try
            {
                // GetState also makes sure the page, confirm and deny nodes exist before the steps
                // below refer to them.
                State state = GetState(terminal);
                // Works on a copy: the terminal's array is replaced only by the assignment at the
                // end, so an exception before it leaves the array itself unchanged, though keyword
                // objects such as buy may already have been modified.
                List<TerminalKeyword> keywords = new List<TerminalKeyword>(terminal.terminalNodes.allKeywords ?? Array.Empty<TerminalKeyword>());
                // Aliases are rebuilt from scratch on each pass, while request nodes persist in
                // state.Requests and are reused.
                state.Aliases.Clear();

                List<ShipUpgradeDefinition> present = new List<ShipUpgradeDefinition>();
                for (int i = 0; i < ShipUpgradeCatalog.All.Count; i++)
                {
                    ShipUpgradeDefinition definition = ShipUpgradeCatalog.All[i];
                    // Only upgrades the host reports as present get aliases this pass; a request
                    // node from an earlier pass stays in state.Requests even if its upgrade is no
                    // longer present.
                    if (definition != null && host.IsUpgradePresent(definition.Id))
                    {
                        present.Add(definition);
                        GetOrCreateRequest(state, definition.Id);
                        // Title and config name both become aliases; AddAlias drops empty and
                        // duplicate texts, so a config name that normalizes to the title adds
                        // nothing.
                        AddAlias(state, Normalize(definition.Title), definition);
                        AddAlias(state, Normalize(definition.ConfigName), definition);
                    }
                }

                // Order matters: RegisterNouns indexes state.Requests filled by the loop above,
                // and RegisterOptions runs last so it attaches options to every request node,
                // including ones created in this pass.
                RegisterWord(keywords, state, host);
                // FindKeyword skips our own keywords, so only the terminal's own 'buy' verb can be
                // found; a null result is handled inside RegisterNouns.
                RegisterNouns(keywords, FindKeyword(keywords, "buy", verb: true), present, state);
                RegisterOptions(keywords, state);
                terminal.terminalNodes.allKeywords = keywords.ToArray();
            }
            catch (Exception e)
            {
                // Logged once per kind and swallowed so the vanilla terminal keeps running.
                ReportFailure("registration", e);
            }
        }

        private static State GetState(Terminal terminal)
        {
            // GetValue creates the State on first use for this terminal and returns the same
            // instance afterwards.
            State state = States.GetValue(terminal, _ => new State());
            LivePage(state);
            if (state.Confirm == null)
            {
                state.Confirm = CreateNode(ConfirmName, NodeKind.Confirm, 0, clearPreviousText: true);
            }

            if (state.Deny == null)
            {
                state.Deny = CreateNode(DenyName, NodeKind.Deny, 0, clearPreviousText: false);
                // The deny text is fixed once here; OnLoad only disarms the state when this node
                // loads.
                state.Deny.displayText = "Cancelled order.\n\n";
            }

            return state;
        }

        private static TerminalNode LivePage(State state)
        {
            // Created lazily and reused; OnLoad rebuilds its text through BuildPage each time it
            // loads.
            if (state.Page == null)
            {
                state.Page = CreateNode(PageName, NodeKind.Page, 0, clearPreviousText: true);
            }

            return state.Page;
        }

        private static TerminalNode LiveResult(State state)
        {
            // One result node is shared by confirmed and direct purchases; ShowPurchase overwrites
            // its text on every purchase.
            if (state.Result == null)
            {
                state.Result = CreateNode(ResultName, NodeKind.Result, 0, clearPreviousText: true);
            }

            return state.Result;
        }

        private static TerminalNode GetOrCreateRequest(State state, ShipUpgradeId id)
        {
            // The null test also replaces a node Unity has destroyed, because UnityEngine.Object
            // overloads == to report destroyed objects as null.
            if (!state.Requests.TryGetValue(id, out TerminalNode node) || node == null)
            {
                // Named with the request prefix plus the id's string form; the tag carries the id,
                // so OnLoad and OnParsed can recover the upgrade from the node.
                node = CreateNode(RequestNamePrefix + id, NodeKind.Request, id, clearPreviousText: true);
                state.Requests[id] = node;
            }

            return node;
        }

        private static TerminalNode CreateNode(
            string name,
            NodeKind kind,
            ShipUpgradeId id,
            bool clearPreviousText,
            int level = 0)
        {
            // Each node is a fresh instance, so OwnNodes.Add never meets an existing key; the
            // level stored in the tag matters only for Direct nodes.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.clearPreviousText = clearPreviousText;
            node.maxCharactersToType = PageCharacters;
            node.displayText = string.Empty;
            OwnNodes.Add(node, new NodeTag { Kind = kind, Id = id, Level = level });
            return node;
        }

        // At most one direct-buy node per (upgrade, level).
        internal static TerminalNode DirectPurchaseNode(Terminal terminal, ShipUpgradeId id, int level)
        {
            if (terminal == null)
            {
                return null;
            }

            // Unlike the parse and load hooks, this creates the State if Register has not yet run
            // for the terminal.
            State state = GetState(terminal);
            // Keyed by the (id, level) pair: asking twice for level 3 of one upgrade returns the
            // same node, named with the direct prefix, the id and '.3'.
            if (!state.Directs.TryGetValue((id, level), out TerminalNode node) || node == null)
            {
                node = CreateNode(DirectNamePrefix + id + "." + Number(level), NodeKind.Direct, id, true, level);
                state.Directs[(id, level)] = node;
            }

            return node;
        }

        internal static bool IsDirectPurchaseNode(TerminalNode node)
        {
            NodeTag tag;
            return node != null && OwnNodes.TryGetValue(node, out tag) && tag.Kind == NodeKind.Direct;
        }

        // The text of a typed CONFIRM result or of DENY; null for anything else.
        internal static string TypedAnswerText(Terminal terminal, TerminalNode node)
        {
            // Without a State nothing of ours was shown on this terminal.
            if (terminal == null || node == null || !States.TryGetValue(terminal, out State state))
            {
                return null;
            }

            // The result node serves both purchase paths; ResultTyped, set by ConfirmArmed and
            // cleared by BuyDirect, tells whether the current text came from a typed CONFIRM.
            if (node == state.Result && state.ResultTyped)
            {
                return node.displayText;
            }

            return node == state.Deny ? node.displayText : null;
        }

        /// <summary>
        /// The ordinal duplicate check keeps the first definition registered for a text, so a later
        /// upgrade whose title normalizes to the same text gets no alias for it.
        /// </summary>
        private static void AddAlias(State state, string text, ShipUpgradeDefinition definition)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            for (int i = 0; i < state.Aliases.Count; i++)
            {
                if (string.Equals(state.Aliases[i].Text, text, StringComparison.Ordinal))
                {
                    return;
                }
            }

            state.Aliases.Add(new Alias(text, definition));
        }

        // An existing "upgrades" keyword is repointed at our page when it is
        // free to take; otherwise our own keyword is created. An application
        // command or a foreign keyword owning the word is left alone.
        private static void RegisterWord(List<TerminalKeyword> keywords, State state, IVanillaUpgradesHost host)
        {
            TerminalKeyword own = null;
            TerminalKeyword existing = null;
            // Finds our earlier keyword by name and the first other keyword using the word,
            // case-insensitively; later duplicates of either are ignored in this scan.
            for (int i = 0; i < keywords.Count; i++)
            {
                TerminalKeyword keyword = keywords[i];
                if (keyword == null)
                {
                    continue;
                }

                if (keyword.name == KeywordName)
                {
                    if (own == null)
                    {
                        own = keyword;
                    }
                }
                else if (existing == null && string.Equals(keyword.word, Word, StringComparison.OrdinalIgnoreCase))
                {
                    existing = keyword;
                }
            }

            string wordOwner = null;
            // An application command takes precedence over any keyword check.
            if (host.IsApplicationCommand(Word))
            {
                wordOwner = "an Interactive Terminal API application";
            }
            else if (existing != null && !IsRepointable(existing.specialKeywordResult))
            {
                wordOwner = "terminal keyword '" + existing.name + "'";
            }

            // OwnsWord feeds TryReadPage, which decides whether the help and store pages advertise
            // UPGRADES or BUY.
            state.OwnsWord = wordOwner == null;
            if (wordOwner != null)
            {
                // The key includes the owner, so each distinct owner warns once.
                ReportOnce("word:" + wordOwner,
                    "[ShipUpgrades] 'upgrades' is owned by " + wordOwner + "; the vanilla upgrade list stays under 'buy <upgrade>'.");
                // A previous pass may have minted ours.
                keywords.RemoveAll(keyword => keyword != null && keyword.name == KeywordName);
                return;
            }

            // Repointing the existing keyword avoids two keywords for one word; on the next pass
            // it still counts as repointable because IsPageNode recognises its result.
            if (existing != null)
            {
                existing.specialKeywordResult = state.Page;
                keywords.RemoveAll(keyword => keyword != null && keyword.name == KeywordName);
                return;
            }

            // Created on the first pass only and added to the working list so it reaches
            // allKeywords at the end of Register.
            if (own == null)
            {
                own = ScriptableObject.CreateInstance<TerminalKeyword>();
                own.name = KeywordName;
                keywords.Add(own);
            }

            own.word = Word;
            own.isVerb = false;
            own.specialKeywordResult = state.Page;
            // Drops every other keyword carrying our keyword name, leaving exactly one.
            keywords.RemoveAll(keyword => keyword != null && keyword.name == KeywordName && !ReferenceEquals(keyword, own));
        }

        private static bool IsRepointable(TerminalNode result)
        {
            // Null, the vanilla upgrades node or any page of ours can be taken over; any other
            // target belongs to someone else.
            return result == null || result.name == VanillaUpgradesNodeName || IsPageNode(result);
        }

        // One noun keyword per offered upgrade, named by the reserved prefix
        // and kept across passes; nouns no longer offered are removed, and the
        // buy verb's compatible nouns point each one at its request node.
        private static void RegisterNouns(
            List<TerminalKeyword> keywords,
            TerminalKeyword buy,
            List<ShipUpgradeDefinition> present,
            State state)
        {
            // Both maps are keyed by keyword name, the noun prefix plus the upgrade id, so each
            // upgrade maps to one noun and its request node.
            Dictionary<string, TerminalKeyword> nouns = new Dictionary<string, TerminalKeyword>(StringComparer.Ordinal);
            Dictionary<string, TerminalNode> requests = new Dictionary<string, TerminalNode>(StringComparer.Ordinal);
            // Without a buy verb no nouns are made; the RemoveAll below then drops every noun of
            // ours, and only the sentence match in OnParsed remains.
            if (buy == null)
            {
                ReportOnce("buy-verb", "[ShipUpgrades] The terminal has no 'buy' verb; upgrades are bought by their full name only.");
            }
            else
            {
                for (int i = 0; i < present.Count; i++)
                {
                    ShipUpgradeDefinition definition = present[i];
                    // The noun word is the normalized title, the same form TryMatch compares
                    // against; titles that normalize to nothing are skipped.
                    string title = Normalize(definition.Title);
                    if (title.Length == 0)
                    {
                        continue;
                    }

                    // A foreign keyword using the same word keeps it; typing 'buy' plus the title
                    // still reaches the upgrade because TryMatch skips the foreign check when
                    // 'buy' is present.
                    TerminalKeyword foreign = FindForeignWord(keywords, title);
                    if (foreign != null)
                    {
                        ReportOnce("noun:" + title,
                            "[ShipUpgrades] '" + title + "' is owned by terminal keyword '" + foreign.name + "'; 'buy " + title + "' still reaches the upgrade.");
                        continue;
                    }

                    string name = NounNamePrefix + definition.Id;
                    TerminalKeyword noun = null;
                    // Reuses the noun made on an earlier pass, so the keyword object stays the
                    // same across passes.
                    for (int k = 0; k < keywords.Count && noun == null; k++)
                    {
                        if (keywords[k] != null && keywords[k].name == name)
                        {
                            noun = keywords[k];
                        }
                    }

                    if (noun == null)
                    {
                        noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                        noun.name = name;
                        keywords.Add(noun);
                    }

                    noun.word = title;
                    noun.isVerb = false;
                    // The noun is tied to buy as its default verb; its specialKeywordResult is
                    // cleared, and its node is attached below as a compatible noun of buy.
                    noun.defaultVerb = buy;
                    noun.specialKeywordResult = null;
                    noun.accessTerminalObjects = false;
                    nouns[name] = noun;
                    // Cannot miss: Register created a request node for every present definition
                    // before calling this.
                    requests[name] = state.Requests[definition.Id];
                }
            }

            // Removes nouns of ours that are not offered this pass, and any second object sharing
            // an offered noun's name.
            keywords.RemoveAll(keyword =>
                IsOwnNoun(keyword) && (!nouns.TryGetValue(keyword.name, out TerminalKeyword offered) || !ReferenceEquals(keyword, offered)));

            if (buy == null)
            {
                return;
            }

            // Rebuilds buy's compatible nouns: foreign entries are kept in order, and ours are
            // replaced by one entry per noun pointing at its request node.
            List<CompatibleNoun> rules = new List<CompatibleNoun>(buy.compatibleNouns ?? Array.Empty<CompatibleNoun>());
            rules.RemoveAll(option => option != null && IsOwnNoun(option.noun));
            foreach (KeyValuePair<string, TerminalKeyword> entry in nouns)
            {
                rules.Add(new CompatibleNoun(entry.Value, requests[entry.Key]));
            }

            buy.compatibleNouns = rules.ToArray();
        }

        private static bool IsOwnNoun(TerminalKeyword keyword)
        {
            // Matches only the noun keywords named under NounNamePrefix.
            return keyword != null && keyword.name != null && keyword.name.StartsWith(NounNamePrefix, StringComparison.Ordinal);
        }

        private static bool IsOwnKeyword(TerminalKeyword keyword)
        {
            // Broader than IsOwnNoun: matches every name under NamePrefix, including the
            // 'upgrades' keyword and the nouns.
            return keyword != null && keyword.name != null && keyword.name.StartsWith(NamePrefix, StringComparison.Ordinal);
        }

        // A keyword that is not ours and uses the given word.
        private static TerminalKeyword FindForeignWord(IReadOnlyList<TerminalKeyword> keywords, string word)
        {
            // Takes IReadOnlyList so it serves both the working list and the terminal's array; a
            // null array means no conflict.
            if (keywords == null)
            {
                return null;
            }

            for (int i = 0; i < keywords.Count; i++)
            {
                TerminalKeyword keyword = keywords[i];
                if (keyword != null
                    && string.Equals(keyword.word, word, StringComparison.OrdinalIgnoreCase)
                    && !IsOwnKeyword(keyword))
                {
                    return keyword;
                }
            }

            return null;
        }

        private static TerminalKeyword FindKeyword(List<TerminalKeyword> keywords, string word, bool verb)
        {
            // With verb false any keyword may match whatever its isVerb; our own keywords are
            // never returned, so this finds only the terminal's words.
            for (int i = 0; i < keywords.Count; i++)
            {
                TerminalKeyword keyword = keywords[i];
                if (keyword != null && (!verb || keyword.isVerb) && !IsOwnKeyword(keyword)
                    && string.Equals(keyword.word, word, StringComparison.OrdinalIgnoreCase))
                {
                    return keyword;
                }
            }

            return null;
        }

        // CONFIRM/DENY options: the terminal's own words when present,
        // otherwise private fallback keywords. Only request nodes carry them.
        private static void RegisterOptions(List<TerminalKeyword> keywords, State state)
        {
            // CONFIRM and DENY are looked up without requiring isVerb.
            TerminalKeyword confirm = FindKeyword(keywords, "confirm", verb: false);
            if (confirm == null)
            {
                // Fallbacks are kept in State, so later passes reuse the same objects; they are
                // never added to the keyword list.
                if (state.FallbackConfirm == null)
                {
                    state.FallbackConfirm = PrivateWord(NamePrefix + "ConfirmWord", "confirm");
                }

                confirm = state.FallbackConfirm;
            }

            TerminalKeyword deny = FindKeyword(keywords, "deny", verb: false);
            if (deny == null)
            {
                if (state.FallbackDeny == null)
                {
                    state.FallbackDeny = PrivateWord(NamePrefix + "DenyWord", "deny");
                }

                deny = state.FallbackDeny;
            }

            // One array is shared by every request node and replaced on each pass; RenderRequest
            // also assigns it to the node it renders.
            state.Options = new[]
            {
                new CompatibleNoun(confirm, state.Confirm),
                new CompatibleNoun(deny, state.Deny)
            };
            foreach (TerminalNode request in state.Requests.Values)
            {
                if (request != null)
                {
                    request.terminalOptions = state.Options;
                }
            }
        }

        /// <summary>
        /// Marked as a verb and not added to any keyword list; callers keep it only in State.
        /// </summary>
        private static TerminalKeyword PrivateWord(string name, string word)
        {
            TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = name;
            keyword.word = word;
            keyword.isVerb = true;
            return keyword;
        }

        // A typed sentence naming an offered upgrade becomes its request node;
        // with the custom terminal enabled it shows our page instead.
        internal static void OnParsed(Terminal terminal, ref TerminalNode result, IVanillaUpgradesHost host)
        {
            // Does nothing until the State exists for this terminal.
            if (terminal == null || host == null || !States.TryGetValue(terminal, out State state))
            {
                return;
            }

            try
            {
                // Pending is reset on every parse, so a level typed earlier never leaks into a
                // later request render.
                state.HasPending = false;
                TerminalNode current = terminal.currentNode;
                // While the current node waits on its own options, as an armed request does, the
                // typed CONFIRM or DENY is left to the terminal.
                if (current != null && current.overrideOptions)
                {
                    return;
                }

                TerminalNode match = null;
                // The pending id and level carry the typed level from this parse to RenderRequest
                // when the request node loads.
                if (TryMatch(terminal, state, TypedSentence(terminal), out ShipUpgradeDefinition definition, out int level))
                {
                    match = GetOrCreateRequest(state, definition.Id);
                    state.HasPending = true;
                    state.PendingId = definition.Id;
                    state.PendingLevel = level;
                }

                NodeTag tag;
                // If the sentence did not match but the terminal's own parse produced one of our
                // request nodes, this State's node for that id is used; no level is pending in
                // that case.
                if (match == null && result != null && OwnNodes.TryGetValue(result, out tag) && tag.Kind == NodeKind.Request)
                {
                    state.Requests.TryGetValue(tag.Id, out match);
                }

                if (match == null)
                {
                    return;
                }

                // With the custom terminal enabled our page is shown instead and nothing stays
                // pending.
                if (host.CustomTerminalEnabled)
                {
                    state.HasPending = false;
                    result = LivePage(state);
                    return;
                }

                if (match != null)
                {
                    result = match;
                }
            }
            catch (Exception e)
            {
                ReportFailure("parse", e);
            }
        }

        // The text newly appended to the screen in this parse.
        private static string TypedSentence(Terminal terminal)
        {
            if (terminal.screenText == null)
            {
                return null;
            }

            string text = terminal.screenText.text;
            // textAdded counts the characters typed at the end of the screen text: for a screen
            // ending in 'buy x 2' with textAdded 7 the result is 'buy x 2'; zero, negative or too
            // large counts give null.
            int added = terminal.textAdded;
            if (text == null || added <= 0 || added > text.Length)
            {
                return null;
            }

            return text.Substring(text.Length - added);
        }

        // Lowercase, punctuation removed, whitespace runs collapsed and trimmed.
        internal static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            StringBuilder clean = new StringBuilder(text.Length);
            bool pendingSpace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Punctuation is removed without leaving a gap, so 'a-b' becomes 'ab'; symbols
                // such as '+' or '$' are not punctuation and stay.
                if (char.IsPunctuation(c))
                {
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    // A space is remembered only after some output and written only before the
                    // next kept character, so leading and trailing whitespace vanish: '  Buy,  A
                    // B ' gives 'buy a b'.
                    pendingSpace = clean.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    clean.Append(' ');
                    pendingSpace = false;
                }

                // Invariant lowercasing keeps the result the same on every culture.
                clean.Append(char.ToLowerInvariant(c));
            }

            return clean.ToString();
        }

        // The longest alias at the start of the sentence (after an optional
        // "buy") wins; what follows is a level number or level name for
        // selectable upgrades, and must be digits otherwise.
        private static bool TryMatch(
            Terminal terminal,
            State state,
            string sentence,
            out ShipUpgradeDefinition definition,
            out int level)
        {
            definition = null;
            level = 0;
            // Null or punctuation-only input normalizes to empty and never matches.
            string normalized = Normalize(sentence);
            if (normalized.Length == 0)
            {
                return false;
            }

            // 'buy' must be followed by a space; a bare 'buy' stays as the whole sentence and is
            // matched against aliases like any other text.
            bool hasBuy = normalized.StartsWith("buy ", StringComparison.Ordinal);
            string rest = hasBuy ? normalized.Substring(4) : normalized;

            string winner = null;
            // Each alias must be a prefix of rest ending at its end or before a space: with
            // aliases 'hull' and 'hull plating', 'hull plating 2' matches both, the longer wins
            // and '2' remains, while 'hullx' matches neither.
            for (int i = 0; i < state.Aliases.Count; i++)
            {
                string name = state.Aliases[i].Text;
                if (rest.Length < name.Length || !rest.StartsWith(name, StringComparison.Ordinal))
                {
                    continue;
                }

                if (rest.Length > name.Length && rest[name.Length] != ' ')
                {
                    continue;
                }

                if (winner == null || name.Length > winner.Length)
                {
                    winner = name;
                    definition = state.Aliases[i].Definition;
                }
            }

            if (definition == null)
            {
                return false;
            }

            string remainder = rest.Substring(winner.Length).Trim();
            if (remainder.Length > 0)
            {
                // NumberStyles.None accepts only digits, no sign or spaces, and a number too large
                // for int fails to parse.
                bool numberWord = int.TryParse(remainder, NumberStyles.None,
                    CultureInfo.InvariantCulture, out int number);
                // For selectable upgrades a number in 1..MaxLevel sets the level, an out-of-range
                // number gives 0, and other text is matched against level names; anything
                // unrecognised still matches with level 0, which RenderRequest turns into the
                // scheme list.
                if (definition.SelectableLevels)
                {
                    if (numberWord)
                    {
                        level = number >= 1 && number <= definition.MaxLevel ? number : 0;
                    }
                    else
                    {
                        level = LevelByName(definition, remainder);
                    }
                }
                else if (!IsDigits(remainder))
                {
                    definition = null;
                    return false;
                }
            }

            // With 'buy' typed the sentence is ours even if a foreign keyword uses the same words.
            if (!hasBuy)
            {
                // A foreign keyword owning the bare sentence keeps it.
                TerminalKeyword[] keywords = terminal.terminalNodes != null ? terminal.terminalNodes.allKeywords : null;
                if (FindForeignWord(keywords, normalized) != null)
                {
                    definition = null;
                    level = 0;
                    return false;
                }
            }

            return true;
        }

        private static int LevelByName(ShipUpgradeDefinition definition, string typed)
        {
            // typed is already normalized, so each level name is normalized the same way before
            // the ordinal compare; the first matching level wins and 0 means none.
            for (int i = 1; i <= definition.MaxLevel; i++)
            {
                if (string.Equals(Normalize(definition.LevelName(i)), typed, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return 0;
        }

        private static bool IsDigits(string text)
        {
            // ASCII digits only, so other Unicode digits fail; the empty string is false.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '9')
                {
                    return false;
                }
            }

            return text.Length > 0;
        }

        /// <summary>
        /// Runs as a node loads: fills our nodes' text and may swap the node for the result node
        /// through the ref. The ReferenceEquals checks ignore nodes tagged ours that are not this
        /// terminal's current ones, such as another terminal's nodes or replaced ones.
        /// </summary>
        internal static void OnLoad(Terminal terminal, ref TerminalNode node, IVanillaUpgradesHost host)
        {
            if (node == null || terminal == null || host == null)
            {
                return;
            }

            if (!OwnNodes.TryGetValue(node, out NodeTag tag) || !States.TryGetValue(terminal, out State state))
            {
                return;
            }

            try
            {
                // Result nodes have no case, so loading the result node itself changes nothing.
                switch (tag.Kind)
                {
                    case NodeKind.Page:
                        if (ReferenceEquals(node, state.Page))
                        {
                            node.displayText = BuildPage(state, host);
                        }

                        break;
                    case NodeKind.Request:
                        if (state.Requests.TryGetValue(tag.Id, out TerminalNode request) && ReferenceEquals(request, node))
                        {
                            RenderRequest(state, tag.Id, node, host);
                        }

                        break;
                    case NodeKind.Confirm:
                        if (ReferenceEquals(node, state.Confirm))
                        {
                            // Loading CONFIRM shows the result node carrying the purchase outcome
                            // in place of the confirm node.
                            node = ConfirmArmed(terminal, state, host);
                        }

                        break;
                    case NodeKind.Deny:
                        if (ReferenceEquals(node, state.Deny))
                        {
                            state.Armed = false;
                        }

                        break;
                    case NodeKind.Direct:
                        if (state.Directs.TryGetValue((tag.Id, tag.Level), out TerminalNode direct) && ReferenceEquals(direct, node))
                        {
                            // Direct nodes buy at once and likewise show the result node.
                            node = BuyDirect(terminal, state, tag.Id, tag.Level, host);
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                ReportFailure("load", e);
            }
        }

        private static TerminalNode ConfirmArmed(Terminal terminal, State state, IVanillaUpgradesHost host)
        {
            // Armed is set only by a RenderRequest that reached the price; clearing it before
            // buying means one CONFIRM buys once, and a second CONFIRM gets 'No upgrade selected.'
            state.ResultTyped = true;
            if (!state.Armed)
            {
                TerminalNode held = LiveResult(state);
                held.displayText = "No upgrade selected.\n\n";
                return held;
            }

            state.Armed = false;
            return ShowPurchase(terminal, state, state.ArmedId, state.ArmedLevel, host);
        }

        private static TerminalNode BuyDirect(
            Terminal terminal, State state, ShipUpgradeId id, int level, IVanillaUpgradesHost host)
        {
            // Buys without a request or CONFIRM and cancels any armed or pending request;
            // ResultTyped false keeps TypedAnswerText from returning this result.
            state.Armed = false;
            state.HasPending = false;
            state.ResultTyped = false;
            return ShowPurchase(terminal, state, id, level, host);
        }

        private static TerminalNode ShowPurchase(
            Terminal terminal, State state, ShipUpgradeId id, int level, IVanillaUpgradesHost host)
        {
            TerminalNode result = LiveResult(state);
            // The host performs the purchase and returns its message; a blank message falls back
            // to a generic failure text, and the text always ends with a blank line.
            string message = host.Purchase(terminal, id, level);
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Purchase failed.";
            }

            result.displayText = message + (host.IsServer ? string.Empty : HudResultText) + "\n\n";
            return result;
        }

        private static string BuildPage(State state, IVanillaUpgradesHost host)
        {
            // Without host data only a waiting notice is shown, and the rows are not read.
            if (!host.HasHostState)
            {
                return PageHeading + "\n" + AwaitingHostText + "\n\n";
            }

            ReadPresentRows(state, host);

            StringBuilder text = new StringBuilder(PageHeading);
            text.Append("Type BUY and an upgrade name, then CONFIRM.\n");
            text.Append("____________________________\n");
            // An empty row list gets a single notice instead of rows and details.
            if (state.Rows.Count == 0)
            {
                text.Append("\nThe host offers no ship upgrades right now.\n\n");
                return text.ToString();
            }

            for (int i = 0; i < state.Rows.Count; i++)
            {
                AppendRow(text, state.Rows[i]);
            }

            // Level lists and reasons come after every upgrade's row, with a
            // blank line before them.
            int detailStart = text.Length;
            // The blank line goes in only when at least one detail was written; with no locked and
            // no selectable rows the rows run straight into the final newline.
            for (int i = 0; i < state.Rows.Count; i++)
            {
                AppendDetail(text, state.Rows[i]);
            }

            if (text.Length > detailStart)
            {
                text.Insert(detailStart, '\n');
            }

            text.Append('\n');
            return text.ToString();
        }

        private static void ReadPresentRows(State state, IVanillaUpgradesHost host)
        {
            // Reuses state.Rows as the buffer for every page and request render.
            ReadOfferedRows(host, state.Rows);
        }

        internal static void ReadOfferedRows(IVanillaUpgradesHost host, List<ShipUpgradeRow> into)
        {
            // host.ReadRows fills the list; null rows and rows for upgrades the host does not
            // report present are then removed.
            host.ReadRows(into);
            into.RemoveAll(row => row == null || !host.IsUpgradePresent(row.Id));
        }

        private static void AppendRow(StringBuilder text, ShipUpgradeRow row)
        {
            // A row whose id is not in the catalog is treated as single-level and not selectable.
            ShipUpgradeCatalog.TryGet(row.Id, out ShipUpgradeDefinition definition);

            int maxLevel = definition != null ? definition.MaxLevel : 1;
            bool selectable = definition != null && definition.SelectableLevels;

            string owned = OwnedText(row, definition);
            text.Append("* ").Append(row.Title).Append("  //  ");
            // Status order is LOCKED, owned text, plain price, then level progress: level 1 of max
            // 3 at cost 500 gives '* Title  //  Level 1/3  //  Next: $500'.
            if (IsLocked(row, definition))
            {
                text.Append("LOCKED");
            }
            else if (owned != null)
            {
                text.Append(owned).Append(selectable ? "  //  Switch: free" : string.Empty);
            }
            else if (selectable || maxLevel == 1)
            {
                text.Append("Price: $").Append(Number(row.Cost));
            }
            else
            {
                text.Append("Level ").Append(Number(row.Level)).Append('/').Append(Number(maxLevel))
                    .Append("  //  Next: $").Append(Number(row.Cost));
            }

            text.Append('\n');
        }

        private static bool IsLocked(ShipUpgradeRow row, ShipUpgradeDefinition definition)
        {
            // && binds tighter than ||: an unavailable row is locked when it is selectable or not
            // yet owned, so a non-selectable upgrade already at its maximum still shows its owned
            // status.
            return !row.Available && (definition != null && definition.SelectableLevels || OwnedText(row, definition) == null);
        }

        private static void AppendDetail(StringBuilder text, ShipUpgradeRow row)
        {
            ShipUpgradeCatalog.TryGet(row.Id, out ShipUpgradeDefinition definition);
            if (IsLocked(row, definition))
            {
                string reason = RowReason(row, definition);
                // The title prefix is skipped when the reason already names the upgrade.
                if (!string.IsNullOrEmpty(row.Title) && reason.IndexOf(row.Title, StringComparison.Ordinal) < 0)
                {
                    text.Append(row.Title).Append(": ");
                }

                text.Append(reason).Append('\n');
                return;
            }

            // Only selectable upgrades get a level list and hint; other unlocked rows add no
            // detail.
            if (definition == null || !definition.SelectableLevels)
            {
                return;
            }

            AppendLevelList(text, definition);
            text.Append("Type BUY ").Append(definition.Title).Append(" and a scheme number, e.g. 3.\n");
        }

        // Levels 1..max wrapped at word boundaries to the screen width.
        private static void AppendLevelList(StringBuilder text, ShipUpgradeDefinition definition)
        {
            // lineStart marks where the current line began in text, so widths are measured per
            // line rather than from the start of the page.
            int lineStart = text.Length;
            text.Append(definition.Title).Append(':');
            for (int level = 1; level <= definition.MaxLevel; level++)
            {
                string number = Number(level);
                string name = definition.LevelName(level);
                // width counts number, space, name and the trailing comma or period; with the
                // leading space the entry must fit in ScreenColumns. A line at 45 characters with
                // entry '2 Blue,' (width 7) gives 45+1+7=53>51, so the entry starts a new line
                // without a leading space.
                int width = number.Length + 1 + name.Length + 1;
                if (text.Length - lineStart + 1 + width > ScreenColumns)
                {
                    text.Append('\n');
                    lineStart = text.Length;
                }
                else
                {
                    text.Append(' ');
                }

                text.Append(number).Append(' ').Append(name).Append(level < definition.MaxLevel ? ',' : '.');
            }

            text.Append('\n');
        }

        private static string OwnedText(ShipUpgradeRow row, ShipUpgradeDefinition definition)
        {
            // Selectable upgrades count as owned at any level from 1 and name that level, as
            // 'Owned: ' plus the level name.
            if (definition != null && definition.SelectableLevels)
            {
                if (row.Level < 1)
                {
                    return null;
                }

                return "Owned: " + definition.LevelName(row.Level);
            }

            // Other upgrades count as owned only at their maximum: max 3 at level 3 gives 'Level
            // 3/3 (max)', a single-level upgrade gives 'INSTALLED', and anything lower returns
            // null.
            int maxLevel = definition != null ? definition.MaxLevel : 1;
            if (row.Level < maxLevel)
            {
                return null;
            }

            if (maxLevel != 1)
            {
                return "Level " + Number(maxLevel) + "/" + Number(maxLevel) + " (max)";
            }

            return "INSTALLED";
        }

        internal static string RowReason(ShipUpgradeRow row, ShipUpgradeDefinition definition)
        {
            // Unavailable rows that could still be improved, meaning no definition, selectable, or
            // below the maximum, get the generic text; otherwise the host's LockedReason is used,
            // or the generic text when it is blank.
            bool improvable = definition == null || definition.SelectableLevels || row.Level < definition.MaxLevel;
            if (!row.Available && improvable)
            {
                return NotAvailableYetText;
            }

            return string.IsNullOrWhiteSpace(row.LockedReason) ? NotAvailableYetText : row.LockedReason;
        }

        private static void AppendSchemes(StringBuilder text, ShipUpgradeDefinition definition)
        {
            // Unwrapped comma list, e.g. '1 A, 2 B' for two levels.
            for (int level = 1; level <= definition.MaxLevel; level++)
            {
                if (level > 1)
                {
                    text.Append(", ");
                }

                text.Append(Number(level)).Append(' ').Append(definition.LevelName(level));
            }
        }

        private static string TypeLevelHint(ShipUpgradeDefinition definition)
        {
            return "Type BUY " + definition.Title + " and a scheme number, for example BUY "
                + definition.Title + " 3.";
        }

        // The request answer: the scheme list when a selectable upgrade was
        // named without a level, a reason when the level cannot be requested,
        // otherwise the price and an armed CONFIRM/DENY.
        private static void RenderRequest(
            State state, ShipUpgradeId id, TerminalNode node, IVanillaUpgradesHost host)
        {
            // The typed level counts only if the pending parse named this same upgrade; pending
            // and armed are cleared so each render starts fresh.
            int typedLevel = state.HasPending && state.PendingId == id ? state.PendingLevel : 0;
            state.HasPending = false;
            state.Armed = false;
            // overrideOptions stays false unless the render reaches the price, so only an armed
            // request waits for CONFIRM or DENY.
            node.overrideOptions = false;
            node.terminalOptions = state.Options;

            ShipUpgradeCatalog.TryGet(id, out ShipUpgradeDefinition definition);
            // Without a catalog entry the id's string form serves as the title for the not-offered
            // message.
            string title = definition != null ? definition.Title : id.ToString();

            if (!host.HasHostState)
            {
                node.displayText = AwaitingHostText + "\n\n";
                return;
            }

            ReadPresentRows(state, host);
            ShipUpgradeRow row = null;
            for (int i = 0; i < state.Rows.Count && row == null; i++)
            {
                if (state.Rows[i].Id == id)
                {
                    row = state.Rows[i];
                }
            }

            // A null row means the host does not offer the upgrade now; a null definition means it
            // is not in the catalog.
            if (row == null || definition == null)
            {
                node.displayText = title + " is not offered by the host.\n\n";
                return;
            }

            // A typed level wins; a selectable upgrade without one shows its schemes; otherwise
            // the next level is requested, so a row at level 2 asks for level 3.
            int level = typedLevel > 0 ? typedLevel : definition.SelectableLevels ? 0 : row.Level + 1;
            if (definition.SelectableLevels && level == 0)
            {
                StringBuilder text = new StringBuilder(title).Append('\n');
                AppendSchemes(text, definition);
                text.Append("\n\n").Append(TypeLevelHint(definition)).Append("\n\n");
                node.displayText = text.ToString();
                return;
            }

            // RefitPurchaseRules decides whether this level may be requested from the current one;
            // refused levels are explained by UnrequestableReason.
            if (!RefitPurchaseRules.IsRequestableLevel(definition, row.Level, level))
            {
                node.displayText = UnrequestableReason(definition, row, level) + "\n\n";
                return;
            }

            if (!row.Available)
            {
                node.displayText = RowReason(row, definition) + "\n\n";
                return;
            }

            // The price comes from the host per level, not from row.Cost; a missing price reads as
            // not offered.
            if (!host.TryGetLevelPrice(id, level, out int price))
            {
                node.displayText = title + " is not offered by the host.\n\n";
                return;
            }

            // Selectable upgrades show the level name, multi-level ones 'level 2/3', single-level
            // ones nothing.
            string levelText = definition.SelectableLevels
                ? " (" + definition.LevelName(level) + ")"
                : definition.MaxLevel > 1
                    ? " (level " + Number(level) + "/" + Number(definition.MaxLevel) + ")"
                    : string.Empty;
            // A price of zero or less is shown as 'free'.
            node.displayText = "You have requested to install " + title + levelText + ".\nTotal cost: "
                + (price <= 0 ? "free" : "$" + Number(price)) + ".\n\nPlease CONFIRM or DENY.\n\n";
            // From here the node waits on state.Options and OnParsed stops matching, until CONFIRM
            // or DENY loads.
            node.overrideOptions = true;
            state.Armed = true;
            state.ArmedId = id;
            state.ArmedLevel = level;
        }

        private static string UnrequestableReason(ShipUpgradeDefinition definition, ShipUpgradeRow row, int level)
        {
            // Choosing the level already set on a selectable upgrade is explained by name.
            if (definition.SelectableLevels && level == row.Level)
            {
                return definition.Title + " is already set to " + definition.LevelName(level) + ".";
            }

            // A non-selectable upgrade at or past its maximum reads as installed or maxed; any
            // other refusal gets the generic text.
            if (!definition.SelectableLevels && row.Level >= definition.MaxLevel)
            {
                if (definition.MaxLevel != 1)
                {
                    return definition.Title + " is already at its maximum level.";
                }

                return definition.Title + " is already installed.";
            }

            return NotAvailableYetText;
        }

        private static string Number(int value)
        {
            // Invariant formatting without digit grouping: 1500 prints as '1500' on every culture.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Adds the UPGRADES help line and the store's upgrade rows or hint.
        internal static void OnTextPostProcess(Terminal terminal, TerminalNode node, ref string text, IVanillaUpgradesHost host)
        {
            try
            {
                if (!TryReadPage(terminal, node, text, host, out State state, out bool help, out bool store, out bool ours))
                {
                    return;
                }

                // The help line is added only when 'upgrades' leads to our page and the heading is
                // not already in the text.
                if (help && ours && text.IndexOf(HelpHeading, StringComparison.Ordinal) < 0)
                {
                    text = text + HelpText;
                }

                if (store)
                {
                    text = WithStoreRows(text, state, host, ours);
                }
            }
            catch (Exception e)
            {
                ReportFailure("text", e);
            }
        }

        /// <summary>
        /// Rewrites text already on screen when a store node loads; unchanged text is left alone.
        /// textAdded is reset to 0, so TypedSentence finds no typed text in the rewritten screen.
        /// </summary>
        internal static void OnNodeLoaded(Terminal terminal, TerminalNode node, IVanillaUpgradesHost host)
        {
            if (terminal == null || terminal.screenText == null)
            {
                return;
            }

            try
            {
                string current = terminal.screenText.text;
                string updated = ApplyStoreText(terminal, node, current, host);
                if (string.Equals(updated, current, StringComparison.Ordinal))
                {
                    return;
                }

                terminal.modifyingText = true;
                terminal.screenText.text = updated;
                terminal.currentText = terminal.screenText.text;
                terminal.textAdded = 0;
            }
            catch (Exception e)
            {
                ReportFailure("screen", e);
            }
        }

        internal static string ApplyStoreText(Terminal terminal, TerminalNode node, string text, IVanillaUpgradesHost host)
        {
            // Store rows only; unlike OnTextPostProcess this never adds the help line.
            if (!TryReadPage(terminal, node, text, host, out State state, out bool help, out bool store, out bool ours) || !store)
            {
                return text;
            }

            return WithStoreRows(text, state, host, ours);
        }

        // Whether the node is the help or store page, and whether the
        // "upgrades" word currently leads to our page.
        private static bool TryReadPage(
            Terminal terminal,
            TerminalNode node,
            string text,
            IVanillaUpgradesHost host,
            out State state,
            out bool help,
            out bool store,
            out bool ours)
        {
            state = null;
            help = false;
            store = false;
            ours = false;
            if (terminal == null || node == null || host == null || text == null || terminal.terminalNodes == null)
            {
                return false;
            }

            // With the custom terminal enabled the vanilla pages are left unchanged.
            if (!States.TryGetValue(terminal, out state) || host.CustomTerminalEnabled)
            {
                return false;
            }

            TerminalKeyword[] keywords = terminal.terminalNodes.allKeywords;
            if (keywords == null)
            {
                return false;
            }

            TerminalKeyword word = null;
            for (int i = 0; i < keywords.Length; i++)
            {
                TerminalKeyword keyword = keywords[i];
                if (keyword == null)
                {
                    continue;
                }

                // A node is the help or store page when a keyword with that word leads to it.
                if (ReferenceEquals(keyword.specialKeywordResult, node))
                {
                    if (string.Equals(keyword.word, "help", StringComparison.OrdinalIgnoreCase))
                    {
                        help = true;
                    }
                    else if (string.Equals(keyword.word, "store", StringComparison.OrdinalIgnoreCase))
                    {
                        store = true;
                    }
                }

                // Only the first 'upgrades' keyword counts when deciding ours below.
                if (word == null && string.Equals(keyword.word, Word, StringComparison.OrdinalIgnoreCase))
                {
                    word = keyword;
                }
            }

            // Fallback: a node that clears the screen and shows the store heading at a line start
            // also counts as the store.
            if (!store && node.clearPreviousText)
            {
                store = FindStoreHeading(text) >= 0;
            }

            if (!help && !store)
            {
                return false;
            }

            // ours needs both OwnsWord and the first 'upgrades' keyword pointing at this
            // terminal's page.
            ours = state.OwnsWord && word != null && ReferenceEquals(word.specialKeywordResult, state.Page);
            return true;
        }

        private static string WithStoreRows(string text, State state, IVanillaUpgradesHost host, bool ours)
        {
            // Rows are inserted only when no hint paragraph is present, host data exists, a
            // heading exists and at least one upgrade is offered; otherwise a single hint line is
            // added.
            if (text.IndexOf(StoreAppendWord, StringComparison.Ordinal) < 0
                && text.IndexOf(StoreAppendBuy, StringComparison.Ordinal) < 0
                && host.HasHostState
                && FindStoreHeading(text) >= 0)
            {
                ReadPresentRows(state, host);
                if (state.Rows.Count > 0)
                {
                    return WithStoreUpgradeRows(text, state.Rows);
                }
            }

            return WithStoreLine(text, ours);
        }

        private static int FindStoreHeading(string text)
        {
            // Only a heading at the start of the text or right after a newline counts; a mid-line
            // occurrence is skipped and the search continues after it.
            for (int index = text.IndexOf(StoreHeading, StringComparison.Ordinal);
                index >= 0;
                index = text.IndexOf(StoreHeading, index + 1, StringComparison.Ordinal))
            {
                if (index == 0 || text[index - 1] == '\n')
                {
                    return index;
                }
            }

            return -1;
        }

        // The end of the "* " rows following the store heading.
        private static int StoreBlockEnd(string text, int heading)
        {
            int index = heading + StoreHeading.Length;
            // After the heading, '* A\n* B\nmore' stops at the start of 'more'; if the last row
            // has no newline the end of the text is returned.
            while (index < text.Length && text[index] == '*' && index + 1 < text.Length && text[index + 1] == ' ')
            {
                int lineEnd = text.IndexOf('\n', index);
                if (lineEnd < 0)
                {
                    return text.Length;
                }

                index = lineEnd + 1;
            }

            return index;
        }

        private static string WithStoreUpgradeRows(string text, List<ShipUpgradeRow> rows)
        {
            // Callers check FindStoreHeading first, so heading is never negative here.
            int heading = FindStoreHeading(text);
            int end = StoreBlockEnd(text, heading);
            StringBuilder added = new StringBuilder();
            for (int i = 0; i < rows.Count; i++)
            {
                ShipUpgradeRow row = rows[i];
                string prefix = "* " + StoreTitle(row.Title) + StoreSeparator;
                // A row already listed in the block with the same title and separator is skipped,
                // so repeated processing does not duplicate rows.
                if (text.IndexOf(prefix, heading, end - heading, StringComparison.Ordinal) < 0)
                {
                    ShipUpgradeCatalog.TryGet(row.Id, out ShipUpgradeDefinition definition);
                    added.Append(prefix).Append(StoreStatus(row, definition)).Append('\n');
                }
            }

            if (added.Length == 0)
            {
                return text;
            }

            // Rows appended after unterminated text get a newline before them so they start on
            // their own line.
            if (end == text.Length && !text.EndsWith("\n", StringComparison.Ordinal))
            {
                added.Insert(0, '\n');
            }

            return text.Insert(end, added.ToString());
        }

        private static string StoreTitle(string title)
        {
            // Lowercased first because ToTitleCase leaves all-uppercase words unchanged: 'ABC DEF'
            // becomes 'Abc Def'.
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase((title ?? string.Empty).ToLowerInvariant());
        }

        private static string StoreStatus(ShipUpgradeRow row, ShipUpgradeDefinition definition)
        {
            // Non-selectable owned upgrades show their owned text even when unavailable; otherwise
            // LOCKED, selectable owned text, or the price.
            bool selectable = definition != null && definition.SelectableLevels;
            string owned = OwnedText(row, definition);
            if (!selectable && owned != null)
            {
                return owned;
            }

            if (!row.Available)
            {
                return "LOCKED";
            }

            return owned ?? "Price: $" + Number(row.Cost);
        }

        private static string WithStoreLine(string text, bool ours)
        {
            // The WORD forms point players at UPGRADES when it leads to our page, the BUY forms
            // otherwise.
            string line = ours ? StoreLineWord : StoreLineBuy;
            string append = ours ? StoreAppendWord : StoreAppendBuy;
            // Only the current form's line and paragraph are looked for.
            if (text.IndexOf(line, StringComparison.Ordinal) >= 0 || text.IndexOf(append, StringComparison.Ordinal) >= 0)
            {
                return text;
            }

            int heading = FindStoreHeading(text);
            if (heading < 0)
            {
                // Without a store heading the hint goes at the end as its own paragraph.
                return text + append;
            }

            int end = StoreBlockEnd(text, heading);
            if (end == text.Length && !text.EndsWith("\n", StringComparison.Ordinal))
            {
                line = "\n" + line;
            }

            return text.Insert(end, line);
        }

        private static void ReportOnce(string key, string message)
        {
            // The key is recorded even when the log is null, so the warning is not retried.
            if (Reported.Add(key))
            {
                TelviVia.Bootstrap.TerminalBootstrap.Log?.LogWarning(message);
            }
        }

        private static void ReportFailure(string kind, Exception e)
        {
            // The key includes only the kind, so later failures of the same kind stay silent
            // whatever their message.
            ReportOnce("failure:" + kind, "[ShipUpgrades] Vanilla terminal " + kind + " failed; vanilla keeps running: " + e.Message);
        }

        /// <summary>
        /// Kind and id of a node made here; Level is set only for Direct nodes.
        /// </summary>
        private sealed class NodeTag
        {
            internal NodeKind Kind;
            internal ShipUpgradeId Id;
            internal int Level;
        }

        /// <summary>
        /// One alias text, already normalized, and the upgrade it selects.
        /// </summary>
        private readonly struct Alias
        {
            internal readonly string Text;
            internal readonly ShipUpgradeDefinition Definition;

            internal Alias(string text, ShipUpgradeDefinition definition)
            {
                Text = text;
                Definition = definition;
            }
        }

        /// <summary>
        /// Per-terminal state shared by the registration, parse and load steps.
        /// </summary>
        private sealed class State
        {
            internal TerminalNode Page;
            internal TerminalNode Confirm;
            internal TerminalNode Deny;
            internal TerminalNode Result;
            internal CompatibleNoun[] Options;
            internal TerminalKeyword FallbackConfirm;
            internal TerminalKeyword FallbackDeny;
            internal bool OwnsWord;
            /// <summary>
            /// Pending: set by OnParsed on a sentence match, read and cleared by RenderRequest, so
            /// a typed level reaches only the next render of that request.
            /// </summary>
            internal bool HasPending;
            internal ShipUpgradeId PendingId;
            internal int PendingLevel;
            /// <summary>
            /// Armed: set when a request shows its price, consumed by ConfirmArmed and cleared by
            /// Deny, a direct buy or the next request render.
            /// </summary>
            internal bool Armed;
            internal ShipUpgradeId ArmedId;
            internal int ArmedLevel;
            /// <summary>
            /// True when the result node holds a typed CONFIRM outcome; read by TypedAnswerText.
            /// </summary>
            internal bool ResultTyped;
            /// <summary>
            /// Persists across Register passes; entries are never removed.
            /// </summary>
            internal readonly Dictionary<ShipUpgradeId, TerminalNode> Requests = new Dictionary<ShipUpgradeId, TerminalNode>();
            /// <summary>
            /// One direct-purchase node per (upgrade, level) pair.
            /// </summary>
            internal readonly Dictionary<(ShipUpgradeId, int), TerminalNode> Directs = new Dictionary<(ShipUpgradeId, int), TerminalNode>();
            internal readonly List<Alias> Aliases = new List<Alias>();
            internal readonly List<ShipUpgradeRow> Rows = new List<ShipUpgradeRow>();
        }

        /// <summary>
        /// Kinds recorded in NodeTag; OnLoad switches on every kind except Result.
        /// </summary>
        private enum NodeKind
        {
            Page,
            Request,
            Confirm,
            Deny,
            Result,
            Direct
        }
    }
}
