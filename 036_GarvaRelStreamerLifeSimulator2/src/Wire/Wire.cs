/*
 * Holds the bridge's messages. Request is what a client sends; after admission it also carries
 * AcceptedGeneration and AcceptedTicket, which JsonIgnore keeps off the wire. Reply reports the
 * outcome and defaults to success, mode "unknown", and the offline policy's protocol and version.
 * AdmissionTicket ties an admitted request to its bridge, connection, deadline and epochs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarvaRel.StreamerLifeSimulator2.Wire {
	public sealed class Request { public string Type="", Id="", Game="", Operation=""; public int Protocol; public bool Enabled; public double Amount; [JsonIgnore] public int AcceptedGeneration { get; internal set; } [JsonIgnore] public AdmissionTicket AcceptedTicket { get; internal set; } }
	/// <summary>
	/// Every field is readonly except Consumed. Because the constructor is internal, only this
	/// assembly can issue a ticket.
	/// </summary>
	public sealed class AdmissionTicket { internal readonly EngineBridge Owner; internal readonly object Connection; internal readonly long Deadline; internal bool Consumed; internal readonly bool Mutation; internal readonly long ActionEpoch; public readonly int Generation; public readonly long ConnectionBirth,BirthEpoch,AdmissionEpoch,WorkSerial;
		internal AdmissionTicket(EngineBridge owner,object connection,int generation,long birth,long birthEpoch,long epoch,long serial,long deadline,bool mutation,long actionEpoch) { Owner=owner; Connection=connection; Generation=generation; ConnectionBirth=birth; BirthEpoch=birthEpoch; AdmissionEpoch=epoch; WorkSerial=serial; Deadline=deadline; Mutation=mutation; ActionEpoch=actionEpoch; } }
	/// <summary>
	/// The arrays start empty and Values starts as an empty dictionary. A reply that fills none of
	/// them still serializes them as empty, not null.
	/// </summary>
	public sealed class Reply { public bool Ok=true,SaveWaiting; public string Error="",ErrorCode="",Game="",Mode="unknown",Version=""; public int Protocol=Access.OfflinePolicy.Protocol,OfflinePolicyVersion=Access.OfflinePolicy.Version; public string[] Capabilities=new string[0],Active=new string[0],Selected=new string[0]; public Dictionary<string,double> Values=new Dictionary<string,double>(); public double Result; }
	/// <summary>
	/// The message tells the user that the game is being saved and that the action was discarded.
	/// </summary>
	sealed class SaveBusyException : InvalidOperationException { internal SaveBusyException() : base("Spielstand wird gespeichert; diese Aktion wurde verworfen.") { } }
}
