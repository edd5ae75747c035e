/*
 * Classifies a game session as single player, online, loading or unknown, and accepts only a
 * confirmed single-player reading. Probe wraps a caller's detector so that a throw or an
 * out-of-range enum value becomes Unknown. Schedule and Unreal derive a mode from network facts.
 * Wire and Parse map modes to lowercase wire text and back, with Unknown as the fallback both
 * ways. Demand throws OfflineOnlyException for every mode except SinglePlayer, and the exception's
 * message depends on whether the mode was Online.
 */
using System;

namespace GarvaRel.Access
{
    // ONLY a confirmed SinglePlayer read is accepted.
    // Everything else fails closed.
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }

        /// <summary>
        /// The detail text is appended after one space only when it is non-empty.
        /// </summary>
        public OfflineOnlyException(PlayMode mode, string detail = "")
            : base((mode == PlayMode.Online
                ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht."
                : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.")
            + (detail.Length == 0 ? "" : " " + detail))
        {
            Mode = mode;
        }
    }

    public static class OfflinePolicy
    {
        public const int Version = 1;
        public const int Protocol = 2;

        public static PlayMode Probe(Func<PlayMode> probe)
        {
            // Enum.IsDefined rejects integers cast to PlayMode outside its members, so a detector
            // returning (PlayMode)99 is treated as Unknown.
            try { var m = probe(); return Enum.IsDefined(typeof(PlayMode), m) ? m : PlayMode.Unknown; }
            catch { return PlayMode.Unknown; }
        }
        public static void Demand(PlayMode mode)
        {
            if (mode != PlayMode.SinglePlayer) throw new OfflineOnlyException(mode);
        }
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
                case "loading": return PlayMode.Loading;
                case "online": return PlayMode.Online;
                case "singleplayer": return PlayMode.SinglePlayer;
                default: return PlayMode.Unknown;
            }
        }

        // Network addressability fails shut; only a single local client
        // and a single local player count as single player.
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        {
            // Any single sign of networking returns Online before the single-player test runs. A
            // nonzero lobby, a remote host, or a second client or player is enough.
            if (lobbyId != 0 || !localHost || serverClients > 1 || players > 1) return PlayMode.Online;
            // Example: lobby 0, local host, one client, one player, but localPlayer false. That
            // input passes the Online test, fails this one, and ends as Unknown.
            if (serverClients == 1 && players == 1 && localPlayer) return PlayMode.SinglePlayer;
            return PlayMode.Unknown;
        }
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        {
            // Without a known schema the network flags are ignored and the result is Unknown.
            return schemaKnown ? ((netDriver || netConnection) ? PlayMode.Online : PlayMode.SinglePlayer) : PlayMode.Unknown;
        }
    }
}
