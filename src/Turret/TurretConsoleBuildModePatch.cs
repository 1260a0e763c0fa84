/*
 * Runs after every ShipBuildModeManager.PlaceShipObject and acts only when the placed object is
 * the console and has a parent. It first asks the furniture registry to re-level the screen, then
 * notifies the parent's TurretConsole and records a placement reason. PlacementReason picks that
 * reason from four options in order: a reason already set in the registry, build mode, relayed or
 * vanilla.
 */
namespace TelviVia.ShipSystems.Turret
{
    using HarmonyLib;
    using TelviVia.ShipSystems.Layout;

    // after a ship object is placed: if it is the console, its screen height is enforced
    // and the console is told it moved, with the reason for the placement
    [HarmonyPatch]
    internal static class TurretConsoleBuildModePatch
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
        private static void NotifyConsoleMovedPostfix(ShipBuildModeManager __instance, PlaceableShipObject placeableObject)
        {
            if (!TurretConsoleFurnitureRegistry.IsConsolePlaceable(placeableObject) || placeableObject.parentObject == null)
            {
                return;
            }

            AutoParentToShip parent = placeableObject.parentObject;
            float previousHeight;
            float enforcedHeight;
            // The height is enforced even when the parent has no TurretConsole; the three results
            // are passed on only when it has one.
            bool levelled = TurretConsoleFurnitureRegistry.TryEnforceScreenHeight(parent, out previousHeight, out enforcedHeight);
            TurretConsole console = parent.GetComponent<TurretConsole>();
            if (console == null)
            {
                return;
            }

            console.NotifyMoved();
            console.NotePlacement(PlacementReason(__instance, placeableObject), levelled, previousHeight, enforcedHeight);
        }

        private static string PlacementReason(ShipBuildModeManager manager, PlaceableShipObject placeable)
        {
            // A non-null reason held by the registry takes precedence, and the checks below only
            // infer one.
            string reason = TurretConsoleFurnitureRegistry.CurrentPlacementReason;
            if (reason != null)
            {
                return reason;
            }
            // Build mode applies only when this manager is currently holding this same placeable.
            if (manager != null && manager.InBuildMode && ShipFurnitureUnlockable.GetPlacingObject(manager) == placeable)
            {
                return "build mode";
            }
            // If this client is not placing it in build mode, a client without the server runtime
            // labels the placement relayed and the server labels it vanilla.
            if (!ShipFurnitureUnlockable.IsServerRuntime())
            {
                return "relayed";
            }
            return "vanilla";
        }
    }
}
