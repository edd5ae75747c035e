// Stand-in for Unity's UnityEngine.Animator: plain, for running the parts outside the game. The
// stand-in has no animator controller: no layers, no state, no state machine behaviours.
namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        private int m_LayerCount;
        private AnimatorStateInfo[] m_States = new AnimatorStateInfo[0];

        public int layerCount { get { return m_LayerCount; } }

        /// <summary>The state of the layer; a layer the stand-in does not have throws.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return m_States[layerIndex]; }

        public StateMachineBehaviour[] GetBehaviours(int fullPathHash, int layerIndex) { return new StateMachineBehaviour[0]; }
    }
}
