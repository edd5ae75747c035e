/*
 * Tracks nested call scopes on each thread, each with a numeric id, and groups them into waves.
 * Each wave is tied to one game object and the save manager and player read from it. Enter pushes
 * a scope, may retire the active wave and start a new one, and counts open scopes, pending saves
 * and callback registrations. Leave pops the scope, decrements those counts and stamps success or
 * failure from one shared serial counter. A wave turns Live only when a 1974 scope leaves cleanly
 * after the required steps with nothing outstanding, and the Pure checks gate work on that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using HarmonyLib;

namespace GarvaRel.StreamerLifeSimulator2 {
internal static class SourceGraph {
/// <summary>
/// Thread-static, so Current only sees scopes entered on the calling thread; Enter creates it
/// lazily.
/// </summary>
[ThreadStatic] static Stack<Scope> stack;
static readonly object fence = new object();
/// <summary>
/// One counter supplies every Birth, Failure and Completed stamp, so comparing two stamps orders
/// the events that set them.
/// </summary>
static long serial;
/// <summary>
/// Open, PendingSaves and Callbacks count outstanding work; Failure is 0 or the stamp of the latest
/// failure; Completed is the stamp of the latest clean step.
/// </summary>
internal sealed class Wave { internal long Birth,Completed,Failure,FrameBirth; internal int Thread,Open,Callbacks,PendingSaves; internal bool Dead,Live,StartNormal,NewNormal,SetupNormal,File,LoadNormal,ReadSeen,ReaderClosed; internal object Game,Save,Player; }
/// <summary>
/// Parents counts the 2381 scope itself plus every scope on the stack when it began; the save
/// finishes only once all of them have left.
/// </summary>
internal sealed class Save { internal Wave Wave; internal long Birth; internal int Parents,Writers,CompletedWriters; internal bool BodyNormal,Failed,Finished; }
internal sealed class Scope { internal int Rid,Thread; internal long Birth; internal object Owner; internal Scope Parent; internal Wave Wave; internal Save Save; internal Registration Registration; internal bool Fault; internal readonly List<Wave> Children=new List<Wave>(); internal readonly List<Save> Saves=new List<Save>(); }
internal sealed class Registration { internal object Owner; internal string Name; internal Wave Wave; internal long Birth; internal bool Entered,Finished; }
internal static Wave Active;
/// <summary>
/// The old counters hold work still outstanding on waves other than Active, and any nonzero value
/// blocks Identity and Mutation; hostThread 0 means no thread is bound yet.
/// </summary>
static int oldOpen,oldSaves,oldCallbacks,hostThread;
/// <summary>
/// Holds games whose 1961 scope left cleanly with no failure; a later 2382-started wave on the same
/// game gets StartNormal from it.
/// </summary>
static readonly HashSet<object> normalHosts=new HashSet<object>(ReferenceEquality.Comparer);
static readonly Dictionary<object,Dictionary<string,List<Registration>>> callbacks=new Dictionary<object,Dictionary<string,List<Registration>>>(ReferenceEquality.Comparer);
internal static Action Changed,BusyChanged;
internal static Action<Wave> Frame;
/// <summary>
/// The first call records the thread, later calls from that thread do nothing new, and a call from
/// any other thread throws.
/// </summary>
internal static void BindHostThread() { lock(fence){ int t=Thread.CurrentThread.ManagedThreadId; if(hostThread!=0 && hostThread!=t) throw new InvalidOperationException("host_thread_drift"); hostThread=t; }}
internal static Scope Current { get { return stack==null||stack.Count==0?null:stack.Peek(); } }
/// <summary>
/// Moving the dead wave's counts into the old counters keeps its unfinished work blocking the next
/// wave until Leave and Finish decrement them.
/// </summary>
internal static void Retire() { lock(fence){ if(Active!=null){ Active.Dead=true; oldOpen+=Active.Open; oldSaves+=Active.PendingSaves; oldCallbacks+=Active.Callbacks; } Active=null; serial++; if(Changed!=null) Changed(); }}
/// <summary>
/// Callers hold fence; a fresh stamp lets a save born later tell it started after this failure.
/// </summary>
static void Fail(Wave w) { if(w==null) return; w.Failure=++serial; if(BusyChanged!=null) BusyChanged(); }
internal static void Partial(Wave w) { lock(fence) Fail(w); }
internal static bool Pure(Wave w,bool mutation) { lock(fence) return Identity(w) && (!mutation || w.Open==0 && Mutation(w)); }
static bool CandidateIdentity(Wave w) { return w!=null && w==Active && !w.Dead && w.Game!=null && w.Save!=null && w.Player!=null && w.Thread==Thread.CurrentThread.ManagedThreadId && oldOpen==0 && Raw.Same(w.Game,Raw.Static("GameManager","Instance")) && Raw.Same(w.Save,Raw.Field(w.Game,"saveManager")) && Raw.Same(w.Player,Raw.Field(w.Game,"playerMotor")); }
static bool Identity(Wave w) { return CandidateIdentity(w) && w.Live; }
/// <summary>
/// FrameBirth greater than Completed means no step has completed since the 1974 scope that made the
/// wave Live began.
/// </summary>
static bool Mutation(Wave w) { return oldSaves==0 && oldCallbacks==0 && w.PendingSaves==0 && w.Callbacks==0 && w.Failure==0 && w.FrameBirth>w.Completed; }
/// <summary>
/// The invocation must be the top scope on this thread and the only open scope in the wave.
/// </summary>
internal static bool EffectPure(Wave w,Scope invocation) { lock(fence) { if(!(Identity(w) && Mutation(w) && invocation!=null && invocation.Wave==w) || Current!=invocation) return false; return w.Open==1; }}
/// <summary>
/// Exactly two scopes may be open: the invocation and a 7629 child on the given owner directly
/// under it.
/// </summary>
internal static bool DirectSetterPure(Wave w,Scope invocation,object owner) { lock(fence) { Scope c=Current; return Identity(w) && Mutation(w) && w.Open==2 && c!=null && c.Parent==invocation && c.Wave==w && c.Rid==7629 && Raw.Same(c.Owner,owner); }}
internal static void Register(object owner,string name) {
	lock(fence) {
		Scope top=Current; if(top==null || top.Wave==null) return; Wave w=top.Wave; object expected=null;
		// The first callback Spec with this method name selects the expected owner by declaring
		// type; any other type leaves it null, which fails the wave.
		foreach(Spec spec in Bindings.ById.Values) if(spec.Callback && spec.Method.Name==name) { string type=spec.Method.DeclaringType.FullName; expected=type=="GameManager"?w.Game:type=="SaveManager"?w.Save:type=="PlayerMotor"?w.Player:null; break; }
		if(expected==null || !Raw.Same(owner,expected)) { Fail(w); return; }
		Dictionary<string,List<Registration>> by; if(!callbacks.TryGetValue(owner,out by)) { by=new Dictionary<string,List<Registration>>(StringComparer.Ordinal); callbacks.Add(owner,by); }
		List<Registration> values; if(!by.TryGetValue(name,out values)) { values=new List<Registration>(); by.Add(name,values); }
		Registration r=new Registration { Owner=owner, Name=name, Wave=w, Birth=++serial };
		// A second registration for the same owner and name fails every wave holding one.
		values.Add(r); w.Callbacks++; if(w!=Active) oldCallbacks++; if(values.Count>1) foreach(Registration e in values) Fail(e.Wave);
	}
}
/// <summary>
/// Callers hold fence. With duplicates, every wave fails but the first registration is still
/// returned; a single registration already entered fails its wave and yields null.
/// </summary>
static Registration Callback(object owner,string name) {
	Dictionary<string,List<Registration>> by; List<Registration> values;
	if(!callbacks.TryGetValue(owner,out by) || !by.TryGetValue(name,out values) || values.Count==0) return null;
	if(values.Count>1) { foreach(Registration r in values) Fail(r.Wave); Registration f=values[0]; f.Entered=true; return f; }
	Registration one=values[0]; if(one.Entered) { Fail(one.Wave); return null; } one.Entered=true; return one;
}
internal static Scope Enter(int rid,object owner,string name) {
	lock(fence) {
		if(stack==null) stack=new Stack<Scope>(); Scope p=Current;
		// A nested scope inherits its parent's wave and save; a root scope starts from Active.
		Scope s=new Scope { Rid=rid, Owner=owner, Parent=p, Thread=Thread.CurrentThread.ManagedThreadId, Birth=++serial, Wave=p!=null?p.Wave:Active, Save=p!=null?p.Save:null };
		object game=Raw.Static("GameManager","Instance");
		// This local shadows the field: it is true only on the bound thread when the parent, if
		// any, belongs to Active.
		bool hostThread=s.Thread==SourceGraph.hostThread && (p==null || p.Wave==Active);
		if(s.Thread!=SourceGraph.hostThread) s.Wave=null;
		bool bind=rid==1961 && hostThread && Raw.Same(owner,game);
		bool save=rid==2382 && hostThread && Raw.Same(owner,Raw.Field(game,"saveManager")) && (p==null || p.Wave==null || p.Wave.Live);
		if(bind || save) {
			Retire(); if(bind) normalHosts.Clear();
			object sourceGame=bind?owner:Raw.Static("GameManager","Instance");
			// The new wave starts only if the owner matches, and every scope already on the stack
			// records it as a child so that a failing ancestor fails it too.
			if(sourceGame!=null && Raw.Same(bind?owner:Raw.Field(sourceGame,"saveManager"),owner)) { Active=new Wave { Birth=s.Birth, Thread=s.Thread, Game=sourceGame, Save=Raw.Field(sourceGame,"saveManager"), Player=Raw.Field(sourceGame,"playerMotor"), File=save, StartNormal=save && normalHosts.Contains(sourceGame) }; s.Wave=Active; foreach(Scope ancestor in stack) ancestor.Children.Add(Active); } else s.Wave=null;
		}
		// Entering 2382 on the wave's save manager marks the wave file-based and resets LoadNormal
		// until that scope leaves cleanly.
		if(rid==2382 && s.Wave!=null) { if(!Raw.Same(s.Wave.Save,owner)) s.Wave=null; else { s.Wave.File=true; s.Wave.LoadNormal=false; } }
		// A callback scope joins its registration's wave, or else its parent's; running on another
		// thread than the wave's faults the scope.
		if(Bindings.IsCallback(rid)) { s.Registration=Callback(owner,name); s.Wave=s.Registration!=null?s.Registration.Wave:p!=null?p.Wave:null; if(s.Wave!=null && s.Thread!=s.Wave.Thread) { s.Fault=true; Fail(s.Wave); } }
		if(s.Wave!=null) {
			// For example, rid 2385 needs the owner to match the wave's Save, and 2391 needs the
			// game's sceneSetup field; ids not listed skip the check.
			object expectedOwner=rid==1961 || rid==1964 || rid==1976 || rid==1962 || rid==1963 || rid==1978 || rid==1977 || rid==1987?(object)s.Wave.Game:rid==2382 || rid==2381 || (rid>=2383 && rid<=2389)?(object)s.Wave.Save:rid==2360 || rid==2361?(object)s.Wave.Player:rid==2391?Raw.Field(s.Wave.Game,"sceneSetup"):null;
			if(expectedOwner!=null && !Raw.Same(owner,expectedOwner)) s.Wave=null;
		}
		if(rid==1974 && !Raw.Same(owner,s.Wave!=null?s.Wave.Game:null)) s.Wave=null;
		if(rid==2381 && s.Wave!=null) {
			if(!Raw.Same(owner,s.Wave.Save)) s.Wave=null; else {
				// Parents begins at 1 and rises per ancestor, so a save entered two scopes deep
				// ends with Parents at 3.
				s.Save=new Save { Wave=s.Wave, Birth=s.Birth, Parents=1 }; s.Wave.PendingSaves++; if(s.Wave!=Active) oldSaves++; foreach(Scope ancestor in stack) { ancestor.Saves.Add(s.Save); s.Save.Parents++; } if(BusyChanged!=null) BusyChanged();
			}
		}
		// Only scopes attached to a wave count toward Open.
		if(s.Wave!=null) { s.Wave.Open++; if(s.Wave!=Active) oldOpen++; }
		stack.Push(s); return s;
	}
}
/// <summary>
/// Marking the top scope faulted makes its Leave treat it as failed even when no exception is
/// passed.
/// </summary>
internal static void Caught() { lock(fence) { Scope c=Current; if(c!=null) { c.Fault=true; if(c.Save!=null) c.Save.Failed=true; Fail(c.Wave); } } }
internal static void ReadResult(Wave w) { lock(fence) if(w!=null) {w.ReadSeen=true; w.ReaderClosed=true;} }
static void Finish(Save j) {
	if(j==null || j.Finished || j.Parents!=0) return; j.Finished=true; j.Wave.PendingSaves--; if(j.Wave!=Active) oldSaves--;
	// A clean save needs a normal body and at least one writer, with every writer completed.
	if(j.Failed || !j.BodyNormal || j.Writers==0 || j.CompletedWriters!=j.Writers) Fail(j.Wave);
	else if(j.Birth>j.Wave.Failure) { if(j.Wave.Live) j.Wave.Failure=0; j.Wave.Completed=++serial; }
	if(BusyChanged!=null) BusyChanged();
}
internal static void Leave(Scope s,Exception error) {
	Action<Wave> frame=null; Wave done=null;
	lock(fence) {
		// A scope left out of order fails its wave and returns without popping, so the stack is
		// unchanged.
		if(Current!=s) { if(s!=null) Fail(s.Wave); return; } stack.Pop(); done=s.Wave;
		bool ok=error==null && !s.Fault;
		if(done!=null) { done.Open--; if(done!=Active) oldOpen--; if(!ok) Fail(done); }
		if(!ok) foreach(Wave c in s.Children) Fail(c);
		// Ending the registration frees the owner and name for a new registration and stamps
		// Completed on success.
		if(s.Registration!=null && !s.Registration.Finished) { Registration r=s.Registration; r.Finished=true; r.Wave.Callbacks--; if(r.Wave!=Active) oldCallbacks--; callbacks[r.Owner][r.Name].Remove(r); if(ok) r.Wave.Completed=++serial; }
		if(s.Save!=null) { if(!ok) s.Save.Failed=true; if(s.Rid==2381) { s.Save.BodyNormal=ok; s.Save.Parents--; Finish(s.Save); } }
		foreach(Save j in s.Saves) { if(!ok) j.Failed=true; j.Parents--; Finish(j); }
		// A failed wave still gets StartNormal, but its game is not added to normalHosts.
		if(done!=null && ok && s.Rid==1961) { done.StartNormal=true; if(done.Failure==0) normalHosts.Add(done.Game); }
		if(done!=null && ok && s.Rid==1964) done.NewNormal=true;
		if(done!=null && ok && s.Rid==2391) done.SetupNormal=true;
		if(done!=null && ok && s.Rid==2382) done.LoadNormal=true;
		if(done!=null && ok && (s.Rid==1961 || s.Rid==1964 || s.Rid==2391 || s.Rid==2382)) done.Completed=++serial;
		// The new-game path needs NewNormal and SetupNormal, while the file path needs LoadNormal
		// plus a read seen and its reader closed.
		if(done!=null && ok && s.Rid==1974 && CandidateIdentity(done) && done.Open==0 && oldOpen==0 && oldCallbacks==0 && done.Callbacks==0 && done.PendingSaves==0 && done.Failure==0 && s.Birth>done.Completed && done.StartNormal && ((!done.File && done.NewNormal && done.SetupNormal) || (done.File && done.LoadNormal && done.ReadSeen && done.ReaderClosed))) { done.Live=true; done.FrameBirth=s.Birth; frame=Frame; }
		else if(done!=null && ok && s.Rid==1974 && done==Active && done.Live && done.Open==0 && oldOpen==0) frame=Frame;
	}
	// Frame runs after the lock is released, so a handler can call back into these methods.
	if(frame!=null) frame(done);
}
}
/// <summary>
/// Compares by reference, so an owner overriding Equals or GetHashCode cannot collide with another
/// object in these maps.
/// </summary>
internal static class ReferenceEquality { private sealed class Equal : IEqualityComparer<object> {
public bool Equals(object a,object b) { return a==b; }
/// <summary>
/// RuntimeHelpers.GetHashCode ignores overrides, which keeps it consistent with the reference ==
/// above.
/// </summary>
public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
}
internal static readonly IEqualityComparer<object> Comparer = new Equal();
}
}
