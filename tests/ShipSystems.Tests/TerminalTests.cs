// Tests of the ship terminal jobs (J17, J18, J31-J34) through the shared hosted session, and of the rules they rest on.
using System;
using TelviVia.Bootstrap;
using Xunit;
using Xunit.Abstractions;

namespace ShipSystems.Tests;

public class TerminalTests
{
    private readonly ITestOutputHelper _out;
    public TerminalTests(ITestOutputHelper o) { _out = o; }

    [Fact]
    public void Scratch2()
    {
        var game = Session.Game;
        game.Terminal.QuitTerminal();
        game.Step(5);
        _out.WriteLine("IDLE:\n" + game.Screen);
        game.Terminal.groupCredits = 1000;
        foreach (var line in new[] { "<enter>", "<down>", "<enter>", "<right>", "<right>", "<right>", "<right>", "<right>", "<left>", "<left>", "<left>", "<down> <down> <down> <down> <enter>", "<enter>" })
        {
            _out.WriteLine("> " + line);
            _out.WriteLine(game.Type(line));
            _out.WriteLine("credits " + game.Terminal.groupCredits + " level " + game.Round.currentLevel.PlanetName);
        }
        game.Terminal.QuitTerminal();
        game.Step(5);
        _out.WriteLine("IDLE:\n" + game.Screen);
    }

    [Fact]
    public void Scratch()
    {
        var game = Session.Game;
        game.Terminal.QuitTerminal();
        ShipSystemsBootstrap.EnableCustomTerminal.Value = false;
        try
        {
            game.Terminal.groupCredits = 1000;
            foreach (var line in new[] { "help", "upgrades", "store", "buy battery shield", "confirm", "buy fuel efficiency", "deny", "buy paint jobs 3", "confirm", "upgrades" })
            {
                _out.WriteLine("> " + line);
                _out.WriteLine(game.Type(line));
                _out.WriteLine("credits " + game.Terminal.groupCredits);
            }
        }
        finally
        {
            game.Terminal.QuitTerminal();
            ShipSystemsBootstrap.EnableCustomTerminal.Value = true;
        }
    }
}
