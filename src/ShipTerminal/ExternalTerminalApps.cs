/*
 * Each public query calls Resolve first, which on its first call looks up both plugins in the
 * BepInEx chainloader and binds static delegates or a field to their members; later calls reuse
 * those handles. A plugin that is not loaded leaves its handles null, and a failure while binding
 * nulls them and logs one warning, so queries answer false or an empty list. Exceptions thrown
 * during a query are caught there; only the menu check also drops its delegate for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.ShipTerminal
{
    // Interactive Terminal API and OpenLib are bridged through reflection rather than referenced, so
    // the terminal binds once and can tell when either has an application or menu open, and which
    // commands belong to Interactive Terminal API applications.
    internal static class ExternalTerminalApps
    {
        /// <summary>
        /// Keys into Chainloader.PluginInfos; a plugin missing from that table is skipped without a
        /// warning.
        /// </summary>
        internal const string InteractiveTerminalApiGuid = "WhiteSpike.InteractiveTerminalAPI";
        internal const string OpenLibGuid = "darmuh.OpenLib";

        private const string ManagerTypeName = "InteractiveTerminalAPI.UI.InteractiveTerminalManager";
        private const string OpenLibMenusTypeName = "OpenLib.InteractiveMenus.MenusContainer";
        private const string OpenLibMenuActiveMethod = "AnyOpenLibMenuActive";

        /// <summary>
        /// Set before binding starts, so a failed bind is never retried and its handles stay null
        /// for the session.
        /// </summary>
        private static bool _resolved;

        // Bound once from the plugin instances that were actually loaded. Delegate.CreateDelegate
        // throws on a missing method or a hollowed class, so binding here turns a broken or
        // incompatible copy into a one-time warning rather than a recurring failure on a hot path.
        private static Func<bool> _beingUsed;
        private static Func<string, bool> _containsApplication;
        /// <summary>
        /// Static field holding the applications registry, read fresh on every Commands call rather
        /// than captured once.
        /// </summary>
        private static FieldInfo _registeredApplications;
        private static Func<bool> _openLibMenuActive;

        internal static bool IsAppOpen()
        {
            Resolve();
            // Short-circuits, so the menu check runs only when no Interactive Terminal API
            // application is in use.
            return IsInteractiveTerminalAppOpen() || IsOpenLibMenuActive();
        }

        private static bool IsInteractiveTerminalAppOpen()
        {
            if (_beingUsed == null)
                return false;

            try
            {
                // An exception here returns false but keeps the delegate, so the next call tries
                // again.
                return _beingUsed();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsOpenLibMenuActive()
        {
            if (_openLibMenuActive == null)
                return false;

            try
            {
                return _openLibMenuActive();
            }
            catch (Exception ex)
            {
                // Take the absent path for the rest of the session rather than logging from
                // a per-frame predicate.
                _openLibMenuActive = null;
                TerminalBootstrap.Log?.LogWarning(
                    "[Terminal] OpenLib's menu check failed (" + ex.Message +
                    "); the custom terminal treats OpenLib as absent.");
                return false;
            }
        }

        /// <summary>
        /// Answers whether the command names a registered application; false when unbound, for a
        /// null or empty command, or when the bound call throws.
        /// </summary>
        internal static bool ContainsApplication(string command)
        {
            Resolve();
            if (_containsApplication == null || string.IsNullOrEmpty(command))
                return false;

            try
            {
                return _containsApplication(command);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fills the caller's list with the registry's string keys, clearing it first so an unbound
        /// or failing read leaves it empty; non-string keys are skipped.
        /// </summary>
        internal static void Commands(List<string> commands)
        {
            commands.Clear();
            Resolve();
            if (_registeredApplications == null)
                return;

            try
            {
                // A null value or one that is not an IDictionary leaves the list empty.
                if (!(_registeredApplications.GetValue(null) is System.Collections.IDictionary registry))
                    return;

                foreach (object key in registry.Keys)
                {
                    if (key is string command)
                        commands.Add(command);
                }
            }
            catch (Exception ex)
            {
                TerminalBootstrap.Log?.LogWarning("[Terminal] Could not read Interactive Terminal API commands: " + ex.Message);
                commands.Clear();
            }
        }

        private static void Resolve()
        {
            if (_resolved)
                return;

            _resolved = true;
            ResolveInteractiveTerminalApi();
            ResolveOpenLib();
        }

        private static void ResolveInteractiveTerminalApi()
        {
            if (!Chainloader.PluginInfos.TryGetValue(InteractiveTerminalApiGuid, out PluginInfo info))
                return;

            try
            {
                // The plugin instance is the only handle on its assembly.
                if (info?.Instance == null)
                    throw new InvalidOperationException("the plugin is listed but not loaded");

                // GetType with throwOnError true raises on a missing type, which the catch below
                // turns into the single warning.
                Type manager = info.Instance.GetType().Assembly.GetType(ManagerTypeName, true);
                // The lookups pin exact parameter lists, none here and one string below, so the
                // delegates created later match Func<bool> and Func<string, bool>.
                MethodInfo beingUsed = manager.GetMethod("InteractiveTerminalBeingUsed",
                    BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                MethodInfo contains = manager.GetMethod("ContainsApplication",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                FieldInfo registry = manager.GetField("registeredApplications",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

                if (beingUsed == null || contains == null || registry == null)
                {
                    throw new MissingMemberException(ManagerTypeName,
                        "InteractiveTerminalBeingUsed/ContainsApplication/registeredApplications");
                }

                // Checked at bind time so an incompatible registry type disables all three handles
                // together rather than only Commands.
                if (!typeof(System.Collections.IDictionary).IsAssignableFrom(registry.FieldType))
                    throw new InvalidCastException("registeredApplications is not a dictionary");

                _beingUsed = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), beingUsed);
                _containsApplication = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), contains);
                _registeredApplications = registry;
            }
            catch (Exception ex)
            {
                // The delegate assigned first may already be set when a later CreateDelegate
                // throws, so all three are cleared together and no partial bind stays live.
                _beingUsed = null;
                _containsApplication = null;
                _registeredApplications = null;
                TerminalBootstrap.Log?.LogWarning(
                    "[Terminal] Interactive Terminal API found but not bound (" + ex.Message +
                    "); the custom terminal treats it as absent.");
            }
        }

        private static void ResolveOpenLib()
        {
            if (!Chainloader.PluginInfos.TryGetValue(OpenLibGuid, out PluginInfo info))
                return;

            try
            {
                if (info?.Instance == null)
                    throw new InvalidOperationException("the plugin is listed but not loaded");

                Type container = info.Instance.GetType().Assembly.GetType(OpenLibMenusTypeName, true);
                MethodInfo method = container.GetMethod(OpenLibMenuActiveMethod,
                    BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);

                if (method == null)
                    throw new MissingMethodException(OpenLibMenusTypeName, OpenLibMenuActiveMethod);

                // Binding the static method once makes each per-frame check a plain delegate call
                // instead of a MethodInfo.Invoke.
                _openLibMenuActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
            }
            catch (Exception ex)
            {
                _openLibMenuActive = null;
                TerminalBootstrap.Log?.LogWarning(
                    "[Terminal] OpenLib found but its menu check is not bound (" + ex.Message +
                    "); the custom terminal will not hand off to OpenLib menus.");
            }
        }
    }
}
