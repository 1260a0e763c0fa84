using System;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// The ledger-change and layout-operation contract shared by every refit
    /// effect. Mutations (purchase, remove, sync) notify the owner after their
    /// ledger changes; layout builders and rebuilds wrap their refit-terminal
    /// calls; a ledger change is applied by its own notification only when no
    /// layout operation started during it.
    /// </summary>
    internal sealed class RefitEffectLifecycle
    {
        private readonly RefitLedger _ledger;
        private readonly Func<ShipUpgradeId, bool> _hostEnabled;
        private readonly Func<RefitEffectContext> _context;

        // Layout operations started so far.
        private int _operations;

        internal RefitEffectLifecycle(
            RefitLedger ledger,
            Func<ShipUpgradeId, bool> hostEnabled,
            Func<RefitEffectContext> context)
        {
            _ledger = ledger;
            _hostEnabled = hostEnabled;
            _context = context;
        }

        /// <summary>
        /// Clear the owner's ledger and settle the removal.
        /// </summary>
        internal bool ClearLedger()
        {
            bool cleared = _ledger.Clear();
            // No layout step runs here, so the counter cannot move and the ledger is always
            // applied afterwards, bringing every effect to level zero.
            AfterLedgerChange(null);
            return cleared;
        }

        /// <summary>
        /// Run a layout builder's or rebuild's guarded call around its
        /// refit-terminal operation. Before it runs every effect is applied at
        /// level zero; the ledger is applied again when the operation settles.
        /// </summary>
        internal bool RunLayoutOperation(Func<bool> guardedCall)
        {
            // The counter lets AfterLedgerChange tell whether a layout step started an operation;
            // it only ever grows, so comparison by equality stays valid across nesting.
            _operations++;
            // Effects are zeroed first so the builder works on a ship with no upgrade changes
            // applied, and the finally block reapplies the ledger even when the call throws.
            RefitEffectContext disabled = _context();
            RefitEffects.ApplyZero(_hostEnabled, in disabled);
            bool result = false;
            try
            {
                result = guardedCall();
            }
            finally
            {
                // Settle with the context as it stands now: a builder may have
                // switched the host gates on or off during the operation, and
                // retained desired levels must apply against the state that
                // actually came out of it.
                RefitEffectContext settled = _context();
                RefitEffects.ApplyAll(_ledger, _hostEnabled, in settled);
            }
            return result;
        }

        /// <summary>
        /// Settle a ledger change (a purchase or removal). The ledger is
        /// applied here unless a layout operation started during the step,
        /// which then settles it itself.
        /// </summary>
        internal void AfterLedgerChange(Action layoutStep)
        {
            // Snapshot of the counter; any operation run inside the step raises it and takes over
            // the final apply, so the ledger is not applied twice.
            int operations = _operations;
            try
            {
                layoutStep?.Invoke();
            }
            finally
            {
                if (_operations == operations)
                {
                    RefitEffectContext context = _context();
                    RefitEffects.ApplyAll(_ledger, _hostEnabled, in context);
                }
            }
        }
    }
}
