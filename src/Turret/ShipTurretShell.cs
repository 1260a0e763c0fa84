using System;
using UnityEngine;

namespace TelviVia.ShipSystems.Turret
{
    /// <summary>
    /// Closed-form ballistic arc for the tracer shell. Server and watchers evaluate the same
    /// projection from the same launch frame; no Rigidbody is involved.
    /// </summary>
    internal static class ShipTurretShell
    {
        /// <summary>Muzzle speed of the tracer once it leaves the barrel.</summary>
        internal const float MuzzleSpeedMetresPerSecond = 62.5f;

        /// <summary>
        /// The first stretch of travel stays flat before gravity drop begins.
        /// </summary>
        internal const float FlatTravelMetres = 30f;

        /// <summary>Gravity multiplier once past <see cref="FlatTravelMetres"/>.</summary>
        internal const float DropGravityScale = 2.5f;

        /// <summary>Integration step used to derive the arc's lifetime.</summary>
        internal const float StepSeconds = 0.02f;

        /// <summary>Safety cap on tracer flight time.</summary>
        internal const float MaxFlightSeconds = 4f;

        /// <summary>Tracer range cap along the arc.</summary>
        internal const float MaxTravelMetres = 150f;

        /// <summary>
        /// 30 / 62.5 = 0.48 s of flat flight.
        /// </summary>
        internal const float FlatSeconds = FlatTravelMetres / MuzzleSpeedMetresPerSecond;

        /// <summary>
        /// Closed-form position on the shell's arc at <paramref name="seconds"/> of flight:
        /// straight along the aim direction at <see cref="MuzzleSpeedMetresPerSecond"/>, plus a
        /// drop of <paramref name="gravity"/> scaled by <see cref="DropGravityScale"/> once past
        /// <see cref="FlatSeconds"/>.
        /// </summary>
        internal static Vector3 PositionAt(
            Vector3 origin,
            Vector3 direction,
            Vector3 gravity,
            float seconds)
        {
            // Negative times are clamped to 0, so the shell never sits behind the origin.
            var clamped = seconds > 0f ? seconds : 0f;
            // A zero, NaN or infinite direction becomes (0,0,0), and the shell then only drops
            // from the origin.
            Unit(direction, out var dx, out var dy, out var dz);
            var along = MuzzleSpeedMetresPerSecond * clamped;
            var postflat = clamped > FlatSeconds ? clamped - FlatSeconds : 0f;

            // Drop counts only time past FlatSeconds. At t = 1.48 s, postflat = 1 and drop = 0.5 ×
            // 2.5 × 1 = 1.25, so a gravity of (0,-9.81,0) gives -12.26 m.
            var drop = 0.5f * DropGravityScale * postflat * postflat;
            return new Vector3(
                origin.x + dx * along + gravity.x * drop,
                origin.y + dy * along + gravity.y * drop,
                origin.z + dz * along + gravity.z * drop);
        }

        /// <summary>
        /// Duration of the whole arc: the time at which the path covers
        /// <see cref="MaxTravelMetres"/>, capped at <see cref="MaxFlightSeconds"/>, found by
        /// stepping the arc in <see cref="StepSeconds"/> increments.
        /// </summary>
        internal static float LifetimeSeconds(Vector3 direction, Vector3 gravity)
        {
            var origin = Vector3.zero;
            var previous = origin;
            var horizontal = 0f;
            // The loop ends at the MaxFlightSeconds cap or at 150 m of path. Flat flight alone
            // covers 150 m in 2.4 s, and drop lengthens the path, so range usually ends it first.
            for (var i = 0; ; i++)
            {
                var t = StepTime(i, MaxFlightSeconds);
                if (t >= MaxFlightSeconds)
                {
                    return MaxFlightSeconds;
                }

                var nextTime = StepTime(i + 1, MaxFlightSeconds);
                var point = PositionAt(origin, direction, gravity, nextTime);
                var segment = Distance(previous, point);
                // Zero-length segments are skipped to avoid dividing by zero below.
                if (segment > 0f && horizontal + segment >= MaxTravelMetres)
                {
                    // The final segment is interpolated linearly, so the lifetime falls between
                    // steps rather than on one.
                    return t + (MaxTravelMetres - horizontal) / segment * (nextTime - t);
                }

                horizontal += segment;
                previous = point;
            }
        }

        /// <summary>
        /// Arc time of integration step <paramref name="index"/>, snapped to
        /// <paramref name="lifetimeSeconds"/> once it would run past the lifetime.
        /// </summary>
        internal static float StepTime(int index, float lifetimeSeconds)
        {
            var t = index * StepSeconds;
            // Snaps within 0.0002 s of the end. For example, 200 × 0.02 can round just off 4.0 and
            // still lands exactly on the lifetime.
            return t >= lifetimeSeconds - 0.0002f ? lifetimeSeconds : t;
        }

        /// <summary>
        /// Flight time for a late joiner: server time since launch, clamped into the arc.
        /// </summary>
        internal static float ElapsedOnArrival(
            double serverNow,
            double launchServerTime,
            float flightSeconds)
        {
            var elapsed = serverNow - launchServerTime;
            // The negated test also sends NaN to 0.
            if (!(elapsed > 0d))
            {
                return 0f;
            }

            return elapsed < flightSeconds ? (float)elapsed : flightSeconds;
        }

        private static void Unit(Vector3 direction, out float x, out float y, out float z)
        {
            var length = Math.Sqrt((double)direction.x * direction.x + (double)direction.y * direction.y + (double)direction.z * direction.z);
            // The negated test also catches a NaN length.
            if (!(length >= 0.00001d) || double.IsInfinity(length))
            {
                x = 0f;
                y = 0f;
                z = 0f;
                return;
            }

            x = (float)(direction.x / length);
            y = (float)(direction.y / length);
            z = (float)(direction.z / length);
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            double dx = b.x - a.x;
            double dy = b.y - a.y;
            double dz = b.z - a.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
