// Tests of the ship terminal jobs through the shared hosted session, and of the rules they rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using TelviVia.Core;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.ShipTerminal;
using TelviVia.ShipSystems.Upgrades.BatteryShield;
using UnityEngine;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// The pure rule tests below still go through the constructor's Session.Fresh, since xunit runs it
/// for every test.
/// </summary>
public class TerminalTests : IDisposable
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public TerminalTests() => Session.Fresh();

    /// <summary>
    /// Set only by FreshUse, so Dispose quits the terminal only after tests that opened the custom
    /// terminal that way.
    /// </summary>
    private bool _used;

    // The player walks away after each test that used the terminal, as other tests expect to find it.
    public void Dispose()
    {
        if (_used) Session.Game.Terminal.QuitTerminal();
    }

    // ---------------------------------------------------------------- jobs

    [Fact]
    public void VanillaTerminalListsAndBuysShipUpgradesWithTheCustomTerminalOff()
    {
        WithVanillaTerminal(game =>
        {
            game.Terminal.groupCredits = 1000;
            // Typed "upgrades" reaches the vanilla command, which lists each refit with its price.
            Assert.Contains("* BATTERY SHIELD  //  Price: $400", game.Type("upgrades"));

            game.Type("buy battery shield");
            Assert.Contains("BATTERY SHIELD installed for $400", game.Type("confirm"));
            // A bought refit is charged at once: 1000 - 400 = 600.
            Assert.Equal(600, game.Terminal.groupCredits);
            Assert.Equal(1, ShipCommandController.Instance.GetUpgradeLevel(ShipUpgradeId.BatteryShield));
            // The owned level is also written into the current save under this key, as the
            // upgrade's numeric id, a colon and the level.
            Assert.Contains((int)ShipUpgradeId.BatteryShield + ":1",
                ES3.Load("PririVia.OwnedRefits", game.GameNetwork.currentSaveFileName, ""));
            // Installed shows the shield's effect is live, not just recorded as owned.
            Assert.True(BatteryShieldHost.Installed);

            game.Terminal.groupCredits = 100;
            game.Type("buy surge guard");
            // SURGE GUARD costs $500, so with 100 credits the confirm is refused and neither
            // credits nor level change.
            Assert.Contains("Insufficient credits for SURGE GUARD. Required: $500.", game.Type("confirm"));
            Assert.Equal(100, game.Terminal.groupCredits);
            Assert.Equal(0, ShipCommandController.Instance.GetUpgradeLevel(ShipUpgradeId.SurgeGuard));
        });
    }

    [Fact]
    public void WithoutClickableTerminalTheCustomTerminalStaysOnAndItsStoreIsNotPatched()
    {
        // Reading Session.Game starts the hosted session if no earlier test did, so the bootstrap
        // has already run.
        _ = Session.Game;
        Assert.False(ClickableTerminalCompat.Installed);
        Assert.True(ShipSystemsBootstrap.EnableCustomTerminal.Value);
        Assert.True(TerminalBootstrap.CustomPresentationEnabled);
        // GetPatchInfo gives null for a method with no patches at all, hence the empty fallback.
        HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable)));
        Assert.DoesNotContain(patches?.Prefixes ?? Enumerable.Empty<Patch>(),
            patch => patch.PatchMethod.DeclaringType == typeof(ClickableTerminalStoreBridge));
    }

    [Fact]
    public void ArrowKeysNavigateTheMenuAndTypedCommandsReachVanilla()
    {
        StandInGame game = FreshUse();
        Assert.Contains("FORTUNE-93 // MAIN TERMINAL", game.Screen);
        // A fresh use opens on the home menu with its first row, MOONS, selected.
        Assert.Equal("> MOONS", Session.Selected(game.Screen));
        game.Type("<down>");
        Assert.Equal("> SHIP UPGRADES", Session.Selected(game.Screen));

        // Tab opens the command bar, so the next typed word goes to the vanilla parser, and Escape
        // then goes back to the menu.
        game.Type("<tab>");
        Assert.Contains("FORTUNE-93 // MOONS", game.Type("moons"));
        Assert.Contains("FORTUNE-93 // MAIN TERMINAL", game.Type("<esc>"));
        // Escape at the root menu quits, leaving the terminal unused.
        game.Type("<esc>");
        Assert.False(game.Terminal.terminalInUse);
    }

    [Fact]
    public void MoonsPageRefusesShortCreditsThenRoutesToAPaidMoonAndChargesCredits()
    {
        StandInGame game = Session.Game;
        game.Round.currentLevelID = 0;
        game.Round.currentLevel = game.Round.levels[0];
        game.Terminal.groupCredits = 100;
        // Topping up fuel keeps fuel from being the reason a route is refused, so only credits are
        // tested.
        ShipSystemsController.Instance.AddFuel(1000f, "test");
        FreshUse();

        Assert.Contains("FORTUNE-93 // MOONS", game.Type("<enter>"));
        Session.Select(game, "Rend");
        // The MOONS page refuses the $550 route itself while credits are short, without sending it
        // to the game.
        Assert.Contains("NOT ENOUGH CREDITS: THIS ROUTE COSTS $550, YOU HAVE $100.", Session.Plain(game.Type("<enter>")));
        game.Terminal.groupCredits = 1000;
        // After credits are raised, the first Enter only arms the route and the second sends it:
        // 1000 - 550 = 450 credits, and the current level becomes Rend's.
        Assert.Contains("ENTER AGAIN TO CONFIRM ROUTE", game.Type("<enter>"));
        Assert.Contains("Routing autopilot to 85 Rend", game.Type("<enter>"));
        Assert.Equal(450, game.Terminal.groupCredits);
        Assert.Equal(4, game.Round.currentLevelID);
    }

    [Fact]
    public void ShipUpgradesPageBuysASchemeFromItsLevelRows()
    {
        StandInGame game = Session.Game;
        // Clearing saved values leaves PAINT JOBS unbought, so the page offers its scheme rows.
        game.GameNetwork.ResetSavedGameValues();
        game.Terminal.groupCredits = 1000;
        FreshUse();

        game.Type("<down> <enter>");
        // Select presses the default <up> (the cursor wraps) until the row appears, then <down>
        // walks the scheme rows.
        Session.Select(game, "PAINT JOBS");
        game.Type("<enter>");
        Session.Select(game, "Deep Navy", "<down>");
        // The first Enter on a level row shows its price as a confirmation; the second buys it.
        Assert.Contains("[ENTER] confirm $250", Session.Plain(game.Type("<enter>")));
        Assert.Contains("PAINT JOBS installed for $250", game.Type("<enter>"));
        Assert.Equal(750, game.Terminal.groupCredits);
        // Paint jobs store the chosen scheme as the level; Deep Navy is level 3 here.
        Assert.Equal(3, ShipCommandController.Instance.GetUpgradeLevel(ShipUpgradeId.PaintJobs));
    }

    [Fact]
    public void IdleScreenShowsCreditsAndFuelAndFollowsTheCredits()
    {
        StandInGame game = Session.Game;
        game.Terminal.QuitTerminal();
        // The steps after quitting let the idle screen draw; after the credit change, further
        // steps show it following the new value without anyone at the terminal.
        game.Step(10);
        game.Terminal.groupCredits = 4321;
        game.Step(10);
        Assert.False(game.Terminal.terminalInUse);
        Assert.Contains("$4321", game.Screen);
        Assert.Contains("ship_fuel", game.Screen);
    }

    // --------------------------------------------------- vanilla upgrades rules

    [Theory]
    [InlineData("buy paint jobs deep navy", "install PAINT JOBS (Deep Navy)")]
    [InlineData("Buy  Paint Jobs,  4", "install PAINT JOBS (Matte Black)")]
    [InlineData("buy paint jobs 9", "Type BUY PAINT JOBS and a scheme number")]
    [InlineData("buy paint jobs navy", "Type BUY PAINT JOBS and a scheme number")]
    [InlineData("buy fuel efficiency 3", "install FUEL EFFICIENCY (level 1/3)")]
    [InlineData("surge guard", "install SURGE GUARD.")]
    public void VanillaUpgrades_TypedSentenceFindsTheUpgradeAndLevel(string typed, string shown)
    {
        // Rows: case, doubled spaces and a comma do not matter, and a trailing number picks a
        // scheme (4 is Matte Black); scheme 9 and a word that is not a full scheme name both get
        // the usage hint; "fuel efficiency 3" offers the next level, 1 of 3, rather than level 3;
        // and "surge guard" without BUY still answers.
        WithVanillaTerminal(game =>
        {
            game.Terminal.groupCredits = 1000;
            game.Type("upgrades");
            Assert.Contains(shown, game.Type(typed));
        });
    }

    [Theory]
    [InlineData("  Loud-Horn,  X! ", "loudhorn x")]
    [InlineData("2-STORY SHIP", "2story ship")]
    [InlineData("Paint\tJobs\n", "paint jobs")]
    [InlineData(null, "")]
    public void VanillaUpgrades_Normalize(string text, string expected)
    {
        // Normalize lowercases, drops hyphens and punctuation such as ',' and '!', turns tabs and
        // newlines into single spaces and trims: "  Loud-Horn,  X! " gives "loudhorn x", and null
        // gives an empty string.
        Assert.Equal(expected, VanillaUpgradesCommand.Normalize(text));
    }

    // ---------------------------------------------------- ClickableTerminal rules

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    [InlineData(false, true, false)]
    public void ClickableTerminal_CustomTerminalOnlyWhenConfiguredAndModAbsent(bool configured, bool installed, bool expected)
    {
        // The four rows are the whole truth table: only configured on and ClickableTerminal absent
        // gives the custom terminal.
        Assert.Equal(expected, ClickableTerminalRules.EffectiveCustomTerminal(configured, installed));
    }

    [Theory]
    [InlineData("ITEMS,SHIP UPGRADES,SUITS", 1, -1)]
    [InlineData("ITEMS,DECORATIONS,SUITS", -1, 1)]
    [InlineData("ITEMS,SUITS,DECORATIONS", -1, 1)]
    [InlineData("ITEMS,ship upgrades", -1, 2)]
    [InlineData("", -1, 0)]
    public void ClickableTerminal_FindsOrPlacesTheShipUpgradesSection(string titles, int found, int insertAt)
    {
        // Splitting an empty string yields one empty title, so the empty case is built as an empty
        // array instead.
        string[] list = titles.Length == 0 ? new string[0] : titles.Split(',');
        // The match is case-sensitive ("ship upgrades" is not found); when not found, the rows
        // expect the insert point before SUITS or DECORATIONS, whichever comes first, else at the
        // end (2 for two titles, 0 for none).
        Assert.Equal(found, ClickableTerminalRules.FindShipUpgradesSection(list, out int before));
        // The out position is checked only when the section is missing.
        if (found < 0) Assert.Equal(insertAt, before);
    }

    // ------------------------------------------------------- input machine rules

    [Theory]
    [InlineData("Up", true, "MoveUp")]
    [InlineData("Left", true, "PageLeft")]
    [InlineData("Enter", true, "OpenSelected")]
    [InlineData("Backspace", true, "None")]
    [InlineData("Backspace", false, "Back")]
    [InlineData("Escape", true, "Quit")]
    [InlineData("Escape", false, "Back")]
    public void InputMachine_MenuKeys(string key, bool atRoot, string expected)
    {
        var machine = new TerminalInputMachine();
        // Begin(true) puts the machine on the menu; atRoot separates Escape quitting at the root
        // from Escape going back on a deeper page, and Backspace does nothing at the root.
        machine.Begin(true);
        Assert.Equal(Enum.Parse<TerminalInputCommand>(expected), machine.Key(Enum.Parse<TerminalKey>(key), atRoot));
    }

    [Fact]
    public void InputMachine_CommandBarEditsSubmitsAndShowsTheVanillaAnswer()
    {
        var machine = new TerminalInputMachine();
        // Begin(false) leaves the machine Inactive and asks for nothing.
        Assert.Equal(TerminalInputCommand.None, machine.Begin(false));
        Assert.Equal(TerminalInputState.Inactive, machine.State);
        Assert.Equal(TerminalInputCommand.ShowMenu, machine.Begin(true));
        // On the menu a typed character does nothing; only Tab opens the bar.
        Assert.Equal(TerminalInputCommand.None, machine.TypeChar('x'));

        Assert.Equal(TerminalInputCommand.ShowBar, machine.Key(TerminalKey.Tab, true));
        // With an empty bar, neither Enter nor a typed newline submits anything.
        Assert.Equal(TerminalInputCommand.None, machine.Key(TerminalKey.Enter, true));
        Assert.Equal(TerminalInputCommand.None, machine.TypeChar('\n'));
        foreach (char c in new string('a', 70)) machine.TypeChar(c);
        // Seventy characters are cut to MaxBarLength, and Tab while the bar is open answers None.
        Assert.Equal(TerminalInputMachine.MaxBarLength, machine.BarText.Length);
        Assert.Equal(TerminalInputCommand.None, machine.Key(TerminalKey.Tab, true));
        // Erasing more characters than the bar holds just empties it.
        machine.Erase(99);
        Assert.Equal(string.Empty, machine.BarText);

        foreach (char c in "moons") machine.TypeChar(c);
        machine.Erase(2);
        // "moons" with two characters erased submits "moo".
        Assert.Equal(TerminalInputCommand.SubmitToVanilla, machine.Key(TerminalKey.Enter, true));
        Assert.Equal("moo", machine.SubmitText);
        // The vanilla answer sets the backdrop to the vanilla page; a second answer without a new
        // submit does nothing.
        Assert.Equal(TerminalInputCommand.ShowVanillaPage, machine.Resolve(TerminalSubmitOutcome.VanillaPage));
        Assert.Equal(TerminalTypedBackdrop.VanillaPage, machine.Backdrop);
        // A second answer without a new submit changes nothing.
        Assert.Equal(TerminalInputCommand.None, machine.Resolve(TerminalSubmitOutcome.RenderedPage));
        Assert.Equal(TerminalInputCommand.ShowMenu, machine.Key(TerminalKey.Escape, true));
    }

    [Fact]
    public void InputMachine_ArmedPageVerbTravelsWithTheNextFieldEndingOnly()
    {
        var machine = new TerminalInputMachine();
        machine.Begin(true);
        // Arming stores the verb, and only the next field ending sends it; later endings return
        // None, or OpenSelected when the last flag is set.
        Assert.True(machine.ArmPageSubmit("store"));
        Assert.Equal(TerminalInputCommand.SubmitToVanilla, machine.EndEdit(true, true, true, false));
        Assert.Equal("store", machine.SubmitText);
        Assert.Equal(TerminalInputCommand.None, machine.EndEdit(false, true, true, false));
        Assert.Equal(TerminalInputCommand.OpenSelected, machine.EndEdit(false, true, true, true));
    }

    [Fact]
    public void InputMachine_ExternalAppHandOffEndsWhenTheAppClosesOrNeverAppears()
    {
        var machine = new TerminalInputMachine();
        machine.Begin(true);
        machine.RunKeyword("app");
        // Handing off to an external app starts a wait: polls that see no app return None until
        // the poll count reaches ExternalAppOpenTimeoutPolls, which brings the menu back.
        Assert.Equal(TerminalInputCommand.HandOff, machine.Resolve(TerminalSubmitOutcome.ExternalApp));
        for (int i = 1; i < TerminalInputMachine.ExternalAppOpenTimeoutPolls; i++)
            Assert.Equal(TerminalInputCommand.None, machine.PollExternalApp(false, false));
        Assert.Equal(TerminalInputCommand.ShowMenu, machine.PollExternalApp(false, false));

        // Once the app is detected, a poll with the second flag set keeps the hand-off with reason
        // InputOwningNode, and Tick(false) then turns the reason to Disabled.
        Assert.Equal(TerminalInputCommand.HandOff, machine.ExternalAppDetected());
        Assert.Equal(TerminalInputCommand.None, machine.PollExternalApp(false, true));
        Assert.Equal(TerminalHandoffReason.InputOwningNode, machine.HandoffReason);
        Assert.Equal(TerminalInputCommand.None, machine.Tick(false));
        Assert.Equal(TerminalHandoffReason.Disabled, machine.HandoffReason);
    }

    [Theory]
    [InlineData("BeginUsingTerminal", false, "Menu", "None", false)]
    [InlineData("Update", true, "Handoff", "ExternalApp", true)]
    [InlineData("Update", true, "Handoff", "InputOwningNode", false)]
    [InlineData("OnSubmit", true, "Handoff", "InputOwningNode", true)]
    [InlineData("QuitTerminal", true, "Handoff", "Disabled", false)]
    [InlineData("TextChanged", true, "Typed", "None", true)]
    [InlineData("PressEsc", true, "Handoff", "ExternalApp", false)]
    public void InputMachine_WhichHooksRunTheMenu(string hook, bool enabled, string state, string reason, bool expected)
    {
        // Acts says whether the plug-in's handling runs for a hook: not on BeginUsingTerminal
        // while disabled, on Update during an external-app hand-off but not an input-owning one,
        // on OnSubmit during an input-owning hand-off, not on QuitTerminal once disabled, on
        // TextChanged while typing, and not on PressEsc during an external-app hand-off.
        Assert.Equal(expected, TerminalInputMachine.Acts(Enum.Parse<TerminalHook>(hook), enabled,
            Enum.Parse<TerminalInputState>(state), Enum.Parse<TerminalHandoffReason>(reason)));
    }

    // ------------------------------------------------------- keyword classifier

    [Fact]
    public void KeywordClassifier_SortsWordsIntoPagesAndOther()
    {
        // Besides page words, the list holds a verb, a default verb, an access word, a word
        // without a result and case and space variants of one name.
        var keywords = new[]
        {
            Info("moons"), Info("store"), Info("contractlist"), Info("bestiary"), Info("sigurd"),
            Info("zeta"), Info("Alpha"), Info("alpha"), Info(" beta "), Info("help"),
            Info("route", verb: true), Info("vow", defaultVerb: true), Info("door", access: true),
            Info("nothing", result: false),
        };
        // The second argument adds names that are not keywords; contracts are not published here.
        TerminalKeywordCatalog catalog = TerminalKeywordClassifier.Classify(keywords, new[] { "myapp", "Help" }, false);

        Assert.True(catalog.Has(TerminalMenuPage.Moons));
        // SHIP UPGRADES counts as present with no keyword for it in the list.
        Assert.True(catalog.Has(TerminalMenuPage.ShipUpgrades));
        Assert.False(catalog.Has(TerminalMenuPage.Contracts));
        Assert.False(catalog.Has(TerminalMenuPage.Storage));
        Assert.Null(catalog.SubmitWord(TerminalMenuPage.Storage));
        // Storage has no page, so no submit word; Logs submits "sigurd".
        Assert.Equal("sigurd", catalog.SubmitWord(TerminalMenuPage.Logs));
        // Other is sorted, trimmed and free of case duplicates (the first "Alpha" wins), includes
        // "myapp", and leaves out both forms of help, the verbs, the access word, the resultless
        // word and the page words.
        Assert.Equal(new[] { "Alpha", "beta", "myapp", "zeta" }, catalog.Other);
        Assert.True(catalog.Has(TerminalMenuPage.Other));
    }

    [Theory]
    [InlineData(true, true, false, true)]
    [InlineData(false, true, false, false)]
    [InlineData(true, false, false, false)]
    [InlineData(false, false, true, true)]
    public void KeywordClassifier_ViewMonitorNeedsTheVerbAndNounAndContractsNeedPublishing(
        bool viewIsVerb, bool monitor, bool contractsPublished, bool expected)
    {
        var keywords = new List<TerminalKeywordInfo> { Info("view", verb: viewIsVerb), Info("contractlist") };
        if (monitor) keywords.Add(Info("monitor"));
        TerminalKeywordCatalog catalog = TerminalKeywordClassifier.Classify(keywords, new string[0], contractsPublished);
        // The view monitor page needs "view" as a verb and "monitor"; with contracts published,
        // "contractlist" alone gives the contracts page.
        Assert.Equal(expected, catalog.Has(contractsPublished ? TerminalMenuPage.Contracts : TerminalMenuPage.ViewMonitor));
    }

    // ------------------------------------------------------------- moon catalogue

    [Theory]
    [InlineData("Vow Moon-2", "vowmoon2")]
    [InlineData("a/b C", "a/bc")]
    [InlineData("clean", "clean")]
    [InlineData("  ", "")]
    public void MoonCatalogue_NormalizeKey(string value, string expected)
    {
        // NormalizeKey lowercases and drops spaces and hyphens but keeps '/', and whitespace alone
        // becomes empty.
        Assert.Equal(expected, MoonCatalogueGrouping.NormalizeKey(value));
    }

    [Fact]
    public void MoonCatalogue_SpecialsLeadWithGordionThenConfigOrderThenAutoByName()
    {
        var routes = new[]
        {
            Route("41 Experimentation", "experimentation"), Route("71 Gordion", "company"), Route("Oxyde", "oxyde"),
            Route("Zed", "zed"), Route("Aaa", "aaa"), Route("Vow", "vow"), Route("Embrion", "embrion"),
        };
        var auto = new[] { false, false, false, true, true, true, false };
        // Gordion (1) leads; then config order: embrion (6), Oxyde (2); "-vow" keeps out Vow (5)
        // though it is automatic, "3 Company" names Gordion's noun already placed, "Nowhere"
        // matches nothing; then the automatic Aaa (4) and Zed (3) by name.
        List<int> order = MoonCatalogueGrouping.OrderSpecials(routes, auto, "embrion, Oxyde, -vow, 3 Company, Nowhere");
        Assert.Equal(new[] { 1, 6, 2, 4, 3 }, order);
    }

    [Fact]
    public void MoonCatalogue_PlanGroupsByConstellationWithSpecialsAndLeftovers()
    {
        var routes = new[]
        {
            Route("41 Experimentation", "experimentation"), Route("220 Assurance", "assurance"), Route("56 Vow", "vow"),
            Route("71 Gordion", "company"), Route("85 Rend", "rend"),
        };
        // Only the ManualSetupListing line is read; entries split on ';', the empty one is skipped
        // and Alpha keeps its first position though it appears twice.
        List<ConstellationListing> listings = MoonCatalogueGrouping.ParseManualSetupListing(new[]
        {
            "other = x",
            "ManualSetupListing = Alpha: Assurance; Beta: Rend;; Alpha: Vow, Experimentation, Gordion",
        });
        Assert.Equal(new[] { "Alpha", "Beta" }, listings.Select(l => l.DisplayName));

        // The third argument holds 3 twice and 9, beyond the five routes; only index 3, Gordion,
        // reaches the special group.
        List<MoonGroupPlan> plan = MoonCatalogueGrouping.Plan(routes, true, () => listings, new[] { 3, 3, 9 });
        Assert.Equal(new[] { "special", "alpha", "beta", MoonCatalogueGrouping.UngroupedKey }, plan.Select(g => g.Key));
        Assert.Equal(new[] { 3 }, plan[0].Members);
        // The later Alpha entry gives the members, Vow then Experimentation, with Gordion left out
        // as special; Assurance from the earlier entry ends with the leftovers.
        Assert.Equal(new[] { 2, 0 }, plan[1].Members);
        Assert.Equal(new[] { 4 }, plan[2].Members);
        Assert.Equal(new[] { 1 }, plan[3].Members);

        List<MoonGroupPlan> flat = MoonCatalogueGrouping.Plan(routes, false, () => listings, new[] { 3 });
        // With grouping off, the group after the specials is flat and holds every other route in
        // route order.
        Assert.True(flat[1].IsFlat);
        Assert.Equal(new[] { 0, 1, 2, 4 }, flat[1].Members);
    }

    [Theory]
    [InlineData(0, 7, 10, 4, 4)]
    [InlineData(5, 2, 10, 4, 2)]
    [InlineData(9, 9, 10, 4, 6)]
    [InlineData(2, 1, 3, 4, 0)]
    public void MoonCatalogue_WindowFollowsTheCursor(int top, int cursor, int count, int rows, int expected)
    {
        // Rows: cursor 7 below a four-row window scrolls top to 4; cursor 2 above top 5 pulls top
        // up to 2; top stays within count - rows, so 9 becomes 6; three moons fit in four rows, so
        // top is 0.
        Assert.Equal(expected, MoonListWindow.Follow(top, cursor, count, rows));
    }

    [Theory]
    [InlineData(0, 5, -1, 4)]
    [InlineData(4, 5, 1, 0)]
    [InlineData(2, 0, 1, 0)]
    public void MoonCatalogue_StepWraps(int cursor, int count, int delta, int expected)
    {
        // Stepping wraps at both ends: 0 - 1 gives 4 of 5, 4 + 1 gives 0, and an empty list gives
        // 0.
        Assert.Equal(expected, MoonListWindow.Step(cursor, count, delta));
    }

    [Fact]
    public void SpecialMoonRule_ExclusionBeatsAutomaticAndNamedInclusion()
    {
        _ = Session.Game;
        try
        {
            // An excluded moon stays out even when it would be special for lacking scrap.
            SpecialMoonRule.Configure("Foo, -71 Gordion");
            Assert.Equal(SpecialMoonReason.Excluded, SpecialMoonRule.Classify(Level("71 Gordion", scrap: false), "company"));
            Assert.Equal(SpecialMoonReason.NoEnemiesOrScrap, SpecialMoonRule.Classify(Level("12 Bar", scrap: false), "bar"));
            // No interior means all flow rarities are 0; any nonzero rarity or an empty list gives
            // None.
            Assert.Equal(SpecialMoonReason.NoInterior, SpecialMoonRule.Classify(Level("Baz", rarities: new[] { 0, 0 }), "baz"));
            Assert.Equal(SpecialMoonReason.None, SpecialMoonRule.Classify(Level("Baz", rarities: new[] { 0, 5 }), "baz"));
            Assert.Equal(SpecialMoonReason.None, SpecialMoonRule.Classify(Level("Baz", rarities: new int[0]), "baz"));
            // Named matching goes by the noun passed in: "foo" matches, while "qux" is not named.
            Assert.Equal(SpecialMoonReason.Named, SpecialMoonRule.Classify(Level("Qux"), "foo"));
            Assert.False(SpecialMoonRule.IsSpecial(Level("Qux"), "qux"));
        }
        finally
        {
            // The rule is configured back from the real setting so later tests see the configured
            // specials.
            SpecialMoonRule.Configure(ShipSystemsBootstrap.TerminalSpecialMoons.Value);
        }
    }

    [Theory]
    [InlineData("71 Gordion", "Gordion")]
    [InlineData("-23- Embrion", "Embrion")]
    [InlineData("--- Foo", "--- Foo")]
    [InlineData("71", "71")]
    public void MoonRoute_DisplayNameDropsTheRouteNumber(string planet, string shown)
    {
        // Rows: leading digits and the hyphens around them go; no digit ("--- Foo") or no name
        // after the number ("71") leaves the text unchanged.
        Assert.Equal(shown, new MoonRouteInfo { Level = Level(planet) }.DisplayName);
    }

    [Theory]
    [InlineData(true, "Route request sent for Rend. Awaiting ship fuel authorization.")]
    [InlineData(false, "Route request sent for Rend. Awaiting ship authorization.")]
    public void MoonRoute_ClientRequestTextNamesFuelOnlyWithTheFuelSystem(bool fuel, string text)
    {
        _ = Session.Game;
        try
        {
            ShipSystemsBootstrap.FuelSystemEnabled.Value = fuel;
            Assert.Equal(text, MoonDataProvider.RouteResultToText(RouteResult.RequestSent, new MoonRouteInfo { Level = Level("85 Rend") }));
        }
        finally
        {
            // Restored to on, the value other tests expect.
            ShipSystemsBootstrap.FuelSystemEnabled.Value = true;
        }
    }

    // ------------------------------------------------------------------ helpers

    // The player uses the terminal with "Enable Custom Terminal" switched off in the config; the ship's
    // refits start unbought (the host's new-run reset), and the terminal's own keyword table is put back after.
    private static void WithVanillaTerminal(Action<StandInGame> body)
    {
        StandInGame game = Session.Game;
        game.Terminal.QuitTerminal();
        game.GameNetwork.ResetSavedGameValues();
        // The keyword array and buy's nouns are kept to put back in the finally block.
        TerminalKeyword[] keywords = game.Terminal.terminalNodes.allKeywords;
        TerminalKeyword buy = keywords.First(k => k.word == "buy");
        CompatibleNoun[] buyNouns = buy.compatibleNouns;
        ShipSystemsBootstrap.EnableCustomTerminal.Value = false;
        try
        {
            // The node is loaded straight away so the vanilla terminal shows its screen before the
            // body types.
            game.Terminal.LoadNewNode(game.Terminal.terminalNodes.specialNodes[1]);
            body(game);
        }
        finally
        {
            game.Terminal.QuitTerminal();
            game.Terminal.terminalNodes.allKeywords = keywords;
            buy.compatibleNouns = buyNouns;
            ShipSystemsBootstrap.EnableCustomTerminal.Value = true;
            // A second reset drops whatever the body bought.
            game.GameNetwork.ResetSavedGameValues();
        }
    }

    // A fresh use of the custom terminal: it opens on its home menu.
    private StandInGame FreshUse()
    {
        _used = true;
        StandInGame game = Session.Game;
        game.Terminal.QuitTerminal();
        // Two steps after quitting let the quit settle before UseTerminal opens the home menu
        // again.
        game.Step(2);
        game.UseTerminal();
        return game;
    }

    private static TerminalKeywordInfo Info(string word, bool verb = false, bool defaultVerb = false, bool access = false, bool result = true)
    {
        // The named flags map onto constructor positions; the fourth is always false.
        return new TerminalKeywordInfo(word, verb, defaultVerb, false, result, access);
    }

    private static IReadOnlyList<string> Route(string planet, string noun)
    {
        // The display name drops a leading route number: "41 Experimentation" becomes
        // "Experimentation", "Oxyde" stays.
        string display = planet.Contains(' ') && char.IsDigit(planet[0]) ? planet.Substring(planet.IndexOf(' ') + 1) : planet;
        return new[] { planet, display, noun };
    }

    private static SelectableLevel Level(string planet, bool scrap = true, int[] rarities = null)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = planet;
        level.spawnEnemiesAndScrap = scrap;
        // Each rarity becomes one dungeon flow entry; null gives an empty list.
        level.dungeonFlowTypes = (rarities ?? new int[0]).Select(r => new IntWithRarity { rarity = r }).ToArray();
        return level;
    }

    // ------------------------------------------------- the terminal's own answers

    [Fact]
    public void TooFewCreditsShowTheGamesRefusalInBothTerminals()
    {
        // The MOONS page refuses a route on its own; a store item goes to the game, which refuses it.
        StandInGame game = Session.Fresh(credits: 100);
        FreshUse();
        game.Type("<down> <down> <enter>");
        Session.Select(game, "Boombox");
        // Credits are cut only after Boombox is selected, so the store page passes the order on
        // and the game's own refusal is shown.
        game.Terminal.groupCredits = 10;
        game.Type("<enter>");
        Assert.Contains("You do not have enough credits.", game.Type("<enter>"));
        game.Terminal.groupCredits = 100;

        WithVanillaTerminal(vanilla =>
        {
            Assert.Contains("The cost to route to 85 Rend is 550", vanilla.Type("route rend"));
            Assert.Contains("You do not have enough credits.", vanilla.Type("confirm"));
        });
        // Neither refusal spent credits or moved the ship off level 0.
        Assert.Equal(100, game.Terminal.groupCredits);
        Assert.Equal(0, game.Round.currentLevelID);
    }

    [Fact]
    public void AnUnknownWordGetsTheParserErrorInBothTerminals()
    {
        StandInGame game = FreshUse();
        game.Type("<tab>");
        // Tab first, so the unknown word reaches the vanilla parser.
        Assert.Contains("No command matches that word.", game.Type("xyzzy"));
        WithVanillaTerminal(vanilla => Assert.Contains("No command matches that word.", vanilla.Type("xyzzy")));
    }
}
