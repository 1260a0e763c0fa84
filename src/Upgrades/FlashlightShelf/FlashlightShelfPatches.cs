/*
 * Connects the single static FlashlightShelfEffect to the game lifecycle through Harmony patches
 * on StartOfRound, GrabbableObject and GameNetworkManager. Install rebinds the effect on every
 * call but patches only once. If patching throws, every patch under this Harmony id is removed and
 * a warning is logged, leaving the effect without lifecycle callbacks. Start is bracketed by a
 * first-priority prefix, a last-priority postfix and a finalizer, so the startup window closes
 * even if Start throws.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.FlashlightShelf;

internal static class FlashlightShelfPatches
{
    private const string HarmonyId = "PririVia.FlashlightShelf";
    private static Harmony? _harmony;
    private static FlashlightShelfEffect? _effect;

    internal static void Install(FlashlightShelfEffect effect)
    {
        _effect = effect;
        if (_harmony is not null)
        {
            return;
        }

        _harmony = new(HarmonyId);
        try
        {
            _harmony.PatchAll(typeof(FlashlightShelfPatches));
        }
        catch (Exception error)
        {
            _harmony.UnpatchSelf();
            ModuleLog.ShipSystems.LogWarning(
                "[ShipSystems.FlashlightShelf] Lifecycle patches unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// Only the installed effect can uninstall, so disposing an older effect leaves a newer one's
    /// patches in place.
    /// </summary>
    internal static void Uninstall(FlashlightShelfEffect effect)
    {
        if (!ReferenceEquals(_effect, effect))
        {
            return;
        }

        _effect = null;
        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    /// <summary>
    /// Last priority, so the effect sees the loaded ship items after other postfixes have run.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void AfterItemsLoaded(StartOfRound __instance)
    {
        _effect?.OnItemsLoaded(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static void BeforeRoundStarted(StartOfRound __instance)
    {
        _effect?.OnRoundStarting(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void AfterRoundStarted(StartOfRound __instance)
    {
        _effect?.OnRoundStarted(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyFinalizer]
    private static void FinalizeRoundStart(StartOfRound __instance)
    {
        _effect?.OnRoundStarted(__instance);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void AfterShipReady(StartOfRound __instance)
    {
        _effect?.OnShipReady(__instance);
    }

    /// <summary>
    /// Runs for every grabbable object, and the effect filters down to basic flashlights.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Start))]
    [HarmonyPostfix]
    private static void AfterItemStarted(GrabbableObject __instance)
    {
        _effect?.OnItemStarted(__instance);
    }

    /// <summary>
    /// Counts as a firing only while hosting, so clients skip it.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void AfterCrewFired(GameNetworkManager __instance)
    {
        if (__instance != null && __instance.isHostingGame)
        {
            _effect?.OnCrewFired();
        }
    }

    // A normal local shutdown does not mean the crew was fired.
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void AfterDisconnect()
    {
        _effect?.ResetSession();
    }
}
