// Stand-in for Unity's UnityEngine.Application: plain, for running the parts outside the game.
// The game root is the environment variable GARVAREL_GAME_ROOT, else the running program's folder
// (AppContext.BaseDirectory); the data folder is "<root>/<program name>_Data", as Unity lays it out.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        public static string dataPath
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("GARVAREL_GAME_ROOT");
                if (string.IsNullOrEmpty(root)) root = AppContext.BaseDirectory;
                root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Assembly entry = Assembly.GetEntryAssembly();
                string program = entry != null ? entry.GetName().Name : Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "Unity");
                return Path.Combine(root, program + "_Data");
            }
        }

        /// <summary>Whether the player keeps running while its window is not focused; plain: what was last set (default false).</summary>
        public static bool runInBackground { get; set; }

        /// <summary>Unity 4's scene load: here it makes a new scene with that name the active one; the stand-in has no scene content.</summary>
        public static void LoadLevel(string name) { SceneManagement.SceneManager.Load(name); }
    }
}
