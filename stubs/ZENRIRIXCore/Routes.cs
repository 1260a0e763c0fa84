// Working replacement for ZENRIRIXCore.Modules.Routes (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules.Routes
{
    /// <summary>
    /// The finale: a mode owned by another module in which the catalogue offers one forced route and
    /// every other route is refused. Its destinations (moons and constellations) stay hidden from the
    /// catalogue until it runs. Route indices index StartOfRound.levels.
    /// </summary>
    public static class FinaleRoutes
    {
        private static readonly HashSet<string> HiddenMoons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> HiddenConstellations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int s_forcedRoute = -1;
        private static string s_finaleName = string.Empty;
        private static string s_denialText = string.Empty;

        public static bool IsFinaleActive { get; private set; }

        /// <summary>True once a catalogue has asked for the finale's filtering.</summary>
        public static bool IsCatalogueFilterInstalled { get; private set; }

        /// <summary>Set by the finale's owner: the destinations hidden until the finale runs.</summary>
        public static void ConfigureHidden(IEnumerable<string> hiddenMoonNames, IEnumerable<string> hiddenConstellationNames)
        {
            HiddenMoons.Clear();
            HiddenConstellations.Clear();
            foreach (string name in hiddenMoonNames ?? Array.Empty<string>())
            {
                string key = Normalize(name);
                if (key.Length > 0) HiddenMoons.Add(key);
            }

            foreach (string name in hiddenConstellationNames ?? Array.Empty<string>())
            {
                string key = Normalize(name);
                if (key.Length > 0) HiddenConstellations.Add(key);
            }
        }

        /// <summary>Started by the finale's owner: only <paramref name="forcedRouteIndex"/> is routable.</summary>
        public static void Begin(int forcedRouteIndex, string finaleName, string denialText)
        {
            IsFinaleActive = true;
            s_forcedRoute = forcedRouteIndex;
            s_finaleName = finaleName ?? string.Empty;
            s_denialText = denialText ?? string.Empty;
        }

        public static void End()
        {
            IsFinaleActive = false;
            s_forcedRoute = -1;
            s_finaleName = string.Empty;
            s_denialText = string.Empty;
        }

        /// <summary>
        /// Idempotent. The catalogues that call it filter through the queries below, so there is
        /// nothing further to hook.
        /// </summary>
        public static void EnsureCatalogueFilterInstalled()
        {
            IsCatalogueFilterInstalled = true;
        }

        public static bool TryGetForcedRoute(out int routeIndex, out string reason)
        {
            routeIndex = -1;
            reason = null;
            if (!IsFinaleActive || s_forcedRoute < 0)
            {
                return false;
            }

            routeIndex = s_forcedRoute;
            reason = s_finaleName;
            return true;
        }

        public static bool IsRouteVisibleInCatalogue(int routeIndex, SelectableLevel level)
        {
            if (IsFinaleActive)
            {
                return s_forcedRoute < 0 || routeIndex == s_forcedRoute;
            }

            return !IsHiddenMoonName(level != null ? level.PlanetName : null);
        }

        public static bool IsHiddenConstellationName(string name)
        {
            return HiddenConstellations.Contains(Normalize(name));
        }

        public static bool IsHiddenMoonName(string name)
        {
            return HiddenMoons.Contains(Normalize(name));
        }

        public static bool ShouldBlockRouteAttempt(int routeIndex)
        {
            if (IsFinaleActive)
            {
                return s_forcedRoute >= 0 && routeIndex != s_forcedRoute;
            }

            // Before the finale its destinations cannot be reached.
            return IsHiddenMoonName(PlanetNameOf(routeIndex));
        }

        /// <summary>Why the route is refused; empty when it is not.</summary>
        public static string GetRouteDenialText(int routeIndex)
        {
            if (!ShouldBlockRouteAttempt(routeIndex))
            {
                return string.Empty;
            }

            if (IsFinaleActive)
            {
                return s_denialText.Length > 0
                    ? s_denialText
                    : "Only the " + (s_finaleName.Length > 0 ? s_finaleName : "finale") + " route is open.";
            }

            return "That route is not open yet.";
        }

        private static string PlanetNameOf(int routeIndex)
        {
            SelectableLevel[] levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : null;
            return levels != null && routeIndex >= 0 && routeIndex < levels.Length && levels[routeIndex] != null
                ? levels[routeIndex].PlanetName
                : null;
        }

        // "71 Gordion" and "gordion" name the same moon.
        private static string Normalize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            string trimmed = name.Trim();
            int i = 0;
            while (i < trimmed.Length && char.IsDigit(trimmed[i])) i++;
            if (i > 0 && i < trimmed.Length && char.IsWhiteSpace(trimmed[i]))
            {
                trimmed = trimmed.Substring(i).Trim();
            }

            return trimmed;
        }
    }
}
