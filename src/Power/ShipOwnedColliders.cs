/*
 * Treats a collider as belonging to the ship if its object is on layer 26, lies under the given
 * ship root, or has an AutoParentToShip on itself or a parent; a null collider never counts.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    internal static class ShipOwnedColliders
    {
        internal static bool IsShipOwned(Collider collider, Transform shipRoot)
        {
            if (collider == null)
                return false;
            if (collider.gameObject.layer == 26)
                return true;
            if (shipRoot != null && collider.transform.IsChildOf(shipRoot))
                return true;
            return collider.GetComponentInParent<AutoParentToShip>() != null;
        }
    }
}
