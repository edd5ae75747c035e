// Stand-in for Airborne Kingdom's Tangier.Game.Data.GameManager (part 020 names the type) and
// Tangier.Core.SaveSystem.TangierAutoSaveMgr, whose static tangierInstance is the save singleton
// (read by reflection; the stand-in sets it when a save manager is made).
namespace Tangier.Game.Data
{
    public class GameManager { }
}

namespace Tangier.Core.SaveSystem
{
    public class TangierAutoSaveMgr
    {
        private static TangierAutoSaveMgr tangierInstance;

        public TangierAutoSaveMgr() { tangierInstance = this; }
    }
}
