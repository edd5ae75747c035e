// Stand-in for Unity's UnityEngine.AnimatorStateInfo: plain, for running the parts outside the game.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        private int m_FullPath;

        public int fullPathHash { get { return m_FullPath; } }
    }
}
