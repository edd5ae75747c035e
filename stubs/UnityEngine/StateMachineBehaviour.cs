// Stand-in for Unity's UnityEngine.StateMachineBehaviour: plain, for running the parts outside the game.
namespace UnityEngine
{
    public abstract class StateMachineBehaviour : Object
    {
    }
}
