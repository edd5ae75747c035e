// Stand-in for Age of Gladiators II's Player, AgeOfGladiators, SaveGameData, SaveLoadController and
// ESI.MainMenuCanvas / ESI.StartPanel: plain, only the fields part 010 reads by name.
public class Player
{
    public bool humanOwned;
}

public class AgeOfGladiators
{
    public static Player HumanPlayer;
}

public class SaveGameData
{
    public Player humanPlayer;
    public bool inArena;
    public bool ironManModeSetting;
    public bool gameOverSpectate;
    public bool spectateOnly;
}

public class SaveLoadController : UnityEngine.MonoBehaviour
{
    public string savedGameLocation;
}

namespace ESI
{
    public class MainMenuCanvas : UnityEngine.MonoBehaviour
    {
        public static MainMenuCanvas inst;
        public SaveLoadController saveLoad;
    }

    public class StartPanel : UnityEngine.MonoBehaviour
    {
    }
}
