/*
 * Turns the reserve-cell upgrade level into an installed or removed state on the host. The effect
 * forces the level to 0 outside an active session. The first time a nonzero level applies, it
 * registers a teardown with the layout bootstrap, and that teardown resets the state to removed.
 */
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.ReserveCell
{
    internal sealed class ReserveCellEffect : IRefitEffect
    {
        /// <summary>
        /// Cleared by Teardown, so the next session registers again.
        /// </summary>
        private static bool _teardownRegistered;

        public ShipUpgradeId Id => ShipUpgradeId.ReserveCell;

        public void Apply(int level, RefitEffectContext context)
        {
            int effective = InActiveSession() ? level : 0;
            if (effective >= 1 && !_teardownRegistered)
            {
                _teardownRegistered = true;
                ShipLayoutBootstrap.Registrations.Add("reserve cell", Teardown);
            }

            ReserveCellHost.Apply(effective, context.IsHost);
        }

        // True only while a round exists and the network manager is listening.
        private static bool InActiveSession()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return StartOfRound.Instance != null && manager != null && manager.IsListening;
        }

        private static void Teardown()
        {
            _teardownRegistered = false;
            ReserveCellHost.Apply(0, false);
        }
    }

    // Tracks whether the host-only reserve cell is installed; non-host calls reconcile to
    // "not installed". Each change of state is logged once.
    internal static class ReserveCellHost
    {
        internal static bool Installed { get; private set; }

        internal static void Apply(int level, bool isHost)
        {
            // Clients and level 0 both resolve to not installed; for example, level 2 on a client
            // leaves Installed false.
            bool want = isHost && level >= 1;
            // An unchanged state returns here without logging, so only transitions are logged.
            if (Installed == want)
            {
                return;
            }

            Installed = want;
            if (Installed)
            {
                ModuleLog.ShipSystems.LogInfo(
                    $"[ShipSystems.ReserveCell] Host reserve cell installed (level {level}).");
            }
            else
            {
                ModuleLog.ShipSystems.LogInfo("[ShipSystems.ReserveCell] Host reserve cell removed.");
            }
        }
    }
}
