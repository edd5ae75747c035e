/*
 * Builds a proof that the game is in a running, idle world with no enabled content mods and no
 * pending Twitch activity. It walks from the GameInfo and PlanetInfo singletons through native
 * objects reached by numeric field identifiers via Raw, adding each field it relies on to a
 * Raw.Capture. Current later re-checks the singletons and the save flag, and defers to
 * Capture.Current for everything captured. Actor builds a separate capture for one actor,
 * requiring it to belong to this planet and to be listed in the registries and settlement lists
 * for its kind, and throws when the actor or the world is no longer current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Lanrenix.Universim {
	/// <summary>
	/// Root objects of one world as found by Prepare; the fields are set there and not reassigned
	/// afterwards.
	/// </summary>
	sealed class OwnerProof {
		/// <summary>
		/// Accumulates the fields that Prepare and Offline based their checks on.
		/// </summary>
		internal readonly Raw.Capture Capture=new Raw.Capture();
		internal object Game,Global,PlanetState,PlanetInfo,Planet,Settlement,Registry,Faith,Research;
		/// <summary>
		/// Throws InvalidOperationException with a short reason at the first failed condition; on
		/// success, every field read for a check has been captured.
		/// </summary>
		internal static OwnerProof Prepare() {
			OwnerProof p=new OwnerProof();
			p.Game=Raw.Singleton("Game.Services.GameInfo"); p.PlanetInfo=Raw.Singleton("Game.Planet.PlanetInfo"); if(p.Game==null||p.PlanetInfo==null) throw new InvalidOperationException("No current native world");
			p.Global=Raw.Get(p.Game,67113088); p.PlanetState=Raw.Get(p.Game,67113084); p.Planet=Raw.Get(p.PlanetInfo,67121994);
			p.Capture.Add(p.Game,67113088,67113084,67113121); p.Capture.Add(p.PlanetInfo,67121994);
			// Requires the int read from the game object to equal 2, the save-in-progress backing
			// field to be a bool equal to false, and all three roots to be non-null.
			if(!(Raw.Int(p.Game,67113121)==2&&Raw.Named(p.Game,"<SaveInProgress>k__BackingField") is bool&&!(bool)Raw.Named(p.Game,"<SaveInProgress>k__BackingField")&&p.Planet!=null&&p.Global!=null&&p.PlanetState!=null)) throw new InvalidOperationException("Native world not running/idle");
			p.Settlement=Raw.Get(p.Planet,67125118); p.Registry=Raw.Get(p.PlanetState,67113190); p.Faith=Raw.Get(p.Global,67113151); p.Research=Raw.Get(p.Global,67113150);
			p.Capture.Add(p.Planet,67125118);p.Capture.Add(p.Settlement,67121583);p.Capture.Add(p.PlanetState,67113190,67113195,67113197);p.Capture.Add(p.Global,67113151,67113150,67113144,67113185);
			// The settlement must point back to this planet, the registry, faith and research
			// roots must exist, one flag on the global root must be false and one planet-state
			// field must be null.
			if(Raw.Get(p.Settlement,67121583)!=p.Planet||p.Registry==null||p.Faith==null||p.Research==null||Raw.Bool(p.Global,67113144)||Raw.Get(p.PlanetState,67113195)!=null) throw new InvalidOperationException("Core solo roots not coherent");
			// The list reached from the global root must be empty and a static flag must be a bool
			// equal to true; otherwise the world is refused.
			if(p.Capture.List(Raw.Get(p.Global,67113185)).Length!=0||!(Raw.Static(67112994) is bool&&(bool)Raw.Static(67112994))) throw new InvalidOperationException("Native mods not initialized/vanilla");
			// Static fields are captured with a null owner, resolved from the game's manifest
			// module through Module.ResolveField.
			p.Capture.Add(null,NativeContract.Game.ManifestModule.ResolveField(67112994));p.Capture.Add(null,NativeContract.Game.ManifestModule.ResolveField(67112995));
			// Each entry of the static dictionary is captured and must have its flag false; the
			// dictionary's second output is discarded.
			foreach(object mod in p.Capture.Dictionary(Raw.Static(67112995),out _)) { p.Capture.Add(mod,67112942); if(Raw.Bool(mod,67112942)) throw new InvalidOperationException("Enabled content mod"); }
			// The static scene object is captured, and its int field must be at most 1.
			object scene=Raw.Static(67113006); p.Capture.Add(null,NativeContract.Game.ManifestModule.ResolveField(67113006)); p.Capture.Add(scene,67113007); if(Raw.Int(scene,67113007)>1) throw new InvalidOperationException("Creator scene");
			// Offline runs last and adds the Twitch controller's fields to the same capture.
			p.Offline(); return p;
		}
		/// <summary>
		/// Requires the static offline controller to exist, two counters to be zero, its data
		/// object to be the one the planet state holds, five connection fields to be null, both
		/// queues to be empty and no vote to be active.
		/// </summary>
		void Offline() {
			object offline=Raw.Static(67116172); if(offline==null) throw new InvalidOperationException("Offline controller not yet initialized"); Capture.Add(null,NativeContract.Game.ManifestModule.ResolveField(67116172));Capture.Add(offline,67116020,67116023,67116024,67116034,67116035,67116039,67116040,67116041,67116042,67116046);
			if(!(Raw.Int(offline,67116023)==0&&Raw.Int(offline,67116024)==0&&Raw.Get(offline,67116020)==Raw.Get(PlanetState,67113197))) throw new InvalidOperationException("Twitch peer/data mismatch");
			foreach(int id in new[]{67116034,67116035,67116039,67116040,67116042}) if(Raw.Get(offline,id)!=null) throw new InvalidOperationException("Pending Twitch connection");
			Queue(Raw.Get(offline,67116041)); Queue(Raw.Get(offline,67116046)); object gvc=Raw.Named(Raw.Get(offline,67116020),"GlobalVoteCommandManager"); Capture.Add(gvc,67116192); if(Raw.Bool(gvc,67116192)) throw new InvalidOperationException("Active Twitch vote");
		}
		/// <summary>
		/// Reads the queue's private _head and _tail segments and the head segment's _headAndTail.
		/// Empty means a single segment whose Head and Tail counters are equal: Head 5 with Tail 5
		/// passes, Head 5 with Tail 6 throws. More than one segment is refused without looking
		/// inside.
		/// </summary>
		void Queue(object q) { if(q==null) throw new InvalidOperationException("Pending queue unknown"); object head=Raw.Named(q,"_head"),tail=Raw.Named(q,"_tail"); Capture.Add(q,Raw.NamedField(q.GetType(),"_head")); Capture.Add(q,Raw.NamedField(q.GetType(),"_tail")); if(head!=tail) throw new InvalidOperationException("Pending segmented Twitch queue"); FieldInfo f=Raw.NamedField(head.GetType(),"_headAndTail"); Capture.Add(head,f); object hat=f.GetValue(head); if(Convert.ToInt32(Raw.Named(hat,"Head"))!=Convert.ToInt32(Raw.Named(hat,"Tail"))) throw new InvalidOperationException("Pending Twitch action"); }
		/// <summary>
		/// A null or non-bool save flag counts as not saving here, whereas Prepare required a bool
		/// equal to false.
		/// </summary>
		internal bool Current() { return Game==Raw.Singleton("Game.Services.GameInfo")&&PlanetInfo==Raw.Singleton("Game.Planet.PlanetInfo")&&!(Raw.Named(Game,"<SaveInProgress>k__BackingField") is bool&&(bool)Raw.Named(Game,"<SaveInProgress>k__BackingField"))&&Capture.Current(); }
		/// <summary>
		/// Returns a capture for a citizen, a site, or a building (the case when both flags are
		/// false). finished is used only for buildings and must equal the building's completion
		/// flag.
		/// </summary>
		internal Raw.Capture Actor(object actor,bool citizen,bool finished=true,bool site=false) {
			Raw.Capture c=new Raw.Capture(); c.Add(actor,67123616,67123620,67123927,67123925);
			// The id must be non-negative, and the registry reached from Registry must map that id
			// to this very actor.
			if(Raw.Get(actor,67123927)!=Planet||Raw.Bool(actor,67123620)) throw new InvalidOperationException("Foreign/retired actor"); int id=Raw.Int(actor,67123616); if(id<0) throw new InvalidOperationException("Invalid actor ID"); c.Add(Registry,67113027); c.Registry(Raw.Get(Registry,67113027),id,actor);
			// The type check is exact, so subclasses of CitizenActor are refused. The actor must
			// also be registered under the same id in two more registries and appear once in the
			// settlement's services list.
			if(citizen) { if(actor.GetType()!=NativeContract.Game.GetType("Game.Actors.Pawns.CitizenActor")) throw new InvalidOperationException("Not an exact normal citizen"); c.Add(actor,67125584,67125585,67125592,67125615,67125622,67125640); if(Raw.Bool(actor,67125584)||Raw.Get(actor,67125585)!=null||Raw.Bool(actor,67125592)) throw new InvalidOperationException("Exile/cultist excluded"); object nugget=Raw.Get(actor,67125615); c.Add(nugget,67125684); if(Raw.Get(nugget,67125684)!=actor) throw new InvalidOperationException("Nugget ID backref changed"); c.Add(Registry,67113028,67113030); c.Registry(Raw.Get(Registry,67113028),id,actor);c.Registry(Raw.Get(Registry,67113030),id,actor);c.Add(Settlement,67121587);object services=Raw.Get(Settlement,67121587);c.Add(services,67112168);c.UniqueList(Raw.Get(services,67112168),actor); }
			else if(site) { c.Add(Settlement,67121598);c.UniqueList(Raw.Get(Settlement,67121598),actor); }
			else { if(!NativeContract.Game.GetType("Game.Actors.Urban.Buildings.BuildingActor").IsInstanceOfType(actor)) throw new InvalidOperationException("Not a building"); c.Add(actor,67124190,67124248,67124217); object meta=Raw.Get(actor,67124217); c.Add(meta,67116983); if(Raw.Bool(actor,67124190)!=finished||Raw.Bool(actor,67124248)||Raw.Bool(meta,67116983)) throw new InvalidOperationException("Foreign/unfinished building"); c.Add(Registry,67113031);c.Registry(Raw.Get(Registry,67113031),id,actor);c.Add(Settlement,67121586);c.UniqueList(Raw.Get(Settlement,67121586),actor); }
			// The value from Raw.Call on the actor's id object must be finite and above zero, and
			// both this actor capture and the world proof must still be current.
			object guid=Raw.Get(actor,67123925);c.All(guid);object value=Raw.Named(guid,"_value");c.All(value);float hp=Convert.ToSingle(Raw.Call(100682218,guid,Array.Empty<object>()));if(!Raw.Finite(hp)||hp<=0f||!c.Current()||!Current()) throw new InvalidOperationException("Dead/stale actor");return c;
		}
	}
}
