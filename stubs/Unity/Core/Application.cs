// Stand-in for Unity (UnityEngine.Application): play-mode flags and the quit path (through StandInLoop.Quit).
using System;

namespace UnityEngine
{
    public class Application
    {
        public static bool isPlaying => true;

        public static bool isQuitting { get; private set; }

        public static event Action quitting;

        public static void Quit() => StandInLoop.Quit();

        internal static void RaiseQuitting()
        {
            isQuitting = true;
            quitting?.Invoke();
        }

        internal static void ResetState() => isQuitting = false;
    }
}
