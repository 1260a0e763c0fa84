// Own code joining the Turret upgrade to the game world (refit effect for ShipUpgradeId.Turret).
using System.Globalization;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Turret
{
    // TURRET refit: the owned level unlocks the turret, and the two guns are built on their wall
    // mounts under the ship root. The console is not built here: the controller's console
    // staging spawns it on the host once ShipTurretApi.IsUnlocked turns true, and despawns it
    // when it turns false. Every peer runs this from its replicated ledger, so each one builds
    // its own guns; the host stays the authority for the seat, the aim and every shot.
    internal sealed class ShipTurretEffect : IRefitEffect
    {
        private const string LogPrefix = "[ShipSystems.Turret] ";
        private const string MountNamePrefix = "MITEZOShipSystems_TurretMount_";

        private static readonly TurretSide[] Sides = { TurretSide.Port, TurretSide.Starboard };

        private readonly Transform[] _mounts = new Transform[2];
        private Transform _shipRoot;
        private bool _disposed;

        public ShipUpgradeId Id => ShipUpgradeId.Turret;

        internal ShipTurretEffect()
        {
            ShipLayoutBootstrap.Registrations.Add("ship turret", Dispose);
        }

        public void Apply(int level, RefitEffectContext context)
        {
            // A refit after teardown must not bring the guns back.
            if (_disposed) return;
            // Outside a live session the level is treated as zero, so the main menu holds no guns.
            int effective = InActiveSession() ? level : 0;
            ShipTurret.SetLevel(effective);
            Transform shipRoot = context.ShipRoot;
            if (effective <= 0 || shipRoot == null)
            {
                Despawn();
                return;
            }

            // The host re-clamps both aims to this layout's limits; peers clamp what they display.
            ShipTurret.SetMountedLayout(context.LayoutType);
            if (_shipRoot != shipRoot || !MountsAlive() || !ShipTurret.IsGunSpawned(TurretSide.Port) || !ShipTurret.IsGunSpawned(TurretSide.Starboard))
            {
                Despawn();
                Spawn(shipRoot, context.LayoutType);
                return;
            }

            // Same ship, guns standing: only a layout change moves the mounts.
            for (int i = 0; i < Sides.Length; i++)
                PoseMount(_mounts[i], Sides[i], context.LayoutType);
        }

        private void Spawn(Transform shipRoot, ShipLayoutType layout)
        {
            _shipRoot = shipRoot;
            for (int i = 0; i < Sides.Length; i++)
            {
                TurretSide side = Sides[i];
                GameObject mount = new GameObject(MountNamePrefix + TurretSides.Tag(side));
                mount.transform.SetParent(shipRoot, false);
                PoseMount(mount.transform, side, layout);
                _mounts[i] = mount.transform;
                ShipTurret.Spawn(side, mount.transform, shipRoot);
            }
            ModuleLog.ShipSystems.LogInfo(string.Format(
                CultureInfo.InvariantCulture,
                "{0}Guns spawned on the {1} wall mounts (port {2}, starboard {3}).",
                LogPrefix,
                layout,
                ShipTurret.IsGunSpawned(TurretSide.Port) ? "ready" : "missing",
                ShipTurret.IsGunSpawned(TurretSide.Starboard) ? "ready" : "missing"));
        }

        private void Despawn()
        {
            bool hadGuns = _shipRoot != null || _mounts[0] != null || _mounts[1] != null;
            // OnDespawn releases the seat and the views; it is safe with nothing spawned.
            if (hadGuns || ShipTurret.IsSpawned) ShipTurret.OnDespawn();
            for (int i = 0; i < _mounts.Length; i++)
            {
                if (_mounts[i] != null)
                {
                    // Deactivated first so the guns vanish this frame; Destroy lands at its end.
                    _mounts[i].gameObject.SetActive(false);
                    Object.Destroy(_mounts[i].gameObject);
                }
                _mounts[i] = null;
            }
            _shipRoot = null;
            if (hadGuns) ModuleLog.ShipSystems.LogInfo(LogPrefix + "Guns removed.");
        }

        private bool MountsAlive()
        {
            return _mounts[0] != null && _mounts[1] != null;
        }

        private static void PoseMount(Transform mount, TurretSide side, ShipLayoutType layout)
        {
            if (mount == null) return;
            TurretWallPose pose = TurretWallMount.Get(side, layout);
            mount.localPosition = new Vector3(pose.X, pose.Y, pose.Z);
            mount.localRotation = Quaternion.Euler(0f, pose.YawDeg, 0f);
            mount.localScale = Vector3.one;
        }

        // Plug-in shutdown: the guns go and the turret forgets its session, assets and ticks.
        private void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ShipTurret.SetLevel(0);
            Despawn();
            ShipTurret.Teardown();
        }

        private static bool InActiveSession()
        {
            // StartOfRound.Instance alone can outlive the session; a listening NetworkManager
            // marks a live one.
            NetworkManager manager = NetworkManager.Singleton;
            return StartOfRound.Instance != null && manager != null && manager.IsListening;
        }
    }
}
