// Working replacement for ZENRIRIXCore.Modules (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Modules
{
    /// <summary>
    /// Capabilities the maker's modules offer each other, one provider per capability id. The first
    /// registration of an id wins; only that same provider can remove it again.
    /// </summary>
    public static class ModuleCapabilityRegistry
    {
        private static readonly Dictionary<string, object> Providers = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>False when the id is already taken (or the arguments are empty).</summary>
        public static bool Register<T>(string capabilityId, T provider)
        {
            if (string.IsNullOrEmpty(capabilityId) || provider == null)
            {
                return false;
            }

            lock (Providers)
            {
                if (Providers.ContainsKey(capabilityId))
                {
                    return false;
                }

                Providers.Add(capabilityId, provider);
                return true;
            }
        }

        public static void Unregister<T>(string capabilityId, T provider)
        {
            if (string.IsNullOrEmpty(capabilityId) || provider == null)
            {
                return;
            }

            lock (Providers)
            {
                if (Providers.TryGetValue(capabilityId, out object current) && ReferenceEquals(current, provider))
                {
                    Providers.Remove(capabilityId);
                }
            }
        }

        /// <summary>True when a provider is registered under the id and is a <typeparamref name="T"/>.</summary>
        public static bool TryGet<T>(string capabilityId, out T provider)
        {
            provider = default;
            if (string.IsNullOrEmpty(capabilityId))
            {
                return false;
            }

            lock (Providers)
            {
                if (Providers.TryGetValue(capabilityId, out object current) && current is T typed)
                {
                    provider = typed;
                    return true;
                }
            }

            return false;
        }
    }

    public static class ModuleDiagnostics
    {
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Logs the warning the first time its key is seen in this process.</summary>
        public static void WarnOnce(string key, string message)
        {
            lock (Warned)
            {
                if (!Warned.Add(key ?? string.Empty))
                {
                    return;
                }
            }

            ModuleLog.ShipSystems?.LogWarning(message);
        }
    }
}
