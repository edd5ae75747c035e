using System;

namespace GarvaRel.TrainValley
{
    /// <summary>
    /// The running game: the one live Game object. Two worlds are the same while they hold the same
    /// Game and it is still alive.
    /// </summary>
    internal sealed class World
    {
        internal Game Game { get; private set; }
        /// <summary>Null unless exactly one Game lives. The flag its callers pass asks for nothing here.</summary>
        internal static World Take(bool report)
        {
            UnityEngine.Object[] games = UnityEngine.Object.FindObjectsOfType(typeof(Game));
            if (games.Length == 1) return new World { Game = (Game)games[0] };
            return null;
        }
        internal bool Same(World other) { return other != null && (object)other.Game == Game && Game != null; }
    }

    /// <summary>
    /// Per-method IL hashes of the game, "XX&lt;hex token&gt;|SHA-256". The pinned rows of the
    /// supported build are not known here, so there are none.
    /// </summary>
    internal static class NativeHashes
    {
        internal static readonly string[] Rows = new string[0];
    }
}
