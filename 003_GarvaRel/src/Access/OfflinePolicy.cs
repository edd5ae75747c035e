/*
 * Decides whether a session is confirmed single-player and refuses any other mode. Probe turns a
 * failing detector or an undefined enum value into Unknown, and Schedule and Unreal derive a
 * PlayMode from engine facts. Wire and Parse map modes to and from lowercase strings, and Demand
 * throws OfflineOnlyException unless the mode is SinglePlayer.
 */
using System;

namespace GarvaRel.Access
{
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }
        /// <summary>
        /// Online gets its own message and every other mode shares the second one; detail is
        /// appended after a space only when it is non-empty.
        /// </summary>
        public OfflineOnlyException(PlayMode mode, string detail = "")
            : base((mode == PlayMode.Online ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht." : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") +
                   (detail.Length == 0 ? "" : " " + detail)) { Mode = mode; }
    }

    public static class OfflinePolicy
    {
        public const int Version = 1;
        public const int Protocol = 2;

        public static PlayMode Probe(Func<PlayMode> probe)
        {
            try { PlayMode m = probe(); return Enum.IsDefined(typeof(PlayMode), m) ? m : PlayMode.Unknown; }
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
                case PlayMode.SinglePlayer: return "singleplayer";
                case PlayMode.Online: return "online";
                case PlayMode.Loading: return "loading";
                default: return "unknown";
            }
        }

        public static PlayMode Parse(string mode)
        {
            // The comparison is case-sensitive, and any string that Wire does not produce,
            // including null, gives Unknown.
            return mode == "singleplayer" ? PlayMode.SinglePlayer
                 : mode == "online" ? PlayMode.Online
                 : mode == "loading" ? PlayMode.Loading : PlayMode.Unknown;
        }

        // SkyBreak peer model: lobby 0 + local host + exactly own client + one player.
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        {
            // For example, lobby 0 on the local host with 1 client, 1 player and a local player
            // gives SinglePlayer, with 0 players gives Unknown, and with a nonzero lobby or 2
            // clients gives Online.
            return lobbyId == 0UL && localHost && serverClients <= 1 && players <= 1
                ? (serverClients == 1 && players == 1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown)
                : PlayMode.Online;
        }

        // Unreal's conservative model: NetDriver or Connection is sufficient for Online.
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        {
            return schemaKnown ? (netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer) : PlayMode.Unknown;
        }
    }
}
