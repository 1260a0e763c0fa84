/*
 * Keeps one basic flashlight bound to each rack socket on the host. It first binds flashlights
 * already resting at sockets, then the nearest free ones in the ship, and spawns new ones only
 * when refill is on or the shelf was just bought. FlashlightShelfPatches drives the effect from
 * game lifecycle hooks: round start opens a startup window, item load collects candidates,
 * ship-ready replaces lost flashlights, and Apply switches the upgrade on or off. Session state is
 * keyed to the current StartOfRound and ship root, and EnsureSession resets everything when either
 * changes. Turning the upgrade off despawns bound rack flashlights and remembers each one's
 * charge, so RestoreRemovedSlots can respawn them with the same battery when it comes back on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.FlashlightShelf;

internal sealed class FlashlightShelfEffect : IRefitEffect
{
    public ShipUpgradeId Id => ShipUpgradeId.FlashlightShelf;

    /// <summary>
    /// Network reference to the flashlight bound to each socket. It is meaningful only where the
    /// matching _bound entry is true, because a default reference is not a binding.
    /// </summary>
    private readonly NetworkObjectReference[] _slots = new NetworkObjectReference[FlashlightShelfRules.SlotCount];
    private readonly bool[] _bound = new bool[FlashlightShelfRules.SlotCount];
    /// <summary>
    /// _restore marks slots whose flashlight RemoveRackItems despawned, and _restoreCharge holds
    /// that battery as a 0-100 percentage for the respawn.
    /// </summary>
    private readonly bool[] _restore = new bool[FlashlightShelfRules.SlotCount];
    private readonly int[] _restoreCharge = new int[FlashlightShelfRules.SlotCount];
    private readonly FlashlightShelfPresentation _presentation = new();

    private StartOfRound? _round;
    private Transform? _shipRoot;
    /// <summary>
    /// Item definition named "Flashlight". TrySpawnSlot looks it up on first use, and ResetSession
    /// clears it.
    /// </summary>
    private Item? _basicItem;
    private bool _hostContext;
    private bool _enabled;
    /// <summary>
    /// True between the prefix and the postfix or finalizer of StartOfRound.Start. An activation
    /// inside this window counts as loading an owned shelf, not as a fresh purchase.
    /// </summary>
    private bool _startupInProgress;
    private bool _itemsLoaded;
    private bool _activated;
    /// <summary>
    /// Set once per activation, so InitializeSlots does its binding and spawning pass only at the
    /// first chance it gets.
    /// </summary>
    private bool _initialPending;
    /// <summary>
    /// True for an activation after items loaded and outside startup. It lets InitializeSlots fill
    /// empty slots even when host refill is off.
    /// </summary>
    private bool _freshPurchase;
    private bool _disposed;

    /// <summary>
    /// Points the Harmony hooks at this instance and registers Dispose with the bootstrap, so
    /// teardown unpatches and clears state.
    /// </summary>
    internal FlashlightShelfEffect()
    {
        FlashlightShelfPatches.Install(this);
        TelviVia.Bootstrap.ShipLayoutBootstrap.Registrations.Add(
            "flashlight shelf",
            Dispose);
    }

    /// <summary>
    /// Clients still build and refresh the presentation. Slot binding and spawning happen only on
    /// the host, and only once items have loaded.
    /// </summary>
    public void Apply(int level, RefitEffectContext context)
    {
        if (_disposed)
        {
            return;
        }

        EnsureSession(StartOfRound.Instance, context.ShipRoot);
        _hostContext = context.IsHost;
        // Any failed condition takes the teardown path: level 0, host-disabled, no session or no
        // ship root. RemoveRackItems must run before _enabled is cleared, because it does nothing
        // while disabled.
        bool wanted = level > 0
            && context.HostEnabled
            && InSession()
            && _shipRoot != null;
        if (!wanted)
        {
            RemoveRackItems();
            _enabled = false;
            _presentation.Remove();
            return;
        }

        _enabled = true;
        // Latches the first enable, so a repeated Apply does not restage the initial pass.
        // Example: Apply during startup leaves _freshPurchase false, while Apply after load and
        // outside startup sets it true.
        if (!_activated)
        {
            _activated = true;
            _initialPending = true;
            _freshPurchase = _itemsLoaded && !_startupInProgress;
        }

        // If the rack cannot be built yet, slot work waits for a later Apply, OnItemsLoaded or
        // OnShipReady.
        if (!_presentation.Ensure(_shipRoot!, context.LayoutType, this))
        {
            return;
        }

        if (IsHost() && _itemsLoaded)
        {
            InitializeSlots();
            RestoreRemovedSlots();
        }

        _presentation.Refresh();
    }

    /// <summary>
    /// Runs before StartOfRound.Start. EnsureSession keeps the session when the round and root
    /// match, and then the startup window opens.
    /// </summary>
    internal void OnRoundStarting(StartOfRound round)
    {
        if (_disposed || round == null || round != StartOfRound.Instance)
        {
            return;
        }

        EnsureSession(round, round.elevatorTransform);
        _startupInProgress = true;
    }

    /// <summary>
    /// Both the postfix and the finalizer call this, so the window closes even if Start throws. A
    /// round other than the tracked one is ignored.
    /// </summary>
    internal void OnRoundStarted(StartOfRound round)
    {
        if (round == _round)
        {
            _startupInProgress = false;
        }
    }

    /// <summary>
    /// Candidates are collected only once per session. Later calls just retry the host slot pass.
    /// </summary>
    internal void OnItemsLoaded(StartOfRound round)
    {
        if (_disposed || round == null || round != StartOfRound.Instance)
        {
            return;
        }

        EnsureSession(round, round.elevatorTransform);
        if (!_itemsLoaded)
        {
            _itemsLoaded = true;
            _presentation.CollectCandidates(round.elevatorTransform);
        }

        if (_enabled && IsHost() && _presentation.IsReady)
        {
            InitializeSlots();
            RestoreRemovedSlots();
        }
    }

    /// <summary>
    /// When the ship is ready, the host rechecks every slot. FlashlightShelfRules.ShouldReplace
    /// decides from whether an item exists, whether someone holds it and whether it is inside the
    /// ship bounds, and a refilled slot gets a full charge.
    /// </summary>
    internal void OnShipReady(StartOfRound round)
    {
        if (_disposed || round != _round || !_enabled || !_itemsLoaded || !IsHost()
            || !_presentation.IsReady)
        {
            return;
        }

        InitializeSlots();
        RestoreRemovedSlots();
        if (!FlashlightShelfConfig.HostRefillEnabled)
        {
            return;
        }

        for (int slot = 0; slot < _slots.Length; slot++)
        {
            GrabbableObject? item = ResolveSlot(slot);
            bool heldByPlayer = item != null && !IsUnheld(item);
            if (!FlashlightShelfRules.ShouldReplace(item != null, heldByPlayer, IsInsideShip(item)))
            {
                continue;
            }

            // A missing item goes straight to respawn. An existing one is respawned only after its
            // despawn succeeds, so a failed despawn never leaves two flashlights for one slot.
            if (item == null || TryDespawn(item))
            {
                ClearSlot(slot);
                TrySpawnSlot(slot, 100);
            }
        }
    }

    /// <summary>
    /// Passes each basic flashlight that starts up to the presentation's startup observation.
    /// elevatorTransform is checked first because it becomes the session root.
    /// </summary>
    internal void OnItemStarted(GrabbableObject item)
    {
        if (_disposed || !InSession() || !IsBasicFlashlight(item))
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        if (round.elevatorTransform == null)
        {
            return;
        }

        EnsureSession(round, round.elevatorTransform);
        _presentation.ObserveStartup(item, round.elevatorTransform);
    }

    /// <summary>
    /// Per-tick entry point. If the network session or round has gone away while enabled, the whole
    /// session is reset instead of ticking.
    /// </summary>
    internal void RefreshPresentation()
    {
        if (_disposed || !_enabled)
        {
            return;
        }

        if (!InSession() || _round != StartOfRound.Instance || _shipRoot == null)
        {
            ResetSession();
            return;
        }

        _presentation.Tick();
    }

    /// <summary>
    /// Host only. Despawns the rack flashlights, then drops ownership, which also clears the
    /// restore flags so nothing comes back after a firing.
    /// </summary>
    internal void OnCrewFired()
    {
        if (!IsHost())
        {
            return;
        }

        RemoveRackItems();
        ClearOwnership();
    }

    /// <summary>
    /// Despawning must come first: RemoveRackItems needs _enabled, _hostContext and _round, and the
    /// steps after it clear those.
    /// </summary>
    internal void ResetSession()
    {
        RemoveRackItems();
        ClearOwnership();
        _basicItem = null;
        _itemsLoaded = false;
        _startupInProgress = false;
        _hostContext = false;
        _shipRoot = null;
        _round = null;
    }

    /// <summary>
    /// A changed round or root resets everything. The startup flag survives only when the round is
    /// the same and just the root changed. Example: OnRoundStarting set it, then OnItemsLoaded
    /// arrives with a different elevatorTransform.
    /// </summary>
    private void EnsureSession(StartOfRound? round, Transform? root)
    {
        if (_round == round && _shipRoot == root)
        {
            return;
        }

        bool startupContinues = round != null
            && _round == round
            && _startupInProgress;
        ResetSession();

        _round = round;
        _shipRoot = root;
        _startupInProgress = startupContinues;
    }

    private void ClearOwnership()
    {
        _enabled = false;
        _activated = false;
        _initialPending = false;
        _freshPurchase = false;
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            ClearSlot(slot);
            _restore[slot] = false;
            _restoreCharge[slot] = 0;
        }

        // Leaving the host context must not keep a staged rack or leave a
        // stale local presentation marker behind.
        _presentation.Remove();
        _presentation.ClearStartupObservations();
    }

    private static bool InSession()
    {
        NetworkManager? manager = NetworkManager.Singleton;
        return StartOfRound.Instance != null && manager != null && manager.IsListening;
    }

    /// <summary>
    /// _round must equal the current StartOfRound, so a stale session never counts as host. The
    /// null-forgiving operator on manager relies on InSession having checked it.
    /// </summary>
    private bool IsHost()
    {
        NetworkManager? manager = NetworkManager.Singleton;
        return _hostContext
            && InSession()
            && manager!.IsServer
            && _round == StartOfRound.Instance;
    }

    /// <summary>
    /// Idempotent. Uninstall acts only when this instance is the one installed.
    /// </summary>
    private void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        ResetSession();
        _disposed = true;
        FlashlightShelfPatches.Uninstall(this);
    }

    /// <summary>
    /// Runs in two passes. First, each empty slot binds a flashlight already resting at its own
    /// socket. Then the remaining empty slots take the nearest free flashlight in the ship, or get
    /// a new one at full charge. Doing socket matches first stops one slot's nearest-item search
    /// from claiming a flashlight that already sits on another socket.
    /// </summary>
    private void InitializeSlots()
    {
        if (!_initialPending)
        {
            return;
        }

        _initialPending = false;
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            if (ResolveSlot(slot) != null)
            {
                continue;
            }

            GrabbableObject? atRack = FindCandidate(slot, atSocketOnly: true);
            if (atRack != null)
            {
                BindSlot(slot, atRack);
                _presentation.SettleAtSocket(atRack, slot);
            }
        }

        for (int slot = 0; slot < _slots.Length; slot++)
        {
            if (ResolveSlot(slot) != null)
            {
                continue;
            }

            GrabbableObject? existing = FindCandidate(slot, atSocketOnly: false);
            if (existing != null)
            {
                BindSlot(slot, existing);
            }
            else if (_freshPurchase || FlashlightShelfConfig.HostRefillEnabled)
            {
                TrySpawnSlot(slot, 100);
            }
        }
    }

    /// <summary>
    /// Picks, by squared distance, the nearest unheld, spawned, unbound basic flashlight inside the
    /// ship. With atSocketOnly, items outside IsRackHeld's range are skipped. Returns null when
    /// nothing qualifies.
    /// </summary>
    private GrabbableObject? FindCandidate(int slot, bool atSocketOnly)
    {
        List<GrabbableObject> candidates = _presentation.Candidates;
        GrabbableObject? match = null;
        float nearest = float.MaxValue;
        Vector3 socket = _presentation.Socket(slot).position;
        for (int index = 0; index < candidates.Count; index++)
        {
            GrabbableObject item = candidates[index];
            if (!IsBasicFlashlight(item) || !IsUnheld(item) || !IsInsideShip(item)
                || item.NetworkObject == null || !item.NetworkObject.IsSpawned || IsBound(item))
            {
                continue;
            }

            float distance = (item.transform.position - socket).sqrMagnitude;
            if (atSocketOnly && !FlashlightShelfRules.IsRackHeld(true, distance))
            {
                continue;
            }

            if (distance < nearest)
            {
                match = item;
                nearest = distance;
            }
        }

        return match;
    }

    /// <summary>
    /// A restore flag stays set until the slot is occupied or the spawn succeeds, so a failed spawn
    /// is retried on the next call.
    /// </summary>
    private void RestoreRemovedSlots()
    {
        for (int slot = 0; slot < _restore.Length; slot++)
        {
            if (_restore[slot] && (ResolveSlot(slot) != null || TrySpawnSlot(slot, _restoreCharge[slot])))
            {
                _restore[slot] = false;
            }
        }
    }

    /// <summary>
    /// Despawns every spawned basic flashlight that IsRackHeld counts as resting at any socket, but
    /// only if it is bound to a slot. The restore goes to the bound slot, not to the socket it was
    /// found near.
    /// </summary>
    private void RemoveRackItems()
    {
        if (!_enabled || !IsHost() || !_presentation.IsReady)
        {
            return;
        }

        List<GrabbableObject> candidates = _presentation.Candidates;
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            Vector3 socket = _presentation.Socket(slot).position;
            for (int index = 0; index < candidates.Count; index++)
            {
                GrabbableObject item = candidates[index];
                if (!IsBasicFlashlight(item) || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
                {
                    continue;
                }

                if (!FlashlightShelfRules.IsRackHeld(
                        IsUnheld(item),
                        (item.transform.position - socket).sqrMagnitude))
                {
                    continue;
                }

                // Stored as a percentage, and an item with no battery counts as full. Example:
                // charge 0.374 becomes 37.
                int charge = item.insertedBattery is null
                    ? 100
                    : Mathf.RoundToInt(item.insertedBattery.charge * 100f);
                int boundSlot = BoundSlot(item);
                if (boundSlot >= 0 && TryDespawn(item))
                {
                    ClearSlot(boundSlot);
                    _restore[boundSlot] = true;
                    _restoreCharge[boundSlot] = charge;
                }
            }
        }
    }

    /// <summary>
    /// Host-only spawn of one basic flashlight at a socket. Returns false when the preconditions
    /// fail, no "Flashlight" definition or prefab exists, or the instance lacks the expected
    /// components.
    /// </summary>
    private bool TrySpawnSlot(int slot, int charge)
    {
        if (!IsHost() || !_enabled || !_itemsLoaded || !_presentation.IsReady)
        {
            return false;
        }

        if (_basicItem == null && _round!.allItemsList != null && _round.allItemsList.itemsList is not null)
        {
            List<Item> items = _round.allItemsList.itemsList;
            for (int index = 0; index < items.Count; index++)
            {
                Item? candidate = items[index];
                if (candidate != null
                    && string.Equals(candidate.itemName, "Flashlight", StringComparison.OrdinalIgnoreCase))
                {
                    _basicItem = candidate;
                    break;
                }
            }
        }

        if (_basicItem == null || _basicItem.spawnPrefab == null)
        {
            return false;
        }

        Transform socket = _presentation.Socket(slot);
        // Placement happens before Spawn so newly created clients receive
        // the final pose instead of a transient ship-room prefab pose.
        GameObject instance = UnityEngine.Object.Instantiate(
            _basicItem.spawnPrefab,
            socket.position,
            socket.rotation,
            _shipRoot);
        GrabbableObject? item = instance.GetComponent<GrabbableObject>();
        NetworkObject? network = instance.GetComponent<NetworkObject>();
        // An instance without the expected components is destroyed before it is ever
        // network-spawned.
        if (!IsBasicFlashlight(item) || network == null)
        {
            UnityEngine.Object.Destroy(instance);
            return false;
        }

        instance.SetActive(true);
        item!.isInElevator = true;
        item.isInShipRoom = true;
        item.isInFactory = false;
        _presentation.SettleAtSocket(item, slot);
        network.Spawn(destroyWithScene: false);
        // Binding comes after Spawn so the stored reference points at a spawned object.
        BindSlot(slot, item);
        _presentation.ObserveStarted(item);
        // Spawns start at full charge, so only another charge needs syncing, clamped to 0-100.
        if (charge != 100)
        {
            item.SyncBatteryClientRpc(Mathf.Clamp(charge, 0, 100));
        }

        return true;
    }

    /// <summary>
    /// Server only, and never removes an item someone holds. A Despawn exception is logged and
    /// returns false, so the caller keeps the slot binding.
    /// </summary>
    private static bool TryDespawn(GrabbableObject item)
    {
        NetworkManager? manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || !manager.IsServer || item == null || !IsUnheld(item))
        {
            return false;
        }

        NetworkObject? network = item.NetworkObject;
        if (network == null || !network.IsSpawned)
        {
            return false;
        }

        try
        {
            network.Despawn();
            return true;
        }
        catch (Exception error)
        {
            ModuleLog.ShipSystems.LogWarning(
                "[ShipSystems.FlashlightShelf] Could not remove flashlight: "
                + error.Message);
            return false;
        }
    }

    /// <summary>
    /// A slot resolves only while it is bound and its object is still spawned. A despawned or
    /// destroyed flashlight reads as an empty slot.
    /// </summary>
    private GrabbableObject? ResolveSlot(int slot)
    {
        if (!_bound[slot] || !_slots[slot].TryGet(out NetworkObject? network)
            || network == null || !network.IsSpawned)
        {
            return null;
        }

        return network.GetComponent<GrabbableObject>();
    }

    private void BindSlot(int slot, GrabbableObject item)
    {
        _slots[slot] = new NetworkObjectReference(item.NetworkObject);
        _bound[slot] = true;
    }

    private void ClearSlot(int slot)
    {
        _slots[slot] = default;
        _bound[slot] = false;
    }

    private bool IsBound(GrabbableObject item)
    {
        return BoundSlot(item) >= 0;
    }

    /// <summary>
    /// Linear search that resolves each slot, returning -1 when no slot matches. A null item
    /// matches the first empty slot.
    /// </summary>
    private int BoundSlot(GrabbableObject? item)
    {
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            if (ResolveSlot(slot) == item)
            {
                return slot;
            }
        }

        return -1;
    }

    /// <summary>
    /// Tests the position against shipBounds in world space. Returns false when the item, the round
    /// or the bounds are missing.
    /// </summary>
    private bool IsInsideShip(GrabbableObject? item)
    {
        return item != null && _round != null && _round.shipBounds != null
            && _round.shipBounds.bounds.Contains(item.transform.position);
    }

    /// <summary>
    /// Needs both the FlashlightItem type and the item name "Flashlight", compared
    /// case-insensitively, so other flashlight kinds are excluded.
    /// </summary>
    internal static bool IsBasicFlashlight(GrabbableObject? item)
    {
        return item is FlashlightItem
            && item != null
            && item.itemProperties != null
            && string.Equals(item.itemProperties.itemName, "Flashlight", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unheld means no holding player, no held flag, no enemy holder and no parent object.
    /// </summary>
    internal static bool IsUnheld(GrabbableObject? item)
    {
        return item != null
            && item.playerHeldBy == null
            && !item.isHeld
            && !item.isHeldByEnemy
            && item.parentObject == null;
    }
}
