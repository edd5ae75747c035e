using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using GarvaRel.Access;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace GarvaRel.Modules.Rim
{
	/// <summary>
	/// The component Entry adds once loading has finished. It checks each feature's fingerprints,
	/// shares one effect gate with the guarded bridge, installs the lifecycle, selection, recruit and
	/// rest patches, and pumps the bridge and the active features every frame. Admission stays
	/// closed until RimLifecycle has seen a clean load.
	/// </summary>
	public sealed class Plugin : MonoBehaviour
	{
		internal const string Id = "lanrenix.rimworld.singleplayer", Version = "0.1.0", GameName = "rimworld";
		const string Joy = "joy-tolerance-reset", Growth = "plant-growth-500", Rest = "rest";
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// The features this module serves; power-net-budget and random-disease-suppress have only
		/// their contracts here, and the food rate no hook, so none of these three is offered.
		/// </summary>
		internal static readonly string[] Features = { ItemMaintenance.WeaponId, ItemMaintenance.ApparelId, RecruitResistance.Id, RestGain.Id, Rest, Joy, Growth };
		internal static readonly object EffectGate = new object();
		internal static EngineBridge Bridge;
		internal static RimLifecycle Lifecycle;
		static int mainThread;
		static readonly List<Harmony> harmonies = new List<Harmony>();
		internal static readonly HashSet<string> ready = new HashSet<string>(), failed = new HashSet<string>(), active = new HashSet<string>();
		internal static readonly RestGainLease restLease = new RestGainLease();
		internal static readonly FoodRateLease rateLease = new FoodRateLease();
		internal static readonly ItemMaintenanceLease weaponLease = new ItemMaintenanceLease(), apparelLease = new ItemMaintenanceLease();
		static bool coreOnly, restPatched;
		static int lastGrowthTick = -1;

		static bool OnThread { get { return Thread.CurrentThread.ManagedThreadId == mainThread; } }
		static MethodInfo RestInterval { get { return typeof(Need_Rest).GetMethod("NeedInterval", Any, null, Type.EmptyTypes, null); } }

		void Awake()
		{
			mainThread = Thread.CurrentThread.ManagedThreadId;
			try
			{
				ItemMaintenance.EffectGate = RecruitResistance.EffectGate = RestGain.EffectGate = EffectGate;
				PlacementSelection.Configure(EffectGate, mainThread);
				foreach (string id in Features) if (Holds(id, false)) ready.Add(id);
				Log.Message("[GarvaRel] feature contracts holding: " + (ready.Count == 0 ? "none" : string.Join(", ", ready)));
				if (ready.Count == 0) { Log.Warning("[GarvaRel] This RimWorld build differs from the one the module was made for: no feature's fingerprints match. Nothing is patched and no bridge is opened."); return; }
				coreOnly = !ModsConfig.RoyaltyActive && !ModsConfig.IdeologyActive && !ModsConfig.BiotechActive && !ModsConfig.AnomalyActive && !ModsConfig.OdysseyActive;
				Lifecycle = new RimLifecycle(EffectGate, Stop);
				Bridge = new EngineBridge(GameName, Execute, Stop, Mode, Diagnostic, true, EffectGate);
				Lifecycle.Attach(Bridge);
				RimLifecycle.Live = Lifecycle;
				RimLifecycleHooks.Install(Own(RimLifecycleHooks.Owner));
				bool selection;
				try { selection = PlacementSelection.Contract() && PlacementSelection.Intact(false); } catch { selection = false; }
				if (selection)
				{
					var h = Own(PlacementSelection.Owner);
					h.Patch(PlacementSelection.SelectMethod, prefix: new HarmonyMethod(typeof(PlacementSelection).GetMethod("SelectPrefix")), finalizer: new HarmonyMethod(typeof(PlacementSelection).GetMethod("SelectFinalizer")));
					h.Patch(PlacementSelection.DeselectMethod, prefix: new HarmonyMethod(typeof(PlacementSelection).GetMethod("DeselectPrefix")), finalizer: new HarmonyMethod(typeof(PlacementSelection).GetMethod("DeselectFinalizer")));
				}
				RecruitResistance.Select = SelectRecruit;
				RecruitResistance.SelectionFailed = () => failed.Add(RecruitResistance.Id);
				if (ready.Contains(RecruitResistance.Id))
					try { Own(RecruitResistance.Owner).Patch(RecruitResistance.Target, transpiler: new HarmonyMethod(RecruitResistance.Transform)); if (!RecruitResistance.Intact(true)) failed.Add(RecruitResistance.Id); }
					catch (Exception e) { failed.Add(RecruitResistance.Id); Diagnostic("recruit patch refused: " + e.Message); }
				RestGain.Select = SelectRest;
				RestGain.SelectionFailed = () => RestGainDispatch.Fail(failed, restLease);
				if (ready.Contains(RestGain.Id))
					try { Own(RestGain.Owner).Patch(RestInterval, transpiler: new HarmonyMethod(typeof(RestGain).GetMethod("Transform"))); restPatched = !RestGain.HasForeignAt(RestInterval, RestInterval, typeof(RestGain).GetMethod("Transform")); if (!restPatched) RestGainDispatch.Fail(failed, restLease); }
					catch (Exception e) { RestGainDispatch.Fail(failed, restLease); Diagnostic("rest patch refused: " + e.Message); }
				Diagnostic("hooks installed; admission waits for a loaded colony");
			}
			catch (Exception e) { Close(); Log.Error("[GarvaRel] RimWorld module disabled: " + e.Message); }
		}
		static Harmony Own(string owner) { var h = new Harmony(owner); harmonies.Add(h); return h; }

		/// <summary>
		/// A feature holds when its fingerprints match and nothing else patches what it rests on;
		/// patched means this module's own patch must already be in place.
		/// </summary>
		internal static bool Holds(string id, bool patched)
		{
			try
			{
				if (id == Joy || id == Growth) return GrowthOwnerBindings.Contract(id) && GrowthOwnerBindings.Intact(id);
				if (!ColonyOwnerBindings.Contract(id) || !ColonyOwnerBindings.Intact(id)) return false;
				if (id == ItemMaintenance.WeaponId) return ItemMaintenance.WeaponContract() && ItemMaintenance.WeaponIntact();
				if (id == ItemMaintenance.ApparelId) return ItemMaintenanceNative.TaintContract() && ItemMaintenanceNative.TaintIntact();
				if (id == RecruitResistance.Id) return RecruitResistance.Contract() && RecruitResistance.Intact(patched);
				if (id == RestGain.Id) return !patched || restPatched && !RestGain.HasForeignAt(RestInterval, RestInterval, typeof(RestGain).GetMethod("Transform"));
				return id == Rest;
			}
			catch { return false; }
		}

		void Update()
		{
			var bridge = Bridge; var lifecycle = Lifecycle;
			if (bridge == null || lifecycle == null || !OnThread) return;
			try { lifecycle.TryReady(Inspect); } catch (Exception e) { lifecycle.Fault(); Diagnostic("readiness check failed: " + e.Message); }
			bridge.Pump();
			if (EffectTickReady()) lock (EffectGate) RestGainDispatch.PumpNeeds(active, Tick);
		}
		static RimLifecycle.WorldSnapshot Inspect()
		{
			Game game = Current.Game;
			return new RimLifecycle.WorldSnapshot { Game = game, Map = game?.CurrentMap, Playable = Current.ProgramState == ProgramState.Playing, LongEventsIdle = ItemMaintenanceNative.QueueIdle() };
		}
		static PlayMode Mode()
		{
			var lifecycle = Lifecycle;
			if (!OnThread || lifecycle == null) return PlayMode.Unknown;
			return lifecycle.RestReady && Current.ProgramState == ProgramState.Playing ? PlayMode.SinglePlayer : PlayMode.Loading;
		}
		static bool CurrentTicket(AdmissionTicket ticket) { var b = Bridge; return b != null && ticket != null && b.IsAdmissionCurrent(ticket); }
		static int Generation() { var b = Bridge; return b == null ? -1 : b.SessionGeneration; }
		internal static string[] Capabilities() { return RestGainDispatch.Capabilities(ready, failed, false, false, restPatched && Lifecycle != null && Lifecycle.RestReady, restLease.Failed, coreOnly); }

		/// <summary>
		/// hello and read report the offered and active features; toggle switches one.
		/// </summary>
		internal static Reply Execute(Request request)
		{
			if (request.Type == "toggle") lock (EffectGate) Toggle(request.Id, request.Enabled, request.AcceptedTicket);
			else if (request.Type != "hello" && request.Type != "read") throw new ArgumentException("Unbekannte RimWorld-Anfrage: " + request.Type);
			return new Reply { Version = Version, Capabilities = Capabilities(), Active = RestGainDispatch.ActiveIds(active, rateLease, restLease, Generation, CurrentTicket) };
		}
		static void Toggle(string id, bool enabled, AdmissionTicket ticket)
		{
			if (enabled && !Capabilities().Contains(id)) throw new InvalidOperationException("Funktion nicht verfügbar: " + id);
			if (id == RestGain.Id) { RestGainDispatch.ToggleGain(active, restLease, enabled, ticket, CurrentTicket, () => Validate(id), (t, commit) => { if (!Bridge.TryCommitGuarded(t, commit)) throw new InvalidOperationException("Anfrage ist nicht mehr aktuell."); }); return; }
			RestGainDispatch.ToggleOther(active, rateLease, restLease, id, enabled, Generation, CurrentTicket, () => Validate(id), x =>
			{
				if (x == Growth && !active.Contains(x)) lastGrowthTick = -1;
				var lease = x == ItemMaintenance.WeaponId ? weaponLease : x == ItemMaintenance.ApparelId ? apparelLease : null;
				if (lease == null) return;
				if (active.Contains(x)) lease.Enable(ticket); else lease.Disable();
			});
		}
		static void Validate(string id)
		{
			if (Lifecycle == null || !Lifecycle.RestReady || failed.Contains(id) || !Holds(id, true)) throw new InvalidOperationException("RimWorld-Zustand für " + id + " nicht bestätigt.");
		}
		/// <summary>
		/// The bridge's stop and the lifecycle's disarm: every feature off.
		/// </summary>
		static void Stop() { lock (EffectGate) { RestGainDispatch.StopAll(active, rateLease, restLease); weaponLease.Disable(); apparelLease.Disable(); lastGrowthTick = -1; } }

		/// <summary>
		/// One frame's effect of an active feature. Recruit resistance and rest gain act in their
		/// patches instead. A full rest level is 1, the top of the range RestGainLease accepts.
		/// </summary>
		static void Tick(string id)
		{
			var map = Current.Game?.CurrentMap;
			if (map == null) return;
			if (id == Joy || id == Growth) { GrowthEntry(id); return; }
			foreach (Pawn pawn in map.mapPawns.FreeColonists.ToArray())
			{
				if (!OwnPawn(pawn)) continue;
				if (id == Rest && pawn.needs?.rest != null && pawn.needs.rest.GetType() == typeof(Need_Rest)) pawn.needs.rest.CurLevel = 1f;
				else if (id == ItemMaintenance.WeaponId) ItemMaintenance.RepairWeapon(weaponLease, CurrentTicket, () => OwnPawn(pawn), pawn.equipment?.Primary);
				else if (id == ItemMaintenance.ApparelId && pawn.apparel != null) foreach (Apparel item in pawn.apparel.WornApparel.ToArray()) ItemMaintenanceNative.CleanApparel(apparelLease, CurrentTicket, () => OwnPawn(pawn), pawn, item);
			}
		}
		static bool OwnPawn(Pawn pawn) { return pawn != null && pawn.IsColonist && pawn.Spawned && pawn.Map != null && pawn.Map == Current.Game?.CurrentMap; }
		static float SelectRest(float current, float nativeDelta, Need_Rest need) { return restLease.Select(current, nativeDelta, () => Lifecycle != null && Lifecycle.RestReady && !failed.Contains(RestGain.Id) && OwnPawn(ColonyOwnerBindings.Raw(need, "pawn") as Pawn), CurrentTicket); }

		/// <summary>
		/// Recruit resistance is zeroed only for an own colonist's recruit toil on a prisoner set to
		/// recruitment, while the feature is on and its contract still holds.
		/// </summary>
		static bool SelectRecruit(InteractionWorker_RecruitAttempt worker, Pawn initiator, Pawn recipient)
		{
			if (!active.Contains(RecruitResistance.Id) || Lifecycle == null || !Lifecycle.RestReady || !OwnPawn(initiator)) return false;
			var driver = initiator.jobs?.curDriver as JobDriver_ChatWithPrisoner; var job = initiator.jobs?.curJob;
			return driver != null && RecruitJobDefinition(job) && RecruitMode(recipient) && ColonyOwnerBindings.RecruitToil(initiator, job, driver, CraftWork.CurrentToil(driver), recipient) && Holds(RecruitResistance.Id, true);
		}
		static JobDef RecruitDefinition() { return JobDefOf.PrisonerAttemptRecruit; }
		static bool RecruitJobDefinition(Job job) { return job != null && job.def != null && job.def == RecruitDefinition(); }
		static bool RecruitMode(Pawn recipient) { return recipient?.guest != null && recipient.guest.IsPrisoner && recipient.guest.ExclusiveInteractionMode != null && recipient.guest.ExclusiveInteractionMode == PrisonerInteractionModeDefOf.AttemptRecruit; }

		/// <summary>
		/// The effect tick runs on the game thread, with a ready lifecycle, an open bridge and no
		/// long event running.
		/// </summary>
		static bool EffectTickReady() { return OnThread && Bridge != null && Bridge.AdmissionReady && Lifecycle != null && Lifecycle.RestReady && ItemMaintenanceNative.QueueIdle(); }
		static GrowthOwnerBindings.Capture NewEffectEnvironment() { Game game = Current.Game; return GrowthOwnerBindings.World(game, game.CurrentMap); }
		static bool GrowthForeign(string id) { return !GrowthOwnerBindings.Contract(id) || !GrowthOwnerBindings.Intact(id); }
		static void GrowthEntry(string id)
		{
			if (!EffectTickReady() || GrowthForeign(id)) return;
			Map map = Current.Game.CurrentMap;
			if (id == Joy) { foreach (Pawn pawn in map.mapPawns.FreeColonists.ToArray()) { var s = NewEffectEnvironment(); if (OwnNewPawn(pawn) && OwnTolerance(s, pawn)) MaintainTolerance(s, pawn.needs.joy); } return; }
			int elapsed = GrowthElapsed(Find.TickManager.TicksGame);
			if (elapsed <= 0) return;
			var env = NewEffectEnvironment();
			var lists = ColonyOwnerBindings.Raw(map.listerThings, "listsByDef") as Dictionary<ThingDef, List<Thing>>;
			foreach (ThingDef def in GrowthOwnerBindings.ThingDefinitions().ToArray())
			{
				if (def?.plant == null || !(def.plant.growDays > 0f)) continue;
				var things = GrowthOwnerBindings.Registered(env, lists, def);
				if (things != null) foreach (Thing thing in things.ToArray()) if (thing is Plant plant && OwnPlant(env, plant)) plant.Growth = SelectGrowth(plant.Growth, plant.GrowthRate * elapsed / (60000f * def.plant.growDays));
			}
		}
		/// <summary>
		/// The ticks since growth last acted: none on its first frame after it was switched on or stopped.
		/// </summary>
		internal static int GrowthElapsed(int now) { int elapsed = lastGrowthTick < 0 ? 0 : now - lastGrowthTick; lastGrowthTick = now; return elapsed; }
		/// <summary>
		/// The plant's extra growth on top of the game's own: four times the native delta, so the
		/// plant grows five times as fast, never past fully grown. Anything not finite or not
		/// positive leaves the value as it is.
		/// </summary>
		internal static float SelectGrowth(float current, float nativeDelta)
		{
			if (float.IsNaN(current) || float.IsInfinity(current) || current < 0f || current >= 1f || float.IsNaN(nativeDelta) || float.IsInfinity(nativeDelta) || nativeDelta <= 0f) return current;
			float result = current + nativeDelta * 4f;
			return float.IsNaN(result) || float.IsInfinity(result) || result <= current ? current : Math.Min(1f, result);
		}
		static bool OwnPlant(GrowthOwnerBindings.Capture s, Plant plant) { return plant.GetType() == typeof(Plant) && plant.Spawned && plant.Map == Current.Game?.CurrentMap && s.Current(); }
		/// <summary>
		/// A colonist of the current map with a joy need of its exact type.
		/// </summary>
		static bool OwnNewPawn(Pawn pawn) { return OwnPawn(pawn) && pawn.GetType() == typeof(Pawn) && pawn.needs?.joy != null && pawn.needs.joy.GetType() == typeof(Need_Joy); }
		/// <summary>
		/// The pawn's graph is captured; a frozen joy need, or one whose freezing cannot be proven,
		/// is left alone.
		/// </summary>
		static bool OwnTolerance(GrowthOwnerBindings.Capture s, Pawn pawn) { GrowthOwnerBindings.Pawn(s, pawn); return GrowthOwnerBindings.FrozenPrepared(s, pawn, pawn.needs.joy) && !GrowthOwnerBindings.Frozen(pawn.needs.joy); }
		/// <summary>
		/// Sets every joy kind's tolerance back to zero while the capture still holds.
		/// </summary>
		static void MaintainTolerance(GrowthOwnerBindings.Capture s, Need_Joy need)
		{
			var set = ColonyOwnerBindings.Raw(need, "tolerances");
			var values = ColonyOwnerBindings.Raw(set, "tolerances") as DefMap<JoyKindDef, float>;
			if (values == null || !s.Current()) return;
			foreach (JoyKindDef def in GrowthOwnerBindings.JoyDefinitions().ToArray()) if (values[def] > 0f) values[def] = 0f;
		}
		static bool OwnCaravan(Caravan caravan) { return caravan != null && Faction.OfPlayer != null && caravan.Faction == Faction.OfPlayer; }

		static void Diagnostic(string line) { try { Log.Message("[GarvaRel] " + line); } catch { } }
		static void Close()
		{
			var b = Bridge; Bridge = null; RimLifecycle.Live = null; Lifecycle = null;
			try { b?.Dispose(); } catch { }
			foreach (var h in harmonies) try { h.UnpatchAll(h.Id); } catch { }
			harmonies.Clear();
		}
		void OnDestroy() { Close(); }
	}
}
