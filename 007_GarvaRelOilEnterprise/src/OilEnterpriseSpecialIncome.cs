/*
 * Takes a reflected snapshot of the running single-player game and rewrites the IL of some game
 * methods so that balance and report stores, and some stream reads, go through checking helpers.
 * World.Take collects the game objects and bank thresholds, and World.Pure re-reads every one of
 * them and rejects any change, a different thread, active networking, or anything other than
 * exactly one type-0 player. EffectContext.Current adds the ledger, admission ticket, deadline and
 * bank checks to that. Stores' before-hooks throw unless the store being made is exactly the
 * planned one, and its after-hooks confirm the stored value, balance first and then report.
 * Readers replaces stream calls in loading methods with helpers that set thread-static flags and
 * tie MemoryStreams to the active Wave, retiring the Wave when the source does not match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Wire = GarvaRel.Modules;
namespace GarvaRel.OilEnterprise
{
/// <summary>
/// Holds object references read once by Take, so that Pure can later re-read each one from its
/// source and compare it with Raw.Same.
/// </summary>
internal sealed class World
{
    internal object Control, Game, Player, HQ, Selected, Scenario, BaseScenario, Pump, Mcp, Time, Report, ReportSum;
    /// <summary>
    /// Balance is copied at capture time. Warning and Shutdown are scenario floats widened to
    /// double, and Bank compares them back against fresh float reads.
    /// </summary>
    internal double Balance, Warning, Shutdown;
    internal int Thread;
    /// <summary>
    /// Returns null if game, player, HQ or base scenario is missing, or if the new snapshot already
    /// fails Pure.
    /// </summary>
    internal static World Take()
    {
        World w=new World();w.Thread=System.Threading.Thread.CurrentThread.ManagedThreadId;
        w.Control=Raw.Static(Bindings.Type("IndustryModel.dll","IndustryModel.GameControl"),"_i");
        w.Game=Raw.Field(w.Control,"game");if (w.Game==null) return null;
        w.Player=Raw.Auto(w.Game,"CurrentPlayer");w.HQ=Raw.Auto(w.Game,"HQ");w.Selected=Raw.Auto(w.Game,"CurrentCompany");w.Time=Raw.Field(w.Game,"tc");
        // A scid of "custom" selects the customsc field and any other value selects sc. Pure makes
        // the same choice again, so a scid change shows up as a mismatch.
        w.Scenario=Raw.Field(w.Game,"scenario");w.BaseScenario=Raw.Field(w.Scenario,(string)Raw.Field(w.Scenario,"scid")=="custom"?"customsc":"sc");
        if (w.Player==null||w.HQ==null||w.BaseScenario==null) return null;
        w.Pump=Raw.Static(Bindings.Type("Assembly-CSharp.dll","TimeController"),"inst");w.Mcp=Raw.Static(Bindings.Type("Assembly-CSharp.dll","MCP"),"i");
        w.Report=Raw.Field(w.HQ,"crep");w.ReportSum=Raw.Field(w.Report,"sum");w.Balance=(double)Raw.Field(w.HQ,"_balance");
        w.Warning=(float)Raw.Auto(w.BaseScenario,"AccountBankWarning");w.Shutdown=(float)Raw.Auto(w.BaseScenario,"AccountBankShutdown");
        return w.Pure()?w:null;
    }
    /// <summary>
    /// Pure is false when the calling thread differs from the capturing one, when a core reference
    /// is null or has been replaced, or when any form of networking is present.
    /// </summary>
    internal bool Pure()
    {
        if (Thread!=System.Threading.Thread.CurrentThread.ManagedThreadId||Control==null||Game==null||HQ==null||Player==null||Pump==null||Mcp==null) return false;
        if (!(Raw.Same(Raw.Static(Bindings.Type("IndustryModel.dll","IndustryModel.GameControl"),"_i"),Control)&&Raw.Same(Raw.Field(Control,"game"),Game)&&Raw.Same(Raw.Auto(Game,"CurrentPlayer"),Player)&&Raw.Same(Raw.Auto(Game,"HQ"),HQ)&&Raw.Same(Raw.Auto(Game,"CurrentCompany"),Selected))) return false;
        if (!Raw.Same(Raw.Field(Game,"tc"),Time)) return false;
        // The game's network flag, a NetworkTools manager, or an active Unity NetworkClient or
        // NetworkServer each make the snapshot invalid.
        if ((bool)Raw.Field(Game,"IsNetworkGame")||Raw.Static(Bindings.Type("IndustryModel.dll","IndustryModel.Tool.NetworkTools"),"manager")!=null) return false;
        if ((bool)Raw.Static(Bindings.Type("UnityEngine.Networking.dll","UnityEngine.Networking.NetworkClient"),"s_IsActive")||(bool)Raw.Static(Bindings.Type("UnityEngine.Networking.dll","UnityEngine.Networking.NetworkServer"),"s_Active")) return false;
        // The pump must still be TimeController.inst and share the game's tc, and MCP.i must still
        // point its tc at that pump.
        if (!(Raw.Same(Raw.Static(Bindings.Type("Assembly-CSharp.dll","TimeController"),"inst"),Pump)&&Raw.Same(Raw.Field(Pump,"tc"),Time)&&Raw.Same(Raw.Static(Bindings.Type("Assembly-CSharp.dll","MCP"),"i"),Mcp))||!Raw.Same(Raw.Field(Mcp,"tc"),Pump)) return false;
        if (!(Raw.Same(Raw.Field(HQ,"owner"),Player)&&HQ.GetType()==Bindings.Type("IndustryModel.dll","IndustryModel.Data.MainCompany"))||!Raw.Same(Raw.Field(Game,"scenario"),Scenario)) return false;
        // Counts player entries whose type field is 0. For example, two such entries, or one entry
        // that is not Player, make Pure false.
        int people=0;bool own=false;
        foreach (object t in (IEnumerable)Raw.Field(Game,"players")) { if (Convert.ToInt32(Raw.Field(t,"type"))==0) { people++; own|=Raw.Same(t,Player);} }
        if (people!=1||!own) return false;
        // HQ must still appear in the game's companies list, and the report, its sum and the base
        // scenario must be unchanged.
        bool companyListed=false;foreach (object o in (IEnumerable)Raw.Field(Game,"companies")) if (Raw.Same(o,HQ)) companyListed=true;
        return companyListed&&Raw.Same(Raw.Field(HQ,"crep"),Report)&&Raw.Same(Raw.Field(Report,"sum"),ReportSum)&&Raw.Same(Raw.Field(Scenario,(string)Raw.Field(Scenario,"scid")=="custom"?"customsc":"sc"),BaseScenario);
    }
    /// <summary>
    /// True only when all four values are finite, both the current Balance and the planned
    /// after-value are strictly above both thresholds, bankWatchLevel is 0, and the thresholds are
    /// unchanged. With Warning -10000 and Shutdown -20000, a Balance of 5000 and an after-value of
    /// 7000 pass, while an after-value of -15000 fails because it is not above Warning.
    /// </summary>
    internal bool Bank(double after)
    {
        return Raw.Finite(Balance)&&Raw.Finite(after)&&Raw.Finite(Warning)&&Raw.Finite(Shutdown)&&Balance>Warning&&Balance>Shutdown
         && after>Warning&&after>Shutdown&&(int)Raw.Field(HQ,"bankWatchLevel")==0
         && (float)Raw.Auto(BaseScenario,"AccountBankWarning")==Warning && (float)Raw.Auto(BaseScenario,"AccountBankShutdown")==Shutdown;
    }
}
/// <summary>
/// Per-effect state: the planned balance and report values before and after the effect, plus flags
/// set as each store is confirmed.
/// </summary>
internal sealed class EffectContext
{
    internal World World;
    internal Wave Wave;
    internal long Epoch;
    internal Wire.AdmissionTicket Ticket;
    internal Wire.EngineBridge Bridge;
    internal double Before,After,ReportBefore,ReportAfter;
    /// <summary>
    /// ReportExisted records whether the key was already in the summary. BalanceStored and
    /// ReportStored are set only by the after-hooks.
    /// </summary>
    internal bool ReportExisted,BalanceStored,ReportStored;
    internal string Key="specialincome";
    /// <summary>
    /// Every store hook calls this, so a snapshot change, an expired or stale ticket, or a failing
    /// bank check blocks the store.
    /// </summary>
    internal bool Current()
    {
        return NativeHooks.Source.Pure(Wave,Epoch)&&World.Pure()&&Bridge.IsAdmissionCurrent(Ticket)&&Ticket!=null
          &&Stopwatch.GetTimestamp()<=Ticket.Deadline&&World.Bank(After);
    }
}
internal static class Stores
{
    /// <summary>
    /// Thread-static, so only stores on the thread that set it are checked. While it is null the
    /// before-hooks return and the after-hooks do nothing.
    /// </summary>
    [ThreadStatic]internal static EffectContext Current;
    static HarmonyMethod H(string n){return new HarmonyMethod(typeof(Stores).GetMethod(n,BindingFlags.Static|BindingFlags.NonPublic));}
    internal static void Install(Harmony h)
    {
        foreach(int id in new[]{707,600})
        {
            // Each method id gets the same transpiler, registered in Bindings.Allowed and then
            // applied as the only patch.
            MethodBase m=Bindings.Get("IndustryModel.dll",id);Bindings.Allowed.Add(m,new[]{(MethodInfo)null,(MethodInfo)null,H("Transform").method,(MethodInfo)null});
            h.Patch(m,null,null,H("Transform"));
        }
    }
    /// <summary>
    /// Throws unless the owner is the HQ, no balance store has happened yet, the live balance still
    /// equals Before, and the offered value is finite and equals After. It also throws when the
    /// offered value is not above Before. With Before 1000 and After 1250, an offered 1250 passes
    /// and an offered 1000 throws.
    /// </summary>
    internal static void BeforeBalance(object owner,double offered)
    {
        EffectContext c=Current;if(c==null)return;
        if(!(c.Current()&&Raw.Same(owner,c.World.HQ)&&!c.BalanceStored&&(double)Raw.Field(owner,"_balance")==c.Before&&offered==c.After&&Raw.Finite(offered))||offered<=c.Before)
          throw new InvalidOperationException("Balance primitive fence");
    }
    /// <summary>
    /// Confirms that the field now holds After and marks the balance as stored, which BeforeReport
    /// requires.
    /// </summary>
    internal static void AfterBalance(){EffectContext c=Current;if(c!=null){if(!((double)Raw.Field(c.World.HQ,"_balance")==c.After))throw new InvalidOperationException("Balance store witness");c.BalanceStored=true;}}
    /// <summary>
    /// Requires the balance store first, so the balance store must come before the report store.
    /// The dictionary must be ReportSum, the key must be Key, the key's presence must match
    /// ReportExisted, an existing value must equal ReportBefore, and the balance must still be
    /// After.
    /// </summary>
    internal static void BeforeReport(object dictionary,string key,double offered)
    {
        EffectContext c=Current;if(c==null)return;IDictionary d=dictionary as IDictionary;
        if(!(c.Current()&&c.BalanceStored&&!c.ReportStored&&Raw.Same(dictionary,c.World.ReportSum)&&key==c.Key&&offered==c.ReportAfter&&Raw.Finite(offered)
          && d!=null && d.Contains(key)==c.ReportExisted && (!c.ReportExisted || (double)d[key]==c.ReportBefore))||!((double)Raw.Field(c.World.HQ,"_balance")==c.After))
          throw new InvalidOperationException("Report primitive fence");
    }
    internal static void AfterReport(){EffectContext c=Current;if(c!=null){IDictionary d=(IDictionary)c.World.ReportSum;if(!d.Contains(c.Key)||!((double)d[c.Key]==c.ReportAfter))throw new InvalidOperationException("Report store witness");c.ReportStored=true;}}
    /// <summary>
    /// Walks the body alongside its recorded offsets and replaces each anchor instruction with a
    /// checked sequence. Method 707 must yield exactly one anchor and method 600 exactly two,
    /// otherwise the patch throws.
    /// </summary>
    static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> input,MethodBase __originalMethod,ILGenerator generator)
    {
        List<CodeInstruction> body=Bindings.View(input,__originalMethod);BoundMethod bound=Bindings.Specs[__originalMethod];
        int accepted=0;
        for(int i=0;i<body.Count;i++)
        {
            CodeInstruction ins=body[i];int offset=bound.Offsets[i];
            // stfld consumes owner then value, so value is stored into 'after' first and owner
            // second. Both are passed to BeforeBalance, reloaded for the original stfld, and then
            // AfterBalance runs.
            if(bound.Id==707&&offset==18)
            {
                FieldInfo f=ins.operand as FieldInfo;if(ins.opcode!=OpCodes.Stfld||f==null||f.Name!="_balance")throw new InvalidOperationException("Balance anchor");
                LocalBuilder after=generator.DeclareLocal(typeof(double)),owner=generator.DeclareLocal(f.DeclaringType);
                CodeInstruction capture=new CodeInstruction(OpCodes.Stloc,after);Bindings.Transfer(ins,capture);yield return capture;
                yield return new CodeInstruction(OpCodes.Stloc,owner);
                yield return new CodeInstruction(OpCodes.Ldloc,owner);
                yield return new CodeInstruction(OpCodes.Ldloc,after);
                yield return new CodeInstruction(OpCodes.Call,typeof(Stores).GetMethod("BeforeBalance",BindingFlags.Static|BindingFlags.NonPublic));
                yield return new CodeInstruction(OpCodes.Ldloc,owner);
                yield return new CodeInstruction(OpCodes.Ldloc,after);
                yield return ins;
                yield return new CodeInstruction(OpCodes.Call,typeof(Stores).GetMethod("AfterBalance",BindingFlags.Static|BindingFlags.NonPublic));
                accepted++;continue;
            }
            // Add and set_Item both consume dictionary, key and value, so the locals are popped in
            // reverse, handed to BeforeReport, and reloaded for the original call.
            if(bound.Id==600&&(offset==22||offset==48))
            {
                MethodInfo m=ins.operand as MethodInfo;if(ins.opcode!=OpCodes.Callvirt||m==null||(m.Name!="Add"&&m.Name!="set_Item"))throw new InvalidOperationException("Report anchor");
                LocalBuilder value=generator.DeclareLocal(typeof(double)),key=generator.DeclareLocal(typeof(string)),dictionary=generator.DeclareLocal(m.DeclaringType);
                CodeInstruction capture=new CodeInstruction(OpCodes.Stloc,value);Bindings.Transfer(ins,capture);yield return capture;
                yield return new CodeInstruction(OpCodes.Stloc,key);yield return new CodeInstruction(OpCodes.Stloc,dictionary);
                yield return new CodeInstruction(OpCodes.Ldloc,dictionary);yield return new CodeInstruction(OpCodes.Ldloc,key);yield return new CodeInstruction(OpCodes.Ldloc,value);
                yield return new CodeInstruction(OpCodes.Call,typeof(Stores).GetMethod("BeforeReport",BindingFlags.Static|BindingFlags.NonPublic));
                yield return new CodeInstruction(OpCodes.Ldloc,dictionary);yield return new CodeInstruction(OpCodes.Ldloc,key);yield return new CodeInstruction(OpCodes.Ldloc,value);
                yield return ins;yield return new CodeInstruction(OpCodes.Call,typeof(Stores).GetMethod("AfterReport",BindingFlags.Static|BindingFlags.NonPublic));
                accepted++;continue;
            }
            yield return ins;
        }
        if(accepted!=(bound.Id==707?1:2))throw new InvalidOperationException("Missing primitive anchor");
    }
}
internal static class Readers
{
    [ThreadStatic]internal static bool MemoryCopyGood,InternalBytesSame,ClosedAccepted;
    /// <summary>
    /// Not thread-static. SteamStream and LocalStream add entries, and CloseReader removes them.
    /// </summary>
    static readonly Dictionary<Stream,Wave> accepted=new Dictionary<Stream,Wave>();
    /// <summary>
    /// Carry SteamRead's outcome to the next SteamStream call on the same thread, which clears
    /// them.
    /// </summary>
    [ThreadStatic]static bool steamReadGood;[ThreadStatic]static byte[] steamBytes;
    /// <summary>
    /// Captured by Transform at the method-641 anchor, so that transform must run before SteamRead
    /// is called.
    /// </summary>
    static MethodInfo fileRead;
    static readonly HashSet<MethodBase> Combined=new HashSet<MethodBase>();
    static HarmonyMethod H(string n){return new HarmonyMethod(typeof(Readers).GetMethod(n,BindingFlags.Static|BindingFlags.NonPublic));}
    /// <summary>
    /// Only records the anchor methods. Applies lets other code ask whether a method belongs to
    /// this set.
    /// </summary>
    internal static void Install(Harmony h)
    {
        string[][] anchors=new[]{new[]{"Assembly-CSharp.dll","689"},new[]{"Assembly-CSharp.dll","691"},new[]{"Assembly-CSharp.dll","641"},new[]{"IndustryModel.dll","85"},new[]{"IndustryModel.dll","80"}};
        foreach(string[] m in anchors){Combined.Add(Bindings.Get(m[0],int.Parse(m[1])));}
    }
    internal static bool Applies(MethodBase m){return Combined.Contains(m);}
    /// <summary>
    /// Sets MemoryCopyGood only when the ledger is on this thread and the top stack entry's Route
    /// is 689, and leaves it untouched otherwise. A 64-byte buffer read at offset 0 with count 64
    /// returning 64 sets it true, while a return of 60 sets it false.
    /// </summary>
    internal static int CopyMemory(MemoryStream stream,byte[] buffer,int offset,int count)
    {
        int read=stream.Read(buffer,offset,count);Ledger ledger=NativeHooks.Source;
        if(ledger!=null&&ledger.OnThread&&ledger.Stack.Count>0&&ledger.Stack[ledger.Stack.Count-1].Route==689)MemoryCopyGood=read==count&&count>0&&offset==0&&buffer.Length==count;return read;
    }
    /// <summary>
    /// The flag requires the exact bytes of the active Wave's NewBytes, a serialized Wave, and a
    /// non-empty array.
    /// </summary>
    internal static MemoryStream InternalStream(byte[] bytes)
    {
        Ledger ledger=NativeHooks.Source;Wave w=ledger==null?null:ledger.Active;
        InternalBytesSame=w!=null&&Raw.Same(bytes,w.NewBytes)&&w.NewSerialized&&bytes!=null&&bytes.Length!=0;
        return new MemoryStream(bytes);
    }
    /// <summary>
    /// Succeeds only when the full requested length was read into an array of exactly that length.
    /// </summary>
    internal static int SteamRead(string path,byte[] bytes,int length)
    {
        int read=(int)fileRead.Invoke(null,new object[]{path,bytes,length});
        steamBytes=bytes;steamReadGood=read==length&&length>0&&bytes!=null&&bytes.Length==length;
        return read;
    }
    /// <summary>
    /// With an active Wave on this thread, the stream is tied to it only if the preceding SteamRead
    /// succeeded on these same bytes. Otherwise the Wave is retired.
    /// </summary>
    internal static MemoryStream SteamStream(byte[] bytes)
    {
        MemoryStream stream=new MemoryStream(bytes);
        Ledger ledger=NativeHooks.Source;
        if(ledger!=null&&ledger.OnThread&&ledger.Active!=null)
        {
          if(steamReadGood&&Raw.Same(steamBytes,bytes))accepted[stream]=ledger.Active;else ledger.Retire(ledger.Active);
        }
        steamReadGood=false;steamBytes=null;return stream;
    }
    /// <summary>
    /// Retires the active Wave when the reader's ReadFile delegate targets a method other than 641,
    /// or when the stream was never tied to a Wave. A null delegate falls through to the second
    /// check.
    /// </summary>
    internal static void AcceptStream(MemoryStream stream)
    {
        Ledger ledger=NativeHooks.Source;if(ledger==null||ledger.Stack.Count==0)return;
        object reader=ledger.Stack[ledger.Stack.Count-1].Owner;Delegate d=Raw.Field(reader,"ReadFile") as Delegate;
        if(d!=null&&d.Method!=Bindings.Get("Assembly-CSharp.dll",641)){ledger.Retire(ledger.Active);return;}
        if(!accepted.ContainsKey(stream))
        {
            ledger.Retire(ledger.Active);
        }
    }
    internal static MemoryStream LocalStream(byte[] bytes)
    {
        MemoryStream stream=new MemoryStream(bytes);
        Ledger ledger=NativeHooks.Source;
        if(ledger!=null&&ledger.OnThread&&ledger.Active!=null&&bytes!=null&&bytes.Length!=0)accepted[stream]=ledger.Active;return stream;
    }
    /// <summary>
    /// Closes the stream first. The flag is true only if the stream was tied to the currently
    /// active Wave, and the entry is removed in every case.
    /// </summary>
    internal static void CloseReader(Stream stream)
    {
        stream.Close();Ledger ledger=NativeHooks.Source;Wave w=null;
        ClosedAccepted=ledger!=null&&ledger.OnThread&&accepted.TryGetValue(stream,out w)&&Raw.Same(w,ledger.Active);
        accepted.Remove(stream);
    }
    /// <summary>
    /// Each anchor becomes a static call to a helper whose parameters match the original
    /// instruction's stack inputs. Unlike Stores.Transform, no anchor count is checked, and
    /// unmatched offsets pass through unchanged.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transform(List<CodeInstruction> body,MethodBase m)
    {
        int id=Bindings.Specs[m].Id;BoundMethod b=Bindings.Specs[m];
        for(int i=0;i<body.Count;i++)
        {
            CodeInstruction ins=body[i];int offset=b.Offsets[i];string helper=null;
            if(id==689&&offset==75){MethodInfo read=ins.operand as MethodInfo;if(read==null||read.Name!="Read"||read.DeclaringType!=typeof(MemoryStream))throw new InvalidOperationException("Memory copy anchor");helper="CopyMemory";}
            if(id==691&&offset==27){if(ins.opcode!=OpCodes.Newobj)throw new InvalidOperationException("Internal reader anchor");helper="InternalStream";}
            if(id==641&&offset==51){fileRead=ins.operand as MethodInfo;if(fileRead==null||fileRead.Name!="FileRead")throw new InvalidOperationException("Steam reader anchor");helper="SteamRead";}
            if(id==641&&offset==58)helper="SteamStream";
            if(id==85&&offset==28)helper="CloseReader";
            if(id==80&&offset==45)helper="LocalStream";
            if(helper!=null){ins.opcode=OpCodes.Call;ins.operand=typeof(Readers).GetMethod(helper,BindingFlags.Static|BindingFlags.NonPublic);}
            yield return ins;
        }
    }
}
}
