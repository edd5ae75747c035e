using Newtonsoft.Json;

namespace GarvaRel.Modules;

public sealed class Request {
    public string Type = "", Id = "", Game = "", Operation = "";
    public int Protocol;
    public bool Enabled;
    public double Amount;
    public int? ResourceId;
    public string ResourceSource = "";
    /// <summary>RDR2 (015): the client's series and resume claim, and the current-weapon wish.</summary>
    public string ClientSeries, ResumeProof, WeaponMode, WeaponNonce;
    public bool ClaimResume;
    public int WeaponSchema;
    /// <summary>
    /// Set only through internal setters after admission; JsonIgnore keeps incoming JSON from
    /// supplying them.
    /// </summary>
    [JsonIgnore] public int AcceptedGeneration { get; internal set; }
    [JsonIgnore] public AdmissionTicket? AcceptedTicket { get; internal set; }
}

/// <summary>
/// Binds one admission to its owner, connection, generation and epochs. Only Consumed and
/// AuthorizationEpoch can change after construction; AuthorizationEpoch starts at the owner's
/// AuthorityEpoch when the ticket is issued, and a save-aware bridge's hello moves it on.
/// RetireEpoch is the owner's RetireEpoch at issue.
/// </summary>
public sealed class AdmissionTicket {
    internal readonly EngineBridge Owner;
    internal readonly object Connection;
    public readonly long Deadline;
    internal bool Consumed;
    internal long AuthorizationEpoch;
    internal readonly bool Mutation;
    internal readonly long ActionEpoch, RetireEpoch;
    public readonly int Generation;
    public readonly long ConnectionBirth, BirthEpoch, AdmissionEpoch, WorkSerial;
    internal AdmissionTicket(EngineBridge owner, object connection, int generation, long birth,
        long birthEpoch, long epoch, long serial, long deadline, bool mutation, long actionEpoch) {
        Owner = owner; Connection = connection; Generation = generation; ConnectionBirth = birth;
        BirthEpoch = birthEpoch; AdmissionEpoch = epoch; WorkSerial = serial; Deadline = deadline;
        Mutation = mutation; ActionEpoch = actionEpoch; AuthorizationEpoch = owner.AuthorityEpoch;
        RetireEpoch = owner.RetireEpoch;
    }
}
