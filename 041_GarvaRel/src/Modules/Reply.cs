using System.Collections.Generic;

namespace GarvaRel.Modules;

public sealed class Reply {
    public double Result;
    public bool Ok = true;
    public string Error = "", ErrorCode = "", Game = "", Mode = "unknown", Version = "";
    /// <summary>
    /// Defaults mirror OfflinePolicy.Protocol and OfflinePolicy.Version; change them together.
    /// </summary>
    public int Protocol = 2, OfflinePolicyVersion = 1;
    public string[] Capabilities = System.Array.Empty<string>();
    public string[] Active = System.Array.Empty<string>();
    public Dictionary<string, double> Values = new();
}
