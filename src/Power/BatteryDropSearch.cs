/*
 * Resolve takes precomputed downward ray hits stored lateral-major (5 offsets × 35 distances) and
 * a probe that answers box-overlap and ground-height queries. It tries the OnBack pose over the
 * whole grid, then the Upright pose, and returns the first hit that passes every test. Each
 * rejection reason is counted. If nothing passes, it takes a fixed subset of the hits and hands
 * them to BatteryExteriorPlacement to pick a fallback ground point. The class keeps no state
 * beyond its constant tables.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Searches a grid of downward ray hits beyond the socket for a landing pose that is
/// outside the room, on flat enough ground, unobstructed, supported at its corners and
/// reachable along the drop path. When no pose is clear, a legacy drop point is used.
/// </summary>
internal static class BatteryDropSearch
{
    /// <summary>
    /// Distance index 0 lies 0.9 beyond the socket and index 34 lies 0.9 + 34 × 0.05 = 2.6. Rays
    /// start 0.6 above that point, giving 175 candidates in all.
    /// </summary>
    internal const float RayLift = 0.6f;
    internal const float RayLength = 8f;
    internal const float MinDistance = 0.9f;
    internal const float DistanceStep = 0.05f;
    internal const int DistanceCount = 35;
    internal const int LateralCount = 5;
    internal const int CandidateCount = DistanceCount * LateralCount;
    /// <summary>
    /// The legacy subset uses laterals 0..2 (offsets 0, -0.45, 0.45) at three distances, which is 9
    /// points. Any legacyBuffer must hold at least 9 entries.
    /// </summary>
    internal const int LegacyLateralCount = 3;
    internal const int LegacyCandidateCount = LegacyLateralCount * 3;
    /// <summary>
    /// Ground whose normal has y below 0.65 (a slope steeper than about 49 degrees) is rejected.
    /// </summary>
    internal const float MinGroundNormalY = 0.65f;
    internal const float GroundClearance = 0.015f;
    internal const float BoxSkin = 0.02f;
    internal const float SupportInset = 0.05f;
    internal const float SupportTolerance = 0.1f;
    private const float SupportProbeLift = 0.25f;

    private static readonly float[] LateralOffsets = { 0f, -0.45f, 0.45f, -0.9f, 0.9f };
    /// <summary>
    /// These distance indices correspond to 1.1, 1.6 and 2.2 beyond the socket.
    /// </summary>
    private static readonly int[] LegacyDistanceIndices = { 4, 14, 26 };
    /// <summary>
    /// Only interior points of the fall are sampled. The end pose is tested separately in Resolve.
    /// </summary>
    private static readonly float[] PathSampleTimes = { 0.25f, 0.5f, 0.75f };
    private static readonly Quaternion OnBackTurn = Quaternion.Euler(0f, 90f, 0f);

    /// <summary>
    /// For example, lateral 2 with distance 3 gives index 2 × 35 + 3 = 73.
    /// </summary>
    internal static int CandidateIndex(int lateral, int distance)
        => lateral * DistanceCount + distance;

    internal static Vector3 RayOrigin(Vector3 socket, Vector3 outward, int lateral, int distance)
    {
        // This is the horizontal perpendicular of outward. For outward (0,0,1) it is (-1,0,0), and
        // the lateral offsets are applied along it.
        Vector3 right = new(-outward.z, 0f, outward.x);
        return socket + outward * (MinDistance + distance * DistanceStep)
            + right * LateralOffsets[lateral] + Vector3.up * RayLift;
    }

    /// <summary>
    /// The 90 degree turn is post-multiplied, so it rotates about the mounted rotation's own Y
    /// axis.
    /// </summary>
    internal static Quaternion PoseRotation(BatteryDropPose pose, Quaternion mounted)
        => pose != BatteryDropPose.OnBack ? mounted : mounted * OnBackTurn;

    internal static Vector3 LandedEnd(Bounds localBounds, Vector3 scale, Quaternion rotation, Vector3 ground)
    {
        Vector3 e = ScaledExtents(localBounds, scale);
        // Sums each local axis's vertical share of its extent to get the world-space half height
        // of the rotated box. With no rotation this is just e.y.
        float projectedHalfHeight = Mathf.Abs((rotation * Vector3.right).y) * e.x
            + Mathf.Abs((rotation * Vector3.up).y) * e.y
            + Mathf.Abs((rotation * Vector3.forward).y) * e.z;
        // Subtracts the rotated centre offset so the box bottom, not the pivot, sits
        // GroundClearance above ground. For example, extent y 0.2, centre y 0.1 and ground 0 give
        // a pivot at 0.115 and a bottom at 0.015.
        float projectedCenterHeight = (rotation * Vector3.Scale(localBounds.center, scale)).y;
        return new Vector3(ground.x,
            ground.y + GroundClearance + projectedHalfHeight - projectedCenterHeight,
            ground.z);
    }

    internal static void BoxAt(Bounds localBounds, Vector3 scale, Vector3 position,
        Quaternion rotation, out Vector3 centre, out Vector3 halfExtents)
    {
        // The rotated, scaled bounds centre places the box on the actual geometry rather than the
        // pivot.
        centre = position + rotation * Vector3.Scale(localBounds.center, scale);
        Vector3 e = ScaledExtents(localBounds, scale);
        // Shrinking by 0.02 per side, floored at zero, lifts the test box's bottom to 0.035 above
        // ground. The landing surface itself therefore never counts as an overlap.
        halfExtents = new Vector3(
            Mathf.Max(0f, e.x - BoxSkin),
            Mathf.Max(0f, e.y - BoxSkin),
            Mathf.Max(0f, e.z - BoxSkin));
    }

    internal static Vector3 SupportProbeOrigin(Bounds localBounds, Vector3 scale, Vector3 end,
        Quaternion rotation, float groundY, int corner)
    {
        Vector3 e = ScaledExtents(localBounds, scale);
        Vector3 r = rotation * Vector3.right;
        Vector3 u = rotation * Vector3.up;
        Vector3 f = rotation * Vector3.forward;
        float xy = Mathf.Abs(r.y);
        float yy = Mathf.Abs(u.y);
        float zy = Mathf.Abs(f.y);

        // Choose the bottom across the two axes that most nearly span the floor.
        Vector3 a;
        float aa;
        Vector3 b;
        float bb;
        // The local axis with the largest vertical component points most nearly up or down. The
        // other two axes span the resting bottom. Ties prefer x, then y.
        if (xy >= yy && xy >= zy)
        {
            a = u;
            aa = e.y;
            b = f;
            bb = e.z;
        }
        else if (yy >= zy)
        {
            a = r;
            aa = e.x;
            b = f;
            bb = e.z;
        }
        else
        {
            a = r;
            aa = e.x;
            b = u;
            bb = e.y;
        }
        // Bit 0 of corner picks the sign along the first bottom axis and bit 1 the sign along the
        // second. Corners 0..3 therefore cover all four corners, each inset by 0.05.
        float ap = Mathf.Max(0f, aa - SupportInset) * ((corner & 1) == 0 ? -1f : 1f);
        float bp = Mathf.Max(0f, bb - SupportInset) * ((corner & 2) == 0 ? -1f : 1f);
        Vector3 origin = end + rotation * Vector3.Scale(localBounds.center, scale) + a * ap + b * bp;
        // The origin is reset to 0.25 above the landing hit regardless of the box's own height.
        origin.y = groundY + SupportProbeLift;
        return origin;
    }

    internal static BatteryDropResult Resolve<TProbe>(
        ref TProbe probe,
        BatteryDropCandidate[] candidates,
        Bounds localBounds,
        Vector3 scale,
        Vector3 start,
        Quaternion mounted,
        bool hasRoom,
        Bounds room,
        Vector3 socketGround,
        Vector3 outward,
        Vector3[] legacyBuffer) where TProbe : IBatteryDropProbe
    {
        var result = new BatteryDropResult();
        // Only hits are counted. The candidates array must have at least 175 entries.
        for (int i = 0; i < CandidateCount; i++)
            if (candidates[i].Hit) result.Candidates++;

        // Every OnBack placement is tried before any Upright one, so a far OnBack landing beats a
        // near Upright one.
        for (int p = 0; p < 2; p++)
        {
            BatteryDropPose pose = p == 0 ? BatteryDropPose.OnBack : BatteryDropPose.Upright;
            Quaternion rotation = PoseRotation(pose, mounted);
            // The centre column is scanned near to far first, then the -0.45 column, and so on.
            for (int lateral = 0; lateral < LateralCount; lateral++)
            for (int distance = 0; distance < DistanceCount; distance++)
            {
                BatteryDropCandidate hit = candidates[CandidateIndex(lateral, distance)];
                if (!hit.Hit) continue;
                // The footprint test ignores height and uses a 0.5 margin.
                if (hasRoom && BatteryExteriorPlacement.IsInsideFootprint(room, hit.Point, 0.5f))
                {
                    result.RejectedRoom++;
                    continue;
                }
                // Steep ground shares the RejectedSupport counter with unsupported corners.
                if (hit.Normal.y < MinGroundNormalY)
                {
                    result.RejectedSupport++;
                    continue;
                }

                Vector3 end = LandedEnd(localBounds, scale, rotation, hit.Point);
                BoxAt(localBounds, scale, end, rotation, out Vector3 boxCentre, out Vector3 boxHalf);
                // Counters accumulate across both poses, so a hit rejected in each pose is counted
                // twice.
                if (probe.Overlaps(boxCentre, boxHalf, rotation))
                {
                    result.RejectedBlocked++;
                    continue;
                }
                if (!IsSupported(ref probe, localBounds, scale, end, rotation, hit.Point.y))
                {
                    result.RejectedSupport++;
                    continue;
                }
                if (IsPathBlocked(ref probe, localBounds, scale, start, mounted, end, rotation))
                {
                    result.RejectedPath++;
                    continue;
                }

                result.Pose = pose;
                result.Clear = true;
                result.Ground = hit.Point;
                result.End = end;
                result.Rotation = rotation;
                return result;
            }
        }

        // The fallback always uses the Upright rotation and sets Clear to false. No overlap,
        // support or path test is made here.
        int legacyCount = CopyLegacyHits(candidates, legacyBuffer);
        result.Pose = BatteryDropPose.Fallback;
        result.Clear = false;
        result.Ground = LegacyGround(legacyBuffer, legacyCount, hasRoom, room, socketGround, outward);
        result.Rotation = PoseRotation(BatteryDropPose.Upright, mounted);
        result.End = LandedEnd(localBounds, scale, result.Rotation, result.Ground);
        return result;
    }

    /// <summary>
    /// Copies in distance-major order (near row first, laterals 0..2 within each row), skipping
    /// misses. Returns how many were written.
    /// </summary>
    internal static int CopyLegacyHits(BatteryDropCandidate[] candidates, Vector3[] destination)
    {
        int count = 0;
        for (int d = 0; d < LegacyDistanceIndices.Length; d++)
        for (int lateral = 0; lateral < LegacyLateralCount; lateral++)
        {
            BatteryDropCandidate hit = candidates[CandidateIndex(lateral, LegacyDistanceIndices[d])];
            if (hit.Hit) destination[count++] = hit.Point;
        }
        return count;
    }

    /// <summary>
    /// Last-resort ground point, used only when no clear pose exists.
    /// </summary>
    internal static Vector3 LegacyGround(
        Vector3[] hits, int count, bool hasRoom, Bounds room, Vector3 socketGround, Vector3 outward)
    {
        // Computed fallback points use the height of the first legacy hit when there is one.
        if (count > 0) socketGround.y = hits[0].y;
        if (!hasRoom)
        {
            // Without a room this is the first legacy hit or, with none, a point 0.15 + 0.95 = 1.1
            // out from the socket.
            return count > 0
                ? hits[0]
                : socketGround + outward * (BatteryExteriorPlacement.StandRoomMargin + 0.95f);
        }
        // ChooseDropPoint returns the first hit outside the footprint. If every hit is inside, it
        // pushes out past the footprint's exit face.
        return BatteryExteriorPlacement.ChooseDropPoint(hits, count, room, socketGround, outward);
    }

    private static bool IsSupported<TProbe>(ref TProbe probe, Bounds localBounds, Vector3 scale,
        Vector3 end, Quaternion rotation, float groundY) where TProbe : IBatteryDropProbe
    {
        // All four corners must find ground no higher than 0.1 above the landing hit. One missing
        // or raised corner fails the pose.
        for (int corner = 0; corner < 4; corner++)
        {
            Vector3 origin = SupportProbeOrigin(localBounds, scale, end, rotation, groundY, corner);
            // The probe is given a reach of 0.35 (the 0.25 lift plus the 0.1 tolerance).
            if (!probe.TryGroundHeight(origin, SupportProbeLift + SupportTolerance,
                out float supportY) || supportY > groundY + SupportTolerance)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsPathBlocked<TProbe>(ref TProbe probe, Bounds localBounds, Vector3 scale,
        Vector3 start, Quaternion from, Vector3 end, Quaternion to) where TProbe : IBatteryDropProbe
    {
        for (int i = 0; i < PathSampleTimes.Length; i++)
        {
            // Sampling through Evaluate checks the same accelerating arc that BatteryDropMotion
            // will animate.
            BatteryDropMotion.Evaluate(start, from, end, to, PathSampleTimes[i],
                out Vector3 position, out Quaternion rotation);
            BoxAt(localBounds, scale, position, rotation, out Vector3 centre, out Vector3 half);
            if (probe.Overlaps(centre, half, rotation)) return true;
        }
        return false;
    }

    private static Vector3 ScaledExtents(Bounds localBounds, Vector3 scale)
    {
        // Signed parent scale mirrors geometry, so the physical half-extent is its magnitude.
        Vector3 extents = localBounds.extents;
        // For example, scale (-1, 2, 1) with extents of 0.5 gives (0.5, 1, 0.5).
        return new Vector3(Mathf.Abs(extents.x * scale.x),
            Mathf.Abs(extents.y * scale.y),
            Mathf.Abs(extents.z * scale.z));
    }
}
