/*
 * Tracks, on the game thread, the nested calls of hooked game methods that build a Source of kind
 * New, File or Save, and decides when that Source is complete enough to be admitted. Enter pushes
 * a Scope onto the thread-local Head stack and binds it to the Current Source, and Mark records
 * offsets reached inside the call. Born, Human, Published, Snapshot and PathRead attach iterators,
 * players, save data and file paths, and Leave pops the scope and checks its end offsets. Any
 * mismatch calls Fail, which marks the Source failed and retires readiness. Frame later
 * re-observes the World and sets Ready and Admitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
namespace GarvaRel.AgeOfGladiatorsII {
 /// <summary>
 /// One attempt, numbered by Nonce. The End flags record which hooked calls finished at their
 /// expected offsets, and Scopes counts the scopes still open on it so Complete can require zero.
 /// </summary>
 internal sealed class Source{
  internal long Nonce;internal Origin Kind;internal object Human;internal object Menu;internal object Controller;internal object Data;internal object Snapshot;
  internal string Directory;internal string File;internal int Scopes;internal int Thread;internal World NeutralWorld;
  internal bool Failed;internal bool Complete;internal bool NewEnd;internal bool WrapperEnd;internal bool SaveEnd;internal bool LoadEnd;internal bool ChildEnd;internal bool AutoEnd;internal bool ListEnd;
  internal readonly List<Birth> Births=new List<Birth>();
 }
 /// <summary>
 /// Follows one iterator from its factory call. State mirrors the iterator's &lt;&gt;1__state as
 /// last verified, Index holds the factory's integer argument, Yields counts verified advances, and
 /// Seen collects every offset marked by any scope on it.
 /// </summary>
 internal sealed class Birth{
  internal object Iterator;internal object Controller;internal object Data;internal Source Source;internal int Factory;internal int State;internal int Index;internal int Yields;
  internal readonly HashSet<int> Seen=new HashSet<int>();
  internal bool Confirmed;internal bool Terminal;internal bool Disposed;internal bool MessagesNullPath;
 }
 internal sealed class Scope{
  /// <summary>
  /// Last is the most recent offset passed to Mark, -1 before any; Closed makes Leave act only once
  /// per scope.
  /// </summary>
  internal int Token;internal object Instance;internal object[] Args;internal Scope Parent;internal Source Source;internal Birth Birth;internal int Last=-1;
  internal readonly HashSet<int> Seen=new HashSet<int>();
  internal bool Closed;internal bool Invalid;
 }
 internal static class Lifecycle {
  // Scopes are stack frames, so their local dynamic extent reentrancy state is thread-local.
  [ThreadStatic] internal static Scope Head;
  /// <summary>
  /// Bootstrap and Menu are set only by Leave of token 0x6002452, and Admitted and Ready only by
  /// Frame.
  /// </summary>
  internal static Source Current; internal static World Ready; internal static bool Bootstrap; internal static bool Admitted; internal static object Menu;
  /// <summary>
  /// Weak keys let iterators be collected without being unregistered.
  /// </summary>
  private static readonly ConditionalWeakTable<object,Birth> births=new ConditionalWeakTable<object,Birth>();
  /// <summary>
  /// A pair remembered by EffectFailure so that a top-level save scope entered after the failure
  /// can still borrow the last good World.
  /// </summary>
  private static Source recoverySource;private static World recoveryWorld;
  private static long next;
  /// <summary>
  /// True only while the admitted source is still current, complete and unfailed, no scope is open,
  /// and the given world equals Ready and is Primitive.
  /// </summary>
  internal static bool Pure(Source source,World world){return Plugin.OnThread&&Admitted&&Current==source&&source!=null&&source.Complete&&!source.Failed&&Head==null&&Ready!=null&&Ready.Same(world)&&world.Primitive();}
  internal static void ProjectStarted(Source source,World world){
   if(!Pure(source,world))throw new InvalidOperationException("Project start changed its completed source.");
   Admitted=false;Ready=null;
  }
  internal static void EffectFailure(){
   // The recovery candidate is captured before Retire marks Current failed, and only while Current
   // is unfailed and no scope is open.
   if(Current!=null&&!Current.Failed&&Head==null){
    if(Current.Complete&&Ready!=null){recoverySource=Current;recoveryWorld=Ready;}
    else if(Current.Kind==Origin.Save&&Current.NeutralWorld!=null){recoverySource=Current;recoveryWorld=Current.NeutralWorld;}
   }
   Retire(true);
  }
  private static World RecoveryTake(){
   // The world is re-read from the remembered human and controller and accepted only if it still
   // equals the stored one and is Primitive.
   if(!Plugin.OnThread||Head!=null||Current!=recoverySource||recoveryWorld==null)return null;
   World observed=World.Take(recoveryWorld.Human,recoveryWorld.Controller,true);
   if(!recoveryWorld.Same(observed)||!observed.Primitive())return null;
   return observed;
  }
  internal static void Retire(bool discard){
   Admitted=false;Ready=null;
   // discard marks Current failed; Fail passes false because it has already done so.
   if(discard&&Current!=null){Current.Failed=true;Current.Complete=false;}
   Plugin.Suspend();
  }
  private static Source Fresh(Origin kind){
   // Every fresh source discards the previous one and its recovery pair, and draws the next Nonce.
   Retire(true);recoverySource=null;recoveryWorld=null;ReadinessDiagnostic.BeginSource();
   Current=new Source{Kind=kind,Nonce=++next,Thread=Plugin.GameThread,Menu=Menu};
   return Current;
  }
  private static void Fail(Source s){
   // Only the current source can fail; a call for a stale source is ignored.
   if(s!=null&&s==Current){ReadinessDiagnostic.Failure(s,Head);s.Failed=true;s.Complete=false;Retire(false);}
  }
  private static void Fail(Source s,Scope site){
   // The leaving scope is reported first, and Fail then reports Head as well.
   if(s==Current)ReadinessDiagnostic.Failure(s,site);
   Fail(s);
  }
  /// <summary>
  /// call is the offset the parent last marked, so a child is accepted only when entered from that
  /// exact point; for example, Parent(parent,0x6002599,291) needs the enclosing 0x6002599 scope's
  /// Last to be 291.
  /// </summary>
  private static bool Parent(Scope p,int token,int call){return p!=null&&p.Source==Current&&!p.Invalid&&p.Token==token&&p.Last==call;}
  private static bool Controller(Source s,object value){
   if(s==null||!Raw.Exact(value,"SaveLoadController")||!Raw.Alive(value)||!Raw.Alive(s.Menu)||Raw.Get(s.Menu,"saveLoad")!=value)return false;
   string path=Path.GetFullPath((string)Raw.Get(value,"savedGameLocation"));
   // The first accepted controller and the full path of its savedGameLocation are bound to the
   // source, and later calls must present the same object and path.
   if(s.Controller==null){s.Controller=value;s.Directory=path;}
   return s.Controller==value&&s.Directory==path;
  }
  internal static Scope Enter(int token,object instance,object[] args){
   Scope parent=Head;World neutral=null;
   // The neutral world is taken before any Fresh call, because Fresh retires admission and clears
   // the recovery pair that TakeReady and RecoveryTake read.
   if(parent==null&&Plugin.OnThread&&(token==0x6000762||token==0x600075E))neutral=TakeReady()??RecoveryTake();
   // Args are cloned so later checks see the values as they were at entry; null becomes an empty
   // array.
   Scope c=new Scope{Token=token,Instance=instance,Args=args==null?new object[0]:(object[])args.Clone(),Parent=parent};
   // The scope is pushed before any check so Leave can pop it, even when it is invalid.
   Head=c;
   if(!Plugin.OnThread){c.Invalid=true;Retire(true);return c;}
   ReadinessDiagnostic.Enter(token);
   // Bootstrap is cleared on entry and set again only by a matching Leave.
   if(token==0x6002452){Bootstrap=false;Retire(true);return c;}
   if(token==0x600245C||token==0x60026E1){Retire(true);return c;}
   try {
    // New and File sources may start only at top level after a valid bootstrap.
    if(token==0x6002599){c.Source=Fresh(Origin.New);if(!Bootstrap||parent!=null||!Raw.Exact(instance,"ESI.StartPanel")||!Raw.Alive(instance))c.Invalid=true;}
    else if(token==0x6000758){c.Source=Fresh(Origin.File);if(!Bootstrap||parent!=null||c.Args.Length!=1||!(c.Args[0] is int)||!Controller(c.Source,instance))c.Invalid=true;}
    else if(token==0x6000762){if(Parent(parent,0x6002599,291)&&Current.Kind==Origin.New)c.Source=Current;else if(neutral!=null&&parent==null){c.Source=Fresh(Origin.Save);c.Source.Human=neutral.Human;c.Source.NeutralWorld=neutral;}
     // Nested under 0x6002599 at offset 291, the call joins that New source. At top level it needs
     // a neutral world and starts a Save source that takes that world's human.
     if(c.Source==null||!Controller(c.Source,instance))c.Invalid=true;
    }else if(token==0x600075E){if(Parent(parent,0x60026FF,100)&&parent.Birth!=null)c.Source=Current;else if(neutral!=null&&parent==null){c.Source=Fresh(Origin.Save);c.Source.Human=neutral.Human;c.Source.NeutralWorld=neutral;}
     // A nested 0x600075E call must pass -2 as its argument.
     if(c.Source==null||c.Args.Length!=1||!(c.Args[0] is int)||!Controller(c.Source,instance))c.Invalid=true;if(!c.Invalid&&parent!=null&&(int)c.Args[0]!=-2)c.Invalid=true;
    }else if(Hooks.Factory(token)){
     // Each factory token has its own required parent token and offset.
     c.Source=Current;bool ok=token==0x6000766?Parent(parent,0x600075E,6916):token==0x6000763?Parent(parent,0x6000762,2):Parent(parent,0x60026DB,384);
     if(!ok||c.Source==null||!Controller(c.Source,instance))c.Invalid=true;
     // 0x600075A needs the arguments false and a SaveGameData on a File source; that data is
     // stored and must pass SafeData.
     if(token==0x600075A){if(c.Args.Length!=2||!(c.Args[0] is bool)||(bool)c.Args[0]||!Raw.Exact(c.Args[1],"SaveGameData")||Current.Kind!=Origin.File)c.Invalid=true;
      else {
       c.Source.Data=c.Args[1];if(!SafeData(c.Source.Data))c.Invalid=true;
      }
     }
    }else if(Hooks.Iterator(token)){
     Birth b;
     // An iterator with no Birth fails the current source, while one born under an older source
     // only invalidates this scope.
     if(!births.TryGetValue(instance,out b)){c.Invalid=true;Fail(Current);return c;}if(b.Source!=Current){c.Invalid=true;return c;}
     c.Birth=b;c.Source=b.Source;
     // Top-level calls are allowed, but nested ones must come from the factory's expected parent
     // offset.
     bool ok=parent==null||(b.Factory==0x6000763&&Parent(parent,0x6000762,7)
      ||b.Factory==0x6000766&&Parent(parent,0x600075E,6921)
      ||b.Factory==0x600075A&&Parent(parent,0x60026DB,389));
     // The iterator must already be confirmed by its factory's Leave, and its live state must
     // equal the last verified State.
     if(!ok||b.Disposed||b.Terminal||!b.Confirmed||b.State!=(int)Raw.Get(instance,"<>1__state")||!NodeCurrent(b))c.Invalid=true;
    }
    // Scopes is counted even for invalid scopes so that the decrement in Leave stays balanced.
    if(c.Source!=null){c.Source.Scopes++;if(c.Source.Failed||c.Source.Thread!=Plugin.GameThread)c.Invalid=true;}
    if(c.Invalid)Fail(c.Source??Current);
   }catch{c.Invalid=true;Fail(c.Source??Current);}
   return c;
  }
  private static bool SafeData(object data){return Raw.Exact(data,"SaveGameData")&&!Raw.Flag(data,"inArena")&&!Raw.Flag(data,"ironManModeSetting")&&!Raw.Flag(data,"gameOverSpectate")&&!Raw.Flag(data,"spectateOnly");}
  private static bool NodeCurrent(Birth b){
   if(!Controller(b.Source,b.Controller)||Raw.Get(b.Iterator,"<>4__this")!=b.Controller)return false;
   if(b.Factory==0x600075A)return Raw.Get(b.Iterator,"_data")==b.Data&&!Raw.Flag(b.Iterator,"_isDefault")&&SafeData(b.Data);
   // For 0x6000758, _index equals Index through State 2 and Index+1 afterwards; for example, Index
   // 4 at State 3 needs _index 5.
   if(b.Factory==0x6000758)return (int)Raw.Get(b.Iterator,"_index")==(b.State<=2?b.Index:b.Index+1);
   return b.Factory!=0x6000766||(int)Raw.Get(b.Iterator,"_index")==b.Index;
  }
  internal static void Born(object iterator,int token){
   // Only the scope running the factory itself may record a birth.
   Scope parent=Head;if(parent==null||parent.Token!=token||parent.Source==null||parent.Invalid||(!Hooks.Factory(token)&&token!=0x6000758))return;
   int expected=token==0x6000763?0x60026FF:token==0x600075A?0x60026E7:token==0x6000758?0x60026DB:0x600270B;
   // Each scope may hold one birth, and the iterator's type must be the declaring type of the
   // method NativeContract returns for that factory.
   if(parent.Birth!=null||iterator==null||iterator.GetType()!=NativeContract.Method(expected).DeclaringType){parent.Invalid=true;Fail(parent.Source);return;}
   Birth b=new Birth{Iterator=iterator,Source=parent.Source,Factory=token,State=0,Controller=parent.Instance};
   if(token==0x6000758||token==0x6000766)b.Index=(int)parent.Args[0];
   if(token==0x600075A)b.Data=parent.Args[1];
   parent.Birth=b;births.Add(iterator,b);parent.Source.Births.Add(b);
  }
  internal static void Human(object human){Scope c=Head;if(c==null||c.Source!=Current||c.Invalid)return;
   // Under 0x60026E7 the human comes from Published instead.
   if(c.Token==0x60026E7)return;
   // A second, different human within one source fails it.
   if(!Raw.Exact(human,"Player")||!Raw.Flag(human,"humanOwned")||(c.Source.Human!=null&&c.Source.Human!=human)){c.Invalid=true;Fail(c.Source);return;}c.Source.Human=human;}
  internal static void Published(){Scope c=Head;if(c==null||c.Token!=0x60026E7||c.Invalid||c.Source!=Current)return;
   // The data's humanPlayer must be human-owned and the same object as the static
   // AgeOfGladiators.HumanPlayer.
   object human=Raw.Get(c.Birth.Data,"humanPlayer");if(!Raw.Exact(human,"Player")||!Raw.Flag(human,"humanOwned")||Raw.Static("AgeOfGladiators","HumanPlayer")!=human){Fail(c.Source);return;}
   c.Source.Human=human;}
  /// <summary>
  /// Only one snapshot is allowed per source; a second one fails it.
  /// </summary>
  internal static void Snapshot(object data){Scope c=Head;if(c!=null&&c.Token==0x600075E&&c.Source!=null&&!c.Invalid){if(c.Source.Snapshot!=null||!Raw.Exact(data,"SaveGameData"))Fail(c.Source);else c.Source.Snapshot=data;}}
  /// <summary>
  /// Indices 1 to 3 map to fixed names, and other indices map to a three-digit number three lower;
  /// for example, 5 gives save_002.dat.
  /// </summary>
  internal static string FileName(int index){return index==3?"save_ms.dat":index==2?"save_as.dat":index==1?"save_qs.dat":"save_"+(index-3).ToString("D3")+".dat";}
  internal static void PathRead(string path){Scope c=Head;if(c==null||c.Source==null||c.Invalid)return;
   try{string full=Path.GetFullPath(path);String expected;
    // 0x60026DB expects the file for Index+1, and 0x600075E the file for its argument+4, so
    // argument 1 gives save_002.dat and the nested -2 gives save_as.dat.
    if(c.Token==0x60026DB){if(c.Birth==null)return;expected=Path.GetFullPath(Path.Combine(c.Source.Directory,FileName(c.Birth.Index+1)));}
    else if(c.Token==0x600075E){expected=Path.GetFullPath(Path.Combine(c.Source.Directory,FileName((int)c.Args[0]+4)));}else return;
    // The first matching path becomes the source's file, and any later different path fails it.
    if(full!=expected||Path.GetDirectoryName(full)!=c.Source.Directory.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar))Fail(c.Source);
    else if(c.Source.File==null)c.Source.File=full;else if(c.Source.File!=full)Fail(c.Source);
   }catch{Fail(c.Source);}
  }
  internal static void Mark(int token,int offset){Scope c=Head;
   // A mark whose token differs from the innermost scope's fails the current source.
   if(c==null||c.Token!=token){Fail(Current);return;}
   // This is checked before Last is updated, so offset 9334 counts as the null path only when the
   // previous mark was 9271 and 9256, 9261, 9266 and 9271 were all seen.
   if(token==0x60026E7&&offset==9334&&c.Last==9271&&c.Birth!=null&&c.Source==Current&&!c.Invalid&&!c.Source.Failed&&c.Birth.Source==Current&&Seen(c,9256,9261,9266,9271))c.Birth.MessagesNullPath=true;
   ReadinessDiagnostic.Mark(token,offset);
   c.Last=offset;c.Seen.Add(offset);if(c.Birth!=null)c.Birth.Seen.Add(offset);}
  private static bool Seen(Scope c,params int[] required){foreach(int offset in required)if(!c.Seen.Contains(offset))return false;return true;}
  private static bool Seen(Birth b,params int[] required){foreach(int offset in required)if(!b.Seen.Contains(offset))return false;return true;}
  private static bool MessagesComplete(Birth b){
   if(!Seen(b,8980,8985,9256,9261,9266,9271,9334))return false;
   // On the null path, offsets 9273 and 9329 must never have been marked; otherwise 9273, 9298,
   // 9303 and 9329 are all required.
   return b.MessagesNullPath ? !b.Seen.Contains(9273)&&!b.Seen.Contains(9329) : Seen(b,9273,9298,9303,9329);
  }
  /// <summary>
  /// tail is false when an inner scope was left open; Head still returns to this scope's parent.
  /// </summary>
  internal static void Leave(Scope c,bool normal,bool result,object returned){if(c==null||c.Closed)return;c.Closed=true;bool tail=Head==c;Head=c.Parent;
   if(c.Token==0x6002452){Bootstrap=tail&&normal&&c.Last==140&&Raw.Alive(c.Instance)&&c.Instance==Raw.Static("ESI.MainMenuCanvas","inst");if(Bootstrap)Menu=c.Instance;else Menu=null;return;}
   // The counter is decremented for stale sources too, but only the current source is judged.
   Source s=c.Source;if(s==null)return;s.Scopes--;if(s!=Current)return;
   try{
    if(!tail||!normal||c.Invalid||s.Failed){Fail(s,c);return;}
    if(c.Token==0x6002599){s.NewEnd=c.Last==296&&Seen(c,22,247,253,291);if(!s.NewEnd)Fail(s,c);}
    else if(c.Token==0x6000762){s.WrapperEnd=c.Last==13&&Seen(c,2,7);if(!s.WrapperEnd)Fail(s,c);}
    else if(c.Token==0x600075E){s.SaveEnd=c.Last==6927&&Seen(c,30,156,162,644,6902,6908,6916,6921)&&s.File!=null&&SafeData(s.Snapshot)&&Raw.Get(s.Snapshot,"humanPlayer")==s.Human;if(!s.SaveEnd)Fail(s,c);}
    else if(Hooks.Factory(c.Token) || c.Token==0x6000758){
     Birth b=c.Birth;int terminal=c.Token==0x600075A?27:c.Token==0x6000763?13:20;
     // A factory is confirmed only when it returns its own born iterator, still at state 0, from
     // its terminal offset.
     if(c.Last!=terminal||b==null||b.Iterator!=returned||(int)Raw.Get(returned,"<>1__state")!=0||!NodeCurrent(b))Fail(s,c);else b.Confirmed=true;
     // The 0x6000766 iterator's Index must equal the parent 0x600075E argument plus four, matching
     // the file that PathRead expects.
     if(c.Token==0x6000766&&b!=null){Scope p=c.Parent;if(p==null||b.Index!=(int)p.Args[0]+4)Fail(s,c);}
    }else if(Hooks.Iterator(c.Token)){
     Birth b=c.Birth;if(b==null||b.Disposed){Fail(s,c);return;}
     if(result){int actual=(int)Raw.Get(b.Iterator,"<>1__state");
      // A true result must advance the state along one listed transition; for example, 0x60026DB
      // goes from 0 to 1 at offset 65 and then from 1 to 2 at 129.
      bool state=c.Token==0x60026DB?(b.State==0&&actual==1&&c.Last==65)||(b.State==1&&actual==2&&c.Last==129):c.Token==0x60026FF?(b.State==0&&actual==1&&c.Last==74):c.Token==0x600270B?(b.State==0&&actual==1&&c.Last==105):(b.State==0&&actual==1&&c.Last==978)||(b.State==1&&actual==2&&c.Last==9129)||(b.State==2&&actual==2&&c.Last==9129)||((b.State==1&&actual==3||b.State==2&&actual==3)&&c.Last==9194)||(b.State==3&&actual==4&&c.Last==9221)||(b.State==4&&actual==5&&c.Last==9248);
      if(!state)Fail(s,c);else {b.Yields++;b.State=actual;}
     }else{
      // A false result ends the iterator, which must stop at its terminal offset with the required
      // offsets seen and, where listed, the expected yield count.
      bool end=c.Token==0x60026DB?(c.Last==396&&Seen(b,65,129,327,361,374,384)&&b.Yields==2&&s.File!=null):c.Token==0x60026E7?(c.Last==9471&&Seen(b,949,8939,9194,9221,9248)&&MessagesComplete(b)&&s.Human!=null):c.Token==0x60026FF?(c.Last==120&&Seen(b,74,100,114)&&b.Yields==1):(c.Last==1152&&Seen(b,105,1104,1111,1126,1146)&&b.Yields==1);
      if(!end)Fail(s,c);else{b.Terminal=true;if(c.Token==0x60026DB)s.LoadEnd=true;else if(c.Token==0x60026E7)s.ChildEnd=true;else if(c.Token==0x60026FF)s.AutoEnd=true;else s.ListEnd=true;}
     }
    }
    // File sources need the load and child iterators finished. The others need the save and list
    // ones, and New also needs its start, wrapper and auto steps.
    s.Complete=!s.Failed&&s.Scopes==0&&s.Human!=null&&(s.Kind==Origin.File?s.LoadEnd&&s.ChildEnd:s.SaveEnd&&s.ListEnd&&(s.Kind!=Origin.New||(s.NewEnd&&s.WrapperEnd&&s.AutoEnd)));
    // Every iterator born under the source must be confirmed, terminal and not disposed.
    foreach(Birth b in s.Births)if(!b.Confirmed||!b.Terminal||b.Disposed)s.Complete=false;
   }catch{Fail(s,c);}
  }
  /// <summary>
  /// Disposing an unfinished iterator of the current source fails that source.
  /// </summary>
  internal static void Disposed(object iterator){Birth b;if(births.TryGetValue(iterator,out b)&&b.Source==Current&&!b.Terminal){b.Disposed=true;Fail(b.Source);}}
  internal static World TakeReady(){
   if(!Plugin.OnThread||!Admitted||Current==null||!Current.Complete||Current.Failed||Head!=null)return null;
   World observed=World.Take(Current.Human,Current.Controller,true);
   // The world is re-taken on each call and returned only if it still equals Ready with the same
   // menu and directory.
   return Ready!=null&&Ready.Same(observed)&&observed.Menu==Current.Menu&&observed.Directory==Current.Directory?observed:null;}
  internal static void Frame(){
   // stage records how far the frame got and is always reported by the finally block.
   if(!Plugin.OnThread)return;int stage=0;
   try{
    // Once admitted, each frame re-checks the world and retires on any difference.
    if(Admitted){stage=4;if(TakeReady()==null)Retire(true);return;}
    stage=1;if(Current==null||!Current.Complete||Current.Failed||Head!=null||Plugin.Pending)return;
    stage=2;World observed=World.Take(Current.Human,Current.Controller,true);if(observed==null||observed.Menu!=Current.Menu||observed.Directory!=Current.Directory)return;
    // Admission needs NativeContract intact and Plugin.MarkReady to agree after
    // Projects.SourceReady has run.
    stage=3;if(!NativeContract.Intact()){Fail(Current);return;}Projects.SourceReady(Current,observed);if(Plugin.MarkReady()){Ready=observed;Admitted=true;stage=4;}
   }finally{ReadinessDiagnostic.Observe(stage,stage==2?World.DiagnosticStage:0);}
  }
 }
}
