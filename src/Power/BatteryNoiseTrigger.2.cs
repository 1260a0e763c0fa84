/*
 * Chooses which outdoor listener reacts to a noise, and provides small time gates around that
 * choice. SelectTarget filters listeners by kind and state, skips any that already chase a
 * reachable player, and picks the nearest one that CanHear accepts. BatteryNoiseCooldown,
 * BatteryNoiseSenderThrottle and BatteryDoorNoiseWatch each hold their own timing state and are
 * cleared with Reset.
 */
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Power
{
    internal static class BatteryNoiseTrigger
    {
        internal static bool CanHear(in BatteryNoiseListener listener, in BatteryNoiseEvent noise, float hearingRange)
        {
            // A noise inside the closed ship with loudness below 0.9 never reaches an outdoor
            // listener.
            if (noise.InsideClosedShip && noise.Loudness < 0.9f && listener.Outdoor)
                return false;
            // Dogs use the noise's own range; other kinds use the supplied hearing range. Either
            // range is halved inside a closed ship, so a dog hearing a closed-ship noise of range
            // 20 needs a distance of 10 or less.
            float range = listener.Kind == BatterySaboteurKind.Dog ? noise.Range : hearingRange;
            if (noise.InsideClosedShip)
                range *= 0.5f;
            if (!(listener.Distance <= range))
                return false;
            // Dogs also need loudness of at least 0.25, halved when occluded. An occluded noise at
            // 0.4 gives 0.2 and fails, while one at 1.0 gives 0.5 and passes.
            if (listener.Kind == BatterySaboteurKind.Dog)
                return (listener.Occluded ? noise.Loudness * 0.5f : noise.Loudness) >= 0.25f;
            return true;
        }

        /// <summary>
        /// Returns the index into listeners, or -1 when none qualifies.
        /// </summary>
        internal static int SelectTarget(List<BatteryNoiseListener> listeners, in BatteryNoiseEvent noise, float hearingRange)
        {
            int chosen = -1;
            float best = float.PositiveInfinity;
            for (int i = 0; i < listeners.Count; i++)
            {
                var listener = listeners[i];
                bool actionable = listener.Kind == BatterySaboteurKind.Masked || listener.Kind == BatterySaboteurKind.Bundy ||
                                  listener.Kind == BatterySaboteurKind.Dog || listener.Kind == BatterySaboteurKind.Hawk;
                if (!actionable || !listener.Alive || !listener.Outdoor || listener.AlreadyTargeted)
                    continue;
                // The distance check comes before CanHear to skip farther listeners cheaply.
                // Because equal distances are skipped too, the earliest of equally near listeners
                // wins.
                if (listener.HasReachablePlayerTarget || listener.Distance >= best)
                    continue;
                if (!CanHear(in listener, in noise, hearingRange))
                    continue;
                chosen = i;
                best = listener.Distance;
            }
            return chosen;
        }

        /// <summary>
        /// Dogs count as engaged from the chase state up, and hawks in the threat state, even
        /// without a reachable player. Masked count only when both the state is 1 and a player is
        /// reachable.
        /// </summary>
        internal static bool HasReachablePlayerTarget(BatterySaboteurKind kind, int behaviourState,
            bool hasReachableTargetPlayer)
        {
            switch (kind)
            {
                case BatterySaboteurKind.Dog:
                    return behaviourState >= BatterySabotageDirector.DogChaseState || hasReachableTargetPlayer;
                case BatterySaboteurKind.Hawk:
                    return behaviourState == BatterySabotageDirector.HawkThreatState || hasReachableTargetPlayer;
                case BatterySaboteurKind.Masked:
                    return behaviourState == 1 && hasReachableTargetPlayer;
                default:
                    return hasReachableTargetPlayer;
            }
        }
    }

    internal sealed class BatteryNoiseCooldown
    {
        /// <summary>
        /// Starts at 0, so the cooldown is ready for any non-negative time until Consume is called.
        /// </summary>
        private float _readyAt;
        internal bool IsReady(float now) => now >= _readyAt;
        internal void Consume(float now, float seconds)
        {
            _readyAt = now + seconds;
        }
        internal void Reset()
        {
            _readyAt = 0f;
        }
    }

    internal sealed class BatteryDoorNoiseWatch
    {
        internal const float ArmGraceSeconds = 5f;
        private bool _armed;
        private bool _doorsClosed;
        private float _armedAt;

        /// <summary>True exactly once for an observed dispatch toggle.</summary>
        internal bool Observe(bool doorsClosed, bool armedContext, float now)
        {
            if (!armedContext)
            {
                _armed = false;
                _doorsClosed = doorsClosed;
                return false;
            }
            // The first armed call only records a baseline. A toggle before the 5 second grace has
            // passed still updates the stored state, so it is absorbed rather than reported later.
            // For example, armed at 10, a toggle at 12 returns false and a toggle at 16 returns
            // true.
            if (!_armed)
            {
                _armed = true;
                _armedAt = now;
                _doorsClosed = doorsClosed;
                return false;
            }
            bool toggled = doorsClosed != _doorsClosed;
            _doorsClosed = doorsClosed;
            return now - _armedAt >= ArmGraceSeconds && toggled;
        }

        internal void Reset()
        {
            _armed = false;
            _doorsClosed = false;
            _armedAt = 0f;
        }
    }

    internal sealed class BatteryNoiseSenderThrottle
    {
        private readonly Dictionary<ulong, float> _readyAt = new Dictionary<ulong, float>(64);

        /// <summary>
        /// Rejected calls do not extend the window. Each distinct sender keeps an entry until
        /// Reset.
        /// </summary>
        internal bool TryAccept(ulong sender, float now, float seconds)
        {
            if (_readyAt.TryGetValue(sender, out float readyAt) && now < readyAt)
                return false;
            _readyAt[sender] = now + seconds;
            return true;
        }

        internal void Reset()
        {
            _readyAt.Clear();
        }
    }
}
