/*
 * Drives the per-frame module ticks and runs the single shared shutdown for everything the plugin
 * registered. The plugin creates this component on a hidden object and calls Activate with its
 * Harmony instance and logger; before that call, LateUpdate and OnDestroy do nothing. Once active,
 * each LateUpdate passes the frame number to ModuleTickRegistry. When the object is destroyed, the
 * host logs an error if the application is not quitting, then calls TearDown. TearDown uses a
 * static flag so its work happens at most once: it runs the teardowns registered under the
 * plugin's Guid, then removes the Harmony patches.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia.ShipSystems
{
    /// <summary>
    /// Hidden, persistent object that drives the module ticks and owns the shutdown of
    /// everything the plugin registered.
    /// </summary>
    internal sealed class ShipSystemsHost : MonoBehaviour
    {
        /// <summary>
        /// Static so that this host and the plugin's own OnDestroy share one flag; once it is set,
        /// neither path tears down a second time.
        /// </summary>
        private static bool _tornDown;

        private Harmony _harmony;
        private ManualLogSource _log;
        private bool _activated;
        /// <summary>
        /// Unity calls OnApplicationQuit before OnDestroy during a normal quit, so this flag tells
        /// an ordinary shutdown apart from an unexpected destruction.
        /// </summary>
        private bool _applicationQuitting;

        internal static bool HasTornDown => _tornDown;

        internal bool IsActivated => _activated;

        internal void Activate(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
            _activated = true;
        }

        private void LateUpdate()
        {
            // Ticks begin only after Activate, which the plugin calls once its modules have been
            // initialized.
            if (!_activated)
            {
                return;
            }

            ModuleTickRegistry.Tick(Time.frameCount);
        }

        private void OnApplicationQuit()
        {
            _applicationQuitting = true;
        }

        private void OnDestroy()
        {
            if (!_activated)
            {
                return;
            }

            if (!_applicationQuitting)
            {
                // Guards reading the name and scene, which are used only in the error message.
                var hostName = gameObject != null ? gameObject.name : "<null>";
                var sceneName = gameObject != null ? gameObject.scene.name : "<null>";
                _log?.LogError("[PririVia] Host destroyed outside application shutdown " +
                    $"(frame={Time.frameCount}, host='{hostName}', " +
                    "scene='" + sceneName + "'). Ship systems, the terminal and every Harmony patch this plugin applied are going down with it.");
            }

            TearDown(_harmony, _log);
        }

        internal static void TearDown(Harmony harmony, ManualLogSource log)
        {
            if (_tornDown)
            {
                return;
            }

            // The flag is set before the teardowns run, so a nested call to TearDown from inside
            // one of them returns at once.
            _tornDown = true;
            ModuleTickRegistry.RunTeardown(new[] { ShipSystemsPlugin.Guid });
            // A null Harmony instance still gets its registered teardowns; only the unpatching is
            // skipped.
            if (harmony == null)
            {
                return;
            }

            try
            {
                harmony.UnpatchSelf();
            }
            catch (Exception exception)
            {
                // A failed unpatch is only logged as a warning; because the flag is already set,
                // it is never retried.
                log?.LogWarning("PririVia shutdown warning: UnpatchSelf failed for Harmony id '" +
                    harmony.Id + "': " + exception.Message);
            }
        }
    }
}
