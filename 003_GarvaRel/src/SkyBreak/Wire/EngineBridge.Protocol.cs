/*
 * Defines the JSON request and reply shapes exchanged with the bridge, an exception for actions
 * rejected while a save runs, and the admission ticket attached to accepted requests. Request
 * strings default to empty and Reply strings, arrays and maps to empty values rather than null.
 * Properties marked JsonIgnore are filled internally after acceptance and are never read from or
 * written to JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GarvaRel.SkyBreak.Wire
{
    public sealed class Request
    {
        public int Protocol;
        public string Type = "", Id = "", Game = "", Operation = "";
        public bool Enabled;
        public double Amount;
        public int? ResourceId;
        public string ResourceSource = "";
        /// <summary>
        /// Internal setters and JsonIgnore mean JSON input never fills these; only the bridge sets
        /// them when it accepts a request.
        /// </summary>
        [JsonIgnore] public int AcceptedGeneration { get; internal set; }
        [JsonIgnore] public AdmissionTicket AcceptedTicket { get; internal set; }
    }
    public sealed class ResourceChoice { public int Id; public string Name; public double Quantity; public double Capacity; }
    public sealed class Reply
    {
        /// <summary>
        /// Ok starts true and Mode "unknown"; collections start empty, so a reply serializes with
        /// every field present.
        /// </summary>
        public string Game = "", Mode = "unknown", Version = "", Error = "", ErrorCode = "", ResourceSource = "";
        public int Protocol = 2;
        public bool Ok = true;
        public double Result;
        public int OfflinePolicyVersion = 1;
        public string[] Capabilities = new string[0], Active = new string[0];
        public Dictionary<string, double> Values = new Dictionary<string, double>();
        public ResourceChoice[] Resources = new ResourceChoice[0];
    }
    /// <summary>
    /// The message is fixed, so every such rejection reports the same text.
    /// </summary>
    internal sealed class SaveBusyException : InvalidOperationException { internal SaveBusyException() : base("Spielstand wird gespeichert; diese Aktion wurde verworfen.") { } }
    /// <summary>
    /// Binds an accepted request to its bridge, connection, generation and the epochs and deadline
    /// captured at admission. Every field is readonly except Consumed, which can be set internally
    /// after creation.
    /// </summary>
    public sealed class AdmissionTicket
    {
        internal readonly EngineBridge Owner;
        internal readonly object Connection;
        public readonly int Generation;
        public readonly long ConnectionBirth, BirthEpoch, AdmissionEpoch, WorkSerial;
        internal readonly long Deadline;
        internal bool Consumed;
        internal readonly bool Mutation;
        internal readonly long ActionEpoch;

        internal AdmissionTicket(EngineBridge owner, object connection, int generation, long birth, long birthEpoch, long epoch, long serial, long deadline, bool mutation, long actionEpoch)
        {
            Owner = owner;
            Connection = connection;
            Generation = generation;
            ConnectionBirth = birth;
            BirthEpoch = birthEpoch;
            AdmissionEpoch = epoch;
            WorkSerial = serial;
            Deadline = deadline;
            Mutation = mutation;
            ActionEpoch = actionEpoch;
        }
    }
}
