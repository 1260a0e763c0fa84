using Unity.Netcode;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.Beacon
{
    // Brighter Floodlights. Level 1+ scales the roof floodlights' range and intensity; level 2
    // spins them. Presentation only — no persistence and no sync. Values follow the live lights
    // switch and ship power.
    internal sealed class BeaconEffect : IRefitEffect
    {
        public ShipUpgradeId Id => ShipUpgradeId.Beacon;

        private readonly BeaconPresentation _presentation = new BeaconPresentation();
        private Transform _rigRoot;
        private BeaconPresentationTick _tick;
        private bool _disposed;

        internal BeaconEffect()
        {
            Bootstrap.ShipLayoutBootstrap.Registrations.Add("beacon", Dispose);
        }

        public void Apply(int level, RefitEffectContext context)
        {
            // A refit after teardown must not resurrect the rig.
            if (_disposed) return;
            // Outside a live session, level 0 restores the lights.
            var effective = InActiveSession() ? level : 0;
            var shipRoot = context.ShipRoot;
            if (effective <= 0 || shipRoot == null)
            {
                _presentation.Restore();
                DestroyTick();
                _rigRoot = null;
                return;
            }

            // The rig is resolved again when it has been destroyed or the ship root has changed,
            // with the old lamps restored first.
            if (!_presentation.HasLiveRig || _rigRoot != shipRoot)
            {
                _presentation.Restore();
                var rig = BeaconSceneRig.TryResolve(shipRoot);
                if (rig == null)
                {
                    DestroyTick();
                    _rigRoot = null;
                    return;
                }
                _presentation.Attach(rig);
                _rigRoot = shipRoot;
            }
            // The spin ticker rides the ship root and is swept with it.
            if (_tick == null || _tick.gameObject != shipRoot.gameObject)
            {
                DestroyTick();
                _tick = shipRoot.gameObject.AddComponent<BeaconPresentationTick>();
            }
            // The effect reference is reassigned on every apply, including to a tick that already
            // exists.
            _tick.Effect = this;
            _presentation.Apply(effective, LightsOn(), ShipSystemsApi.IsShipPowerOnline(),
                BeaconConfig.Current);
        }

        internal void Refresh(float deltaTime)
        {
            if (_disposed) return;
            _presentation.Tick(deltaTime, LightsOn(), ShipSystemsApi.IsShipPowerOnline(),
                BeaconConfig.Current);
        }

        private void Dispose()
        {
            // Dispose runs at most once; afterwards Apply and Refresh do nothing.
            if (_disposed) return;
            _presentation.Restore();
            DestroyTick();
            _rigRoot = null;
            _disposed = true;
        }

        private void DestroyTick()
        {
            if (_tick != null)
            {
                // The effect is cleared before Destroy, because the component keeps ticking until
                // the end of the frame.
                _tick.Effect = null;
                Object.Destroy(_tick);
            }
            _tick = null;
        }

        private static bool LightsOn()
        {
            var round = StartOfRound.Instance;
            if (round == null) return true; // No round yet: treat the lights as on.
            var lights = round.shipRoomLights;
            // Without a lights object the lights count as on.
            return lights == null || lights.areLightsOn;
        }

        private static bool InActiveSession()
        {
            // StartOfRound.Instance alone can outlive the session; a listening NetworkManager
            // marks a live one.
            var manager = NetworkManager.Singleton;
            return StartOfRound.Instance != null && manager != null && manager.IsListening;
        }
    }

    // Drives the presentation once per frame, after the regular updates.
    internal sealed class BeaconPresentationTick : MonoBehaviour
    {
        internal BeaconEffect Effect;

        private void LateUpdate() => Effect?.Refresh(Time.deltaTime);
    }
}
