/*
 * Wraps the game's SpawnUnlockable with a Harmony prefix and finalizer. The prefix's result
 * travels in __state to EndVanillaSpawn, and Harmony runs finalizers even when the original method
 * throws.
 */
using HarmonyLib;

namespace TelviVia.ShipSystems.Turret
{
    [HarmonyPatch(typeof(StartOfRound), "SpawnUnlockable")]
    internal static class TurretConsoleSpawnPatch
    {
        [HarmonyPrefix]
        private static void Prefix(int unlockableIndex, out bool __state)
        {
            __state = TurretConsoleFurnitureRegistry.BeginVanillaSpawn(unlockableIndex);
        }

        [HarmonyFinalizer]
        private static void Finalizer(bool __state)
        {
            TurretConsoleFurnitureRegistry.EndVanillaSpawn(__state);
        }
    }
}
