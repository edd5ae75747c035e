/*
 * Patches a fixed list of target methods with one shared set of Harmony hooks and tracks which
 * save or load Wave each call belongs to. Install calls One for each target, which records a kind
 * code and an offset-to-mark table and then attaches Prefix, a postfix chosen by return type,
 * Transpile and Final. Prefix opens a Scope on the shared Ledger and decides whether it inherits a
 * Wave. The postfixes record returned iterators, callbacks and streams, Transpile inserts Witness
 * calls at marked IL offsets, and Final closes the Scope and may run Pump or BusyPump. Every hook
 * does nothing while Source is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.OilEnterprise {
internal static class NativeHooks {
    /// <summary>
    /// Maps loaders, returned iterators and callback holders to the Wave they were tied to, so that
    /// a later call on the same instance can take that Wave in Prefix.
    /// </summary>
    static readonly Dictionary<object, Wave> objects = new Dictionary<object, Wave>();
    /// <summary>
    /// For each iterator returned by a kind 20 call, a copy of the scope stack at that moment,
    /// which a kind 1 call later moves onto its new Wave.
    /// </summary>
    static readonly Dictionary<object, List<Scope>> iteratorParents = new Dictionary<object, List<Scope>>();
    /// <summary>
    /// For the owner of a route 687 call, the last iterator it returned, so that an older iterator
    /// from the same owner fails the kind 1 check and retires the Wave.
    /// </summary>
    static readonly Dictionary<object, object> latestLoad = new Dictionary<object, object>();
    /// <summary>
    /// The mCachedCallback value seen when a kind 50 result was mapped; a kind 51 call drops its
    /// Wave if the field now holds another object.
    /// </summary>
    static readonly Dictionary<object, object> callbackIdentity = new Dictionary<object, object>();
    /// <summary>
    /// The instance whose kind 20 method returned each iterator.
    /// </summary>
    static readonly Dictionary<object, object> iteratorOwners = new Dictionary<object, object>();
    /// <summary>
    /// kinds and marks are filled once per target by One and read by every hook call for that
    /// target.
    /// </summary>
    static readonly Dictionary<MethodBase, int> kinds = new Dictionary<MethodBase, int>();
    static readonly Dictionary<MethodBase, Dictionary<int, int>> marks = new Dictionary<MethodBase, Dictionary<int, int>>();
    internal static Ledger Source;
    internal static Action<Scope> Pump;
    internal static Action<Scope> BusyPump;
    /// <summary>
    /// The name must match one of the private static hook methods below.
    /// </summary>
    static HarmonyMethod H(string name) {
        return new HarmonyMethod(typeof(NativeHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
    }
    /// <summary>
    /// pairs is a flat list of IL offset and mark, so it must have an even length; for example,
    /// 84,8,97,5,103,6 gives kind 8 with marks {97→5, 103→6}. Dictionary.Add throws if the same
    /// target is registered twice.
    /// </summary>
    static void One(Harmony harmony, string asm, int rid, int kind, params int[] pairs) {
        MethodBase m = Bindings.Get(asm, rid);
        kinds.Add(m, kind);
        var marks = new Dictionary<int,int>();
        for (int item=0;item<pairs.Length;item=item+2) marks.Add(pairs[item],pairs[item+1]);
        NativeHooks.marks.Add(m, marks);
        // Harmony binds __result by type, so bool targets get BoolPost, void targets get Post
        // (which has no __result), and all others get ObjectPost with the result boxed.
        string after = ((MethodInfo)m).ReturnType==typeof(bool)?"BoolPost":((MethodInfo)m).ReturnType==typeof(void)?"Post":"ObjectPost";
        // Plugin.Cleanup unpatches every key recorded here.
        Bindings.Allowed.Add(m, new MethodInfo[]{H("Prefix").method,H(after).method,H("Transpile").method,H("Final").method});
        harmony.Patch(m, H("Prefix"), H(after), H("Transpile"), H("Final"));
    }
    /// <summary>
    /// Each call gives the assembly, binding id and kind, then the offset/mark pairs; the same
    /// mark, such as 90 or 31, can serve several targets.
    /// </summary>
    internal static void Install(Harmony h) {
        One(h,"IndustryModel.dll",1073,0,752,2);
        One(h,"IndustryModel.dll",86,0,7,1);
        One(h,"IndustryModel.dll",80,32);
        One(h,"IndustryModel.dll",85,0,33,12);
        One(h,"IndustryModel.dll",87,0);
        One(h,"IndustryModel.dll",81,30);
        One(h,"IndustryModel.dll",84,8,97,5,103,6);
        One(h,"Assembly-CSharp.dll",689,1,94,10);
        One(h,"Assembly-CSharp.dll",691,1,68,11);
        One(h,"Assembly-CSharp.dll",208,0,527,3);
        One(h,"Assembly-CSharp.dll",695,0,24,90);
        One(h,"Assembly-CSharp.dll",178,9);
        One(h,"Assembly-CSharp.dll",729,22,401,4);
        One(h,"Assembly-CSharp.dll",694,20);
        One(h,"Assembly-CSharp.dll",710,21,358,31);
        One(h,"Assembly-CSharp.dll",722,21,320,31);
        One(h,"Assembly-CSharp.dll",687,20);
        One(h,"Assembly-CSharp.dll",693,20);
        One(h,"Assembly-CSharp-firstpass.dll",5012,50);
        One(h,"Assembly-CSharp-firstpass.dll",5007,51);
        One(h,"Assembly-CSharp.dll",997,0);
        One(h,"Assembly-CSharp.dll",996,0);
        One(h,"Assembly-CSharp.dll",200,0);
        One(h,"Assembly-CSharp.dll",897,0);
        One(h,"Assembly-CSharp.dll",896,0);
        One(h,"Assembly-CSharp.dll",893,0);
        One(h,"Assembly-CSharp.dll",993,0);
        One(h,"Assembly-CSharp.dll",971,60);
        One(h,"Assembly-CSharp.dll",2135,0,53,90);
        One(h,"Assembly-CSharp.dll",2137,0,50,90);
        One(h,"Assembly-CSharp.dll",641,0);
        One(h,"Assembly-CSharp.dll",245,40);
        One(h,"Assembly-CSharp.dll",244,40);
        One(h,"Assembly-CSharp.dll",254,40);
    }
    /// <summary>
    /// Leaving __state null makes the postfixes and Final skip the call. Kind 40 only calls
    /// Ingress, and a call from another thread only retires the active Wave; neither opens a Scope.
    /// </summary>
    static void Prefix(MethodBase __originalMethod, object __instance, object[] __args, out Scope __state) {
        __state = null; if (Source == null) return;
        int kind = kinds[__originalMethod];
        if (kind == 40) {
            Source.Ingress();
            return;
        }
        if (!Source.OnThread) { Source.Retire(Source.Active); return; }
        if (kind == 60) {
            Source.StartedLoaders.Clear();
            Source.Retire(Source.Active);
        }
        if (kind == 20 && Bindings.Specs[__originalMethod].Id == 687 && Source.Active != null && Source.Active.Live)
            Source.Retire(Source.Active);
        // The candidate Wave comes only from the instance mapping; a null or unmapped instance
        // leaves w null.
        Wave w = null; bool mapped = __instance != null && objects.TryGetValue(__instance, out w); if (!mapped) w = null;
        if (kind == 51 && mapped) {
            object callback;
            if (!callbackIdentity.TryGetValue(__instance,out callback) || !Raw.Same(Raw.Field(__instance,"mCachedCallback"), callback)) w = null;
        }
        // A kind 1 call is stale when its loader is not ready or when the top stack entry belongs
        // to a Wave other than the active one. It then retires the active Wave and is entered as
        // kind 0.
        bool staleStart = kind == 1 && (!Source.LoaderReady(__instance) || (Source.Stack.Count>0 && Source.Stack[Source.Stack.Count-1].Wave != null && !Raw.Same(Source.Stack[Source.Stack.Count-1].Wave, Source.Active)));
        if (staleStart) { Source.Retire(Source.Active); kind = 0; }
        // LoadGame on the loader of an active but no longer live Wave is also entered as kind 0
        // instead of 1.
        if (kind==1 && __originalMethod.Name=="LoadGame" && Source.Active != null && !Source.Active.Live && Raw.Same(Source.Active.Loader, __instance)) kind = 0;
        // Only kind 8 passes the instance's game and WriteFile fields and its first argument as a
        // string.
        __state = Source.Enter(kind, __instance, kind == 8 ? Raw.Field(__instance, "game") : null,
            kind == 8 ? (string)__args[0] : null, kind == 8 ? Raw.Field(__instance, "WriteFile") : null);
        // Route holds the binding id, which later checks compare against values such as 710 and
        // 896.
        __state.Route = Bindings.Specs[__originalMethod].Id;
        if (kind==1) {
                w = __state.Wave; int cut=-1;
                // cut is the deepest stack index, with the last entry excluded, whose route is one
                // of these six. Entries at or below it are not attached; for example, routes [208,
                // 896, 1] give cut 0, so only the 896 entry can join.
                for (int item=0;item<Source.Stack.Count-1;item++) if (Source.Stack[item].Route==1073||Source.Stack[item].Route==86||Source.Stack[item].Route==85||Source.Stack[item].Route==84||Source.Stack[item].Route==208||Source.Stack[item].Route==695) cut=item;
                foreach (Scope p in Source.Stack) {
                    if (Source.Stack.IndexOf(p)<=cut) continue;
                    if (p.Route==710) {
                        object owner; object latest; List<Scope> captured;
                        // A 710 entry carries over only if its iterator belongs to this instance,
                        // is the latest one that instance loaded, and has a captured stack.
                        // Otherwise the new Wave is retired, but the loop goes on.
                        if (!iteratorOwners.TryGetValue(p.Owner,out owner) || !Raw.Same(owner,__instance) || !latestLoad.TryGetValue(owner,out latest) || !Raw.Same(latest,p.Owner) || !iteratorParents.TryGetValue(p.Owner,out captured)) { Source.Retire(w); continue; }
                        // Kind 9 parents are skipped, and Contains keeps a parent from being added
                        // twice.
                        foreach (Scope parent in captured) { if (parent.Kind==9) continue; parent.Wave=w; if(!w.Parents.Contains(parent))w.Parents.Add(parent); }
                        continue;
                    }
                    continue;
                }
                foreach (Scope p in Source.Stack) {
                    // The second pass adds entries above cut with routes 896, 897, 993, 200 or 710
                    // as parents of w, without a duplicate check.
                    if (p==__state || Source.Stack.IndexOf(p)<=cut || (p.Route!=896 && p.Route!=897 && p.Route!=993 && p.Route!=200 && p.Route != 710)) continue;
                    p.Wave=w; w.Parents.Add(p);
                    // A kind 21 iterator owned by this instance is also mapped to w and entered in
                    // Iterators as not finished.
                    if (p.Kind==21) { object owner; if(iteratorOwners.TryGetValue(p.Owner,out owner)&&Raw.Same(owner,__instance)){objects[p.Owner]=w;w.Iterators[p.Owner]=false;} }
                }
        }
        // Calls other than kind 1 drop a mapped Wave when their parent Scope already belongs to a
        // different Wave.
        if (w != null && kind != 1 && __state.Parent != null && __state.Parent.Wave != null && !Raw.Same(w, __state.Parent.Wave)) w = null;
        // For kind 51 the assignment runs even when w is null, clearing any Wave that Enter gave
        // the Scope.
        if (w != null) __state.Wave = w; if (kind == 51) __state.Wave = w;
        if (staleStart || kind == 60) __state.Wave = null;
        // A Scope placed under a Wave other than the active one is removed from the active Wave's
        // parents.
        if (__state.Wave != null && !Raw.Same(__state.Wave, Source.Active) && Source.Active != null) Source.Active.Parents.Remove(__state);
        if ((kind==21 || kind==22) && w==null) __state.Wave = null;
        // Kind 9 keeps its Wave only when its owner is that Wave's Pump, which mark 3 sets from
        // the tc field.
        if (kind == 9 && __state.Wave!=null && !Raw.Same(__state.Owner,__state.Wave.Pump)) __state.Wave=null;
    }
    /// <summary>
    /// Normal is set only when the target returned without throwing, and Final passes it to Leave.
    /// </summary>
    static void Post(Scope __state) { if (__state != null) __state.Normal = true; }
    static void BoolPost(bool __result, Scope __state) {
        // A false result from a Terminal Scope (set by mark 31 or 4) flags that iterator as
        // finished in its Wave.
        Post(__state); if (__state != null && __state.Terminal && !__result && __state.Wave != null && __state.Wave.Iterators.ContainsKey(__state.Owner)) __state.Wave.Iterators[__state.Owner] = true; }
    static void ObjectPost(object __result, Scope __state) {
        Post(__state);
        if (__state == null) return;
        // Kind 20 results record their owner and a copy of the current stack. The iterator is
        // mapped to the Wave only when the owner is that Wave's loader.
        if (__state.Kind == 20 && __result != null) {
            iteratorOwners[__result] = __state.Owner;
            iteratorParents[__result] = new List<Scope>(Source.Stack);
            if (__state.Route==687) latestLoad[__state.Owner] = __result;
            if (__state.Wave != null && Raw.Same(__state.Owner, __state.Wave.Loader)) { objects[__result] = __state.Wave; __state.Wave.Iterators[__result] = false; }
        }
        // Only kind 50 results whose parent has route 996 are mapped, together with their current
        // callback.
        if (__state.Kind == 50 && __result != null && __state.Parent != null && __state.Parent.Route==996 && __state.Wave != null) {
            objects[__result] = __state.Wave;
            callbackIdentity[__result] = Raw.Field(__result, "mCachedCallback");
        }
        if (__state.Kind == 32 && __state.Wave != null) {
            MemoryStream stream = __result as MemoryStream;
            // A null result, a result that is not a MemoryStream, or an empty stream retires the
            // Wave; otherwise the stream goes to Readers.
            if (stream == null || stream.Length <= 0) Source.Retire(__state.Wave); else Readers.AcceptStream(stream);
        }
        // With a provider present, the save is marked failed and stamped with the next Clock
        // value. SaveStarted fires only when the Scope's Wave is the active one.
        if (__state.Kind == 30 && __state.Save != null && __result != null) {
            if (__state.Save.Provider != null) {
                __state.Save.Failed = true;
                __state.Save.Failure = ++Source.Clock;
                if (Raw.Same(__state.Wave,Source.Active) && Source.SaveStarted != null) Source.SaveStarted();
            }
        }
    }
    /// <summary>
    /// Returns __exception unchanged so that Harmony rethrows what the target threw. Any error in
    /// this bookkeeping retires the Scope's Wave instead of escaping.
    /// </summary>
    static Exception Final(Exception __exception, Scope __state) {
        if (Source == null || __state == null) return __exception;
        try {
            bool ready=Source.Leave(__state,__exception,__state.Normal);
            // After a kind 60 call on MainMenu.i ends normally with an empty stack, its lgc loader
            // is recorded as started; the next kind 60 Prefix clears the list.
            if (__state.Kind == 60 && __state.Ended && __state.Normal && __exception == null && Source.Stack.Count==0 && Raw.Same(Raw.Static(Bindings.Type("Assembly-CSharp.dll","MainMenu"),"i"),__state.Owner)) { object loader=Raw.Field(__state.Owner,"lgc"); if(loader!=null)Source.StartedLoaders.Add(loader); }
            if (ready && Pump != null) Pump(__state);
            else if (__state.Kind == 9 && __state.Normal && __exception == null && BusyPump != null) BusyPump(__state);
        } catch { Source.Retire(__state.Wave); }
        return __exception;
    }
    /// <summary>
    /// Runs from the injected IL with the mark constant and acts on the top Scope of the stack.
    /// Mark 90 sets Caught even when the Scope has no Wave.
    /// </summary>
    internal static void Witness(int mark) {
        if (Source==null || Source.Stack.Count==0 || !Source.OnThread) return;
        Scope f=Source.Stack[Source.Stack.Count-1]; if(mark==90){f.Caught=true;return;}
        Wave w=f.Wave; if(w==null) return;
        // Mark 10 maps the owner to the Wave, stores its game field, and takes
        // Readers.MemoryCopyGood, resetting it to false.
        if(mark==10) { objects[f.Owner]=w; w.NewBytes=Raw.Field(f.Owner,"game");w.NewSerialized=Readers.MemoryCopyGood;Readers.MemoryCopyGood=false; return; }
        // Marks 11 and 12 each consume a Readers flag; a missing flag retires the Wave.
        if(mark==11) { if(!w.NewSerialized||!Readers.InternalBytesSame) Source.Retire(w); else { w.Reader=true;Readers.InternalBytesSame=false; } return; }
        if(mark==12) { if(!Readers.ClosedAccepted) Source.Retire(w); else { w.Reader=true;Readers.ClosedAccepted=false; } return; }
        if(mark==31) { f.Terminal=true; return; }
        object identity=null;
        if(mark==1 || mark==2) {
            // Mark 1 requires the owner to be GameControl._i, and mark 2 requires it to be the
            // Wave's Game. In both cases, identity becomes _i.game.
            if((mark==1 && !Raw.Same(f.Owner,Raw.Static(Bindings.Type("IndustryModel.dll","IndustryModel.GameControl"),"_i"))) ||
                (mark==2 && !Raw.Same(f.Owner,w.Game))) { Source.Retire(w); return; }
            identity=Raw.Field(Raw.Static(Bindings.Type("IndustryModel.dll","IndustryModel.GameControl"),"_i"),"game");
        }
        if(mark==3) {
            // Mark 3 requires the owner to be MCP.i with lcont equal to the Wave's loader, and
            // records its tc field as the Wave's Pump.
            if(!Raw.Same(f.Owner,Raw.Static(Bindings.Type("Assembly-CSharp.dll","MCP"),"i"))||!Raw.Same(Raw.Field(f.Owner,"lcont"),w.Loader)) { Source.Retire(w); return; }
            identity=f.Owner; w.Pump=Raw.Field(identity,"tc");
        }
        if(mark==4) {
            // Mark 4 on an owner not mapped to this Wave returns without retiring and without
            // calling Mark.
            Wave mapped; if(f.Owner==null || !objects.TryGetValue(f.Owner,out mapped) || !Raw.Same(mapped,w)) return;
            f.Terminal=true; identity=w.Loader;
        }
        // Marks not handled above, such as 5 and 6, reach Mark with a null identity.
        Source.Mark(mark,identity);
    }
    /// <summary>
    /// spec.Offsets is read by each instruction's list position, so the list must stay aligned with
    /// it after Readers.Transform.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
        List<CodeInstruction> items=Bindings.View(instructions,__originalMethod);
        BoundMethod spec=Bindings.Specs[__originalMethod];
        if(Readers.Applies(__originalMethod)) items=new List<CodeInstruction>(Readers.Transform(items,__originalMethod));
        Dictionary<int,int> marks=NativeHooks.marks[__originalMethod];
        for(int index=0;index<items.Count;index++) {
            int mark;
            if(marks.TryGetValue(spec.Offsets[index],out mark)) {
                // The load and the call to Witness are emitted just before the marked instruction,
                // so Witness runs with the state from before that instruction. Transfer is applied
                // from the original to the load, which now heads the sequence.
                CodeInstruction load=new CodeInstruction(OpCodes.Ldc_I4,mark);
                Bindings.Transfer(items[index],load);
                yield return load;
                yield return new CodeInstruction(OpCodes.Call,typeof(NativeHooks).GetMethod("Witness",BindingFlags.Static|BindingFlags.NonPublic));
                load=null;
            }
            yield return items[index];
        }
    }
}
}
