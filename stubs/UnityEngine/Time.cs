// Stand-in for the Unity engine's Time (UnityEngine): game time advanced by PlayerLoopRunner.RunFrame, scaled by timeScale.
namespace UnityEngine
{
    public static class Time
    {
        private const float FixedStep = 0.02f;
        private static float FixedTimeValue;

        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>In the stand-in: the unscaled time the host's frames have advanced (deterministic).</summary>
        public static float realtimeSinceStartup
        {
            get { return unscaledTime; }
        }

        public static int frameCount { get; private set; }

        public static float timeScale { get; set; } = 1f;

        internal static void AdvanceFrame(float frameDeltaTime)
        {
            unscaledDeltaTime = frameDeltaTime;
            unscaledTime += frameDeltaTime;
            deltaTime = frameDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }

        internal static bool StepFixedTime()
        {
            if (FixedTimeValue + FixedStep > time)
            {
                return false;
            }
            FixedTimeValue += FixedStep;
            return true;
        }
    }
}
