/*
 * Serializable request and reply shapes for the bridge, with the admission ticket that ties
 * accepted work to a connection, a generation and epochs, and an exception for actions dropped
 * while a save runs. Request's admission fields are ignored by JSON and can be set only from
 * within the assembly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
// Moved here from OilEnterpriseSpecialIncome.cs: copies of the core's Request, AdmissionTicket, Reply and
// SaveBusyException, kept out of the build (the part uses the core's).
namespace GarvaRel.OilEnterprise
{
namespace Wire
{
 public sealed class Request{public string Type="";public string Id="";public string Game="";public int Protocol;public string Operation="";public bool Enabled;public double Amount;
   [JsonIgnore]public int AcceptedGeneration{get;internal set;}[JsonIgnore]public AdmissionTicket AcceptedTicket{get;internal set;}}
 public sealed class AdmissionTicket
 {
   /// <summary>
   /// Consumed is the only field that can change after construction; every other field is fixed by
   /// the constructor.
   /// </summary>
   internal readonly EngineBridge Owner;internal readonly object Connection;internal readonly long Deadline;internal bool Consumed;internal readonly bool Mutation;internal readonly long ActionEpoch;
   public readonly int Generation;public readonly long ConnectionBirth,BirthEpoch,AdmissionEpoch,WorkSerial;
   internal AdmissionTicket(EngineBridge owner,object connection,int generation,long birth,long birthEpoch,long epoch,long serial,long deadline,bool mutation,long actionEpoch)
   {Owner=owner;Connection=connection;Generation=generation;ConnectionBirth=birth;BirthEpoch=birthEpoch;AdmissionEpoch=epoch;WorkSerial=serial;Deadline=deadline;Mutation=mutation;ActionEpoch=actionEpoch;}
 }
 public sealed class Reply{public bool Ok=true;public string Error="",ErrorCode="",Game="",Mode="unknown",Version="";public double Result;public Dictionary<string,double> Values=new Dictionary<string,double>();
   /// <summary>
   /// Capabilities and Active start as empty arrays, so a reply that never sets them serializes
   /// empty lists rather than null.
   /// </summary>
   public int Protocol=2,OfflinePolicyVersion=1;public string[] Capabilities=new string[0],Active=new string[0];}
 internal sealed class SaveBusyException:InvalidOperationException{internal SaveBusyException():base("Spielstand wird gespeichert; diese Aktion wurde verworfen."){}}
}
}
