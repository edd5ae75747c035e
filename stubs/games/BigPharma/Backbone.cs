// Stand-in for Big Pharma's Backbone (the game's root object) and the objects part 030 reads through
// it: plain, only the members the part names. The type names of store, globalSave, modInfo and
// tickManager are the stand-in's own (the part names only the fields).
using UnityEngine;

public class Backbone : MonoBehaviour
{
    public enum Mode { Game }

    private bool paused;
    public Mode mode;
    public GameState currentGame;
    public GameObject gameScene;
    public Money money;
    public Store store;
    public GameGUI gameGUI;
    public TickManager tickManager;
    public bool mmDLCEnabled;
}

public class Store
{
    public GlobalSave globalSave;
    public ModInfo modInfo;
    public string modPath;
}

public class GlobalSave
{
    public string autosave;
    public string modPath;
}

public class ModInfo
{
    public string modName;
}

public class TickManager
{
    public int tickNumber;
}

public class Money
{
    public int money;

    public void AddMoneyGUI(int amount) { }
}

public static class BPSteamWorks
{
    public static void OnGameStart() { }
}
