/*
 * Keeps the battery shield's tunables as replaceable delegates. The static constructor sets each
 * one to return its built-in constant, and callers invoke the delegate on every read, so a
 * replacement takes effect on the next read.
 */
using System;

namespace TelviVia.ShipSystems.Upgrades.BatteryShield
{
    // Seams over the shield's settings so values can be set without the config system; Reset restores
    // the built-in defaults.
    internal static class BatteryShieldSettings
    {
        internal const bool DefaultEnabled = true;
        internal const float DefaultDamageFactor = 0.5f;
        internal const float MinDamageFactor = 0.1f;
        internal const float MaxDamageFactor = 1f;
        internal const float DefaultAttackIntervalFactor = 1.5f;
        internal const float MinAttackIntervalFactor = 1f;
        internal const float MaxAttackIntervalFactor = 5f;
        internal const bool DefaultFieldVisible = true;
        internal const float DefaultHumVolume = 0.35f;
        internal const float MinHumVolume = 0f;
        internal const float MaxHumVolume = 1f;

        /// <summary>
        /// A delegate set to null makes the next Invoke throw, so replace it rather than clear it.
        /// </summary>
        internal static Func<bool> Enabled;
        internal static Func<float> DamageFactor;
        internal static Func<float> AttackIntervalFactor;
        internal static Func<bool> FieldVisible;
        internal static Func<float> HumVolume;

        static BatteryShieldSettings()
        {
            Reset();
        }

        /// <summary>
        /// Overwrites all five delegates at once, discarding any earlier replacements.
        /// </summary>
        internal static void Reset()
        {
            Enabled = () => DefaultEnabled;
            DamageFactor = () => DefaultDamageFactor;
            AttackIntervalFactor = () => DefaultAttackIntervalFactor;
            FieldVisible = () => DefaultFieldVisible;
            HumVolume = () => DefaultHumVolume;
        }
    }
}
