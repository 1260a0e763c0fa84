/*
 * Keeps the ship's fuel tank, route fuel reservations, the fuel chute and the replicated fuel
 * settings in step between host and clients. The host checks each terminal route change in two
 * steps: TryAuthorizeRouteChangeFromServer quotes and reserves fuel and records a pending
 * authorization, then CompleteAuthorizedRouteChangeFromServer either commits the reservation or
 * drops it, depending on whether travel started. GetFuelQuote prices a route from its
 * constellation and moon. BroadcastFuelState pushes the host's tank and flags to clients, and
 * OnReceiveFuelState reads them back in the same field order. Disconnect and orbit resets clear
 * the shared reservation and pending fields.
 */
using BepInEx.Bootstrap;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Collections;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Upgrades.FuelEfficiency;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// Tears down all fuel, chute and battery state when the session ends, so the next session
        /// starts uninitialized. The reservation is cleared without a broadcast because nothing
        /// should be sent while leaving.
        /// </summary>
        internal void OnDisconnected()
        {
            _lastBatteryFeedbackAt = 0f;
            _fuelInitialized = false;
            // Clearing the replicated policy also drops the stored messaging manager, so on a
            // client SystemsEnabled reads false until a new fuel state message arrives.
            ResetFuelPolicy();
            _fuel = 0f;
            ClearReservedFuelRoute(false, false);
            _currentFuelConstellationKey = string.Empty;
            ClearPendingRouteFuelAuthorization();
            FuelRouteConstellationIndexCache.Clear();
            _fuelChuteOpen = false;
            _fuelChuteIdleCloseAt = 0f;
            StopBatteryFailureSequences();
            SetShipAlarmAnimation(false);
            UnregisterNetworkHandlers();
            ResetRunState(true, false);
            AbortFuelChuteStaging("disconnected");
            AbortBatteryFurnitureStaging("disconnected");
            _batteryStation?.Destroy();
            _batteryStation = null;
            _systemsActive = false;
            _shipWorldReady = false;
            _fuelMonitorStarted = false;
            FuelMonitorDisplay.Shutdown();
        }

        /// <summary>
        /// Clears route and travel leftovers when the ship reaches orbit. Each flag is recorded
        /// before it is reset, so the log line is written only when something stale was actually
        /// found.
        /// </summary>
        private void ResetRouteAuthorizationStateForOrbit()
        {
            StartOfRound round = StartOfRound.Instance;
            bool clearedStartFlags = false;
            if (round != null)
            {
                // These StartOfRound flags are cleared directly on the shared game objects, along
                // with the RoundManager dungeon flag below, so that a stuck travel or load state
                // does not carry into orbit.
                if (round.travellingToNewLevel)
                {
                    round.travellingToNewLevel = false;
                    clearedStartFlags = true;
                }
                if (round.beganLoadingNewLevel)
                {
                    round.beganLoadingNewLevel = false;
                    clearedStartFlags = true;
                }
            }

            RoundManager roundManager = RoundManager.Instance;
            bool clearedDungeonFlag = false;
            if (roundManager != null && roundManager.dungeonIsGenerating)
            {
                roundManager.dungeonIsGenerating = false;
                clearedDungeonFlag = true;
            }

            // Both booleans are taken before the clearing calls below, because afterwards the
            // fields are always empty.
            bool clearedFuel = _reservedRouteFuel > 0f || !string.IsNullOrEmpty(_reservedFuelRouteKey);
            bool clearedPending = _pendingRouteFuelAuthorization
                || _pendingRouteFuelRouteIndex >= 0
                || !string.IsNullOrEmpty(_pendingRouteFuelRouteKey);
            ClearReservedFuelRoute(false, false);
            ClearPendingRouteFuelAuthorization();
            ResetTerminalRouteCooldown();
            if (clearedStartFlags || clearedDungeonFlag || clearedFuel || clearedPending)
            {
                ShipSystemsBootstrap.Log.LogInfo(
                    "[MITEZOShipSystems.Fuel] Cleared stale route state at orbit: "
                    + string.Format(CultureInfo.InvariantCulture,
                        "startFlags={0}, dungeon={1}, ", clearedStartFlags, clearedDungeonFlag)
                    + string.Format(CultureInfo.InvariantCulture,
                        "reservation={0}, pending={1}.", clearedFuel, clearedPending));
            }
        }

        /// <summary>
        /// Departure is held only while the emergency protocol is active; other lock reasons do not
        /// block here.
        /// </summary>
        internal bool ShouldBlockShipDeparture()
        {
            return EmergencyProtocolActive;
        }

        internal string GetShipLockReason()
        {
            if (EmergencyProtocolActive)
                return "Ship power is offline. Dock the apparatus into the exterior battery socket.";
            return "Ship systems are not cleared.";
        }

        /// <summary>
        /// Returns true when the route can be flown and holds its fuel cost as a reservation. The
        /// reservation does not lower the tank; _fuel stays visible until landing, and
        /// affordability is always checked against the full tank.
        /// </summary>
        internal bool TryReserveFuelForRoute(ShipFuelRouteRequest request, int[] constellationRouteIndexes, out ShipFuelQuote quote)
        {
            if (!FuelSystemEnabled)
            {
                quote = DisabledFuelQuote();
                return true;
            }

            EnsureFuelInitialized();

            quote = GetFuelQuote(request, constellationRouteIndexes);
            // If the same route is already reserved at the same cost, within 0.001, the existing
            // reservation is kept and only affordability is reported. For example, a route
            // reserved at 12.0 that is quoted again at 12.0 returns without clearing or
            // rebroadcasting.
            if (string.Equals(_reservedFuelRouteKey, request.RouteKey, StringComparison.Ordinal)
                && Mathf.Abs(_reservedRouteFuel - quote.TotalFuelCost) <= 0.001f)
            {
                return quote.IsAffordable;
            }

            // Any other reservation is dropped first and the quote is taken again, so the new
            // quote no longer counts the old reserved amount for a different route key.
            ClearReservedFuelRoute();
            quote = GetFuelQuote(request, constellationRouteIndexes);
            if (!quote.IsAffordable)
            {
                BroadcastFuelState();
                return false;
            }

            // The cost is floored at zero so that a negative modified cost can never produce a
            // negative reservation.
            _reservedRouteFuel = Mathf.Max(0f, quote.TotalFuelCost);
            _reservedFuelRoute = request;
            _reservedFuelRouteKey = request.RouteKey;
            MarkPowerDisplayDirty();
            BroadcastFuelState();
            LogVerbose($"Route fuel {_reservedRouteFuel:0.0} pending landing for route {request.MoonName}. Visible fuel={_fuel:0.0}.");
            return true;
        }

        /// <summary>
        /// Commit does not subtract fuel. It only confirms that the route key matches the current
        /// reservation and rebroadcasts state; a mismatch returns false and leaves everything as it
        /// was.
        /// </summary>
        internal bool CommitReservedFuelRoute(ShipFuelRouteRequest request)
        {
            EnsureFuelInitialized();
            if (string.Equals(_reservedFuelRouteKey, request.RouteKey, StringComparison.Ordinal))
            {
                BroadcastFuelState();
                return true;
            }

            return false;
        }

        internal void CancelReservedFuelRoute()
        {
            ClearReservedFuelRoute(false, true);
        }

        /// <summary>
        /// Returns the amount actually added after clamping to capacity. For example, with fuel at
        /// 90 of 100 and 25 offered, _fuel becomes 100 and 10 is returned. Zero or negative
        /// amounts, or a disabled fuel system, add nothing.
        /// </summary>
        internal float AddFuel(float amount, string source)
        {
            if (!FuelSystemEnabled)
                return 0f;

            EnsureFuelInitialized();
            if (amount <= 0f)
                return 0f;

            float before = _fuel;
            _fuel = Mathf.Clamp(_fuel + amount, 0f, FuelCapacity);
            float added = _fuel - before;
            // State is marked dirty and broadcast only when the tank really changed, so adding to
            // a full tank sends no message.
            if (added > 0f)
            {
                MarkPowerDisplayDirty();
                BroadcastFuelState();
                LogVerbose($"Added {added:0.0} fuel from {source}. Fuel={_fuel:0.0}/{FuelCapacity:0.0}.");
            }

            return added;
        }

        /// <summary>
        /// An empty key means there is no reservation, so any route index is refused before it is
        /// compared with the default request.
        /// </summary>
        internal bool CommitReservedFuelRouteIndex(int routeIndex)
        {
            EnsureFuelInitialized();
            if (_reservedFuelRouteKey.Length == 0 || _reservedFuelRoute.RouteIndex != routeIndex)
                return false;

            return CommitReservedFuelRoute(_reservedFuelRoute);
        }

        /// <summary>
        /// A true result lets the route change go ahead. Clients, a disabled fuel system, routes
        /// that cannot be resolved and a route to the current level are all allowed without a
        /// reservation; only an unaffordable quote denies.
        /// </summary>
        internal bool TryAuthorizeRouteChangeFromServer(int routeIndex, out string denialText)
        {
            denialText = string.Empty;
            if (!IsServer() || !FuelSystemEnabled)
                return true;

            ShipFuelRouteRequest request;
            int[] indexes;
            if (!TryBuildServerRouteRequest(routeIndex, out request, out indexes))
                return true;

            StartOfRound currentRound = StartOfRound.Instance;
            if (currentRound != null && currentRound.currentLevelID == routeIndex)
                return true;

            ShipFuelQuote quote;
            if (!TryReserveFuelForRoute(request, indexes, out quote))
            {
                denialText = quote.DenialText;
                // On denial the terminal's credit cooldown flag is cleared and the denial text is
                // sent to every client.
                ResetTerminalRouteCooldown();
                BroadcastFuelRouteDenied(denialText);
                return false;
            }

            // These fields remember which route was authorized and the level the ship was on.
            // CompleteAuthorizedRouteChangeFromServer uses them after the route change has run.
            _pendingRouteFuelAuthorization = true;
            _pendingRouteFuelRouteIndex = routeIndex;
            _pendingRouteFuelPreviousLevelIndex = currentRound != null ? currentRound.currentLevelID : -1;
            _pendingRouteFuelRouteKey = request.RouteKey;
            return true;
        }

        /// <summary>
        /// Runs after the route change has been attempted. It ignores calls on clients, calls with
        /// no pending authorization, and calls for a different route index than the one authorized.
        /// </summary>
        internal void CompleteAuthorizedRouteChangeFromServer(int routeIndex, bool originalRan)
        {
            if (!IsServer()
                || !_pendingRouteFuelAuthorization
                || _pendingRouteFuelRouteIndex != routeIndex)
            {
                return;
            }

            // The reservation is committed only if the route change ran, the reserved key still
            // matches the pending key, and travel actually began. Otherwise the fuel hold is
            // released with a broadcast and the terminal cooldown is reset.
            if (originalRan
                && string.Equals(_reservedFuelRouteKey, _pendingRouteFuelRouteKey, StringComparison.Ordinal)
                && RouteRpcStartedTravel(routeIndex))
            {
                CommitReservedFuelRoute(_reservedFuelRoute);
                ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.Fuel] Route fuel pending landing for route {routeIndex}: charge={_reservedRouteFuel:0.0}, visible={_fuel:0.0}/{FuelCapacity:0.0}.");
            }
            else
            {
                ClearReservedFuelRoute(false, true);
                ResetTerminalRouteCooldown();
                ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems.Fuel] Dropped pending route fuel for route {routeIndex}; vanilla route change was not accepted.");
            }

            // The pending authorization is cleared on both branches, so each authorization is
            // resolved exactly once.
            ClearPendingRouteFuelAuthorization();
        }

        /// <summary>
        /// Travel counts as started if the ship is travelling, or if the current level now equals
        /// the target and was not already the target before. For example, previous level 3, target
        /// 5 and current 5 gives true; previous 5 and current 5 gives false.
        /// </summary>
        private bool RouteRpcStartedTravel(int routeIndex)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return false;

            if (round.travellingToNewLevel)
                return true;

            return round.currentLevelID == routeIndex
                && !(_pendingRouteFuelPreviousLevelIndex == routeIndex);
        }

        /// <summary>
        /// The host plays the swallow effect on its own chute before sending the same two ints to
        /// everyone. The 8-byte buffer holds exactly those two ints.
        /// </summary>
        internal void BroadcastFuelChuteFeedback(int added, int requested)
        {
            if (!IsServer())
                return;

            var captureChute = _fuelChute;
            captureChute?.PlaySwallowLocal(added, requested);

            using (var writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(added);
                writer.WriteValueSafe(requested);
                SendToAll(MsgFuelChuteFeedback, writer);
            }
        }

        /// <summary>
        /// On the host, or with no network manager, the chute toggles directly and broadcasts only
        /// while the network is listening. A client sends an empty request and waits for the host's
        /// state message.
        /// </summary>
        internal void RequestFuelChuteToggle()
        {
            if (!FuelSystemEnabled)
                return;

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.IsServer)
            {
                SetFuelChuteOpen(!FuelChuteOpen, network != null && network.IsListening, true);
                return;
            }

            using (var writer = new FastBufferWriter(1, Allocator.Temp))
                SendToServer(MsgFuelChuteToggleRequest, writer);
        }

        /// <summary>
        /// Each deposit into an open chute pushes the automatic close back to 10 seconds from now,
        /// and the new state is rebroadcast.
        /// </summary>
        internal void NotifyFuelChuteFuelDeposited()
        {
            if (!IsServer() || !_fuelChuteOpen)
                return;

            _fuelChuteIdleCloseAt = Time.realtimeSinceStartup + 10f;
            BroadcastFuelChuteState();
        }

        /// <summary>
        /// Host tick that closes the chute when the fuel system turns off while it is open, or when
        /// the idle deadline passes. A deadline of zero means no timer is running.
        /// </summary>
        private void ServerTickFuelChute()
        {
            if (_fuelChuteOpen && !FuelSystemEnabled)
            {
                SetFuelChuteOpen(false, true, false);
                return;
            }

            if (!_fuelChuteOpen || _fuelChuteIdleCloseAt <= 0f)
                return;

            if (Time.realtimeSinceStartup >= _fuelChuteIdleCloseAt)
                SetFuelChuteOpen(false, true, false);
        }

        /// <summary>
        /// Opening is refused while the fuel system is disabled. Opening always restarts the
        /// 10-second idle timer, and closing clears it.
        /// </summary>
        private void SetFuelChuteOpen(bool open, bool broadcast, bool resetIdleTimer)
        {
            if (open && !FuelSystemEnabled)
                open = false;

            if (open)
                _fuelChuteIdleCloseAt = Time.realtimeSinceStartup + 10f;
            else
                _fuelChuteIdleCloseAt = 0f;

            bool changed = _fuelChuteOpen != open;
            _fuelChuteOpen = open;
            var captureChute = _fuelChute;
            captureChute?.SetOpenLocal(open, false);

            // With resetIdleTimer set, a broadcast goes out even when the open state did not
            // change, so clients see the timer refresh.
            if (broadcast && (changed || resetIdleTimer))
                BroadcastFuelChuteState();
        }

        private void BroadcastFuelChuteState()
        {
            using (var writer = new FastBufferWriter(1, Allocator.Temp))
            {
                writer.WriteValueSafe(_fuelChuteOpen);
                SendToAll(MsgFuelChuteState, writer);
            }
        }

        /// <summary>
        /// A quote used when fuel is off: always affordable, with a full tank and zero costs, so
        /// callers need no separate disabled path.
        /// </summary>
        private ShipFuelQuote DisabledFuelQuote()
        {
            return new ShipFuelQuote(
                fuelSystemAvailable: false,
                isAffordable: true,
                isCurrentConstellation: true,
                fuelAvailable: FuelCapacity,
                fuelCapacity: FuelCapacity,
                reservedFuel: 0f,
                entryFuelCost: 0f,
                moonFuelCost: 0f,
                routeKey: string.Empty,
                constellationKey: string.Empty,
                constellationName: string.Empty,
                denialText: string.Empty);
        }

        internal ShipFuelQuote GetServerRouteQuote(int routeIndex)
        {
            if (!FuelSystemEnabled)
                return DisabledFuelQuote();

            ShipFuelRouteRequest request;
            int[] indexes;
            // A route that cannot be resolved gets the same permissive values as the disabled
            // quote rather than a denial.
            return TryBuildServerRouteRequest(routeIndex, out request, out indexes)
                ? GetFuelQuote(request, indexes)
                : new ShipFuelQuote(false, true, true, FuelCapacity, FuelCapacity, 0f, 0f, 0f, string.Empty, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Tries routeIndex as an array position first, then searches by levelID. For example, with
        /// 10 levels and routeIndex 12, the loop returns the entry whose levelID is 12, or null if
        /// none matches.
        /// </summary>
        private static SelectableLevel ResolveSelectableLevel(SelectableLevel[] levels, int routeIndex)
        {
            if (levels == null)
                return null;

            if (routeIndex >= 0 && routeIndex < levels.Length)
                return levels[routeIndex];

            for (int i = 0; i < levels.Length; i++)
            {
                SelectableLevel candidate = levels[i];
                if (candidate != null && candidate.levelID == routeIndex)
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// On first use the tank starts full with no reservation and no constellation. Later calls
        /// do nothing until _fuelInitialized is cleared.
        /// </summary>
        private void EnsureFuelInitialized()
        {
            if (_fuelInitialized)
                return;

            _fuelInitialized = true;
            _fuel = FuelCapacity;
            _reservedRouteFuel = 0f;
            _reservedFuelRoute = default(ShipFuelRouteRequest);
            _reservedFuelRouteKey = string.Empty;
            _currentFuelConstellationKey = string.Empty;
            MarkPowerDisplayDirty();
        }

        /// <summary>
        /// Unlike EnsureFuelInitialized, this refills the tank unconditionally and also forgets the
        /// cached constellation route indexes before broadcasting.
        /// </summary>
        private void ResetFuelForQuota()
        {
            _fuelInitialized = true;
            _fuel = FuelCapacity;
            ClearReservedFuelRoute();
            _currentFuelConstellationKey = string.Empty;
            FuelRouteConstellationIndexCache.Clear();
            MarkPowerDisplayDirty();
            BroadcastFuelState();
            LogVerbose("Quota completed; ship fuel refilled.");
        }

        /// <summary>
        /// The defaults clear the reservation silently; pass broadcast true when clients must see
        /// the release.
        /// </summary>
        private void ClearReservedFuelRoute(bool refundFuel = false, bool broadcast = false)
        {
            _reservedRouteFuel = 0f;
            _reservedFuelRoute = default(ShipFuelRouteRequest);
            _reservedFuelRouteKey = string.Empty;
            if (broadcast)
            {
                MarkPowerDisplayDirty();
                BroadcastFuelState();
            }
        }

        private void ClearPendingRouteFuelAuthorization()
        {
            _pendingRouteFuelAuthorization = false;
            _pendingRouteFuelRouteIndex = -1;
            _pendingRouteFuelPreviousLevelIndex = -1;
            _pendingRouteFuelRouteKey = string.Empty;
        }

        /// <summary>
        /// Finds the terminal in the scene on each call. Nothing happens if no terminal exists.
        /// </summary>
        private static void ResetTerminalRouteCooldown()
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
                terminal.useCreditsCooldown = false;
        }

        /// <summary>
        /// True only when this fuel state arrived through the current session's messaging manager,
        /// so state from an earlier connection does not count after a reconnect.
        /// </summary>
        private bool HasReceivedFuelState
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return manager != null && manager.IsListening
                    && _fuelStateMessaging != null
                    && ReferenceEquals(_fuelStateMessaging, manager.CustomMessagingManager);
            }
        }

        /// <summary>
        /// The host reads its own config, and a missing config entry counts as enabled. A client
        /// reports false until it has received host state.
        /// </summary>
        internal bool SystemsEnabled
        {
            get
            {
                if (!IsServer())
                    return HasReceivedFuelState && _systemsEnabled;

                return ShipSystemsBootstrap.Enabled?.Value ?? true;
            }
        }

        /// <summary>
        /// Requires SystemsEnabled first; then the host uses its config and a client uses the
        /// replicated flag.
        /// </summary>
        internal bool FuelSystemEnabled
        {
            get
            {
                if (!SystemsEnabled)
                    return false;

                return IsServer()
                    ? ShipSystemsBootstrap.FuelSystemEnabled?.Value ?? true
                    : _fuelSystemEnabled;
            }
        }

        /// <summary>
        /// With no controller instance, only the host can answer from config; a client always gets
        /// false.
        /// </summary>
        internal static bool IsFuelSystemEnabled()
        {
            ShipSystemsController controller = Instance;
            if (controller != null)
                return controller.FuelSystemEnabled;

            return IsServer()
                && (ShipSystemsBootstrap.Enabled?.Value ?? true)
                && (ShipSystemsBootstrap.FuelSystemEnabled?.Value ?? true);
        }

        /// <summary>
        /// Clients use the host's replicated setting, so both sides apply the same pricing policy.
        /// </summary>
        internal bool FuelOnlyTravelActive =>
            FuelOnlyTravelPolicy.IsActive(FuelSystemEnabled,
                IsServer() ? HostFuelOnlyTravelSetting : _fuelOnlyTravel);

        /// <summary>Static overload for the HUD in-flight overlay.</summary>
        internal static bool IsFuelOnlyTravelActive()
        {
            // Falls back to the host config when no controller exists, which on a client yields
            // false through IsFuelSystemEnabled.
            var controller = Instance;
            if (controller != null)
                return controller.FuelOnlyTravelActive;

            return FuelOnlyTravelPolicy.IsActive(IsFuelSystemEnabled(), HostFuelOnlyTravelSetting);
        }

        /// <summary>
        /// Server-owned destination-credit decision. Fuel-only travel clamps a stale,
        /// modified, or otherwise rogue client's requested total down to the host's
        /// current credits before vanilla debit/progression run. When that mode is off,
        /// the client-supplied total flows through unchanged.
        /// </summary>
        internal static int ServerAcceptedRouteCredits(int requestedTotal, int hostCredits)
        {
            return FuelOnlyTravelPolicy.ServerAcceptedCredits(
                requestedTotal,
                hostCredits,
                IsServer() && IsFuelOnlyTravelActive());
        }

        /// <summary>
        /// A missing config entry means fuel-only travel is off.
        /// </summary>
        private static bool HostFuelOnlyTravelSetting =>
            ShipSystemsBootstrap.FuelOnlyTravel?.Value ?? false;

        /// <summary>
        /// Counts as server only while the network is listening, so a host that has stopped is
        /// treated as a client.
        /// </summary>
        private static bool IsServer()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }

        /// <summary>
        /// Resets every replicated policy flag to off and makes the periodic broadcast due
        /// immediately.
        /// </summary>
        private void ResetFuelPolicy()
        {
            _fuelStateMessaging = null;
            _systemsEnabled = false;
            _fuelSystemEnabled = false;
            _fuelOnlyTravel = false;
            _nextStateBroadcastAt = 0f;
        }

        private void RequestInitialState()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Only a connected pure client asks; the host already holds the state.
            if (manager == null || !manager.IsListening || !manager.IsClient || manager.IsServer)
                return;

            using (var writer = new FastBufferWriter(1, Allocator.Temp))
                SendToServer(MsgStateRequest, writer);
        }

        private void OnReceiveStateRequest(ulong senderClientId, FastBufferReader reader)
        {
            // Requests from the host's own client id are ignored. Otherwise fuel and power state
            // go only to the asking client.
            if (!IsServer() || senderClientId == NetworkManager.ServerClientId)
                return;

            BroadcastFuelState(senderClientId);
            BroadcastPowerState(senderClientId);
        }

        /// <summary>
        /// Pushes full state at most every 2.5 seconds. For example, a broadcast at 100.0 schedules
        /// the next for 102.5, and ticks before then return early.
        /// </summary>
        private void ServerTickPeriodicState()
        {
            if (Time.realtimeSinceStartup < _nextStateBroadcastAt)
                return;

            _nextStateBroadcastAt = Time.realtimeSinceStartup + 2.5f;
            BroadcastFuelState();
            BroadcastPowerState();
        }

        private void BroadcastFuelState(ulong? targetClientId = null)
        {
            if (!IsServer()) return;
            EnsureFuelInitialized();
            MarkPowerDisplayDirty();
            // The chute gauge gets the fill fraction with capacity floored at 1, so a zero
            // capacity cannot divide by zero.
            _fuelChute?.SetFuelLevel01(_fuel / Mathf.Max(1f, FuelCapacity));
            // Capacity covers four bools, three floats and one int, plus 96 bytes for the
            // fixed-size constellation key.
            int payloadSize = sizeof(bool) * 4
                + sizeof(float) * 3
                + sizeof(int)
                + 96;
            using (var writer = new FastBufferWriter(payloadSize, Allocator.Temp))
            {
                // The key is carried as a 64-byte fixed string together with a presence flag, so
                // an empty key can be told apart on the client.
                FixedString64Bytes constellationKey = _currentFuelConstellationKey ?? string.Empty;
                bool systemsEnabled = SystemsEnabled;
                // The write order here is the wire format. OnReceiveFuelState reads the same
                // fields in the same order, so any change must be made on both sides.
                writer.WriteValueSafe(systemsEnabled);
                bool fuelSystemEnabled = FuelSystemEnabled;
                writer.WriteValueSafe(fuelSystemEnabled);
                writer.WriteValueSafe(_fuel);
                float fuelCapacity = FuelCapacity;
                writer.WriteValueSafe(fuelCapacity);
                writer.WriteValueSafe(_reservedRouteFuel);
                writer.WriteValueSafe(_reservedFuelRoute.RouteIndex);
                bool hasConstellationKey = !string.IsNullOrWhiteSpace(_currentFuelConstellationKey);
                writer.WriteValueSafe(hasConstellationKey);
                writer.WriteValueSafe(constellationKey);
                // Clients price routes with the host's fuel-only travel setting.
                bool fuelOnlyTravel = HostFuelOnlyTravelSetting;
                writer.WriteValueSafe(fuelOnlyTravel);

                if (targetClientId.HasValue)
                    SendToClient(MsgFuelState, targetClientId.Value, writer);
                else
                    SendToAll(MsgFuelState, writer);
            }
        }

        /// <summary>
        /// Client-side apply of host fuel state. It is ignored on the host and for senders that are
        /// not the server. A read failure logs a warning and leaves the earlier state unchanged.
        /// </summary>
        private void OnReceiveFuelState(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || IsServer() || !IsServerMessage(senderClientId)) return;
            try
            {
                reader.ReadValueSafe(out bool enabled);
                reader.ReadValueSafe(out bool fuelSystemEnabled);
                reader.ReadValueSafe(out float fuel);
                reader.ReadValueSafe(out float fuelCapacity);
                reader.ReadValueSafe(out float reservedRouteFuel);
                reader.ReadValueSafe(out int reservedRouteIndex);
                reader.ReadValueSafe(out bool hasConstellationKey);
                reader.ReadValueSafe(out FixedString64Bytes constellationKey);
                reader.ReadValueSafe(out bool fuelOnlyTravel);
                _systemsEnabled = enabled;
                _fuelSystemEnabled = fuelSystemEnabled;
                _fuelOnlyTravel = fuelOnlyTravel;
                // Storing the current messaging manager is what makes HasReceivedFuelState, and
                // therefore SystemsEnabled, true on this client.
                _fuelStateMessaging = manager.CustomMessagingManager;
                _fuelInitialized = true;
                // Capacity is floored at 1 and fuel is clamped into it. For example, fuel 130 with
                // capacity 100 is stored as 100.
                _replicatedFuelCapacity = Mathf.Max(1f, fuelCapacity);
                _fuel = Mathf.Clamp(fuel, 0f, _replicatedFuelCapacity);
                _reservedRouteFuel = Mathf.Max(0f, reservedRouteFuel);
                // The client never receives the route key, so it only clears its local key when
                // the host reports no active reservation.
                if (_reservedRouteFuel <= 0f || reservedRouteIndex < 0)
                    _reservedFuelRouteKey = string.Empty;
                _currentFuelConstellationKey = hasConstellationKey
                    ? ShipFuelConfig.NormalizeKey(constellationKey.ToString())
                    : string.Empty;
                ApplySystemsEnabledState();
                MarkPowerDisplayDirty();
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems] malformed fuel state: " + ex.Message);
            }
        }

        /// <summary>
        /// Prices a route as an entry cost plus a moon cost. The cost modifier is prepared before
        /// the enabled check, and the route's index list is cached by constellation key for later
        /// server lookups.
        /// </summary>
        internal ShipFuelQuote GetFuelQuote(ShipFuelRouteRequest request, int[] constellationRouteIndexes)
        {
            PrepareFuelCostModifier();

            if (!FuelSystemEnabled)
                return DisabledFuelQuote();

            EnsureFuelInitialized();
            FuelRouteConstellationIndexCache.Remember(request.ConstellationKey, constellationRouteIndexes);

            bool isEmergencyMoon = ShipFuelConfig.IsEmergencyMoon(request.MoonName);
            string currentConstellationKey = ResolveCurrentFuelConstellationKey();
            bool hasRouteConstellationKey = request.ConstellationKey.Length > 0;
            // Company moons always count as the current constellation. Other moons match only when
            // both keys are non-empty and equal, ignoring case.
            bool isCurrentConstellation = request.IsCompanyMoon
                || (hasRouteConstellationKey
                    && currentConstellationKey.Length > 0
                    && string.Equals(currentConstellationKey, request.ConstellationKey, StringComparison.OrdinalIgnoreCase));
            // Entry cost is charged only when leaving for a known, different constellation and the
            // moon is not an emergency moon.
            float entryFuelCost = !hasRouteConstellationKey
                || isCurrentConstellation
                || isEmergencyMoon
                ? 0f
                : ShipFuelConfig.GetConstellationEntryFuelCost(request.MoonName, request.ConstellationName, request.IsCompanyMoon);
            float moonFuelCost = ShipFuelConfig.GetMoonFuelCostForConstellation(
                request.MoonName,
                request.RiskTier,
                request.ConstellationName,
                request.IsCompanyMoon);

            if (request.IsCompanyMoon)
                entryFuelCost = 0f;

            // The optional modifier can change both costs after the base rules, including the
            // company-moon zero.
            FuelCostModifier?.ModifyFuelCosts(ref entryFuelCost, ref moonFuelCost);

            // The reserved amount is reported only for the same route key, so quotes for other
            // routes show zero reserved.
            float reservedFuel = string.Equals(_reservedFuelRouteKey, request.RouteKey, StringComparison.Ordinal)
                ? _reservedRouteFuel
                : 0f;
            float available = Mathf.Clamp(_fuel, 0f, FuelCapacity);
            float total = entryFuelCost + moonFuelCost;
            // The 0.001 tolerance absorbs float error. For example, available 9.9995 against a
            // total of 10 (entry 3 plus moon 7) is still affordable.
            bool shipCanPay = available + 0.001f >= total;

            string denial = shipCanPay
                ? string.Empty
                : "Insufficient ship fuel. Required " + FuelPresentation.Amount(total) + ", available " + FuelPresentation.Amount(available) + ".";
            return new ShipFuelQuote(
                true,
                shipCanPay,
                isCurrentConstellation,
                available,
                FuelCapacity,
                reservedFuel,
                entryFuelCost,
                moonFuelCost,
                request.RouteKey,
                request.ConstellationKey,
                request.ConstellationName,
                denial);
        }

        /// <summary>
        /// A non-empty cached key is returned as is. Otherwise the key is worked out from the
        /// current level and cached, so an unmapped level is resolved again on each call.
        /// </summary>
        private string ResolveCurrentFuelConstellationKey()
        {
            if (!string.IsNullOrWhiteSpace(_currentFuelConstellationKey))
                return _currentFuelConstellationKey;

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return string.Empty;

            SelectableLevel[] levels = round.levels;
            int currentIndex = round.currentLevelID;
            SelectableLevel currentLevel = ResolveSelectableLevel(levels, currentIndex) ?? round.currentLevel;
            if (currentLevel == null)
                return string.Empty;

            string key;
            string name;
            int[] indexes;
            if (ShipFuelConstellationMap.TryResolveRoute(currentIndex, currentLevel, levels, out key, out name, out indexes))
            {
                _currentFuelConstellationKey = key ?? string.Empty;
                FuelRouteConstellationIndexCache.Remember(_currentFuelConstellationKey, indexes);
                return _currentFuelConstellationKey;
            }

            _currentFuelConstellationKey = string.Empty;
            return _currentFuelConstellationKey;
        }

        /// <summary>
        /// Builds the host's request for a level. It returns false only when the level itself
        /// cannot be found, and otherwise always produces a request, possibly with an empty
        /// constellation key.
        /// </summary>
        private bool TryBuildServerRouteRequest(int routeIndex, out ShipFuelRouteRequest request, out int[] constellationRouteIndexes)
        {
            request = default(ShipFuelRouteRequest);
            constellationRouteIndexes = Array.Empty<int>();
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            SelectableLevel targetLevel = ResolveSelectableLevel(levels, routeIndex);
            if (targetLevel == null)
                return false;

            string key;
            bool hasMappedRoute = ShipFuelConstellationMap.TryResolveRoute(
                routeIndex,
                targetLevel,
                levels,
                out key,
                out string name,
                out constellationRouteIndexes);
            // If the map does not know the route, the cache filled by earlier quotes may still
            // give its constellation key.
            if (!hasMappedRoute)
                hasMappedRoute = FuelRouteConstellationIndexCache.TryGetConstellationKeyForRoute(routeIndex, out key);

            if (!hasMappedRoute || string.IsNullOrWhiteSpace(key))
                key = string.Empty;
            // If no index list came back, the cached list for the key is used, or the fallback
            // list of known routes when no key exists.
            if (constellationRouteIndexes == null || constellationRouteIndexes.Length == 0)
                constellationRouteIndexes = hasMappedRoute
                    ? FuelRouteConstellationIndexCache.GetRouteIndexes(key)
                    : FuelRouteConstellationIndexCache.GetKnownRouteIndexesOrFallback(levels);

            request = new ShipFuelRouteRequest(
                routeIndex,
                targetLevel.levelID,
                targetLevel.PlanetName,
                targetLevel.riskLevel,
                key,
                hasMappedRoute && !string.IsNullOrWhiteSpace(name) ? name : key,
                ShipFuelConfig.IsCompanyMoonName(targetLevel.PlanetName));
            return true;
        }
    }
}
