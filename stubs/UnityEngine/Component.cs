// Stand-in for Unity's UnityEngine.Component: plain, for running the parts outside the game.
namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject m_GameObject;

        /// <summary>The GameObject that AddComponent attached this component to; null for one made with new.</summary>
        public GameObject gameObject { get { return m_GameObject; } }

        internal void Attach(GameObject owner) { m_GameObject = owner; }
    }
}
