// Stand-in for Unity's UnityEngine.Time: plain, for running the parts outside the game.
namespace UnityEngine
{
    public static class Time
    {
        private static int s_FrameCount;

        /// <summary>The number of frames StandInPlayerLoop.RunFrame has begun.</summary>
        public static int frameCount { get { return s_FrameCount; } }

        internal static void BeginFrame() { System.Threading.Interlocked.Increment(ref s_FrameCount); }
    }
}
