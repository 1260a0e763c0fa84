/*
 * Runs the controller's periodic slow tick and manages the ship-world objects it depends on. Each
 * pass refreshes network handlers, ship-phase state and the enabled/disabled state, runs
 * server-side upkeep, and then, on a throttled schedule, builds the external battery station and
 * the fuel chute once the ship's elevator scene is loaded and active. The fuel chute is built over
 * several frames as a staged state machine, one stage per frame, kept off frames that already did
 * first-time world work through the shared `_firstTimeWorldWorkThisFrame` flag. The time spent in
 * each step is summed into rolling windows and logged as a warning only when it crosses a budget.
 * Also included are the emergency-protocol lockout of the lever, door buttons and TV, an
 * interaction-blocking check, and fuel and power resets driven by round events.
 */
using System;
using System.Diagnostics;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Modules.ShipSystems;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        /// <summary>
        /// One slow-tick pass. Each timed phase restarts `phaseStart` and reports to its own step
        /// index, so the per-step totals show which phase dominates. Steps 0–2 run even when
        /// systems are disabled; the world probe (steps 3–4) does not.
        /// </summary>
        private void RunSlowTick()
        {
            long passStart = Stopwatch.GetTimestamp();
            long phaseStart = passStart;
            EnsureNetworkHandlers();
            RecordSlowTickPerfStep(0, phaseStart);
            phaseStart = Stopwatch.GetTimestamp();
            TrackShipPhaseReset();
            RecordSlowTickPerfStep(1, phaseStart);
            phaseStart = Stopwatch.GetTimestamp();
            // Runs before the server work so that a host toggle tears down state in the same pass,
            // before anything else reads it.
            ApplySystemsEnabledState();
            if (IsServer())
            {
                ServerTickPeriodicState();
                ServerTickBatteryTargetLifecycle();
                // Restore-item fallback and sabotage only run while enabled. Battery noise and
                // target replication still run when disabled.
                if (SystemsEnabled)
                {
                    ServerTickRestoreItemFallback();
                    BatterySabotageDirector.TickServer();
                }

                ServerTickBatteryNoise();
                ServerTickBatteryTargetReplication();
            }

            SyncBatteryFurnitureParking();
            RecordSlowTickPerfStep(2, phaseStart);
            // When disabled, the pass is still counted in the perf window, but the world probe and
            // readiness tracking are skipped.
            if (!SystemsEnabled)
            {
                RecordSlowTickPerfPass(passStart);
                return;
            }

            phaseStart = Stopwatch.GetTimestamp();
            bool shipWorldReady = IsShipWorldReady();
            RecordSlowTickPerfStep(3, phaseStart);
            // A rising edge of world readiness marks this frame as having done first-time world
            // work. This keeps fuel chute staging from adding a stage on the same frame.
            if (shipWorldReady && !_shipWorldReady)
            {
                _firstTimeWorldWorkThisFrame = true;
            }
            else if (!shipWorldReady)
            {
                // On losing the world, the fuel monitor flag is cleared so it starts again later,
                // and any half-built staging is dropped.
                _fuelMonitorStarted = false;
                AbortFuelChuteStaging("ship world gone");
                AbortBatteryFurnitureStaging("ship world gone");
            }

            _shipWorldReady = shipWorldReady;

            // The probe is throttled with two intervals, one while the ship is present and one
            // while it is missing. `ApplySystemsEnabledState` zeroes `_nextWorldProbeAt` on a
            // toggle to force an immediate probe.
            if (Time.unscaledTime >= _nextWorldProbeAt)
            {
                _nextWorldProbeAt = Time.unscaledTime + (shipWorldReady ? WorldProbeReadyIntervalSeconds : WorldProbeMissingShipIntervalSeconds);
                if (shipWorldReady)
                {
                    phaseStart = Stopwatch.GetTimestamp();
                    EnsureWorldSystems();
                    RecordSlowTickPerfStep(4, phaseStart);
                }
            }

            RecordSlowTickPerfPass(passStart);
        }

        // ---------------------------------------------------------------
        // RunSlowTick perf instrumentation. Steps run on the frame but are
        // attributed by name; a 30s window logs a WARNING whenever frame
        // work crossed ~5 ms/s or any single pass crossed 4 ms.
        // ---------------------------------------------------------------
        private static double SlowTickElapsedMilliseconds(long startTicks)
        {
            // Converts the Stopwatch tick difference to milliseconds. For example, 10,000 ticks at
            // a frequency of 10,000,000 Hz gives 1.0 ms.
            return (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Adds one step's elapsed time to its window total and keeps the per-step maximum. An
        /// index outside the arrays is ignored instead of throwing.
        /// </summary>
        private void RecordSlowTickPerfStep(int index, long startTicks)
        {
            if (index < 0 || index >= _slowTickPerfStepTotals.Length)
            {
                return;
            }

            double elapsed = SlowTickElapsedMilliseconds(startTicks);
            _slowTickPerfStepTotals[index] += elapsed;
            if (elapsed > _slowTickPerfStepMaxima[index])
            {
                _slowTickPerfStepMaxima[index] = elapsed;
            }
        }

        /// <summary>
        /// Adds a whole pass to the window and, once the report time arrives, decides whether to
        /// warn. The window is lazily started on the first call, using a negative start time as the
        /// unset marker.
        /// </summary>
        private void RecordSlowTickPerfPass(long passStart)
        {
            float now = Time.unscaledTime;
            if (_slowTickPerfWindowStartedAt < 0f)
            {
                _slowTickPerfWindowStartedAt = now;
                _nextSlowTickPerfReportAt = now + SlowTickPerfReportIntervalSeconds;
            }

            double elapsed = SlowTickElapsedMilliseconds(passStart);
            _slowTickPerfTotalMilliseconds += elapsed;
            if (elapsed > _slowTickPerfMaxPassMilliseconds)
            {
                _slowTickPerfMaxPassMilliseconds = elapsed;
            }

            _slowTickPerfCalls++;
            if (now < _nextSlowTickPerfReportAt)
            {
                return;
            }

            // Clamped to at least 1 ms of window so the rate division never divides by zero.
            double window = Math.Max(0.001, now - _slowTickPerfWindowStartedAt);
            // For example, with a 5 ms/s rate budget, 180 ms of work over a 30 s window is 6 ms/s
            // and warns. A single 4.5 ms pass warns against a 4 ms per-call budget even if the
            // rate is low.
            bool worthAWarning =
                _slowTickPerfTotalMilliseconds / window > SlowTickPerfReportRateMillisecondsPerSecond ||
                _slowTickPerfMaxPassMilliseconds > SlowTickPerfReportSingleCallMilliseconds;
            // A quiet window is discarded without logging, so totals never carry over between
            // windows.
            if (!worthAWarning)
            {
                ResetSlowTickPerfWindow(now);
                return;
            }

            // Picks the step with the largest total. Ties keep the lower index, and an all-zero
            // window reports step 0.
            int dominant = 0;
            for (int i = 1; i < _slowTickPerfStepTotals.Length; i++)
            {
                if (_slowTickPerfStepTotals[i] > _slowTickPerfStepTotals[dominant])
                {
                    dominant = i;
                }
            }

            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] RunSlowTick window={window:0.0}s calls={_slowTickPerfCalls} " +
                $"total={_slowTickPerfTotalMilliseconds:0.00}ms " +
                $"rate={_slowTickPerfTotalMilliseconds / window:0.00}ms/s " +
                $"average={(_slowTickPerfCalls > 0 ? _slowTickPerfTotalMilliseconds / _slowTickPerfCalls : 0):0.000}ms/call " +
                $"dominant={SlowTickPerfStepNames[dominant]}:{_slowTickPerfStepTotals[dominant]:0.00}ms total/" +
                $"{_slowTickPerfStepMaxima[dominant]:0.00}ms max.");
            ResetSlowTickPerfWindow(now);
        }

        /// <summary>
        /// Zeroes every accumulator and starts the next window at `now`, so the next report is one
        /// interval later.
        /// </summary>
        private void ResetSlowTickPerfWindow(float now)
        {
            Array.Clear(_slowTickPerfStepTotals, 0, _slowTickPerfStepTotals.Length);
            Array.Clear(_slowTickPerfStepMaxima, 0, _slowTickPerfStepMaxima.Length);
            _slowTickPerfTotalMilliseconds = 0;
            _slowTickPerfMaxPassMilliseconds = 0;
            _slowTickPerfCalls = 0;
            _slowTickPerfWindowStartedAt = now;
            _nextSlowTickPerfReportAt = now + SlowTickPerfReportIntervalSeconds;
        }

        private static bool ExternalMonitorTakeoverActive => ShipPresentationScopes.ExternalTakeoverActive;

        private static bool PrimaryMonitorTakeoverActiveScope =>
            ShipPresentationScopes.PrimaryTakeoverActive;

        /// <summary>
        /// The power display is only flagged dirty through a published signal; the redraw happens
        /// wherever that signal is consumed.
        /// </summary>
        private void MarkPowerDisplayDirty()
        {
            ShipStatusSignals.PublishStatusDisplayDirty();
        }

        /// <summary>
        /// Turret fire is refused for as long as the emergency protocol is active, whether landed
        /// or in orbit.
        /// </summary>
        internal bool CanFireTurret()
        {
            return !EmergencyProtocolActive;
        }

        /// <summary>
        /// Acts only on a change of `SystemsEnabled`, so repeated calls with the same value cost
        /// nothing.
        /// </summary>
        private void ApplySystemsEnabledState()
        {
            bool systemsEnabled = SystemsEnabled;
            if (_systemsActive == systemsEnabled)
            {
                return;
            }

            _systemsActive = systemsEnabled;
            // Zeroing the probe time makes the next enabled pass probe the world at once instead
            // of waiting out the interval.
            _nextWorldProbeAt = 0f;

            if (systemsEnabled)
            {
                return;
            }

            // Disabling tears everything down: run state, both staging pipelines, the battery
            // station and the fuel monitor display. A later enable rebuilds them through
            // `EnsureWorldSystems`.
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
        /// Builds the world systems in a fixed order: battery station first, then battery
        /// furniture, then the fuel chute. The fuel chute is not started while the battery station
        /// is still building.
        /// </summary>
        private void EnsureWorldSystems()
        {
            if (!SystemsEnabled || !IsShipWorldReady())
            {
                return;
            }

            if (_batteryStation == null)
            {
                // The battery station is created lazily and kept across probes. `Ensure` is called
                // every probe so it can advance its own build.
                _batteryStation = new ExternalBatteryStation(this);
            }

            _batteryStation.Ensure();
            if (_batteryStation.IsBuilding || _batteryStation.BuildAdvancedThisFrame)
            {
                // The extender geometry is still pending. Let a later slow
                // tick reuse the same cached stage instead of building a
                // gameplay furniture object in this frame.
                _firstTimeWorldWorkThisFrame = true;
                return;
            }

            // Only reached once the battery station has finished building and did not advance its
            // build this frame.
            EnsureBatteryFurniture();

            if (_fuelStageActive)
            {
                // A staged pass owns the fuel chute; another pass would
                // find the chute still missing and start a competing stage.
                return;
            }

            // Computed before `EnsureFuelChute`, because a successful call can assign `_fuelChute`
            // and would hide the fact that this was the first scan.
            bool firstUnlockableScan = _fuelChute == null && FuelSystemEnabled;
            long fuelStart = Stopwatch.GetTimestamp();
            // Timed as a whole. When it starts staging, this includes the first stage that
            // `BeginFuelChuteStaging` runs at once.
            bool fuelStageCreated = EnsureFuelChute();
            double fuelMilliseconds = SlowTickElapsedMilliseconds(fuelStart);
            if (firstUnlockableScan)
            {
                _firstTimeWorldWorkThisFrame = true;
            }

            // When staging started, the report is made later by `RunFuelChuteStage` or
            // `AbortFuelChuteStaging` with the full per-stage timing. Otherwise it is reported
            // here, labelled as a client adoption or as nothing staged.
            if (!fuelStageCreated)
            {
                ReportWorldFirstBuild(
                    fuelMilliseconds,
                    firstUnlockableScan ? "(client adopt)" : "(not staged)");
            }
        }

        // Returns true when the chute creation was staged; false when
        // nothing was staged.
        private bool EnsureFuelChute()
        {
            if (!FuelSystemEnabled)
            {
                return false;
            }

            // Nothing to do if a chute is already wired or the ship elevator does not exist yet.
            if (_fuelChute != null || StartOfRound.Instance?.elevatorTransform == null)
            {
                return false;
            }

            NetworkManager networkManager = NetworkManager.Singleton;
            // A connected client never builds the chute; it only adopts the one the host spawned.
            // Offline play or a host falls through to staging.
            if (networkManager != null && networkManager.IsListening && !networkManager.IsServer)
            {
                AdoptReplicatedFuelChute();
                return false;
            }

            BeginFuelChuteStaging();
            return true;
        }

        // Client side of the replicated chute: adopt the spawned Unlockable
        // and wire it to this controller's fuel state.
        private void AdoptReplicatedFuelChute()
        {
            // If no spawned chute is found yet, `_fuelChute` stays null, and a later probe tries
            // again.
            FuelChuteFurnitureRegistry.EnsureRegistered();
            if (!FuelChuteFurnitureRegistry.TryFindSpawnedChute(out GameObject existingRoot, out FuelChuteController existingController))
            {
                return;
            }

            FuelChuteFurnitureRegistry.ConfigureSpawnedChute(existingRoot, existingController);
            _fuelChute = existingController;
            // The fill fraction divides by at least 1. For example, 30 fuel of 60 capacity gives
            // 0.5, and a capacity of 0 divides by 1 instead of zero.
            existingController.Configure(this, _fuelChuteOpen, Fuel / Mathf.Max(1.0f, FuelCapacity));
        }

        /// <summary>
        /// Logs one combined battery-plus-fuel build timing. It stays silent unless the battery
        /// station hands over a timing and the sum exceeds `WorldFirstBuildPerfReportMilliseconds`.
        /// </summary>
        private void ReportWorldFirstBuild(double fuelMilliseconds, string fuelDetail)
        {
            if (_batteryStation == null || !_batteryStation.TryTakeBuildTiming(out double batteryMilliseconds))
            {
                return;
            }

            double totalMilliseconds = batteryMilliseconds + fuelMilliseconds;
            if (totalMilliseconds <= WorldFirstBuildPerfReportMilliseconds)
            {
                return;
            }

            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] EnsureWorldSystems first build: " +
                $"battery={batteryMilliseconds:0.00}ms " +
                $"{_batteryStation.FormatBuildTiming()} " +
                $"fuel={fuelMilliseconds:0.00}ms {fuelDetail}.");
        }

        /// <summary>
        /// Ready means the elevator exists, its scene is valid and loaded, and the elevator object
        /// is active in the hierarchy. Each check fails on its own during scene loads and unloads.
        /// </summary>
        private static bool IsShipWorldReady()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.elevatorTransform == null)
            {
                return false;
            }

            // Ship powered world only needs to be present and active.
            GameObject elevator = startOfRound.elevatorTransform.gameObject;
            return elevator != null && elevator.scene.IsValid() && elevator.scene.isLoaded && elevator.activeInHierarchy;
        }

        /// <summary>
        /// Stops any sabotage alarm first, then drops power to zero, flags the display and switches
        /// the ship visuals to the unpowered look.
        /// </summary>
        private void SetPowerOffline(string reason)
        {
            _batteryStation?.StopSabotageAlarm("power-offline");
            _shipPowerOnline = false;
            _power = 0.0f;
            MarkPowerDisplayDirty();
            ApplyShipPowerVisualState(false);
        }

        /// <summary>
        /// True in orbit in every case. On the moon it is true only while the emergency protocol is
        /// inactive.
        /// </summary>
        internal bool CanBootTerminal()
        {
            // Boot is only gated on the moon. In orbit the terminal boots
            // normally.
            return !IsLandedOnMoon() || !EmergencyProtocolActive;
        }

        /// <summary>
        /// Decides whether the local player's interaction with `target` is blocked. It blocks only
        /// while the protocol is active and the target is not exempt: the battery station's own
        /// trigger, or, in orbit, the lever and the terminal.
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

            if (!IsLandedOnMoon() && target != null)
            {
                StartMatchLever lever = target.GetComponentInParent<StartMatchLever>();
                Terminal terminal = target.GetComponentInParent<Terminal>();

                if (lever != null || terminal != null)
                {
                    return false;
                }
            }

            // Only a living local player inside the hangar ship room is ever blocked. A missing
            // player is never blocked.
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead || !player.isInHangarShipRoom)
            {
                return false;
            }

            // Once the player qualifies, a null target is blocked, and so is any target when
            // `StartOfRound` is missing.
            if (target == null)
            {
                return true;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return true;
            }

            // A target counts as part of the ship if it lies inside the inner-room bounds or the
            // ship bounds, or is parented under the elevator. Anything else is not blocked.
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
        /// Power capacity is a fixed 100. Every refill in this file sets power to this value.
        /// </summary>
        private float GetPowerCapacity()
        {
            return 100.0f;
        }

        /// <summary>
        /// True for offline play (no manager, or a manager that is not listening) as well as for
        /// the host.
        /// </summary>
        internal static bool IsServerRuntime()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager == null || !manager.IsListening || manager.IsServer;
        }

        /// <summary>
        /// Deterministic string hash (17, times 31 per char) that does not depend on the runtime's
        /// randomized `string.GetHashCode`. For example, "ab" gives (17*31+97)*31+98 = 19442. Null
        /// hashes like the empty string to 17, and long strings wrap silently inside `unchecked`.
        /// </summary>
        private static int StableHash(string value)
        {
            unchecked
            {
                int hash = 17;
                value = value ?? string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    hash = hash * 31 + value[i];
                }

                return hash;
            }
        }

        /// <summary>
        /// True only for messages sent by the server's client id.
        /// </summary>
        private static bool IsServerMessage(ulong senderClientId)
        {
            return senderClientId == NetworkManager.ServerClientId;
        }

        /// <summary>
        /// Landed means the ship reports it has landed and the round is not in the ship (orbit)
        /// phase.
        /// </summary>
        private static bool IsLandedOnMoon()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            return startOfRound != null && startOfRound.shipHasLanded && !startOfRound.inShipPhase;
        }

        /// <summary>
        /// Matches by level id first, then by a case-insensitive "company" substring in the planet
        /// name. A null planet name is treated as empty and does not match.
        /// </summary>
        private static bool IsCompanyMoon()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.currentLevel == null)
            {
                return false;
            }

            if (startOfRound.currentLevel.levelID == 3)
            {
                return true;
            }

            string name = startOfRound.currentLevel.PlanetName ?? string.Empty;
            return name.IndexOf("company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prints only when the verbose config entry exists and is on. Messages are prefixed with
        /// the module tag.
        /// </summary>
        private static void LogVerbose(string message)
        {
            if (ShipSystemsBootstrap.VerboseLogging != null && ShipSystemsBootstrap.VerboseLogging.Value)
            {
                ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] " + message);
            }
        }

        /// <summary>
        /// Watches for the rising edge into the ship phase. On that edge the server refills power,
        /// unless the battery is broken, and broadcasts it.
        /// </summary>
        private void TrackShipPhaseReset()
        {
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return;
            }

            bool inShip = startOfRound.inShipPhase;
            if (inShip && !_lastInShipPhase && IsServer() && !_batteryBroken)
            {
                _power = GetPowerCapacity();
                BroadcastPowerState();
            }
            // Stored on every call so the refill fires once per entry into orbit, not on every
            // tick spent there.
            _lastInShipPhase = inShip;

            // Defensive re-assertion: vanilla state transitions can re-enable
            // map + terminal inputs after the controller's last tick. If the
            // ship is still offline, keep the protocol asserted on every
            // slow tick.
            if (_appliedEmergencyProtocolActive == true && !_shipPowerOnline)
            {
                ApplyEmergencyProtocol(true);
            }
        }

        /// <summary>
        /// Applies or releases the emergency protocol. Interactions are only locked while the
        /// protocol is active and the ship is landed; in orbit the protocol stays on without the
        /// lever lockout.
        /// </summary>
        private void ApplyEmergencyProtocol(bool active)
        {
            if (StartOfRound.Instance == null)
            {
                return;
            }

            bool landed = IsLandedOnMoon();
            bool lockInteractions = active && landed;

            // A change in either the protocol flag or the lockout counts. Landing or taking off
            // while active flips the lockout and runs the sync again.
            bool stateChanged =
                _appliedEmergencyProtocolActive != active
                || _appliedEmergencyInteractionLockout != lockInteractions;
            // Release only happens on a transition away from a lockout that was applied, so a
            // plain inactive call does not touch the lever.
            bool releaseInteractionLockout = _appliedEmergencyInteractionLockout == true
                && !lockInteractions;
            _appliedEmergencyProtocolActive = active;
            _appliedEmergencyInteractionLockout = lockInteractions;

            if (active && stateChanged)
            {
                _outageEmergencyApplied = true;
            }

            // Drive the bright/dim visuals on every call.
            ApplyShipPowerVisualState(!active);

            // Everything after this point does scene lookups and changes vanilla objects, so it is
            // skipped when nothing changed.
            if (!stateChanged)
            {
                return;
            }

            if (active)
            {
                // Idempotent tv shutdown. Server-only; client can't reliably
                // drive synchronized state.
                if (IsServer())
                {
                    try
                    {
                        TVScript tv = UnityEngine.Object.FindObjectOfType<TVScript>();
                        if (tv != null && tv.tvOn)
                        {
                            tv.TurnOffTVServerRpc();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogVerbose("Ship TV power-down skipped: " + ex.Message);
                    }
                }
            }

            try
            {
                // Each lookup and change is inside one try block. A failure leaves the remaining
                // objects unsynced, and it is only reported when verbose logging is on.
                StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
                if (lever != null && lever.triggerScript != null)
                {
                    InteractTrigger trigger = lever.triggerScript;

                    if (lockInteractions)
                    {
                        trigger.interactable = false;
                        // The previous hover tip is saved only when the lever does not already
                        // show the no-power tip. Otherwise a second lockout would save that tip
                        // and later restore it.
                        if (trigger.disabledHoverTip != NoShipPowerTip)
                        {
                            _leverHoverTipBeforeLockout = trigger.disabledHoverTip;
                            trigger.disabledHoverTip = NoShipPowerTip;
                        }
                    }
                    else if (releaseInteractionLockout)
                    {
                        // Interactable is only restored when landed. The hover tip is restored
                        // only if it still shows the no-power tip, falling back to an empty
                        // string.
                        if (landed)
                        {
                            trigger.interactable = true;
                        }

                        if (trigger.disabledHoverTip == NoShipPowerTip)
                        {
                            trigger.disabledHoverTip = _leverHoverTipBeforeLockout ?? string.Empty;
                        }
                        _leverHoverTipBeforeLockout = null;
                    }
                }

                HangarShipDoor hangarDoor = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
                if (hangarDoor != null)
                {
                    // Door buttons are disabled whenever the protocol activates, landed or not,
                    // but re-enabled only while landed.
                    if (active)
                    {
                        hangarDoor.SetDoorButtonsEnabled(false);
                    }
                    else if (landed)
                    {
                        hangarDoor.SetDoorButtonsEnabled(true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose("Emergency protocol sync failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Fuel chute staging. The chute is created over several frames, one
        // stage at a time: PrefabReady -> FindAndPrepare ->
        // VanillaSpawnUnlockable or Instantiate -> ConfigurePlacement.
        // ---------------------------------------------------------------
        private void BeginFuelChuteStaging()
        {
            // Records the ship transform and its leaving state at the start, so
            // `FuelChuteStagingAbortReason` can detect that the ship was replaced or began leaving
            // mid-staging. It then resets the timing and runs the first stage immediately.
            StartOfRound startOfRound = StartOfRound.Instance;
            _fuelStageActive = true;
            _fuelStageNext = FuelChuteStage.PrefabReady;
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

        // At most one stage per frame, and never on a frame that already
        // did first-time world work.
        private void TickFuelChuteStaging()
        {
            // The frame-count check keeps to one stage per frame, including the frame on which
            // `BeginFuelChuteStaging` already ran a stage.
            if (!_fuelStageActive || _firstTimeWorldWorkThisFrame || _fuelStageLastFrame == Time.frameCount)
            {
                return;
            }

            RunFuelChuteStage();
            // A stage counts as this frame's first-time world work.
            _firstTimeWorldWorkThisFrame = true;
        }

        /// <summary>
        /// Runs exactly one stage. It stamps the frame first, so even an aborted attempt uses up
        /// this frame's stage slot.
        /// </summary>
        private void RunFuelChuteStage()
        {
            _fuelStageLastFrame = Time.frameCount;
            string abort = FuelChuteStagingAbortReason();
            if (abort != null)
            {
                AbortFuelChuteStaging(abort);
                return;
            }

            FuelChuteStage current = _fuelStageNext;
            long stageStart = Stopwatch.GetTimestamp();
            string detail;
            bool finished;
            string abortReason;
            try
            {
                // On a throw, the partial time is recorded, the staging is aborted so a factory
                // chute is destroyed, and the exception is rethrown to the caller.
                detail = RunFuelChuteStageStep(current, out finished, out abortReason);
            }
            catch
            {
                RecordFuelChuteStage(current, SlowTickElapsedMilliseconds(stageStart));
                AbortFuelChuteStaging("stage " + current + " threw");
                throw;
            }

            double milliseconds = SlowTickElapsedMilliseconds(stageStart);
            RecordFuelChuteStage(current, milliseconds);
            // Each stage logs a warning-level receipt with its duration, whatever its speed.
            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.Perf] {FuelChuteStageReceipts[(int)current]} frame={Time.frameCount} " +
                $"took {milliseconds:0.00}ms ({detail}).");
            // The stage's time is recorded before the abort, so the abort's timing report includes
            // it.
            if (abortReason != null)
            {
                AbortFuelChuteStaging(abortReason);
                return;
            }

            // The finish report can still read the totals: `FinishFuelChuteStaging` clears the
            // references but not the timing fields.
            if (finished)
            {
                ReportWorldFirstBuild(_fuelStageTotalMilliseconds, FormatFuelChuteStageTiming(null));
            }
        }

        /// <summary>
        /// Adds a stage's time to its own slot and to the total, counts one frame, and keeps the
        /// slowest single frame.
        /// </summary>
        private void RecordFuelChuteStage(FuelChuteStage stage, double milliseconds)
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
        /// Checked before every stage. It returns the first reason that applies, or null to
        /// continue.
        /// </summary>
        private string FuelChuteStagingAbortReason()
        {
            if (!FuelSystemEnabled)
            {
                return "fuel system disabled";
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.IsListening && !manager.IsServer)
            {
                return "no longer the host";
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            // Comparing the elevator with the recorded `_fuelStageShip` catches a ship object that
            // was replaced between frames, not just one that is missing.
            if (startOfRound == null || startOfRound.elevatorTransform != _fuelStageShip || !IsShipWorldReady())
            {
                return "ship world gone";
            }

            // Aborts only if the ship started leaving after staging began. A staging begun while
            // already leaving continues.
            if (startOfRound.shipIsLeaving && !_fuelStageShipWasLeaving)
            {
                return "ship leaving";
            }

            return null;
        }

        // Returns a short summary. `finished` marks the path's last stage;
        // `abortReason` (when set) stops the staging.
        private string RunFuelChuteStageStep(FuelChuteStage stage, out bool finished, out string abortReason)
        {
            finished = false;
            abortReason = null;
            switch (stage)
            {
                case FuelChuteStage.PrefabReady:
                    FuelChuteFurnitureRegistry.EnsureRegistered();
                    _fuelStageNext = FuelChuteStage.FindAndPrepare;
                    return "unlockableId=" + FuelChuteFurnitureRegistry.UnlockableId;

                case FuelChuteStage.FindAndPrepare:
                    // An existing spawned chute is reused, skipping both spawn paths.
                    if (FuelChuteFurnitureRegistry.TryFindSpawnedChute(out GameObject existingRoot, out FuelChuteController existingController))
                    {
                        _fuelStageRoot = existingRoot;
                        _fuelStageController = existingController;
                        _fuelStageNext = FuelChuteStage.ConfigurePlacement;
                        return "existing chute";
                    }

                    if (FuelChuteFurnitureRegistry.TryPrepareHostSpawn())
                    {
                        // Let vanilla's StartOfRound.SpawnUnlockable create
                        // the chute in the next stage.
                        _fuelStageNext = FuelChuteStage.VanillaSpawnUnlockable;
                        return "no chute, vanilla spawn prepared";
                    }

                    // Fall back to the factory instantiate stage.
                    _fuelStageNext = FuelChuteStage.Instantiate;
                    return "no chute, vanilla spawn unavailable";

                case FuelChuteStage.VanillaSpawnUnlockable:
                    // A throw here aborts through the caller's handler.
                    switch (FuelChuteFurnitureRegistry.TrySpawnPreparedChute(out GameObject spawnedRoot, out FuelChuteController spawnedController))
                    {
                        case FuelChuteFurnitureRegistry.HostSpawnResult.Spawned:
                            _fuelStageRoot = spawnedRoot;
                            _fuelStageController = spawnedController;
                            _fuelStageNext = FuelChuteStage.ConfigurePlacement;
                            return "spawned";
                        case FuelChuteFurnitureRegistry.HostSpawnResult.ChuteAppeared:
                            abortReason = "a chute appeared before vanilla's spawn";
                            return "chute appeared, not spawned";
                        default:
                            _fuelStageNext = FuelChuteStage.Instantiate;
                            return "vanilla spawn failed";
                    }

                case FuelChuteStage.Instantiate:
                    if (FuelChuteFurnitureRegistry.TryFindSpawnedChute(out GameObject raceRoot, out FuelChuteController raceController))
                    {
                        // Never create a second chute over one that appeared
                        // in the meantime.
                        abortReason = "a chute appeared before the factory fallback";
                        return "chute appeared, not created";
                    }

                    InstantiateFactoryFuelChute();
                    _fuelStageNext = FuelChuteStage.ConfigurePlacement;
                    return "factory chute";

                default:
                    // Re-checks the stored references because the chute could have been destroyed
                    // in the frames since it was found or created.
                    if (_fuelStageRoot == null || _fuelStageController == null)
                    {
                        abortReason = "the staged chute was destroyed";
                        return "chute gone";
                    }

                    string origin = _fuelStageOwnsFactoryChute ? "factory chute" : "furniture chute";
                    PublishStagedFuelChute();
                    finished = true;
                    return origin;
            }
        }

        // The factory chute stays inactive until it is parented and placed;
        // PublishStagedFuelChute activates it.
        private void InstantiateFactoryFuelChute()
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            // Counts above one mean clients other than the host are connected. The local factory
            // object is not network-spawned here, so the error warns that those clients miss it.
            if (networkManager != null && networkManager.IsListening && networkManager.IsServer
                && networkManager.ConnectedClientsList != null && networkManager.ConnectedClientsList.Count > 1)
            {
                ShipSystemsBootstrap.Log.LogError(
                    "[MITEZOShipSystems.Fuel] Fuel chute furniture spawn failed; using local factory fallback, but connected clients " +
                    "will not see the fuel chute. Probable vanilla signature drift in StartOfRound.SpawnUnlockable.");
            }

            GameObject root = FuelChuteControllerFactory.Create();
            // Deactivated before parenting and placement. With `worldPositionStays` set to false,
            // the local pose is measured from the ship transform.
            root.SetActive(false);
            root.transform.SetParent(_fuelStageShip, false);
            root.transform.localPosition = new Vector3(-2.65f, 0.02f, -4.10f);
            root.transform.localRotation = Quaternion.Euler(0.0f, 180.0f, 0.0f);
            _fuelStageRoot = root;
            _fuelStageController = root.GetComponent<FuelChuteController>();
            _fuelStageOwnsFactoryChute = true;
        }

        // Last stage: activate a factory chute, wire the chute to this
        // controller and finish the staging.
        private void PublishStagedFuelChute()
        {
            GameObject root = _fuelStageRoot;
            FuelChuteController controller = _fuelStageController;
            // Only a chute created by the factory needs activating. Found or vanilla-spawned
            // chutes are left as they are.
            if (_fuelStageOwnsFactoryChute)
            {
                root.SetActive(true);
            }

            FuelChuteFurnitureRegistry.ConfigureSpawnedChute(root, controller);
            _fuelChute = controller;
            _fuelStageOwnsFactoryChute = false;
            // Same fill fraction as the client adoption path, so host and client chutes start
            // configured alike.
            controller.Configure(this, _fuelChuteOpen, Fuel / Mathf.Max(1.0f, FuelCapacity));
            FinishFuelChuteStaging();
        }

        /// <summary>
        /// Does nothing if no staging is active, so the repeated aborts from `RunSlowTick` and
        /// `ApplySystemsEnabledState` are harmless.
        /// </summary>
        private void AbortFuelChuteStaging(string reason)
        {
            if (!_fuelStageActive)
            {
                return;
            }

            // The stage is captured before the references are cleared, for the log line and the
            // report.
            FuelChuteStage abandonedAt = _fuelStageNext;
            // Only a factory chute created by this staging is destroyed. A furniture chute that
            // was found or vanilla-spawned is left in the scene.
            if (_fuelStageOwnsFactoryChute && _fuelStageRoot != null)
            {
                UnityEngine.Object.Destroy(_fuelStageRoot);
            }

            FinishFuelChuteStaging();
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.Fuel] Staged fuel chute ensure stopped at {abandonedAt}: {reason}; " +
                "the next ensure starts again at PrefabReady.");
            ReportWorldFirstBuild(_fuelStageTotalMilliseconds, FormatFuelChuteStageTiming("ABORTED at " + abandonedAt + " (" + reason + ")"));
        }

        /// <summary>
        /// Clears the staging flag and references but keeps the timing fields, which the reports
        /// that follow still read.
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
        /// Produces text such as "over 4 frame(s) (largestFrame=2.10ms; largest=Instantiate 2.10ms;
        /// PrefabReady=0.30 ...)". The largest stage goes to the lower index on ties, and `outcome`
        /// is inserted only when not null.
        /// </summary>
        private string FormatFuelChuteStageTiming(string outcome)
        {
            int dominant = 0;
            for (int i = 1; i < _fuelStageMilliseconds.Length; i++)
            {
                if (_fuelStageMilliseconds[i] > _fuelStageMilliseconds[dominant])
                {
                    dominant = i;
                }
            }

            StringBuilder builder = new StringBuilder(320);
            builder.Append("over ").Append(_fuelStageFrames).Append(" frame(s)");
            if (outcome != null)
            {
                builder.Append(' ').Append(outcome);
            }

            builder.Append(" (largestFrame=").Append(_fuelStageLargestFrameMilliseconds.ToString("0.00"))
                .Append("ms; largest=").Append((FuelChuteStage)dominant)
                .Append(' ').Append(_fuelStageMilliseconds[dominant].ToString("0.00")).Append("ms;");
            for (int i = 0; i < _fuelStageMilliseconds.Length; i++)
            {
                builder.Append(' ').Append((FuelChuteStage)i).Append('=').Append(_fuelStageMilliseconds[i].ToString("0.00"));
            }

            return builder.Append(')').ToString();
        }

        /// <summary>
        /// Only the server charges reserved route fuel on landing. Clients receive the result
        /// through the fuel broadcast.
        /// </summary>
        internal void OnShipLanded()
        {
            if (!IsServer())
            {
                return;
            }

            ApplyReservedRouteFuelChargeOnLanding();
        }

        /// <summary>
        /// Charges fuel reserved for a route once the ship lands. Returns false when fuel is off,
        /// nothing is reserved, or the landed level differs from the reserved route.
        /// </summary>
        private bool ApplyReservedRouteFuelChargeOnLanding()
        {
            if (!FuelSystemEnabled)
            {
                return false;
            }

            EnsureFuelInitialized();
            if (string.IsNullOrEmpty(_reservedFuelRouteKey))
            {
                return false;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            // A level id of -1 (no `StartOfRound`) or a negative route index skips the mismatch
            // check, so the charge still goes through.
            int currentLevelId = startOfRound != null ? startOfRound.currentLevelID : -1;
            if (currentLevelId >= 0 && _reservedFuelRoute.RouteIndex >= 0 && currentLevelId != _reservedFuelRoute.RouteIndex)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Fuel] Dropped pending route fuel for route {_reservedFuelRoute.RouteIndex}; landed route is {currentLevelId}.");
                ClearReservedFuelRoute(false, true);
                return false;
            }

            ShipFuelRouteRequest reserved = _reservedFuelRoute;
            // A negative reservation charges nothing, and the result is clamped. For example, 40
            // fuel minus 55 reserved gives 0.
            float amount = Mathf.Max(0.0f, _reservedRouteFuel);
            _fuel = Mathf.Clamp(_fuel - amount, 0.0f, FuelCapacity);
            // Adopts the reserved route's constellation before clearing the reservation, so the
            // route key cannot be charged twice.
            _currentFuelConstellationKey = reserved.ConstellationKey;
            _reservedRouteFuel = 0.0f;
            _reservedFuelRoute = default(ShipFuelRouteRequest);
            _reservedFuelRouteKey = string.Empty;
            MarkPowerDisplayDirty();
            BroadcastFuelState();
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.Fuel] Charged {amount:0.0} fuel on landing at {reserved.MoonName}. Fuel={_fuel:0.0}/{FuelCapacity:0.0}.");
            return true;
        }

        /// <summary>
        /// Refills fuel whenever the profit quota rolls over. It does not check for the server
        /// here.
        /// </summary>
        internal void OnProfitQuotaRolledOver()
        {
            ResetFuelForQuota();
            LogVerbose("Profit quota rolled over; ship fuel refilled.");
        }

        /// <summary>
        /// Before landing, this refills power (unless the battery is broken), resets route
        /// authorization, closes the chute and cancels its idle close, then broadcasts both fuel
        /// and power.
        /// </summary>
        internal void OnShipReadyToLand()
        {
            if (!_batteryBroken)
            {
                _power = GetPowerCapacity();
            }
            ResetRouteAuthorizationStateForOrbit();
            _fuelChuteOpen = false;
            _fuelChuteIdleCloseAt = 0.0f;
            BroadcastFuelState();
            BroadcastPowerState();
        }
    }
}
