// Stand-in for Spinnortality's save list, its buttons and a save game: plain, only the members part
// 001 names (it reads most of them by reflection).
using System;
using System.Collections.Generic;

public class saveLoadForRealsiesButton : UnityEngine.MonoBehaviour
{
    /// <summary>True for the save button, false for the load button.</summary>
    public bool saves;
}

public class saveGameContainer : UnityEngine.MonoBehaviour
{
    public int selectedSaveGame;
    public List<UnityEngine.GameObject> saveObjList;
}

public class saveLoad
{
    public static List<savedGame_latest> savedGames;
}

public class savedGame_latest
{
    public string saveName;
    public DateTime myDate;
    public float year;
    public object _company;
}
