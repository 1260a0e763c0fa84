using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.Beacon
{
    // Pure decisions: the bright level is 1 and up with the lights on and power live; the sweep
    // is level 2 and up, likewise gated on lights and power.
    internal static class BeaconRules
    {
        internal const int BrightLevel = 1;
        internal const int SweepLevel = 2;

        // Names the rig is resolved by:
        internal const string LampPrefix = "Floodlight";
        internal const string CrossBarName = "Cube.006";

        // Spin rate is in turns per minute, independent of frame rate: 1 rpm = 6 degrees per second.
        private const float DegreesPerRpmSecond = 6f;

        internal static bool IsBright(int level, bool lightsOn, bool powerOnline)
            => level >= BrightLevel && lightsOn && powerOnline;
        /// <summary>
        /// Sweeping implies bright, so a spinning rig is always at the bright values.
        /// </summary>
        internal static bool IsSweeping(int level, bool lightsOn, bool powerOnline)
            => level >= SweepLevel && IsBright(level, lightsOn, powerOnline);

        // One spin step, wrapped into [0, 360).
        internal static float AdvanceYaw(float yawDegrees, float spinRpm, float deltaTime)
        {
            // A zero or negative step leaves the yaw where it is.
            if (deltaTime <= 0f || spinRpm <= 0f) return yawDegrees;
            // Example: yaw 350 at 12 rpm over 0.5 s gives 350 + 36 = 386, which wraps to 26.
            var next = (yawDegrees + spinRpm * DegreesPerRpmSecond * deltaTime) % 360f;
            if (next < 0f) next += 360f;
            // Float rounding can land exactly on 360, which is folded to 0.
            return next < 360f ? next : 0f;
        }
    }
}
