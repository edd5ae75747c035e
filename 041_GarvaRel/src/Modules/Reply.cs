/*
 * Holds a response's fields with defaults that still serialize when left unset: Ok is true, Mode
 * is "unknown" (the Wire form of PlayMode.Unknown), arrays are empty and the dictionary is
 * allocated.
 */
using System.Collections.Generic;

namespace GarvaRel.Modules;

public sealed class Reply {
    public double Result;
    public bool Ok = true, SaveWaiting, PreparationWaiting;
    public string Error = "", ErrorCode = "", Game = "", Mode = "unknown", Version = "", ResourceSource = "";
    /// <summary>
    /// These repeat OfflinePolicy.Protocol and OfflinePolicy.Version as literals, so changing those
    /// constants does not update these defaults.
    /// </summary>
    public int Protocol = 2, OfflinePolicyVersion = 1;
    public string[] Capabilities = System.Array.Empty<string>();
    public string[] Active = System.Array.Empty<string>(), Selected = System.Array.Empty<string>();
    public Dictionary<string, double> Values = new();
    public ResourceChoice[] Resources = System.Array.Empty<ResourceChoice>();
    /// <summary>RDR2 (015) only; left out of the JSON when not set.</summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public Lanrenix.Rdr2.Rdr2ResumeReply Rdr2Resume;
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public Lanrenix.Rdr2.Rdr2WeaponStatus Rdr2Weapon;
}
public sealed class ResourceChoice { public int Id; public string Name; public double Quantity; public double Capacity; }
