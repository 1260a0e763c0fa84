/*
 * Adds the ship-upgrade rows to Clickable Terminal's store and routes their purchases around the
 * game's affordability check. Apply binds the plugin's types, fields and methods once, then
 * patches three methods. A postfix on StorePage.Sections appends rows to the ship upgrades section
 * and registers purchase facts in StorePage.About. A prefix on Terminal.LoadNewNodeIfAffordable
 * sends direct-purchase nodes straight to LoadNewNode, and a postfix on LoadNewNode opens a
 * CONFIRM window for typed answers. The patches read the statics that Bind fills, and they are
 * only applied when every binding succeeded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // Lists the ship-upgrade catalog in Clickable Terminal's store and shows its CONFIRM window
    // after a typed answer. Everything on the Clickable Terminal side is bound by reflection.
    internal static class ClickableTerminalStoreBridge
    {
        /// <summary>
        /// Both lookups include non-public members, so the plugin's members are found by name
        /// whatever their visibility.
        /// </summary>
        private const BindingFlags StaticMembers = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private const string LogPrefix = "[ShipUpgrades.ClickableTerminal] ";
        private const string WindowTitle = "CONFIRM";

        /// <summary>
        /// Keys of the warnings already logged, compared ordinally, so each key such as "rows" or
        /// "bind" logs at most once per process.
        /// </summary>
        private static readonly HashSet<string> Reported =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Scratch lists reused across Sections calls; Build clears Rows and ShipUpgradesRows
        /// clears Titles before filling them.
        /// </summary>
        private static readonly List<ShipUpgradeRow> Offered = new List<ShipUpgradeRow>();
        private static readonly List<ClickableTerminalUpgradeRows.Row> Rows =
            new List<ClickableTerminalUpgradeRows.Row>();
        private static readonly List<string> Titles = new List<string>();

        /// <summary>
        /// Set on the first real Apply call even if binding or patching then fails, so a later call
        /// neither retries nor patches twice.
        /// </summary>
        private static bool _attempted;

        /// <summary>
        /// Filled by Bind; any of these stays null when its lookup fails, and in that case Apply
        /// patches nothing, so the patch methods use them without null checks.
        /// </summary>
        private static Type _sectionType;
        private static Type _menuEntryType;
        private static Type _factsType;
        private static Type _targetType;
        private static Type _windowType;

        private static FieldInfo _about;

        private static FieldInfo _sectionGroup;
        private static FieldInfo _sectionTitle;
        private static FieldInfo _sectionRows;

        private static FieldInfo _entryLabel;
        private static FieldInfo _entrySub;
        private static FieldInfo _entryCommand;
        private static FieldInfo _entryDim;
        private static FieldInfo _entryCells;
        private static FieldInfo _entryKeys;

        private static FieldInfo _factsName;
        private static FieldInfo _factsText;
        private static FieldInfo _factsKind;
        private static FieldInfo _factsPrice;
        private static FieldInfo _factsTarget;

        private static FieldInfo _targetCommand;
        private static FieldInfo _targetPrice;
        private static FieldInfo _targetConfirm;

        private static FieldInfo _windowTitle;
        private static FieldInfo _windowText;
        private static PropertyInfo _windowOpen;
        private static MethodInfo _windowShow;
        private static MethodInfo _windowTidy;

        internal static void Apply(Harmony harmony)
        {
            // A null Harmony returns before _attempted is set, so a later call with an instance
            // can still run.
            if (_attempted || harmony == null) return;
            _attempted = true;

            try
            {
                var missing = new List<string>();
                // Bind and the two Terminal lookups add to the same list, so one warning names
                // every missing member.
                MethodInfo sections = Bind(missing);

                MethodInfo affordable = AccessTools.Method(
                    typeof(Terminal), "LoadNewNodeIfAffordable", new[] { typeof(TerminalNode) });
                MethodInfo loaded = AccessTools.Method(
                    typeof(Terminal), "LoadNewNode", new[] { typeof(TerminalNode) });
                if (affordable == null) missing.Add("Terminal.LoadNewNodeIfAffordable(TerminalNode)");
                if (loaded == null) missing.Add("Terminal.LoadNewNode(TerminalNode)");

                if (missing.Count > 0)
                {
                    Unsupported("its store has changed (missing " + string.Join(", ", missing) + ")");
                    return;
                }

                // A failure part-way through must not leave half a bridge running.
                var applied = new List<KeyValuePair<MethodBase, MethodInfo>>();
                try
                {
                    // Priorities: the Sections postfix uses Harmony's default 400, the prefix 800
                    // so it runs ahead of lower-priority prefixes, and the LoadNewNode postfix 0
                    // so it runs after other postfixes.
                    Patch(harmony, applied, sections, "SectionsPostfix", false, 400);
                    Patch(harmony, applied, affordable, "AffordablePrefix", true, 800);
                    Patch(harmony, applied, loaded, "LoadNewNodePostfix", false, 0);
                }
                catch (Exception exception)
                {
                    // Patch records an entry only after harmony.Patch returned, so only patches
                    // that took effect are removed, newest first; a failed unpatch is logged and
                    // the remaining ones are still tried.
                    for (int i = applied.Count - 1; i >= 0; i--)
                    {
                        try { harmony.Unpatch(applied[i].Key, applied[i].Value); }
                        catch (Exception unpatchException)
                        {
                            TerminalBootstrap.Log?.LogWarning(
                                LogPrefix + "Could not remove the patch on " + applied[i].Key.Name
                                + ": " + unpatchException.Message);
                        }
                    }

                    Unsupported("its store could not be patched (" + exception.Message + ")");
                }
            }
            catch (Exception exception)
            {
                // Errors thrown while binding share the one-time "bind" warning with the
                // missing-member case.
                Unsupported("its store could not be read (" + exception.Message + ")");
            }
        }

        // ----------------------------------------------------------- reflection

        private static MethodInfo Bind(List<string> missing)
        {
            PluginInfo pluginInfo;
            // A registered plugin without a live Instance counts as absent, since the assembly is
            // taken from the instance's type.
            Assembly clickableTerminal = Chainloader.PluginInfos.TryGetValue(
                ClickableTerminalCompat.PluginGuid, out pluginInfo) && pluginInfo?.Instance != null
                ? pluginInfo.Instance.GetType().Assembly
                : null;
            if (clickableTerminal == null)
            {
                missing.Add("plugin assembly");
                return null;
            }

            Type page = clickableTerminal.GetType("ClickableTerminal.StorePage");
            _menuEntryType = clickableTerminal.GetType("ClickableTerminal.MenuEntry");
            _targetType = clickableTerminal.GetType("ClickableTerminal.Target");
            _windowType = clickableTerminal.GetType("ClickableTerminal.Window");
            _sectionType = page?.GetNestedType("Section", BindingFlags.Public | BindingFlags.NonPublic);
            _factsType = page?.GetNestedType("Facts", BindingFlags.Public | BindingFlags.NonPublic);

            NeedType(page, "StorePage", missing);
            NeedType(_menuEntryType, "MenuEntry", missing);
            NeedType(_targetType, "Target", missing);
            NeedType(_windowType, "Window", missing);
            NeedType(_sectionType, "StorePage.Section", missing);
            NeedType(_factsType, "StorePage.Facts", missing);
            // The field and method checks below need these types, so they are skipped when any
            // type is missing.
            if (missing.Count > 0) return null;

            Type entryListType = typeof(List<>).MakeGenericType(_menuEntryType);
            MethodInfo sections = page.GetMethod(
                "Sections", StaticMembers, null, new[] { typeof(Terminal) }, null);
            // The return type must be exactly List<Section>, which lets the postfix treat __result
            // as an IList of sections.
            if (sections == null || sections.ReturnType != typeof(List<>).MakeGenericType(_sectionType))
                missing.Add("StorePage.Sections(Terminal)");

            _about = page.GetField("About", StaticMembers);
            // About must be a Dictionary<MenuEntry, Facts>; the postfix writes to it through the
            // non-generic IDictionary indexer.
            if (_about == null
                || _about.FieldType
                    != typeof(Dictionary<,>).MakeGenericType(_menuEntryType, _factsType))
                missing.Add("StorePage.About");

            // Each field must exist with exactly this declared type; a field of a base or derived
            // type counts as missing.
            _sectionGroup = Field(_sectionType, "Group", typeof(string), missing);
            _sectionTitle = Field(_sectionType, "Title", typeof(string), missing);
            _sectionRows = Field(_sectionType, "Rows", entryListType, missing);

            _entryLabel = Field(_menuEntryType, "Label", typeof(string), missing);
            _entrySub = Field(_menuEntryType, "Sub", typeof(string), missing);
            _entryCommand = Field(_menuEntryType, "Command", typeof(string), missing);
            _entryDim = Field(_menuEntryType, "Dim", typeof(bool), missing);
            _entryCells = Field(_menuEntryType, "Cells", typeof(string[]), missing);
            // Keys receives the label, owned level and price of each row as IComparable values.
            _entryKeys = Field(_menuEntryType, "Keys", typeof(IComparable[]), missing);

            _factsName = Field(_factsType, "Name", typeof(string), missing);
            _factsText = Field(_factsType, "Text", typeof(string), missing);
            _factsKind = Field(_factsType, "Kind", typeof(string), missing);
            _factsPrice = Field(_factsType, "Price", typeof(string), missing);
            _factsTarget = Field(_factsType, "Target", _targetType, missing);

            _targetCommand = Field(_targetType, "Command", typeof(string), missing);
            _targetPrice = Field(_targetType, "Price", typeof(int), missing);
            _targetConfirm = Field(_targetType, "Confirm", typeof(TerminalNode), missing);

            _windowTitle = Field(_windowType, "Title", typeof(string), missing);
            _windowText = Field(_windowType, "Text", typeof(string), missing);

            // Open must be a static property of type Window with a getter of any visibility; the
            // LoadNewNode postfix only checks its value for null.
            _windowOpen = _windowType.GetProperty("Open", StaticMembers);
            if (_windowOpen == null || _windowOpen.PropertyType != _windowType
                || _windowOpen.GetGetMethod(true) == null)
                missing.Add("Window.Open");

            _windowShow = _windowType.GetMethod("Show", StaticMembers, null, new[] { _windowType }, null);
            if (_windowShow == null) missing.Add("Window.Show(Window)");

            _windowTidy = _windowType.GetMethod("Tidy", StaticMembers, null,
                new[] { typeof(string), typeof(string) }, null);
            if (_windowTidy == null || _windowTidy.ReturnType != typeof(string))
                missing.Add("Window.Tidy(string, string)");

            // Every type the patches create with Activator.CreateInstance needs a parameterless
            // constructor, public or not.
            var types = new[] { _sectionType, _menuEntryType, _factsType, _targetType, _windowType };
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i].GetConstructor(InstanceMembers, null, Type.EmptyTypes, null) == null)
                    missing.Add(types[i].Name + "()");
            }

            return sections;
        }

        private static void NeedType(Type type, string name, List<string> missing)
        {
            if (type == null) missing.Add(name);
        }

        /// <summary>
        /// Returns an instance field of any visibility only when its declared type equals type;
        /// otherwise records "Owner.Name" in missing and returns null.
        /// </summary>
        private static FieldInfo Field(Type owner, string name, Type type, List<string> missing)
        {
            FieldInfo field = owner.GetField(name, InstanceMembers);
            if (field != null && field.FieldType == type) return field;

            missing.Add(owner.Name + "." + name);
            return null;
        }

        /// <summary>
        /// Finds the patch method on this class by name, applies it as a prefix or postfix with the
        /// given priority, and records the target and patch pair, which is what Harmony.Unpatch
        /// needs to remove just this patch.
        /// </summary>
        private static void Patch(
            Harmony harmony,
            List<KeyValuePair<MethodBase, MethodInfo>> applied,
            MethodBase original,
            string patchName,
            bool prefix,
            int priority)
        {
            MethodInfo method = AccessTools.Method(typeof(ClickableTerminalStoreBridge), patchName);
            var replacement = new HarmonyMethod(method) { priority = priority };
            if (prefix) harmony.Patch(original, prefix: replacement);
            else harmony.Patch(original, postfix: replacement);
            applied.Add(new KeyValuePair<MethodBase, MethodInfo>(original, method));
        }

        // --------------------------------------------------------------- patches

        private static void SectionsPostfix(Terminal __0, object __result)
        {
            try
            {
                // A null terminal or a result that is not an IList leaves the store unchanged.
                if (__0 == null || !(__result is IList sections)) return;

                IVanillaUpgradesHost host = VanillaUpgradesGameHost.Instance;
                // Without host state nothing is added, so the store shows no ship upgrade rows.
                if (!host.HasHostState) return;

                // Build turns the offered rows into store rows priced by the host's level prices
                // and dimmed against the terminal's current credits.
                VanillaUpgradesCommand.ReadOfferedRows(host, Offered);
                ClickableTerminalUpgradeRows.Build(
                    Offered, host.TryGetLevelPrice, __0.groupCredits, Rows);
                if (Rows.Count == 0) return;

                // Entries and facts are built in full before the store's collections are touched,
                // so an exception while building them leaves the section list and About unchanged.
                var entries = new List<object>(Rows.Count);
                var facts = new List<KeyValuePair<object, object>>();
                for (int i = 0; i < Rows.Count; i++)
                {
                    ClickableTerminalUpgradeRows.Row row = Rows[i];

                    object entry = Activator.CreateInstance(_menuEntryType, nonPublic: true);
                    _entryLabel.SetValue(entry, row.Label);
                    _entrySub.SetValue(entry, row.Sub);
                    _entryCommand.SetValue(entry, row.Command);
                    _entryDim.SetValue(entry, row.Dim);
                    // Cells hold the owned column then the price column, for example "1/3" and
                    // "$150".
                    _entryCells.SetValue(entry, new[] { row.OwnedCell, row.PriceCell });
                    _entryKeys.SetValue(entry, new IComparable[] { row.Label, row.OwnedLevel, row.Price });
                    entries.Add(entry);

                    // Every row is listed, but only buyable rows get Facts, whose Target carries
                    // the command, price and confirmation node.
                    if (!row.Buyable) continue;

                    TerminalNode node = VanillaUpgradesCommand.DirectPurchaseNode(
                        __0, row.Id, row.Level);
                    // A null node from DirectPurchaseNode leaves the row listed without a Facts
                    // entry.
                    if (node == null) continue;

                    object target = Activator.CreateInstance(_targetType, nonPublic: true);
                    _targetCommand.SetValue(target, row.Command);
                    _targetPrice.SetValue(target, row.Price);
                    _targetConfirm.SetValue(target, node);

                    object fact = Activator.CreateInstance(_factsType, nonPublic: true);
                    _factsName.SetValue(fact, row.Label);
                    _factsText.SetValue(fact, row.Text);
                    _factsKind.SetValue(fact, ClickableTerminalUpgradeRows.Kind);
                    _factsPrice.SetValue(fact, row.PriceCell);
                    _factsTarget.SetValue(fact, target);
                    facts.Add(new KeyValuePair<object, object>(entry, fact));
                }

                IList shipUpgrades = ShipUpgradesRows(sections);
                for (int i = 0; i < entries.Count; i++) shipUpgrades.Add(entries[i]);

                var about = (IDictionary)_about.GetValue(null);
                // Facts are keyed by the entry object itself, and the indexer overwrites an
                // existing key instead of throwing.
                for (int i = 0; i < facts.Count; i++) about[facts[i].Key] = facts[i].Value;
            }
            catch (Exception exception)
            {
                // A failure is logged once under "rows"; anything added before the exception stays
                // in the store.
                ReportOnce("rows", "Listing ShipSystems upgrades in ClickableTerminal's store failed; "
                    + "type UPGRADES and BUY <upgrade> instead: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the row list of the ship upgrades section, reusing the section
        /// FindShipUpgradesSection matches by title or inserting a new one at the index it returns
        /// in before.
        /// </summary>
        private static IList ShipUpgradesRows(IList sections)
        {
            Titles.Clear();
            // A null section contributes a null title, so Titles stays index-aligned with
            // sections.
            for (int i = 0; i < sections.Count; i++)
                Titles.Add(sections[i] != null ? _sectionTitle.GetValue(sections[i]) as string : null);

            // existing is the index of a matching section or negative; before is only used as the
            // insertion index when none matches.
            int existing = ClickableTerminalRules.FindShipUpgradesSection(Titles, out int before);
            object section;
            if (existing >= 0)
            {
                section = sections[existing];
            }
            else
            {
                section = Activator.CreateInstance(_sectionType, nonPublic: true);
                _sectionGroup.SetValue(section, "SHIP UPGRADES");
                _sectionTitle.SetValue(section, ClickableTerminalRules.ShipUpgradesSection);
                sections.Insert(before, section);
            }

            // A section with null Rows gets a fresh list of the field's own type, stored back so
            // later calls find it.
            if (!(_sectionRows.GetValue(section) is IList rows))
            {
                rows = (IList)Activator.CreateInstance(_sectionRows.FieldType);
                _sectionRows.SetValue(section, rows);
            }

            return rows;
        }

        /// <summary>
        /// For a node IsDirectPurchaseNode accepts, the original LoadNewNodeIfAffordable is skipped
        /// by returning false and the node is loaded with LoadNewNode, which also runs
        /// LoadNewNodePostfix; other nodes return true and take the game's normal path.
        /// </summary>
        private static bool AffordablePrefix(Terminal __instance, TerminalNode node)
        {
            if (!VanillaUpgradesCommand.IsDirectPurchaseNode(node)) return true;

            try
            {
                __instance.LoadNewNode(node);
            }
            catch (Exception exception)
            {
                ReportOnce("buy", "Buying a ShipSystems upgrade from ClickableTerminal's store failed: "
                    + exception.Message);
            }

            // False is returned even when LoadNewNode threw, so a direct-purchase node never
            // reaches the original method.
            return false;
        }

        /// <summary>
        /// After any node load, TypedAnswerText gives the answer to show or null for none. A
        /// CONFIRM window is only built when Window.Open is non-null, and its text is the answer
        /// passed through Window.Tidy together with the title.
        /// </summary>
        private static void LoadNewNodePostfix(Terminal __instance, TerminalNode node)
        {
            try
            {
                string answer = VanillaUpgradesCommand.TypedAnswerText(__instance, node);
                if (answer == null || _windowOpen.GetValue(null) == null) return;

                object window = Activator.CreateInstance(_windowType, nonPublic: true);
                _windowTitle.SetValue(window, WindowTitle);
                _windowText.SetValue(window, _windowTidy.Invoke(null, new object[] { answer, WindowTitle }));
                _windowShow.Invoke(null, new object[] { window });
            }
            catch (Exception exception)
            {
                ReportOnce("window", "Closing ClickableTerminal's CONFIRM window after a typed answer failed: "
                    + exception.Message);
            }
        }

        // ------------------------------------------------------------ reporting

        private static void Unsupported(string reason)
        {
            ReportOnce("bind", "ClickableTerminal " + ClickableTerminalCompat.Version + ": " + reason
                + "; ShipSystems upgrades are not listed in its store. Type UPGRADES and BUY <upgrade> instead.");
        }

        /// <summary>
        /// HashSet.Add returns false for a key already seen, so each key logs once; the key is
        /// recorded even when no log is available.
        /// </summary>
        private static void ReportOnce(string key, string message)
        {
            if (Reported.Add(key)) TerminalBootstrap.Log?.LogWarning(LogPrefix + message);
        }
    }
}
