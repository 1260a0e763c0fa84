// Tests of the jobs that run only beside a companion mod (ClickableTerminal, Ship Cameras, the layout
// refits), each in a process of its own started with the companions' stand-ins in its plug-in folder (CompanionRun).
using System.Linq;
using ClickableTerminal;
using LethalCCTV.Api;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Turret;
using UnityEngine;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// Each Fact hands its private static, parameterless method to CompanionRun.Run by name. The child
/// process looks it up with BindingFlags.Static | NonPublic and calls it with no arguments, so each
/// such method must keep that shape.
/// </summary>
public class CompanionTests
{
    [Fact]
    public void WithClickableTerminalTheCustomTerminalStaysOffAndAClickInItsStoreBuysAnUpgrade()
        => CompanionRun.Run(typeof(CompanionTests), nameof(ClickableTerminalStore));

    private static void ClickableTerminalStore()
    {
        StandInGame game = Session.Fresh();
        Assert.True(ShipSystemsBootstrap.EnableCustomTerminal.Value);
        // The custom terminal setting stays on, yet its presentation is off because
        // ClickableTerminal is loaded.
        Assert.False(TerminalBootstrap.CustomPresentationEnabled);

        game.UseTerminal();
        StorePage.Section upgrades = StorePage.Sections(game.Terminal).Single(section => section.Title == "SHIP UPGRADES");
        MenuEntry shield = upgrades.Rows.Single(row => row.Label == "BATTERY SHIELD");
        // The store row shows an empty first cell and the price, $400.
        Assert.Equal(new[] { "", "$400" }, shield.Cells);

        StorePage.Click(game.Terminal, shield);
        // The click buys the shield at once: 1000 − 400 = 600 credits, and BatteryShield reaches
        // level 1.
        Assert.Equal(600, game.Terminal.groupCredits);
        Assert.Equal(1, ShipCommandController.Instance.GetUpgradeLevel(ShipUpgradeId.BatteryShield));

        // A typed answer while its window is open shows in a CONFIRM window.
        game.Type("buy surge guard");
        game.Type("confirm");
        Assert.Equal("CONFIRM", Window.Open.Title);
        // The purchase typed while the window is open is answered in a CONFIRM window rather than
        // on the screen text, at SURGE GUARD's price of $500.
        Assert.StartsWith("SURGE GUARD installed for $500", Window.Open.Text);
        game.Terminal.QuitTerminal();
    }

    [Fact]
    public void ShipCamerasBuildTheirHullCamerasAndRegisterTheirFeedsUntilTheCrewIsFired()
        => CompanionRun.Run(typeof(CompanionTests), nameof(ShipCameras));

    private static void ShipCameras()
    {
        StandInGame game = Session.Fresh();
        game.Type("buy ship cameras");
        Assert.Contains("SHIP CAMERAS installed for $300", game.Type("confirm"));
        game.Terminal.QuitTerminal();
        // Steps three frames after leaving the terminal so the cameras are built.
        game.Step(3);

        // Four hull cameras, each parented under the ship.
        Assert.Equal(4, ShipCameraFeeds.Feeds.Count);
        Assert.All(ShipCameraFeeds.Feeds.Keys, lens => Assert.True(lens.transform.IsChildOf(game.Ship)));

        // Resetting the saved values, as when the crew is fired, takes the feeds away after a few
        // frames.
        game.GameNetwork.ResetSavedGameValues();
        game.Step(3);
        Assert.Empty(ShipCameraFeeds.Feeds);
    }

    [Fact]
    public void WiderShipRefitsTheHullAtTheLeverPullAndTheMountsFollowTheWiderTables()
        => CompanionRun.Run(typeof(CompanionTests), nameof(WiderShip));

    private static void WiderShip()
    {
        // 3000 credits are enough for both the turret and the wider ship.
        StandInGame game = Session.Fresh(credits: 3000);
        Buy(game, "turret");
        Buy(game, "wider ship");
        Transform battery = ShipSystemsController.Instance.ExteriorBatteryStation.RootTransform;
        // The battery's position before the refit, for measuring how the layout table moves it.
        Vector3 vanillaBattery = battery.localPosition;
        // Buying a layout only authorises the refit; the hull changes at the lever pull below.
        Assert.Equal("SHIP REFIT AUTHORISED", game.Hud.lastTipHeader);

        PullLeverForRefit(game);
        Assert.Equal(ShipLayoutType.Wider, ShipLayoutManager.CurrentLayout);
        Assert.NotNull(game.Ship.Find("ShipBoth_MITEZO"));
        Assert.NotNull(game.Ship.Find("wall_left"));
        Assert.Null(game.Ship.Find("CatwalkShip"));
        // The vanilla interior's renderer is hidden rather than removed, so the object can still
        // be found.
        Assert.False(game.Ship.Find("ShipInside").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(new Vector3(4.201f, 1.25f, -3.774f), game.Ship.Find("ShipModels2b/ChargeStation").localPosition);
        Assert.Equal(new Vector3(5.15f, 1.75f, -9.39f), game.Ship.Find("ClipboardManual").localPosition);
        // The Wider tables: the battery stands on the wider hull's floor, 7 cm higher; the starboard gun
        // moves out with the starboard wall.
        Assert.Equal(0.07f, battery.localPosition.y - vanillaBattery.y, 3);
        // The starboard mount is found by its side tag, and its z of -15.4 is taken from the Wider
        // table.
        Assert.Equal(-15.4f, game.Ship.Find("MITEZOShipSystems_TurretMount_" + TurretSides.Tag(TurretSide.Starboard)).localPosition.z, 3);
    }

    [Fact]
    public void TwoStoryShipBuildsTheUpperDeckAtTheLeverPull()
        => CompanionRun.Run(typeof(CompanionTests), nameof(TwoStoryShip));

    private static void TwoStoryShip()
    {
        StandInGame game = Session.Fresh(credits: 3000);
        Buy(game, "2story ship");
        Transform battery = ShipSystemsController.Instance.ExteriorBatteryStation.RootTransform;
        Vector3 vanillaBattery = battery.localPosition;
        Assert.Equal("SHIP REFIT AUTHORISED", game.Hud.lastTipHeader);

        PullLeverForRefit(game);
        Assert.Equal(ShipLayoutType.TwoStory, ShipLayoutManager.CurrentLayout);
        Transform deck = game.Ship.Find("MelanieShip_MITEZO");
        // The upper deck's collider and rail material are checked by name, without regard to case,
        // to show the deck's own assets were loaded.
        Assert.Equal("Floor1.0.0.0", deck.Find("Floor1").GetComponent<MeshCollider>().sharedMesh.name, ignoreCase: true);
        Assert.Equal("Rail", deck.Find("Rail0").GetComponent<MeshRenderer>().sharedMaterials[0].name, ignoreCase: true);
        Assert.NotNull(game.Ship.Find("MelanieShip_MITEZO/Catwalk1"));
        // Here the vanilla interior is deactivated altogether, where the Wider refit only hides
        // its renderer.
        Assert.False(game.Ship.Find("ShipInside").gameObject.activeSelf);
        Assert.Equal(new Vector3(-9f, -2.6f, -11.2f), game.Ship.Find("LadderShort (1)").localPosition);
        Assert.Equal(new Vector3(15.7f, 14f, 6f), game.Ship.Find("ShipStrictInnerRoomBoundsTrigger").localScale);
        // The 2-Story table: the battery hangs beside the lower deck, two metres down.
        Assert.Equal(-2f, battery.localPosition.y - vanillaBattery.y, 3);
    }

    private static void Buy(StandInGame game, string upgrade)
    {
        game.Type("buy " + upgrade);
        // "installed" on the confirm screen shows the purchase went through; a refusal would fail
        // here.
        Assert.Contains("installed", game.Type("confirm"));
        game.Terminal.QuitTerminal();
    }

    // The lever holds the departure while the refit runs, then the ship departs.
    private static void PullLeverForRefit(StandInGame game)
    {
        // Landing pulls the lever: the refit runs first, then the ship leaves the ship phase.
        game.Land();
        Assert.False(game.Round.inShipPhase);
        Assert.Equal("SHIP REFIT COMPLETE", game.Hud.lastTipHeader);
    }
}
