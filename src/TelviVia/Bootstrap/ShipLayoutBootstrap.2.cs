/*
 * Starts the ship-layout part of the plugin. Initialize registers a tick under the ShipSystems
 * plugin id, applies the command and door-capacitor patches, sets up the mod bridges and
 * providers, and records each undo step in Registrations. Shutdown later runs every step recorded
 * there.
 */
using BepInEx.Logging;
using HarmonyLib;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Upgrades.Beacon;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia.Bootstrap;

internal static class ShipLayoutBootstrap
{
    internal const string PluginName = "Ship Layout";
    internal const int TickOrder = 350;
    internal const int TeardownOrder = 120;

    internal static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Collects named release callbacks; Shutdown runs all of them and logs each failure instead of
    /// throwing, and the Log?. call stays harmless if Initialize never set Log.
    /// </summary>
    internal static RefitRegistrations Registrations { get; } = new RefitRegistrations();

    internal static void Initialize(ManualLogSource Logger, Harmony harmony)
    {
        Log = Logger;
        ModuleTickRegistry.RegisterTick(
            ShipSystemsBootstrap.PluginGuid,
            TickOrder,
            "ShipLayoutBootstrap",
            Tick);
        // A null harmony argument still gets every patch applied, through a new instance under the
        // shared ShipSystems plugin id.
        Harmony layoutHarmony = harmony ??
            new Harmony(ShipSystemsBootstrap.PluginGuid);

        ShipLayoutRefresh.EnsureSubscriptions(Registrations);

        layoutHarmony.PatchAll(typeof(CommandPatches));
        layoutHarmony.PatchAll(typeof(ShipSystems.Upgrades.DoorCapacitor.DoorCapacitorPatches));

        ShipLayoutModIntegration.NeutralizeInstalledShipModPatches();

        ShipLayoutModIntegration.InstallCustomPostersLayoutBridge(layoutHarmony);

        ShipCommandController.EnsureInstance();
        ShipSystemsModuleProviders.EnsureLayoutProvidersRegistered(Registrations);
        // The returned count only feeds the log line below; Clear is added to Registrations right
        // after so that Shutdown can undo the registration.
        int refitCount = RefitEffects.RegisterFromAssembly(typeof(RefitEffects).Assembly);
        Registrations.Add("refit effects", RefitEffects.Clear);
        Log.LogInfo($"[ShipSystems.Refit] Registered {refitCount} refit effect(s).");
        Log.LogInfo(
            $"{PluginName} loaded.");
    }

    internal static void Shutdown()
    {
        ShipCommandController.Instance?.Shutdown();

        Registrations.ReleaseAll((name, ex) => Log?.LogError(
            $"[ShipLayout] Releasing {name} failed: {ex.GetType().Name}: {ex.Message}"));
    }

    internal static void Tick()
    {
        ShipCommandController.EnsureInstance();
        ShipCommandController.Instance?.Tick();
    }
}
