// Working replacement for ZENRIRIXCore.Modules.Hud (the maker's core library), written from its callers in src/.
namespace ZENRIRIXCore.Modules.Hud
{
    /// <summary>Global flag other HUD mods read: the local player is using the terminal.</summary>
    public static class TerminalUseSignal
    {
        public static bool InUse { get; private set; }

        public static void Set(bool inUse)
        {
            InUse = inUse;
        }
    }

    /// <summary>Global flag other HUD mods read: the turret console holds the local player's focus.</summary>
    public static class TurretFocusSignal
    {
        public static bool IsFocused { get; private set; }

        public static void Set(bool focused)
        {
            IsFocused = focused;
        }

        public static void Reset()
        {
            IsFocused = false;
        }
    }
}
