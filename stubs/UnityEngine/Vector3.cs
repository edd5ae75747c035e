// Stand-in for Unity's UnityEngine.Vector3: plain, for running the parts outside the game.
namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
