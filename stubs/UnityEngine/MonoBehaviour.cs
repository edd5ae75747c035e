// Stand-in for Unity's UnityEngine.MonoBehaviour: plain, for running the parts outside the game.
// The messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by
// reflection, public or private, and sent by GameObject.AddComponent, Object.Destroy and
// StandInPlayerLoop.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableSent;
    }
}
