using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;

namespace GarvaRel.EndlessSpace2
{
    /// <summary>
    /// Guards one native resource store at a time. A caller fills a thread-local Context,
    /// CaptureCap accepts the capped amount, and the IL that Transform injects calls Before and
    /// After around each matching field store, while Finally releases the fence lock on every exit
    /// path.
    /// </summary>
    internal static class PrimitiveStores
    {
        /// <summary>
        /// Per-thread state for one resource change. Expected, Minimum and Maximum come from
        /// CaptureCap, Offered and Stored from Before, and Phase, Modified and ValueStored track
        /// how far the native store has progressed.
        /// </summary>
        internal sealed class Context
        {
            internal Authority Authority;
            internal Authority.Ticket Ticket;
            internal GarvaRel.Modules.EngineBridge Bridge;
            internal GarvaRel.Modules.AdmissionTicket BridgeTicket;
            internal object Physical;
            internal object Property;
            internal object PropertyArray;
            /// <summary>
            /// Checked in Before just before each store; a null delegate or a false result aborts
            /// the store.
            /// </summary>
            internal Func<bool> PrimitiveMembership;
            internal Type ExactType;
            /// <summary>
            /// 0 until Before accepts a store, then the phase number (1, 2 or 3) of the last
            /// accepted store.
            /// </summary>
            internal int Phase;
            /// <summary>
            /// True while this thread holds Monitor on Authority.Fence; Before, After and Finally
            /// clear it before calling Monitor.Exit.
            /// </summary>
            internal bool Locked;
            internal bool Modified;
            internal bool ValueStored;
            /// <summary>
            /// Once set, Before refuses every later store for this context; After and Finally also
            /// set it.
            /// </summary>
            internal bool Failed;
            internal float Expected;
            internal float NewValue;
            internal float Requested;
            internal float Capped;
            internal float Minimum;
            internal float Maximum;
            internal float Offered;
            internal float Stored;
            internal bool CapSeen;
            internal PropertyWitness Witness;
            internal PropertyWitness.Node Stock;
            internal PropertyWitness.Node Min;
            internal PropertyWitness.Node Max;
        }

        /// <summary>
        /// Each thread sees its own context, so hooks running on a thread with no context return
        /// without doing anything.
        /// </summary>
        [ThreadStatic] internal static Context Current;
        /// <summary>
        /// Accepts the capped amount for the pending change only once. It binds the bound
        /// properties, rechecks the live stock and bounds, and computes NewValue.
        /// </summary>
        internal static void CaptureCap(object stock, object minimum, object maximum, float min, float max, float amount)
        {
            Context current = Current;
            if (current == null) return;
            // Denies amounts that are non-finite, not positive or larger than Requested, a stock
            // other than the context's property, a second call, and NaN or inverted bounds.
            if (stock != current.Property || current.CapSeen || !Finite(amount) || amount <= 0f || amount > current.Requested || float.IsNaN(min) || float.IsNaN(max) || min > max)
                throw new ActionDomainDeniedException("Ressource ist aktuell nicht vergrößerbar.");
            // Bind returns null for a null bound, so a missing bound skips its comparison below.
            current.Min = current.Witness.Bind(minimum);
            current.Max = current.Witness.Bind(maximum);
            // The live stock must still equal Expected, and each bound property must still report
            // the min and max passed in; otherwise the state changed after the cap was computed.
            if (current.Stock.Value() != current.Expected || (current.Min != null && current.Min.Value() != min)
                || (current.Max != null && current.Max.Value() != max) || !current.Witness.Current())
                throw new InvalidOperationException("Ressourcenbestand oder Grenze hat sich geändert.");
            // Example: Expected 100 and amount 30 give NewValue 130, which is accepted if max is
            // at least 130.
            current.Capped = amount; current.Minimum = min; current.Maximum = max; current.NewValue = current.Expected + amount;
            // The sum is rechecked because float rounding can make Expected plus a tiny amount
            // equal Expected, and because a finite amount can still push the result past max.
            if (!Finite(current.NewValue) || current.NewValue <= current.Expected || current.NewValue > max)
                throw new ActionDomainDeniedException("Betrag verändert den Ressourcenbestand nicht sicher.");
            current.CapSeen = true;
        }
        /// <summary>
        /// True for any value other than NaN or either infinity.
        /// </summary>
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Runs inside the patched store just before a field write. It takes the fence lock,
        /// revalidates ticket, admission, type, membership and witnessed state, and checks that the
        /// value about to be written is exactly the capped result.
        /// </summary>
        internal static void Before(object property, int phase, float offered, float stored)
        {
            Context current = Current;
            if (current == null || property != current.Property) return;
            try
            {
                // The lock is taken only once per context, so it stays held from phase 1 through
                // phase 2 of a base store.
                if (!current.Locked)
                {
                    Monitor.Enter(current.Authority.Fence);
                    current.Locked = true;
                }
                // Ticket and bridge admission are checked both before and after the other
                // conditions. Offered must equal NewValue exactly, and CapSeen must be true, so
                // CaptureCap has to run first.
                if (current.Failed || !current.Authority.TicketCurrent(current.Ticket, current.Physical)
                    || (current.Bridge != null && !current.Bridge.IsAdmissionCurrent(current.BridgeTicket))
                    || property.GetType() != current.ExactType
                    || current.PrimitiveMembership == null || !current.PrimitiveMembership()
                    || !current.CapSeen || !current.Witness.Current()
                    || current.Stock.Value() != current.Expected
                    || (current.Min != null && current.Min.Value() != current.Minimum)
                    || (current.Max != null && current.Max.Value() != current.Maximum) || !Finite(offered)
                    || offered != current.NewValue || !Finite(stored) || !current.Authority.TicketCurrent(current.Ticket, current.Physical) || (current.Bridge != null && !current.Bridge.IsAdmissionCurrent(current.BridgeTicket)))
                    throw new InvalidOperationException("Spielstand, Ressourcenbesitzer oder Grenze hat sich geändert.");
                // For proportional stock the stored field is a ratio. Example: offered 50 with
                // bounds 0 and 200 gives 0.25. A zero maximum or a zero-width range gives 1.
                float proportional = current.Stock.Proportional
                    ? (current.Stock.Maximum == 0f || current.Stock.Maximum - current.Stock.Minimum == 0f
                        ? 1f : (offered - current.Stock.Minimum) / (current.Stock.Maximum - current.Stock.Minimum))
                    : offered;
                // The raw value on the stack must equal that expected form bit for bit, so the
                // native method cannot write a value other than the capped one.
                if (!Finite(proportional) || stored != proportional) throw new InvalidOperationException("Nativer Storewert weicht vom gekappten Auftrag ab.");
                current.Offered = offered; current.Stored = stored;
                // Phases 1 and 3 open a store and consume the ticket; a consumed ticket or a
                // non-zero Phase means the order was already used.
                if (phase == 1)
                {
                    if (current.Ticket.Consumed || current.Phase != 0) throw new InvalidOperationException("Ressourcenauftrag wurde bereits verwendet.");
                    current.Ticket.Consumed = true;
                    // The bridge commit runs with an empty action, so it only marks the admission
                    // as used, and it fails if the admission has lapsed.
                    if (current.Bridge != null && !current.Bridge.TryCommitGuarded(current.BridgeTicket, delegate { })) throw new InvalidOperationException("Ressourcenauftrag ist nicht mehr aktuell.");
                }
                else if (phase == 2)
                {
                    // Phase 2, the baseValue write, is allowed only right after phase 1 has been
                    // accepted and its After has run.
                    if (current.Phase != 1 || !current.Modified) throw new InvalidOperationException("Unvollständige Ressourcenänderung.");
                }
                else if (phase == 3)
                {
                    if (current.Ticket.Consumed || current.Phase != 0) throw new InvalidOperationException("Ressourcenauftrag wurde bereits verwendet.");
                    current.Ticket.Consumed = true;
                    if (current.Bridge != null && !current.Bridge.TryCommitGuarded(current.BridgeTicket, delegate { })) throw new InvalidOperationException("Ressourcenauftrag ist nicht mehr aktuell.");
                }
                else throw new InvalidOperationException("Unbekannte Ressourcenphase.");
                // Phase is recorded only after every check passes. The catch below marks the
                // context failed, releases the lock and rethrows.
                current.Phase = phase;
            }
            catch { current.Failed = true; if (current.Locked) { current.Locked = false; Monitor.Exit(current.Authority.Fence); } throw; }
        }
        /// <summary>
        /// Runs right after each guarded field write. Phase 1 only records progress and keeps the
        /// lock for phase 2; later phases verify the written field and release the lock.
        /// </summary>
        internal static void After(object property, int phase)
        {
            Context current = Current;
            if (current == null || property != current.Property) return;
            if (phase == 1) { current.Modified = true; return; }
            current.Modified = true; current.ValueStored = true;
            // Reads back currentRatio or baseValue, whichever field the store kind writes, and
            // compares it with the value Before approved.
            float actual = (float)Raw.Get(property, current.Stock.Proportional ? "currentRatio" : "baseValue");
            // A mismatch marks the context failed without throwing, so the caller has to inspect
            // Failed.
            if (actual != current.Stored) current.Failed = true;
            if (current.Locked) { current.Locked = false; Monitor.Exit(current.Authority.Fence); }
        }
        /// <summary>
        /// Cleanup run on every exit path. It releases a still-held fence, marks failure on an
        /// exception, and returns the exception unchanged. As a Harmony finalizer, that return
        /// value leaves the exception in place.
        /// </summary>
        internal static Exception Finally(Exception __exception)
        {
            Context current = Current;
            if (current != null && current.Locked) { current.Locked = false; Monitor.Exit(current.Authority.Fence); }
            if (current != null && __exception != null) current.Failed = true;
            return __exception;
        }
        /// <summary>
        /// Rewrites either set_BaseValue or SetRatioValueFromFloatValue so that each write to a
        /// guarded field is wrapped by calls to Before and After.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> input, MethodBase original, ILGenerator generator)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(input);
            // Counts stores per field first, so the expected body shape is confirmed before any IL
            // is emitted.
            int b = 0, v = 0, ratio = 0;
            foreach (CodeInstruction instruction in list)
            {
                if (instruction.opcode != OpCodes.Stfld) continue;
                FieldInfo field = (FieldInfo)instruction.operand;
                if (field.Name == "baseValueWasModified") b++;
                else if (field.Name == "baseValue") v++;
                else if (field.Name == "currentRatio") ratio++;
            }
            // A base store must write baseValueWasModified once and baseValue once. A proportional
            // store must write only currentRatio, twice. Any other body is rejected.
            bool baseStore = original.Name == "set_BaseValue" && b == 1 && v == 1 && ratio == 0;
            bool proportionalStore = original.Name == "SetRatioValueFromFloatValue" && b == 0 && v == 0 && ratio == 2;
            if (!baseStore && !proportionalStore) throw new InvalidOperationException("Ressourcen-Storekörper weicht ab.");
            MethodInfo before = AccessTools.Method(typeof(PrimitiveStores), "Before");
            MethodInfo after = AccessTools.Method(typeof(PrimitiveStores), "After");
            // A proportional store keeps its value in a local, so it can be passed to Before and
            // then pushed again for the real stfld.
            LocalBuilder stored = proportionalStore ? generator.DeclareLocal(typeof(float)) : null;
            foreach (CodeInstruction instruction in list)
            {
                int phase = 0;
                if (instruction.opcode == OpCodes.Stfld)
                {
                    FieldInfo field = (FieldInfo)instruction.operand;
                    phase = field.Name == "baseValueWasModified" ? 1 : field.Name == "baseValue" ? 2 : field.Name == "currentRatio" ? 3 : 0;
                }
                if (phase != 0)
                {
                    // Base store: the stack already holds the value, and Before receives argument
                    // 1 as both offered and stored. Proportional store: the value is popped into
                    // the local, leaving the instance on the stack.
                    CodeInstruction storeValue = new CodeInstruction(proportionalStore ? OpCodes.Stloc : OpCodes.Ldarg_0, proportionalStore ? stored : null);
                    // Labels move to the first injected instruction, so branches that targeted the
                    // store also run the hook.
                    storeValue.labels.AddRange(instruction.labels); instruction.labels.Clear();
                    // A store inside an exception-block boundary would need its block markers
                    // moved too, so such bodies are refused.
                    if (instruction.blocks.Count != 0) throw new InvalidOperationException("Unerwartete Store-EH-Grenze.");
                    yield return storeValue;
                    if (proportionalStore) yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, phase);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    // Before receives the instance, phase, argument 1 as offered, and the raw
                    // value as stored. This leaves the stack as it was before the hook.
                    yield return new CodeInstruction(proportionalStore ? OpCodes.Ldloc : OpCodes.Ldarg_1, stored);
                    yield return new CodeInstruction(OpCodes.Call, before);
                    // Pushes the saved value back so the original stfld writes exactly what Before
                    // checked.
                    if (proportionalStore) yield return new CodeInstruction(OpCodes.Ldloc, stored);
                }
                yield return instruction;
                // After receives only the instance and the phase, and it reads the written field
                // back itself.
                if (phase != 0)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, phase);
                    yield return new CodeInstruction(OpCodes.Call, after);
                }
            }
        }
    }
    /// <summary>
    /// Snapshots a bounded set of resource properties, including properties that proportional
    /// bounds depend on, so later calls can detect any change to their fields, descriptors or realm
    /// membership.
    /// </summary>
    internal sealed class PropertyWitness
    {
        /// <summary>
        /// Recorded state of one bound property. Low and High are either float bounds or keys
        /// resolved to LowNode and HighNode.
        /// </summary>
        internal sealed class Node
        {
            internal object Property;
            internal object Descriptor, Context, Low, High;
            internal Node LowNode, HighNode;
            internal float InitialBase;
            internal float InitialRatio;
            internal bool Proportional;
            internal object[] ValueFields;
            internal FieldInfo[] Fields;
            internal float Value()
            {
                if (!Proportional) return (float)Raw.Get(Property, "value");
                float a = Bound(Low, LowNode), b = Bound(High, HighNode);
                // Example: bounds 10 and 110 with ratio 0.5 give 10 + 0.5 × 100 = 60.
                return a + (float)Raw.Get(Property, "currentRatio") * (b - a);
            }
            internal float Minimum { get { return Bound(Low, LowNode); } }
            internal float Maximum { get { return Bound(High, HighNode); } }
            /// <summary>
            /// A float bound is used as it is, a key bound uses the value of its node, and anything
            /// else counts as 0.
            /// </summary>
            static float Bound(object v, Node node) { return v is float ? (float)v : node == null ? 0f : node.Value(); }
            internal bool Current()
            {
                for (int i = 0; i < Fields.Length; i++)
                {
                    object current = Fields[i].GetValue(Property), initial = ValueFields[i];
                    // Boxed floats and ints are compared by value, because every read boxes a new
                    // object. Other fields are compared by reference.
                    if (current is float) { if ((float)current != (float)initial) return false; }
                    else if (current is int) { if ((int)current != (int)initial) return false; }
                    else if (current != initial) return false;
                }
                // A proportional node also requires the same descriptor object and the same
                // precomputed bound objects as when it was bound.
                return !Proportional || (Raw.Get(Property, "proportionalDescriptor") == Descriptor
                    && Raw.Auto(Descriptor, "PrecomputedMinimum") == Low && Raw.Auto(Descriptor, "PrecomputedMaximum") == High);
            }
        }

        /// <summary>
        /// Both collections compare keys by reference, so equal-looking property objects stay
        /// distinct.
        /// </summary>
        private readonly Dictionary<object, Node> nodes = new Dictionary<object, Node>(ReferenceComparer.Instance);
        /// <summary>
        /// Holds properties that are still being bound; finding one again means a cycle among
        /// proportional bounds.
        /// </summary>
        private readonly HashSet<object> binding = new HashSet<object>(ReferenceComparer.Instance);
        private readonly Func<object, object> lookup;
        private readonly Array membership;
        private readonly object simulation;
        internal PropertyWitness(Array array, Func<object, object> resolver, object ownSimulation) { membership = array; lookup = resolver; simulation = ownSimulation; }
        /// <summary>
        /// Returns the cached node or builds one. Building checks an allowed type, exact single
        /// membership in the realm array, and a limit of 16 nodes, then records the fields to watch
        /// and binds any bound dependencies.
        /// </summary>
        internal Node Bind(object property)
        {
            if (property == null) return null;
            Node existing;
            if (nodes.TryGetValue(property, out existing)) return existing;
            if (nodes.Count >= 16 || !binding.Add(property)) throw new ArgumentException("Zyklische oder zu große Ressourcendomäne.");
            Type type = property.GetType();
            string[] allowed = { "Amplitude.Unity.Simulation.SimulationProperty_DefaultProperty",
                "Amplitude.Unity.Simulation.Properties.SimulationProperty_PropertyWithMax", "Amplitude.Unity.Simulation.Properties.SimulationProperty_PropertyWithMin",
                "Amplitude.Unity.Simulation.Properties.SimulationProperty_PropertyWithMinAndMax", "Amplitude.Unity.Simulation.SimulationProperty_Proportional" };
            bool known = false;
            // Types are matched exactly, so subclasses of the listed types are rejected.
            foreach (string name in allowed) if (type == NativeHooks.FirstType(name)) known = true;
            if (!known) throw new ArgumentException("Unbekannte Ressourcenimplementierung.");
            int count = 0;
            // The property must appear in the membership array exactly once. Zero or duplicate
            // entries both fail.
            foreach (object other in membership) if (other == property) count++;
            if (count != 1) throw new ArgumentException("Ressourcendomäne gehört nicht eindeutig zum eigenen Reich.");
            // The last allowed type is the proportional one.
            Node n = new Node { Property = property, Proportional = type == NativeHooks.FirstType(allowed[4]) };
            List<FieldInfo> fields = new List<FieldInfo>();
            if (!n.Proportional) { fields.Add(Raw.Field(type, "value")); fields.Add(Raw.Field(type, "baseValue")); n.InitialBase = (float)Raw.Get(property, "baseValue"); }
            else
            {
                fields.Add(Raw.Field(type, "currentRatio")); fields.Add(Raw.Field(type, "context")); fields.Add(Raw.Field(type, "proportionalDescriptor"));
                n.InitialRatio = (float)Raw.Get(property, "currentRatio"); n.Context = Raw.Get(property, "context"); n.Descriptor = Raw.Get(property, "proportionalDescriptor");
                n.Low = Raw.Auto(n.Descriptor, "PrecomputedMinimum"); n.High = Raw.Auto(n.Descriptor, "PrecomputedMaximum");
                // The bounds are bound recursively. The property stays in binding until it
                // finishes, so a bound that leads back to it throws.
                n.LowNode = Dependency(n, n.Low); n.HighNode = Dependency(n, n.High);
            }
            n.Fields = fields.ToArray(); n.ValueFields = new object[n.Fields.Length];
            // Field values are captured after any dependencies are bound; Current compares against
            // these values.
            for (int i = 0; i < n.Fields.Length; i++) n.ValueFields[i] = n.Fields[i].GetValue(property);
            binding.Remove(property); nodes.Add(property, n); return n;
        }
        /// <summary>
        /// Only bounds of the StaticString type are resolved to nodes. The owner's context must be
        /// the own simulation object before the lookup runs.
        /// </summary>
        private Node Dependency(Node owner, object v)
        {
            if (v == null || v is float || v.GetType() != NativeHooks.FirstType("Amplitude.StaticString")) return null;
            if (owner.Context != simulation) throw new ArgumentException("Proportionale Grenze gehört zu einem anderen Simulationsobjekt.");
            return Bind(lookup(v));
        }
        /// <summary>
        /// True only if every bound node is still a unique member of the realm array and its
        /// recorded fields and descriptors are unchanged.
        /// </summary>
        internal bool Current()
        {
            foreach (Node n in nodes.Values)
            {
                int count = 0;
                foreach (object other in membership) if (other == n.Property) count++;
                if (count != 1 || !n.Current()) return false;
            }
            return true;
        }
    }
    internal static class Raw
    {
        /// <summary>
        /// Walks up the base types and searches only each level's declared fields, which finds
        /// private fields declared on base classes. Throws if no level has the field.
        /// </summary>
        internal static FieldInfo Field(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(name);
        }
        /// <summary>
        /// A null object yields null rather than throwing.
        /// </summary>
        internal static object Get(object value, string name) { return value == null ? null : Field(value.GetType(), name).GetValue(value); }
        /// <summary>
        /// Reads the hidden backing field that stores the value of an auto-property with the given
        /// name.
        /// </summary>
        internal static object Auto(object value, string name) { return Get(value, "<" + name + ">k__BackingField"); }
        internal static bool Bool(object value, string name) { return value != null && (bool)Get(value, name); }
        internal static object Parent(object value) { return Get(value, "$this"); }
        /// <summary>
        /// Converts using the invariant culture, so boxed enums and numeric strings convert the
        /// same way in every locale.
        /// </summary>
        internal static int Ordinal(object value) { return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads the 64-bit value of a SteamID-like struct through its __quadPart field. Null gives
        /// 0, and a missing field throws.
        /// </summary>
        internal static ulong Id(object value)
        {
            if (value == null) return 0;
            FieldInfo field = value.GetType().GetField("__quadPart", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException("SteamID.__quadPart");
            return (ulong)field.GetValue(value);
        }
    }
}
