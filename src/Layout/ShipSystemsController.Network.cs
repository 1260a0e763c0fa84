/*
 * Keeps the ship's fuel, power and battery-target state in step between the listening server and
 * its clients over named messages, and prices fuel for route changes. The server serialises its
 * state into fixed-order payloads and sends them either to one client or to all of them. Clients
 * read those payloads back in the same order and apply them only when the sender passes the server
 * check. BuildNetworkHandlers ties each message to its handler. When registration completes, the
 * server pushes state to each client that connects, and clients ask for the initial state
 * themselves.
 */
using System;
using BepInEx.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.UI;
using TelviVia.ShipSystems.Upgrades.Avionics;
using TelviVia.ShipSystems.Upgrades.SelCorp;
using TelviVia.ShipSystems.Upgrades.SurgeGuard;
using TelviVia.ShipSystems.Upgrades.Cryosick;
using TelviVia.ShipSystems.Upgrades.Cryosick.Patches;
using ZENRIRIXCore.Common;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController
    {
        private void BroadcastFuelState(ulong? targetClientId = null)
        {
            // Only a listening server has authoritative fuel, so on clients and offline this does
            // nothing at all.
            if (!NetworkRole.IsListeningServer())
            {
                return;
            }

            EnsureFuelInitialized();
            MarkPowerDisplayDirty();
            // The chute takes a 0–1 fill fraction. Mathf.Max keeps the divisor at 1 or more, so a
            // zero capacity cannot divide by zero; for example, 30 fuel with a capacity of 120
            // gives 0.25.
            _fuelChute?.SetFuelLevel01(_fuel / Mathf.Max(1f, FuelCapacity));

            using (var writer = new FastBufferWriter(116, Allocator.Temp))
            {
                FixedString64Bytes fuelConstellationKey = _currentFuelConstellationKey ?? string.Empty;
                bool systemsEnabled = SystemsEnabled;
                // The write order here must match the read order in OnReceiveFuelState exactly:
                // systems flag, fuel-system flag, fuel, capacity, reserved fuel, reserved route
                // index, key-present flag, key, and finally fuel-only travel.
                writer.WriteValueSafe(systemsEnabled);
                systemsEnabled = FuelSystemEnabled;
                writer.WriteValueSafe(systemsEnabled);
                float fuel = _fuel;
                writer.WriteValueSafe(fuel);
                var fuelCapacity = FuelCapacity;
                writer.WriteValueSafe(fuelCapacity);
                var reservedFuel = _reservedRouteFuel;
                writer.WriteValueSafe(reservedFuel);
                var reservedRouteIndex = _reservedFuelRoute.RouteIndex;
                writer.WriteValueSafe(reservedRouteIndex);
                systemsEnabled = !string.IsNullOrWhiteSpace(_currentFuelConstellationKey);
                writer.WriteValueSafe(systemsEnabled);
                writer.WriteValueSafe(fuelConstellationKey);
                systemsEnabled = HostFuelOnlyTravelSetting;
                writer.WriteValueSafe(systemsEnabled);

                // A target client id means a catch-up send to one client, such as a client that
                // has just connected. Without one, every client receives the update.
                if (targetClientId.HasValue)
                {
                    NamedMessages.SendToClient(MsgFuelState, targetClientId.Value, writer);
                }
                else
                {
                    NamedMessages.SendToAll(MsgFuelState, writer);
                }
            }
        }

        private void OnReceiveFuelState(ulong senderClientId, FastBufferReader reader)
        {
            var manager = NetworkManager.Singleton;
            // The message is dropped when networking is not running, on the server itself, or when
            // the sender fails the server-message check, so clients cannot push fuel state.
            if (manager == null || !manager.IsListening ||
                NetworkRole.IsListeningServer() ||
                !NamedMessages.IsServerMessage(senderClientId))
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out bool systemsEnabled);
                reader.ReadValueSafe(out bool fuelSystemEnabled);
                reader.ReadValueSafe(out float fuel);
                reader.ReadValueSafe(out float capacity);
                reader.ReadValueSafe(out float reservedFuel);
                reader.ReadValueSafe(out int reservedRouteIndex);
                reader.ReadValueSafe(out bool hasCurrentConstellationKey);
                reader.ReadValueSafe(out FixedString64Bytes currentConstellationKey);
                bool fuelOnlyTravel = false;
                // The fuel-only travel flag is optional. It is read only if at least one byte
                // remains, and a payload that ends after the key leaves the flag false.
                if (reader.Length - reader.Position >= 1)
                {
                    reader.ReadValueSafe(out fuelOnlyTravel);
                }

                _systemsEnabled = systemsEnabled;
                _fuelSystemEnabled = fuelSystemEnabled;
                _fuelOnlyTravel = fuelOnlyTravel;
                // The messaging manager in use when the state arrived is stored, and the fuel is
                // marked initialised, so local code treats the replicated values as already set
                // up.
                _fuelStateMessaging = manager.CustomMessagingManager;
                _fuelInitialized = true;
                // Replicated capacity is kept at 1 or more, and fuel is clamped into 0..capacity.
                // A received capacity of 0 becomes 1, and a received fuel of 5 is then clamped to
                // 1.
                _replicatedFuelCapacity = Mathf.Max(1f, capacity);
                _fuel = Mathf.Clamp(fuel, 0f, _replicatedFuelCapacity);
                _reservedRouteFuel = Mathf.Max(0f, reservedFuel);
                // With no reserved fuel or a negative route index, the reservation key is cleared.
                // Otherwise the key already held locally is left untouched, because the payload
                // does not carry it.
                if (_reservedRouteFuel <= 0f || reservedRouteIndex < 0)
                {
                    _reservedFuelRouteKey = string.Empty;
                }
                // Keys are normalised through ShipFuelConfig so that local comparisons match keys
                // produced elsewhere. An absent key becomes empty.
                _currentFuelConstellationKey = hasCurrentConstellationKey
                    ? ShipFuelConfig.NormalizeKey(currentConstellationKey.ToString())
                    : string.Empty;
                ApplySystemsEnabledState();
                MarkPowerDisplayDirty();
            }
            catch (Exception ex)
            {
                // A read that runs past the payload throws, so a short or malformed message only
                // logs a warning and may leave some fields unapplied.
                ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed fuel state: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a fuel quote for one route. The cost is constellation-entry fuel plus moon fuel,
        /// and it is checked against the fuel in the tank.
        /// </summary>
        internal ShipFuelQuote GetFuelQuote(ShipFuelRouteRequest request,
            int[] constellationRouteIndexes)
        {
            // The cost modifier is prepared before the enabled check, so it is ready even when the
            // quote returns early.
            PrepareFuelCostModifier();

            if (!FuelSystemEnabled)
            {
                return DisabledFuelQuote();
            }

            EnsureFuelInitialized();
            // The route indexes supplied by the caller are cached under the request's
            // constellation key. TryBuildServerRouteRequest can later recover them from that cache
            // when map resolution fails.
            FuelRouteConstellationIndexCache.Remember(request.ConstellationKey, constellationRouteIndexes);
            bool emergency = ShipFuelConfig.IsEmergencyMoon(request.MoonName);
            string currentConstellationKey = ResolveCurrentFuelConstellationKey();
            bool hasScanConstellation = request.ConstellationKey.Length > 0;
            // Company moons always count as the same constellation. Any other moon counts only
            // when both keys are non-empty and equal, ignoring case.
            bool sameConstellation = request.IsCompanyMoon ||
                                      (hasScanConstellation &&
                                       currentConstellationKey.Length > 0 &&
                                       string.Equals(currentConstellationKey,
                                           request.ConstellationKey,
                                           StringComparison.OrdinalIgnoreCase));
            // Entry fuel is charged only when the scanned constellation is known, differs from the
            // current one, and the moon is not an emergency moon. In every other case it is 0.
            var constellationFuel = hasScanConstellation && !sameConstellation && !emergency
                ? ShipFuelConfig.GetConstellationEntryFuelCost(request.MoonName,
                    request.ConstellationName, request.IsCompanyMoon)
                : 0f;
            var moonFuel = ShipFuelConfig.GetMoonFuelCostForConstellation(request.MoonName,
                request.RiskTier, request.ConstellationName, request.IsCompanyMoon);
            // Company moons never pay entry fuel. This zeroing happens before the modifier runs,
            // which then sees 0.
            if (request.IsCompanyMoon)
            {
                constellationFuel = 0f;
            }

            // The optional modifier can change either cost in place before the total is added up.
            FuelCostModifier?.ModifyFuelCosts(ref constellationFuel, ref moonFuel);

            // Reserved fuel is reported only when the reservation's route key matches this
            // request's key exactly, case included. It is not added to the available fuel when
            // deciding affordability.
            var routeReservedFuel =
                string.Equals(_reservedFuelRouteKey, request.RouteKey, StringComparison.Ordinal)
                    ? _reservedRouteFuel
                    : 0f;
            var availableFuel = Mathf.Clamp(_fuel, 0f, FuelCapacity);
            var requiredFuel = constellationFuel + moonFuel;
            // The 0.001 tolerance absorbs float rounding. For example, a required total of 35 (15
            // entry plus 20 moon) with 34.9995 available is still affordable, because 34.9995 +
            // 0.001 ≥ 35.
            var canAfford = availableFuel + 0.001f >= requiredFuel;
            string denialText = canAfford
                ? string.Empty
                : $"Insufficient ship fuel. Required {FuelPresentation.Amount(requiredFuel)}, available {FuelPresentation.Amount(availableFuel)}.";

            return new ShipFuelQuote(true, canAfford, sameConstellation, availableFuel,
                FuelCapacity, routeReservedFuel, constellationFuel, moonFuel, request.RouteKey,
                request.ConstellationKey, request.ConstellationName, denialText);
        }
        /// <summary>
        /// Returns the cached constellation key if it is not blank. Otherwise it resolves the key
        /// from the current level and caches the result.
        /// </summary>
        private string ResolveCurrentFuelConstellationKey()
        {
            if (!string.IsNullOrWhiteSpace(_currentFuelConstellationKey))
            {
                return _currentFuelConstellationKey;
            }

            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return string.Empty;
            }

            var levels = startOfRound.levels;
            var currentLevelId = startOfRound.currentLevelID;
            // The level is looked up first by the current level id. If that fails, the round's
            // current level object is used instead.
            var currentLevel = ResolveSelectableLevel(levels, currentLevelId) ?? startOfRound.currentLevel;
            if (currentLevel == null)
            {
                return string.Empty;
            }

            if (ShipFuelConstellationMap.TryResolveRoute(currentLevelId, currentLevel, levels,
                    out string key, out string _, out int[] routeIndexes))
            {
                // A successful resolution also caches the constellation's route indexes, just as
                // GetFuelQuote does.
                _currentFuelConstellationKey = key ?? string.Empty;
                FuelRouteConstellationIndexCache.Remember(_currentFuelConstellationKey,
                    routeIndexes);
                return _currentFuelConstellationKey;
            }

            // A failed resolution stores an empty key, and an empty key counts as blank, so the
            // next call tries to resolve again instead of reusing the failure.
            _currentFuelConstellationKey = string.Empty;
            return _currentFuelConstellationKey;
        }

        /// <summary>
        /// Server-side builder for a quote request from a bare route index. It returns false only
        /// when no selectable level exists for that index.
        /// </summary>
        private bool TryBuildServerRouteRequest(int routeIndex, out ShipFuelRouteRequest request,
            out int[] constellationRouteIndexes)
        {
            request = default;
            constellationRouteIndexes = Array.Empty<int>();
            var levels = StartOfRound.Instance?.levels;
            var level = ResolveSelectableLevel(levels, routeIndex);
            if (level == null)
            {
                return false;
            }

            // Map resolution is tried first. If it fails, the constellation index cache is asked
            // which constellation key this route was last remembered under.
            bool hasConstellation = ShipFuelConstellationMap.TryResolveRoute(routeIndex, level,
                levels, out string constellationKey, out string constellationName,
                out constellationRouteIndexes);
            if (!hasConstellation)
            {
                hasConstellation = FuelRouteConstellationIndexCache.TryGetConstellationKeyForRoute(
                    routeIndex, out constellationKey);
            }

            if (!hasConstellation || string.IsNullOrWhiteSpace(constellationKey))
            {
                constellationKey = string.Empty;
            }

            // When no route indexes have been found yet, a known constellation uses its cached
            // indexes. With no constellation at all, the cache's known indexes or its fallback
            // built from the level list are used.
            if (constellationRouteIndexes == null || constellationRouteIndexes.Length == 0)
            {
                constellationRouteIndexes = hasConstellation
                    ? FuelRouteConstellationIndexCache.GetRouteIndexes(constellationKey)
                    : FuelRouteConstellationIndexCache.GetKnownRouteIndexesOrFallback(levels);
            }

            // The display name falls back to the key whenever no resolved, non-blank constellation
            // name is available.
            request = new ShipFuelRouteRequest(routeIndex, level.levelID, level.PlanetName,
                level.riskLevel, constellationKey,
                hasConstellation && !string.IsNullOrWhiteSpace(constellationName)
                    ? constellationName
                    : constellationKey,
                ShipFuelConfig.IsCompanyMoonName(level.PlanetName));
            return true;
        }

        private NamedMessageRegistration BuildNetworkHandlers()
        {
            // Every message id used in this partial class, together with the others in the list,
            // is bound here to its receive handler under a single registration.
            var registration = new NamedMessageRegistration("ship systems",
                new NamedMessageHandler(MsgPowerState, OnReceivePowerState),
                new NamedMessageHandler(MsgLeverDepartureRefused,
                    OnReceiveLeverDepartureRefused),
                new NamedMessageHandler(MsgFuelState, OnReceiveFuelState),
                new NamedMessageHandler(MsgStateRequest, OnReceiveStateRequest),
                new NamedMessageHandler(MsgFuelRouteDenied, OnReceiveFuelRouteDenied),
                new NamedMessageHandler(MsgFuelChuteFeedback, OnReceiveFuelChuteFeedback),
                new NamedMessageHandler(MsgFuelChuteToggleRequest,
                    OnReceiveFuelChuteToggleRequest),
                new NamedMessageHandler(MsgFuelChuteState, OnReceiveFuelChuteState),
                new NamedMessageHandler(MsgAbilityEvent, OnReceiveAbilityEvent),
                new NamedMessageHandler(MsgBatteryRestore, OnReceiveBatteryRestore),
                new NamedMessageHandler(MsgTechnicianRepair, OnReceiveTechnicianRepair),
                new NamedMessageHandler(MsgChuteTransfer, OnReceiveChuteTransfer),
                new NamedMessageHandler(MsgBatteryDamage, OnReceiveBatteryDamage),
                new NamedMessageHandler(MsgBatteryDamageFeedback,
                    OnReceiveBatteryDamageFeedback),
                new NamedMessageHandler(MsgBatteryTargets, OnReceiveBatteryTargets),
                new NamedMessageHandler(MsgBatteryTargetRequest, OnReceiveBatteryTargetRequest),
                new NamedMessageHandler(MsgBatteryVoiceNoise, OnReceiveBatteryVoiceNoise),
                new NamedMessageHandler(MsgRestoreItemConsumed, OnReceiveRestoreItemConsumed),
                new NamedMessageHandler(MsgBatteryShock, OnReceiveBatteryShock));
            // On registration, the controller starts listening for client connections, resets the
            // fuel policy, and asks for the initial state, so a freshly registered client does not
            // wait for the next broadcast.
            registration.Registered += manager =>
            {
                manager.OnClientConnectedCallback += OnPolicyClientConnected;
                ResetFuelPolicy();
                RequestInitialState();
                LogVerbose("Network handlers registered.");
            };
            // On unregistration, the connection callback is removed and the replicated shadows are
            // cleared, so a later session does not start from stale values.
            registration.Unregistering += manager =>
            {
                manager.OnClientConnectedCallback -= OnPolicyClientConnected;
                ResetReplicatedStateShadows();
            };
            return registration;
        }

        private void OnPolicyClientConnected(ulong clientId)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null)
            {
                return;
            }

            // The server sends fuel and power state only to the client that connected. A client
            // reacts only to its own connection, by requesting state.
            if (NetworkRole.IsListeningServer())
            {
                BroadcastFuelState(clientId);
                BroadcastPowerState(clientId);
                return;
            }

            if (clientId == manager.LocalClientId)
            {
                RequestInitialState();
            }
        }

        /// <summary>
        /// The registration is built lazily, only once, and reused by both EnsureNetworkHandlers
        /// and UnregisterNetworkHandlers.
        /// </summary>
        private NamedMessageRegistration NetworkHandlers =>
            _networkHandlers ?? (_networkHandlers = BuildNetworkHandlers());

        private void EnsureNetworkHandlers()
        {
            NetworkHandlers.EnsureRegistered();
        }

        private void UnregisterNetworkHandlers()
        {
            NetworkHandlers.Detach();
        }

        /// <summary>
        /// The nullable last-applied and last-received power fields go back to null, meaning no
        /// value is known yet. Replicated battery targets, the sent target version, and the battery
        /// noise state are cleared as well.
        /// </summary>
        private void ResetReplicatedStateShadows()
        {
            ResetFuelPolicy();
            _appliedPowerVisualOnline = null;
            _appliedEmergencyProtocolActive = null;
            _lastReceivedPowerOnline = null;
            _lastReceivedBatteryBroken = null;
            _restoreRecoveryActionableInOrbit = false;
            BatterySabotageDirector.ClearReplicatedTargets();
            _sentBatteryTargetVersion = null;
            ResetBatteryNoiseState();
        }

        private void BroadcastPowerState(ulong? targetClientId = null)
        {
            // The power display is marked dirty before the server check, so clients calling this
            // method refresh their display even though they send nothing.
            MarkPowerDisplayDirty();
            if (!NetworkRole.IsListeningServer()) return;
            RefreshRestoreRecoveryActionability();
            var snapshot = CapturePowerSnapshot();

            // The buffer holds two floats and six bools, which is 14 bytes, matching the writes
            // below and the reads in OnReceivePowerState.
            const int byteSize = sizeof(float) * 2 + sizeof(bool) * 6;
            using (var writer = new FastBufferWriter(byteSize, Allocator.Temp))
            {
                writer.WriteValueSafe(snapshot.Power);
                writer.WriteValueSafe(snapshot.Capacity);
                writer.WriteValueSafe(snapshot.Online);
                writer.WriteValueSafe(snapshot.Broken);
                writer.WriteValueSafe(snapshot.RestoreObjective);
                writer.WriteValueSafe(snapshot.UsesSpareBattery);
                writer.WriteValueSafe(snapshot.FreeRepair);
                writer.WriteValueSafe(snapshot.ShockSpent);
                if (targetClientId.HasValue)
                {
                    NamedMessages.SendToClient(MsgPowerState, targetClientId.Value, writer);
                }
                else
                {
                    NamedMessages.SendToAll(MsgPowerState, writer);
                }
            }

            // Every power broadcast is followed by a battery-target broadcast to the same
            // recipients.
            BroadcastBatteryTargets(targetClientId);
        }

        private void BroadcastBatteryTargets(ulong? targetClientId = null)
        {
            if (!NetworkRole.IsListeningServer())
            {
                return;
            }

            // Targets are collected into the shared _batteryTargetIds list, which
            // OnReceiveBatteryTargets also fills on clients.
            BatterySabotageDirector.CollectReplicatedTargets(_batteryTargetIds);
            int count = _batteryTargetIds.Count;
            // Targets above the cap are cut off, and only the first entries are sent. The warning
            // is logged only while _warnedBatteryTargetCap is still false.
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

            // The payload is an int count followed by that many ulong ids. For example, 3 targets
            // take 4 + 3 × 8 = 28 bytes.
            using (var writer = new FastBufferWriter(4 + count * sizeof(ulong), Allocator.Temp))
            {
                writer.WriteValueSafe(count);
                for (int i = 0; i < count; i++)
                {
                    var networkObjectId = _batteryTargetIds[i];
                    writer.WriteValueSafe(networkObjectId);
                }

                if (targetClientId.HasValue)
                {
                    NamedMessages.SendToClient(MsgBatteryTargets, targetClientId.Value, writer);
                }
                else
                {
                    NamedMessages.SendToAll(MsgBatteryTargets, writer);
                    // Only a send to all clients records the director's target version. A targeted
                    // send leaves it unchanged, so the tick check still rebroadcasts to everyone
                    // if the version has moved.
                    _sentBatteryTargetVersion = BatterySabotageDirector.TargetVersion;
                }
            }
        }

        private void ServerTickBatteryTargetReplication()
        {
            // While the sent version is null, such as after ResetReplicatedStateShadows, this
            // comparison is unequal, so targets are rebroadcast.
            if (_sentBatteryTargetVersion != BatterySabotageDirector.TargetVersion)
            {
                BroadcastBatteryTargets();
            }
        }

        internal void SendBatteryTargetRequest(ulong networkObjectId, bool target)
        {
            // Only a non-server peer sends this request. On a listening server the method returns
            // without sending.
            if (NetworkRole.IsListeningServer())
            {
                return;
            }

            using (var writer = new FastBufferWriter(sizeof(ulong) + sizeof(bool), Allocator.Temp))
            {
                writer.WriteValueSafe(networkObjectId);
                writer.WriteValueSafe(target);
                NamedMessages.SendToServer(MsgBatteryTargetRequest, writer);
            }
        }

        private void BroadcastFuelRouteDenied(string denialText)
        {
            if (!NetworkRole.IsListeningServer())
            {
                return;
            }

            // Blank denial text is replaced with a default message, and the text is stored in a
            // 128-byte fixed string before sending.
            FixedString128Bytes text = string.IsNullOrWhiteSpace(denialText)
                ? "Insufficient ship fuel for that route."
                : denialText;
            using (var writer = new FastBufferWriter(160, Allocator.Temp))
            {
                writer.WriteValueSafe(text);
                NamedMessages.SendToAll(MsgFuelRouteDenied, writer);
            }
        }


        private void BroadcastAbilityEvent(int ability)
        {
            if (!NetworkRole.IsListeningServer())
            {
                return;
            }

            using (var writer = new FastBufferWriter(sizeof(int), Allocator.Temp))
            {
                writer.WriteValueSafe(ability);
                NamedMessages.SendToAll(MsgAbilityEvent, writer);
            }
        }

        private void SendBatteryRestoreRequest(bool usedApparatus)
        {
            using (var writer = new FastBufferWriter(sizeof(bool), Allocator.Temp))
            {
                writer.WriteValueSafe(usedApparatus);
                NamedMessages.SendToServer(MsgBatteryRestore, writer);
            }
        }

        private void SendTechnicianRepairRequest()
        {
            // The message carries no payload; its arrival alone is the request.
            using (var writer = new FastBufferWriter(sizeof(bool), Allocator.Temp))
            {
                NamedMessages.SendToServer(MsgTechnicianRepair, writer);
            }
        }

        private void SendRestoreItemConsumed(ulong clientId, int slot, ulong networkObjectId)
        {
            using (var writer = new FastBufferWriter(sizeof(int) + sizeof(ulong), Allocator.Temp))
            {
                writer.WriteValueSafe(slot);
                writer.WriteValueSafe(networkObjectId);
                NamedMessages.SendToClient(MsgRestoreItemConsumed, clientId, writer);
            }
        }

        /// <summary>
        /// Sent only to the client whose lever departure was refused, with an empty payload.
        /// </summary>
        private void SendLeverDepartureRefused(ulong clientId)
        {
            using (var writer = new FastBufferWriter(sizeof(bool), Allocator.Temp))
            {
                NamedMessages.SendToClient(MsgLeverDepartureRefused, clientId, writer);
            }
        }

        internal void BroadcastBatteryShock(EnemyAI attacker, Vector3 socket, SurgeGuardOutcome outcome)
        {
            // Runs on the server or when networking is not listening, so the arc also plays
            // offline. A null attacker sends nothing.
            if (!NetworkRole.IsServerOrNotListening() || attacker == null)
            {
                return;
            }

            var transform = attacker.transform;
            Vector3 target = transform.position + Vector3.up;
            // The arc is played locally before sending, so the sender sees it too. The target
            // point is one unit above the attacker.
            SurgeGuardArc.Play(socket, transform, target);
            // An unspawned attacker has no network id, so 0 is sent in its place.
            ulong id = attacker.IsSpawned ? attacker.NetworkObjectId : 0UL;

            // The buffer holds one ulong id, two Vector3 values (six floats), and the outcome
            // narrowed to a single byte.
            using (var writer = new FastBufferWriter(sizeof(ulong) + sizeof(float) * 6 + sizeof(byte), Allocator.Temp))
            {
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(socket);
                writer.WriteValueSafe(target);
                byte kind = (byte)outcome;
                writer.WriteValueSafe(kind);
                NamedMessages.SendToAll(MsgBatteryShock, writer);
            }
        }

        private void OnReceivePowerState(ulong senderClientId, FastBufferReader reader)
        {
            // Power state is also ignored while systems are disabled locally, not only when the
            // message is on the server or comes from a non-server sender.
            if (NetworkRole.IsListeningServer() || !SystemsEnabled ||
                !NamedMessages.IsServerMessage(senderClientId))
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out float power);
                reader.ReadValueSafe(out float capacity);
                reader.ReadValueSafe(out bool online);
                reader.ReadValueSafe(out bool broken);
                reader.ReadValueSafe(out bool restoreObjective);
                reader.ReadValueSafe(out bool usesSpareBattery);
                bool freeRepair = false;
                bool shockSpent = false;
                // Free repair and shock-spent are each read only if a bool's worth of bytes
                // remains. A missing field stays false.
                if (reader.Length - reader.Position >= sizeof(bool))
                {
                    reader.ReadValueSafe(out freeRepair);
                }
                if (reader.Length - reader.Position >= sizeof(bool))
                {
                    reader.ReadValueSafe(out shockSpent);
                }
                var snapshot = new ShipPowerSnapshot(power, capacity,
                    online, broken, restoreObjective, usesSpareBattery, freeRepair, shockSpent);
                ApplyReceivedPowerSnapshot(in snapshot);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed power state: {ex.Message}");
            }
        }

        private void OnReceiveLeverDepartureRefused(ulong senderClientId, FastBufferReader reader)
        {
            if (NetworkRole.IsListeningServer() ||
                !NamedMessages.IsServerMessage(senderClientId))
            {
                return;
            }

            ApplyLeverDepartureRefused();
        }

        private void OnReceiveBatteryTargets(ulong senderClientId, FastBufferReader reader)
        {
            if (NetworkRole.IsListeningServer() ||
                !NamedMessages.IsServerMessage(senderClientId))
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out int count);
                // The count is checked against the cap and the remaining bytes before the list is
                // cleared. A rejected message therefore leaves the current targets in place.
                if (count < 0 || count > MaxReplicatedBatteryTargets ||
                    reader.Length - reader.Position < count * sizeof(ulong))
                {
                    ShipSystemsBootstrap.Log.LogWarning(
                        $"[MITEZOShipSystems] malformed battery targets: count={count}.");
                    return;
                }

                _batteryTargetIds.Clear();
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ulong networkObjectId);
                    _batteryTargetIds.Add(networkObjectId);
                }
                // Targets are applied only after every id has been read successfully.
                BatterySabotageDirector.ApplyReplicatedTargets(_batteryTargetIds);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems] malformed battery targets: {ex.Message}");
            }
        }

        private void OnReceiveBatteryTargetRequest(ulong senderClientId, FastBufferReader reader)
        {
            // Only a listening server with systems enabled handles this. Requests that claim the
            // server's own client id are ignored.
            if (!NetworkRole.IsListeningServer() || !SystemsEnabled ||
                senderClientId == NetworkManager.ServerClientId)
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out ulong networkObjectId);
                reader.ReadValueSafe(out bool target);
                // The director receives the requesting client id along with the object id and the
                // desired target flag.
                BatterySabotageDirector.HandleTargetRequest(senderClientId, networkObjectId, target);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems] malformed battery target request: {ex.Message}");
            }
        }

        private void OnReceiveFuelChuteToggleRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!NetworkRole.IsListeningServer())
            {
                return;
            }

            // The toggle flips the current chute state on the server. It does not look at the
            // payload or the sender.
            SetFuelChuteOpen(!FuelChuteOpen, true, true);
        }
    }
}
