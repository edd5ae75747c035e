/*
 * Decides whether the game is in confirmed single-player mode and refuses everything else. Probe
 * runs a caller-supplied check and turns a thrown exception or an out-of-range enum value into
 * Unknown. Demand throws OfflineOnlyException for any mode but SinglePlayer. Wire and Parse
 * convert modes to and from lowercase wire strings, Schedule and Unreal derive a mode from session
 * facts, and Version and Protocol are stamped onto bridge replies.
 */
using System;

namespace GarvaRel.Access
{
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }

        /// <summary>
        /// Only Online gets the online message; Unknown and Loading both get the "not confirmed"
        /// text. A non-empty detail is appended after a single space.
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
            try
            {
                var mode = probe();
                // A cast such as (PlayMode)99 is not a defined member, so it is treated as Unknown
                // rather than passed on.
                return Enum.IsDefined(typeof(PlayMode), mode) ? mode : PlayMode.Unknown;
            }
            catch { return PlayMode.Unknown; }
        }

        public static void Demand(PlayMode mode)
        {
            // Loading and Unknown fail here just like Online.
            if (mode != PlayMode.SinglePlayer)
                throw new OfflineOnlyException(mode);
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
            // Matching is exact and ordinal, so "SinglePlayer", null or any other string falls to
            // Unknown; Wire and Parse round-trip only the three named modes.
            switch (mode)
            {
                case "singleplayer": return PlayMode.SinglePlayer;
                case "online": return PlayMode.Online;
                case "loading": return PlayMode.Loading;
                default: return PlayMode.Unknown;
            }
        }

        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients,
            int players, bool localPlayer)
        {
            // Any sign of another participant means Online: a nonzero lobby, a non-local host, or
            // more than one client or player.
            if (lobbyId != 0 || !localHost || serverClients > 1 || players > 1) return PlayMode.Online;
            // SinglePlayer needs exactly one client, one player and a local player. For example, 0
            // clients or a missing local player gives Unknown, not SinglePlayer.
            return serverClients == 1 && players == 1 && localPlayer
                ? PlayMode.SinglePlayer : PlayMode.Unknown;
        }

        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        {
            // Without a known schema the result is Unknown; otherwise either network object
            // present means Online.
            return schemaKnown ? (netDriver | netConnection ? PlayMode.Online : PlayMode.SinglePlayer)
                : PlayMode.Unknown;
        }
    }
}
