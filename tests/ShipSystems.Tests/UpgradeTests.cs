// Job tests for the ship upgrades (refits): each buys or grants a level through the plug-in's own
// path (the terminal's SHIP UPGRADES page, the controller's purchase path, ShipSystemsApi) and checks
// what the upgrade does in the hosted session.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Upgrades.BatteryShield;
using TelviVia.ShipSystems.Upgrades.FuelEfficiency;
using TelviVia.ShipSystems.Upgrades.PaintJobs;
using TelviVia.ShipSystems.Upgrades.SurgeGuard;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShipSystems.Tests;

public class UpgradeTests : IDisposable
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public UpgradeTests() => Session.Fresh();

    private static StandInGame Game => Session.Game;

    // Leaves the shared session as it found it: no refits owned, the starting credits.
    public void Dispose()
    {
        Game.GameNetwork.ResetSavedGameValues();
        Game.Terminal.groupCredits = 1000;
        Game.Step(3);
    }

    [Fact]
    public void BuyingARefitOnTheTerminalChargesCreditsSetsAndSavesTheLevel()
    {
        ShipCommandController command = FreshShip(credits: 700);

        OpenUpgrade("RESERVE CELL");
        Game.Type("<enter>");
        string screen = Session.Plain(Game.Type("<enter>"));

        Assert.Contains("RESERVE CELL installed for $600.", screen);
        Assert.Equal(100, Game.Terminal.groupCredits);
        Assert.Equal(1, command.GetUpgradeLevel(ShipUpgradeId.ReserveCell));
        Assert.True(ShipSystemsApi.HasUpgrade("ReserveCell"));
        Assert.Equal("v2;12:1", ES3.Load(RefitSaveCodec.SaveKey, Game.GameNetwork.currentSaveFileName, string.Empty));

        // The host refuses what the crew cannot pay, and nothing is charged or owned.
        OpenUpgrade("SURGE GUARD");
        Game.Type("<enter>");
        screen = Session.Plain(Game.Type("<enter>"));
        Assert.Contains("Insufficient credits for SURGE GUARD", screen);
        Assert.Equal(100, Game.Terminal.groupCredits);
        Assert.Equal(0, command.GetUpgradeLevel(ShipUpgradeId.SurgeGuard));
    }

    [Fact]
    public void StartingUpgradesRaiseEachLoadedSaveAndAreAllAFiredCrewKeeps()
    {
        ShipCommandController command = FreshShip(credits: 0);
        string save = Game.GameNetwork.currentSaveFileName;
        ShipSystemsBootstrap.StartingUpgrades.Value = "Fuel Efficiency:2";
        try
        {
            // A save loaded with nothing owned starts with the list, for free.
            Game.GameNetwork.currentSaveFileName = "StartingSave";
            Game.Step(5);
            Assert.Equal(2, command.GetUpgradeLevel(ShipUpgradeId.FuelEfficiency));

            Grant("ReserveCell");
            Assert.Equal(1, command.GetUpgradeLevel(ShipUpgradeId.ReserveCell));
            Game.GameNetwork.ResetSavedGameValues();
            Game.Step(2);

            Assert.Equal(0, command.GetUpgradeLevel(ShipUpgradeId.ReserveCell));
            Assert.Equal(2, command.GetUpgradeLevel(ShipUpgradeId.FuelEfficiency));
            Assert.Equal("v2;7:2", SavedLine());
        }
        finally
        {
            ShipSystemsBootstrap.StartingUpgrades.Value = "";
            Game.GameNetwork.currentSaveFileName = save;
            Game.GameNetwork.ResetSavedGameValues();
            Game.Step(5);
        }
    }

    [Fact]
    public void AnOwnedWiderShipWithoutItsModDegradesToVanillaAndTheLeverDepartsWithoutRefit()
    {
        ShipCommandController command = FreshShip(credits: 0);
        Assert.Equal(ShipUpgradeGrantResult.RequiredModMissing, ShipSystemsApi.ServerGrantUpgrade("WiderShip"));

        // A save made where the mod was installed still owns the refit.
        string save = Game.GameNetwork.currentSaveFileName;
        try
        {
            ES3.Save(RefitSaveCodec.SaveKey, "v2;1:1", "WiderSave");
            Game.GameNetwork.currentSaveFileName = "WiderSave";
            Game.Step(5);

            Assert.Equal(1, command.GetUpgradeLevel(ShipUpgradeId.WiderShip));
            Assert.Equal(ShipLayoutType.Vanilla, command.GetComputedLayout());
            Assert.Equal(LeverStartDecision.Proceed, command.DecideShipStart(Game.Round, vanillaWouldStart: true));
        }
        finally
        {
            Game.GameNetwork.currentSaveFileName = save;
            Game.Step(5);
        }
    }

    [Fact]
    public void PaintJobsAppliesTheHeldSchemeAndSwitchesForFree()
    {
        ShipCommandController command = FreshShip(credits: 300);
        Renderer hull = Game.Ship.Find("ShipHull").GetComponent<Renderer>();
        Assert.Equal(ShipUpgradePurchaseResult.Success,
            command.TryPurchaseUpgradeFromTerminal(ShipUpgradeId.PaintJobs, 3, Game.Terminal, out int cost));
        Assert.Equal(250, cost);
        Assert.Equal(3, ShipPaintScheme.AppliedLevel);
        // The hull wears a copy of its material with the scheme's maps from the paint bundle.
        Assert.Equal("ZENRIRIX.PaintJobs.3.HangarShipHull", hull.sharedMaterial.name);
        Assert.Same(PaintMap("deep-navy"), hull.sharedMaterial.GetTexture("_BaseColorMap"));

        Assert.Equal(ShipUpgradePurchaseResult.Success,
            command.TryPurchaseUpgradeFromTerminal(ShipUpgradeId.PaintJobs, 8, Game.Terminal, out cost));
        Assert.Equal(0, cost);
        Assert.Equal(50, Game.Terminal.groupCredits);
        Assert.Equal(8, ShipPaintScheme.AppliedLevel);
        Assert.Equal("ZENRIRIX.PaintJobs.8.HangarShipHull", hull.sharedMaterial.name);
        Assert.Same(PaintMap("safety-yellow"), hull.sharedMaterial.GetTexture("_BaseColorMap"));
    }

    [Fact]
    public void BatteryShieldHalvesEveryBatteryHitAndSlowsSwings()
    {
        FreshShip(credits: 0);
        Assert.Equal(4, ExternalBatteryStation.DamageModifier?.ModifyDamage(4) ?? 4);

        Grant("BatteryShield");

        Assert.True(BatteryShieldHost.Installed);
        Assert.Equal(2, ExternalBatteryStation.DamageModifier.ModifyDamage(4));
        Assert.Equal(3f, ExternalBatteryStation.DamageModifier.ModifyHitInterval(2f), 3);
    }

    [Fact]
    public void SurgeGuardKillsTheMonsterWhoseBlowWouldBreakTheBattery()
    {
        FreshShip(credits: 0);
        ShipSystemsController systems = ShipSystemsController.Instance;
        EnemyAI monster = SpawnMonster("Crawler");
        Assert.False(systems.TryDischargeSurgeGuard(monster, Vector3.zero, 3));

        Grant("SurgeGuard");

        Assert.True(SurgeGuardHost.Installed);
        Assert.True(systems.TryDischargeSurgeGuard(monster, Vector3.zero, 3));
        Assert.True(monster.isEnemyDead);
    }

    [Fact]
    public void ReserveCellAllowsAThirdBatteryBreakPerLanding()
    {
        FreshShip(credits: 0);
        Assert.Equal(2, ShipSystemsController.BatteryBreaksAllowedThisRound);

        Grant("ReserveCell");

        Assert.Equal(3, ShipSystemsController.BatteryBreaksAllowedThisRound);
    }

    [Fact]
    public void DoorCapacitorHoldsTheHangarDoorLongerPerLevel()
    {
        FreshShip(credits: 0);
        HangarShipDoor door = Door();
        Assert.Equal(20f, door.doorPowerDuration);

        float[] expected = { 30f, 40f, 50f };
        for (int level = 0; level < expected.Length; level++)
        {
            Grant("DoorCapacitor");
            Assert.Equal(expected[level], door.doorPowerDuration, 3);
        }
    }

    [Fact]
    public void FuelEfficiencyCutsTheRouteFuelShownOnTheMoonsPage()
    {
        FreshShip(credits: 0);
        // Orbiting Experimentation, so Rend is a route with a fuel cost.
        Game.Round.currentLevelID = 0;
        Game.Round.currentLevel = Game.Round.levels[0];
        Game.RoundManager.currentLevel = Game.Round.currentLevel;
        int full = RendFuel();
        Assert.True(full > 0);

        // 10, 20 and 30 percent off, e.g. the default 26 shows 23, 21 and 18.
        for (int level = 1; level <= 3; level++)
        {
            Grant("FuelEfficiency");
            Assert.Equal((int)FuelEfficiencyRules.ApplyCut(full, level * 10), RendFuel());
        }
    }

    [Fact]
    public void ShipCamerasWithoutLethalCctvAreNotOfferedNorGranted()
    {
        FreshShip(credits: 1000);
        string page = OpenShipUpgrades();

        Assert.DoesNotContain("SHIP CAMERAS", page);
        Assert.Contains("FLASHLIGHT SHELF", page);
        Assert.Equal(ShipUpgradeGrantResult.RequiredModMissing, ShipSystemsApi.ServerGrantUpgrade("ShipCameras"));
        Assert.Equal(ShipUpgradePurchaseResult.ModNotInstalled,
            ShipCommandController.Instance.TryPurchaseUpgradeFromTerminal(ShipUpgradeId.ShipCameras, 1, Game.Terminal, out _));
        Assert.Equal(1000, Game.Terminal.groupCredits);
    }

    [Fact]
    public void BrighterFloodlightsRaiseTheRoofLampsAndSweepAtLevelTwo()
    {
        FreshShip(credits: 0);
        Light lamp = Floodlight(out Transform lampTransform);
        Quaternion rest = lampTransform.localRotation;

        Grant("Beacon");
        Assert.Equal(20f, lamp.intensity, 3);
        Assert.Equal(15f, lamp.range, 3);
        Game.Step(10);
        Assert.Equal(rest, lampTransform.localRotation);

        Grant("Beacon");
        Game.Step(10);
        Assert.NotEqual(rest, lampTransform.localRotation);

        // With the ship lights off the floodlights go back to their own values.
        Game.Round.shipRoomLights.areLightsOn = false;
        try
        {
            Game.Step(2);
            Assert.Equal(10f, lamp.intensity, 3);
        }
        finally
        {
            Game.Round.shipRoomLights.areLightsOn = true;
        }
    }

    // ---- host driving ---------------------------------------------------------------------------

    // The crew is fired (the game's reset of saved values), so the plug-in wipes the owned refits and
    // every test starts in orbit from an empty ledger.
    private static ShipCommandController FreshShip(int credits)
    {
        Session.Fresh(credits);
        Assert.NotNull(ShipCommandController.Instance);
        return ShipCommandController.Instance;
    }

    private static void Grant(string upgrade, int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            Assert.Equal(ShipUpgradeGrantResult.Granted, ShipSystemsApi.ServerGrantUpgrade(upgrade));
            Game.Step();
        }
    }

    // A scheme's hull colour map as the paint bundle holds it.
    private static Texture PaintMap(string scheme)
    {
        Assert.True(SidecarBundle.TryLoad("zenririx-ship-paint.bundle", out AssetBundle bundle));
        return bundle.LoadAsset<Material>("assets/zenririx/shipsystems/paint/" + scheme + ".mat").GetTexture("_BaseColorMap");
    }

    private static string SavedLine() =>
        ES3.Load(RefitSaveCodec.SaveKey, Game.GameNetwork.currentSaveFileName, string.Empty);

    private static string OpenMainMenuEntry(string entry)
    {
        // Back out of whatever page, prompt or level list is open, to the main menu.
        for (int i = 0; i < 6 && !Session.Plain(Game.Screen).Contains("// MAIN TERMINAL"); i++)
            Game.Type("<esc>");
        Game.Type("<up> <up> <up>");
        Session.Select(Game, entry, "<down>");
        return Session.Plain(Game.Type("<enter>"));
    }

    private static string OpenShipUpgrades() => OpenMainMenuEntry("SHIP UPGRADES");

    private static void OpenUpgrade(string title)
    {
        OpenShipUpgrades();
        Session.Select(Game, title, "<down>");
    }

    // Rend's route fuel in the MOONS page's last column.
    private static int RendFuel()
    {
        string page = OpenMainMenuEntry("MOONS");
        string row = page.Split('\n').First(line => Regex.IsMatch(line, @"^\W*Rend\b"));
        Assert.True(int.TryParse(row.Trim().Split(' ').Last(), out int fuel), page);
        return fuel;
    }

    // The ship's hangar door, as the host's scene holds it.
    private static HangarShipDoor Door() => UnityEngine.Object.FindObjectOfType<HangarShipDoor>();

    // A lamp of the ship's roof floodlight post, as the host's scene holds it.
    private static Light Floodlight(out Transform lampTransform)
    {
        lampTransform = Game.Ship.Find("ShipModels2b/ShipLightsPost/Floodlight1");
        return lampTransform.GetComponentInChildren<Light>(true);
    }

    // A monster at the battery: a spawned enemy that can die.
    private static EnemyAI SpawnMonster(string name)
    {
        var monsterObject = new GameObject(name);
        monsterObject.AddComponent<NetworkObject>();
        EnemyAI monster = monsterObject.AddComponent<EnemyAI>();
        monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        monster.enemyType.enemyName = name;
        monster.enemyType.canDie = true;
        monsterObject.GetComponent<NetworkObject>().Spawn();
        return monster;
    }

    [Fact]
    public void TheBoughtShelfRacksFourFlashlightsLampsTheFilledSlotsAndATripReplacesADroppedOne()
    {
        Assert.Equal(ShipUpgradePurchaseResult.Success, ShipCommandController.Instance.TryPurchaseUpgradeFromTerminal(
            ShipUpgradeId.FlashlightShelf, 1, Game.Terminal, out int cost));
        Game.Step(3);
        Assert.Equal(200, cost);
        Transform rack = Game.Ship.Find("flashlightshelf(Clone)");
        Renderer[] lamps = Enumerable.Range(0, 4).Select(i => rack.Find("Light" + i).GetComponent<Renderer>()).ToArray();
        FlashlightItem[] racked = Enumerable.Range(0, 4).Select(i => At(rack.Find("Slot" + i))).ToArray();
        Assert.All(racked, Assert.NotNull);
        Assert.All(lamps, lamp => Assert.True(lamp.enabled));

        // A player takes the second one: its lamp goes off. He drops it on the moon and the ship comes back
        // to orbit without it: the host racks a new one in its slot.
        FlashlightItem taken = racked[1];
        taken.isHeld = true;
        taken.playerHeldBy = Game.Player;
        Game.Step(2);
        Assert.Equal(new[] { true, false, true, true }, lamps.Select(lamp => lamp.enabled));

        Game.Land();
        taken.isHeld = false;
        taken.playerHeldBy = null;
        taken.transform.SetParent(null, true);
        taken.transform.position = new Vector3(0f, 0f, 60f);
        Game.Leave();
        Game.Step(2);

        Assert.True(taken == null);
        FlashlightItem refill = At(rack.Find("Slot1"));
        Assert.NotNull(refill);
        Assert.Equal(new[] { racked[0], racked[2], racked[3] }, new[] { 0, 2, 3 }.Select(i => At(rack.Find("Slot" + i))));
        Assert.All(lamps, lamp => Assert.True(lamp.enabled));
    }

    // The spawned flashlight lying in a socket, if any.
    private static FlashlightItem At(Transform socket) =>
        UnityEngine.Object.FindObjectsOfType<FlashlightItem>().SingleOrDefault(item =>
            item.NetworkObject.IsSpawned && (item.transform.position - socket.position).sqrMagnitude < 0.001f);
}
