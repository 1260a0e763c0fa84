// A new run of the start for one test, with the companion mods' stand-ins (stubs/Companions) in its plug-in folder.
// The plug-in reads which mods are loaded once (ClickableTerminal at Awake, the others at first use), and its patches
// and the game's singletons are process-wide, so each such test runs in a process of its own: this assembly started
// again with the test's name (Main below), as the game starts anew with the mods installed.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace ShipSystems.Tests;

internal static class CompanionRun
{
    // The companions' files as their builds leave them beside the tests.
    private static readonly string[] Companions = { "ClickableTerminal.dll", "LethalCCTV.dll", "WiderShipMod.dll", "newship", "MelMel2SS.dll", "deckmakership2story" };

    /// <summary>True in the process that runs with the companions.</summary>
    internal static bool Active;

    /// <summary>Runs the static method <paramref name="test"/> of <paramref name="owner"/> in a new process.</summary>
    internal static void Run(Type owner, string test)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string argument in new[] { "exec", typeof(CompanionRun).Assembly.Location, owner.FullName, test })
            start.ArgumentList.Add(argument);
        using Process child = Process.Start(start);
        Task<string> output = child.StandardOutput.ReadToEndAsync();
        Task<string> error = child.StandardError.ReadToEndAsync();
        child.WaitForExit();
        string[] log = output.Result.Split('\n');
        Assert.True(child.ExitCode == 0, error.Result + "\n" + string.Join("\n", log, Math.Max(0, log.Length - 40), Math.Min(40, log.Length)));
    }

    // The process that runs one test: its session starts with the companions.
    private static int Main(string[] args)
    {
        Active = true;
        try
        {
            typeof(CompanionRun).Assembly.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            return 0;
        }
        catch (TargetInvocationException exception)
        {
            Console.Error.WriteLine(exception.InnerException);
            return 1;
        }
    }

    /// <summary>A new root whose plug-in folder holds the companions.</summary>
    internal static string NewRoot()
    {
        string root = Session.NewRoot();
        Directory.CreateDirectory(Path.Combine(root, "plugins"));
        foreach (string file in Companions)
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(root, "plugins", file));
        return root;
    }
}
