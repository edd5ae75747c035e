/*
 * Decides whether the game is in a confirmed single-player session and turns every other state
 * into a refusal. Probe wraps a caller's detector so that a thrown exception or an undefined enum
 * value becomes Unknown. Demand throws OfflineOnlyException for any mode except SinglePlayer, so
 * Unknown and Loading are refused just like Online. Wire and Parse map modes to the lowercase
 * strings sent in replies, and Schedule and Unreal work out a mode from engine-specific facts.
 */
using System;

namespace GarvaRel.Access
{
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }
        /// <summary>
        /// Online gets the session-detected text, and every other mode, including Loading and
        /// Unknown, gets the not-confirmed text; detail is added after a space only when it is
        /// non-empty.
        /// </summary>
        public OfflineOnlyException(PlayMode mode, string detail = "")
            : base((mode == PlayMode.Online
                  ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht."
                  : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") +
                  (detail.Length == 0 ? "" : " " + detail))
        { this.Mode = mode; }
    }

    public static class OfflinePolicy
    {
        public const int Version = 1;
        public const int Protocol = 2;
        public static PlayMode Probe(Func<PlayMode> probe)
        { try { PlayMode m = probe(); return Enum.IsDefined(typeof(PlayMode), m) ? m : PlayMode.Unknown; } catch { return PlayMode.Unknown; } }
        public static void Demand(PlayMode mode)
        { if (mode != PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
        public static string Wire(PlayMode mode)
        { switch (mode) { case PlayMode.Loading: return "loading"; case PlayMode.Online: return "online"; case PlayMode.SinglePlayer: return "singleplayer"; default: return "unknown"; } }
        /// <summary>
        /// This is the inverse of Wire for the three named modes; any other string, including
        /// "unknown", gives Unknown.
        /// </summary>
        public static PlayMode Parse(string mode)
        { return mode == "singleplayer" ? PlayMode.SinglePlayer : mode == "online" ? PlayMode.Online : mode == "loading" ? PlayMode.Loading : PlayMode.Unknown; }
        /// <summary>
        /// Any lobby, a non-host client, or more than one client or player means Online.
        /// SinglePlayer needs exactly one client, one player and a local player, so serverClients 0
        /// gives Unknown.
        /// </summary>
        public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        {
            if (lobbyId != 0 || !localHost || serverClients > 1 || players > 1) return PlayMode.Online;
            return serverClients == 1 && players == 1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown;
        }
        /// <summary>
        /// Unless the schema is known, the result is Unknown; when it is known, either network flag
        /// alone is enough to make the mode Online.
        /// </summary>
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
        { return schemaKnown ? ((netDriver || netConnection) ? PlayMode.Online : PlayMode.SinglePlayer) : PlayMode.Unknown; }
    }
}
