/*
 * Moves a fuel item along a scripted path through a chute, then gives it back to normal play.
 * Begin records the item's enabled and grabbable flags, rigidbody settings and collider states,
 * then switches them off. LateUpdate sets the item's position each frame from
 * FuelChuteTransferMotion, working in chute-local space on unscaled time, and a rejected transfer
 * fires the eject callback once. Finish restores what Begin recorded and removes this component; a
 * timeout, a lost chute or OnDisable can trigger it.
 */
using System;
using UnityEngine;

namespace TelviVia.ShipSystems.Fuel;

internal sealed class FuelChuteTransfer : MonoBehaviour
{
    private GrabbableObject? _item;
    private Transform? _chute;
    /// <summary>
    /// _start and _end are chute-local points, while _lastSafe is the world position that Finish
    /// uses: the item's starting spot, or the chute's end point during a rejection.
    /// </summary>
    private Vector3 _start, _end, _lastSafe;
    private float _began;
    private Action? _onEject;
    private bool _ejectionPlayed;
    private bool _rejected;
    private bool _itemEnabled;
    private bool _grabbable;
    private bool _finished;
    private Rigidbody? _body;
    private bool _wasKinematic;
    private bool _hadCollisions;
    /// <summary>
    /// Kept in parallel: _colliderStates[i] is the enabled flag _colliders[i] had before Begin
    /// turned it off.
    /// </summary>
    private Collider[] _colliders = Array.Empty<Collider>();
    private bool[] _colliderStates = Array.Empty<bool>();

    internal bool InProgress => !_finished && _item != null;

    internal void Begin(GrabbableObject item, Transform chute, Vector3 end, bool rejected, Action? onEject = null)
    {
        _onEject = onEject;
        _ejectionPlayed = false;
        _item = item;
        _chute = chute;
        // Storing the start in chute space makes the whole path move with the chute.
        _start = chute.InverseTransformPoint(item.transform.position);
        _end = end;
        _lastSafe = item.transform.position;
        _rejected = rejected;
        _began = Time.unscaledTime;
        _itemEnabled = item.enabled;
        _grabbable = item.grabbable;
        _body = item.GetComponent<Rigidbody>();
        if (_body != null)
        {
            _wasKinematic = _body.isKinematic;
            _hadCollisions = _body.detectCollisions;
            _body.isKinematic = true;
            _body.detectCollisions = false;
        }
        _colliders = item.GetComponentsInChildren<Collider>(true);
        _colliderStates = new bool[_colliders.Length];
        for (var i = 0; i < _colliders.Length; i++)
        {
            _colliderStates[i] = _colliders[i].enabled;
            _colliders[i].enabled = false;
        }
        item.enabled = false;
        item.grabbable = false;
    }

    private void LateUpdate()
    {
        if (_finished || _item == null) return;
        if (_chute == null)
        {
            // With no chute there is no frame for the local path, so the item is released at its
            // last world position.
            Finish(_lastSafe);
            return;
        }
        var elapsed = Time.unscaledTime - _began;
        // The flag limits the callback to a single call, on the first frame at or after 0.94 s.
        if (_rejected && !_ejectionPlayed && elapsed >= FuelChuteTransferMotion.EjectAt)
        {
            _ejectionPlayed = true;
            _onEject?.Invoke();
        }
        var local = FuelChuteTransferMotion.Position(_start, _end, _rejected, elapsed);
        _item.transform.position = _chute.TransformPoint(local);
        if (_rejected) _lastSafe = _chute.TransformPoint(_end);
        // Accepted and rejected transfers both finish only after 1.67 + 1 = 2.67 s.
        if (Time.unscaledTime - _began > FuelChuteTransferMotion.RejectSeconds + 1f) Finish(_lastSafe);
    }

    internal static void Place(GrabbableObject item, Vector3 position)
    {
        if (item == null || item.isHeld || item.playerHeldBy != null) return;
        item.transform.position = position;
        // Sets the fall start and target to the new local position and marks the fall as finished,
        // so the fall state agrees with where the item was put.
        item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
        item.fallTime = 1f; item.hasHitGround = item.reachedFloorTarget = true;
    }

    internal void Finish(Vector3 position)
    {
        // LateUpdate and OnDisable can both reach this method, so the flag stops a second restore.
        if (_finished) return;
        _finished = true;
        if (_item != null)
        {
            Place(_item, position);
            _item.enabled = _itemEnabled;
            _item.grabbable = _grabbable;
            if (_body != null)
            {
                _body.isKinematic = _wasKinematic;
                _body.detectCollisions = _hadCollisions;
            }
            for (var i = 0; i < _colliders.Length; i++)
                if (_colliders[i] != null) _colliders[i].enabled = _colliderStates[i];
        }
        Destroy(this);
    }

    /// <summary>
    /// Covers a mid-transfer disable, so the item is not left frozen and ungrabbable.
    /// </summary>
    private void OnDisable() { if (!_finished && _item != null) Finish(_lastSafe); }
}

internal static class FuelChuteTransferMotion
{
    internal const float SinkSeconds = 0.24f;
    internal const float HoldSeconds = 0.7f;
    internal const float EjectAt = SinkSeconds + HoldSeconds;
    internal const float RiseSeconds = 0.18f;
    internal const float FlightSeconds = 0.55f;
    internal const float RejectSeconds = EjectAt + RiseSeconds + FlightSeconds;
    /// <summary>
    /// Sink and the apex below are chute-local points, not offsets from the start.
    /// </summary>
    internal static readonly Vector3 Sink = new(0f, -0.68f, 0f);
    internal static Vector3 Position(Vector3 start, Vector3 end, bool rejected, float elapsed)
    {
        // SmoothStep clamps its input, so an accepted item eases to the end in 0.24 s and then
        // stays there.
        if (!rejected) return Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, elapsed / SinkSeconds));
        if (elapsed < SinkSeconds) return Vector3.Lerp(start, Sink, Mathf.SmoothStep(0f, 1f, elapsed / SinkSeconds));
        if (elapsed < EjectAt) return Sink;
        var apex = new Vector3(0f, 0.8f, 0f);
        if (elapsed < EjectAt + RiseSeconds)
            return Vector3.Lerp(Sink, apex, Mathf.Clamp01((elapsed - EjectAt) / RiseSeconds));
        // Example: at elapsed 1.395, fly is (1.395 - 1.12) / 0.55 = 0.5, halfway from apex to end,
        // with the full 0.45 lift. At fly 0 and at fly 1 the lift is zero.
        var fly = Mathf.Clamp01((elapsed - EjectAt - RiseSeconds) / FlightSeconds);
        return Vector3.Lerp(apex, end, fly) + Vector3.up * (Mathf.Sin(fly * Mathf.PI) * 0.45f);
    }
}
