namespace TelviVia.ShipSystems.Upgrades.SurgeGuard;

using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

using UnityEngine;

// Materialises the Surge Guard in a live session: installs the host intercept, warms the arc and
// mounts its presentation tick on the ship while the upgrade is fitted.
internal sealed class SurgeGuardEffect : IRefitEffect
{
    static bool s_teardownRegistered;
    static SurgeGuardPresentationTick s_tick;

    public ShipUpgradeId Id => ShipUpgradeId.SurgeGuard;

    public void Apply(int level, RefitEffectContext context)
    {
        // Outside a live networked session the upgrade acts as unfitted, which tears everything
        // down.
        int effectiveLevel = InActiveSession() ? level : 0;

        // The teardown hook is registered once per fitting; Teardown clears the flag so a later
        // fitting registers again.
        if (effectiveLevel >= 1 && !s_teardownRegistered)
        {
            s_teardownRegistered = true;
            ShipLayoutBootstrap.Registrations.Add(
                "surge guard",
                Teardown);
        }

        SurgeGuardHost.Apply(effectiveLevel, context.IsHost);

        if (effectiveLevel >= 1)
        {
            // Warm and probe now, while the ship is being fitted, rather than on the first fire.
            SurgeGuardArc.Wanted = true;
            SurgeGuardArc.Prepare();

            // The presentation tick lives on the ship root, so it goes with the ship.
            Transform shipMount = context.ShipRoot;
            // A new ship root moves the tick; the old component is destroyed first so only one
            // tick ever drives the arc.
            if (shipMount != null
                && (s_tick == null || s_tick.gameObject != shipMount.gameObject))
            {
                DestroyTick();
                s_tick = shipMount.gameObject.AddComponent<SurgeGuardPresentationTick>();
            }
        }
        else
        {
            DestroyTick();
            SurgeGuardArc.Teardown();
        }
    }

    static bool InActiveSession()
    {
        var network = Unity.Netcode.NetworkManager.Singleton;
        return StartOfRound.Instance != null
            && network != null
            && network.IsListening;
    }

    static void Teardown()
    {
        s_teardownRegistered = false;
        SurgeGuardHost.Apply(0, false);
        DestroyTick();
        SurgeGuardArc.Teardown();
    }

    static void DestroyTick()
    {
        if (s_tick != null)
        {
            UnityEngine.Object.Destroy(s_tick);
        }

        s_tick = null;
    }
}
