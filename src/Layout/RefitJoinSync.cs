namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Per-client state for catching up to the host refit ledger, kept pure so
    /// the request cadence is testable without a scene or timer: the first
    /// request fires on the first frame, and retries every interval until the
    /// host state has actually landed.
    /// </summary>
    internal sealed class RefitJoinSync
    {
        /// <summary>
        /// Seconds between retries while no host state has arrived.
        /// </summary>
        public const float RequestIntervalSeconds = 2f;

        private float _nextRequest;

        /// <summary>
        /// Whether this client holds authoritative (host-confirmed) state.
        /// Until true, the client requests state.
        /// </summary>
        public bool HasHostState { get; private set; }

        /// <summary>
        /// Whether a (re)request is due at the given time. Returning true
        /// schedules the next retry, so a lost request is retried on its own.
        /// </summary>
        public bool ShouldRequest(float now)
        {
            // _nextRequest starts at 0, so the first call at any non-negative time fires; after a
            // request, with interval 2, a call at 5.0 blocks until 7.0.
            if (!HasHostState && now >= _nextRequest)
            {
                _nextRequest = now + RequestIntervalSeconds;
                return true;
            }

            return false;
        }

        /// <summary>
        /// State arrived from the host; stop requesting.
        /// </summary>
        public void OnHostState()
        {
            HasHostState = true;
        }

        /// <summary>
        /// New session: forget host state and restart the request immediately.
        /// </summary>
        public void Reset()
        {
            HasHostState = false;
            // Zero makes the next ShouldRequest call fire at once rather than waiting out the old
            // retry time.
            _nextRequest = 0f;
        }
    }
}
