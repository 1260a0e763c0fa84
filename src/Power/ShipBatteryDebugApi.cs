/*
 * Forwards calls for battery placement, preview, rotation, scale and status to the ship systems
 * controller singleton, but only while the station's placement dev-tool flag is on. Every entry
 * point goes through one gate. When the tool is off, that gate returns false and logs the
 * off-status message once. Calls do nothing when no controller instance exists.
 */
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Development-only custom battery placement.
    /// Enable from the Advanced category: "Battery Placement Dev Tool".
    /// </summary>
    public static class ShipBatteryDebugApi
    {
        /// <summary>
        /// Set the first time a call is refused and never cleared, so the off-status message is
        /// logged once per process rather than on every refused call.
        /// </summary>
        private static bool _loggedDevToolOff;

        public static void StartPlacement()
        {
            if (DevToolEnabled())
                ShipSystemsController.Instance?.StartBatteryDebugPlacement(null);
        }

        public static void StartPlacement(string layoutName)
        {
            if (DevToolEnabled())
                ShipSystemsController.Instance?.StartBatteryDebugPlacement(layoutName);
        }

        public static void ShowPreview()
        {
            if (DevToolEnabled())
                ShipSystemsController.Instance?.ShowBatteryDebugPreview();
        }

        public static void ClearPreview()
        {
            if (DevToolEnabled())
                ShipSystemsController.Instance?.ClearBatteryDebugPreview();
        }

        public static string GetStatus()
        {
            if (!DevToolEnabled())
                return ExternalBatteryStation.PlacementDevToolOffStatus;
            // A fixed fallback string replaces a null result when the controller is absent, so
            // callers get text instead of null.
            return ShipSystemsController.Instance?.GetBatteryDebugStatus() ?? "ship systems unavailable";
        }

        public static void RotatePlacement(float xDegrees, float yDegrees, float zDegrees)
        {
            if (DevToolEnabled())
                ShipSystemsController.Instance?.RotateBatteryDebugPlacement(xDegrees, yDegrees, zDegrees);
        }

        public static void SetPlacementScale(float uniformScale)
        {
            if (DevToolEnabled())
                ShipSystemsController.Instance?.SetBatteryDebugPlacementScale(uniformScale);
        }

        private static bool DevToolEnabled()
        {
            if (ExternalBatteryStation.PlacementDevToolEnabled)
                return true;
            if (!_loggedDevToolOff)
            {
                _loggedDevToolOff = true;
                ShipSystemsBootstrap.Log?.LogInfo(
                    "[MITEZOShipSystems.BatteryPlacement] " + ExternalBatteryStation.PlacementDevToolOffStatus);
            }
            return false;
        }
    }
}
