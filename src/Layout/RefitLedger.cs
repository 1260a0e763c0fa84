using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// An upgrade and the level the client owns for it.
    /// </summary>
    internal readonly struct RefitLevel
    {
        public readonly ShipUpgradeId Id;
        public readonly int Level;

        public RefitLevel(ShipUpgradeId id, int level)
        {
            Id = id;
            Level = level;
        }
    }

    /// <summary>
    /// The source of truth for refit ownership: for each upgrade, the owned
    /// level. Inactive upgrade IDs read as not owned.
    /// </summary>
    internal sealed class RefitLedger
    {
        private Dictionary<ShipUpgradeId, int> _levels = new();
        /// <summary>
        /// Null means stale and is rebuilt on the next read of Levels; an empty ledger keeps the
        /// shared empty array instead.
        /// </summary>
        private IReadOnlyList<RefitLevel> _orderedLevels = Array.Empty<RefitLevel>();

        /// <summary>
        /// Owned levels in ascending upgrade-id order, for deterministic
        /// replication and save. Owns a snapshot array that MUST NOT be
        /// mutated, cached until the next change.
        /// </summary>
        public IReadOnlyList<RefitLevel> Levels
        {
            get
            {
                if (_orderedLevels == null)
                {
                    RefitLevel[] levels = new RefitLevel[_levels.Count];
                    int write = 0;
                    foreach (KeyValuePair<ShipUpgradeId, int> pair in _levels)
                    {
                        levels[write++] = new RefitLevel(pair.Key, pair.Value);
                    }

                    Array.Sort(levels, static (left, right) => ((int)left.Id).CompareTo((int)right.Id));
                    _orderedLevels = Array.AsReadOnly(levels);
                }

                return _orderedLevels;
            }
        }

        public int Count => _levels.Count;

        public int LevelOf(ShipUpgradeId id)
        {
            // An inactive id reads as zero even while stored, so it still counts toward Count and
            // still appears in Levels.
            return ShipUpgradeCatalog.IsActive(id) && _levels.TryGetValue(id, out int level) ? level : 0;
        }

        public bool Owns(ShipUpgradeId id)
        {
            return LevelOf(id) >= 1;
        }

        /// <summary>
        /// Set an upgrade's owned level. Level 0 removes ownership; negative
        /// levels and levels beyond the catalog maximum are refused. Returns
        /// true when ownership changed.
        /// </summary>
        public bool SetLevel(ShipUpgradeId id, int level)
        {
            if (level < 0)
            {
                return false;
            }

            if (level == 0)
            {
                if (!_levels.Remove(id))
                {
                    return false;
                }

                // Only the removal path can empty the ledger, so it resets to the shared empty
                // array rather than rebuilding.
                _orderedLevels = _levels.Count == 0 ? Array.Empty<RefitLevel>() : null;
                return true;
            }

            // An id with no catalog entry is presumed to give a maximum below 1, so it can be
            // removed but never set.
            if (level > ShipUpgradeCatalog.MaxLevelOf(id))
            {
                return false;
            }

            if (_levels.TryGetValue(id, out int current) && current == level)
            {
                return false;
            }

            _levels[id] = level;
            _orderedLevels = null;
            return true;
        }

        /// <summary>
        /// Remove ownership of every upgrade. Returns true when something was
        /// owned.
        /// </summary>
        public bool Clear()
        {
            if (_levels.Count == 0)
            {
                return false;
            }

            _levels.Clear();
            _orderedLevels = Array.Empty<RefitLevel>();
            return true;
        }

        /// <summary>
        /// Make the ledger exactly the given owned set: levels below 1 or
        /// beyond the catalog maximum and duplicate IDs (first occurrence
        /// wins) are dropped. The whole set is swapped in at once. Returns
        /// true when ownership changed; null clears.
        /// </summary>
        public bool ReplaceWith(IEnumerable<RefitLevel> levels)
        {
            if (levels == null)
            {
                return Clear();
            }

            // The new set is built apart and swapped in only when it differs, so a failed
            // comparison leaves the cached order untouched.
            Dictionary<ShipUpgradeId, int> replacement = [];
            foreach (RefitLevel entry in levels)
            {
                if (entry.Level >= 1
                    && entry.Level <= ShipUpgradeCatalog.MaxLevelOf(entry.Id)
                    && !replacement.ContainsKey(entry.Id))
                {
                    replacement.Add(entry.Id, entry.Level);
                }
            }

            // The comparison uses raw stored levels, so entries for inactive ids still count as a
            // difference.
            if (SameLevels(replacement))
            {
                return false;
            }

            _levels = replacement;
            _orderedLevels = _levels.Count == 0 ? Array.Empty<RefitLevel>() : null;
            return true;
        }

        /// <summary>
        /// The layout the owned set resolves to given whether the widening
        /// and two-story patches are actually installed on this instance.
        /// Ownership alone never changes the resolved layout.
        /// </summary>
        public ShipLayoutType ComputeLayout(bool widerInstalled, bool twoStoryInstalled)
        {
            // An owned upgrade whose patch is missing is ignored, so a save from a patched
            // instance resolves to Vanilla elsewhere.
            bool widerOwned = widerInstalled && Owns(ShipUpgradeId.WiderShip);
            bool twoStoryOwned = twoStoryInstalled && Owns(ShipUpgradeId.TwoStoryShip);
            if (widerOwned && twoStoryOwned)
            {
                return ShipLayoutType.WiderAndTwoStory;
            }

            if (widerOwned)
            {
                return ShipLayoutType.Wider;
            }

            if (twoStoryOwned)
            {
                return ShipLayoutType.TwoStory;
            }

            return ShipLayoutType.Vanilla;
        }

        private bool SameLevels(Dictionary<ShipUpgradeId, int> other)
        {
            if (other.Count != _levels.Count)
            {
                return false;
            }

            foreach (KeyValuePair<ShipUpgradeId, int> pair in other)
            {
                if (!_levels.TryGetValue(pair.Key, out int level) || level != pair.Value)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
