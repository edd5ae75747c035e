/*
 * Checks at startup that the loader configuration, the listed game and loader files and the loaded
 * loader assemblies match expected values, throwing InvalidOperationException on a mismatch. It
 * then tracks nested method calls identified by integer tokens to decide when a game-manager wave
 * and its save run are consistent. Source keeps a per-thread stack of Frame objects through Head:
 * Enter pushes a frame, Mark records the offset reached, Returned captures the result, and Leave
 * pops the frame and sets flags on its Wave or SaveRun. All shared state is guarded by Gate.
 * ReadyAtPump combines those flags to admit a wave and accept a finished save, and objects
 * returned by certain factory frames are tied to their wave through a weak table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;

namespace GarvaRel.Modules.Airborne {
internal static class Bootstrap {
    /// <summary>
    /// Runs the checks in a fixed order, with files hashed before NativeIdentity.Bind and loaded
    /// assemblies checked last. The optional stage callback gets a label before each step, so a
    /// caller can tell which stage threw.
    /// </summary>
    internal static void Verify(Action<string> stage = null) {
        if(stage != null) stage("Bootstrap.Config");
        string root = Paths.GameRootPath;
        // File.ReadAllText throws if the config file is missing, which stops verification before
        // any hashing.
        VerifyText(File.ReadAllText(Path.Combine(root, "BepInEx/config/BepInEx.cfg")));
        if(stage != null) stage("Bootstrap.OriginalFiles");
        VerifyFiles(root, NativeFiles.Rows);
        if(stage != null) stage("Bootstrap.RuntimeLibraries");
        VerifyFiles(root, NativeLibraries.Rows);
        if(stage != null) stage("NativeIdentity.Bind");
        NativeIdentity.Bind(typeof(Tangier.Game.Data.GameManager).Assembly);
        if(stage != null) stage("Bootstrap.LoadedLibraries");
        VerifyLoaded(root);
    }

    /// <summary>
    /// Each row has the form "relative/path|HASH". The hash is compared ordinally against the
    /// uppercase hex from Hash, so expected values must be uppercase with no separators. A missing
    /// file fails the same way as a wrong hash.
    /// </summary>
    private static void VerifyFiles(string root, string[] rows) {
        foreach(string row in rows) {
            string[] fields = row.Split('|');
            string file = Path.Combine(root, fields[0].Replace('/', Path.DirectorySeparatorChar));
            if(!File.Exists(file) || Hash(file) != fields[1]) throw new InvalidOperationException("Eine benötigte Spiel- oder Laderdatei stimmt nicht mit dem unterstützten Stand überein.");
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the whole file as uppercase hex with BitConverter's dashes removed,
    /// so bytes AB-01 become "AB01".
    /// </summary>
    private static string Hash(string file) {
        using(FileStream fs=File.OpenRead(file))
        using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","");
    }

    /// <summary>
    /// Maps each library's file name without extension, ignoring case, to its full path under root.
    /// Any loaded assembly with that simple name must have a non-empty Location that resolves to
    /// exactly that path. An assembly loaded from bytes has an empty Location and is rejected.
    /// Duplicate names in the rows make Dictionary.Add throw.
    /// </summary>
    private static void VerifyLoaded(string root) {
        Dictionary<string,string> libraries = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(string row in NativeLibraries.Rows) {
            string[] fields=row.Split('|');
            libraries.Add(Path.GetFileNameWithoutExtension(fields[0]), Path.GetFullPath(Path.Combine(root, fields[0])));
        }
        foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            string expected;
            if(libraries.TryGetValue(assembly.GetName().Name, out expected) &&
               (string.IsNullOrEmpty(assembly.Location) || !string.Equals(Path.GetFullPath(assembly.Location), expected, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Eine geladene Laderbibliothek stammt nicht aus dem geprüften Spielverzeichnis.");
        }
    }

    /// <summary>
    /// Parses INI-style text: lines are split on CR or LF, trimmed and stripped of a leading BOM,
    /// and lines starting with # or ; are skipped. Keys are stored as "section:key", so keys that
    /// appear before any header get the prefix ":".
    /// </summary>
    internal static void VerifyText(string text) {
        Dictionary<string,string> values = new Dictionary<string,string>(StringComparer.Ordinal);
        HashSet<string> sections = new HashSet<string>(StringComparer.Ordinal);
        string section = "";
        foreach(string raw in text.Split(new char[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries)) {
            string line = raw.Trim().TrimStart('\uFEFF');
            if(line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            if(line.StartsWith("[") && line.EndsWith("]")) {
                section = line.Substring(1, line.Length - 2);
                // A header with inner padding, such as "[ Foo]", or a header that repeats, is
                // rejected as ambiguous.
                if(section != section.Trim() || !sections.Add(section)) throw new InvalidOperationException("Die Laderkonfiguration ist nicht eindeutig.");
                continue;
            }
            // Lines without '=' are ignored. Only the first '=' splits the line, so "a=b=c" stores
            // the value "b=c".
            int split = line.IndexOf('=');
            if(split >= 0) {
                string key = section + ":" + line.Substring(0, split).Trim();
                if(values.ContainsKey(key)) throw new InvalidOperationException("Die Laderkonfiguration ist nicht eindeutig.");
                values.Add(key, line.Substring(split + 1).Trim());
            }
        }
        // Each required value is compared ordinally, so "True" fails the last requirement.
        foreach(string required in new string[]{
            "Preloader.Entrypoint:Assembly|Assembly-CSharp.dll",
            "Preloader.Entrypoint:Type|GameManager",
            "Preloader.Entrypoint:Method|OnEnable",
            "Chainloader:HideManagerGameObject|true"}) {
            string[] part=required.Split('|');
            string actual;
            if(!values.TryGetValue(part[0], out actual) || actual != part[1]) throw new InvalidOperationException("Die passende frühe Laderkonfiguration fehlt.");
        }
    }
}
/// <summary>
/// State of one run, created by Enter on one of two entry tokens. Leave sets its completion flags,
/// ReadyAtPump sets Admitted and WriteReady, and Bad marks it as unusable.
/// </summary>
internal sealed class Wave {
    internal long Epoch;
    internal object Manager;
    internal object Carrier;
    internal object Save;
    internal object Panel;
    internal object Library;
    /// <summary>
    /// True when the wave began from the second entry token; it selects which set of flags
    /// ReadyAtPump requires before admission.
    /// </summary>
    internal bool File;
    internal bool EntryNormal;
    internal bool GeneratorNormal;
    internal bool FinishNormal;
    internal bool FileNormal;
    internal bool ResolutionNormal;
    internal bool ReadNormal;
    internal bool Bad;
    internal bool Admitted;
    internal bool WriteReady;
    internal SaveRun Saving;
    internal object Restored;
    internal IDictionaryResource Resources;
    internal readonly List<Frame> InitialParents=new List<Frame>();
    /// <summary>
    /// Owners of frames of one token that exit normally under a specific ancestor, compared by
    /// identity.
    /// </summary>
    internal readonly HashSet<object> ResetResources=new HashSet<object>(ReferenceEqualityComparer.Instance);
}
/// <summary>
/// A snapshot taken in Leave of a panel's dictionary and collection, with Members holding the
/// collection entries that are also keys of the dictionary.
/// </summary>
internal sealed class IDictionaryResource {
    internal object Dictionary;
    internal object Collection;
    internal object Panel;
    internal readonly HashSet<object> Members = new HashSet<object>(ReferenceEqualityComparer.Instance);
}
/// <summary>
/// Compares by identity and uses the runtime identity hash, so objects that override Equals or
/// GetHashCode are still tracked separately.
/// </summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object> {
    internal static readonly ReferenceEqualityComparer Instance=new ReferenceEqualityComparer();
    public bool Equals(object a,object b){return a==b;}
    public int GetHashCode(object a){return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a);}
}
/// <summary>
/// One save operation. Parents holds the enclosing frames of the same wave plus every frame entered
/// under the save, and ReadyAtPump requires all of them to have closed normally.
/// </summary>
internal sealed class SaveRun {
    internal Wave Wave;
    internal object Manager;
    internal object Settings;
    internal object Writer;
    internal string Path;
    internal readonly List<Frame> Parents=new List<Frame>();
    internal bool Failed,Commit,Write,Dispose,SyncNormal,CoroutineNormal,MoveRequired,MoveNormal,Done;
}
/// <summary>
/// One call. Offset stays -1 until Mark runs, Ret is set by Mark, and Leave sets Normal only if the
/// frame was on top of the stack, had returned and left without an exception.
/// </summary>
internal sealed class Frame {
    internal int Token;
    internal object Owner,Result;
    internal object[] Args;
    internal Frame Parent;
    internal Wave Wave;
    internal SaveRun Save;
    internal readonly List<Frame> Children=new List<Frame>();
    internal int Offset=-1;
    internal bool Ret,Normal,Closed,PumpOwner;
}
/// <summary>
/// Links an object returned by a factory frame to the wave and save active at that time, so later
/// calls on the object inherit them.
/// </summary>
internal sealed class Birth {
    internal Wave Wave;
    internal SaveRun Save;
    internal Frame Factory;
    internal int FactoryToken;
}
internal static class Source {
    /// <summary>
    /// Each thread has its own call stack, while Active and the weak table are shared across
    /// threads under Gate.
    /// </summary>
    [ThreadStatic] internal static Frame Head;
    internal static readonly object Gate=new object();
    internal static Wave Active;
    static long epoch;
    /// <summary>
    /// Returned objects stay collectable through this table. ConditionalWeakTable.Add throws if the
    /// same object is registered twice.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object,Birth> Births=new System.Runtime.CompilerServices.ConditionalWeakTable<object,Birth>();
    /// <summary>
    /// A wave counts as pure only while it is the active one and not Bad, and while its carrier and
    /// the static save instance still match the values recorded earlier.
    /// </summary>
    internal static bool Pure(Wave w)
    {
        return w!=null && object.ReferenceEquals(w,Active) && !w.Bad && w.Carrier==Raw.Carrier(w.Manager) &&
            w.Save==Raw.Static(typeof(Tangier.Core.SaveSystem.TangierAutoSaveMgr),"tangierInstance");
    }
    internal static Frame Enter(int token, object owner, object[] args)
    {
        lock(Gate) {
            Frame e=new Frame{Token=token,Owner=owner,Args=args??new object[0],Parent=Head};
            // These tokens invalidate the current wave without starting a new one.
            if(token==100668098 || token==100670116) { if(Active!=null)Active.Bad=true; Plugin.Instance?.RetireSource(); }
            if(token==100668080 || token==100668082) {
                if(Active!=null)Active.Bad=true;
                Plugin.Instance?.RetireSource();
                // The epoch counts waves one by one, and the save instance is captured at start
                // for later comparison in Pure.
                Active=new Wave{Epoch=++epoch,Manager=owner,File=token==100668082,Save=Raw.Static(typeof(Tangier.Core.SaveSystem.TangierAutoSaveMgr),"tangierInstance")};
                e.Wave=Active;
                // If the new wave starts inside a frame owned by the captured save instance, that
                // enclosing frame must also close normally before admission.
                if(e.Parent?.Token==100670116 && object.ReferenceEquals(e.Parent.Owner,Active.Save)) Active.InitialParents.Add(e.Parent);
            } else {
                // An object born from a factory inherits its wave, but loses it if the factory
                // frame has not closed normally.
                Birth b; if(owner!=null && Births.TryGetValue(owner,out b)) {
                    e.Wave=b.Wave; e.Save=b.Save;
                    if(!b.Factory.Closed || !b.Factory.Normal) e.Wave=null;
                }
                else if(!IsIterator(token)) {
                    if(Head!=null) { e.Wave=Head.Wave; e.Save=Head.Save; }
                    else if(token==100672003) {
                        e.Wave=Active;
                        e.PumpOwner = e.Wave!=null && Raw.Get(owner,"gameManager")==e.Wave.Manager && Raw.Get(e.Wave.Carrier,"carrierMovement")==owner;
                    }
                    else if(((token==100670114 || token==100670115 || token==100670112) && Active!=null && owner==Active.Save) ||
                        (token==100668087 && Active!=null && owner==Active.Manager) ||
                        token==100669409 || token==100669423 || token==100669426 || token==100669428 ||
                        token==100669429 || token==100669430)
                        e.Wave=Active;
                }
            }
            // Before admission, frames of these tokens join InitialParents, and all of them must
            // close normally before ReadyAtPump admits the wave.
            if(e.Wave!=null && !e.Wave.Admitted && (token==100668080 || token==100668081 || token==100668082 || token==100668086 || token==100668504 || token==100668505 || token==100668509 || token==100676098 || token==100676002 || token==100668095 || token==100676019 || token==100670117 || token==100670119 || token==100670121 || token==100667050 || token==100669421))
                e.Wave.InitialParents.Add(e);
            // Starts a save run only for the captured save instance and only when no run is
            // already inherited. The second token overrides the path with Args[1] when that
            // argument is present.
            if(e.Wave!=null && (token==100670114 || token==100670115) && object.ReferenceEquals(owner,e.Wave.Save) && e.Save==null) {
                SaveRun s=new SaveRun{Wave=e.Wave,Manager=owner,Settings=Raw.Get(owner,"settings")};
                s.Path=Raw.Get(s.Settings,"path") as string;
                if(token==100670115 && e.Args.Length>1) s.Path=e.Args[1] as string;
                e.Save=s; e.Wave.Saving=s; e.Wave.WriteReady=false;
                // Enclosing frames of the same wave become parents of the save, so an abnormal
                // exit from any of them blocks the write.
                for(Frame p=e.Parent;p!=null;p=p.Parent) if(object.ReferenceEquals(p.Wave,e.Wave)) s.Parents.Add(p);
                Plugin.Instance?.RetireActions();
            }
            if(e.Save!=null) e.Save.Parents.Add(e);
            if(e.Parent!=null) e.Parent.Children.Add(e);
            Head=e;
            Research.Enter(e);
            return e;
        }
    }
    /// <summary>
    /// Only touches the top frame, and only when its token matches, so a stale or foreign mark is
    /// ignored. Ret stays set once true.
    /// </summary>
    internal static void Mark(int token,int off,bool ret)
    {
        lock(Gate){
            Frame e=Head; if(e==null || e.Token!=token) return;
            e.Offset=off; e.Ret|=ret;
            if(e.Save!=null && token==100676453 && off==306) e.Save.Failed=true;
        }
    }
    /// <summary>
    /// Registers a result in Births only for specific token and offset pairs with the expected
    /// ancestors. The fourth case needs only an attached save run.
    /// </summary>
    internal static void Returned(Frame f,object result)
    {
        lock(Gate){
            if(f==null) return;
            f.Result=result;
            bool valid=(f.Token==100668509 && f.Offset==42 && HasParent(f,100668080) && object.ReferenceEquals(f.Owner,Raw.Get(f.Wave?.Manager,"worldGenerator"))) ||
                (f.Token==100668086 && f.Offset==13 && HasParent(f,100668082)) ||
                (f.Token==100668095 && f.Offset==6 && HasParent(f,100676002)) ||
                (f.Token==100670115 && f.Offset==27 && f.Save!=null) ||
                (f.Token==100670122 && f.Offset==13 && f.Save!=null && HasParent(f,100676445));
            if(f.Ret && f.Wave!=null && result!=null && valid) {
                if(f.Token==100670122) f.Save.MoveRequired=true;
                Births.Add(result,new Birth{Wave=f.Wave,Save=f.Save,Factory=f,FactoryToken=f.Token});
            }
        }
    }
    internal static void Restored(object data)
    { lock(Gate){ if(Head?.Wave!=null)Head.Wave.Restored=data; } }
    /// <summary>
    /// A frame that leaves while it is not on top does not move Head, and it marks the active wave
    /// Bad if the frame belonged to it.
    /// </summary>
    internal static void Leave(Frame f,Exception error)
    {
        lock(Gate){
            if(f==null)return; bool top=object.ReferenceEquals(Head,f); f.Normal=top && f.Ret && error==null; f.Closed=true;
            if(top)Head=f.Parent; else if(object.ReferenceEquals(Active,f.Wave)) f.Wave.Bad=true;
            Wave w=f.Wave;
            if(w==null) return;
            // On an abnormal exit, a tracked target is handed to Research. Otherwise the save
            // fails or, except for the pump token, the active wave goes Bad.
            if(!f.Normal) {
                if(Research.IsTarget(f.Token)) {
                    Research.Failed(f);
                    Research.Leave(f);
                    return;
                }
                if(f.Save!=null)f.Save.Failed=true;
                else if(f.Token!=100672003 && object.ReferenceEquals(w,Active))
                {
                    w.Bad=true;
                }
                if(object.ReferenceEquals(w,Active))Plugin.Instance?.RetireActions();
                return;
            }
            // Each case turns a specific exit offset, and sometimes a specific result, into a
            // completion flag on the wave.
            switch(f.Token){
            case 100668080: w.EntryNormal=f.Offset==104; break;
            case 100668082: w.EntryNormal=f.Offset==84; break;
            case 100676098: if(f.Offset==1050 && object.Equals(f.Result,false)) w.GeneratorNormal=true; break;
            case 100668081: if(f.Offset==268 && object.ReferenceEquals(f.Owner,w.Manager) && HasParent(f,100676098)) {
                    w.FinishNormal=true;w.Carrier=Raw.Carrier(w.Manager);
                } break;
            case 100676002: if(f.Offset==362 && object.Equals(f.Result,false)) {
                    w.FileNormal=true;w.Carrier=Raw.Carrier(w.Manager);
                } break;
            case 100676019: if(f.Offset==101 && object.Equals(f.Result,false)) w.ResolutionNormal=true; break;
            case 100670117: if(f.Offset==248 && object.Equals(f.Result,true) && object.ReferenceEquals(f.Owner,w.Save) && w.Restored!=null) w.ReadNormal=true; break;
            case 100669421: if(HasParent(f,100668081)) w.ResetResources.Add(f.Owner); break;
            case 100667050: if(f.Offset==90 && HasParent(f,100668081,100676002)) {
                    w.Panel=f.Owner;w.Library=Raw.Get(f.Owner,"resourceLibrary");
                    var dict=Raw.Get(f.Owner,"dumpResourcesUis") as System.Collections.IDictionary;
                    var list=Raw.List(w.Library);
                    if(dict!=null && list!=null) {
                        var resources=new IDictionaryResource{Dictionary=dict,Collection=list,Panel=f.Owner};
                        foreach(object resource in list) if(dict.Contains(resource)) resources.Members.Add(resource);
                        w.Resources=resources;
                    }
                } break;
            }
            // Save flags follow the writer: its creation, its settings commit, its write and its
            // dispose, plus the exit offsets of the sync or coroutine path.
            SaveRun s=f.Save;
            if(s!=null) {
                if(f.Token==100664508 && f.Result!=null && HasParent(f,100670114,100676445)) {
                    s.Writer=f.Result; if(!object.ReferenceEquals(Raw.Get(s.Writer,"settings"),s.Settings))s.Failed=true;
                }
                if(f.Token==100669147 && f.Offset==46 && f.Parent?.Token==100664515 &&
                    object.ReferenceEquals(f.Parent.Owner,s.Writer) && f.Args.Length>0 && object.ReferenceEquals(f.Args[0],s.Settings))
                    s.Commit=true;
                if(f.Token==100669365 && object.ReferenceEquals(f.Owner,s.Writer)) s.Dispose=true;
                if(f.Token==100664515 && object.ReferenceEquals(f.Owner,s.Writer)) s.Write=true;
                if(f.Token==100670114 && f.Offset==239 && object.ReferenceEquals(f.Owner,s.Manager)) s.SyncNormal=true;
                if(f.Token==100676445 && f.Offset==1386 && object.Equals(f.Result,false)) s.CoroutineNormal=true;
                if(f.Token==100676453 && f.Offset==387 && object.Equals(f.Result,false)) s.MoveNormal=true;
            }
            Research.Leave(f);
        }
    }
    /// <summary>
    /// The pump frame qualifies only as a finished top-level normal call on the active wave, with
    /// the owner still linked to the manager and the carrier.
    /// </summary>
    internal static bool CanPump(Frame f)
    {
        lock(Gate)
        {
            return f!=null && f.Token==100672003 && f.Parent==null && Head==null && f.Closed && f.Normal &&
                f.PumpOwner && ReferenceEquals(f.Wave,Active) && ReferenceEquals(Raw.Get(f.Owner,"gameManager"),f.Wave.Manager) &&
                ReferenceEquals(Raw.Get(f.Wave.Carrier,"carrierMovement"),f.Owner);
        }
    }
    /// <summary>
    /// Returns false while any frame is open. A pending save must be complete first; after that, an
    /// unadmitted wave needs its entry and path flags and closed initial parents. For example, a
    /// file wave with ReadNormal still false stays unadmitted.
    /// </summary>
    internal static bool ReadyAtPump(Wave w)
    {
        lock(Gate)
        {
            if(!Pure(w) || Head!=null) return false;
            SaveRun s=w.Saving;
            if(s!=null && !s.Done) {
                bool parents=true; foreach(Frame f in s.Parents) if(!f.Closed || !f.Normal) parents=false;
                bool path=s.Settings!=null && string.Equals(Raw.Get(s.Settings,"path") as string,s.Path,StringComparison.Ordinal);
                // Accepts either a normal sync exit or a normal coroutine exit that required a
                // move and whose move also exited normally.
                if(!s.Failed && parents && path && s.Write && s.Dispose && s.Commit && (s.SyncNormal || (s.CoroutineNormal && s.MoveRequired && s.MoveNormal))) {
                    s.Done=true;w.WriteReady=true;
                } else return false;
            }
            if(!w.Admitted) {
                if(!w.EntryNormal || !(w.File ? (w.FileNormal && w.ResolutionNormal && w.ReadNormal) : (w.GeneratorNormal && w.FinishNormal))) return false;
                foreach(Frame f in w.InitialParents) if(!f.Closed || !f.Normal) return false;
                w.Admitted=true;w.WriteReady=true;
            }
            return w.WriteReady;
        }
    }
    /// <summary>
    /// Invalidates the active wave under the lock and notifies the plugin. Later, only Enter on an
    /// entry token creates a new active wave.
    /// </summary>
    internal static void Retire()
    {
        lock(Gate)
        { if(Active!=null)Active.Bad=true;Plugin.Instance?.RetireSource(); }
    }
    /// <summary>
    /// Walks all ancestors but matches only those belonging to the same wave as f.
    /// </summary>
    static bool HasParent(Frame f,params int[] tokens)
    {
        for(Frame p=f.Parent;p!=null;p=p.Parent)
            foreach(int t in tokens) if(p.Token==t && ReferenceEquals(p.Wave,f.Wave)) return true;
        return false;
    }
    /// <summary>
    /// Tokens whose frames take a wave only from a Birth record.
    /// </summary>
    static bool IsIterator(int t) => t==100676098 || t==100676002 || t==100676019 || t==100676445 || t==100676446 || t==100676447 || t==100676453;
}
}
