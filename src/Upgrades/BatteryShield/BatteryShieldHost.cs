using System;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.BatteryShield
{
    // Owns the host-authoritative damage hook on the external battery while the refit is owned.
    internal static class BatteryShieldHost
    {
        private static readonly BatteryShieldModifier Modifier = new BatteryShieldModifier();

        /// <summary>
        /// Installed means "our modifier is the one attached". A different modifier placed by other
        /// code counts as not installed.
        /// </summary>
        internal static bool Installed => ReferenceEquals(ExternalBatteryStation.DamageModifier, Modifier);

        internal static void Apply(int level, bool isHost)
        {
            bool wasInstalled = Installed;

            // The damage hook is host-authoritative; a client attaching it could predict a number the host
            // never applies.
            if (isHost && level >= 1)
            {
                ExternalBatteryStation.DamageModifier = Modifier;
            }
            else if (wasInstalled)
            {
                // The slot is cleared only if it holds our modifier, so a modifier installed by
                // other code is left in place.
                ExternalBatteryStation.DamageModifier = null;
            }

            // Logging happens only on a change of state, so repeated Apply calls at the same level
            // stay silent.
            if (Installed == wasInstalled)
            {
                return;
            }

            if (Installed)
            {
                ModuleLog.ShipSystems.LogInfo(
                    $"[ShipSystems.BatteryShield] Host shield installed (level {level}): damage x{BatteryShieldSettings.DamageFactor():0.00}, swing interval x{BatteryShieldSettings.AttackIntervalFactor():0.00}.");
            }
            else
            {
                ModuleLog.ShipSystems.LogInfo("[ShipSystems.BatteryShield] Host shield removed.");
            }
        }
    }

    // The live damage hook, attached only while the refit is owned and we are the host: factor applied per
    // hit, rounded up, never below one. The swing interval hook reads the same enabled state.
    internal sealed class BatteryShieldModifier : IBatteryDamageModifier
    {
        // Logs the applied swing interval when it changes, not every swing.
        private float _lastLoggedInterval = float.NaN;

        internal static int ScaleDamage(int damage, float factor)
        {
            // Zero and negative damage pass through unchanged. The floor of one applies only to
            // real hits.
            if (damage <= 0)
            {
                return damage;
            }

            factor = Math.Max(BatteryShieldSettings.MinDamageFactor, Math.Min(BatteryShieldSettings.MaxDamageFactor, factor));

            // Decimal keeps the boundary case stable: 0.1f's binary value times 20 lands a hair above 2.0,
            // which a double ceiling would round up to 3; decimal holds it and ceils cleanly to 2.
            decimal scaled = (decimal)damage * (decimal)factor;
            // Examples: damage 3 at factor 0.5 gives 1.5, which ceils to 2. Damage 1 at factor 0.1
            // gives 0.1, which ceils to 1.
            return Math.Max(1, (int)Math.Ceiling(scaled));
        }

        internal static float ScaleInterval(float seconds, float factor)
        {
            // The factor is clamped to 1-5, so the interval is never shortened. Example: 2 s at
            // factor 1.5 gives 3 s.
            factor = Math.Max(BatteryShieldSettings.MinAttackIntervalFactor, Math.Min(BatteryShieldSettings.MaxAttackIntervalFactor, factor));
            return seconds * factor;
        }

        public int ModifyDamage(int damage)
        {
            // The enabled check runs on every hit, so turning the refit off in config takes effect
            // without removing the hook.
            return BatteryShieldSettings.Enabled() ? ScaleDamage(damage, BatteryShieldSettings.DamageFactor()) : damage;
        }

        public float ModifyHitInterval(float seconds)
        {
            if (!BatteryShieldSettings.Enabled())
            {
                return seconds;
            }

            float factor = BatteryShieldSettings.AttackIntervalFactor();
            float scaled = ScaleInterval(seconds, factor);
            // An unchanged interval at factor 1 is not logged.
            if (scaled != seconds && scaled != _lastLoggedInterval)
            {
                _lastLoggedInterval = scaled;
                // Clamped again only so the logged factor matches the one ScaleInterval actually
                // used.
                factor = Math.Max(BatteryShieldSettings.MinAttackIntervalFactor, Math.Min(BatteryShieldSettings.MaxAttackIntervalFactor, factor));
                ModuleLog.ShipSystems.LogInfo(
                    $"[ShipSystems.BatteryShield] Monster swing interval {seconds:0.00}s -> {scaled:0.00}s (x{factor:0.00}).");
            }

            return scaled;
        }
    }
}
