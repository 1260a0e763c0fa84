/*
 * Runs the ship-systems controller's periodic work. A slow tick ensures the network handlers,
 * tracks the return to the ship phase and applies the host's enabled switch, and on the server it
 * runs the battery, sabotage and replication ticks. Once the ship world is loaded, it builds the
 * battery station, the battery furniture and the fuel chute. Each slow-tick step is timed into
 * per-step arrays, and a 30-second window logs a warning only when the tick gets expensive.
 * Emergency-protocol helpers gate the lever, terminal, door buttons and ship interactions while
 * power is offline, and refuse departure locally or by messaging the requesting client. On the
 * host the fuel chute is built by a staged sequence that runs at most one step per frame; clients
 * adopt a replicated chute instead, and the host later keeps the chute placed as the hull layout
 * changes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using ZENRIRIXCore.Players;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// Acts only when the take-over scope turns off and a write is pending; a scope turning on,
        /// or a release with nothing deferred, leaves the state untouched.
        /// </summary>
        private void OnPrimaryTakeoverScopeChanged(bool active)
        {
            // Replay a take-over display write held while another surface owned the primary panel.
            if (active || !_primaryMapScreenPowerDeferred)
            {
                return;
            }

            // The value is read and the pending flag cleared before applying it, so each deferred
            // write is replayed at most once.
            var online = _deferredPrimaryMapScreenPowerOnline;
            _primaryMapScreenPowerDeferred = false;

            Bootstrap.ShipSystemsBootstrap.Log.LogInfo(
                "[MITEZOShipSystems] Replaying deferred primary map-screen power state (online=" + online + ").");
            ApplyPrimaryMapScreenPower(StartOfRound.Instance, online);
        }

        /// <summary>
        /// Steps are timed under fixed indices 0 to 4, which also index SlowTickPerfStepNames. Step
        /// 2 covers the enabled switch, the server ticks and the furniture parking together. Every
        /// exit path calls RecordSlowTickPerfPass, so each call counts toward the report window
        /// whether or not it reached the world build.
        /// </summary>
        private void RunSlowTick()
        {
            var tickStart = Stopwatch.GetTimestamp();
            var stepStart = tickStart;
            // Per step so the monitor's dominant step names the path instead of naming one umbrella.
            EnsureNetworkHandlers();
            RecordSlowTickPerfStep(0, stepStart);
            stepStart = Stopwatch.GetTimestamp();
            TrackShipPhaseReset();
            RecordSlowTickPerfStep(1, stepStart);
            stepStart = Stopwatch.GetTimestamp();
            ApplySystemsEnabledState();
            // Periodic state, the battery target lifecycle, noise and replication run on the
            // server even while systems are disabled; only the restore-item fallback and the
            // sabotage director need systems enabled.
            if (NetworkRole.IsListeningServer())
            {
                ServerTickPeriodicState();
                ServerTickBatteryTargetLifecycle();
                if (SystemsEnabled)
                {
                    ServerTickRestoreItemFallback();
                    BatterySabotageDirector.TickServer();
                }
                ServerTickBatteryNoise();
                ServerTickBatteryTargetReplication();
            }
            SyncBatteryFurnitureParking();
            RecordSlowTickPerfStep(2, stepStart);

            // A disabled host stops here, after ApplySystemsEnabledState has already torn the
            // world systems down.
            if (!SystemsEnabled)
            {
                RecordSlowTickPerfPass(tickStart);
                return;
            }

            stepStart = Stopwatch.GetTimestamp();
            var currentProbe = IsShipWorldReady();
            RecordSlowTickPerfStep(3, stepStart);
            // On the tick the ship world first becomes ready, the flag tells the per-frame staging
            // to stay idle for this frame, so two first-time builds never share one frame.
            if (currentProbe && !_shipWorldReady)
            {
                _firstTimeWorldWorkThisFrame = true;
            }
            else if (!currentProbe)
            {
                // While the world is missing, any fuel chute or furniture staging is dropped and
                // the fuel monitor is marked as not started, so both restart from scratch once the
                // world returns.
                _fuelMonitorStarted = false;
                AbortFuelChuteStaging("ship world gone");
                AbortBatteryFurnitureStaging("ship world gone");
            }
            // The readiness flag updates on every tick, even when the throttle below skips the
            // world build.
            _shipWorldReady = currentProbe;

            if (Time.unscaledTime < _nextWorldProbeAt)
            {
                RecordSlowTickPerfPass(tickStart);
                return;
            }

            // With the world ready, a probe at 10.0 s schedules the next one at 10.4 s; with no
            // ship world, the wait is WorldProbeMissingShipIntervalSeconds.
            _nextWorldProbeAt = Time.unscaledTime + (currentProbe ? 0.4f : WorldProbeMissingShipIntervalSeconds);
            if (!currentProbe)
            {
                RecordSlowTickPerfPass(tickStart);
                return;
            }

            stepStart = Stopwatch.GetTimestamp();
            EnsureWorldSystems();
            RecordSlowTickPerfStep(4, stepStart);
            RecordSlowTickPerfPass(tickStart);
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000 ticks per
        /// second, a difference of 25,000 ticks gives 2.5 ms.
        /// </summary>
        private static double SlowTickElapsedMilliseconds(long startTicks)
        {
            return (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// An index outside the arrays is ignored. Totals add up all time spent in a step during
        /// the window, and maxima keep the slowest single run of that step.
        /// </summary>
        private void RecordSlowTickPerfStep(int index, long startTicks)
        {
            if (index < 0 || index >= _slowTickPerfStepTotals.Length)
            {
                return;
            }

            var milliseconds = SlowTickElapsedMilliseconds(startTicks);
            _slowTickPerfStepTotals[index] += milliseconds;
            if (milliseconds > _slowTickPerfStepMaxima[index])
            {
                _slowTickPerfStepMaxima[index] = milliseconds;
            }
        }

        /// <summary>
        /// The first call opens the window and schedules a report 30 s later. Until then, passes
        /// only accumulate totals, the slowest pass and the call count.
        /// </summary>
        private void RecordSlowTickPerfPass(long passStart)
        {
            var now = Time.unscaledTime;
            if (_slowTickPerfWindowStartedAt < 0f)
            {
                _slowTickPerfWindowStartedAt = now;
                _nextSlowTickPerfReportAt = now + 30f;
            }

            var passMilliseconds = SlowTickElapsedMilliseconds(passStart);
            _slowTickPerfTotalMilliseconds += passMilliseconds;
            if (passMilliseconds > _slowTickPerfMaxPassMilliseconds)
            {
                _slowTickPerfMaxPassMilliseconds = passMilliseconds;
            }

            _slowTickPerfCalls++;

            if (now < _nextSlowTickPerfReportAt)
            {
                return;
            }

            // The floor of 1 ms of window keeps the rate finite if the report time arrives with no
            // measurable elapsed time.
            var seconds = Math.Max(0.001, now - _slowTickPerfWindowStartedAt);
            var ratePerSecond = _slowTickPerfTotalMilliseconds / seconds;

            // A quiet window resets without logging. For example, 90 ms spent over 30 s is 3 ms/s,
            // and with no pass over 4 ms nothing is written; one 6 ms pass in the same window
            // would produce the warning.
            if (ratePerSecond <= 5.0 && _slowTickPerfMaxPassMilliseconds <= 4.0)
            {
                ResetSlowTickPerfWindow(now);
                return;
            }

            // The dominant step is the one with the largest total; on a tie the lower index wins,
            // because only a strictly larger total replaces it.
            var dominantIndex = 0;
            for (var i = 1; i < _slowTickPerfStepTotals.Length; i++)
            {
                if (_slowTickPerfStepTotals[i] > _slowTickPerfStepTotals[dominantIndex])
                {
                    dominantIndex = i;
                }
            }

            var average = _slowTickPerfCalls > 0 ? _slowTickPerfTotalMilliseconds / _slowTickPerfCalls : 0.0;
            Bootstrap.ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] RunSlowTick window={seconds:0.0}s calls={_slowTickPerfCalls} " +
                $"total={_slowTickPerfTotalMilliseconds:0.00}ms rate={ratePerSecond:0.00}ms/s average={average:0.000}ms/call " +
                $"dominant={SlowTickPerfStepNames[dominantIndex]}:{_slowTickPerfStepTotals[dominantIndex]:0.00}ms total/" +
                $"{_slowTickPerfStepMaxima[dominantIndex]:0.00}ms max.");
            ResetSlowTickPerfWindow(now);
        }

        /// <summary>
        /// Clears every accumulator and starts the next 30 s window at the given time, whether or
        /// not a report was written.
        /// </summary>
        private void ResetSlowTickPerfWindow(float now)
        {
            Array.Clear(_slowTickPerfStepTotals, 0, _slowTickPerfStepTotals.Length);
            Array.Clear(_slowTickPerfStepMaxima, 0, _slowTickPerfStepMaxima.Length);
            _slowTickPerfTotalMilliseconds = 0.0;
            _slowTickPerfMaxPassMilliseconds = 0.0;
            _slowTickPerfCalls = 0;
            _slowTickPerfWindowStartedAt = now;
            _nextSlowTickPerfReportAt = now + 30f;
        }

        private static bool ExternalMonitorTakeoverActive
        {
            get
            {
                return ShipPresentationScopes.ExternalTakeoverActive;
            }
        }

        private static bool PrimaryMonitorTakeoverActiveScope
        {
            get
            {
                return ShipPresentationScopes.PrimaryTakeoverActive;
            }
        }

        private void MarkPowerDisplayDirty()
        {
            ShipStatusSignals.PublishStatusDisplayDirty();
        }

        internal bool CanFireTurret()
        {
            return !EmergencyProtocolActive;
        }

        /// <summary>
        /// Acts only when SystemsEnabled differs from the last applied value. Zeroing
        /// _nextWorldProbeAt makes the next slow tick probe the world at once, instead of waiting
        /// out the throttle.
        /// </summary>
        private void ApplySystemsEnabledState()
        {
            var desired = SystemsEnabled;
            if (_systemsActive == desired)
            {
                return;
            }

            _systemsActive = desired;
            _nextWorldProbeAt = 0f;
            // Enabling does no building here; EnsureWorldSystems recreates the station and the
            // chute on a later slow tick.
            if (desired)
            {
                return;
            }

            // Disabling resets the run state, drops any staging, destroys the battery station and
            // shuts the fuel monitor down, so a later re-enable starts from a fresh build.
            ResetRunState(true, true);
            AbortFuelChuteStaging("host disabled ship systems");
            AbortBatteryFurnitureStaging("host disabled ship systems");
            _batteryStation?.Destroy();
            _batteryStation = null;
            _shipWorldReady = false;
            _fuelMonitorStarted = false;
            FuelMonitorDisplay.Shutdown();
        }

        /// <summary>
        /// The battery station is built first. While it is still building, or it advanced its build
        /// this frame, the frame is marked as used and the furniture and chute wait for a later
        /// tick.
        /// </summary>
        private void EnsureWorldSystems()
        {
            if (!SystemsEnabled || !IsShipWorldReady())
            {
                return;
            }

            if (_batteryStation == null)
            {
                _batteryStation = new ExternalBatteryStation(this);
            }

            _batteryStation.Ensure();
            if (_batteryStation.IsBuilding || _batteryStation.BuildAdvancedThisFrame)
            {
                _firstTimeWorldWorkThisFrame = true;
                return;
            }
            EnsureBatteryFurniture();
            // While a fuel stage is active, the per-frame staging owns the chute build, so this
            // path does nothing more.
            if (_fuelStageActive)
            {
                // The chute spawns across the stage's frames; forcing it now would be the single blocking build this work exists to avoid.
                return;
            }

            // Captured before EnsureFuelChute, because that call can set _fuelChute. It is true on
            // any peer that lacks a chute; on the host the staging branch returns before the
            // report, so the "(client adopt)" label only reaches the report on a peer where
            // EnsureFuelChute returned false.
            var clientAdoptsChute = _fuelChute == null && FuelSystemEnabled;
            var fuelStart = Stopwatch.GetTimestamp();
            var spawnedChute = EnsureFuelChute();
            var fuelMilliseconds = SlowTickElapsedMilliseconds(fuelStart);
            if (clientAdoptsChute)
            {
                _firstTimeWorldWorkThisFrame = true;
            }
            if (spawnedChute)
            {
                // The stage reports its own setup net at completion, its stages spread over frames.
                return;
            }

            // Only reached when no staging started; the report itself is skipped unless the
            // battery has timing to hand over and the total passes 20 ms.
            ReportWorldFirstBuild(fuelMilliseconds, clientAdoptsChute ? "(client adopt)" : "(not staged)");
        }

        /// <summary>
        /// Returns true only when host staging has begun. A listening non-server peer adopts the
        /// replicated chute and returns false; a host, or a game that is not listening at all,
        /// starts staging.
        /// </summary>
        private bool EnsureFuelChute()
        {
            if (!FuelSystemEnabled)
            {
                return false;
            }

            if (_fuelChute != null || StartOfRound.Instance?.elevatorTransform == null)
            {
                return false;
            }

            if (NetworkManager.Singleton is { IsListening: true, IsServer: false })
            {
                AdoptReplicatedFuelChute();
                return false;
            }

            BeginFuelChuteStaging();
            return true;
        }

        /// <summary>
        /// The registry lookup is tried first; the replica scan is the fallback and is throttled to
        /// once per second.
        /// </summary>
        private void AdoptReplicatedFuelChute()
        {
            FuelChuteFurnitureRegistry.EnsureRegistered();
            if (!FuelChuteFurnitureRegistry.TryFindSpawnedChute(out var root, out var controller)
                && !TryFindFuelChuteReplica(out root, out controller))
            {
                return;
            }

            FuelChuteFurnitureRegistry.ConfigureSpawnedChute(root, controller);
            _fuelChute = controller;
            // The fill fraction is fuel over capacity, with the capacity floored at 1: 30 fuel of
            // 60 gives 0.5, and a capacity of 0 divides by 1 instead of 0.
            controller.Configure(this, _fuelChuteOpen, Fuel / Mathf.Max(1f, FuelCapacity));
        }

        private void ReportWorldFirstBuild(double fuelMilliseconds, string fuelDetail)
        {
            // TryTakeBuildTiming is only asked after the station check, and the warning needs
            // battery plus fuel time above 20 ms; for example, 15 ms plus 4 ms stays silent.
            if (_batteryStation == null
                || !_batteryStation.TryTakeBuildTiming(out var batteryMilliseconds)
                || batteryMilliseconds + fuelMilliseconds <= 20.0)
            {
                return;
            }

            Bootstrap.ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] EnsureWorldSystems first build: battery={batteryMilliseconds:0.00}ms " +
                $"{_batteryStation.FormatBuildTiming()} fuel={fuelMilliseconds:0.00}ms {fuelDetail}.");
        }

        /// <summary>
        /// Ready means the elevator object exists, its scene is valid and loaded, and the object is
        /// active in the hierarchy; any one failing counts as no ship world.
        /// </summary>
        private static bool IsShipWorldReady()
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.elevatorTransform == null)
            {
                return false;
            }

            var elevator = startOfRound.elevatorTransform.gameObject;
            return elevator != null && elevator.scene.IsValid() && elevator.scene.isLoaded && elevator.activeInHierarchy;
        }

        /// <summary>
        /// Stops the sabotage alarm, zeroes stored power, flags the status display for redraw and
        /// switches the ship visuals to unpowered.
        /// </summary>
        private void SetPowerOffline(string reason)
        {
            _batteryStation?.StopSabotageAlarm("power-offline");
            _shipPowerOnline = false;
            _power = 0f;
            MarkPowerDisplayDirty();
            ApplyShipPowerVisualState(false);
        }

        /// <summary>
        /// The terminal is refused only when the ship is landed and the emergency protocol is
        /// active; in orbit it always boots.
        /// </summary>
        internal bool CanBootTerminal()
        {
            return !IsLandedOnMoon() || !EmergencyProtocolActive;
        }

        /// <summary>
        /// Exemptions are checked before blocking: the battery station's own trigger, and the lever
        /// or terminal while not landed, are never blocked.
        /// </summary>
        internal bool ShouldBlockShipInteraction(Transform target)
        {
            if (!EmergencyProtocolActive)
            {
                return false;
            }

            if (_batteryStation != null && _batteryStation.OwnsInteractTrigger(target))
            {
                return false;
            }

            if (!IsLandedOnMoon() && target != null
                && (target.GetComponentInParent<StartMatchLever>() != null || target.GetComponentInParent<Terminal>() != null))
            {
                return false;
            }

            // Only a living local player inside the ship room is blocked; for a dead player or one
            // outside the room, interaction goes through.
            var localController = GameNetworkManager.Instance?.localPlayerController;
            if (localController == null || localController.isPlayerDead || !localController.isInHangarShipRoom)
            {
                return false;
            }

            // With the player inside, a null target, or a missing round object, is blocked.
            if (target == null)
            {
                return true;
            }

            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return true;
            }

            // A target counts as part of the ship if it lies inside the inner room bounds or the
            // ship bounds, or is parented under the elevator transform.
            if (startOfRound.shipInnerRoomBounds != null && startOfRound.shipInnerRoomBounds.bounds.Contains(target.position))
            {
                return true;
            }

            if (startOfRound.shipBounds != null && startOfRound.shipBounds.bounds.Contains(target.position))
            {
                return true;
            }

            return startOfRound.elevatorTransform != null && target.IsChildOf(startOfRound.elevatorTransform);
        }

        /// <summary>
        /// Stored power is measured against a fixed capacity of 100; a ship-phase refill sets power
        /// to exactly this value.
        /// </summary>
        private float GetPowerCapacity()
        {
            return 100f;
        }

        /// <summary>
        /// Landed means the ship has touched down and the round is not in the ship phase, so orbit
        /// and the moment of landing differ.
        /// </summary>
        private static bool IsLandedOnMoon()
        {
            var startOfRound = StartOfRound.Instance;
            return startOfRound != null && startOfRound.shipHasLanded && !startOfRound.inShipPhase;
        }

        /// <summary>
        /// The level ID is checked first, then a case-insensitive substring match on the planet
        /// name; a null name is treated as empty and never matches.
        /// </summary>
        private static bool IsCompanyMoon()
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.currentLevel == null)
            {
                return false;
            }

            if (startOfRound.currentLevel.levelID == 3)
            {
                return true;
            }

            var planetName = startOfRound.currentLevel.PlanetName ?? string.Empty;
            return planetName.IndexOf("company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Logs only when the verbose setting exists and is true; a missing config entry counts as
        /// off.
        /// </summary>
        internal static void LogVerbose(string message)
        {
            if (Bootstrap.ShipSystemsBootstrap.VerboseLogging?.Value == true)
            {
                Bootstrap.ShipSystemsBootstrap.Log.LogInfo($"[MITEZOShipSystems] {message}");
            }
        }

        /// <summary>
        /// On the tick the round enters the ship phase, a listening server refills power to
        /// capacity and broadcasts it, unless the battery is broken.
        /// </summary>
        private void TrackShipPhaseReset()
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return;
            }

            var inShipPhase = startOfRound.inShipPhase;
            if (inShipPhase && !_lastInShipPhase && NetworkRole.IsListeningServer() && !_batteryBroken)
            {
                _power = GetPowerCapacity();
                BroadcastPowerState();
            }

            _lastInShipPhase = inShipPhase;

            // While an outage is applied and power is still offline, the protocol is re-applied
            // each tick, so the lever lockout follows the ship landing or lifting off mid-outage.
            if (_appliedEmergencyProtocolActive == true && !_shipPowerOnline)
            {
                ApplyEmergencyProtocol(true);
            }
        }

        /// <summary>
        /// Applied state is kept as nullable flags, so the first call always applies fully. The
        /// lever lockout needs the outage to be active and the ship landed; the door buttons follow
        /// the outage alone.
        /// </summary>
        private void ApplyEmergencyProtocol(bool active)
        {
            if (StartOfRound.Instance == null)
            {
                return;
            }

            var landed = IsLandedOnMoon();
            var lockoutActive = active && landed;

            // If nothing changed, only the ship visuals are refreshed, and the TV, lever and door
            // are left alone.
            if (_appliedEmergencyProtocolActive == active && _appliedEmergencyInteractionLockout == lockoutActive)
            {
                ApplyShipPowerVisualState(!active);
                return;
            }

            // True only when a lockout was applied and is now being lifted; this is the single
            // case that releases the lever.
            var previousLockout = _appliedEmergencyInteractionLockout == true && !lockoutActive;
            _appliedEmergencyProtocolActive = active;
            _appliedEmergencyInteractionLockout = lockoutActive;

            if (active)
            {
                _outageEmergencyApplied = true;
            }

            ApplyShipPowerVisualState(!active);

            // Only the server turns the TV off. A failure is logged as a warning once per host,
            // and in full at debug level every time, and the rest of the protocol still runs.
            if (active && NetworkRole.IsListeningServer())
            {
                try
                {
                    var tv = UnityEngine.Object.FindObjectOfType<TVScript>();
                    if (tv != null && tv.tvOn)
                    {
                        tv.TurnOffTVServerRpc();
                    }
                }
                catch (Exception storedException)
                {
                    if (LogGate.Once("ShipSystems.Battery.tvPowerDown", LogScope.Host))
                    {
                        Bootstrap.ShipSystemsBootstrap.Log.LogWarning(
                            "[MITEZOShipSystems.Battery] Turning off the ship TV for a power outage failed; the TV stays on; check the host log at debug level for the detail.");
                    }
                    Bootstrap.ShipSystemsBootstrap.Log.LogDebug(
                        $"[MITEZOShipSystems.Battery] Ship TV power-down failed: {storedException}");
                }
            }

            try
            {
                var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
                if (lever != null && lever.triggerScript != null)
                {
                    var trigger = lever.triggerScript;
                    // The original hover tip is saved only if it is not already the no-power tip,
                    // so repeated lockouts never overwrite the saved tip with the lockout text.
                    if (lockoutActive)
                    {
                        trigger.interactable = false;
                        if (trigger.disabledHoverTip != NoShipPowerTip)
                        {
                            _leverHoverTipBeforeLockout = trigger.disabledHoverTip;
                            trigger.disabledHoverTip = NoShipPowerTip;
                        }
                    }
                    else if (previousLockout)
                    {
                        ReleaseLeverAfterOutage(lever);
                        // The tip is restored only if it still shows the no-power text, so a tip
                        // changed elsewhere during the outage is kept.
                        if (trigger.disabledHoverTip == NoShipPowerTip)
                        {
                            trigger.disabledHoverTip = _leverHoverTipBeforeLockout ?? string.Empty;
                        }
                        _leverHoverTipBeforeLockout = null;
                    }
                }

                var door = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
                if (door != null)
                {
                    // The door buttons are disabled for any active outage, even in orbit, but are
                    // re-enabled only when landed.
                    if (active)
                    {
                        door.SetDoorButtonsEnabled(false);
                    }
                    else if (landed)
                    {
                        door.SetDoorButtonsEnabled(true);
                    }
                }
            }
            catch (Exception storedException)
            {
                if (LogGate.Once("ShipSystems.Battery.emergencyControls", LogScope.Host))
                {
                    Bootstrap.ShipSystemsBootstrap.Log.LogWarning(
                        "[MITEZOShipSystems.Battery] Applying the ship power state to the lever and the door buttons failed; they may not follow the outage this round; check the log at debug level for the detail.");
                }
                Bootstrap.ShipSystemsBootstrap.Log.LogDebug(
                    $"[MITEZOShipSystems.Battery] Emergency protocol lever and door sync failed: {storedException}");
            }
        }

        private bool ShouldBlockShipDeparture()
        {
            return EmergencyProtocolActive;
        }

        private string GetShipLockReason()
        {
            if (EmergencyProtocolActive)
            {
                return "Ship power is offline. Dock the apparatus into the exterior battery socket.";
            }
            return "Ship systems are not cleared.";
        }

        /// <summary>
        /// Returning false blocks the lever animation; that happens only when the ship is landed
        /// and departure is blocked, and the locked tip is shown.
        /// </summary>
        internal bool AllowLeverAnimation(StartMatchLever lever)
        {
            var playersManager = lever?.playersManager;
            if (playersManager == null || !playersManager.shipHasLanded || !ShouldBlockShipDeparture())
            {
                return true;
            }

            ShowShipLockedTip();
            return false;
        }

        /// <summary>
        /// A departure already under way, or one the ship started on its own, passes. Otherwise the
        /// lever is snapped back to the landed position with its trigger disabled.
        /// </summary>
        internal bool AllowLeverEndGame(StartMatchLever lever)
        {
            var playersManager = lever?.playersManager;
            if (playersManager == null || !playersManager.shipHasLanded || playersManager.shipIsLeaving ||
                playersManager.shipLeftAutomatically || !ShouldBlockShipDeparture())
            {
                return true;
            }

            ReturnLeverToLanded(lever, false);
            ShowShipLockedTip();
            return false;
        }

        /// <summary>
        /// On the server, a request from a remote player is refused: if that player is controlled
        /// or dead, a refusal is sent to their client, and false is returned with nothing undone
        /// locally. The host's own request and client-side calls fall through to the local refusal
        /// below.
        /// </summary>
        internal bool AllowEndGameServerRpc(int playerClientId)
        {
            if (!ShouldBlockShipDeparture())
            {
                return true;
            }

            var player = PlayerLookup.BySlot(playerClientId);
            if (NetworkRole.IsListeningServer())
            {
                if (player != GameNetworkManager.Instance?.localPlayerController)
                {
                    if (player != null && (player.isPlayerControlled || player.isPlayerDead))
                    {
                        SendLeverDepartureRefused(player.actualClientId);
                    }
                    return false;
                }
            }

            // When no departure was under way to undo, only the tip is shown; when one was undone,
            // ApplyLeverDepartureRefused has already shown it.
            if (!ApplyLeverDepartureRefused())
            {
                ShowShipLockedTip();
            }

            return false;
        }

        /// <summary>
        /// Undoes a departure only if the ship is landed, marked leaving, and not leaving on its
        /// own. It clears the leaving flag and resets the lever, leaving it interactable only if
        /// departure is no longer blocked.
        /// </summary>
        private bool ApplyLeverDepartureRefused()
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || !startOfRound.shipIsLeaving || !startOfRound.shipHasLanded ||
                startOfRound.shipLeftAutomatically)
            {
                return false;
            }

            startOfRound.shipIsLeaving = false;
            var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (lever != null)
            {
                ReturnLeverToLanded(lever, !ShouldBlockShipDeparture());
            }
            ShowShipLockedTip();
            return true;
        }

        /// <summary>
        /// Setting pulled and the animator's pullLever to true puts the lever back in the landed
        /// position, ready to be pulled again for takeoff.
        /// </summary>
        private static void ReturnLeverToLanded(StartMatchLever lever, bool interactable)
        {
            lever.leverHasBeenPulled = true;
            if (lever.leverAnimatorObject != null)
            {
                lever.leverAnimatorObject.SetBool("pullLever", true);
            }
            if (lever.triggerScript != null)
            {
                lever.triggerScript.interactable = interactable;
            }
        }

        /// <summary>
        /// Re-enables the lever after an outage only while landed, with no departure under way and
        /// none started by the ship itself.
        /// </summary>
        private static void ReleaseLeverAfterOutage(StartMatchLever lever)
        {
            var startOfRound = StartOfRound.Instance;
            if (lever == null || startOfRound == null || !IsLandedOnMoon() || startOfRound.shipIsLeaving ||
                startOfRound.shipLeftAutomatically)
            {
                return;
            }

            ReturnLeverToLanded(lever, true);
        }

        private void ShowShipLockedTip()
        {
            HUDManager.Instance?.DisplayTip("SHIP LOCKED", GetShipLockReason(), true, false, "LC_Tip1");
        }

        /// <summary>
        /// Stores the ship and the layout the chute was last placed for. Setting the seen layout to
        /// the same value, and clearing the repose flag, stop TickFuelChutePlacement from moving
        /// the chute again until something changes.
        /// </summary>
        private void RecordFuelChuteResolved(Transform ship)
        {
            _fuelChuteResolvedShip = ship;
            _fuelChuteResolvedLayout = FuelChuteFurnitureRegistry.ResolveChuteLayout();
            _fuelChuteSeenLayout = _fuelChuteResolvedLayout;
            _fuelChuteReposeDue = false;
        }

        /// <summary>
        /// Only the host, or a game that is not listening, marks the chute; the actual placement
        /// waits for the next TickFuelChutePlacement.
        /// </summary>
        internal void OnFuelChuteShipReset()
        {
            if (_fuelChute == null || !NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            _fuelChuteReposeDue = true;
        }

        /// <summary>
        /// The probe time advances before the role check, so clients are also limited to one check
        /// per 0.4 s, though only the host moves the chute.
        /// </summary>
        private void TickFuelChutePlacement()
        {
            if (_fuelChute == null || _fuelStageActive || Time.unscaledTime < _fuelChutePlacementProbeAt)
            {
                return;
            }

            _fuelChutePlacementProbeAt = Time.unscaledTime + 0.4f;

            if (!NetworkRole.IsServerOrNotListening())
            {
                return;
            }

            var startOfRound = StartOfRound.Instance;
            var ship = startOfRound != null ? startOfRound.elevatorTransform : null;
            // Placement waits while the ship differs from the one the chute was resolved for, or
            // while the ship is leaving, moving furniture out, not at rest, or placing furniture
            // locally.
            if (ship == null || ship != _fuelChuteResolvedShip || startOfRound.shipIsLeaving
                || startOfRound.suckingFurnitureOutOfShip || !ExternalBatteryStation.IsShipAtRest()
                || FuelChuteFurnitureRegistry.IsLocallyPlacing())
            {
                return;
            }

            var chuteRoot = _fuelChute.gameObject;
            // A pending repose takes priority: the chute is placed fresh and the resolved state
            // recorded, skipping the layout comparison for this probe.
            if (_fuelChuteReposeDue)
            {
                FuelChuteFurnitureRegistry.PlaceHostChute(chuteRoot, "fired");
                RecordFuelChuteResolved(ship);
                return;
            }

            var layout = FuelChuteFurnitureRegistry.ResolveChuteLayout();
            // ShouldResolveLayout can update the seen layout through ref even when it says no;
            // only a yes moves the chute from the previous layout to the new one.
            if (!FuelChutePlacementRules.ShouldResolveLayout(layout, ref _fuelChuteSeenLayout, _fuelChuteResolvedLayout))
            {
                return;
            }

            var previousLayout = _fuelChuteResolvedLayout;
            _fuelChuteResolvedLayout = layout;
            FuelChuteFurnitureRegistry.FollowHullLayout(chuteRoot, previousLayout, layout);
        }

        /// <summary>
        /// Outputs are cleared first, so callers see null on every false return, including a
        /// throttled one.
        /// </summary>
        private bool TryFindFuelChuteReplica(out GameObject root, out FuelChuteController controller)
        {
            root = null;
            controller = null;
            if (Time.unscaledTime < _fuelChuteReplicaScanAt)
            {
                return false;
            }

            _fuelChuteReplicaScanAt = Time.unscaledTime + 1f;
            return FuelChuteFurnitureRegistry.TryFindSpawnedReplica(out root, out controller);
        }

        /// <summary>
        /// Resets the stage cursor, the recorded ship, the leaving state at start and the timing
        /// totals, then runs the first stage in this same frame.
        /// </summary>
        private void BeginFuelChuteStaging()
        {
            var startOfRound = StartOfRound.Instance;
            _fuelStageActive = true;
            _fuelStageNext = ShipSystemsController.FuelChuteStage.PrefabReady;
            _fuelStageShip = startOfRound.elevatorTransform;
            _fuelStageShipWasLeaving = startOfRound.shipIsLeaving;
            _fuelStageRoot = null;
            _fuelStageController = null;
            _fuelStageOwnsFactoryChute = false;
            Array.Clear(_fuelStageMilliseconds, 0, _fuelStageMilliseconds.Length);
            _fuelStageTotalMilliseconds = 0.0;
            _fuelStageLargestFrameMilliseconds = 0.0;
            _fuelStageFrames = 0;
            RunFuelChuteStage();
        }

        /// <summary>
        /// Runs at most one stage per frame, and none in a frame where a first-time world build
        /// already ran; a stage that did work marks the frame so nothing else heavy follows it.
        /// </summary>
        private void TickFuelChuteStaging()
        {
            if (!_fuelStageActive || _firstTimeWorldWorkThisFrame || _fuelStageLastFrame == Time.frameCount)
            {
                return;
            }

            if (RunFuelChuteStage())
            {
                _firstTimeWorldWorkThisFrame = true;
            }
        }

        // True when a frame's order work ran; stages that only wait are free.
        private bool RunFuelChuteStage()
        {
            // Stamping the frame first means even an abort or a wait counts as this frame's
            // attempt. An abort returns true, so the frame is treated as used.
            _fuelStageLastFrame = Time.frameCount;
            var abort = FuelChuteStagingAbortReason();
            if (abort != null)
            {
                AbortFuelChuteStaging(abort);
                return true;
            }

            var startOfRound = StartOfRound.Instance;
            // Waiting for the ship to settle, or for furniture removal to end, returns false, so
            // the frame stays free for other first-time work.
            if (!ExternalBatteryStation.IsShipAtRest() || startOfRound.suckingFurnitureOutOfShip)
            {
                return false;
            }

            var stage = _fuelStageNext;
            var start = Stopwatch.GetTimestamp();
            string detail;
            bool completed;
            string abortReason;
            // If a stage throws, its time is still recorded and staging is aborted before the
            // exception is rethrown, so a failed stage is never retried in a loop.
            try
            {
                detail = RunFuelChuteStageStep(stage, out completed, out abortReason);
            }
            catch
            {
                RecordFuelChuteStage(stage, SlowTickElapsedMilliseconds(start));
                AbortFuelChuteStaging("stage " + stage + " threw");
                throw;
            }

            var milliseconds = SlowTickElapsedMilliseconds(start);
            RecordFuelChuteStage(stage, milliseconds);
            // Every stage that ran logs its receipt text, frame and duration as a warning.
            Bootstrap.ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] {FuelChuteStageReceipts[(int)stage]} frame={Time.frameCount} took {milliseconds:0.00}ms ({detail}).");
            if (abortReason != null)
            {
                AbortFuelChuteStaging(abortReason);
            }
            else if (completed)
            {
                // On completion, the total staged time goes to ReportWorldFirstBuild, which stays
                // silent unless battery plus fuel time passes 20 ms.
                ReportWorldFirstBuild(_fuelStageTotalMilliseconds, FormatFuelChuteStageTiming(null));
            }
            return true;
        }

        /// <summary>
        /// Adds the stage's time to its own slot and to the total, counts one frame, and keeps the
        /// slowest single frame.
        /// </summary>
        private void RecordFuelChuteStage(ShipSystemsController.FuelChuteStage stage, double milliseconds)
        {
            _fuelStageMilliseconds[(int)stage] += milliseconds;
            _fuelStageTotalMilliseconds += milliseconds;
            _fuelStageFrames++;
            if (milliseconds > _fuelStageLargestFrameMilliseconds)
            {
                _fuelStageLargestFrameMilliseconds = milliseconds;
            }
        }

        /// <summary>
        /// Checked in order: fuel disabled, then this peer no longer hosting, then a different or
        /// unloaded ship. A leaving ship aborts only if it was not already leaving when staging
        /// began.
        /// </summary>
        private string FuelChuteStagingAbortReason()
        {
            if (!FuelSystemEnabled)
            {
                return "fuel system disabled";
            }
            {
                if (NetworkManager.Singleton is { IsListening: true, IsServer: false })
                {
                    return "no longer the host";
                }
            }
            {
                var startOfRound = StartOfRound.Instance;
                if (startOfRound == null || startOfRound.elevatorTransform != _fuelStageShip || !IsShipWorldReady())
                {
                    return "ship world gone";
                }

                if (startOfRound.shipIsLeaving && !_fuelStageShipWasLeaving)
                {
                    return "ship leaving";
                }
            }

            return null;
        }
    }
}
