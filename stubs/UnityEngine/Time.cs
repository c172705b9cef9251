// Stand-in for the Unity engine: frame time, advanced by the player once per frame (a fixed 1/60 s step).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float step)
        {
            unscaledDeltaTime = step; unscaledTime += step;
            deltaTime = step * timeScale; time += deltaTime;
            frameCount++;
        }

        // A new start of the program (SceneRuntime.Reset) counts its frames and time from zero again.
        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f; timeScale = 1f;
            frameCount = 0; Clock.Restart();
        }
    }
}
