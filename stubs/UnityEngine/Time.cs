// Stand-in for Unity's UnityEngine.Time: plain, for running the parts outside the game.
namespace UnityEngine
{
    public static class Time
    {
        private static int s_FrameCount;
        private static float s_DeltaTime;

        /// <summary>What the part set last; 1 at start, as Unity's.</summary>
        public static float timeScale { get; set; } = 1f;

        /// <summary>The number of frames StandInPlayerLoop.RunFrame has begun.</summary>
        public static int frameCount { get { return s_FrameCount; } }

        /// <summary>Seconds the last frame took: the stand-in's loop keeps no clock, so it stays 0.</summary>
        public static float deltaTime { get { return s_DeltaTime; } }

        private static readonly System.Diagnostics.Stopwatch s_Clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Real seconds since the stand-in's first use.</summary>
        public static float unscaledTime { get { return (float)s_Clock.Elapsed.TotalSeconds; } }

        internal static void BeginFrame() { System.Threading.Interlocked.Increment(ref s_FrameCount); }
    }
}
