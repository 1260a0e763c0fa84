/*
 * Pure checks for the flashlight shelf. An item counts as racked when it is unheld and within 0.06
 * of a socket.
 */
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.FlashlightShelf
{
    internal static class FlashlightShelfRules
    {
        internal const int SlotCount = 4;
        internal const float SocketRadius = 0.06f;

        internal static bool ShouldReplace(bool exists, bool playerHeld, bool insideShip) =>
            !exists || (!playerHeld && !insideShip);
        /// <summary>
        /// Compares squared distances: 0.06 squared is 0.0036.
        /// </summary>
        internal static bool IsRackHeld(bool unheld, float distanceSquared) =>
            unheld && distanceSquared <= SocketRadius * SocketRadius;
    }
}
