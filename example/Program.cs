// The start: `dotnet run --project example`. Starts the plug-in in its stand-in host and types each line of
// standard input into the ship's terminal, printing the screen after it; `quit` ends it. `!lever` pulls the
// ship's lever instead (land on the routed moon, or leave it).
using System;
using TelviVia.ShipSystems.Layout;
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
            if (line.Equals("!lever", StringComparison.OrdinalIgnoreCase))
            {
                game.Land();
                Console.WriteLine("[Host] Lever pulled: " + (game.Round.inShipPhase ? "in orbit" : "landed") + ".");
                PrintStatus(game);
                continue;
            }
            string screen = game.Type(line);
            Console.WriteLine("----- terminal -----");
            Console.WriteLine(screen);
            PrintStatus(game);
        }
        StandInLoop.Quit();
        return 0;
    }

    private static void PrintStatus(StandInGame game)
    {
        Console.WriteLine("----- credits " + game.Terminal.groupCredits + ", level " + game.Round.currentLevel?.PlanetName
            + ", fuel " + Math.Round(ShipSystemsApi.GetFuelFraction() * ShipSystemsApi.GetFuelCapacity()) + "/"
            + ShipSystemsApi.GetFuelCapacity() + " -----");
    }
}
