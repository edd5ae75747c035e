// Stand-in for Unity's UnityEngine.Component: plain, for running the parts outside the game.
namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject m_GameObject;

        /// <summary>The GameObject that AddComponent attached this component to; null for one made with new.</summary>
        public GameObject gameObject { get { return m_GameObject; } }

        /// <summary>There is no Transform hierarchy here, so the parent chain is the component's own GameObject.</summary>
        public T GetComponentInParent<T>()
        {
            if (m_GameObject == null) return default(T);
            foreach (Component c in m_GameObject.Components()) if (c is T found) return found;
            return default(T);
        }
        /// <summary>A Transform itself, else its GameObject's Transform; null for a component made with new.</summary>
        public Transform transform { get { return this as Transform ?? (m_GameObject == null ? null : m_GameObject.transform); } }

        internal void Attach(GameObject owner) { m_GameObject = owner; }
    }
}
