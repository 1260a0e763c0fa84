// A second run of the start, with the companion mods' stand-ins (stubs/Companions) in its plug-in folder. The
// plug-in reads which mods are loaded once (ClickableTerminal at Awake, the others at first use), and its patches
// and the game's singletons are process-wide, so the run gets its own load context: fresh copies of the host's,
// the plug-in's and these tests' assemblies, as a new process would have; xunit and Harmony are shared.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace ShipSystems.Tests;

internal sealed class CompanionRun : AssemblyLoadContext
{
    private static readonly string[] Own = { "ShipSystems", "ShipSystems.Tests", "example", "BepInEx", "Assembly-CSharp", "UnityEngine", "ZENRIRIXCore" };

    // The companions' files as their builds leave them beside the tests.
    private static readonly string[] Companions = { "ClickableTerminal.dll", "LethalCCTV.dll" };

    private static Assembly _tests;

    /// <summary>True in the copy of this assembly that runs with the companions.</summary>
    internal static bool Active = false;

    private CompanionRun() : base("companion-run") { }

    protected override Assembly Load(AssemblyName name)
    {
        // The companions are the ones the loader took from the plug-in folder.
        foreach (Assembly loaded in Assemblies)
            if (loaded.GetName().Name == name.Name) return loaded;
        return Array.IndexOf(Own, name.Name) >= 0
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
            : null;
    }

    /// <summary>Runs the static method <paramref name="test"/> of <paramref name="owner"/> in the run's session.</summary>
    internal static void Run(Type owner, string test)
    {
        if (_tests == null)
        {
            _tests = new CompanionRun().LoadFromAssemblyPath(typeof(CompanionRun).Assembly.Location);
            _tests.GetType(typeof(CompanionRun).FullName).GetField(nameof(Active), BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
            // Started before any test's code is compiled there, so the companions come from the plug-in folder.
            _tests.GetType(typeof(Session).FullName).GetProperty(nameof(Session.Game), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }
        try
        {
            _tests.GetType(owner.FullName).GetMethod(test, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }
        catch (TargetInvocationException exception)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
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
