// Stand-in for Turmoil.dll's Turmoil.Level (a level's model) and the replay a LevelScript runs it
// through (its command list and last tick): plain.
using System.Collections.Generic;

namespace Turmoil
{
    public class Level { }

    public class Replay
    {
        public List<object> Commands = new List<object>();
        public int LastTick;
    }
}
