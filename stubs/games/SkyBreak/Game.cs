// Stand-in for Sky Break's game-wide objects (PersistentData, GameController, State, SaveSystem,
// LoadingSceneManager, SavingThread): plain, only the fields part 003 binds by name. Nothing here loads a
// save or starts a game: every field holds what the code that uses the stand-in stores in it.
using System.Collections.Generic;
using UnityEngine;

public class PersistentData : MonoBehaviour
{
    public static PersistentData script;
}

public class GameController : MonoBehaviour
{
    public static GameController script;
    public GameObject localPlayer;
    public GameObject station;
    public List<GameObject> remotePlayerList = new List<GameObject>();
}

public class State : MonoBehaviour
{
    public static State script;
    public int globalState;
    public int gameState;
}

public class SaveSystem
{
    public static string currentFolder;
    public static bool inLoadingProcess;
}

public class LoadingSceneManager : MonoBehaviour
{
    public static int toLoad;
}

public class SavingThread
{
    public string[] path;
    public object[] data;
}
