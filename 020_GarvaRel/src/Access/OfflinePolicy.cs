/*
 * Classifies a session and blocks everything but single-player: Probe turns a probe result into a
 * PlayMode, Demand rejects any other mode with OfflineOnlyException, Wire and Parse convert modes
 * to and from wire strings, and Schedule and Unreal derive a mode from raw session facts.
 */
using System;
namespace GarvaRel.Access;
public enum PlayMode { Unknown, Loading, Online, SinglePlayer }
public sealed class OfflineOnlyException : InvalidOperationException {
 public PlayMode Mode { get; }
 /// <summary>
 /// Online gets its own message, and every other mode, Unknown included, reports an unconfirmed
 /// single-player state.
 /// </summary>
 public OfflineOnlyException(PlayMode mode, string detail = "") : base((mode==PlayMode.Online ? "Online-/Koop-Sitzung erkannt. Trainer gesperrt; aktive Auswahl gelöscht." : "Einzelspielermodus nicht sicher bestätigt. Trainer gesperrt.") + (detail.Length==0 ? "" : " " + detail)) { Mode=mode; }
}
public static class OfflinePolicy {
 public const int Version=1, Protocol=2;
 /// <summary>
 /// A probe that throws and an undefined value such as (PlayMode)7 both become Unknown.
 /// </summary>
 public static PlayMode Probe(Func<PlayMode> probe){ try { var m=probe(); return Enum.IsDefined(typeof(PlayMode),m)?m:PlayMode.Unknown; } catch { return PlayMode.Unknown; } }
 public static void Demand(PlayMode mode){ if(mode!=PlayMode.SinglePlayer) throw new OfflineOnlyException(mode); }
 public static string Wire(PlayMode mode)=>mode switch { PlayMode.Loading=>"loading", PlayMode.Online=>"online", PlayMode.SinglePlayer=>"singleplayer", _=>"unknown" };
 public static PlayMode Parse(string mode)=>mode=="singleplayer" ? PlayMode.SinglePlayer : mode=="online" ? PlayMode.Online : mode=="loading" ? PlayMode.Loading : PlayMode.Unknown;
 public static PlayMode Schedule(ulong lobbyId,bool localHost,int serverClients,int players,bool localPlayer){
  if(lobbyId!=0UL||!localHost||serverClients>1||players>1) return PlayMode.Online;
  // With no lobby and a local host, exactly one client and one local player gives SinglePlayer,
  // while zero clients, for example, gives Unknown.
  return serverClients==1&&players==1&&localPlayer ? PlayMode.SinglePlayer : PlayMode.Unknown;
 }
 public static PlayMode Unreal(bool schemaKnown,bool netDriver,bool netConnection)=>!schemaKnown ? PlayMode.Unknown : netDriver||netConnection ? PlayMode.Online : PlayMode.SinglePlayer;
}
