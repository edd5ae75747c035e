/*
 * Sorts a game session into single-player, online, loading or unknown and refuses everything but
 * single-player by throwing OfflineOnlyException. Probe turns a throwing or out-of-range probe
 * into Unknown. Wire and Parse map modes to and from their lowercase wire names. Schedule and
 * Unreal derive a mode from network facts.
 */
using System;

namespace GarvaRel.StreamerLifeSimulator2.Access {
	public sealed class OfflineOnlyException : InvalidOperationException {
	public PlayMode Mode { get; }
	public OfflineOnlyException(PlayMode mode,string detail="") : base((mode==PlayMode.Online?"Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht.":"Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.")+(detail.Length==0?"":" "+detail)) { Mode=mode; }
}
	public static class OfflinePolicy {
	public const int Version=1,Protocol=2;
	/// <summary>
	/// Enum.IsDefined catches an integer cast to PlayMode that names no member.
	/// </summary>
	public static PlayMode Probe(Func<PlayMode> probe) { try { PlayMode raw=probe(); return Enum.IsDefined(typeof(PlayMode),raw)?raw:PlayMode.Unknown; } catch { return PlayMode.Unknown; } }
	public static void Demand(PlayMode mode) { if(mode!=PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
	public static string Wire(PlayMode mode) { return mode==PlayMode.SinglePlayer?"singleplayer":mode==PlayMode.Online?"online":mode==PlayMode.Loading?"loading":"unknown"; }
	/// <summary>
	/// Any other text, including null or different case, parses to Unknown.
	/// </summary>
	public static PlayMode Parse(string mode) { return mode=="singleplayer"?PlayMode.SinglePlayer:mode=="online"?PlayMode.Online:mode=="loading"?PlayMode.Loading:PlayMode.Unknown; }
	/// <summary>
	/// Any lobby, a remote host, or more than one client or player means Online. With lobby 0, a
	/// local host, 1 client, 1 player and no local player, the result is Unknown.
	/// </summary>
	public static PlayMode Schedule(ulong lobbyId,bool localHost,int serverClients,int players,bool localPlayer) { return lobbyId!=0UL || !localHost || serverClients>1 || players>1 ? PlayMode.Online : serverClients==1 && players==1 && localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown; }
	public static PlayMode Unreal(bool schemaKnown,bool netDriver,bool netConnection) { return !schemaKnown ? PlayMode.Unknown : netDriver || netConnection ? PlayMode.Online : PlayMode.SinglePlayer; }
}
}
