/*
 * Builds, places and runs an exterior battery on the ship hull, driven by the owning
 * ShipSystemsController through Ensure and Tick. Construction is spread across frames by a
 * BatteryStationBuildPlan whose steps call back into RunBuildStep, and an exterior stand search
 * runs alongside it to find the floor spot where enemies stand to sabotage. Once built, Tick
 * resolves the hull mount for the current ship layout, honouring a furniture anchor that the
 * server may enforce. It then refreshes the socket and stand positions, drives the socket
 * interaction, applies sabotage damage on the server, and updates broken visuals, smoke, sparks
 * and looping audio. Sabotage and explosion damage accumulate toward a configured hit count, and
 * reaching it tells the controller to break the battery; Destroy returns every piece of state to
 * its start so Ensure can build again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Bindings;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using MitezoShipBuildModeManager = global::ShipBuildModeManager;
using MitezoPlaceableShipObject = global::PlaceableShipObject;
using MitezoAutoParentToShip = global::AutoParentToShip;
using MitezoItem = global::Item;
using MitezoSteamValveHazard = global::SteamValveHazard;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// One instance per controller. It owns the battery's GameObject tree under the ship's elevator
    /// transform and all per-battery state, while the static fields cache assets, shaders and
    /// reflection results shared by every instance.
    /// </summary>
    internal sealed class ExternalBatteryStation
    {
        /// <summary>
        /// Volume of the working hum. DuckWorkingLoop drops it to 0.024, and TickBatteryLoops eases
        /// it back toward this value at 0.5 per second.
        /// </summary>
        private const float WorkingLoopBaseVolume = 0.08f;
        /// <summary>
        /// The broken loop uses the same quiet level as the hum, but it plays from the dropped cell
        /// rather than the mount.
        /// </summary>
        private const float BrokenLoopVolume = 0.08f;
        /// <summary>
        /// Volume of the alarm, whose source uses ConfigureShipCueSource and so carries to 60 m,
        /// while the two loops fade out by 10 m.
        /// </summary>
        private const float SabotageAlarmVolume = 0.9f;
        /// <summary>
        /// On the server, or with networking off, the alarm ends once no attacker is tracked and
        /// this many seconds have passed since the last StartSabotageAlarm call.
        /// </summary>
        private const float SabotageAlarmQuietSeconds = 5f;
        /// <summary>
        /// Clients cannot see attacker tracking, so their alarm ends only after this many seconds
        /// without a StartSabotageAlarm call.
        /// </summary>
        private const float ClientAlarmBackstopSeconds = 30f;
        /// <summary>
        /// Alarm state. Requested means a start was asked for, and Started means the clip is really
        /// playing. Blocked is set by StopSabotageAlarm and cleared only by ResetBatteryAudio, so a
        /// hard-stopped alarm cannot restart until the next reset.
        /// </summary>
        private AudioSource _sabotageAlarmSource;
        private bool _sabotageAlarmRequested;
        private bool _sabotageAlarmStarted;
        private bool _sabotageAlarmBlocked;
        private string _sabotageAlarmReason;
        /// <summary>
        /// Unscaled time of the latest StartSabotageAlarm call. It is refreshed even when the alarm
        /// is already requested, so steady hits keep the quiet and backstop timers from running
        /// out.
        /// </summary>
        private float _sabotageAlarmLastHitAt;
        /// <summary>
        /// Minimum gap between full layout-placement resolves, unless a changed layout hint forces
        /// one sooner.
        /// </summary>
        private const float PlacementRefreshIntervalSeconds = 2f;
        /// <summary>
        /// After a stand search finishes, a periodic resample waits this long unless the search
        /// context changes first.
        /// </summary>
        private const float SabotageNavMeshSampleIntervalSeconds = 2f;
        /// <summary>
        /// A socket move past 5 cm (0.0025 when squared) counts as a changed context and restarts
        /// the stand search.
        /// </summary>
        private const float SabotageNavMeshMoveEpsilon = 0.05f;
        private const float SabotageNavMeshMoveEpsilonSqr = SabotageNavMeshMoveEpsilon * SabotageNavMeshMoveEpsilon;
        /// <summary>
        /// Reflection cache for the siege hooks found on an enemy base type named BundyAIBase. It
        /// is shared by all instances and resolved again only when a different base type is seen.
        /// </summary>
        private static Type _bundySiegeBaseType;
        private static MethodInfo _bundySiegeSwingPulseMethod;
        private static MethodInfo _bundySiegeAnimationStoppedMethod;
        private static bool _bundySiegeMethodsResolved;
        /// <summary>
        /// Source of the battery's shared state: broken, power, restore objective, audio clips,
        /// failure stages and the network broadcasts.
        /// </summary>
        private readonly TelviVia.ShipSystems.Layout.ShipSystemsController _controller;
        /// <summary>
        /// Root of the battery tree. It is created inactive in the CreateRoot step and activated in
        /// the ActivateRoot step.
        /// </summary>
        private GameObject _root;
        private GameObject _batteryBody;
        private GameObject _replaceableCell;
        /// <summary>
        /// Anchor object at the socket position; the damage receiver is placed directly after it in
        /// the sibling order.
        /// </summary>
        private GameObject _socketObject;
        /// <summary>
        /// Optional marker that TickWorldPositions moves to 4 cm above the sabotage stand.
        /// </summary>
        private GameObject _standMarker;
        private GameObject _apparatusVisual;
        /// <summary>
        /// Unparented clone of the replaceable cell that falls when the battery breaks. Destroy
        /// removes it separately because destroying the root does not reach it.
        /// </summary>
        private GameObject _brokenBatteryDrop;
        private ParticleSystem _brokenBatterySmoke;
        private InteractTrigger _socketTrigger;
        private Collider _socketTriggerCollider;
        private bool _criticalAnnounced;
        /// <summary>
        /// Set when the broken state is applied. The drop itself is spawned later, in a stage slot
        /// granted by TickBrokenVisualStages.
        /// </summary>
        private bool _brokenVisualPending;
        /// <summary>
        /// Scaled game time of the break request, used so that a drop delayed by staging starts
        /// partway through its fall.
        /// </summary>
        private float _brokenVisualRequestedAt;
        /// <summary>
        /// The smoke is attached in a stage slot after the drop exists; this flag carries that
        /// request between ticks.
        /// </summary>
        private bool _brokenSmokePending;
        /// <summary>
        /// Next unscaled time to look for the steam smoke source while the battery is still
        /// working.
        /// </summary>
        private float _nextSmokeSourceResolveAt;
        /// <summary>
        /// Accumulated hits drop to zero, and the critical announcement re-arms, after this many
        /// seconds without a hit.
        /// </summary>
        private const float SabotageHitDecaySeconds = 25f;
        /// <summary>
        /// Socket position in world space, recomputed from the root every tick by
        /// UpdateWorldPositions.
        /// </summary>
        private Vector3 _socketWorldPosition;
        /// <summary>
        /// Floor point where saboteurs stand, produced by the stand search; meaningful only while
        /// _hasSabotageNavMeshSample is true.
        /// </summary>
        private Vector3 _sabotageWorldPosition;
        /// <summary>
        /// Damage accumulated toward GetRequiredSabotageHits, and the time of the last hit that
        /// DecaySabotageHits measures from.
        /// </summary>
        private int _sabotageHits;
        private float _lastSabotageHitAt;
        /// <summary>
        /// Next unscaled time a sabotage hit may land; each hit pushes it forward by
        /// GetHitIntervalSeconds.
        /// </summary>
        private float _nextMaskedAttackAnimAt;
        private float _nextPlacementRefreshAt;
        /// <summary>
        /// Per-tick timings of layout resolution and room-bounds reads, reported by
        /// ReportBatteryTickPlacement when placement runs slow.
        /// </summary>
        private double _placementLayoutMilliseconds;
        private double _placementRoomMilliseconds;
        private float _nextSabotageNavMeshSampleAt;
        /// <summary>
        /// The last computed hull mount. IsFurnitureReady and every read of _cachedPlacement depend
        /// on _hasCachedPlacement being true first.
        /// </summary>
        private bool _hasCachedPlacement;
        private CachedPlacement _cachedPlacement;
        /// <summary>
        /// True while a found stand is current; cleared as soon as the search context changes.
        /// </summary>
        private bool _hasSabotageNavMeshSample;
        private bool _loggedMissingSabotageStand;
        /// <summary>
        /// Probe counters of the last stand-search advance, used in the perf and missing-stand
        /// logs.
        /// </summary>
        private BatterySabotagePosition.ProbeStats _standSearchStats;
        private Vector3 _lastSabotageRawPosition;
        /// <summary>
        /// Nullable so the first RefreshVisuals always applies a state; setting it back to null
        /// forces the next call to apply again.
        /// </summary>
        private bool? _lastVisualBroken;
        /// <summary>
        /// Cleared by ApplyCurrentLayoutPlacement on any placement change, so each distinct
        /// placement is logged once.
        /// </summary>
        private bool _loggedPlacement;
        private BatteryMountSource _currentPlacementSource;
        private string _currentPlacementAnchor;
        /// <summary>
        /// Set when the rear extent had to be guessed because the body did not exist yet;
        /// RearExtentPending then forces one more full placement resolve.
        /// </summary>
        private bool _placementRearExtentDirty;
        /// <summary>
        /// Unscaled time after which a fallback mount is resolved again, set 2 s after a fallback
        /// is chosen.
        /// </summary>
        private float _nextMountRetryAt;
        /// <summary>
        /// Layout-and-reason key of the last fallback warning, so the same pair is not warned about
        /// twice in a row.
        /// </summary>
        private string _loggedMountFallback;
        private AudioSource _workingLoopSource;
        private AudioSource _brokenLoopSource;
        private ParticleSystem _workingSparkParticle;
        /// <summary>
        /// Unscaled time until which the working hum stays ducked.
        /// </summary>
        private float _workingLoopDuckUntil;
        /// <summary>
        /// Audio clips are requested from the controller once per instance, on the first
        /// TickBatteryLoops after a root exists.
        /// </summary>
        private bool _batteryAudioRequested;
        private readonly BatteryStationBuildPlan _buildPlan;
        /// <summary>
        /// The elevator transform the battery was built under; a mismatch with the live elevator
        /// means the build is stale.
        /// </summary>
        private Transform _buildParent;
        /// <summary>
        /// An elevator transform whose build threw. Ensure does not retry a build under that same
        /// transform.
        /// </summary>
        private Transform _buildFaultedParent;
        /// <summary>
        /// Frames spent building, reported by FormatBuildTiming.
        /// </summary>
        private int _buildFrames;
        /// <summary>
        /// A docked restore asked for before the root was active; it is shown during the
        /// RefreshVisuals build step if the battery is still intact then.
        /// </summary>
        private bool _pendingDockedRestoreVisual;
        /// <summary>
        /// Time spent inside CreateBatteryVisual, shown as a share of the BuildVisuals step.
        /// </summary>
        private double _buildCreateVisualMilliseconds;
        /// <summary>
        /// Total and worst-frame build time across every RunBuild call of the current build.
        /// </summary>
        private double _buildMilliseconds;
        private double _buildLargestFrameMilliseconds;
        /// <summary>
        /// Set when a build completes, and consumed once by TryTakeBuildTiming.
        /// </summary>
        private bool _buildReportPending;
        /// <summary>
        /// Spark timing: next attach attempt, next burst, and when the current burst is cleared.
        /// </summary>
        private float _nextArcResolveAt;
        private float _nextArcAt;
        private float _arcStopAt;
        private bool _arcUnavailableLogged;
        /// <summary>
        /// Spark source shared by all stations; the asset-wide scan for it runs at most once per
        /// process, as _arcFallbackScanDone records.
        /// </summary>
        private static ParticleSystem _nativeArcSource;
        private static bool _arcFallbackScanDone;
        /// <summary>
        /// Shaders are looked up once each; the resolved flags prevent repeated Shader.Find calls
        /// even when nothing was found.
        /// </summary>
        private static Shader _unlitColorShader;
        private static bool _unlitColorShaderResolved;
        private static Shader _particleShader;
        private static bool _particleShaderResolved;
        /// <summary>
        /// Optional hook that can change damage per hit and the hit interval; null leaves both as
        /// they are.
        /// </summary>
        internal static IBatteryDamageModifier DamageModifier;
        /// <summary>
        /// Trigger collider that receives hits; it is disabled while the battery is broken.
        /// </summary>
        private BoxCollider _damageCollider;
        /// <summary>
        /// Anchor offsets are rewritten only past 1 mm or 0.1°, so small float drift does not
        /// rewrite the anchor every tick.
        /// </summary>
        private const float AnchorSnapPositionEpsilonSqr = 0.001f * 0.001f;
        private const float AnchorSnapAngleDegrees = 0.1f;
        /// <summary>
        /// A default mount that moved by more than 1 mm or 0.1° counts as a new default in
        /// FollowMountIfHeld.
        /// </summary>
        private const float DefaultChangePositionEpsilonSqr = 0.001f * 0.001f;
        private const float DefaultChangeDegrees = 0.1f;
        /// <summary>
        /// Furniture follows a moved mount only when it sits within 1 cm (0.0001 squared) and 0.5°
        /// of the previous default.
        /// </summary>
        private const float FollowMountPositionToleranceSqr = 0.0001f;
        private const float FollowMountDegrees = 0.5f;
        /// <summary>
        /// Furniture object that lets players move the battery; null when no anchor was adopted.
        /// </summary>
        private BatteryFurnitureAnchor _furnitureAnchor;
        /// <summary>
        /// Bit set of verdict and layout pairs already logged by LogSavedPoseFallbackOnce.
        /// </summary>
        private int _loggedPoseFallbacks;
        /// <summary>
        /// Enforcement baseline: whether a saved pose has been observed, and what it was.
        /// </summary>
        private bool _furnitureObserved;
        private Vector3 _observedPlacedPosition;
        private Vector3 _observedPlacedEuler;
        /// <summary>
        /// Last saved pose the server accepted, used as the push-back target when a later move is
        /// refused.
        /// </summary>
        private bool _hasAcceptedMove;
        private Vector3 _acceptedPlacedPosition;
        private Vector3 _acceptedPlacedEuler;
        /// <summary>
        /// Placement serial of the registry when the server last judged or made a placement.
        /// </summary>
        private int _seenPlacementSerial;
        /// <summary>
        /// Default mount pose the server last enforced against; a difference from the current
        /// cached default means the mount moved.
        /// </summary>
        private Vector3 _enforcedDefaultPosition;
        private Quaternion _enforcedDefaultRotation;
        /// <summary>
        /// Saved world pose converted into ship-local space, cached with the saved position and
        /// angles it came from.
        /// </summary>
        private bool _hasPlacedLocal;
        private Vector3 _placedLocalKeyPosition;
        private Vector3 _placedLocalKeyEuler;
        private Vector3 _placedLocalPosition;
        private Quaternion _placedLocalRotation;
        /// <summary>
        /// Hull collider, skin renderer and skin outset of the current mount, looked up once per
        /// cached placement for TryGetHullSkinOutset.
        /// </summary>
        private bool _snapHullResolved;
        private Collider _snapHullCollider;
        private Renderer _snapSkinRenderer;
        private float _snapSkinOutset;
        /// <summary>
        /// Socket action shown by the trigger at the last UpdateSocketTriggerState;
        /// OnSocketInteract requires the live action to still match it.
        /// </summary>
        private BatterySocketAction _socketTriggerAction;
        /// <summary>
        /// The Interact binding and the last hover prefix and token, so the hover tip string is
        /// rebuilt only when one of them changes.
        /// </summary>
        private UnityEngine.InputSystem.InputAction _socketInteractAction;
        private string _socketHoverPrefix;
        private string _socketHoverToken;
        private string _socketHoverTip;
        /// <summary>
        /// Layer used when no layer is named Railing.
        /// </summary>
        private const int RailingLayerFallback = 28;
        /// <summary>
        /// Snapshot of the context the current stand search started from, compared each tick to
        /// detect changes.
        /// </summary>
        private Bounds _standSearchRoom;
        private Vector3 _standSearchOutward;
        private bool _standSearchHadRoom;
        private bool _standSearchCached;
        /// <summary>
        /// True only inside a RunBuild that runs to completion, where the stand search advances
        /// without a per-frame budget.
        /// </summary>
        private bool _standSearchSynchronous;
        /// <summary>
        /// Name of a child object that, when active, makes the ship count as wider without choosing
        /// a hull side.
        /// </summary>
        private const string WiderInsideBothName = "ShipInsideBoth";
        /// <summary>
        /// After contact is lost, attackers still targeting the battery keep the attack alive for
        /// this long.
        /// </summary>
        private const float AttackerContactGraceSeconds = 1f;
        private float _contactGraceUntil;
        /// <summary>
        /// Gap between attempts to find the steam smoke source.
        /// </summary>
        private const float SmokeSourceResolveIntervalSeconds = 2f;
        /// <summary>
        /// Steam particle found in a network prefab, shared by all stations once found.
        /// </summary>
        private static ParticleSystem _steamSmokeSource;

        /// <summary>
        /// Null while the root is missing or inactive, so callers can skip positional audio at the
        /// battery.
        /// </summary>
        internal Transform AudioRoot => _root != null && _root.activeInHierarchy ? _root.transform : null;

        /// <summary>
        /// Refused while blocked, broken, unpowered or not landed. A repeat call only refreshes the
        /// last-hit time; the first call requests clips and tries to start at once, and
        /// TickSabotageAlarm keeps trying each tick until the clip has arrived.
        /// </summary>
        internal void StartSabotageAlarm(string reason)
        {
            if (_sabotageAlarmBlocked || _controller.BatteryBroken || !_controller.ShipPowerOnline || !IsShipLandedForAlarm())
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
        /// Hard stop. Unlike EndSabotageAlarm it sets the block so later StartSabotageAlarm calls
        /// are refused until ResetBatteryAudio, and it sends no broadcast.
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
                ModuleLog.ShipSystems.LogInfo("[MITEZOShipSystems.BatteryAudio] Alarm stop reason=" + reason);
            }

            _sabotageAlarmStarted = false;
            _sabotageAlarmReason = null;
        }

        /// <summary>
        /// Soft stop for a finished attack. It does nothing when the alarm was neither requested
        /// nor playing, leaves later restarts allowed, and asks the controller to broadcast the
        /// stop to other clients.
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
                ModuleLog.ShipSystems.LogInfo("[MITEZOShipSystems.BatteryAudio] Alarm stop reason=" + reason);
            }

            _sabotageAlarmStarted = false;
            _sabotageAlarmReason = null;
            _controller.BroadcastBatteryAlarmStop();
        }

        /// <summary>
        /// Stops the alarm and both loops, then lifts the block that StopSabotageAlarm set; this is
        /// the only place the block is cleared.
        /// </summary>
        internal void ResetBatteryAudio(string reason)
        {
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

            _workingLoopDuckUntil = 0f;
        }

        /// <summary>
        /// The alarm source is only dropped, not destroyed, because it is a child of the root that
        /// Destroy is about to remove.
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
        /// Checks run in priority order. Broken or offline is a hard stop; departure and expiry are
        /// soft ends; a missing root hard-stops an alarm that is playing, while a request that is
        /// not yet playing just waits; last, the clip starts once it exists.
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

            if (IsSabotageAlarmExpired(out var expiredReason))
            {
                EndSabotageAlarm(expiredReason);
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

            var clip = _controller.BatteryAlarmClip;
            // Already playing, or the clip is still loading; the request stays and the next tick
            // tries again.
            if (_sabotageAlarmStarted || clip == null)
            {
                return;
            }

            PrepareAlarmAudio();
            _sabotageAlarmSource.clip = clip;
            _sabotageAlarmSource.Play();
            _sabotageAlarmStarted = true;
            ModuleLog.ShipSystems.LogInfo("[MITEZOShipSystems.BatteryAudio] Alarm start reason=" + _sabotageAlarmReason);
        }

        /// <summary>
        /// Example on the server with no tracked attackers: last hit at 100 s and now 105 s gives 5
        /// s, which meets the quiet limit, so it expires with reason quiet. A client with the same
        /// times keeps playing until 130 s.
        /// </summary>
        private bool IsSabotageAlarmExpired(out string reason)
        {
            var sinceLastHit = Time.unscaledTime - _sabotageAlarmLastHitAt;
            if (NetworkRole.IsServerOrNotListening())
            {
                reason = "quiet";
                return !HasTrackedAttackers && sinceLastHit >= SabotageAlarmQuietSeconds;
            }

            reason = "backstop";
            return sinceLastHit >= ClientAlarmBackstopSeconds;
        }

        /// <summary>
        /// Landed, not in the orbit phase and not leaving.
        /// </summary>
        private static bool IsShipLandedForAlarm()
        {
            var start = StartOfRound.Instance;
            return start != null && start.shipHasLanded && !start.inShipPhase && !start.shipIsLeaving;
        }

        /// <summary>
        /// Created lazily as a child of the root; DisposeBatteryAudio drops the reference when the
        /// root goes.
        /// </summary>
        private void PrepareAlarmAudio()
        {
            if (_sabotageAlarmSource != null || _root == null)
            {
                return;
            }

            var alarmObject = new GameObject("BatterySabotageAlarm");
            alarmObject.transform.SetParent(_root.transform, false);
            _sabotageAlarmSource = alarmObject.AddComponent<AudioSource>();
            ConfigureShipCueSource(_sabotageAlarmSource);
            _sabotageAlarmSource.loop = true;
            _sabotageAlarmSource.volume = SabotageAlarmVolume;
        }

        /// <summary>
        /// Both loop sources are created lazily under the root with no clip; TickBatteryLoops
        /// assigns the clip once it has been loaded.
        /// </summary>
        private void PrepareWorkingAudio()
        {
            if (_workingLoopSource == null && _root != null)
            {
                _workingLoopSource = CreateLoopSource(_root.transform, "BatteryWorkingLoopAudio", null, WorkingLoopBaseVolume);
            }
        }

        private void PrepareBrokenAudio()
        {
            if (_brokenLoopSource == null && _root != null)
            {
                _brokenLoopSource = CreateLoopSource(_root.transform, "BrokenBatteryLoopAudio", null, BrokenLoopVolume);
            }
        }

        /// <summary>
        /// Custom rolloff over 4–60 m. Unity reads the curve's x as distance divided by
        /// maxDistance, so ShipCueRolloff keeps full volume to 4 m, gives 0.65 at 20 m, 0.3 at 40
        /// m, 0.12 at 50 m and silence at 60 m.
        /// </summary>
        internal static void ConfigureShipCueSource(AudioSource source)
        {
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.minDistance = 4f;
            source.maxDistance = 60f;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, ShipCueRolloff);
        }

        /// <summary>
        /// Runs the alarm and the arcs first, then the hum and the broken loop only while landed.
        /// The hum follows the working state; the broken loop is moved onto the dropped cell so it
        /// sounds from where the cell lies.
        /// </summary>
        private void TickBatteryLoops()
        {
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

            // Working means intact and powered; sparks and the hum both follow it.
            var working = !_controller.BatteryBroken && _controller.ShipPowerOnline;
            TickWorkingArcs(working);
            var start = StartOfRound.Instance;
            // Unlike IsShipLandedForAlarm this ignores shipIsLeaving, so the loops keep going
            // during take-off until the orbit phase begins.
            var landed = start != null && start.shipHasLanded && !start.inShipPhase;
            if (!landed)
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

            // The hum plays only once its clip is loaded; until then no source is even created.
            var workingClip = _controller.BatteryWorkingLoopClip;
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

                if (_workingLoopSource.isPlaying)
                {
                    var ducked = Time.unscaledTime < _workingLoopDuckUntil;
                    // A duck sets the volume at once, while recovery eases: from 0.024 at 0.5 per
                    // second the hum is back at 0.08 after about 0.11 s.
                    var targetVolume = ducked ? 0.024f : WorkingLoopBaseVolume;
                    _workingLoopSource.volume = ducked
                        ? targetVolume
                        : Mathf.MoveTowards(_workingLoopSource.volume, targetVolume, Time.unscaledDeltaTime * 0.5f);
                }
            }

            var brokenClip = _controller.BatteryBrokenLoopClip;
            if (_brokenBatteryDrop != null && brokenClip != null)
            {
                PrepareBrokenAudio();
                // Moving the source onto the drop makes it play at the drop; DestroyBrokenDrop
                // moves it back under the root before the drop is destroyed.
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
                // The broken loop plays only while broken with both a drop and a clip present.
                var brokenPlaying = _controller.BatteryBroken && _brokenBatteryDrop != null && brokenClip != null;
                if (brokenPlaying && !_brokenLoopSource.isPlaying)
                {
                    _brokenLoopSource.Play();
                    // Returning here skips the stop check below, which could not apply in this
                    // case anyway.
                    return;
                }

                if (!brokenPlaying && _brokenLoopSource.isPlaying)
                {
                    _brokenLoopSource.Stop();
                }
            }
        }

        /// <summary>
        /// At least 0.2 s, so a zero or negative request still ducks briefly.
        /// </summary>
        internal void DuckWorkingLoop(float seconds)
        {
            _workingLoopDuckUntil = Time.unscaledTime + Mathf.Max(0.2f, seconds);
        }

        /// <summary>
        /// Linear rolloff between 1.2 and 10 m keeps these loops local to the battery.
        /// </summary>
        private static AudioSource CreateLoopSource(Transform parent, string name, AudioClip clip, float volume)
        {
            var sourceObject = new GameObject(name);
            sourceObject.transform.SetParent(parent, false);
            var source = sourceObject.AddComponent<AudioSource>();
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
        /// A reach test from about chest height followed by a line-of-sight test in which colliders
        /// of the enemy itself, the battery, or the ship do not count as blocking.
        /// </summary>
        private bool IsEnemyAbleToHitBattery(EnemyAI enemy)
        {
            if (enemy == null || _root == null)
            {
                return false;
            }

            // Reach is 65% of the sabotage radius clamped to 2.4–3.2 m. The default radius 4.2
            // gives 2.73 m, and a radius of 6 would give 3.9, clamped to 3.2.
            var reach = Mathf.Clamp((ShipSystemsBootstrap.BatterySabotageRadius?.Value ?? 4.2f) * 0.65f, 2.4f, 3.2f);
            // Measured from 1.35 m above the enemy's pivot.
            var origin = enemy.transform.position + Vector3.up * 1.35f;
            var target = _socketWorldPosition;
            if (Vector3.Distance(origin, target) > reach)
            {
                return false;
            }

            var mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.DefaultRaycastLayers;
            try
            {
                // A clear line means the enemy is in contact.
                if (!Physics.Linecast(origin, target, mask, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }

                var offset = target - origin;
                var distance = offset.magnitude;
                var direction = distance > 0f ? offset * (1f / distance) : Vector3.zero;
                // Otherwise every collider along the line is examined, using the shared 16-entry
                // buffer.
                var hits = Physics.RaycastNonAlloc(origin, direction, s_contactHits, distance, mask, QueryTriggerInteraction.Ignore);
                // A full buffer may hide more hits, so the line is treated as blocked.
                if (hits >= s_contactHits.Length)
                {
                    return false;
                }

                for (var i = 0; i < hits; i++)
                {
                    var collider = s_contactHits[i].collider;
                    if (collider == null)
                    {
                        continue;
                    }

                    var hitTransform = collider.transform;
                    // Any hit that belongs to neither the enemy, the battery, nor ship-owned
                    // colliders blocks the swing.
                    if (!IsDescendantOf(hitTransform, enemy.transform)
                        && !IsDescendantOf(hitTransform, _root.transform)
                        && !ShipOwnedColliders.IsShipOwned(collider, _buildParent))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // A physics exception counts as contact.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Sends the enemy's agent toward the sabotage stand; MouthDogAI and BaboonBirdAI enemies
        /// are left to their own movement.
        /// </summary>
        private void TryNudgeEnemyToBattery(EnemyAI enemy)
        {
            if (enemy == null || enemy.agent == null)
            {
                return;
            }

            if (enemy is MouthDogAI || enemy is BaboonBirdAI)
            {
                return;
            }

            try
            {
                enemy.SetDestinationToPosition(_sabotageWorldPosition, false);
            }
            catch
            {
                // A rejected destination leaves the enemy on its own path.
            }
        }

        /// <summary>
        /// Client-side presentation for a hit at socketPosition. Every BaboonBirdAI goes through
        /// PlayLocalHawkSwing, and each living masked enemy within 6.5 m turns toward the socket
        /// and plays its HitEnemy trigger.
        /// </summary>
        internal void PlayLocalSaboteurSwing(Vector3 socketPosition)
        {
            var round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return;
            }

            for (var i = 0; i < round.SpawnedEnemies.Count; i++)
            {
                var enemy = round.SpawnedEnemies[i];
                if (enemy is BaboonBirdAI hawk)
                {
                    PlayLocalHawkSwing(hawk, socketPosition);
                    continue;
                }

                if (!(enemy is MaskedPlayerEnemy masked)
                    || masked.isEnemyDead
                    || Vector3.Distance(masked.transform.position, socketPosition) > 6.5f)
                {
                    continue;
                }

                try
                {
                    // Looks at a point level with the enemy, then zeroes pitch and roll so only
                    // its yaw changes.
                    masked.transform.LookAt(new Vector3(socketPosition.x, masked.transform.position.y, socketPosition.z));
                    masked.transform.eulerAngles = new Vector3(0f, masked.transform.eulerAngles.y, 0f);
                    // Prefers the creature animator, falling back to the first animator in its
                    // children.
                    var animator = masked.creatureAnimator != null
                        ? masked.creatureAnimator
                        : masked.GetComponentInChildren<Animator>();
                    animator?.SetTrigger("HitEnemy");
                }
                catch
                {
                    // Local presentation only; a torn-down enemy is skipped.
                }
            }
        }

        /// <summary>
        /// Only BaboonBirdAI enemies within 6.5 m that the sabotage director still has targeting
        /// the battery, and whose contact is not suspended, play the swing.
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
                var animator = hawk.creatureAnimator;
                if (animator == null)
                {
                    return;
                }

                // Resetting before setting restarts a swing even if the previous trigger was still
                // pending.
                animator.ResetTrigger("Hit");
                animator.SetTrigger("Hit");
            }
            catch
            {
                // Local presentation only; a torn-down enemy is skipped.
            }
        }

        /// <summary>
        /// True when parent is the child itself or any of its ancestors; a null child gives false.
        /// </summary>
        private static bool IsDescendantOf(Transform child, Transform parent)
        {
            for (var current = child; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts at -1, outside the enum's named values, so the first placement always counts as a
        /// layout change.
        /// </summary>
        private Layout.ShipLayoutType _currentPlacementLayout = (Layout.ShipLayoutType)(-1);
        /// <summary>
        /// _activeSaboteurs holds those in contact last tick, and _currentSaboteurs is refilled by
        /// FindSaboteurs each tick; comparing them finds newcomers and leavers.
        /// </summary>
        private readonly List<EnemyAI> _activeSaboteurs = new List<EnemyAI>();
        private readonly List<EnemyAI> _currentSaboteurs = new List<EnemyAI>();
        /// <summary>
        /// Frame of the last build advance, so AdvanceBuild runs at most once per frame; -1 lets
        /// the first frame through.
        /// </summary>
        private int _buildLastAdvancedFrame = -1;
        /// <summary>
        /// Accumulated milliseconds per build step, indexed by the step's enum value.
        /// </summary>
        private readonly double[] _buildStepMilliseconds = new double[BatteryStationBuildPlan.StepCount];
        /// <summary>
        /// Reused buffers for drop resolution; the 175 ray candidates are 5 rows times 35 slides.
        /// </summary>
        private readonly Vector3[] _dropGroundCandidates = new Vector3[9];
        private readonly BatteryDropCandidate[] _dropRayHits = new BatteryDropCandidate[175];
        /// <summary>
        /// Rear extent used until the body mesh is measured; at the 0.7 mount scale it gives a wall
        /// offset of about 0.125 m.
        /// </summary>
        private float _mountRearExtent = 0.179f;
        private readonly BatterySabotagePosition _standSearch = new BatterySabotagePosition();
        /// <summary>
        /// Frame of the last stand-search advance, and a code of scene and round state that
        /// UpdateWorldPositions compares; -1 forces the first comparison to differ.
        /// </summary>
        private int _standSearchLastFrame = -1;
        private int _standSearchState = -1;
        /// <summary>
        /// Throttled candidate list of enemies that could ever attack, rebuilt when the scan allows
        /// it.
        /// </summary>
        private readonly BatteryAttackerScan<EnemyAI> _attackerScan = new BatteryAttackerScan<EnemyAI>();
        /// <summary>
        /// Attackers kept alive during the contact grace window.
        /// </summary>
        private readonly List<EnemyAI> _contactGraceAttackers = new List<EnemyAI>();

        /// <summary>
        /// The build plan calls RunBuildStep for each step it runs.
        /// </summary>
        internal ExternalBatteryStation(TelviVia.ShipSystems.Layout.ShipSystemsController controller)
        {
            _controller = controller;
            _buildPlan = new BatteryStationBuildPlan(RunBuildStep);
        }

        /// <summary>
        /// Keeps the battery in step with the live elevator transform. No active elevator destroys
        /// it; a started build whose root vanished or whose elevator changed is destroyed and then
        /// rebuilt here; a complete build only reapplies placement; a build that threw under this
        /// elevator is not tried again.
        /// </summary>
        internal void Ensure()
        {
            var start = StartOfRound.Instance;
            if (start == null || start.elevatorTransform == null || !start.elevatorTransform.gameObject.activeInHierarchy)
            {
                Destroy();
                return;
            }

            if (_buildPlan.Started && (_root == null || _buildParent != start.elevatorTransform))
            {
                Destroy();
            }

            if (_buildPlan.IsComplete)
            {
                ApplyCurrentLayoutPlacement();
                return;
            }

            if (_buildPlan.Started || _buildFaultedParent == start.elevatorTransform)
            {
                return;
            }

            // Fresh build: record the parent, clear all timing counters and run the first frame at
            // once.
            _buildParent = start.elevatorTransform;
            _buildFrames = 0;
            Array.Clear(_buildStepMilliseconds, 0, _buildStepMilliseconds.Length);
            _buildCreateVisualMilliseconds = 0;
            _buildMilliseconds = 0;
            _buildLargestFrameMilliseconds = 0;
            RunBuild(false);
        }

        /// <summary>
        /// True from the first build frame until the plan completes; Tick does nothing but advance
        /// the build during this time.
        /// </summary>
        internal bool IsBuilding => _buildPlan.Started && !_buildPlan.IsComplete;

        /// <summary>
        /// Lets callers tell whether this frame already spent its build budget.
        /// </summary>
        internal bool BuildAdvancedThisFrame => _buildLastAdvancedFrame == Time.frameCount;

        /// <summary>
        /// Built enough to interact with, which the plan can report before its last steps are done.
        /// </summary>
        private bool IsBuilt => _root != null && _buildPlan.InteractionReachable;

        /// <summary>
        /// While building, the only work is one build advance per frame. Afterwards stages run in a
        /// fixed order: placement first so positions, the stand search and interaction use this
        /// frame's pose; sabotage only on the server; visuals before audio so the broken loop sees
        /// a fresh drop. Each stage taking 8 ms or more is reported.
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

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            // Sub-timings are reset here and filled in by ReadShipRoomLocal and
            // ApplyCurrentLayoutPlacement.
            _placementLayoutMilliseconds = _placementRoomMilliseconds = 0;
            ApplyCurrentLayoutPlacement();
            ReportBatteryTickPlacement(ref start);
            UpdateWorldPositions();
            ReportBatteryTickStage("StandSearch", ref start);
            TickLocalRestoreInteraction();
            UpdateSocketTriggerState();
            UpdateDamageReceiver();
            ReportBatteryTickStage("Interaction", ref start);
            if (NetworkRole.IsServerFlagSet())
            {
                TickSabotage();
            }
            ReportBatteryTickStage("Sabotage", ref start);
            RefreshVisuals();
            TickBrokenVisualStages();
            TickSteamSmokeSource();
            ReportBatteryTickStage("Visuals", ref start);
            TickBatteryLoops();
            ReportBatteryTickStage("AudioAndArcs", ref start);
        }

        /// <summary>
        /// Logs placement taking 8 ms or more with its layout and room-bounds shares, then restarts
        /// the shared stopwatch for the next stage.
        /// </summary>
        private void ReportBatteryTickPlacement(ref long start)
        {
            var elapsed = ElapsedMilliseconds(start);
            if (elapsed >= 8d)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Perf] Battery.Tick.Placement frame={Time.frameCount} took {elapsed:0.00}ms " +
                    $"(layoutResolve={_placementLayoutMilliseconds:0.00}ms, shipRoomBounds={_placementRoomMilliseconds:0.00}ms).");
            }

            start = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Logs a stage taking 8 ms or more and restarts the stopwatch, so each report covers only
        /// its own stage.
        /// </summary>
        private static void ReportBatteryTickStage(string stage, ref long start)
        {
            var elapsed = ElapsedMilliseconds(start);
            if (elapsed >= 8d)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Perf] Battery.Tick.{stage} frame={Time.frameCount} took {elapsed:0.00}ms.");
            }

            start = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Aborts the build if the root vanished or the elevator changed mid-build; the next Ensure
        /// then starts over.
        /// </summary>
        private void AdvanceBuild()
        {
            if (BuildAdvancedThisFrame)
            {
                return;
            }

            var start = StartOfRound.Instance;
            if (_root == null || start == null || start.elevatorTransform != _buildParent)
            {
                Destroy();
                return;
            }

            RunBuild(false);
        }

        /// <summary>
        /// One frame of building. A pending stand search advances first, and the plan advances only
        /// if the stand search did not already use this frame, keeping each frame's cost small;
        /// toCompletion instead runs every remaining step now. A throw destroys the battery and
        /// marks the elevator as faulted.
        /// </summary>
        private void RunBuild(bool toCompletion)
        {
            _buildLastAdvancedFrame = Time.frameCount;
            _buildFrames++;
            _standSearchSynchronous = toCompletion;
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                if (_standSearch.Pending)
                {
                    AdvanceStandSearch();
                }

                if (toCompletion)
                {
                    _buildPlan.RunToCompletion();
                }
                else if (_standSearchLastFrame != Time.frameCount)
                {
                    _buildPlan.Advance();
                }
            }
            catch (Exception ex)
            {
                // Saved first because Destroy clears both _buildParent and _buildFaultedParent.
                var buildParent = _buildParent;
                ShipSystemsBootstrap.Log.LogError(
                    $"[MITEZOShipSystems.Battery] Exterior battery build failed at {_buildPlan.PendingStep}; the battery stays down on this ship. {ex}");
                Destroy();
                _buildFaultedParent = buildParent;
                return;
            }
            finally
            {
                // The unbudgeted stand search is allowed only inside this call.
                _standSearchSynchronous = false;
            }
            var elapsed = ElapsedMilliseconds(start);
            _buildMilliseconds += elapsed;
            if (elapsed > _buildLargestFrameMilliseconds)
            {
                _buildLargestFrameMilliseconds = elapsed;
            }

            if (_buildPlan.IsComplete)
            {
                // TryTakeBuildTiming reports this completion once.
                _buildReportPending = true;
            }
        }

        /// <summary>
        /// Runs one build step and adds its time to that step's total. The three audio preparation
        /// steps are logged on every run, whatever their duration.
        /// </summary>
        private void RunBuildStep(BatteryStationBuildPlan.Step step)
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            switch (step)
            {
                case BatteryStationBuildPlan.Step.CreateRoot:
                    _root = new GameObject("MITEZOShipSystems_ExteriorBattery");
                    // Built inactive so components added in later steps stay dormant until the
                    // ActivateRoot step.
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

                case BatteryStationBuildPlan.Step.ResolveSparkSource:
                    // Live lookup only, with no asset scan; on failure the next attempt waits 3 s.
                    if (!TryResolveNativeArcSource(false))
                    {
                        _nextArcResolveAt = Time.unscaledTime + 3f;
                    }
                    break;

                case BatteryStationBuildPlan.Step.StandSearch:
                    // Computes the mount and starts the stand search without leaving the root
                    // moved.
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
                    // Sized from the body created in the BuildVisuals step, and placed after the
                    // socket anchor made in that same step.
                    BuildDamageReceiver();
                    // Pin the collider directly after the restore anchor in the sibling order.
                    _damageCollider.transform.SetSiblingIndex(_socketObject.transform.GetSiblingIndex() + 1);
                    break;

                case BatteryStationBuildPlan.Step.AttachWorkingSpark:
                    // With a spark source already cached, the next arc tick may attach the sparks
                    // immediately.
                    if (_nativeArcSource != null)
                    {
                        _nextArcResolveAt = 0f;
                    }
                    break;

                case BatteryStationBuildPlan.Step.PlaceRoot:
                    // Moves the root to the cached mount and refreshes the socket and stand
                    // positions.
                    ApplySearchedPlacement();
                    break;

                case BatteryStationBuildPlan.Step.RefreshVisuals:
                    RefreshVisuals();
                    // A docked restore requested before the root was active is shown now, while the battery is still intact.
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

            var elapsed = ElapsedMilliseconds(start);
            // Step values index the timing array, which is sized by StepCount.
            _buildStepMilliseconds[(int)step] += elapsed;
            if (step == BatteryStationBuildPlan.Step.PrepareWorkingAudio
                || step == BatteryStationBuildPlan.Step.PrepareAlarmAudio
                || step == BatteryStationBuildPlan.Step.PrepareBrokenAudio)
            {
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Perf] Battery.Stage.{step} frame={Time.frameCount} took {elapsed:0.00}ms.");
            }
        }

        /// <summary>
        /// Returns true once after each completed build, while always passing out the accumulated
        /// total.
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
        /// Picks the costliest step, then lists every step's total, adding the visual-creation
        /// share after BuildVisuals; the result starts with the frame count and the worst single
        /// frame.
        /// </summary>
        internal string FormatBuildTiming()
        {
            var largest = 0;
            for (var i = 1; i < _buildStepMilliseconds.Length; i++)
            {
                if (_buildStepMilliseconds[i] > _buildStepMilliseconds[largest])
                {
                    largest = i;
                }
            }

            var message = new System.Text.StringBuilder(320)
                .Append("over ").Append(_buildFrames).Append(" frame(s) (largestFrame=")
                .Append(_buildLargestFrameMilliseconds.ToString("0.00"))
                .Append("ms; largest=").Append((BatteryStationBuildPlan.Step)(largest))
                .Append(' ').Append(_buildStepMilliseconds[largest].ToString("0.00")).Append("ms;");
            for (var i = 0; i < _buildStepMilliseconds.Length; i++)
            {
                var step = (BatteryStationBuildPlan.Step)i;
                message.Append(' ').Append(step).Append('=')
                    .Append(_buildStepMilliseconds[i].ToString("0.00"));
                if (step == BatteryStationBuildPlan.Step.BuildVisuals)
                {
                    message.Append(" (CreateBatteryVisual=")
                        .Append(_buildCreateVisualMilliseconds.ToString("0.00")).Append(')');
                }
            }

            return message.Append(')').ToString();
        }

        /// <summary>
        /// Stopwatch ticks to milliseconds. At a frequency of 10,000,000 ticks per second, 25,000
        /// ticks give 2.5 ms.
        /// </summary>
        private static double ElapsedMilliseconds(long startTicks)
        {
            return (System.Diagnostics.Stopwatch.GetTimestamp() - startTicks)
                * 1000d / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Returns a built battery to a fresh working state without rebuilding: audio stopped and
        /// unblocked, stand search restarted, hits and saboteurs cleared, docked and dropped
        /// visuals removed, and visuals reapplied because _lastVisualBroken is null.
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
                UnityEngine.Object.Destroy(_apparatusVisual);
            }
            _apparatusVisual = null;
            DestroyBrokenDrop();
            _brokenVisualPending = false;
            _lastVisualBroken = null;
            _pendingDockedRestoreVisual = false;
            RefreshVisuals();
        }

        /// <summary>
        /// The alarm is hard-stopped so it stays silent until the next reset; a pending docked
        /// visual is dropped only when the battery really is broken.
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
        /// Full teardown. Audio stops before the root goes, the drop is destroyed on its own
        /// because it is not under the root, and every field returns to its start value so Ensure
        /// can build again.
        /// </summary>
        internal void Destroy()
        {
            DisposeBatteryAudio();
            DestroyBrokenDrop();
            if (_root != null)
            {
                // Unity destroys the object at the end of the frame, but every reference is
                // cleared now.
                UnityEngine.Object.Destroy(_root);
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
            _workingLoopDuckUntil = 0;
            _criticalAnnounced = false;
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
        /// The position is last tick's value; the return value says whether the battery is built
        /// enough for it to mean anything.
        /// </summary>
        internal bool TryGetSocketWorldPosition(out Vector3 position)
        {
            position = _socketWorldPosition;
            return IsBuilt;
        }

        /// <summary>
        ///     True while the exterior stand search is still running and no stand has been found yet.
        /// </summary>
        internal bool IsSabotageSearchPending => IsBuilt && _standSearch.Pending && !_hasSabotageNavMeshSample;

        /// <summary>
        /// Valid only with a found stand, readable room bounds, and the stand lying more than 0.15
        /// m outside the ship room.
        /// </summary>
        internal bool TryGetSabotageWorldPosition(out Vector3 position)
        {
            position = _sabotageWorldPosition;
            return IsBuilt && _hasSabotageNavMeshSample
                && TryGetShipInnerRoomBounds(out var roomBounds)
                && !BatteryExteriorPlacement.IsInsideShipRoom(roomBounds, position, 0.15f);
        }

        /// <summary>
        /// Example: with the last hit at 10 s, the count clears at 35 s or later.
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
        /// Config default 6, never less than 1.
        /// </summary>
        private int GetRequiredSabotageHits()
        {
            var configured = ShipSystemsBootstrap.BatteryHitsToBreak?.Value ?? 6;
            return Mathf.Max(1, configured);
        }

        /// <summary>
        /// Two paths. A non-masked enemy that derives from BundyAIBase gets its swing hook called
        /// with the socket position when triggerAttack is set. A masked enemy faces the socket,
        /// optionally receives running-off and hands-out pose RPCs, and plays its HitEnemy trigger
        /// on an attack.
        /// </summary>
        private void PlaySabotageAnimation(EnemyAI enemy, bool sendPoseRpc, bool triggerAttack)
        {
            if (!(enemy is MaskedPlayerEnemy) && enemy != null && !enemy.isEnemyDead && triggerAttack
                && TryGetBundySiegeMethods(enemy, out var swingPulseMethod, out _)
                && swingPulseMethod != null)
            {
                try
                {
                    swingPulseMethod.Invoke(enemy, new object[] { _socketWorldPosition });
                    if (ShipSystemsBootstrap.VerboseLogging?.Value == true)
                    {
                        ShipSystemsBootstrap.Log.LogInfo(
                            $"[MITEZOShipSystems] Drove Bundy battery siege swing pulse at {_socketWorldPosition}.");
                    }
                }
                catch
                {
                    // A BundyAI from another mod can reject the synchronized siege call; MITEZO's own local sabotage feedback still runs.
                }

                // An enemy with a swing hook never falls through to the masked path, even when
                // triggerAttack is false.
                return;
            }

            if (!(enemy is MaskedPlayerEnemy masked) || masked.isEnemyDead)
            {
                return;
            }

            try
            {
                masked.transform.LookAt(new Vector3(
                    _socketWorldPosition.x,
                    masked.transform.position.y,
                    _socketWorldPosition.z));
                masked.transform.eulerAngles = new Vector3(0f, masked.transform.eulerAngles.y, 0f);
                if (sendPoseRpc)
                {
                    masked.SetRunningClientRpc(false);
                    masked.SetHandsOutClientRpc(true);
                }

                if (triggerAttack)
                {
                    var animator = masked.GetComponentInChildren<Animator>();
                    animator?.SetTrigger("HitEnemy");
                }
            }
            catch
            {
                // Vanilla owns masked pose and animation RPC validation. A transient lookup miss is harmless here.
            }
        }

        /// <summary>
        /// Mirrors PlaySabotageAnimation: the stop hook for BundyAIBase enemies, or hands down for
        /// masked enemies.
        /// </summary>
        private static void StopSabotageAnimation(EnemyAI enemy)
        {
            if (!(enemy is MaskedPlayerEnemy)
                && enemy != null
                && !enemy.isEnemyDead
                && TryGetBundySiegeMethods(enemy, out _, out var animationStoppedMethod)
                && animationStoppedMethod != null)
            {
                try
                {
                    animationStoppedMethod.Invoke(enemy, null);
                }
                catch
                {
                    // A BundyAI from another mod can reject the synchronized siege call; MITEZO's own state does not depend on it.
                }

                return;
            }

            if (!(enemy is MaskedPlayerEnemy masked) || masked.isEnemyDead)
            {
                return;
            }

            try
            {
                masked.SetHandsOutClientRpc(false);
            }
            catch
            {
                // The enemy object may be torn down between this check and the RPC retirement.
            }
        }

        /// <summary>
        /// Walks up the base types for one named BundyAIBase and returns its hooks from the static
        /// cache. It returns true whenever that base type exists, even when a hook was not found,
        /// so callers still check each method for null.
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

            var type = enemy.GetType();
            while (type != null && type.Name != "BundyAIBase")
            {
                type = type.BaseType;
            }

            if (type == null)
            {
                return false;
            }

            // The cache holds a single type; seeing a different BundyAIBase type resolves the
            // hooks again.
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
                    // Missing siege methods leave both lookups null: the enemy gets no sabotage animation.
                }
            }

            swingPulseMethod = _bundySiegeSwingPulseMethod;
            animationStoppedMethod = _bundySiegeAnimationStoppedMethod;
            return true;
        }

        /// <summary>
        /// Direct child only, and it must be active in the hierarchy.
        /// </summary>
        private static bool HasActiveChild(Transform root, string name)
        {
            var child = root.Find(name);
            return child != null && child.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Exact direct lookup first, then a case-insensitive search through all descendants,
        /// including inactive ones, returning the first match.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            if (root == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var direct = root.Find(name);
            if (direct != null)
            {
                return direct;
            }

            // Some layout wrappers nest their authored anchors below intermediate GameObjects. Direct Find preserves the common path, while
            // this enumeration recognises equivalent extra wrappers without another layout-specific branch.
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the enemy type's display name, then the object name, then the word enemy.
        /// </summary>
        private static string GetEnemyName(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return "enemy";
            }

            return enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName)
                ? enemy.enemyType.enemyName
                : enemy.name ?? "enemy";
        }

        /// <summary>
        /// Static event, so subscribers hear hits presented by any station.
        /// </summary>
        internal static event System.Action HitPresented;

        /// <summary>
        ///     Raised when a hit's local feedback is presented.
        /// </summary>
        internal void NotifyHitPresented()
        {
            HitPresented?.Invoke();
        }

        // The nearest point on the battery's damage collider, or the socket when there is no collider.
        internal Vector3 DamagePoint(Vector3 origin)
        {
            return _damageCollider != null ? _damageCollider.ClosestPoint(origin) : _socketWorldPosition;
        }

        /// <summary>
        /// The collider is disabled while broken, so a broken battery takes no damage.
        /// </summary>
        internal bool DamageAvailable => _root != null && _damageCollider != null && _damageCollider.enabled;

        /// <summary>
        /// Trigger box on layer 19, sized to the body's renderer bounds in root space when they can
        /// be measured; the BatteryDamageReceiver component passes hits back to this station.
        /// </summary>
        private void BuildDamageReceiver()
        {
            var receiver = new GameObject("BatteryDamageReceiver");
            receiver.transform.SetParent(_root.transform, false);
            receiver.layer = 19;
            _damageCollider = receiver.AddComponent<BoxCollider>();
            _damageCollider.isTrigger = true;
            // Cover the body only.
            if (BatteryAssetLoader.TryGetLocalRendererBounds(_root.transform, _batteryBody, out var coverage))
            {
                _damageCollider.center = coverage.center;
                _damageCollider.size = coverage.size;
            }

            var target = receiver.AddComponent<BatteryDamageReceiver>();
            target.Station = this;
            UpdateDamageReceiver();
        }

        private void UpdateDamageReceiver()
        {
            if (_damageCollider != null)
            {
                _damageCollider.enabled = !_controller.BatteryBroken;
            }
        }

        /// <summary>
        /// Ordinary hits need a clear line from the origin to the nearest collider point, within
        /// reach. Blasts get a second test: if the hull does not shield the battery and every
        /// collider on the line belongs to the ship, the blast still reaches it.
        /// </summary>
        internal bool CanHitFrom(Vector3 origin, float reach, bool blast = false)
        {
            // Non-finite origins are refused before any physics query.
            if (!DamageAvailable || !IsFinite(origin))
            {
                return false;
            }

            var damagePoint = DamagePoint(origin);
            var distance = Vector3.Distance(origin, damagePoint);
            if (distance > reach)
            {
                return false;
            }

            var mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.AllLayers;
            if (!Physics.Linecast(origin, damagePoint, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            var shipRootForBlast = _buildParent;
            // Missing room bounds count as an origin inside the room, which the cover test treats
            // as shielded, so a blocked blast is refused.
            if (!blast || shipRootForBlast == null
                || ShipHullIsCover(
                    !TryGetShipInnerRoomBounds(out var bounds) || bounds.Contains(origin),
                    origin,
                    damagePoint,
                    BatteryHullMount.MountOutward(_root.transform.rotation)))
            {
                return false;
            }

            var direction = distance > 0f ? (damagePoint - origin) * (1f / distance) : Vector3.zero;
            var hits = Physics.RaycastNonAlloc(
                origin,
                direction,
                s_coverHits,
                distance,
                mask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide a collider outside the ship, so the blast is refused.
            if (hits == s_coverHits.Length)
            {
                return false;
            }

            for (var i = 0; i < hits; i++)
            {
                var collider = s_coverHits[i].collider;
                if (collider == null || !collider.transform.IsChildOf(shipRootForBlast))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     True when the ship's hull shields the battery from a blast at the origin.
        /// </summary>
        internal static bool ShipHullIsCover(bool originInsideShipRoom, Vector3 origin, Vector3 damagePoint, Vector3 mountOutward)
        {
            if (originInsideShipRoom)
            {
                return true;
            }

            // shotDirection points from the battery toward the origin; a non-negative dot with the
            // mount's outward normal means the origin is on the battery's exposed side.
            var shotDirection = origin - damagePoint;
            if (Vector3.Dot(shotDirection, mountOutward) >= 0f)
            {
                return false;
            }

            // A blast from steeply above is not shielded by the hull.
            var horizontal = Mathf.Sqrt(shotDirection.x * shotDirection.x + shotDirection.z * shotDirection.z);
            if (shotDirection.y > 0f && shotDirection.y >= horizontal)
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
        ///     Damage from an explosion at the given distance: inside the kill range it breaks the battery in one hit.
        /// </summary>
        internal static int ExplosionDamage(float distance, float killRange, int nonLethalDamage)
        {
            // 100 is the largest value ApplyDamage accepts, so it breaks the battery whenever the
            // required count is 100 or fewer and no modifier lowers it.
            if (distance <= killRange)
            {
                return 100;
            }

            // Rim examples: 50 gives ceil(2.5) = 3, 5 gives 1, and 250 gives 13, clamped to 10.
            if (nonLethalDamage <= 0)
            {
                return 0;
            }

            // ceil so a fractional rim damage still registers as the smallest hit rather than being floored to nothing.
            return Mathf.Clamp(Mathf.CeilToInt(nonLethalDamage / 20f), 1, 10);
        }

        /// <summary>
        /// Reach is the larger of the two ranges, and the damage uses the distance to the nearest
        /// collider point rather than the collider centre.
        /// </summary>
        internal bool HitFromExplosion(Vector3 origin, float killRange, float damageRange, int nonLethalDamage)
        {
            if (damageRange <= 0f || !CanHitFrom(origin, Mathf.Max(killRange, damageRange), true))
            {
                return false;
            }

            var damage = ExplosionDamage(Vector3.Distance(origin, DamagePoint(origin)), killRange, nonLethalDamage);
            return damage > 0 && ApplyDamage(damage, "explosion");
        }

        /// <summary>
        /// Server only, or with networking off. Refused while unavailable, for damage of zero or
        /// less, or once this round's break is spent. The modifier runs first, stale hits decay,
        /// the hit is clamped to 1–100 and added; reaching half the required count announces
        /// critical once, and reaching the full count breaks the battery.
        /// </summary>
        internal bool ApplyDamage(int damage, string reason, bool sabotage = false, EnemyAI attacker = null)
        {
            if (!NetworkRole.IsServerOrNotListening() || !DamageAvailable || damage <= 0 || _controller.BatteryBreakSpentThisRound)
            {
                return false;
            }

            var modifiedDamage = DamageModifier?.ModifyDamage(damage) ?? damage;
            DecaySabotageHits();
            var hit = Mathf.Clamp(modifiedDamage, 1, 100);
            var required = GetRequiredSabotageHits();
            // Last-hit upgrade: a sabotage hit that would end the battery consumes the guard instead and resets the attack. Regular damage
            // never keeps the battery alive.
            if (sabotage && attacker != null && _sabotageHits + hit >= required && _controller.TryDischargeSurgeGuard(attacker, _socketWorldPosition, required))
            {
                // Example with 6 required: at 5 hits, a guarded final hit leaves the count at 5
                // instead of reaching 6.
                _sabotageHits = Mathf.Max(0, required - 1);
                _lastSabotageHitAt = Time.unscaledTime;
                ClearContactGrace();
                return true;
            }

            _sabotageHits += hit;
            _lastSabotageHitAt = Time.unscaledTime;
            ClearContactGrace();
            // With 6 required the third hit is critical, because 3 × 2 ≥ 6.
            var critical = _sabotageHits * 2 >= required;
            ShipSystemsBootstrap.Log?.LogInfo(modifiedDamage == damage
                ? $"[MITEZOShipSystems.BatteryDamage] {reason}: damage={modifiedDamage}, accumulated={_sabotageHits}/{required}, critical={critical}."
                : $"[MITEZOShipSystems.BatteryDamage] {reason}: damage={modifiedDamage}, accumulated={_sabotageHits}/{required}, critical={critical}, shield {damage}->{modifiedDamage}.");
            if (sabotage)
            {
                // Sabotage feedback also carries the number of attackers in contact this tick.
                _controller.PlayBatterySabotageFeedback(_socketWorldPosition, _currentSaboteurs.Count, critical);
            }
            else
            {
                _controller.PlayBatteryDamageFeedback(critical);
            }

            if (!_criticalAnnounced && critical)
            {
                _criticalAnnounced = true;
                _controller.NotifyBatteryCriticalFromServer();
            }

            if (_sabotageHits >= required)
            {
                _sabotageHits = 0;
                _controller.BreakBattery(reason);
                UpdateDamageReceiver();
                // Clears the saboteurs and stops their animations, since nothing is left to
                // attack.
                ResetSaboteurTracking();
            }

            return true;
        }

        /// <summary>
        /// At least 0.8 s, default 1.6 s, then whatever the modifier makes of it.
        /// </summary>
        private static float GetHitIntervalSeconds()
        {
            var interval = Mathf.Max(0.8f, ShipSystemsBootstrap.BatteryHitIntervalSeconds?.Value ?? 1.6f);
            return DamageModifier?.ModifyHitInterval(interval) ?? interval;
        }

        internal bool HasFurnitureAnchor => _furnitureAnchor != null;

        /// <summary>
        /// Needs the full build and a computed mount, because the furniture's default pose is the
        /// cached mount.
        /// </summary>
        internal bool IsFurnitureReady =>
            _root != null
            && _buildPlan.IsComplete
            && _hasCachedPlacement;

        internal float MountRearExtent => _mountRearExtent;

        internal Transform RootTransform => _root != null ? _root.transform : null;

        /// <summary>
        /// Seeds the spawned anchor with the cached mount pose and a wall offset of 70% of the rear
        /// extent, then clears the enforcement state so the next EnforceFurniturePlacement takes a
        /// fresh baseline.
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
                _mountRearExtent * 0.7f);
            _furnitureAnchor = anchor;
            _furnitureObserved = false;
            _hasAcceptedMove = false;
            _seenPlacementSerial = 0;
        }

        /// <summary>
        /// The outputs are filled even when it returns false; only a true return means they are
        /// current.
        /// </summary>
        internal bool TryGetFurnitureFrame(out Transform ship, out Vector3 defaultLocalPosition, out Bounds roomLocal, out bool hasRoom)
        {
            ship = _buildParent;
            defaultLocalPosition = _cachedPlacement.LocalPosition;
            hasRoom = TryGetShipRoomLocal(ship, out roomLocal);
            return ship != null && IsFurnitureReady;
        }

        /// <summary>
        /// Called from Destroy; the rear extent returns to its unmeasured value.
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
            _mountRearExtent = 0.179f;
        }

        /// <summary>
        ///     True when the clicked collider is the mount's hull collider and its skin renderer is visible; reports the skin outset.
        /// </summary>
        internal bool TryGetHullSkinOutset(Collider hit, out float skinOutset)
        {
            skinOutset = 0f;
            var ship = _buildParent;
            if (hit == null || ship == null || !_hasCachedPlacement)
            {
                return false;
            }

            // The hull collider and skin renderer are looked up once per cached placement;
            // CacheCurrentPlacement clears the flag whenever the mount is recomputed.
            if (!_snapHullResolved)
            {
                _snapHullResolved = true;
                var spec = BatteryHullMount.GetSpec(
                    NormalizeLayoutName(_cachedPlacement.Layout.ToString()),
                    _cachedPlacement.HullSide);
                _snapHullCollider = FindHullCollider(ship, spec.HullColliderPath);
                var skinTransform = string.IsNullOrEmpty(spec.SkinRendererName)
                    ? null
                    : ship.Find(spec.SkinRendererName);
                _snapSkinRenderer = skinTransform != null ? skinTransform.GetComponent<Renderer>() : null;
                _snapSkinOutset = spec.SkinOutset;
            }

            if (_snapHullCollider == null || hit != _snapHullCollider
                || _snapSkinRenderer == null || !_snapSkinRenderer.enabled || !_snapSkinRenderer.gameObject.activeInHierarchy)
            {
                return false;
            }

            skinOutset = _snapSkinOutset;
            return true;
        }

        /// <summary>
        /// Reads the saved world-space furniture pose from the registry. An unmoved pose returns
        /// true with identity local values, so callers check IsMoved themselves. A moved pose is
        /// converted into ship-local space once per distinct saved value, and only while the ship
        /// is at rest.
        /// </summary>
        private bool TryGetPlacedPose(
            Transform ship,
            out Vector3 placedPosition,
            out Vector3 placedEuler,
            out Vector3 localPosition,
            out Quaternion localRotation)
        {
            localPosition = Vector3.zero;
            localRotation = Quaternion.identity;
            if (!BatteryFurnitureRegistry.TryGetPlacedPose(out placedPosition, out placedEuler) || ship == null)
            {
                return false;
            }

            if (!BatteryFurniturePose.IsMoved(placedPosition))
            {
                return true;
            }

            if (!_hasPlacedLocal
                || !placedPosition.Equals(_placedLocalKeyPosition)
                || !placedEuler.Equals(_placedLocalKeyEuler))
            {
                // An away ship may be mid-drift: its frame is ephemeral, so a value derived in that frame outlives the flight.
                if (!IsShipAtRest())
                {
                    return false;
                }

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
        /// At rest means the ship animator's current layer-0 state carries the ShipIdle tag.
        /// </summary>
        internal static bool IsShipAtRest()
        {
            // No animator counts as at rest.
            var start = StartOfRound.Instance;
            var animator = start != null ? start.shipAnimator : null;
            return animator == null || animator.GetCurrentAnimatorStateInfo(0).tagHash == ShipIdleTagHash;
        }

        /// <summary>
        /// On the server, enforcement may first move the furniture. Then the effective pose is
        /// resolved and written to the root only where it differs, and the anchor is kept in step.
        /// Returns whether the root changed.
        /// </summary>
        private bool ApplyEffectivePlacement()
        {
            if (_root == null || !_hasCachedPlacement)
            {
                return false;
            }

            var ship = _buildParent;
            if (_furnitureAnchor != null && NetworkRole.IsServerFlagSet())
            {
                EnforceFurniturePlacement(ship);
            }

            ResolveFurniturePose(ship, out var localPosition, out var localRotation);
            var rootTransform = _root.transform;
            var changed = false;
            if (rootTransform.localPosition != localPosition)
            {
                rootTransform.localPosition = localPosition;
                changed = true;
            }

            if (rootTransform.localRotation != localRotation)
            {
                rootTransform.localRotation = localRotation;
                changed = true;
            }

            if (rootTransform.localScale != _cachedPlacement.LocalScale)
            {
                rootTransform.localScale = _cachedPlacement.LocalScale;
                changed = true;
            }

            SyncFurnitureAnchor(localPosition, localRotation);
            return changed;
        }

        /// <summary>
        /// Adds the room-bounds read time to the placement perf counter.
        /// </summary>
        private bool ReadShipRoomLocal(Transform ship, out Bounds roomLocal)
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            var found = TryGetShipRoomLocal(ship, out roomLocal);
            _placementRoomMilliseconds += ElapsedMilliseconds(start);
            return found;
        }

        /// <summary>
        /// Starts from the default mount and switches to the saved pose only when it exists, is
        /// moved, and passes BatteryFurniturePose.Resolve against the room; a rejected pose keeps
        /// the default and is logged once.
        /// </summary>
        private void ResolveFurniturePose(Transform ship, out Vector3 localPosition, out Quaternion localRotation)
        {
            var placedDefaultPosition = _cachedPlacement.LocalPosition;
            var placedDefaultRotation = _cachedPlacement.LocalRotation;
            localPosition = placedDefaultPosition;
            localRotation = placedDefaultRotation;
            if (!TryGetPlacedPose(ship, out var placedPosition, out _, out var savedLocalPosition, out var savedLocalRotation)
                || !BatteryFurniturePose.IsMoved(placedPosition))
            {
                return;
            }

            var roomReadable = ReadShipRoomLocal(ship, out var roomLocal);
            var resolved = BatteryFurniturePose.Resolve(
                true,
                savedLocalPosition,
                savedLocalRotation,
                placedDefaultPosition,
                placedDefaultRotation,
                roomLocal,
                roomReadable,
                out localPosition,
                out localRotation,
                out var rejectedVerdict);
            // A default result is taken as a rejection.
            if (resolved == default)
            {
                LogSavedPoseFallbackOnce(savedLocalPosition, rejectedVerdict);
            }
        }

        /// <summary>
        /// One bit per verdict and layout pair, with four layouts per verdict, so a verdict of
        /// value 2 on layout 1 sets bit 9. Layouts outside 0–3 are logged under 0.
        /// </summary>
        private void LogSavedPoseFallbackOnce(Vector3 savedLocalPosition, BatteryPoseVerdict verdict)
        {
            var layout = (int)_cachedPlacement.Layout;
            if (layout < 0 || layout > 3)
            {
                layout = 0;
            }

            const int maximumLayoutCount = 4;
            var stampBit = 1 << (((int)verdict * maximumLayoutCount) + layout);
            if ((_loggedPoseFallbacks & stampBit) != 0)
            {
                return;
            }

            _loggedPoseFallbacks |= stampBit;
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Saved exterior battery pose {FormatLocal(savedLocalPosition)} is {verdict} on the {(Layout.ShipLayoutType)layout} hull; using the default hull mount.");
        }

        /// <summary>
        /// Keeps the anchor's offsets on the effective pose and its starting pose on the default
        /// mount, writing only past 1 mm or 0.1°. The placeable's wall offset tracks 70% of the
        /// measured rear extent.
        /// </summary>
        private void SyncFurnitureAnchor(Vector3 localPosition, Quaternion localRotation)
        {
            var anchor = _furnitureAnchor;
            if (anchor == null)
            {
                return;
            }

            MitezoAutoParentToShip autoParent = anchor.Parent;
            if (autoParent != null)
            {
                if ((autoParent.positionOffset - localPosition).sqrMagnitude > AnchorSnapPositionEpsilonSqr)
                {
                    autoParent.positionOffset = localPosition;
                }

                if (Quaternion.Angle(Quaternion.Euler(autoParent.rotationOffset), localRotation) > AnchorSnapAngleDegrees)
                {
                    autoParent.rotationOffset = localRotation.eulerAngles;
                }

                var placedDefaultPosition = _cachedPlacement.LocalPosition;
                var placedDefaultRotation = _cachedPlacement.LocalRotation;
                if ((autoParent.startingPosition - placedDefaultPosition).sqrMagnitude > AnchorSnapPositionEpsilonSqr)
                {
                    autoParent.startingPosition = placedDefaultPosition;
                }

                if (Quaternion.Angle(Quaternion.Euler(autoParent.startingRotation), placedDefaultRotation) > AnchorSnapAngleDegrees)
                {
                    autoParent.startingRotation = placedDefaultRotation.eulerAngles;
                }
            }

            MitezoPlaceableShipObject placeable = anchor.Placeable;
            var wallDistance = _mountRearExtent * 0.7f;
            if (placeable != null && placeable.wallOffset != wallDistance)
            {
                placeable.wallOffset = wallDistance;
            }
        }

        /// <summary>
        /// Server only. The first call takes a baseline without judging it. Later calls judge the
        /// saved pose only when the placement serial or the pose itself changed, then let furniture
        /// still at the old default follow a moved mount.
        /// </summary>
        private void EnforceFurniturePlacement(Transform ship)
        {
            if (!TryGetPlacedPose(
                ship,
                out var placedPosition,
                out var placedEuler,
                out var localPosition,
                out var localRotation))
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

            var serial = BatteryFurnitureRegistry.PlacementSerial;
            if (serial != _seenPlacementSerial
                || placedPosition != _observedPlacedPosition
                || placedEuler != _observedPlacedEuler)
            {
                _seenPlacementSerial = serial;
                EnforceLivePlacement(ship, placedPosition, placedEuler, localPosition, localRotation);
            }

            FollowMountIfHeld(ship);
        }

        /// <summary>
        /// An unmoved pose needs no check. A moved pose is judged against the default and the room
        /// with the configured maximum distance, default 30; accepted moves are remembered and
        /// broadcast, others are pushed back.
        /// </summary>
        private void EnforceLivePlacement(
            Transform ship,
            Vector3 placedPosition,
            Vector3 placedEuler,
            Vector3 localPosition,
            Quaternion localRotation)
        {
            _observedPlacedPosition = placedPosition;
            _observedPlacedEuler = placedEuler;
            if (!BatteryFurniturePose.IsMoved(placedPosition))
            {
                _hasAcceptedMove = false;
                return;
            }

            var maximumDistance = ShipSystemsBootstrap.BatteryMaxPlacementDistance?.Value ?? 30f;
            var roomReadable = ReadShipRoomLocal(ship, out var roomLocal);
            var verdict = BatteryFurniturePose.EvaluatePlacement(
                localPosition,
                localRotation,
                _cachedPlacement.LocalPosition,
                roomLocal,
                roomReadable,
                BatteryFurniturePose.ClampMaxDistance(maximumDistance));
            if (verdict == BatteryPoseVerdict.Accepted)
            {
                _hasAcceptedMove = true;
                _acceptedPlacedPosition = placedPosition;
                _acceptedPlacedEuler = placedEuler;
                BroadcastFurniturePose(MitezoShipBuildModeManager.Instance, placedPosition, placedEuler);
                return;
            }

            RefuseFurniturePlacement(ship, localPosition, verdict);
        }

        /// <summary>
        /// Pushes back to the last accepted pose, or to the default mount converted to saved world
        /// form when none was accepted. It logs only when the push-back could be placed.
        /// </summary>
        private void RefuseFurniturePlacement(Transform ship, Vector3 refusedLocalPosition, BatteryPoseVerdict verdict)
        {
            Vector3 pushbackPosition;
            Vector3 pushbackEuler;
            string pushbackSource;
            if (_hasAcceptedMove)
            {
                pushbackPosition = _acceptedPlacedPosition;
                pushbackEuler = _acceptedPlacedEuler;
                pushbackSource = "previous";
            }
            else
            {
                BatteryFurniturePose.ToSaved(
                    _cachedPlacement.LocalPosition,
                    _cachedPlacement.LocalRotation,
                    ship.position,
                    ship.rotation,
                    out pushbackPosition,
                    out pushbackEuler);
                pushbackSource = "default";
            }

            if (!PlaceFurnitureEverywhere(pushbackPosition, pushbackEuler))
            {
                return;
            }

            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems.BatteryPlacement] Refused exterior battery placement {FormatLocal(refusedLocalPosition)}: {verdict}; restored {pushbackSource}.");
        }

        /// <summary>
        /// Runs when the default mount moved by more than 1 mm or 0.1° since enforcement last
        /// looked, while the ship is at rest and furniture is not being pulled out. The new default
        /// is recorded; furniture within 1 cm and 0.5° of the previous default moves to the new
        /// one, while furniture placed elsewhere stays put.
        /// </summary>
        private void FollowMountIfHeld(Transform ship)
        {
            var placedDefaultPosition = _cachedPlacement.LocalPosition;
            var placedDefaultRotation = _cachedPlacement.LocalRotation;
            if (!PoseDiffers(
                placedDefaultPosition,
                placedDefaultRotation,
                _enforcedDefaultPosition,
                _enforcedDefaultRotation,
                DefaultChangePositionEpsilonSqr,
                DefaultChangeDegrees))
            {
                return;
            }

            var start = StartOfRound.Instance;
            if (!IsShipAtRest() || (start != null && start.suckingFurnitureOutOfShip))
            {
                return;
            }

            var previousDefaultPosition = _enforcedDefaultPosition;
            var previousDefaultRotation = _enforcedDefaultRotation;
            _enforcedDefaultPosition = placedDefaultPosition;
            _enforcedDefaultRotation = placedDefaultRotation;
            // Unmoved furniture already sits on the default mount, so there is nothing to carry
            // over.
            if (!BatteryFurniturePose.IsMoved(_observedPlacedPosition))
            {
                return;
            }

            BatteryFurniturePose.FromSaved(
                _observedPlacedPosition,
                _observedPlacedEuler,
                ship.position,
                ship.rotation,
                out var probedLocalPosition,
                out var probedLocalRotation);
            if (PoseDiffers(
                probedLocalPosition,
                probedLocalRotation,
                previousDefaultPosition,
                previousDefaultRotation,
                FollowMountPositionToleranceSqr,
                FollowMountDegrees))
            {
                return;
            }

            BatteryFurniturePose.ToSaved(
                placedDefaultPosition,
                placedDefaultRotation,
                ship.position,
                ship.rotation,
                out var followPosition,
                out var followEuler);
            if (PlaceFurnitureEverywhere(followPosition, followEuler))
            {
                ShipSystemsBootstrap.Log.LogInfo(
                    $"[MITEZOShipSystems.BatteryPlacement] Exterior battery at the previous hull mount follows the {_cachedPlacement.Layout} mount.");
            }
        }

        /// <summary>
        /// Places the furniture through the build mode manager, then records the result as observed
        /// and accepted with the current serial so the next EnforceFurniturePlacement does not
        /// judge this placement again. Fails without a manager or placeable.
        /// </summary>
        private bool PlaceFurnitureEverywhere(Vector3 placedPosition, Vector3 placedEuler)
        {
            var manager = MitezoShipBuildModeManager.Instance;
            var placeable = _furnitureAnchor != null ? _furnitureAnchor.Placeable : null;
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
        /// Needs a spawned network object and a local player, whose client id is sent with the RPC.
        /// </summary>
        private void BroadcastFurniturePose(MitezoShipBuildModeManager manager, Vector3 placedPosition, Vector3 placedEuler)
        {
            var netObject = _furnitureAnchor != null ? _furnitureAnchor.NetObject : null;
            var network = GameNetworkManager.Instance;
            if (manager == null || netObject == null || !netObject.IsSpawned || network == null
                || network.localPlayerController == null)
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
        /// Squared distance against a squared tolerance avoids a square root.
        /// </summary>
        private static bool PoseDiffers(
            Vector3 positionA,
            Quaternion rotationA,
            Vector3 positionB,
            Quaternion rotationB,
            float positionToleranceSqr,
            float angleToleranceDegrees)
        {
            return (positionA - positionB).sqrMagnitude > positionToleranceSqr
                || Quaternion.Angle(rotationA, rotationB) > angleToleranceDegrees;
        }

        /// <summary>
        /// The room box is world-aligned; its eight corners are taken into ship-local space and
        /// boxed again. Bits 4, 2 and 1 of the index pick max over min for x, y and z, so index 5
        /// is (max.x, min.y, max.z).
        /// </summary>
        private static bool TryGetShipRoomLocal(Transform ship, out Bounds roomLocal)
        {
            roomLocal = default;
            if (ship == null || !TryGetShipInnerRoomBounds(out var roomWorld))
            {
                return false;
            }

            var inverseHull = Quaternion.Inverse(ship.rotation);
            var shipOrigin = ship.position;
            var worldMin = roomWorld.min;
            var worldMax = roomWorld.max;
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 4) == 0 ? worldMin.x : worldMax.x,
                    (i & 2) == 0 ? worldMin.y : worldMax.y,
                    (i & 1) == 0 ? worldMin.z : worldMax.z);
                var localCorner = inverseHull * (corner - shipOrigin);
                if (i == 0)
                {
                    roomLocal = new Bounds(localCorner, Vector3.zero);
                }
                else
                {
                    roomLocal.Encapsulate(localCorner);
                }
            }

            return true;
        }

        private static string FormatLocal(Vector3 local)
        {
            return "(" + local.x.ToString("0.000", CultureInfo.InvariantCulture)
                + ", " + local.y.ToString("0.000", CultureInfo.InvariantCulture)
                + ", " + local.z.ToString("0.000", CultureInfo.InvariantCulture) + ")";
        }

        private void TickLocalRestoreInteraction()
        {
            if (!_controller.RestoreObjectiveActive && !_controller.BatteryBroken && _controller.ShipPowerOnline)
            {
                return;
            }

            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead)
            {
                // Nothing to do locally; the controller resets the restore state.
            }
        }

        /// <summary>
        /// Creates the hold trigger at the socket on the interact layer, starting disabled;
        /// UpdateSocketTriggerState enables it only while the battery is broken or unpowered.
        /// </summary>
        private void BuildSocketInteract()
        {
            if (_root == null || _socketTrigger != null)
            {
                return;
            }

            var interactObject = new GameObject("BatterySocketInteract");
            interactObject.transform.SetParent(_root.transform, false);
            interactObject.transform.localPosition = BatteryHullMount.SocketLocalPosition;
            // Interact layer and tag are what the player's interaction raycast looks for.
            interactObject.layer = FuelRuntimeUtility.InteractLayer;
            FuelRuntimeUtility.SetTagSafe(interactObject, "InteractTrigger");
            var triggerCollider = interactObject.AddComponent<BoxCollider>();
            triggerCollider.isTrigger = true;
            triggerCollider.size = new Vector3(1.8f, 1.5f, 1.2f);
            _socketTriggerCollider = triggerCollider;
            _socketTrigger = interactObject.AddComponent<InteractTrigger>();
            ConfigureHoldTrigger(_socketTrigger, ShipSystemsBootstrap.BatteryRestoreHoldSeconds.Value);
            _socketTrigger.onInteract.AddListener(OnSocketInteract);
            _socketTrigger.interactable = false;
            _socketTriggerAction = BatterySocketAction.None;
            triggerCollider.enabled = false;
        }

        /// <summary>
        /// Lets callers recognise the socket trigger among hovered transforms.
        /// </summary>
        internal bool OwnsInteractTrigger(Transform target)
        {
            return target != null && _socketTrigger != null && target == _socketTrigger.transform;
        }

        /// <summary>
        /// Hold of at least 0.5 s, half-second cooldown, either hand allowed. Each null event is
        /// replaced with an empty one so listeners can be added.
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
            trigger.onInteract ??= new InteractEvent();
            trigger.onInteractEarly ??= new InteractEvent();
            trigger.onInteractEarlyOtherClients ??= new InteractEvent();
            trigger.onStopInteract ??= new InteractEvent();
            trigger.onCancelAnimation ??= new InteractEvent();
            trigger.holdingInteractEvent ??= new InteractEventFloat();
            ApplyInteractionIcons(trigger);
        }

        /// <summary>
        ///     Gives the trigger the local player's grab-item icon so the interact prompt shows an icon.
        /// </summary>
        private static void ApplyInteractionIcons(InteractTrigger trigger)
        {
            if (trigger == null || trigger.hoverIcon != null)
            {
                return;
            }

            // Uses StartOfRound's local player when the network manager has none.
            var icon = (GameNetworkManager.Instance?.localPlayerController
                ?? StartOfRound.Instance?.localPlayerController)?.grabItemIcon;
            if (icon == null)
            {
                return;
            }

            trigger.hoverIcon = icon;
            trigger.disabledHoverIcon = icon;
        }

        /// <summary>
        /// While the battery works the trigger is off. Otherwise it stays on and the prompt is
        /// evaluated each tick; a changed action clears the HUD hold fill if the local player is
        /// hovering this trigger, so progress from one action does not carry into another.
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

            var player = GameNetworkManager.Instance?.localPlayerController;
            var prompt = EvaluateSocketPrompt(player);
            if (prompt.Action != _socketTriggerAction)
            {
                _socketTriggerAction = prompt.Action;
                if (player != null && player.hoveringOverTrigger == _socketTrigger && HUDManager.Instance != null)
                {
                    HUDManager.Instance.holdFillAmount = 0f;
                }
            }

            // Technician repair holds at least 1 s, restore at least 0.5 s.
            _socketTrigger.timeToHold = prompt.UsesTechnicianRepairHold
                ? Mathf.Max(1f, ShipSystemsBootstrap.TechnicianRepairHoldSeconds.Value)
                : Mathf.Max(0.5f, ShipSystemsBootstrap.BatteryRestoreHoldSeconds.Value);
            _socketTrigger.interactable = prompt.Interactable;
            var hoverPrefix = prompt.HoverTip;
            var hoverTip = SocketHoverTip(hoverPrefix);
            // Tips are assigned only when they changed.
            if (_socketTrigger.hoverTip != hoverTip)
            {
                _socketTrigger.hoverTip = hoverTip;
            }

            if (_socketTrigger.holdTip != prompt.HoldTip)
            {
                _socketTrigger.holdTip = prompt.HoldTip;
            }

            if (_socketTrigger.disabledHoverTip != prompt.DisabledHoverTip)
            {
                _socketTrigger.disabledHoverTip = prompt.DisabledHoverTip;
            }
        }

        /// <summary>
        /// Rebuilds the tip only when the prefix or the binding token is a different instance, so
        /// the same string is reused tick after tick without allocating.
        /// </summary>
        private string SocketHoverTip(string prefix)
        {
            _socketInteractAction ??= BindingLabel.Vanilla("Interact");
            var token = BindingLabel.Token(_socketInteractAction);
            if (!ReferenceEquals(prefix, _socketHoverPrefix) || !ReferenceEquals(token, _socketHoverToken))
            {
                _socketHoverPrefix = prefix;
                _socketHoverToken = token;
                _socketHoverTip = prefix + token;
            }

            return _socketHoverTip;
        }

        /// <summary>
        /// Technician entitlement is asked for only when the prompt rules say it matters.
        /// </summary>
        private BatterySocketPrompt EvaluateSocketPrompt(PlayerControllerB player)
        {
            var broken = _controller.BatteryBroken;
            var socketActive = broken || !_controller.ShipPowerOnline;
            var guarded = _controller.BatteryFreeRepairAvailable;
            var hasPlayer = player != null && !player.isPlayerDead;
            var heldItem = socketActive && hasPlayer ? _controller.GetHeldSocketItem(player) : BatterySocketHeldItem.None;
            var takeoverAvailable = BatterySocketPrompt.NeedsTechnicianEntitlement(socketActive, broken, guarded, hasPlayer, heldItem)
                && TechnicianUpgradeBridge.CanRepairBatteries(player);
            return BatterySocketPrompt.Decide(socketActive, broken, guarded, hasPlayer, heldItem, takeoverAvailable);
        }

        /// <summary>
        /// Acts only for the local player, and only if the freshly evaluated action still matches
        /// the one the trigger was showing, so a finished hold cannot run an action that changed
        /// during it.
        /// </summary>
        public void OnSocketInteract(PlayerControllerB player)
        {
            if (player == null || player != GameNetworkManager.Instance?.localPlayerController)
            {
                return;
            }

            var prompt = EvaluateSocketPrompt(player);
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
        /// Clones the replaceable cell at its world pose, marks it not working, moves it to the
        /// Props layer (6 when missing), measures its mesh bounds, finds a landing spot and starts
        /// the fall. elapsedSeconds lets a delayed spawn begin mid-fall. Returns a timing note, or
        /// null when a drop exists or there is no cell.
        /// </summary>
        private string SpawnBrokenBatteryDrop(float elapsedSeconds)
        {
            if (_brokenBatteryDrop != null || _replaceableCell == null)
            {
                return null;
            }

            var cloneStart = System.Diagnostics.Stopwatch.GetTimestamp();
            var cell = _replaceableCell.transform;
            _brokenBatteryDrop = UnityEngine.Object.Instantiate(_replaceableCell, cell.position, cell.rotation);
            _brokenBatteryDrop.name = "BrokenShipBatteryDrop";
            // The clone has no parent, so its local scale takes the cell's world scale.
            _brokenBatteryDrop.transform.localScale = cell.lossyScale;
            _brokenBatteryDrop.SetActive(true);
            BatteryAssetLoader.SetWorking(_brokenBatteryDrop, false);
            SetLayerRecursive(_brokenBatteryDrop, ResolveLayer("Props", 6));
            var cloneMilliseconds = ElapsedMilliseconds(cloneStart);

            var landingStart = System.Diagnostics.Stopwatch.GetTimestamp();
            var start = cell.position;
            var mounted = cell.rotation;
            var dropTransform = _brokenBatteryDrop.transform;
            // Without any mesh the bounds stay empty.
            var localBounds = TryMeasureLocalMeshExtremes(dropTransform, _brokenBatteryDrop, false, out var min, out var max)
                ? new Bounds((min + max) * 0.5f, max - min)
                : default;
            var landing = ResolveDropLanding(start, mounted, localBounds, dropTransform.lossyScale);
            _brokenBatteryDrop.AddComponent<BatteryDropMotion>().Initialize(start, mounted, landing.End, landing.Rotation, elapsedSeconds);
            var landingMilliseconds = ElapsedMilliseconds(landingStart);
            // Smoke is attached in a later stage slot.
            _brokenSmokePending = true;
            var insideShipRoom = TryGetShipInnerRoomBounds(out var room)
                && BatteryExteriorPlacement.IsInsideShipRoom(room, landing.End, 0.5f);
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Battery] Broken battery drop: ground={landing.Ground}, end={landing.End}, insideShipRoom={insideShipRoom}, " +
                $"pose={landing.Pose}, clear={landing.Clear}, candidates={landing.Candidates}, rejectedRoom={landing.RejectedRoom}, " +
                $"rejectedBlocked={landing.RejectedBlocked}, rejectedSupport={landing.RejectedSupport}, rejectedPath={landing.RejectedPath}.");
            return $"clone={cloneMilliseconds:0.00}ms, landing={landingMilliseconds:0.00}ms, fallElapsed={elapsedSeconds:0.000}s";
        }

        /// <summary>
        /// Outward from the mount, or world forward without a root.
        /// </summary>
        private Vector3 MountFallbackOutward()
        {
            return _root != null ? BatteryHullMount.MountOutward(_root.transform.rotation) : Vector3.forward;
        }

        /// <summary>
        /// Casts 5 rows of 35 downward rays, up to 8 m, onto walkable surfaces outward from the
        /// socket, then lets BatteryDropSearch choose a spot with an obstacle mask of room
        /// colliders plus railings.
        /// </summary>
        private BatteryDropResult ResolveDropLanding(Vector3 start, Quaternion mounted, Bounds localBounds, Vector3 scale)
        {
            var hasRoom = TryGetShipInnerRoomBounds(out var room);
            var fallbackOutward = MountFallbackOutward();
            fallbackOutward.y = 0f;
            // Outward is flattened; a nearly vertical outward falls back to world forward.
            fallbackOutward = fallbackOutward.sqrMagnitude > 0.0001f ? fallbackOutward.normalized : Vector3.forward;
            var outward = hasRoom
                ? BatteryExteriorPlacement.OutwardDirection(room, _socketWorldPosition, fallbackOutward)
                : fallbackOutward;
            // Cleared so misses in this search are not mistaken for hits from the last one.
            Array.Clear(_dropRayHits, 0, _dropRayHits.Length);
            var startOfRound = StartOfRound.Instance;
            var obstacleMask = 0;
            var walkableMask = 0;
            try
            {
                if (startOfRound != null)
                {
                    // Layer 28 is used when no layer is named Railing.
                    obstacleMask = startOfRound.collidersAndRoomMaskAndDefault | 1 << ResolveLayer("Railing", RailingLayerFallback);
                    walkableMask = startOfRound.walkableSurfacesMask;
                    for (var row = 0; row < 5; row++)
                    {
                        for (var slide = 0; slide < 35; slide++)
                        {
                            if (Physics.Raycast(
                                BatteryDropSearch.RayOrigin(_socketWorldPosition, outward, row, slide),
                                Vector3.down,
                                out var hit,
                                8f,
                                walkableMask,
                                QueryTriggerInteraction.Ignore))
                            {
                                _dropRayHits[BatteryDropSearch.CandidateIndex(row, slide)] = new BatteryDropCandidate
                                {
                                    Hit = true,
                                    Point = hit.point,
                                    Normal = hit.normal
                                };
                            }
                        }
                    }
                }
            }
            catch
            {
                // A failed physics query leaves the remaining candidates empty.
            }

            // Ground reference under the socket at the sabotage stand's local height, or 0.9 m
            // below the socket without a root; x and z are then pinned to the socket.
            var ground = _root != null
                ? _root.transform.TransformPoint(new Vector3(
                    BatteryHullMount.SocketLocalPosition.x,
                    SabotageStandLocalPosition.y,
                    BatteryHullMount.SocketLocalPosition.z))
                : _socketWorldPosition + Vector3.down * 0.9f;
            ground.x = _socketWorldPosition.x;
            ground.z = _socketWorldPosition.z;
            var probe = new PhysicsDropProbe(obstacleMask, walkableMask);
            return BatteryDropSearch.Resolve(ref probe, _dropRayHits, localBounds, scale, start, mounted, hasRoom, room, ground, outward, _dropGroundCandidates);
        }

        /// <summary>
        /// The broken loop is moved back under the root before the drop is destroyed, so the
        /// AudioSource survives it.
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
                UnityEngine.Object.Destroy(_brokenBatteryDrop);
            }

            _brokenBatteryDrop = null;
            _brokenBatterySmoke = null;
            _brokenSmokePending = false;
        }

        /// <summary>
        /// Refreshes the socket position, then restarts the stand search when its context changed,
        /// or, once no search is running, when no result is cached or a resample is due. The marker
        /// follows the stand.
        /// </summary>
        private void UpdateWorldPositions()
        {
            if (_root == null)
            {
                return;
            }

            _socketWorldPosition = _root.transform.TransformPoint(BatteryHullMount.SocketLocalPosition);
            var start = StartOfRound.Instance;
            var round = RoundManager.Instance;
            var landed = start != null && start.shipHasLanded && !start.inShipPhase && !start.shipIsLeaving;
            // Example: 2 loaded scenes, landed, and the dungeon finished for everyone gives 32 + 1
            // + 4 + 8 = 45.
            var state = UnityEngine.SceneManagement.SceneManager.sceneCount * 16
                + (landed ? 1 : 0)
                + (start != null && start.inShipPhase ? 2 : 0)
                + (round != null && round.dungeonCompletedGenerating ? 4 : 0)
                + (round != null && round.dungeonFinishedGeneratingForAllPlayers ? 8 : 0);
            var hasRoom = TryGetShipInnerRoomBounds(out var room);
            var outward = MountFallbackOutward();
            // Context means scene and round state, room bounds, the outward direction, or a socket
            // move past 5 cm.
            var changed = state != _standSearchState
                || hasRoom != _standSearchHadRoom
                || !room.Equals(_standSearchRoom)
                || !outward.Equals(_standSearchOutward)
                || Vector3.SqrMagnitude(_socketWorldPosition - _lastSabotageRawPosition) > SabotageNavMeshMoveEpsilonSqr;
            // Periodic resampling needs the ship landed or a stand already found.
            var resampleDue = Time.unscaledTime >= _nextSabotageNavMeshSampleAt && (landed || _hasSabotageNavMeshSample);
            if (changed || (!_standSearch.Pending && (!_standSearchCached || resampleDue)))
            {
                _standSearchState = state;
                _standSearchHadRoom = hasRoom;
                _standSearchRoom = room;
                _standSearchOutward = outward;
                _lastSabotageRawPosition = _socketWorldPosition;
                // A changed context invalidates the old stand at once, while a plain resample
                // keeps it until the new result arrives.
                if (changed)
                {
                    _hasSabotageNavMeshSample = false;
                }

                _standSearchCached = false;
                _standSearch.Begin(_root.transform, _socketWorldPosition, outward, BatteryHullMount.SocketToBayFront, hasRoom, room);
            }

            if (!_standSearchCached)
            {
                AdvanceStandSearch();
            }

            if (_standMarker != null)
            {
                _standMarker.transform.position = _sabotageWorldPosition + Vector3.up * 0.04f;
            }
        }

        /// <summary>
        /// Advances at most once per frame with a budget of 6, or without limit when synchronous.
        /// On finishing it caches the stand and schedules the next resample; a missing stand after
        /// landing is logged once until a stand is found again.
        /// </summary>
        private void AdvanceStandSearch()
        {
            if (!_standSearchSynchronous && _standSearchLastFrame == Time.frameCount)
            {
                return;
            }

            _standSearchLastFrame = Time.frameCount;
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            var probesBefore = _standSearch.Stats.ProbesCast;
            _standSearch.Advance(_standSearchSynchronous ? int.MaxValue : 6);
            _standSearchStats = _standSearch.Stats;
            if (!_standSearch.Pending)
            {
                _standSearchCached = true;
                _hasSabotageNavMeshSample = _standSearch.Found;
                _sabotageWorldPosition = _standSearch.Stand;
                _nextSabotageNavMeshSampleAt = Time.unscaledTime + SabotageNavMeshSampleIntervalSeconds;
                if (!_hasSabotageNavMeshSample && !_loggedMissingSabotageStand
                    && (StartOfRound.Instance?.shipHasLanded ?? false))
                {
                    _loggedMissingSabotageStand = true;
                    var stats = _standSearchStats;
                    ShipSystemsBootstrap.Log?.LogInfo(
                        "[MITEZOShipSystems.BatterySabotage] Waiting for a walkable exterior floor within reach of the battery socket and available ship room bounds; no roof or interior fallback will be used. " +
                        $"probesCast={stats.ProbesCast}, floorHitsAcceptedByNormal={stats.FloorHitsAcceptedByNormal}, navMeshSampleMisses={stats.NavMeshSampleMisses}, " +
                        $"storeyRejects={stats.StoreyRejects}, reachRejects={stats.ReachRejects}, candidatesKept={stats.CandidatesKept}, " +
                        $"rejectedInsideShip={stats.RejectedInsideShip}, outward={stats.Outward}, socket={_socketWorldPosition}, " +
                        $"hasRoomBounds={_standSearchHadRoom}, roomCenter={_standSearchRoom.center}, roomExtents={_standSearchRoom.extents}.");
                }

                if (_hasSabotageNavMeshSample)
                {
                    _loggedMissingSabotageStand = false;
                }
            }

            var elapsed = ElapsedMilliseconds(start);
            // Stand-search time spent while a different step is pending is charged to the
            // StandSearch step.
            if (IsBuilding && _buildPlan.PendingStep != BatteryStationBuildPlan.Step.StandSearch)
            {
                _buildStepMilliseconds[(int)BatteryStationBuildPlan.Step.StandSearch] += elapsed;
            }

            // During a build every advance is logged; afterwards only those of 8 ms or more.
            if (IsBuilding || elapsed >= 8d)
            {
                var stand = _standSearch.Pending ? "pending" : _hasSabotageNavMeshSample ? "found" : "none";
                ShipSystemsBootstrap.Log.LogWarning(
                    $"[MITEZOShipSystems.Perf] Battery.Stage.StandSearch frame={Time.frameCount} took {elapsed:0.00}ms " +
                    $"(stand={stand}, probes={_standSearchStats.ProbesCast}, frameProbes={_standSearchStats.ProbesCast - probesBefore}, candidates={_standSearchStats.CandidatesKept}).");
            }
        }

        private void ResetStandSearch()
        {
            _standSearch.Reset();
            _standSearchState = -1;
            _standSearchCached = false;
            _hasSabotageNavMeshSample = false;
            _loggedMissingSabotageStand = false;
        }

        /// <summary>
        /// Logged once per placement change; ApplyCurrentLayoutPlacement clears the flag.
        /// </summary>
        private void LogPlacementOnce()
        {
            if (_loggedPlacement || _root == null)
            {
                return;
            }

            _loggedPlacement = true;
            var start = StartOfRound.Instance;
            var ship = start != null ? start.elevatorTransform : null;
            var widerRoot = ship != null && TryFindActiveWiderRoot(ship, out var widerSide) ? widerSide.ToString() : "none";
            var insideBoth = ship != null && HasActiveChild(ship, WiderInsideBothName);
            var twoStory = ship != null && HasActiveChild(ship, "MelanieShip_MITEZO");
            var computed = SeamLayout();
            var rootTransform = _root.transform;
            ShipSystemsBootstrap.Log.LogInfo(
                $"[MITEZOShipSystems] Exterior ship battery placed for {_currentPlacementLayout}: local={rootTransform.localPosition}, world={rootTransform.position}, " +
                $"scale={rootTransform.localScale}, socket={_socketWorldPosition}, sabotageStand={_sabotageWorldPosition}, " +
                $"renderers={_root.GetComponentsInChildren<Renderer>(true).Length}, {_currentPlacementAnchor}, computed={computed}, " +
                $"markers=Wider:{widerRoot}/ShipInsideBoth:{insideBoth}/Melanie:{twoStory}.");
        }

        /// <summary>
        /// Forces a mount resolve, which moves the root and starts the stand search from the
        /// mounted pose, then puts the root back where it was; the PlaceRoot step later applies the
        /// cached mount.
        /// </summary>
        private void PlaceForStandSearch()
        {
            var rootTransform = _root.transform;
            var localPosition = rootTransform.localPosition;
            var localRotation = rootTransform.localRotation;
            var localScale = rootTransform.localScale;
            ApplyCurrentLayoutPlacement(true);
            rootTransform.localPosition = localPosition;
            rootTransform.localRotation = localRotation;
            rootTransform.localScale = localScale;
        }

        private void ApplySearchedPlacement()
        {
            if (_root == null)
            {
                return;
            }

            ApplyCachedLayoutPlacement();
            UpdateWorldPositions();
        }

        /// <summary>
        /// The cheap path reapplies the cached mount. A full resolve reads the active layout and
        /// hull side; when nothing relevant changed it still reapplies and restarts the timer,
        /// otherwise it recomputes the authored mount, caches it and applies it.
        /// </summary>
        private void ApplyCurrentLayoutPlacement(bool force = false)
        {
            if (_root == null)
            {
                return;
            }

            if (!ShouldRefreshLayoutPlacement(force))
            {
                ApplyCachedLayoutPlacement();
                return;
            }

            var resolveStart = System.Diagnostics.Stopwatch.GetTimestamp();
            var layout = ResolveActiveLayout(out var hullSide);
            _placementLayoutMilliseconds += ElapsedMilliseconds(resolveStart);
            var layoutName = NormalizeLayoutName(layout.ToString());
            // A fallback mount is retried once its 2 s wait is over.
            var retryMount = _currentPlacementSource == BatteryMountSource.Fallback && Time.unscaledTime >= _nextMountRetryAt;
            if (!force
                && _hasCachedPlacement
                && _currentPlacementLayout == layout
                && _cachedPlacement.HullSide == hullSide
                && !retryMount
                && !RearExtentPending)
            {
                ApplyCachedLayoutPlacement();
                MarkPlacementRefreshComplete();
                return;
            }

            var mountStart = System.Diagnostics.Stopwatch.GetTimestamp();
            var source = ComputeAuthoredMount(layoutName, hullSide, out var localPosition, out var localRotation, out var anchor, out var fallbackReason);
            _placementLayoutMilliseconds += ElapsedMilliseconds(mountStart);
            // The battery is always placed at 70% scale, matching the 0.7 passed to ComputePose.
            var localScale = Vector3.one * 0.7f;
            var hadPlacement = _hasCachedPlacement;
            CacheCurrentPlacement(layout, hullSide, source, anchor, localPosition, localRotation, localScale);
            var moved = ApplyEffectivePlacement();
            var placementChanged = force
                || !hadPlacement
                || moved
                || _currentPlacementLayout != layout
                || _currentPlacementSource != source
                || !string.Equals(_currentPlacementAnchor, anchor, StringComparison.Ordinal);
            _currentPlacementLayout = layout;
            _currentPlacementSource = source;
            _currentPlacementAnchor = anchor;
            MarkPlacementRefreshComplete();
            // Fallback mounts are warned about and scheduled for another try; an authored mount
            // clears the warning key.
            if (source == BatteryMountSource.Fallback)
            {
                _nextMountRetryAt = Time.unscaledTime + 2f;
                WarnMountFallbackOnce(layoutName, fallbackReason);
            }
            else
            {
                _loggedMountFallback = null;
            }

            // Positions and the placement log are refreshed only when something changed.
            if (!placementChanged)
            {
                return;
            }

            _loggedPlacement = false;
            UpdateWorldPositions();
            LogPlacementOnce();
        }

        /// <summary>
        /// A full resolve is forced for the first placement, a pending rear extent, or a layout
        /// hint that differs from the cached layout; otherwise it waits for the 2 s timer.
        /// </summary>
        private bool ShouldRefreshLayoutPlacement(bool force)
        {
            if (force || !_hasCachedPlacement)
            {
                return true;
            }

            if (RearExtentPending)
            {
                return true;
            }

            if (ResolveLayoutRefreshHint() != _cachedPlacement.Layout)
            {
                return true;
            }

            return Time.unscaledTime >= _nextPlacementRefreshAt;
        }

        private bool RearExtentPending => _placementRearExtentDirty && _batteryBody != null;

        /// <summary>
        /// A cheap guess from the seam name and the wider side, without scanning the ship's
        /// children.
        /// </summary>
        private ShipLayoutType ResolveLayoutRefreshHint()
        {
            return BatteryHullMount.MountLayout(SeamLayout(), ShipLayoutManager.CurrentWiderSide);
        }

        private static ShipLayoutType SeamLayout()
        {
            return ParseLayoutName(ZENRIRIXCore.Modules.ShipSystems.ShipUpgradeState.CurrentLayoutName);
        }

        /// <summary>
        /// Also invalidates the hull and skin lookups cached for TryGetHullSkinOutset.
        /// </summary>
        private void CacheCurrentPlacement(
            ShipLayoutType layout,
            WiderShipSide hullSide,
            BatteryMountSource source,
            string anchor,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 localScale)
        {
            _cachedPlacement = new CachedPlacement
            {
                Layout = layout,
                HullSide = hullSide,
                Source = source,
                Anchor = anchor,
                LocalPosition = localPosition,
                LocalRotation = localRotation,
                LocalScale = localScale
            };
            _hasCachedPlacement = true;
            _snapHullResolved = false;
        }

        /// <summary>
        /// Applies the cached mount and records it as current, without recomputing anything.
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
        /// Looks up the surveyed spec, confirms the ladder trigger sits at the surveyed x, then
        /// probes the hull collider from a spot derived from the ladder. Any failure uses the
        /// spec's fallback face and outward normal. The pose comes from the face, the measured rear
        /// extent and 0.7 scale; the anchor string records how the mount was found.
        /// </summary>
        private BatteryMountSource ComputeAuthoredMount(
            string layoutName,
            WiderShipSide hullSide,
            out Vector3 localPosition,
            out Quaternion localRotation,
            out string anchor,
            out string fallbackReason)
        {
            var spec = BatteryHullMount.GetSpec(layoutName, hullSide);
            var ship = _buildParent;
            var ladderX = spec.LadderX;
            var spot = BatteryHullMount.SpotFromLadder(spec, ladderX);
            var face = Vector3.zero;
            var outward = Vector3.zero;
            var skin = false;
            var ladder = ship != null ? ship.Find("LadderShort (1)/LadderTrigger") : null;
            if (ship == null)
            {
                fallbackReason = "no ship root";
            }
            else if (ladder == null)
            {
                fallbackReason = "no ladder anchor LadderShort (1)/LadderTrigger";
            }
            else
            {
                var measuredLadderX = ship.InverseTransformPoint(ladder.position).x;
                if (!BatteryHullMount.LadderAgrees(spec, measuredLadderX))
                {
                    fallbackReason = "ladder x=" + measuredLadderX.ToString("0.000", CultureInfo.InvariantCulture)
                        + " not at surveyed x=" + spec.LadderX.ToString("0.000", CultureInfo.InvariantCulture);
                }
                else
                {
                    ladderX = measuredLadderX;
                    spot = BatteryHullMount.SpotFromLadder(spec, measuredLadderX);
                    fallbackReason = ProbeHull(ship, spec, spot, out face, out outward, out skin);
                }
            }

            if (fallbackReason != null)
            {
                face = new Vector3(spot.x, spot.y, spec.FallbackFaceZ);
                outward = BatteryHullMount.FallbackOutwardNormal;
            }

            var rearExtent = MeasureMountRearExtent();
            _mountRearExtent = rearExtent;
            BatteryHullMount.ComputePose(face, outward, Vector3.up, rearExtent, 0.7f, out localPosition, out localRotation);
            // Corner-limited when the spot lies more than 0.1 mm past the ladder.
            var centre = " centre=" + spot.x.ToString("0.000", CultureInfo.InvariantCulture)
                + (spot.x > ladderX + 0.0001f ? " corner-limited" : " centred");
            if (fallbackReason != null)
            {
                anchor = "source=fallback anchor=fallback(" + fallbackReason + ")" + centre;
                return BatteryMountSource.Fallback;
            }

            anchor = "source=authored anchor=hull:" + spec.HullColliderPath
                + (skin ? "+skin:" + spec.SkinRendererName : string.Empty)
                + " ladder:LadderShort (1)/LadderTrigger x=" + ladderX.ToString("0.000", CultureInfo.InvariantCulture)
                + centre
                + " face=" + face.z.ToString("0.0000", CultureInfo.InvariantCulture)
                + " rear=" + (rearExtent * 0.7f).ToString("0.000", CultureInfo.InvariantCulture);
            return BatteryMountSource.Authored;
        }

        /// <summary>
        /// Returns null on success, or a reason. Casts one 12 m ray in ship space against the named
        /// hull mesh collider and requires a wall-like face; an active skin renderer moves the face
        /// outward by the skin's outset.
        /// </summary>
        private static string ProbeHull(Transform ship, BatteryMountSpec spec, Vector3 spot, out Vector3 face, out Vector3 outward, out bool skin)
        {
            face = Vector3.zero;
            outward = Vector3.zero;
            skin = false;
            var hull = FindHullCollider(ship, spec.HullColliderPath);
            if (hull == null)
            {
                return "hull " + spec.HullColliderPath + " not found";
            }

            if (!hull.enabled || !hull.gameObject.activeInHierarchy)
            {
                return "hull " + spec.HullColliderPath + " disabled";
            }

            var ray = new Ray(
                ship.TransformPoint(BatteryHullMount.ProbeOrigin(spot)),
                ship.TransformDirection(BatteryHullMount.ProbeDirection));
            if (!hull.Raycast(ray, out var hit, 12f))
            {
                return "hull " + spec.HullColliderPath + " probe missed";
            }

            outward = ship.InverseTransformDirection(hit.normal).normalized;
            // A face counts as a wall when its normal's dot with up is at most 0.2, which is
            // within about 11.5° of horizontal.
            if (Mathf.Abs(Vector3.Dot(outward, Vector3.up)) > 0.2f)
            {
                return "hull " + spec.HullColliderPath + " probe hit a non-wall face";
            }

            face = ship.InverseTransformPoint(hit.point);
            if (!string.IsNullOrEmpty(spec.SkinRendererName))
            {
                var skinTransform = ship.Find(spec.SkinRendererName);
                var skinRenderer = skinTransform != null ? skinTransform.GetComponent<Renderer>() : null;
                if (skinRenderer != null && skinRenderer.enabled && skinTransform.gameObject.activeInHierarchy)
                {
                    face = BatteryHullMount.VisibleFace(face, outward, spec.SkinOutset);
                    skin = true;
                }
            }

            return null;
        }

        /// <summary>
        /// The first path segment is found anywhere under the ship by name, the rest by exact
        /// Transform.Find below it.
        /// </summary>
        private static MeshCollider FindHullCollider(Transform ship, string path)
        {
            var slash = path.IndexOf('/');
            var node = FindChildByName(ship, slash < 0 ? path : path.Substring(0, slash));
            if (node != null && slash >= 0)
            {
                node = node.Find(path.Substring(slash + 1));
            }

            return node != null ? node.GetComponent<MeshCollider>() : null;
        }

        /// <summary>
        /// Rear extent is the body's furthest +x point in root space. A missing body sets the dirty
        /// flag so the next placement measures again.
        /// </summary>
        private float MeasureMountRearExtent()
        {
            if (_batteryBody == null)
            {
                _placementRearExtentDirty = true;
                return 0.179f;
            }

            _placementRearExtentDirty = false;
            if (!TryMeasureLocalMeshExtremes(_root.transform, _batteryBody, true, out _, out var max))
            {
                return 0.179f;
            }

            return max.x;
        }

        /// <summary>
        /// Transforms each mesh's eight bounds corners into root space and keeps the component-wise
        /// min and max. It fills and then clears the shared static MountMeshFilters buffer, so
        /// calls must not overlap.
        /// </summary>
        private static bool TryMeasureLocalMeshExtremes(Transform root, GameObject source, bool includeInactive, out Vector3 min, out Vector3 max)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            var worldToRoot = root.worldToLocalMatrix;
            source.GetComponentsInChildren(includeInactive, MountMeshFilters);
            var found = false;
            for (var i = 0; i < MountMeshFilters.Count; i++)
            {
                var filter = MountMeshFilters[i];
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }

                var meshToRoot = worldToRoot * filter.transform.localToWorldMatrix;
                var meshBounds = mesh.bounds;
                var meshMin = meshBounds.min;
                var meshMax = meshBounds.max;
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = meshToRoot.MultiplyPoint3x4(new Vector3(
                        (corner & 4) == 0 ? meshMin.x : meshMax.x,
                        (corner & 2) == 0 ? meshMin.y : meshMax.y,
                        (corner & 1) == 0 ? meshMin.z : meshMax.z));
                    min = found ? Vector3.Min(min, point) : point;
                    max = found ? Vector3.Max(max, point) : point;
                    found = true;
                }
            }

            MountMeshFilters.Clear();
            return found;
        }

        /// <summary>
        /// Warns once for each new layout-and-reason pair in a row.
        /// </summary>
        private void WarnMountFallbackOnce(string layoutName, string reason)
        {
            var key = layoutName + ": " + reason;
            if (string.Equals(_loggedMountFallback, key, StringComparison.Ordinal))
            {
                return;
            }

            _loggedMountFallback = key;
            ShipSystemsBootstrap.Log.LogWarning(
                $"[MITEZOShipSystems] Exterior ship battery mount is missing ship geometry for {key}. Using the fallback mount and retrying every 2 s.");
        }

        /// <summary>
        /// Active renderers only; fails when the combined box's diagonal is 1 cm or less (squared
        /// size at most 0.0001).
        /// </summary>
        private static bool TryGetRendererBounds(Transform root, out Bounds bounds)
        {
            bounds = default;
            if (root == null)
            {
                return false;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var found = false;
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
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

        /// <summary>
        /// Markers under the ship override the seam name. An active wider root sets the hull side,
        /// ShipInsideBoth counts as wider without changing the side, and MelanieShip_MITEZO counts as
        /// two-story. Two-story plus a wider marker, or plus a seam name that is already
        /// WiderAndTwoStory, gives WiderAndTwoStory. With no markers the seam layout stands.
        /// </summary>
        private ShipLayoutType ResolveActiveLayout(out WiderShipSide hullSide)
        {
            var seamLayout = SeamLayout();
            var layout = seamLayout;
            hullSide = ShipLayoutManager.CurrentWiderSide;
            var start = StartOfRound.Instance;
            var ship = start != null ? start.elevatorTransform : null;
            if (ship != null)
            {
                var wider = TryFindActiveWiderRoot(ship, out var side);
                if (wider)
                {
                    hullSide = side;
                }
                else
                {
                    wider = HasActiveChild(ship, WiderInsideBothName);
                }

                var twoStory = HasActiveChild(ship, "MelanieShip_MITEZO");
                if ((twoStory && seamLayout == ShipLayoutType.WiderAndTwoStory) || (wider && twoStory))
                {
                    layout = ShipLayoutType.WiderAndTwoStory;
                }
                else if (wider)
                {
                    layout = ShipLayoutType.Wider;
                }
                else if (twoStory)
                {
                    layout = ShipLayoutType.TwoStory;
                }
            }

            hullSide = WiderShipSideRules.Effective(layout, hullSide);
            return BatteryHullMount.MountLayout(layout, hullSide);
        }

        /// <summary>
        /// The first active child with a wider root name wins; a wider name that is neither side's
        /// root counts as both sides.
        /// </summary>
        private static bool TryFindActiveWiderRoot(Transform ship, out WiderShipSide side)
        {
            for (var i = 0; i < ship.childCount; i++)
            {
                var child = ship.GetChild(i);
                if (!child.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var name = child.name;
                if (WiderShipSideRules.IsWiderRootName(name))
                {
                    side = name == WiderShipSideRules.RootName(WiderShipSide.Left)
                        ? WiderShipSide.Left
                        : name == WiderShipSideRules.RootName(WiderShipSide.Right)
                            ? WiderShipSide.Right
                            : WiderShipSide.Both;
                    return true;
                }
            }

            side = WiderShipSide.Both;
            return false;
        }

        /// <summary>
        /// Anything unrecognised, including null or blank, is Vanilla.
        /// </summary>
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
        /// Strips spaces, dashes, underscores and plus signs, then looks for wider and two-story
        /// markers without regard to case; "Wide 2-Floor" becomes "Wide2Floor" and maps to
        /// WiderAndTwoStory.
        /// </summary>
        private static string NormalizeLayoutName(string layout)
        {
            if (string.IsNullOrWhiteSpace(layout))
            {
                return "Vanilla";
            }

            var compact = layout.Trim()
                .Replace(" ", string.Empty)
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .Replace("+", string.Empty);
            var wider = compact.IndexOf("Wider", StringComparison.OrdinalIgnoreCase) >= 0
                || compact.IndexOf("Wide", StringComparison.OrdinalIgnoreCase) >= 0;
            var twoStory = compact.IndexOf("TwoStory", StringComparison.OrdinalIgnoreCase) >= 0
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

        /// <summary>
        /// Read by the server's alarm quiet check.
        /// </summary>
        private bool HasTrackedAttackers => _activeSaboteurs.Count > 0 || _contactGraceAttackers.Count > 0;

        /// <summary>
        /// Valid only when all three sizes are positive, so default bounds fail.
        /// </summary>
        internal static bool TryGetShipInnerRoomBounds(out Bounds bounds)
        {
            var start = StartOfRound.Instance;
            bounds = start != null && start.shipInnerRoomBounds != null
                ? start.shipInnerRoomBounds.bounds
                : default;
            return bounds.size.x > 0f && bounds.size.y > 0f && bounds.size.z > 0f;
        }

        /// <summary>
        /// Server only. Without eligibility or power, or when broken, tracking is cleared. Without
        /// contact, grace handling runs. When contact begins and the hit timer is free, attackers
        /// only take their pose and the timer starts, so the first hit lands one interval later.
        /// After that each elapsed interval makes every attacker swing, but only one point of
        /// damage is applied, credited to the first.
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

            ClearContactGrace();
            StopRemovedSaboteurAnimations(_currentSaboteurs);
            if (_activeSaboteurs.Count == 0 && Time.unscaledTime >= _nextMaskedAttackAnimAt)
            {
                _nextMaskedAttackAnimAt = Time.unscaledTime + GetHitIntervalSeconds();
                for (var i = 0; i < _currentSaboteurs.Count; i++)
                {
                    PlaySabotageAnimation(_currentSaboteurs[i], true, false);
                }

                _activeSaboteurs.AddRange(_currentSaboteurs);
                return;
            }

            var hitDue = Time.unscaledTime >= _nextMaskedAttackAnimAt;
            if (hitDue)
            {
                _nextMaskedAttackAnimAt = Time.unscaledTime + GetHitIntervalSeconds();
            }

            for (var i = 0; i < _currentSaboteurs.Count; i++)
            {
                var saboteur = _currentSaboteurs[i];
                var isNew = !_activeSaboteurs.Contains(saboteur);
                // Newcomers get pose RPCs even between hits; the attack trigger fires only on a
                // hit.
                PlaySabotageAnimation(saboteur, isNew || hitDue, hitDue);
            }

            _activeSaboteurs.Clear();
            _activeSaboteurs.AddRange(_currentSaboteurs);
            if (!hitDue)
            {
                return;
            }

            var attacker = _currentSaboteurs[0];
            ApplyDamage(1, GetEnemyName(attacker) + " sabotage", true, attacker);
        }

        /// <summary>
        /// When contact is lost, attackers still targeting the battery start a 1 s grace. During
        /// grace, those that can no longer return drop out; when none remain or the grace runs out
        /// the alarm ends. Without any grace attackers everything is cleared.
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

            for (var i = _contactGraceAttackers.Count - 1; i >= 0; i--)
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
        /// Animations stop and the active lists clear even though grace attackers are kept, so a
        /// returning attacker counts as new and gets its pose again.
        /// </summary>
        private bool TryBeginContactGrace()
        {
            _contactGraceAttackers.Clear();
            for (var i = 0; i < _activeSaboteurs.Count; i++)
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
            for (var i = 0; i < _activeSaboteurs.Count; i++)
            {
                StopSabotageAnimation(_activeSaboteurs[i]);
            }

            _activeSaboteurs.Clear();
            _currentSaboteurs.Clear();
            return true;
        }

        /// <summary>
        /// Alive, still spawned, and still given the battery as a target by the sabotage director.
        /// </summary>
        private static bool CanStillReturnToBattery(EnemyAI enemy)
        {
            if (enemy == null || enemy.isEnemyDead)
            {
                return false;
            }

            var round = RoundManager.Instance;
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
        /// The alarm ends only if someone was attacking and the battery still works; a broken or
        /// unpowered battery has already stopped it.
        /// </summary>
        private void ClearActiveSaboteurs()
        {
            var hadAttackers = _activeSaboteurs.Count > 0 || _contactGraceAttackers.Count > 0;
            for (var i = 0; i < _activeSaboteurs.Count; i++)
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

        private void StopRemovedSaboteurAnimations(List<EnemyAI> currentSaboteurs)
        {
            for (var i = 0; i < _activeSaboteurs.Count; i++)
            {
                var saboteur = _activeSaboteurs[i];
                if (saboteur != null && !currentSaboteurs.Contains(saboteur))
                {
                    StopSabotageAnimation(saboteur);
                }
            }
        }

        /// <summary>
        /// Fills the list with enemies in contact. Nothing is found while the stand search is
        /// pending. A candidate counts only when the director says it is at the battery, it is more
        /// than 0.15 m outside the ship room, and it can reach the socket; targeting enemies within
        /// 180 m that are not interrupted are nudged toward the stand.
        /// </summary>
        private void FindSaboteurs(List<EnemyAI> saboteurs)
        {
            saboteurs.Clear();
            if (IsSabotageSearchPending)
            {
                return;
            }

            var round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null)
            {
                return;
            }

            // The candidate list is rebuilt only when the scan's own timing allows, filtered to
            // live enemies that could ever attack.
            if (_attackerScan.TryBeginScan(Time.unscaledTime))
            {
                _attackerScan.Rebuild(round.SpawnedEnemies, IsLiveEnemy, CouldEverReachBatteryFilter);
            }

            var hasRoom = TryGetShipInnerRoomBounds(out var room);
            var candidates = _attackerScan.Candidates;
            for (var i = 0; i < candidates.Count; i++)
            {
                var enemy = candidates[i];
                if (enemy == null || enemy.isEnemyDead)
                {
                    continue;
                }

                var sabotaging = BatterySabotageDirector.IsEnemySabotagingAtBattery(enemy, _sabotageWorldPosition, out _);
                if (sabotaging
                    && hasRoom
                    && !BatteryExteriorPlacement.IsInsideShipRoom(room, enemy.transform.position, 0.15f)
                    && IsEnemyAbleToHitBattery(enemy))
                {
                    saboteurs.Add(enemy);
                    continue;
                }

                var distance = Vector3.Distance(enemy.transform.position, _sabotageWorldPosition);
                if (BatterySabotageDirector.IsBatteryTargetActive(enemy)
                    && !BatterySabotageDirector.IsBatteryInterruptActive(enemy)
                    && distance <= 180f)
                {
                    TryNudgeEnemyToBattery(enemy);
                }
            }
        }

        /// <summary>
        /// Masked enemies always qualify; others qualify by the configured name and type rules, or
        /// when they already carry sabotage state.
        /// </summary>
        private static bool CouldEverReachBattery(EnemyAI enemy)
        {
            return enemy is MaskedPlayerEnemy
                || BatteryAttackerEligibility.CanEverAttack(
                    GetEnemyName(enemy),
                    enemy.GetType().Name,
                    ShipSystemsBootstrap.AdditionalBatteryAttackers?.Value)
                || BatterySabotageDirector.HasSabotageState(enemy);
        }

        /// <summary>
        /// Shows the apparatus docked in the battery and hides the replaceable cell. It is deferred
        /// when the root is not active yet. The battery's own dock is used if present, otherwise a
        /// socket offset; the visual copies the apparatus prefab's renderers, or becomes a cylinder
        /// when there is no prefab.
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
            var dock = BatteryAssetLoader.ApparatusDockOf(_batteryBody);
            if (dock == null)
            {
                _apparatusVisual.transform.localPosition = BatteryHullMount.SocketLocalPosition + new Vector3(0f, 0f, 0.16f);
                if (_batteryBody != null)
                {
                    _apparatusVisual.transform.localRotation = _batteryBody.transform.localRotation;
                }
            }

            var prefab = FindLungPropPrefab();
            if (prefab != null)
            {
                BatteryAssetLoader.CopyRendererVisuals(prefab, _apparatusVisual);
            }
            else
            {
                var fallback = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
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
            else if (prefab != null)
            {
                FitApparatusVisualToBatteryBounds();
            }

            if (_replaceableCell != null)
            {
                _replaceableCell.SetActive(false);
            }
        }

        /// <summary>
        /// Scales the copied prop so its height matches the cell and centres it on the cell. The
        /// cell is briefly activated because TryGetRendererBounds ignores inactive renderers.
        /// </summary>
        private void FitApparatusVisualToBatteryBounds()
        {
            if (_apparatusVisual == null || _replaceableCell == null)
            {
                return;
            }

            var cellWasActive = _replaceableCell.activeSelf;
            if (!cellWasActive)
            {
                _replaceableCell.SetActive(true);
            }

            var hasCellBounds = TryGetRendererBounds(_replaceableCell.transform, out var cellBounds);
            if (!cellWasActive)
            {
                _replaceableCell.SetActive(false);
            }

            if (!hasCellBounds || cellBounds.size.y < 0.01f)
            {
                return;
            }

            if (!TryGetRendererBounds(_apparatusVisual.transform, out var visualBounds) || visualBounds.size.sqrMagnitude < 0.0001f)
            {
                return;
            }

            var visualTransform = _apparatusVisual.transform;
            // Turns the longest axis upright: an x-longest prop is rotated so +x maps to up, a
            // z-longest one so +z maps to up.
            if (visualBounds.size.x >= visualBounds.size.y && visualBounds.size.x >= visualBounds.size.z)
            {
                visualTransform.rotation = Quaternion.FromToRotation(Vector3.right, Vector3.up) * visualTransform.rotation;
            }
            else if (visualBounds.size.z >= visualBounds.size.y && visualBounds.size.z >= visualBounds.size.x)
            {
                visualTransform.rotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up) * visualTransform.rotation;
            }

            if (!TryGetRendererBounds(visualTransform, out var uprightBounds) || uprightBounds.size.y < 0.01f)
            {
                return;
            }

            // Example: a 0.5 m cell and a 0.25 m upright prop give a scale of 2, clamped to
            // 0.02–20.
            var scale = Mathf.Clamp(cellBounds.size.y / uprightBounds.size.y, 0.02f, 20f);
            visualTransform.localScale *= scale;
            if (TryGetRendererBounds(visualTransform, out var scaledBounds))
            {
                visualTransform.position += cellBounds.center - scaledBounds.center;
            }
        }

        /// <summary>
        /// First item whose spawn prefab has a LungProp component.
        /// </summary>
        private static GameObject FindLungPropPrefab()
        {
            List<MitezoItem> items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null)
            {
                return null;
            }

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<LungProp>() != null)
                {
                    return item.spawnPrefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Acts only when the broken state changed, and not before the root is active.
        /// </summary>
        private void RefreshVisuals()
        {
            if (_batteryBody == null || !_buildPlan.RootActive)
            {
                return;
            }

            var broken = _controller.BatteryBroken;
            if (_lastVisualBroken.HasValue && _lastVisualBroken.Value == broken)
            {
                return;
            }

            _lastVisualBroken = broken;
            ApplyVisualState(broken);
        }

        /// <summary>
        /// Broken: the apparatus goes and the drop is left to TickBrokenVisualStages, with the
        /// failure stages told to skip this frame. Working: the drop goes, the body works again,
        /// and the cell shows unless an apparatus is docked.
        /// </summary>
        private void ApplyVisualState(bool broken)
        {
            if (broken)
            {
                if (_apparatusVisual != null)
                {
                    UnityEngine.Object.Destroy(_apparatusVisual);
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
        /// Spreads the break visuals over stage slots from the controller's FailureStages: first
        /// the drop, which is also spawned again if it vanished while still broken, then the smoke
        /// in a later slot. A refused slot just waits for a later tick.
        /// </summary>
        private void TickBrokenVisualStages()
        {
            if (_batteryBody == null || !_buildPlan.RootActive || !_controller.BatteryBroken)
            {
                return;
            }

            var respawnDrop = !_brokenVisualPending && _brokenBatteryDrop == null && _replaceableCell != null;
            var stages = _controller.FailureStages;
            long stageStart;
            if (_brokenVisualPending || respawnDrop)
            {
                if (!stages.TryBegin(out stageStart))
                {
                    return;
                }

                string detail;
                if (_brokenVisualPending)
                {
                    _brokenVisualPending = false;
                    // Time since the break was requested lets the fall catch up.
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

            if (!_brokenSmokePending || !stages.TryBegin(out stageStart))
            {
                return;
            }

            _brokenSmokePending = false;
            if (_brokenBatteryDrop == null)
            {
                return;
            }

            var vanillaSmoke = CreateVanillaSteamSmoke(_brokenBatteryDrop.transform);
            // Steam valve smoke when available, otherwise procedural smoke.
            _brokenBatterySmoke = vanillaSmoke != null ? vanillaSmoke : CreateSmoke(_brokenBatteryDrop.transform);
            stages.End("Smoke", stageStart, vanillaSmoke != null ? "source=vanilla" : "source=procedural");
        }

        /// <summary>
        /// While working, tries every 2 s to find the steam source before a break needs it.
        /// </summary>
        private void TickSteamSmokeSource()
        {
            if (_steamSmokeSource != null || _controller.BatteryBroken || Time.unscaledTime < _nextSmokeSourceResolveAt)
            {
                return;
            }

            _nextSmokeSourceResolveAt = Time.unscaledTime + SmokeSourceResolveIntervalSeconds;
            TryResolveSteamSmokeSource();
        }

        /// <summary>
        /// Scans the network prefab list for a steam valve hazard with a steam particle; the static
        /// cache makes later calls return at once.
        /// </summary>
        private static bool TryResolveSteamSmokeSource()
        {
            if (_steamSmokeSource != null)
            {
                return true;
            }

            var network = NetworkManager.Singleton;
            var prefabs = network != null ? network.NetworkConfig?.Prefabs?.Prefabs : null;
            if (prefabs == null)
            {
                return false;
            }

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            for (var i = 0; i < prefabs.Count; i++)
            {
                var prefab = prefabs[i]?.Prefab;
                var valve = prefab != null ? prefab.GetComponent<MitezoSteamValveHazard>() : null;
                if (valve != null && valve.valveSteamParticle != null)
                {
                    _steamSmokeSource = valve.valveSteamParticle;
                    break;
                }
            }

            if (_steamSmokeSource != null)
            {
                ShipSystemsBootstrap.Log?.LogInfo(
                    $"[MITEZOShipSystems.Perf] battery smoke source registry lookup took {ElapsedMilliseconds(start):0.00}ms " +
                    $"(prefabs={prefabs.Count}, found=True).");
            }

            return _steamSmokeSource != null;
        }

        /// <summary>
        /// Clones the valve steam under the drop, 0.28 m up, pointing up, at 30% scale and looping,
        /// with its sound disabled. Any exception returns null so the caller uses procedural smoke.
        /// </summary>
        private static ParticleSystem CreateVanillaSteamSmoke(Transform parent)
        {
            try
            {
                if (!TryResolveSteamSmokeSource())
                {
                    return null;
                }

                var smoke = UnityEngine.Object.Instantiate(_steamSmokeSource, parent, false);
                smoke.gameObject.name = "VanillaBatterySmoke";
                smoke.transform.localPosition = new Vector3(0f, 0.28f, 0f);
                smoke.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                smoke.transform.localScale = Vector3.one * 0.3f;
                var main = smoke.main;
                main.loop = true;
                var audio = smoke.GetComponent<AudioSource>();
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
        /// While working, fires a short spark burst every 2.8–5.2 s and clears it 0.18 s later;
        /// when not working any sparks are cleared. Attaching the particle is retried every 3 s
        /// until a source exists.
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
        /// Clones the storm static particle onto the replaceable cell, strips lights and sound, and
        /// reshapes every particle system to a 5 cm sphere with a two-particle burst and no
        /// looping, so TickWorkingArcs triggers it by hand. The first burst comes 1 s later.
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

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            _workingSparkParticle = UnityEngine.Object.Instantiate(_nativeArcSource, _replaceableCell.transform, false);
            _workingSparkParticle.gameObject.name = "BatteryWorkingSpark";
            _workingSparkParticle.gameObject.SetActive(true);
            var cellBounds = _replaceableCell.GetComponentInChildren<Renderer>(true).localBounds;
            // Offset from the first renderer's bounds centre: 90% of the extent toward -x, 55% up,
            // and 25% toward +z.
            _workingSparkParticle.transform.localPosition = cellBounds.center + new Vector3(
                -cellBounds.extents.x * 0.9f,
                cellBounds.extents.y * 0.55f,
                cellBounds.extents.z * 0.25f);
            _workingSparkParticle.transform.localRotation = Quaternion.identity;
            _workingSparkParticle.transform.localScale = Vector3.one;
            var lightsRemoved = 0;
            foreach (var light in _workingSparkParticle.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.Destroy(light);
                lightsRemoved++;
            }

            var inheritedShape = "none";
            foreach (var particle in _workingSparkParticle.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var shape = particle.shape;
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
                var main = particle.main;
                main.loop = false;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.12f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                var emission = particle.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)2) });
                var lights = particle.lights;
                lights.enabled = false;
                var particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null)
                {
                    particleRenderer.maxParticleSize = 0.02f;
                }
            }

            foreach (var audio in _workingSparkParticle.GetComponentsInChildren<AudioSource>(true))
            {
                audio.enabled = false;
            }

            _nextArcAt = Time.unscaledTime + 1f;
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Battery] Vanilla static arcs ready, anchored to the replaceable cell (inherited shape {inheritedShape}, lights removed {lightsRemoved}, attach {ElapsedMilliseconds(start):0.00}ms).");
        }

        /// <summary>
        /// Static source shared by all stations. A live lookup runs on every call; with
        /// allowFallbackScan a once-per-process asset scan follows. When that scan finds a source,
        /// the retry time is zeroed so the next arc tick picks it up from the cache.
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

            if (allowFallbackScan && !_arcFallbackScanDone)
            {
                _arcFallbackScanDone = true;
                var start = System.Diagnostics.Stopwatch.GetTimestamp();
                foreach (var weather in Resources.FindObjectsOfTypeAll<StormyWeather>())
                {
                    if (weather != null && weather.staticElectricityParticle != null)
                    {
                        _nativeArcSource = weather.staticElectricityParticle;
                        break;
                    }
                }

                ShipSystemsBootstrap.Log?.LogInfo(
                    $"[MITEZOShipSystems.Perf] battery spark source fallback scan took {ElapsedMilliseconds(start):0.00}ms (found={_nativeArcSource != null}); once per process.");
                if (_nativeArcSource != null)
                {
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
        /// Looks under the weather effect objects first, then at any active StormyWeather in the
        /// scene.
        /// </summary>
        private static ParticleSystem FindLiveArcSource()
        {
            var timeOfDay = TimeOfDay.Instance;
            var effects = timeOfDay != null ? timeOfDay.effects : null;
            if (effects != null)
            {
                for (var i = 0; i < effects.Length; i++)
                {
                    var effect = effects[i];
                    if (effect == null)
                    {
                        continue;
                    }

                    var source = ArcSourceUnder(effect.effectObject);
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

            var storms = UnityEngine.Object.FindObjectsByType<StormyWeather>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (var i = 0; i < storms.Length; i++)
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

            var weather = root.GetComponentInChildren<StormyWeather>(true);
            return weather != null && weather.staticElectricityParticle != null ? weather.staticElectricityParticle : null;
        }

        /// <summary>
        /// Procedural smoke: a slow grey cone of 3.5 particles a second rising from 0.28 m above
        /// the drop, simulated in world space so it trails behind a moving drop.
        /// </summary>
        private static ParticleSystem CreateSmoke(Transform parent)
        {
            var smokeObject = new GameObject("SubtleBatterySmoke");
            smokeObject.transform.SetParent(parent, false);
            smokeObject.transform.localPosition = new Vector3(0f, 0.28f, 0f);
            var smoke = smokeObject.AddComponent<ParticleSystem>();
            var main = smoke.main;
            main.duration = 2.4f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.16f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startColor = new Color(0.22f, 0.22f, 0.2f, 0.34f);
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = smoke.emission;
            emission.rateOverTime = 3.5f;
            var shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 24f;
            shape.radius = 0.08f;
            var smokeRenderer = smokeObject.GetComponent<ParticleSystemRenderer>();
            if (smokeRenderer != null)
            {
                smokeRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                smokeRenderer.sortingFudge = 2f;
                var shader = ParticleShader();
                if (shader != null)
                {
                    var material = new Material(shader);
                    var color = new Color(0.22f, 0.22f, 0.2f, 0.34f);
                    material.color = color;
                    if (material.HasProperty("_BaseColor"))
                    {
                        material.SetColor("_BaseColor", color);
                    }

                    if (material.HasProperty("_UnlitColor"))
                    {
                        material.SetColor("_UnlitColor", color);
                    }

                    smokeRenderer.sharedMaterial = material;
                }
            }

            smoke.Play();
            return smoke;
        }

        /// <summary>
        /// Creates the body under the root and takes its replaceable cell; every collider under the
        /// body is removed, so hits reach the battery only through the separate damage receiver.
        /// </summary>
        private void BuildBatteryVisuals()
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            _batteryBody = BatteryAssetLoader.CreateBatteryVisual(_root.transform, "BatteryCoreVisual", 2.53f);
            _replaceableCell = BatteryAssetLoader.ReplaceableCellOf(_batteryBody);
            _buildCreateVisualMilliseconds = ElapsedMilliseconds(start);
            DisableCollision(_batteryBody);
            _batteryBody.transform.localPosition = Vector3.zero;
            _batteryBody.transform.localRotation = Quaternion.identity;
            _socketObject = new GameObject("BatteryRestoreAnchor");
            _socketObject.transform.SetParent(_root.transform, false);
            _socketObject.transform.localPosition = BatteryHullMount.SocketLocalPosition;
        }

        /// <summary>
        /// Scan node with a 24 m range that needs no line of sight; its subtext reflects the broken
        /// state at build time only.
        /// </summary>
        private void BuildScanNode()
        {
            if (_root == null)
            {
                return;
            }

            var scanObject = new GameObject("BatteryScanNode");
            scanObject.transform.SetParent(_root.transform, false);
            scanObject.transform.localPosition = new Vector3(0f, 0.05f, 0.35f);
            var scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer >= 0)
            {
                scanObject.layer = scanLayer;
            }

            try
            {
                scanObject.tag = "DoNotSet";
            }
            catch (UnityException)
            {
                // The tag is not defined in this build; the node works without it.
            }

            var scanCollider = scanObject.AddComponent<BoxCollider>();
            scanCollider.isTrigger = true;
            scanCollider.size = new Vector3(1.7f, 1.3f, 0.7f);
            var node = scanObject.AddComponent<ScanNodeProperties>();
            node.headerText = "SHIP BATTERY";
            node.subText = _controller.BatteryBroken ? "apparatus required" : "exterior power cell";
            node.maxRange = 24;
            node.minRange = 1;
            node.requiresLineOfSight = false;
            node.nodeType = 0;
            node.scrapValue = 0;
            node.creatureScanID = -1;
        }

        /// <summary>
        /// First of the listed shaders that exists, resolved once; it may be null.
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
        /// One material per colour, hidden and not saved with scenes; a cached material that was
        /// destroyed is replaced.
        /// </summary>
        private static Material GetSharedMaterial(Color color)
        {
            if (_sharedMaterials.TryGetValue(color, out var cached) && cached != null)
            {
                return cached;
            }

            var shader = UnlitColorShader();
            var material = shader != null ? new Material(shader) : null;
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

            var renderer = go.GetComponent<Renderer>();
            if (renderer == null)
            {
                return null;
            }

            var material = GetSharedMaterial(color);
            if (material == null)
            {
                return null;
            }

            renderer.sharedMaterial = material;
            return material;
        }

        /// <summary>
        /// Uses the renderer's own instance material, so the colour change affects only this
        /// renderer.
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

            var material = renderer.material;
            if (material != null)
            {
                material.hideFlags = HideFlags.None;
                ApplyMaterialColor(material, color);
                return material;
            }

            var shader = UnlitColorShader();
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
        /// Sets the colour under each common property name and an emission at 28% of it.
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
        /// Unity destroys components at the end of the frame, so these colliders linger until then.
        /// </summary>
        private static void DisableCollision(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            var colliders = go.GetComponentsInChildren<Collider>(true);
            for (var i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.Destroy(colliders[i]);
                }
            }
        }

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            var transforms = go.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null)
                {
                    transforms[i].gameObject.layer = layer;
                }
            }
        }

        /// <summary>
        /// Layer index by name, or the fallback when the name is not defined.
        /// </summary>
        private static int ResolveLayer(string name, int fallback)
        {
            var layer = LayerMask.NameToLayer(name);
            return layer < 0 ? fallback : layer;
        }

        /// <summary>
        /// Normalised rolloff for ship cues, read as volume against distance over maxDistance.
        /// </summary>
        private static readonly AnimationCurve ShipCueRolloff = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.06666667f, 1f),
            new Keyframe(0.33333334f, 0.65f),
            new Keyframe(0.6666667f, 0.3f),
            new Keyframe(0.8333333f, 0.12f),
            new Keyframe(1f, 0f));

        /// <summary>
        /// Shared static hit buffers; a line meeting 16 or more colliders is treated as blocked.
        /// </summary>
        private static readonly RaycastHit[] s_contactHits = new RaycastHit[16];

        /// <summary>
        /// Local offset whose y sets the ground height used by ResolveDropLanding.
        /// </summary>
        private static readonly Vector3 SabotageStandLocalPosition = new Vector3(0f, -1.1f, 2.25f);

        private static readonly List<MeshFilter> MountMeshFilters = new List<MeshFilter>();

        private static readonly Dictionary<Color, Material> _sharedMaterials = new Dictionary<Color, Material>();

        private static readonly RaycastHit[] s_coverHits = new RaycastHit[16];

        /// <summary>
        /// Tag hash checked by IsShipAtRest.
        /// </summary>
        private static readonly int ShipIdleTagHash = Animator.StringToHash("ShipIdle");

        /// <summary>
        /// Cached delegates, so scan rebuilds do not create new delegates each time.
        /// </summary>
        private static readonly Func<EnemyAI, bool> IsLiveEnemy = enemy => enemy != null && !enemy.isEnemyDead;

        private static readonly Func<EnemyAI, bool> CouldEverReachBatteryFilter = CouldEverReachBattery;

        /// <summary>
        /// Physics queries for BatteryDropSearch: a box overlap test against obstacles and downward
        /// ground rays against walkable surfaces.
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

            public bool TryGroundHeight(Vector3 origin, float distance, out float height)
            {
                if (Physics.Raycast(origin, Vector3.down, out var hit, distance, _walkableMask, QueryTriggerInteraction.Ignore))
                {
                    height = hit.point.y;
                    return true;
                }

                height = 0f;
                return false;
            }
        }

        /// <summary>
        /// Snapshot of the last computed mount, including the layout and hull side it was computed
        /// for.
        /// </summary>
        private struct CachedPlacement
        {
            internal ShipLayoutType Layout;
            internal WiderShipSide HullSide;
            internal BatteryMountSource Source;
            internal string Anchor;
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal Vector3 LocalScale;
        }
    }
}
