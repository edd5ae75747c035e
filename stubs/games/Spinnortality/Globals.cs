// Stand-in for Spinnortality's root behaviour globals: plain, only the members part 001 names. The
// pending load (loadThis, loadWait) is what the game reads on its late update; _company is the
// running game's company, which part 001's World reads by reflection.
public class globals : UnityEngine.MonoBehaviour
{
    public static savedGame_latest loadThis;
    public static int loadWait;
    public object _company;
}
