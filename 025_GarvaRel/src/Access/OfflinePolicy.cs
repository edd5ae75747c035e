namespace GarvaRel.Access
{
    /// <summary>Thrown by offline-only work when the mode is not confirmed singleplayer.</summary>
    public sealed class OfflineOnlyException : System.InvalidOperationException
    {
        public PlayMode Mode { get; }
        public OfflineOnlyException(PlayMode mode, string detail = "")
            : base((mode == PlayMode.Online
                ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht."
                : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") +
                  (detail.Length == 0 ? "" : " " + detail))
        { Mode = mode; }
    }

    /// <summary>Schema and protocol constants.</summary>
    public static class OfflinePolicy
    {
        public const int Version = 1;
        public const int Protocol = 2;

        /// <summary>
        /// Convert every admission-source exception into a fail-closed value.
        /// Undefined enum values are treated as unknown.
        /// </summary>
        public static PlayMode Probe(System.Func<PlayMode> probe)
        {
            // Any exception from the probe, a null delegate included, becomes Unknown, so a failed
            // probe never reaches callers as a mode.
            try
            {
                PlayMode value = probe();
                // A cast value outside the enum, such as (PlayMode)99, is reported as Unknown
                // instead of being passed on.
                return System.Enum.IsDefined(typeof(PlayMode), value)
                    ? value
                    : PlayMode.Unknown;
            }
            catch
            {
                return PlayMode.Unknown;
            }
        }

        public static void Demand(PlayMode mode)
        {
            // Only SinglePlayer passes; Loading and Unknown throw just as Online does.
            if (mode != PlayMode.SinglePlayer)
                throw new OfflineOnlyException(mode);
        }
        /// <summary>
        /// Wire and Parse round-trip the four modes. Parse is case-sensitive, and any other string,
        /// null included, gives Unknown.
        /// </summary>
        public static string Wire(PlayMode mode)
        {
            switch (mode)
            {
                case PlayMode.Loading: return "loading";
                case PlayMode.Online: return "online";
                case PlayMode.SinglePlayer: return "singleplayer";
                default: return "unknown";
            }
        }
        public static PlayMode Parse(string mode)
        {
            switch (mode)
            {
                case "singleplayer": return PlayMode.SinglePlayer;
                case "online": return PlayMode.Online;
                case "loading": return PlayMode.Loading;
                default: return PlayMode.Unknown;
            }
        }

        /// <summary>
        /// Any lobby, a non-local host or more than one client or player proves online;
        /// no lobby and one client are necessary but not sufficient for
        /// offline, and the one player must be the local player.
        /// </summary>
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        {
            // The online test runs first, so a lobby with one local player is still Online.
            if (lobbyId != 0 || !localHost || serverClients > 1 || players > 1)
                return PlayMode.Online;
            // A count of zero, such as serverClients 0 or players 0, gives Unknown, never
            // SinglePlayer.
            return serverClients == 1 && players == 1 && localPlayer
                ? PlayMode.SinglePlayer
                : PlayMode.Unknown;
        }

        /// <summary>
        /// Presence table: an unknown schema fails closed; any net driver or
        /// connection proves online.
        /// </summary>
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        {
            // An unknown schema outranks the presence flags, so both false still gives Unknown.
            if (!schemaKnown)
                return PlayMode.Unknown;
            return netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer;
        }
    }
}
