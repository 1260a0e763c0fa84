/*
 * Replicates ship power, fuel chute, battery sabotage targets and battery events between the host
 * and clients over named custom messages. BuildNetworkHandlers binds each message name to a
 * receive handler, and its registration events hook client connects and clear the client-side
 * mirrored state. Server-side Broadcast methods write fields into temporary FastBufferWriters and
 * send them through SendToAll or SendToClient, while clients send requests through SendToServer.
 * Each receive handler first checks who sent it and which role it runs in, then reads fields in
 * the exact order the sender wrote them, logging a warning when a payload is malformed. On the
 * server, every power publish is followed by a battery-target publish to the same audience.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Upgrades.SurgeGuard;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems.Layout;

internal sealed partial class ShipSystemsController
{
    /// <summary>
    /// Built once through the lazy NetworkHandlers property. Each name must match the one used by
    /// the matching Send call, or the payload is never delivered to its handler.
    /// </summary>
    private NamedMessageRegistration BuildNetworkHandlers()
    {
        var registration = new NamedMessageRegistration(
            "ship systems",
            new NamedMessageHandler(MsgPowerState, OnReceivePowerState),
            new NamedMessageHandler(MsgFuelState, OnReceiveFuelState),
            new NamedMessageHandler(MsgStateRequest, OnReceiveStateRequest),
            new NamedMessageHandler(MsgFuelRouteDenied, OnReceiveFuelRouteDenied),
            new NamedMessageHandler(MsgFuelChuteFeedback, OnReceiveFuelChuteFeedback),
            new NamedMessageHandler(MsgFuelChuteToggleRequest, OnReceiveFuelChuteToggleRequest),
            new NamedMessageHandler(MsgFuelChuteState, OnReceiveFuelChuteState),
            new NamedMessageHandler(MsgAbilityEvent, OnReceiveAbilityEvent),
            new NamedMessageHandler(MsgBatteryRestore, OnReceiveBatteryRestore),
            new NamedMessageHandler(MsgTechnicianRepair, OnReceiveTechnicianRepair),
            new NamedMessageHandler(MsgChuteTransfer, OnReceiveChuteTransfer),
            new NamedMessageHandler(MsgBatteryDamage, OnReceiveBatteryDamage),
            new NamedMessageHandler(MsgBatteryDamageFeedback, OnReceiveBatteryDamageFeedback),
            new NamedMessageHandler(MsgBatteryTargets, OnReceiveBatteryTargets),
            new NamedMessageHandler(MsgBatteryTargetRequest, OnReceiveBatteryTargetRequest),
            new NamedMessageHandler(MsgBatteryVoiceNoise, OnReceiveBatteryVoiceNoise),
            new NamedMessageHandler(MsgRestoreItemConsumed, OnReceiveRestoreItemConsumed),
            new NamedMessageHandler(MsgBatteryShock, OnReceiveBatteryShock));
        // Runs when the handlers attach to a manager. The fuel policy is reset and initial state
        // requested here, so a peer that registers after the session started still gets
        // synchronised.
        registration.Registered += manager =>
        {
            manager.OnClientConnectedCallback += OnPolicyClientConnected;
            ResetFuelPolicy();
            RequestInitialState();
            LogVerbose("Network handlers registered.");
        };
        // Removes the same callback added on registration, so repeated register and detach cycles
        // do not stack connect handlers. Clearing the shadows makes the next received snapshot
        // re-apply the emergency protocol from scratch.
        registration.Unregistering += manager =>
        {
            manager.OnClientConnectedCallback -= OnPolicyClientConnected;
            ResetReplicatedStateShadows();
        };
        return registration;
    }

    /// <summary>
    /// The server pushes fuel and power to the newly connected client only. On a client, only its
    /// own connect triggers a state request, and connects of other clients are ignored.
    /// </summary>
    private void OnPolicyClientConnected(ulong clientId)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null) return;
        if (IsServer())
        {
            BroadcastFuelState(clientId);
            BroadcastPowerState(clientId);
        }
        else if (clientId == manager.LocalClientId)
        {
            RequestInitialState();
        }
    }

    /// <summary>
    /// The ??= keeps a single registration object, so EnsureRegistered and Detach always act on the
    /// same handler set.
    /// </summary>
    private NamedMessageRegistration NetworkHandlers => _networkHandlers ??= BuildNetworkHandlers();

    private void EnsureNetworkHandlers()
    {
        NetworkHandlers.EnsureRegistered();
    }

    private void UnregisterNetworkHandlers()
    {
        NetworkHandlers.Detach();
    }

    /// <summary>
    /// The null shadows make the first later snapshot fail the equality check in
    /// ApplyReceivedPowerSnapshot, which forces ApplyEmergencyProtocol to run. A null sent version
    /// differs from any non-null TargetVersion, so the server tick rebroadcasts the targets.
    /// </summary>
    private void ResetReplicatedStateShadows()
    {
        ResetFuelPolicy();
        _appliedPowerVisualOnline = null; _appliedEmergencyProtocolActive = null; _lastReceivedPowerOnline = null; _lastReceivedBatteryBroken = null;
        _restoreRecoveryActionableInOrbit = false;
        BatterySabotageDirector.ClearReplicatedTargets();
        _sentBatteryTargetVersion = null; ResetBatteryNoiseState();
    }

    /// <summary>
    /// The display is marked dirty before the server check, so clients calling this still refresh
    /// their own readout. Only the server goes on to serialize and send.
    /// </summary>
    private void BroadcastPowerState(ulong? targetClientId = null)
    {
        MarkPowerDisplayDirty();
        if (!IsServer()) return;
        RefreshRestoreRecoveryActionability();
        var snapshot = CapturePowerSnapshot();
        // Two 4-byte floats plus six 1-byte bools give 14 bytes, one for each snapshot field. The
        // write order below must stay identical to the read order in OnReceivePowerState.
        const int bytes = sizeof(float) * 2 + sizeof(bool) * 6;
        using var writer = new FastBufferWriter(bytes, Allocator.Temp);
        writer.WriteValueSafe(snapshot.Power);
        writer.WriteValueSafe(snapshot.Capacity);
        writer.WriteValueSafe(snapshot.Online);
        writer.WriteValueSafe(snapshot.Broken);
        writer.WriteValueSafe(snapshot.RestoreObjective);
        writer.WriteValueSafe(snapshot.UsesSpareBattery);
        writer.WriteValueSafe(snapshot.FreeRepair);
        writer.WriteValueSafe(snapshot.ShockSpent);
        // Passing a client id sends a catch-up to that one peer, while null publishes to every
        // client.
        if (targetClientId.HasValue)
        {
            SendToClient(MsgPowerState, targetClientId.Value, writer);
        }
        else
        {
            SendToAll(MsgPowerState, writer);
        }
        // Every power publish also revalidates the replicated target set.
        BroadcastBatteryTargets(targetClientId);
    }

    /// <summary>
    /// Sends the sabotage target list as a count followed by that many network object ids.
    /// </summary>
    private void BroadcastBatteryTargets(ulong? targetClientId = null)
    {
        if (!IsServer()) return;
        BatterySabotageDirector.CollectReplicatedTargets(_batteryTargetIds);
        var count = _batteryTargetIds.Count;
        // The warning is logged only once per controller. For example, with 20 targets collected
        // and a cap of 16, a single warning is logged and the first 16 ids are sent.
        if (count > MaxReplicatedBatteryTargets)
        {
            if (!_warnedBatteryTargetCap)
            {
                _warnedBatteryTargetCap = true;
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems] {count} battery targets exceed the replicated cap of {MaxReplicatedBatteryTargets}; clients receive the first {MaxReplicatedBatteryTargets}.");
            }
            count = MaxReplicatedBatteryTargets;
        }
        // The buffer holds a 4-byte count plus 8 bytes per id, so 3 targets need 28 bytes.
        using var writer = new FastBufferWriter(sizeof(int) + (count * sizeof(ulong)), Allocator.Temp);
        writer.WriteValueSafe(count);
        for (var index = 0; index < count; index++)
        {
            var networkObjectId = _batteryTargetIds[index];
            writer.WriteValueSafe(networkObjectId);
        }
        if (targetClientId.HasValue)
        {
            SendToClient(MsgBatteryTargets, targetClientId.Value, writer);
        }
        else
        {
            SendToAll(MsgBatteryTargets, writer);
            // Only a broadcast to all clients records the version. A one-client catch-up leaves it
            // unchanged, so it never marks the other clients as up to date.
            _sentBatteryTargetVersion = BatterySabotageDirector.TargetVersion;
        }
    }

    /// <summary>
    /// Polled on the server. It rebroadcasts to everyone whenever the director's target version has
    /// moved since the last full broadcast.
    /// </summary>
    private void ServerTickBatteryTargetReplication()
    {
        if (_sentBatteryTargetVersion != BatterySabotageDirector.TargetVersion) BroadcastBatteryTargets();
    }

    /// <summary>
    /// Client-only: a host returns without sending. The payload is the object id followed by the
    /// flag, which is the order OnReceiveBatteryTargetRequest reads.
    /// </summary>
    internal void SendBatteryTargetRequest(ulong networkObjectId, bool target)
    {
        if (IsServer()) return;
        using var writer = new FastBufferWriter(sizeof(ulong) + sizeof(bool), Allocator.Temp);
        writer.WriteValueSafe(networkObjectId);
        writer.WriteValueSafe(target);
        SendToServer(MsgBatteryTargetRequest, writer);
    }

    /// <summary>
    /// Blank or whitespace text falls back to the default message, and the result travels as a
    /// FixedString128Bytes.
    /// </summary>
    private void BroadcastFuelRouteDenied(string denialText)
    {
        if (!IsServer()) return;
        var text = (FixedString128Bytes)(string.IsNullOrWhiteSpace(denialText)
            ? "Insufficient ship fuel for that route."
            : denialText);
        // The 160-byte buffer is larger than the 128-byte fixed string it carries.
        using var writer = new FastBufferWriter(160, Allocator.Temp);
        writer.WriteValueSafe(in text);
        SendToAll(MsgFuelRouteDenied, writer);
    }

    /// <summary>
    /// Sends a single int ability code that OnReceiveAbilityEvent switches on.
    /// </summary>
    private void BroadcastAbilityEvent(int ability)
    {
        if (!IsServer()) return;
        using var writer = new FastBufferWriter(sizeof(int), Allocator.Temp);
        writer.WriteValueSafe(ability);
        SendToAll(MsgAbilityEvent, writer);
    }

    /// <summary>
    /// There is no role check here. SendToServer only requires IsClient, which a host also
    /// satisfies, and the receiver acts only on the server.
    /// </summary>
    private void SendBatteryRestoreRequest(bool usedApparatus)
    {
        using var writer = new FastBufferWriter(sizeof(bool), Allocator.Temp);
        writer.WriteValueSafe(usedApparatus);
        SendToServer(MsgBatteryRestore, writer);
    }

    /// <summary>
    /// The payload is empty, so the message name alone carries the request. The server identifies
    /// the requester from senderClientId.
    /// </summary>
    private void SendTechnicianRepairRequest()
    {
        using var writer = new FastBufferWriter(1, Allocator.Temp);
        SendToServer(MsgTechnicianRepair, writer);
    }

    /// <summary>
    /// Goes from the server to one client, written as slot then object id, the order
    /// OnReceiveRestoreItemConsumed reads.
    /// </summary>
    private void SendRestoreItemConsumed(ulong clientId, int slot, ulong networkObjectId)
    {
        using var writer = new FastBufferWriter(sizeof(int) + sizeof(ulong), Allocator.Temp);
        writer.WriteValueSafe(slot);
        writer.WriteValueSafe(networkObjectId);
        SendToClient(MsgRestoreItemConsumed, clientId, writer);
    }

    /// <summary>
    /// The server plays the arc locally before sending, because clients skip this message on the
    /// host. An attacker that is not spawned is encoded as id 0.
    /// </summary>
    internal void BroadcastBatteryShock(EnemyAI attacker, Vector3 socket, SurgeGuardOutcome outcome)
    {
        if (!IsServerRuntime() || attacker == null) return;
        var arcTransform = attacker.transform;
        var arcTarget = arcTransform.position + (Vector3.up * BatteryShockBodyHeight);
        SurgeGuardArc.Play(socket, arcTransform, arcTarget);
        var networkObjectId = attacker.IsSpawned ? attacker.NetworkObjectId : 0UL;
        // The buffer holds an 8-byte id, two Vector3 values of three floats each (24 bytes) and a
        // 1-byte outcome, 33 bytes in total.
        using var writer = new FastBufferWriter(sizeof(ulong) + (sizeof(float) * 6) + sizeof(byte), Allocator.Temp);
        writer.WriteValueSafe(networkObjectId);
        writer.WriteValueSafe(socket);
        writer.WriteValueSafe(arcTarget);
        var outcomeByte = (byte)outcome;
        writer.WriteValueSafe(outcomeByte);
        SendToAll(MsgBatteryShock, writer);
    }

    /// <summary>
    /// The send helpers drop the message silently when there is no manager or messaging manager, or
    /// when the local role is wrong. Broadcasts and targeted sends require IsServer, and
    /// SendToServer requires IsClient.
    /// </summary>
    private static void SendToAll(string messageName, FastBufferWriter writer)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || manager.CustomMessagingManager == null || !manager.IsServer) return;
        manager.CustomMessagingManager.SendNamedMessageToAll(messageName, writer);
    }

    private static void SendToServer(string messageName, FastBufferWriter writer)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || manager.CustomMessagingManager == null || !manager.IsClient) return;
        manager.CustomMessagingManager.SendNamedMessage(messageName, NetworkManager.ServerClientId, writer);
    }

    private static void SendToClient(string messageName, ulong targetClientId, FastBufferWriter writer)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || manager.CustomMessagingManager == null || !manager.IsServer) return;
        manager.CustomMessagingManager.SendNamedMessage(messageName, targetClientId, writer);
    }

    /// <summary>
    /// Clients only, and only from the server. A snapshot is applied only after every field has
    /// been read.
    /// </summary>
    private void OnReceivePowerState(ulong senderClientId, FastBufferReader reader)
    {
        if (IsServer() || !SystemsEnabled || !IsServerMessage(senderClientId)) return;
        try
        {
            reader.ReadValueSafe(out float receivedPower);
            reader.ReadValueSafe(out float receivedCapacity);
            reader.ReadValueSafe(out bool receivedOnline);
            reader.ReadValueSafe(out bool receivedBroken);
            reader.ReadValueSafe(out bool receivedRestoreObjective);
            reader.ReadValueSafe(out bool receivedUsesSpareBattery);
            var receivedFreeRepair = false;
            // The trailing free-repair and shock flags are optional. A payload that ends after the
            // first six fields leaves both as false instead of throwing.
            if (reader.Length - reader.Position >= sizeof(bool))
                reader.ReadValueSafe(out receivedFreeRepair);
            var receivedShockSpent = false;
            if (reader.Length - reader.Position >= sizeof(bool))
                reader.ReadValueSafe(out receivedShockSpent);
            var snapshot = new ShipPowerSnapshot(receivedPower, receivedCapacity, receivedOnline, receivedBroken,
                receivedRestoreObjective, receivedUsesSpareBattery, receivedFreeRepair, receivedShockSpent);
            ApplyReceivedPowerSnapshot(snapshot);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed power state: {exception.Message}");
        }
    }

    /// <summary>
    /// The client accepts the target list only from the server.
    /// </summary>
    private void OnReceiveBatteryTargets(ulong senderClientId, FastBufferReader reader)
    {
        if (IsServer() || !IsServerMessage(senderClientId)) return;
        try
        {
            reader.ReadValueSafe(out int count);
            // The payload is validated before the list is cleared, so a bad message keeps the
            // previous targets. For example, a count of 3 needs at least 24 bytes left to read.
            if (count < 0 || count > MaxReplicatedBatteryTargets || reader.Length - reader.Position < count * sizeof(ulong))
            {
                ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed battery targets: count={count}.");
                return;
            }
            // On clients the same list used by the server for collection is reused as the receive
            // buffer, then handed to the director.
            _batteryTargetIds.Clear();
            for (var index = 0; index < count; index++)
            {
                reader.ReadValueSafe(out ulong networkObjectId);
                _batteryTargetIds.Add(networkObjectId);
            }
            BatterySabotageDirector.ApplyReplicatedTargets(_batteryTargetIds);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed battery targets: {exception.Message}");
        }
    }

    /// <summary>
    /// Server-only. Requests tagged with the server's own client id are ignored, so only remote
    /// clients reach HandleTargetRequest.
    /// </summary>
    private void OnReceiveBatteryTargetRequest(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer() || !SystemsEnabled || senderClientId == NetworkManager.ServerClientId) return;
        try
        {
            reader.ReadValueSafe(out ulong networkObjectId);
            reader.ReadValueSafe(out bool target);
            BatterySabotageDirector.HandleTargetRequest(senderClientId, networkObjectId, target);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed battery target request: {exception.Message}");
        }
    }

    /// <summary>
    /// No payload is read. The server flips its own current state, so two requests that arrive
    /// close together cancel each other out.
    /// </summary>
    private void OnReceiveFuelChuteToggleRequest(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer()) return;
        SetFuelChuteOpen(!FuelChuteOpen, true, true);
    }

    /// <summary>
    /// The client stores the server's chute state and updates only the local chute visual.
    /// </summary>
    private void OnReceiveFuelChuteState(ulong senderClientId, FastBufferReader reader)
    {
        if (IsServer() || !IsServerMessage(senderClientId)) return;
        try
        {
            reader.ReadValueSafe(out bool open);
            _fuelChuteOpen = open;
            _fuelChute?.SetOpenLocal(open, false);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed chute state: {exception.Message}");
        }
    }

    /// <summary>
    /// There is no IsServer check, so the host also shows the tip. Clearing the terminal's credits
    /// cooldown lets the player act again after the denied route.
    /// </summary>
    private void OnReceiveFuelRouteDenied(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServerMessage(senderClientId)) return;
        try
        {
            reader.ReadValueSafe(out FixedString128Bytes denialText);
            HUDManager.Instance?.DisplayTip("SHIP FUEL LOW", denialText.ToString(), true, false, "LC_Tip1");
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null) terminal.useCreditsCooldown = false;
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed fuel denial: {exception.Message}");
        }
    }

    /// <summary>
    /// The host is excluded; only clients play the swallow effect, with the item count and total
    /// value the server sent.
    /// </summary>
    private void OnReceiveFuelChuteFeedback(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServerMessage(senderClientId) || IsServer()) return;
        try
        {
            reader.ReadValueSafe(out int itemCount);
            reader.ReadValueSafe(out int totalValue);
            _fuelChute?.PlaySwallowLocal(itemCount, totalValue);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed chute feedback: {exception.Message}");
        }
    }

    /// <summary>
    /// Values with no matching case, and 9, do nothing. Clients and the host both run the local
    /// effects.
    /// </summary>
    private void OnReceiveAbilityEvent(ulong senderClientId, FastBufferReader reader)
    {
        if (!SystemsEnabled || !IsServerMessage(senderClientId)) return;
        reader.ReadValueSafe(out int ability);
        switch (ability)
        {
            case AbilityBatteryFailureSequence:
                _batteryStation?.ShowBrokenState();
                StartBatteryFailureLocalEffects();
                break;
            case AbilityBatteryBroken:
                _batteryStation?.ShowBrokenState();
                ForceHangarDoorOpenLocal();
                break;
            case AbilityBatteryCritical:
                PlayBatteryCriticalLocal();
                break;
            case AbilityBatteryRestoredSpare:
                OnBatteryRestoredLocal(false);
                SetShipAlarmAnimation(false);
                break;
            case AbilityBatterySabotageHit:
                // If the battery socket cannot be located, the effect plays at the ship elevator
                // position, or at the world origin when that is unavailable too.
                if (!TryGetBatterySocketPosition(out var socketPosition))
                {
                    var startOfRound = StartOfRound.Instance;
                    socketPosition = startOfRound != null && startOfRound.elevatorTransform != null
                        ? startOfRound.elevatorTransform.position : Vector3.zero;
                }
                PlayBatterySabotageFeedbackLocal(socketPosition, 1, false);
                break;
            case AbilityBatteryRestored:
                OnBatteryRestoredLocal(true);
                SetShipAlarmAnimation(false);
                break;
            case AbilityBatterySabotageHitCritical:
                // This uses the same fallback as the non-critical hit, but passes the critical
                // flag to the feedback call.
                if (!TryGetBatterySocketPosition(out var tamperPosition))
                {
                    var startOfRound = StartOfRound.Instance;
                    tamperPosition = startOfRound != null && startOfRound.elevatorTransform != null
                        ? startOfRound.elevatorTransform.position : Vector3.zero;
                }
                PlayBatterySabotageFeedbackLocal(tamperPosition, 1, true);
                break;
            case AbilityBatteryAlarmStop:
                _batteryStation?.EndSabotageAlarm("host-stop");
                break;
            case 9:
                break;
        }
    }

    /// <summary>
    /// Server-only. The request is resolved against the player found from the sender's client id.
    /// </summary>
    private void OnReceiveBatteryRestore(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer()) return;
        ServerHandleBatteryRestoreRequest(senderClientId,
            FindPlayerByClientId(senderClientId));
    }

    /// <summary>
    /// Server-only, with the same lookup of the requesting player by sender id.
    /// </summary>
    private void OnReceiveTechnicianRepair(ulong senderClientId, FastBufferReader reader)
    {
        if (!IsServer()) return;
        ServerHandleTechnicianRepairRequest(senderClientId, FindPlayerByClientId(senderClientId));
    }

    /// <summary>
    /// Reading happens inside the try and applying happens outside it, so an error while applying
    /// is not logged as a malformed message.
    /// </summary>
    private void OnReceiveRestoreItemConsumed(ulong senderClientId, FastBufferReader reader)
    {
        if (IsServer() || !IsServerMessage(senderClientId)) return;
        int slot;
        ulong networkObjectId;
        try
        {
            reader.ReadValueSafe(out slot);
            reader.ReadValueSafe(out networkObjectId);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed restore item consumed: {exception.Message}");
            return;
        }
        ApplyRestoreItemConsumedLocal(slot, networkObjectId);
    }

    private void OnReceiveBatteryShock(ulong senderClientId, FastBufferReader reader)
    {
        // The host already ran the arc -- echoing it to the host would play it twice.
        if (IsServer() || !SystemsEnabled || !IsServerMessage(senderClientId)) return;
        ulong networkObjectId;
        Vector3 arcStart;
        Vector3 arcTarget;
        byte outcomeByte;
        try
        {
            reader.ReadValueSafe(out networkObjectId);
            reader.ReadValueSafe(out arcStart);
            reader.ReadValueSafe(out arcTarget);
            reader.ReadValueSafe(out outcomeByte);
        }
        catch (Exception exception)
        {
            ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed battery shock: {exception.Message}");
            return;
        }
        // Resolves the attacker from the spawn table. Id 0, or an object not spawned on this
        // client, leaves the transform null and the arc still plays toward the sent target point.
        Transform attacked = null;
        var manager = NetworkManager.Singleton;
        if (networkObjectId != 0UL && manager != null && manager.SpawnManager != null
            && manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var networkObject)
            && networkObject != null)
        {
            attacked = networkObject.transform;
        }
        SurgeGuardArc.Play(arcStart, attacked, arcTarget);
        LogVerbose($"Battery shock from the host: {(SurgeGuardOutcome)outcomeByte}, enemy {networkObjectId} {(attacked != null ? "found" : "not spawned here")}.");
    }

    /// <summary>
    /// The constructor argument order must match the field order BroadcastPowerState writes.
    /// </summary>
    private ShipPowerSnapshot CapturePowerSnapshot()
    {
        return new ShipPowerSnapshot(_power, GetPowerCapacity(), _shipPowerOnline, _batteryBroken,
            _restoreObjectiveActive, _restoreUsesSpareBattery, BatteryFreeRepairAvailable, _batteryShockSpent);
    }

    /// <summary>
    /// Power is clamped between 0 and the capacity, with an upper bound of at least 1. For example,
    /// power 120 with capacity 100 becomes 100, and power 0.5 with capacity 0 stays 0.5.
    /// </summary>
    private void ApplyReceivedPowerSnapshot(in ShipPowerSnapshot snapshot)
    {
        _power = Mathf.Clamp(snapshot.Power, 0f, Mathf.Max(1f, snapshot.Capacity));
        _shipPowerOnline = snapshot.Online;
        _batteryBroken = snapshot.Broken;
        _restoreObjectiveActive = snapshot.RestoreObjective;
        _restoreUsesSpareBattery = snapshot.UsesSpareBattery;
        _batteryFreeRepairThisOutage = snapshot.FreeRepair;
        _batteryShockSpentMirror = snapshot.ShockSpent;
        RefreshRestoreRecoveryActionability();
        MarkPowerDisplayDirty();
        // Emergency protocol is re-applied only when the Online or Broken pair changes, or after
        // the shadows are cleared, not on every power tick.
        if (_lastReceivedPowerOnline == snapshot.Online && _lastReceivedBatteryBroken == snapshot.Broken) return;
        _lastReceivedPowerOnline = snapshot.Online;
        _lastReceivedBatteryBroken = snapshot.Broken;
        ApplyEmergencyProtocol(!snapshot.Online || snapshot.Broken);
    }

    /// <summary>
    /// Does not start while a flicker is already running or while the battery failure sequence owns
    /// the visuals.
    /// </summary>
    private void StartCriticalHitFlicker()
    {
        if (_criticalHitFlickerCoroutine != null || _batteryFailureLocalEffectsCoroutine != null) return;
        _criticalHitFlickerCoroutine = StartCoroutine(RunCriticalHitFlicker());
    }

    // One short unpowered breath on a blow the ship keeps standing for.
    private IEnumerator RunCriticalHitFlicker()
    {
        // The visuals go dark for 0.22 real seconds, then return only if the ship is still
        // powered, not broken, and no failure sequence started in the meantime.
        SetShipPowerVisualStateLocal(false);
        yield return new WaitForSecondsRealtime(0.22f);
        if (!_batteryBroken && _shipPowerOnline && _batteryFailureLocalEffectsCoroutine == null)
            SetShipPowerVisualStateLocal(true);
        _criticalHitFlickerCoroutine = null;
    }

    /// <summary>
    /// The sabotage alarm is stopped on every call, even when the failure sequence is already
    /// running, which keeps the sequence to a single instance.
    /// </summary>
    private void StartBatteryFailureLocalEffects()
    {
        GetBatteryAudioStation().StopSabotageAlarm("failure");
        if (_batteryFailureLocalEffectsCoroutine != null) return;
        _failureStages.DeferThisFrame();
        _batteryFailureLocalEffectsCoroutine = StartCoroutine(RunBatteryFailureLocalEffects(Time.realtimeSinceStartup));
    }

    /// <summary>
    /// Stops both the server and local failure coroutines, clears their handles so they can be
    /// started again, and drops the pending monitor census.
    /// </summary>
    private void StopBatteryFailureSequences()
    {
        if (_batteryFailureServerCoroutine != null) { StopCoroutine(_batteryFailureServerCoroutine); _batteryFailureServerCoroutine = null; }
        if (_batteryFailureLocalEffectsCoroutine != null) { StopCoroutine(_batteryFailureLocalEffectsCoroutine); _batteryFailureLocalEffectsCoroutine = null; }
        _monitorWallCensusPending = false;
    }
}
