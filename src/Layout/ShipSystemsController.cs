/*
 * Handles damage to the exterior ship battery station, places its furniture anchor, and starts the
 * battery outage sequence. Hit requests from clients go to the server as named messages. The
 * server checks each claim (the player is alive, the origin is near their camera, a shotgun is
 * really held, per-player cooldown, reach) and then applies clamped damage through
 * ExternalBatteryStation; hit feedback is played on the server and sent to every client. On the
 * host, the furniture anchor is found or spawned by a small state machine that runs at most one
 * step per frame, can abort, and retries after a delay. BreakBattery turns on the outage state,
 * searches for a restore item, broadcasts the new state and starts the failure coroutines; most
 * members return early when SystemsEnabled is false.
 */
using System.Collections.Generic;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using TelviVia.ShipSystems.Upgrades.FuelEfficiency;
using ZENRIRIXCore.Modules.Net;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using GameNetcodeStuff;
using System;
using System.Diagnostics;

namespace TelviVia.ShipSystems.Layout
{
    internal sealed partial class ShipSystemsController : MonoBehaviour
    {
        private const string MsgBatteryDamage = "MITEZOShipSystems.BatteryDamage.v1";
        private const string MsgBatteryDamageFeedback = "MITEZOShipSystems.BatteryDamageFeedback.v1";
        /// <summary>
        /// After an abort, EnsureBatteryFurniture starts no new staging run until this many
        /// unscaled seconds have passed.
        /// </summary>
        private const float BatteryFurnitureRetrySeconds = 5f;
        private bool _batteryFurnitureStageActive;
        private BatteryFurnitureStage _batteryFurnitureStageNext;
        /// <summary>
        /// Elevator transform captured when staging starts; if StartOfRound later reports a
        /// different one, staging aborts as "ship world gone".
        /// </summary>
        private Transform _batteryFurnitureStageShip;
        /// <summary>
        /// Whether the ship was already leaving when staging began, so that only a departure that
        /// starts during staging aborts it.
        /// </summary>
        private bool _batteryFurnitureStageShipWasLeaving;
        private BatteryFurnitureAnchor _batteryFurnitureStageAnchor;
        private float _batteryFurnitureRetryAt;
        /// <summary>
        /// Last logged abort reason, used to log a repeated abort only once; a successful run
        /// clears it.
        /// </summary>
        private string _batteryFurnitureLastStopReason;
        private const string MsgBatteryVoiceNoise = "MITEZOShipSystems.BatteryVoiceNoise";
        private const float BatteryVoiceShipDistance = 8f;
        private bool _batteryNoiseLandedLastTick;
        private StartOfRound _batteryNoiseDoorShip;
        private HangarShipDoor _batteryNoiseDoor;
        private bool _warnedBatteryVoiceRequest;
        internal const float BatteryRecoveryReachMeters = 7f;
        private const float RestoreItemFallbackIntervalSeconds = 2f;
        internal const int BaseBatteryBreaksPerRound = 2;
        internal const int ReserveCellExtraBreaks = 1;
        private bool _technicianRepairUsedThisOutage;
        private int _batteryBreaksThisRound;
        private bool _batteryBreakCountLanded;
        private bool _batteryFreeRepairThisOutage;
        private bool _restoreRecoveryActionableInOrbit;
        private bool _batteryShockSpent;
        private bool _batteryShockSpentMirror;
        private AudioClip _fuelMonitorCountdownClip;
        private bool _fuelMonitorAudioRequested;
        private AudioClip _fuelChuteRejectClip;
        private bool _fuelChuteAudioRequested;
        private const string MsgChuteTransfer = "MITEZOShipSystems.ChuteTransfer.v1";
        private const string MsgPowerState = "MITEZOShipSystems.PowerState";
        private const string MsgLeverDepartureRefused = "MITEZOShipSystems.LeverDepartureRefused.v1";
        private const string MsgFuelRouteDenied = "MITEZOShipSystems.FuelRouteDenied";
        private const string MsgFuelChuteFeedback = "MITEZOShipSystems.FuelChuteFeedback";
        private const string MsgFuelChuteToggleRequest = "MITEZOShipSystems.FuelChuteToggleRequest";
        private const string MsgFuelChuteState = "MITEZOShipSystems.FuelChuteState";
        private const string MsgAbilityEvent = "MITEZOShipSystems.AbilityEvent";
        private const string MsgBatteryRestore = "MITEZOShipSystems.BatteryRestore";
        private const string MsgTechnicianRepair = "MITEZOShipSystems.TechnicianRepair";
        private const float WorldProbeReadyIntervalSeconds = 0.4f;
        private const float WorldProbeMissingShipIntervalSeconds = 1.5f;
        private const float SlowTickIntervalSeconds = 0.1f;
        private const float SlowTickPerfReportIntervalSeconds = 30f;
        private const double SlowTickPerfReportRateMillisecondsPerSecond = 5d;
        private const double SlowTickPerfReportSingleCallMilliseconds = 4d;
        private const double TickPerfReportMilliseconds = 20d;
        private const float TickPerfReportIntervalSeconds = 30f;
        private const double WorldFirstBuildPerfReportMilliseconds = 20d;
        /// <summary>
        /// Event codes passed to BroadcastAbilityEvent: a break sends FailureSequence, sabotage
        /// feedback sends SabotageHit or SabotageHitCritical, and BroadcastBatteryAlarmStop sends
        /// AlarmStop.
        /// </summary>
        private const int AbilityBatteryBroken = 3;
        private const int AbilityBatteryFailureSequence = 4;
        private const int AbilityBatterySabotageHit = 5;
        private const int AbilityBatteryRestored = 6;
        private const int AbilityBatteryCritical = 7;
        private const int AbilityBatteryRestoredSpare = 8;
        private const int AbilityBatterySabotageHitCritical = 10;
        private const int AbilityBatteryAlarmStop = 11;
        private NamedMessageRegistration _networkHandlers;
        private float _nextStateBroadcastAt;
        private float _nextWorldProbeAt;
        private float _nextSlowTickAt;
        private bool _shipWorldReady;
        private double _slowTickPerfTotalMilliseconds;
        private int _slowTickPerfCalls;
        private double _slowTickPerfMaxPassMilliseconds;
        private float _nextSlowTickPerfReportAt;
        private float _nextTickPerfReportAt;
        private bool _firstTimeWorldWorkThisFrame;
        private bool _fuelMonitorStarted;
        private float _power;
        private float _fuel;
        private bool _fuelInitialized;
        private float _reservedRouteFuel;
        private ShipFuelRouteRequest _reservedFuelRoute;
        private bool _pendingRouteFuelAuthorization;
        private bool _batteryBroken;
        private bool _restoreObjectiveActive;
        private bool _restoreUsesSpareBattery;
        private bool _spareBatterySpawnedForEmergency;
        private NetworkObject _spawnedSpareBatteryNetworkObject;
        private float _nextRestoreItemFallbackCheckAt;
        private const float OutageItemScanLifetimeSeconds = 10f;
        /// <summary>
        /// Static scan bookkeeping shared by all instances; BreakBattery sets it just before the
        /// restore-item search and resets the first two flags in a finally block, then reads the
        /// scan count for its timing report.
        /// </summary>
        private static bool _restoreItemScanSharedForBreak;
        private static bool _restoreItemScanTakenForBreak;
        private static int _restoreItemScansForBreak;
        private bool _primaryMapScreenPowerDeferred;
        private bool _deferredPrimaryMapScreenPowerOnline;
        private bool _powerVisualDeferred;
        private bool _deferredPowerVisualOnline;
        private bool? _appliedPowerVisualOnline;
        private bool? _appliedEmergencyProtocolActive;
        private bool? _appliedEmergencyInteractionLockout;
        private bool? _lastReceivedPowerOnline;
        private bool? _lastReceivedBatteryBroken;
        private float _nextPowerDeltaBroadcastAt;
        private float _lastBatteryFeedbackAt;
        private Coroutine _batteryFailureServerCoroutine;
        private Coroutine _batteryFailureLocalEffectsCoroutine;
        private AudioClip _batteryAlarmClip;
        private AudioClip _batteryThudClip;
        private AudioClip _batteryFaultClip;
        private AudioClip _batteryPowerDownClip;
        private AudioClip _batteryDockClip;
        private AudioClip _batteryWorkingLoopClip;
        private AudioClip _batteryBrokenLoopClip;
        private AudioClip _batteryHitMonsterClip;
        private bool _batteryAudioLoadStarted;
        private AudioSource _shipCueSource;
        private bool _loggedMonitorWallState;
        private Material _shipScreenBlackMaterial;
        private bool _shipScreenPowerOff;
        private const float MonitorWallPrewarmIntervalSeconds = 2f;
        private const string MonitorWallPath = "Environment/HangarShip/ShipModels2b/MonitorWall";
        private Transform _monitorWallRoot;
        private float _nextMonitorWallPrewarmAt;
        private int _monitorWallPrewarmLoggedSteps;
        private bool _monitorWallCensusPending;
        private ExternalBatteryStation _batteryStation;
        private FuelChuteController _fuelChute;
        private bool _fuelChuteOpen;
        private float _fuelChuteIdleCloseAt;
        private float _replicatedFuelCapacity;
        private bool _systemsActive;
        internal const string NoShipPowerTip = "No ship power";
        private string _leverHoverTipBeforeLockout;
        private const float FuelChuteReplicaScanSeconds = 1f;
        private float _fuelChuteReplicaScanAt;
        private float _fuelChutePlacementProbeAt;
        private Transform _fuelChuteResolvedShip;
        private ShipLayoutType _fuelChuteResolvedLayout;
        private ShipLayoutType _fuelChuteSeenLayout;
        private bool _fuelChuteReposeDue;
        private const int FuelChuteStageCount = 5;
        private bool _fuelStageActive;
        private FuelChuteStage _fuelStageNext;
        private Transform _fuelStageShip;
        private bool _fuelStageShipWasLeaving;
        private GameObject _fuelStageRoot;
        private FuelChuteController _fuelStageController;
        private bool _fuelStageOwnsFactoryChute;
        private double _fuelStageTotalMilliseconds;
        private double _fuelStageLargestFrameMilliseconds;
        private int _fuelStageFrames;
        private const string MsgFuelState = "MITEZOShipSystems.FuelState.v2";
        private const string MsgStateRequest = "MITEZOShipSystems.StateRequest.v1";
        private bool _systemsEnabled;
        private bool _fuelSystemEnabled;
        private bool _fuelOnlyTravel;
        private CustomMessagingManager _fuelStateMessaging;
        private const string MsgBatteryTargets = "MITEZOShipSystems.BatteryTargets";
        private const string MsgBatteryTargetRequest = "MITEZOShipSystems.BatteryTargetRequest";
        private const int MaxReplicatedBatteryTargets = 64;
        private int? _sentBatteryTargetVersion;
        private bool _warnedBatteryTargetCap;
        private const string MsgRestoreItemConsumed = "MITEZOShipSystems.RestoreItemConsumed.v1";
        private const string MsgBatteryShock = "MITEZOShipSystems.BatteryShock.v1";
        private const float BatteryShockBodyHeight = 1f;
        private string _batteryAudioLoadStage;
        private bool _batteryTargetsLandedLastTick;
        private bool _outageEmergencyApplied;
        private const float TurretConsoleProbeSeconds = 0.4f;
        private const float TurretConsoleRetrySeconds = 5f;
        private bool _turretConsoleStageActive;
        private TurretConsoleStage _turretConsoleStageNext;
        private Transform _turretConsoleStageShip;
        private TurretConsole _turretConsoleStageConsole;
        private TurretConsole _turretConsoleConfigured;
        private float _turretConsoleNextProbeAt;
        private float _turretConsoleRetryAt;
        private string _turretConsoleLastStopReason;
        private Transform _turretConsoleDefaultShip;
        private TurretConsoleDefaultPose _turretConsoleDefault;
        private TurretConsoleDefaultFrame _turretConsoleSeenFrame;
        internal IFuelCostModifier FuelCostModifier;
        private ShipCommandController _preparedFuelRefits;

        /// <summary>
        /// Entry point for a battery hit. On the server, or with no network running, the hit is
        /// applied at once. On a client it is serialized and sent to the server, so true means the
        /// request was sent, not that damage landed. Requests with zero or negative force are
        /// refused at the start.
        /// </summary>
        internal bool RequestBatteryDamage(
            int force,
            Vector3 origin,
            GameNetcodeStuff.PlayerControllerB? player,
            bool shotgun)
        {
            if (!SystemsEnabled || _batteryStation is null || force <= 0)
                return false;

            if (NetworkRole.IsServerOrNotListening())
                return ApplyPlayerBatteryHit(force, origin, player, shotgun);

            // A client only reports hits made by its own local player; other players' hits reach
            // the server from their own clients.
            if (player == null || player != GameNetworkManager.Instance?.localPlayerController)
                return false;

            // The payload is an int (4 bytes), a Vector3 (12) and a bool (1), 17 bytes in all,
            // which fits the 32-byte buffer and matches the 17-byte read check in
            // OnReceiveBatteryDamage.
            using var writer = new FastBufferWriter(32, Allocator.Temp);
            writer.WriteValueSafe(ref force);
            writer.WriteValueSafe(ref origin);
            writer.WriteValueSafe(ref shotgun);
            NamedMessages.SendToServer(MsgBatteryDamage, writer);
            return true;
        }

        /// <summary>
        /// Server-side check of a hit claim before damage is applied. For a player, the hit is
        /// refused if the player is dead or not controlled, if the origin is more than 2 m from
        /// their camera, if a shotgun hit is claimed while the server sees no ShotgunItem held, or
        /// if the player hit within the last SlowTickIntervalSeconds (0.1 s). Shotgun reach is 15 m
        /// and other hits reach 3.5 m. A null player gets only the 15 m reach check.
        /// </summary>
        private bool ApplyPlayerBatteryHit(
            int force,
            Vector3 origin,
            GameNetcodeStuff.PlayerControllerB? player,
            bool shotgun)
        {
            if (!SystemsEnabled || _batteryStation is null)
                return false;

            if (player != null)
            {
                if (player.isPlayerDead || !player.isPlayerControlled)
                    return false;
                if (Vector3.Distance(origin, player.gameplayCamera.transform.position) > 2f)
                    return false;
                if (shotgun && player.currentlyHeldObjectServer is not ShotgunItem)
                    return false;

                var playerId = player.actualClientId;
                if (_lastPlayerBatteryHit.TryGetValue(playerId, out float lastHit)
                    && Time.unscaledTime - lastHit < SlowTickIntervalSeconds)
                {
                    return false;
                }
                if (!_batteryStation.CanHitFrom(origin, shotgun ? 15f : 3.5f))
                    return false;
                // The cooldown timestamp is written only after every check has passed, so refused
                // attempts do not start the cooldown. It is written before ApplyDamage, so a hit
                // the station refuses still counts.
                _lastPlayerBatteryHit[playerId] = Time.unscaledTime;
            }
            else if (!_batteryStation.CanHitFrom(origin, 15f))
            {
                return false;
            }

            // Force is clamped to 1..5 for gunfire and 1..10 otherwise; for example, a shotgun
            // request with force 8 deals 5, and a melee request with force 12 deals 10.
            return _batteryStation.ApplyDamage(
                Mathf.Clamp(force, 1, shotgun ? 5 : 10),
                shotgun ? "gunfire" : "direct hit");
        }

        /// <summary>
        /// Server handler for client hit requests. The acting player is found from the message
        /// sender id, not from the payload, so a client cannot report hits for someone else. Fewer
        /// than 17 readable bytes, or no matching player script, drops the message.
        /// </summary>
        private void OnReceiveBatteryDamage(ulong sender, FastBufferReader reader)
        {
            if (!NetworkRole.IsListeningServer() || !SystemsEnabled)
                return;
            if (!reader.TryBeginRead(17))
            {
                return;
            }
            reader.ReadValueSafe(out int force);
            reader.ReadValueSafe(out Vector3 origin);
            reader.ReadValueSafe(out bool shotgun);

            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return;
            }
            foreach (var candidate in players)
            {
                if (candidate != null && candidate.actualClientId == sender)
                {
                    ApplyPlayerBatteryHit(force, origin, candidate, shotgun);
                    break;
                }
            }

        }

        /// <summary>
        /// Works out shotgun damage from geometry. The shot needs the station's nearest damage
        /// point within 15 m and within a 15-degree cone around the aim direction. Damage then
        /// falls off with distance: under 3.7 m gives 5, under 6 m gives 3, otherwise 2; a shot
        /// from 5 m gives 3. The result goes through RequestBatteryDamage, so on a client the
        /// server checks it again.
        /// </summary>
        internal void HitBatteryWithShotgun(
            Vector3 origin,
            Vector3 forward,
            GameNetcodeStuff.PlayerControllerB? player)
        {
            if (!SystemsEnabled || _batteryStation is null || !_batteryStation.DamageAvailable)
                return;

            Vector3 point = _batteryStation.DamagePoint(origin);
            float distance = Vector3.Distance(origin, point);
            if (distance > 15f || Vector3.Angle(forward, point - origin) > 15f
                || !_batteryStation.CanHitFrom(origin, 15f))
            {
                return;
            }

            int damage = distance < 3.7f ? 5 : distance < 6f ? 3 : 2;
            RequestBatteryDamage(damage, origin, player, true);
        }

        /// <summary>
        /// Explosion damage is handed straight to the station; nothing here routes it through the
        /// server.
        /// </summary>
        internal void HitBatteryWithExplosion(
            Vector3 origin,
            float killRange,
            float damageRange,
            int damage)
        {
            if (!SystemsEnabled || _batteryStation is null)
                return;
            _batteryStation.HitFromExplosion(origin, killRange, damageRange, damage);
        }

        /// <summary>
        /// Called where the damage was applied. Feedback plays locally first and is then sent to
        /// all clients; the receive handler ignores it on a listening server, so the host does not
        /// play it twice.
        /// </summary>
        internal void PlayBatteryDamageFeedback(bool critical)
        {
            PlayBatteryDamageFeedbackLocal(critical);
            using var writer = new FastBufferWriter(1, Allocator.Temp);
            writer.WriteValueSafe(ref critical);
            NamedMessages.SendToAll(MsgBatteryDamageFeedback, writer);
        }

        private void OnReceiveBatteryDamageFeedback(ulong sender, FastBufferReader reader)
        {
            // Only messages from the server are accepted, and at least one byte (the critical
            // flag) must be readable.
            if (NetworkRole.IsListeningServer() || !SystemsEnabled
                || !NamedMessages.IsServerMessage(sender) || !reader.TryBeginRead(1))
            {
                return;
            }
            reader.ReadValueSafe(out bool critical);
            PlayBatteryDamageFeedbackLocal(critical);
        }

        /// <summary>
        /// Local hit feedback: alarm, thud, a short duck of the station's working loop, and a
        /// warning pulse that is stronger when critical. Nothing plays once the battery is broken.
        /// </summary>
        private void PlayBatteryDamageFeedbackLocal(bool critical)
        {
            if (_batteryBroken)
                return;
            GetBatteryAudioStation().StartSabotageAlarm("damage-hit");
            // Makes sure the clips are loaded before the thud clip is played.
            EnsureBatteryAudioClips();
            PlayShipAudibleOneShot(_batteryThudClip, 0.8f);
            _batteryStation?.DuckWorkingLoop(1f);
            _batteryStation?.NotifyHitPresented();
            _batteryWarnings.Pulse(critical);
        }

        /// <summary>
        /// Starts furniture anchor staging if needed; the steps themselves run later in
        /// TickBatteryFurnitureStaging. It does nothing while staging is already running, while the
        /// station is not ready, or once an anchor is attached.
        /// </summary>
        private void EnsureBatteryFurniture()
        {
            if (_batteryFurnitureStageActive || _batteryStation == null
                || !_batteryStation.IsFurnitureReady || _batteryStation.HasFurnitureAnchor)
            {
                return;
            }
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.elevatorTransform == null)
                return;

            var networkManager = NetworkManager.Singleton;
            // Connected clients never spawn the anchor; they only look for one the host spawned
            // and adopt it if it exists.
            if (networkManager != null && networkManager.IsListening && !networkManager.IsServer)
            {
                BatteryFurnitureRegistry.EnsureRegistered();
                if (BatteryFurnitureRegistry.TryFindSpawnedAnchor(out var spawnedAnchor))
                    _batteryStation.AdoptFurnitureAnchor(spawnedAnchor);
                return;
            }

            // The host waits out the retry delay set by the last abort, then starts at
            // FindAndPrepare and records the ship and its leaving state for the abort checks.
            if (Time.unscaledTime < _batteryFurnitureRetryAt)
                return;
            _batteryFurnitureStageActive = true;
            _batteryFurnitureStageNext = BatteryFurnitureStage.FindAndPrepare;
            _batteryFurnitureStageShip = startOfRound.elevatorTransform;
            _batteryFurnitureStageShipWasLeaving = startOfRound.shipIsLeaving;
            _batteryFurnitureStageAnchor = null;
        }

        /// <summary>
        /// Runs at most one staging step per frame. It shares _firstTimeWorldWorkThisFrame with
        /// other one-time world work, so a frame that has already done such work skips staging, and
        /// running a step marks the frame as used.
        /// </summary>
        private void TickBatteryFurnitureStaging()
        {
            if (!_batteryFurnitureStageActive || _firstTimeWorldWorkThisFrame
                || _batteryFurnitureStageLastFrame == Time.frameCount)
            {
                return;
            }
            RunBatteryFurnitureStage();
            _firstTimeWorldWorkThisFrame = true;
        }

        /// <summary>
        /// Runs one staging step. The frame number is recorded before anything else, so even an
        /// aborted attempt counts as this frame's run. Abort conditions are checked before the
        /// step, a step taking 8 ms or more is logged, and a finished step clears the last stop
        /// reason so a later abort is logged again.
        /// </summary>
        private void RunBatteryFurnitureStage()
        {
            _batteryFurnitureStageLastFrame = Time.frameCount;
            string? stopReason = BatteryFurnitureStagingAbortReason();
            if (stopReason != null)
            {
                AbortBatteryFurnitureStaging(stopReason);
                return;
            }

            BatteryFurnitureStage stage = _batteryFurnitureStageNext;
            long started = Stopwatch.GetTimestamp();
            string? summary;
            bool finished;
            string? abortReason;
            try
            {
                summary = RunBatteryFurnitureStageStep(stage, out finished, out abortReason);
            }
            catch
            {
                // An exception aborts staging first, so it is not left active and retried every
                // frame, and then it is rethrown.
                AbortBatteryFurnitureStaging($"stage {stage} threw");
                throw;
            }
            double stageMilliseconds = SlowTickElapsedMilliseconds(started);
            if (stageMilliseconds >= 8d)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Perf] "
                    + $"Battery.FurnitureStage.{stage} "
                    + $"frame={Time.frameCount} took "
                    + $"{stageMilliseconds:0.00}ms ({summary}).");
            }

            if (abortReason != null)
            {
                AbortBatteryFurnitureStaging(abortReason);
                return;
            }
            if (!finished)
                return;
            _batteryFurnitureLastStopReason = null;
            FinishBatteryFurnitureStaging();
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Exterior battery furniture ready "
                + $"({summary}, unlockableId={BatteryFurnitureRegistry.UnlockableId}).");
        }

        /// <summary>
        /// Returns null when staging may go on, otherwise a reason. The abort happens if systems
        /// are off, this peer stopped being host, the ship transform changed or the world is not
        /// ready, a departure began after staging started, or the station is gone or not ready.
        /// </summary>
        private string? BatteryFurnitureStagingAbortReason()
        {
            if (!SystemsEnabled)
                return "ship systems disabled";
            var networkManager = NetworkManager.Singleton;
            if (networkManager != null && networkManager.IsListening && !networkManager.IsServer)
                return "no longer the host";
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.elevatorTransform != _batteryFurnitureStageShip
                || !IsShipWorldReady())
            {
                return "ship world gone";
            }
            if (startOfRound.shipIsLeaving && !_batteryFurnitureStageShipWasLeaving)
                return "ship leaving";
            if (_batteryStation == null || !_batteryStation.IsFurnitureReady)
                return "battery station gone";
            return null;
        }

        /// <summary>
        /// One step of the state machine. FindAndPrepare goes to Configure when an anchor already
        /// exists; otherwise it prepares a host spawn and goes to VanillaSpawnUnlockable, or aborts
        /// if that fails. The spawn step goes to Configure when the anchor is spawned or appears by
        /// itself and aborts on any other result. Configure (the default case) adopts the anchor
        /// and sets finished. The returned text is used only for log lines.
        /// </summary>
        private string RunBatteryFurnitureStageStep(
            BatteryFurnitureStage stage,
            out bool finished,
            out string? abortReason)
        {
            finished = false;
            abortReason = null;
            switch (stage)
            {
                case BatteryFurnitureStage.FindAndPrepare:
                    BatteryFurnitureRegistry.EnsureRegistered();
                    if (BatteryFurnitureRegistry.TryFindSpawnedAnchor(out var existing))
                    {
                        _batteryFurnitureStageAnchor = existing;
                        _batteryFurnitureStageNext = BatteryFurnitureStage.Configure;
                        return "existing anchor";
                    }
                    if (!BatteryFurnitureRegistry.TryPrepareHostSpawn())
                    {
                        abortReason = "vanilla spawn unavailable; the battery keeps its default mount";
                        return "no anchor";
                    }
                    _batteryFurnitureStageNext = BatteryFurnitureStage.VanillaSpawnUnlockable;
                    return "no anchor, vanilla spawn prepared";
                case BatteryFurnitureStage.VanillaSpawnUnlockable:
                    var spawnResult =
                        BatteryFurnitureRegistry.TrySpawnPreparedAnchor(out var spawned);
                    switch (spawnResult)
                    {
                        case BatteryFurnitureRegistry.HostSpawnResult.Spawned:
                            _batteryFurnitureStageAnchor = spawned;
                            _batteryFurnitureStageNext = BatteryFurnitureStage.Configure;
                            return "spawned";
                        case BatteryFurnitureRegistry.HostSpawnResult.AnchorAppeared:
                            _batteryFurnitureStageAnchor = spawned;
                            _batteryFurnitureStageNext = BatteryFurnitureStage.Configure;
                            return "anchor appeared, not spawned";
                        default:
                            abortReason = "vanilla spawn failed; the battery keeps its default mount";
                            return "spawn failed";
                    }
                default:
                    if (_batteryFurnitureStageAnchor == null)
                    {
                        abortReason = "the staged anchor was destroyed";
                        return "anchor gone";
                    }
                    // The station was confirmed non-null by the abort check that ran just before
                    // this step in the same call.
                    _batteryStation!.AdoptFurnitureAnchor(_batteryFurnitureStageAnchor);
                    finished = true;
                    return "adopted";
            }
        }

        /// <summary>
        /// Ends staging, sets the next allowed start 5 s ahead, and logs only when the reason
        /// differs from the previous one, so a failure repeating every 5 s is logged once. The
        /// stage is read before FinishBatteryFurnitureStaging runs so the log shows where staging
        /// stopped.
        /// </summary>
        private void AbortBatteryFurnitureStaging(string reason)
        {
            if (!_batteryFurnitureStageActive)
                return;
            BatteryFurnitureStage stoppedAt = _batteryFurnitureStageNext;
            FinishBatteryFurnitureStaging();
            _batteryFurnitureRetryAt =
                Time.unscaledTime + BatteryFurnitureRetrySeconds;
            if (string.Equals(_batteryFurnitureLastStopReason, reason, StringComparison.Ordinal))
                return;
            _batteryFurnitureLastStopReason = reason;
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Staged exterior battery furniture "
                + $"ensure stopped at {stoppedAt}: {reason}.");
        }

        /// <summary>
        /// Drops the ship and anchor references but leaves _batteryFurnitureStageNext alone;
        /// EnsureBatteryFurniture sets it again on the next start.
        /// </summary>
        private void FinishBatteryFurnitureStaging()
        {
            _batteryFurnitureStageActive = false;
            _batteryFurnitureStageShip = null;
            _batteryFurnitureStageAnchor = null;
        }

        /// <summary>
        /// Keeps every enabled anchor's ship-parenting disableObject flag equal to "hold" (systems
        /// off, or station missing or not ready), writing only on change. Handle colliders are
        /// re-enabled only when not held, when StartOfRound is present and not pulling furniture
        /// out of the ship, and when the local player is not placing that anchor in build mode.
        /// </summary>
        private void SyncBatteryFurnitureParking()
        {
            IReadOnlyList<BatteryFurnitureAnchor> anchors = BatteryFurnitureAnchor.EnabledAnchors;
            if (anchors.Count == 0)
                return;

            bool hold = !SystemsEnabled || _batteryStation == null || !_batteryStation.IsFurnitureReady;
            var startOfRound = StartOfRound.Instance;
            bool actionable = !hold && startOfRound != null && !startOfRound.suckingFurnitureOutOfShip;
            for (int i = 0; i < anchors.Count; i++)
            {
                BatteryFurnitureAnchor? anchor = anchors[i];
                AutoParentToShip? parent = anchor != null ? anchor.Parent : null;
                if (parent == null)
                    continue;
                if (parent.disableObject != hold)
                    parent.disableObject = hold;
                if (actionable && !IsLocallyPlacing(anchor!))
                {
                    anchor!.EnableHandleColliders();
                }
            }
        }

        /// <summary>
        /// True only while build mode is on and the object being placed is this anchor's placeable.
        /// </summary>
        private static bool IsLocallyPlacing(BatteryFurnitureAnchor anchor)
        {
            var buildModeManager = ShipBuildModeManager.Instance;
            return buildModeManager != null && buildModeManager.InBuildMode
                && ShipFurnitureUnlockable.GetPlacingObject(buildModeManager) == anchor.Placeable;
        }

        internal bool IsSabotageEligible()
        {
            return SystemsEnabled;
        }

        /// <summary>
        /// Sabotage needs the ship landed on a moon, systems enabled, an intact battery and ship
        /// power online.
        /// </summary>
        internal bool IsBatterySabotageAvailable()
        {
            return IsLandedOnMoon() && IsSabotageEligible() && !_batteryBroken && _shipPowerOnline;
        }

        internal bool TryGetBatterySocketPosition(out Vector3 position)
        {
            position = Vector3.zero;
            return SystemsEnabled && _batteryStation != null
                && _batteryStation.TryGetSocketWorldPosition(out position);
        }

        internal bool IsBatterySabotageSearchPending =>
            SystemsEnabled && _batteryStation != null
            && _batteryStation.IsSabotageSearchPending;

        internal bool TryGetBatterySabotagePosition(out Vector3 position)
        {
            position = Vector3.zero;
            return SystemsEnabled && _batteryStation != null
                && _batteryStation.TryGetSabotageWorldPosition(out position);
        }

        /// <summary>
        /// Hides the station from callers while systems are disabled, even if one exists.
        /// </summary>
        internal ExternalBatteryStation? ExteriorBatteryStation
        {
            get
            {
                if (!SystemsEnabled)
                    return null;
                return _batteryStation;
            }
        }

        /// <summary>
        /// On a listening server, the hit is also sent to clients as an ability event (critical or
        /// normal) before it plays locally.
        /// </summary>
        internal void PlayBatterySabotageFeedback(
            Vector3 sourcePosition, int hitCount, bool critical = false)
        {
            if (!SystemsEnabled)
                return;
            if (NetworkRole.IsListeningServer())
                BroadcastAbilityEvent(critical ? AbilityBatterySabotageHitCritical
                    : AbilityBatterySabotageHit);
            PlayBatterySabotageFeedbackLocal(sourcePosition, hitCount, critical);
        }

        internal void BroadcastBatteryAlarmStop()
        {
            if (NetworkRole.IsListeningServer())
                BroadcastAbilityEvent(AbilityBatteryAlarmStop);
        }

        /// <summary>
        /// The alarm restarts on every call, but the sound and visuals are limited to once per 0.2
        /// s. Volume is 0.65 + 0.08 × hits, with hits clamped to 1..6 and the result to 0.7..1: one
        /// hit gives 0.73, three give 0.89, five or more give 1.0. The monster clip plays at 90% of
        /// that.
        /// </summary>
        private void PlayBatterySabotageFeedbackLocal(
            Vector3 sourcePosition, int hitCount, bool critical = false)
        {
            if (!SystemsEnabled || _batteryBroken || !_shipPowerOnline)
                return;
            GetBatteryAudioStation().StartSabotageAlarm("monster-hit");

            if (Time.unscaledTime - _lastBatteryFeedbackAt < 0.2f)
                return;
            _lastBatteryFeedbackAt = Time.unscaledTime;

            EnsureBatteryAudioClips();
            int clampedHits = Mathf.Clamp(hitCount, 1, 6);
            float volume = Mathf.Clamp(0.65f + clampedHits * 0.08f, 0.7f, 1f);
            PlayShipAudibleOneShot(_batteryThudClip, volume);
            PlayShipAudibleOneShot(_batteryHitMonsterClip, volume * 0.9f);
            _batteryStation?.DuckWorkingLoop(1f);
            _batteryStation?.NotifyHitPresented();
            _batteryStation?.PlayLocalSaboteurSwing(sourcePosition);
            _batteryWarnings.Pulse(critical);
        }

        /// <summary>
        /// Starts an outage once; later calls do nothing until the battery is no longer marked
        /// broken. The outage state is set before the restore-item search, so the search sees the
        /// battery as broken. The station's broken visuals, the power-state broadcast and the
        /// failure event follow, and then local effects and the server completion coroutine start.
        /// </summary>
        internal void BreakBattery(string reason)
        {
            if (!SystemsEnabled || _batteryBroken)
                return;

            _batteryBroken = true;
            _restoreObjectiveActive = true;
            ClearBatteryRecoveryOutageState();
            NoteBatteryBreakForRepairRules();
            MarkPowerDisplayDirty();
            long restoreSearchStarted = Stopwatch.GetTimestamp();
            // These flags are on only for the duration of the restore-item search and are reset in
            // finally even if it throws. The scan count stays set for the report below.
            _restoreItemScanSharedForBreak = true;
            _restoreItemScanTakenForBreak = false;
            _restoreItemScansForBreak = 0;
            try
            {
                EnsureRestoreItemAvailabilityForEmergency();
            }
            finally
            {
                _restoreItemScanSharedForBreak = false;
                _restoreItemScanTakenForBreak = false;
            }
            // The report assumes the search left _outageItemScan filled in; it names spare battery
            // or apparatus as the chosen restore item.
            BatteryFailureStageBudget.Report(
                "ItemSearch",
                restoreSearchStarted,
                $"scans={_restoreItemScansForBreak}, items={_outageItemScan!.Length}, "
                + $"restoreItem="
                + (_restoreUsesSpareBattery ? "spare battery" : "apparatus"));

            long stationBreakStarted = Stopwatch.GetTimestamp();
            _batteryStation?.ShowBrokenState();
            BroadcastPowerState();
            BroadcastAbilityEvent(AbilityBatteryFailureSequence);
            StartBatteryFailureLocalEffects();
            // A completion coroutine from an earlier break is stopped so that only one runs at a
            // time.
            if (_batteryFailureServerCoroutine != null)
                StopCoroutine(_batteryFailureServerCoroutine);
            _batteryFailureServerCoroutine =
                StartCoroutine(CompleteBatteryBreakAfterSequence(reason));
            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems] Battery broken: " + reason);

            // With the battery broken there is nothing left to sabotage, so all enemy battery
            // targets are cleared and dead enemies removed.
            BatterySabotageDirector.ClearAllBatteryTargets(true);
            BatterySabotageDirector.CleanupDeadEnemies();
            BatteryFailureStageBudget.Report(
                "Break", stationBreakStarted, null);
        }
    }
}
