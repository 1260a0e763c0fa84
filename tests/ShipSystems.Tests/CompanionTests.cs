// Tests of the jobs that run only beside a companion mod (J18 ClickableTerminal, J27 Ship Cameras, J20 the layout
// refits), each in the run started with the companions' stand-ins in the plug-in folder (CompanionRun).
using System.Linq;
using ClickableTerminal;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using Xunit;

namespace ShipSystems.Tests;

public class CompanionTests
{
    [Fact]
    public void J18_WithClickableTerminalTheCustomTerminalStaysOffAndAClickInItsStoreBuysAnUpgrade()
        => CompanionRun.Run(typeof(CompanionTests), nameof(ClickableTerminalStore));

    private static void ClickableTerminalStore()
    {
        StandInGame game = Session.Fresh();
        Assert.True(ShipSystemsBootstrap.EnableCustomTerminal.Value);
        Assert.False(TerminalBootstrap.CustomPresentationEnabled);

        game.UseTerminal();
        StorePage.Section upgrades = StorePage.Sections(game.Terminal).Single(section => section.Title == "SHIP UPGRADES");
        MenuEntry shield = upgrades.Rows.Single(row => row.Label == "BATTERY SHIELD");
        Assert.Equal(new[] { "", "$400" }, shield.Cells);

        StorePage.Click(game.Terminal, shield);
        Assert.Equal(600, game.Terminal.groupCredits);
        Assert.Equal(1, ShipCommandController.Instance.GetUpgradeLevel(ShipUpgradeId.BatteryShield));
        game.Terminal.QuitTerminal();
    }
}
