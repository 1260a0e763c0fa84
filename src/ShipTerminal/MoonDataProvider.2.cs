/*
 * Builds the ship terminal's moon catalogue and carries out route purchases through the terminal's
 * own nodes. Route discovery matches terminal keywords to the StartOfRound levels through
 * MoonRouteResolver and drops routes that MoonRouteVisibility hides, collecting a skip log as it
 * goes. BuildConstellations filters those routes through the finale and quota gates, then groups
 * them with MoonCatalogueGrouping into ConstellationInfo lists. AttemptRoute runs a chain of early
 * checks, then points the terminal at the route node, calls LoadNewNodeIfAffordable, and reads
 * which node the terminal ends on to choose a RouteResult. The remaining helpers turn a route's
 * level ID and route index into weather, risk, contract and security text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Core;
using TelviVia.ShipSystems.Fuel;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Modules.Objectives;
using ZENRIRIXCore.Modules.Routes;
using ZENRIRIXCore.Modules.Security;

namespace TelviVia.ShipSystems.ShipTerminal
{
    /// <summary>
    /// All members are static; the only state kept between calls is the marker that stops the same
    /// unroutable finale target from being logged twice.
    /// </summary>
    internal static class MoonDataProvider
    {
        /// <summary>
        /// Returns the resolved routes that visibility does not drop, in resolver order. When
        /// StartOfRound has no levels, it returns an empty list and skipLog stays null. Otherwise
        /// skipLog joins the resolver's skips, the visibility drops and a note on listed gated
        /// specials, or stays null if there are none.
        /// </summary>
        private static List<MoonRouteInfo> DiscoverRoutes(Terminal terminal, out string skipLog)
        {
            skipLog = null;

            // Resolving also records each route noun with SpecialMoonRule, so every discovery
            // refreshes that record as a side effect.
            MoonRouteResolution resolution = ResolveRoutes(terminal, out SelectableLevel[] levels);
            if (resolution == null) return new List<MoonRouteInfo>();
            List<MoonRouteInfo> list = new List<MoonRouteInfo>(resolution.Routes.Count);
            List<string> listedGatedMoons = null;
            foreach (ResolvedMoonRoute resolved in resolution.Routes)
            {
                // RouteIndex indexes the same levels array that was passed to the resolver as
                // names, so index and level always match.
                SelectableLevel level = levels[resolved.RouteIndex];
                TerminalKeyword routeNoun = resolved.NounKeyword;
                string nounWord = routeNoun != null ? routeNoun.word : null;
                // Dropped moons go into resolution.Skipped, which works only because FormatSkipLog
                // is called after this loop.
                if (MoonRouteVisibility.IsDropped(level, nounWord,
                        out RouteHiders hiders))
                {
                    resolution.Skipped.Add(level.PlanetName +
                        " (hidden by " + MoonRouteVisibility.DescribeHiders(hiders) + ")");
                    continue;
                }
                // The gated-specials list is created on first use, so it stays null when no such
                // moon is listed; the check after the loop relies on that.
                if (hiders != RouteHiders.None)
                {
                    // A special that a route owner hides but that is still
                    // listed is named in the log, with why it is special and
                    // who hides it.
                    SpecialMoonReason specialReason =
                        SpecialMoonRule.Classify(level, nounWord);
                    (listedGatedMoons ?? (listedGatedMoons =
                        new List<string>())).Add(
                            level.PlanetName + " (" +
                            MoonRouteVisibility.DescribeHiders(hiders) +
                            "; special " + specialReason +
                            "; route noun " + nounWord + ")");
                }
                // The two lock fields keep their defaults here; BuildConstellations sets them
                // later, and only for specials on the Moons page.
                list.Add(new MoonRouteInfo
                {
                    Level = level,
                    Node = resolved.InfoNode,
                    ConfirmNode = resolved.ConfirmNode,
                    NounKeyword = resolved.NounKeyword,
                    RouteIndex = resolved.RouteIndex,
                    Price = resolved.Price,
                    SortIndex = resolved.SortIndex
                });
            }

            // A null resolver log with one listed gated special yields only "[Moons] Listing 1
            // special moon(s) a route owner hides: ...". Otherwise the two parts are joined with
            // one space.
            skipLog = resolution.FormatSkipLog();
            if (listedGatedMoons != null)
            {
                string line =
                    $"[Moons] Listing {listedGatedMoons.Count} special moon(s) " +
                    $"a route owner hides: {string.Join("; ", listedGatedMoons)}.";
                skipLog = skipLog == null ? line : skipLog + " " + line;
            }
            return list;
        }

        /// <summary>
        /// Runs resolution only for its side effect of recording route nouns with SpecialMoonRule;
        /// the result is thrown away.
        /// </summary>
        internal static void RememberRouteNouns(Terminal terminal)
        {
            ResolveRoutes(terminal, out _);
        }

        private static MoonRouteResolution ResolveRoutes(
            Terminal terminal,
            out SelectableLevel[] levels)
        {
            // With no StartOfRound yet, the null result makes DiscoverRoutes return an empty list.
            levels = StartOfRound.Instance?.levels;
            if (levels == null) return null;
            string[] names = new string[levels.Length];
            // Null levels keep a null name in their slot, so the names array stays parallel to
            // levels.
            for (int i = 0; i < levels.Length; i++) names[i] = levels[i]?.PlanetName;

            // The last argument reports whether fuel-only travel is active. A missing terminal or
            // node set passes null keywords through the null-conditional chain.
            MoonRouteResolution resolution = MoonRouteResolver.Resolve(
                terminal?.terminalNodes?.allKeywords, names, ShipSystemsController.IsFuelOnlyTravelActive());
            foreach (ResolvedMoonRoute route in resolution.Routes)
            {
                TerminalKeyword noun = route.NounKeyword;
                SpecialMoonRule.RememberRouteNoun(
                    levels[route.RouteIndex], noun != null ? noun.word : null);
            }
            return resolution;
        }

        /// <summary>
        /// Pipeline: discover routes, take the finale's forced route if there is one, otherwise
        /// filter by finale and quota gates, group, apply the special-moon ordering (Moons page
        /// only), and fold a lone specials group into the fallback.
        /// </summary>
        internal static List<ConstellationInfo> BuildConstellations(
            Terminal terminal, out string skipLog, bool forMoonsPage = false)
        {
            List<MoonRouteInfo> routes = DiscoverRoutes(terminal, out skipLog);

            FinaleRoutes.EnsureCatalogueFilterInstalled();
            // A forced finale route bypasses all filtering and grouping: the result is one
            // unlocked constellation with the finale's name that holds just the target route. If
            // the target was not discovered, a single warning is logged and the list is empty.
            if (FinaleRoutes.TryGetForcedRoute(out int targetIndex, out string finaleConstellationName))
            {
                MoonRouteInfo targetRoute = routes.FirstOrDefault(route =>
                    route.RouteIndex == targetIndex);
                if (targetRoute == null)
                {
                    LogUnroutableFinaleTarget(targetIndex);
                    return new List<ConstellationInfo>();
                }
                // Clearing the marker lets a later failure of the same target be logged again.
                _loggedUnroutableFinaleTarget = -1;

                return new List<ConstellationInfo>
                {
                    new ConstellationInfo
                    {
                        Name = finaleConstellationName,
                        MoonNames = new List<string> { targetRoute.DisplayName },
                        Routes = new List<MoonRouteInfo> { targetRoute },
                        Unlocked = true
                    }
                };
            }
            _loggedUnroutableFinaleTarget = -1;

            // Routes the finale hides from the catalogue are dropped before
            // grouping.
            routes = routes
                .Where(route => FinaleRoutes.IsRouteVisibleInCatalogue(route.RouteIndex, route.Level))
                .ToList();

            // Moons the quota gate keeps hidden are dropped here, BEFORE
            // grouping, so the grouping only ever sees the moons that are
            // actually listed.
            routes = routes
                .Where(route => QuotaMoonRouteGate.IsUnlocked(
                    route.Level?.PlanetName ?? route.DisplayName))
                .ToList();

            // The constellation listings are loaded at most once per rebuild,
            // and only when the grouping asks for them.
            IReadOnlyList<ConstellationListing> listings = null;
            // listings is captured by the closure and also read by FindListing below, so it is
            // only filled if the grouping actually called the getter; otherwise no group can claim
            // a listing.
            bool listingsLoaded = false;
            Func<IReadOnlyList<ConstellationListing>> getGroupingListings = () =>
            {
                if (!listingsLoaded)
                {
                    listings = ConstellationMoonMap.LoadListings();
                    listingsLoaded = true;
                }
                return listings;
            };

            // Group from the stored planet name, the display name and the
            // route noun of each kept route.
            IReadOnlyList<string>[] kept = new IReadOnlyList<string>[routes.Count];
            // kept[i] describes routes[i]; group plans refer to routes by these indices. Any of
            // the three names may be null.
            for (int i = 0; i < routes.Count; i++)
                kept[i] = new[]
                {
                    routes[i].Level?.PlanetName,
                    routes[i].DisplayName,
                    routes[i].NounKeyword?.word
                };

            // Specials per the configured order, used by the Moons page only.
            bool[] isSpecial = null;
            List<int> specialOrder = null;
            // The default order string applies when the TerminalSpecialMoons setting is absent.
            // specialOrder holds indices into routes.
            if (forMoonsPage)
            {
                isSpecial = new bool[routes.Count];
                for (int i = 0; i < routes.Count; i++)
                    isSpecial[i] = SpecialMoonRule.IsSpecial(routes[i].Level,
                        routes[i].NounKeyword?.word);
                specialOrder = MoonCatalogueGrouping.OrderSpecials(kept, isSpecial,
                    ShipSystemsBootstrap.TerminalSpecialMoons?.Value ?? "Gordion, Galetry, Oxyde");
            }

            // This first plan keeps the specials in their source constellations, which the lock
            // lookup below needs.
            List<MoonGroupPlan> plan = MoonCatalogueGrouping.Plan(
                kept, ConstellationsModCompat.Installed, getGroupingListings, null);

            // The Moons page's locked constellations: each SPECIAL moon's source
            // constellation and whether the constellation progression has
            // unlocked it.
            if (specialOrder != null && specialOrder.Count > 0)
            {
                // sourceInfo is indexed by route index, like kept. It reports where each special
                // sat in the first plan and whether that constellation is unlocked.
                MoonSourceAccess[] sourceInfo = MoonCatalogueGrouping.GetSourceAccess(
                    routes.Count, plan, ConstellationUnlockRules.IsUnlocked);
                foreach (int specialIndex in specialOrder)
                {
                    // A special takes its lock state from the constellation it came from, even
                    // though the second plan lists it in the specials group.
                    routes[specialIndex].SourceConstellationLocked = !sourceInfo[specialIndex].Unlocked;
                    routes[specialIndex].LockedConstellationName = sourceInfo[specialIndex].LockedConstellationName;
                }
                // Re-plan with the specials pulled out in their configured order.
                plan = MoonCatalogueGrouping.Plan(kept, ConstellationsModCompat.Installed,
                    getGroupingListings, specialOrder);
            }

            // Group members are indices into routes, mapped back to the route objects here.
            var constellations = new List<ConstellationInfo>(plan.Count);
            foreach (MoonGroupPlan g in plan)
            {
                var members = new List<MoonRouteInfo>(g.Members.Count);
                foreach (int i in g.Members) members.Add(routes[i]);

                ConstellationListing claimed = null;
                // Only named constellation groups look up a listing; flat, leftover and special
                // groups name their moons from their members.
                if (!g.IsFlat && !g.IsLeftover && !g.IsSpecial)
                {
                    claimed = FindListing(listings, g.Key);
                    // Outside the finale, a claimed group left with no routes (for example, every
                    // moon filtered out by the quota gate) is dropped if the finale hides its name
                    // or any of its listed moons. Otherwise it is still shown, with the listing's
                    // moon names.
                    if (claimed != null && !FinaleRoutes.IsFinaleActive &&
                        members.Count == 0)
                    {
                        if (FinaleRoutes.IsHiddenConstellationName(g.DisplayName))
                            continue;

                        if (claimed.Moons.Any(FinaleRoutes.IsHiddenMoonName))
                            continue;
                    }
                }

                // Only named groups consult ConstellationUnlockRules; flat, leftover and special
                // groups are always unlocked.
                constellations.Add(new ConstellationInfo
                {
                    Name = g.DisplayName,
                    GroupKey = g.Key,
                    MoonNames = claimed != null
                        ? new List<string>(claimed.Moons)
                        : members.Select(route => route.DisplayName).ToList(),
                    Routes = members,
                    Unlocked = g.IsSpecial ||
                        g.IsFlat ||
                        g.IsLeftover ||
                        ConstellationUnlockRules.IsUnlocked(g.DisplayName),
                    IsFallback = g.IsFlat,
                    IsLeftover = g.IsLeftover,
                    IsSpecial = g.IsSpecial
                });
            }

            // A lone specials group next to the fallback constellation folds
            // into the fallback.
            if (constellations.Count == 2 &&
                constellations[0].IsSpecial && constellations[1].IsFallback)
            {
                // Only an exact pair [specials, fallback] folds. For example, 2 specials and 5
                // fallback routes give a fallback of 7 routes, the 2 specials first, with
                // SpecialRouteCount 2.
                ConstellationInfo fallback = constellations[1];
                fallback.SpecialRouteCount = constellations[0].Routes.Count;
                fallback.Routes.InsertRange(0, constellations[0].Routes);
                fallback.MoonNames.InsertRange(0, constellations[0].MoonNames);
                constellations.RemoveAt(0);
            }

            return constellations;
        }

        /// <summary>
        /// Exact ordinal key match, first hit wins; a null listings list returns null.
        /// </summary>
        private static ConstellationListing FindListing(
            IReadOnlyList<ConstellationListing> listings, string key)
        {
            if (listings == null) return null;
            for (int i = 0; i < listings.Count; i++)
                if (string.Equals(listings[i]?.Key, key, StringComparison.Ordinal))
                    return listings[i];
            return null;
        }

        /// <summary>
        /// Holds the last target index that was logged; -1 means none is pending.
        /// </summary>
        private static int _loggedUnroutableFinaleTarget = -1;

        /// <summary>
        /// Warns once per distinct target. Repeated rebuilds with the same unroutable target stay
        /// silent until the marker is reset.
        /// </summary>
        private static void LogUnroutableFinaleTarget(int targetIndex)
        {
            if (_loggedUnroutableFinaleTarget == targetIndex) return;
            _loggedUnroutableFinaleTarget = targetIndex;

            SelectableLevel[] levels = StartOfRound.Instance?.levels;
            // The name is looked up only for an in-range index; otherwise the message shows "no
            // level".
            string name = levels != null && targetIndex >= 0 && targetIndex < levels.Length
                ? levels[targetIndex]?.PlanetName
                : null;
            TerminalBootstrap.Log?.LogWarning(
                $"[Moons] The finale's forced route target {targetIndex} ({name ?? "no level"}) has no usable route noun; listing no moons.");
        }

        /// <summary>
        /// Attempts to route to a moon using the terminal's own route confirm node.
        /// </summary>
        internal static RouteResult AttemptRoute(Terminal terminal, MoonRouteInfo route, out string resultText)
        {
            // TryRoute supplies text only for fuel denials and for node text taken from the
            // terminal; every other result falls back to the generic text for its RouteResult.
            RouteResult result = TryRoute(terminal, route, out resultText);
            if (string.IsNullOrWhiteSpace(resultText))
                resultText = RouteResultToText(result, route);
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order, each returning early: terminal, arguments, challenge file,
        /// finale lock, ship busy, credits cooldown, already orbiting, fuel. Only after all of them
        /// pass does the purchase run.
        /// </summary>
        private static RouteResult TryRoute(
            Terminal terminal,
            MoonRouteInfo route,
            out string resultText)
        {
            resultText = null;
            StartOfRound start = StartOfRound.Instance;
            if (terminal == null) return RouteResult.NoTerminal;
            if (start == null || route == null || route.Level == null || route.RouteIndex < 0)
            {
                TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Route attempt rejected before node resolution: start={(start == null ? "null" : "ok")}, route={(route == null ? "null" : route.DisplayName)}, level={(route?.Level == null ? "null" : "ok")}, routeIndex={route?.RouteIndex ?? -1}.");
                return RouteResult.NoRoute;
            }
            if (start.isChallengeFile) return RouteResult.ChallengeFile;
            if (FinaleRoutes.ShouldBlockRouteAttempt(route.RouteIndex))
                return RouteResult.RouteLocked;

            // The stale flag is cleared before the busy check, so a generation flag left over
            // while in orbit does not report the ship as busy.
            ClearStaleDungeonGenerationFlagForOrbit(start);

            if (!start.inShipPhase ||
                start.travellingToNewLevel ||
                start.beganLoadingNewLevel ||
                (RoundManager.Instance != null && RoundManager.Instance.dungeonIsGenerating))
            {
                return RouteResult.ShipBusy;
            }

            if (terminal.useCreditsCooldown) return RouteResult.CreditsBusy;

            if (IsCurrentRoute(route))
                return RouteResult.AlreadyOrbiting;

            // The fuel check blocks only when the fuel system reports itself available; otherwise
            // the purchase goes ahead.
            ShipFuelQuote quote = GetRouteFuelQuote(route);
            if (quote.FuelSystemAvailable && !quote.IsAffordable)
            {
                resultText = quote.DenialText;
                return RouteResult.NotEnoughFuel;
            }

            TerminalNode confirmNode = route.ConfirmNode;
            TerminalNode routeNode = route.Node;
            if (confirmNode == null || routeNode == null)
            {
                TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Route attempt for {route.DisplayName} has no route or confirm node.");
                return RouteResult.NoRoute;
            }

            // Saved so the failure paths can restore what the terminal was showing.
            TerminalNode originalNode = terminal.currentNode;

            // Setting the terminal's current node to the route node means the
            // confirm node operates on the correct route.
            terminal.currentNode = routeNode;

            // Let Terminal.LoadNewNodeIfAffordable handle the purchase the way
            // the terminal itself does.
            try
            {
                // The catch restores the saved node so a thrown purchase does not leave the
                // terminal on the route node.
                terminal.LoadNewNodeIfAffordable(confirmNode);
            }
            catch (Exception ex)
            {
                terminal.currentNode = originalNode;
                TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Standard route purchase failed for {route.DisplayName}: {ex.Message}");
                return RouteResult.RouteRejected;
            }
            // If currentNode is still routeNode, the terminal loaded no node of its own.
            TerminalNode routedNode = terminal.currentNode;
            bool vanillaRouteOwnedTerminal =
                !ReferenceEquals(routedNode, routeNode);

            // Treated as accepted if a credits cooldown started, travel began, or the terminal
            // landed on the confirm node. The host gets Success and clients get RequestSent, with
            // the node's text shown; currentNode is left as the terminal set it.
            if (terminal.useCreditsCooldown ||
                start.travellingToNewLevel ||
                vanillaRouteOwnedTerminal && ReferenceEquals(routedNode, confirmNode))
            {
                resultText = FormatVanillaNodeText(terminal, vanillaRouteOwnedTerminal && routedNode != null ? routedNode : confirmNode);
                return start.IsServer ? RouteResult.Success : RouteResult.RequestSent;
            }

            // The terminal moved to some other node, which is taken as its own denial.
            if (vanillaRouteOwnedTerminal && routedNode != null)
            {
                // The terminal rejected this route through its own rules.
                // Leave its node in terminal.currentNode and show the same
                // text ourselves.
                resultText = FormatVanillaNodeText(terminal, routedNode);
                return RouteResult.TerminalDenied;
            }
            // The terminal did nothing: restore the node, then re-quote fuel so a fuel shortage is
            // reported as such rather than as a generic rejection.
            terminal.currentNode = originalNode;
            ShipFuelQuote postQuote = GetRouteFuelQuote(route);
            if (postQuote.FuelSystemAvailable && !postQuote.IsAffordable)
            {
                resultText = postQuote.DenialText;
                return RouteResult.NotEnoughFuel;
            }
            return RouteResult.RouteRejected;
        }

        /// <summary>
        /// Returns a default quote for a missing route or negative index, or when no controller
        /// exists after EnsureInstance.
        /// </summary>
        internal static ShipFuelQuote GetRouteFuelQuote(MoonRouteInfo route)
        {
            if (route == null || route.RouteIndex < 0) return default;
            ShipSystemsController.EnsureInstance();
            ShipSystemsController controller = ShipSystemsController.Instance;
            return controller != null
                ? controller.GetServerRouteQuote(route.RouteIndex)
                : default;
        }

        /// <summary>
        /// Runs the terminal's own TextPostProcess and falls back to the raw display text if it
        /// throws. Tags are then stripped, so "&lt;b&gt;Routing&lt;/b&gt;" becomes "Routing" before
        /// whitespace is squashed. Returns null for a missing or blank node text.
        /// </summary>
        private static string FormatVanillaNodeText(Terminal terminal, TerminalNode node)
        {
            if (node == null || string.IsNullOrWhiteSpace(node.displayText)) return null;

            string processed;
            try
            {
                processed = terminal.TextPostProcess(node.displayText, node);
            }
            catch (Exception ex)
            {
                TerminalBootstrap.Log?.LogWarning(
                    $"[Moons] Route node text post-processing failed for {node.name}: {ex.Message}");
                processed = node.displayText;
            }

            return TerminalText.SquashWhitespace(RichTextTag.Replace(processed ?? string.Empty, string.Empty));
        }

        /// <summary>
        /// Does nothing unless generation is flagged; clears the flag only when the ship is in
        /// orbit and neither travelling nor loading.
        /// </summary>
        private static void ClearStaleDungeonGenerationFlagForOrbit(StartOfRound start)
        {
            RoundManager round = RoundManager.Instance;
            if (start == null || round == null || !round.dungeonIsGenerating) return;

            // While fully back in orbit and out of both load phases, there is
            // no active generation to protect.
            if (start.inShipPhase &&
                !start.travellingToNewLevel &&
                !start.beganLoadingNewLevel)
            {
                round.dungeonIsGenerating = false;
            }
        }

        /// <summary>
        /// The RequestSent wording depends on whether the fuel system is enabled. RouteLocked uses
        /// the finale's denial text, or a generic line when that text is empty.
        /// </summary>
        internal static string RouteResultToText(RouteResult result, MoonRouteInfo route)
        {
            switch (result)
            {
                case RouteResult.Success:
                    return $"Autopilot routing to {route.DisplayName}.";
                case RouteResult.RequestSent:
                    return ShipSystemsController.IsFuelSystemEnabled()
                        ? $"Route request sent for {route.DisplayName}. Awaiting ship fuel authorization."
                        : $"Route request sent for {route.DisplayName}. Awaiting ship authorization.";
                case RouteResult.AlreadyOrbiting:
                    return "The ship is already in orbit around this moon.";
                case RouteResult.ChallengeFile:
                    return "Routing is disabled during challenge moons.";
                case RouteResult.RouteLocked:
                {
                    string denial = FinaleRoutes.GetRouteDenialText(route?.RouteIndex ?? -1);
                    return string.IsNullOrEmpty(denial) ? "That route is currently unavailable." : denial;
                }
                case RouteResult.ShipBusy:
                    return "The ship cannot change route right now.";
                case RouteResult.CreditsBusy:
                    return "The terminal is still syncing route authorization.";
                case RouteResult.NoTerminal:
                    return "Terminal unavailable.";
                case RouteResult.NotEnoughFuel:
                    return "Insufficient ship fuel for that route.";
                case RouteResult.TerminalDenied:
                    return "The terminal declined that route.";
                case RouteResult.RouteRejected:
                    return "That route was declined by a terminal or progression rule.";
                default:
                    return "Route node unavailable.";
            }
        }

        /// <summary>
        /// Matches when currentLevelID equals the route index, or when the current level is the
        /// same level object.
        /// </summary>
        internal static bool IsCurrentRoute(MoonRouteInfo route)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null || route == null) return false;
            return start.currentLevelID == route.RouteIndex ||
                (start.currentLevel != null && route.Level != null && start.currentLevel == route.Level);
        }

        /// <summary>
        /// A null level is not a company moon, since the empty name matches neither word, so it
        /// reads "Unknown". Weather None reads "Clear"; any other value uses its enum name.
        /// </summary>
        internal static string FormatWeather(SelectableLevel level)
        {
            // Company stations read "Safe", same as under Risk.
            if (IsCompanyMoon(level)) return "Safe";
            if (level == null) return "Unknown";
            if (level.currentWeather == LevelWeatherType.None) return "Clear";
            return level.currentWeather.ToString();
        }

        /// <summary>
        /// A blank or missing risk level reads "Unknown"; any other value is trimmed.
        /// </summary>
        internal static string FormatRisk(SelectableLevel level)
        {
            // Company stations read "Safe".
            if (IsCompanyMoon(level)) return "Safe";

            string raw = level?.riskLevel;
            return string.IsNullOrWhiteSpace(raw) ? "Unknown" : raw.Trim();
        }

        internal static void RefreshContractAssignments()
        {
            MoonAssignments.RefreshAssignments("mitezo terminal moons");
        }

        /// <summary>
        /// Empty string when there is no assignment, "-" for a placeholder, otherwise the short
        /// tag.
        /// </summary>
        internal static string GetContractTag(MoonRouteInfo route)
        {
            return TryGetAssignment(route, out MoonAssignmentPresentation assignment)
                ? (IsPlaceholder(assignment)
                    ? "-"
                    : MoonContractTags.ShortTag(assignment))
                : string.Empty;
        }

        internal static string GetContractTitle(MoonRouteInfo route)
        {
            return TryGetAssignment(route, out MoonAssignmentPresentation assignment)
                && !IsPlaceholder(assignment)
                ? assignment.Title
                : string.Empty;
        }

        /// <summary>
        /// Falls back to the briefing when the gameplay description is blank.
        /// </summary>
        internal static string GetContractGameplayDescription(MoonRouteInfo route)
        {
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment)
                || IsPlaceholder(assignment)) return string.Empty;
            return string.IsNullOrWhiteSpace(assignment.GameplayDescription)
                ? assignment.Briefing
                : assignment.GameplayDescription;
        }

        /// <summary>
        /// An assignment counts as a placeholder when its short or display name trims to "-", or
        /// when it has no title.
        /// </summary>
        private static bool IsPlaceholder(MoonAssignmentPresentation assignment)
        {
            return assignment.ShortName.Trim() == "-" ||
                   assignment.DisplayName.Trim() == "-" ||
                   string.IsNullOrWhiteSpace(assignment.Title);
        }

        internal static string GetContractRewardSummary(MoonRouteInfo route)
        {
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment)
                || IsPlaceholder(assignment))
                return string.Empty;
            return TerminalText.SquashWhitespace(
                assignment.RewardSummary.Trim());
        }

        /// <summary>
        /// A route with no assignment counts as no-contract only if it is special; with an
        /// assignment, only if the assignment is a placeholder.
        /// </summary>
        private static bool IsNoContractMoon(MoonRouteInfo route)
        {
            if (route == null) return false;
            if (!TryGetAssignment(route, out MoonAssignmentPresentation assignment))
                return SpecialMoonRule.IsSpecial(route.Level,
                    route.NounKeyword?.word);
            return IsPlaceholder(assignment);
        }

        /// <summary>
        /// Empty for no-contract moons and for level IDs the security directory does not know.
        /// </summary>
        internal static string GetSecuritySummary(MoonRouteInfo route)
        {
            if (IsNoContractMoon(route)) return string.Empty;
            MoonSecurity info = default;
            if (!MoonSecurityDirectory.TryGet(LevelIdOf(route), out info))
                return string.Empty;
            return FormatSecuritySummary(info);
        }

        /// <summary>
        /// A tier-enabled entry with 25 gives "POSSIBLE (25%)", formatted with invariant culture.
        /// </summary>
        internal static string FormatSecuritySummary(MoonSecurity info)
        {
            if (!info.EnabledForTier) return "NONE";
            return "POSSIBLE (" + info.ActivationChancePercent
                .ToString(CultureInfo.InvariantCulture) + "%)";
        }

        /// <summary>
        /// Looks up by both level ID and route index, passing -1 for whichever is missing.
        /// </summary>
        private static bool TryGetAssignment(
            MoonRouteInfo route, out MoonAssignmentPresentation presentation)
        {
            return MoonContractTags.TryGet(
                LevelIdOf(route), route != null ? route.RouteIndex : -1, out presentation);
        }

        private static int LevelIdOf(MoonRouteInfo route)
        {
            return route?.Level != null ? route.Level.levelID : -1;
        }

        internal static bool IsCompanyMoon(SelectableLevel level)
        {
            return IsCompanyMoonName(level != null ? level.PlanetName : null);
        }

        /// <summary>
        /// True only for levels that spawn enemies and scrap and are not company moons.
        /// </summary>
        internal static bool HasFacility(SelectableLevel level)
        {
            return level != null && level.spawnEnemiesAndScrap && !IsCompanyMoon(level);
        }

        /// <summary>
        /// Company station check by name.
        /// </summary>
        internal static bool IsCompanyMoonName(string name)
        {
            // Case-insensitive substring test, so "71 gordion" matches. A null name is treated as
            // empty and matches neither word.
            name = name ?? string.Empty;
            return name.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Company constellation check: by its routes' levels, then by its
        /// moon names.
        /// </summary>
        internal static bool IsCompanyConstellation(ConstellationInfo constellation)
        {
            // Leftover and special groups are never company constellations, even if they hold a
            // company moon.
            if (constellation == null || constellation.IsLeftover || constellation.IsSpecial)
                return false;
            if (constellation.Routes != null &&
                constellation.Routes.Any(route => IsCompanyMoon(route?.Level)))
                return true;
            return constellation.MoonNames != null &&
                   constellation.MoonNames.Any(IsCompanyMoonName);
        }

        /// <summary>
        /// Substring match, so "Eclipsed" and "Meteor shower" are both flagged; blank input is not.
        /// </summary>
        internal static bool IsFlaggedWeather(string weather)
        {
            if (string.IsNullOrWhiteSpace(weather)) return false;
            return weather.IndexOf("meteor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   weather.IndexOf("tornado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   weather.IndexOf("eclips", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Removes any text from "&lt;" to the next "&gt;"; tags are not nested.
        /// </summary>
        private static readonly Regex RichTextTag = new Regex("<[^>]*>");
    }

    /// <summary>
    /// One listed route. SourceConstellationLocked and LockedConstellationName are set only for
    /// specials on the Moons page.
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
        /// Uses the planet name, or the route noun when there is no level, then cleans it.
        /// </summary>
        internal string DisplayName
        {
            get
            {
                string name = Level?.PlanetName ?? NounKeyword?.word;
                return CleanPlanetName(name);
            }
        }

        /// <summary>
        /// "41 Foo" becomes "Foo"; a single word such as "41" and a name without a leading number
        /// stay as they are; blank input gives "Unknown".
        /// </summary>
        private static string CleanPlanetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown";

            string text = value.Trim();

            int spaceIndex = text.IndexOf(' ');
            if (spaceIndex > 0)
            {
                string prefix = text.Substring(0, spaceIndex);
                // A name with only one word keeps its number, because spaceIndex must be above 0. A
                // number may carry dashes ("-23- Foo"); a token of dashes alone is kept.
                if (prefix.All(c => char.IsDigit(c) || c == '-') && prefix.Any(char.IsDigit))
                    text = text.Substring(spaceIndex + 1).Trim();
            }

            return string.IsNullOrWhiteSpace(text) ? "Unknown" : text;
        }
    }

    /// <summary>
    /// SpecialRouteCount is nonzero only after the specials group has been folded into the
    /// fallback, and then counts the leading routes that are specials.
    /// </summary>
    internal sealed class ConstellationInfo
    {
        internal string Name;
        internal bool Unlocked;
        internal bool IsFallback;
        internal bool IsLeftover;
        internal bool IsSpecial;
        internal int SpecialRouteCount;
        internal string GroupKey;

        /// <summary>
        /// A finale constellation has no GroupKey, so its key is derived from its name.
        /// </summary>
        internal string Key
        {
            get { return string.IsNullOrWhiteSpace(GroupKey) ? TerminalText.NormalizeKey(Name) : GroupKey; }
        }

        internal List<string> MoonNames = new List<string>();
        internal List<MoonRouteInfo> Routes = new List<MoonRouteInfo>();
    }

    /// <summary>
    /// Resolver output for one route; RouteIndex indexes the StartOfRound levels array.
    /// </summary>
    internal sealed class ResolvedMoonRoute
    {
        internal TerminalKeyword NounKeyword;
        internal TerminalNode InfoNode;
        internal TerminalNode ConfirmNode;
        internal int RouteIndex;
        internal int Price;
        internal int SortIndex;
    }

    internal sealed class MoonRouteResolution
    {
        internal readonly List<ResolvedMoonRoute> Routes = new List<ResolvedMoonRoute>();
        internal readonly List<string> Skipped = new List<string>();

        /// <summary>
        /// Null when nothing was skipped, so callers can test for null before logging.
        /// </summary>
        internal string FormatSkipLog()
        {
            return Skipped.Count == 0
                ? null
                : $"[Moons] Not listing {Skipped.Count} moon(s) without a usable route: {string.Join("; ", Skipped)}.";
        }
    }
}
