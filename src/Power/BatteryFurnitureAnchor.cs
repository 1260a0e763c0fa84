/*
 * Keeps a static list of enabled battery furniture components. OnEnable adds each instance once,
 * OnDisable removes it, and EnabledAnchors exposes the list read-only.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Tracks enabled battery furniture instances and caches their ship parenting,
/// placeable and network components.
/// </summary>
internal sealed class BatteryFurnitureAnchor : MonoBehaviour
{
    /// <summary>
    /// The list is static, so it is shared by every instance and scene.
    /// </summary>
    private static readonly List<BatteryFurnitureAnchor> _enabledAnchors = new(2);

    private Collider[] _handleColliders;

    internal static IReadOnlyList<BatteryFurnitureAnchor> EnabledAnchors => _enabledAnchors;

    internal AutoParentToShip Parent { get; private set; }
    internal PlaceableShipObject Placeable { get; private set; }
    internal NetworkObject NetObject { get; private set; }

    /// <summary>
    /// Each lookup runs only while its cached value compares null, so destroyed components are
    /// fetched again.
    /// </summary>
    internal void CacheComponents()
    {
        // Hot paths call this repeatedly. Null Unity objects are intentionally replaced.
        if (Parent == null)
            Parent = GetComponent<AutoParentToShip>();
        if (Placeable == null)
            Placeable = GetComponentInChildren<PlaceableShipObject>(true);
        if (NetObject == null)
            NetObject = GetComponent<NetworkObject>();
    }

    internal void EnableHandleColliders()
    {
        // Colliders, including inactive children, are fetched once. Colliders added later are not
        // in the cached array.
        if (_handleColliders == null)
            _handleColliders = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < _handleColliders.Length; i++)
        {
            Collider collider = _handleColliders[i];
            // This only switches colliders on. It never disables any.
            if (collider != null && !collider.enabled)
                collider.enabled = true;
        }
    }

    private void Awake() => CacheComponents();

    private void OnEnable()
    {
        CacheComponents();
        // The Contains check keeps an instance from appearing twice.
        if (!_enabledAnchors.Contains(this)) _enabledAnchors.Add(this);
    }

    private void OnDisable() => _enabledAnchors.Remove(this);
}
