/*
 * Builds the ship's fuel chute one stage per call and keeps the fuel, route-reservation and
 * chute-open state that the host owns and broadcasts to clients. Chute staging first reuses a
 * chute that already exists, then tries a vanilla unlockable spawn, and otherwise falls back to a
 * local factory object, which is published or destroyed on abort. Route fuel is quoted and
 * reserved when a route change is authorized, kept through the vanilla route RPC, and charged only
 * when the ship lands. Orbit, quota rollover and disconnect each clear or refill parts of that
 * state. On clients, the policy getters read replicated flags and stay disabled until state from
 * the current messaging manager has arrived.
 */
using System;
using System.Text;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.LifeSupport;
using TelviVia.ShipSystems.Lighting;
using TelviVia.ShipSystems.Power;
using ZENRIRIXCore.Modules.Audio;
using ZENRIRIXCore.Modules.Inputs;
using ZENRIRIXCore.Modules.Logging;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// Runs exactly one stage and returns a short status text. For the next call, it sets
        /// _fuelStageNext. The usual chain is PrefabReady, then FindAndPrepare, then either
        /// ConfigurePlacement, VanillaSpawnUnlockable or Instantiate. finished becomes true only
        /// after the final branch publishes the chute. A non-null abortReason means staging should
        /// stop; this method leaves the staging fields as they are in that case.
        /// </summary>
        private string RunFuelChuteStageStep(FuelChuteStage stage, out bool finished, out string abortReason)
        {
            // Both outputs are reset first, so every return path defines them and the default
            // means "keep going".
            finished = false;
            abortReason = null;

            switch (stage)
            {
                case FuelChuteStage.PrefabReady:
                    // Registration runs first so that UnlockableId holds a usable value for the
                    // status text.
                    FuelChuteFurnitureRegistry.EnsureRegistered();
                    _fuelStageNext = FuelChuteStage.FindAndPrepare;
                    return "unlockableId=" + FuelChuteFurnitureRegistry.UnlockableId.ToString();
                case FuelChuteStage.FindAndPrepare:
                    // Reusing a chute that is already spawned avoids creating a second one. A
                    // chute found here also skips both spawn stages.
                    if (FuelChuteFurnitureRegistry.TryFindSpawnedChute(out var prepared, out var preparedController))
                    {
                        _fuelStageRoot = prepared;
                        _fuelStageController = preparedController;
                        _fuelStageNext = FuelChuteStage.ConfigurePlacement;
                        return "existing chute";
                    }

                    // Only the preparation happens now. The spawn itself runs on the next call, in
                    // the VanillaSpawnUnlockable stage.
                    if (FuelChuteFurnitureRegistry.TryPrepareHostSpawn())
                    {
                        _fuelStageNext = FuelChuteStage.VanillaSpawnUnlockable;
                        return "no chute, vanilla spawn prepared";
                    }

                    _fuelStageNext = FuelChuteStage.Instantiate;
                    return "no chute, vanilla spawn unavailable";
                case FuelChuteStage.VanillaSpawnUnlockable:
                    switch (FuelChuteFurnitureRegistry.TrySpawnPreparedChute(out var spawned, out var spawnedController))
                    {
                        case FuelChuteFurnitureRegistry.HostSpawnResult.Spawned:
                            _fuelStageRoot = spawned;
                            _fuelStageController = spawnedController;
                            _fuelStageNext = FuelChuteStage.ConfigurePlacement;
                            return "spawned";
                        // _fuelStageNext is left unchanged here. The abortReason tells the caller
                        // that a chute showed up by another path, so staging should not continue
                        // and spawn a duplicate.
                        case FuelChuteFurnitureRegistry.HostSpawnResult.ChuteAppeared:
                            abortReason = "a chute appeared before vanilla's spawn";
                            return "chute appeared, not spawned";
                        // Any other spawn result moves on to the local factory fallback.
                        default:
                            _fuelStageNext = FuelChuteStage.Instantiate;
                            return "vanilla spawn failed";
                    }
                case FuelChuteStage.Instantiate:
                    // The scene is searched again just before the fallback, because a chute can
                    // appear between stages. Creating another one would leave two chutes.
                    if (FuelChuteFurnitureRegistry.TryFindSpawnedChute(out var existing, out var existingController))
                    {
                        abortReason = "a chute appeared before the factory fallback";
                        return "chute appeared, not created";
                    }

                    InstantiateFactoryFuelChute();
                    _fuelStageNext = FuelChuteStage.ConfigurePlacement;
                    return "factory chute";
                // This branch handles ConfigurePlacement and any later stage value. Unity's
                // overloaded == also reports destroyed objects as null, so a chute removed between
                // frames lands in the "chute gone" abort.
                default:
                    if (_fuelStageRoot == null || _fuelStageController == null)
                    {
                        abortReason = "the staged chute was destroyed";
                        return "chute gone";
                    }

                    // The label is read before publishing, because PublishStagedFuelChute resets
                    // _fuelStageOwnsFactoryChute to false.
                    var providerKind = _fuelStageOwnsFactoryChute ? "factory chute" : "furniture chute";
                    PublishStagedFuelChute();
                    finished = true;
                    return providerKind;
            }
        }

        private void InstantiateFactoryFuelChute()
        {
            var manager = NetworkManager.Singleton;
            // The error is logged only on a listening server with more than one connected client.
            // For example, a host plus one client gives Count 2, and that client would not see
            // this locally created object.
            if (manager != null
                && manager.IsListening
                && manager.IsServer
                && manager.ConnectedClientsList != null
                && manager.ConnectedClientsList.Count > 1)
            {
                ShipSystemsBootstrap.Log.LogError(
                    "[MITEZOShipSystems.Fuel] Fuel chute furniture spawn failed; using local factory fallback, " +
                    "but connected clients will not see the fuel chute. Probable vanilla signature drift in StartOfRound.SpawnUnlockable.");
            }

            var gameObject = FuelChuteControllerFactory.Create();
            // The object is kept inactive until PublishStagedFuelChute turns it on. An abort
            // before then destroys it without it ever being shown.
            gameObject.SetActive(false);
            // Passing false for worldPositionStays makes the next two lines place the chute
            // relative to the ship's transform.
            gameObject.transform.SetParent(_fuelStageShip, false);
            gameObject.transform.localPosition = new Vector3(-2.65f, 0.02f, -4.1f);
            gameObject.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            _fuelStageRoot = gameObject;
            _fuelStageController = gameObject.GetComponent<FuelChuteController>();
            // This flag marks the object as owned by the staging. AbortFuelChuteStaging destroys
            // it only while the flag is set.
            _fuelStageOwnsFactoryChute = true;
        }

        /// <summary>
        /// Finishes a staged chute. Factory chutes are activated here, while furniture chutes are
        /// already live. The chute is configured, recorded for the ship and stored as _fuelChute,
        /// and its fill fraction is seeded.
        /// </summary>
        private void PublishStagedFuelChute()
        {
            var root = _fuelStageRoot;
            var controller = _fuelStageController;

            if (_fuelStageOwnsFactoryChute)
                root.SetActive(true);

            FuelChuteFurnitureRegistry.ConfigureSpawnedChute(root, controller);
            // This call must come before FinishFuelChuteStaging, which nulls _fuelStageShip.
            RecordFuelChuteResolved(_fuelStageShip);
            _fuelChute = controller;
            _fuelStageOwnsFactoryChute = false;
            // The fill fraction is Fuel divided by the capacity, with a floor of 1. For example,
            // 30 of 120 gives 0.25. A capacity of 0 divides by 1 instead of zero.
            _fuelChute.Configure(this, _fuelChuteOpen, Fuel / Mathf.Max(1f, FuelCapacity));
            // Clearing the staging fields comes last, because every line above reads them.
            FinishFuelChuteStaging();
        }

        /// <summary>
        /// Stops staging and, only if this run created it, destroys the factory chute. A found or
        /// vanilla-spawned chute is left in the scene. The timing report carries an ABORTED outcome
        /// naming the stage that was pending.
        /// </summary>
        private void AbortFuelChuteStaging(string reason)
        {
            // Returns early when no staging is running, so repeated calls, such as on disconnect,
            // do nothing.
            if (!_fuelStageActive)
                return;

            // The pending stage is captured for the log and the timing report.
            var stage = _fuelStageNext;
            if (_fuelStageOwnsFactoryChute && _fuelStageRoot != null)
                UnityEngine.Object.Destroy(_fuelStageRoot);

            FinishFuelChuteStaging();
            ShipSystemsBootstrap.Log.LogInfo(
                "[MITEZOShipSystems.Fuel] Staged fuel chute ensure stopped at " + stage.ToString() + ": " + reason +
                "; the next ensure starts again at PrefabReady.");
            ReportWorldFirstBuild(_fuelStageTotalMilliseconds, FormatFuelChuteStageTiming("ABORTED at " + stage.ToString() + " (" + reason + ")"));
        }

        /// <summary>
        /// Clears only the staging fields and the active flag. _fuelStageNext and the timing
        /// counters are not touched here.
        /// </summary>
        private void FinishFuelChuteStaging()
        {
            _fuelStageActive = false;
            _fuelStageShip = null;
            _fuelStageRoot = null;
            _fuelStageController = null;
            _fuelStageOwnsFactoryChute = false;
        }

        /// <summary>
        /// Builds a one-line timing summary. The summary picks the slowest stage, then lists every
        /// stage's milliseconds with two decimals. Array index i is printed as the FuelChuteStage
        /// whose value is i, so the array order must follow the enum.
        /// </summary>
        private string FormatFuelChuteStageTiming(string outcome)
        {
            var largestIndex = 0;
            for (var index = 1; index < _fuelStageMilliseconds.Length; index++)
            {
                // The comparison is strict, so on a tie the earliest stage stays the largest. For
                // example, [0.10, 2.50, 2.50] reports index 1 at 2.50ms.
                if (_fuelStageMilliseconds[index] > _fuelStageMilliseconds[largestIndex])
                    largestIndex = index;
            }

            var text = new StringBuilder(320);
            text.Append("over ").Append(_fuelStageFrames).Append(" frame(s)");
            // A null outcome leaves out the outcome text and keeps only "over N frame(s) (...)".
            if (outcome != null)
                text.Append(' ').Append(outcome);
            text.Append(" (largestFrame=")
                .Append(_fuelStageLargestFrameMilliseconds.ToString("0.00"))
                .Append("ms; largest=")
                .Append((FuelChuteStage)largestIndex)
                .Append(' ')
                .Append(_fuelStageMilliseconds[largestIndex].ToString("0.00"))
                .Append("ms;");

            for (var index = 0; index < _fuelStageMilliseconds.Length; index++)
            {
                text.Append(' ')
                    .Append((FuelChuteStage)index)
                    .Append('=')
                    .Append(_fuelStageMilliseconds[index].ToString("0.00"));
            }

            return text.Append(')').ToString();
        }

        /// <summary>Landing hook. Charges any pending route reservation against visible fuel, then broadcasts the new total.</summary>
        internal void OnShipLanded()
        {
            // Only a listening server charges fuel; clients learn the new total from the
            // broadcast.
            if (!NetworkRole.IsListeningServer())
                return;

            ApplyReservedRouteFuelChargeOnLanding();
        }

        /// <summary>
        /// Charges reserved route fuel after the destination landing begins, which is after
        /// StartOfRound accepts the route change. Returns true when a reservation was charged.
        /// </summary>
        private bool ApplyReservedRouteFuelChargeOnLanding()
        {
            // Returns false without any change when the fuel system is off or no reservation key
            // is set.
            if (!FuelSystemEnabled)
                return false;

            EnsureFuelInitialized();
            if (string.IsNullOrEmpty(_reservedFuelRouteKey))
                return false;

            var start = StartOfRound.Instance;
            var landedRouteIndex = start != null ? start.currentLevelID : -1;
            // The mismatch check runs only when both indexes are known (zero or more). For
            // example, a reservation for route 5 with a landing on route 7 is dropped uncharged.
            // An index of -1 on either side skips the check and charges.
            if (landedRouteIndex >= 0
                && _reservedFuelRoute.RouteIndex >= 0
                && landedRouteIndex != _reservedFuelRoute.RouteIndex)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Fuel] Dropped pending route fuel for route {_reservedFuelRoute.RouteIndex}; " +
                    $"landed route is {landedRouteIndex}.");
                ClearReservedFuelRoute(refundFuel: false, broadcast: true);
                return false;
            }

            var route = _reservedFuelRoute;
            // A negative reservation charges nothing. The clamp then keeps fuel between 0 and
            // capacity: 40 fuel with a 55 charge ends at 0.
            var charged = Mathf.Max(0f, _reservedRouteFuel);
            _fuel = Mathf.Clamp(_fuel - charged, 0f, FuelCapacity);
            // The landed route's constellation becomes the ship's current one before the
            // reservation fields are cleared.
            _currentFuelConstellationKey = route.ConstellationKey;
            _reservedRouteFuel = 0f;
            _reservedFuelRoute = default;
            _reservedFuelRouteKey = string.Empty;
            MarkPowerDisplayDirty();
            BroadcastFuelState();
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.Fuel] Charged {charged:0.0} fuel on landing at {route.MoonName}. " +
                $"Fuel={_fuel:0.0}/{FuelCapacity:0.0}.");
            return true;
        }

        /// <summary>Called when profit quota timesFulfilled advances; ship fuel is refilled on advancement.</summary>
        internal void OnProfitQuotaRolledOver(int timesFulfilledBefore, int timesFulfilledAfter)
        {
            // Only an actual increase, as judged by QuotaAdvanced, refills the tank.
            if (!QuotaRolloverCheck.QuotaAdvanced(timesFulfilledBefore, timesFulfilledAfter))
                return;

            ResetFuelForQuota();
            LogVerbose("Profit quota rolled over; ship fuel refilled.");
        }

        /// <summary>Called when the orbiting ship becomes ready to land toward an accepted route.</summary>
        internal void OnShipReadyToLand()
        {
            // A broken battery keeps its current charge. Otherwise power is topped up to capacity
            // while the ship is in orbit.
            if (!_batteryBroken)
                _power = GetPowerCapacity();

            ResetRouteAuthorizationStateForOrbit();
            // The chute is closed by flag only. The chute object and its own state message are not
            // updated here, only the fuel and power broadcasts that follow.
            _fuelChuteOpen = false;
            _fuelChuteIdleCloseAt = 0f;
            BroadcastFuelState();
            BroadcastPowerState();
        }

        /// <summary>Called on disconnect. Clears fuel, route, chute and battery state and restores the original economy.</summary>
        internal void OnDisconnected()
        {
            _lastBatteryFeedbackAt = 0f;
            // With this flag cleared, the next EnsureFuelInitialized refills the tank.
            _fuelInitialized = false;
            // Resetting the policy nulls _fuelStateMessaging, so client gates read as disabled
            // until a new session sends state.
            ResetFuelPolicy();
            _fuel = 0f;
            // No broadcast is sent, since the network is being torn down.
            ClearReservedFuelRoute(refundFuel: false, broadcast: false);
            _currentFuelConstellationKey = string.Empty;
            ClearPendingRouteFuelAuthorization();
            FuelRouteConstellationIndexCache.Clear();
            _fuelChuteOpen = false;
            _fuelChuteIdleCloseAt = 0f;
            StopBatteryFailureSequences();
            SetShipAlarmAnimation(false);
            UnregisterNetworkHandlers();
            ResetRunState(restoreOriginalEconomy: true, announce: false);
            // Staging is aborted after the run state resets. A factory chute created this session
            // is destroyed, and a later ensure starts from scratch.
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
        /// Clears half-finished vanilla travel and dungeon flags and any pending route fuel
        /// once the ship is back in orbit.
        /// </summary>
        private void ResetRouteAuthorizationStateForOrbit()
        {
            // Clears each flag only if it was set, and remembers which ones were, so the summary
            // log appears only when something was actually stale.
            var start = StartOfRound.Instance;
            var clearedStartFlags = false;
            if (start != null)
            {
                if (start.travellingToNewLevel)
                {
                    start.travellingToNewLevel = false;
                    clearedStartFlags = true;
                }

                if (start.beganLoadingNewLevel)
                {
                    start.beganLoadingNewLevel = false;
                    clearedStartFlags = true;
                }
            }

            var roundManager = RoundManager.Instance;
            var clearedDungeonFlag = false;
            if (roundManager != null && roundManager.dungeonIsGenerating)
            {
                roundManager.dungeonIsGenerating = false;
                clearedDungeonFlag = true;
            }

            // Both checks are taken before the clears below; otherwise they would always read as
            // nothing pending.
            var hadReservation = _reservedRouteFuel > 0f || !string.IsNullOrEmpty(_reservedFuelRouteKey);
            var hadPending = _pendingRouteFuelAuthorization
                || _pendingRouteFuelRouteIndex >= 0
                || !string.IsNullOrEmpty(_pendingRouteFuelRouteKey);

            ClearReservedFuelRoute(refundFuel: false, broadcast: false);
            ClearPendingRouteFuelAuthorization();
            // Clears the terminal's credit cooldown as well, so that the terminal's credit
            // cooldown flag does not stay set after the cancelled route.
            ResetTerminalRouteCooldown();

            if (clearedStartFlags || clearedDungeonFlag || hadReservation || hadPending)
            {
                ShipSystemsBootstrap.Log.LogInfo(
                    "[MITEZOShipSystems.Fuel] Cleared stale route state at orbit: " +
                    $"startFlags={clearedStartFlags}, dungeon={clearedDungeonFlag}, " +
                    $"reservation={hadReservation}, pending={hadPending}.");
            }
        }

        /// <summary>
        /// Host-only route preflight for routes that do not go through Terminal.BuyItems.
        /// Success keeps a pending reservation that will be charged when the ship lands;
        /// failure returns false without advancing ship fuel.
        /// </summary>
        internal bool TryReserveFuelForRoute(
            ShipFuelRouteRequest request,
            int[] constellationRouteIndexes,
            out ShipFuelQuote quote)
        {
            // A disabled fuel system returns true so the route is never blocked, even though the
            // disabled quote reports isAffordable as false.
            if (!FuelSystemEnabled)
            {
                quote = DisabledFuelQuote();
                return true;
            }

            EnsureFuelInitialized();
            quote = GetFuelQuote(request, constellationRouteIndexes);

            // When the same route is requested again at the same cost (within 0.001), the existing
            // reservation is kept and only its affordability is reported.
            if (string.Equals(_reservedFuelRouteKey, request.RouteKey, StringComparison.Ordinal)
                && Mathf.Abs(_reservedRouteFuel - quote.TotalFuelCost) <= 0.001f)
            {
                return quote.IsAffordable;
            }

            ClearReservedFuelRoute(refundFuel: false, broadcast: false);
            // The quote is taken again after the clear, so any part of GetFuelQuote that reads the
            // reservation fields sees them empty.
            quote = GetFuelQuote(request, constellationRouteIndexes);
            if (!quote.IsAffordable)
            {
                // Clients are told about the dropped reservation even though nothing new is
                // reserved.
                BroadcastFuelState();
                return false;
            }

            // Only the reservation is recorded; visible _fuel is not reduced until
            // ApplyReservedRouteFuelChargeOnLanding.
            _reservedRouteFuel = Mathf.Max(0f, quote.TotalFuelCost);
            _reservedFuelRoute = request;
            _reservedFuelRouteKey = request.RouteKey;
            MarkPowerDisplayDirty();
            BroadcastFuelState();
            LogVerbose($"Route fuel {_reservedRouteFuel:0.0} pending landing for route {request.MoonName}. Visible fuel={_fuel:0.0}.");
            return true;
        }

        /// <summary>Confirms a matching reservation and broadcasts the fuel state; visible fuel is charged on landing.</summary>
        internal bool CommitReservedFuelRoute(ShipFuelRouteRequest request)
        {
            EnsureFuelInitialized();
            // A matching key is the only check. Fuel is not changed here, and the call only
            // rebroadcasts state.
            if (!string.Equals(_reservedFuelRouteKey, request.RouteKey, StringComparison.Ordinal))
                return false;

            BroadcastFuelState();
            return true;
        }

        /// <summary>Clears a pending route reservation without charging visible fuel, root-command abort path.</summary>
        internal void CancelReservedFuelRoute()
        {
            ClearReservedFuelRoute(refundFuel: false, broadcast: true);
        }

        /// <summary>
        /// Adds fuel from a non-terminal source and returns how much was actually added.
        /// </summary>
        internal float AddFuel(float amount, string source)
        {
            if (!FuelSystemEnabled)
                return 0f;

            EnsureFuelInitialized();
            // Zero or negative amounts add nothing and return 0.
            if (amount <= 0f)
                return 0f;

            var beforeFuel = _fuel;
            _fuel = Mathf.Clamp(_fuel + amount, 0f, FuelCapacity);
            // The return value is the amount actually stored after clamping. For example, 90 fuel
            // with a capacity of 100 plus 25 stores 10 and returns 10. A full tank returns 0 and
            // sends no broadcast.
            var added = _fuel - beforeFuel;
            if (added > 0f)
            {
                MarkPowerDisplayDirty();
                BroadcastFuelState();
                LogVerbose($"Added {added:0.0} fuel from {source}. Fuel={_fuel:0.0}/{FuelCapacity:0.0}.");
            }

            return added;
        }

        /// <summary>Commits the pending reservation when it belongs to the given route index.</summary>
        internal bool CommitReservedFuelRouteIndex(int routeIndex)
        {
            EnsureFuelInitialized();
            // EnsureFuelInitialized runs first, so the key is at least an empty string here.
            if (_reservedFuelRouteKey.Length == 0 || _reservedFuelRoute.RouteIndex != routeIndex)
                return false;

            return CommitReservedFuelRoute(_reservedFuelRoute);
        }

        /// <summary>
        /// StartGameServerRpc hook: host validates route fuel before vanilla changes the route.
        /// Returns false only when the host denies the trip.
        /// </summary>
        internal bool TryAuthorizeRouteChangeFromServer(int routeIndex, out string denialText)
        {
            denialText = string.Empty;
            // The method allows the trip whenever it cannot judge it: not the listening server,
            // fuel disabled, no buildable request, or already on that level. Only an unaffordable
            // quote denies.
            if (!NetworkRole.IsListeningServer() || !FuelSystemEnabled)
                return true;

            if (!TryBuildServerRouteRequest(routeIndex, out var request, out var constellationRouteIndexes))
                return true;

            var start = StartOfRound.Instance;
            if (start != null && start.currentLevelID == routeIndex)
                return true;

            if (!TryReserveFuelForRoute(request, constellationRouteIndexes, out var quote))
            {
                denialText = quote.DenialText;
                // On a denial, the terminal cooldown is cleared and clients get the denial text.
                ResetTerminalRouteCooldown();
                BroadcastFuelRouteDenied(denialText);
                return false;
            }

            // The pending marker records the target and the level before the change.
            // CompleteAuthorizedRouteChangeFromServer later uses them to decide whether vanilla
            // actually started travel.
            _pendingRouteFuelAuthorization = true;
            _pendingRouteFuelRouteIndex = routeIndex;
            _pendingRouteFuelPreviousLevelIndex = start != null ? start.currentLevelID : -1;
            _pendingRouteFuelRouteKey = request.RouteKey;
            return true;
        }

        /// <summary>
        /// Host-side completion of an authorized route change. Keeps the pending reservation
        /// when vanilla ran and started travel to the route; otherwise drops it.
        /// </summary>
        internal void CompleteAuthorizedRouteChangeFromServer(int routeIndex, bool originalRan)
        {
            // Calls with no pending authorization, or for a different route index, are ignored and
            // leave the pending state intact.
            if (!NetworkRole.IsListeningServer()
                || !_pendingRouteFuelAuthorization
                || _pendingRouteFuelRouteIndex != routeIndex)
            {
                return;
            }

            // The reservation is kept only if three things hold: vanilla's method ran, the
            // reserved key still matches the one authorized, and travel visibly started.
            var started = originalRan
                && string.Equals(
                    _reservedFuelRouteKey,
                    _pendingRouteFuelRouteKey,
                    StringComparison.Ordinal)
                && RouteRpcStartedTravel(routeIndex);

            if (started)
            {
                // Committing only rebroadcasts state; the actual charge still waits for landing.
                CommitReservedFuelRoute(_reservedFuelRoute);
                ShipSystemsBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems.Fuel] Route fuel pending landing for route {routeIndex}: " +
                    $"charge={_reservedRouteFuel:0.0}, visible={_fuel:0.0}/{FuelCapacity:0.0}.");
            }
            else
            {
                ClearReservedFuelRoute(refundFuel: false, broadcast: true);
                ResetTerminalRouteCooldown();
                ShipSystemsBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems.Fuel] Dropped pending route fuel for route {routeIndex}; vanilla route change was not accepted.");
            }

            // Whether the change was accepted or dropped, the pending marker is cleared so a later
            // RPC starts fresh.
            ClearPendingRouteFuelAuthorization();
        }

        /// <summary>
        /// True when vanilla is travelling, or when currentLevelID changed to the requested
        /// route from a different previous level.
        /// </summary>
        private bool RouteRpcStartedTravel(int routeIndex)
        {
            var start = StartOfRound.Instance;
            if (start == null)
                return false;

            if (start.travellingToNewLevel)
                return true;

            // For example, with a previous level of 3 and a current level of 5 for route 5, the
            // result is true. If the previous level was already 5, only travellingToNewLevel can
            // make it true.
            return start.currentLevelID == routeIndex
                && _pendingRouteFuelPreviousLevelIndex != routeIndex;
        }

        /// <summary>
        /// Server, once per accepted deposit. Plays the swallow feedback on the local chute
        /// and broadcasts the added and requested amounts to every client.
        /// </summary>
        internal void BroadcastFuelChuteFeedback(int added, int requested)
        {
            if (!NetworkRole.IsListeningServer())
                return;

            // The host plays the feedback on its own chute directly.
            _fuelChute?.PlaySwallowLocal(added, requested);
            // The 8-byte buffer holds the two ints written next.
            using var writer = new FastBufferWriter(8, Allocator.Temp);
            writer.WriteValueSafe(added);
            writer.WriteValueSafe(requested);
            NamedMessages.SendToAll(MsgFuelChuteFeedback, writer);
        }

        internal void RequestFuelChuteToggle()
        {
            if (!FuelSystemEnabled)
                return;

            var manager = NetworkManager.Singleton;
            // With no network manager, or on the server, the chute toggles locally. It is
            // broadcast only when the manager is listening.
            if (manager == null || manager.IsServer)
            {
                SetFuelChuteOpen(
                    !FuelChuteOpen,
                    broadcast: manager != null && manager.IsListening,
                    resetIdleTimer: true);
                return;
            }

            // A client sends a request with no payload; the server decides and replies with the
            // chute state.
            using var writer = new FastBufferWriter(1, Allocator.Temp);
            NamedMessages.SendToServer(MsgFuelChuteToggleRequest, writer);
        }

        /// <summary>Server hook after fuel is deposited into an open chute; restarts the idle close timer.</summary>
        internal void NotifyFuelChuteFuelDeposited()
        {
            if (!NetworkRole.IsListeningServer() || !_fuelChuteOpen)
                return;

            // Each deposit pushes the auto-close deadline to OutageItemScanLifetimeSeconds from
            // now. The broadcast goes out even though the open flag itself is unchanged.
            _fuelChuteIdleCloseAt = Time.realtimeSinceStartup + OutageItemScanLifetimeSeconds;
            BroadcastFuelChuteState();
        }

        private void ServerTickFuelChute()
        {
            // If the fuel system turns off while the chute is open, the chute is closed at once.
            if (_fuelChuteOpen && !FuelSystemEnabled)
            {
                SetFuelChuteOpen(false, broadcast: true, resetIdleTimer: false);
                return;
            }

            // A deadline of 0 means no timer is running.
            if (!_fuelChuteOpen || _fuelChuteIdleCloseAt <= 0f)
                return;

            if (Time.realtimeSinceStartup >= _fuelChuteIdleCloseAt)
                SetFuelChuteOpen(false, broadcast: true, resetIdleTimer: false);
        }

        private void SetFuelChuteOpen(bool open, bool broadcast, bool resetIdleTimer)
        {
            // Opening is refused while the fuel system is off; the call becomes a close.
            if (open && !FuelSystemEnabled)
                open = false;

            // Every open, including a re-open, restarts the deadline. Every close clears it.
            if (open)
                _fuelChuteIdleCloseAt = Time.realtimeSinceStartup + OutageItemScanLifetimeSeconds;
            else
                _fuelChuteIdleCloseAt = 0f;

            var stateChanged = _fuelChuteOpen != open;
            _fuelChuteOpen = open;
            _fuelChute?.SetOpenLocal(open, false);

            // A broadcast is sent when the state changed or when the caller asked to reset the
            // idle timer. A repeated close with no timer reset sends nothing.
            if (broadcast && (stateChanged || resetIdleTimer))
                BroadcastFuelChuteState();
        }

        // Only the open/closed boolean replicates.
        private void BroadcastFuelChuteState()
        {
            using var writer = new FastBufferWriter(1, Allocator.Temp);
            writer.WriteValueSafe(_fuelChuteOpen);
            NamedMessages.SendToAll(MsgFuelChuteState, writer);
        }

        /// <summary>
        /// Describes the disabled case: a full tank, zero cost and enforcement off. isAffordable is
        /// false, so callers must check enforcementDisabled before treating it as a denial.
        /// </summary>
        private ShipFuelQuote DisabledFuelQuote()
        {
            return new ShipFuelQuote(
                isAffordable: false,
                enforcementDisabled: true,
                isNoCost: true,
                fuel: FuelCapacity,
                capacity: FuelCapacity,
                totalFuelCost: 0f,
                planetFuelCost: 0f,
                constellationFuelCost: 0f,
                moonName: string.Empty,
                constellationName: string.Empty,
                denialText: string.Empty,
                receiptText: string.Empty);
        }

        /// <summary>Host-only route fuel pre-flight for the built-in vanilla route command.</summary>
        internal ShipFuelQuote GetServerRouteQuote(int routeIndex)
        {
            if (!FuelSystemEnabled)
                return DisabledFuelQuote();

            // A route that cannot be built gets the same no-cost, enforcement-off values as the
            // disabled quote.
            if (!TryBuildServerRouteRequest(routeIndex, out var request, out var constellationRouteIndexes))
            {
                return new ShipFuelQuote(
                    isAffordable: false,
                    enforcementDisabled: true,
                    isNoCost: true,
                    fuel: FuelCapacity,
                    capacity: FuelCapacity,
                    totalFuelCost: 0f,
                    planetFuelCost: 0f,
                    constellationFuelCost: 0f,
                    moonName: string.Empty,
                    constellationName: string.Empty,
                    denialText: string.Empty,
                    receiptText: string.Empty);
            }

            return GetFuelQuote(request, constellationRouteIndexes);
        }

        /// <summary>
        /// Treats routeIndex first as an array position, then searches for a level with that
        /// levelID. For example, with 10 levels, index 12 or -1 falls through to the levelID
        /// search, and returns null if none matches.
        /// </summary>
        private static SelectableLevel ResolveSelectableLevel(SelectableLevel[] levels, int routeIndex)
        {
            if (levels == null)
                return null;

            if (routeIndex >= 0 && routeIndex < levels.Length)
                return levels[routeIndex];

            for (var index = 0; index < levels.Length; index++)
            {
                var level = levels[index];
                if (level != null && level.levelID == routeIndex)
                    return level;
            }

            return null;
        }


        /// <summary>
        /// Fills the tank to capacity lazily on first use in a session and clears any reservation
        /// fields. It runs again only after OnDisconnected resets the flag.
        /// </summary>
        private void EnsureFuelInitialized()
        {
            if (_fuelInitialized)
                return;

            _fuelInitialized = true;
            _fuel = FuelCapacity;
            _reservedRouteFuel = 0f;
            _reservedFuelRoute = default;
            _reservedFuelRouteKey = string.Empty;
            _currentFuelConstellationKey = string.Empty;
            MarkPowerDisplayDirty();
        }

        private void ResetFuelForQuota()
        {
            // Setting the flag here stops a later EnsureFuelInitialized from running its reset
            // again.
            _fuelInitialized = true;
            _fuel = FuelCapacity;
            ClearReservedFuelRoute(refundFuel: false, broadcast: false);
            _currentFuelConstellationKey = string.Empty;
            FuelRouteConstellationIndexCache.Clear();
            MarkPowerDisplayDirty();
            BroadcastFuelState();
            LogVerbose("Quota completed; ship fuel refilled.");
        }

        /// <summary>
        /// refundFuel does not change anything here. broadcast is false for callers that broadcast
        /// afterwards themselves or are disconnecting.
        /// </summary>
        private void ClearReservedFuelRoute(bool refundFuel, bool broadcast)
        {
            _reservedRouteFuel = 0f;
            _reservedFuelRoute = default;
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
            // -1 marks "no pending route" for both indexes, matching the checks in
            // CompleteAuthorizedRouteChangeFromServer.
            _pendingRouteFuelRouteIndex = -1;
            _pendingRouteFuelPreviousLevelIndex = -1;
            _pendingRouteFuelRouteKey = string.Empty;
        }

        private static void ResetTerminalRouteCooldown()
        {
            // FindObjectOfType searches the loaded scenes each call and returns null when no
            // Terminal exists.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null)
                terminal.useCreditsCooldown = false;
        }

        // Local read-cache (host-authoritative pattern: only the host mutates, state is
        // broadcast). A client must have received at least one state packet before any
        // gate may authorize anything; the policy defaults below are fail-closed.
        private bool HasReceivedFuelState
        {
            get
            {
                // True only while _fuelStateMessaging is the same CustomMessagingManager object
                // the current NetworkManager uses. A reference left from an earlier session, or
                // null after ResetFuelPolicy, reads as false.
                var manager = NetworkManager.Singleton;
                return manager != null
                    && manager.IsListening
                    && _fuelStateMessaging != null
                    && ReferenceEquals(_fuelStateMessaging, manager.CustomMessagingManager);
            }
        }

        internal bool SystemsEnabled
        {
            get
            {
                // The server reads its own config, and a missing entry counts as enabled. Clients
                // use the replicated flag, and only after state has arrived.
                if (NetworkRole.IsListeningServer())
                    return ShipSystemsBootstrap.Enabled?.Value ?? true;

                return HasReceivedFuelState && _systemsEnabled;
            }
        }

        internal bool FuelSystemEnabled
        {
            get
            {
                // The fuel system can never be on while the systems as a whole are off.
                if (!SystemsEnabled)
                    return false;

                if (NetworkRole.IsListeningServer())
                    return ShipSystemsBootstrap.FuelSystemEnabled?.Value ?? true;

                return _fuelSystemEnabled;
            }
        }

        /// <summary>Static overload for sites without the controller (fuel display fail-safe).</summary>
        internal static bool IsFuelSystemEnabled()
        {
            var controller = Instance;
            if (controller != null)
                return controller.FuelSystemEnabled;

            // Without a controller, only a listening server can report enabled, from both config
            // entries; clients always get false.
            return NetworkRole.IsListeningServer()
                ? (ShipSystemsBootstrap.Enabled?.Value ?? true)
                    && (ShipSystemsBootstrap.FuelSystemEnabled?.Value ?? true)
                : false;
        }

        internal bool FuelOnlyTravelActive =>
            FuelOnlyTravelPolicy.IsActive(FuelSystemEnabled,
                NetworkRole.IsListeningServer() ? HostFuelOnlyTravelSetting : _fuelOnlyTravel);

        /// <summary>Static overload for the HUD in-flight overlay.</summary>
        internal static bool IsFuelOnlyTravelActive()
        {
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
            // Clamping applies only on a listening server with fuel-only travel active. In any
            // other case, the policy receives false.
            return FuelOnlyTravelPolicy.ServerAcceptedCredits(
                requestedTotal,
                hostCredits,
                NetworkRole.IsListeningServer() && IsFuelOnlyTravelActive());
        }

        private static bool HostFuelOnlyTravelSetting =>
            ShipSystemsBootstrap.FuelOnlyTravel?.Value ?? false;

        private void ResetFuelPolicy()
        {
            // Every client flag returns to false, so gates fail closed. A broadcast time of 0 lets
            // the next periodic tick send at once.
            _fuelStateMessaging = null;
            _systemsEnabled = false;
            _fuelSystemEnabled = false;
            _fuelOnlyTravel = false;
            _nextStateBroadcastAt = 0f;
        }

        private void RequestInitialState()
        {
            var manager = NetworkManager.Singleton;
            // Only a connected pure client asks, since a host already holds the state.
            if (manager == null || !manager.IsListening || !manager.IsClient || manager.IsServer)
                return;

            using var writer = new FastBufferWriter(1, Allocator.Temp);
            NamedMessages.SendToServer(MsgStateRequest, writer);
        }

        private void OnReceiveStateRequest(ulong senderClientId, FastBufferReader reader)
        {
            // Requests that claim the server's own client id are ignored. Other requests get fuel
            // and power state sent only to the sender.
            if (!NetworkRole.IsListeningServer() || senderClientId == NetworkManager.ServerClientId)
                return;

            BroadcastFuelState(senderClientId);
            BroadcastPowerState(senderClientId);
        }

        // Keepalive against missed packets (late join, brief disconnect). Publishes only
        // the state this mod already replicates via its existing per-event broadcasts.
        private void ServerTickPeriodicState()
        {
            if (Time.realtimeSinceStartup < _nextStateBroadcastAt)
                return;

            // State is resent at most every 2.5 seconds of real time. For example, a tick at 10.0
            // sends and schedules the next send for 12.5.
            _nextStateBroadcastAt = Time.realtimeSinceStartup + 2.5f;
            BroadcastFuelState();
            BroadcastPowerState();
        }
    }
}
