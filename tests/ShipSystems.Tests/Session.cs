// The plug-in started once per test run, as the example starts it: Harmony patches and the game's
// singletons are process-wide, so every test shares this hosted session and sets what it needs.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ShipSystems.Example;
using TelviVia.ShipSystems.Layout;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipSystems.Tests;

internal static class Session
{
    private static StandInGame _game;

    internal static StandInGame Game => _game ??= StandInGame.Start(CompanionRun.Active ? CompanionRun.NewRoot() : NewRoot());

    /// <summary>
    /// The session as a new run finds it, whatever an earlier test left: nobody at the terminal, power on,
    /// the ship in orbit at Experimentation with a full tank, no upgrades owned, the given credits.
    /// </summary>
    internal static StandInGame Fresh(int credits = 1000)
    {
        StandInGame game = Game;
        game.Terminal.QuitTerminal();
        RestorePower();
        if (!game.Round.inShipPhase)
            game.Leave();
        game.Round.currentLevelID = 0;
        game.Round.currentLevel = game.Round.levels[0];
        game.RoundManager.currentLevel = game.Round.currentLevel;
        game.GameNetwork.ResetSavedGameValues();
        game.Time.SetNewProfitQuota();
        game.Terminal.groupCredits = credits;
        game.Step(3);
        return game;
    }

    /// <summary>The battery's own restore, as a repair would run it, when the power is out.</summary>
    internal static void RestorePower()
    {
        ShipSystemsController ship = ShipSystemsController.Instance;
        if (ship != null && (ship.BatteryBroken || !ship.ShipPowerOnline))
            typeof(ShipSystemsController).GetMethod("RestoreBatteryPower", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(ship, new object[] { false, null });
    }

    /// <summary>Screen text without its rich-text tags.</summary>
    internal static string Plain(string screen) => Regex.Replace(screen ?? string.Empty, "<[^>]*>", string.Empty);

    /// <summary>The selected row of a terminal page (the line that starts with '>'), without its tags.</summary>
    internal static string Selected(string screen) =>
        Plain(screen).Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith(">", StringComparison.Ordinal)) ?? string.Empty;

    /// <summary>Presses the key (the cursor wraps) until the selected row names the wanted entry.</summary>
    internal static void Select(StandInGame game, string name, string key = "<up>")
    {
        for (int i = 0; i < 20 && !Selected(game.Screen).Contains(name); i++)
            game.Type(key);
        Assert.Contains(name, Selected(game.Screen));
    }

    internal static string NewRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "shipsystems-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }
}
