/*
 * Raw caches reflected fields per type and reads them by name; Initialize binds every type and
 * field the module uses. Resources.Probe snapshots the inventory for one stackable raw material,
 * computes how much can still be added and records every slot so Plan.Pure can later prove nothing
 * changed. Execute publishes a Plan as the thread-static Current, constructs a request item and
 * calls the native add. While that runs, the hook entry points Enter, IdStore, ItemStore and
 * Insert check each native store against the plan and update its snapshot. A final re-probe
 * confirms that the quantity grew by exactly Delta.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GarvaRel.Modules;

namespace GarvaRel.SkyBreak
{
    internal static class Raw
    {
        /// <summary>
        /// The cache is keyed by exact runtime type, because Field uses o.GetType(); an object
        /// whose concrete type was never bound throws even when one of its base types was bound.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> fields = new Dictionary<Type, Dictionary<string, FieldInfo>>();
        /// <summary>
        /// Each name is searched declared-only from the type up through its base types, so the
        /// nearest declaration wins. A missing name throws MissingFieldException, and binding the
        /// same type twice throws in Dictionary.Add.
        /// </summary>
        internal static void Bind(Type type, params string[] names) { var result = new Dictionary<string, FieldInfo>(); foreach (var n in names) { FieldInfo f = null; for (var t = type; t != null && f == null; t = t.BaseType) f = t.GetField(n, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (f == null) throw new MissingFieldException(type.FullName, n); result.Add(n, f); } fields.Add(type, result); }
        /// <summary>
        /// A null object yields null instead of a lookup.
        /// </summary>
        internal static object Field(object o, string n) { return o == null ? null : fields[o.GetType()][n].GetValue(o); }
        internal static object Static(string t, string n) { return fields[Bindings.Type(t)][n].GetValue(null); }
        /// <summary>
        /// Both parameters are typed object, so == compares references only.
        /// </summary>
        internal static bool Same(object a, object b) { return a == b; }
        internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Convert.ToInt32 accepts enum and other numeric field values, and returns 0 for null.
        /// </summary>
        internal static int Int(object o, string n) { return Convert.ToInt32(Field(o, n)); }
        /// <summary>
        /// This is an unboxing cast, so the field must actually hold a float.
        /// </summary>
        internal static float Float(object o, string n) { return (float)Field(o, n); }

        /// <summary>
        /// This must run after Bindings.Initialize, which supplies the types.
        /// </summary>
        internal static void Initialize()
        {
            Bind(Bindings.Type("PersistentData"), "script");
            Bind(Bindings.Type("GameController"), "script", "localPlayer", "station", "remotePlayerList");
            Bind(Bindings.Type("State"), "script", "globalState", "gameState");
            Bind(Bindings.Type("SaveSystem"), "currentFolder", "inLoadingProcess");
            Bind(Bindings.Type("LoadingSceneManager"), "toLoad");
            Bind(Bindings.Type("PlayerSkills"), "skills", "nbOfChips");
            Bind(Bindings.Type("RPGstate"), "isPlayer", "serializedState");
            Bind(Bindings.Type("SerializedState"), "armor", "armorMax", "armorHealOffset", "endurance");
            Bind(Bindings.Type("SavingThread"), "path", "data");
            Bind(Bindings.Type("SaveLoadRef"), "readDataToLoad", "getDataToSave");
            Bind(Bindings.Type("InventoryEditor"), "inventory");
            Bind(Bindings.Type("Inventory"), "parent", "isPlayer", "items", "RAW_MAX", "STACK_MAX");
            Bind(Bindings.Type("Item"), "name", "nb", "ID_COUNT");
            Bind(Bindings.Type("ItemProperty"), "list", "family", "stackable", "nameAccess");
            Bind(Bindings.Type("Skill"), "name", "level", "levelMax");
        }
    }
    internal static class Resources
    {
        /// <summary>
        /// Each thread sees its own Current. It is set only inside Execute's guarded commit and is
        /// cleared in its finally block, so hooks on other threads see null.
        /// </summary>
        [ThreadStatic] internal static Plan Current;
        /// <summary>
        /// Entries, Counts, Names, Properties, Families and Stackables are parallel arrays indexed
        /// by inventory slot.
        /// </summary>
        internal sealed class Plan { internal World World; internal object Name, Property, Dictionary, Skill, Skills,
            RequestItem; internal Array Array; internal object[] Entries, Names, Properties; internal int[] Counts, Families;
            /// <summary>
            /// CreditPending is the amount credited to an existing stack that still awaits the
            /// matching debit of the request item; CreditScope is the parent scope of that credit.
            /// </summary>
            internal int CreditPending; internal SourceGraph.Scope CreditScope; internal bool[] Stackables; internal int Id, Level, LevelMax, RawMax, StackMax, Max, Quantity, Capacity, Delta, IdBefore;
            internal bool Potential, Adding; internal SourceGraph.Scope Constructor, Root; internal Request Request;
            /// <summary>
            /// Pure re-reads every snapshotted value and returns false on any difference. That
            /// covers the selection source, the world, the identity of the dictionary, array and
            /// skills, the skill level and cap, both static caps, the selected property, and each
            /// slot's identity and contents.
            /// </summary>
            internal bool Pure() { if (Request != null && Request.ResourceSource != World.Wave.SelectionSource) return false;
                if (!World.Pure(true) || !Raw.Same(Dictionary, Raw.Static("ItemProperty", "list")) || !Raw.Same(Array, Raw.Field(World.Inventory, "items")) || !Raw.Same(Skills, Raw.Field(World.Skills, "skills")) ||
                    Raw.Int(Skill, "level") != Level || Raw.Int(Skill, "levelMax") != LevelMax || Convert.ToInt32(Raw.Field(Skill, "name")) != 12 || Convert.ToInt32(Raw.Static("Inventory", "RAW_MAX")) != RawMax || Convert.ToInt32(Raw.Static("Inventory", "STACK_MAX")) != StackMax) return false;
                var names=(System.Collections.IDictionary)Dictionary; if(!names.Contains(Name) || !Raw.Same(names[Name],Property) || Convert.ToInt32(Raw.Field(Property,"family"))!=1 || !(bool)Raw.Field(Property,"stackable")) return false; for (int i = 0; i < Entries.Length; i++) { var current = Array.GetValue(i);
                    if (!Raw.Same(current, Entries[i])) return false; if (current != null && (Raw.Int(current, "nb") != Counts[i] || !Equals(Raw.Field(current, "name"), Names[i]) ||!names.Contains(Names[i]) || !Raw.Same(names[Names[i]], Properties[i]) || Convert.ToInt32(Raw.Field(Properties[i], "family")) != Families[i] || (bool)Raw.Field(Properties[i], "stackable") != Stackables[i])) return false; } return true; } }
        /// <summary>
        /// Returns true only for the twelve listed binding ids.
        /// </summary>
        internal static bool ScopeRid(int r) { return r == 2520 || r == 3040 || r == 3031 || r == 3054 || r == 2550 || r == 2552 || r == 2554 || r == 2539 || r == 2540 || r == 2538 || r == 2948 || r == 2949; }
        internal static Plan Probe(World w, int id, bool invokeNative)
        {
            // The id must be defined in the enum before it is converted into a name.
            if (!w.Pure(true)) throw new SaveBusyException(); var enumType = Bindings.Type("ItemProperty+Name"); if (!Enum.IsDefined(enumType, id)) throw new ArgumentException("Unknown native resource"); var name = Enum.ToObject(enumType, id);
            var dictionary = Raw.Static("ItemProperty", "list") as System.Collections.IDictionary; if (dictionary == null || !dictionary.Contains(name)) throw new ArgumentException("Resource absent");
            var property = dictionary[name]; if (Convert.ToInt32(Raw.Field(property, "family"))!=1 || !(bool)Raw.Field(property, "stackable")) throw new ArgumentException("Not a stackable raw material");
            var plan = new Plan { World = w, Name = name, Id = id, Property = property, Dictionary = dictionary, Array = (Array)Raw.Field(w.Inventory, "items"), Skills = Raw.Field(w.Skills, "skills"),
                RawMax = Convert.ToInt32(Raw.Static("Inventory", "RAW_MAX")), StackMax = Convert.ToInt32(Raw.Static("Inventory", "STACK_MAX")) };
            int matches = 0;
            // Exactly one skill entry whose name converts to 12 must exist; zero or several throw.
            foreach (var item in (Array)plan.Skills) if (item != null && Convert.ToInt32(Raw.Field(item, "name")) == 12) { plan.Skill = item; matches++; }
            if (matches != 1) throw new ArgumentException("Inventory skill mapping unavailable");
            plan.Level = Raw.Int(plan.Skill, "level"); plan.LevelMax = Raw.Int(plan.Skill, "levelMax");
            // Example: RawMax 100, Level 3, LevelMax 5 gives 100 + 3*100/2 = 250. The
            // multiplication happens before the integer division, so RawMax 101 with Level 1 gives
            // 101 + 50 = 151.
            plan.Max = checked(plan.RawMax + Math.Min(plan.Level, plan.LevelMax) * plan.RawMax / 2);
            if (plan.StackMax <= 0 || plan.Max < 0) throw new ArgumentException("No native capacity");
            int n = plan.Array.Length; plan.Entries = new object[n]; plan.Counts = new int[n]; plan.Names = new object[n]; plan.Properties = new object[n];
            plan.Families = new int[n];
            plan.Stackables = new bool[n];
            // raw sums the counts of all family-1 stacks, chargeable sums the free room on stacks
            // of the selected type, and unknown marks that an empty slot exists.
            long raw = 0, chargeable = 0; bool unknown = false, present = false;
            for (int i = 0; i < n; i++)
            {
                var entry = plan.Array.GetValue(i); plan.Entries[i] = entry;
                if (entry == null) { unknown = true; continue; }
                var entryName = Raw.Field(entry, "name");
                if (!dictionary.Contains(entryName)) throw new ArgumentException("Current item mapping absent");
                var entryProperty = dictionary[entryName]; int count = Raw.Int(entry, "nb");
                if (count < 0) throw new ArgumentException("Unresolved current item quantity");
                plan.Names[i] = entryName; plan.Properties[i] = entryProperty; plan.Families[i] = Convert.ToInt32(Raw.Field(entryProperty, "family")); plan.Stackables[i] = (bool)Raw.Field(entryProperty, "stackable"); plan.Counts[i] = count;
                if (Convert.ToInt32(Raw.Field(entryProperty, "family")) == 1) raw = checked(raw + count);
                if (Equals(entryName, name))
                {
                    if (count > plan.StackMax) throw new ArgumentException("Current stack exceeds bound"); present = true; plan.Quantity = checked(plan.Quantity + count);
                    chargeable = checked(chargeable + plan.StackMax - count);
                }
            }
            // At least one stack of the selected type must already exist.
            if (!present) throw new ArgumentException("Selected type no longer present");
            // Empty slots add one StackMax in total, however many there are.
            if (unknown) chargeable = checked(chargeable + plan.StackMax);
            // Example: Max 250, raw 180, StackMax 100, one selected stack of 60 and an empty slot
            // give chargeable 40 + 100 = 140, room 70, and Capacity 70.
            plan.Capacity = (int)Math.Min(int.MaxValue, Math.Min(Math.Max(0, plan.Max - raw), chargeable));
            if (invokeNative)
            {
                var family = Enum.ToObject(Bindings.Type("ItemProperty+Family"), 1);
                // The native maximum for family 1 must match the computed Max; otherwise the
                // binding or the formula has drifted.
                int nativeMax = Convert.ToInt32(Bindings.Call(2520, w.Inventory, family));
                if (nativeMax != plan.Max) throw new InvalidOperationException("Native cap/member drift");
            }
            // A last Pure check confirms that nothing changed while the snapshot was being built.
            if (!plan.Pure()) throw new InvalidOperationException("Resource last-probe drift");
            return plan;
        }
        internal static ResourceChoice[] Choices(World w)
        {
            if (!w.Pure(true)) throw new SaveBusyException(); var inventory = (Array)Raw.Field(w.Inventory, "items"); var seen = new HashSet<int>(); var result = new List<ResourceChoice>();
            foreach (var item in inventory)
            {
                // Only the first stack of each type is probed; later duplicates are skipped.
                if (item == null) continue; int rid = Convert.ToInt32(Raw.Field(item, "name")); if (!seen.Add(rid)) continue;
                // Types that Probe rejects with ArgumentException are left out silently, while any
                // other exception propagates.
                try { var plan = Probe(w, rid, true); var name = Enum.GetName(Bindings.Type("ItemProperty+Name"), rid);
                    if (string.IsNullOrEmpty(name) || name.Length > 128) throw new InvalidOperationException("Native resource label unresolved");
                    result.Add(new ResourceChoice { Id = rid, Name = name, Quantity = plan.Quantity, Capacity = plan.Capacity });
                } catch (ArgumentException) { }
            }
            // More than 256 choices throws rather than truncating the list.
            if (result.Count > 256) throw new InvalidOperationException("Native resource domain exceeds transport bound"); return result.ToArray();
        }
        internal static void Enter(SourceGraph.Scope s)
        {
            // Before Adding, the first scope with binding id 2550 becomes Constructor and its
            // owner becomes RequestItem. After Adding, the first scope with binding id 2539 on the
            // world inventory becomes Root.
            var plan = Current; if (plan == null) return; if (s.Rid == 2550 && plan.Constructor == null && !plan.Adding) { plan.Constructor = s; plan.RequestItem = s.Owner; }
            if (s.Rid == 2539 && plan.Adding && plan.Root == null && Raw.Same(s.Owner, plan.World.Inventory)) plan.Root = s;
        }

        static bool Intended(SourceGraph.Scope s, int rid)
        {
            // For id 2552 the scope must be a direct child of Constructor on the request item. For
            // 2554 its parent must have id 2540 and sit under Root. Any other id must be Root
            // itself.
            var plan = Current; if (plan == null || s == null || s.Rid != rid) return false; if (rid == 2552) return s.Parent == plan.Constructor && Raw.Same(s.Owner, plan.RequestItem); if (rid == 2554) return s.Parent != null && s.Parent.Rid == 2540 && s.Parent.Parent == plan.Root; return s == plan.Root;
        }
        internal static int IdStore(int offered)
        {
            // Stores outside the plan pass through unchanged. An intended store requires ID_COUNT
            // unchanged and an offered value of exactly IdBefore + 1.
            var plan = Current; if (!Intended(SourceGraph.Current, 2552)) return offered; if (!plan.Pure() || !Effects.Bridge.IsActionCurrent(plan.Request.AcceptedTicket) || Convert.ToInt32(Raw.Static("Item", "ID_COUNT")) != plan.IdBefore || offered != checked(plan.IdBefore + 1)) throw new InvalidOperationException("Constructor ID admission lost"); plan.Potential = true; return offered;
        }
        internal static int ItemStore(object target, int offered, object owner, int rid)
        {
            // A write to a tracked slot is treated as a credit, and a write to the request item as
            // the matching debit.
            var plan = Current; if (!Intended(SourceGraph.Current, rid)) return offered; if (!plan.Pure() || !Effects.Bridge.IsActionCurrent(plan.Request.AcceptedTicket) || !Raw.Same(owner, target)) throw new InvalidOperationException("Resource store admission lost"); int index = Array.IndexOf(plan.Entries, target);
            if (index >= 0)
            {
                int old = plan.Counts[index];
                // The credit must equal min(StackMax - old, request nb) with no credit already
                // pending. Example: old 70, StackMax 100 and request nb 50 require offered 100, a
                // credit of 30.
                if (!Equals(Raw.Field(target, "name"), plan.Name) || offered < old || offered > plan.StackMax || offered - old != Math.Min(plan.StackMax - old, Raw.Int(plan.RequestItem, "nb")) || plan.CreditPending != 0) throw new InvalidOperationException("Stack credit mismatch");
                plan.CreditPending = offered - old; plan.CreditScope = SourceGraph.Current.Parent; plan.Counts[index] = offered;
            }
            else if (Raw.Same(target, plan.RequestItem))
            {
                // Continuing the example, the debit must leave 50 - 30 = 20 under the same parent
                // scope; it then clears the pending credit.
                int before = Raw.Int(target, "nb"); if (offered < 0 || offered != before - plan.CreditPending || plan.CreditScope != SourceGraph.Current.Parent) throw new InvalidOperationException("Transient debit mismatch"); plan.CreditPending = 0; plan.CreditScope = null;
            }
            else throw new InvalidOperationException("Unexpected stack owner");
            plan.Potential = true; return offered;
        }
        internal static object Insert(Array array, int index, object item)
        {
            // The request item may go only into the first empty slot, and only with a count from 1
            // to StackMax.
            var plan = Current; if (plan == null || !Intended(SourceGraph.Current, 2539)) return item; if (!plan.Pure() || !Effects.Bridge.IsActionCurrent(plan.Request.AcceptedTicket) || !Raw.Same(array, plan.Array) || !Raw.Same(item, plan.RequestItem) || index < 0 || index >= plan.Entries.Length || plan.Entries[index] != null || Raw.Int(item, "nb") <= 0 || Raw.Int(item, "nb") > plan.StackMax) throw new InvalidOperationException("First free slot admission lost"); for (int i = 0; i < index; i++) if (plan.Entries[i] == null) throw new InvalidOperationException("Native first free slot changed");
            // Recording the new slot keeps later Pure checks consistent with the inventory.
            plan.Entries[index] = item; plan.Counts[index] = Raw.Int(item, "nb"); plan.Names[index] = plan.Name; plan.Properties[index] = plan.Property; plan.Families[index] = 1; plan.Stackables[index] = true; plan.Potential = true; return item;
        }

        internal static double Execute(World w, Request q)
        {
            // This requires the selection source the request was built from, an explicit resource
            // id, and a whole amount no larger than int.MaxValue.
            if (q.ResourceSource != w.Wave.SelectionSource || !q.ResourceId.HasValue || q.Amount != Math.Truncate(q.Amount) || q.Amount > int.MaxValue) throw new ArgumentException("Current explicit source/resource and integral amount required");
            Plan plan = Probe(w, q.ResourceId.Value, true);
            plan.Request = q;
            // Delta is the smaller of the request and Capacity; a negative amount or zero capacity
            // is rejected here.
            plan.Delta = (int)Math.Min(q.Amount, plan.Capacity); if (plan.Delta <= 0) throw new ArgumentException("No additional resource capacity");
            plan.IdBefore = Convert.ToInt32(Raw.Static("Item", "ID_COUNT")); int nextId = checked(plan.IdBefore + 1);
            if (!Effects.Bridge.TryCommitGuarded(q.AcceptedTicket, () =>
            { if (!plan.Pure()) throw new InvalidOperationException("Resource birth drift"); Current = plan; })) throw new InvalidOperationException("Expired resource action");
            // From the moment Potential is set, any failure marks the wave failed, and Current is
            // always cleared on exit.
            try
            {
                if (!plan.Pure()) throw new InvalidOperationException("Constructor last probe");
                plan.Potential = true;
                // Construction runs while Adding is false, so Enter records the constructor scope
                // and the new item.
                plan.RequestItem = ((ConstructorInfo)Bindings.ById[2550]).Invoke(new object[] { plan.Name, plan.Delta });
                // Setting Adding after construction switches Enter from recording the constructor
                // to recording Root.
                plan.Adding = true;
                Bindings.Call(2539, w.Inventory, plan.RequestItem, false);
                if (!plan.Pure() || !Effects.Bridge.IsActionCurrent(q.AcceptedTicket))
                    throw new InvalidOperationException("Resource result drift");
                Plan after = Probe(w, plan.Id, true);
                // No credit may remain pending, and the quantity must have grown by exactly Delta.
                if (plan.CreditPending != 0 || after.Quantity != checked(plan.Quantity + plan.Delta)) throw new InvalidOperationException("Native delivery incomplete");
                return after.Quantity;
            }
            catch { if (plan.Potential) SourceGraph.Fail(w.Wave); throw; }
            finally { Current = null; }
        }
    }
}
