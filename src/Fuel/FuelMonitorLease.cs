using System;
using ZENRIRIXCore.Modules.Monitor;

namespace TelviVia.ShipSystems.Fuel;

// One screen: one request, one lease, claimed on the power monitor at Player priority.
internal sealed class FuelMonitorLease
{
    internal const string OwnerId = "PririVia:FuelMonitor";

    private readonly MonitorLeaseRequest _request;
    private MonitorLease _lease;

    internal FuelMonitorLease(Action displaced)
    {
        // Claims "monitor.power" at Player priority; displaced is called when the arbiter takes
        // the screen away.
        _request = new MonitorLeaseRequest(
            OwnerId,
            "monitor.power",
            MonitorPriority.Player,
            null,
            0f,
            false,
            "ship fuel readout",
            displaced);
    }

    internal MonitorLease Lease => _lease;

    // Held but not winning: a stronger claimant currently owns the screen.
    internal bool OutrankedByStrongerClaimant => _lease is { IsHeld: true, IsWinner: false };

    internal void Ensure()
    {
        // A held lease, whether winning or queued, is kept instead of reacquiring it.
        if (_lease is { IsHeld: true })
        {
            return;
        }

        _lease = MonitorArbiter.Acquire(_request, out MonitorLeaseOutcome outcome);
        // Only Won or Queued keeps the lease; every other outcome drops it so the next Ensure
        // retries.
        if (outcome is not (MonitorLeaseOutcome.Won or MonitorLeaseOutcome.Queued))
        {
            _lease = null;
        }
    }

    // Releases our own lease via its own token, then anything else still held under our owner id.
    internal void ReleaseAll()
    {
        if (_lease != null)
        {
            MonitorArbiter.Release(_lease);
            _lease = null;
        }

        // Also clears leases under the owner id that this instance no longer tracks.
        if (MonitorArbiter.HoldsAnyLease(OwnerId))
        {
            MonitorArbiter.ReleaseAll(OwnerId);
        }
    }
}
