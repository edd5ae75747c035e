// Stand-in for Unity's UnityEngine.AsyncOperation: plain, for running the parts outside the game.
// The stand-in's scene loads finish at once, so SceneManager makes each one done.
namespace UnityEngine
{
    public class AsyncOperation
    {
        private bool m_Done;

        public bool isDone { get { return m_Done; } }

        internal void Finish() { m_Done = true; }
    }
}
