using System;

namespace GarvaRel.Modules.CarTrader
{
    /// <summary>
    /// The captured world of the active source: its root (the owner of 3524, 3525, 3528 and 3531)
    /// and the player object that root holds.
    /// </summary>
    internal sealed class World
    {
        /// <summary>
        /// The root's field holding the player, and the player's fields each stat reads. Only
        /// "&lt;Money&gt;k__BackingField" and "scrap" are named elsewhere in this part; the others are
        /// chosen here.
        /// </summary>
        internal const string PlayerField = "player", Money = "<Money>k__BackingField", Reserved = "reservedMoney", Scrap = "scrap", Lawfulness = "lawfulness", Reputation = "reputation";
        internal object Root, Player;
        /// <summary>
        /// Null while there is no live root or player, or the root has no player field.
        /// </summary>
        internal static World Take()
        {
            var source = Lifecycle.Active; object root = source == null ? null : source.Root;
            if (!Raw.Alive(root)) return null;
            object player;
            try { player = Raw.Get(root, PlayerField); } catch (MissingFieldException) { return null; }
            return Raw.Alive(player) ? new World { Root = root, Player = player } : null;
        }
        /// <summary>
        /// Still the active source's live root, holding the same live player.
        /// </summary>
        internal bool Pure()
        {
            var source = Lifecycle.Active;
            return source != null && source.Root == Root && Raw.Alive(Root) && Raw.Alive(Player) && Raw.Get(Root, PlayerField) == Player;
        }
        internal bool Same(World other) { return other != null && other.Root == Root && other.Player == Player; }
        /// <summary>
        /// The player field a zero action sets; null for any other id.
        /// </summary>
        internal static string Stat(string id) { return id == "scrap-zero" ? Scrap : id == "lawfulness-zero" ? Lawfulness : id == "reputation-zero" ? Reputation : null; }
    }
}
