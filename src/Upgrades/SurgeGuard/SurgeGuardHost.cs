namespace TelviVia.ShipSystems.Upgrades.SurgeGuard;

using ZENRIRIXCore.Diagnostics;

// Owns whether the Surge Guard intercept is applied on this peer: only on the host, and only
// while the upgrade is fitted.
internal static class SurgeGuardHost
{
    /// <summary>
    /// Only records the state here; Apply logs only on a change, so repeated calls at the same
    /// state are silent.
    /// </summary>
    internal static bool Installed { get; private set; }

    internal static void Apply(int level, bool isHost)
    {
        // Any level of 1 or more counts as fitted; non-hosts never install.
        bool shouldInstall = isHost && level >= 1;
        if (Installed == shouldInstall)
        {
            return;
        }

        Installed = shouldInstall;
        if (Installed)
        {
            ModuleLog.ShipSystems.LogInfo(
                $"[ShipSystems.SurgeGuard] Host surge guard installed (level {level}).");
        }
        else
        {
            ModuleLog.ShipSystems.LogInfo(
                "[ShipSystems.SurgeGuard] Host surge guard removed.");
        }
    }
}
