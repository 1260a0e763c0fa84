using System;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Turret;

internal static class TurretPeerRules
{
    // The host's cooldown setting never goes past this (ShipTurretConfig's range), so a longer
    // remainder can only be a broken value.
    private const float MaxCooldownSeconds = 30f;

    /// <summary>
    /// The host clamps aims to the layout it mounted. A peer that mounted another layout (its
    /// rebuild still running, or its own layout choice) shows the aim inside its own limits, so
    /// a gun never appears in a pose its own wall forbids. Everything else passes through.
    /// </summary>
    internal static TurretStateWire Mirror(ShipLayoutType layout, in TurretStateWire received)
    {
        TurretGunWire port = MirrorGun(TurretSide.Port, layout, in received.Port);
        TurretGunWire starboard = MirrorGun(TurretSide.Starboard, layout, in received.Starboard);
        return new TurretStateWire(received.OperatorClientId, received.SelectedSide, in port, in starboard, received.ReplyTo);
    }

    internal static TurretAimStateWire Mirror(ShipLayoutType layout, in TurretAimStateWire received)
    {
        TurretWallMount.ClampAim(received.Side, layout, received.Yaw, received.Pitch, out float yaw, out float pitch);
        return new TurretAimStateWire(received.Side, yaw, pitch);
    }

    /// <summary>
    /// Seconds of cooldown to add to the local clock: never negative and never past the longest
    /// cooldown the host can set.
    /// </summary>
    internal static float Cooldown(float cooldownRemaining)
    {
        if (float.IsNaN(cooldownRemaining)) return 0f;
        return Math.Max(0f, Math.Min(MaxCooldownSeconds, cooldownRemaining));
    }

    /// <summary>
    /// The local operator sees their own pick at once, before the host confirms it; everyone else
    /// sees the host's.
    /// </summary>
    internal static TurretSide DisplayedSide(bool localOperating, TurretSide localSide, TurretSide hostSide)
    {
        return localOperating ? localSide : hostSide;
    }

    private static TurretGunWire MirrorGun(TurretSide side, ShipLayoutType layout, in TurretGunWire gun)
    {
        TurretWallMount.ClampAim(side, layout, gun.Yaw, gun.Pitch, out float yaw, out float pitch);
        return new TurretGunWire(yaw, pitch, gun.CooldownRemaining);
    }
}
