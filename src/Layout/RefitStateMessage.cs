/*
 * Carries a snapshot of ship refit state between host and peers: owned upgrade levels, priced
 * offers, an applied and a target layout, and two flags. FromHost builds it from host data, and
 * ToWire flattens it into an int array. TryFromWire checks the array's length, counts, layouts,
 * flags, prices and levels before it builds anything, and returns false with a null message on the
 * first failure. TryGetOffer looks up a price by upgrade id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.ShipSystems.Layout;

/// <summary>
/// The constructor is private and every property is get-only, so instances come only from FromHost
/// or TryFromWire.
/// </summary>
internal sealed class RefitStateMessage
{
    /// <summary>
    /// The five fixed words leave 123 words for pairs, so at most 61 owned and offered entries
    /// combined fit.
    /// </summary>
    public const int MaxWireLength = 128;

    public IReadOnlyList<RefitLevel> Owned { get; }
    public IReadOnlyList<RefitOffer> Offered { get; }
    public ShipLayoutType Applied { get; }
    public ShipLayoutType Target { get; }
    public bool RefitActive { get; }
    public bool RefitDue { get; }

    private RefitStateMessage(
        IReadOnlyList<RefitLevel> owned,
        IReadOnlyList<RefitOffer> offered,
        ShipLayoutType applied,
        ShipLayoutType target,
        bool refitActive,
        bool refitDue)
    {
        Owned = owned;
        Offered = offered;
        Applied = applied;
        Target = target;
        RefitActive = refitActive;
        RefitDue = refitDue;
    }

    public static RefitStateMessage FromHost(
        RefitLedger owned,
        IReadOnlyList<RefitOffer> offered,
        ShipLayoutType applied,
        ShipLayoutType target,
        bool refitActive,
        bool refitDue)
    {
        // Offers are copied into a private array, so later changes to the caller's list do not
        // reach the message.
        IReadOnlyList<RefitOffer> offers = Array.Empty<RefitOffer>();
        if (offered.Count > 0)
        {
            var copy = new RefitOffer[offered.Count];
            for (var i = 0; i < copy.Length; i++) copy[i] = offered[i];
            offers = Array.AsReadOnly(copy);
        }

        return new RefitStateMessage(owned.Levels, offers, applied, target, refitActive, refitDue);
    }

    /// <summary>
    /// Scans linearly and returns the first matching offer's price; on a miss, price is 0.
    /// </summary>
    public bool TryGetOffer(ShipUpgradeId id, out int price)
    {
        for (var i = 0; i < Offered.Count; i++)
        {
            if (Offered[i].Id != id) continue;
            price = Offered[i].Price;
            return true;
        }

        price = 0;
        return false;
    }

    // Payload: [ownedCount, (id, level)*, offeredCount, (id, price)*, applied, target,
    // flags]. The count words double as the parser's integrity contract: 5 + 2n + 2m
    // must be exactly the array length, so a mangled message never half-applies.
    public int[] ToWire()
    {
        // Each owned and offered entry takes two words, plus five fixed words; for example, 1
        // owned and 2 offered give 2 + 4 + 5 = 11.
        var wire = new int[(Owned.Count * 2) + (Offered.Count * 2) + 5];
        wire[0] = Owned.Count;
        var i = 1;
        for (var o = 0; o < Owned.Count; o++)
        {
            wire[i++] = (int)Owned[o].Id;
            wire[i++] = Owned[o].Level;
        }

        wire[i++] = Offered.Count;
        for (var f = 0; f < Offered.Count; f++)
        {
            wire[i++] = (int)Offered[f].Id;
            wire[i++] = Offered[f].Price;
        }

        wire[i++] = (int)Applied;
        wire[i++] = (int)Target;
        // RefitActive is bit 1 and RefitDue is bit 2, so both true encode as 3.
        wire[i] = (RefitActive ? 1 : 0) | (RefitDue ? 2 : 0);
        return wire;
    }

    public static bool TryFromWire(IReadOnlyList<int> payload, out RefitStateMessage? message)
    {
        message = null;
        if (payload == null) return false;

        var length = payload.Count;
        // Five words is the smallest payload: both counts zero, plus applied, target and flags.
        if (length < 5 || length > MaxWireLength) return false;

        var ownedCount = payload[0];
        // Bounding ownedCount by the words left after the fixed five keeps offeredCountIndex
        // inside the array before it is read.
        if (ownedCount < 0 || ownedCount > (length - 5) / 2) return false;

        var offeredCountIndex = 1 + (ownedCount * 2);
        var offeredCount = payload[offeredCountIndex];
        // These are the words between the offered count and the three trailing words; for example,
        // length 9 with ownedCount 1 gives index 3 and 9 - 3 - 1 - 3 = 2, so offeredCount must be
        // 1.
        var remaining = length - offeredCountIndex - 1 - 3;
        if (offeredCount < 0 || remaining < 0 || remaining % 2 != 0) return false;
        if (offeredCount != remaining / 2) return false;

        var appliedIndex = length - 3;
        var applied = payload[appliedIndex];
        var target = payload[appliedIndex + 1];
        var flags = payload[appliedIndex + 2];
        if (!IsDefinedLayout(applied) || !IsDefinedLayout(target) || flags < 0 || flags > 3) return false;

        // Offers for inactive or repeated upgrades are dropped, and a repeated owned
        // upgrade keeps its first level.
        List<RefitOffer>? offered = null;
        var index = offeredCountIndex + 1;
        for (var i = 0; i < offeredCount; i++)
        {
            var id = (ShipUpgradeId)payload[index++];
            var price = payload[index++];
            // One negative price rejects the whole payload, rather than dropping just that offer.
            if (price < 0)
            {
                return false;
            }

            if (!ShipUpgradeCatalog.IsActive(id))
            {
                continue;
            }

            // The list is created only at the first active offer, so a payload with none ends up
            // with the shared empty array.
            offered ??= new List<RefitOffer>(Math.Min(offeredCount, ShipUpgradeCatalog.All.Count));
            var repeated = false;
            for (var j = 0; j < offered.Count; j++)
            {
                if (offered[j].Id != id) continue;
                repeated = true;
                break;
            }

            if (!repeated)
            {
                offered.Add(new RefitOffer(id, price));
            }
        }

        var owned = new RefitLedger();
        for (var i = 0; i < ownedCount; i++)
        {
            // Owned pairs start right after word 0, so pair i sits at 1 + 2i and 2 + 2i.
            var id = (ShipUpgradeId)payload[1 + (i * 2)];
            var level = payload[2 + (i * 2)];
            // Every level stored here is at least 1, which lets the zero test below treat zero as
            // an id not yet seen.
            if (level < 1)
            {
                return false;
            }

            if (owned.LevelOf(id) == 0)
            {
                owned.SetLevel(id, level);
            }
        }

        IReadOnlyList<RefitOffer> offers = offered == null ? Array.Empty<RefitOffer>() : offered.AsReadOnly();

        message = new RefitStateMessage(
            owned.Levels,
            offers,
            (ShipLayoutType)applied,
            (ShipLayoutType)target,
            (flags & 1) != 0,
            (flags & 2) != 0);
        return true;
    }

    /// <summary>
    /// Checks only the 0 to 3 range, not the ShipLayoutType declaration itself.
    /// </summary>
    private static bool IsDefinedLayout(int value)
    {
        return value >= 0 && value <= 3;
    }
}
