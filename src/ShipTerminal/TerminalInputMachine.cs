/*
 * A state machine for terminal input: callers feed it keys, typed characters, field endings,
 * submit outcomes and per-update polls, and each call returns a TerminalInputCommand that tells
 * the caller what to draw or do. It moves between Inactive, Menu (arrow navigation), Typed (a
 * command bar) and Handoff (something else owns the screen, with HandoffReason saying why). A
 * submit only records SubmitText and sets SubmitPending; the caller sends the word to vanilla and
 * passes the result to Resolve, which clears the pending flag and picks the next screen. Begin
 * resets everything through End before it shows the menu.
 */
namespace TelviVia.ShipSystems.ShipTerminal
{
    internal sealed class TerminalInputMachine
    {
        /// <summary>
        /// TypeChar stops appending once BarText reaches this length, so the bar holds at most 64
        /// characters.
        /// </summary>
        internal const int MaxBarLength = 64;
        /// <summary>
        /// Number of closed polls PollExternalApp waits for an app that was never seen open before
        /// it gives up on it.
        /// </summary>
        internal const int ExternalAppOpenTimeoutPolls = 120;

        public string BarText { get; private set; } = string.Empty;
        public string SubmitText { get; private set; } = string.Empty;

        public TerminalInputState State { get; private set; }

        public TerminalTypedBackdrop Backdrop { get; private set; }

        public TerminalHandoffReason HandoffReason { get; private set; }

        /// <summary>
        /// Only Menu hides the caret; it shows in Typed, Inactive and Handoff.
        /// </summary>
        public bool CaretVisible => State != TerminalInputState.Menu;

        // True between an accepted submit and its confirming result.
        public bool SubmitPending { get; private set; }

        // An external app that was never observed open escapes after the timeout.
        private bool _externalAppSeenOpen;
        /// <summary>
        /// Counts polls that found the app closed before it was ever seen open; reset on every new
        /// external-app handoff.
        /// </summary>
        private int _externalAppClosedPolls;

        // The page verb armed for the next field ending; null when none.
        private string _pageSubmitText;

        /// <summary>
        /// Always resets through End first, so a leftover bar, pending submit or armed verb from an
        /// earlier use cannot carry over; when disabled the machine stays Inactive and returns
        /// None.
        /// </summary>
        public TerminalInputCommand Begin(bool enabled)
        {
            End();
            return enabled ? ShowMenu() : TerminalInputCommand.None;
        }

        public void End()
        {
            State = TerminalInputState.Inactive;
            Backdrop = TerminalTypedBackdrop.Menu;
            HandoffReason = TerminalHandoffReason.None;
            BarText = string.Empty;
            SubmitText = string.Empty;
            SubmitPending = false;
            _externalAppSeenOpen = false;
            _externalAppClosedPolls = 0;
            _pageSubmitText = null;
        }

        /// <summary>
        /// Only Menu and Typed answer keys; in Inactive or Handoff every key returns None. At the
        /// root, Escape quits and Backspace does nothing; below the root both go Back.
        /// </summary>
        public TerminalInputCommand Key(TerminalKey key, bool menuAtRoot)
        {
            if (State == TerminalInputState.Menu)
            {
                switch (key)
                {
                    case TerminalKey.Up: return TerminalInputCommand.MoveUp;
                    case TerminalKey.Down: return TerminalInputCommand.MoveDown;
                    case TerminalKey.Left: return TerminalInputCommand.PageLeft;
                    case TerminalKey.Right: return TerminalInputCommand.PageRight;
                    case TerminalKey.Enter: return TerminalInputCommand.OpenSelected;
                    case TerminalKey.Backspace: return menuAtRoot ? TerminalInputCommand.None : TerminalInputCommand.Back;
                    case TerminalKey.Escape: return menuAtRoot ? TerminalInputCommand.Quit : TerminalInputCommand.Back;
                    case TerminalKey.Tab:
                        // Tab opens an empty command bar over the menu backdrop.
                        State = TerminalInputState.Typed;
                        Backdrop = TerminalTypedBackdrop.Menu;
                        BarText = string.Empty;
                        return TerminalInputCommand.ShowBar;
                }
            }
            else if (State == TerminalInputState.Typed)
            {
                switch (key)
                {
                    case TerminalKey.Enter:
                        // Enter on an empty bar does nothing; otherwise the bar text is submitted
                        // and stays in BarText until Resolve clears it.
                        return BarText.Length == 0 ? TerminalInputCommand.None : Submit(BarText);
                    case TerminalKey.Escape:
                        return ShowMenu();
                    case TerminalKey.Tab:
                        // Tab closes the bar only when it is empty, so a half-typed word is not
                        // lost to Tab; Escape closes it regardless.
                        return BarText.Length == 0 ? ShowMenu() : TerminalInputCommand.None;
                }
            }

            return TerminalInputCommand.None;
        }

        /// <summary>
        /// A field ending. An armed page verb is submitted while the terminal is in
        /// use; otherwise a cancel, an unused terminal or a missing submit key is
        /// ignored in the states that would answer to Enter.
        /// </summary>
        public TerminalInputCommand EndEdit(bool canceled, bool terminalInUse, bool atRoot, bool submitKeyPressed)
        {
            var pageVerb = _pageSubmitText;
            // The armed verb is consumed here whatever happens next, so it rides at most one field
            // ending.
            _pageSubmitText = null;

            // Outside Menu and Typed the flags are not checked and the ending falls through to
            // Key, which returns None in those states.
            var answers = State == TerminalInputState.Menu || State == TerminalInputState.Typed;
            if (answers && pageVerb != null)
            {
                // An armed verb is submitted regardless of canceled or submitKeyPressed, but only
                // while the terminal is in use.
                return terminalInUse ? Submit(pageVerb) : TerminalInputCommand.None;
            }

            if (answers && (canceled || !terminalInUse || !submitKeyPressed))
            {
                return TerminalInputCommand.None;
            }

            // Example: in Typed with BarText "store", an uncanceled ending with the submit key
            // pressed becomes Key(Enter) and submits "store"; in Menu it becomes OpenSelected.
            return Key(TerminalKey.Enter, atRoot);
        }

        /// <summary>
        /// Arms a page verb to travel with the submit of the next field ending.
        /// Refuses outside the menu or for an empty verb.
        /// </summary>
        public bool ArmPageSubmit(string text)
        {
            if (State != TerminalInputState.Menu || string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Arming again replaces any verb already armed.
            _pageSubmitText = text;
            return true;
        }

        /// <summary>
        /// Clears an armed page verb; returns whether one was armed.
        /// </summary>
        public bool DisarmPageSubmit()
        {
            if (_pageSubmitText == null)
            {
                return false;
            }

            _pageSubmitText = null;
            return true;
        }

        public TerminalInputCommand TypeChar(char c)
        {
            if (State == TerminalInputState.Menu)
            {
                return TerminalInputCommand.None;
            }

            // Control characters are dropped and the bar silently stops growing at MaxBarLength;
            // Inactive and Handoff ignore typing as well.
            if (State != TerminalInputState.Typed || char.IsControl(c) || BarText.Length >= MaxBarLength)
            {
                return TerminalInputCommand.None;
            }

            BarText += c;
            return TerminalInputCommand.ShowBar;
        }

        public TerminalInputCommand Erase(int count)
        {
            if (State != TerminalInputState.Typed || count <= 0 || BarText.Length == 0)
            {
                return TerminalInputCommand.None;
            }

            // Removes count characters from the end: "scan" with count 2 gives "sc", and any count
            // at or above the length empties the bar.
            BarText = count >= BarText.Length ? string.Empty : BarText.Substring(0, BarText.Length - count);
            return TerminalInputCommand.ShowBar;
        }

        /// <summary>
        /// Submits a word from the menu to vanilla as if typed.
        /// </summary>
        public TerminalInputCommand RunKeyword(string word)
        {
            if (State != TerminalInputState.Menu || string.IsNullOrEmpty(word))
            {
                return TerminalInputCommand.None;
            }

            // Unlike a bar submit, the word goes only to SubmitText and never to BarText.
            return Submit(word);
        }

        /// <summary>
        /// Also runs with no pending submit while an input-owning node holds the screen, so an
        /// outcome reported during that handoff can still move the machine.
        /// </summary>
        public TerminalInputCommand Resolve(TerminalSubmitOutcome outcome)
        {
            // Only an accepted submit from the menu, or a handed-off input-owning
            // node, may change the owned screen.
            if (!(SubmitPending && (State == TerminalInputState.Menu || State == TerminalInputState.Typed)) &&
                (State != TerminalInputState.Handoff || HandoffReason != TerminalHandoffReason.InputOwningNode))
            {
                // Otherwise an outcome arriving in Menu or Typed without a pending submit is
                // ignored, as is any outcome in Inactive or in a handoff for another reason.
                return TerminalInputCommand.None;
            }

            SubmitPending = false;
            SubmitText = string.Empty;
            // Cleared before the switch, so even an unknown outcome that returns None leaves no
            // submit pending.
            BarText = string.Empty;

            switch (outcome)
            {
                case TerminalSubmitOutcome.ExternalApp:
                    State = TerminalInputState.Handoff;
                    HandoffReason = TerminalHandoffReason.ExternalApp;
                    // An app opened by a submit starts as unseen, so the PollExternalApp timeout
                    // applies; ExternalAppDetected instead starts it as seen.
                    _externalAppSeenOpen = false;
                    _externalAppClosedPolls = 0;
                    return TerminalInputCommand.HandOff;

                case TerminalSubmitOutcome.InputOwningNode:
                    State = TerminalInputState.Handoff;
                    HandoffReason = TerminalHandoffReason.InputOwningNode;
                    return TerminalInputCommand.HandOff;

                case TerminalSubmitOutcome.VanillaPage:
                    // An unrecognized word, or a recognized one vanilla answered with
                    // a page: that answer is in the typed backdrop, and the command bar
                    // shows the word the player typed.
                    State = TerminalInputState.Typed;
                    Backdrop = TerminalTypedBackdrop.VanillaPage;
                    HandoffReason = TerminalHandoffReason.None;
                    return TerminalInputCommand.ShowVanillaPage;

                case TerminalSubmitOutcome.RenderedPage:
                case TerminalSubmitOutcome.ShortResponse:
                case TerminalSubmitOutcome.NoResult:
                    // Ours: go back to the full catalogue.
                    return ShowMenu();

                default:
                    return TerminalInputCommand.None;
            }
        }

        /// <summary>
        /// An external app opened while the menu owned the screen; hand off until it closes.
        /// </summary>
        public TerminalInputCommand ExternalAppDetected()
        {
            if (State != TerminalInputState.Menu && State != TerminalInputState.Typed)
            {
                return TerminalInputCommand.None;
            }

            // Marked seen at once, so PollExternalApp returns to the menu on the first closed poll
            // without waiting for the timeout.
            State = TerminalInputState.Handoff;
            HandoffReason = TerminalHandoffReason.ExternalApp;
            _externalAppSeenOpen = true;
            _externalAppClosedPolls = 0;
            BarText = string.Empty;
            SubmitText = string.Empty;
            SubmitPending = false;
            return TerminalInputCommand.HandOff;
        }

        /// <summary>
        /// Each completed update while handed off to an external app: once the app
        /// closes, or was never seen open before the timeout, returns to the catalogue.
        /// </summary>
        public TerminalInputCommand PollExternalApp(bool open, bool inputOwningNodeShown)
        {
            if (State != TerminalInputState.Handoff || HandoffReason != TerminalHandoffReason.ExternalApp)
            {
                return TerminalInputCommand.None;
            }

            if (open)
            {
                _externalAppSeenOpen = true;
                return TerminalInputCommand.None;
            }

            if (!_externalAppSeenOpen)
            {
                // Example: an app never seen open gets 119 closed polls that return None; the
                // 120th falls through to the checks below.
                if (++_externalAppClosedPolls < ExternalAppOpenTimeoutPolls)
                {
                    return TerminalInputCommand.None;
                }
            }

            if (inputOwningNodeShown)
            {
                // An input-owning node raised its own screen.
                HandoffReason = TerminalHandoffReason.InputOwningNode;
                // The state stays Handoff, and later polls return None because they act only on
                // the ExternalApp reason.
                return TerminalInputCommand.None;
            }

            return ShowMenu();
        }

        /// <summary>
        /// Does nothing while enabled. Once disabled, a menu-owned screen is handed back with
        /// reason Disabled, and an app or node handoff is relabelled Disabled so neither polling
        /// nor Resolve returns it to the menu.
        /// </summary>
        public TerminalInputCommand Tick(bool enabled)
        {
            if (enabled)
            {
                return TerminalInputCommand.None;
            }

            if (State == TerminalInputState.Menu || State == TerminalInputState.Typed)
            {
                State = TerminalInputState.Handoff;
                HandoffReason = TerminalHandoffReason.Disabled;
                BarText = string.Empty;
                SubmitPending = false;
                return TerminalInputCommand.HandOff;
            }

            if (State == TerminalInputState.Handoff && HandoffReason is TerminalHandoffReason.ExternalApp or TerminalHandoffReason.InputOwningNode)
            {
                HandoffReason = TerminalHandoffReason.Disabled;
            }

            return TerminalInputCommand.None;
        }

        public bool Acts(TerminalHook hook, bool enabled) => Acts(hook, enabled, State, HandoffReason);

        /// <summary>
        /// BeginUsingTerminal follows only the setting; every other hook acts when the menu owns
        /// the screen, and during Handoff only where the machine still tracks the owner:
        /// QuitTerminal for an app or a node, Update for an app (its polling), OnSubmit for a node
        /// (its Resolve). Inactive answers false to all of them.
        /// </summary>
        public static bool Acts(TerminalHook hook, bool enabled, TerminalInputState state, TerminalHandoffReason reason)
        {
            if (hook == TerminalHook.BeginUsingTerminal) return enabled; // a fresh use follows the setting

            var menuOwned = state is TerminalInputState.Menu or TerminalInputState.Typed;

            return hook switch
            {
                TerminalHook.QuitTerminal => menuOwned
                    || (state == TerminalInputState.Handoff && reason is TerminalHandoffReason.ExternalApp or TerminalHandoffReason.InputOwningNode),
                TerminalHook.Update => menuOwned
                    || (state == TerminalInputState.Handoff && reason == TerminalHandoffReason.ExternalApp),
                TerminalHook.OnSubmit => menuOwned
                    || (state == TerminalInputState.Handoff && reason == TerminalHandoffReason.InputOwningNode),
                TerminalHook.TextChanged or TerminalHook.PressEsc => menuOwned,
                _ => false,
            };
        }

        /// <summary>
        /// Records the word and marks it pending without changing State; the caller sends
        /// SubmitText to vanilla and reports back through Resolve.
        /// </summary>
        private TerminalInputCommand Submit(string text)
        {
            SubmitText = text;
            SubmitPending = true;
            return TerminalInputCommand.SubmitToVanilla;
        }

        /// <summary>
        /// Resets state, backdrop, reason and bar but not SubmitText or SubmitPending, so a submit
        /// still pending when Escape closes the bar can still be resolved from Menu.
        /// </summary>
        private TerminalInputCommand ShowMenu()
        {
            State = TerminalInputState.Menu;
            Backdrop = TerminalTypedBackdrop.Menu;
            HandoffReason = TerminalHandoffReason.None;
            BarText = string.Empty;
            return TerminalInputCommand.ShowMenu;
        }
    }
}
