/*
 * Shows the ship's fuel level on one ship monitor and runs once per frame through Tick. When
 * GeneralImprovements monitors are active it binds a configured slot: either it writes the readout
 * into that screen's own text canvas, or it renders the text offscreen into a RenderTexture and
 * applies that texture through a property-block lease. Otherwise it drives a stock-monitor panel
 * instead. Costly setup work is split into stages, one per frame, and every stage is gated by the
 * frame recorded in RecordBuildStage. The display steps aside while the monitor arbiter reports a
 * stronger owner. BeginLanding and LandingDoorsOpened freeze the shown value and then play a
 * countdown sound once when it first drops.
 */
using System;
using TelviVia.Bootstrap;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Layout;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TelviVia.ShipSystems.Rendering;
using ZENRIRIXCore.Modules.Monitor;

namespace TelviVia.ShipSystems.Fuel
{
    /// <summary>
    /// Process-wide singleton. Only EnsureInstance, BeginLanding and Shutdown create or clear the
    /// instance, and the private constructor wires the lease's displacement callback.
    /// </summary>
    internal sealed class FuelMonitorDisplay
    {
        private static FuelMonitorDisplay _instance;
        internal static FuelMonitorDisplay Instance => _instance;

        /// <summary>
        /// Creates the instance only if there is none, so repeated calls keep the same state, cache
        /// and rig.
        /// </summary>
        internal static void EnsureInstance()
        {
            if (_instance != null) return;
            _instance = new FuelMonitorDisplay();
        }

        /// <summary>
        /// Teardown releases every binding and destroys the offscreen rig before the reference is
        /// dropped, so a later EnsureInstance starts from a fresh object.
        /// </summary>
        internal static void Shutdown()
        {
            _instance?.Teardown();
            _instance = null;
        }

        /// <summary>
        /// The offscreen texture is 320x256. The camera's orthographicSize of 128 and aspect of
        /// 1.25 give a 320 by 256 unit view, which matches the canvas sizeDelta, so the canvas
        /// fills the texture exactly.
        /// </summary>
        private const int RenderWidth = 320;
        private const int RenderHeight = 256;
        /// <summary>
        /// MaintainSlotBinding re-resolves the slot at most every 0.1 s while the binding stays
        /// alive.
        /// </summary>
        private const float RebindSeconds = 0.10f;
        /// <summary>
        /// A lease held at Ceremony priority or above makes the readout stand down.
        /// </summary>
        private const MonitorPriority StandDownAtOrAbove = MonitorPriority.Ceremony;

        private GameObject _rigRoot;
        private Camera _rigCamera;
        private Canvas _canvas;
        private RenderTexture _renderTexture;
        private TextMeshProUGUI _rigText;

        /// <summary>
        /// Static, so a successful registration of the surface outlives Shutdown and is never
        /// repeated.
        /// </summary>
        private static bool _surfaceRegistered;
        /// <summary>
        /// Set only for painted slots. Slots that host text leave it null.
        /// </summary>
        private GeneralImprovementsMonitorPropertyBlock _slotBinding;
        private MeshRenderer _boundRenderer;
        private int _boundMaterialIndex;
        private bool _slotHostsText;
        private readonly FuelMonitorLease _lease;
        private float _nextRebindAt;
        private readonly FuelReadoutAnimation _readout = new FuelReadoutAnimation();
        /// <summary>
        /// A token per instance, handed to each property-block lease this display creates.
        /// </summary>
        private readonly int _ownerToken = GeneralImprovementsMonitorPropertyBlock.NextOwnerToken();
        private readonly VanillaFuelMonitorPanel _vanillaPanel = new VanillaFuelMonitorPanel();

        private string _body;
        /// <summary>
        /// -1 means nothing has been drawn since the last bind or release. It forces the next
        /// refresh to draw and, on painted slots, to apply the texture.
        /// </summary>
        private int _lastPercent = -1;

        /// <summary>
        /// Cache key for CurrentBody. The body string is rebuilt only when one of these values
        /// differs.
        /// </summary>
        private string _builtBody;
        private float _builtFuel;
        private float _builtCapacity;
        private int _builtPercent;
        private bool _builtColors;
        private bool _builtIcons;
        private bool _standingDown;
        private bool _loggedMissingSlot;
        private bool _loggedOccupiedSlot;
        private string _standDownReason = string.Empty;
        private string _resolvedSlotName = string.Empty;
        private bool _audioPrewarmed;
        private bool _firstBuildComplete;
        /// <summary>
        /// These perf totals grow only until the first render completes, and ReportFirstRender logs
        /// them.
        /// </summary>
        private int _buildFrames;
        private double _buildMilliseconds;
        private double _largestBuildStageMilliseconds;
        /// <summary>
        /// The frame in which the last build stage ran. Tick, TickGeneralImprovements and EnsureRig
        /// return early while it equals the current frame, which pushes the next stage to a later
        /// frame.
        /// </summary>
        private int _buildStageFrame = -1;

        private FuelMonitorHost.Style _rigStyle;
        /// <summary>
        /// Counts completed rig stages from 0 to 5. 5 means the root, texture, camera, canvas and
        /// text all exist.
        /// </summary>
        private int _rigBuildStep;

        /// <summary>
        /// Creates the instance if needed, freezes the shown value and cancels any pending
        /// countdown window.
        /// </summary>
        internal static void BeginLanding()
        {
            EnsureInstance();
            _instance._holdLandingReadout = true;
            _instance._landingSoundUntil = -1f;
        }

        /// <summary>
        /// Acts only while a landing hold is active. It opens a 5-second window of unscaled time in
        /// which TryReadFuel plays the countdown clip once, on the first drop of the displayed
        /// value.
        /// </summary>
        internal static void LandingDoorsOpened()
        {
            if (_instance == null || !_instance._holdLandingReadout) return;
            _instance._holdLandingReadout = false;
            _instance._landingSoundUntil = Time.unscaledTime + 5.0f;
        }

        private bool _holdLandingReadout;
        private float _landingSoundUntil = -1.0f;
        private AudioSource _countdownSource;

        // Anchor the countdown source to the renderer the readout is actually drawn through.
        private Vector3 SoundPosition => _boundRenderer != null ? _boundRenderer.bounds.center : _vanillaPanel.SoundPosition;

        private void PlayCountdownSound(AudioClip clip)
        {
            // The volume defaults to 0.35 when the config entry is absent. Nothing plays without a
            // clip, at zero volume, or when neither a bound renderer nor a built stock panel
            // exists.
            float volume = ShipSystemsBootstrap.FuelMonitorSoundVolume?.Value ?? 0.35f;
            if (clip == null || volume <= 0.0f || (_boundRenderer == null && !_vanillaPanel.IsBuilt)) return;
            PrepareCountdownSource();
            if (_countdownSource != null) _countdownSource.PlayOneShot(clip, volume);
        }

        private void PrepareCountdownSource()
        {
            // The parent is the bound GI renderer, or the ship elevator transform on the stock
            // path. Without either, no source is created.
            Transform parent = _boundRenderer != null
                ? _boundRenderer.transform
                : (StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null);
            if (parent == null) return;
            // Created lazily as a fully 3D source with linear rolloff from 1 to 8 units and no
            // Doppler shift.
            if (_countdownSource == null)
            {
                GameObject audio = new GameObject("ShipFuelMonitorAudio");
                _countdownSource = audio.AddComponent<AudioSource>();
                _countdownSource.playOnAwake = false;
                _countdownSource.spatialBlend = 1.0f;
                _countdownSource.dopplerLevel = 0.0f;
                _countdownSource.rolloffMode = AudioRolloffMode.Linear;
                _countdownSource.minDistance = 1.0f;
                _countdownSource.maxDistance = 8.0f;
            }
            // Reparents without keeping the world position, then places the source explicitly at
            // SoundPosition.
            if (_countdownSource.transform.parent != parent)
                _countdownSource.transform.SetParent(parent, false);
            _countdownSource.transform.position = SoundPosition;
        }

        internal bool FirstBuildComplete => _firstBuildComplete;

        private FuelMonitorDisplay()
        {
            _lease = new FuelMonitorLease(OnDisplaced);
        }

        /// <summary>
        /// Treated as enabled while the config entry is missing.
        /// </summary>
        private static bool FeatureEnabled =>
            ShipSystemsBootstrap.FuelMonitorEnabled == null || ShipSystemsBootstrap.FuelMonitorEnabled.Value;

        /// <summary>
        /// Falls back to the slot named Screen9 when the config entry is missing.
        /// </summary>
        private static string ConfiguredSlot =>
            ShipSystemsBootstrap.FuelMonitorGeneralImprovementsSlot == null
                ? "Screen9"
                : ShipSystemsBootstrap.FuelMonitorGeneralImprovementsSlot.Value;

        /// <summary>
        /// The host is usable when the BetterMonitors mode is on, or when no foreign monitor wall
        /// is present.
        /// </summary>
        internal static bool HostAvailable => GeneralImprovementsMonitors.BetterMonitorsActive || !FuelMonitorHost.ForeignMonitorWallPresent;

        /// <summary>
        /// Checks its gates in order: feature and fuel system on, no stage run yet this frame, host
        /// available, audio prewarmed, tank sprite built. Only then does it dispatch to the GI or
        /// stock path. Each setup stage returns after it runs, so at most one costly stage runs per
        /// frame.
        /// </summary>
        internal void Tick()
        {
            try
            {
                if (!FeatureEnabled || !ShipSystemsController.IsFuelSystemEnabled())
                {
                    ReleaseEverything();
                    return;
                }

                // These one-object stages may each be expensive. Let their complete cost reach the
                // render before starting another one, or queue them onto consecutive frames.
                if (_buildStageFrame == Time.frameCount) return;
                if (!HostAvailable)
                {
                    ReleaseEverything();
                    return;
                }
                // The prewarm runs once and then uses up the whole frame.
                if (!_audioPrewarmed)
                {
                    long start = System.Diagnostics.Stopwatch.GetTimestamp();
                    ShipSystemsController.Instance?.PrewarmFuelMonitorAudio();
                    _audioPrewarmed = true;
                    RecordBuildStage("AudioPrewarm", start);
                    return;
                }
                if (!FuelMonitorTankSprite.BuildComplete)
                {
                    long start = System.Diagnostics.Stopwatch.GetTimestamp();
                    // AdvanceBuild returning false means no stage ran, so this same frame goes on
                    // to the monitor path.
                    if (FuelMonitorTankSprite.AdvanceBuild(out string stage))
                    {
                        RecordBuildStage(stage, start);
                        return;
                    }
                }
                // Keeps the sound source on the renderer it belongs to, since the bound renderer
                // can change between ticks.
                if (_countdownSource != null) _countdownSource.transform.position = SoundPosition;
                if (GeneralImprovementsMonitors.BetterMonitorsActive)
                {
                    // The GI path removes any stock panel so the two paths never show at once.
                    _vanillaPanel.Teardown();
                    TickGeneralImprovements();
                    return;
                }

                TickVanilla();
            }
            catch (Exception e)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    $"[MITEZOShipSystems.FuelMonitor] Tick failed; standing down. {e.GetType().Name}: {e.Message}");
                ReleaseEverything();
                DestroyRig();
            }
        }

        private void RecordBuildStage(string stage, long start)
        {
            // Converts Stopwatch ticks to milliseconds. For example, 5000 ticks at a frequency of
            // 10,000,000 give 0.5 ms.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0
                        / System.Diagnostics.Stopwatch.Frequency;
            // Marks this frame as used, which holds back every other stage gated on
            // _buildStageFrame until the next frame.
            _buildStageFrame = Time.frameCount;
            if (!_firstBuildComplete)
            {
                _buildFrames++;
                _buildMilliseconds += ms;
                _largestBuildStageMilliseconds = Math.Max(_largestBuildStageMilliseconds, ms);
            }
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Perf] FuelMonitor.Stage.{stage} frame={Time.frameCount} took {ms:0.00}ms.");
        }

        private void ReportFirstRender(long start)
        {
            // Runs once. After the first build is complete, callers pass 0 as start, and that
            // value never reaches this point.
            if (_firstBuildComplete) return;
            RecordBuildStage("FirstRender", start);
            _firstBuildComplete = true;
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Perf] FuelMonitor first build: {_buildMilliseconds:0.00}ms over "
                + $"{_buildFrames} frame(s) (largestFrame={_largestBuildStageMilliseconds:0.00}ms).");
        }

        /// <summary>
        /// Returns true only on a tick where it tried to create the audio source. The caller then
        /// skips drawing for that frame.
        /// </summary>
        private bool PrepareMonitorAudio()
        {
            if (_countdownSource != null) return false;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            PrepareCountdownSource();
            RecordBuildStage("AudioSource", start);
            return true;
        }

        private void TickGeneralImprovements()
        {
            EnsureSurfaceRegistered();
            _lease.Ensure();
            // The stand-down is logged only on the transition into it. The slot is released on
            // every tick while it lasts.
            if (ShouldStandDown())
            {
                if (!_standingDown)
                {
                    _standingDown = true;
                    GeneralImprovementsMonitors.LogStandDown(
                        ShipSystemsBootstrap.Log, "FuelMonitor", _standDownReason.Length > 0
                            ? _standDownReason : "a wall-wide ceremony owns the monitors");
                }
                ReleaseGeneralImprovementsSlot();
                return;
            }
            _standingDown = false;

            MaintainSlotBinding();
            // The binding may have used this frame. A null renderer means no slot is bound, either
            // because the bind failed or because the rig is still being built.
            if (_buildStageFrame == Time.frameCount || _boundRenderer == null) return;
            if (PrepareMonitorAudio()) return;
            RefreshContent();
        }

        /// <summary>
        /// The stock path first drops any GI slot and rig. This is cheap once nothing is held.
        /// </summary>
        private void TickVanilla()
        {
            ReleaseGeneralImprovementsSlot();
            DestroyRig();
            EnsureSurfaceRegistered();
            _lease.Ensure();
            // On stand-down the panel is only hidden, not torn down, so it can show again without
            // a rebuild.
            if (ShouldStandDown())
            {
                _standingDown = true;
                _vanillaPanel.Hide();
                return;
            }
            _standingDown = false;
            // The panel is built one stage per tick and nothing is shown until it is complete.
            if (!_vanillaPanel.IsBuilt)
            {
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                if (_vanillaPanel.AdvanceBuild(out string stage))
                    RecordBuildStage(stage, start);
                return;
            }
            if (PrepareMonitorAudio()) return;

            // A timestamp is taken only while the first render is still pending.
            long initialStart = _firstBuildComplete ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
            if (!TryReadFuel(out float fill01)) return;
            int percent = Mathf.RoundToInt(fill01 * 100f);
            string next = CurrentBody(percent);
            // Tracks the current text and percent. The panel is shown with it on every tick.
            if (next != _body || _lastPercent < 0)
            {
                _lastPercent = percent;
                _body = next;
            }

            if (_body != null)
            {
                _vanillaPanel.Show(_body);
                ReportFirstRender(initialStart);
            }
        }

        private bool ShouldStandDown()
        {
            // The checks run in priority order. The first match sets the reason that
            // TickGeneralImprovements logs.
            if (MonitorArbiter.IsAnyHeldAtOrAbove(StandDownAtOrAbove))
            {
                _standDownReason = "a wall-wide ceremony owns the monitors";
                return true;
            }
            if (MonitorArbiter.IsSurfaceRegistered("monitor.wall")
                && MonitorArbiter.TryGetOwner("monitor.wall", out MonitorLease wall))
            {
                _standDownReason = "the whole monitor wall is leased";
                return true;
            }
            // Set by the lease when a stronger claimant holds the power-monitor surface.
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

        /// <summary>
        /// True when the announcement surface is owned and the screen painted through the
        /// property-block lease is one of the screens it covers.
        /// </summary>
        private bool YieldsToAnnouncementOverlay()
        {
            // Only painted slots yield, judged by the bound renderer or, while released, by the
            // configured slot; a slot hosting text through the host canvas never stands down for
            // the announcement.
            MeshRenderer renderer = _boundRenderer;
            // While nothing is bound, the configured slot is checked instead, so a released slot
            // does not take itself back while the announcement still covers it.
            bool hostsText = _slotHostsText;
            if (renderer == null && GeneralImprovementsMonitors.BetterMonitorsActive
                && FuelMonitorHost.TryResolveSlot(ConfiguredSlot, out FuelMonitorHost.Slot configured))
            {
                renderer = configured.Renderer;
                hostsText = configured.CanHostText;
            }
            if (renderer == null || hostsText
                || !MonitorArbiter.IsSurfaceRegistered("monitor.announcement")
                || !MonitorArbiter.TryGetOwner("monitor.announcement", out _))
            {
                return false;
            }
            // Only assignable announcement screens count. The check matches by renderer, not by
            // material index.
            System.Collections.Generic.List<(MeshRenderer, int)> membership
                = GeneralImprovementsMonitors.EnumerateAnnouncementSurfaces(assignableOnly: true);
            for (int i = 0; i < membership.Count; i++)
                if (membership[i].Item1 == renderer) return true;
            return false;
        }

        private static void EnsureSurfaceRegistered()
        {
            if (_surfaceRegistered) return;
            // If registration fails, the flag stays false and registration is tried again on the
            // next tick.
            _surfaceRegistered = MonitorArbiter.RegisterSurface("monitor.power", new SurfaceBinding());
        }

        /// <summary>
        /// The lease calls this when the readout is displaced. Exceptions are swallowed so a
        /// failure here cannot escape into the caller.
        /// </summary>
        private void OnDisplaced()
        {
            try
            {
                _standingDown = true;
                ReleaseGeneralImprovementsSlot();
                _vanillaPanel.Hide();
            }
            catch { }
        }

        // ----- GeneralImprovements-managed slot (property-block lease) -----------------------------

        private void MaintainSlotBinding()
        {
            float now = Time.unscaledTime;
            bool due = now >= _nextRebindAt;
            // A text-hosting slot only needs its renderer. A painted slot also needs a live
            // property-block lease.
            bool alive = _slotHostsText ? _boundRenderer != null : (_slotBinding != null && _slotBinding.IsAlive);
            if (!due && alive) return;
            long resolutionStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // The timer moves forward only when due, so a dead binding is re-resolved at once
            // without delaying the next scheduled check.
            if (due) _nextRebindAt = now + RebindSeconds;

            string configured = ConfiguredSlot;
            if (!FuelMonitorHost.TryResolveSlot(configured, out FuelMonitorHost.Slot slot)
                || slot.Renderer == null)
            {
                // Logged once until the slot resolves again. The readout stays released meanwhile.
                if (!_loggedMissingSlot)
                {
                    _loggedMissingSlot = true;
                    ShipSystemsBootstrap.Log?.LogWarning(
                        $"[MITEZOShipSystems.FuelMonitor] GeneralImprovements has no monitor named '{configured}'. "
                        + $"Available slots: {string.Join(", ", GeneralImprovementsMonitors.EnumerateScreenNames())}. "
                        + "The fuel monitor is standing down until the slot is corrected.");
                }
                ReleaseGeneralImprovementsSlot();
                return;
            }
            _loggedMissingSlot = false;
            _resolvedSlotName = configured;

            bool hostText = slot.CanHostText;
            // A screen GeneralImprovements runs for itself keeps its own canvas; being folded into
            // GI's text groups would overwrite the operator's assignment, which we never write. We
            // fall back to painting the screen ourselves and say how to avoid that.
            if (!hostText && slot.Text != null && !slot.Unassigned && !_loggedOccupiedSlot)
            {
                _loggedOccupiedSlot = true;
                ShipSystemsBootstrap.Log?.LogWarning(
                    $"[MITEZOShipSystems.FuelMonitor] GeneralImprovements has its own monitor assigned to '{configured}', "
                    + "so the fuel readout cannot use GI's text canvas there and falls back to painting the screen itself. "
                    + "Point FuelMonitorGeneralImprovementsSlot at a screen set to None in GeneralImprovements' "
                    + "ShipMonitor config for a seamless match.");
            }

            // The binding is kept when the renderer, the material index and the hosting mode all
            // match, and a painted slot's lease is still alive.
            bool unchanged = _boundRenderer == slot.Renderer
                             && _boundMaterialIndex == slot.MaterialIndex
                             && _slotHostsText == hostText
                             && (hostText || (_slotBinding != null && _slotBinding.IsAlive));
            if (unchanged)
            {
                // On painted slots it re-applies the texture at each resolution, at most every 0.1
                // s, but only after something has been drawn.
                if (!hostText && _lastPercent >= 0) _slotBinding.Apply(_renderTexture, Vector2.one, Vector2.zero);
                return;
            }
            // A painted slot must wait for the full rig. EnsureRig adds one stage per call and
            // returns true only on a later call once all five stages exist, so binding takes
            // several frames.
            if (!hostText && !EnsureRig(slot.Renderer)) return;
            // The old binding is released before the new one is taken, which also blanks text left
            // on a previously hosted screen.
            ReleaseGeneralImprovementsSlot();

            _boundRenderer = slot.Renderer;
            _boundMaterialIndex = slot.MaterialIndex;
            _slotHostsText = hostText;
            // Resets the sentinel so the new slot is drawn and applied on the next refresh.
            _lastPercent = -1;
            if (!hostText) _slotBinding = new GeneralImprovementsMonitorPropertyBlock(slot.Renderer, slot.MaterialIndex, _ownerToken);

            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.FuelMonitor] Bound the fuel readout to GeneralImprovements slot '{_resolvedSlotName}' via "
                + (hostText ? "GeneralImprovements' own text canvas." : "the property-block lease."));
            RecordBuildStage("Bind", resolutionStart);
        }


        private void ReleaseGeneralImprovementsSlot()
        {
            // Does nothing when nothing is bound, which keeps the per-tick calls from TickVanilla
            // cheap.
            if (_boundRenderer == null && _slotBinding == null) return;
            // Blank GI's Shared text when we stop hosting there, or the readout would persist after
            // the feature is turned off or the slot configuration changes.
            if (_slotHostsText && _boundRenderer != null
                && FuelMonitorHost.TryResolveSlot(_resolvedSlotName, out FuelMonitorHost.Slot current)
                && current.Renderer == _boundRenderer)
                FuelMonitorHost.TrySetText(current, string.Empty);
            _slotBinding?.Release();
            _slotBinding = null;
            _boundRenderer = null;
            _boundMaterialIndex = 0;
            _slotHostsText = false;
            _lastPercent = -1;
        }

        /// <summary>
        /// Drops the animation state, audio, slot, stock panel and leases, but keeps the offscreen
        /// rig. Teardown and the failure path destroy the rig as well.
        /// </summary>
        private void ReleaseEverything()
        {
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
            _lease.ReleaseAll();
            _standingDown = false;
        }

        internal void Teardown()
        {
            ReleaseEverything();
            DestroyRig();
        }

        private bool TryReadFuel(out float fill01)
        {
            fill01 = 0f;
            ShipSystemsController ctl = ShipSystemsController.Instance;
            if (ctl == null) return false;
            // The capacity is clamped to at least 1 to avoid dividing by zero. A capacity of 0
            // reads as 1.
            float cap = Mathf.Max(1f, ctl.FuelCapacity);
            float displayed = _readout.Value;
            // During a landing hold, once the readout is initialized, it feeds back its own
            // displayed value and so stays frozen. Before initialization it uses the real fuel, so
            // the first sample has a value.
            float fuel = _readout.Sample(
                _holdLandingReadout && _readout.IsInitialized ? displayed : ctl.Fuel,
                cap, Time.unscaledTime);
            // Plays only after the hold, inside the 5-second window and on a real drop. The window
            // is then cleared so the clip plays once.
            if (!_holdLandingReadout && Time.unscaledTime <= _landingSoundUntil && fuel < displayed)
            {
                _landingSoundUntil = -1.0f;
                PlayCountdownSound(ctl.FuelMonitorCountdownClip);
            }
            // For example, fuel 45 with capacity 60 gives 0.75, which rounds to 75 percent.
            fill01 = Mathf.Clamp01(fuel / cap);
            return true;
        }

        private string CurrentBody(int percent)
        {
            ShipSystemsController ctl = ShipSystemsController.Instance;
            // Without a controller it shows a placeholder, which stays uncached.
            if (ctl == null) return "SHIP FUEL:\n--";
            // The body is built around the animated value, not the raw fuel.
            float fuel = _readout.Value;
            float capacity = ctl.FuelCapacity;
            bool colors = FuelMonitorHost.UseMoreMonitorTextColors;
            bool icons = FuelMonitorTankSprite.IconsAvailable;
            // The body only changes with these parameters; reuse the cached string instead of
            // rebuilding it every frame.
            if (_builtBody != null && fuel.Equals(_builtFuel) && capacity.Equals(_builtCapacity)
                && percent == _builtPercent && colors == _builtColors && icons == _builtIcons)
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

        private static string BuildBody(float fuel, float capacity, bool colors)
        {
            string readout = FuelMonitorTankSprite.Readout(fuel, capacity);
            string numerals = Colorize(readout, fuel, capacity, colors);
            return "<align=center><size=85%>SHIP FUEL:</size>\n" + numerals + "</align>";
        }

        private static string Colorize(string value, float fuel, float capacity, bool colors)
        {
            if (!colors) return value;
            // Gold above 10% of capacity, where capacity is at least 1, and red at or below it.
            // With capacity 60 the threshold is 6: fuel 6 is red and 6.1 is gold.
            string color = fuel > Mathf.Max(1.0f, capacity) * 0.10f ? FuelPalette.GoldHex : "ff0000";
            return "<color=#" + color + ">" + value + "</color>";
        }

        /// <summary>
        /// Redraws only when the rendered body changes or the slot was freshly bound.
        /// </summary>
        private void RefreshContent()
        {
            if (_boundRenderer == null) return;
            if (!TryReadFuel(out float fill01)) return;
            long initialStart = _firstBuildComplete ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
            int percent = Mathf.RoundToInt(fill01 * 100f);
            string next = CurrentBody(percent);
            // Skips unchanged text unless the slot was just bound or reset.
            if (next == _body && _lastPercent >= 0) return;

            if (_slotHostsText)
            {
                // The slot is resolved again by name and must still be the bound renderer. If the
                // write fails, _body stays stale and the write is retried on the next tick.
                if (!FuelMonitorHost.TryResolveSlot(_resolvedSlotName, out FuelMonitorHost.Slot slot)
                    || slot.Renderer != _boundRenderer || !FuelMonitorHost.TrySetText(slot, next))
                    return; // Re-validated next tick; the readout never paints over a removed slot.
                _body = next;
                _lastPercent = percent;
                ReportFirstRender(initialStart);
                return;
            }

            if (_slotBinding == null) return;
            // On a painted slot whose rig was destroyed, the rig is rebuilt stage by stage before
            // drawing resumes.
            if (!EnsureRig(_boundRenderer)) return;
            if (_renderTexture == null || _rigText == null) return;
            FuelMonitorTankSprite.Install(_rigText);
            _rigText.text = next;
            RenderNow();
            // The texture is applied only on the first draw after a bind. Later draws re-render
            // into the same texture.
            if (_lastPercent < 0) _slotBinding.Apply(_renderTexture, Vector2.one, Vector2.zero);
            _lastPercent = percent;
            _body = next;
            ReportFirstRender(initialStart);
        }

        private void RenderNow()
        {
            if (_rigCamera == null || _canvas == null) return;
            // The canvas is enabled only for this manual render. The finally block disables it
            // again even when rendering throws.
            _canvas.enabled = true;
            try
            {
                Canvas.ForceUpdateCanvases();
                _rigText?.ForceMeshUpdate(true, true);
                _rigCamera.Render();
            }
            finally { _canvas.enabled = false; }
        }

        // ----- rig construction ----------------------------------------------------------------------

        private bool EnsureRig(MeshRenderer renderer)
        {
            // Ready only when step 5 is reached and every object still exists, including a created
            // texture.
            if (_rigBuildStep == 5 && _rigRoot != null && _rigCamera != null && _canvas != null
                && _rigText != null && _renderTexture != null && _renderTexture.IsCreated())
                return true;

            // The rig is built one stage per frame, so no single frame carries its whole cost.
            if (_buildStageFrame == Time.frameCount) return false;
            // A completed rig with a missing part, or a partial rig whose root is gone, is
            // destroyed and rebuilt from stage 0.
            if (_rigBuildStep == 5 || (_rigBuildStep > 0 && _rigRoot == null)) DestroyRig();

            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            string stage;
            switch (_rigBuildStep)
            {
                case 0: stage = "RigRoot"; _rigStyle = FuelMonitorHost.ResolveStyle(renderer); CreateRigRoot(); break;
                case 1: stage = "RigTexture"; CreateRigTexture(); break;
                case 2: stage = "RigCamera"; CreateRigCamera(); break;
                case 3: stage = "RigCanvas"; CreateRigCanvas(); break;
                // Step 4 builds the text, the last stage. After it, step 5 marks the rig complete.
                default: stage = "RigText"; CreateRigText(); break;
            }
            _rigBuildStep++;
            RecordBuildStage(stage, start);
            // Returns false on each build call, including the last one, so the rig is first
            // reported ready on a later frame.
            return false;
        }

        private void CreateRigRoot()
        {
            _rigRoot = new GameObject("ZENRIRIX_FuelMonitorRig");
            UnityEngine.Object.DontDestroyOnLoad(_rigRoot);
            // The root is parked at y -10000, at the X position given for the assets slot, and
            // survives scene loads.
            _rigRoot.transform.position = new Vector3(OffscreenRigParking.SlotX(OffscreenRigSlot.Assets), -10000f, 0f);
        }

        private void CreateRigTexture()
        {
            _renderTexture = new RenderTexture(RenderWidth, RenderHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "ZENRIRIX_FuelMonitorRT",
            };
            _renderTexture.filterMode = FilterMode.Bilinear;
            _renderTexture.wrapMode = TextureWrapMode.Clamp;
            _renderTexture.antiAliasing = 1;
            // If the texture cannot be created, the partial rig is destroyed and an exception is
            // thrown. Tick catches it and stands down.
            if (!_renderTexture.Create())
            {
                DestroyRig();
                throw new InvalidOperationException("Fuel monitor RenderTexture.Create() failed.");
            }
        }

        private void CreateRigCamera()
        {
            FuelMonitorHost.Style style = _rigStyle;
            GameObject cameraObj = new GameObject("FuelMonitorCamera");
            cameraObj.transform.SetParent(_rigRoot.transform, false);
            // Sits 10 units in front of the canvas, well inside the 0.1 to 30 clip range.
            cameraObj.transform.localPosition = new Vector3(0f, 0f, -10f);
            _rigCamera = cameraObj.AddComponent<Camera>();
            _rigCamera.clearFlags = CameraClearFlags.SolidColor;
            _rigCamera.backgroundColor = style.BackgroundColor;
            _rigCamera.orthographic = true;
            _rigCamera.orthographicSize = RenderHeight / 2f;
            _rigCamera.aspect = (float)RenderWidth / RenderHeight;
            _rigCamera.nearClipPlane = 0.1f;
            _rigCamera.farClipPlane = 30f;
            // Renders only layer 5, which the canvas and text objects are set to.
            _rigCamera.cullingMask = 1 << 5;
            _rigCamera.targetTexture = _renderTexture;
            _rigCamera.enabled = false; // Render-on-demand via Camera.Render()
            HDAdditionalCameraData hd = cameraObj.AddComponent<HDAdditionalCameraData>();
            hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            hd.backgroundColorHDR = _rigCamera.backgroundColor;
            // A volume mask of 0 keeps scene volumes from affecting this camera.
            hd.volumeLayerMask = 0;
            CameraRenderProfile.ApplyProfile(_rigCamera, CameraRenderRole.ScreenReveal);
        }

        private void CreateRigCanvas()
        {
            FuelMonitorHost.Style style = _rigStyle;
            GameObject canvasObj = new GameObject("FuelMonitorCanvas", typeof(RectTransform));
            canvasObj.transform.SetParent(_rigRoot.transform, false);
            canvasObj.layer = 5;
            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.worldCamera = _rigCamera;
            // The canvas stays disabled outside RenderNow.
            _canvas.enabled = false;
            RectTransform canvasRect = canvasObj.GetComponent<RectTransform>();
            canvasRect.sizeDelta = new Vector2(RenderWidth, RenderHeight);

            Image background = canvasObj.AddComponent<Image>();
            background.color = style.BackgroundColor;
            background.raycastTarget = false;
        }

        private void CreateRigText()
        {
            FuelMonitorHost.Style style = _rigStyle;
            GameObject textObj = new GameObject("Readout", typeof(RectTransform));
            textObj.transform.SetParent(_canvas.GetComponent<RectTransform>(), false);
            textObj.layer = 5;
            _rigText = textObj.AddComponent<TextMeshProUGUI>();
            if (style.Font != null) _rigText.font = style.Font;
            if (style.Sprites != null) _rigText.spriteAsset = style.Sprites;
            _rigText.color = style.TextColor;
            _rigText.alignment = style.Centered ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft;
            _rigText.raycastTarget = false;
            _rigText.enableWordWrapping = true;
            _rigText.richText = true;
            _rigText.enableAutoSizing = true;
            _rigText.fontSizeMin = 18f;
            _rigText.fontSizeMax = 72f;
            _rigText.margin = new Vector4(16f, 12f, 16f, 12f);
            _rigText.text = string.Empty;
            RectTransform rect = _rigText.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // Forces a full redraw once the text object exists.
            _lastPercent = -1;
        }

        private void DestroyRig()
        {
            // Resets the step first, so EnsureRig always rebuilds from the root.
            _rigBuildStep = 0;
            if (_renderTexture != null)
            {
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
                _renderTexture = null;
            }
            if (_rigRoot != null) UnityEngine.Object.Destroy(_rigRoot);
            _rigRoot = null;
            _rigCamera = null;
            _canvas = null;
            _rigText = null;
        }

        // ----- surface registration ----------------------------------------------------------------

        /// <summary>
        /// The readout's arbiter identity: which claimants outrank it is the whole seam, and it
        /// edits nothing of GeneralImprovements' -- there is no capture, restore, or application,
        /// because the host remains the sole author of every screen it owns.
        /// </summary>
        private sealed class SurfaceBinding : IMonitorSurfaceBinding
        {
            public bool IsAvailable => HostAvailable;
            public MonitorSurfaceInfo Info => GeneralImprovementsMonitors.BetterMonitorsActive
                ? new MonitorSurfaceInfo(
                    "monitor.power", MonitorSurfaceBacking.Host, assignableScreen: false,
                    "ship fuel readout on a GeneralImprovements monitor")
                : new MonitorSurfaceInfo(
                    "monitor.power", MonitorSurfaceBacking.Replacement, assignableScreen: false,
                    "ship fuel readout on a stock ship monitor");

            public object CaptureSnapshot() => null;
            public void RestoreSnapshot(object snapshot) { }
            public void Apply(MonitorLease lease) { }
        }
    }
}
