/*
 * Declares the ship layout kinds, the numbered upgrade ids, the refit effect contract, and the
 * refit hold and lever-start decisions. A refit effect is keyed by a ShipUpgradeId and applied
 * with a level and a RefitEffectContext.
 */
using System;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace TelviVia.ShipSystems.Layout;

internal enum ShipLayoutType
{
    // No layout committed or computed yet; the value the placement code already uses as "none".
    None = -1,
    /// <summary>
    /// Vanilla is 0 because None is -1, so default(ShipLayoutType) is Vanilla, not None.
    /// </summary>
    Vanilla,
    Wider,
    TwoStory,
    WiderAndTwoStory
}

/// <summary>
/// Ids start at 1, so default(ShipUpgradeId), which is 0, names no upgrade.
/// </summary>
internal enum ShipUpgradeId
{
    WiderShip = 1,
    TwoStoryShip = 2,
    PaintJobs = 3,
    ShipCameras = 4,
    BatteryShield = 5,
    FlashlightShelf = 6,
    FuelEfficiency = 7,
    EmpPulse = 8,
    Beacon = 9,
    Turret = 10,
    SurgeGuard = 11,
    ReserveCell = 12,
    DoorCapacitor = 13
}

internal interface IRefitEffect
{
    ShipUpgradeId Id { get; }
    void Apply(int level, RefitEffectContext context);
}

internal enum RefitHoldAction
{
    None,
    ResumeDeparture,
    ResetLever,
    ResetLeverAfterLostRefit
}

internal enum LeverStartDecision
{
    Proceed,
    BeginRefit,
    HoldActive
}
