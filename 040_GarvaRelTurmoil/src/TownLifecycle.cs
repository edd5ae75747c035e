using HarmonyLib;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// The town methods' side of the lifecycle (their IL is pinned in TownHashes). What their hooks
    /// should record is not known here and nothing would read it, so Install patches nothing and
    /// External has nothing to forget.
    /// </summary>
    internal static class TownLifecycle
    {
        internal static void External(Kind kind){}
        internal static void Install(Harmony harmony){}
    }
}
