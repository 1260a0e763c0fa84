/*
 * Encodes and decodes the turret's fixed-size network messages over generic writer and reader
 * structs. Each message type has a Write overload that emits its fields in a fixed order and a
 * TryRead overload that reads them back in the same order. TryRead stops at the first short or
 * invalid read and leaves the message at default. Writing does no validation; reading checks
 * sides, enum ranges and flags, and for state and shot-result messages also that floats are
 * finite. Shared helpers for sides, aim pairs, guns and vectors keep the layouts identical in both
 * directions.
 */
using System;
using UnityEngine;

namespace TelviVia.ShipSystems.Turret
{
    // Fixed-size encoding of the turret network messages.
    internal static class TurretWire
    {
        /// <summary>
        /// Sizes follow from one byte per side, enum or flag, four-byte floats and eight-byte
        /// ulongs. Aim is 1+4+4 = 9, state is 8+1+12+12+8 = 41, and a shot result is
        /// 8+1+1+1+1+12+12+8+4+12+12+4 = 76.
        /// </summary>
        internal const int OperatorRequestBytes = 2;
        internal const int AimBytes = 9;
        internal const int ShotRequestBytes = 9;
        internal const int StateBytes = 41;
        internal const int AimStateBytes = 9;
        internal const int ShotResultBytes = 76;

        /// <summary>
        /// Upper bounds checked on read: a reason or hit-kind byte above these, or a flight time
        /// above four seconds, rejects the whole shot result.
        /// </summary>
        private const byte MaxShotReason = 11;
        private const byte MaxHitKind = 2;
        private const float MaxFlightSeconds = 4f;

        internal static void Write<TW>(ref TW writer, in TurretOperatorRequestWire message) where TW : struct, ITurretWireWriter
        {
            writer.WriteByte((byte)message.Op);
            writer.WriteByte((byte)message.Side);
        }

        internal static bool TryRead<TR>(ref TR reader, out TurretOperatorRequestWire message) where TR : struct, ITurretWireReader
        {
            message = default;
            byte op, side;
            if (!reader.TryReadByte(out op) || !reader.TryReadByte(out side)) return false;

            // A release carries no meaningful side.
            if (op == (byte)TurretOperatorOp.Release)
            {
                message = new TurretOperatorRequestWire(TurretOperatorOp.Release, TurretSide.Port);
                return true;
            }
            // Claim and Select need a side that TurretSides.IsValid accepts, and any other op byte
            // fails the read.
            if ((op != (byte)TurretOperatorOp.Claim && op != (byte)TurretOperatorOp.Select) || !TurretSides.IsValid(side))
                return false;

            message = new TurretOperatorRequestWire((TurretOperatorOp)op, (TurretSide)side);
            return true;
        }

        internal static void Write<TW>(ref TW writer, in TurretAimWire message) where TW : struct, ITurretWireWriter
        {
            WriteSideAim(ref writer, message.Side, message.Yaw, message.Pitch);
        }

        internal static bool TryRead<TR>(ref TR reader, out TurretAimWire message) where TR : struct, ITurretWireReader
        {
            message = default;
            TurretSide side;
            float yaw, pitch;
            // Yaw and pitch are taken as read, NaN and infinity included; only the side byte is
            // validated.
            if (!TryReadSide(ref reader, out side) || !reader.TryReadFloat(out yaw) || !reader.TryReadFloat(out pitch))
                return false;
            message = new TurretAimWire(side, yaw, pitch);
            return true;
        }

        internal static void Write<TW>(ref TW writer, in TurretShotRequestWire message) where TW : struct, ITurretWireWriter
        {
            WriteSideAim(ref writer, message.Side, message.YawHint, message.PitchHint);
        }

        internal static bool TryRead<TR>(ref TR reader, out TurretShotRequestWire message) where TR : struct, ITurretWireReader
        {
            message = default;
            TurretSide side;
            float yawHint, pitchHint;
            // Same layout and checks as the aim message: a validated side followed by two floats
            // taken as read.
            if (!TryReadSide(ref reader, out side) || !reader.TryReadFloat(out yawHint) || !reader.TryReadFloat(out pitchHint))
                return false;
            message = new TurretShotRequestWire(side, yawHint, pitchHint);
            return true;
        }

        internal static void Write<TW>(ref TW writer, in TurretStateWire message) where TW : struct, ITurretWireWriter
        {
            writer.WriteULong(message.OperatorClientId);
            writer.WriteByte((byte)message.SelectedSide);
            WriteGun(ref writer, in message.Port);
            WriteGun(ref writer, in message.Starboard);
            // ReplyTo comes last, after both gun blocks, so a reader must consume port and then
            // starboard before reaching it.
            writer.WriteULong(message.ReplyTo);
        }

        internal static bool TryRead<TR>(ref TR reader, out TurretStateWire message) where TR : struct, ITurretWireReader
        {
            message = default;
            ulong operatorClientId;
            TurretSide selectedSide;
            TurretGunWire port, starboard;
            ulong replyTo;
            if (!reader.TryReadULong(out operatorClientId)
                || !TryReadSide(ref reader, out selectedSide)
                || !TryReadGun(ref reader, out port)
                || !TryReadGun(ref reader, out starboard)
                || !reader.TryReadULong(out replyTo))
                return false;
            message = new TurretStateWire(operatorClientId, selectedSide, in port, in starboard, replyTo);
            return true;
        }

        internal static void Write<TW>(ref TW writer, in TurretAimStateWire message) where TW : struct, ITurretWireWriter
        {
            WriteSideAim(ref writer, message.Side, message.Yaw, message.Pitch);
        }

        internal static bool TryRead<TR>(ref TR reader, out TurretAimStateWire message) where TR : struct, ITurretWireReader
        {
            message = default;
            TurretSide side;
            float yaw, pitch;
            // Unlike the TurretAimWire reader, this one rejects non-finite yaw and pitch.
            if (!TryReadSide(ref reader, out side) || !TryReadFinite(ref reader, out yaw) || !TryReadFinite(ref reader, out pitch))
                return false;
            message = new TurretAimStateWire(side, yaw, pitch);
            return true;
        }

        internal static void Write<TW>(ref TW writer, in TurretShotResultWire message) where TW : struct, ITurretWireWriter
        {
            writer.WriteULong(message.Requester);
            writer.WriteByte((byte)message.Side);
            writer.WriteByte((byte)(message.Accepted ? 1 : 0));
            writer.WriteByte((byte)message.Reason);
            writer.WriteByte((byte)message.HitKind);
            WriteVector(ref writer, message.Origin);
            WriteVector(ref writer, message.Direction);
            // The double has no writer method of its own. Its raw 64 bits go through WriteULong
            // and are turned back with Int64BitsToDouble on read, which keeps full precision.
            writer.WriteULong((ulong)BitConverter.DoubleToInt64Bits(message.LaunchServerTime));
            writer.WriteFloat(message.FlightSeconds);
            WriteVector(ref writer, message.BurstPoint);
            WriteVector(ref writer, message.BurstNormal);
            writer.WriteFloat(message.CooldownRemaining);
        }

        internal static bool TryRead<TR>(ref TR reader, out TurretShotResultWire message) where TR : struct, ITurretWireReader
        {
            message = default;
            ulong requester;
            TurretSide side;
            byte accepted, reason, hitKind;
            Vector3 origin, direction;
            ulong launchBits;
            float flightSeconds;
            Vector3 burstPoint, burstNormal;
            float cooldownRemaining;
            if (!reader.TryReadULong(out requester)
                || !TryReadSide(ref reader, out side)
                || !reader.TryReadByte(out accepted)
                || !reader.TryReadByte(out reason)
                || !reader.TryReadByte(out hitKind)
                || !TryReadVector(ref reader, out origin)
                || !TryReadVector(ref reader, out direction)
                || !reader.TryReadULong(out launchBits)
                || !TryReadFinite(ref reader, out flightSeconds)
                || !TryReadVector(ref reader, out burstPoint)
                || !TryReadVector(ref reader, out burstNormal)
                || !TryReadFinite(ref reader, out cooldownRemaining))
                return false;

            // Range checks run only after every field has been read. For example, an accepted byte
            // of 2 or a reason byte of 12 fails the read even though all 76 bytes were consumed.
            if (accepted > 1 || reason > MaxShotReason || hitKind > MaxHitKind) return false;

            double launchServerTime = BitConverter.Int64BitsToDouble((long)launchBits);
            // Launch time must be finite, and flight time must lie within 0 to 4 seconds
            // inclusive, so 4.5 is rejected.
            if (double.IsNaN(launchServerTime) || double.IsInfinity(launchServerTime)
                || flightSeconds < 0f || flightSeconds > MaxFlightSeconds)
                return false;

            message = new TurretShotResultWire(
                requester, side, accepted == 1, (ShipTurretShotReason)reason, (ShipTurretHitKind)hitKind,
                origin, direction, launchServerTime, flightSeconds, burstPoint, burstNormal, cooldownRemaining);
            return true;
        }

        private static void WriteSideAim<TW>(ref TW writer, TurretSide side, float yaw, float pitch) where TW : struct, ITurretWireWriter
        {
            writer.WriteByte((byte)side);
            writer.WriteFloat(yaw);
            writer.WriteFloat(pitch);
        }

        private static void WriteGun<TW>(ref TW writer, in TurretGunWire gun) where TW : struct, ITurretWireWriter
        {
            writer.WriteFloat(gun.Yaw);
            writer.WriteFloat(gun.Pitch);
            writer.WriteFloat(gun.CooldownRemaining);
        }

        private static bool TryReadGun<TR>(ref TR reader, out TurretGunWire gun) where TR : struct, ITurretWireReader
        {
            gun = default;
            float yaw, pitch, cooldownRemaining;
            if (!TryReadFinite(ref reader, out yaw) || !TryReadFinite(ref reader, out pitch) || !TryReadFinite(ref reader, out cooldownRemaining))
                return false;
            gun = new TurretGunWire(yaw, pitch, cooldownRemaining);
            return true;
        }

        private static void WriteVector<TW>(ref TW writer, Vector3 value) where TW : struct, ITurretWireWriter
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
        }

        private static bool TryReadVector<TR>(ref TR reader, out Vector3 value) where TR : struct, ITurretWireReader
        {
            value = default;
            float x, y, z;
            if (!TryReadFinite(ref reader, out x) || !TryReadFinite(ref reader, out y) || !TryReadFinite(ref reader, out z))
                return false;
            value = new Vector3(x, y, z);
            return true;
        }

        private static bool TryReadSide<TR>(ref TR reader, out TurretSide side) where TR : struct, ITurretWireReader
        {
            // Preset to Port so the out value is defined when the read fails.
            side = TurretSide.Port;
            byte raw;
            if (!reader.TryReadByte(out raw) || !TurretSides.IsValid(raw)) return false;
            side = (TurretSide)raw;
            return true;
        }

        private static bool TryReadFinite<TR>(ref TR reader, out float value) where TR : struct, ITurretWireReader
        {
            // Short-circuiting means the finiteness checks run only after a successful read; a
            // failed read and a non-finite value both return false.
            return reader.TryReadFloat(out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
