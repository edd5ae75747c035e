// Stand-in for BepInEx 5's BepInEx.Paths: plain, for running the parts outside the game.
// All derive from UnityEngine.Application.dataPath (the game root is GARVAREL_GAME_ROOT, else the
// running program's folder), laid out as BepInEx lays out a game folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The folder that holds the game's executable and its "_Data" folder.</summary>
        public static string GameRootPath { get { return Path.GetDirectoryName(UnityEngine.Application.dataPath); } }

        /// <summary>"&lt;GameRootPath&gt;/BepInEx/config".</summary>
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }

        /// <summary>"&lt;game&gt;_Data/Managed", where the game's assemblies sit.</summary>
        public static string ManagedPath { get { return Path.Combine(UnityEngine.Application.dataPath, "Managed"); } }
    }
}
