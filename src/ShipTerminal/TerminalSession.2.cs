/*
 * Runs the terminal's custom menu: one static Active session per opened terminal, holding the
 * current view, selection, scroll position and the text written into the terminal's input field.
 * Open builds a keyword catalogue from the terminal's keyword table, derives the home and OTHER
 * rows from it, and renders home. Input calls such as MoveSelection, OpenSelected and Back change
 * state and then call Render. Render drops the cached frame, and WriteScreen rebuilds it through
 * BuildScreenText, which cuts it to the measured row count and pins the prompt to the bottom. Text
 * that must go through the terminal's own parser is queued, taken by TryTakeQueuedSubmit and
 * answered through ResolveSubmitResultClaim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Store;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal sealed partial class TerminalSession
    {
        /// <summary>
        /// Upper bound on the response lines SetResponseNote keeps; each kept line costs one list
        /// row in ListVisibleRows.
        /// </summary>
        private const int ResponseNoteMaxLines = 4;
        /// <summary>
        /// Row count used for layout until MeasureScreen has measured a nonzero count; ScreenRows
        /// falls back to it.
        /// </summary>
        internal const int FixtureScreenRows = 31;
        /// <summary>
        /// Rows reserved below the content: PromptGapRows for the blank line above the prompt,
        /// TabHintRows for the tab hint or typed bar, and HomeBoxRows for the three-line prompt box
        /// on the home page. PageRowBudget and HomeRowBudget subtract them from ScreenRows.
        /// </summary>
        internal const int PromptGapRows = 1;
        internal const int TabHintRows = 1;
        internal const int HomeBoxRows = 3;
        /// <summary>
        /// Rows the home and other list views spend outside the list itself; ListVisibleRows
        /// subtracts them from the row budget before deciding how many list rows fit.
        /// </summary>
        private const int HomeListFixedRows = 5;
        private const int OtherListFixedRows = 4;

        private readonly Terminal _terminal;
        /// <summary>
        /// Current page. Moons and the two ledger views use their own selection logic, while Home
        /// and Other drive _rows with _selected and _top.
        /// </summary>
        private View _view;
        /// <summary>
        /// _selected indexes _rows; _top is the first row index drawn, adjusted so the selection
        /// stays inside the visible window.
        /// </summary>
        private int _selected;
        private int _top;
        /// <summary>
        /// Result or refusal text shown inline in the moon detail box of the route named by
        /// _inlineMoonResultRouteIndex.
        /// </summary>
        private string _lastResultText;
        /// <summary>
        /// True only while this session writes screen text; IsRendering exposes it for that span.
        /// </summary>
        private bool _rendering;
        /// <summary>
        /// Set once the original rich-text flag, sprite asset and margin are saved, and cleared by
        /// RestoreTerminalTextStyle. The next capture therefore reads fresh values, and a restore
        /// without a prior capture does nothing.
        /// </summary>
        private bool _terminalTextStyleCaptured;
        private bool _originalTerminalRichText;
        private TMP_SpriteAsset _originalTerminalSpriteAsset;
        private Vector4 _originalTerminalMargin;
        private TerminalKeywordCatalog _catalogue;
        /// <summary>
        /// Result nodes of the first non-verb keywords spelled moons and store, found by
        /// BuildCatalogue; IsOwnPageNode compares submitted nodes against them.
        /// </summary>
        private TerminalNode _moonsNode;
        private TerminalNode _storeNode;
        /// <summary>
        /// Three-layer text cache: _frameBody is the view text, _noteBlock the response note, and
        /// _screenHead both of them cut and gapped by PinPrompt. A null layer is rebuilt on the
        /// next BuildScreenText.
        /// </summary>
        private string _frameBody;
        private string _noteBlock;
        private TerminalHeaderStatus _header;
        private string _screenHead;
        /// <summary>
        /// Blank-row count PinPrompt computed for the home box, reused when the typed bar replaces
        /// the menu prompt without a new PinPrompt.
        /// </summary>
        private int _homeGapRows;
        /// <summary>
        /// Prompt text drawn below the frame when nothing is typed: the home box or the tab hint.
        /// </summary>
        private string _menuPrompt;
        /// <summary>
        /// Measured printed-row count, zero until measured; _rowPitchEm is the line advance in ems
        /// of font size.
        /// </summary>
        private int _screenRows;
        private float _rowPitchEm;
        /// <summary>
        /// Cached ScrollRect lookup. The resolved flag also records a lookup that found nothing, so
        /// GetComponentInParent runs only once per session.
        /// </summary>
        private ScrollRect _screenScroll;
        private bool _screenScrollResolved;
        /// <summary>
        /// Screen text captured before a vanilla page takes over. It is drawn under the typed bar
        /// while the input machine reports the vanilla-page backdrop.
        /// </summary>
        private string _vanillaBackdrop;
        /// <summary>
        /// Caret width and blink rate read in the constructor. ShowCaret sets both to zero to hide
        /// the caret and back to these values to show it.
        /// </summary>
        private readonly int _vanillaCaretWidth;
        private readonly float _vanillaCaretBlinkRate;
        /// <summary>
        /// Text written by DrawIdle, kept until ReleaseIdle.
        /// </summary>
        private string _idleText;
        /// <summary>
        /// A submit waiting to be taken, as text plus callback. TryTakeQueuedSubmit moves the
        /// callback into _submitResultClaim and sets the armed flag. The flag is kept apart from
        /// the delegate, so a null callback still counts as a claim in flight.
        /// </summary>
        private string _queuedSubmitText;
        private Action<TerminalNode> _queuedSubmitResult;
        private Action<TerminalNode> _submitResultClaim;
        private bool _submitResultClaimArmed;

        /// <summary>
        /// Route index armed by a first ENTER on a moon, or -1 when none; a second ENTER on the
        /// same route routes the ship. _inlineMoonResultRouteIndex marks the route whose detail box
        /// shows _lastResultText.
        /// </summary>
        private int _expandedMoonRouteIndex = -1;
        private int _inlineMoonResultRouteIndex = -1;
        private List<ConstellationInfo> _constellations = new List<ConstellationInfo>();
        /// <summary>
        /// Fuel quotes keyed by RouteIndex. They are cleared at the start of each moon build and
        /// after routing, so each build queries a route at most once.
        /// </summary>
        private readonly Dictionary<int, ShipFuelQuote> _fuelQuotes = new Dictionary<int, ShipFuelQuote>();
        private List<StoreEntry> _storeEntries = new List<StoreEntry>();
        private List<ShipUpgradeRow> _refits = new List<ShipUpgradeRow>();
        private List<RefitSubRow> _refitSubRows = new List<RefitSubRow>();
        private List<MitezoUpgradeRow> _mitezoUpgrades = new List<MitezoUpgradeRow>();

        /// <summary>
        /// Rows of the current list view. Home and Other copy _homeRows or _otherRows into it;
        /// ledger views rebuild it with LedgerRow payloads.
        /// </summary>
        private List<MenuRow> _rows = new List<MenuRow>();
        private TerminalTypography _typography = new TerminalTypography();
        private readonly List<MenuRow> _homeRows = new List<MenuRow>();
        private readonly List<MenuRow> _otherRows = new List<MenuRow>();
        private List<string> _responseNote = new List<string>(ResponseNoteMaxLines);
        /// <summary>
        /// Saves the caret settings before any rendering changes them, so RestoreVanillaCaret can
        /// put them back.
        /// </summary>
        private TerminalSession(Terminal terminal)
        {
            _terminal = terminal;
            _vanillaCaretWidth = terminal.screenText.caretWidth;
            _vanillaCaretBlinkRate = terminal.screenText.caretBlinkRate;
        }

        /// <summary>
        /// The session for the terminal in use; Open replaces it and Clear sets it to null.
        /// </summary>
        internal static TerminalSession Active { get; private set; }

        internal bool IsActive { get; private set; }
        internal bool IsRendering { get { return _rendering; } }
        internal bool IsAtRoot { get { return _view == View.Home; } }

        /// <summary>
        /// Requires both an active session and an input state in which this menu is the drawn page:
        /// Menu, or Typed.
        /// </summary>
        private bool IsOnScreen
        {
            get
            {
                TerminalInputState state = TerminalInputDriver.Machine.State;
                return IsActive && (state == TerminalInputState.Menu || state == TerminalInputState.Typed);
            }
        }

        /// <summary>True when the mod's page is the visible one on this very terminal.</summary>
        internal static bool IsOnScreenFor(Terminal terminal)
        {
            return Active != null && Active.IsOnScreen && ReferenceEquals(Active._terminal, terminal);
        }

        /// <summary>
        /// Null unless a session is active and on screen; otherwise that session's terminal.
        /// </summary>
        internal static Terminal OnScreenTerminal
        {
            get { return Active != null && Active.IsOnScreen ? Active._terminal : null; }
        }

        /// <summary>
        /// Active is assigned first, so code reached from the calls below already sees the new
        /// session. The header status is read before OpenHome renders, because BuildText draws its
        /// credits and fuel text. SubscribeRefitResults hooks the refit purchase event that Clear
        /// unhooks.
        /// </summary>
        internal static void Open(Terminal terminal)
        {
            Active = new TerminalSession(terminal);
            Active.IsActive = true;
            Active._header = TerminalHeaderStatus.Read(terminal);
            Active.SubscribeRefitResults();
            Active.BuildCatalogue();
            Active.OpenHome();
        }

        /// <summary>
        /// Active is cleared before teardown, so IsOnScreenFor and OnScreenTerminal report nothing
        /// while the old session restores text style, caret and credits readout. A call with no
        /// session does nothing.
        /// </summary>
        internal static void Clear()
        {
            TerminalSession closing = Active;
            Active = null;
            if (closing != null)
            {
                closing.IsActive = false;
                closing.UnsubscribeRefitResults();
                closing.ClearSubmitResultClaim();
                closing.RestoreTerminalTextStyle();
                closing.RestoreVanillaCaret();
                TerminalCreditsReadout.Restore();
            }
        }

        /// <summary>
        /// Returns a session that is neither Active nor IsActive. WriteScreen returns early for
        /// such a session, which is why DrawIdle writes the screen text itself.
        /// </summary>
        internal static TerminalSession CreateIdlePresenter(Terminal terminal)
        {
            if (terminal == null || terminal.screenText == null)
            {
                throw new InvalidOperationException("the terminal has no screen text");
            }
            return new TerminalSession(terminal);
        }

        internal bool Presents(Terminal terminal)
        {
            return ReferenceEquals(_terminal, terminal);
        }

        internal TerminalHeaderStatus Header
        {
            get { return _header; }
        }

        internal string IdleText
        {
            get { return _idleText; }
        }

        /// <summary>
        /// Draws the home page with the given header. It rebuilds the catalogue, resets to home and
        /// drops the cached frame and note before styling, so the text is built from scratch. The
        /// written text is read back from the field into currentText and _idleText, and textAdded
        /// is zero because nothing is typed.
        /// </summary>
        internal void DrawIdle(TerminalHeaderStatus status)
        {
            TerminalInputDriver.ClearVanillaMedia(_terminal);
            TerminalInputDriver.CaptureScreenColour(_terminal);
            _header = status;
            BuildCatalogue();
            ResetToHome();
            _frameBody = null;
            _noteBlock = null;
            ApplyViewTextStyle();
            FuelTerminalSprite.Install(_terminal);
            ApplyScreenMargin(null);
            // A null typed bar makes BuildScreenText append the idle menu prompt.
            string drawn = BuildScreenText(null);
            try
            {
                _rendering = true;
                _terminal.screenText.text = drawn;
                _terminal.currentText = _terminal.screenText.text;
                _terminal.textAdded = 0;
                _idleText = _terminal.currentText;
            }
            finally
            {
                _rendering = false;
            }
        }

        /// <summary>
        /// Forgets the idle text and puts back the captured text style.
        /// </summary>
        internal void ReleaseIdle()
        {
            _idleText = null;
            RestoreTerminalTextStyle();
        }

        /// <summary>
        /// Activates the selected row. Moons and ledger views handle ENTER themselves and
        /// re-render; a ledger selection may return a word for the caller to submit. A home or
        /// OTHER row whose payload is a string returns that keyword without rendering, leaving the
        /// submit to the caller. A row with an action runs it and re-renders. A disabled or
        /// out-of-range selection only re-renders.
        /// </summary>
        internal string OpenSelected()
        {
            ClearResponseNote();
            // If the selected row became disabled after the list changed, CoerceSelection first
            // moves the selection to the first enabled row.
            CoerceSelection();
            if (_view == View.Moons)
            {
                SubmitMoonMenuSelection();
                Render();
                return null;
            }
            if (IsLedgerView)
            {
                string submit = OpenLedgerSelection();
                Render();
                return submit;
            }
            if (_rows != null && _selected >= 0 && _selected < _rows.Count && _rows[_selected].Enabled)
            {
                MenuRow row = _rows[_selected];
                string keyword = row.Payload as string;
                if (keyword != null)
                {
                    return keyword;
                }
                row.Action?.Invoke();
            }
            Render();
            return null;
        }

        /// <summary>True when the terminal's submitted word is one of this mod's two pages, whose consequence it owns.</summary>
        internal bool IsOwnPageNode(TerminalNode node)
        {
            return node != null && (node == _moonsNode || node == _storeNode);
        }

        internal void OpenOwnPageFor(TerminalNode node)
        {
            // A submit result beats the node: vanilla names this page, but the player may have taken its
            // words literally (a STORE item named "store"), and their result is what the terminal said.
            if (HasSubmitResultClaim)
            {
                ResolveSubmitResultClaim(node);
                return;
            }
            // Without a claim, the node opens its page: the moons node opens MOONS, and any other
            // node opens STORE, since IsOwnPageNode admits only these two.
            ClearResponseNote();
            if (node == _moonsNode)
            {
                OpenMoons();
                return;
            }
            OpenStore();
        }

        /// <summary>True while a queued submit's result hand-off is in flight.</summary>
        internal bool HasSubmitResultClaim
        {
            get { return _submitResultClaimArmed; }
        }

        /// <summary>
        /// Holds a single pending submit; a second call before it is taken replaces the first.
        /// </summary>
        internal void QueueVanillaSubmit(string text, Action<TerminalNode> onResult)
        {
            _queuedSubmitText = text;
            _queuedSubmitResult = onResult;
        }

        /// <summary>
        /// Empties the queue in every case. Null or empty text returns false and arms nothing.
        /// Otherwise the callback becomes the armed claim that ResolveSubmitResultClaim later fires
        /// with the node the terminal produced.
        /// </summary>
        internal bool TryTakeQueuedSubmit(out string text)
        {
            text = _queuedSubmitText;
            Action<TerminalNode> result = _queuedSubmitResult;
            _queuedSubmitText = null;
            _queuedSubmitResult = null;
            if (string.IsNullOrEmpty(text))
            {
                text = null;
                return false;
            }
            _submitResultClaim = result;
            _submitResultClaimArmed = true;
            return true;
        }

        /// <summary>
        /// Disarms before invoking, so a callback that queues another submit starts from a clean
        /// claim. Exceptions from the callback are logged, not rethrown, and the screen is rendered
        /// afterwards either way.
        /// </summary>
        internal void ResolveSubmitResultClaim(TerminalNode node)
        {
            if (!_submitResultClaimArmed)
            {
                return;
            }
            Action<TerminalNode> result = _submitResultClaim;
            _submitResultClaim = null;
            _submitResultClaimArmed = false;
            ClearResponseNote();
            try
            {
                result?.Invoke(node);
            }
            catch (Exception error)
            {
                TerminalBootstrap.Log?.LogWarning("[Terminal] Page submit result failed: " + error.Message);
            }
            Render();
        }

        /// <summary>
        /// Drops both the queued submit and any armed claim without calling back; Clear calls this
        /// on teardown.
        /// </summary>
        internal void ClearSubmitResultClaim()
        {
            _queuedSubmitText = null;
            _queuedSubmitResult = null;
            _submitResultClaim = null;
            _submitResultClaimArmed = false;
        }

        /// <summary>
        /// Keeps the last ResponseNoteMaxLines non-blank lines of the answer in their original
        /// order, by walking backwards and inserting at the front. For lines a, b, c, blank, d, e,
        /// f it keeps c, d, e, f. The new note appears at the next BuildScreenText, because
        /// _noteBlock is nulled here.
        /// </summary>
        internal void SetResponseNote(string vanillaText)
        {
            if (_responseNote == null)
            {
                _responseNote = new List<string>(ResponseNoteMaxLines);
            }
            _responseNote.Clear();
            _noteBlock = null;
            if (string.IsNullOrWhiteSpace(vanillaText))
            {
                return;
            }
            string[] lines = vanillaText.Trim().Split('\n');
            for (int i = lines.Length - 1; i >= 0 && _responseNote.Count < ResponseNoteMaxLines; i--)
            {
                // TrimEnd also removes the carriage return that splitting a CRLF text on '\n'
                // leaves behind.
                string text = lines[i].TrimEnd();
                if (text.Length > 0)
                {
                    _responseNote.Insert(0, text);
                }
            }
        }

        /// <summary>
        /// Nulls _noteBlock only when a note was showing, so clearing an empty note keeps the
        /// cached layers.
        /// </summary>
        private void ClearResponseNote()
        {
            if (_responseNote != null && _responseNote.Count > 0)
            {
                _responseNote.Clear();
                _noteBlock = null;
            }
        }

        internal void CaptureVanillaBackdrop()
        {
            // Empty string when there is no screen text to capture.
            _vanillaBackdrop = _terminal != null && _terminal.screenText != null ? _terminal.screenText.text : string.Empty;
        }

        // Prefixed with the blank the native submit would have written for the ENTER keystroke.
        internal const string VanillaSubmitPrefix = "\n> ";

        /// <summary>
        /// Restores the terminal's own text style, then writes the prefix and the command.
        /// textAdded counts only the command, not the prefix.
        /// </summary>
        internal void WriteVanillaSubmit(string command)
        {
            ClearResponseNote();
            RestoreTerminalTextStyle();
            if (_terminal == null || _terminal.screenText == null)
            {
                return;
            }
            ApplyTerminalText(VanillaSubmitPrefix + command, command.Length);
        }

        /// <summary>
        /// The first pass collects every keyword that some verb lists as a compatible noun, so the
        /// second pass can flag nouns with a set lookup. The second pass records one
        /// TerminalKeywordInfo per non-null keyword. The classifier then also receives external app
        /// commands and whether the assignment capability is registered, and the home rows are
        /// rebuilt from its result.
        /// </summary>
        private void BuildCatalogue()
        {
            TerminalNodesList nodes = _terminal != null ? _terminal.terminalNodes : null;
            TerminalKeyword[] all = nodes != null ? nodes.allKeywords : null;
            List<TerminalKeywordInfo> infos = new List<TerminalKeywordInfo>(all != null ? all.Length : 0);
            if (all != null)
            {
                HashSet<TerminalKeyword> asNoun = new HashSet<TerminalKeyword>();
                for (int i = 0; i < all.Length; i++)
                {
                    TerminalKeyword verb = all[i];
                    if (verb == null || !verb.isVerb || verb.compatibleNouns == null)
                    {
                        continue;
                    }
                    for (int n = 0; n < verb.compatibleNouns.Length; n++)
                    {
                        CompatibleNoun pairing = verb.compatibleNouns[n];
                        if (pairing != null && pairing.noun != null)
                        {
                            asNoun.Add(pairing.noun);
                        }
                    }
                }
                for (int i = 0; i < all.Length; i++)
                {
                    TerminalKeyword keyword = all[i];
                    if (keyword == null)
                    {
                        continue;
                    }
                    infos.Add(new TerminalKeywordInfo(
                        keyword.word, keyword.isVerb, keyword.defaultVerb != null,
                        asNoun.Contains(keyword), keyword.specialKeywordResult != null,
                        keyword.accessTerminalObjects));
                    // Only the first non-verb keyword with a result node is kept for each of the
                    // two words; later duplicates are skipped by the null checks.
                    if (!keyword.isVerb && keyword.specialKeywordResult != null)
                    {
                        if (_moonsNode == null && string.Equals(keyword.word, "moons", StringComparison.OrdinalIgnoreCase))
                        {
                            _moonsNode = keyword.specialKeywordResult;
                        }
                        else if (_storeNode == null && string.Equals(keyword.word, "store", StringComparison.OrdinalIgnoreCase))
                        {
                            _storeNode = keyword.specialKeywordResult;
                        }
                    }
                }
            }

            List<string> externalAppCommands = new List<string>();
            ExternalTerminalApps.Commands(externalAppCommands);
            ZENRIRIXCore.Modules.Objectives.IMoonAssignmentDirectory assignments;
            // Only the presence of the capability is passed on; the directory it returns is not
            // used here.
            bool assignmentMapAvailable = ZENRIRIXCore.Modules.ModuleCapabilityRegistry.TryGet(
                "zenririx.objectives.assignments", out assignments);
            _catalogue = TerminalKeywordClassifier.Classify(infos, externalAppCommands, assignmentMapAvailable);
            BuildHomeRows();
            // Missing logging config counts as off.
            if (ShipSystemsBootstrap.VerboseLogging?.Value ?? false)
            {
                LogCatalogue(infos);
            }
        }

        /// <summary>
        /// Logs the OTHER list and the words left out only for being vanilla words. A word is
        /// listed when IsVanillaWord matches it and PassesCommandFilters finds that its flags alone
        /// would have qualified it.
        /// </summary>
        private void LogCatalogue(List<TerminalKeywordInfo> infos)
        {
            List<string> hidden = new List<string>();
            for (int i = 0; i < infos.Count; i++)
            {
                if (IsVanillaWord(infos[i].Word) && PassesCommandFilters(infos[i]))
                {
                    hidden.Add(infos[i].Word);
                }
            }
            IReadOnlyList<string> otherNames = _catalogue.Other;
            TerminalBootstrap.Log?.LogInfo("[Terminal] "
                + "OTHER: " + (otherNames.Count > 0 ? string.Join(", ", otherNames) : "none")
                + "; dropped as vanilla words: " + (hidden.Count > 0 ? string.Join(", ", hidden) : "none") + ".");
        }

        /// <summary>
        /// Trims the word and compares it case-insensitively with each entry of VanillaWords; blank
        /// words are never vanilla.
        /// </summary>
        private static bool IsVanillaWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                return false;
            }
            string normalized = word.Trim();
            string[] vanillaWords = TerminalKeywordClassifier.VanillaWords;
            for (int i = 0; i < vanillaWords.Length; i++)
            {
                if (string.Equals(normalized, vanillaWords[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private const string FilterProbeWord = "zenririx-filter-probe";

        /// <summary>
        /// Classifies a lone info carrying the same flags under the word FilterProbeWord, with no
        /// external commands and no assignment map. A single OTHER entry means the flags pass the
        /// classifier's filters whatever the original word was.
        /// </summary>
        private static bool PassesCommandFilters(TerminalKeywordInfo info)
        {
            TerminalKeywordInfo probe = new TerminalKeywordInfo(FilterProbeWord, info.IsVerb,
                info.HasDefaultVerb, info.IsCompatibleNoun, info.HasResult, info.AccessesTerminalObject);
            return TerminalKeywordClassifier.Classify(new[] { probe }, Array.Empty<string>(), false).Other.Count == 1;
        }

        /// <summary>
        /// Page rows open a session page when the catalogue has that page; keyword rows appear only
        /// when the catalogue gives a submit word. OTHER lists each catalogue word followed by
        /// BACK, so the OTHER view always has at least one row.
        /// </summary>
        private void BuildHomeRows()
        {
            _homeRows.Clear();
            AddPageRow(TerminalMenuPage.Moons, "MOONS", OpenMoons);
            AddPageRow(TerminalMenuPage.ShipUpgrades, "SHIP UPGRADES", OpenShipUpgrades);
            AddPageRow(TerminalMenuPage.Store, "STORE", OpenStore);
            AddKeywordRow(TerminalMenuPage.Contracts, "CONTRACTS");
            AddKeywordRow(TerminalMenuPage.Bestiary, "BESTIARY");
            AddKeywordRow(TerminalMenuPage.Storage, "STORAGE");
            AddKeywordRow(TerminalMenuPage.Scan, "SCAN");
            AddKeywordRow(TerminalMenuPage.ViewMonitor, "VIEW MONITOR");
            AddKeywordRow(TerminalMenuPage.Logs, "LOGS");
            AddPageRow(TerminalMenuPage.Other, "OTHER", OpenOther);

            _otherRows.Clear();
            IReadOnlyList<string> other = _catalogue.Other;
            for (int i = 0; i < other.Count; i++)
            {
                // The label is upper-cased for display, but the payload keeps the catalogue's
                // spelling for submission.
                _otherRows.Add(new MenuRow(other[i].ToUpperInvariant(), null, true, true, false, false, other[i]));
            }
            _otherRows.Add(new MenuRow("BACK", OpenHome, true, false, false, false, null));
        }

        private void AddPageRow(TerminalMenuPage page, string label, Action open)
        {
            if (_catalogue.Has(page))
            {
                _homeRows.Add(new MenuRow(label, open, true, true, false, false, null));
            }
        }

        // Rendered as the player would read it; activating submits the exact keyword text.
        private void AddKeywordRow(TerminalMenuPage page, string label)
        {
            string submit = _catalogue.SubmitWord(page);
            if (submit != null)
            {
                _homeRows.Add(new MenuRow(label, null, true, true, false, false, submit));
            }
        }

        private void OpenHome()
        {
            ResetToHome();
            Render();
        }

        /// <summary>
        /// Clears pending refit and purchase confirmations and any ledger result, then copies the
        /// home rows into _rows. It does not render, so DrawIdle can call it before its own write.
        /// </summary>
        private void ResetToHome()
        {
            _confirmRefitId = null;
            _purchaseConfirmPending = false;
            ClearLedgerResult();
            _view = View.Home;
            _selected = 0;
            _top = 0;
            if (_rows == null)
            {
                _rows = new List<MenuRow>();
            }
            _rows.Clear();
            if (_homeRows != null)
            {
                _rows.AddRange(_homeRows);
            }
        }

        private void OpenOther()
        {
            _view = View.Other;
            _selected = 0;
            _top = 0;
            _rows.Clear();
            // _rows is reused, so this replaces whatever list the previous view left in it.
            _rows.AddRange(_otherRows);
            Render();
        }

        /// <summary>
        /// In a ledger ESC unwinds one step at a time: a pending purchase is answered with deny,
        /// then a pending refit confirmation is dropped, then an expanded refit collapses, and only
        /// then does the page go home. In Moons an armed route is cleared before the page is left;
        /// Home ignores ESC.
        /// </summary>
        internal void Back()
        {
            ClearResponseNote();
            if (IsLedgerView)
            {
                if (_purchaseConfirmPending)
                {
                    AnswerPendingPurchase(false);
                }
                else if (_confirmRefitId != null)
                {
                    _confirmRefitId = null;
                }
                else if (!CollapseRefitDetail())
                {
                    OpenHome();
                }
                Render();
                return;
            }
            switch (_view)
            {
                case View.Home:
                    return;
                case View.Other:
                    OpenHome();
                    return;
                case View.Moons:
                    if (_expandedMoonRouteIndex >= 0)
                    {
                        _expandedMoonRouteIndex = -1;
                        _inlineMoonResultRouteIndex = -1;
                        // Rereads the constellation data so the table reflects the current state
                        // after the route is disarmed.
                        RebuildMoonRows();
                        Render();
                        return;
                    }

                    OpenHome();
                    return;
                case View.Store:
                case View.ShipUpgrades:
                    return;
            }
        }

        private void CloseTerminal()
        {
            if (_terminal == null)
            {
                return;
            }
            try
            {
                _terminal.QuitTerminal(true);
            }
            catch (Exception error)
            {
                TerminalBootstrap.Log?.LogWarning("[Terminal] Quit failed: " + error.Message);
            }
        }

        /// <summary>
        /// Ignored while a ledger confirmation is pending, so ENTER and ESC still answer for the
        /// same row. List views wrap and skip disabled rows, trying at most one full lap: with 5
        /// rows, selection 4 and direction +1 it lands on 0. Moving to another ledger row clears
        /// the previous result. With no enabled row nothing changes and nothing renders.
        /// </summary>
        internal void MoveSelection(int direction)
        {
            if (IsLedgerView && IsLedgerConfirmationPending)
            {
                return;
            }
            if (_view == View.Moons)
            {
                MoveMoonMenuSelection(direction);
                Render();
                return;
            }
            if (_rows == null || _rows.Count == 0)
            {
                return;
            }
            int next = _selected;
            for (int i = 0; i < _rows.Count; i++)
            {
                next = (next + direction + _rows.Count) % _rows.Count;
                if (_rows[next].Enabled)
                {
                    if (IsLedgerView && _selected != next)
                    {
                        ClearLedgerResult();
                    }
                    _selected = next;
                    EnsureSelectionVisible();
                    Render();
                    return;
                }
            }
        }

        /// <summary>
        /// Left and right only act in Moons, where they move focus between the constellation rail
        /// and the route table.
        /// </summary>
        internal void SwitchPanel(int direction)
        {
            if (_view == View.Moons)
            {
                SwitchMoonMenuFocus(direction);
                Render();
            }
        }

        /// <summary>
        /// Clamps the selection into range. When the clamped row is disabled, the selection moves
        /// to the first enabled row, and with none it resets to 0. Moons keeps its own indexes
        /// instead.
        /// </summary>
        private void CoerceSelection()
        {
            if (_view == View.Moons)
            {
                CoerceMoonMasterDetailSelection();
                return;
            }
            if (_rows == null || _rows.Count == 0)
            {
                _selected = 0;
                _top = 0;
                return;
            }
            _selected = Mathf.Clamp(_selected, 0, _rows.Count - 1);
            if (_rows[_selected].Enabled)
            {
                EnsureSelectionVisible();
                return;
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Enabled)
                {
                    _selected = i;
                    EnsureSelectionVisible();
                    return;
                }
            }
            _selected = 0;
            _top = 0;
        }

        /// <summary>
        /// Ledger views follow the selection with their own row count. Elsewhere _top moves just
        /// enough: with 5 visible rows, top 0 and selection 7, top becomes 3. The final clamp keeps
        /// the window from running past the last row.
        /// </summary>
        private void EnsureSelectionVisible()
        {
            if (IsLedgerView)
            {
                _top = MoonListWindow.Follow(_top, _selected, _rows.Count, LedgerVisibleRows);
                return;
            }
            int visible = ListVisibleRows;
            if (_selected < _top)
            {
                _top = _selected;
            }
            if (_selected >= _top + visible)
            {
                _top = _selected - visible + 1;
            }
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, _rows.Count - visible));
        }

        /// <summary>Printed rows, from the measured window; the fixture size answers before any render has measured it.</summary>
        internal int ScreenRows { get { return _screenRows > 0 ? _screenRows : FixtureScreenRows; } }

        /// <summary>The rows left on a page after the blank hint line above the prompt and the prompt itself.</summary>
        internal int PageRowBudget { get { return ScreenRows - PromptGapRows - TabHintRows; } }

        /// <summary>The rows left on the home page after the tab line and the prompt box.</summary>
        private int HomeRowBudget { get { return ScreenRows - TabHintRows - HomeBoxRows; } }

        /// <summary>
        /// Row pitch in ems; it falls back to FixtureRowPitchEm until MeasureScreen has measured
        /// one.
        /// </summary>
        internal float ScreenRowPitchEm { get { return _rowPitchEm > 0f ? _rowPitchEm : FixtureRowPitchEm; } }

        /// <summary>
        /// One extra row of bottom margin, in font units, only while typing on the home page, where
        /// BuildHomePromptBlock drops the box's bottom border below the last text row; zero
        /// otherwise.
        /// </summary>
        internal float TypedBoxMargin(string typedBar, float fontSize)
        {
            return typedBar != null && _view == View.Home ? ScreenRowPitchEm * fontSize : 0f;
        }

        // Each row that does not fit becomes a scroll arrow, so a listing longer than the room gets two of them.
        private int ListVisibleRows
        {
            // The whole list shows when it fits both the configured count and the row budget;
            // otherwise two budget rows are kept for the arrow lines. With 31 screen rows on home
            // and no note, the budget is 31 - 1 - 3 - 5 = 22: a 10-row list shows 10 rows, and a
            // 20-row list shows 14, the configured default.
            get
            {
                int total = _rows != null ? _rows.Count : 0;
                int configured = Mathf.Max(1, ShipSystemsBootstrap.TerminalVisibleRows?.Value ?? 14);
                int noteRows = _responseNote != null ? _responseNote.Count : 0;
                int budget = (_view == View.Home ? HomeRowBudget - HomeListFixedRows : PageRowBudget - OtherListFixedRows) - noteRows;
                return total <= configured && total <= budget
                    ? Mathf.Max(1, total)
                    : Mathf.Max(1, Mathf.Min(configured, budget - 2));
            }
        }

        /// <summary>
        /// Captures the terminal's original style on first use, then applies the session's font
        /// size, line spacing and rich text. Measuring comes after the typography change, because
        /// the row count depends on font size and line spacing.
        /// </summary>
        private void ApplyViewTextStyle()
        {
            if (_terminal == null || _terminal.screenText == null)
            {
                return;
            }
            TMP_Text textComponent = _terminal.screenText.textComponent;
            if (textComponent == null)
            {
                return;
            }
            bool firstCapture = !_terminalTextStyleCaptured;
            CaptureTerminalTextStyle(textComponent);
            if (firstCapture)
            {
                FuelTerminalSprite.Install(_terminal);
            }
            if (_typography == null)
            {
                _typography = new TerminalTypography();
            }
            float fontSize;
            float lineSpacing;
            // Writes only when TryApply yields values; RestoreTerminalTextStyle later asks the
            // same typography object for the originals.
            if (_typography.TryApply(textComponent.fontSize, textComponent.lineSpacing, out fontSize, out lineSpacing))
            {
                textComponent.fontSize = fontSize;
                textComponent.lineSpacing = lineSpacing;
            }
            textComponent.richText = true;
            TerminalGlyphs.Probe(textComponent);
            MeasureScreen(textComponent);
            if (_view == View.Moons)
            {
                ApplyMoonMenuTextStyle();
            }
        }

        // Live geometry replaces the startup guess; any change invalidates the frame the printed-row count was
        // cut to, so the next build re-cuts it.
        private void MeasureScreen(TMP_Text textComponent)
        {
            // Without a font asset the pitch is built from spacing alone and rows stay 0, so
            // ScreenRows falls back to the fixture count. The captured original margins are used,
            // not the current ones, so the extra typed-box margin does not shrink the count.
            TMP_FontAsset faceAsset = textComponent.font;
            int rows = 0;
            if (faceAsset == null)
            {
                _rowPitchEm = RowPitchEm(0f, 0f, 0f, textComponent.lineSpacing, textComponent.paragraphSpacing);
            }
            else
            {
                UnityEngine.TextCore.FaceInfo face = faceAsset.faceInfo;
                _rowPitchEm = RowPitchEm(face.lineHeight, face.pointSize, face.scale,
                    textComponent.lineSpacing, textComponent.paragraphSpacing);
                RectTransform window = ScreenWindow();
                if (window != null)
                {
                    rows = ScreenRowsFor(window.rect.height, ScreenFieldInsets(),
                        _originalTerminalMargin.y, _originalTerminalMargin.w, textComponent.fontSize, _rowPitchEm,
                        FaceExtentEm(face.ascentLine, face.descentLine, face.pointSize, face.scale));
                }
            }
            rows = Math.Max(0, rows);
            if (rows != _screenRows)
            {
                _screenRows = rows;
                // A new row count invalidates the frame, since PinPrompt cut it to the old count.
                _frameBody = null;
            }
        }

        private RectTransform ScreenWindow()
        {
            if (!_screenScrollResolved)
            {
                _screenScroll = _terminal.screenText.GetComponentInParent<ScrollRect>();
                _screenScrollResolved = true;
            }
            if (_screenScroll == null)
            {
                return null;
            }
            // The viewport is preferred; a ScrollRect without one uses its own rect.
            return _screenScroll.viewport != null ? _screenScroll.viewport : _screenScroll.transform as RectTransform;
        }

        /// <summary>
        /// Vertical space the input field's frame uses outside its text viewport; zero when either
        /// rect is missing.
        /// </summary>
        private float ScreenFieldInsets()
        {
            TMP_InputField field = _terminal.screenText;
            RectTransform viewport = field.textViewport;
            RectTransform frame = field.transform as RectTransform;
            return viewport == null || frame == null ? 0f : Mathf.Max(0f, frame.rect.height - viewport.rect.height);
        }

        /// <summary>
        /// One row for the last line plus as many full pitches as fit above it. With height 600,
        /// insets 0, margins 10 and 10, font size 20, pitch 1.01 and extent 1.2, about 556 units
        /// remain; 556 / 20.2 is about 27.5, so 1 + 27.5 floors to 28 rows. A non-positive height,
        /// size or pitch gives 0.
        /// </summary>
        internal static int ScreenRowsFor(float windowHeight, float fieldInsets, float marginTop, float marginBottom,
            float fontSize, float rowPitchEm, float faceExtentEm)
        {
            if (windowHeight <= 0f || fontSize <= 0f || rowPitchEm <= 0f)
            {
                return 0;
            }
            const float RoundingAllowanceEm = 0.01f;
            // The last glyph's descent rests on its baseline: only the ascent-to-descent height of the face
            // must fit below the last row's pitch.
            float contentHeight = windowHeight - fieldInsets - marginTop - marginBottom
                - faceExtentEm * fontSize - RoundingAllowanceEm;
            return (int)Math.Floor(1 + contentHeight / (rowPitchEm * fontSize));
        }

        /// <summary>
        /// Saves once per capture; later calls keep the first values until a restore clears the
        /// flag.
        /// </summary>
        private void CaptureTerminalTextStyle(TMP_Text textComponent)
        {
            if (_terminalTextStyleCaptured || textComponent == null)
            {
                return;
            }
            _originalTerminalRichText = textComponent.richText;
            _originalTerminalSpriteAsset = textComponent.spriteAsset;
            _originalTerminalMargin = textComponent.margin;
            _terminalTextStyleCaptured = true;
        }

        /// <summary>
        /// Puts back font size, line spacing, rich text, sprite asset and margin, then clears the
        /// captured flag so the next styling captures again.
        /// </summary>
        internal void RestoreTerminalTextStyle()
        {
            if (!_terminalTextStyleCaptured)
            {
                return;
            }
            TMP_InputField field = _terminal != null ? _terminal.screenText : null;
            TMP_Text textComponent = field != null ? field.textComponent : null;
            if (textComponent == null)
            {
                return;
            }
            float fontSize;
            float lineSpacing;
            if (_typography != null && _typography.TryRestore(out fontSize, out lineSpacing))
            {
                textComponent.fontSize = fontSize;
                textComponent.lineSpacing = lineSpacing;
            }
            textComponent.richText = _originalTerminalRichText;
            textComponent.spriteAsset = _originalTerminalSpriteAsset;
            textComponent.margin = _originalTerminalMargin;
            _terminalTextStyleCaptured = false;
        }

        /// <summary>
        /// Drops the frame and note caches so the next write rebuilds the view text. Redraw keeps
        /// them and only refreshes the prompt part, which suits changes to the typed bar alone.
        /// </summary>
        internal void Render()
        {
            _frameBody = null;
            _noteBlock = null;
            if (_terminal != null)
            {
                WriteScreen();
            }
        }

        internal void Redraw()
        {
            WriteScreen();
        }

        /// <summary>
        /// Renders only when the status differs and the menu is what the player sees, directly or
        /// behind the typed bar; a vanilla-page backdrop is left alone.
        /// </summary>
        internal void RefreshHeader(TerminalHeaderStatus current)
        {
            if (!IsActive || _terminal == null)
            {
                return;
            }
            TerminalInputMachine machine = TerminalInputDriver.Machine;
            if (machine.State == TerminalInputState.Menu
                || machine.State == TerminalInputState.Typed && machine.Backdrop == TerminalTypedBackdrop.Menu)
            {
                if (!current.Equals(_header))
                {
                    _header = current;
                    Render();
                }
            }
        }

        private void WriteScreen()
        {
            if (!IsActive || _terminal == null || _terminal.screenText == null)
            {
                return;
            }
            TerminalInputMachine machine = TerminalInputDriver.Machine;
            if (machine.State == TerminalInputState.Typed && machine.Backdrop == TerminalTypedBackdrop.VanillaPage)
            {
                // The vanilla reader owns this screen now.
                RestoreTerminalTextStyle();
                TerminalCreditsReadout.Restore();
                // The captured vanilla text with the typed bar appended; textAdded is the bar's
                // length.
                string bar = machine.BarText;
                ApplyTerminalText((_vanillaBackdrop ?? string.Empty) + bar, bar.Length);
                return;
            }
            if (machine.State != TerminalInputState.Menu && machine.State != TerminalInputState.Typed)
            {
                return;
            }
            ApplyViewTextStyle();
            // The credits readout is hidden while the menu draws and restored when a vanilla page
            // or Clear takes over.
            TerminalCreditsReadout.Hide(_terminal);
            string typedBar = machine.State == TerminalInputState.Typed ? machine.BarText : null;
            ApplyScreenMargin(typedBar);
            ApplyTerminalText(BuildScreenText(typedBar), typedBar != null ? typedBar.Length : 0);
        }

        /// <summary>
        /// The margin is always computed from the captured original, so repeated calls do not add
        /// up.
        /// </summary>
        private void ApplyScreenMargin(string typedBar)
        {
            TMP_Text textComponent = _terminal.screenText.textComponent;
            if (_terminalTextStyleCaptured && textComponent != null)
            {
                Vector4 baseMargin = _originalTerminalMargin;
                textComponent.margin = new Vector4(baseMargin.x, baseMargin.y, baseMargin.z,
                    baseMargin.w + TypedBoxMargin(typedBar, textComponent.fontSize));
            }
        }

        /// <summary>The view's complete screen text with the pinned prompt block, exactly as the terminal is set.</summary>
        internal string BuildScreenText(string typedBar)
        {
            if (_frameBody == null)
            {
                CoerceSelection();
                _frameBody = _view == View.Moons || IsLedgerView ? BuildText() : BuildText() + Environment.NewLine;
                _screenHead = null;
            }
            if (_noteBlock == null)
            {
                _noteBlock = BuildNoteBlock();
                _screenHead = null;
            }
            if (_screenHead == null)
            {
                PinPrompt();
            }
            if (typedBar == null)
            {
                return _screenHead + _menuPrompt;
            }
            return _screenHead + (_view == View.Home ? BuildHomePromptBlock(typedBar, ScreenRowPitchEm, _homeGapRows)
                : BarPrefix + typedBar);
        }

        /// <summary>
        /// When frame plus prompt rows exceed ScreenRows, the top rows are dropped so the bottom
        /// stays visible, and the gap pads the rest so the prompt sits on the last rows. Off home
        /// with 31 rows, a 35-row frame loses 35 + 1 + 1 - 31 = 6 rows, leaving 29 and a 1-row gap;
        /// a 20-row frame keeps everything and gets 31 - 20 - 1 = 10 blank rows. On home the gap
        /// goes into the box block.
        /// </summary>
        private void PinPrompt()
        {
            bool boxed = _view == View.Home;
            // TAB line and the prompt box on the home page; the single menu prompt everywhere else.
            int gap = boxed ? HomeBoxRows + TabHintRows : TabHintRows;
            string frame = _frameBody + _noteBlock;
            int rows = CountRows(frame);
            int surplus = Math.Min(rows, rows + PromptGapRows + gap - ScreenRows);
            if (surplus > 0)
            {
                frame = frame.Substring(SkipLeadingRows(frame, surplus));
                rows -= surplus;
            }
            int gapRows = Math.Max(1, ScreenRows - rows - gap);
            if (boxed)
            {
                _homeGapRows = gapRows;
                _menuPrompt = BuildHomePromptBlock(null, ScreenRowPitchEm, gapRows);
            }
            else
            {
                StringBuilder gapped = new StringBuilder(frame, frame.Length + gapRows * Environment.NewLine.Length);
                for (int i = 0; i < gapRows; i++)
                {
                    gapped.Append(Environment.NewLine);
                }
                frame = gapped.ToString();
                _menuPrompt = BuildTabHint();
            }
            _screenHead = frame;
        }

        /// <summary>
        /// Counts '\n' characters, so a final line without a newline is not counted and a CRLF pair
        /// counts once.
        /// </summary>
        private static int CountRows(string text)
        {
            int rows = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    rows++;
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns the index just past the rows-th newline, or the text length when there are fewer
        /// newlines.
        /// </summary>
        private static int SkipLeadingRows(string text, int rows)
        {
            int at = 0;
            for (int i = 0; i < rows && at < text.Length; i++)
            {
                int next = text.IndexOf('\n', at);
                if (next < 0)
                {
                    return text.Length;
                }
                at = next + 1;
            }
            return at;
        }

        /// <summary>
        /// Each note line is indented two spaces and ends with AppendLine, so every line adds
        /// exactly one row.
        /// </summary>
        private string BuildNoteBlock()
        {
            if (_responseNote == null || _responseNote.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder block = new StringBuilder();
            for (int i = 0; i < _responseNote.Count; i++)
            {
                block.AppendLine(TerminalPalette.WhiteText("  " + _responseNote[i]));
            }
            return block.ToString();
        }

        /// <summary>
        /// Writes the text, mirrors it into currentText, sets textAdded, moves the caret to the
        /// end, reactivates and selects the field, and then shows or hides the caret as the input
        /// machine says. The finally block resets _rendering even when a write throws.
        /// </summary>
        private void ApplyTerminalText(string text, int textAdded)
        {
            try
            {
                _rendering = true;
                _terminal.screenText.interactable = true;
                _terminal.screenText.text = text;
                _terminal.currentText = _terminal.screenText.text;
                _terminal.textAdded = textAdded;
                _terminal.screenText.caretPosition = text.Length;
                _terminal.screenText.ActivateInputField();
                _terminal.screenText.Select();
                ShowCaret(TerminalInputDriver.Machine.CaretVisible);
            }
            finally
            {
                _rendering = false;
            }
        }

        private void ShowCaret(bool visible)
        {
            _terminal.screenText.caretWidth = visible ? _vanillaCaretWidth : 0;
            _terminal.screenText.caretBlinkRate = visible ? _vanillaCaretBlinkRate : 0f;
        }

        internal void RestoreVanillaCaret()
        {
            if (_terminal != null && _terminal.screenText != null)
            {
                ShowCaret(true);
            }
        }

        /// <summary>
        /// Every page starts with a blank row, the header with title, credits and fuel text, and
        /// another blank row, before the view's own body.
        /// </summary>
        private string BuildText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(TerminalText.Header(GetTitle(), _header.Credits, _header.FuelText));
            sb.AppendLine();

            switch (_view)
            {
                case View.Moons:
                    AppendMoonMasterDetail(sb);
                    return sb.ToString();
                case View.Store:
                case View.ShipUpgrades:
                    AppendLedger(sb);
                    return sb.ToString();
                default:
                    AppendRows(sb);
                    return sb.ToString();
            }
        }

        /// <summary>
        /// Home shows the configured title unchanged. Other pages keep the part before the first
        /// '//' and add the page name, so 'SHIP // MAIN' gives 'SHIP // MOONS'. A title without
        /// '//', including the default, falls back to 'FORTUNE-93 // MOONS'.
        /// </summary>
        private string GetTitle()
        {
            string config = ShipSystemsBootstrap.TerminalMenuTitle?.Value ?? "MAIN TERMINAL";
            if (_view == View.Home)
            {
                return config;
            }

            int marker = config.IndexOf("//", StringComparison.Ordinal);
            string prefix = marker >= 0 ? config.Substring(0, marker).Trim() : string.Empty;
            if (prefix.Length == 0)
            {
                prefix = "FORTUNE-93";
            }

            string pageName;
            switch (_view)
            {
                case View.Moons:
                    pageName = "MOONS";
                    break;
                case View.Store:
                    pageName = "STORE";
                    break;
                case View.Other:
                    pageName = "OTHER";
                    break;
                case View.ShipUpgrades:
                    pageName = "SHIP UPGRADES";
                    break;
                default:
                    pageName = "TERMINAL";
                    break;
            }
            return prefix + " // " + pageName;
        }

        /// <summary>
        /// Draws the window from _top, with an arrow line above or below showing how many rows are
        /// hidden on that side; ListVisibleRows already keeps room for both.
        /// </summary>
        private void AppendRows(StringBuilder sb)
        {
            if (_rows == null)
            {
                return;
            }

            int visible = ListVisibleRows;
            int top = Mathf.Clamp(_top, 0, Mathf.Max(0, _rows.Count - 1));
            int last = Mathf.Min(_rows.Count, top + visible);
            if (top > 0)
            {
                sb.AppendLine(TerminalPalette.ChromeText(" " + TerminalGlyphs.ArrowUp + " " + top + " more"));
            }
            for (int i = top; i < last; i++)
            {
                sb.AppendLine(TerminalText.Row(_rows[i].Text, i == _selected, _rows[i].Enabled, _rows[i].Accent, _rows[i].Greyed, _rows[i].WhiteSelectable));
            }
            if (last < _rows.Count)
            {
                sb.AppendLine(TerminalPalette.ChromeText(" " + TerminalGlyphs.ArrowDown + " " + (_rows.Count - last) + " more"));
            }
        }

        /// <summary>
        /// Two-space separator between the constellation rail and the route table.
        /// </summary>
        private static readonly string MoonPanelGap = new string(' ', MoonPanelGapWidth);
    }
}
