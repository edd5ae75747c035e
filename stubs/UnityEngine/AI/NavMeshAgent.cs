// Stand-in for Unity's UnityEngine.AI.NavMeshAgent: plain, for running the parts outside the game.
// There is no navigation mesh here: isOnNavMesh stays false.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; }

        public bool isOnNavMesh { get { return false; } }
    }
}
