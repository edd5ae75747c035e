// Stand-in for the game's GameManager and ResearchManager (Assembly-CSharp): plain, only what part 027
// names. GameManager's _saveManager is the save manager the game loads through; a save manager holds
// saveData, filepath and savepath (read by part 027 through reflection).
using UnityEngine;

public class GameManager : MonoBehaviour
{
    private object _saveManager;

    /// <summary>Sets the manager's save manager (the game does this itself on Awake).</summary>
    public void UseSaveManager(object saveManager) { _saveManager = saveManager; }
}

public class ResearchManager : MonoBehaviour
{
}
