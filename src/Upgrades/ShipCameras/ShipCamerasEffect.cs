/*
 * Places hull camera props on the ship and exposes them as LethalCCTV feeds. Apply turns the
 * upgrade level into an effective level and passes it to ShipCameraRig. The rig calls back through
 * the IShipCameraScene methods here to create, register, unregister and destroy props, and handles
 * each prop only as an object. The constructor registers Dispose with the layout bootstrap; once
 * Dispose has run, every later Apply is ignored.
 */
using System;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Upgrades.ShipCameras.Compatibility;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.ShipCameras
{
    // Builds hull camera props at the ship mounts and registers each lens as a LethalCCTV feed.
    internal sealed class ShipCamerasEffect : IRefitEffect, IShipCameraScene
    {
        internal const string BundleFileName = "zenririx-ship-cameras.bundle";
        internal const string PrefabAddress = "assets/zenririx/shipsystems/cameras/shipcamera.prefab";

        private readonly ShipCameraRig _rig;
        private bool _disposed;

        public ShipUpgradeId Id => ShipUpgradeId.ShipCameras;

        internal ShipCamerasEffect()
        {
            _rig = new ShipCameraRig(this);
            // Registered once per instance, at construction.
            ShipLayoutBootstrap.Registrations.Add("ship cameras effect", Dispose);
        }

        public void Apply(int level, RefitEffectContext context)
        {
            if (_disposed)
            {
                return;
            }

            Transform hull = context.ShipRoot;
            // hull != null ? hull : null turns a destroyed Unity Transform into a true null, so
            // the rig is never handed a dead object.
            Reconcile(
                ShipCameraRig.EffectiveLevel(level, context.HostEnabled),
                hull != null ? hull : null);
        }

        private void Reconcile(int effectiveLevel, Transform parent)
        {
            (int built, int removed) = _rig.Apply(effectiveLevel, parent);
            // Logs only when the rig reports work, so a pass with nothing to change stays silent.
            if (removed > 0)
            {
                ModuleLog.ShipSystems.LogInfo(string.Format(
                    CultureInfo.InvariantCulture,
                    "[ShipSystems.ShipCameras] Removed {0} camera props and their held feeds.",
                    removed));
            }
            if (built > 0)
            {
                ModuleLog.ShipSystems.LogInfo(string.Format(
                    CultureInfo.InvariantCulture,
                    "[ShipSystems.ShipCameras] Built {0} hull camera props.",
                    built));
            }
        }

        /// <summary>
        /// Returns null when the bundle, the prefab or the Swivel/Lens joint cannot be found.
        /// Otherwise the prefab is instantiated under parent and posed from the mount's tuple
        /// values, with its scale reset to one.
        /// </summary>
        object IShipCameraScene.CreateProp(object parent, int mountIndex)
        {
            if (!SidecarBundle.TryLoad(BundleFileName, out AssetBundle bundle)
                || !SidecarBundle.TryInstantiate(bundle, PrefabAddress, (Transform)parent, out GameObject visual))
            {
                ModuleLog.ShipSystems.LogWarning(
                    "[ShipSystems.ShipCameras] Camera prefab unavailable; no camera props or feeds will be built this session.");
                return null;
            }

            // mountIndex must be a valid index into ShipCameraMounts.All.
            ShipCameraMounts.Mount mount = ShipCameraMounts.All[mountIndex];
            Transform pole = visual.transform;
            pole.localPosition = Vector(mount.LocalPosition);
            pole.localRotation = Quaternion.Euler(Vector(mount.LocalEulerAngles));
            pole.localScale = Vector3.one;

            Transform swivel = pole.Find("Swivel");
            // The path is resolved relative to the pole, so Lens must be a direct child of Swivel.
            Transform lens = pole.Find("Swivel/Lens");
            if (swivel == null || lens == null)
            {
                ModuleLog.ShipSystems.LogWarning(
                    "[ShipSystems.ShipCameras] Camera prefab has no Swivel/Lens joint; camera props and feeds are disabled this session.");
                // The half-built visual is destroyed so nothing is left under the hull.
                DestroyVisual(visual);
                return null;
            }

            swivel.localRotation = Quaternion.Euler(Vector(mount.SwivelLocalEulerAngles));
            return new CameraProp(visual, lens);
        }

        /// <summary>
        /// The lens transform, not the whole prop, is passed as the feed's camera root.
        /// </summary>
        bool IShipCameraScene.Register(object prop, string label)
        {
            return LethalCCTVBridge.Register(((CameraProp)prop).Lens, label);
        }

        void IShipCameraScene.Unregister(object prop)
        {
            LethalCCTVBridge.Unregister(((CameraProp)prop).Lens);
        }

        void IShipCameraScene.Destroy(object prop)
        {
            DestroyVisual(((CameraProp)prop).Visual);
        }

        private static Vector3 Vector((float x, float y, float z) value)
        {
            return new Vector3(value.x, value.y, value.z);
        }

        private static void DestroyVisual(GameObject visual)
        {
            if (visual == null)
            {
                return;
            }

            // Deactivated first because Destroy takes effect only at the end of the frame, so the
            // prop disappears at once.
            visual.SetActive(false);
            UnityEngine.Object.Destroy(visual);
        }

        // Registered teardown: removes every built prop together with its feed.
        private void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before reconciling to level 0 with no parent, so a second teardown or a later
            // Apply does nothing.
            _disposed = true;
            Reconcile(0, null);
        }

        // A built camera prop: its visual and the lens registered as the feed's camera root.
        private sealed class CameraProp
        {
            internal readonly GameObject Visual;
            internal readonly Transform Lens;

            internal CameraProp(GameObject visual, Transform lens)
            {
                Visual = visual;
                Lens = lens;
            }
        }
    }
}
