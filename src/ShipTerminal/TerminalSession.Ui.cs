/*
 * Builds and drives the session's page bodies: the MOONS page with its constellation rail, route
 * table and detail box, and the STORE and SHIP UPGRADES ledgers with collapsible sections and a
 * detail box. Ledger rows carry LedgerRow payloads built from store entries, refits and Mitezo
 * rows. ENTER either submits text to the terminal through the queued-submit hand-off, arms a
 * confirmation, or buys a refit through ShipUpgradeAdapter; routing takes two ENTER presses on the
 * same route. Lines are padded to fixed visible widths so panels line up, and static helpers build
 * the prompt box, key hints and row geometry the session uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Store;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal sealed partial class TerminalSession
    {
        /// <summary>
        /// The page the session shows; IsLedgerView groups Store and ShipUpgrades.
        /// </summary>
        private enum View
        {
            Home,
            Moons,
            Store,
            ShipUpgrades,
            Other,
        }

        /// <summary>
        /// A ledger row is a space, a 36-column name, a space, an 8-column right-aligned price, a
        /// space, a 12-column status and a space: 60 columns, matching LedgerWidth. LedgerFixedRows
        /// is what LedgerVisibleRows subtracts from the page for everything outside the scrolling
        /// list.
        /// </summary>
        private const int LedgerWidth = 60;
        private const int LedgerNameWidth = 36;
        private const int LedgerPriceWidth = 8;
        private const int LedgerStatusWidth = 12;
        /// <summary>
        /// Body lines of the ledger detail box between the facts line and its last line.
        /// </summary>
        private const int LedgerBodyLines = 4;
        private const int LedgerFixedRows = 18;

        /// <summary>
        /// The rail is 18 columns: two borders around 16 columns of content made of a marker, a
        /// 14-column name and a focus mark. Add a 2-column gap and the 40-column route table for 60
        /// columns in all. A standalone layout widens the table to LedgerWidth.
        /// </summary>
        private const int MoonPanelIndentWidth = 0;
        private const int MoonConstellationPanelWidth = 18;
        private const int MoonRoutePanelWidth = 40;
        private const int MoonPanelGapWidth = 2;
        private const int MoonRailContentWidth = 16;
        private const int MoonRailNameWidth = 14;
        private const int MoonVisibleLayoutWidth = 60;
        private const string MoonRailLockMarker = "x";
        private const int MoonWeatherColumnWidth = 9;
        private const int MoonContractColumnWidth = 11;
        private const int MoonRiskColumnWidth = 4;
        private const int MoonCostColumnWidth = 8;
        private const int MoonFuelColumnWidth = 5;
        private const int MoonRouteMarkerWidth = 1;
        /// <summary>
        /// The route table shows up to MoonRouteUnscrolledRows rows directly; longer lists scroll
        /// through MoonRouteViewportRows rows between two arrow lines.
        /// </summary>
        private const int MoonRouteViewportRows = 7;
        private const int MoonRouteUnscrolledRows = 8;
        private const int MoonRailMaxLines = 10;
        /// <summary>
        /// The detail box is a 60-column rule above and below lines made of a 2-column indent plus
        /// 58 columns of content. MoonDetailFramedLines counts both rules, and the left and right
        /// value cells (20 + 38) fill the 58 content columns.
        /// </summary>
        private const int MoonDetailBoxWidth = 60;
        private const int MoonDetailIndentWidth = 2;
        private const int MoonDetailBoxContentWidth = 58;
        private const int MoonDetailContractLines = 3;
        private const int MoonDetailDescriptionLines = 3;
        private const int MoonDetailStatusLines = 2;
        private const int MoonDetailFramedLines = 14;
        private const int MoonDetailLeftCellWidth = 20;
        private const int MoonDetailRightCellWidth = 38;
        /// <summary>
        /// Three-space gap between segments on a box line and between key hints.
        /// </summary>
        private const string MoonDetailSegmentGap = "   ";

        /// <summary>
        /// Which moon panel the arrows and ENTER act on.
        /// </summary>
        private MoonMenuFocus _moonMenuFocus;
        /// <summary>
        /// Selected group in the rail and selected route in the table; the two top indexes are
        /// their scroll windows.
        /// </summary>
        private int _selectedConstellationIndex;
        private int _selectedMoonIndex;
        private int _moonRouteTop;
        private int _moonRailTop;
        /// <summary>
        /// Layout facts set in RebuildMoonRows. Standalone means a single fallback group drawn
        /// without a rail; the priced and contract flags decide whether the cost and contract
        /// columns exist.
        /// </summary>
        private bool _moonLayoutStandalone;
        private bool _moonRoutesArePriced;
        private bool _moonRoutesHaveContracts;
        /// <summary>
        /// Table rows and whether the table or rail scroll, fixed per rebuild so panel heights do
        /// not change as the selection moves.
        /// </summary>
        private int _moonTableRows;
        private bool _moonTableScrolls;
        private bool _moonRailScrolls;
        private int _moonRailEntryRows;
        /// <summary>
        /// _moonFuelShown is reread at each moon build; _moonSkipLogWritten limits the skipped-data
        /// log to once per session.
        /// </summary>
        private bool _moonFuelShown;
        private bool _moonSkipLogWritten;

        /// <summary>
        /// Fallback answers when the prompt node offers no matching option word.
        /// </summary>
        private const string ConfirmWord = "confirm";
        private const string DenyWord = "deny";
        private const string NoAnswerText = "No answer from the terminal.";
        private const string PendingPromptText = "The terminal is still waiting for an answer to an earlier order.";
        /// <summary>
        /// Store purchase state: the entry last sent, the text submitted for it (ReadVanillaAnswer
        /// looks for its echo), and the answer shown. While the terminal waits for a reply, it also
        /// holds the option words and the node and text of that prompt.
        /// </summary>
        private StoreEntry _purchaseEntry;
        private string _purchaseSubmitText;
        private string _purchaseText;
        private bool _purchaseConfirmPending;
        private string _purchaseConfirmWord;
        private string _purchaseDenyWord;
        private TerminalNode _purchaseConfirmNode;
        private string _purchaseConfirmText;
        /// <summary>
        /// Created on the first DiscoverStore that has a terminal and reused afterwards, together
        /// with the overrides parsed at that time.
        /// </summary>
        private ShopDataProvider _shopData;
        private StoreClassificationOverrides _storeOverrides;

        /// <summary>
        /// Prompt prefix before typed text; ReadVanillaAnswer also uses it to find the echo of a
        /// submit.
        /// </summary>
        internal const string BarPrefix = "> ";
        private const string TabKey = "[TAB]";
        private const string TabVerb = " type a command";

        /// <summary>
        /// Generated once and shared by all sessions.
        /// </summary>
        private static AudioClip _shipUpgradePurchaseClip;
        /// <summary>
        /// Static, so the bind-failure warning appears once per process even when sessions are
        /// recreated.
        /// </summary>
        private static bool _mitezoBindFailureWarned;
        private MitezoUpgradeSource _mitezoSource;
        private bool _mitezoBindAttempted;
        /// <summary>
        /// _expandedRefit has its level rows shown. _confirmRefitId, with level and price, is the
        /// refit waiting for a confirming ENTER. The _refitResult fields tie the last purchase text
        /// to one refit and level for the detail box.
        /// </summary>
        private ShipUpgradeId? _expandedRefit;
        private ShipUpgradeId? _confirmRefitId;
        private int _confirmRefitLevel;
        private int _confirmRefitPrice;
        private ShipUpgradeId? _refitResultId;
        private int _refitResultLevel;
        private string _refitResultText;

        private enum LedgerSection
        {
            Systems,
            Ship,
            Furniture,
            LateGame,
            Items,
            Vehicles,
        }

        private enum MoonMenuFocus
        {
            Constellations = 0,
            Moons = 1,
        }

        /// <summary>
        /// Raw lines already contain their colour markup and pass through ColorMoonPanelLine
        /// unchanged; the other tones are coloured by ToneColor.
        /// </summary>
        private enum MoonPanelLineTone
        {
            Normal = 0,
            Header = 1,
            Selected = 2,
            Disabled = 3,
            Warning = 4,
            Raw = 5,
        }

        /// <summary>
        /// One printed panel line; a null text becomes empty.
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
        /// Expanded flag per LedgerSection, indexed by the enum value. OpenLedger sizes it to the
        /// six sections and expands all of them.
        /// </summary>
        private bool[] _expandedLedgerSections;

        /// <summary>
        /// Payload of one ledger MenuRow. Headers set IsSection, Name and Count. Offers set one
        /// source among Entry, Refit and Mitezo, and a refit's level row also sets Level. Price and
        /// Status are filled by AddLedgerOffer.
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
        /// The two views that share the ledger layout, selection and confirmation logic.
        /// </summary>
        private bool IsLedgerView
        {
            get { return _view == View.Store || _view == View.ShipUpgrades; }
        }

        /// <summary>
        /// The smallest of 30 - LedgerFixedRows, the configured row count, and the page budget
        /// minus the fixed rows, but at least 1. With 31 screen rows the budget gives 29 - 18 = 11,
        /// below both 12 and the default 14, so 11 rows show.
        /// </summary>
        private int LedgerVisibleRows
        {
            get
            {
                const int maxScreenRows = 30;
                return Math.Max(1, Math.Min(maxScreenRows - LedgerFixedRows,
                    Math.Min(ShipSystemsBootstrap.TerminalVisibleRows != null ? ShipSystemsBootstrap.TerminalVisibleRows.Value : 14,
                        PageRowBudget - LedgerFixedRows)));
            }
        }

        /// <summary>
        /// Null when the selection is out of range or the row carries no LedgerRow, as with the
        /// empty-list placeholder.
        /// </summary>
        private LedgerRow SelectedLedgerRow
        {
            get
            {
                return _rows == null || _selected < 0 || _selected >= _rows.Count
                    ? null
                    : _rows[_selected].Payload as LedgerRow;
            }
        }

        /// <summary>
        /// Copies the three sources, then opens the upgrade ledger fresh, which resets selection
        /// and expands every section.
        /// </summary>
        internal void RebuildUpgradeLedger(IReadOnlyList<StoreEntry> entries, IReadOnlyList<ShipUpgradeRow> refits, IReadOnlyList<MitezoUpgradeRow> mitezo)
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
        /// When the caller passes the session's own list, as OpenStore does with _storeEntries, the
        /// copy is skipped, because clearing the destination would also empty the source. A null
        /// source leaves an empty list.
        /// </summary>
        private static void CopyLedgerSource<T>(ref List<T> destination, IReadOnlyList<T> source)
        {
            if (ReferenceEquals(destination, source) && destination != null)
            {
                return;
            }
            if (destination == null)
            {
                destination = new List<T>();
            }
            else
            {
                destination.Clear();
            }
            if (source != null)
            {
                for (int i = 0; i < source.Count; i++)
                {
                    destination.Add(source[i]);
                }
            }
        }

        /// <summary>
        /// Resets selection, scroll, expanded refit, pending confirmations and the last result, and
        /// expands every section. After rebuilding the rows it selects the first offer rather than
        /// a section header, then renders.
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
            if (_expandedLedgerSections == null || _expandedLedgerSections.Length != 6)
            {
                _expandedLedgerSections = new bool[6];
            }
            for (int i = 0; i < _expandedLedgerSections.Length; i++)
            {
                _expandedLedgerSections[i] = true;
            }
            if (_rows == null)
            {
                _rows = new List<MenuRow>();
            }
            else
            {
                _rows.Clear();
            }
            RebuildLedgerRows();
            for (int i = 0; i < _rows.Count; i++)
            {
                LedgerRow row = _rows[i].Payload as LedgerRow;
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
        /// The selected LedgerRow is remembered before clearing, so the same offer or header can be
        /// found among the new rows with SameLedgerRow; when it is gone, CoerceSelection clamps the
        /// old index. Upgrade views list Systems, Ship refits (with level rows under the expanded
        /// refit), Furniture and LateGame; the store lists Items and Vehicles.
        /// </summary>
        private void RebuildLedgerRows()
        {
            LedgerRow selected = SelectedLedgerRow;
            _rows.Clear();
            if (_view == View.ShipUpgrades)
            {
                AddStoreLedgerSection(LedgerSection.Systems, StoreEntryKind.Upgrade);
                if (_refits != null && AddLedgerSection(LedgerSection.Ship, _refits.Count))
                {
                    for (int i = 0; i < _refits.Count; i++)
                    {
                        ShipUpgradeRow refit = _refits[i];
                        AddLedgerOffer(new LedgerRow
                        {
                            Section = LedgerSection.Ship,
                            Name = refit.Title,
                            Refit = refit,
                        });
                        if (_expandedRefit == refit.Id)
                        {
                            AddRefitLevelRows(refit);
                        }
                    }
                }
                AddStoreLedgerSection(LedgerSection.Furniture, StoreEntryKind.Furniture);
                if (_mitezoUpgrades != null && AddLedgerSection(LedgerSection.LateGame, _mitezoUpgrades.Count))
                {
                    for (int i = 0; i < _mitezoUpgrades.Count; i++)
                    {
                        MitezoUpgradeRow mitezo = _mitezoUpgrades[i];
                        AddLedgerOffer(new LedgerRow
                        {
                            Section = LedgerSection.LateGame,
                            Name = mitezo.Name,
                            Mitezo = mitezo,
                        });
                    }
                }
            }
            else
            {
                AddStoreLedgerSection(LedgerSection.Items, StoreEntryKind.Item);
                AddStoreLedgerSection(LedgerSection.Vehicles, StoreEntryKind.Vehicle);
            }
            if (_rows.Count == 0)
            {
                // A disabled placeholder keeps the list from being empty; it carries no LedgerRow.
                _rows.Add(new MenuRow(_view == View.Store ? "NO ITEMS AVAILABLE" : "NO UPGRADES AVAILABLE", null, false, false, false, false, null));
            }
            if (selected != null)
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    LedgerRow row = _rows[i].Payload as LedgerRow;
                    if (row != null && SameLedgerRow(selected, row))
                    {
                        _selected = i;
                        break;
                    }
                }
            }
            CoerceSelection();
        }

        /// <summary>
        /// Matches rows across rebuilds, since the LedgerRow objects are new each time. Headers
        /// match by section, store entries by kind and submit text, and refits by id and level. Two
        /// null levels compare equal, so a refit's main row matches only its main row. Mitezo rows
        /// match by name.
        /// </summary>
        private static bool SameLedgerRow(LedgerRow left, LedgerRow right)
        {
            if (left.Section != right.Section || left.IsSection != right.IsSection)
            {
                return false;
            }
            if (left.IsSection)
            {
                return true;
            }
            if (left.Entry != null && right.Entry != null)
            {
                return left.Entry.Kind == right.Entry.Kind && left.Entry.SubmitText == right.Entry.SubmitText;
            }
            if (left.Refit != null && right.Refit != null)
            {
                return left.Refit.Id == right.Refit.Id && left.Level?.Level == right.Level?.Level;
            }
            return left.Mitezo != null && right.Mitezo != null && left.Mitezo.Value.Name == right.Mitezo.Value.Name;
        }

        /// <summary>
        /// Adds nothing for an empty section. Otherwise it adds an enabled header padded to 58
        /// columns between two spaces, so it spans the 60-column ledger, reading like '[-] SHIP
        /// (3)' when expanded or '[+] SHIP (3)' when collapsed. It returns whether the offers
        /// should follow.
        /// </summary>
        private bool AddLedgerSection(LedgerSection section, int count)
        {
            if (count == 0)
            {
                return false;
            }
            bool expanded = _expandedLedgerSections[(int)section];
            string label = LedgerSectionName(section);
            LedgerRow payload = new LedgerRow { Section = section, IsSection = true, Count = count, Name = label };
            _rows.Add(new MenuRow(" " + TerminalText.Trim((expanded ? "[-] " : "[+] ") + label + " (" + count + ")", MoonDetailBoxContentWidth).PadRight(MoonDetailBoxContentWidth) + " ", null, true, false, false, false, payload));
            return expanded;
        }

        /// <summary>
        /// Counts first, so the header shows the number of matching entries and is skipped when
        /// there are none.
        /// </summary>
        private void AddStoreLedgerSection(LedgerSection section, StoreEntryKind kind)
        {
            int count = 0;
            for (int i = 0; i < _storeEntries.Count; i++)
            {
                if (_storeEntries[i].Kind == kind)
                {
                    count++;
                }
            }
            if (!AddLedgerSection(section, count))
            {
                return;
            }
            for (int i = 0; i < _storeEntries.Count; i++)
            {
                StoreEntry entry = _storeEntries[i];
                if (entry.Kind == kind)
                {
                    // Store names are title-cased for display; the submit text in Entry stays as
                    // given.
                    AddLedgerOffer(new LedgerRow { Section = section, Name = ToTitleCase(entry.Name), Entry = entry });
                }
            }
        }

        /// <summary>
        /// Adds one level row for each sub row RefitLevelRows.SubRows writes into the reused
        /// _refitSubRows list. Without a terminal every level is priced at the refit's cost; with
        /// one, ShipUpgradeAdapter gives a per-level price, or null when it has none. A refit
        /// missing from ShipUpgradeCatalog gets no level rows.
        /// </summary>
        private void AddRefitLevelRows(ShipUpgradeRow refit)
        {
            ShipUpgradeDefinition definition;
            if (!ShipUpgradeCatalog.TryGet(refit.Id, out definition))
            {
                return;
            }
            if (_refitSubRows == null)
            {
                _refitSubRows = new List<RefitSubRow>();
            }
            Func<int, int?> priceFor = _terminal == null
                ? (Func<int, int?>)(level => refit.Cost)
                : RefitLevelPrice(refit.Id);
            RefitLevelRows.SubRows(definition, refit.Level, refit.Available, priceFor, _refitSubRows);
            for (int i = 0; i < _refitSubRows.Count; i++)
            {
                RefitSubRow sub = _refitSubRows[i];
                AddLedgerOffer(new LedgerRow { Section = LedgerSection.Ship, Name = sub.Label, Refit = refit, Level = sub });
            }
        }

        /// <summary>
        /// Status is computed before price, because LedgerPrice hides the price of OWNED rows.
        /// Level rows are indented four spaces and others two, and the name is trimmed so indent
        /// and name fit the 36-column name column.
        /// </summary>
        private void AddLedgerOffer(LedgerRow row)
        {
            row.Status = LedgerStatus(row.Entry, row.Refit, row.Mitezo, row.Level);
            row.Price = LedgerPrice(row);
            string indent = row.Level != null ? "    " : "  ";
            string name = indent + TerminalText.Trim(row.Name ?? string.Empty, LedgerNameWidth - indent.Length);
            _rows.Add(new MenuRow(LedgerColumns(name, row.Price, row.Status), null, true, false, false, false, row));
        }

        /// <summary>
        /// An empty status means buyable. Level rows are OWNED when current and LOCKED when not
        /// requestable. Owned or stored upgrades and furniture are OWNED, and other entries are
        /// SOLD OUT when out of stock. Single-level or selectable refits are OWNED from level 1.
        /// Levelled refits show 'LVL 2/3' once bought, 'LVL 3/3' at the top even when unavailable,
        /// and LOCKED when unavailable below it. Mitezo rows follow the same pattern from their own
        /// fields.
        /// </summary>
        internal static string LedgerStatus(StoreEntry entry, ShipUpgradeRow refit, MitezoUpgradeRow? mitezo, RefitSubRow? level)
        {
            if (level != null)
            {
                if (level.Value.IsCurrent)
                {
                    return "OWNED";
                }
                return level.Value.Requestable ? string.Empty : "LOCKED";
            }
            if (entry != null)
            {
                if ((entry.Kind == StoreEntryKind.Upgrade || entry.Kind == StoreEntryKind.Furniture) && (entry.Owned || entry.InStorage))
                {
                    return "OWNED";
                }
                return entry.InStock ? string.Empty : "SOLD OUT";
            }
            if (refit != null)
            {
                ShipUpgradeDefinition definition;
                if (!ShipUpgradeCatalog.TryGet(refit.Id, out definition))
                {
                    return "LOCKED";
                }
                if (definition.MaxLevel == 1 || definition.SelectableLevels)
                {
                    return refit.Level >= 1 ? "OWNED" : (refit.Available ? string.Empty : "LOCKED");
                }
                if (refit.Level >= definition.MaxLevel)
                {
                    return "LVL " + definition.MaxLevel + "/" + definition.MaxLevel;
                }
                return !refit.Available ? "LOCKED" : (refit.Level < 1 ? string.Empty : "LVL " + refit.Level + "/" + definition.MaxLevel);
            }
            if (mitezo != null)
            {
                MitezoUpgradeRow row = mitezo.Value;
                if (row.MaxLevel == 1)
                {
                    return row.Level > 0 ? "OWNED" : string.Empty;
                }
                if (row.Maxed)
                {
                    return "LVL " + row.MaxLevel + "/" + row.MaxLevel;
                }
                return row.Level < 1 ? string.Empty : "LVL " + row.Level + "/" + row.MaxLevel;
            }
            return string.Empty;
        }

        /// <summary>
        /// Level rows use their own price text. Otherwise OWNED rows, non-selectable refits at
        /// their top level, and maxed Mitezo rows show no price; everything else is formatted by
        /// FormatLedgerPrice.
        /// </summary>
        private static string LedgerPrice(LedgerRow row)
        {
            if (row.Level != null)
            {
                return row.Level.Value.PriceText;
            }
            if (row.Status == "OWNED")
            {
                return string.Empty;
            }
            if (row.Entry != null)
            {
                return FormatLedgerPrice(row.Entry.Price);
            }
            if (row.Refit != null)
            {
                ShipUpgradeDefinition definition;
                if (ShipUpgradeCatalog.TryGet(row.Refit.Id, out definition)
                    && !definition.SelectableLevels && row.Refit.Level >= definition.MaxLevel)
                {
                    return string.Empty;
                }
                return FormatLedgerPrice(row.Refit.Cost);
            }
            return row.Mitezo != null && !row.Mitezo.Value.Maxed ? FormatLedgerPrice(row.Mitezo.Value.NextPrice) : string.Empty;
        }

        /// <summary>
        /// Zero shows FREE; any other value shows a dollar sign and the number, such as $60.
        /// </summary>
        private static string FormatLedgerPrice(int price)
        {
            return price == 0 ? "FREE" : "$" + price;
        }

        /// <summary>
        /// Trims each value to its column, so the row is exactly 60 columns, with price
        /// right-aligned and name and status left-aligned.
        /// </summary>
        private static string LedgerColumns(string name, string price, string status)
        {
            return " " + TerminalText.Trim(name, LedgerNameWidth).PadRight(LedgerNameWidth)
                + " " + TerminalText.Trim(price, LedgerPriceWidth).PadLeft(LedgerPriceWidth)
                + " " + TerminalText.Trim(status, LedgerStatusWidth).PadRight(LedgerStatusWidth) + " ";
        }

        /// <summary>
        /// Draws the column header, a blank, an up-arrow line, exactly LedgerVisibleRows list lines
        /// (blank-padded when the list is shorter), a down-arrow line, a blank, the detail box and
        /// the key hints. The page therefore keeps one height whatever the list length.
        /// </summary>
        private void AppendLedger(StringBuilder sb)
        {
            sb.AppendLine(TerminalPalette.ChromeText(LedgerColumns("NAME", "PRICE", "STATUS")));
            sb.AppendLine();
            int visibleRows = LedgerVisibleRows;
            // _top is refreshed here as well, so a list rebuilt since the last move is still drawn
            // around the selection.
            _top = MoonListWindow.Follow(_top, _selected, _rows.Count, visibleRows);
            AppendLedgerScroll(sb, TerminalGlyphs.ArrowUp, _top);
            int last = Math.Min(_rows.Count, _top + visibleRows);
            for (int row = _top; row < _top + visibleRows; row++)
            {
                if (row >= last)
                {
                    sb.AppendLine(new string(' ', LedgerWidth));
                    continue;
                }
                MenuRow entry = _rows[row];
                string line = PadPanelText(entry.Text, LedgerWidth);
                LedgerRow ledger = entry.Payload as LedgerRow;
                // Colour follows state: the enabled selection gets the highlight, headers and the
                // placeholder are chrome, SOLD OUT and LOCKED are grey, OWNED and fully levelled
                // rows without a price are dim, and buyable rows are white. A row such as 'LVL
                // 1/3' that still has a price stays white.
                if (row == _selected && entry.Enabled)
                {
                    sb.AppendLine(BuildSelectedMoonRow(line).Text);
                }
                else if (ledger == null || ledger.IsSection)
                {
                    sb.AppendLine(TerminalPalette.ChromeText(line));
                }
                else if (ledger.Status == "SOLD OUT" || ledger.Status == "LOCKED")
                {
                    sb.AppendLine(TerminalPalette.GreyText(line));
                }
                else if (ledger.Status == "OWNED" || ledger.Status.StartsWith("LVL ", StringComparison.Ordinal) && ledger.Price.Length == 0)
                {
                    sb.AppendLine(TerminalPalette.DimText(line));
                }
                else
                {
                    sb.AppendLine(TerminalPalette.WhiteText(line));
                }
            }
            AppendLedgerScroll(sb, TerminalGlyphs.ArrowDown, _rows.Count - last);
            sb.AppendLine();
            AppendLedgerDetail(sb, SelectedLedgerRow);
            sb.AppendLine(BuildKeyHintFooter(_view == View.Store ? StoreKeyHints() : UpgradeKeyHints()));
        }

        /// <summary>
        /// The arrow line is printed even when nothing is hidden, as a blank 60-column line, so the
        /// list block keeps its height.
        /// </summary>
        private static void AppendLedgerScroll(StringBuilder sb, string arrow, int hidden)
        {
            sb.AppendLine(TerminalPalette.ChromeText(PadPanelText(hidden > 0 ? " " + arrow + " " + hidden + " more" : string.Empty, LedgerWidth)));
        }

        /// <summary>
        /// The box is always nine lines: rule, title, facts, four body lines (three when a two-line
        /// lock reason takes one), the confirm or last lock line, and rule. The empty case prints
        /// seven blank lines between the rules to match. The body shows this row's latest purchase
        /// or refit result when there is one, otherwise the section or refit description.
        /// </summary>
        private void AppendLedgerDetail(StringBuilder sb, LedgerRow row)
        {
            sb.AppendLine(BuildBoxRule().Text);
            if (row == null)
            {
                for (int i = 0; i < 7; i++)
                {
                    sb.AppendLine(BuildBoxLine().Text);
                }
            }
            else
            {
                string kind = row.IsSection ? string.Empty : LedgerSectionName(row.Section);
                string title = TrimTitleForBox(row.Name, kind);
                sb.AppendLine(BuildBoxLine(new[]
                {
                    (title, TerminalPalette.White),
                    (BuildBoxGap(title.Length, kind) + kind, TerminalPalette.Chrome),
                }).Text);
                AppendLedgerFacts(sb, row);
                // A store result shows only on the row of the entry that produced it, matched by
                // kind and submit text; a refit result likewise by id and, on level rows, by
                // level.
                string resultText = row.Entry != null && _purchaseEntry != null
                    && row.Entry.Kind == _purchaseEntry.Kind && row.Entry.SubmitText == _purchaseEntry.SubmitText
                    ? _purchaseText : null;
                if (row.Refit != null && _refitResultId == row.Refit.Id && (row.Level == null || row.Level.Value.Level == _refitResultLevel))
                {
                    resultText = _refitResultText;
                }
                // The lock reason shows only on LOCKED rows and not during a confirmation, as up
                // to two wrapped lines.
                List<string> lockDetail = IsLedgerConfirmationPending || row.Status != "LOCKED"
                    ? new List<string>()
                    : WrapLines(row.Refit?.LockedReason, 2);
                List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>();
                // A two-line lock reason puts its first line in one body slot: 4 - 1 = 3 body
                // lines.
                int available = LedgerBodyLines - (lockDetail.Count > 1 ? 1 : 0);
                if (!string.IsNullOrEmpty(resultText))
                {
                    foreach (string line in WrapLines(resultText, available))
                    {
                        lines.Add(new KeyValuePair<string, string>(line, TerminalPalette.White));
                    }
                }
                else
                {
                    // The description takes up to three lines and the flavour text fills the rest,
                    // dimmed.
                    foreach (string line in WrapLines(row.IsSection ? LedgerSectionDescription(row.Section) : row.Refit?.ShortDescription, Math.Min(3, available)))
                    {
                        lines.Add(new KeyValuePair<string, string>(line, TerminalPalette.White));
                    }
                    foreach (string line in WrapLines(row.Refit?.Flavor, available - lines.Count))
                    {
                        lines.Add(new KeyValuePair<string, string>(line, TerminalPalette.Dim));
                    }
                }
                for (int i = 0; i < available; i++)
                {
                    sb.AppendLine(i < lines.Count
                        ? BuildBoxLine((lines[i].Key, lines[i].Value)).Text
                        : BuildBoxLine().Text);
                }
                if (lockDetail.Count > 1)
                {
                    sb.AppendLine(BuildBoxLine((lockDetail[0], TerminalPalette.Dim)).Text);
                }
                // While a purchase or refit waits, the last line becomes the prompt with the price
                // being confirmed: the store entry's price or the refit price armed in
                // OpenLedgerSelection.
                if (IsLedgerConfirmationPending)
                {
                    int price = _purchaseConfirmPending ? _purchaseEntry?.Price ?? 0 : _confirmRefitPrice;
                    sb.AppendLine(BuildBoxLine(
                        ("[ENTER]", TerminalPalette.White),
                        (" confirm $" + price + MoonDetailSegmentGap, TerminalPalette.Chrome),
                        ("[ESC]", TerminalPalette.White),
                        (" cancel", TerminalPalette.Chrome)).Text);
                }
                else
                {
                    sb.AppendLine(lockDetail.Count == 0
                        ? BuildBoxLine().Text
                        : BuildBoxLine((lockDetail[lockDetail.Count - 1], TerminalPalette.Dim)).Text);
                }
            }
            sb.AppendLine(BuildBoxRule().Text);
        }

        /// <summary>
        /// Headers show their entry count. Offers show PRICE, then LEVEL only when the maximum is
        /// above 1, then STATUS except LVL texts, which LEVEL already covers. The three-space gap
        /// appears only between segments that are present, and BuildBoxLine skips the null
        /// segments.
        /// </summary>
        private static void AppendLedgerFacts(StringBuilder sb, LedgerRow row)
        {
            if (row.IsSection)
            {
                sb.AppendLine(BuildBoxLine((row.Count + " entries", TerminalPalette.Chrome)).Text);
                return;
            }
            int level = 0;
            int maxLevel = 0;
            ShipUpgradeDefinition definition;
            if (row.Refit != null && ShipUpgradeCatalog.TryGet(row.Refit.Id, out definition))
            {
                level = row.Refit.Level;
                maxLevel = definition.MaxLevel;
            }
            else if (row.Mitezo != null)
            {
                level = row.Mitezo.Value.Level;
                maxLevel = row.Mitezo.Value.MaxLevel;
            }
            bool hasPrice = !string.IsNullOrEmpty(row.Price);
            bool showLevel = maxLevel > 1;
            bool hasStatus = !string.IsNullOrEmpty(row.Status) && !row.Status.StartsWith("LVL ", StringComparison.Ordinal);
            sb.AppendLine(BuildBoxLine(
                (hasPrice ? "PRICE " : null, TerminalPalette.Chrome),
                (row.Price, TerminalPalette.White),
                (showLevel ? (hasPrice ? MoonDetailSegmentGap : string.Empty) + "LEVEL " : null, TerminalPalette.Chrome),
                (showLevel ? level + "/" + maxLevel : null, TerminalPalette.White),
                (hasStatus ? (hasPrice || showLevel ? MoonDetailSegmentGap : string.Empty) + "STATUS " : null, TerminalPalette.Chrome),
                (hasStatus ? row.Status : null, TerminalPalette.White)).Text);
        }

        /// <summary>
        /// Wraps to the 58-column box width and keeps at most maxLines, ending the last kept line
        /// with an ellipsis when text was cut. Unlike WrapForBox it does not pad, so callers can
        /// count the lines it returned.
        /// </summary>
        private static List<string> WrapLines(string text, int maxLines)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(text) || maxLines <= 0)
            {
                return result;
            }
            List<string> wrapped = TerminalText.Wrap(text, MoonDetailBoxContentWidth).ToList();
            result.AddRange(wrapped.Take(maxLines));
            if (wrapped.Count > maxLines)
            {
                result[result.Count - 1] = AppendEllipsis(result[result.Count - 1], MoonDetailBoxContentWidth);
            }
            return result;
        }

        private static string LedgerSectionName(LedgerSection section)
        {
            switch (section)
            {
                case LedgerSection.Systems: return "SYSTEMS";
                case LedgerSection.Ship: return "SHIP";
                case LedgerSection.Furniture: return "FURNITURE";
                case LedgerSection.LateGame: return "LATEGAME UPGRADES";
                case LedgerSection.Items: return "ITEMS";
                default: return "VEHICLES";
            }
        }

        private static string LedgerSectionDescription(LedgerSection section)
        {
            switch (section)
            {
                case LedgerSection.Systems: return "Ship systems from the game and other mods.";
                case LedgerSection.Ship: return "Refits built for this ship.";
                case LedgerSection.Furniture: return "Furniture and decor for the ship.";
                case LedgerSection.LateGame: return "Bought through the Lategame Upgrades store.";
                case LedgerSection.Items: return "Equipment delivered by the dropship.";
                default: return "Vehicles delivered by the dropship.";
            }
        }

        /// <summary>
        /// Forgets both the store purchase result and the refit result, so the detail box falls
        /// back to descriptions.
        /// </summary>
        private void ClearLedgerResult()
        {
            _purchaseEntry = null;
            _purchaseText = null;
            _refitResultId = null;
            _refitResultText = null;
        }

        /// <summary>
        /// Handles ENTER in a ledger, in priority order: confirm a pending purchase; buy an armed
        /// refit; toggle a header (collapsing SHIP also closes its expanded refit); return the
        /// Mitezo store word; open or close a selectable-level refit's levels; ignore owned, locked
        /// or unpriced refit rows; otherwise buy a store entry or arm a refit confirmation. Only
        /// the Mitezo case returns text.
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
                ShipUpgradeId id = _confirmRefitId.Value;
                _confirmRefitId = null;
                PurchaseRefit(id, _confirmRefitLevel);
                return null;
            }
            LedgerRow row = SelectedLedgerRow;
            if (row == null)
            {
                return null;
            }
            if (row.IsSection)
            {
                _expandedLedgerSections[(int)row.Section] = !_expandedLedgerSections[(int)row.Section];
                if (row.Section == LedgerSection.Ship && !_expandedLedgerSections[(int)row.Section])
                {
                    _expandedRefit = null;
                }
                RebuildLedgerRows();
                return null;
            }
            if (row.Mitezo != null)
            {
                // Late-game upgrades are bought through that mod's own terminal page. Returning
                // "mitezo" hands the word to the caller to submit.
                return MitezoUpgradeSource.StoreCommand;
            }
            if (row.Refit != null && row.Level == null && row.Status != "LOCKED"
                && ShipUpgradeCatalog.TryGet(row.Refit.Id, out ShipUpgradeDefinition refitDefinition)
                && refitDefinition.SelectableLevels)
            {
                ToggleRefitLevels(row.Refit.Id);
                return null;
            }
            if (row.Status == "OWNED" || row.Status == "LOCKED" || (row.Refit != null && row.Price.Length == 0))
            {
                return null;
            }
            ClearLedgerResult();
            if (row.Entry != null)
            {
                BuyStoreEntry(row.Entry);
            }
            else if (row.Refit != null)
            {
                _confirmRefitId = row.Refit.Id;
                // A level row buys its own level and a main row the next one, so a refit at level
                // 1 arms level 2.
                _confirmRefitLevel = row.Level?.Level ?? row.Refit.Level + 1;
                _confirmRefitPrice = row.Refit.Cost;
                // The refit's cost is the default price; a level row with a terminal uses the
                // adapter's per-level price when it has one.
                if (row.Level != null && _terminal != null && ShipUpgradeAdapter.TryGetLevelPrice(row.Refit.Id, _confirmRefitLevel, out int levelPrice))
                {
                    _confirmRefitPrice = levelPrice;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts with focus on the rail and group index -1, which CoerceMoonMasterDetailSelection
        /// resolves to the first group when it is unlocked and to the current group otherwise.
        /// Contract assignments are refreshed before the rows are built from them.
        /// </summary>
        private void OpenMoons()
        {
            _view = View.Moons;
            _selected = 0;
            _top = 0;
            _moonMenuFocus = MoonMenuFocus.Constellations;
            _selectedConstellationIndex = -1;
            _selectedMoonIndex = 0;
            _moonRouteTop = 0;
            _moonRailTop = 0;
            _expandedMoonRouteIndex = -1;
            _inlineMoonResultRouteIndex = -1;
            MoonDataProvider.RefreshContractAssignments();
            RebuildMoonRows();
            Render();
        }

        /// <summary>
        /// Rereads the groups and derives the layout. The company group is moved to just after a
        /// leading special group, or to the front; standalone mode is a single fallback group; and
        /// the priced and contract flags choose the columns. The table height comes from the
        /// longest route list, counting the spacer between special and ordinary routes.
        /// </summary>
        private void RebuildMoonRows()
        {
            _rows.Clear();
            string skipDetail;
            List<ConstellationInfo> constellations = MoonDataProvider.BuildConstellations(_terminal, out skipDetail, true);
            if (constellations == null)
            {
                constellations = new List<ConstellationInfo>();
            }
            // The skip detail is logged once per session, however often the rows are rebuilt.
            if (skipDetail != null && !_moonSkipLogWritten)
            {
                _moonSkipLogWritten = true;
                TerminalBootstrap.Log?.LogInfo(skipDetail);
            }
            List<ConstellationInfo> visible = constellations.Where(constellation => constellation != null).ToList();
            // With groups [special, A, company, B], the company group moves to slot 1, giving
            // [special, company, A, B].
            int companySlot = visible.Count > 0 && visible[0].IsSpecial
                ? 1
                : 0;
            int companyIndex = visible.FindIndex(MoonDataProvider.IsCompanyConstellation);
            if (companyIndex > companySlot)
            {
                ConstellationInfo company = visible[companyIndex];
                visible.RemoveAt(companyIndex);
                visible.Insert(companySlot, company);
            }
            _constellations = visible;
            _moonLayoutStandalone = visible.Count == 1 && visible[0].IsFallback;
            _moonRoutesArePriced = visible.Any(constellation => constellation.Routes != null
                && constellation.Routes.Any(route => route != null && route.Price > 0));
            _moonRoutesHaveContracts = visible.Any(constellation => constellation.Routes != null
                && constellation.Routes.Any(route => route != null && MoonDataProvider.GetContractTag(route).Length > 0));
            // Longest list over all groups, plus one when a group draws a spacer because it has
            // special routes followed by ordinary ones.
            int maxRouteCount = visible.Count == 0 ? 0 : visible.Max(constellation =>
                (constellation.Routes?.Count ?? 0) + (constellation.SpecialRouteCount > 0 && constellation.Routes.Count > constellation.SpecialRouteCount ? 1 : 0));
            // With more than 8 rows the table scrolls through 7 rows between two arrow lines.
            // Otherwise it is as tall as the longest list, 1 to 8 rows, so switching groups keeps
            // its height.
            _moonTableScrolls = maxRouteCount > MoonRouteUnscrolledRows;
            _moonTableRows = _moonTableScrolls
                ? MoonRouteViewportRows
                : Mathf.Clamp(maxRouteCount, 1, MoonRouteUnscrolledRows);
            // Each company group other than the last adds a divider line to the rail, and a
            // leading special group adds a spacer when a later group has routes. These lines count
            // toward the 10-line limit that makes the rail scroll, and a scrolling rail shows 6
            // entries minus these lines.
            int extraRailLines = 0;
            for (int i = 0; i + 1 < visible.Count; i++)
            {
                if (MoonDataProvider.IsCompanyConstellation(visible[i]))
                {
                    extraRailLines++;
                }
            }
            if (companySlot > 0 && visible.Skip(1).Any(group => group.Routes?.Count > 0))
            {
                extraRailLines++;
            }
            _moonRailScrolls = !_moonLayoutStandalone && 2 + visible.Count + extraRailLines > MoonRailMaxLines;
            _moonRailEntryRows = Math.Max(1, 6 - extraRailLines);
            CoerceMoonMasterDetailSelection();
        }

        private int MoonRouteTableWidth
        {
            // A standalone layout has no rail, so the table uses the full ledger width.
            get { return _moonLayoutStandalone ? LedgerWidth : MoonRoutePanelWidth; }
        }

        private int MoonRouteTableHeight
        {
            // Table rows plus the two arrow lines when it scrolls.
            get { return _moonTableRows + (_moonTableScrolls ? 2 : 0); }
        }

        private bool MoonCostColumnVisible
        {
            // Cost and fuel columns appear only in the standalone table; the contract column
            // appears whenever any route has a contract tag.
            get { return _moonLayoutStandalone && _moonRoutesArePriced; }
        }

        private bool MoonFuelColumnVisible
        {
            get { return _moonLayoutStandalone && _moonFuelShown; }
        }

        private bool MoonContractColumnVisible
        {
            get { return _moonRoutesHaveContracts; }
        }

        /// <summary>
        /// The name takes whatever the other columns leave, each column costing its width plus one
        /// separator, plus the marker column at each end. In the 40-column table without contracts
        /// that is 40 - 2 - 10 - 5 = 23; with contracts, 23 - 12 = 11.
        /// </summary>
        private int MoonRouteNameWidth
        {
            get
            {
                return MoonRouteTableWidth - 2 * MoonRouteMarkerWidth - (MoonWeatherColumnWidth + 1)
                    - (MoonContractColumnVisible ? MoonContractColumnWidth + 1 : 0)
                    - (MoonRiskColumnWidth + 1)
                    - (MoonCostColumnVisible ? MoonCostColumnWidth + 1 : 0)
                    - (MoonFuelColumnVisible ? MoonFuelColumnWidth + 1 : 0);
            }
        }

        private static bool IsMoonFuelShown()
        {
            // Fuel shows only when the fuel system is enabled and the moon screen setting asks for
            // it.
            return ShipSystemsApi.IsFuelSystemEnabled() && Layout.Patches.ShowFuelOnMoonScreens;
        }

        /// <summary>
        /// Keeps the moon indexes valid after any change. An out-of-range group index is replaced:
        /// -1 picks the first group when it is unlocked; otherwise it becomes the current unlocked
        /// group, else the first unlocked group, else 0. A group without enterable routes forces
        /// focus back to the rail; otherwise the moon index is clamped and the table window follows
        /// it. A standalone layout always focuses the moons.
        /// </summary>
        private void CoerceMoonMasterDetailSelection()
        {
            if (_constellations == null)
            {
                _constellations = new List<ConstellationInfo>();
            }
            if (_constellations.Count == 0)
            {
                _selectedConstellationIndex = 0;
                _selectedMoonIndex = 0;
                _moonRouteTop = 0;
                _moonRailTop = 0;
                _moonMenuFocus = MoonMenuFocus.Constellations;
                return;
            }
            if (_selectedConstellationIndex < 0 || _selectedConstellationIndex >= _constellations.Count)
            {
                int initial = _selectedConstellationIndex < 0 && CanEnterConstellation(_constellations[0])
                    ? 0
                    : _constellations.FindIndex(constellation => CanEnterConstellation(constellation) && IsCurrentConstellation(constellation));
                if (initial < 0)
                {
                    initial = _constellations.FindIndex(CanEnterConstellation);
                }
                _selectedConstellationIndex = initial >= 0 ? initial : 0;
                _moonRouteTop = 0;
            }
            // A rail that does not scroll always starts at its first entry.
            _moonRailTop = _moonRailScrolls
                ? MoonListWindow.Follow(_moonRailTop, _selectedConstellationIndex, _constellations.Count, _moonRailEntryRows)
                : 0;

            ConstellationInfo constellation = GetSelectedConstellation();
            int routeCount = GetSelectableRouteCount(constellation);
            if (routeCount <= 0)
            {
                _selectedMoonIndex = 0;
                _moonRouteTop = 0;
                _moonMenuFocus = MoonMenuFocus.Constellations;
                return;
            }
            _selectedMoonIndex = Mathf.Clamp(_selectedMoonIndex, 0, routeCount - 1);
            bool hasSpecialSpacer = HasSpecialRouteSpacer(constellation);
            // The spacer shifts rows after the special routes by one: with 2 special routes, moon
            // index 3 is row 4.
            int selectedRow = _selectedMoonIndex + (hasSpecialSpacer && _selectedMoonIndex >= constellation.SpecialRouteCount ? 1 : 0);
            _moonRouteTop = MoonListWindow.Follow(_moonRouteTop, selectedRow, routeCount + (hasSpecialSpacer ? 1 : 0), _moonTableRows);

            if (_moonLayoutStandalone)
            {
                _moonMenuFocus = MoonMenuFocus.Moons;
            }
        }

        /// <summary>
        /// Up and down move within the focused panel through MoonListWindow.Step. Changing group
        /// resets the moon index and scroll; both a group change and a route move clear any armed
        /// route or inline result, so arming never carries over to another row.
        /// </summary>
        private void MoveMoonMenuSelection(int direction)
        {
            if (direction == 0)
            {
                return;
            }

            CoerceMoonMasterDetailSelection();
            if (_moonMenuFocus == MoonMenuFocus.Constellations)
            {
                int selected = MoonListWindow.Step(_selectedConstellationIndex, _constellations.Count, direction);
                if (_selectedConstellationIndex != selected)
                {
                    _selectedConstellationIndex = selected;
                    _selectedMoonIndex = 0;
                    _moonRouteTop = 0;
                    ClearMoonRoutePreview();
                }
                CoerceMoonMasterDetailSelection();
                return;
            }

            int count = GetSelectableRouteCount(GetSelectedConstellation());
            if (count <= 0)
            {
                return;
            }
            _selectedMoonIndex = MoonListWindow.Step(_selectedMoonIndex, count, direction);
            ClearMoonRoutePreview();
            CoerceMoonMasterDetailSelection();
        }

        /// <summary>
        /// Left always returns to the rail; right moves to the table only when the selected group
        /// has a selectable route. A standalone layout has no rail and ignores both.
        /// </summary>
        private void SwitchMoonMenuFocus(int direction)
        {
            if (direction == 0 || _moonLayoutStandalone)
            {
                return;
            }

            CoerceMoonMasterDetailSelection();
            if (direction < 0)
            {
                _moonMenuFocus = MoonMenuFocus.Constellations;
            }
            else if (GetSelectedMoonRoute() != null)
            {
                _moonMenuFocus = MoonMenuFocus.Moons;
            }
        }

        /// <summary>
        /// ENTER on the rail only moves focus into the table. In the table the first ENTER arms the
        /// route, and the detail box shows the confirm line; ENTER on the armed route routes the
        /// ship. Routes whose source constellation is locked ignore ENTER.
        /// </summary>
        private void SubmitMoonMenuSelection()
        {
            CoerceMoonMasterDetailSelection();
            if (_moonMenuFocus == MoonMenuFocus.Constellations)
            {
                if (GetSelectedMoonRoute() != null)
                {
                    _moonMenuFocus = MoonMenuFocus.Moons;
                }
                return;
            }

            MoonRouteInfo route = GetSelectedMoonRoute();
            if (route == null || route.SourceConstellationLocked)
            {
                return;
            }

            // Second ENTER on the armed route.
            if (_expandedMoonRouteIndex == route.RouteIndex)
            {
                RouteMoonInline(route);
                return;
            }

            // The credit check runs before the route is armed, so an unaffordable route shows a
            // refusal instead of the confirm prompt. The current route is never refused for credits.
            if (_terminal != null && !MoonDataProvider.IsCurrentRoute(route) &&
                route.Price > 0 && _terminal.groupCredits < route.Price)
            {
                _expandedMoonRouteIndex = -1;
                _inlineMoonResultRouteIndex = route.RouteIndex;
                _lastResultText = "NOT ENOUGH CREDITS: THIS ROUTE COSTS $" + route.Price +
                    ", YOU HAVE $" + _terminal.groupCredits + ".";
                return;
            }

            _expandedMoonRouteIndex = route.RouteIndex;
            _inlineMoonResultRouteIndex = -1;
            _lastResultText = null;
        }

        /// <summary>
        /// Disarms the route and drops any inline result.
        /// </summary>
        private void ClearMoonRoutePreview()
        {
            _expandedMoonRouteIndex = -1;
            _inlineMoonResultRouteIndex = -1;
            _lastResultText = null;
        }

        private static bool CanEnterConstellation(ConstellationInfo constellation)
        {
            return constellation != null && constellation.Unlocked;
        }

        /// <summary>
        /// Locked or null groups have no selectable routes, which keeps focus on the rail.
        /// </summary>
        private static int GetSelectableRouteCount(ConstellationInfo constellation)
        {
            return CanEnterConstellation(constellation) ? constellation.Routes?.Count ?? 0 : 0;
        }

        /// <summary>
        /// A spacer row separates special routes from the rest only when both kinds exist.
        /// </summary>
        private static bool HasSpecialRouteSpacer(ConstellationInfo constellation)
        {
            return constellation != null && constellation.SpecialRouteCount > 0 && constellation.Routes != null
                && constellation.Routes.Count > constellation.SpecialRouteCount;
        }

        private ConstellationInfo GetSelectedConstellation()
        {
            return _constellations == null || _selectedConstellationIndex < 0 || _selectedConstellationIndex >= _constellations.Count
                ? null
                : _constellations[_selectedConstellationIndex];
        }

        /// <summary>
        /// Null when the group has no selectable routes or the index is out of range.
        /// </summary>
        private MoonRouteInfo GetSelectedMoonRoute()
        {
            ConstellationInfo constellation = GetSelectedConstellation();
            return _selectedMoonIndex < 0 || _selectedMoonIndex >= GetSelectableRouteCount(constellation)
                ? null
                : constellation.Routes[_selectedMoonIndex];
        }

        /// <summary>
        /// Routes through MoonDataProvider and shows its result text in this route's detail box.
        /// The fuel quote cache is cleared and the rows rebuilt, since quotes and the current route
        /// were read before routing.
        /// </summary>
        private void RouteMoonInline(MoonRouteInfo route)
        {
            string result;
            MoonDataProvider.AttemptRoute(_terminal, route, out result);
            _fuelQuotes.Clear();
            _lastResultText = result;
            _expandedMoonRouteIndex = route.RouteIndex;
            _inlineMoonResultRouteIndex = route.RouteIndex;
            RebuildMoonRows();
        }

        /// <summary>
        /// Installs the fuel sprite support used by the fuel cells on the screen text component.
        /// </summary>
        private void ApplyMoonMenuTextStyle()
        {
            if (_terminal?.screenText?.textComponent == null)
            {
                return;
            }
            TerminalFuelSprite.TryInstall(_terminal);
            FuelTerminalSprite.Install(_terminal);
        }

        /// <summary>
        /// Clears the fuel quote cache for this build and rereads whether fuel is shown. A
        /// standalone layout prints the header, a blank, the table and the detail zone. Otherwise
        /// each printed line joins a rail line and a table line with the gap, and the shorter panel
        /// is padded with blank lines of its own width so the columns stay aligned.
        /// </summary>
        private void AppendMoonMasterDetail(StringBuilder sb)
        {
            _fuelQuotes.Clear();
            CoerceMoonMasterDetailSelection();
            _moonFuelShown = IsMoonFuelShown();
            if (_constellations == null || _constellations.Count == 0)
            {
                sb.AppendLine(TerminalPalette.WhiteText("  NO CONSTELLATIONS FOUND"));
                return;
            }

            List<MoonPanelLine> routeLines = BuildMoonPanelLines(GetSelectedConstellation());
            if (_moonLayoutStandalone)
            {
                AppendMoonPanelLine(sb, new MoonPanelLine(PadPanelText(FormatMoonPanelHeader(), MoonRouteTableWidth), MoonPanelLineTone.Header));
                sb.AppendLine();
                foreach (MoonPanelLine line in routeLines)
                {
                    AppendMoonPanelLine(sb, line);
                }
                AppendMoonDetailZone(sb);
            }
            else
            {
                List<MoonPanelLine> constellationLines = BuildConstellationPanelLines();
                sb.Append(new string(' ', MoonPanelIndentWidth));
                sb.Append(TerminalPalette.ChromeText(PadPanelText(" SYSTEMS", MoonConstellationPanelWidth)));
                sb.Append(MoonPanelGap);
                sb.Append(TerminalPalette.ChromeText(PadPanelText(FormatMoonPanelHeader(), MoonRoutePanelWidth)));
                sb.AppendLine();
                // The table starts one line lower to sit beside the rail's top border, and one
                // more when only the rail has an arrow line, so the first route lines up with the
                // first group.
                MoonPanelLine blankLine = new MoonPanelLine(new string(' ', MoonRoutePanelWidth), MoonPanelLineTone.Disabled);
                routeLines.Insert(0, blankLine);
                if (_moonRailScrolls && !_moonTableScrolls)
                {
                    routeLines.Insert(0, blankLine);
                }
                int panelRows = Math.Max(constellationLines.Count, routeLines.Count);
                for (int i = 0; i < panelRows; i++)
                {
                    MoonPanelLine leftLine = i < constellationLines.Count
                        ? constellationLines[i]
                        : new MoonPanelLine(new string(' ', MoonConstellationPanelWidth), MoonPanelLineTone.Disabled);
                    MoonPanelLine rightLine = i < routeLines.Count
                        ? routeLines[i]
                        : new MoonPanelLine(new string(' ', MoonRoutePanelWidth), MoonPanelLineTone.Disabled);
                    sb.Append(new string(' ', MoonPanelIndentWidth));
                    sb.Append(ColorMoonPanelLine(leftLine));
                    sb.Append(MoonPanelGap);
                    sb.Append(ColorMoonPanelLine(rightLine));
                    sb.AppendLine();
                }
                AppendMoonDetailZone(sb);
            }
        }

        private void AppendMoonPanelLine(StringBuilder sb, MoonPanelLine line)
        {
            sb.Append(new string(' ', MoonPanelIndentWidth));
            sb.Append(ColorMoonPanelLine(line));
            sb.AppendLine();
        }

        private void AppendMoonDetailZone(StringBuilder sb)
        {
            foreach (MoonPanelLine line in BuildMoonDetailBoxLines())
            {
                AppendMoonPanelLine(sb, line);
            }

            sb.Append(new string(' ', MoonPanelIndentWidth));
            sb.Append(BuildMoonKeyHintFooter());
            sb.AppendLine();
        }

        private string BuildMoonKeyHintFooter()
        {
            return BuildKeyHintFooter(MoonKeyHints(_moonLayoutStandalone));
        }

        /// <summary>
        /// Draws the boxed rail: top border, the visible entries, bottom border. A scrolling rail
        /// adds arrow lines and pads to 10 lines. Inside the window, a special group is followed by
        /// a blank line when a later group has routes, and a company group by a divider, unless the
        /// group is the last one drawn.
        /// </summary>
        private List<MoonPanelLine> BuildConstellationPanelLines()
        {
            List<MoonPanelLine> lines = new List<MoonPanelLine> { BuildRailBorder(RailBorder.Top) };
            if (_constellations == null || _constellations.Count == 0)
            {
                lines.Add(BuildRailEntryLine("No route data", false, false, MoonPanelLineTone.Disabled));
                lines.Add(BuildRailBorder(RailBorder.Bottom));
                return lines;
            }

            int count = _constellations.Count;
            int first = _moonRailScrolls ? _moonRailTop : 0;
            int last = _moonRailScrolls ? Math.Min(count, first + _moonRailEntryRows) : count;
            if (_moonRailScrolls)
            {
                lines.Add(BuildRailScrollLine(TerminalGlyphs.ArrowUp, first));
            }
            for (int i = first; i < last; i++)
            {
                ConstellationInfo constellation = _constellations[i];
                bool locked = !CanEnterConstellation(constellation);
                bool selected = i == _selectedConstellationIndex;
                // Locked groups are grey, the selected group is white only while the rail has
                // focus, and the rest use the accent colour.
                MoonPanelLineTone tone = locked
                    ? MoonPanelLineTone.Disabled
                    : selected && _moonMenuFocus == MoonMenuFocus.Constellations
                        ? MoonPanelLineTone.Selected
                        : MoonPanelLineTone.Normal;
                lines.Add(BuildRailEntryLine(FormatConstellationEntryName(constellation), selected, locked, tone));

                if (constellation.IsSpecial && i + 1 < last)
                {
                    bool hasAssignedGroup = false;
                    for (int later = i + 1; later < count; later++)
                    {
                        if ((_constellations[later].Routes?.Count ?? 0) > 0)
                        {
                            hasAssignedGroup = true;
                            break;
                        }
                    }
                    if (hasAssignedGroup)
                    {
                        lines.Add(BuildRailEntryLine(string.Empty, false, false, MoonPanelLineTone.Disabled));
                    }
                }
                else if (MoonDataProvider.IsCompanyConstellation(constellation) && i + 1 < last)
                {
                    lines.Add(BuildRailBorder(RailBorder.Divider));
                }
            }
            if (_moonRailScrolls)
            {
                // Pads to 8 lines so that, with the down-arrow line and bottom border, the
                // scrolling rail is always MoonRailMaxLines tall.
                while (lines.Count < MoonRailMaxLines - 2)
                {
                    lines.Add(BuildRailEntryLine(string.Empty, false, false, MoonPanelLineTone.Disabled));
                }
                lines.Add(BuildRailScrollLine(TerminalGlyphs.ArrowDown, count - last));
            }
            lines.Add(BuildRailBorder(RailBorder.Bottom));
            return lines;
        }

        /// <summary>
        /// A header-toned line with the hidden count, or a blank line when nothing is hidden, so
        /// the rail height stays fixed.
        /// </summary>
        private MoonPanelLine BuildRailScrollLine(string arrow, int hidden)
        {
            return BuildRailEntryLine(hidden > 0 ? arrow + " " + hidden + " more" : string.Empty,
                false, false, MoonPanelLineTone.Header);
        }

        private enum RailBorder { Top, Divider, Bottom }

        /// <summary>
        /// An 18-column border: a corner or tee glyph, a 16-column rule, and a corner or tee glyph.
        /// </summary>
        private static MoonPanelLine BuildRailBorder(RailBorder kind)
        {
            string left = kind == RailBorder.Top ? TerminalGlyphs.BoxTopLeft
                : kind == RailBorder.Divider ? TerminalGlyphs.BoxTeeLeft : TerminalGlyphs.BoxBottomLeft;
            string right = kind == RailBorder.Top ? TerminalGlyphs.BoxTopRight
                : kind == RailBorder.Divider ? TerminalGlyphs.BoxTeeRight : TerminalGlyphs.BoxBottomRight;
            return new MoonPanelLine(TerminalPalette.ChromeText(left + TerminalGlyphs.Rule(MoonRailContentWidth) + right),
                MoonPanelLineTone.Raw);
        }

        /// <summary>
        /// An 18-column entry: border; lock marker, cursor or blank; name trimmed and padded to 14
        /// visible columns; the focus mark when the cursor is here and the rail has focus; border.
        /// Padding counts visible width, so sprite markup does not widen the line.
        /// </summary>
        private MoonPanelLine BuildRailEntryLine(string name, bool cursor, bool locked, MoonPanelLineTone tone)
        {
            string prefix = locked ? MoonRailLockMarker : cursor ? TerminalGlyphs.SelectionLeft : " ";
            string suffix = cursor && _moonMenuFocus == MoonMenuFocus.Constellations ? TerminalGlyphs.FocusLeft : " ";
            string content = prefix + TerminalFuelSprite.PadRightVisible(TerminalText.Trim(name ?? string.Empty, MoonRailNameWidth), MoonRailNameWidth) + suffix;
            return new MoonPanelLine(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical)
                + TerminalPalette.Colorize(content, ToneColor(tone))
                + TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical), MoonPanelLineTone.Raw);
        }

        private static string ToneColor(MoonPanelLineTone tone)
        {
            switch (tone)
            {
                case MoonPanelLineTone.Header: return TerminalPalette.Chrome;
                case MoonPanelLineTone.Selected: return TerminalPalette.White;
                case MoonPanelLineTone.Disabled: return TerminalPalette.Grey;
                case MoonPanelLineTone.Warning: return TerminalPalette.Warning;
                default: return TerminalPalette.Accent;
            }
        }

        /// <summary>
        /// Builds exactly MoonRouteTableHeight lines for the table. A missing, locked or empty
        /// group prints one message line padded with blanks. Otherwise rows come from the followed
        /// window: the spacer row is blank, the focused selection gets the highlight, and other
        /// rows are coloured cell by cell.
        /// </summary>
        private List<MoonPanelLine> BuildMoonPanelLines(ConstellationInfo constellation)
        {
            int tableWidth = MoonRouteTableWidth;
            List<MoonPanelLine> lines = new List<MoonPanelLine>(MoonRouteTableHeight);
            string empty = constellation == null
                ? " Select a constellation."
                : !constellation.Unlocked
                    ? " Constellation locked."
                    : constellation.Routes == null || constellation.Routes.Count == 0
                        ? " No moon routes found."
                        : null;
            if (empty != null)
            {
                lines.Add(new MoonPanelLine(PadPanelText(empty, tableWidth), MoonPanelLineTone.Disabled));
                PadMoonTable(lines, MoonRouteTableHeight, tableWidth);
                return lines;
            }

            int totalEntries = constellation.Routes.Count;
            bool hasSpecialSpacer = HasSpecialRouteSpacer(constellation);
            int totalRows = totalEntries + (hasSpecialSpacer ? 1 : 0);
            int selectedIndex = _selectedMoonIndex + (hasSpecialSpacer && _selectedMoonIndex >= constellation.SpecialRouteCount ? 1 : 0);
            int first = MoonListWindow.Follow(_moonRouteTop, selectedIndex, totalRows, _moonTableRows);
            int last = Math.Min(totalRows, first + _moonTableRows);
            if (_moonTableScrolls)
            {
                // Arrow counts are in routes, not rows, so the spacer is left out. With 2 special
                // routes, 12 routes, 7 rows and a window starting at row 5, the up line reads 4
                // more; a window ending at row 12 leaves 1 route below.
                lines.Add(BuildMoonScrollLine(TerminalGlyphs.ArrowUp, first - (hasSpecialSpacer && first > constellation.SpecialRouteCount ? 1 : 0), tableWidth));
            }
            for (int row = first; row < last; row++)
            {
                if (hasSpecialSpacer && row == constellation.SpecialRouteCount)
                {
                    lines.Add(new MoonPanelLine(new string(' ', tableWidth), MoonPanelLineTone.Disabled));
                    continue;
                }
                int entryIndex = row - (hasSpecialSpacer && row > constellation.SpecialRouteCount ? 1 : 0);
                MoonRouteInfo route = constellation.Routes[entryIndex];
                bool selected = entryIndex == _selectedMoonIndex && _moonMenuFocus == MoonMenuFocus.Moons;
                bool current = MoonDataProvider.IsCurrentRoute(route);
                if (selected)
                {
                    // The selected row is built uncoloured and padded to the table width, because
                    // BuildSelectedMoonRow colours it as a whole.
                    lines.Add(BuildSelectedMoonRow(PadPanelText(FormatMoonPanelRouteLine(route, current, false), tableWidth)));
                }
                else
                {
                    lines.Add(new MoonPanelLine(FormatMoonPanelRouteLine(route, current, true), MoonPanelLineTone.Raw));
                }
            }
            PadMoonTable(lines, (_moonTableScrolls ? 1 : 0) + _moonTableRows, tableWidth);
            if (_moonTableScrolls)
            {
                lines.Add(BuildMoonScrollLine(TerminalGlyphs.ArrowDown, totalEntries - last + (hasSpecialSpacer && last > constellation.SpecialRouteCount ? 1 : 0), tableWidth));
            }
            return lines;
        }

        /// <summary>
        /// Pads with blank lines of the given width up to count lines.
        /// </summary>
        private static void PadMoonTable(List<MoonPanelLine> lines, int count, int width)
        {
            while (lines.Count < count)
            {
                lines.Add(new MoonPanelLine(new string(' ', width), MoonPanelLineTone.Disabled));
            }
        }

        private static MoonPanelLine BuildMoonScrollLine(string arrow, int hidden, int width)
        {
            return new MoonPanelLine(PadPanelText(hidden > 0 ? " " + arrow + " " + hidden + " more" : string.Empty, width),
                MoonPanelLineTone.Header);
        }

        /// <summary>
        /// Upper-cased name; the current group is bracketed and trimmed to leave room for the
        /// brackets within the 14-column rail name.
        /// </summary>
        private string FormatConstellationEntryName(ConstellationInfo constellation)
        {
            string raw = constellation != null ? constellation.Name : null;
            string label = (raw ?? "UNKNOWN").ToUpperInvariant();
            return IsCurrentConstellation(constellation)
                ? "[" + TerminalText.Trim(label, MoonRailNameWidth - 2) + "]"
                : label;
        }

        /// <summary>
        /// Column titles padded with the same widths and separators that FormatMoonPanelRouteLine
        /// uses, so headers sit over their cells.
        /// </summary>
        private string FormatMoonPanelHeader()
        {
            StringBuilder sb = new StringBuilder(MoonRouteTableWidth);
            sb.Append(' ', MoonRouteMarkerWidth);
            sb.Append("MOON".PadRight(MoonRouteNameWidth));
            sb.Append(' ').Append("WEATHER".PadRight(MoonWeatherColumnWidth));
            if (MoonContractColumnVisible)
            {
                sb.Append(' ').Append("CONTRACT".PadRight(MoonContractColumnWidth));
            }
            sb.Append(' ').Append("RISK".PadRight(MoonRiskColumnWidth));
            if (MoonCostColumnVisible)
            {
                sb.Append(' ').Append("COST".PadLeft(MoonCostColumnWidth));
            }
            if (MoonFuelColumnVisible)
            {
                sb.Append(' ').Append("FUEL".PadLeft(MoonFuelColumnWidth));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the first and last marker columns of a plain row with the selection glyphs and
        /// wraps it in a highlight mark, so the row keeps its width: a 40-column row keeps 38
        /// columns of content between the glyphs. The ledger uses the same highlight.
        /// </summary>
        private static MoonPanelLine BuildSelectedMoonRow(string plainRow)
        {
            string raw = plainRow ?? string.Empty;
            int marginWidth = MoonRouteMarkerWidth;
            string content = raw.Length > marginWidth * 2 ? raw.Substring(marginWidth, raw.Length - marginWidth * 2) : raw;
            string colored = "<mark=" + TerminalPalette.SelectionMark + ">"
                + TerminalPalette.WhiteText(TerminalGlyphs.SelectionLeft + content + TerminalGlyphs.SelectionRight)
                + "</mark>";
            return new MoonPanelLine(colored, MoonPanelLineTone.Raw);
        }

        /// <summary>
        /// Builds one table row cell by cell. With colorize false it gives plain text for the
        /// selected row, which is highlighted as a whole; with colorize true each cell is tinted,
        /// and flagged weather uses the warning colour. The current route's name is bracketed
        /// within the name width.
        /// </summary>
        private string FormatMoonPanelRouteLine(MoonRouteInfo route, bool current, bool colorize)
        {
            int nameWidth = MoonRouteNameWidth;
            string raw = route?.DisplayName ?? "Unknown";
            if (current)
            {
                raw = "[" + TerminalText.Trim(raw, nameWidth - 2) + "]";
            }
            string rawName = TerminalText.Trim(raw, nameWidth).PadRight(nameWidth);
            string rawWeather = MoonDataProvider.FormatWeather(route != null ? route.Level : null);
            string rawWx = TerminalText.Trim(rawWeather, MoonWeatherColumnWidth).PadRight(MoonWeatherColumnWidth);
            string name = colorize
                ? TerminalPalette.Colorize(rawName, TerminalPalette.Accent)
                : rawName;
            string weather = colorize
                ? TerminalPalette.Colorize(rawWx, MoonDataProvider.IsFlaggedWeather(rawWeather) ? TerminalPalette.Warning : TerminalPalette.Accent)
                : rawWx;
            StringBuilder sb = new StringBuilder(MoonRouteTableWidth * 2);
            sb.Append(' ', MoonRouteMarkerWidth).Append(name).Append(' ').Append(weather);
            if (MoonContractColumnVisible)
            {
                string contractTag = MoonDataProvider.GetContractTag(route);
                // Routes without a contract show '-' so the column never looks empty.
                string rawContract = TerminalText.Trim(contractTag.Length > 0 ? contractTag : "-", MoonContractColumnWidth).PadRight(MoonContractColumnWidth);
                string contract = colorize
                    ? TerminalPalette.Colorize(rawContract, TerminalPalette.Accent)
                    : rawContract;
                sb.Append(' ').Append(contract);
            }
            sb.Append(' ').Append(FormatRiskCell(route, colorize));
            if (MoonCostColumnVisible)
            {
                string rawCost = FormatRouteCostCell(route, current);
                string cost = colorize ? TerminalPalette.Colorize(rawCost, TerminalPalette.Accent) : rawCost;
                sb.Append(' ').Append(cost);
            }
            if (MoonFuelColumnVisible)
            {
                sb.Append(' ').Append(FormatRouteFuelCell(route, current, colorize));
            }
            sb.Append(' ', MoonRouteMarkerWidth);
            return sb.ToString();
        }

        /// <summary>
        /// No cost shows for the current route or a free route.
        /// </summary>
        private static string FormatRouteCostCell(MoonRouteInfo route, bool current)
        {
            int price = current ? 0 : route != null ? route.Price : 0;
            string raw = price > 0 ? "$" + price : string.Empty;
            return raw.PadLeft(MoonCostColumnWidth);
        }

        /// <summary>
        /// Blank for the current route or when the quote has no fuel system. An icon equal to
        /// 'FUEL' means no sprite, so the amount gets all 5 columns; with a sprite it gets 4.
        /// Unaffordable amounts use the warning colour.
        /// </summary>
        private string FormatRouteFuelCell(MoonRouteInfo route, bool current, bool colorize)
        {
            ShipFuelQuote quote = current ? default(ShipFuelQuote) : GetFuelQuote(route);
            string rawAmount = quote.FuelSystemAvailable ? FormatFuelAmount(quote.TotalFuelCost) : string.Empty;
            if (rawAmount.Length == 0)
            {
                return new string(' ', MoonFuelColumnWidth);
            }
            string icon = FuelTerminalSprite.Icon;
            if (icon == "FUEL")
            {
                icon = string.Empty;
            }
            string raw = TelviVia.TerminalCompatibility.MoonCatalogueColumns.FixedFuelCell(
                TerminalText.Trim(rawAmount, MoonFuelColumnWidth - (icon.Length > 0 ? 1 : 0)), icon, MoonFuelColumnWidth);
            return colorize ? TerminalPalette.Colorize(raw, quote.IsAffordable ? TerminalPalette.Accent : TerminalPalette.Warning) : raw;
        }

        /// <summary>
        /// Shows route details when focus is on the table or the layout is standalone, and group
        /// details otherwise. The body is padded or cut to 12 lines, so the box is always 14 lines
        /// including both rules.
        /// </summary>
        private List<MoonPanelLine> BuildMoonDetailBoxLines()
        {
            List<MoonPanelLine> lines = new List<MoonPanelLine> { BuildBoxRule() };
            if (_moonLayoutStandalone || _moonMenuFocus == MoonMenuFocus.Moons)
            {
                AppendMoonBoxBody(lines, GetSelectedMoonRoute());
            }
            else
            {
                AppendConstellationBoxBody(lines, GetSelectedConstellation());
            }
            while (lines.Count < MoonDetailFramedLines - 1)
            {
                lines.Add(BuildBoxLine());
            }
            if (lines.Count > MoonDetailFramedLines - 1)
            {
                lines.RemoveRange(MoonDetailFramedLines - 1, lines.Count - MoonDetailFramedLines + 1);
            }
            lines.Add(BuildBoxRule());
            return lines;
        }

        /// <summary>
        /// The route box has a title line with risk and weather on the right, cost and reward, fuel
        /// and security, three contract lines, a blank, three description lines, then the status
        /// lines. The fixed-size parts keep the status at the same place for every route.
        /// </summary>
        private void AppendMoonBoxBody(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            if (route == null)
            {
                lines.Add(BuildBoxLine(new[] { ("Select a moon route.", TerminalPalette.Grey) }));
                return;
            }

            string risk = MoonDataProvider.FormatRisk(route.Level);
            string contract = MoonDataProvider.GetContractTitle(route);
            string weather = MoonDataProvider.FormatWeather(route.Level);
            string weatherColor = MoonDataProvider.IsFlaggedWeather(weather) ? TerminalPalette.Warning : TerminalPalette.Accent;
            string stats = "RISK " + risk + "  " + weather;
            string title = route.DisplayName.ToUpperInvariant();
            if (contract.Length > 0)
            {
                title += " " + TerminalGlyphs.EmDash + " " + contract.ToUpperInvariant();
            }
            // The title is trimmed so the right-hand risk and weather text still fits on the same
            // line.
            string trimmed = TrimTitleForBox(title, stats);
            lines.Add(BuildBoxLine(new[]
            {
                (trimmed, TerminalPalette.White),
                (BuildBoxGap(trimmed.Length, stats), (string)null),
                ("RISK ", TerminalPalette.Chrome),
                (risk, TerminalPalette.RiskTier(risk)),
                ("  ", (string)null),
                (weather, weatherColor),
            }));
            lines.Add(BuildMoonCostRewardLine(route));
            lines.Add(BuildMoonFuelSecurityLine(route));
            AppendContractBoxLines(lines, route);

            lines.Add(BuildBoxLine());
            foreach (string detail in WrapForBox(route.Level?.LevelDescription, MoonDetailDescriptionLines, true))
            {
                lines.Add(BuildBoxLine(new[] { (detail, TerminalPalette.Accent) }));
            }

            AppendMoonBoxStatus(lines, route);
        }

        /// <summary>
        /// Cost is hidden for free and current routes. A cell without a value drops its label too,
        /// so the left cell is then blank.
        /// </summary>
        private static MoonPanelLine BuildMoonCostRewardLine(MoonRouteInfo route)
        {
            int price = Mathf.Max(0, route.Price);
            bool current = MoonDataProvider.IsCurrentRoute(route);
            string reward = MoonDataProvider.GetContractRewardSummary(route);
            return BuildMoonValueRow(
                "COST ", null,
                price > 0 && !current ? "$" + price : null, TerminalPalette.White,
                "REWARD ", reward, TerminalPalette.White);
        }

        /// <summary>
        /// The left cell shows fuel only when fuel is shown and the route is not the current one.
        /// With a sprite icon the label is left out; without a fuel system the cell reads
        /// 'unavailable' in grey, otherwise the amount in white, or in the warning colour when
        /// unaffordable.
        /// </summary>
        private MoonPanelLine BuildMoonFuelSecurityLine(MoonRouteInfo route)
        {
            string leftLabel = null, leftIcon = null, leftValue = null;
            string leftColor = TerminalPalette.White;
            if (_moonFuelShown && !MoonDataProvider.IsCurrentRoute(route))
            {
                ShipFuelQuote quote = GetFuelQuote(route);
                leftIcon = FuelTerminalSprite.Icon;
                bool hasIcon = leftIcon != "FUEL";
                leftIcon = hasIcon ? leftIcon : null;
                if (!quote.FuelSystemAvailable)
                {
                    leftLabel = hasIcon ? null : "FUEL ";
                    leftValue = "unavailable";
                    leftColor = TerminalPalette.Grey;
                }
                else
                {
                    leftValue = FormatFuelAmount(quote.TotalFuelCost);
                    leftColor = quote.IsAffordable ? TerminalPalette.White : TerminalPalette.Warning;
                }
            }
            return BuildMoonValueRow(
                leftLabel, leftIcon, leftValue, leftColor,
                "SECURITY ", MoonDataProvider.GetSecuritySummary(route), TerminalPalette.White);
        }

        // Cells are padded to a fixed width.
        private static MoonPanelLine BuildMoonValueRow(string leftLabel, string leftIcon, string leftValue, string leftColor,
            string rightLabel, string rightValue, string rightColor)
        {
            List<(string Key, string Value)> parts = new List<(string Key, string Value)>(6);
            AppendMoonValueCell(parts, MoonDetailLeftCellWidth, MoonDetailSegmentGap.Length,
                leftLabel, leftIcon, leftValue, leftColor);
            AppendMoonValueCell(parts, MoonDetailRightCellWidth, 0, rightLabel, null, rightValue, rightColor);
            return BuildBoxLine(parts.ToArray());
        }

        /// <summary>
        /// Adds the label, an optional icon plus space, and the value trimmed to what remains; the
        /// trailing gap stays unused and padding fills the cell. A 'COST ' label leaves 20 - 3 - 5
        /// = 12 columns, so '$350' uses 9 columns plus 11 spaces. An empty value leaves the whole
        /// cell blank, label included.
        /// </summary>
        private static void AppendMoonValueCell(List<(string Key, string Value)> parts, int width, int trailingGap,
            string label, string icon, string value, string color)
        {
            int used = 0;
            if (!string.IsNullOrEmpty(value))
            {
                int labelLength = label != null ? label.Length : 0;
                int iconCell = string.IsNullOrEmpty(icon) ? 0 : 2;
                string fitted = TerminalText.Trim(value, Mathf.Max(1, width - trailingGap - labelLength - iconCell));
                if (labelLength > 0)
                {
                    parts.Add((label, TerminalPalette.Chrome));
                }
                parts.Add((iconCell > 0 ? icon + " " + fitted : fitted, color));
                used = labelLength + iconCell + fitted.Length;
            }
            if (used < width)
            {
                parts.Add((new string(' ', width - used), null));
            }
        }

        /// <summary>
        /// Status lines by priority: a locked source constellation; the inline result for this
        /// route, up to two lines; for an unarmed route only the marker line when lucky8 is active;
        /// for the armed route the confirm line, or CURRENT ROUTE, plus the marker line.
        /// </summary>
        private void AppendMoonBoxStatus(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            if (route.SourceConstellationLocked)
            {
                lines.Add(BuildBoxLine(new[] { ("LOCKED: " + (route.LockedConstellationName ?? "Source constellation"), TerminalPalette.Warning) }));
                lines.Add(BuildBoxLine(new[] { ("This constellation has not been unlocked yet.", TerminalPalette.Grey) }));
                return;
            }

            bool lucky8 = Core.RouteMarkers.IsActive("lucky8", route.RouteIndex);
            if (_inlineMoonResultRouteIndex == route.RouteIndex && !string.IsNullOrWhiteSpace(_lastResultText))
            {
                foreach (string line in WrapForBox(_lastResultText, 2, true))
                {
                    lines.Add(BuildBoxLine(new[] { (line, TerminalPalette.White) }));
                }
                return;
            }

            if (_expandedMoonRouteIndex != route.RouteIndex)
            {
                if (lucky8)
                {
                    lines.Add(BuildBoxLine(new[] { ("SITE LUCKY-8", TerminalPalette.Accent) }));
                }
                return;
            }

            lines.Add(BuildBoxLine(new[] { (MoonDataProvider.IsCurrentRoute(route) ? "CURRENT ROUTE" : "ENTER AGAIN TO CONFIRM ROUTE", TerminalPalette.White) }));
            if (lucky8)
            {
                lines.Add(BuildBoxLine(new[] { ("SITE LUCKY-8", TerminalPalette.Accent) }));
            }
        }

        /// <summary>
        /// The title line holds the name and, right-aligned, the route count and state. Locked
        /// groups get one explanation line. Otherwise an availability text of up to two lines (two
        /// blank lines when it is empty) and the route names, joined by commas, in up to two lines
        /// follow.
        /// </summary>
        private void AppendConstellationBoxBody(List<MoonPanelLine> lines, ConstellationInfo constellation)
        {
            if (constellation == null)
            {
                lines.Add(BuildBoxLine(new[] { ("Select a constellation.", TerminalPalette.Grey) }));
                return;
            }

            int routeCount = constellation.Routes?.Count ?? 0;
            bool current = IsCurrentConstellation(constellation);
            // BROWSE for special groups, IN ORBIT for the current one, else UNLOCKED or LOCKED.
            string state = constellation.IsSpecial ? "BROWSE" : current ? "IN ORBIT" : constellation.Unlocked ? "UNLOCKED" : "LOCKED";
            string count = routeCount + (routeCount == 1 ? " MOON" : " MOONS");
            string trailing = count + MoonDetailSegmentGap + state;
            string name = (constellation.Name ?? "UNKNOWN").ToUpperInvariant();
            string trimmed = TrimTitleForBox(name, trailing);
            lines.Add(BuildBoxLine(new[]
            {
                (trimmed, TerminalPalette.White),
                (BuildBoxGap(trimmed.Length, trailing), (string)null),
                (count, TerminalPalette.Accent),
                (MoonDetailSegmentGap, (string)null),
                (state, TerminalPalette.Accent),
            }));
            if (!constellation.Unlocked)
            {
                lines.Add(BuildBoxLine(new[] { ("This constellation has not been unlocked yet.", TerminalPalette.Grey) }));
                return;
            }

            string availability = current ? "Already in orbit." : string.Empty;
            if (MoonDataProvider.IsCompanyConstellation(constellation))
            {
                availability = ("Sell scrap to the Company here. " + availability).TrimEnd();
            }
            if (availability.Length == 0)
            {
                lines.Add(BuildBoxLine());
                lines.Add(BuildBoxLine());
            }
            else
            {
                foreach (string line in WrapForBox(availability, 2, false))
                {
                    lines.Add(BuildBoxLine(new[] { (line, TerminalPalette.Accent) }));
                }
            }
            if (routeCount == 0)
            {
                return;
            }
            foreach (string line in WrapForBox(string.Join(", ", constellation.Routes.Select(r => r.DisplayName)), 2, false))
            {
                lines.Add(BuildBoxLine(new[] { (line, TerminalPalette.Accent) }));
            }
        }

        /// <summary>
        /// A squashed description in three lines, or three blank lines, so the rest of the box
        /// stays in place.
        /// </summary>
        private void AppendContractBoxLines(List<MoonPanelLine> lines, MoonRouteInfo route)
        {
            string description = TerminalText.SquashWhitespace(MoonDataProvider.GetContractGameplayDescription(route));
            if (description.Length == 0)
            {
                for (int i = 0; i < MoonDetailContractLines; i++)
                {
                    lines.Add(BuildBoxLine());
                }
                return;
            }

            foreach (string line in WrapForBox(description, MoonDetailContractLines, true))
            {
                lines.Add(BuildBoxLine(new[] { (line, TerminalPalette.Accent) }));
            }
        }

        /// <summary>
        /// Wraps to 58 columns and returns exactly maxLines lines, padding with empty strings. With
        /// markTruncation the last line ends in an ellipsis when text was cut.
        /// </summary>
        private static IEnumerable<string> WrapForBox(string text, int maxLines, bool markTruncation = false)
        {
            List<string> wrapped = TerminalText.Wrap(text, MoonDetailBoxContentWidth).ToList();
            List<string> lines = wrapped.Take(maxLines).ToList();
            if (markTruncation && wrapped.Count > maxLines && lines.Count > 0)
            {
                lines[lines.Count - 1] = AppendEllipsis(lines[lines.Count - 1], MoonDetailBoxContentWidth);
            }
            while (lines.Count < maxLines)
            {
                lines.Add(string.Empty);
            }
            return lines;
        }

        /// <summary>
        /// Trims so that line plus '...' fits the width: a 57-character line at width 58 is cut to
        /// 55 characters, giving 58 with the ellipsis.
        /// </summary>
        private static string AppendEllipsis(string line, int width = MoonDetailBoxContentWidth)
        {
            string trimmed = (line ?? string.Empty).TrimEnd();
            if (trimmed.Length + 3 > width)
            {
                trimmed = trimmed.Substring(0, Mathf.Max(0, width - 3)).TrimEnd();
            }
            return trimmed + "...";
        }

        /// <summary>
        /// Leaves room for the trailing text and one space, but keeps at least one column.
        /// </summary>
        private static string TrimTitleForBox(string title, string trailing)
        {
            int width = Mathf.Max(1, MoonDetailBoxContentWidth - (trailing?.Length ?? 0) - 1);
            return TerminalText.Trim(title ?? string.Empty, width);
        }

        /// <summary>
        /// Spaces between a title and right-aligned text, so both end at column 58; at least one
        /// space.
        /// </summary>
        private static string BuildBoxGap(int consumed, string trailing)
        {
            return new string(' ', Mathf.Max(1, MoonDetailBoxContentWidth - consumed - (trailing?.Length ?? 0)));
        }

        private static MoonPanelLine BuildBoxRule()
        {
            return new MoonPanelLine(TerminalPalette.ChromeText(TerminalGlyphs.Rule(MoonDetailBoxWidth)), MoonPanelLineTone.Raw);
        }

        /// <summary>
        /// Joins coloured parts, skipping empty ones and cutting the part that reaches the
        /// 58-column limit by visible width. It then pads to 58 after the 2-column indent, so each
        /// line is 60 visible columns.
        /// </summary>
        private static MoonPanelLine BuildBoxLine(params (string Key, string Value)[] parts)
        {
            StringBuilder sb = new StringBuilder();
            int used = 0;
            foreach ((string Key, string Value) part in parts ?? Array.Empty<(string Key, string Value)>())
            {
                if (string.IsNullOrEmpty(part.Key))
                {
                    continue;
                }
                int remaining = MoonDetailBoxContentWidth - used;
                if (remaining <= 0)
                {
                    break;
                }
                int length = TerminalFuelSprite.VisibleLength(part.Key);
                string fitted = length > remaining ? TerminalFuelSprite.PadRightVisible(part.Key, remaining) : part.Key;
                sb.Append(TerminalPalette.Colorize(fitted, part.Value));
                used += Math.Min(length, remaining);
            }
            return new MoonPanelLine(new string(' ', MoonDetailIndentWidth) + sb + new string(' ', Mathf.Max(0, MoonDetailBoxContentWidth - used)), MoonPanelLineTone.Raw);
        }

        /// <summary>
        /// Pads to the width by visible columns; a width below 1 counts as 1.
        /// </summary>
        private static string PadPanelText(string content, int width)
        {
            int safeWidth = Mathf.Max(1, width);
            return TerminalFuelSprite.PadRightVisible(content ?? string.Empty, safeWidth);
        }

        private static string ColorMoonPanelLine(MoonPanelLine line)
        {
            return line.Tone == MoonPanelLineTone.Raw
                ? line.Text
                : TerminalPalette.Colorize(line.Text, ToneColor(line.Tone));
        }

        /// <summary>
        /// True when any route is the current one, or when its fuel quote marks its constellation
        /// as current; the quotes come from the per-build cache.
        /// </summary>
        private bool IsCurrentConstellation(ConstellationInfo constellation)
        {
            if (constellation?.Routes == null)
            {
                return false;
            }
            foreach (MoonRouteInfo route in constellation.Routes)
            {
                if (MoonDataProvider.IsCurrentRoute(route))
                {
                    return true;
                }
                ShipFuelQuote quote = GetFuelQuote(route);
                if (quote.FuelSystemAvailable && quote.IsCurrentConstellation)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fetched once per route index until _fuelQuotes is cleared. A null route gets the default
        /// quote, whose FuelSystemAvailable is false.
        /// </summary>
        private ShipFuelQuote GetFuelQuote(MoonRouteInfo route)
        {
            if (route == null)
            {
                return default(ShipFuelQuote);
            }
            ShipFuelQuote quote;
            if (!_fuelQuotes.TryGetValue(route.RouteIndex, out quote))
            {
                quote = MoonDataProvider.GetRouteFuelQuote(route);
                _fuelQuotes[route.RouteIndex] = quote;
            }
            return quote;
        }

        /// <summary>
        /// Zero or negative gives 0; otherwise up to three decimals with a dot whatever the locale,
        /// so 2.5 stays 2.5 and 1.23456 becomes 1.235.
        /// </summary>
        private static string FormatFuelAmount(float value)
        {
            return Mathf.Max(0f, value).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A Safe risk prints '-'. The lucky8 marker is added after a space only when it fits the
        /// 4-column cell: '-', a space and a one-column marker make 3; a 3-column label would need
        /// 5, so the marker is dropped. Only the label is tinted, and padding uses visible width.
        /// </summary>
        private static string FormatRiskCell(MoonRouteInfo route, bool colorize)
        {
            string risk = MoonDataProvider.FormatRisk(route != null ? route.Level : null);
            string rawLabel = risk == "Safe" ? "-" : TerminalText.Trim(risk, MoonRiskColumnWidth);
            string mark = route != null && Core.RouteMarkers.IsActive("lucky8", route.RouteIndex)
                ? TerminalFuelSprite.Lucky8IconMarkupOrFallback("8") : string.Empty;
            int markWidth = TerminalFuelSprite.VisibleLength(mark);
            if (markWidth > 0 && rawLabel.Length + 1 + markWidth > MoonRiskColumnWidth)
            {
                mark = string.Empty;
                markWidth = 0;
            }
            string padded = markWidth > 0 ? rawLabel + " " + mark : rawLabel;
            string padding = new string(' ', Mathf.Max(0, MoonRiskColumnWidth - TerminalFuelSprite.VisibleLength(padded)));
            string tintedLabel = colorize
                ? TerminalPalette.Colorize(rawLabel, TerminalPalette.RiskTier(risk))
                : rawLabel;
            return (markWidth > 0 ? tintedLabel + " " + mark : tintedLabel) + padding;
        }

        /// <summary>
        /// A store purchase waiting for confirm or deny, or a refit waiting for its confirming
        /// ENTER.
        /// </summary>
        private bool IsLedgerConfirmationPending
        {
            get { return _purchaseConfirmPending || _confirmRefitId != null; }
        }

        /// <summary>
        /// Records which entry the purchase is for, then sends the entry's submit text through the
        /// terminal's own parser via the queued submit.
        /// </summary>
        private void BuyStoreEntry(StoreEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            _purchaseEntry = entry;
            TerminalNode node = _terminal != null ? _terminal.currentNode : null;
            if (TerminalInputDriver.OwnsInput(node))
            {
                // The terminal is waiting for an answer to an order already placed there; never send entry.SubmitText,
                // which is an item name and would be read as a nonsensical order. Ask instead.
                string reply = node == _purchaseConfirmNode && _purchaseConfirmText != null
                    ? _purchaseConfirmText : PendingPromptText;
                // The prompt text is reused when the same node is still waiting, otherwise a
                // generic waiting text is shown with that node's option words.
                _purchaseConfirmNode = node;
                _purchaseConfirmText = reply;
                ApplyPurchaseReply(reply, true, OptionWord(node, ConfirmWord), OptionWord(node, DenyWord));
                return;
            }
            // Drive the terminal with the same text the player would type by hand; its
            // keyword / verb / noun parser does the rest.
            SubmitPurchaseText(entry.SubmitText);
        }

        /// <summary>
        /// Sends the node's confirm or deny word. Without a terminal the saved words are submitted.
        /// When the terminal no longer holds the prompt, the pending state and result are dropped
        /// and the store is reread instead.
        /// </summary>
        private void AnswerPendingPurchase(bool confirm)
        {
            if (_terminal == null)
            {
                SubmitPurchaseText(confirm ? (_purchaseConfirmWord ?? ConfirmWord) : (_purchaseDenyWord ?? DenyWord));
                return;
            }
            TerminalNode node = _terminal.currentNode;
            if (!TerminalInputDriver.OwnsInput(node))
            {
                // Something else has ended the prompt; there is nothing to answer, so
                // let the player read the ledger again.
                _purchaseConfirmPending = false;
                ClearLedgerResult();
                RefreshLedgerStore();
                Render();
                return;
            }
            SubmitPurchaseText(OptionWord(node, confirm ? ConfirmWord : DenyWord));
        }

        /// <summary>
        /// The text is remembered so ReadVanillaAnswer can find its echo; OnPurchaseNode receives
        /// the resulting node.
        /// </summary>
        private void SubmitPurchaseText(string text)
        {
            _purchaseSubmitText = text;
            QueueVanillaSubmit(text, OnPurchaseNode);
        }

        /// <summary>
        /// A null node means no answer. A confirmation node, or one that overrides options with at
        /// least one option, means the terminal now waits for a reply, so its node and text are
        /// kept for BuyStoreEntry to show again.
        /// </summary>
        private void OnPurchaseNode(TerminalNode node)
        {
            string text = node != null ? ReadVanillaAnswer() : NoAnswerText;
            bool pending = node != null && (node.isConfirmationNode
                || (node.overrideOptions && node.terminalOptions != null && node.terminalOptions.Length > 0));
            if (pending)
            {
                _purchaseConfirmNode = node;
                _purchaseConfirmText = text;
            }
            ApplyPurchaseReply(text, pending, OptionWord(node, ConfirmWord), OptionWord(node, DenyWord));
        }

        /// <summary>
        /// Stores the answer and the option words, falling back to confirm and deny when they are
        /// empty. A finished purchase rereads the store, so owned and stock states update before
        /// the render.
        /// </summary>
        internal void ApplyPurchaseReply(string text, bool isConfirmation, string confirmWord, string denyWord)
        {
            _purchaseText = string.IsNullOrEmpty(text) ? NoAnswerText : text;
            _purchaseConfirmPending = isConfirmation;
            _purchaseConfirmWord = string.IsNullOrEmpty(confirmWord) ? ConfirmWord : confirmWord;
            _purchaseDenyWord = string.IsNullOrEmpty(denyWord) ? DenyWord : denyWord;
            if (!isConfirmation)
            {
                RefreshLedgerStore();
            }
            Render();
        }

        private void RefreshLedgerStore()
        {
            if (!IsLedgerView)
            {
                return;
            }
            DiscoverStore();
            RebuildLedgerRows();
        }

        // Whatever the terminal has said after the purchase text, verbatim -- its price, its refusal, its receipt.
        private string ReadVanillaAnswer()
        {
            string text = _terminal != null && _terminal.screenText != null ? _terminal.screenText.text : null;
            if (string.IsNullOrEmpty(text))
            {
                return NoAnswerText;
            }
            if (!string.IsNullOrEmpty(_purchaseSubmitText))
            {
                string marker = BarPrefix + _purchaseSubmitText;
                int echo = text.IndexOf(marker, StringComparison.Ordinal);
                if (echo >= 0)
                {
                    text = text.Substring(echo + marker.Length);
                }
            }
            text = text.Trim();
            int prompt = text.LastIndexOf('\n');
            if (prompt >= 0 && text.Substring(prompt + 1).Trim() == ">")
            {
                text = text.Substring(0, prompt).TrimEnd();
            }
            return text.Length > 0 ? text : NoAnswerText;
        }

        /// <summary>
        /// Returns the node's own spelling of a matching option, compared case-insensitively, or
        /// the given word when none matches.
        /// </summary>
        private static string OptionWord(TerminalNode node, string word)
        {
            CompatibleNoun[] options = node != null ? node.terminalOptions : null;
            if (options != null)
            {
                for (int i = 0; i < options.Length; i++)
                {
                    TerminalKeyword noun = options[i] != null ? options[i].noun : null;
                    if (noun != null && string.Equals(noun.word, word, StringComparison.OrdinalIgnoreCase))
                    {
                        return noun.word;
                    }
                }
            }
            return word;
        }

        /// <summary>
        /// Passes _storeEntries itself, which CopyLedgerSource recognises and leaves in place.
        /// </summary>
        private void OpenStore()
        {
            DiscoverStore();
            RebuildStoreLedger(_storeEntries);
        }

        // Reads the store's data source afresh, so the list reflects entries added since the last look.
        private void DiscoverStore()
        {
            // Without a terminal the list keeps its previous contents.
            if (_storeEntries == null)
            {
                _storeEntries = new List<StoreEntry>();
            }
            if (_terminal == null)
            {
                return;
            }
            if (_shopData == null)
            {
                _shopData = new ShopDataProvider(_terminal);
                _storeOverrides = ShopDataProvider.ParseOverrides();
            }
            _shopData.Discover(_storeOverrides, _storeEntries);
        }

        /// <summary>
        /// Splits joined words, then formats each one: 'jet_pack' gives 'Jet Pack', 'WalkieTalkie'
        /// gives 'Walkie Talkie', 'pro-flashlight' gives 'Pro-Flashlight', and a short all-capital
        /// part such as 'TZP' stays as it is. Blank input gives 'Unknown'.
        /// </summary>
        private static string ToTitleCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }
            string[] words = SplitDisplayName(value)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 0
                ? "Unknown"
                : string.Join(" ", words.Select(FormatDisplayWord).ToArray());
        }

        /// <summary>
        /// Replaces underscores with spaces, collapses runs of spaces, and inserts a space wherever
        /// ShouldInsertDisplaySpace finds a word boundary.
        /// </summary>
        private static string SplitDisplayName(string value)
        {
            string source = TerminalText.SquashWhitespace(value).Trim();
            StringBuilder split = new StringBuilder(source.Length + 8);
            for (int i = 0; i < source.Length; i++)
            {
                char current = source[i] == '_' ? ' ' : source[i];
                char previous = i > 0 ? source[i - 1] : '\0';
                char next = i + 1 < source.Length ? source[i + 1] : '\0';
                if (current == ' ')
                {
                    if (split.Length > 0 && split[split.Length - 1] != ' ')
                    {
                        split.Append(' ');
                    }
                    continue;
                }
                if (split.Length > 0 && split[split.Length - 1] != ' '
                    && ShouldInsertDisplaySpace(previous, current, next))
                {
                    split.Append(' ');
                }
                split.Append(current);
            }
            return split.ToString().Trim();
        }

        /// <summary>
        /// Boundaries are letter to digit and back ('Item2' to 'Item 2'), lower to upper
        /// ('walkieTalkie'), and the last capital of a capital run before a lowercase letter
        /// ('TZPInhalant' to 'TZP Inhalant').
        /// </summary>
        private static bool ShouldInsertDisplaySpace(char previous, char current, char next)
        {
            if (previous == '\0' || char.IsWhiteSpace(previous) || char.IsWhiteSpace(current))
            {
                return false;
            }
            if (previous == '_' || current == '_')
            {
                return false;
            }
            if (char.IsDigit(current) && char.IsLetter(previous))
            {
                return true;
            }
            if (char.IsLetter(current) && char.IsDigit(previous))
            {
                return true;
            }
            return char.IsUpper(current) && char.IsLetter(previous)
                && (char.IsLower(previous) || char.IsUpper(previous) && next != '\0' && char.IsLower(next));
        }

        /// <summary>
        /// Formats the parts between '-' and '/' separately and keeps the separators.
        /// </summary>
        private static string FormatDisplayWord(string word)
        {
            StringBuilder formatted = new StringBuilder(word.Length);
            StringBuilder piece = new StringBuilder(word.Length);
            foreach (char character in word)
            {
                if (character == '-' || character == '/')
                {
                    formatted.Append(FormatDisplayPart(piece.ToString()));
                    piece.Length = 0;
                    formatted.Append(character);
                    continue;
                }
                piece.Append(character);
            }
            formatted.Append(FormatDisplayPart(piece.ToString()));
            return formatted.ToString();
        }

        /// <summary>
        /// A part with one to four letters, all capitals, is kept. Otherwise the first letter is
        /// capitalised and the rest lowered, so 'SHOVEL' becomes 'Shovel'. Non-letters are copied
        /// unchanged and do not count as the first letter.
        /// </summary>
        private static string FormatDisplayPart(string part)
        {
            if (string.IsNullOrEmpty(part))
            {
                return string.Empty;
            }
            int letters = part.Count(char.IsLetter);
            if (letters > 0 && letters <= 4 && part.Where(char.IsLetter).All(char.IsUpper))
            {
                return part;
            }
            StringBuilder formatted = new StringBuilder(part.Length);
            bool afterFirstLetter = false;
            foreach (char character in part)
            {
                if (!char.IsLetter(character))
                {
                    formatted.Append(character);
                    continue;
                }
                formatted.Append(afterFirstLetter ? char.ToLowerInvariant(character) : char.ToUpperInvariant(character));
                afterFirstLetter = true;
            }
            return formatted.ToString();
        }

        /// <summary>
        /// Tab hint indented two spaces, with the key in white and the words in chrome.
        /// </summary>
        internal static string BuildTabHint()
        {
            return "  " + TerminalPalette.WhiteText(TabKey)
                + TerminalPalette.ChromeText(TabVerb);
        }

        /// <summary>
        /// Line advance in ems of font size: the face line height scaled by faceScale / pointSize,
        /// plus line and paragraph spacing, which are in hundredths of an em. An invalid point size
        /// or scale counts the face line as 1. For FixtureRowPitchEm, 98.1 × 1 / 90 = 1.09, plus -8
        /// / 100, gives 1.01.
        /// </summary>
        internal static float RowPitchEm(float faceLineHeight, float facePointSize, float faceScale,
            float lineSpacing, float paragraphSpacing)
        {
            float faceLine = facePointSize > 0f && faceScale > 0f
                ? faceLineHeight * faceScale / facePointSize
                : 1f;
            return faceLine + (lineSpacing + paragraphSpacing) / 100f;
        }

        /// <summary>
        /// Ascent-to-descent height in ems of font size; 1 when the face size or scale is not
        /// positive.
        /// </summary>
        internal static float FaceExtentEm(float ascentLine, float descentLine, float facePointSize, float faceScale)
        {
            return facePointSize > 0f && faceScale > 0f
                ? (ascentLine - descentLine) * faceScale / facePointSize
                : 1f;
        }

        // Negative voffset pulls the tag's line down.
        internal static string BoxBottomDropTag(float rowPitchEm)
        {
            return "<voffset=-" + (2f * rowPitchEm).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "em>";
        }

        /// <summary>
        /// Row pitch used before any measurement exists.
        /// </summary>
        internal static readonly float FixtureRowPitchEm = RowPitchEm(98.1f, 90f, 1f, -8f, 0f);

        /// <summary>
        /// Draws the key hints, the gap rows and a box whose inner width fits the wider of the tab
        /// hint (20 columns) and the typing hints (22). The box is therefore 22 columns plus a
        /// space on each side inside its borders, the same in both modes, so switching to typing
        /// does not resize it.
        /// </summary>
        internal static string BuildHomePromptBlock(string barText, float rowPitchEm, int gapRows)
        {
            int contentWidth = TabKey.Length + TabVerb.Length;
            int contentSlots = Math.Max(contentWidth, KeyHintsWidth(TypingKeyHints()));
            bool typing = barText != null;

            StringBuilder prompt = new StringBuilder("  ");
            AppendKeyHints(prompt, typing ? TypingKeyHints() : HomeKeyHints());
            prompt.Append(Environment.NewLine);
            for (int i = 0; i < gapRows; i++)
            {
                prompt.Append(Environment.NewLine);
            }
            prompt.Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxTop(contentSlots + 2)));
            // While typing, the bottom border is drawn on the top border's row, rewound with
            // <pos=0> and dropped two row pitches. The next row draws the empty sides, then
            // rewinds again to write '> ' and the typed text inside them, so the block ends on the
            // typed row.
            if (typing)
            {
                prompt.Append("<pos=0>").Append("  ").Append(BoxBottomDropTag(rowPitchEm));
                prompt.Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxBottom(contentSlots + 2))).Append("</voffset>");
                prompt.Append("<line-height=100%>").Append(Environment.NewLine);
                prompt.Append("</line-height>").Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical));
                prompt.Append(' ').Append(new string(' ', contentSlots)).Append(' ');
                prompt.Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical));
                prompt.Append("<pos=0>").Append("    ").Append(BarPrefix).Append(barText);
                return prompt.ToString();
            }
            // The idle box writes the tab hint padded to the shared inner width on its middle row.
            prompt.Append(Environment.NewLine);
            prompt.Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical)).Append(' ');
            prompt.Append(TerminalPalette.WhiteText(TabKey))
                .Append(TerminalPalette.ChromeText(TabVerb))
                .Append(' ', contentSlots - contentWidth);
            prompt.Append(' ');
            prompt.Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxVertical));
            prompt.Append(Environment.NewLine);
            prompt.Append("  ").Append(TerminalPalette.ChromeText(TerminalGlyphs.BoxBottom(contentSlots + 2)));
            return prompt.ToString();
        }

        /// <summary>
        /// Two-space indent, then each key in white and its words in chrome, with three spaces
        /// between hints.
        /// </summary>
        internal static string BuildKeyHintFooter(params (string Key, string Value)[] hints)
        {
            StringBuilder text = new StringBuilder("  ");
            AppendKeyHints(text, hints);
            return text.ToString();
        }

        private static void AppendKeyHints(StringBuilder text, (string Key, string Value)[] hints)
        {
            for (int i = 0; i < hints.Length; i++)
            {
                text.Append(TerminalPalette.WhiteText(hints[i].Key));
                text.Append(TerminalPalette.ChromeText(
                    " " + hints[i].Value + (i < hints.Length - 1 ? MoonDetailSegmentGap : string.Empty)));
            }
        }

        /// <summary>
        /// Counts characters: key, space, words, and the three-space gap between hints. ('ENTER',
        /// 'run') and ('ESC', 'cancel') give 12 + 10 = 22.
        /// </summary>
        internal static int KeyHintsWidth((string Key, string Value)[] hints)
        {
            int width = 0;
            for (int i = 0; i < hints.Length; i++)
            {
                width += hints[i].Key.Length + 1 + hints[i].Value.Length
                    + (i < hints.Length - 1 ? MoonDetailSegmentGap.Length : 0);
            }
            return width;
        }

        /// <summary>
        /// The panel hint is offered only when there is a rail to switch to.
        /// </summary>
        internal static (string Key, string Value)[] MoonKeyHints(bool standalone)
        {
            var move = (TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move");
            var route = ("ENTER", "route");
            var back = ("ESC", "back");
            return standalone
                ? new[] { move, route, back }
                : new[] { move, (TerminalGlyphs.FocusLeft + TerminalGlyphs.FocusRight, "panel"), route, back };
        }

        internal static (string Key, string Value)[] UpgradeKeyHints()
        {
            return new[]
            {
                (TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move"),
                ("ENTER", "install"),
                ("ESC", "back"),
            };
        }

        internal static (string Key, string Value)[] StoreKeyHints()
        {
            return new[]
            {
                (TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move"),
                ("ENTER", "buy"),
                ("ESC", "back"),
            };
        }

        internal static (string Key, string Value)[] HomeKeyHints()
        {
            return new[]
            {
                (TerminalGlyphs.ArrowUp + TerminalGlyphs.ArrowDown, "move"),
                ("ENTER", "open"),
                ("TAB", "type"),
            };
        }

        internal static (string Key, string Value)[] TypingKeyHints()
        {
            return new[]
            {
                ("ENTER", "run"),
                ("ESC", "cancel"),
            };
        }

        /// <summary>
        /// Rereads store entries, refits and Mitezo rows before opening the upgrade ledger, so each
        /// visit shows the current state.
        /// </summary>
        private void OpenShipUpgrades()
        {
            DiscoverStore();
            ReadRefits();
            ReadLateGameUpgrades();
            RebuildUpgradeLedger(_storeEntries, _refits, _mitezoUpgrades);
        }

        /// <summary>
        /// UnsubscribeRefitResults, called from Clear, removes this handler again.
        /// </summary>
        private void SubscribeRefitResults()
        {
            ShipCommandController.RefitPurchaseResultReceived += OnRefitPurchaseResult;
        }

        private void UnsubscribeRefitResults()
        {
            ShipCommandController.RefitPurchaseResultReceived -= OnRefitPurchaseResult;
        }

        /// <summary>
        /// Fills the list through ShipUpgradeAdapter only when there is a terminal.
        /// </summary>
        private void ReadRefits()
        {
            if (_refits == null)
            {
                _refits = new List<ShipUpgradeRow>();
            }
            if (_terminal != null)
            {
                ShipUpgradeAdapter.ReadRefits(_refits);
            }
        }

        /// <summary>
        /// Per-level price lookup for AddRefitLevelRows; null when the adapter has no price for
        /// that level.
        /// </summary>
        private static Func<int, int?> RefitLevelPrice(ShipUpgradeId id)
        {
            return level => ShipUpgradeAdapter.TryGetLevelPrice(id, level, out int price) ? price : (int?)null;
        }

        /// <summary>
        /// Cleared and refilled on every call that has a terminal; without a binding the list stays
        /// empty.
        /// </summary>
        private void ReadLateGameUpgrades()
        {
            if (_mitezoUpgrades == null)
            {
                _mitezoUpgrades = new List<MitezoUpgradeRow>();
            }
            if (_terminal == null)
            {
                return;
            }
            _mitezoUpgrades.Clear();
            MitezoUpgradeSource source = BindLateGameUpgrades();
            source?.Read(_mitezoUpgrades);
        }

        /// <summary>
        /// Binds at most once per session, and the result, null or not, is cached. A plugin that is
        /// not loaded gives null without a warning; a loaded plugin whose API cannot be bound logs
        /// the warning once per process.
        /// </summary>
        private MitezoUpgradeSource BindLateGameUpgrades()
        {
            if (_mitezoBindAttempted)
            {
                return _mitezoSource;
            }
            _mitezoBindAttempted = true;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MitezoUpgradeSource.PluginGuid))
            {
                return null;
            }
            _mitezoSource = MitezoUpgradeSource.TryBind(AccessTools.TypeByName);
            if (_mitezoSource == null && !_mitezoBindFailureWarned)
            {
                _mitezoBindFailureWarned = true;
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Lategame Upgrades is loaded but its upgrade API (MoreShipUpgrades.API.UpgradeApi) could not be read; LATEGAME UPGRADES is not listed.");
            }
            return _mitezoSource;
        }

        /// <summary>
        /// Toggles a refit's level rows. Opening moves the cursor to the first requestable level,
        /// or to the first level row when none is requestable.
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
            int purchasable = -1;
            for (int i = 0; i < _rows.Count; i++)
            {
                LedgerRow row = _rows[i].Payload as LedgerRow;
                if (row == null || row.Refit?.Id != id || row.Level == null)
                {
                    continue;
                }
                if (purchasable < 0)
                {
                    purchasable = i;
                }
                if (row.Level.Value.Requestable)
                {
                    purchasable = i;
                    break;
                }
            }
            if (purchasable >= 0)
            {
                _selected = purchasable;
            }
            EnsureSelectionVisible();
        }

        /// <summary>
        /// Returns false when nothing is expanded, which lets Back fall through to leaving the
        /// page. Otherwise it hides the level rows and puts the cursor back on the refit's main
        /// row.
        /// </summary>
        private bool CollapseRefitDetail()
        {
            if (_expandedRefit == null)
            {
                return false;
            }
            ShipUpgradeId id = _expandedRefit.Value;
            _expandedRefit = null;
            ClearLedgerResult();
            RebuildLedgerRows();
            for (int i = 0; i < _rows.Count; i++)
            {
                LedgerRow row = _rows[i].Payload as LedgerRow;
                if (row != null && row.Refit?.Id == id && row.Level == null)
                {
                    _selected = i;
                    break;
                }
            }
            EnsureSelectionVisible();
            return true;
        }

        /// <summary>
        /// Buys through ShipUpgradeAdapter and plays the purchase sound when the returned text
        /// reads as success, keeping that text tied to this refit and level for the detail box. The
        /// SHIP section is expanded so the row stays visible, and refits are reread before
        /// rebuilding so level and status show the purchase.
        /// </summary>
        private void PurchaseRefit(ShipUpgradeId id, int level)
        {
            if (_terminal == null)
            {
                return;
            }
            string result = ShipUpgradeAdapter.Purchase(_terminal, id, level);
            if (IsPositiveShipUpgradePurchaseResult(result))
            {
                PlayShipUpgradePurchaseSound();
            }
            _expandedLedgerSections[(int)LedgerSection.Ship] = true;
            _refitResultId = id;
            _refitResultLevel = level;
            _refitResultText = result;
            ReadRefits();
            RebuildLedgerRows();
        }

        /// <summary>
        /// Handles results raised by ShipCommandController. The text replaces the shown result only
        /// when it is for the refit and level last bought here. Rows refresh only on the upgrade
        /// page, and errors are logged rather than passed back to whoever raised the event.
        /// </summary>
        private void OnRefitPurchaseResult(ShipUpgradeId id, int level, string text)
        {
            if (!IsActive)
            {
                return;
            }
            if (_refitResultId == id && _refitResultLevel == level)
            {
                _refitResultText = text;
            }
            if (_view != View.ShipUpgrades)
            {
                return;
            }
            try
            {
                ReadRefits();
                RebuildLedgerRows();
                Render();
            }
            catch (Exception error)
            {
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Showing the host's refit verdict failed: " + error.Message);
            }
        }

        /// <summary>
        /// Plays through the terminal's audio source, falling back to the HUD's UI audio. Failures
        /// are logged, and the purchase is unaffected.
        /// </summary>
        private void PlayShipUpgradePurchaseSound()
        {
            try
            {
                AudioClip clip = BuildShipUpgradePurchaseClip();
                AudioSource audio = _terminal != null ? _terminal.terminalAudio : null;
                if (audio == null && HUDManager.Instance != null)
                {
                    audio = HUDManager.Instance.UIAudio;
                }
                if (audio != null)
                {
                    audio.PlayOneShot(clip, 0.85f);
                }
            }
            catch (Exception error)
            {
                TerminalBootstrap.Log?.LogWarning("[ShipUpgrades] Purchase sound failed: " + error.Message);
            }
        }

        /// <summary>
        /// A 0.34 s mono clip at 44.1 kHz: 660 Hz for the first 0.16 s, then 880 Hz with its phase
        /// restarted, each with a second harmonic at 0.28. An 18 ms fade-in and an 80 ms fade-out
        /// shape it, and the 0.32 scale keeps the peak below about 0.41.
        /// </summary>
        private static AudioClip BuildShipUpgradePurchaseClip()
        {
            if (_shipUpgradePurchaseClip != null)
            {
                return _shipUpgradePurchaseClip;
            }
            int sampleRate = 44100;
            float duration = 0.34f;
            int samples = Mathf.CeilToInt(sampleRate * duration);
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float time = i / (float)sampleRate;
                float localTime = time < 0.16f ? time : time - 0.16f;
                float frequency = time < 0.16f ? 660f : 880f;
                float attack = Mathf.Clamp01(time / 0.018f);
                float release = Mathf.Clamp01((duration - time) / 0.08f);
                float envelope = attack * release;
                float tone = Mathf.Sin(2f * Mathf.PI * frequency * localTime)
                    + 0.28f * Mathf.Sin(4f * Mathf.PI * frequency * localTime);
                data[i] = tone * envelope * 0.32f;
            }
            _shipUpgradePurchaseClip = AudioClip.Create("MITEZOShipUpgradePurchase", samples, 1, sampleRate, false);
            _shipUpgradePurchaseClip.SetData(data, 0);
            return _shipUpgradePurchaseClip;
        }

        /// <summary>
        /// Success is judged from the text alone: it must contain 'installed', 'purchased' or
        /// 'request sent', in any letter case.
        /// </summary>
        private static bool IsPositiveShipUpgradePurchaseResult(string result)
        {
            if (string.IsNullOrWhiteSpace(result))
            {
                return false;
            }
            string lower = result.ToLowerInvariant();
            return lower.Contains("installed") || lower.Contains("purchased") || lower.Contains("request sent");
        }
    }
}
