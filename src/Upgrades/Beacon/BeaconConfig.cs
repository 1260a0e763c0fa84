/*
 * Binds three BepInEx config entries for the roof floodlights and returns them together as one
 * BeaconTuning. Until Bind has run, Current falls back to BeaconTuning.Default, so BeaconEffect
 * can read it safely at any time.
 */
using System;
using BepInEx.Configuration;

namespace TelviVia.ShipSystems.Upgrades.Beacon
{
    // Personal floodlight tuning. Read on every presentation tick, so a config change lands
    // without a level change.
    internal static class BeaconConfig
    {
        /// <summary>
        /// Section and key together identify each saved value in the config file.
        /// </summary>
        private const string Section = "Ship Upgrades";

        private static ConfigEntry<float> _intensityMultiplier;
        private static ConfigEntry<float> _rangeMultiplier;
        private static ConfigEntry<float> _spinRpm;

        /// <summary>
        /// Builds a new struct from the three entries' current values on each read, so callers get
        /// all three numbers from the same moment.
        /// </summary>
        internal static BeaconTuning Current
        {
            get
            {
                // Null until Bind runs.
                if (_intensityMultiplier == null || _rangeMultiplier == null || _spinRpm == null)
                    return BeaconTuning.Default;
                return new BeaconTuning(
                    _intensityMultiplier.Value, _rangeMultiplier.Value, _spinRpm.Value);
            }
        }

        internal static void Bind(ConfigFile config)
        {
            // The bound defaults come from BeaconTuning.Default, so the unbound fallback and a
            // fresh config file agree: 2x intensity, 1.5x range, 12 rpm.
            var defaults = BeaconTuning.Default;
            _intensityMultiplier = config.Bind(Section, "Beacon Intensity Multiplier",
                defaults.IntensityMultiplier, new ConfigDescription(
                    "Brighter Floodlights level 1+: multiplies the roof floodlights' intensity. " +
                    "Visual only; each player's own value applies (not synced from the host).",
                    new AcceptableValueRange<float>(1f, 8f)));
            _rangeMultiplier = config.Bind(Section, "Beacon Range Multiplier",
                defaults.RangeMultiplier, new ConfigDescription(
                    "Brighter Floodlights level 1+: multiplies the roof floodlights' range. " +
                    "Visual only; each player's own value applies (not synced from the host).",
                    new AcceptableValueRange<float>(1f, 4f)));
            // At 6 degrees per rpm-second in BeaconRules, the default 12 rpm gives 72 degrees per
            // second, one turn every 5 seconds.
            _spinRpm = config.Bind(Section, "Beacon Spin RPM",
                defaults.SpinRpm, new ConfigDescription(
                    "Brighter Floodlights level 2: sweep speed of the roof floodlights in turns per " +
                    "minute; 0 keeps them still. Visual only; each player's own value applies (not " +
                    "synced from the host).",
                    new AcceptableValueRange<float>(0f, 60f)));
        }
    }
}
