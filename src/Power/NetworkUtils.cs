/*
 * Reports whether Netcode is running as server on this machine; a missing NetworkManager counts as
 * not being the server.
 */
using Unity.Netcode;

namespace TelviVia.ShipSystems.Power
{
    internal static class NetworkUtils
    {
        internal static bool IsServer()
        {
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        }
    }
}
