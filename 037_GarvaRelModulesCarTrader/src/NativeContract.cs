/*
 * Checks at startup that the game assembly, listed files, loader and plugin are where they are
 * expected and have the expected SHA-256 hashes. It then builds Surface: the identified game
 * methods and this plugin's own methods and constructors, plus everything their IL calls, followed
 * transitively. Every Surface method must carry either only the Harmony patches owned by Id that
 * its Allowed entry names, or exactly the loader's postfix on Assembly.Location. Verify must run
 * first, because it sets Game, binds the loader fields and fills Surface before setting Verified.
 * Intact then re-checks the same Surface later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace GarvaRel.Modules.CarTrader
{
    internal static class NativeContract
    {
        internal const string Id = "lanrenix.cartrader.singleplayer";
        /// <summary>
        /// Set true only as the last step of Verify, after every Surface method passed Clean;
        /// Intact returns false while it is false.
        /// </summary>
        internal static bool Verified;
        internal static Assembly Game;
        /// <summary>
        /// Ordered and duplicate-free; Verify appends to it while walking it by index, so newly
        /// found callees are scanned in turn.
        /// </summary>
        internal static readonly List<MethodBase> Surface = new List<MethodBase>();
        /// <summary>
        /// Four slots per method: 0 prefix, 1 postfix, 2 transpiler, 3 finalizer; a null slot means
        /// that kind must be absent.
        /// </summary>
        internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();
        private static MethodInfo loaderTarget, loaderPostfix;
        /// <summary>
        /// Captured by BindLoader; loaderOwner keeps the Harmony id as it was at bind time, so a
        /// later change of instance or id fails LoaderMatches.
        /// </summary>
        private static FieldInfo loaderInstance; private static Harmony loaderHarmony; private static string loaderOwner;
        internal static MethodBase Method(int token) { return NativeIdentity.Methods[token]; }
        internal static int Token(MethodBase method) { return NativeIdentity.Token(method); }
        /// <summary>
        /// Passes throwOnError as true, so an unknown name throws instead of returning null; Game
        /// must already be set by Verify.
        /// </summary>
        internal static Type Type(string name) { return Game.GetType(name, true); }
        internal static void AddTarget(MethodBase method) { Add(method); }
        /// <summary>
        /// Produces uppercase hex without dashes, 64 characters, the same form as the hashes the
        /// rows are compared against.
        /// </summary>
        internal static string Hash(byte[] b) { using (SHA256 a=SHA256.Create()){return BitConverter.ToString(a.ComputeHash(b)).Replace("-","");}}
        internal static void Verify()
        {
            if(IntPtr.Size!=8 || typeof(object).Assembly.GetName().Version.Major!=4) throw new InvalidOperationException("Bound CLR4/x64 required.");
            // Exactly one assembly named Assembly-CSharp may be loaded; a second one throws.
            foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if(a.GetName().Name=="Assembly-CSharp"){if(Game!=null)throw new InvalidOperationException("Duplicate game assembly.");Game=a;}
            if(Game==null)throw new InvalidOperationException("Native game metadata absent.");
            // Every relative path in the rows below is resolved against this directory, two levels
            // above the game assembly's folder.
            string root=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Location),"../.."));
            Bootstrap.Verify(root);
            // Each row is "relativePath|hash"; for .dll rows, any loaded assembly with the same
            // simple name must come from that exact path, compared case-insensitively.
            foreach(string row in NativeFiles.Rows){string[] p=row.Split('|');string path=Path.Combine(root,p[0]);
                if(!File.Exists(path)||Hash(File.ReadAllBytes(path))!=p[1])throw new InvalidOperationException("Native file identity changed: "+p[0]);
                if(Path.GetExtension(path)==".dll")foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())if(a.GetName().Name==Path.GetFileNameWithoutExtension(path)&&!string.Equals(Path.GetFullPath(a.Location),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Foreign loaded native library.");}
            // Same check, applied to every row whatever its extension.
            foreach(string row in NativeLibraries.Rows){
                string[] p=row.Split('|');string path=Path.Combine(root,p[0]);
                if(!File.Exists(path)||Hash(File.ReadAllBytes(path))!=p[1])throw new InvalidOperationException("Startup library changed.");
                foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if(a.GetName().Name==Path.GetFileNameWithoutExtension(path)&&!string.Equals(Path.GetFullPath(a.Location),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Foreign loaded library.");}
            if(!string.Equals(Path.GetFullPath(typeof(Plugin).Assembly.Location),Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/GarvaRel.CarTraderSimulator.dll")),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Foreign plugin location.");
            BindLoader(root);
            NativeIdentity.Bind(Game);
            // Seeds Surface with the identified game methods and scans each one's IL for the
            // methods it calls.
            foreach(MethodBase m in NativeIdentity.Methods.Values){Add(m);BindCalls(m);}
            foreach(Type t in typeof(Plugin).Assembly.GetTypes()){
                // Methods without a body, such as abstract or extern ones, are added but not
                // scanned.
                foreach(MethodInfo m in t.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly)){Add(m);if(m.GetMethodBody()!=null)BindCalls(m);}
                foreach(ConstructorInfo m in t.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static)){Add(m);if(m.GetMethodBody()!=null)BindCalls(m);}}
            // Count is re-read on each pass, so methods that BindCalls appends inside this loop
            // are visited too, which closes the call graph.
            for(int i=0;i<Surface.Count;i++){
                MethodBase m=Surface[i];
                // A call site names the base JsonReader or JsonWriter method; the matching
                // override on the text reader or writer, found by name and parameter types, is
                // added as well.
                if(m.DeclaringType.Assembly==typeof(JObject).Assembly){MethodInfo mi=m as MethodInfo;if(mi!=null&&mi.IsVirtual){
                        string concrete=m.DeclaringType.FullName=="Newtonsoft.Json.JsonReader"?"Newtonsoft.Json.JsonTextReader":m.DeclaringType.FullName=="Newtonsoft.Json.JsonWriter"?"Newtonsoft.Json.JsonTextWriter":null;
                        if(concrete!=null)Add(m.DeclaringType.Assembly.GetType(concrete,true).GetMethod(m.Name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance,null,Array.ConvertAll(m.GetParameters(),p=>p.ParameterType),null));}
                    if(m.GetMethodBody()!=null)BindCalls(m);}}
            // Runs only once the closure is complete; the first failing method throws with
            // Rejected's description.
            foreach(MethodBase m in Surface)if(!Clean(m))throw new InvalidOperationException("Foreign helper/native patch. "+Rejected(m));
            Verified=true;
        }
        /// <summary>
        /// Nulls are skipped, which covers types with no static constructor, where TypeInitializer
        /// is null.
        /// </summary>
        private static void Add(MethodBase m){if(m!=null&&!Surface.Contains(m))Surface.Add(m);}
        private static void BindCalls(MethodBase method)
        {
            // Maps each OpCode.Value to its OpCode from the static OpCodes fields; rebuilt on
            // every call.
            Dictionary<short,System.Reflection.Emit.OpCode> codes=new Dictionary<short,System.Reflection.Emit.OpCode>();
            foreach(FieldInfo f in typeof(System.Reflection.Emit.OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static)){System.Reflection.Emit.OpCode c=(System.Reflection.Emit.OpCode)f.GetValue(null);codes[c.Value]=c;}
            byte[] il=method.GetMethodBody().GetILAsByteArray();int i=0;
            while(i<il.Length){short v=il[i++];if(v==0xfe)v=(short)(0xfe00|il[i++]);System.Reflection.Emit.OpCode c=codes[v];
                // Resolves the 4-byte call token with the generic context of the declaring type
                // and method, then adds the callee and its type's static constructor; game types
                // used as generic arguments add their constructors too. The index is not moved
                // here; the switch below skips the operand.
                if(c.OperandType==System.Reflection.Emit.OperandType.InlineMethod){MethodInfo mi=method as MethodInfo;MethodBase target=method.Module.ResolveMethod(BitConverter.ToInt32(il,i),method.DeclaringType.IsGenericType?method.DeclaringType.GetGenericArguments():null,mi!=null&&mi.IsGenericMethod?mi.GetGenericArguments():null);Add(target);Add(target.DeclaringType.TypeInitializer);MethodInfo tmi=target as MethodInfo;if(tmi!=null&&tmi.IsGenericMethod)foreach(Type gt in tmi.GetGenericArguments())if(gt.Assembly==Game){Add(gt.TypeInitializer);foreach(ConstructorInfo co in gt.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance))Add(co);}}
                // Moves the index past the operand. For a switch, a 4-byte count n is followed by
                // n 4-byte targets, so n=3 skips 16 bytes; every other operand not listed is 4
                // bytes.
                switch(c.OperandType){
                    case System.Reflection.Emit.OperandType.ShortInlineBrTarget: case System.Reflection.Emit.OperandType.ShortInlineI: case System.Reflection.Emit.OperandType.ShortInlineVar: i+=1; break;
                    case System.Reflection.Emit.OperandType.InlineVar: i+=2; break;
                    case System.Reflection.Emit.OperandType.InlineI8: case System.Reflection.Emit.OperandType.InlineR: i+=8; break;
                    case System.Reflection.Emit.OperandType.InlineSwitch:{int n=BitConverter.ToInt32(il,i);i+=4+4*n;break;}
                    case System.Reflection.Emit.OperandType.InlineNone: break;
                    case System.Reflection.Emit.OperandType.InlineMethod: case System.Reflection.Emit.OperandType.InlinePhi: case System.Reflection.Emit.OperandType.InlineTok: case System.Reflection.Emit.OperandType.InlineType: case System.Reflection.Emit.OperandType.ShortInlineR: default: i+=4; break;}}
        }
        /// <summary>
        /// Passes when the patch set fits the method's Allowed entry, or when it is exactly the
        /// loader's Location postfix.
        /// </summary>
        internal static bool Clean(MethodBase m){
            MethodInfo[] own;Allowed.TryGetValue(m,out own);Patches p=Harmony.GetPatchInfo(m);
            return SurfaceMatches(p,own)||LoaderMatches(m,p,own);
        }
        private static void BindLoader(string root)
        {
            // Clears all loader fields first, so a failed bind leaves no stale values for
            // LoaderMatches.
            loaderTarget=null;loaderPostfix=null;loaderInstance=null;loaderHarmony=null;loaderOwner=null;Assembly loaded=null;
            foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())if(a.GetName().Name=="BepInEx.Preloader"){if(loaded!=null)throw new InvalidOperationException("Duplicate loaded preloader.");loaded=a;}
            string path=Path.GetFullPath(Path.Combine(root,"BepInEx/core/BepInEx.Preloader.dll"));
            // The preloader must be non-dynamic and loaded from the core path, with the expected
            // version, module id and file hash; any mismatch throws.
            if(loaded==null||loaded.IsDynamic||!string.Equals(Path.GetFullPath(loaded.Location),path,StringComparison.OrdinalIgnoreCase)||loaded.GetName().Version!=new Version(5,4,23,5)||loaded.ManifestModule.ModuleVersionId!=new Guid("79f09773-f5a2-4b6e-9759-c0f39217b691")||Hash(File.ReadAllBytes(path))!="55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F")throw new InvalidOperationException("Loaded preloader identity changed.");
            Type type=loaded.GetType("BepInEx.Preloader.RuntimeFixes.UnityPatches",true);
            // Looked up by exact signature (ref string, Assembly), and it must return void.
            MethodInfo postfix=type.GetMethod("GetLocation",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly,null,new Type[]{typeof(string).MakeByRefType(),typeof(Assembly)},null);
            // The static field behind the HarmonyInstance property; its value is the instance that
            // owns the postfix.
            FieldInfo field=type.GetField("<HarmonyInstance>k__BackingField",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
            if(postfix==null||postfix.ReturnType!=typeof(void)||field==null||field.FieldType!=typeof(Harmony))throw new InvalidOperationException("Loader Location binding changed.");
            Harmony harmony=(Harmony)field.GetValue(null);
            // If the Harmony instance is null, loaderOwner stays null and LoaderMatches can never
            // succeed.
            loaderTarget=typeof(Assembly).GetProperty("Location").GetGetMethod();loaderPostfix=postfix;loaderInstance=field;loaderHarmony=harmony;loaderOwner=harmony==null?null:harmony.Id;
        }
        /// <summary>
        /// Only for the Location getter, and only when it has no Allowed entry. The field must
        /// still hold the same instance with the same id. The patch set must be exactly one
        /// postfix, the bound method, owned by that id.
        /// </summary>
        private static bool LoaderMatches(MethodBase target,Patches p,MethodInfo[] own){
            return own==null&&target==loaderTarget&&loaderHarmony!=null&&!string.IsNullOrEmpty(loaderOwner)&&
                loaderInstance.GetValue(null)==loaderHarmony&&loaderHarmony.Id==loaderOwner&&p!=null&&p.Prefixes.Count==0&&p.Postfixes.Count==1&&p.Transpilers.Count==0&&p.Finalizers.Count==0&&p.ILManipulators.Count==0&&
                p.Postfixes[0].PatchMethod==loaderPostfix&&p.Postfixes[0].owner==loaderOwner;
        }
        /// <summary>
        /// Caps text at 192 characters, so a 300-character name keeps its first 192.
        /// </summary>
        private static string Bounded(string value){if(value==null)return "<null>";return value.Length>192?value.Substring(0,192):value;}
        private static string Rejected(MethodBase target)
        {
            // Any exception while describing yields a fixed message, so the throw in Verify still
            // has text.
            try{string text="Target="+Bounded(target.ToString())+"; DeclaringType="+Bounded(target.DeclaringType.FullName);Patches info=Harmony.GetPatchInfo(target);if(info==null)return text+"; Patches=<none>";
                int kind=0;
                foreach(var collection in new[]{info.Prefixes,info.Postfixes,info.Transpilers,info.Finalizers,info.ILManipulators})
                {
                    // kind steps through the five collections in the order of the array above.
                    string kindName=kind==0?"Prefix":kind==1?"Postfix":kind==2?"Transpiler":kind==3?"Finalizer":"ILManipulator";int count=0;
                    foreach(Patch patch in collection)
                    {
                        // The comparison happens before the increment, so the third patch of a
                        // kind prints <more> instead of its details.
                        if(count++==2){text+="; "+kindName+"=<more>";break;}
                        text+="; "+kindName+"="+Bounded(patch.PatchMethod.ToString())+"; CallbackType="+Bounded(patch.PatchMethod.DeclaringType.FullName)+"; Owner="+Bounded(patch.owner);
                    }kind++;
                }return text;
            }catch{return "Target/patch identity unavailable.";}
        }
        /// <summary>
        /// With no patch info, a method passes only if it has no entry. IL manipulators always
        /// fail. With an entry, each kind must have one patch where its slot is set and none where
        /// it is null. Without an entry, any patch fails in Own, so only empty lists pass.
        /// </summary>
        internal static bool SurfaceMatches(Patches p,MethodInfo[] a)
        {
            if(p==null)return a==null;
            if(p.ILManipulators.Count!=0)return false;
            if(a!=null&&(p.Prefixes.Count!=(a[0]==null?0:1)||p.Postfixes.Count!=(a[1]==null?0:1)||p.Transpilers.Count!=(a[2]==null?0:1)||p.Finalizers.Count!=(a[3]==null?0:1)))return false;
            foreach(Patch x in p.Prefixes)if(!Own(x,a,0))return false;
            foreach(Patch x in p.Postfixes)if(!Own(x,a,1))return false;
            foreach(Patch x in p.Transpilers)if(!Own(x,a,2))return false;
            foreach(Patch x in p.Finalizers)if(!Own(x,a,3))return false;
            return true;
        }
        /// <summary>
        /// A patch counts as owned only if its owner is Id and its method is the one in that slot.
        /// </summary>
        private static bool Own(Patch p,MethodInfo[] a,int kind){return p.owner==Id&&a!=null&&a[kind]!=null&&p.PatchMethod==a[kind];}
        /// <summary>
        /// Re-runs Clean over the Surface stored by Verify; it does not rescan IL or rehash files.
        /// </summary>
        internal static bool Intact()
        {
            if(!Verified)return false;foreach(MethodBase m in Surface)if(!Clean(m))return false;return true;
        }
    }
}
