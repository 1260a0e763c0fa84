using UnityEngine;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Per-frame time budget for the battery sabotage tick stages, with timing reports.
/// </summary>
internal sealed class BatteryFailureStageBudget
{
    internal const double FrameBudgetMilliseconds = 2.5;

    /// <summary>
    /// Both frame fields start at -1, which is never a real frame, so the first call resets the
    /// budget.
    /// </summary>
    private int _frame = -1;
    private int _deferredFrame = -1;
    private double _spentMilliseconds;

    /// <summary>
    /// Skip further stages for the rest of the current frame.
    /// </summary>
    internal void DeferThisFrame()
    {
        _deferredFrame = Time.frameCount;
    }

    /// <summary>
    /// True when this frame still has budget for another stage. A deferred or depleted
    /// frame returns false.
    /// </summary>
    internal bool TryBegin(out long start)
    {
        start = 0;
        int frame = Time.frameCount;
        if (frame == _deferredFrame) return false;
        if (frame != _frame)
        {
            _frame = frame;
            _spentMilliseconds = 0;
        }
        else if (_spentMilliseconds >= FrameBudgetMilliseconds)
        {
            return false;
        }
        start = System.Diagnostics.Stopwatch.GetTimestamp();
        return true;
    }

    internal void End(string stage, long start, string detail = null)
    {
        _spentMilliseconds += Report(stage, start, detail);
    }

    /// <summary>
    /// Logs the elapsed time of a stage and returns it in milliseconds.
    /// </summary>
    internal static double Report(string stage, long start, string detail = null)
    {
        // Stopwatch ticks are converted to milliseconds using the platform frequency.
        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0
            / System.Diagnostics.Stopwatch.Frequency;
        TelviVia.Bootstrap.ShipSystemsBootstrap.Log?.LogInfo(detail == null
            ? $"[MITEZOShipSystems.Perf] Battery.Tick.Sabotage.{stage} frame={Time.frameCount} took {ms:0.00}ms."
            : $"[MITEZOShipSystems.Perf] Battery.Tick.Sabotage.{stage} frame={Time.frameCount} took {ms:0.00}ms ({detail}).");
        return ms;
    }
}
