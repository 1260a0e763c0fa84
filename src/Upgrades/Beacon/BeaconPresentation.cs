using System;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.Beacon
{
    // Brighter Floodlights presentation over the floodlights rig: every lamp's range and
    // intensity follow the installed level, and level 2 spins the rig.
    internal sealed class BeaconPresentation
    {
        internal bool HasLiveRig => _rig != null && _rig.IsValid;
        internal int Level { get; private set; }
        // Current yaw applied to the rig — the start of the next spin step.
        internal float Yaw { get; private set; }

        private IBeaconRig _rig;
        private float[] _baseRange;
        private float[] _baseIntensity;
        private float _writtenIntensityMultiplier = 1f;
        private float _writtenRangeMultiplier = 1f;

        internal void Attach(IBeaconRig rig)
        {
            // Reattaching the same rig keeps its captured base values. Recapturing them would read
            // values that already carry a multiplier.
            if (rig != null && ReferenceEquals(rig, _rig)) return;
            Restore();
            if (rig == null) return;
            var n = rig.LampCount;
            _baseRange = new float[n];
            _baseIntensity = new float[n];
            for (var i = 0; i < n; i++)
            {
                _baseRange[i] = rig.GetRange(i);
                _baseIntensity[i] = rig.GetIntensity(i);
            }
            _rig = rig;
            Yaw = 0f;
            // The lamps carry their base values; no multiplier is written yet.
            _writtenIntensityMultiplier = 1f;
            _writtenRangeMultiplier = 1f;
        }

        internal void Apply(int level, bool lightsOn, bool powerOnline, BeaconTuning tuning)
        {
            Level = Math.Max(0, level);
            // A zero-time tick writes the lamps now without moving the yaw.
            Tick(0f, lightsOn, powerOnline, tuning);
        }

        // Per frame: presentation follows the live lights switch and ship power.
        internal void Tick(float deltaTime, bool lightsOn, bool powerOnline, BeaconTuning tuning)
        {
            var rig = _rig;
            if (rig == null) return;
            // A rig that has gone invalid is released and its values restored.
            if (!rig.IsValid)
            {
                Restore();
                return;
            }
            // A hidden rig keeps its last written values, and its yaw stays frozen.
            if (!rig.IsShown) return;
            var bright = BeaconRules.IsBright(Level, lightsOn, powerOnline);
            var intensityMultiplier = bright ? tuning.IntensityMultiplier : 1f;
            var rangeMultiplier = bright ? tuning.RangeMultiplier : 1f;
            // Lamps are written only when a multiplier changes, not on every frame.
            if (intensityMultiplier != _writtenIntensityMultiplier
                || rangeMultiplier != _writtenRangeMultiplier)
            {
                for (var i = 0; i < _baseRange.Length; i++)
                {
                    // A multiplier of exactly 1 writes the captured base unchanged, with no
                    // rounding.
                    var range = rangeMultiplier == 1f ? _baseRange[i] : _baseRange[i] * rangeMultiplier;
                    var intensity = intensityMultiplier == 1f ? _baseIntensity[i] : _baseIntensity[i] * intensityMultiplier;
                    rig.SetLamp(i, range, intensity);
                }
                _writtenIntensityMultiplier = intensityMultiplier;
                _writtenRangeMultiplier = rangeMultiplier;
            }
            if (BeaconRules.IsSweeping(Level, lightsOn, powerOnline) && tuning.SpinRpm > 0f)
            {
                // Only a changed yaw is written to the rig.
                var next = BeaconRules.AdvanceYaw(Yaw, tuning.SpinRpm, deltaTime);
                if (next != Yaw)
                {
                    Yaw = next;
                    rig.SetYaw(next);
                }
            }
            else if (Yaw != 0f)
            {
                Yaw = 0f;
                rig.SetYaw(0f);
            }
        }

        /// <summary>
        /// Writes the captured base values back and detaches. It is safe to call with no rig
        /// attached.
        /// </summary>
        internal void Restore()
        {
            var rig = _rig;
            if (rig != null)
            {
                for (var i = 0; i < _baseRange.Length; i++)
                    rig.SetLamp(i, _baseRange[i], _baseIntensity[i]);
                rig.SetYaw(0f);
            }
            _rig = null;
            _baseRange = null;
            _baseIntensity = null;
            _writtenIntensityMultiplier = 1f;
            _writtenRangeMultiplier = 1f;
            Level = 0;
            Yaw = 0f;
        }
    }

    // Personal tuning for Brighter Floodlights: intensity and range multipliers for the bright
    // level, plus the level-2 spin rate. Visual only.
    internal readonly struct BeaconTuning
    {
        internal readonly float IntensityMultiplier;      // [1f, 8f]
        internal readonly float RangeMultiplier;          // [1f, 4f]
        internal readonly float SpinRpm;                  // [0f, 60f]

        internal BeaconTuning(float intensityMultiplier, float rangeMultiplier, float spinRpm)
        {
            IntensityMultiplier = intensityMultiplier;
            RangeMultiplier = rangeMultiplier;
            SpinRpm = spinRpm;
        }

        /// <summary>
        /// The default doubles intensity, raises range by half, and sweeps at 12 rpm, which is 72
        /// degrees per second.
        /// </summary>
        internal static BeaconTuning Default => new BeaconTuning(2f, 1.5f, 12f);
    }
}
