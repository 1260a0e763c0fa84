/*
 * Routes damage against the exterior ship battery and places the battery's furniture anchor. On
 * the server a hit is checked by ApplyPlayerBatteryHit before the clamped force goes to the
 * battery station. A client only forwards its own local player's hit as a 17-byte message, and
 * OnReceiveBatteryDamage resolves the sender back to a player before running the same checks. Hit
 * and sabotage feedback is played locally and mirrored to the other peers. On the host,
 * EnsureBatteryFurniture arms a small staged state machine that TickBatteryFurnitureStaging
 * advances at most one stage per frame (find or prepare, vanilla spawn, adopt); a failure sets a
 * five-second retry, while clients simply adopt an anchor that has already spawned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems.Layout;

internal sealed partial class ShipSystemsController : MonoBehaviour
{
    private const string MsgBatteryDamage = "MITEZOShipSystems.BatteryDamage.v1";
    private const string MsgBatteryDamageFeedback = "MITEZOShipSystems.BatteryDamageFeedback.v1";
    /// <summary>
    /// Cooldown set by AbortBatteryFurnitureStaging; EnsureBatteryFurniture will not re-arm staging
    /// until unscaled time passes this point.
    /// </summary>
    private const float BatteryFurnitureRetrySeconds = 5f;
    private bool _batteryFurnitureStageActive;
    private ShipSystemsController.BatteryFurnitureStage _batteryFurnitureStageNext;
    private UnityEngine.Transform _batteryFurnitureStageShip;
    /// <summary>
    /// Whether the ship was already leaving when staging began, so only a departure that starts
    /// mid-staging aborts it.
    /// </summary>
    private bool _batteryFurnitureStageShipWasLeaving;
    private TelviVia.ShipSystems.Power.BatteryFurnitureAnchor _batteryFurnitureStageAnchor;
    private float _batteryFurnitureRetryAt;
    /// <summary>
    /// Last logged stop reason; a repeat of the same reason is not logged again, and a successful
    /// finish clears it.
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
    private const string ObjectiveChimeClipFile = "Mainframe/Hack_Success.wav";
    private const string MsgPowerState = "MITEZOShipSystems.PowerState";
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
    private const int AbilityBatteryBroken = 3;
    private const int AbilityBatteryFailureSequence = 4;
    private const int AbilityBatterySabotageHit = 5;
    private const int AbilityBatteryRestored = 6;
    private const int AbilityBatteryCritical = 7;
    private const int AbilityBatteryRestoredSpare = 8;
    private const int AbilityBatterySabotageHitCritical = 10;
    private const int AbilityBatteryAlarmStop = 11;

    private ZENRIRIXCore.Modules.Net.NamedMessageRegistration _networkHandlers;
    private float _nextStateBroadcastAt;
    private float _nextWorldProbeAt;
    private float _nextSlowTickAt;
    private bool _shipWorldReady;
    private double _slowTickPerfTotalMilliseconds;
    private int _slowTickPerfCalls;
    private double _slowTickPerfMaxPassMilliseconds;
    private float _nextSlowTickPerfReportAt = SlowTickPerfReportIntervalSeconds;
    private float _nextTickPerfReportAt = TickPerfReportIntervalSeconds;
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
    private Coroutine _criticalHitFlickerCoroutine;
    private AudioClip _objectiveChimeClip;
    private bool _objectiveChimeRequested;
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
    private bool _monitorWallCensusPending;
    private ExternalBatteryStation _batteryStation;
    private FuelChuteController _fuelChute;
    private bool _fuelChuteOpen;
    private float _fuelChuteIdleCloseAt;
    private float _replicatedFuelCapacity;
    private bool _systemsActive;
    internal const string NoShipPowerTip = "No ship power";
    private string _leverHoverTipBeforeLockout;
    private const int FuelChuteStageCount = 5;
    private bool _fuelStageActive;
    private ShipSystemsController.FuelChuteStage _fuelStageNext;
    private UnityEngine.Transform _fuelStageShip;
    private bool _fuelStageShipWasLeaving;
    private UnityEngine.GameObject _fuelStageRoot;
    private TelviVia.ShipSystems.Fuel.FuelChuteController _fuelStageController;
    private bool _fuelStageOwnsFactoryChute;
    private double _fuelStageTotalMilliseconds;
    private double _fuelStageLargestFrameMilliseconds;
    private int _fuelStageFrames;
    private const string MsgFuelState = "MITEZOShipSystems.FuelState.v2";
    private const string MsgStateRequest = "MITEZOShipSystems.StateRequest.v1";
    private bool _systemsEnabled;
    private bool _fuelSystemEnabled;
    private bool _fuelOnlyTravel;
    private Unity.Netcode.CustomMessagingManager _fuelStateMessaging;
    private const string MsgBatteryTargets = "MITEZOShipSystems.BatteryTargets";
    private const string MsgBatteryTargetRequest = "MITEZOShipSystems.BatteryTargetRequest";
    private const int MaxReplicatedBatteryTargets = 64;
    private System.Nullable<int> _sentBatteryTargetVersion;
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
    private ShipSystemsController.TurretConsoleStage _turretConsoleStageNext;
    private UnityEngine.Transform _turretConsoleStageShip;
    private TelviVia.ShipSystems.Turret.TurretConsole _turretConsoleStageConsole;
    private TelviVia.ShipSystems.Turret.TurretConsole _turretConsoleConfigured;
    private float _turretConsoleNextProbeAt;
    private float _turretConsoleRetryAt;
    private string _turretConsoleLastStopReason;
    private Transform _turretConsoleDefaultShip;
    private TurretConsoleDefaultPose _turretConsoleDefault;
    private TurretConsoleDefaultFrame _turretConsoleSeenFrame;
    internal TelviVia.ShipSystems.Upgrades.FuelEfficiency.IFuelCostModifier FuelCostModifier;
    private ShipCommandController _preparedFuelRefits;

    /// <summary>
    /// Returns false for disabled systems, no station or a non-positive force. On the server the
    /// hit is checked and applied at once and the result is returned; on a client the result only
    /// means the request was sent.
    /// </summary>
    internal bool RequestBatteryDamage(int force, Vector3 origin, PlayerControllerB player, bool shotgun)
    {
        if (!SystemsEnabled || _batteryStation == null || force <= 0)
        {
            return false;
        }

        if (IsServerRuntime())
        {
            return ApplyPlayerBatteryHit(force, origin, player, shotgun);
        }

        // The server works out the player from the message sender, so a client forwards only hits
        // made by its own local player.
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController)
        {
            return false;
        }

        // The payload is int (4) + Vector3 (12) + bool (1) = 17 bytes, the exact size the server
        // checks with TryBeginRead; 32 leaves headroom.
        using (var writer = new FastBufferWriter(32, Allocator.Temp))
        {
            writer.WriteValueSafe(force);
            writer.WriteValueSafe(origin);
            writer.WriteValueSafe(shotgun);
            SendToServer(MsgBatteryDamage, writer);
        }

        return true;
    }

    /// <summary>
    /// Server-side gate for every battery hit. A player hit must come from a living, controlled
    /// player, within 2 m of their camera, with a held shotgun if flagged, outside the per-client
    /// throttle and within reach of the station.
    /// </summary>
    private bool ApplyPlayerBatteryHit(int force, Vector3 origin, PlayerControllerB player, bool shotgun)
    {
        if (!SystemsEnabled || _batteryStation == null)
        {
            return false;
        }

        if (player != null)
        {
            if (player.isPlayerDead || !player.isPlayerControlled)
            {
                return false;
            }

            // The claimed origin has to lie near the player's own view point; an origin 3 m from
            // the camera is refused.
            if (Vector3.Distance(origin, player.gameplayCamera.transform.position) > 2f)
            {
                return false;
            }

            // The shotgun flag only counts when the server sees a ShotgunItem in the player's
            // hand, since it raises the reach to 15 m.
            if (shotgun && !(player.currentlyHeldObjectServer is ShotgunItem))
            {
                return false;
            }

            ulong clientId = player.actualClientId;
            // Per-client throttle of 0.1 s on unscaled time: hits at 4.00 s and 4.05 s from the
            // same client keep only the first.
            if (_lastPlayerBatteryHit.TryGetValue(clientId, out float lastHitAt) && Time.unscaledTime - lastHitAt < 0.1f)
            {
                return false;
            }

            // Reach is 15 m for gunfire and 3.5 m for a direct hit.
            if (!_batteryStation.CanHitFrom(origin, shotgun ? 15f : 3.5f, false))
            {
                return false;
            }

            // The timestamp is stored only after every check passes, so refused attempts do not
            // restart the throttle.
            _lastPlayerBatteryHit[clientId] = Time.unscaledTime;
        }
        else if (!_batteryStation.CanHitFrom(origin, 15f, false))
        {
            // A hit with no player skips the per-player checks and the throttle and is only tested
            // against the 15 m reach.
            return false;
        }

        // Force is clamped to 1..5 for gunfire and 1..10 otherwise, so a direct hit of 14 lands as
        // 10 and a gunfire hit of 8 lands as 5.
        return _batteryStation.ApplyDamage(Mathf.Clamp(force, 1, shotgun ? 5 : 10), shotgun ? "gunfire" : "direct hit", false, null);
    }

    /// <summary>
    /// Server handler for client hit requests; nothing is applied when no player in
    /// allPlayerScripts has the sender's client id.
    /// </summary>
    private void OnReceiveBatteryDamage(ulong sender, FastBufferReader reader)
    {
        if (!IsServer() || !SystemsEnabled)
        {
            return;
        }

        // Messages shorter than the 17-byte payload are dropped before any value is read.
        if (!reader.TryBeginRead(17))
        {
            return;
        }

        reader.ReadValueSafe(out int force);
        reader.ReadValueSafe(out Vector3 origin);
        reader.ReadValueSafe(out bool shotgun);

        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return;
        }

        foreach (PlayerControllerB player in players)
        {
            // The first player whose actualClientId matches the sender is used, and the loop stops
            // there.
            if (player != null && player.actualClientId == sender)
            {
                ApplyPlayerBatteryHit(force, origin, player, shotgun);
                return;
            }
        }
    }

    /// <summary>
    /// Accepts a shot only when the damage point is within 15 m, within 15 degrees of the aim
    /// direction and hittable from the origin.
    /// </summary>
    internal void HitBatteryWithShotgun(Vector3 origin, Vector3 forward, PlayerControllerB player)
    {
        if (!SystemsEnabled || _batteryStation == null || !_batteryStation.DamageAvailable)
        {
            return;
        }

        Vector3 damagePoint = _batteryStation.DamagePoint(origin);
        float distance = Vector3.Distance(origin, damagePoint);
        if (distance > 15f || Vector3.Angle(forward, damagePoint - origin) > 15f || !_batteryStation.CanHitFrom(origin, 15f, false))
        {
            return;
        }

        // Force falls off with distance: under 3.7 m gives 5, under 6 m gives 3, otherwise 2; a
        // shot from 5 m sends force 3.
        RequestBatteryDamage(distance < 3.7f ? 5 : distance < 6f ? 3 : 2, origin, player, true);
    }

    /// <summary>
    /// Explosion damage goes straight to the station without the player checks or the server
    /// routing used for shots and hits.
    /// </summary>
    internal void HitBatteryWithExplosion(Vector3 origin, float killRange, float damageRange, int damage)
    {
        if (!SystemsEnabled || _batteryStation == null)
        {
            return;
        }

        _batteryStation.HitFromExplosion(origin, killRange, damageRange, damage);
    }

    /// <summary>
    /// Plays the hit feedback here and sends it to all peers; receivers ignore the message on the
    /// server, so the host does not play it twice.
    /// </summary>
    internal void PlayBatteryDamageFeedback(bool critical)
    {
        PlayBatteryDamageFeedbackLocal(critical);
        using (var writer = new FastBufferWriter(1, Allocator.Temp))
        {
            writer.WriteValueSafe(critical);
            SendToAll(MsgBatteryDamageFeedback, writer);
        }
    }

    private void OnReceiveBatteryDamageFeedback(ulong sender, FastBufferReader reader)
    {
        // Only clients react, and only to messages that came from the server and carry the
        // one-byte critical flag.
        if (IsServer() || !SystemsEnabled || !IsServerMessage(sender) || !reader.TryBeginRead(1))
        {
            return;
        }

        reader.ReadValueSafe(out bool critical);
        PlayBatteryDamageFeedbackLocal(critical);
    }

    /// <summary>
    /// Nothing plays once the battery is broken. Clips are ensured before the thud is played, and
    /// the working loop is ducked for one second.
    /// </summary>
    private void PlayBatteryDamageFeedbackLocal(bool critical)
    {
        if (_batteryBroken)
        {
            return;
        }

        GetBatteryAudioStation().StartSabotageAlarm("damage-hit");
        EnsureBatteryAudioClips();
        PlayShipAudibleOneShot(_batteryThudClip, 0.8f);
        _batteryStation?.DuckWorkingLoop(1f);
        if (_batteryStation != null)
        {
            _batteryStation.NotifyHitPresented();
        }

        _batteryWarnings.Pulse(critical);
    }

    /// <summary>
    /// Returns early while staging runs, before the station is ready, or once an anchor is
    /// attached. A connected client never spawns an anchor and only adopts one that already exists.
    /// The host, once past the retry time, only arms staging here; the actual work runs in later
    /// frames.
    /// </summary>
    private void EnsureBatteryFurniture()
    {
        if (_batteryFurnitureStageActive || _batteryStation == null || !_batteryStation.IsFurnitureReady || _batteryStation.HasFurnitureAnchor)
        {
            return;
        }

        StartOfRound ship = StartOfRound.Instance;
        if (ship == null || ship.elevatorTransform == null)
        {
            return;
        }

        NetworkManager networkManager = NetworkManager.Singleton;
        // A listening non-server peer is a client here, and clients skip the retry cooldown and
        // the staging path.
        if (networkManager != null && networkManager.IsListening && !networkManager.IsServer)
        {
            BatteryFurnitureRegistry.EnsureRegistered();
            if (BatteryFurnitureRegistry.TryFindSpawnedAnchor(out BatteryFurnitureAnchor spawnedAnchor))
            {
                _batteryStation.AdoptFurnitureAnchor(spawnedAnchor);
            }

            return;
        }

        if (Time.unscaledTime < _batteryFurnitureRetryAt)
        {
            return;
        }

        _batteryFurnitureStageActive = true;
        _batteryFurnitureStageNext = BatteryFurnitureStage.FindAndPrepare;
        _batteryFurnitureStageShip = ship.elevatorTransform;
        // The elevator transform captured here is compared each stage; if it changes, the ship
        // world is treated as gone.
        _batteryFurnitureStageShipWasLeaving = ship.shipIsLeaving;
        _batteryFurnitureStageAnchor = null;
    }

    /// <summary>
    /// Runs at most one stage per frame and yields when other first-time world work has already
    /// claimed this frame; it then claims the frame itself.
    /// </summary>
    private void TickBatteryFurnitureStaging()
    {
        if (!_batteryFurnitureStageActive || _firstTimeWorldWorkThisFrame || _batteryFurnitureStageLastFrame == Time.frameCount)
        {
            return;
        }

        RunBatteryFurnitureStage();
        _firstTimeWorldWorkThisFrame = true;
    }

    private void RunBatteryFurnitureStage()
    {
        // The frame is recorded before the abort checks, so a stopped run still counts as this
        // frame's attempt.
        _batteryFurnitureStageLastFrame = Time.frameCount;
        string stopReason = BatteryFurnitureStagingAbortReason();
        if (stopReason != null)
        {
            AbortBatteryFurnitureStaging(stopReason);
            return;
        }

        BatteryFurnitureStage stage = _batteryFurnitureStageNext;
        // Each stage is timed; one that takes 8 ms or more is logged as a perf warning with its
        // detail text.
        long startedAt = Stopwatch.GetTimestamp();
        string detail;
        bool finished;
        string abortReason;
        try
        {
            detail = RunBatteryFurnitureStageStep(stage, out finished, out abortReason);
        }
        catch
        {
            // A throwing stage ends staging first so it does not throw again every frame, then the
            // exception is rethrown.
            AbortBatteryFurnitureStaging("stage " + stage + " threw");
            throw;
        }

        double elapsedMilliseconds = SlowTickElapsedMilliseconds(startedAt);
        if (elapsedMilliseconds >= 8d)
        {
            ShipSystemsBootstrap.Log.LogWarning(string.Format("[MITEZOShipSystems.Perf] Battery.FurnitureStage.{0} frame={1} took {2:0.00}ms ({3}).", stage, Time.frameCount, elapsedMilliseconds, detail));
        }

        if (abortReason != null)
        {
            AbortBatteryFurnitureStaging(abortReason);
            return;
        }

        if (finished)
        {
            // Clearing the last stop reason lets a later failure with the same reason be logged
            // again.
            _batteryFurnitureLastStopReason = null;
            FinishBatteryFurnitureStaging();
            ShipSystemsBootstrap.Log.LogInfo(string.Format("[MITEZOShipSystems.BatteryPlacement] Exterior battery furniture ready ({0}, unlockableId={1}).", detail, BatteryFurnitureRegistry.UnlockableId));
        }
    }

    /// <summary>
    /// Returns the first reason to stop, or null to continue. Any one of these ends staging:
    /// systems off, lost host role, a changed or unready ship world, a new departure, or a station
    /// that is no longer ready.
    /// </summary>
    private string BatteryFurnitureStagingAbortReason()
    {
        if (!SystemsEnabled)
        {
            return "ship systems disabled";
        }

        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager != null && networkManager.IsListening && !networkManager.IsServer)
        {
            return "no longer the host";
        }

        StartOfRound ship = StartOfRound.Instance;
        if (ship == null || ship.elevatorTransform != _batteryFurnitureStageShip || !IsShipWorldReady())
        {
            return "ship world gone";
        }

        if (ship.shipIsLeaving && !_batteryFurnitureStageShipWasLeaving)
        {
            return "ship leaving";
        }

        if (_batteryStation == null || !_batteryStation.IsFurnitureReady)
        {
            return "battery station gone";
        }

        return null;
    }

    /// <summary>
    /// Runs exactly one stage and sets the next one. finished is true only after adoption, and a
    /// non-null abortReason makes the caller stop and schedule a retry. The returned text is used
    /// only in logs.
    /// </summary>
    private string RunBatteryFurnitureStageStep(BatteryFurnitureStage stage, out bool finished, out string abortReason)
    {
        finished = false;
        abortReason = null;
        switch (stage)
        {
            case BatteryFurnitureStage.FindAndPrepare:
            {
                BatteryFurnitureRegistry.EnsureRegistered();
                // An anchor that is already spawned skips the spawn and goes straight to adoption
                // on the next frame.
                if (BatteryFurnitureRegistry.TryFindSpawnedAnchor(out BatteryFurnitureAnchor existingAnchor))
                {
                    _batteryFurnitureStageAnchor = existingAnchor;
                    _batteryFurnitureStageNext = BatteryFurnitureStage.Configure;
                    return "existing anchor";
                }

                // Preparing and spawning happen on separate frames to spread the cost; the spawn
                // itself runs in the next stage.
                if (BatteryFurnitureRegistry.TryPrepareHostSpawn())
                {
                    _batteryFurnitureStageNext = BatteryFurnitureStage.VanillaSpawnUnlockable;
                    return "no anchor, vanilla spawn prepared";
                }

                abortReason = "vanilla spawn unavailable; the battery keeps its default mount";
                return "no anchor";
            }
            case BatteryFurnitureStage.VanillaSpawnUnlockable:
            {
                switch (BatteryFurnitureRegistry.TrySpawnPreparedAnchor(out BatteryFurnitureAnchor spawnedAnchor))
                {
                    case BatteryFurnitureRegistry.HostSpawnResult.Spawned:
                        _batteryFurnitureStageAnchor = spawnedAnchor;
                        _batteryFurnitureStageNext = BatteryFurnitureStage.Configure;
                        return "spawned";
                    // An anchor that shows up without this spawn is adopted the same way as one
                    // spawned here.
                    case BatteryFurnitureRegistry.HostSpawnResult.AnchorAppeared:
                        _batteryFurnitureStageAnchor = spawnedAnchor;
                        _batteryFurnitureStageNext = BatteryFurnitureStage.Configure;
                        return "anchor appeared, not spawned";
                    default:
                        abortReason = "vanilla spawn failed; the battery keeps its default mount";
                        return "spawn failed";
                }
            }
            default:
                // The anchor can vanish between frames, so its presence is checked again before
                // adoption.
                if (_batteryFurnitureStageAnchor == null)
                {
                    abortReason = "the staged anchor was destroyed";
                    return "anchor gone";
                }

                _batteryStation.AdoptFurnitureAnchor(_batteryFurnitureStageAnchor);
                finished = true;
                return "adopted";
        }
    }

    /// <summary>
    /// No-op when staging is not active. Each abort sets a 5 s retry. A reason such as "vanilla
    /// spawn unavailable" that repeats every retry is logged once until a different reason or a
    /// success.
    /// </summary>
    private void AbortBatteryFurnitureStaging(string reason)
    {
        if (!_batteryFurnitureStageActive)
        {
            return;
        }

        BatteryFurnitureStage stage = _batteryFurnitureStageNext;
        FinishBatteryFurnitureStaging();
        _batteryFurnitureRetryAt = Time.unscaledTime + BatteryFurnitureRetrySeconds;
        if (string.Equals(_batteryFurnitureLastStopReason, reason, StringComparison.Ordinal))
        {
            return;
        }

        _batteryFurnitureLastStopReason = reason;
        ShipSystemsBootstrap.Log.LogInfo(string.Format("[MITEZOShipSystems.BatteryPlacement] Staged exterior battery furniture ensure stopped at {0}: {1}.", stage, reason));
    }

    private void FinishBatteryFurnitureStaging()
    {
        _batteryFurnitureStageActive = false;
        _batteryFurnitureStageShip = null;
        _batteryFurnitureStageAnchor = null;
    }

    /// <summary>
    /// Parks every enabled anchor (disableObject) while systems are off or the station is not
    /// ready; disableObject is written only when it changes. Handle colliders are enabled only when
    /// not parked, furniture is not being pulled out of the ship, and the local player is not
    /// placing that anchor.
    /// </summary>
    private void SyncBatteryFurnitureParking()
    {
        IReadOnlyList<BatteryFurnitureAnchor> anchors = BatteryFurnitureAnchor.EnabledAnchors;
        if (anchors.Count == 0)
        {
            return;
        }

        bool parked = !SystemsEnabled || _batteryStation == null || !_batteryStation.IsFurnitureReady;
        StartOfRound ship = StartOfRound.Instance;
        bool handlesUsable = !parked && ship != null && !ship.suckingFurnitureOutOfShip;
        for (int i = 0; i < anchors.Count; i++)
        {
            BatteryFurnitureAnchor anchor = anchors[i];
            AutoParentToShip parent = anchor != null ? anchor.Parent : null;
            if (parent == null)
            {
                continue;
            }

            if (parent.disableObject != parked)
            {
                parent.disableObject = parked;
            }

            if (handlesUsable && !IsLocallyPlacing(anchor))
            {
                anchor.EnableHandleColliders();
            }
        }
    }

    /// <summary>
    /// True when the local build mode is active and its placing object is this anchor's placeable.
    /// </summary>
    private static bool IsLocallyPlacing(BatteryFurnitureAnchor anchor)
    {
        ShipBuildModeManager buildMode = ShipBuildModeManager.Instance;
        return buildMode != null && buildMode.InBuildMode && ShipFurnitureUnlockable.GetPlacingObject(buildMode) == anchor.Placeable;
    }

    internal bool IsSabotageEligible()
    {
        return SystemsEnabled;
    }

    /// <summary>
    /// Sabotage needs the ship landed on a moon, systems enabled, an unbroken battery and ship
    /// power online.
    /// </summary>
    internal bool IsBatterySabotageAvailable()
    {
        return IsLandedOnMoon() && IsSabotageEligible() && !_batteryBroken && _shipPowerOnline;
    }

    internal bool TryGetBatterySocketPosition(out Vector3 position)
    {
        // position is zeroed first, so a false result always leaves it at Vector3.zero.
        position = Vector3.zero;
        return SystemsEnabled && _batteryStation != null && _batteryStation.TryGetSocketWorldPosition(out position);
    }

    internal bool IsBatterySabotageSearchPending => SystemsEnabled && _batteryStation != null && _batteryStation.IsSabotageSearchPending;

    internal bool TryGetBatterySabotagePosition(out Vector3 position)
    {
        // position is zeroed first, so a false result always leaves it at Vector3.zero.
        position = Vector3.zero;
        return SystemsEnabled && _batteryStation != null && _batteryStation.TryGetSabotageWorldPosition(out position);
    }

    /// <summary>
    /// Null while systems are disabled, even if a station object exists.
    /// </summary>
    internal ExternalBatteryStation ExteriorBatteryStation => SystemsEnabled ? _batteryStation : null;

    internal void StartBatteryDebugPlacement(string layoutName)
    {
        EnsureBatteryStationForDebug()?.StartDebugPlacement(layoutName);
    }

    internal void ShowBatteryDebugPreview()
    {
        EnsureBatteryStationForDebug()?.ShowDebugPreview();
    }

    internal void ClearBatteryDebugPreview()
    {
        EnsureBatteryStationForDebug()?.ClearDebugPreview();
    }

    internal string GetBatteryDebugStatus()
    {
        ExternalBatteryStation station = EnsureBatteryStationForDebug();
        if (station == null)
        {
            return "battery station unavailable";
        }

        return station.GetDebugStatus();
    }

    internal void RotateBatteryDebugPlacement(float xDegrees, float yDegrees, float zDegrees)
    {
        EnsureBatteryStationForDebug()?.RotateDebugPlacement(xDegrees, yDegrees, zDegrees);
    }

    internal void SetBatteryDebugPlacementScale(float uniformScale)
    {
        EnsureBatteryStationForDebug()?.SetDebugPlacementScale(uniformScale);
    }

    /// <summary>
    /// Shared by the debug placement commands: creates the station on demand when systems are
    /// enabled, runs EnsureNow, and returns null when systems are off.
    /// </summary>
    private ExternalBatteryStation EnsureBatteryStationForDebug()
    {
        if (!SystemsEnabled)
        {
            return null;
        }

        if (_batteryStation == null)
        {
            _batteryStation = new ExternalBatteryStation(this);
        }

        _batteryStation.EnsureNow();
        return _batteryStation;
    }

    /// <summary>
    /// The server broadcasts the hit as an ability event, critical or not, and every caller then
    /// plays the local feedback.
    /// </summary>
    internal void PlayBatterySabotageFeedback(Vector3 sourcePosition, int hitCount, bool critical = false)
    {
        if (!SystemsEnabled)
        {
            return;
        }

        if (IsServer())
        {
            BroadcastAbilityEvent(critical ? AbilityBatterySabotageHitCritical : AbilityBatterySabotageHit);
        }

        PlayBatterySabotageFeedbackLocal(sourcePosition, hitCount, critical);
    }

    /// <summary>
    /// Only the server broadcasts the alarm stop; on a client the call does nothing.
    /// </summary>
    internal void BroadcastBatteryAlarmStop()
    {
        if (IsServer())
        {
            BroadcastAbilityEvent(AbilityBatteryAlarmStop);
        }
    }

    /// <summary>
    /// The sabotage alarm is started before the 0.2 s throttle, so it is still refreshed by hits
    /// that the throttle silences.
    /// </summary>
    private void PlayBatterySabotageFeedbackLocal(Vector3 sourcePosition, int hitCount, bool critical = false)
    {
        if (!SystemsEnabled || _batteryBroken || !_shipPowerOnline)
        {
            return;
        }

        GetBatteryAudioStation().StartSabotageAlarm("monster-hit");
        if (Time.unscaledTime - _lastBatteryFeedbackAt < 0.2f)
        {
            return;
        }

        _lastBatteryFeedbackAt = Time.unscaledTime;
        EnsureBatteryAudioClips();
        // Hits are clamped to 1..6, and volume is 0.65 + 0.08 per hit, clamped to 0.7..1: 1 hit
        // gives 0.73, 3 give 0.89, and 5 give 1.05, capped at 1. The monster clip plays at 90% of
        // that.
        int hits = Mathf.Clamp(hitCount, 1, 6);
        float volume = Mathf.Clamp(0.65f + hits * 0.08f, 0.7f, 1f);
        PlayShipAudibleOneShot(_batteryThudClip, volume);
        PlayShipAudibleOneShot(_batteryHitMonsterClip, volume * 0.9f);
        _batteryStation?.DuckWorkingLoop(1f);
        if (_batteryStation != null)
        {
            _batteryStation.NotifyHitPresented();
        }

        _batteryStation?.PlayLocalSaboteurSwing(sourcePosition);
        _batteryWarnings.Pulse(critical);
    }
}
