using System;
using TelviVia.ShipSystems.Layout;
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Anchors the storage battery to a physical wall of the hull.
/// </summary>
internal static class BatteryHullMount
{
	internal const string LadderAnchorPath = "LadderShort (1)/LadderTrigger";

	internal const float LadderAgreementTolerance = 0.03f;

	internal const float HullWallEdgeX = -7.5070f;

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

	internal const float HullPoseForwardVerticalMin = 0.7071f;

	internal static ShipLayoutType MountLayout(
		ShipLayoutType hullLayout,
		WiderShipSide hullSide)
		=> WiderShipSideRules.FixtureLayout(
			hullLayout,
			hullSide,
			HullFace.Left);

	internal static readonly Vector3 FallbackOutwardNormal = new(0f, 0f, -1f);

	internal static readonly Vector3 SocketLocalPosition = new(-0.011f, -0.195f, 0.105f);

	/// <summary>
	/// Scaled distance from the socket to the bay front: (0.181 + -0.011) * 0.7 = 0.119.
	/// </summary>
	internal static readonly float SocketToBayFront = (BayFrontExtent + SocketLocalPosition.x) * MountScale;

	private static readonly BatteryMountSpec VanillaSpec = new(
		"Vanilla",
		"ShipInside",
		"ShipHull",
		skinOutset: 0.0584f,
		ladderX: -9.7073f,
		standFloorY: -6.59394f,
		fallbackFaceZ: -0.0694f);

	private static readonly BatteryMountSpec VanillaOnRightHullSpec = new(
		"Vanilla",
		"ShipInsideRight/ship",
		"ShipHull",
		skinOutset: 0.0584f,
		ladderX: -9.7073f,
		standFloorY: -6.59394f,
		fallbackFaceZ: -0.0694f);

	private static readonly BatteryMountSpec WiderSpec = new(
		"Wider",
		"ShipInsideBoth/ship",
		skinRendererName: null,
		skinOutset: 0f,
		ladderX: -14.6490f,
		standFloorY: -6.52394f,
		fallbackFaceZ: -0.0679f);

	private static readonly BatteryMountSpec WiderLeftSpec = new(
		"Wider",
		"ShipInsideLeft/ship",
		skinRendererName: null,
		skinOutset: 0f,
		ladderX: -14.6490f,
		standFloorY: -6.52394f,
		fallbackFaceZ: -0.0679f);

	private static readonly BatteryMountSpec TwoStorySpec = new(
		"TwoStory",
		"MelanieShip_MITEZO/WallOut",
		"ShipHull",
		skinOutset: 0.0584f,
		ladderX: -9.7073f,
		standFloorY: -8.59394f,
		fallbackFaceZ: -0.2124f);

	private static readonly BatteryMountSpec WiderAndTwoStorySpec = new(
		"WiderAndTwoStory",
		"MelanieShip_MITEZO/WallOut",
		skinRendererName: null,
		skinOutset: 0f,
		ladderX: -14.6490f,
		standFloorY: -8.59394f,
		fallbackFaceZ: -0.2124f);

	internal static BatteryMountSpec GetSpec(
		string layout,
		WiderShipSide hullSide)
	{
		if (string.Equals(
			layout,
			WiderSpec.Layout,
			StringComparison.OrdinalIgnoreCase))
		{
			// Any side other than the enum's default value selects WiderSpec; the default value
			// selects WiderLeftSpec.
			return hullSide != default(WiderShipSide) ? WiderSpec : WiderLeftSpec;
		}

		if (string.Equals(
			layout,
			TwoStorySpec.Layout,
			StringComparison.OrdinalIgnoreCase))
		{
			return TwoStorySpec;
		}

		if (string.Equals(
			layout,
			WiderAndTwoStorySpec.Layout,
			StringComparison.OrdinalIgnoreCase))
		{
			return WiderAndTwoStorySpec;
		}

		// Unmatched or null layout names fall through to a vanilla spec, chosen by hull side.
		return hullSide == WiderShipSide.Right ? VanillaOnRightHullSpec : VanillaSpec;
	}

	/// <summary>
	/// The ladder column clamped so the scaled bay never sits past the hull wall.
	/// </summary>
	internal static float MountCentreX(float ladderX)
		=> Math.Max(ladderX, HullWallEdgeX + WallEdgeMargin + BayHalfWidth * MountScale);

	/// <summary>
	/// Centred at the height of a masked creature's swinging hand above the stand floor.
	/// </summary>
	internal static float MountCentreY(BatteryMountSpec spec)
		=> spec.StandFloorY
			+ MaskedSwingHandHeight
			+ 0.042f;

	internal static Vector3 SpotFromLadder(BatteryMountSpec spec, float ladderX)
		=> new(
			MountCentreX(ladderX),
			MountCentreY(spec),
			spec.FallbackFaceZ);

	/// <summary>
	/// The live ladder counts as matching the spec only within 0.03 on X.
	/// </summary>
	internal static bool LadderAgrees(BatteryMountSpec spec, float liveLadderX)
		=> Math.Abs(liveLadderX - spec.LadderX) <= LadderAgreementTolerance;

	/// <summary>
	/// Starts 6 units out along -Z so that a cast along ProbeDirection (+Z) crosses the wall from
	/// outside.
	/// </summary>
	internal static Vector3 ProbeOrigin(Vector3 spot)
		=> spot + (FallbackOutwardNormal * 6f);

	internal static Vector3 ProbeDirection => -FallbackOutwardNormal;

	/// <summary>
	/// The collider hit moved out along the outward normal by the skin outset.
	/// </summary>
	internal static Vector3 VisibleFace(
		Vector3 colliderHit,
		Vector3 outwardNormal,
		float skinOutset)
		=> colliderHit + (outwardNormal.normalized * skinOutset);

	/// <summary>
	/// Builds the socket-local pose: forward along the ship's up projected
	/// into the wall plane, up along the wall's width, and the position
	/// pushed out from the face by the scaled rear extent.
	/// </summary>
	internal static void ComputePose(
		Vector3 face,
		Vector3 outwardNormal,
		Vector3 shipUp,
		float rearExtent,
		float scale,
		out Vector3 localPosition,
		out Quaternion localRotation)
	{
		Vector3 outward = outwardNormal.normalized;
		Vector3 inward = -outward;
		// Removes the outward component of shipUp. If shipUp is parallel to the normal this is
		// zero, and normalized then yields the zero vector.
		Vector3 projectedUp = shipUp - outward * Vector3.Dot(shipUp, outward);
		Vector3 worldUp = projectedUp.normalized;
		// Perpendicular to both up and inward, so it lies in the wall plane along its width.
		Vector3 width = Vector3.Cross(worldUp, inward);
		// The ship's up becomes local forward and the wall width becomes local up.
		localRotation = Quaternion.LookRotation(worldUp, width);
		// With DefaultRearExtent and MountScale: 0.179 * 0.7 = 0.1253 out from the face.
		localPosition = face + (outward * (rearExtent * scale));
	}

	internal static Vector3 OutwardFromRootRotation(Quaternion rootRotation)
		=> rootRotation * Vector3.left;

	/// <summary>
	/// The root's forward axis, or its left axis when forward points mostly vertically.
	/// </summary>
	internal static Vector3 MountOutward(Quaternion rootRotation)
	{
		Vector3 forward = rootRotation * Vector3.forward;
		// 0.7071 is about cos 45°, so a forward axis within 45° of vertical falls back to the left
		// axis.
		return Math.Abs(forward.y) >= HullPoseForwardVerticalMin
			? OutwardFromRootRotation(rootRotation)
			: forward;
	}
}
