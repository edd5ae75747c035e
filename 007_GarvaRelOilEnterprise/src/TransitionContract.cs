/*
 * Tracks nested scopes on one thread, the one whose managed id was given to the Ledger, to decide
 * when a load wave has settled and whether save runs inside it finished normally. Enter pushes a
 * Scope, Mark records events on the innermost scope's wave, and Leave pops it and spreads failure
 * to saves or retires the wave; Ready and Pure then say whether the active wave can be treated as
 * settled. Epoch rises whenever the active wave is retired or replaced, or a save starts or fails
 * in it, so Pure called with an older epoch returns false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;

namespace GarvaRel.OilEnterprise
{
    internal sealed class Wave {
        /// <summary>
        /// Serial is the Clock value of the kind-1 scope that opened the wave.
        /// </summary>
        internal readonly long Serial;
        internal object Loader, Game, Controller, Pump, NewBytes;
        internal bool Bad, Reader, Loaded, Finalize, Hide, Live, NewSerialized;
        internal long CompletedAt;
        internal readonly Dictionary<object,bool> Iterators = new Dictionary<object,bool>();
        internal readonly List<Scope> Parents = new List<Scope>();
        internal readonly List<SaveRun> Saves = new List<SaveRun>();
        internal Wave(long s){Serial=s;}
    }
    internal sealed class SaveRun { internal Wave Wave; internal object Game, Provider; internal string Path; internal long Birth, Failure; internal bool Serialized, Closed, Normal, Failed; internal readonly List<Scope> Parents=new List<Scope>(); }
    internal sealed class Scope { internal Wave Wave; internal SaveRun Save; internal int Kind; internal int Route; internal object Owner; internal long Birth; internal bool Normal,Ended,Marked,Outer,Terminal,Caught; internal Scope Parent; }
    internal sealed class Ledger {
        internal readonly int Thread;
        internal long Epoch, Clock;
        internal bool Foreign;
        internal Wave Active;
        internal readonly List<Scope> Stack=new List<Scope>();
        internal readonly HashSet<object> StartedLoaders=new HashSet<object>();
        internal Action SourceRetired, SaveStarted;
        internal Ledger(int thread) { Thread=thread; }
        internal bool OnThread { get { return Thread==System.Threading.Thread.CurrentThread.ManagedThreadId; } }
        internal bool LoaderReady(object loader) { return OnThread && loader != null && StartedLoaders.Contains(loader); }
        /// <summary>
        /// Only retiring the active wave advances Epoch and raises SourceRetired; Active keeps
        /// pointing at the now bad wave.
        /// </summary>
        internal void Retire(Wave wave) { if(wave!=null) wave.Bad=true; if(wave==Active){ Epoch++; var h=SourceRetired; if(h!=null)h(); } }
        /// <summary>
        /// Ready and Pure return false while Foreign is set; Epoch advances once more here even
        /// when Active was already retired.
        /// </summary>
        internal void Ingress(){ Foreign=true; Retire(Active); Epoch++; }
        internal Scope Enter(int kind,object owner,object game,string path,object provider) {
            if(!OnThread) throw new InvalidOperationException("Game-thread boundary required");
            Scope parent=Stack.Count==0?null:Stack[Stack.Count-1];
            // Clock gives each scope a unique, increasing Birth; an outermost scope takes the
            // active wave, a nested one its parent's wave.
            var s=new Scope{Kind=kind,Owner=owner,Parent=parent,Birth=++Clock}; s.Wave=parent==null?Active:parent.Wave; s.Outer=parent==null;
            // Kind 1 retires the current wave and opens a new one owned by this scope.
            if(kind==1){ Retire(Active); s.Wave=Active=new Wave(s.Birth){Loader=owner}; Epoch++; }
            // Until the wave goes Live every scope but kind 9 joins its Parents, so Ready demands
            // that all of them ended normally.
            if(s.Wave!=null&&!s.Wave.Live&&kind!=9)s.Wave.Parents.Add(s);
            // A save run starts only in the active wave and only for the game identity recorded by
            // Mark 1; its Parents are every stacked scope of that wave plus this one, so failure
            // in any of them fails the save.
            if(kind==8&&s.Wave!=null&&s.Wave==Active&&s.Wave.Game==game){
                Epoch++; var save=new SaveRun{Wave=s.Wave,Game=game,Provider=provider,Path=path,Birth=s.Birth};
                foreach(var a in Stack)if(a.Wave==s.Wave){save.Parents.Add(a);}
                save.Parents.Add(s); s.Save=save; s.Wave.Saves.Add(save); var h=SaveStarted; if(h!=null)h();
            } else if(parent!=null && parent.Wave==s.Wave) s.Save=parent.Save;
            Stack.Add(s); return s;
        }
        internal void Mark(int mark,object identity) {
            // Marks land on the innermost scope and are dropped when off-thread, when nothing is
            // stacked, or when its wave is missing or bad.
            if(!OnThread||Stack.Count==0)return; var s=Stack[Stack.Count-1]; var w=s.Wave;
            if(w==null||w.Bad)return;
            // Mark 2 counts only for the same object Mark 1 recorded as the game.
            if(mark==1){ w.Game=identity; } if(mark==2&&w.Game==identity)w.Loaded=true;
            if(mark==3){ w.Controller=identity; w.Finalize=true; }
            if(mark==4&&w.Loader==identity)w.Hide=true;
            if(mark==5&&s.Save!=null)s.Save.Serialized=true;
            if(mark==6&&s.Save!=null)s.Save.Closed=true;
            s.Marked=true;
        }
        internal bool Leave(Scope s,Exception error,bool normal) {
            if(s==null||!OnThread)return false;
            bool top=Stack.Count>0&&Stack[Stack.Count-1]==s;
            // A scope is Normal only if the caller says so, no error was passed, it was on top and
            // it was not Caught; leaving out of order still removes it but always as abnormal.
            s.Normal=normal&&error==null&&top&&!s.Caught; s.Ended=true;
            if(top)Stack.RemoveAt(Stack.Count-1); else Stack.Remove(s);
            if(!s.Normal){
                bool saveRunFailure=false;
                // Failure is first charged to every save this scope owns or parents; only if none
                // matched is the whole wave retired.
                if(s.Wave!=null)foreach(var save in s.Wave.Saves)if(save==s.Save||save.Parents.Contains(s)){ save.Failed=true; save.Failure=++Clock; saveRunFailure=true; }
                if(saveRunFailure){ if(s.Wave==Active){ Epoch++; var h=SaveStarted; if(h!=null)h(); } }
                else Retire(s.Wave);
            }
            // A save run is Normal only if its scope ended normally and Marks 5 and 6 both arrived
            // during it.
            if(s.Save!=null&&s.Kind==8)s.Save.Normal=s.Normal&&s.Save.Serialized&&s.Save.Closed;
            // Ready rejects any frame born at or before CompletedAt, so a kind-9 frame counts only
            // if it began after the last other scope of the wave ended.
            if(s.Kind!=9&&s.Wave!=null&&s.Wave==Active&&!s.Wave.Bad)s.Wave.CompletedAt=++Clock;
            return s.Kind==9&&s.Outer&&s.Normal&&s.Wave==Active&&Ready(s);
        }
        private static bool ParentsNormal(List<Scope> list){ foreach(var p in list)if(!p.Ended||!p.Normal)return false; return true; }
        /// <summary>
        /// Busy while an unfailed save is unfinished or has abnormal parents; after failures, idle
        /// only if some save born after the latest failure completed normally. Example: a failure
        /// at Clock 20 and a normal save born at 25 give false; with only a save born at 15, true.
        /// </summary>
        internal bool SaveBusy(Wave w){ if(w==null)return true; long lastFail=0; foreach(var s in w.Saves){ if(s.Failed)lastFail=Math.Max(lastFail,s.Failure); if(!s.Failed&&(!s.Normal||!ParentsNormal(s.Parents)))return true; } if(lastFail==0)return false; foreach(var s in w.Saves)if(!s.Failed&&s.Birth>lastFail&&s.Normal&&ParentsNormal(s.Parents))return false; return true; }
        internal bool Ready(Scope frame) {
            // The frame must belong to the active wave, be owned by its Pump object, and be left
            // with nothing else stacked.
            var w=Active; if(!(OnThread&&!Foreign&&Stack.Count==0&&w!=null&&!w.Bad&&frame.Wave==w&&frame.Owner==w.Pump)||frame.Birth<=w.CompletedAt)return false;
            if(!(w.Reader&&w.Loaded&&w.Finalize&&w.Hide&&ParentsNormal(w.Parents))||SaveBusy(w))return false;
            foreach(var p in w.Iterators)if(!p.Value)return false;
            // Setting Live stops later scopes joining the wave's Parents.
            w.Live=true; return true;
        }
        /// <summary>
        /// Callers keep the Epoch from when they started and pass it back; any retirement or save
        /// start in between makes this false.
        /// </summary>
        internal bool Pure(Wave w,long epoch){ return OnThread&&!Foreign&&w==Active&&w!=null&&!w.Bad&&w.Live&&Epoch==epoch&&Stack.Count==0&&!SaveBusy(w); }
    }
}
