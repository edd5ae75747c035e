/*
 * BepInEx plugin that checks its runtime, installs the hooks, and offers one action through an
 * EngineBridge: adding money to the game's HQ balance. Awake wires the Ledger and the Pump
 * callbacks into NativeHooks; any failure sets terminal and unpatches. After an outer Scope of the
 * active Wave finishes, Pump takes a fresh World, caches a Snapshot and lets the bridge handle
 * requests. Execute answers reads from Cached and performs an add by invoking a native method
 * while Stores.Current holds an EffectContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;

namespace GarvaRel.OilEnterprise {
[BepInPlugin("lanrenix.oilenterprise.singleplayer","Lanrenix Oil Enterprise","0.1.1")]
public sealed class Plugin : BaseUnityPlugin {
    internal EngineBridge Bridge;
    internal Ledger Source;
    internal World CurrentWorld;
    internal Reply Cached;
    Harmony harmony;
    bool terminal;
    long bridgeEpoch;
    void Awake() {
        try {
            // Requires a 32-bit process on a runtime whose core library version is 2.
            if (IntPtr.Size != 4 || typeof(object).Assembly.GetName().Version.Major != 2) throw new InvalidOperationException("Supported x86/CLR2 required");
            if (!Bootstrap.Verify(Path.Combine(Paths.GameRootPath, "BepInEx/config/BepInEx.cfg"))) throw new InvalidOperationException("Selected CFG required");
            NativeFiles.Verify(Paths.GameRootPath);
            Bindings.Initialize();
            Source = new Ledger(Thread.CurrentThread.ManagedThreadId);
            NativeHooks.Source = Source;
            NativeHooks.Pump = Pump;
            NativeHooks.BusyPump = BusyPump;
            harmony = new Harmony("lanrenix.oilenterprise.singleplayer");
            Stores.Install(harmony);
            Readers.Install(harmony);
            NativeHooks.Install(harmony);
            // Checked after all three installers have run.
            if (!Bindings.Intact()) throw new InvalidOperationException("Hook installation incomplete");
            Bridge = new EngineBridge("oilenterprise",Execute,Stop,Mode,null,true,null);
            // The epoch saved here is passed to TryMarkReady; Retired replaces it with the one
            // SuspendUntilReady returns.
            bridgeEpoch = Bridge.AdmissionEpoch;
            Source.SourceRetired = Retired;
            Source.SaveStarted = delegate { Bridge.BeginOrdinarySave(); };
        } catch (Exception ex) { terminal = true; Cleanup(); Logger.LogError(ex); }
    }
    void Cleanup() {
        terminal = true;
        if (Bridge != null) Bridge.Dispose();
        // Removes only this plugin id's patches. Errors are ignored so that one failed unpatch
        // does not stop the rest.
        if (harmony != null) foreach (MethodBase method in Bindings.Allowed.Keys) { try { harmony.Unpatch(method,HarmonyPatchType.All,"lanrenix.oilenterprise.singleplayer"); } catch { } }
        CurrentWorld = null;
    }
    void OnDestroy() { Cleanup(); }
    internal void Stop() { Stores.Current = null; }
    void Retired() { CurrentWorld = null; Cached = null; if (Bridge != null) bridgeEpoch = Bridge.SuspendUntilReady(null); }
    internal PlayMode Mode() {
        if (terminal || Source == null || Source.Foreign) return PlayMode.Unknown;
        // SinglePlayer requires a pure World for the active Wave's game on a Wave that is not Bad;
        // every other case reports Loading.
        return CurrentWorld != null && CurrentWorld.Pure() && Raw.Same(CurrentWorld.Game,Source.Active.Game) && !Source.Active.Bad ? PlayMode.SinglePlayer : PlayMode.Loading;
    }
    internal void Pump(Scope frame) {
        // Runs only on the owning thread, for an outer Scope of the active Wave, once the stack is
        // empty.
        if (terminal || Bridge == null || !Source.OnThread || frame == null || !Raw.Same(frame.Wave,Source.Active) || !frame.Outer || Source.Stack.Count != 0) return;
        try {
            World next=World.Take();
            // The new World must match the Wave's game, the Scope's owner as pump, and the Wave's
            // controller.
            if (next == null || !Raw.Same(next.Game,frame.Wave.Game) || !Raw.Same(next.Pump,frame.Owner) || !Raw.Same(next.Mcp,frame.Wave.Controller)) return;
            // CurrentWorld and Cached are replaced before the purity checks, even when the bridge
            // then does not pump.
            CurrentWorld=next; long epoch=Source.Epoch; Cached=Snapshot(next);
            if (!Source.Pure(frame.Wave,epoch) || !next.Pure()) return;
            if (!Bridge.AdmissionReady) Bridge.TryMarkReady(bridgeEpoch);
            Bridge.EndOrdinarySave();
            Bridge.Pump();
        } catch { Source.Retire(frame.Wave); }
    }
    internal void BusyPump(Scope frame) {
        if (terminal || Bridge == null || CurrentWorld == null || Cached == null || frame == null || !frame.Outer || Source.Stack.Count != 0 || !Raw.Same(frame.Wave,Source.Active) || frame.Wave.Bad || !Raw.Same(frame.Owner,CurrentWorld.Pump) || !CurrentWorld.Pure()) return;
        Bridge.Pump();
    }
    internal static Reply Snapshot(World w) {
        var reply=new Reply{Version="0.1.1",Capabilities=new string[]{"money-add"}};
        // money-add is left out of Values when the balance is NaN or infinite.
        double money=(double)Raw.Field(w.HQ,"_balance"); if(Raw.Finite(money)) reply.Values["money-add"]=money;
        return reply;
    }
    internal Reply Execute(Request r) {
        if (r.Type=="hello" || r.Type=="read") {
            if (CurrentWorld == null || Cached == null || !CurrentWorld.Pure()) throw new InvalidOperationException("No current own source");
            // Values is copied so that a caller cannot change the cache.
            return new Reply{Version=Cached.Version,Capabilities=Cached.Capabilities,Values=new Dictionary<string,double>(Cached.Values)};
        }
        if (r.Type!="change" || r.Id!="money-add" || (r.Operation!="Add" && r.Operation!="add") || !Raw.Finite(r.Amount) || r.Amount<=0) throw new InvalidOperationException("Unsupported positive action");
        World w=CurrentWorld; Wave wave=Source.Active; long epoch=Source.Epoch;
        if (w == null || !Source.Pure(wave,epoch) || !w.Pure()) throw new SaveBusyException();
        if (!Bindings.Intact()) throw new InvalidOperationException("Native hook drift");
        if (!Cloud()) throw new InvalidOperationException("Current cloud synchronization is not disabled");
        // The amount is narrowed to float because the native method receives a float; for example,
        // 0.1 becomes about 0.10000000149, and after is built from that value.
        float delta=(float)r.Amount;
        double before=(double)Raw.Field(w.HQ,"_balance"),after=before+delta;
        var sum=(IDictionary)w.ReportSum; bool existed=sum.Contains("specialincome");
        // The specialincome report total grows by |delta|, starting from 0 when the key is absent.
        double previous=existed?(double)sum["specialincome"]:0.0,next=previous+Math.Abs(delta);
        w.Balance=before;
        // after<=before catches float amounts lost to rounding; for example, 1e20 + 1 stays 1e20.
        if (!Raw.Finite(delta) || delta<=0f || !Raw.Finite(after) || after<=before || !w.Bank(after) || !Raw.Finite(previous) || !Raw.Finite(next) || next<=previous) throw new InvalidOperationException("Finite increasing native money domain required");
        var context=new EffectContext{World=w,Wave=wave,Epoch=epoch,Ticket=r.AcceptedTicket,Bridge=Bridge,Before=before,After=after,ReportBefore=previous,ReportAfter=next,ReportExisted=existed};
        // Stores.Current is set only inside the bridge's guarded commit for this ticket.
        if (!context.Current() || !Bridge.TryCommitGuarded(r.AcceptedTicket,delegate {Stores.Current=context;})) throw new InvalidOperationException("Expired action");
        try {
            var method=(MethodInfo)Bindings.Get("IndustryModel.dll",936);
            // Passes the value 2 of the method's first enum parameter, with delta as the amount.
            object parameter=Enum.ToObject(method.GetParameters()[0].ParameterType,2);
            method.Invoke(w.HQ,new object[]{parameter,delta});
            var reply=Snapshot(w);
            // Both stores must have been observed and both values must match exactly; otherwise
            // the Wave is retired and the error is rethrown.
            if (!context.BalanceStored || !context.ReportStored || !context.Current() || (double)Raw.Field(w.HQ,"_balance")!=after || (double)sum[context.Key]!=next) throw new InvalidOperationException("Partial native action; never replay");
            reply.Result=after; Cached=reply; return reply;
        } catch { Source.Retire(wave); throw; } finally { Stores.Current=null; }
    }
    /// <summary>
    /// True when the first binding reports false, or when at least one of the two later bindings
    /// reports false.
    /// </summary>
    internal static bool Cloud() {
        bool available=(bool)Bindings.Invoke("Assembly-CSharp.dll",632,null);
        if (!available) return true;
        bool automatic=(bool)Bindings.Invoke("Assembly-CSharp-firstpass.dll",1354,null);
        bool periodic=(bool)Bindings.Invoke("Assembly-CSharp-firstpass.dll",1355,null);
        return !automatic || !periodic;
    }
}
}
