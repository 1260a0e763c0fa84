/*
 * Stops a fuel chute from being confirmed in build mode while its ghost sits outside the ship
 * bounds. It does this by clearing the manager's confirm flag and ghost material each frame.
 * LateUpdate runs after every Update, so this veto comes after the per-frame Update pass.
 */
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Fuel
{
    internal sealed class FuelChuteFurniturePlacementGuard : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Each condition exits early, so nothing changes unless build mode is active and the
            // object being placed carries the registered fuel chute id.
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            if (manager == null || !manager.InBuildMode ||
                !FuelChuteFurnitureRegistry.IsFuelChutePlaceable(
                    ShipFurnitureUnlockable.GetPlacingObject(manager)))
            {
                return;
            }

            Transform ghost = manager.ghostObject;
            // IsGroundFloorPosition only tests the ship bounds, so any ghost inside the inner room
            // passes without a height check.
            if (ghost == null || FuelChuteFurnitureRegistry.IsGroundFloorPosition(ghost.position))
            {
                return;
            }

            ShipFurnitureUnlockable.SetCanConfirmPosition(manager, false);
            ShipFurnitureUnlockable.SetGhostMaterial(manager, false);
        }
    }
}
