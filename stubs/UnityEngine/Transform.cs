// Stand-in for Unity's UnityEngine.Transform and RectTransform: plain, for running the parts outside
// the game. The hierarchy is only the parent each Transform was given.
namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform m_Parent;

        public Transform parent { get { return m_Parent; } set { m_Parent = value; } }

        /// <summary>True for the Transform itself and for any Transform below parent, as in Unity.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
    }
}
