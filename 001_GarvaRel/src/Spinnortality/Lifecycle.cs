/*
 * Follows one new-game or load attempt as an Intent from start until the game is playable.
 * BeginNew and BeginLoad replace Current and retire the previous intent. Each stage callback
 * checks that its intent still matches, then sets a flag, and retires everything on any mismatch.
 * Ready demands every flag, no open scopes and an unchanged admission epoch before it sets Proof.
 * Playable then rechecks Proof against a freshly taken World. All mutation runs under
 * Plugin.EffectGate, and LifecycleDiagnostic writes a bounded trace of the stages.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace GarvaRel.Spinnortality {
	internal static class Lifecycle {
		/// <summary>
		/// The stage callbacks set these flags one at a time. Once Bad is set, Matches rejects the
		/// intent for good.
		/// </summary>
		internal sealed class Intent { internal long Serial; internal bool Load, Bad, Outer, Started, Ui, Step1, Info, Cleared, Deserialized, SceneRequested; internal savedGame_latest Save, Selected; internal string Name; internal DateTime Date; internal float Year; internal int Index; internal object Selection; internal Capture SelectionCapture, PublishedCapture; internal long SelectionEpoch; internal World Roots; internal mainMenu Menu; internal globals Root; }
		internal sealed class Scope { internal Intent Intent; internal int Token; internal Scope Previous; internal bool Closed; internal mainMenu Menu; }
		/// <summary>
		/// Each thread keeps its own chain of open scopes, but the busy count below is shared by
		/// all threads.
		/// </summary>
		[ThreadStatic] internal static Scope Executing;
		internal static Intent Current;
		internal static World Proof;
		static long serial;
		internal static long SelectionSerial;
		static int busy;
		/// <summary>
		/// Idle holds only when every Enter on every thread has been matched by an Exit.
		/// </summary>
		internal static bool Idle { get { return busy == 0; } }
		/// <summary>
		/// The bridge is always suspended. With clear, the current intent is also marked Bad and
		/// both Current and Proof are dropped, so Playable returns false until a new Ready
		/// succeeds.
		/// </summary>
		internal static void Retire(bool clear) { lock(Plugin.EffectGate) { if(clear) LifecycleDiagnostic.Event("retire-clear");
  if(Plugin.Bridge != null) Plugin.Bridge.SuspendUntilReady(null); if(clear) { if(Current != null) Current.Bad = true; Current = null; Proof = null; } } }
		/// <summary>
		/// The scope captures the intent that is current at entry, so a later failure poisons that
		/// intent even if it has since been replaced.
		/// </summary>
		internal static Scope Enter(int token) { lock(Plugin.EffectGate) { var s = new Scope { Intent=Current, Token = token, Previous = Executing }; Executing = s; busy++; return s; } }
		/// <summary>
		/// Closed makes a second Exit a no-op, which keeps busy from being decremented twice.
		/// </summary>
		internal static void Exit(Scope s, Exception failure) { if(s == null || s.Closed) return;
  lock(Plugin.EffectGate) { s.Closed = true; busy--; Executing = s.Previous; if(failure != null) { if(s.Intent != null) s.Intent.Bad = true; Retire(true); } } }
		internal static bool Matches(Intent i) { return Plugin.OnThread && i != null && ReferenceEquals(i, Current) && !i.Bad; }
		internal static Intent BeginNew() { lock(Plugin.EffectGate) { LifecycleDiagnostic.Begin("new");
  // Retiring first marks the old intent Bad, so stale callbacks that still hold it fail Matches.
  // Serial starts at 1.
  Retire(true); Current = new Intent { Serial = ++serial }; return Current; } }
		internal static Intent BeginLoad(object selection,int index,savedGame_latest selected,Capture capture) { lock(Plugin.EffectGate) { LifecycleDiagnostic.Begin("load");
  // The name, date, year and selection epoch are recorded here so Published can check the save
  // object that appears later.
  Retire(true); Current = new Intent { Serial = ++serial, Load = true, Index = index, Selected = selected, Selection = selection, SelectionCapture = capture, SelectionEpoch = SelectionSerial, Name = selected.saveName, Date = selected.myDate, Year = selected.year }; return Current; } }
		internal static void Caught() { lock(Plugin.EffectGate) { LifecycleDiagnostic.Event("caught-or-migration");
  if(Current != null) Current.Bad = true; Retire(true); } }
		/// <summary>
		/// The world is taken before the lock, and only for new games, because a loading game has
		/// no world to bind yet.
		/// </summary>
		internal static void BindStart(Intent i,bool newGame,mainMenu loadingMenu) { World w = i != null && i.Load ? null : World.Take(false);
  lock(Plugin.EffectGate) {
    // newGame must disagree with Load. A new-game bind against a load intent, or the reverse,
    // retires everything.
    if(!Matches(i) || newGame == i.Load) { LifecycleDiagnostic.Event("bind-start-invalid");
  Retire(true); return; }
    // On the load path only the menu is recorded. Roots is bound later, by the second InfoDone
    // call.
    if(i.Load) { if(!Raw.Alive(loadingMenu) || i.Roots != null || (i.Menu != null && !ReferenceEquals(i.Menu, loadingMenu))) { Retire(true); return; } i.Menu = loadingMenu; i.Started = true;
  LifecycleDiagnostic.Event("bind-start-pending-world"); return; }
    if(w==null){LifecycleDiagnostic.Event("bind-start-world-null");
  Retire(true);return;}
    if(i.Roots != null && !i.Roots.Same(w)) { LifecycleDiagnostic.Event("bind-start-owner-changed");
  Retire(true); return; }
    i.Roots=w; i.Root=w.Root; i.Menu=w.Menu; i.Started=true;
    LifecycleDiagnostic.Event("bind-start-complete");
  } }
		internal static void UiDone(Intent i, mainMenu menu) { lock(Plugin.EffectGate) { if(!Matches(i) || !i.Started || !ReferenceEquals(i.Menu, menu)) { Retire(true); return; } i.Ui = true;
  LifecycleDiagnostic.Event("ui-complete"); } }
		/// <summary>
		/// Only a different object from the selection is accepted: it must carry the same name,
		/// date and year, sit at the recorded index of saveLoad.savedGames, and the selection must
		/// be unchanged since BeginLoad. The list and those fields are then snapshotted in
		/// PublishedCapture.
		/// </summary>
		internal static void Published(Intent i,savedGame_latest save){lock(Plugin.EffectGate){LifecycleDiagnostic.Event("publish-entry"); if(!Matches(i)|| !i.Load || !i.Deserialized || i.Save != null || save == null || ReferenceEquals(save,i.Selected) || save.saveName != i.Name || save.myDate != i.Date || save.year != i.Year){Retire(true);return;} System.Collections.Generic.List<savedGame_latest> all=(System.Collections.Generic.List<savedGame_latest>)Raw.Static(typeof(saveLoad),"savedGames"); if(all == null || i.Index < 0 || i.Index >= all.Count || !ReferenceEquals(save, all[i.Index]) || i.SelectionEpoch != SelectionSerial){Retire(true);return;} i.Save=save;
  LifecycleDiagnostic.Event("publish-bound"); i.PublishedCapture=new Capture(); i.PublishedCapture.Static(typeof(saveLoad),"savedGames"); i.PublishedCapture.List(all); i.PublishedCapture.Field(save,"saveName"); i.PublishedCapture.Field(save,"myDate"); i.PublishedCapture.Field(save,"year"); i.PublishedCapture.Field(save,"_company");}}
		/// <summary>
		/// Two passes are expected. The first must arrive before Step1 and only sets it. The second
		/// needs Step1 without Info, and its world must own the save's company and share the
		/// intent's root and menu.
		/// </summary>
		internal static void InfoDone(Intent i,savedGame_latest save,bool first){World w=first?null:World.Take(false);lock(Plugin.EffectGate){ if(!Matches(i)|| !i.Load || !ReferenceEquals(i.Save,save)||(first?i.Step1:(!i.Step1||i.Info))){Retire(true);return;} if(first){i.Step1=true;
  LifecycleDiagnostic.Event("step1-complete");return;} if(w==null || !ReferenceEquals(w.Company,save._company) || i.Root == null || !ReferenceEquals(i.Root,w.Root) || i.Menu == null || !ReferenceEquals(i.Menu,w.Menu)){Retire(true);return;} i.Roots=w;i.Info=true;
  LifecycleDiagnostic.Event("info-complete");}}
		/// <summary>
		/// The epoch is read before the world is taken and compared again under the lock, so an
		/// admission change during the observation blocks readiness.
		/// </summary>
		internal static void Ready(globals root) { Intent i=Current; long epoch=Plugin.Bridge==null?0:Plugin.Bridge.AdmissionEpoch; World w=World.Take(true); lock(Plugin.EffectGate) {
 if(Matches(i) && Idle && w!=null && i.Outer && i.Started && i.Ui && ReferenceEquals(root,w.Root) && ReferenceEquals(i.Root,w.Root) && ReferenceEquals(i.Menu,w.Menu) && (!i.Load || (i.Deserialized && i.Save != null && i.Step1 && i.Info && i.Cleared))
 && w.Roots.Current() && Plugin.Bridge!=null && epoch==Plugin.Bridge.AdmissionEpoch){ if(i.Load && !ReferenceEquals(w.Company,i.Save._company)){
  LifecycleDiagnostic.ReadyStatus("save-company");return;}
 if(i.Roots==null || !i.Roots.Same(w)){
  LifecycleDiagnostic.ReadyStatus("owner");return;}
 // Proof is withdrawn if admission is not yet ready and TryMarkReady refuses this epoch.
 LifecycleDiagnostic.ReadyStatus("complete"); Proof=w; if(!Plugin.Bridge.AdmissionReady && !Plugin.Bridge.TryMarkReady(epoch)) Proof=null; }
 else LifecycleDiagnostic.ReadyBlocked(i,w,root,epoch); } }
		/// <summary>
		/// This runs without the lock, so Proof is copied to a local once and both worlds are
		/// checked as still current.
		/// </summary>
		internal static bool Playable() { World p=Proof; if(!Plugin.OnThread || !Idle || p==null || Current == null || Current.Bad || !Plugin.Bridge.AdmissionReady) return false; World w=World.Take(true); return w != null && w.Same(p) && p.Roots.Current() && w.Roots.Current(); }
	}
	internal static class LifecycleDiagnostic {
		static int remaining; static long trace;
  /// <summary>
  /// Each attempt gets a fresh budget of 64 trace lines and a new trace number.
  /// </summary>
  internal static void Begin(string kind) { try { remaining=64; trace++; lastReady=""; lastWorld=""; WorldReason="unobserved"; Event("begin-"+kind); } catch { } }
		internal static void Event(string stage) { try { if(remaining<=0) return; remaining--; Lifecycle.Intent i=Lifecycle.Current; Lifecycle.Scope s=Lifecycle.Executing;
   string intent=i==null?"none":(i.Load?"L":"N")+"/bad="+B(i.Bad)+"/outer="+B(i.Outer)+"/start="+B(i.Started)+"/ui="+B(i.Ui)+"/step="+B(i.Step1)+"/info="+B(i.Info)+"/clear="+B(i.Cleared)+"/deserialize="+B(i.Deserialized)+"/scene="+B(i.SceneRequested)+"/root="+B(i.Root!=null)+"/menu="+B(i.Menu!=null)+"/save="+B(i.Save!=null);
   // Lines are cut to at most 600 characters.
   string line="SPIN220 trace="+trace+" left="+remaining+" stage="+stage+" token="+(s==null?"none":s.Token.ToString("X8"))+" parent="+(s==null||s.Previous==null?"none":s.Previous.Token.ToString("X8"))+" idle="+B(Lifecycle.Idle)+" proof="+B(Lifecycle.Proof!=null)+" intent="+intent; Plugin.Diagnostic(line.Length<=600?line:line.Substring(0,600)); } catch {} }
  static string B(bool value) { return value ? "1" : "0"; }
		static string lastReady = "", lastWorld = ""; internal static string WorldReason = "unobserved";
		internal static World WorldUnavailable(string reason) { WorldStatus(reason);
  return null; }
		internal static World WorldResult(World world,string reason) { WorldStatus(world==null?reason:"ok");
  return world; }
		/// <summary>
		/// WorldReason is always updated, but an event is emitted only when the reason differs from
		/// the previous one.
		/// </summary>
		static void WorldStatus(string reason) { try { WorldReason=reason; if(lastWorld==reason) return; lastWorld=reason;
  Event("world-" + reason); } catch { } }
		internal static void ReadyStatus(string reason) { try { if(lastReady==reason) return; lastReady=reason;
  Event("ready-" + reason); } catch { } }
		/// <summary>
		/// The Ready conditions are tested in the same order and the first one that fails is
		/// reported. If all of them pass, the state must have changed between Ready's own check and
		/// this one.
		/// </summary>
		internal static void ReadyBlocked(Lifecycle.Intent i,World w,globals root,long epoch) { try {
   ReadyStatus(
    !Plugin.OnThread?"thread":
    i==null?"intent-missing":
    !object.ReferenceEquals(i,Lifecycle.Current)?"intent-replaced":
    i.Bad?"intent-bad":
    !Lifecycle.Idle?"busy":
    w==null?"world-" + WorldReason:
    !i.Outer?"outer":
    !i.Started?"start":
    !i.Ui?"ui":
    !object.ReferenceEquals(root,w.Root)?"current-root":
    !object.ReferenceEquals(i.Root,w.Root)?"intent-root":
    !object.ReferenceEquals(i.Menu,w.Menu)?"intent-menu":
    i.Load && !i.Deserialized?"deserialize":
    i.Load && i.Save==null?"save":
    i.Load && !i.Step1?"step1":
    i.Load && !i.Info?"info":
    i.Load && !i.Cleared?"clear":
    !w.Roots.Current()?"capture":
    Plugin.Bridge==null?"bridge":
    epoch!=Plugin.Bridge.AdmissionEpoch?"epoch":
    "changed-during-observation"); } catch { ReadyStatus("diagnostic-unavailable"); } }
  }
}
