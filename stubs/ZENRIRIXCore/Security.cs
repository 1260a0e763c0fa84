// Working replacement for ZENRIRIXCore.Modules.Security (the maker's core library), written from its callers in src/.
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules.Security
{
    public readonly struct MoonSecurity
    {
        public MoonSecurity(bool enabledForTier, int activationChancePercent)
        {
            EnabledForTier = enabledForTier;
            ActivationChancePercent = activationChancePercent;
        }

        /// <summary>Security can activate on this moon's tier.</summary>
        public bool EnabledForTier { get; }

        public int ActivationChancePercent { get; }
    }

    /// <summary>
    /// Per-moon security as the security module publishes it (by level id). A moon it has published
    /// nothing for has no entry.
    /// </summary>
    public static class MoonSecurityDirectory
    {
        private static readonly Dictionary<int, MoonSecurity> Entries = new Dictionary<int, MoonSecurity>();

        public static void Publish(int levelId, MoonSecurity info)
        {
            Entries[levelId] = info;
        }

        public static void Clear()
        {
            Entries.Clear();
        }

        public static bool TryGet(int levelId, out MoonSecurity info)
        {
            return Entries.TryGetValue(levelId, out info);
        }
    }
}
