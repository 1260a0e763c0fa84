using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// Pure host-side gun-turret authority: the per-side aim, the per-side cooldown, the selected
/// side, and the operator seat. No scene lookups, no networking, no clock: the caller supplies
/// the time and the ship/player facts for every request.
/// </summary>
internal sealed class ShipTurretAuthority
{
    /// <summary>Absent operator id.</summary>
    public const ulong NoOperator = ulong.MaxValue;

    /// <summary>Lower pitch clamp, degrees.</summary>
    public const float PitchMinDeg = -46f;

    /// <summary>Upper pitch clamp, degrees.</summary>
    public const float PitchMaxDeg = 25f;

    /// <summary>The operator is released once they are this far past reach (hysteresis).</summary>
    public const float ReleaseSlackMetres = 1f;

    /// <summary>
    /// Starts as the absent id, so a fresh authority has a free seat.
    /// </summary>
    public ulong OperatorClientId { get; private set; } = NoOperator;

    /// <summary>Which gun the operator drives.</summary>
    public TurretSide SelectedSide { get; private set; }

    /// <summary>The layout the rig follows, for the mount limits.</summary>
    public TelviVia.ShipSystems.Layout.ShipLayoutType MountedLayout { get; private set; }

    // One slot per gun, indexed by the side's byte value.
    private readonly float[] _yaw = new float[2];
    /// <summary>
    /// Pitch and yaw are stored per side so switching guns leaves the other gun's pose where it
    /// was.
    /// </summary>
    private readonly float[] _pitch = new float[2];
    /// <summary>
    /// Absolute times on the caller's clock; 0 means ready at any non-negative time.
    /// </summary>
    private readonly float[] _nextShotAt = new float[2];

    /// <summary>The side's aim yaw, degrees; 0 for an invalid side.</summary>
    public float Yaw(TurretSide side) => TurretSides.IsValid(side) ? _yaw[(byte)side] : 0f;

    /// <summary>The side's aim pitch, degrees; 0 for an invalid side.</summary>
    public float Pitch(TurretSide side) => TurretSides.IsValid(side) ? _pitch[(byte)side] : 0f;

    /// <summary>Time at which the side's gun may next discharge; 0 for an invalid side.</summary>
    public float NextShotAt(TurretSide side) => TurretSides.IsValid(side) ? _nextShotAt[(byte)side] : 0f;

    /// <summary>
    /// Adopt the layout a rebuilt rig follows and re-clamp both aims into its limits.
    /// Returns true when either aim moved - the caller owns the rig and applies the pose itself.
    /// </summary>
    public bool SetMountedLayout(ShipLayoutType layout)
    {
        // The layout is stored before clamping so later aims use the same limits.
        MountedLayout = layout;
        bool moved = false;
        for (int i = 0; i < 2; i++)
        {
            // Both sides are re-clamped, not just the selected one, because the inactive gun may
            // now sit outside the new limits.
            TurretWallMount.ClampAim((TurretSide)i, layout, _yaw[i], _pitch[i], out float yaw, out float pitch);
            // Compared before overwriting; the result tells the caller whether it must re-pose the
            // rig.
            moved |= yaw != _yaw[i] || pitch != _pitch[i];
            _yaw[i] = yaw;
            _pitch[i] = pitch;
        }

        return moved;
    }

    /// <summary>
    /// Readout for the HUD/console: seconds until the gun next discharges (0 = ready).
    /// </summary>
    public float CooldownRemaining(TurretSide side, float now) => System.Math.Max(0f, NextShotAt(side) - now);

    /// <summary>
    /// Host-side "this client may operate and aim" gate, checked BEFORE the seat is
    /// taken. Pure of clock: <paramref name="who"/> carries the sender's console distance.
    /// </summary>
    public TurretClaimReason TryClaim(
        ulong sender,
        in TurretShipFacts ship,
        in TurretSenderFacts who,
        float reachMetres,
        TurretSide side)
    {
        // Order sets which reason a client sees when several apply: unlock and spawn come before
        // anything about the player.
        if (ship.Level < 1)
            return TurretClaimReason.NotUnlocked;

        if (!ship.Spawned)
            return TurretClaimReason.NotSpawned;

        if (!who.Alive)
            return TurretClaimReason.OperatorDead;

        // The current operator may claim again, which re-selects a side without freeing the seat
        // first.
        if (OperatorClientId != NoOperator && OperatorClientId != sender)
            return TurretClaimReason.Occupied;

        if (!who.HasConsole)
            return TurretClaimReason.NoConsole;

        // Claim uses the bare reach; only release adds slack. With reach 1.5 m, claiming needs 1.5
        // m or less, and staying needs 2.5 m or less.
        if (who.ConsoleDistance > reachMetres)
            return TurretClaimReason.OutOfReach;

        // Side is checked last, so an invalid side never takes the seat.
        if (!TurretSides.IsValid(side))
            return TurretClaimReason.InvalidSide;

        OperatorClientId = sender;
        SelectedSide = side;
        return TurretClaimReason.Accepted;
    }

    /// <summary>Host-side voluntary release: only the current operator may free the
    /// seat, and freeing a seat already free is not success.</summary>
    public bool TryRelease(ulong sender)
    {
        // A free seat fails here too, so a NoOperator sender cannot pass the id comparison.
        if (OperatorClientId == NoOperator || sender != OperatorClientId)
            return false;

        OperatorClientId = NoOperator;
        return true;
    }

    /// <summary>
    /// Server-side release with no requesting client - the operator dropped, died, or walked
    /// past reach + slack. True when this call freed a held seat.
    /// </summary>
    public bool ForceRelease()
    {
        if (OperatorClientId == NoOperator)
            return false;

        OperatorClientId = NoOperator;
        return true;
    }

    /// <summary>
    /// Whether a held operator should be released: dead, without a console, or past reach
    /// PLUS the release slack (stepping back a little must not boot them).
    /// </summary>
    public static bool ShouldRelease(in TurretSenderFacts operatorFacts, float reachMetres)
    {
        if (!operatorFacts.Alive)
            return true;

        if (!operatorFacts.HasConsole)
            return true;

        // Strictly greater, so standing exactly at reach + slack keeps the seat.
        return operatorFacts.ConsoleDistance > reachMetres + ReleaseSlackMetres;
    }

    /// <summary>Which side the operator's view and fire follow. Operator-only, and only
    /// for a valid side.</summary>
    public bool TrySelect(ulong sender, TurretSide side)
    {
        if (OperatorClientId == NoOperator || sender != OperatorClientId)
            return false;

        if (!TurretSides.IsValid(side))
            return false;

        SelectedSide = side;
        return true;
    }

    /// <summary>
    /// Host-side aim for one side, clamped to the mounted layout's limits, degrees. Only the
    /// current operator may aim, and only at the side they selected. False for a stranger,
    /// another side, or a non-finite value.
    /// </summary>
    public bool TryApplyAim(ulong sender, TurretSide side, float yawDeg, float pitchDeg)
    {
        if (OperatorClientId == NoOperator || sender != OperatorClientId)
            return false;

        // Only the side being driven takes the aim: the inactive gun keeps its own aim.
        if (side != SelectedSide)
            return false;

        // Reject non-finite floats; NaN comparison holes otherwise leak through.
        if (!IsFinite(yawDeg) || !IsFinite(pitchDeg))
            return false;

        // Writes straight into the side's slots, so an accepted aim is always the clamped one.
        TurretWallMount.ClampAim(side, MountedLayout, yawDeg, pitchDeg, out _yaw[(byte)side], out _pitch[(byte)side]);
        return true;
    }

    /// <summary>
    /// Aims a side with no operator seated. Refuses while a player is seated or for an invalid
    /// side, same clamp as a live aim.
    /// </summary>
    public bool TryDebugAim(TurretSide side, float yawDeg, float pitchDeg)
    {
        // Only used with the seat free, so it can never fight a live operator's aim.
        if (OperatorClientId != NoOperator || !TurretSides.IsValid(side))
            return false;

        if (!IsFinite(yawDeg) || !IsFinite(pitchDeg))
            return false;

        TurretWallMount.ClampAim(side, MountedLayout, yawDeg, pitchDeg, out _yaw[(byte)side], out _pitch[(byte)side]);
        return true;
    }

    /// <summary>
    /// Host-side shot check for <paramref name="side"/>. Accepts only when every fact agrees:
    /// operator, selection, level ≥ 1, gun spawned, the sender alive and their console in reach,
    /// not in orbit, power online, no emergency protocol, and the gun's own cooldown elapsed.
    /// </summary>
    public ShipTurretShotReason EvaluateShot(
        ulong sender,
        TurretSide side,
        in TurretShipFacts ship,
        in TurretSenderFacts who,
        TurretSettings settings,
        float now)
    {
        // Order fixes which reason is reported when several fail; operator and side come first,
        // cooldown last.
        if (OperatorClientId == NoOperator || sender != OperatorClientId)
            return ShipTurretShotReason.NotOperator;

        // Fire only the gun the operator has selected.
        if (side != SelectedSide)
            return ShipTurretShotReason.SideNotSelected;

        if (ship.Level < 1)
            return ShipTurretShotReason.NotUnlocked;

        if (!ship.Spawned)
            return ShipTurretShotReason.NotSpawned;

        if (!who.Alive)
            return ShipTurretShotReason.OperatorDead;

        if (!who.HasConsole)
            return ShipTurretShotReason.NoConsole;

        // Reach here has no slack, so an operator kept in the seat by the slack still cannot fire
        // from past reach.
        if (who.ConsoleDistance > settings.ReachMetres)
            return ShipTurretShotReason.OutOfReach;

        // True while in the ship phase, which this reports as InOrbit.
        if (ship.InShipPhase)
            return ShipTurretShotReason.InOrbit;

        if (!ship.PowerOnline)
            return ShipTurretShotReason.PowerOffline;

        if (ship.Emergency)
            return ShipTurretShotReason.EmergencyProtocol;

        // THIS gun's cooldown only: the other gun cools on its own clock.
        if (now < _nextShotAt[(byte)side])
            return ShipTurretShotReason.CoolingDown;

        // Reaching this line means no state was changed; only TryShoot starts the cooldown.
        return ShipTurretShotReason.Accepted;
    }

    /// <summary>
    /// Apply the request's aim, then resolve the shot in one host step. The aim is applied
    /// whenever the operator may aim that side, even if the shot is then refused, so an
    /// accepted shot fires along the clamped bore. No ammo, no reload.
    /// <b>The aim->check->ray->write sequence must run with no yield between them.</b>
    /// </summary>
    public TurretShotOutcome TryShoot(
        ulong sender,
        TurretSide side,
        float yawHint,
        float pitchHint,
        in TurretShipFacts ship,
        in TurretSenderFacts who,
        TurretSettings settings,
        float now,
        ITurretMuzzle muzzle)
    {
        // Aim the side being fired FIRST so the outcome reflects the clamped bore, then
        // resolve the shot.
        TryApplyAim(sender, side, yawHint, pitchHint);

        // Its result is deliberately ignored in effect: a refused aim still lets the shot be
        // evaluated with the previous pose.
        ShipTurretShotReason reason = EvaluateShot(sender, side, in ship, in who, settings, now);
        if (reason != ShipTurretShotReason.Accepted)
            return TurretShotOutcome.Refused(reason);

        // The bore to fire along: the rig's gun ray for the side being driven.
        int i = (int)side;
        // No rig ray is reported as NotSpawned, and the cooldown is not started, so the gun can
        // try again at once.
        if (muzzle == null || !muzzle.TryGetRay(side, _yaw[i], _pitch[i], out Vector3 origin, out Vector3 direction))
            return TurretShotOutcome.Refused(ShipTurretShotReason.NotSpawned);

        // Cooldown starts only once a ray exists; with a 7 s cooldown at now = 100, the next shot
        // is allowed at 107.
        _nextShotAt[i] = now + settings.CooldownSeconds;
        return new TurretShotOutcome(ShipTurretShotReason.Accepted, origin, direction);
    }

    /// <summary>Reset the operator seat, the side, and every aim and cooldown.</summary>
    public void Reset()
    {
        OperatorClientId = NoOperator;
        // Port is the default side after a reset.
        SelectedSide = TurretSide.Port;
        for (int i = 0; i < 2; i++)
        {
            _yaw[i] = 0f;
            _pitch[i] = 0f;
            _nextShotAt[i] = 0f;
        }
    }

    /// <summary>
    /// True only for real numbers; NaN and both infinities are false.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>The result of one <see cref="ShipTurretAuthority.TryShoot"/>: the reason, and the
/// ray the shot travels along when it was accepted.</summary>
internal readonly struct TurretShotOutcome
{
    public readonly ShipTurretShotReason Reason;
    public readonly Vector3 Origin;
    public readonly Vector3 Direction;

    public TurretShotOutcome(ShipTurretShotReason reason, Vector3 origin, Vector3 direction)
    {
        Reason = reason;
        Origin = origin;
        Direction = direction;
    }

    /// <summary>
    /// Origin and direction are zero vectors; read them only when the reason is Accepted.
    /// </summary>
    public static TurretShotOutcome Refused(ShipTurretShotReason reason)
        => new TurretShotOutcome(reason, default, default);
}
