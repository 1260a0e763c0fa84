// Tests of what the plug-in offers other mods and the grant rules they rest on.
using System;
using System.Collections.Generic;
using System.Reflection;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using Xunit;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;

namespace ShipSystems.Tests;

public class ApiTests
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public ApiTests() => Session.Fresh();

    [Fact]
    public void ServerGrantUpgradeGrantsOneLevelAndSaysGranted()
    {
        // Taken before the try so the finally can clear the granted levels with
        // OnSavedGameValuesReset, and the next test finds no upgrade owned.
        ShipCommandController command = ShipCommandController.Instance;
        try
        {
            // The padded, lower-case name is accepted (TryResolveUpgradeName below shows names are
            // trimmed and matched without regard to case), and the grant raises BatteryShield from
            // level 0 to 1.
            Assert.Equal(ShipUpgradeGrantResult.Granted, ShipSystemsApi.ServerGrantUpgrade(" batteryshield "));
            Assert.Equal(1, command.GetUpgradeLevel(ShipUpgradeId.BatteryShield));
            Assert.True(ShipSystemsApi.HasUpgrade("BatteryShield"));
            // BatteryShield tops out at one level, so a second grant is refused as AlreadyOwned
            // and the level stays 1 (compare the rule rows with owned 1 below).
            Assert.Equal(ShipUpgradeGrantResult.AlreadyOwned, ShipSystemsApi.ServerGrantUpgrade("BatteryShield"));
        }
        finally
        {
            command.OnSavedGameValuesReset();
        }
    }

    [Fact]
    public void HasUpgradeNeverReportsTheTurretEvenWhenOwned()
    {
        ShipCommandController command = ShipCommandController.Instance;
        try
        {
            // The turret is granted like any other upgrade, so the state provider below reports
            // level 1 for it.
            Assert.Equal(ShipUpgradeGrantResult.Granted, ShipSystemsApi.ServerGrantUpgrade("Turret"));
            Assert.True(ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.upgrade_state", out IShipUpgradeStateProvider state));
            Assert.Equal(1, state.GetUpgradeLevel("Turret"));
            // HasUpgrade answers false for the turret whatever its case or padding, even though
            // the provider above reports it owned.
            Assert.False(ShipSystemsApi.HasUpgrade(" TURRET "));
        }
        finally
        {
            command.OnSavedGameValuesReset();
        }
    }

    [Fact]
    public void RouteCatalogIsReadByItsPublicTypeFromTheTerminal()
    {
        // Other mods read the catalog through the registry by type, so the types must be visible outside.
        Assert.True(typeof(TelviVia.Core.IRouteCatalogProvider).IsPublic && typeof(TelviVia.Core.RouteFeatureInfo).IsPublic);
        // The catalog is found by its registry key and read through the public interface type, as
        // another mod would read it.
        Assert.True(ModuleCapabilityRegistry.TryGet("zenririx.terminal.route_catalog", out TelviVia.Core.IRouteCatalogProvider routes));
        // Assert.Single fails if no route, or more than one, has "Rend" in its display name.
        TelviVia.Core.RouteFeatureInfo rend = Assert.Single(routes.GetRouteCatalog(), route => route.DisplayName.Contains("Rend"));
        // The route's LevelId must be the levelID of the round's "85 Rend" level, so a route
        // chosen from the catalog lands on the same moon.
        Assert.Equal(Array.Find(Session.Game.Round.levels, level => level.PlanetName == "85 Rend").levelID, rend.LevelId);
    }

    [Fact]
    public void RegisteredProvidersAnswerFromTheLiveShip()
    {
        ShipCommandController command = ShipCommandController.Instance;
        try
        {
            // Registers the providers before the lookups below, which read them back from the
            // registry the way another mod would.
            ShipSystemsModuleProviders.EnsureRegistered();
            Assert.True(ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.upgrade_state", out IShipUpgradeStateProvider state));
            Assert.True(ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.fuel_routing", out IShipFuelRoutingService fuel));
            Assert.True(ModuleCapabilityRegistry.TryGet("zenririx.shipsystems.power", out IShipPowerStatusProvider power));
            Assert.True(QuotaUnlockCatalogs.TryGet("ship_upgrade", out IReadOnlyList<string> catalog));

            Assert.Equal(0, state.GetUpgradeLevel("FuelEfficiency"));
            ShipSystemsApi.ServerGrantUpgrade("FuelEfficiency");
            // The provider looks the name up without regard to case, so "fuelefficiency" finds the
            // level granted one line above.
            Assert.Equal(1, state.GetUpgradeLevel("fuelefficiency"));
            // No layout refit has been bought in a fresh session, so the layout is still Vanilla.
            Assert.Equal("Vanilla", state.CurrentLayoutName);
            Assert.Contains("FuelEfficiency", catalog);

            SetFuel(25f);
            // With the default tank of 100, a level of 25 reads back as a fraction of 0.25.
            Assert.Equal(0.25f, fuel.FuelFraction, 3);
            // The power provider passes on the controller's own values rather than keeping copies.
            Assert.Equal(ShipSystemsController.Instance.BatteryBroken, power.IsBatteryBroken);
            Assert.Equal(ShipSystemsController.Instance.RestoreRecoveryObjectiveText, power.RestoreRecoveryObjectiveText);
        }
        finally
        {
            // Refills the tank to capacity so later tests start full.
            SetFuel(ShipSystemsController.Instance.FuelCapacity);
            command.OnSavedGameValuesReset();
        }
    }

    [Fact]
    public void QuotaRewardsPayFuelIntoTheTankAndGrantAnUpgrade()
    {
        ShipCommandController command = ShipCommandController.Instance;
        try
        {
            // Half a 100 tank, so the 30 paid by the fuel reward below should leave 80.
            SetFuel(50f);
            Assert.Equal(QuotaRewardResult.Granted,
                QuotaRewardBroker.Dispatch("ship_fuel", new QuotaRewardGrant("te-fuel", "", 30, 2, true)));
            // 50 + 30 = 80 out of 100, a fraction of 0.8.
            Assert.Equal(0.8f, ShipSystemsApi.GetFuelFraction(), 3);

            // The upgrade reward answers Paid, the broker's answer for a reward that was paid,
            // where the fuel reward above answers Granted.
            Assert.Equal(QuotaRewardResult.Paid,
                QuotaRewardBroker.Dispatch("ship_upgrade", new QuotaRewardGrant("te-upgrade", "SurgeGuard", 1, 2, true)));
            Assert.True(ShipSystemsApi.HasUpgrade("SurgeGuard"));
        }
        finally
        {
            SetFuel(ShipSystemsController.Instance.FuelCapacity);
            command.OnSavedGameValuesReset();
        }
    }

    [Fact]
    public void ShipFuelReward_FullTankAddsNothingAndIsNotOwedAgain()
    {
        Session.Game.Step();
        SetFuel(ShipSystemsController.Instance.FuelCapacity);
        // A full tank takes none of the 10, and the broker reports AlreadyGranted, so the reward
        // is not counted as still owed.
        Assert.Equal(QuotaRewardResult.AlreadyGranted,
            QuotaRewardBroker.Dispatch("ship_fuel", new QuotaRewardGrant("te-full", "", 10, 1, true)));
    }

    [Fact]
    public void WithoutGeneralImprovementsTheFuelMonitorUsesTheShipsOwnScreen()
    {
        Session.Game.Step();
        // With neither the GeneralImprovements monitors nor a foreign monitor wall present, the
        // fuel monitor stays on the ship's own screen.
        Assert.False(GeneralImprovementsMonitors.BetterMonitorsActive);
        Assert.False(FuelMonitorHost.ForeignMonitorWallPresent);
        Assert.True(ShipSystemsApi.IsFuelMonitorDisplayEnabled());
    }

    // ---- ShipUpgradeRewardProvider: what a quota action is paid with ----

    [Theory]
    [InlineData(false, "BatteryShield", 1.0, ShipUpgradeGrantResult.Granted, QuotaRewardResult.Indeterminate, 0)]
    [InlineData(true, "", 1.0, ShipUpgradeGrantResult.Granted, QuotaRewardResult.Indeterminate, 0)]
    [InlineData(true, "BatteryShield", 2.0, ShipUpgradeGrantResult.Granted, QuotaRewardResult.Indeterminate, 0)]
    [InlineData(true, "BatteryShield", 0.9, ShipUpgradeGrantResult.Granted, QuotaRewardResult.Indeterminate, 0)]
    [InlineData(true, "BatteryShield", 1.5, ShipUpgradeGrantResult.Granted, QuotaRewardResult.Paid, 1)]
    [InlineData(true, "BatteryShield", 1.0, ShipUpgradeGrantResult.AlreadyOwned, QuotaRewardResult.AlreadyHeld, 1)]
    [InlineData(true, "BatteryShield", 1.0, ShipUpgradeGrantResult.Locked, QuotaRewardResult.Indeterminate, 1)]
    [InlineData(true, "BatteryShield", 1.0, ShipUpgradeGrantResult.NotHost, QuotaRewardResult.Indeterminate, 1)]
    public void UpgradeReward_AnswersByGrantAndAmount(
        bool payable, string target, double amount, ShipUpgradeGrantResult grantResult, QuotaRewardResult expected, int grants)
    {
        int calls = 0;
        // The grant delegate counts its calls and returns the row's result; the generation stays
        // fixed at 1.
        var provider = new ShipUpgradeRewardProvider(_ => { calls++; return grantResult; }, () => 1);
        // Per the rows, a grant that is not payable, has an empty target, or has an amount of 0.9
        // or 2.0 is answered Indeterminate without calling the grant. Amounts 1.0 and 1.5 call it
        // once, and its result maps Granted to Paid, AlreadyOwned to AlreadyHeld, and Locked or
        // NotHost to Indeterminate.
        Assert.Equal(expected, provider.TryGrant(new QuotaRewardGrant("action", target, amount, 1, payable)));
        Assert.Equal(grants, calls);
    }

    [Fact]
    public void UpgradeReward_ReplayedActionIsPaidOncePerSession()
    {
        int calls = 0;
        int generation = 1;
        // The generation is read through a closure, so changing the local below works like a new
        // session starting.
        var provider = new ShipUpgradeRewardProvider(_ => { calls++; return ShipUpgradeGrantResult.Granted; }, () => generation);
        var grant = new QuotaRewardGrant("quota-3", "PaintJobs", 1, 3, true);

        Assert.Equal(QuotaRewardResult.Paid, provider.TryGrant(grant));
        // A replay of the same grant in the same generation still answers Paid but does not call
        // the grant again, so the upgrade is not granted twice.
        Assert.Equal(QuotaRewardResult.Paid, provider.TryGrant(grant));
        Assert.Equal(1, calls);

        generation = 2;
        // In generation 2 the same action is paid afresh, and the grant runs a second time.
        Assert.Equal(QuotaRewardResult.Paid, provider.TryGrant(grant));
        Assert.Equal(2, calls);
    }

    // ---- RefitPurchaseRules: the grant decision and the upgrade names it accepts ----

    [Theory]
    [InlineData("EmpPulse", true, true, true, true, 0, ShipUpgradeGrantResult.UnknownUpgrade, 0)]
    [InlineData("BatteryShield", false, false, false, false, 0, ShipUpgradeGrantResult.Disabled, 0)]
    [InlineData("BatteryShield", true, false, false, false, 0, ShipUpgradeGrantResult.Locked, 0)]
    [InlineData("BatteryShield", true, true, false, false, 0, ShipUpgradeGrantResult.WrongPhase, 0)]
    [InlineData("ShipCameras", true, true, true, false, 0, ShipUpgradeGrantResult.RequiredModMissing, 0)]
    [InlineData("BatteryShield", true, true, true, true, 0, ShipUpgradeGrantResult.Granted, 1)]
    [InlineData("BatteryShield", true, true, true, true, 1, ShipUpgradeGrantResult.AlreadyOwned, 0)]
    [InlineData("FuelEfficiency", true, true, true, true, 2, ShipUpgradeGrantResult.Granted, 3)]
    [InlineData("FuelEfficiency", true, true, true, true, 3, ShipUpgradeGrantResult.AlreadyOwned, 0)]
    [InlineData("PaintJobs", true, true, true, true, 0, ShipUpgradeGrantResult.Granted, 1)]
    [InlineData("PaintJobs", true, true, true, true, 2, ShipUpgradeGrantResult.AlreadyOwned, 0)]
    public void EvaluateGrant_ChecksInOrderAndGrantsTheNextLevel(
        string upgrade, bool enabled, bool unlocked, bool inOrbit, bool modPresent, int owned,
        ShipUpgradeGrantResult expected, int expectedLevel)
    {
        // The context carries the upgrade, the enabled, unlocked, in-orbit and mod-present flags,
        // and the level already owned.
        var context = new RefitGrantContext(Enum.Parse<ShipUpgradeId>(upgrade), enabled, unlocked, inOrbit, modPresent, owned);
        // The rows show the checks in order: UnknownUpgrade for EmpPulse (a valid enum name the
        // rules still refuse), then Disabled, Locked, WrongPhase, and RequiredModMissing
        // (ShipCameras needs its mod). Only after these come the level limits: BatteryShield stops
        // at 1, FuelEfficiency goes from 2 to 3 and stops at 3, PaintJobs stops at 2. A refusal
        // returns level 0.
        Assert.Equal(expected, RefitPurchaseRules.EvaluateGrant(in context, out int level));
        Assert.Equal(expectedLevel, level);
    }

    [Theory]
    [InlineData(" surgeGUARD ", "SurgeGuard")]
    [InlineData("EmpPulse", null)]
    [InlineData("5", null)]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void TryResolveUpgradeName_TakesCatalogNamesOnly(string name, string expected)
    {
        // Only catalog names resolve, trimmed and without regard to case. "EmpPulse" is refused
        // although Enum.Parse accepts it, and so are the digit string "5", blank input and null.
        bool resolved = RefitPurchaseRules.TryResolveUpgradeName(name, out ShipUpgradeId upgrade);
        Assert.Equal(expected != null, resolved);
        if (resolved) Assert.Equal(expected, upgrade.ToString());
    }

    // ---- host driving ----

    // The tank's level as a round of travel would leave it; the controller keeps it in a private field.
    private static void SetFuel(float fuel)
    {
        ShipSystemsController controller = ShipSystemsController.Instance;
        _ = controller.Fuel;
        // The private field is written by reflection, because the controller gives no setter for
        // the fuel level. If the field is renamed, GetField returns null and the test throws.
        typeof(ShipSystemsController).GetField("_fuel", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(controller, fuel);
    }
}
