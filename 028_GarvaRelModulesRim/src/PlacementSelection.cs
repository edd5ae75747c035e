/*
 * Wraps two DesignatorManager methods, resolved by metadata token, with Harmony prefix and
 * finalizer pairs that count nested entries into them. Callers can use this to capture the
 * selected designator at a quiet moment and later check that neither method has been entered
 * since. Begin pushes an Entry onto a per-manager State stack and onto a global open chain, and it
 * bumps a generation. End pops that entry and checks thread and order; any mismatch invalidates
 * the state or sets invalidClose. Configure must bind the game thread and lock object before
 * anything counts, and Intact and Contract verify the patch layout and method hashes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Verse;

namespace GarvaRel.Modules.Rim
{
	public static class PlacementSelection
	{
		public const string Owner = "lanrenix.rimworld.singleplayer.wood-fence-selection";
		const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		static readonly Module Native = typeof(DesignatorManager).Module;
		/// <summary>
		/// The tokens are resolved against the module that declares DesignatorManager, and Contract
		/// checks that the resolved methods really belong to that type.
		/// </summary>
		public static MethodInfo SelectMethod => (MethodInfo)Native.ResolveMethod(100678851);
		public static MethodInfo DeselectMethod => (MethodInfo)Native.ResolveMethod(100678852);
		static MethodInfo Own(string name) => typeof(PlacementSelection).GetMethod(name, Any);
		static int mainThread;
		static object effectGate = new object();
		static State current;
		static Entry open;
		static bool invalidClose;
		/// <summary>
		/// mainThread stays 0 until Configure runs, so before then For returns null and Take and
		/// IsCurrent always refuse.
		/// </summary>
		static bool CorrectThread() => mainThread > 0 && Thread.CurrentThread.ManagedThreadId == mainThread;
		public static void Configure(object gate, int gameThreadId)
		{
			if (gate == null || gameThreadId <= 0) throw new ArgumentException("Ungültige Auswahlbindung.");
			lock (effectGate)
			{
				// Rebinding is refused while any state, open entry or unresolved bad close exists,
				// so Reset has to run with every entry closed first.
				if (current != null || open != null || invalidClose) throw new InvalidOperationException("Auswahlbindung erst nach abgeschlossenem Eintritt zurücksetzen.");
				mainThread = gameThreadId;
				// The lock above still holds the old gate object; later lock statements read the
				// field again and use the new gate.
				effectGate = gate;
			}
		}
		public static void Reset()
		{
			lock (effectGate)
			{
				if (current != null) current.Valid = false;
				current = null;
				// A bad close stays recorded while an entry is still open, so Take and IsCurrent
				// keep refusing until that entry closes and Reset runs again.
				if (open == null) invalidClose = false;
			}
		}
		/// <summary>
		/// Generation rises once per counted entry, Depth counts the open counted entries, and Top
		/// is the innermost one.
		/// </summary>
		internal sealed class State
		{
			internal readonly DesignatorManager Manager;
			internal long Generation;
			internal int Depth;
			internal Entry Top;
			internal bool Valid = true;
			internal State(DesignatorManager manager) { Manager = manager; }
		}
		static State For(DesignatorManager manager)
		{
			// A call on the wrong thread, or with a null manager, invalidates the current state
			// instead of counting.
			if (manager == null || !CorrectThread())
			{
				if (current != null) current.Valid = false;
				return null;
			}
			// Switching to another manager drops the old state as invalid and starts a fresh one
			// at generation 0.
			if (current == null || !ReferenceEquals(current.Manager, manager))
			{
				if (current != null) current.Valid = false;
				current = new State(manager);
			}
			return current;
		}
		public sealed class Capture
		{
			readonly State state;
			readonly long generation;
			readonly Designator selected;
			Capture(State value, Designator target) { state = value; generation = value.Generation; selected = target; }
			internal static Capture Create(State value, Designator target) => new Capture(value, target);
			/// <summary>
			/// For example, if a capture is taken at generation 3, one Select call raises it to 4,
			/// so Matches stays false even after that call returns.
			/// </summary>
			internal bool Matches(State value, DesignatorManager manager, Designator target) => ReferenceEquals(state, value) && ReferenceEquals(value.Manager, manager) && generation == value.Generation && ReferenceEquals(selected, target);
		}
		public static Capture Take(DesignatorManager manager, Designator actualSelected)
		{
			lock (effectGate)
			{
				if (open != null || invalidClose) return null;
				var value = For(manager);
				return value != null && value.Valid && value.Depth == 0 && value.Top == null && actualSelected != null ? Capture.Create(value, actualSelected) : null;
			}
		}
		public static bool IsCurrent(Capture capture, DesignatorManager manager, Designator actualSelected)
		{
			lock (effectGate)
			{
				var value = current;
				// current is read directly rather than through For, so this check never replaces
				// or invalidates the state.
				return open == null && !invalidClose && CorrectThread() && capture != null && value != null && value.Valid && value.Depth == 0 && value.Top == null && actualSelected != null && capture.Matches(value, manager, actualSelected);
			}
		}
		public sealed class Entry
		{
			readonly State state;
			readonly Entry parent;
			readonly Entry globalParent;
			readonly int thread;
			bool closed;
			bool counted;
			Entry(State value, Entry previous, Entry globalPrevious) { state = value; parent = previous; globalParent = globalPrevious; thread = Thread.CurrentThread.ManagedThreadId; }
			/// <summary>
			/// parent links within one manager's stack, while globalParent links through every open
			/// entry regardless of manager.
			/// </summary>
			internal static Entry Start(State value) => new Entry(value, value == null ? null : value.Top, open);
			internal State Value => state;
			internal Entry Parent => parent;
			internal Entry GlobalParent => globalParent;
			internal int ThreadId => thread;
			internal bool Closed { get => closed; set => closed = value; }
			internal bool Counted { get => counted; set => counted = value; }
		}
		static void Begin(DesignatorManager manager, out Entry entry)
		{
			entry = null;
			lock (effectGate)
			{
				var value = For(manager);
				var opened = Entry.Start(value);
				// The entry is published as open even when the state is null or invalid, so End
				// can still pair it and unwind the global chain.
				open = opened;
				entry = opened;
				if (value == null || !value.Valid) return;
				// At saturation the state is invalidated instead of incremented, so the checked
				// additions below never throw.
				if (value.Generation == long.MaxValue || value.Depth == int.MaxValue)
				{
					value.Valid = false;
					return;
				}
				opened.Counted = true;
				value.Generation = checked(value.Generation + 1);
				value.Depth = checked(value.Depth + 1);
				value.Top = opened;
			}
		}
		static Exception End(Entry entry, Exception error)
		{
			lock (effectGate)
			{
				// A null state means the prefix produced no entry, and that is treated as an
				// unmatched close.
				if (entry == null)
				{
					invalidClose = true;
					if (current != null) current.Valid = false;
					return error;
				}
				var value = entry.Value;
				// If a different thread closes the entry, the code returns before touching the
				// shared open chain.
				if (entry.ThreadId != Thread.CurrentThread.ManagedThreadId)
				{
					invalidClose = true;
					if (value != null) value.Valid = false;
					if (current != null) current.Valid = false;
					return error;
				}
				// A close that is out of order or on the wrong thread is flagged, but it still
				// goes on unwinding below.
				if (!CorrectThread() || entry.Closed || !ReferenceEquals(open, entry))
				{
					invalidClose = true;
					if (value != null) value.Valid = false;
				}
				if (entry.Closed) return error;
				entry.Closed = true;
				if (entry.Counted)
				{
					if (value == null || value.Depth <= 0 || !ReferenceEquals(value.Top, entry))
					{
						invalidClose = true;
						if (value != null) value.Valid = false;
					}
					else
					{
						value.Top = entry.Parent;
						value.Depth--;
					}
				}
				// For example, if A opens and then B, and A closes first, open stays B; when B
				// closes, open moves to A, which is closed, so it moves on to A's global parent.
				if (ReferenceEquals(open, entry)) do { open = open.GlobalParent; } while (open != null && open.Closed);
				if (invalidClose && current != null) current.Valid = false;
				// The original exception, or null, is returned unchanged, so Harmony rethrows
				// exactly what the patched method threw.
				return error;
			}
		}
		/// <summary>
		/// Harmony's __instance and __state conventions hand the Entry from each prefix to the
		/// matching finalizer.
		/// </summary>
		public static void SelectPrefix(DesignatorManager __instance, out Entry __state) => Begin(__instance, out __state);
		public static void DeselectPrefix(DesignatorManager __instance, out Entry __state) => Begin(__instance, out __state);
		public static Exception SelectFinalizer(Entry __state, Exception __exception) => End(__state, __exception);
		public static Exception DeselectFinalizer(Entry __state, Exception __exception) => End(__state, __exception);
		public static bool Contract() => SelectMethod.DeclaringType == typeof(DesignatorManager) && DeselectMethod.DeclaringType == typeof(DesignatorManager) && DamageProtection.Match(SelectMethod, "91BA3D4EF81C786EEF4A4B3F3B5DDD3A25FC3B62976D8F490F55B0A478807928") && DamageProtection.Match(DeselectMethod, "B9D961B12F64F783911AF5417206B081E8BCE67CB235C4E553FE2C81CBE9DEE0") && DamageProtection.Match((MethodInfo)Native.ResolveMethod(100678847), "018B6415E081B7B6AE1EE8242E611D33948A84A5DD0AB251958C3D7821776348") && DamageProtection.Match((MethodInfo)Native.ResolveMethod(100678853), "DC0D4D315A2DAF4CC8A0653AB597FF3BE78CA1294EE27DADB8547DE102C6A0F5");
		static bool RootIntact(MethodInfo method, string prefix, string finalizer, bool requireOwn)
		{
			var all = Harmony.GetPatchInfo(method);
			if (all == null) return !requireOwn;
			// With requireOwn set, exactly one prefix and one finalizer are allowed and no other
			// patch kinds; without it, the method must carry no patches at all.
			if (all.Postfixes.Count + all.Transpilers.Count + all.ILManipulators.Count != 0 || all.Prefixes.Count != (requireOwn ? 1 : 0) || all.Finalizers.Count != (requireOwn ? 1 : 0)) return false;
			// Each patch must be registered under Owner and point at this class's method with the
			// given name.
			foreach (var item in all.Prefixes) if (item.owner != Owner || !Equals(item.PatchMethod, Own(prefix))) return false;
			foreach (var item in all.Finalizers) if (item.owner != Owner || !Equals(item.PatchMethod, Own(finalizer))) return false;
			return true;
		}
		static IEnumerable<MethodBase> Bodies(Type type)
		{
			foreach (MethodInfo method in type.GetMethods(Any | BindingFlags.DeclaredOnly)) yield return method;
			foreach (ConstructorInfo constructor in type.GetConstructors(Any | BindingFlags.DeclaredOnly)) yield return constructor;
			// The recursion covers nested types, so the methods of State, Capture and Entry are
			// checked too.
			foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) foreach (MethodBase member in Bodies(nested)) yield return member;
		}
		public static bool Intact(bool requireOwn)
		{
			if (!RootIntact(SelectMethod, "SelectPrefix", "SelectFinalizer", requireOwn) || !RootIntact(DeselectMethod, "DeselectPrefix", "DeselectFinalizer", requireOwn)) return false;
			// Any patch on this class's own bookkeeping methods also fails the check.
			foreach (var body in Bodies(typeof(PlacementSelection)))
			{
				var all = Harmony.GetPatchInfo(body);
				if (all != null && all.Prefixes.Count + all.Postfixes.Count + all.Transpilers.Count + all.Finalizers.Count + all.ILManipulators.Count != 0) return false;
			}
			return true;
		}
	}
}
