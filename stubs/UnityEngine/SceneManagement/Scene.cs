// Stand-in for Unity's UnityEngine.SceneManagement.Scene: plain, for running the parts outside the game.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_Handle;
        private readonly string m_Name;

        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }

        public int handle { get { return m_Handle; } }

        public string name { get { return m_Name; } }

        /// <summary>A scene made by SceneManager has a non-zero handle; default(Scene) is not valid.</summary>
        public bool IsValid() { return m_Handle != 0; }

        /// <summary>Only the active scene is loaded here: a scene load replaces it.</summary>
        public bool isLoaded { get { return m_Handle != 0 && m_Handle == SceneManager.GetActiveScene().handle; } }
    }
}
