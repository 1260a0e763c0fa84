/*
 * Runs the host-side turret console setup as a staged job, and moves or re-levels the console when
 * the ship's default spot changes. BeginTurretConsoleStaging arms a run, and each
 * RunTurretConsoleStage call advances it by one stage: FindAndPrepare, then VanillaSpawnUnlockable
 * only when no console exists, then Configure. A failed check or a failed stage ends the run and
 * starts a five-second wait before Begin will arm another. Configure records the configured
 * console and, for a new hull, its default pose. FollowTurretConsoleDefault and
 * TryGetTurretConsoleFollowDefault read that saved pose back later. PrepareFuelCostModifier
 * readies refit state before a fuel quote.
 */
using System.Reflection;
using System.Collections.Generic;
using TelviVia.ShipSystems.Layout;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Turret;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using Random = UnityEngine.Random;
using GameNetcodeStuff;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Modules.ShipSystems;

namespace TelviVia.ShipSystems.Layout;

internal sealed partial class ShipSystemsController : MonoBehaviour
{
    /// <summary>
    /// Step names for slow-tick timing; the two arrays below are sized from this list and share its
    /// index order.
    /// </summary>
    private static readonly string[] SlowTickPerfStepNames = {
        "EnsureNetworkHandlers",
        "TrackShipPhaseReset",
        "ServerMaintenance",
        "IsShipWorldReady",
        "EnsureWorldSystems",
    };
    /// <summary>
    /// Running sum of milliseconds for each slow-tick step, at the same index as its name.
    /// </summary>
    private readonly double[] _slowTickPerfStepTotals = new double[SlowTickPerfStepNames.Length];
    /// <summary>
    /// Largest single measurement for each slow-tick step, at the same index as its name.
    /// </summary>
    private readonly double[] _slowTickPerfStepMaxima = new double[SlowTickPerfStepNames.Length];
    /// <summary>
    /// Starts negative, which Time.unscaledTime never is.
    /// </summary>
    private float _slowTickPerfWindowStartedAt = -1f;

    /// <summary>Every Update lane, in run order. Index 0 is the battery warning loops.</summary>
    private static readonly string[] TickPerfStepNames = { "BatteryWarnings", "RunSlowTick", "ServerTickFuelChute", "BatteryStation", "FuelChuteStage", "FuelMonitor" };
    /// <summary>
    /// One slot longer than the lane list: the six lanes get seven stamps.
    /// </summary>
    private readonly long[] _tickPerfStamps = new long[TickPerfStepNames.Length + 1];
    private string _reservedFuelRouteKey = string.Empty;

    /// <summary>
    /// Key fields start empty and the two index fields start at -1, which is not a valid index.
    /// </summary>
    private string _currentFuelConstellationKey = string.Empty;
    private int _pendingRouteFuelRouteIndex = -1;
    private int _pendingRouteFuelPreviousLevelIndex = -1;
    private string _pendingRouteFuelRouteKey = string.Empty;

    /// <summary>
    /// Starts true, so power counts as online until something sets it otherwise.
    /// </summary>
    private bool _shipPowerOnline = true;
    private readonly List<MeshRenderer> _shipScreenRenderers = new List<MeshRenderer>();
    private readonly List<Material[]> _shipScreenOriginalMaterials = new List<Material[]>();
    private readonly List<Material[]> _shipScreenBlackMaterials = new List<Material[]>();
    private MeshRenderer[] _monitorWallRenderers = System.Array.Empty<MeshRenderer>();

    /// <summary>
    /// The two objects here are created once with the controller and reused for its whole lifetime.
    /// </summary>
    private readonly BatteryFailureStageBudget _failureStages = new BatteryFailureStageBudget();
    private readonly BatteryWarningDisplay _batteryWarnings = new BatteryWarningDisplay();
    private int _fuelStageLastFrame = -1;
    /// <summary>
    /// Five slots, matching the five FuelChuteStage values and the five FuelChuteStageReceipts
    /// names.
    /// </summary>
    private readonly double[] _fuelStageMilliseconds = new double[5];
    /// <summary>
    /// Capacity 64 is reserved up front so the list does not grow for up to 64 ids.
    /// </summary>
    private readonly List<ulong> _batteryTargetIds = new List<ulong>(64);

    /// <summary>
    /// Float value per player id; a repeated id replaces the earlier entry rather than adding one.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<ulong, float> _lastPlayerBatteryHit = new System.Collections.Generic.Dictionary<ulong, float>();
    private int _batteryFurnitureStageLastFrame = -1;

    /// <summary>
    /// This field and the one below are separate instances of the same cooldown type, so each keeps
    /// its own timing.
    /// </summary>
    private readonly TelviVia.ShipSystems.Power.BatteryNoiseCooldown _batteryNoiseCooldown = new TelviVia.ShipSystems.Power.BatteryNoiseCooldown();

    private readonly TelviVia.ShipSystems.Power.BatteryNoiseCooldown _batteryVoiceSendCooldown = new TelviVia.ShipSystems.Power.BatteryNoiseCooldown();

    private readonly TelviVia.ShipSystems.Power.BatteryDoorNoiseWatch _batteryDoorNoiseWatch = new TelviVia.ShipSystems.Power.BatteryDoorNoiseWatch();

    private readonly TelviVia.ShipSystems.Power.BatteryNoiseSenderThrottle _batteryNoiseSenderThrottle = new TelviVia.ShipSystems.Power.BatteryNoiseSenderThrottle();
    /// <summary>
    /// Both lists reserve 64 entries up front.
    /// </summary>
    private readonly System.Collections.Generic.List<TelviVia.ShipSystems.Power.BatteryNoiseListener> _batteryNoiseListeners = new System.Collections.Generic.List<TelviVia.ShipSystems.Power.BatteryNoiseListener>(64);
    private readonly System.Collections.Generic.List<EnemyAI> _batteryNoiseEnemies = new System.Collections.Generic.List<EnemyAI>(64);
    /// <summary>
    /// Holds each distinct (id, flag, rejection) combination once, so adding the same triple again
    /// leaves the set unchanged.
    /// </summary>
    private readonly HashSet<(ulong, bool, BatteryRecoveryRejection)> _loggedRecoveryRejections = new HashSet<(ulong, bool, BatteryRecoveryRejection)>();
    /// <summary>
    /// Starts true.
    /// </summary>
    private bool _lastInShipPhase = true;
    private int _turretConsoleStageLastFrame = -1;

    /// <summary>
    /// Static, so it is shared across controller instances. It starts empty, and its expiry starts
    /// at negative infinity, earlier than any time value.
    /// </summary>
    private static GrabbableObject[] _outageItemScan = System.Array.Empty<GrabbableObject>();
    private static float _outageItemScanExpiresAt = float.NegativeInfinity;
    /// <summary>
    /// Listed in the same order as the FuelChuteStage values, so a stage's numeric value indexes
    /// its name here.
    /// </summary>
    private static readonly string[] FuelChuteStageReceipts = {
        "MITEZOShipSystems.FuelStage.PrefabReady",
        "MITEZOShipSystems.FuelStage.FindAndPrepare",
        "MITEZOShipSystems.FuelStage.VanillaSpawnUnlockable",
        "MITEZOShipSystems.FuelStage.Instantiate",
        "MITEZOShipSystems.FuelStage.ConfigurePlacement",
    };

    /// <summary>
    /// The same three steps as TurretConsoleStage, kept as a separate type.
    /// </summary>
    private enum BatteryFurnitureStage
    {
        FindAndPrepare = 0,
        VanillaSpawnUnlockable = 1,
        Configure = 2,
    }

    /// <summary>
    /// None is zero, the default value of the enum.
    /// </summary>
    internal enum BatteryRecoveryRejection
    {
        None = 0,
        NoOutage = 1,
        BatteryNotBroken = 2,
        UnknownSender = 3,
        SenderNotAlive = 4,
        NoRestoreItemInHand = 5,
        NoTechnicianUpgrade = 6,
        AlreadyRepairedThisOutage = 7,
        BatteryPositionUnavailable = 8,
        TooFarFromBattery = 9,
    }

    private enum CrewLossReason
    {
        AllPlayersDead = 0,
        CrewFired = 1,
    }

    private enum FuelChuteStage
    {
        PrefabReady = 0,
        FindAndPrepare = 1,
        VanillaSpawnUnlockable = 2,
        Instantiate = 3,
        ConfigurePlacement = 4,
    }

    internal enum RestoreApparatusState
    {
        Missing = 0,
        SceneUnloaded = 1,
        Deactivated = 2,
        NotGrabbable = 3,
        LeftOffShip = 4,
        Usable = 5,
    }

    /// <summary>
    /// Stored as a byte rather than the default int.
    /// </summary>
    internal enum SurgeGuardOutcome : byte
    {
        Killed = 0,
        CannotDie = 1,
        AlreadyDead = 2,
        NotSpawned = 3,
        Exempt = 4,
    }

    /// <summary>
    /// Run order of a console staging job; RunTurretConsoleStageStep moves _turretConsoleStageNext
    /// forward through these values.
    /// </summary>
    private enum TurretConsoleStage
    {
        FindAndPrepare = 0,
        VanillaSpawnUnlockable = 1,
        Configure = 2,
    }

    /// <summary>
    /// Acts only on the hull whose default was recorded at placement, while the ship is at rest,
    /// not leaving, not losing its furniture, and the console is not being placed locally.
    /// </summary>
    private void FollowTurretConsoleDefault(TurretConsole console)
    {
        StartOfRound? start = StartOfRound.Instance;
        Transform? ship = start != null ? start.elevatorTransform : null;
        AutoParentToShip parent = console.Parent;
        if (ship == null
            || parent == null
            || _turretConsoleDefaultShip != ship
            || start!.shipIsLeaving
            || start.suckingFurnitureOutOfShip
            || !ExternalBatteryStation.IsShipAtRest()
            || console.IsLocallyPlacing())
        {
            return;
        }

        // Passes the ship's current default frame, the last frame seen (updated by reference) and
        // the stored default frame, and stops when no new default needs resolving.
        if (!TurretConsolePlacement.ShouldResolveDefault(TurretConsoleFurnitureRegistry.ResolveDefaultFrame(ship, out bool _), ref _turretConsoleSeenFrame, _turretConsoleDefault.Frame))
        {
            return;
        }

        TurretConsoleDefaultPose fresh = TurretConsoleFurnitureRegistry.ResolveDefaultPose(ship, console.transform);
        // Yaw of the saved placement, found by turning the forward vector by the parent's rotation
        // offset.
        float placedYaw = TurretConsolePlacement.YawOf(Quaternion.Euler(parent.rotationOffset) * Vector3.forward);
        // Compares where the console sits with both the old default and the fresh one to choose
        // follow, adopt or neither.
        TurretConsoleDefaultFollow follow = TurretConsolePlacement.ResolveDefaultFollow(parent.positionOffset, placedYaw, _turretConsoleDefault.RootLocal, _turretConsoleDefault.RootYaw, fresh.RootLocal, fresh.RootYaw);
        // The stored default is replaced before any action and whatever the outcome, so the next
        // comparison uses the fresh pose.
        _turretConsoleDefault = fresh;
        // A console still at the old default is moved to the new one, and the method returns only
        // if the placement succeeded.
        if (follow == TurretConsoleDefaultFollow.Follow && TurretConsoleFurnitureRegistry.PlaceAtDefault(console, fresh))
        {
            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.TurretConsole] Turret console at the previous default follows the new one (" + fresh + ").");
            return;
        }

        // A console a player moved keeps its spot and only gets the new frame's unsnapped height.
        if (follow == TurretConsoleDefaultFollow.Adopt && TurretConsoleFurnitureRegistry.TryRelevelHeldConsole(console, fresh.Frame.UnsnappedLocal.y, out string relevelResult))
        {
            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.TurretConsole] Turret console a player placed is re-levelled for " + fresh.Frame.Layout + " (" + relevelResult + ").");
        }
    }

    /// <summary>
    /// Arms a staged run only after the retry wait and while the ship is present, at rest and not
    /// leaving. Host role is checked later, on each stage call.
    /// </summary>
    private void BeginTurretConsoleStaging()
    {
        StartOfRound? start = StartOfRound.Instance;
        if (Time.unscaledTime < _turretConsoleRetryAt
            || start == null
            || start.elevatorTransform == null
            || start.shipIsLeaving
            || !ExternalBatteryStation.IsShipAtRest())
        {
            return;
        }

        _turretConsoleStageActive = true;
        _turretConsoleStageNext = TurretConsoleStage.FindAndPrepare;
        // The hull is captured here so each stage can detect a hull swap through
        // TurretConsoleStagingAbortReason.
        _turretConsoleStageShip = start.elevatorTransform;
        _turretConsoleStageConsole = null;
    }

    private bool RunTurretConsoleStage()
    {
        // Recorded first, so the frame is noted even when this call aborts.
        _turretConsoleStageLastFrame = Time.frameCount;
        string? preAbort = TurretConsoleStagingAbortReason();
        if (preAbort != null)
        {
            AbortTurretConsoleStaging(preAbort);
            return false;
        }
        // Not at rest: the run stays armed at the same stage and is tried again on a later call,
        // which returns false now.
        if (!ExternalBatteryStation.IsShipAtRest())
        {
            return false;
        }

        TurretConsoleStage stage = _turretConsoleStageNext;
        long startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        string result;
        bool finished;
        string? abortReason;
        try
        {
            result = RunTurretConsoleStageStep(stage, out finished, out abortReason);
        }
        catch
        {
            // Clears the run so it does not stay armed, then lets the exception keep propagating.
            AbortTurretConsoleStaging("stage " + stage.ToString() + " threw");
            throw;
        }
        double elapsedMs = SlowTickElapsedMilliseconds(startedAt);
        // Slow stages are logged: for example, a 9.3 ms Configure step produces a warning, while
        // 7.9 ms does not.
        if (elapsedMs >= 8d)
        {
            ShipSystemsBootstrap.Log.LogWarning("[MITEZOShipSystems.Perf] TurretConsole.Stage." + stage + " frame=" + Time.frameCount + " took " + elapsedMs.ToString("0.00") + "ms (" + result + ").");
        }
        // An abort reason set by the step takes priority over the finished flag.
        if (abortReason != null)
        {
            AbortTurretConsoleStaging(abortReason);
        }
        else if (finished)
        {
            // Clearing the last reason means the next abort is logged even if its text repeats the
            // previous one.
            _turretConsoleLastStopReason = null;
            FinishTurretConsoleStaging();
            ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.TurretConsole] Turret console ready (" + result + ", unlockableId=" + TurretConsoleFurnitureRegistry.UnlockableId + ").");
        }
        // True means a stage step ran this call, including one that ended in an abort.
        return true;
    }

    /// <summary>
    /// The checks run in order and the first failing one gives the reason. For example, a client
    /// whose ship is also gone gets "no longer the host".
    /// </summary>
    private string? TurretConsoleStagingAbortReason()
    {
        if (!NetworkRole.IsListeningServer())
        {
            return "no longer the host";
        }

        StartOfRound? start = StartOfRound.Instance;
        if (start == null || start.elevatorTransform != _turretConsoleStageShip || !IsShipWorldReady())
        {
            return "ship world gone";
        }

        if (start.shipIsLeaving)
        {
            return "ship leaving";
        }

        if (!ShipTurretApi.IsUnlocked)
        {
            return "TURRET no longer installed";
        }

        if (start.suckingFurnitureOutOfShip)
        {
            return "furniture being sucked out of the ship";
        }

        return null;
    }

    /// <summary>
    /// Runs one console stage and returns its result. An ordinary refusal does
    /// not throw; it sets <paramref name="abortReason"/> instead.
    /// </summary>
    private string RunTurretConsoleStageStep(TurretConsoleStage stage, out bool finished, out string? abortReason)
    {
        finished = false;
        abortReason = null;
        switch (stage)
        {
            case TurretConsoleStage.FindAndPrepare:
                TurretConsoleFurnitureRegistry.EnsureRegistered();
                // An already spawned console skips the spawn stage and goes straight to Configure.
                if (TurretConsoleFurnitureRegistry.TryFindSpawnedConsole(out TurretConsole? existing))
                {
                    _turretConsoleStageConsole = existing;
                    _turretConsoleStageNext = TurretConsoleStage.Configure;
                    return "existing console";
                }
                if (TurretConsoleFurnitureRegistry.TryPrepareHostSpawn())
                {
                    _turretConsoleStageNext = TurretConsoleStage.VanillaSpawnUnlockable;
                    return "no console, vanilla spawn prepared";
                }
                // With no console and no spawn prepared, the step cannot go further, so it asks
                // for an abort.
                abortReason = "vanilla spawn unavailable";
                return "no console";

            case TurretConsoleStage.VanillaSpawnUnlockable:
                switch (TurretConsoleFurnitureRegistry.TrySpawnPreparedConsole(out TurretConsole? spawned))
                {
                    case TurretConsoleFurnitureRegistry.HostSpawnResult.Spawned:
                        _turretConsoleStageConsole = spawned;
                        _turretConsoleStageNext = TurretConsoleStage.Configure;
                        return "spawned";
                    // A console that showed up by other means is configured the same way as one
                    // spawned here.
                    case TurretConsoleFurnitureRegistry.HostSpawnResult.ConsoleAppeared:
                        _turretConsoleStageConsole = spawned;
                        _turretConsoleStageNext = TurretConsoleStage.Configure;
                        return "console appeared, not spawned";
                    default:
                        abortReason = "vanilla spawn failed";
                        return "spawn failed";
                }

            default: // TurretConsoleStage.Configure
                // Covers a console that was lost between the earlier stage and this one.
                if (_turretConsoleStageConsole == null)
                {
                    abortReason = "the staged console was destroyed";
                    return "console gone";
                }
                if (!TurretConsoleFurnitureRegistry.TryPlaceHostConsole(_turretConsoleStageConsole, out TurretConsoleDefaultPose placed, out string placeResult))
                {
                    abortReason = "placement unavailable: " + placeResult;
                    return "not placed";
                }
                _turretConsoleConfigured = _turretConsoleStageConsole;
                if (_turretConsoleDefaultShip != _turretConsoleStageShip)
                {
                    // A new hull, or our first placement: remember its default as
                    // the one to follow. On a repeat placement of the same hull the
                    // old default must stand, or a moved console loses its way.
                    _turretConsoleDefaultShip = _turretConsoleStageShip;
                    _turretConsoleDefault = placed;
                }
                finished = true;
                return placeResult;
        }
    }

    /// <summary>Stops a stage run and backs away before retrying the ship.</summary>
    private void AbortTurretConsoleStaging(string reason)
    {
        // A no-op when no run is armed, so repeated calls do not push the retry time further out.
        if (!_turretConsoleStageActive)
        {
            return;
        }
        // Taken for the log line before the run is cleared.
        TurretConsoleStage stage = _turretConsoleStageNext;
        FinishTurretConsoleStaging();
        // Five-second wait: an abort at unscaledTime 100 makes BeginTurretConsoleStaging refuse
        // until 105.
        _turretConsoleRetryAt = Time.unscaledTime + 5f;
        // The same reason twice in a row is logged only once; the retry wait is still applied.
        if (string.Equals(_turretConsoleLastStopReason, reason, System.StringComparison.Ordinal))
        {
            return;
        }
        _turretConsoleLastStopReason = reason;
        ShipSystemsBootstrap.Log.LogInfo("[MITEZOShipSystems.TurretConsole] Staged turret console ensure stopped at " + stage + ": " + reason + ".");
    }

    /// <summary>
    /// Leaves _turretConsoleStageNext alone; BeginTurretConsoleStaging resets it at the next start.
    /// </summary>
    private void FinishTurretConsoleStaging()
    {
        _turretConsoleStageActive = false;
        _turretConsoleStageShip = null;
        _turretConsoleStageConsole = null;
    }

    /// <summary>Whether the ship world is ready and the ship is at rest.</summary>
    internal static bool IsTurretConsoleShipReady()
    {
        return IsShipWorldReady() && ExternalBatteryStation.IsShipAtRest();
    }

    /// <summary>Whether <paramref name="console"/> is the configured console and the hull it defaults to is still the one we stand in, handing back the pose it defaults to. See <see cref="TurretConsoleDefaultPose"/>.</summary>
    internal static bool TryGetTurretConsoleFollowDefault(TurretConsole console, out Vector3 root, out float yaw)
    {
        // Eligible only for the exact configured console instance and only while the current
        // elevator is the hull whose default was saved. Otherwise the outputs are zero.
        ShipSystemsController? controller = Instance;
        StartOfRound? start = StartOfRound.Instance;
        bool eligible = controller != null
                     && start != null
                     && console != null
                     && ReferenceEquals(console, controller._turretConsoleConfigured)
                     && controller._turretConsoleDefaultShip != null
                     && controller._turretConsoleDefaultShip == start.elevatorTransform;
        root = eligible ? controller!._turretConsoleDefault.RootLocal : Vector3.zero;
        yaw = eligible ? controller!._turretConsoleDefault.RootYaw : 0f;
        return eligible;
    }

    /// <summary>
    /// Clients drop the remembered controller. The host refreshes terminal upgrade state once for
    /// each controller instance, so a new instance refreshes again. The quote preparation runs in
    /// both roles.
    /// </summary>
    private void PrepareFuelCostModifier()
    {
        bool host = NetworkRole.IsListeningServer();
        if (!host)
        {
            _preparedFuelRefits = null;
        }

        ShipCommandController? controller = ShipCommandController.Instance;
        if (host && controller != null && !ReferenceEquals(_preparedFuelRefits, controller))
        {
            _preparedFuelRefits = controller;
            controller.RefreshUpgradeStateForTerminal();
        }

        Upgrades.FuelEfficiency.FuelEfficiencyEffect.PrepareForQuote(this);
    }
}
