/*
 * Decides whether a session counts as confirmed single-player and turns every other outcome into a
 * refusal. Probe runs a caller-supplied detector and folds exceptions and undefined enum values
 * into Unknown, while Schedule and Unreal derive a mode from engine facts. Demand throws
 * OfflineOnlyException for every mode except SinglePlayer, and Wire and Parse map modes to and
 * from the lowercase strings used on the bridge, with anything unrecognised becoming Unknown.
 */
using System;

namespace GarvaRel.Access
{
    /// <summary>
    /// Carries the refused mode so handlers can pick an error code; only Online gets the online
    /// wording, and every other mode, including Loading and Unknown, gets the unconfirmed wording.
    /// </summary>
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }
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
        /// <summary>
        /// Copied into every Reply and compared with the Protocol of a hello request, which is
        /// refused on mismatch.
        /// </summary>
        public const int Protocol = 2;
        public static PlayMode Probe(Func<PlayMode> probe)
        {
            try
            {
                PlayMode mode = probe();
                // A cast integer outside the enum, such as (PlayMode)99, becomes Unknown rather
                // than passing through.
                return Enum.IsDefined(typeof(PlayMode), mode) ? mode : PlayMode.Unknown;
            }
            catch { return PlayMode.Unknown; }
        }

        public static void Demand(PlayMode mode)
        {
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
            if (mode == "singleplayer") return PlayMode.SinglePlayer;
            if (mode == "online") return PlayMode.Online;
            if (mode == "loading") return PlayMode.Loading;
            return PlayMode.Unknown;
        }

        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients,
            int players, bool localPlayer)
        {
            // Any sign of another participant wins first: lobbyId 7 with everything else solo
            // still gives Online.
            if (lobbyId != 0 || !localHost || serverClients > 1 || players > 1)
                return PlayMode.Online;
            // Only exactly one client, one player and a present local player confirm SinglePlayer;
            // zero clients or no local player fall through to Unknown.
            if (serverClients == 1 && players == 1 && localPlayer)
                return PlayMode.SinglePlayer;
            return PlayMode.Unknown;
        }

        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        {
            // Without a known schema the net flags are not trusted, so the result is Unknown
            // rather than SinglePlayer.
            if (!schemaKnown) return PlayMode.Unknown;
            return netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer;
        }
    }
}
