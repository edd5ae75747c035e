// Stand-in for Turmoil's Assembly-CSharp types that part 040 names: plain. LevelScript's replay and
// loadingError are private in the game (read by reflection); nothing sets them here.
using Turmoil;
using UnityEngine;

public class LevelScript : MonoBehaviour
{
    public bool Initialised;
    public Level level;
    private Replay replay;
    private bool loadingError;
}

public class MainMenu : MonoBehaviour { }

public class MultiplayerManager : MonoBehaviour { }

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T instance;
    public static T Instance { get { return instance; } }
}

public static class SceneSwitcher
{
    public static bool resumeLevelProgress;
}

public static class TimeManager
{
    public static bool IsGamePaused;
}

public enum SingleGameSaveType { singleSaveGame }

public class LevelProgressData
{
    public System.Collections.Generic.List<object> Commands;
    public int LastTick;
}

public class SingleGameSave
{
    public SingleGameSaveType Type;
    public LevelProgressData LevelProgressData;
}
