using System; using System.Diagnostics; using System.Reflection; using System.Threading;
using BepInEx; using BepInEx.Bootstrap; using GarvaRel.Access; using HarmonyLib;
namespace GarvaRel.Modules.House {
 /// <summary>
 /// The start: verifies the contract, binds the hooked methods by token, installs NativeHooks under
 /// the one allowed id and opens the bridge, which the game manager's hooked call pumps. Execute
 /// acts on the owners of the money and fuel store sites through HouseRules.
 /// </summary>
 [BepInPlugin(Id,"Lanrenix House Flipper Singleplayer",Version),BepInProcess("HouseFlipper.exe")]
 public sealed class Plugin:BaseUnityPlugin{
  internal const string Id="lanrenix.houseflipper.singleplayer",Version="0.1.0";
  /// <summary>
  /// The store sites: money at 100683426 offset 2 and 100683491 offset 6, fuel at 100794959 offsets
  /// 17 and 31. Execute writes the member the first site of each stores to.
  /// </summary>
  internal const int MoneyToken=100683426,MoneyOffset=2,OtherMoneyToken=100683491,FuelToken=100794959,FuelOffset=17;
  internal static Plugin Instance; internal static int MainThread; internal static bool Verified;
  internal static readonly object EffectGate=new object();
  internal EngineBridge Bridge; Harmony harmony; readonly Stopwatch clock=Stopwatch.StartNew(); long lastPump=-1;
  internal static bool OnThread{get{return Thread.CurrentThread.ManagedThreadId==MainThread;}}
  /// <summary>
  /// Install stops part-way at a taken target, so any failure unpatches what was patched.
  /// </summary>
  void Awake(){Instance=this;MainThread=Thread.CurrentThread.ManagedThreadId;try{Contract.Verify();Verified=true;NativeIdentity.Bind(typeof(Code.GameManagers.GameManager).Assembly.ManifestModule);harmony=new Harmony(Id);NativeHooks.Install(harmony);if(!NativeHooks.Intact())throw new InvalidOperationException("Hook state differs after install.");Bridge=new EngineBridge("houseflipper",Execute,Stop,Mode,Diagnostic,false,EffectGate);Logger.LogInfo("Hooks installed; the bridge waits for the game manager.");}catch(Exception e){Close(true);Logger.LogError("House Flipper disabled: "+e.GetType().Name+": "+e.Message);}}
  /// <summary>
  /// Called after the game manager's hooked call; a hook state that no longer matches closes the
  /// bridge.
  /// </summary>
  internal void Pump(Frame frame){var b=Bridge;if(b==null||!OnThread)return;if(!NativeHooks.Intact()){Fault(new InvalidOperationException("Hook state changed."));return;}lastPump=clock.ElapsedMilliseconds;b.Pump();}
  internal void Fault(Exception e){Logger.LogError("House Flipper hook fault: "+e.Message);Close(false);}
  /// <summary>
  /// Records the owner of a store site: the money sites give the budget, the fuel site the fuel.
  /// </summary>
  internal void Store(int token,int offset,object owner){if(!OnThread||owner==null)return;if(token==MoneyToken||token==OtherMoneyToken)Source.Budget=owner;else if(token==FuelToken)Source.Fuel=owner;}
  static bool Foreign(){foreach(var id in Chainloader.PluginInfos.Keys)if(id!=Id)return true;return false;}
  /// <summary>
  /// No hook here tells a menu or a mail order apart, so both count as absent; the age is the time
  /// since the last pump.
  /// </summary>
  internal PlayMode Mode(){bool schema=Verified&&Bridge!=null&&NativeHooks.Intact();int players=Source.Profile==null?0:1;return HouseRules.Mode(schema,Foreign(),OnThread,Source.Budget!=null&&ReferenceEquals(Source.Budget,Source.Profile),Source.Started,Source.Head!=null,false,Source.Budget!=null,false,Source.LiveManagers(),players,lastPump<0?-1:clock.ElapsedMilliseconds-lastPump);}
  internal Reply Execute(Request r){
   if(r.Type=="hello"||r.Type=="read")return Snapshot();
   if(r.Type=="action"&&r.Id=="money"){var owner=Source.Budget;if(owner==null)throw new InvalidOperationException("Kein Profilgeld gesehen.");var m=StoreMember(MoneyToken,MoneyOffset);double target=HouseRules.Target(Convert.ToDouble(Read(m,owner)),r.Operation,r.Amount);Write(m,owner,Convert.ChangeType(target,Kind(m)));if(!HouseRules.Confirmed(Convert.ToDouble(Read(m,owner)),target))throw new InvalidOperationException("Profilgeld nicht bestätigt.");}
   else if(r.Type=="action"&&r.Id=="refuel"){var owner=Source.Fuel;if(owner==null)throw new InvalidOperationException("Kein Tank gesehen.");var m=StoreMember(FuelToken,FuelOffset);if(!HouseRules.FuelValid(Convert.ToSingle(Read(m,owner))))throw new InvalidOperationException("Tankstand nicht plausibel.");Write(m,owner,1f);if(!HouseRules.FuelFull(Convert.ToSingle(Read(m,owner))))throw new InvalidOperationException("Tank nicht bestätigt.");}
   else throw new ArgumentException("Unbekannte Aktion.");
   return Snapshot();}
  Reply Snapshot(){return new Reply{Version=Version,Capabilities=new[]{"money","refuel"}};}
  /// <summary>
  /// The member the instruction at a store site writes: a field (stfld) or a property setter (call
  /// or callvirt), resolved in the bound method's closed form.
  /// </summary>
  internal static MemberInfo StoreMember(int token,int offset){var m=NativeHooks.Closed(NativeIdentity.Methods[token]);var il=m.GetMethodBody().GetILAsByteArray();if(offset+5>il.Length)throw new InvalidOperationException("Store site moved.");int operand=BitConverter.ToInt32(il,offset+1);Type[] ta=m.DeclaringType.IsGenericType?m.DeclaringType.GetGenericArguments():null,ma=m.IsGenericMethod?m.GetGenericArguments():null;if(il[offset]==0x7D)return m.Module.ResolveField(operand,ta,ma);if(il[offset]==0x28||il[offset]==0x6F){var s=m.Module.ResolveMethod(operand,ta,ma);if(s.Name.StartsWith("set_",StringComparison.Ordinal)){var p=s.DeclaringType.GetProperty(s.Name.Substring(4),BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);if(p!=null)return p;}}throw new InvalidOperationException("Store site changed.");}
  static Type Kind(MemberInfo m){var f=m as FieldInfo;return f!=null?f.FieldType:((PropertyInfo)m).PropertyType;}
  static object Read(MemberInfo m,object owner){var f=m as FieldInfo;return f!=null?f.GetValue(owner):((PropertyInfo)m).GetValue(owner,null);}
  static void Write(MemberInfo m,object owner,object value){var f=m as FieldInfo;if(f!=null)f.SetValue(owner,value);else((PropertyInfo)m).SetValue(owner,value,null);}
  internal void Stop(){}
  void Diagnostic(string line){try{Logger.LogInfo(line);}catch{}}
  void Close(bool unpatch){var b=Bridge;Bridge=null;if(b!=null)b.Dispose();if(unpatch){try{if(harmony!=null)harmony.UnpatchSelf();}catch{}harmony=null;NativeHooks.Plan.Clear();}}
  void OnDestroy(){Close(true);if(Instance==this)Instance=null;}
 }
}
