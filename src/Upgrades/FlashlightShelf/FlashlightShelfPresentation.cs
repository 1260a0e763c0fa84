/*
 * Loads a four-slot rack prefab from a sidecar asset bundle under the ship, snaps unheld basic
 * flashlights that sit within a socket's radius onto that socket, and lights each slot that holds
 * one. Ensure must succeed before the other methods do anything, because most of them return early
 * while IsReady is false. Startup observations keep saved items' positions in ship-local space so
 * they can still be matched to a socket after the ship has moved. Each matched item is settled at
 * once and again on a later frame. After any Fail, this instance never loads the rack again.
 */
using System.Collections.Generic;
using UnityEngine;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.FlashlightShelf
{
    internal sealed class FlashlightShelfPresentation
    {
        internal const string BundleFileName = "zenririx-ship-shelf.bundle";
        internal const string PrefabAddress = "assets/zenririx/shipsystems/shelf/flashlightshelf.prefab";

        /// <summary>
        /// Frame records the frame of creation, and CompleteStartupSettlements waits until a later
        /// frame before settling the item again.
        /// </summary>
        private readonly struct PendingSettlement
        {
            internal readonly GrabbableObject Item;
            internal readonly int Slot;
            internal readonly int Frame;
            internal PendingSettlement(GrabbableObject item, int slot)
            { Item = item; Slot = slot; Frame = Time.frameCount; }
        }
        private readonly struct StartupObservation
        {
            internal readonly GrabbableObject Item;
            internal readonly Transform ShipRoot;
            internal readonly Vector3 ShipPosition;
            internal readonly Vector3 FallStart;
            internal readonly bool HasSavedPosition;
            internal readonly Vector3 SavedShipPosition;
            internal StartupObservation(GrabbableObject item, Transform shipRoot)
            {
                Item = item;
                ShipRoot = shipRoot;
                // Stored relative to shipRoot so that _parent.TransformPoint recovers the world
                // point even if the ship has moved. TakeStartupObservation only accepts the entry
                // when _parent is that same root.
                ShipPosition = shipRoot.InverseTransformPoint(item.transform.position);
                FallStart = item.startFallingPosition;
                HasSavedPosition = item.scrapPersistedThroughRounds;
                // Worked example: with verticalOffset 0.1, the saved point lies 0.08 above the
                // item's current position. It is only recorded for items persisted through rounds.
                SavedShipPosition = HasSavedPosition
                    ? shipRoot.InverseTransformPoint(item.transform.position + Vector3.up *
                        (item.itemProperties.verticalOffset - 0.02f))
                    : Vector3.zero;
            }
        }

        private GameObject _rack;
        private Transform _parent;
        private ShipLayoutType _layout;
        /// <summary>
        /// Both arrays are indexed by slot and hold SlotCount entries. Ensure fills them and Remove
        /// clears them.
        /// </summary>
        private readonly Transform[] _sockets = new Transform[FlashlightShelfRules.SlotCount];
        private readonly Renderer[] _lights = new Renderer[FlashlightShelfRules.SlotCount];
        private readonly List<GrabbableObject> _candidates = new List<GrabbableObject>(8);
        private readonly List<PendingSettlement> _pendingSettlements = new List<PendingSettlement>(4);
        private readonly List<StartupObservation> _startupObservations = new List<StartupObservation>(4);
        /// <summary>
        /// Set only by Fail and never cleared in this class. Once it is set, Ensure returns false
        /// without touching the bundle.
        /// </summary>
        private bool _unavailable;

        internal bool IsReady => _rack != null;
        internal List<GrabbableObject> Candidates => _candidates;
        internal Transform Socket(int slot) => _sockets[slot];

        internal bool Ensure(Transform parent, ShipLayoutType layout, FlashlightShelfEffect effect)
        {
            // A call with the same parent and layout keeps the rack. A different parent or layout
            // tears it down and builds a new one.
            if (_rack != null && _parent == parent && _layout == layout) return true;
            Remove();
            if (parent == null || _unavailable) return false;
            if (!SidecarBundle.TryLoad(BundleFileName, out var bundle) || !SidecarBundle.TryInstantiate(
                bundle, PrefabAddress, parent, out _rack))
            {
                Fail("Rack sidecar unavailable; no shelf items will be spawned.");
                return false;
            }

            _parent = parent;
            _layout = layout;
            FlashlightShelfPose.Apply(_rack.transform, layout);
            for (var i = 0; i < _sockets.Length; i++)
            {
                // Transform.Find with a plain name searches only direct children, which is why the
                // slots and lights must sit directly under the rack.
                _sockets[i] = _rack.transform.Find($"Slot{i}");
                var light = _rack.transform.Find($"Light{i}");
                _lights[i] = light != null ? light.GetComponent<Renderer>() : null;
                if (_sockets[i] == null || _lights[i] == null)
                {
                    Fail("Rack requires direct Slot0..3 and Light0..3 children; shelf disabled for this session.");
                    SidecarBundle.Unload(BundleFileName);
                    return false;
                }
                // Every slot light starts off. Refresh turns on only the occupied ones.
                _lights[i].enabled = false;
            }
            // The ticker lives on the rack, so Remove's Destroy also ends the per-frame calls.
            _rack.AddComponent<FlashlightShelfPresentationTick>().Effect = effect;
            // Picks up flashlights that already exist in the scene when the rack appears.
            CollectCandidates();
            return true;
        }

        internal void CollectCandidates(Transform loadedShipRoot = null)
        {
            _candidates.Clear();
            // With a loadedShipRoot, the scan runs even without a rack. In that case
            // ObserveStartup still records observations while ObserveStarted returns early, so
            // those observations wait for a later rack.
            if (!IsReady && loadedShipRoot == null) return;
            var items = Object.FindObjectsOfType<GrabbableObject>();
            for (var i = 0; i < items.Length; i++)
            {
                if (loadedShipRoot != null && items[i].scrapPersistedThroughRounds)
                    ObserveStartup(items[i], loadedShipRoot);
                else
                    ObserveStarted(items[i]);
            }
        }

        internal void ObserveStartup(GrabbableObject item, Transform shipRoot)
        {
            if (!FlashlightShelfEffect.IsBasicFlashlight(item) || shipRoot == null) return;
            // The list is walked backwards so RemoveAt skips nothing. It drops destroyed or held
            // entries and any older entry for this item, keeping at most one entry per item.
            for (var i = _startupObservations.Count - 1; i >= 0; i--)
            {
                var observed = _startupObservations[i].Item;
                if (observed == null || observed.hasBeenHeld || observed == item)
                    _startupObservations.RemoveAt(i);
            }
            if (!item.hasBeenHeld && FlashlightShelfEffect.IsUnheld(item))
                _startupObservations.Add(new StartupObservation(item, shipRoot));
            ObserveStarted(item);
        }

        internal void ClearStartupObservations()
        {
            _startupObservations.Clear();
        }

        private bool TakeStartupObservation(GrabbableObject item,
            out StartupObservation observation)
        {
            observation = default;
            for (var i = _startupObservations.Count - 1; i >= 0; i--)
            {
                observation = _startupObservations[i];
                if (observation.Item != item) continue;
                _startupObservations.RemoveAt(i);
                // The entry is consumed whether or not it matches. It only counts if the ship root
                // is still _parent, the item was never held, and its fall start is unchanged since
                // it was observed.
                return observation.ShipRoot == _parent && !item.hasBeenHeld &&
                    item.startFallingPosition == observation.FallStart;
            }
            return false;
        }

        internal void ObserveStarted(GrabbableObject item)
        {
            if (!IsReady || !FlashlightShelfEffect.IsBasicFlashlight(item)) return;
            if (!_candidates.Contains(item)) _candidates.Add(item);
            var hasStartupObservation =
                TakeStartupObservation(item, out var startup);
            // Held flashlights still stay candidates for Refresh, but only unheld ones are placed
            // on a socket.
            if (!FlashlightShelfEffect.IsUnheld(item)) return;

            var shipPosition = hasStartupObservation ?
                _parent.TransformPoint(startup.ShipPosition) : Vector3.zero;
            var hasSavedPosition = hasStartupObservation && startup.HasSavedPosition;
            var savedShipPosition = hasSavedPosition ?
                _parent.TransformPoint(startup.SavedShipPosition) : Vector3.zero;
            // For each socket, up to three points are tried in turn: the live position, then the
            // observed ship-local point, then the saved point. The first socket within reach wins,
            // for example 0.05 away gives 0.0025 <= 0.0036.
            for (var i = 0; i < _sockets.Length; i++)
            {
                var distance = (item.transform.position - _sockets[i].position).sqrMagnitude;
                if (!FlashlightShelfRules.IsRackHeld(true, distance) &&
                    hasStartupObservation)
                {
                    distance = (shipPosition - _sockets[i].position).sqrMagnitude;
                }
                if (!FlashlightShelfRules.IsRackHeld(true, distance) &&
                    hasSavedPosition)
                {
                    distance = (savedShipPosition - _sockets[i].position).sqrMagnitude;
                }
                if (!FlashlightShelfRules.IsRackHeld(true, distance)) continue;
                SettleAtSocket(item, i);
                // The item is placed now and placed again on a later frame.
                QueueStartupSettlement(item, i);
                return;
            }
        }

        private void QueueStartupSettlement(GrabbableObject item, int slot)
        {
            if (item.hasBeenHeld) return;
            var settlement = new PendingSettlement(item, slot);
            // An existing entry for the same item is replaced, which also moves its frame forward.
            for (var i = 0; i < _pendingSettlements.Count; i++)
            {
                if (_pendingSettlements[i].Item == item)
                {
                    _pendingSettlements[i] = settlement;
                    return;
                }
            }
            _pendingSettlements.Add(settlement);
        }

        private void CompleteStartupSettlements()
        {
            for (var i = _pendingSettlements.Count - 1; i >= 0; i--)
            {
                var settlement = _pendingSettlements[i];
                var item = settlement.Item;
                // An entry is dropped if the item is gone, was ever held, is held now, or has left
                // the socket's radius.
                if (item == null || item.hasBeenHeld || !FlashlightShelfEffect.IsUnheld(item) ||
                    !FlashlightShelfRules.IsRackHeld(true, (item.transform.position -
                        _sockets[settlement.Slot].position).sqrMagnitude))
                {
                    _pendingSettlements.RemoveAt(i);
                    continue;
                }
                // Waits at least one frame after queueing. The entry stays in the list for a later
                // Tick.
                if (Time.frameCount <= settlement.Frame) continue;

                _pendingSettlements.RemoveAt(i);
                SettleAtSocket(item, settlement.Slot);
            }
        }

        internal void SettleAtSocket(GrabbableObject item, int slot)
        {
            if (!IsReady || !FlashlightShelfEffect.IsUnheld(item)) return;
            var socket = _sockets[slot];
            // The item is reparented with its world position kept, then moved onto the socket.
            if (item.transform.parent != _parent) item.transform.SetParent(_parent, true);
            item.transform.position = socket.position;
            item.transform.rotation = socket.rotation;
            // The fall start and floor target both become the socket spot, and the fall and
            // location flags are set as for an item resting in the ship room.
            item.startFallingPosition = item.transform.localPosition;
            item.targetFloorPosition = item.transform.localPosition;
            item.fallTime = 1f;
            item.hasHitGround = true;
            item.reachedFloorTarget = true;
            item.isInElevator = true;
            item.isInShipRoom = true;
            item.isInFactory = false;
        }

        internal void Tick()
        {
            if (!IsReady) return;
            // Settling runs before Refresh so that the lights reflect where the items end this
            // frame.
            CompleteStartupSettlements();
            Refresh();
        }

        internal void Refresh()
        {
            if (!IsReady) return;
            // Unity's overloaded null check also removes destroyed objects.
            for (var i = _candidates.Count - 1; i >= 0; i--)
                if (_candidates[i] == null) _candidates.RemoveAt(i);

            for (var slot = 0; slot < _sockets.Length; slot++)
            {
                var occupied = false;
                var socketPosition = _sockets[slot].position;
                for (var i = 0; i < _candidates.Count; i++)
                {
                    var item = _candidates[i];
                    // Items whose network object is missing or not spawned never light a slot.
                    if (item.NetworkObject == null || !item.NetworkObject.IsSpawned) continue;
                    if (FlashlightShelfRules.IsRackHeld(FlashlightShelfEffect.IsUnheld(item),
                        (item.transform.position - socketPosition).sqrMagnitude))
                    {
                        occupied = true;
                        break;
                    }
                }
                // The renderer is only written when its state changes.
                if (_lights[slot].enabled != occupied) _lights[slot].enabled = occupied;
            }
        }

        internal void Remove()
        {
            if (_rack != null)
            {
                // Deactivates the rack first because Destroy only takes effect at the end of the
                // frame.
                _rack.SetActive(false);
                Object.Destroy(_rack);
            }
            _rack = null;
            _parent = null;
            _candidates.Clear();
            // _startupObservations and _layout survive this call. Only ClearStartupObservations
            // empties the observations.
            _pendingSettlements.Clear();
            for (var i = 0; i < _sockets.Length; i++)
            {
                _sockets[i] = null;
                _lights[i] = null;
            }
        }

        private void Fail(string message)
        {
            // The flag is set before Remove, so a later Ensure cannot retry.
            _unavailable = true;
            Remove();
            ModuleLog.ShipSystems.LogWarning($"[ShipSystems.FlashlightShelf] {message}");
        }
    }

    internal sealed class FlashlightShelfPresentationTick : MonoBehaviour
    {
        internal FlashlightShelfEffect Effect;
        private void LateUpdate() => Effect?.RefreshPresentation();
    }
}
