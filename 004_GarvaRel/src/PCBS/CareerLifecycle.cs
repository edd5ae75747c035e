/*
 * Tracks whether the live career session came from a load watched from start to end, and only then
 * lets UpdateReady mark the bridge ready. ScenePrefix opens a pending LoadToken for the matching
 * scene call, and WrapLoad binds that token to the load coroutine. LoadEnumerator exposes the
 * token during each step, so the nested load method sees it through LoadPrefix, and the inserted
 * Published call records a CareerOwner marker. A coroutine that ends cleanly with no other scope
 * open turns the marker into proof. Saves, state changes, awakes and the other patched methods
 * retire the plugin and mostly also drop proof. Shared fields change under Plugin.EffectGate,
 * while executing and loading are per thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

namespace GarvaRel.PCBS
{
    internal static class CareerLifecycle
    {
        /// <summary>
        /// One load attempt: Serial comes from the shared counter, Marker is the owner seen at
        /// publication, and Complete or Failed record how it ended.
        /// </summary>
        internal sealed class LoadToken
        {
            internal long Serial;
            internal CareerOwner Marker;
            internal bool Complete;
            internal bool Failed;
        }

        /// <summary>
        /// Per-call Harmony state: Previous is the thread-static value to restore, and Closed keeps
        /// a repeated finalizer call from decrementing scopes twice.
        /// </summary>
        internal sealed class Scope
        {
            internal LoadToken Previous;
            internal bool Closed;
        }

        private static long serial;
        /// <summary>
        /// Count of scene, load and save calls open on any thread; Idle needs it at zero.
        /// </summary>
        private static int scopes;
        private static LoadToken pending;
        private static CareerOwner proof;
        /// <summary>
        /// Being ThreadStatic, a token set here is seen only by the thread running the tracked
        /// scene call or coroutine step.
        /// </summary>
        [ThreadStatic] private static LoadToken executing;
        [ThreadStatic] private static LoadToken loading;

        /// <summary>
        /// Bits: 1 open scopes, 2 pending, 4 marker set, 8 complete, 16 failed, 32 proof, 64 and
        /// 128 this thread's executing and loading; a pending token with a marker reads 2|4 = 6.
        /// </summary>
        internal static int DiagnosticFlags
        {
            get
            {
                LoadToken p = pending;
                return (scopes != 0 ? 1 : 0)
                    | (p != null ? 2 : 0)
                    | (p != null && p.Marker != null ? 4 : 0)
                    | (p != null && p.Complete ? 8 : 0)
                    | (p != null && p.Failed ? 16 : 0)
                    | (proof != null ? 32 : 0)
                    | (executing != null ? 64 : 0)
                    | (loading != null ? 128 : 0);
            }
        }
        internal static CareerOwner Proof { get { return proof; } }
        internal static bool Idle { get { return scopes == 0 && pending == null; } }

        internal static void Install(Harmony harmony)
        {
            // Each token is resolved by NativeContract.Method and gets RetirePrefix, so running
            // any of them drops proof and retires the plugin.
            foreach (int token in new[] {
                100689828, 100689829, 100689830, 100689831, 100689832,
                100689833, 100689834, 100686604, 100686607, 100690843,
            })
            {
                NativeContract.Patch(
                    harmony,
                    NativeContract.Method(token),
                    new HarmonyMethod(typeof(CareerLifecycle), "RetirePrefix"),
                    null, null, null);
            }
            NativeContract.Patch(
                harmony,
                NativeContract.Method(100689837),
                new HarmonyMethod(typeof(CareerLifecycle), "ScenePrefix"),
                null, null,
                new HarmonyMethod(typeof(CareerLifecycle), "SceneFinalizer"));
            NativeContract.Patch(
                harmony,
                AccessTools.Method(typeof(LevelLoadPersistency), "LoadGameCoroutine"),
                null,
                new HarmonyMethod(typeof(CareerLifecycle), "WrapLoad"),
                null, null);
            // The prefix and finalizer bracket scopes and loading around the load method, and the
            // LoadMarker transpiler adds the publication hook inside it.
            NativeContract.Patch(
                harmony,
                NativeContract.Method(100689917),
                new HarmonyMethod(typeof(CareerLifecycle), "LoadPrefix"),
                null,
                new HarmonyMethod(typeof(CareerLifecycle), "LoadMarker"),
                new HarmonyMethod(typeof(CareerLifecycle), "LoadFinalizer"));
            NativeContract.Patch(
                harmony,
                NativeContract.Method(100689900),
                new HarmonyMethod(typeof(CareerLifecycle), "SavePrefix"),
                null, null,
                new HarmonyMethod(typeof(CareerLifecycle), "SaveFinalizer"));
            NativeContract.Patch(
                harmony,
                AccessTools.Method(typeof(CareerStatus), "SetState"),
                new HarmonyMethod(typeof(CareerLifecycle), "StatePrefix"),
                null, null, null);
            NativeContract.Patch(
                harmony,
                AccessTools.Method(typeof(WorkshopController), "Awake"),
                new HarmonyMethod(typeof(CareerLifecycle), "RetirePrefix"),
                null, null, null);
            NativeContract.Patch(
                harmony,
                AccessTools.Method(typeof(CareerStatus), "Awake"),
                new HarmonyMethod(typeof(CareerLifecycle), "RetirePrefix"),
                null, null, null);
        }

        private static void RetirePrefix() { Retire(true); }

        /// <summary>
        /// With clearProof false only Plugin.Retire runs; with true, proof is dropped and any
        /// pending token is marked Failed, so a coroutine still holding it can no longer promote
        /// it.
        /// </summary>
        internal static void Retire(bool clearProof)
        {
            lock (Plugin.EffectGate)
            {
                if (clearProof)
                {
                    ReadinessDiagnostic.Failure();
                    proof = null;
                    if (pending != null) pending.Failed = true;
                    pending = null;
                }
                Plugin.Retire();
            }
        }

        private static void StatePrefix()
        {
            // A SetState made during a load on this thread belongs to that load, so proof and the
            // pending token are left as they are.
            Retire(loading == null);
        }

        private static void ScenePrefix(
            LevelLoadPersistency __instance,
            Scene __0,
            out Scope __state)
        {
            __state = null;
            try
            {
                // Only a call for the scene named by the instance's Scene backing field starts
                // tracking; otherwise __state stays null and SceneFinalizer does nothing.
                if (__0.name != (string)Raw.Get(__instance, "<Scene>k__BackingField"))
                    return;
            }
            catch
            {
                // A failed read still drops proof before the exception continues.
                Retire(true);
                throw;
            }
            lock (Plugin.EffectGate)
            {
                ReadinessDiagnostic.Enter(100689837);
                // Fails the previous pending token before the new one replaces it; Retire's own
                // lock re-enters the held monitor.
                Retire(true);
                ReadinessDiagnostic.BeginSource();
                pending = new LoadToken { Serial = ++serial };
                __state = new Scope { Previous = executing };
                executing = pending;
                scopes++;
            }
        }

        private static Exception SceneFinalizer(Exception __exception, Scope __state)
        {
            lock (Plugin.EffectGate)
            {
                if (__state != null && !__state.Closed)
                {
                    __state.Closed = true;
                    scopes--;
                    // On success pending is kept because the coroutine handed out during this call
                    // still has to run.
                    if (__exception != null && pending != null)
                    {
                        pending.Failed = true;
                        pending = null;
                    }
                    executing = __state.Previous;
                }
            }
            return __exception;
        }

        private static void WrapLoad(ref IEnumerator __result)
        {
            // Wraps only a coroutine created inside the tracked scene call for the still-pending
            // token; others are returned unchanged.
            if (__result == null || executing == null || executing != pending) return;
            __result = new LoadEnumerator(__result, executing);
        }

        private static void LoadPrefix(out Scope __state)
        {
            lock (Plugin.EffectGate)
            {
                ReadinessDiagnostic.Enter(100689917);
                // scopes rises before the check below so LoadFinalizer, which gets this non-null
                // Scope, balances it even on the early return.
                __state = new Scope { Previous = loading };
                scopes++;
                // Tracked only when this thread is executing the pending token, as inside
                // LoadEnumerator.MoveNext or the scene call.
                loading = executing != null && executing == pending ? executing : null;
                if (loading == null) { Retire(true); return; }
                // A tracked load replaces the career, so old proof goes while the pending token
                // survives to receive the new marker.
                proof = null;
                Plugin.Retire();
            }
        }

        private static Exception LoadFinalizer(Exception __exception, Scope __state)
        {
            lock (Plugin.EffectGate)
            {
                if (__state != null && !__state.Closed)
                {
                    __state.Closed = true;
                    scopes--;
                    // A throwing load fails the token, so LoadEnumerator will not promote it even
                    // if the coroutine later finishes.
                    if (__exception != null && loading != null) loading.Failed = true;
                    loading = __state.Previous;
                }
            }
            return __exception;
        }

        private static void SavePrefix(out Scope __state)
        {
            lock (Plugin.EffectGate)
            {
                __state = new Scope();
                scopes++;
                // A save fails any pending load; its open scope also keeps Idle false until
                // SaveFinalizer.
                if (pending != null) { pending.Failed = true; pending = null; }
                Plugin.Retire();
            }
        }

        private static Exception SaveFinalizer(Exception __exception, Scope __state)
        {
            lock (Plugin.EffectGate)
            {
                if (__state != null && !__state.Closed)
                {
                    __state.Closed = true;
                    scopes--;
                }
            }
            return __exception;
        }

        /// <summary>
        /// Inserts Published(this) right after each store to SaveLoadSystem.localSaveGame; the
        /// count check runs after the whole stream is yielded and throws unless exactly one store
        /// was found.
        /// </summary>
        internal static IEnumerable<CodeInstruction> LoadMarker(IEnumerable<CodeInstruction> input)
        {
            int anchors = 0;
            foreach (CodeInstruction i in input)
            {
                yield return i;
                if (i.opcode == OpCodes.Stfld && i.operand is FieldInfo field
                    && field.DeclaringType == typeof(SaveLoadSystem)
                    && field.Name == "localSaveGame")
                {
                    anchors++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(CareerLifecycle), "Published"));
                }
            }
            if (anchors != 1)
                throw new InvalidOperationException("PCBS load publication anchor changed.");
        }

        private static void Published(SaveLoadSystem saves)
        {
            ReadinessDiagnostic.Mark(100689917, -1);
            try
            {
                lock (Plugin.EffectGate)
                {
                    if (loading == null || loading != pending
                        || loading.Failed) return;
                    // Captured without scene checks; it is kept only if it belongs to the
                    // SaveLoadSystem that just stored its save.
                    CareerOwner candidate = CareerOwner.Capture(false);
                    if (candidate != null && (object)candidate.Saves == saves)
                        loading.Marker = candidate;
                }
            }
            catch { if (loading != null) loading.Failed = true; }
        }

        internal sealed class LoadEnumerator : IEnumerator, IDisposable
        {
            private readonly IEnumerator native;
            private readonly LoadToken token;
            private bool finished;

            internal LoadEnumerator(IEnumerator native, LoadToken token)
            { this.native = native; this.token = token; }
            public object Current { get { return native.Current; } }
            public bool MoveNext()
            {
                // The earlier value is restored in finally, so each coroutine step sees only its
                // own token.
                LoadToken previous = executing;
                executing = token;
                try
                {
                    bool more = native.MoveNext();
                    if (!more && !finished)
                    {
                        finished = true;
                        lock (Plugin.EffectGate)
                        {
                            // Needs the token still pending and unfailed, a marker, no open scopes
                            // on any thread, and the marker still matching the live singletons;
                            // otherwise proof stays null and the token stays pending until
                            // something retires it.
                            if (pending == token && !token.Failed && token.Marker != null
                                && scopes == 0 && token.Marker.Current())
                            {
                                token.Complete = true;
                                proof = token.Marker;
                                pending = null;
                            }
                        }
                    }
                    return more;
                }
                catch
                {
                    token.Failed = true;
                    Retire(true);
                    throw;
                }
                finally { executing = previous; }
            }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose()
            {
                // Disposal before the coroutine finished counts as an abandoned load.
                if (!finished)
                { token.Failed = true; Retire(true); finished = true; }
                IDisposable d = native as IDisposable;
                if (d != null) d.Dispose();
            }
        }

        internal static void UpdateReady()
        {
            ReadinessDiagnostic.CareerStage = 1;
            if (Plugin.Bridge == null || Plugin.Bridge.AdmissionReady || !Idle
                || proof == null) return;
            ReadinessDiagnostic.CareerStage = 2;
            // The epoch read before the capture is compared again under the lock, so readiness is
            // marked only if no admission change happened in between.
            long seen = Plugin.Bridge.AdmissionEpoch;
            CareerOwner candidate = CareerOwner.Capture(true);
            ReadinessDiagnostic.CareerStage = 3;
            bool catalog = NativeContract.Intact()
                && candidate != null
                && NativeContract.Subscribers(candidate.Career);
            lock (Plugin.EffectGate)
            {
                ReadinessDiagnostic.CareerStage = 4;
                // Same compares object identities, not SceneHandle, so proof captured without
                // scene checks can match this scene-checked candidate.
                if (catalog && Idle && proof.Same(candidate) && candidate.Current()
                    && seen == Plugin.Bridge.AdmissionEpoch)
                    Plugin.Bridge.TryMarkReady(seen);
            }
        }
    }
}
