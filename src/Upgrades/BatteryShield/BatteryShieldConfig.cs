/*
 * Binds the Battery Shield config entries under one section, with the two factors and the hum
 * volume limited to ranges taken from BatteryShieldSettings. It then points BatteryShieldSettings'
 * delegates at those entries. Each delegate reads its entry on every call, so an edited value
 * takes effect on the next read without rebinding. The refit's on/off switch comes from the
 * bootstrap's per-refit entry, not from this section.
 */
using BepInEx.Configuration;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.BatteryShield
{
    // Battery Shield's config surface and the settings it backs.
    internal static class BatteryShieldConfig
    {
        private const string Section = "Ship Upgrades: Battery Shield";

        /// <summary>
        /// These stay null until Bind runs. The settings delegates read them, so the delegates only
        /// work after Bind.
        /// </summary>
        internal static ConfigEntry<float> DamageFactor;
        internal static ConfigEntry<float> AttackIntervalFactor;
        internal static ConfigEntry<bool> FieldVisible;
        internal static ConfigEntry<float> HumVolume;

        internal static void Bind(ConfigFile config)
        {
            // AcceptableValueRange makes BepInEx clamp an out-of-range saved value to the min/max
            // when it loads.
            DamageFactor = config.Bind(
                Section,
                "Damage Factor",
                BatteryShieldSettings.DefaultDamageFactor,
                new ConfigDescription(
                    "Host multiplier on every hit to the external battery while the Battery Shield refit is owned and enabled (0.1-1); results round up, so a hit never drops to zero.",
                    new AcceptableValueRange<float>(BatteryShieldSettings.MinDamageFactor, BatteryShieldSettings.MaxDamageFactor)));
            AttackIntervalFactor = config.Bind(
                Section,
                "Attack Interval Factor",
                BatteryShieldSettings.DefaultAttackIntervalFactor,
                new ConfigDescription(
                    "Host multiplier on the seconds between monster damage pulses on the battery while the Battery Shield refit is owned and enabled (1-5); scales Battery/Monster Hit Interval.",
                    new AcceptableValueRange<float>(BatteryShieldSettings.MinAttackIntervalFactor, BatteryShieldSettings.MaxAttackIntervalFactor)));
            // FieldVisible has no range, so it uses the plain-string description overload.
            FieldVisible = config.Bind(
                Section,
                "Field Visible",
                BatteryShieldSettings.DefaultFieldVisible,
                "Locally show the translucent shield field and its hit pulse around the battery; the emitter, its hum and the host's protection stay either way.");
            HumVolume = config.Bind(
                Section,
                "Hum Volume",
                BatteryShieldSettings.DefaultHumVolume,
                new ConfigDescription(
                    "Local volume of the shield emitter's looping hum (0-1); zero mutes it.",
                    new AcceptableValueRange<float>(BatteryShieldSettings.MinHumVolume, BatteryShieldSettings.MaxHumVolume)));

            // The lambda below captures this entry, so later toggles are seen without rebinding.
            ConfigEntry<bool> enabledEntry = ShipSystemsBootstrap.GetRefitEnabledEntry(ShipUpgradeId.BatteryShield);
            // A missing entry reads as enabled: with a null entry, `?.Value` yields null and `??
            // true` turns that into true.
            BatteryShieldSettings.Enabled = () => enabledEntry?.Value ?? true;
            BatteryShieldSettings.DamageFactor = () => DamageFactor.Value;
            BatteryShieldSettings.AttackIntervalFactor = () => AttackIntervalFactor.Value;
            BatteryShieldSettings.FieldVisible = () => FieldVisible.Value;
            BatteryShieldSettings.HumVolume = () => HumVolume.Value;
        }
    }
}
