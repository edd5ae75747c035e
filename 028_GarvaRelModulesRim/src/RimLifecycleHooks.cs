using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace GarvaRel.Modules.Rim
{
    /// <summary>
    /// Where RimLifecycle's prefixes and its finalizer go, and the wrapping of the two long events a
    /// load queues (the preload queued by the outer load, the inner load queued by Root_Play).
    /// </summary>
    public static class RimLifecycleHooks
    {
        public const string Owner = "lanrenix.rimworld.singleplayer.lifecycle";
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static MethodInfo Method(Type type, string name, params Type[] parameters) { return type.GetMethod(name, Any, null, parameters, null); }
        /// <summary>
        /// Each target with the name of the RimLifecycle prefix that records it.
        /// </summary>
        static KeyValuePair<MethodInfo, string>[] Targets()
        {
            return new[]
            {
                new KeyValuePair<MethodInfo, string>(Method(typeof(GameDataSaveLoader), "LoadGame", typeof(string)), "OuterPrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(GameDataSaveLoader), "SaveGame", typeof(string)), "SavePrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(SavedGameLoaderNow), "LoadGameFromSaveFileNow", typeof(string)), "InnerPrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeSaver), "InitSaving", typeof(string), typeof(string)), "SaverInitPrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeLoader), "InitLoading", typeof(string)), "LoaderInitPrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeLoader), "InitLoadingMetaHeaderOnly", typeof(string)), "HeaderInitPrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeSaver), "FinalizeSaving"), "SaverFinalizePrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeLoader), "FinalizeLoading"), "LoaderFinalizePrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeSaver), "ForceStop"), "SaverForcePrefix"),
                new KeyValuePair<MethodInfo, string>(Method(typeof(ScribeLoader), "ForceStop"), "LoaderForcePrefix"),
            };
        }
        /// <summary>
        /// The LongEventHandler.QueueLongEvent overloads whose first argument is the action.
        /// </summary>
        static MethodInfo[] Queues() { return typeof(LongEventHandler).GetMethods(Any | BindingFlags.DeclaredOnly).Where(m => m.Name == "QueueLongEvent" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(Action)).ToArray(); }
        static MethodInfo End { get { return typeof(RimLifecycle).GetMethod("EndPrefix", Any); } }
        static MethodInfo Wrap { get { return typeof(RimLifecycleHooks).GetMethod("WrapPrefix", Any); } }
        /// <summary>
        /// A target or prefix that does not resolve throws before anything is patched.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var targets = Targets(); var queues = Queues();
            if (targets.Any(t => t.Key == null || typeof(RimLifecycle).GetMethod(t.Value, Any) == null) || End == null || queues.Length == 0) throw new MissingMethodException("RimWorld-Ladepfad nicht gefunden.");
            foreach (var t in targets) harmony.Patch(t.Key, prefix: new HarmonyMethod(typeof(RimLifecycle).GetMethod(t.Value, Any)), finalizer: new HarmonyMethod(End));
            foreach (var q in queues) harmony.Patch(q, prefix: new HarmonyMethod(Wrap));
        }
        /// <summary>
        /// Every target carries exactly this owner's prefix and finalizer, every queue overload
        /// exactly this owner's wrap prefix, and nothing else.
        /// </summary>
        public static Func<bool> Intact = delegate
        {
            var targets = Targets(); var queues = Queues();
            if (queues.Length == 0 || targets.Any(t => t.Key == null)) return false;
            foreach (var t in targets) { var info = Harmony.GetPatchInfo(t.Key); if (info == null || info.Postfixes.Count + info.Transpilers.Count + info.ILManipulators.Count != 0 || info.Prefixes.Count != 1 || info.Finalizers.Count != 1 || info.Prefixes[0].owner != Owner || info.Finalizers[0].owner != Owner || info.Prefixes[0].PatchMethod.Name != t.Value || !Equals(info.Finalizers[0].PatchMethod, End)) return false; }
            foreach (var q in queues) { var info = Harmony.GetPatchInfo(q); if (info == null || info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count + info.ILManipulators.Count != 0 || info.Prefixes.Count != 1 || info.Prefixes[0].owner != Owner || !Equals(info.Prefixes[0].PatchMethod, Wrap)) return false; }
            return true;
        };
        /// <summary>
        /// Hands the outer load's preload to WrapPreload and Root_Play's inner load to WrapInner with
        /// the current game, its init data and the save name; every other action passes unchanged.
        /// Bookkeeping errors fault the lifecycle and leave the action as it was.
        /// </summary>
        static void WrapPrefix(ref Action __0)
        {
            var live = RimLifecycle.Live; var action = __0;
            if (live == null || action == null) return;
            try
            {
                string owner = action.Method.DeclaringType?.FullName ?? "";
                if (owner.Contains("GameDataSaveLoader")) __0 = live.WrapPreload(action);
                else if (owner.Contains("Root_Play")) { Game game = Current.Game; __0 = live.WrapInner(action, game, game?.InitData, game?.InitData?.gameToLoad); }
            }
            catch { try { live.Fault(); } catch { } }
        }
    }
}
