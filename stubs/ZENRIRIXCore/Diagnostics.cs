// Working replacement for ZENRIRIXCore.Diagnostics (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace ZENRIRIXCore.Diagnostics
{
    /// <summary>
    /// Log sinks the module code writes through. The plug-in assigns its own logger in Awake; until
    /// then they are null, and callers that use ?. drop their line.
    /// </summary>
    public static class ModuleLog
    {
        public static ManualLogSource ShipSystems { get; set; }
        public static ManualLogSource Store { get; set; }
        public static ManualLogSource Terminal { get; set; }
    }

    /// <summary>State of one asset bundle as a load receipt reports it.</summary>
    public enum BundleState
    {
        Absent,
        Present,
        Discovered,
        Missing,
        Loaded,
        Failed,
        Unavailable,
        Unloaded,
    }

    /// <summary>
    /// Start-up receipts: which bundles a plug-in ships in which state and which optional peer
    /// plug-ins are loaded. A receipt is written to its log on the first module tick after it was
    /// registered (every plug-in has loaded by then), and can be read back at any time; the bundle
    /// states are read when the receipt is evaluated, not at registration.
    /// </summary>
    public static class LoadReceipt
    {
        public sealed class Snapshot
        {
            public string Name { get; internal set; }
            public string Plugin { get; internal set; }
            public IReadOnlyList<KeyValuePair<string, BundleState>> Bundles { get; internal set; }
            public IReadOnlyList<KeyValuePair<string, bool>> Peers { get; internal set; }
        }

        private sealed class Receipt
        {
            internal BaseUnityPlugin Plugin;
            internal ManualLogSource Log;
            internal string Name;
            internal Func<IEnumerable<KeyValuePair<string, BundleState>>> Bundles;
            internal string[] Peers;
        }

        private static readonly Dictionary<string, Receipt> Receipts = new Dictionary<string, Receipt>(StringComparer.Ordinal);
        private static readonly List<Receipt> Pending = new List<Receipt>();

        public static void Register(BaseUnityPlugin plugin, ManualLogSource log, string name,
            Func<IEnumerable<KeyValuePair<string, BundleState>>> bundles, string[] optionalPeers)
        {
            var receipt = new Receipt
            {
                Plugin = plugin,
                Log = log,
                Name = name ?? string.Empty,
                Bundles = bundles,
                Peers = optionalPeers ?? Array.Empty<string>(),
            };
            Receipts[receipt.Name] = receipt;
            Pending.Add(receipt);
        }

        public static bool TryRead(string name, out Snapshot snapshot)
        {
            snapshot = null;
            if (name == null || !Receipts.TryGetValue(name, out Receipt receipt))
            {
                return false;
            }

            snapshot = Evaluate(receipt);
            return true;
        }

        internal static void FlushPending()
        {
            if (Pending.Count == 0)
            {
                return;
            }

            Receipt[] due = Pending.ToArray();
            Pending.Clear();
            foreach (Receipt receipt in due)
            {
                try
                {
                    Snapshot snapshot = Evaluate(receipt);
                    string bundles = string.Join(", ", snapshot.Bundles.Select(b => b.Key + "=" + b.Value));
                    string peers = string.Join(", ", snapshot.Peers.Select(p => p.Key + (p.Value ? " (loaded)" : " (absent)")));
                    receipt.Log?.LogInfo("[" + snapshot.Name + "] " + snapshot.Plugin + " bundles: " +
                        (bundles.Length > 0 ? bundles : "none") + "; optional peers: " + (peers.Length > 0 ? peers : "none"));
                }
                catch (Exception exception)
                {
                    receipt.Log?.LogWarning("[" + receipt.Name + "] load receipt could not be evaluated: " + exception.Message);
                }
            }
        }

        private static Snapshot Evaluate(Receipt receipt)
        {
            var bundles = new List<KeyValuePair<string, BundleState>>();
            if (receipt.Bundles != null)
            {
                bundles.AddRange(receipt.Bundles() ?? Enumerable.Empty<KeyValuePair<string, BundleState>>());
            }

            var peers = new List<KeyValuePair<string, bool>>();
            foreach (string guid in receipt.Peers)
            {
                bool loaded = guid != null && Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(guid);
                peers.Add(new KeyValuePair<string, bool>(guid, loaded));
            }

            return new Snapshot
            {
                Name = receipt.Name,
                Plugin = receipt.Plugin != null ? receipt.Plugin.GetType().Name : "<none>",
                Bundles = bundles,
                Peers = peers,
            };
        }
    }

    /// <summary>
    /// Reports a plug-in whose assemblies are loaded more than once (two copies, or two versions,
    /// of the same assembly in one process), which splits its static state in two.
    /// </summary>
    public static class SplitAssemblyDiagnostics
    {
        public static void Report(ManualLogSource log)
        {
            if (log == null)
            {
                return;
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                typeof(SplitAssemblyDiagnostics).Assembly.GetName().Name,
                Assembly.GetCallingAssembly().GetName().Name,
            };
            foreach (string name in names)
            {
                Assembly[] copies = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (copies.Length > 1)
                {
                    log.LogWarning("[Diagnostics] Assembly '" + name + "' is loaded " + copies.Length + " times (" +
                        string.Join("; ", copies.Select(Describe)) + "); its modules may see split state.");
                }
            }
        }

        private static string Describe(Assembly assembly)
        {
            string location;
            try
            {
                location = assembly.IsDynamic ? "dynamic" : assembly.Location;
            }
            catch (NotSupportedException)
            {
                location = "dynamic";
            }

            return assembly.GetName().Version + " at " + (string.IsNullOrEmpty(location) ? "<memory>" : location);
        }
    }
}
