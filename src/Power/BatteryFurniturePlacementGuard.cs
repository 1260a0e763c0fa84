/*
 * Runs every LateUpdate while build mode is placing the battery furniture. It gets the ship frame
 * from the exterior station, moves the ghost onto the wall the camera hits, then sets one flag for
 * both confirmation and ghost material. The flag requires no blocker inside a shrunken ghost box
 * and a Valid verdict from BatteryFurniturePose. Without a station frame, the ghost is marked
 * invalid.
 */
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// While the battery furniture is being placed, snaps the ghost to a wall the camera
/// looks at and only allows confirmation when the ghost is not blocked and its pose is valid.
/// </summary>
internal sealed class BatteryFurniturePlacementGuard : MonoBehaviour
{
    private const float CameraReach = 4f;
    private const float WallNormalMaxUp = 0.5f;
    /// <summary>
    /// The blocker box uses 0.57 of the collider's half size. A collider 1 unit wide gives a 0.285
    /// half extent.
    /// </summary>
    private const float BlockerBoxShrink = 0.57f;

    private void LateUpdate()
    {
        ShipBuildModeManager manager = ShipBuildModeManager.Instance;
        if (manager == null || !manager.InBuildMode) return;

        PlaceableShipObject placing = ShipFurnitureUnlockable.GetPlacingObject(manager);
        if (!BatteryFurnitureRegistry.IsBatteryPlaceable(placing)) return;

        Transform ghost = manager.ghostObject;
        if (ghost == null) return;

        ShipSystemsController controller = ShipSystemsController.Instance;
        ExternalBatteryStation station =
            controller != null ? controller.ExteriorBatteryStation : null;
        if (station == null
            || !station.TryGetFurnitureFrame(out Transform ship, out Vector3 end,
                out Bounds room, out bool hasRoom))
        {
            ShipFurnitureUnlockable.SetCanConfirmPosition(manager, false);
            ShipFurnitureUnlockable.SetGhostMaterial(manager, false);
            return;
        }

        // Snapping runs before validation, so the checks see the snapped pose. If no wall is
        // found, the ghost keeps the position build mode gave it.
        SnapGhostToWall(manager, ghost, ship, station);

        BoxCollider boxCollider = placing.placeObjectCollider as BoxCollider;
        // This uses the placement mask with blockers, not the plain placement mask used for the
        // camera ray.
        bool blockerOverlap = boxCollider != null && Physics.CheckBox(
            ghost.position, boxCollider.size * 0.5f * BlockerBoxShrink,
            ghost.rotation, ShipFurnitureUnlockable.GetPlacementMaskAndBlockers(manager),
            QueryTriggerInteraction.Ignore);
        BatteryFurniturePose.FromSaved(
            ghost.position, ghost.eulerAngles, ship.position, ship.rotation,
            out Vector3 posePosition, out Quaternion poseRotation);
        // When the setting is unavailable the default is used. Either value then passes through
        // ClampMaxDistance.
        float configuredDistance = ShipSystemsBootstrap.BatteryMaxPlacementDistance?.Value
            ?? BatteryFurniturePose.DefaultMaxPlacementDistance;
        bool landingShapeValid = BatteryFurniturePose.EvaluatePlacement(
            posePosition, poseRotation, end, room, hasRoom,
            BatteryFurniturePose.ClampMaxDistance(configuredDistance)) == BatteryPoseVerdict.Valid;

        bool valid = !blockerOverlap && landingShapeValid;
        ShipFurnitureUnlockable.SetCanConfirmPosition(manager, valid);
        ShipFurnitureUnlockable.SetGhostMaterial(manager, valid);
    }

    /// <summary>
    /// A shared buffer of 16 hits. Any hits beyond 16 are dropped.
    /// </summary>
    private static readonly RaycastHit[] CameraHits = new RaycastHit[16];

    private static void SnapGhostToWall(
        ShipBuildModeManager manager, Transform ghost, Transform ship, ExternalBatteryStation station)
    {
        GameNetworkManager network = GameNetworkManager.Instance;
        PlayerControllerB player = network != null ? network.localPlayerController : null;
        Camera camera = player != null ? player.gameplayCamera : null;
        if (camera == null) return;

        Transform eye = camera.transform;
        int count = Physics.RaycastNonAlloc(eye.position, eye.forward, CameraHits, CameraReach,
            ShipFurnitureUnlockable.GetPlacementMask(manager), QueryTriggerInteraction.Ignore);
        int chosen = -1;
        float chosenDistance = float.MaxValue;
        // The loop finds the nearest qualifying hit itself instead of relying on the buffer's
        // order.
        for (int i = 0; i < count; i++)
        {
            Collider collider = CameraHits[i].collider;
            // The station's own colliders are skipped, so the ghost never snaps onto the battery
            // station.
            if (collider == null || (station.RootTransform != null
                && collider.transform.IsChildOf(station.RootTransform)))
            {
                continue;
            }

            if (CameraHits[i].distance < chosenDistance)
            {
                chosenDistance = CameraHits[i].distance;
                chosen = i;
            }
        }
        if (chosen < 0) return;

        RaycastHit hit = CameraHits[chosen];
        Vector3 normal = hit.normal;
        Vector3 shipUp = ship.up;
        // A normal within 60 degrees of ship up or down is treated as floor or ceiling. The ghost
        // is then left unsnapped.
        if (Mathf.Abs(Vector3.Dot(normal, shipUp)) >= WallNormalMaxUp) return; // floor
        Vector3 hitPoint = hit.point;
        // On hull colliders with a skin outset, the hit point is moved to the visible face before
        // the mount pose is computed.
        if (station.TryGetHullSkinOutset(hit.collider, out float hullSkinOutset))
            hitPoint = BatteryHullMount.VisibleFace(hitPoint, normal, hullSkinOutset);

        BatteryHullMount.ComputePose(hitPoint, normal, shipUp,
            station.MountRearExtent, BatteryHullMount.MountScale,
            out Vector3 position, out Quaternion rotation);
        ghost.SetPositionAndRotation(position, rotation);
    }
}
