using UnityEngine;

namespace TelviVia.ShipSystems.Turret
{
    // The messages are plain values: TurretWire owns the byte layout and the checks, so these
    // hold no logic. Field order matches the write order in TurretWire.

    /// <summary>Client to host: claim the seat, release it, or select a side (2 bytes).</summary>
    internal readonly struct TurretOperatorRequestWire
    {
        internal readonly TurretOperatorOp Op;
        internal readonly TurretSide Side;

        internal TurretOperatorRequestWire(TurretOperatorOp op, TurretSide side)
        {
            Op = op;
            Side = side;
        }
    }

    /// <summary>Client to host: the operator's aim for one gun (9 bytes).</summary>
    internal readonly struct TurretAimWire
    {
        internal readonly TurretSide Side;
        internal readonly float Yaw;
        internal readonly float Pitch;

        internal TurretAimWire(TurretSide side, float yaw, float pitch)
        {
            Side = side;
            Yaw = yaw;
            Pitch = pitch;
        }
    }

    /// <summary>
    /// Client to host: fire one gun (9 bytes). The angles are only hints; the host clamps them and
    /// fires along its own bore.
    /// </summary>
    internal readonly struct TurretShotRequestWire
    {
        internal readonly TurretSide Side;
        internal readonly float YawHint;
        internal readonly float PitchHint;

        internal TurretShotRequestWire(TurretSide side, float yawHint, float pitchHint)
        {
            Side = side;
            YawHint = yawHint;
            PitchHint = pitchHint;
        }
    }

    /// <summary>One gun inside a full state (12 bytes).</summary>
    internal readonly struct TurretGunWire
    {
        internal readonly float Yaw;
        internal readonly float Pitch;
        internal readonly float CooldownRemaining;

        internal TurretGunWire(float yaw, float pitch, float cooldownRemaining)
        {
            Yaw = yaw;
            Pitch = pitch;
            CooldownRemaining = cooldownRemaining;
        }
    }

    /// <summary>
    /// Host to clients: the seat, the selected side and both guns (41 bytes). ReplyTo names the
    /// client whose claim this answers, or no one.
    /// </summary>
    internal readonly struct TurretStateWire
    {
        internal readonly ulong OperatorClientId;
        internal readonly TurretSide SelectedSide;
        internal readonly TurretGunWire Port;
        internal readonly TurretGunWire Starboard;
        internal readonly ulong ReplyTo;

        internal TurretStateWire(ulong operatorClientId, TurretSide selectedSide, in TurretGunWire port, in TurretGunWire starboard, ulong replyTo)
        {
            OperatorClientId = operatorClientId;
            SelectedSide = selectedSide;
            Port = port;
            Starboard = starboard;
            ReplyTo = replyTo;
        }
    }

    /// <summary>Host to clients: the aim the host holds for one gun (9 bytes).</summary>
    internal readonly struct TurretAimStateWire
    {
        internal readonly TurretSide Side;
        internal readonly float Yaw;
        internal readonly float Pitch;

        internal TurretAimStateWire(TurretSide side, float yaw, float pitch)
        {
            Side = side;
            Yaw = yaw;
            Pitch = pitch;
        }
    }

    /// <summary>
    /// Host to clients: how one shot request was resolved (76 bytes). A refused shot carries zero
    /// vectors and only the reason and the cooldown mean anything.
    /// </summary>
    internal readonly struct TurretShotResultWire
    {
        internal readonly ulong Requester;
        internal readonly TurretSide Side;
        internal readonly bool Accepted;
        internal readonly ShipTurretShotReason Reason;
        internal readonly ShipTurretHitKind HitKind;
        internal readonly Vector3 Origin;
        internal readonly Vector3 Direction;
        internal readonly double LaunchServerTime;
        internal readonly float FlightSeconds;
        internal readonly Vector3 BurstPoint;
        internal readonly Vector3 BurstNormal;
        internal readonly float CooldownRemaining;

        internal TurretShotResultWire(
            ulong requester,
            TurretSide side,
            bool accepted,
            ShipTurretShotReason reason,
            ShipTurretHitKind hitKind,
            Vector3 origin,
            Vector3 direction,
            double launchServerTime,
            float flightSeconds,
            Vector3 burstPoint,
            Vector3 burstNormal,
            float cooldownRemaining)
        {
            Requester = requester;
            Side = side;
            Accepted = accepted;
            Reason = reason;
            HitKind = hitKind;
            Origin = origin;
            Direction = direction;
            LaunchServerTime = launchServerTime;
            FlightSeconds = flightSeconds;
            BurstPoint = burstPoint;
            BurstNormal = burstNormal;
            CooldownRemaining = cooldownRemaining;
        }
    }
}
