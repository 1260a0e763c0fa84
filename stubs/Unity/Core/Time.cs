// Stand-in for Unity (UnityEngine.Time): a clock that StandInLoop.Step advances (no wall clock: frames are simulated).
namespace UnityEngine
{
    public class Time
    {
        private static double s_Time;
        private static double s_UnscaledTime;
        private static double s_Realtime;
        private static double s_FixedTime;
        private static float s_DeltaTime;
        private static float s_UnscaledDeltaTime;
        private static int s_FrameCount;
        private static float s_TimeScale = 1f;

        public static float time => (float)s_Time;
        /// <summary>
        /// This stays the frame's delta even while FixedUpdate runs in this stub; Unity returns
        /// fixedDeltaTime when it is read there.
        /// </summary>
        public static float deltaTime => s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => s_FrameCount;

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        internal static void Advance(float unscaledDelta)
        {
            if (unscaledDelta < 0f)
                unscaledDelta = 0f;
            s_FrameCount++;
            s_UnscaledDeltaTime = unscaledDelta;
            // A long step goes uncapped into deltaTime and time here, whereas Unity clamps
            // deltaTime to maximumDeltaTime.
            s_DeltaTime = unscaledDelta * s_TimeScale;
            s_UnscaledTime += unscaledDelta;
            s_Realtime += unscaledDelta;
            s_Time += s_DeltaTime;
        }

        internal static void AdvanceFixed() => s_FixedTime += fixedDeltaTime;

        internal static void SkipFixed()
        {
            while (s_FixedTime + fixedDeltaTime <= s_Time)
                s_FixedTime += fixedDeltaTime;
        }

        internal static void ResetClock()
        {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_Realtime = 0;
            s_FixedTime = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            s_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
