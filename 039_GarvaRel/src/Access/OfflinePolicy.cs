/*
 * Maps evidence about the current session to a PlayMode and gates trainer actions on it. Probe
 * turns a thrown exception or an undefined enum value into Unknown, and Demand throws unless the
 * mode is SinglePlayer. Wire and Parse convert modes to and from the lowercase strings used on the
 * pipe. Schedule and Unreal derive a mode from engine signals: any contrary evidence yields
 * Online, and incomplete evidence yields Unknown.
 */
using System;

namespace GarvaRel.Access;

/// <summary>
/// Carries the mode that caused the lock so callers can report it. The message is one text for
/// Online and another for every other mode, with any non-empty detail appended after a space.
/// </summary>
public sealed class OfflineOnlyException : InvalidOperationException
{
    public PlayMode Mode { get; }
    public OfflineOnlyException(PlayMode mode, string detail = "")
        : base((mode == PlayMode.Online ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht."
            : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") + (detail.Length == 0 ? "" : " " + detail)) => Mode = mode;
}

public static class OfflinePolicy
{
    // Increment for every change in modes, schema checks, connection behavior or action gating.
    public const int Version = 1;
    /// <summary>
    /// A hello request must carry exactly this number, and Reply defaults to the same value.
    /// </summary>
    public const int Protocol = 2;
    /// <summary>
    /// A cast such as (PlayMode)99 fails Enum.IsDefined and is reported as Unknown rather than
    /// passed through.
    /// </summary>
    public static PlayMode Probe(Func<PlayMode> probe)
    { try { var mode = probe(); return Enum.IsDefined(typeof(PlayMode), mode) ? mode : PlayMode.Unknown; } catch { return PlayMode.Unknown; } }
    public static void Demand(PlayMode mode) { if (mode != PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
    public static string Wire(PlayMode mode) => mode switch { PlayMode.Loading => "loading", PlayMode.Online => "online", PlayMode.SinglePlayer => "singleplayer", _ => "unknown" };
    /// <summary>
    /// Inverse of Wire for its four strings; null, other casing or any other text yields Unknown.
    /// </summary>
    public static PlayMode Parse(string? mode) => mode switch { "singleplayer" => PlayMode.SinglePlayer, "online" => PlayMode.Online, "loading" => PlayMode.Loading, _ => PlayMode.Unknown };
    // All Steam/local/client-count endpoints must agree before this may report single player.
    public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer)
        => lobbyId != 0 || !localHost || serverClients > 1 || players > 1 ? PlayMode.Online
         : serverClients == 1 && players == 1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown;
    /// <summary>
    /// Without a known schema the network flags are not trusted, so the result is Unknown; with a
    /// schema, either a driver or a connection means Online.
    /// </summary>
    public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection) => schemaKnown ? ((netDriver || netConnection) ? PlayMode.Online : PlayMode.SinglePlayer) : PlayMode.Unknown;
}
