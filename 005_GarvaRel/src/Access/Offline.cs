using System;
using System.Collections.Generic;

namespace GarvaRel.Access
{
    /// <summary>
    /// Carries the detected mode so callers can tell an online block from an unconfirmed
    /// single-player state. The message picks one of two texts by whether the mode is Online, and
    /// adds the detail after a space only when it is non-empty.
    /// </summary>
    public sealed class OfflineOnlyException : InvalidOperationException
    {
        public PlayMode Mode { get; }
        public OfflineOnlyException(PlayMode mode, string detail = "")
            : base((mode == PlayMode.Online
                ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht."
                : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") + (detail.Length == 0 ? "" : " " + detail))
            => Mode = mode;
    }

    public static class OfflinePolicy
    {
        public const int Version = 1;
        public const int Protocol = 2;
        /// <summary>
        /// A thrown exception or a value outside the defined enum members both become Unknown, so
        /// callers never receive an undefined mode.
        /// </summary>
        public static PlayMode Probe(Func<PlayMode> probe)
        {
            try
            {
                var value = probe();
                return Enum.IsDefined(value) ? value : PlayMode.Unknown;
            }
            catch
            {
                return PlayMode.Unknown;
            }
        }

        public static void Demand(PlayMode mode)
        {
            // Only SinglePlayer passes. Loading and Unknown are rejected just like Online.
            if (mode != PlayMode.SinglePlayer) throw new OfflineOnlyException(mode);
        }

        public static string Wire(PlayMode mode) => mode switch
        {
            PlayMode.SinglePlayer => "singleplayer",
            PlayMode.Online => "online",
            PlayMode.Loading => "loading",
            _ => "unknown"
        };

        /// <summary>
        /// Round-trips the three strings Wire produces. Any other text parses to Unknown, including
        /// null and differently cased text such as "Online".
        /// </summary>
        public static PlayMode Parse(string? mode) => mode switch
        {
            "singleplayer" => PlayMode.SinglePlayer,
            "online" => PlayMode.Online,
            "loading" => PlayMode.Loading,
            _ => PlayMode.Unknown
        };

        /// <summary>
        /// Any sign of other participants is checked first. A nonzero lobby, a non-local host, more
        /// than one server client or more than one player gives Online. Only exactly one client,
        /// one player and a local player give SinglePlayer. For example, a local host with no lobby
        /// and zero clients gives Unknown.
        /// </summary>
        public static PlayMode Schedule(ulong lobbyId, bool localHost,
            int serverClients, int players, bool localPlayer)
            => lobbyId != 0 || !localHost || serverClients > 1 || players > 1
                ? PlayMode.Online
                : (serverClients == 1 && players == 1 && localPlayer)
                    ? PlayMode.SinglePlayer
                    : PlayMode.Unknown;

        /// <summary>
        /// Without a known schema the network flags are ignored and the result is Unknown. With it,
        /// either a driver or a connection means Online.
        /// </summary>
        public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection)
            => schemaKnown ? (netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer)
                : PlayMode.Unknown;
    }
}

namespace GarvaRel.Modules
{
    public sealed class Request
    {
        public int Protocol;
        public string Type = "", Id = "", Game = "", Operation = "";
        public bool Enabled;
        public double Amount;
        /// <summary>
        /// JsonIgnore keeps these out of both serialization and deserialization, and the internal
        /// setters limit assignment to this assembly.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public int AcceptedGeneration { get; internal set; }
        [System.Text.Json.Serialization.JsonIgnore] public AdmissionTicket? AcceptedTicket { get; internal set; }
    }

    public sealed class AdmissionTicket
    {
        internal readonly EngineBridge Owner;
        internal readonly object Connection;
        /// <summary>
        /// Consumed is the only field here that can change after construction.
        /// </summary>
        internal readonly long Deadline; internal bool Consumed;
        public readonly int Generation;
        public readonly long ConnectionBirth, BirthEpoch, AdmissionEpoch, WorkSerial, ActionEpoch;
        internal AdmissionTicket(EngineBridge owner, object connection, int generation, long birth, long birthEpoch, long epoch, long serial, long deadline, long actionEpoch)
        {
            Owner = owner;
            Connection = connection; Generation = generation; ConnectionBirth = birth;
            BirthEpoch = birthEpoch; AdmissionEpoch = epoch; WorkSerial = serial;
            Deadline = deadline; ActionEpoch = actionEpoch;
        }
    }

    internal static class Codec
    {
        /// <summary>
        /// Fields are included because Request and Reply expose public fields. Property names match
        /// regardless of case, and JSON nested deeper than 16 levels fails to deserialize.
        /// </summary>
        internal static readonly System.Text.Json.JsonSerializerOptions Options = new()
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            MaxDepth = 16
        };
    }

    public sealed class Reply
    {
        public bool Ok = true, SaveWaiting, PreparationWaiting;
        public double Result;
        public string Error = "", ErrorCode = "", Game = "", Mode = "unknown", Version = "";
        /// <summary>
        /// Each reply starts stamped with the current protocol and offline-policy version
        /// constants.
        /// </summary>
        public int Protocol = GarvaRel.Access.OfflinePolicy.Protocol;
        public int OfflinePolicyVersion = GarvaRel.Access.OfflinePolicy.Version;
        public string[] Capabilities = Array.Empty<string>();
        public string[] Active = Array.Empty<string>(), Selected = Array.Empty<string>();
        public Dictionary<string, double> Values = new();
    }
}
