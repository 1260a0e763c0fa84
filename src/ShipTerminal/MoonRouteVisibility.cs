/*
 * Decides whether a moon's terminal route is hidden by either of two optional level-management
 * mods, combining their answers as RouteHiders flags. LethalLevelLoader is found by reflection
 * once, its accessors are compiled into delegates, and the outcome is cached in _lll. DawnLib is
 * called directly and is marked unavailable after a type or file load failure. Every failure path
 * yields RouteHiders.None, so the route stays listed, and each distinct failure reason is logged
 * once through LoggedReasons.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Dawn;
using TelviVia.Bootstrap;
using TelviVia.Core;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // Route availability from the level-management mods that own it.
    //   - LethalLevelLoader: a level's route may be hidden outright (ExtendedLevel.IsRouteHidden)
    //     or removed (IsRouteRemoved, counted only where its ContentType is not External).
    //     No LLL at all means every route flag reads as false.
    //   - DawnLib: the moon's purchase predicate may report HiddenPurchaseResult.
    internal static class MoonRouteVisibility
    {
        /// <summary>
        /// When set, this replaces both mod lookups for every non-null level, so no reflection
        /// binding or DawnLib call happens.
        /// </summary>
        internal static Func<SelectableLevel, RouteHiders> IsHiddenOverrideForTests { get; set; }

        internal static RouteHiders GetHiders(SelectableLevel level)
        {
            if (level == null) return RouteHiders.None;
            var overrideForTests = IsHiddenOverrideForTests;
            if (overrideForTests != null) return overrideForTests(level);

            // Bitwise OR keeps the flags from both mods. For example, a route hidden by LLL and
            // also by DawnLib yields LevelLoaderHidden | DawnHidden, which IsDropped treats as
            // dropped.
            return HiddenByLethalLevelLoader(level) | HiddenByDawnLib(level);
        }

        // A route that LethalLevelLoader only hides (nothing else) stays for a special moon;
        // any other combination of hiders drops the route.
        internal static bool IsDropped(SelectableLevel level, string routeNoun, out RouteHiders hiders)
        {
            hiders = GetHiders(level);
            if (hiders == RouteHiders.None) return false;
            // Example: LevelLoaderHidden alone on a moon that SpecialMoonRule accepts is kept,
            // while LevelLoaderHidden together with DawnHidden is dropped whatever that rule says.
            return hiders != RouteHiders.LevelLoaderHidden
                || !SpecialMoonRule.IsSpecial(level, routeNoun);
        }

        internal static string DescribeHiders(RouteHiders hiders)
        {
            var parts = new List<string>(3);
            if ((hiders & RouteHiders.LevelLoaderHidden) != 0) parts.Add("LethalLevelLoader IsRouteHidden");
            if ((hiders & RouteHiders.LevelLoaderRemoved) != 0) parts.Add("LethalLevelLoader IsRouteRemoved");
            if ((hiders & RouteHiders.DawnHidden) != 0) parts.Add("DawnLib HiddenPurchaseResult");
            // With no flags set, the result is an empty string.
            return string.Join(" and ", parts);
        }

        // ----- LethalLevelLoader --------------------------------------------

        private enum LevelLoaderBinding
        {
            Unresolved,
            Absent,
            Ready,   // GetExtendedLevel resolved, both route flags bound to ContentType.External
            Broken,  // LLL is present but its route surface is not what this code binds to
        }

        /// <summary>
        /// This stays Unresolved only until the first binding attempt. Absent, Ready and Broken are
        /// final for the process, so an assembly loaded after that attempt is never looked for.
        /// </summary>
        private static LevelLoaderBinding _lll = LevelLoaderBinding.Unresolved;
        private static Func<SelectableLevel, object> _getExtendedLevel;
        /// <summary>
        /// Returns the RouteHiders bits for one extended level as an int. It is set only together
        /// with _getExtendedLevel, when binding reaches Ready.
        /// </summary>
        private static Func<object, int> _routeFlags;
        /// <summary>
        /// Set once a DawnLib type or assembly fails to load, and never cleared.
        /// </summary>
        private static bool _dawnUnavailable;
        /// <summary>
        /// Holds reason keys rather than messages, so a message naming a level is logged only for
        /// the first level that hits its reason.
        /// </summary>
        private static readonly HashSet<string> LoggedReasons = new HashSet<string>(StringComparer.Ordinal);

        private static RouteHiders HiddenByLethalLevelLoader(SelectableLevel level)
        {
            // Each problem is reported once per distinct cause, never once per routed moon.
            if (BindLethalLevelLoader() != LevelLoaderBinding.Ready) return RouteHiders.None;

            try
            {
                // No registered extended level is not an error: such a moon stays listed.
                var extended = _getExtendedLevel(level);
                if (extended == null)
                {
                    if (IsFirstReport("lll-unregistered"))
                        Report("[Moons] LethalLevelLoader has no ExtendedLevel for " + level.PlanetName +
                            "; its route flags are not consulted for such moons, which stay listed.");
                    return RouteHiders.None;
                }
                // The cast relies on the compiled delegate producing only the int values of
                // RouteHiders.LevelLoaderHidden and LevelLoaderRemoved, or 0.
                return (RouteHiders)_routeFlags(extended);
            }
            catch (Exception ex)
            {
                // A failed read is not cached as permanent.
                if (IsFirstReport("lll-read"))
                    Report("[Moons] LethalLevelLoader route visibility unreadable for " + level.PlanetName +
                        "; the route stays listed: " + ex.GetBaseException().Message);
                return RouteHiders.None;
            }
        }

        private static LevelLoaderBinding BindLethalLevelLoader()
        {
            if (_lll != LevelLoaderBinding.Unresolved) return _lll;

            try
            {
                System.Type levelManager = null;
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // The first loaded assembly that defines LevelManager is used.
                for (int i = 0; i < assemblies.Length; i++)
                {
                    levelManager = assemblies[i].GetType("LethalLevelLoader.LevelManager", false);
                    if (levelManager != null) break;
                }
                if (levelManager == null)
                {
                    if (IsFirstReport("lll-absent"))
                        Report("[Moons] LethalLevelLoader is not loaded; no route is hidden by LLL route flags.");
                    return _lll = LevelLoaderBinding.Absent;
                }

                var method = levelManager.GetMethod("GetExtendedLevel",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(SelectableLevel) }, null);
                var extendedType = method?.ReturnType;
                var routeHidden = BoolProperty(extendedType, "IsRouteHidden");
                var routeRemoved = BoolProperty(extendedType, "IsRouteRemoved");
                var contentTypeProp = extendedType?.GetProperty("ContentType", BindingFlags.Public | BindingFlags.Instance);
                var contentType = contentTypeProp?.PropertyType;
                // Both flags must be public, readable, instance bool properties, and ContentType
                // must be a readable enum with an External member. Anything less falls through to
                // the Broken report below.
                if (routeHidden != null && routeRemoved != null && contentTypeProp != null
                    && contentTypeProp.CanRead && contentType.IsEnum
                    && Enum.IsDefined(contentType, "External"))
                {
                    // CreateDelegate needs GetExtendedLevel's return type to be a reference type
                    // to fit the object-returning delegate. Otherwise it throws, and the catch
                    // records Broken.
                    _getExtendedLevel = (Func<SelectableLevel, object>)Delegate.CreateDelegate(
                        typeof(Func<SelectableLevel, object>), method);
                    _routeFlags = CompileRouteFlags(extendedType, routeHidden, routeRemoved,
                        contentTypeProp, Enum.Parse(contentType, "External"));
                    return _lll = LevelLoaderBinding.Ready;
                }
            }
            catch (Exception ex)
            {
                if (IsFirstReport("lll-bind"))
                    Report("[Moons] LethalLevelLoader route visibility binding failed; no route is hidden by LLL route flags: " +
                        ex.GetBaseException().Message);
                return _lll = LevelLoaderBinding.Broken;
            }

            // Reached only when binding ran without an exception but some part of the route
            // surface was missing.
            if (IsFirstReport("lll-broken"))
                Report("[Moons] LethalLevelLoader route visibility (LevelManager.GetExtendedLevel, " +
                    "ExtendedLevel.IsRouteHidden/IsRouteRemoved, ContentType.External) not found; no route is hidden by LLL route flags.");
            return _lll = LevelLoaderBinding.Broken;
        }

        // The three property reads are compiled once into one delegate so the per-level cost
        // of the check is a delegate call rather than reflection.
        private static Func<object, int> CompileRouteFlags(Type extendedType, PropertyInfo routeHidden,
            PropertyInfo routeRemoved, PropertyInfo contentType, object external)
        {
            var extendedLevel = Expression.Parameter(typeof(object), "extendedLevel");
            var typed = Expression.Convert(extendedLevel, extendedType);
            var underlying = Enum.GetUnderlyingType(contentType.PropertyType);
            // ContentType and External are both compared as the enum's underlying integral type,
            // so the check works whatever that underlying type is.
            var isNotExternal = Expression.NotEqual(
                Expression.Convert(Expression.Property(typed, contentType), underlying),
                Expression.Constant(Convert.ChangeType(external, underlying), underlying));

            // Hidden alone adds LevelLoaderHidden, while Removed adds LevelLoaderRemoved only for
            // non-External content. For example, a route both hidden and removed on External
            // content yields only LevelLoaderHidden.
            var flags = Expression.Or(
                Expression.Condition(Expression.Property(typed, routeHidden),
                    Expression.Constant((int)RouteHiders.LevelLoaderHidden),
                    Expression.Constant(0)),
                Expression.Condition(Expression.AndAlso(Expression.Property(typed, routeRemoved), isNotExternal),
                    Expression.Constant((int)RouteHiders.LevelLoaderRemoved),
                    Expression.Constant(0)));
            return Expression.Lambda<Func<object, int>>(flags, extendedLevel).Compile();
        }

        private static PropertyInfo BoolProperty(Type type, string name)
        {
            var property = type?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // Returns null for a missing, non-bool or write-only property, which leaves the
            // binding Broken.
            return property != null && property.PropertyType == typeof(bool) && property.CanRead
                ? property : null;
        }

        // ----- DawnLib ------------------------------------------------------

        private static RouteHiders HiddenByDawnLib(SelectableLevel level)
        {
            if (_dawnUnavailable) return RouteHiders.None;
            try
            {
                return IsHiddenPurchase(level) ? RouteHiders.DawnHidden : RouteHiders.None;
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is System.IO.FileNotFoundException)
            {
                // Only a missing type or assembly is treated as permanent. Any other exception
                // below is reported once, and the next level calls DawnLib again.
                _dawnUnavailable = true;
                if (IsFirstReport("dawn-absent"))
                    Report("[Moons] DawnLib unavailable; no route is hidden by a DawnLib purchase predicate: " + ex.Message);
                return RouteHiders.None;
            }
            catch (Exception ex)
            {
                if (IsFirstReport("dawn-read"))
                    Report("[Moons] DawnLib purchase predicate unreadable for " + level.PlanetName +
                        "; the route stays listed: " + ex.GetBaseException().Message);
                return RouteHiders.None;
            }
        }

        // Isolated so its Dawn dependencies are only resolved behind the availability guard above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsHiddenPurchase(SelectableLevel level)
        {
            // Any missing link in this chain, including no predicate, counts as not hidden. Only a
            // HiddenPurchaseResult from CanPurchase hides the route.
            var predicate = level.GetDawnInfo()?.DawnPurchaseInfo?.PurchasePredicate;
            return predicate != null && predicate.CanPurchase() is TerminalPurchaseResult.HiddenPurchaseResult;
        }

        // ----- Reporting ----------------------------------------------------

        private static bool IsFirstReport(string reason)
        {
            // HashSet.Add returns true only the first time a key is added, so later calls with the
            // same reason return false.
            return LoggedReasons.Add(reason);
        }

        private static void Report(string message)
        {
            // With no log set, the message is dropped, yet its reason is already recorded and will
            // not be reported again.
            TerminalBootstrap.Log?.LogInfo(message);
        }
    }
}
