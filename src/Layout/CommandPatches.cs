/*
 * Harmony patches that pass StartOfRound, StartMatchLever, GameNetworkManager and ShipLights
 * events on to the ShipCommandController singleton, and let it veto ship starts. On the server,
 * the lever's StartGame prefix and the StartGameServerRpc prefix each work out from StartOfRound
 * state whether the start would otherwise go ahead. They then hand that to AllowShipStart, which
 * skips the original method unless the controller answers Proceed. On a non-server runtime the RPC
 * prefix never blocks and only shows the lock reason when the controller reports a replicated
 * hold. A separate postfix reapplies lamp materials and light states after the ship lights toggle.
 */
using System;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Unity.AI.Navigation;
using Unity.Netcode;

namespace TelviVia.ShipSystems.Layout
{
    internal static class CommandPatches
    {
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        [HarmonyPostfix]
        private static void OnSetShipReadyToLand()
        {
            // The null-conditional makes this forwarder, and the ones like it, do nothing when no
            // controller exists yet; only the ship-start paths create one through GetController.
            ShipCommandController.Instance?.OnShipReadyToLand();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Awake))]
        [HarmonyPostfix]
        private static void OnStartOfRoundAwake(StartOfRound __instance)
        {
            // The controller gets a layout hook after Awake here and another after Start below, so
            // both points in scene setup are covered.
            ShipCommandController.Instance?.ApplyOwnedLayoutAtAwake(__instance);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPostfix]
        private static void OnStartOfRoundStart(StartOfRound __instance)
        {
            ShipCommandController.Instance?.ApplyOwnedLayoutAtStart(__instance);
        }

        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on StartGame; returning false
        /// skips the original lever logic.
        /// </summary>
        [HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.StartGame))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool OnLeverStartGame(StartMatchLever __instance)
        {
            // Only the server makes the start decision, so every other runtime runs the original
            // unchanged.
            if (!ShipCommandController.IsServerRuntime()) return true;

            StartOfRound sor = __instance != null ? __instance.playersManager : null;
            // Without a StartOfRound there is nothing to evaluate, so the original runs as normal.
            if (sor == null) return true;

            RoundManager roundManager = RoundManager.Instance;
            // The player count is connectedPlayersAmount + 1 to include the host, and a missing
            // RoundManager counts as still generating. With connectedPlayersAmount 0 and single
            // player off, the enough-players argument is false, and fullyLoadedPlayers needs at
            // least 1 entry.
            bool vanillaWouldStart = RefitDepartureRules.HostLeverWouldStart(
                sor.travellingToNewLevel,
                sor.inShipPhase,
                sor.beganLoadingNewLevel,
                SceneManager.sceneCount > 1,
                roundManager == null || roundManager.dungeonIsGenerating,
                sor.connectedPlayersAmount + 1 > 1 || __instance.singlePlayerEnabled,
                sor.fullyLoadedPlayers != null && sor.fullyLoadedPlayers.Count >= sor.connectedPlayersAmount + 1);

            return AllowShipStart(sor, vanillaWouldStart);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGameServerRpc))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool OnStartGameServerRpc(StartOfRound __instance)
        {
            if (!ShipCommandController.IsServerRuntime())
            {
                // A non-server caller still sends the RPC by returning true; it only shows the
                // lock reason locally when the controller already knows of a replicated hold.
                ReportReplicatedShipStartHold();
                return true;
            }

            if (__instance == null) return true;

            // Uses the same fully-loaded check as the lever path: at least connectedPlayersAmount
            // + 1 entries.
            bool vanillaWouldStart = RefitDepartureRules.ServerRpcWouldStart(
                __instance.fullyLoadedPlayers != null &&
                __instance.fullyLoadedPlayers.Count >= __instance.connectedPlayersAmount + 1,
                __instance.travellingToNewLevel);

            return AllowShipStart(__instance, vanillaWouldStart);
        }

        [HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.CancelStartGame))]
        [HarmonyPostfix]
        private static void OnLeverCancelStartGame(StartMatchLever __instance)
        {
            ShipCommandController.Instance?.OnLeverStartCancelled(__instance);
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        private static void OnDisconnect()
        {
            ShipCommandController.Instance?.OnDisconnected();
        }


        /// <summary>New run on the host: lets the controller reset its saved state.</summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        [HarmonyPostfix]
        private static void OnResetSavedGameValues(GameNetworkManager __instance)
        {
            // Only a hosting game on the server resets controller state.
            if (__instance == null || !__instance.isHostingGame || !ShipCommandController.IsServerRuntime()) return;

            GetController()?.OnSavedGameValuesReset();
        }

        [HarmonyPatch(typeof(ShipLights), nameof(ShipLights.SetShipLightsClientRpc))]
        [HarmonyPatch(typeof(ShipLights), nameof(ShipLights.ToggleShipLightsOnLocalClientOnly))]
        [HarmonyPostfix]
        private static void OnShipLightsToggled(ref bool ___areLightsOn)
        {
            // The hierarchy is looked up on every toggle; if the ship's light holder is absent,
            // nothing is changed.
            Transform lightsHolder = GameObject.Find("Environment/HangarShip/ShipElectricLights")?.transform;
            if (lightsHolder == null) return;

            Material[] defaultMats = ShipLayoutManager.CachedLampMaterials;
            Material bulbOn = ShipLayoutManager.CachedBulbOnMat;
            Material bulbOff = ShipLayoutManager.CachedBulbOffMat;
            // Slots 0 and 3 of the cached lamp material array are set in place to the bulb-on or
            // bulb-off material, slot 3 only when the array has at least four entries.
            if (defaultMats != null && defaultMats.Length > 0 && bulbOn != null && bulbOff != null)
            {
                defaultMats[0] = ___areLightsOn ? bulbOn : bulbOff;
                if (defaultMats.Length > 3) defaultMats[3] = ___areLightsOn ? bulbOn : bulbOff;
            }

            foreach (Transform child in lightsHolder)
            {
                string childName = child.name;
                // Children whose names end in _left or _right, or that sit above y 500, are left
                // untouched.
                if (childName.EndsWith("_left") || childName.EndsWith("_right")) continue;
                if (child.position.y > 500f) continue;

                Light light = child.GetComponent<Light>();
                // A child with a Light only has its enabled flag set and skips the renderer step.
                if (light != null) { light.enabled = ___areLightsOn; continue; }

                MeshRenderer meshRenderer = child.GetComponent<MeshRenderer>();
                if (meshRenderer != null && defaultMats != null) meshRenderer.materials = defaultMats;
            }
        }

        // --------------------------------------------------------------- helpers

        /// <summary>Consult the controller without blocking the start if it is
        /// unavailable.</summary>
        private static bool AllowShipStart(StartOfRound sor, bool vanillaWouldStart)
        {
            ShipCommandController controller = GetController();
            // A missing controller never blocks the start.
            if (controller == null) return true;

            LeverStartDecision decision = controller.DecideShipStart(sor, vanillaWouldStart);
            // Any decision other than Proceed blocks the start, but only HoldActive shows the
            // refit tip.
            if (decision == LeverStartDecision.HoldActive)
                HUDManager.Instance?.DisplayTip("SHIP REFIT", controller.GetShipLockReason(), true);
            return decision == LeverStartDecision.Proceed;
        }

        private static void ReportReplicatedShipStartHold()
        {
            ShipCommandController controller = GetController();
            if (controller == null || !controller.HasReplicatedShipStartHold()) return;

            HUDManager.Instance?.DisplayTip("SHIP REFIT", controller.GetShipLockReason(), true);
        }

        private static ShipCommandController GetController()
        {
            // Creates the controller if needed before reading Instance, so the caller sees null
            // only if creation did not produce one.
            ShipCommandController.EnsureInstance();
            return ShipCommandController.Instance;
        }
    }
}
