/*
 * Speeds up three in-game progress flows (manual screw tightening, program install progress and
 * benchmark video length) by patching native methods with Harmony, but only while a toggle picked
 * through Select holds a lease that Current still accepts. Postfixes wrap the install and
 * benchmark coroutines in Parent enumerators and tag the child iterators those coroutines start,
 * so the transpiled increment and video-limit hooks can find their owning Parent through
 * ChildOwner. Each effect rechecks the lease and a Context snapshot under Plugin.EffectGate, and
 * keeps the native value when any check fails. The screw path scales the delta passed to
 * Screw.Tighten and arms a thread-static recheck that guarded native code runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace GarvaRel.PCBS
{
    internal static class ProgressHooks
    {
        // Leaf toggles are mutually exclusive and the outer thread serializes
        // every native selection and effect.  They may briefly outlive a
        // retired selection by intercepting exactly one already-created
        // iterator from the same parent return.  Such iterators are never
        // returned as a replacement continuation, so they cannot resume or
        // reselect while retired and the retirement gate remains enclosed
        // around every selected callback.
        internal static readonly string[] Ids = { "screw-work-500", "install-progress-500", "benchmark-video-5s" };

        /// <summary>
        /// Keyed by toggle id; entries are added only inside Select's guarded commit and removed on
        /// disable or when Current finds them stale.
        /// </summary>
        private static readonly Dictionary<string, Lease> leases = new Dictionary<string, Lease>();
        /// <summary>
        /// Weak links from iterators started during a Parent's MoveNext back to that Parent; Tag
        /// prunes dead entries and caps the list at 128.
        /// </summary>
        private static readonly List<Child> children = new List<Child>();

        /// <summary>
        /// Both the owner and the admission ticket are revalidated on every Current call, not only
        /// when the lease is stored.
        /// </summary>
        private sealed class Lease { internal CareerOwner Owner; internal Modules.AdmissionTicket Ticket; }

        /// <summary>
        /// Snapshot taken once by Prepare when a coroutine is wrapped; the effect hooks compare the
        /// live game objects against it on every use.
        /// </summary>
        internal sealed class Context
        {
            internal MonoBehaviour App;
            internal VirtualComputer Virtual;
            internal WorkStation Station;
            internal BenchSlot Slot;
            internal Case Case;
            internal ComputerSave Computer;
            internal ComputerSim Sim;
            internal CareerOwner Owner;
            /// <summary>
            /// True only while every captured object is alive and the native links still point at
            /// the same instances: virtual computer to station, computer and sim; station to slot;
            /// slot to case, save and workshop; and the slot is still in the owner's bench slots.
            /// </summary>
            internal bool Current()
            {
                return Owner.Current() && Raw.Alive(App) && Raw.Alive(Virtual) && Raw.Alive(Station) && Raw.Alive(Slot) && Raw.Alive(Case)
                    && Raw.Get(Virtual, "m_workStation") == Station && Raw.Get(Virtual, "m_computer") == Computer && Raw.Get(Virtual, "m_sim") == Sim
                    && Station.m_slot == Slot && Raw.Get(Slot, "caseInSlot") == Case && Raw.Get(Slot, "m_save") == Computer && Raw.Get(Slot, "ctrl") == Owner.Workshop
                    && HasReference(Owner.Saves.benchSlots, Slot);
            }
        }

        /// <summary>
        /// While MoveNext runs, the thread-static executing points at this wrapper, which lets Tag
        /// tie iterators the coroutine starts back to this call. Target may be null, which disables
        /// effects for this run.
        /// </summary>
        internal sealed class Parent : IEnumerator, IDisposable
        {
            private readonly IEnumerator original;
            internal readonly string Id;
            internal readonly object App;
            internal readonly Context Target;
            internal bool Done;
            internal Parent(IEnumerator original, string id, MonoBehaviour app)
            {
                this.original = original; Id = id; App = app; Target = Prepare(app);
            }
            public object Current { get { return original.Current; } }
            public bool MoveNext()
            {
                // Restoring outer in finally keeps nested wrappers on the same thread correct. A
                // Done wrapper publishes null, so iterators created after completion are not
                // tagged.
                Parent outer = executing;
                executing = Done ? null : this;
                try
                {
                    bool more = original.MoveNext();
                    // Done is set on exhaustion, on an exception and on Dispose; the increment and
                    // limit hooks stop applying their effect once it is set.
                    if (!more) Done = true;
                    return more;
                }
                catch { Done = true; throw; }
                finally { executing = outer; }
            }
            public void Dispose()
            {
                Done = true;
                IDisposable d = original as IDisposable;
                if (d != null) d.Dispose();
            }
            public void Reset() { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Valid only during a Parent's MoveNext on this thread; outside it, Tag records nothing.
        /// </summary>
        [ThreadStatic] private static Parent executing;
        private sealed class Child { internal WeakReference Iterator; internal Parent Parent; }
        /// <summary>
        /// Armed by TightenManual only for the length of one scaled Tighten call, then restored to
        /// the previous value.
        /// </summary>
        [ThreadStatic] private static Action screwCheck;
        /// <summary>
        /// Built once by Install before the increment transpiler is applied, so
        /// ApplyInstallIncrement never sees it unset.
        /// </summary>
        private static Action<object, float> installStore;

        /// <summary>
        /// Transpilers take the last slot and postfixes the slot before it, matching each handler's
        /// signature; any patch or anchor check that throws stops installation at that point.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            NativeContract.Patch(harmony, NativeContract.Method(100690042), null, null,
                new HarmonyMethod(typeof(ProgressHooks), "ManualScrew"));
            NativeContract.Patch(harmony, NativeContract.Method(100683359), null, null,
                new HarmonyMethod(typeof(ProgressHooks), "ScrewGuard"));
            NativeContract.Patch(harmony, AccessTools.Method(typeof(AddProgramApp), "Install"), null,
                new HarmonyMethod(typeof(ProgressHooks), "WrapInstall"), null);
            NativeContract.Patch(harmony, AccessTools.Method(typeof(ThreedMarkApp), "DoBenchmarking"), null,
                new HarmonyMethod(typeof(ProgressHooks), "WrapBenchmark"), null);
            NativeContract.Patch(harmony, AccessTools.Method(typeof(AddProgramApp), "ShowProgress"), null,
                new HarmonyMethod(typeof(ProgressHooks), "TagInstall"), null);
            NativeContract.Patch(harmony, AccessTools.Method(typeof(ThreedMarkApp), "PlayVideo"), null,
                new HarmonyMethod(typeof(ProgressHooks), "TagVideo"), null);
            MethodBase install = NativeContract.Method(100692024);
            // Store delegate for the float field named <time>__0 on the install iterator type,
            // which is the field the increment transpiler stops writing directly.
            installStore = FloatStore(install.DeclaringType, "<time>__0");
            NativeContract.Patch(harmony, install, null, null, new HarmonyMethod(typeof(ProgressHooks), "InstallIncrement"));
            NativeContract.Patch(harmony, NativeContract.Method(100692003), null, null,
                new HarmonyMethod(typeof(ProgressHooks), "VideoBoundary"));
        }

        /// <summary>
        /// Unknown ids throw. Disabling removes the lease with no ticket check. Enabling stores the
        /// lease only inside TryCommitGuarded's callback, so a retired or consumed ticket leaves
        /// leases unchanged and throws; enabling again replaces the earlier lease.
        /// </summary>
        internal static void Select(Modules.Request request, CareerOwner owner)
        {
            if (Array.IndexOf(Ids, request.Id) < 0) throw new ArgumentException("Unknown toggle.");
            if (!request.Enabled) { leases.Remove(request.Id); return; }
            Lease lease = new Lease { Owner = owner, Ticket = request.AcceptedTicket };
            if (!Plugin.Bridge.TryCommitGuarded(request.AcceptedTicket, delegate { leases[request.Id] = lease; }))
                throw new InvalidOperationException("Retired or consumed selection.");
        }

        /// <summary>
        /// Returns the lease only on the game thread, while the lifecycle is idle, the owner and
        /// ticket are current and the native contract is intact. Any failure drops the lease, so
        /// later calls return null until Select runs again.
        /// </summary>
        private static Lease Current(string id)
        {
            Lease lease;
            if (!leases.TryGetValue(id, out lease)) return null;
            if (Thread.CurrentThread.ManagedThreadId != Plugin.GameThread || !CareerLifecycle.Idle
                || !lease.Owner.Current() || !Plugin.Bridge.IsAdmissionCurrent(lease.Ticket) || !NativeContract.Intact())
            { leases.Remove(id); return null; }
            return lease;
        }

        internal static string[] Active()
        {
            // The same gate encloses selected behavior, so holding it here
            // makes this model observation non-racy with any accepted request.
            lock (Plugin.EffectGate)
            {
                List<string> active = new List<string>();
                foreach (string id in Ids) if (Current(id) != null) active.Add(id);
                return active.ToArray();
            }
        }
        /// <summary>
        /// Parents that already exist survive, but with no leases or tags their hooks return native
        /// values.
        /// </summary>
        internal static void Clear() { leases.Clear(); children.Clear(); }

        /// <summary>
        /// The bound is about float.MaxValue / 5, so the product stays finite. For example, 0.2
        /// becomes 1.0, while NaN, infinities, 0 and 1e38 come back unchanged.
        /// </summary>
        internal static float Scale(float value)
        {
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value != 0f && Math.Abs(value) <= 6.805647E+37f)
                return value * 5f;
            return value;
        }

        /// <summary>
        /// Rewrites the third Screw.Tighten call in the target into a static call to TightenManual.
        /// The patched method's first two arguments are pushed after the existing screw and delta,
        /// so TightenManual receives them as state and from.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ManualScrew(IEnumerable<CodeInstruction> input)
        {
            int calls = 0;
            foreach (CodeInstruction instruction in input)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                    && method != null && method.DeclaringType == typeof(Screw) && method.Name == "Tighten" && ++calls == 3)
                {
                    CodeInstruction state = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and block starts move to the inserted load, so branches and try
                    // blocks begin before the extra arguments rather than between them and the
                    // call.
                    MoveStarts(instruction, state);
                    yield return state;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ProgressHooks), "TightenManual");
                }
                yield return instruction;
            }
            // Checked only after the whole method has been streamed, so a method with any other
            // number of Tighten calls makes patching throw.
            if (calls != 3) throw new InvalidOperationException("Manual screw callsite changed.");
        }

        /// <summary>
        /// Compares by identity; a null list is treated as not containing the item.
        /// </summary>
        private static bool HasReference<T>(IEnumerable<T> list, T expected) where T : class
        {
            if (list == null) return false;
            foreach (T candidate in list) if (object.ReferenceEquals(candidate, expected)) return true;
            return false;
        }

        /// <summary>
        /// True only if the lease is still the screw toggle's current lease, the state is exactly
        /// InstallingPartState, is the game's current state and is not cancelled, and its
        /// workstation, case, part and slot equal the captured ones. The station's slot must also
        /// be listed, hold that case and belong to the workshop, and the list must be the state's
        /// screw or standoff list and contain the screw.
        /// </summary>
        private static bool ScrewOwn(Lease lease, InstallingPartState state, List<Screw> from, Screw screw, object workstation, object caseInSlot, object part, object slot)
        {
            if (lease == null || Current("screw-work-500") != lease || state == null || state.GetType() != typeof(InstallingPartState)
                || Raw.Get(lease.Owner.Game, "m_currentState") != state || (bool)Raw.Get(state, "m_cancelled") || !Raw.Alive(screw)
                || Raw.Get(state, "m_workStation") != workstation || !Raw.Alive(workstation as UnityEngine.Object)
                || Raw.Get(state, "m_case") != caseInSlot || !Raw.Alive(caseInSlot as UnityEngine.Object)
                || Raw.Get(state, "m_part") != part || Raw.Get(state, "m_slot") != slot) return false;
            WorkStation station = workstation as WorkStation;
            if (station == null || !Raw.Alive(station.m_slot) || !HasReference(lease.Owner.Saves.benchSlots, station.m_slot)
                || Raw.Get(station.m_slot, "caseInSlot") != caseInSlot || Raw.Get(station.m_slot, "ctrl") != lease.Owner.Workshop) return false;
            if (!ReferenceEquals(from, Raw.Get(state, "m_screws")) && !ReferenceEquals(from, Raw.Get(state, "m_standOffs"))) return false;
            return HasReference(from, screw);
        }

        /// <summary>
        /// An owned call passes a scaled delta, for example 0.1 becoming 0.5. A call that is not
        /// owned passes the native delta and arms no recheck.
        /// </summary>
        private static bool TightenManual(Screw screw, float delta, InstallingPartState state, List<Screw> from)
        {
            lock (Plugin.EffectGate)
            {
                Lease lease = Current("screw-work-500");
                // Captured before the call, so the recheck inside Tighten compares against what
                // was seen on entry.
                object workstation = Raw.Get(state, "m_workStation"), caseInSlot = Raw.Get(state, "m_case"),
                    part = Raw.Get(state, "m_part"), slot = Raw.Get(state, "m_slot");
                bool own = ScrewOwn(lease, state, from, screw, workstation, caseInSlot, part, slot);
                float parameter = own ? Scale(delta) : delta;
                Action outer = screwCheck;
                // When Scale leaves the value unchanged (for example, a delta of 0), there is
                // nothing to protect, so no recheck is armed.
                if (own && parameter != delta) screwCheck = delegate
                {
                    if (!ScrewOwn(lease, state, from, screw, workstation, caseInSlot, part, slot))
                        throw new InvalidOperationException("Screw work retired during native callback.");
                };
                try { return screw.Tighten(parameter); }
                finally { screwCheck = outer; }
            }
        }

        private static void CheckScrew()
        {
            if (screwCheck != null) screwCheck();
        }

        /// <summary>
        /// Puts a CheckScrew call before every field store and call in the second patched method;
        /// when no scaled Tighten is active, this only tests for null.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ScrewGuard(IEnumerable<CodeInstruction> input)
        {
            foreach (CodeInstruction instruction in input)
            {
                if (instruction.opcode == OpCodes.Stfld || instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                {
                    CodeInstruction guard = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProgressHooks), "CheckScrew"));
                    // Moving labels makes jumps land on the guard rather than skip it.
                    MoveStarts(instruction, guard);
                    yield return guard;
                }
                yield return instruction;
            }
        }

        private static Context Prepare(MonoBehaviour app)
        {
            // Returns null when the proof owner, virtual computer, station, slot, computer or sim
            // is missing or dead, or when the snapshot or contract check fails.
            CareerOwner owner = CareerLifecycle.Proof;
            if (owner == null || !owner.Current() || !Raw.Alive(app)) return null;
            VirtualComputer virtualComputer = app.GetComponentInParent<VirtualComputer>();
            if (!Raw.Alive(virtualComputer)) return null;
            WorkStation station = Raw.Get(virtualComputer, "m_workStation") as WorkStation;
            if (!Raw.Alive(station) || !Raw.Alive(station.m_slot)) return null;
            Context c = new Context { Owner = owner, App = app, Virtual = virtualComputer, Station = station, Slot = station.m_slot,
                Case = Raw.Get(station.m_slot, "caseInSlot") as Case, Computer = Raw.Get(virtualComputer, "m_computer") as ComputerSave,
                Sim = Raw.Get(virtualComputer, "m_sim") as ComputerSim };
            return c.Computer == null || !Raw.Alive(c.Sim) || !c.Current() || !NativeContract.Intact() ? null : c;
        }

        private static void WrapInstall(AddProgramApp __instance, ref IEnumerator __result)
        {
            // Null results stay unwrapped.
            if (__result != null) __result = new Parent(__result, "install-progress-500", __instance);
        }
        private static void WrapBenchmark(ThreedMarkApp __instance, ref IEnumerator __result)
        {
            if (__result != null) __result = new Parent(__result, "benchmark-video-5s", __instance);
        }
        private static void TagInstall(AddProgramApp __instance, IEnumerator __result) { Tag(__instance, __result, "install-progress-500"); }
        private static void TagVideo(ThreedMarkApp __instance, IEnumerator __result) { Tag(__instance, __result, "benchmark-video-5s"); }
        private static void Tag(object app, IEnumerator iterator, string id)
        {
            lock (Plugin.EffectGate)
            {
                // Iterating from the end keeps the remaining indices valid while dead entries are
                // removed.
                for (int index = children.Count - 1; index >= 0; --index)
                    if (!children[index].Iterator.IsAlive) children.RemoveAt(index);
                // An iterator is recorded only when ShowProgress or PlayVideo runs inside a
                // wrapped coroutine with the same id and app. Once 128 live entries exist, later
                // iterators stay untagged and run natively.
                if (iterator != null && executing != null && executing.Id == id && executing.App == app && children.Count < 128)
                    children.Add(new Child { Iterator = new WeakReference(iterator), Parent = executing });
            }
        }
        private static Parent ChildOwner(object iterator, string id)
        {
            // Returns the first Parent whose live target is this exact iterator; callers hold the
            // gate around it.
            foreach (Child child in children) if (child.Iterator.Target == iterator && child.Parent.Id == id) return child.Parent;
            return null;
        }

        /// <summary>
        /// Replaces the single add and store into &lt;time&gt;__0 with a call to
        /// ApplyInstallIncrement. That call consumes the three stack values the pair would have
        /// used: the iterator and the two addends.
        /// </summary>
        internal static IEnumerable<CodeInstruction> InstallIncrement(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> instructions = new List<CodeInstruction>(input);
            int installs = 0;
            for (int index = 0; index < instructions.Count; ++index)
            {
                FieldInfo stored = index + 1 < instructions.Count ? instructions[index + 1].operand as FieldInfo : null;
                if (instructions[index].opcode == OpCodes.Add && stored != null && instructions[index + 1].opcode == OpCodes.Stfld
                    && stored.Name == "<time>__0")
                {
                    installs++;
                    CodeInstruction store = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProgressHooks), "ApplyInstallIncrement"));
                    MoveStarts(instructions[index], store);
                    // The store instruction is dropped, so its labels and blocks must move to the
                    // replacement call as well.
                    store.labels.AddRange(instructions[index + 1].labels);
                    store.blocks.AddRange(instructions[index + 1].blocks);
                    yield return store;
                    // Skips the store that the call now performs.
                    index++;
                    continue;
                }
                yield return instructions[index];
            }
            if (installs != 1) throw new InvalidOperationException("Install increment anchor changed.");
        }

        internal static void ApplyInstallIncrement(object iterator, float current, float delta)
        {
            lock (Plugin.EffectGate)
            {
                Lease lease = Current("install-progress-500");
                Parent owner = ChildOwner(iterator, "install-progress-500");
                // Scales only a positive delta, and only for a tagged iterator whose Parent is not
                // done and whose context is current under the same owner, with matching $this and
                // <sim>__0 fields and the day not ended. For example, current 2 with delta 0.1
                // stores 2.5.
                float accepted = lease != null && owner != null && !owner.Done && owner.Target != null && owner.Target.Current()
                    && owner.Target.Owner.Same(lease.Owner) && Raw.Get(iterator, "$this") == owner.App && Raw.Get(iterator, "<sim>__0") == owner.Target.Sim
                    && !(bool)Raw.Get(owner.App, "m_dayEnded") && delta > 0f ? Scale(delta) : delta;
                float next = current + accepted;
                // If the scaled sum overflows, the native sum is stored instead.
                if (float.IsNaN(next) || float.IsInfinity(next)) next = current + delta;
                installStore(iterator, next);
            }
        }

        private static Action<object, float> FloatStore(Type type, string name)
        {
            FieldInfo field = Raw.Field(type, name);
            if (field.FieldType != typeof(float)) throw new InvalidOperationException("Unexpected progress field.");
            // The method is owned by the iterator type and skips visibility checks, so it can
            // write the field directly.
            DynamicMethod method = new DynamicMethod("pcbs_install_store", typeof(void), new[] { typeof(object), typeof(float) }, type, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, type); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stfld, field); il.Emit(OpCodes.Ret);
            return (Action<object, float>)method.CreateDelegate(typeof(Action<object, float>));
        }

        /// <summary>
        /// After the one load of maxTime, the iterator is pushed and VideoLimit runs, so its return
        /// value replaces the loaded limit. Exactly one load must exist, or patching throws.
        /// </summary>
        internal static IEnumerable<CodeInstruction> VideoBoundary(IEnumerable<CodeInstruction> input)
        {
            int loads = 0;
            foreach (CodeInstruction instruction in input)
            {
                yield return instruction;
                FieldInfo field = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Ldfld && field != null && field.Name == "maxTime")
                {
                    loads++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProgressHooks), "VideoLimit"));
                }
            }
            if (loads != 1) throw new InvalidOperationException("Video boundary anchor changed.");
        }

        internal static float VideoLimit(float nativeLimit, object iterator)
        {
            lock (Plugin.EffectGate)
            {
                Lease lease = Current("benchmark-video-5s");
                Parent owner = ChildOwner(iterator, "benchmark-video-5s");
                // The native limit is kept unless every ownership check passes, the video is not
                // being skipped and the limit is finite and positive.
                if (lease == null || owner == null || owner.Done || owner.Target == null || !owner.Target.Current() || !owner.Target.Owner.Same(lease.Owner)
                    || Raw.Get(iterator, "$this") != owner.App || (bool)Raw.Get(owner.App, "m_dayEnded") || (bool)Raw.Get(owner.App, "m_skipVideo")
                    || float.IsNaN(nativeLimit) || float.IsInfinity(nativeLimit) || nativeLimit <= 0f) return nativeLimit;
                // For example, a limit of 30 becomes 5, while 3 stays 3.
                return Math.Min(nativeLimit, 5f);
            }
        }

        /// <summary>
        /// Labels always move. Block-begin markers move to the front of the new instruction, in
        /// their original order, while end markers stay so blocks still close after the original
        /// instruction.
        /// </summary>
        private static void MoveStarts(CodeInstruction from, CodeInstruction to)
        {
            to.labels.AddRange(from.labels);
            from.labels.Clear();

            for (int index = from.blocks.Count - 1; index >= 0; --index)
            {
                if (from.blocks[index].blockType == ExceptionBlockType.EndExceptionBlock) continue;
                to.blocks.Insert(0, from.blocks[index]);
                from.blocks.RemoveAt(index);
            }
        }
    }
}
