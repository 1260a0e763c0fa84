/*
 * Runs the two wall guns end to end on every peer. Spawn builds each side's model, feed camera,
 * lamp, audio and paint. Tick then eases the aim, renders the operator's feed and flies shells. A
 * client sends claim, select, aim and shot requests to the host as named messages. The host checks
 * them through Authority, simulates each accepted shell along a gravity arc and sends back state,
 * aim and shot results, which every peer applies with the same Apply methods. Shared state sits in
 * the Guns array (indexed by the side's integer value, port first), the Shells slots and scratch
 * buffers reused by the physics queries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Rendering;
using TelviVia.ShipSystems.Rendering.Outlines;
using TelviVia.ShipSystems.Upgrades.PaintJobs;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Environment;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.ShipSystems.Turret
{
    // Two independent guns on the ship's side walls; one operator at a time aims the
    // selected gun through its camera feed, and the host resolves every shot.
    internal static class ShipTurret
    {
        /// <summary>
        /// Marks "nobody operates". LocalClientId also returns it when the network is not
        /// listening, and a state with this ReplyTo is a plain broadcast rather than an answer to
        /// one client.
        /// </summary>
        private const ulong NoOperator = ulong.MaxValue;
        /// <summary>
        /// Used both as the feed camera's far clip and as the distance cutoff handed to the outline
        /// target rules.
        /// </summary>
        private const float ViewDistanceMetres = 260f;
        private const float CameraFieldOfView = 72f;
        private const float CameraNearClip = 0.03f;
        /// <summary>
        /// The feed texture is 512x384 with a 32-bit depth buffer; DebugDescribeGuns and
        /// DebugGetStatus print these sizes back.
        /// </summary>
        private const int ViewWidth = 512;
        private const int ViewHeight = 384;
        private const int ViewDepthBits = 32;
        /// <summary>
        /// The feed renders at most 30 times a second: each render pushes NextViewRenderAt about
        /// 0.033 s ahead.
        /// </summary>
        private const float ViewIntervalSeconds = 1f / 30f;
        /// <summary>
        /// One second after a view's first render, a 32x24 downsample of it is read back once to
        /// log its mean colour and a 16x12 luma map.
        /// </summary>
        private const float ViewCheckDelaySeconds = 1f;
        private const int ViewCheckWidth = 32;
        private const int ViewCheckHeight = 24;
        private const int ViewCheckMapColumns = 16;
        private const int ViewCheckMapRows = 12;
        /// <summary>
        /// Rate limit shared by client aim sends and host aim broadcasts: at most one every 0.05 s,
        /// so 20 per second per gun.
        /// </summary>
        private const float AimSendIntervalSeconds = 0.05f;
        /// <summary>
        /// A shot request blocks the next one for up to 1 s, or until ApplyShotResult clears the
        /// block for this requester.
        /// </summary>
        private const float ShotPendingSeconds = 1f;
        /// <summary>
        /// TickVisual closes 1 - exp(-12 * dt) of the remaining gap each frame. At 60 fps that is
        /// about 18 percent per frame, and the result does not depend on the frame rate.
        /// </summary>
        private const float AimEasePerSecond = 12f;

        /// <summary>
        /// Upgrade level. SetLevel clamps negatives to 0, and IsUnlocked needs at least 1.
        /// </summary>
        private static int _level;
        /// <summary>
        /// The single per-frame component. EnsureTick moves it to a new root when the ship root
        /// changes.
        /// </summary>
        private static ShipTurretTick _tick;
        /// <summary>
        /// Scratch CPU texture for the feed check. SampleViewMean creates it and EndViewCheck
        /// destroys it, so it exists only while a check is sampling.
        /// </summary>
        private static Texture2D _viewCheckPixels;
        private static bool _debugPreview;
        private static TurretSide _debugPreviewSide;
        /// <summary>
        /// The side the host last published as selected. Clients and other viewers show it when
        /// they are not operating themselves.
        /// </summary>
        private static TurretSide _hostSide;
        /// <summary>
        /// False until the first state arrives. That first ApplyState snaps the visual aim to the
        /// host's aim instead of easing toward it.
        /// </summary>
        private static bool _hasState;
        private static TurretSide _localSide;
        /// <summary>
        /// Set when this peer asks to operate. Cleared by ReleaseOperator, or by ApplyState when a
        /// host reply leaves someone else operating and no claim is still awaiting an answer.
        /// </summary>
        private static bool _localClaimIntent;
        /// <summary>
        /// Claim requests still waiting for a state addressed to this client. An earlier refusal
        /// cannot clear the intent while a later claim is in flight.
        /// </summary>
        private static int _pendingClaims;
        private static string _lastDebugAction;

        /// <summary>
        /// The sweep report lists at most 40 contacts per group; any rest is summed up as "... N
        /// more".
        /// </summary>
        private const int SweepContactLineCap = 40;
        /// <summary>
        /// Smaller sweep steps are refused. A 1 degree step across a ±90 degree yaw already gives
        /// 181 yaw values, each tried at every pitch.
        /// </summary>
        private const float SweepMinStepDeg = 1f;

        /// <summary>
        /// Named-message channels. NetworkHandlers maps each name to its receive handler; requests
        /// flow to the host, and state, aim and results flow back.
        /// </summary>
        internal const string MsgOperatorRequest = "PririVia.TurretOperatorRequest";
        internal const string MsgAim = "PririVia.TurretAim";
        internal const string MsgShotRequest = "PririVia.TurretShotRequest";
        internal const string MsgState = "PririVia.TurretState";
        internal const string MsgAimState = "PririVia.TurretAimState";
        internal const string MsgShotResult = "PririVia.TurretShotResult";

        /// <summary>
        /// Passed as the hit ID argument of HitEnemyOnLocalClient on every turret damage call.
        /// </summary>
        private const int TurretHitId = 4107;
        /// <summary>
        /// After each damaging blast, the "hpAfter" log waits until 0.5 s after the latest hit;
        /// HostTick writes it once that time passes.
        /// </summary>
        private const float ShotResultLogDelaySeconds = 0.5f;
        /// <summary>
        /// Shells that hit no enemy are summed up at most once every 2 s instead of one log line
        /// per shot.
        /// </summary>
        private const float ShotSummaryLogIntervalSeconds = 2f;
        private const string LogPrefix = "[ShipSystems.Turret] ";
        /// <summary>
        /// The blast's line-of-sight ray starts 0.15 m off the burst surface along its normal, so
        /// it begins outside the surface it burst on.
        /// </summary>
        private const float BlastLineOfSightLiftMetres = 0.15f;
        /// <summary>
        /// A blast damages at most 16 distinct enemies; further enemies in the overlap are skipped.
        /// </summary>
        private const int BlastEnemyCapacity = 16;
        /// <summary>
        /// At most 12 shells fly at once. A thirteenth launch bursts the one due soonest ahead of
        /// time to free its slot.
        /// </summary>
        private const int ShellCapacity = 12;

        /// <summary>
        /// Enemies damaged by the latest blasts that are waiting for their delayed hpAfter log
        /// line.
        /// </summary>
        private static int _shotResultEnemyCount;
        private static float _shotResultLogAt;
        private static float _nextShotSummaryLogAt;
        /// <summary>
        /// Shells without an enemy hit since the last summary, split into those that burst on
        /// something and those that reached the end of the arc.
        /// </summary>
        private static int _shotsBurstSinceSummary;
        private static int _shotsNoneSinceSummary;

        /// <summary>
        /// One selector shared by both guns, created the first time EnsureOutline succeeds.
        /// </summary>
        private static OutlineRendererSelector _outlineSelector;
        /// <summary>
        /// Latches once the outline shaders are found missing; no method here clears it, so later
        /// scans stop trying.
        /// </summary>
        private static bool _outlineUnavailable;
        /// <summary>
        /// The last logged outline numbers. LogOutlineScan skips a log when none of them changed.
        /// </summary>
        private static int _loggedOutlineEligible;
        private static int _loggedOutlineRenderers;
        private static OutlineCompositeStatus _loggedOutlineComposite;
        private static float _nextOutlineLogAt;
        private const float OutlineLogIntervalSeconds = 2f;

        /// <summary>
        /// The turn sound is cut off 0.38 s after it starts, even if the clip is longer.
        /// </summary>
        private const float RotateCueMaxSeconds = 0.38f;
        /// <summary>
        /// After 0.55 s without an aim change the last turn direction is forgotten, so the next
        /// move in the same direction plays the cue again.
        /// </summary>
        private const float AudioDirectionResetSeconds = 0.55f;
        /// <summary>
        /// The recoil envelope lasts 0.34 s. At its peak the barrel slides 0.12 m back and the
        /// pitch pivot kicks 4.6 degrees upward; the camera moves 0.03 m and 3.4 degrees.
        /// </summary>
        private const float RecoilDurationSeconds = 0.34f;
        private const float RecoilDistance = 0.12f;
        private const float RecoilPitchKick = -4.6f;
        private const float CameraRecoilDistance = 0.03f;
        private const float CameraRecoilPitch = -3.4f;

        private static Material _impactDustMaterial;
        private static Material _muzzleFlashMaterial;
        private static Material _muzzleSmokeMaterial;
        /// <summary>
        /// Records that the smoke material lookup already ran, so a failed bundle lookup is not
        /// repeated for each shot.
        /// </summary>
        private static bool _muzzleSmokeMaterialResolved;
        /// <summary>
        /// True only when the bundle smoke material was accepted. It turns on the 4x4 flipbook
        /// animation in CreateMuzzleSmoke.
        /// </summary>
        private static bool _smokeUsesFlipbook;
        private const string SmokeMaterialAddress = "assets/zenririx/shipsystems/shipturret/m_shipturret_smoke.mat";
        private static Texture2D _softParticleTexture;
        private static Shader _effectShader;
        private static bool _effectShaderResolved;
        /// <summary>
        /// When true, TickMuzzleSmoke fades each puff by writing a per-renderer colour instead of
        /// relying on the colour-over-lifetime module alone.
        /// </summary>
        private static bool _smokeUsesRendererAlpha;
        private static Gradient _smokeAlphaGradient;
        private static AnimationCurve _smokeSizeCurve;
        private static MaterialPropertyBlock _smokeProperties;
        private static AudioClip[] _fireClips;
        private static AudioClip _rotateClip;
        private static GameObject _visualPrefab;
        /// <summary>
        /// The bundle is tried once per asset lifetime; ReleaseAssets clears this so the next Spawn
        /// loads it again.
        /// </summary>
        private static bool _assetsLoadAttempted;
        /// <summary>
        /// The missing-parent warning for collider proxies is written once for the whole process.
        /// </summary>
        private static bool _colliderParentMissingLogged;
        /// <summary>
        /// One property block shared by both lamps. TickLamp reads the lamp's current block into it
        /// before changing the colour.
        /// </summary>
        private static MaterialPropertyBlock _lampBlock;

        internal static bool LocalClaimActive => _localClaimIntent;
        internal static bool IsUnlocked => _level >= 1;
        /// <summary>
        /// True while either side has a mount and a muzzle; IsAvailable and claims need only one
        /// spawned gun.
        /// </summary>
        internal static bool IsSpawned => Guns[0].IsSpawned || Guns[1].IsSpawned;
        internal static bool IsGunSpawned(TurretSide side) { TurretGun gun = GunOrNull(side); return gun != null && gun.IsSpawned; }

        /// <summary>
        /// Example: unlocked, spawned and powered, with no emergency protocol and StartOfRound out
        /// of its ship phase, gives true. With no StartOfRound instance, InShipPhase reports true,
        /// so the guns count as unavailable.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                if (!IsUnlocked || !IsSpawned || !ShipSystemsApi.IsShipPowerOnline()) return false;
                ShipSystemsController controller = ShipSystemsController.Instance;
                if (controller != null && controller.EmergencyProtocolActive) return false;
                return !InShipPhase();
            }
        }

        internal static ulong OperatorClientId => _operator;
        /// <summary>
        /// The NoOperator test matters because LocalClientId also returns NoOperator offline;
        /// without it an offline peer would match "nobody operates".
        /// </summary>
        internal static bool LocalIsOperator => _operator != NoOperator && _operator == LocalClientId();

        /// <summary>
        /// Needs both the host's word and this peer's wish. After a local release and before the
        /// host answers, the operator feed and input stop at once.
        /// </summary>
        private static bool LocalOperating => LocalIsOperator && _localClaimIntent;
        internal static TurretSide SelectedSide => TurretPeerRules.DisplayedSide(LocalOperating, _localSide, _hostSide);

        internal static TurretSide HostSelectedSide => _hostSide;

        internal static TurretSide LocalSelectedSide => _localSide;

        // Whose feed the local operator screen shows: the operating client's own pick, or
        // the debug preview's gun when no one operates.
        internal static TurretSide ScreenSide => LocalOperating ? _localSide : _debugPreviewSide;

        internal static float CooldownRemaining => GetCooldownRemaining(SelectedSide);
        /// <summary>
        /// Read from the cooldown end time that ApplyGunState and ApplyShotResult store in local
        /// realtime; never negative.
        /// </summary>
        internal static float GetCooldownRemaining(TurretSide side)
        {
            TurretGun gun = GunOrNull(side);
            return gun == null ? 0f : gun.CooldownRemaining;
        }

        internal static RenderTexture View => GetView(_localSide);
        /// <summary>
        /// Only the operating peer gets a texture, and only for its own selected, spawned gun;
        /// every other case returns null.
        /// </summary>
        internal static RenderTexture GetView(TurretSide side)
        {
            TurretGun gun = GunOrNull(side);
            if (gun == null || !LocalOperating || side != _localSide || !gun.IsSpawned) return null;
            return gun.View;
        }

        /// <summary>
        /// Unlike View, this also serves the debug preview when nobody operates, following
        /// ScreenSide.
        /// </summary>
        internal static RenderTexture ScreenView
        {
            get
            {
                if (!LocalOperating && !_debugPreview) return null;
                TurretGun gun = Guns[(int)ScreenSide];
                return gun.IsSpawned ? gun.View : null;
            }
        }

        internal static bool DebugPreviewActive => _debugPreview && IsGunSpawned(_debugPreviewSide);

        // The last feed check result (TurretViewDiagnostics.FormatViewCheck).
        internal static string LastViewCheck { get; private set; }

        // The last sky-path result (DescribeSkyCheck).
        internal static string LastSkyCheck { get; private set; }

        internal static Vector2 Aim => GetAim(SelectedSide);
        /// <summary>
        /// The operator sees its own not-yet-confirmed aim for its selected gun. Every other
        /// viewer, and the operator's other gun, shows the host's target aim.
        /// </summary>
        internal static Vector2 GetAim(TurretSide side)
        {
            TurretGun gun = GunOrNull(side);
            if (gun == null) return Vector2.zero;
            if (!LocalOperating || side != _localSide)
                return new Vector2(gun.TargetYaw, gun.TargetPitch);
            return new Vector2(gun.LocalYaw, gun.LocalPitch);
        }

        /// <summary>
        /// Negative levels are stored as 0; any value of 1 or more unlocks.
        /// </summary>
        internal static void SetLevel(int level) { _level = Math.Max(0, level); }

        internal static ShipLayoutType MountedLayout => Authority.MountedLayout;
        /// <summary>
        /// Only when Authority reports a real change does the host mark both guns, so HostTick
        /// rebroadcasts their aim at its next allowed time.
        /// </summary>
        internal static void SetMountedLayout(ShipLayoutType layout)
        {
            if (!Authority.SetMountedLayout(layout)) return;
            if (!IsServer()) return;
            for (int i = 0; i < Guns.Length; i++) Guns[i].HostAimDirty = true;
        }

        /// <summary>
        /// The preview turns on only for a spawned gun. Turning it off keeps the last side, so
        /// ScreenSide still names that gun.
        /// </summary>
        internal static void SetDebugPreview(bool on, TurretSide side)
        {
            _debugPreview = on && IsGunSpawned(side);
            if (_debugPreview) _debugPreviewSide = side;
        }

        /// <summary>
        /// Null and duplicate anchors are ignored. Each anchor is a point that BuildSenderFacts
        /// measures player distance to.
        /// </summary>
        internal static void RegisterConsole(Transform operatorAnchor)
        {
            if (operatorAnchor == null || Consoles.Contains(operatorAnchor)) return;
            Consoles.Add(operatorAnchor);
        }

        internal static void UnregisterConsole(Transform operatorAnchor)
        {
            // The cast tests for a true null reference, so an anchor whose object was already
            // destroyed, which Unity's == treats as null, is still removed.
            if ((object)operatorAnchor == null) return;
            Consoles.Remove(operatorAnchor);
        }

        /// <summary>
        /// The order matters: assets load before BuildVisual so the bundle prefab can be used, and
        /// rest poses are read from the model before any aim is applied. The audio sources need the
        /// mount set first. Calling Spawn for the second side reuses the tick and the loaded
        /// assets.
        /// </summary>
        internal static void Spawn(TurretSide side, Transform mount, Transform shipRoot)
        {
            TurretGun gun = GunOrNull(side);
            if (gun == null || mount == null || shipRoot == null) return;
            EnsureAssetsLoaded();
            gun.Mount = mount;

            Transform model = BuildVisual(gun, mount);
            gun.YawPivot = model.Find(ShipTurretRigContract.YawPivotPath);
            gun.PitchPivot = model.Find(ShipTurretRigContract.PitchPivotPath);
            gun.GunNode = model.Find(ShipTurretRigContract.GunPath);
            gun.Muzzle = model.Find(ShipTurretRigContract.MuzzlePath);
            // ApplyAim composes rest rotation times aim. Reading the rest pose after an aim had
            // been applied would count that aim twice.
            gun.YawRestRotation = gun.YawPivot.localRotation;
            gun.PitchRestRotation = gun.PitchPivot.localRotation;
            gun.GunRestPosition = gun.GunNode.localPosition;
            // The barrel's recoil direction in the parent's frame, compensated for the
            // parent's scale so the recoil distance stays in metres.
            Transform recoilParent = gun.GunNode.parent;
            // Example: a parent scale of 0.5 on z gives an axis of length 2. At full recoil the
            // local offset is 0.24 parent units, which is 0.12 m in the world.
            float parentScaleZ = recoilParent != null ? Mathf.Abs(recoilParent.lossyScale.z) : 1f;
            // A near-zero scale would divide toward infinity, so it falls back to 1.
            if (parentScaleZ < 1e-6f) parentScaleZ = 1f;
            gun.GunRecoilAxis = gun.GunNode.localRotation * Vector3.back / parentScaleZ;
            CreateCamera(gun, model.Find(ShipTurretRigContract.CameraPath));
            BindLamp(gun, model.Find(ShipTurretRigContract.StatusLampPath));
            BindPaint(model);
            EnsureAudioSources(gun);
            // A fresh model starts at the known target aim instead of swinging in from zero.
            gun.VisualYaw = gun.TargetYaw;
            gun.VisualPitch = gun.TargetPitch;
            ApplyAim(gun);
            EnsureTick(shipRoot);
            // Resetting the phase memory to the current value keeps HostTick from treating the
            // spawn frame as a phase entry and forcing a release.
            _lastInShipPhase = InShipPhase();
        }

        /// <summary>
        /// The camera sits under the rig's camera node and follows the pitch pivot. Because it is
        /// disabled, TickLocalOperator renders it itself into the gun's View texture.
        /// </summary>
        private static void CreateCamera(TurretGun gun, Transform cameraNode)
        {
            GameObject cameraObject = new GameObject("TurretCamera");
            cameraObject.transform.SetParent(cameraNode, false);
            cameraObject.transform.localPosition = Vector3.zero;
            cameraObject.transform.localRotation = Quaternion.identity;
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;                // rendered manually
            // Sky clear with the fallback colour as background; PromoteCamera then sets the HDRP
            // clear mode to match.
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.backgroundColor = CameraFallbackBackground;
            // The layer mask is built by TurretCameraRecipe from layer names, so layers missing
            // from the project resolve through LayerMask.NameToLayer.
            camera.cullingMask = TurretCameraRecipe.CullingMask(LayerMask.NameToLayer);
            camera.nearClipPlane = CameraNearClip;
            camera.farClipPlane = ViewDistanceMetres;
            camera.fieldOfView = CameraFieldOfView;
            gun.Camera = camera;
        }

        /// <summary>
        /// The order matters: the local operator is released while gun references still exist, then
        /// views and outlines go before ForgetModel drops the camera they use. On the host,
        /// HostForceRelease then clears any remote operator still recorded by Authority.
        /// </summary>
        internal static void OnDespawn()
        {
            ReleaseOperator();
            _debugPreview = false;
            ClearShells();
            for (int i = 0; i < Guns.Length; i++)
            {
                ReleaseView(Guns[i]);
                DestroyOutline(Guns[i]);
            }
            DestroyTick();
            ReleasePaint();
            DestroySpawnedMaterials();
            for (int i = 0; i < Guns.Length; i++)
            {
                ResetLamp(Guns[i]);
                Guns[i].ForgetModel();
            }

            if (IsServer())
                HostForceRelease();
        }

        /// <summary>
        /// The previous operator is read before clearing, so OperatorChanged fires only if someone
        /// actually operated. Consoles, the tick and loaded assets survive a session reset; only
        /// Teardown removes them.
        /// </summary>
        internal static void ResetSession()
        {
            ulong wasOperator = _operator;
            Authority.Reset();
            _operator = NoOperator;
            _hostSide = TurretSide.Port;
            _localSide = TurretSide.Port;
            _hasState = false;
            _localClaimIntent = false;
            _pendingClaims = 0;
            // True means that an early tick that is already in the ship phase is not treated as an
            // entry into it.
            _lastInShipPhase = true;
            Array.Clear(ShotResultEnemies, 0, ShotResultEnemies.Length);
            _shotResultEnemyCount = 0;
            _shotResultLogAt = 0f;
            _nextShotSummaryLogAt = 0f;
            _shotsBurstSinceSummary = 0;
            _shotsNoneSinceSummary = 0;
            ClearShells();
            _debugPreview = false;
            _debugPreviewSide = TurretSide.Port;
            for (int i = 0; i < Guns.Length; i++)
            {
                Guns[i].ResetSession();
                ReleaseView(Guns[i]);
                DestroyOutline(Guns[i]);
            }
            if (wasOperator != NoOperator)
                ShipTurretApi.RaiseOperatorChanged(NoOperator);
        }

        /// <summary>
        /// ResetSession plus everything a session reset keeps: the tick, the console anchors, paint
        /// bindings and all loaded or generated assets.
        /// </summary>
        internal static void Teardown()
        {
            ResetSession();
            DestroyTick();
            Consoles.Clear();
            ReleasePaint();
            ReleaseAssets();
        }

        /// <summary>
        /// Host work runs first, so aim and state changes it applies locally show in this frame's
        /// visuals. Shells use scaled Time.time, while networking, aim and view timing use realtime
        /// and visuals use unscaled delta time.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (IsServer()) HostTick(now);
            TickShells(Time.time);
            TickLocalOperator(now);

            float deltaTime = Time.unscaledDeltaTime;
            for (int i = 0; i < Guns.Length; i++)
            {
                TickVisual(Guns[i], deltaTime);
                TickLamp(Guns[i]);
            }
            TickAudioCues();
        }

        /// <summary>
        /// The request is clamped before the change is measured. Pushing against a limit gives a
        /// zero delta, so no send is queued and no turn cue plays.
        /// </summary>
        internal static void SetLocalAim(float yawDeg, float pitchDeg)
        {
            if (!LocalOperating) return;
            if (!IsFinite(yawDeg) || !IsFinite(pitchDeg)) return;
            TurretGun gun = Guns[(int)_localSide];
            TurretWallMount.ClampAim(_localSide, MountedLayout, yawDeg, pitchDeg, out float yaw, out float pitch);
            Vector2 delta = new Vector2(yaw - gun.LocalYaw, pitch - gun.LocalPitch);
            gun.LocalYaw = yaw;
            gun.LocalPitch = pitch;
            if (delta.sqrMagnitude <= 0f) return;
            gun.LocalAimDirty = true;
            PlayRotateCue(gun, delta);
        }

        /// <summary>
        /// Once a claim was made, any unsent aim for the old gun is sent before the switch so the
        /// host keeps its last position. If the select request cannot be sent, the local side stays
        /// unchanged and false is returned. Without a claim, the pick is only local and is sent
        /// with the next claim.
        /// </summary>
        internal static bool Select(TurretSide side)
        {
            if (!TurretSides.IsValid(side)) return false;
            if (side == _localSide) return true;

            TurretGun from = Guns[(int)_localSide];
            bool operating = LocalOperating;
            if (_localClaimIntent)
            {
                if (operating && from.LocalAimDirty)
                {
                    from.LocalAimDirty = false;
                    SendAim(from.Side, from.LocalYaw, from.LocalPitch);
                }
                if (!SendSelect(side)) return false;
            }

            _localSide = side;
            TurretGun to = Guns[(int)side];
            // The newly picked gun starts from the host's target aim, so the first local change is
            // a delta from where the gun really points.
            to.LocalYaw = to.TargetYaw;
            to.LocalPitch = to.TargetPitch;
            to.LocalAimDirty = false;
            if (operating)
            {
                from.LocalAimDirty = false;
                ReleaseView(from);
                EnsureView(to);
            }
            return true;
        }

        /// <summary>
        /// When the peer neither operates nor previews, every view is released on each tick; this
        /// does nothing once they are gone. Otherwise, per frame: the aim send is rate limited,
        /// then at 30 Hz the outline targets are scanned, the feed check is stepped, the camera
        /// renders, and outlines are composited onto the finished image.
        /// </summary>
        private static void TickLocalOperator(float now)
        {
            bool operating = LocalOperating;
            if (!operating && !DebugPreviewActive)
            {
                for (int i = 0; i < Guns.Length; i++)
                {
                    Guns[i].LocalAimDirty = false;
                    ReleaseView(Guns[i]);
                }
                return;
            }

            // The operator and a debug preview follow the picked gun; the other gun's
            // view is released.
            TurretGun screen = Guns[(int)ScreenSide];
            TurretGun hidden = Guns[(int)TurretSides.Other(screen.Side)];
            if (hidden.View != null) ReleaseView(hidden);

            if (operating && screen.LocalAimDirty && now >= screen.NextAimSendAt)
            {
                screen.LocalAimDirty = false;
                screen.NextAimSendAt = now + AimSendIntervalSeconds;
                SendAim(screen.Side, screen.LocalYaw, screen.LocalPitch);
            }

            EnsureView(screen);
            Camera camera = screen.Camera;
            // Also skipped while the camera's object is inactive in the hierarchy, so a hidden
            // model renders nothing.
            if (camera == null || now < screen.NextViewRenderAt || !camera.gameObject.activeInHierarchy) return;
            screen.NextViewRenderAt = now + ViewIntervalSeconds;

            ScanOutlineTargets(screen, now);

            // The flag is kept on the gun so CompositeOutline, later in this same frame, samples
            // the image before and after the outline pass.
            screen.ViewCheckSampling = StepViewCheck(screen, now);
            camera.targetTexture = screen.View;
            camera.rect = FullViewport;
            FollowGameplayVolumes(camera);
            camera.Render();
            CompositeOutline(screen);
        }

        /// <summary>
        /// The operator's own selected gun shows the raw local aim with no easing, so its feed
        /// responds on the same frame. All other guns ease toward the host's target.
        /// </summary>
        private static void TickVisual(TurretGun gun, float deltaTime)
        {
            if (LocalOperating && gun.Side == _localSide)
            {
                gun.VisualYaw = gun.LocalYaw;
                gun.VisualPitch = gun.LocalPitch;
            }
            else
            {
                float blend = 1f - Mathf.Exp(-AimEasePerSecond * deltaTime);
                gun.VisualYaw = Mathf.Lerp(gun.VisualYaw, gun.TargetYaw, blend);
                gun.VisualPitch = Mathf.Lerp(gun.VisualPitch, gun.TargetPitch, blend);
            }
            ApplyAim(gun);
        }

        /// <summary>
        /// Positive pitch is negated because Unity's positive rotation about X tilts forward. The
        /// kick is added in the same negative sense, so recoil lifts the barrel. The camera's own
        /// offset is applied relative to the camera node, so the view shakes with the barrel.
        /// </summary>
        private static void ApplyAim(TurretGun gun)
        {
            float recoil = GetCurrentRecoil01(gun);
            if (gun.YawPivot != null) gun.YawPivot.localRotation = gun.YawRestRotation * Quaternion.Euler(0f, gun.VisualYaw, 0f);
            if (gun.PitchPivot != null) gun.PitchPivot.localRotation = gun.PitchRestRotation * Quaternion.Euler(-gun.VisualPitch + RecoilPitchKick * recoil, 0f, 0f);
            if (gun.GunNode != null) gun.GunNode.localPosition = gun.GunRestPosition + gun.GunRecoilAxis * (RecoilDistance * recoil);
            if (gun.Camera != null)
            {
                gun.Camera.transform.localPosition = new Vector3(0f, 0f, -CameraRecoilDistance * recoil);
                gun.Camera.transform.localRotation = Quaternion.Euler(CameraRecoilPitch * recoil, 0f, 0f);
            }
        }

        /// <summary>
        /// Does nothing if a view already exists or the gun is unspawned. A new texture also arms
        /// the feed check, with due time 0 so the first render sets the real deadline.
        /// </summary>
        private static void EnsureView(TurretGun gun)
        {
            if (gun.View != null || !gun.IsSpawned) return;
            gun.View = new RenderTexture(ViewWidth, ViewHeight, ViewDepthBits, RenderTextureFormat.ARGB32)
            {
                name = gun.Side == TurretSide.Starboard ? "ZENRIRIX_ShipTurretView_Starboard" : "ZENRIRIX_ShipTurretView_Port",
                useMipMap = false,
                autoGenerateMips = false
            };
            gun.View.Create();
            // Due at once: the feed must never sit black after a session start.
            gun.NextViewRenderAt = 0f;
            if (gun.Camera != null)
            {
                PromoteCamera(gun.Camera);
                gun.Camera.targetTexture = gun.View;
            }
            gun.ViewCheckPending = true;
            gun.ViewCheckDueAt = 0f;
        }

        /// <summary>
        /// Adds HDRP camera data if it is absent, clears to sky with the fallback colour behind it,
        /// and applies the feed profile from CameraRenderProfile.
        /// </summary>
        private static void PromoteCamera(Camera camera)
        {
            HDAdditionalCameraData hd = camera.GetComponent<HDAdditionalCameraData>();
            if (hd == null) hd = camera.gameObject.AddComponent<HDAdditionalCameraData>();
            hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Sky;
            hd.backgroundColorHDR = CameraFallbackBackground;
            CameraRenderProfile.ApplyFeedProfile(camera, true, true, true);
        }

        // Volumes match volume layers against the mask and anchor of the local player's
        // gameplay camera, so the feed resolves the same volumes the player sees.
        private static void FollowGameplayVolumes(Camera camera)
        {
            HDAdditionalCameraData hd = camera.GetComponent<HDAdditionalCameraData>();
            if (hd == null) return;
            Camera gameplayCamera = LocalGameplayCamera();
            HDAdditionalCameraData gameplayHd = gameplayCamera != null ? gameplayCamera.GetComponent<HDAdditionalCameraData>() : null;
            hd.volumeLayerMask = TurretCameraRecipe.FeedVolumeLayerMask(gameplayHd != null, gameplayHd != null ? gameplayHd.volumeLayerMask.value : 0);
            hd.volumeAnchorOverride = gameplayCamera != null ? gameplayCamera.transform : null;
        }

        /// <summary>
        /// Null when there is no network manager or local player yet; the callers then fall back to
        /// the feed camera's own volume settings.
        /// </summary>
        private static Camera LocalGameplayCamera()
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB player = network != null ? network.localPlayerController : null;
            if (player == null) return null;
            return player.gameplayCamera;
        }

        /// <summary>
        /// Outline targets are cleared even when no texture exists. The camera lets go of the
        /// texture before the texture is released and destroyed, so it never renders into a freed
        /// target.
        /// </summary>
        private static void ReleaseView(TurretGun gun)
        {
            ReleaseOutline(gun);
            if (gun.View == null) return;
            EndViewCheck(gun);
            if (gun.Camera != null) gun.Camera.targetTexture = null;
            gun.View.Release();
            UnityEngine.Object.Destroy(gun.View);
            gun.View = null;
        }

        /// <summary>
        /// Two-phase timer. Example: the view is created and first rendered at t=10.0, which sets
        /// the due time to 11.0 and returns false; a render at 11.02 returns true. It keeps
        /// returning true until EndViewCheck clears the pending flag.
        /// </summary>
        private static bool StepViewCheck(TurretGun gun, float now)
        {
            if (!gun.ViewCheckPending) return false;
            if (gun.ViewCheckDueAt <= 0f)
            {
                gun.ViewCheckDueAt = now + ViewCheckDelaySeconds;
                return false;
            }
            return now >= gun.ViewCheckDueAt;
        }

        /// <summary>
        /// Blit scales the 512x384 feed down into a 32x24 temporary, and ReadPixels copies it into
        /// the CPU texture from the active render target. The previously active target is restored
        /// in finally, even if a step throws. The mean is taken over all 768 pixels.
        /// </summary>
        private static (float, float, float) SampleViewMean(TurretGun gun)
        {
            if (_viewCheckPixels == null)
            {
                _viewCheckPixels = new Texture2D(ViewCheckWidth, ViewCheckHeight, TextureFormat.RGBA32, false)
                {
                    name = "ZENRIRIX_ShipTurretViewCheck",
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            RenderTexture temporary = RenderTexture.GetTemporary(ViewCheckWidth, ViewCheckHeight, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(gun.View, temporary);
                RenderTexture.active = temporary;
                _viewCheckPixels.ReadPixels(new Rect(0f, 0f, ViewCheckWidth, ViewCheckHeight), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
            return TurretViewDiagnostics.MeanRgb(_viewCheckPixels.GetRawTextureData(), ViewCheckWidth * ViewCheckHeight);
        }

        /// <summary>
        /// Reads the same CPU pixels as the last SampleViewMean, so it must run after that sample
        /// and before EndViewCheck destroys them.
        /// </summary>
        private static string DescribeViewMap()
        {
            if (_viewCheckPixels == null) return "n/a";
            return TurretViewDiagnostics.FormatLumaMap(_viewCheckPixels.GetRawTextureData(), ViewCheckWidth, ViewCheckHeight, ViewCheckMapColumns, ViewCheckMapRows);
        }

        /// <summary>
        /// The check is ended first, so a throwing formatter cannot leave it running. The
        /// pre-outline map was already turned into a string, so destroying the pixels does not
        /// affect it. Both report lines are stored for DebugGetStatus and logged with the side's
        /// tag.
        /// </summary>
        private static void FinishViewCheck(TurretGun gun, (float, float, float) preOutline, (float, float, float) postOutline, string preOutlineMap)
        {
            EndViewCheck(gun);
            Camera camera = gun.Camera;
            HDAdditionalCameraData hd = camera.GetComponent<HDAdditionalCameraData>();
            string tag = "[" + TurretSides.Tag(gun.Side) + "] ";
            LastViewCheck = tag + TurretViewDiagnostics.FormatViewCheck(
                preOutline,
                postOutline,
                camera.enabled,
                camera.cullingMask,
                camera.farClipPlane,
                camera.targetTexture == gun.View,
                hd != null,
                CameraRenderProfile.RoleOf(camera).ToString().ToLowerInvariant(),
                EffectiveFrameSetting(hd, FrameSettingsField.ExposureControl),
                EffectiveFrameSetting(hd, FrameSettingsField.CustomPass),
                EffectiveFrameSetting(hd, FrameSettingsField.Postprocess),
                hd != null ? hd.volumeLayerMask.value : -1,
                DescribeVolumeExposure(),
                TurretViewDiagnostics.DescribeScreen());
            ModuleLog.ShipSystems.LogInfo(LogPrefix + LastViewCheck);
            LastSkyCheck = tag + DescribeSkyCheck(gun, hd, preOutlineMap);
            ModuleLog.ShipSystems.LogInfo(LogPrefix + LastSkyCheck);
        }

        /// <summary>
        /// Reads the volume stack that HDRP holds for the feed camera through HDCamera.GetOrCreate,
        /// not the global stack. Each component it does not find reports "n/a"; the view and
        /// viewport sizes help match the feed against what the player sees.
        /// </summary>
        private static string DescribeSkyCheck(TurretGun gun, HDAdditionalCameraData hdrp, string viewMap)
        {
            Camera camera = gun.Camera;
            Camera gameplayCamera = LocalGameplayCamera();
            HDAdditionalCameraData gameplayHd = gameplayCamera != null ? gameplayCamera.GetComponent<HDAdditionalCameraData>() : null;
            HDCamera hdCamera = HDCamera.GetOrCreate(camera, 0);
            VolumeStack stack = hdCamera.volumeStack;
            VisualEnvironment environment = stack != null ? stack.GetComponent<VisualEnvironment>() : null;
            VolumetricClouds clouds = stack != null ? stack.GetComponent<VolumetricClouds>() : null;
            Fog fog = stack != null ? stack.GetComponent<Fog>() : null;
            StartOfRound round = StartOfRound.Instance;
            Volume blackSky = round != null ? round.blackSkyVolume : null;
            Rect rect = camera.rect;
            Rect pixelRect = camera.pixelRect;
            RTHandleProperties handles = RTHandles.rtHandleProperties;
            return TurretViewDiagnostics.FormatSkyCheck(
                hdrp != null ? hdrp.volumeLayerMask.value : -1,
                hdrp != null && hdrp.volumeAnchorOverride != null ? hdrp.volumeAnchorOverride.name : "camera",
                TurretViewDiagnostics.FormatGameplayVolumes(gameplayCamera != null, gameplayHd != null, gameplayHd != null ? gameplayHd.volumeLayerMask.value : 0),
                environment != null ? TurretViewDiagnostics.SkyTypeName(environment.skyType.value) : "n/a",
                clouds != null ? clouds.enable.value.ToString() : "n/a",
                fog != null ? fog.enabled.value.ToString() : "n/a",
                blackSky != null ? blackSky.weight.ToString("0.##", CultureInfo.InvariantCulture) : "n/a",
                TurretViewDiagnostics.FormatRect(rect.x, rect.y, rect.width, rect.height),
                TurretViewDiagnostics.FormatRect(pixelRect.x, pixelRect.y, pixelRect.width, pixelRect.height),
                gun.View != null ? gun.View.width.ToString() + "x" + gun.View.height.ToString() : "none",
                hdCamera.actualWidth.ToString() + "x" + hdCamera.actualHeight.ToString(),
                TurretViewDiagnostics.FormatRtHandles(handles.currentRenderTargetSize.x, handles.currentRenderTargetSize.y, handles.currentViewportSize.x, handles.currentViewportSize.y, handles.rtHandleScale.x, handles.rtHandleScale.y),
                viewMap);
        }

        /// <summary>
        /// Clears all three check fields and destroys the shared pixel texture; the next check
        /// creates a new one.
        /// </summary>
        private static void EndViewCheck(TurretGun gun)
        {
            gun.ViewCheckPending = false;
            gun.ViewCheckSampling = false;
            gun.ViewCheckDueAt = 0f;
            if (_viewCheckPixels != null) UnityEngine.Object.Destroy(_viewCheckPixels);
            _viewCheckPixels = null;
        }

        /// <summary>
        /// HDRP applies a custom frame setting only when custom settings are on and that field's
        /// override bit is set. Example: custom settings on, Postprocess bit set and Postprocess
        /// disabled gives false. With the bit clear the result is true, whatever the custom value
        /// says.
        /// </summary>
        private static bool EffectiveFrameSetting(HDAdditionalCameraData hdrp, FrameSettingsField field)
        {
            if (hdrp == null || !hdrp.customRenderingSettings || !hdrp.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field])
                return true;
            return hdrp.renderingPathCustomFrameSettings.IsEnabled(field);
        }

        /// <summary>
        /// Reads the global volume stack's Exposure, not the feed camera's, for comparison with the
        /// player's view.
        /// </summary>
        private static string DescribeVolumeExposure()
        {
            VolumeStack stack = VolumeManager.instance.stack;
            Exposure exposure = stack != null ? stack.GetComponent<Exposure>() : null;
            if (exposure == null) return "n/a";
            return TurretViewDiagnostics.FormatVolumeExposure(exposure.mode.value.ToString(), exposure.fixedExposure.value);
        }

        /// <summary>
        /// Does nothing when the tick is already on this root. Leftover shells are cleared only
        /// when no tick existed; moving an existing tick to a new root keeps shells in flight.
        /// </summary>
        private static void EnsureTick(Transform shipRoot)
        {
            if (_tick != null && _tick.gameObject == shipRoot.gameObject) return;
            if (_tick == null) ClearShells();
            DestroyTick();
            _tick = shipRoot.gameObject.AddComponent<ShipTurretTick>();
        }

        /// <summary>
        /// Shells fly only while a tick exists. A peer with no spawned gun places the tick on
        /// StartOfRound's elevator transform, and without one the shell is dropped.
        /// </summary>
        private static bool EnsureShellTick()
        {
            if (_tick != null) return true;
            StartOfRound round = StartOfRound.Instance;
            Transform elevator = round != null ? round.elevatorTransform : null;
            if (elevator == null) return false;
            EnsureTick(elevator);
            return true;
        }

        private static void DestroyTick()
        {
            if (_tick != null) UnityEngine.Object.Destroy(_tick);
            _tick = null;
        }

        /// <summary>
        /// A missing StartOfRound counts as ship phase, which makes the guns unavailable and clears
        /// shells.
        /// </summary>
        private static bool InShipPhase()
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null || round.inShipPhase;
        }

        private static bool IsAlive(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        private static bool LocalPlayerAlive()
        {
            GameNetworkManager network = GameNetworkManager.Instance;
            return network != null && IsAlive(network.localPlayerController);
        }

        /// <summary>
        /// Returns NoOperator when the network is off, so comparisons against the operator id fail
        /// instead of matching.
        /// </summary>
        private static ulong LocalClientId()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return NoOperator;
            return manager.LocalClientId;
        }

        private static bool HasLiveConsole()
        {
            PruneConsoles();
            return Consoles.Count > 0;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip the entry that slides into a removed slot.
        /// </summary>
        private static void PruneConsoles()
        {
            for (int i = Consoles.Count - 1; i >= 0; i--)
            {
                if (Consoles[i] == null) Consoles.RemoveAt(i);
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Uses the currently displayed side, so the preview starts on whichever gun the screen
        /// would show.
        /// </summary>
        internal static void DebugSetPreview(bool on)
        {
            DebugSetPreview(on, SelectedSide);
        }

        /// <summary>
        /// Invalid sides are refused before SetDebugPreview. A valid but unspawned side leaves the
        /// preview off and logs a refusal either way.
        /// </summary>
        internal static void DebugSetPreview(bool on, TurretSide side)
        {
            if (!TurretSides.IsValid(side))
            {
                LogDebugAction("Debug: preview refused: side " + ((int)side).ToString() + " names no gun");
                return;
            }
            SetDebugPreview(on, side);
            string tag = TurretSides.Tag(side);
            LogDebugAction(!IsGunSpawned(side)
                ? "Debug: preview refused: " + tag + " not spawned"
                : on ? "Debug: preview on " + tag : "Debug: preview off");
        }

        /// <summary>
        /// The range is checked before the cast, because any int casts to the enum type, including
        /// values with no matching side.
        /// </summary>
        internal static void DebugPreviewGun(int sideId)
        {
            if (sideId < 0 || sideId >= 2)
            {
                LogDebugAction("Debug: preview refused: side " + sideId.ToString() + " names no gun");
                return;
            }
            DebugSetPreview(true, (TurretSide)sideId);
        }

        /// <summary>
        /// Shows, for each side, the pose stored in TurretWallMount for the current layout next to
        /// the mount's actual local pose, to spot layout mismatches.
        /// </summary>
        internal static void DebugDescribeMounts()
        {
            ShipLayoutType layout = ShipLayoutManager.CurrentLayout;
            StringBuilder text = new StringBuilder(256);
            text.Append("Debug wall mounts: layout=").Append(layout);
            for (int i = 0; i < Guns.Length; i++)
            {
                TurretGun gun = Guns[i];
                TurretWallPose pose = TurretWallMount.Get(gun.Side, layout);
                text.Append(' ').Append(TurretSides.Tag(gun.Side))
                    .Append(" table=").Append(DebugPose(pose))
                    .Append(" current=").Append(gun.Mount != null ? DebugPosition(gun.Mount.localPosition) + " yaw=" + DebugNumber(gun.Mount.localEulerAngles.y) : "none")
                    .Append(';');
            }
            LogDebugAction(text.ToString());
        }

        /// <summary>
        /// Names are parsed ignoring case. Enum.IsDefined also rejects numeric text such as "99",
        /// which TryParse accepts. A layout other than the current one shows only the stored poses,
        /// since no mount exists for it.
        /// </summary>
        internal static void DebugDescribeMounts(string layoutName)
        {
            if (string.IsNullOrEmpty(layoutName))
            {
                DebugDescribeMounts();
                return;
            }
            if (!Enum.TryParse(layoutName, true, out ShipLayoutType layout) || !Enum.IsDefined(typeof(ShipLayoutType), layout))
            {
                LogDebugAction("Debug wall mounts: unknown layout \"" + layoutName + "\"");
                return;
            }
            if (layout == ShipLayoutManager.CurrentLayout)
            {
                DebugDescribeMounts();
                return;
            }
            LogDebugAction("Debug wall mounts: layout=" + layout.ToString() + " (not applied) "
                + TurretSides.Tag(TurretSide.Port) + " table=" + DebugPose(TurretWallMount.Get(TurretSide.Port, layout)) + "; "
                + TurretSides.Tag(TurretSide.Starboard) + " table=" + DebugPose(TurretWallMount.Get(TurretSide.Starboard, layout)) + ";");
        }

        /// <summary>
        /// A multi-line snapshot per side, plus operator, selection, screen camera and the last
        /// feed, sky and debug results.
        /// </summary>
        internal static string DebugGetStatus()
        {
            StringBuilder text = new StringBuilder(768);
            text.Append("unlocked=").Append(IsUnlocked).Append(" spawned=").Append(IsSpawned).Append(" level=").Append(_level);
            text.Append("\nlayout=").Append(ShipLayoutManager.CurrentLayout);
            for (int i = 0; i < Guns.Length; i++)
            {
                TurretGun gun = Guns[i];
                text.Append("\n[").Append(TurretSides.Tag(gun.Side)).Append("] spawned=").Append(gun.IsSpawned)
                    .Append(" mount=").Append(gun.Mount != null ? DebugPosition(gun.Mount.localPosition) : "none")
                    .Append(" aim=").Append(DebugAim(gun.TargetYaw, gun.TargetPitch))
                    .Append(" cooldown=").Append(DebugNumber(gun.CooldownRemaining))
                    .Append(" view=").Append(gun.View != null ? gun.View.width.ToString() + "x" + gun.View.height.ToString() : "none");
            }
            text.Append("\noperator=").Append(DebugClient(OperatorClientId))
                .Append(" selected=").Append(TurretSides.Tag(SelectedSide))
                .Append(" localOperating=").Append(LocalOperating)
                .Append(" preview=").Append(DebugPreviewActive ? TurretSides.Tag(_debugPreviewSide) : "off");
            Camera camera = Guns[(int)ScreenSide].Camera;
            text.Append('\n');
            if (camera != null)
            {
                text.Append("screen camera [").Append(TurretSides.Tag(ScreenSide)).Append("] far=")
                    .Append(camera.farClipPlane.ToString("0.####", CultureInfo.InvariantCulture))
                    .Append(" cullingMask=0x").Append(camera.cullingMask.ToString("X8", CultureInfo.InvariantCulture));
            }
            else
            {
                text.Append("no camera");
            }
            text.Append("\nLast view check: ").Append(LastViewCheck ?? "none yet");
            text.Append("\nLast sky check: ").Append(LastSkyCheck ?? "none yet");
            text.Append("\nLast debug action: ").Append(_lastDebugAction ?? "none");
            text.Append("\nPer-gun poses, pivots, cameras and proxies: DescribeGuns()");
            return text.ToString();
        }

        /// <summary>
        /// On the host the aim and cooldown come straight from Authority; on clients the host
        /// columns read "n/a" and the cooldown comes from the locally mirrored value.
        /// </summary>
        internal static string DebugDescribeGuns()
        {
            StringBuilder text = new StringBuilder(2048);
            bool host = IsServer();
            text.Append("layout=").Append(ShipLayoutManager.CurrentLayout)
                .Append(" mountedLayout=").Append(MountedLayout)
                .Append(" level=").Append(_level)
                .Append(" host=").Append(host)
                .Append(" operator=").Append(DebugClient(OperatorClientId))
                .Append(" hostSelected=").Append(TurretSides.Tag(host ? Authority.SelectedSide : _hostSide))
                .Append(" localSelected=").Append(TurretSides.Tag(_localSide))
                .Append(" selected=").Append(TurretSides.Tag(SelectedSide))
                .Append(" localOperating=").Append(LocalOperating)
                .Append(" preview=").Append(DebugPreviewActive ? TurretSides.Tag(_debugPreviewSide) : "off");
            for (int i = 0; i < Guns.Length; i++)
            {
                TurretGun gun = Guns[i];
                TurretSide side = gun.Side;
                text.Append("\n[").Append(TurretSides.Tag(side)).Append("] side=").Append((int)side).Append(" spawned=").Append(gun.IsSpawned);
                Transform mount = gun.Mount;
                if (mount != null)
                {
                    text.Append("\n  mount local=").Append(DebugPosition(mount.localPosition))
                        .Append(" yaw=").Append(DebugNumber(mount.localEulerAngles.y))
                        .Append(" world=").Append(DebugPosition(mount.position))
                        .Append(" fwd=").Append(DebugPosition(mount.forward));
                }
                else
                {
                    text.Append("\n  mount none");
                }
                text.Append("\n  yawPivot=").Append(DebugWorld(gun.YawPivot)).Append(" pitchPivot=").Append(DebugWorld(gun.PitchPivot));
                text.Append("\n  muzzle=").Append(DebugWorld(gun.Muzzle)).Append(" fwd=").Append(gun.Muzzle != null ? DebugPosition(gun.Muzzle.forward) : "none");
                Transform cameraTransform = gun.Camera != null ? gun.Camera.transform : null;
                text.Append("\n  camera=").Append(DebugWorld(cameraTransform))
                    .Append(" fwd=").Append(cameraTransform != null ? DebugPosition(cameraTransform.forward) : "none")
                    .Append(" view=").Append(gun.View != null ? "on" : "off");
                text.Append("\n  aim host=").Append(host ? DebugAim(Authority.Yaw(side), Authority.Pitch(side)) : "n/a")
                    .Append(" target=").Append(DebugAim(gun.TargetYaw, gun.TargetPitch))
                    .Append(" visual=").Append(DebugAim(gun.VisualYaw, gun.VisualPitch))
                    .Append(" local=").Append(DebugAim(gun.LocalYaw, gun.LocalPitch))
                    .Append(" yawLimit=").Append(DebugNumber(TurretWallMount.YawLimitDeg(side)))
                    .Append(" pitchFloor=").Append(DebugNumber(TurretWallMount.PitchMinDeg(side, MountedLayout, gun.TargetYaw)))
                    .Append(" cooldown=").Append(DebugNumber(host ? Authority.CooldownRemaining(side, Time.realtimeSinceStartup) : gun.CooldownRemaining));
                BoxCollider[] proxies = gun.Proxies;
                text.Append("\n  proxies=").Append(proxies.Length);
                for (int p = 0; p < proxies.Length; p++)
                {
                    BoxCollider proxy = proxies[p];
                    if (proxy == null)
                    {
                        text.Append("\n    destroyed");
                    }
                    else
                    {
                        Bounds bounds = proxy.bounds;
                        text.Append("\n    ").Append(proxy.gameObject.name)
                            .Append(" layer=").Append(proxy.gameObject.layer)
                            .Append(" enabled=").Append(proxy.enabled && proxy.gameObject.activeInHierarchy)
                            .Append(" trigger=").Append(proxy.isTrigger)
                            .Append(" min=").Append(DebugPosition(bounds.min))
                            .Append(" max=").Append(DebugPosition(bounds.max));
                    }
                }
            }
            string result = text.ToString();
            LogDebugAction("Debug: describe guns:\n" + result);
            return result;
        }

        /// <summary>
        /// Reports the unclamped solution, whether it lies inside the yaw limit and the pitch
        /// range, and the clamped pose. The pitch floor is looked up at the clamped yaw, which is
        /// the one the gun could actually take.
        /// </summary>
        internal static string DebugSolveAim(int sideId, float wx, float wy, float wz)
        {
            if (sideId < 0 || sideId >= 2)
                return LogDebugResult("Debug: solve aim refused: side " + sideId.ToString() + " names no gun");
            TurretSide side = (TurretSide)sideId;
            TurretGun gun = Guns[sideId];
            if (gun.YawPivot == null || gun.PitchPivot == null || gun.Muzzle == null)
                return LogDebugResult("Debug: solve aim refused: " + TurretSides.Tag(side) + " not spawned");
            if (!IsFinite(wx) || !IsFinite(wy) || !IsFinite(wz))
                return LogDebugResult("Debug: solve aim refused: non-finite point");
            Vector3 target = new Vector3(wx, wy, wz);
            if (!TrySolveAim(gun, target, out float yaw, out float pitch))
                return LogDebugResult("Debug: solve aim " + TurretSides.Tag(side) + ": no solution (point on the pitch axis or the muzzle has no pitch reach)");
            float yawLimit = TurretWallMount.YawLimitDeg(side);
            ShipLayoutType layout = MountedLayout;
            TurretWallMount.ClampAim(side, layout, yaw, pitch, out float clampedYaw, out float clampedPitch);
            float pitchFloor = TurretWallMount.PitchMinDeg(side, layout, clampedYaw);
            bool yawInside = Mathf.Abs(yaw) <= yawLimit;
            bool pitchInside = pitch >= pitchFloor && pitch <= ShipTurretAuthority.PitchMaxDeg;
            return LogDebugResult("Debug: solve aim " + TurretSides.Tag(side)
                + " target=" + DebugPosition(target)
                + " yaw=" + DebugNumber(yaw)
                + " pitch=" + DebugNumber(pitch)
                + " inside=" + (yawInside && pitchInside).ToString()
                + " yawInside=" + yawInside.ToString() + " (limit " + DebugNumber(yawLimit) + ")"
                + " pitchInside=" + pitchInside.ToString() + " (" + DebugNumber(pitchFloor) + ".." + DebugNumber(ShipTurretAuthority.PitchMaxDeg) + " on " + layout.ToString() + ")"
                + " clamped=" + DebugAim(clampedYaw, clampedPitch));
        }

        /// <summary>
        /// Host only, and Authority refuses it while someone operates or for non-finite input. On
        /// success the gun is flagged so HostTick broadcasts the new aim.
        /// </summary>
        internal static string DebugAimGun(int sideId, float yawDeg, float pitchDeg)
        {
            if (!IsServer())
                return LogDebugResult("Debug: aim refused: host only");
            if (sideId < 0 || sideId >= 2)
                return LogDebugResult("Debug: aim refused: side " + sideId.ToString() + " names no gun");
            TurretSide side = (TurretSide)sideId;
            if (!Authority.TryDebugAim(side, yawDeg, pitchDeg))
                return LogDebugResult("Debug: aim " + TurretSides.Tag(side) + " refused: someone operates or the aim is not finite");
            Guns[sideId].HostAimDirty = true;
            return LogDebugResult("Debug: aim " + TurretSides.Tag(side) + " requested=" + DebugAim(yawDeg, pitchDeg) + " applied=" + DebugAim(Authority.Yaw(side), Authority.Pitch(side)));
        }

        /// <summary>
        /// Steps the visual pose through the whole yaw and pitch envelope and overlap-tests the
        /// proxy boxes at each pose. The original visual aim is restored in finally, so even a
        /// throwing query leaves the model where it was. Poses below the layout's pitch floor are
        /// counted apart from allowed ones.
        /// </summary>
        internal static string DebugSweepClearance(int sideId, float stepDeg)
        {
            if (!IsServer())
                return LogDebugResult("Debug: sweep refused: host only");
            if (sideId < 0 || sideId >= 2)
                return LogDebugResult("Debug: sweep refused: side " + sideId.ToString() + " names no gun");
            if (Authority.OperatorClientId != NoOperator)
                return LogDebugResult("Debug: sweep refused: someone operates");
            if (!IsFinite(stepDeg) || stepDeg < SweepMinStepDeg)
                return LogDebugResult("Debug: sweep refused: the step must be at least " + DebugNumber(SweepMinStepDeg) + " degrees");
            TurretSide side = (TurretSide)sideId;
            TurretGun gun = Guns[sideId];
            List<BoxCollider> boxes = SweepBoxes(gun);
            if (!gun.IsSpawned || gun.YawPivot == null || gun.PitchPivot == null || boxes.Count == 0)
                return LogDebugResult("Debug: sweep refused: " + TurretSides.Tag(side) + " not spawned");

            ShipLayoutType layout = MountedLayout;
            float yawLimit = TurretWallMount.YawLimitDeg(side);
            // Example: a 35 degree limit with a 10 degree step gives yaws -35, -25, -15, -5, 5,
            // 15, 25, 35.
            List<float> yaws = SweepValues(-yawLimit, yawLimit, stepDeg);
            List<float> pitches = SweepValues(ShipTurretAuthority.PitchMinDeg, ShipTurretAuthority.PitchMaxDeg, stepDeg);
            List<string> allowedContacts = new List<string>();
            List<string> belowContacts = new List<string>();
            int allowedPoses = 0;
            int belowPoses = 0;
            float savedYaw = gun.VisualYaw;
            float savedPitch = gun.VisualPitch;
            try
            {
                for (int y = 0; y < yaws.Count; y++)
                {
                    float yaw = yaws[y];
                    float floor = TurretWallMount.PitchMinDeg(side, layout, yaw);
                    List<float> posePitches = new List<float>(pitches);
                    // The per-yaw floor is added to the pitch list unless a value within 0.001
                    // degrees already exists, so the boundary pose is always tested.
                    if (!posePitches.Exists(pitch => Mathf.Abs(pitch - floor) < 0.001f))
                    {
                        posePitches.Add(floor);
                        posePitches.Sort();
                    }
                    for (int p = 0; p < posePitches.Count; p++)
                    {
                        bool allowed = posePitches[p] >= floor;
                        if (allowed) allowedPoses++;
                        else belowPoses++;
                        SweepPose(gun, yaw, posePitches[p], boxes, allowed ? allowedContacts : belowContacts);
                    }
                }
            }
            finally
            {
                gun.VisualYaw = savedYaw;
                gun.VisualPitch = savedPitch;
                ApplyAim(gun);
                Physics.SyncTransforms();
            }

            StringBuilder text = new StringBuilder(4096);
            text.Append("Debug: sweep ").Append(TurretSides.Tag(side))
                .Append(" layout=").Append(layout)
                .Append(" step=").Append(DebugNumber(stepDeg))
                .Append(" envelope yaw ").Append(DebugNumber(-yawLimit)).Append("..").Append(DebugNumber(yawLimit))
                .Append(" pitch ").Append(DebugNumber(ShipTurretAuthority.PitchMinDeg)).Append("..").Append(DebugNumber(ShipTurretAuthority.PitchMaxDeg));
            AppendSweepFloors(text, side, layout);
            AppendSweepContacts(text, "allowed", allowedPoses, allowedContacts);
            AppendSweepContacts(text, "below the floor", belowPoses, belowContacts);
            return LogDebugResult(text.ToString());
        }

        /// <summary>
        /// Keeps only proxies whose name, with the rig prefix stripped, is one of the three moving
        /// parts in SweepProxyNames.
        /// </summary>
        private static List<BoxCollider> SweepBoxes(TurretGun gun)
        {
            List<BoxCollider> boxes = new List<BoxCollider>(SweepProxyNames.Length);
            BoxCollider[] proxies = gun.Proxies;
            for (int i = 0; i < proxies.Length; i++)
            {
                if (proxies[i] != null && Array.IndexOf(SweepProxyNames, SweepProxyName(proxies[i])) >= 0)
                    boxes.Add(proxies[i]);
            }
            return boxes;
        }

        /// <summary>
        /// SyncTransforms pushes the new pivot pose into physics; without it the overlap would test
        /// the colliders where they were last synced. Half extents use the absolute world scale, so
        /// mirrored parents still give positive sizes. Triggers, the guns' own parts, players and
        /// the two ignored layers are skipped, and each box reports at most 64 colliders.
        /// </summary>
        private static void SweepPose(TurretGun gun, float yaw, float pitch, List<BoxCollider> boxes, List<string> contacts)
        {
            gun.VisualYaw = yaw;
            gun.VisualPitch = pitch;
            ApplyAim(gun);
            Physics.SyncTransforms();
            for (int i = 0; i < boxes.Count; i++)
            {
                BoxCollider box = boxes[i];
                Transform boxTransform = box.transform;
                Vector3 scale = boxTransform.lossyScale;
                Vector3 halfExtents = Vector3.Scale(box.size * 0.5f, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                int count = Physics.OverlapBoxNonAlloc(boxTransform.TransformPoint(box.center), halfExtents, SweepHits, boxTransform.rotation, -1, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < count; h++)
                {
                    Collider hit = SweepHits[h];
                    if (hit == null || IsShotIgnored(hit)) continue;
                    if (Array.IndexOf(SweepIgnoredLayers, LayerMask.LayerToName(hit.gameObject.layer)) >= 0) continue;
                    contacts.Add(DebugNumber(yaw) + "/" + DebugNumber(pitch) + " " + SweepProxyName(box) + " " + hit.name + "@" + SweepLayerName(hit.gameObject.layer));
                }
            }
        }

        /// <summary>
        /// The end value is always added. Example: from -30 to 30 in steps of 25 gives -30, -5, 20,
        /// 30. A range narrower than 0.001 gives only the end value.
        /// </summary>
        private static List<float> SweepValues(float from, float to, float step)
        {
            List<float> values = new List<float>();
            for (int i = 0; ; i++)
            {
                float value = from + i * step;
                if (value >= to - 0.001f) break;
                values.Add(value);
            }
            values.Add(to);
            return values;
        }

        /// <summary>
        /// Appends each floor band for this side and layout; a band with an infinite upper bound
        /// prints without "up to".
        /// </summary>
        private static void AppendSweepFloors(StringBuilder text, TurretSide side, ShipLayoutType layout)
        {
            TurretPitchFloor[] floors = TurretWallMount.PitchFloors;
            for (int i = 0; i < floors.Length; i++)
            {
                if (floors[i].Side != side || floors[i].Layout != layout) continue;
                text.Append(", floor ").Append(DebugNumber(floors[i].MinPitchDeg)).Append(" for yaw > ").Append(DebugNumber(floors[i].YawAboveDeg));
                if (!float.IsPositiveInfinity(floors[i].YawUpToDeg))
                    text.Append(" up to ").Append(DebugNumber(floors[i].YawUpToDeg));
            }
        }

        /// <summary>
        /// "clear" is added only when some poses were tested and none touched anything; with no
        /// poses the line ends at the counts.
        /// </summary>
        private static void AppendSweepContacts(StringBuilder text, string label, int poses, List<string> contacts)
        {
            text.Append('\n').Append(label).Append(": poses=").Append(poses).Append(" contacts=").Append(contacts.Count);
            if (contacts.Count == 0)
            {
                text.Append(poses > 0 ? " clear" : string.Empty);
                return;
            }
            int shown = Math.Min(contacts.Count, SweepContactLineCap);
            for (int i = 0; i < shown; i++)
                text.Append("\n  ").Append(contacts[i]);
            if (contacts.Count > shown)
                text.Append("\n  ... ").Append(contacts.Count - shown).Append(" more");
        }

        private static string SweepProxyName(BoxCollider box)
        {
            string name = box.gameObject.name;
            if (!name.StartsWith(ShipTurretRigContract.ColliderProxyPrefix, StringComparison.Ordinal)) return name;
            return name.Substring(ShipTurretRigContract.ColliderProxyPrefix.Length);
        }

        private static string SweepLayerName(int layer)
        {
            string name = LayerMask.LayerToName(layer);
            if (!string.IsNullOrEmpty(name)) return name;
            return layer.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The muzzle's local rotation is taken as its direction in the pitch pivot's frame. Its
        /// height after pitch p is constantTerm + amplitude * cos(p - phase), so pitch = phase ±
        /// acos((target height - constantTerm) / amplitude). Yaw is then the heading difference
        /// between the target and the pitched muzzle. Because the pitch pivot sits off the yaw
        /// axis, its position shifts with yaw; four passes starting from yaw 0 refine it.
        /// </summary>
        private static bool TrySolveAim(TurretGun gun, Vector3 worldTarget, out float yawDeg, out float pitchDeg)
        {
            yawDeg = 0f;
            pitchDeg = 0f;
            Transform yawParent = gun.YawPivot.parent;
            Quaternion parentRotation = yawParent != null ? yawParent.rotation : Quaternion.identity;
            Vector3 pivotOffset = gun.PitchPivot.position - gun.YawPivot.position;
            Quaternion yawRotation = gun.YawPivot.rotation;
            Vector3 muzzleForward = gun.Muzzle.localRotation * Vector3.forward;
            float constantTerm = (gun.PitchRestRotation * new Vector3(muzzleForward.x, 0f, 0f)).y;
            float cosTerm = (gun.PitchRestRotation * new Vector3(0f, muzzleForward.y, muzzleForward.z)).y;
            float sinTerm = (gun.PitchRestRotation * new Vector3(0f, muzzleForward.z, -muzzleForward.y)).y;
            float amplitude = Mathf.Sqrt(cosTerm * cosTerm + sinTerm * sinTerm);
            // A muzzle parallel to the pitch axis cannot change height with pitch, so no pitch
            // solves it.
            if (amplitude < 1e-6f) return false;
            float phase = Mathf.Atan2(sinTerm, cosTerm);
            for (int iteration = 0; iteration < 4; iteration++)
            {
                Quaternion aimedYaw = parentRotation * gun.YawRestRotation * Quaternion.Euler(0f, yawDeg, 0f);
                // Where the pitch pivot would sit at the candidate yaw: its current offset from
                // the yaw pivot, taken into the yaw pivot's frame and turned by the candidate yaw.
                Vector3 pitchPivot = gun.YawPivot.position + aimedYaw * (Quaternion.Inverse(yawRotation) * pivotOffset);
                Vector3 toTarget = Quaternion.Inverse(parentRotation) * (worldTarget - pitchPivot);
                // A target at the pitch pivot itself has no direction to aim along.
                if (toTarget.sqrMagnitude < 1e-10f) return false;
                Vector3 direction = Quaternion.Inverse(gun.YawRestRotation) * toTarget.normalized;
                // The clamp turns an unreachable height into the nearest reachable one (spread 0
                // or 180 degrees) instead of NaN.
                float spread = Mathf.Acos(Mathf.Clamp((direction.y - constantTerm) / amplitude, -1f, 1f));
                float pitchA = Mathf.DeltaAngle(0f, (phase + spread) * Mathf.Rad2Deg);
                float pitchB = Mathf.DeltaAngle(0f, (phase - spread) * Mathf.Rad2Deg);
                // Of the two pitch solutions, the one closer to level is kept.
                pitchDeg = Mathf.Abs(pitchA) <= Mathf.Abs(pitchB) ? pitchA : pitchB;
                Vector3 pitched = gun.PitchRestRotation * (Quaternion.Euler(-pitchDeg, 0f, 0f) * muzzleForward);
                // Yaw about the local Y axis leaves heights unchanged, so yaw is the target's
                // atan2(x, z) heading minus the pitched muzzle's heading.
                float yawRad = Mathf.Atan2(direction.x, direction.z) - Mathf.Atan2(pitched.x, pitched.z);
                yawDeg = Mathf.DeltaAngle(0f, yawRad * Mathf.Rad2Deg);
            }
            return true;
        }

        internal static bool TrySolveAim(TurretSide side, Vector3 worldTarget, out float yawDeg, out float pitchDeg)
        {
            yawDeg = 0f;
            pitchDeg = 0f;
            TurretGun gun = GunOrNull(side);
            // Needs every rig node the solver reads; an unspawned or partly built gun reports
            // false with zero outputs.
            if (gun == null || !gun.IsSpawned || gun.YawPivot == null || gun.PitchPivot == null || gun.Muzzle == null) return false;
            return TrySolveAim(gun, worldTarget, out yawDeg, out pitchDeg);
        }

        /// <summary>
        /// Uses the first enabled console; with none, the scanline debug calls log a refusal.
        /// </summary>
        private static TurretConsole DebugConsole()
        {
            if (TurretConsole.Enabled.Count <= 0) return null;
            return TurretConsole.Enabled[0];
        }

        internal static void DebugSetScanlines(bool on)
        {
            TurretConsole console = DebugConsole();
            if (console == null)
            {
                LogDebugAction("Debug: scanlines refused: no console");
                return;
            }
            LogDebugAction(console.DebugSetScanlines(on)
                ? "Debug: scanlines " + (on ? "on" : "off")
                : "Debug: scanlines refused: overlay not built (flag " + (on ? "on" : "off") + ")");
        }

        internal static void DebugSetScanlineKeyword(string keyword, bool on)
        {
            TurretConsole console = DebugConsole();
            if (console == null)
            {
                LogDebugAction("Debug: scanline keyword refused: no console");
                return;
            }
            LogDebugAction(console.DebugSetScanlineKeyword(keyword, on)
                ? "Debug: scanline keyword " + keyword + " " + (on ? "enabled" : "disabled")
                : "Debug: scanline keyword " + keyword + " refused: no scanline material");
        }

        internal static void DebugSetScanlineFloat(string property, float value)
        {
            TurretConsole console = DebugConsole();
            if (console == null)
            {
                LogDebugAction("Debug: scanline float refused: no console");
                return;
            }
            if (console.DebugSetScanlineFloat(property, value))
            {
                LogDebugAction("Debug: scanline float " + property + "=" + value.ToString("0.####", CultureInfo.InvariantCulture));
                return;
            }
            ModuleLog.ShipSystems.LogWarning(LogPrefix + "Debug: scanline float " + property + " not set: no scanline material or property absent.");
            LogDebugAction("Debug: scanline float " + property + " refused: absent");
        }

        internal static string DebugDescribeScreen()
        {
            TurretConsole console = DebugConsole();
            string description = console != null ? console.DebugDescribeScreen() : "no console";
            LogDebugAction("Debug: describe screen:\n" + description);
            return description;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in logs on every locale; "0.####" prints
        /// up to four decimals.
        /// </summary>
        private static string DebugPosition(Vector3 position)
        {
            return "(" + position.x.ToString("0.####", CultureInfo.InvariantCulture) + ", "
                + position.y.ToString("0.####", CultureInfo.InvariantCulture) + ", "
                + position.z.ToString("0.####", CultureInfo.InvariantCulture) + ")";
        }

        private static string DebugWorld(Transform node)
        {
            if (node == null) return "none";
            return DebugPosition(node.position);
        }

        private static string DebugPose(TurretWallPose pose)
        {
            return DebugPosition(new Vector3(pose.X, pose.Y, pose.Z)) + " yaw=" + DebugNumber(pose.YawDeg);
        }

        private static string DebugAim(float yawDeg, float pitchDeg)
        {
            return "(" + DebugNumber(yawDeg) + ", " + DebugNumber(pitchDeg) + ")";
        }

        private static string DebugNumber(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string DebugClient(ulong clientId)
        {
            if (clientId != NoOperator) return clientId.ToString(CultureInfo.InvariantCulture);
            return "none";
        }

        /// <summary>
        /// Kept as well as logged, so DebugGetStatus can show the last debug action.
        /// </summary>
        private static void LogDebugAction(string message)
        {
            _lastDebugAction = LogPrefix + message;
            ModuleLog.ShipSystems.LogInfo(_lastDebugAction);
        }

        private static string LogDebugResult(string message)
        {
            LogDebugAction(message);
            return message;
        }

        /// <summary>
        /// Returns null for sides outside the two guns, so public calls with bad sides fail softly.
        /// </summary>
        private static TurretGun GunOrNull(TurretSide side)
        {
            if (!TurretSides.IsValid(side)) return null;
            return Guns[(int)side];
        }

        /// <summary>
        /// Sends the full state to one client with ReplyTo set to NoOperator, so the client does
        /// not count it as an answer to a pending claim.
        /// </summary>
        internal static void SendStateTo(ulong clientId)
        {
            if (!IsServer()) return;
            SendState(clientId, NoOperator);
        }

        /// <summary>
        /// Local checks run first: unlocked, spawned, a live console, a living player, and nobody
        /// else operating. On the host, the claim is judged at once and its reply applied in the
        /// same call, so the pending count goes up and back down synchronously. A client raises
        /// intent only once the request was actually handed to the network.
        /// </summary>
        internal static bool TryClaimOperator()
        {
            if (!IsUnlocked || !IsSpawned || !HasLiveConsole() || !LocalPlayerAlive()) return false;
            ulong localId = LocalClientId();
            if (localId == NoOperator || (_operator != NoOperator && _operator != localId)) return false;
            if (IsServer())
            {
                _localClaimIntent = true;
                _pendingClaims++;
                HostClaim(localId, _localSide);
                return true;
            }
            if (!SendOperatorRequest(TurretOperatorOp.Claim, _localSide)) return false;
            _localClaimIntent = true;
            _pendingClaims++;
            return true;
        }

        /// <summary>
        /// Intent is cleared first, so ApplyState will not treat a later host reply as wanted.
        /// Nothing is sent if this peer neither operates nor asked to; otherwise views close
        /// locally before the host confirms.
        /// </summary>
        internal static void ReleaseOperator()
        {
            bool hadIntent = _localClaimIntent;
            _localClaimIntent = false;
            if (!LocalIsOperator && !hadIntent) return;
            for (int i = 0; i < Guns.Length; i++)
            {
                Guns[i].LocalAimDirty = false;
                ReleaseView(Guns[i]);
            }
            SendRelease();
        }

        private static void SendRelease()
        {
            if (IsServer())
            {
                HostRelease(LocalClientId());
                return;
            }
            // A release carries no meaningful side; Port only fills the field.
            SendOperatorRequest(TurretOperatorOp.Release, TurretSide.Port);
        }

        /// <summary>
        /// Refused when not operating, unavailable, unspawned, cooling down or inside the pending
        /// window. The window opens before sending, so repeated fire input sends at most one
        /// request per second. On the host the shot resolves inside HostShoot; if a client send
        /// fails, the window is closed again so the player can retry at once.
        /// </summary>
        internal static bool RequestShot()
        {
            float now = Time.realtimeSinceStartup;
            TurretSide side = _localSide;
            TurretGun gun = Guns[(int)side];
            if (!LocalOperating || !IsAvailable || !gun.IsSpawned || gun.CooldownRemaining > 0f || now < gun.ShotPendingUntil) return false;
            gun.ShotPendingUntil = now + ShotPendingSeconds;
            if (IsServer())
            {
                HostShoot(LocalClientId(), side, gun.LocalYaw, gun.LocalPitch);
                return true;
            }
            TurretShotRequestWire request = new TurretShotRequestWire(side, gun.LocalYaw, gun.LocalPitch);
            // Temp-allocated writers sized by TurretWire's constants are disposed by the using
            // block after the send.
            using (FastBufferWriter writer = new FastBufferWriter(TurretWire.ShotRequestBytes, Allocator.Temp))
            {
                NgoWireWriter wireWriter = new NgoWireWriter(writer);
                TurretWire.Write(ref wireWriter, in request);
                if (SendToServer(MsgShotRequest, writer)) return true;
            }
            gun.ShotPendingUntil = 0f;
            return false;
        }

        private static void SendAim(TurretSide side, float yaw, float pitch)
        {
            if (IsServer())
            {
                HostAim(LocalClientId(), side, yaw, pitch);
                return;
            }
            TurretAimWire aim = new TurretAimWire(side, yaw, pitch);
            using (FastBufferWriter writer = new FastBufferWriter(TurretWire.AimBytes, Allocator.Temp))
            {
                NgoWireWriter wireWriter = new NgoWireWriter(writer);
                TurretWire.Write(ref wireWriter, in aim);
                SendToServer(MsgAim, writer);
            }
        }

        private static bool SendSelect(TurretSide side)
        {
            if (!IsServer()) return SendOperatorRequest(TurretOperatorOp.Select, side);
            HostSelect(LocalClientId(), side);
            return true;
        }

        /// <summary>
        /// Returns false when SendToServer refuses, such as on the server itself or when not
        /// connected; claim and select roll back on false.
        /// </summary>
        private static bool SendOperatorRequest(TurretOperatorOp op, TurretSide side)
        {
            TurretOperatorRequestWire request = new TurretOperatorRequestWire(op, side);
            using (FastBufferWriter writer = new FastBufferWriter(TurretWire.OperatorRequestBytes, Allocator.Temp))
            {
                NgoWireWriter wireWriter = new NgoWireWriter(writer);
                TurretWire.Write(ref wireWriter, in request);
                return SendToServer(MsgOperatorRequest, writer);
            }
        }

        /// <summary>
        /// An accepted claim broadcasts state with ReplyTo set to the claimant. A refused claim
        /// answers only the claimant, so its pending count drops and its intent clears without
        /// other peers seeing a change.
        /// </summary>
        private static void HostClaim(ulong sender, TurretSide side)
        {
            TurretShipFacts ship = BuildShipFacts();
            TurretSenderFacts senderFacts = BuildSenderFacts(FindPlayerByClientId(sender));
            TurretClaimReason reason = Authority.TryClaim(sender, in ship, in senderFacts, ShipTurretConfig.ConsoleReachMetres, side);
            if (reason == TurretClaimReason.Accepted)
            {
                ModuleLog.ShipSystems.LogInfo(string.Format("{0}Client {1} operates the turret ({2}).", LogPrefix, sender, TurretSides.Tag(side)));
                PublishState(sender);
                return;
            }
            LogVerbose(string.Format("Claim by client {0} refused: {1}.", sender, reason));
            ReplyState(sender);
        }

        /// <summary>
        /// Only a release Authority accepts is logged and broadcast; a release from a non-operator
        /// does nothing.
        /// </summary>
        private static void HostRelease(ulong sender)
        {
            if (!Authority.TryRelease(sender)) return;
            ModuleLog.ShipSystems.LogInfo(string.Format("{0}Client {1} released the turret.", LogPrefix, sender));
            PublishState(NoOperator);
        }

        /// <summary>
        /// The operator id is read before ForceRelease clears it, for the log line.
        /// </summary>
        private static void HostForceRelease()
        {
            ulong previous = Authority.OperatorClientId;
            if (!Authority.ForceRelease()) return;
            ModuleLog.ShipSystems.LogInfo(string.Format("{0}Client {1} lost the turret.", LogPrefix, previous));
            PublishState(NoOperator);
        }

        /// <summary>
        /// Authority decides whether the sender may aim that gun. An accepted change only raises
        /// the dirty flag; HostTick sends it at most every 0.05 s.
        /// </summary>
        private static void HostAim(ulong sender, TurretSide side, float yaw, float pitch)
        {
            if (Authority.TryApplyAim(sender, side, yaw, pitch))
                Guns[(int)side].HostAimDirty = true;
        }

        /// <summary>
        /// Broadcasts only when the selection really changed; a select of the side already chosen
        /// sends nothing.
        /// </summary>
        private static void HostSelect(ulong sender, TurretSide side)
        {
            TurretSide previous = Authority.SelectedSide;
            if (!Authority.TrySelect(sender, side) || Authority.SelectedSide == previous) return;
            LogVerbose(string.Format("Client {0} selected {1}.", sender, TurretSides.Tag(side)));
            PublishState(NoOperator);
        }

        /// <summary>
        /// Authority may change the stored aim while judging the shot, so any change marks the gun
        /// for broadcast. A refused shot goes only to its sender, or is applied directly for the
        /// host's own player. An accepted shot reports noise at the player's position, is simulated
        /// here and broadcast; because OnReceiveShotResult ignores messages on the server, the host
        /// applies its own copy directly.
        /// </summary>
        private static void HostShoot(ulong sender, TurretSide side, float yawHint, float pitchHint)
        {
            PlayerControllerB player = FindPlayerByClientId(sender);
            TurretShipFacts ship = BuildShipFacts();
            TurretSenderFacts senderFacts = BuildSenderFacts(player);
            TurretSettings settings = new TurretSettings
            {
                CooldownSeconds = ShipTurretConfig.ShotCooldownSeconds,
                ReachMetres = ShipTurretConfig.ConsoleReachMetres
            };
            float now = Time.realtimeSinceStartup;
            float yawBefore = Authority.Yaw(side);
            float pitchBefore = Authority.Pitch(side);
            TurretShotOutcome outcome = Authority.TryShoot(sender, side, yawHint, pitchHint, in ship, in senderFacts, settings, now, HostMuzzle);
            if (Authority.Yaw(side) != yawBefore || Authority.Pitch(side) != pitchBefore)
                Guns[(int)side].HostAimDirty = true;
            float cooldown = Authority.CooldownRemaining(side, now);

            if (outcome.Reason != ShipTurretShotReason.Accepted)
            {
                LogVerbose(string.Format("Shot by client {0} from {1} refused: {2}.", sender, TurretSides.Tag(side), outcome.Reason));
                // A refused result fills the unused fields with zero vectors, an up normal and
                // zero times; only Reason, Side and cooldown matter.
                TurretShotResultWire refused = new TurretShotResultWire(sender, side, false, outcome.Reason, ShipTurretHitKind.None, Vector3.zero, Vector3.zero, 0d, 0f, Vector3.zero, Vector3.up, cooldown);
                if (sender == LocalClientId())
                {
                    ApplyShotResult(in refused, null);
                    return;
                }
                SendShotResult(sender, in refused);
                return;
            }

            Vector3 origin = outcome.Origin;
            Vector3 direction = outcome.Direction;
            if (player != null)
            {
                Vector3 position = player.transform.position;
                EnvironmentalNoise.Report("ship_turret_fire", position.x, position.y, position.z, player.actualClientId);
            }
            ShotImpact impact = SimulateShell(origin, direction, Physics.gravity);
            if (impact.Kind == ShipTurretHitKind.None)
                LogShotWithoutEnemy(now, false, null, impact.FlightSeconds);
            TurretShotResultWire shot = new TurretShotResultWire(sender, side, true, ShipTurretShotReason.Accepted, impact.Kind, origin, direction, ServerTimeNow(), impact.FlightSeconds, impact.Point, impact.Normal, cooldown);
            SendShotResult(null, in shot);
            // Only the host keeps the struck collider, for its no-enemy summary log.
            ApplyShotResult(in shot, impact.Collider);
        }

        /// <summary>
        /// Forces a release on the frame the ship phase begins (not on every frame inside it) or
        /// when the operator left or no longer qualifies. Dirty guns broadcast at most every 0.05
        /// s, and the delayed hpAfter log is written once due.
        /// </summary>
        private static void HostTick(float now)
        {
            bool inShipPhase = InShipPhase();
            bool enteredShipPhase = inShipPhase && !_lastInShipPhase;
            _lastInShipPhase = inShipPhase;
            if (enteredShipPhase || OperatorGone())
                HostForceRelease();
            for (int i = 0; i < Guns.Length; i++)
            {
                TurretGun gun = Guns[i];
                if (gun.HostAimDirty && now >= gun.NextAimBroadcastAt)
                {
                    gun.HostAimDirty = false;
                    gun.NextAimBroadcastAt = now + AimSendIntervalSeconds;
                    BroadcastAimState(gun.Side);
                }
            }
            if (_shotResultEnemyCount > 0 && now >= _shotResultLogAt)
                LogShotResult();
        }

        /// <summary>
        /// A disconnected operator counts as gone at once. A connected one is checked through
        /// ShouldRelease against the console reach.
        /// </summary>
        private static bool OperatorGone()
        {
            ulong operatorId = Authority.OperatorClientId;
            if (operatorId == NoOperator) return false;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.ConnectedClients.ContainsKey(operatorId)) return true;
            TurretSenderFacts facts = BuildSenderFacts(FindPlayerByClientId(operatorId));
            return ShipTurretAuthority.ShouldRelease(in facts, ShipTurretConfig.ConsoleReachMetres);
        }

        private static TurretShipFacts BuildShipFacts()
        {
            ShipSystemsController controller = ShipSystemsController.Instance;
            return new TurretShipFacts
            {
                Level = _level,
                Spawned = IsSpawned,
                PowerOnline = ShipSystemsApi.IsShipPowerOnline(),
                Emergency = controller != null && controller.EmergencyProtocolActive,
                InShipPhase = InShipPhase()
            };
        }

        /// <summary>
        /// Prunes destroyed consoles first. The distance is to the nearest console and stays
        /// infinite with no player or no consoles.
        /// </summary>
        private static TurretSenderFacts BuildSenderFacts(PlayerControllerB player)
        {
            PruneConsoles();
            TurretSenderFacts facts = new TurretSenderFacts
            {
                Alive = IsAlive(player),
                HasConsole = Consoles.Count > 0,
                ConsoleDistance = float.PositiveInfinity
            };
            if (player == null) return facts;
            Vector3 position = player.transform.position;
            for (int i = 0; i < Consoles.Count; i++)
                facts.ConsoleDistance = Math.Min(facts.ConsoleDistance, Vector3.Distance(position, Consoles[i].position));
            return facts;
        }

        /// <summary>
        /// Fast path: the ClientPlayerList index, accepted only if that slot's actualClientId
        /// matches. Otherwise a linear scan finds a controlled player with that id; null if none.
        /// </summary>
        private static PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null) return null;
            if (round.ClientPlayerList != null && round.ClientPlayerList.TryGetValue(clientId, out int index) && index >= 0 && index < players.Length)
            {
                PlayerControllerB indexed = players[index];
                if (indexed != null && indexed.actualClientId == clientId) return indexed;
            }
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player != null && player.isPlayerControlled && player.actualClientId == clientId) return player;
            }
            return null;
        }

        /// <summary>
        /// An enemy already overlapping the muzzle and lying ahead is hit at once with zero flight
        /// time. Otherwise the arc is walked in steps set by ShipTurretShell up to its lifetime,
        /// testing each segment. With no strike, the result is None at the arc's end, with an up
        /// normal and the full lifetime.
        /// </summary>
        private static ShotImpact SimulateShell(Vector3 origin, Vector3 direction, Vector3 gravity)
        {
            if (TryFindOverlapEnemy(origin, direction, out EnemyAI _, out Collider enemyCollider, out Vector3 enemyPoint))
                return new ShotImpact(ShipTurretHitKind.Enemy, enemyPoint, -direction, 0f, enemyCollider);

            // Geometry that already encloses the muzzle counts as a world strike, but only on the
            // first segment.
            Collider muzzleWorld = FindMuzzleInsideWorld(origin);
            float lifetime = ShipTurretShell.LifetimeSeconds(direction, gravity);
            Vector3 previous = origin;
            for (int step = 0; ; step++)
            {
                float t0 = ShipTurretShell.StepTime(step, lifetime);
                if (t0 >= lifetime) break;
                float t1 = ShipTurretShell.StepTime(step + 1, lifetime);
                Vector3 next = ShipTurretShell.PositionAt(origin, direction, gravity, t1);
                if (TryStrikeSegment(previous, next, t0, t1, step == 0 ? muzzleWorld : null, out ShotImpact impact))
                    return impact;
                previous = next;
            }
            Vector3 end = ShipTurretShell.PositionAt(origin, direction, gravity, lifetime);
            return new ShotImpact(ShipTurretHitKind.None, end, Vector3.up, lifetime, null);
        }

        /// <summary>
        /// A ray finds world geometry and live enemies along the segment, and a sphere cast of
        /// EnemyShotRadius adds live enemies only, so enemies are hit over a wider path than walls.
        /// ShipTurretShotPolicy.Resolve picks the winner. Time is interpolated inside the segment:
        /// t0 0.5, t1 0.6, length 10 m and a hit at 4 m give a flight time of 0.54 s.
        /// </summary>
        private static bool TryStrikeSegment(Vector3 start, Vector3 end, float t0, float t1, Collider muzzleWorld, out ShotImpact impact)
        {
            impact = default(ShotImpact);
            Vector3 segment = end - start;
            float length = segment.magnitude;
            bool hasLength = length > 0.0001f;
            Vector3 direction = hasLength ? segment / length : Vector3.zero;
            Vector3 backNormal = hasLength ? -direction : Vector3.up;
            RaycastHit worldHit = default(RaycastHit);
            bool hasWorldHit = false;
            RaycastHit enemyHit = default(RaycastHit);
            EnemyAI enemy = null;
            if (hasLength)
            {
                int rayCount = Physics.RaycastNonAlloc(start, direction, ShotHits, length, -1, QueryTriggerInteraction.Collide);
                ConsiderShotHits(ShotHits, rayCount, ref hasWorldHit, ref worldHit, ref enemyHit, ref enemy, false);
                int sphereCount = Physics.SphereCastNonAlloc(start, ShipTurretShotPolicy.EnemyShotRadius, direction, ShotSphereHits, length, -1, QueryTriggerInteraction.Collide);
                ConsiderShotHits(ShotSphereHits, sphereCount, ref hasWorldHit, ref worldHit, ref enemyHit, ref enemy, true);
            }
            bool worldStruck = muzzleWorld != null || hasWorldHit;
            float worldDistance = muzzleWorld != null ? 0f : worldHit.distance;
            ShipTurretHitKind kind = ShipTurretShotPolicy.Resolve(false, enemy != null, enemyHit.distance, worldStruck, worldDistance);
            if (kind == ShipTurretHitKind.None) return false;
            if (kind == ShipTurretHitKind.World && muzzleWorld != null)
            {
                // A muzzle inside geometry bursts at the segment's start, at its start time.
                impact = new ShotImpact(kind, start, backNormal, t0, muzzleWorld);
                return true;
            }
            RaycastHit hit = kind == ShipTurretHitKind.World ? worldHit : enemyHit;
            float fraction = hasLength ? Mathf.Clamp01(hit.distance / length) : 0f;
            // A zero hit point is replaced by the position at the hit distance along the segment.
            Vector3 point = hit.point != Vector3.zero ? hit.point : start + direction * hit.distance;
            Vector3 normal = hit.normal.sqrMagnitude > 0.001f ? hit.normal : backNormal;
            impact = new ShotImpact(kind, point, normal, t0 + fraction * (t1 - t0), hit.collider);
            return true;
        }

        /// <summary>
        /// Looks for a non-trigger collider within 2 cm of the muzzle, skipping the guns, players
        /// and live enemies; dead enemies count as geometry. The loop keeps going after a find only
        /// to null every used buffer slot.
        /// </summary>
        private static Collider FindMuzzleInsideWorld(Vector3 origin)
        {
            Collider found = null;
            int count = Physics.OverlapSphereNonAlloc(origin, 0.02f, ShotOverlaps, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = ShotOverlaps[i];
                ShotOverlaps[i] = null;
                if (found != null || collider == null || IsShotIgnored(collider)) continue;
                EnemyAI enemy = ResolveEnemyFromCollider(collider);
                if (enemy == null || enemy.isEnemyDead) found = collider;
            }
            return found;
        }

        /// <summary>
        /// NonAlloc results come unordered, so the used part of the buffer is sorted by distance.
        /// Hits at distance 0 or less, which start inside the cast, are skipped. The nearest live
        /// enemy is kept; in world mode the nearest non-trigger collider that is not a live enemy
        /// is kept too. Each slot is reset after reading.
        /// </summary>
        private static void ConsiderShotHits(RaycastHit[] hits, int count, ref bool hasWorldHit, ref RaycastHit firstWorldHit, ref RaycastHit firstEnemyHit, ref EnemyAI firstEnemy, bool liveEnemiesOnly)
        {
            if (hits == null || count <= 0) return;
            Array.Sort(hits, 0, count, RaycastHitDistanceComparer.Instance);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                hits[i] = default(RaycastHit);
                Collider collider = hit.collider;
                if (collider == null || hit.distance <= 0f || IsShotIgnored(collider)) continue;
                EnemyAI enemy = ResolveEnemyFromCollider(collider);
                if (enemy != null && !enemy.isEnemyDead)
                {
                    if (firstEnemy == null || hit.distance < firstEnemyHit.distance)
                    {
                        firstEnemy = enemy;
                        firstEnemyHit = hit;
                    }
                }
                else if (!liveEnemiesOnly && !collider.isTrigger)
                {
                    if (!hasWorldHit || hit.distance < firstWorldHit.distance)
                    {
                        hasWorldHit = true;
                        firstWorldHit = hit;
                    }
                }
            }
        }

        /// <summary>
        /// Triggers are included, so enemy hitboxes count. Among live enemies whose closest point
        /// is ahead by IsOverlapAhead's test on the dot product with the shot direction, the
        /// nearest point wins.
        /// </summary>
        private static bool TryFindOverlapEnemy(Vector3 origin, Vector3 direction, out EnemyAI enemy, out Collider enemyCollider, out Vector3 point)
        {
            enemy = null;
            enemyCollider = null;
            point = origin;
            float bestSqr = float.PositiveInfinity;
            int count = Physics.OverlapSphereNonAlloc(origin, ShipTurretShotPolicy.EnemyShotRadius, ShotOverlaps, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = ShotOverlaps[i];
                ShotOverlaps[i] = null;
                if (collider == null || IsShotIgnored(collider)) continue;
                EnemyAI candidate = ResolveEnemyFromCollider(collider);
                if (candidate == null || candidate.isEnemyDead) continue;
                Vector3 closest = ClosestPointOn(collider, origin);
                Vector3 offset = closest - origin;
                if (!ShipTurretShotPolicy.IsOverlapAhead(Vector3.Dot(offset, direction))) continue;
                float sqr = offset.sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    enemy = candidate;
                    enemyCollider = collider;
                    point = closest;
                }
            }
            return enemy != null;
        }

        /// <summary>
        /// Collider.ClosestPoint works only for box, sphere, capsule and convex mesh colliders;
        /// other colliders fall back to their bounding box.
        /// </summary>
        private static Vector3 ClosestPointOn(Collider collider, Vector3 position)
        {
            MeshCollider mesh = collider as MeshCollider;
            if (collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || (mesh != null && mesh.convex))
                return collider.ClosestPoint(position);
            return collider.bounds.ClosestPoint(position);
        }

        /// <summary>
        /// Shots, blasts and sweeps ignore anything under either gun's mount and any collider under
        /// a player.
        /// </summary>
        private static bool IsShotIgnored(Collider collider)
        {
            Transform colliderTransform = collider.transform;
            for (int i = 0; i < Guns.Length; i++)
            {
                Transform mount = Guns[i].Mount;
                if (mount != null && colliderTransform.IsChildOf(mount)) return true;
            }
            return collider.GetComponentInParent<PlayerControllerB>() != null;
        }

        /// <summary>
        /// An EnemyAICollisionDetect's mainScript is preferred, on the collider or a parent;
        /// otherwise the nearest EnemyAI above the collider.
        /// </summary>
        private static EnemyAI ResolveEnemyFromCollider(Collider collider)
        {
            if (collider == null) return null;
            EnemyAICollisionDetect detect = collider.GetComponent<EnemyAICollisionDetect>();
            if (detect == null) detect = collider.GetComponentInParent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null) return detect.mainScript;
            return collider.GetComponentInParent<EnemyAI>();
        }

        /// <summary>
        /// First gathers up to 16 distinct live enemies, each with the collider whose bounds come
        /// closest to the burst point. Then each is damaged by distance, reduced if the line of
        /// sight is blocked, in the direction away from the burst. Returns how many enemies took
        /// damage.
        /// </summary>
        private static int HostBlastEnemies(Vector3 point, Vector3 normal, float now)
        {
            int enemyCount = 0;
            int count = Physics.OverlapSphereNonAlloc(point, ShipTurretBlast.RadiusMetres, BlastOverlaps, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Collider collider = BlastOverlaps[i];
                BlastOverlaps[i] = null;
                if (collider == null) continue;
                EnemyAI enemy = ResolveEnemyFromCollider(collider);
                if (enemy == null || enemy.isEnemyDead || IsShotIgnored(collider)) continue;
                int slot = -1;
                for (int e = 0; e < enemyCount; e++)
                {
                    // The cast compares references directly, bypassing Unity's overloaded
                    // equality.
                    if ((object)BlastEnemies[e] == enemy)
                    {
                        slot = e;
                        break;
                    }
                }
                if (slot < 0)
                {
                    if (enemyCount == BlastEnemies.Length) continue;
                    slot = enemyCount++;
                    BlastEnemies[slot] = enemy;
                    BlastEnemyDistances[slot] = float.PositiveInfinity;
                }
                float distance = Vector3.Distance(point, collider.bounds.ClosestPoint(point));
                if (distance < BlastEnemyDistances[slot])
                {
                    BlastEnemyDistances[slot] = distance;
                    BlastEnemyColliders[slot] = collider;
                }
            }
            // A pending hpAfter log is written out before this blast adds its own enemies to the
            // same list.
            if (_shotResultEnemyCount > 0) LogShotResult();

            Vector3 sightOrigin = point + normal * BlastLineOfSightLiftMetres;
            int damaged = 0;
            for (int s = 0; s < enemyCount; s++)
            {
                EnemyAI enemy = BlastEnemies[s];
                Collider collider = BlastEnemyColliders[s];
                float distance = BlastEnemyDistances[s];
                BlastEnemies[s] = null;
                BlastEnemyColliders[s] = null;
                if (enemy == null || collider == null) continue;
                bool blocked = IsBlastSightBlocked(sightOrigin, collider.bounds.center, enemy.transform);
                int damage = ShipTurretBlast.EnemyDamage(distance, blocked);
                if (damage <= 0) continue;
                Vector3 away = enemy.transform.position - point;
                // An enemy centred on the burst point gets pushed along the reversed surface
                // normal instead of a zero vector.
                Vector3 hitDirection = away.sqrMagnitude > 1e-6f ? away.normalized : -normal;
                if (TryDamageEnemy(enemy, damage, hitDirection, distance, now)) damaged++;
            }
            return damaged;
        }

        /// <summary>
        /// Casts against the round's collider and room mask, ignoring triggers. Any hit blocks
        /// unless it belongs to a gun, a player or the target enemy's own hierarchy; the loop goes
        /// on only to clear the buffer.
        /// </summary>
        private static bool IsBlastSightBlocked(Vector3 from, Vector3 to, Transform enemyRoot)
        {
            StartOfRound round = StartOfRound.Instance;
            Vector3 offset = to - from;
            float distance = offset.magnitude;
            if (round == null || distance < 0.0001f) return false;
            int count = Physics.RaycastNonAlloc(from, offset / distance, BlastSightHits, distance, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = BlastSightHits[i].collider;
                BlastSightHits[i] = default(RaycastHit);
                if (!blocked && collider != null && !IsShotIgnored(collider) && !collider.transform.IsChildOf(enemyRoot))
                    blocked = true;
            }
            return blocked;
        }

        /// <summary>
        /// An exception from the game's hit method is logged and counted as no damage, so one
        /// failing enemy does not stop the other enemies in the blast.
        /// </summary>
        private static bool TryDamageEnemy(EnemyAI enemy, int damage, Vector3 direction, float distance, float now)
        {
            if (enemy == null || enemy.isEnemyDead) return false;
            int hpBefore = enemy.enemyHP;
            try
            {
                enemy.HitEnemyOnLocalClient(damage, direction, null, true, TurretHitId);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Enemy damage failed on " + DescribeEnemy(enemy) + ": " + ex.Message);
                return false;
            }
            LogShotHitEnemy(enemy, hpBefore, damage, distance, now);
            return true;
        }

        /// <summary>
        /// Each hit pushes the delayed hpAfter log 0.5 s further out. Only the first 16 enemies are
        /// queued; later ones get this line only.
        /// </summary>
        private static void LogShotHitEnemy(EnemyAI enemy, int hpBefore, int damage, float distance, float now)
        {
            NetworkObject networkObject = enemy.NetworkObject;
            string owner = networkObject != null ? networkObject.OwnerClientId.ToString(CultureInfo.InvariantCulture) : "?";
            bool canDie = enemy.enemyType != null && enemy.enemyType.canDie;
            ModuleLog.ShipSystems.LogInfo(
                string.Format("{0}Blast hit enemy={1} hpBefore={2} damage={3} dist={4}", LogPrefix, DescribeEnemy(enemy), hpBefore, damage, FormatMetres(distance))
                + string.Format(" path=HitEnemyOnLocalClient owner={0} canDie={1}", owner, canDie));
            if (_shotResultEnemyCount < ShotResultEnemies.Length)
                ShotResultEnemies[_shotResultEnemyCount++] = enemy;
            _shotResultLogAt = now + ShotResultLogDelaySeconds;
        }

        private static void LogShotResult()
        {
            for (int i = 0; i < _shotResultEnemyCount; i++)
            {
                EnemyAI enemy = ShotResultEnemies[i];
                ShotResultEnemies[i] = null;
                if (enemy == null) continue;
                ModuleLog.ShipSystems.LogInfo(string.Format("{0}Shot result enemy={1} hpAfter={2} dead={3}", LogPrefix, DescribeEnemy(enemy), enemy.enemyHP, enemy.isEnemyDead));
            }
            _shotResultEnemyCount = 0;
        }

        /// <summary>
        /// Counts every shell, but writes at most one line every 2 s, with the totals since the
        /// last line and the latest shell's details; shells inside the quiet window are only
        /// counted.
        /// </summary>
        private static void LogShotWithoutEnemy(float now, bool burst, Collider struck, float flightSeconds)
        {
            if (burst) _shotsBurstSinceSummary++;
            else _shotsNoneSinceSummary++;
            if (now < _nextShotSummaryLogAt) return;
            _nextShotSummaryLogAt = now + ShotSummaryLogIntervalSeconds;
            string flight = flightSeconds.ToString("0.00", CultureInfo.InvariantCulture);
            string last = burst
                ? "burst collider=" + (struck != null ? struck.name : "?") + " flight=" + flight + "s"
                : "no impact before the fuse (" + flight + " s)";
            ModuleLog.ShipSystems.LogInfo(string.Format("{0}Shells without an enemy hit: burst={1} none={2}; last {3}", LogPrefix, _shotsBurstSinceSummary, _shotsNoneSinceSummary, last));
            _shotsBurstSinceSummary = 0;
            _shotsNoneSinceSummary = 0;
        }

        private static string DescribeEnemy(EnemyAI enemy)
        {
            string name = enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.name;
            NetworkObject networkObject = enemy.NetworkObject;
            if (networkObject == null) return name + "#?";
            return name + "#" + networkObject.NetworkObjectId.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatMetres(float metres)
        {
            return metres.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The host applies its own state directly, because OnReceiveState drops state messages on
        /// the server.
        /// </summary>
        private static void PublishState(ulong replyTo)
        {
            SendState(null, replyTo);
            ApplyHostState(replyTo);
        }

        /// <summary>
        /// The host's own player is answered in place; a remote claimant gets a private state with
        /// ReplyTo set to itself.
        /// </summary>
        private static void ReplyState(ulong claimant)
        {
            if (claimant == LocalClientId())
            {
                ApplyHostState(claimant);
                return;
            }
            SendState(claimant, claimant);
        }

        private static void ApplyHostState(ulong replyTo)
        {
            TurretStateWire state = HostState(replyTo, Time.realtimeSinceStartup);
            ApplyState(in state);
        }

        private static TurretStateWire HostState(ulong replyTo, float now)
        {
            TurretGunWire port = HostGunState(TurretSide.Port, now);
            TurretGunWire starboard = HostGunState(TurretSide.Starboard, now);
            return new TurretStateWire(Authority.OperatorClientId, Authority.SelectedSide, in port, in starboard, replyTo);
        }

        private static TurretGunWire HostGunState(TurretSide side, float now)
        {
            return new TurretGunWire(Authority.Yaw(side), Authority.Pitch(side), Authority.CooldownRemaining(side, now));
        }

        /// <summary>
        /// The state is mirrored for the mounted layout before use. Example: a client claims,
        /// releases before the reply, then receives "you operate". The pending count drops to 0,
        /// intent is already false, so the final step sends a release. Starting to operate seeds
        /// local aim from the host's targets and opens the selected view; stopping closes every
        /// view.
        /// </summary>
        private static void ApplyState(in TurretStateWire received)
        {
            TurretStateWire state = TurretPeerRules.Mirror(MountedLayout, in received);
            ulong localId = LocalClientId();
            bool isReply = state.ReplyTo != NoOperator && state.ReplyTo == localId;
            if (isReply && _pendingClaims > 0) _pendingClaims--;

            bool wasOperator = LocalIsOperator;
            bool wasOperating = LocalOperating;
            ulong previousOperator = _operator;
            _operator = state.OperatorClientId;
            _hostSide = state.SelectedSide;
            bool snap = !_hasState;
            _hasState = true;
            ApplyGunState(Guns[0], in state.Port, snap);
            ApplyGunState(Guns[1], in state.Starboard, snap);

            // Intent clears only if this peer lost the turret or got an answer, and no later claim
            // still awaits its own reply.
            if (!LocalIsOperator && (wasOperator || isReply) && _pendingClaims == 0)
                _localClaimIntent = false;

            bool operating = LocalOperating;
            if (operating && !wasOperating)
            {
                for (int i = 0; i < Guns.Length; i++)
                {
                    TurretGun gun = Guns[i];
                    gun.LocalYaw = gun.TargetYaw;
                    gun.LocalPitch = gun.TargetPitch;
                    gun.LocalAimDirty = false;
                }
                EnsureView(Guns[(int)_localSide]);
            }
            else if (!operating && wasOperating)
            {
                for (int i = 0; i < Guns.Length; i++)
                {
                    Guns[i].LocalAimDirty = false;
                    ReleaseView(Guns[i]);
                }
            }

            // Also raised for every reply, so a refused claimant hears an answer even though the
            // operator did not change.
            if (previousOperator != state.OperatorClientId || isReply)
                ShipTurretApi.RaiseOperatorChanged(state.OperatorClientId);

            if (LocalIsOperator && !_localClaimIntent)
                SendRelease();
        }

        /// <summary>
        /// The host sends remaining cooldown; adding it to local realtime gives an end time that
        /// does not depend on clock offsets between peers.
        /// </summary>
        private static void ApplyGunState(TurretGun gun, in TurretGunWire state, bool snap)
        {
            gun.TargetYaw = state.Yaw;
            gun.TargetPitch = state.Pitch;
            gun.CooldownEndsAt = Time.realtimeSinceStartup + state.CooldownRemaining;
            if (!snap) return;
            gun.VisualYaw = state.Yaw;
            gun.VisualPitch = state.Pitch;
        }

        private static void ApplyAimState(in TurretAimStateWire received)
        {
            TurretAimStateWire aim = TurretPeerRules.Mirror(MountedLayout, in received);
            TurretGun gun = Guns[(int)aim.Side];
            gun.TargetYaw = aim.Yaw;
            gun.TargetPitch = aim.Pitch;
        }

        /// <summary>
        /// Clears the pending shot only when this peer sent it. The cooldown is reset for both
        /// outcomes; only accepted shots get sound, recoil, muzzle effects and a shell.
        /// </summary>
        private static void ApplyShotResult(in TurretShotResultWire shot, Collider hostStruck)
        {
            TurretGun gun = Guns[(int)shot.Side];
            if (shot.Requester == LocalClientId()) gun.ShotPendingUntil = 0f;
            gun.CooldownEndsAt = Time.realtimeSinceStartup + TurretPeerRules.Cooldown(shot.CooldownRemaining);
            if (shot.Accepted)
            {
                PlayFireAudio(gun);
                TriggerRecoil(gun);
                SpawnMuzzleEffects(shot.Origin, shot.Direction);
                LaunchShell(in shot, hostStruck);
            }
            ShipTurretApi.RaiseShotResolved(new ShotResult(shot.Accepted, shot.Reason, shot.HitKind, shot.BurstPoint, shot.Side));
        }

        /// <summary>
        /// Clients place the shell by elapsed server time. Example: a 2.0 s flight whose result
        /// arrives 0.15 s after launch starts 0.15 s along the arc and bursts 1.85 s later. The
        /// host starts it at zero elapsed and alone keeps the blast duty and the struck collider.
        /// </summary>
        private static void LaunchShell(in TurretShotResultWire shot, Collider hostStruck)
        {
            if (!EnsureShellTick())
            {
                LogVerbose("Shell dropped: no ship root to fly it on.");
                return;
            }
            bool host = IsServer();
            float elapsed = host ? 0f : ShipTurretShell.ElapsedOnArrival(ServerTimeNow(), shot.LaunchServerTime, shot.FlightSeconds);
            float now = Time.time;
            int slot = AcquireShellSlot();
            Shells[slot] = new ShellFlight
            {
                Active = true,
                Origin = shot.Origin,
                Direction = shot.Direction,
                Gravity = Physics.gravity,
                LaunchedAt = now - elapsed,
                BurstAt = now + (shot.FlightSeconds - elapsed),
                Kind = shot.HitKind,
                BurstPoint = shot.BurstPoint,
                BurstNormal = shot.BurstNormal,
                HostBlast = host,
                HostStruck = host ? hostStruck : null,
                Streak = CreateShellStreak()
            };
            UpdateShellStreak(in Shells[slot], elapsed);
        }

        /// <summary>
        /// Returns the first free slot. When every slot flies, the shell due soonest bursts now to
        /// make room.
        /// </summary>
        private static int AcquireShellSlot()
        {
            int soonest = 0;
            for (int i = 0; i < Shells.Length; i++)
            {
                if (!Shells[i].Active) return i;
                if (Shells[i].BurstAt < Shells[soonest].BurstAt) soonest = i;
            }
            float remaining = Shells[soonest].BurstAt - Time.time;
            LogVerbose(string.Format("All {0} shell slots fly: the soonest-due shell (kind {1}) ends ", ShellCapacity, Shells[soonest].Kind)
                + remaining.ToString("0.00", CultureInfo.InvariantCulture) + " s early.");
            FinishShell(soonest);
            return soonest;
        }

        /// <summary>
        /// Any active shell seen during the ship phase clears all of them without bursts. Otherwise
        /// due shells burst and the rest move their streaks along.
        /// </summary>
        private static void TickShells(float now)
        {
            for (int i = 0; i < Shells.Length; i++)
            {
                if (!Shells[i].Active) continue;
                if (InShipPhase())
                {
                    ClearShells();
                    return;
                }
                if (now >= Shells[i].BurstAt) FinishShell(i);
                else UpdateShellStreak(in Shells[i], now - Shells[i].LaunchedAt);
            }
        }

        /// <summary>
        /// The slot is cleared before detonation, so a throwing burst cannot leave it active.
        /// Shells of kind None vanish with no explosion.
        /// </summary>
        private static void FinishShell(int index)
        {
            ShellFlight shell = Shells[index];
            Shells[index] = default(ShellFlight);
            DestroyShellStreak(shell.Streak);
            if (shell.Kind == ShipTurretHitKind.None) return;
            try
            {
                DetonateShell(in shell);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Shell burst failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes streaks and slots without bursting anything, unlike FinishShell.
        /// </summary>
        private static void ClearShells()
        {
            for (int i = 0; i < Shells.Length; i++)
            {
                DestroyShellStreak(Shells[i].Streak);
                Shells[i] = default(ShellFlight);
            }
        }

        /// <summary>
        /// Only the host that launched the shell runs the enemy damage pass, and an error there
        /// still lets the explosion and dust play. Every peer spawns the explosion and dust
        /// locally.
        /// </summary>
        private static void DetonateShell(in ShellFlight shell)
        {
            if (shell.HostBlast && IsServer())
            {
                float now = Time.realtimeSinceStartup;
                try
                {
                    if (HostBlastEnemies(shell.BurstPoint, shell.BurstNormal, now) == 0)
                        LogShotWithoutEnemy(now, true, shell.HostStruck, shell.BurstAt - shell.LaunchedAt);
                }
                catch (Exception ex)
                {
                    ModuleLog.ShipSystems.LogWarning(LogPrefix + "Shell enemy pass failed: " + ex.Message);
                }
            }
            SpawnVanillaExplosion(shell.BurstPoint);
            SpawnBurstDust(shell.BurstPoint, shell.BurstNormal);
        }

        /// <summary>
        /// The first missing prerequisite is named and the explosion is skipped. The suppression
        /// flag is raised only for the duration of SpawnExplosion and lowered in finally even if it
        /// throws.
        /// </summary>
        private static void SpawnVanillaExplosion(Vector3 point)
        {
            RoundManager roundManager = RoundManager.Instance;
            StartOfRound round = StartOfRound.Instance;
            GameNetworkManager network = GameNetworkManager.Instance;
            string missing = roundManager == null || roundManager.mapPropsContainer == null ? "round props container"
                : round == null || round.explosionPrefab == null ? "explosion prefab"
                : network == null || network.localPlayerController == null ? "local player"
                : HUDManager.Instance == null ? "HUD"
                : null;
            if (missing != null)
            {
                LogVerbose("Shell explosion skipped: no " + missing + ".");
                return;
            }
            ShipTurretBlast.SuppressVanillaEnemyHit = true;
            try
            {
                Landmine.SpawnExplosion(point, true, ShipTurretBlast.PlayerKillRangeMetres, ShipTurretBlast.PlayerDamageRangeMetres, ShipTurretBlast.PlayerDamage, 0f, null, false);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Shell explosion failed: " + ex.Message);
            }
            finally
            {
                ShipTurretBlast.SuppressVanillaEnemyHit = false;
            }
        }

        /// <summary>
        /// Zero while offline, which makes elapsed time meaningless; the host path does not use it.
        /// </summary>
        private static double ServerTimeNow()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) return 0d;
            return manager.ServerTime.Time;
        }

        /// <summary>
        /// A null target broadcasts to every client; otherwise the state goes to one client.
        /// </summary>
        private static void SendState(ulong? target, ulong replyTo)
        {
            TurretStateWire state = HostState(replyTo, Time.realtimeSinceStartup);
            using (FastBufferWriter writer = new FastBufferWriter(TurretWire.StateBytes, Allocator.Temp))
            {
                NgoWireWriter wireWriter = new NgoWireWriter(writer);
                TurretWire.Write(ref wireWriter, in state);
                if (target.HasValue)
                {
                    SendToClient(MsgState, target.Value, writer);
                    return;
                }
                SendToAll(MsgState, writer);
            }
        }

        /// <summary>
        /// Sends to every client and applies the same message locally, so the host's own target aim
        /// follows the same path.
        /// </summary>
        private static void BroadcastAimState(TurretSide side)
        {
            TurretAimStateWire aim = new TurretAimStateWire(side, Authority.Yaw(side), Authority.Pitch(side));
            using (FastBufferWriter writer = new FastBufferWriter(TurretWire.AimStateBytes, Allocator.Temp))
            {
                NgoWireWriter wireWriter = new NgoWireWriter(writer);
                TurretWire.Write(ref wireWriter, in aim);
                SendToAll(MsgAimState, writer);
            }
            ApplyAimState(in aim);
        }

        private static void SendShotResult(ulong? target, in TurretShotResultWire shot)
        {
            using (FastBufferWriter writer = new FastBufferWriter(TurretWire.ShotResultBytes, Allocator.Temp))
            {
                NgoWireWriter wireWriter = new NgoWireWriter(writer);
                TurretWire.Write(ref wireWriter, in shot);
                if (target.HasValue)
                {
                    SendToClient(MsgShotResult, target.Value, writer);
                    return;
                }
                SendToAll(MsgShotResult, writer);
            }
        }

        /// <summary>
        /// Host only. A message that fails to parse is logged as dropped, and an exception is
        /// caught per message. Any op other than Release or Claim is handled as a select.
        /// </summary>
        private static void OnReceiveOperatorRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer()) return;
            try
            {
                NgoWireReader wireReader = new NgoWireReader(reader);
                if (!TurretWire.TryRead(ref wireReader, out TurretOperatorRequestWire request))
                {
                    LogDropped("operator request", senderClientId);
                    return;
                }
                if (request.Op == TurretOperatorOp.Release) HostRelease(senderClientId);
                else if (request.Op == TurretOperatorOp.Claim) HostClaim(senderClientId, request.Side);
                else HostSelect(senderClientId, request.Side);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(string.Format("{0}Malformed operator request from client {1}: {2}", LogPrefix, senderClientId, ex.Message));
            }
        }

        private static void OnReceiveAim(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer()) return;
            try
            {
                NgoWireReader wireReader = new NgoWireReader(reader);
                if (!TurretWire.TryRead(ref wireReader, out TurretAimWire aim))
                {
                    LogDropped("aim", senderClientId);
                    return;
                }
                HostAim(senderClientId, aim.Side, aim.Yaw, aim.Pitch);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(string.Format("{0}Malformed aim from client {1}: {2}", LogPrefix, senderClientId, ex.Message));
            }
        }

        private static void OnReceiveShotRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer()) return;
            try
            {
                NgoWireReader wireReader = new NgoWireReader(reader);
                if (!TurretWire.TryRead(ref wireReader, out TurretShotRequestWire request))
                {
                    LogDropped("shot request", senderClientId);
                    return;
                }
                HostShoot(senderClientId, request.Side, request.YawHint, request.PitchHint);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(string.Format("{0}Malformed shot request from client {1}: {2}", LogPrefix, senderClientId, ex.Message));
            }
        }

        /// <summary>
        /// Clients accept state only from client id 0, the server's id in Netcode for GameObjects,
        /// and the host ignores this channel.
        /// </summary>
        private static void OnReceiveState(ulong senderClientId, FastBufferReader reader)
        {
            if (IsServer() || !IsServerMessage(senderClientId)) return;
            try
            {
                NgoWireReader wireReader = new NgoWireReader(reader);
                if (!TurretWire.TryRead(ref wireReader, out TurretStateWire state))
                {
                    LogDropped("turret state", senderClientId);
                    return;
                }
                ApplyState(in state);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Malformed turret state from the host: " + ex.Message);
            }
        }

        private static void OnReceiveAimState(ulong senderClientId, FastBufferReader reader)
        {
            if (IsServer() || !IsServerMessage(senderClientId)) return;
            try
            {
                NgoWireReader wireReader = new NgoWireReader(reader);
                if (!TurretWire.TryRead(ref wireReader, out TurretAimStateWire aim))
                {
                    LogDropped("turret aim", senderClientId);
                    return;
                }
                ApplyAimState(in aim);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Malformed turret aim from the host: " + ex.Message);
            }
        }

        private static void OnReceiveShotResult(ulong senderClientId, FastBufferReader reader)
        {
            if (IsServer() || !IsServerMessage(senderClientId)) return;
            try
            {
                NgoWireReader wireReader = new NgoWireReader(reader);
                if (!TurretWire.TryRead(ref wireReader, out TurretShotResultWire shot))
                {
                    LogDropped("shot result", senderClientId);
                    return;
                }
                ApplyShotResult(in shot, null);
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Malformed shot result from the host: " + ex.Message);
            }
        }

        private static void LogDropped(string message, ulong senderClientId)
        {
            ModuleLog.ShipSystems.LogWarning(string.Format("{0}Dropped a malformed {1} from client {2}.", LogPrefix, message, senderClientId));
        }

        private static bool IsServer()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }

        /// <summary>
        /// Sender 0 is the server; every message from another id is dropped on the client-bound
        /// channels.
        /// </summary>
        private static bool IsServerMessage(ulong senderClientId)
        {
            return senderClientId == 0ul;
        }

        /// <summary>
        /// Silently does nothing unless this peer is the listening server with a messaging manager.
        /// </summary>
        private static void SendToAll(string messageName, FastBufferWriter writer)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer || manager.CustomMessagingManager == null) return;
            manager.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void SendToClient(string messageName, ulong targetClientId, FastBufferWriter writer)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer || manager.CustomMessagingManager == null) return;
            manager.CustomMessagingManager.SendNamedMessage(messageName, targetClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Refuses on the server itself and when not connected, returning false so callers can roll
        /// back local state.
        /// </summary>
        private static bool SendToServer(string messageName, FastBufferWriter writer)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.IsServer || !manager.IsConnectedClient || manager.CustomMessagingManager == null) return false;
            manager.CustomMessagingManager.SendNamedMessage(messageName, 0ul, writer, NetworkDelivery.ReliableSequenced);
            return true;
        }

        private static void LogVerbose(string message)
        {
            if (ShipSystemsBootstrap.VerboseLogging != null && ShipSystemsBootstrap.VerboseLogging.Value)
                ModuleLog.ShipSystems.LogInfo(LogPrefix + message);
        }

        /// <summary>
        /// During the ship phase targets are cleared on every call. Otherwise a rescan runs every
        /// ScanIntervalSeconds: each spawned enemy passing IsHostileTarget has its renderers
        /// collected, and those on layers the feed renders become outline targets. The first scan
        /// of a view also refreshes render ownership.
        /// </summary>
        private static void ScanOutlineTargets(TurretGun gun, float now)
        {
            Camera camera = gun.Camera;
            if (camera == null) return;
            if (InShipPhase())
            {
                if (gun.Outline != null) gun.Outline.ClearTargets();
                return;
            }
            if (now < gun.NextOutlineScanAt) return;
            gun.NextOutlineScanAt = now + ShipTurretOutlineRules.ScanIntervalSeconds;
            if (!EnsureOutline(gun)) return;

            OutlineEffect outline = gun.Outline;
            bool firstScanOfView = !gun.OutlineViewScanned;
            if (firstScanOfView)
            {
                gun.OutlineViewScanned = true;
                outline.RefreshRenderOwnership();
            }
            outline.ClearTargets();
            RoundManager roundManager = RoundManager.Instance;
            List<EnemyAI> enemies = roundManager != null ? roundManager.SpawnedEnemies : null;
            int enemyCount = enemies != null ? enemies.Count : 0;
            int eligible = 0;
            Vector3 cameraPosition = camera.transform.position;
            int cullingMask = camera.cullingMask;
            for (int i = 0; i < enemyCount; i++)
            {
                EnemyAI enemy = enemies[i];
                if (enemy == null) continue;
                GameObject enemyObject = enemy.gameObject;
                float sqrDistance = (enemy.transform.position - cameraPosition).sqrMagnitude;
                if (!ShipTurretOutlineRules.IsHostileTarget(enemy.isEnemyDead, enemyObject.activeInHierarchy, sqrDistance, ViewDistanceMetres)) continue;
                eligible++;
                _outlineSelector.Bind(enemyObject);
                _outlineSelector.Collect(camera, false, OutlineRenderers);
                for (int r = 0; r < OutlineRenderers.Count; r++)
                {
                    Renderer renderer = OutlineRenderers[r];
                    if (ShipTurretOutlineRules.IsFeedVisibleLayer(renderer.gameObject.layer, cullingMask))
                        outline.SetTarget(renderer, 0);
                }
            }
            // The selector is unbound and the shared list emptied so neither keeps enemy
            // references between scans.
            _outlineSelector.Bind(null);
            OutlineRenderers.Clear();
            LogOutlineScan(gun, now, firstScanOfView, enemyCount, eligible, outline.TargetCount);
        }

        /// <summary>
        /// The first scan of a view always logs. Later scans log only after 2 s and only when the
        /// eligible count, renderer count or last composite status changed.
        /// </summary>
        private static void LogOutlineScan(TurretGun gun, float now, bool firstScanOfView, int enemies, int eligible, int renderers)
        {
            OutlineCompositeStatus composite = gun.Outline.LastCompositeStatus;
            if (!firstScanOfView)
            {
                if (now < _nextOutlineLogAt) return;
                if (eligible == _loggedOutlineEligible && renderers == _loggedOutlineRenderers && composite == _loggedOutlineComposite) return;
            }
            _loggedOutlineEligible = eligible;
            _loggedOutlineRenderers = renderers;
            _loggedOutlineComposite = composite;
            _nextOutlineLogAt = now + OutlineLogIntervalSeconds;
            ModuleLog.ShipSystems.LogInfo(string.Format("{0}Outline scan [{1}]: enemies={2} eligible={3} renderers={4} lastComposite={5}", LogPrefix, TurretSides.Tag(gun.Side), enemies, eligible, renderers, composite));
        }

        /// <summary>
        /// Missing shaders set the unavailable latch and warn once. The effect is attached to the
        /// feed camera for manual compositing, with depth testing on and the line width set by
        /// ShipTurretOutlineRules.
        /// </summary>
        private static bool EnsureOutline(TurretGun gun)
        {
            if (gun.Outline != null) return true;
            if (_outlineUnavailable) return false;
            if (!OutlineRuntimeAssets.HasShaders())
            {
                _outlineUnavailable = true;
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Outline shaders unavailable (ZENRIRIXCore's outline bundle missing?); the turret feed shows no enemy outlines.");
                return false;
            }
            OutlineEffect outline = OutlineEffect.AttachManualComposite(gun.Camera, ShipTurretOutlineRules.LeaseName);
            if (outline == null) return false;
            outline.ApplyFeedStyle();
            outline.DepthTestAgainstDisplay = true;
            outline.LineTexels = ShipTurretOutlineRules.LineTexels;
            outline.UpdateMaterialsPublicProperties();
            gun.Outline = outline;
            if (_outlineSelector == null) _outlineSelector = new OutlineRendererSelector();
            return true;
        }

        /// <summary>
        /// While the feed check is sampling this frame, the image is measured before and after the
        /// outline is drawn onto it, so the log shows the outline's effect. The luma map comes from
        /// the pre-outline pixels.
        /// </summary>
        private static void CompositeOutline(TurretGun gun)
        {
            bool sanitySampled = gun.ViewCheckSampling && gun.View != null;
            gun.ViewCheckSampling = false;
            (float, float, float) preOutline = sanitySampled ? SampleViewMean(gun) : default((float, float, float));
            string preOutlineMap = sanitySampled ? DescribeViewMap() : null;
            if (gun.Outline != null && gun.View != null) gun.Outline.Composite(gun.View);
            if (sanitySampled) FinishViewCheck(gun, preOutline, SampleViewMean(gun), preOutlineMap);
        }

        /// <summary>
        /// Keeps the outline component but resets the scan timer and first-scan flag, so the next
        /// view rescans at once and refreshes ownership.
        /// </summary>
        private static void ReleaseOutline(TurretGun gun)
        {
            if (gun.Outline != null) gun.Outline.ClearTargets();
            gun.NextOutlineScanAt = 0f;
            gun.OutlineViewScanned = false;
        }

        private static void DestroyOutline(TurretGun gun)
        {
            if (gun.Outline != null)
            {
                gun.Outline.ClearTargets();
                UnityEngine.Object.Destroy(gun.Outline);
            }
            gun.Outline = null;
            gun.NextOutlineScanAt = 0f;
            gun.OutlineViewScanned = false;
            OutlineRenderers.Clear();
        }

        /// <summary>
        /// The turn sound stops at its deadline and the last direction is forgotten after 0.55 s
        /// idle; both use unscaled time. Smoke fading uses scaled time.
        /// </summary>
        private static void TickAudioCues()
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < Guns.Length; i++)
            {
                TurretGun gun = Guns[i];
                if (gun.RotateSource != null && gun.RotateSource.isPlaying && now >= gun.RotateCueStopAt)
                    gun.RotateSource.Stop();
                if (gun.LastRotateDirection != 0 && now - gun.LastRotateAt > AudioDirectionResetSeconds)
                    gun.LastRotateDirection = 0;
            }
            TickMuzzleSmoke(Time.time);
        }

        /// <summary>
        /// Plays only when the dominant direction changes. Example: steady right yaw (1) plays
        /// once; switching to upward pitch (2) plays it again, and so does the same direction after
        /// a 0.55 s pause.
        /// </summary>
        private static void PlayRotateCue(TurretGun gun, Vector2 delta)
        {
            float now = Time.unscaledTime;
            gun.LastRotateAt = now;
            int direction = ResolveDominantDirection(delta);
            if (direction == 0 || direction == gun.LastRotateDirection) return;
            gun.LastRotateDirection = direction;
            gun.RotateCueStopAt = now + RotateCueMaxSeconds;
            EnsureAudioSources(gun);
            PlayShortCue(gun.RotateSource, _rotateClip, 0.34f);
        }

        private static void TriggerRecoil(TurretGun gun)
        {
            gun.RecoilStartedAt = Time.unscaledTime;
            ApplyAim(gun);
        }

        /// <summary>
        /// Rises linearly over the first 14 percent (about 0.048 s), then eases back to zero with
        /// smoothstep. Example: 0.17 s in, progress 0.5, settle 0.419, smoothstep 0.379, recoil
        /// 0.621. The initial start time of -100 gives 0.
        /// </summary>
        private static float GetCurrentRecoil01(TurretGun gun)
        {
            float elapsed = Time.unscaledTime - gun.RecoilStartedAt;
            if (elapsed < 0f || elapsed >= RecoilDurationSeconds) return 0f;
            float progress = elapsed / RecoilDurationSeconds;
            if (progress < 0.14f) return Mathf.Lerp(0f, 1f, progress / 0.14f);
            float settle = Mathf.Clamp01((progress - 0.14f) / 0.86f);
            return 1f - Mathf.SmoothStep(0f, 1f, settle);
        }

        private static void PlayShortCue(AudioSource source, AudioClip clip, float volume)
        {
            if (source == null || clip == null) return;
            source.Stop();
            source.clip = clip;
            source.volume = volume;
            source.loop = false;
            source.time = 0f;
            source.Play();
        }

        /// <summary>
        /// Returns ±1 for yaw and ±2 for pitch, with ties going to yaw; changes under 0.01 degrees
        /// give 0.
        /// </summary>
        private static int ResolveDominantDirection(Vector2 delta)
        {
            if (delta.sqrMagnitude < 0.0001f) return 0;
            if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.y)) return delta.x >= 0f ? 1 : -1;
            return delta.y >= 0f ? 2 : -2;
        }

        /// <summary>
        /// Picks a random firing clip at volume 0.88 and stays silent when the bundle had none.
        /// </summary>
        private static void PlayFireAudio(TurretGun gun)
        {
            EnsureAudioSources(gun);
            if (gun.FireSource == null) return;
            AudioClip clip = null;
            if (_fireClips != null && _fireClips.Length != 0)
                clip = _fireClips[UnityEngine.Random.Range(0, _fireClips.Length)];
            if (clip != null) gun.FireSource.PlayOneShot(clip, 0.88f);
        }

        private static void SpawnBurstDust(Vector3 point, Vector3 normal)
        {
            GameObject dust = CreateFallbackDust(point, normal, ShipTurretShotVfxProfile.BurstDustScale);
            if (dust != null) UnityEngine.Object.Destroy(dust, 4f);
        }

        /// <summary>
        /// The flash sits 0.22 m and the smoke 0.38 m along the shot. A zero direction falls back
        /// to world forward so LookRotation gets a valid input.
        /// </summary>
        private static void SpawnMuzzleEffects(Vector3 origin, Vector3 direction)
        {
            Vector3 forward = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            GameObject flash = CreateMuzzleFlash(origin + forward * 0.22f, rotation);
            if (flash != null) UnityEngine.Object.Destroy(flash, ShipTurretShotVfxProfile.FlashDestroyDelay);
            GameObject smoke = CreateMuzzleSmoke(origin + forward * 0.38f, rotation);
            if (smoke != null) UnityEngine.Object.Destroy(smoke, ShipTurretShotVfxProfile.SmokeDestroyDelay);
        }

        /// <summary>
        /// The system is stopped right after it is added, because Unity refuses duration changes
        /// while a particle system plays. Emission is one burst with no rate. A child point light,
        /// set in lumens through HDRP light data, is destroyed after FlashLightDuration.
        /// </summary>
        private static GameObject CreateMuzzleFlash(Vector3 position, Quaternion rotation)
        {
            GameObject flash = new GameObject("ZENRIRIX_ShipTurretMuzzleFlash");
            flash.transform.SetPositionAndRotation(position, rotation);
            ParticleSystem particles = flash.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.duration = ShipTurretShotVfxProfile.FlashEmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(ShipTurretShotVfxProfile.FlashLifetimeMin, ShipTurretShotVfxProfile.FlashLifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(ShipTurretShotVfxProfile.FlashSpeedMin, ShipTurretShotVfxProfile.FlashSpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(ShipTurretShotVfxProfile.FlashSizeMin, ShipTurretShotVfxProfile.FlashSizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.48f, 0.95f), new Color(1f, 0.34f, 0.06f, 0.72f));
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 24;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(FlashBurst);
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 17f;
            shape.radius = 0.06f;
            ParticleSystemRenderer renderer = flash.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = GetMuzzleFlashMaterial();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.sortingFudge = 8f;
                renderer.maxParticleSize = 2f;
            }
            GameObject lightObject = new GameObject("ZENRIRIX_ShipTurretMuzzleLight");
            lightObject.transform.SetParent(flash.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.72f, 0.28f, 1f);
            light.range = ShipTurretShotVfxProfile.FlashLightRange;
            light.shadows = LightShadows.None;
            HDAdditionalLightData lightData = lightObject.GetComponent<HDAdditionalLightData>();
            if (lightData == null) lightData = lightObject.AddComponent<HDAdditionalLightData>();
            if (lightData != null) lightData.SetIntensity(ShipTurretShotVfxProfile.FlashLightLumens, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
            UnityEngine.Object.Destroy(lightObject, ShipTurretShotVfxProfile.FlashLightDuration);
            particles.Play();
            return flash;
        }

        /// <summary>
        /// Built like the flash, plus colour and size over lifetime, upward drift and drag. With
        /// the bundle flipbook, each particle gets a random start rotation and plays the 4x4 sheet
        /// once. The renderer is tracked so TickMuzzleSmoke can fade it.
        /// </summary>
        private static GameObject CreateMuzzleSmoke(Vector3 position, Quaternion rotation)
        {
            GameObject smoke = new GameObject("ZENRIRIX_ShipTurretMuzzleSmoke");
            smoke.transform.SetPositionAndRotation(position, rotation);
            ParticleSystem particles = smoke.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.duration = ShipTurretShotVfxProfile.SmokeEmissionDuration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(ShipTurretShotVfxProfile.SmokeLifetimeMin, ShipTurretShotVfxProfile.SmokeLifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(ShipTurretShotVfxProfile.SmokeSpeedMin, ShipTurretShotVfxProfile.SmokeSpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(ShipTurretShotVfxProfile.SmokeSizeMin, ShipTurretShotVfxProfile.SmokeSizeMax);
            main.startColor = Color.white;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 24;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(SmokeBurst);
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 26f;
            shape.radius = 0.08f;
            EnsureSmokeCurves();
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(_smokeAlphaGradient);
            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, _smokeSizeCurve);
            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.y = ShipTurretShotVfxProfile.SmokeUpwardDrift;
            ParticleSystem.LimitVelocityOverLifetimeModule limit = particles.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.dampen = 0f;
            limit.drag = ShipTurretShotVfxProfile.SmokeDrag;
            limit.multiplyDragByParticleVelocity = true;
            ParticleSystemRenderer renderer = smoke.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = GetMuzzleSmokeMaterial();
                if (_smokeUsesFlipbook)
                {
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    ParticleSystem.TextureSheetAnimationModule sheet = particles.textureSheetAnimation;
                    sheet.enabled = true;
                    sheet.numTilesX = 4;
                    sheet.numTilesY = 4;
                    sheet.animation = ParticleSystemAnimationType.WholeSheet;
                    sheet.cycleCount = 1;
                    sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, SmokeFrameCurve);
                }
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.sortingFudge = 5f;
                renderer.maxParticleSize = 1.3f;
                TrackMuzzleSmoke(renderer);
            }
            particles.Play();
            return smoke;
        }

        /// <summary>
        /// Built once and reused. Alpha keys sit at the start, the profile's peak time and the end;
        /// size grows linearly between the profile's start and end multipliers.
        /// </summary>
        private static void EnsureSmokeCurves()
        {
            if (_smokeAlphaGradient != null) return;
            _smokeAlphaGradient = new Gradient();
            _smokeAlphaGradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(ShipTurretShotVfxProfile.SmokeAlpha(0f), 0f),
                    new GradientAlphaKey(ShipTurretShotVfxProfile.SmokeAlpha(ShipTurretShotVfxProfile.SmokeAlphaPeakTime), ShipTurretShotVfxProfile.SmokeAlphaPeakTime),
                    new GradientAlphaKey(ShipTurretShotVfxProfile.SmokeAlpha(1f), 1f)
                });
            _smokeSizeCurve = AnimationCurve.Linear(0f, ShipTurretShotVfxProfile.SmokeSizeMultiplier(0f), 1f, ShipTurretShotVfxProfile.SmokeSizeMultiplier(1f));
        }

        /// <summary>
        /// Takes the first empty of the 8 slots, otherwise the oldest puff, whose object is
        /// destroyed to make room. A new puff starts fully transparent when renderer alpha is in
        /// use.
        /// </summary>
        private static void TrackMuzzleSmoke(ParticleSystemRenderer renderer)
        {
            int slot = 0;
            for (int i = 0; i < ActiveSmoke.Length; i++)
            {
                if (ActiveSmoke[i].Renderer == null)
                {
                    slot = i;
                    break;
                }
                if (ActiveSmoke[i].StartedAt < ActiveSmoke[slot].StartedAt) slot = i;
            }
            if (ActiveSmoke[slot].Renderer != null)
                UnityEngine.Object.Destroy(ActiveSmoke[slot].Renderer.gameObject);
            ActiveSmoke[slot] = new SmokePuff { Renderer = renderer, StartedAt = Time.time, Alpha = 0f };
            if (_smokeUsesRendererAlpha)
            {
                if (_smokeProperties == null) _smokeProperties = new MaterialPropertyBlock();
                ApplyMuzzleSmokeAlpha(renderer, 0f);
            }
        }

        /// <summary>
        /// Slots whose renderer was destroyed are cleared. Live puffs get their alpha from age
        /// divided by SmokeLifetimeMax, and the property block is written only when the alpha
        /// changes.
        /// </summary>
        private static void TickMuzzleSmoke(float now)
        {
            for (int i = 0; i < ActiveSmoke.Length; i++)
            {
                ref SmokePuff puff = ref ActiveSmoke[i];
                if (puff.Renderer == null)
                {
                    puff = default(SmokePuff);
                }
                else if (_smokeUsesRendererAlpha)
                {
                    float alpha = ShipTurretShotVfxProfile.SmokeAlpha((now - puff.StartedAt) / ShipTurretShotVfxProfile.SmokeLifetimeMax);
                    if (alpha != puff.Alpha)
                    {
                        puff.Alpha = alpha;
                        ApplyMuzzleSmokeAlpha(puff.Renderer, alpha);
                    }
                }
            }
        }

        /// <summary>
        /// The same colour goes to three common colour properties, so whichever one the smoke
        /// shader reads gets the fade.
        /// </summary>
        private static void ApplyMuzzleSmokeAlpha(ParticleSystemRenderer renderer, float alpha)
        {
            Color color = new Color(ShipTurretShotVfxProfile.SmokeRed, ShipTurretShotVfxProfile.SmokeGreen, ShipTurretShotVfxProfile.SmokeBlue, ShipTurretShotVfxProfile.SmokeOpacity * alpha);
            _smokeProperties.SetColor(SmokeUnlitColorId, color);
            _smokeProperties.SetColor(SmokeBaseColorId, color);
            _smokeProperties.SetColor(SmokeColorId, color);
            renderer.SetPropertyBlock(_smokeProperties);
        }

        /// <summary>
        /// The streak object is also destroyed after 5 s, even if its shell is never finished; it
        /// shares the flash material.
        /// </summary>
        private static LineRenderer CreateShellStreak()
        {
            GameObject streakObject = new GameObject("ZENRIRIX_ShipTurretShell");
            LineRenderer line = streakObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = ShipTurretShotVfxProfile.ShellStreakPoints;
            line.widthMultiplier = ShipTurretShotVfxProfile.ShellStreakWidth;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            Material material = GetMuzzleFlashMaterial();
            if (material != null) line.sharedMaterial = material;
            line.startColor = new Color(1f, 0.92f, 0.52f, 0.82f);
            line.endColor = new Color(1f, 0.45f, 0.04f, 0f);
            UnityEngine.Object.Destroy(streakObject, 5f);
            return line;
        }

        /// <summary>
        /// Point i sits at flight time minus ShellStreakSeconds * i / last, so point 0 is the
        /// shell's head and the last point trails along the arc behind it.
        /// </summary>
        private static void UpdateShellStreak(in ShellFlight shell, float flightSeconds)
        {
            LineRenderer line = shell.Streak;
            if (line == null) return;
            const int last = ShipTurretShotVfxProfile.ShellStreakPoints - 1;
            for (int i = 0; i <= last; i++)
            {
                float t = flightSeconds - ShipTurretShotVfxProfile.ShellStreakSeconds * i / last;
                line.SetPosition(i, ShipTurretShell.PositionAt(shell.Origin, shell.Direction, shell.Gravity, t));
            }
        }

        private static void DestroyShellStreak(LineRenderer streak)
        {
            if (streak != null) UnityEngine.Object.Destroy(streak.gameObject);
        }

        /// <summary>
        /// A burst of 72 particles in a 58 degree cone around the surface normal, raised 0.08 m off
        /// the surface. Scale multiplies speed, size and cone radius.
        /// </summary>
        private static GameObject CreateFallbackDust(Vector3 point, Vector3 normal, float scale)
        {
            GameObject dust = new GameObject("ZENRIRIX_ShipTurretImpactDust");
            Vector3 up = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            dust.transform.position = point + up * 0.08f;
            dust.transform.rotation = Quaternion.LookRotation(up);
            ParticleSystem particles = dust.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4.2f * scale, 8f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f * scale, 0.95f * scale);
            main.startColor = new Color(0.54f, 0.47f, 0.36f, 0.82f);
            main.gravityModifier = 0.85f;
            main.maxParticles = 120;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = false;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)72) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 58f;
            shape.radius = 0.34f * scale;
            ParticleSystemRenderer renderer = dust.GetComponent<ParticleSystemRenderer>();
            Material material = GetImpactDustMaterial();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.sortingFudge = 5f;
                renderer.maxParticleSize = 2.5f;
            }
            particles.Play();
            return dust;
        }

        private static Material GetImpactDustMaterial()
        {
            if (_impactDustMaterial != null) return _impactDustMaterial;
            _impactDustMaterial = CreateSoftParticleMaterial("ZENRIRIX_ShipTurretDustMaterial", new Color(0.52f, 0.46f, 0.34f, 0.58f), false);
            return _impactDustMaterial;
        }

        private static Material GetMuzzleFlashMaterial()
        {
            if (_muzzleFlashMaterial != null) return _muzzleFlashMaterial;
            _muzzleFlashMaterial = CreateSoftParticleMaterial("ZENRIRIX_ShipTurretMuzzleFlashMaterial", new Color(1f, 0.72f, 0.16f, 0.86f), true);
            return _muzzleFlashMaterial;
        }

        /// <summary>
        /// Resolved once. The bundle material is used only if it has _UnlitColorMap holding a
        /// 1024x1024 texture, and a copy is made rather than the bundle asset changed. Otherwise a
        /// generated soft particle material is used, with per-renderer alpha only when the effect
        /// shader is neither of the two named in the profile.
        /// </summary>
        private static Material GetMuzzleSmokeMaterial()
        {
            if (_muzzleSmokeMaterialResolved) return _muzzleSmokeMaterial;
            _muzzleSmokeMaterialResolved = true;
            if (SidecarBundle.TryLoad("zenririx-ship-turret.bundle", out AssetBundle bundle) && bundle.Contains(SmokeMaterialAddress))
            {
                Material source = bundle.LoadAsset<Material>(SmokeMaterialAddress);
                if (source != null && source.shader != null && source.HasProperty("_UnlitColorMap"))
                {
                    Texture2D flipbook = source.GetTexture("_UnlitColorMap") as Texture2D;
                    if ((object)flipbook != null && flipbook.width == 1024 && flipbook.height == 1024)
                    {
                        _muzzleSmokeMaterial = new Material(source)
                        {
                            name = "ZENRIRIX_ShipTurretMuzzleSmokeMaterial",
                            hideFlags = HideFlags.HideAndDontSave
                        };
                        _smokeUsesFlipbook = true;
                        _smokeUsesRendererAlpha = true;
                        return _muzzleSmokeMaterial;
                    }
                }
            }
            _muzzleSmokeMaterial = CreateSoftParticleMaterial("ZENRIRIX_ShipTurretMuzzleSmokeMaterial", new Color(ShipTurretShotVfxProfile.SmokeRed, ShipTurretShotVfxProfile.SmokeGreen, ShipTurretShotVfxProfile.SmokeBlue, ShipTurretShotVfxProfile.SmokeOpacity), false);
            _smokeUsesRendererAlpha = _effectShader != null
                && _effectShader.name != ShipTurretShotVfxProfile.SpritesDefaultShader
                && _effectShader.name != ShipTurretShotVfxProfile.LegacyAlphaBlendedShader;
            return _muzzleSmokeMaterial;
        }

        /// <summary>
        /// Properties are set only where the shader has them. Blend values follow Unity's
        /// BlendMode: 5 is SrcAlpha, 10 is OneMinusSrcAlpha and 1 is One, so additive blends
        /// SrcAlpha+One and the rest blend normal alpha. Cull 0 is Off, and queue 3100 lies in the
        /// transparent range. For the HDRP unlit shader, ValidateMaterial rebuilds its keywords
        /// from these values.
        /// </summary>
        private static Material CreateSoftParticleMaterial(string name, Color color, bool additive)
        {
            if (!_effectShaderResolved)
            {
                _effectShaderResolved = true;
                ShipTurretShotVfxProfile.Resolve(TryCacheEffectShader);
            }
            Shader shader = _effectShader;
            // Without any effect shader, no material is made and the particle renderers keep their
            // default.
            if (shader == null) return null;
            Material material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave, renderQueue = 3100 };
            Texture2D texture = GetSoftParticleTexture();
            if (texture != null)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
                if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", texture);
            }
            SetColor(material, color);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            if (additive)
            {
                Color emission = color * ShipTurretShotVfxProfile.FlashEmissionMultiplier;
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", emission);
                if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", emission);
            }
            SetEffectFloat(material, "_SurfaceType", 1f);
            SetEffectFloat(material, "_BlendMode", additive ? 1f : 0f);
            SetEffectFloat(material, "_Mode", 2f);
            SetEffectFloat(material, "_AlphaCutoffEnable", 0f);
            SetEffectFloat(material, "_ZWrite", 0f);
            SetEffectFloat(material, "_TransparentZWrite", 0f);
            SetEffectFloat(material, "_SrcBlend", 5f);
            SetEffectFloat(material, "_DstBlend", additive ? 1f : 10f);
            SetEffectFloat(material, "_AlphaSrcBlend", 5f);
            SetEffectFloat(material, "_AlphaDstBlend", additive ? 1f : 10f);
            SetEffectFloat(material, "_CullMode", 0f);
            SetEffectFloat(material, "_TransparentCullMode", 0f);
            SetEffectFloat(material, "_DoubleSidedEnable", 1f);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword(additive ? "_BLENDMODE_ADD" : "_BLENDMODE_ALPHA");
            material.DisableKeyword(additive ? "_BLENDMODE_ALPHA" : "_BLENDMODE_ADD");
            material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            if (shader.name == ShipTurretShotVfxProfile.HdrpUnlitShader)
            {
                try
                {
                    HDMaterial.ValidateMaterial(material);
                }
                catch (Exception ex)
                {
                    ModuleLog.ShipSystems.LogWarning(LogPrefix + "Shot material validation skipped: " + ex.Message);
                }
            }
            return material;
        }

        private static bool TryCacheEffectShader(string name)
        {
            _effectShader = Shader.Find(name);
            return _effectShader != null;
        }

        private static void SetEffectFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }

        /// <summary>
        /// A 64x64 white disc whose alpha falls off smoothly from the centre. Example: a pixel 16
        /// texels out gives distance 0.5 and alpha 0.5 * 0.5 * 2 = 0.5; pixels 32 texels or more
        /// out are clear. Apply builds mips and frees the CPU copy.
        /// </summary>
        private static Texture2D GetSoftParticleTexture()
        {
            if (_softParticleTexture != null) return _softParticleTexture;
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true, false)
            {
                name = "ZENRIRIX_ShipTurretSoftParticle",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color[] pixels = new Color[64 * 64];
            Vector2 centre = new Vector2(31.5f, 31.5f);
            float radius = 32f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), centre) / radius;
                    float alpha = Mathf.Clamp01(1f - distance);
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true, true);
            _softParticleTexture = texture;
            return _softParticleTexture;
        }

        /// <summary>
        /// Destroys the tracked smoke objects and every generated effect asset, and clears all
        /// resolve flags so the next use rebuilds them.
        /// </summary>
        private static void ReleaseEffectAssets()
        {
            for (int i = 0; i < ActiveSmoke.Length; i++)
            {
                if (ActiveSmoke[i].Renderer != null)
                    UnityEngine.Object.Destroy(ActiveSmoke[i].Renderer.gameObject);
                ActiveSmoke[i] = default(SmokePuff);
            }
            if (_impactDustMaterial != null) UnityEngine.Object.Destroy(_impactDustMaterial);
            if (_muzzleFlashMaterial != null) UnityEngine.Object.Destroy(_muzzleFlashMaterial);
            if (_muzzleSmokeMaterial != null) UnityEngine.Object.Destroy(_muzzleSmokeMaterial);
            if (_softParticleTexture != null) UnityEngine.Object.Destroy(_softParticleTexture);
            _impactDustMaterial = null;
            _muzzleFlashMaterial = null;
            _muzzleSmokeMaterial = null;
            _muzzleSmokeMaterialResolved = false;
            _smokeUsesFlipbook = false;
            _softParticleTexture = null;
            _effectShader = null;
            _effectShaderResolved = false;
            _smokeUsesRendererAlpha = false;
            _smokeAlphaGradient = null;
            _smokeSizeCurve = null;
            _smokeProperties = null;
        }

        private static Material CreateFlatMaterial(string name, Color color)
        {
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
            if (shader == null) return null;
            Material material = new Material(shader) { name = name };
            SetColor(material, color);
            return material;
        }

        /// <summary>
        /// Uses the bundle prefab when valid, else a model built from primitives, reset to sit
        /// exactly on the mount. Every collider on the model is removed and replaced by the box
        /// proxies from the rig contract.
        /// </summary>
        private static Transform BuildVisual(TurretGun gun, Transform mount)
        {
            Transform model = (InstantiatePrefab(mount) ?? BuildStandIn(mount)).transform;
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            model.localScale = Vector3.one;
            StripColliders(model);
            gun.Proxies = AddColliderProxies(model);
            return model;
        }

        /// <summary>
        /// Proxies go on the Room layer, or layer 8 if that name is missing. An empty parent path
        /// means the model root; a missing parent skips that proxy.
        /// </summary>
        private static BoxCollider[] AddColliderProxies(Transform root)
        {
            int roomLayer = LayerMask.NameToLayer("Room");
            int layer = roomLayer >= 0 ? roomLayer : 8;
            List<BoxCollider> proxies = new List<BoxCollider>(ShipTurretRigContract.ColliderProxies.Length);
            foreach (ShipTurretRigContract.ColliderProxy proxy in ShipTurretRigContract.ColliderProxies)
            {
                Transform parent = proxy.ParentPath == "" ? root : root.Find(proxy.ParentPath);
                if (parent == null)
                {
                    if (!_colliderParentMissingLogged)
                    {
                        _colliderParentMissingLogged = true;
                        ModuleLog.ShipSystems.LogWarning(LogPrefix + "Collider proxy " + proxy.Name + " skipped: the model has no node " + proxy.ParentPath + ".");
                    }
                    continue;
                }
                GameObject proxyObject = new GameObject(ShipTurretRigContract.ColliderProxyPrefix + proxy.Name) { layer = layer };
                proxyObject.transform.SetParent(parent, false);
                BoxCollider box = proxyObject.AddComponent<BoxCollider>();
                box.isTrigger = false;
                box.center = new Vector3(proxy.CenterX, proxy.CenterY, proxy.CenterZ);
                box.size = new Vector3(proxy.SizeX, proxy.SizeY, proxy.SizeZ);
                proxies.Add(box);
            }
            return proxies.ToArray();
        }

        /// <summary>
        /// Every node the rig contract needs is checked. If any is missing, the prefab is dropped
        /// for the rest of this asset load and the instance is deactivated before Destroy, which
        /// takes effect only at the end of the frame.
        /// </summary>
        private static GameObject InstantiatePrefab(Transform mount)
        {
            if (_visualPrefab == null) return null;
            GameObject instance = UnityEngine.Object.Instantiate(_visualPrefab, mount, false);
            instance.hideFlags = HideFlags.None;
            Transform root = instance.transform;
            List<string> missing = ShipTurretRigContract.FindMissingNodes(path => root.Find(path) != null);
            if (missing.Count == 0) return instance;
            ModuleLog.ShipSystems.LogError(LogPrefix + "Assets/ZENRIRIX/ShipSystems/ShipTurret/ShipTurret.prefab lacks " + string.Join(", ", missing) + "; using the generated stand-in turret.");
            _visualPrefab = null;
            instance.SetActive(false);
            UnityEngine.Object.Destroy(instance);
            return null;
        }

        /// <summary>
        /// Parts are built in contract order, each under the part named by its path prefix, or
        /// under the root if that part is not found. One material per FallbackMaterial kind is
        /// created on first use and shared.
        /// </summary>
        private static GameObject BuildStandIn(Transform mount)
        {
            GameObject standIn = new GameObject("ShipTurret");
            Transform root = standIn.transform;
            root.SetParent(mount, false);
            Material[] materials = new Material[4];
            foreach (ShipTurretRigContract.FallbackPart part in ShipTurretRigContract.FallbackParts)
            {
                int slash = part.Path.LastIndexOf('/');
                Transform parent = slash < 0 ? root : root.Find(part.Path.Substring(0, slash));
                GameObject partObject = part.Shape == ShipTurretRigContract.FallbackShape.Empty ? new GameObject() : GameObject.CreatePrimitive(ToPrimitive(part.Shape));
                partObject.name = slash < 0 ? part.Path : part.Path.Substring(slash + 1);
                Transform partTransform = partObject.transform;
                partTransform.SetParent(parent != null ? parent : root, false);
                partTransform.localPosition = new Vector3(part.PosX, part.PosY, part.PosZ);
                partTransform.localRotation = Quaternion.Euler(part.EulerX, 0f, 0f);
                partTransform.localScale = new Vector3(part.ScaleX, part.ScaleY, part.ScaleZ);
                Renderer renderer = partObject.GetComponent<Renderer>();
                if (renderer == null || part.Material == ShipTurretRigContract.FallbackMaterial.None) continue;
                int index = (int)part.Material;
                if (materials[index] == null) materials[index] = CreateStandInMaterial(part.Material);
                if (materials[index] != null) renderer.sharedMaterial = materials[index];
            }
            return standIn;
        }

        private static PrimitiveType ToPrimitive(ShipTurretRigContract.FallbackShape shape)
        {
            switch (shape)
            {
                case ShipTurretRigContract.FallbackShape.Cylinder:
                    return PrimitiveType.Cylinder;
                case ShipTurretRigContract.FallbackShape.Sphere:
                    return PrimitiveType.Sphere;
                default:
                    return PrimitiveType.Cube;
            }
        }

        /// <summary>
        /// Prefers HDRP/Lit and otherwise uses a flat material. Each result is tracked so OnDespawn
        /// destroys it.
        /// </summary>
        private static Material CreateStandInMaterial(ShipTurretRigContract.FallbackMaterial kind)
        {
            string name;
            Color color;
            switch (kind)
            {
                case ShipTurretRigContract.FallbackMaterial.Paint:
                    name = "M_ShipTurret_Paint";
                    color = StandInMetalColor;
                    break;
                case ShipTurretRigContract.FallbackMaterial.Lamp:
                    name = ShipTurretRigContract.LampMaterialName;
                    color = StandInLampColor;
                    break;
                default:
                    name = ShipTurretRigContract.MetalMaterialName;
                    color = StandInMetalColor;
                    break;
            }
            Shader shader = Shader.Find("HDRP/Lit");
            if (shader == null) return Track(CreateFlatMaterial(name, color));
            Material material = new Material(shader) { name = name };
            SetColor(material, color);
            return Track(material);
        }

        /// <summary>
        /// Colliders are disabled at once because Destroy completes only at the end of the frame.
        /// </summary>
        private static void StripColliders(Transform root)
        {
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
                UnityEngine.Object.Destroy(colliders[i]);
            }
        }

        private static void SetColor(Material material, Color color)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
        }

        private static Color ToColor(ShipPaintScheme.Rgb rgb)
        {
            return new Color32(rgb.R, rgb.G, rgb.B, 255);
        }

        /// <summary>
        /// Each renderer's materials are registered with a setter that checks the renderer still
        /// exists. The handler is removed before it is added, so spawning both sides leaves one
        /// subscription; the current paint level is applied immediately.
        /// </summary>
        private static void BindPaint(Transform model)
        {
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                PaintSlots.Register(renderer.sharedMaterials, materials =>
                {
                    if (renderer != null) renderer.sharedMaterials = materials;
                });
            }
            ShipPaintScheme.AppliedLevelChanged -= OnPaintLevelChanged;
            ShipPaintScheme.AppliedLevelChanged += OnPaintLevelChanged;
            PaintSlots.Apply(ShipPaintScheme.AppliedLevel);
        }

        private static void OnPaintLevelChanged(int level)
        {
            PaintSlots.Apply(level);
        }

        private static void ReleasePaint()
        {
            ShipPaintScheme.AppliedLevelChanged -= OnPaintLevelChanged;
            PaintSlots.Release();
        }

        private static string PaintMaterialName(Material material)
        {
            return material != null ? material.name : null;
        }

        private static Material ClonePaintMaterial(Material material)
        {
            return new Material(material) { name = material.name };
        }

        private static void ApplyPaintLook(Material material, ShipTurretPaintLook look)
        {
            if (material == null) return;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", ToColor(look.BaseColor));
            if (material.HasProperty("_MetallicRemapMin")) material.SetFloat("_MetallicRemapMin", look.MetallicRemapMin);
            if (material.HasProperty("_SmoothnessRemapMin")) material.SetFloat("_SmoothnessRemapMin", look.SmoothnessRemapMin);
        }

        private static void DestroyPaintMaterial(Material material)
        {
            if (material != null) UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// The authored emissive strength is kept as the brightest channel. Example: (0, 3.2, 0.5)
        /// gives 3.2, which scales every state colour; a strength under 0.01 keeps 1, so a dark
        /// lamp still lights.
        /// </summary>
        private static void BindLamp(TurretGun gun, Transform lampNode)
        {
            ResetLamp(gun);
            gun.StatusLamp = lampNode != null ? lampNode.GetComponentInChildren<Renderer>(true) : null;
            Material material = gun.StatusLamp != null ? gun.StatusLamp.sharedMaterial : null;
            if (material == null || !material.HasProperty("_EmissiveColor")) return;
            Color emissive = material.GetColor("_EmissiveColor");
            float intensity = Mathf.Max(emissive.r, Mathf.Max(emissive.g, emissive.b));
            if (intensity >= 0.01f) gun.LampIntensity = intensity;
        }

        /// <summary>
        /// Writes only when the resolved state changes, or on the first write. A property block
        /// tints this renderer without touching the shared material.
        /// </summary>
        private static void TickLamp(TurretGun gun)
        {
            if (gun.StatusLamp == null) return;
            ShipTurretLampState state = ShipTurretLampRules.Resolve(IsUnlocked, IsAvailable, gun.CooldownRemaining);
            if (gun.LampWritten && state == gun.LampState) return;
            gun.LampState = state;
            gun.LampWritten = true;
            ShipTurretLampRules.Colour(state, out float r, out float g, out float b);
            if (_lampBlock == null) _lampBlock = new MaterialPropertyBlock();
            float intensity = gun.LampIntensity;
            gun.StatusLamp.GetPropertyBlock(_lampBlock);
            _lampBlock.SetColor("_EmissiveColor", new Color(r * intensity, g * intensity, b * intensity, 1f));
            gun.StatusLamp.SetPropertyBlock(_lampBlock);
        }

        private static void ResetLamp(TurretGun gun)
        {
            gun.StatusLamp = null;
            gun.LampIntensity = 1f;
            gun.LampState = ShipTurretLampState.Off;
            gun.LampWritten = false;
        }

        /// <summary>
        /// Needs a mount. The firing sound is 3D at the mount; the turn cue is 2D.
        /// </summary>
        private static void EnsureAudioSources(TurretGun gun)
        {
            if (gun.Mount == null) return;
            if (gun.FireSource == null) gun.FireSource = CreateAudioSource(gun.Mount, "TurretFireAudio", true);
            if (gun.RotateSource == null) gun.RotateSource = CreateAudioSource(gun.Mount, "TurretRotateAudio", false);
        }

        /// <summary>
        /// Linear rolloff from full volume at 4 m to silence at 85 m, for spatial sources.
        /// </summary>
        private static AudioSource CreateAudioSource(Transform mount, string name, bool spatial)
        {
            GameObject sourceObject = new GameObject(name);
            sourceObject.transform.SetParent(mount, false);
            sourceObject.transform.localPosition = Vector3.zero;
            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = spatial ? 1f : 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = 85f;
            return source;
        }

        /// <summary>
        /// Tried once per asset lifetime. Fire clips are every asset whose name holds cannon,
        /// firing or blast in any case and that loads as an AudioClip; the turn clip is the first
        /// that holds zoom. Any exception while loading is logged, and whatever loaded before it is
        /// kept.
        /// </summary>
        private static void EnsureAssetsLoaded()
        {
            if (_assetsLoadAttempted) return;
            _assetsLoadAttempted = true;
            if (!SidecarBundle.TryLoad("zenririx-ship-turret.bundle", out AssetBundle bundle))
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "zenririx-ship-turret.bundle unavailable; using the generated stand-in turret, without turret audio.");
                return;
            }
            try
            {
                _visualPrefab = bundle.LoadAsset<GameObject>("Assets/ZENRIRIX/ShipSystems/ShipTurret/ShipTurret.prefab");
                if (_visualPrefab != null)
                    KeepPrefabAlive(_visualPrefab);
                else
                    ModuleLog.ShipSystems.LogWarning(LogPrefix + "zenririx-ship-turret.bundle has no prefab Assets/ZENRIRIX/ShipSystems/ShipTurret/ShipTurret.prefab; using the generated stand-in turret.");

                string[] names = bundle.GetAllAssetNames();
                _fireClips = names
                    .Where(n => n.IndexOf("cannon", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("firing", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("blast", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(n => bundle.LoadAsset<AudioClip>(n))
                    .Where(c => c != null)
                    .ToArray();
                _rotateClip = LoadFirst<AudioClip>(bundle, names, "zoom");
                if (_fireClips.Length == 0 && _rotateClip == null)
                    ModuleLog.ShipSystems.LogWarning(LogPrefix + "zenririx-ship-turret.bundle has no firing (cannon/firing/blast) or turn (zoom) clips; the turret is silent.");
                ModuleLog.ShipSystems.LogInfo(string.Format("{0}Bundle loaded prefab={1} fireClips={2} rotate={3}.", LogPrefix, _visualPrefab != null, _fireClips.Length, _rotateClip != null));
            }
            catch (Exception ex)
            {
                ModuleLog.ShipSystems.LogWarning(LogPrefix + "Bundle asset load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The prefab, its meshes and materials get HideAndDontSave flags, which keep Unity from
        /// unloading them as unused.
        /// </summary>
        private static void KeepPrefabAlive(GameObject prefab)
        {
            prefab.hideFlags = HideFlags.HideAndDontSave;
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i].sharedMesh != null) filters[i].sharedMesh.hideFlags = HideFlags.HideAndDontSave;
            }
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null) materials[i].hideFlags = HideFlags.HideAndDontSave;
                }
            }
        }

        /// <summary>
        /// Names are tried in order; the first one matching any token in any case that loads as T
        /// wins, else null.
        /// </summary>
        private static T LoadFirst<T>(AssetBundle bundle, IEnumerable<string> names, params string[] tokens) where T : UnityEngine.Object
        {
            if (names == null) return default(T);
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                bool matches = false;
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (name.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches) continue;
                T asset = bundle.LoadAsset<T>(name);
                if (asset != null) return asset;
            }
            return default(T);
        }

        private static Material Track(Material material)
        {
            if (material != null) SpawnedMaterials.Add(material);
            return material;
        }

        private static void DestroySpawnedMaterials()
        {
            for (int i = 0; i < SpawnedMaterials.Count; i++)
            {
                if (SpawnedMaterials[i] != null) UnityEngine.Object.Destroy(SpawnedMaterials[i]);
            }
            SpawnedMaterials.Clear();
        }

        /// <summary>
        /// Clears the loaded references and the attempt flag, so the next Spawn loads the bundle
        /// again.
        /// </summary>
        private static void ReleaseAssets()
        {
            DestroySpawnedMaterials();
            ReleaseEffectAssets();
            _visualPrefab = null;
            _fireClips = null;
            _rotateClip = null;
            _assetsLoadAttempted = false;
        }

        private static readonly Color CameraFallbackBackground = new Color(0.06f, 0.08f, 0.1f, 1f);
        private static readonly Rect FullViewport = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Every peer holds one. The host consults it for claims, aim, selection and shots, and
        /// clients use it only for the mounted layout.
        /// </summary>
        private static readonly ShipTurretAuthority Authority = new ShipTurretAuthority();
        private static readonly List<Transform> Consoles = new List<Transform>();
        /// <summary>
        /// This peer's copy of the operator id; only ApplyState and ResetSession change it.
        /// </summary>
        private static ulong _operator = NoOperator;
        private static bool _lastInShipPhase = true;
        private static readonly string[] SweepProxyNames = { "YawRing", "Housing", "Barrels" };
        private static readonly string[] SweepIgnoredLayers = { "ScanNode", "NavigationSurface" };
        /// <summary>
        /// Scratch buffers shared by the physics queries. Their sizes cap how many results one
        /// query sees, and each query clears the slots it used after reading them.
        /// </summary>
        private static readonly Collider[] SweepHits = new Collider[64];
        /// <summary>
        /// Index equals the side's integer value; ApplyState writes the port half of the state to
        /// index 0 and starboard to index 1.
        /// </summary>
        private static readonly TurretGun[] Guns = { new TurretGun(TurretSide.Port), new TurretGun(TurretSide.Starboard) };
        private static readonly RaycastHit[] ShotHits = new RaycastHit[48];
        private static readonly RaycastHit[] ShotSphereHits = new RaycastHit[96];
        private static readonly Collider[] ShotOverlaps = new Collider[32];
        private static readonly Collider[] BlastOverlaps = new Collider[256];
        private static readonly RaycastHit[] BlastSightHits = new RaycastHit[32];
        private static readonly EnemyAI[] BlastEnemies = new EnemyAI[BlastEnemyCapacity];
        private static readonly Collider[] BlastEnemyColliders = new Collider[BlastEnemyCapacity];
        private static readonly float[] BlastEnemyDistances = new float[BlastEnemyCapacity];
        /// <summary>
        /// The host's muzzle for shot rays; it poses the real pivots to read the ray.
        /// </summary>
        private static readonly ITurretMuzzle HostMuzzle = new PivotMuzzle();
        private static readonly ShellFlight[] Shells = new ShellFlight[ShellCapacity];
        private static readonly EnemyAI[] ShotResultEnemies = new EnemyAI[16];

        internal static readonly NamedMessageHandler[] NetworkHandlers =
        {
            new NamedMessageHandler(MsgOperatorRequest, new CustomMessagingManager.HandleNamedMessageDelegate(OnReceiveOperatorRequest)),
            new NamedMessageHandler(MsgAim, new CustomMessagingManager.HandleNamedMessageDelegate(OnReceiveAim)),
            new NamedMessageHandler(MsgShotRequest, new CustomMessagingManager.HandleNamedMessageDelegate(OnReceiveShotRequest)),
            new NamedMessageHandler(MsgState, new CustomMessagingManager.HandleNamedMessageDelegate(OnReceiveState)),
            new NamedMessageHandler(MsgAimState, new CustomMessagingManager.HandleNamedMessageDelegate(OnReceiveAimState)),
            new NamedMessageHandler(MsgShotResult, new CustomMessagingManager.HandleNamedMessageDelegate(OnReceiveShotResult))
        };

        private static readonly List<Renderer> OutlineRenderers = new List<Renderer>();
        /// <summary>
        /// Linear over a particle's life, so with one cycle the flipbook plays once from first to
        /// last frame.
        /// </summary>
        private static readonly AnimationCurve SmokeFrameCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        private static readonly SmokePuff[] ActiveSmoke = new SmokePuff[8];
        private static readonly ParticleSystem.Burst[] SmokeBurst = { new ParticleSystem.Burst(0f, ShipTurretShotVfxProfile.SmokeCount) };
        private static readonly ParticleSystem.Burst[] FlashBurst = { new ParticleSystem.Burst(0f, ShipTurretShotVfxProfile.FlashCount) };
        private static readonly int SmokeUnlitColorId = Shader.PropertyToID("_UnlitColor");
        private static readonly int SmokeBaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int SmokeColorId = Shader.PropertyToID("_Color");
        private static readonly Color StandInMetalColor = new Color(0.36f, 0.37f, 0.38f, 1f);
        private static readonly Color StandInLampColor = new Color(0.05f, 0.05f, 0.05f, 1f);
        private static readonly List<Material> SpawnedMaterials = new List<Material>();
        /// <summary>
        /// Callbacks that name, clone, recolour and destroy paint materials for PaintSlots.
        /// </summary>
        private static readonly ShipTurretPaintSlots<Material> PaintSlots = new ShipTurretPaintSlots<Material>(
            PaintMaterialName, ClonePaintMaterial, ApplyPaintLook, DestroyPaintMaterial);

        /// <summary>
        /// Per-side state. Target aim is the host's, Visual aim is what the model shows after
        /// easing, and Local aim is the operator's not-yet-confirmed input.
        /// </summary>
        private sealed class TurretGun
        {
            internal readonly TurretSide Side;
            internal Transform Mount;
            internal Transform YawPivot;
            internal Transform PitchPivot;
            internal Transform GunNode;
            internal Transform Muzzle;
            internal Camera Camera;
            internal Vector3 GunRestPosition;
            internal RenderTexture View;
            /// <summary>
            /// Realtime at which the feed may render next; 0 makes it due at once.
            /// </summary>
            internal float NextViewRenderAt;
            internal bool ViewCheckPending;
            internal float ViewCheckDueAt;
            internal bool ViewCheckSampling;
            internal OutlineEffect Outline;
            internal float NextOutlineScanAt;
            internal bool OutlineViewScanned;
            internal Renderer StatusLamp;
            internal ShipTurretLampState LampState;
            internal bool LampWritten;
            internal AudioSource FireSource;
            internal AudioSource RotateSource;
            internal float LastRotateAt;
            internal float RotateCueStopAt;
            internal int LastRotateDirection;
            /// <summary>
            /// The host's aim for this gun, mirrored for the mounted layout on clients.
            /// </summary>
            internal float TargetYaw;
            internal float TargetPitch;
            internal float CooldownEndsAt;
            internal float VisualYaw;
            internal float VisualPitch;
            internal float LocalYaw;
            internal float LocalPitch;
            internal bool LocalAimDirty;
            internal float NextAimSendAt;
            /// <summary>
            /// Realtime until which another shot request from this peer is refused; 0 when clear.
            /// </summary>
            internal float ShotPendingUntil;
            internal bool HostAimDirty;
            internal float NextAimBroadcastAt;
            /// <summary>
            /// Starts empty so debug and sweep loops run safely before any spawn.
            /// </summary>
            internal BoxCollider[] Proxies = Array.Empty<BoxCollider>();
            internal Quaternion YawRestRotation = Quaternion.identity;
            internal Quaternion PitchRestRotation = Quaternion.identity;
            internal Vector3 GunRecoilAxis = Vector3.back;
            internal float LampIntensity = 1f;
            /// <summary>
            /// A start far in the past, so the recoil envelope reads as finished until the first
            /// shot.
            /// </summary>
            internal float RecoilStartedAt = -100f;

            internal TurretGun(TurretSide side)
            {
                Side = side;
            }

            /// <summary>
            /// Requires both the mount and the muzzle; ForgetModel clears both.
            /// </summary>
            internal bool IsSpawned => Mount != null && Muzzle != null;

            internal float CooldownRemaining => Math.Max(0f, CooldownEndsAt - Time.realtimeSinceStartup);

            /// <summary>
            /// Drops scene references but keeps aim and cooldown, which belong to the session, not
            /// the model.
            /// </summary>
            internal void ForgetModel()
            {
                Mount = null;
                YawPivot = null;
                PitchPivot = null;
                GunNode = null;
                Muzzle = null;
                Camera = null;
                Proxies = Array.Empty<BoxCollider>();
                FireSource = null;
                RotateSource = null;
                LastRotateDirection = 0;
                RecoilStartedAt = -100f;
                ShotPendingUntil = 0f;
            }

            /// <summary>
            /// Clears aim, cooldown and send timers but keeps the model references.
            /// </summary>
            internal void ResetSession()
            {
                TargetYaw = 0f;
                TargetPitch = 0f;
                CooldownEndsAt = 0f;
                VisualYaw = 0f;
                VisualPitch = 0f;
                LocalYaw = 0f;
                LocalPitch = 0f;
                LocalAimDirty = false;
                NextAimSendAt = 0f;
                ShotPendingUntil = 0f;
                HostAimDirty = false;
                NextAimBroadcastAt = 0f;
            }
        }

        /// <summary>
        /// Adapts Netcode's FastBufferWriter to TurretWire's writer interface; WriteValueSafe
        /// checks for space before each write.
        /// </summary>
        private struct NgoWireWriter : ITurretWireWriter
        {
            private FastBufferWriter _writer;

            public NgoWireWriter(FastBufferWriter writer)
            {
                _writer = writer;
            }

            public void WriteByte(byte value)
            {
                _writer.WriteValueSafe(value);
            }

            public void WriteFloat(float value)
            {
                _writer.WriteValueSafe(value);
            }

            public void WriteULong(ulong value)
            {
                _writer.WriteValueSafe(value);
            }
        }

        /// <summary>
        /// TryBeginRead checks that enough bytes remain, so a short message yields false instead of
        /// an exception, and callers log it as dropped.
        /// </summary>
        private struct NgoWireReader : ITurretWireReader
        {
            private FastBufferReader _reader;

            public NgoWireReader(FastBufferReader reader)
            {
                _reader = reader;
            }

            public bool TryReadByte(out byte value)
            {
                value = 0;
                if (!_reader.TryBeginRead(1)) return false;
                _reader.ReadByte(out value);
                return true;
            }

            public bool TryReadFloat(out float value)
            {
                value = 0f;
                if (!_reader.TryBeginRead(4)) return false;
                _reader.ReadValue(out value);
                return true;
            }

            public bool TryReadULong(out ulong value)
            {
                value = 0ul;
                if (!_reader.TryBeginRead(8)) return false;
                _reader.ReadValue(out value);
                return true;
            }
        }

        private readonly struct ShotImpact
        {
            public readonly ShipTurretHitKind Kind;
            public readonly Vector3 Point;
            public readonly Vector3 Normal;
            public readonly float FlightSeconds;
            public readonly Collider Collider;

            public ShotImpact(ShipTurretHitKind kind, Vector3 point, Vector3 normal, float flightSeconds, Collider collider)
            {
                Kind = kind;
                Point = point;
                Normal = normal;
                FlightSeconds = flightSeconds;
                Collider = collider;
            }
        }

        /// <summary>
        /// Poses the real pivots at the requested aim and reads the muzzle's world position and
        /// forward. The pivots stay posed until the next ApplyAim in TickVisual writes the visual
        /// aim back.
        /// </summary>
        private sealed class PivotMuzzle : ITurretMuzzle
        {
            public bool TryGetRay(TurretSide side, float yawDeg, float pitchDeg, out Vector3 origin, out Vector3 direction)
            {
                origin = default(Vector3);
                direction = default(Vector3);
                TurretGun gun = GunOrNull(side);
                if (gun == null || gun.YawPivot == null || gun.PitchPivot == null || gun.Muzzle == null) return false;
                gun.YawPivot.localRotation = gun.YawRestRotation * Quaternion.Euler(0f, yawDeg, 0f);
                gun.PitchPivot.localRotation = gun.PitchRestRotation * Quaternion.Euler(-pitchDeg, 0f, 0f);
                origin = gun.Muzzle.position;
                direction = gun.Muzzle.forward;
                return true;
            }
        }

        private sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
        {
            internal static readonly RaycastHitDistanceComparer Instance = new RaycastHitDistanceComparer();

            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }

        /// <summary>
        /// Times are in scaled Time.time. LaunchedAt can lie in the past for shells that arrived
        /// late; BurstAt is when FinishShell runs.
        /// </summary>
        private struct ShellFlight
        {
            public bool Active;
            public Vector3 Origin;
            public Vector3 Direction;
            public Vector3 Gravity;
            public float LaunchedAt;
            public float BurstAt;
            public ShipTurretHitKind Kind;
            public Vector3 BurstPoint;
            public Vector3 BurstNormal;
            public bool HostBlast;
            public Collider HostStruck;
            public LineRenderer Streak;
        }

        private struct SmokePuff
        {
            internal ParticleSystemRenderer Renderer;
            internal float StartedAt;
            internal float Alpha;
        }
    }
}
