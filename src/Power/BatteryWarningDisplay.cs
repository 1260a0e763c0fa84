/*
 * Shows a short battery warning on the ship monitors without going through the fuel display. Pulse
 * renders the message into an offscreen texture, takes a Warning-priority lease on each monitor
 * surface when none are held, and then calls Tick. Tick is called repeatedly: it ends the warning
 * when power fails or the pulse window runs out, finds monitor screens again at most every quarter
 * second, and paints the texture onto each one through a property block tagged with this
 * instance's owner token. Stop releases screens and leases, and Destroy also frees the rig.
 */
using System.Collections.Generic;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Rendering;
using ZENRIRIXCore.Modules.Monitor;
using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Self-owned attack/critical warning for the ship monitors.
    /// It deliberately does not call FuelUI: Battery must never replace its
    /// owner's RenderTexture wholesale or mutate Fuel's cached placements.
    /// </summary>
    internal sealed class BatteryWarningDisplay
    {
        private const int RenderWidth = 512;
        private const int RenderHeight = 256;
        private const string Owner = "PririVia:BatteryWarning";
        private float _until;
        private float _nextBind;
        private string _message;
        private readonly List<MonitorLease> _leases = new List<MonitorLease>();
        private readonly List<GeneralImprovementsMonitorPropertyBlock> _screens =
            new List<GeneralImprovementsMonitorPropertyBlock>();
        private readonly int _ownerToken =
            GeneralImprovementsMonitorPropertyBlock.NextOwnerToken();
        private readonly OffscreenTextRig _rig = new OffscreenTextRig(
            "BatteryWarning",
            OffscreenRigSlot.BatteryWarning,
            RenderWidth,
            RenderHeight);

        internal void Pulse(bool critical)
        {
            // Each pulse resets the deadline to 1.5 seconds of unscaled time from now, so repeated
            // pulses keep the warning up, and it still expires while timeScale is zero.
            _until = Time.unscaledTime + 1.5f;
            _message = critical ? "WARNING\n<size=55%>BATTERY CRITICAL</size>" : "WARNING\n<size=55%>BATTERY UNDER ATTACK</size>";
            EnsureRig();
            // The texture is only re-rendered when the text changes, so repeated pulses of the
            // same kind cost no render.
            if (((TMPro.TMP_Text)_rig.Text).text != _message)
            {
                ((TMPro.TMP_Text)_rig.Text).text = _message; _rig.Render();
            }
            // Leases are only requested when none are held, so later pulses during a live warning
            // reuse them. Unknown surfaces are registered first with a binding whose Apply does
            // nothing.
            if (_leases.Count == 0)
            {
                foreach (string surface in MonitorSurfaces.All)
                {
                    if (!MonitorArbiter.IsSurfaceRegistered(surface)) MonitorArbiter.RegisterSurface(surface, new SurfaceBinding(surface));
                    MonitorLeaseOutcome outcome;
                    var lease = MonitorArbiter.Acquire(new MonitorLeaseRequest(
                        Owner, surface, MonitorPriority.Warning, null, 0f, false,
                        "battery attack warning", ReleaseScreens), out outcome);
                    // A refused request gives a null lease, which is skipped, so _leases may cover
                    // fewer surfaces than MonitorSurfaces.All.
                    if (lease != null) _leases.Add(lease);
                }
            }
            Tick(false);
        }

        internal void Tick(bool powerFailed)
        {
            // With no leases there is nothing to draw, which is the case before the first pulse
            // and after Stop.
            if (_leases.Count == 0) return;
            if (powerFailed || Time.unscaledTime >= _until) { Stop(); return; }
            // If any lease has gone inactive, every screen is released for this call while the
            // leases stay held. A later tick rebinds once the rescan sees a differing set.
            foreach (var lease in _leases) { if (!lease.IsActive) { ReleaseScreens(); return; } }
            if (Time.unscaledTime >= _nextBind)
            {
                _nextBind = Time.unscaledTime + .25f;
                var current = new List<(MeshRenderer renderer, int index)>();
                if (GeneralImprovementsMonitors.BetterMonitorsActive) current.AddRange(GeneralImprovementsMonitors.EnumerateAllSurfaces());
                else if (StartOfRound.Instance?.elevatorTransform != null)
                {
                    // This fallback keeps renderers that are enabled, active, and have an ancestor
                    // whose name contains "Monitor". Each of their material slots whose main
                    // texture is a RenderTexture, or whose name contains "Screen", becomes a
                    // target.
                    foreach (var candidate in StartOfRound.Instance.elevatorTransform.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (!candidate.enabled || !candidate.gameObject.activeInHierarchy) continue;
                        bool monitor = false;
                        for (var p = candidate.transform; p != null; p = p.parent)
                            if (p.name.IndexOf("Monitor", System.StringComparison.OrdinalIgnoreCase) >= 0) { monitor = true; break; }
                        if (!monitor) continue;
                        var materials = candidate.sharedMaterials;
                        for (int i = 0; i < materials.Length; i++)
                            if (materials[i] != null && (materials[i].mainTexture is RenderTexture
                                || materials[i].name.IndexOf("Screen", System.StringComparison.OrdinalIgnoreCase) >= 0))
                                current.Add((candidate, i));
                    }
                }
                // Targets are compared in order by renderer and slot. Old blocks are only released
                // and rebuilt on a difference, so a stable set keeps its blocks.
                bool differs = current.Count != _screens.Count;
                for (int i = 0; !differs && i < current.Count; i++)
                    differs |= _screens[i].Renderer != current[i].renderer
                        || _screens[i].MaterialIndex != current[i].index;
                if (differs)
                {
                    ReleaseScreens();
                    foreach (var found in current)
                        _screens.Add(new GeneralImprovementsMonitorPropertyBlock(
                            found.renderer, found.index, _ownerToken));
                }
            }
            // The texture is applied on every tick at full scale with zero offset, not only after
            // a rescan.
            foreach (var screen in _screens) screen.Apply(_rig.Texture, Vector2.one, Vector2.zero);
        }

        private void ReleaseScreens()
        {
            foreach (var screen in _screens) screen.Release();
            _screens.Clear();
        }

        internal void Stop()
        {
            ReleaseScreens();
            foreach (var lease in _leases) MonitorArbiter.Release(lease);
            _leases.Clear();
            _until = 0f;
            // Zeroing _nextBind makes the next warning rescan screens on its first tick.
            _nextBind = 0f;
        }

        internal void Destroy() { Stop(); _rig.Destroy(); }

        private sealed class SurfaceBinding : IMonitorSurfaceBinding
        {
            private readonly string _surface;
            internal SurfaceBinding(string surface) { _surface = surface; }
            public bool IsAvailable => StartOfRound.Instance?.elevatorTransform != null;
            public MonitorSurfaceInfo Info => new MonitorSurfaceInfo(
                _surface, MonitorSurfaceBacking.RenderTexture, false, "ship monitor warning");
            public object CaptureSnapshot() => null;
            public void RestoreSnapshot(object snapshot) { }
            public void Apply(MonitorLease lease) { }
        }

        private void EnsureRig()
        {
            // An unbuilt rig is destroyed first to clear any partial state, then built with the
            // fuel monitor style's font and sprites. A failed build throws, so Pulse stops before
            // it acquires any lease.
            if (_rig.IsBuilt) return;
            _rig.Destroy();
            var style = FuelMonitorHost.ResolveStyle(null);
            if (!_rig.Build(style.Font, style.Sprites,
                    new Color(.025f, .015f, .008f, 1f), new Color(1f, .55f, .12f, 1f),
                    TMPro.TextAlignmentOptions.Center))
                throw new System.InvalidOperationException(
                    "Battery warning RenderTexture.Create() failed.");
        }
    }
}
