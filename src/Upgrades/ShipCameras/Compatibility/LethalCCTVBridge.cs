/*
 * Lets the ship camera effect hand lens transforms to LethalCCTV without a compile-time reference.
 * The first Register or Unregister call triggers Resolve. Resolve looks up ShipCameraFeeds only if
 * the plugin required by the ship-camera upgrade is loaded, checks both method signatures and
 * binds them to typed delegates. Later calls go straight through those delegates. If anything
 * fails, both delegates stay null and every later call returns false.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.ShipCameras.Compatibility
{
    // Resolves LethalCCTV's ShipCameraFeeds API once by reflection and caches typed delegates.
    // Register and Unregister failures are each warned about once.
    internal static class LethalCCTVBridge
    {
        /// <summary>
        /// Set before resolution is attempted, so the lookup runs at most once even when it fails.
        /// </summary>
        private static bool _resolved;
        private static Func<Component, string, bool> _register;
        private static Func<Component, bool> _unregister;
        private static bool _registerWarning;
        private static bool _unregisterWarning;

        /// <summary>
        /// Returns false for a null root, an unresolved API or a call that throws; otherwise it
        /// returns LethalCCTV's own result.
        /// </summary>
        internal static bool Register(Component cameraRoot, string label)
        {
            if (cameraRoot == null)
            {
                return false;
            }

            Resolve();
            if (_register == null)
            {
                return false;
            }

            try
            {
                // Exceptions thrown inside LethalCCTV are caught below instead of reaching the
                // caller.
                return _register(cameraRoot, label);
            }
            catch (Exception exception)
            {
                if (!_registerWarning)
                {
                    _registerWarning = true;
                    ModuleLog.ShipSystems.LogWarning(
                        "[ShipSystems.ShipCameras] LethalCCTV Register failed: " + exception.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Mirrors Register and keeps its own once-only warning flag.
        /// </summary>
        internal static bool Unregister(Component cameraRoot)
        {
            if (cameraRoot == null)
            {
                return false;
            }

            Resolve();
            if (_unregister == null)
            {
                return false;
            }

            try
            {
                return _unregister(cameraRoot);
            }
            catch (Exception exception)
            {
                if (!_unregisterWarning)
                {
                    _unregisterWarning = true;
                    ModuleLog.ShipSystems.LogWarning(
                        "[ShipSystems.ShipCameras] LethalCCTV Unregister failed: " + exception.Message);
                }
                return false;
            }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            // With no catalog entry or with the plugin absent, this returns quietly, logs no
            // warning and leaves both delegates null.
            if (!ShipUpgradeCatalog.TryGet(ShipUpgradeId.ShipCameras, out ShipUpgradeDefinition definition)
                || !RefitModPresence.IsPluginLoaded(definition.RequiredModGuid))
            {
                return;
            }

            try
            {
                // throwOnError false yields null when the assembly or type is absent, and the
                // null-conditional calls then leave both methods null.
                Type type = Type.GetType("LethalCCTV.Api.ShipCameraFeeds, LethalCCTV", throwOnError: false);
                // Only a public static overload with exactly these parameter types matches.
                MethodInfo registerMethod = type?.GetMethod(
                    "Register",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Component), typeof(string) },
                    null);
                MethodInfo unregisterMethod = type?.GetMethod(
                    "Unregister",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Component) },
                    null);
                // A bool return and no open generic parameters are needed for CreateDelegate to
                // bind to the typed Func signatures.
                if (registerMethod == null
                    || unregisterMethod == null
                    || registerMethod.ReturnType != typeof(bool)
                    || unregisterMethod.ReturnType != typeof(bool)
                    || registerMethod.ContainsGenericParameters
                    || unregisterMethod.ContainsGenericParameters)
                {
                    WarnUnavailable(definition.RequiredModGuid, "the required ShipCameraFeeds API is missing");
                    return;
                }

                var register = (Func<Component, string, bool>)Delegate.CreateDelegate(
                    typeof(Func<Component, string, bool>), registerMethod);
                var unregister = (Func<Component, bool>)Delegate.CreateDelegate(
                    typeof(Func<Component, bool>), unregisterMethod);
                // Both fields are set only after both delegates exist, so one is never bound
                // without the other.
                _register = register;
                _unregister = unregister;
            }
            catch (Exception exception)
            {
                // An exception from lookup or binding is logged with its message, and the API
                // stays unbound.
                WarnUnavailable(definition.RequiredModGuid, exception.Message);
            }
        }

        /// <summary>
        /// The version lookup is best effort: any exception leaves "unknown", and the warning is
        /// still written.
        /// </summary>
        private static void WarnUnavailable(string pluginGuid, string reason)
        {
            string version = "unknown";
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(pluginGuid, out PluginInfo info)
                    && info.Metadata != null
                    && info.Metadata.Version != null)
                {
                    version = info.Metadata.Version.ToString();
                }
            }
            catch
            {
            }
            ModuleLog.ShipSystems.LogWarning(
                "[ShipSystems.ShipCameras] LethalCCTV " + version + ": " + reason + "; hull camera feeds are unavailable.");
        }
    }
}
