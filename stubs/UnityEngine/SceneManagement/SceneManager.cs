// Stand-in for Unity's UnityEngine.SceneManagement.SceneManager: plain, for running the parts outside the game.
// The first active scene has handle 1 and an empty name; each Application.LoadLevel makes a new one.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly object s_Gate = new object();
        private static int s_LastHandle = 1;
        private static Scene s_Active = new Scene(1, "");

        public static Scene GetActiveScene() { lock (s_Gate) return s_Active; }

        internal static void Load(string name) { lock (s_Gate) s_Active = new Scene(++s_LastHandle, name); }
    }
}
