/*
 * Shows the ship's fuel on a ship monitor, through a GeneralImprovements monitor slot when that
 * mod's monitors are active and through a built-in vanilla panel otherwise. A single instance's
 * Tick runs every frame: it checks config and host availability, then spreads setup work across
 * frames by allowing at most one recorded build stage per frame. That setup covers audio prewarm,
 * tank sprites, panel or offscreen rig stages, slot binding and the audio source. After setup, it
 * rebuilds the text only when a cached body changes. MonitorArbiter and a lease decide ownership,
 * and a stronger claimant, a wall ceremony or an announcement makes the readout stand down and
 * hand its screen back. BeginLanding freezes the shown value, and the first drop after the doors
 * open plays a countdown clip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Lights;
using TelviVia.ShipSystems.Rendering;
using TelviVia.Core.Compat;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Monitor;

namespace TelviVia.ShipSystems.Fuel
{
    /// <summary>
    /// Only one instance exists at a time: EnsureInstance creates it and Shutdown discards it. All
    /// state below belongs to that instance, except the surface-registration flag.
    /// </summary>
    internal sealed class FuelMonitorDisplay
    {
        /// <summary>
        /// While true, TryReadFuel keeps sampling the last displayed value, so the readout does not
        /// move during a landing.
        /// </summary>
        private bool _holdLandingReadout;
        /// <summary>
        /// This is created lazily by PrepareCountdownSource and destroyed by ReleaseEverything.
        /// </summary>
        private AudioSource _countdownSource;

        /// <summary>Sound follows the readout instead of the ship bridge.</summary>
        private Vector3 SoundPosition => _boundRenderer != null ? _boundRenderer.bounds.center : _vanillaPanel.SoundPosition;

        /// <summary>
        /// The volume comes from config and falls back to 0.35 when the entry is absent. Nothing
        /// plays unless a clip exists, the volume is positive and some surface exists, meaning
        /// either a bound GI renderer or a built vanilla panel.
        /// </summary>
        private void PlayCountdownSound(AudioClip clip)
        {
            float volume = ShipSystemsBootstrap.FuelMonitorSoundVolume?.Value ?? 0.35f;
            if (clip == null || volume <= 0f || _boundRenderer == null && !_vanillaPanel.IsBuilt)
            {
                return;
            }

            // The source is moved to the current surface before playing, so the one-shot comes
            // from the screen that shows the number.
            PrepareCountdownSource();
            if (_countdownSource != null)
            {
                _countdownSource.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// The source is parented to the bound GI renderer, or to the ship's elevator transform in
        /// vanilla mode. When neither exists, nothing is created and _countdownSource keeps its
        /// current value.
        /// </summary>
        private void PrepareCountdownSource()
        {
            Transform parent = _boundRenderer != null
                ? _boundRenderer.transform
                : StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (parent == null)
            {
                return;
            }

            if (_countdownSource == null)
            {
                // The source is a fully 3D one-shot source with no doppler effect. Its volume
                // falls off linearly from 1 to 8 units, so it is heard only near the monitor.
                GameObject audioHolder = new GameObject("ShipFuelMonitorAudio");
                _countdownSource = audioHolder.AddComponent<AudioSource>();
                _countdownSource.playOnAwake = false;
                _countdownSource.spatialBlend = 1.0f;
                _countdownSource.dopplerLevel = 0f;
                _countdownSource.rolloffMode = AudioRolloffMode.Linear;
                _countdownSource.minDistance = 1.0f;
                _countdownSource.maxDistance = 8.0f;
            }
            // When the host changes from vanilla to GI or back, the existing source is moved under
            // the new parent instead of being recreated.
            if (_countdownSource.transform.parent != parent)
            {
                _countdownSource.transform.SetParent(parent, false);
            }

            // The world position is set explicitly after SetParent(..., false), because that call
            // keeps the local offset and not the world position.
            _countdownSource.transform.position = SoundPosition;
        }

        // --- Landing and refuel readout animations ---
        /// <summary>True once the first readout has rendered.</summary>
        internal bool FirstBuildComplete => _firstBuildComplete;
        /// <summary>
        /// This is the unscaled-time deadline for the landing countdown sound. A value of -1 means
        /// no window is open.
        /// </summary>
        private float _landingSoundUntil = -1f;
        private readonly FuelReadoutAnimation _readout = new FuelReadoutAnimation();

        /// <summary>
        /// This creates the instance if needed so a landing can be flagged before the first Tick.
        /// It also closes any open sound window, so nothing plays until LandingDoorsOpened.
        /// </summary>
        internal static void BeginLanding()
        {
            EnsureInstance();
            _instance._holdLandingReadout = true;
            _instance._landingSoundUntil = -1f;
        }

        /// <summary>
        /// This acts only when a landing hold is active. It releases the hold and opens a
        /// five-second window in which the first visible drop of the readout plays the countdown
        /// clip once.
        /// </summary>
        internal static void LandingDoorsOpened()
        {
            if (_instance == null || !_instance._holdLandingReadout)
            {
                return;
            }

            _instance._holdLandingReadout = false;
            _instance._landingSoundUntil = UnityEngine.Time.unscaledTime + 5f;
        }

        /// <summary>
        /// These are the pixel dimensions of the offscreen render target that the rig draws the
        /// text into in property-block mode.
        /// </summary>
        private const int RenderWidth = 320;
        private const int RenderHeight = 256;
        /// <summary>
        /// This is the minimum gap between slot re-resolutions in MaintainSlotBinding.
        /// </summary>
        private const float RebindSeconds = 0.1f;

        private static FuelMonitorDisplay _instance;

        /// <summary>
        /// This token identifies this display's property-block binding, so the block can be told
        /// apart from other users of the same renderer.
        /// </summary>
        private readonly int _ownerToken = GeneralImprovementsMonitorPropertyBlock.NextOwnerToken();
        /// <summary>
        /// The lease calls OnDisplaced when a stronger monitor claimant takes the surface.
        /// </summary>
        private readonly FuelMonitorLease _lease;
        private readonly VanillaFuelMonitorPanel _vanillaPanel = new VanillaFuelMonitorPanel();
        /// <summary>
        /// This rig renders the readout text to a texture. It is used only when the GI slot cannot
        /// host text, and it is built one stage per frame by EnsureRig.
        /// </summary>
        private readonly OffscreenTextRig _rig = new OffscreenTextRig("FuelMonitor",
                                                                      OffscreenRigSlot.FuelMonitor,
                                                                      RenderWidth,
                                                                      RenderHeight);

        private GeneralImprovementsMonitorPropertyBlock _slotBinding;
        private MeshRenderer _boundRenderer;
        private int _boundMaterialIndex;
        /// <summary>
        /// True means the bound slot shows our text on GI's own text canvas. False means we paint
        /// the rig texture onto the renderer through _slotBinding.
        /// </summary>
        private bool _slotHostsText;
        private float _nextRebindAt;

        /// <summary>
        /// A value of -1 means nothing has rendered since the last bind, release or rig rebuild.
        /// That forces the next refresh to draw and, in property-block mode, to apply the texture.
        /// </summary>
        private int _lastPercent = -1;
        private string _body;
        private string _builtBody;
        private float _builtFuel = float.NaN;
        private float _builtCapacity = float.NaN;
        private int _builtPercent = int.MinValue;
        private bool _builtColors;
        private bool _builtIcons;
        private bool _standingDown;
        /// <summary>
        /// Any arbiter hold at GiftCeremony priority or higher makes the readout give up its
        /// screen.
        /// </summary>
        private const MonitorPriority StandDownAtOrAbove = MonitorPriority.GiftCeremony;
        private const string StandDownReasonWallCeremony = "a wall-wide ceremony owns the monitors";
        private string _standDownReason = string.Empty;
        private string _resolvedSlotName = string.Empty;
        private bool _loggedMissingSlot;
        private bool _loggedOccupiedSlot;
        private bool _audioPrewarmed;
        /// <summary>
        /// This is the frame in which the last build stage ran. Tick and the per-mode ticks return
        /// early while it equals the current frame, which limits setup to one stage per frame.
        /// </summary>
        private int _buildStageFrame = -1;
        private bool _firstBuildComplete;
        private int _buildFrames;
        private double _buildMilliseconds;
        private double _largestBuildStageMilliseconds;

        /// <summary>
        /// The style is captured when the rig root is built and reused by the later stages, so
        /// every stage uses the same font, colors and alignment.
        /// </summary>
        private FuelMonitorHost.Style _rigStyle;

        private FuelMonitorDisplay()
        {
            _lease = new FuelMonitorLease(OnDisplaced);
        }

        internal static FuelMonitorDisplay Instance => _instance;

        /// <summary>
        /// Calling this repeatedly keeps the existing instance and its state.
        /// </summary>
        internal static void EnsureInstance()
        {
            if (_instance != null)
            {
                return;
            }

            _instance = new FuelMonitorDisplay();
        }

        /// <summary>
        /// Teardown also destroys the rig. The next EnsureInstance then starts from scratch,
        /// including the build timing and first-render reporting.
        /// </summary>
        internal static void Shutdown()
        {
            _instance?.Teardown();
            _instance = null;
        }

        // --- Configuration ---

        private static bool FeatureEnabled
        {
            // When the config entry has not been bound, the feature counts as enabled.
            get { return ShipSystemsBootstrap.FuelMonitorEnabled == null || ShipSystemsBootstrap.FuelMonitorEnabled.Value; }
        }

        private static string ConfiguredSlot
        {
            // This falls back to "Screen9" when the config entry has not been bound.
            get { return ShipSystemsBootstrap.FuelMonitorGeneralImprovementsSlot == null ? "Screen9" : ShipSystemsBootstrap.FuelMonitorGeneralImprovementsSlot.Value; }
        }

        /// <summary>The readout can live on whichever monitor lineup is installed -- it borrows
        /// GeneralImprovements' monitors when GI is there, and is its own monitor without it -- so
        /// the only wall it cannot use is someone else's.</summary>
        internal static bool HostAvailable => GeneralImprovementsMonitors.BetterMonitorsActive || !FuelMonitorHost.ForeignMonitorWallPresent;

        // --- Lifecycle ---

        /// <summary>Per-frame Update hook; drives the panel build queue, the active host, and
        /// teardown when the feature flags or ship layout disappear.</summary>
        internal void Tick()
        {
            // The steps run in a fixed order: feature gates, the per-frame stage limit, host
            // availability, one frame of audio prewarm, tank-sprite stages one per frame, then the
            // live tick for the active host. Each early return leaves the rest for a later frame.
            try
            {
                if (!FeatureEnabled || !ShipSystemsController.IsFuelSystemEnabled())
                {
                    ReleaseEverything();
                    return;
                }

                // A stage already ran this frame, for example from an earlier call, so the rest
                // waits for the next frame.
                if (_buildStageFrame == Time.frameCount)
                {
                    return;
                }

                if (!HostAvailable)
                {
                    ReleaseEverything();
                    return;
                }

                // The prewarm takes a whole frame by itself. _audioPrewarmed is never reset, so it
                // runs once per instance.
                if (!_audioPrewarmed)
                {
                    long clipStart = Stopwatch.GetTimestamp();
                    ShipSystemsController.Instance?.PrewarmFuelMonitorAudio();
                    _audioPrewarmed = true;
                    RecordBuildStage("AudioPrewarm", clipStart);
                    return;
                }

                if (!FuelMonitorTankSprite.BuildComplete)
                {
                    long spriteStart = Stopwatch.GetTimestamp();
                    // AdvanceBuild returning true means a stage ran this frame, so the tick ends
                    // here. When it returns false, nothing was built this frame and the tick goes
                    // on.
                    if (FuelMonitorTankSprite.AdvanceBuild(out string stage))
                    {
                        RecordBuildStage(stage, spriteStart);
                        return;
                    }
                }

                // The source follows the surface every frame, because the GI renderer's bounds can
                // move.
                if (_countdownSource != null)
                {
                    _countdownSource.transform.position = SoundPosition;
                }

                // GI and vanilla modes are exclusive. Entering GI mode tears down the vanilla
                // panel, and TickVanilla releases the GI slot and the rig.
                if (GeneralImprovementsMonitors.BetterMonitorsActive)
                {
                    _vanillaPanel.Teardown();
                    TickGeneralImprovements();
                }
                else
                {
                    TickVanilla();
                }
            }
            catch (Exception e)
            {
                // An exception from any step releases the slot, lease, panel and audio, and also
                // destroys the rig. The next Tick then rebuilds from stage zero.
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelMonitor] Tick failed; standing down. {e.GetType().Name}: {e.Message}");
                ReleaseEverything();
                _rig.Destroy();
            }
        }

        private void RecordBuildStage(string stage, long start)
        {
            // Stopwatch ticks are converted to milliseconds. For example, with Frequency at
            // 10,000,000 and a difference of 25,000 ticks, the result is 2.5 ms.
            double milliseconds = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            // Setting the stage frame is what stops further stages in the current frame.
            _buildStageFrame = Time.frameCount;
            if (!_firstBuildComplete)
            {
                _buildFrames++;
                _buildMilliseconds += milliseconds;
                _largestBuildStageMilliseconds = Math.Max(_largestBuildStageMilliseconds, milliseconds);
            }
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.Perf] FuelMonitor.Stage.{stage} frame={Time.frameCount} took {milliseconds:0.00}ms.");
        }

        /// <summary>
        /// This runs only once per instance. The zero start that callers pass after the first build
        /// is therefore never measured.
        /// </summary>
        private void ReportFirstRender(long start)
        {
            if (_firstBuildComplete)
            {
                return;
            }

            RecordBuildStage("FirstRender", start);
            _firstBuildComplete = true;
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.Perf] FuelMonitor first build: {_buildMilliseconds:0.00}ms over {_buildFrames} frame(s) " + $"(largestFrame={_largestBuildStageMilliseconds:0.00}ms).");
        }

        /// <summary>Defers the first countdown source until the following frame after a Tick stage.</summary>
        private bool PrepareMonitorAudio()
        {
            // When no source exists yet, this tries to create one, records the attempt as a stage
            // and returns true, so the caller ends its tick. Once a source exists, it returns
            // false.
            if (_countdownSource != null)
            {
                return false;
            }

            long start = Stopwatch.GetTimestamp();
            PrepareCountdownSource();
            RecordBuildStage("AudioSource", start);
            return true;
        }

        // --- GeneralImprovements-hosted monitors ---

        private void TickGeneralImprovements()
        {
            // Registration and the lease are refreshed before the stand-down check, so the arbiter
            // knows about this surface before it is asked who owns what.
            EnsureSurfaceRegistered();
            _lease.Ensure();

            if (ShouldStandDown())
            {
                // The stand-down reason is logged only when standing down starts, not on every
                // frame it lasts.
                if (!_standingDown)
                {
                    _standingDown = true;
                    GeneralImprovementsMonitors.LogStandDown(ShipSystemsBootstrap.Log, "FuelMonitor", _standDownReason.Length > 0 ? _standDownReason : StandDownReasonWallCeremony);
                }

                // The slot is released every frame while standing down, so a slot bound meanwhile
                // is dropped again.
                ReleaseGeneralImprovementsSlot();
                return;
            }

            _standingDown = false;

            MaintainSlotBinding();
            // A Bind stage recorded by MaintainSlotBinding uses up this frame. With no bound
            // renderer, there is nothing to draw on.
            if (_buildStageFrame == Time.frameCount || _boundRenderer == null)
            {
                return;
            }

            if (PrepareMonitorAudio())
            {
                return;
            }

            RefreshContent();
        }

        // --- Vanilla monitor panel ---

        private void TickVanilla()
        {
            // Vanilla mode uses neither the GI slot nor the offscreen rig, so both are released
            // first.
            ReleaseGeneralImprovementsSlot();
            _rig.Destroy();

            EnsureSurfaceRegistered();
            _lease.Ensure();

            if (ShouldStandDown())
            {
                // Unlike GI mode, standing down here hides the panel, so the panel stays built for
                // a quick return.
                _standingDown = true;
                _vanillaPanel.Hide();
                return;
            }

            _standingDown = false;

            if (!_vanillaPanel.IsBuilt)
            {
                long buildStart = Stopwatch.GetTimestamp();
                // Each call builds one panel stage. The tick returns even when no stage was
                // reported, so the readout starts only once IsBuilt is true.
                if (_vanillaPanel.AdvanceBuild(out string stage))
                {
                    RecordBuildStage(stage, buildStart);
                }
                return;
            }

            if (PrepareMonitorAudio())
            {
                return;
            }

            // Timing starts only until the first render, and later frames pass zero, which
            // ReportFirstRender ignores.
            long renderStart = _firstBuildComplete ? 0L : Stopwatch.GetTimestamp();

            if (!TryReadFuel(out float fill01))
            {
                return;
            }

            // The fill fraction becomes a whole percent. For example, 0.856 becomes 86.
            int percent = Mathf.RoundToInt(fill01 * 100f);
            string newBody = CurrentBody(percent);

            // _lastPercent below zero means a forced update even when the text is unchanged, for
            // example right after a release.
            if (newBody != _body || _lastPercent < 0)
            {
                _lastPercent = percent;
                _body = newBody;
            }

            if (_body != null)
            {
                // The panel is shown on every tick that has a body, which also brings it back
                // after a Hide during a stand-down.
                _vanillaPanel.Show(_body);
                ReportFirstRender(renderStart);
            }
        }

        // --- Negotiation ---

        private bool ShouldStandDown()
        {
            // The checks run in priority order and the first match sets _standDownReason. When
            // none matches, the previous reason text stays but is unused.
            if (MonitorArbiter.IsAnyHeldAtOrAbove(StandDownAtOrAbove))
            {
                _standDownReason = StandDownReasonWallCeremony;
                return true;
            }

            // A lease on the whole wall counts only when that surface is registered, so builds
            // without a wall surface never stand down for it.
            if (MonitorArbiter.IsSurfaceRegistered("monitor.wall") &&
                MonitorArbiter.TryGetOwner("monitor.wall", out _))
            {
                _standDownReason = "the whole monitor wall is leased";
                return true;
            }

            if (_lease.OutrankedByStrongerClaimant)
            {
                _standDownReason = "a stronger claimant holds the power-monitor surface";
                return true;
            }

            if (YieldsToAnnouncementOverlay())
            {
                _standDownReason = "the configured slot is one of the announcement screens";
                return true;
            }

            return false;
        }

        /// <summary>Yields while an announcement owns its surface and the bound screen is one of the
        /// announcement screens. A slot hosting GeneralImprovements' text canvas is exempt.</summary>
        private bool YieldsToAnnouncementOverlay()
        {
            // A slot hosting GI's text canvas never yields. While the slot is released, the
            // configured slot stands in for the bound renderer.
            MeshRenderer renderer = _boundRenderer;
            bool hostsText = _slotHostsText;
            // While unbound in GI mode, the configured slot is used instead. Without that, a
            // released slot would look free of announcements and would rebind under one.
            if (renderer == null && GeneralImprovementsMonitors.BetterMonitorsActive
                && FuelMonitorHost.TryResolveSlot(ConfiguredSlot, out FuelMonitorHost.Slot configured))
            {
                renderer = configured.Renderer;
                hostsText = configured.CanHostText;
            }

            if (renderer == null || hostsText)
            {
                return false;
            }

            if (!MonitorArbiter.IsSurfaceRegistered("monitor.announcement"))
            {
                return false; // no announcement API behind this build, nothing to yield to
            }

            if (!MonitorArbiter.TryGetOwner("monitor.announcement", out _))
            {
                return false;
            }

            // The readout yields only when the renderer it would use is one of the announcement
            // screens. Other announcement screens do not affect it.
            List<(MeshRenderer, int)> surfaces = GeneralImprovementsMonitors.EnumerateAnnouncementSurfaces(true);
            for (int i = 0; i < surfaces.Count; i++)
            {
                if (surfaces[i].Item1 == renderer)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This flag is static, because the "monitor.power" surface is registered once for all
        /// instances. It stays false until RegisterSurface succeeds, so registration is retried on
        /// every tick until then.
        /// </summary>
        private static bool _surfaceRegistered;

        private static void EnsureSurfaceRegistered()
        {
            if (_surfaceRegistered)
            {
                return;
            }

            _surfaceRegistered = MonitorArbiter.RegisterSurface("monitor.power", new SurfaceBinding());
        }

        /// <summary>
        /// The lease calls this when a stronger claimant takes the surface. It sets _standingDown,
        /// releases the GI slot and hides the panel without touching the lease itself.
        /// </summary>
        private void OnDisplaced()
        {
            try
            {
                _standingDown = true;
                ReleaseGeneralImprovementsSlot();
                _vanillaPanel.Hide();
            }
            catch (Exception e)
            {
                // The warning is logged once, while the full exception is logged at debug level on
                // every failure.
                if (LogGate.Once("ShipSystems.FuelMonitor.displaced", LogScope.Instance))
                {
                    ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelMonitor] Handing the fuel readout's slot '{_resolvedSlotName}' back to a stronger monitor claimant failed; the readout may stay on that screen this round; check the log at debug level for the detail.");
                }
                ShipSystemsBootstrap.Log?.LogDebug($"[MITEZOShipSystems.FuelMonitor] Displaced hand-back failed: {e}");
            }
        }

        // --- GeneralImprovements slot binding ---

        private void MaintainSlotBinding()
        {
            // The slot is resolved again at most every RebindSeconds. For example, a bind checked
            // at t=3.00 is not checked again before t=3.10, unless the binding has been lost.
            float now = Time.unscaledTime;
            bool due = now >= _nextRebindAt;
            // "Bound" depends on the mode. Text mode needs only a renderer, while property-block
            // mode also needs a live binding.
            bool bound = _slotHostsText ? _boundRenderer != null : _slotBinding != null && _slotBinding.IsAlive;

            // Per-frame fast path: nothing to rebind, renderer table untouched.
            if (!due && bound)
            {
                return;
            }

            long slotStart = Stopwatch.GetTimestamp();
            if (due)
            {
                // The timer moves forward only when due, so a lost binding is re-resolved at once
                // without resetting the throttle.
                _nextRebindAt = now + RebindSeconds;
            }

            string wantedSlot = ConfiguredSlot;
            if (!FuelMonitorHost.TryResolveSlot(wantedSlot, out FuelMonitorHost.Slot slot) || slot.Renderer == null)
            {
                // The missing-slot warning is issued once per loss, and the flag is cleared below
                // when the slot resolves, so a later loss warns again.
                if (!_loggedMissingSlot)
                {
                    _loggedMissingSlot = true;
                    // Only meaningful when the API loaded and the name still did not resolve.
                    if (FuelMonitorHost.MonitorApiResolved)
                    {
                        ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelMonitor] GeneralImprovements has no monitor named '{wantedSlot}'. " + $"Available slots: {string.Join(", ", GeneralImprovementsMonitors.EnumerateScreenNames().ToArray())}. " + "The fuel monitor is standing down until the slot is corrected.");
                    }
                }

                ReleaseGeneralImprovementsSlot();
                return;
            }

            _loggedMissingSlot = false;
            _resolvedSlotName = wantedSlot;

            bool canHostText = slot.CanHostText;
            // The occupied-slot warning is issued once per instance. It appears only when GI has
            // assigned its own monitor to the slot, so our text cannot use GI's canvas there.
            if (!canHostText && slot.Text != null && !slot.Unassigned && !_loggedOccupiedSlot)
            {
                _loggedOccupiedSlot = true;
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.FuelMonitor] GeneralImprovements has its own monitor assigned to '{wantedSlot}', so the fuel " + "readout cannot use GI's text canvas there and falls back to painting the screen itself. " + "Point FuelMonitorGeneralImprovementsSlot at a screen set to None in GeneralImprovements' " + "ShipMonitor config for a seamless match.");
            }

            // When renderer, material index and mode all match and the binding is intact, there is
            // nothing to rebind.
            if (_boundRenderer == slot.Renderer &&
                _boundMaterialIndex == slot.MaterialIndex &&
                _slotHostsText == canHostText &&
                (canHostText || _slotBinding != null && _slotBinding.IsAlive))
            {
                if (!canHostText && _lastPercent >= 0)
                {
                    // Re-apply the held block so the slot keeps showing the rig's texture.
                    _slotBinding.Apply(_rig.Texture, Vector2.one, Vector2.zero);
                }
                return;
            }

            // In property-block mode, the rig must be fully built before binding. EnsureRig builds
            // one stage per call, so this returns and tries again on a later tick.
            if (!canHostText && !EnsureRig(slot.Renderer))
            {
                return;
            }

            // Any previous slot is released before the new one is recorded. Resetting _lastPercent
            // makes the next RefreshContent draw and apply the texture.
            ReleaseGeneralImprovementsSlot();
            _boundRenderer = slot.Renderer;
            _boundMaterialIndex = slot.MaterialIndex;
            _slotHostsText = canHostText;
            _lastPercent = -1;

            if (!canHostText)
            {
                _slotBinding = new GeneralImprovementsMonitorPropertyBlock(slot.Renderer, slot.MaterialIndex, _ownerToken);
            }

            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.FuelMonitor] Bound the fuel readout to GeneralImprovements slot '{_resolvedSlotName}' via " + (canHostText ? "GeneralImprovements' own text canvas." : "the property-block lease."));
            RecordBuildStage("Bind", slotStart);
        }

        private void ReleaseGeneralImprovementsSlot()
        {
            // Nothing is bound, so there is nothing to clear. This keeps the release cheap when it
            // is called on every frame of a stand-down.
            if (_boundRenderer == null && _slotBinding == null)
            {
                return;
            }

            // Only clear the screen while it still hosts our canvas; the slot may have been
            // reassigned since the bind, and somebody else's canvas is never blanked.
            if (_slotHostsText &&
                _boundRenderer != null &&
                FuelMonitorHost.TryResolveSlot(_resolvedSlotName, out FuelMonitorHost.Slot stillOurs) &&
                stillOurs.Renderer == _boundRenderer)
            {
                FuelMonitorHost.TrySetText(in stillOurs, string.Empty);
            }

            // Only the property-block binding needs an explicit Release, because text mode owns no
            // block.
            _slotBinding?.Release();
            _slotBinding = null;
            _boundRenderer = null;
            _boundMaterialIndex = 0;
            _slotHostsText = false;
            _lastPercent = -1;
        }

        // --- Lifecycle ---

        private void ReleaseEverything()
        {
            // Resetting the animation means the next reading starts again from the live fuel
            // value.
            _readout.Reset();
            if (_countdownSource != null)
            {
                UnityEngine.Object.Destroy(_countdownSource.gameObject);
                _countdownSource = null;
            }

            ReleaseGeneralImprovementsSlot();
            _vanillaPanel.Teardown();
            _lastPercent = -1;
            _body = null;

            // The lease is released last. The offscreen rig is kept so that a later resume does
            // not need to rebuild it, and only Teardown destroys it.
            _lease.ReleaseAll();
            _standingDown = false;
        }

        internal void Teardown()
        {
            ReleaseEverything();
            _rig.Destroy();
        }

        // --- Content ---

        private bool TryReadFuel(out float fill01)
        {
            fill01 = 0f;

            ShipSystemsController controller = ShipSystemsController.Instance;
            if (controller == null)
            {
                return false;
            }

            // Capacity is at least 1 so the division below cannot be by zero. For example, a
            // capacity of 0 reads as 1.
            float capacity = Mathf.Max(1f, controller.FuelCapacity);
            float previousDisplayed = _readout.Value;
            // During a landing hold, once the animation has a value, it is fed its own last value,
            // so the shown fuel stays put. Otherwise it is sampled against the live fuel.
            float shown = _readout.Sample(_holdLandingReadout && _readout.IsInitialized ? previousDisplayed : controller.Fuel, capacity, Time.unscaledTime);

            // Once the doors open and the window is open, the first sample that is lower than the
            // previous one closes the window and plays the clip once.
            if (!_holdLandingReadout && Time.unscaledTime <= _landingSoundUntil && shown < previousDisplayed)
            {
                _landingSoundUntil = -1f;
                PlayCountdownSound(controller.FuelMonitorCountdownClip);
            }

            // The result is clamped to the range 0 to 1, so overfilled or negative fuel still
            // gives a percent from 0 to 100.
            fill01 = Mathf.Clamp01(shown / capacity);
            return true;
        }

        // "--" when no controller is available.
        private string CurrentBody(int percent)
        {
            ShipSystemsController controller = ShipSystemsController.Instance;
            if (controller == null)
            {
                return "SHIP FUEL:\n--";
            }

            // The body shows the animated value, not the raw fuel, so the text moves in step with
            // the fill percent.
            float fuel = _readout.Value;
            float capacity = controller.FuelCapacity;
            bool colors = FuelMonitorHost.UseMoreMonitorTextColors;
            bool icons = FuelMonitorTankSprite.IconsAvailable;

            // The cached string is reused when every input matches. A change in color or icon
            // setting also forces a rebuild.
            if (_builtBody != null && fuel.Equals(_builtFuel) && capacity.Equals(_builtCapacity) && percent == _builtPercent && colors == _builtColors && icons == _builtIcons)
            {
                return _builtBody;
            }

            _builtBody = BuildBody(fuel, capacity, colors);
            _builtFuel = fuel;
            _builtCapacity = capacity;
            _builtPercent = percent;
            _builtColors = colors;
            _builtIcons = icons;
            return _builtBody;
        }

        // 85% "SHIP FUEL:" header over a colorized "fuel / capacity" readout.
        private static string BuildBody(float fuel, float capacity, bool colors)
        {
            return "<align=center>" + "<size=85%>SHIP FUEL:</size>\n" + Colorize(FuelMonitorTankSprite.Readout(fuel, capacity), fuel, capacity, colors) + "</align>";
        }

        /// <summary>
        /// With colors off, the readout is returned unchanged.
        /// </summary>
        private static string Colorize(string value, float fuel, float capacity, bool colors)
        {
            if (!colors)
            {
                return value;
            }

            // For example, with a capacity of 40 the threshold is 4: fuel 4.5 shows amber and fuel
            // 4 shows red. A capacity of 0 uses a threshold of 0.1.
            string hex = fuel > Mathf.Max(1f, capacity) * 0.1f ? "EFB939" : "ff0000"; // amber while above 10%, red at or below
            return "<color=#" + hex + ">" + value + "</color>";
        }

        private void RefreshContent()
        {
            if (_boundRenderer == null)
            {
                return;
            }

            if (!TryReadFuel(out float fill01))
            {
                return;
            }

            long renderStart = _firstBuildComplete ? 0L : Stopwatch.GetTimestamp();

            int percent = Mathf.RoundToInt(fill01 * 100f);
            string newBody = CurrentBody(percent);

            // When the text is unchanged and something has already been drawn since the last bind,
            // no work is done.
            if (newBody == _body && _lastPercent >= 0)
            {
                return;
            }

            if (_slotHostsText)
            {
                // In text mode, the slot is checked again before writing, so our text never lands
                // on a screen that GI has since remapped.
                if (!FuelMonitorHost.TryResolveSlot(_resolvedSlotName, out FuelMonitorHost.Slot slot) || slot.Renderer != _boundRenderer)
                {
                    return; // the slot mapping shifted under us; next tick rebinds
                }

                // _body and _lastPercent are left as they were when setting the text fails, so the
                // next tick tries again.
                if (!FuelMonitorHost.TrySetText(in slot, newBody))
                {
                    return;
                }

                _body = newBody;
                _lastPercent = percent;
                ReportFirstRender(renderStart);
                return;
            }

            if (_slotBinding == null)
            {
                return;
            }

            // The rig may have been destroyed, for example after an exception. It is rebuilt one
            // stage per tick before drawing resumes.
            if (!EnsureRig(_boundRenderer))
            {
                return;
            }

            if (_rig.Texture == null || _rig.Text == null)
            {
                return;
            }

            // The sprites are installed before the text is assigned, so any icon tags in the body
            // can resolve when the rig renders.
            FuelMonitorTankSprite.Install(_rig.Text);
            _rig.Text.text = newBody;
            _rig.Render();

            // Apply the rig's texture to the slot on the first render after a (re)bind.
            if (_lastPercent < 0)
            {
                _slotBinding.Apply(_rig.Texture, Vector2.one, Vector2.zero);
            }

            _lastPercent = percent;
            _body = newBody;
            ReportFirstRender(renderStart);
        }

        /// <summary>Builds the rig one stage per call and reports queued work by return value.</summary>
        private bool EnsureRig(MeshRenderer renderer)
        {
            // A rig counts as ready only with all five stages built, its build marked complete and
            // a text component present.
            if (_rig.StagesBuilt == 5 && _rig.IsBuilt && _rig.Text != null)
            {
                return true;
            }

            if (_buildStageFrame == Time.frameCount)
            {
                return false;
            }

            // A rig at five stages that failed the check above, or a partly built rig that has
            // lost its root, is destroyed so that the build starts over.
            if (_rig.StagesBuilt == 5 || _rig.StagesBuilt > 0 && !_rig.HasRoot)
            {
                _rig.Destroy();
            }

            long start = Stopwatch.GetTimestamp();
            string builtStage;
            switch (_rig.StagesBuilt)
            {
                case 0:
                    builtStage = "RigRoot";
                    // The style is resolved from the target renderer, so the rig's look follows
                    // the screen it will be painted onto.
                    _rigStyle = FuelMonitorHost.ResolveStyle(renderer);
                    _rig.BuildRoot();
                    break;
                case 1:
                    builtStage = "RigTexture";
                    if (!_rig.BuildTexture())
                    {
                        throw new InvalidOperationException("Fuel monitor RenderTexture.Create() failed.");
                    }
                    break;
                case 2:
                    builtStage = "RigCamera";
                    _rig.BuildCamera(_rigStyle.BackgroundColor);
                    break;
                case 3:
                    builtStage = "RigCanvas";
                    _rig.BuildCanvas(_rigStyle.BackgroundColor);
                    break;
                default:
                    builtStage = "RigText";
                    _rig.BuildText(_rigStyle.Font, _rigStyle.Sprites, _rigStyle.TextColor, _rigStyle.Centered ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft);
                    // Completing the text stage clears _lastPercent, so the first render on the
                    // new rig applies the texture to the slot.
                    _lastPercent = -1;
                    break;
            }
            RecordBuildStage(builtStage, start);
            // This returns false on every building call, because a stage was used up this frame.
            // Only a later call, once all stages are done, returns true.
            return false;
        }

        // --- Surface binding ---

        /// <summary>Registers the power-monitor surface with the arbiter, reports which backing the
        /// readout uses, and takes no action on snapshot, restore or apply.</summary>
        private sealed class SurfaceBinding : IMonitorSurfaceBinding
        {
            /// <summary>
            /// The arbiter sees the surface as available under the same rule the tick uses: GI's
            /// monitors are active, or no other monitor wall is present.
            /// </summary>
            public bool IsAvailable => HostAvailable;

            public MonitorSurfaceInfo Info
            {
                get
                {
                    // Vanilla mode reports the surface as an alias of a stock monitor. GI mode
                    // reports its backing as unresolved, because the slot is chosen by config at
                    // run time.
                    if (!GeneralImprovementsMonitors.BetterMonitorsActive)
                    {
                        return new MonitorSurfaceInfo("monitor.power", MonitorSurfaceBacking.VanillaAlias, false, "ship fuel readout on a stock ship monitor");
                    }

                    return new MonitorSurfaceInfo("monitor.power", MonitorSurfaceBacking.Unresolved, false, "ship fuel readout on a GeneralImprovements monitor");
                }
            }

            /// <summary>
            /// A null snapshot is returned, and the restore and apply methods below are empty. The
            /// display manages its own slot through the lease and OnDisplaced instead.
            /// </summary>
            public object CaptureSnapshot() => null;

            public void RestoreSnapshot(object snapshot)
            {
            }

            public void Apply(MonitorLease lease)
            {
            }
        }
    }
}
