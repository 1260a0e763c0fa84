/*
 * Tracks at most one pending refit hold on the departure lever: Begin sets the target layout and
 * clears any earlier outcome, ReportOutcome records success or failure for that target only, and
 * Resolve turns the result into a lever action once no transition is running.
 */
namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// State for a pending refit lever hold. Exactly one hold can be pending.
    /// </summary>
    internal sealed class RefitDepartureHold
    {
        /// <summary>
        /// Null means no outcome has been reported for the current hold.
        /// </summary>
        private bool? _succeeded;

        public bool IsHolding { get; private set; }

        public ShipLayoutType Layout { get; private set; }

        public void Begin(ShipLayoutType layout)
        {
            IsHolding = true;
            Layout = layout;
            _succeeded = null;
        }

        /// <summary>
        /// Records a refit outcome, but only if it is for the hold's target.
        /// </summary>
        public void ReportOutcome(ShipLayoutType layout, bool succeeded)
        {
            if (!IsHolding || layout != Layout)
            {
                return;
            }

            _succeeded = succeeded;
        }

        public RefitHoldAction Resolve(bool transitionRunning, bool stillInOrbit)
        {
            if (!IsHolding || transitionRunning)
            {
                return RefitHoldAction.None;
            }

            bool? succeeded = _succeeded;
            // The hold is cleared before the orbit check, so it ends even when the ship is no
            // longer in orbit.
            Clear();

            if (!stillInOrbit)
            {
                return RefitHoldAction.None;
            }

            if (succeeded == true)
            {
                return RefitHoldAction.ResumeDeparture;
            }

            if (succeeded == false)
            {
                return RefitHoldAction.ResetLever;
            }

            // No reported outcome means the refit result was lost, which gets its own reset
            // action.
            return RefitHoldAction.ResetLeverAfterLostRefit;
        }

        public void Clear()
        {
            IsHolding = false;
            Layout = ShipLayoutType.Vanilla;
            _succeeded = null;
        }
    }
}
