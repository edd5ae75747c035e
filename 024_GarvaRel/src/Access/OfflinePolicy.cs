/*
 * Classifies the current session as single-player, online, loading or unknown, and blocks the
 * trainer unless single-player is confirmed. Probe runs a caller-supplied detector, Schedule and
 * Unreal derive a mode from engine signals, Demand throws for every other mode, and Wire and Parse
 * map modes to and from lowercase strings.
 */
namespace GarvaRel.Access; using System; using Modules;
public sealed class OfflineOnlyException:InvalidOperationException { public PlayMode Mode {get;} public OfflineOnlyException(PlayMode mode,string detail="")
: base((mode==PlayMode.Online?"Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht.":"Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.")+(detail.Length==0?"":" "+detail)){Mode=mode;} }
public static class OfflinePolicy {
 public const int Version=1; public const int Protocol=2;
 /// <summary>
 /// A thrown detector or an undefined enum value both become Unknown, so Demand rejects them.
 /// </summary>
 public static PlayMode Probe(Func<PlayMode> probe){ try { PlayMode m=probe(); return Enum.IsDefined(typeof(PlayMode),m)?m:PlayMode.Unknown; } catch { return PlayMode.Unknown; } }
 public static void Demand(PlayMode mode){ if(mode!=PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
 public static string Wire(PlayMode mode)=>mode==PlayMode.Loading?"loading":mode==PlayMode.Online?"online":mode==PlayMode.SinglePlayer?"singleplayer":"unknown";
 /// <summary>
 /// Any string other than the three exact lowercase words, including other casing, parses to
 /// Unknown.
 /// </summary>
 public static PlayMode Parse(string mode)=>mode=="singleplayer"?PlayMode.SinglePlayer:mode=="online"?PlayMode.Online:mode=="loading"?PlayMode.Loading:PlayMode.Unknown;
 /// <summary>
 /// A nonzero lobby, a non-local host, or more than one client or player means Online. Only exactly
 /// one client, one player and a present local player yields SinglePlayer. For example, lobby 0,
 /// local host, 1 client, 1 player and no local player gives Unknown.
 /// </summary>
 public static PlayMode Schedule(ulong lobbyId,bool localHost,int serverClients,int players,bool localPlayer){ if(lobbyId!=0||!localHost||serverClients>1||players>1)return PlayMode.Online; if(serverClients==1&&players==1&&localPlayer)return PlayMode.SinglePlayer; return PlayMode.Unknown; }
 public static PlayMode Unreal(bool schemaKnown,bool netDriver,bool netConnection)=>schemaKnown?(netDriver||netConnection?PlayMode.Online:PlayMode.SinglePlayer):PlayMode.Unknown;
}
