// Jobs that reach parts of the game's scene the host holds (the lever's trigger and the cursor tip, the store
// items, the save's game version), driven through the shared hosted session.
using System;
using System.Linq;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// Each test starts from Session.Fresh and undoes in a finally block whatever it changed, because
/// the hosted game and the ShipSystemsController singleton are shared with every other test.
/// </summary>
public class SceneJobTests
{
    [Fact]
    public void OutageLocksTheLeverAndTheCursorTipSaysNoShipPower()
    {
        StandInGame game = Session.Fresh();
        game.Land();
        game.Step(30);
        // Pointing the player's hover at the lever's trigger makes the cursor tip and icon follow
        // that trigger in the frames stepped below.
        game.Player.hoveringOverTrigger = game.Lever.triggerScript;
        try
        {
            // Breaking the battery cuts ship power; the 60 steps give the jobs time to lock the
            // lever and rewrite the cursor tip.
            ShipSystemsController.Instance.BreakBattery("test");
            game.Step(60);
            Assert.False(game.Lever.triggerScript.interactable);
            Assert.Equal("No ship power", game.Player.cursorTip.text);
            Assert.False(game.Player.cursorIcon.enabled);

            // RestorePower runs the controller's restore only while the battery is broken or power
            // is offline, after which the tip goes back to the trigger's own hoverTip.
            Session.RestorePower();
            game.Step(30);
            Assert.True(game.Lever.triggerScript.interactable);
            Assert.Equal(game.Lever.triggerScript.hoverTip, game.Player.cursorTip.text);
        }
        finally
        {
            // Cleared and restored even when an assert fails, so later tests find a powered ship
            // with nobody hovering the lever.
            game.Player.hoveringOverTrigger = null;
            Session.RestorePower();
        }
    }

    [Fact]
    public void TheRaisedLevelsAreWrittenAtOnceOnlyIntoASaveTheGameHasWritten()
    {
        StandInGame game = Session.Fresh(credits: 0);
        string save = game.GameNetwork.currentSaveFileName;
        // A GUID suffix gives a save name the game has never written.
        string unwritten = "NewSave" + Guid.NewGuid().ToString("N");
        ShipSystemsBootstrap.StartingUpgrades.Value = "Fuel Efficiency:2";
        try
        {
            game.GameNetwork.currentSaveFileName = unwritten;
            game.Step(5);
            // While the current save is one the game has not written, the raised levels must not
            // be stored in it.
            Assert.False(ES3.KeyExists(RefitSaveCodec.SaveKey, unwritten));

            game.GameNetwork.currentSaveFileName = save;
            game.Step(5);
            // Back on the written save, within five steps the codec's encoded starting levels
            // appear in it at once.
            Assert.Equal("v2;7:2", ES3.Load(RefitSaveCodec.SaveKey, save, string.Empty));
        }
        finally
        {
            // The empty setting plus ResetSavedGameValues and a few steps leave the save without
            // raised levels for later tests.
            ShipSystemsBootstrap.StartingUpgrades.Value = "";
            game.GameNetwork.currentSaveFileName = save;
            game.GameNetwork.ResetSavedGameValues();
            game.Step(5);
        }
    }

    [Fact]
    public void StorePageBuysAnItemThroughItsConfirmation()
    {
        StandInGame game = Session.Fresh(credits: 100);
        try
        {
            // From the home menu's first row, two downs and Enter open the store; Plain strips
            // tags so the checks match plain text.
            string page = Session.Plain(game.Type("<down> <down> <enter>"));
            Assert.Contains("// STORE", page);
            Assert.Contains("Shovel", page);
            Session.Select(game, "Shovel", "<down>");

            Assert.Contains("Please CONFIRM or DENY", game.Type("<enter>"));
            Assert.Contains("Ordered Shovel", game.Type("<enter>"));
            // 100 credits before and 70 after means this order charged 30.
            Assert.Equal(70, game.Terminal.groupCredits);
            Assert.Equal(1, game.Terminal.numberOfItemsInDropship);
        }
        finally
        {
            game.Terminal.numberOfItemsInDropship = 0;
            game.Terminal.QuitTerminal();
        }
    }
}
