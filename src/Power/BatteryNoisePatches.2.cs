/*
 * Harmony prefix on RoundManager.PlayAudibleNoise that passes noises with ID 75 to the ship
 * systems controller, if one exists. It returns void, so the original method always runs. Any
 * exception is caught so the game's noise call is never disrupted, and it is logged only once.
 */
using HarmonyLib;
using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    [HarmonyPatch]
    internal static class BatteryNoisePatches
    {
        /// <summary>
        /// Set on the first caught failure and not cleared here, so later failures stay silent.
        /// </summary>
        private static bool _warnedVoiceNoise;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoundManager), "PlayAudibleNoise")]
        private static void ObserveVoiceNoise(Vector3 noisePosition, float noiseRange, float noiseLoudness, bool noiseIsInsideClosedShip, int noiseID)
        {
            if (noiseID != 75)
                return;
            try
            {
                var controller = Layout.ShipSystemsController.Instance;
                if (controller != null)
                    controller.OnLocalVoiceNoise(noisePosition, noiseRange, noiseLoudness, noiseIsInsideClosedShip);
            }
            catch (System.Exception exception)
            {
                if (_warnedVoiceNoise)
                    return;
                _warnedVoiceNoise = true;
                ZENRIRIXCore.Diagnostics.ModuleLog.ShipSystems.LogWarning(
                    "[MITEZOShipSystems] Battery voice noise observation failed: " + exception.Message);
            }
        }
    }
}
