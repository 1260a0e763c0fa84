/*
 * Sends battery damage to ShipSystemsController from three sources: direct hits on a station's
 * receiver, shots from the shotgun owner's side, and landmine explosions on the server.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Lets native hits on a battery station request battery damage
/// from the local player's point of view.
/// </summary>
internal sealed class BatteryDamageReceiver : MonoBehaviour, IHittable
{
    internal ExternalBatteryStation Station;

    /// <summary>
    /// Only hits with positive force on a station that has been assigned count, and only when the
    /// local player or no player made them. The damage origin is the hitter's camera, or the
    /// receiver's own position when there is no player.
    /// </summary>
    public bool Hit(int force, Vector3 direction, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (force <= 0 || Station == null) return false;
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (playerWhoHit != null && playerWhoHit != local)
            return false;
        var origin = playerWhoHit != null
            ? playerWhoHit.gameplayCamera.transform.position
            : transform.position;
        return ShipSystemsController.Instance?.RequestBatteryDamage(
            force, origin, playerWhoHit, false) ?? false;
    }
}

[HarmonyPatch]
internal static class BatteryDamagePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ShotgunItem), "ShootGun")]
    private static void Shotgun(ShotgunItem __instance, Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        // Only the shotgun's owner forwards the shot, together with the player holding it.
        if (!__instance.IsOwner) return;
        ShipSystemsController.Instance?.HitBatteryWithShotgun(shotgunPosition, shotgunForward, __instance.playerHeldBy);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Landmine), "SpawnExplosion")]
    private static void Explosion(Vector3 explosionPosition, float killRange, float damageRange, int nonLethalDamage)
    {
        // Explosions are forwarded only when running on the server.
        if (!ShipSystemsController.IsServerRuntime()) return;
        ShipSystemsController.Instance
            ?.HitBatteryWithExplosion(explosionPosition, killRange, damageRange, nonLethalDamage);
    }
}
