// Stand-ins for Series Makers' Game.GameData (Cleanup, the Instance read by reflection), Game.Tools
// (LogError, an IL anchor of part 034's transpilers) and Game.AsyncProgress (HasError and IsFinished,
// read by reflection): plain, only what part 034 names.
namespace Game
{
    public class GameData
    {
        public static GameData Instance { get; private set; }

        public void Cleanup() { }
    }

    public static class Tools
    {
        public static void LogError(string message) { UnityEngine.Debug.LogError(message); }
    }

    public class AsyncProgress
    {
        public bool HasError { get; private set; }

        public bool IsFinished { get; private set; }
    }
}
