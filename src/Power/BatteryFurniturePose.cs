using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Pose rules for the battery in ship-local space: conversion to and from saved world-style
    /// values, and checks of a pose against the room bounds.
    /// </summary>
    internal static class BatteryFurniturePose
    {
        /// <summary>
        /// Distance along the mount's outward axis at which the mount's face must lie
        /// outside the room bounds for the pose to count as exterior.
        /// </summary>
        internal const float ExteriorFaceClearance = 0.75f;

        /// <summary>
        /// A pose inside the room bounds that is deeper than this from every face
        /// counts as interior.
        /// </summary>
        internal const float InteriorDepthLimit = 0.6f;

        /// <summary>
        /// How far beyond the room bounds a pose may lie and still count as on the hull.
        /// </summary>
        internal const float HullReach = 1.5f;

        internal const float DefaultMaxPlacementDistance = 30f;
        internal const float MinPlacementDistance = 2f;
        internal const float MaxPlacementDistanceLimit = 60f;

        internal static void ToSaved(
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 shipPosition,
            Quaternion shipRotation,
            out Vector3 savedPosition,
            out Vector3 savedEuler)
        {
            // The saved value combines the ship's pose with the local pose; FromSaved undoes it,
            // so a round trip with the same ship pose returns the local pose.
            savedPosition = shipPosition + shipRotation * localPosition;
            savedEuler = (shipRotation * localRotation).eulerAngles;
        }

        internal static void FromSaved(
            Vector3 savedPosition,
            Vector3 savedEuler,
            Vector3 shipPosition,
            Quaternion shipRotation,
            out Vector3 localPosition,
            out Quaternion localRotation)
        {
            Quaternion inverse = Quaternion.Inverse(shipRotation);
            localPosition = inverse * (savedPosition - shipPosition);
            localRotation = inverse * Quaternion.Euler(savedEuler);
        }

        internal static bool IsMoved(Vector3 savedPosition)
        {
            // A saved position of exactly zero means not moved, so a pose placed precisely at the
            // origin is also read as unmoved.
            return savedPosition != Vector3.zero;
        }

        /// <summary>
        /// Classifies a ship-local pose against the room bounds: off the hull, deep
        /// inside the room, facing into the room, or valid.
        /// </summary>
        internal static BatteryPoseVerdict EvaluateGeometry(
            Vector3 localPosition, Quaternion localRotation,
            Bounds roomLocal, bool hasRoom)
        {
            Vector3 size = roomLocal.size;
            if (!hasRoom || size.x <= 0f || size.y <= 0f || size.z <= 0f)
            {
                return BatteryPoseVerdict.NoRoomBounds;
            }

            Vector3 min = roomLocal.min;
            Vector3 max = roomLocal.max;

            // Below the room floor is always off the hull; unlike the other faces, the floor gets
            // no reach.
            if (localPosition.y < min.y)
            {
                return BatteryPoseVerdict.OffHull;
            }

            // Hull area: within the hull reach of the room bounds.
            if (localPosition.x < min.x - HullReach
                || localPosition.x > max.x + HullReach
                || localPosition.z < min.z - HullReach
                || localPosition.z > max.z + HullReach
                || localPosition.y > max.y + HullReach)
            {
                return BatteryPoseVerdict.OffHull;
            }

            // Deep inside the room on every axis.
            if (roomLocal.Contains(localPosition)
                && Mathf.Min(
                    Mathf.Min(localPosition.x - min.x, max.x - localPosition.x),
                    Mathf.Min(
                        Mathf.Min(localPosition.y - min.y, max.y - localPosition.y),
                        Mathf.Min(localPosition.z - min.z, max.z - localPosition.z)))
                    > InteriorDepthLimit)
            {
                return BatteryPoseVerdict.Interior;
            }

            // The mount's face must point out of the room.
            Vector3 face = localPosition
                + BatteryHullMount.MountOutward(localRotation) * ExteriorFaceClearance;
            // The face test: with the 0.75 clearance, a point just inside a wall and facing
            // outward is Valid, but one facing inward is Interior.
            if (!roomLocal.Contains(face))
            {
                return BatteryPoseVerdict.Valid;
            }

            return BatteryPoseVerdict.Interior;
        }

        /// <summary>
        /// <see cref="EvaluateGeometry"/> plus the range cap, measured from the default
        /// anchor.
        /// </summary>
        internal static BatteryPoseVerdict EvaluatePlacement(
            Vector3 localPosition, Quaternion localRotation,
            Vector3 defaultLocalPosition,
            Bounds roomLocal, bool hasRoom, float maxDistance)
        {
            BatteryPoseVerdict geometry = EvaluateGeometry(
                localPosition, localRotation, roomLocal, hasRoom);
            if (geometry != BatteryPoseVerdict.Valid)
            {
                return geometry;
            }

            float cap = ClampMaxDistance(maxDistance);
            // The squared comparison avoids a square root; for example, a cap of 30 compares
            // against 900.
            if ((localPosition - defaultLocalPosition).sqrMagnitude > cap * cap)
            {
                return BatteryPoseVerdict.OutOfRange;
            }

            return BatteryPoseVerdict.Valid;
        }

        internal static float ClampMaxDistance(float maxDistance)
        {
            // NaN and infinity fall back to 30; every other value is clamped to the range 2 to 60.
            if (float.IsNaN(maxDistance) || float.IsInfinity(maxDistance))
            {
                return DefaultMaxPlacementDistance;
            }

            return Mathf.Clamp(maxDistance,
                MinPlacementDistance, MaxPlacementDistanceLimit);
        }

        /// <summary>
        /// Saved or default pose. A moved pose applies when its verdict is
        /// <c>Valid</c> or <c>NoRoomBounds</c>; otherwise the defaults are used.
        /// </summary>
        internal static BatteryPoseSource Resolve(
            bool moved,
            Vector3 savedLocalPosition, Quaternion savedLocalRotation,
            Vector3 defaultLocalPosition, Quaternion defaultLocalRotation,
            Bounds roomLocal, bool hasRoom,
            out Vector3 localPosition, out Quaternion localRotation,
            out BatteryPoseVerdict verdict)
        {
            verdict = moved
                ? EvaluateGeometry(savedLocalPosition, savedLocalRotation,
                    roomLocal, hasRoom)
                : BatteryPoseVerdict.Valid;
            // NoRoomBounds is accepted so a moved pose is kept when there are no room bounds to
            // check it against.
            if (moved
                && (verdict == BatteryPoseVerdict.Valid
                    || verdict == BatteryPoseVerdict.NoRoomBounds))
            {
                localPosition = savedLocalPosition;
                localRotation = savedLocalRotation;
                return BatteryPoseSource.Saved;
            }

            localPosition = defaultLocalPosition;
            localRotation = defaultLocalRotation;
            return BatteryPoseSource.Default;
        }

        internal static Vector3 SocketLocal(
            Vector3 rootLocalPosition,
            Quaternion rootLocalRotation,
            float scale)
        {
            return rootLocalPosition + rootLocalRotation * (BatteryHullMount.SocketLocalPosition * scale);
        }
    }
}
