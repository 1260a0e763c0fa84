using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.BatteryShield
{
    // Battery Shield refit: host protection (a damage factor and a longer monster swing interval on the
    // external battery) and the local emitter presentation.
    internal sealed class BatteryShieldEffect : IRefitEffect
    {
        // Process-lifetime session-end listener, registered once.
        private static bool _teardownRegistered;

        public ShipUpgradeId Id => ShipUpgradeId.BatteryShield;

        public void Apply(int level, RefitEffectContext context)
        {
            // Outside a live networked session the level is treated as zero, so the main menu
            // never installs the hook or shows the field.
            int effectiveLevel = InActiveSession() ? level : 0;
            // The teardown is registered only on the first owned level. Teardown clears the flag,
            // so the next session registers it again.
            if (effectiveLevel >= 1 && !_teardownRegistered)
            {
                _teardownRegistered = true;
                ShipLayoutBootstrap.Registrations.Add("battery shield", Teardown);
            }

            // Every client runs this with isHost false, which only removes the hook. Clients still
            // get the presenter.
            BatteryShieldHost.Apply(effectiveLevel, context.IsHost);
            BatteryShieldPresenter.Apply(effectiveLevel >= 1);
        }

        private static bool InActiveSession()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return StartOfRound.Instance != null && manager != null && manager.IsListening;
        }

        // Session end: the host hook is removed and the presentation hidden, so nothing carries into the
        // next session or the main menu.
        private static void Teardown()
        {
            _teardownRegistered = false;
            // isHost false together with level 0 always removes the hook, whatever role this
            // process held.
            BatteryShieldHost.Apply(0, isHost: false);
            BatteryShieldPresenter.Apply(false);
        }
    }
}
