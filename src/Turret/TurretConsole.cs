/*
 * Runs one ship turret console: it registers the console's operator stand with the turret API and
 * keeps that stand projected onto the ship floor. It also runs the local player's focus session,
 * from the interact trigger through the operator claim, aim and fire input, to quitting, and
 * blends the gameplay camera onto the operator anchor. Its presentation side drives the status
 * LEDs, the fire-button and grip recoil, and a screen that shows either a flat card or the
 * turret's render texture under a sight overlay and scanlines. Update runs collider repair, stand
 * projection, placement logging, focus and presentation in that order, and LateUpdate finishes the
 * camera. State shared between instances lives in statics: the Enabled list, the resolved input
 * actions and the focus-signal owner. Prefab instances skip every lifecycle hook.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.InputSystem;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Hud;
using TelviVia.Bootstrap;
using TelviVia.Experience.Fonts;
using TelviVia.ShipSystems.Layout;
using TMPro;
using UnityEngine.TextCore;

namespace TelviVia.ShipSystems.Turret
{
    /// <summary>
    /// The high execution order makes Update and LateUpdate run after scripts with lower order
    /// values. The camera pose written in LateTickFocus therefore lands after theirs in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class TurretConsole : MonoBehaviour
    {
        // The ONE lifetime spine — see TurretConsoleRegistration.
        private readonly TurretConsoleRegistration _registration = new TurretConsoleRegistration();
        /// <summary>
        /// The console's own copy of the selected gun's aim. SeedAimFromTurret seeds it from the
        /// turret, TurnSelectedGun advances it, and it always holds the clamped result that was
        /// last sent through SetLocalAim.
        /// </summary>
        private float _aimYaw;
        private float _aimPitch;

        /// <summary>
        /// Scene parts found by child name in ResolveReferences; most sit under the "Visual" child.
        /// Any of them can be null when the model lacks the part, and every consumer checks before
        /// use.
        /// </summary>
        internal Transform VisualRoot;
        internal Renderer ScreenRenderer;
        internal Transform GripLeft;
        internal Transform GripRight;
        internal Transform FireButton;
        internal Transform AuxButton;
        internal Renderer LedReady;
        internal Renderer LedCooldown;
        internal Renderer LedFault;
        internal Transform OperatorAnchor;
        internal Transform OperatorStand;
        internal Transform WallSnap;
        internal InteractTrigger Trigger;
        internal PlaceableShipObject Placeable;
        /// <summary>
        /// Component references cached once by ResolveReferences and never looked up again.
        /// </summary>
        private AutoParentToShip _parent;
        private NetworkObject _netObject;
        /// <summary>
        /// The first and second BoxCollider on the placeable handle, plus the interact trigger's
        /// collider; RestoreCollidersAfterFiring turns these back on.
        /// </summary>
        private Collider _placementCollider;
        private Collider _selectionCollider;
        private Collider _triggerCollider;
        /// <summary>
        /// The stand transform last passed to RegisterConsole. Unregistering always uses this field
        /// rather than OperatorStand, so the point withdrawn is the one that was announced.
        /// </summary>
        private Transform _registeredStand;
        /// <summary>
        /// The interact layer the trigger object is forced back onto in every Update.
        /// </summary>
        private int _interactLayer;

        /// <summary>
        /// Set in Awake. When true, every lifecycle hook returns at once, so a prefab never
        /// registers, logs or builds screen objects.
        /// </summary>
        private bool _isPrefab;
        /// <summary>
        /// Guards ResolveReferences so it runs once. NotifyMoved and QueueTruthFlush also wait for
        /// it, because before it the stand and parent are unknown.
        /// </summary>
        private bool _referencesResolved;
        private bool _hooksInitialized;
        /// <summary>
        /// Set when the stand needs reprojecting; Update calls ProjectStand while it stays set, so
        /// a projection skipped during furniture suction is retried.
        /// </summary>
        private bool _standDirty;
        /// <summary>
        /// True while a FlushPlacementTruth coroutine is pending, so placements in the same frame
        /// share a single log line.
        /// </summary>
        private bool _truthFlushQueued;
        private bool _truthFirstReadyLogged;
        /// <summary>
        /// Layout-change tracking state. TurretConsolePlacement updates it by ref in NotePlacement
        /// and TickLayoutRelevel, and it decides when a relevel is due.
        /// </summary>
        private TurretConsoleLayoutWatch _layoutWatch;

        private const string FocusTipHeader = "Turret";
        private const string FocusLogPrefix = "[ShipSystems.TurretConsole] ";
        /// <summary>
        /// Poll interval in realtime seconds for the screen and LEDs: 0.1 gives about ten polls a
        /// second.
        /// </summary>
        private const float TickInterval = 0.1f;
        /// <summary>
        /// Throttle in unscaled seconds between non-forced RefreshFocusTrigger passes.
        /// </summary>
        private const float TriggerRefreshInterval = 0.1f;
        /// <summary>
        /// Input actions resolved once from InputSystem.actions and shared by every console; an
        /// action that is missing stays null and is skipped wherever it is read.
        /// </summary>
        private static InputAction _focusOpenMenuAction;
        private static InputAction _focusInteractAction;
        private static InputAction _focusActivateItemAction;
        private static bool _focusInputResolved;
        /// <summary>
        /// The console whose session last set TurretFocusSignal; EndFocusSignalIfConsoleGone clears
        /// the signal once this console no longer signals focus.
        /// </summary>
        private static TurretConsole _focusSignalOwner;
        /// <summary>
        /// Cached delegate instances, so the same object that was added to an event can later be
        /// removed from it.
        /// </summary>
        private UnityAction<PlayerControllerB> _focusBeginHandler;
        private UnityAction<PlayerControllerB> _focusCancelHandler;
        private Action<ShotResult> _focusShotHandler;
        private bool _focusSubscribed;
        private float _focusNextTriggerRefreshAt;
        private PlayerControllerB _focusPlayer;
        private bool _focusClaimSent;
        private bool _focusCancelled;
        /// <summary>
        /// The previous frame's isTypingChat, passed with the current value to ChatHoldsInput; it
        /// is seeded when a session begins.
        /// </summary>
        private bool _focusTypedLastFrame;
        /// <summary>
        /// True only while this session has overwritten the player's disableLookInput; UnfocusLocal
        /// restores the saved value only in that case.
        /// </summary>
        private bool _focusLookLocked;
        private bool _focusSavedDisableLook;
        /// <summary>
        /// Set from ShotResolved when a shot is refused and consumed on the next active TickFocus
        /// as a tip. The reason kept is the most recent refusal.
        /// </summary>
        private bool _focusShotRefusalPending;
        private ShipTurretShotReason _focusShotRefusal;
        /// <summary>
        /// Defers the control tips to the first TickFocus after a session begins, once the abort
        /// checks have passed.
        /// </summary>
        private bool _focusTipsPending;
        /// <summary>
        /// Camera state captured by BeginCameraFocus. Only local position and the Y and Z Euler
        /// angles are saved; the pitch always comes back from the player's cameraUp.
        /// </summary>
        private PlayerControllerB _camPlayer;
        private Camera _camCamera;
        private Transform _camTransform;
        private Vector3 _camSavedLocalPosition;
        private float _camSavedEulerY;
        private float _camSavedEulerZ;
        private float _camFov;
        /// <summary>
        /// The player whose body HideLocalBody last changed; RestoreLocalBody writes the saved
        /// flags back to this player only.
        /// </summary>
        private PlayerControllerB _bodyPlayer;

        internal AutoParentToShip Parent
        {
            get
            {
                return _parent;
            }
        }
        internal NetworkObject NetObject
        {
            get
            {
                return _netObject;
            }
        }

        /// <summary>
        /// Copies the turret's current aim, clamped to the selected side's mount limits, into the
        /// local aim. It runs when operating starts and after a side switch, so the next look input
        /// starts from where the gun points.
        /// </summary>
        private void SeedAimFromTurret()
        {
            Vector2 aim = ShipTurretApi.Aim;
            TurretWallMount.ClampAim(
                ShipTurretApi.SelectedSide,
                ShipTurret.MountedLayout,
                aim.x,
                aim.y,
                out _aimYaw,
                out _aimPitch);
        }

        /// <summary>
        /// Runs once per active frame from TickFocus. It checks the focus policy gate, then handles
        /// arrow-key side selection, the scaled look delta and the fire action, in that order.
        /// </summary>
        private void TickAim(PlayerControllerB player, bool chatHoldsInput)
        {
            bool quickMenuOpen = QuickMenuOpen(player);
            if (!TurretConsoleFocusPolicy.AcceptsAimInput(_focusMachine.State, chatHoldsInput, quickMenuOpen))
            {
                return;
            }

            // Keyboard.current is null when no keyboard is present; only then is arrow selection
            // skipped.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null
                && TurretConsoleRules.SideForArrow(
                    ShipTurretApi.SelectedSide,
                    keyboard.leftArrowKey.wasPressedThisFrame,
                    keyboard.rightArrowKey.wasPressedThisFrame,
                    out TurretSide side))
            {
                TrySelectGun(side, chatHoldsInput, quickMenuOpen);
            }

            // Look input needs the settings instance for sensitivity and inversion; without it the
            // aim does not move this frame, though firing is still read.
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            if (settings != null && settings.settings != null && player.playerActions != null)
            {
                Vector2 look = player.playerActions.Movement.Look.ReadValue<Vector2>();
                TurretConsoleRules.ScaleLook(
                    look.x,
                    look.y,
                    settings.settings.lookSensitivity,
                    settings.flipCamera,
                    settings.settings.invertYAxis,
                    Time.deltaTime,
                    out float dx,
                    out float dy);
                TurnSelectedGun(dx, dy);
            }

            // The actions are resolved lazily. While InputSystem.actions is null, firing is
            // skipped and the lookup is retried on the next frame.
            ResolveFocusInput();
            if (_focusActivateItemAction != null && _focusActivateItemAction.WasPressedThisFrame())
            {
                // Only the request is sent here. The outcome comes back through ShotResolved,
                // where a refusal is queued as a tip and an accepted shot starts the recoil
                // animation.
                ShipTurretApi.RequestShot();
            }
        }

        private static bool QuickMenuOpen(PlayerControllerB player)
        {
            QuickMenuManager menu = player.quickMenuManager;
            return menu != null && menu.isMenuOpen;
        }

        /// <summary>
        /// Applies a look delta to the local aim. ApplyLook clamps against the side's mount; when
        /// it reports no change, neither the local aim nor the turret is written.
        /// </summary>
        private void TurnSelectedGun(float dx, float dy)
        {
            if (!TurretConsoleRules.ApplyLook(
                    ShipTurretApi.SelectedSide,
                    ShipTurret.MountedLayout,
                    _aimYaw,
                    _aimPitch,
                    dx,
                    dy,
                    out float yaw,
                    out float pitch))
            {
                return;
            }

            _aimYaw = yaw;
            _aimPitch = pitch;
            ShipTurretApi.SetLocalAim(yaw, pitch);
        }

        /// <summary>
        /// Policy gate first: chat, quick menu, focus state and whether the gun on that side is
        /// spawned. Then ShipTurretApi.Select. Only when both pass is the aim reseeded from the new
        /// gun and the switch logged.
        /// </summary>
        private bool TrySelectGun(TurretSide side, bool chatHoldsInput, bool quickMenuOpen)
        {
            if (!TurretConsoleFocusPolicy.AcceptsSideSelect(
                    _focusMachine.State,
                    chatHoldsInput,
                    quickMenuOpen,
                    ShipTurretApi.IsGunSpawned(side)))
            {
                return false;
            }

            if (!ShipTurretApi.Select(side))
            {
                return false;
            }

            SeedAimFromTurret();
            ModuleLog.ShipSystems.LogInfo("[ShipSystems.TurretConsole] Switched to " + TurretSides.Tag(side) + ".");
            return true;
        }

        /// <summary>
        /// Debug command: select gun side 0 or 1 for the local operator. It returns the message
        /// that DebugConsoleResult also logs.
        /// </summary>
        internal static string DebugConsoleSelect(int sideId)
        {
            if (sideId < 0 || sideId >= 2)
            {
                return DebugConsoleResult("console select refused: side " + sideId.ToString() + " names no gun");
            }

            TurretConsole console = FocusedOperatorConsole();
            if (console == null)
            {
                return DebugConsoleResult("console select refused: the local player is not operating from a console");
            }

            // The id range check above makes this cast yield only the two values 0 and 1.
            TurretSide side = (TurretSide)sideId;
            PlayerControllerB player = console._focusPlayer;
            bool chatHoldsInput = TurretConsoleFocusPolicy.ChatHoldsInput(player.isTypingChat, console._focusTypedLastFrame);
            bool quickMenuOpen = QuickMenuOpen(player);
            TurretSide previous = ShipTurretApi.SelectedSide;
            bool spawned = ShipTurretApi.IsGunSpawned(side);
            // Reports a no-op without calling TrySelectGun. For example, id 1 while side 1 is
            // already selected and input is free gives "already selected".
            if (spawned && side == previous && !chatHoldsInput && !quickMenuOpen)
            {
                return DebugConsoleResult("console select " + TurretSides.Tag(side) + ": already selected");
            }

            if (!console.TrySelectGun(side, chatHoldsInput, quickMenuOpen))
            {
                // The reasons follow the order of the checks: chat, then quick menu, then an
                // unspawned gun. A failure with every gate open means Select refused, worded by
                // whether the side differed from the current one.
                string reason = chatHoldsInput
                    ? "chat holds the keys"
                    : quickMenuOpen
                        ? "the quick menu is open"
                        : !spawned
                            ? "gun not spawned"
                            : side != previous
                                ? "the host kept the selection"
                                : "the switch was not sent";
                return DebugConsoleResult("console select " + TurretSides.Tag(side) + " refused: " + reason);
            }

            return DebugConsoleResult(
                "console select " + TurretSides.Tag(side)
                + " side=" + sideId.ToString()
                + " (was " + TurretSides.Tag(previous) + ") aim="
                + DebugAimText(console._aimYaw, console._aimPitch));
        }

        /// <summary>
        /// Debug command: aim the selected gun at a world point. The solved yaw and pitch are fed
        /// in as a look delta, so the same clamping as mouse input applies; "solved" and "applied"
        /// differ when the mount limits cut the solution.
        /// </summary>
        internal static string DebugConsoleAimAt(float wx, float wy, float wz)
        {
            TurretConsole console = FocusedOperatorConsole();
            if (console == null)
            {
                return DebugConsoleResult("console aim refused: the local player is not operating from a console");
            }

            if (!IsFiniteNumber(wx) || !IsFiniteNumber(wy) || !IsFiniteNumber(wz))
            {
                return DebugConsoleResult("console aim refused: non-finite point");
            }

            PlayerControllerB player = console._focusPlayer;
            bool chatHoldsInput = TurretConsoleFocusPolicy.ChatHoldsInput(player.isTypingChat, console._focusTypedLastFrame);
            if (!TurretConsoleFocusPolicy.AcceptsAimInput(console._focusMachine.State, chatHoldsInput, QuickMenuOpen(player)))
            {
                return DebugConsoleResult("console aim refused: chat or the quick menu holds the keys");
            }

            TurretSide side = ShipTurretApi.SelectedSide;
            if (!ShipTurret.TrySolveAim(side, new Vector3(wx, wy, wz), out float yaw, out float pitch)
                || !IsFiniteNumber(yaw)
                || !IsFiniteNumber(pitch))
            {
                return DebugConsoleResult("console aim " + TurretSides.Tag(side) + " refused: no solution");
            }

            // The delta is taken from the current local aim. For example, aim (10, 0) and solution
            // (25, -5) give a delta of (15, -5); unless that is clamped, the aim lands exactly on
            // the solution.
            console.TurnSelectedGun(yaw - console._aimYaw, pitch - console._aimPitch);
            return DebugConsoleResult(
                "console aim " + TurretSides.Tag(side)
                + " side=" + ((byte)side).ToString()
                + " solved=" + DebugAimText(yaw, pitch)
                + " applied=" + DebugAimText(console._aimYaw, console._aimPitch));
        }

        /// <summary>
        /// Returns null unless the turret has a View. Otherwise it returns the first enabled
        /// console in list order whose machine is Operating with a focus player.
        /// </summary>
        private static TurretConsole FocusedOperatorConsole()
        {
            if (ShipTurretApi.View == null)
            {
                return null;
            }

            for (int i = 0; i < Enabled.Count; i++)
            {
                TurretConsole candidate = Enabled[i];
                if (candidate != null
                    && candidate._focusPlayer != null
                    && candidate._focusMachine.State == TurretConsoleFocusState.Operating)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static bool IsFiniteNumber(float value)
        {
            // Rejects NaN and both infinities; the debug commands check their inputs and the
            // solved angles with it.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static string DebugAimText(float yaw, float pitch)
        {
            // Invariant culture with up to three decimals, so 12.3456 prints as "12.346" on every
            // locale.
            return "(" + yaw.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                + pitch.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }

        private static string DebugConsoleResult(string message)
        {
            // Each debug result is both logged with the console prefix and returned to the caller.
            string result = "Debug: " + message;
            ModuleLog.ShipSystems.LogInfo(FocusLogPrefix + result);
            return result;
        }

        /// <summary>
        /// Called when the console has moved. It marks the stand dirty and projects it at once (a
        /// projection skipped during furniture suction is retried by Update), then passes the
        /// registration's Moved step through Apply.
        /// </summary>
        internal void NotifyMoved()
        {
            if (_isPrefab || !_referencesResolved)
            {
                return;
            }

            _standDirty = true;
            ProjectStand();
            Apply(_registration.Moved());
        }

        /// <summary>
        /// Prefab detection must happen before OnEnable so a prefab never joins Enabled or
        /// registers a stand.
        /// </summary>
        private void Awake()
        {
            _isPrefab = TurretConsoleFurnitureRegistry.IsPrefab(gameObject);
        }

        /// <summary>
        /// The Contains check keeps Enabled free of duplicates across repeated enables. Focus and
        /// presentation hooks are set up only on the first enable of an instance.
        /// </summary>
        private void OnEnable()
        {
            if (_isPrefab)
            {
                return;
            }

            if (!Enabled.Contains(this))
            {
                Enabled.Add(this);
            }

            ResolveReferences();
            TurretConsoleFurnitureRegistry.ConfigureSpawned(this);
            if (!_hooksInitialized)
            {
                _hooksInitialized = true;
                InitializeFocus();
                InitializePresentation();
            }

            _standDirty = true;
            // The stand is marked dirty before Adopt, so the first Update reprojects it even if
            // the Adopt step registers it first.
            Apply(_registration.Adopt());
        }

        /// <summary>
        /// Order: leave Enabled, abort any focus session as Despawned, apply the registration's
        /// Disable step, then clear the truth flush flag. The screen objects survive a disable and
        /// are torn down only in OnDestroy.
        /// </summary>
        private void OnDisable()
        {
            if (_isPrefab)
            {
                return;
            }

            Enabled.Remove(this);
            ShutdownFocus();
            Apply(_registration.Disable());
            // Clears the queued flag so QueueTruthFlush can start a fresh coroutine after
            // re-enable even if the pending one never ran.
            ResetTruthOnDisable();
        }

        /// <summary>
        /// Repeats the focus shutdown and list removal for the case where OnDisable did not run
        /// first, then frees the screen, LED and animation state.
        /// </summary>
        private void OnDestroy()
        {
            if (_isPrefab)
            {
                return;
            }

            Enabled.Remove(this);
            ShutdownFocus();
            Apply(_registration.Destroy());
            ShutdownPresentation();
        }

        /// <summary>
        /// Runs after the prefab guard in a fixed order: repair trigger layer and colliders,
        /// project the stand if dirty, log placements and relevel, then focus, then presentation.
        /// </summary>
        private void Update()
        {
            if (_isPrefab)
            {
                return;
            }

            // Forces the trigger back onto the interact layer whenever its layer differs.
            if (Trigger != null && Trigger.gameObject.layer != _interactLayer)
            {
                Trigger.gameObject.layer = _interactLayer;
            }

            RestoreCollidersAfterFiring();
            if (_standDirty)
            {
                ProjectStand();
            }

            TickTruth();
            TickFocus();
            TickPresentation();
        }

        private void LateUpdate()
        {
            if (_isPrefab)
            {
                return;
            }

            LateTickFocus();
        }

        /// <summary>
        /// Runs once per instance. Most parts are found under the "Visual" child, while the stand,
        /// placeable handle and interact trigger are direct children of this object. A missing
        /// child leaves its field null.
        /// </summary>
        private void ResolveReferences()
        {
            if (_referencesResolved)
            {
                return;
            }

            _parent = GetComponent<AutoParentToShip>();
            _netObject = GetComponent<NetworkObject>();
            // Shares the interact layer value used by the fuel runtime.
            _interactLayer = global::TelviVia.ShipSystems.Fuel.FuelRuntimeUtility.InteractLayer;

            VisualRoot = transform.Find("Visual");
            ScreenRenderer = FindRenderer("Screen");
            GripLeft = FindPart("Grip_L");
            GripRight = FindPart("Grip_R");
            FireButton = FindPart("Grip_R/FireButton");
            AuxButton = FindPart("Grip_L/AuxButton");
            LedReady = FindRenderer("Led_Ready");
            LedCooldown = FindRenderer("Led_Cooldown");
            LedFault = FindRenderer("Led_Fault");
            OperatorAnchor = FindPart("OperatorAnchor");
            WallSnap = FindPart("WallSnap");
            OperatorStand = transform.Find("OperatorStand");

            Transform handle = transform.Find("TurretConsole_PlaceableHandle");
            if (handle != null)
            {
                Placeable = handle.GetComponent<PlaceableShipObject>();
                BoxCollider[] colliders = handle.GetComponents<BoxCollider>();
                // Collider order on the handle matters: index 0 is taken as placement and index 1
                // as selection. A missing one stays null, and IsOn treats null as on.
                _placementCollider = colliders.Length > 0 ? colliders[0] : null;
                _selectionCollider = colliders.Length > 1 ? colliders[1] : null;
            }

            Transform triggerTransform = transform.Find("TurretConsole_InteractTrigger");
            if (triggerTransform != null)
            {
                Trigger = triggerTransform.GetComponent<InteractTrigger>();
                _triggerCollider = triggerTransform.GetComponent<Collider>();
            }

            _referencesResolved = true;
        }

        /// <summary>
        /// Returns null when the model has no "Visual" root, so every part under it reads as
        /// missing.
        /// </summary>
        private Transform FindPart(string path)
        {
            return VisualRoot != null ? VisualRoot.Find(path) : null;
        }

        private Renderer FindRenderer(string path)
        {
            Transform part = FindPart(path);
            return part != null ? part.GetComponent<Renderer>() : null;
        }

        /// <summary>
        /// Turns a registration step into turret API calls. Register with no stand does nothing;
        /// Unregister withdraws whatever was last registered and forgets it.
        /// </summary>
        private void Apply(TurretConsoleRegistrationCall call)
        {
            switch (call)
            {
                case TurretConsoleRegistrationCall.Register:
                    if (OperatorStand == null)
                    {
                        return;
                    }

                    // A prefab instance can move between elevator sub-roots in one tick;
                    // withdraw the previously registered point first.
                    if (!ReferenceEquals(_registeredStand, OperatorStand))
                    {
                        if (_registeredStand != null)
                        {
                            ShipTurretApi.UnregisterConsole(_registeredStand);
                        }

                        _registeredStand = OperatorStand;
                    }

                    // Sent again even when the stand is unchanged, so each Adopt or Moved step
                    // re-announces the current stand.
                    ShipTurretApi.RegisterConsole(_registeredStand);
                    break;

                case TurretConsoleRegistrationCall.Unregister:
                    if (_registeredStand != null)
                    {
                        ShipTurretApi.UnregisterConsole(_registeredStand);
                    }

                    _registeredStand = null;
                    break;
            }
        }

        // Roll rides the projection (see TurretConsolePlacement.ProjectStand).
        private void ProjectStand()
        {
            // Without an anchor or a stand there is nothing to project, so the dirty flag is
            // dropped instead of retried each frame.
            if (OperatorAnchor == null || OperatorStand == null)
            {
                _standDirty = false;
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            // While furniture is being pulled out of the ship the flag stays set, and Update
            // retries the projection once that ends.
            if (round != null && round.suckingFurnitureOutOfShip)
            {
                return;
            }

            Transform self = transform;
            Vector3 desiredOrigin = self.position;
            Quaternion desiredHullRotation = self.rotation;

            Transform elevator = round != null ? round.elevatorTransform : null;
            // When the console follows the ship, the target pose is where AutoParentToShip places
            // it (elevator pose combined with the recorded offsets), not the current transform.
            // The stand then matches the settled placement even while the console is moving.
            if (_parent != null && elevator != null && !_parent.disableObject)
            {
                desiredHullRotation = elevator.rotation * Quaternion.Euler(_parent.rotationOffset);
                desiredOrigin = elevator.position + (elevator.rotation * _parent.positionOffset);
            }

            // The anchor's position and forward are expressed in this object's local space.
            // Atan2(x, z) gives 0 for the root's forward and 90 for its right.
            Vector3 anchorInRoot = self.InverseTransformPoint(OperatorAnchor.position);
            Vector3 anchorForward = Quaternion.Inverse(self.rotation) * OperatorAnchor.forward;
            float rollYaw = Mathf.Atan2(anchorForward.x, anchorForward.z) * Mathf.Rad2Deg;

            // Probes the ship floor within 4 units of the anchor's target position.
            Vector3 anchorTarget = desiredOrigin + (desiredHullRotation * anchorInRoot);
            bool validFloor = TurretConsoleFurnitureRegistry.TryProbeShipFloor(
                anchorTarget,
                elevator,
                4f,
                transform,
                out Vector3 validFloorPoint);

            // Height of the anchor target above the probed floor along elevator up, or 0 when no
            // floor was found.
            float recordedFloorOffset = validFloor
                ? Vector3.Dot(anchorTarget - validFloorPoint, elevator.up)
                : 0f;

            // The anchor's local height minus its height above the floor. For example, a local
            // height of 0.9 with the anchor 1.2 above the floor passes -0.3.
            float targetFloorOffset = anchorInRoot.y - recordedFloorOffset;

            Vector3 anchorLocal;
            float rollTarget;
            TurretConsolePlacement.ProjectStand(
                anchorInRoot,
                rollYaw,
                validFloor,
                targetFloorOffset,
                out anchorLocal,
                out rollTarget);

            // The result is written as the stand's local pose with yaw only, so the stand stays
            // upright relative to this object.
            OperatorStand.localPosition = anchorLocal;
            OperatorStand.localRotation = Quaternion.Euler(0f, rollTarget, 0f);

            _standDirty = false;
        }

        private void RestoreCollidersAfterFiring()
        {
            // The common case returns at once when all three colliders are on, and a missing
            // collider counts as on.
            if (IsOn(_placementCollider) && IsOn(_selectionCollider) && IsOn(_triggerCollider))
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            // The colliders stay off while furniture is being pulled out or while the local player
            // is placing this console.
            if (round == null || round.suckingFurnitureOutOfShip || IsLocallyPlacing())
            {
                return;
            }

            Enable(_placementCollider);
            Enable(_selectionCollider);
            Enable(_triggerCollider);
        }

        /// <summary>
        /// True only when the local build mode is active and its placing object is this console's
        /// placeable.
        /// </summary>
        internal bool IsLocallyPlacing()
        {
            ShipBuildModeManager manager = ShipBuildModeManager.Instance;
            return manager != null
                && manager.InBuildMode
                && Placeable != null
                && ShipFurnitureUnlockable.GetPlacingObject(manager) == Placeable;
        }

        private static bool IsOn(Collider collider)
        {
            return collider == null || collider.enabled;
        }

        private static void Enable(Collider collider)
        {
            if (collider != null && !collider.enabled)
            {
                collider.enabled = true;
            }
        }

        /// <summary>
        /// The trigger's events are created when null, so the listeners always attach. A forced
        /// refresh then sets the hover state before the first Update.
        /// </summary>
        private void InitializeFocus()
        {
            EnsureFocusHandlers();

            InteractTrigger trigger = Trigger;
            if (trigger != null)
            {
                if (trigger.onInteractEarly == null)
                {
                    trigger.onInteractEarly = new InteractEvent();
                }

                if (trigger.onCancelAnimation == null)
                {
                    trigger.onCancelAnimation = new InteractEvent();
                }

                trigger.onInteractEarly.AddListener(_focusBeginHandler);
                trigger.onCancelAnimation.AddListener(_focusCancelHandler);
            }

            RefreshFocusTrigger(FocusNow, true);
        }

        /// <summary>
        /// Per-frame session logic. Idle clears any pending refusal. A lost player or an abort
        /// reason ends the session. Tips and quit come next. The operator claim is sent once, after
        /// which the machine ticks and aim input is read, and a pending refusal tip shows last.
        /// </summary>
        private void TickFocus()
        {
            float now = FocusNow;
            EnsureFocusSubscribed();
            RefreshFocusTrigger(now, false);

            if (_focusMachine.State == TurretConsoleFocusState.Idle)
            {
                _focusShotRefusalPending = false;
                return;
            }

            PlayerControllerB player = _focusPlayer;
            if (player == null)
            {
                ApplyFocusStep(_focusMachine.Abort(TurretConsoleExit.Cancelled, now), now);
                return;
            }

            bool typing = player.isTypingChat;
            bool chatHoldsInput = TurretConsoleFocusPolicy.ChatHoldsInput(typing, _focusTypedLastFrame);
            // Stored after use so the next frame compares against this frame's typing state.
            _focusTypedLastFrame = typing;

            StartOfRound round = StartOfRound.Instance;
            // A missing round counts as in ship phase. The last argument marks the session broken
            // when the trigger cancelled its animation or the player is no longer in this
            // trigger's special animation.
            TurretConsoleExit abort = TurretConsoleFocusPolicy.ResolveAbort(
                player.isPlayerDead,
                round != null && round.shipIsLeaving,
                round == null || round.inShipPhase,
                round != null && round.firingPlayersCutsceneRunning,
                _focusCancelled || !InFocusAnimation(player));
            if (abort != TurretConsoleExit.None)
            {
                ApplyFocusStep(_focusMachine.Abort(abort, now), now);
                return;
            }

            if (_focusTipsPending)
            {
                _focusTipsPending = false;
                ShowFocusControlTips();
            }

            if (TurretConsoleFocusPolicy.AcceptsQuitInput(_focusMachine.State, chatHoldsInput)
                && QuitPressed(now))
            {
                ApplyFocusStep(_focusMachine.Quit(now), now);
                return;
            }

            // The claim is sent at most once per session. Until ShouldSendClaim agrees, judged by
            // the time since focus began and the flat distance to the stand, the tick returns
            // early and no aim input is read.
            if (!_focusClaimSent)
            {
                bool sendClaim = TurretConsoleFocusPolicy.ShouldSendClaim(
                    false,
                    now - _focusMachine.FocusStartedAt,
                    DistanceToStand(player));
                if (!sendClaim)
                {
                    return;
                }

                _focusClaimSent = true;
                // The claim result is handed to the machine; a step that unfocuses ends the
                // session here.
                TurretConsoleStep claimStep = _focusMachine.ClaimSent(ShipTurretApi.TryClaimOperator(), now);
                if (claimStep.Unfocus)
                {
                    ApplyFocusStep(claimStep, now);
                    return;
                }
            }

            // The machine is told whether the turret has a View and whether the local claim is
            // active; the step it returns can end the session.
            ApplyFocusStep(_focusMachine.Tick(now, ShipTurretApi.View != null, ShipTurret.LocalClaimActive), now);
            if (_focusMachine.State == TurretConsoleFocusState.Idle)
            {
                return;
            }

            // Aim and fire are read only once the session has survived every check above in this
            // frame.
            TickAim(player, chatHoldsInput);

            if (_focusShotRefusalPending)
            {
                _focusShotRefusalPending = false;
                ShowFocusTip(TurretConsoleRules.ShotRefusalText(_focusShotRefusal));
            }
        }

        // Last in the frame, so nothing after it - an animation rig, an FOV pass - can
        // write the camera back over it. The player's body is hidden here rather than
        // in Update: the animator writes the shadow flags while it poses, and a write
        // made earlier in the frame lands on state the next pose rebuilds.
        private void LateTickFocus()
        {
            // Runs while a session is active, or afterwards while the return blend is still moving
            // the camera back.
            bool active = _focusMachine.State != TurretConsoleFocusState.Idle;
            if (!active && !_camBlend.Active)
            {
                return;
            }

            Transform cam = _camTransform;
            PlayerControllerB player = _camPlayer;
            Transform anchor = OperatorAnchor;
            // If the camera, player or anchor is gone, the blend ends and nothing more is written.
            if (cam == null || player == null || anchor == null)
            {
                EndCameraBlend();
                return;
            }

            Transform camParent = cam.parent;
            // The blend starts from the saved local pose re-expressed through the camera's current
            // parent, using the player's current cameraUp as pitch, so it starts from where the
            // player is looking now.
            Quaternion savedLocalRotation = Quaternion.Euler(player.cameraUp, _camSavedEulerY, _camSavedEulerZ);
            Vector3 from = camParent != null
                ? camParent.TransformPoint(_camSavedLocalPosition)
                : _camSavedLocalPosition;
            Quaternion fromRotation = camParent != null
                ? camParent.rotation * savedLocalRotation
                : savedLocalRotation;
            Vector3 goal = anchor.position;
            float dt = Time.deltaTime;

            // On the return leg, ShouldSnapReturn can end the blend at once, judged by whether the
            // player is dead and by the distance between the two poses; otherwise the blend
            // advances by this frame's time.
            TurretConsoleCameraAction action = !active
                && TurretConsoleFocusPolicy.ShouldSnapReturn(player.isPlayerDead, Vector3.Distance(from, goal))
                ? _camBlend.End()
                : _camBlend.Step(active, dt);

            if (action == TurretConsoleCameraAction.Blend)
            {
                HideLocalBody(player);
                // The blend weight runs from the saved pose at 0 to the anchor pose at 1; for
                // example, 0.5 puts the camera halfway along the line with half the rotation.
                float t = _camBlend.Weight;
                cam.SetPositionAndRotation(
                    Vector3.Lerp(from, goal, t),
                    Quaternion.Slerp(fromRotation, anchor.rotation, t));
            }
            else if (action == TurretConsoleCameraAction.Restore)
            {
                // A finished return puts the camera and body back and stops; no FOV step follows.
                RestoreCamera();
                return;
            }

            if (active && _camCamera != null)
            {
                // The FOV is stepped only while a session is active, starting from the camera's
                // FOV captured in BeginCameraFocus.
                _camFov = TurretConsoleFocusPolicy.StepFov(_camFov, dt);
                _camCamera.fieldOfView = _camFov;
            }
        }

        private void ShutdownFocus()
        {
            // Any session is aborted as Despawned, which leaves the machine Idle and runs the
            // local teardown.
            float now = FocusNow;
            ApplyFocusStep(_focusMachine.Abort(TurretConsoleExit.Despawned, now), now);

            InteractTrigger trigger = Trigger;
            if (trigger != null && trigger.isPlayingSpecialAnimation)
            {
                // A trigger still in its special animation is cleared locally so the next player
                // can use it.
                ResetTriggerAnimation(trigger);
            }

            // NaN means no stale-trigger timing is in progress.
            _focusStaleTriggerSince = float.NaN;
            // No restore of a partial blend on the way out of the world: the console may
            // already be destroyed and the player with it. The camera just stops here.
            EndCameraBlend();
            UnsubscribeFocus();
        }

        private void InitializePresentation()
        {
            // Guarded so the screen and LEDs are built once per instance; ShutdownPresentation
            // clears the flag.
            if (_presInitialised)
            {
                return;
            }

            _presInitialised = true;
            InitializeScreen();
            InitializeIndicators();
        }

        private void TickPresentation()
        {
            if (!_presInitialised)
            {
                return;
            }

            // One poll for both elements, one clock, one edge.
            float now = Time.realtimeSinceStartup;
            // One realtime clock decides a poll about every 0.1 s, and the screen and LEDs share
            // that flag. The shot animation runs every frame because it is time-based.
            bool poll = now >= _presNextPollAt;
            if (poll)
            {
                _presNextPollAt = now + TickInterval;
            }

            TickScreen(poll);
            TickIndicators(poll);
            TickShotAnimation();
        }

        private void ShutdownPresentation()
        {
            // Does nothing before initialisation, so OnDestroy on a console whose presentation
            // never started is harmless.
            if (!_presInitialised)
            {
                return;
            }

            _presInitialised = false;
            ShutdownIndicators();
            ShutdownScreen();
        }

        private static float FocusNow
        {
            // Unscaled time keeps focus timers and trigger throttles running when the time scale
            // changes.
            get
            {
                return Time.unscaledTime;
            }
        }

        /// <summary>The one seam the HUD reads: true while any operator window is live.</summary>
        internal static bool SuppressesQuickMenu()
        {
            // Scans every enabled console and stops at the first one whose machine reports
            // suppression.
            float now = FocusNow;
            for (int i = 0; i < Enabled.Count; i++)
            {
                TurretConsole candidate = Enabled[i];
                if (candidate != null && candidate._focusMachine.SuppressQuickMenu(now))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Closes the frame a console that was driving the flag has gone. The owner stays a reference
        /// in a static until this runs, so a despawn that never reached that console's own exit path
        /// cannot pin the flag true and lose the pause button.
        /// </summary>
        internal static void EndFocusSignalIfConsoleGone()
        {
            // With no focus set there is nothing to close. A live owner that still signals focus
            // keeps the flag; a destroyed owner compares equal to null and counts as gone.
            if (!TurretFocusSignal.IsFocused)
            {
                return;
            }

            TurretConsole owner = _focusSignalOwner;
            if (owner != null && TurretConsoleFocusPolicy.SignalsFocus(owner._focusMachine.State))
            {
                return;
            }

            _focusSignalOwner = null;
            TurretFocusSignal.Reset();
        }

        private void EnsureFocusHandlers()
        {
            // The begin handler doubles as the marker that all three delegates exist.
            if (_focusBeginHandler != null)
            {
                return;
            }

            _focusBeginHandler = OnFocusInteractEarly;
            _focusCancelHandler = OnFocusCancelAnimation;
            _focusShotHandler = OnFocusShotResolved;
        }

        private void EnsureFocusSubscribed()
        {
            // Called every TickFocus, so a console that ShutdownFocus unsubscribed picks the event
            // up again on its first Update after re-enable.
            if (_focusSubscribed)
            {
                return;
            }

            EnsureFocusHandlers();
            ShipTurretApi.ShotResolved += _focusShotHandler;
            _focusSubscribed = true;
        }

        private void UnsubscribeFocus()
        {
            if (!_focusSubscribed)
            {
                return;
            }

            ShipTurretApi.ShotResolved -= _focusShotHandler;
            _focusSubscribed = false;
        }

        /// <summary>
        /// The trigger's player argument is ignored; the session always belongs to the local
        /// player, and that player must have a gameplay camera. The machine must accept the begin
        /// before any state changes.
        /// </summary>
        private void OnFocusInteractEarly(PlayerControllerB ignored)
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB local = networkManager != null ? networkManager.localPlayerController : null;
            if (local == null || local.gameplayCamera == null)
            {
                return;
            }

            float now = FocusNow;
            if (!_focusMachine.TryBeginFocus(now))
            {
                return;
            }

            _focusPlayer = local;
            // This console becomes the signal owner, and the signal is set from the machine's new
            // state.
            _focusSignalOwner = this;
            TurretFocusSignal.Set(TurretConsoleFocusPolicy.SignalsFocus(_focusMachine.State));
            _focusClaimSent = false;
            _focusCancelled = false;
            _focusShotRefusalPending = false;
            _focusTipsPending = true;
            // Seeded with the current typing state, so the first ChatHoldsInput call compares
            // against a real previous frame.
            _focusTypedLastFrame = local.isTypingChat;
            // The player's own flag is saved before look input is disabled, so the exit restores
            // it rather than forcing it back on.
            _focusSavedDisableLook = local.disableLookInput;
            local.disableLookInput = true;
            _focusLookLocked = true;
            BeginCameraFocus(local);
            // A forced refresh updates the trigger's interactable and in-use state this frame
            // instead of waiting out the throttle.
            RefreshFocusTrigger(now, true);
        }

        private void OnFocusCancelAnimation(PlayerControllerB ignored)
        {
            // Only flags the cancel; the next TickFocus turns it into an abort through
            // ResolveAbort.
            if (_focusMachine.State == TurretConsoleFocusState.Idle)
            {
                return;
            }

            _focusCancelled = true;
        }

        private void OnFocusShotResolved(ShotResult result)
        {
            // Accepted shots need no tip here; the presentation handler animates them.
            if (result.Accepted)
            {
                return;
            }

            // A refusal that arrives while Idle is dropped on the next tick, because TickFocus
            // clears the pending flag in that state.
            _focusShotRefusal = result.Reason;
            _focusShotRefusalPending = true;
        }

        /// <summary>
        /// Applies a machine step in a fixed order. On unfocus, drop ownership and refresh the
        /// signal. If operating started, seed the aim. If asked, release the operator. Then, only
        /// on unfocus, tear down the local session, log the exit and maybe show the block tip.
        /// </summary>
        private void ApplyFocusStep(TurretConsoleStep step, float now)
        {
            if (step.Unfocus)
            {
                if (ReferenceEquals(_focusSignalOwner, this))
                {
                    _focusSignalOwner = null;
                }

                TurretFocusSignal.Set(TurretConsoleFocusPolicy.SignalsFocus(_focusMachine.State));
            }

            if (step.StartedOperating)
            {
                SeedAimFromTurret();
            }

            if (step.CallRelease)
            {
                ShipTurretApi.ReleaseOperator();
            }

            if (!step.Unfocus)
            {
                return;
            }

            UnfocusLocal(step.Exit, now);
            ModuleLog.ShipSystems.LogInfo($"{FocusLogPrefix}Left the console: {step.Exit}.");

            // The tip text comes from the block as it stands at the moment of exit.
            if (TurretConsoleFocusPolicy.ShowsRefusalTip(step.Exit))
            {
                ShowFocusTip(TurretConsoleRules.RefusalText(CurrentFocusBlock()));
            }
        }

        /// <summary>
        /// Clears every session field before touching the player, so a re-entrant begin sees a
        /// clean session.
        /// </summary>
        private void UnfocusLocal(TurretConsoleExit exit, float now)
        {
            PlayerControllerB player = _focusPlayer;
            _focusPlayer = null;
            _focusClaimSent = false;
            _focusCancelled = false;
            _focusShotRefusalPending = false;
            _focusTipsPending = false;

            if (player != null)
            {
                // On a despawn the trigger's animation is only stopped while the net object
                // is still spawned; stopping it is a network call.
                bool networkLive = exit != TurretConsoleExit.Despawned
                    || (NetObject != null && NetObject.IsSpawned);

                InteractTrigger trigger = Trigger;
                // The animation is stopped only when the trigger is locked to this same player.
                if (networkLive && trigger != null
                    && trigger.lockedPlayer != null
                    && trigger.lockedPlayer == player.transform)
                {
                    trigger.StopSpecialAnimation();
                }

                if (_focusLookLocked)
                {
                    player.disableLookInput = _focusSavedDisableLook;
                }

                RestoreControlTips(player);
            }

            // A camera still blending resumes from its authored spot next LateUpdate
            // (the machine is idle again by then, so it reads as the return leg).

            _focusLookLocked = false;
            // A forced refresh makes the trigger usable again right away.
            RefreshFocusTrigger(now, true);
        }

        private void BeginCameraFocus(PlayerControllerB player)
        {
            // Caller must pass a player whose gameplayCamera is set; OnFocusInteractEarly checks
            // this before calling.
            Camera cam = player.gameplayCamera;
            Transform camTransform = cam.transform;

            // A new focus while blending (e.g. path changed mid-return) keeps blending
            // from the camera's CURRENT spot; only a full restore resets to "captured".
            if (_camBlend.Active && _camTransform != camTransform)
            {
                // A blend on a different camera is ended first, which also restores that camera if
                // a restore is due.
                EndCameraBlend();
            }

            if (!_camBlend.Active)
            {
                // The pose is saved only when no blend is running, so a new session during a
                // return keeps the pose from before the first session.
                _camSavedLocalPosition = camTransform.localPosition;
                Vector3 euler = camTransform.localEulerAngles;
                _camSavedEulerY = euler.y;
                _camSavedEulerZ = euler.z;
            }

            _camPlayer = player;
            _camCamera = cam;
            _camTransform = camTransform;
            // The FOV is captured fresh on every begin and LateTickFocus steps it from there.
            _camFov = cam.fieldOfView;
        }

        private void EndCameraBlend()
        {
            // End reports whether the camera must be put back; when it need not be, only the
            // references are cleared.
            if (_camBlend.End() == TurretConsoleCameraAction.Restore)
            {
                RestoreCamera();
                return;
            }

            ClearCameraReferences();
        }

        private void RestoreCamera()
        {
            // The body is restored first, while the player reference is still held.
            RestoreLocalBody();

            Transform cam = _camTransform;
            if (cam != null)
            {
                // The pitch comes from the player's live cameraUp, or 0 if the player is gone, so
                // the restored look matches the player's current vertical look.
                float savedCameraUp = _camPlayer != null ? _camPlayer.cameraUp : 0f;
                cam.localPosition = _camSavedLocalPosition;
                cam.localRotation = Quaternion.Euler(savedCameraUp, _camSavedEulerY, _camSavedEulerZ);
            }

            ClearCameraReferences();
        }

        private void ClearCameraReferences()
        {
            // A return is still blending for a few frames after the last session ends,
            // and it still needs the player to put back when it lands.
            if (_camBlend.Active)
            {
                // Keeps the references while the blend reports active, so the return can still
                // restore body and pose.
                return;
            }

            RestoreLocalBody();
            _camPlayer = null;
            _camCamera = null;
            _camTransform = null;
        }

        private void HideLocalBody(PlayerControllerB player)
        {
            // The same camera can be handed to a different player between frames; never
            // carry one player's saved flags onto another's.
            if (_bodyMask.Hidden && _bodyPlayer != player)
            {
                // The new player is hidden only after the previous player's flags have been
                // written back.
                RestoreLocalBody();
            }

            _bodyPlayer = player;
            // Runs on every blended frame; the mask receives the current state and returns the
            // hidden one to write.
            TurretConsoleBodyState current = ReadBodyState(player);
            TurretConsoleBodyState hidden = _bodyMask.Hide(current);
            WriteBodyState(player, hidden);
        }

        private void RestoreLocalBody()
        {
            PlayerControllerB player = _bodyPlayer;
            // The reference is cleared first, so every path below leaves no body player recorded.
            _bodyPlayer = null;
            if (!_bodyMask.Hidden)
            {
                return;
            }

            if (player == null)
            {
                // The player object is gone; the saved flags die with it.
                _bodyMask.Restore(default(TurretConsoleBodyState), false);
                return;
            }

            // Only a LIVE local model keeps the authored head shadow.
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            // Counted as live only when it is the local player, controlled and not dead; the mask
            // uses this to choose what to write back.
            bool live = networkManager != null
                && networkManager.localPlayerController == player
                && player.isPlayerControlled
                && !player.isPlayerDead;
            TurretConsoleBodyState current = ReadBodyState(player);
            TurretConsoleBodyState written = _bodyMask.Restore(current, live);
            WriteBodyState(player, written);
        }

        /// <summary>
        /// A missing renderer reads as ShadowsOnly and missing arms as disabled. The shadow modes
        /// are stored as ints in the state.
        /// </summary>
        private static TurretConsoleBodyState ReadBodyState(PlayerControllerB player)
        {
            return new TurretConsoleBodyState
            {
                ArmsEnabled = player.thisPlayerModelArms != null && player.thisPlayerModelArms.enabled,
                BodyShadow = player.thisPlayerModel != null
                    ? (int)player.thisPlayerModel.shadowCastingMode
                    : (int)ShadowCastingMode.ShadowsOnly,
                Lod1Shadow = player.thisPlayerModelLOD1 != null
                    ? (int)player.thisPlayerModelLOD1.shadowCastingMode
                    : (int)ShadowCastingMode.ShadowsOnly,
                Lod2Shadow = player.thisPlayerModelLOD2 != null
                    ? (int)player.thisPlayerModelLOD2.shadowCastingMode
                    : (int)ShadowCastingMode.ShadowsOnly
            };
        }

        /// <summary>
        /// Writes only to the parts that exist; missing renderers are skipped.
        /// </summary>
        private static void WriteBodyState(PlayerControllerB player, TurretConsoleBodyState state)
        {
            if (player.thisPlayerModelArms != null)
            {
                player.thisPlayerModelArms.enabled = state.ArmsEnabled;
            }

            if (player.thisPlayerModel != null)
            {
                player.thisPlayerModel.shadowCastingMode = (ShadowCastingMode)state.BodyShadow;
            }

            if (player.thisPlayerModelLOD1 != null)
            {
                player.thisPlayerModelLOD1.shadowCastingMode = (ShadowCastingMode)state.Lod1Shadow;
            }

            if (player.thisPlayerModelLOD2 != null)
            {
                player.thisPlayerModelLOD2.shadowCastingMode = (ShadowCastingMode)state.Lod2Shadow;
            }
        }

        private bool InFocusAnimation(PlayerControllerB player)
        {
            InteractTrigger trigger = Trigger;
            // True only while the player is in a special animation with this console's own
            // trigger.
            return trigger != null
                && player.inSpecialInteractAnimation
                && player.currentTriggerInAnimationWith == trigger;
        }

        /// <summary>
        /// Horizontal distance in the stand's plane: the part of the offset along the stand's up is
        /// removed. For example, an offset of (3, 2, 4) with up (0, 1, 0) becomes (3, 0, 4), giving
        /// 5. Returns MaxValue when there is no stand.
        /// </summary>
        private float DistanceToStand(PlayerControllerB player)
        {
            Transform stand = OperatorStand;
            if (stand == null)
            {
                return float.MaxValue;
            }

            Vector3 delta = player.transform.position - stand.position;
            Vector3 up = stand.up;
            delta -= up * Vector3.Dot(delta, up);
            return delta.magnitude;
        }

        private bool QuitPressed(float now)
        {
            ResolveFocusInput();

            // OpenMenu is Tab on every device and the game's own close key in its menus;
            // it must always win, including while a menu hold is counting.
            if (_focusOpenMenuAction != null && _focusOpenMenuAction.WasPressedThisFrame())
            {
                return true;
            }

            // Interact quits only when the machine allows it at this time; the OpenMenu check
            // above needs no such permission.
            return _focusInteractAction != null
                && _focusInteractAction.WasPressedThisFrame()
                && _focusMachine.InteractShouldQuit(now);
        }

        private static void ResolveFocusInput()
        {
            // Resolved once for all consoles. While InputSystem.actions is null the lookup is
            // retried on each call.
            if (_focusInputResolved)
            {
                return;
            }

            InputActionAsset actions = InputSystem.actions;
            if (actions == null)
            {
                return;
            }

            // FindAction with throwIfNotFound false gives null for a missing action. The resolved
            // flag is still set, so a missing action stays null from then on.
            _focusOpenMenuAction = actions.FindAction("OpenMenu", false);
            _focusInteractAction = actions.FindAction("Interact", false);
            _focusActivateItemAction = actions.FindAction("ActivateItem", false);
            _focusInputResolved = true;
        }

        /// <summary>
        /// Throttled to once per 0.1 s unless forced. It resets a trigger that looks stale, sets
        /// interactable state, tips and icons from the focus state and block, and marks the
        /// placeable in use.
        /// </summary>
        private void RefreshFocusTrigger(float now, bool force)
        {
            InteractTrigger trigger = Trigger;
            if (trigger == null)
            {
                return;
            }

            if (!force && now < _focusNextTriggerRefreshAt)
            {
                return;
            }

            _focusNextTriggerRefreshAt = now + TriggerRefreshInterval;

            // An OperatorClientId of ulong.MaxValue means no client holds the turret; any other
            // value counts as occupied.
            bool occupied = ShipTurretApi.OperatorClientId != ulong.MaxValue;
            TurretConsoleFocusState focusState = _focusMachine.State;
            bool triggerBusy = trigger.isPlayingSpecialAnimation;
            bool triggerStale = triggerBusy && AnyPlayerHoldsTrigger(trigger);

            // _focusStaleTriggerSince records when the trigger began to look stale (NaN when not
            // timing); the policy decides from it when the trigger is reset.
            if (TurretConsoleFocusPolicy.ShouldClearStaleTrigger(
                TurretConsoleFocusPolicy.TriggerLooksStale(focusState, triggerBusy, triggerStale, occupied),
                now,
                ref _focusStaleTriggerSince))
            {
                ResetTriggerAnimation(trigger);
                ModuleLog.ShipSystems.LogInfo("[ShipSystems.TurretConsole] Reset the console trigger: nobody was using it.");
            }

            TurretConsoleBlock block = CurrentFocusBlock();
            StartOfRound round = StartOfRound.Instance;
            trigger.interactable = TurretConsoleFocusPolicy.TriggerInteractable(focusState, block);
            trigger.hoverTip = TurretConsoleInteractKey.OperateHint(
                round != null && round.localPlayerUsingController);
            trigger.disabledHoverTip = TurretConsoleFocusPolicy.DisabledHoverTip(focusState, block);

            // With the hover hidden the disabled icon is cleared. Otherwise both icons are filled
            // from the player's grab icon when either is missing.
            if (TurretConsoleFocusPolicy.TriggerHoverHidden(focusState))
            {
                trigger.disabledHoverIcon = null;
            }
            else if (trigger.hoverIcon == null || trigger.disabledHoverIcon == null)
            {
                ApplyFocusIcons(trigger);
            }

            PlaceableShipObject placeable = Placeable;
            if (placeable != null)
            {
                // In use while this console has a session, while any client operates the turret,
                // or while the trigger animates, so the console cannot be picked up in those
                // states.
                placeable.inUse = focusState != TurretConsoleFocusState.Idle || occupied || trigger.isPlayingSpecialAnimation;
            }
        }

        private static bool AnyPlayerHoldsTrigger(InteractTrigger trigger)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
            {
                // Without a player list the answer is true.
                return true;
            }

            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB local = networkManager != null ? networkManager.localPlayerController : null;
            PlayerControllerB[] players = round.allPlayerScripts;
            foreach (PlayerControllerB player in players)
            {
                if (player == null)
                {
                    continue;
                }

                // Each non-null player's flags go to the policy, and the first player it accepts
                // ends the scan with true.
                if (TurretConsoleFocusPolicy.PlayerHoldsTrigger(
                    player == local,
                    player.currentTriggerInAnimationWith == trigger,
                    player.inSpecialInteractAnimation,
                    player.isPlayerControlled,
                    player.isPlayerDead))
                {
                    return true;
                }
            }

            return false;
        }

        private static void ResetTriggerAnimation(InteractTrigger trigger)
        {
            // Clears the trigger's busy state locally, then releases every player whose current
            // trigger is this one by their index in allPlayerScripts.
            trigger.isPlayingSpecialAnimation = false;
            trigger.playerUsingId = -1;

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.currentTriggerInAnimationWith == trigger)
                {
                    trigger.SetInteractTriggerNotInAnimation(i);
                }
            }
        }

        private static TurretConsoleBlock CurrentFocusBlock()
        {
            ShipSystemsController systems = ShipSystemsController.Instance;
            StartOfRound round = StartOfRound.Instance;
            ulong operatorClientId = ShipTurretApi.OperatorClientId;
            // The semantic block weighs unlock, spawn, ship power, the emergency protocol, ship
            // phase (true without a round) and whether another client operates. EffectiveBlock
            // then folds in IsAvailable.
            TurretConsoleBlock semantic = TurretConsoleRules.ResolveBlock(
                ShipTurretApi.IsUnlocked,
                ShipTurret.IsSpawned,
                ShipSystemsApi.IsShipPowerOnline(),
                systems != null && systems.EmergencyProtocolActive,
                round == null || round.inShipPhase,
                operatorClientId != ulong.MaxValue && !ShipTurretApi.LocalIsOperator);

            return TurretConsoleFocusPolicy.EffectiveBlock(semantic, ShipTurretApi.IsAvailable);
        }

        private static void ApplyFocusIcons(InteractTrigger trigger)
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB player = networkManager != null ? networkManager.localPlayerController : null;
            // Falls back to the round's local player when the network manager has none.
            if (player == null && StartOfRound.Instance != null)
            {
                player = StartOfRound.Instance.localPlayerController;
            }

            if (player == null || player.grabItemIcon == null)
            {
                return;
            }

            // The same grab icon serves both the enabled and the disabled hover.
            trigger.hoverIcon = player.grabItemIcon;
            trigger.disabledHoverIcon = player.grabItemIcon;
        }

        private static void ShowFocusTip(string body)
        {
            HUDManager hud = HUDManager.Instance;
            // Empty tip text is skipped, so the rules can return null or "" for nothing to show.
            if (hud != null && !string.IsNullOrEmpty(body))
            {
                hud.DisplayTip(FocusTipHeader, body, false, false, "LC_Tip1");
            }
        }

        private static void ShowFocusControlTips()
        {
            HUDManager hud = HUDManager.Instance;
            StartOfRound round = StartOfRound.Instance;
            if (hud == null)
            {
                return;
            }

            // The tips are cleared before the session's list is set; the controller list has no
            // gun-switch line.
            hud.ClearControlTips();
            bool controller = round != null && round.localPlayerUsingController;
            hud.ChangeControlTipMultiple(controller ? FocusControllerTips : FocusKeyboardTips, false, null);
        }

        private static void RestoreControlTips(PlayerControllerB player)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return;
            }

            GrabbableObject held = player.currentlyHeldObjectServer;
            // Gives the held item back its own tips, or clears them when nothing is held.
            if (player.isHoldingObject && held != null)
            {
                held.SetControlTipsForItem();
            }
            else
            {
                hud.ClearControlTips();
            }
        }

        /// <summary>
        /// Per-instance helpers: the focus state machine, the camera blend weight and the body flag
        /// save/restore.
        /// </summary>
        private readonly TurretConsoleFocusMachine _focusMachine = new TurretConsoleFocusMachine();
        private readonly TurretConsoleCameraBlend _camBlend = new TurretConsoleCameraBlend();
        private readonly TurretConsoleBodyMask _bodyMask = new TurretConsoleBodyMask();
        /// <summary>
        /// NaN means no stale-trigger timer is running.
        /// </summary>
        private float _focusStaleTriggerSince = float.NaN;

        private static readonly string[] FocusKeyboardTips =
        {
            "Fire turret : [RMB]",
            "Switch gun : [LEFT/RIGHT]",
            "Quit turret : [TAB]"
        };

        private static readonly string[] FocusControllerTips =
        {
            "Fire turret : [RMB]",
            "Quit turret : [Start]"
        };

        /// <summary>
        /// Index 0 is ready, 1 cooldown and 2 fault, matching the bit positions TickIndicators
        /// reads from TurretConsoleLeds.Bits.
        /// </summary>
        private const int LedCount = 3;

        // Only read when a mesh authored the property as black (see ReadAuthoredEmission).
        private static readonly Color LedReadyFallback = new Color(0.10f, 0.80f, 0.12f, 1f);
        private static readonly Color LedCooldownFallback = new Color(0.85f, 0.38f, 0.04f, 1f);
        private static readonly Color LedFaultFallback = new Color(0.90f, 0.06f, 0.03f, 1f);
        /// <summary>
        /// Shader property id used both to read the authored LED emission and to write per-LED
        /// overrides.
        /// </summary>
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

        /// <summary>
        /// Property names dumped by AppendDebugSection; a name the material lacks is skipped.
        /// </summary>
        private static readonly string[] DebugFloatProperties =
        {
            "_SurfaceType",
            "_BlendMode",
            "_SrcBlend",
            "_DstBlend",
            "_AlphaSrcBlend",
            "_AlphaDstBlend",
            "_ZWrite",
            "_TransparentZWrite",
            "_CullMode",
            "_TransparentCullMode",
            "_DoubleSidedEnable",
            "_AlphaCutoffEnable",
            "_EnableFogOnTransparent",
            "_TransparentSortPriority",
            "_ZTestTransparent",
            "_ZTestDepthEqualForOpaque",
            "_EmissiveExposureWeight"
        };

        private static readonly string[] DebugColorProperties =
        {
            "_UnlitColor",
            "_Color",
            "_EmissiveColor"
        };

        /// <summary>
        /// Per-LED renderer, property block and "on" colour, all indexed as in LedCount.
        /// </summary>
        private readonly Renderer[] _indRenderers = new Renderer[LedCount];
        private readonly MaterialPropertyBlock[] _indBlocks = new MaterialPropertyBlock[LedCount];
        private readonly Color[] _indOnColors = new Color[LedCount];
        /// <summary>
        /// -1 means nothing has been written yet, so the first poll writes all three LEDs.
        /// </summary>
        private int _indBits = -1;
        /// <summary>
        /// Negative infinity makes the elapsed time infinite, so no shot animation plays until a
        /// shot is accepted.
        /// </summary>
        private float _indShotAt = float.NegativeInfinity;

        private Action<ShotResult> _indShotHandler;
        private bool _indSubscribed;
        /// <summary>
        /// Rest poses captured at init; ApplyShotPose offsets from them, so the animation never
        /// drifts.
        /// </summary>
        private Vector3 _indFireRestPosition;
        private Vector3 _indFirePressAxis;
        private Quaternion _indGripLeftRest;
        private Quaternion _indGripRightRest;
        private bool _indAnimating;

        /// <summary>
        /// Maps the LEDs to slots, reads their on colours, and creates a property block only for
        /// LEDs that exist. It then captures the button and grip rest poses and subscribes once to
        /// shot results.
        /// </summary>
        private void InitializeIndicators()
        {
            _indRenderers[0] = LedReady;
            _indRenderers[1] = LedCooldown;
            _indRenderers[2] = LedFault;
            _indOnColors[0] = ReadAuthoredEmission(LedReady, LedReadyFallback);
            _indOnColors[1] = ReadAuthoredEmission(LedCooldown, LedCooldownFallback);
            _indOnColors[2] = ReadAuthoredEmission(LedFault, LedFaultFallback);

            for (int i = 0; i < LedCount; i++)
            {
                _indBlocks[i] = _indRenderers[i] != null ? new MaterialPropertyBlock() : null;
            }

            _indBits = -1;
            if (FireButton != null)
            {
                _indFireRestPosition = FireButton.localPosition;

                Transform parent = FireButton.parent;
                // The press axis is the button's local down in parent space, divided by the
                // parent's vertical world scale so a depth in metres moves the button that far in
                // the world. For example, a parent scale of 0.5 and depth 0.004 give a local move
                // of 0.008. A scale below 1e-6 falls back to 1.
                float parentScale = parent != null ? Mathf.Abs(parent.lossyScale.y) : 1f;
                if (parentScale < 1e-6f)
                {
                    parentScale = 1f;
                }

                _indFirePressAxis = (FireButton.localRotation * Vector3.down) / parentScale;
            }

            if (GripLeft != null)
            {
                _indGripLeftRest = GripLeft.localRotation;
            }

            if (GripRight != null)
            {
                _indGripRightRest = GripRight.localRotation;
            }

            _indAnimating = false;
            _indShotAt = float.NegativeInfinity;
            // The handler is created once and reused, so removing it in ShutdownIndicators matches
            // the added instance.
            if (_indShotHandler == null)
            {
                _indShotHandler = OnShotResolvedPresentation;
            }

            if (!_indSubscribed)
            {
                ShipTurretApi.ShotResolved += _indShotHandler;
                _indSubscribed = true;
            }
        }

        /// <summary>
        /// Uses the material's authored emission unless that is nearly black. For example, (0.002,
        /// 0.003, 0.001) sums to 0.006, below 0.01, so the fallback is used. A missing LED or
        /// property also gives the fallback.
        /// </summary>
        private static Color ReadAuthoredEmission(Renderer led, Color fallback)
        {
            if (led == null)
            {
                return fallback;
            }

            Material material = led.sharedMaterial;
            if (material == null || !material.HasProperty(EmissiveColorId))
            {
                return fallback;
            }

            Color authored = material.GetColor(EmissiveColorId);
            return (authored.r + authored.g + authored.b) < 0.01f ? fallback : authored;
        }

        private void OnShotResolvedPresentation(ShotResult result)
        {
            if (result.Accepted)
            {
                // Scaled game time stamps the shot; TickShotAnimation measures elapsed time on the
                // same clock.
                _indShotAt = Time.time;
            }
        }

        /// <summary>
        /// Runs only on poll frames. Only LEDs whose bit changed are rewritten, and the first write
        /// after init covers all three.
        /// </summary>
        private void TickIndicators(bool poll)
        {
            if (!poll)
            {
                return;
            }

            TurretConsoleLeds decoded = TurretConsoleRules.ResolveLeds(
                ShipTurretApi.IsUnlocked,
                ShipTurretApi.IsAvailable,
                ShipTurretApi.CooldownRemaining);
            int bits = decoded.Bits;
            if (bits == _indBits)
            {
                return;
            }

            // For example, old bits 0b001 and new 0b100 give changed 0b101, so LED 0 turns off and
            // LED 2 turns on while LED 1 is left alone.
            int changed = _indBits < 0 ? 0b111 : bits ^ _indBits;
            _indBits = bits;
            for (int i = 0; i < LedCount; i++)
            {
                if ((changed & (1 << i)) != 0)
                {
                    WriteLed(i, (bits & (1 << i)) != 0);
                }
            }
        }

        /// <summary>
        /// Writes the emission through a property block, so the shared material is never changed.
        /// Off means black.
        /// </summary>
        private void WriteLed(int index, bool on)
        {
            Renderer led = _indRenderers[index];
            MaterialPropertyBlock block = _indBlocks[index];
            if (led == null || block == null)
            {
                return;
            }

            block.SetColor(EmissiveColorId, on ? _indOnColors[index] : Color.black);
            led.SetPropertyBlock(block);
        }

        private void TickShotAnimation()
        {
            // Runs every frame. The rules turn time since the last accepted shot into button depth
            // and grip angle, and once both reach zero the rest pose is written one final time.
            float elapsed = Time.time - _indShotAt;
            float depthMetres = TurretConsoleRules.FireButtonDepth(elapsed);
            float recoilDegrees = TurretConsoleRules.GripRecoil(elapsed);

            if (depthMetres > 0f || recoilDegrees > 0f)
            {
                _indAnimating = true;
                ApplyShotPose(depthMetres, recoilDegrees);
            }
            else if (_indAnimating)
            {
                _indAnimating = false;
                ApplyShotPose(0f, 0f);
            }
        }

        /// <summary>
        /// Recoil turns both grips about their local X axis after the rest rotation; the button
        /// moves along its press axis.
        /// </summary>
        private void ApplyShotPose(float depthMetres, float recoilDegrees)
        {
            if (FireButton != null)
            {
                FireButton.localPosition = _indFireRestPosition + (_indFirePressAxis * depthMetres);
            }

            Quaternion recoil = Quaternion.Euler(recoilDegrees, 0f, 0f);
            if (GripLeft != null)
            {
                GripLeft.localRotation = _indGripLeftRest * recoil;
            }

            if (GripRight != null)
            {
                GripRight.localRotation = _indGripRightRest * recoil;
            }
        }

        private void ShutdownIndicators()
        {
            // Unsubscribes and puts any animating parts back at rest; the handler stays cached for
            // a later InitializeIndicators.
            if (_indSubscribed && _indShotHandler != null)
            {
                ShipTurretApi.ShotResolved -= _indShotHandler;
            }

            _indSubscribed = false;
            if (_indAnimating)
            {
                _indAnimating = false;
                ApplyShotPose(0f, 0f);
            }
        }

        /// <summary>
        /// Adapter that lets TurretConsoleScreenBinding drive one material through
        /// ITurretConsoleScreenMaterial. The texture, scale and offset it carries are used only by
        /// SetTextureMap.
        /// </summary>
        private readonly struct ScreenMaterialOps : ITurretConsoleScreenMaterial
        {
            private readonly Material _material;
            private readonly Texture _texture;
            private readonly Vector2 _scale;
            private readonly Vector2 _offset;

            internal ScreenMaterialOps(Material material, Texture texture, Vector2 scale, Vector2 offset)
            {
                _material = material;
                _texture = texture;
                _scale = scale;
                _offset = offset;
            }

            public bool HasProperty(string property)
            {
                return _material.HasProperty(property);
            }

            public void SetColor(string property, float r, float g, float b)
            {
                // Alpha is fixed at 1, so every colour set through the binding is opaque.
                _material.SetColor(property, new Color(r, g, b, 1f));
            }

            public void SetFloat(string property, float value)
            {
                _material.SetFloat(property, value);
            }

            public void SetKeyword(string keyword, bool enabled)
            {
                if (enabled)
                {
                    _material.EnableKeyword(keyword);
                }
                else
                {
                    _material.DisableKeyword(keyword);
                }
            }

            public void SetTextureMap(string property)
            {
                _material.SetTexture(property, _texture);
                _material.SetTextureScale(property, _scale);
                _material.SetTextureOffset(property, _offset);
            }

            public void SetShaderPassEnabled(string lightMode, bool enabled)
            {
                _material.SetShaderPassEnabled(lightMode, enabled);
            }

            public void Validate()
            {
                ValidateMaterial(_material, _material.name);
            }
        }

        /// <summary>
        /// Adapter that lets the binding set shadow, motion-vector and probe settings on one
        /// renderer.
        /// </summary>
        private readonly struct ScreenRendererOps : ITurretConsoleScreenRenderer
        {
            private readonly Renderer _renderer;

            internal ScreenRendererOps(Renderer renderer)
            {
                _renderer = renderer;
            }

            public void SetShadows(bool cast, bool receive)
            {
                _renderer.shadowCastingMode = cast ? ShadowCastingMode.On : ShadowCastingMode.Off;
                _renderer.receiveShadows = receive;
            }

            public void SetPerObjectMotion(bool perObject)
            {
                _renderer.motionVectorGenerationMode = perObject
                    ? MotionVectorGenerationMode.Object
                    : MotionVectorGenerationMode.Camera;
            }

            public void SetProbes(bool light, bool reflection)
            {
                _renderer.lightProbeUsage = light
                    ? LightProbeUsage.BlendProbes
                    : LightProbeUsage.Off;
                _renderer.reflectionProbeUsage = reflection
                    ? ReflectionProbeUsage.BlendProbes
                    : ReflectionProbeUsage.Off;
            }
        }

        /// <summary>
        /// None before init and after shutdown, Card while the flat background is bound, and View
        /// while the turret's render texture is bound.
        /// </summary>
        private enum ScreenShow : byte
        {
            None,
            Card,
            View
        }

        /// <summary>
        /// Vertical fill scale from the last BindScreenTexture; BindScanlines uses it to size the
        /// scanline tiling.
        /// </summary>
        private float _fillScaleY = 1f;
        /// <summary>
        /// The tape label pool and per-label caches of the degrees written and the shown state, so
        /// labels are rewritten only on change.
        /// </summary>
        private readonly TMP_Text[] _scrTapeLabels = new TMP_Text[TurretConsoleSightLayout.MaxTapeLabels];
        private readonly int[] _scrTapeLabelDegrees = new int[TurretConsoleSightLayout.MaxTapeLabels];
        private readonly bool[] _scrTapeLabelShown = new bool[TurretConsoleSightLayout.MaxTapeLabels];
        private readonly float[] _scrTickX = new float[TurretConsoleSightLayout.MaxTapeTicks];
        private readonly bool[] _scrTickMajor = new bool[TurretConsoleSightLayout.MaxTapeTicks];
        private readonly int[] _scrTickDegrees = new int[TurretConsoleSightLayout.MaxTapeTicks];
        /// <summary>
        /// Four vertices per tick quad at full capacity; UpdateTape zeroes the quads it does not
        /// use.
        /// </summary>
        private readonly Vector3[] _scrTickVertices = new Vector3[TurretConsoleSightLayout.MaxTapeTicks * 4];
        private readonly TurretConsoleSightRect[] _scrPointerRects = new TurretConsoleSightRect[TurretConsoleSightLayout.PointerStrokeCount];
        private readonly Vector3[] _scrPointerVertices = new Vector3[TurretConsoleSightLayout.PointerStrokeCount * 4];

        /// <summary>
        /// Reused character buffers, so screen text is written without building strings each
        /// update.
        /// </summary>
        private readonly char[] _scrSlotBuffer = new char[TurretConsoleScreenText.SlotBufferLength];
        private readonly char[] _scrLabelBuffer = new char[TurretConsoleScreenText.LabelBufferLength];
        private readonly char[] _scrCaptionBuffer = new char[TurretConsoleScreenText.CaptionBufferLength];
        /// <summary>
        /// Change keys for the screen text and meshes. The sentinel values force the first update
        /// to write.
        /// </summary>
        private int _scrSlotKey = int.MinValue;
        private int _scrYawKey = int.MinValue;
        private int _scrTagSide = -1;
        private int _scrPitchKey = int.MinValue;
        private int _scrCursorKey = -1;

        /// <summary>
        /// Every live non-prefab console, used by the debug commands and the HUD checks.
        /// </summary>
        internal static readonly List<TurretConsole> Enabled = new List<TurretConsole>(2);
        internal const string SightLayerName = "TurretConsole_SightLayer";
        private static Texture2D _scrCardBackground;
        /// <summary>
        /// One shared wait object for every placement flush coroutine.
        /// </summary>
        private static readonly WaitForEndOfFrame EndOfFrame = new WaitForEndOfFrame();
        private const float OverlayLiftMetres = 0.004f;
        private const string ScanlinesName = "TurretConsole_Scanlines";
        private const int ScanlineSortPriority = -10;
        /// <summary>
        /// Text box sizes in the sight layer's local units, which CreateSightLayer scales by
        /// TurretConsoleSightLayout.PixelMetres.
        /// </summary>
        private const float TagWidth = 120f;
        private const float SlotWidth = 120f;
        private const float CaptionWidth = 440f;
        private const float LabelWidth = 40f;
        private const float TextRowHeight = 20f;
        /// <summary>
        /// Static, so each warning is logged once per run across all consoles.
        /// </summary>
        private static bool _scrFontWarned;
        private static bool _scrFallbackFontWarned;
        private static bool _scrUnlitWarned;
        private static bool _scrScanlinesWarned;
        private bool _presInitialised;
        private float _presNextPollAt;
        private Material _scrMaterial;
        /// <summary>
        /// The renderer's authored material, put back in ShutdownScreen if the console's own
        /// material is still assigned.
        /// </summary>
        private Material _scrOriginalMaterial;
        private TurretConsoleScreenShader _scrShader;
        private ScreenShow _scrShow = ScreenShow.None;
        private RenderTexture _scrBoundView;
        private TurretConsoleBlock _scrBlock;
        private Func<string> _scrDescriber;

        private GameObject _scrScan;
        private MeshRenderer _scrScanRenderer;
        private Material _scrScanMaterial;
        private Texture2D _scrScanTexture;

        /// <summary>Debug mute for the scanline pass.</summary>
        private bool _scrScanDebugOff;

        private GameObject _scrSight;
        private Material _scrLineMaterial;
        private Mesh _scrCardMesh;
        private Mesh _scrTickMesh;
        private Mesh _scrPointerMesh;
        private GameObject _scrOperatorMarks;
        private TMP_Text _scrTag;
        private TMP_Text _scrSlot;
        private TMP_Text _scrCaption;

        private float _scrTapeLimit;
        private bool _scrModeSet;
        private TurretConsoleSightMode _scrMode;

        /// <summary>
        /// Needs a screen renderer with a material. It builds the console's own material, an Unlit
        /// copy when that shader exists or else a copy of the authored one, and assigns it. The
        /// sight layer and scanlines are each built in their own try block, and the card is shown
        /// at the end.
        /// </summary>
        private void InitializeScreen()
        {
            Renderer screen = ScreenRenderer;
            if (screen == null)
            {
                return;
            }

            Material authored = screen.sharedMaterial;
            if (authored == null)
            {
                return;
            }

            _scrOriginalMaterial = authored;
            Shader unlit = Shader.Find("HDRP/Unlit");
            _scrShader = TurretConsoleScreenBinding.ChooseShader(unlit != null);
            if (_scrShader == TurretConsoleScreenShader.Unlit)
            {
                // The new Unlit material does not copy the authored properties; only its name is
                // derived.
                _scrMaterial = new Material(unlit) { name = authored.name + " (Console Unlit)" };
            }
            else
            {
                _scrMaterial = new Material(authored) { name = authored.name + " (Console)" };
                if (!_scrUnlitWarned)
                {
                    _scrUnlitWarned = true;
                    ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems.TurretConsole] HDRP/Unlit not found; the screen uses the authored Lit material with emission off.");
                }
            }

            TurretConsoleScreenBinding.ApplySurface<ScreenMaterialOps>(
                new ScreenMaterialOps(_scrMaterial, null, Vector2.one, Vector2.zero),
                _scrShader);
            screen.sharedMaterial = _scrMaterial;
            TurretConsoleScreenBinding.ApplyRendererRecipe<ScreenRendererOps>(new ScreenRendererOps(screen));

            try
            {
                // A failure part-way is logged and whatever was built is destroyed, so the screen
                // still works without the overlay.
                CreateSightLayer(screen);
            }
            catch (Exception e)
            {
                ModuleLog.ShipSystems.LogWarning("[TurretConsole] Screen sight layer unavailable: " + e.Message);
                DestroySightLayer();
            }

            try
            {
                CreateScanlines(screen);
            }
            catch (Exception e)
            {
                ModuleLog.ShipSystems.LogWarning("[TurretConsole] Feed scanlines unavailable: " + e.Message);
                DestroyScanlines();
            }

            // Passing false makes the first card ignore any view that already exists; the first
            // TickScreen then picks the real source.
            RefreshCard(ResolveScreenMode(false));
        }

        private static void ValidateMaterial(Material material, string what)
        {
            // Validation errors are logged and the material is used as it stands.
            try
            {
                HDMaterial.ValidateMaterial(material);
            }
            catch (Exception e)
            {
                ModuleLog.ShipSystems.LogWarning("[TurretConsole] " + what + " material validation skipped: " + e.Message);
            }
        }

        /// <summary>
        /// The layer is parented to the screen but placed from VisualRoot, turned 180 degrees about
        /// Y. Its local scale cancels the screen's scale relative to the root, so one unit equals
        /// PixelMetres in root-scaled space. For example, root scale 1 and screen scale 0.5 give a
        /// ratio of 2.
        /// </summary>
        private void CreateSightLayer(Renderer screen)
        {
            Transform root = VisualRoot != null ? VisualRoot : transform;
            Transform screenTransform = screen.transform;
            _scrSight = new GameObject(SightLayerName);
            _scrSight.layer = screen.gameObject.layer;
            Transform sight = _scrSight.transform;
            sight.SetParent(screenTransform, false);
            sight.SetPositionAndRotation(
                root.TransformPoint(new Vector3(0f, 0f, 0.2665f)),
                root.rotation * Quaternion.Euler(0f, 180f, 0f));

            Vector3 rootScale = root.lossyScale;
            Vector3 screenScale = screenTransform.lossyScale;
            sight.localScale = new Vector3(
                ScaleRatio(rootScale.x, screenScale.x) * TurretConsoleSightLayout.PixelMetres,
                ScaleRatio(rootScale.y, screenScale.y) * TurretConsoleSightLayout.PixelMetres,
                ScaleRatio(rootScale.z, screenScale.z) * TurretConsoleSightLayout.PixelMetres);

            // The stroke material uses the screen's shader and surface, so lines and feed render
            // through the same path.
            _scrLineMaterial = new Material(_scrMaterial.shader) { name = "TurretConsole_SightLines" };
            TurretConsoleScreenBinding.ApplySurface<ScreenMaterialOps>(
                new ScreenMaterialOps(_scrLineMaterial, null, Vector2.one, Vector2.zero),
                _scrShader);

            // Card strokes never change, so their mesh is built once and not marked dynamic.
            TurretConsoleSightRect[] strokes = new TurretConsoleSightRect[TurretConsoleSightLayout.CardStrokeCount];
            int count = TurretConsoleSightLayout.WriteCardStrokes(strokes);
            Vector3[] cardVertices = new Vector3[count * 4];
            for (int i = 0; i < count; i++)
            {
                WriteQuad(cardVertices, i, strokes[i]);
            }

            _scrCardMesh = CreateStrokeMesh("TurretConsole_SightCard", cardVertices, false);
            CreateStrokeRenderer(sight, "Card", _scrCardMesh);

            // The tape and pointer meshes start from full-size vertex arrays of zeroed, invisible
            // quads and are rewritten in place later.
            _scrTickMesh = CreateStrokeMesh(
                "TurretConsole_SightTape",
                _scrTickVertices,
                true);
            CreateStrokeRenderer(sight, "Tape", _scrTickMesh);

            // The "Operator" node holds the pointers and tape labels and is shown only in
            // operating mode; the tape mesh and ladder labels hang elsewhere.
            _scrOperatorMarks = new GameObject("Operator");
            _scrOperatorMarks.layer = _scrSight.layer;
            _scrOperatorMarks.transform.SetParent(sight, false);

            _scrPointerMesh = CreateStrokeMesh(
                "TurretConsole_SightPointers",
                _scrPointerVertices,
                true);
            CreateStrokeRenderer(_scrOperatorMarks.transform, "Pointers", _scrPointerMesh);

            TMP_FontAsset font = ResolveSightFont();
            // Without a font, a default FaceInfo is passed to FontSizeForCap.
            FaceInfo face = font != null ? font.faceInfo : default(FaceInfo);
            float charSize = TurretConsoleSightLayout.FontSizeForCap(
                TurretConsoleSightLayout.TopCapPixels,
                face.capLine,
                face.pointSize,
                face.scale);
            float labelSize = TurretConsoleSightLayout.FontSizeForCap(
                TurretConsoleSightLayout.LabelCapPixels,
                face.capLine,
                face.pointSize,
                face.scale);
            Color ink = InkColor(TurretConsoleSightInk.Green);
            float halfW = TurretConsoleSightLayout.TextEdgeX;
            // Each box is centred half its width in from the text edge; the tag hangs from the
            // left edge, the slot from the right, and the caption from the left.
            _scrTag = CreateOverlayText(
                sight,
                "Tag",
                font,
                charSize,
                TextAlignmentOptions.CaplineLeft,
                new Vector2(-halfW + (TagWidth / 2f), TurretConsoleSightLayout.TopRowY),
                new Vector2(TagWidth, TextRowHeight),
                ink);
            _scrSlot = CreateOverlayText(
                sight,
                "Slot",
                font,
                charSize,
                TextAlignmentOptions.CaplineRight,
                new Vector2(halfW - (SlotWidth / 2f), TurretConsoleSightLayout.TopRowY),
                new Vector2(SlotWidth, TextRowHeight),
                ink);
            _scrCaption = CreateOverlayText(
                sight,
                "Caption",
                font,
                charSize,
                TextAlignmentOptions.CaplineLeft,
                new Vector2(-halfW + (CaptionWidth / 2f), TurretConsoleSightLayout.CaptionRowY),
                new Vector2(CaptionWidth, TextRowHeight),
                ink);

            Transform stage = _scrOperatorMarks.transform;
            // The pool starts hidden with unknown degrees; UpdateTape shows labels as major ticks
            // need them.
            for (int i = 0; i < _scrTapeLabels.Length; i++)
            {
                TMP_Text text = CreateOverlayText(
                    stage,
                    "TapeLabel" + i.ToString(CultureInfo.InvariantCulture),
                    font,
                    labelSize,
                    TextAlignmentOptions.Capline,
                    new Vector2(0f, TurretConsoleSightLayout.TapeLabelY),
                    new Vector2(LabelWidth, TextRowHeight),
                    ink);
                text.gameObject.SetActive(false);
                _scrTapeLabels[i] = text;
                _scrTapeLabelDegrees[i] = int.MinValue;
                _scrTapeLabelShown[i] = false;
            }

            // Ladder labels never change, so their text is written once; they sit at x 156 and at
            // a height proportional to their degrees.
            for (int i = 0; i < TurretConsoleSightLayout.LadderMarkCount; i++)
            {
                int degrees = TurretConsoleSightLayout.LadderMarkDegrees(i);
                TMP_Text text = CreateOverlayText(
                    stage,
                    "LadderLabel" + i.ToString(CultureInfo.InvariantCulture),
                    font,
                    labelSize,
                    TextAlignmentOptions.CaplineRight,
                    new Vector2(
                        156f,
                        degrees * TurretConsoleSightLayout.LadderPixelsPerDegree),
                    new Vector2(LabelWidth, TextRowHeight),
                    ink);
                int length = TurretConsoleScreenText.WriteScaleLabel(_scrLabelBuffer, degrees);
                text.SetCharArray(_scrLabelBuffer, 0, length);
            }

            // The caches are reset so the next updates write, then the tape and pointer are drawn
            // at zero aim.
            _scrModeSet = false;
            _scrSlotKey = int.MinValue;
            _scrYawKey = int.MinValue;
            _scrPitchKey = int.MinValue;
            _scrCursorKey = -1;
            _scrTagSide = -1;
            UpdateTape(0, ShipTurretApi.YawLimitDeg(ShipTurretApi.SelectedSide));
            UpdatePointer(0);
        }

        private static float ScaleRatio(float numerator, float denominator)
        {
            // When the denominator is zero or nearly so, the numerator is returned unchanged
            // rather than dividing.
            return denominator > 1e-6f ? numerator / denominator : numerator;
        }

        /// <summary>
        /// Builds quads of four vertices each as two triangles (v, v+1, v+2) and (v, v+2, v+3). For
        /// example, quad 2 uses vertices 8 to 11 and triangle slots 12 to 17. Dynamic meshes are
        /// marked for frequent rewrites.
        /// </summary>
        private static Mesh CreateStrokeMesh(string name, Vector3[] vertices, bool dynamic)
        {
            Mesh mesh = new Mesh
            {
                name = name
            };

            if (dynamic)
            {
                mesh.MarkDynamic();
            }

            mesh.SetVertices(vertices);

            int quadCount = vertices.Length / 4;
            int[] triangles = new int[quadCount * 6];
            for (int i = 0; i < quadCount; i++)
            {
                int v = i * 4;
                int t = i * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 2;
                triangles[t + 5] = v + 3;
            }

            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        private void CreateStrokeRenderer(Transform parent, string name, Mesh mesh)
        {
            // Stroke objects inherit the parent's layer and share the one line material, so
            // SetLineInk recolours them all.
            GameObject go = new GameObject(name)
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _scrLineMaterial;
            TurretConsoleScreenBinding.ApplyRendererRecipe<ScreenRendererOps>(new ScreenRendererOps(renderer));
        }

        /// <summary>
        /// The vertex order min/min, min/max, max/max, max/min matches the triangle layout in
        /// CreateStrokeMesh.
        /// </summary>
        private static void WriteQuad(Vector3[] vertices, int quad, in TurretConsoleSightRect rect)
        {
            int v = quad * 4;
            vertices[v] = new Vector3(rect.MinX, rect.MinY, 0f);
            vertices[v + 1] = new Vector3(rect.MinX, rect.MaxY, 0f);
            vertices[v + 2] = new Vector3(rect.MaxX, rect.MaxY, 0f);
            vertices[v + 3] = new Vector3(rect.MaxX, rect.MinY, 0f);
        }

        /// <summary>
        /// Collapses a quad to the origin with zero area, so it draws nothing while keeping the
        /// vertex count fixed.
        /// </summary>
        private static void ClearQuad(Vector3[] vertices, int quad)
        {
            int v = quad * 4;
            vertices[v] = Vector3.zero;
            vertices[v + 1] = Vector3.zero;
            vertices[v + 2] = Vector3.zero;
            vertices[v + 3] = Vector3.zero;
        }

        /// <summary>
        /// Creates a world-space TextMeshPro label with no wrapping, overflow allowed, rich text
        /// off and shadows off, sized and placed in the parent's local units. A null font leaves
        /// the component's default.
        /// </summary>
        private static TMP_Text CreateOverlayText(
            Transform parent,
            string name,
            TMP_FontAsset font,
            float fontSize,
            TextAlignmentOptions alignment,
            Vector2 position,
            Vector2 size,
            Color color)
        {
            GameObject go = new GameObject(name)
            {
                layer = parent.gameObject.layer
            };
            Transform t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(position.x, position.y, 0f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;

            TextMeshPro text = go.AddComponent<TextMeshPro>();
            if (font != null)
            {
                text.font = font;
            }

            text.fontSize = fontSize;
            text.alignment = alignment;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = false;
            text.color = color;
            text.rectTransform.sizeDelta = size;

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            return text;
        }

        private static TMP_FontAsset ResolveSightFont()
        {
            // The sight font is used only when it is loaded and has a material; otherwise one
            // warning is logged and the overlay fallback is used.
            if (VanillaFonts.TryGetHud3270Sdf(out TMP_FontAsset font) && font.material != null)
            {
                return font;
            }

            if (!_scrFallbackFontWarned)
            {
                _scrFallbackFontWarned = true;
                ModuleLog.ShipSystems.LogWarning("[TurretConsole] No 3270 SDF font loaded; the screen sight uses the fallback font.");
            }

            return ResolveOverlayFont();
        }

        private static TMP_FontAsset ResolveOverlayFont()
        {
            // Order: the TMP default font, then the font of the HUD's first control tip line, then
            // null.
            try
            {
                if (TMP_Settings.defaultFontAsset != null)
                {
                    return TMP_Settings.defaultFontAsset;
                }
            }
            catch (Exception e)
            {
                if (!_scrFontWarned)
                {
                    _scrFontWarned = true;
                    ModuleLog.ShipSystems.LogWarning("[TurretConsole] TMP_Settings.defaultFontAsset unavailable: " + e.Message);
                }
            }

            HUDManager hud = HUDManager.Instance;
            if (hud != null && hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null)
            {
                return hud.controlTipLines[0].font;
            }

            return null;
        }

        /// <summary>
        /// With a live view the operator screen is updated every frame and the poll only throttles
        /// the block lookup. The frame a view is lost, a card refresh is forced.
        /// </summary>
        private void TickScreen(bool poll)
        {
            if (_scrMaterial == null)
            {
                return;
            }

            RenderTexture view = ShipTurret.ScreenView;
            bool viewCreated = view != null;
            bool hasView = viewCreated && view.IsCreated();
            if (TurretConsoleScreenBinding.ResolveScreenSource(viewCreated, hasView)
                == TurretConsoleScreenSource.View)
            {
                ShowOperatorScreen(view, poll, ResolveScreenMode(hasView));
                return;
            }

            if (_scrShow == ScreenShow.View)
            {
                poll = true;
            }

            if (poll)
            {
                RefreshCard(ResolveScreenMode(hasView));
            }
        }

        private static TurretConsoleSightMode ResolveScreenMode(bool viewCreated)
        {
            // When a view exists, "available" and "occupied" are forced false and only viewCreated
            // informs the mode.
            bool available = !viewCreated && ShipTurretApi.IsAvailable;
            bool occupied = !viewCreated
                && ShipTurretApi.OperatorClientId != ulong.MaxValue
                && !ShipTurretApi.LocalIsOperator;
            return TurretConsoleRules.ResolveSightMode(viewCreated, available, occupied);
        }

        /// <summary>
        /// The render texture is rebound only when switching from the card or when the view object
        /// changes. Tag, slot, tape and pointer are updated every call, but each writes only when
        /// its key changes.
        /// </summary>
        private void ShowOperatorScreen(RenderTexture view, bool poll, TurretConsoleSightMode mode)
        {
            bool changed = _scrShow != ScreenShow.View || !ReferenceEquals(view, _scrBoundView);
            if (changed)
            {
                _scrShow = ScreenShow.View;
                _scrBoundView = view;
                int set = BindScreenTexture(view, view.width, view.height);
                LogScreenBound(view, set);
                BindScanlines(view.height);
                if (_scrDescriber == null)
                {
                    _scrDescriber = DescribeScreenForViewCheck;
                }

                TurretViewDiagnostics.SetScreenDescriber(_scrDescriber);
            }

            if (poll || changed)
            {
                // The block is read on poll frames or right after a rebind, not on every frame.
                _scrBlock = CurrentFocusBlock();
            }

            SetSightMode(mode);
            TurretSide screenSide = ShipTurret.ScreenSide;
            UpdateTag(screenSide);
            UpdateSlot(TurretConsoleRules.StatusKey(
                _scrBlock,
                ShipTurretApi.GetCooldownRemaining(screenSide)));
            // X is yaw and Y is pitch; both become tenths of a degree, so changes below a tenth
            // redraw nothing.
            Vector2 aim = ShipTurretApi.GetAim(screenSide);
            UpdateTape(
                TurretConsoleSightLayout.AimTenths(aim.x),
                ShipTurretApi.YawLimitDeg(screenSide));
            UpdatePointer(TurretConsoleSightLayout.AimTenths(aim.y));
        }

        /// <summary>
        /// The card background is bound only when the screen was not already showing the card; the
        /// scanlines are hidden and the view describer removed at that point.
        /// </summary>
        private void RefreshCard(TurretConsoleSightMode mode)
        {
            if (_scrShow != ScreenShow.Card)
            {
                Texture2D background = GetCardBackground();
                int set = BindScreenTexture(
                    background,
                    background.width,
                    background.height);
                _scrShow = ScreenShow.Card;
                _scrBoundView = null;
                HideScanlines();
                TurretViewDiagnostics.ClearScreenDescriber(_scrDescriber);
                LogScreenBound(background, set);
            }

            SetSightMode(mode);
            UpdateTag(ShipTurretApi.SelectedSide);
            UpdateSlot(0);
            if (mode == TurretConsoleSightMode.Idle)
            {
                // The idle caption's cursor blinks on realtime, and UpdateCaption rewrites it only
                // when its visibility flips.
                UpdateCaption(TurretConsoleScreenText.CursorVisible(Time.realtimeSinceStartup));
            }
        }

        /// <summary>
        /// Acts only on a mode change. It resets the slot and cursor keys so their text is
        /// rewritten in the new ink, then recolours the lines and toggles the operator marks, tag
        /// and caption.
        /// </summary>
        private void SetSightMode(TurretConsoleSightMode mode)
        {
            if (_scrModeSet && mode == _scrMode)
            {
                return;
            }

            _scrModeSet = true;
            _scrMode = mode;
            _scrSlotKey = int.MinValue;
            _scrCursorKey = -1;
            if (_scrSight == null)
            {
                return;
            }

            bool operating = mode == TurretConsoleSightMode.Operating;
            SetLineInk(InkColor(TurretConsoleSightLayout.LineInk(mode)));
            _scrOperatorMarks.SetActive(operating);
            _scrTag.gameObject.SetActive(mode != TurretConsoleSightMode.Idle);
            _scrCaption.gameObject.SetActive(mode == TurretConsoleSightMode.Idle);
            if (!operating)
            {
                // Outside operating mode the tape is reset to zero yaw at the selected side's
                // limit.
                UpdateTape(0, ShipTurretApi.YawLimitDeg(ShipTurretApi.SelectedSide));
            }
        }

        private void SetLineInk(Color color)
        {
            // Every tint property the line material has is set, whichever shader path was chosen.
            string[] tints = TurretConsoleScreenBinding.UnlitTintProperties;
            for (int i = 0; i < tints.Length; i++)
            {
                if (_scrLineMaterial.HasProperty(tints[i]))
                {
                    _scrLineMaterial.SetColor(tints[i], color);
                }
            }
        }

        private void UpdateSlot(int statusKey)
        {
            if (_scrSlot == null)
            {
                return;
            }

            bool operating = _scrMode == TurretConsoleSightMode.Operating;
            // The key encodes the mode and, only while operating, the status. For example, mode
            // value 1 with status 37 gives 20037, while any non-operating mode ignores the status.
            int key = ((int)_scrMode + 1) * 10000 + (operating ? statusKey : 0);
            if (key == _scrSlotKey)
            {
                return;
            }

            _scrSlotKey = key;
            int length = TurretConsoleScreenText.WriteSlot(_scrSlotBuffer, _scrMode, statusKey);
            SetText(_scrSlot, _scrSlotBuffer, length);
            _scrSlot.color = InkColor(TurretConsoleSightLayout.SlotInk(_scrMode, statusKey));
        }

        private void UpdateTag(TurretSide side)
        {
            // Cached by side value; the -1 start forces the first write.
            if (_scrTag == null || (byte)side == _scrTagSide)
            {
                return;
            }

            _scrTagSide = (byte)side;
            _scrTag.text = TurretSides.Tag(side);
        }

        private void UpdateCaption(bool cursorVisible)
        {
            if (_scrCaption == null)
            {
                return;
            }

            int key = cursorVisible ? 1 : 0;
            if (key == _scrCursorKey)
            {
                return;
            }

            _scrCursorKey = key;
            int length = TurretConsoleScreenText.WriteIdleCaption(_scrCaptionBuffer, cursorVisible);
            SetText(_scrCaption, _scrCaptionBuffer, length);
        }

        /// <summary>
        /// Rebuilds only when the yaw in tenths or the limit changes. Each tick quad is written or
        /// zeroed, major ticks claim labels in order until the pool runs out, and the leftover
        /// labels are hidden.
        /// </summary>
        private void UpdateTape(int yawTenths, float yawLimitDeg)
        {
            if (_scrTickMesh == null || (yawTenths == _scrYawKey && yawLimitDeg == _scrTapeLimit))
            {
                return;
            }

            _scrYawKey = yawTenths;
            _scrTapeLimit = yawLimitDeg;
            int count = TurretConsoleSightLayout.WriteTapeTicks(
                yawTenths / 10f,
                yawLimitDeg,
                _scrTickX,
                _scrTickMajor,
                _scrTickDegrees);
            int labels = 0;
            for (int i = 0; i < TurretConsoleSightLayout.MaxTapeTicks; i++)
            {
                if (i >= count)
                {
                    ClearQuad(_scrTickVertices, i);
                    continue;
                }

                WriteQuad(
                    _scrTickVertices,
                    i,
                    TurretConsoleSightLayout.TapeTickStroke(_scrTickX[i], _scrTickMajor[i]));
                if (_scrTickMajor[i] && labels < _scrTapeLabels.Length)
                {
                    ShowTapeLabel(labels++, _scrTickX[i], _scrTickDegrees[i]);
                }
            }

            for (; labels < _scrTapeLabels.Length; labels++)
            {
                HideTapeLabel(labels);
            }

            _scrTickMesh.SetVertices(_scrTickVertices);
        }

        /// <summary>
        /// The position is set on every call; the text is rewritten only when the degrees change,
        /// and the object is activated only once.
        /// </summary>
        private void ShowTapeLabel(int index, float x, int degrees)
        {
            TMP_Text label = _scrTapeLabels[index];
            if (label == null)
            {
                return;
            }

            Transform labelTransform = label.transform;
            labelTransform.localPosition = new Vector3(x, TurretConsoleSightLayout.TapeLabelY, 0f);
            if (_scrTapeLabelDegrees[index] != degrees)
            {
                _scrTapeLabelDegrees[index] = degrees;
                int length = TurretConsoleScreenText.WriteScaleLabel(
                    _scrLabelBuffer,
                    degrees);
                label.SetCharArray(_scrLabelBuffer, 0, length);
            }

            if (!_scrTapeLabelShown[index])
            {
                _scrTapeLabelShown[index] = true;
                label.gameObject.SetActive(true);
            }
        }

        private void HideTapeLabel(int index)
        {
            TMP_Text label = _scrTapeLabels[index];
            if (label == null || !_scrTapeLabelShown[index])
            {
                return;
            }

            _scrTapeLabelShown[index] = false;
            label.gameObject.SetActive(false);
        }

        /// <summary>
        /// Rebuilds the pointer strokes only when the pitch in tenths changes, zeroing the unused
        /// quads.
        /// </summary>
        private void UpdatePointer(int pitchTenths)
        {
            if (_scrPointerMesh == null || pitchTenths == _scrPitchKey)
            {
                return;
            }

            _scrPitchKey = pitchTenths;
            int count = TurretConsoleSightLayout.WritePointerStrokes(
                _scrPointerRects,
                pitchTenths / 10f);
            for (int stroke = 0; stroke < TurretConsoleSightLayout.PointerStrokeCount; stroke++)
            {
                if (stroke < count)
                {
                    WriteQuad(_scrPointerVertices, stroke, _scrPointerRects[stroke]);
                }
                else
                {
                    ClearQuad(_scrPointerVertices, stroke);
                }
            }

            _scrPointerMesh.SetVertices(_scrPointerVertices);
        }

        private static void SetText(TMP_Text text, char[] buffer, int length)
        {
            // A zero length sets an empty string, since SetCharArray is not called with an empty
            // range.
            if (length > 0)
            {
                text.SetCharArray(buffer, 0, length);
            }
            else
            {
                text.text = string.Empty;
            }
        }

        private static Color InkColor(TurretConsoleSightInk ink)
        {
            return RgbColor(TurretConsoleSightLayout.InkRgb(ink));
        }

        private static Color32 RgbColor(int rgb)
        {
            // Unpacks 0xRRGGBB into opaque bytes; for example, 0x33CC66 gives (0x33, 0xCC, 0x66,
            // 255).
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }

        /// <summary>
        /// Reapplies the draw path to both materials, then fits the texture by its aspect with
        /// FillScale and binds it. The result is a bit mask of the texture properties written.
        /// </summary>
        private int BindScreenTexture(Texture texture, int width, int height)
        {
            TurretConsoleScreenBinding.ApplyDrawPath<ScreenMaterialOps>(new ScreenMaterialOps(_scrMaterial, null, Vector2.one, Vector2.zero));
            if (_scrLineMaterial != null)
            {
                TurretConsoleScreenBinding.ApplyDrawPath<ScreenMaterialOps>(new ScreenMaterialOps(_scrLineMaterial, null, Vector2.one, Vector2.zero));
            }

            // A zero height gives aspect 0 instead of a division by zero.
            float aspect = height > 0 ? (float)width / height : 0f;
            TurretConsoleScreenText.FillScale(
                aspect,
                1.4705882f,
                out float fillScaleX,
                out float fillScaleY,
                out float fillOffsetX,
                out float fillOffsetY);
            _fillScaleY = fillScaleY;

            return TurretConsoleScreenBinding.BindTextureMaps<ScreenMaterialOps>(
                new ScreenMaterialOps(
                    _scrMaterial,
                    texture,
                    new Vector2(fillScaleX, fillScaleY),
                    new Vector2(fillOffsetX, fillOffsetY)));
        }

        /// <summary>
        /// Logs the bound source, shader and map state. Bit i of setMask means
        /// TurretConsoleScreenBinding.TextureProperties[i] was written.
        /// </summary>
        private void LogScreenBound(Texture texture, int setMask)
        {
            Material material = _scrMaterial;
            StringBuilder text = new StringBuilder(512);
            text.Append("[MITEZOShipSystems.TurretConsole] Screen bound (source=")
                .Append(_scrShow)
                .Append(", shader=")
                .Append(material.shader != null ? material.shader.name : "none")
                .Append(" [")
                .Append(_scrShader)
                .Append("], maps:");
            AppendMapState(text, material, "_BaseColorMap", setMask);
            AppendMapState(text, material, "_EmissiveColorMap", setMask);
            AppendMapState(text, material, "_UnlitColorMap", setMask);
            AppendMapState(text, material, "_BaseMap", setMask);
            AppendMapState(text, material, "_MainTex", setMask);

            text.Append("; _EmissiveColor=");
            if (material.HasProperty(EmissiveColorId))
            {
                Color tint = material.GetColor(EmissiveColorId);
                text.Append('(')
                    .Append(tint.r.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(", ")
                    .Append(tint.g.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(", ")
                    .Append(tint.b.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(')');
            }
            else
            {
                text.Append("none");
            }

            AppendFloatState(text, material, "_EmissiveIntensity");
            AppendFloatState(text, material, "_UseEmissiveIntensity");
            AppendFloatState(text, material, "_EmissiveExposureWeight");
            text.Append("; ").Append("_EMISSIVE_COLOR_MAP").Append('=')
                .Append(material.IsKeywordEnabled("_EMISSIVE_COLOR_MAP"));

            RenderTexture renderTexture = texture as RenderTexture;
            if (renderTexture != null)
            {
                text.Append("; texture=")
                    .Append(renderTexture.width)
                    .Append('x')
                    .Append(renderTexture.height)
                    .Append(" format=").Append(renderTexture.format)
                    .Append(" graphicsFormat=").Append(renderTexture.graphicsFormat)
                    .Append(" sRGB=").Append(renderTexture.sRGB)
                    .Append(" IsCreated=").Append(renderTexture.IsCreated());
            }
            else if (texture != null)
            {
                text.Append("; card ground ")
                    .Append(texture.width)
                    .Append('x')
                    .Append(texture.height);
            }
            else
            {
                text.Append("; texture=none");
            }

            text.Append("; sight=").Append(_scrSight != null ? "built" : "none");
            text.Append("; scanlines=").Append(_scrScanRenderer != null ? "built" : "none");

            Texture sampled = SampledTexture(material);
            text.Append("; sampled=").Append(TextureName(sampled));
            text.Append(')');
            ShipSystemsBootstrap.Log?.LogInfo(text.ToString());
        }

        private static void AppendMapState(StringBuilder text, Material material, string property, int setMask)
        {
            // Names missing from TextureProperties report only "has"; for listed names, bit index
            // i of the mask gives "set".
            int index = Array.IndexOf(TurretConsoleScreenBinding.TextureProperties, property);
            bool written = index >= 0 && (setMask & (1 << index)) != 0;
            text.Append(' ').Append(property).Append(" has=")
                .Append(material.HasProperty(property));
            if (index >= 0)
            {
                text.Append(" set=").Append(written);
            }

            text.Append(';');
        }

        private static void AppendFloatState(StringBuilder text, Material material, string property)
        {
            if (material.HasProperty(property))
            {
                text.Append(", ").Append(property).Append('=')
                    .Append(material.GetFloat(property).ToString("0.###", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Registered with TurretViewDiagnostics while the view is shown. It reports the sampled
        /// texture, UV fit, draw path and scanline material state.
        /// </summary>
        private string DescribeScreenForViewCheck()
        {
            Texture sampled = _scrMaterial != null ? SampledTexture(_scrMaterial) : null;
            RenderTexture view = ShipTurret.ScreenView;
            StringBuilder text = new StringBuilder(192);
            text.Append("texture=").Append(TextureName(sampled))
                .Append(" isView=").Append(sampled != null && sampled == view)
                .Append(" scanlines=")
                .Append(_scrScanRenderer != null && _scrScanRenderer.enabled ? "on" : "off");

            string mapProperty = "_UnlitColorMap";
            if (_scrMaterial != null && _scrMaterial.HasProperty(mapProperty))
            {
                Vector2 scale = _scrMaterial.GetTextureScale(mapProperty);
                Vector2 offset = _scrMaterial.GetTextureOffset(mapProperty);
                text.Append(" uv=(")
                    .Append(scale.x.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(", ")
                    .Append(scale.y.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(", ")
                    .Append(offset.x.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(", ")
                    .Append(offset.y.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(')');
            }

            Renderer glass = ScreenRenderer;
            text.Append(" glass=(");
            if (glass != null && _scrMaterial != null)
            {
                text.Append("own=").Append(glass.sharedMaterial == _scrMaterial).Append(' ');
                AppendDrawPath(text, _scrMaterial);
                text.Append(' ');
                AppendRendererFlags(text, glass);
            }
            else
            {
                text.Append("n/a");
            }

            text.Append(')');

            // The slot sight's own face material (separate from the scanline band).
            if (_scrLineMaterial != null)
            {
                text.Append(" sight=(");
                AppendDrawPath(text, _scrLineMaterial);
                text.Append(')');
            }

            Material scanMaterial = _scrScanMaterial;
            if (scanMaterial == null)
            {
                text.Append(" scanlineQueue=n/a scanlineTransparent=n/a scanlineSurfaceType=n/a");
                return text.ToString();
            }

            text.Append(" scanlineQueue=").Append(scanMaterial.renderQueue)
                .Append(" scanlineTransparent=").Append(scanMaterial.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
                .Append(" scanlineSurfaceType=");
            if (scanMaterial.HasProperty("_SurfaceType"))
            {
                text.Append(scanMaterial.GetFloat("_SurfaceType")
                    .ToString("0.###", CultureInfo.InvariantCulture));
            }
            else
            {
                text.Append("n/a");
            }

            text.Append(" scanlineFog=").Append(scanMaterial.IsKeywordEnabled("_ENABLE_FOG_ON_TRANSPARENT"));

            if (_scrScanRenderer != null)
            {
                text.Append(" scanline=(");
                AppendRendererFlags(text, _scrScanRenderer);
                text.Append(')');
            }

            return text.ToString();
        }

        private static void AppendDrawPath(StringBuilder text, Material material)
        {
            text.Append("queue=").Append(material.renderQueue)
                .Append(" ztest=");
            if (material.HasProperty("_ZTestDepthEqualForOpaque"))
            {
                text.Append(material.GetFloat("_ZTestDepthEqualForOpaque")
                    .ToString("0", CultureInfo.InvariantCulture));
            }
            else
            {
                text.Append("n/a");
            }

            text.Append(" prepass=").Append(material.GetShaderPassEnabled("DepthForwardOnly"))
                .Append(" motionPass=").Append(material.GetShaderPassEnabled("MotionVectors"));
        }

        private static void AppendRendererFlags(StringBuilder text, Renderer renderer)
        {
            text.Append("shadows=").Append(renderer.shadowCastingMode)
                .Append(" receive=").Append(renderer.receiveShadows)
                .Append(" motion=").Append(renderer.motionVectorGenerationMode)
                .Append(" probes=").Append(renderer.lightProbeUsage)
                .Append('/').Append(renderer.reflectionProbeUsage);
        }

        /// <summary>
        /// Reads the first map the material has in the order unlit, base, main, which covers both
        /// the Unlit and Lit screen materials.
        /// </summary>
        private static Texture SampledTexture(Material material)
        {
            if (material.HasProperty("_UnlitColorMap"))
            {
                return material.GetTexture("_UnlitColorMap");
            }

            if (material.HasProperty("_BaseColorMap"))
            {
                return material.GetTexture("_BaseColorMap");
            }

            return material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
        }

        private static string TextureName(Texture texture)
        {
            if (texture == null)
            {
                return "none";
            }

            return string.IsNullOrEmpty(texture.name) ? "unnamed" : texture.name;
        }

        /// <summary>
        /// One 1×1 background texture shared by every console and created lazily. Apply with
        /// makeNoLongerReadable frees the CPU copy, and the hide flags keep it out of the scene.
        /// </summary>
        private static Texture2D GetCardBackground()
        {
            if (_scrCardBackground == null)
            {
                _scrCardBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    // The card ground: the reticle (card face) colour.
                    name = "ZENRIRIX_TurretConsoleCard",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _scrCardBackground.SetPixel(0, 0, RgbColor(TurretConsoleSightLayout.BackgroundRgb));
                _scrCardBackground.Apply(false, true);
            }

            return _scrCardBackground;
        }

        /// <summary>
        /// Overlays the screen's own mesh with a black, alpha-blended Unlit material whose 1×4
        /// texture varies only in alpha per row. The renderer starts disabled until BindScanlines
        /// enables it for a view.
        /// </summary>
        private void CreateScanlines(Renderer screen)
        {
            MeshFilter filter = screen.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                WarnScanlinesOnce("the screen has no mesh to share");
                return;
            }

            Shader shader = Shader.Find("HDRP/Unlit");
            if (shader == null)
            {
                WarnScanlinesOnce("HDRP/Unlit not found");
                return;
            }

            _scrScanTexture = new Texture2D(1, 4, TextureFormat.RGBA32, true)
            {
                // One texel wide: only the vertical ramp is read.
                name = "TurretConsole_ScanlinePattern",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Repeat
            };
            Color32[] rows = new Color32[4];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = new Color32(255, 255, 255, TurretConsoleScanlines.RowAlphaByte(i));
            }

            _scrScanTexture.SetPixels32(rows);
            // Generates mipmaps and releases the CPU copy, so the pattern cannot be edited after
            // this.
            _scrScanTexture.Apply(true, true);

            _scrScanMaterial = new Material(shader)
            {
                name = ScanlinesName
            };
            Material material = _scrScanMaterial;
            // Every colour is black, so the rows only darken the feed in proportion to their
            // alpha.
            SetColorIfPresent(material, "_UnlitColor", Color.black);
            SetColorIfPresent(material, "_BaseColor", Color.black);
            SetColorIfPresent(material, "_Color", Color.black);
            SetColorIfPresent(material, "_EmissiveColor", Color.black);
            if (material.HasProperty("_UnlitColorMap"))
            {
                material.SetTexture("_UnlitColorMap", _scrScanTexture);
            }

            // Transparent, alpha-blended, double-sided with no depth write; each property is set
            // only if the shader has it.
            SetFloatIfPresent(material, "_SurfaceType", 1f);
            SetFloatIfPresent(material, "_BlendMode", 0f);
            SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
            SetFloatIfPresent(material, "_ZWrite", 0f);
            SetFloatIfPresent(material, "_TransparentZWrite", 0f);
            SetFloatIfPresent(material, "_SrcBlend", 5f);
            SetFloatIfPresent(material, "_DstBlend", 10f);
            SetFloatIfPresent(material, "_AlphaSrcBlend", 5f);
            SetFloatIfPresent(material, "_AlphaDstBlend", 10f);
            SetFloatIfPresent(material, "_CullMode", 0f);
            SetFloatIfPresent(material, "_TransparentCullMode", 0f);
            SetFloatIfPresent(material, "_DoubleSidedEnable", 1f);
            SetFloatIfPresent(material, "_EnableFogOnTransparent", 1f);
            SetFloatIfPresent(material, "_TransparentSortPriority", ScanlineSortPriority);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_BLENDMODE_ALPHA");
            material.EnableKeyword("_DOUBLESIDED_ON");
            material.DisableKeyword("_BLENDMODE_ADD");
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            material.DisableKeyword("_EMISSION");
            material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            ValidateMaterial(material, "Scanline");

            // An explicit queue value on the scanline material, read back by
            // DescribeScreenForViewCheck.
            material.renderQueue = 2990;

            _scrScan = new GameObject(ScanlinesName)
            {
                layer = screen.gameObject.layer
            };
            Transform scan = _scrScan.transform;
            scan.SetParent(screen.transform, false);
            Transform root = VisualRoot != null ? VisualRoot : transform;
            // Lifted off the screen by LiftMetres along the root's local Z.
            scan.position = screen.transform.position + root.TransformVector(0f, 0f, TurretConsoleScanlines.LiftMetres);

            _scrScan.AddComponent<MeshFilter>().sharedMesh = mesh;
            _scrScanRenderer = _scrScan.AddComponent<MeshRenderer>();
            _scrScanRenderer.sharedMaterial = material;
            TurretConsoleScreenBinding.ApplyRendererRecipe<ScreenRendererOps>(new ScreenRendererOps(_scrScanRenderer));
            _scrScanRenderer.enabled = false;
        }

        private void BindScanlines(int viewHeight)
        {
            if (_scrScanRenderer == null)
            {
                return;
            }

            // Tiling depends on the view height and the current fill scale; the renderer is
            // enabled only for positive tiling when the debug mute is off.
            float tiling = TurretConsoleScanlines.TilingY(viewHeight, _fillScaleY);
            string property = "_UnlitColorMap";
            if (_scrScanMaterial.HasProperty(property))
            {
                _scrScanMaterial.SetTextureScale(property, new Vector2(1f, tiling));
                _scrScanMaterial.SetTextureOffset(property, Vector2.zero);
            }

            _scrScanRenderer.enabled = tiling > 0f && !_scrScanDebugOff;
        }

        private void HideScanlines()
        {
            if (_scrScanRenderer != null)
            {
                _scrScanRenderer.enabled = false;
            }
        }

        /// <summary>Debug: mute or restore the scanline pass (A/B against the render).</summary>
        internal bool DebugSetScanlines(bool on)
        {
            // The mute is recorded even when no scanlines exist and false is returned. Turning
            // them back on rebinds only while a view is shown.
            _scrScanDebugOff = !on;
            if (_scrScanRenderer == null)
            {
                return false;
            }

            if (!on)
            {
                _scrScanRenderer.enabled = false;
            }
            else if (_scrShow == ScreenShow.View && _scrBoundView != null)
            {
                BindScanlines(_scrBoundView.height);
            }

            return true;
        }

        /// <summary>Debug: flip one surface keyword on the live scanline material.</summary>
        internal bool DebugSetScanlineKeyword(string keyword, bool on)
        {
            // Returns false without a material or a keyword name; the change is not validated
            // afterwards.
            if (_scrScanMaterial == null || string.IsNullOrEmpty(keyword))
            {
                return false;
            }

            if (on)
            {
                _scrScanMaterial.EnableKeyword(keyword);
            }
            else
            {
                _scrScanMaterial.DisableKeyword(keyword);
            }

            return true;
        }

        /// <summary>Debug: set one float property on the live scanline material.</summary>
        internal bool DebugSetScanlineFloat(string property, float value)
        {
            // Returns false when the material or the property is missing.
            if (_scrScanMaterial == null || string.IsNullOrEmpty(property)
                || !_scrScanMaterial.HasProperty(property))
            {
                return false;
            }

            _scrScanMaterial.SetFloat(property, value);
            return true;
        }

        internal string DebugDescribeScreen()
        {
            // Any exception is returned as text, so the debug dump never throws to its caller.
            try
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                StringBuilder text = new StringBuilder(2048);
                RenderTexture view = ShipTurret.ScreenView;
                text.Append("view=");
                if (view != null)
                {
                    text.Append(string.IsNullOrEmpty(view.name) ? "unnamed" : view.name)
                        .Append(' ').Append(view.width).Append('x').Append(view.height)
                        .Append(" created=").Append(view.IsCreated());
                }
                else
                {
                    text.Append("none created=n/a");
                }

                text.Append(" show=").Append(_scrShow)
                    .Append(" boundView=")
                    .Append(_scrBoundView != null
                        ? (string.IsNullOrEmpty(_scrBoundView.name) ? "unnamed" : _scrBoundView.name)
                        : "none")
                    .Append(" scanDebugOff=").Append(_scrScanDebugOff)
                    .Append(" fillScaleY=").Append(_fillScaleY.ToString("0.###", ci));

                AppendDebugSection(text, "Screen", _scrMaterial, ScreenRenderer, ci);
                AppendDebugSection(text, "Scanlines", _scrScanMaterial, _scrScanRenderer, ci);
                AppendDebugSection(text, "SightLines", _scrLineMaterial, null, ci);

                return text.ToString();
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }

        /// <summary>
        /// Writes one labelled block of shader, passes, keywords, listed floats and colours, the
        /// unlit map with its UV fit, and renderer state. A null material or renderer is reported
        /// or skipped.
        /// </summary>
        private static void AppendDebugSection(StringBuilder text, string label, Material material,
            Renderer renderer, CultureInfo ci)
        {
            text.Append('\n').Append(label).Append(": material=");
            if (material == null)
            {
                text.Append("none");
            }
            else
            {
                Shader shader = material.shader;
                text.Append("shader=").Append(shader != null ? shader.name : "none")
                    .Append(" supported=").Append(shader != null && shader.isSupported)
                    .Append(" queue=").Append(material.renderQueue)
                    .Append(" passes=").Append(material.passCount)
                    .Append(" [");
                for (int i = 0; i < material.passCount; i++)
                {
                    string pass = material.GetPassName(i);
                    if (i > 0) text.Append(' ');
                    text.Append(pass).Append(':').Append(material.GetShaderPassEnabled(pass));
                }

                text.Append("] keywords=[")
                    .Append(string.Join(" ", material.shaderKeywords))
                    .Append(']')
                    .Append(" renderType=").Append(material.GetTag("RenderType", false));

                text.Append("\n  floats:");
                for (int i = 0; i < DebugFloatProperties.Length; i++)
                {
                    AppendFloatState(text, material, DebugFloatProperties[i]);
                }

                text.Append("\n  colors:");
                for (int i = 0; i < DebugColorProperties.Length; i++)
                {
                    string property = DebugColorProperties[i];
                    if (material.HasProperty(property))
                    {
                        Color c = material.GetColor(property);
                        text.Append(' ').Append(property).Append("=(")
                            .Append(c.r.ToString("0.000", ci)).Append(", ")
                            .Append(c.g.ToString("0.000", ci)).Append(", ")
                            .Append(c.b.ToString("0.000", ci)).Append(", ")
                            .Append(c.a.ToString("0.000", ci)).Append(')');
                    }
                }

                string mapProperty = "_UnlitColorMap";
                if (material.HasProperty(mapProperty))
                {
                    Texture tex = material.GetTexture(mapProperty);
                    Vector2 scale = material.GetTextureScale(mapProperty);
                    Vector2 offset = material.GetTextureOffset(mapProperty);
                    text.Append("\n  ").Append(mapProperty).Append('=').Append(TextureName(tex));
                    if (tex != null)
                    {
                        text.Append(' ').Append(tex.width).Append('x').Append(tex.height);
                    }

                    text.Append(" scale=(")
                        .Append(scale.x.ToString("0.000", ci)).Append(", ")
                        .Append(scale.y.ToString("0.000", ci)).Append(") offset=(")
                        .Append(offset.x.ToString("0.000", ci)).Append(", ")
                        .Append(offset.y.ToString("0.000", ci)).Append(')');
                    if (tex is Texture2D t2d)
                    {
                        text.Append(" format=").Append(t2d.format)
                            .Append(" mips=").Append(t2d.mipmapCount);
                    }
                }
            }

            if (renderer == null)
            {
                return;
            }

            Bounds b = renderer.bounds;
            Vector3 p = renderer.transform.position;
            Material shared = renderer.sharedMaterial;
            text.Append("\n  renderer: enabled=").Append(renderer.enabled)
                .Append(" activeInHierarchy=").Append(renderer.gameObject.activeInHierarchy)
                .Append(" layer=").Append(renderer.gameObject.layer)
                .Append(" sharedMaterial=")
                .Append(shared != null ? shared.name : "none")
                .Append(" boundsCenter=")
                .Append(DebugVector(b.center, ci))
                .Append(" boundsSize=")
                .Append(DebugVector(b.size, ci))
                .Append(" position=")
                .Append(DebugVector(p, ci));
        }

        private static string DebugVector(Vector3 v, CultureInfo ci)
        {
            return "(" + v.x.ToString("0.000", ci) + ", " + v.y.ToString("0.000", ci) + ", "
                + v.z.ToString("0.000", ci) + ")";
        }

        /// <summary>
        /// Destroying the object takes its renderer with it; the material and texture were created
        /// separately, so each is destroyed separately.
        /// </summary>
        private void DestroyScanlines()
        {
            if (_scrScan != null)
            {
                UnityEngine.Object.Destroy(_scrScan);
            }

            if (_scrScanMaterial != null)
            {
                UnityEngine.Object.Destroy(_scrScanMaterial);
            }

            if (_scrScanTexture != null)
            {
                UnityEngine.Object.Destroy(_scrScanTexture);
            }

            _scrScan = null;
            _scrScanRenderer = null;
            _scrScanMaterial = null;
            _scrScanTexture = null;
        }

        private static void WarnScanlinesOnce(string reason)
        {
            // Logged once per run across all consoles.
            if (_scrScanlinesWarned)
            {
                return;
            }

            _scrScanlinesWarned = true;
            ModuleLog.ShipSystems.LogWarning("[TurretConsole] Feed scanlines skipped: " + reason + ".");
        }

        private static void SetFloatIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        private static void SetColorIfPresent(Material material, string property, Color value)
        {
            if (material.HasProperty(property))
            {
                material.SetColor(property, value);
            }
        }

        /// <summary>
        /// The authored material is put back only if the console's own material is still on the
        /// renderer; then the console's material is destroyed and the screen state cleared.
        /// </summary>
        private void ShutdownScreen()
        {
            TurretViewDiagnostics.ClearScreenDescriber(_scrDescriber);
            DestroySightLayer();
            DestroyScanlines();
            if (ScreenRenderer != null && _scrOriginalMaterial != null
                && ScreenRenderer.sharedMaterial == _scrMaterial)
            {
                ScreenRenderer.sharedMaterial = _scrOriginalMaterial;
            }

            if (_scrMaterial != null)
            {
                UnityEngine.Object.Destroy(_scrMaterial);
            }

            _scrMaterial = null;
            _scrOriginalMaterial = null;
            _scrShow = ScreenShow.None;
            _scrBoundView = null;
        }

        /// <summary>
        /// The text and stroke objects are children of the sight root and go with it. The meshes
        /// and line material were created separately, and the label caches are cleared so a rebuild
        /// starts fresh.
        /// </summary>
        private void DestroySightLayer()
        {
            if (_scrSight != null)
            {
                UnityEngine.Object.Destroy(_scrSight);
            }

            if (_scrCardMesh != null)
            {
                UnityEngine.Object.Destroy(_scrCardMesh);
            }

            if (_scrTickMesh != null)
            {
                UnityEngine.Object.Destroy(_scrTickMesh);
            }

            if (_scrPointerMesh != null)
            {
                UnityEngine.Object.Destroy(_scrPointerMesh);
            }

            if (_scrLineMaterial != null)
            {
                UnityEngine.Object.Destroy(_scrLineMaterial);
            }

            _scrSight = null;
            _scrCardMesh = null;
            _scrTickMesh = null;
            _scrPointerMesh = null;
            _scrLineMaterial = null;
            _scrOperatorMarks = null;
            _scrTag = null;
            _scrSlot = null;
            _scrCaption = null;
            Array.Clear(_scrTapeLabels, 0, _scrTapeLabels.Length);
            Array.Clear(_scrTapeLabelShown, 0, _scrTapeLabelShown.Length);
            _scrModeSet = false;
        }

        /// <summary>
        /// The latest placement's outcome plus a count of placements since the last flush.
        /// </summary>
        private bool _truthLevelled;
        private float _truthFromY;
        private float _truthToY;
        private string _truthReason;
        private int _truthPlacements;

        /// <summary>
        /// Prefabs are ignored. Each call also feeds the layout watch, keeps only the latest reason
        /// and heights, counts the call and queues a flush.
        /// </summary>
        internal void NotePlacement(string reason, bool levelled, float fromY, float toY)
        {
            if (TurretConsoleFurnitureRegistry.IsPrefab(gameObject))
            {
                return;
            }

            TurretConsolePlacement.NoteAppliedLayout(
                ref _layoutWatch,
                ShipLayoutManager.CurrentLayout,
                Time.fixedTime);

            _truthPlacements++;
            _truthReason = reason;
            _truthLevelled = levelled;
            _truthFromY = fromY;
            _truthToY = toY;
            QueueTruthFlush();
        }

        // Placements are coalesced to one log line per frame.
        private void QueueTruthFlush()
        {
            // A flush is queued only when nothing is already queued, there is something to log,
            // references are resolved and the component can run coroutines.
            if (_truthFlushQueued || _truthPlacements == 0 || !_referencesResolved || !isActiveAndEnabled)
            {
                return;
            }

            _truthFlushQueued = true;
            StartCoroutine(FlushPlacementTruth());
        }

        private IEnumerator FlushPlacementTruth()
        {
            // Waits to the end of the frame, so every placement in the frame lands in one line.
            // For example, three calls give "placement x3: reason, levelled 0.100 -> 0.250".
            yield return EndOfFrame;
            _truthFlushQueued = false;
            int count = _truthPlacements;
            _truthPlacements = 0;
            if (count == 0)
            {
                yield break;
            }

            string outcome = _truthLevelled
                ? string.Format("levelled {0:F3} -> {1:F3}", _truthFromY, _truthToY)
                : "kept";
            LogTruth(count > 1
                ? string.Format("placement x{0}: {1}, {2}", count, _truthReason, outcome)
                : "placement: " + _truthReason + ", " + outcome);
        }

        private void TickTruth()
        {
            // A placement that landed while the component was off never ran its own
            // coroutine; the first tick back picks the queue up.
            QueueTruthFlush();

            // "first-ready" is logged once per instance, the first time the ship reports the
            // console ready.
            if (!_truthFirstReadyLogged && ShipSystemsController.IsTurretConsoleShipReady())
            {
                _truthFirstReadyLogged = true;
                LogTruth("first-ready");
            }

            TickLayoutRelevel();
        }

        /// <summary>
        /// Watches for a layout change. Once armed, and once TakeLayoutRelevel says the ship is
        /// ready and the geometry is live, it either leaves the console to the host's follow or
        /// levels the screen height and reprojects.
        /// </summary>
        private void TickLayoutRelevel()
        {
            TurretConsolePlacement.NoteAppliedLayout(
                ref _layoutWatch,
                ShipLayoutManager.CurrentLayout,
                Time.fixedTime);
            if (!_layoutWatch.Armed)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            // Live geometry means no furniture suction, a parent that is active, no local
            // placement, and a console not in storage.
            bool liveGeometry = round != null
                && !round.suckingFurnitureOutOfShip
                && _parent != null
                && !_parent.disableObject
                && !IsLocallyPlacing()
                && !TurretConsoleFurnitureRegistry.IsStored();
            if (!TurretConsolePlacement.TakeLayoutRelevel(
                    ref _layoutWatch,
                    Time.fixedTime,
                    ShipSystemsController.IsTurretConsoleShipReady(),
                    liveGeometry))
            {
                return;
            }

            ShipLayoutType layout = _layoutWatch.Layout;

            // Yaw of the recorded rotation offset, compared against the follow's default yaw.
            float recordedYaw = TurretConsolePlacement.YawOf(
                Quaternion.Euler(_parent.rotationOffset) * Vector3.forward);
            bool server = ShipFurnitureUnlockable.IsServerRuntime();
            Vector3 followOffset = default;
            float followYaw = 0f;
            // Only a server looks up the follow default; a client passes followSolved false.
            bool followSolved = server
                && ShipSystemsController.TryGetTurretConsoleFollowDefault(this, out followOffset, out followYaw);
            if (TurretConsolePlacement.LayoutRelevelLeftToFollow(
                    server,
                    followSolved,
                    _parent.positionOffset,
                    recordedYaw,
                    followOffset,
                    followYaw))
            {
                LogTruth(string.Format(
                    "layout-change {0}: at the follow's default, left to the host's follow",
                    layout));
                return;
            }

            float fromY;
            float toY;
            // A successful level moves the console, so NotifyMoved reprojects the stand and
            // re-registers it.
            bool levelled = TurretConsoleFurnitureRegistry.TryEnforceScreenHeight(_parent, out fromY, out toY);
            if (levelled)
            {
                NotifyMoved();
            }

            LogTruth(levelled
                ? string.Format(
                    "layout-change {0}: levelled {1:F3} -> {2:F3}",
                    layout,
                    fromY,
                    toY)
                : string.Format("layout-change {0}: kept", layout));
        }

        private void ResetTruthOnDisable()
        {
            // Only the queued flag is cleared; pending placement counts stay and are flushed after
            // re-enable.
            _truthFlushQueued = false;
        }

        /// <summary>
        /// Logs one line of placement state: host or client, root height, the floor hit under the
        /// recorded stand, the recorded offset, the screen height and the elevator pose.
        /// </summary>
        internal void LogTruth(string trigger)
        {
            StartOfRound round = StartOfRound.Instance;
            Transform elevator = round != null ? round.elevatorTransform : null;
            string who = ShipFurnitureUnlockable.IsServerRuntime() ? "host" : "client";
            float rootY = transform.position.y;
            string hit = "none";
            string delta = "none";
            string offset = "none";
            if (elevator != null && _parent != null)
            {
                Vector3 recorded = _parent.positionOffset;
                float recordedYaw = TurretConsolePlacement.YawOf(
                    Quaternion.Euler(_parent.rotationOffset) * Vector3.forward);
                float heightFromUnder;
                if (TurretConsoleFurnitureRegistry.TryProbeFloorUnderStand(
                        elevator,
                        recorded,
                        recordedYaw,
                        transform,
                        out heightFromUnder,
                        out Vector3 hitPoint))
                {
                    hit = hitPoint.y.ToString("F3");
                    // The delta is the root height minus the hit height; for example, root 1.250
                    // over a hit at 0.400 logs 0.850.
                    heightFromUnder = rootY - hitPoint.y;
                    delta = heightFromUnder.ToString("F3");
                }

                offset = recorded.ToString("F3");
            }

            string screen = ScreenRenderer != null
                ? string.Format(
                    "{0:F3} bounds {1:F3}",
                    ScreenRenderer.transform.position.y,
                    ScreenRenderer.bounds.center.y)
                : "none";
            string elevatorText = elevator != null
                ? string.Format(
                    "{0:F3} scale {1:F3}",
                    elevator.position,
                    elevator.lossyScale)
                : "none";
            ShipSystemsBootstrap.Log?.LogInfo(
                "[MITEZOShipSystems.TurretConsole] Console truth ("
                + trigger + ", " + who + ", root y " + rootY.ToString("F3")
                + ", ship floor y " + hit + ", delta " + delta + ", "
                + "offset " + offset + ", screen y " + screen + ", elevator " + elevatorText + ").");
        }
    }
}
