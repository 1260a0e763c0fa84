using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Exterior point selection for the ship battery: outward direction, stand points and
/// drop points outside the ship room's footprint.
/// </summary>
internal static class BatteryExteriorPlacement
{
    internal const float StandRoomMargin = 0.15f;
    internal const float DropRoomMargin = 0.5f;
    internal const float HandBackShipDistance = 30f;
    private const float PushOutClearance = 0.05f;
    internal const float StandFootprintClearance = 0.15f;
    internal const float StandArrivalRadius = 0.1f;
    internal const float SharedStandArrivalRadius = 1.15f;
    internal const float StandBayClearance = 0.4f;

    internal static Vector3 OutwardDirection(Bounds room, Vector3 socket, Vector3 fallbackForward)
    {
        // The direction runs from the nearest room point to the socket; a socket inside the room
        // gives zero, so it falls back to forward.
        Vector3 outward = socket - room.ClosestPoint(socket);
        outward.y = 0f;
        if (outward.sqrMagnitude < 0.0001f)
        {
            outward = fallbackForward;
            outward.y = 0f;
        }
        return outward.sqrMagnitude >= 0.0001f ? outward.normalized : Vector3.forward;
    }

    internal static bool IsInsideShipRoom(Bounds room, Vector3 position,
        float margin = StandRoomMargin)
    {
        // Bounds.Expand grows the total size, so doubling the margin adds it on each side.
        room.Expand(margin * 2f);
        return room.Contains(position);
    }

    /// <summary>
    /// True whenever the point lies within the room's horizontal footprint, regardless of height.
    /// </summary>
    internal static bool IsInsideFootprint(Bounds room, Vector3 position, float margin)
    {
        // Moving the point to the room's centre height makes the test horizontal only.
        position.y = room.center.y;
        return IsInsideShipRoom(room, position, margin);
    }

    /// <summary>
    /// Distance along the horizontal outward direction before leaving <paramref name="room"/>.
    /// Height never provides escape distance.
    /// </summary>
    internal static float FootprintExitDistance(Bounds room, Vector3 socket,
        Vector3 outward, float margin)
    {
        if (!IsInsideFootprint(room, socket, margin)) return 0f;
        outward.y = 0f;
        // A vertical or zero direction falls back to world forward so that ExitDistance stays
        // finite.
        outward = outward.sqrMagnitude < 0.0001f ? Vector3.forward : outward.normalized;
        room.Expand(margin * 2f);
        return ExitDistance(room, socket, outward);
    }

    /// <summary>
    /// Distance from the socket to the front stand target: far enough to clear the room
    /// footprint and the bay front.
    /// </summary>
    internal static float FrontStandDistance(Bounds room, Vector3 socket,
        Vector3 outward, float socketToBayFront)
    {
        // The stand must clear both the footprint with a 0.3 margin and the bay front plus 0.4.
        return Mathf.Max(
            FootprintExitDistance(room, socket, outward, 0.3f),
            socketToBayFront + StandBayClearance);
    }

    /// <summary>
    /// Picks the candidate outside the footprint that is horizontally closest to the front target.
    /// </summary>
    internal static bool TryChooseStand(Vector3[] candidates, int count,
        Bounds room, Vector3 frontTarget, out Vector3 stand, out int rejectedInsideShip)
    {
        stand = default;
        rejectedInsideShip = 0;
        bool found = false;
        float best = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            Vector3 candidate = candidates[i];
            // The stand uses a margin 0.1 wider than the standard stand margin, keeping stands off
            // the hull edge.
            if (IsInsideFootprint(room, candidate, StandRoomMargin + 0.1f))
            {
                rejectedInsideShip++;
                continue;
            }

            float distance = HorizontalDistanceSquared(candidate, frontTarget);
            if (!found || distance < best)
            {
                found = true;
                best = distance;
                stand = candidate;
            }
        }
        return found;
    }

    internal static Vector3 ChooseDropPoint(Vector3[] candidates, int count,
        Bounds room, Vector3 socketGround, Vector3 outward)
    {
        // Every outside hit beats every inside hit.
        for (int i = 0; i < count; i++)
            if (!IsInsideFootprint(room, candidates[i], DropRoomMargin)) return candidates[i];

        // No outside surface was hit. Drop just past the footprint's exit face.
        outward.y = 0f;
        outward = outward.sqrMagnitude < 0.0001f ? Vector3.forward : outward.normalized;
        Bounds footprint = room;
        // An expansion of 1 adds 0.5 per side, which matches DropRoomMargin.
        footprint.Expand(1f);
        float toExit = ExitDistance(footprint, socketGround, outward);
        return socketGround
            + outward * Mathf.Max(StandRoomMargin + 0.95f, toExit + PushOutClearance);
    }

    /// <summary>
    /// Among nodes at least <see cref="HandBackShipDistance"/> from the ship, picks the one
    /// nearest the enemy. If no node is that far, picks the node farthest from the ship,
    /// preferring the one nearer the enemy on ties.
    /// </summary>
    internal static int ChooseHandBackNode(Vector3[] nodes, int count,
        Vector3 ship, Vector3 enemy)
    {
        int bestIndex = -1;
        bool bestClear = false;
        float bestShip = float.NegativeInfinity;
        float bestEnemy = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            float shipDistanceSq = HorizontalDistanceSquared(nodes[i], ship);
            float enemyDistanceSq = (nodes[i] - enemy).sqrMagnitude;
            if (shipDistanceSq >= HandBackShipDistance * HandBackShipDistance)
            {
                // Among far nodes only a strictly closer enemy replaces the current best, so the
                // first node wins ties.
                if (bestClear && enemyDistanceSq >= bestEnemy) continue;
                bestClear = true;
            }
            else if (bestClear || shipDistanceSq < bestShip || (shipDistanceSq == bestShip && enemyDistanceSq >= bestEnemy)) continue;
            bestIndex = i;
            bestEnemy = enemyDistanceSq;
            bestShip = shipDistanceSq;
        }
        return bestIndex;
    }

    private static float ExitDistance(Bounds box, Vector3 origin, Vector3 direction)
    {
        float t = float.PositiveInfinity;
        // This is a slab exit from inside the box; it returns infinity when the direction has no
        // horizontal part.
        if (direction.x > 0f) t = (box.max.x - origin.x) / direction.x;
        else if (direction.x < 0f) t = (box.min.x - origin.x) / direction.x;
        if (direction.z > 0f) t = Mathf.Min(t, (box.max.z - origin.z) / direction.z);
        else if (direction.z < 0f) t = Mathf.Min(t, (box.min.z - origin.z) / direction.z);
        return t;
    }

    internal static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return dx * dx + dz * dz;
    }
}
