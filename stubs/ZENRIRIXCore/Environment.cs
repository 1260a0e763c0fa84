// Working replacement for ZENRIRIXCore.Modules.Environment (the maker's core library), written from its callers in src/.
using System;

namespace ZENRIRIXCore.Modules.Environment
{
    /// <summary>Noise events in the world (e.g. "ship_turret_fire"), published for other modules.</summary>
    public static class EnvironmentalNoise
    {
        /// <summary>kind, x, y, z, source client id (ulong.MaxValue when no player caused it).</summary>
        public static event Action<string, float, float, float, ulong> Reported;

        public static void Report(string kind, float x, float y, float z, ulong sourceClientId)
        {
            Reported?.Invoke(kind, x, y, z, sourceClientId);
        }
    }
}
