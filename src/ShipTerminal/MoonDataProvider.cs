/*
 * Builds the ship terminal's moon catalogue and carries out route purchases. Discovery matches
 * terminal keywords against the round's level list and drops hidden routes. BuildConstellations
 * then applies finale forcing, catalogue visibility and the quota gate before grouping rows into
 * constellations, and on the moons page it also marks lock status and puts special moons first.
 * AttemptRoute checks ship state, finale locks and fuel, runs the terminal's own purchase path by
 * swapping its current node, and reads the node left behind to choose a result. Two static fields
 * hold a logged finale target and whether an assignment member is missing; both are shared across
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZENRIRIXCore.Moons;
using ZENRIRIXCore.Modules.Objectives;
using ZENRIRIXCore.Modules.Security;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class MoonDataProvider
    {
        /// <summary>
        /// Index of the finale target last warned about, with -1 meaning none. The warning fires
        /// once per distinct target, and this field is reset whenever a forced route resolves or no
        /// finale is forcing one.
        /// </summary>
        private static int _loggedUnroutableFinaleTarget = -1;
        /// <summary>
        /// Set once ReadNoAssignmentMember throws MissingMemberException. From then on
        /// ReadNoAssignment returns false without trying the member again for as long as this
        /// static state lives.
        /// </summary>
        private static bool _noAssignmentMemberMissing;

        // ----- route discovery -----

        private static List<MoonRouteInfo> DiscoverRoutes(Terminal terminal, out string skipLog)
        {
            // When there is no level list, ResolveRoutes returns null and the method returns an
            // empty list with skipLog still null.
            skipLog = null;
            MoonRouteResolution resolution = ResolveRoutes(terminal, out SelectableLevel[] levels);
            if (resolution == null) return new List<MoonRouteInfo>();
            var list = new List<MoonRouteInfo>(resolution.Routes.Count);
            List<string> hiddenSpecials = null;
            foreach (ResolvedMoonRoute r in resolution.Routes)
            {
                // RouteIndex is a position in the same levels array that was handed to the
                // resolver, so it indexes straight into it.
                SelectableLevel level = levels[r.RouteIndex];
                TerminalKeyword noun = r.NounKeyword;
                string noun0 = noun != null ? noun.word : null;
                // A route whose hiders drop it goes into resolution.Skipped with the hider
                // description, so it shows up in skipLog rather than in the list.
                if (MoonRouteVisibility.IsDropped(level, noun0, out RouteHiders hiders))
                {
                    resolution.Skipped.Add(level.PlanetName
                        + " (hidden by " + MoonRouteVisibility.DescribeHiders(hiders) + ")");
                    continue;
                }
                // Hiders that do not drop the route still let it through. Such moons are listed
                // but also reported as hidden specials, with their classification reason and route
                // noun.
                if (hiders != RouteHiders.None)
                {
                    Core.SpecialMoonReason reason = Core.SpecialMoonRule.Classify(level, noun0);
                    (hiddenSpecials ??= new List<string>()).Add(
                        $"{level.PlanetName} ({MoonRouteVisibility.DescribeHiders(hiders)}; special {reason}; route noun {noun0})");
                }

                list.Add(new MoonRouteInfo
                {
                    Level = level,
                    Node = r.InfoNode,
                    ConfirmNode = r.ConfirmNode,
                    NounKeyword = r.NounKeyword,
                    RouteIndex = r.RouteIndex,
                    Price = r.Price,
                    SortIndex = r.SortIndex
                });
            }

            // FormatSkipLog gives null when nothing was skipped. In that case the hidden-specials
            // note becomes the whole log; otherwise it is appended after a space.
            skipLog = resolution.FormatSkipLog();
            if (hiddenSpecials != null)
            {
                string note = $"[Moons] Listing {hiddenSpecials.Count} special moon(s) a route owner hides: {string.Join("; ", hiddenSpecials)}.";
                skipLog = skipLog == null ? note : skipLog + " " + note;
            }
            return list;
        }

        // Resolves the routes only for their side effect of remembering each level's route noun.
        internal static void RememberRouteNouns(Terminal terminal)
        {
            ResolveRoutes(terminal, out _);
        }

        private static MoonRouteResolution ResolveRoutes(Terminal terminal, out SelectableLevel[] levels)
        {
            // With no round instance or no level list there is nothing to resolve, so callers get
            // null and levels stays null.
            levels = StartOfRound.Instance?.levels;
            if (levels == null) return null;
            // The resolver takes planet names by index, so planets[i] lines up with levels[i]. A
            // null level leaves a null name in its slot.
            var planets = new string[levels.Length];
            for (int i = 0; i < levels.Length; i++) planets[i] = levels[i]?.PlanetName;

            // A null terminal or node list passes null keywords. Whether fuel-only travel is
            // active is read at call time and handed to the resolver.
            MoonRouteResolution resolution = MoonRouteResolver.Resolve(
                terminal != null ? terminal.terminalNodes?.allKeywords : null, planets,
                ShipSystemsController.IsFuelOnlyTravelActive());

            // Record each level's route noun so special-moon classification can match it later.
            foreach (ResolvedMoonRoute r in resolution.Routes)
            {
                TerminalKeyword noun = r.NounKeyword;
                Core.SpecialMoonRule.RememberRouteNoun(levels[r.RouteIndex],
                    noun != null ? noun.word : null);
            }
            return resolution;
        }

        // Groups the discovered routes into the constellations shown by the terminal.
        internal static List<ConstellationInfo> BuildConstellations(Terminal terminal, out string skipLog,
            bool forMoonsPage = false)
        {
            // Discovery runs on every call, so it also re-remembers every route noun before any
            // filtering.
            List<MoonRouteInfo> discovered = DiscoverRoutes(terminal, out skipLog);
            // The catalogue filter is installed before any of the finale or visibility queries
            // below use it.
            ZENRIRIXCore.Modules.Routes.FinaleRoutes.EnsureCatalogueFilterInstalled();
            // When a finale forces a route, the catalogue collapses to one unlocked constellation
            // named after the finale, holding only that moon. The visibility, quota and grouping
            // steps below are skipped.
            if (ZENRIRIXCore.Modules.Routes.FinaleRoutes.TryGetForcedRoute(out int targetIndex, out string finaleName))
            {
                MoonRouteInfo target = discovered.FirstOrDefault(route => route.RouteIndex == targetIndex);
                if (target == null)
                {
                    // If the forced target has no discovered route, the page lists nothing. The
                    // warning is logged once per target.
                    LogUnroutableFinaleTarget(targetIndex);
                    return new List<ConstellationInfo>();
                }

                // Clearing the remembered index lets a later failure for the same target warn
                // again.
                _loggedUnroutableFinaleTarget = -1;
                var finale = new ConstellationInfo
                {
                    Name = finaleName,
                    MoonNames = new List<string> { target.DisplayName },
                    Routes = new List<MoonRouteInfo> { target },
                    Unlocked = true
                };
                return new List<ConstellationInfo> { finale };
            }
            _loggedUnroutableFinaleTarget = -1;

            // Two filters run in order: finale catalogue visibility, then the quota gate keyed by
            // planet name. The quota gate falls back to the cleaned display name when the level is
            // null.
            discovered = discovered
                .Where(route => ZENRIRIXCore.Modules.Routes.FinaleRoutes.IsRouteVisibleInCatalogue(route.RouteIndex, route.Level))
                .ToList();

            discovered = discovered
                .Where(route => QuotaMoonRouteGate.IsUnlocked(route.Level?.PlanetName ?? route.DisplayName))
                .ToList();

            // keys[i] holds three lookup names for discovered[i]: planet name, display name and
            // noun word, any of which may be null. Plans refer to members by index, so these
            // arrays must stay aligned with discovered.
            var keys = new IReadOnlyList<string>[discovered.Count];
            // Special flags are only computed for the moons page; on other pages the array stays
            // null.
            bool[] special = forMoonsPage ? new bool[discovered.Count] : null;
            for (int i = 0; i < discovered.Count; i++)
            {
                MoonRouteInfo route = discovered[i];
                keys[i] = new[] { route.Level?.PlanetName, route.DisplayName, route.NounKeyword?.word };
                if (forMoonsPage) special[i] = Core.SpecialMoonRule.IsSpecial(route.Level, route.NounKeyword?.word);
            }

            // Moons page sub-order: special moons first in the configured order, all other moons follow
            // the route order.
            List<int> moonsOrder = forMoonsPage
                ? MoonCatalogueGrouping.OrderSpecials(keys, special,
                    Bootstrap.ShipSystemsBootstrap.TerminalSpecialMoons?.Value ?? "Gordion, Galetry, Oxyde")
                : null;

            // Listings are loaded at most once per call, and only if grouping asks for them.
            // FindListing later reads the same variable, so it finds nothing when no plan
            // triggered the load.
            IReadOnlyList<ConstellationListing> listings = null;
            bool listingsLoaded = false;
            Func<IReadOnlyList<ConstellationListing>> lazyListings = () =>
            {
                if (!listingsLoaded)
                {
                    listings = ConstellationMoonMap.LoadListings();
                    listingsLoaded = true;
                }
                return listings;
            };

            // The first plan passes ConstellationsModCompat.Installed as its merge flag, so groups
            // may be merged when that compat is present.
            List<MoonGroupPlan> plans = MoonCatalogueGrouping.Plan(
                keys, ConstellationsModCompat.Installed, lazyListings);
            // Outside the moons page, these same plans also produce the headers.
            List<MoonGroupPlan> headerPlans = plans;

            if (forMoonsPage)
            {
                // Source access is computed from the merged plans. A row can therefore carry a
                // locked source constellation even though the moons page groups it differently.
                MoonSourceAccess[] access = MoonCatalogueGrouping.GetSourceAccess(
                    discovered.Count, plans, ConstellationUnlockRules.IsUnlocked);
                for (int i = 0; i < discovered.Count; i++)
                {
                    discovered[i].SourceConstellationLocked = !access[i].Unlocked;
                    discovered[i].LockedConstellationName = access[i].LockedConstellationName;
                }

                // Lock status only marks rows; the moons page groups without merging.
                headerPlans = MoonCatalogueGrouping.Plan(
                    keys, false, lazyListings, moonsOrder);
            }

            // Each header plan becomes one ConstellationInfo, and its routes are looked up from
            // discovered by member index.
            var constellations = new List<ConstellationInfo>(headerPlans.Count);
            foreach (MoonGroupPlan plan in headerPlans)
            {
                var routes = new List<MoonRouteInfo>(plan.Members.Count);
                foreach (int member in plan.Members) routes.Add(discovered[member]);

                // Only real constellation groups look up a listing, by ordinal key match. Flat,
                // leftover and special groups take their moon names from their own routes.
                ConstellationListing listing = plan.IsFlat || plan.IsLeftover || plan.IsSpecial
                    ? null
                    : FindListing(listings, plan.Key);

                // Outside a finale, a listed constellation with no routable members is left out if
                // its name, or any moon in its listing, is hidden by finale rules.
                if (listing != null && !ZENRIRIXCore.Modules.Routes.FinaleRoutes.IsFinaleActive && routes.Count == 0)
                {
                    if (ZENRIRIXCore.Modules.Routes.FinaleRoutes.IsHiddenConstellationName(plan.DisplayName))
                        continue;
                    if (listing.Moons.Any(ZENRIRIXCore.Modules.Routes.FinaleRoutes.IsHiddenMoonName))
                        continue;
                }

                // Moon names come from the listing when one exists, so a listing can name moons
                // that have no route. Special, flat and leftover groups are always unlocked; other
                // groups ask ConstellationUnlockRules by display name.
                constellations.Add(new ConstellationInfo
                {
                    Name = plan.DisplayName,
                    MoonNames = listing != null
                        ? new List<string>(listing.Moons)
                        : routes.Select(route => route.DisplayName).ToList(),
                    Routes = routes,
                    Unlocked = plan.IsSpecial || plan.IsFlat || plan.IsLeftover
                               || ConstellationUnlockRules.IsUnlocked(plan.DisplayName),
                    IsFallback = plan.IsFlat,
                    IsSpecial = plan.IsSpecial
                });
            }

            // A special group followed only by the flat catalogue folds into that flat, header-less list.
            if (constellations.Count == 2 && constellations[0].IsSpecial && constellations[1].IsFallback)
            {
                // Example: a special group with 2 routes followed by a flat group with 5 becomes
                // one flat list of 7. SpecialRouteCount is set to 2, marking the first two rows as
                // the special ones.
                ConstellationInfo flat = constellations[1];
                flat.SpecialRouteCount = constellations[0].Routes.Count;
                flat.Routes.InsertRange(0, constellations[0].Routes);
                flat.MoonNames.InsertRange(0, constellations[0].MoonNames);
                // Only the special group is removed; the flat entry keeps IsFallback and now leads
                // with the special rows.
                constellations.RemoveAt(0);
            }

            return constellations;
        }

        /// <summary>
        /// Linear ordinal search. Null listings or no matching key give null, and null entries
        /// never match.
        /// </summary>
        private static ConstellationListing FindListing(IReadOnlyList<ConstellationListing> listings, string key)
        {
            if (listings == null) return null;
            for (int i = 0; i < listings.Count; i++)
                if (string.Equals(listings[i]?.Key, key, StringComparison.Ordinal))
                    return listings[i];
            return null;
        }

        private static void LogUnroutableFinaleTarget(int targetIndex)
        {
            // Repeated calls for the same target return without logging.
            if (_loggedUnroutableFinaleTarget == targetIndex) return;
            _loggedUnroutableFinaleTarget = targetIndex;
            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            // The planet name is read only for an index inside the level array; any other index is
            // reported as "no level".
            string name = levels != null && targetIndex >= 0 && targetIndex < levels.Length
                ? levels[targetIndex]?.PlanetName : null;
            Bootstrap.TerminalBootstrap.Log?.LogWarning(
                $"[Moons] The finale's forced route target {targetIndex} ({name ?? "no level"}) has no usable route noun; listing no moons.");
        }

        // ----- route execution -----

        internal static RouteResult AttemptRoute(Terminal terminal, MoonRouteInfo route, out string resultText)
        {
            // Text set by TryRoute, such as a fuel denial or terminal node text, takes precedence.
            // Blank text falls back to the generic message for the result.
            RouteResult result = TryRoute(terminal, route, out resultText);
            if (string.IsNullOrWhiteSpace(resultText))
                resultText = RouteResultToText(result, route);
            return result;
        }

        private static RouteResult TryRoute(Terminal terminal, MoonRouteInfo route, out string resultText)
        {
            resultText = null;
            var start = StartOfRound.Instance;
            // The terminal is checked first, so NoTerminal is returned even when no round exists.
            if (terminal == null) return RouteResult.NoTerminal;
            if (start == null || route == null || route.Level == null || route.RouteIndex < 0)
            {
                Bootstrap.TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Route attempt rejected before node resolution: start={(start == null ? "null" : "ok")}, route={(route == null ? "null" : route.DisplayName)}, level={(route?.Level == null ? "null" : "ok")}, routeIndex={route?.RouteIndex ?? -1}.");
                return RouteResult.NoRoute;
            }

            // Checks run in this order: challenge file, finale block, ship busy, already orbiting,
            // fuel quote, then nodes. The first failing check decides the result.
            if (start.isChallengeFile) return RouteResult.ChallengeFile;
            if (ZENRIRIXCore.Modules.Routes.FinaleRoutes.ShouldBlockRouteAttempt(route.RouteIndex))
                return RouteResult.RouteLocked;

            RouteResult? busy = ShipRouteBusy(terminal, start);
            if (busy.HasValue) return busy.Value;
            if (IsCurrentRoute(route)) return RouteResult.AlreadyOrbiting;

            // This pre-check only denies a route when a fuel system is available and reports it
            // unaffordable.
            ShipSystems.Fuel.ShipFuelQuote quote = GetRouteFuelQuote(route);
            if (quote.FuelSystemAvailable && !quote.IsAffordable)
            {
                resultText = quote.DenialText;
                return RouteResult.NotEnoughFuel;
            }

            TerminalNode confirmNode = route.ConfirmNode;
            TerminalNode destinationNode = route.Node;
            if (confirmNode == null || destinationNode == null)
            {
                Bootstrap.TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Route attempt for {route.DisplayName} has no route or confirm node.");
                return RouteResult.NoRoute;
            }

            // The terminal's purchase method works relative to its current node. So the route's
            // info node is made current, then the confirm node is loaded, and the previous node is
            // restored if the load throws.
            TerminalNode previousNode = terminal.currentNode;
            terminal.currentNode = destinationNode;
            try { terminal.LoadNewNodeIfAffordable(confirmNode); }
            catch (Exception e)
            {
                terminal.currentNode = previousNode;
                Bootstrap.TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Standard route purchase failed for {route.DisplayName}: {e.Message}");
                return RouteResult.RouteRejected;
            }

            // The outcome is read from terminal state afterwards. A credits cooldown, travel
            // having started, or the confirm node left current all count as accepted.
            TerminalNode nodeAfterRequest = terminal.currentNode;
            bool returnedSpecificNode = !ReferenceEquals(nodeAfterRequest, destinationNode);
            if (terminal.useCreditsCooldown || start.travellingToNewLevel
                || returnedSpecificNode && ReferenceEquals(nodeAfterRequest, confirmNode))
            {
                resultText = FormatVanillaNodeText(terminal,
                    returnedSpecificNode && nodeAfterRequest != null ? nodeAfterRequest : confirmNode);
                // The host reports Success; a client only reports that a request was sent.
                return start.IsServer ? RouteResult.Success : RouteResult.RequestSent;
            }

            // Any other node left in place is treated as a terminal denial and its text is shown.
            // In this branch the current node is not restored.
            if (returnedSpecificNode && nodeAfterRequest != null)
            {
                resultText = FormatVanillaNodeText(terminal, nodeAfterRequest);
                return RouteResult.TerminalDenied;
            }

            // Nothing changed, so the previous node is restored and fuel is quoted again. A fuel
            // shortage gets its own text; otherwise the route is reported as rejected.
            terminal.currentNode = previousNode;
            quote = GetRouteFuelQuote(route);
            if (quote.FuelSystemAvailable && !quote.IsAffordable)
            {
                resultText = quote.DenialText;
                return RouteResult.NotEnoughFuel;
            }
            return RouteResult.RouteRejected;
        }

        // Multi-select uses the same ship-state gate as AttemptRoute.
        internal static RouteResult? CheckConstellationRoute(Terminal terminal)
        {
            // Repeats TryRoute's ship-state checks without the route-specific ones; a null result
            // means routing may proceed.
            StartOfRound start = StartOfRound.Instance;
            if (terminal == null) return RouteResult.NoTerminal;
            if (start == null) return RouteResult.NoRoute;
            if (start.isChallengeFile) return RouteResult.ChallengeFile;
            return ShipRouteBusy(terminal, start);
        }

        // Finale authority and the saved quota-progress gate, shared with the single route path.
        internal static RouteResult? CheckArrivalLock(int levelId, string moonName)
        {
            // A finale block takes priority. The finale's own forced target then passes even if
            // the quota gate would lock it, and every other moon is checked against the quota gate
            // by name.
            if (ZENRIRIXCore.Modules.Routes.FinaleRoutes.ShouldBlockRouteAttempt(levelId))
                return RouteResult.RouteLocked;
            if (ZENRIRIXCore.Modules.Routes.FinaleRoutes.TryGetForcedRoute(out int forcedRouteIndex, out _)
                && forcedRouteIndex == levelId)
                return null;
            if (!QuotaMoonRouteGate.IsUnlocked(moonName))
                return RouteResult.RouteLocked;
            return null;
        }

        private static RouteResult? ShipRouteBusy(Terminal terminal, StartOfRound start)
        {
            // A leftover dungeon-generation flag is cleared first, so an idle ship in orbit is not
            // reported as busy because of it.
            ClearStaleDungeonGenerationFlagForOrbit(start);
            // The ship is busy when it is outside the ship phase, travelling, loading a level, or
            // generating a dungeon.
            if (!start.inShipPhase || start.travellingToNewLevel || start.beganLoadingNewLevel
                || RoundManager.Instance != null && RoundManager.Instance.dungeonIsGenerating)
                return RouteResult.ShipBusy;
            // CreditsBusy is only reported once the ship itself is idle.
            if (terminal.useCreditsCooldown) return RouteResult.CreditsBusy;
            return null;
        }

        internal static ShipSystems.Fuel.ShipFuelQuote GetRouteFuelQuote(MoonRouteInfo route)
        {
            // A null route gives the quote type's default value instead of a lookup.
            return route == null ? default : GetLevelFuelQuote(route.RouteIndex);
        }

        internal static ShipSystems.Fuel.ShipFuelQuote GetLevelFuelQuote(int levelId)
        {
            if (levelId < 0) return default;
            // EnsureInstance runs before Instance is read; a negative id or a still-null
            // controller gives the default quote.
            ShipSystemsController.EnsureInstance();
            ShipSystemsController layout = ShipSystemsController.Instance;
            return layout != null ? layout.GetServerRouteQuote(levelId) : default;
        }

        private static string FormatVanillaNodeText(Terminal terminal, TerminalNode node)
        {
            // A null node or blank display text gives null, which lets AttemptRoute fall back to
            // the generic message.
            if (node == null || string.IsNullOrWhiteSpace(node.displayText)) return null;
            string display;
            // If post-processing throws, the raw display text is used instead.
            try { display = terminal.TextPostProcess(node.displayText, node); }
            catch (Exception e)
            {
                Bootstrap.TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Route node text post-processing failed for {node.name}: {e.Message}");
                display = node.displayText;
            }
            // Angle-bracket tags are stripped, e.g. "<b>Routing</b>" becomes "Routing", and then
            // whitespace is squashed.
            return TerminalText.SquashWhitespace(RichTextTag.Replace(display ?? string.Empty, string.Empty));
        }

        private static void ClearStaleDungeonGenerationFlagForOrbit(StartOfRound start)
        {
            RoundManager rm = RoundManager.Instance;
            // The flag is only reset when the ship is idle in orbit. During travel or level
            // loading it is left untouched.
            if (start == null || rm == null || !rm.dungeonIsGenerating) return;
            if (start.inShipPhase && !start.travellingToNewLevel && !start.beganLoadingNewLevel)
                rm.dungeonIsGenerating = false;
        }

        internal static string RouteResultToText(RouteResult result, MoonRouteInfo route)
        {
            // A null route passes a null destination and index -1.
            return RouteResultToText(result, route?.DisplayName, route != null ? route.RouteIndex : -1);
        }

        internal static string RouteResultToText(RouteResult result, string destination, int routeIndex = -1)
        {
            switch (result)
            {
                case RouteResult.Success: return $"Autopilot routing to {destination}.";
                case RouteResult.RequestSent:
                    // The wording depends on whether the fuel system is enabled.
                    return ShipSystemsController.IsFuelSystemEnabled()
                        ? $"Route request sent for {destination}. Awaiting ship fuel authorization."
                        : $"Route request sent for {destination}. Awaiting ship authorization.";
                case RouteResult.AlreadyOrbiting: return "The ship is already in orbit around this moon.";
                case RouteResult.ChallengeFile: return "Routing is disabled during challenge moons.";
                case RouteResult.RouteLocked:
                {
                    // Finale rules may supply denial text for this route index; if they don't, a
                    // generic line is used.
                    string lockText = ZENRIRIXCore.Modules.Routes.FinaleRoutes.GetRouteDenialText(routeIndex);
                    return !string.IsNullOrEmpty(lockText) ? lockText : "That route is currently unavailable.";
                }
                case RouteResult.ShipBusy: return "The ship cannot change route right now.";
                case RouteResult.CreditsBusy: return "The terminal is still syncing route authorization.";
                case RouteResult.NoTerminal: return "Terminal unavailable.";
                case RouteResult.NotEnoughFuel: return "Insufficient ship fuel for that route.";
                case RouteResult.TerminalDenied: return "The terminal declined that route.";
                case RouteResult.RouteRejected: return "That route was declined by a terminal or progression rule.";
                // NoRoute and any other unlisted result end up here.
                default: return "Route node unavailable.";
            }
        }

        internal static bool IsCurrentRoute(MoonRouteInfo route)
        {
            var start = StartOfRound.Instance;
            if (start == null || route == null) return false;
            // A route counts as current if it matches either the current level id or the same
            // level object.
            return start.currentLevelID == route.RouteIndex ||
                   (start.currentLevel != null && route.Level != null && start.currentLevel == route.Level);
        }

        // ----- rule display (contracts / security / risk / weather) -----

        internal static string FormatWeather(SelectableLevel level)
        {
            // The company check runs before the null check. A null level yields an empty name,
            // fails the company check, and returns "Unknown".
            if (IsCompanyMoon(level)) return "Safe";
            if (level == null) return "Unknown";
            // Weather is compared as ints against None; any other value is shown by its enum name.
            if ((int)level.currentWeather != (int)LevelWeatherType.None) return level.currentWeather.ToString();
            return "Clear";
        }

        internal static string FormatRisk(SelectableLevel level)
        {
            if (IsCompanyMoon(level)) return "Safe";
            // Risk text is trimmed, so " B " becomes "B". A null level or blank risk gives
            // "Unknown".
            string raw = level?.riskLevel;
            if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
            return "Unknown";
        }

        internal static string FormatRiskForDisplay(SelectableLevel level)
        {
            string risk = FormatRisk(level);
            // The "Safe" and "Unknown" values become empty strings, so display rows show no risk
            // for them.
            return risk == "Safe" || risk == "Unknown" ? string.Empty : risk;
        }

        internal static void RefreshContractAssignments()
        {
            MoonAssignments.RefreshAssignments("mitezo terminal moons");
        }

        internal static string GetContractTag(MoonRouteInfo route)
        {
            // The tag is empty when there is no assignment or the assignment holds no contract.
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment))
                return string.Empty;
            if (HasNoContract(assignment))
                return string.Empty;
            return MoonContractTags.ShortTag(assignment);
        }

        internal static string GetContractGameplayDescription(MoonRouteInfo route)
        {
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment))
                return string.Empty;
            if (HasNoContract(assignment))
                return string.Empty;
            // A blank gameplay description falls back to the briefing.
            return string.IsNullOrWhiteSpace(assignment.GameplayDescription)
                ? assignment.Briefing
                : assignment.GameplayDescription;
        }

        private static bool HasNoContract(MoonAssignmentPresentation assignment)
        {
            // An assignment counts as empty if its explicit member says so or if its fields are
            // placeholders.
            return ReadNoAssignment(assignment) || IsPlaceholder(assignment);
        }

        private static bool ReadNoAssignment(MoonAssignmentPresentation assignment)
        {
            // Older core builds lack the member; once it is found missing, stop asking.
            if (_noAssignmentMemberMissing)
                return false;
            try
            {
                // The member access lives in a non-inlined method so a missing member surfaces here.
                return ReadNoAssignmentMember(assignment);
            }
            catch (MissingMemberException)
            {
                _noAssignmentMemberMissing = true;
                return false;
            }
        }

        /// <summary>
        /// Because this method is not inlined, a missing member fails when this method is compiled
        /// on its first call. That happens inside ReadNoAssignment's try block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ReadNoAssignmentMember(MoonAssignmentPresentation assignment)
        {
            return assignment.NoAssignment;
        }

        private static bool IsPlaceholder(MoonAssignmentPresentation assignment)
        {
            // A placeholder is a short or display name of "-" after trimming, or a blank title.
            return assignment.ShortName.Trim() == "-" || assignment.DisplayName.Trim() == "-"
                   || string.IsNullOrWhiteSpace(assignment.Title);
        }

        internal static string GetContractRewardSummary(MoonRouteInfo route)
        {
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment))
                return string.Empty;
            if (HasNoContract(assignment))
                return string.Empty;
            // The reward text is trimmed and its whitespace squashed into one line.
            return TerminalText.SquashWhitespace(assignment.RewardSummary.Trim());
        }

        internal static string GetSecuritySummary(MoonRouteInfo route)
        {
            // Moons without a contract show no security summary at all.
            if (IsNoContractMoon(route))
                return string.Empty;
            // The security lookup is keyed by level id, which is -1 when the route or its level is
            // missing.
            if (!MoonSecurityDirectory.TryGet(LevelIdOf(route), out MoonSecurity info))
                return string.Empty;
            return FormatSecuritySummary(info);
        }

        private static bool IsNoContractMoon(MoonRouteInfo route)
        {
            // A null route is not treated as contract-less. Without an assignment, special moons
            // count as contract-less; with one, only placeholder assignments do, and the
            // NoAssignment member is not consulted here.
            if (route == null) return false;
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment))
                return Core.SpecialMoonRule.IsSpecial(route.Level, route.NounKeyword?.word);
            return IsPlaceholder(assignment);
        }

        internal static string FormatSecuritySummary(MoonSecurity info)
        {
            // The summary has two outcomes, "NONE" or "POSSIBLE", chosen by whether security is
            // enabled for the tier.
            if (!info.EnabledForTier) return "NONE";
            return "POSSIBLE";
        }

        private static bool TryGetAssignment(MoonRouteInfo route, out MoonAssignmentPresentation presentation)
        {
            // Both the level id and the route index are passed, each -1 when missing.
            return MoonContractTags.TryGet(LevelIdOf(route), route?.RouteIndex ?? -1, out presentation);
        }

        private static int LevelIdOf(MoonRouteInfo route)
        {
            return route?.Level != null ? route.Level.levelID : -1;
        }

        // ----- classification helpers -----

        internal static bool IsCompanyMoon(SelectableLevel level) { return IsCompanyMoonName(level?.PlanetName); }

        internal static bool IsCompanyMoonName(string name)
        {
            name = name ?? string.Empty;
            // Case-insensitive substring match on either of two name fragments. A null name
            // becomes empty and never matches.
            return name.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsFlaggedWeather(string weather)
        {
            if (string.IsNullOrWhiteSpace(weather)) return false;
            // Case-insensitive substring match, so the fragment "eclips" also matches longer forms
            // such as "Eclipsed". Blank weather never matches.
            return weather.IndexOf("meteor", StringComparison.OrdinalIgnoreCase) >= 0
                   || weather.IndexOf("tornado", StringComparison.OrdinalIgnoreCase) >= 0
                   || weather.IndexOf("eclips", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches any span from "&lt;" to the next "&gt;", whatever it contains.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RichTextTag = new System.Text.RegularExpressions.Regex("<[^>]*>");
    }

    /// <summary>
    /// One catalogue row. SourceConstellationLocked and LockedConstellationName are only filled in
    /// by BuildConstellations for the moons page.
    /// </summary>
    internal sealed class MoonRouteInfo
    {
        internal SelectableLevel Level;
        internal TerminalNode Node;
        internal TerminalNode ConfirmNode;
        internal TerminalKeyword NounKeyword;
        internal int RouteIndex;
        internal int Price;
        internal int SortIndex;
        internal bool SourceConstellationLocked;
        internal string LockedConstellationName;
        /// <summary>
        /// Prefers the level's planet name, then the noun word, and cleans whichever is used.
        /// </summary>
        internal string DisplayName => CleanPlanetName(Level?.PlanetName ?? NounKeyword?.word);

        internal static string CleanPlanetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown";
            string clean = value.Trim();
            // Strip a leading token made only of digits and dashes ("71 Gordion", "-23- Foo") so every
            // row shows the bare planet name.
            int space = clean.IndexOf(' ');
            // Example: "12 Alpha Beta" has the token "12", all digits, so it becomes "Alpha Beta".
            // "-- Foo" is kept because its token has no digit, and "42" is kept because it
            // contains no space.
            if (space > 0)
            {
                string token = clean.Substring(0, space);
                if (token.All(c => char.IsDigit(c) || c == '-') && token.Any(char.IsDigit))
                {
                    string remainder = clean.Substring(space + 1).Trim();
                    // If nothing follows the token, the full trimmed value is kept.
                    if (remainder.Length > 0) clean = remainder;
                }
            }
            return string.IsNullOrWhiteSpace(clean) ? "Unknown" : clean;
        }
    }

    /// <summary>
    /// One header group in the catalogue. SpecialRouteCount is non-zero only on a flat group that
    /// had the special group folded into it.
    /// </summary>
    internal sealed class ConstellationInfo
    {
        internal string Name;
        internal List<string> MoonNames = new List<string>();
        internal List<MoonRouteInfo> Routes = new List<MoonRouteInfo>();
        internal bool Unlocked;
        internal bool IsFallback;
        internal bool IsSpecial;
        internal int SpecialRouteCount;
    }

    // ---------------------------------------------------------------- route discovery

    // One resolved route: its noun keyword together with the info and confirm nodes it leads to.
    internal sealed class ResolvedMoonRoute
    {
        internal TerminalKeyword NounKeyword;
        internal TerminalNode InfoNode;
        internal TerminalNode ConfirmNode;
        internal int RouteIndex;
        internal int Price;
        internal int SortIndex;
    }

    // The result of one resolution pass: the resolved routes plus the moons that were not listed.
    internal sealed class MoonRouteResolution
    {
        /// <summary>
        /// Skipped entries are free-form descriptions added by the resolver and by DiscoverRoutes.
        /// </summary>
        internal readonly List<ResolvedMoonRoute> Routes = new List<ResolvedMoonRoute>();
        internal readonly List<string> Skipped = new List<string>();

        internal string FormatSkipLog()
        {
            // Example: two skipped moons A and B give "[Moons] Not listing 2 moon(s) without a
            // usable route: A; B.".
            return Skipped.Count == 0
                ? null
                : $"[Moons] Not listing {Skipped.Count} moon(s) without a usable route: {string.Join("; ", Skipped)}.";
        }
    }
}
