/*
 * Defines the JSON request and reply shapes, and an admission ticket that ties an accepted request
 * to its connection, generation and epochs.
 */
namespace GarvaRel.Modules; using System.Collections.Generic; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
public sealed class Request { public string Type=""; public string Id=""; public string Game=""; public int Protocol; public string Operation=""; public bool Enabled; public double Amount;
 /// <summary>
 /// JsonIgnore keeps these admission results off the wire, and the internal setter limits
 /// assignment to this assembly.
 /// </summary>
 [JsonIgnore] public int AcceptedGeneration {get;internal set;}
 [JsonIgnore] public AdmissionTicket AcceptedTicket {get;internal set;}
}
/// <summary>
/// AuthorizationEpoch starts from the owner's AuthorityEpoch at the moment the ticket is created.
/// </summary>
public sealed class AdmissionTicket { internal readonly EngineBridge Owner; internal readonly object Connection; internal readonly long Deadline; internal bool Consumed; internal long AuthorizationEpoch; public readonly int Generation; public readonly long ConnectionBirth,BirthEpoch,AdmissionEpoch,WorkSerial; internal AdmissionTicket(EngineBridge owner,object connection,int generation,long birth,long birthEpoch,long epoch,long serial,long deadline){Owner=owner;Connection=connection;Generation=generation;ConnectionBirth=birth;BirthEpoch=birthEpoch;AdmissionEpoch=epoch;WorkSerial=serial;Deadline=deadline;AuthorizationEpoch=owner.AuthorityEpoch;} }
/// <summary>
/// The default Protocol 2 and OfflinePolicyVersion 1 equal the OfflinePolicy constants, and Ok
/// starts true.
/// </summary>
public sealed class Reply { public bool Ok=true; public string Error="",ErrorCode=""; public string Game="",Mode="unknown",Version=""; public int Protocol=2,OfflinePolicyVersion=1; public string[] Capabilities=new string[0]; public string[] Active=new string[0]; public Dictionary<string,double> Values=new Dictionary<string,double>(); public double Result; }
