/*
 * Connects patched game methods to the current Lifecycle; while Life is null, every hook passes
 * the original callback or enumerator through unchanged. Begin fails the lifecycle when
 * NativeContract.Intact is false or Enter throws, and End does the same when Exit throws. A
 * separate registry maps worker callbacks to cancel actions until they finish or are cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;
using HarmonyLib;
using UnityEngine;
namespace GarvaRel.RiseOfIndustry
{
    static class HookRuntime
    { internal static Lifecycle Life;
      static readonly Dictionary<WaitCallback,Action> cancellations=new Dictionary<WaitCallback,Action>();
      /// <summary>
      /// Dictionary.Add throws if the same callback is registered twice.
      /// </summary>
      internal static void Worker(WaitCallback callback,Action cancel) { lock(cancellations) cancellations.Add(callback,cancel); }
      internal static void CompleteWorker(WaitCallback callback) { lock(cancellations) cancellations.Remove(callback); }
      /// <summary>
      /// The entry is removed under the lock before the action runs outside it, so each
      /// registration is cancelled at most once.
      /// </summary>
      internal static void CancelWorker(WaitCallback callback)
      { Action action; lock(cancellations) { if(!cancellations.TryGetValue(callback,out action)) return; cancellations.Remove(callback); } action(); }
      /// <summary>
      /// A null scope makes End do nothing and Wrap return the original enumerator.
      /// </summary>
      internal static Lifecycle.Scope Begin(int kind, object instance, object[] args)
      { Lifecycle life=Life; if(life==null) return null;
        try { if(!NativeContract.Intact()) life.Fail(); return life.Enter(kind,instance,args); }
        catch { life.Fail(); return null; } }
      internal static void End(Lifecycle.Scope scope, bool success)
      { try { if(scope!=null) scope.Owner.Exit(scope,success); } catch { if(scope!=null) scope.Owner.Fail(); } }
      internal static IEnumerator Wrap(IEnumerator original, Lifecycle.Scope scope)
      { return scope==null ? original : scope.Owner.Wrap(original,scope); }
      /// <summary>
      /// A worker is wrapped only when Lifecycle.Execution has a scope; if wrapping fails, the
      /// original runs after the lifecycle is failed.
      /// </summary>
      internal static WaitCallback WrapWorker(WaitCallback original)
      { Lifecycle.Scope scope=Lifecycle.Execution; if(scope==null) return original;
        try { return scope.Owner.WrapWorker(original,scope); } catch { scope.Owner.Fail(); return original; } }
      internal static bool Queue(WaitCallback callback)
      { Lifecycle.Scope scope=Lifecycle.Execution; return scope==null ? ThreadPool.QueueUserWorkItem(callback) : scope.Owner.Queue(callback); }
      internal static void Caught() { Life?.Caught(); }
      internal static void LoadError(object error) { Caught(); UnityEngine.Debug.LogError(error); }
    }

}
