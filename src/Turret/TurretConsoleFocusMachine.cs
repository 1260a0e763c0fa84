namespace TelviVia.ShipSystems.Turret;

// What the frame shell must do this frame.
internal readonly struct TurretConsoleStep
{
    internal readonly bool StartedOperating;
    internal readonly bool CallRelease;
    internal readonly bool Unfocus;
    internal readonly TurretConsoleExit Exit;

    internal TurretConsoleStep(bool startedOperating, bool callRelease, bool unfocus, TurretConsoleExit exit)
    {
        StartedOperating = startedOperating;
        CallRelease = callRelease;
        Unfocus = unfocus;
        Exit = exit;
    }

    /// <summary>
    /// A frame with nothing to do: no start, no release, no unfocus.
    /// </summary>
    internal static readonly TurretConsoleStep None = new(false, false, false, TurretConsoleExit.None);
}

// The focus lifecycle as a pure machine with no Unity: Idle, then Claiming,
// then Operating, and every exit goes back to Idle through Leave.
internal sealed class TurretConsoleFocusMachine
{
    internal TurretConsoleFocusState State { get; private set; } = TurretConsoleFocusState.Idle;
    internal float FocusStartedAt { get; private set; }

    // LastExitAt only rises (focus-exit debounce).
    internal float LastExitAt { get; private set; } = float.NegativeInfinity;

    internal bool TryBeginFocus(float now)
    {
        // Only one focus at a time; a second begin while claiming or operating is refused.
        if (State != TurretConsoleFocusState.Idle) return false;
        State = TurretConsoleFocusState.Claiming;
        FocusStartedAt = now;
        return true;
    }

    // The claim request could not be sent.
    internal TurretConsoleStep ClaimSent(bool sent, float now)
    {
        // Only a failed send while still claiming exits; release is not called because the host
        // never heard the claim.
        if (sent || State != TurretConsoleFocusState.Claiming) return TurretConsoleStep.None;
        return Leave(TurretConsoleExit.ClaimFailed, now, callRelease: false);
    }

    internal TurretConsoleStep Tick(float now, bool viewPresent, bool claimActive)
    {
        switch (State)
        {
            case TurretConsoleFocusState.Claiming:
                // The view appearing is the grant from the host.
                if (viewPresent)
                {
                    State = TurretConsoleFocusState.Operating;
                    return new TurretConsoleStep(startedOperating: true, callRelease: false, unfocus: false, TurretConsoleExit.None);
                }
                // The claim disappeared without a view: the host refused it.
                if (!claimActive) return Leave(TurretConsoleExit.Refused, now, callRelease: true);
                // After 5 seconds claiming without a view, give up and release so the host drops
                // any late grant.
                if (now - FocusStartedAt > TurretConsoleRules.ClaimTimeoutSeconds)
                    return Leave(TurretConsoleExit.ClaimTimedOut, now, callRelease: true);
                return TurretConsoleStep.None;

            case TurretConsoleFocusState.Operating:
                // The view vanished after control was granted: the host released it.
                return viewPresent ? TurretConsoleStep.None
                    : Leave(TurretConsoleExit.HostReleased, now, callRelease: true);

            // Idle has nothing to watch.
            default: return TurretConsoleStep.None;
        }
    }

    // The reason is resolved by TurretConsoleFocusPolicy.ResolveAbort.
    internal TurretConsoleStep Abort(TurretConsoleExit reason, float now)
        => State == TurretConsoleFocusState.Idle ? TurretConsoleStep.None : Leave(reason, now, callRelease: true);

    /// <summary>
    /// Quit works from Claiming as well as Operating, and does nothing while idle.
    /// </summary>
    internal TurretConsoleStep Quit(float now) => Abort(TurretConsoleExit.Quit, now);

    /// <summary>
    /// Interact within 0.3 seconds of focusing is the same press that began focus, so it must not
    /// quit.
    /// </summary>
    internal bool InteractShouldQuit(float now)
        => State != TurretConsoleFocusState.Idle && now - FocusStartedAt >= TurretConsoleRules.InteractQuitGuardSeconds;

    // A stray keypress must not re-open the quick menu while focused or right
    // after leaving.
    internal bool SuppressQuickMenu(float now)
        => State != TurretConsoleFocusState.Idle || now - LastExitAt < TurretConsoleRules.QuickMenuGuardSeconds;

    // The shared tail of every exit: back to idle, stamp LastExitAt, and tell
    // the shell to unfocus (and call release, when the host must hear it).
    private TurretConsoleStep Leave(TurretConsoleExit reason, float now, bool callRelease)
    {
        State = TurretConsoleFocusState.Idle;
        // Stamping here lets SuppressQuickMenu block the quick menu for 0.25 seconds after any
        // exit.
        LastExitAt = now;
        return new TurretConsoleStep(startedOperating: false, callRelease, unfocus: true, reason);
    }
}
