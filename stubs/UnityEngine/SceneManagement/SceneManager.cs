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

        /// <summary>Makes the named scene the active one at once (there is no loading here).</summary>
        public static void LoadScene(string sceneName) { Load(sceneName); }

        /// <summary>As LoadScene; the operation is done when it is returned.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

        /// <summary>Single makes the scene the active one; Additive leaves the active scene. The operation is done.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) Load(sceneName);
            AsyncOperation operation = new AsyncOperation();
            operation.Finish();
            return operation;
        }

        internal static void Load(string name) { lock (s_Gate) s_Active = new Scene(++s_LastHandle, name); }
    }
}
