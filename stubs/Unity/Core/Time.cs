// Stand-in for UnityEngine.Time: simulated clock advanced only by EngineLoop.
namespace UnityEngine
{
    public static partial class Time
    {
        internal static double timeExact;
        internal static double fixedTimeExact;
        internal static bool inFixedStep;
        static float frameDelta;

        public static float time => (float)(inFixedStep ? fixedTimeExact : timeExact);
        public static float fixedTime => (float)fixedTimeExact;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledTime => (float)timeExact;
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// dt is used as given, with no maximumDeltaTime cap and no timeScale as in Unity.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            frameDelta = dt;
            timeExact += dt;
        }

        internal static void Reset()
        {
            timeExact = fixedTimeExact = 0;
            frameDelta = 0;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }
    }
}
