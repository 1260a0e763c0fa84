/*
 * Starts and stops the Ship Layout module. Initialize keeps the logger and registers Tick with the
 * module tick registry at order 350. It then applies Harmony patches and integrations, and records
 * providers and refit effects in Registrations. Shutdown stops the command controller first and
 * then runs the recorded release actions. Each tick makes sure the controller exists before
 * ticking it.
 */
using BepInEx.Logging;
using HarmonyLib;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Upgrades.DoorCapacitor;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia.Bootstrap;

/// <summary>
/// Starts the Ship Layout module: tick registration, Harmony patches, layout providers and refit effects.
/// </summary>
internal static class ShipLayoutBootstrap
{
    internal const string PluginName = "Ship Layout";
    internal const int TickOrder = 350;
    internal const int TeardownOrder = 120;

    internal static ManualLogSource Log { get; private set; }

    /// <summary>Release actions registered by this module; run on Shutdown.</summary>
    internal static RefitRegistrations Registrations { get; } = new();

    internal static void Initialize(ManualLogSource Logger, Harmony harmony)
    {
        Log = Logger;

        ModuleTickRegistry.RegisterTick(
            "com.zenririx.company.shipsystems",
            TickOrder,
            nameof(ShipLayoutBootstrap),
            Tick);

        // When no Harmony instance is passed, a new one is made with the same id used for the tick
        // registration.
        Harmony layoutHarmony = harmony ?? new Harmony("com.zenririx.company.shipsystems");
        ShipLayoutRefresh.EnsureSubscriptions(Registrations);
        layoutHarmony.PatchAll(typeof(CommandPatches));
        CommandPatches.SubscribeRoundEvents();
        layoutHarmony.PatchAll(typeof(DoorCapacitorPatches));
        ShipLayoutModIntegration.NeutralizeInstalledShipModPatches();
        ShipLayoutModIntegration.InstallCustomPostersLayoutBridge(layoutHarmony);
        ShipCommandController.EnsureInstance();
        ShipSystemsModuleProviders.EnsureLayoutProvidersRegistered(Registrations);
        // The number of effects registered is only logged. Clear is recorded so that Shutdown
        // undoes the registration.
        int refitEffects = RefitEffects.RegisterFromAssembly(typeof(RefitEffects).Assembly);
        Registrations.Add("refit effects", RefitEffects.Clear);
        Log.LogInfo($"[ShipSystems.Refit] Registered {refitEffects} refit effect(s).");
        Log.LogInfo("Ship Layout loaded.");
    }

    internal static void Shutdown()
    {
        ShipCommandController.Instance?.Shutdown();
        // Each failing release action is logged with its registered name and exception type.
        Registrations.ReleaseAll((name, ex) =>
            Log?.LogError($"[ShipLayout] Releasing {name} failed: {ex.GetType().Name}: {ex.Message}"));
    }

    internal static void Tick()
    {
        // EnsureInstance runs on every tick rather than only in Initialize, so Tick always goes
        // through whatever instance it provides.
        ShipCommandController.EnsureInstance();
        ShipCommandController.Instance?.Tick();
    }
}
