namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Pure decision logic for refit departure timing, with no Harmony or controller
    /// dependencies so the sequence it drives can be checked in isolation.
    /// </summary>
    internal static class RefitDepartureRules
    {
        /// <summary>
        /// Whether the vanilla lever start condition would be satisfied.
        /// </summary>
        public static bool HostLeverWouldStart(
            bool travellingToNewLevel,
            bool inShipPhase,
            bool beganLoadingNewLevel,
            bool extraScenesLoaded,
            bool dungeonGenerating,
            bool enoughPlayers,
            bool allPlayersLoaded)
        {
            return !travellingToNewLevel
                && inShipPhase
                && !beganLoadingNewLevel
                && !extraScenesLoaded
                && !dungeonGenerating
                && enoughPlayers
                && allPlayersLoaded;
        }

        /// <summary>
        /// Whether StartGameServerRpc itself would take a real departure. It lacks the state
        /// guard HostLeverWouldStart has.
        /// </summary>
        public static bool ServerRpcWouldStart(bool allPlayersLoaded, bool travellingToNewLevel)
        {
            // Unlike the lever check, this ignores the ship phase and level-loading state, so the
            // RPC can start departures the lever would refuse.
            return allPlayersLoaded && !travellingToNewLevel;
        }

        /// <summary>
        /// Decides what a lever hold should do.
        ///
        /// The ordering is load-bearing. A refit already in flight outranks everything.
        ///
        /// A hold only starts while the vanilla lever could already take the inbound route.
        /// </summary>
        public static LeverStartDecision Decide(
            bool isServer,
            bool inOrbit,
            bool vanillaWouldStart,
            bool refitActive,
            bool refitDue)
        {
            // Clients always proceed because holds are decided only on the server.
            if (!isServer)
            {
                return LeverStartDecision.Proceed;
            }

            // This check comes before the orbit and vanilla checks, so a refit in progress holds
            // the lever even when vanilla would refuse to start.
            if (refitActive)
            {
                return LeverStartDecision.HoldActive;
            }

            // A refit never begins on a departure vanilla would reject, so a hold never waits on a
            // start that could not happen.
            if (!inOrbit || !vanillaWouldStart)
            {
                return LeverStartDecision.Proceed;
            }

            if (!refitDue)
            {
                return LeverStartDecision.Proceed;
            }

            return LeverStartDecision.BeginRefit;
        }

        /// <summary>
        /// What a finished hold should do with the lever once the departure sequence runs.
        /// </summary>
        public static RefitHoldAction AfterResume(bool departureBegan, bool newHoldStarted)
        {
            // The lever is reset only when neither a departure nor a new hold took over; otherwise
            // the lever state belongs to whichever of them is running.
            if (!departureBegan && !newHoldStarted)
            {
                return RefitHoldAction.ResetLever;
            }

            return RefitHoldAction.None;
        }
    }
}
