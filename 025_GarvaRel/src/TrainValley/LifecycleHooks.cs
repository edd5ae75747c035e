/*
 * Connects game, storage, preference and train methods to Lifecycle and TrainSpeed through
 * Harmony, with each hook handler named by string and resolved on this class by
 * NativeContract.Patch. Prefixes open a scope and hand it through Harmony's __state to a
 * finalizer, which closes it together with any thrown exception. Scene changes, destruction and
 * session-ending calls retire with invalidation. Every Patch call checks NativeContract.Intact, so
 * Install can only succeed after NativeContract.Verify has passed.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.TrainValley
{
    internal static class LifecycleHooks
    {
        /// <summary>
        /// Private static flags of SteamPlayerPrefs, read through reflection by LoadBegin.
        /// </summary>
        private static readonly FieldInfo steamAvailable = typeof(SteamPlayerPrefs).GetField("_steamAvailable", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo initialized = typeof(SteamPlayerPrefs).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static);
        internal static void Install(Harmony harmony)
        {
            // Arguments are prefix, postfix and finalizer in that order, so Start gets StartBegin
            // before it runs and End afterwards, even if it throws.
            NativeContract.Patch(harmony, typeof(Game), "Start", "StartBegin", null, "End");
            NativeContract.Patch(harmony, typeof(Game), "Update", "Tick");
            // Each of these game transitions retires with invalidation before the original runs.
            foreach (string d in new[] { "Awake", "OnDestroy", "Restart", "ToMap", "EndWithVictory",
                "EndWithDefeat", "ContinueFreeplay" })
                NativeContract.Patch(harmony, typeof(Game), d, "Invalidate");
            NativeContract.Patch(harmony, typeof(UIRoot), "FadeOut", "Invalidate");
            NativeContract.Patch(harmony, typeof(UIRoot), "OnDestroy", "Invalidate");
            NativeContract.Patch(harmony, typeof(SceneUtils), "LoadScene", "Invalidate");
            // Storage and preference work runs inside "profile" scopes. Opening one drops Proof,
            // and closing it does not capture a world, so Ready must confirm again afterwards.
            foreach (string d in new[] { "StartSession", "Save", "EndSession" })
                NativeContract.Patch(harmony, typeof(Storage), d, "ProfileBegin", null, "End");
            NativeContract.Patch(harmony, typeof(Storage), "ResetPropgress", "Invalidate");
            NativeContract.Patch(harmony, typeof(SteamPlayerPrefs), "Load", "LoadBegin", null, "End");
            foreach (string d in new[] { "Save", "TryToReinitializeIfNeeded", "SetString", "SetInt", "SetFloat" })
                NativeContract.Patch(harmony, typeof(SteamPlayerPrefs), d, "ProfileBegin", null, "End");
            NativeContract.Patch(harmony, typeof(Train), "Update", "TrainUpdateBegin", null, "TrainUpdateEnd");
            NativeContract.Patch(harmony, typeof(Train), "FullUpdate", "TrainFullBegin", null, "TrainFullEnd");
            NativeContract.Patch(harmony, typeof(Train), "Move", "TrainMoveBegin");
            // A postfix on the property getter, which may rewrite the returned multiplier through
            // ref __result.
            NativeContract.Patch(harmony, typeof(Train), "get_SPEED_MUTIPLIER", null, "TrainGetter");
            foreach (string d in new[] { "Start", "Stop", "PutOnRails", "Receive", "Reverse",
                "DoReverse", "Crash" })
                NativeContract.Patch(harmony, typeof(Train), d, "TrainBoundaryBegin", null, "TrainBoundaryEnd");
        }
        private static void StartBegin(Game __instance, out Lifecycle.Scope __state)
        { __state = Lifecycle.Begin("start", __instance); }
        private static void ProfileBegin(out Lifecycle.Scope __state)
        { __state = Lifecycle.Begin("profile", null); }
        private static void LoadBegin(out Lifecycle.Scope __state)
        {
            // A Load is tracked only when neither flag is set; a null state makes Close return
            // immediately.
            __state = (bool)steamAvailable.GetValue(null) || (bool)initialized.GetValue(null) ? null : Lifecycle.Begin("profile", null);
        }
        /// <summary>
        /// A Harmony finalizer's return value replaces the thrown exception, so returning
        /// __exception unchanged keeps the original failure and never swallows it.
        /// </summary>
        private static Exception End(Lifecycle.Scope __state, Exception __exception)
        { Lifecycle.Close(__state, __exception); return __exception; }
        private static void Invalidate() { Lifecycle.Retire(true); }
        private static void Tick(Game __instance) { Plugin.NativeUpdate(__instance); }
        private static void TrainUpdateBegin(Train __instance, out TrainSpeed.UpdateScope __state)
        { __state = TrainSpeed.UpdateBegin(__instance); }
        private static Exception TrainUpdateEnd(TrainSpeed.UpdateScope __state, Exception __exception)
        { TrainSpeed.UpdateEnd(__state, __exception); return __exception; }
        private static void TrainFullBegin(Train __instance, out TrainSpeed.StepScope __state)
        { __state = TrainSpeed.FullBegin(__instance); }
        private static Exception TrainFullEnd(TrainSpeed.StepScope __state, Exception __exception)
        { TrainSpeed.FullEnd(__state, __exception); return __exception; }
        private static void TrainMoveBegin(Train __instance) { TrainSpeed.MoveBegin(__instance); }
        private static void TrainGetter(Train __instance, ref float __result)
        { TrainSpeed.Getter(__instance, ref __result); }
        /// <summary>
        /// A single handler serves seven train methods. The original method name becomes a label:
        /// Start gives "start", Stop gives "stop", PutOnRails gives "rails", and the others give
        /// "transition".
        /// </summary>
        private static void TrainBoundaryBegin(Train __instance, MethodBase __originalMethod, out TrainSpeed.Boundary __state)
        {
            string name = __originalMethod.Name;
            __state = TrainSpeed.Enter(__instance, name == "Start" ? "start" : name == "Stop" ? "stop" :
                name == "PutOnRails" ? "rails" : "transition");
        }
        private static Exception TrainBoundaryEnd(TrainSpeed.Boundary __state, Exception __exception)
        { TrainSpeed.Leave(__state, __exception); return __exception; }
    }
}
