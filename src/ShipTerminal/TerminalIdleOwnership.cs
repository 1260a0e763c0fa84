using UnityEngine;

namespace TelviVia.ShipSystems.ShipTerminal;

/// <summary>
/// The pure idle-screen decision, unit tested without a terminal, so each
/// invariant has a named guard: a teardown fires exactly when the idle screen
/// is still ours, and never over another mod's screen.
/// </summary>
internal readonly struct TerminalIdleInputs
{
    internal TerminalIdleInputs(bool enabled, bool localInUse, bool externalAppOwns,
        bool statusChanged, bool screenOverwritten)
    {
        Enabled = enabled;
        LocalInUse = localInUse;
        ExternalAppOwns = externalAppOwns;
        StatusChanged = statusChanged;
        ScreenOverwritten = screenOverwritten;
    }

    /// <summary>The custom presentation is enabled.</summary>
    internal bool Enabled { get; }
    /// <summary>A local session (custom or vanilla) is mid-interaction on this terminal.</summary>
    internal bool LocalInUse { get; }
    /// <summary>Another terminal-side mod's app is open; it owns the screen.</summary>
    internal bool ExternalAppOwns { get; }
    /// <summary>Credits or fuel differ from the last drawn snapshot.</summary>
    internal bool StatusChanged { get; }
    /// <summary>The screen text no longer holds the idle text we drew (screen reset).</summary>
    internal bool ScreenOverwritten { get; }
}

internal sealed class TerminalIdleOwnership
{
    internal bool Owned { get; private set; }
    internal Terminal Terminal => _terminal;
    private Terminal _terminal;

    /// <summary>
    /// The setting is on and no one else is working: claim (first time only)
    /// and hold the idle screen. Off, or other work began: end only our own.
    /// </summary>
    internal TerminalIdleAction Evaluate(Terminal terminal, TerminalIdleInputs inputs)
    {
        // A null terminal releases whatever is held.
        if (terminal == null)
        {
            return Forget();
        }

        // A different terminal than the one we hold: we must not stay "owned"
        // in absentia, so the old claim is dropped before this one is judged.
        if (Owned && (object)terminal != _terminal)
        {
            Forget();
        }

        if (!inputs.Enabled)
        {
            // Turning the setting off sends the terminal back to its start page; other releases
            // leave the screen alone.
            return Owned ? Drop(TerminalIdleAction.ReleaseToStartPage) : TerminalIdleAction.None;
        }

        if (inputs.LocalInUse || inputs.ExternalAppOwns)
        {
            return Owned ? Drop(TerminalIdleAction.Release) : TerminalIdleAction.None;
        }

        if (!Owned)
        {
            Owned = true;
            _terminal = terminal;
            // The credits readout is hidden on every draw, so the idle panel is the only credits
            // shown.
            TerminalCreditsReadout.Hide(terminal);
            return TerminalIdleAction.Draw;
        }

        // Changed or overwritten: our draw is authoritative again.
        if (!inputs.StatusChanged && !inputs.ScreenOverwritten)
        {
            return TerminalIdleAction.None;
        }

        TerminalCreditsReadout.Hide(terminal);
        return TerminalIdleAction.Draw;
    }

    internal TerminalIdleAction Forget()
    {
        return Owned ? Drop(TerminalIdleAction.Release) : TerminalIdleAction.None;
    }

    private TerminalIdleAction Drop(TerminalIdleAction action)
    {
        Owned = false;
        _terminal = null;
        // Every release restores the credits readout that draws hid.
        TerminalCreditsReadout.Restore();
        return action;
    }
}
