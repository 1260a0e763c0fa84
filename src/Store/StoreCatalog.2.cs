/*
 * Turns the terminal's buy keyword into a list of classified StoreEntry objects. Discover finds
 * the buy verb and walks its compatible nouns. For each result node it picks a source by which
 * index is set: unlockable, item or vehicle. It then pulls name, price and ownership through
 * IStoreLookups into the plain fact structs. An override parsed from config by
 * StoreClassificationOverrides is looked up by name, then by noun, and StoreEntryClassifier either
 * picks the entry kind or drops the noun. Per-source seen sets ensure each unlockable, item,
 * vehicle or other node yields at most one entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TelviVia.ShipSystems.Store
{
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

        internal StoreUnlockableFacts(
            string name, bool alwaysInStock, bool placeable, bool isSuit, bool owned, bool inStorage, bool inStock,
            StoreModHint hint = StoreModHint.None)
        {
            Name = name; AlwaysInStock = alwaysInStock; Placeable = placeable;
            IsSuit = isSuit; Owned = owned; InStorage = inStorage; InStock = inStock; Hint = hint;
        }
    }

    internal readonly struct StoreItemFacts
    {
        internal readonly string Name;
        internal readonly int Price;
        internal StoreItemFacts(string name, int price) { Name = name; Price = price; }
    }

    internal readonly struct StoreVehicleFacts
    {
        internal readonly string Name;
        internal readonly int Price;
        internal StoreVehicleFacts(string name, int price) { Name = name; Price = price; }
    }

	    internal sealed class StoreEntry
	    {
	        internal string Name;
        internal string Noun;
        internal string SubmitText;
        internal StoreEntryKind Kind;
        internal int Price;
        internal bool Owned;
        internal bool InStorage;
        internal bool InStock;
        internal TerminalNode Node;
        /// <summary>
        /// -1 means the entry did not come from this source; Discover sets at most one of the three
        /// indices.
        /// </summary>
        internal int ShipUnlockableId = -1;
        internal int BuyItemIndex = -1;
        internal int BuyVehicleIndex = -1;
	    }

	    internal sealed class StoreClassificationOverrides
	    {
	        internal static readonly StoreClassificationOverrides Empty = new StoreClassificationOverrides(null);

	        private readonly Dictionary<string, StoreClassificationOverride> _entries;

	        private StoreClassificationOverrides(Dictionary<string, StoreClassificationOverride> entries)
	        {
	            _entries = entries;
	        }

	        /// <summary>
	        /// Tokens are split on commas, semicolons and line breaks, and each must be name=value
	        /// with the value matched case-insensitively. For example "Teleporter=Hide; lamp =
	        /// furniture, oops" stores two entries and rejects "oops". A repeated name keeps its
	        /// last value, and names compare case-insensitively.
	        /// </summary>
	        internal static StoreClassificationOverrides Parse(string config, List<string> rejected = null)
	        {
	            if (string.IsNullOrWhiteSpace(config)) return Empty;

	            var entries = new Dictionary<string, StoreClassificationOverride>(StringComparer.OrdinalIgnoreCase);
	            string[] tokens = config.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
	            for (int i = 0; i < tokens.Length; i++)
	            {
	                string entry = tokens[i].Trim();
	                int separator = entry.IndexOf('=');
	                string name = separator < 0 ? string.Empty : entry.Substring(0, separator).Trim();
	                string rawValue = separator < 0 ? string.Empty : entry.Substring(separator + 1).Trim();
	                StoreClassificationOverride value;
	                if (string.Equals(rawValue, "Upgrade", StringComparison.OrdinalIgnoreCase))
	                    value = StoreClassificationOverride.Upgrade;
	                else if (string.Equals(rawValue, "Furniture", StringComparison.OrdinalIgnoreCase))
	                    value = StoreClassificationOverride.Furniture;
	                else if (string.Equals(rawValue, "Hide", StringComparison.OrdinalIgnoreCase))
	                    value = StoreClassificationOverride.Hide;
	                else
	                    value = StoreClassificationOverride.None;

	                // A token with no '=', an empty name or an unknown value is added to rejected
	                // when a list was given, and otherwise dropped silently.
	                if (name.Length == 0 || value == StoreClassificationOverride.None)
	                {
	                    rejected?.Add(entry);
	                    continue;
	                }
	                entries[name] = value;
	            }

	            // With no valid entries the shared Empty instance is returned, and its Lookup
	            // always gives None.
	            return entries.Count == 0 ? Empty : new StoreClassificationOverrides(entries);
	        }

	        internal StoreClassificationOverride Lookup(string name, string noun)
	        {
	            if (_entries == null) return StoreClassificationOverride.None;
	            StoreClassificationOverride value;
	            // The display name is tried before the terminal noun, so an entry keyed by the
	            // name wins when both match.
	            if (name != null && _entries.TryGetValue(name, out value)) return value;
	            return noun != null && _entries.TryGetValue(noun, out value)
	                ? value
	                : StoreClassificationOverride.None;
	        }
	    }

    // Collects the terminal's buy entries and classifies them.
    internal static class StoreCatalog
    {
        internal const string BuyVerb = "buy";

        internal static TerminalKeyword FindBuyVerb(TerminalKeyword[] allKeywords)
        {
            if (allKeywords == null) return null;
            for (int i = 0; i < allKeywords.Length; i++)
            {
                TerminalKeyword keyword = allKeywords[i];
                // Returns the first verb keyword whose word is buy in any letter case; later
                // matches are ignored.
                if (keyword != null && keyword.isVerb
                    && string.Equals(keyword.word, BuyVerb, StringComparison.OrdinalIgnoreCase))
                    return keyword;
            }
            return null;
        }

        internal static void Discover(
            TerminalKeyword[] allKeywords, IStoreLookups lookups, StoreClassificationOverrides overrides,
            List<StoreEntry> into)
        {
            into.Clear();
            TerminalKeyword buy = FindBuyVerb(allKeywords);
            if (buy == null || buy.compatibleNouns == null) return;

            // Each source has its own seen set, so an item and an unlockable sharing an index
            // number do not collide.
            var seenUnlockables = new HashSet<int>();
            var seenItems = new HashSet<int>();
            var seenVehicles = new HashSet<int>();
            var seenOpaqueNodes = new HashSet<TerminalNode>(NodeReferenceComparer.Instance);
            foreach (CompatibleNoun compatibleNoun in buy.compatibleNouns)
            {
                if (compatibleNoun == null || compatibleNoun.noun == null || compatibleNoun.result == null) continue;

                TerminalNode node = compatibleNoun.result;
                string noun = compatibleNoun.noun.word;
                string name;
                StoreEntryKind kind;
                StoreNounSource source;
                StoreUnlockableFacts unlockable = default;
                int price;
                // Defaults for items, vehicles and other nodes are not owned, not in storage and
                // in stock; only unlockables overwrite them from their facts.
                bool owned = false, storage = false, inStock = true;
                int unlockableId = -1, itemIndex = -1, vehicleIndex = -1;

                if (node.shipUnlockableID >= 0)
                {
                    // The id is marked seen before the lookup. If the lookup fails for the first
                    // noun, later nouns pointing at the same unlockable are skipped too. If it
                    // succeeds, the first noun's word becomes the entry's noun and submit text.
                    if (!seenUnlockables.Add(node.shipUnlockableID)
                        || !lookups.TryGetUnlockable(node.shipUnlockableID, node, out unlockable))
                        continue;
                    source = StoreNounSource.ShipUnlockable;
                    name = unlockable.Name;
                    price = node.itemCost;
                    owned = unlockable.Owned; storage = unlockable.InStorage; inStock = unlockable.InStock;
                    unlockableId = node.shipUnlockableID;
                }
                else if (node.buyItemIndex >= 0)
                {
                    StoreItemFacts item;
                    if (!seenItems.Add(node.buyItemIndex) || !lookups.TryGetItem(node.buyItemIndex, out item))
                        continue;
                    name = item.Name;
                    source = StoreNounSource.Item;
                    price = item.Price;
                    itemIndex = node.buyItemIndex;
                }
                else if (node.buyVehicleIndex >= 0)
                {
                    StoreVehicleFacts vehicle;
                    if (!seenVehicles.Add(node.buyVehicleIndex)
                        || !lookups.TryGetVehicle(node.buyVehicleIndex, node, out vehicle))
                        continue;
                    name = vehicle.Name;
                    source = StoreNounSource.Vehicle;
                    price = vehicle.Price;
                    vehicleIndex = node.buyVehicleIndex;
                }
                else
                {
                    // Nodes with no index are deduplicated by reference, so two nouns sharing one
                    // result node give one entry named by the first noun.
                    if (!seenOpaqueNodes.Add(node)) continue;
                    source = StoreNounSource.Other;
                    name = noun;
                    price = node.itemCost;
                }
                // Unlockables and other nodes are priced from node.itemCost, items and vehicles
                // from the lookup facts. A negative price drops the noun, while zero is kept.
                if (price < 0) continue;
                // A blank looked-up name falls back to the noun word.
                if (String.IsNullOrWhiteSpace(name)) name = noun;

                // unlockable stays default for non-unlockable sources. A null overrides argument
                // is treated as Empty, and a false result from the classifier drops the noun.
                if (!StoreEntryClassifier.TryClassify(
                    source, in unlockable, (overrides ?? StoreClassificationOverrides.Empty).Lookup(name, noun), out kind)) continue;
                into.Add(new StoreEntry
                {
                    Name = name, Noun = noun, SubmitText = "buy " + noun,
                    Kind = kind, Price = price, Owned = owned, InStorage = storage, InStock = inStock,
                    ShipUnlockableId = unlockableId, BuyItemIndex = itemIndex,
                    BuyVehicleIndex = vehicleIndex, Node = node,
                });
            }
        }

        private sealed class NodeReferenceComparer : IEqualityComparer<TerminalNode>
        {
            internal static readonly NodeReferenceComparer Instance = new NodeReferenceComparer();
            public bool Equals(TerminalNode x, TerminalNode y) => ReferenceEquals(x, y);
            public int GetHashCode(TerminalNode obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
