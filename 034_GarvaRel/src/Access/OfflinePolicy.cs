/*
 * Decides whether the session is single-player and throws OfflineOnlyException for every other
 * PlayMode. Several classifiers derive a mode from different evidence and fall back to Unknown
 * when that evidence is missing or contradictory.
 */
using System;
using Game;

namespace GarvaRel.Access;

public sealed class OfflineOnlyException:InvalidOperationException{
 public PlayMode Mode{get;}
 public OfflineOnlyException(PlayMode mode,string detail=""):base((mode==PlayMode.Online?"Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht.":"Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.")+(detail.Length==0?"":" "+detail)) => Mode=mode;
}
public static class OfflinePolicy{
 public const int Version=1, Protocol=2;
 /// <summary>
 /// An exception from the probe and a value outside the enum's declared members both become
 /// Unknown.
 /// </summary>
 public static PlayMode Probe(Func<PlayMode> probe){ try{var m=probe(); return Enum.IsDefined(typeof(PlayMode),m)?m:PlayMode.Unknown;}catch{return PlayMode.Unknown;} }
 public static void Demand(PlayMode mode){ if(mode!=PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
 public static string Wire(PlayMode mode)=>mode==PlayMode.SinglePlayer?"singleplayer":mode==PlayMode.Online?"online":mode==PlayMode.Loading?"loading":"unknown";
 public static PlayMode Parse(string mode)=>mode=="singleplayer"?PlayMode.SinglePlayer:mode=="online"?PlayMode.Online:mode=="loading"?PlayMode.Loading:PlayMode.Unknown;
 /// <summary>
 /// Network evidence is checked first: lobbyId 5 or two server clients gives Online even with one
 /// player. SinglePlayer needs exactly one client, one player and a local player; anything else,
 /// such as zero clients, is Unknown.
 /// </summary>
 public static PlayMode Schedule(ulong lobbyId,bool localHost,int serverClients,int players,bool localPlayer){ if(lobbyId!=0 || !localHost || serverClients>1 || players>1)return PlayMode.Online; return(serverClients==1&&players==1&&localPlayer)?PlayMode.SinglePlayer:PlayMode.Unknown;}
 public static PlayMode Unreal(bool schemaKnown,bool netDriver,bool netConnection)=>schemaKnown?(netDriver||netConnection?PlayMode.Online:PlayMode.SinglePlayer):PlayMode.Unknown;
}
