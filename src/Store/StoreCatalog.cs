/*
 * Builds the list of store entries from the terminal's keywords. Discover finds the buy verb and
 * walks its compatible nouns. It sorts each result node into a ship unlockable, an item, a vehicle
 * or another node, fetches facts through IStoreLookups, and applies any name-keyed override and
 * StoreEntryClassifier. It appends one StoreEntry per distinct purchase. DiscoverShopNodes then
 * adds modded unlockables reachable only through their shop node, skipping ids already seen.
 * StoreClassificationOverrides parses config text that can force an entry to Upgrade or Furniture,
 * or hide it.
 */
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Store
{
    /// <summary>
    /// Facts about one ship unlockable, as supplied by IStoreLookups. Hint and UnlockableId default
    /// to None and -1, and with an id of -1 VanillaUnlockables decides by name alone.
    /// </summary>
    internal readonly struct StoreUnlockableFacts
    {
        internal readonly string Name;
        internal readonly bool AlwaysInStock;
        internal readonly bool Placeable;
        internal readonly bool IsSuit;
        internal readonly bool Owned;
        internal readonly bool InStorage;
        internal readonly bool InStock;
        internal readonly StoreModHint Hint;
        internal readonly int UnlockableId;

        internal StoreUnlockableFacts(string name, bool alwaysInStock, bool placeable, bool isSuit,
            bool owned, bool inStorage, bool inStock, StoreModHint hint = StoreModHint.None,
            int unlockableId = -1)
        {
            Name = name;
            AlwaysInStock = alwaysInStock;
            Placeable = placeable;
            IsSuit = isSuit;
            Owned = owned;
            InStorage = inStorage;
            InStock = inStock;
            Hint = hint;
            UnlockableId = unlockableId;
        }
    }

    internal readonly struct StoreItemFacts
    {
        internal readonly string Name;
        internal readonly int Price;

        internal StoreItemFacts(string name, int price)
        {
            Name = name;
            Price = price;
        }
    }

    /// <summary>
    /// During discovery a vehicle's price is copied into a StoreItemFacts, so every source shares
    /// one price path.
    /// </summary>
    internal readonly struct StoreVehicleFacts
    {
        internal readonly string Name;
        internal readonly int Price;

        internal StoreVehicleFacts(string name, int price)
        {
            Name = name;
            Price = price;
        }
    }

    /// <summary>
    /// One row of the store list. At most one of ShipUnlockableId, BuyItemIndex and BuyVehicleIndex
    /// is set, according to the node's source, and the others stay -1. An entry from another node
    /// keeps all three at -1. Entries added by DiscoverShopNodes have no Noun and no SubmitText.
    /// </summary>
    internal sealed class StoreEntry
    {
        internal string Name;
        internal string Noun;
        internal string SubmitText;
        internal StoreEntryKind Kind;
        internal bool ListUnderShip;
        internal int Price;
        internal bool Owned;
        internal bool InStorage;
        internal bool InStock;
        internal TerminalNode Node;
        internal int ShipUnlockableId = -1;
        internal int BuyItemIndex = -1;
        internal int BuyVehicleIndex = -1;
    }

    /// <summary>
    /// Name-to-classification map parsed from config, with keys compared case-insensitively. Empty
    /// has no map, so each of its lookups returns None.
    /// </summary>
    internal sealed class StoreClassificationOverrides
    {
        internal static readonly StoreClassificationOverrides Empty = new StoreClassificationOverrides(null);
        private readonly Dictionary<string, StoreClassificationOverride> _entries;

        private StoreClassificationOverrides(Dictionary<string, StoreClassificationOverride> entries)
        {
            _entries = entries;
        }

        /// <summary>
        /// Pairs are separated by commas, semicolons or line breaks and written as key=value, where
        /// value is Upgrade, Furniture or Hide in any case. Example: "Teleporter=Hide; Big Lamp =
        /// furniture, bad" maps Teleporter to Hide and Big Lamp to Furniture, and adds "bad" to
        /// rejected when a list is given. A later duplicate key overwrites an earlier one. Text
        /// with no valid pair returns Empty.
        /// </summary>
        internal static StoreClassificationOverrides Parse(string config, List<string> rejected = null)
        {
            if (string.IsNullOrWhiteSpace(config))
            {
                return Empty;
            }

            Dictionary<string, StoreClassificationOverride> entries =
                new Dictionary<string, StoreClassificationOverride>(System.StringComparer.OrdinalIgnoreCase);
            string[] pairs = config.Split(new char[] { ',', ';', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                string pair = pairs[i].Trim();
                // The split is at the first '=', so "a=b=Hide" has the value "b=Hide", which is
                // unrecognised, and the pair is rejected.
                int equals = pair.IndexOf('=');
                string key = equals >= 0 ? pair.Substring(0, equals).Trim() : string.Empty;
                string value = equals >= 0 ? pair.Substring(equals + 1).Trim() : string.Empty;
                StoreClassificationOverride classification;
                if (string.Equals(value, "Upgrade", System.StringComparison.OrdinalIgnoreCase))
                {
                    classification = StoreClassificationOverride.Upgrade;
                }
                else if (string.Equals(value, "Furniture", System.StringComparison.OrdinalIgnoreCase))
                {
                    classification = StoreClassificationOverride.Furniture;
                }
                else if (string.Equals(value, "Hide", System.StringComparison.OrdinalIgnoreCase))
                {
                    classification = StoreClassificationOverride.Hide;
                }
                else
                {
                    classification = StoreClassificationOverride.None;
                }
                if (key.Length == 0 || classification == StoreClassificationOverride.None)
                {
                    rejected?.Add(pair);
                    continue;
                }
                entries[key] = classification;
            }
            return entries.Count == 0 ? Empty : new StoreClassificationOverrides(entries);
        }

        /// <summary>
        /// Resolves a display-name override first, then a registration-noun override as a secondary key.
        /// </summary>
        internal StoreClassificationOverride Lookup(string name, string noun)
        {
            if (_entries == null)
            {
                return StoreClassificationOverride.None;
            }

            StoreClassificationOverride found;
            if (name != null && _entries.TryGetValue(name, out found))
            {
                return found;
            }

            // DiscoverShopNodes passes a null noun, so its entries match by display name only.
            if (noun != null && _entries.TryGetValue(noun, out found))
            {
                return found;
            }

            return StoreClassificationOverride.None;
        }
    }

    internal static class StoreCatalog
    {
        internal const string BuyVerb = "buy";

        /// <summary>
        /// Returns the first verb keyword whose word is "buy", ignoring case. A null array or no
        /// such keyword gives null, and Discover then leaves its list empty.
        /// </summary>
        internal static TerminalKeyword FindBuyVerb(TerminalKeyword[] allKeywords)
        {
            if (allKeywords == null)
            {
                return null;
            }

            for (int i = 0; i < allKeywords.Length; i++)
            {
                TerminalKeyword keyword = allKeywords[i];
                if (keyword != null && keyword.isVerb && string.Equals(keyword.word, BuyVerb, System.StringComparison.OrdinalIgnoreCase))
                {
                    return keyword;
                }
            }

            return null;
        }

        // Dedupe keys: a ShipUnlockable by its shipUnlockableID, an Item/Vehicle node by its buy index,
        // and any other node by reference.
        internal static void Discover(TerminalKeyword[] allKeywords, IStoreLookups lookups,
            StoreClassificationOverrides overrides, List<StoreEntry> into)
        {
            // The list is cleared first, so a missing buy verb leaves it empty rather than holding
            // an earlier result.
            into.Clear();

            TerminalKeyword buyVerb = FindBuyVerb(allKeywords);
            if (buyVerb == null || buyVerb.compatibleNouns == null)
            {
                return;
            }

            // One set per dedupe key. namedUnlockables is also handed to DiscoverShopNodes, so an
            // unlockable already reached through a buy noun is not added twice.
            System.Collections.Generic.HashSet<int> namedUnlockables = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> items = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<int> vehicles = new System.Collections.Generic.HashSet<int>();
            System.Collections.Generic.HashSet<TerminalNode> otherNodes =
                new System.Collections.Generic.HashSet<TerminalNode>(StoreCatalog.NodeReferenceComparer.Instance);
            CompatibleNoun[] buyNouns = buyVerb.compatibleNouns;
            for (int i = 0; i < buyNouns.Length; i++)
            {
                CompatibleNoun compat = buyNouns[i];
                if (compat == null || compat.noun == null || compat.result == null)
                {
                    continue;
                }

                TerminalNode node = compat.result;
                string noun = compat.noun.word;
                string name;
                StoreNounSource source;
                StoreUnlockableFacts unlockableFacts = default(StoreUnlockableFacts);
                StoreItemFacts itemFacts;
                StoreVehicleFacts vehicleFacts;
                int buyItemIndex = node.buyItemIndex;
                int buyVehicleIndex = node.buyVehicleIndex;
                // The source is the first case that applies: a non-negative shipUnlockableID wins
                // over buyItemIndex, which wins over buyVehicleIndex. Example: a node with
                // shipUnlockableID 5 and buyItemIndex 2 is treated as unlockable 5, and its item
                // index is ignored.
                if (node.shipUnlockableID >= 0)
                {
                    // The id is recorded before the lookup. If the lookup fails for this noun,
                    // later nouns with the same id are skipped too, and DiscoverShopNodes skips
                    // that id as well.
                    if (!namedUnlockables.Add(node.shipUnlockableID))
                    {
                        continue;
                    }
                    if (!lookups.TryGetUnlockable(node.shipUnlockableID, node, out unlockableFacts))
                    {
                        continue;
                    }
                    source = StoreNounSource.ShipUnlockable;
                    name = unlockableFacts.Name;
                    // An unlockable's price is the node's itemCost, carried in itemFacts so the
                    // price check below covers every source.
                    itemFacts = new StoreItemFacts(name, node.itemCost);
                }
                else if (buyItemIndex >= 0)
                {
                    if (!items.Add(buyItemIndex))
                    {
                        continue;
                    }
                    if (!lookups.TryGetItem(buyItemIndex, out itemFacts))
                    {
                        continue;
                    }
                    name = itemFacts.Name;
                    source = StoreNounSource.Item;
                }
                else if (buyVehicleIndex >= 0)
                {
                    if (!vehicles.Add(buyVehicleIndex))
                    {
                        continue;
                    }
                    if (!lookups.TryGetVehicle(buyVehicleIndex, node, out vehicleFacts))
                    {
                        continue;
                    }
                    name = vehicleFacts.Name;
                    source = StoreNounSource.Vehicle;
                    itemFacts = new StoreItemFacts(name, vehicleFacts.Price);
                }
                else
                {
                    // Nodes of no recognised kind are deduped by node instance, and their label is
                    // the noun word.
                    if (!otherNodes.Add(node))
                    {
                        continue;
                    }
                    source = StoreNounSource.Other;
                    name = noun;
                    itemFacts = new StoreItemFacts(name, node.itemCost);
                }

                // A negative price drops the entry for any source.
                if (itemFacts.Price < 0)
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = noun; // last-resort label so the entry never collapses
                }

                StoreClassificationOverride classification =
                    (overrides ?? StoreClassificationOverrides.Empty).Lookup(name, noun);
                StoreEntryKind kind;
                bool moddedUpgrade;
                // TryClassify returns false only for a Hide override, which drops the entry here.
                if (!StoreEntryClassifier.TryClassify(source, in unlockableFacts, classification, out kind, out moddedUpgrade))
                {
                    continue;
                }

                // Items, vehicles and other nodes always get "buy " plus the noun as submit text.
                // An unlockable gets it only when BuyReachesNoun finds that typing the noun
                // resolves to this keyword and this buy entry.
                bool buyReachesNoun = source != StoreNounSource.ShipUnlockable || BuyReachesNoun(allKeywords, buyNouns, compat);
                into.Add(new StoreEntry
                {
                    Name = name,
                    Noun = noun,
                    SubmitText = buyReachesNoun ? "buy " + noun : null,
                    Kind = kind,
                    ListUnderShip = moddedUpgrade,
                    Price = itemFacts.Price,
                    Owned = unlockableFacts.Owned,
                    InStorage = unlockableFacts.InStorage,
                    InStock = source != StoreNounSource.ShipUnlockable || unlockableFacts.InStock,
                    ShipUnlockableId = source == StoreNounSource.ShipUnlockable ? node.shipUnlockableID : -1,
                    BuyItemIndex = source == StoreNounSource.Item ? buyItemIndex : -1,
                    BuyVehicleIndex = source == StoreNounSource.Vehicle ? buyVehicleIndex : -1,
                    Node = node,
                });
            }

            // Runs after the buy-noun pass so that the ids collected there can be excluded.
            DiscoverShopNodes(lookups, overrides, namedUnlockables, into);
        }

        // Only a lowercase noun of two or more characters without punctuation, whitespace or surrogates,
        // which is the first keyword with its word and whose first buy entry is this one, gets a submit text.
        private static bool BuyReachesNoun(TerminalKeyword[] allKeywords, CompatibleNoun[] buyNouns, CompatibleNoun own)
        {
            // Example: "teleporter" qualifies only if the first keyword whose word is exactly
            // "teleporter" is this noun, and no earlier buy entry uses that noun keyword.
            // "Teleporter" fails the lowercase test, and "cozy lights" fails the whitespace test.
            TerminalKeyword noun = own.noun;
            string word = noun.word;
            if (word == null || word.Length < 2)
            {
                return false;
            }
            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];
                if (char.IsPunctuation(c) || char.IsWhiteSpace(c) || char.IsSurrogate(c) || char.ToLower(c) != c)
                {
                    return false;
                }
            }
            // The search is ordinal. An earlier keyword with the same word shadows this noun, and
            // the method then returns false.
            TerminalKeyword reference = null;
            for (int i = 0; i < allKeywords.Length; i++)
            {
                TerminalKeyword keyword = allKeywords[i];
                if (keyword != null && string.Equals(keyword.word, word, System.StringComparison.Ordinal))
                {
                    reference = keyword;
                    break;
                }
            }
            if (!ReferenceEquals(reference, noun))
            {
                return false;
            }
            // Only the first buy entry that uses this noun keyword counts as reachable; later
            // entries sharing the noun return false.
            for (int i = 0; i < buyNouns.Length; i++)
            {
                CompatibleNoun candidate = buyNouns[i];
                if (candidate != null && ReferenceEquals(candidate.noun, noun))
                {
                    return ReferenceEquals(candidate, own);
                }
            }
            return false;
        }

        /// <summary>
        /// Scans each unlockable id from 0 to UnlockableCount - 1 that no buy noun named. It adds
        /// an id only when its shop node is valid, points back at the same id, has a non-negative
        /// cost and is a confirmation node. The unlockable must also be named, not a suit and not
        /// vanilla. It must then classify as a modded upgrade or carry an explicit override, so a
        /// furniture unlockable with no override is skipped.
        /// </summary>
        private static void DiscoverShopNodes(IStoreLookups lookups, StoreClassificationOverrides overrides,
            System.Collections.Generic.HashSet<int> named, List<StoreEntry> into)
        {
            int count = lookups.UnlockableCount;
            for (int id = 0; id < count; id++)
            {
                TerminalNode node;
                bool invalid;
                if (named.Contains(id) || !lookups.TryGetShopNode(id, out node, out invalid) || invalid || node == null)
                {
                    continue;
                }

                StoreUnlockableFacts facts;
                // The back-reference check drops a shop node that is stored under one id but
                // belongs to another unlockable.
                if (node.shipUnlockableID != id || node.itemCost < 0 || !node.isConfirmationNode
                    || !lookups.TryGetUnlockable(id, node, out facts) || facts.IsSuit || string.IsNullOrWhiteSpace(facts.Name)
                    || VanillaUnlockables.IsVanilla(facts.UnlockableId, facts.Name))
                {
                    continue;
                }

                StoreClassificationOverride classification = (overrides ?? StoreClassificationOverrides.Empty).Lookup(facts.Name, null);
                StoreEntryKind kind;
                bool moddedUpgrade;
                if (!StoreEntryClassifier.TryClassify(StoreNounSource.ShipUnlockable, in facts, classification, out kind, out moddedUpgrade)
                    || (!moddedUpgrade && classification == StoreClassificationOverride.None))
                {
                    continue;
                }

                into.Add(new StoreEntry
                {
                    Name = facts.Name,
                    Kind = kind,
                    ListUnderShip = moddedUpgrade,
                    Price = node.itemCost,
                    Owned = facts.Owned,
                    InStorage = facts.InStorage,
                    InStock = facts.InStock,
                    ShipUnlockableId = id,
                    Node = node,
                });
            }
        }

        /// <summary>
        /// Identity comparison for nodes, so the set dedupes by instance whatever equality
        /// TerminalNode defines.
        /// </summary>
        private sealed class NodeReferenceComparer : IEqualityComparer<TerminalNode>
        {
            internal static readonly NodeReferenceComparer Instance = new NodeReferenceComparer();

            public bool Equals(TerminalNode x, TerminalNode y) { return ReferenceEquals(x, y); }
            public int GetHashCode(TerminalNode obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
