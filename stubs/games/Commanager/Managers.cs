// Stand-in for the game's GameManager and ResearchManager (Assembly-CSharp): plain, only what part 027
// names. GameManager's _saveManager is the save manager the game loads through; a save manager holds
// saveData, filepath and savepath (read by part 027 through reflection).
using UnityEngine;

public class GameManager : MonoBehaviour
{
    private object _saveManager;
    public int money;
    public int restocks;

    /// <summary>Sets the manager's save manager (the game does this itself on Awake).</summary>
    public void UseSaveManager(object saveManager) { _saveManager = saveManager; }

    /// <summary>Fills every shop to its stock limit; the stand-in counts the calls.</summary>
    public void RestockAll() { restocks++; }
}

public class ResearchManager : MonoBehaviour
{
    public int completed;

    /// <summary>Finishes the project under research; the stand-in counts the calls.</summary>
    public void CompleteCurrentResearch() { completed++; }
}
