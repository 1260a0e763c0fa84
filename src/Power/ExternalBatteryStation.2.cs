/*
 * Builds, places and runs the exterior ship battery: a station object is assembled in staged steps
 * under the ship's elevator transform, posed on a hull mount for the active ship layout (or at a
 * dev-profile pose or a player-placed furniture pose), and then driven each frame by Tick. While
 * building, Tick advances one build step per frame; once built it runs, in fixed order, placement,
 * the sabotage-stand search, the restore socket prompt, server-side sabotage and damage,
 * broken-state visuals, and audio and sparks. The socket and stand world positions computed by
 * UpdateWorldPositions feed damage reach, drop landing, enemy detection and alarm logic. Destroy
 * tears down every scene object and resets the build plan, so a later Ensure can rebuild on the
 * current ship.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Core;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.ShipSystems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Instance fields hold one station's scene objects, timers and tracking lists; static fields
    /// cache shaders, particle sources, reflection lookups and the dev placement profile, and these
    /// are shared by every instance for the life of the process.
    /// </summary>
    internal sealed class ExternalBatteryStation
    {
        /// <summary>
        /// Base volume of the working hum; while ducked, TickBatteryLoops drops it to 30% of this
        /// value, 0.024.
        /// </summary>
        private const float WorkingLoopBaseVolume = 0.08f;
        private const float BrokenLoopVolume = 0.08f;

        /// <summary>
        /// Applied once, when PrepareAlarmAudio creates the alarm source; nothing here changes it
        /// afterwards.
        /// </summary>
        private const float SabotageAlarmVolume = 0.9f;

        // The alarm ends this long after the last hit on the server; a client has no
        // attack tracking and only ends it after the much longer backstop.
        private const float SabotageAlarmQuietSeconds = 5f;
        private const float ClientAlarmBackstopSeconds = 30f;

        /// <summary>
        /// Created lazily by PrepareAlarmAudio as a looping 3D source under the root;
        /// DisposeBatteryAudio drops the reference and the object goes away with the root.
        /// </summary>
        private UnityEngine.AudioSource _sabotageAlarmSource;
        /// <summary>
        /// Requested means a caller wants the alarm; started means the clip is actually playing.
        /// They differ while the alarm clip has not loaded yet or the root is inactive, and
        /// TickSabotageAlarm closes that gap once both are available.
        /// </summary>
        private bool _sabotageAlarmRequested;
        private bool _sabotageAlarmStarted;

        // Set by a break: the alarm stays silent until the battery audio is reset.
        private bool _sabotageAlarmBlocked;
        /// <summary>
        /// Stored on the first accepted request and only used in the start log line, so a clip that
        /// loads late still logs the reason of the request that caused it.
        /// </summary>
        private string _sabotageAlarmReason;
        /// <summary>
        /// Unscaled time of the most recent accepted StartSabotageAlarm call;
        /// IsSabotageAlarmExpired measures the quiet gap from here.
        /// </summary>
        private float _sabotageAlarmLastHitAt;

        /// <summary>
        /// Bounds for every axis of a placement scale; NormalizePlacementScale and
        /// SetDebugPlacementScale clamp into 0.25 to 4.
        /// </summary>
        private const float PlacementMinScale = 0.25f;
        private const float PlacementMaxScale = 4.0f;
        /// <summary>
        /// The cached hull pose is fully recomputed at most this often unless the layout hint
        /// changes or a recompute is forced.
        /// </summary>
        private const float PlacementRefreshIntervalSeconds = 2f;
        /// <summary>
        /// Interval between periodic re-runs of the sabotage-stand search once a result is cached.
        /// </summary>
        private const float SabotageNavMeshSampleIntervalSeconds = 2f;
        private const float SabotageNavMeshMoveEpsilon = 0.05f;
        /// <summary>
        /// Squared form of the 5 cm socket-move threshold, 0.0025, so UpdateWorldPositions can
        /// compare against a squared distance without a square root.
        /// </summary>
        private const float SabotageNavMeshMoveEpsilonSqr = SabotageNavMeshMoveEpsilon * SabotageNavMeshMoveEpsilon;

        // Dev-tool-off status line; lives here because this class owns the placement tool.
        internal const string PlacementDevToolOffStatus = "Battery placement dev tool is off ([Advanced] Battery Placement Dev Tool).";

        /// <summary>
        /// Rear extent in root space used before the battery body exists or when no mesh under it
        /// can be measured; it is scaled by the mount scale to give the furniture wall offset.
        /// </summary>
        private const float MountRearExtentFallback = 0.179f;

        /// <summary>
        /// Loaded once per process by EnsureDevPlacementProfileLoaded, and only while the dev tool
        /// is enabled; it stays null otherwise.
        /// </summary>
        private static BatteryPlacementProfile _placementProfile;
        private static bool _placementProfileLoaded;
        /// <summary>
        /// Reflection cache for the siege hooks: the base type found on the last lookup and its two
        /// methods, re-resolved only when an enemy with a different matching base type appears.
        /// </summary>
        private static Type _bundySiegeBaseType;
        private static MethodInfo _bundySiegeSwingPulseMethod;
        private static MethodInfo _bundySiegeAnimationStoppedMethod;
        private static bool _bundySiegeMethodsResolved;

        private readonly ShipSystemsController _controller;
        private GameObject _root;
        private GameObject _batteryBody;
        private GameObject _replaceableCell;
        private GameObject _socketObject;
        private GameObject _standMarker;
        private GameObject _apparatusVisual;
        private GameObject _brokenBatteryDrop;
        private ParticleSystem _brokenBatterySmoke;
        private InteractTrigger _socketTrigger;
        private Collider _socketTriggerCollider;
        /// <summary>
        /// Set when the first critical hit is announced so the controller is notified once; cleared
        /// by hit decay, reset and teardown.
        /// </summary>
        private bool _criticalAnnounced;
        /// <summary>
        /// Set when the battery turns broken; the drop spawn is deferred to TickBrokenVisualStages,
        /// and the request time (scaled Time.time) tells the drop how far into its fall it should
        /// start.
        /// </summary>
        private bool _brokenVisualPending;
        private float _brokenVisualRequestedAt;
        /// <summary>
        /// Smoke is spawned as a separate stage after the drop exists, so the two costs can land on
        /// different frames.
        /// </summary>
        private bool _brokenSmokePending;
        private float _nextSmokeSourceResolveAt;
        /// <summary>
        /// Accumulated hits are discarded when this long passes without a new hit.
        /// </summary>
        private const float SabotageHitDecaySeconds = 25f;
        /// <summary>
        /// World position of the socket, recomputed from the root pose by UpdateWorldPositions;
        /// damage reach, drop search and enemy checks all read it.
        /// </summary>
        private Vector3 _socketWorldPosition;
        /// <summary>
        /// World position of the exterior stand where enemies stand to sabotage; only meaningful
        /// while _hasSabotageNavMeshSample is true.
        /// </summary>
        private Vector3 _sabotageWorldPosition;
        private int _sabotageHits;
        private float _lastSabotageHitAt;
        /// <summary>
        /// Unscaled time at which the next sabotage attack is due; TickSabotage pushes it forward
        /// by one hit interval each time an attack fires.
        /// </summary>
        private float _nextMaskedAttackAnimAt;
        private float _nextPlacementRefreshAt;
        private float _nextSabotageNavMeshSampleAt;
        /// <summary>
        /// Hull pose resolved by ApplyCurrentLayoutPlacement; most placement, furniture and
        /// hull-snap code refuses to act until it exists.
        /// </summary>
        private bool _hasCachedPlacement;
        private CachedPlacement _cachedPlacement;
        private bool _hasSabotageNavMeshSample;
        private bool _loggedMissingSabotageStand;
        /// <summary>
        /// Counters from the last stand-search advance, kept for the performance and missing-stand
        /// log lines.
        /// </summary>
        private BatterySabotagePosition.ProbeStats _standSearchStats;
        private Vector3 _lastSabotageRawPosition;
        /// <summary>
        /// Nullable so the very first RefreshVisuals always applies a state; resetting it to null
        /// forces the next call to reapply.
        /// </summary>
        private bool? _lastVisualBroken;
        private bool _loggedPlacement;
        /// <summary>
        /// Source, anchor text and layout of the pose currently on the root;
        /// ApplyCurrentLayoutPlacement compares them with a fresh result to decide whether to log
        /// and refresh world positions.
        /// </summary>
        private BatteryMountSource _currentPlacementSource;
        private string _currentPlacementAnchor;
        /// <summary>
        /// Set when the rear extent had to use the fallback because the body was missing, so the
        /// next placement check recomputes once the body exists.
        /// </summary>
        private bool _placementRearExtentDirty;
        /// <summary>
        /// Earliest time a fallback mount is retried against live ship geometry; set 2 s ahead
        /// after each fallback result.
        /// </summary>
        private float _nextMountRetryAt;
        /// <summary>
        /// Layout plus reason of the last fallback warning, so the same warning is logged once
        /// until a non-fallback mount clears it.
        /// </summary>
        private string _loggedMountFallback;
        /// <summary>
        /// True while the dev placement editor owns the root; normal placement refreshes return
        /// early so they do not fight the editor.
        /// </summary>
        private bool _placementActive;
        private Vector3 _placementStartLocalPosition;
        private Quaternion _placementStartLocalRotation;
        private Vector3 _placementStartLocalScale;
        private PlayerControllerB _placementPlayer;
        private Camera _placementCamera;
        /// <summary>
        /// Cursor and player input values captured when the editor starts, written back by
        /// RestorePlacementInputCapture.
        /// </summary>
        private bool _placementCapturedInputState;
        private CursorLockMode _placementSavedLock;
        private bool _placementSavedCursorVisible;
        private bool _placementSavedDisableLookInput;
        private bool _placementSavedDisableMoveInput;
        /// <summary>
        /// The gameplay camera's local pose saved once when the editor borrows it, restored on
        /// save, cancel or teardown.
        /// </summary>
        private bool _placementCapturedCameraTransform;
        private Vector3 _placementSavedCameraLocalPosition;
        private Quaternion _placementSavedCameraLocalRotation;
        private const float PlacementViewOrbitSensitivity = 0.18f;
        /// <summary>
        /// Pitch limits of the editor's orbit camera in degrees; also re-applied inside
        /// BuildPlacementOrbitOffset.
        /// </summary>
        private const float PlacementViewMinPitch = -35f;
        private const float PlacementViewMaxPitch = 55f;
        private float _placementViewYaw;
        private float _placementViewPitch;
        /// <summary>
        /// Unscaled time until which _debugStatus is shown; after it GetDebugStatus reports
        /// "ready".
        /// </summary>
        private float _debugStatusVisibleUntil;
        private AudioSource _workingLoopSource;
        private AudioSource _brokenLoopSource;
        private ParticleSystem _workingSparkParticle;
        /// <summary>
        /// Unscaled time until which the working hum stays ducked; zero means no duck.
        /// </summary>
        private float _workingLoopDuckUntil;
        /// <summary>
        /// Set on the first TickBatteryLoops call that has a root, so the controller's clip request
        /// is sent once; nothing in this class clears it.
        /// </summary>
        private bool _batteryAudioRequested;
        private readonly BatteryStationBuildPlan _buildPlan;
        private Transform _buildParent;
        /// <summary>
        /// The elevator transform a build threw on; Ensure does not start another build while the
        /// ship is still that transform.
        /// </summary>
        private Transform _buildFaultedParent;
        private int _buildFrames;
        /// <summary>
        /// Set when a docked restore visual is asked for before the root is active; the
        /// RefreshVisuals build step shows it later unless the battery broke meanwhile.
        /// </summary>
        private bool _pendingDockedRestoreVisual;
        /// <summary>
        /// Timing for the build report: asset creation alone, total, and the slowest single frame.
        /// </summary>
        private double _buildCreateVisualMilliseconds;
        private double _buildMilliseconds;
        private double _buildLargestFrameMilliseconds;
        private bool _buildReportPending;
        /// <summary>
        /// Arc timing: when to retry attaching the spark particle, when the next arc burst fires
        /// and when the current burst is cut off.
        /// </summary>
        private float _nextArcResolveAt;
        private float _nextArcAt;
        private float _arcStopAt;
        private bool _arcUnavailableLogged;
        /// <summary>
        /// Static-electricity particle borrowed from weather, shared by all stations; the scan flag
        /// makes the expensive Resources sweep run at most once per process.
        /// </summary>
        private static ParticleSystem _nativeArcSource;
        private static bool _arcFallbackScanDone;
        private static Shader _unlitColorShader;
        private static bool _unlitColorShaderResolved;
        private static Shader _particleShader;
        private static bool _particleShaderResolved;
        /// <summary>
        /// Optional hook that can change incoming damage and the hit interval; when null both
        /// values pass through unchanged.
        /// </summary>
        internal static IBatteryDamageModifier DamageModifier;
        private BoxCollider _damageCollider;
        /// <summary>
        /// Squared thresholds are 1e-6 (1 mm) and 0.0001 (1 cm); angle thresholds are in degrees.
        /// They keep anchor syncing and mount following from reacting to float noise.
        /// </summary>
        private const float AnchorSnapPositionEpsilonSqr = 1.0000001E-06f;
        private const float AnchorSnapAngleDegrees = 0.1f;
        private const float DefaultChangePositionEpsilonSqr = 1.0000001E-06f;
        private const float DefaultChangeDegrees = 0.1f;
        private const float FollowMountPositionToleranceSqr = 0.0001f;
        private const float FollowMountDegrees = 0.5f;
        /// <summary>
        /// Furniture state: the anchor adopted from the registry, the last placed pose observed,
        /// and the last pose the server accepted, used to restore after a refused move.
        /// </summary>
        private BatteryFurnitureAnchor _furnitureAnchor;
        private bool _furnitureObserved;
        private Vector3 _observedPlacedPosition;
        private Vector3 _observedPlacedEuler;
        private bool _hasAcceptedMove;
        private Vector3 _acceptedPlacedPosition;
        private Vector3 _acceptedPlacedEuler;
        /// <summary>
        /// Registry placement serial at the last observation; a different serial means a new
        /// placement arrived even if the vector is unchanged.
        /// </summary>
        private int _seenPlacementSerial;
        /// <summary>
        /// Default hull pose at the last enforcement, compared with the current default to detect a
        /// mount change for FollowMountIfHeld.
        /// </summary>
        private Vector3 _enforcedDefaultPosition;
        private Quaternion _enforcedDefaultRotation;
        /// <summary>
        /// Cache of the placed pose converted to ship-local space, keyed by the placed vectors, so
        /// the conversion is not recomputed every tick.
        /// </summary>
        private bool _hasPlacedLocal;
        private Vector3 _placedLocalKeyPosition;
        private Vector3 _placedLocalKeyEuler;
        private Vector3 _placedLocalPosition;
        private Quaternion _placedLocalRotation;
        /// <summary>
        /// Hull collider, skin renderer and outset resolved lazily for TryGetHullSkinOutset;
        /// CacheCurrentPlacement clears the resolved flag so a new placement re-resolves them.
        /// </summary>
        private bool _snapHullResolved;
        private Collider _snapHullCollider;
        private Renderer _snapSkinRenderer;
        private float _snapSkinOutset;
        /// <summary>
        /// The action the socket trigger currently shows; OnSocketInteract ignores an interaction
        /// whose freshly evaluated action differs from this.
        /// </summary>
        private BatterySocketAction _socketTriggerAction;
        /// <summary>
        /// Used when no layer named "Railing" exists, so the drop obstacle mask still includes a
        /// railing bit.
        /// </summary>
        private const int RailingLayerFallback = 28;
        /// <summary>
        /// Inputs of the last stand search; UpdateWorldPositions restarts the search when any of
        /// them change.
        /// </summary>
        private Bounds _standSearchRoom;
        private Vector3 _standSearchOutward;
        private bool _standSearchHadRoom;
        private bool _standSearchCached;
        /// <summary>
        /// True only inside RunBuild(toCompletion: true), letting AdvanceStandSearch run more than
        /// once per frame with an unlimited budget.
        /// </summary>
        private bool _standSearchSynchronous;
        /// <summary>
        /// After contact is lost, attackers that can still return keep the alarm alive for this
        /// long.
        /// </summary>
        private const float AttackerContactGraceSeconds = 1f;
        private float _contactGraceUntil;
        private const float SmokeSourceResolveIntervalSeconds = 2f;
        private static ParticleSystem _steamSmokeSource;
        private static bool _smokeFallbackScanDone;

        /// <summary>
        /// Saboteurs in contact last tick versus this tick; the difference decides which enemies
        /// get a fresh pose and which get their animation stopped.
        /// </summary>
        private readonly List<EnemyAI> _activeSaboteurs = new List<EnemyAI>();
        private readonly List<EnemyAI> _currentSaboteurs = new List<EnemyAI>();
        /// <summary>
        /// Frame of the last build advance; -1 means none yet, so the first frame is never skipped.
        /// </summary>
        private int _buildLastAdvancedFrame = -1;
        /// <summary>
        /// Per-step build time, indexed by the step's enum value.
        /// </summary>
        private readonly double[] _buildStepMilliseconds = new double[BatteryStationBuildPlan.StepCount];
        /// <summary>
        /// Scratch buffers reused by every drop-landing search so a break allocates no arrays.
        /// </summary>
        private readonly Vector3[] _dropGroundCandidates = new Vector3[9];
        private readonly BatteryDropCandidate[] _dropRayHits = new BatteryDropCandidate[BatteryDropSearch.CandidateCount];
        private float _mountRearExtent = MountRearExtentFallback;
        private readonly BatterySabotagePosition _standSearch = new BatterySabotagePosition();
        /// <summary>
        /// Frame the stand search last advanced, and an encoded snapshot of round state (-1 before
        /// any search).
        /// </summary>
        private int _standSearchLastFrame = -1;
        private int _standSearchState = -1;
        private readonly BatteryAttackerScan<EnemyAI> _attackerScan = new BatteryAttackerScan<EnemyAI>();
        private readonly List<EnemyAI> _contactGraceAttackers = new List<EnemyAI>();

        /// <summary>
        /// Only the y component is read here, as the height below the socket where the drop search
        /// sinks its centre.
        /// </summary>
        private static readonly Vector3 SabotageStandLocalPosition = new Vector3(0f, -1.1f, 2.25f);
        /// <summary>
        /// Order of layouts in the dev-pose status line.
        /// </summary>
        private static readonly string[] PlacementLayouts = new string[] { "Vanilla", "Wider", "TwoStory", "WiderAndTwoStory" };
        /// <summary>
        /// Shared scratch list for TryMeasureLocalMeshExtremes, cleared after every use.
        /// </summary>
        private static readonly List<MeshFilter> MountMeshFilters = new List<MeshFilter>();
        /// <summary>
        /// Frame of the last Resources.FindObjectsOfTypeAll sweep, shared by the smoke and spark
        /// fallback scans so at most one sweep runs per frame.
        /// </summary>
        private static int _resourcesSweepFrame = -1;
        private static readonly Dictionary<PrimitiveType, Mesh> _primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        private static readonly Dictionary<Color, Material> _sharedMaterials = new Dictionary<Color, Material>();
        /// <summary>
        /// Fixed 16-slot buffer for blast cover raycasts; a full buffer is treated as a refusal in
        /// CanHitFrom.
        /// </summary>
        private static readonly RaycastHit[] s_coverHits = new RaycastHit[16];
        private static readonly int ShipIdleTagHash = Animator.StringToHash("ShipIdle");
        /// <summary>
        /// Cached delegates passed to the attacker scan on every rebuild, so no delegate is created
        /// per scan.
        /// </summary>
        private static readonly Func<EnemyAI, bool> IsLiveEnemy = enemy => enemy != null && !enemy.isEnemyDead;
        private static readonly Func<EnemyAI, bool> CouldEverReachBatteryFilter = CouldEverReachBattery;

        /// <summary>
        /// Null while the root is missing or inactive, so callers do not parent sounds under an
        /// object that cannot play them.
        /// </summary>
        internal UnityEngine.Transform AudioRoot
        {
            get
            {
                if (_root == null || !_root.activeInHierarchy)
                {
                    return null;
                }

                return _root.transform;
            }
        }

        /// <summary>
        /// Ignored while the alarm is blocked, the battery is broken, power is down or the ship is
        /// not landed. Every accepted call refreshes the last-hit time even when the alarm is
        /// already requested, so each new hit extends the quiet window; only the first call stores
        /// the reason, asks the controller for clips and ticks at once so a loaded clip starts this
        /// frame.
        /// </summary>
        internal void StartSabotageAlarm(string reason)
        {
            if (_sabotageAlarmBlocked
                || _controller.BatteryBroken
                || !_controller.ShipPowerOnline
                || !IsShipLandedForAlarm())
            {
                return;
            }

            _sabotageAlarmLastHitAt = Time.unscaledTime;
            if (_sabotageAlarmRequested)
            {
                return;
            }

            _sabotageAlarmRequested = true;
            _sabotageAlarmReason = reason;
            _controller.RequestBatteryAudioClips();
            TickSabotageAlarm();
        }

        /// <summary>
        /// Hard stop: it also blocks the alarm, so every later StartSabotageAlarm call is refused
        /// until ResetBatteryAudio clears the block. Unlike EndSabotageAlarm it sends no stop
        /// broadcast, and it logs only when the clip had actually started.
        /// </summary>
        internal void StopSabotageAlarm(string reason)
        {
            _sabotageAlarmBlocked = true;
            _sabotageAlarmRequested = false;

            if (_sabotageAlarmSource != null)
            {
                _sabotageAlarmSource.Stop();
            }

            if (_sabotageAlarmStarted)
            {
                ModuleLog.ShipSystems.LogInfo($"[MITEZOShipSystems.BatteryAudio] Alarm stop reason={reason}");
            }

            _sabotageAlarmStarted = false;
            _sabotageAlarmReason = null;
        }

        /// <summary>
        /// Soft end used when sabotage ends normally: the alarm stays re-armable and the controller
        /// broadcasts the stop. Returning early when nothing is requested or playing keeps repeated
        /// calls from broadcasting again.
        /// </summary>
        internal void EndSabotageAlarm(string reason)
        {
            if (!_sabotageAlarmRequested && !_sabotageAlarmStarted)
            {
                return;
            }

            _sabotageAlarmRequested = false;

            if (_sabotageAlarmSource != null)
            {
                _sabotageAlarmSource.Stop();
            }

            if (_sabotageAlarmStarted)
            {
                ModuleLog.ShipSystems.LogInfo($"[MITEZOShipSystems.BatteryAudio] Alarm stop reason={reason}");
            }

            _sabotageAlarmStarted = false;
            _sabotageAlarmReason = null;
            _controller.BroadcastBatteryAlarmStop();
        }

        internal void ResetBatteryAudio(string reason)
        {
            // StopSabotageAlarm sets the block and the next line clears it, so the net result is a
            // silent but re-armable alarm.
            StopSabotageAlarm(reason);
            _sabotageAlarmBlocked = false;
            if (_workingLoopSource != null)
            {
                _workingLoopSource.Stop();
            }

            if (_brokenLoopSource != null)
            {
                _brokenLoopSource.Stop();
            }

            // Clearing the duck deadline lets the next hum start at full base volume.
            _workingLoopDuckUntil = 0f;
        }

        /// <summary>
        /// Stops the alarm only if it is active, then stops both loops. The alarm reference is
        /// dropped because its object lives under the root that Destroy is about to remove.
        /// </summary>
        private void DisposeBatteryAudio()
        {
            if (_sabotageAlarmRequested || _sabotageAlarmStarted)
            {
                StopSabotageAlarm("teardown");
            }

            if (_workingLoopSource != null)
            {
                _workingLoopSource.Stop();
            }

            if (_brokenLoopSource != null)
            {
                _brokenLoopSource.Stop();
            }

            _sabotageAlarmSource = null;
        }

        /// <summary>
        /// Called from StartSabotageAlarm and every audio tick. Check order matters: broken or
        /// unpowered is a hard stop with a block, leaving the landed state or expiring is a soft
        /// end with a broadcast, and an inactive root hard-stops only a clip already playing. While
        /// the clip is still null the method returns and retries each tick.
        /// </summary>
        private void TickSabotageAlarm()
        {
            if (!_sabotageAlarmRequested)
            {
                return;
            }

            if (_controller.BatteryBroken || !_controller.ShipPowerOnline)
            {
                StopSabotageAlarm(_controller.BatteryBroken ? "broken-state" : "power-offline");
                return;
            }

            if (!IsShipLandedForAlarm())
            {
                EndSabotageAlarm("departure");
                return;
            }

            if (IsSabotageAlarmExpired(out string expiryReason))
            {
                EndSabotageAlarm(expiryReason);
                return;
            }

            if (_root == null || !_root.activeInHierarchy)
            {
                if (_sabotageAlarmStarted)
                {
                    StopSabotageAlarm("root-unavailable");
                }

                return;
            }

            AudioClip clip = _controller.BatteryAlarmClip;
            if (_sabotageAlarmStarted || clip == null)
            {
                return;
            }

            PrepareAlarmAudio();
            _sabotageAlarmSource.clip = clip;
            _sabotageAlarmSource.Play();
            _sabotageAlarmStarted = true;
            ModuleLog.ShipSystems.LogInfo(
                $"[MITEZOShipSystems.BatteryAudio] Alarm start reason={_sabotageAlarmReason}");
        }

        /// <summary>
        /// The server ends the alarm 5 s after the last hit, but only once no saboteur or grace
        /// attacker is tracked; for example a last hit at 100 s with no attackers expires at 105 s.
        /// A client uses the 30 s backstop regardless of attackers.
        /// </summary>
        private bool IsSabotageAlarmExpired(out string reason)
        {
            float quietSeconds = Time.unscaledTime - _sabotageAlarmLastHitAt;
            if (ShipSystemsController.IsServerRuntime())
            {
                reason = "quiet";
                return !HasTrackedAttackers && quietSeconds >= SabotageAlarmQuietSeconds;
            }

            // A client has no server attack tracking; only a long gap without a
            // replicated hit may end the alarm on its own.
            reason = "backstop";
            return quietSeconds >= ClientAlarmBackstopSeconds;
        }

        /// <summary>
        /// Landed means touched down, not in the orbit phase and not leaving; the alarm ends as
        /// soon as takeoff begins.
        /// </summary>
        private static bool IsShipLandedForAlarm()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null && round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving;
        }

        /// <summary>
        /// Runs as a build step and again from TickSabotageAlarm; it creates the source only once
        /// and does nothing before the root exists.
        /// </summary>
        private void PrepareAlarmAudio()
        {
            if (_sabotageAlarmSource != null || _root == null)
            {
                return;
            }

            GameObject alarm = new GameObject("BatterySabotageAlarm");
            alarm.transform.SetParent(_root.transform, false);
            _sabotageAlarmSource = alarm.AddComponent<AudioSource>();
            ConfigureShipCueSource(_sabotageAlarmSource);
            _sabotageAlarmSource.loop = true;
            _sabotageAlarmSource.volume = SabotageAlarmVolume;
        }

        /// <summary>
        /// The curve's x axis is distance as a fraction of maxDistance; with the 60 m maximum set
        /// below, volume stays full to 4 m, falls to 0.65 at 20 m, 0.30 at 40 m, 0.12 at 50 m and
        /// reaches silence at 60 m.
        /// </summary>
        private static readonly UnityEngine.AnimationCurve ShipCueRolloff = new UnityEngine.AnimationCurve(new UnityEngine.Keyframe[]
        {
            new UnityEngine.Keyframe(0f, 1f),
            new UnityEngine.Keyframe(4f / 60f, 1f),
            new UnityEngine.Keyframe(20f / 60f, 0.65f),
            new UnityEngine.Keyframe(40f / 60f, 0.30f),
            new UnityEngine.Keyframe(50f / 60f, 0.12f),
            new UnityEngine.Keyframe(1f, 0f),
        });

        /// <summary>
        /// Fully 3D with no Doppler pitch shift, heard up to 60 m along the custom curve; looping
        /// and volume are left to the caller.
        /// </summary>
        internal static void ConfigureShipCueSource(UnityEngine.AudioSource source)
        {
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = UnityEngine.AudioRolloffMode.Custom;
            source.minDistance = 4f;
            source.maxDistance = 60f;
            source.SetCustomCurve(UnityEngine.AudioSourceCurveType.CustomRolloff, ShipCueRolloff);
        }

        /// <summary>
        /// Created with no clip; TickBatteryLoops assigns the controller's clip once it loads.
        /// </summary>
        private void PrepareWorkingAudio()
        {
            if (_workingLoopSource == null && _root != null)
            {
                _workingLoopSource = CreateLoopSource(
                    _root.transform,
                    "BatteryWorkingLoopAudio",
                    null,
                    WorkingLoopBaseVolume);
            }
        }

        private void PrepareBrokenAudio()
        {
            if (_brokenLoopSource == null && _root != null)
            {
                _brokenLoopSource = CreateLoopSource(
                    _root.transform,
                    "BrokenBatteryLoopAudio",
                    null,
                    BrokenLoopVolume);
            }
        }

        private void TickBatteryLoops()
        {
            // The alarm is ticked before the root check so it can still be stopped or ended while
            // the station has no root.
            TickSabotageAlarm();

            if (_root == null)
            {
                return;
            }

            if (!_batteryAudioRequested)
            {
                _batteryAudioRequested = true;
                _controller.RequestBatteryAudioClips();
            }

            // The hum and sparks run only while the battery is intact and ship power is online.
            bool working = !_controller.BatteryBroken && _controller.ShipPowerOnline;
            // Sparks are ticked before the landed check, so they keep running in orbit even though
            // the loops are silenced there.
            TickWorkingArcs(working);
            StartOfRound round = StartOfRound.Instance;
            // This landed test, unlike the alarm's, does not exclude shipIsLeaving, so the hum
            // continues during takeoff until the orbit phase begins.
            bool shipLanded = round != null && round.shipHasLanded && !round.inShipPhase;
            if (!shipLanded)
            {
                if (_workingLoopSource != null)
                {
                    _workingLoopSource.Stop();
                }

                if (_brokenLoopSource != null)
                {
                    _brokenLoopSource.Stop();
                }

                return;
            }

            AudioClip workingClip = _controller.BatteryWorkingLoopClip;
            if (workingClip != null)
            {
                PrepareWorkingAudio();
                if (_workingLoopSource.clip != workingClip)
                {
                    _workingLoopSource.clip = workingClip;
                }

                if (working && !_workingLoopSource.isPlaying)
                {
                    _workingLoopSource.Play();
                }
                else if (!working && _workingLoopSource.isPlaying)
                {
                    _workingLoopSource.Stop();
                }

                // While ducked the volume snaps straight down to 0.024; afterwards it climbs back
                // toward 0.08 at 0.5 per second, so recovery takes about 0.11 s.
                if (_workingLoopSource.isPlaying)
                {
                    bool ducked = Time.unscaledTime < _workingLoopDuckUntil;
                    float target = ducked ? WorkingLoopBaseVolume * 0.3f : WorkingLoopBaseVolume;
                    _workingLoopSource.volume = ducked
                        ? target
                        : Mathf.MoveTowards(_workingLoopSource.volume, target, Time.unscaledDeltaTime * 0.5f);
                }
            }

            // The broken loop is moved under the dropped cell so it plays from where the cell
            // landed; DestroyBrokenDrop moves it back under the root.
            AudioClip brokenClip = _controller.BatteryBrokenLoopClip;
            if (_brokenBatteryDrop != null && brokenClip != null)
            {
                PrepareBrokenAudio();
                if (_brokenLoopSource.transform.parent != _brokenBatteryDrop.transform)
                {
                    _brokenLoopSource.transform.SetParent(_brokenBatteryDrop.transform, false);
                }

                if (_brokenLoopSource.clip != brokenClip)
                {
                    _brokenLoopSource.clip = brokenClip;
                }
            }

            if (_brokenLoopSource != null)
            {
                // The broken loop plays only while the battery is broken and the dropped cell
                // exists; any other state stops it.
                bool shouldPlayBroken = _controller.BatteryBroken && _brokenBatteryDrop != null && brokenClip != null;
                if (shouldPlayBroken)
                {
                    if (!_brokenLoopSource.isPlaying)
                    {
                        _brokenLoopSource.Play();
                    }
                }
                else if (_brokenLoopSource.isPlaying)
                {
                    _brokenLoopSource.Stop();
                }
            }
        }

        /// <summary>
        /// The floor of 0.2 s keeps a very short duck audible; each call replaces the deadline, so
        /// a later shorter duck can end an earlier longer one.
        /// </summary>
        internal void DuckWorkingLoop(float seconds)
        {
            _workingLoopDuckUntil = Time.unscaledTime + Mathf.Max(0.2f, seconds);
        }

        /// <summary>
        /// Loop sources use linear rolloff between 1.2 m and 10 m, a much shorter range than the
        /// ship cue curve, and start without playing.
        /// </summary>
        private static AudioSource CreateLoopSource(Transform parent, string name, AudioClip clip, float volume)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.2f;
            source.maxDistance = 10f;
            source.volume = volume;
            return source;
        }

        /// <summary>
        /// Server-side reach and line test. The reach is 65% of the configured sabotage radius
        /// clamped to 2.4 to 3.2 m; with the default 4.2 it is 2.73 m, measured from a point 1.35 m
        /// above the enemy's pivot to the socket.
        /// </summary>
        private bool IsEnemyAbleToHitBattery(EnemyAI enemy)
        {
            if (enemy == null || _root == null)
            {
                return false;
            }

            float maxDistance = Mathf.Clamp((ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f) * 0.65f, 2.4f, 3.2f);
            Vector3 enemyPosition = enemy.transform.position + Vector3.up * 1.35f;
            Vector3 batteryPosition = _socketWorldPosition;

            if (Vector3.Distance(enemyPosition, batteryPosition) > maxDistance)
            {
                return false;
            }

            // Without a round the default raycast layers are used instead of the ship and room
            // mask.
            int obstacleMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;

            try
            {
                // A clear line is a hit; otherwise only the enemy itself, the battery
                // and the ship's own colliders may stand in the way.
                if (!Physics.Linecast(enemyPosition, batteryPosition, obstacleMask, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }

                // Direction falls back to zero when the enemy point sits exactly on the socket,
                // which gives a zero-length cast.
                Vector3 toBattery = batteryPosition - enemyPosition;
                float length = toBattery.magnitude;
                Vector3 direction = length > 0f ? toBattery * (1f / length) : Vector3.zero;
                int hitCount = Physics.RaycastNonAlloc(enemyPosition, direction, s_contactHits, length, obstacleMask, QueryTriggerInteraction.Ignore);

                // Every hit slot filled means there could have been more hits beyond the
                // cap we read; refuse rather than trust a possibly truncated answer.
                if (hitCount >= s_contactHits.Length)
                {
                    return false;
                }

                // RaycastNonAlloc results are unordered, so every hit is checked; any collider
                // that is not part of the enemy, the battery or the ship makes the hit fail.
                for (int i = 0; i < hitCount; i++)
                {
                    Collider collider = s_contactHits[i].collider;
                    if (collider == null)
                    {
                        continue;
                    }

                    Transform hit = collider.transform;
                    if (IsDescendantOf(hit, enemy.transform)
                        || IsDescendantOf(hit, _root.transform)
                        || ShipOwnedColliders.IsShipOwned(collider, _buildParent))
                    {
                        continue;
                    }

                    return false;
                }
            }
            catch
            {
                // Any physics exception counts as able to hit.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Called for enemies that target the battery but are not yet sabotaging; it steers their
        /// agent to the stand. Exceptions from the enemy's pathing are swallowed.
        /// </summary>
        private void TryNudgeEnemyToBattery(EnemyAI enemy)
        {
            if (enemy == null || enemy.agent == null)
            {
                return;
            }

            // Hounds and hawks pick their own destinations.
            if (enemy is MouthDogAI || enemy is BaboonBirdAI)
            {
                return;
            }

            try
            {
                // The second argument is passed as false on every call; its meaning lies in the
                // enemy class.
                enemy.SetDestinationToPosition(_sabotageWorldPosition, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Client-side presentation of a swing at the given socket: every spawned hawk within range
        /// gets its own check, and every live masked enemy within 6.5 m is turned to face the
        /// socket on the horizontal plane and given its hit animation. Any exception skips that
        /// enemy only.
        /// </summary>
        internal void PlayLocalSaboteurSwing(Vector3 socketPosition)
        {
            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return;
            }

            for (int i = 0; i < round.SpawnedEnemies.Count; i++)
            {
                EnemyAI candidate = round.SpawnedEnemies[i];
                if (candidate is BaboonBirdAI hawk)
                {
                    PlayLocalHawkSwing(hawk, socketPosition);
                    continue;
                }

                if (candidate is not MaskedPlayerEnemy entity || entity.isEnemyDead || Vector3.Distance(entity.transform.position, socketPosition) > 6.5f)
                {
                    continue;
                }

                try
                {
                    entity.transform.LookAt(new Vector3(socketPosition.x, entity.transform.position.y, socketPosition.z));
                    // Zeroing pitch and roll after LookAt keeps the body upright when the socket
                    // sits above or below it.
                    entity.transform.eulerAngles = new Vector3(0f, entity.transform.eulerAngles.y, 0f);
                    Animator animator = entity.creatureAnimator != null ? entity.creatureAnimator : entity.GetComponentInChildren<Animator>();
                    if (animator == null)
                    {
                        continue;
                    }

                    animator.SetBool("EnemeyHit", true);
                    animator.SetTrigger("HitEnemy");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A hawk swings only when it is within 6.5 m, the director reports it as targeting the
        /// battery and its contact is not suspended.
        /// </summary>
        private static void PlayLocalHawkSwing(BaboonBirdAI hawk, Vector3 socketPosition)
        {
            if (hawk.isEnemyDead || Vector3.Distance(hawk.transform.position, socketPosition) > 6.5f)
            {
                return;
            }

            if (!BatterySabotageDirector.IsBatteryTargetActive(hawk) || BatterySabotageDirector.IsContactSuspended(hawk))
            {
                return;
            }

            try
            {
                hawk.transform.LookAt(new Vector3(socketPosition.x, hawk.transform.position.y, socketPosition.z));
                hawk.transform.eulerAngles = new Vector3(0f, hawk.transform.eulerAngles.y, 0f);
                Animator animator = hawk.creatureAnimator;
                if (animator == null)
                {
                    return;
                }

                // Clearing the trigger first leaves exactly one pending Hit, so an unconsumed
                // earlier trigger does not add a second swing.
                animator.ResetTrigger("Hit");
                animator.SetTrigger("Hit");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks up the parent chain; a transform counts as its own descendant.
        /// </summary>
        private static bool IsDescendantOf(Transform child, Transform parent)
        {
            for (Transform current = child; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool PlacementDevToolEnabled => ShipSystemsBootstrap.BatteryPlacementDevTool?.Value ?? false;

        /// <summary>
        /// -1 matches no layout, so the first placement pass always counts as a layout change.
        /// </summary>
        private ShipLayoutType _currentPlacementLayout = (ShipLayoutType)(-1);
        private string _placementLayout = "Vanilla";
        /// <summary>
        /// Text and layout shown by the dev status panel until a status call replaces them.
        /// </summary>
        private string _debugStatus = "ready";

        internal ExternalBatteryStation(ShipSystemsController controller)
        {
            // The controller supplies power state, audio clips and network broadcasts; this class
            // never reassigns it.
            _controller = controller;
            // The build plan owns the ordered step list; this class supplies the step bodies.
            _buildPlan = new BatteryStationBuildPlan(RunBuildStep);
        }

        /// <summary>
        /// Called by the controller to make sure a station exists on the current ship. With no
        /// active elevator everything is destroyed. A started build whose root vanished or whose
        /// ship transform changed is destroyed and then rebuilt in the same call, because Destroy
        /// clears the faulted marker. A finished build only refreshes placement; otherwise timing
        /// counters are reset and the first build step runs.
        /// </summary>
        internal void Ensure()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.elevatorTransform == null || !round.elevatorTransform.gameObject.activeInHierarchy)
            {
                Destroy();
                return;
            }

            if (_buildPlan.Started)
            {
                if (_root == null || _buildParent != round.elevatorTransform)
                {
                    Destroy();
                }
            }

            if (_buildPlan.IsComplete)
            {
                ApplyCurrentLayoutPlacement();
                return;
            }

            // A build in progress resumes from Tick; a ship the build faulted on is not retried.
            if (_buildPlan.Started || _buildFaultedParent == round.elevatorTransform)
            {
                return;
            }

            // The build is bound to this elevator; AdvanceBuild destroys the station if the
            // elevator transform later differs.
            _buildParent = round.elevatorTransform;
            _buildFrames = 0;
            Array.Clear(_buildStepMilliseconds, 0, _buildStepMilliseconds.Length);
            _buildCreateVisualMilliseconds = 0d;
            _buildMilliseconds = 0d;
            _buildLargestFrameMilliseconds = 0d;
            RunBuild(toCompletion: false);
        }

        /// <summary>
        /// Runs the staged build to completion instead of spreading it over frames.
        /// </summary>
        internal void EnsureNow()
        {
            Ensure();
            if (IsBuilding)
            {
                RunBuild(toCompletion: true);
            }
        }

        /// <summary>
        /// Started but not complete; Tick spends its whole call advancing the build while this
        /// holds.
        /// </summary>
        internal bool IsBuilding => _buildPlan.Started && !_buildPlan.IsComplete;

        /// <summary>
        /// Whether a build step has already run this frame.
        /// </summary>
        internal bool BuildAdvancedThisFrame => _buildLastAdvancedFrame == Time.frameCount;

        /// <summary>
        /// Becomes true once the plan passes its interaction-reachable point, which can be before
        /// completion, so socket and stand queries may answer while later steps still run.
        /// </summary>
        private bool IsBuilt => _root != null && _buildPlan.InteractionReachable;

        /// <summary>
        /// Per-frame driver. Placement runs before the world positions so the socket reflects this
        /// frame's pose; the socket prompt and damage receiver follow so sabotage sees current
        /// state; sabotage runs on the server only; visuals precede audio so the broken loop can
        /// attach to a freshly spawned drop. Each stage is timed separately.
        /// </summary>
        internal void Tick()
        {
            if (IsBuilding)
            {
                AdvanceBuild();
                return;
            }

            if (!IsBuilt)
            {
                return;
            }

            long stageStart = Stopwatch.GetTimestamp();
            TickDebugPlacementEditor();
            ApplyCurrentLayoutPlacement();
            ReportBatteryTickStage("Placement", ref stageStart);
            UpdateWorldPositions();
            ReportBatteryTickStage("StandSearch", ref stageStart);
            TickLocalRestoreInteraction();
            UpdateSocketTriggerState();
            UpdateDamageReceiver();
            ReportBatteryTickStage("Interaction", ref stageStart);
            if (NetworkUtils.IsServer())
            {
                TickSabotage();
            }

            ReportBatteryTickStage("Sabotage", ref stageStart);
            RefreshVisuals();
            TickBrokenVisualStages();
            TickSteamSmokeSource();
            ReportBatteryTickStage("Visuals", ref stageStart);
            TickBatteryLoops();
            ReportBatteryTickStage("AudioAndArcs", ref stageStart);
        }

        // Per-sub-step attribution of the battery tick.
        private static void ReportBatteryTickStage(string stage, ref long start)
        {
            double milliseconds = ElapsedMilliseconds(start);
            if (milliseconds >= 8d)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    string.Format(
                        "[MITEZOShipSystems.Perf] Battery.Tick.{0} frame={1} took {2:0.00}ms.",
                        stage,
                        Time.frameCount,
                        milliseconds));
            }

            start = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// At most one build advance per frame; a lost root or a changed ship transform aborts the
        /// build instead of continuing on a stale parent.
        /// </summary>
        private void AdvanceBuild()
        {
            if (BuildAdvancedThisFrame)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            if (_root == null || round == null || round.elevatorTransform != _buildParent)
            {
                Destroy();
                return;
            }

            RunBuild(toCompletion: false);
        }

        /// <summary>
        /// A pending stand search is advanced before any step, and in incremental mode a frame the
        /// search used runs no build step, which spreads the cost over frames. On an exception
        /// Destroy runs first and the faulted ship is recorded afterwards, since Destroy clears
        /// that field.
        /// </summary>
        private void RunBuild(bool toCompletion)
        {
            _buildLastAdvancedFrame = Time.frameCount;
            _buildFrames++;
            _standSearchSynchronous = toCompletion;
            long stageStart = Stopwatch.GetTimestamp();
            try
            {
                // The stand search advances ahead of any step; a frame it used runs no build step.
                if (_standSearch.Pending)
                {
                    AdvanceStandSearch();
                }

                // The completion path runs every remaining step this frame;
                // _standSearchSynchronous lets the search finish too.
                if (toCompletion)
                {
                    _buildPlan.RunToCompletion();
                }
                else if (_standSearchLastFrame != Time.frameCount)
                {
                    _buildPlan.Advance();
                }
            }
            catch (Exception exception)
            {
                // The interrupted ship is abandoned rather than retried.
                Transform abandonedParent = _buildParent;
                ShipSystemsBootstrap.Log.LogError(
                    $"[MITEZOShipSystems.Battery] Exterior battery build failed at {_buildPlan.PendingStep}; "
                    + $"the battery stays down on this ship. {exception}");
                Destroy();
                _buildFaultedParent = abandonedParent;
                return;
            }
            finally
            {
                _standSearchSynchronous = false;
            }

            // Each frame's elapsed time adds to the total and raises the largest-frame figure; a
            // finished plan marks the report ready for TryTakeBuildTiming.
            double elapsed = ElapsedMilliseconds(stageStart);
            _buildMilliseconds += elapsed;
            if (elapsed > _buildLargestFrameMilliseconds)
            {
                _buildLargestFrameMilliseconds = elapsed;
            }

            if (_buildPlan.IsComplete)
            {
                _buildReportPending = true;
            }
        }

        /// <summary>
        /// The per-step bodies. The plan decides order and gates.
        /// </summary>
        private void RunBuildStep(BatteryStationBuildPlan.Step step)
        {
            long started = Stopwatch.GetTimestamp();

            switch (step)
            {
                case BatteryStationBuildPlan.Step.CreateRoot:
                    // The root starts inactive so components added in later steps are not enabled
                    // until the ActivateRoot step.
                    _root = new GameObject("MITEZOShipSystems_ExteriorBattery");
                    _root.SetActive(false);
                    _root.transform.SetParent(_buildParent, false);
                    break;
                case BatteryStationBuildPlan.Step.BuildVisuals:
                    BuildBatteryVisuals();
                    break;
                case BatteryStationBuildPlan.Step.BuildScanNode:
                    BuildScanNode();
                    break;
                case BatteryStationBuildPlan.Step.BuildSocketInteract:
                    BuildSocketInteract();
                    break;
                // Only live sources are checked during the build; the costly fallback sweep is
                // left to TickWorkingArcs, first tried 3 s later.
                case BatteryStationBuildPlan.Step.ResolveSparkSource:
                    // The vanilla static-electricity asset may arrive after the ship does.
                    if (!TryResolveNativeArcSource(allowFallbackScan: false))
                    {
                        _nextArcResolveAt = Time.unscaledTime + 3f;
                    }

                    break;
                case BatteryStationBuildPlan.Step.LoadPlacementProfile:
                    EnsureDevPlacementProfileLoaded();
                    break;
                case BatteryStationBuildPlan.Step.StandSearch:
                    // Computes the hull pose and starts the stand search from it while leaving the
                    // root where it is.
                    PlaceForStandSearch();
                    break;
                case BatteryStationBuildPlan.Step.PrepareWorkingAudio:
                    PrepareWorkingAudio();
                    break;
                case BatteryStationBuildPlan.Step.PrepareAlarmAudio:
                    PrepareAlarmAudio();
                    break;
                case BatteryStationBuildPlan.Step.PrepareBrokenAudio:
                    PrepareBrokenAudio();
                    break;
                case BatteryStationBuildPlan.Step.ActivateRoot:
                    _root.SetActive(true);
                    break;
                case BatteryStationBuildPlan.Step.BuildDamageReceiver:
                    {
                        BuildDamageReceiver();
                        // The receiver object is moved to sit right after the socket anchor in the
                        // root's child order.
                        _damageCollider.transform.SetSiblingIndex(_socketObject.transform.GetSiblingIndex() + 1);
                        break;
                    }
                // A known spark source resets the retry time so the first working tick attaches
                // the spark without waiting.
                case BatteryStationBuildPlan.Step.AttachWorkingSpark:
                    if (_nativeArcSource != null)
                    {
                        _nextArcResolveAt = 0f;
                    }

                    break;
                case BatteryStationBuildPlan.Step.PlaceRoot:
                    ApplySearchedPlacement();
                    break;
                case BatteryStationBuildPlan.Step.RefreshVisuals:
                    RefreshVisuals();

                    // A docked visual asked for before the root was active is shown now, unless
                    // the battery broke in the meantime.
                    if (_pendingDockedRestoreVisual)
                    {
                        _pendingDockedRestoreVisual = false;
                        if (!_controller.BatteryBroken)
                        {
                            ShowDockedRestoreVisual();
                        }
                    }

                    break;
            }

            // Time is added to the step's slot, so a step spread over several calls reports its
            // total; the three audio steps are always logged as warnings with their frame.
            double elapsed = ElapsedMilliseconds(started);
            _buildStepMilliseconds[(int)step] += elapsed;

            if (step == BatteryStationBuildPlan.Step.PrepareWorkingAudio
                || step == BatteryStationBuildPlan.Step.PrepareAlarmAudio
                || step == BatteryStationBuildPlan.Step.PrepareBrokenAudio)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    string.Format(
                        "[MITEZOShipSystems.Perf] Battery.Stage.{0} frame={1} took {2:0.00}ms.",
                        step,
                        Time.frameCount,
                        elapsed));
            }
        }

        /// <summary>
        /// Yields the finished build's timing once.
        /// </summary>
        internal bool TryTakeBuildTiming(out double totalMilliseconds)
        {
            totalMilliseconds = _buildMilliseconds;
            if (!_buildReportPending)
            {
                return false;
            }

            _buildReportPending = false;
            return true;
        }

        /// <summary>
        /// Picks the slowest step, then lists every step's time, with asset creation shown inside
        /// the visuals step. The output looks like "over 3 frame(s) (largestFrame=1.20ms;
        /// largest=BuildVisuals 0.90ms; CreateRoot=0.01 BuildVisuals=0.90
        /// (CreateBatteryVisual=0.70) …)"; the final ")" closes the bracket opened after the frame
        /// count.
        /// </summary>
        internal string FormatBuildTiming()
        {
            int largest = 0;
            for (int i = 1; i < _buildStepMilliseconds.Length; i++)
            {
                if (_buildStepMilliseconds[i] > _buildStepMilliseconds[largest])
                {
                    largest = i;
                }
            }

            StringBuilder builder = new StringBuilder(320);
            builder.Append("over ").Append(_buildFrames)
                .Append(" frame(s) (largestFrame=")
                .Append(_buildLargestFrameMilliseconds.ToString("0.00"))
                .Append("ms; largest=")
                .Append((BatteryStationBuildPlan.Step)largest)
                .Append(' ')
                .Append(_buildStepMilliseconds[largest].ToString("0.00"))
                .Append("ms;");
            for (int i = 0; i < _buildStepMilliseconds.Length; i++)
            {
                BatteryStationBuildPlan.Step step = (BatteryStationBuildPlan.Step)i;
                builder.Append(' ').Append(step).Append('=')
                    .Append(_buildStepMilliseconds[i].ToString("0.00"));

                if (step == BatteryStationBuildPlan.Step.BuildVisuals)
                {
                    builder.Append(" (CreateBatteryVisual=")
                        .Append(_buildCreateVisualMilliseconds.ToString("0.00"))
                        .Append(')');
                }
            }

            return builder.Append(')').ToString();
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at 10,000,000 ticks per second, 25,000 ticks
        /// give 2.5 ms.
        /// </summary>
        private static double ElapsedMilliseconds(long startTicks)
        {
            long elapsedTicks = Stopwatch.GetTimestamp() - startTicks;
            return elapsedTicks * 1000d / Stopwatch.Frequency;
        }

        /// <summary>
        /// Returns a broken or damaged station to a fresh intact state without rebuilding: the
        /// alarm is stopped and re-armed, hits, criticality and trackers cleared, the docked visual
        /// and drop removed, and the cached visual state forgotten so RefreshVisuals reapplies it.
        /// </summary>
        internal void ResetStation()
        {
            ResetBatteryAudio("reset");
            ResetStandSearch();
            _sabotageHits = 0;
            _criticalAnnounced = false;
            _nextMaskedAttackAnimAt = 0f;
            ResetSaboteurTracking();
            if (_apparatusVisual != null)
            {
                Object.Destroy(_apparatusVisual);
            }
            _apparatusVisual = null;
            DestroyBrokenDrop();
            _brokenVisualPending = false;
            _lastVisualBroken = null;
            _pendingDockedRestoreVisual = false;
            RefreshVisuals();
        }

        /// <summary>
        /// Leaves the scene objects in place but forgets hits, the cached placement and the stand
        /// search, so the next tick recomputes placement and restarts the search.
        /// </summary>
        internal void ClearRuntimeVisuals()
        {
            _sabotageHits = 0;
            _criticalAnnounced = false;
            _nextMaskedAttackAnimAt = 0f;
            _loggedPlacement = false;
            _currentPlacementLayout = (ShipLayoutType)(-1);
            _hasCachedPlacement = false;
            _nextPlacementRefreshAt = 0f;
            ResetStandSearch();
            _nextSabotageNavMeshSampleAt = 0f;
            _lastVisualBroken = null;
        }

        /// <summary>
        /// Hard-stops the alarm, which stays blocked until the next audio reset; the broken visuals
        /// themselves are applied by RefreshVisuals.
        /// </summary>
        internal void ShowBrokenState()
        {
            StopSabotageAlarm("break");
            if (_controller.BatteryBroken)
            {
                _pendingDockedRestoreVisual = false;
            }

            RefreshVisuals();
        }

        /// <summary>
        /// Full teardown. Audio is stopped while its sources still exist, input capture is restored
        /// before the references it uses are cleared, and the drop is removed before the root so
        /// the broken loop is detached first. The faulted marker and build plan are cleared, so a
        /// later Ensure can build again.
        /// </summary>
        internal void Destroy()
        {
            DisposeBatteryAudio();

            _placementActive = false;
            RestorePlacementInputCapture();
            DestroyBrokenDrop();
            if (_root != null)
            {
                Object.Destroy(_root);
            }

            _root = null;
            _batteryBody = null;
            _replaceableCell = null;
            _socketObject = null;
            _standMarker = null;
            _apparatusVisual = null;
            _brokenBatteryDrop = null;
            _brokenBatterySmoke = null;
            _socketTrigger = null;
            _socketTriggerCollider = null;
            _workingLoopSource = null;
            _brokenLoopSource = null;
            _workingSparkParticle = null;
            _workingLoopDuckUntil = 0f;
            _criticalAnnounced = false;
            _placementCamera = null;
            _placementPlayer = null;
            _activeSaboteurs.Clear();
            _contactGraceAttackers.Clear();
            _currentSaboteurs.Clear();
            _attackerScan.Reset();
            _sabotageHits = 0;
            _nextMaskedAttackAnimAt = 0f;
            _nextPlacementRefreshAt = 0f;
            _hasCachedPlacement = false;
            _placementRearExtentDirty = false;
            _nextMountRetryAt = 0f;
            ResetStandSearch();
            _lastVisualBroken = null;
            _damageCollider = null;
            _buildPlan.Reset();
            _buildParent = null;
            _buildFaultedParent = null;
            _pendingDockedRestoreVisual = false;
            _brokenVisualPending = false;
            _nextSmokeSourceResolveAt = 0f;
            _buildReportPending = false;
            DropFurnitureState();
        }

        /// <summary>
        /// The position is the last computed socket point and is valid only when this returns true.
        /// </summary>
        internal bool TryGetSocketWorldPosition(out Vector3 position)
        {
            position = _socketWorldPosition;
            return IsBuilt;
        }

        /// <summary>
        /// True while a search runs and no earlier stand result is held; FindSaboteurs skips
        /// detection in that window.
        /// </summary>
        internal bool IsSabotageSearchPending => IsBuilt && _standSearch.Pending && !_hasSabotageNavMeshSample;

        /// <summary>
        /// Returns true only with a stand found, ship room bounds available and the stand outside
        /// the room by the stand margin; without room bounds there is never a valid stand.
        /// </summary>
        internal bool TryGetSabotageWorldPosition(out Vector3 position)
        {
            position = _sabotageWorldPosition;
            return IsBuilt
                && _hasSabotageNavMeshSample
                && TryGetShipInnerRoomBounds(out Bounds innerRoom)
                && !BatteryExteriorPlacement.IsInsideShipRoom(innerRoom, position, BatteryExteriorPlacement.StandRoomMargin);
        }

        internal bool HasFurnitureAnchor => _furnitureAnchor != null;

        /// <summary>
        /// The station is ready for the furniture registry once built and placed.
        /// </summary>
        internal bool IsFurnitureReady => _root != null && _buildPlan.IsComplete && _hasCachedPlacement;

        internal float MountRearExtent => _mountRearExtent;

        internal UnityEngine.Transform RootTransform => _root != null ? _root.transform : null;

        /// <summary>
        /// Binds the registry's spawned anchor to this station with the default pose and the wall
        /// offset (rear extent times mount scale). Observation state is cleared so the next server
        /// enforcement records a new baseline instead of judging a move.
        /// </summary>
        internal void AdoptFurnitureAnchor(BatteryFurnitureAnchor anchor)
        {
            if (anchor == null || !_hasCachedPlacement)
            {
                return;
            }

            BatteryFurnitureRegistry.ConfigureSpawnedAnchor(
                anchor,
                _cachedPlacement.LocalPosition,
                _cachedPlacement.LocalRotation,
                _mountRearExtent * BatteryHullMount.MountScale);
            _furnitureAnchor = anchor;
            _furnitureObserved = false;
            _hasAcceptedMove = false;
            _seenPlacementSerial = 0;
        }

        /// <summary>
        /// Publishes the ship, the default local position and the ship room in ship-local space.
        /// </summary>
        internal bool TryGetFurnitureFrame(
            out UnityEngine.Transform ship,
            out UnityEngine.Vector3 defaultLocalPosition,
            out UnityEngine.Bounds roomLocal,
            out bool hasRoom)
        {
            ship = _buildParent;
            defaultLocalPosition = _cachedPlacement.LocalPosition;
            hasRoom = TryGetShipRoomLocal(ship, out roomLocal);
            return ship != null && IsFurnitureReady;
        }

        /// <summary>
        /// Forgets the anchor, the observed and accepted poses, the cached placed-local pose, hull
        /// handles, the logged-fallback mask and the measured rear extent.
        /// </summary>
        private void DropFurnitureState()
        {
            _furnitureAnchor = null;
            _furnitureObserved = false;
            _hasAcceptedMove = false;
            _seenPlacementSerial = 0;

            _hasPlacedLocal = false;
            _snapHullResolved = false;
            _snapHullCollider = null;
            _snapSkinRenderer = null;
            _loggedPoseFallbacks = 0;

            _mountRearExtent = MountRearExtentFallback;
        }

        /// <summary>
        /// Reports the skin outset when the hit is the layout's hull collider and its skin renders.
        /// </summary>
        internal bool TryGetHullSkinOutset(UnityEngine.Collider hit, out float skinOutset)
        {
            skinOutset = 0f;

            UnityEngine.Transform ship = _buildParent;
            if (hit == null || ship == null || !_hasCachedPlacement)
            {
                return false;
            }

            if (!_snapHullResolved)
            {
                _snapHullResolved = true;

                BatteryMountSpec spec = BatteryHullMount.GetSpec(NormalizeLayoutName(_cachedPlacement.Layout.ToString()));
                _snapHullCollider = FindHullCollider(ship, spec.HullColliderPath);
                UnityEngine.Transform skin = string.IsNullOrEmpty(spec.SkinRendererName)
                    ? null
                    : ship.Find(spec.SkinRendererName);
                _snapSkinRenderer = skin != null ? skin.GetComponent<UnityEngine.Renderer>() : null;
                _snapSkinOutset = spec.SkinOutset;
            }

            if (_snapHullCollider == null
                || hit != _snapHullCollider
                || _snapSkinRenderer == null
                || !_snapSkinRenderer.enabled
                || !_snapSkinRenderer.gameObject.activeInHierarchy)
            {
                return false;
            }

            skinOutset = _snapSkinOutset;
            return true;
        }

        /// <summary>
        /// The ship-local pose the registry currently reports, or false when there is
        /// nothing placed or the pose cannot be resolved while the ship is moving.
        /// </summary>
        private bool TryGetPlacedPose(
            UnityEngine.Transform ship,
            out UnityEngine.Vector3 placedPosition,
            out UnityEngine.Vector3 placedEuler,
            out UnityEngine.Vector3 localPosition,
            out UnityEngine.Quaternion localRotation)
        {
            localPosition = UnityEngine.Vector3.zero;
            localRotation = UnityEngine.Quaternion.identity;

            if (!BatteryFurnitureRegistry.TryGetPlacedPose(out placedPosition, out placedEuler)
                || ship == null)
            {
                return false;
            }

            if (!BatteryFurniturePose.IsMoved(placedPosition))
            {
                return true;
            }

            if (!_hasPlacedLocal || !placedPosition.Equals(_placedLocalKeyPosition) || !placedEuler.Equals(_placedLocalKeyEuler))
            {
                // The inverse is only taken while the ship is at rest, and then kept
                // for as long as the placed pose is unchanged.
                if (!IsShipAtRest())
                {
                    return false;
                }

                // Converts the saved pose using the ship's current world position and rotation,
                // which is why the conversion waits for the ship to be idle.
                BatteryFurniturePose.FromSaved(
                    placedPosition,
                    placedEuler,
                    ship.position,
                    ship.rotation,
                    out _placedLocalPosition,
                    out _placedLocalRotation);
                _placedLocalKeyPosition = placedPosition;
                _placedLocalKeyEuler = placedEuler;
                _hasPlacedLocal = true;
            }

            localPosition = _placedLocalPosition;
            localRotation = _placedLocalRotation;
            return true;
        }

        /// <summary>
        /// At rest means the ship animator's base layer is in a state tagged "ShipIdle"; with no
        /// animator the ship counts as at rest.
        /// </summary>
        internal static bool IsShipAtRest()
        {
            StartOfRound round = StartOfRound.Instance;
            Animator animator = round != null ? round.shipAnimator : null;
            return animator == null || animator.GetCurrentAnimatorStateInfo(0).tagHash == ShipIdleTagHash;
        }

        /// <summary>
        /// Applies the placed or default pose to the battery root and keeps the anchor in sync.
        /// </summary>
        private bool ApplyEffectivePlacement()
        {
            if (_root == null || !_hasCachedPlacement)
            {
                return false;
            }

            UnityEngine.Transform ship = _buildParent;
            bool hasRoom = TryGetShipRoomLocal(ship, out UnityEngine.Bounds roomLocal);
            if (_furnitureAnchor != null && NetworkUtils.IsServer())
            {
                EnforceFurniturePlacement(ship, roomLocal, hasRoom);
            }

            ResolveFurniturePose(ship, roomLocal, hasRoom, out UnityEngine.Vector3 localPosition, out UnityEngine.Quaternion localRotation);

            UnityEngine.Transform root = _root.transform;
            bool changed = false;
            if (root.localPosition != localPosition)
            {
                root.localPosition = localPosition;
                changed = true;
            }

            if (root.localRotation != localRotation)
            {
                root.localRotation = localRotation;
                changed = true;
            }

            if (root.localScale != _cachedPlacement.LocalScale)
            {
                root.localScale = _cachedPlacement.LocalScale;
                changed = true;
            }

            SyncFurnitureAnchor(localPosition, localRotation);
            return changed;
        }

        // The saved-placement fallback is logged once per verdict and layout.
        private int _loggedPoseFallbacks;

        /// <summary>
        /// Starts from the default hull pose and switches to the placed pose only when the registry
        /// has a moved pose that Resolve accepts; any other verdict logs once and keeps the
        /// default.
        /// </summary>
        private void ResolveFurniturePose(
            UnityEngine.Transform ship,
            UnityEngine.Bounds roomLocal,
            bool hasRoom,
            out UnityEngine.Vector3 localPosition,
            out UnityEngine.Quaternion localRotation)
        {
            UnityEngine.Vector3 defaultPosition = _cachedPlacement.LocalPosition;
            UnityEngine.Quaternion defaultRotation = _cachedPlacement.LocalRotation;

            localPosition = defaultPosition;
            localRotation = defaultRotation;

            if (!TryGetPlacedPose(ship, out UnityEngine.Vector3 savedPosition, out UnityEngine.Vector3 _, out UnityEngine.Vector3 saved, out UnityEngine.Quaternion savedRotation)
                || !BatteryFurniturePose.IsMoved(savedPosition))
            {
                return;
            }

            if (BatteryFurniturePose.Resolve(
                    true,
                    saved,
                    savedRotation,
                    defaultPosition,
                    defaultRotation,
                    roomLocal,
                    hasRoom,
                    out localPosition,
                    out localRotation,
                    out BatteryPoseVerdict verdict) == BatteryPoseSource.Saved)
            {
                return;
            }

            LogSavedPoseFallbackOnce(saved, verdict);
        }

        /// <summary>
        /// The bit index is verdict × 4 + layout, with layouts outside 0 to 3 folded to 0; a
        /// verdict of 2 on layout 1 uses bit 9.
        /// </summary>
        private void LogSavedPoseFallbackOnce(UnityEngine.Vector3 savedLocalPosition, BatteryPoseVerdict verdict)
        {
            int layout = (int)_cachedPlacement.Layout;
            if (layout < 0 || layout > 3)
            {
                layout = 0;
            }

            int bit = 1 << ((int)verdict * 4 + layout);
            if ((_loggedPoseFallbacks & bit) != 0)
            {
                return;
            }

            _loggedPoseFallbacks |= bit;
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Saved exterior battery pose {FormatLocal(savedLocalPosition)} is {verdict} "
                + $"on the {(ShipLayoutType)layout} hull; using the default hull mount.");
        }

        /// <summary>
        /// Keeps the ship object's own offsets, starting pose and wall offset equal to the
        /// committed pose.
        /// </summary>
        private void SyncFurnitureAnchor(UnityEngine.Vector3 localPosition, UnityEngine.Quaternion localRotation)
        {
            BatteryFurnitureAnchor anchor = _furnitureAnchor;
            if (anchor == null)
            {
                return;
            }

            AutoParentToShip scrap = anchor.Parent;
            if (scrap != null)
            {
                if ((scrap.positionOffset - localPosition).sqrMagnitude > AnchorSnapPositionEpsilonSqr)
                {
                    scrap.positionOffset = localPosition;
                }

                if (UnityEngine.Quaternion.Angle(UnityEngine.Quaternion.Euler(scrap.rotationOffset), localRotation) > AnchorSnapAngleDegrees)
                {
                    scrap.rotationOffset = localRotation.eulerAngles;
                }

                UnityEngine.Vector3 defaultPosition = _cachedPlacement.LocalPosition;
                UnityEngine.Quaternion defaultRotation = _cachedPlacement.LocalRotation;
                if ((scrap.startingPosition - defaultPosition).sqrMagnitude > AnchorSnapPositionEpsilonSqr)
                {
                    scrap.startingPosition = defaultPosition;
                }

                if (UnityEngine.Quaternion.Angle(UnityEngine.Quaternion.Euler(scrap.startingRotation), defaultRotation) > AnchorSnapAngleDegrees)
                {
                    scrap.startingRotation = defaultRotation.eulerAngles;
                }
            }

            PlaceableShipObject placeable = anchor.Placeable;
            float wallOffset = _mountRearExtent * BatteryHullMount.MountScale;
            if (placeable != null && placeable.wallOffset != wallOffset)
            {
                placeable.wallOffset = wallOffset;
            }
        }

        /// <summary>
        /// Server-side judge of furniture moves. The first observation after adoption only records
        /// a baseline: whatever the registry holds then is treated as accepted. Later changes are
        /// judged by EnforceLivePlacement, and mount following runs on every call.
        /// </summary>
        private void EnforceFurniturePlacement(UnityEngine.Transform ship, UnityEngine.Bounds roomLocal, bool hasRoom)
        {
            if (!TryGetPlacedPose(ship, out UnityEngine.Vector3 placedPosition, out UnityEngine.Vector3 placedEuler, out UnityEngine.Vector3 localPosition, out UnityEngine.Quaternion localRotation))
            {
                return;
            }

            if (!_furnitureObserved)
            {
                _furnitureObserved = true;
                _observedPlacedPosition = placedPosition;
                _observedPlacedEuler = placedEuler;
                _hasAcceptedMove = BatteryFurniturePose.IsMoved(placedPosition);
                _acceptedPlacedPosition = placedPosition;
                _acceptedPlacedEuler = placedEuler;

                _enforcedDefaultPosition = _cachedPlacement.LocalPosition;
                _enforcedDefaultRotation = _cachedPlacement.LocalRotation;
                _seenPlacementSerial = BatteryFurnitureRegistry.PlacementSerial;
                return;
            }

            // A new placement arrives with a new serial or a changed placed vector.
            int serial = BatteryFurnitureRegistry.PlacementSerial;
            if (serial != _seenPlacementSerial || placedPosition != _observedPlacedPosition || placedEuler != _observedPlacedEuler)
            {
                _seenPlacementSerial = serial;
                EnforceLivePlacement(ship, roomLocal, hasRoom, placedPosition, placedEuler, localPosition, localRotation);
            }

            FollowMountIfHeld(ship);
        }

        /// <summary>
        /// The new pose is recorded as observed before it is judged, so the same pose is not judged
        /// again next tick. A moved pose is evaluated against the default, the room box and the
        /// configured maximum distance; a valid one becomes the accepted pose and is broadcast,
        /// anything else is refused.
        /// </summary>
        private void EnforceLivePlacement(
            UnityEngine.Transform ship,
            UnityEngine.Bounds roomLocal,
            bool hasRoom,
            UnityEngine.Vector3 placedPosition,
            UnityEngine.Vector3 placedEuler,
            UnityEngine.Vector3 localPosition,
            UnityEngine.Quaternion localRotation)
        {
            _observedPlacedPosition = placedPosition;
            _observedPlacedEuler = placedEuler;

            // Reset is the default by construction; it neither refuses nor disables.
            if (!BatteryFurniturePose.IsMoved(placedPosition))
            {
                _hasAcceptedMove = false;
                return;
            }

            float distance = ShipSystemsBootstrap.BatteryMaxPlacementDistance?.Value ?? BatteryFurniturePose.DefaultMaxPlacementDistance;
            BatteryPoseVerdict verdict = BatteryFurniturePose.EvaluatePlacement(
                localPosition,
                localRotation,
                _cachedPlacement.LocalPosition,
                roomLocal,
                hasRoom,
                BatteryFurniturePose.ClampMaxDistance(distance));

            if (verdict == BatteryPoseVerdict.Valid)
            {
                _hasAcceptedMove = true;
                _acceptedPlacedPosition = placedPosition;
                _acceptedPlacedEuler = placedEuler;
                BroadcastFurniturePose(ShipBuildModeManager.Instance, placedPosition, placedEuler);
                return;
            }

            RefuseFurniturePlacement(ship, localPosition, verdict);
        }

        /// <summary>
        /// Puts the last accepted pose back, or the default when nothing has yet been
        /// accepted this landing.
        /// </summary>
        private void RefuseFurniturePlacement(UnityEngine.Transform ship, UnityEngine.Vector3 refusedLocalPosition, BatteryPoseVerdict verdict)
        {
            UnityEngine.Vector3 placedPosition;
            UnityEngine.Vector3 placedEuler;
            string restored;

            if (_hasAcceptedMove)
            {
                placedPosition = _acceptedPlacedPosition;
                placedEuler = _acceptedPlacedEuler;
                restored = "previous";
            }
            else
            {
                BatteryFurniturePose.ToSaved(_cachedPlacement.LocalPosition, _cachedPlacement.LocalRotation, ship.position, ship.rotation, out placedPosition, out placedEuler);
                restored = "default";
            }

            if (!PlaceFurnitureEverywhere(placedPosition, placedEuler))
            {
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Refused exterior battery placement {FormatLocal(refusedLocalPosition)}: {verdict}; restored {restored}.");
        }

        /// <summary>
        /// When the default mount changes while the item still sits at the previous
        /// default, moves it to the new default.
        /// </summary>
        private void FollowMountIfHeld(UnityEngine.Transform ship)
        {
            UnityEngine.Vector3 defaultPosition = _cachedPlacement.LocalPosition;
            UnityEngine.Quaternion defaultRotation = _cachedPlacement.LocalRotation;
            if (!PoseDiffers(defaultPosition, defaultRotation, _enforcedDefaultPosition, _enforcedDefaultRotation, DefaultChangePositionEpsilonSqr, DefaultChangeDegrees))
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            if (!IsShipAtRest() || (round != null && round.suckingFurnitureOutOfShip))
            {
                return;
            }

            UnityEngine.Vector3 previousDefaultPosition = _enforcedDefaultPosition;
            UnityEngine.Quaternion previousDefaultRotation = _enforcedDefaultRotation;

            _enforcedDefaultPosition = defaultPosition;
            _enforcedDefaultRotation = defaultRotation;

            if (!BatteryFurniturePose.IsMoved(_observedPlacedPosition))
            {
                return;
            }

            BatteryFurniturePose.FromSaved(
                _observedPlacedPosition,
                _observedPlacedEuler,
                ship.position,
                ship.rotation,
                out UnityEngine.Vector3 carriedPosition,
                out UnityEngine.Quaternion carriedRotation);

            if (PoseDiffers(carriedPosition, carriedRotation, previousDefaultPosition, previousDefaultRotation, FollowMountPositionToleranceSqr, FollowMountDegrees))
            {
                return;
            }

            BatteryFurniturePose.ToSaved(
                defaultPosition,
                defaultRotation,
                ship.position,
                ship.rotation,
                out UnityEngine.Vector3 defaultLocalPosition,
                out UnityEngine.Vector3 defaultEuler);

            if (PlaceFurnitureEverywhere(defaultLocalPosition, defaultEuler))
            {
                ShipSystemsBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems.BatteryPlacement] Exterior battery at the previous hull mount follows the {_cachedPlacement.Layout} mount.");
            }
        }

        /// <summary>
        /// Places the object through the build-mode manager, then records the result as observed,
        /// accepted and already seen by serial, so the placement it caused is not judged as a new
        /// move on the next tick; the pose is then broadcast to clients.
        /// </summary>
        private bool PlaceFurnitureEverywhere(UnityEngine.Vector3 placedPosition, UnityEngine.Vector3 placedEuler)
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            PlaceableShipObject placeable = _furnitureAnchor != null ? _furnitureAnchor.Placeable : null;
            if (manager == null || placeable == null)
            {
                return false;
            }

            manager.PlaceShipObject(placedPosition, placedEuler, placeable, false);
            _seenPlacementSerial = BatteryFurnitureRegistry.PlacementSerial;
            _observedPlacedPosition = placedPosition;
            _observedPlacedEuler = placedEuler;
            _hasAcceptedMove = true;
            _acceptedPlacedPosition = placedPosition;
            _acceptedPlacedEuler = placedEuler;
            BroadcastFurniturePose(manager, placedPosition, placedEuler);
            return true;
        }

        /// <summary>
        /// Needs a spawned network object and a local player; the local player's client id is
        /// passed along with the placement.
        /// </summary>
        private void BroadcastFurniturePose(ShipBuildModeManager manager, UnityEngine.Vector3 placedPosition, UnityEngine.Vector3 placedEuler)
        {
            Unity.Netcode.NetworkObject netObject = _furnitureAnchor != null ? _furnitureAnchor.NetObject : null;
            GameNetworkManager network = GameNetworkManager.Instance;

            if (manager == null || netObject == null || !netObject.IsSpawned || network == null || network.localPlayerController == null)
            {
                return;
            }

            manager.PlaceShipObjectClientRpc(
                placedPosition,
                placedEuler,
                new NetworkObjectReference(netObject),
                (int)network.localPlayerController.playerClientId);
        }

        /// <summary>
        /// True when the positions differ by more than the squared tolerance or the rotations by
        /// more than the angle tolerance.
        /// </summary>
        private static bool PoseDiffers(
            UnityEngine.Vector3 positionA,
            UnityEngine.Quaternion rotationA,
            UnityEngine.Vector3 positionB,
            UnityEngine.Quaternion rotationB,
            float positionToleranceSqr,
            float angleToleranceDegrees)
        {
            return (positionA - positionB).sqrMagnitude > positionToleranceSqr
                || UnityEngine.Quaternion.Angle(rotationA, rotationB) > angleToleranceDegrees;
        }

        /// <summary>
        /// The ship's inner room bounds expressed in the ship's local space.
        /// </summary>
        private static bool TryGetShipRoomLocal(UnityEngine.Transform ship, out UnityEngine.Bounds roomLocal)
        {
            roomLocal = default;
            if (ship == null || !TryGetShipInnerRoomBounds(out UnityEngine.Bounds room))
            {
                return false;
            }

            UnityEngine.Quaternion inverse = UnityEngine.Quaternion.Inverse(ship.rotation);
            UnityEngine.Vector3 shipPosition = ship.position;
            UnityEngine.Vector3 min = room.min;
            UnityEngine.Vector3 max = room.max;
            for (int i = 0; i < 8; i++)
            {
                UnityEngine.Vector3 corner = new UnityEngine.Vector3(
                    (i & 4) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 1) == 0 ? min.z : max.z);
                UnityEngine.Vector3 local = inverse * (corner - shipPosition);
                if (i == 0)
                {
                    roomLocal = new UnityEngine.Bounds(local, UnityEngine.Vector3.zero);
                }
                else
                {
                    roomLocal.Encapsulate(local);
                }
            }

            return true;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point stable in logs regardless of the player's
        /// locale.
        /// </summary>
        private static string FormatLocal(UnityEngine.Vector3 local)
        {
            return $"({local.x.ToString("0.000", CultureInfo.InvariantCulture)}, {local.y.ToString("0.000", CultureInfo.InvariantCulture)}, {local.z.ToString("0.000", CultureInfo.InvariantCulture)})";
        }

        private void TickLocalRestoreInteraction()
        {
            if (!_controller.RestoreObjectiveActive && !_controller.BatteryBroken && _controller.ShipPowerOnline)
            {
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || localPlayer.isPlayerDead)
            {
                return;
            }
        }

        /// <summary>
        /// Builds the restore socket trigger once on the interact layer at the socket point.
        /// ConfigureHoldTrigger marks it interactable, so it is switched off again right after;
        /// UpdateSocketTriggerState enables it only while the battery needs restoring.
        /// </summary>
        private void BuildSocketInteract()
        {
            if (_root == null || _socketTrigger != null)
            {
                return;
            }

            GameObject interact = new GameObject("BatterySocketInteract");
            interact.transform.SetParent(_root.transform, false);
            interact.transform.localPosition = BatteryHullMount.SocketLocalPosition;
            interact.layer = FuelRuntimeUtility.InteractLayer;
            FuelRuntimeUtility.SetTagSafe(interact, "InteractTrigger");
            BoxCollider collider = interact.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = new Vector3(1.8f, 1.5f, 1.2f);
            _socketTriggerCollider = collider;
            _socketTrigger = interact.AddComponent<InteractTrigger>();

            ConfigureHoldTrigger(
                _socketTrigger,
                ShipSystemsBootstrap.BatteryRestoreHoldSeconds.Value);
            _socketTrigger.onInteract.AddListener(OnSocketInteract);
            // Starts disabled and collider-off until the battery needs restoring.
            _socketTrigger.interactable = false;
            _socketTriggerAction = BatterySocketAction.None;
            collider.enabled = false;
        }

        /// <summary>
        /// Fixed 16-slot buffer for the enemy contact raycast in IsEnemyAbleToHitBattery.
        /// </summary>
        private static readonly UnityEngine.RaycastHit[] s_contactHits = new UnityEngine.RaycastHit[16];

        /// <summary>
        /// Whether the given transform is this station's own restore socket trigger.
        /// </summary>
        internal bool OwnsInteractTrigger(Transform target)
        {
            return target != null && _socketTrigger != null && target == _socketTrigger.transform;
        }

        /// <summary>
        /// Hold times below 0.5 s are raised to 0.5 s. Each event object is created when missing so
        /// adding a listener and the trigger's own invocation never meet null.
        /// </summary>
        private static void ConfigureHoldTrigger(InteractTrigger trigger, float holdSeconds)
        {
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = true;
            trigger.timeToHold = Mathf.Max(0.5f, holdSeconds);
            trigger.timeToHoldSpeedMultiplier = 1f;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 0.5f;
            trigger.disableTriggerMesh = true;

            if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
            if (trigger.onInteractEarly == null) trigger.onInteractEarly = new InteractEvent();
            if (trigger.onInteractEarlyOtherClients == null) trigger.onInteractEarlyOtherClients = new InteractEvent();
            if (trigger.onStopInteract == null) trigger.onStopInteract = new InteractEvent();
            if (trigger.onCancelAnimation == null) trigger.onCancelAnimation = new InteractEvent();
            if (trigger.holdingInteractEvent == null) trigger.holdingInteractEvent = new InteractEventFloat();

            ApplyInteractionIcons(trigger);
        }

        /// <summary>
        /// Borrows the local player's grab icon for both hover states; when an icon is already set,
        /// or no local player exists yet, this call leaves the icons as they are.
        /// </summary>
        private static void ApplyInteractionIcons(InteractTrigger trigger)
        {
            if (trigger == null || trigger.hoverIcon != null)
            {
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
            if (localPlayer?.grabItemIcon == null)
            {
                return;
            }

            trigger.hoverIcon = localPlayer.grabItemIcon;
            trigger.disabledHoverIcon = localPlayer.grabItemIcon;
        }

        /// <summary>
        /// While the battery is intact and powered the socket is off. Otherwise the collider is
        /// enabled and the local player's prompt is evaluated every tick; hold time,
        /// interactability and the three tips follow the prompt.
        /// </summary>
        private void UpdateSocketTriggerState()
        {
            if (_socketTrigger == null)
            {
                return;
            }

            if (!_controller.BatteryBroken && _controller.ShipPowerOnline)
            {
                _socketTrigger.interactable = false;
                _socketTriggerAction = BatterySocketAction.None;
                if (_socketTriggerCollider != null)
                {
                    _socketTriggerCollider.enabled = false;
                }

                return;
            }

            if (_socketTriggerCollider != null)
            {
                _socketTriggerCollider.enabled = true;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            BatterySocketPrompt prompt = EvaluateSocketPrompt(localPlayer);
            if (prompt.Action != _socketTriggerAction)
            {
                _socketTriggerAction = prompt.Action;

                // Switching the socket action must not inherit a hold already in flight.
                if (localPlayer != null
                    && localPlayer.hoveringOverTrigger == _socketTrigger
                    && HUDManager.Instance != null)
                {
                    HUDManager.Instance.holdFillAmount = 0f;
                }
            }

            // The technician repair hold is at least 1 s; the ordinary restore hold is at least
            // 0.5 s.
            _socketTrigger.timeToHold = prompt.UsesTechnicianRepairHold
                ? Mathf.Max(1f, ShipSystemsBootstrap.TechnicianRepairHoldSeconds.Value)
                : Mathf.Max(0.5f, ShipSystemsBootstrap.BatteryRestoreHoldSeconds.Value);
            _socketTrigger.interactable = prompt.Interactable;
            // Tips are compared by reference and assigned only when the prompt returns a different
            // string object.
            if (!ReferenceEquals(_socketTrigger.hoverTip, prompt.HoverTip))
            {
                _socketTrigger.hoverTip = prompt.HoverTip;
            }

            if (!ReferenceEquals(_socketTrigger.holdTip, prompt.HoldTip))
            {
                _socketTrigger.holdTip = prompt.HoldTip;
            }

            if (!ReferenceEquals(_socketTrigger.disabledHoverTip, prompt.DisabledHoverTip))
            {
                _socketTrigger.disabledHoverTip = prompt.DisabledHoverTip;
            }
        }

        /// <summary>
        /// Decides what the local player may do at the socket this tick. The Technician
        /// entitlement is only checked when the prompt needs it.
        /// </summary>
        private BatterySocketPrompt EvaluateSocketPrompt(PlayerControllerB player)
        {
            bool broken = _controller.BatteryBroken;
            bool noPower = broken || !_controller.ShipPowerOnline;
            bool batteryFree = _controller.BatteryFreeRepairAvailable;
            bool alive = player != null && !player.isPlayerDead;
            BatterySocketHeldItem held = noPower && alive
                ? _controller.GetHeldSocketItem(player)
                : BatterySocketHeldItem.None;
            bool ownsTechnician = BatterySocketPrompt.NeedsTechnicianEntitlement(
                    noPower, broken, batteryFree, alive, held)
                && TechnicianUpgradeBridge.CanRepairBatteries(player);
            return BatterySocketPrompt.Decide(
                noPower, broken, batteryFree, alive, held, ownsTechnician);
        }

        /// <summary>
        /// Only the local player's interaction counts; the freshly evaluated action must equal the
        /// action the trigger was showing, so a hold begun under one prompt never completes a
        /// different action. Dock requests a restore and TechnicianRepair requests a repair; other
        /// actions do nothing.
        /// </summary>
        public void OnSocketInteract(PlayerControllerB player)
        {
            if (player == null || player != GameNetworkManager.Instance?.localPlayerController)
            {
                return;
            }

            // The prompt is re-evaluated here rather than taken from the last tick.
            BatterySocketPrompt prompt = EvaluateSocketPrompt(player);
            if (prompt.Action != _socketTriggerAction)
            {
                return;
            }

            if (prompt.Action == BatterySocketAction.Dock)
            {
                _controller.RequestBatteryRestoreFromLocalPlayer();
                return;
            }

            if (prompt.Action == BatterySocketAction.TechnicianRepair)
            {
                _controller.RequestTechnicianBatteryRepairFromLocalPlayer();
            }
        }

        /// <summary>
        /// Clones the replaceable cell at its mounted pose as a free object with its world scale,
        /// gives it the non-working look and the Props layer (6 when that name is missing),
        /// measures its mesh bounds in its own space, finds a landing and adds a motion component
        /// that starts elapsedSeconds into the fall so a deferred spawn catches up. Returns a
        /// timing string, or null when a drop exists or there is no cell.
        /// </summary>
        private string SpawnBrokenBatteryDrop(float elapsedSeconds)
        {
            if (_brokenBatteryDrop != null || _replaceableCell == null)
            {
                return null;
            }

            long cloneStart = Stopwatch.GetTimestamp();
            Transform cellTransform = _replaceableCell.transform;
            _brokenBatteryDrop = UnityEngine.Object.Instantiate(
                _replaceableCell,
                cellTransform.position,
                cellTransform.rotation);
            _brokenBatteryDrop.name = "BrokenShipBatteryDrop";
            _brokenBatteryDrop.transform.localScale = cellTransform.lossyScale;
            _brokenBatteryDrop.SetActive(true);
            BatteryAssetLoader.SetWorking(_brokenBatteryDrop, false);
            SetLayerRecursive(_brokenBatteryDrop, ResolveLayer("Props", 6));
            double cloneMilliseconds = ElapsedMilliseconds(cloneStart);

            long measureStart = Stopwatch.GetTimestamp();
            Vector3 start = cellTransform.position;
            Quaternion mounted = cellTransform.rotation;
            Transform dropTransform = _brokenBatteryDrop.transform;
            Bounds dropLocalBounds;
            if (TryMeasureLocalMeshExtremes(dropTransform, _brokenBatteryDrop, includeInactive: false, out Vector3 dropLocalMin, out Vector3 dropLocalMax))
            {
                // A zero-size box stands in when no mesh can be measured.
                dropLocalBounds = new Bounds((dropLocalMin + dropLocalMax) * 0.5f, dropLocalMax - dropLocalMin);
            }
            else
            {
                dropLocalBounds = default;
            }

            BatteryDropResult landing = ResolveDropLanding(start, mounted, dropLocalBounds, dropTransform.lossyScale);
            BatteryDropMotion motion = _brokenBatteryDrop.AddComponent<BatteryDropMotion>();
            motion.Initialize(start, mounted, landing.End, landing.Rotation, elapsedSeconds);

            double motionMilliseconds = ElapsedMilliseconds(measureStart);

            _brokenSmokePending = true;

            // Only for the log line: whether the landing point ended up inside the ship room.
            bool insideInnerRoom = TryGetShipInnerRoomBounds(out Bounds innerRoom)
                && BatteryExteriorPlacement.IsInsideShipRoom(innerRoom, landing.End, BatteryExteriorPlacement.DropRoomMargin);
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Battery] Broken battery drop: ground={landing.Ground}, end={landing.End}, "
                + $"insideShipRoom={insideInnerRoom}, "
                + $"pose={landing.Pose}, clear={landing.Clear}, candidates={landing.Candidates}, rejectedRoom={landing.RejectedRoom}, "
                + $"rejectedBlocked={landing.RejectedBlocked}, rejectedSupport={landing.RejectedSupport}, rejectedPath={landing.RejectedPath}.");

            return $"clone={cloneMilliseconds:0.00}ms, landing={motionMilliseconds:0.00}ms, fallElapsed={elapsedSeconds:0.000}s";
        }

        /// <summary>
        /// The outward direction of the battery's hull mount.
        /// </summary>
        private Vector3 MountFallbackOutward()
        {
            if (_root == null)
            {
                return Vector3.forward;
            }

            return BatteryHullMount.MountOutward(_root.transform.rotation);
        }

        /// <summary>
        /// Samples the ground around the socket and resolves where the dropped cell lands.
        /// </summary>
        private BatteryDropResult ResolveDropLanding(Vector3 start, Quaternion mounted, Bounds localBounds, Vector3 scale)
        {
            bool hasInnerRoom = TryGetShipInnerRoomBounds(out Bounds innerRoom);
            Vector3 outward = MountFallbackOutward();
            outward.y = 0f;
            outward = outward.sqrMagnitude > FollowMountPositionToleranceSqr
                ? outward.normalized
                : Vector3.forward;
            Vector3 dropOutward = hasInnerRoom
                ? BatteryExteriorPlacement.OutwardDirection(innerRoom, _socketWorldPosition, outward)
                : outward;

            // Cleared first so slots whose ray missed read as no hit rather than last break's
            // data.
            Array.Clear(_dropRayHits, 0, _dropRayHits.Length);
            StartOfRound round = StartOfRound.Instance;
            int obstacleMask = 0;
            int walkableMask = 0;
            try
            {
                if (round != null)
                {
                    obstacleMask = round.collidersAndRoomMaskAndDefault
                        | (1 << ResolveLayer("Railing", RailingLayerFallback));
                    walkableMask = round.walkableSurfacesMask;
                    for (int lateralIndex = 0; lateralIndex < BatteryDropSearch.LateralCount; lateralIndex++)
                    {
                        for (int distanceIndex = 0; distanceIndex < BatteryDropSearch.DistanceCount; distanceIndex++)
                        {
                            // Casts 5 lateral steps by 35 distances, 175 rays, filling the fixed
                            // candidate array by index.
                            Vector3 rayOrigin = BatteryDropSearch.RayOrigin(_socketWorldPosition, dropOutward, lateralIndex, distanceIndex);
                            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, BatteryDropSearch.RayLength, walkableMask, QueryTriggerInteraction.Ignore))
                            {
                                _dropRayHits[BatteryDropSearch.CandidateIndex(lateralIndex, distanceIndex)] = new BatteryDropCandidate
                                {
                                    Hit = true,
                                    Point = hit.point,
                                    Normal = hit.normal,
                                };
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The sink centre sits at the stand's local height under the socket but keeps the
            // socket's exact x and z.
            Vector3 sinkCenter = _root != null
                ? _root.transform.TransformPoint(new Vector3(BatteryHullMount.SocketLocalPosition.x, SabotageStandLocalPosition.y, BatteryHullMount.SocketLocalPosition.z))
                : _socketWorldPosition + Vector3.down * 0.9f;
            sinkCenter.x = _socketWorldPosition.x;
            sinkCenter.z = _socketWorldPosition.z;

            PhysicsDropProbe probe = new PhysicsDropProbe(obstacleMask, walkableMask);
            return BatteryDropSearch.Resolve(
                ref probe,
                _dropRayHits,
                localBounds,
                scale,
                start,
                mounted,
                hasInnerRoom,
                innerRoom,
                sinkCenter,
                dropOutward,
                _dropGroundCandidates);
        }

        /// <summary>
        /// Gives the drop search physics queries: box overlap against obstacles (including the
        /// railing layer) and ground height against walkable surfaces, both ignoring triggers.
        /// </summary>
        private readonly struct PhysicsDropProbe : IBatteryDropProbe
        {
            private readonly int _obstacleMask;
            private readonly int _walkableMask;

            internal PhysicsDropProbe(int obstacleMask, int walkableMask)
            {
                _obstacleMask = obstacleMask;
                _walkableMask = walkableMask;
            }

            public bool Overlaps(Vector3 centre, Vector3 halfExtents, Quaternion rotation)
            {
                return Physics.CheckBox(centre, halfExtents, rotation, _obstacleMask, QueryTriggerInteraction.Ignore);
            }

            /// <summary>
            /// Reports the height of the first walkable surface within the distance below the
            /// origin, or 0 with false when nothing is hit.
            /// </summary>
            public bool TryGroundHeight(Vector3 origin, float distance, out float height)
            {
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, distance, _walkableMask, QueryTriggerInteraction.Ignore))
                {
                    height = hit.point.y;
                    return true;
                }

                height = 0f;
                return false;
            }
        }

        /// <summary>
        /// Moves the broken loop back under the root before destroying the drop so the source is
        /// not destroyed with it; with no root it is moved to the scene root.
        /// </summary>
        private void DestroyBrokenDrop()
        {
            if (_brokenLoopSource != null)
            {
                _brokenLoopSource.Stop();
                _brokenLoopSource.transform.SetParent(_root != null ? _root.transform : null, false);
            }

            if (_brokenBatteryDrop != null)
            {
                Object.Destroy(_brokenBatteryDrop);
            }

            _brokenBatteryDrop = null;
            _brokenBatterySmoke = null;
            _brokenSmokePending = false;
        }

        /// <summary>
        /// Adds a trigger box on layer 19 fitted to the battery body's renderer bounds in root
        /// space; when the bounds are unavailable the box keeps its default size. The receiver
        /// component is given this station and the enabled state is set at once.
        /// </summary>
        private void BuildDamageReceiver()
        {
            GameObject receiver = new GameObject("BatteryDamageReceiver");
            receiver.transform.SetParent(_root.transform, false);
            receiver.layer = 19;

            _damageCollider = receiver.AddComponent<UnityEngine.BoxCollider>();
            _damageCollider.isTrigger = true;

            if (BatteryAssetLoader.TryGetLocalRendererBounds(_root.transform, _batteryBody, out UnityEngine.Bounds bounds))
            {
                _damageCollider.center = bounds.center;
                _damageCollider.size = bounds.size;
            }

            BatteryDamageReceiver component = receiver.AddComponent<BatteryDamageReceiver>();
            component.Station = this;
            UpdateDamageReceiver();
        }

        /// <summary>
        /// The receiver is disabled while broken, which makes DamageAvailable false and stops
        /// further damage until the battery is restored.
        /// </summary>
        private void UpdateDamageReceiver()
        {
            if (_damageCollider != null)
            {
                _damageCollider.enabled = !_controller.BatteryBroken;
            }
        }

        /// <summary>
        /// Nearest point on the damage box to the origin, so reach is measured to the battery's
        /// surface rather than its socket; the socket is used before the box exists.
        /// </summary>
        internal Vector3 DamagePoint(Vector3 origin)
        {
            if (_damageCollider == null)
            {
                return _socketWorldPosition;
            }

            return _damageCollider.ClosestPoint(origin);
        }

        internal bool DamageAvailable => _root != null && _damageCollider != null && _damageCollider.enabled;

        internal static event Action HitPresented;

        /// <summary>
        /// Raises the static event for any subscriber that presents a hit.
        /// </summary>
        internal void NotifyHitPresented()
        {
            HitPresented?.Invoke();
        }

        /// <summary>
        /// Non-finite origins are rejected. An unblocked line within reach is a hit; a blocked line
        /// counts only for blasts whose line the hull does not cover, and only when every blocker
        /// belongs to the ship. A full hit buffer is refused because blockers beyond it could not
        /// be checked.
        /// </summary>
        internal bool CanHitFrom(Vector3 origin, float reach, bool blast = false)
        {
            if (!DamageAvailable || !IsFinite(origin))
            {
                return false;
            }

            Vector3 damagePoint = DamagePoint(origin);
            float distance = Vector3.Distance(origin, damagePoint);
            if (distance > reach)
            {
                return false;
            }

            // With no round every layer blocks the line.
            int obstacleMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : ~0;
            if (!Physics.Linecast(origin, damagePoint, obstacleMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            Transform ship = _buildParent;
            if (!blast || ship == null
                || ShipHullIsCover(
                    !TryGetShipInnerRoomBounds(out Bounds innerRoom) || innerRoom.Contains(origin),
                    origin,
                    damagePoint,
                    BatteryHullMount.MountOutward(_root.transform.rotation)))
            {
                return false;
            }

            // A blast reaches through the line only when every blocker belongs to the ship.
            Vector3 direction = distance > 0f ? (damagePoint - origin) * (1f / distance) : Vector3.zero;
            int hitCount = Physics.RaycastNonAlloc(
                origin,
                direction,
                s_coverHits,
                distance,
                obstacleMask,
                QueryTriggerInteraction.Ignore);

            if (hitCount == s_coverHits.Length)
            {
                return false;
            }

            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = s_coverHits[i].collider;
                if (collider == null || !collider.transform.IsChildOf(ship))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether the hull shields the battery from a blast. An origin inside the room is
        /// always covered. An origin on the mount's outward side is never covered. Behind the hull,
        /// a blast at least 45° above the battery is not covered: for a leg of (1, 2, -1) with
        /// outward (0, 0, 1), the dot is -1 and the rise 2 exceeds the 1.41 horizontal run.
        /// </summary>
        internal static bool ShipHullIsCover(
            bool originInsideShipRoom,
            Vector3 origin,
            Vector3 damagePoint,
            Vector3 mountOutward)
        {
            if (originInsideShipRoom)
            {
                return true;
            }

            Vector3 leg = origin - damagePoint;
            if (Vector3.Dot(leg, mountOutward) >= 0f)
            {
                return false;
            }

            // A blast steeply above the battery is not covered by the hull.
            float horizontal = Mathf.Sqrt(leg.x * leg.x + leg.z * leg.z);
            if (leg.y > 0f && leg.y >= horizontal)
            {
                return false;
            }

            return true;
        }

        private static bool IsFinite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z)
                && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Full damage of 100 within the kill range; beyond it the damage is ceil(n / 20) clamped
        /// to 1..10, so 50 gives 3, 5 gives 1 and 300 gives 10.
        /// </summary>
        internal static int ExplosionDamage(float distance, float killRange, int nonLethalDamage)
        {
            if (distance <= killRange)
            {
                return 100;
            }

            if (nonLethalDamage <= 0)
            {
                return 0;
            }

            return Mathf.Clamp(Mathf.CeilToInt(nonLethalDamage / 20f), 1, 10);
        }

        /// <summary>
        /// Reach is the larger of the two ranges, and damage is computed from the distance to the
        /// nearest box point.
        /// </summary>
        internal bool HitFromExplosion(Vector3 origin, float killRange, float damageRange, int nonLethalDamage)
        {
            if (damageRange <= 0f || !CanHitFrom(origin, Mathf.Max(killRange, damageRange), blast: true))
            {
                return false;
            }

            int damage = ExplosionDamage(Vector3.Distance(origin, DamagePoint(origin)), killRange, nonLethalDamage);
            return damage > 0 && ApplyDamage(damage, "explosion");
        }

        /// <summary>
        /// Server-only damage path. Damage is shaped by the modifier, stale hits decay first, and
        /// the hit adds 1 to 100 points. With 6 required and 5 stored, a sabotage hit of 1 checks
        /// the attacker's Surge Guard first; a discharge keeps the total at 5. Otherwise critical
        /// is reached at half (3 of 6), and reaching 6 breaks the battery and resets the count.
        /// Nothing is taken once this round's break is spent.
        /// </summary>
        internal bool ApplyDamage(int damage, string reason, bool sabotage = false, EnemyAI attacker = null)
        {
            if (!ShipSystemsController.IsServerRuntime() || !DamageAvailable || damage <= 0 || _controller.BatteryBreakSpentThisRound)
            {
                return false;
            }

            int acceptedDamage = DamageModifier?.ModifyDamage(damage) ?? damage;
            DecaySabotageHits();
            int filledHit = Mathf.Clamp(acceptedDamage, 1, 100);
            int requiredHits = GetRequiredSabotageHits();
            // A Surge Guard is checked before the breaking hit lands; a discharge leaves
            // the battery one hit short of breaking.
            if (sabotage
                && attacker != null
                && _sabotageHits + filledHit >= requiredHits
                && _controller.TryDischargeSurgeGuard(attacker, _socketWorldPosition, requiredHits))
            {
                _sabotageHits = Mathf.Max(0, requiredHits - 1);
                _lastSabotageHitAt = Time.unscaledTime;
                ClearContactGrace();
                return true;
            }

            _sabotageHits += filledHit;
            _lastSabotageHitAt = Time.unscaledTime;
            ClearContactGrace();
            // Critical is reached when the accumulated total is at least half the required hits.
            bool criticalThisHit = _sabotageHits * 2 >= requiredHits;
            ShipSystemsBootstrap.Log?.LogInfo(acceptedDamage == damage
                ? $"[MITEZOShipSystems.BatteryDamage] {reason}: damage={acceptedDamage}, accumulated={_sabotageHits}/{requiredHits}, critical={criticalThisHit}."
                : $"[MITEZOShipSystems.BatteryDamage] {reason}: damage={acceptedDamage}, accumulated={_sabotageHits}/{requiredHits}, critical={criticalThisHit}, shield {damage}->{acceptedDamage}.");

            if (sabotage)
            {
                // Sabotage feedback includes the current saboteur count at the socket; other
                // damage uses the plain feedback.
                _controller.PlayBatterySabotageFeedback(_socketWorldPosition, _currentSaboteurs.Count, criticalThisHit);
            }
            else
            {
                _controller.PlayBatteryDamageFeedback(criticalThisHit);
            }

            if (!_criticalAnnounced && criticalThisHit)
            {
                _criticalAnnounced = true;
                _controller.NotifyBatteryCriticalFromServer();
            }

            // The count resets before BreakBattery so a later restore starts from zero; the
            // receiver is disabled and all saboteurs released right after.
            if (_sabotageHits >= requiredHits)
            {
                _sabotageHits = 0;
                _controller.BreakBattery(reason);
                UpdateDamageReceiver();
                ResetSaboteurTracking();
            }

            return true;
        }

        /// <summary>
        /// Configured interval with a floor of 0.8 s and a 1.6 s default; the damage modifier is
        /// applied after the floor, so it can shorten the interval below 0.8 s.
        /// </summary>
        private static float GetHitIntervalSeconds()
        {
            float interval = Mathf.Max(0.8f, ShipSystemsBootstrap.BatteryHitIntervalSeconds?.Value ?? 1.6f);
            return DamageModifier?.ModifyHitInterval(interval) ?? interval;
        }

        /// <summary>
        /// Resets hits and the critical flag once 25 s have passed since the last hit, so an attack
        /// that stops and restarts later starts over.
        /// </summary>
        private void DecaySabotageHits()
        {
            if (_sabotageHits > 0 && Time.unscaledTime - _lastSabotageHitAt >= SabotageHitDecaySeconds)
            {
                _sabotageHits = 0;
                _criticalAnnounced = false;
            }
        }

        /// <summary>
        /// Configured hits with a default of 6 and a minimum of 1.
        /// </summary>
        private int GetRequiredSabotageHits()
        {
            int configuredHits = ShipSystemsBootstrap.BatteryHitsToBreak?.Value ?? 6;
            return Mathf.Max(1, configuredHits);
        }

        /// <summary>
        /// Enemies whose type derives from a base named "BundyAIBase" get the public swing-pulse
        /// hook with the socket position, but only when an attack is triggered. Masked enemies are
        /// turned to face the socket; sendPoseRpc sends the standing, hands-out pose to clients and
        /// triggerAttack plays the hit animation. Other enemies get nothing.
        /// </summary>
        private void PlaySabotageAnimation(EnemyAI enemy, bool sendPoseRpc, bool triggerAttack)
        {
            if (!(enemy is MaskedPlayerEnemy)
                && enemy != null
                && !enemy.isEnemyDead
                && triggerAttack
                && TryGetBundySiegeMethods(
                    enemy,
                    out MethodInfo swingPulseMethod,
                    out MethodInfo animationStoppedMethod)
                && swingPulseMethod != null)
            {
                try
                {
                    swingPulseMethod.Invoke(enemy, new object[] { _socketWorldPosition });
                    if (ShipSystemsBootstrap.VerboseLogging?.Value ?? false)
                    {
                        ShipSystemsBootstrap.Log.LogInfo(
                            $"[MITEZOShipSystems] Drove Bundy battery siege swing pulse at {_socketWorldPosition}.");
                    }
                }
                catch
                {
                }

                return;
            }

            if (enemy is not MaskedPlayerEnemy masked || masked.isEnemyDead)
            {
                return;
            }

            try
            {
                masked.transform.LookAt(new Vector3(_socketWorldPosition.x, masked.transform.position.y, _socketWorldPosition.z));
                masked.transform.eulerAngles = new Vector3(0f, masked.transform.eulerAngles.y, 0f);
                if (sendPoseRpc)
                {
                    masked.SetRunningClientRpc(false);
                    masked.SetHandsOutClientRpc(true);
                }

                if (triggerAttack)
                {
                    masked.GetComponentInChildren<Animator>()?.SetTrigger("HitEnemy");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends the siege animation through the hook when the type has it, or lowers a masked
        /// enemy's hands; exceptions are swallowed.
        /// </summary>
        private static void StopSabotageAnimation(EnemyAI enemy)
        {
            if (!(enemy is MaskedPlayerEnemy)
                && enemy != null
                && !enemy.isEnemyDead
                && TryGetBundySiegeMethods(
                    enemy,
                    out MethodInfo _,
                    out MethodInfo animationStoppedMethod)
                && animationStoppedMethod != null)
            {
                try
                {
                    animationStoppedMethod.Invoke(enemy, null);
                }
                catch
                {
                }

                return;
            }

            if (enemy is not MaskedPlayerEnemy masked || masked.isEnemyDead)
            {
                return;
            }

            try
            {
                masked.SetHandsOutClientRpc(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches the type chain for the base named "BundyAIBase" and returns true when it
        /// exists, even if either method is missing, in which case that out is null. One base type
        /// is cached at a time; a different matching type replaces the cache.
        /// </summary>
        private static bool TryGetBundySiegeMethods(
            EnemyAI enemy,
            out MethodInfo swingPulseMethod,
            out MethodInfo animationStoppedMethod)
        {
            swingPulseMethod = null;
            animationStoppedMethod = null;
            if (enemy == null)
            {
                return false;
            }

            Type type = enemy.GetType();
            while (type != null && !string.Equals(type.Name, "BundyAIBase", StringComparison.Ordinal))
            {
                type = type.BaseType;
            }

            if (type == null)
            {
                return false;
            }

            if (!_bundySiegeMethodsResolved || _bundySiegeBaseType != type)
            {
                _bundySiegeMethodsResolved = true;
                _bundySiegeBaseType = type;
                _bundySiegeSwingPulseMethod = null;
                _bundySiegeAnimationStoppedMethod = null;
                try
                {
                    _bundySiegeSwingPulseMethod = type.GetMethod(
                        "OnBatterySiegeSwingPulse",
                        BindingFlags.Instance | BindingFlags.Public,
                        null,
                        new[] { typeof(Vector3) },
                        null);
                    _bundySiegeAnimationStoppedMethod = type.GetMethod(
                        "OnBatterySiegeAnimationStopped",
                        BindingFlags.Instance | BindingFlags.Public,
                        null,
                        Type.EmptyTypes,
                        null);
                }
                catch
                {
                }
            }

            swingPulseMethod = _bundySiegeSwingPulseMethod;
            animationStoppedMethod = _bundySiegeAnimationStoppedMethod;
            return true;
        }

        private static bool HasActiveChild(Transform root, string name)
        {
            Transform child = FindChildByName(root, name);
            return child != null && child.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Tries a direct child path first, which is case-sensitive, then searches every descendant
        /// including inactive ones without regard to case; the root itself is part of that search.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            Transform direct = root.Find(name);
            if (direct != null)
            {
                return direct;
            }

            Transform[] allChildren = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allChildren.Length; i++)
            {
                Transform child = allChildren[i];
                if (child != null && string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the enemy type's display name, then the object name, then "enemy".
        /// </summary>
        private static string GetEnemyName(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return "enemy";
            }

            if (enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName))
            {
                return enemy.enemyType.enemyName;
            }

            return enemy.name ?? "enemy";
        }

        /// <summary>
        /// Opens the dev editor: an empty layout name means the active layout. The stored or
        /// authored pose is applied, the start pose is kept for cancel, the player's input is
        /// frozen and the gameplay camera is moved to orbit the battery.
        /// </summary>
        internal void StartDebugPlacement(string layoutName)
        {
            if (_root == null)
            {
                SetDebugStatus("land the ship before placing the battery", 3f);
                return;
            }

            string layout = string.IsNullOrWhiteSpace(layoutName) ? ResolveActiveLayout().ToString() : layoutName;
            _placementLayout = NormalizeLayoutName(layout);
            ApplyPlacementForLayout(_placementLayout);
            _placementStartLocalPosition = _root.transform.localPosition;
            _placementStartLocalRotation = _root.transform.localRotation;
            _placementStartLocalScale = _root.transform.localScale;
            _placementActive = true;
            _placementViewYaw = 0f;
            _placementViewPitch = 0f;
            BeginPlacementInputCapture();
            EnsurePlacementCamera();
            UpdatePlacementCameraPose();
            SetDebugStatus("editing " + _placementLayout, 2f);
            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems.BatteryPlacement] debug placement in effect (editor): layout={_placementLayout} pos={_root.transform.localPosition} "
                + $"euler={_root.transform.localEulerAngles} scale={_root.transform.localScale} file={DevPlacementProfilePath}.");
        }

        /// <summary>
        /// Forces a full placement refresh and shows the layout being previewed.
        /// </summary>
        internal void ShowDebugPreview()
        {
            if (_root == null)
            {
                SetDebugStatus("land the ship before previewing the battery", 3f);
                return;
            }

            ApplyCurrentLayoutPlacement(force: true);
            SetDebugStatus("preview " + NormalizeLayoutName(ResolveActiveLayout().ToString()), 2f);
        }

        /// <summary>
        /// While editing this cancels the edit; otherwise it only posts a status line.
        /// </summary>
        internal void ClearDebugPreview()
        {
            if (_placementActive)
            {
                CancelDebugPlacement();
                return;
            }

            SetDebugStatus("battery preview cleared", 1.5f);
        }

        /// <summary>
        /// Three lines: the active layout and state, the dev-or-authored source for each layout,
        /// and the control help while editing.
        /// </summary>
        internal string GetDebugStatus()
        {
            string layout = _root != null ? NormalizeLayoutName(ResolveActiveLayout().ToString()) : "unavailable";
            string state = _placementActive
                ? "editing " + _placementLayout
                : Time.unscaledTime <= _debugStatusVisibleUntil ? _debugStatus : "ready";
            string status = "Battery " + layout + ": " + state + "\nDev poses " + BuildDevPoseStatus();
            if (_placementActive)
            {
                status += "\nControls WASD move, Q/E height, F/G pitch X, R/T yaw Y, Z/X roll Z, C/V scale, Enter save, Esc cancel";
            }

            return status;
        }

        internal void RotateDebugPlacement(float xDegrees, float yDegrees, float zDegrees)
        {
            if (!TryUseActiveDebugPlacement("rotating the battery"))
            {
                return;
            }

            NudgePlacementPreview(Vector3.zero, new Vector3(xDegrees, yDegrees, zDegrees), 0f);
        }

        /// <summary>
        /// Applies a uniform scale clamped to 0.25 to 4; NaN, infinities and values at or below
        /// 0.001 are refused.
        /// </summary>
        internal void SetDebugPlacementScale(float uniformScale)
        {
            if (!TryUseActiveDebugPlacement("scaling the battery"))
            {
                return;
            }

            if (!IsValidScaleComponent(uniformScale))
            {
                SetDebugStatus("invalid battery scale", 2f);
                return;
            }

            float scale = Mathf.Clamp(uniformScale, PlacementMinScale, PlacementMaxScale);
            _root.transform.localScale = Vector3.one * scale;
            UpdateWorldPositions();
            UpdatePlacementCameraPose();
            SetDebugStatus("editing " + _placementLayout + " " + FormatPlacementSummary(), 0.35f);
        }

        /// <summary>
        /// Posts the reason the edit was refused, either no root or no open edit.
        /// </summary>
        private bool TryUseActiveDebugPlacement(string action)
        {
            if (_root == null)
            {
                SetDebugStatus("land the ship before editing the battery", 3f);
                return false;
            }

            if (!_placementActive)
            {
                SetDebugStatus("start battery placement before " + action, 2f);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keyboard and mouse loop of the placement editor. Switching the tool off mid-edit cancels
        /// and reapplies the normal pose. Enter saves; Escape, Backspace or Delete cancel; holding
        /// the middle mouse button orbits the camera. Shift raises every speed, and movement
        /// follows the camera's flattened forward and right.
        /// </summary>
        private void TickDebugPlacementEditor()
        {
            if (!_placementActive || _root == null)
            {
                return;
            }

            if (!PlacementDevToolEnabled)
            {
                CancelDebugPlacement();
                ApplyCurrentLayoutPlacement(force: true);
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                SavePlacementFromCurrentTransform();
                return;
            }

            if (keyboard.escapeKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame || keyboard.deleteKey.wasPressedThisFrame)
            {
                CancelDebugPlacement();
                return;
            }

            if (TryReadPlacementOrbitDelta(out Vector2 orbitDelta))
            {
                // Mouse x turns the view and mouse y tilts it at 0.18° per unit, with pitch held
                // between -35° and 55°.
                _placementViewYaw += orbitDelta.x * PlacementViewOrbitSensitivity;
                _placementViewPitch = Mathf.Clamp(_placementViewPitch - orbitDelta.y * PlacementViewOrbitSensitivity, PlacementViewMinPitch, PlacementViewMaxPitch);
                UpdatePlacementCameraPose();
            }

            // A 1 ms floor on the frame time keeps a zero delta from stalling movement.
            float deltaTime = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
            bool fast = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            float moveSpeed = fast ? 8f : 1.8f;
            float heightSpeed = fast ? 2f : 0.55f;
            float rotateSpeed = fast ? 120f : 42f;
            float scaleSpeed = fast ? 1.2f : 0.35f;

            Vector3 planar = Vector3.zero;
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
            {
                planar += GetPlacementEditForward();
            }

            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
            {
                planar -= GetPlacementEditForward();
            }

            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
            {
                planar += GetPlacementEditRight();
            }

            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
            {
                planar -= GetPlacementEditRight();
            }

            float height = 0f;
            if (keyboard.eKey.isPressed || keyboard.pageUpKey.isPressed)
            {
                height += heightSpeed * deltaTime;
            }

            if (keyboard.qKey.isPressed || keyboard.pageDownKey.isPressed)
            {
                height -= heightSpeed * deltaTime;
            }

            Vector3 rotation = Vector3.zero;
            if (keyboard.fKey.isPressed)
            {
                rotation.x -= rotateSpeed * deltaTime;
            }

            if (keyboard.gKey.isPressed)
            {
                rotation.x += rotateSpeed * deltaTime;
            }

            if (keyboard.rKey.isPressed)
            {
                rotation.y -= rotateSpeed * deltaTime;
            }

            if (keyboard.tKey.isPressed)
            {
                rotation.y += rotateSpeed * deltaTime;
            }

            if (keyboard.zKey.isPressed)
            {
                rotation.z -= rotateSpeed * deltaTime;
            }

            if (keyboard.xKey.isPressed)
            {
                rotation.z += rotateSpeed * deltaTime;
            }

            float scaleDelta = 0f;
            if (keyboard.cKey.isPressed)
            {
                scaleDelta -= scaleSpeed * deltaTime;
            }

            if (keyboard.vKey.isPressed)
            {
                scaleDelta += scaleSpeed * deltaTime;
            }

            // The planar direction is normalised so diagonals are no faster; at 60 fps without
            // Shift, W moves 1.8 × 0.0167 ≈ 0.03 m per frame.
            Vector3 move = planar.sqrMagnitude > 0.0001f ? planar.normalized * moveSpeed * deltaTime : Vector3.zero;
            if (Mathf.Abs(height) > 0.0001f)
            {
                move += Vector3.up * height;
            }

            if (move.sqrMagnitude > 0f || rotation.sqrMagnitude > 1e-06f || Mathf.Abs(scaleDelta) > 0.0001f)
            {
                NudgePlacementPreview(move, rotation, scaleDelta);
            }
        }

        /// <summary>
        /// Moves the root in world space, adds the euler change in local space and multiplies the
        /// scale by 1 + delta; at 60 fps holding V without Shift that is about ×1.0058 per frame,
        /// then clamped per axis. The root is re-parented to the elevator first, keeping its world
        /// pose.
        /// </summary>
        private void NudgePlacementPreview(Vector3 worldDelta, Vector3 localEulerDelta, float scaleDelta)
        {
            if (_root == null)
            {
                return;
            }

            Transform elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (elevator != null && _root.transform.parent != elevator)
            {
                _root.transform.SetParent(elevator, true);
            }

            _root.transform.position += worldDelta;
            if (localEulerDelta.sqrMagnitude > 1e-06f)
            {
                Vector3 euler = _root.transform.localEulerAngles + localEulerDelta;
                _root.transform.localRotation = Quaternion.Euler(euler);
            }

            if (Mathf.Abs(scaleDelta) > 0.0001f)
            {
                float factor = Mathf.Max(0.01f, 1f + scaleDelta);
                _root.transform.localScale = NormalizePlacementScale(_root.transform.localScale * factor);
            }

            UpdateWorldPositions();
            UpdatePlacementCameraPose();
            SetDebugStatus("editing " + _placementLayout + " " + FormatPlacementSummary(), 0.35f);
        }

        /// <summary>
        /// Camera forward flattened to the ground plane, falling back to world forward when it
        /// points straight up or down.
        /// </summary>
        private Vector3 GetPlacementEditForward()
        {
            Transform basis = GetPlacementControlBasis();
            Vector3 forward = basis != null ? basis.forward : Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }

            return forward.normalized;
        }

        private Vector3 GetPlacementEditRight()
        {
            Transform basis = GetPlacementControlBasis();
            Vector3 right = basis != null ? basis.right : Vector3.right;
            right.y = 0f;
            if (right.sqrMagnitude < 0.0001f)
            {
                right = Vector3.right;
            }

            return right.normalized;
        }

        /// <summary>
        /// The editor camera when one is borrowed, otherwise the battery root.
        /// </summary>
        private Transform GetPlacementControlBasis()
        {
            if (_placementCamera != null)
            {
                return _placementCamera.transform;
            }

            return _root != null ? _root.transform : null;
        }

        /// <summary>
        /// Any earlier capture is restored first, so the saved cursor and input values are those
        /// from before the editor ever started.
        /// </summary>
        private void BeginPlacementInputCapture()
        {
            PlayerControllerB player = ResolvePlacementPlayer();
            if (player == null)
            {
                return;
            }

            if (_placementCapturedInputState)
            {
                RestorePlacementInputCapture();
            }

            _placementPlayer = player;
            _placementSavedLock = Cursor.lockState;
            _placementSavedCursorVisible = Cursor.visible;
            _placementSavedDisableLookInput = player.disableLookInput;
            _placementSavedDisableMoveInput = player.disableMoveInput;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            player.disableLookInput = true;
            player.disableMoveInput = true;
            _placementCapturedInputState = true;
        }

        /// <summary>
        /// Runs on save, cancel and teardown; the camera pose is restored before the camera
        /// reference is dropped.
        /// </summary>
        private void RestorePlacementInputCapture()
        {
            RestorePlacementCameraTransform();
            if (_placementCapturedInputState)
            {
                if (_placementPlayer != null)
                {
                    _placementPlayer.disableLookInput = _placementSavedDisableLookInput;
                    _placementPlayer.disableMoveInput = _placementSavedDisableMoveInput;
                }

                Cursor.lockState = _placementSavedLock;
                Cursor.visible = _placementSavedCursorVisible;
            }

            _placementCapturedInputState = false;
            _placementPlayer = null;
            _placementCamera = null;
        }

        /// <summary>
        /// Borrows the player's camera rather than creating one, saving its local pose once per
        /// edit, and turns on culling of layer 0 and the camera itself.
        /// </summary>
        private void EnsurePlacementCamera()
        {
            Camera camera = ResolvePlacementSourceCamera();
            if (camera == null)
            {
                return;
            }

            if (!_placementCapturedCameraTransform)
            {
                _placementSavedCameraLocalPosition = camera.transform.localPosition;
                _placementSavedCameraLocalRotation = camera.transform.localRotation;
                _placementCapturedCameraTransform = true;
            }

            _placementCamera = camera;
            _placementCamera.cullingMask |= 1;
            _placementCamera.enabled = true;
        }

        /// <summary>
        /// Looks first for the editing player's gameplay camera, then the main camera, then any
        /// enabled camera.
        /// </summary>
        private Camera ResolvePlacementSourceCamera()
        {
            PlayerControllerB player = _placementPlayer ?? ResolvePlacementPlayer();
            Camera gameplayCamera = player != null ? player.gameplayCamera : null;
            if (gameplayCamera != null)
            {
                return gameplayCamera;
            }

            Camera main = Camera.main;
            if (main != null)
            {
                return main;
            }

            foreach (Camera candidate in Object.FindObjectsOfType<Camera>())
            {
                if (candidate != null && candidate.enabled)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static PlayerControllerB ResolvePlacementPlayer()
        {
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
            {
                return GameNetworkManager.Instance.localPlayerController;
            }

            return StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        }

        /// <summary>
        /// Orbit distance grows with the battery's footprint: bounds of 1.2 × 1 × 0.8 m give 1.2 ×
        /// 1.4 + 2.2 = 3.88 m and a height of 1 × 0.7 + 0.65 = 1.35 m. The camera looks slightly
        /// above the centre, here 0.05 m.
        /// </summary>
        private void UpdatePlacementCameraPose()
        {
            if (_placementCamera == null || _root == null)
            {
                return;
            }

            if (!TryGetRendererBounds(_root.transform, out Bounds bounds))
            {
                // With no measurable renderers a 1.8 × 1.4 × 1.8 m box half a metre above the root
                // is assumed.
                bounds = new Bounds(_root.transform.position + Vector3.up * 0.5f, new Vector3(1.8f, 1.4f, 1.8f));
            }

            Vector3 focus = bounds.center;
            Vector3 forward = _root.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            float distance = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) * 1.4f + 2.2f, 3.4f, 10f);
            float heightOffset = Mathf.Clamp(bounds.size.y * 0.7f + 0.65f, 1.3f, 4f);
            Vector3 cameraPosition = focus + BuildPlacementOrbitOffset(forward, distance, heightOffset, _placementViewYaw, _placementViewPitch);
            Vector3 look = focus + Vector3.up * Mathf.Clamp(bounds.size.y * 0.04f, 0.05f, 0.35f) - cameraPosition;
            if (look.sqrMagnitude < 0.0001f)
            {
                look = -forward;
            }

            _placementCamera.transform.SetPositionAndRotation(cameraPosition, Quaternion.LookRotation(look.normalized, Vector3.up));
        }

        private static bool TryReadPlacementOrbitDelta(out Vector2 delta)
        {
            delta = Vector2.zero;
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.middleButton.isPressed)
            {
                return false;
            }

            delta = mouse.delta.ReadValue();
            return delta.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Rotates the flattened forward by the yaw and splits the distance by pitch: at pitch 0
        /// the offset is the full distance sideways and the height offset up; at 55° the horizontal
        /// part is about 0.57 of the distance with a floor of 0.2 m.
        /// </summary>
        private static Vector3 BuildPlacementOrbitOffset(Vector3 planarForward, float distance, float heightOffset, float yaw, float pitch)
        {
            planarForward.y = 0f;
            if (planarForward.sqrMagnitude < 0.0001f)
            {
                planarForward = Vector3.forward;
            }

            planarForward.Normalize();
            Vector3 direction = Quaternion.AngleAxis(yaw, Vector3.up) * planarForward;
            float pitchRadians = Mathf.Clamp(pitch, PlacementViewMinPitch, PlacementViewMaxPitch) * Mathf.Deg2Rad;
            float horizontal = Mathf.Max(0.2f, distance * Mathf.Cos(pitchRadians));
            float vertical = heightOffset + distance * Mathf.Sin(pitchRadians);
            return direction * horizontal + Vector3.up * vertical;
        }

        private void RestorePlacementCameraTransform()
        {
            if (!_placementCapturedCameraTransform)
            {
                return;
            }

            if (_placementCamera != null)
            {
                Transform cameraTransform = _placementCamera.transform;
                cameraTransform.localPosition = _placementSavedCameraLocalPosition;
                cameraTransform.localRotation = _placementSavedCameraLocalRotation;
            }

            _placementCapturedCameraTransform = false;
            _placementSavedCameraLocalPosition = Vector3.zero;
            _placementSavedCameraLocalRotation = Quaternion.identity;
        }

        /// <summary>
        /// Stores the edited pose for the editing layout, writes the profile file, closes the
        /// editor and forces a full placement pass from the saved record.
        /// </summary>
        private void SavePlacementFromCurrentTransform()
        {
            if (_root == null)
            {
                return;
            }

            BatteryPlacementRecord record = new BatteryPlacementRecord
            {
                layout = NormalizeLayoutName(_placementLayout),
                localPosition = _root.transform.localPosition,
                localEuler = _root.transform.localEulerAngles,
                localScale = NormalizePlacementScale(_root.transform.localScale),
            };
            UpsertPlacement(record);
            SaveDevPlacementProfile();
            _placementActive = false;
            // The sentinel makes the forced pass treat the layout as changed so it logs again.
            _currentPlacementLayout = (ShipLayoutType)(-1);
            RestorePlacementInputCapture();
            ApplyCurrentLayoutPlacement(force: true);
            SetDebugStatus("battery placement saved", 2f);
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Saved layout={record.layout} pos={record.localPosition} euler={record.localEuler} "
                + $"scale={record.localScale} file={DevPlacementProfilePath}.");
        }

        /// <summary>
        /// Puts back the pose captured when editing began and releases input and camera.
        /// </summary>
        private void CancelDebugPlacement()
        {
            if (_root != null)
            {
                _root.transform.localPosition = _placementStartLocalPosition;
                _root.transform.localRotation = _placementStartLocalRotation;
                _root.transform.localScale = _placementStartLocalScale;
                UpdateWorldPositions();
            }

            _placementActive = false;
            RestorePlacementInputCapture();
            SetDebugStatus("battery placement cancelled", 1.5f);
        }

        /// <summary>
        /// Used by the editor to start from the layout's current pose: the stored dev pose if any,
        /// else the authored hull mount at scale 0.7. The root is re-parented without keeping its
        /// world pose, since the values are local to the elevator.
        /// </summary>
        private void ApplyPlacementForLayout(string layout)
        {
            if (_root == null)
            {
                return;
            }

            Transform elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (elevator != null && _root.transform.parent != elevator)
            {
                _root.transform.SetParent(elevator, false);
            }

            layout = NormalizeLayoutName(layout);
            if (TryGetDevPlacement(layout, out BatteryPlacementRecord record))
            {
                _root.transform.localPosition = record.localPosition;
                _root.transform.localRotation = Quaternion.Euler(record.localEuler);
                _root.transform.localScale = NormalizePlacementScale(record.localScale);
            }
            else
            {
                ComputeAuthoredMount(layout, out Vector3 localPosition, out Quaternion localRotation, out string _, out string _);
                _root.transform.localPosition = localPosition;
                _root.transform.localRotation = localRotation;
                _root.transform.localScale = Vector3.one * 0.7f;
            }

            _currentPlacementLayout = ParseLayoutName(layout);
            _loggedPlacement = false;
            UpdateWorldPositions();
        }

        /// <summary>
        /// Active ship marker children decide the layout. The saved layout name can add the wider
        /// part when only the two-story marker is active, and it is the whole answer when no marker
        /// is active or there is no elevator.
        /// </summary>
        private ShipLayoutType ResolveActiveLayout()
        {
            StartOfRound round = StartOfRound.Instance;
            Transform elevator = round != null ? round.elevatorTransform : null;
            if (elevator != null)
            {
                bool wider = HasActiveChild(elevator, "ShipBoth_MITEZO") || HasActiveChild(elevator, "ShipInsideBoth");
                bool twoStory = HasActiveChild(elevator, "MelanieShip_MITEZO");
                ShipLayoutType seam = SeamLayout();
                if (twoStory && seam == ShipLayoutType.WiderAndTwoStory)
                {
                    return ShipLayoutType.WiderAndTwoStory;
                }

                if (wider && twoStory)
                {
                    return ShipLayoutType.WiderAndTwoStory;
                }

                if (wider)
                {
                    return ShipLayoutType.Wider;
                }

                if (twoStory)
                {
                    return ShipLayoutType.TwoStory;
                }
            }

            return SeamLayout();
        }

        private static ShipLayoutType ParseLayoutName(string layout)
        {
            switch (NormalizeLayoutName(layout))
            {
                case "Wider":
                    return ShipLayoutType.Wider;
                case "TwoStory":
                    return ShipLayoutType.TwoStory;
                case "WiderAndTwoStory":
                    return ShipLayoutType.WiderAndTwoStory;
                default:
                    return ShipLayoutType.Vanilla;
            }
        }

        /// <summary>
        /// Strips spaces, hyphens, underscores and plus signs, then matches case-insensitively:
        /// "wide-2Floor" gives WiderAndTwoStory, "two_story" gives TwoStory, and anything
        /// unrecognised or blank gives Vanilla.
        /// </summary>
        private static string NormalizeLayoutName(string layout)
        {
            if (string.IsNullOrWhiteSpace(layout))
            {
                return "Vanilla";
            }

            string compact = layout.Trim().Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty).Replace("+", string.Empty);
            bool wider = compact.IndexOf("Wider", StringComparison.OrdinalIgnoreCase) >= 0
                || compact.IndexOf("Wide", StringComparison.OrdinalIgnoreCase) >= 0;
            bool twoStory = compact.IndexOf("TwoStory", StringComparison.OrdinalIgnoreCase) >= 0
                || compact.IndexOf("2Story", StringComparison.OrdinalIgnoreCase) >= 0
                || compact.IndexOf("2Floor", StringComparison.OrdinalIgnoreCase) >= 0;
            if (wider && twoStory)
            {
                return "WiderAndTwoStory";
            }

            if (wider)
            {
                return "Wider";
            }

            if (twoStory)
            {
                return "TwoStory";
            }

            return "Vanilla";
        }

        private static string DevPlacementProfilePath => TelviViaPaths.LocalDataFile("ship-battery-placements.dev.json");

        /// <summary>
        /// Marked loaded before reading, so a missing or bad file is not retried and leaves an
        /// empty profile. Records are merged through UpsertPlacement, so a later entry for the same
        /// layout replaces an earlier one.
        /// </summary>
        private static void EnsureDevPlacementProfileLoaded()
        {
            bool enabled = PlacementDevToolEnabled;
            if (_placementProfileLoaded || !enabled)
            {
                return;
            }

            _placementProfileLoaded = true;
            _placementProfile = new BatteryPlacementProfile();
            string path = DevPlacementProfilePath;
            try
            {
                if (!BatteryHullMount.TryReadDevProfile(enabled, path, File.Exists, File.ReadAllText, out string json))
                {
                    return;
                }

                BatteryPlacementProfile loaded = ReadPlacementProfile(json);
                if (loaded?.placements == null)
                {
                    return;
                }

                foreach (BatteryPlacementRecord record in loaded.placements)
                {
                    if (record != null)
                    {
                        UpsertPlacement(record);
                    }
                }
            }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems.BatteryPlacement] Could not read {path}: {exception.Message}");
            }
        }

        /// <summary>
        /// First record whose normalised layout matches wins; the record is normalised in place,
        /// including its scale, before it is returned.
        /// </summary>
        private static bool TryGetDevPlacement(string layout, out BatteryPlacementRecord placement)
        {
            placement = null;
            if (!PlacementDevToolEnabled)
            {
                return false;
            }

            EnsureDevPlacementProfileLoaded();
            if (_placementProfile?.placements == null)
            {
                return false;
            }

            layout = NormalizeLayoutName(layout);
            for (int i = 0; i < _placementProfile.placements.Count; i++)
            {
                BatteryPlacementRecord record = _placementProfile.placements[i];
                if (record != null && string.Equals(NormalizeLayoutName(record.layout), layout, StringComparison.OrdinalIgnoreCase))
                {
                    placement = record;
                    placement.layout = layout;
                    placement.localScale = NormalizePlacementScale(placement.localScale);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the record for the same normalised layout, or appends it.
        /// </summary>
        private static void UpsertPlacement(BatteryPlacementRecord record)
        {
            EnsureDevPlacementProfileLoaded();
            if (_placementProfile.placements == null)
            {
                _placementProfile.placements = new List<BatteryPlacementRecord>();
            }

            record.layout = NormalizeLayoutName(record.layout);
            record.localScale = NormalizePlacementScale(record.localScale);
            for (int i = 0; i < _placementProfile.placements.Count; i++)
            {
                BatteryPlacementRecord existing = _placementProfile.placements[i];
                if (existing != null && string.Equals(NormalizeLayoutName(existing.layout), record.layout, StringComparison.OrdinalIgnoreCase))
                {
                    _placementProfile.placements[i] = record;
                    return;
                }
            }

            _placementProfile.placements.Add(record);
        }

        /// <summary>
        /// Creates the folder when needed; a write failure is only logged and the in-memory profile
        /// is kept.
        /// </summary>
        private static void SaveDevPlacementProfile()
        {
            string path = DevPlacementProfilePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, WritePlacementProfile(_placementProfile));
            }
            catch (Exception exception)
            {
                ShipSystemsBootstrap.Log.LogWarning($"[MITEZOShipSystems.BatteryPlacement] Failed writing placement profile: {exception.Message}");
            }
        }

        /// <summary>
        /// Missing or unparsable JSON gives null; a missing placements array gives an empty
        /// profile, and a missing scale defaults to one on every axis.
        /// </summary>
        private static BatteryPlacementProfile ReadPlacementProfile(string json)
        {
            ZENRIRIXJsonObject root = ZENRIRIXJson.Parse(json);
            if (root == null)
            {
                return null;
            }

            BatteryPlacementProfile profile = new BatteryPlacementProfile();
            ZENRIRIXJsonArray placements = root.GetArray("placements");
            if (placements == null)
            {
                return profile;
            }

            for (int i = 0; i < placements.Count; i++)
            {
                ZENRIRIXJsonObject entry = placements.GetObject(i);
                if (entry != null)
                {
                    profile.placements.Add(new BatteryPlacementRecord
                    {
                        layout = entry.GetString("layout", ""),
                        localPosition = entry.GetVector3("localPosition"),
                        localEuler = entry.GetVector3("localEuler"),
                        localScale = entry.GetVector3("localScale", Vector3.one),
                    });
                }
            }

            return profile;
        }

        private static string WritePlacementProfile(BatteryPlacementProfile profile)
        {
            ZENRIRIXJsonObject root = new ZENRIRIXJsonObject();
            ZENRIRIXJsonArray placements = root.SetArray("placements");
            if (profile?.placements != null)
            {
                for (int i = 0; i < profile.placements.Count; i++)
                {
                    BatteryPlacementRecord record = profile.placements[i];
                    if (record != null)
                    {
                        ZENRIRIXJsonObject entry = placements.AddObject();
                        entry.SetString("layout", record.layout);
                        entry.SetVector3("localPosition", record.localPosition);
                        entry.SetVector3("localEuler", record.localEuler);
                        entry.SetVector3("localScale", record.localScale);
                    }
                }
            }

            return ZENRIRIXJson.Write(root, true);
        }

        /// <summary>
        /// Builds a line such as
        /// "Vanilla:dev,Wider:authored,TwoStory:authored,WiderAndTwoStory:authored".
        /// </summary>
        private static string BuildDevPoseStatus()
        {
            string status = string.Empty;
            for (int i = 0; i < PlacementLayouts.Length; i++)
            {
                string layout = PlacementLayouts[i];
                bool hasDev = TryGetDevPlacement(layout, out BatteryPlacementRecord _);
                if (i > 0)
                {
                    status += ",";
                }

                status = status + layout + ":" + (hasDev ? "dev" : "authored");
            }

            return status;
        }

        /// <summary>
        /// A null status shows "ready", and every status stays visible at least 0.1 s.
        /// </summary>
        private void SetDebugStatus(string status, float seconds)
        {
            _debugStatus = status ?? "ready";
            _debugStatusVisibleUntil = Time.unscaledTime + Mathf.Max(0.1f, seconds);
        }

        /// <summary>
        /// These use the current culture and serve the on-screen status only.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return string.Format("{0:0.0},{1:0.0},{2:0.0}", value.x, value.y, value.z);
        }

        private static string FormatScale(Vector3 value)
        {
            return string.Format("{0:0.00},{1:0.00},{2:0.00}", value.x, value.y, value.z);
        }

        private string FormatPlacementSummary()
        {
            if (_root == null)
            {
                return string.Empty;
            }

            return "pos=" + FormatVector(_root.transform.localPosition)
                + " rot=" + FormatVector(_root.transform.localEulerAngles)
                + " scale=" + FormatScale(_root.transform.localScale);
        }

        /// <summary>
        /// Any NaN, infinite or near-zero axis resets the whole scale to one; otherwise each axis
        /// is clamped, so (0.1, 2, 5) becomes (0.25, 2, 4).
        /// </summary>
        private static Vector3 NormalizePlacementScale(Vector3 scale)
        {
            if (!IsValidScaleComponent(scale.x) || !IsValidScaleComponent(scale.y) || !IsValidScaleComponent(scale.z))
            {
                return Vector3.one;
            }

            return new Vector3(
                Mathf.Clamp(scale.x, PlacementMinScale, PlacementMaxScale),
                Mathf.Clamp(scale.y, PlacementMinScale, PlacementMaxScale),
                Mathf.Clamp(scale.z, PlacementMinScale, PlacementMaxScale));
        }

        private static bool IsValidScaleComponent(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.001f;
        }

        /// <summary>
        /// The forced pass moves the root and starts the stand search from the hull pose; the root
        /// is then put back, and the later PlaceRoot step applies that same pose.
        /// </summary>
        private void PlaceForStandSearch()
        {
            Transform root = _root.transform;
            Vector3 expectedLocalPosition = root.localPosition;
            Quaternion expectedLocalRotation = root.localRotation;
            Vector3 expectedLocalScale = root.localScale;

            // Resolve the hull pose for this landing, then restore the root transform.
            ApplyCurrentLayoutPlacement(force: true);

            root.localPosition = expectedLocalPosition;
            root.localRotation = expectedLocalRotation;
            root.localScale = expectedLocalScale;
        }

        /// <summary>
        /// Applies the cached placement and refreshes the world positions.
        /// </summary>
        private void ApplySearchedPlacement()
        {
            if (_root == null || _placementActive)
            {
                return;
            }

            ApplyCachedLayoutPlacement();
            UpdateWorldPositions();
        }

        // Repose the exterior mount to the active ship layout. The resolved pose
        // is cached and recomputed only when the layout changes or after a
        // 2-second refresh interval.
        private void ApplyCurrentLayoutPlacement(bool force = false)
        {
            if (_root == null)
            {
                return;
            }

            if (_placementActive)
            {
                return;
            }

            if (!ShouldRefreshLayoutPlacement(force))
            {
                ApplyCachedLayoutPlacement();
                return;
            }

            ShipLayoutType layout = ResolveActiveLayout();
            string refreshedLayout = NormalizeLayoutName(layout.ToString());
            bool debugOverride = TryGetDevPlacement(refreshedLayout, out BatteryPlacementRecord record);
            bool retryingFallback = _currentPlacementSource == BatteryMountSource.Fallback
                && Time.unscaledTime >= _nextMountRetryAt;
            // Refresh was due but nothing relevant changed, so the cache is reused and the next
            // refresh is pushed 2 s ahead.
            if (!force && _hasCachedPlacement && _currentPlacementLayout == layout
                && debugOverride == (_currentPlacementSource == BatteryMountSource.Debug)
                && !retryingFallback
                && !RearExtentPending)
            {
                ApplyCachedLayoutPlacement();
                MarkPlacementRefreshComplete();
                return;
            }

            Vector3 localPosition;
            Quaternion localRotation;
            Vector3 localScale;
            BatteryMountSource mountSource;
            string placementAnchor;
            string fallbackReason = null;
            if (debugOverride)
            {
                localPosition = record.localPosition;
                localRotation = Quaternion.Euler(record.localEuler);
                localScale = NormalizePlacementScale(record.localScale);
                mountSource = BatteryMountSource.Debug;
                placementAnchor = $"source=debug anchor=debug({DevPlacementProfilePath})";

                // A dev pose does not depend on the body's rear extent, so it no longer forces a
                // recompute.
                _placementRearExtentDirty = false;
            }
            else
            {
                mountSource = ComputeAuthoredMount(refreshedLayout, out localPosition, out localRotation, out placementAnchor, out fallbackReason);
                localScale = Vector3.one * 0.7f;
            }

            bool hadCachedPlacement = _hasCachedPlacement;
            CacheCurrentPlacement(layout, mountSource, placementAnchor, localPosition, localRotation, localScale);

            bool effectiveChanged = ApplyEffectivePlacement();

            bool placementChanged = force
                || !hadCachedPlacement
                || effectiveChanged
                || _currentPlacementLayout != layout
                || _currentPlacementSource != mountSource
                || !string.Equals(_currentPlacementAnchor, placementAnchor, StringComparison.Ordinal);
            _currentPlacementLayout = layout;
            _currentPlacementSource = mountSource;
            _currentPlacementAnchor = placementAnchor;
            MarkPlacementRefreshComplete();
            // A fallback mount is retried against the live ship geometry every 2 s and warned
            // about once per reason; any other mount clears the warning.
            if (mountSource == BatteryMountSource.Fallback)
            {
                _nextMountRetryAt = Time.unscaledTime + 2f;
                WarnMountFallbackOnce(refreshedLayout, fallbackReason);
            }
            else
            {
                _loggedMountFallback = null;
            }

            if (!placementChanged)
            {
                return;
            }

            _loggedPlacement = false;
            if (mountSource == BatteryMountSource.Debug)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.BatteryPlacement] debug placement in effect: layout={refreshedLayout} pos={localPosition} "
                    + $"euler={record.localEuler} scale={localScale} file={DevPlacementProfilePath}.");
            }
            UpdateWorldPositions();
            LogPlacementOnce();
        }

        /// <summary>
        /// Besides forcing or an empty cache, a pending rear extent or a saved layout that differs
        /// from the cached one forces a refresh; otherwise it waits for the 2 s interval.
        /// </summary>
        private bool ShouldRefreshLayoutPlacement(bool force)
        {
            if (force || !_hasCachedPlacement)
            {
                return true;
            }

            if (RearExtentPending || ResolveLayoutRefreshHint() != _cachedPlacement.Layout)
            {
                return true;
            }

            return Time.unscaledTime >= _nextPlacementRefreshAt;
        }

        /// <summary>
        /// True only when an earlier measurement used the fallback and the body now exists.
        /// </summary>
        private bool RearExtentPending => _placementRearExtentDirty && _batteryBody != null;

        private ShipLayoutType ResolveLayoutRefreshHint()
        {
            return SeamLayout();
        }

        /// <summary>
        /// The layout name saved by the ship upgrade state.
        /// </summary>
        private static ShipLayoutType SeamLayout()
        {
            return ParseLayoutName(ShipUpgradeState.CurrentLayoutName);
        }

        /// <summary>
        /// Resets the hull handles so TryGetHullSkinOutset resolves them again for the new layout.
        /// </summary>
        private void CacheCurrentPlacement(
            ShipLayoutType layout,
            BatteryMountSource source,
            string anchor,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 localScale)
        {
            _cachedPlacement = new CachedPlacement
            {
                Layout = layout,
                Source = source,
                Anchor = anchor,
                LocalPosition = localPosition,
                LocalRotation = localRotation,
                LocalScale = localScale,
            };
            _hasCachedPlacement = true;

            // The hull handles are resolved again for the new placement.
            _snapHullResolved = false;
        }

        /// <summary>
        /// Applies the cached pose (placed or default) and restores the current source and anchor
        /// fields from the cache.
        /// </summary>
        private void ApplyCachedLayoutPlacement()
        {
            if (_root == null || !_hasCachedPlacement)
            {
                return;
            }

            ApplyEffectivePlacement();
            _currentPlacementLayout = _cachedPlacement.Layout;
            _currentPlacementSource = _cachedPlacement.Source;
            _currentPlacementAnchor = _cachedPlacement.Anchor;
        }

        private void MarkPlacementRefreshComplete()
        {
            _nextPlacementRefreshAt = Time.unscaledTime + PlacementRefreshIntervalSeconds;
        }

        /// <summary>
        /// The hull-mount pose for the layout: the hull face is probed at the ladder's
        /// height and pushed to the skin's outer surface where that renders; when the
        /// geometry is missing, the surveyed fallback face is used.
        /// </summary>
        private BatteryMountSource ComputeAuthoredMount(string layoutName, out Vector3 localPosition, out Quaternion localRotation, out string anchor, out string fallbackReason)
        {
            BatteryMountSpec spec = BatteryHullMount.GetSpec(layoutName);
            Transform ship = _buildParent;

            float ladderX = spec.LadderX;
            Vector3 spot = BatteryHullMount.SpotFromLadder(spec, ladderX);
            Vector3 face = Vector3.zero;
            Vector3 outward = Vector3.zero;
            bool usedSkin = false;

            Transform ladder = ship != null ? ship.Find(BatteryHullMount.LadderAnchorPath) : null;
            if (ship == null)
            {
                fallbackReason = "no ship root";
            }
            else if (ladder == null)
            {
                fallbackReason = "no ladder anchor " + BatteryHullMount.LadderAnchorPath;
            }
            else
            {
                // Measured relative to the ship root, the pose space's own frame.
                float measuredLadderX = ship.InverseTransformPoint(ladder.position).x;
                if (!BatteryHullMount.LadderAgrees(spec, measuredLadderX))
                {
                    fallbackReason = "ladder x=" + measuredLadderX.ToString("0.000", CultureInfo.InvariantCulture)
                        + " not at surveyed x=" + spec.LadderX.ToString("0.000", CultureInfo.InvariantCulture);
                }
                else
                {
                    ladderX = measuredLadderX;
                    spot = BatteryHullMount.SpotFromLadder(spec, ladderX);
                    fallbackReason = ProbeHull(ship, spec, spot, out face, out outward, out usedSkin);
                }
            }

            if (fallbackReason != null)
            {
                face = new Vector3(spot.x, spot.y, spec.FallbackFaceZ);
                outward = BatteryHullMount.FallbackOutwardNormal;
            }

            float rearExtent = MeasureMountRearExtent();
            _mountRearExtent = rearExtent;
            BatteryHullMount.ComputePose(face, outward, Vector3.up, rearExtent, 0.7f, out localPosition, out localRotation);

            // "corner-limited" means the spot ended more than 0.0001 beyond the ladder's x;
            // otherwise "centred".
            string setback = " centre=" + spot.x.ToString("0.000", CultureInfo.InvariantCulture)
                + (spot.x > ladderX + FollowMountPositionToleranceSqr ? " corner-limited" : " centred");

            if (fallbackReason != null)
            {
                anchor = "source=fallback anchor=fallback(" + fallbackReason + ")" + setback;
                return BatteryMountSource.Fallback;
            }

            anchor = "source=authored anchor=hull:" + spec.HullColliderPath
                + (usedSkin ? "+skin:" + spec.SkinRendererName : string.Empty)
                + " ladder:" + BatteryHullMount.LadderAnchorPath
                + " x=" + ladderX.ToString("0.000", CultureInfo.InvariantCulture)
                + setback
                + " face=" + face.z.ToString("0.0000", CultureInfo.InvariantCulture)
                + " rear=" + (rearExtent * 0.7f).ToString("0.000", CultureInfo.InvariantCulture);
            return BatteryMountSource.Authored;
        }

        /// <summary>
        /// Finds the hull face at the ladder's hull height and applies the skin outset
        /// where the skin renders there. Returns the fallback reason, or null on success.
        /// </summary>
        private static string ProbeHull(Transform ship, BatteryMountSpec spec, Vector3 spot, out Vector3 face, out Vector3 outward, out bool skin)
        {
            face = Vector3.zero;
            outward = Vector3.zero;
            skin = false;

            MeshCollider hull = FindHullCollider(ship, spec.HullColliderPath);
            if (hull == null)
            {
                return "hull " + spec.HullColliderPath + " not found";
            }

            if (!hull.enabled || !hull.gameObject.activeInHierarchy)
            {
                return "hull " + spec.HullColliderPath + " disabled";
            }

            // The probe numbers are ship-local; the raycast travels in world space.
            Vector3 origin = ship.TransformPoint(BatteryHullMount.ProbeOrigin(spot));
            Vector3 direction = ship.TransformDirection(BatteryHullMount.ProbeDirection);
            Ray ray = new Ray(origin, direction);

            if (!hull.Raycast(ray, out RaycastHit hit, BatteryHullMount.HullProbeDistance))
            {
                return "hull " + spec.HullColliderPath + " probe missed";
            }

            outward = ship.InverseTransformDirection(hit.normal).normalized;
            if (Mathf.Abs(Vector3.Dot(outward, Vector3.up)) > BatteryHullMount.HullPoseForwardVerticalMin)
            {
                return "hull " + spec.HullColliderPath + " probe hit a non-wall face";
            }

            face = ship.InverseTransformPoint(hit.point);

            if (!string.IsNullOrEmpty(spec.SkinRendererName))
            {
                Transform skinTransform = ship.Find(spec.SkinRendererName);
                Renderer skinRenderer = skinTransform != null ? skinTransform.GetComponent<Renderer>() : null;
                if (skinRenderer != null && skinRenderer.enabled && skinTransform.gameObject.activeInHierarchy)
                {
                    face = BatteryHullMount.VisibleFace(face, outward, spec.SkinOutset);
                    skin = true;
                }
            }

            return null;
        }

        /// <summary>
        /// The first path segment is found anywhere under the ship by name; the rest is resolved as
        /// a path beneath it.
        /// </summary>
        private static MeshCollider FindHullCollider(Transform ship, string path)
        {
            int split = path.IndexOf('/');
            Transform child = FindChildByName(ship, split < 0 ? path : path.Substring(0, split));
            if (child != null && split >= 0)
            {
                child = child.Find(path.Substring(split + 1));
            }

            return child != null ? child.GetComponent<MeshCollider>() : null;
        }

        // The body's rear extent in root space, or the nominal figure when no body exists.
        private float MeasureMountRearExtent()
        {
            if (_batteryBody == null)
            {
                _placementRearExtentDirty = true;
                return MountRearExtentFallback;
            }

            _placementRearExtentDirty = false;

            if (!TryMeasureLocalMeshExtremes(_root.transform, _batteryBody, true, out Vector3 _, out Vector3 max))
            {
                return MountRearExtentFallback;
            }

            return max.x;
        }

        /// <summary>
        /// Extremes of every mesh under <paramref name="source"/> mapped into
        /// <paramref name="root"/> space.
        /// </summary>
        private static bool TryMeasureLocalMeshExtremes(
            Transform root,
            GameObject source,
            bool includeInactive,
            out Vector3 min,
            out Vector3 max)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            Matrix4x4 rootToLocal = root.worldToLocalMatrix;

            source.GetComponentsInChildren(includeInactive, MountMeshFilters);

            bool measured = false;
            for (int i = 0; i < MountMeshFilters.Count; i++)
            {
                MeshFilter filter = MountMeshFilters[i];
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }

                Matrix4x4 toLocal = rootToLocal * filter.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                Vector3 localMin = b.min;
                Vector3 localMax = b.max;

                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = toLocal.MultiplyPoint3x4(new Vector3(
                        (corner & 4) == 0 ? localMin.x : localMax.x,
                        (corner & 2) == 0 ? localMin.y : localMax.y,
                        (corner & 1) == 0 ? localMin.z : localMax.z));
                    min = measured ? Vector3.Min(min, point) : point;
                    max = measured ? Vector3.Max(max, point) : point;
                    measured = true;
                }
            }

            MountMeshFilters.Clear();
            return measured;
        }

        /// <summary>
        /// The identity is layout plus reason, so a new reason on the same layout warns again.
        /// </summary>
        private void WarnMountFallbackOnce(string layoutName, string reason)
        {
            string mountIdentity = layoutName + ": " + reason;
            if (string.Equals(_loggedMountFallback, mountIdentity, StringComparison.Ordinal))
            {
                return;
            }

            _loggedMountFallback = mountIdentity;
            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems] Exterior ship battery mount is missing ship geometry for {mountIdentity}. Using the fallback mount and retrying every {2f:0} s.");
        }

        /// <summary>
        /// World box around every active renderer, including those on inactive-flagged children; a
        /// box under 1 cm across counts as not found.
        /// </summary>
        private static bool TryGetRendererBounds(Transform root, out Bounds bounds)
        {
            bounds = default;
            if (root == null)
            {
                return false;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return found && bounds.size.sqrMagnitude > 0.0001f;
        }

        private bool HasTrackedAttackers => _activeSaboteurs.Count > 0 || _contactGraceAttackers.Count > 0;

        /// <summary>
        /// Default bounds have zero size, so a missing room collider reports false.
        /// </summary>
        internal static bool TryGetShipInnerRoomBounds(out Bounds bounds)
        {
            StartOfRound round = StartOfRound.Instance;
            bounds = round != null && round.shipInnerRoomBounds != null
                ? round.shipInnerRoomBounds.bounds
                : default;
            return bounds.size.x > 0f && bounds.size.y > 0f && bounds.size.z > 0f;
        }

        /// <summary>
        /// Server sabotage loop. First contact gives the new saboteurs their pose without damage
        /// and schedules the first attack one interval later; after that each due tick plays the
        /// attack animation and applies 1 hit credited to the first saboteur. With a 1.6 s
        /// interval, contact at 10 s gives hits at 11.6 s, 13.2 s and so on.
        /// </summary>
        private void TickSabotage()
        {
            if (!_controller.IsSabotageEligible() || _controller.BatteryBroken || !_controller.ShipPowerOnline)
            {
                ResetSaboteurTracking();
                DecaySabotageHits();
                return;
            }

            FindSaboteurs(_currentSaboteurs);
            if (_currentSaboteurs.Count == 0)
            {
                TickWithoutContact();
                DecaySabotageHits();
                return;
            }

            // Contact is back, so any running grace window ends.
            ClearContactGrace();
            StopRemovedSaboteurAnimations(_currentSaboteurs);
            if (_activeSaboteurs.Count == 0 && Time.unscaledTime >= _nextMaskedAttackAnimAt)
            {
                _nextMaskedAttackAnimAt = Time.unscaledTime + GetHitIntervalSeconds();
                for (int i = 0; i < _currentSaboteurs.Count; i++)
                {
                    PlaySabotageAnimation(_currentSaboteurs[i], true, false);
                }

                _activeSaboteurs.AddRange(_currentSaboteurs);
                return;
            }

            bool attackDue = Time.unscaledTime >= _nextMaskedAttackAnimAt;
            if (attackDue)
            {
                _nextMaskedAttackAnimAt = Time.unscaledTime + GetHitIntervalSeconds();
            }

            for (int i = 0; i < _currentSaboteurs.Count; i++)
            {
                EnemyAI saboteur = _currentSaboteurs[i];
                // Enemies new to contact get the pose RPC even when no attack is due this tick.
                bool isNew = !_activeSaboteurs.Contains(saboteur);
                PlaySabotageAnimation(saboteur, isNew || attackDue, attackDue);
            }

            _activeSaboteurs.Clear();
            _activeSaboteurs.AddRange(_currentSaboteurs);
            if (!attackDue)
            {
                return;
            }

            EnemyAI attacker = _currentSaboteurs[0];
            ApplyDamage(1, GetEnemyName(attacker) + " sabotage", true, attacker);
        }

        /// <summary>
        /// On the first tick without contact, attackers that can still return start a 1 s grace.
        /// During grace dead or retargeted ones drop out, and the alarm ends once the list empties
        /// or the window closes. With no grace at all the trackers are cleared.
        /// </summary>
        private void TickWithoutContact()
        {
            if (_activeSaboteurs.Count > 0 && TryBeginContactGrace())
            {
                return;
            }

            if (_contactGraceAttackers.Count == 0)
            {
                ClearActiveSaboteurs();
                return;
            }

            for (int i = _contactGraceAttackers.Count - 1; i >= 0; i--)
            {
                if (!CanStillReturnToBattery(_contactGraceAttackers[i]))
                {
                    _contactGraceAttackers.RemoveAt(i);
                }
            }

            if (_contactGraceAttackers.Count == 0 || Time.unscaledTime >= _contactGraceUntil)
            {
                _contactGraceAttackers.Clear();
                EndSabotageAlarm("attackers-gone");
            }
        }

        /// <summary>
        /// Keeps active saboteurs that can still return; if any, their animations stop, both
        /// contact lists clear and the grace window opens.
        /// </summary>
        private bool TryBeginContactGrace()
        {
            _contactGraceAttackers.Clear();
            for (int i = 0; i < _activeSaboteurs.Count; i++)
            {
                if (CanStillReturnToBattery(_activeSaboteurs[i]))
                {
                    _contactGraceAttackers.Add(_activeSaboteurs[i]);
                }
            }

            if (_contactGraceAttackers.Count == 0)
            {
                return false;
            }

            _contactGraceUntil = Time.unscaledTime + AttackerContactGraceSeconds;
            for (int i = 0; i < _activeSaboteurs.Count; i++)
            {
                StopSabotageAnimation(_activeSaboteurs[i]);
            }

            _activeSaboteurs.Clear();
            _currentSaboteurs.Clear();
            return true;
        }

        /// <summary>
        /// Still alive, still spawned and still aimed at the battery by the director.
        /// </summary>
        private static bool CanStillReturnToBattery(EnemyAI enemy)
        {
            if (enemy == null || enemy.isEnemyDead)
            {
                return false;
            }

            RoundManager round = RoundManager.Instance;
            return round != null
                && round.SpawnedEnemies != null
                && round.SpawnedEnemies.Contains(enemy)
                && BatterySabotageDirector.IsBatteryTargetActive(enemy);
        }

        private void ClearContactGrace()
        {
            _contactGraceAttackers.Clear();
        }

        /// <summary>
        /// The alarm is ended only if attackers were tracked and the battery is intact and powered;
        /// a break or power loss is handled by the alarm's own stop path.
        /// </summary>
        private void ClearActiveSaboteurs()
        {
            bool hadAttackers = _activeSaboteurs.Count > 0 || _contactGraceAttackers.Count > 0;
            for (int i = 0; i < _activeSaboteurs.Count; i++)
            {
                StopSabotageAnimation(_activeSaboteurs[i]);
            }

            _activeSaboteurs.Clear();
            _currentSaboteurs.Clear();
            _contactGraceAttackers.Clear();
            if (hadAttackers && !_controller.BatteryBroken && _controller.ShipPowerOnline)
            {
                EndSabotageAlarm("attackers-gone");
            }
        }

        private void ResetSaboteurTracking()
        {
            ClearActiveSaboteurs();
            _attackerScan.Reset();
        }

        /// <summary>
        /// Stops the animation of enemies that left contact this tick.
        /// </summary>
        private void StopRemovedSaboteurAnimations(List<EnemyAI> currentSaboteurs)
        {
            for (int i = 0; i < _activeSaboteurs.Count; i++)
            {
                EnemyAI saboteur = _activeSaboteurs[i];
                if (saboteur != null && !currentSaboteurs.Contains(saboteur))
                {
                    StopSabotageAnimation(saboteur);
                }
            }
        }

        /// <summary>
        /// Fills the list with enemies at the stand: the director must report them sabotaging, room
        /// bounds must exist, the enemy must stand outside the room and pass the reach and line
        /// test. Other candidates aimed at the battery, not interrupted and within 180 m are
        /// steered to the stand. Detection waits while no stand is known.
        /// </summary>
        private void FindSaboteurs(List<EnemyAI> saboteurs)
        {
            saboteurs.Clear();
            if (IsSabotageSearchPending)
            {
                return;
            }

            RoundManager round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return;
            }

            // The candidate list is rebuilt only when the scan allows it for this time, using the
            // live-enemy and could-ever-reach filters.
            if (_attackerScan.TryBeginScan(Time.unscaledTime))
            {
                _attackerScan.Rebuild(round.SpawnedEnemies, IsLiveEnemy, CouldEverReachBatteryFilter);
            }

            bool hasInnerRoom = TryGetShipInnerRoomBounds(out Bounds innerRoom);
            IReadOnlyList<EnemyAI> candidates = _attackerScan.Candidates;
            for (int i = 0; i < candidates.Count; i++)
            {
                EnemyAI enemy = candidates[i];
                if (enemy == null || enemy.isEnemyDead)
                {
                    continue;
                }

                bool sabotaging = BatterySabotageDirector.IsEnemySabotagingAtBattery(enemy, _sabotageWorldPosition, out float distance);
                if (sabotaging
                    && hasInnerRoom
                    && !BatteryExteriorPlacement.IsInsideShipRoom(innerRoom, enemy.transform.position, BatteryExteriorPlacement.StandRoomMargin)
                    && IsEnemyAbleToHitBattery(enemy))
                {
                    saboteurs.Add(enemy);
                }
                else
                {
                    distance = Vector3.Distance(enemy.transform.position, _sabotageWorldPosition);
                    if (BatterySabotageDirector.IsBatteryTargetActive(enemy)
                        && !BatterySabotageDirector.IsBatteryInterruptActive(enemy)
                        && distance <= 180f)
                    {
                        TryNudgeEnemyToBattery(enemy);
                    }
                }
            }
        }

        /// <summary>
        /// Masked enemies always qualify; others qualify by configured eligibility or an existing
        /// sabotage state.
        /// </summary>
        private static bool CouldEverReachBattery(EnemyAI enemy)
        {
            if (enemy is MaskedPlayerEnemy)
            {
                return true;
            }

            return BatteryAttackerEligibility.CanEverAttack(GetEnemyName(enemy), enemy.GetType().Name, ShipSystemsBootstrap.AdditionalBatteryAttackers?.Value)
                || BatterySabotageDirector.HasSabotageState(enemy);
        }

        /// <summary>
        /// Shows the restoring apparatus seated at the socket: deferred until the root is active,
        /// built from the apparatus item's renderers or a cylinder, seated in the model's dock when
        /// one exists or fitted to the cell's size, and the replaceable cell is hidden.
        /// </summary>
        internal void ShowDockedRestoreVisual()
        {
            if (_apparatusVisual != null || _root == null)
            {
                return;
            }

            if (!_buildPlan.RootActive)
            {
                _pendingDockedRestoreVisual = true;
                return;
            }

            _apparatusVisual = new GameObject("DockedApparatusVisual");
            _apparatusVisual.transform.SetParent(_root.transform, false);
            Transform dock = BatteryAssetLoader.ApparatusDockOf(_batteryBody);
            if (dock == null)
            {
                _apparatusVisual.transform.localPosition = BatteryHullMount.SocketLocalPosition + new Vector3(0f, 0f, 0.16f);
                if (_batteryBody != null)
                {
                    _apparatusVisual.transform.localRotation = _batteryBody.transform.localRotation;
                }
            }

            GameObject lungPrefab = FindLungPropPrefab();
            if (lungPrefab != null)
            {
                BatteryAssetLoader.CopyRendererVisuals(lungPrefab, _apparatusVisual);
            }
            else
            {
                GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                fallback.name = "DockedApparatusFallback";
                DisableCollision(fallback);
                fallback.transform.SetParent(_apparatusVisual.transform, false);
                fallback.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
                fallback.transform.localScale = new Vector3(0.18f, 0.46f, 0.18f);
                ApplyMaterial(fallback, new Color(0.78f, 0.95f, 0.82f, 1f));
            }

            if (dock != null)
            {
                BatteryAssetLoader.SeatInDock(_apparatusVisual, dock);
            }
            else if (lungPrefab != null)
            {
                FitApparatusVisualToBatteryBounds();
            }

            if (_replaceableCell != null)
            {
                _replaceableCell.SetActive(false);
            }
        }

        /// <summary>
        /// The cell is activated briefly to measure it. The visual's longest axis is turned
        /// upright, scaled to the cell's height (a 0.5 m cell and a 0.25 m visual give ×2, clamped
        /// 0.02 to 20) and centred on the cell.
        /// </summary>
        private void FitApparatusVisualToBatteryBounds()
        {
            if (_apparatusVisual == null || _replaceableCell == null)
            {
                return;
            }

            bool wasActive = _replaceableCell.activeSelf;
            if (!wasActive)
            {
                _replaceableCell.SetActive(true);
            }

            bool hasCellBounds = TryGetRendererBounds(_replaceableCell.transform, out Bounds cellBounds);
            if (!wasActive)
            {
                _replaceableCell.SetActive(false);
            }

            if (!hasCellBounds || cellBounds.size.y < 0.01f)
            {
                return;
            }

            if (!TryGetRendererBounds(_apparatusVisual.transform, out Bounds visualBounds) || visualBounds.size.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Stand the apparatus upright along its longest axis.
            if (visualBounds.size.x >= visualBounds.size.y && visualBounds.size.x >= visualBounds.size.z)
            {
                _apparatusVisual.transform.rotation = Quaternion.FromToRotation(Vector3.right, Vector3.up) * _apparatusVisual.transform.rotation;
            }
            else if (visualBounds.size.z >= visualBounds.size.y && visualBounds.size.z >= visualBounds.size.x)
            {
                _apparatusVisual.transform.rotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up) * _apparatusVisual.transform.rotation;
            }

            if (!TryGetRendererBounds(_apparatusVisual.transform, out Bounds rotatedBounds) || rotatedBounds.size.y < 0.01f)
            {
                return;
            }

            float scale = Mathf.Clamp(cellBounds.size.y / rotatedBounds.size.y, 0.02f, 20f);
            _apparatusVisual.transform.localScale *= scale;
            if (TryGetRendererBounds(_apparatusVisual.transform, out Bounds scaledBounds))
            {
                _apparatusVisual.transform.position += cellBounds.center - scaledBounds.center;
            }
        }

        /// <summary>
        /// First item in the game's item list whose prefab carries a LungProp; lookup errors give
        /// null.
        /// </summary>
        private static GameObject FindLungPropPrefab()
        {
            try
            {
                List<Item> items = StartOfRound.Instance?.allItemsList?.itemsList;
                if (items == null)
                {
                    return null;
                }

                for (int i = 0; i < items.Count; i++)
                {
                    Item item = items[i];
                    if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<LungProp>() != null)
                    {
                        return item.spawnPrefab;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Acts only when the broken state changes, or when the cached state was cleared.
        /// </summary>
        private void RefreshVisuals()
        {
            if (_batteryBody == null || !_buildPlan.RootActive)
            {
                return;
            }

            bool broken = _controller.BatteryBroken;
            if (_lastVisualBroken.HasValue && _lastVisualBroken.Value == broken)
            {
                return;
            }

            _lastVisualBroken = broken;
            ApplyVisualState(broken);
        }

        /// <summary>
        /// Breaking removes any docked visual and queues the drop for the failure stage budget
        /// instead of spawning it now. Restoring destroys the drop, returns the working look, and
        /// shows the cell unless a docked apparatus is present.
        /// </summary>
        private void ApplyVisualState(bool broken)
        {
            if (broken)
            {
                if (_apparatusVisual != null)
                {
                    Object.Destroy(_apparatusVisual);
                }

                _apparatusVisual = null;
                _brokenVisualPending = true;
                _brokenVisualRequestedAt = Time.time;
                _controller.FailureStages.DeferThisFrame();
                return;
            }

            _brokenVisualPending = false;
            DestroyBrokenDrop();
            _batteryBody.SetActive(true);
            BatteryAssetLoader.SetWorking(_batteryBody, true);
            _replaceableCell.SetActive(_apparatusVisual == null);
        }

        /// <summary>
        /// Spends the failure budget on at most one drop stage and one smoke stage per call. The
        /// drop is spawned when queued, or when the battery is broken but has no drop, such as
        /// after a rebuild. Smoke waits when a Resources sweep already ran this frame or the budget
        /// is spent.
        /// </summary>
        private void TickBrokenVisualStages()
        {
            if (_batteryBody == null || !_buildPlan.RootActive || !_controller.BatteryBroken)
            {
                return;
            }

            bool dropMissing = !_brokenVisualPending && _brokenBatteryDrop == null && _replaceableCell != null;
            BatteryFailureStageBudget stages = _controller.FailureStages;
            long stageStart;
            if (_brokenVisualPending || dropMissing)
            {
                if (!stages.TryBegin(out stageStart))
                {
                    return;
                }

                string detail;
                if (_brokenVisualPending)
                {
                    _brokenVisualPending = false;
                    detail = SpawnBrokenBatteryDrop(Time.time - _brokenVisualRequestedAt);
                    _batteryBody.SetActive(true);
                    BatteryAssetLoader.SetWorking(_batteryBody, false);
                    _replaceableCell.SetActive(false);
                }
                else
                {
                    detail = SpawnBrokenBatteryDrop(0f);
                }

                stages.End("Drop", stageStart, detail);
            }

            if (!_brokenSmokePending || SmokeFallbackScanWaitsThisFrame() || !stages.TryBegin(out stageStart))
            {
                return;
            }

            _brokenSmokePending = false;
            if (_brokenBatteryDrop == null)
            {
                return;
            }

            ParticleSystem vanillaSmoke = CreateVanillaSteamSmoke(_brokenBatteryDrop.transform);
            _brokenBatterySmoke = vanillaSmoke != null ? vanillaSmoke : CreateSmoke(_brokenBatteryDrop.transform);
            stages.End("Smoke", stageStart, vanillaSmoke != null ? "source=vanilla" : "source=procedural");
        }

        /// <summary>
        /// While healthy, looks for a steam source every 2 s so the smoke is ready before a break;
        /// the costly fallback scan is allowed only when sabotage is available.
        /// </summary>
        private void TickSteamSmokeSource()
        {
            if (_steamSmokeSource != null || _controller.BatteryBroken || Time.unscaledTime < _nextSmokeSourceResolveAt)
            {
                return;
            }

            _nextSmokeSourceResolveAt = Time.unscaledTime + SmokeSourceResolveIntervalSeconds;
            TryResolveSteamSmokeSource(_controller.IsBatterySabotageAvailable());
        }

        /// <summary>
        /// True when a fallback sweep is still needed but this frame's sweep was already used.
        /// </summary>
        private static bool SmokeFallbackScanWaitsThisFrame()
        {
            return _steamSmokeSource == null && !_smokeFallbackScanDone && _resourcesSweepFrame == Time.frameCount;
        }

        /// <summary>
        /// Live valves are tried first. The Resources sweep runs once per process and not in a
        /// frame that already swept; a prefab valve (outside any scene) is preferred, then the
        /// first live one found.
        /// </summary>
        private static bool TryResolveSteamSmokeSource(bool allowFallbackScan)
        {
            if (_steamSmokeSource != null)
            {
                return true;
            }

            _steamSmokeSource = FindLiveSteamSmokeSource();
            if (_steamSmokeSource != null)
            {
                return true;
            }

            if (!allowFallbackScan || _smokeFallbackScanDone || _resourcesSweepFrame == Time.frameCount)
            {
                return false;
            }

            _smokeFallbackScanDone = true;
            _resourcesSweepFrame = Time.frameCount;
            long scanStart = Stopwatch.GetTimestamp();
            ParticleSystem liveFallback = null;
            foreach (SteamValveHazard valve in Resources.FindObjectsOfTypeAll<SteamValveHazard>())
            {
                if (valve == null || valve.valveSteamParticle == null)
                {
                    continue;
                }

                // A valve outside any scene is a prefab; prefer it.
                if (!valve.gameObject.scene.IsValid())
                {
                    _steamSmokeSource = valve.valveSteamParticle;
                    break;
                }

                if (liveFallback == null)
                {
                    liveFallback = valve.valveSteamParticle;
                }
            }

            bool fromPrefab = _steamSmokeSource != null;
            if (!fromPrefab)
            {
                _steamSmokeSource = liveFallback;
            }

            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Perf] battery smoke source fallback scan took {ElapsedMilliseconds(scanStart):0.00}ms "
                + $"(found={_steamSmokeSource != null}, prefab={fromPrefab}); once per process.");
            return _steamSmokeSource != null;
        }

        private static ParticleSystem FindLiveSteamSmokeSource()
        {
            RoundManager round = RoundManager.Instance;
            SteamValveHazard[] valves = round != null ? round.steamValves : null;
            if (valves == null)
            {
                return null;
            }

            for (int i = 0; i < valves.Length; i++)
            {
                if (valves[i] != null && valves[i].valveSteamParticle != null)
                {
                    return valves[i].valveSteamParticle;
                }
            }

            return null;
        }

        /// <summary>
        /// Clones the steam particle under the drop at 0.28 m up, pointing up at 0.3 scale, looping
        /// and with its sound disabled; any failure gives null and the procedural smoke is used.
        /// </summary>
        private static ParticleSystem CreateVanillaSteamSmoke(Transform parent)
        {
            try
            {
                if (!TryResolveSteamSmokeSource(true))
                {
                    return null;
                }

                ParticleSystem smoke = Object.Instantiate(_steamSmokeSource, parent, false);
                smoke.gameObject.name = "VanillaBatterySmoke";
                smoke.transform.localPosition = new Vector3(0f, 0.28f, 0f);
                smoke.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                smoke.transform.localScale = Vector3.one * 0.3f;
                ParticleSystem.MainModule main = smoke.main;
                main.loop = true;
                AudioSource audio = smoke.GetComponent<AudioSource>();
                if (audio != null)
                {
                    audio.enabled = false;
                }

                smoke.Play();
                return smoke;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sparks stop and clear when not working. Attachment is retried every 3 s until it
        /// succeeds; arcs then fire as short 0.18 s bursts at random gaps of 2.8 to 5.2 s.
        /// </summary>
        private void TickWorkingArcs(bool working)
        {
            if (!working)
            {
                if (_workingSparkParticle != null)
                {
                    _workingSparkParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                return;
            }

            if (_workingSparkParticle == null && Time.unscaledTime >= _nextArcResolveAt)
            {
                _nextArcResolveAt = Time.unscaledTime + 3f;
                EnsureWorkingSparkParticle();
            }

            if (_workingSparkParticle == null)
            {
                return;
            }

            if (_arcStopAt > 0f && Time.unscaledTime >= _arcStopAt)
            {
                _workingSparkParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _arcStopAt = 0f;
            }

            if (Time.unscaledTime < _nextArcAt)
            {
                return;
            }

            _nextArcAt = Time.unscaledTime + UnityEngine.Random.Range(2.8f, 5.2f);
            _arcStopAt = Time.unscaledTime + 0.18f;
            _workingSparkParticle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _workingSparkParticle.Play(true);
        }

        /// <summary>
        /// Clones the weather's static particle under the replaceable cell near its upper rear
        /// side, removes its lights, reshapes every child system into a small local sphere that
        /// bursts 2 tiny short-lived sparks, disables its sounds and schedules the first arc 1 s
        /// later.
        /// </summary>
        private void EnsureWorkingSparkParticle()
        {
            if (_workingSparkParticle != null || _replaceableCell == null)
            {
                return;
            }

            if (!TryResolveNativeArcSource(true))
            {
                return;
            }

            long attachStart = Stopwatch.GetTimestamp();
            _workingSparkParticle = Object.Instantiate(_nativeArcSource, _replaceableCell.transform, false);
            _workingSparkParticle.gameObject.name = "BatteryWorkingSpark";
            _workingSparkParticle.gameObject.SetActive(true);
            Bounds cellBounds = _replaceableCell.GetComponentInChildren<Renderer>(true).localBounds;
            _workingSparkParticle.transform.localPosition = cellBounds.center
                + new Vector3(-cellBounds.extents.x * 0.9f, cellBounds.extents.y * 0.55f, cellBounds.extents.z * 0.25f);
            _workingSparkParticle.transform.localRotation = Quaternion.identity;
            _workingSparkParticle.transform.localScale = Vector3.one;

            int lightsRemoved = 0;
            foreach (Light light in _workingSparkParticle.GetComponentsInChildren<Light>(true))
            {
                Object.Destroy(light);
                lightsRemoved++;
            }

            string inheritedShape = "none";
            foreach (ParticleSystem particle in _workingSparkParticle.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.ShapeModule shape = particle.shape;
                if (inheritedShape == "none")
                {
                    inheritedShape = shape.shapeType.ToString() + (shape.meshRenderer != null ? ":" + shape.meshRenderer.name : ":null");
                }

                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.meshRenderer = null;
                shape.radius = 0.05f;
                shape.position = Vector3.zero;
                shape.scale = Vector3.one;

                ParticleSystem.MainModule main = particle.main;
                main.loop = false;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.12f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);

                ParticleSystem.EmissionModule emission = particle.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)2) });

                ParticleSystem.LightsModule lights = particle.lights;
                lights.enabled = false;

                ParticleSystemRenderer particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    particleRenderer.maxParticleSize = 0.02f;
                }
            }

            foreach (AudioSource audio in _workingSparkParticle.GetComponentsInChildren<AudioSource>(true))
            {
                audio.enabled = false;
            }

            _nextArcAt = Time.unscaledTime + 1f;
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Battery] Vanilla static arcs ready, anchored to the replaceable cell (inherited shape {inheritedShape}, "
                + $"lights removed {lightsRemoved}, attach {ElapsedMilliseconds(attachStart):0.00}ms).");
        }

        /// <summary>
        /// Live sources are tried first. The Resources sweep runs once per process and not in a
        /// frame that already swept; a hit from the sweep still returns false and zeroes the retry
        /// time so the attach happens on a later tick.
        /// </summary>
        private bool TryResolveNativeArcSource(bool allowFallbackScan)
        {
            if (_nativeArcSource != null)
            {
                return true;
            }

            _nativeArcSource = FindLiveArcSource();
            if (_nativeArcSource != null)
            {
                return true;
            }

            if (allowFallbackScan && !_arcFallbackScanDone && _resourcesSweepFrame != Time.frameCount)
            {
                _arcFallbackScanDone = true;
                _resourcesSweepFrame = Time.frameCount;
                long scanStart = Stopwatch.GetTimestamp();
                foreach (StormyWeather weather in Resources.FindObjectsOfTypeAll<StormyWeather>())
                {
                    if (weather != null && weather.staticElectricityParticle != null)
                    {
                        _nativeArcSource = weather.staticElectricityParticle;
                        break;
                    }
                }

                ShipSystemsBootstrap.Log?.LogInfo(
                    $"[MITEZOShipSystems.Perf] battery spark source fallback scan took {ElapsedMilliseconds(scanStart):0.00}ms "
                    + $"(found={_nativeArcSource != null}); once per process.");
                if (_nativeArcSource != null)
                {
                    // Attach on a later tick rather than in the frame that paid for the scan.
                    _nextArcResolveAt = 0f;
                    return false;
                }
            }

            if (!_arcUnavailableLogged)
            {
                _arcUnavailableLogged = true;
                ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.Battery] Waiting for vanilla static electricity asset; will retry.");
            }

            return false;
        }

        /// <summary>
        /// Looks in the time-of-day weather effects first, then in active stormy-weather objects in
        /// the scene.
        /// </summary>
        private static ParticleSystem FindLiveArcSource()
        {
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            WeatherEffect[] effects = timeOfDay != null ? timeOfDay.effects : null;
            if (effects != null)
            {
                for (int i = 0; i < effects.Length; i++)
                {
                    WeatherEffect effect = effects[i];
                    if (effect == null)
                    {
                        continue;
                    }

                    ParticleSystem source = ArcSourceUnder(effect.effectObject);
                    if (source == null)
                    {
                        source = ArcSourceUnder(effect.effectPermanentObject);
                    }

                    if (source != null)
                    {
                        return source;
                    }
                }
            }

            StormyWeather[] storms = Object.FindObjectsByType<StormyWeather>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < storms.Length; i++)
            {
                if (storms[i] != null && storms[i].staticElectricityParticle != null)
                {
                    return storms[i].staticElectricityParticle;
                }
            }

            return null;
        }

        private static ParticleSystem ArcSourceUnder(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            StormyWeather weather = root.GetComponentInChildren<StormyWeather>(true);
            if (weather == null || weather.staticElectricityParticle == null)
            {
                return null;
            }

            return weather.staticElectricityParticle;
        }

        /// <summary>
        /// Procedural fallback smoke: 3.5 particles per second living 1.1 to 2 s, so about 4 to 7
        /// are alive, drifting up in world space so the plume trails rather than moves with the
        /// drop.
        /// </summary>
        private static ParticleSystem CreateSmoke(Transform parent)
        {
            GameObject smokeObject = new GameObject("SubtleBatterySmoke");
            smokeObject.transform.SetParent(parent, false);
            smokeObject.transform.localPosition = new Vector3(0f, 0.28f, 0f);
            ParticleSystem smoke = smokeObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = smoke.main;
            main.duration = 2.4f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.16f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startColor = new Color(0.22f, 0.22f, 0.2f, 0.34f);
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = smoke.emission;
            emission.rateOverTime = 3.5f;

            ParticleSystem.ShapeModule shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 24f;
            shape.radius = 0.08f;

            ParticleSystemRenderer particleRenderer = smokeObject.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null)
            {
                particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                particleRenderer.sortingFudge = 2f;
                Shader shader = ParticleShader();
                if (shader != null)
                {
                    Material material = new Material(shader);
                    Color color = new Color(0.22f, 0.22f, 0.2f, 0.34f);
                    material.color = color;
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", color);
                    }

                    if (material.HasProperty("_UnlitColor"))
                    {
                        material.SetColor("_UnlitColor", color);
                    }

                    particleRenderer.sharedMaterial = material;
                }
            }

            smoke.Play();
            return smoke;
        }

        /// <summary>
        /// Creates the authored battery model, locates its replaceable cell, strips its colliders
        /// and adds the restore anchor at the socket point.
        /// </summary>
        private void BuildBatteryVisuals()
        {
            long createStart = Stopwatch.GetTimestamp();
            _batteryBody = BatteryAssetLoader.CreateBatteryVisual(_root.transform, "BatteryCoreVisual", BatteryAssetLoader.AuthoredMaxDimension);
            _replaceableCell = BatteryAssetLoader.ReplaceableCellOf(_batteryBody);
            _buildCreateVisualMilliseconds = ElapsedMilliseconds(createStart);
            DisableCollision(_batteryBody);
            _batteryBody.transform.localPosition = Vector3.zero;
            _batteryBody.transform.localRotation = Quaternion.identity;
            _socketObject = new GameObject("BatteryRestoreAnchor");
            _socketObject.transform.SetParent(_root.transform, false);
            _socketObject.transform.localPosition = BatteryHullMount.SocketLocalPosition;
        }

        /// <summary>
        /// The sub-text is fixed when the node is built, from the state at that time.
        /// </summary>
        private void BuildScanNode()
        {
            if (_root == null)
            {
                return;
            }

            GameObject node = new GameObject("BatteryScanNode");
            node.transform.SetParent(_root.transform, false);
            node.transform.localPosition = new Vector3(0f, 0.05f, 0.35f);
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer >= 0)
            {
                node.layer = scanLayer;
            }

            try
            {
                // Any tag exception is ignored so the node still gets its collider and properties.
                node.tag = "DoNotSet";
            }
            catch (UnityException)
            {
            }

            BoxCollider collider = node.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = new Vector3(1.7f, 1.3f, 0.7f);
            ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
            properties.headerText = "SHIP BATTERY";
            properties.subText = _controller.BatteryBroken ? "apparatus required" : "exterior power cell";
            properties.maxRange = 24;
            properties.minRange = 1;
            properties.requiresLineOfSight = false;
            properties.nodeType = 0;
            properties.scrapValue = 0;
            properties.creatureScanID = -1;
        }

        /// <summary>
        /// Borrows the shared mesh from a temporary primitive that is destroyed immediately, and
        /// caches it per type; a destroyed cached mesh is rebuilt.
        /// </summary>
        private static Mesh GetPrimitiveMesh(PrimitiveType type)
        {
            if (_primitiveMeshes.TryGetValue(type, out Mesh cached) && cached != null)
            {
                return cached;
            }

            GameObject primitive = GameObject.CreatePrimitive(type);
            MeshFilter filter = primitive.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            Object.DestroyImmediate(primitive);
            _primitiveMeshes[type] = mesh;
            return mesh;
        }

        /// <summary>
        /// Without a cached mesh, a full primitive is created and its collider removed; otherwise
        /// only a mesh filter and a renderer with the shared colour material are added, with no
        /// collider.
        /// </summary>
        private GameObject CreatePrimitiveVisual(PrimitiveType type, string name, Vector3 localPosition, Color color)
        {
            Mesh mesh = GetPrimitiveMesh(type);
            if (mesh == null)
            {
                GameObject primitive = GameObject.CreatePrimitive(type);
                primitive.name = name;
                DisableCollision(primitive);
                primitive.transform.SetParent(_root.transform, false);
                primitive.transform.localPosition = localPosition;
                ApplyMaterial(primitive, color);
                return primitive;
            }

            GameObject visual = new GameObject(name);
            visual.transform.SetParent(_root.transform, false);
            visual.transform.localPosition = localPosition;
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = GetSharedMaterial(color);
            return visual;
        }

        private GameObject CreateCube(string name, Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject cube = CreatePrimitiveVisual(PrimitiveType.Cube, name, localPosition, color);
            cube.transform.localScale = localScale;
            return cube;
        }

        private GameObject CreateCylinder(string name, Vector3 localPosition, Vector3 localEulerAngles, Vector3 localScale, Color color)
        {
            GameObject cylinder = CreatePrimitiveVisual(PrimitiveType.Cylinder, name, localPosition, color);
            cylinder.transform.localEulerAngles = localEulerAngles;
            cylinder.transform.localScale = localScale;
            return cylinder;
        }

        private GameObject CreateSphere(string name, Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject sphere = CreatePrimitiveVisual(PrimitiveType.Sphere, name, localPosition, color);
            sphere.transform.localScale = localScale;
            return sphere;
        }

        /// <summary>
        /// Tries three shaders in order and remembers the outcome, even a null one.
        /// </summary>
        private static Shader UnlitColorShader()
        {
            if (!_unlitColorShaderResolved)
            {
                _unlitColorShaderResolved = true;
                _unlitColorShader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            }

            return _unlitColorShader;
        }

        private static Shader ParticleShader()
        {
            if (!_particleShaderResolved)
            {
                _particleShaderResolved = true;
                _particleShader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
            }

            return _particleShader;
        }

        /// <summary>
        /// One hidden material per colour, reused by every station and never saved with the scene.
        /// </summary>
        private static Material GetSharedMaterial(Color color)
        {
            if (_sharedMaterials.TryGetValue(color, out Material cached) && cached != null)
            {
                return cached;
            }

            Shader shader = UnlitColorShader();
            Material material = shader != null ? new Material(shader) : null;
            if (material == null)
            {
                return null;
            }

            material.name = "MITEZOShipSystems_BatteryShared";
            material.hideFlags = HideFlags.HideAndDontSave;
            ApplyMaterialColor(material, color);
            _sharedMaterials[color] = material;
            return material;
        }

        private static Material ApplyMaterial(GameObject go, Color color)
        {
            if (go == null)
            {
                return null;
            }

            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer == null)
            {
                return null;
            }

            Material material = GetSharedMaterial(color);
            if (material == null)
            {
                return null;
            }

            renderer.sharedMaterial = material;
            return material;
        }

        /// <summary>
        /// Uses the renderer's own material instance rather than the shared one, creating one when
        /// none exists.
        /// </summary>
        private static Material ApplyMaterial(GameObject go, Color color, out Renderer renderer)
        {
            renderer = null;
            if (go == null)
            {
                return null;
            }

            renderer = go.GetComponent<Renderer>();
            if (renderer == null)
            {
                return null;
            }

            Material material = renderer.material;
            if (material != null)
            {
                material.hideFlags = HideFlags.None;
                ApplyMaterialColor(material, color);
                return material;
            }

            Shader shader = UnlitColorShader();
            material = shader != null ? new Material(shader) : null;
            if (material == null)
            {
                return null;
            }

            ApplyMaterialColor(material, color);
            renderer.material = material;
            return material;
        }

        /// <summary>
        /// Sets the colour on every property the shader exposes and adds emission at 28% of the
        /// colour.
        /// </summary>
        private static void ApplyMaterialColor(Material material, Color color)
        {
            if (material == null)
            {
                return;
            }

            material.color = color;
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", color);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", color * 0.28f);
            }

            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor("_EmissiveColor", color * 0.28f);
            }

            material.EnableKeyword("_EMISSION");
        }

        /// <summary>
        /// Removes every collider in the hierarchy; Object.Destroy takes effect at the end of the
        /// frame.
        /// </summary>
        private static void DisableCollision(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    Object.Destroy(colliders[i]);
                }
            }
        }

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null)
                {
                    transforms[i].gameObject.layer = layer;
                }
            }
        }

        /// <summary>
        /// Returns the fallback when no layer has that name.
        /// </summary>
        private static int ResolveLayer(string name, int fallback)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer < 0 ? fallback : layer;
        }

        /// <summary>
        /// One info line per placement change, including the markers used to pick the layout and
        /// the saved layout, for comparing against the choice actually made.
        /// </summary>
        private void LogPlacementOnce()
        {
            if (_loggedPlacement)
            {
                return;
            }

            if (_root == null)
            {
                return;
            }

            _loggedPlacement = true;
            StartOfRound round = StartOfRound.Instance;
            Transform elevatorTransform = round != null ? round.elevatorTransform : null;
            bool shipBothActive = elevatorTransform != null && HasActiveChild(elevatorTransform, "ShipBoth_MITEZO");
            bool shipInsideActive = elevatorTransform != null && HasActiveChild(elevatorTransform, "ShipInsideBoth");
            bool melanieActive = elevatorTransform != null && HasActiveChild(elevatorTransform, "MelanieShip_MITEZO");
            ShipLayoutType expectedLayout = SeamLayout();
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems] Exterior ship battery placed for {_currentPlacementLayout}: local={_root.transform.localPosition}, world={_root.transform.position}, "
                + $"scale={_root.transform.localScale}, socket={_socketWorldPosition}, sabotageStand={_sabotageWorldPosition}, "
                + $"renderers={_root.GetComponentsInChildren<Renderer>(true).Length}, {_currentPlacementAnchor}, computed={expectedLayout}, "
                + $"markers=ShipBoth:{shipBothActive}/ShipInsideBoth:{shipInsideActive}/Melanie:{melanieActive}.");
        }

        // Refresh the socket's world position and (re)start the search for the
        // exterior sabotage stand when its inputs change.
        private void UpdateWorldPositions()
        {
            if (_root == null)
            {
                return;
            }

            _socketWorldPosition = _root.transform.TransformPoint(BatteryHullMount.SocketLocalPosition);

            StartOfRound round = StartOfRound.Instance;
            RoundManager roundManager = RoundManager.Instance;
            bool shipLanded = round != null && round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving;

            int searchState = SceneManager.sceneCount * 16
                + (shipLanded ? 1 : 0)
                + ((round != null && round.inShipPhase) ? 2 : 0)
                + ((roundManager != null && roundManager.dungeonCompletedGenerating) ? 4 : 0)
                + ((roundManager != null && roundManager.dungeonFinishedGeneratingForAllPlayers) ? 8 : 0);
            bool hasInnerRoom = TryGetShipInnerRoomBounds(out Bounds innerRoom);
            Vector3 outward = MountFallbackOutward();

            bool inputChanged = searchState != _standSearchState
                || hasInnerRoom != _standSearchHadRoom
                || !innerRoom.Equals(_standSearchRoom)
                || !outward.Equals(_standSearchOutward)
                || Vector3.SqrMagnitude(_socketWorldPosition - _lastSabotageRawPosition) > SabotageNavMeshMoveEpsilonSqr;
            bool refreshDue = Time.unscaledTime >= _nextSabotageNavMeshSampleAt
                && (shipLanded || _hasSabotageNavMeshSample);
            if (inputChanged || (!_standSearch.Pending && (!_standSearchCached || refreshDue)))
            {
                _standSearchState = searchState;
                _standSearchHadRoom = hasInnerRoom;
                _standSearchRoom = innerRoom;
                _standSearchOutward = outward;
                _lastSabotageRawPosition = _socketWorldPosition;

                // A periodic refresh keeps the previous sample until the new search ends.
                if (inputChanged)
                {
                    _hasSabotageNavMeshSample = false;
                }

                _standSearchCached = false;
                _standSearch.Begin(
                    _root.transform,
                    _socketWorldPosition,
                    outward,
                    BatteryHullMount.SocketToBayFront,
                    hasInnerRoom,
                    innerRoom);
            }

            // The search is advanced here until it caches a result, once per frame outside the
            // build.
            if (!_standSearchCached)
            {
                AdvanceStandSearch();
            }

            if (_standMarker != null)
            {
                _standMarker.transform.position = _sabotageWorldPosition + (Vector3.up * 0.04f);
            }
        }

        // The search runs over several frames, once per frame unless a build
        // runs it to completion.
        private void AdvanceStandSearch()
        {
            if (!_standSearchSynchronous && _standSearchLastFrame == Time.frameCount)
            {
                return;
            }

            _standSearchLastFrame = Time.frameCount;
            long stageStart = Stopwatch.GetTimestamp();

            int beforeProbes = _standSearch.Stats.ProbesCast;
            _standSearch.Advance(_standSearchSynchronous ? int.MaxValue : 6);
            _standSearchStats = _standSearch.Stats;

            if (!_standSearch.Pending)
            {
                _standSearchCached = true;
                _hasSabotageNavMeshSample = _standSearch.Found;
                _sabotageWorldPosition = _standSearch.Stand;
                _nextSabotageNavMeshSampleAt = Time.unscaledTime + SabotageNavMeshSampleIntervalSeconds;
                if (!_hasSabotageNavMeshSample && !_loggedMissingSabotageStand)
                {
                    StartOfRound round = StartOfRound.Instance;
                    if (round != null && round.shipHasLanded)
                    {
                        _loggedMissingSabotageStand = true;
                        ShipSystemsBootstrap.Log?.LogInfo(
                            "[MITEZOShipSystems.BatterySabotage] Waiting for a walkable exterior floor within reach of the "
                            + "battery socket and available ship room bounds; no roof or interior fallback will be used. "
                            + $"probesCast={_standSearchStats.ProbesCast}, "
                            + $"floorHitsAcceptedByNormal={_standSearchStats.FloorHitsAcceptedByNormal}, "
                            + $"navMeshSampleMisses={_standSearchStats.NavMeshSampleMisses}, "
                            + $"storeyRejects={_standSearchStats.StoreyRejects}, "
                            + $"reachRejects={_standSearchStats.ReachRejects}, "
                            + $"candidatesKept={_standSearchStats.CandidatesKept}, "
                            + $"rejectedInsideShip={_standSearchStats.RejectedInsideShip}, "
                            + $"outward={_standSearchStats.Outward}, "
                            + $"socket={_socketWorldPosition}, "
                            + $"hasRoomBounds={_standSearchHadRoom}, roomCenter={_standSearchRoom.center}, roomExtents={_standSearchRoom.extents}.");
                    }
                }

                // A found stand re-arms the missing-stand log for a later loss.
                if (_hasSabotageNavMeshSample)
                {
                    _loggedMissingSabotageStand = false;
                }
            }

            // While building, search time outside the StandSearch step is charged to it.
            double searchMilliseconds = ElapsedMilliseconds(stageStart);
            if (IsBuilding && _buildPlan.PendingStep != BatteryStationBuildPlan.Step.StandSearch)
            {
                _buildStepMilliseconds[(int)BatteryStationBuildPlan.Step.StandSearch] += searchMilliseconds;
            }

            // During a build every advance is logged; otherwise only advances of 8 ms or more.
            if (IsBuilding || searchMilliseconds >= 8d)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Perf] Battery.Stage.StandSearch frame={Time.frameCount} took {searchMilliseconds:0.00}ms "
                    + $"(stand={(_standSearch.Pending ? "pending" : (_hasSabotageNavMeshSample ? "found" : "none"))}, "
                    + $"probes={_standSearchStats.ProbesCast}, frameProbes={_standSearchStats.ProbesCast - beforeProbes}, "
                    + $"candidates={_standSearchStats.CandidatesKept}).");
            }
        }

        /// <summary>
        /// Forgets the search, its input snapshot and the stand sample, so the next
        /// UpdateWorldPositions starts a new search.
        /// </summary>
        private void ResetStandSearch()
        {
            _standSearch.Reset();
            _standSearchState = -1;
            _standSearchCached = false;
            _hasSabotageNavMeshSample = false;
            _loggedMissingSabotageStand = false;
        }

        /// <summary>
        /// Serialised shape of the dev placement file: a list of per-layout records.
        /// </summary>
        [Serializable]
        private sealed class BatteryPlacementProfile
        {
            public List<BatteryPlacementRecord> placements = new List<BatteryPlacementRecord>();
        }

        [Serializable]
        private sealed class BatteryPlacementRecord
        {
            public string layout;
            public Vector3 localPosition;
            public Vector3 localEuler;
            public Vector3 localScale;
        }

        /// <summary>
        /// Snapshot of one resolved hull pose with its layout, source and anchor text.
        /// </summary>
        private struct CachedPlacement
        {
            internal ShipLayoutType Layout;
            internal BatteryMountSource Source;
            internal string Anchor;
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal Vector3 LocalScale;
        }
    }
}
