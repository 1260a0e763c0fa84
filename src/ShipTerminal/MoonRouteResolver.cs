/*
 * Builds the terminal's moon routes from the nouns of the route verb, and records as readable
 * strings the nouns and named levels that yield no route. Resolve walks each route verb's
 * compatible nouns and calls FindConfirmNode to find the node carrying the route index. It then
 * checks that index against the level-name list, which decides which indices are valid.
 */
using System;
using System.Collections.Generic;
using TelviVia.ShipSystems.Layout;
using UnityEngine;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class MoonRouteResolver
    {
        /// <summary>
        /// This is matched against each verb keyword's word after trimming and ignoring case, so "
        /// Route " also counts.
        /// </summary>
        internal const string RouteVerb = "route";

        internal static MoonRouteResolution Resolve(
            IReadOnlyList<TerminalKeyword> allKeywords,
            IReadOnlyList<string> levelNames,
            bool fuelOnlyTravelActive)
        {
            var resolution = new MoonRouteResolution();
            int levelCount = levelNames != null ? levelNames.Count : 0;
            // There is one flag per level index. A true entry drops later nouns for the same moon
            // and keeps that level out of the final skipped pass.
            var routed = new bool[levelCount];
            int keywordCount = allKeywords != null ? allKeywords.Count : 0;

            for (int i = 0; i < keywordCount; i++)
            {
                var keyword = allKeywords[i];
                if (keyword == null || !keyword.isVerb) continue;
                if (!string.Equals(keyword.word?.Trim(), RouteVerb, StringComparison.OrdinalIgnoreCase)) continue;
                var nouns = keyword.compatibleNouns;
                if (nouns == null) continue;

                for (int j = 0; j < nouns.Length; j++)
                {
                    var option = nouns[j];
                    if (option == null || option.noun == null || option.result == null) continue;

                    var info = option.result;
                    var confirmation = FindConfirmNode(info);
                    if (confirmation == null)
                    {
                        resolution.Skipped.Add($"{option.noun.word} (route noun has no confirm node)");
                        continue;
                    }

                    int index = confirmation.buyRerouteToMoon;
                    // FindConfirmNode only returns nodes whose index is at least 0, so only the
                    // upper bound needs a check. With null levelNames, levelCount is 0, so every
                    // noun stops here before levelNames is indexed.
                    if (index >= levelCount || string.IsNullOrWhiteSpace(levelNames[index]))
                    {
                        resolution.Skipped.Add($"{option.noun.word} (route target {index} has no level)");
                        continue;
                    }
                    // A later noun for an index that already has a route is dropped without a
                    // Skipped entry, so the first noun in keyword and noun order wins.
                    if (routed[index]) continue;

                    routed[index] = true;
                    // SortIndex is read before this add, so routes are numbered 0, 1, 2 in
                    // discovery order. A negative itemCost is clamped to 0 before the policy sees
                    // it.
                    resolution.Routes.Add(new ResolvedMoonRoute
                    {
                        NounKeyword = option.noun,
                        InfoNode = info,
                        ConfirmNode = confirmation,
                        RouteIndex = index,
                        // Fuel-only travel lists every route at no credits.
                        Price = FuelOnlyTravelPolicy.EffectiveRouteCredits(Math.Max(0, confirmation.itemCost), fuelOnlyTravelActive),
                        SortIndex = resolution.Routes.Count,
                    });
                }
            }

            // Named levels that no noun reached are reported here; levels with blank names are
            // never reported.
            for (int i = 0; i < levelCount; i++)
            {
                if (!routed[i] && !string.IsNullOrWhiteSpace(levelNames[i]))
                    resolution.Skipped.Add($"{levelNames[i]} (no route noun)");
            }

            return resolution;
        }

        // The confirm branch may sit directly on the info node, or be exported as a
        // CompatibleNoun confirm -> result. Follow only bounded confirmation structure.
        internal static TerminalNode FindConfirmNode(TerminalNode infoNode)
        {
            if (infoNode == null) return null;
            var directAction = infoNode.buyRerouteToMoon >= 0;
            if (directAction && !infoNode.isConfirmationNode) return infoNode;

            var options = infoNode.terminalOptions;
            if (options == null) return null;
            TerminalNode actionMatch = null;
            TerminalNode actionResult = null;
            // Eligible results carry a route index and are not confirmation nodes. A noun
            // "confirm" wins at once; otherwise the first result whose index equals the info
            // node's wins, then the first eligible result. Example: an info node at index 3 marked
            // as a confirmation node, with results at indices 5 then 3, returns the index 3 node.
            for (int i = 0; i < options.Length; i++)
            {
                var option = options[i];
                var result = option?.result;
                if (result == null || result.buyRerouteToMoon < 0 || result.isConfirmationNode) continue;
                if (option.noun != null && string.Equals(option.noun.word?.Trim(), "confirm", StringComparison.OrdinalIgnoreCase))
                    return result;
                if (actionResult == null) actionResult = result;
                if (actionMatch == null && directAction && result.buyRerouteToMoon == infoNode.buyRerouteToMoon)
                    actionMatch = result;
            }
            return actionMatch ?? actionResult;
        }
    }
}
