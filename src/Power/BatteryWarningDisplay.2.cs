/*
 * Shows a short flashing battery warning by rendering text offscreen into a texture and drawing
 * that texture onto ship monitor screens. Pulse starts or extends the warning, builds the hidden
 * camera-and-canvas rig if needed, redraws the texture when the message changes, and leases every
 * known monitor surface at alarm priority. Tick, called repeatedly by the owner, ends the warning
 * on power failure or timeout, rescans screen materials every quarter second, and reapplies the
 * texture to each bound screen. Stop gives back screens and leases, and Destroy also tears down
 * the rig.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using TelviVia.Core.Compat;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Rendering;
using ZENRIRIXCore.Modules.Monitor;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Short flashing battery warning, rendered offscreen onto a texture and
    /// drawn onto every ship monitor the alarm can lease.
    /// </summary>
    internal sealed class BatteryWarningDisplay
    {
        /// <summary>Acquires the alarm's lease on one monitor surface.</summary>
        private MonitorLease? AcquireScreenLease(string monitorSurface)
        {
            // The request passes ReleaseScreens as its callback, and the result is null when no
            // lease is granted, which Pulse checks before keeping it.
            return MonitorArbiter.Acquire(
                new MonitorLeaseRequest(Owner, monitorSurface, MonitorPriority.Alarm, null, 0f, false,
                    "battery attack warning", ReleaseScreens),
                out _);
        }

        /// <summary>
        /// The 2:1 size drives the texture, the orthographic camera's view and the canvas size, so
        /// all three stay matched.
        /// </summary>
        private const int RenderWidth = 512;
        private const int RenderHeight = 256;
        private const string Owner = "PririVia:BatteryWarning";

        /// <summary>Surface binding registered for monitor surfaces nobody else has registered.
        /// It is available while the ship's elevator exists; it keeps no state of its own.</summary>
        private sealed class SurfaceBinding : IMonitorSurfaceBinding
        {
            private readonly string _surface;
            internal SurfaceBinding(string surface) { _surface = surface; }
            /// <summary>
            /// The binding is available only while the ship's elevator transform exists.
            /// </summary>
            public bool IsAvailable => StartOfRound.Instance?.elevatorTransform != null;
            public MonitorSurfaceInfo Info => new MonitorSurfaceInfo(
                _surface, MonitorSurfaceBacking.Raw, false, "ship monitor warning");
            // Nothing to capture or restore; the alarm draws its own texture each tick.
            public object? CaptureSnapshot() => null;
            public void RestoreSnapshot(object? snapshot) { }
            public void Apply(MonitorLease lease) { }
        }

        /// <summary>
        /// Holds one lease per surface acquired in Pulse. A non-empty list means a warning is
        /// showing, and Tick does nothing while it is empty.
        /// </summary>
        private readonly List<MonitorLease> _leases = new List<MonitorLease>();
        /// <summary>
        /// Holds one property block per bound screen material, in scan order, so rescans can be
        /// compared index by index.
        /// </summary>
        private readonly List<GeneralImprovementsMonitorPropertyBlock> _screens =
            new List<GeneralImprovementsMonitorPropertyBlock>();
        private readonly int _ownerToken = GeneralImprovementsMonitorPropertyBlock.NextOwnerToken();
        private GameObject? _rigRoot;
        private Camera? _rigCamera;
        private Canvas? _canvas;
        private RenderTexture? _renderTexture;
        private TextMeshProUGUI? _rigText;
        /// <summary>
        /// Unscaled time at which Tick stops the warning.
        /// </summary>
        private float _until;
        /// <summary>
        /// Unscaled time of the next screen rescan. Zero forces a rescan on the next Tick.
        /// </summary>
        private float _nextBind;
        private string _message = string.Empty;

        internal void Pulse(bool critical)
        {
            // Unscaled time keeps the length independent of time scale. Each pulse pushes the end
            // out: pulses at t=10 and t=11 run until 12.5.
            _until = Time.unscaledTime + 1.5f;
            _message = critical ? "WARNING\n<size=55%>BATTERY CRITICAL</size>"
                : "WARNING\n<size=55%>BATTERY UNDER ATTACK</size>";
            EnsureRig();
            // EnsureRig leaves a freshly built text empty, so a new rig always renders here. After
            // that, the texture is redrawn only when the message switches between the two strings.
            if (_rigText!.text != _message)
            {
                _rigText.text = _message;
                RenderNow();
            }
            // Leases are taken once per showing; later pulses only extend the deadline. If none is
            // granted, the list stays empty and the next pulse tries again.
            if (_leases.Count == 0)
            {
                foreach (var surface in MonitorSurfaces.All)
                {
                    // Surfaces with no registration get a placeholder binding, so the arbiter has
                    // something to lease.
                    if (!MonitorArbiter.IsSurfaceRegistered(surface))
                    {
                        MonitorArbiter.RegisterSurface(surface, new SurfaceBinding(surface));
                    }
                    var lease = AcquireScreenLease(surface);
                    if (lease != null)
                    {
                        _leases.Add(lease);
                    }
                }
            }
            // Binds and draws the screens within this same call instead of waiting for the owner's
            // next Tick.
            Tick(false);
        }

        internal void Tick(bool powerFailed)
        {
            if (_leases.Count == 0)
            {
                return;
            }
            if (powerFailed || Time.unscaledTime >= _until)
            {
                Stop();
                return;
            }
            foreach (var lease in _leases)
            {
                // While any lease is inactive, the screens stay released and nothing is drawn. The
                // leases themselves are only given back by Stop.
                if (!lease.IsActive)
                {
                    // A lease was revoked: drop the local screen blocks and draw nothing this tick.
                    ReleaseScreens();
                    return;
                }
            }
            if (Time.unscaledTime >= _nextBind)
            {
                _nextBind = Time.unscaledTime + 0.25f;
                // Without GI monitors, bind every visible screen material under a "Monitor" node of the elevator.
                var screens = new List<(MeshRenderer Renderer, int MaterialIndex)>();
                // With the compat monitors active, their surface list replaces the scan of the
                // elevator hierarchy.
                if (TelviVia.Core.Compat.GeneralImprovementsMonitors.BetterMonitorsActive)
                {
                    screens.AddRange(TelviVia.Core.Compat.GeneralImprovementsMonitors.EnumerateAllSurfaces());
                }
                else if (StartOfRound.Instance?.elevatorTransform != null)
                {
                    // Inactive children are included in the search and then skipped one by one if
                    // the renderer is disabled or inactive in the hierarchy.
                    foreach (var meshRenderer in StartOfRound.Instance.elevatorTransform
                        .GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (!meshRenderer.enabled || !meshRenderer.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        bool underMonitor = false;
                        // The walk starts at the renderer's own object and climbs to the scene
                        // root. For example, a renderer under a node named "ShipMonitors" matches.
                        for (Transform node = meshRenderer.transform; node != null; node = node.parent)
                        {
                            if (node.name.IndexOf("Monitor", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                underMonitor = true;
                                break;
                            }
                        }
                        if (!underMonitor)
                        {
                            continue;
                        }
                        // sharedMaterials reads the materials without creating per-renderer
                        // copies.
                        var materials = meshRenderer.sharedMaterials;
                        for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                        {
                            var material = materials[materialIndex];
                            if (material == null)
                            {
                                continue;
                            }
                            // A material counts as a screen if it already shows a RenderTexture or
                            // its name contains "Screen" (case-insensitive).
                            if (material.mainTexture is RenderTexture
                                || material.name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                screens.Add((meshRenderer, materialIndex));
                            }
                        }
                    }
                }
                // The comparison is order-sensitive. Two screens found in swapped order, or three
                // found where two are bound, both cause a full rebind.
                bool rebind = screens.Count != _screens.Count;
                for (int i = 0; !rebind && i < screens.Count; i++)
                {
                    var existing = _screens[i];
                    rebind |= existing.Renderer != screens[i].Renderer ||
                        existing.MaterialIndex != screens[i].MaterialIndex;
                }
                if (rebind)
                {
                    // Old blocks are released before new ones are made for the same renderers.
                    ReleaseScreens();
                    foreach (var (renderer, index) in screens)
                    {
                        _screens.Add(new GeneralImprovementsMonitorPropertyBlock(renderer, index, _ownerToken));
                    }
                }
            }
            foreach (var screen in _screens)
            {
                // This runs on every Tick, while bindings change only on rescans. The texture
                // exists here, because leases are only held after Pulse built the rig and Destroy
                // stops before tearing it down.
                screen.Apply(_renderTexture!, Vector2.one, Vector2.zero);
            }
        }

        private void ReleaseScreens()
        {
            foreach (var screen in _screens)
            {
                screen.Release();
            }
            _screens.Clear();
        }

        internal void Stop()
        {
            ReleaseScreens();
            foreach (var lease in _leases)
            {
                MonitorArbiter.Release(lease);
            }
            _leases.Clear();
            // Zeroing both values makes a later Pulse start with an immediate rescan.
            _until = 0f;
            _nextBind = 0f;
        }

        internal void Destroy()
        {
            Stop();
            DestroyRig();
        }

        private void RenderNow()
        {
            if (_rigCamera == null || _canvas == null)
            {
                return;
            }
            // The canvas is enabled only for the duration of the manual render, and finally hides
            // it again even if rendering throws.
            _canvas.enabled = true;
            try
            {
                // Forces the canvas layout and text mesh to update before the single Render call,
                // so the new message is captured.
                Canvas.ForceUpdateCanvases();
                _rigText?.ForceMeshUpdate(true, true);
                _rigCamera.Render();
            }
            finally
            {
                _canvas.enabled = false;
            }
        }

        private void EnsureRig()
        {
            // A rig whose texture has lost its GPU resource counts as unusable and is rebuilt.
            if (_rigRoot != null && _rigCamera != null && _canvas != null && _renderTexture != null
                && _renderTexture.IsCreated())
            {
                return;
            }
            DestroyRig();
            var style = FuelMonitorHost.ResolveStyle(null);
            _rigRoot = new GameObject("ZENRIRIX_BatteryWarningRig");
            UnityEngine.Object.DontDestroyOnLoad(_rigRoot);
            // Parks the rig far below the scene at the x given by this rig's parking slot.
            _rigRoot.transform.position = new Vector3(
                OffscreenRigParking.SlotX(OffscreenRigSlot.BatteryWarning), -10000f, 0f);
            _renderTexture = new RenderTexture(RenderWidth, RenderHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "ZENRIRIX_BatteryWarningRT",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                antiAliasing = 1
            };
            // If creation fails, the partial rig is cleaned up and the exception propagates out of
            // Pulse before any lease is taken.
            if (!_renderTexture.Create())
            {
                DestroyRig();
                throw new InvalidOperationException("Battery warning RenderTexture.Create() failed.");
            }
            var cameraObject = new GameObject("BatteryWarningCamera");
            cameraObject.transform.SetParent(_rigRoot.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 0f, -10f);
            _rigCamera = cameraObject.AddComponent<Camera>();
            _rigCamera.clearFlags = CameraClearFlags.SolidColor;
            _rigCamera.backgroundColor = new Color(0.025f, 0.015f, 0.008f, 1f);
            _rigCamera.orthographic = true;
            // Orthographic size is half the view height: 256/2 = 128. With aspect 2, the view
            // covers 512×256 units, exactly the world-space canvas size.
            _rigCamera.orthographicSize = RenderHeight / 2f;
            _rigCamera.aspect = RenderWidth / (float)RenderHeight;
            _rigCamera.nearClipPlane = 0.1f;
            _rigCamera.farClipPlane = 30f;
            // Layer 5 is Unity's UI layer. The canvas and text are put on it, so the camera sees
            // only them.
            _rigCamera.cullingMask = 1 << 5;
            _rigCamera.targetTexture = _renderTexture;
            // A disabled camera renders only through the explicit Render call in RenderNow.
            _rigCamera.enabled = false;
            var hdData = cameraObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            hdData.clearColorMode = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color;
            hdData.backgroundColorHDR = _rigCamera.backgroundColor;
            // A volume layer mask of 0 keeps HDRP volumes from affecting this camera.
            hdData.volumeLayerMask = 0;
            CameraRenderProfile.ApplyProfile(_rigCamera, CameraRenderRole.OffscreenMonitor);
            var canvasObject = new GameObject("BatteryWarningCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(_rigRoot.transform, false);
            canvasObject.layer = 5;
            _canvas = canvasObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.WorldSpace;
            _canvas.worldCamera = _rigCamera;
            _canvas.enabled = false;
            var rect = canvasObject.GetComponent<RectTransform>();
            // In world space at unit scale, this size fills the camera view.
            rect.sizeDelta = new Vector2(RenderWidth, RenderHeight);
            var background = canvasObject.AddComponent<UnityEngine.UI.Image>();
            background.color = new Color(0.025f, 0.015f, 0.008f, 1f);
            background.raycastTarget = false;
            var textObject = new GameObject("Readout", typeof(RectTransform));
            textObject.transform.SetParent(rect, false);
            textObject.layer = 5;
            _rigText = textObject.AddComponent<TextMeshProUGUI>();
            if (style.Font != null)
            {
                _rigText.font = style.Font;
            }
            if (style.Sprites != null)
            {
                _rigText.spriteAsset = style.Sprites;
            }
            _rigText.color = new Color(1f, 0.55f, 0.12f, 1f);
            _rigText.alignment = TextAlignmentOptions.Center;
            _rigText.raycastTarget = false;
            _rigText.enableWordWrapping = true;
            _rigText.richText = true;
            // Auto-sizing between 18 and 72, inside the margins, lets the two-line message fit the
            // 512×256 area.
            _rigText.enableAutoSizing = true;
            _rigText.fontSizeMin = 18f;
            _rigText.fontSizeMax = 72f;
            _rigText.margin = new Vector4(16f, 12f, 16f, 12f);
            _rigText.text = string.Empty;
            var textRect = _rigText.rectTransform;
            // Stretches the text to fill the canvas.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
        }

        private void DestroyRig()
        {
            if (_renderTexture != null)
            {
                // The GPU resource is released before the texture object itself is destroyed.
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
                _renderTexture = null;
            }
            if (_rigRoot != null)
            {
                // Destroying the root also destroys its camera, canvas and text children, which is
                // why the remaining fields are only nulled.
                UnityEngine.Object.Destroy(_rigRoot);
                _rigRoot = null;
            }
            _rigCamera = null;
            _canvas = null;
            _rigText = null;
        }
    }
}
