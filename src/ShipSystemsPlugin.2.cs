/*
 * BepInEx entry point that wires up logging and the hidden host, then starts the ship, layout and
 * terminal modules. Awake routes the module log channels and warning sinks to this plugin's
 * logger. It creates a hidden object that persists across scenes and holds ShipSystemsHost, and
 * publishes the protocol revision and version through ModuleHandshakeService. It then creates the
 * Harmony instance and initializes each module through InitializeModule, so a failure in one
 * module does not stop the others. Activating the host last hands tick driving and shutdown to it.
 * OnDestroy tears down only when the host is missing or was never activated; otherwise the host
 * owns shutdown.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems
{
    [BepInPlugin("com.zenririx.company.shipsystems", "ShipSystems", "1.0.0")]
    [BepInDependency("com.zenririx.core", "1.0.13")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("darmuh.TerminalStuff", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.darmuh.LethalConstellations", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mborsh.WiderShipMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MelanieMelicious.2StoryShip", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("CustomPosters", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ShipSystemsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the key under which teardowns are registered and later run by
        /// ShipSystemsHost.TearDown; HarmonyId has the same value.
        /// </summary>
        public const string Guid = "com.zenririx.company.shipsystems";
        public const string Name = "ShipSystems";
        public const string Version = "1.0.0";
        /// <summary>
        /// Published with Version through ModuleHandshakeService.Publish under the "shipsystems"
        /// key before any module is initialized.
        /// </summary>
        public const int ShipSystemsProtocolRevision = 13;
        internal const string HarmonyId = "com.zenririx.company.shipsystems";
        internal const string HostObjectName = "PririVia_Host";

        private Harmony _harmony;
        private ShipSystemsHost _host;
        private bool _applicationQuitting;

        internal static ShipSystemsPlugin Instance { get; private set; }

        /// <summary>
        /// Points at the host component rather than the plugin, so coroutines run on the hidden
        /// persistent object.
        /// </summary>
        internal static MonoBehaviour CoroutineHost { get; private set; }

        private void Awake()
        {
            Instance = this;
            ModuleLog.ShipSystems = Logger;
            ModuleLog.Store = Logger;
            ModuleLog.Terminal = Logger;
            ModuleTickRegistry.WarningSink = message => Logger.LogWarning(message);
            RefitEffects.WarningSink = message => Logger.LogWarning(message);
            SplitAssemblyDiagnostics.Report(Logger);

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it across scene loads, so it can outlive the plugin's own
            // GameObject.
            var hostObject = new GameObject(HostObjectName) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(hostObject);
            _host = hostObject.AddComponent<ShipSystemsHost>();
            CoroutineHost = _host;

            ModuleHandshakeService.Publish("shipsystems", ShipSystemsProtocolRevision, Version);
            _harmony = new Harmony(HarmonyId);
            // InitializeModule is passed as the isolate callback, so each module's exception is
            // logged under its label and the next module still starts.
            Initialize(Config, Logger, _harmony, InitializeModule);
            // Activated only after initialization, so the first tick and any teardown from the
            // host happen after the modules have been set up.
            _host.Activate(_harmony, Logger);
            Logger.LogInfo("ShipSystems v1.0.0 loaded.");
        }

        private void OnApplicationQuit()
        {
            _applicationQuitting = true;
        }

        private void OnDestroy()
        {
            // The host has already torn everything down, so nothing is left to do.
            if (ShipSystemsHost.HasTornDown)
            {
                return;
            }

            // A live, activated host owns shutdown: during a quit its own OnDestroy tears down,
            // and mid-session the patches and ticks are deliberately left running.
            if (_host != null && _host.IsActivated)
            {
                if (_applicationQuitting)
                {
                    Logger.LogDebug("[PririVia] Plugin component destroyed during application quit; 'PririVia_Host' is still alive and owns the shutdown.");
                    return;
                }

                Logger.LogWarning("[PririVia] The plugin component's GameObject was destroyed mid-session " +
                    $"(frame={Time.frameCount}; BepInEx [Chainloader] HideManagerGameObject is " +
                    "false, so BepInEx_Manager is destroyable by any mod's Find-based cleanup). 'PririVia_Host' is alive, so nothing was torn down: the tick registrations and every Harmony patch this plugin applied remain ACTIVE and gameplay continues normally.");
                return;
            }

            // Reached when the host object is gone (Unity reports a destroyed object as null) or
            // was never activated, for example when Awake threw before Activate; _harmony may then
            // be null, in which case only the teardowns run.
            ShipSystemsHost.TearDown(_harmony, Logger);
        }

        /// <summary>
        /// The three teardowns and the watchdog entry are registered even when an isolated
        /// initializer failed.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource logger, Harmony harmony, Action<string, Action> isolate)
        {
            isolate("Ship Systems", () => ShipSystemsBootstrap.Initialize(config, logger, harmony));
            isolate("Ship Layout", () => ShipLayoutBootstrap.Initialize(logger, harmony));
            isolate("Terminal", () => TerminalBootstrap.Initialize(logger, harmony));

            // All three teardowns go under Guid with distinct priorities of 100, 120 and 200; Guid
            // is the same key that ShipSystemsHost.TearDown passes to RunTeardown.
            ModuleTickRegistry.RegisterTeardown(Guid, 100, "ShipSystemsBootstrap", ShipSystemsBootstrap.Shutdown);
            ModuleTickRegistry.RegisterTeardown(Guid, 120, "ShipLayoutBootstrap", ShipLayoutBootstrap.Shutdown);
            ModuleTickRegistry.RegisterTeardown(Guid, 200, "TerminalBootstrap", TerminalBootstrap.Shutdown);
            // Registers ShipCommandController under the "Ship Systems" label with the single
            // member name "RestorePlayersAfterRefit".
            InputWatchdogWriterRegistry.Register(typeof(ShipCommandController), "Ship Systems",
                new[] { "RestorePlayersAfterRefit" });
        }

        /// <summary>
        /// Catches any exception from the initializer and logs it with the label instead of letting
        /// it reach Awake; if ModuleLog.ShipSystems is null, the failure is swallowed without a
        /// message.
        /// </summary>
        internal static void InitializeModule(string label, Action initialize)
        {
            try
            {
                initialize();
            }
            catch (Exception exception)
            {
                ModuleLog.ShipSystems?.LogError($"PririVia module '{label}' failed to initialize: {exception}");
            }
        }
    }
}
