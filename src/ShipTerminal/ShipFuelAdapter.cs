/*
 * Gives the terminal its fuel settings: whether the fuel system is on, read through the ship
 * systems API, plus two fixed fill numbers.
 */
using System;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class ShipFuelAdapter
    {
        private const int FuelSourceFillCount = 3;
        private const int FilledPumpFuelAmount = 30;

        internal static bool IsFuelSystemEnabled()
        {
            try
            {
                return TelviVia.ShipSystems.Layout.ShipSystemsApi.IsFuelSystemEnabled();
            }
            catch (Exception ex)
            {
                // If the probe throws, the warning is logged and the fuel system is reported as
                // enabled.
                TelviVia.Bootstrap.TerminalBootstrap.Log?.LogWarning($"[Fuel] Fuel system enabled probe failed: {ex.Message}");
                return true;
            }
        }

        internal static int GetFuelSourceFillCount()
        {
            return FuelSourceFillCount;
        }

        internal static int GetFilledPumpFuelAmount()
        {
            return FilledPumpFuelAmount;
        }
    }
}
