using System;

namespace TelviVia.ShipSystems.Fuel;

// Displayed fuel value: rises to the real value at once and falls toward it one unit
// per step.
internal sealed class FuelReadoutAnimation
{
    internal const float StepSeconds = 1f / 30f;

    private float _target;
    private float _nextStepAt;
    private bool _initialized;

    internal float Value { get; private set; }

    internal bool IsInitialized => _initialized;

    internal float Sample(float fuel, float capacity, float now)
    {
        if (float.IsNaN(fuel) || float.IsInfinity(fuel)
            || float.IsNaN(capacity) || float.IsInfinity(capacity)
            || capacity <= 0f)
        {
            // Invalid input or a non-positive capacity leaves the shown value unchanged.
            return Value;
        }

        // The target is clamped to [0, capacity].
        float safe = Math.Max(0f, Math.Min(fuel, capacity));
        if (!_initialized)
        {
            Value = _target = safe;
            _initialized = true;
            return Value;
        }

        // A capacity cut pulls the readout under the new ceiling at once.
        Value = Math.Min(Value, capacity);

        if (safe != _target)
        {
            _target = safe;
            // A new target allows the next down-step immediately instead of waiting out the last
            // interval.
            _nextStepAt = now;
        }

        if (_target > Value)
        {
            Value = _target;
        }
        else if (Value > _target && now + 1e-5f >= _nextStepAt)
        {
            Value = Math.Max(_target, Value - 1f);
            _nextStepAt = now + StepSeconds;
        }

        return Value;
    }

    /// <summary>
    /// The next sample snaps straight to the real value.
    /// </summary>
    internal void Reset() => _initialized = false;
}
