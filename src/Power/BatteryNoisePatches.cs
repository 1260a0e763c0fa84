/*
 * Harmony prefix on RoundManager.PlayAudibleNoise that forwards only noises with ID 75, named
 * playerVoiceNoise, to the controller's local voice handler.
 */
using System;
using HarmonyLib;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Forwards the player voice noise to the ship systems controller so
/// the battery can observe it.
/// </summary>
[HarmonyPatch]
internal static class BatteryNoisePatches
{
	private static bool _warnedVoiceNoise;

	[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise))]
	[HarmonyPrefix]
	private static void ObserveVoiceNoise(
		Vector3 noisePosition,
		float noiseRange,
		float noiseLoudness,
		bool noiseIsInsideClosedShip,
		int noiseID)
	{
		const int playerVoiceNoise = 75;

		// Other noise IDs return at once, and the void prefix lets the original method run either
		// way.
		if (noiseID != playerVoiceNoise)
		{
			return;
		}

		try
		{
			ShipSystemsController? controller =
				ShipSystemsController.Instance;
			// Without a controller instance, the noise is dropped silently.
			if (controller != null)
			{
				controller.OnLocalVoiceNoise(
					noisePosition,
					noiseRange,
					noiseLoudness,
					noiseIsInsideClosedShip);
			}
		}
		catch (Exception error)
		{
			// Only the first failure is logged. Later exceptions are swallowed without a warning,
			// and the game's noise handling still runs.
			if (_warnedVoiceNoise)
			{
				return;
			}

			_warnedVoiceNoise = true;
			ModuleLog.ShipSystems.LogWarning(
				$"[MITEZOShipSystems] Battery voice noise observation failed: "
				+ error.Message);
		}
	}
}
