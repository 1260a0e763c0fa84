using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Turret;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Lifecycle;
using UnityEngine;

namespace TelviVia.ShipSystems;

/// <summary>
/// The ShipSystems plugin component: the plugin entry only. Awake wires the module
/// logs, creates the persistent host, publishes the protocol revision, initializes
/// the constituents in a fixed order and activates the host. It contains no module
/// logic of its own.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.zenririx.core", "1.0.16")]
[BepInDependency(
    "com.rune580.LethalCompanyInputUtils",
    BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(
    "com.github.teamxiaolan.dawnlib",
    BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(
    "imabatby.lethallevelloader",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(
    "darmuh.TerminalStuff",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(
    "com.github.darmuh.LethalConstellations",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(
    "dev.davesco.ClickableTerminal",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("mborsh.WiderShipMod",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MelanieMelicious.2StoryShip",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("CustomPosters",
    BepInDependency.DependencyFlags.SoftDependency)]
public sealed class ShipSystemsPlugin : BaseUnityPlugin
{
    public const string Guid = "com.zenririx.company.shipsystems";
    public const string Name = "ShipSystems";
    public const string Version = "1.0.2";
    public const int ShipSystemsProtocolRevision = 14;
    internal static ShipSystemsPlugin Instance { get; private set; }
    internal static MonoBehaviour CoroutineHost { get; private set; }
    internal const string HarmonyId = Guid;
    internal const string HostObjectName = "PririVia_Host";
    private Harmony _harmony;
    private ShipSystemsHost _host;
    private bool _applicationQuitting;
    private static readonly string[] SidecarBundleFiles =
    {
        "zenririx-ship-battery.bundle",
        "zenririx-fuel-items.bundle",
        "zenririx-ship-paint.bundle",
        "zenririx-ship-shield.bundle",
        "zenririx-ship-fuel-efficiency.bundle",
        "zenririx-ship-cameras.bundle",
        "zenririx-ship-shelf.bundle",
        "zenririx-ship-turret.bundle",
        "zenririx-turret-console.bundle",
    };

    /// <summary>
    /// Loggers are wired before any module runs, because InitializeModule logs through
    /// ModuleLog.ShipSystems. The host is activated only after every constituent has had its turn.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        // The module logs go through this plugin's logger.
        ModuleLog.ShipSystems = Logger;
        ModuleLog.Store = Logger;
        ModuleLog.Terminal = Logger;
        RefitEffects.WarningSink = message => Logger.LogWarning(message);
        SplitAssemblyDiagnostics.Report(Logger);
        TurretConsoleInputActions.Instance = new TurretConsoleInputActions();
        // Host objects are created from Awake, never static constructors.
        _host = PluginHost<ShipSystemsHost>.Create(HostObjectName);
        // Coroutines run on the persistent host rather than on this component, which can be
        // destroyed mid-session.
        CoroutineHost = _host;
        // Publish this plugin's protocol revision so other modules see it.
        ModuleHandshakeService.Publish("shipsystems",
            ShipSystemsProtocolRevision, ShipSystemsPlugin.Version);
        _harmony = new Harmony(Guid);
        // Each constituent is isolated: a thrown init is logged and the next module
        // proceeds instead of abandoning Awake.
        Initialize(Config, Logger, _harmony, InitializeModule);
        _host.Activate(_harmony, Logger);
        Logger.LogInfo("ShipSystems v1.0.2 loaded.");
        LoadReceipt.Register(this, Logger, "ShipSystems.Receipt", ReceiptBundles, new[]
        {
            "com.malco.lethalcompany.moreshipupgrades", "com.zenririx.ui", "com.zenririx.company.lethalcctv",
            "ShaosilGaming.GeneralImprovements", "WhiteSpike.InteractiveTerminalAPI", "darmuh.OpenLib"
        });
    }

    // Every sidecar bundle with its load state, then the fuel chute bundle.
    private static IEnumerable<KeyValuePair<string, BundleState>> ReceiptBundles()
    {
        // This is an iterator, so each bundle state is read when the receipt enumerates it, not at
        // registration.
        foreach (string file in SidecarBundleFiles)
            yield return new KeyValuePair<string, BundleState>(file, SidecarBundle.ReceiptState(file));
        yield return new KeyValuePair<string, BundleState>(
            "zenririx-fuel-chute.bundle",
            FuelChuteAssetLoader.ReceiptState());
    }
    private void OnApplicationQuit() { _applicationQuitting = true; }

    private void OnDestroy()
    {
        // The persistent ShipSystemsHost owns patch and tick shutdown while it is alive.
        if (PluginHost<ShipSystemsHost>.HasTornDown) return;
        // Only an activated host owns the shutdown. Without one, this component tears down itself
        // below.
        if (_host != null && _host.IsActivated)
        {
            if (_applicationQuitting)
            {
                Logger.LogDebug("[PririVia] Plugin component destroyed during application quit; '"
                    + HostObjectName + "' is still alive and owns the shutdown.");
            }
            else
            {
                Logger.LogWarning("[PririVia] The plugin component's GameObject was destroyed mid-session ("
                    + "frame=" + UnityEngine.Time.frameCount + "; BepInEx [Chainloader] HideManagerGameObject is false, so BepInEx_Manager is destroyable by any mod's Find-based cleanup). '"
                    + HostObjectName + "' is alive, so nothing was torn down: the tick registrations and every Harmony patch this plugin applied remain ACTIVE and gameplay continues normally.");
            }
            return;
        }
        // Reached when the host was never created or never activated, for instance when Awake
        // threw before Activate.
        ShipSystemsHost.TearDown(_harmony, Logger);
    }

    /// <summary>
    /// Wires one constituent, isolating any exception: a module that throws
    /// during Awake is logged and the remaining constituents still initialize.
    /// </summary>
    internal static void InitializeModule(string label, Action initialize)
    {
        try { initialize(); }
        catch (Exception exception)
        {
            // With ModuleLog.ShipSystems unset, the failure is swallowed without a log line.
            ModuleLog.ShipSystems?.LogError(
                $"PririVia module '{label}' failed to initialize: {exception}");
        }
    }

    /// <summary>
    /// The isolate callback lets the caller choose how failures are handled. Awake passes
    /// InitializeModule.
    /// </summary>
    internal static void Initialize(
        ConfigFile config,
        ManualLogSource logger,
        Harmony harmony,
        Action<string, Action> isolate)
    {
        // The three modules start in this order. The teardown steps below are registered outside
        // isolate, so each exists even when its module failed to start.
        isolate("Ship Systems", () => ShipSystemsBootstrap.Initialize(config, logger, harmony));
        isolate("Ship Layout", () => ShipLayoutBootstrap.Initialize(logger, harmony));
        isolate("Terminal", () => TerminalBootstrap.Initialize(logger, harmony));
        // Teardown steps, ordered by priority, run when the host shuts down.
        ModuleTickRegistry.RegisterTeardown(
            ShipSystemsPlugin.Guid, 100, "ShipSystemsBootstrap",
            ShipSystemsBootstrap.Shutdown);
        ModuleTickRegistry.RegisterTeardown(
            ShipSystemsPlugin.Guid, 120, "ShipLayoutBootstrap",
            ShipLayoutBootstrap.Shutdown);
        ModuleTickRegistry.RegisterTeardown(
            ShipSystemsPlugin.Guid, 200, "TerminalBootstrap",
            TerminalBootstrap.Shutdown);
    }
}
