/*
 * Turns probe results and raw session facts into a PlayMode and refuses every mode but
 * SinglePlayer with OfflineOnlyException. Wire and Parse convert modes to and from lowercase wire
 * names.
 */
namespace GarvaRel.Access
{
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }
        public OfflineOnlyException(PlayMode mode, string detail = "") : base((mode == PlayMode.Online ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht." : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") + (detail.Length == 0 ? "" : " " + detail)) { Mode = mode; }
    }
    public static class OfflinePolicy
    {
        public const int Version = 1;
        public const int Protocol = 2;
        public static PlayMode Probe(Func<PlayMode> probe)
        {
            // A throwing probe and an out-of-range enum value both count as Unknown, so Demand
            // refuses them.
            try { var m = probe(); return Enum.IsDefined(typeof(PlayMode), m) ? m : PlayMode.Unknown; }
            catch { return PlayMode.Unknown; }
        }
        public static void Demand(PlayMode mode)
        {
            if (mode != PlayMode.SinglePlayer)
                throw new OfflineOnlyException(mode);
        }
        public static string Wire(PlayMode mode) { return mode == PlayMode.SinglePlayer ? "singleplayer" : mode == PlayMode.Online ? "online" : mode == PlayMode.Loading ? "loading" : "unknown"; }
        public static PlayMode Parse(string mode) { return mode == "singleplayer" ? PlayMode.SinglePlayer : mode == "online" ? PlayMode.Online : mode == "loading" ? PlayMode.Loading : PlayMode.Unknown; }
        /// <summary>
        /// Any sign of others makes Online; SinglePlayer needs exactly one server client and one
        /// local player. Example: lobby 0, local host, 1 client, 1 player, local player gives
        /// SinglePlayer, while 0 clients gives Unknown.
        /// </summary>
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer) { return lobbyId != 0 || !localHost || serverClients > 1 || players > 1 ? PlayMode.Online : serverClients == 1 && players == 1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown; }
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection) { return !schemaKnown ? PlayMode.Unknown : netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer; }
    }
}
