// Tests of the platform jobs (announce, host and teardown; config prune).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Net;

namespace ShipSystems.Tests;

public class PlatformTests
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public PlatformTests() => Session.Fresh();

    [Fact]
    public void AwakePublishesHandshakeAndLoadReceipt()
    {
        var game = Session.Game;
        Assert.True(Chainloader.PluginInfos.ContainsKey(ShipSystemsPlugin.Guid));

        Assert.True(ModuleHandshakeService.TryGet("shipsystems", out int revision, out string version));
        Assert.Equal(14, revision);
        Assert.Equal("1.0.2", version);

        Assert.True(LoadReceipt.TryRead("ShipSystems.Receipt", out LoadReceipt.Snapshot receipt));
        Assert.Equal(10, receipt.Bundles.Count);
        // Only the placeholder bundles are shipped beside the plug-in here (the start loads the turret console's);
        // each other one is reported absent.
        Assert.Contains(receipt.Bundles, b => b.Key == "zenririx-turret-console.bundle" && b.Value == BundleState.Present);
        Assert.Contains(receipt.Bundles, b => b.Key == "zenririx-ship-battery.bundle" && b.Value == BundleState.Absent);
        Assert.Contains(receipt.Bundles, b => b.Key == "zenririx-fuel-chute.bundle" && b.Value == BundleState.Missing);
        Assert.Equal(6, receipt.Peers.Count);
        Assert.All(receipt.Peers, p => Assert.False(p.Value));
        Assert.Equal(0, StandInLoop.ExceptionCount);
    }

    [Fact]
    public void HostOutlivesTheLoaderObjectAndKeepsThePatches()
    {
        var game = Session.Game;
        // A mod's Find-based cleanup destroys the loader's manager object mid-session.
        if (game.Plugin != null)
            Object.Destroy(game.Plugin.gameObject);
        game.Step(3);

        Assert.NotNull(GameObject.Find(ShipSystemsPlugin.HostObjectName));
        Assert.False(PluginHost<ShipSystemsHost>.HasTornDown);
        MethodInfo postProcess = AccessTools.Method(typeof(Terminal), nameof(Terminal.TextPostProcess));
        Assert.Contains(ShipSystemsPlugin.Guid, Harmony.GetPatchInfo(postProcess).Owners);
    }

    private const string ProbeOwner = "ta.teardown-probe";
    private static readonly List<string> ShutdownOrder = new List<string>();

    [Fact]
    public void TeardownStepsRunInPriorityOrder()
    {
        // The plug-in's own steps are registered again under a probe owner and their Shutdown bodies
        // are skipped: running the real ones would end the shared session.
        var probe = new Harmony(ProbeOwner);
        ShutdownOrder.Clear();
        try
        {
            probe.Patch(AccessTools.Method(typeof(ModuleTickRegistry), nameof(ModuleTickRegistry.RegisterTeardown)),
                prefix: new HarmonyMethod(typeof(PlatformTests), nameof(RegisterUnderProbe)));
            foreach (System.Type module in new[] { typeof(TerminalBootstrap), typeof(ShipLayoutBootstrap), typeof(ShipSystemsBootstrap) })
                probe.Patch(AccessTools.Method(module, "Shutdown"),
                    prefix: new HarmonyMethod(typeof(PlatformTests), nameof(RecordShutdown)));

            ShipSystemsPlugin.Initialize(null, null, null, (label, initialize) => { });
            ModuleTickRegistry.RunTeardown(ProbeOwner);
        }
        finally
        {
            probe.UnpatchAll(ProbeOwner);
        }

        Assert.Equal(new[] { "ShipSystemsBootstrap", "ShipLayoutBootstrap", "TerminalBootstrap" }, ShutdownOrder);
    }

    private static void RegisterUnderProbe(ref string ownerGuid) => ownerGuid = ProbeOwner;

    private static bool RecordShutdown(MethodBase __originalMethod)
    {
        ShutdownOrder.Add(__originalMethod.DeclaringType.Name);
        return false;
    }

    // The config prune is not joined in the built generation (the built bootstrap never calls PruneSafely and still
    // binds both settings), so the file-level prune is tested on its own.
    [Fact]
    public void PruneRemovesRetiredSettingsAfterABackup()
    {
        string path = Path.Combine(Session.NewRoot(), ShipSystemsPlugin.Guid + ".cfg");
        string original = "[Compatibility]\nUndetected Constellation Entry Fees = Alpha=20\n\n" +
                          "[Debug]\nBattery Placement Dev Tool = true\n\n[Fuel]\nTank Capacity = 150\n";
        File.WriteAllText(path, original);

        Assert.True(ShipSystemsConfigPrune.Prune(path));

        string pruned = File.ReadAllText(path);
        Assert.DoesNotContain("Undetected Constellation Entry Fees", pruned);
        Assert.DoesNotContain("Battery Placement Dev Tool", pruned);
        Assert.Contains("Tank Capacity = 150", pruned);
        string backup = Directory.GetFiles(Path.GetDirectoryName(path), "*.bak").Single();
        Assert.Equal(original, File.ReadAllText(backup));
    }

    [Fact]
    public void ConfigPrune_LeavesAFileWithoutRetiredSettingsUntouched()
    {
        string path = Path.Combine(Session.NewRoot(), ShipSystemsPlugin.Guid + ".cfg");
        const string original = "[Fuel]\nTank Capacity = 150\n";
        File.WriteAllText(path, original);

        Assert.False(ShipSystemsConfigPrune.Prune(path));
        Assert.Equal(original, File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.bak"));
    }
}
