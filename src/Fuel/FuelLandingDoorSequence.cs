/*
 * Wraps a coroutine and passes each of its steps through. It calls opened once, at the first
 * change from closed to open, checking doorsClosed after each step.
 */
using System;
using System.Collections;

namespace TelviVia.ShipSystems.Fuel;

internal static class FuelLandingDoorSequence
{
    internal static IEnumerator Observe(IEnumerator native, Func<bool> doorsClosed, Action opened)
    {
        var wasClosed = doorsClosed();
        var raised = false;
        // The finally block disposes the wrapped enumerator even if this wrapper is disposed
        // before it finishes.
        try
        {
            while (native.MoveNext())
            {
                var closedNow = doorsClosed();
                if (!raised && wasClosed && !closedNow)
                {
                    raised = true;
                    opened();
                }
                wasClosed = closedNow;
                yield return native.Current;
            }
        }
        finally
        {
            (native as IDisposable)?.Dispose();
        }
    }
}
