/*
 * Registers one coordinator under the "zenririx.terminal.session" capability so other modules can
 * ask whether a terminal session is on screen; every answer reads TerminalSession's on-screen
 * state.
 */
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules;
using ZENRIRIXCore.Modules.Presentation;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal sealed class TerminalSessionCoordinator : ITerminalSessionCoordinator
    {
        private static TerminalSessionCoordinator _registered;

        internal static void EnsureRegistered()
        {
            // Repeated calls keep the first instance.
            if (_registered != null) return;
            _registered = new TerminalSessionCoordinator();
            ModuleCapabilityRegistry.Register("zenririx.terminal.session", _registered);
        }

        public bool IsAnySessionActive
            => TerminalSession.OnScreenTerminal != null;

        /// <summary>
        /// Anything that is not a game Terminal yields false.
        /// </summary>
        public bool IsSessionActiveFor(object terminal)
            => terminal is Terminal gameTerminal && TerminalSession.IsOnScreenFor(gameTerminal);

        public object ActiveSessionTerminal
            => TerminalSession.OnScreenTerminal;
    }
}
