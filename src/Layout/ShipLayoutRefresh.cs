/*
 * Keeps StartOfRound's three ship-bounds collider references pointing at the current ship after a
 * layout change. A single subscription to ShipLayoutNotifications re-finds the colliders under the
 * elevator transform. RefreshAllMitezoReferences publishes a full refresh through the same
 * notification system.
 */
using System;
using UnityEngine;
using ZENRIRIXCore.Modules.Layout;

namespace TelviVia.ShipSystems.Layout;

/// <summary>
/// Cross-system refresh on a ship layout change: vanilla StartOfRound's bounds
/// references, plus MITEZO's own caches through the ZENRIRIXCore broadcast.
/// </summary>
internal static class ShipLayoutRefresh
{
    /// <summary>
    /// Guards against a second subscription and is cleared by the scope's removal action, so that a
    /// later EnsureSubscriptions call can subscribe again.
    /// </summary>
    private static bool _subscribed;

    /// <summary>
    /// Registers the ZENRIRIXCore subscription once and hands its removal to the given
    /// registration scope.
    /// </summary>
    internal static void EnsureSubscriptions(RefitRegistrations scope)
    {
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        ShipLayoutNotifications.Subscribe(BoundsRefreshHandler, priority: 100);
        scope.Add("ship layout bounds refresh", () =>
        {
            ShipLayoutNotifications.Unsubscribe(BoundsRefreshHandler);
            _subscribed = false;
        });
    }

    internal static void RefreshAllMitezoReferences()
    {
        TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogInfo(
            "[ShipLayout] Refreshing MITEZO references after layout change.");
        ShipLayoutNotifications.PublishFullRefresh("MITEZO reference refresh");
    }

    /// <summary>
    /// Replaces only the references whose collider was found. A missing trigger keeps
    /// StartOfRound's previous reference, and the success line is logged even when nothing was
    /// found.
    /// </summary>
    private static void RefreshStartOfRoundBounds()
    {
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return;
        }

        try
        {
            BoxCollider ship = null;
            BoxCollider inner = null;
            BoxCollider strict = null;
            var elevator = startOfRound.elevatorTransform;
            if (elevator != null)
            {
                ship = ShipLayoutManager.FindCollider(elevator, "ShipBoundsTrigger");
                inner = ShipLayoutManager.FindCollider(elevator, "ShipInnerRoomBoundsTrigger");
                strict = ShipLayoutManager.FindCollider(elevator, "ShipStrictInnerRoomBoundsTrigger");
            }

            if (ship != null)
            {
                startOfRound.shipBounds = ship;
            }

            if (inner != null)
            {
                startOfRound.shipInnerRoomBounds = inner;
            }

            if (strict != null)
            {
                startOfRound.shipStrictInnerRoomBounds = strict;
            }

            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogInfo(
                "[ShipLayout] StartOfRound bounds refreshed.");
        }
        catch (Exception ex)
        {
            TelviVia.Bootstrap.ShipLayoutBootstrap.Log?.LogWarning(
                $"[ShipLayout] StartOfRound bounds refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Held in one static delegate instance, so Unsubscribe receives the same reference that
    /// Subscribe registered.
    /// </summary>
    private static readonly Action<ShipLayoutChange> BoundsRefreshHandler =
        (_) => RefreshStartOfRoundBounds();
}
