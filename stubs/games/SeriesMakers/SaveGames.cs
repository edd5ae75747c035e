// Stand-in for Series Makers' Game.SaveGames and its SaveGame header: plain, only what part 034
// names. Current is read by reflection (<Current>k__BackingField).
namespace Game
{
    public class SaveGames
    {
        public SaveGame Current { get; private set; }

        public class SaveGame
        {
        }
    }
}
