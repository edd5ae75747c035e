// Stand-in for Series Makers' Game.GameManager: plain, only what part 034 names. Its SaveGames is
// read by reflection (<SaveGames>k__BackingField); LoadedSaveGame is the delegate the load run
// invokes with the loaded header.
namespace Game
{
    public class GameManager : UnityEngine.MonoBehaviour
    {
        public SaveGames SaveGames { get; private set; }

        public static class DataDelegates
        {
            public delegate void LoadedSaveGame(SaveGames.SaveGame header);
        }
    }
}
