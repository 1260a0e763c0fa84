namespace TelviVia.ShipSystems.Upgrades.SurgeGuard;

using UnityEngine;

// The arc's upkeep clock. The effect adds it to the ship root while a Surge Guard is fitted.
internal sealed class SurgeGuardPresentationTick : MonoBehaviour
{
    /// <summary>
    /// LateUpdate runs after the frame's Update calls, so a bolt fired in Update is replayed in the
    /// same frame.
    /// </summary>
    void LateUpdate()
    {
        // Unscaled time keeps the expiry and retry clocks running while the game's time scale is
        // changed.
        SurgeGuardArc.Tick(Time.unscaledTime);
    }
}
