/*
 * Adds a per-moon fuel cost to each row of a third-party terminal moon menu by putting a Harmony
 * postfix on the method that builds a row's menu name, reaching every foreign member through
 * reflection. EnsurePatched finds the needed types, fields and properties in a newly loaded
 * assembly, checks their shapes, and patches only when all of them are present. Postfix then reads
 * the row's level and menu item, strips any cost it added before, looks the cost up in the fuel
 * catalogue and rewrites the item's Suffix to fit a width budget measured on the terminal's text
 * component. Static state holds the reflected members, a key index over the current catalogue
 * snapshot, keys known to be missing, and a cached trailing-gap width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel.Economy;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Moons;
using ZENRIRIXCore.Terminal;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.ShipSystems.Fuel
{
    /// <summary>Adds MITEZO fuel cost to TerminalStuff Moons Plus rows without taking over its layout.</summary>
    internal static class MoonsPlusFuelLabelPatch
    {
        /// <summary>
        /// Each lookup adds Instance or Static to this, so members of either visibility are found.
        /// </summary>
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Set by Apply; until it is non-null, EnsurePatched returns without looking for the
        /// assembly.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// The assembly last inspected; EnsurePatched examines each loaded assembly at most once,
        /// whether or not its checks pass.
        /// </summary>
        private static Assembly _attemptedAssembly;
        /// <summary>
        /// Reflected members filled in by EnsurePatched; Postfix and PageShowsReel use them without
        /// null checks, relying on Postfix being patched in only after every shape check has
        /// passed.
        /// </summary>
        private static FieldInfo _level, _menuItem, _menu, _menuNode;
        private static PropertyInfo _name, _prefix, _suffix, _enabled, _reels, _showingReel;
        /// <summary>
        /// Comes from EnsurePatched's argument, or is found with FindObjectOfType the first time a
        /// row needs one.
        /// </summary>
        private static Terminal _terminal;
        /// <summary>
        /// Once-only flags, so install failures, render failures and the first compacted or omitted
        /// cost are each logged a single time.
        /// </summary>
        private static bool _reportedFailure;
        private static bool _reportedRenderFailure;
        private static bool _reportedFit;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so measuring the reel does not allocate for every
        /// row.
        /// </summary>
        private static readonly Vector3[] ReelCorners = new Vector3[4];
        // index the catalogue by key once per snapshot instead of scanning it for every row
        private static readonly Dictionary<string, MoonFuelCatalogueEntry> EntriesByKey = new Dictionary<string, MoonFuelCatalogueEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Keys still missing after a catalogue build in the current snapshot; ResolveCost skips
        /// rebuilding for them.
        /// </summary>
        private static readonly HashSet<string> MissedKeys = new HashSet<string>(StringComparer.Ordinal);
        private static IReadOnlyList<MoonFuelCatalogueEntry> _indexedMoons;
        /// <summary>
        /// -1 never equals a list count, so the first FindEntry call always builds the index.
        /// </summary>
        private static int _indexedCount = -1;
        // measured trailing gap, cached per screen and font size
        private static object _slackScreen;
        /// <summary>
        /// NaN never compares equal to a font size, so the first rendered row always measures the
        /// gap.
        /// </summary>
        private static float _slackFontSize = float.NaN;
        private static float _slack;

        /// <summary>
        /// Stores the Harmony instance and tries to patch right away; if the assembly is not loaded
        /// yet, nothing is recorded and a later EnsurePatched call can still patch.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            _harmony = harmony;
            EnsurePatched();
        }

        /// <summary>
        /// May be called many times. It acts only when a Harmony instance exists and the located
        /// assembly differs from the last one tried; the assembly is recorded before validation, so
        /// a failed check is not retried for that same assembly.
        /// </summary>
        internal static void EnsurePatched(Terminal terminal = null)
        {
            if (terminal != null) _terminal = terminal;
            if (_harmony == null) return;

            Assembly terminalStuff = MoonRowText.FindTerminalStuffAssembly();
            if (terminalStuff == null || terminalStuff == _attemptedAssembly) return;
            _attemptedAssembly = terminalStuff;
            try
            {
                Type moonInfoType = terminalStuff.GetType("TerminalStuff.MoonsTweaks.MoonInfo");
                Type moonsPlusType = terminalStuff.GetType("TerminalStuff.MoonsTweaks.MoonsPlus");
                MethodInfo target = moonInfoType?.GetMethod("AddToMenuName", BindingFlags.Instance | Members, null, Type.EmptyTypes, null);
                _level = moonInfoType?.GetField("Level", BindingFlags.Instance | Members);
                _menuItem = moonInfoType?.GetField("MenuItem", BindingFlags.Instance | Members);
                Type itemType = _menuItem?.FieldType;
                _name = itemType?.GetProperty("Name", BindingFlags.Instance | Members);
                _prefix = itemType?.GetProperty("Prefix", BindingFlags.Instance | Members);
                _suffix = itemType?.GetProperty("Suffix", BindingFlags.Instance | Members);
                _enabled = terminalStuff.GetType("TerminalStuff.Configs.Commands")?.GetProperty("TerminalMoonsPlus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _reels = terminalStuff.GetType("TerminalStuff.Configs.MoonsPlusConfig")?.GetProperty("ShowVideoReels", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _showingReel = moonsPlusType?.GetProperty("ShowingReel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _menu = moonsPlusType?.GetField("MoonsPlusMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _menuNode = _menu?.FieldType.GetField("MenuNode", BindingFlags.Instance | Members);
                // Need collects every absent or mis-shaped member, so a single warning lists all
                // the gaps instead of stopping at the first.
                List<string> missing = new List<string>();
                void Need(bool present, string member) { if (!present) missing.Add(member); }
                // The target must be the parameterless overload returning void; the postfix
                // therefore works only by changing state, here the item's Suffix.
                Need(target != null && target.ReturnType == typeof(void), "MoonInfo.AddToMenuName()");
                Need(_level?.FieldType == typeof(SelectableLevel), "MoonInfo.Level");
                Need(_menuItem != null, "MoonInfo.MenuItem");
                Need(MoonRowText.IsStringProperty(_name), "MoonMenuItem.Name");
                Need(MoonRowText.IsStringProperty(_prefix), "MoonMenuItem.Prefix");
                // Suffix must also be writable, because Postfix assigns the labelled text back to
                // it.
                Need(MoonRowText.IsStringProperty(_suffix) && _suffix.CanWrite, "MoonMenuItem.Suffix");
                Need(_enabled?.PropertyType == typeof(ConfigEntry<bool>), "Commands.TerminalMoonsPlus");
                Need(_reels?.PropertyType == typeof(ConfigEntry<bool>), "MoonsPlusConfig.ShowVideoReels");
                Need(_showingReel?.PropertyType == typeof(bool), "MoonsPlus.ShowingReel");
                Need(_menu != null, "MoonsPlus.MoonsPlusMenu");
                Need(_menuNode?.FieldType == typeof(TerminalNode), "BetterMenu.MenuNode");
                if (missing.Count > 0)
                {
                    ReportFailure(ref _reportedFailure, "Unsupported TerminalStuff Moons Plus API (missing " + string.Join(", ", missing) + "); Moons Plus rows show no fuel cost.");
                    return;
                }

                // Priority -100 is below Harmony's default, so this postfix runs after
                // default-priority postfixes and reads the Suffix they leave.
                _harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(MoonsPlusFuelLabelPatch), nameof(Postfix))) { priority = -100 });
                ShipSystemsBootstrap.Log?.LogInfo("[ShipSystems.MoonsPlus] Patched MoonInfo.AddToMenuName (fuel cost per moon row, reel-aware budget).");
            }
            catch (Exception e) { ReportFailure(ref _reportedFailure, "Could not install the moon-row fuel adapter: " + e.Message); }
        }

        /// <summary>
        /// Runs after each row's name is built. It reads and writes through the reflected members;
        /// any exception is logged once and swallowed, so the menu still renders without a cost.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                // A missing config entry or a false value leaves the row untouched, including any
                // label from an earlier pass.
                if (!(_enabled.GetValue(null) is ConfigEntry<bool> enabled) || enabled.Value != true) return;
                SelectableLevel level = _level.GetValue(__instance) as SelectableLevel;
                object item = _menuItem.GetValue(__instance);
                if (level == null || item == null) return;
                // Strip any cost this adapter added on a prior pass.
                string suffix = _suffix.GetValue(item) as string;
                string body = MoonsPlusFuelLabelFormatter.RemoveLabel(suffix);
                string name = _name.GetValue(item) as string;
                // Concealed rows carry no real author text, so a cost line would mark hidden content.
                string costText = MoonRowText.IsConcealed(name) ? null : ResolveCost(level);
                if (costText != null && _terminal == null) _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                TMP_Text screen = _terminal?.screenText?.textComponent;
                // With no cost to show or no screen to measure, only the old label is stripped;
                // the suffix is written back only when stripping changed its length.
                if (costText == null || screen == null)
                {
                    if (suffix != null && body.Length != suffix.Length) _suffix.SetValue(item, body);
                    return;
                }

                FuelTerminalSprite.Install(screen);
                // The left and right margins, with negatives treated as zero, come off both the
                // rect width and every measured width, so the two stay comparable.
                float margins = Mathf.Max(0f, screen.margin.x) + Mathf.Max(0f, screen.margin.z);
                // Preferred width of the text on one unbounded line, minus margins, never below
                // zero.
                float Width(string text) => Mathf.Max(0f, screen.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x - margins);
                float capacity = screen.rectTransform.rect.width - margins;
                float fit = capacity;
                // With reels enabled and the current page's node carrying a video, the row shares
                // space with the reel: a capacity of 600 gives a budget of 270.
                if ((_reels.GetValue(null) as ConfigEntry<bool>)?.Value == true && PageShowsReel())
                {
                    // Share the row with the reel; its left edge caps the budget while it shows.
                    fit *= 0.45f;
                    RectTransform reel = _terminal.terminalImage?.rectTransform;
                    // While the reel is actually showing, its left edge in screen-local x, less
                    // the screen's left edge and left margin, can cap the budget further: a reel
                    // left of -100 with xMin -300 and margin 10 gives 190, which replaces 270.
                    if (reel != null && (bool)_showingReel.GetValue(null))
                    {
                        reel.GetWorldCorners(ReelCorners);
                        float reelLeft = float.PositiveInfinity;
                        // The smallest x over all four corners is taken, so the left edge is found
                        // whatever the reel's rotation or flip.
                        for (int i = 0; i < ReelCorners.Length; i++)
                            reelLeft = Mathf.Min(reelLeft, screen.rectTransform.InverseTransformPoint(ReelCorners[i]).x);
                        fit = Mathf.Min(fit, reelLeft - screen.rectTransform.rect.xMin - Mathf.Max(0f, screen.margin.x));
                    }
                }

                // Measure the trailing gap once per screen and font size
                if (!ReferenceEquals(_slackScreen, screen) || screen.fontSize != _slackFontSize)
                {
                    _slackScreen = screen;
                    _slackFontSize = screen.fontSize;
                    // The width of two spaces, passed to AddLabel as the slack; it is measured
                    // again only when the screen object or its font size changes.
                    _slack = Width("  ");
                }

                // AddLabel builds the new suffix from the prefix, name, stripped body, icon and
                // cost text against the fit and capacity budgets, and reports whether the cost
                // fitted fully, was compacted or was left out, along with the width used and the
                // budget.
                _suffix.SetValue(item, MoonsPlusFuelLabelFormatter.AddLabel(_prefix.GetValue(item) as string, name, body,
                    FuelTerminalSprite.Icon, costText, fit, capacity, _slack, Width, out MoonsPlusFuelLabelFit result, out float used, out float budget));
                // Only the first compacted or omitted cost is logged, so rebuilding many rows does
                // not flood the log.
                if (result != MoonsPlusFuelLabelFit.Full && !_reportedFit)
                {
                    _reportedFit = true;
                    ShipSystemsBootstrap.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture, "[ShipSystems.MoonsPlus] A moon row's fuel cost was {0} to fit (row {1:0.#}, budget {2:0.#}).",
                        result == MoonsPlusFuelLabelFit.Compact ? "compacted" : "omitted", used, budget));
                }
            }
            catch (Exception e) { ReportFailure(ref _reportedRenderFailure, "Could not add the fuel cost to a moon row: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Returns the display cost for the named moon, or null when none should show.</summary>
        private static string ResolveCost(SelectableLevel level)
        {
            // Returns null when the moon-screen option or the fuel system is off, when the planet
            // name normalises to empty, when no catalogue entry is found, or when the entry is a
            // company moon.
            if (!Patches.ShowFuelOnMoonScreens || !ShipSystemsController.IsFuelSystemEnabled()) return null;

            string key = MoonFuelConfigKeys.NormalizeLookup(level.PlanetName);
            if (key.Length == 0) return null;

            MoonFuelCatalogueEntry entry = FindEntry(key);
            if (entry == null && !MissedKeys.Contains(key))
            {
                // Remember a miss so an unknown moon triggers at most one build per catalogue snapshot.
                MoonFuelCatalogue.EnsureBuilt("moons plus row");
                // FindEntry checks the snapshot again, so a build that publishes a new list is
                // indexed before this second lookup.
                entry = FindEntry(key);
                if (entry == null) MissedKeys.Add(key);
            }

            return entry == null || entry.IsCompanyMoon
                ? null
                : MoonsPlusFuelLabelFormatter.CostText(MoonFuelCatalogue.ResolveCatalogueCost(entry));
        }

        /// <summary>
        /// Rebuilds the key index whenever the catalogue list reference or its count has changed
        /// since the last build, then looks the key up in the index.
        /// </summary>
        private static MoonFuelCatalogueEntry FindEntry(string key)
        {
            // reference and count, so a cache swapped in place still invalidates the index
            IReadOnlyList<MoonFuelCatalogueEntry> current = MoonFuelCatalogue.DetectedMoons;
            if (!ReferenceEquals(current, _indexedMoons) || current.Count != _indexedCount)
            {
                EntriesByKey.Clear();
                // a swap may publish moons that now carry the name, so nothing is remembered across snapshots
                MissedKeys.Clear();
                for (int i = 0; i < current.Count; i++)
                    if (!EntriesByKey.ContainsKey(current[i].LookupKey)) EntriesByKey.Add(current[i].LookupKey, current[i]);
                _indexedMoons = current;
                _indexedCount = current.Count;
            }
            return EntriesByKey.TryGetValue(key, out MoonFuelCatalogueEntry entry) ? entry : null;
        }

        /// <summary>
        /// True only when the menu object exists and its node has a video clip; node != null uses
        /// Unity's equality, so a destroyed node also counts as absent.
        /// </summary>
        private static bool PageShowsReel()
        {
            object page = _menu.GetValue(null);
            return page != null && _menuNode.GetValue(page) is TerminalNode node && node != null && node.displayVideo != null;
        }

        /// <summary>
        /// The flag is passed by ref, so each kind of failure keeps its own once-only state.
        /// </summary>
        private static void ReportFailure(ref bool reported, string message)
        {
            if (reported) return;
            reported = true;
            ShipSystemsBootstrap.Log?.LogWarning("[ShipSystems.MoonsPlus] " + message);
        }
    }
}
