/*
 * Drives a menu screen drawn over the game's terminal: a home list, a list of extra keyword
 * commands, a moons and constellations page with a detail box, and store and ship-upgrade ledgers.
 * A static Active session is built by Open and torn down by Clear. Input callers reach it through
 * OpenSelected, MoveSelection, SwitchPanel and Back, which change view state and then call Render.
 * Render clears the cached frame, and WriteScreen rebuilds the text through BuildText, PinPrompt
 * and the prompt block before writing it into the terminal's input field. Buys that need the
 * game's own parser are queued with QueueVanillaSubmit, taken by TryTakeQueuedSubmit and answered
 * once through ResolveSubmitResultClaim. The text style, margin and caret are captured on the
 * first styled render and put back when the session ends or a typed command shows the game's own
 * page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Interop;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Objectives;
using TelviVia.ShipSystems.Store;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>
    /// One instance per terminal screen. The constructor is private, so a session comes from Open,
    /// which makes it Active and live, or from CreateIdlePresenter, which makes one that only
    /// DrawIdle can paint. View, selection, list window and every per-page cache below are instance
    /// state shared by the input handlers and the render path.
    /// </summary>
    internal sealed class TerminalSession
    {
        /// <summary>
        /// Spaces placed between hints in a key-hint footer. AppendKeyHints puts the gap after
        /// every hint except the last.
        /// </summary>
        private const int KeyHintGap = 3;
        /// <summary>
        /// Narrower gap for the moon footer when it carries the extra left/right "list" hint.
        /// MoonKeyHintFooter uses it for that four-hint form only.
        /// </summary>
        private const int MoonListKeyHintGap = 2;

        /// <summary>
        /// Ledger rows are built as one space, a 36-column name, a space, an 8-column price, a
        /// space, a 12-column status and a closing space: 1 + 36 + 1 + 8 + 1 + 12 + 1 = 60.
        /// </summary>
        private const int LedgerWidth = 60;
        private const int LedgerNameWidth = 36;
        private const int LedgerPriceWidth = 8;
        private const int LedgerStatusWidth = 12;
        /// <summary>
        /// Text rows inside the ledger detail box below the facts line. AppendLedgerDetail gives
        /// one of them up when a locked reason needs two lines.
        /// </summary>
        private const int LedgerBodyLines = 4;

        /// <summary>
        /// The int value of each member indexes _expandedLedgerSections, which OpenLedger sizes to
        /// six, so members must stay in step with that array. The order of sections on screen comes
        /// from RebuildLedgerRows, not from this order.
        /// </summary>
        private enum LedgerSection
        {
            Systems,
            Ship,
            Furniture,
            LateGame,
            Items,
            Vehicles,
        }

        /// <summary>
        /// Which tab of the moons page takes arrow and Enter input. Constellations is only kept
        /// while the constellation list has entries; ReadConstellationList and
        /// CoerceMoonMasterDetailSelection force Moons otherwise.
        /// </summary>
        private enum MoonMenuFocus
        {
            Moons,
            Constellations,
        }

        /// <summary>
        /// Raw lines already carry their own colour markup and ColorMoonPanelLine passes them
        /// through unchanged. Every other tone is wrapped in the colour from ToneColor, where
        /// Normal falls to the default accent colour.
        /// </summary>
        private enum MoonPanelLineTone
        {
            Normal,
            Header,
            Disabled,
            Warning,
            Raw,
        }

        private enum View
        {
            Home,
            Moons,
            Store,
            ShipUpgrades,
            Other,
        }

        /// <summary>
        /// Payload of a MenuRow in the store and upgrade ledgers. A section header sets IsSection
        /// and Count. An offer sets one of Entry (a store item), Refit (a ship refit) or Mitezo,
        /// and a per-level sub-row of a refit also sets Level. Status and Price are filled by
        /// AddLedgerOffer, and the detail box reads them again, so they must describe the row as
        /// drawn.
        /// </summary>
        private sealed class LedgerRow
        {
            internal LedgerSection Section;
            internal bool IsSection;
            internal int Count;
            internal string Name;
            internal string Price;
            internal string Status;
            internal StoreEntry Entry;
            internal ShipUpgradeRow Refit;
            internal RefitSubRow? Level;
            internal MitezoUpgradeRow? Mitezo;
        }

        /// <summary>
        /// One drawn line of the moons page together with how ColorMoonPanelLine should colour it.
        /// A null text becomes empty so later padding never sees null.
        /// </summary>
        private struct MoonPanelLine
        {
            internal readonly string Text;
            internal readonly MoonPanelLineTone Tone;
            internal MoonPanelLine(string text, MoonPanelLineTone tone = MoonPanelLineTone.Normal)
            {
                Text = text ?? string.Empty;
                Tone = tone;
            }
        }

        /// <summary>
        /// Column layout of one label/value pair inside the detail box: where the label starts,
        /// where the value starts and how wide the value may be.
        /// </summary>
        private readonly struct MoonValueBlock
        {
            internal readonly int LabelColumn;
            internal readonly int ValueColumn;
            internal readonly int ValueWidth;
            internal MoonValueBlock(int labelColumn, int valueColumn, int valueWidth)
            {
                LabelColumn = labelColumn;
                ValueColumn = valueColumn;
                ValueWidth = valueWidth;
            }
        }

        /// <summary>
        /// The three blocks tile the 58-column box content: left runs 0 to 23 (value 8 + 15),
        /// middle 24 to 35 (value 29 + 6), right 36 to 58 (value 45 + 13). A value wider than its
        /// block is trimmed by AppendMoonValueCell.
        /// </summary>
        private static readonly MoonValueBlock MoonLeftBlock = new MoonValueBlock(0, 8, 15);
        private static readonly MoonValueBlock MoonMiddleBlock = new MoonValueBlock(24, 29, 6);
        private static readonly MoonValueBlock MoonRightBlock = new MoonValueBlock(36, 45, 13);

        /// <summary>
        /// Matches a leading run of capitals and spaces ending in a colon, for example "FAUNA:" at
        /// the start of a paragraph. WrapDescriptionForBox uses the match length so
        /// BuildLabelledBoxLine draws that label in the accent colour.
        /// </summary>
        private static readonly Regex MoonDescriptionLabel = new Regex("^[A-Z][A-Z ]*:",
            RegexOptions.CultureInvariant);

        private bool IsLedgerView
        {
            get { return _view == View.Store || _view == View.ShipUpgrades; }
        }

        /// <summary>
        /// Rows the ledger list may draw: at most 12, at most the configured count (14 when unset),
        /// at most the page budget minus the ledger's fixed rows, and at least 1. With the fixture
        /// screen of 31 rows, PageRowBudget is 29 and 29 − 18 = 11, so 11 rows are shown.
        /// </summary>
        private int LedgerVisibleRows
        {
            get
            {
                return Math.Max(1, Math.Min(12, Math.Min(
                    ShipSystemsBootstrap.TerminalVisibleRows?.Value ?? 14,
                    PageRowBudget - LedgerFixedRows)));
            }
        }

        private LedgerRow SelectedLedgerRow
        {
            // Null when the selection is out of range or the selected row carries no LedgerRow
            // payload, as with the placeholder "NO ITEMS AVAILABLE" row.
            get
            {
                if (_rows == null || _selected < 0 || _selected >= _rows.Count)
                    return null;
                return _rows[_selected].Payload as LedgerRow;
            }
        }

        /// <summary>
        /// One flag per LedgerSection, indexed by its int value. OpenLedger sets every flag to
        /// expanded, and toggling a header flips its flag.
        /// </summary>
        private bool[] _expandedLedgerSections;

        /// <summary>
        /// Ledger rows spent outside the list: the blank, title and blank from BuildText (3), the
        /// column header and blank (2), the two scroll rows (2), the blank under the list (1), the
        /// nine-row detail box and the footer (1), giving 18.
        /// </summary>
        private const int LedgerFixedRows = 18;
        private const int MoonRouteTableWidth = 60;
        private const int MoonWeatherColumnWidth = 11;
        private const int MoonContractColumnWidth = 11;
        private const int MoonRiskColumnWidth = 5;
        private const int MoonCostColumnWidth = 6;
        private const int MoonFuelColumnWidth = 5;
        private const string MoonInOrbitText = "IN ORBIT";
        private const int MoonRouteMarkerWidth = 1;
        /// <summary>
        /// A table that needs more than eight rows scrolls, showing seven rows between an up and a
        /// down scroll line.
        /// </summary>
        private const int MoonRouteViewportRows = 7;
        private const int MoonRouteUnscrolledRows = 8;
        private const int MoonDetailBoxWidth = 60;
        private const int MoonDetailIndentWidth = 2;
        /// <summary>
        /// Box content width: the 60-column rule minus the two-column indent that BuildBoxLine puts
        /// in front of each line.
        /// </summary>
        private const int MoonDetailBoxContentWidth = 58;
        private const int MoonDetailContractLines = 3;
        private const int MoonDetailDescriptionLines = 5;
        private const int MoonDetailTextLines = 8;
        private const int MoonDetailStatusLines = 2;
        /// <summary>
        /// Detail box layout by list position: 0 is the top rule, 1 and 2 the value rows, 3 a
        /// blank, 4 to 11 the text rows, 12 and 13 the status lines. BuildMoonDetailBoxLines cuts
        /// or pads to 14 and adds the bottom rule, which gives MoonDetailFramedLines = 15.
        /// </summary>
        private const int MoonDetailStatusStart = 12;
        private const int MoonDetailFramedLines = 15;
        private const int ConstellationNameWidth = 16;
        private const int ConstellationMoonsWidth = 5;
        private const int ConstellationArriveWidth = 15;
        private const int ConstellationTailWidth = 12;
        /// <summary>
        /// Spaces between the arrival column and the cost tail of a constellation row: 60 − 1 − 16
        /// − 1 − 5 − 2 − 15 − 12 − 1 = 7, so marker, name, moons, arrival, gap, tail and closing
        /// marker add up to the 60-column table.
        /// </summary>
        private const int ConstellationTailGap = MoonRouteTableWidth - 1 - ConstellationNameWidth - 1 - ConstellationMoonsWidth - 2 -
                                                ConstellationArriveWidth - ConstellationTailWidth - 1;
        private const string ConstellationLockedText = "LOCKED";
        private const string ConstellationRosterLabel = "MOONS:";
        private const int ConstellationBodyLines = 8;

        private MoonMenuFocus _moonMenuFocus;

        /// <summary>
        /// Index among the selectable routes of the selected constellation. The spacer row is not
        /// counted here; it only appears in table-row positions.
        /// </summary>
        private int _selectedMoonIndex;

        /// <summary>
        /// Top of the route window in table rows, where the spacer counts as a row.
        /// </summary>
        private int _moonRouteTop;

        /// <summary>
        /// When set, replaces the live bridge read in ReadConstellationSnapshot. The three fields
        /// below do the same for fuel quotes, the fuel-only-travel flag and the route call.
        /// </summary>
        private System.Func<TelviVia.ShipSystems.Layout.ConstellationsModBridge.LiveSnapshot> _constellationSnapshotSource;

        private System.Func<int,TelviVia.ShipSystems.Fuel.ShipFuelQuote> _levelFuelQuoteSource;

        private System.Func<bool> _fuelOnlyTravelSource;

        private System.Func<string,string> _constellationRouteCall;

        /// <summary>
        /// Set by RebuildMoonRows when any route has a price above zero. It decides whether the
        /// COST column is drawn.
        /// </summary>
        private bool _moonRoutesArePriced;

        /// <summary>
        /// Set by RebuildMoonRows when any route has a non-empty contract tag. It decides whether
        /// the CONTRACT column is drawn.
        /// </summary>
        private bool _moonRoutesHaveContracts;

        /// <summary>
        /// Table body rows set by SizeMoonTables. The moons tab and the constellations tab share
        /// it, so both tables have the same height.
        /// </summary>
        private int _moonTableRows;

        private bool _moonTableScrolls;

        /// <summary>
        /// Recomputed at the start of every moons render from the fuel system switch and the
        /// moon-screen option.
        /// </summary>
        private bool _moonFuelShown;

        /// <summary>
        /// Fuel-only-travel flag, read once per render and only when the constellation tab exists.
        /// Constellation prices in the list and the detail box are worked out from it.
        /// </summary>
        private bool _moonFuelOnlyTravel;

        /// <summary>
        /// Keeps the skip reason from the moon data provider to one log line per session.
        /// </summary>
        private bool _moonSkipLogWritten;

        /// <summary>
        /// Marks _lastResultText as a refusal, which the status lines draw in the warning colour.
        /// </summary>
        private bool _moonResultIsRefusal;

        /// <summary>
        /// Name of the constellation the ship is in, shown as a qualifier in front of the MOONS
        /// tab.
        /// </summary>
        private string _currentConstellationName;

        private int _selectedListedConstellation;

        private int _constellationListTop;

        /// <summary>
        /// Routing a constellation takes two Enter presses. The first stores the name here and sets
        /// _constellationRouteArmed. A second press on the same name with the flag still set
        /// routes. Any move or focus change clears both through ClearMoonRoutePreview.
        /// </summary>
        private string _constellationStatusName;

        private bool _constellationRouteArmed;

        private const string ConfirmWord = "confirm";

        private const string DenyWord = "deny";

        private const string NoAnswerText = "No answer from the terminal.";

        private const string PendingPromptText = "The terminal is still waiting for an answer to an earlier order.";

        /// <summary>
        /// Store entry whose answer text the detail box shows. SameStoreEntry matches it against
        /// the selected row.
        /// </summary>
        private StoreEntry _purchaseEntry;

        /// <summary>
        /// Text last queued for the game's parser. ReadVanillaAnswer looks for its echo on screen
        /// and keeps only what follows it.
        /// </summary>
        private string _purchaseSubmitText;

        private string _purchaseText;

        /// <summary>
        /// True while the game's buy node waits for a yes or no. While it is set, Enter confirms
        /// and Escape denies the buy instead of moving or leaving.
        /// </summary>
        private bool _purchaseConfirmPending;

        private string _purchaseConfirmWord;

        private string _purchaseDenyWord;

        /// <summary>
        /// Last confirmation node answered and its text. BuyStoreEntry shows that text again if the
        /// same node still holds input when another buy is tried.
        /// </summary>
        private TerminalNode _purchaseConfirmNode;

        private string _purchaseConfirmText;

        private ShopDataProvider _shopData;

        private StoreClassificationOverrides _storeOverrides;

        internal const string BarPrefix = "> ";

        private const string TabKey = "[TAB]";

        private const string TabVerb = " type a command";

        /// <summary>
        /// Built once and shared by every session, see BuildShipUpgradePurchaseClip.
        /// </summary>
        private static AudioClip _shipUpgradePurchaseClip;

        /// <summary>
        /// Static, so the bind-failure warning is written once per process however many sessions
        /// start.
        /// </summary>
        private static bool _mitezoBindFailureWarned;

        private MitezoUpgradeSource _mitezoSource;

        /// <summary>
        /// Set on the first bind try. After that BindLateGameUpgrades returns the stored result,
        /// even when it is null.
        /// </summary>
        private bool _mitezoBindAttempted;

        /// <summary>
        /// The refit whose level sub-rows are shown under it. Only one refit can be open at a time.
        /// </summary>
        private ShipUpgradeId? _expandedRefit;

        /// <summary>
        /// A refit waiting for a second Enter. Level and price are stored with it, so the confirm
        /// line shows the same number that PurchaseRefit is asked for.
        /// </summary>
        private ShipUpgradeId? _confirmRefitId;

        private int _confirmRefitLevel;

        private int _confirmRefitPrice;

        /// <summary>
        /// The last refit purchase, kept so its result text shows in the detail box of the matching
        /// refit row, or of the matching level row.
        /// </summary>
        private ShipUpgradeId? _refitResultId;

        private int _refitResultLevel;

        private string _refitResultText;

        // The vanilla submit sequence (Terminal.OnSubmit):
        //     screenText.text += "\n> " + text;
        //     textAdded = screenText.text.Length - currentText.Length;
        //     LoadNewNode(node);
        //     currentText = screenText.text;
        internal const string VanillaSubmitPrefix = "\n> ";

        /// <summary>
        /// SetResponseNote keeps at most this many of the last non-empty lines of an answer from
        /// the game.
        /// </summary>
        private const int ResponseNoteMaxLines = 4;
        /// <summary>
        /// A word no catalogue entry carries, used in PassesCommandFilters so the classifier
        /// decides only on a keyword's flags.
        /// </summary>
        private const string FilterProbeWord = "zenririx-filter-probe";

        /// <summary>
        /// Screen rows assumed until MeasureScreen produces a count, since _screenRows stays 0
        /// until then.
        /// </summary>
        internal const int FixtureScreenRows = 31;
        internal const int PromptGapRows = 1;
        internal const int TabHintRows = 1;
        internal const int HomeBoxRows = 3;

        // Title, blank, frame and prompt on Home.
        private const int HomeListFixedRows = 5;

        // Title, blank and prompt on every other view.
        private const int OtherListFixedRows = 4;

        private readonly Terminal _terminal;

        private View _view;

        private int _selected;

        private int _top;

        private string _lastResultText;

        /// <summary>
        /// Raised only while this class writes the input field, and read through IsRendering.
        /// </summary>
        private bool _rendering;

        /// <summary>
        /// The style fields below hold the text component's values from before the first styled
        /// render. RestoreTerminalTextStyle writes them back and clears this flag, so the next
        /// styled render captures them again.
        /// </summary>
        private bool _terminalTextStyleCaptured;

        private bool _originalTerminalRichText;

        private TMP_SpriteAsset _originalTerminalSpriteAsset;

        private Vector4 _originalTerminalMargin;

        private TerminalKeywordCatalog _catalogue;

        /// <summary>
        /// Result nodes of the first non-verb "moons" and "store" keywords found by BuildCatalogue.
        /// IsOwnPageNode compares loaded nodes against them to take over those pages.
        /// </summary>
        private TerminalNode _moonsNode;

        private TerminalNode _storeNode;

        /// <summary>
        /// Cached screen parts. Null means rebuild: _frameBody holds the page body, _noteBlock the
        /// answer note, and _screenHead the frame after PinPrompt has cut and padded it. Render
        /// nulls the first two, and each rebuild nulls _screenHead.
        /// </summary>
        private string _frameBody;

        private string _noteBlock;

        private TerminalHeaderStatus _header;

        private string _screenHead;

        /// <summary>
        /// Blank rows PinPrompt placed above the Home prompt box. They are kept so the typed form
        /// of the box lands on the same rows.
        /// </summary>
        private int _homeGapRows;

        private string _menuPrompt;

        /// <summary>
        /// Rows that fit the measured screen, 0 until measured. ScreenRows falls back to the
        /// fixture count while it is 0.
        /// </summary>
        private int _screenRows;

        private float _rowPitchEm;

        private ScrollRect _screenScroll;

        /// <summary>
        /// The ScrollRect lookup runs once per session, and a missing one stays null.
        /// </summary>
        private bool _screenScrollResolved;

        /// <summary>
        /// Screen text captured before a typed command over the game's own page. WriteScreen draws
        /// the typed bar after it.
        /// </summary>
        private string _vanillaBackdrop;

        /// <summary>
        /// Caret settings read when the session is built. ShowCaret puts them back when the caret
        /// should show and zeroes them to hide it.
        /// </summary>
        private readonly int _vanillaCaretWidth;

        private readonly float _vanillaCaretBlinkRate;

        /// <summary>
        /// Text last written by DrawIdle, null once ReleaseIdle runs.
        /// </summary>
        private string _idleText;

        /// <summary>
        /// A submit waiting to be taken by TryTakeQueuedSubmit. Once taken, its callback becomes
        /// the one-shot claim in the two fields below.
        /// </summary>
        private string _queuedSubmitText;

        private Action<TerminalNode> _queuedSubmitResult;

        private Action<TerminalNode> _submitResultClaim;

        private bool _submitResultClaimArmed;

        /// <summary>
        /// Route index whose box shows "ENTER AGAIN TO CONFIRM ROUTE", or −1 for none. A second
        /// Enter on that route routes it.
        /// </summary>
        private int _expandedMoonRouteIndex = -1;

        /// <summary>
        /// Route index whose box shows _lastResultText, or −1 for none.
        /// </summary>
        private int _inlineMoonResultRouteIndex = -1;

        private List<ConstellationInfo> _constellations = new List<ConstellationInfo>();

        /// <summary>
        /// Fuel quotes cached for one render, keyed by route index in GetFuelQuote and by level id
        /// in GetLevelFuelQuote. AppendMoonMasterDetail clears it at the start of every moons
        /// render, and each routing clears it too.
        /// </summary>
        private readonly Dictionary<int, ShipFuelQuote> _fuelQuotes = new Dictionary<int, ShipFuelQuote>();

        private List<ConstellationsModBridge.LiveConstellation> _listedConstellations =
            new List<ConstellationsModBridge.LiveConstellation>();

        private List<StoreEntry> _storeEntries = new List<StoreEntry>();

        private List<ShipUpgradeRow> _refits = new List<ShipUpgradeRow>();

        private List<RefitSubRow> _refitSubRows = new List<RefitSubRow>();

        private List<MitezoUpgradeRow> _mitezoUpgrades = new List<MitezoUpgradeRow>();

        private List<MenuRow> _rows = new List<MenuRow>();

        private TerminalTypography _typography = new TerminalTypography();

        private readonly List<MenuRow> _homeRows = new List<MenuRow>();

        private readonly List<MenuRow> _otherRows = new List<MenuRow>();

        /// <summary>
        /// Lines of the game's last answer, drawn below the page body by BuildNoteBlock. Most user
        /// actions clear it first.
        /// </summary>
        private List<string> _responseNote = new List<string>(ResponseNoteMaxLines);

        /// <summary>
        /// Row pitch used before the real font is measured: 98.1 × 1 / 90 = 1.09, plus (−8 + 0) /
        /// 100 = −0.08, so 1.01 em per row.
        /// </summary>
        internal static readonly float FixtureRowPitchEm = RowPitchEm(98.1f, 90f, 1f, -8f, 0f);

        private TerminalSession(Terminal terminal)
        {
            _terminal = terminal;
            _vanillaCaretWidth = terminal.screenText.caretWidth;
            _vanillaCaretBlinkRate = terminal.screenText.caretBlinkRate;
        }

        internal static TerminalSession Active { get; private set; }

        internal bool IsActive { get; private set; }

        internal bool IsRendering
        {
            get { return _rendering; }
        }

        internal bool IsAtRoot
        {
            get { return _view == View.Home; }
        }

        internal bool MoonsOpenedByConstellationWord { get; private set; }

        internal TerminalHeaderStatus Header
        {
            get { return _header; }
        }

        internal string IdleText
        {
            get { return _idleText; }
        }

        /// <summary>
        /// Order matters: the header is read before BuildCatalogue, since OpenHome renders at once,
        /// and BuildCatalogue finds the moons and store nodes and builds the home rows that
        /// OpenHome copies in.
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

        internal static void Clear()
        {
            // Active is cleared first, so later calls see no session. IsActive is cleared too,
            // which makes WriteScreen on this object do nothing, before the refit event, pending
            // submit, text style, caret and credits readout are released.
            var session = Active;
            if (session == null)
                return;
            Active = null;
            session.IsActive = false;
            session.UnsubscribeRefitResults();
            session.ClearSubmitResultClaim();
            session.RestoreTerminalTextStyle();
            session.RestoreVanillaCaret();
            TerminalCreditsReadout.Restore();
        }

        /// <summary>
        /// The presenter is never made Active and IsActive stays false, so Render and WriteScreen
        /// on it draw nothing; DrawIdle is the only way it paints.
        /// </summary>
        internal static TerminalSession CreateIdlePresenter(Terminal terminal)
        {
            if (terminal == null || terminal.screenText == null)
                throw new InvalidOperationException("the terminal has no screen text");
            return new TerminalSession(terminal);
        }

        internal bool Presents(Terminal terminal)
        {
            return ReferenceEquals(_terminal, terminal);
        }

        /// <summary>
        /// Draws the Home page straight into the input field, bypassing WriteScreen, which needs a
        /// live session. The text is kept as IdleText, and textAdded is set to 0 so no typed text
        /// counts as added.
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
            // Passing null applies the captured margin with no extra typed-box margin.
            ApplyScreenMargin(null);
            var text = BuildScreenText(null);
            try
            {
                _rendering = true;
                _terminal.screenText.text = text;
                _terminal.currentText = _terminal.screenText.text;
                _terminal.textAdded = 0;
                _idleText = _terminal.currentText;
            }
            finally
            {
                _rendering = false;
            }
        }

        internal void ReleaseIdle()
        {
            _idleText = null;
            RestoreTerminalTextStyle();
        }

        /// <summary>
        /// Returns a keyword for the caller to submit to the game, or null when the action was
        /// handled here. Moons and ledger views act on their own state. Other views return a row's
        /// word payload, or run its action, which may render by itself.
        /// </summary>
        internal string OpenSelected()
        {
            ClearResponseNote();
            CoerceSelection();
            if (_view == View.Moons)
            {
                SubmitMoonMenuSelection();
                Render();
                return null;
            }
            if (IsLedgerView)
            {
                var ledgerWord = OpenLedgerSelection();
                Render();
                return ledgerWord;
            }
            // A disabled or out-of-range row does nothing except redraw.
            if (_rows != null && _selected >= 0 && _selected < _rows.Count && _rows[_selected].Enabled)
            {
                var row = _rows[_selected];
                var word = row.Payload as string;
                if (word != null)
                    return word;
                row.Action?.Invoke();
            }
            Render();
            return null;
        }

        /// <summary>
        /// True for the moons and store nodes found in the catalogue and for the upgrades page
        /// node, the pages this session draws itself.
        /// </summary>
        internal bool IsOwnPageNode(TerminalNode node)
        {
            return node != null && (node == _moonsNode || node == _storeNode || VanillaUpgradesCommand.IsPageNode(node));
        }

        /// <summary>
        /// When a queued submit is waiting, the loaded node is its answer, so the claim handles it
        /// instead of a page being opened. Any other own-page node that is not moons or upgrades
        /// opens the store.
        /// </summary>
        internal void OpenOwnPageFor(TerminalNode node)
        {
            if (HasSubmitResultClaim)
            {
                ResolveSubmitResultClaim(node);
                return;
            }
            ClearResponseNote();
            if (node == _moonsNode)
            {
                OpenMoons();
                return;
            }
            if (VanillaUpgradesCommand.IsPageNode(node))
            {
                OpenShipUpgrades();
                return;
            }
            OpenStore();
        }

        /// <summary>
        /// Only one submit can wait. A second call before TryTakeQueuedSubmit replaces the first
        /// text and callback.
        /// </summary>
        internal void QueueVanillaSubmit(string text, Action<TerminalNode> onResult)
        {
            _queuedSubmitText = text;
            _queuedSubmitResult = onResult;
        }

        /// <summary>
        /// Takes the queued text once. A null or empty text yields false and drops the callback.
        /// Otherwise the callback is armed as the claim on the next result node.
        /// </summary>
        internal bool TryTakeQueuedSubmit(out string text)
        {
            text = _queuedSubmitText;
            var onResult = _queuedSubmitResult;
            _queuedSubmitText = null;
            _queuedSubmitResult = null;
            if (string.IsNullOrEmpty(text))
            {
                text = null;
                return false;
            }
            _submitResultClaim = onResult;
            _submitResultClaimArmed = true;
            return true;
        }

        internal bool HasSubmitResultClaim
        {
            get { return _submitResultClaimArmed; }
        }

        /// <summary>
        /// The claim is cleared before the callback runs, so a callback that queues a new submit is
        /// not overwritten. A thrown exception is logged and the page still redraws.
        /// </summary>
        internal void ResolveSubmitResultClaim(TerminalNode node)
        {
            if (!_submitResultClaimArmed)
                return;
            var claim = _submitResultClaim;
            _submitResultClaim = null;
            _submitResultClaimArmed = false;
            ClearResponseNote();
            try
            {
                claim?.Invoke(node);
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning("[Terminal] Page submit result failed: " + e.Message);
            }
            Render();
        }

        internal void ClearSubmitResultClaim()
        {
            _queuedSubmitText = null;
            _queuedSubmitResult = null;
            _submitResultClaim = null;
            _submitResultClaimArmed = false;
        }

        /// <summary>
        /// Walks the answer from its end, keeping the last four non-empty lines in their first
        /// order. For "a\n\nb\nc\nd\ne" the note is b, c, d, e. Whitespace-only input leaves the
        /// note empty.
        /// </summary>
        internal void SetResponseNote(string vanillaText)
        {
            if (_responseNote == null)
                _responseNote = new List<string>(ResponseNoteMaxLines);
            _responseNote.Clear();
            _noteBlock = null;
            if (string.IsNullOrWhiteSpace(vanillaText))
                return;
            var lines = vanillaText.Trim().Split('\n');
            for (var i = lines.Length - 1; i >= 0 && _responseNote.Count < ResponseNoteMaxLines; i--)
            {
                var line = lines[i].TrimEnd();
                if (line.Length > 0)
                    _responseNote.Insert(0, line);
            }
        }

        /// <summary>
        /// Clears _noteBlock only when there was a note, so an empty note keeps the cached frame.
        /// </summary>
        private void ClearResponseNote()
        {
            if (_responseNote == null || _responseNote.Count == 0)
                return;
            _responseNote.Clear();
            _noteBlock = null;
        }

        internal void CaptureVanillaBackdrop()
        {
            _vanillaBackdrop = _terminal != null && _terminal.screenText != null
                ? _terminal.screenText.text
                : string.Empty;
        }

        /// <summary>
        /// A constellation alias is echoed as "moons", and MoonsOpenedByConstellationWord is kept
        /// so OpenMoons starts on the constellations tab. textAdded is the command's length, so
        /// only the command counts as typed.
        /// </summary>
        internal void WriteVanillaSubmit(string command)
        {
            ClearResponseNote();
            RestoreTerminalTextStyle();
            MoonsOpenedByConstellationWord = TerminalKeywordClassifier.IsMoonsPageAlias(command);
            if (MoonsOpenedByConstellationWord)
                command = "moons";
            if (_terminal == null || _terminal.screenText == null)
                return;
            ApplyTerminalText(VanillaSubmitPrefix + command, command.Length);
        }

        private void BuildCatalogue()
        {
            var nodes = _terminal != null ? _terminal.terminalNodes : null;
            var keywords = nodes != null ? nodes.allKeywords : null;
            var infos = new List<TerminalKeywordInfo>(keywords != null ? keywords.Length : 0);
            if (keywords != null)
            {
                // Collects every keyword that some verb lists as a compatible noun. The classifier
                // receives that fact for each keyword.
                var nouns = new HashSet<TerminalKeyword>();
                foreach (var keyword in keywords)
                {
                    if (keyword == null || !keyword.isVerb || keyword.compatibleNouns == null)
                        continue;
                    foreach (var compatible in keyword.compatibleNouns)
                        if (compatible != null && compatible.noun != null)
                            nouns.Add(compatible.noun);
                }
                foreach (var keyword in keywords)
                {
                    if (keyword == null)
                        continue;
                    infos.Add(new TerminalKeywordInfo(keyword.word, keyword.isVerb, keyword.defaultVerb != null,
                        nouns.Contains(keyword), keyword.specialKeywordResult != null, keyword.accessTerminalObjects));
                    // Only a non-verb keyword with its own result node can be the moons or store
                    // page, and the first match of each word wins.
                    if (keyword.isVerb || keyword.specialKeywordResult == null)
                        continue;
                    if (_moonsNode == null && string.Equals(keyword.word, "moons", StringComparison.OrdinalIgnoreCase))
                        _moonsNode = keyword.specialKeywordResult;
                    else if (_storeNode == null && string.Equals(keyword.word, "store", StringComparison.OrdinalIgnoreCase))
                        _storeNode = keyword.specialKeywordResult;
                }
            }
            // External commands, the objectives assignment capability and the published
            // constellation words are gathered before classifying, so each can add or remove
            // catalogue pages.
            var externalCommands = new List<string>();
            ExternalTerminalApps.Commands(externalCommands);
            IMoonAssignmentDirectory assignments;
            var hasAssignments = ModuleCapabilityRegistry.TryGet<IMoonAssignmentDirectory>(
                "zenririx.objectives.assignments", out assignments);
            ConstellationsModBridge.PublishCommandWords();
            _catalogue = TerminalKeywordClassifier.Classify(infos, externalCommands, hasAssignments);
            // Home rows depend on the new catalogue, so they are rebuilt after every
            // classification.
            BuildHomeRows();
            if (ShipSystemsBootstrap.VerboseLogging?.Value ?? false)
                LogCatalogue(infos);
        }

        /// <summary>
        /// Verbose log: the words listed under OTHER, and the words that pass the command filters
        /// but match a built-in word, which therefore do not appear.
        /// </summary>
        private void LogCatalogue(List<TerminalKeywordInfo> infos)
        {
            var dropped = new List<string>();
            for (var i = 0; i < infos.Count; i++)
                if (IsVanillaWord(infos[i].Word) && PassesCommandFilters(infos[i]))
                    dropped.Add(infos[i].Word);
            var other = _catalogue.Other;
            TerminalBootstrap.Log?.LogInfo("[Terminal] OTHER: " + (other.Count > 0 ? string.Join(", ", other) : "none") +
                "; dropped as vanilla words: " + (dropped.Count > 0 ? string.Join(", ", dropped) : "none") + ".");
        }

        private static bool IsVanillaWord(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return false;
            var trimmed = word.Trim();
            var vanillaWords = TerminalKeywordClassifier.VanillaWords;
            for (var i = 0; i < vanillaWords.Length; i++)
                if (string.Equals(trimmed, vanillaWords[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Classifies one probe that copies the keyword's flags under a word that matches no
        /// built-in word. The keyword passes the filters exactly when the probe lands in Other.
        /// </summary>
        private static bool PassesCommandFilters(TerminalKeywordInfo info)
        {
            var probe = new TerminalKeywordInfo(FilterProbeWord, info.IsVerb, info.HasDefaultVerb, info.IsCompatibleNoun,
                info.HasResult, info.AccessesTerminalObject);
            return TerminalKeywordClassifier.Classify(new[] { probe }, Array.Empty<string>(), false).Other.Count == 1;
        }

        /// <summary>
        /// Home order is fixed. A page row appears only when the catalogue has its page, and a
        /// keyword row only when the catalogue gives it a submit word.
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
            var other = _catalogue.Other;
            for (var i = 0; i < other.Count; i++)
                _otherRows.Add(new MenuRow(other[i].ToUpperInvariant(), null, true, true, false, false, other[i]));
            _otherRows.Add(new MenuRow("BACK", OpenHome, true, false, false, false, null));
        }

        private void AddPageRow(TerminalMenuPage page, string label, Action open)
        {
            if (_catalogue.Has(page))
                _homeRows.Add(new MenuRow(label, open, true, true, false, false, null));
        }

        private void AddKeywordRow(TerminalMenuPage page, string label)
        {
            var word = _catalogue.SubmitWord(page);
            if (word != null)
                _homeRows.Add(new MenuRow(label, null, true, true, false, false, word));
        }

        private void OpenHome()
        {
            ResetToHome();
            Render();
        }

        /// <summary>
        /// Clears any pending confirmation and ledger result and copies the home rows in. It does
        /// not render; OpenHome and DrawIdle do that.
        /// </summary>
        private void ResetToHome()
        {
            _confirmRefitId = null;
            _purchaseConfirmPending = false;
            ClearLedgerResult();
            MoonsOpenedByConstellationWord = false;
            _view = View.Home;
            _selected = 0;
            _top = 0;
            if (_rows == null)
                _rows = new List<MenuRow>();
            _rows.Clear();
            if (_homeRows != null)
                _rows.AddRange(_homeRows);
        }

        private void OpenOther()
        {
            _view = View.Other;
            _selected = 0;
            _top = 0;
            _rows.Clear();
            _rows.AddRange(_otherRows);
            Render();
        }

        /// <summary>
        /// In a ledger Escape steps back one level: a pending buy is denied, then a pending refit
        /// confirmation is dropped, then an open refit is folded, and only then does it go Home. On
        /// Moons it first clears a preview or status and goes Home only when there was none. On
        /// Home it does nothing.
        /// </summary>
        internal void Back()
        {
            ClearResponseNote();
            if (IsLedgerView)
            {
                if (_purchaseConfirmPending)
                    AnswerPendingPurchase(false);
                else if (_confirmRefitId != null)
                    _confirmRefitId = null;
                else if (!CollapseRefitDetail())
                    OpenHome();
                Render();
                return;
            }
            switch (_view)
            {
                case View.Other:
                    OpenHome();
                    return;
                case View.Moons:
                    if (ClearMoonStatusOnBack())
                    {
                        Render();
                        return;
                    }
                    OpenHome();
                    return;
            }
        }

        internal void MoveSelection(int direction)
        {
            // While a buy or refit waits for an answer, arrows are ignored so the confirmed row
            // stays selected.
            if (IsLedgerView && IsLedgerConfirmationPending)
                return;
            if (_view == View.Moons)
            {
                MoveMoonMenuSelection(direction);
                Render();
                return;
            }
            if (_rows == null || _rows.Count == 0)
                return;
            var index = _selected;
            // Steps in the given direction with wrap-around and skips disabled rows. The loop runs
            // at most once per row, so when no row is enabled nothing changes. With five rows and
            // the selection on 4, +1 gives (4 + 1 + 5) % 5 = 0.
            for (var i = 0; i < _rows.Count; i++)
            {
                index = (index + direction + _rows.Count) % _rows.Count;
                if (!_rows[index].Enabled)
                    continue;
                // Moving to another ledger row clears the shown buy or refit result, which belongs
                // to the old row.
                if (IsLedgerView && _selected != index)
                    ClearLedgerResult();
                _selected = index;
                EnsureSelectionVisible();
                Render();
                return;
            }
        }

        internal void SwitchPanel(int direction)
        {
            if (_view != View.Moons)
                return;
            SwitchMoonMenuFocus(direction);
            Render();
        }

        /// <summary>
        /// Keeps the selection on an enabled row: it clamps into range, falls back to the first
        /// enabled row, and resets to 0 with the window at the top when there are no rows or none
        /// is enabled.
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
            for (var i = 0; i < _rows.Count; i++)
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
        /// Ledger views use the ledger row budget through MoonListWindow.Follow. Other views scroll
        /// just enough to show the selection, then clamp the top so the window never starts past
        /// the last full page.
        /// </summary>
        private void EnsureSelectionVisible()
        {
            if (IsLedgerView)
            {
                _top = MoonListWindow.Follow(_top, _selected, _rows.Count, LedgerVisibleRows);
                return;
            }
            var visible = ListVisibleRows;
            if (_selected < _top)
                _top = _selected;
            if (_selected >= _top + visible)
                _top = _selected - visible + 1;
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, _rows.Count - visible));
        }

        internal static string BuildKeyHintFooter(params (string Key, string Word)[] hints)
        {
            return BuildKeyHintFooter(KeyHintGap, hints);
        }

        internal static string BuildKeyHintFooter(int gap, params (string Key, string Word)[] hints)
        {
            var text = new StringBuilder("  ");
            AppendKeyHints(text, hints, gap);
            return text.ToString();
        }

        private static void AppendKeyHints(StringBuilder text, (string Key, string Word)[] hints, int gap = KeyHintGap)
        {
            var spacing = new string(' ', gap);
            for (var i = 0; i < hints.Length; i++)
            {
                text.Append(TerminalPalette.WhiteText(hints[i].Key));
                text.Append(TerminalPalette.ChromeText(" " + hints[i].Word +
                    (i < hints.Length - 1 ? spacing : string.Empty)));
            }
        }

        /// <summary>
        /// Visible width of a footer: key, space and word for each hint, plus KeyHintGap between
        /// hints. It always counts the default gap, whatever gap the footer was built with.
        /// </summary>
        internal static int KeyHintsWidth((string Key, string Word)[] hints)
        {
            var width = 0;
            for (var i = 0; i < hints.Length; i++)
                width += hints[i].Key.Length + 1 + hints[i].Word.Length +
                         (i < hints.Length - 1 ? KeyHintGap : 0);
            return width;
        }

        /// <summary>
        /// The standalone form, with no constellation tab, leaves out the left/right "list" hint.
        /// </summary>
        internal static (string Key, string Word)[] MoonKeyHints(bool standalone)
        {
            var move = ((string)TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move");
            var route = ("ENTER", "route");
            var back = ("ESC", "back");
            if (!standalone)
                return new[] { move, (TerminalGlyphs.FocusLeft + TerminalGlyphs.FocusRight, "list"), route, back };
            return new[] { move, route, back };
        }

        internal static string MoonKeyHintFooter(bool standalone)
        {
            return standalone
                ? BuildKeyHintFooter(MoonKeyHints(true))
                : BuildKeyHintFooter(MoonListKeyHintGap, MoonKeyHints(false));
        }

        internal static (string Key, string Word)[] UpgradeKeyHints()
        {
            return new[]
            {
                ((string)TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move"),
                ("ENTER", "install"),
                ("ESC", "back"),
            };
        }

        internal static (string Key, string Word)[] StoreKeyHints()
        {
            return new[]
            {
                ((string)TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move"),
                ("ENTER", "buy"),
                ("ESC", "back"),
            };
        }

        internal static (string Key, string Word)[] HomeKeyHints()
        {
            return new[] { ((string)TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move"), ("ENTER", "open"), ("TAB", "type") };
        }

        internal static (string Key, string Word)[] TypingKeyHints()
        {
            return new[] { ("ENTER", "run"), ("ESC", "cancel") };
        }

        /// <summary>
        /// The three lists are copied into the session's own lists before the ledger is built, so
        /// later changes to the caller's lists do not reach it.
        /// </summary>
        internal void RebuildUpgradeLedger(IReadOnlyList<StoreEntry> entries, IReadOnlyList<ShipUpgradeRow> refits,
            IReadOnlyList<MitezoUpgradeRow> mitezo)
        {
            CopyLedgerSource(ref _storeEntries, entries);
            CopyLedgerSource(ref _refits, refits);
            CopyLedgerSource(ref _mitezoUpgrades, mitezo);
            OpenLedger(View.ShipUpgrades);
        }

        internal void RebuildStoreLedger(IReadOnlyList<StoreEntry> entries)
        {
            CopyLedgerSource(ref _storeEntries, entries);
            OpenLedger(View.Store);
        }

        /// <summary>
        /// When both sides are already the same list, copying would clear it before reading it and
        /// leave it empty, so the copy is skipped. A null source leaves an empty list.
        /// </summary>
        private static void CopyLedgerSource<T>(ref List<T> destination, IReadOnlyList<T> source)
        {
            if (ReferenceEquals(destination, source) && destination != null)
                return;
            if (destination == null)
                destination = new List<T>();
            else
                destination.Clear();
            if (source != null)
                for (var i = 0; i < source.Count; i++)
                    destination.Add(source[i]);
        }

        /// <summary>
        /// Every open starts with all sections expanded, no open refit, no pending confirmation and
        /// no result. After the rows are built the selection moves to the first non-header row.
        /// </summary>
        private void OpenLedger(View view)
        {
            _view = view;
            _selected = 0;
            _top = 0;
            _expandedRefit = null;
            _confirmRefitId = null;
            ClearLedgerResult();
            _purchaseConfirmPending = false;
            if (_expandedLedgerSections == null)
                _expandedLedgerSections = new bool[6];
            for (var i = 0; i < _expandedLedgerSections.Length; i++)
                _expandedLedgerSections[i] = true;
            if (_rows == null)
                _rows = new List<MenuRow>();
            _rows.Clear();
            RebuildLedgerRows();
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i].Payload as LedgerRow;
                if (row != null && !row.IsSection)
                {
                    _selected = i;
                    break;
                }
            }
            EnsureSelectionVisible();
            Render();
        }

        /// <summary>
        /// Upgrade view order: store ship systems, then the Ship section with each refit followed
        /// by its level rows when open and then ship-listed store entries, then furniture, then the
        /// late-game list. The store view shows Items and Vehicles. The row selected before the
        /// rebuild is found again by identity, so buying or toggling keeps the cursor in place.
        /// </summary>
        private void RebuildLedgerRows()
        {
            var previous = SelectedLedgerRow;
            _rows.Clear();
            if (_view == View.ShipUpgrades)
            {
                AddStoreLedgerSection(LedgerSection.Systems);
                var refitCount = _refits != null ? _refits.Count : 0;
                if (AddLedgerSection(LedgerSection.Ship, refitCount + CountStoreEntries(LedgerSection.Ship)))
                {
                    for (var i = 0; i < refitCount; i++)
                    {
                        var refit = _refits[i];
                        AddLedgerOffer(new LedgerRow { Section = LedgerSection.Ship, Name = refit.Title, Refit = refit });
                        if (_expandedRefit == refit.Id)
                            AddRefitLevelRows(refit);
                    }
                    AddStoreLedgerOffers(LedgerSection.Ship);
                }
                AddStoreLedgerSection(LedgerSection.Furniture);
                if (_mitezoUpgrades != null && AddLedgerSection(LedgerSection.LateGame, _mitezoUpgrades.Count))
                    for (var i = 0; i < _mitezoUpgrades.Count; i++)
                    {
                        var upgrade = _mitezoUpgrades[i];
                        AddLedgerOffer(new LedgerRow
                        {
                            Section = LedgerSection.LateGame,
                            Name = upgrade.Name,
                            Mitezo = upgrade,
                        });
                    }
            }
            else
            {
                AddStoreLedgerSection(LedgerSection.Items);
                AddStoreLedgerSection(LedgerSection.Vehicles);
            }
            // With nothing to list, one placeholder row with no LedgerRow payload is added, and
            // SelectedLedgerRow returns null for it.
            if (_rows.Count == 0)
                _rows.Add(new MenuRow(_view == View.Store ? "NO ITEMS AVAILABLE" : "NO UPGRADES AVAILABLE",
                    null, false, false, false, false, null));
            if (previous != null)
                for (var i = 0; i < _rows.Count; i++)
                {
                    var row = _rows[i].Payload as LedgerRow;
                    if (row != null && SameLedgerRow(previous, row))
                    {
                        _selected = i;
                        break;
                    }
                }
            CoerceSelection();
        }

        /// <summary>
        /// Matches two rows across rebuilds without comparing object identity: section and header
        /// state first, then store entry identity, refit id and level, or Mitezo name.
        /// </summary>
        private static bool SameLedgerRow(LedgerRow left, LedgerRow right)
        {
            if (left.Section != right.Section || left.IsSection != right.IsSection)
                return false;
            if (left.IsSection)
                return true;
            if (left.Entry != null && right.Entry != null)
                return SameStoreEntry(left.Entry, right.Entry);
            if (left.Refit != null && right.Refit != null)
                return left.Refit.Id == right.Refit.Id && left.Level?.Level == right.Level?.Level;
            return left.Mitezo.HasValue && right.Mitezo.HasValue && left.Mitezo.Value.Name == right.Mitezo.Value.Name;
        }

        /// <summary>
        /// Entries with submit text match on kind and text. Entries without submit text also need
        /// the same ship unlockable id.
        /// </summary>
        private static bool SameStoreEntry(StoreEntry left, StoreEntry right)
        {
            if (left.Kind != right.Kind || left.SubmitText != right.SubmitText)
                return false;
            return left.SubmitText != null || left.ShipUnlockableId == right.ShipUnlockableId;
        }

        /// <summary>
        /// A section with zero entries adds no row and reports collapsed, so its offers are skipped
        /// too. Otherwise a header such as " [-] SHIP (3)", padded to 60 columns, is added, and the
        /// return value tells whether the offers should follow.
        /// </summary>
        private bool AddLedgerSection(LedgerSection section, int count)
        {
            if (count == 0)
                return false;
            var expanded = _expandedLedgerSections[(int)section];
            var name = LedgerSectionName(section);
            var row = new LedgerRow { Section = section, IsSection = true, Count = count, Name = name };
            _rows.Add(new MenuRow(" " + TerminalText.Trim(
                (expanded ? "[-] " : "[+] ") + name + " (" + count + ")", MoonDetailBoxContentWidth)
                .PadRight(MoonDetailBoxContentWidth) + " ", null, true, false, false, false, row));
            return expanded;
        }

        private void AddStoreLedgerSection(LedgerSection section)
        {
            if (AddLedgerSection(section, CountStoreEntries(section)))
                AddStoreLedgerOffers(section);
        }

        private int CountStoreEntries(LedgerSection section)
        {
            var count = 0;
            for (var i = 0; i < _storeEntries.Count; i++)
                if (InLedgerSection(_storeEntries[i], section))
                    count++;
            return count;
        }

        private void AddStoreLedgerOffers(LedgerSection section)
        {
            for (var i = 0; i < _storeEntries.Count; i++)
            {
                var entry = _storeEntries[i];
                if (!InLedgerSection(entry, section))
                    continue;
                AddLedgerOffer(new LedgerRow { Section = section, Name = ToTitleCase(entry.Name), Entry = entry });
            }
        }

        /// <summary>
        /// The LateGame section never matches a store entry; its rows come only from the Mitezo
        /// list.
        /// </summary>
        private static bool InLedgerSection(StoreEntry entry, LedgerSection section)
        {
            switch (section)
            {
                case LedgerSection.Systems:
                    return entry.Kind == StoreEntryKind.ShipSystem && !entry.ListUnderShip;
                case LedgerSection.Ship:
                    return entry.Kind == StoreEntryKind.ShipSystem && entry.ListUnderShip;
                case LedgerSection.Furniture:
                    return entry.Kind == StoreEntryKind.Furniture;
                case LedgerSection.Items:
                    return entry.Kind == StoreEntryKind.Item;
                case LedgerSection.Vehicles:
                    return entry.Kind == StoreEntryKind.Vehicle;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Level rows come from RefitLevelRows.SubRows into a reused list. Without a terminal every
        /// level shows the refit's own cost. Otherwise RefitLevelPrice quotes each level, and a
        /// refit missing from the catalogue gets no level rows.
        /// </summary>
        private void AddRefitLevelRows(ShipUpgradeRow refit)
        {
            if (!ShipUpgradeCatalog.TryGet(refit.Id, out var definition))
                return;
            if (_refitSubRows == null)
                _refitSubRows = new List<RefitSubRow>();
            Func<int, int?> price = _terminal == null
                ? level => refit.Cost
                : RefitLevelPrice(refit.Id);
            RefitLevelRows.SubRows(definition, refit.Level, refit.Available, price, _refitSubRows);
            for (var i = 0; i < _refitSubRows.Count; i++)
            {
                var row = _refitSubRows[i];
                AddLedgerOffer(new LedgerRow
                {
                    Section = LedgerSection.Ship,
                    Name = row.Label,
                    Refit = refit,
                    Level = row,
                });
            }
        }

        private void AddLedgerOffer(LedgerRow row)
        {
            // Status is worked out before price, since LedgerPrice hides the price of an OWNED
            // row.
            row.Status = LedgerStatus(row.Entry, row.Refit, row.Mitezo, row.Level);
            row.Price = LedgerPrice(row);
            var indent = row.Level.HasValue ? "    " : "  ";
            var name = indent + TerminalText.Trim(row.Name ?? string.Empty, LedgerNameWidth - indent.Length);
            _rows.Add(new MenuRow(LedgerColumns(name, row.Price, row.Status), null, true, false, false, false, row));
        }

        /// <summary>
        /// Checks level rows first, then store entries, refits and Mitezo upgrades. Store items and
        /// vehicles only show SOLD OUT or nothing. Ship systems and furniture show OWNED when owned
        /// or in storage. A three-level refit at level 2 shows "LVL 2/3", at level 3 "LVL 3/3", and
        /// at level 0 while unavailable LOCKED.
        /// </summary>
        internal static string LedgerStatus(StoreEntry entry, ShipUpgradeRow refit, MitezoUpgradeRow? mitezo,
            RefitSubRow? level)
        {
            if (level != null)
                return level.Value.IsCurrent ? "OWNED"
                    : level.Value.Requestable ? string.Empty : ConstellationLockedText;
            if (entry != null)
                return (entry.Kind != StoreEntryKind.ShipSystem && entry.Kind != StoreEntryKind.Furniture) ||
                       !entry.Owned && !entry.InStorage
                    ? (entry.InStock ? string.Empty : "SOLD OUT")
                    : "OWNED";
            if (refit != null)
            {
                if (!ShipUpgradeCatalog.TryGet(refit.Id, out var definition))
                    return ConstellationLockedText;
                // Single-level refits and refits with selectable levels report only locked, free
                // to buy or OWNED. Their level detail appears in the sub-rows.
                if (definition.MaxLevel == 1 || definition.SelectableLevels)
                    return refit.Level < 1 && !refit.Available ? ConstellationLockedText
                        : (refit.Level < 1 ? string.Empty : "OWNED");
                if (refit.Level >= definition.MaxLevel)
                    return "LVL " + definition.MaxLevel + "/" + definition.MaxLevel;
                if (!refit.Available)
                    return ConstellationLockedText;
                return refit.Level < 1 ? string.Empty : "LVL " + refit.Level + "/" + definition.MaxLevel;
            }
            if (mitezo.HasValue)
            {
                var upgrade = mitezo.Value;
                if (upgrade.MaxLevel == 1)
                    return upgrade.Level > 0 ? "OWNED" : string.Empty;
                if (upgrade.Maxed)
                    return "LVL " + upgrade.MaxLevel + "/" + upgrade.MaxLevel;
                return upgrade.Level < 1 ? string.Empty : "LVL " + upgrade.Level + "/" + upgrade.MaxLevel;
            }
            return string.Empty;
        }

        /// <summary>
        /// A level row uses its own price text. An owned row, a maxed non-selectable refit and a
        /// maxed Mitezo upgrade get an empty price, which OpenLedgerSelection reads as nothing to
        /// buy for refits.
        /// </summary>
        private static string LedgerPrice(LedgerRow row)
        {
            if (row.Level.HasValue)
                return row.Level.Value.PriceText;
            if (row.Status == "OWNED")
                return string.Empty;
            if (row.Entry != null)
                return FormatLedgerPrice(row.Entry.Price);
            if (row.Refit != null)
            {
                ShipUpgradeDefinition none;
                return ShipUpgradeCatalog.TryGet(row.Refit.Id, out none) && !none.SelectableLevels &&
                    row.Refit.Level >= none.MaxLevel
                    ? string.Empty
                    : FormatLedgerPrice(row.Refit.Cost);
            }
            return !row.Mitezo.HasValue || row.Mitezo.Value.Maxed ? string.Empty
                : FormatLedgerPrice(row.Mitezo.Value.NextPrice);
        }

        /// <summary>
        /// Zero prints as FREE rather than $0.
        /// </summary>
        private static string FormatLedgerPrice(int price)
        {
            return price == 0 ? "FREE" : "$" + price;
        }

        private static string LedgerColumns(string name, string price, string status)
        {
            return " " + TerminalText.Trim(name, LedgerNameWidth).PadRight(LedgerNameWidth) + " " +
                TerminalText.Trim(price, LedgerPriceWidth).PadLeft(LedgerPriceWidth) + " " +
                TerminalText.Trim(status, LedgerStatusWidth).PadRight(LedgerStatusWidth) + " ";
        }

        /// <summary>
        /// The window is worked out again here, since a rebuild may have moved the selection. Rows
        /// past the end are drawn blank, so the list always spans the same number of rows and the
        /// box below does not move.
        /// </summary>
        private void AppendLedger(StringBuilder sb)
        {
            sb.AppendLine(TerminalPalette.ChromeText(LedgerColumns("NAME", "PRICE", "STATUS")));
            sb.AppendLine();
            var visible = LedgerVisibleRows;
            _top = MoonListWindow.Follow(_top, _selected, _rows.Count, visible);
            AppendLedgerScroll(sb, TerminalGlyphs.ArrowUp, _top);
            var end = Math.Min(_rows.Count, _top + visible);
            for (var i = _top; i < _top + visible; i++)
            {
                if (i >= end)
                {
                    sb.AppendLine(new string(' ', LedgerWidth));
                    continue;
                }
                var row = _rows[i];
                var payload = row.Payload as LedgerRow;
                var line = PadPanelText(row.Text, LedgerWidth);
                // Colour order: the selected row is highlighted; headers and placeholders use
                // chrome; SOLD OUT and LOCKED use grey; owned or level rows with no price are dim;
                // the rest are white.
                if (i == _selected && row.Enabled)
                    sb.AppendLine(BuildSelectedMoonRow(line).Text);
                else if (payload == null || payload.IsSection)
                    sb.AppendLine(TerminalPalette.ChromeText(line));
                else if (payload.Status == "SOLD OUT" || payload.Status == ConstellationLockedText)
                    sb.AppendLine(TerminalPalette.GreyText(line));
                else if (payload.Status == "OWNED" || payload.Status.StartsWith("LVL ", StringComparison.Ordinal) &&
                    payload.Price.Length == 0)
                    sb.AppendLine(TerminalPalette.DimText(line));
                else
                    sb.AppendLine(TerminalPalette.WhiteText(line));
            }
            AppendLedgerScroll(sb, TerminalGlyphs.ArrowDown, _rows.Count - end);
            sb.AppendLine();
            AppendLedgerDetail(sb, SelectedLedgerRow);
            sb.AppendLine(BuildKeyHintFooter(_view == View.Store ? StoreKeyHints() : UpgradeKeyHints()));
        }

        private static void AppendLedgerScroll(StringBuilder sb, string arrow, int hidden)
        {
            sb.AppendLine(TerminalPalette.ChromeText(PadPanelText(
                hidden > 0 ? " " + arrow + " " + hidden + " more" : string.Empty, LedgerWidth)));
        }

        /// <summary>
        /// Always nine rows: rule, title line, facts line, four text rows, a confirm or reason line
        /// and a rule. With no selection, seven blank lines fill the same space.
        /// </summary>
        private void AppendLedgerDetail(StringBuilder sb, LedgerRow row)
        {
            sb.AppendLine(BuildBoxRule().Text);
            if (row == null)
            {
                for (var i = 0; i < 7; i++)
                    sb.AppendLine(BuildBoxLine().Text);
            }
            else
            {
                var meta = row.IsSection ? string.Empty : LedgerSectionName(row.Section);
                var title = TrimTitleForBox(row.Name, meta);
                sb.AppendLine(BuildBoxLine(new[]
                {
                    (title, TerminalPalette.White),
                    (BuildBoxGap(title.Length, meta) + meta, TerminalPalette.Chrome),
                }).Text);
                AppendLedgerFacts(sb, row);
                // A result for this row, from a buy or a refit purchase, replaces the description.
                // A refit result matches on id, and on level too for level rows.
                var result = row.Entry != null && _purchaseEntry != null && SameStoreEntry(row.Entry, _purchaseEntry)
                    ? _purchaseText : null;
                if (row.Refit != null && _refitResultId == row.Refit.Id &&
                    (row.Level == null || row.Level.Value.Level == _refitResultLevel))
                    result = _refitResultText;
                // A locked reason is shown only on a LOCKED row while nothing is being confirmed,
                // in at most two lines. With two lines the first takes a text row, so the body
                // drops from 4 to 3 rows.
                var reason = IsLedgerConfirmationPending || row.Status != ConstellationLockedText ? new List<string>()
                    : WrapLines(row.Refit?.LockedReason, MoonDetailStatusLines);
                var lines = new List<KeyValuePair<string, string>>();
                var contentLines = LedgerBodyLines - (reason.Count > 1 ? 1 : 0);
                if (!string.IsNullOrEmpty(result))
                    foreach (var line in WrapLines(result, contentLines))
                        lines.Add(new KeyValuePair<string, string>(line, TerminalPalette.White));
                else
                    foreach (var line in WrapLines(row.IsSection ? LedgerSectionDescription(row.Section)
                        : row.Refit?.ShortDescription, contentLines))
                        lines.Add(new KeyValuePair<string, string>(line, TerminalPalette.White));
                for (var i = 0; i < contentLines; i++)
                    sb.AppendLine((i < lines.Count
                        ? BuildBoxLine((lines[i].Key, lines[i].Value))
                        : BuildBoxLine()).Text);
                if (reason.Count > 1)
                    sb.AppendLine(BuildBoxLine((reason[0], TerminalPalette.Dim)).Text);
                if (IsLedgerConfirmationPending)
                {
                    // The confirm line shows the store entry's price for a pending buy, or the
                    // stored refit price for a pending refit.
                    var price = _purchaseConfirmPending ? _purchaseEntry?.Price ?? 0 : _confirmRefitPrice;
                    sb.AppendLine(BuildBoxLine(("[ENTER]", TerminalPalette.White),
                        (" confirm $" + price + "   ", TerminalPalette.Chrome),
                        ("[ESC]", TerminalPalette.White), (" cancel", TerminalPalette.Chrome)).Text);
                }
                else
                    sb.AppendLine((reason.Count > 0
                        ? BuildBoxLine((reason[reason.Count - 1], TerminalPalette.Dim))
                        : BuildBoxLine()).Text);
            }
            sb.AppendLine(BuildBoxRule().Text);
        }

        /// <summary>
        /// Builds one facts line from whichever parts apply. For example, price "$250" and a refit
        /// at level 1 of 3 give "PRICE $250   LEVEL 1/3". Status is shown unless empty or an "LVL"
        /// status, which the level part already covers.
        /// </summary>
        private static void AppendLedgerFacts(StringBuilder sb, LedgerRow row)
        {
            if (row.IsSection)
            {
                sb.AppendLine(BuildBoxLine((row.Count + " entries", TerminalPalette.Chrome)).Text);
                return;
            }
            var current = 0;
            var maximum = 0;
            ShipUpgradeDefinition definition;
            if (row.Refit != null && ShipUpgradeCatalog.TryGet(row.Refit.Id, out definition))
            {
                current = row.Refit.Level;
                maximum = definition.MaxLevel;
            }
            else if (row.Mitezo != null)
            {
                current = row.Mitezo.Value.Level;
                maximum = row.Mitezo.Value.MaxLevel;
            }
            var priced = !string.IsNullOrEmpty(row.Price);
            var maxLevel = maximum > 1;
            var showStatus = !string.IsNullOrEmpty(row.Status) && !row.Status.StartsWith("LVL ", StringComparison.Ordinal);
            sb.AppendLine(BuildBoxLine(
                (priced ? "PRICE " : null, TerminalPalette.Chrome),
                (row.Price, TerminalPalette.White),
                (maxLevel ? (priced ? "   " : string.Empty) + "LEVEL " : null, TerminalPalette.Chrome),
                (maxLevel ? current + "/" + maximum : null, TerminalPalette.White),
                (showStatus ? (priced || maxLevel ? "   " : string.Empty) + "STATUS " : null, TerminalPalette.Chrome),
                (showStatus ? row.Status : null, TerminalPalette.White)).Text);
        }

        /// <summary>
        /// Wraps to the box width and keeps at most maxLines lines. When text was cut, the last
        /// kept line ends in an ellipsis. Blank text or a zero limit gives no lines.
        /// </summary>
        private static List<string> WrapLines(string text, int maxLines)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text) || maxLines <= 0)
                return lines;
            var all = TerminalText.Wrap(text, MoonDetailBoxContentWidth).ToList();
            lines.AddRange(all.Take(maxLines));
            if (all.Count > maxLines)
                lines[lines.Count - 1] = AppendEllipsis(lines[lines.Count - 1], MoonDetailBoxContentWidth);
            return lines;
        }

        private static string LedgerSectionName(LedgerSection section)
        {
            switch (section)
            {
                case LedgerSection.Systems:
                    return "SYSTEMS";
                case LedgerSection.Ship:
                    return "SHIP";
                case LedgerSection.Furniture:
                    return "FURNITURE";
                case LedgerSection.LateGame:
                    return "LATEGAME UPGRADES";
                case LedgerSection.Items:
                    return "ITEMS";
                default:
                    return "VEHICLES";
            }
        }

        private static string LedgerSectionDescription(LedgerSection section)
        {
            switch (section)
            {
                case LedgerSection.Systems:
                    return "Ship systems from the game.";
                case LedgerSection.Ship:
                    return "Upgrades built for this ship and ship upgrades from other mods.";
                case LedgerSection.Furniture:
                    return "Furniture and decor for the ship.";
                case LedgerSection.LateGame:
                    return "Bought through the Lategame Upgrades store.";
                case LedgerSection.Items:
                    return "Equipment delivered by the dropship.";
                default:
                    return "Vehicles delivered by the dropship.";
            }
        }

        private void ClearLedgerResult()
        {
            _purchaseEntry = null;
            _purchaseText = null;
            _refitResultId = null;
            _refitResultText = null;
        }

        /// <summary>
        /// When a buy or refit waits, Enter answers it. Otherwise a header toggles its section, and
        /// folding Ship also closes the open refit. A Mitezo row returns its word for the game to
        /// run, and a leveled refit opens or closes its level rows. Rows that are owned, locked or
        /// refits with no price do nothing, buyable store entries are bought at once, and a refit
        /// is held for a second Enter.
        /// </summary>
        private string OpenLedgerSelection()
        {
            if (_purchaseConfirmPending)
            {
                AnswerPendingPurchase(true);
                return null;
            }
            if (_confirmRefitId != null)
            {
                var id = _confirmRefitId.Value;
                _confirmRefitId = null;
                PurchaseRefit(id, _confirmRefitLevel);
                return null;
            }
            var row = SelectedLedgerRow;
            if (row == null)
                return null;
            if (row.IsSection)
            {
                _expandedLedgerSections[(int)row.Section] = !_expandedLedgerSections[(int)row.Section];
                if (row.Section == LedgerSection.Ship && !_expandedLedgerSections[(int)row.Section])
                    _expandedRefit = null;
                RebuildLedgerRows();
                return null;
            }
            if (row.Mitezo != null)
                return "mitezo";
            ShipUpgradeDefinition leveled;
            if (row.Refit != null && row.Level == null && row.Status != ConstellationLockedText &&
                ShipUpgradeCatalog.TryGet(row.Refit.Id, out leveled) && leveled.SelectableLevels)
            {
                ToggleRefitLevels(row.Refit.Id);
                return null;
            }
            if (row.Status == "OWNED" || row.Status == ConstellationLockedText ||
                (row.Refit != null && row.Price.Length == 0))
                return null;
            ClearLedgerResult();
            if (row.Entry != null)
                BuyStoreEntry(row.Entry);
            else if (row.Refit != null)
            {
                _confirmRefitId = row.Refit.Id;
                // A level row confirms its own level. A plain refit confirms the level after the
                // current one, at the refit's cost unless a level price is found.
                _confirmRefitLevel = row.Level?.Level ?? row.Refit.Level + 1;
                _confirmRefitPrice = row.Refit.Cost;
                int price;
                if (row.Level != null && _terminal != null && ShipUpgradeAdapter.TryGetLevelPrice(
                    row.Refit.Id, _confirmRefitLevel, out price))
                    _confirmRefitPrice = price;
            }
            return null;
        }

        /// <summary>
        /// Resets every moon selection, preview and status, then reads the constellation list
        /// before building route rows, so SizeMoonTables already knows both table sizes.
        /// </summary>
        private void OpenMoons()
        {
            _view = View.Moons;
            _selected = 0;
            _top = 0;
            _moonMenuFocus = MoonMenuFocus.Moons;
            _selectedMoonIndex = 0;
            _moonRouteTop = 0;
            _expandedMoonRouteIndex = -1;
            _inlineMoonResultRouteIndex = -1;
            _lastResultText = null;
            _moonResultIsRefusal = false;
            _listedConstellations = null;
            _constellationListTop = 0;
            _constellationStatusName = null;
            _constellationRouteArmed = false;
            ReadConstellationList();
            if (MoonsOpenedByConstellationWord && MoonConstellationsListed)
                _moonMenuFocus = MoonMenuFocus.Constellations;
            MoonDataProvider.RefreshContractAssignments();
            RebuildMoonRows();
            Render();
        }

        /// <summary>
        /// Null entries are dropped, and null lists become empty. Priced-route and contract flags
        /// are worked out here, once per rebuild, so the table columns do not change while the
        /// cursor moves.
        /// </summary>
        private void RebuildMoonRows()
        {
            _rows.Clear();
            string skipReason;
            var constellations = MoonDataProvider.BuildConstellations(_terminal, out skipReason, true);
            if (constellations == null)
                constellations = new List<ConstellationInfo>();
            if (skipReason != null && !_moonSkipLogWritten)
            {
                _moonSkipLogWritten = true;
                TerminalBootstrap.Log?.LogInfo(skipReason);
            }
            var visibleConstellations = constellations.Where(constellation => constellation != null).ToList();
            _constellations = visibleConstellations;
            _moonRoutesArePriced = visibleConstellations.Any(constellation =>
                constellation.Routes != null && constellation.Routes.Any(route =>
                    route != null && route.Price > 0));
            _moonRoutesHaveContracts = visibleConstellations.Any(constellation =>
                constellation.Routes != null && constellation.Routes.Any(route =>
                    route != null && MoonDataProvider.GetContractTag(route).Length > 0));
            SizeMoonTables();
            CoerceMoonMasterDetailSelection();
        }

        /// <summary>
        /// The selected constellation is found again by name after the reread. If it is gone, the
        /// current constellation is selected, and if that is missing too, index 0.
        /// </summary>
        private void ReadConstellationList()
        {
            var selectedName = GetSelectedListedConstellation()?.Name;
            var snapshot = ReadConstellationSnapshot();
            var credits = _terminal != null ? _terminal.groupCredits : 0;
            _listedConstellations = snapshot != null
                ? snapshot.Listed(credits, MoonFuelOnlyTravelActive())
                : new List<ConstellationsModBridge.LiveConstellation>();
            // Prefers the current constellation's record name and falls back to the snapshot's
            // current name.
            _currentConstellationName = snapshot?.Current?.Name ?? snapshot?.CurrentName;
            var foundSelection = selectedName == null ? -1
                : _listedConstellations.FindIndex(constellation =>
                    string.Equals(constellation.Name, selectedName, StringComparison.Ordinal));
            if (foundSelection < 0)
                foundSelection = _listedConstellations.FindIndex(constellation => constellation.IsCurrent);
            _selectedListedConstellation = Math.Max(0, foundSelection);
            if (_listedConstellations.Count == 0)
                _moonMenuFocus = MoonMenuFocus.Moons;
            SizeMoonTables();
        }

        private ConstellationsModBridge.LiveSnapshot ReadConstellationSnapshot()
        {
            if (_constellationSnapshotSource != null)
                return _constellationSnapshotSource();
            ConstellationsModBridge.LiveSnapshot snapshot;
            return ConstellationsModBridge.TryReadSnapshot(out snapshot) ? snapshot : null;
        }

        private bool MoonFuelOnlyTravelActive()
        {
            return _fuelOnlyTravelSource != null
                ? _fuelOnlyTravelSource()
                : ShipSystemsController.IsFuelOnlyTravelActive();
        }

        /// <summary>
        /// Both tabs use one height: the larger of the selected constellation's routes (plus the
        /// spacer row) and the number of listed constellations. Ten routes with three special ones
        /// need 11 rows, more than 8, so the table scrolls with 7 visible rows. Five routes give a
        /// 5-row table.
        /// </summary>
        private void SizeMoonTables()
        {
            var selected = GetSelectedConstellation();
            var requested = Math.Max((selected?.Routes?.Count ?? 0) + (HasSpecialRouteSpacer(selected) ? 1 : 0),
                _listedConstellations?.Count ?? 0);
            _moonTableScrolls = requested > MoonRouteUnscrolledRows;
            _moonTableRows = _moonTableScrolls ? MoonRouteViewportRows : Mathf.Clamp(requested, 1, MoonRouteUnscrolledRows);
        }

        private bool MoonConstellationsListed
        {
            get { return _listedConstellations != null && _listedConstellations.Count > 0; }
        }

        /// <summary>
        /// "IN ORBIT" takes the columns of the cost and fuel cells only when both are shown: 6 + 1
        /// + 5 = 12. Otherwise the span is 0 and the current route shows blank cells.
        /// </summary>
        private int MoonInOrbitSpan
        {
            get { return MoonCostColumnVisible && MoonFuelColumnVisible ? MoonCostColumnWidth + 1 + MoonFuelColumnWidth : 0; }
        }

        private int MoonRouteTableHeight
        {
            get { return _moonTableRows + (_moonTableScrolls ? 2 : 0); }
        }

        private bool MoonCostColumnVisible
        {
            // Only show when something in the displayed catalogue has a price. A fresh save with no unlocks is all
            // free moons, so the column would render as empty space beside every route — a blank column reliably
            // reads as a bug, and it reappears the moment any moon is locked or has been bought.
            get { return _moonRoutesArePriced; }
        }

        private bool MoonFuelColumnVisible
        {
            get { return _moonFuelShown; }
        }

        private bool MoonContractColumnVisible
        {
            get { return _moonRoutesHaveContracts; }
        }

        /// <summary>
        /// With no optional columns the name gets 60 − 2 − 1 − 11 − 1 − 5 = 40 columns. A contract
        /// column takes 12 more, cost 7 and fuel 6, so with all three the name has 15.
        /// </summary>
        private int MoonRouteNameWidth
        {
            get
            {
                return MoonRouteTableWidth - MoonRouteMarkerWidth * 2 - 1 - MoonWeatherColumnWidth -
                    (MoonContractColumnVisible ? 1 + MoonContractColumnWidth : 0) - 1 -
                    MoonRiskColumnWidth -
                    (MoonCostColumnVisible ? 1 + MoonCostColumnWidth : 0) -
                    (MoonFuelColumnVisible ? 1 + MoonFuelColumnWidth : 0);
            }
        }

        private static bool IsMoonFuelShown()
        {
            return ShipSystemsApi.IsFuelSystemEnabled() && Patches.ShowFuelOnMoonScreens;
        }

        /// <summary>
        /// Clamps both tab selections and their windows. A constellation that is locked or has no
        /// routes gives zero selectable routes, and the route index and window reset to 0.
        /// </summary>
        private void CoerceMoonMasterDetailSelection()
        {
            if (_constellations == null)
                _constellations = new List<ConstellationInfo>();
            if (_listedConstellations == null)
                _listedConstellations = new List<ConstellationsModBridge.LiveConstellation>();
            if (_listedConstellations.Count == 0)
            {
                _moonMenuFocus = MoonMenuFocus.Moons;
                _selectedListedConstellation = 0;
                _constellationListTop = 0;
            }
            else
            {
                _selectedListedConstellation = Mathf.Clamp(_selectedListedConstellation, 0, _listedConstellations.Count - 1);
                _constellationListTop = MoonListWindow.Follow(
                    _constellationListTop, _selectedListedConstellation, _listedConstellations.Count, _moonTableRows);
            }
            var constellation = GetSelectedConstellation();
            var selectableCount = GetSelectableRouteCount(constellation);
            if (selectableCount <= 0)
            {
                _selectedMoonIndex = 0;
                _moonRouteTop = 0;
                return;
            }
            _selectedMoonIndex = Mathf.Clamp(_selectedMoonIndex, 0, selectableCount - 1);
            // The spacer shares the scroll space with the cursor but never joins selection order.
            var tableRows = constellation.Routes.Count + (HasSpecialRouteSpacer(constellation) ? 1 : 0);
            // Turns the route index into a table row. Routes at or after the special-route count
            // sit one row lower because of the spacer.
            var framed = _selectedMoonIndex + (HasSpecialRouteSpacer(constellation) &&
                _selectedMoonIndex >= constellation.SpecialRouteCount ? 1 : 0);
            _moonRouteTop = MoonListWindow.Follow(_moonRouteTop, framed, tableRows, _moonTableRows);
        }

        /// <summary>
        /// Each move clears any preview or status first, so an armed constellation route or
        /// expanded moon route never carries over to another row.
        /// </summary>
        private void MoveMoonMenuSelection(int direction)
        {
            if (direction == 0)
                return;
            CoerceMoonMasterDetailSelection();
            if (_moonMenuFocus == MoonMenuFocus.Constellations)
            {
                _selectedListedConstellation = MoonListWindow.Step(
                    _selectedListedConstellation, _listedConstellations.Count, direction);
                ClearMoonRoutePreview();
                CoerceMoonMasterDetailSelection();
                return;
            }
            var count = GetSelectableRouteCount(GetSelectedConstellation());
            if (count <= 0)
                return;
            _selectedMoonIndex = MoonListWindow.Step(_selectedMoonIndex, count, direction);
            ClearMoonRoutePreview();
            CoerceMoonMasterDetailSelection();
        }

        private void SwitchMoonMenuFocus(int direction)
        {
            // Negative directions go to Moons and positive ones to Constellations. There is no
            // switch when no constellation is listed, and switching rereads the list so prices and
            // the current constellation are fresh.
            if (direction == 0 || !MoonConstellationsListed)
                return;
            var nextFocus = direction < 0 ? MoonMenuFocus.Moons : MoonMenuFocus.Constellations;
            if (nextFocus == _moonMenuFocus)
                return;
            ClearMoonRoutePreview();
            _moonMenuFocus = nextFocus;
            ReadConstellationList();
            CoerceMoonMasterDetailSelection();
        }

        /// <summary>
        /// Routes from a locked source constellation do nothing. The first Enter on a route expands
        /// it to ask for confirmation, unless credits are short, which shows a refusal instead. The
        /// second Enter on the expanded route routes it. The current route is never refused for
        /// credits.
        /// </summary>
        private void SubmitMoonMenuSelection()
        {
            CoerceMoonMasterDetailSelection();
            if (_moonMenuFocus == MoonMenuFocus.Constellations)
            {
                SubmitConstellationSelection();
                return;
            }
            var route = GetSelectedMoonRoute();
            if (route == null || route.SourceConstellationLocked)
                return;
            if (_expandedMoonRouteIndex == route.RouteIndex)
            {
                RouteMoonInline(route);
                return;
            }
            if (_terminal != null && !MoonDataProvider.IsCurrentRoute(route) &&
                route.Price > 0 && _terminal.groupCredits < route.Price)
            {
                _expandedMoonRouteIndex = -1;
                _inlineMoonResultRouteIndex = route.RouteIndex;
                _lastResultText = "NOT ENOUGH CREDITS: THIS ROUTE COSTS $" + route.Price +
                    ", YOU HAVE $" + _terminal.groupCredits + ".";
                _moonResultIsRefusal = true;
                return;
            }
            _expandedMoonRouteIndex = route.RouteIndex;
            _inlineMoonResultRouteIndex = -1;
            _lastResultText = null;
            _moonResultIsRefusal = false;
        }

        /// <summary>
        /// The current constellation only gets a status line. A refusal is checked before every
        /// press. The first valid press arms and shows costs; the second press on the same name
        /// routes.
        /// </summary>
        private void SubmitConstellationSelection()
        {
            var selected = GetSelectedListedConstellation();
            if (selected == null)
                return;
            if (selected.IsCurrent)
            {
                ShowConstellationStatus(selected, "ALREADY IN " + selected.Name.ToUpperInvariant() + ".", false, false);
                return;
            }
            var armed = _constellationRouteArmed &&
                string.Equals(_constellationStatusName, selected.Name, StringComparison.Ordinal);
            int price;
            ShipFuelQuote fuel;
            var refusal = RefuseConstellationRoute(selected, out price, out fuel);
            if (refusal != null)
            {
                ShowConstellationStatus(selected, refusal, true, false);
                return;
            }
            if (!armed)
            {
                ShowConstellationStatus(selected, FormatConstellationArmedText(selected, price, fuel), false, true);
                return;
            }
            RouteConstellation(selected);
        }

        /// <summary>
        /// Checks in order: the constellation is locked, the arrival moon is locked, credits are
        /// short, fuel is short. The price is passed out even when a refusal is returned. The fuel
        /// quote stays default unless the credit check passed.
        /// </summary>
        private string RefuseConstellationRoute(ConstellationsModBridge.LiveConstellation constellation, out int price,
            out ShipFuelQuote fuel)
        {
            price = ConstellationsModBridge.EffectivePrice(constellation.Price, MoonFuelOnlyTravelActive());
            fuel = default(ShipFuelQuote);
            if (constellation.IsLocked)
                return constellation.Name.ToUpperInvariant() + " IS LOCKED.";
            var arrival = FindLevel(constellation.DefaultLevelId)?.PlanetName ?? constellation.DefaultMoon;
            var locked = MoonDataProvider.CheckArrivalLock(constellation.DefaultLevelId, arrival);
            if (locked != null)
                return MoonDataProvider.RouteResultToText(locked.Value, ArrivalName(constellation),
                    constellation.DefaultLevelId);
            var credits = _terminal != null ? _terminal.groupCredits : 0;
            if (price > credits)
                return "NOT ENOUGH CREDITS: THIS ROUTE COSTS $" + price + ", YOU HAVE $" + credits + ".";
            fuel = GetLevelFuelQuote(constellation.DefaultLevelId);
            if (fuel.FuelSystemAvailable && !fuel.IsAffordable)
                return string.IsNullOrWhiteSpace(fuel.DenialText)
                    ? MoonDataProvider.RouteResultToText(RouteResult.NotEnoughFuel, ArrivalName(constellation), -1)
                    : fuel.DenialText;
            return null;
        }

        /// <summary>
        /// Builds, for example, "ENTER AGAIN TO ROUTE TO NAME: $300 NOW, FUEL …" with only the
        /// costs that apply. A zero price or a fuel value that cannot be shown is left out.
        /// </summary>
        private string FormatConstellationArmedText(ConstellationsModBridge.LiveConstellation constellation,
            int price, ShipFuelQuote fuel)
        {
            var costs = new List<string>(2);
            if (price > 0)
                costs.Add("$" + price + " NOW");
            string icon;
            string value;
            string color;
            if (_moonFuelShown && TryFormatFuelValue(fuel, out icon, out value, out color))
                costs.Add("FUEL " + icon + value + " ON LANDING AT " + ArrivalName(constellation).ToUpperInvariant());
            return "ENTER AGAIN TO ROUTE TO " + constellation.Name.ToUpperInvariant() +
                (costs.Count > 0 ? ": " + string.Join(", ", costs) : string.Empty) + ".";
        }

        /// <summary>
        /// A route blocked by the game's state is reported without calling the route. Otherwise a
        /// null answer from the call means success, and the text is chosen from server role and
        /// travel state. Fuel quotes, the list and the route rows are then reread, so the table
        /// shows the new location.
        /// </summary>
        private void RouteConstellation(ConstellationsModBridge.LiveConstellation constellation)
        {
            var arrival = ArrivalName(constellation);
            var blocked = MoonDataProvider.CheckConstellationRoute(_terminal);
            if (blocked != null)
            {
                ShowConstellationStatus(constellation,
                    MoonDataProvider.RouteResultToText(blocked.Value, arrival, -1), false, false);
                return;
            }
            var round = StartOfRound.Instance;
            var text = CallConstellationRoute(constellation.Name);
            if (text == null)
                text = MoonDataProvider.RouteResultToText(
                    !round.IsServer ? RouteResult.RequestSent :
                    round.travellingToNewLevel ? RouteResult.AlreadyTravelling :
                    RouteResult.Routed, arrival, -1);
            _fuelQuotes.Clear();
            ReadConstellationList();
            RebuildMoonRows();
            ShowConstellationStatus(constellation, text, false, false);
        }

        /// <summary>
        /// Returns null on success. A failed bridge call with no message falls back to the generic
        /// rejected-route text.
        /// </summary>
        private string CallConstellationRoute(string name)
        {
            if (_constellationRouteCall != null)
                return _constellationRouteCall(name);
            string result;
            if (ConstellationsModBridge.TryRouteConstellation(name, out result))
                return null;
            return string.IsNullOrWhiteSpace(result) ? MoonDataProvider.RouteResultToText(RouteResult.RouteRejected, name, -1) : result;
        }

        private void ShowConstellationStatus(ConstellationsModBridge.LiveConstellation constellation, string text,
            bool refusal, bool armed)
        {
            _expandedMoonRouteIndex = -1;
            _inlineMoonResultRouteIndex = -1;
            _constellationStatusName = constellation.Name;
            _constellationRouteArmed = armed;
            _lastResultText = text;
            _moonResultIsRefusal = refusal;
        }

        private void ClearMoonRoutePreview()
        {
            _expandedMoonRouteIndex = -1;
            _inlineMoonResultRouteIndex = -1;
            _lastResultText = null;
            _moonResultIsRefusal = false;
            _constellationStatusName = null;
            _constellationRouteArmed = false;
        }

        /// <summary>
        /// Returns false when there was nothing to clear, so Back goes Home instead. An expanded
        /// route also rebuilds the rows.
        /// </summary>
        private bool ClearMoonStatusOnBack()
        {
            var hadExpandedRoute = _expandedMoonRouteIndex >= 0;
            if (!hadExpandedRoute && !_moonResultIsRefusal && _constellationStatusName == null)
                return false;
            ClearMoonRoutePreview();
            if (hadExpandedRoute)
                RebuildMoonRows();
            return true;
        }

        private static int GetSelectableRouteCount(ConstellationInfo constellation)
        {
            if (constellation == null || !constellation.Unlocked)
                return 0;
            return constellation.Routes != null ? constellation.Routes.Count : 0;
        }

        /// <summary>
        /// A blank spacer row separates special routes from ordinary ones, but only when both kinds
        /// are present.
        /// </summary>
        private static bool HasSpecialRouteSpacer(ConstellationInfo constellation)
        {
            return constellation != null && constellation.SpecialRouteCount > 0 &&
                constellation.Routes != null &&
                constellation.Routes.Count > constellation.SpecialRouteCount;
        }

        /// <summary>
        /// The moons tab always shows the first built constellation.
        /// </summary>
        private ConstellationInfo GetSelectedConstellation()
        {
            return _constellations != null && _constellations.Count > 0 ? _constellations[0] : null;
        }

        private MoonRouteInfo GetSelectedMoonRoute()
        {
            var constellation = GetSelectedConstellation();
            var selectableRouteCount = GetSelectableRouteCount(constellation);
            if (_selectedMoonIndex < 0 || _selectedMoonIndex >= selectableRouteCount)
                return null;
            return constellation.Routes[_selectedMoonIndex];
        }

        private ConstellationsModBridge.LiveConstellation GetSelectedListedConstellation()
        {
            return _listedConstellations != null && _selectedListedConstellation >= 0 && _selectedListedConstellation < _listedConstellations.Count
                ? _listedConstellations[_selectedListedConstellation]
                : null;
        }

        private void RouteMoonInline(MoonRouteInfo route)
        {
            string result;
            MoonDataProvider.AttemptRoute(_terminal, route, out result);
            _fuelQuotes.Clear();
            _lastResultText = result;
            _moonResultIsRefusal = false;
            _expandedMoonRouteIndex = route.RouteIndex;
            _inlineMoonResultRouteIndex = route.RouteIndex;
            RebuildMoonRows();
        }

        private void ApplyMoonMenuTextStyle()
        {
            FuelTerminalSprite.Install(_terminal);
        }

        /// <summary>
        /// Fuel quotes are cleared and the fuel switch reread on every render, so costs follow the
        /// live fuel state. The tab line is written as an empty line when there is no constellation
        /// list, which keeps the rows below at the same height.
        /// </summary>
        private void AppendMoonMasterDetail(StringBuilder sb)
        {
            _fuelQuotes.Clear();
            CoerceMoonMasterDetailSelection();
            _moonFuelShown = IsMoonFuelShown();
            var tabbed = MoonConstellationsListed;
            if (tabbed)
                _moonFuelOnlyTravel = MoonFuelOnlyTravelActive();
            sb.AppendLine(tabbed ? BuildMoonTabLine() : string.Empty);
            if (_moonMenuFocus == MoonMenuFocus.Constellations)
            {
                AppendMoonPanelLine(sb, new MoonPanelLine(PadPanelText(FormatConstellationHeader(), MoonRouteTableWidth)));
                foreach (var line in BuildConstellationListLines())
                    AppendMoonPanelLine(sb, line);
                AppendMoonDetailZone(sb);
                return;
            }
            if (_constellations == null || _constellations.Count == 0)
            {
                sb.AppendLine(TerminalPalette.WhiteText("  NO CONSTELLATIONS FOUND"));
                return;
            }
            var lines = BuildMoonPanelLines(GetSelectedConstellation());
            AppendMoonPanelLine(sb, new MoonPanelLine(PadPanelText(FormatMoonPanelHeader(),
                MoonRouteTableWidth)));
            foreach (var line in lines)
                AppendMoonPanelLine(sb, line);
            AppendMoonDetailZone(sb);
        }

        /// <summary>
        /// The qualifier may use 60 − 1 − 6 − 3 − 14 = 36 columns, so the current constellation's
        /// name fits in front of MOONS without pushing CONSTELLATIONS past the table edge.
        /// </summary>
        private string BuildMoonTabLine()
        {
            var moonsText = "MOONS";
            var constellationsText = "CONSTELLATIONS";
            var qualifierWidth = MoonRouteTableWidth - MoonRouteMarkerWidth - (1 + moonsText.Length) - 3 -
                constellationsText.Length;
            var qualifier = string.IsNullOrWhiteSpace(_currentConstellationName)
                ? string.Empty
                : TerminalText.Trim(_currentConstellationName.Trim().ToUpperInvariant(), qualifierWidth) + " ";
            var movesFocusLeft = _moonMenuFocus == MoonMenuFocus.Constellations;
            return " " + MoonTab(qualifier + moonsText, !movesFocusLeft) + "   " +
                MoonTab(constellationsText, movesFocusLeft);
        }

        /// <summary>
        /// The open tab is underlined white, and the other is drawn in the accent colour.
        /// </summary>
        private static string MoonTab(string label, bool open)
        {
            return open
                ? "<u>" + TerminalPalette.WhiteText(label) + "</u>"
                : TerminalPalette.AccentText(label);
        }

        private void AppendMoonPanelLine(StringBuilder sb, MoonPanelLine line)
        {
            sb.Append(ColorMoonPanelLine(line));
            sb.AppendLine();
        }

        private void AppendMoonDetailZone(StringBuilder sb)
        {
            foreach (var line in BuildMoonDetailBoxLines())
                AppendMoonPanelLine(sb, line);
            sb.Append(MoonKeyHintFooter(!MoonConstellationsListed));
            sb.AppendLine();
        }

        private static string ToneColor(MoonPanelLineTone tone)
        {
            switch (tone)
            {
                case MoonPanelLineTone.Header:
                    return TerminalPalette.Chrome;
                case MoonPanelLineTone.Disabled:
                    return TerminalPalette.Grey;
                case MoonPanelLineTone.Warning:
                    return TerminalPalette.Warning;
                default:
                    return TerminalPalette.Accent;
            }
        }

        /// <summary>
        /// A locked or empty constellation gets a single grey message padded to the table height.
        /// Otherwise the window is taken from the table rows, where the spacer counts. The scroll
        /// counts subtract the spacer when it lies outside the window, so they count only routes.
        /// </summary>
        private List<MoonPanelLine> BuildMoonPanelLines(ConstellationInfo constellation)
        {
            var width = MoonRouteTableWidth;
            var lines = new List<MoonPanelLine>(MoonRouteTableHeight);
            var message = constellation == null ? " Select a constellation."
                : !constellation.Unlocked ? " Constellation locked."
                : constellation.Routes == null || constellation.Routes.Count == 0 ? " No moon routes found."
                : null;
            if (message != null)
            {
                lines.Add(new MoonPanelLine(PadPanelText(message, width), MoonPanelLineTone.Disabled));
                PadMoonTable(lines, MoonRouteTableHeight, width);
                return lines;
            }
            var routeCount = constellation.Routes.Count;
            var hasSpacer = HasSpecialRouteSpacer(constellation);
            var tableRowCount = routeCount + (hasSpacer ? 1 : 0);
            var selectedTableIndex = _selectedMoonIndex + (hasSpacer &&
                _selectedMoonIndex >= constellation.SpecialRouteCount ? 1 : 0);
            var furthestTop = MoonListWindow.Follow(_moonRouteTop, selectedTableIndex, tableRowCount, _moonTableRows);
            var end = Mathf.Min(tableRowCount, furthestTop + _moonTableRows);
            if (_moonTableScrolls)
                lines.Add(BuildMoonScrollLine(TerminalGlyphs.ArrowUp, furthestTop - (hasSpacer &&
                    furthestTop > constellation.SpecialRouteCount ? 1 : 0), width));
            // Unselected rows are coloured cell by cell and drawn raw. The selected row is built
            // plain and padded, then highlighted as a whole.
            for (var y = furthestTop; y < end; y++)
            {
                if (hasSpacer && y == constellation.SpecialRouteCount)
                {
                    lines.Add(new MoonPanelLine(new string(' ', width), MoonPanelLineTone.Disabled));
                    continue;
                }
                var index = y - (hasSpacer && y > constellation.SpecialRouteCount ? 1 : 0);
                var route = constellation.Routes[index];
                var selected = index == _selectedMoonIndex && _moonMenuFocus == MoonMenuFocus.Moons;
                var current = MoonDataProvider.IsCurrentRoute(route);
                if (selected)
                    lines.Add(BuildSelectedMoonRow(PadPanelText(FormatMoonPanelRouteLine(route, current, false), width)));
                else lines.Add(new MoonPanelLine(FormatMoonPanelRouteLine(route, current, true), MoonPanelLineTone.Raw));
            }
            // Pads to the body height plus the up-scroll line, so the down-scroll line always
            // lands on the last row.
            PadMoonTable(lines, (_moonTableScrolls ? 1 : 0) + _moonTableRows, width);
            if (_moonTableScrolls)
                lines.Add(BuildMoonScrollLine(TerminalGlyphs.ArrowDown, routeCount - end +
                    (hasSpacer && end > constellation.SpecialRouteCount ? 1 : 0), width));
            return lines;
        }

        private List<MoonPanelLine> BuildConstellationListLines()
        {
            var width = MoonRouteTableWidth;
            var lines = new List<MoonPanelLine>(MoonRouteTableHeight);
            var count = _listedConstellations.Count;
            var furthestTop = MoonListWindow.Follow(_constellationListTop, _selectedListedConstellation, count,
                _moonTableRows);
            var end = Mathf.Min(count, furthestTop + _moonTableRows);
            if (_moonTableScrolls)
                lines.Add(BuildMoonScrollLine(TerminalGlyphs.ArrowUp, furthestTop, width));
            for (var index = furthestTop; index < end; index++)
            {
                var constellation = _listedConstellations[index];
                lines.Add(index == _selectedListedConstellation
                    ? BuildSelectedMoonRow(PadPanelText(FormatConstellationRow(constellation, false), width))
                    : new MoonPanelLine(FormatConstellationRow(constellation, true), MoonPanelLineTone.Raw));
            }
            PadMoonTable(lines, (_moonTableScrolls ? 1 : 0) + _moonTableRows, width);
            if (_moonTableScrolls)
                lines.Add(BuildMoonScrollLine(TerminalGlyphs.ArrowDown, count - end, width));
            return lines;
        }

        private static void PadMoonTable(List<MoonPanelLine> lines, int count, int width)
        {
            while (lines.Count < count)
                lines.Add(new MoonPanelLine(new string(' ', width), MoonPanelLineTone.Disabled));
        }

        private static MoonPanelLine BuildMoonScrollLine(string arrow, int hidden, int width)
        {
            return new MoonPanelLine(PadPanelText(hidden > 0 ? " " + arrow + " " + hidden + " more" : string.Empty, width),
                MoonPanelLineTone.Header);
        }

        private string FormatMoonPanelHeader()
        {
            var header = new StringBuilder(MoonRouteTableWidth);
            header.Append(' ', MoonRouteMarkerWidth);
            header.Append("MOON".PadRight(MoonRouteNameWidth));
            header.Append(' ').Append("WEATHER".PadRight(MoonWeatherColumnWidth));
            if (MoonContractColumnVisible) header.Append(' ').Append("CONTRACT".PadRight(MoonContractColumnWidth));
            header.Append(' ').Append("RISK".PadRight(MoonRiskColumnWidth));
            if (MoonCostColumnVisible) header.Append(' ').Append("COST".PadLeft(MoonCostColumnWidth));
            if (MoonFuelColumnVisible) header.Append(' ').Append("FUEL".PadLeft(5));
            return header.ToString();
        }

        private string FormatConstellationHeader()
        {
            var header = new StringBuilder(MoonRouteTableWidth);
            header.Append(' ', MoonRouteMarkerWidth);
            header.Append("CONSTELLATION".PadRight(ConstellationNameWidth));
            header.Append(' ').Append("MOONS".PadLeft(ConstellationMoonsWidth));
            header.Append("  ").Append("ARRIVE AT".PadRight(ConstellationArriveWidth));
            header.Append(' ', ConstellationTailGap);
            header.Append(_moonFuelShown ? "COST".PadLeft(6) + " " + "FUEL".PadLeft(5) : "COST".PadLeft(ConstellationTailWidth));
            return header.ToString();
        }

        /// <summary>
        /// Replaces the one-column margins on both sides with selection glyphs and wraps the row in
        /// a highlight mark, so the highlighted row keeps the table's width.
        /// </summary>
        private static MoonPanelLine BuildSelectedMoonRow(string plainRow)
        {
            var text = plainRow ?? string.Empty;
            var insideWidth = MoonRouteMarkerWidth;
            var inside = text.Length > insideWidth * 2 ? text.Substring(
                insideWidth, text.Length - insideWidth * 2) : text;
            return new MoonPanelLine("<mark=" + TerminalPalette.SelectionMark + ">" +
                TerminalPalette.WhiteText(TerminalGlyphs.SelectionLeft + inside + TerminalGlyphs.SelectionRight) + "</mark>",
                MoonPanelLineTone.Raw);
        }

        /// <summary>
        /// When colorize is false the cells stay plain, so the selected row can be highlighted as a
        /// whole. The current route is bracketed and trimmed, so the brackets fit in the name
        /// column.
        /// </summary>
        private string FormatMoonPanelRouteLine(MoonRouteInfo route, bool current, bool colorize)
        {
            var moonWidth = MoonRouteNameWidth;
            var moon = route?.DisplayName ?? "Unknown";
            if (current)
                moon = "[" + TerminalText.Trim(moon, moonWidth - MoonRouteMarkerWidth * 2) + "]";
            var moonCell = TerminalText.Trim(moon, moonWidth).PadRight(moonWidth);
            var weather = MoonDataProvider.FormatWeather(route != null ? route.Level : null);
            var weatherCell = TerminalText.Trim(weather, MoonWeatherColumnWidth).PadRight(MoonWeatherColumnWidth);
            if (colorize)
            {
                moonCell = TerminalPalette.Colorize(moonCell, TerminalPalette.Accent);
                weatherCell = TerminalPalette.Colorize(weatherCell,
                    MoonDataProvider.IsFlaggedWeather(weather) ? TerminalPalette.Warning : TerminalPalette.Accent);
            }
            var row = new StringBuilder(MoonRouteTableWidth + 16);
            row.Append(' ', MoonRouteMarkerWidth).Append(moonCell).Append(' ').Append(weatherCell);
            if (MoonContractColumnVisible)
            {
                var contractCell = TerminalText.Trim(MoonDataProvider.GetContractTag(route),
                    MoonContractColumnWidth).PadRight(MoonContractColumnWidth);
                row.Append(' ').Append(colorize ? TerminalPalette.Colorize(contractCell, TerminalPalette.Accent) : contractCell);
            }
            row.Append(' ').Append(FormatRiskCell(route, colorize, MoonRiskColumnWidth));
            var span = MoonInOrbitSpan;
            if (current && span >= MoonInOrbitText.Length)
            {
                var orbit = MoonInOrbitText.PadLeft(span);
                row.Append(' ').Append(colorize ? TerminalPalette.Colorize(orbit, TerminalPalette.Accent) : orbit);
            }
            else
            {
                if (MoonCostColumnVisible)
                {
                    var costCell = FormatRouteCostCell(route, current);
                    row.Append(' ').Append(colorize ? TerminalPalette.Colorize(costCell, TerminalPalette.Accent) : costCell);
                }
                if (MoonFuelColumnVisible)
                    row.Append(' ').Append(FormatRouteFuelCell(route, current, colorize));
            }
            row.Append(' ', MoonRouteMarkerWidth);
            return row.ToString();
        }

        /// <summary>
        /// Name, moon count and arrival are coloured together. The current constellation is
        /// bracketed, and the tail shows IN ORBIT, LOCKED, or the price with an optional fuel cell.
        /// </summary>
        private string FormatConstellationRow(ConstellationsModBridge.LiveConstellation constellation, bool colorize)
        {
            var name = constellation.Name;
            if (constellation.IsCurrent)
                name = "[" + TerminalText.Trim(name, ConstellationNameWidth - 2) + "]";
            var moons = constellation.ShownMoons.Count.ToString(CultureInfo.InvariantCulture);
            var row = TerminalText.Trim(name, ConstellationNameWidth).PadRight(ConstellationNameWidth) + " " +
                TerminalText.Trim(moons, ConstellationMoonsWidth).PadLeft(ConstellationMoonsWidth) + "  " +
                TerminalText.Trim(ArrivalName(constellation), ConstellationArriveWidth).PadRight(ConstellationArriveWidth);
            var final = new StringBuilder(MoonRouteTableWidth + 12);
            final.Append(' ', MoonRouteMarkerWidth);
            final.Append(colorize ? TerminalPalette.Colorize(row, TerminalPalette.Accent) : row);
            final.Append(' ', ConstellationTailGap).Append(FormatConstellationTail(constellation, colorize));
            final.Append(' ', MoonRouteMarkerWidth);
            return final.ToString();
        }

        /// <summary>
        /// With fuel shown, the tail is a 6-column cost, a space and a 5-column fuel cell, which
        /// fills the same 12 columns as a cost-only tail.
        /// </summary>
        private string FormatConstellationTail(ConstellationsModBridge.LiveConstellation constellation, bool colorize)
        {
            string tail;
            var color = TerminalPalette.Accent;
            if (constellation.IsCurrent)
                tail = MoonInOrbitText.PadLeft(ConstellationTailWidth);
            else if (constellation.IsLocked)
            {
                tail = ConstellationLockedText.PadLeft(ConstellationTailWidth);
                color = TerminalPalette.Warning;
            }
            else
            {
                var ticket = ConstellationsModBridge.EffectivePrice(constellation.Price, _moonFuelOnlyTravel);
                var cost = TerminalText.Trim(ticket > 0 ? "$" + ticket : string.Empty, MoonCostColumnWidth);
                if (_moonFuelShown)
                {
                    var costCell = cost.PadLeft(MoonCostColumnWidth);
                    return (colorize ? TerminalPalette.Colorize(costCell, TerminalPalette.Accent) : costCell) + " " +
                        FormatFuelCell(GetLevelFuelQuote(constellation.DefaultLevelId), colorize);
                }
                tail = cost.PadLeft(ConstellationTailWidth);
            }
            return colorize ? TerminalPalette.Colorize(tail, color) : tail;
        }

        private static string ArrivalName(ConstellationsModBridge.LiveConstellation constellation)
        {
            return MoonRouteInfo.CleanPlanetName(constellation.DefaultMoon);
        }

        private static string FormatRouteCostCell(MoonRouteInfo route, bool current)
        {
            var price = current ? 0 : route != null ? route.Price : 0;
            return TerminalText.Trim(price > 0 ? "$" + price : string.Empty,
                MoonCostColumnWidth).PadLeft(MoonCostColumnWidth);
        }

        private string FormatRouteFuelCell(MoonRouteInfo route, bool current, bool colorize)
        {
            var quote = current ? default(ShipFuelQuote) : GetFuelQuote(route);
            return FormatFuelCell(quote, colorize);
        }

        /// <summary>
        /// An unavailable fuel system or a zero cost gives a blank 5-column cell. A "FUEL" text
        /// icon is dropped, since the column header already says FUEL. A cost that cannot be
        /// afforded is drawn in the warning colour.
        /// </summary>
        private static string FormatFuelCell(ShipFuelQuote fuel, bool colorize)
        {
            var amount = fuel.FuelSystemAvailable ? FormatFuelAmount(fuel.TotalFuelCost) : string.Empty;
            if (amount.Length == 0 || amount == "0")
                return new string(' ', MoonFuelColumnWidth);
            var icon = FuelTerminalSprite.Icon;
            if (icon == "FUEL")
                icon = string.Empty;
            var plainText = TelviVia.TerminalCompatibility.MoonCatalogueColumns.FixedFuelCell(
                TerminalText.Trim(amount, MoonFuelColumnWidth - (icon.Length > 0 ? 1 : 0)), icon, MoonFuelColumnWidth);
            if (!colorize)
                return plainText;
            return TerminalPalette.Colorize(plainText, fuel.IsAffordable ? TerminalPalette.Accent : TerminalPalette.Warning);
        }

        /// <summary>
        /// Whatever the body adds, the list is padded or cut to the 12 + 2 rows before the closing
        /// rule, so the box is always 15 lines.
        /// </summary>
        private List<MoonPanelLine> BuildMoonDetailBoxLines()
        {
            var lines = new List<MoonPanelLine>(MoonDetailFramedLines) { BuildBoxRule() };
            if (_moonMenuFocus == MoonMenuFocus.Constellations && MoonConstellationsListed)
                AppendConstellationBoxBody(lines, GetSelectedListedConstellation());
            else
                AppendMoonBoxBody(lines, GetSelectedMoonRoute());
            var volatileRows = MoonDetailStatusStart + MoonDetailStatusLines;
            PadBoxBody(lines, volatileRows);
            if (lines.Count > volatileRows)
                lines.RemoveRange(volatileRows, lines.Count - volatileRows);
            lines.Add(BuildBoxRule());
            return lines;
        }

        private void AppendMoonBoxBody(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            if (route == null)
            {
                lines.Add(BuildBoxLine(("Select a moon route.", TerminalPalette.Grey)));
                return;
            }
            AppendMoonValueRows(lines, route);
            lines.Add(BuildBoxLine());
            AppendMoonTextRows(lines, route);
            AppendMoonBoxStatus(lines, route);
        }

        private static void PadBoxBody(List<MoonPanelLine> lines, int count)
        {
            while (lines.Count < count)
                lines.Add(BuildBoxLine());
        }

        private void AppendMoonValueRows(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            var current = MoonDataProvider.IsCurrentRoute(route);
            var price = Mathf.Max(0, route.Price);
            var risk = MoonDataProvider.FormatRiskForDisplay(route.Level);
            var weather = MoonDataProvider.FormatWeather(route.Level);
            string fuelIcon = null, fuelValue = null, fuelColour = TerminalPalette.White;
            if (_moonFuelShown && !current)
                TryFormatFuelValue(GetFuelQuote(route), out fuelIcon, out fuelValue, out fuelColour);
            var first = new List<(string, string)>(8);
            var used = 0;
            AppendMoonValueCell(first, ref used, MoonLeftBlock, "RISK", null, risk, TerminalPalette.RiskTier(risk));
            AppendMoonValueCell(first, ref used, MoonMiddleBlock, "COST", null,
                !current && price > 0 ? "$" + price : null, TerminalPalette.White);
            var rewardFit = ContractEffectSummaryFit.Shorten(
                MoonDataProvider.GetContractRewardSummary(route), MoonRightBlock.ValueWidth, false);
            AppendMoonValueCell(first, ref used, MoonRightBlock, "REWARD", null, rewardFit, TerminalPalette.White);
            lines.Add(BuildBoxLine(first.ToArray()));
            var second = new List<(string, string)>(8);
            used = 0;
            AppendMoonValueCell(second, ref used, MoonLeftBlock, "WEATHER", null, weather,
                MoonDataProvider.IsFlaggedWeather(weather) ? TerminalPalette.Warning : TerminalPalette.White);
            AppendMoonValueCell(second, ref used, MoonMiddleBlock, "FUEL", fuelIcon, fuelValue, fuelColour);
            AppendMoonValueCell(second, ref used, MoonRightBlock, "SECURITY", null,
                MoonDataProvider.GetSecuritySummary(route), TerminalPalette.White);
            lines.Add(BuildBoxLine(second.ToArray()));
        }

        /// <summary>
        /// Returns false for an unavailable fuel system or a zero cost. The icon is passed on only
        /// when the installed icon is the fuel sprite tag, which counts as one column in
        /// AppendMoonValueCell.
        /// </summary>
        private static bool TryFormatFuelValue(ShipFuelQuote fuel, out string icon, out string value, out string color)
        {
            icon = null;
            value = null;
            color = TerminalPalette.White;
            var amount = fuel.FuelSystemAvailable ? FormatFuelAmount(fuel.TotalFuelCost) : string.Empty;
            if (amount.Length == 0 || amount == "0")
                return false;
            var markup = FuelTerminalSprite.Icon;
            icon = markup == "<sprite name=\"ship_fuel\" tint=1>" ? markup : null;
            value = amount;
            color = fuel.IsAffordable ? TerminalPalette.White : TerminalPalette.Warning;
            return true;
        }

        /// <summary>
        /// Pads to a column with spaces. When the text already reaches the column, nothing is
        /// added.
        /// </summary>
        private static void AppendMoonGap(List<(string, string)> parts, ref int used, int column)
        {
            if (column <= used) return;
            parts.Add((new string(' ', column - used), null));
            used = column;
        }

        /// <summary>
        /// A pair with an empty value is left out, label and all. Otherwise the label starts at the
        /// block's label column and the value at its value column, trimmed to the value width minus
        /// one column for an icon. For the left block "RISK" goes at column 0 and its value at
        /// column 8.
        /// </summary>
        private static void AppendMoonValueCell(List<(string, string)> parts, ref int used, MoonValueBlock block,
            string label, string icon, string value, string color)
        {
            if (string.IsNullOrEmpty(value))
                return;
            var iconWidth = !string.IsNullOrEmpty(icon) ? 1 : 0;
            var text = TerminalText.Trim(value, Mathf.Max(1, block.ValueWidth - iconWidth));
            AppendMoonGap(parts, ref used, block.LabelColumn);
            parts.Add((label, TerminalPalette.Accent));
            used += label.Length;
            AppendMoonGap(parts, ref used, block.ValueColumn);
            parts.Add((iconWidth > 0 ? icon + text : text, color));
            used += iconWidth + text.Length;
        }

        /// <summary>
        /// A locked source takes both status lines. Otherwise the result for this route is wrapped
        /// into two lines, or the expanded route asks for a second Enter, or shows CURRENT ROUTE
        /// for the route already in use.
        /// </summary>
        private void AppendMoonBoxStatus(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            if (route.SourceConstellationLocked)
            {
                lines.Add(BuildBoxLine(("LOCKED: " + (route.LockedConstellationName ?? "Source constellation"), TerminalPalette.Warning)));
                lines.Add(BuildBoxLine(("This constellation has not been unlocked yet.", TerminalPalette.Grey)));
                return;
            }
            if (_inlineMoonResultRouteIndex == route.RouteIndex && !string.IsNullOrWhiteSpace(_lastResultText))
            {
                var color = _moonResultIsRefusal ? TerminalPalette.Warning : TerminalPalette.White;
                foreach (var line in WrapForBox(_lastResultText, MoonDetailStatusLines, true))
                    lines.Add(BuildBoxLine((line, color)));
                return;
            }
            if (_expandedMoonRouteIndex != route.RouteIndex)
                return;
            lines.Add(BuildBoxLine((MoonDataProvider.IsCurrentRoute(route)
                ? "CURRENT ROUTE" : "ENTER AGAIN TO CONFIRM ROUTE", TerminalPalette.White)));
        }

        /// <summary>
        /// The roster fills the body up to the status rows, and the status text shows only for the
        /// constellation it was set for.
        /// </summary>
        private void AppendConstellationBoxBody(List<MoonPanelLine> lines, ConstellationsModBridge.LiveConstellation constellation)
        {
            if (constellation == null)
            {
                lines.Add(BuildBoxLine(("Select a constellation.", TerminalPalette.Grey)));
                return;
            }
            AppendConstellationValueRows(lines, constellation);
            lines.Add(BuildBoxLine());
            foreach (var row in BuildConstellationRoster(constellation))
                lines.Add(BuildLabelledBoxLine(row.Text, row.LabelLength));
            PadBoxBody(lines, MoonDetailStatusStart);
            if (string.Equals(_constellationStatusName, constellation.Name, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(_lastResultText))
            {
                var color = _moonResultIsRefusal ? TerminalPalette.Warning : TerminalPalette.White;
                foreach (var line in WrapStatusForBox(_lastResultText))
                    lines.Add(BuildBoxLine((line, color)));
            }
        }

        private void AppendConstellationValueRows(List<MoonPanelLine> lines, ConstellationsModBridge.LiveConstellation constellation)
        {
            // The middle block shows a cost for reachable constellations and a bare LOCKED for
            // locked ones. It stays empty for the current constellation, which also gets no fuel
            // value.
            var canTicketTravel = !constellation.IsCurrent && !constellation.IsLocked;
            var travel = new List<(string, string)>(8);
            var used = 0;
            AppendMoonValueCell(travel, ref used, MoonLeftBlock, "ARRIVE", null,
                ArrivalName(constellation), TerminalPalette.White);
            if (canTicketTravel)
            {
                var price = ConstellationsModBridge.EffectivePrice(constellation.Price, _moonFuelOnlyTravel);
                AppendMoonValueCell(travel, ref used, MoonMiddleBlock, "COST", null,
                    price > 0 ? "$" + price : null, TerminalPalette.White);
            }
            else if (!constellation.IsCurrent)
            {
                AppendMoonGap(travel, ref used, MoonMiddleBlock.LabelColumn);
                travel.Add((ConstellationLockedText, TerminalPalette.Warning));
                used += ConstellationLockedText.Length;
            }
            AppendMoonValueCell(travel, ref used, MoonRightBlock, "MOONS", null,
                constellation.ShownMoons.Count.ToString(CultureInfo.InvariantCulture), TerminalPalette.White);
            lines.Add(BuildBoxLine(travel.ToArray()));
            string fuelIcon = null, fuelValue = null, fuelColour = TerminalPalette.White;
            if (canTicketTravel && _moonFuelShown)
                TryFormatFuelValue(GetLevelFuelQuote(constellation.DefaultLevelId),
                    out fuelIcon, out fuelValue, out fuelColour);
            var level = FindLevel(constellation.DefaultLevelId);
            var weather = level != null ? MoonDataProvider.FormatWeather(level) : null;
            var numbers = new List<(string, string)>(8);
            used = 0;
            AppendMoonValueCell(numbers, ref used, MoonLeftBlock, "WEATHER", null, weather,
                MoonDataProvider.IsFlaggedWeather(weather) ? TerminalPalette.Warning : TerminalPalette.White);
            AppendMoonValueCell(numbers, ref used, MoonMiddleBlock, "FUEL", fuelIcon, fuelValue, fuelColour);
            lines.Add(BuildBoxLine(numbers.ToArray()));
        }

        /// <summary>
        /// The "MOONS:" label is accented only on the first wrapped line. A blank row separates the
        /// roster from the info text, and the whole body is capped at eight rows with an ellipsis.
        /// </summary>
        private static List<(string Text, int LabelLength)> BuildConstellationRoster(ConstellationsModBridge.LiveConstellation constellation)
        {
            var rows = new List<(string Text, int LabelLength)>();
            if (constellation.ShownMoons.Count > 0)
            {
                var first = true;
                foreach (var line in TerminalText.Wrap(ConstellationRosterLabel + " " +
                    string.Join(", ", constellation.ShownMoons), MoonDetailBoxContentWidth))
                {
                    rows.Add((line, first ? Math.Min(ConstellationRosterLabel.Length, line.Length) : 0));
                    first = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(constellation.InfoText))
            {
                if (rows.Count > 0)
                    rows.Add((string.Empty, 0));
                foreach (var line in TerminalText.Wrap(constellation.InfoText, MoonDetailBoxContentWidth))
                    rows.Add((line, 0));
            }
            return FitBoxRows(rows, ConstellationBodyLines);
        }

        /// <summary>
        /// Finds a level by its id in the round's level list. A negative id or a missing round
        /// gives null.
        /// </summary>
        private static SelectableLevel FindLevel(int levelId)
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            if (levels == null || levelId < 0)
                return null;
            foreach (var level in levels)
                if (level != null && level.levelID == levelId)
                    return level;
            return null;
        }

        /// <summary>
        /// Contract text takes up to three lines and the description up to five. The blank between
        /// them is added only when all of it fits in the eight text rows, and the rows are then
        /// padded to the status start.
        /// </summary>
        private void AppendMoonTextRows(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            var gameplay = TerminalText.SquashWhitespace(MoonDataProvider.GetContractGameplayDescription(route));
            var contract = gameplay.Length == 0
                ? new List<string>() : WrapForBox(gameplay, MoonDetailContractLines, true);
            var rows = WrapDescriptionForBox(route.Level != null ? route.Level.LevelDescription : null,
                MoonDetailDescriptionLines);
            foreach (var line in contract)
                lines.Add(BuildBoxLine((line, TerminalPalette.White)));
            if (contract.Count > 0 && rows.Count > 0 &&
                contract.Count + 1 + rows.Count <= MoonDetailTextLines)
                lines.Add(BuildBoxLine());
            foreach (var row in rows)
                lines.Add(BuildLabelledBoxLine(row.Text, row.LabelLength));
            PadBoxBody(lines, MoonDetailStatusStart);
        }

        /// <summary>
        /// Unlike WrapLines, this does not check for blank text, and the ellipsis is added only
        /// when asked for.
        /// </summary>
        private static List<string> WrapForBox(string text, int maxLines, bool markTruncation = false)
        {
            var all = TerminalText.Wrap(text, MoonDetailBoxContentWidth).ToList();
            var truncated = all.Take(maxLines).ToList();
            if (markTruncation && all.Count > maxLines && truncated.Count > 0)
                truncated[truncated.Count - 1] = AppendEllipsis(truncated[truncated.Count - 1], MoonDetailBoxContentWidth);
            return truncated;
        }

        private static IEnumerable<string> WrapStatusForBox(string text)
        {
            // The sprite's closing bracket is a wrap opportunity, which would split the tag across lines.
            const string sprite = "<sprite name=\"ship_fuel\" tint=1>";
            // The sprite tag is swapped for a one-character placeholder before wrapping and put
            // back after, so the tag is counted as one cell and stays whole.
            var hasSprite = text.IndexOf(sprite, StringComparison.Ordinal) >= 0;
            foreach (var line in WrapForBox(hasSprite ? text.Replace(sprite, "\u0001") : text,
                MoonDetailStatusLines, true))
                yield return hasSprite ? line.Replace("\u0001", sprite) : line;
        }

        /// <summary>
        /// Each non-empty paragraph wraps on its own, and the label on its first line is measured
        /// by MoonDescriptionLabel. A missing description falls back to whatever TerminalText.Wrap
        /// makes of null.
        /// </summary>
        private static List<(string Text, int LabelLength)> WrapDescriptionForBox(string text, int maxLines)
        {
            var rows = new List<(string Text, int LabelLength)>();
            foreach (var paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                var squashed = TerminalText.SquashWhitespace(paragraph);
                if (squashed.Length == 0)
                    continue;
                var first = true;
                foreach (var line in TerminalText.Wrap(squashed, MoonDetailBoxContentWidth))
                {
                    rows.Add((line, first ? MoonDescriptionLabel.Match(line).Length : 0));
                    first = false;
                }
            }
            if (rows.Count == 0)
                foreach (var line in TerminalText.Wrap(null, MoonDetailBoxContentWidth))
                    rows.Add((line, 0));
            return FitBoxRows(rows, maxLines);
        }

        /// <summary>
        /// The label length is clamped to the text after the ellipsis cut, so BuildLabelledBoxLine
        /// never takes a substring past the end.
        /// </summary>
        private static List<(string Text, int LabelLength)> FitBoxRows(List<(string Text, int LabelLength)> all, int maxLines)
        {
            var rows = all.Take(maxLines).ToList();
            if (all.Count > maxLines && rows.Count > 0)
            {
                var marked = AppendEllipsis(rows[rows.Count - 1].Text, MoonDetailBoxContentWidth);
                rows[rows.Count - 1] = (marked, Math.Min(rows[rows.Count - 1].LabelLength, marked.Length));
            }
            return rows;
        }

        private static MoonPanelLine BuildLabelledBoxLine(string text, int labelLength)
        {
            return labelLength <= 0 ? BuildBoxLine((text, TerminalPalette.White))
                : BuildBoxLine((text.Substring(0, labelLength), TerminalPalette.Accent),
                    (text.Substring(labelLength), TerminalPalette.White));
        }

        private static string AppendEllipsis(string line, int width = MoonDetailBoxContentWidth)
        {
            // At width 58 a 57-column line is cut to 55 columns and "..." is added, giving 58.
            var t = (line ?? string.Empty).TrimEnd();
            // The mark replaces three glyphs at the end rather than exceeding the row.
            if (t.Length + 3 > width) t = t.Substring(0, Mathf.Max(0, width - 3)).TrimEnd();
            return t + "...";
        }

        private static string TrimTitleForBox(string title, string trailing)
        {
            // The flush trailing item always keeps the column that ends at the margin, and takes priority over the
            // title: without that, a longer title pushes itself against the price.
            var nameWidth = Mathf.Max(1, MoonDetailBoxContentWidth - (trailing?.Length ?? 0) - 1);
            return TerminalText.Trim(title ?? string.Empty, nameWidth);
        }

        /// <summary>
        /// At least one space is kept, so title and trailing text never touch.
        /// </summary>
        private static string BuildBoxGap(int consumed, string trailing)
        {
            return new string(' ', Mathf.Max(1, MoonDetailBoxContentWidth - consumed - (trailing?.Length ?? 0)));
        }

        private static MoonPanelLine BuildBoxRule()
        {
            return new MoonPanelLine(TerminalPalette.ChromeText(
                TerminalGlyphs.Rule(MoonRouteTableWidth)), MoonPanelLineTone.Raw);
        }

        private static MoonPanelLine BuildBoxLine(params (string Text, string Color)[] parts)
        {
            // Parts are added until the 58 content columns are used, the part that crosses the
            // limit is clipped, and parts after it are dropped.
            var line = new StringBuilder();
            var used = 0;
            foreach (var part in parts ?? Array.Empty<(string Text, string Color)>())
            {
                if (string.IsNullOrEmpty(part.Text)) continue;
                var remaining = MoonDetailBoxContentWidth - used;
                if (remaining <= 0) break;
                var visible = TerminalFuelSprite.VisibleLength(part.Text);
                var clipped = visible > remaining ? TerminalFuelSprite.PadRightVisible(part.Text, remaining) : part.Text;
                line.Append(TerminalPalette.Colorize(clipped, part.Color));
                // Markup contributes zero columns; the width cap counts only what reaches the screen.
                used += Math.Min(visible, remaining);
            }
            // A flush right block completes the margin-to-margin rectangle.
            return new MoonPanelLine(new string(' ', MoonDetailIndentWidth) + line + new string(' ',
                Mathf.Max(0, MoonDetailBoxContentWidth - used)), MoonPanelLineTone.Raw);
        }

        private static string PadPanelText(string content, int width)
        {
            var c = content ?? string.Empty;
            var w = Mathf.Max(1, width);
            // Markup never occupies a terminal cell, so table padding must not count it.
            return TerminalFuelSprite.PadRightVisible(c, w);
        }

        /// <summary>
        /// Raw lines keep their own markup, and the rest take the colour of their tone.
        /// </summary>
        private static string ColorMoonPanelLine(MoonPanelLine line)
        {
            return line.Tone == MoonPanelLineTone.Raw
                ? line.Text
                : TerminalPalette.Colorize(line.Text, ToneColor(line.Tone));
        }

        /// <summary>
        /// Quotes are cached by route index for the current render.
        /// </summary>
        private ShipFuelQuote GetFuelQuote(MoonRouteInfo route)
        {
            if (route == null)
                return new ShipFuelQuote();
            ShipFuelQuote quote;
            if (!_fuelQuotes.TryGetValue(route.RouteIndex, out quote))
            {
                quote = MoonDataProvider.GetRouteFuelQuote(route);
                _fuelQuotes[route.RouteIndex] = quote;
            }
            return quote;
        }

        /// <summary>
        /// Level quotes share the cache with route quotes, keyed by level id. A negative id gives a
        /// default quote.
        /// </summary>
        private ShipFuelQuote GetLevelFuelQuote(int levelId)
        {
            if (levelId < 0)
                return new ShipFuelQuote();
            ShipFuelQuote quote;
            if (!_fuelQuotes.TryGetValue(levelId, out quote))
            {
                quote = _levelFuelQuoteSource != null ? _levelFuelQuoteSource(levelId)
                    : MoonDataProvider.GetLevelFuelQuote(levelId);
                _fuelQuotes[levelId] = quote;
            }
            return quote;
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 1.25 prints "1.25", 2.0 prints "2",
        /// and negative values print "0".
        /// </summary>
        private static string FormatFuelAmount(float value)
        {
            return Mathf.Max(0f, value).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string FormatRiskCell(MoonRouteInfo route, bool colorize, int width)
        {
            var risk = MoonDataProvider.FormatRiskForDisplay(route != null ? route.Level : null);
            var text = TerminalText.Trim(risk, width);
            var padding = new string(' ', Mathf.Max(0, width - TerminalFuelSprite.VisibleLength(text)));
            return (colorize && text.Length > 0 ? TerminalPalette.Colorize(text, TerminalPalette.RiskTier(risk)) : text) + padding;
        }

        private bool IsLedgerConfirmationPending
        {
            get { return _purchaseConfirmPending || _confirmRefitId != null; }
        }

        /// <summary>
        /// If the game's node on screen still holds input, another buy is not sent. The pending
        /// prompt is shown, or the stored confirmation text when the same node is still up.
        /// Otherwise an entry without submit text loads its node directly, and one with text is
        /// submitted through the game's parser.
        /// </summary>
        private void BuyStoreEntry(StoreEntry entry)
        {
            if (entry == null)
                return;
            _purchaseEntry = entry;
            var onScreen = _terminal != null ? _terminal.currentNode : null;
            if (TerminalInputDriver.OwnsInput(onScreen))
            {
                var text = onScreen == _purchaseConfirmNode && _purchaseConfirmText != null
                    ? _purchaseConfirmText : PendingPromptText;
                _purchaseConfirmNode = onScreen;
                _purchaseConfirmText = text;
                ApplyPurchaseReply(text, true, OptionWord(onScreen, ConfirmWord), OptionWord(onScreen, DenyWord));
            }
            else if (entry.SubmitText == null)
                LoadPurchaseNode(entry.Node);
            else
                SubmitPurchaseText(entry.SubmitText);
        }

        private void LoadPurchaseNode(TerminalNode node)
        {
            _purchaseSubmitText = null;
            // Null has one meaning: the shop had no answer node. Treating a visibly blocked node as that would
            // report "No answer" instead of the real short-credit, invalid-answer, or full-storage text.
            var loaded = _terminal != null && node != null ? LoadVanillaBuyNode(node) : null;
            ApplyPurchaseNode(loaded, loaded != null ? NodeAnswer(loaded) : NoAnswerText);
        }

        // Terminal.LoadNewNodeIfAffordable shows a root-set BuyItemFailerMessage and returns before
        // LoadNewNode, so a null result that changed the visible text is still an answer, not a silent shop.
        private TerminalNode LoadVanillaBuyNode(TerminalNode node)
        {
            // Any leftover modifyingText flag is cleared first, so only a change made by this load
            // counts as a visible answer.
            var previous = _terminal.currentNode;
            _terminal.modifyingText = false;
            try
            {
                // The total is item cost times the player-chosen amount, and it is set before the
                // affordability check reads it. A node with zero cost leaves the previous total in
                // place.
                if (node.itemCost != 0)
                    _terminal.totalCostOfItems = node.itemCost * _terminal.playerDefinedAmount;
                _terminal.LoadNewNodeIfAffordable(node);
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning("[Store] Loading the shop node " + node.name + " failed: " + e.Message);
            }
            var result = _terminal.currentNode;
            // Either a rewritten screen or a new current node counts as an answer. Both flags are
            // cleared after reading, so the next load starts clean.
            var visibleTextChanged = _terminal.modifyingText || result != previous;
            _terminal.modifyingText = false;
            return visibleTextChanged ? result : null;
        }

        // Terminal.TextPostProcess fills the node's own template words ([variableAmount] and friends), exactly
        // as LoadNewNode posts the displayed text.
        private string NodeAnswer(TerminalNode node)
        {
            // A node without display text is reported as no answer instead of being
            // post-processed.
            if (string.IsNullOrWhiteSpace(node.displayText))
                return NoAnswerText;
            string text;
            try
            {
                text = _terminal.TextPostProcess(node.displayText, node);
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning("[Store] Shop node text post-processing failed for " +
                    node.name + ": " + e.Message);
                text = node.displayText;
            }
            return TrimVanillaAnswer(text);
        }

        /// <summary>
        /// With no terminal, the stored option words are submitted. If the game's node no longer
        /// holds input, the pending buy is dropped and the store reread. Otherwise the node's own
        /// spelling of confirm or deny is submitted.
        /// </summary>
        private void AnswerPendingPurchase(bool confirm)
        {
            if (_terminal == null)
            {
                SubmitPurchaseText(confirm ? (_purchaseConfirmWord ?? ConfirmWord) : (_purchaseDenyWord ?? DenyWord));
                return;
            }
            var node = _terminal.currentNode;
            if (!TerminalInputDriver.OwnsInput(node))
            {
                _purchaseConfirmPending = false;
                ClearLedgerResult();
                RefreshLedgerStore();
                Render();
            }
            else
                SubmitPurchaseText(OptionWord(node, confirm ? ConfirmWord : DenyWord));
        }

        private void SubmitPurchaseText(string text)
        {
            _purchaseSubmitText = text;
            QueueVanillaSubmit(text, OnPurchaseNode);
        }

        private void OnPurchaseNode(TerminalNode node)
        {
            ApplyPurchaseNode(node, node != null ? ReadVanillaAnswer() : NoAnswerText);
        }

        /// <summary>
        /// A node counts as waiting for yes or no when it is a confirmation node or has overriding
        /// options. Only then are node and text kept for BuyStoreEntry to show again.
        /// </summary>
        private void ApplyPurchaseNode(TerminalNode node, string text)
        {
            var confirmation = node != null && (node.isConfirmationNode ||
                node.overrideOptions && node.terminalOptions != null && node.terminalOptions.Length > 0);
            if (confirmation)
            {
                // This is the only answer where the buy still awaits yes or no.
                _purchaseConfirmNode = node;
                _purchaseConfirmText = text;
            }
            ApplyPurchaseReply(text, confirmation, OptionWord(node, ConfirmWord), OptionWord(node, DenyWord));
        }

        /// <summary>
        /// An empty text becomes the no-answer text, and empty option words fall back to confirm
        /// and deny. A final answer rereads the store, so ownership and stock show at once.
        /// </summary>
        internal void ApplyPurchaseReply(string text, bool isConfirmation, string confirmWord, string denyWord)
        {
            _purchaseText = string.IsNullOrEmpty(text) ? NoAnswerText : text;
            _purchaseConfirmPending = isConfirmation;
            _purchaseConfirmWord = string.IsNullOrEmpty(confirmWord) ? ConfirmWord : confirmWord;
            _purchaseDenyWord = string.IsNullOrEmpty(denyWord) ? DenyWord : denyWord;
            if (!isConfirmation)
                RefreshLedgerStore();
            Render();
        }

        private void RefreshLedgerStore()
        {
            if (!IsLedgerView)
                return;
            DiscoverStore();
            RebuildLedgerRows();
        }

        /// <summary>
        /// When the submitted text's echo is on screen, everything up to and including it is
        /// dropped, so only the game's reply is kept.
        /// </summary>
        private string ReadVanillaAnswer()
        {
            var screen = _terminal != null && _terminal.screenText != null ? _terminal.screenText.text : null;
            if (string.IsNullOrEmpty(screen))
                return NoAnswerText;
            if (!string.IsNullOrEmpty(_purchaseSubmitText))
            {
                var echo = BarPrefix + _purchaseSubmitText;
                var start = screen.IndexOf(echo, StringComparison.Ordinal);
                if (start >= 0)
                    screen = screen.Substring(start + echo.Length);
            }
            return TrimVanillaAnswer(screen);
        }

        /// <summary>
        /// A trailing line holding only the prompt "&gt;" is removed. An empty result becomes the
        /// no-answer text.
        /// </summary>
        private static string TrimVanillaAnswer(string text)
        {
            text = (text ?? string.Empty).Trim();
            var line = text.LastIndexOf('\n');
            if (line >= 0 && text.Substring(line + 1).Trim() == ">")
                text = text.Substring(0, line).TrimEnd();
            return text.Length > 0 ? text : NoAnswerText;
        }

        /// <summary>
        /// Returns the node's own spelling of an option matched without regard to case, or the
        /// given word when the node has no such option.
        /// </summary>
        private static string OptionWord(TerminalNode node, string word)
        {
            var options = node != null ? node.terminalOptions : null;
            if (options != null)
                for (var i = 0; i < options.Length; i++)
                {
                    var keyword = options[i] != null ? options[i].noun : null;
                    if (keyword != null && string.Equals(keyword.word, word, StringComparison.OrdinalIgnoreCase))
                        return keyword.word;
                }
            return word;
        }

        private void OpenStore()
        {
            DiscoverStore();
            RebuildStoreLedger(_storeEntries);
        }

        /// <summary>
        /// The provider and the parsed overrides are made on the first call. Later calls only
        /// refill the entry list.
        /// </summary>
        private void DiscoverStore()
        {
            if (_storeEntries == null) _storeEntries = new List<StoreEntry>();
            if (_terminal == null) return;
            if (_shopData == null)
            {
                _shopData = new ShopDataProvider(_terminal);
                _storeOverrides = ShopDataProvider.ParseOverrides();
            }
            _shopData.Discover(_storeOverrides, _storeEntries);
        }

        /// <summary>
        /// Splits and capitalises a raw name for display. "walkie_talkie" gives "Walkie Talkie",
        /// "ProFlashlight" gives "Pro Flashlight", and "TZP-Inhalant" keeps "TZP", since parts of
        /// up to four capital letters stay as they are. Blank input gives "Unknown".
        /// </summary>
        private static string ToTitleCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Unknown";
            var words = SplitDisplayName(value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return "Unknown";
            return string.Join(" ", words.Select(FormatDisplayWord).ToArray());
        }

        private static string SplitDisplayName(string value)
        {
            var source = TerminalText.SquashWhitespace(value).Trim();
            var result = new StringBuilder(source.Length + 8);
            for (var i = 0; i < source.Length; i++)
            {
                // Underscores turn into spaces, and runs of spaces collapse to one.
                var current = source[i] == '_' ? ' ' : source[i];
                var previous = i > 0 ? source[i - 1] : '\0';
                var next = i + 1 < source.Length ? source[i + 1] : '\0';
                if (current == ' ')
                {
                    if (result.Length > 0 && result[result.Length - 1] != ' ')
                        result.Append(' ');
                    continue;
                }
                if (result.Length > 0 && result[result.Length - 1] != ' ' &&
                    ShouldInsertDisplaySpace(previous, current, next))
                    result.Append(' ');
                result.Append(current);
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// A space goes between a letter and a digit in either order, before a capital after a
        /// small letter, and before the last capital of a capital run that is followed by a small
        /// letter: "Item2" gives "Item 2", and "ABCDef" gives "ABC Def".
        /// </summary>
        private static bool ShouldInsertDisplaySpace(char previous, char current, char next)
        {
            if (previous == '\0' || char.IsWhiteSpace(previous) || char.IsWhiteSpace(current) ||
                previous == '_' || current == '_')
                return false;
            if (char.IsDigit(current) && char.IsLetter(previous))
                return true;
            if (char.IsLetter(current) && char.IsDigit(previous))
                return true;
            return char.IsUpper(current) && char.IsLetter(previous) &&
                   (char.IsLower(previous) || (char.IsUpper(previous) && next != '\0' && char.IsLower(next)));
        }

        /// <summary>
        /// Hyphens and slashes split a word into parts. Each part is cased on its own, and the
        /// separator is kept.
        /// </summary>
        private static string FormatDisplayWord(string word)
        {
            var result = new StringBuilder(word.Length);
            var part = new StringBuilder(word.Length);
            foreach (var symbol in word)
            {
                if (symbol == '-' || symbol == '/')
                {
                    result.Append(FormatDisplayPart(part.ToString()));
                    part.Length = 0;
                    result.Append(symbol);
                }
                else
                {
                    part.Append(symbol);
                }
            }
            result.Append(FormatDisplayPart(part.ToString()));
            return result.ToString();
        }

        /// <summary>
        /// Parts with one to four letters, all capitals, are kept as written. Otherwise the first
        /// letter is made a capital and the rest small letters, and non-letters are copied as they
        /// are.
        /// </summary>
        private static string FormatDisplayPart(string part)
        {
            if (string.IsNullOrEmpty(part))
                return string.Empty;
            var letters = part.Count(char.IsLetter);
            if (letters > 0 && letters <= 4 && part.Where(char.IsLetter).All(char.IsUpper))
                return part;
            var result = new StringBuilder(part.Length);
            var first = true;
            foreach (var symbol in part)
            {
                if (!char.IsLetter(symbol))
                    result.Append(symbol);
                else
                {
                    result.Append(first ? char.ToUpperInvariant(symbol) : char.ToLowerInvariant(symbol));
                    first = false;
                }
            }
            return result.ToString();
        }

        internal static string BuildTabHint()
        {
            return "  " + TerminalPalette.WhiteText(TabKey) + TerminalPalette.ChromeText(TabVerb);
        }

        /// <summary>
        /// Row height in ems: the face line height scaled and divided by point size, or 1 when size
        /// or scale is not positive, plus line and paragraph spacing in hundredths. The fixture
        /// values give 1.09 − 0.08 = 1.01.
        /// </summary>
        internal static float RowPitchEm(float faceLineHeight, float facePointSize, float faceScale, float lineSpacing, float paragraphSpacing)
        {
            return (facePointSize > 0f && faceScale > 0f ? faceLineHeight * faceScale / facePointSize : 1f)
                   + (lineSpacing + paragraphSpacing) / 100f;
        }

        // The em height of the text's own face, ascender to descender.
        internal static float FaceExtentEm(float ascentLine, float descentLine, float facePointSize, float faceScale)
        {
            // A zero or negative size or scale falls back to 1 em. The negated tests also send NaN
            // to that fallback.
            if (!(facePointSize > 0f) || !(faceScale > 0f))
                return 1f;
            return (ascentLine - descentLine) * faceScale / facePointSize;
        }

        internal static string BoxBottomDropTag(float rowPitchEm)
        {
            // Lowers text by two row pitches: a pitch of 1.01 gives "<voffset=-2.02em>".
            return "<voffset=-" + (2f * rowPitchEm).ToString("0.###", CultureInfo.InvariantCulture) + "em>";
        }

        internal static string BuildHomePromptBlock(string barText, float rowPitchEm, int gapRows)
        {
            // The box is wide enough for both the tab hint and the typing hints, so it keeps its
            // size between the idle and typed forms.
            var hintWidth = TabKey.Length + TabVerb.Length;
            var width = Math.Max(hintWidth, KeyHintsWidth(TypingKeyHints()));
            var typing = barText != null;
            var block = new StringBuilder("  ");
            AppendKeyHints(block, typing ? TypingKeyHints() : HomeKeyHints(), KeyHintGap);
            block.Append(Environment.NewLine);
            for (var i = 0; i < gapRows; i++)
                block.Append(Environment.NewLine);
            block.Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxTop(width + 2)));
            // The typed form draws the top edge and, at position 0 on the same line, the bottom
            // edge dropped two rows. A middle row of side bars follows, and "    > text" is
            // written over it from position 0, so the bar sits inside the box.
            if (typing)
            {
                block.Append("<pos=0>").Append("  ").Append(BoxBottomDropTag(rowPitchEm));
                block.Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxBottom(width + 2))).Append("</voffset>");
                block.Append("<line-height=100%>").Append(Environment.NewLine);
                block.Append("</line-height>").Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical));
                block.Append(' ').Append(' ', width).Append(' ');
                block.Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical));
                block.Append("<pos=0>").Append("    ").Append(BarPrefix).Append(barText);
                return block.ToString();
            }
            // The idle form draws three plain rows: top edge, the tab hint padded between side
            // bars, and bottom edge.
            block.Append(Environment.NewLine);
            block.Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical)).Append(' ');
            block.Append(TerminalPalette.WhiteText(TabKey)).Append(TerminalPalette.ChromeText(TabVerb))
                .Append(' ', width - hintWidth);
            block.Append(' ');
            block.Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical));
            block.Append(Environment.NewLine);
            block.Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxBottom(width + 2)));
            return block.ToString();
        }

        /// <summary>
        /// Store, refits and late-game upgrades are reread before each open, so the ledger starts
        /// from current state.
        /// </summary>
        private void OpenShipUpgrades()
        {
            DiscoverStore();
            ReadRefits();
            ReadLateGameUpgrades();
            RebuildUpgradeLedger(_storeEntries, _refits, _mitezoUpgrades);
        }

        private void SubscribeRefitResults()
        {
            ShipCommandController.RefitPurchaseResultReceived += OnRefitPurchaseResult;
        }

        private void UnsubscribeRefitResults()
        {
            ShipCommandController.RefitPurchaseResultReceived -= OnRefitPurchaseResult;
        }

        private void ReadRefits()
        {
            if (_refits == null)
                _refits = new List<ShipUpgradeRow>();
            // Without a terminal the refit list keeps its old contents.
            if (_terminal != null)
                ShipUpgradeAdapter.ReadRefits(_refits);
        }

        // The one source of level prices. The host then re-reads its own quote for authority (RequestRefit),
        // so this only has to show the same number, never be the number that is charged.
        private static Func<int, int?> RefitLevelPrice(ShipUpgradeId id)
        {
            // A level with no quote maps to null, which the level rows show in their own way.
            return level =>
            {
                int price;
                return ShipUpgradeAdapter.TryGetLevelPrice(id, level, out price) ? (int?)price : (int?)null;
            };
        }

        private void ReadLateGameUpgrades()
        {
            if (_mitezoUpgrades == null)
                _mitezoUpgrades = new List<MitezoUpgradeRow>();
            // Without a terminal the old list is kept. With one it is cleared first, so a failed
            // bind or read leaves the section empty instead of stale.
            if (_terminal == null)
                return;
            _mitezoUpgrades.Clear();
            var source = BindLateGameUpgrades();
            if (source == null)
                return;
            string failure;
            source.Read(_mitezoUpgrades, out failure);
            // Which mod failed, and why. Plain text, throttled by key.
            if (failure != null && LogGate.Once("ShipSystems.Mitezo.read", LogScope.Process))
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Lategame Upgrades " + MitezoVersionText() +
                    " is loaded but reading its upgrades failed (" + failure + "); LATEGAME UPGRADES is " +
                    "missing from the Upgrades page until a read succeeds; update ShipSystems 1.0.2 and " +
                    "Lategame Upgrades together.");
        }

        // Bound once; there is no silent fallback to a second implementation.
        private MitezoUpgradeSource BindLateGameUpgrades()
        {
            // Binding is tried once per session, and a missing plugin stops it before any type
            // lookup.
            if (_mitezoBindAttempted)
                return _mitezoSource;
            _mitezoBindAttempted = true;
            if (!Chainloader.PluginInfos.ContainsKey("com.malco.lethalcompany.moreshipupgrades"))
                return null;
            string failure;
            _mitezoSource = MitezoUpgradeSource.TryBind(AccessTools.TypeByName, out failure);
            if (_mitezoSource == null && !_mitezoBindFailureWarned)
            {
                _mitezoBindFailureWarned = true;
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Lategame Upgrades " + MitezoVersionText() +
                    " is loaded but its upgrade API could not be read (" + failure + "); LATEGAME UPGRADES " +
                    "is not listed; update ShipSystems 1.0.2 and Lategame Upgrades together.");
            }
            return _mitezoSource;
        }

        private static string MitezoVersionText()
        {
            System.Version version;
            string failure;
            return PluginPresence.TryGetVersion("com.malco.lethalcompany.moreshipupgrades", out failure, out version)
                ? version.ToString() : "(version unknown)";
        }

        /// <summary>
        /// Opening one refit's levels closes any other. The cursor lands on the first requestable
        /// level row, or on the first level row when none is requestable. Toggling an open refit
        /// folds it instead.
        /// </summary>
        private void ToggleRefitLevels(ShipUpgradeId id)
        {
            if (_expandedRefit == id)
            {
                CollapseRefitDetail();
                return;
            }
            ClearLedgerResult();
            _expandedRefit = id;
            RebuildLedgerRows();
            var landing = -1;
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i].Payload as LedgerRow;
                if (row == null || row.Refit == null || row.Refit.Id != id || row.Level == null)
                    continue;
                if (landing < 0)
                    landing = i;
                if (row.Level.Value.Requestable)
                {
                    landing = i;
                    break;
                }
            }
            if (landing >= 0)
                _selected = landing;
            EnsureSelectionVisible();
        }

        /// <summary>
        /// Returns false when no refit was open, which tells Back to go Home. Otherwise the cursor
        /// goes back to that refit's own row.
        /// </summary>
        private bool CollapseRefitDetail()
        {
            if (_expandedRefit == null)
                return false;
            var id = _expandedRefit.Value;
            _expandedRefit = null;
            ClearLedgerResult();
            RebuildLedgerRows();
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i].Payload as LedgerRow;
                if (row != null && row.Refit != null && row.Refit.Id == id && row.Level == null)
                {
                    _selected = i;
                    break;
                }
            }
            EnsureSelectionVisible();
            return true;
        }

        private void PurchaseRefit(ShipUpgradeId id, int level)
        {
            if (_terminal == null)
                return;
            // The purchase result text is shown under the refit. The sound plays only when the
            // text reads as a success.
            var result = ShipUpgradeAdapter.Purchase(_terminal, id, level);
            if (IsPositiveShipUpgradePurchaseResult(result))
                PlayShipUpgradePurchaseSound();
            // The Ship section is forced open, so the row holding the result is visible after the
            // rebuild.
            _expandedLedgerSections[(int)LedgerSection.Ship] = true;
            _refitResultId = id;
            _refitResultLevel = level;
            _refitResultText = result;
            ReadRefits();
            RebuildLedgerRows();
        }

        // The host's verdict on a sent request, pushed by the receiver (ShipCommandController).
        private void OnRefitPurchaseResult(ShipUpgradeId id, int level, string text)
        {
            // Runs from the controller's event, so a session that has ended ignores it. The text
            // replaces the shown result only for the same refit and level, and the page is redrawn
            // only while upgrades are on screen.
            if (!IsActive) return;
            if (_refitResultId == id && _refitResultLevel == level)
                _refitResultText = text;
            if (_view != View.ShipUpgrades) return;
            try
            {
                ReadRefits();
                RebuildLedgerRows();
                Render();
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Showing the host's refit verdict failed: " + e.Message);
            }
        }

        private void PlayShipUpgradePurchaseSound()
        {
            try
            {
                var clip = BuildShipUpgradePurchaseClip();
                var source = _terminal != null ? _terminal.terminalAudio : null;
                // The terminal's own audio source is preferred, and the HUD's UI source is the
                // fallback. Any failure is logged and does not reach the caller.
                if (source == null && HUDManager.Instance != null)
                    source = HUDManager.Instance.UIAudio;
                source?.PlayOneShot(clip, 0.85f);
            }
            catch (Exception e)
            {
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Purchase sound failed: " + e.Message);
            }
        }

        private static AudioClip BuildShipUpgradePurchaseClip()
        {
            if (_shipUpgradePurchaseClip != null)
                return _shipUpgradePurchaseClip;
            // Builds a 0.34 s mono clip at 44100 Hz (about 14994 samples): 660 Hz for the first
            // 0.16 s, then 880 Hz with its phase restarted, each with a second harmonic at 0.28.
            // An 18 ms fade-in and an 80 ms fade-out shape it, and the whole is scaled by 0.32.
            var sampleRate = 44100;
            var duration = 0.34f;
            var sampleCount = Mathf.CeilToInt(sampleRate * duration);
            var samples = new float[sampleCount];
            for (var i = 0; i < sampleCount; i++)
            {
                var time = i / (float)sampleRate;
                var phaseTime = time < 0.16f ? time : time - 0.16f;
                var frequency = time < 0.16f ? 660f : 880f;
                var attack = Mathf.Clamp01(time / 0.018f);
                var release = Mathf.Clamp01((duration - time) / 0.08f);
                var envelope = attack * release;
                var waveform = Mathf.Sin(Mathf.PI * 2f * frequency * phaseTime) +
                    (0.28f * Mathf.Sin(Mathf.PI * 2f * frequency * 2f * phaseTime));
                samples[i] = waveform * envelope * 0.32f;
            }
            _shipUpgradePurchaseClip = AudioClip.Create("MITEZOShipUpgradePurchase", sampleCount, 1, sampleRate, false);
            _shipUpgradePurchaseClip.SetData(samples, 0);
            return _shipUpgradePurchaseClip;
        }

        /// <summary>
        /// Counts a result as success when it contains "installed", "purchased" or "request sent",
        /// checked without regard to case.
        /// </summary>
        private static bool IsPositiveShipUpgradePurchaseResult(string result)
        {
            if (string.IsNullOrWhiteSpace(result))
                return false;
            var text = result.ToLowerInvariant();
            return text.Contains("installed") || text.Contains("purchased") || text.Contains("request sent");
        }

        internal int ScreenRows
        {
            get { return _screenRows > 0 ? _screenRows : FixtureScreenRows; }
        }

        /// <summary>
        /// Rows for page content above the prompt gap and tab hint: 31 − 1 − 1 = 29 on the fixture
        /// screen.
        /// </summary>
        internal int PageRowBudget
        {
            get { return ScreenRows - PromptGapRows - TabHintRows; }
        }

        /// <summary>
        /// Home gives up three rows for its prompt box instead of the tab hint: 31 − 1 − 3 = 27.
        /// </summary>
        private int HomeRowBudget
        {
            get { return ScreenRows - PromptGapRows - HomeBoxRows; }
        }

        internal float ScreenRowPitchEm
        {
            get { return _rowPitchEm > 0f ? _rowPitchEm : FixtureRowPitchEm; }
        }

        internal float TypedBoxMargin(string typedBar, float fontSize)
        {
            // Only typing on Home adds a bottom margin of one row pitch times font size, to make
            // room for the box edge that BuildHomePromptBlock drops below the bar.
            return typedBar != null && _view == View.Home ? ScreenRowPitchEm * fontSize : 0f;
        }

        // Rows the list can use this render: the configured maximum, never more than the
        // visible screen, and at least one.
        private int ListVisibleRows
        {
            get
            {
                // On Home with 31 rows the budget is 27 − 5 = 22 less any note rows. Ten rows fit
                // and all ten show. Twenty rows are more than the configured 14, so 14 show,
                // leaving two rows of the budget for the scroll lines.
                var available = _rows != null ? _rows.Count : 0;
                var configured = Math.Max(1, ShipSystemsBootstrap.TerminalVisibleRows?.Value ?? 14);
                var note = _responseNote != null ? _responseNote.Count : 0;
                var page = _view != View.Home ? OtherListFixedRows : HomeListFixedRows;
                var budget = (_view != View.Home ? PageRowBudget : HomeRowBudget) - page - note;
                if (available <= configured && available <= budget)
                    return Math.Max(1, available);
                return Math.Max(1, Math.Min(configured, budget - 2));
            }
        }

        private void ApplyViewTextStyle()
        {
            if (_terminal == null || _terminal.screenText == null)
                return;
            var textComponent = _terminal.screenText.textComponent;
            if (textComponent == null)
                return;
            // The sprite is installed only on the first styled render after a capture, since a
            // restore clears the flag and the next render installs it again.
            var installForThisScreen = !_terminalTextStyleCaptured;
            CaptureTerminalTextStyle(textComponent);
            if (installForThisScreen)
                FuelTerminalSprite.Install(_terminal);
            if (_typography == null)
                _typography = new TerminalTypography();
            float size;
            float lineSpacing;
            // Font size and line spacing change only when the typography reports new values;
            // RestoreTerminalTextStyle undoes them through TryRestore.
            if (_typography.TryApply(textComponent.fontSize, textComponent.lineSpacing, out size, out lineSpacing))
            {
                textComponent.fontSize = size;
                textComponent.lineSpacing = lineSpacing;
            }
            textComponent.richText = true;
            TerminalGlyphs.Probe(textComponent);
            MeasureScreen(textComponent);
            if (_view == View.Moons)
                ApplyMoonMenuTextStyle();
        }

        // An unchanged count leaves the cached frame untouched, so every answer keeps its place.
        private void MeasureScreen(TMP_Text textComponent)
        {
            // Without a font the pitch comes from spacing alone and the row count stays 0, so the
            // fixture count is used.
            var font = textComponent.font;
            var rows = 0;
            if (font == null)
                _rowPitchEm = RowPitchEm(0f, 0f, 0f, textComponent.lineSpacing, textComponent.paragraphSpacing);
            else
            {
                var face = font.faceInfo;
                _rowPitchEm = RowPitchEm(face.lineHeight, face.pointSize, face.scale,
                    textComponent.lineSpacing, textComponent.paragraphSpacing);
                var window = ScreenWindow();
                if (window != null)
                    rows = ScreenRowsFor(window.rect.height, ScreenFieldInsets(), _originalTerminalMargin.y,
                        _originalTerminalMargin.w, textComponent.fontSize, _rowPitchEm,
                        FaceExtentEm(face.ascentLine, face.descentLine, face.pointSize, face.scale));
            }
            rows = Mathf.Max(0, rows);
            // A new count drops the cached frame, so PinPrompt works out the layout again for the
            // new height.
            if (rows == _screenRows)
                return;
            _screenRows = rows;
            _frameBody = null;
        }

        private RectTransform ScreenWindow()
        {
            if (!_screenScrollResolved)
            {
                _screenScroll = _terminal.screenText.GetComponentInParent<ScrollRect>();
                _screenScrollResolved = true;
            }
            if (_screenScroll == null)
                return null;
            // The ScrollRect's viewport is used as the window, or its own rect when there is no
            // viewport.
            return _screenScroll.viewport != null ? _screenScroll.viewport
                : _screenScroll.transform as RectTransform;
        }

        private float ScreenFieldInsets()
        {
            // Height taken by the input field around its text viewport, counted against the window
            // in ScreenRowsFor.
            var field = _terminal.screenText;
            var viewport = field.textViewport;
            var fieldTransform = field.transform as RectTransform;
            return viewport == null || fieldTransform == null ? 0f
                : Mathf.Max(0f, fieldTransform.rect.height - viewport.rect.height);
        }

        /// <summary>
        /// The first row needs the face's full height, and each further row one pitch. Window 600,
        /// insets 0, margins 10 and 10, size 20, pitch 1.01 and extent 1.2 give 600 − 20 − 24 −
        /// 0.01 = 555.99, then 555.99 / 20.2 = 27.5, plus 1, so 28 rows. Zero or negative sizes
        /// give 0.
        /// </summary>
        internal static int ScreenRowsFor(float windowHeight, float fieldInsets, float marginTop, float marginBottom,
            float fontSize, float rowPitchEm, float faceExtentEm)
        {
            if (windowHeight <= 0f || fontSize <= 0f || rowPitchEm <= 0f)
                return 0;
            var innerHeight = windowHeight - fieldInsets - marginTop - marginBottom - faceExtentEm * fontSize - 0.01f;
            return (int)Math.Floor(1f + innerHeight / (rowPitchEm * fontSize));
        }

        private void CaptureTerminalTextStyle(TMP_Text textComponent)
        {
            // Captures once until the next restore, so a later render never records the session's
            // own changes as the originals.
            if (_terminalTextStyleCaptured || textComponent == null)
                return;
            _originalTerminalRichText = textComponent.richText;
            _originalTerminalSpriteAsset = textComponent.spriteAsset;
            _originalTerminalMargin = textComponent.margin;
            _terminalTextStyleCaptured = true;
        }

        internal void RestoreTerminalTextStyle()
        {
            if (!_terminalTextStyleCaptured)
                return;
            var field = _terminal != null ? _terminal.screenText : null;
            var textComponent = field != null ? field.textComponent : null;
            if (textComponent == null)
                return;
            float size;
            float lineSpacing;
            // Every captured value is written back and the captured flag cleared, so the next
            // styled render records fresh originals.
            if (_typography != null && _typography.TryRestore(out size, out lineSpacing))
            {
                textComponent.fontSize = size;
                textComponent.lineSpacing = lineSpacing;
            }
            textComponent.richText = _originalTerminalRichText;
            textComponent.spriteAsset = _originalTerminalSpriteAsset;
            textComponent.margin = _originalTerminalMargin;
            _terminalTextStyleCaptured = false;
        }

        /// <summary>
        /// Render rebuilds the page body and note. Redraw keeps the caches and only writes the
        /// screen again, for a changed typed bar.
        /// </summary>
        internal void Render()
        {
            _frameBody = null;
            _noteBlock = null;
            if (_terminal != null)
                WriteScreen();
        }

        internal void Redraw()
        {
            WriteScreen();
        }

        internal void RefreshHeader(TerminalHeaderStatus current)
        {
            if (!IsActive || _terminal == null)
                return;
            // The header is refreshed only in menu mode, or while typing over this session's own
            // screen.
            var inputState = TerminalInputDriver.Machine.State;
            if (inputState != TerminalInputState.Menu && (inputState != TerminalInputState.Typed ||
                TerminalInputDriver.Machine.Backdrop != TerminalTypedBackdrop.SessionManaged))
                return;
            if (!current.Equals(_header))
            {
                _header = current;
                Render();
            }
        }

        /// <summary>
        /// A typed command over the game's page draws the captured backdrop with the bar, in the
        /// game's own style and credits readout. Other states except menu and typed are left alone.
        /// Menu and typed states get the session's style and margin, with the credits readout
        /// hidden.
        /// </summary>
        private void WriteScreen()
        {
            if (!IsActive || _terminal == null || _terminal.screenText == null)
                return;
            var machine = TerminalInputDriver.Machine;
            if (machine.State == TerminalInputState.Typed && machine.Backdrop == TerminalTypedBackdrop.VanillaPage)
            {
                RestoreTerminalTextStyle();
                TerminalCreditsReadout.Restore();
                var bar = machine.BarText;
                ApplyTerminalText((_vanillaBackdrop ?? string.Empty) + bar, bar.Length);
                return;
            }
            if (machine.State != TerminalInputState.Menu && machine.State != TerminalInputState.Typed)
                return;
            ApplyViewTextStyle();
            TerminalCreditsReadout.Hide(_terminal);
            var typedBar = machine.State == TerminalInputState.Typed ? machine.BarText : null;
            ApplyScreenMargin(typedBar);
            ApplyTerminalText(BuildScreenText(typedBar), typedBar != null ? typedBar.Length : 0);
        }

        private void ApplyScreenMargin(string typedBar)
        {
            var terminalText = _terminal.screenText.textComponent;
            // The margin is set from the captured one each time, so the typed-box extra never
            // builds up across renders.
            if (_terminalTextStyleCaptured && terminalText != null)
            {
                var margin = _originalTerminalMargin;
                terminalText.margin = new Vector4(margin.x, margin.y, margin.z,
                    margin.w + TypedBoxMargin(typedBar, terminalText.fontSize));
            }
        }

        /// <summary>
        /// Each cached part is rebuilt only when nulled, and a rebuild also clears _screenHead, so
        /// PinPrompt runs only when the frame or note changed. Pages other than Moons and the
        /// ledgers get an extra blank line after their body.
        /// </summary>
        internal string BuildScreenText(string typedBar)
        {
            if (_frameBody == null)
            {
                CoerceSelection();
                _frameBody = _view != View.Moons && !IsLedgerView ? BuildText() + Environment.NewLine : BuildText();
                _screenHead = null;
            }
            if (_noteBlock == null)
            {
                _noteBlock = BuildNoteBlock();
                _screenHead = null;
            }
            if (_screenHead == null)
                PinPrompt();
            if (typedBar == null)
                return _screenHead + _menuPrompt;
            return _screenHead + (_view == View.Home
                ? BuildHomePromptBlock(typedBar, ScreenRowPitchEm, _homeGapRows)
                : BarPrefix + typedBar);
        }

        // Pushes the frame's top filler up until prompt and footer share their bottom rows, dropping
        // lines from the top if the results are longer than the screen.
        private void PinPrompt()
        {
            // With 31 rows, a tab footer of 1 and a 20-line frame, drop = min(20, 20 + 1 + 1 − 31)
            // is negative and the gap is 31 − 20 − 1 = 10. A 35-line frame drops its top 6 lines
            // and keeps the minimum gap of 1.
            var home = _view == View.Home;
            var footerRows = home ? HomeBoxRows + TabHintRows : TabHintRows;
            var frame = _frameBody + _noteBlock;
            var lines = CountRows(frame);
            var drop = Math.Min(lines, lines + PromptGapRows + footerRows - ScreenRows);
            if (drop > 0)
            {
                var cut = SkipLeadingRows(frame, drop);
                frame = frame.Substring(cut);
                lines -= drop;
            }
            // Home keeps the gap for its prompt box. Other pages add the gap as blank lines after
            // the frame, so the tab hint lands on the last row.
            var gap = Math.Max(PromptGapRows, ScreenRows - lines - footerRows);
            if (home)
            {
                _homeGapRows = gap;
                _menuPrompt = BuildHomePromptBlock(null, ScreenRowPitchEm, gap);
            }
            else
            {
                var pinned = new StringBuilder(frame, frame.Length + gap * Environment.NewLine.Length);
                for (var i = 0; i < gap; i++)
                    pinned.Append(Environment.NewLine);
                frame = pinned.ToString();
                _menuPrompt = BuildTabHint();
            }
            _screenHead = frame;
        }

        /// <summary>
        /// Counts newline characters. A body built with AppendLine therefore counts one row per
        /// appended line.
        /// </summary>
        private static int CountRows(string text)
        {
            var rows = 0;
            for (var i = 0; i < text.Length; i++)
                if (text[i] == '\n')
                    rows++;
            return rows;
        }

        /// <summary>
        /// Returns the index after the given number of newlines, or the text's length when there
        /// are fewer.
        /// </summary>
        private static int SkipLeadingRows(string text, int rows)
        {
            var index = 0;
            for (var skipped = 0; skipped < rows && index < text.Length; skipped++)
            {
                var line = text.IndexOf('\n', index);
                if (line < 0)
                    return text.Length;
                index = line + 1;
            }
            return index;
        }

        /// <summary>
        /// Each note line is indented two spaces and drawn white, one per row.
        /// </summary>
        private string BuildNoteBlock()
        {
            if (_responseNote == null || _responseNote.Count == 0)
                return string.Empty;
            var text = new StringBuilder();
            for (var i = 0; i < _responseNote.Count; i++)
                text.AppendLine(TerminalPalette.WhiteText("  " + _responseNote[i]));
            return text.ToString();
        }

        private void ApplyTerminalText(string text, int textAdded)
        {
            // _rendering is raised during the write and lowered in finally, even if a setter
            // throws. The caret goes to the end, and the field is activated and selected so keys
            // keep reaching it.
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
            // A hidden caret sets width and blink rate to 0, and a shown one gets the captured
            // values back.
            _terminal.screenText.caretWidth = visible ? _vanillaCaretWidth : 0;
            _terminal.screenText.caretBlinkRate = visible ? _vanillaCaretBlinkRate : 0f;
        }

        internal void RestoreVanillaCaret()
        {
            if (_terminal != null && _terminal.screenText != null)
                ShowCaret(true);
        }

        private string BuildText()
        {
            // Every page starts with a blank line and the header. Moons follows with its tabbed
            // table, the ledgers with a blank line and the ledger, and the rest with a blank line
            // and the row list.
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(TerminalText.Header(GetTitle(), _header.Credits, _header.FuelText));
            if (_view == View.Moons)
            {
                AppendMoonMasterDetail(sb);
                return sb.ToString();
            }
            sb.AppendLine();
            switch (_view)
            {
                case View.Store:
                case View.ShipUpgrades:
                    AppendLedger(sb);
                    return sb.ToString();
            }
            AppendRows(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Home shows the configured title as it is. Other pages keep the part before "//" and add
        /// their section name, so "SHIP // MAIN" becomes "SHIP // STORE". A title with nothing
        /// before "//" uses a fixed fallback name.
        /// </summary>
        private string GetTitle()
        {
            var title = ShipSystemsBootstrap.TerminalMenuTitle?.Value ?? "MAIN TERMINAL";
            if (_view == View.Home)
                return title;
            var separator = title.IndexOf("//", StringComparison.Ordinal);
            var company = separator >= 0 ? title.Substring(0, separator).Trim() : string.Empty;
            if (company.Length == 0)
                company = "FORTUNE-93";
            string section;
            switch (_view)
            {
                case View.Moons:
                    section = "MOONS";
                    break;
                case View.Store:
                    section = "STORE";
                    break;
                case View.Other:
                    section = "OTHER";
                    break;
                case View.ShipUpgrades:
                    section = "SHIP UPGRADES";
                    break;
                default:
                    section = "TERMINAL";
                    break;
            }
            return company + " // " + section;
        }

        /// <summary>
        /// The start is clamped into the list. Scroll lines appear only when rows are hidden above
        /// or below, and each shows how many.
        /// </summary>
        private void AppendRows(StringBuilder sb)
        {
            if (_rows == null) return;
            var visible = ListVisibleRows;
            var start = Mathf.Clamp(_top, 0, Mathf.Max(0, _rows.Count - 1));
            var end = Mathf.Min(_rows.Count, start + visible);
            if (start > 0)
                sb.AppendLine(TerminalPalette.ChromeText(" " + TerminalGlyphs.ArrowUp + " " + start + " more"));
            for (var i = start; i < end; i++)
                sb.AppendLine(TerminalText.Row(_rows[i].Text, i == _selected, _rows[i].Enabled, _rows[i].Accent, _rows[i].Greyed, _rows[i].WhiteSelectable));
            if (end < _rows.Count)
                sb.AppendLine(TerminalPalette.ChromeText(" " + TerminalGlyphs.ArrowDown + " " + (_rows.Count - end) + " more"));
        }
    }
}
