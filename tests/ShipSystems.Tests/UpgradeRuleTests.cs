// Rule tests for the ship upgrades: pricing, the purchase and grant gates, the save line, starting
// upgrades, the lever's refit decision, the wider-ship sides and the fuel cut. Enum values are passed
// by name because the rule types are internal.
using System;
using System.Collections.Generic;
using System.Linq;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Upgrades.FuelEfficiency;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// The tests call the rule types directly, with no session, so each case checks inputs against a
/// result. The helpers at the bottom turn "id:level" text into RefitLevel lists and ledgers and
/// back, so ledger state can be written and compared as one string.
/// </summary>
public class UpgradeRuleTests
{
    /// <summary>
    /// The rows give the multipliers: 400 becomes 640 at level 2 (×1.6) and 960 at level 3 (×2.4),
    /// and a request past the table reuses the last one. PaintJobs charges the level-one price only
    /// when no scheme is held, and 0 otherwise. A negative level-one price gives 0.
    /// </summary>
    [Theory]
    [InlineData("FuelEfficiency", 400, 0, 1, 400)]
    [InlineData("FuelEfficiency", 400, 1, 2, 640)]
    [InlineData("FuelEfficiency", 400, 2, 3, 960)]
    [InlineData("FuelEfficiency", 400, 2, 7, 960)]      // beyond the table: last multiplier
    [InlineData("FuelEfficiency", 45, 0, 2, 72)]
    [InlineData("Beacon", 75, 1, 2, 120)]
    [InlineData("PaintJobs", 250, 0, 5, 250)]           // first scheme costs the level-one price
    [InlineData("PaintJobs", 250, 2, 6, 0)]             // switching an owned scheme is free
    [InlineData("SurgeGuard", -50, 0, 1, 0)]
    [InlineData(null, 300, 0, 3, 300)]                  // no definition: level-one price
    public void RefitPricingPricesEachLevel(string upgrade, int levelOnePrice, int current, int requested, int expected)
    {
        // A null name passes a null definition, which PriceFor answers with the level-one price
        // unchanged.
        ShipUpgradeDefinition definition = upgrade == null ? null : Definition(upgrade);
        Assert.Equal(expected, RefitPricing.PriceFor(definition, levelOnePrice, current, requested));
    }

    [Fact]
    public void RefitPricingRoundsHalfAwayFromZeroAndPinsHugePrices()
    {
        // Built by hand so level 2 has multiplier 1.5: 75 × 1.5 = 112.5.
        var halves = new ShipUpgradeDefinition(ShipUpgradeId.Beacon, "B", "", "", "B", "Beacon", 75,
            maxLevel: 2, levelPriceMultipliers: new[] { 1f, 1.5f });
        // 112.5 must come out 113, half away from zero; rounding half to even would give 112.
        Assert.Equal(113, RefitPricing.PriceFor(halves, 75, 1, 2));
        // int.MaxValue × 1.5 does not fit in an int, and the price must stay pinned at
        // int.MaxValue.
        Assert.Equal(int.MaxValue, RefitPricing.PriceFor(halves, int.MaxValue, 1, 2));
    }

    /// <summary>
    /// Most rows fail one check. Some fail two to show which is evaluated first: out of orbit with
    /// the mod also missing reports NotInOrbit, and WiderShip skipping to level 2 without its mod
    /// reports ModNotInstalled. Credits of 499 against a cost of 500 fail only the credit check. A
    /// held PaintJobs scheme 4 can switch to scheme 1 at cost 0.
    /// </summary>
    [Theory]
    [InlineData("SurgeGuard", true, true, true, true, 0, 1, true, 500, 500, "Success")]
    [InlineData("SurgeGuard", false, true, true, true, 0, 1, true, 500, 500, "NotAvailable")]
    [InlineData("SurgeGuard", true, false, true, true, 0, 1, true, 500, 500, "NotAvailable")]
    [InlineData("SurgeGuard", true, true, false, false, 0, 1, true, 500, 500, "NotInOrbit")]   // orbit before mod
    [InlineData("WiderShip", true, true, true, false, 0, 2, true, 500, 500, "ModNotInstalled")] // mod before level
    [InlineData("SurgeGuard", true, true, true, true, 1, 1, true, 500, 500, "NotAvailable")]    // already owned
    [InlineData("FuelEfficiency", true, true, true, true, 0, 2, true, 0, 500, "NotAvailable")]  // no skipping levels
    [InlineData("FuelEfficiency", true, true, true, true, 3, 4, true, 0, 500, "NotAvailable")]  // past the top
    [InlineData("PaintJobs", true, true, true, true, 4, 4, true, 0, 500, "NotAvailable")]       // the scheme held
    [InlineData("PaintJobs", true, true, true, true, 4, 1, true, 0, 0, "Success")]              // any other scheme
    [InlineData("SurgeGuard", true, true, true, true, 0, 1, false, 500, 500, "NoTerminal")]
    [InlineData("SurgeGuard", true, true, true, true, 0, 1, true, 500, 499, "NotEnoughCredits")]
    [InlineData("EmpPulse", true, true, true, true, 0, 1, true, 0, 500, "NotAvailable")]         // retired id
    public void RefitPurchaseRulesEvaluateChecksInOrder(string upgrade, bool enabled, bool quotaUnlocked, bool inOrbit,
        bool modInstalled, int current, int requested, bool terminal, int cost, int credits, string expected)
    {
        // Id parses the name with Enum.Parse, so the retired EmpPulse must still be an enum member
        // even though Evaluate refuses it.
        var context = new RefitPurchaseContext(Id(upgrade), enabled, quotaUnlocked, inOrbit, modInstalled,
            current, requested, terminal, cost, credits);
        // Comparing through ToString keeps the expected result a plain string in InlineData.
        Assert.Equal(expected, RefitPurchaseRules.Evaluate(context).ToString());
    }

    /// <summary>
    /// A grant raises the owned level by one, so DoorCapacitor at 1 becomes 2. For PaintJobs a
    /// grant gives only the first scheme, and only when none is held. A held scheme, or
    /// DoorCapacitor at 3, reports AlreadyOwned.
    /// </summary>
    [Theory]
    [InlineData("DoorCapacitor", true, true, true, true, 1, "Granted", 2)]
    [InlineData("PaintJobs", true, true, true, true, 0, "Granted", 1)]
    [InlineData("PaintJobs", true, true, true, true, 3, "AlreadyOwned", 0)]  // a grant never switches schemes
    [InlineData("DoorCapacitor", true, true, true, true, 3, "AlreadyOwned", 0)]
    [InlineData("DoorCapacitor", false, true, true, true, 0, "Disabled", 0)]
    [InlineData("DoorCapacitor", true, false, true, true, 0, "Locked", 0)]
    [InlineData("DoorCapacitor", true, true, false, true, 0, "WrongPhase", 0)]
    [InlineData("ShipCameras", true, true, true, false, 0, "RequiredModMissing", 0)]
    [InlineData("EmpPulse", true, true, true, true, 0, "UnknownUpgrade", 0)]
    public void RefitPurchaseRulesEvaluateGrant(string upgrade, bool enabled, bool quotaUnlocked, bool inOrbit,
        bool modInstalled, int current, string expected, int expectedLevel)
    {
        var context = new RefitGrantContext(Id(upgrade), enabled, quotaUnlocked, inOrbit, modInstalled, current);
        Assert.Equal(expected, RefitPurchaseRules.EvaluateGrant(context, out int level).ToString());
        // Every refused grant leaves the out level at 0.
        Assert.Equal(expectedLevel, level);
    }

    [Fact]
    public void RefitPurchaseRulesBuildOffersKeepsEnabledUpgradesWithTheirModInIdOrder()
    {
        // The three delegates decide, per id, whether the upgrade is enabled, whether its mod is
        // installed, and its price. Turret is disabled, and WiderShip and ShipCameras lack their
        // mod, so all three drop out.
        IReadOnlyList<RefitOffer> offers = RefitPurchaseRules.BuildOffers(
            id => id != ShipUpgradeId.Turret,
            id => id != ShipUpgradeId.WiderShip && id != ShipUpgradeId.ShipCameras,
            id => id == ShipUpgradeId.Beacon ? -10 : (int)id * 100);

        // The offers come out in ascending numeric id order, whatever order the catalog uses.
        Assert.Equal(new[] { 2, 3, 5, 6, 7, 9, 11, 12, 13 }, offers.Select(offer => (int)offer.Id));
        // Beacon's price of -10 becomes 0; the offer is kept.
        Assert.Equal(0, offers.Single(offer => offer.Id == ShipUpgradeId.Beacon).Price);
        // FuelEfficiency is id 7, so the price delegate gives 7 × 100 = 700.
        Assert.Equal(700, offers.Single(offer => offer.Id == ShipUpgradeId.FuelEfficiency).Price);
        // With every upgrade disabled the result is an empty list, not null.
        Assert.Empty(RefitPurchaseRules.BuildOffers(_ => false, _ => true, _ => 1));
    }

    /// <summary>
    /// Names are trimmed and matched case-insensitively against enum names, and only for ids with a
    /// catalog entry. Numeric strings and display titles with spaces are refused.
    /// </summary>
    [Theory]
    [InlineData(" fuelEFFICIENCY ", "FuelEfficiency")]
    [InlineData("WiderShip", "WiderShip")]
    [InlineData("EmpPulse", null)]         // no catalog entry
    [InlineData("7", null)]                // numbers are not names
    [InlineData("Fuel Efficiency", null)]  // config names are not ids
    [InlineData("   ", null)]
    [InlineData(null, null)]
    public void RefitPurchaseRulesResolveUpgradeNames(string name, string expected)
    {
        bool resolved = RefitPurchaseRules.TryResolveUpgradeName(name, out ShipUpgradeId upgrade);
        // The call must succeed exactly when the row expects a name. The out value is checked only
        // on success.
        Assert.Equal(expected != null, resolved);
        if (resolved) Assert.Equal(expected, upgrade.ToString());
    }

    /// <summary>
    /// After a case-sensitive "v2" header, the line holds ";"-separated id:level pairs; any other
    /// line is read as v1, bare ids at level 1. Per id the first in-range entry wins: in "7:9;7:1"
    /// the 9 is out of range, so the later 7:1 fills the slot. Encode always writes the header,
    /// then pairs in ascending id order, so empty or null input re-encodes as just "v2".
    /// </summary>
    [Theory]
    [InlineData("v2;7:2;3:5", "v2;3:5;7:2")]        // v2 pairs, written back in id order
    [InlineData(" v2 ;5:1", "v2;5:1")]
    [InlineData("1;3", "v2;1:1;3:1")]               // v1: bare ids at level 1
    [InlineData("v2;7:2;7:3", "v2;7:2")]            // first occurrence wins
    [InlineData("v2;7:9;7:1", "v2;7:1")]            // out of range dropped, a later duplicate fills it
    [InlineData("v2;8:1;42:1;9:0;9:2", "v2;9:2")]   // retired, unknown and zero levels dropped
    [InlineData("v2;x:1;5;;6:-1", "v2")]            // malformed entries skipped
    [InlineData("V2;5:1", "v2")]                    // not the header: read as v1, nothing parses
    [InlineData("", "v2")]
    [InlineData(null, "v2")]
    public void RefitSaveCodecDecodesV1AndV2Lines(string saved, string reencoded)
    {
        var ledger = new RefitLedger();
        // The decoded list is checked only after going through ReplaceWith and Encode, so each
        // expected string reflects both the decoder's filtering and the encoder's order.
        ledger.ReplaceWith(RefitSaveCodec.Decode(saved));
        Assert.Equal(reencoded, RefitSaveCodec.Encode(ledger));
    }

    /// <summary>
    /// Entries are comma-separated "title[:level]", matched case-insensitively against display
    /// titles ("Brighter Floodlights" gives id 9) or enum names ("paintjobs"). A bare levelled
    /// entry takes its top level (Fuel Efficiency gives 7:3), and a bare PaintJobs takes scheme 1.
    /// Too-high levels clamp (Floodlights 5 gives 9:2). Unlike the save codec, duplicates are kept
    /// in order. In the fifth row each bad entry warns once, five in all, while empty entries
    /// between commas are skipped without a warning.
    /// </summary>
    [Theory]
    [InlineData("Wider Ship, Fuel Efficiency:2", "1:1,7:2", 0)]
    [InlineData("Fuel Efficiency", "7:3", 0)]                    // a levelled entry starts at its top
    [InlineData("paintjobs", "3:1", 0)]                         // a scheme starts at the first
    [InlineData("BRIGHTER FLOODLIGHTS:5, PaintJobs:4", "9:2,3:4", 0)]   // titles match; levels clamp
    [InlineData("Door Capacitor:1,,Door Capacitor:3,", "13:1,13:3", 0)] // duplicates kept in order
    [InlineData("Beacon:0, Beacon:x, Paint Jobs:3:1, Bogus, Emp Pulse", "", 5)]
    [InlineData("   ", "", 0)]
    [InlineData(null, "", 0)]
    public void StartingUpgradesParse(string configured, string expected, int warnings)
    {
        // Clears what StartingUpgrades has already reported, so each row's warning count starts
        // from the same state.
        StartingUpgrades.ResetReportedForTests();
        var warned = new List<string>();
        // Warnings go through the delegate, so warned.Add collects one string per warning.
        IReadOnlyList<RefitLevel> entries = StartingUpgrades.Parse(configured, warned.Add);
        Assert.Equal(expected, Line(entries));
        Assert.Equal(warnings, warned.Count);
    }

    /// <summary>
    /// Raise only lifts levels: an entry below the owned level changes nothing, and a held
    /// PaintJobs scheme is kept whatever scheme the entry names. It returns true only when a level
    /// changed. The gate is read per upgrade: a disabled upgrade or a missing mod skips the entry,
    /// but a locked quota does not. The ledger lists ids in ascending order, so 3:4 comes before
    /// 7:2.
    /// </summary>
    [Theory]
    [InlineData("", "7:2,3:4", true, true, true, "3:4,7:2", true)]
    [InlineData("7:3", "7:2", true, true, true, "7:3", false)]       // never lowers
    [InlineData("7:1", "7:2", true, true, true, "7:2", true)]        // raises
    [InlineData("3:6", "3:2", true, true, true, "3:6", false)]       // a chosen scheme is kept
    [InlineData("", "7:2", false, true, true, "", false)]            // turned off on the host
    [InlineData("", "1:1", true, false, true, "", false)]            // mod missing
    [InlineData("", "7:2", true, true, false, "7:2", true)]          // quota locks do not hold it back
    public void StartingUpgradesRaise(string owned, string entries, bool enabled, bool modInstalled, bool quotaUnlocked,
        string expected, bool expectedRaised)
    {
        StartingUpgrades.ResetReportedForTests();
        RefitLedger ledger = Ledger(owned);
        bool raised = StartingUpgrades.Raise(ledger, Levels(entries),
            _ => new StartingUpgradeGate(enabled, modInstalled, quotaUnlocked), null);
        Assert.Equal(expectedRaised, raised);
        Assert.Equal(expected, Line(ledger.Levels));
    }

    [Fact]
    public void StartingUpgradesFiredCrewResetLeavesOnlyTheStartingSet()
    {
        // The ledger starts with scheme 6 on id 3, id 5 at level 1 and FuelEfficiency at 3.
        RefitLedger ledger = Ledger("3:6,5:1,7:3");
        StartingUpgrades.ResetLedgerForFiredCrew(ledger, Levels("7:1,3:2"),
            _ => new StartingUpgradeGate(true, true, false), null);
        // After the reset only the starting set remains, at its own levels. FuelEfficiency falls
        // from 3 to 1, the scheme becomes 2 and id 5 is gone, whereas Raise never lowers. The
        // quota is locked in the gate, yet the entries still apply.
        Assert.Equal("3:2,7:1", Line(ledger.Levels));
    }

    /// <summary>
    /// A client always gets Proceed. On the server an active refit gives HoldActive even out of
    /// orbit with the start refused. BeginRefit needs orbit, a start the game would allow, no
    /// active refit and a refit due. Every other case proceeds.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, true, "Proceed")]      // clients never hold
    [InlineData(true, false, false, true, false, "HoldActive")] // a refit in flight outranks everything
    [InlineData(true, false, true, false, true, "Proceed")]
    [InlineData(true, true, false, false, true, "Proceed")]     // never refit on a refused departure
    [InlineData(true, true, true, false, false, "Proceed")]
    [InlineData(true, true, true, false, true, "BeginRefit")]
    public void RefitDepartureRulesDecide(bool isServer, bool inOrbit, bool vanillaWouldStart, bool refitActive,
        bool refitDue, string expected)
    {
        Assert.Equal(expected, RefitDepartureRules.Decide(isServer, inOrbit, vanillaWouldStart, refitActive, refitDue).ToString());
    }

    [Theory]
    [InlineData(false, false, "ResetLever")]
    [InlineData(true, false, "None")]
    [InlineData(false, true, "None")]
    public void RefitDepartureRulesAfterResume(bool departureBegan, bool newHoldStarted, string expected)
    {
        // The lever is reset only when neither a departure began nor a new hold started.
        Assert.Equal(expected, RefitDepartureRules.AfterResume(departureBegan, newHoldStarted).ToString());
    }

    /// <summary>
    /// Only the Wider layout is split by side: the configured face, or any face under Both, stays
    /// Wider, and the other face reads Vanilla. WiderAndTwoStory and TwoStory come back unchanged
    /// for every side.
    /// </summary>
    [Theory]
    [InlineData("Wider", "Left", "Left", "Wider")]
    [InlineData("Wider", "Left", "Right", "Vanilla")]        // the face not extended keeps vanilla fixtures
    [InlineData("Wider", "Right", "Right", "Wider")]
    [InlineData("Wider", "Both", "Left", "Wider")]
    [InlineData("WiderAndTwoStory", "Left", "Right", "WiderAndTwoStory")]
    [InlineData("TwoStory", "Both", "Left", "TwoStory")]
    public void WiderShipSideRulesFixtureLayout(string layout, string side, string face, string expected)
    {
        Assert.Equal(expected, WiderShipSideRules.FixtureLayout(
            Enum.Parse<ShipLayoutType>(layout), Enum.Parse<WiderShipSide>(side), Enum.Parse<HullFace>(face)).ToString());
    }

    [Theory]
    [InlineData("Wider", 0, "Left")]
    [InlineData("Wider", 1, "Right")]
    [InlineData("Wider", 7, "Both")]         // undefined values read as Both
    [InlineData("Wider", -1, "Both")]
    [InlineData("WiderAndTwoStory", 0, "Both")]
    [InlineData("Vanilla", 1, "Both")]
    public void WiderShipSideRulesEffectiveSide(string layout, int configured, string expected)
    {
        // A configured side counts only on the Wider layout, where 0 reads Left and 1 Right. Any
        // other value, including out-of-range casts, and any other layout give Both.
        Assert.Equal(expected, WiderShipSideRules.Effective(Enum.Parse<ShipLayoutType>(layout), (WiderShipSide)configured).ToString());
    }

    [Theory]
    [InlineData(45f, 3, 32f)]     // 31.5 rounds away from zero
    [InlineData(26f, 1, 23f)]
    [InlineData(1f, 3, 1f)]       // a due cost never becomes free
    [InlineData(0.4f, 3, 0f)]     // below one it may
    [InlineData(100f, 0, 100f)]
    [InlineData(100f, 5, 70f)]    // levels clamp to 3
    [InlineData(100f, -2, 100f)]
    [InlineData(-5f, 3, -5f)]
    public void FuelEfficiencyRulesCutRouteCosts(float baseCost, int level, float expected)
    {
        // CutForLevel gives 10 percent per level, clamped to 0..3, so level 5 gives 30 and level
        // -2 gives 0. ApplyCut rounds half away from zero: 45 × 0.7 = 31.5 gives 32, and 26 × 0.9
        // = 23.4 gives 23. A cost of 1 stays 1, 0.4 drops to 0, and a negative cost passes
        // unchanged.
        Assert.Equal(expected, FuelEfficiencyRules.ApplyCut(baseCost, FuelEfficiencyRules.CutForLevel(level)), 3);
    }

    [Fact]
    public void FuelEfficiencyRulesCapTheCutAtNinetyPercent()
    {
        // A 95 percent cut is capped at 90, so 100 costs 10, not 5.
        Assert.Equal(10f, FuelEfficiencyRules.ApplyCut(100f, 95), 3);
    }

    private static ShipUpgradeId Id(string name) => Enum.Parse<ShipUpgradeId>(name);

    /// <summary>
    /// The assert makes a pricing row that names an id missing from the catalog fail here, instead
    /// of passing a null definition.
    /// </summary>
    private static ShipUpgradeDefinition Definition(string name)
    {
        Assert.True(ShipUpgradeCatalog.TryGet(Id(name), out ShipUpgradeDefinition definition));
        return definition;
    }

    // "id:level,id:level" both ways.
    private static string Line(IEnumerable<RefitLevel> levels) =>
        string.Join(",", levels.Select(entry => (int)entry.Id + ":" + entry.Level));

    /// <summary>
    /// int.Parse and a plain cast do no range check, so rows can seed any id. An empty string gives
    /// an empty list, since empty entries are removed.
    /// </summary>
    private static List<RefitLevel> Levels(string line) =>
        line.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(':'))
            .Select(pair => new RefitLevel((ShipUpgradeId)int.Parse(pair[0]), int.Parse(pair[1])))
            .ToList();

    private static RefitLedger Ledger(string line)
    {
        var ledger = new RefitLedger();
        // Seeds the ledger through ReplaceWith, the same call the codec test uses.
        ledger.ReplaceWith(Levels(line));
        return ledger;
    }
}
