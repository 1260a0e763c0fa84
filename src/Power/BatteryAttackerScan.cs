/*
 * Throttles and caches a filtered list of attacker candidates. TryBeginScan allows one scan per
 * 0.25 seconds unless a scan is due, Rebuild refills the list from a spawned list, and Reset
 * empties it so the next TryBeginScan succeeds.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Power;

internal sealed class BatteryAttackerScan<T> where T : class
{
    internal const float IntervalSeconds = 0.25f;

    private readonly List<T> _candidates = new List<T>();
    private bool _scanDue = true;
    private float _nextScanAt;

    internal int ScanCount { get; private set; }
    internal IReadOnlyList<T> Candidates => _candidates;

    internal bool TryBeginScan(float now)
    {
        // For example, after a scan at 1.0 the next call is refused until now reaches 1.25.
        if (!_scanDue && now < _nextScanAt) return false;
        _scanDue = false;
        _nextScanAt = now + IntervalSeconds;
        ScanCount++;
        return true;
    }

    /// <summary>
    /// Rebuilds the reusable candidate list only.
    /// </summary>
    internal void Rebuild(List<T> spawned, Func<T, bool> isLive, Func<T, bool> isEligible)
    {
        // The same list instance is reused, so anyone holding Candidates sees it change after each
        // Rebuild.
        _candidates.Clear();
        if (spawned == null) return;
        for (var i = 0; i < spawned.Count; i++)
        {
            var candidate = spawned[i];
            if (candidate != null && isLive(candidate) && isEligible(candidate))
                _candidates.Add(candidate);
        }
    }

    internal void Reset()
    {
        _candidates.Clear();
        _scanDue = true;
    }
}
