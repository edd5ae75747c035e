// Stand-in for Spinnortality's main menu and its buttons: plain, only the members part 001 names.
public class mainMenu : UnityEngine.MonoBehaviour
{
}

public class mainMenuButton : UnityEngine.MonoBehaviour
{
    /// <summary>What the button does: "start", "newGame", "mainMenu", ...</summary>
    public string whatIsThis;
}
