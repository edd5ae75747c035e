// Stand-in for the game's Mirage.Machine: plain, for running part 042 outside the game. Damage lowers
// the health the constructor set.
namespace Mirage
{
    public class Machine
    {
        private float health;
        public Machine(float health) { this.health = health; }
        public float Health { get { return health; } }
        public void Damage(float amount) { health -= amount; }
    }
}
