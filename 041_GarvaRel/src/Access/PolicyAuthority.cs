/*
 * Permits the trainer only in a confirmed single-player session. Probe and the Schedule and Unreal
 * classifiers reduce session signals to a PlayMode, and Demand throws OfflineOnlyException for any
 * other mode. Wire and Parse convert modes to and from lowercase strings. A separate helper hashes
 * an assembly's DLL from the BepInEx managed directory with SHA-256.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;

namespace GarvaRel.Access;

public sealed class OfflineOnlyException : InvalidOperationException {
    public PlayMode Mode { get; }
    public OfflineOnlyException(PlayMode mode, string detail = "") : base((mode == PlayMode.Online ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht." : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") + (detail.Length == 0 ? "" : " " + detail)) => Mode = mode;
}

public static class OfflinePolicy {
    public const int Version = 1;
    public const int Protocol = 2;
    public static PlayMode Probe(Func<PlayMode> probe) {
        // Undefined enum values and any exception from the probe both become Unknown, so a failing
        // probe can never yield SinglePlayer.
        try { var m = probe(); return Enum.IsDefined(typeof(PlayMode), m) ? m : PlayMode.Unknown; }
        catch { return PlayMode.Unknown; }
    }
    public static void Demand(PlayMode mode) { if (mode != PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
    public static string Wire(PlayMode mode) => mode switch {
        PlayMode.Loading => "loading", PlayMode.Online => "online", PlayMode.SinglePlayer => "singleplayer", _ => "unknown"
    };
    public static PlayMode Parse(string? mode) => mode switch {
        "singleplayer" => PlayMode.SinglePlayer, "online" => PlayMode.Online, "loading" => PlayMode.Loading, _ => PlayMode.Unknown
    };
    public static PlayMode Schedule(ulong lobbyId, bool localHost, int serverClients, int players, bool localPlayer) {
        // Any lobby, a non-local host, or more than one client or player counts as Online; for
        // example, serverClients 2 returns Online even when localPlayer is true.
        if (lobbyId != 0 || !localHost || serverClients > 1 || players > 1) return PlayMode.Online;
        // SinglePlayer needs exactly one client, one player and a local player, so zero clients
        // gives Unknown.
        return serverClients == 1 && players == 1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown;
    }
    public static PlayMode Unreal(bool schemaKnown, bool netDriver, bool netConnection) =>
        schemaKnown ? (netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer) : PlayMode.Unknown;
}

internal static class ManagedAssemblyHash {
    internal static string Hash(Assembly assembly) {
        var root = Paths.ManagedPath;
        if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root))
            throw new InvalidOperationException("BepInEx managed assembly directory unavailable.");
        using var stream = File.OpenRead(Path.Combine(root, assembly.GetName().Name + ".dll"));
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
}
