/*
 * Searches for a point where a predator can stand and reach the battery socket, spreading the
 * raycasts over frames. Begin resets the counters and fixes the socket, the outward direction and
 * a front target from the room bounds. Each Advance then casts up to a budget of downward probes
 * and keeps nav-mesh points that pass the slope, storey and reach tests. Once every probe is
 * spent, BatteryExteriorPlacement.TryChooseStand picks Stand from the kept candidates, Pending
 * clears and Found records the outcome. Stats carries per-reason counters for diagnostics.
 */
using System;
using BepInEx.Logging;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TelviVia.ShipSystems.Power;

// Where a predator stands to open the battery: on ground the nav mapped, on the same storey as the floor
// the probe hit, and within reach of the socket. The search runs a few probes a frame, so the stand is
// chosen over several frames.
internal sealed class BatterySabotagePosition
{
    /// <summary>
    /// There are 17 probes in total (the front target plus 16 ring points). Example: with a budget
    /// of 6 and no buffer regrowth, the calls cast 6, 6 and 5 probes, and the third call chooses
    /// the stand.
    /// </summary>
    internal const int ProbesPerFrame = 6;

    private Transform _battery;
    /// <summary>
    /// Holds the last logged battery and stand so the choice log repeats only for a new battery or
    /// a stand moved more than 0.25 units (0.0625 squared).
    /// </summary>
    private Transform _loggedBattery;
    private Vector3 _lastLoggedStand;
    private Vector3 _socket;
    private Vector3 _outward;
    private Vector3 _frontTarget;
    private Bounds _room;
    private float _frontDistance;
    private int _mask;
    private int _probe;
    private int _candidateCount;
    private int _probesCast;
    private int _floorHitsAcceptedByNormal;
    private int _navMeshSampleMisses;
    private int _storeyRejects;
    private int _reachRejects;
    /// <summary>
    /// Both buffers start at 32 entries, double on demand and are reused across searches.
    /// </summary>
    private RaycastHit[] _floorHits = new RaycastHit[32];
    private Vector3[] _candidates = new Vector3[32];

    // --- Search state: the pending flag and Advance ---

    // `Pending` is the running flag; the rest resets on a new search.
    internal bool Pending { get; private set; }
    internal bool Found { get; private set; }
    /// <summary>
    /// Set to a fallback in Begin and overwritten by the final choice even when that choice fails,
    /// so read it only together with Found once Pending is false.
    /// </summary>
    internal Vector3 Stand { get; private set; }
    internal ProbeStats Stats { get; private set; }

    internal void Reset()
    {
        Pending = false;
        Found = false;
        // Stand, the buffers and the counters are left alone here; Begin resets the counters.
        Stats = default;
    }

    internal void Begin(Transform battery, Vector3 socket, Vector3 fallbackOutward,
        float socketToBayFront, bool hasRoomBounds, Bounds room)
    {
        Reset();
        // Fallback stand 1.1 units below the socket. It stays in place when the search cannot
        // start.
        Stand = socket - Vector3.up * 1.1f;

        if (!hasRoomBounds)
        {
            // Without the room's bounds there is no outward side to read: the search does not start,
            // and Found stays false.
            return;
        }

        _battery = battery;
        _socket = socket;
        _room = room;
        _outward = BatteryExteriorPlacement.OutwardDirection(room, socket, fallbackOutward);
        _frontDistance = BatteryExteriorPlacement.FrontStandDistance(room, socket, _outward, socketToBayFront);
        _frontTarget = socket + _outward * _frontDistance;
        _candidateCount = 0;
        _probesCast = 0;
        _floorHitsAcceptedByNormal = 0;
        _navMeshSampleMisses = 0;
        _storeyRejects = 0;
        _reachRejects = 0;
        // Falls back to a fixed mask when no StartOfRound instance exists.
        _mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : -5;
        // -1 makes the first probe land on the front target before the ring probes start.
        _probe = -1;
        Pending = true;
    }

    // Runs up to probeBudget probes, then returns. The call that spends the last probe chooses the stand.
    internal void Advance(int probeBudget = ProbesPerFrame)
    {
        if (!Pending)
            return;

        const int BaseProbes = 16;
        var spent = 0;

        while (Pending && _probe < BaseProbes && spent < probeBudget)
        {
            // Example: probe -1 starts at the front target, probes 0 to 7 form a ring at 0.8 units
            // in 45-degree steps, and probes 8 to 15 form a ring at 1.4 units. Probe 10 is at 90
            // degrees and 1.4 units. Each origin is lifted 0.25 units and cast 3 units down.
            var origin = (_probe < 0
                ? _frontTarget
                : _socket + Quaternion.Euler(0f, _probe % 8 * 45f, 0f) * _outward * (0.8f + _probe / 8 * 0.6f))
                + Vector3.up * 0.25f;

            spent++;
            _probesCast++;
            var hitCount = Physics.RaycastNonAlloc(origin, Vector3.down, _floorHits, 3f,
                _mask, QueryTriggerInteraction.Ignore);

            // A full buffer may have dropped hits: grow it and cast the same probe again.
            if (hitCount == _floorHits.Length)
            {
                // _probe is not advanced, so the same origin is cast again. The failed cast still
                // counts against this call's budget.
                Array.Resize(ref _floorHits, _floorHits.Length * 2);
                continue;
            }

            _probe++;
            for (var i = 0; i < hitCount; i++)
            {
                var hit = _floorHits[i];
                // Rejects surfaces whose normal leans more than about 49 degrees from vertical.
                if (hit.normal.y < 0.65f)
                    continue;
                _floorHitsAcceptedByNormal++;

                // Skips hits on the battery's own colliders.
                if (hit.transform.IsChildOf(_battery))
                    continue;

                if (!NavMesh.SamplePosition(hit.point, out var onMesh, 0.6f, NavMesh.AllAreas))
                {
                    _navMeshSampleMisses++;
                    continue;
                }

                var storeyGap = Mathf.Abs(onMesh.position.y - hit.point.y);
                // A nav point more than 0.35 units above or below the hit is taken to be a
                // different storey.
                if (storeyGap > 0.35f)
                {
                    _storeyRejects++;
                    continue;
                }

                var reach = onMesh.position + Vector3.up * 1.35f;
                // Example: a nav point 1 unit below and 2 units out from the socket puts the reach
                // point 0.35 below the socket, about 2.03 away, which is within 2.4.
                if (Vector3.Distance(reach, _socket) > 2.4f)
                {
                    _reachRejects++;
                    continue;
                }

                if (_candidateCount == _candidates.Length)
                    Array.Resize(ref _candidates, _candidates.Length * 2);
                _candidates[_candidateCount++] = onMesh.position;
            }
        }

        Stats = new ProbeStats(_probesCast, _floorHitsAcceptedByNormal,
            _navMeshSampleMisses, _storeyRejects, _reachRejects, _candidateCount, 0, _outward);

        // The stand is chosen only by the call whose loop drives _probe to 16.
        if (!Pending || _probe < BaseProbes)
            return;

        Pending = false;

        var found = BatteryExteriorPlacement.TryChooseStand(_candidates, _candidateCount, _room,
            _frontTarget, out var chosen, out var rejectedInsideShip);
        Stand = chosen;
        Stats = new ProbeStats(_probesCast, _floorHitsAcceptedByNormal,
            _navMeshSampleMisses, _storeyRejects, _reachRejects, _candidateCount,
            rejectedInsideShip, _outward);
        Found = found;

        if (found && (_loggedBattery != _battery
            || (chosen - _lastLoggedStand).sqrMagnitude > 0.0625f))
        {
            _loggedBattery = _battery;
            _lastLoggedStand = chosen;
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.BatterySabotage] Sabotage stand chosen: stand={chosen}, " +
                $"insideShipRoom={BatteryExteriorPlacement.IsInsideShipRoom(_room, chosen, BatteryExteriorPlacement.StandRoomMargin)}, " +
                $"outward={_outward}, candidates={_candidateCount}, " +
                $"rejectedInsideShip={rejectedInsideShip}, front={_frontDistance:0.000}, " +
                $"fromFront={Mathf.Sqrt(BatteryExteriorPlacement.HorizontalDistanceSquared(chosen, _frontTarget)):0.000}.");
        }
    }

    /// <summary>
    /// A snapshot of the search counters. RejectedInsideShip stays zero until the final choice
    /// fills it.
    /// </summary>
    internal readonly struct ProbeStats
    {
        internal readonly int ProbesCast;
        internal readonly int FloorHitsAcceptedByNormal;
        internal readonly int NavMeshSampleMisses;
        internal readonly int StoreyRejects;
        internal readonly int ReachRejects;
        internal readonly int CandidatesKept;
        internal readonly int RejectedInsideShip;
        internal readonly Vector3 Outward;

        internal ProbeStats(int probesCast, int floorHitsAcceptedByNormal, int navMeshSampleMisses,
            int storeyRejects, int reachRejects, int candidatesKept, int rejectedInsideShip,
            Vector3 outward)
        {
            ProbesCast = probesCast;
            FloorHitsAcceptedByNormal = floorHitsAcceptedByNormal;
            NavMeshSampleMisses = navMeshSampleMisses;
            StoreyRejects = storeyRejects;
            ReachRejects = reachRejects;
            CandidatesKept = candidatesKept;
            RejectedInsideShip = rejectedInsideShip;
            Outward = outward;
        }
    }
}
