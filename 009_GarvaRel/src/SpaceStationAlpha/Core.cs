/*
 * Runs a single-player plugin that first checks the game and loader files against SHA-256 digests
 * and confirms where assemblies and plugins are loaded from. It then installs Harmony hooks and
 * serves read and credit-add requests through an EngineBridge. Source keeps a main-thread stack of
 * hooked call scopes, the current load (Wave) and its save runs, and bumps Epoch whenever the
 * active load is retired or replaced, or a save starts or fails. Plugin.Pump caches a credits
 * snapshot only when an outermost, fully normal scope finishes on a pure load. Execute re-checks
 * that purity, the admission ticket and three counters around the hooked call, and retires the
 * load on any failure.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;
using Newtonsoft.Json;

namespace GarvaRel.SpaceStationAlpha {
/// <summary>
/// Maps paths relative to the game root to SHA-256 digests written as 64 uppercase hex characters.
/// Ordinal keys make the lookups in Verify case-sensitive, while SamePath compares paths ignoring
/// case.
/// </summary>
internal static class NativeFiles{
internal static readonly Dictionary<string,string>Originals=new Dictionary<string,string>(StringComparer.Ordinal){
{"SpaceStationAlpha.exe","861EADB300823754BE4D50CDB46A1AF4864BE401C1757C555CC759F4004C539A"},
{"SpaceStationAlpha_Data/Mono/mono.dll","12F369453C9AA5B33B58CBC89850EE690BFC764EEBFD8F9E78DC3205693CABB6"},
{"SpaceStationAlpha_Data/Managed/Assembly-CSharp.dll","120E6951B1FC76696344B18BFE709F72D2D11FAA8DD3077CED6976AE705ADA2E"},
{"SpaceStationAlpha_Data/Managed/UnityEngine.dll","96007BE7D84E5D5242869525CF951DF805E9939A5890FCACB527F9DDA60F3C43"},
{"SpaceStationAlpha_Data/mainData","2977C7A9882F4882083CB73869F5C311DF50D22A843590FB2E3C99DA700A7E6A"},
{"SpaceStationAlpha_Data/Managed/Assembly-CSharp-firstpass.dll","B7505658E9BF15D9B3FED71E55D5276F2DC80FF9F90561E5949B513D5E0BCD4B"},
{"SpaceStationAlpha_Data/Managed/Vectrosity.dll","DE7C8AEA96DDB783F8AC95C0F4C8ED1288E5541CAEA454145B3254D398D616D6"},
{"SpaceStationAlpha_Data/Managed/mscorlib.dll","44E4F83612D6D2D8C7D50BB599B126C40D2ED66836000F6A49A571F068F52AA9"},
{"SpaceStationAlpha_Data/Managed/System.dll","0820B4461DE20BE5B7CEA74A0A58F83980A19B869E770349564F6D495CB46890"},
{"SpaceStationAlpha_Data/Managed/System.Core.dll","BBCB53FF8BD6801B8F445CA9783F0BA32D024924D91E7B971E070164F86F89F6"},
{"SpaceStationAlpha_Data/Managed/System.Xml.dll","811D8E671BD5055CC254E6808705C9A078F0D25B32C528E7492CD3B0142D8793"},
{"SpaceStationAlpha_Data/Plugins/CSteamworks.dll","21DA08ACE79C2443067180EC7EFCF5358D21D79E2BEFA8FFE217541EDF02ACF1"},
{"SpaceStationAlpha_Data/Plugins/steam_api.dll","025A1FD2B3E81A1A3D474B1707E3696CBC1A0FF2DEE65C4F74B186E688F01EC9"}};
internal static readonly Dictionary<string,string>Libraries=new Dictionary<string,string>(StringComparer.Ordinal){
{"BepInEx/core/0Harmony.dll","1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031"},
{"BepInEx/core/0Harmony20.dll","C755A5AB2712915A32F9A850D580A8C1B70FF1653BC76600F2767AA8FFCCC663"},
{"BepInEx/core/BepInEx.dll","8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70"},
{"BepInEx/core/BepInEx.Harmony.dll","00C8F2AC48593E4D45CE4EB26CE4E68B18113C5C489B38B8BF0850F65830D601"},
{"BepInEx/core/BepInEx.Preloader.dll","55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F"},
{"BepInEx/core/HarmonyXInterop.dll","7CE1342D3AFA0334B59A3E38C0AED15E162B9ABE9D46F95F34BE44AF47F3B493"},
{"BepInEx/core/Mono.Cecil.dll","7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6"},
{"BepInEx/core/Mono.Cecil.Mdb.dll","5896D1898F616701FFF18F3B2C71E6B844D2390EF9F41E1C5FCCCE8CB27C698E"},
{"BepInEx/core/Mono.Cecil.Pdb.dll","174DB44A067F58561510AF746F3CAEB032037762C57A31C8D9EE32DB25174984"},
{"BepInEx/core/Mono.Cecil.Rocks.dll","54AC539FB5DDC8B44C0E9ACD0FCB7324F89D1A072EDF8EBC1B06DD691E3D3927"},
{"BepInEx/core/MonoMod.RuntimeDetour.dll","40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C"},
{"BepInEx/core/MonoMod.Utils.dll","9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9"},
{"BepInEx/plugins/Lanrenix/Newtonsoft.Json.dll","0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2"}};
/// <summary>
/// Throws at the first problem, so a clean return means every check passed. File.OpenRead throws if
/// a listed file is absent. After the digests, it checks that this assembly and the JSON library
/// were loaded from their expected plugin paths. It checks that any loaded assembly whose name
/// matches a Managed or core entry came from that entry's path. Finally it checks that no other DLL
/// exists anywhere under the plugins folder.
/// </summary>
internal static void Verify(string root){
foreach(Dictionary<string,string>h in new[]{Originals,Libraries})foreach(KeyValuePair<string,string>m in h)
using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())
using(FileStream stream=File.OpenRead(Path.Combine(root,m.Key)))
if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")!=m.Value)throw new InvalidOperationException("File mismatch: "+m.Key);
string module=Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/GarvaRel.SpaceStationAlpha.dll"));
string json=Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/Newtonsoft.Json.dll"));
if(!SamePath(typeof(NativeFiles).Assembly.Location,module)||!SamePath(typeof(JsonConvert).Assembly.Location,json))throw new InvalidOperationException("Loaded module/JSON location mismatch");
foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()){
// For example, a loaded assembly named System.Core becomes "System.Core.dll". That name is looked
// up under both the Managed and the core prefixes, and only the matching entry is checked.
string n=a.GetName().Name+".dll";
string dataRelative="SpaceStationAlpha_Data/Managed/"+n;
string loaderRelative="BepInEx/core/"+n;
if(Originals.ContainsKey(dataRelative)&&!SamePath(a.Location,Path.Combine(root,dataRelative)))throw new InvalidOperationException("Loaded dependency location mismatch");
if(Libraries.ContainsKey(loaderRelative)&&!SamePath(a.Location,Path.Combine(root,loaderRelative)))throw new InvalidOperationException("Loaded dependency location mismatch");
}
foreach(string path in Directory.GetFiles(Path.Combine(root,"BepInEx/plugins"),"*.dll",SearchOption.AllDirectories))
{
string f=Path.GetFileName(path);
if(!SamePath(path,module)&&!SamePath(path,json))throw new InvalidOperationException("Foreign plugin");
}
}
/// <summary>
/// Returns false for a null or empty first path, as with an assembly that has no Location.
/// Otherwise it compares the full paths ignoring case.
/// </summary>
internal static bool SamePath(string a,string b){return !string.IsNullOrEmpty(a)&&string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}
}
[BepInPlugin("lanrenix.spacestationalpha.singleplayer","Lanrenix Space Station Alpha","0.1.0")]
public sealed class Plugin:BepInEx.BaseUnityPlugin{
	private Harmony harmony;
	internal EngineBridge Bridge;
	internal Source Source;
	internal World CurrentWorld;
	internal Reply Cached;
	/// <summary>
	/// Once Cleanup sets terminal, Mode reports Unknown and both pumps do nothing. bridgeEpoch
	/// holds the admission epoch that the next TryMarkReady must present.
	/// </summary>
	bool terminal;long bridgeEpoch;
	/// <summary>
	/// The order matters. Source is built on the main thread so that later OnThread checks match.
	/// Hooks receive Source and the pump delegates before any patch is installed, and the bridge is
	/// created only after Bindings.Intact confirms the install. Any failure runs Cleanup and logs,
	/// which leaves the plugin inactive.
	/// </summary>
	void Awake(){
	try{
		// IntPtr.Size of 4 means a 32-bit process.
		if(IntPtr.Size!=4||typeof(object).Assembly.GetName().Version.Major!=2)throw new InvalidOperationException("Supported x86/CLR2 required");
		if(!Bootstrap.Verify(Path.Combine(Paths.GameRootPath,"BepInEx/config/BepInEx.cfg")))throw new InvalidOperationException("Selected CFG required");
		NativeFiles.Verify(Paths.GameRootPath);
		Bindings.Initialize();
		Source=new Source(System.Threading.Thread.CurrentThread.ManagedThreadId);
		Hooks.Source=Source;
		Hooks.Pump=Pump;
		Hooks.BusyPump=BusyPump;
		harmony=new Harmony("lanrenix.spacestationalpha.singleplayer");
		Stores.Install(harmony);
		Hooks.Install(harmony);
		if(!Bindings.Intact())throw new InvalidOperationException("Hook install incomplete");
		Bridge=new EngineBridge("spacestationalpha",Execute,Stop,Mode,null,true,null);
		bridgeEpoch=Bridge.AdmissionEpoch;
		Source.Retired=Retired;
		Source.SaveStarted=delegate(){Bridge.BeginOrdinarySave();};
	}catch(Exception error){Cleanup();Logger.LogError(error);}
}
/// <summary>
/// Runs on a failed Awake and again from OnDestroy. Each method in Bindings.Allowed is unpatched
/// under this plugin's Harmony id, and a failure on one method does not stop the rest.
/// </summary>
void Cleanup(){
terminal=true;
Stop();
if(Bridge!=null)Bridge.Dispose();
if(harmony!=null)
foreach(System.Reflection.MethodBase method in Bindings.Allowed.Keys)
try{harmony.Unpatch(method,HarmonyPatchType.All,"lanrenix.spacestationalpha.singleplayer");}catch{}
CurrentWorld=null;Cached=null;
}
void OnDestroy(){Cleanup();}
internal void Stop(){Stores.Current=null;}
/// <summary>
/// Source.Retire calls this when the active load is retired. It drops the world and snapshot, then
/// suspends the bridge and keeps the new epoch for the next ready mark.
/// </summary>
void Retired(){
	CurrentWorld=null;Cached=null;
	if(Bridge!=null)bridgeEpoch=Bridge.SuspendUntilReady(null);
}
/// <summary>
/// Returns SinglePlayer only when the cached world belongs to the active, non-retired load and the
/// world is still pure. Otherwise it returns Loading.
/// </summary>
internal PlayMode Mode(){
	if(terminal||Source==null)return PlayMode.Unknown;
	return CurrentWorld!=null&&Source.Active!=null&&!Source.Active.Bad&&object.ReferenceEquals(CurrentWorld.Wave,Source.Active)&&CurrentWorld.Pure()?PlayMode.SinglePlayer:PlayMode.Loading;
}
/// <summary>
/// Acts only for an outermost, full, normal scope with an empty stack, on the active load, whose
/// owner is that load's Gm. Epoch is read before the snapshot is taken, so a retire during the
/// snapshot makes Source.Pure fail and nothing is cached. Any exception retires the load.
/// </summary>
internal void Pump(Scope s){
	if(terminal||Bridge==null||s==null||!s.Outer||!s.Full||!s.Normal||Source.Stack.Count!=0||!object.ReferenceEquals(s.Wave,Source.Active)||!object.ReferenceEquals(s.Owner,s.Wave.Gm))return;
	try{
	World world=World.Take(s.Wave);if(world==null)return;
	long epoch=Source.Epoch;var snap=Snapshot(world);
	if(!Source.Pure(s.Wave,epoch)||!world.Pure())return;
	CurrentWorld=world;Cached=snap;if(!Bridge.AdmissionReady)Bridge.TryMarkReady(bridgeEpoch);Bridge.EndOrdinarySave();Bridge.Pump();
	}catch{Source.Retire(s.Wave);}
}
/// <summary>
/// Uses the same gate as Pump, but it also needs an existing world and snapshot. It only drives the
/// bridge queue and never refreshes Cached.
/// </summary>
internal void BusyPump(Scope s){
if(terminal||Bridge==null||CurrentWorld==null||Cached==null||s==null||!s.Outer||!s.Full||!s.Normal||Source.Stack.Count!=0||!object.ReferenceEquals(s.Wave,Source.Active)||s.Wave.Bad||!object.ReferenceEquals(s.Owner,CurrentWorld.Gm)||!CurrentWorld.Pure())return;
Bridge.Pump();
}
/// <summary>
/// Unboxes the Gm "credits" field as int and stores it as a double under the single capability key.
/// </summary>
internal static Reply Snapshot(World w){return new Reply{Version="0.1.0",Capabilities=new[]{"credits-add"},Values=new Dictionary<string,double>{{"credits-add",(int)Raw.Field(w.Gm,"credits")}}};}
internal Reply Execute(Request r){
// Returns a copy of the cached values dictionary, so callers cannot alter Cached.Values.
if(r.Type=="hello"||r.Type=="read"){
if(CurrentWorld==null||Cached==null||!CurrentWorld.Pure()||Source.Active==null||Source.Active.Bad||!object.ReferenceEquals(CurrentWorld.Wave,Source.Active))throw new InvalidOperationException("No current source");
return new Reply{Version=Cached.Version,Capabilities=Cached.Capabilities,Values=new Dictionary<string,double>(Cached.Values)};
}
// Amount must be a whole number from 1 to Int32.MaxValue. For example, 2.5 fails the Truncate
// test, 0 fails the lower bound, and NaN fails Finite.
if(r.Type!="change"||r.Id!="credits-add"||(r.Operation!="Add"&&r.Operation!="add")||!Raw.Finite(r.Amount)||r.Amount<1||r.Amount>Int32.MaxValue||r.Amount!=Math.Truncate(r.Amount))throw new InvalidOperationException("Positive Int32 amount required");
// Captures world, load and epoch once, so every later check compares against the same state.
var world=CurrentWorld;var wave=Source.Active;long epoch=Source.Epoch;
// Source.Pure is false while a save run is open, or after a failed run with no later good one, so
// this reports busy.
if(world==null||!Source.Pure(wave,epoch)||!world.Pure())throw new SaveBusyException();
if(!Bindings.Intact())throw new InvalidOperationException("Native hook drift");
var ctx=new EffectContext{World=world,Wave=wave,Epoch=epoch,Ticket=r.AcceptedTicket,Bridge=Bridge,Amount=(int)r.Amount,Before=(int)Raw.Field(world.Gm,"credits"),Total=(int)Raw.Field(world.Stats,"m_nTotalDollarsEarned"),Session=(int)Raw.Field(world.Stats,"m_nSessionDollarsEarned")};
// Throws OverflowException before anything changes if any counter would overflow. For example,
// Before 2147483000 plus Amount 1000 throws.
checked{int a=ctx.Before+ctx.Amount,b2=ctx.Total+ctx.Amount,c=ctx.Session+ctx.Amount;}
// The context reaches Stores.Current only through the bridge's guarded commit, and only after
// state, ticket and counters are re-checked.
if(!world.EngineCurrent()||!ctx.Current()||!ctx.Values()||!Bridge.TryCommitGuarded(r.AcceptedTicket,delegate(){Stores.Current=ctx;}))throw new InvalidOperationException("Expired current action");
try{
	Bindings.Invoke("Assembly-CSharp.dll",501,world.Gm,new object[]{ctx.Amount,null});
	// Phase must reach 4. Values then expects credits, total and session to have each risen by
	// Amount.
	var after=Snapshot(world);if(!world.EngineCurrent()||!ctx.Current()||!ctx.Values()||ctx.Phase!=4)throw new InvalidOperationException("Partial action, never replay");
	// On any failure the load is retired so it is not reused. The finally block always clears
	// Stores.Current.
	after.Result=checked(ctx.Before+ctx.Amount);Cached=after;return after;
}catch{Source.Retire(wave);throw;}finally{Stores.Current=null;}
}
}
internal static class Raw{
static readonly Dictionary<string,FieldInfo> fields=new Dictionary<string,FieldInfo>();
internal static object Field(object owner,string name){if(owner==null)return null;return F(owner.GetType(),name).GetValue(owner);}
internal static object Static(Type type,string name){return F(type,name).GetValue(null);}
/// <summary>
/// Caches by assembly-qualified type name plus field name. It walks base types with DeclaredOnly,
/// so private fields declared on a base class are found. If no type in the chain declares the
/// field, it throws MissingFieldException.
/// </summary>
internal static FieldInfo F(Type type,string name){string key=type.AssemblyQualifiedName+"/"+name;FieldInfo f;if(fields.TryGetValue(key,out f))return f;for(Type t=type;t!=null;t=t.BaseType){f=t.GetField(name,BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);if(f!=null){fields.Add(key,f);return f;}}throw new MissingFieldException(type.FullName,name);}
/// <summary>
/// Reads the backing field of an auto-property with the given name.
/// </summary>
internal static object Auto(object owner,string name){return Field(owner,"<"+name+">k__BackingField");}
internal static bool Same(object a,object b){return object.ReferenceEquals(a,b);}
internal static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
}
/// <summary>
/// Bad marks a retired load, and Ready sets Live. Ready compares Readers, Misc and the EOF and
/// header flags, and Parents and Saves hold the scopes and save runs tied to this load.
/// </summary>
internal sealed class Wave{internal long Birth,Complete;internal object Gm,Loader,Holder,Iterator;internal string Path;internal bool Bad,New,TemplateClosed,Terminal,Live;internal int Readers,Misc;internal bool CountEOF,DataEOF,Header;internal readonly List<Scope> Parents=new List<Scope>();internal readonly List<SaveRun> Saves=new List<SaveRun>();}
internal sealed class SaveRun{internal Wave Wave;internal object Loader,Writer;internal string Path;internal long Birth,Failure;internal bool Closed,Normal,Failed;internal readonly List<Scope> Parents=new List<Scope>();}
internal sealed class Scope{internal int Id;internal object Owner;internal Wave Wave;internal SaveRun Save;internal Scope Parent;internal long Birth;internal bool Normal,Ended,Caught,Terminal,Full,Outer;}
internal sealed class Source{
/// <summary>
/// Clock only increases and stamps Birth, Complete and Failure values. Hosts maps each owner to its
/// latest scope entered with id 477.
/// </summary>
internal readonly int Thread;internal long Clock,Epoch;internal Wave Active;internal Action Retired,SaveStarted;internal readonly List<Scope> Stack=new List<Scope>();internal readonly Dictionary<object,Scope> Hosts=new Dictionary<object,Scope>();
internal Source(int thread){Thread=thread;}
internal bool OnThread{get{return Thread==System.Threading.Thread.CurrentThread.ManagedThreadId;}}
/// <summary>
/// An outermost scope takes Active as its load, and a nested scope inherits its parent's load. Id
/// 477 registers the owner as a host and clears the load. Id 555 keeps the load only when the owner
/// is that load's Gm.
/// </summary>
internal Scope Enter(int id,object owner){
if(!OnThread)throw new InvalidOperationException("Main thread required");
Scope parent=Stack.Count==0?null:Stack[Stack.Count-1];
Scope s=new Scope{Id=id,Owner=owner,Parent=parent,Wave=parent==null?Active:parent.Wave,Birth=++Clock,Outer=parent==null};Stack.Add(s);
if(id==477){Hosts[owner]=s;s.Wave=null;}
if(id==555&&(s.Wave==null||!Raw.Same(owner,s.Wave.Gm)))s.Wave=null;
return s;
}
/// <summary>
/// Epoch moves only when the retired load is the active one. Retire(null) while Active is null also
/// bumps Epoch and fires Retired, as happens on the first Birth.
/// </summary>
internal void Retire(Wave w){if(w!=null)w.Bad=true;if(Raw.Same(w,Active)){Epoch++;if(Retired!=null)Retired();}}
internal bool Host(object gm,bool duringStart){
Scope s;if(gm==null||!Hosts.TryGetValue(gm,out s))return false;
// A host counts once its 477 scope ended normally. During start, it also counts while that scope
// is still open and neither ended nor caught.
return(s.Normal&&s.Ended)||(duringStart&&Stack.Contains(s)&&!s.Ended&&!s.Caught);
}
/// <summary>
/// Retires the previous load before replacing it, so Epoch rises twice. Open 581 and 477 scopes
/// with the same owner are attached to the new load.
/// </summary>
internal Wave Birth(Scope s,object gm,object loader,string path,bool isNew){
Retire(Active);
Wave w=new Wave{Birth=++Clock,Gm=gm,Loader=loader,Path=path,New=isNew};Active=w;Epoch++;
s.Wave=w;w.Parents.Add(s);
foreach(Scope other in Stack)if(other!=s&&((other.Id==581&&Raw.Same(other.Owner,gm))||(other.Id==477&&Raw.Same(other.Owner,gm)))){other.Wave=w;w.Parents.Add(other);}
return w;
}
/// <summary>
/// After a load goes Live, no new parents are recorded, so Ready's parent check is not widened
/// later.
/// </summary>
internal void Parent(Scope s,Wave w){if(w==null)return;s.Wave=w;if(!w.Live&&!w.Parents.Contains(s))w.Parents.Add(s);}
/// <summary>
/// Starts a run only for the active, non-retired load whose loader matches and whose loader "gm"
/// field is the load's Gm. The Epoch bump makes any in-flight EffectContext fail Current.
/// </summary>
internal void BeginSave(Scope s,object loader,string path){
Wave w=Active;if(w==null||w.Bad||!Raw.Same(w.Loader,loader)||!Raw.Same(Raw.Field(loader,"gm"),w.Gm))return;
s.Wave=w;var run=new SaveRun{Wave=w,Loader=loader,Path=path,Birth=++Clock};foreach(Scope p in Stack)if(Raw.Same(p.Wave,w))run.Parents.Add(p);
s.Save=run;w.Saves.Add(run);Epoch++;if(SaveStarted!=null)SaveStarted();
}
internal bool Leave(Scope s,Exception error){
// Normal must already be true on entry. It stays true only if the scope was on top, no error was
// passed and nothing was caught.
if(s==null)return false;bool top=Stack.Count>0&&Raw.Same(Stack[Stack.Count-1],s);s.Ended=true;s.Normal=s.Normal&&top&&error==null&&!s.Caught;Stack.Remove(s);
// An abnormal scope fails the save runs it parented. If it parented none, its whole load is
// retired instead.
if(!s.Normal){
bool saved=false;
if(s.Wave!=null)foreach(SaveRun run in s.Wave.Saves)if(run.Parents.Contains(s)){run.Failed=true;run.Failure=++Clock;saved=true;}
if(saved){if(Raw.Same(s.Wave,Active)){Epoch++;if(SaveStarted!=null)SaveStarted();}}
else Retire(s.Wave);
}
if(s.Save!=null&&s.Id==759){s.Save.Normal=s.Normal&&s.Save.Closed;if(!s.Save.Normal&&!s.Save.Failed){s.Save.Failed=true;s.Save.Failure=++Clock;}}
if(s.Wave!=null&&s.Id!=555)s.Wave.Complete=++Clock;
// Returns true only for an outermost, full, normal 555 scope whose load passes Ready.
return s.Id==555&&s.Outer&&s.Full&&s.Normal&&Ready(s);
}
internal static bool Parents(List<Scope>ps){foreach(Scope p in ps)if(!p.Ended||!p.Normal)return false;return true;}
/// <summary>
/// Any unfailed run that is not normal, or has an unfinished parent, keeps the load busy. After
/// failures, a good run born after the latest failure is required. For example, run A fails at
/// clock 10, and run B born at 12 and normal clears busy; without B the load stays busy.
/// </summary>
internal bool Busy(Wave w){
if(w==null)return true;
long reset=0;
foreach(SaveRun r in w.Saves){
if(r.Failed)reset=Math.Max(reset,r.Failure);
else if(!r.Normal||!Parents(r.Parents))return true;
}
if(reset==0)return false;
foreach(SaveRun r in w.Saves)if(!r.Failed&&r.Birth>reset&&r.Normal&&Parents(r.Parents))return false;
return true;
}
/// <summary>
/// s.Birth must exceed w.Complete, so the scope began after every other scope on the load had
/// finished. This is the only place Live is set.
/// </summary>
internal bool Ready(Scope s){Wave w=Active;if(!OnThread||Stack.Count!=0||w==null||w.Bad||!Raw.Same(s.Wave,w)||!Raw.Same(s.Owner,w.Gm)||s.Birth<=w.Complete||!w.Terminal||w.Misc!=1||w.Readers!=2||!w.Header||!w.CountEOF||!w.DataEOF||!Parents(w.Parents)||!Host(w.Gm,false)||Busy(w))return false;w.Live=true;return true;}
internal bool Pure(Wave w,long epoch){return OnThread&&w!=null&&Raw.Same(w,Active)&&!w.Bad&&w.Live&&Epoch==epoch&&Stack.Count==0&&!Busy(w);}
}
internal sealed class EffectContext{
internal World World;internal Wave Wave;internal long Epoch;internal AdmissionTicket Ticket;internal EngineBridge Bridge;
internal int Amount,Before,Total,Session;internal int Phase;
/// <summary>
/// Ticket is dereferenced only after IsAdmissionCurrent, and the ticket's Deadline is compared with
/// the raw Stopwatch timestamp.
/// </summary>
internal bool Current(){return Hooks.Source.Pure(Wave,Epoch)&&World.Pure()&&Bridge.IsAdmissionCurrent(Ticket)&&Ticket!=null&&Stopwatch.GetTimestamp()<=Ticket.Deadline;}
/// <summary>
/// Phase 0 expects all three counters unchanged. Phase 1 expects credits raised by Amount, phase 2
/// also the total, and phase 3 or higher also the session. For example, with Before 100, Amount 50
/// and Phase 2, credits must be 150, total must be Total+50 and session must be unchanged.
/// </summary>
internal bool Values(){return(int)Raw.Field(World.Gm,"credits")==checked(Before+(Phase>0?Amount:0))&&(int)Raw.Field(World.Stats,"m_nTotalDollarsEarned")==checked(Total+(Phase>1?Amount:0))&&(int)Raw.Field(World.Stats,"m_nSessionDollarsEarned")==checked(Session+(Phase>2?Amount:0));}
}
}
