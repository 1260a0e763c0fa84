/*
 * Runs one ship fuel chute: a sliding iris over a pit, a flame and hiss loop inside it, and
 * server-side intake of loose items dropped into the mouth. Interacting only asks the owning
 * ShipSystemsController for a toggle; SetOpenLocal applies the resulting state, animating
 * _doorOpenAmount, which in turn drives the iris offsets, hiss volume and lid collider. While
 * open, the server polls an overlap box and sends each eligible item to FuelChuteIntake.Classify,
 * then runs TransferItemRoutine, which either adds fuel and despawns the item or moves it to a
 * free floor spot. _activeDeposit limits intake to one transfer at a time, and _rejectedItems
 * keeps refused items from being retried until they leave the mouth. Child parts are found by
 * name, case-insensitively, and re-resolved when key references are missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Experience.UITheme;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Fuel
{
    internal sealed class FuelChuteController : MonoBehaviour
    {
        internal const float IdleCloseSeconds = 10f;
        /// <summary>
        /// Local-space box for the intake poll; FlushOverlappingFuelItems multiplies the size by
        /// lossyScale and halves it. At unit scale the half extents are (0.675, 0.6, 0.675) around
        /// a centre 0.3 up, so the box spans local y from -0.3 to 0.9.
        /// </summary>
        internal static readonly Vector3 DepositTriggerCenter = new Vector3(0f, 0.3f, 0f);
        internal static readonly Vector3 DepositTriggerSize = new Vector3(1.35f, 1.2f, 1.35f);
        /// <summary>
        /// Local destination for accepted items, below the mouth, used while the item sinks before
        /// fuel is added.
        /// </summary>
        private static readonly Vector3 FuelItemSinkLocalPosition = new Vector3(0f, -0.68f, 0f);
        private const float DoorSlideSeconds = 1.35f;
        /// <summary>
        /// Sideways travel of each iris half when fully open, scaled by the eased open amount; at
        /// open 0.5 each half has moved 0.81 local units.
        /// </summary>
        private const float IrisSlideDistance = 1.62f;
        private const float FuelItemPollSeconds = 0.3f;
        /// <summary>
        /// Multiplies the door and seam x and y scale, and also sets the lid collider's x and z
        /// size.
        /// </summary>
        private const float DoorCoverageScale = 1.12f;
        /// <summary>
        /// Real-time wait between starting an accepted item's sink motion and the fuel checks in
        /// TransferItemRoutine.
        /// </summary>
        private const float FuelItemSinkSeconds = 0.24f;
        internal const float FlameAnchorLocalY = -0.9f;
        private const string FlameAnchorName = "FuelChute_FlameAnchor";
        private ShipSystemsController _owner;
        private AudioSource _audio;
        private const string HissAudioObjectName = "FuelChuteHissAudio";
        /// <summary>
        /// Peak hiss loop volume, reached only at fully open; the volume follows SmoothStep of
        /// _doorOpenAmount.
        /// </summary>
        internal const float HissLoopVolume = 0.55f;
        private AudioSource _hissAudio;
        private InteractTrigger _trigger;
        private GameObject _pitVoidSurface;
        private Transform _flameAnchor;
        private GameObject _flameRoot;
        private VanillaChuteFlame _flameEffect;
        private float _nextFlameResolve;
        private Transform _flameRiseTarget;
        private Vector3 _flameRootRestLocalPos;
        private Transform _leftDoor;
        private Transform _rightDoor;
        private Transform _leftSeam;
        private Transform _rightSeam;
        private Transform _irisLeft;
        private Transform _irisRight;
        /// <summary>
        /// Closed poses captured by CaptureDoorPositions; ApplyDoorPositions offsets the iris from
        /// these and pins the doors and seams back onto them on every call.
        /// </summary>
        private Vector3 _leftDoorClosed;
        private Vector3 _rightDoorClosed;
        private Vector3 _leftSeamClosed;
        private Vector3 _rightSeamClosed;
        private Vector3 _irisLeftClosed;
        private Vector3 _irisRightClosed;
        /// <summary>
        /// Each scale target remembers which transform its base scale came from, so repeated
        /// coverage scaling stays at 1.12 times the base instead of compounding to 1.2544 and
        /// beyond.
        /// </summary>
        private Transform _leftDoorScaleTarget;
        private Transform _rightDoorScaleTarget;
        private Transform _leftSeamScaleTarget;
        private Transform _rightSeamScaleTarget;
        private Vector3 _leftDoorBaseScale;
        private Vector3 _rightDoorBaseScale;
        private Vector3 _leftSeamBaseScale;
        private Vector3 _rightSeamBaseScale;
        /// <summary>
        /// Start as empty arrays so SetRenderersVisible has something to loop over before
        /// references are resolved.
        /// </summary>
        private Renderer[] _leftDoorRenderers = Array.Empty<Renderer>();
        private Renderer[] _rightDoorRenderers = Array.Empty<Renderer>();
        private Renderer[] _leftSeamRenderers = Array.Empty<Renderer>();
        private Renderer[] _rightSeamRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// A non-null _doorRoutine also keeps the pit visible while the doors are still closing
        /// (see ApplyPitVisibility).
        /// </summary>
        private Coroutine _doorRoutine;
        /// <summary>
        /// While this is null, Update holds the flame at zero strength and its rest height every
        /// frame.
        /// </summary>
        private Coroutine _flameRoutine;
        /// <summary>
        /// Cleared by Update to force ResolveVisualReferences into a full lookup pass.
        /// </summary>
        private bool _referencesResolved;
        private bool _flameDiagnosticLogged;
        private bool _doorToggleDiagnosticLogged;
        private bool _isOpen;
        private float _fuelLevel01;
        /// <summary>
        /// Current open fraction from 0 (closed) to 1 (open); intake requires at least 0.8.
        /// </summary>
        private float _doorOpenAmount;
        private float _fuelItemPollTimer;
        private readonly HashSet<int> _consumedFuelInstanceIds = new HashSet<int>();
        private float _nextConsumeDiagnosticTime;
        private AudioClip _openCloseClip;
        private AudioClip _hissClip;
        /// <summary>
        /// Increases on every consume sound, even when no clip is returned, and is passed to the
        /// asset loader to pick the clip.
        /// </summary>
        private int _consumeClipIndex;
        private BoxCollider _lidSupport;
        /// <summary>
        /// Item whose transfer is in progress; while it is set, TryConsumeFuelItem refuses every
        /// other item.
        /// </summary>
        private GrabbableObject _activeDeposit;
        /// <summary>
        /// Items refused or returned, keyed by instance ID; an entry is dropped only once its item
        /// is destroyed or no longer at the mouth.
        /// </summary>
        private readonly Dictionary<int, GrabbableObject> _rejectedItems = new Dictionary<int, GrabbableObject>();
        /// <summary>
        /// Reused scratch list, so entries can be collected during enumeration of _rejectedItems
        /// and removed afterwards.
        /// </summary>
        private readonly List<int> _rejectionCleanup = new List<int>();
        /// <summary>
        /// Incremented for each transfer and sent with every broadcast of that transfer.
        /// </summary>
        private int _transferSerial;
        private ScanNodeProperties _scan;
        /// <summary>
        /// Static registry maintained by OnEnable and OnDisable; 2 is only the starting capacity.
        /// </summary>
        private static readonly List<FuelChuteController> _enabledChutes = new List<FuelChuteController>(2);
        internal static IReadOnlyList<FuelChuteController> EnabledChutes => _enabledChutes;

        /// <summary>
        /// Awake and Start both resolve references and configure the trigger. Repeating this is
        /// harmless because ConfigureInteractTrigger removes OnInteract before adding it again.
        /// </summary>
        private void Awake()
        {
            _audio = GetComponent<AudioSource>();
            ResolveVisualReferences();
            ConfigureInteractTrigger();
            // Snaps the chute closed with no animation or sound; an immediate toggle also skips
            // the door diagnostic log.
            SetOpenLocal(false, true);
            SetFuelLevel01(0f);
        }

        private void OnEnable()
        {
            _enabledChutes.Add(this);
        }

        private void Start()
        {
            ResolveVisualReferences();
            ConfigureInteractTrigger();
            ApplyInteractText();
            // Re-applies the stored level, which SetFuelLevel01 clamps to 0..1.
            SetFuelLevel01(_fuelLevel01);
        }

        private void Update()
        {
            if (!_isOpen)
            {
                // Zeroing the timer while closed makes the first server poll after opening happen
                // on the next frame rather than up to 0.3 s later.
                _fuelItemPollTimer = 0f;
                return;
            }

            if (IsServerRuntime())
            {
                _fuelItemPollTimer -= Time.deltaTime;
                if (_fuelItemPollTimer <= 0f)
                {
                    // Polls at most every 0.3 s of scaled time instead of every frame.
                    _fuelItemPollTimer = FuelItemPollSeconds;
                    FlushOverlappingFuelItems();
                }
            }

            // While no flame exists, retries a full reference pass at most every 2 s of unscaled
            // time. The dirty flag is cleared so the early-out in ResolveVisualReferences cannot
            // skip the lookup.
            if (_flameRoot == null && Time.unscaledTime >= _nextFlameResolve)
            {
                _nextFlameResolve = Time.unscaledTime + 2f;
                _referencesResolved = false;
                ResolveVisualReferences();
                ApplyPitVisibility();
            }

            if (_flameRoot != null && _flameRoutine == null)
            {
                ApplyFlameVisual(0f, 0f);
            }
        }

        /// <summary>
        /// Sets the owner before anything reads it, since ApplyInteractText checks IsTankFull
        /// through the owner. It then snaps to the given open state without animation or sound.
        /// </summary>
        internal void Configure(ShipSystemsController owner, bool isOpen, float fuelLevel01)
        {
            _owner = owner;
            _owner?.PrewarmFuelChuteAudio();
            ResolveVisualReferences();
            ConfigureInteractTrigger();
            SetFuelLevel01(fuelLevel01);
            SetOpenLocal(isOpen, true);
        }

        /// <summary>
        /// Server-only intake sweep. Rejections whose items have left the mouth are cleared first,
        /// so such an item can be tried again in this same sweep.
        /// </summary>
        private void FlushOverlappingFuelItems()
        {
            if (!_isOpen || !IsServerRuntime())
            {
                return;
            }

            Vector3 halfExtents = Vector3.Scale(
                DepositTriggerSize,
                transform.lossyScale
            ) * 0.5f;
            // Uses all layers and includes trigger colliders. Several colliders of one item
            // resolve to the same GrabbableObject, and once one starts a transfer, _activeDeposit
            // makes the rest return early.
            Collider[] overlapping = Physics.OverlapBox(
                transform.TransformPoint(DepositTriggerCenter),
                halfExtents,
                transform.rotation,
                Physics.AllLayers,
                QueryTriggerInteraction.Collide
            );

            ClearRejectedItems();
            for (int i = 0; i < overlapping.Length; i++)
            {
                TryConsumeFuelItem(overlapping[i]);
            }
        }

        private void TryConsumeFuelItem(Collider other)
        {
            // The 0.8 open threshold matches the point where ApplyDoorPositions disables the lid
            // collider, so items are taken only once they can actually fall past the lid.
            if (!_isOpen || _doorOpenAmount < 0.8f || !IsServerRuntime() || other == null || _activeDeposit != null)
            {
                return;
            }

            // Searching upward lets a child collider resolve to its owning item.
            GrabbableObject grabbable = other.GetComponentInParent<GrabbableObject>();
            if (!CanDeposit(grabbable) || !IsAtMouth(grabbable))
            {
                return;
            }

            // A refused item stays in the pit untouched until ClearRejectedItems drops it after it
            // leaves the mouth.
            if (_rejectedItems.ContainsKey(grabbable.GetInstanceID()))
            {
                return;
            }

            if (!ShipSystemsController.IsFuelSystemEnabled())
            {
                return;
            }

            float fuelValue;
            // Without an owner, Classify gets false and zero fuel and capacity. fuelValue is the
            // amount later passed to AddFuel on acceptance.
            FuelChuteDeposit result = FuelChuteIntake.Classify(
                grabbable, _owner != null, _owner != null ? _owner.Fuel : 0f,
                _owner != null ? _owner.FuelCapacity : 0f, out fuelValue);
            // Wait leaves the item in the pit without a transfer, so a later poll tries
            // again once the owner or fuel state is valid.
            if (result == FuelChuteDeposit.Wait)
            {
                LogFuelConsumeRejected(
                    grabbable,
                    _owner == null ? "chute not ready" : "invalid fuel state"
                );
                ApplyInteractText();
                return;
            }

            // Every result other than Wait starts a transfer; only RejectItem makes it a return to
            // the floor.
            bool rejected = result == FuelChuteDeposit.RejectItem;

            // Claimed before the coroutine starts, so polls during the transfer ignore every other
            // item.
            _activeDeposit = grabbable;
            _owner?.NotifyFuelChuteFuelDeposited();
            StartCoroutine(TransferItemRoutine(grabbable, rejected, fuelValue));
        }

        private void LogFuelConsumeRejected(GrabbableObject grabbable, string reason)
        {
            // Rate-limits this log to once per real-time second, because the poll repeats every
            // 0.3 s for an item that keeps waiting.
            if (Time.realtimeSinceStartup < _nextConsumeDiagnosticTime)
            {
                return;
            }

            _nextConsumeDiagnosticTime = Time.realtimeSinceStartup + 1f;
            ShipSystemsBootstrap.Log?.LogInfo(
                "[MITEZOShipSystems.Fuel][ChuteConsume] waiting " +
                "item=" + GetGrabbableDisplayName(grabbable) +
                ", reason=" + reason);
        }

        private static string GetGrabbableDisplayName(GrabbableObject grabbable)
        {
            // Prefers the item's configured name, then the GameObject name, then a placeholder.
            return grabbable == null
                ? "<null>"
                : grabbable.itemProperties?.itemName ??
                  grabbable.name ?? "<unnamed>";
        }

        internal void SetOpenLocal(bool open, bool immediate)
        {
            _isOpen = open;
            ResolveVisualReferences();
            ApplyInteractText();
            // Stopping the running slide means a new animation starts from the current
            // _doorOpenAmount instead of fighting the old one.
            if (_doorRoutine != null)
            {
                StopCoroutine(_doorRoutine);
                _doorRoutine = null;
            }

            bool routineStarted = false;
            // Coroutines cannot start on an inactive object, so an inactive chute always snaps,
            // just like an immediate request.
            if (immediate || !gameObject.activeInHierarchy)
            {
                ApplyDoorPositions(open ? 1f : 0f);
                ApplyPitVisibility();
                if (open)
                {
                    // The snap has just set the open amount to 1, so items already in the mouth
                    // can be taken right away.
                    FlushOverlappingFuelItems();
                }
                LogDoorToggleDiagnosticOnce(open, immediate, routineStarted);
                return;
            }

            if (open)
            {
                // When opening, the pit appears before the slide starts. When closing, it stays
                // visible until AnimateDoorsRoutine finishes and hides it.
                ApplyPitVisibility();
                // The open amount is still below 0.8 here, so this sweep mostly clears stale
                // rejections; Update's poll takes items once the iris is far enough open.
                FlushOverlappingFuelItems();
            }

            _doorRoutine = StartCoroutine(AnimateDoorsRoutine(open));
            routineStarted = _doorRoutine != null;
            if (routineStarted)
            {
                // The open/close sound plays only when an animated slide actually started.
                PlayOpenCloseOneShot();
            }
            LogDoorToggleDiagnosticOnce(open, immediate, routineStarted);
        }

        private void LogDoorToggleDiagnosticOnce(bool open, bool immediate, bool routineStarted)
        {
            // Logs only the first animated toggle. The try/catch keeps a failure while building
            // the diagnostic from interrupting the toggle.
            if (_doorToggleDiagnosticLogged || immediate)
            {
                return;
            }

            _doorToggleDiagnosticLogged = true;
            try
            {
                ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Door toggle: open={open}, immediate={immediate}, activeInHierarchy={gameObject.activeInHierarchy}, leftDoor={GetTransformPath(_leftDoor)}, rightDoor={GetTransformPath(_rightDoor)}, closedPos={_leftDoorClosed.ToString("F3")}/{_rightDoorClosed.ToString("F3")}, irisFound={_irisLeft != null}/{_irisRight != null}, irisClosedPos={_irisLeftClosed.ToString("F3")}/{_irisRightClosed.ToString("F3")}, IrisSlideDistance={IrisSlideDistance.ToString("0.000")}, routineStarted={routineStarted}");
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelChute] Door toggle diagnostic failed: {ex.Message}");
            }
        }

        internal void SetFuelLevel01(float fuelLevel01)
        {
            // Clamped to 0..1; for example, 1.4 is stored as 1 and -0.2 as 0.
            _fuelLevel01 = Mathf.Clamp01(fuelLevel01);
        }

        /// <summary>
        /// Local feedback for an accepted deposit. If the chute is already open, the door routine
        /// is still restarted, runs from 1 to 1, and replays the open/close sound.
        /// </summary>
        internal void PlaySwallowLocal(int added, int requested)
        {
            SetOpenLocal(true, false);
            PulseFuelVisual(added, requested);
            PlayConsumeOneShot();
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Acceptance started: added={added}, requested={requested}, nativeReady={_flameEffect?.IsInitialized ?? false}, active={gameObject.activeInHierarchy}.");
        }

        /// <summary>
        /// Slides from the current open amount over a full 1.35 s whatever the remaining distance.
        /// For example, closing from 0.5 gives SmoothStep(0.5) = 0.5 at 0.675 s, so the open amount
        /// is 0.25.
        /// </summary>
        private IEnumerator AnimateDoorsRoutine(bool open)
        {
            float elapsed = 0f;
            float startOpen01 = _doorOpenAmount;
            float targetOpen01 = open ? 1f : 0f;
            while (elapsed < DoorSlideSeconds)
            {
                elapsed += Time.deltaTime;
                float amount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / DoorSlideSeconds));
                ApplyDoorPositions(Mathf.Lerp(startOpen01, targetOpen01, amount));
                yield return null;
            }

            // Frame steps may overshoot or undershoot the duration, so the exact target is applied
            // once at the end.
            ApplyDoorPositions(targetOpen01);
            // Cleared before ApplyPitVisibility, so the closing case sees no routine and hides the
            // pit.
            _doorRoutine = null;
            if (!open)
            {
                ApplyPitVisibility();
            }
        }

        private void ApplyDoorPositions(float open01)
        {
            _doorOpenAmount = Mathf.Clamp01(open01);
            EnsureLidSupport();
            // The thin lid collider is solid whenever the iris is less than 80% open, so items
            // rest on a closed or partly open chute.
            _lidSupport.enabled = _doorOpenAmount < 0.8f;
            float eased = Mathf.SmoothStep(0f, 1f, _doorOpenAmount);
            if (_hissAudio == null)
            {
                ResolveHissAudioSource();
            }

            if (_hissAudio != null)
            {
                _hissAudio.volume = HissLoopVolume * eased;
            }
            if (_irisLeft != null)
            {
                // The iris halves part along local x, the left one toward -x and the right toward
                // +x, with SmoothStep easing; at open01 1 each is 1.62 units from its closed pose.
                _irisLeft.localPosition = _irisLeftClosed + Vector3.left * (IrisSlideDistance * eased);
            }
            if (_irisRight != null)
            {
                _irisRight.localPosition = _irisRightClosed + Vector3.right * (IrisSlideDistance * eased);
            }
            if (_leftDoor != null)
            {
                // The doors and seams never move; they are pinned to their closed poses, and
                // ApplyPitVisibility hides their renderers instead.
                _leftDoor.localPosition = _leftDoorClosed;
            }
            if (_rightDoor != null)
            {
                _rightDoor.localPosition = _rightDoorClosed;
            }
            if (_leftSeam != null)
            {
                _leftSeam.localPosition = _leftSeamClosed;
            }
            if (_rightSeam != null)
            {
                _rightSeam.localPosition = _rightSeamClosed;
            }
        }

        private void ConfigureInteractTrigger()
        {
            if (_trigger == null)
            {
                // Includes inactive children, and keeps a trigger already found.
                _trigger = GetComponentInChildren<InteractTrigger>(true);
            }

            if (_trigger == null)
            {
                return;
            }

            // Trigger geometry comes from FuelChuteInteractionGeometry before the flags below are
            // set.
            FuelChuteInteractionGeometry.Configure(transform, _trigger);
            _trigger.interactable = true;
            _trigger.oneHandedItemAllowed = true;
            _trigger.twoHandedItemAllowed = true;
            _trigger.holdInteraction = false;
            _trigger.timeToHold = 0.1f;
            _trigger.timeToHoldSpeedMultiplier = 1f;
            _trigger.interactCooldown = true;
            _trigger.cooldownTime = 0.18f;
            _trigger.disableTriggerMesh = true;
            EnsureInteractEvents(_trigger);
            // Removing first keeps repeated calls from Awake, Start and Configure from registering
            // OnInteract more than once.
            _trigger.onInteract.RemoveListener(OnInteract);
            _trigger.onInteract.AddListener(OnInteract);
            ApplyInteractionIcons(_trigger);
            ApplyInteractText();
        }

        /// <summary>
        /// Does not change the chute itself. It asks the owner, or the singleton when no owner is
        /// set, for a toggle; the visible state changes only when SetOpenLocal is called.
        /// </summary>
        public void OnInteract(PlayerControllerB player)
        {
            if (!ShipSystemsController.IsFuelSystemEnabled())
            {
                ApplyInteractText();
                return;
            }

            (_owner ?? ShipSystemsController.Instance)?.RequestFuelChuteToggle();
            ApplyInteractText();
        }

        private void ApplyInteractText()
        {
            bool fuelEnabled = ShipSystemsController.IsFuelSystemEnabled();
            bool tankFull = IsTankFull;
            if (_trigger != null)
            {
                // With the fuel system off, the trigger is not interactable, so the disabled hover
                // tip is shown instead.
                _trigger.interactable = fuelEnabled;
                _trigger.hoverTip = _isOpen ? "Close fuel chute : [LMB]" : "Open fuel chute : [LMB]";
                if (tankFull)
                {
                    // The tank-full note is appended on a second line to whichever open or close
                    // prompt applies.
                    _trigger.hoverTip += "\nTank Full";
                }

                _trigger.disabledHoverTip = "[ Fuel chute unavailable ]";
            }
            ApplyScanText(_isOpen, tankFull);
        }

        /// <summary>
        /// Finds parts by name and records their rest poses. The hiss source is checked on every
        /// call; the full pass is skipped only when the flag is set and the pit, flame, both doors
        /// and both iris halves are all present.
        /// </summary>
        private void ResolveVisualReferences()
        {
            if (_hissAudio == null)
            {
                ResolveHissAudioSource();
            }

            // The seams and flame anchor are not part of this check, so a missing seam alone does
            // not force a re-scan.
            if (_referencesResolved &&
                _pitVoidSurface != null &&
                _flameRoot != null &&
                _leftDoor != null &&
                _rightDoor != null &&
                _irisLeft != null &&
                _irisRight != null)
            {
                return;
            }

            BindScanNode(GetComponentInChildren<ScanNodeProperties>(true));
            Transform pit = FindChild("FuelChute_PitVoidSurface");
            _pitVoidSurface = pit != null ? pit.gameObject : null;
            // The iris halves and flame anchor are searched under the pit when it exists, and
            // otherwise anywhere under the chute.
            _irisLeft = pit != null ? FindChild(pit, "FuelChute_IrisLeft") : FindChild("FuelChute_IrisLeft");
            _irisRight = pit != null ? FindChild(pit, "FuelChute_IrisRight") : FindChild("FuelChute_IrisRight");
            _flameAnchor = pit != null ? FindChild(pit, FlameAnchorName) : FindChild(FlameAnchorName);
            EnsureFlameVisual();
            CaptureFlameReferences();
            _leftDoor = FindChild("LeftDoor");
            _rightDoor = FindChild("RightDoor");
            _leftSeam = FindChild("LeftDoorSeamEdge_MovesWithDoor");
            _rightSeam = FindChild("RightDoorSeamEdge_MovesWithDoor");
            // Each full pass re-reads the door, seam and iris poses as closed poses, so whatever
            // pose the parts hold during the pass becomes the reference for ApplyDoorPositions.
            CaptureDoorPositions();
            CapturePhysicalDoorRenderers();
            _referencesResolved = true;
        }

        private void CaptureDoorPositions()
        {
            if (_leftDoor != null)
            {
                _leftDoorClosed = _leftDoor.localPosition;
            }
            if (_rightDoor != null)
            {
                _rightDoorClosed = _rightDoor.localPosition;
            }
            if (_leftSeam != null)
            {
                _leftSeamClosed = _leftSeam.localPosition;
            }
            if (_rightSeam != null)
            {
                _rightSeamClosed = _rightSeam.localPosition;
            }
            if (_irisLeft != null)
            {
                _irisLeftClosed = _irisLeft.localPosition;
            }
            if (_irisRight != null)
            {
                _irisRightClosed = _irisRight.localPosition;
            }

            ApplyDoorCoverageScale();
        }

        private void CapturePhysicalDoorRenderers()
        {
            _leftDoorRenderers = GetRenderers(_leftDoor);
            _rightDoorRenderers = GetRenderers(_rightDoor);
            _leftSeamRenderers = GetRenderers(_leftSeam);
            _rightSeamRenderers = GetRenderers(_rightSeam);
        }

        private static Renderer[] GetRenderers(Transform root)
        {
            return root != null ? root.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
        }

        private void ApplyDoorCoverageScale()
        {
            ApplyDoorCoverageScale(_leftDoor, ref _leftDoorScaleTarget, ref _leftDoorBaseScale);
            ApplyDoorCoverageScale(_rightDoor, ref _rightDoorScaleTarget, ref _rightDoorBaseScale);
            ApplyDoorCoverageScale(_leftSeam, ref _leftSeamScaleTarget, ref _leftSeamBaseScale);
            ApplyDoorCoverageScale(_rightSeam, ref _rightSeamScaleTarget, ref _rightSeamBaseScale);
        }

        /// <summary>
        /// Scales x and y by 1.12 and keeps z. For example, a base of (1, 1, 0.1) becomes (1.12,
        /// 1.12, 0.1). The base is re-read only when the target transform changes, and a missing
        /// target resets the base to one.
        /// </summary>
        private static void ApplyDoorCoverageScale(Transform target, ref Transform scaleTarget, ref Vector3 baseScale)
        {
            if (target == null)
            {
                scaleTarget = null;
                baseScale = Vector3.one;
                return;
            }

            if (scaleTarget != target)
            {
                scaleTarget = target;
                baseScale = target.localScale;
            }

            target.localScale = new Vector3(
                baseScale.x * DoorCoverageScale,
                baseScale.y * DoorCoverageScale,
                baseScale.z
            );
        }

        private void ApplyPitVisibility()
        {
            // This amounts to _isOpen or a running door routine. The pit, flame and hiss stay on
            // through a closing slide, and the physical door renderers are shown only when the pit
            // is hidden.
            bool pitVisible = _isOpen || (_doorRoutine != null && !_isOpen);
            // activeSelf is compared first, so SetActive is called only on a real change.
            if (_pitVoidSurface != null && _pitVoidSurface.activeSelf != pitVisible)
            {
                _pitVoidSurface.SetActive(pitVisible);
            }
            if (_flameRoot != null && _flameRoot.activeSelf != pitVisible)
            {
                _flameRoot.SetActive(pitVisible);
            }

            SetPhysicalDoorRenderersVisible(!pitVisible);
            DriveHissLoop(pitVisible);
            if (pitVisible)
            {
                LogFlameDiagnosticOnce();
            }
        }

        private void ResolveHissAudioSource()
        {
            // Looks first by name among all children; the loop below is a second pass over
            // AudioSource components using the same case-insensitive name.
            Transform source = FindChild(HissAudioObjectName);
            if (source != null)
            {
                _hissAudio = source.GetComponent<AudioSource>();
            }

            if (_hissAudio != null)
            {
                return;
            }

            AudioSource[] audioSources = GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < audioSources.Length; i++)
            {
                AudioSource candidate = audioSources[i];
                if (candidate != null &&
                    candidate.gameObject != null &&
                    string.Equals(
                        candidate.gameObject.name,
                        HissAudioObjectName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _hissAudio = candidate;
                    return;
                }
            }
        }

        private void DriveHissLoop(bool pitVisible)
        {
            if (_hissAudio == null)
            {
                ResolveHissAudioSource();
            }
            if (_hissAudio == null)
            {
                return;
            }

            if (pitVisible)
            {
                // The clip is loaded lazily and cached. If none is available, the loop stays
                // silent, and the load is retried on the next call.
                if (_hissClip == null)
                {
                    _hissClip = FuelChuteAssetLoader.TryGetHissLoopClip();
                }
                if (_hissClip == null)
                {
                    return;
                }

                if (_hissAudio.clip != _hissClip)
                {
                    _hissAudio.clip = _hissClip;
                }
                // The volume is set from the current open amount before playing, so a loop
                // starting mid-slide starts at the matching eased level.
                _hissAudio.volume = HissLoopVolume * Mathf.SmoothStep(0f, 1f, _doorOpenAmount);
                if (!_hissAudio.isPlaying)
                {
                    _hissAudio.Play();
                }
            }
            else if (_hissAudio.isPlaying)
            {
                _hissAudio.Stop();
            }
        }

        private AudioSource ResolvePrimaryAudioSource()
        {
            if (_audio == null)
            {
                _audio = GetComponent<AudioSource>();
            }
            return _audio;
        }

        private void PlayOpenCloseOneShot()
        {
            AudioSource source = ResolvePrimaryAudioSource();
            if (source == null)
            {
                return;
            }

            // Cached after the first successful load; a null result is retried on every call.
            if (_openCloseClip == null)
            {
                _openCloseClip = FuelChuteAssetLoader.TryGetOpenCloseClip();
            }
            if (_openCloseClip != null)
            {
                source.PlayOneShot(_openCloseClip);
            }
        }

        private void PlayConsumeOneShot()
        {
            AudioSource source = ResolvePrimaryAudioSource();
            if (source == null)
            {
                return;
            }

            // The index increases after each use, so successive deposits ask the loader for
            // successive clips.
            AudioClip clip = FuelChuteAssetLoader.TryGetConsumeClip(_consumeClipIndex++);
            if (clip != null)
            {
                source.PlayOneShot(clip);
            }
        }

        private void SetPhysicalDoorRenderersVisible(bool visible)
        {
            SetRenderersVisible(_leftDoorRenderers, visible);
            SetRenderersVisible(_rightDoorRenderers, visible);
            SetRenderersVisible(_leftSeamRenderers, visible);
            SetRenderersVisible(_rightSeamRenderers, visible);
        }

        private static void SetRenderersVisible(Renderer[] renderers, bool visible)
        {
            if (renderers == null)
            {
                return;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] != null)
                {
                    renderers[index].enabled = visible;
                }
            }
        }

        /// <summary>
        /// Restarts the native effect and replaces any running flare, so back-to-back deposits each
        /// start a fresh envelope instead of overlapping.
        /// </summary>
        private void PulseFuelVisual(int added, int requested)
        {
            ResolveVisualReferences();
            EnsureFlameVisual();
            CaptureFlameReferences();
            if (_flameRoot == null)
            {
                return;
            }
            _flameEffect?.Restart();

            if (_flameRoutine != null)
            {
                StopCoroutine(_flameRoutine);
            }
            _flameRoutine = StartCoroutine(FlameFlareRoutine(added, requested));
        }

        private IEnumerator FlameFlareRoutine(int added, int requested)
        {
            const float duration = FuelAcceptanceEnvelope.Duration;
            // Peak size uses the larger of the added and requested amounts. Rise is 0.35 times the
            // same decaying strength, so the flame lifts and settles together with its envelope.
            float peak = FuelAcceptanceEnvelope.PeakScale(Mathf.Max(added, requested));
            // Elapsed time advances by scaled deltaTime. When the loop ends, the flame is reset to
            // zero strength and rest height, and the handle is cleared so Update resumes holding
            // it idle.
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float remaining = FuelAcceptanceEnvelope.Strength(elapsed);
                ApplyFlameVisual(peak * remaining, 0.35f * remaining);
                yield return null;
            }

            ApplyFlameVisual(0f, 0f);
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Acceptance finished: nativeFrames={_flameEffect?.FrameChanges ?? 0}, nativeDraws={_flameEffect?.DrawCalls ?? 0}, returnedToIdle=true.");
            _flameRoutine = null;
        }

        private void EnsureFlameVisual()
        {
            if (_flameAnchor == null)
            {
                // Creates the anchor 0.9 below the pit surface, or below the chute root when there
                // is no pit.
                Transform parent = _pitVoidSurface != null ? _pitVoidSurface.transform : transform;
                GameObject anchor = new GameObject(FlameAnchorName);
                anchor.transform.SetParent(parent, false);
                anchor.transform.localPosition = new Vector3(0f, FlameAnchorLocalY, 0f);
                anchor.transform.localRotation = Quaternion.identity;
                anchor.transform.localScale = Vector3.one;
                _flameAnchor = anchor.transform;
            }

            // Removes any child by this older flame name. It is deactivated first because Destroy
            // only takes effect at the end of the frame.
            Transform oldFlame = FindChild(_flameAnchor, "FuelChute_FlameRoot");
            if (oldFlame != null)
            {
                oldFlame.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(oldFlame.gameObject);
            }

            Transform existing = FindChild(_flameAnchor, "FuelChute_VanillaThruster");
            if (existing != null)
            {
                VanillaChuteFlame retained = existing.GetComponent<VanillaChuteFlame>();
                // An existing thruster is kept only if its effect reports being initialized;
                // otherwise it is discarded and a fresh one is instantiated.
                if (retained != null && retained.IsInitialized)
                {
                    _flameRoot = existing.gameObject;
                    return;
                }

                // Renaming stops FindChild from returning this object again before the deferred
                // Destroy removes it.
                existing.name = "FuelChute_RetiredThruster";
                existing.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(existing.gameObject);
            }

            _flameAnchor.localPosition = new Vector3(0f, FlameAnchorLocalY, 0f);
            _flameRoot = FuelChuteAssetLoader.TryInstantiateVanillaFlame(_flameAnchor);
            if (_flameRoot != null)
            {
                // A new flame starts active only when the chute is open, matching
                // ApplyPitVisibility.
                _flameRoot.SetActive(_isOpen);
                CaptureFlameRestPoseIfNeeded();
            }
        }

        private void CaptureFlameReferences()
        {
            _flameEffect = _flameRoot != null
                ? _flameRoot.GetComponent<VanillaChuteFlame>()
                : null;
            CaptureFlameRestPoseIfNeeded();
        }

        /// <summary>
        /// The rest position is captured only when the flame object changes, so rise offsets are
        /// always applied from the original pose and never accumulate.
        /// </summary>
        private void CaptureFlameRestPoseIfNeeded()
        {
            Transform target = _flameRoot != null ? _flameRoot.transform : null;
            if (_flameRiseTarget == target)
            {
                return;
            }

            _flameRiseTarget = target;
            _flameRootRestLocalPos = target != null
                ? target.localPosition
                : Vector3.zero;
        }

        private void ApplyFlameRise(float riseLocalY)
        {
            if (_flameRoot == null)
            {
                return;
            }

            CaptureFlameRestPoseIfNeeded();
            if (_flameRiseTarget != null)
            {
                _flameRiseTarget.localPosition = _flameRootRestLocalPos
                    + Vector3.up * riseLocalY;
            }
        }

        private void ApplyFlameVisual(float strength, float riseLocalY)
        {
            if (_flameRoot == null)
            {
                return;
            }

            ApplyFlameRise(riseLocalY);
            _flameEffect?.SetEnvelope(strength);
        }

        private void LogFlameDiagnosticOnce()
        {
            if (_flameDiagnosticLogged)
            {
                return;
            }

            _flameDiagnosticLogged = true;
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelChute] Native flame ready={_flameEffect?.IsInitialized ?? false}, active={_flameRoot != null && _flameRoot.activeInHierarchy}, path=native-material-custom-pass.");
        }

        /// <summary>
        /// Builds a root-to-leaf slash-separated name path for the diagnostic log.
        /// </summary>
        private static string GetTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Returns the first case-insensitive name match in GetComponentsInChildren order, which
        /// includes the root itself and inactive objects; null when there is no root or no match.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform candidate = transforms[index];
                if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        private Transform FindChild(string name)
        {
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                Transform candidate = transforms[index];
                if (candidate != null && string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces any null event on the trigger with an empty one, so AddListener and
        /// RemoveListener always have an object to work on.
        /// </summary>
        private static void EnsureInteractEvents(InteractTrigger trigger)
        {
            if (trigger.onInteract == null)
            {
                trigger.onInteract = new InteractEvent();
            }
            if (trigger.onInteractEarly == null)
            {
                trigger.onInteractEarly = new InteractEvent();
            }
            if (trigger.onInteractEarlyOtherClients == null)
            {
                trigger.onInteractEarlyOtherClients = new InteractEvent();
            }
            if (trigger.onStopInteract == null)
            {
                trigger.onStopInteract = new InteractEvent();
            }
            if (trigger.onCancelAnimation == null)
            {
                trigger.onCancelAnimation = new InteractEvent();
            }
            if (trigger.holdingInteractEvent == null)
            {
                trigger.holdingInteractEvent = new InteractEventFloat();
            }
        }

        private static void ApplyInteractionIcons(InteractTrigger trigger)
        {
            // An icon already set is kept. If no local player exists yet, the icon stays unset and
            // is tried again on the next ConfigureInteractTrigger call.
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

        private static bool IsServerRuntime()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // With no NetworkManager, the chute acts as server, so intake still runs outside a
            // networked session.
            return manager == null || manager.IsServer;
        }

        /// <summary>
        /// Creates the lid collider once, as a child: a 0.025-thick slab centred 0.022 up, 1.12
        /// units square in local x and z.
        /// </summary>
        private void EnsureLidSupport()
        {
            if (_lidSupport != null)
            {
                return;
            }

            GameObject support = new GameObject("FuelChute_LidSupport");
            support.transform.SetParent(transform, false);
            support.layer = 8;
            _lidSupport = support.AddComponent<BoxCollider>();
            _lidSupport.center = new Vector3(0f, 0.022f, 0f);
            _lidSupport.size = new Vector3(DoorCoverageScale, 0.025f, DoorCoverageScale);
        }

        private static bool CanDeposit(GrabbableObject item)
        {
            // Only loose, enabled, grabbable items that no one holds or pockets qualify, and
            // ragdoll bodies are always excluded.
            return item != null &&
                   item.enabled &&
                   item.grabbable &&
                   !item.isHeld &&
                   !item.isPocketed &&
                   !item.heldByPlayerOnServer &&
                   item.playerHeldBy == null &&
                   !(item is RagdollGrabbableObject);
        }

        private bool IsAtMouth(GrabbableObject item)
        {
            // The pivot must be within 0.48 local units of the axis horizontally (0.2304 is 0.48
            // squared) and between -0.45 and 0.8 in local y. For example, a pivot at (0.3, 0.1,
            // 0.3) gives 0.18 and passes.
            Vector3 local = transform.InverseTransformPoint(item.transform.position);
            if (local.x * local.x + local.z * local.z > 0.2304f ||
                local.y < -0.45f || local.y > 0.8f)
            {
                return false;
            }

            if (item.propColliders == null)
            {
                return false;
            }

            foreach (Collider collider in item.propColliders)
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }

                // At least one enabled, non-trigger collider must have its bounds bottom between
                // -0.6 and 0.13 in local y, so an item merely hovering above the mouth does not
                // count.
                Vector3 footprint = collider.bounds.center -
                    Vector3.up * collider.bounds.extents.y;
                float bottom = transform.InverseTransformPoint(footprint).y;
                if (bottom <= 0.13f && bottom >= -0.6f)
                {
                    return true;
                }
            }
            return false;
        }

        private void ClearRejectedItems()
        {
            _rejectionCleanup.Clear();
            foreach (KeyValuePair<int, GrabbableObject> item in _rejectedItems)
            {
                // Removes entries whose item is destroyed or no longer at the mouth, which lets
                // that item be tried again later.
                if (item.Value == null || !IsAtMouth(item.Value))
                {
                    _rejectionCleanup.Add(item.Key);
                }
            }

            foreach (int key in _rejectionCleanup)
            {
                _rejectedItems.Remove(key);
            }
        }

        /// <summary>
        /// Looks for a flat, unobstructed floor spot around the chute and returns it in chute-local
        /// space. Item radius is the largest horizontal bounds extent among solid colliders,
        /// clamped to 0.12–0.65.
        /// </summary>
        private Vector3 SafeReturnPosition(GrabbableObject item)
        {
            float itemRadius = 0.12f;
            if (item.propColliders != null)
            {
                foreach (Collider collider in item.propColliders)
                {
                    if (collider != null && !collider.isTrigger)
                    {
                        itemRadius = Mathf.Max(
                            itemRadius,
                            Mathf.Max(
                                collider.bounds.extents.x,
                                collider.bounds.extents.z
                            )
                        );
                    }
                }
            }
            itemRadius = Mathf.Clamp(itemRadius, 0.12f, 0.65f);

            // Tries 16 spots: 8 spokes 45° apart on two rings. With a radius of 0.2, the rings are
            // 1.25 and 1.75 units out, and spoke 0 lies along local -z.
            for (int ring = 0; ring < 2; ring++)
            {
                for (int spoke = 0; spoke < 8; spoke++)
                {
                    float angle = spoke * Mathf.PI / 4f;
                    float distance = 1.05f + itemRadius + ring * 0.5f;
                    Vector3 start = transform.TransformPoint(new Vector3(
                        Mathf.Sin(angle) * distance,
                        0.5f,
                        -Mathf.Cos(angle) * distance
                    ));
                    // Casts 1.5 units down from 0.5 above the chute's base plane, ignoring
                    // triggers.
                    if (!Physics.Raycast(start, Vector3.down, out RaycastHit hit,
                            1.5f, 268437760,
                            QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    // Skips slopes with normal y below 0.7, steeper than about 45.6°, and any hit
                    // on the chute's own colliders.
                    if (hit.normal.y < 0.7f || hit.transform.IsChildOf(transform))
                    {
                        continue;
                    }

                    Vector3 center = hit.point + Vector3.up * (itemRadius + 0.03f);
                    bool blocked = false;
                    // Any other collider within 0.95 of the radius around the would-be item centre
                    // blocks the spot, except the ground hit, the item itself and the chute.
                    Collider[] obstructions = Physics.OverlapSphere(
                        center,
                        itemRadius * 0.95f,
                        Physics.AllLayers,
                        QueryTriggerInteraction.Ignore
                    );
                    foreach (Collider obstruction in obstructions)
                    {
                        if (obstruction != hit.collider &&
                            !obstruction.transform.IsChildOf(item.transform) &&
                            !obstruction.transform.IsChildOf(transform))
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (!blocked)
                    {
                        // The result is in local space, raised by the item's vertical offset plus
                        // 0.02, and is converted back to world space by its users.
                        return transform.InverseTransformPoint(
                            hit.point +
                            Vector3.up *
                            (item.itemProperties.verticalOffset + 0.02f)
                        );
                    }
                }
            }

            // If every spot fails, falls back to a point 0.67 units along local -z, just above the
            // base.
            return new Vector3(
                0f,
                0.06f + item.itemProperties.verticalOffset,
                -0.67f
            );
        }

        private IEnumerator TransferItemRoutine(GrabbableObject item, bool rejected,
            float fuelValue)
        {
            // The safe spot is computed once, so the rejection motion and any fallback return both
            // target the same place.
            int serial = ++_transferSerial;
            bool consumed = false;
            Vector3 safe = SafeReturnPosition(item);
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.ChuteTransfer] {(rejected ? "Reject" : "Accept")} " +
                $"{item.itemProperties.itemName}, transfer={serial}.");
            try
            {
                Vector3 destination = rejected ? safe : FuelItemSinkLocalPosition;
                _owner.BroadcastChuteTransfer(
                    item,
                    serial,
                    destination,
                    rejected,
                    false
                );
                // Waits in real time, so the wait does not depend on time scale.
                yield return new WaitForSecondsRealtime(
                    rejected ? FuelChuteTransferMotion.RejectSeconds : FuelItemSinkSeconds
                );
                // If the item was destroyed during the wait, the finally block still runs and
                // frees _activeDeposit.
                if (item == null)
                {
                    yield break;
                }

                if (!rejected)
                {
                    // Conditions are re-checked after the wait: the item may have been picked up,
                    // the chute closed, the fuel system turned off or the tank filled. The 0.001
                    // margin matches IsTankFull.
                    bool canStillConsume =
                        !item.isHeld &&
                        !item.heldByPlayerOnServer &&
                        item.playerHeldBy == null &&
                        !item.isPocketed &&
                        _isOpen &&
                        ShipSystemsController.IsFuelSystemEnabled() &&
                        _owner != null &&
                        _owner.Fuel < _owner.FuelCapacity - 0.001f;
                    if (canStillConsume)
                    {
                        float added = _owner.AddFuel(
                            fuelValue,
                            item.itemProperties.itemName
                        );
                        // Only a positive added amount counts as consumed; otherwise the item is
                        // returned by the finally block.
                        if (added > 0f)
                        {
                            consumed = true;
                            _owner.NotifyFuelChuteFuelDeposited();
                            _owner.BroadcastFuelChuteFeedback(
                                Mathf.RoundToInt(added),
                                Mathf.RoundToInt(fuelValue)
                            );
                            NetworkObject networkObject =
                                item.GetComponent<NetworkObject>();
                            // Spawned network objects are despawned through Netcode; anything else
                            // is destroyed locally.
                            if (networkObject != null && networkObject.IsSpawned)
                            {
                                networkObject.Despawn(true);
                            }
                            else
                            {
                                Destroy(item.gameObject);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Every unconsumed outcome, whether a rejection, a grab, a full tank or zero fuel
                // added, marks the item as rejected and finishes it at the safe spot. This keeps
                // the next poll from immediately picking it up again.
                if (!consumed && item != null)
                {
                    _rejectedItems[item.GetInstanceID()] = item;
                    _owner?.BroadcastChuteTransfer(
                        item,
                        serial,
                        safe,
                        true,
                        true
                    );
                    item.GetComponent<FuelChuteTransfer>()?.Finish(
                        transform.TransformPoint(safe)
                    );
                }
                // Always released, so the next poll can start a new transfer.
                _activeDeposit = null;
            }
        }

        /// <summary>
        /// Applies a transfer to an item on this machine through a FuelChuteTransfer component.
        /// Destinations are chute-local. A finish places the item at the world point right away;
        /// otherwise a motion begins, carrying the rejection sound as a callback only for
        /// rejections.
        /// </summary>
        internal void ApplyItemTransfer(GrabbableObject item, int serial,
            Vector3 destination, bool rejected, bool finish)
        {
            if (item == null)
            {
                return;
            }

            FuelChuteTransfer transfer = item.GetComponent<FuelChuteTransfer>();
            if (finish)
            {
                if (transfer != null)
                {
                    transfer.Finish(transform.TransformPoint(destination));
                }
                else
                {
                    // Without a component, the static Place positions the item directly.
                    FuelChuteTransfer.Place(
                        item,
                        transform.TransformPoint(destination)
                    );
                }
                return;
            }

            if (transfer == null)
            {
                transfer = item.gameObject.AddComponent<FuelChuteTransfer>();
            }
            transfer.Begin(
                item,
                transform,
                destination,
                rejected,
                rejected ? (Action)PlayRejectionSound : null
            );
        }

        private void PlayRejectionSound()
        {
            // The reject clip comes from the owner and plays at 0.7 volume when both the clip and
            // the source exist.
            AudioClip clip = _owner != null
                ? _owner.FuelChuteRejectClip
                : null;
            if (_audio != null && clip != null)
            {
                _audio.PlayOneShot(clip, 0.7f);
            }
        }

        private void OnDisable()
        {
            _enabledChutes.Remove(this);
            // An item caught mid-transfer is returned to a safe spot with the current serial and
            // the finish flag, before the coroutines are stopped.
            if (_activeDeposit != null)
            {
                Vector3 safe = SafeReturnPosition(_activeDeposit);
                _owner?.BroadcastChuteTransfer(
                    _activeDeposit,
                    _transferSerial,
                    safe,
                    true,
                    true
                );
            }
            StopAllCoroutines();
            _activeDeposit = null;
        }
        /// <summary>
        /// Full within a 0.001 margin; for example, 99.9995 of a capacity of 100 counts as full.
        /// Without an owner, the tank is never full.
        /// </summary>
        private bool IsTankFull => _owner != null && _owner.Fuel >= _owner.FuelCapacity - 0.001f;

        private void BindScanNode(ScanNodeProperties scan)
        {
            if (_scan == scan)
            {
                return;
            }

            // Clears the override on the previously bound node before switching, so a stale label
            // is not left behind.
            ScanNodeLabelOverrides.Clear(_scan);
            _scan = scan;
            if (_scan != null)
            {
                ApplyScanText(_isOpen, IsTankFull);
            }
        }

        /// <summary>Native label plus bounded appearance overlay.</summary>
        private void ApplyScanText(bool isOpen, bool tankFull)
        {
            if (_scan == null)
            {
                return;
            }

            // A full tank takes precedence over the open or closed wording.
            string action = tankFull
                ? "Tank Full"
                : isOpen ? "drop fuel into pit" : "interact to open";
            _scan.headerText = "FUEL CHUTE";
            _scan.subText = action;
            var label = new ScanNodeLabel(
                "FUEL CHUTE",
                action,
                FuelPalette.Gold
            );
            // Set is called only when no override exists or the stored label differs from the new
            // one.
            if (!ScanNodeLabelOverrides.TryGet(_scan, out ScanNodeLabel current)
                || current != label)
            {
                ScanNodeLabelOverrides.Set(_scan, label);
            }
        }

        private void OnDestroy()
        {
            // Removes this chute's label override when it is destroyed.
            ScanNodeLabelOverrides.Clear(_scan);
        }
    }
}
