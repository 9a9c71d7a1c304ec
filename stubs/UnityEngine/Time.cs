// Stand-in for the engine's Time: frame and fixed-step clocks advanced by PlayerLoop.Step.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch realClock = Stopwatch.StartNew();
        static float frameTime, frameDeltaTime, fixedTimeField;
        static bool inFixedStep;

        public static float time { get { return inFixedStep ? fixedTimeField : frameTime; } }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameDeltaTime; } }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get { return fixedTimeField; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Unlike Unity's, which counts from the start of the game, this clock starts when the
        /// stub's Time class is first used and restarts on Reset.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)realClock.Elapsed.TotalSeconds; } }
        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            unscaledTime += unscaledDelta;
            frameDeltaTime = System.Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            frameTime += frameDeltaTime;
        }

        // Enters the next fixed step when the fixed clock is behind the frame clock.
        internal static bool BeginFixedStep()
        {
            if (fixedDeltaTime <= 0f || fixedTimeField + fixedDeltaTime > frameTime)
                return false;
            fixedTimeField += fixedDeltaTime;
            inFixedStep = true;
            return true;
        }

        internal static void EndFixedSteps() { inFixedStep = false; }

        internal static void Reset()
        {
            frameTime = frameDeltaTime = fixedTimeField = 0f;
            unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
            realClock.Restart();
        }
    }
}
