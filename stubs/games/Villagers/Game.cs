// Stand-in for the Villagers game's Bumblebee.Game and Bumblebee.DataControler: only the fields part
// 017 reads by name (Raw.Bind), plain, for its tests.
namespace Bumblebee
{
    public class Game
    {
        public static Game instance;
        public int goldCount;
        public bool paused;
        public object CurrentConfig;
    }

    public class DataControler
    {
        public static DataControler instance;
    }
}
