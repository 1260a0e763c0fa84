using System;
using TelviVia.ShipSystems.Layout;
using Xunit;
using Xunit.Abstractions;

namespace ShipSystems.Tests;

public class FuelTests
{
    private readonly ITestOutputHelper _out;
    public FuelTests(ITestOutputHelper o) { _out = o; }

    [Fact]
    public void Explore()
    {
        var game = Session.Game;
        var c = ShipSystemsController.Instance;
        _out.WriteLine("fuel " + c.Fuel + "/" + c.FuelCapacity + " credits " + game.Terminal.groupCredits + " level " + game.Round.currentLevelID);
        _out.WriteLine("== moons\n" + game.Type("moons"));
        _out.WriteLine("== down\n" + game.Type("<down>"));
        _out.WriteLine("== down down down\n" + game.Type("<down> <down> <down>"));
        _out.WriteLine("== enter\n" + game.Type("<enter>"));
        _out.WriteLine("== enter\n" + game.Type("<enter>"));
        _out.WriteLine("fuel " + c.Fuel + " reserved " + c.ReservedRouteFuel + " credits " + game.Terminal.groupCredits + " level " + game.Round.currentLevelID);
        game.Land();
        _out.WriteLine("fuel " + c.Fuel + " reserved " + c.ReservedRouteFuel + " credits " + game.Terminal.groupCredits + " level " + game.Round.currentLevelID);
    }
}
