using System;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// The public face of the ship gun turret: the contract a monitor, a minigame, or a HUD
/// subscribes to. Every member forwards to the internal <see cref="ShipTurret"/> surface.
/// </summary>
public static class ShipTurretApi
{
    /// <summary>True when the ship has the gun turret.</summary>
    public static bool IsUnlocked => ShipTurret.IsUnlocked;

    /// <summary>True when the turret is unlocked and can be used right now.</summary>
    public static bool IsAvailable => ShipTurret.IsAvailable;

    /// <summary>True once the rig has a gun for <paramref name="side"/>.</summary>
    public static bool IsGunSpawned(TurretSide side) => ShipTurret.IsGunSpawned(side);

    /// <summary>The gunner's client id (<see cref="ShipTurretAuthority.NoOperator"/> when nobody holds the seat).</summary>
    public static ulong OperatorClientId => ShipTurret.OperatorClientId;

    /// <summary>True when the operator is this client.</summary>
    public static bool LocalIsOperator => ShipTurret.LocalIsOperator;

    /// <summary>Which gun the operator's view and fire drive.</summary>
    public static TurretSide SelectedSide => ShipTurret.SelectedSide;

    /// <summary>Seconds until the SELECTED gun next discharges; 0 = ready.</summary>
    public static float CooldownRemaining => ShipTurret.CooldownRemaining;

    /// <summary>Seconds until <paramref name="side"/>'s gun next discharges; 0 = ready.</summary>
    public static float GetCooldownRemaining(TurretSide side) => ShipTurret.GetCooldownRemaining(side);

    /// <summary>The monitor's render texture: the view of the selected gun.</summary>
    public static RenderTexture View => ShipTurret.View;

    /// <summary>The view of <paramref name="side"/>'s gun.</summary>
    public static RenderTexture GetView(TurretSide side) => ShipTurret.GetView(side);

    /// <summary>The operator's current aim (yaw, pitch), degrees.</summary>
    public static Vector2 Aim => ShipTurret.Aim;

    /// <summary>The aim <paramref name="side"/>'s gun holds.</summary>
    public static Vector2 GetAim(TurretSide side) => ShipTurret.GetAim(side);

    /// <summary>The mount's yaw limit for <paramref name="side"/> right now, in degrees.</summary>
    public static float YawLimitDeg(TurretSide side) => TurretWallMount.YawLimitDeg(side);

    /// <summary>Pitch limit on the down (negative) side, degrees.</summary>
    public static float PitchMinDeg => ShipTurretAuthority.PitchMinDeg;

    /// <summary>Pitch limit on the up (positive) side, degrees.</summary>
    public static float PitchMaxDeg => ShipTurretAuthority.PitchMaxDeg;

    /// <summary>
    /// Offer a console's operator anchor - once per console, from the console itself.
    /// </summary>
    public static void RegisterConsole(Transform operatorAnchor) => ShipTurret.RegisterConsole(operatorAnchor);

    /// <summary>The console under <paramref name="operatorAnchor"/> is destroyed - called once.</summary>
    public static void UnregisterConsole(Transform operatorAnchor) => ShipTurret.UnregisterConsole(operatorAnchor);

    /// <summary>
    /// The console's interaction calls this on the client that pressed it: claim the seat and,
    /// on accept, take the camera and the controls. Local intent, re-checked on the host.
    /// False when another player holds the seat or the request is otherwise refused.
    /// </summary>
    public static bool TryClaimOperator() => ShipTurret.TryClaimOperator();

    /// <summary>The operator leaves the seat and control returns.</summary>
    public static void ReleaseOperator() => ShipTurret.ReleaseOperator();

    /// <summary>Note the local player's aim while operating. Local - the host re-gates every
    /// request it sends, so a forged value aims nothing.</summary>
    public static void SetLocalAim(float yawDeg, float pitchDeg) => ShipTurret.SetLocalAim(yawDeg, pitchDeg);

    /// <summary>Switch the operator's live gun to the named side.</summary>
    public static bool Select(TurretSide side) => ShipTurret.Select(side);

    /// <summary>
    /// Ask the host to resolve one shot along the selected gun's bore. Local intent only: the
    /// host re-checks operator, level, phase, power, emergency and cooldown before anything
    /// happens, and says what came of it on <see cref="ShotResolved"/>.
    /// </summary>
    /// <returns>False when this client did not send a request (nothing to report back).</returns>
    public static bool RequestShot() => ShipTurret.RequestShot();

    /// <summary>The operator seat changed hands (the absent id when it came free) - every client.</summary>
    public static event Action<ulong> OperatorChanged;

    /// <summary>The host resolved a shot request and said so, accepted or not.</summary>
    public static event Action<ShotResult> ShotResolved;

    /// <summary>
    /// Each subscriber is invoked separately so one that throws cannot stop the others from hearing
    /// the change; the failure is logged and swallowed.
    /// </summary>
    internal static void RaiseOperatorChanged(ulong operatorClientId)
    {
        // Copy the delegate to a local first, so a subscriber added or removed mid-raise does not
        // change the list being walked.
        Action<ulong> handlers = OperatorChanged;
        if (handlers == null) return;

        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try { ((Action<ulong>)handler)(operatorClientId); }
            catch (Exception e) { ZENRIRIXCore.Diagnostics.ModuleLog.ShipSystems.LogWarning($"[ShipSystems.Turret] OperatorChanged subscriber threw: {e.GetType().Name}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Same isolation as the operator event: a throwing subscriber is logged, and the rest still
    /// get the result.
    /// </summary>
    internal static void RaiseShotResolved(ShotResult result)
    {
        Action<ShotResult> handlers = ShotResolved;
        if (handlers == null) return;

        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try { ((Action<ShotResult>)handler)(result); }
            catch (Exception e) { ZENRIRIXCore.Diagnostics.ModuleLog.ShipSystems.LogWarning($"[ShipSystems.Turret] ShotResolved subscriber threw: {e.GetType().Name}: {e.Message}"); }
        }
    }
}

/// <summary>
/// The host's account of one shot request: whether it fired, why it did not, what the shell
/// hit and where, and which gun it was for.
/// </summary>
public readonly struct ShotResult
{
    /// <summary>
    /// Plain value carrier; a refused shot still names its side so a HUD can tell which gun was
    /// refused.
    /// </summary>
    public ShotResult(
        bool accepted,
        ShipTurretShotReason reason,
        ShipTurretHitKind hitKind,
        Vector3 hitPoint,
        TurretSide side)
    {
        Accepted = accepted;
        Reason = reason;
        HitKind = hitKind;
        HitPoint = hitPoint;
        Side = side;
    }

    /// <summary>True when the shot fired.</summary>
    public bool Accepted { get; }

    /// <summary>Why it did not, when <see cref="Accepted"/> is false.</summary>
    public ShipTurretShotReason Reason { get; }

    /// <summary>The surface the shell met.</summary>
    public ShipTurretHitKind HitKind { get; }

    /// <summary>Where the shell met that surface.</summary>
    public Vector3 HitPoint { get; }

    /// <summary>Which turret this shot was for.</summary>
    public TurretSide Side { get; }
}
