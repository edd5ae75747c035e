// Stand-in for Tech Support's GameController (global namespace): the static Instance part 014 reads
// by name, and the fields it reads from it by name (the save manager and the player's data), plain.
public class GameController
{
    public static GameController Instance;
    public object saveManager;
    public object sPlayer;
}
