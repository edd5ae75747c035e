using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using GarvaRel.Modules;
using UnityEngine;

namespace GarvaRel.StreamerLifeSimulator2 {
/// <summary>
/// The effects behind Execute's toggles and changes. A change runs the game's own method for its
/// rid on the target (every parameter gets the amount) inside a Context; the rewritten field stores
/// of that invocation mark it. A toggle is a lease that the rewritten IL of its rid consults.
/// </summary>
internal static class Effects {
    internal sealed class Context { internal SourceGraph.Scope Scope; internal bool Marked; internal double Value; internal Run Run; internal Context Parent; }
    internal sealed class Run { internal int Rid; internal object Target; internal double Amount; internal SourceGraph.Wave Wave; internal AdmissionTicket Ticket; }
    sealed class Lease { internal SourceGraph.Wave Wave; }
    sealed class Binding { internal FieldInfo Field; internal int Rid; }
    /// <summary>
    /// movement-speed-factor multiplies the combined speed by 2; mining-earned-bonus doubles what a
    /// mining step earns.
    /// </summary>
    const float SpeedFactor = 2f, MiningFactor = 2f;
    static readonly Dictionary<int, Lease> leases = new Dictionary<int, Lease>();
    static readonly List<Binding> bound = new List<Binding>();
    [ThreadStatic] static Run running;
    [ThreadStatic] static Context current;
    internal static Context Current { get { return current; } }
    internal static void Off() { leases.Clear(); }
    internal static void SetLease(int rid, bool on, SourceGraph.Wave w, AdmissionTicket ticket) { if (on) leases[rid] = new Lease { Wave = w }; else leases.Remove(rid); }
    /// <summary>
    /// Read under Plugin.Fence, the lock every lease write holds (the pipe thread's BusyOff too).
    /// </summary>
    internal static bool Enabled(int rid, SourceGraph.Wave w) { Lease l; lock (Plugin.Fence) return w != null && leases.TryGetValue(rid, out l) && l.Wave == w; }
    /// <summary>
    /// The key is the index into the bound fields and is baked into the emitted IL, so entries are
    /// never removed.
    /// </summary>
    internal static int Bind(FieldInfo field, int rid, int offset) { bound.Add(new Binding { Field = field, Rid = rid }); return bound.Count - 1; }
    internal static double Execute(int rid, object target, double amount, SourceGraph.Wave w, AdmissionTicket ticket) {
        Spec spec; if (target == null || !Bindings.ById.TryGetValue(rid, out spec)) throw new AdmissionDenied("effect_unbound");
        ParameterInfo[] parameters = spec.Method.GetParameters(); object[] args = new object[parameters.Length];
        for (int i = 0; i < args.Length; i++) { if (!parameters[i].ParameterType.IsPrimitive) throw new AdmissionDenied("effect_signature"); args[i] = Convert.ChangeType(amount, parameters[i].ParameterType); }
        Run previous = running; running = new Run { Rid = rid, Target = target, Amount = amount, Wave = w, Ticket = ticket };
        finished = null;
        try { spec.Method.Invoke(target, args); }
        catch (TargetInvocationException e) { if (e.InnerException != null) ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        finally { running = previous; }
        // The game method must have stored through a rewritten field of this invocation. It has
        // run, so an unmarked change fails the wave and is answered terminal_partial.
        Context c = finished; finished = null;
        if (c == null || !c.Marked) { SourceGraph.Partial(w); throw new TerminalPartial("effect_unmarked"); }
        return c.Value;
    }
    /// <summary>
    /// The Context of the running change once its invocation left without an exception.
    /// </summary>
    [ThreadStatic] static Context finished;
    /// <summary>
    /// Only the invocation that Execute started, of its rid on its target, gets a Context. It is
    /// current before the purity and ticket checks, so a refusal there is this scope's own
    /// unmarked decline.
    /// </summary>
    internal static Context Begin(SourceGraph.Scope scope, object[] args) {
        Run r = running;
        if (r == null || scope == null || scope.Rid != r.Rid || !Raw.Same(scope.Owner, r.Target) || (current != null && current.Run == r)) return null;
        Context c = new Context { Scope = scope, Run = r, Parent = current }; current = c;
        if (!SourceGraph.EffectPure(r.Wave, scope) || Plugin.Bridge == null || !Plugin.Bridge.IsActionCurrent(r.Ticket)) throw new AdmissionDenied("effect_drift");
        return c;
    }
    internal static void End(Context c, SourceGraph.Scope scope, Exception error) {
        if (current == null || !ReferenceEquals(current.Scope, scope)) return;
        if (error == null) finished = current; current = current.Parent;
    }
    /// <summary>
    /// A store of the running change marks it. Otherwise a lease may keep the old value:
    /// energy-loss-protect keeps "energy" from falling, clock-flow-hold skips the clock's stores.
    /// </summary>
    static bool Store(Binding b, object owner, double value) {
        Context c = current; SourceGraph.Scope s = SourceGraph.Current;
        if (c != null && c.Run.Rid == b.Rid && s == c.Scope) { c.Marked = true; c.Value = value; return true; }
        SourceGraph.Wave w = s == null ? null : s.Wave;
        if (b.Rid == 2356 && b.Field.Name == "energy" && Enabled(2356, w) && value < Convert.ToDouble(b.Field.GetValue(owner))) return false;
        if (b.Rid == 1974 && Enabled(1974, w)) return false;
        return true;
    }
    internal static void StoreFloat(object owner, float value, int key) { Binding b = bound[key]; if (Store(b, owner, value)) b.Field.SetValue(owner, value); }
    internal static void StoreInt(object owner, int value, int key) { Binding b = bound[key]; if (Store(b, owner, value)) b.Field.SetValue(owner, value); }
    internal static float ReadFloat(object owner, int key) { return (float)bound[key].Field.GetValue(owner); }
    internal static int ReadInt(object owner, int key) { return (int)bound[key].Field.GetValue(owner); }
    internal static void StoreDirection(object owner, Vector3 value, int key) { bound[key].Field.SetValue(owner, value); }
    static SourceGraph.Wave Wave { get { SourceGraph.Scope s = SourceGraph.Current; return s == null ? null : s.Wave; } }
    internal static float ScaleCombined(float speed) { return Enabled(7674, Wave) ? speed * SpeedFactor : speed; }
    internal static float MiningSum(float total, float earned) { return Enabled(586, Wave) ? total + earned * MiningFactor : total + earned; }
    /// <summary>
    /// In the running mood-add, the game's random mood step is the requested amount.
    /// </summary>
    internal static int NativeRandom(int min, int max) { Context c = current; return c != null && c.Run.Rid == 1219 && SourceGraph.Current == c.Scope ? (int)c.Run.Amount : UnityEngine.Random.Range(min, max); }
    // The calls below stand where the game called set_moveDirection, AddForce and UpdateLiveText,
    // and make those calls; the two captures hand on what was on the stack.
    internal static Vector3 CaptureDirection(Vector3 direction) { return direction; }
    internal static object CaptureBody(object body) { return body; }
    internal static void FirstDirection(object owner, Vector3 direction) { Call(owner, "set_moveDirection", direction); }
    internal static void NativeForce(object body, Vector3 force) { Call(body, "AddForce", force); }
    internal static void ViewerUI(object owner) { Call(owner, "UpdateLiveText"); }
    static void Call(object owner, string name, params object[] args) {
        Type[] types = Array.ConvertAll(args, a => a.GetType());
        MethodInfo m = owner.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, types, null);
        if (m == null) throw new MissingMethodException(owner.GetType().FullName, name);
        try { m.Invoke(owner, args); } catch (TargetInvocationException e) { if (e.InnerException != null) ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
}
}
