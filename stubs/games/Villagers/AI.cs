// Stand-in for the Villagers game's Bumblebee.AI types (AIControler, AIVillager, PathfinderAgent,
// Tasks.Sleep): only the fields part 017 reads by name (Raw.Bind), plain, for its tests.
using System.Collections.Generic;

namespace Bumblebee.AI
{
    public class AIControler
    {
        public static AIControler instance;
        public List<AIVillager> Villagers = new List<AIVillager>();
        public List<AIVillager> unusableVillagers = new List<AIVillager>();
    }

    public class AIVillager
    {
        public bool alive;
        public PathfinderAgent myAgent;
    }

    public class PathfinderAgent
    {
    }
}

namespace Bumblebee.AI.Tasks
{
    public class Sleep
    {
        public AIVillager root;
    }
}
