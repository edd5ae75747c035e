/*
 * Groups nested, numbered-route scopes on one managed thread into waves, tracking each wave's save
 * runs, iterator runs and captured residents; certain routes open a fresh Active wave and retire
 * the old one. Retiring the active wave, switching waves, and starting or failing a save on the
 * active wave bump Epoch, so a holder of an older epoch sees its wave as stale. Enter and Leave
 * must be paired in stack order on the recorded thread, and Leave reports when an outermost route
 * 4239 scope closes after the active wave has joined and its saves are ready. Pure and Own recheck
 * a wave or a captured resident against the game singletons read by reflection. NativeFiles
 * separately checks SHA-256 digests of game and loader files and rejects any other DLL under the
 * plugins folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading;
using System.Linq;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;

namespace GarvaRel.Villagers {
    /// <summary>
    /// State is unlocked; Enter and Leave do nothing off the thread whose id is passed to the
    /// constructor.
    /// </summary>
    internal sealed class Ledger {
        internal readonly int Thread;
        internal Ledger(int thread) { Thread = thread; }
        internal bool OnThread { get { return System.Threading.Thread.CurrentThread.ManagedThreadId == Thread; } }
        /// <summary>
        /// Read by reflection on every access, so it follows the game's current static instance.
        /// </summary>
        internal object CurrentGame { get { return Raw.Static(GameType, "instance"); } }
        /// <summary>
        /// These type handles must be assigned before any member that reads a singleton or filters
        /// residents.
        /// </summary>
        internal static Type GameType, AiType, DataType, ResidentType;
        /// <summary>
        /// Clock is a logical counter pre-incremented for every stamp, so real stamps start at 1
        /// and 0 means never; SavesReady relies on that.
        /// </summary>
        internal long Clock, Epoch;
        internal Wave Active;
        /// <summary>
        /// The last element is the innermost open scope.
        /// </summary>
        internal readonly List<Scope> Stack = new List<Scope>();
        /// <summary>
        /// Owner-keyed overrides that Enter applies after the inherited or newly opened wave, so a
        /// mapped owner joins its recorded wave.
        /// </summary>
        internal readonly Dictionary<object, Wave> Loaders = new Dictionary<object, Wave>();
        internal readonly Dictionary<object, IteratorRun> Starts = new Dictionary<object, IteratorRun>();
        internal readonly Dictionary<object, IteratorRun> Spawn = new Dictionary<object, IteratorRun>();
        /// <summary>
        /// Keyed by game object; CanJoin requires the entry for a wave's game to point back at that
        /// wave.
        /// </summary>
        internal readonly Dictionary<object, IteratorRun> GameStarts = new Dictionary<object, IteratorRun>();
        internal Action Retired, SaveStarted;
        /// <summary>
        /// Active is not cleared, so a retired wave can stay Active until a new one opens; CanJoin
        /// and Pure reject it through Bad.
        /// </summary>
        internal void Retire(Wave w){ if(w == null) return; w.Bad = true; w.Live = false; w.Failure = ++Clock; if(Raw.Same(w, Active)){Epoch++; if(Retired != null) Retired();}}
        /// <summary>
        /// Returns null off the thread; Leave also returns before touching its argument there, so a
        /// null scope never reaches its body.
        /// </summary>
        internal Scope Enter(int route, object owner){ if(!OnThread) return null; var s = new Scope {Route = route, Owner = owner, Born = ++Clock};
            s.Parent = Stack.Count == 0 ? null : Stack[Stack.Count - 1];
            s.Outer = Stack.Count == 0;
            s.Wave = s.Parent != null ? s.Parent.Wave : Active;
            // A 4098 scope directly inside a 4093 scope counts as an opening route.
            bool handoff = route == 4098 && s.Parent != null && s.Parent.Route == 4093;
            // Keeps the current wave when the parent is on the active file wave that is neither
            // live nor bad and the parent route is one of the four listed; e.g. 4103 inside such a
            // 3830 scope opens nothing.
            bool sameHandoff = (route == 4103 | handoff) && s.Parent != null && s.Parent.Wave != null && Raw.Same(s.Parent.Wave, Active) && s.Parent.Wave.File && !s.Parent.Wave.Live && !s.Parent.Wave.Bad && (s.Parent.Route == 3830 | s.Parent.Route == 4103 | s.Parent.Route == 4105 | s.Parent.Route == 4093);
            // Otherwise an opening route retires Active and starts a wave (File is false only for
            // 3844); on a 4098 handoff the parent is moved onto the new wave too.
            if(route == 3844 | route == 3830 | route == 4103 | handoff) { if(!sameHandoff) { Retire(Active); var w = new Wave { File = route != 3844, Born = s.Born, OriginGame = CurrentGame }; Active = w; Epoch++; s.Wave = w; if(handoff) { s.Parent.Wave = w; w.Parents.Add(s.Parent); } } }
            Wave loaded; if(owner != null && Loaders.TryGetValue(owner, out loaded)) s.Wave = loaded;
            // Applied after the Loaders lookup, so a non-null iterator wave wins over a loader
            // wave.
            IteratorRun iterator; if(owner != null && (Starts.TryGetValue(owner, out iterator) || Spawn.TryGetValue(owner, out iterator))) s.Wave = iterator.Wave ?? s.Wave;
            // A 4239 scope keeps a wave only when it is outermost and its owner is the current
            // game.
            if(route == 4239 && (!Raw.Same(owner, CurrentGame) || s.Parent != null)) s.Wave = null;
            // The wave is kept and marked Handoff only for this exact restore state and parent
            // route; any other 4243 entry retires it.
            if(route == 4243 && s.Wave != null) { Wave o = s.Wave; bool ownHandoff = !o.Live && o.File && o.Read && o.Restore && s.Parent != null && (s.Parent.Route == 4103 | s.Parent.Route == 4105 | s.Parent.Route == 4093) && Raw.Same(owner, o.OriginGame) && Raw.Same(owner, CurrentGame); if(ownHandoff) o.Handoff = true; else Retire(o);} 
            // Accepted only under a 4243 parent that set Handoff, or a 13769 parent whose owner's
            // "<>f__this" field is this owner on a Cache wave.
            if(route == 4244 && s.Wave != null) { Wave o = s.Wave; bool ownHandoff = !o.Live && s.Parent != null && Raw.Same(owner, CurrentGame) && ((s.Parent.Route == 4243 && o.Handoff) || (s.Parent.Route == 13769 && o.Cache && Raw.Same(Raw.Field(s.Parent.Owner, "<>f__this"), owner))); if(!ownHandoff) Retire(o);} 
            // Pushed before the save handling so the loop below sees this scope; scopes of a
            // non-live wave join its Parents, which CanJoin needs all ended normally.
            Stack.Add(s); if(s.Wave != null && !s.Wave.Live && route != 4239) s.Wave.Parents.Add(s);
            // A 4094 directly inside a 4104 or 4102 that already has a save on the same wave
            // reuses it; otherwise a new run starts and every stacked scope on that wave becomes
            // its parent.
            if((route == 4094 | route == 4104 | route == 4102) && s.Wave != null && Raw.Same(owner, Raw.Static(DataType, "instance")) && (s.Wave.Data == null || Raw.Same(owner, s.Wave.Data))) { SaveRun shared = route == 4094 && s.Parent != null && (s.Parent.Route == 4104 | s.Parent.Route == 4102) && s.Parent.Save != null && Raw.Same(s.Parent.Save.Wave, s.Wave) ? s.Parent.Save : null; if(shared == null) { shared = new SaveRun { Wave = s.Wave, Data = owner, Born = ++Clock }; s.Wave.Saves.Add(shared); Epoch++; if(SaveStarted != null) SaveStarted();
                    foreach(var p in Stack) if(Raw.Same(p.Wave, s.Wave)) { if(p.Save == null) p.Save = shared; shared.Parents.Add(p); } }
                // The Contains check avoids adding this scope twice, since the loop above already
                // did when the run is new.
                s.Save = shared; if(!shared.Parents.Contains(s)) shared.Parents.Add(s); }
            else if(s.Parent != null && s.Parent.Save != null && Raw.Same(s.Parent.Save.Wave, s.Wave)) s.Save = s.Parent.Save;
            // Inherited saves gain this scope as a parent, so they cannot complete before it ends.
            if(s.Save != null && !s.Save.Parents.Contains(s)) s.Save.Parents.Add(s);
            return s; }
        internal Scope Top { get { return Stack.Count == 0 ? null : Stack[Stack.Count - 1]; } }
        /// <summary>
        /// Leave fails the scope again because Caught is set; failing twice only re-marks it.
        /// </summary>
        internal void Catch(){ var s = Top; if(s == null) return; s.Caught = true; Fail(s); }
        internal void Fail(Scope s){ if(s == null) return; IteratorRun iterator; if(s.Owner != null && (Starts.TryGetValue(s.Owner, out iterator) || Spawn.TryGetValue(s.Owner, out iterator))) iterator.Failed = true;
            // With a save, only the runs tied to this scope fail and the wave survives; without
            // one, the whole wave is retired.
            if(s.Save != null) { foreach(var r in s.Wave.Saves) if(Raw.Same(r, s.Save) || r.Parents.Contains(s)) { r.Failed = true; r.Failure = ++Clock; }
                if(Raw.Same(s.Wave, Active)) { Epoch++; if(SaveStarted != null) SaveStarted(); }}
            else Retire(s.Wave); }
        /// <summary>
        /// An error, a catch, or a Normal flag left unset all fail the scope.
        /// </summary>
        internal bool Leave(Scope s, Exception error){ if(!OnThread) return false; s.Ended = true; if((error != null | s.Caught) | !s.Normal) Fail(s);
            // An out-of-order leave fails the scope, removes it wherever it sits and returns
            // false.
            if(Stack.Count == 0 || !Raw.Same(Stack[Stack.Count - 1], s)) { Fail(s); Stack.Remove(s); return false; }
            Stack.RemoveAt(Stack.Count - 1);
            // A run completes once every write stage flag and Bytes are present and all its parent
            // scopes ended normally uncaught; the wave's Completed stamp only moves before the
            // wave has joined.
            if(s.Wave != null) foreach(var r in s.Wave.Saves) if(!r.Completed && !r.Failed && r.Write && r.Flush && r.Close && r.Tail && r.Bytes != null && r.Parents.TrueForAll(p => p.Ended && p.Normal && !p.Caught)) { r.Completed = true; if(r.Wave.Joined) ++Clock; else r.Wave.Completed = ++Clock; }
            Wave w = s.Wave; if(w != null && !w.Joined && CanJoin(w)) { w.Joined = true; w.Completed = ++Clock; }
            // Born > Completed requires the 4239 scope to have opened after the wave's last
            // completion stamp, so a scope already open before the join does not count.
            return s.Route == 4239 && s.Outer && s.Normal && !s.Caught && error == null && Stack.Count == 0 && w != null && Raw.Same(w, Active) && Raw.Same(s.Owner, w.Game) && s.Born > w.Completed && CanJoin(w) && SavesReady(w); }
        internal bool CanJoin(Wave w){ if(w == null || w.Bad || !Raw.Same(w, Active) || !w.Cache || !w.LevelRestore || !w.Complete || !w.LoaderFinal || w.Game == null || w.Ai == null || w.Data == null) return false;
            // File waves additionally need Read and Restore.
            if(w.File && !(w.Read && w.Restore)) return false;
            IteratorRun start; if(!GameStarts.TryGetValue(w.Game, out start) || !Raw.Same(start.Wave, w) || !start.Terminal || start.Failed || start.Factory == null || !start.Factory.Normal || !start.Factory.Ended) return false;
            foreach(var p in w.Parents) if(!p.Ended || !p.Normal || p.Caught) return false;
            // Every spawned iterator must also be terminal, unfailed, with a factory scope that
            // ended normally.
            foreach(var i in w.Spawns.Values) if(!i.Terminal || i.Failed || !i.Factory.Normal || !i.Factory.Ended) return false;
            return true; }
        /// <summary>
        /// Any save with an open parent scope, or any unfinished unfailed save, blocks; failed
        /// saves only record the latest failure stamp.
        /// </summary>
        internal bool SavesReady(Wave w){ long failed = 0; foreach(var r in w.Saves) { if(!r.Parents.TrueForAll(p => p.Ended)) return false; if(r.Failed) failed = Math.Max(failed, r.Failure); else if(!r.Completed) return false; }
            // After a failure, a completed run born later is needed: a failure at 12 with a run
            // born at 15 and completed gives true, one born at 10 gives false. No saves gives
            // true.
            if(failed == 0) return true; foreach(var r in w.Saves) if(r.Born > failed && !r.Failed && r.Completed) return true; return false; }
        /// <summary>
        /// Callers keep the epoch read when they took the wave; any epoch bump or singleton swap
        /// makes this false.
        /// </summary>
        internal bool Pure(Wave w, long epoch){ return OnThread && w != null && Raw.Same(w, Active) && !w.Bad && Epoch == epoch && Raw.Same(w.Game, CurrentGame) && Raw.Same(w.Data, Raw.Static(DataType, "instance")) && Raw.Same(w.Ai, Raw.Static(AiType, "instance")) && Raw.Same(w.Config, Raw.Field(w.Game, "CurrentConfig")); }
        internal void CaptureResidents(Wave w){ w.Residents.Clear(); w.Paths.Clear(); w.Workers = (IList)Raw.Field(w.Ai, "Villagers"); w.Unusable = (IList)Raw.Field(w.Ai, "unusableVillagers");
            // Only residents of exactly ResidentType already in Population are kept; if two
            // residents share an agent, that path maps to null.
            foreach(var list in new[] { w.Workers, w.Unusable }) { if(list == null) continue; for(int i = 0; i < list.Count; i++) { object v = list[i]; if(v == null || v.GetType() != ResidentType || !w.Population.Contains(v)) continue; object path = Raw.Field(v, "myAgent"); w.Residents[v] = new Resident { Owner = v, Path = path, List = list, Index = i }; if(path != null) { object old; if(w.Paths.TryGetValue(path, out old) && !Raw.Same(old, v)) w.Paths[path] = null; else w.Paths[path] = v; } } } }
        /// <summary>
        /// The resident must still sit at its recorded index in the same list objects, keep its
        /// agent and be alive.
        /// </summary>
        internal bool Own(Wave w, object o){ Resident r; return OnThread && w != null && Raw.Same(w, Active) && !w.Bad && o != null && w.Residents.TryGetValue(o, out r) && Raw.Same(w.Workers, Raw.Field(w.Ai, "Villagers")) && Raw.Same(w.Unusable, Raw.Field(w.Ai, "unusableVillagers")) && r.Index < r.List.Count && Raw.Same(r.List[r.Index], o) && Raw.Same(r.Path, Raw.Field(o, "myAgent")) && Raw.Bool(o, "alive"); }
    }

    internal static class NativeFiles {
        /// <summary>
        /// Expected uppercase hex SHA-256 digests keyed by root-relative path, compared ordinally.
        /// </summary>
        internal static readonly Dictionary<string,string> Originals = new Dictionary<string, string>(StringComparer.Ordinal) { {"Villagers.exe","18C8B503890EADA06ED5A2AED552711DA2FB3309243007A7ED1174C9B2C9AB54"},{"Villagers_Data/Mono/mono.dll","2014FF66C60F3D856F56242457FBA8D9A6037E47E3CDC1E8223028B935D258D8"},{"Villagers_Data/Managed/Assembly-CSharp.dll","EC79C27469D7BE0B1F3D9AF6ADF4CD677F0834D89D8886B7FEEA4B999DF1C936"},{"Villagers_Data/Managed/Assembly-CSharp-firstpass.dll","5690C51242B0547F4256BAF41FC695FAC7981E0C4C39FCE97D5209C99F664C01"},{"Villagers_Data/Managed/Assembly-UnityScript.dll","821BE2B6BFD46F260543AF7C100E410EBB3C266D067FACFA30C4166954F92027"},{"Villagers_Data/Managed/UnityEngine.dll","7561152C4030DC7A1DED26E974342125DF977E7F31A08A1E3FCF60FA09775AB5"},{"Villagers_Data/Managed/mscorlib.dll","6E6D1CCAC4670DCBED34156351F7ECDC5F51A7B946B24FFEDF29444BC7B901FE"},{"Villagers_Data/Managed/SteamworksManaged.dll","E5534BC870A99EA94432EF68E695D9B171F8702385F162FE612D8CE12DF76F50"},{"Villagers_Data/Plugins/CSteamworks.dll","60FF02D29B886E5010A56F94B331C270B3417A2A8B31A64D16760F7431F7C4B4"},{"Villagers_Data/mainData","5728AA2BECCEA62FBBB98CDEDD313B651A99E723F35E98247BCCA2FBCEC9EA31"},{"Villagers_Data/Managed/System.Core.dll","67DA65190D4D0555906F64628C1AEA44995A0865F8A07EA40F73D8F33F26CC8D"},{"Villagers_Data/Managed/System.dll","9132D0E426353C358BAD70760D9AC45629E99852B986C931EFCE81E41133D657"},{"Villagers_Data/Managed/System.Xml.dll","262CEE4A57EEC2637F2C039087236FDEAAF7169F68D22222472A819DEE5ABF1B"} };
        internal static readonly Dictionary<string,string> Libraries = new Dictionary<string, string>(StringComparer.Ordinal) { {"BepInEx/core/0Harmony.dll","1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031"},{"BepInEx/core/0Harmony20.dll","C755A5AB2712915A32F9A850D580A8C1B70FF1653BC76600F2767AA8FFCCC663"},{"BepInEx/core/BepInEx.dll","8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70"},{"BepInEx/core/BepInEx.Harmony.dll","00C8F2AC48593E4D45CE4EB26CE4E68B18113C5C489B38B8BF0850F65830D601"},{"BepInEx/core/BepInEx.Preloader.dll","55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F"},{"BepInEx/core/HarmonyXInterop.dll","7CE1342D3AFA0334B59A3E38C0AED15E162B9ABE9D46F95F34BE44AF47F3B493"},{"BepInEx/core/Mono.Cecil.dll","7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6"},{"BepInEx/core/Mono.Cecil.Mdb.dll","5896D1898F616701FFF18F3B2C71E6B844D2390EF9F41E1C5FCCCE8CB27C698E"},{"BepInEx/core/Mono.Cecil.Pdb.dll","174DB44A067F58561510AF746F3CAEB032037762C57A31C8D9EE32DB25174984"},{"BepInEx/core/Mono.Cecil.Rocks.dll","54AC539FB5DDC8B44C0E9ACD0FCB7324F89D1A072EDF8EBC1B06DD691E3D3927"},{"BepInEx/core/MonoMod.RuntimeDetour.dll","40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C"},{"BepInEx/core/MonoMod.Utils.dll","9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9"},{"BepInEx/plugins/Lanrenix/Newtonsoft.Json.dll","0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2"} };
        /// <summary>
        /// BitConverter yields dash-separated uppercase hex, so removing the dashes matches the
        /// stored form; a missing file throws from OpenRead. Loaded assemblies whose names match a
        /// listed managed or core DLL must load from the root copy, and any other DLL under plugins
        /// throws.
        /// </summary>
        internal static void Verify(string root){ foreach(var g in new[] { Originals, Libraries }) foreach(var f in g) using(var sha=SHA256.Create()) using(var s=File.OpenRead(Path.Combine(root,f.Key))) if(BitConverter.ToString(sha.ComputeHash(s)).Replace("-","")!=f.Value) throw new InvalidOperationException("File mismatch: "+f.Key); string repo=Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/GarvaRel.Villagers.dll")), jsonPath=Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/Newtonsoft.Json.dll")); if(!SamePath(typeof(NativeFiles).Assembly.Location,repo)||!SamePath(typeof(JsonConvert).Assembly.Location,jsonPath)) throw new InvalidOperationException("Loaded module/JSON location mismatch"); foreach(var a in AppDomain.CurrentDomain.GetAssemblies()){ string dll=a.GetName().Name+".dll", native="Villagers_Data/Managed/"+dll, tool="BepInEx/core/"+dll; if(Originals.ContainsKey(native)&&!SamePath(a.Location,Path.Combine(root,native))||Libraries.ContainsKey(tool)&&!SamePath(a.Location,Path.Combine(root,tool))) throw new InvalidOperationException("Loaded dependency location mismatch"); } foreach(var f in Directory.GetFiles(Path.Combine(root,"BepInEx/plugins"),"*.dll",SearchOption.AllDirectories)){ if(!SamePath(f,repo) && !SamePath(f,jsonPath)) throw new InvalidOperationException("Foreign plugin"); } }
        /// <summary>
        /// An empty first path is never equal, so an assembly with no Location fails the check.
        /// </summary>
        internal static bool SamePath(string a,string b){ return !string.IsNullOrEmpty(a) && string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase); }
    }
}
