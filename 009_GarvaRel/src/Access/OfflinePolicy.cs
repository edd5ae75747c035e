/*
 * Turns engine observations into a PlayMode and lets trainer work go ahead only for SinglePlayer.
 * Probe guards probe callbacks, Schedule and Unreal classify raw session facts, Demand throws
 * OfflineOnlyException for every other mode, and Wire and Parse convert modes to and from the
 * lowercase strings sent in replies.
 */
using System;

namespace GarvaRel.Access
{
    /// <summary>Raised when a game cannot be proven to be local singleplayer.</summary>
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }
        /// <summary>
        /// The German message depends only on whether the mode is Online. A non-empty detail is
        /// added after one space, and detail must not be null because its Length is read.
        /// </summary>
        public OfflineOnlyException(PlayMode mode, string detail = "") : base(
            (mode == PlayMode.Online
                ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht."
                : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") +
            (detail.Length == 0 ? "" : " " + detail))
        { Mode = mode; }
    }

    public static class OfflinePolicy
    {
        /// <summary>
        /// EngineBridge stamps both constants on successful replies, and a client's hello must
        /// carry the same Protocol.
        /// </summary>
        public const int Version = 1;
        public const int Protocol = 2;

        public static PlayMode Probe(Func<PlayMode> probe)
        {
            // A probe that throws, or that returns a value outside the enum, yields Unknown and is
            // therefore blocked.
            try { var r = probe(); return Enum.IsDefined(typeof(PlayMode), r) ? r : PlayMode.Unknown; }
            catch { return PlayMode.Unknown; }
        }

        public static void Demand(PlayMode mode)
        {
            if (mode != PlayMode.SinglePlayer)
                throw new OfflineOnlyException(mode);
        }

        public static string Wire(PlayMode mode)
        {
            // Wire and Parse are inverses for the four named modes, and any other input becomes
            // "unknown" or Unknown.
            return mode == PlayMode.SinglePlayer ? "singleplayer" :
                mode == PlayMode.Online ? "online" : mode == PlayMode.Loading ? "loading" : "unknown";
        }

        public static PlayMode Parse(string mode)
        {
            return mode == "singleplayer" ? PlayMode.SinglePlayer :
                mode == "online" ? PlayMode.Online : mode == "loading" ? PlayMode.Loading : PlayMode.Unknown;
        }

        /// <summary>
        /// Known host lobbies accept at most one listen-server client. Every other
        /// non-empty host state, remote player, and player-count discrepancy is online.
        /// </summary>
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        {
            // Example: lobby 0, local host, one server client, one player and a local player gives
            // SinglePlayer on the next line; with zero server clients it gives Unknown.
            if (lobbyId != 0 || localHost != true || serverClients > 1 || players > 1) return PlayMode.Online;
            return serverClients == 1 && players == 1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown;
        }

        /// <summary>Publishes SinglePlayer only for an existing schema without an Unreal network session.</summary>
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        {
            // An unknown schema gives Unknown even when a net driver exists.
            return !schemaKnown ? PlayMode.Unknown : netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer;
        }
    }
}
