// Stand-in for BepInEx.Bootstrap.Chainloader: the table of loaded plug-ins, keyed by GUID.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Only plug-ins that were really created here register themselves (BaseUnityPlugin), so a
        // lookup for any other mod's GUID misses and callers take their "not installed" path.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
