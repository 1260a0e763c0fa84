using TelviVia.ShipSystems.Layout;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Lets the player enter build mode for the battery furniture from outside the ship room,
/// silences repeated placement sounds at the same pose and counts battery placements.
/// </summary>
[HarmonyPatch]
internal static class BatteryFurnitureBuildModePatch
{
    private const float PlacingReach = 12f;
    private const float SelectReach = 6f;
    private const float SelectRay = 4f;
    /// <summary>
    /// Layer 26 alone; the handle ray only sees colliders on that layer.
    /// </summary>
    private const int PlaceableObjectsMask = 1 << 26;

    /// <summary>
    /// Positions within about 1 mm count as the same.
    /// </summary>
    private const float RepeatPositionToleranceSqr = 1.0000001e-6f;
    private const float RepeatAngleDegrees = 0.1f;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ShipBuildModeManager), "PlayerMeetsConditionsToBuild")]
    private static void EnterFromHullPrefix(ShipBuildModeManager __instance, bool log, out PlayerControllerB __state)
    {
        __state = null;
        // A player outside the ship room is treated as inside for this check when it
        // concerns the battery furniture.
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB player = network != null ? network.localPlayerController : null;
        // Players already in the room need no override, and the finalizer never resets their flag.
        if (player == null || player.isInHangarShipRoom) return;
        if (!BatteryFurnitureRegistry.TryGetActiveAnchor(out BatteryFurnitureAnchor anchor)) return;

        Vector3 offset = player.transform.position - anchor.transform.position;
        float distanceSqr = offset.sqrMagnitude;
        bool authorize = __instance.InBuildMode
            // Already placing the battery: allow within the placing reach.
            ? distanceSqr <= PlacingReach * PlacingReach
              && BatteryFurnitureRegistry.IsBatteryPlaceable(
                    ShipFurnitureUnlockable.GetPlacingObject(__instance))
            // Entering: the player must be close and looking at the battery handle.
            : log && distanceSqr <= SelectReach * SelectReach && CameraFacesHandle(player, anchor);
        if (!authorize) return;

        player.isInHangarShipRoom = true;
        // Storing the player marks that this prefix changed the flag, so only that change is
        // undone.
        __state = player;
    }

    /// <summary>
    /// A finalizer runs even when the original throws, so the forced flag is always reverted.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ShipBuildModeManager), "PlayerMeetsConditionsToBuild")]
    private static void EnterFromHullFinalizer(PlayerControllerB __state)
    {
        // Restore the real field after the check.
        if (__state != null) __state.isInHangarShipRoom = false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
    private static void SilenceRepeatedPlacementPrefix(Vector3 placementPosition,
        Vector3 placementRotation, PlaceableShipObject placeableObject, ref bool placementSFX)
    {
        // Placing the battery again at its current pose plays no sound.
        if (!placementSFX || !BatteryFurnitureRegistry.IsBatteryPlaceable(placeableObject)
            || !BatteryFurnitureRegistry.TryGetPlacedPose(out Vector3 position, out Vector3 euler)) return;
        if ((position - placementPosition).sqrMagnitude > RepeatPositionToleranceSqr) return;
        if (Quaternion.Angle(Quaternion.Euler(euler), Quaternion.Euler(placementRotation))
            > RepeatAngleDegrees) return;
        placementSFX = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
    private static void CountPlacementPostfix(PlaceableShipObject placeableObject)
    {
        if (BatteryFurnitureRegistry.IsBatteryPlaceable(placeableObject))
            BatteryFurnitureRegistry.NotePlacement();
    }

    private static bool CameraFacesHandle(PlayerControllerB player, BatteryFurnitureAnchor anchor)
    {
        Camera camera = player.gameplayCamera;
        if (camera == null) return false;
        Transform eye = camera.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, SelectRay,
                PlaceableObjectsMask, QueryTriggerInteraction.Ignore))
            return false;
        PlaceableShipObject placeable = hit.collider.GetComponent<PlaceableShipObject>();
        // Only this anchor's own placeable counts, not another placeable object hit by the ray.
        return placeable != null && placeable == anchor.Placeable;
    }
}
