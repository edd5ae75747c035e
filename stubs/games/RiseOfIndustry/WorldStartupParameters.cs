// Stand-in for Rise of Industry's ProjectAutomata.WorldStartupParameters: plain, only what part 047
// names. _stagedInstance (the staged parameters) and worldSource are read by reflection; the two
// nested sources are the kinds of world start.
namespace ProjectAutomata
{
    public class WorldStartupParameters
    {
        private static WorldStartupParameters _stagedInstance;

        public object worldSource { get; private set; }

        public class WorldSourceGenerate
        {
        }

        public class WorldSourceLoad
        {
        }
    }
}
