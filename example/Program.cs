// The start: `dotnet run --project example`. Starts the plug-in in its stand-in host and types each line of
// standard input into the ship's terminal, printing the screen after it; `quit` ends it.
using System;
using UnityEngine;

namespace ShipSystems.Example;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : "example-run";
        StandInGame game = StandInGame.Start(root);
        Console.WriteLine("[Host] Session hosted: " + game.Round.levels.Length + " moons, "
            + game.Terminal.groupCredits + " credits. Type terminal commands; `quit` ends.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
            string screen = game.Type(line);
            Console.WriteLine("----- terminal -----");
            Console.WriteLine(screen);
            Console.WriteLine("----- credits " + game.Terminal.groupCredits + ", level "
                + game.Round.currentLevel?.PlanetName + " -----");
        }
        StandInLoop.Quit();
        return 0;
    }
}
