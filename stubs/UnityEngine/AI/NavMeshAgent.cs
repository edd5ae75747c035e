// Stand-in for Unity's UnityEngine.AI.NavMeshAgent: plain, for running the parts outside the game.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; }

        public bool isOnNavMesh { get; set; }
    }
}
