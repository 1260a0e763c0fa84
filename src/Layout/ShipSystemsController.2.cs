/*
 * Battery-failure and recovery logic for the ship controller. A battery break finishes after a
 * short real-time delay, and when no apparatus is around, a spare battery is found or spawned.
 * Restore and technician-repair requests from the local player are routed to the server, and
 * player voice or the closing hangar door can turn a nearby enemy toward the battery.
 * Authoritative steps run only where NetworkRole.IsListeningServer() holds; clients send small
 * named messages instead. Shared state includes _batteryBroken, _shipPowerOnline, the tracked
 * spare battery's NetworkObject, a static cache of every GrabbableObject, and the noise cooldowns
 * and throttles.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Collections;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Upgrades.ReserveCell;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems.Layout;

internal sealed partial class ShipSystemsController : MonoBehaviour
{
    /// <summary>
    /// Coroutine that ends a battery break. It waits 1.45 s of real time, so Time.timeScale does
    /// not stretch the delay, then takes power offline, opens the doors on the server and locally,
    /// turns the emergency protocol on and informs clients. Clearing _batteryFailureServerCoroutine
    /// last marks the sequence as finished; RestoreBatteryPower reads this field to decide whether
    /// a failure sequence was still running.
    /// </summary>
    private IEnumerator CompleteBatteryBreakAfterSequence(string reason)
    {
        yield return new WaitForSecondsRealtime(1.45f);
        SetPowerOffline(reason);
        ForceHangarDoorOpenServer();
        ApplyEmergencyProtocol(true);
        // The power state is broadcast only after going offline and enabling the emergency
        // protocol, so clients receive the updated state.
        BroadcastPowerState();
        BroadcastAbilityEvent(3);
        ForceHangarDoorOpenLocal();
        _batteryFailureServerCoroutine = null;
    }

    /// <summary>
    /// Server-side door change through StartOfRound, made only while the doors are closed. On
    /// failure the warning is gated to once per host scope by LogGate, while the full exception
    /// goes to the debug log every time.
    /// </summary>
    private static void ForceHangarDoorOpenServer()
    {
        try
        {
            var ship = StartOfRound.Instance;
            if (ship != null && ship.hangarDoorsClosed)
            {
                ship.SetShipDoorsClosed(false);
            }
        }
        catch (Exception ex)
        {
            if (LogGate.Once("ShipSystems.Battery.hangarDoorOpen", LogScope.Host))
            {
                ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] The battery failure could not open the hangar doors; they stay as they are; check the host log at debug level for the detail.");
            }
            ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Forced hangar door state change failed: {ex}");
        }
    }

    /// <summary>
    /// Only sets this machine's door animator "Closed" flag to false; it does not change the
    /// networked door state.
    /// </summary>
    private static void ForceHangarDoorOpenLocal()
    {
        var door = FindObjectOfType<HangarShipDoor>();
        if (door != null && door.shipDoorsAnimator != null)
        {
            door.shipDoorsAnimator.SetBool("Closed", false);
        }
    }

    /// <summary>
    /// Server-only. It first adopts a live spare battery already in the item scan; otherwise it
    /// picks a spawn point and spawns one through the registry. It returns false on clients, when
    /// no spawn point exists yet, or when the spawn fails. On success it records the object as the
    /// emergency battery, and while the battery is broken it rebroadcasts the power state so
    /// clients see the change.
    /// </summary>
    private bool TrySpawnSpareBatteryFallback(bool forceRefresh)
    {
        if (!NetworkRole.IsListeningServer())
        {
            return false;
        }

        if (TryFindExistingSpareBattery(out var existingNetworkObject, forceRefresh))
        {
            _spawnedSpareBatteryNetworkObject = existingNetworkObject;
            _spareBatterySpawnedForEmergency = true;
            return true;
        }

        if (!TryGetSpareBatterySpawnPoint(out var position, out var rotation, out var shipRoomSpawn))
        {
            LogVerbose("Spare battery fallback spawn delayed; no interior node was available yet.");
            return false;
        }

        NetworkObject spawnedObject = null;
        var startOfRound = StartOfRound.Instance;
        // Ship-room spawns are parented to the elevator transform so they move with the ship,
        // other spawns go under the props container, and the parent is null when there is no
        // StartOfRound.
        var parent = startOfRound == null
            ? null
            : shipRoomSpawn ? startOfRound.elevatorTransform : startOfRound.propsContainer;
        if (!SpareBatteryItemRegistry.TrySpawn(position, rotation, parent, out spawnedObject))
        {
            return false;
        }

        if (shipRoomSpawn)
        {
            // The flags are marked only after spawning, because MarkSpareBatteryAboardShip checks
            // that the parent actually took.
            MarkSpareBatteryAboardShip(spawnedObject, parent);
        }

        _spawnedSpareBatteryNetworkObject = spawnedObject;
        _spareBatterySpawnedForEmergency = true;

        if (_batteryBroken)
        {
            BroadcastPowerState();
        }

        return true;
    }

    /// <summary>
    /// Round-start guarantee on the server: with systems enabled and the ship landed on a moon
    /// other than the company moon, a spare battery is adopted or spawned when no usable apparatus
    /// is found. The later lookups pass forceRefresh false, so they may reuse the cached item scan
    /// until it expires.
    /// </summary>
    internal void EnsureInteriorSpareBatteryForRound()
    {
        if (!NetworkRole.IsListeningServer()
            || !SystemsEnabled
            || !IsLandedOnMoon()
            || IsCompanyMoon())
        {
            return;
        }

        if (HasUsableApparatusInWorld(forceRefresh: true))
        {
            return;
        }

        // Adopting an existing battery here only tracks it; unlike the fallback path, it leaves
        // _spareBatterySpawnedForEmergency unchanged.
        if (TryFindExistingSpareBattery(out var networkObject, forceRefresh: false))
        {
            _spawnedSpareBatteryNetworkObject = networkObject;
            return;
        }

        if (TrySpawnSpareBatteryFallback(forceRefresh: false))
        {
            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] No apparatus on this interior; guaranteed spare battery spawned inside.");
        }
    }

    /// <summary>
    /// Two placement modes: on the company moon the battery goes inside the ship, and elsewhere it
    /// goes at an interior AI node. The outputs are reset first, so a false return leaves the zero
    /// position, identity rotation and shipRoomSpawn false.
    /// </summary>
    private bool TryGetSpareBatterySpawnPoint(out Vector3 position, out Quaternion rotation, out bool shipRoomSpawn)
    {
        rotation = Quaternion.identity;
        position = Vector3.zero;
        shipRoomSpawn = false;

        var startOfRound = StartOfRound.Instance;
        if (startOfRound != null && startOfRound.elevatorTransform != null && IsCompanyMoon())
        {
            // Uses middleOfShipNode when present; otherwise it takes a point 1 m up and 3 m back
            // in the elevator's local space.
            var shipCenter = startOfRound.middleOfShipNode != null
                ? startOfRound.middleOfShipNode.position
                : startOfRound.elevatorTransform.TransformPoint(new Vector3(0f, 1.0f, -3f));
            position = shipCenter + Vector3.up * 0.25f;
            // Probes straight down up to 3 m from 0.25 m above the centre and rests the battery
            // 0.35 m above any hit. On a miss, the raised centre point is kept.
            if (Physics.Raycast(position, Vector3.down, out var hit, 3f, 268437760, QueryTriggerInteraction.Ignore))
            {
                position = hit.point + Vector3.up * 0.35f;
            }

            rotation = startOfRound.elevatorTransform.rotation;
            shipRoomSpawn = true;
            return true;
        }

        // Interior nodes come from RoundManager first; a scene-wide "AINode" tag search is used
        // only when that list is missing or empty.
        var nodes = RoundManager.Instance != null
            ? RoundManager.Instance.insideAINodes
            : null;
        if (nodes == null || nodes.Length == 0)
        {
            nodes = GameObject.FindGameObjectsWithTag("AINode");
        }

        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }

        // Distances are measured from the elevator, or from the world origin when the ship is
        // unavailable.
        var reference = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null
            ? StartOfRound.Instance.elevatorTransform.position
            : Vector3.zero;
        GameObject bestNode = null;
        var bestScore = float.NegativeInfinity;

        for (var i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            if (node == null || !node.activeInHierarchy)
            {
                continue;
            }

            // Stable per-node variety: far nodes preferred, with a deterministic tie-breaker that does not
            // consume Unity's global random stream used elsewhere in the round.
            var score = Vector3.Distance(node.transform.position, reference) + Mathf.Abs(Mathf.Sin((i + 1) * 12.9898f)) * 6f;
            // The bonus adds at most 6 m. For example, node 0 at 40 m scores about 40 + 6·|sin
            // 12.9898| ≈ 42.47, and node 1 at 38.5 m scores about 38.5 + 4.50 ≈ 43.0, so node 1
            // wins. Because the comparison is strictly greater, the earlier node keeps an exact
            // tie.
            if (score > bestScore)
            {
                bestScore = score;
                bestNode = node;
            }
        }

        if (bestNode == null)
        {
            return false;
        }

        // The node point is raised 0.35 m. If a nav-mesh point is found within 4 m, the battery
        // snaps there instead, with the same lift.
        position = bestNode.transform.position + Vector3.up * 0.35f;
        if (RoundManager.Instance != null)
        {
            var navMeshPosition = RoundManager.Instance.GetNavMeshPosition(position, default, 4f);
            if (RoundManager.Instance.GotNavMeshPositionResult)
            {
                position = navMeshPosition + Vector3.up * 0.35f;
            }
        }

        // Only the yaw draws from UnityEngine.Random; node choice does not.
        rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        return true;
    }

    /// <summary>
    /// Static cache of every GrabbableObject, including inactive ones. A cached array is returned
    /// while a break-shared scan is latched, or when the call is not forced and the cache has not
    /// expired. Otherwise the method rescans and sets a new expiry. While
    /// _restoreItemScanSharedForBreak is set, the first fresh scan latches
    /// _restoreItemScanTakenForBreak and is counted, so later calls get that same array even when
    /// forceRefresh is true.
    /// </summary>
    private static GrabbableObject[] GetRestoreItemCandidates(bool forceRefresh)
    {
        if (_restoreItemScanTakenForBreak)
        {
            return _outageItemScan;
        }

        if (!forceRefresh && Time.realtimeSinceStartup < _outageItemScanExpiresAt)
        {
            return _outageItemScan;
        }

        _outageItemScan = FindObjectsOfType<GrabbableObject>(true) ?? Array.Empty<GrabbableObject>();
        _outageItemScanExpiresAt = Time.realtimeSinceStartup + OutageItemScanLifetimeSeconds;
        if (_restoreItemScanSharedForBreak)
        {
            _restoreItemScanTakenForBreak = true;
            _restoreItemScansForBreak++;
        }

        return _outageItemScan;
    }

    /// <summary>
    /// Sets the expiry to negative infinity so the next unforced call rescans. It leaves the
    /// break-share latch alone, so a latched scan still wins.
    /// </summary>
    private static void InvalidateRestoreItemCandidates()
    {
        _outageItemScan = Array.Empty<GrabbableObject>();
        _outageItemScanExpiresAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Prefab assets returned by FindObjectsOfType have no valid loaded scene, so this check
    /// excludes them.
    /// </summary>
    private static bool IsInLoadedScene(GrabbableObject item)
    {
        return item.gameObject.scene.IsValid() && item.gameObject.scene.isLoaded;
    }

    /// <summary>
    /// Marks the battery as inside the ship room and elevator only when its parent really is the
    /// ship. If parenting did not take, it warns and leaves the flags unchanged.
    /// </summary>
    private static void MarkSpareBatteryAboardShip(NetworkObject spawnedObject, Transform ship)
    {
        var grabbable = spawnedObject != null ? spawnedObject.GetComponent<GrabbableObject>() : null;
        if (grabbable == null || ship == null)
        {
            return;
        }

        if (grabbable.transform.parent != ship)
        {
            ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] Spare battery could not be parented to the ship; it will not travel with it.");
            return;
        }

        grabbable.isInShipRoom = true;
        grabbable.isInElevator = true;
        grabbable.isInFactory = false;
    }

    /// <summary>
    /// Clears the tracking fields before touching the object, so they are reset even if the despawn
    /// throws. A holder first drops all their items; then a spawned network object is despawned,
    /// and an unspawned one has its GameObject destroyed.
    /// </summary>
    private void DespawnTrackedSpareBattery()
    {
        var networkObject = _spawnedSpareBatteryNetworkObject;
        _spawnedSpareBatteryNetworkObject = null;
        _spareBatterySpawnedForEmergency = false;

        if (networkObject == null)
        {
            return;
        }

        try
        {
            var grabbable = networkObject.GetComponent<GrabbableObject>();
            if (grabbable != null && grabbable.isHeld && grabbable.playerHeldBy != null)
            {
                grabbable.playerHeldBy.DropAllHeldItemsAndSyncNonexact();
            }

            // Only ever despawn the object this mod spawned. Never scan for and destroy a "spare battery"
            // in the world: a player, the shop, or other content may own an identical battery.
            if (networkObject.IsSpawned)
            {
                networkObject.Despawn();
            }
            else if (networkObject.gameObject != null)
            {
                Destroy(networkObject.gameObject);
            }
        }
        catch (Exception ex)
        {
            if (LogGate.Once("ShipSystems.Battery.spareDespawn", LogScope.Host))
            {
                ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] Could not despawn the tracked spare battery; it stays in the world; check the host log at debug level for the detail.");
            }

            ShipSystemsBootstrap.Log.LogDebug($"[MITEZOShipSystems] Could not despawn the tracked spare battery: {ex}");
        }
    }

    /// <summary>
    /// Returns the first candidate in scan order that is not the registry prefab, is in a loaded
    /// scene, is recognised as a spare battery, and has a live spawned NetworkObject.
    /// </summary>
    private static bool TryFindExistingSpareBattery(out NetworkObject networkObject, bool forceRefresh)
    {
        networkObject = null;
        var items = GetRestoreItemCandidates(forceRefresh);
        if (items == null)
        {
            return false;
        }

        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            if (item == null
                || item.gameObject == SpareBatteryItemRegistry.Prefab // only the instances this mod placed, never its own asset
                || !IsInLoadedScene(item)                             // FindObjectsOfType also finds inactive prefab assets.
                || !SpareBatteryItemRegistry.IsSpareBatteryObject(item))
            {
                continue;
            }

            // Prefers the item's NetworkObject property and falls back to GetComponent when it is
            // null.
            var item_network_object = item.NetworkObject != null ? item.NetworkObject : item.GetComponent<NetworkObject>();
            if (!IsSpawnedObjectAlive(item_network_object))
            {
                // Disabled/awake-only candidates may be detached templates. Continue until a live spawned instance.
                continue;
            }

            networkObject = item_network_object;
            return true;
        }

        return false;
    }

    private static bool IsSpawnedObjectAlive(NetworkObject networkObject)
    {
        return networkObject != null && networkObject.IsSpawned && networkObject.gameObject != null;
    }

    /// <summary>
    /// Returns early when the battery is intact and power is online. The local player must be
    /// holding a restore item. The host handles the request directly under client id 0, while a
    /// client sends only whether the held item is an apparatus.
    /// </summary>
    internal void RequestBatteryRestoreFromLocalPlayer()
    {
        if (!_batteryBroken && _shipPowerOnline)
        {
            return;
        }

        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null)
        {
            return;
        }

        if (!TryGetHeldRestoreItem(player, out var item))
        {
            return;
        }

        // Hosts apply the restore directly. Clients send only their local sender identity + item flag;
        // the server derives location, power state, and cooldown before consuming anything.
        if (NetworkRole.IsListeningServer())
        {
            ServerHandleBatteryRestoreRequest(0, player);
        }
        else
        {
            SendBatteryRestoreRequest(IsApparatusObject(item));
        }
    }

    /// <summary>
    /// Unlike the restore request, no held item is checked here; the request depends only on the
    /// battery being broken.
    /// </summary>
    internal void RequestTechnicianBatteryRepairFromLocalPlayer()
    {
        if (!_batteryBroken)
        {
            return;
        }

        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null)
        {
            return;
        }

        if (NetworkRole.IsListeningServer())
        {
            ServerHandleTechnicianRepairRequest(0, player);
        }
        else
        {
            SendTechnicianRepairRequest();
        }
    }

    /// <summary>
    /// Server-only. It broadcasts ability event 7 to clients and plays the critical warning on the
    /// host itself.
    /// </summary>
    internal void NotifyBatteryCriticalFromServer()
    {
        if (!NetworkRole.IsListeningServer())
        {
            return;
        }

        BroadcastAbilityEvent(7);
        PlayBatteryCriticalLocal();
    }

    /// <summary>
    /// The warning pulse is skipped while the battery is broken, power is offline, or local failure
    /// effects are already running.
    /// </summary>
    private void PlayBatteryCriticalLocal()
    {
        if (_batteryBroken
            || !_shipPowerOnline
            || _batteryFailureLocalEffectsCoroutine != null)
        {
            return;
        }

        _batteryWarnings.Pulse(allowSound: true);
    }

    /// <summary>
    /// Clears every outage and objective field and brings power online. Stored power is raised to
    /// at least 55% of capacity: with capacity 200, power 40 becomes 110, while power 150 stays
    /// 150. The failure-sequence state is read before StopBatteryFailureSequences, so the lever is
    /// released only when a break sequence was still in progress at restore time.
    /// </summary>
    private void RestoreBatteryPower(bool usedApparatus, PlayerControllerB restoredBy = null)
    {
        _batteryBroken = false;
        _restoreObjectiveActive = false;
        _restoreUsesSpareBattery = false;
        _spareBatterySpawnedForEmergency = false;
        _spawnedSpareBatteryNetworkObject = null;
        _nextRestoreItemFallbackCheckAt = 0f;
        ClearBatteryRecoveryOutageState();
        _shipPowerOnline = true;
        _power = Mathf.Max(_power, GetPowerCapacity() * 0.55f);
        MarkPowerDisplayDirty();
        // Resetting the feedback timestamp lets the next break give feedback without waiting.
        _lastBatteryFeedbackAt = 0f; // Arm the next break immediately after recovery.
        var wasFailureSequence = _batteryFailureServerCoroutine != null;
        StopBatteryFailureSequences();
        SetShipAlarmAnimation(false);
        ApplyEmergencyProtocol(false);
        if (wasFailureSequence)
        {
            ReleaseLeverAfterOutage(FindObjectOfType<StartMatchLever>());
        }
        OnBatteryRestoredLocal(usedApparatus);
        BroadcastPowerState();
        // Event 6 is sent for an apparatus restore and event 8 for a spare battery.
        BroadcastAbilityEvent(usedApparatus ? 6 : 8);
        ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Ship power restored by {(usedApparatus ? "apparatus" : "spare battery")}.");
        // The noise comes from the battery socket when one is found, otherwise from the restoring
        // player. With neither, no noise is reported.
        if (TryGetBatterySocketPosition(out var socketPosition))
        {
            ReportWorldNoise("battery_restore", socketPosition, restoredBy);
        }
        else if (restoredBy != null)
        {
            ReportWorldNoise("battery_restore", restoredBy.transform.position, restoredBy);
        }
    }

    /// <summary>
    /// Passes the coordinates separately, and uses ulong.MaxValue as the client id when no player
    /// caused the noise.
    /// </summary>
    private static void ReportWorldNoise(string noiseKind, Vector3 position, PlayerControllerB causedBy)
    {
        ZENRIRIXCore.Modules.Environment.EnvironmentalNoise.Report(noiseKind, position.x, position.y, position.z, causedBy != null ? causedBy.actualClientId : ulong.MaxValue);
    }

    /// <summary>
    /// Local feedback for a restore: resets station audio, clears the outage emergency flag and
    /// makes sure clips are loaded. The docked visual is shown only for an apparatus. The dock
    /// sound plays at the socket with a 30 m range, or ship-wide when no socket position is
    /// available.
    /// </summary>
    private void OnBatteryRestoredLocal(bool usedApparatus)
    {
        _batteryStation?.ResetBatteryAudio("restore");
        _outageEmergencyApplied = false;
        EnsureBatteryAudioClips();

        if (usedApparatus)
        {
            _batteryStation?.ShowDockedRestoreVisual();
        }

        if (TryGetBatterySocketPosition(out var socketPosition))
        {
            PlayWorldOneShot(_batteryDockClip, socketPosition, 0.9f, 30f);
        }
        else
        {
            PlayShipAudibleOneShot(_batteryDockClip, 0.9f);
        }
    }

    /// <summary>
    /// Returns false whenever a free repair is available, whatever players carry. Otherwise it is
    /// true if any living, controlled player carries a restore item.
    /// </summary>
    internal bool IsAnyPlayerHoldingRestoreItem()
    {
        if (BatteryFreeRepairAvailable)
        {
            return false;
        }

        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return false;
        }

        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                continue;
            }

            if (IsCarryingRestoreItem(player))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any LungProp counts. Otherwise the item name, or the object name when there are no item
    /// properties, must contain "apparatus" or "lung" in any case; for example, "Apparatus"
    /// matches, and an empty or whitespace name returns false.
    /// </summary>
    private static bool IsApparatusObject(GrabbableObject item)
    {
        if (item == null)
        {
            return false;
        }

        if (item is LungProp)
        {
            return true;
        }

        var name = item.itemProperties != null ? item.itemProperties.itemName : item.name;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return name.IndexOf("apparatus", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("lung", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Tries the ClientPlayerList index first, with a bounds check, then falls back to a linear
    /// search for a controlled player whose actualClientId matches. It returns null when neither
    /// finds one.
    /// </summary>
    private static PlayerControllerB FindPlayerByClientId(ulong clientId)
    {
        var startOfRound = StartOfRound.Instance;
        var players = startOfRound != null ? startOfRound.allPlayerScripts : null;
        if (players == null)
        {
            return null;
        }

        if (startOfRound.ClientPlayerList != null
            && startOfRound.ClientPlayerList.TryGetValue(clientId, out var scriptIndex)
            && scriptIndex >= 0 && scriptIndex < players.Length)
        {
            return players[scriptIndex];
        }

        for (var i = 0; i < players.Length; i++)
        {
            var player = players[i];
            if (player != null && player.isPlayerControlled && player.actualClientId == clientId)
            {
                return player;
            }
        }

        return null;
    }

    // ---------- Battery noise reaction ---------------------------------------------------------

    private static float BatteryNoiseHearingRange => ShipSystemsBootstrap.BatteryNoiseHearingRange?.Value ?? 30f;
    /// <summary>
    /// Config-backed values: the hearing range defaults to 30 m and the cooldown to 20 s when the
    /// config entries are missing.
    /// </summary>
    private static float BatteryNoiseTriggerCooldown => ShipSystemsBootstrap.BatteryNoiseTriggerCooldown?.Value ?? 20f;

    /// <summary>
    /// Server tick. When the ship stops counting as landed (landed last tick, not now), all noise
    /// state is reset. The door watch sees the closed state and whether a saboteur is available;
    /// when it reports, a door noise fires at full hearing range with loudness 0.9, treated as
    /// outside the ship.
    /// </summary>
    private void ServerTickBatteryNoise()
    {
        if (!NetworkRole.IsListeningServer())
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        var landed = IsLandedOnMoon() && !startOfRound.shipIsLeaving;
        if (_batteryNoiseLandedLastTick && !landed)
        {
            ResetBatteryNoiseState();
        }

        _batteryNoiseLandedLastTick = landed;
        var haveSaboteur = landed && IsBatterySabotageAvailable();
        var closed = startOfRound != null && startOfRound.hangarDoorsClosed;
        if (!_batteryDoorNoiseWatch.Observe(closed, haveSaboteur, Time.realtimeSinceStartup))
        {
            return;
        }

        TriggerBatteryNoise(GetBatteryDoorNoisePosition(startOfRound), new BatteryNoiseEvent
        {
            Range = BatteryNoiseHearingRange, Loudness = 0.9f,
            InsideClosedShip = false,
        }, "door");
    }

    /// <summary>
    /// The door lookup is cached per StartOfRound instance. Position falls back from
    /// outsideDoorPoint to the door transform, then the elevator, then the ship transform.
    /// </summary>
    private Vector3 GetBatteryDoorNoisePosition(StartOfRound ship)
    {
        if (_batteryNoiseDoorShip != ship)
        {
            _batteryNoiseDoorShip = ship;
            _batteryNoiseDoor = FindObjectOfType<HangarShipDoor>();
        }

        return _batteryNoiseDoor != null
            ? _batteryNoiseDoor.outsideDoorPoint != null ? _batteryNoiseDoor.outsideDoorPoint.position : _batteryNoiseDoor.transform.position
            : ship.elevatorTransform != null ? ship.elevatorTransform.position : ship.transform.position;
    }

    /// <summary>
    /// Local voice hook. Off the moon it resets the send cooldown. It also requires systems
    /// enabled, the ship not leaving, and the local player near the ship. The host triggers
    /// directly with the given values. A client, limited by its own send cooldown, sends only range
    /// and loudness, and the server uses the sender's position.
    /// </summary>
    internal void OnLocalVoiceNoise(Vector3 position, float range, float loudness, bool insideClosedShip)
    {
        if (!IsLandedOnMoon())
        {
            _batteryVoiceSendCooldown.Reset();
            return;
        }

        var startOfRound = StartOfRound.Instance;
        if (!SystemsEnabled || startOfRound.shipIsLeaving)
        {
            return;
        }

        var networkManager = GameNetworkManager.Instance;
        if (!IsBatteryVoicePlayerNearShip(networkManager != null ? networkManager.localPlayerController : null, startOfRound))
        {
            return;
        }

        if (NetworkRole.IsListeningServer())
        {
            TriggerBatteryNoise(position, new BatteryNoiseEvent
            {
                Range = range, Loudness = loudness, InsideClosedShip = insideClosedShip,
            }, "voice");
            return;
        }

        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || !manager.IsClient || manager.CustomMessagingManager == null)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        if (!_batteryVoiceSendCooldown.IsReady(now))
        {
            return;
        }

        _batteryVoiceSendCooldown.Consume(now, BatteryNoiseTriggerCooldown);
        // The Temp-allocated writer is disposed in finally, even if sending throws.
        var writer = new FastBufferWriter(sizeof(float) * 3, Allocator.Temp, -1);
        try
        {
            writer.WriteValueSafe(in range);
            writer.WriteValueSafe(in loudness);
            NamedMessages.SendToServer(MsgBatteryVoiceNoise, writer);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Server checks run from cheapest to most costly: role, enabled, non-host sender, landed, not
    /// leaving, sender near the ship, per-sender throttle, then the payload. Range is clamped to
    /// 3–36 and loudness to 0.6–0.9, so 100 becomes 36 and 0.2 becomes 0.6. InsideClosedShip is
    /// decided by the server from door and sender state.
    /// </summary>
    private void OnReceiveBatteryVoiceNoise(ulong senderClientId, FastBufferReader reader)
    {
        if (!NetworkRole.IsListeningServer() || !SystemsEnabled || senderClientId == 0 || !IsLandedOnMoon())
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        if (startOfRound.shipIsLeaving)
        {
            return;
        }

        var sender = FindPlayerByClientId(senderClientId);
        if (!IsBatteryVoicePlayerNearShip(sender, startOfRound))
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        // Cheap before payload validation: hostile spam cannot amplify into the moon's enemy table.
        if (!_batteryNoiseSenderThrottle.TryAccept(senderClientId, now, BatteryNoiseTriggerCooldown))
        {
            return;
        }

        // Requires 8 bytes for two floats; shorter payloads are dropped.
        if (!reader.TryBeginRead(sizeof(float) * 2))
        {
            return;
        }

        try
        {
            reader.ReadValueSafe(out float range);
            reader.ReadValueSafe(out float loudness);
            // NaN cannot be clamped meaningfully, so it is rejected; infinities are clamped to the
            // range ends.
            if (float.IsNaN(range) || float.IsNaN(loudness))
            {
                return;
            }

            TriggerBatteryNoise(sender.transform.position, new BatteryNoiseEvent
            {
                Range = Mathf.Clamp(range, 3f, 36f),
                Loudness = Mathf.Clamp(loudness, 0.6f, 0.9f),
                InsideClosedShip = startOfRound.hangarDoorsClosed && sender.isInHangarShipRoom,
            }, "voice");
        }
        catch (Exception ex)
        {
            // Only the first failure is logged, with the message but not the stack.
            if (!_warnedBatteryVoiceRequest)
            {
                _warnedBatteryVoiceRequest = true;
                ZENRIRIXCore.Diagnostics.ModuleLog.ShipSystems.LogWarning($"[MITEZOShipSystems] Battery voice noise request failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Dead or uncontrolled players fail. Players in the hangar room pass, and anyone else must be
    /// within 8 m of the inner room bounds, compared as squared distance ≤ 64.
    /// </summary>
    private static bool IsBatteryVoicePlayerNearShip(PlayerControllerB player, StartOfRound ship)
    {
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || ship == null)
        {
            return false;
        }

        if (player.isInHangarShipRoom)
        {
            return true;
        }

        return ship.shipInnerRoomBounds != null
            && ship.shipInnerRoomBounds.bounds.SqrDistance(player.transform.position) <= 8f * 8f;
    }

    /// <summary>
    /// Server-only, and it needs sabotage available, the ship not leaving and the shared cooldown
    /// ready. Listeners and enemies are filled in the same order, so the selected index maps back
    /// to the enemy. The cooldown is consumed only after a target is actually forced.
    /// </summary>
    private void TriggerBatteryNoise(Vector3 position, BatteryNoiseEvent noise, string source)
    {
        if (!NetworkRole.IsListeningServer() || !IsBatterySabotageAvailable())
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null || startOfRound.shipIsLeaving)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        if (!_batteryNoiseCooldown.IsReady(now) || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
        {
            return;
        }

        _batteryNoiseListeners.Clear();
        _batteryNoiseEnemies.Clear();
        // Interior enemies still hear a bell, but the wall halves its reach.
        var effectiveRange = noise.InsideClosedShip ? noise.Range * 0.5f : noise.Range;
        var spawnedEnemies = RoundManager.Instance.SpawnedEnemies;
        for (var i = 0; i < spawnedEnemies.Count; i++)
        {
            var enemy = spawnedEnemies[i];
            if (enemy == null)
            {
                continue;
            }

            var kind = BatterySabotageDirector.GetSaboteurKind(enemy);
            var playerTarget = enemy.targetPlayer;
            // A target can be retargeted only if alive, controlled, and not sealed inside the ship
            // with the doors closed.
            var canRetarget = playerTarget != null
                && !playerTarget.isPlayerDead
                && playerTarget.isPlayerControlled
                && (!playerTarget.isInHangarShipRoom || !startOfRound.hangarDoorsClosed);
            var distance = Vector3.Distance(enemy.transform.position, position);
            _batteryNoiseListeners.Add(new BatteryNoiseListener
            {
                Kind = kind,
                Alive = !enemy.isEnemyDead,
                Outdoor = enemy.isOutside,
                AlreadyTargeted = BatterySabotageDirector.IsBatteryTargetActive(enemy),
                HasReachablePlayerTarget = BatteryNoiseTrigger.HasReachablePlayerTarget(kind, enemy.currentBehaviourStateIndex, canRetarget),
                Distance = distance,
                Occluded = kind == BatterySaboteurKind.Dog && distance <= effectiveRange
                    && Physics.Linecast(enemy.transform.position, position, 256),
            });
            _batteryNoiseEnemies.Add(enemy);
        }

        // Selection uses the configured hearing range as well as the event's own values.
        var selected = BatteryNoiseTrigger.SelectTarget(_batteryNoiseListeners, in noise, BatteryNoiseHearingRange);
        if (selected < 0)
        {
            return;
        }

        var target = _batteryNoiseEnemies[selected];
        if (!BatterySabotageDirector.TryForceBatteryTarget(target))
        {
            return; // Keep the shared cooldown open when the winner cannot safely take a battery target.
        }

        _batteryNoiseCooldown.Consume(now, BatteryNoiseTriggerCooldown);
        var listener = _batteryNoiseListeners[selected];
        var enemyName = target.enemyType != null ? target.enemyType.enemyName : target.name;
        ModuleLog.ShipSystems.LogInfo($"Battery noise trigger: {source} at {position} -> {enemyName} ({listener.Kind}, {listener.Distance:0.0} m)");
    }

    /// <summary>
    /// Called when the ship stops being landed. It clears the cooldowns, door watch, sender
    /// throttle, scratch lists and cached door, so the next landing starts fresh.
    /// </summary>
    private void ResetBatteryNoiseState()
    {
        _batteryNoiseCooldown.Reset();
        _batteryVoiceSendCooldown.Reset();
        _batteryDoorNoiseWatch.Reset();
        _batteryNoiseSenderThrottle.Reset();
        _batteryNoiseListeners.Clear();
        _batteryNoiseEnemies.Clear();
        _batteryNoiseLandedLastTick = false;
        _batteryNoiseDoorShip = null;
        _batteryNoiseDoor = null;
    }

    // ---------- Battery event budget & free repair ---------------------------------------------

    /// <summary>Seed of the per-round event budget: base plus the Reserve Cell's tradeoff when present.</summary>
    internal static int BatteryBreaksAllowedThisRound => 2 + (ReserveCellHost.Installed ? 1 : 0);

    /// <summary>
    /// Spent once the count reaches the allowance; with the Reserve Cell installed, three breaks
    /// are allowed, so a count of 3 is spent.
    /// </summary>
    internal bool BatteryBreakSpentThisRound => _batteryBreaksThisRound >= BatteryBreaksAllowedThisRound;

    /// <summary>
    /// True only during a break in which a free repair was granted.
    /// </summary>
    public bool BatteryFreeRepairAvailable => _batteryBroken && _batteryFreeRepairThisOutage;

    // ---------- Recovery objective -------------------------------------------------------------

    internal string RestoreItemDisplayName => _restoreUsesSpareBattery ? "spare battery" : "apparatus";
    /// <summary>
    /// Priority: free repair first, then a spare battery, then the apparatus.
    /// </summary>
    internal string RestoreRecoveryObjectiveText => BatteryFreeRepairAvailable ? "Repair the battery"
        : _restoreUsesSpareBattery ? "Find spare battery" : "Recover the apparatus";

    /// <summary>
    /// Needs systems enabled in addition to the flag cached by RefreshRestoreRecoveryActionability.
    /// </summary>
    internal bool IsRestoreRecoveryActionableInOrbit => SystemsEnabled && _restoreRecoveryActionableInOrbit;

    /// <summary>
    /// Actionable in orbit only while the emergency protocol is active and either a free repair
    /// exists or an apparatus is on the ship.
    /// </summary>
    private void RefreshRestoreRecoveryActionability()
    {
        _restoreRecoveryActionableInOrbit = EmergencyProtocolActive
            && (BatteryFreeRepairAvailable || HasApparatusOnShip());
    }
}
