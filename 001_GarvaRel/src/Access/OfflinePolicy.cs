/*
 * Decides whether the current session counts as single-player and locks the trainer otherwise.
 * Probe and the two classifiers turn engine signals into a PlayMode. Demand throws
 * OfflineOnlyException for every mode except SinglePlayer, so Unknown and Loading are refused just
 * as Online is.
 */
using System; using System.Collections.Generic;
namespace GarvaRel.Access {
	public sealed class OfflineOnlyException:InvalidOperationException{
		public PlayMode Mode{get;}
		/// <summary>
		/// The message depends on the mode: Online gets the co-op text, and every other mode gets
		/// the unconfirmed text; a non-empty detail is appended after one space.
		/// </summary>
		public OfflineOnlyException(PlayMode mode,string detail=""):base((mode==PlayMode.Online?"Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht.":"Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.")+(detail.Length==0?"":" "+detail)){Mode=mode;}
	}
	public static class OfflinePolicy{
		public const int Version=1,Protocol=2;
		/// <summary>
		/// A throwing probe, or a value outside the enum, collapses to Unknown, which Demand then
		/// rejects.
		/// </summary>
		public static PlayMode Probe(Func<PlayMode> probe){try{var m=probe();return Enum.IsDefined(typeof(PlayMode),m)?m:PlayMode.Unknown;}catch{return PlayMode.Unknown;}}
		public static void Demand(PlayMode mode){if(mode!=PlayMode.SinglePlayer)throw new OfflineOnlyException(mode);}
		public static string Wire(PlayMode mode){return mode==PlayMode.Loading?"loading":mode==PlayMode.Online?"online":mode==PlayMode.SinglePlayer?"singleplayer":"unknown";}public static PlayMode Parse(string mode){return mode=="singleplayer"?PlayMode.SinglePlayer:mode=="online"?PlayMode.Online:mode=="loading"?PlayMode.Loading:PlayMode.Unknown;}
		public static PlayMode Schedule(ulong lobbyId,bool localHost,int serverClients,int players,bool localPlayer){
// A lobby id, a non-host, or more than one client or player means Online. Exactly one client and
// one player, with a local player present, means SinglePlayer. Zero clients gives Unknown.
if(lobbyId!=0||!localHost||serverClients>1||players>1)return PlayMode.Online; return serverClients==1&&players==1&&localPlayer?PlayMode.SinglePlayer:PlayMode.Unknown;}
		public static PlayMode Unreal(bool schemaKnown,bool netDriver,bool netConnection){return schemaKnown?(netDriver||netConnection?PlayMode.Online:PlayMode.SinglePlayer):PlayMode.Unknown;}
	}
}
