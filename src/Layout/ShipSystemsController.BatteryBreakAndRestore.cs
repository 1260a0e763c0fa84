/*
 * Handles the ship battery's failure and recovery on the server and relays it to clients.
 * BreakBattery marks the outage and runs a single shared item scan to settle the restore item. It
 * then starts a realtime-delayed coroutine that takes power offline, forces the hangar door open
 * and turns on the emergency protocol. Spare-battery helpers reuse a live spare found in a cached
 * scan of grabbable objects, or spawn one in the ship room or at a far interior node. Restore and
 * repair requests run directly on the host or are sent to the server by clients. A second path
 * turns door and voice noise near the landed ship into battery targets for nearby enemies, gated
 * by cooldowns and a per-sender throttle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using ZENRIRIXCore;
using ZENRIRIXCore.Diagnostics;
using TelviVia.ShipSystems.Power;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Layout;

internal sealed partial class ShipSystemsController : MonoBehaviour
{
    /// <summary>
    /// Entry point for a battery failure. The guard makes repeat calls during one outage do
    /// nothing, so the item scan, the failure sequence and the target clearing each run once per
    /// break.
    /// </summary>
    internal void BreakBattery(string reason)
    {
        if (!SystemsEnabled || _batteryBroken)
        {
            return;
        }

        _batteryBroken = true;
        _restoreObjectiveActive = true;
        ClearBatteryRecoveryOutageState();
        NoteBatteryBreakForRepairRules();
        MarkPowerDisplayDirty();

        // Start time for the "ItemSearch" budget report, which covers only the restore-item
        // decision below.
        long itemScanStart = System.Diagnostics.Stopwatch.GetTimestamp();
        // These three fields open a window in which GetRestoreItemCandidates runs at most one full
        // scene search. The first fresh scan sets the taken flag, and every later call in the
        // window returns that same array, so the reported scan count ends at 0 or 1.
        _restoreItemScanSharedForBreak = true;
        _restoreItemScanTakenForBreak = false;
        _restoreItemScansForBreak = 0;
        try
        {
            EnsureRestoreItemAvailabilityForEmergency();
        }
        finally
        {
            // Closing the window in finally matters even if the emergency check throws; otherwise
            // later callers would keep getting the break-time snapshot instead of the time-limited
            // cache.
            _restoreItemScanSharedForBreak = false;
            _restoreItemScanTakenForBreak = false;
        }

        // Example detail text: "scans=1, items=412, restoreItem=spare battery" when one scan ran
        // and the spare battery was chosen.
        BatteryFailureStageBudget.Report(
            "ItemSearch",
            itemScanStart,
            $"scans={_restoreItemScansForBreak}, items={_outageItemScan.Length}, " +
            "restoreItem=" + (_restoreUsesSpareBattery ? "spare battery" : "apparatus"));

        // Second timestamp; the "Break" report covers the visuals, broadcasts and target clearing
        // that follow.
        long hideStart = System.Diagnostics.Stopwatch.GetTimestamp();
        _batteryStation?.ShowBrokenState();
        BroadcastPowerState();
        BroadcastAbilityEvent(AbilityBatteryFailureSequence);
        StartBatteryFailureLocalEffects();
        // Stopping an earlier sequence leaves only one pending coroutine that can take power
        // offline after the delay.
        if (_batteryFailureServerCoroutine != null)
        {
            StopCoroutine(_batteryFailureServerCoroutine);
        }

        _batteryFailureServerCoroutine = StartCoroutine(CompleteBatteryBreakAfterSequence(reason));
        ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Battery broken: {reason}");

        // Battery breached: every battery target is cleared.
        BatterySabotageDirector.ClearAllBatteryTargets(handBackToVanilla: true);
        // Runs after every battery target has been cleared and handed back, so dead enemies left
        // in the director's tracking are dropped as well.
        BatterySabotageDirector.CleanupDeadEnemies();
        BatteryFailureStageBudget.Report("Break", hideStart);
    }

    /// <summary>
    /// Waits 1.45 seconds of real time, which ignores Time.timeScale, so the failure effects play
    /// before power actually drops. The server-side door change and broadcasts come before the
    /// local door animation. Clearing the handle at the end tells BreakBattery that no sequence is
    /// pending.
    /// </summary>
    private IEnumerator CompleteBatteryBreakAfterSequence(string reason)
    {
        yield return new WaitForSecondsRealtime(1.45f);
        SetPowerOffline(reason);
        ForceHangarDoorOpenServer();
        ApplyEmergencyProtocol(active: true);
        BroadcastPowerState();
        BroadcastAbilityEvent(AbilityBatteryBroken);
        ForceHangarDoorOpenLocal();
        _batteryFailureServerCoroutine = null;
    }

    /// <summary>
    /// Calls SetShipDoorsClosed(false) only when the doors are currently closed. Any exception is
    /// logged at verbose level and swallowed, so the rest of the break sequence still runs.
    /// </summary>
    private static void ForceHangarDoorOpenServer()
    {
        try
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.hangarDoorsClosed)
            {
                round.SetShipDoorsClosed(false);
            }
        }
        catch (Exception ex)
        {
            LogVerbose("Forced hangar door state change failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only drives the "Closed" animator bool on the first HangarShipDoor found in the scene.
    /// Networked door state is handled by ForceHangarDoorOpenServer.
    /// </summary>
    private static void ForceHangarDoorOpenLocal()
    {
        try
        {
            HangarShipDoor door = Object.FindObjectOfType<HangarShipDoor>();
            if (door != null && door.shipDoorsAnimator != null)
            {
                door.shipDoorsAnimator.SetBool("Closed", false);
            }
        }
        catch (Exception ex)
        {
            LogVerbose("Forced hangar door animation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Server only. It first adopts a live spare already in the world, and only then spawns a new
    /// one. A false result with no spawn point means interior nodes are not ready yet, so callers
    /// can try again later. Both success paths record the object and set the emergency flag.
    /// </summary>
    private bool TrySpawnSpareBatteryFallback(bool forceRefresh)
    {
        if (!IsServer())
        {
            return false;
        }

        if (TryFindExistingSpareBattery(out NetworkObject existingSpare, forceRefresh))
        {
            _spawnedSpareBatteryNetworkObject = existingSpare;
            _spareBatterySpawnedForEmergency = true;
            return true;
        }

        if (!TryGetSpareBatterySpawnPoint(out Vector3 spawnPosition, out Quaternion spawnRotation, out bool shipRoomSpawn))
        {
            LogVerbose("Spare battery fallback spawn delayed; no interior node was available yet.");
            return false;
        }

        StartOfRound round = StartOfRound.Instance;
        // Ship-room spawns are parented to the elevator transform and interior spawns to the props
        // container. With no StartOfRound the parent is null.
        Transform spawnParent = round == null ? null : (shipRoomSpawn ? round.elevatorTransform : round.propsContainer);
        if (!SpareBatteryItemRegistry.TrySpawn(spawnPosition, spawnRotation, spawnParent, out NetworkObject networkObject))
        {
            return false;
        }

        // Ship-room spawns are flagged as aboard the ship so they travel with it.
        if (shipRoomSpawn)
        {
            MarkSpareBatteryAboardShip(networkObject, spawnParent);
        }

        _spawnedSpareBatteryNetworkObject = networkObject;
        _spareBatterySpawnedForEmergency = true;
        // A spare spawned after a break changes the restore state clients see.
        if (_batteryBroken)
        {
            // Only the spawn path broadcasts. An adopted existing spare changes no restore state
            // here beyond the tracked object.
            BroadcastPowerState();
        }

        return true;
    }

    /// <summary>
    /// Guarantees a spare battery inside a landed non-company interior
    /// that holds no usable apparatus.
    /// </summary>
    internal void EnsureInteriorSpareBatteryForRound()
    {
        // Runs only on the server, with systems on, while landed on a moon other than the company
        // moon.
        if (!IsServer() || !SystemsEnabled || !IsLandedOnMoon() || IsCompanyMoon())
        {
            return;
        }

        if (HasUsableApparatusInWorld(forceRefresh: true))
        {
            return;
        }

        // An existing spare is tracked but not flagged as spawned for the emergency, unlike the
        // fallback path.
        if (TryFindExistingSpareBattery(out NetworkObject existingSpare, forceRefresh: false))
        {
            _spawnedSpareBatteryNetworkObject = existingSpare;
            return;
        }

        // The fallback repeats the existing-spare search without forcing a refresh, so it can
        // reuse the cached scan. It logs only when a spare was actually placed or adopted.
        if (TrySpawnSpareBatteryFallback(forceRefresh: false))
        {
            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] No apparatus on this interior; guaranteed spare battery spawned inside.");
        }
    }

    /// <summary>
    /// The outputs are set to defaults first, so every false return leaves identity rotation, the
    /// zero vector and a non-ship-room flag.
    /// </summary>
    private bool TryGetSpareBatterySpawnPoint(out Vector3 position, out Quaternion rotation, out bool shipRoomSpawn)
    {
        rotation = Quaternion.identity;
        position = Vector3.zero;
        shipRoomSpawn = false;

        // On the company moon the spare battery spawns in the ship room.
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.elevatorTransform != null && IsCompanyMoon())
        {
            // The base point is the ship's middle node, or else a point 1 up and 3 back in
            // elevator-local space. It is lifted 0.25, then a downward raycast of up to 3 units
            // moves it to 0.35 above the hit. With no hit, the lifted base point is used.
            Vector3 basePosition = round.middleOfShipNode != null
                ? round.middleOfShipNode.position
                : round.elevatorTransform.TransformPoint(new Vector3(0f, 1.0f, -3f));

            position = basePosition + (Vector3.up * 0.25f);
            if (Physics.Raycast(position, Vector3.down, out RaycastHit shipHit, 3f, 268437760, QueryTriggerInteraction.Ignore))
            {
                position = shipHit.point + (Vector3.up * 0.35f);
            }

            rotation = round.elevatorTransform.rotation;
            shipRoomSpawn = true;
            return true;
        }

        // RoundManager's interior node list is preferred. The tag search fallback returns every
        // active object tagged AINode in the loaded scenes.
        GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
        if (nodes == null || nodes.Length == 0)
        {
            nodes = GameObject.FindGameObjectsWithTag("AINode");
        }

        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }

        // With no elevator, distances are measured from the world origin.
        Vector3 shipPosition = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null
            ? StartOfRound.Instance.elevatorTransform.position
            : Vector3.zero;

        GameObject selectedNode = null;
        float selectedScore = float.NegativeInfinity;
        // The node farthest from the ship wins, plus an index-based jitter of 0 to 6 units. For
        // example, node 0 at 40 units gets about 2.47 jitter (42.47), and node 1 at 41 gets about
        // 4.49 (45.49), so node 1 is chosen. Strict > keeps the earlier node on ties.
        for (int i = 0; i < nodes.Length; i++)
        {
            GameObject node = nodes[i];
            if (node == null || !node.activeInHierarchy)
            {
                continue;
            }

            float distanceFromShip = Vector3.Distance(node.transform.position, shipPosition);
            // The jitter depends only on i, so the same node order always yields the same choice.
            float jitter = Mathf.Abs(Mathf.Sin((i + 1) * 12.9898f)) * 6f;
            float score = distanceFromShip + jitter;
            if (score > selectedScore)
            {
                selectedScore = score;
                selectedNode = node;
            }
        }

        if (selectedNode == null)
        {
            return false;
        }

        // The candidate is snapped to the NavMesh within 4 units when a result is reported and
        // lifted 0.35 again. Otherwise the raw node position plus lift is used. The yaw is random.
        Vector3 candidate = selectedNode.transform.position + (Vector3.up * 0.35f);
        if (RoundManager.Instance != null)
        {
            Vector3 navMeshPosition = RoundManager.Instance.GetNavMeshPosition(candidate, default, 4f);
            if (RoundManager.Instance.GotNavMeshPositionResult)
            {
                candidate = navMeshPosition + (Vector3.up * 0.35f);
            }
        }

        position = candidate;
        rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        return true;
    }

    /// <summary>
    /// Three tiers. Inside the break window after the first scan, the snapshot is returned even
    /// when forceRefresh is set. Outside it, the cached array is returned until its expiry unless a
    /// refresh is forced. A full search includes inactive objects, and a null result becomes an
    /// empty array.
    /// </summary>
    private static GrabbableObject[] GetRestoreItemCandidates(bool forceRefresh)
    {
        if (_restoreItemScanTakenForBreak)
        {
            return _outageItemScan;
        }

        if (!forceRefresh && UnityEngine.Time.realtimeSinceStartup < _outageItemScanExpiresAt)
        {
            return _outageItemScan;
        }

        _outageItemScan = Object.FindObjectsOfType<GrabbableObject>(true) ?? Array.Empty<GrabbableObject>();
        _outageItemScanExpiresAt = UnityEngine.Time.realtimeSinceStartup + OutageItemScanLifetimeSeconds;
        // Only a scan that really ran inside the window marks it taken and counts toward the break
        // report.
        if (_restoreItemScanSharedForBreak)
        {
            _restoreItemScanTakenForBreak = true;
            _restoreItemScansForBreak++;
        }

        return _outageItemScan;
    }

    /// <summary>
    /// A negative-infinity expiry makes the next call outside a break window always rescan, since
    /// realtimeSinceStartup is never below it.
    /// </summary>
    private static void InvalidateRestoreItemCandidates()
    {
        _outageItemScan = Array.Empty<GrabbableObject>();
        _outageItemScanExpiresAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Items whose GameObject is not in a valid, loaded scene are excluded from the spare search.
    /// </summary>
    private static bool IsInLoadedScene(GrabbableObject item)
    {
        return item.gameObject.scene.IsValid() && item.gameObject.scene.isLoaded;
    }

    /// <summary>
    /// The ship flags are set only when the spawn really ended up under the given parent. Otherwise
    /// it only logs a warning.
    /// </summary>
    private static void MarkSpareBatteryAboardShip(NetworkObject spawnedObject, Transform ship)
    {
        GrabbableObject item = spawnedObject != null ? spawnedObject.GetComponent<GrabbableObject>() : null;
        if (item == null || ship == null)
        {
            return;
        }

        if (item.transform.parent != ship)
        {
            ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] Spare battery could not be parented to the ship; it will not travel with it.");
            return;
        }

        item.isInShipRoom = true;
        item.isInElevator = true;
        item.isInFactory = false;
    }

    /// <summary>
    /// Fields are cleared before the despawn attempt, so the controller forgets the spare even if
    /// despawning throws. A holder drops all held items first. A networked object is despawned with
    /// destroy, and an unspawned one is destroyed locally.
    /// </summary>
    private void DespawnTrackedSpareBattery()
    {
        NetworkObject spawnedObject = _spawnedSpareBatteryNetworkObject;
        _spawnedSpareBatteryNetworkObject = null;
        _spareBatterySpawnedForEmergency = false;
        if (spawnedObject == null)
        {
            return;
        }

        try
        {
            GrabbableObject item = spawnedObject.GetComponent<GrabbableObject>();
            if (item != null && item.isHeld && item.playerHeldBy != null)
            {
                item.playerHeldBy.DropAllHeldItemsAndSyncNonexact();
            }

            if (spawnedObject.IsSpawned)
            {
                spawnedObject.Despawn(true);
            }
            else if (spawnedObject.gameObject != null)
            {
                Object.Destroy(spawnedObject.gameObject);
            }
        }
        catch (Exception ex)
        {
            LogVerbose("Could not despawn the tracked spare battery: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first spare in the candidate list that is not the registered prefab, is in a
    /// loaded scene, and has a spawned, live NetworkObject. The order follows the scan array.
    /// </summary>
    private static bool TryFindExistingSpareBattery(out NetworkObject networkObject, bool forceRefresh)
    {
        networkObject = null;
        GrabbableObject[] candidates = GetRestoreItemCandidates(forceRefresh);
        if (candidates == null)
        {
            return false;
        }

        for (int i = 0; i < candidates.Length; i++)
        {
            GrabbableObject item = candidates[i];
            if (item == null || item.gameObject == SpareBatteryItemRegistry.Prefab || !IsInLoadedScene(item))
            {
                continue;
            }

            if (!SpareBatteryItemRegistry.IsSpareBatteryObject(item))
            {
                continue;
            }

            // Falls back to GetComponent when the item's NetworkObject property is null.
            NetworkObject candidate = item.NetworkObject != null ? item.NetworkObject : item.GetComponent<NetworkObject>();
            if (IsSpawnedObjectAlive(candidate))
            {
                networkObject = candidate;
                return true;
            }
        }

        return false;
    }

    private static bool IsSpawnedObjectAlive(NetworkObject networkObject)
    {
        // Uses Unity's overloaded null checks, so destroyed objects also count as not alive.
        return networkObject != null
            && networkObject.IsSpawned
            && networkObject.gameObject != null;
    }

    /// <summary>
    /// Returns early only when the battery is intact and power is online, so a request is still
    /// possible while power is offline without a break. The host handles it directly with client id
    /// 0. A client sends whether the held item is an apparatus.
    /// </summary>
    internal void RequestBatteryRestoreFromLocalPlayer()
    {
        if (!_batteryBroken && _shipPowerOnline)
        {
            return;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null)
        {
            return;
        }

        if (!TryGetHeldRestoreItem(localPlayer, out GrabbableObject heldItem))
        {
            return;
        }

        if (IsServer())
        {
            ServerHandleBatteryRestoreRequest(0UL, localPlayer);
            return;
        }

        SendBatteryRestoreRequest(usedApparatus: IsApparatusObject(heldItem));
    }

    /// <summary>
    /// Unlike the restore request, no held item is checked locally before sending or handling.
    /// </summary>
    internal void RequestTechnicianBatteryRepairFromLocalPlayer()
    {
        if (!_batteryBroken)
        {
            return;
        }

        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer == null)
        {
            return;
        }

        if (IsServer())
        {
            ServerHandleTechnicianRepairRequest(0UL, localPlayer);
            return;
        }

        SendTechnicianRepairRequest();
    }

    /// <summary>
    /// Server only; clients get the critical event through the broadcast.
    /// </summary>
    internal void NotifyBatteryCriticalFromServer()
    {
        if (!IsServer())
        {
            return;
        }

        BroadcastAbilityEvent(AbilityBatteryCritical);
        // The server plays the alarm locally as well.
        PlayBatteryCriticalLocal();
    }

    /// <summary>
    /// The critical pulse is skipped while the battery is broken, power is offline or the failure
    /// effects are running, so it cannot overlap the failure sequence.
    /// </summary>
    private void PlayBatteryCriticalLocal()
    {
        if (_batteryBroken || !_shipPowerOnline || _batteryFailureLocalEffectsCoroutine != null)
        {
            return;
        }

        _batteryWarnings.Pulse(critical: true);
    }

    /// <summary>
    /// Resets every outage field, including the tracked spare reference (the object itself is not
    /// despawned here). It brings power back, runs the local feedback, broadcasts, and reports a
    /// world noise.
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
        // Power is raised to at least 55% of capacity and never lowered. With capacity 100 and
        // power 20 it becomes 55, while power 70 stays 70.
        _power = Mathf.Max(_power, GetPowerCapacity() * 0.55f);
        MarkPowerDisplayDirty();
        _lastBatteryFeedbackAt = 0f;
        StopBatteryFailureSequences();
        SetShipAlarmAnimation(false);
        ApplyEmergencyProtocol(active: false);
        OnBatteryRestoredLocal(usedApparatus);
        BroadcastPowerState();
        BroadcastAbilityEvent(usedApparatus ? AbilityBatteryRestored : AbilityBatteryRestoredSpare);
        ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] Ship power restored by {(usedApparatus ? "apparatus" : "spare battery")}.");
        // The noise comes from the battery socket when one exists, otherwise from the restoring
        // player. With neither, no noise is reported.
        if (TryGetBatterySocketPosition(out Vector3 socketPosition))
        {
            ReportWorldNoise("battery_restore", socketPosition, restoredBy);
        }
        else if (restoredBy != null)
        {
            ReportWorldNoise("battery_restore", restoredBy.transform.position, restoredBy);
        }
    }

    private static void ReportWorldNoise(string noiseKind, Vector3 position, PlayerControllerB causedBy)
    {
        // ulong.MaxValue stands for no causing player.
        ZENRIRIXCore.Modules.Environment.EnvironmentalNoise.Report(
            noiseKind,
            position.x,
            position.y,
            position.z,
            causedBy != null ? causedBy.actualClientId : ulong.MaxValue);
    }

    /// <summary>
    /// The docked visual appears only for an apparatus restore. The dock sound plays at the socket
    /// with a 30-unit range, or falls back to a ship-audible one-shot.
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

        if (TryGetBatterySocketPosition(out Vector3 socketPosition))
        {
            PlayWorldOneShot(_batteryDockClip, socketPosition, volume: 0.9f, maxDistance: 30f);
        }
        else
        {
            PlayShipAudibleOneShot(_batteryDockClip, 0.9f);
        }
    }

    /// <summary>
    /// Counts only living, player-controlled players. It returns false during a free repair even if
    /// someone is carrying an item.
    /// </summary>
    internal bool IsAnyPlayerHoldingRestoreItem()
    {
        // A free repair needs no restore item.
        if (BatteryFreeRepairAvailable)
        {
            return false;
        }

        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return false;
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && IsCarryingRestoreItem(player))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A LungProp always counts. Otherwise the item's property name, or its GameObject name, is
    /// matched case-insensitively for "apparatus" or "lung"; for example, "Apparatus" matches.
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

        string itemName = item.itemProperties != null ? item.itemProperties.itemName : item.name;
        if (string.IsNullOrWhiteSpace(itemName))
        {
            return false;
        }

        return itemName.IndexOf("apparatus", StringComparison.OrdinalIgnoreCase) >= 0
            || itemName.IndexOf("lung", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static PlayerControllerB FindPlayerByClientId(ulong clientId)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return null;
        }

        // Fast path through the client-to-slot map with a bounds check. The slot's player is
        // returned without the controlled check used by the linear fallback below.
        if (round.ClientPlayerList != null
            && round.ClientPlayerList.TryGetValue(clientId, out int slot)
            && slot >= 0 && slot < players.Length)
        {
            return players[slot];
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player != null && player.isPlayerControlled && player.actualClientId == clientId)
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// Config values default to 30 and 20 when their entries are null.
    /// </summary>
    private static float BatteryNoiseHearingRange =>
        TelviVia.Bootstrap.ShipSystemsBootstrap.BatteryNoiseHearingRange?.Value ?? 30f;

    private static float BatteryNoiseTriggerCooldown =>
        TelviVia.Bootstrap.ShipSystemsBootstrap.BatteryNoiseTriggerCooldown?.Value ?? 20f;

    /// <summary>
    /// Server tick for door noise. Leaving the landed state, or the ship starting to leave, resets
    /// all noise state once on that transition.
    /// </summary>
    private void ServerTickBatteryNoise()
    {
        if (!IsServer())
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        bool landedNow = IsLandedOnMoon() && !round.shipIsLeaving;
        if (_batteryNoiseLandedLastTick && !landedNow)
        {
            ResetBatteryNoiseState();
        }

        // Stored for the edge check on the next tick.
        _batteryNoiseLandedLastTick = landedNow;

        bool saboteurWindow = landedNow && IsBatterySabotageAvailable();
        bool doorClosed = round != null && round.hangarDoorsClosed;
        // The door watch decides from door state, the sabotage window and time whether a door
        // noise fires this tick. The noise uses the configured range at 0.9 loudness and never
        // counts as inside a closed ship.
        if (!_batteryDoorNoiseWatch.Observe(doorClosed, saboteurWindow, Time.realtimeSinceStartup))
        {
            return;
        }

        TriggerBatteryNoise(GetBatteryDoorNoisePosition(round), new BatteryNoiseEvent
        {
            Range = BatteryNoiseHearingRange,
            Loudness = 0.9f,
            InsideClosedShip = false
        }, "door");
    }

    /// <summary>
    /// The HangarShipDoor lookup is cached per StartOfRound instance and repeated only when that
    /// instance changes. The position falls back from the outside door point, to the door
    /// transform, to the elevator, to the ship itself.
    /// </summary>
    private Vector3 GetBatteryDoorNoisePosition(StartOfRound ship)
    {
        if (_batteryNoiseDoorShip != ship)
        {
            _batteryNoiseDoorShip = ship;
            _batteryNoiseDoor = Object.FindObjectOfType<HangarShipDoor>();
        }

        if (_batteryNoiseDoor != null)
        {
            return _batteryNoiseDoor.outsideDoorPoint != null
                ? _batteryNoiseDoor.outsideDoorPoint.position
                : _batteryNoiseDoor.transform.position;
        }

        return ship.elevatorTransform != null ? ship.elevatorTransform.position : ship.transform.position;
    }

    /// <summary>
    /// Local voice path. Leaving the moon resets the send cooldown. The host triggers noise
    /// directly with the caller's values. A client sends at most one message per cooldown window,
    /// carrying only range and loudness.
    /// </summary>
    internal void OnLocalVoiceNoise(Vector3 position, float range, float loudness, bool insideClosedShip)
    {
        if (!IsLandedOnMoon())
        {
            _batteryVoiceSendCooldown.Reset();
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        if (!SystemsEnabled || round.shipIsLeaving)
        {
            return;
        }

        GameNetworkManager networkManager = GameNetworkManager.Instance;
        if (!IsBatteryVoicePlayerNearShip(
            networkManager != null ? networkManager.localPlayerController : null,
            round))
        {
            return;
        }

        if (IsServer())
        {
            TriggerBatteryNoise(position, new BatteryNoiseEvent
            {
                Range = range,
                Loudness = loudness,
                InsideClosedShip = insideClosedShip
            }, "voice");
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || !manager.IsClient || manager.CustomMessagingManager == null)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (!_batteryVoiceSendCooldown.IsReady(now))
        {
            return;
        }

        _batteryVoiceSendCooldown.Consume(now, BatteryNoiseTriggerCooldown);

        // 8 bytes hold the two floats and match the server's TryBeginRead(8).
        using var writer = new FastBufferWriter(8, Allocator.Temp);
        writer.WriteValueSafe(range);
        writer.WriteValueSafe(loudness);
        SendToServer(MsgBatteryVoiceNoise, writer);
    }

    /// <summary>
    /// Id 0 is the host, whose voice goes through OnLocalVoiceNoise directly. The sender throttle
    /// is spent before the payload is read, so a message that fails to read still uses that
    /// sender's window.
    /// </summary>
    private void OnReceiveBatteryVoiceNoise(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer() || !SystemsEnabled || senderClientId == 0UL || !IsLandedOnMoon())
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        if (round.shipIsLeaving)
        {
            return;
        }

        PlayerControllerB sender = FindPlayerByClientId(senderClientId);
        if (!IsBatteryVoicePlayerNearShip(sender, round))
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (!_batteryNoiseSenderThrottle.TryAccept(senderClientId, now, BatteryNoiseTriggerCooldown))
        {
            return;
        }

        if (!reader.TryBeginRead(8))
        {
            return;
        }

        try
        {
            reader.ReadValueSafe(out float range);
            reader.ReadValueSafe(out float loudness);
            // NaN values are dropped. Range is clamped to 3–36 and loudness to 0.6–0.9, so a range
            // of 100 becomes 36. The position and the closed-ship flag come from server state, not
            // from the message.
            if (float.IsNaN(range) || float.IsNaN(loudness))
            {
                return;
            }

            TriggerBatteryNoise(sender.transform.position, new BatteryNoiseEvent
            {
                Range = Mathf.Clamp(range, 3f, 36f),
                Loudness = Mathf.Clamp(loudness, 0.6f, 0.9f),
                InsideClosedShip = round.hangarDoorsClosed && sender.isInHangarShipRoom
            }, "voice");
        }
        catch (Exception ex)
        {
            // Warns only once for this controller, however many reads fail.
            if (!_warnedBatteryVoiceRequest)
            {
                _warnedBatteryVoiceRequest = true;
                ModuleLog.ShipSystems.LogWarning($"[MITEZOShipSystems] Battery voice noise request failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Null, dead or uncontrolled players, or a missing ship, never count as near.
    /// </summary>
    private static bool IsBatteryVoicePlayerNearShip(PlayerControllerB player, StartOfRound ship)
    {
        if (player == null || player.isPlayerDead || !player.isPlayerControlled || ship == null)
        {
            return false;
        }

        if (!player.isInHangarShipRoom)
        {
            // Outside the ship room, a player counts only within BatteryVoiceShipDistance of the
            // inner room bounds, compared as a squared distance.
            return ship.shipInnerRoomBounds != null
                && ship.shipInnerRoomBounds.bounds.SqrDistance(player.transform.position)
                    <= BatteryVoiceShipDistance * BatteryVoiceShipDistance;
        }

        // Players inside the ship room always count.
        return true;
    }

    /// <summary>
    /// Server-only core of the noise path. The global cooldown is checked first but consumed only
    /// after an enemy was actually forced onto the battery, so failed attempts do not start it.
    /// </summary>
    private void TriggerBatteryNoise(Vector3 position, BatteryNoiseEvent noise, string source)
    {
        if (!IsServer() || !IsBatterySabotageAvailable())
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.shipIsLeaving)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (!_batteryNoiseCooldown.IsReady(now))
        {
            return;
        }

        RoundManager roundManager = RoundManager.Instance;
        if (roundManager == null || roundManager.SpawnedEnemies == null)
        {
            return;
        }

        // The two lists stay parallel, so the index SelectTarget returns also picks the matching
        // enemy.
        _batteryNoiseListeners.Clear();
        _batteryNoiseEnemies.Clear();

        // Inside a closed ship the range is halved, so 30 becomes 15.
        float effectiveRange = noise.InsideClosedShip ? noise.Range * 0.5f : noise.Range;
        for (int i = 0; i < roundManager.SpawnedEnemies.Count; i++)
        {
            EnemyAI enemy = roundManager.SpawnedEnemies[i];
            if (enemy == null)
            {
                continue;
            }

            BatterySaboteurKind kind = BatterySabotageDirector.GetSaboteurKind(enemy);
            PlayerControllerB target = enemy.targetPlayer;
            // A target counts as reachable only when alive, controlled, and not sealed inside the
            // ship room behind closed doors.
            bool hasReachablePlayerTarget =
                target != null
                && !target.isPlayerDead
                && target.isPlayerControlled
                && (!target.isInHangarShipRoom || !round.hangarDoorsClosed);
            float distance = Vector3.Distance(enemy.transform.position, position);

            _batteryNoiseListeners.Add(new BatteryNoiseListener
            {
                Kind = kind,
                Alive = !enemy.isEnemyDead,
                Outdoor = enemy.isOutside,
                AlreadyTargeted = BatterySabotageDirector.IsBatteryTargetActive(enemy),
                HasReachablePlayerTarget = BatteryNoiseTrigger.HasReachablePlayerTarget(
                    kind,
                    enemy.currentBehaviourStateIndex,
                    hasReachablePlayerTarget),
                Distance = distance,
                Occluded = kind == BatterySaboteurKind.Dog && distance <= effectiveRange
                    ? Physics.Linecast(enemy.transform.position, position, 256)
                    : false
            });
            _batteryNoiseEnemies.Add(enemy);
        }

        // The configured hearing range is passed separately from the event's own range. A negative
        // index means no enemy qualified.
        int index = BatteryNoiseTrigger.SelectTarget(_batteryNoiseListeners, noise, BatteryNoiseHearingRange);
        if (index < 0)
        {
            return;
        }

        EnemyAI selected = _batteryNoiseEnemies[index];
        if (!BatterySabotageDirector.TryForceBatteryTarget(selected))
        {
            return;
        }

        _batteryNoiseCooldown.Consume(now, BatteryNoiseTriggerCooldown);
        BatteryNoiseListener candidate = _batteryNoiseListeners[index];
        string enemyName = selected.enemyType != null ? selected.enemyType.enemyName : selected.name;
        ModuleLog.ShipSystems.LogInfo($"Battery noise trigger: {source} at {position} -> {enemyName} ({candidate.Kind}, {candidate.Distance:0.0} m)");
    }

    /// <summary>
    /// Also drops the cached door, so the next door lookup searches again.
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

    /// <summary>
    /// The reserve cell upgrade adds its extra breaks to the base allowance.
    /// </summary>
    internal static int BatteryBreaksAllowedThisRound =>
        BaseBatteryBreaksPerRound + (TelviVia.ShipSystems.Upgrades.ReserveCell.ReserveCellHost.Installed ? ReserveCellExtraBreaks : 0);

    /// <summary>
    /// Spent once the count reaches the allowance; for example, an allowance of 2 after two breaks.
    /// </summary>
    internal bool BatteryBreakSpentThisRound => _batteryBreaksThisRound >= BatteryBreaksAllowedThisRound;

    /// <summary>
    /// A free repair applies only while the battery is broken.
    /// </summary>
    public bool BatteryFreeRepairAvailable =>
        _batteryBroken && _batteryFreeRepairThisOutage;

    internal string RestoreItemDisplayName
    {
        get
        {
            if (_restoreUsesSpareBattery)
            {
                return "spare battery";
            }

            return "apparatus";
        }
    }

    /// <summary>
    /// Priority: free repair, then spare battery, then apparatus.
    /// </summary>
    internal string RestoreRecoveryObjectiveText
    {
        get
        {
            if (BatteryFreeRepairAvailable)
            {
                return "Repair the battery";
            }

            return _restoreUsesSpareBattery ? "Find spare battery" : "Recover the apparatus";
        }
    }

    /// <summary>
    /// The cached flag is reported only while systems are enabled.
    /// </summary>
    internal bool IsRestoreRecoveryActionableInOrbit
    {
        get => SystemsEnabled && _restoreRecoveryActionableInOrbit;
    }

    /// <summary>
    /// True when the emergency protocol is active and either a free repair is available or an
    /// apparatus is on the ship.
    /// </summary>
    private void RefreshRestoreRecoveryActionability()
    {
        _restoreRecoveryActionableInOrbit = EmergencyProtocolActive
            && (BatteryFreeRepairAvailable || HasApparatusOnShip());
    }
}
