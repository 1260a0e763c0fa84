// Working replacement for ZENRIRIXCore.Lifecycle (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Lifecycle
{
    /// <summary>
    /// Base of a plug-in's persistent host: a hidden object that outlives the plug-in component,
    /// drives the module ticks each frame once activated, and tears the plug-in down when it is
    /// destroyed or the application quits.
    /// </summary>
    public abstract class PluginHost<T> : MonoBehaviour where T : PluginHost<T>
    {
        // Per closed generic type, so each plug-in's host admits its own single teardown.
        private static bool s_tornDown;

        private Harmony _harmony;
        private ManualLogSource _log;
        private bool _activated;
        private bool _applicationQuitting;

        protected abstract string Package { get; }

        protected virtual string DestroyedEffect =>
            "Everything this plugin registered is going down with it.";

        protected abstract void TearDownPlugin(Harmony harmony, ManualLogSource log);

        public static bool HasTornDown => s_tornDown;

        public bool IsActivated => _activated;

        /// <summary>
        /// Creates the hidden, scene-independent object carrying the host. Called from the plug-in's
        /// Awake, never from a static constructor.
        /// </summary>
        public static T Create(string hostObjectName)
        {
            var hostObject = new GameObject(hostObjectName) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(hostObject);
            return hostObject.AddComponent<T>();
        }

        public void Activate(Harmony harmony, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
            _activated = true;
        }

        /// <summary>True for the first caller only; every later call is refused.</summary>
        public static bool BeginTearDown()
        {
            if (s_tornDown)
            {
                return false;
            }

            s_tornDown = true;
            return true;
        }

        public static void UnpatchSelf(Harmony harmony, ManualLogSource log, string package)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                // Only this instance's id: the patches of every other mod stay in place.
                harmony.UnpatchAll(harmony.Id);
            }
            catch (Exception exception)
            {
                log?.LogWarning(package + " shutdown warning: UnpatchSelf failed for Harmony id '" +
                    harmony.Id + "': " + exception.Message);
            }
        }

        // Protected so the stand-in loop finds the messages on the derived host type.
        protected virtual void LateUpdate()
        {
            if (!_activated || s_tornDown)
            {
                return;
            }

            ModuleTickRegistry.Tick(Time.frameCount);
        }

        protected virtual void OnApplicationQuit()
        {
            _applicationQuitting = true;
        }

        protected virtual void OnDestroy()
        {
            if (!_activated)
            {
                return;
            }

            if (!_applicationQuitting)
            {
                string hostName = gameObject != null ? gameObject.name : "<null>";
                _log?.LogError("[" + Package + "] Host destroyed outside application shutdown " +
                    "(frame=" + Time.frameCount + ", host='" + hostName + "'). " + DestroyedEffect);
            }

            TearDownPlugin(_harmony, _log);
        }
    }

    /// <summary>
    /// Per-frame callbacks and shutdown steps registered by plug-ins under their GUID. Ticks run in
    /// ascending order, teardown steps in ascending priority; each call is isolated, so one failure
    /// is reported through <see cref="WarningSink"/> and the rest still run.
    /// </summary>
    public static class ModuleTickRegistry
    {
        private sealed class Entry
        {
            internal string Owner;
            internal int Order;
            internal string Name;
            internal Action Callback;
            internal long Sequence;
            internal bool Failing;
        }

        private static readonly List<Entry> Ticks = new List<Entry>();
        private static readonly List<Entry> Teardowns = new List<Entry>();
        private static long s_sequence;
        private static int s_lastFrame = int.MinValue;

        /// <summary>Receives isolated failures; with none set they go to ModuleLog.ShipSystems.</summary>
        public static Action<string> WarningSink { get; set; }

        public static void RegisterTick(string ownerGuid, int order, string name, Action tick)
        {
            Register(Ticks, ownerGuid, order, name, tick);
        }

        public static void RegisterTeardown(string ownerGuid, int priority, string name, Action teardown)
        {
            Register(Teardowns, ownerGuid, priority, name, teardown);
        }

        /// <summary>
        /// Runs every registered tick once for the given frame. Several hosts may drive the registry;
        /// a second call for the same frame does nothing.
        /// </summary>
        public static void Tick(int frame)
        {
            if (frame == s_lastFrame)
            {
                return;
            }

            s_lastFrame = frame;
            LoadReceipt.FlushPending();
            Entry[] snapshot;
            lock (Ticks)
            {
                snapshot = Ticks.ToArray();
            }

            foreach (Entry entry in snapshot)
            {
                try
                {
                    entry.Callback();
                    entry.Failing = false;
                }
                catch (Exception exception)
                {
                    // Reported when a tick starts failing, not on every frame it keeps failing.
                    if (!entry.Failing)
                    {
                        entry.Failing = true;
                        Warn("Tick '" + entry.Name + "' of " + entry.Owner + " threw: " + exception);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the owners' teardown steps by ascending priority and drops their ticks and steps, so
        /// nothing of a torn-down owner runs again.
        /// </summary>
        public static void RunTeardown(params string[] ownerGuids)
        {
            if (ownerGuids == null)
            {
                return;
            }

            var owners = new HashSet<string>(ownerGuids, StringComparer.Ordinal);
            List<Entry> steps;
            lock (Ticks)
            {
                Ticks.RemoveAll(entry => owners.Contains(entry.Owner));
                steps = Teardowns.FindAll(entry => owners.Contains(entry.Owner));
                Teardowns.RemoveAll(entry => owners.Contains(entry.Owner));
            }

            foreach (Entry step in steps)
            {
                try
                {
                    step.Callback();
                }
                catch (Exception exception)
                {
                    Warn("Teardown '" + step.Name + "' of " + step.Owner + " threw: " + exception);
                }
            }
        }

        private static void Register(List<Entry> list, string owner, int order, string name, Action callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            lock (Ticks)
            {
                // A repeated registration under the same owner and name replaces the earlier one.
                list.RemoveAll(entry => entry.Owner == owner && entry.Name == name);
                list.Add(new Entry
                {
                    Owner = owner ?? string.Empty,
                    Order = order,
                    Name = name ?? string.Empty,
                    Callback = callback,
                    Sequence = s_sequence++,
                });
                // Equal orders keep their registration order.
                list.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Sequence.CompareTo(b.Sequence));
            }
        }

        private static void Warn(string message)
        {
            Action<string> sink = WarningSink;
            if (sink != null)
            {
                sink(message);
                return;
            }

            ModuleLog.ShipSystems?.LogWarning(message);
        }
    }

    /// <summary>Harmony ids that belong to the maker's own mods, which other mods must not unpatch.</summary>
    public static class ModuleHarmonyIds
    {
        private const string Prefix = "com.zenririx.";

        public static bool IsZENRIRIXOwned(string harmonyId)
        {
            return !string.IsNullOrEmpty(harmonyId)
                && harmonyId.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
