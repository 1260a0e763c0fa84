using System;
using BepInEx.Logging;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;

namespace TelviVia.ShipSystems.ShipTerminal;

/// <summary>
/// The login/idle screen: credits and the fuel gauge in the styled panel,
/// persistent while no terminal-side app runs. Evaluated from the hooks plus
/// the 4Hz Update tick (credits and fuel change outside the terminal). Every
/// overwrite is guarded: the credits panel is hidden while we draw, and any
/// exception releases back to vanilla rendering without ever disabling it.
/// </summary>
internal static class TerminalIdlePresentation
{
    private const float TickInterval = 0.25f;

    private static TerminalSession _presenter;
    private static readonly TerminalIdleOwnership Ownership = new();
    /// <summary>
    /// Next unscaled time at which Update may evaluate; 0.25s gives the 4Hz tick, unaffected by
    /// time scale.
    /// </summary>
    private static float _nextTick;
    /// <summary>
    /// A terminal whose idle draw threw is skipped until Forget or its destruction clears this
    /// latch.
    /// </summary>
    private static Terminal _failed;

    // True only while our own idle text is being written, so callers can stay
    // out of that write instead of recursing back into an idle draw.
    internal static bool IsWriting => _presenter != null && _presenter.IsRendering;

    internal static void Evaluate(Terminal terminal, string hook)
    {
        // Skipping while writing stops our own text write from re-entering an idle draw.
        if (terminal == null || (object)terminal == _failed || IsWriting)
        {
            return;
        }

        try
        {
            bool enabled = TerminalBootstrap.CustomPresentationEnabled;

            // Disabled and nothing of ours to end: leave the vanilla screen
            // entirely untouched (no screen reads).
            if (!enabled && !Ownership.Owned)
            {
                return;
            }

            Apply(terminal, Ownership.Evaluate(terminal, Inputs(terminal, enabled)));
        }
        catch (Exception e)
        {
            Fail(terminal, hook, e);
        }
    }

    internal static void Tick(Terminal terminal)
    {
        float now = Time.unscaledTime;
        if (now < _nextTick)
        {
            return;
        }

        _nextTick = now + TickInterval;
        Evaluate(terminal, "Update");
    }

    /// <summary>
    /// Drops ownership and the presenter reference when the held terminal was
    /// destroyed, detecting "dead" through UnityEngine's null comparison.
    /// </summary>
    internal static void ForgetIfTerminalGone()
    {
        try
        {
            if (Ownership.Owned && Ownership.Terminal == null)
            {
                Release();
            }

            // The failed latch clears once that terminal object died: a fresh
            // one gets a clean attempt.
            if (_failed == null)
            {
                _failed = null;
            }
        }
        catch (Exception e)
        {
            _presenter = null;
            TerminalBootstrap.Log?.LogWarning("[Terminal] Releasing the idle screen on scene unload failed: " + e.Message);
        }
    }

    /// <summary>
    /// Releases ownership and clears the failed latch. Rethrows nothing; a
    /// failure here still releases the presenter.
    /// </summary>
    internal static void Forget()
    {
        _failed = null;
        try
        {
            Release();
        }
        catch (Exception e)
        {
            _presenter = null;
            TerminalBootstrap.Log?.LogWarning("[Terminal] Releasing the idle screen failed: " + e.Message);
        }
    }

    private static TerminalIdleInputs Inputs(Terminal terminal, bool enabled)
    {
        // A local session is in use while the terminal is in use or the input
        // machine has left its start page.
        bool localInUse = terminal.terminalInUse || TerminalInputDriver.Machine.State != TerminalInputState.Inactive;

        // Any other mod's open app is respected and never drawn over.
        bool externalOwns = enabled && !localInUse && ExternalTerminalApps.IsAppOpen();

        bool drawn = DrawnOn(terminal);
        // Compared against what the presenter last drew; nothing is compared when we have not
        // drawn here.
        bool changed = drawn && !TerminalHeaderStatus.Read(terminal).Equals(_presenter.Header);
        // Reference comparison: only the very string we wrote counts as still ours, so any
        // rewrite, even with equal text, redraws.
        bool overwritten = !drawn || (object)ScreenText(terminal) != _presenter.IdleText;
        return new TerminalIdleInputs(enabled, localInUse, externalOwns, changed, overwritten);
    }

    private static bool DrawnOn(Terminal terminal)
    {
        return _presenter != null && _presenter.Presents(terminal);
    }

    private static string ScreenText(Terminal terminal)
    {
        return terminal.screenText != null ? terminal.screenText.text : null;
    }

    private static void Apply(Terminal terminal, TerminalIdleAction action)
    {
        switch (action)
        {
            case TerminalIdleAction.Draw:
                // A terminal switch forgets the old one inside the next Draw.
                if (!DrawnOn(terminal))
                {
                    // Any presenter for another terminal is released before a new one is made.
                    DropPresenter();
                    _presenter = TerminalSession.CreateIdlePresenter(terminal);
                }

                _presenter.DrawIdle(TerminalHeaderStatus.Read(terminal));
                return;

            case TerminalIdleAction.ReleaseToStartPage:
                // Checked before DropPresenter clears the presenter it reads.
                bool ours = DrawnOn(terminal) && (object)ScreenText(terminal) == _presenter.IdleText;
                DropPresenter();
                if (ours)
                {
                    // Back to the graph root only if our idle text is still the
                    // visible screen. When another mod (or the vanilla boot
                    // sequence) owns the screen, its own flow drives this
                    // transition and is not hijacked here.
                    TerminalInputDriver.LoadStartNode(terminal);
                }
                return;

            default:
                // Nothing of ours is held any more: drop a leftover presenter.
                if (!Ownership.Owned)
                {
                    DropPresenter();
                }
                return;
        }
    }

    private static void Release()
    {
        Ownership.Forget();
        DropPresenter();
    }

    private static void DropPresenter()
    {
        TerminalSession presenter = _presenter;
        _presenter = null;
        if (presenter == null)
        {
            return;
        }

        presenter.ReleaseIdle();
    }

    private static void Fail(Terminal terminal, string hook, Exception e)
    {
        // Latch first, so even a failing release cannot cause a retry loop on this terminal.
        _failed = terminal;
        TerminalBootstrap.Log?.LogWarning(
            "[Terminal] Idle screen (" + hook + ") failed; vanilla and other mods keep this terminal's idle screen: " + e.Message);
        try
        {
            Release();
        }
        catch (Exception inner)
        {
            _presenter = null;
            TerminalBootstrap.Log?.LogWarning("[Terminal] Releasing the idle screen failed: " + inner.Message);
        }
    }
}
