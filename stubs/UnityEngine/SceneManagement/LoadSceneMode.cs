// Stand-in for Unity's UnityEngine.SceneManagement.LoadSceneMode: plain, for running the parts outside the game.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }
}
