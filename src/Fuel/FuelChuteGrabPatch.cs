/*
 * Harmony prefix on the server grab RPC that refuses to let anyone pick up an object while a fuel
 * chute transfer on it is in progress. It answers the requesting client through
 * GrabObjectClientRpc with false and skips the original method; every other case falls through to
 * the original.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Reflection;
using Unity.Netcode;

namespace TelviVia.ShipSystems.Fuel
{
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
    internal static class FuelChuteGrabPatch
    {
        /// <summary>
        /// Looked up once through reflection. If it is not found, the prefix always lets the
        /// original run.
        /// </summary>
        private static readonly MethodInfo Reply = AccessTools.Method(
            typeof(PlayerControllerB),
            "GrabObjectClientRpc");

        [HarmonyPrefix]
        private static bool Prefix(
            PlayerControllerB __instance,
            NetworkObjectReference grabbedObject)
        {
            NetworkObject networkObject;
            if (!__instance.IsServer || Reply == null ||
                !grabbedObject.TryGet(out networkObject))
            {
                return true;
            }

            FuelChuteTransfer transfer = networkObject.GetComponent<FuelChuteTransfer>();
            if (transfer == null || !transfer.InProgress)
            {
                return true;
            }

            // The arguments are the success flag false and the same object reference.
            Reply.Invoke(__instance, new object[] { false, grabbedObject });
            return false;
        }
    }
}
