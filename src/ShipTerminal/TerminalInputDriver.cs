/*
 * Runs the custom terminal's input session, deciding for each hook whether this driver or vanilla
 * handles input, polling keys each frame and resolving submits around vanilla's own parsing. Hook
 * entry points consult the shared Machine, and the commands it returns are carried out by Execute
 * against TerminalSession.Active. All state is static and bound to one Terminal at a time through
 * _terminal; Begin must run before any hook acts, and End resets every field. A submit spans two
 * calls: BeforeSubmit arms TerminalSubmitState and _submitInFlight, AfterSubmit classifies what
 * vanilla did, and OnUpdate resolves a submit whose AfterSubmit never arrived.
 */
using System;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Hud;
using ZENRIRIXCore.Modules.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace TelviVia.ShipSystems.ShipTerminal;

// Drives the custom terminal session: hooks, keys, text input and the
// handoff back to vanilla.
internal static class TerminalInputDriver
{
    /// <summary>
    /// A held Backspace repeats after this delay, then at the interval below; pressed at t=10.0, it
    /// erases again at 10.4, 10.45, 10.5 and so on until released.
    /// </summary>
    private const float BackspaceRepeatDelay = 0.4f;
    private const float BackspaceRepeatInterval = 0.05f;
    /// <summary>
    /// Written into HUD control-tip slot 0 while this driver owns the keyboard; VanillaQuitTip is
    /// written back when the tip is returned.
    /// </summary>
    private const string EscapeQuitTip = "Quit terminal : [ESC]";
    private const string VanillaQuitTip = "Quit terminal : [TAB]";

    /// <summary>
    /// The single record of who owns input: every hook, key and character path asks it for a
    /// command, and Execute performs that command.
    /// </summary>
    internal static readonly TerminalInputMachine Machine = new TerminalInputMachine();
    /// <summary>
    /// Cached so the same delegate instance is both added to and removed from onTextInput.
    /// </summary>
    private static readonly Action<char> TextInputHandler = OnTextInput;

    /// <summary>
    /// Terminal of the current session, or null when none is open; hooks compare it by reference,
    /// so input on any other terminal is ignored.
    /// </summary>
    private static Terminal _terminal;
    /// <summary>
    /// Keyboard whose onTextInput currently carries TextInputHandler, or null when nothing is
    /// subscribed.
    /// </summary>
    private static Keyboard _textInputKeyboard;
    /// <summary>
    /// Frame number, source and command of the last state change; OnUpdate reads no keys during
    /// that frame, and -1 means no change is recorded.
    /// </summary>
    private static int _stateChangedFrame = -1;
    private static string _stateChangedBy;
    private static TerminalInputCommand _stateChangedCommand;
    /// <summary>
    /// True only while our Escape tip has replaced vanilla's, so the vanilla tip is written back at
    /// most once.
    /// </summary>
    private static bool _escapeTipShown;

    // The prefix armed the OnSubmit it resolves; Update must not then declare
    // it stale. The flag spans the one frame between the two.
    private static bool _submitInFlight;

    // Frames left to catch an external app launching off the submit we just
    // resolved; zero the rest of the time.
    private const int ExternalAppWatchFrames = 30;
    /// <summary>
    /// Frames an open app may go undetected during handoff before it counts as closed; the counter
    /// is refilled on every frame the app is seen.
    /// </summary>
    private const int ExternalAppCloseGraceFrames = 10;
    private static int _externalAppWatchFrames;
    private static int _externalAppCloseGrace;

    // Next backspace repeat time while held; -1 when not repeating.
    private static float _backspaceRepeatAt = -1f;

    // First patch on a hook: true when our input acts on it.
    internal static bool Admit(TerminalHook hook, Terminal terminal, out bool handedOff)
    {
        handedOff = false;
        var active = TerminalBootstrap.CustomPresentationEnabled;
        // A hook the machine does not act on, or a call for a different terminal, is rejected
        // before any state changes, so vanilla runs untouched.
        if (!Machine.Acts(hook, active) || !ReferenceEquals(terminal, _terminal))
        {
            return false;
        }

        // Resolve the switch; a Disabled handoff observed here ends the session.
        var before = Machine.HandoffReason;
        // Tick returns HandOff when the presentation switch turned off mid-session; the session is
        // torn down, vanilla's start page reloaded, and handedOff tells the caller.
        if (Machine.Tick(active) == TerminalInputCommand.HandOff)
        {
            MarkStateChanged("switch off", TerminalInputCommand.HandOff);
            HandOffDisabled();
            handedOff = true;
            return false;
        }

        // Tick can also move into a Disabled handoff without returning HandOff; comparing the
        // reason before and after catches that case, which only ends the session.
        if (before != TerminalHandoffReason.Disabled
            && Machine.HandoffReason == TerminalHandoffReason.Disabled)
        {
            End();
            return false;
        }

        // Checked again because Tick may have moved the machine into a state where this hook is no
        // longer ours.
        if (!Machine.Acts(hook, active))
        {
            return false;
        }

        // With no session object there is nothing to drive, so the state is reset and vanilla
        // takes the hook.
        if (TerminalSession.Active == null)
        {
            End();
            return false;
        }

        return true;
    }

    internal static void Begin(Terminal terminal)
    {
        // Clears any earlier session first, so nothing from a previous terminal carries into this
        // one.
        End();
        if (Machine.Begin(TerminalBootstrap.CustomPresentationEnabled)
            != TerminalInputCommand.ShowMenu)
        {
            return; // Disabled: vanilla is presenting, so present nothing.
        }

        // Set only after the machine agrees to show the menu; Arm needs it, because
        // CanShowKeyboardTip reads _terminal.
        _terminal = terminal;
        try
        {
            MarkStateChanged("session open", TerminalInputCommand.ShowMenu);
            ClearVanillaMedia(terminal);
            Arm();
            CaptureScreenColour(terminal);
            TerminalSession.Open(terminal);
        }
        catch (Exception ex)
        {
            // Any failure while opening falls back to vanilla; the tip is restored before End
            // because RestoreVanillaTip needs _terminal, which End clears.
            TerminalBootstrap.Log?.LogWarning(
                $"[Terminal] Custom terminal failed to open: {ex.Message}");
            RestoreVanillaTip();
            End();
            LoadStartNode(terminal);
        }
    }

    internal static void End()
    {
        // Resets every field to its idle value; Begin, teardown and handoff paths all rely on it.
        UnsubscribeTextInput();
        TerminalSession.Clear();
        Machine.End();
        _terminal = null;
        _stateChangedFrame = -1;
        _stateChangedBy = null;
        _stateChangedCommand = TerminalInputCommand.None;
        _submitInFlight = false;
        _externalAppWatchFrames = 0;
        _externalAppCloseGrace = 0;
        _backspaceRepeatAt = -1f;
        // Only clears the flag; callers that need vanilla's tip back call RestoreVanillaTip before
        // End.
        _escapeTipShown = false;
    }

    // Ends the session once the terminal is gone or no longer in use.
    internal static void EndIfTerminalGone()
    {
        var terminal = _terminal;
        if (terminal != null && terminal.terminalInUse)
        {
            return;
        }
        // ReferenceEquals ignores any overloaded equality, so a terminal reference that compares
        // equal to null but is still held counts as running, and the use signal is still cleared.
        var wasRunning = !ReferenceEquals(terminal, null);
        End();
        if (wasRunning)
        {
            TerminalUseSignal.Set(false);
        }
    }

    internal static bool OnPressEsc(Terminal terminal, InputAction.CallbackContext context)
    {
        // Used only to decide whether to log.
        var mine = Machine.State != TerminalInputState.Inactive && ReferenceEquals(terminal, _terminal);
        var permitted = Admit(TerminalHook.PressEsc, terminal, out _);
        var keyboard = IsKeyboardPress(context);
        // Vanilla's quit is skipped only when the hook is admitted and the press came from a
        // keyboard; any other device's Escape still quits through vanilla. Admit runs even for
        // non-keyboard presses, so a switch-off handoff is still resolved.
        var ours = permitted && keyboard;
        if (mine && Verbose)
        {
            LogVerbose(
                $"PressESC: admitted={permitted}, keyboard={keyboard}, "
                + $"vanilla quit {(ours ? "skipped" : "runs")}.");
        }
        // False tells the caller to skip vanilla's quit.
        return !ours;
    }

    // Only a keyboard press may claim Escape.
    internal static bool IsKeyboardPress(InputAction.CallbackContext context)
    {
        // A null control yields false through the null-conditional.
        return context.control?.device is Keyboard;
    }

    internal static void OnQuit(Terminal terminal)
    {
        var active = TerminalBootstrap.CustomPresentationEnabled;
        // Same gating as Admit: only our terminal, and only when the machine acts on QuitTerminal.
        if (!Machine.Acts(TerminalHook.QuitTerminal, active) || !ReferenceEquals(terminal, _terminal))
        {
            return;
        }

        // If the switch went off during the session, vanilla's start page is reloaded before the
        // final reset; otherwise the session just ends.
        if (Machine.Tick(active) == TerminalInputCommand.HandOff)
        {
            HandOffDisabled();
        }
        End();
    }

    internal static void OnUpdate()
    {
        // A terminal no longer in use ends the session here.
        var terminal = _terminal;
        if (!terminal.terminalInUse)
        {
            EndIfTerminalGone();
            return;
        }

        // A submit still in flight a frame later never reached its postfix.
        if (_submitInFlight)
        {
            // The flag is cleared first so this resolution runs once; the result claim is dropped
            // and the submit resolves as NoResult.
            _submitInFlight = false;
            TerminalSession.Active.ClearSubmitResultClaim();
            Execute(Machine.Resolve(TerminalSubmitOutcome.NoResult), "stale submit");
        }

        // After handoff the only thing left to decide is when the external
        // app closes.
        if (Machine.State == TerminalInputState.Handoff)
        {
            // No keys or header are handled during handoff; only the app-closed check runs.
            PollExternalAppHandoff(terminal);
            return;
        }

        // An app launched off our submit: wait for it to open before
        // trusting that vanilla awaits an answer.
        if (_externalAppWatchFrames > 0 && WatchForExternalApp())
        {
            // While the watch is still counting down, a detected app ends this frame's processing.
            return;
        }

        // The header is refreshed every frame from the terminal's current status.
        TerminalSession.Active?.RefreshHeader(TerminalHeaderStatus.Read(terminal));

        // The field deactivates when anything takes UI focus (a click off
        // it, a tooltip); reactivating is what keeps typing going to us.
        var field = terminal.screenText;
        if (field != null && !field.isFocused)
        {
            field.ActivateInputField();
        }

        var keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        // A different current keyboard, for example after a device change, moves the text-input
        // subscription to it.
        if (keyboard != _textInputKeyboard)
        {
            SubscribeTextInput();
        }

        // The changing key may still be held; acting on it again would be a
        // second key press.
        if (_stateChangedFrame == Time.frameCount)
        {
            if (Verbose)
            {
                LogSkippedKey(keyboard);
            }
            return;
        }

        // Only Menu and Typed read keys; other states read none here.
        if (Machine.State == TerminalInputState.Menu)
        {
            PollMenuKey(keyboard);
        }
        else if (Machine.State == TerminalInputState.Typed)
        {
            PollTypedKey(keyboard);
        }
    }

    // True while the watch should keep waiting for the app; flips us to
    // Handoff the frame one opens.
    private static bool WatchForExternalApp()
    {
        // Decremented before the check, so the logged frame count starts at 1: an app found on the
        // first watched frame gives 30 - 29 = 1.
        _externalAppWatchFrames--;
        if (!ExternalTerminalApps.IsAppOpen())
        {
            return false;
        }
        if (Verbose)
        {
            LogVerbose(
                $"An external app opened {ExternalAppWatchFrames - _externalAppWatchFrames} "
                + $"frame(s) after a submit resolved in {Machine.State}: handing off.");
        }
        Execute(Machine.ExternalAppDetected(), "external app");
        // The close grace is armed only if the machine actually entered Handoff.
        if (Machine.State == TerminalInputState.Handoff)
        {
            _externalAppCloseGrace = ExternalAppCloseGraceFrames;
        }
        return true;
    }

    // The app gets a grace period of frames before its absence counts as
    // closed.
    private static void PollExternalAppHandoff(Terminal terminal)
    {
        var open = ExternalTerminalApps.IsAppOpen();
        if (open)
        {
            // After the app disappears, the grace keeps it counted as open for 10 more frames (10
            // down to 0); the 11th missing frame reports it closed.
            _externalAppCloseGrace = ExternalAppCloseGraceFrames;
        }
        else if (_externalAppCloseGrace > 0)
        {
            _externalAppCloseGrace--;
            open = true;
        }

        // The node is passed only once the app counts as closed, so OwnsInput sees null, and so
        // false, while the app is still open.
        var node = open ? null : terminal.currentNode;
        var command = Machine.PollExternalApp(open, OwnsInput(node));
        if (Verbose
            && Machine.HandoffReason == TerminalHandoffReason.InputOwningNode)
        {
            LogVerbose(
                $"External app closed and left node {node.name} awaiting an answer: "
                + "vanilla keeps input.");
        }
        Execute(command, "external app");
    }

    internal static bool BeforeSubmit(ref TerminalSubmitState state)
    {
        var session = TerminalSession.Active;
        var inputState = Machine.State;
        var command = TerminalInputCommand.None;

        // EndEdit decides whether this OnSubmit comes from a real Enter on a live, uncancelled
        // edit; returning false skips vanilla's OnSubmit.
        if (inputState == TerminalInputState.Menu || inputState == TerminalInputState.Typed)
        {
            var field = _terminal.screenText;
            var cancelled = field != null && field.wasCanceled;
            var live = _terminal.terminalInUse;
            var enter = SubmitKeyPressed();
            command = Machine.EndEdit(cancelled, live, session.IsAtRoot, enter);
            if (command == TerminalInputCommand.None && (cancelled || !live || !enter))
            {
                if (Verbose)
                {
                    LogVerbose(
                        $"OnSubmit in {inputState} ignored: "
                        + (cancelled
                            ? "Escape cancelled the edit"
                            : !live
                                ? "the terminal is quitting"
                                : "the field lost focus without Enter") + ".");
                }
                return false;
            }
        }

        // Menu opens the selected row or submits a keyword, Typed submits the bar, and any other
        // state leaves the submit to vanilla.
        switch (inputState)
        {
            case TerminalInputState.Menu:
                if (command == TerminalInputCommand.SubmitToVanilla)
                {
                    if (Verbose)
                    {
                        LogVerbose(
                            $"OnSubmit in Menu: the page's Back submits '{Machine.SubmitText}' to vanilla.");
                    }
                    return PrepareSubmit(session, ref state);
                }
                if (command != TerminalInputCommand.OpenSelected)
                {
                    return false;
                }
                var pageKeyword = session.OpenSelected();
                // OpenSelected returns no keyword for our own rows; such a row may still have
                // queued a vanilla keyword, which is submitted in this same OnSubmit.
                if (pageKeyword == null && session.TryTakeQueuedSubmit(out var queued))
                {
                    // The row's action pointed at a keyword vanilla must
                    // parse: submit it in the same frame.
                    if (Machine.RunKeyword(queued) != TerminalInputCommand.SubmitToVanilla)
                    {
                        // The claim is dropped so a later submit is not classified as a rendered
                        // page.
                        session.ClearSubmitResultClaim();
                        return false;
                    }
                    if (Verbose)
                    {
                        LogVerbose(
                            $"OnSubmit in Menu: our row's action submits '{queued}' to vanilla.");
                    }
                    return PrepareSubmit(session, ref state);
                }
                // No keyword, or a keyword the machine handles itself, means the row was ours and
                // vanilla is skipped.
                if (pageKeyword == null
                    || Machine.RunKeyword(pageKeyword) != TerminalInputCommand.SubmitToVanilla)
                {
                    if (Verbose)
                    {
                        LogVerbose("OnSubmit in Menu: opened our row.");
                    }
                    return false;
                }
                // A vanilla row: parse its keyword exactly as vanilla would.
                if (Verbose)
                {
                    LogVerbose($"OnSubmit in Menu: row submits '{pageKeyword}' to vanilla.");
                }
                return PrepareSubmit(session, ref state);

            case TerminalInputState.Typed:
                if (command != TerminalInputCommand.SubmitToVanilla)
                {
                    if (Verbose)
                    {
                        LogVerbose("OnSubmit in Typed: empty bar, nothing submitted.");
                    }
                    return false;
                }
                if (Verbose)
                {
                    LogVerbose(
                        $"OnSubmit in Typed ({Machine.Backdrop} backdrop): "
                        + $"bar submits '{Machine.SubmitText}' to vanilla.");
                }
                return PrepareSubmit(session, ref state);

            default:
                // Handoff: vanilla's prompt takes the input.
                NoteVanillaSubmit(ref state);
                if (Verbose)
                {
                    LogVerbose(
                        $"OnSubmit in Handoff ({Machine.HandoffReason}): "
                        + $"vanilla's prompt answers, resolve due={state.ResolveDue}.");
                }
                return true;
        }
    }

    internal static void AfterSubmit(Terminal terminal, TerminalSubmitState state)
    {
        // Only submits armed by PrepareSubmit or NoteVanillaSubmit are resolved here.
        if (!state.ResolveDue)
        {
            return;
        }
        // Cleared before Admit, so OnUpdate never resolves this same submit again as stale, even
        // when Admit rejects it.
        _submitInFlight = false;
        if (!Admit(TerminalHook.OnSubmit, terminal, out _))
        {
            return;
        }

        var session = TerminalSession.Active;
        var node = terminal.currentNode;
        // Captured before Resolve changes the state.
        var wasOurs = Machine.State == TerminalInputState.Menu
            || Machine.State == TerminalInputState.Typed;
        var outcome = Classify(terminal, node, state, session);
        var command = Machine.Resolve(outcome);
        if (wasOurs
            && (Machine.State == TerminalInputState.Menu || Machine.State == TerminalInputState.Typed))
        {
            // The external-app watch starts only when the submit began and ended in one of our
            // states.
            _externalAppWatchFrames = ExternalAppWatchFrames;
        }
        if (Verbose)
        {
            LogVerbose(
                $"Submit resolved: {outcome} -> {command} (node {(node != null ? node.name : "none")}).");
        }

        if (command == TerminalInputCommand.ShowMenu && outcome == TerminalSubmitOutcome.RenderedPage)
        {
            EnterMenu("submit result");
            session.OpenOwnPageFor(
                session.HasSubmitResultClaim && IsUnanswered(terminal, node, state) ? null : node);
            return;
        }

        // Any other outcome consumes the claim.
        if (session.HasSubmitResultClaim)
        {
            session.ClearSubmitResultClaim();
        }
        if (command == TerminalInputCommand.ShowMenu && outcome == TerminalSubmitOutcome.ShortResponse)
        {
            // A short response keeps the vanilla screen text as a note shown with the menu.
            session.SetResponseNote(terminal.screenText != null ? terminal.screenText.text : null);
        }
        Execute(command, "submit result");
    }

    // True when vanilla's text change may stand.
    internal static bool OnTextChanged()
    {
        var session = TerminalSession.Active;
        // Returns false while the session itself is rendering.
        if (session.IsRendering)
        {
            return false;
        }
        // Writes during a submit in flight must stand, because AfterSubmit compares the screen
        // with StrippedText to detect an answer.
        if (_submitInFlight)
        {
            return true;
        }
        if (Verbose)
        {
            LogVerbose(
                $"TextChanged in {Machine.State}: a write to the screen text was undone by a redraw.");
        }
        // Any other write is overwritten by a redraw.
        session.Redraw();
        return false;
    }

    internal static void Shutdown()
    {
        End();
        // Beyond End, also drops the idle presentation.
        TerminalIdlePresentation.Forget();
    }

    // Arms the postfix for a submit of the bar's text.
    private static bool PrepareSubmit(TerminalSession session, ref TerminalSubmitState state)
    {
        var text = Machine.SubmitText;
        var current = _terminal.currentNode;
        // Marks this submit for AfterSubmit and records the node and the expected unanswered
        // screen text.
        state.ResolveDue = true;
        state.PreviousNode = current;
        // Decided before vanilla parses the text, because Classify checks ExternalClaim before any
        // other outcome.
        state.ExternalClaim = ClaimedByExternalApp(text, current);
        state.StrippedText = TerminalSession.VanillaSubmitPrefix;
        session.WriteVanillaSubmit(text);
        // Lets OnTextChanged accept vanilla's writes until AfterSubmit clears it, or OnUpdate does
        // a frame later.
        _submitInFlight = true;
        return true;
    }

    // Records what the player typed into vanilla's prompt.
    private static void NoteVanillaSubmit(ref TerminalSubmitState state)
    {
        var field = _terminal.screenText;
        var text = field != null ? field.text : null;
        var added = _terminal.textAdded;
        // textAdded counts the characters typed after the prompt; with a 10-character text and
        // added = 4, the command is the last 4 characters and StrippedText the first 6. A count of
        // zero, below zero or longer than the text leaves ResolveDue false, so AfterSubmit ignores
        // the submit.
        if (text == null || added <= 0 || added > text.Length)
        {
            return;
        }
        var current = _terminal.currentNode;
        state.ResolveDue = true;
        state.PreviousNode = current;
        state.ExternalClaim = ClaimedByExternalApp(text.Substring(text.Length - added), current);
        state.StrippedText = text.Substring(0, text.Length - added);
    }

    private static bool ClaimedByExternalApp(string command, TerminalNode current)
    {
        // A node that accepts anything keeps the text for itself even when it names an app.
        return (current == null || !current.acceptAnything)
            && ExternalTerminalApps.ContainsApplication(command);
    }

    private static TerminalSubmitOutcome Classify(
        Terminal terminal, TerminalNode node, TerminalSubmitState state, TerminalSession session)
    {
        // The order decides the outcome: an external claim wins, then our own claim, then an
        // input-owning node, then no answer, our page node, a response that keeps earlier text,
        // and finally a full vanilla page.
        if (state.ExternalClaim)
        {
            return TerminalSubmitOutcome.ExternalApp;
        }
        if (session.HasSubmitResultClaim)
        {
            return TerminalSubmitOutcome.RenderedPage;
        }
        if (OwnsInput(node))
        {
            return TerminalSubmitOutcome.InputOwningNode;
        }
        if (IsUnanswered(terminal, node, state))
        {
            return TerminalSubmitOutcome.NoResult;
        }
        if (session.IsOwnPageNode(node))
        {
            return TerminalSubmitOutcome.RenderedPage;
        }
        // The node is non-null here, because IsUnanswered returns true for a null node.
        if (!node.clearPreviousText)
        {
            return TerminalSubmitOutcome.ShortResponse;
        }
        return TerminalSubmitOutcome.VanillaPage;
    }

    // No node, or the same node with the screen left as it was before the submit.
    private static bool IsUnanswered(Terminal terminal, TerminalNode node, TerminalSubmitState state)
    {
        var text = terminal.screenText != null ? terminal.screenText.text : null;
        // Uses an ordinal comparison, so any character change at all on the screen counts as an
        // answer.
        return node == null
            || (node == state.PreviousNode
                && string.Equals(text, state.StrippedText, StringComparison.Ordinal));
    }

    internal static bool OwnsInput(TerminalNode node)
    {
        // Any one of the three flags is enough.
        return node != null
            && (node.acceptAnything || node.overrideOptions || node.isConfirmationNode);
    }

    private static bool SubmitKeyPressed()
    {
        var keyboard = Keyboard.current;
        // Main Enter and numpad Enter both count; no keyboard means no Enter.
        return keyboard != null
            && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame);
    }

    private static void PollMenuKey(Keyboard keyboard)
    {
        TerminalKey key;
        // One key per frame; the first pressed key in this order wins.
        if (keyboard.upArrowKey.wasPressedThisFrame) key = TerminalKey.Up;
        else if (keyboard.downArrowKey.wasPressedThisFrame) key = TerminalKey.Down;
        else if (keyboard.leftArrowKey.wasPressedThisFrame) key = TerminalKey.Left;
        else if (keyboard.rightArrowKey.wasPressedThisFrame) key = TerminalKey.Right;
        else if (keyboard.backspaceKey.wasPressedThisFrame) key = TerminalKey.Backspace;
        else if (keyboard.escapeKey.wasPressedThisFrame) key = TerminalKey.Escape;
        else if (keyboard.tabKey.wasPressedThisFrame) key = TerminalKey.Tab;
        else return;

        // Read before Key, so the machine decides Back or Quit from where the session stands.
        var atRoot = TerminalSession.Active.IsAtRoot;
        var command = Machine.Key(key, atRoot);
        if (Verbose)
        {
            LogVerbose($"Menu key {key} (at root: {atRoot}) -> {command}.");
        }
        Execute(command, "menu key");
    }

    private static void PollTypedKey(Keyboard keyboard)
    {
        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            ExecuteTypedKey(TerminalKey.Escape);
            return;
        }
        if (keyboard.tabKey.wasPressedThisFrame)
        {
            ExecuteTypedKey(TerminalKey.Tab);
            return;
        }

        // Escape and Tab go to the machine; Backspace erases one character and then repeats while
        // held.
        KeyControl backspace = keyboard.backspaceKey;
        var now = Time.unscaledTime;
        if (backspace.wasPressedThisFrame)
        {
            _backspaceRepeatAt = now + BackspaceRepeatDelay;
            var command = Machine.Erase(1);
            if (Verbose)
            {
                LogVerbose($"Bar key Backspace -> {command} (repeats while held are not logged).");
            }
            Execute(command, "bar key");
            return;
        }
        // Releasing Backspace cancels any pending repeat.
        if (!backspace.isPressed)
        {
            _backspaceRepeatAt = -1f;
            return;
        }
        // A repeat fires only after a press scheduled one; each erase schedules the next 0.05 s
        // later.
        if (_backspaceRepeatAt >= 0f && now >= _backspaceRepeatAt)
        {
            _backspaceRepeatAt = now + BackspaceRepeatInterval;
            Execute(Machine.Erase(1), "bar key");
        }
    }

    private static void ExecuteTypedKey(TerminalKey key)
    {
        // Length captured before Key so the log shows the bar before the key acts.
        var length = Machine.BarText.Length;
        var command = Machine.Key(key, TerminalSession.Active.IsAtRoot);
        if (Verbose)
        {
            LogVerbose($"Bar key {key} (bar length {length}) -> {command}.");
        }
        Execute(command, "bar key");
    }

    private static void Execute(TerminalInputCommand command, string source)
    {
        // A null session turns movement, redraw and render commands into no-ops.
        var session = TerminalSession.Active;
        switch (command)
        {
            case TerminalInputCommand.MoveUp:
                session?.MoveSelection(-1);
                return;
            case TerminalInputCommand.MoveDown:
                session?.MoveSelection(1);
                return;
            case TerminalInputCommand.PageLeft:
                session?.SwitchPanel(-1);
                return;
            case TerminalInputCommand.PageRight:
                session?.SwitchPanel(1);
                return;
            case TerminalInputCommand.Back:
                if (session == null)
                {
                    return;
                }
                session.Back();
                // Back may leave a keyword that vanilla must parse; it is submitted at once
                // through SubmitForPage.
                if (session.TryTakeQueuedSubmit(out var queued))
                {
                    SubmitForPage(session, queued);
                }
                return;
            case TerminalInputCommand.Quit:
                // Marking the frame keeps the same Escape or Tab from being read again this frame.
                MarkStateChanged(source, command);
                QuitFromMenu();
                return;
            case TerminalInputCommand.ShowBar:
                MarkStateChanged(source, command);
                session?.Redraw();
                return;
            case TerminalInputCommand.ShowMenu:
                EnterMenu(source);
                session?.Render();
                return;
            case TerminalInputCommand.ShowVanillaPage:
                MarkStateChanged(source, command);
                // A vanilla page keeps our keyboard and redraws over the captured vanilla
                // backdrop.
                Arm();
                if (session != null)
                {
                    session.CaptureVanillaBackdrop();
                    session.Redraw();
                }
                return;
            case TerminalInputCommand.HandOff:
                MarkStateChanged(source, command);
                // Disabled handoff ends everything and reloads the start page; any other reason
                // keeps the session and gives the input to vanilla.
                if (Machine.HandoffReason == TerminalHandoffReason.Disabled)
                {
                    HandOffDisabled();
                }
                else
                {
                    HandOffToOwner();
                }
                return;
            default:
                return;
        }
    }

    private static void EnterMenu(string source)
    {
        // Returning to the menu hides vanilla's video and image and re-arms our input.
        MarkStateChanged(source, TerminalInputCommand.ShowMenu);
        ClearVanillaMedia(_terminal);
        Arm();
    }

    private static void Arm()
    {
        SubscribeTextInput();
        // The tip is written once per session and never while a controller is in use.
        if (_escapeTipShown || !CanShowKeyboardTip())
        {
            return;
        }
        HUDManager.Instance.ChangeControlTip(0, EscapeQuitTip, true);
        _escapeTipShown = true;
    }

    private static void HandOffToOwner()
    {
        // Unlike HandOffDisabled, keeps _terminal and the session, releases the keyboard, resets
        // the repeat and watch counters and restores vanilla's text style, caret, credits readout
        // and tip.
        UnsubscribeTextInput();
        _backspaceRepeatAt = -1f;
        _externalAppWatchFrames = 0;
        _externalAppCloseGrace = 0;
        TerminalSession.Active?.RestoreTerminalTextStyle();
        TerminalSession.Active?.RestoreVanillaCaret();
        TerminalCreditsReadout.Restore();
        RestoreVanillaTip();
    }

    private static void HandOffDisabled()
    {
        // Captured because End clears _terminal before the start page loads.
        var terminal = _terminal;
        RestoreVanillaTip();
        End();
        LoadStartNode(terminal);
    }

    private static void RestoreVanillaTip()
    {
        if (!_escapeTipShown)
        {
            return;
        }
        // The flag clears even when the tip cannot be written, so it is never written back later.
        _escapeTipShown = false;
        if (CanShowKeyboardTip())
        {
            HUDManager.Instance.ChangeControlTip(0, VanillaQuitTip, true);
        }
    }

    private static bool CanShowKeyboardTip()
    {
        // Requires a terminal in use, both HUDManager and StartOfRound instances, and a local
        // player not on a controller.
        return _terminal != null
            && _terminal.terminalInUse
            && HUDManager.Instance != null
            && StartOfRound.Instance != null
            && !StartOfRound.Instance.localPlayerUsingController;
    }

    // Hides vanilla's video and image surfaces.
    internal static void ClearVanillaMedia(Terminal terminal)
    {
        if (terminal == null)
        {
            return;
        }
        if (terminal.videoPlayer != null)
        {
            terminal.videoPlayer.enabled = false;
        }
        if (terminal.terminalImage != null)
        {
            terminal.terminalImage.enabled = false;
        }
        // Drops any persistent image so it is not shown again.
        terminal.displayingPersistentImage = null;
    }

    internal static void CaptureScreenColour(Terminal terminal)
    {
        // Passes null when the screen text or its text component is missing.
        TerminalPalette.CaptureScreenColour(
            terminal != null
            && terminal.screenText != null
            && terminal.screenText.textComponent != null
                ? terminal.screenText.textComponent.color
                : (Color?)null);
    }

    // Loads vanilla's start page and gives the input field back to the player.
    internal static void LoadStartNode(Terminal terminal)
    {
        if (terminal == null)
        {
            return;
        }

        try
        {
            var nodes = terminal.terminalNodes;
            TerminalNode start = null;
            if (nodes != null && nodes.specialNodes != null)
            {
                // Takes index 13 when the list has more than 13 entries, otherwise index 1 when it
                // has more than one; with fewer, no node loads and a warning is logged.
                if (nodes.specialNodes.Count > 13)
                {
                    start = nodes.specialNodes[13];
                }
                else if (nodes.specialNodes.Count > 1)
                {
                    start = nodes.specialNodes[1];
                }
            }
            if (start != null)
            {
                terminal.LoadNewNode(start);
            }
            else
            {
                TerminalBootstrap.Log?.LogWarning(
                    "[Terminal] Could not find vanilla's start node.");
            }

            // The input field goes back to the player only while the terminal is still in use.
            if (terminal.terminalInUse && terminal.screenText != null)
            {
                terminal.screenText.interactable = true;
                terminal.screenText.ActivateInputField();
                terminal.screenText.Select();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so fallback paths never throw.
            TerminalBootstrap.Log?.LogWarning(
                $"[Terminal] Failed to restore vanilla's start page: {ex.Message}");
        }
    }

    private static void QuitFromMenu()
    {
        var terminal = _terminal;
        if (terminal == null)
        {
            // With no terminal there is nothing to quit, so only the state is reset.
            End();
            return;
        }
        try
        {
            // Quits through vanilla's own method; failures are logged and not rethrown.
            terminal.QuitTerminal(true);
        }
        catch (Exception ex)
        {
            TerminalBootstrap.Log?.LogWarning($"[Terminal] Quit failed: {ex.Message}");
        }
    }

    private static void SubscribeTextInput()
    {
        var keyboard = Keyboard.current;
        // No-op when already subscribed to the current keyboard, including when both are null.
        if (keyboard == _textInputKeyboard)
        {
            return;
        }
        // The old keyboard is released first, so at most one keyboard carries the handler.
        UnsubscribeTextInput();
        if (keyboard == null)
        {
            return;
        }
        keyboard.onTextInput += TextInputHandler;
        _textInputKeyboard = keyboard;
    }

    private static void UnsubscribeTextInput()
    {
        if (_textInputKeyboard == null)
        {
            return;
        }
        _textInputKeyboard.onTextInput -= TextInputHandler;
        _textInputKeyboard = null;
    }

    private static void OnTextInput(char character)
    {
        var terminal = _terminal;
        // A character arriving after the terminal is gone or out of use ends the session.
        if (terminal == null || !terminal.terminalInUse)
        {
            EndIfTerminalGone();
            return;
        }
        // The switch is checked on every character, so turning it off mid-typing hands off before
        // the character is used.
        if (Machine.Tick(TerminalBootstrap.CustomPresentationEnabled) == TerminalInputCommand.HandOff)
        {
            MarkStateChanged("switch off", TerminalInputCommand.HandOff);
            HandOffDisabled();
            return;
        }
        if (TerminalSession.Active == null)
        {
            return;
        }
        var command = Machine.TypeChar(character);
        if (Verbose)
        {
            LogVerbose(
                $"Text input U+{(int)character:X4} in {Machine.State} -> {command}.");
        }
        Execute(command, "text input");
    }

    private static void MarkStateChanged(string source, TerminalInputCommand command)
    {
        // Read by OnUpdate to skip key polling for the rest of this frame.
        _stateChangedFrame = Time.frameCount;
        _stateChangedBy = source;
        _stateChangedCommand = command;
    }

    // Logs a named key dropped because the state already changed this frame.
    private static void LogSkippedKey(Keyboard keyboard)
    {
        string name;
        // Logs only the first of these keys that was pressed, in this order.
        if (keyboard.escapeKey.wasPressedThisFrame) name = "Escape";
        else if (keyboard.tabKey.wasPressedThisFrame) name = "Tab";
        else if (keyboard.backspaceKey.wasPressedThisFrame) name = "Backspace";
        else if (keyboard.upArrowKey.wasPressedThisFrame) name = "Up";
        else if (keyboard.downArrowKey.wasPressedThisFrame) name = "Down";
        else if (keyboard.leftArrowKey.wasPressedThisFrame) name = "Left";
        else if (keyboard.rightArrowKey.wasPressedThisFrame) name = "Right";
        else return;

        LogVerbose(
            $"{name} not read in {Machine.State}: the state already changed this "
            + $"frame ({_stateChangedBy} -> {_stateChangedCommand}).");
    }

    private static void SubmitForPage(TerminalSession session, string text)
    {
        var terminal = _terminal;
        // Nothing may reach vanilla unless the page submit could be armed.
        if (terminal == null || !Machine.ArmPageSubmit(text))
        {
            session.ClearSubmitResultClaim();
            return;
        }
        if (Verbose)
        {
            LogVerbose($"Back queued '{text}' for vanilla: the driver submits it.");
        }
        try
        {
            // Calls vanilla's OnSubmit directly, which passes through BeforeSubmit and AfterSubmit
            // like a player's Enter.
            terminal.OnSubmit();
        }
        catch (Exception ex)
        {
            session.ClearSubmitResultClaim();
            TerminalBootstrap.Log?.LogWarning(
                $"[Terminal] Page submit '{text}' failed: {ex.Message}");
        }
        // A submit still armed afterwards never reached the prefix.
        if (Machine.DisarmPageSubmit())
        {
            // Our prefix never saw the submit: drop the claim.
            session.ClearSubmitResultClaim();
            if (Verbose)
            {
                LogVerbose(
                    $"Back's submit '{text}' never reached our OnSubmit prefix: nothing was submitted.");
            }
        }
    }

    /// <summary>
    /// False when the logging setting is absent.
    /// </summary>
    private static bool Verbose => ShipSystemsBootstrap.VerboseLogging?.Value ?? false;

    private static void LogVerbose(string message)
    {
        TerminalBootstrap.Log?.LogInfo("[Terminal.Input] " + message);
    }
}
