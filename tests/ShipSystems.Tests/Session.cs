// The plug-in started once per test run, as the example starts it: Harmony patches and the game's
// singletons are process-wide, so every test shares this hosted session and sets what it needs.
using System;
using System.IO;
using ShipSystems.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShipSystems.Tests;

internal static class Session
{
    private static StandInGame _game;

    internal static StandInGame Game => _game ??= StandInGame.Start(NewRoot());

    internal static string NewRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "shipsystems-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }
}
