// Stand-in for Unity's UnityEngine.MonoBehaviour: plain, for running the parts outside the game.
// The messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by
// reflection, public or private, and sent by GameObject.AddComponent, Object.Destroy and
// StandInPlayerLoop.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableSent;

        /// <summary>Calls the named method of this behaviour (public or private, no parameters); the delay is not kept.</summary>
        public void Invoke(string methodName, float time)
        {
            System.Reflection.MethodInfo method = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
    }
}
