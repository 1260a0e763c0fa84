// Tests of the fuel jobs through the shared hosted session, and of the price and fuel-only-travel rules they rest on.
using System.IO;
using System.Linq;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Fuel.Economy;
using TelviVia.ShipSystems.Layout;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// Dispose runs after each test and leaves the player off the terminal.
/// </summary>
public class FuelTests : System.IDisposable
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public FuelTests() => Session.Fresh();

    /// <summary>
    /// Indexes into Round.levels that double as currentLevelID values; the free-travel test uses
    /// both ways.
    /// </summary>
    private const int Experimentation = 0;
    private const int Rend = 4;

    private static ShipSystemsController Ship => ShipSystemsController.Instance;

    // The player walks away from the terminal after each test, as other tests expect to find it.
    public void Dispose()
    {
        Session.Game.Terminal.QuitTerminal();
        // Two frames let leaving the terminal settle before the next test walks up to it.
        Session.Game.Step(2);
    }

    [Fact]
    public void RouteReservesFuelChargesOnLandingAndQuotaOrFiredCrewRefills()
    {
        StandInGame game = Session.Game;

        // The question already shows the fuel the route takes.
        TypeCommands(game, "route rend");
        // The question already shows Rend's price of 550 and the fuel it takes, 100 − 26 = 74,
        // before anything is paid.
        Assert.Matches(@"Rend is 550\.\n\nFUEL: 100/100 .* COST: 26\nAFTER ROUTE: 74\n\nPlease CONFIRM", game.Screen);
        game.Type("confirm");

        Assert.Equal(Rend, game.Round.currentLevelID);
        Assert.Equal(450, game.Terminal.groupCredits);
        // Confirming takes the 550 credits (1000 → 450) but only reserves the 26 fuel; the tank
        // stays full until landing.
        Assert.Equal(100f, Ship.Fuel);
        Assert.Equal(26f, Ship.ReservedRouteFuel);

        game.Land();
        // Landing charges the reserve: 100 − 26 = 74, and the reserve returns to 0.
        Assert.Equal(74f, Ship.Fuel);
        Assert.Equal(0f, Ship.ReservedRouteFuel);

        game.Leave();
        game.Time.SetNewProfitQuota();
        // A new quota refills the tank to its full 100.
        Assert.Equal(100f, Ship.Fuel);

        // Rend again (by way of Vow, free), and the crew is fired after leaving.
        game.Terminal.groupCredits = 1000;
        // Vow is routed first, at no fuel cost, so Rend's 26 is charged again from a full tank.
        TypeCommands(game, "route vow", "confirm", "route rend", "confirm");
        game.Land();
        game.Leave();
        Assert.Equal(74f, Ship.Fuel);
        game.Round.EndPlayersFiredSequenceClientRpc();
        // Firing the crew refills the tank too.
        Assert.Equal(100f, Ship.Fuel);
    }

    [Fact]
    public void RouteTheTankCannotPayIsRefused()
    {
        StandInGame game = Session.Game;
        try
        {
            ShipSystemsBootstrap.FuelTankSize.Value = 25f;
            // The new quota refills the tank to the new size of 25, which is below Rend's cost of
            // 26.
            game.Time.SetNewProfitQuota();

            TypeCommands(game, "route rend", "confirm");

            // The refused route changes nothing: same moon, 1000 credits, 25 fuel, no reserve, and
            // a SHIP FUEL LOW tip.
            Assert.Equal(Experimentation, game.Round.currentLevelID);
            Assert.Equal(1000, game.Terminal.groupCredits);
            Assert.Equal(25f, Ship.Fuel);
            Assert.Equal(0f, Ship.ReservedRouteFuel);
            Assert.Equal("SHIP FUEL LOW", game.Hud.lastTipHeader);
        }
        finally
        {
            // A refused route loads no node: the player backs out of the confirmation.
            game.Type("deny");
            // Restores the 100 tank, and the new quota refills to it.
            ShipSystemsBootstrap.FuelTankSize.Value = 100f;
            game.Time.SetNewProfitQuota();
        }
    }

    [Fact]
    public void FuelOnlyTravelRoutesForFuelWithoutCredits()
    {
        StandInGame game = Session.Game;
        try
        {
            ShipSystemsBootstrap.FuelOnlyTravel.Value = true;
            // Fewer credits than Rend's price: only the confirm is free, so the question must not refuse.
            game.Terminal.groupCredits = 100;

            TypeCommands(game, "route rend");
            Assert.Contains("The cost to route to 85 Rend is 0.", game.Screen);
            game.Type("confirm");

            Assert.Equal(Rend, game.Round.currentLevelID);
            Assert.Equal(100, game.Terminal.groupCredits);
            Assert.Contains("Your new balance is 100", game.Screen);
            // The credits stay at 100 while Rend's 26 fuel is still reserved; only the credit
            // price is waived.
            Assert.Equal(26f, Ship.ReservedRouteFuel);

            // The custom terminal's MOONS row, detail and confirm show no price, and its route is free
            // too: fewer credits than the listed price are no refusal.
            game.Terminal.groupCredits = 100;
            game.Round.currentLevelID = Experimentation;
            // The level is set back by hand so Rend can be routed again from the custom terminal.
            game.Round.currentLevel = game.Round.levels[Experimentation];
            game.Terminal.QuitTerminal();
            game.Step(2);
            game.UseTerminal();
            game.Type("<enter>");
            // Enter opens the MOONS list, and four downs move the cursor to Rend's row, which
            // shows its weather, tier A and a fuel cost of 26.
            string detail = Session.Plain(game.Type("<down> <down> <down> <down>"));
            Assert.Matches(@">Rend\s+Stormy\s+A\s+26\b", detail);
            // Neither the detail nor the confirm page shows the $550 price.
            Assert.DoesNotContain("$550", detail + Session.Plain(game.Type("<enter>")));
            // The last enter confirms, and the balance stays at 100.
            Assert.Contains("Your new balance is 100.", game.Type("<enter>"));
            Assert.Equal(Rend, game.Round.currentLevelID);
            Assert.Equal(100, game.Terminal.groupCredits);
        }
        finally
        {
            ShipSystemsBootstrap.FuelOnlyTravel.Value = false;
        }
    }

    [Fact]
    public void GeneratedMoonPriceEntryOverridesTheTierPrice()
    {
        StandInGame game = Session.Game;
        string file = File.ReadAllText(ShipSystemsBootstrap.ConfigFile.ConfigFilePath);
        Assert.Contains("[" + MoonFuelCatalogue.MoonPriceSection + "]", file);
        // The generated per-moon section lists Rend at its tier price of 26.
        Assert.Matches(@"85 Rend = 26\b", file);

        Assert.True(MoonFuelCatalogue.TryGetMoon("85 Rend", out MoonFuelCatalogueEntry rend));
        try
        {
            rend.Binding.Value = 40f;
            TypeCommands(game, "moons");
            // The entry's value of 40 replaces the tier's 26 in the list, while the credit price
            // of $550 is unchanged.
            Assert.Matches(@"Rend\s+Stormy\s+A\s+\$550\s+40\b", Session.Plain(game.Screen));
        }
        finally
        {
            // Puts back the generated default so the file's entry matches later runs.
            rend.Binding.Value = rend.GeneratedDefault;
        }
    }

    [Fact]
    public void LandingAddsTheFuelItemsToTheMoonsScrapPool()
    {
        StandInGame game = Session.Game;

        game.Land();
        var fuelScrap = game.RoundManager.currentLevel.spawnableScrap
            .Where(s => s.spawnableItem != null && s.spawnableItem.itemName.StartsWith("Fuel"))
            .Select(s => s.spawnableItem.itemName + "/" + s.rarity);
        game.Leave();

        // Three fuel items join the landed moon's scrap pool with rarities 12, 7 and 3.
        Assert.Equal(new[] { "Fuel Can (5 L)/12", "Fuel Can (10 L)/7", "Fuel Drum (20 L)/3" }, fuelScrap);
    }

    [Fact]
    public void InteractingWithTheChuteOpensAndClosesIt()
    {
        StandInGame game = Session.Game;
        FuelChuteController chute = Object.FindObjectOfType<FuelChuteController>();
        Assert.NotNull(chute);
        bool wasOpen = Ship.FuelChuteOpen;

        // Each interaction flips the chute, and two frames let the state reach the controller; two
        // flips leave it as found.
        chute.OnInteract(game.Player);
        game.Step(2);
        Assert.Equal(!wasOpen, Ship.FuelChuteOpen);

        chute.OnInteract(game.Player);
        game.Step(2);
        Assert.Equal(wasOpen, Ship.FuelChuteOpen);
    }

    [Fact]
    public void AFuelCanDroppedInTheOpenChuteAddsItsFuel()
    {
        StandInGame game = Session.Game;
        // Routing and landing first means Rend's 26 is charged before the baseline is read.
        TypeCommands(game, "route rend", "confirm");
        game.Land();
        FuelChuteController chute = Object.FindObjectOfType<FuelChuteController>();
        if (!Ship.FuelChuteOpen)
            chute.OnInteract(game.Player);
        // Sixty frames let the chute finish opening before the can is dropped.
        game.Step(60);
        float before = Ship.Fuel;

        // Dropped, the can comes to rest on the chute's floor (its vertical offset above it).
        Item can = game.Round.allItemsList.itemsList.Find(item => item.itemName == "Fuel Can (5 L)");
        // Raised by the item's verticalOffset so it comes to rest on the chute's floor, as a
        // dropped can would.
        GameObject dropped = Object.Instantiate(can.spawnPrefab, chute.transform.position + Vector3.up * can.verticalOffset, Quaternion.identity);
        dropped.GetComponent<NetworkObject>().Spawn();
        // Ninety frames let the can land and be taken in.
        game.Step(90);

        Assert.True(Ship.Fuel > before);
        game.Leave();
    }

    [Fact]
    public void FuelMonitorBesideTheQuotaScreenFollowsTheTank()
    {
        StandInGame game = Session.Game;
        try
        {
            ShipSystemsBootstrap.FuelTankSize.Value = 50f;
            // The new quota fills the 50 tank, and sixty frames give the monitor time to redraw.
            game.Time.SetNewProfitQuota();
            game.Step(60);

            TextMeshProUGUI monitor = Object.FindObjectsOfType<TextMeshProUGUI>()
                .Single(t => t.name == "ZENRIRIX_ShipFuelMonitorText");
            Assert.Contains("50 / 50", monitor.text);
        }
        finally
        {
            ShipSystemsBootstrap.FuelTankSize.Value = 100f;
            game.Time.SetNewProfitQuota();
        }
    }

    [Fact]
    public void VanillaMoonsCatalogueShowsFuelTags()
    {
        StandInGame game = Session.Game;
        // The terminal is left before the setting changes, and again before it is set back, so
        // each opening uses one presentation.
        game.Terminal.QuitTerminal();
        ShipSystemsBootstrap.EnableCustomTerminal.Value = false;
        try
        {
            string screen = game.Type("moons");
            Assert.Contains("<sprite name=\"ship_fuel\"", screen);
            // The vanilla list tags each moon with the fuel sprite, and Rend shows 26.
            Assert.Matches(@"\* Rend\s*26\b", Session.Plain(screen));
        }
        finally
        {
            game.Terminal.QuitTerminal();
            ShipSystemsBootstrap.EnableCustomTerminal.Value = true;
        }
    }

    // Rule tests

    [Theory]
    // company, blacklisted, emergency(cost), moon override, constellation override -> cost, source
    [InlineData(true, false, false, 0f, 40f, 40f, 0f, "CompanyMoon")]
    [InlineData(false, true, false, 0f, 40f, -1f, 40f, "MoonOverride")]
    [InlineData(false, true, true, 5f, -1f, -1f, 0f, "Blacklisted")]
    [InlineData(false, false, true, 5f, -1f, 40f, 5f, "EmergencyMoon")]
    [InlineData(false, false, false, 0f, -1f, 41f, 11f, "ConstellationOverride")]
    [InlineData(false, false, false, 0f, -1f, 0f, 0f, "ConstellationOverride")]
    [InlineData(false, false, false, 0f, -1f, -1f, 26f, "TierDefault")]
    public void MoonFuelPriceResolver_MoonCostPrecedence(bool company, bool blacklisted, bool emergency, float emergencyCost,
        float moonOverride, float constellationOverride, float expectedCost, string expectedSource)
    {
        // Each override counts as present only when it is 0 or more; the tier defaults are 14 for
        // entry and 26 for the moon.
        var inputs = new MoonFuelPriceInputs(company, blacklisted, emergency, emergencyCost,
            moonOverride >= 0f, moonOverride, constellationOverride >= 0f, constellationOverride, 14f, 26f);

        MoonFuelPrice price = MoonFuelPriceResolver.ResolveMoonCost(in inputs);

        // Per the rows: the company moon costs 0; a moon override beats the blacklist; the
        // blacklist beats an emergency cost; an emergency cost of 5 beats a constellation
        // override. A constellation override of 41 gives 11 and one of 0 gives 0, both from
        // ConstellationOverride. Otherwise the tier's 26 applies.
        Assert.Equal(expectedCost, price.Cost);
        Assert.Equal(expectedSource, price.Source.ToString());
    }

    [Theory]
    // A per-moon price never changes the crossing fee.
    [InlineData(true, false, 40f, 0f, "CompanyMoon")]
    [InlineData(false, true, 40f, 0f, "Blacklisted")]
    [InlineData(false, false, 40f, 40f, "ConstellationOverride")]
    [InlineData(false, false, -1f, 14f, "TierDefault")]
    public void MoonFuelPriceResolver_EntryCostPrecedence(bool company, bool blacklisted, float constellationOverride,
        float expectedCost, string expectedSource)
    {
        // A moon override of 99 is present in every row and never shows in the entry cost.
        var inputs = new MoonFuelPriceInputs(company, blacklisted, false, 0f,
            true, 99f, constellationOverride >= 0f, constellationOverride, 14f, 26f);

        MoonFuelPrice price = MoonFuelPriceResolver.ResolveEntryCost(in inputs);

        // The company moon and blacklisted moons cost 0, a constellation override of 40 gives 40,
        // and otherwise the tier entry of 14 applies.
        Assert.Equal(expectedCost, price.Cost);
        Assert.Equal(expectedSource, price.Source.ToString());
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void FuelOnlyTravelPolicy_NeedsTheFuelSystem(bool fuelSystem, bool setting, bool active)
    {
        // Fuel-only travel is active only when both the fuel system and the setting are on.
        Assert.Equal(active, FuelOnlyTravelPolicy.IsActive(fuelSystem, setting));
    }

    [Theory]
    // A rogue client total is never above the host's credits nor negative while active.
    [InlineData(5000, 1000, true, 1000)]
    [InlineData(-5, 1000, true, 0)]
    [InlineData(1000, 1000, true, 1000)]
    [InlineData(5000, 1000, false, 5000)]
    public void FuelOnlyTravelPolicy_ServerAcceptedCredits(int requested, int host, bool active, int accepted)
    {
        // While active, the client's total is clamped to between 0 and the host's credits (5000 →
        // 1000, −5 → 0). While inactive, it passes through as sent.
        Assert.Equal(accepted, FuelOnlyTravelPolicy.ServerAcceptedCredits(requested, host, active));
    }

    [Theory]
    [InlineData("Company=0,D=6,C=10,B=18,A=26,S=34,Unknown=12", "A", 26f)]
    [InlineData("Company=0,D=6,C=10,B=18,A=26,S=34,Unknown=12", "S-Tier", 34f)]
    [InlineData("Company=0,D=6,C=10,B=18,A=26,S=34,Unknown=12", "Safe", 0f)]
    [InlineData("Company=0,D=6,C=10,B=18,A=26,S=34,Unknown=12", "", 12f)]
    [InlineData("A=30, a = 40", "A", 40f)]
    [InlineData("A=-5", "A", 0f)]
    [InlineData("B=x,=3,Unknown=9", "B", 9f)]
    [InlineData("D=1.5", "D", 1.5f)]
    [InlineData("", "A", 12f)]
    public void ShipFuelConfig_TierTable(string table, string tier, float expected)
    {
        _ = Session.Game;
        string saved = ShipSystemsBootstrap.MoonFuelCostByTier.Value;
        try
        {
            // Per the rows: "S-Tier" reads as S (34) and "Safe" gives 0. Keys ignore case and the
            // later one wins (a = 40 over A=30), negatives become 0, and a bad value or empty key
            // is skipped, so Unknown applies. Fractions are kept, and an empty table gives 12.
            ShipSystemsBootstrap.MoonFuelCostByTier.Value = table;
            Assert.Equal(expected, ShipFuelConfig.GetMoonFuelCost("Zeta", tier, isCompanyMoon: false));
        }
        finally
        {
            // Restores the saved table so later tests keep their prices.
            ShipSystemsBootstrap.MoonFuelCostByTier.Value = saved;
        }
    }

    [Theory]
    [InlineData("Zeta Belt=40, Neg=-3", "zeta-belt", true, 40f)]
    [InlineData("Zeta Belt=40, Neg=-3", "Neg", true, 0f)]
    [InlineData("Zeta Belt=40", "Other", false, 0f)]
    public void MoonFuelCatalogue_UndetectedConstellationFeesAreTheConstellationFallback(string fees, string name, bool found, float expected)
    {
        _ = Session.Game;
        try
        {
            ShipSystemsBootstrap.ConstellationEntryFuelCostByName.Value = fees;
            // "zeta-belt" matches "Zeta Belt", and a negative fee is found but read as 0. An
            // unlisted name is not found and its value is 0.
            Assert.Equal(found, MoonFuelCatalogue.TryGetConstellationOverride(name, out float value));
            Assert.Equal(expected, value);
        }
        finally
        {
            // Clears the fees again, leaving no constellation override for later tests.
            ShipSystemsBootstrap.ConstellationEntryFuelCostByName.Value = "";
        }
    }

    // Host driving

    /// <summary>Walks up to the terminal afresh and types vanilla words into the command bar (TAB).</summary>
    private static void TypeCommands(StandInGame game, params string[] lines)
    {
        game.Terminal.QuitTerminal();
        game.Step(2);
        // TAB moves to the command bar, so the lines below are typed as vanilla commands.
        game.Type("<tab>");
        foreach (string line in lines)
            game.Type(line);
    }

}
