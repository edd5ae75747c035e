using System.Collections.Generic;
using System.Reflection;
using Harmony;

namespace GarvaRel.RiseOfIndustry {
/// <summary>
/// The patch state Hooks.Install leaves: each allowed method carries exactly its one transpiler
/// under Id, and nothing else.
/// </summary>
internal static class NativeContract {
internal const string Id = "lanrenix.riseofindustry.singleplayer";
internal static readonly Dictionary<MethodBase, MethodInfo> Allowed = new Dictionary<MethodBase, MethodInfo>();
private static readonly HarmonyInstance reader = HarmonyInstance.Create(Id);

internal static void Allow(MethodBase target, MethodInfo transpiler) { lock (Allowed) Allowed.Add(target, transpiler); }

/// <summary>
/// False while nothing is allowed, so it never holds before Install.
/// </summary>
internal static bool Intact() {
    lock (Allowed) {
        if (Allowed.Count == 0) return false;
        foreach (KeyValuePair<MethodBase, MethodInfo> pair in Allowed) {
            Patches info = reader.GetPatchInfo(pair.Key);
            if (info == null || info.Prefixes.Count != 0 || info.Postfixes.Count != 0 || info.Transpilers.Count != 1) return false;
            if (info.Transpilers[0].owner != Id || info.Transpilers[0].patch != pair.Value) return false;
        }
        return true;
    }
}
}
}
