/*
 * Static helpers that work out where the battery mount sits on the ship hull and how it is
 * oriented. GetSpec maps a layout name to one of four specs. From a spec and a ladder X it builds
 * an estimated spot, then a probe ray that starts six units out along the fallback outward normal
 * and points back toward that spot. VisibleFace pushes the probe's collider hit out to the visible
 * skin, and ComputePose turns that face point and an outward normal into a local position and
 * rotation. TryReadDevProfile reads an optional JSON file through injected exists/read delegates.
 */
using System;
using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Pure derivation of the shipside battery-mount pose.
    /// </summary>
    internal static class BatteryHullMount
    {
        internal const string LadderAnchorPath = "LadderShort (1)/LadderTrigger";
        internal const float LadderAgreementTolerance = 0.03f;

        internal const float HullWallEdgeX = -7.507f;
        internal const float WallEdgeMargin = 0.02f;

        internal const float BayHalfWidth = 1.265f;
        internal const float BayHalfHeight = 0.59f;

        internal const float CellBandMinLocalZ = -0.36f;
        internal const float CellBandMaxLocalZ = 0.24f;
        internal const float CellBandCentreLocalZ = -0.06f;

        internal const float MaskedSwingHandHeight = 2.05f;

        internal const float MountScale = 0.7f;
        internal const float DefaultRearExtent = 0.179f;
        internal const float BayFrontExtent = 0.181f;
        internal const float HullProbeDistance = 12f;

        /// <summary>
        /// Matching ignores case. A null, unknown or differently spelled layout falls through to
        /// the vanilla spec rather than failing.
        /// </summary>
        internal static BatteryMountSpec GetSpec(string layout)
        {
            if (string.Equals(layout, WiderSpec.Layout, StringComparison.OrdinalIgnoreCase))
                return WiderSpec;
            if (string.Equals(layout, TwoStorySpec.Layout, StringComparison.OrdinalIgnoreCase))
                return TwoStorySpec;
            if (string.Equals(layout, WiderAndTwoStorySpec.Layout, StringComparison.OrdinalIgnoreCase))
                return WiderAndTwoStorySpec;
            return VanillaSpec;
        }

        /// <summary>
        /// Static readonly fields initialise in text order; these specs are only read through
        /// GetSpec at run time, so their place among the other fields does not matter.
        /// </summary>
        private static readonly BatteryMountSpec VanillaSpec = new BatteryMountSpec(
            "Vanilla", hullColliderPath: "ShipInside",
            skinRendererName: "ShipHull", skinOutset: 0.0584f,
            ladderX: -9.7073f, standFloorY: -6.59394f, fallbackFaceZ: -0.0694f);

        private static readonly BatteryMountSpec WiderSpec = new BatteryMountSpec(
            "Wider", hullColliderPath: "ShipInsideBoth/ship", skinRendererName: null, skinOutset: 0f,
            ladderX: -14.649f, standFloorY: -6.52394f, fallbackFaceZ: -0.0679f);

        private static readonly BatteryMountSpec TwoStorySpec = new BatteryMountSpec(
            "TwoStory", hullColliderPath: "MelanieShip_MITEZO/WallOut",
            skinRendererName: "ShipHull", skinOutset: 0.0584f, ladderX: -9.7073f,
            standFloorY: -8.59394f, fallbackFaceZ: -0.2124f);

        private static readonly BatteryMountSpec WiderAndTwoStorySpec = new BatteryMountSpec(
            "WiderAndTwoStory", hullColliderPath: "MelanieShip_MITEZO/WallOut",
            skinRendererName: null, skinOutset: 0f, ladderX: -14.649f,
            standFloorY: -8.59394f, fallbackFaceZ: -0.2124f);

        internal static readonly Vector3 FallbackOutwardNormal = new Vector3(0f, 0f, -1f);

        /// <summary>
        /// Clamps the centre to no further negative than -6.6015. Every built-in spec has a ladder
        /// X below that (for example -9.7073 or -14.649), so for them the result is -6.6015.
        /// </summary>
        internal static float MountCentreX(float ladderX)
        {
            return Math.Max(ladderX, -6.6015f);
        }

        /// <summary>
        /// The double minus adds 0.042. For the vanilla spec: -6.59394 + 2.05 + 0.042 = -4.50194.
        /// </summary>
        internal static float MountCentreY(BatteryMountSpec spec)
        {
            return spec.StandFloorY + MaskedSwingHandHeight - -0.042f;
        }

        internal static Vector3 SpotFromLadder(BatteryMountSpec spec, float ladderX)
        {
            return new Vector3(MountCentreX(ladderX), MountCentreY(spec), spec.FallbackFaceZ);
        }

        /// <summary>
        /// Inclusive tolerance check. For example, a live ladder X of -9.72 against vanilla's
        /// -9.7073 differs by 0.0127 and agrees, while -9.75 differs by 0.0427 and does not.
        /// </summary>
        internal static bool LadderAgrees(BatteryMountSpec spec, float liveLadderX)
        {
            return Math.Abs(liveLadderX - spec.LadderX) <= LadderAgreementTolerance;
        }

        internal static readonly Vector3 SocketLocalPosition = new Vector3(-0.011f, -0.195f, 0.105f);

        /// <summary>
        /// Depends on SocketLocalPosition being initialised above it, because static readonly
        /// fields initialise in order. The value is (0.181 - 0.011) * 0.7 = 0.119.
        /// </summary>
        internal static readonly float SocketToBayFront = (BayFrontExtent + SocketLocalPosition.x) * MountScale;

        /// <summary>
        /// With the fallback normal (0, 0, -1), the origin is the spot moved 6 units toward -Z.
        /// ProbeDirection then casts back along +Z through the spot.
        /// </summary>
        internal static Vector3 ProbeOrigin(Vector3 spot)
        {
            return spot + FallbackOutwardNormal * 6f;
        }

        internal static Vector3 ProbeDirection => -FallbackOutwardNormal;

        /// <summary>
        /// Colliders sit inside the rendered skin, so the hit is moved out by the spec's skin
        /// outset. The Wider layouts use 0, which leaves the hit unchanged.
        /// </summary>
        internal static Vector3 VisibleFace(Vector3 colliderHit, Vector3 outwardNormal, float skinOutset)
        {
            return colliderHit + outwardNormal.normalized * skinOutset;
        }

        /// <summary>
        /// Requires shipUp to not be parallel to outwardNormal; otherwise the projected up vector
        /// is zero and the rotation is undefined.
        /// </summary>
        internal static void ComputePose(Vector3 face, Vector3 outwardNormal, Vector3 shipUp, float rearExtent,
            float scale, out Vector3 localPosition, out Quaternion localRotation)
        {
            Vector3 outward = outwardNormal.normalized;
            Vector3 inward = -outward;
            // Removes the outward component of shipUp so that up lies in the hull face plane and
            // is perpendicular to outward.
            Vector3 up = (shipUp - outward * Vector3.Dot(shipUp, outward)).normalized;
            // The rotation's forward axis follows the hull's up direction, and its up axis is up ×
            // inward, which lies along the face.
            localRotation = Quaternion.LookRotation(up, Vector3.Cross(up, inward));
            // Pushes the mount off the face by its scaled rear depth. With the defaults this is
            // 0.179 * 0.7 = 0.1253 outward.
            localPosition = face + outward * (rearExtent * scale);
        }

        internal static Vector3 OutwardFromRootRotation(Quaternion rootRotation)
        {
            return rootRotation * Vector3.left;
        }

        internal const float HullPoseForwardVerticalMin = 0.7071f; // >45° upright

        /// <summary>
        /// If the root's forward is within 45° of horizontal (|y| &lt; 0.7071), forward is used as
        /// outward. A more vertical forward falls back to the root's local left.
        /// </summary>
        internal static Vector3 MountOutward(Quaternion rootRotation)
        {
            Vector3 forward = rootRotation * Vector3.forward;
            return !(Math.Abs(forward.y) >= HullPoseForwardVerticalMin)
                ? forward
                : OutwardFromRootRotation(rootRotation);
        }

        /// <summary>
        /// Fails without touching the file system when the tool is disabled, the path is blank, or
        /// the file is absent. It also reports false if the reader returns null.
        /// </summary>
        internal static bool TryReadDevProfile(bool devToolEnabled, string path,
            Func<string, bool> exists, Func<string, string> readAllText, out string json)
        {
            json = null;
            if (!devToolEnabled || string.IsNullOrWhiteSpace(path) || !exists(path))
                return false;
            json = readAllText(path);
            return json != null;
        }

        internal const string DevProfileFileName = "ship-battery-placements.dev.json";
    }
}
