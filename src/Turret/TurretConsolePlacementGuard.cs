/*
 * A component on the console that runs each LateUpdate while build mode is holding this console's
 * placeable. It replaces the ghost's pose with a wall mount and decides whether placement may be
 * confirmed. TryMountOnFacedWall casts from the local camera to a wall, probes the ship floor in
 * front of it, and sets the monitor at screen height above that floor in the elevator frame. It
 * then casts again to the wall at that height and snaps to it. LateUpdate accepts the placement
 * only with that mount, no blockers inside a shrunken placement box, and the ghost inside the
 * ship's inner room bounds; one verdict drives both the confirm flag and the ghost material.
 */
namespace TelviVia.ShipSystems.Turret
{
    using System;
    using UnityEngine;
    using GameNetcodeStuff;
    using TelviVia.ShipSystems.Layout;

    // while the console is the held object in build mode, the ghost is moved onto the
    // faced wall every LateUpdate and the confirm state and ghost tint are set from it
    internal sealed class TurretConsolePlacementGuard : MonoBehaviour
    {
        /// <summary>
        /// Reach of the aim ray in metres; the floor probe reaches 4 × 1.5 + 0.5 = 6.5.
        /// </summary>
        private const float CameraReach = 4f;
        /// <summary>
        /// The overlap box uses 57% of the collider's half extents; for example, a 1 × 2 × 1
        /// collider is tested as half extents 0.285 × 0.57 × 0.285.
        /// </summary>
        private const float BlockerBoxShrink = 0.57f;
        /// <summary>
        /// The confirming ray starts 0.5 in front of the mount point and runs 0.5 + 0.5 = 1.0 back,
        /// so it finds a wall up to 0.5 behind the point.
        /// </summary>
        private const float WallConfirmBack = 0.5f;
        private const float WallConfirmReach = 0.5f;
        private TurretConsole _console;

        private void LateUpdate()
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            if (manager == null || !manager.InBuildMode)
            {
                return;
            }
            // The console is looked up lazily on the first frame spent in build mode.
            if (_console == null)
            {
                _console = GetComponent<TurretConsole>();
            }

            PlaceableShipObject placing = ShipFurnitureUnlockable.GetPlacingObject(manager);
            // Any other held object returns here without touching the ghost, the confirm flag or
            // the material.
            if (_console == null || placing == null || placing != _console.Placeable)
            {
                return;
            }
            Transform ghost = manager.ghostObject;
            StartOfRound round = StartOfRound.Instance;
            Transform ship = round != null ? round.elevatorTransform : null;
            if (ghost == null || ship == null)
            {
                return;
            }

            Vector3 preview;
            Quaternion previewRotation;
            bool mounted = TryMountOnFacedWall(manager, ship, out preview, out previewRotation);
            if (mounted)
            {
                // the ghost carries the wall pose into the overlap test below
                ghost.SetPositionAndRotation(preview, previewRotation);
            }

            BoxCollider collider = placing.placeObjectCollider as BoxCollider;
            // The box is tested at the ghost's pose even when mounting failed. A placement
            // collider that is not a BoxCollider counts as unoccupied.
            bool occupied = collider != null && Physics.CheckBox(ghost.position, collider.size * 0.5f * BlockerBoxShrink, ghost.rotation, ShipFurnitureUnlockable.GetPlacementMaskAndBlockers(manager), QueryTriggerInteraction.Ignore);

            // Missing room bounds count as inside.
            bool insideRoom = round.shipInnerRoomBounds == null || round.shipInnerRoomBounds.bounds.Contains(ghost.position);
            bool fits = mounted && !occupied && insideRoom;

            // Fits is false whenever mounting failed, so a faced wall with a floor below it is
            // required to confirm.
            ShipFurnitureUnlockable.SetCanConfirmPosition(manager, fits);
            ShipFurnitureUnlockable.SetGhostMaterial(manager, fits);
        }

        // the wall the camera faces, the floor in front of it, and the monitor mounted at
        // screen height above that floor with the wall's facing
        private bool TryMountOnFacedWall(ShipBuildModeManager manager, Transform ship, out Vector3 handlePosition, out Quaternion rotation)
        {
            handlePosition = Vector3.zero;
            rotation = Quaternion.identity;

            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB player = network != null ? network.localPlayerController : null;
            Camera aim = player != null ? player.gameplayCamera : null;
            if (aim == null)
            {
                return false;
            }

            int mask = ShipFurnitureUnlockable.GetPlacementMask(manager);
            Transform aimTransform = aim.transform;
            RaycastHit hit;
            if (!TurretConsoleFurnitureRegistry.TryNearestHit(aimTransform.position, aimTransform.forward, CameraReach, mask, base.transform, out hit))
            {
                return false;
            }
            // The normal is taken into ship space, so wall and floor are told apart against the
            // ship's up rather than the world's.
            Vector3 outward = ship.InverseTransformDirection(hit.normal);
            if (!TurretConsolePlacement.IsWallNormal(outward))
            {
                return false;
            }
            // Facing is the hit normal with its component along the ship's up removed and then
            // renormalised. It is non-zero because IsWallNormal has already passed.
            Vector3 facing = hit.normal;
            facing -= ship.up * Vector3.Dot(facing, ship.up);
            facing.Normalize();
            Vector3 floorCenter;
            // The probe starts out from the wall by the operator anchor distance and
            // LevelProbeRise above the hit, which is the point where StandPoint puts the operator.
            bool floorFound = TurretConsoleFurnitureRegistry.TryProbeShipFloor(hit.point + facing * TurretConsoleSpec.OperatorAnchorLocal.z + ship.up * TurretConsolePlacement.LevelProbeRise, ship, CameraReach * 1.5f + TurretConsolePlacement.LevelProbeRise, base.transform, out floorCenter);
            if (!floorFound)
            {
                return false;
            }

            // positions are taken in the elevator's frame
            TurretConsoleElevatorFrame elevator = TurretConsoleFurnitureRegistry.ElevatorFrame(ship);
            Vector3 facedWorld = TurretConsolePlacement.ToAutoParentOffset(elevator, hit.point);
            // Only the floor's height in the elevator frame is used; MountOnWall keeps x and z
            // from the faced wall point.
            float floorY = TurretConsolePlacement.ToAutoParentOffset(elevator, floorCenter).y;
            Vector3 monitorPoint = TurretConsolePlacement.MountOnWall(facedWorld, floorY);

            // the wall is re-measured at the mount height from just in front of it
            Vector3 backed = TurretConsolePlacement.FromAutoParentOffset(elevator, monitorPoint) + facing * WallConfirmBack;
            RaycastHit refined;
            // If no wall lies within 0.5 behind the point at screen height, the mount is rejected.
            if (!TurretConsoleFurnitureRegistry.TryNearestHit(backed, -facing, WallConfirmBack + WallConfirmReach, mask, base.transform, out refined))
            {
                return false;
            }

            // snaps the wall and yaw only, keeping the found height
            Vector3 unsnapped = monitorPoint;
            float unsnappedYaw = TurretConsolePlacement.YawOf(outward);
            Vector3 plate;
            float plateYaw;
            // The plate keeps monitorPoint's height and takes x and z from the refined hit and yaw
            // from its normal; a floor-like refined normal rejects the mount.
            if (!TurretConsolePlacement.SnapToWall(unsnapped, unsnappedYaw, true, TurretConsolePlacement.ToAutoParentOffset(elevator, refined.point), ship.InverseTransformDirection(refined.normal), out plate, out plateYaw))
            {
                return false;
            }

            // The plate is the root pose. The ghost goes to the handle, which is the root plus
            // InteractCentre rotated by yaw, converted back to world space.
            handlePosition = TurretConsolePlacement.FromAutoParentOffset(elevator, TurretConsolePlacement.HandlePosition(plate, plateYaw));
            // Yaw is applied about the ship's up axis, matching the elevator-frame yaw used for
            // the handle.
            rotation = ship.rotation * Quaternion.Euler(0f, plateYaw, 0f);
            return true;
        }
    }
}
