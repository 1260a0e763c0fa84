/*
 * Reads and drives another BepInEx plugin's constellation data purely through reflection, so its
 * assembly is never referenced at compile time. Bind resolves that plugin's types, static fields,
 * properties and methods once. InstallPagePatch then adds a Harmony prefix to its page loader, so
 * the page can be skipped while this code routes. TryReadSnapshot projects the plugin's mapper
 * list into immutable LiveConstellation records through Map, and Listed filters those for display;
 * TryRouteConstellation finds a mapper by name and calls the plugin's travel method through
 * RouteThrough. PublishCommandWords hands the words that open the plugin's page to the keyword
 * classifier. Any reflection failure calls Disable, which sets a shared flag so IsAvailable turns
 * false and each live entry point falls back to its empty or failure result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.ShipTerminal;

namespace TelviVia.ShipSystems.Layout
{
    // Everything that touches a LethalConstellations type lives in this file:
    // the constellation registry, the constellation move, and the suppression
    // of the mod's own page while this bridge routes.
    internal static class ConstellationsModBridge
    {
        // Types and members are resolved by name, so the plugin's assembly is
        // never referenced directly.
        private const string CollectionsTypeName = "LethalConstellations.PluginCore.Collections";
        private const string ClassMapperTypeName = "LethalConstellations.PluginCore.ClassMapper";
        private const string LevelStuffTypeName = "LethalConstellations.PluginCore.LevelStuff";
        private const string MenuStuffTypeName = "LethalConstellations.PluginCore.MenuStuff";
        private const string ConfigurationTypeName = "LethalConstellations.ConfigManager.Configuration";

        /// <summary>
        /// Instance member names on the mapper type and its nested level objects; ResolveMember
        /// accepts either a field or a readable property for each.
        /// </summary>
        private const string NameMember = "consName";
        private const string MoonsMember = "constelMoons";
        private const string StayHiddenMoonsMember = "stayHiddenMoons";
        private const string BuyOnceMember = "buyOnce";
        private const string DefaultMoonMember = "defaultMoon";
        private const string DefaultMoonLevelMember = "defaultMoonLevel";
        /// <summary>
        /// SelectableLevel and levelID sit one and two hops below defaultMoonLevel, not on the
        /// mapper itself, which is why they are absent from MapperMembers.
        /// </summary>
        private const string SelectableLevelMember = "SelectableLevel";
        private const string LevelIdMember = "levelID";
        private const string HiddenMember = "isHidden";
        private const string LockedMember = "isLocked";
        private const string OneTimePurchaseMember = "oneTimePurchase";
        private const string CanRouteCompanyMember = "canRouteCompany";
        private const string InfoTextMember = "infoText";
        private const string ShortcutsMember = "shortcutList";

        // Every ClassMapper member this bridge reads, checked once at bind time.
        private static readonly string[] MapperMembers = new string[]
        {
            NameMember, MoonsMember, StayHiddenMoonsMember, BuyOnceMember, DefaultMoonMember,
            DefaultMoonLevelMember, HiddenMember, LockedMember, OneTimePurchaseMember,
            CanRouteCompanyMember, InfoTextMember, ShortcutsMember,
        };

        /// <summary>
        /// Static lookups include non-public members, so the plugin's collections, menu and config
        /// members are found whatever their access modifier.
        /// </summary>
        private const BindingFlags StaticMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// DeclaredOnly limits each lookup to one type, so ResolveMember walks the base chain
        /// itself.
        /// </summary>
        private const BindingFlags DeclaredInstanceMembers =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Shared empty list returned for absent or blank word lists, so callers can count and
        /// index without null checks.
        /// </summary>
        private static readonly IReadOnlyList<string> NoWords = Array.AsReadOnly(Array.Empty<string>());

        /// <summary>
        /// _bindAttempted makes Bind do its lookups at most once; _bound remembers whether that
        /// single attempt succeeded.
        /// </summary>
        private static bool _bindAttempted;
        private static bool _bound;
        /// <summary>
        /// _pagePatched turns true only after the Harmony patch is applied, and together with
        /// _disabled it decides IsAvailable.
        /// </summary>
        private static bool _pagePatched;
        /// <summary>
        /// Only ever set to true, so after any failure the bridge stays off for the rest of the
        /// session.
        /// </summary>
        private static bool _disabled;
        /// <summary>
        /// Limits Disable to one logged warning even when several later calls fail.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Reflection handles filled by Bind; the live entry points dereference them only after
        /// IsAvailable is true, which requires a successful Bind.
        /// </summary>
        private static FieldInfo _constellationStuff;
        private static FieldInfo _displayConstellations;
        private static FieldInfo _currentConstellation;
        private static FieldInfo _constellationsWord;
        private static FieldInfo _constellationWord;
        private static FieldInfo _constellationsMenu;
        /// <summary>
        /// Either a FieldInfo or a PropertyInfo on the menu object's type; ReadAcceptAnything and
        /// WriteAcceptAnything branch on which one it is.
        /// </summary>
        private static MemberInfo _acceptAnything;
        private static MethodInfo _getConstPrice;
        private static MethodInfo _travelToNewConstellation;
        private static MethodInfo _loadSpecial;
        private static PropertyInfo _hideUnaffordable;
        private static PropertyInfo _constellationsShortcuts;

        /// <summary>
        /// Per-type cache of resolved instance members keyed by name, filled by ResolveMember, so
        /// each member name is searched by reflection once per runtime type.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> MemberCache =
            new Dictionary<Type, Dictionary<string, MemberInfo>>();

        // GetConstPrice is static and takes exactly one argument, so the
        // argument array is reused.
        private static readonly object[] PriceArguments = new object[1];

        // Cached delegates for Map and RouteThrough.
        private static readonly Func<object, int> LivePriceOf = LivePrice;
        private static readonly Func<string, bool> LockedByQuota = IsLockedByQuota;

        /// <summary>
        /// Every live entry point checks this first and returns its empty or failure result when it
        /// is false.
        /// </summary>
        internal static bool IsAvailable
        {
            get { return _pagePatched && !_disabled; }
        }

        /// <summary>
        /// Set by RouteThrough only around the travel call; LoadSpecialPrefix reads it to decide
        /// whether the plugin's own page load runs.
        /// </summary>
        internal static bool SuppressingModPage { get; private set; }

        /// <summary>
        /// Binds on first use, then patches the plugin's LoadSpecial with LoadSpecialPrefix.
        /// Returns without effect when already patched, disabled, given no Harmony instance or when
        /// the plugin is not installed; a failed Bind or Patch leaves IsAvailable false.
        /// </summary>
        internal static void InstallPagePatch(Harmony harmony)
        {
            if (_pagePatched || _disabled || harmony == null || !ConstellationsModCompat.Installed)
            {
                return;
            }

            if (!Bind())
            {
                return;
            }

            try
            {
                // Looked up with non-public flags because the prefix is internal rather than
                // public.
                MethodInfo prefix = typeof(ConstellationsModBridge).GetMethod(
                    "LoadSpecialPrefix", StaticMembers);
                harmony.Patch(_loadSpecial, prefix: new HarmonyMethod(prefix));
                // Set only after Patch returns, so IsAvailable never reports true for a patch that
                // was not installed.
                _pagePatched = true;

                ShipSystemsBootstrap.Log?.LogInfo(
                    "[ShipSystems.Constellations] LethalConstellations bound; the custom terminal reads and routes its constellations.");
            }
            catch (Exception e)
            {
                Disable("its terminal page could not be patched", e);
            }
        }

        /// <summary>
        /// Harmony prefix on LoadSpecial: returning false skips the original method, so the
        /// plugin's page does not load while SuppressingModPage is set and loads normally
        /// otherwise.
        /// </summary>
        internal static bool LoadSpecialPrefix()
        {
            return !SuppressingModPage;
        }

        // Any throw before completion reports false and disables the bridge.
        internal static bool TryReadSnapshot(out LiveSnapshot snapshot)
        {
            snapshot = null;
            if (!IsAvailable)
            {
                return false;
            }

            try
            {
                // A null current name becomes empty, which Map treats as matching no
                // constellation.
                string current = (string)_currentConstellation.GetValue(null) ?? string.Empty;
                // The config entry may be null; the snapshot then reports unaffordable
                // constellations as shown.
                ConfigEntry<bool> hideUnaffordable = (ConfigEntry<bool>)_hideUnaffordable.GetValue(null);
                // Prices come from the plugin's GetConstPrice, and lock state also comes from this
                // code's unlock rules, both through the cached delegates.
                List<LiveConstellation> constellations = Map(
                    (IEnumerable)_constellationStuff.GetValue(null), current, LivePriceOf, LockedByQuota);
                // The list is wrapped read-only so snapshot consumers cannot change it.
                snapshot = new LiveSnapshot(constellations.AsReadOnly(), current,
                    hideUnaffordable != null && hideUnaffordable.Value,
                    (string)_constellationWord.GetValue(null) ?? string.Empty);
                return true;
            }
            catch (Exception e)
            {
                Disable("its constellations could not be read", e);
                snapshot = null;
                return false;
            }
        }

        // Pure projection; never writes. `mappers` is the ConstellationStuff
        // list, `current` the current constellation's name, and
        // `priceOf`/`lockedByUs` supply price and lock state.
        internal static List<LiveConstellation> Map(
            IEnumerable mappers, string current, Func<object, int> priceOf, Func<string, bool> lockedByUs)
        {
            // Both callbacks are checked before the null-list case, so a missing callback fails
            // even when there is nothing to map.
            if (priceOf == null)
            {
                throw new ArgumentNullException("priceOf");
            }
            if (lockedByUs == null)
            {
                throw new ArgumentNullException("lockedByUs");
            }

            List<LiveConstellation> result = new List<LiveConstellation>();
            // A null list yields an empty result rather than an error.
            if (mappers == null)
            {
                return result;
            }

            // IsCurrent is only set on the first name match.
            string wanted = (current ?? string.Empty).Trim();
            bool found = false;
            // Each non-null mapper gives one entry in source order; null entries are skipped, so
            // result positions can differ from the source list's indices that RouteThrough uses.
            foreach (object raw in mappers)
            {
                if (raw == null)
                {
                    continue;
                }

                // Names are trimmed and compared case-insensitively, so ' Alpha ' matches a
                // current name of 'ALPHA'.
                string name = ReadString(raw, NameMember).Trim();
                // An empty wanted name never matches, and once found is true no later duplicate is
                // marked. Example: current 'A' with mappers named 'a' then 'A' marks only the
                // first.
                bool isCurrent = !found && wanted.Length > 0
                                 && string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase);
                found |= isCurrent;

                // An entry is locked if the plugin says so or lockedByUs does; moons keep their
                // case while shortcuts are lower-cased. ReadBool unboxes directly, so a null or
                // non-bool member throws out of Map.
                result.Add(new LiveConstellation(
                    name,
                    ReadWords(raw, MoonsMember, false),
                    ReadWords(raw, StayHiddenMoonsMember, false),
                    priceOf(raw),
                    ReadBool(raw, HiddenMember),
                    ReadBool(raw, LockedMember) || lockedByUs(name),
                    ReadString(raw, DefaultMoonMember).Trim(),
                    ReadDefaultLevelId(raw),
                    isCurrent,
                    ReadBool(raw, CanRouteCompanyMember),
                    ReadBool(raw, BuyOnceMember),
                    ReadBool(raw, OneTimePurchaseMember),
                    ReadString(raw, InfoTextMember),
                    ReadWords(raw, ShortcutsMember, true)));
            }

            return result;
        }

        // Listed entries are not hidden, have a moon to route to
        // (DefaultLevelId >= 0), and are affordable unless unaffordable ones
        // are shown or the entry is the current constellation.
        internal static List<LiveConstellation> Listed(
            IReadOnlyList<LiveConstellation> constellations, bool hideUnaffordable,
            int credits, bool fuelOnlyTravelActive)
        {
            List<LiveConstellation> listed = new List<LiveConstellation>();
            // A null list gives an empty result.
            if (constellations == null)
            {
                return listed;
            }

            for (int i = 0; i < constellations.Count; i++)
            {
                LiveConstellation constellation = constellations[i];
                // Hidden entries and those with no routable moon are dropped whatever the credits.
                if (constellation == null || constellation.IsHidden || constellation.DefaultLevelId < 0)
                {
                    continue;
                }

                // Uses the fuel-adjusted price, and always keeps the current constellation.
                // Example: price 300, credits 250, hiding on: dropped unless it is current or the
                // effective price comes to 250 or less.
                if (hideUnaffordable && !constellation.IsCurrent
                    && EffectivePrice(constellation.Price, fuelOnlyTravelActive) > credits)
                {
                    continue;
                }

                listed.Add(constellation);
            }

            return listed;
        }

        /// <summary>
        /// Delegates to the fuel policy, which computes the credit cost from the base price and
        /// whether fuel-only travel is on.
        /// </summary>
        internal static int EffectivePrice(int price, bool fuelOnlyTravelActive)
        {
            return FuelOnlyTravelPolicy.EffectiveRouteCredits(price, fuelOnlyTravelActive);
        }

        /// <summary>
        /// A null constellation costs 0; otherwise the fuel-only state is read from the controller
        /// at call time.
        /// </summary>
        internal static int EffectivePrice(LiveConstellation constellation)
        {
            return constellation == null ? 0 : EffectivePrice(constellation.Price, ShipSystemsController.IsFuelOnlyTravelActive());
        }

        // MenuStuff.ConstellationsMenu.acceptAnything is read before the
        // travel call and restored to that value afterwards.
        internal static bool TryRouteConstellation(string name, out string failureText)
        {
            if (!IsAvailable)
            {
                failureText = "Constellation routing is unavailable.";
                return false;
            }

            try
            {
                // Captured once so the price lambda uses the same fuel state for the whole route
                // attempt.
                bool fuelOnlyTravelActive = ShipSystemsController.IsFuelOnlyTravelActive();
                // The cast to IList holds because Bind checked that ConstellationStuff's field
                // type implements IList.
                return RouteThrough((IList)_constellationStuff.GetValue(null), name,
                    mapper => EffectivePrice(LivePrice(mapper), fuelOnlyTravelActive),
                    SetDisplayConstellations, TravelToNewConstellation, ReadAcceptAnything, WriteAcceptAnything,
                    out failureText);
            }
            catch (Exception e)
            {
                // A routing exception disables the whole bridge, not just this call.
                Disable("routing to " + name + " failed", e);
                failureText = "Constellation routing failed.";
                return false;
            }
        }

        // Works only through the supplied delegates; SuppressingModPage is
        // true during the travel call and false again afterwards.
        internal static bool RouteThrough(
            IList constellations, string name, Func<object, int> priceOf,
            Action<IList> setDisplayList, Action<int, int> travel,
            Func<bool> readAcceptAnything, Action<bool> writeAcceptAnything,
            out string failureText)
        {
            // The trimmed name is matched case-insensitively against each mapper's trimmed name;
            // the first match wins, and its position in the plugin's own list is the index passed
            // to travel.
            string wanted = (name ?? string.Empty).Trim();
            int index = -1;
            if (constellations != null && wanted.Length > 0)
            {
                for (int i = 0; i < constellations.Count; i++)
                {
                    object candidate = constellations[i];
                    if (candidate != null
                        && string.Equals(ReadString(candidate, NameMember).Trim(), wanted,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }

            // Also reached for a null list or a blank name.
            if (index < 0)
            {
                failureText = "Unable to find constellation " + wanted + ".";
                return false;
            }

            // No default moon means there is nothing to travel to.
            object mapper = constellations[index];
            if (ReadDefaultLevelId(mapper) < 0)
            {
                failureText = "Unable to travel to " + wanted + ": it has no moon to route to.";
                return false;
            }

            // Price is computed before any state changes, so a throwing price callback leaves the
            // display list and flags untouched.
            int price = priceOf(mapper);
            // Captured before travel so the finally block can restore the menu's value whether
            // travel returns or throws.
            bool previousAcceptAnything = readAcceptAnything();

            // Set before the display list is replaced, so any LoadSpecial call made during travel
            // is skipped by the prefix.
            SuppressingModPage = true;
            try
            {
                // The display list is pointed at the same list that was searched, so the index
                // found above addresses the same entry there.
                setDisplayList(constellations);
                travel(price, index);
            }
            finally
            {
                // Runs even if travel throws, so the page is not left suppressed; the exception
                // still reaches the caller.
                SuppressingModPage = false;
                writeAcceptAnything(previousAcceptAnything);
            }

            failureText = null;
            return true;
        }

        // ----- keyword classification surface -------------------------------
        // Publishes the words that open the mod's constellations page; clears
        // them when the bridge is unavailable or the read fails.
        internal static void PublishCommandWords()
        {
            if (!IsAvailable)
            {
                TerminalKeywordClassifier.SetMoonsPageAliases(null);
                return;
            }

            try
            {
                // The setting may be null; CommandWords then uses only the main word and the
                // per-constellation shortcuts.
                ConfigEntry<string> setting = (ConfigEntry<string>)_constellationsShortcuts.GetValue(null);
                TerminalKeywordClassifier.SetMoonsPageAliases(CommandWords(
                    (string)_constellationsWord.GetValue(null), setting != null ? setting.Value : null,
                    (IEnumerable)_constellationStuff.GetValue(null)));
            }
            catch (Exception e)
            {
                Disable("its command words could not be read", e);
                TerminalKeywordClassifier.SetMoonsPageAliases(null);
            }
        }

        // Lower-cased and de-duplicated in order.
        internal static List<string> CommandWords(string constellationsWord, string shortcutsSetting, IEnumerable mappers)
        {
            // seen holds the lower-cased forms, so 'Const' and 'const' collapse to the first
            // occurrence.
            List<string> words = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            // Order is the main word, then the config's comma-separated shortcuts, then each
            // mapper's shortcut list. Example: word 'Constellations', setting 'cons, CONST,' and a
            // mapper shortcut 'cons' give constellations, cons, const.
            AddWord(constellationsWord, words, seen);
            if (!string.IsNullOrEmpty(shortcutsSetting))
            {
                foreach (string word in shortcutsSetting.Split(','))
                {
                    AddWord(word, words, seen);
                }
            }

            if (mappers != null)
            {
                foreach (object raw in mappers)
                {
                    if (raw == null)
                    {
                        continue;
                    }
                    // ReadWords already lower-cases these; AddWord trims and lower-cases again for
                    // the other sources.
                    IReadOnlyList<string> shortcuts = ReadWords(raw, ShortcutsMember, true);
                    for (int i = 0; i < shortcuts.Count; i++)
                    {
                        AddWord(shortcuts[i], words, seen);
                    }
                }
            }

            return words;
        }

        private static void AddWord(string word, List<string> words, HashSet<string> seen)
        {
            // Null, empty and whitespace-only pieces, such as the one left by a trailing comma,
            // are ignored.
            if (string.IsNullOrWhiteSpace(word))
            {
                return;
            }

            string trimmed = word.Trim().ToLowerInvariant();
            if (seen.Add(trimmed))
            {
                words.Add(trimmed);
            }
        }

        private static bool Bind()
        {
            // Only the first call does any work; later calls return the remembered result, so a
            // failed bind is never retried.
            if (_bindAttempted)
            {
                return _bound;
            }
            _bindAttempted = true;

            try
            {
                PluginInfo plugin;
                // The plugin must be registered with the chainloader and instantiated, since its
                // assembly is taken from the instance's type.
                if (!Chainloader.PluginInfos.TryGetValue(ConstellationsModCompat.PluginGuid, out plugin)
                    || plugin == null || plugin.Instance == null)
                {
                    throw new InvalidOperationException("the plugin is listed but not loaded");
                }

                Assembly assembly = plugin.Instance.GetType().Assembly;
                // throwOnError true turns a missing type into an exception that the catch converts
                // into Disable.
                Type collectionsType = assembly.GetType(CollectionsTypeName, true);
                Type mapperType = assembly.GetType(ClassMapperTypeName, true);
                Type levelStuffType = assembly.GetType(LevelStuffTypeName, true);
                Type menuStuffType = assembly.GetType(MenuStuffTypeName, true);
                Type configurationType = assembly.GetType(ConfigurationTypeName, true);

                _constellationStuff = StaticField(collectionsType, "ConstellationStuff");
                _displayConstellations = StaticField(collectionsType, "DisplayConstellations");
                // RouteThrough writes the ConstellationStuff list into DisplayConstellations, so
                // the source must be an IList and assignable to the display field's type.
                if (!typeof(IList).IsAssignableFrom(_constellationStuff.FieldType)
                    || !_displayConstellations.FieldType.IsAssignableFrom(_constellationStuff.FieldType))
                {
                    throw new InvalidCastException("ConstellationStuff/DisplayConstellations are not the same list type");
                }

                // These three must be declared exactly as string, matching the casts in
                // TryReadSnapshot and PublishCommandWords.
                _currentConstellation = StaticField(collectionsType, "CurrentConstellation", typeof(string));
                _constellationsWord = StaticField(collectionsType, "ConstellationsWord", typeof(string));
                _constellationWord = StaticField(collectionsType, "ConstellationWord", typeof(string));

                // Methods are matched by exact parameter and return types, so a signature change
                // fails here rather than at invoke time.
                _getConstPrice = StaticMethod(levelStuffType, "GetConstPrice", new Type[] { mapperType }, typeof(int));
                _travelToNewConstellation = StaticMethod(
                    menuStuffType, "TravelToNewConstellation", new Type[] { typeof(int), typeof(int) }, typeof(void));
                _loadSpecial = StaticMethod(menuStuffType, "LoadSpecial", new Type[] { typeof(string) }, typeof(void));
                _constellationsMenu = StaticField(menuStuffType, "ConstellationsMenu");
                // acceptAnything is an instance member of the menu object's type, resolved like
                // mapper members, so it may be a field or a property.
                _acceptAnything = ResolveMember(_constellationsMenu.FieldType, "acceptAnything");
                // It must be a bool and, if a property, writable, because WriteAcceptAnything
                // restores it after every route.
                if (MemberType(_acceptAnything) != typeof(bool)
                    || (_acceptAnything is PropertyInfo && !((PropertyInfo)_acceptAnything).CanWrite))
                {
                    throw new MissingMemberException(_constellationsMenu.FieldType.FullName, "acceptAnything (bool)");
                }

                // Both properties must be readable and typed exactly as ConfigEntry of bool or
                // string, matching the casts where they are read.
                _hideUnaffordable = StaticProperty(
                    configurationType, "HideUnaffordableConstellations", typeof(ConfigEntry<bool>));
                _constellationsShortcuts = StaticProperty(
                    configurationType, "ConstellationsShortcuts", typeof(ConfigEntry<string>));

                // Resolving every mapper member now fills MemberCache and makes a missing member
                // fail the bind instead of a later read.
                foreach (string name in MapperMembers)
                {
                    ResolveMember(mapperType, name);
                }

                // Two deep: defaultMoonLevel holds a SelectableLevel, which
                // carries the levelID.
                Type selectableType = MemberType(ResolveMember(MemberType(ResolveMember(mapperType, DefaultMoonLevelMember)),
                    SelectableLevelMember));
                // Must be an int because ReadDefaultLevelId unboxes it directly.
                if (MemberType(ResolveMember(selectableType, LevelIdMember)) != typeof(int))
                {
                    throw new MissingMemberException(selectableType.FullName, LevelIdMember + " (int)");
                }

                _bound = true;
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including those from the checks above, leaves _bound false and
                // the bridge disabled.
                Disable("its members could not be bound", e);
                return false;
            }
        }

        // Disables the bridge and warns once.
        private static void Disable(string what, Exception e)
        {
            // Set before the warning check, so every failure disables the bridge, not only the
            // first.
            _disabled = true;
            if (_warned)
            {
                return;
            }
            _warned = true;

            // GetBaseException unwraps nested exceptions, such as the TargetInvocationException
            // that reflection Invoke wraps around a thrown error, so the log shows the innermost
            // message.
            ShipSystemsBootstrap.Log?.LogWarning(
                "[ShipSystems.Constellations] LethalConstellations is installed but " + what + " (" + e.GetBaseException().Message
                + "); the terminal treats it as absent.");
        }

        // ----- reflection plumbing -------------------------------------------

        private static FieldInfo StaticField(Type type, string name, Type fieldType = null)
        {
            FieldInfo field = type.GetField(name, StaticMembers);
            // A null fieldType skips the type check; a supplied one must match exactly, not merely
            // be assignable.
            if (field == null || (fieldType != null && field.FieldType != fieldType))
            {
                throw new MissingFieldException(type.FullName, name);
            }
            return field;
        }

        private static PropertyInfo StaticProperty(Type type, string name, Type propertyType)
        {
            PropertyInfo property = type.GetProperty(name, StaticMembers);
            // A write-only property, or one of any other type, counts as missing.
            if (property == null || property.PropertyType != propertyType || !property.CanRead)
            {
                throw new MissingMemberException(type.FullName, name);
            }
            return property;
        }

        private static MethodInfo StaticMethod(Type type, string name, Type[] parameters, Type returnType)
        {
            MethodInfo method = type.GetMethod(name, StaticMembers, null, parameters, null);
            if (method == null || method.ReturnType != returnType)
            {
                throw new MissingMethodException(type.FullName, name);
            }
            return method;
        }

        private static int LivePrice(object mapper)
        {
            // The shared argument array is filled for this call and cleared in finally, so it does
            // not keep the mapper referenced between calls.
            PriceArguments[0] = mapper;
            try
            {
                // An exception inside GetConstPrice arrives wrapped by Invoke and propagates to
                // the caller's catch.
                return (int)_getConstPrice.Invoke(null, PriceArguments);
            }
            finally
            {
                PriceArguments[0] = null;
            }
        }

        /// <summary>
        /// A name the unlock rules have not unlocked counts as locked, and Map combines this with
        /// the plugin's own lock flag.
        /// </summary>
        private static bool IsLockedByQuota(string name)
        {
            return !ConstellationUnlockRules.IsUnlocked(name);
        }

        private static void SetDisplayConstellations(IList constellations)
        {
            // Writes the static DisplayConstellations field; Bind checked that the list type is
            // assignable to it.
            _displayConstellations.SetValue(null, constellations);
        }

        private static void TravelToNewConstellation(int price, int index)
        {
            // Arguments are boxed in the plugin's order: price first, then the index into the list
            // just set as the display list.
            _travelToNewConstellation.Invoke(null, new object[] { price, index });
        }

        private static bool ReadAcceptAnything()
        {
            return (bool)ReadMember(ConstellationsMenu(), _acceptAnything);
        }

        private static void WriteAcceptAnything(bool value)
        {
            object menu = ConstellationsMenu();
            FieldInfo asField = _acceptAnything as FieldInfo;
            if (asField != null)
            {
                asField.SetValue(menu, value);
                return;
            }

            ((PropertyInfo)_acceptAnything).SetValue(menu, value, null);
        }

        private static object ConstellationsMenu()
        {
            // A null menu throws, so reading or restoring acceptAnything never proceeds silently
            // without a menu.
            object menu = _constellationsMenu.GetValue(null);
            if (menu == null)
            {
                throw new InvalidOperationException("MenuStuff.ConstellationsMenu is null");
            }
            return menu;
        }

        // ClassMapper.defaultMoonLevel -> SelectableLevel.levelID. -1 means the
        // constellation has no moon to route to.
        private static int ReadDefaultLevelId(object mapper)
        {
            // Either hop may be null or a destroyed Unity object; both mean there is no moon to
            // route to.
            object defaultMoonLevel = Read(mapper, DefaultMoonLevelMember);
            if (IsNull(defaultMoonLevel))
            {
                return -1;
            }

            object selectable = Read(defaultMoonLevel, SelectableLevelMember);
            // levelID is unboxed as int, which Bind verified is its declared type.
            return IsNull(selectable) ? -1 : (int)Read(selectable, LevelIdMember);
        }

        private static bool IsNull(object value)
        {
            // Unity objects overload ==, so a destroyed object compares equal to null while the
            // reference is still set; the cast makes that overload apply.
            UnityEngine.Object asUnityObject = value as UnityEngine.Object;
            return value == null || (asUnityObject != null && asUnityObject == null);
        }

        private static string ReadString(object target, string name)
        {
            // A null string becomes empty, so callers can Trim without checks.
            return (string)Read(target, name) ?? string.Empty;
        }

        private static bool ReadBool(object target, string name)
        {
            // The unboxing cast throws on a null or non-bool value.
            return (bool)Read(target, name);
        }

        private static IReadOnlyList<string> ReadWords(object target, string name, bool lowerCase)
        {
            // A null collection gives NoWords; otherwise each item is cast to string, with null
            // items allowed.
            object value = Read(target, name);
            if (value == null)
            {
                return NoWords;
            }

            List<string> words = new List<string>();
            foreach (object raw in (IEnumerable)value)
            {
                // Items are trimmed and blank ones dropped, keeping case unless lowerCase is set.
                // Example: ' Vow ', an empty string and null give just 'Vow'.
                string word = ((string)raw)?.Trim();
                if (string.IsNullOrEmpty(word))
                {
                    continue;
                }
                words.Add(lowerCase ? word.ToLowerInvariant() : word);
            }
            return words.Count == 0 ? NoWords : words.AsReadOnly();
        }

        private static object Read(object target, string name)
        {
            // Members are resolved on the runtime type of target, so a subclass instance is
            // searched from its own type upward.
            return ReadMember(target, ResolveMember(target.GetType(), name));
        }

        private static object ReadMember(object target, MemberInfo member)
        {
            // Anything not a FieldInfo is treated as a PropertyInfo, which covers every member
            // ResolveMember returns.
            FieldInfo asField = member as FieldInfo;
            return asField != null ? asField.GetValue(target) : ((PropertyInfo)member).GetValue(target, null);
        }

        private static Type MemberType(MemberInfo member)
        {
            FieldInfo asField = member as FieldInfo;
            return asField != null ? asField.FieldType : ((PropertyInfo)member).PropertyType;
        }

        // DeclaredOnly lookups do not descend the hierarchy, so the type and
        // then each of its bases are searched in turn.
        private static MemberInfo ResolveMember(Type type, string name)
        {
            Dictionary<string, MemberInfo> members;
            // A type's dictionary is created on its first lookup even if that lookup throws; only
            // successful resolutions are stored, so a missing member is searched again each time.
            if (!MemberCache.TryGetValue(type, out members))
            {
                members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
                MemberCache[type] = members;
            }

            MemberInfo cached;
            if (members.TryGetValue(name, out cached))
            {
                return cached;
            }

            MemberInfo member = null;
            // A field wins over a property on the same type, and a nearer type wins over its
            // bases; indexers and write-only properties are skipped.
            for (Type current = type; current != null && member == null; current = current.BaseType)
            {
                member = current.GetField(name, DeclaredInstanceMembers);
                if (member != null)
                {
                    break;
                }

                PropertyInfo property = current.GetProperty(name, DeclaredInstanceMembers);
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    member = property;
                }
            }

            if (member == null)
            {
                throw new MissingMemberException(type.FullName, name);
            }

            members[name] = member;
            return member;
        }

        // One constellation, as read from the mod's ClassMapper. Plain data.
        internal sealed class LiveConstellation
        {
            /// <summary>
            /// Null inputs become empty strings or NoWords, so every property is non-null, and
            /// ShownMoons is computed once here.
            /// </summary>
            internal LiveConstellation(
                string name, IReadOnlyList<string> moons, IReadOnlyList<string> stayHiddenMoons,
                int price, bool isHidden, bool isLocked, string defaultMoon, int defaultLevelId,
                bool isCurrent, bool canRouteCompany, bool buyOnce, bool oneTimePurchase,
                string infoText, IReadOnlyList<string> shortcuts)
            {
                Name = name ?? string.Empty;
                Moons = moons ?? NoWords;
                StayHiddenMoons = stayHiddenMoons ?? NoWords;
                ShownMoons = WithoutHidden(Moons, StayHiddenMoons);
                Price = price;
                IsHidden = isHidden;
                IsLocked = isLocked;
                DefaultMoon = defaultMoon ?? string.Empty;
                DefaultLevelId = defaultLevelId;
                IsCurrent = isCurrent;
                CanRouteCompany = canRouteCompany;
                BuyOnce = buyOnce;
                OneTimePurchase = oneTimePurchase;
                InfoText = infoText ?? string.Empty;
                Shortcuts = shortcuts ?? NoWords;
            }

            internal string Name { get; }
            internal IReadOnlyList<string> Moons { get; }
            internal IReadOnlyList<string> StayHiddenMoons { get; }

            // Moons without StayHiddenMoons.
            internal IReadOnlyList<string> ShownMoons { get; }

            internal int Price { get; }
            internal bool IsHidden { get; }
            internal bool IsLocked { get; }
            internal string DefaultMoon { get; }

            // SelectableLevel.levelID of defaultMoonLevel; -1 for none.
            internal int DefaultLevelId { get; }
            internal bool IsCurrent { get; }
            internal bool CanRouteCompany { get; }
            internal bool BuyOnce { get; }
            internal bool OneTimePurchase { get; }
            internal string InfoText { get; }
            internal IReadOnlyList<string> Shortcuts { get; }

            /// <summary>
            /// Returns the original list when nothing is hidden and allocates only at the first
            /// hidden moon, copying the moons before it and appending later visible ones. Matching
            /// is ordinal, so case must agree. Example: moons A, B, C with hidden B give A, C; no
            /// hidden moons return the same list.
            /// </summary>
            private static IReadOnlyList<string> WithoutHidden(IReadOnlyList<string> moons, IReadOnlyList<string> hidden)
            {
                List<string> shown = null;
                for (int i = 0; i < moons.Count; i++)
                {
                    if (hidden.Contains(moons[i], StringComparer.Ordinal))
                    {
                        if (shown == null)
                        {
                            shown = moons.Take(i).ToList();
                        }
                        continue;
                    }
                    shown?.Add(moons[i]);
                }

                return shown == null ? moons : shown.AsReadOnly();
            }
        }

        /// <summary>
        /// Immutable view of one read: the mapped constellations plus the plugin's current name,
        /// hide-unaffordable setting and singular constellation word.
        /// </summary>
        internal sealed class LiveSnapshot
        {
            internal LiveSnapshot(IReadOnlyList<LiveConstellation> constellations, string currentName,
                bool hideUnaffordable, string constellationWord)
            {
                Constellations = constellations ?? Array.AsReadOnly(Array.Empty<LiveConstellation>());
                CurrentName = currentName ?? string.Empty;
                HideUnaffordable = hideUnaffordable;
                ConstellationWord = constellationWord ?? string.Empty;
                // Current is the first entry flagged IsCurrent, or null when none matched; Map
                // flags at most one.
                for (int i = 0; i < Constellations.Count; i++)
                {
                    if (Constellations[i] != null && Constellations[i].IsCurrent)
                    {
                        Current = Constellations[i];
                        break;
                    }
                }
            }

            internal IReadOnlyList<LiveConstellation> Constellations { get; }
            internal string CurrentName { get; }
            internal LiveConstellation Current { get; }
            internal bool HideUnaffordable { get; }
            internal string ConstellationWord { get; }

            /// <summary>
            /// Applies the snapshot's own hide setting, while credits and fuel state come from the
            /// caller.
            /// </summary>
            internal List<LiveConstellation> Listed(int credits, bool fuelOnlyTravelActive)
            {
                return ConstellationsModBridge.Listed(Constellations, HideUnaffordable, credits, fuelOnlyTravelActive);
            }
        }
    }
}
