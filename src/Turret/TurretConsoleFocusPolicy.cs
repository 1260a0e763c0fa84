namespace TelviVia.ShipSystems.Turret;

// Everything the focus decisions need, as pure functions with no Unity.
internal static class TurretConsoleFocusPolicy
{
    // Close enough to the stand to send the claim.
    internal const float ClaimArriveMetres = 0.25f;

    // The claim is sent anyway after this long.
    internal const float ClaimMaxWaitSeconds = 0.6f;

    // Further than this the return is snapped instead of eased.
    internal const float ReturnSnapMetres = 3f;

    // How long a trigger must look stale before it is cleared.
    internal const float StaleTriggerGraceSeconds = 1f;

    /// <summary>
    /// Sent once: either the player reached the stand within 0.25 m, or 0.6 s passed, e.g. focus at
    /// 0 s sends by 0.6 s at the latest.
    /// </summary>
    internal static bool ShouldSendClaim(bool claimSent, float secondsSinceFocus, float horizontalDistanceToStand)
        => !claimSent && (horizontalDistanceToStand <= ClaimArriveMetres || secondsSinceFocus >= ClaimMaxWaitSeconds);

    // Every abort, in one fixed order: a death always says died.
    internal static TurretConsoleExit ResolveAbort(bool playerDead, bool shipLeaving, bool inShipPhase, bool firingCutscene, bool cancelledByTrigger)
    {
        // Checked first so a death during a ship departure or cutscene still reports Died.
        if (playerDead) return TurretConsoleExit.Died;
        if (firingCutscene) return TurretConsoleExit.RoundReset;
        // Non-short-circuit OR; both flags mean the same exit.
        if (shipLeaving | inShipPhase) return TurretConsoleExit.ShipLeaving;
        if (cancelledByTrigger) return TurretConsoleExit.Cancelled;
        // None means no abort this frame.
        return TurretConsoleExit.None;
    }

    // No block reported but not available counts as offline.
    internal static TurretConsoleBlock EffectiveBlock(TurretConsoleBlock block, bool available)
        => block != TurretConsoleBlock.None || available ? block : TurretConsoleBlock.Offline;

    // The operate prompt is offered only while idle and while the turret can be operated.
    internal static bool TriggerInteractable(TurretConsoleFocusState state, TurretConsoleBlock block)
        => state == TurretConsoleFocusState.Idle && TurretConsoleRules.CanOperate(block);

    // No hover text while focused.
    internal static bool TriggerHoverHidden(TurretConsoleFocusState state)
        => state != TurretConsoleFocusState.Idle;

    /// <summary>
    /// Any non-idle state, Claiming included, counts as focused.
    /// </summary>
    internal static bool SignalsFocus(TurretConsoleFocusState state)
        => state != TurretConsoleFocusState.Idle;

    /// <summary>
    /// Empty while focused, matching the hidden hover text.
    /// </summary>
    internal static string DisabledHoverTip(TurretConsoleFocusState state, TurretConsoleBlock block)
        => TriggerHoverHidden(state) ? string.Empty : TurretConsoleRules.HoverText(block);

    // The prompt names the bound key; a controller or a missing label falls back to LMB.
    internal static string OperateHint(string keyLabel, bool usingController)
        => usingController || string.IsNullOrWhiteSpace(keyLabel)
            ? "Operate turret : [LMB]"
            : "Operate turret : [" + keyLabel.Trim().ToUpperInvariant() + "]";

    // Whether an exit reason explains itself with a tip.
    internal static bool ShowsRefusalTip(TurretConsoleExit exit)
        => exit == TurretConsoleExit.Refused
           || exit == TurretConsoleExit.ClaimFailed
           || exit == TurretConsoleExit.ClaimTimedOut;

    // Chat holds input this frame or did last frame.
    internal static bool ChatHoldsInput(bool typingChat, bool typedChatLastFrame) => typingChat || typedChatLastFrame;

    /// <summary>
    /// Quit is accepted while claiming too, so a player can back out of a pending claim.
    /// </summary>
    internal static bool AcceptsQuitInput(TurretConsoleFocusState state, bool chatHoldsInput)
        => state != TurretConsoleFocusState.Idle && !chatHoldsInput;

    internal static bool AcceptsAimInput(TurretConsoleFocusState state, bool chatHoldsInput, bool quickMenuOpen)
        => state == TurretConsoleFocusState.Operating && !chatHoldsInput && !quickMenuOpen;

    /// <summary>
    /// Side select also needs the requested side to be spawned.
    /// </summary>
    internal static bool AcceptsSideSelect(TurretConsoleFocusState state, bool chatHoldsInput, bool quickMenuOpen, bool requestedSpawned)
        => AcceptsAimInput(state, chatHoldsInput, quickMenuOpen) && requestedSpawned;

    // Eases the camera FOV back to 60.
    internal static float StepFov(float fov, float dt)
        => TurretConsoleRules.Ease(fov, TurretConsoleRules.TerminalFov, TurretConsoleRules.FovEaseRate, dt);

    /// <summary>
    /// A dead player or a head more than 3 m from the anchor snaps rather than eases back.
    /// </summary>
    internal static bool ShouldSnapReturn(bool playerDead, float headToAnchorMetres)
        => playerDead || headToAnchorMetres > ReturnSnapMetres;

    // The local player is judged by its special animation, a remote one by being
    // controlled and alive.
    internal static bool PlayerHoldsTrigger(bool isLocal, bool pointsAtTrigger, bool inSpecialAnimation, bool controlled, bool dead)
        => pointsAtTrigger && (isLocal ? inSpecialAnimation : controlled && !dead);

    // A trigger still playing while idle, with nobody holding it and no turret operated.
    internal static bool TriggerLooksStale(TurretConsoleFocusState state, bool triggerPlaying, bool anyoneHoldsTrigger, bool turretOperated)
        => state == TurretConsoleFocusState.Idle && triggerPlaying && !anyoneHoldsTrigger && !turretOperated;

    // Clears only once the stale state has lasted StaleTriggerGraceSeconds.
    internal static bool ShouldClearStaleTrigger(bool stale, float now, ref float staleSince)
    {
        if (!stale)
        {
            // NaN marks no stale period in progress; any non-stale frame restarts the grace.
            staleSince = float.NaN;
            return false;
        }
        // First stale frame only starts the timer.
        if (float.IsNaN(staleSince)) { staleSince = now; return false; }
        if (now - staleSince < StaleTriggerGraceSeconds) return false;
        // Reset after clearing so a still-stale trigger waits another full grace before clearing
        // again.
        staleSince = float.NaN;
        return true;
    }

}
