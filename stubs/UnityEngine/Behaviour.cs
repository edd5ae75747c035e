// Stand-in for Unity's UnityEngine.Behaviour: plain, for running the parts outside the game.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        /// <summary>Setting it on an awake MonoBehaviour of an active GameObject sends OnEnable / OnDisable, as Unity does.</summary>
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mono) StandInPlayerLoop.EnabledChanged(mono);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && IsAlive && gameObject != null && gameObject.activeInHierarchy; }
        }
    }
}
