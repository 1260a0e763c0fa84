using UnityEngine;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// Drives <see cref="ShipTurret"/>'s per-frame tick from <c>Update</c>.
/// </summary>
internal sealed class ShipTurretTick : MonoBehaviour
{
    /// <summary>
    /// Runs once per frame while this component is enabled, so the turret only ticks when it is
    /// attached to a live object.
    /// </summary>
    private void Update()
    {
        ShipTurret.Tick();
    }
}
