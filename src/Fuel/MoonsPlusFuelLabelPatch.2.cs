/*
 * Adds a fuel cost to each moon row of an external terminal moons menu by patching, through
 * reflection, the method that builds a row's menu name. EnsurePatched finds the external assembly,
 * resolves the fields and properties it needs and checks their types. It installs Postfix only
 * when every check passes, and it tries once per loaded assembly instance. Postfix strips any
 * earlier label from the row's suffix and resolves the moon's cost from the fuel catalogue. It
 * then measures text on the terminal's TextMeshPro screen and has MoonsPlusFuelLabelFormatter fit
 * the label into a width budget, which shrinks when a video reel shares the page. Reflection
 * handles, the terminal, a key index and a cached slack width live in static fields shared across
 * calls, and each kind of failure is logged once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel.Economy;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class MoonsPlusFuelLabelPatch
    {
        /// <summary>
        /// Every lookup adds Instance or Static to these flags, because reflection lookups that
        /// name neither find nothing.
        /// </summary>
        private const System.Reflection.BindingFlags Members =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Set by Apply. Until then EnsurePatched only records a terminal and returns, so early
        /// calls cannot patch.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// The assembly instance last tried, whether patching worked or not. EnsurePatched returns
        /// early while this matches, so one loaded assembly gets one attempt and at most one
        /// warning.
        /// </summary>
        private static Assembly _attemptedAssembly;
        /// <summary>
        /// Reflection handles filled by EnsurePatched. Postfix reads them without null checks
        /// because it is only patched in after all of them pass the type checks.
        /// </summary>
        private static FieldInfo _level;
        private static FieldInfo _menuItem;
        private static FieldInfo _menu;
        private static FieldInfo _menuNode;
        private static FieldInfo _displayVideo;
        private static PropertyInfo _name;
        private static PropertyInfo _prefix;
        private static PropertyInfo _suffix;
        private static PropertyInfo _enabled;
        private static PropertyInfo _reels;
        private static PropertyInfo _showingReel;
        /// <summary>
        /// Supplied through EnsurePatched or found by a scene search in Postfix the first time a
        /// cost needs a screen.
        /// </summary>
        private static Terminal _terminal;
        /// <summary>
        /// One-shot flags: ReportFailure flips the first two, and _reportedFit limits the fit
        /// notice to one log line.
        /// </summary>
        private static bool _reportedFailure;
        private static bool _reportedRenderFailure;
        private static bool _reportedFit;

        /// <summary>
        /// Identify the catalogue list that EntriesByKey was built from. The count of -1 makes the
        /// first FindEntry call build the index.
        /// </summary>
        private static IReadOnlyList<MoonFuelCatalogueEntry> _indexedMoons;
        private static int _indexedCount = -1;
        private static readonly Dictionary<string, MoonFuelCatalogueEntry> EntriesByKey =
            new Dictionary<string, MoonFuelCatalogueEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Lookup keys still missing after a catalogue rebuild, so a row for an unknown moon does
        /// not trigger a rebuild every time. FindEntry clears the set whenever it reindexes.
        /// </summary>
        private static readonly HashSet<string> MissedKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Slack cache, valid for one screen instance and font size. NaN never equals a real font
        /// size, so the first row always measures.
        /// </summary>
        private static object _slackScreen;
        private static float _slackFontSize = float.NaN;
        private static float _slack;

        /// <summary>
        /// Reused buffer for GetWorldCorners, so measuring a row allocates no array.
        /// </summary>
        private static readonly Vector3[] ReelCorners = new Vector3[4];

        internal static void Apply(Harmony harmony)
        {
            _harmony = harmony;
            EnsurePatched();
        }

        /// <summary>
        /// Safe to call repeatedly, for example once a terminal exists. If the external assembly is
        /// not loaded yet, it returns without recording an attempt, so a later call can still
        /// patch.
        /// </summary>
        internal static void EnsurePatched(Terminal terminal = null)
        {
            if (terminal != null)
            {
                _terminal = terminal;
            }

            if (_harmony == null)
            {
                return;
            }

            Assembly terminalStuffAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "darmuhsTerminalStuff");
            if (terminalStuffAssembly == null || terminalStuffAssembly == _attemptedAssembly)
            {
                return;
            }

            // Recorded before the try, so a failed or partial attempt is not repeated for this
            // assembly instance.
            _attemptedAssembly = terminalStuffAssembly;

            try
            {
                Type moonInfoType = terminalStuffAssembly.GetType("TerminalStuff.MoonsTweaks.MoonInfo");
                Type moonsPlusType = terminalStuffAssembly.GetType("TerminalStuff.MoonsTweaks.MoonsPlus");
                // Despite its name, this holds the patch target: the external parameterless
                // instance method. Postfix below is the method that runs after it.
                MethodInfo postfix = moonInfoType?.GetMethod(
                    "AddToMenuName",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                _level = moonInfoType?.GetField("Level", System.Reflection.BindingFlags.Instance | Members);
                _menuItem = moonInfoType?.GetField("MenuItem", System.Reflection.BindingFlags.Instance | Members);
                Type menuItemType = _menuItem?.FieldType;

                _name = menuItemType?.GetProperty("Name", System.Reflection.BindingFlags.Instance | Members);
                _prefix = menuItemType?.GetProperty("Prefix", System.Reflection.BindingFlags.Instance | Members);
                _suffix = menuItemType?.GetProperty("Suffix", System.Reflection.BindingFlags.Instance | Members);

                _enabled = terminalStuffAssembly.GetType("TerminalStuff.Configs.Commands")?.GetProperty(
                    "TerminalMoonsPlus",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                _reels = terminalStuffAssembly.GetType("TerminalStuff.Configs.MoonsPlusConfig")?.GetProperty(
                    "ShowVideoReels",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                _showingReel = moonsPlusType?.GetProperty(
                    "ShowingReel",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                _menu = moonsPlusType?.GetField(
                    "MoonsPlusMenu",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // MenuNode is looked up on the declared type of the static menu field, not on the
                // runtime object.
                _menuNode = _menu?.FieldType.GetField("MenuNode", System.Reflection.BindingFlags.Instance | Members);
                _displayVideo = typeof(TerminalNode).GetField("displayVideo", System.Reflection.BindingFlags.Instance | Members);

                List<string> missing = new List<string>();
                // Collects the names of missing or mistyped members, so one warning lists every
                // gap at once.
                void Need(bool present, string member)
                {
                    if (!present)
                    {
                        missing.Add(member);
                    }
                }

                Need(postfix != null && postfix.ReturnType == typeof(void), "MoonInfo.AddToMenuName()");
                Need(_level?.FieldType == typeof(SelectableLevel), "MoonInfo.Level");
                Need(_menuItem != null, "MoonInfo.MenuItem");
                Need(IsStringProperty(_name), "MoonMenuItem.Name");
                Need(IsStringProperty(_prefix), "MoonMenuItem.Prefix");
                // Suffix must also be writable, because Postfix stores the labelled suffix back
                // into it.
                Need(IsStringProperty(_suffix) && _suffix.CanWrite, "MoonMenuItem.Suffix");
                Need(_enabled?.PropertyType == typeof(BepInEx.Configuration.ConfigEntry<bool>), "Commands.TerminalMoonsPlus");
                Need(_reels?.PropertyType == typeof(BepInEx.Configuration.ConfigEntry<bool>), "MoonsPlusConfig.ShowVideoReels");
                Need(_showingReel?.PropertyType == typeof(bool), "MoonsPlus.ShowingReel");
                Need(_menu != null, "MoonsPlus.MoonsPlusMenu");
                Need(_menuNode?.FieldType == typeof(TerminalNode), "BetterMenu.MenuNode");
                Need(_displayVideo != null && typeof(UnityEngine.Object).IsAssignableFrom(_displayVideo.FieldType), "TerminalNode.displayVideo");

                if (missing.Count > 0)
                {
                    ReportFailure(
                        ref _reportedFailure,
                        "Unsupported TerminalStuff Moons Plus API (missing " + string.Join(", ", missing) + "); Moons Plus rows show no fuel cost.");
                    return;
                }

                // Priority -100 sits below Harmony's lowest named priority, so this postfix runs
                // after the others and sees any suffix they set.
                _harmony.Patch(
                    postfix,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(MoonsPlusFuelLabelPatch), nameof(Postfix))) { priority = -100 });
                ShipSystemsBootstrap.Log?.LogInfo("[ShipSystems.MoonsPlus] Patched MoonInfo.AddToMenuName (fuel cost per moon row, reel-aware budget).");
            }
            catch (Exception exception)
            {
                // Any reflection or patching exception ends the attempt. Because
                // _attemptedAssembly is already set, the same assembly is not retried.
                ReportFailure(ref _reportedFailure, "Could not install the moon-row fuel adapter: " + exception.Message);
            }
        }

        private static bool IsStringProperty(PropertyInfo property)
        {
            return property != null && property.CanRead && property.PropertyType == typeof(string) &&
                property.GetIndexParameters().Length == 0;
        }

        /// <summary>
        /// Runs after each row's menu name is built. It reads the level and menu item from the
        /// external MoonInfo instance and rewrites only the item's Suffix.
        /// </summary>
        private static void Postfix(object __instance)
        {
            try
            {
                // When the external menu feature is off, the suffix is left exactly as the
                // external code built it.
                if (!(_enabled.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> { Value: true }))
                {
                    return;
                }

                SelectableLevel level = _level.GetValue(__instance) as SelectableLevel;
                object item = _menuItem.GetValue(__instance);
                if (level == null || item == null)
                {
                    return;
                }

                string existing = _suffix.GetValue(item) as string;
                // Removing any earlier label first keeps repeated rebuilds of a row from stacking
                // labels.
                string baseSuffix = MoonsPlusFuelLabelFormatter.RemoveLabel(existing);
                string moonName = _name.GetValue(item) as string;
                // Concealed rows never get a cost, so a hidden moon's price is not shown.
                string cost = IsConcealed(moonName) ? null : ResolveCost(level);
                if (cost != null && _terminal == null)
                {
                    _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                }

                TMPro.TMP_Text screen = _terminal?.screenText?.textComponent;

                if (cost == null || screen == null)
                {
                    // Writes the stripped suffix back only when something was actually removed, so
                    // an unlabelled row is not touched.
                    if (existing != null && baseSuffix.Length != existing.Length)
                    {
                        _suffix.SetValue(item, baseSuffix);
                    }

                    return;
                }

                // The icon is installed on this screen before measuring, because the label and its
                // width include the icon.
                FuelTerminalSprite.Install(screen);

                // margin.x is the left inset and margin.z the right one; negative values count as
                // zero.
                float margins = Mathf.Max(0f, screen.margin.x) + Mathf.Max(0f, screen.margin.z);

                // Unbounded preferred width of the text minus the margins, never below zero.
                float ProbeWidth(string text)
                {
                    return Mathf.Max(0f, screen.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x - margins);
                }

                // For example, a 800-unit rect with 10-unit margins on each side gives a limit of
                // 780.
                float widthLimit = screen.rectTransform.rect.width - margins;
                float budget = widthLimit;
                // With reels enabled and a video on this page, the budget drops to 45%, for
                // example 780 to 351. While a reel is showing, it is further capped by the gap
                // between the text's left margin and the reel's left edge.
                if (_reels.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> { Value: true } &&
                    PageShowsReel())
                {
                    budget *= 0.45f;
                    RectTransform image = _terminal.terminalImage?.rectTransform;
                    if (image != null && (bool)_showingReel.GetValue(null))
                    {
                        // The corners are taken in world space and mapped into the screen rect's
                        // local space, and the smallest x becomes the reel's left edge in the same
                        // units as the rect.
                        image.GetWorldCorners(ReelCorners);
                        float reelLeft = float.PositiveInfinity;
                        for (int corner = 0; corner < ReelCorners.Length; corner++)
                        {
                            reelLeft = Mathf.Min(reelLeft, screen.rectTransform.InverseTransformPoint(ReelCorners[corner]).x);
                        }

                        float available = reelLeft - screen.rectTransform.rect.xMin - Mathf.Max(0f, screen.margin.x);
                        budget = Mathf.Min(budget, available);
                    }
                }

                // The width of two spaces is measured again only when the screen instance or its
                // font size changes.
                if (!ReferenceEquals(_slackScreen, screen) || screen.fontSize != _slackFontSize)
                {
                    _slackScreen = screen;
                    _slackFontSize = screen.fontSize;
                    _slack = ProbeWidth("  ");
                }

                MoonsPlusFuelLabelFit fit;
                float used;
                float availableFit;
                // The formatter receives the row pieces, the icon, the cost, both widths, the
                // slack and the probe. It returns the suffix to store and reports whether the cost
                // fit fully, compactly or not at all, with the widths it compared.
                string candidate = MoonsPlusFuelLabelFormatter.AddLabel(
                    _prefix.GetValue(item) as string,
                    moonName,
                    baseSuffix,
                    FuelTerminalSprite.Icon,
                    cost,
                    budget,
                    widthLimit,
                    _slack,
                    ProbeWidth,
                    out fit,
                    out used,
                    out availableFit);
                _suffix.SetValue(item, candidate);

                if (fit != MoonsPlusFuelLabelFit.Full && !_reportedFit)
                {
                    _reportedFit = true;
                    ShipSystemsBootstrap.Log?.LogInfo(string.Format(
                        CultureInfo.InvariantCulture,
                        "[ShipSystems.MoonsPlus] A moon row's fuel cost was {0} to fit (row {1:0.#}, budget {2:0.#}).",
                        fit == MoonsPlusFuelLabelFit.Compact ? "compacted" : "omitted",
                        used,
                        availableFit));
                }
            }
            catch (Exception exception)
            {
                // An adapter must never break a vanilla terminal page.
                ReportFailure(ref _reportedRenderFailure, "Could not add the fuel cost to a moon row: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Returns null, meaning no label, when moon-screen fuel display or the fuel system is off,
        /// when the planet name normalizes to empty, when no catalogue entry is found, or for a
        /// company moon.
        /// </summary>
        private static string ResolveCost(SelectableLevel level)
        {
            if (!Layout.Patches.ShowFuelOnMoonScreens || !Layout.ShipSystemsController.IsFuelSystemEnabled())
            {
                return null;
            }

            string key = MoonFuelConfigKeys.NormalizeLookup(level.PlanetName);
            if (key.Length == 0)
            {
                return null;
            }

            MoonFuelCatalogueEntry entry = FindEntry(key);
            // On a first miss the catalogue is built and searched once more. A second miss is
            // remembered, so later rows for that key skip the rebuild.
            if (entry == null && !MissedKeys.Contains(key))
            {
                MoonFuelCatalogue.EnsureBuilt("moons plus row");
                entry = FindEntry(key);
                if (entry == null)
                {
                    MissedKeys.Add(key);
                }
            }

            if (entry == null || entry.IsCompanyMoon)
            {
                return null;
            }

            return MoonsPlusFuelLabelFormatter.CostText(MoonFuelCatalogue.ResolveCatalogueCost(entry));
        }

        /// <summary>
        /// Reindexes when the catalogue list instance or its count changes. For duplicate lookup
        /// keys the first entry in list order wins.
        /// </summary>
        private static MoonFuelCatalogueEntry FindEntry(string key)
        {
            IReadOnlyList<MoonFuelCatalogueEntry> moons = MoonFuelCatalogue.DetectedMoons;
            if (!ReferenceEquals(moons, _indexedMoons) || moons.Count != _indexedCount)
            {
                EntriesByKey.Clear();
                MissedKeys.Clear();
                for (int i = 0; i < moons.Count; i++)
                {
                    if (!EntriesByKey.ContainsKey(moons[i].LookupKey))
                    {
                        EntriesByKey.Add(moons[i].LookupKey, moons[i]);
                    }
                }

                _indexedMoons = moons;
                _indexedCount = moons.Count;
            }

            return EntriesByKey.TryGetValue(key, out MoonFuelCatalogueEntry entry) ? entry : null;
        }

        /// <summary>
        /// True only when the menu's node has a display video. The cast to UnityEngine.Object
        /// applies Unity's null check, so a destroyed video counts as none.
        /// </summary>
        private static bool PageShowsReel()
        {
            object menu = _menu.GetValue(null);
            TerminalNode node = menu == null ? null : _menuNode.GetValue(menu) as TerminalNode;
            return node != null && _displayVideo.GetValue(node) as UnityEngine.Object != null;
        }

        private static bool IsConcealed(string name)
        {
            // Empty names and the two bracketed placeholder names are treated as hidden rows.
            return string.IsNullOrEmpty(name) || name == "[ ??? ]" || name == "[ROUTE LOCKED]";
        }

        /// <summary>
        /// Logs a warning only the first time for the given flag, which stays set for the rest of
        /// the session.
        /// </summary>
        private static void ReportFailure(ref bool reported, string message)
        {
            if (reported)
            {
                return;
            }

            reported = true;
            ShipSystemsBootstrap.Log?.LogWarning("[ShipSystems.MoonsPlus] " + message);
        }
    }
}
