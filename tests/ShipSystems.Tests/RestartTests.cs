// The program started again on the same folder, as a player starts it again: the test session cannot restart
// the plug-in in its own process, so each run is the example program in a process of its own.
using System;
using System.Diagnostics;
using System.IO;
using ShipSystems.Example;
using Xunit;

namespace ShipSystems.Tests;

public class RestartTests
{
    [Fact]
    public void AnUpgradeBoughtInOneRunIsOwnedWhenTheProgramStartsAgain()
    {
        string root = Session.NewRoot();
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "com.zenririx.company.shipsystems.cfg"),
            "[Terminal]\nEnable Custom Terminal = false\n");

        Assert.Contains("BATTERY SHIELD installed for $400", Run(root, "buy battery shield", "confirm"));
        Assert.Contains("* BATTERY SHIELD  //  INSTALLED", Run(root, "upgrades"));
    }

    // One start of `dotnet run --project example` on the folder, with the lines typed into its terminal.
    private static string Run(string root, params string[] lines)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(StandInGame).Assembly.Location);
        start.ArgumentList.Add(root);
        using Process program = Process.Start(start);
        program.ErrorDataReceived += (_, _) => { };
        program.BeginErrorReadLine();
        program.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
        program.StandardInput.Close();
        string output = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(60000));
        return output;
    }
}
