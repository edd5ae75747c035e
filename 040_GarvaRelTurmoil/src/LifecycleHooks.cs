/*
 * Installs Harmony hooks on a fixed set of game methods, each resolved by metadata token, and
 * guards them so that only this plugin's own patches may sit on them. InstallOne and
 * InstallDelayed register each target's Kind and its exact allowed prefix, postfix, transpiler and
 * finalizer in NativeContract, then patch it. On each call, Prefix, the postfixes and Finalizer
 * bracket it with Lifecycle.Enter and Lifecycle.Leave, passing a Boundary state object between
 * them. Three transpilers insert calls at chosen IL offsets, but only after OriginalView proves
 * the body still matches a recorded size, SHA-256 hash and instruction layout.
 * NativeContract.Verify checks game files, method bodies, assembly locations and foreign patches
 * once, and Intact repeats the patch check later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using Path = System.IO.Path;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// Shared patch callbacks for every hooked method; the kinds table tells them which role the
    /// method currently running plays.
    /// </summary>
    internal static class LifecycleHooks
    {
        /// <summary>
        /// Keyed by the resolved original method. Prefix looks up __originalMethod here, so a
        /// method patched with these callbacks without an entry makes the lookup throw and the
        /// prefix falls into its catch.
        /// </summary>
        private static readonly Dictionary<MethodBase, Kind> kinds = new Dictionary<MethodBase, Kind>();
        /// <summary>
        /// Wraps one of this class's private static callbacks, found by name.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(LifecycleHooks).GetMethod(name, BindingFlags.Static|BindingFlags.NonPublic));
        }
        /// <summary>
        /// Resolves one target, refuses it if it already carries patches or is already registered,
        /// and records it before patching. The Allowed entry is written before harmony.Patch, so a
        /// Clean check made after patching sees the expected slots.
        /// </summary>
        internal static void InstallOne(Harmony harmony,string assembly,int token,Kind kind)
        {
            MethodBase method=NativeContract.Method(assembly,token);
            // At this point the method has no Allowed entry, so Clean passes only when Harmony
            // reports no patches on it at all.
            if(!NativeContract.Clean(method)||kinds.ContainsKey(method))throw new InvalidOperationException("Foreign/duplicate lifecycle hook.");
            kinds.Add(method,kind);
            NativeContract.Patched.Add(method);
            // Only SaveFile and Generator targets get a transpiler; for other kinds the slot stays
            // null and Clean then demands zero transpilers.
            HarmonyMethod tr=kind==Kind.SaveFile?Hook("SaveTranspiler"):kind==Kind.Generator?Hook("GeneratorTranspiler"):null;
            // Slot order is prefix, postfix, transpiler, finalizer, matching the index Clean
            // passes to AllowedPatch.
            NativeContract.Allowed.Add(method,new[]{Hook("Prefix").method,Hook("Postfix").method,tr==null?null:tr.method,Hook("Finalizer").method});
            harmony.Patch(method,Hook("Prefix"),Hook("Postfix"),tr,Hook("Finalizer"));
        }
        /// <summary>
        /// Installs only the Bootstrap-kind hook; Install adds the others.
        /// </summary>
        internal static void Bootstrap(Harmony harmony)
        {
            InstallOne(harmony,"Assembly-CSharp.dll",100667173,Kind.Bootstrap);
        }
        /// <summary>
        /// Installs the remaining hooks in a fixed sequence, then the TimeFreeze and TownLifecycle
        /// hooks. A refused or duplicate target throws and stops the sequence, leaving earlier
        /// targets patched.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            InstallOne(harmony,"Assembly-CSharp.dll",100665975,Kind.Source);
            InstallOne(harmony,"Assembly-CSharp.dll",100665982,Kind.Source);
            InstallOne(harmony,"Assembly-CSharp.dll",100665983,Kind.Source);
            InstallOne(harmony,"Assembly-CSharp.dll",100665972,Kind.Scene);
            InstallOne(harmony,"Assembly-CSharp.dll",100665999,Kind.Profile);
            InstallOne(harmony,"Assembly-CSharp.dll",100665414,Kind.Awake);
            InstallOne(harmony,"Assembly-CSharp.dll",100665412,Kind.Setup);
            // The one target here resolved in the other game assembly; NativeContract.Method sends
            // every name other than Assembly-CSharp.dll there.
            InstallOne(harmony,"Turmoil.dll",100665119,Kind.Resume);
            InstallOne(harmony,"Assembly-CSharp.dll",100665466,Kind.Reset);
            InstallOne(harmony,"Assembly-CSharp.dll",100665467,Kind.Generator);
            InstallOne(harmony,"Assembly-CSharp.dll",100691501,Kind.DelayedDispose);
            // The delayed target needs its own postfix and transpiler, so it goes through
            // InstallDelayed rather than InstallOne.
            InstallDelayed(harmony);
            InstallOne(harmony,"Assembly-CSharp.dll",100666940,Kind.HudAwake);
            InstallOne(harmony,"Assembly-CSharp.dll",100666939,Kind.HudStart);
            InstallOne(harmony,"Assembly-CSharp.dll",100666546,Kind.Finance);
            InstallOne(harmony,"Assembly-CSharp.dll",100667301,Kind.Listener);
            InstallOne(harmony,"Assembly-CSharp.dll",100665454,Kind.Update);
            InstallOne(harmony,"Assembly-CSharp.dll",100665475,Kind.Save);
            InstallOne(harmony,"Assembly-CSharp.dll",100664409,Kind.SaveFile);
            InstallOne(harmony,"Assembly-CSharp.dll",100665474,Kind.Exit);
            InstallOne(harmony,"Assembly-CSharp.dll",100665415,Kind.Destroy);
            InstallOne(harmony,"Assembly-CSharp.dll",100665792,Kind.Profile);
            InstallOne(harmony,"Assembly-CSharp.dll",100665802,Kind.Profile);
            InstallOne(harmony,"Assembly-CSharp.dll",100666019,Kind.Pause);
            TimeFreeze.Install(harmony);
            TownLifecycle.Install(harmony);
        }
        /// <summary>
        /// Same steps as InstallOne, except the postfix also keeps the bool result and
        /// DelayedTranspiler is always attached. There is no kinds check here, so a second call
        /// throws from Dictionary.Add.
        /// </summary>
        private static void InstallDelayed(Harmony harmony)
        {
            MethodBase m=NativeContract.Method("Assembly-CSharp.dll",100691502);
            if(!NativeContract.Clean(m))throw new InvalidOperationException("Foreign delayed UI patch.");
            kinds.Add(m,Kind.Delayed);NativeContract.Patched.Add(m);
            NativeContract.Allowed.Add(m,new[]{Hook("Prefix").method,Hook("DelayedPostfix").method,Hook("DelayedTranspiler").method,Hook("Finalizer").method});
            harmony.Patch(m,Hook("Prefix"),Hook("DelayedPostfix"),Hook("DelayedTranspiler"),Hook("Finalizer"));
        }
        /// <summary>
        /// Runs before every hooked method. __state carries the Boundary from Lifecycle.Enter to
        /// Finalizer; any failure here, including a missing kinds entry, clears it and calls
        /// Lifecycle.Retire(true) instead of letting the exception reach the game method.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod,object __instance,object[] __args,out Boundary __state)
        {
            try
            {
                Kind kind=kinds[__originalMethod];
                // A pause call whose requested state equals the current one, for example pausing
                // while IsGamePaused is already true, is entered as ReadNoop.
                if(kind==Kind.Pause&&(bool)__args[0]==TimeManager.IsGamePaused)kind=Kind.ReadNoop;
                // For SaveFile targets the first argument, not the instance, is handed to Enter.
                __state=Lifecycle.Enter(kind,kind==Kind.SaveFile?__args[0]:__instance);
            }
            catch{__state=null;Lifecycle.Retire(true);}
        }
        /// <summary>
        /// Harmony runs postfixes only after a normal return, so Normal stays unset when the
        /// original throws.
        /// </summary>
        private static void Postfix(Boundary __state){if(__state!=null)__state.Normal=true;}
        /// <summary>
        /// Like Postfix, but also keeps the hooked method's bool result as Success.
        /// </summary>
        private static void DelayedPostfix(bool __result,Boundary __state)
        {if(__state!=null){__state.Normal=true;__state.Success=__result;}}
        /// <summary>
        /// Runs after every hooked call, thrown or not. When there is no Boundary, both flags
        /// passed to Leave are false. Returning __exception unchanged lets Harmony rethrow the
        /// original error, or nothing when the call returned normally.
        /// </summary>
        private static Exception Finalizer(Exception __exception,Boundary __state)
        {
            try{Lifecycle.Leave(__state,__exception,__state!=null&&__state.Normal,__state!=null&&__state.Success);}
            catch{Lifecycle.Retire(true);}
            return __exception;
        }

        /// <summary>
        /// Moves branch labels and exception-block markers from an original instruction onto the
        /// first inserted one. Jumps that targeted the original then run the inserted code first,
        /// and region boundaries stay in front of it.
        /// </summary>
        private static void Transfer(CodeInstruction original,CodeInstruction first)
        {
            first.labels.AddRange(original.labels);original.labels.Clear();
            first.blocks.AddRange(original.blocks);original.blocks.Clear();
        }
        /// <summary>
        /// Before the instruction at byte offset 13, the last byte of the verified 14-byte body,
        /// which must be ret, inserts dup, ldarg.0 and a call. These pass a copy of the returned
        /// value and argument 0 to Lifecycle.BirthTerminal. Exactly one insertion must occur.
        /// </summary>
        private static IEnumerable<CodeInstruction> GeneratorTranspiler(IEnumerable<CodeInstruction> source,MethodBase __originalMethod)
        {
            View view=OriginalView(source,__originalMethod,100665467,14);
            int ordinal=0,found=0;
            // view.Offsets runs parallel to view.Instructions, so ordinal maps each instruction to
            // its byte offset in the unpatched body.
            foreach(CodeInstruction item in view.Instructions)
            {
                if(view.Offsets[ordinal++]==13)
                {
                    // Throwing from a transpiler makes Harmony fail the patch rather than insert
                    // code at the wrong place.
                    if(item.opcode!=OpCodes.Ret)throw new InvalidOperationException("Iterator birth edge changed.");
                    CodeInstruction r=new CodeInstruction(OpCodes.Dup);Transfer(item,r);yield return r;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,typeof(Lifecycle).GetMethod("BirthTerminal",BindingFlags.Static|BindingFlags.NonPublic));
                    found++;
                }
                yield return item;
            }
            if(found!=1)throw new InvalidOperationException("Iterator generator body changed.");
        }
        /// <summary>
        /// At byte offsets 48 and 157 of the verified 159-byte body, which must hold ldc.i4.1 and
        /// ldc.i4.0, inserts ldarg.0, a phase constant and a call to Lifecycle.DelayedWitness.
        /// Offset 48 passes phase 1 and offset 157 passes phase 2, and both sites must be found.
        /// </summary>
        private static IEnumerable<CodeInstruction> DelayedTranspiler(IEnumerable<CodeInstruction> source,MethodBase __originalMethod)
        {
            View view=OriginalView(source,__originalMethod,100691502,159);
            int ordinal=0,found=0;
            foreach(CodeInstruction item in view.Instructions)
            {
                int offset=view.Offsets[ordinal++];
                if(offset==48||offset==157)
                {
                    if(item.opcode!=(offset==48?OpCodes.Ldc_I4_1:OpCodes.Ldc_I4_0))throw new InvalidOperationException("Iterator phase edge changed.");
                    CodeInstruction r=new CodeInstruction(OpCodes.Ldarg_0);Transfer(item,r);yield return r;
                    yield return new CodeInstruction(offset==48?OpCodes.Ldc_I4_1:OpCodes.Ldc_I4_2);
                    yield return new CodeInstruction(OpCodes.Call,typeof(Lifecycle).GetMethod("DelayedWitness",BindingFlags.Static|BindingFlags.NonPublic));
                    found++;
                }
                yield return item;
            }
            if(found!=2)throw new InvalidOperationException("Iterator MoveNext body changed.");
        }
        /// <summary>
        /// Inserts a call to Lifecycle.SaveSuccess in front of the leave at byte offset 80 of the
        /// verified 100-byte body, so the call runs whenever control takes that exit from the
        /// protected region.
        /// </summary>
        private static IEnumerable<CodeInstruction> SaveTranspiler(IEnumerable<CodeInstruction> source,MethodBase __originalMethod)
        {
            View view=OriginalView(source,__originalMethod,100664409,100);
            int ordinal=0,found=0;
            foreach(CodeInstruction item in view.Instructions)
            {
                if(view.Offsets[ordinal++]==80)
                {
                    // Either leave width is accepted, since the incoming stream may encode the
                    // branch short or long.
                    if(item.opcode!=OpCodes.Leave_S&&item.opcode!=OpCodes.Leave)throw new InvalidOperationException("Save success edge changed.");
                    CodeInstruction r=new CodeInstruction(OpCodes.Call,typeof(Lifecycle).GetMethod("SaveSuccess",BindingFlags.Static|BindingFlags.NonPublic));
                    // Same move as Transfer, so branches to the leave pass through the call and
                    // the region boundary stays before it.
                    r.labels.AddRange(item.labels);item.labels.Clear();r.blocks.AddRange(item.blocks);item.blocks.Clear();
                    found++;yield return r;
                }
                yield return item;
            }
            if(found!=1)throw new InvalidOperationException("Save body layout mismatch.");
        }
        // MethodInfo.IL may not be the exact copied/transcoded stream MonoMod passes. Rebuild
        // the true original through Harmony and match opcode, variable and branch-target
        // semantics rather than assuming every stream starts with one byte-identical segment.
        private static View OriginalView(IEnumerable<CodeInstruction> source,MethodBase method,int token,int size)
        {
            // Only Assembly-CSharp.dll targets can be checked here, and the method being
            // transpiled must be the one the token resolves to.
            if(method==null||method!=NativeContract.Method("Assembly-CSharp.dll",token))throw new InvalidOperationException("Wrong lifecycle target.");
            byte[] raw=method.GetMethodBody().GetILAsByteArray();
            if(raw.Length!=size)throw new InvalidOperationException("Lifecycle raw body size changed.");
            // Rows hold assembly, an eight-digit uppercase hex token and a hash, separated by
            // bars; if several rows match, the last one wins.
            string expected=null,key="Assembly-CSharp.dll|"+token.ToString("X8")+"|";
            foreach(string row in NativeHashes.Rows)if(row.StartsWith(key,StringComparison.Ordinal))expected=row.Substring(key.Length);
            if(expected==null||NativeContract.Hash(raw)!=expected)throw new InvalidOperationException("Lifecycle raw body changed.");
            // Maps opcode values to OpCode. Casting to ushort turns a two-byte opcode's Value,
            // 0xFExx as a negative short, into 0xFE00 plus the second byte, the same key the
            // decoder builds.
            Dictionary<ushort,OpCode> ops=new Dictionary<ushort,OpCode>();
            foreach(FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Static|BindingFlags.Public))
                if(field.FieldType==typeof(OpCode)){OpCode op=(OpCode)field.GetValue(null);ops.Add((ushort)op.Value,op);}
            // Decodes the raw body only to find where each instruction starts; each operand is
            // skipped by its encoded size.
            List<int> rawOffsets=new List<int>();
            for(int i=0;i<raw.Length;)
            {
                // A 0xFE prefix byte marks a two-byte opcode.
                rawOffsets.Add(i);ushort value=raw[i++];
                if(value==0xfe)value=(ushort)(0xfe00|raw[i++]);
                OpCode op=ops[value];
                switch(op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar:
                        i++;break;
                    case OperandType.InlineVar: i+=2;break;
                    case OperandType.InlineI8: case OperandType.InlineR: i+=8;break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a four-byte count followed by four bytes per target,
                        // so three targets skip 4+12=16 bytes.
                        i+=4+BitConverter.ToInt32(raw,i)*4;break;
                    case OperandType.InlineMethod: case OperandType.InlinePhi: case OperandType.InlineTok:
                    // The remaining operand types, including long branch targets, fields, strings
                    // and 32-bit constants, take four bytes.
                    case OperandType.InlineType: case OperandType.ShortInlineR: default: i+=4;break;
                    case OperandType.InlineNone: break;
                }
                // An operand running past the end of the body means the recorded size and the
                // decoding disagree.
                if(i>raw.Length)throw new InvalidOperationException("Truncated lifecycle IL.");
            }
            // source is materialised once, and the returned View hands this same list to the
            // transpiler, so it is not enumerated twice.
            List<CodeInstruction> actual=new List<CodeInstruction>(source);
            // A throwaway dynamic method only supplies the ILGenerator that Harmony needs for the
            // labels and locals of the rebuilt original.
            ILGenerator generator=new DynamicMethod("turmoil_original_view",
                typeof(void),Type.EmptyTypes).GetILGenerator();
            List<CodeInstruction> instructions=PatchProcessor.GetOriginalInstructions(method,generator);
            // Equal counts let index i stand for the same instruction in the incoming stream, the
            // rebuilt original and the decoded offsets.
            if(actual.Count!=rawOffsets.Count||instructions.Count!=rawOffsets.Count)
                throw new InvalidOperationException("Lifecycle instruction count changed.");
            for(int i=0;i<actual.Count;i++)
            {
                // Branches are compared in long form, because either stream may encode the same
                // jump short or long. Targets are compared by instruction index, because label
                // identities differ between the lists.
                if(BranchForm(actual[i].opcode)!=BranchForm(instructions[i].opcode)||
                    !SameOperand(actual[i].operand,instructions[i].operand,actual,instructions))
                    throw new InvalidOperationException("Lifecycle instruction/target changed.");
                // Exception-region markers must match in number, block type and catch type on
                // every instruction.
                if(actual[i].blocks.Count!=instructions[i].blocks.Count)
                    throw new InvalidOperationException("Lifecycle EH changed.");
                for(int k=0;k<actual[i].blocks.Count;k++)
                    if(actual[i].blocks[k].blockType!=instructions[i].blocks[k].blockType||
                        actual[i].blocks[k].catchType!=instructions[i].blocks[k].catchType)
                        throw new InvalidOperationException("Lifecycle EH boundary changed.");
            }
            return new View{Instructions=actual,Offsets=rawOffsets.ToArray()};
        }
        /// <summary>
        /// Maps a short branch opcode to its long form by name: bge.un.s becomes bge.un, then
        /// bge_un, which the case-insensitive lookup finds as OpCodes.Bge_Un. Other opcodes return
        /// unchanged.
        /// </summary>
        private static OpCode BranchForm(OpCode op)
        {
            if(op.OperandType!=OperandType.ShortInlineBrTarget)return op;
            return (OpCode)typeof(OpCodes).GetField(op.Name.Replace(".s","").Replace('.','_'),
                BindingFlags.IgnoreCase|BindingFlags.Static|BindingFlags.Public).GetValue(null);
        }
        /// <summary>
        /// Returns the index of the single instruction carrying the label; no carrier, or more than
        /// one, throws because the target would be ambiguous.
        /// </summary>
        private static int Target(Label label,List<CodeInstruction> instructions)
        {
            int found=-1;
            for(int i=0;i<instructions.Count;i++)if(instructions[i].labels.Contains(label))
            {if(found!=-1)throw new InvalidOperationException("Duplicate lifecycle label.");found=i;}
            if(found==-1)throw new InvalidOperationException("Missing lifecycle branch label.");
            return found;
        }
        /// <summary>
        /// Compares operands by meaning: a label by its target index, a label array element by
        /// element, a local by index and type, everything else by Equals. A label paired with any
        /// non-label operand fails.
        /// </summary>
        private static bool SameOperand(object left,object right,List<CodeInstruction> actual,List<CodeInstruction> original)
        {
            if(left is Label&&right is Label)return Target((Label)left,actual)==Target((Label)right,original);
            Label[] leftLabels=left as Label[],rightLabels=right as Label[];
            if(leftLabels!=null||rightLabels!=null)
            {
                if(leftLabels==null||rightLabels==null||leftLabels.Length!=rightLabels.Length)return false;
                for(int i=0;i<leftLabels.Length;i++)if(Target(leftLabels[i],actual)!=Target(rightLabels[i],original))return false;
                return true;
            }
            LocalBuilder la=left as LocalBuilder,ra=right as LocalBuilder;
            if(la!=null||ra!=null)return la!=null&&ra!=null&&la.LocalIndex==ra.LocalIndex&&la.LocalType==ra.LocalType;
            return Equals(left,right);
        }
        /// <summary>
        /// Instructions is the materialised incoming stream; Offsets[i] is the byte offset of
        /// Instructions[i] in the raw body.
        /// </summary>
        private sealed class View{internal List<CodeInstruction> Instructions;internal int[] Offsets;}
    }
    /// <summary>
    /// Holds the integrity state for the hooks: the watched methods in Surface, the methods hooked
    /// here in Patched, and the patch method allowed in each slot in Allowed.
    /// </summary>
    internal static class NativeContract
    {
        /// <summary>
        /// Harmony owner id that every allowed patch must carry.
        /// </summary>
        internal const string Id="lanrenix.turmoil.singleplayer";
        /// <summary>
        /// Set only at the end of a Verify that found no mismatch; Intact returns false until then.
        /// </summary>
        internal static bool Verified;
        internal static readonly List<MethodBase> Patched=new List<MethodBase>();
        internal static readonly List<MethodBase> Surface=new List<MethodBase>();
        internal static readonly Dictionary<MethodBase,MethodInfo[]> Allowed=new Dictionary<MethodBase,MethodInfo[]>();
        internal static Assembly Game{get{return typeof(LevelScript).Assembly;}}
        /// <summary>
        /// Resolves the token in the main game assembly when the name is Assembly-CSharp.dll, and
        /// in the other game assembly for any other name.
        /// </summary>
        internal static MethodBase Method(string assembly,int token)
        {
            return (assembly=="Assembly-CSharp.dll"?Game:typeof(global::Turmoil.Level).Assembly).ManifestModule.ResolveMethod(token);
        }
        /// <summary>
        /// SHA-256 as uppercase hex with no separators, the form the hash tables store.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using(System.Security.Cryptography.SHA256 hash=System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","");
        }
        /// <summary>
        /// One-time check, in order: a 64-bit CLR 4 process, on-disk file hashes, IL hashes of
        /// listed methods, JSON library major version 13, assembly load paths, and that nothing in
        /// Surface carries a patch Clean rejects. Every failure throws and leaves Verified false.
        /// </summary>
        internal static void Verify()
        {
            if(IntPtr.Size!=8||typeof(object).Assembly.GetName().Version.Major!=4)throw new InvalidOperationException("CLR4/x64 required.");
            // The root is two folders above the game assembly, going up from the Managed folder
            // through the data folder.
            string root=System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Game.Location),"../.."));
            foreach(string row in NativeFiles.Rows)
            {
                string[] cells=row.Split('|');
                string path=System.IO.Path.Combine(root,cells[0]);
                if(!File.Exists(path)||Hash(File.ReadAllBytes(path))!=cells[1])throw new InvalidOperationException("Native file mismatch: "+cells[0]);
            }
            // Each row holds an assembly name, a hex token and an IL hash. Every resolved method
            // joins Surface, and a method with no body fails.
            foreach(string row in NativeHashes.Rows.Concat(TownHashes.Rows))
            {
                string[] cells=row.Split('|');
                Assembly owner;
                if(cells[0]=="Assembly-CSharp.dll")owner=Game;
                else if(cells[0]=="Turmoil.dll")owner=typeof(global::Turmoil.Level).Assembly;
                else if(cells[0]=="Facepunch.Steamworks.Win64.dll")owner=typeof(Steamworks.SteamRemoteStorage).Assembly;
                else if(cells[0]=="Newtonsoft.Json.dll")owner=typeof(Newtonsoft.Json.JsonConvert).Assembly;
                else throw new InvalidOperationException("Unbound native assembly.");
                MethodBase method=owner.ManifestModule.ResolveMethod(Convert.ToInt32(cells[1],16));
                Surface.Add(method);MethodBody body=method.GetMethodBody();
                if(body==null||Hash(body.GetILAsByteArray())!=cells[2])throw new InvalidOperationException("Native body mismatch: "+method.Name);
            }
            if(typeof(Newtonsoft.Json.JsonConvert).Assembly.GetName().Version.Major!=13)
                throw new InvalidOperationException("Native JSON13 required.");
            // Added to Surface for the patch check only; no hash is compared for it.
            Type singleton=Game.GetType("Singleton`1",true).MakeGenericType(Game.GetType("MultiplayerManager",true));
            Surface.Add(singleton.GetMethod("get_Instance",BindingFlags.Public|BindingFlags.Static));
            // Each assembly must have been loaded from the Managed folder under the root, compared
            // as full paths with case ignored.
            foreach(Assembly owner in new[]{Game,typeof(global::Turmoil.Level).Assembly,typeof(Newtonsoft.Json.JsonConvert).Assembly,typeof(Steamworks.SteamRemoteStorage).Assembly})
            {
                if(!string.Equals(System.IO.Path.GetFullPath(owner.Location),System.IO.Path.GetFullPath(System.IO.Path.Combine(root,
                    "Turmoil_Data/Managed/"+owner.GetName().Name+".dll")),StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Native assembly was loaded from a foreign location.");
            }
            // Every declared method and constructor of the plugin's own assembly is also watched,
            // so patches on the helpers themselves are caught.
            foreach(Type type in typeof(Plugin).Assembly.GetTypes())
            {
                foreach(MethodInfo method in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|
                    BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly)) Surface.Add(method);
                foreach(ConstructorInfo ctor in type.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|
                    BindingFlags.Instance|BindingFlags.Static)) Surface.Add(ctor);
            }
            foreach(MethodBase method in Surface)if(!Clean(method))throw new InvalidOperationException("Foreign native/helper patch before bootstrap.");
            Verified=true;
        }
        /// <summary>
        /// With no patch info, a method is clean only if it has no Allowed entry. IL manipulators
        /// always fail. With an Allowed entry, each slot must hold as many patches as it has
        /// allowed methods (0 or 1). Every patch present must carry this plugin's id and be the
        /// registered method, so with no Allowed entry any patch fails.
        /// </summary>
        internal static bool Clean(MethodBase method)
        {
            Patches patches=Harmony.GetPatchInfo(method);MethodInfo[] allowed;
            Allowed.TryGetValue(method,out allowed);
            if(patches==null)return allowed==null;
            if(patches.ILManipulators.Count!=0)return false;
            if(allowed!=null&&(patches.Prefixes.Count!=(allowed[0]==null?0:1)||
                patches.Postfixes.Count!=(allowed[1]==null?0:1)||
                patches.Transpilers.Count!=(allowed[2]==null?0:1)||
                patches.Finalizers.Count!=(allowed[3]==null?0:1)))return false;

            foreach(Patch patch in patches.Prefixes)if(!AllowedPatch(patch,allowed,0))return false;
            foreach(Patch patch in patches.Postfixes)if(!AllowedPatch(patch,allowed,1))return false;
            foreach(Patch patch in patches.Transpilers)if(!AllowedPatch(patch,allowed,2))return false;
            foreach(Patch patch in patches.Finalizers)if(!AllowedPatch(patch,allowed,3))return false;
            return true;
        }
        /// <summary>
        /// kind is the slot index: 0 prefix, 1 postfix, 2 transpiler, 3 finalizer.
        /// </summary>
        private static bool AllowedPatch(Patch patch,MethodInfo[] allowed,int kind)
        {
            return patch.owner==Id&&allowed!=null&&allowed[kind]!=null&&patch.PatchMethod==allowed[kind];
        }
        /// <summary>
        /// Repeats the foreign-patch check over Surface on demand; it does not rehash files or
        /// method bodies.
        /// </summary>
        internal static bool Intact()
        {
            if(!Verified)return false;
            foreach(MethodBase method in Surface)if(!Clean(method))return false;
            return true;
        }
    }
    /// <summary>
    /// Relative path and expected SHA-256 for each file Verify checks, with paths taken from the
    /// root two levels above the Managed folder.
    /// </summary>
    internal static class NativeFiles
    {
        internal static readonly string[] Rows=new[]{"Turmoil.exe|6724327AFF7B30ACC8CE56FDE12132B707D20DCA94829FF80719CA1BAF5826BC","UnityPlayer.dll|3D953FE60B934AD2B31AD89FC4EE244C67CCA99919288B031680AA6FC4B832EC","MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll|49FC4087ACEB3485534923373B916A31BF65ABEF6A312AB9481BFEA854215113","Turmoil_Data/boot.config|25202C8F0CAA8139D220C1DB829AC0445DE52047059B03C920C7D145DDFEB4BA","Turmoil_Data/app.info|676DA2F102CEB1023F214917391A9A98E55CC180E2C5FCCF7FB8232FA75B8CDC","Turmoil_Data/Managed/Assembly-CSharp.dll|657E81759E738E02CD54740F1AEDF871EF1C55BD1E0B0F2FA0D036236E17B7CA","Turmoil_Data/Managed/Turmoil.dll|0025BB545389DBACC4BD2E5B0B35CCD6AFA91DFE33E987B0DF32D749FF2C5D2D","Turmoil_Data/Managed/mscorlib.dll|A3118A7DB8073014A66CDA8076882473E21DC7AED711DD3EFC8AD193BB6B9A0B","Turmoil_Data/Managed/System.dll|F74639530606F2DE173F56232E74E63E9AE7DAC48B39AE18E7D0E31FEA4A7550","Turmoil_Data/Managed/System.Core.dll|D982F54622EDC2ED4637FE547B70907F589A2AE4DE4B6D604C54EE35F97DCA03","Turmoil_Data/Managed/UnityEngine.CoreModule.dll|436765DD3CA472B0EEFEFDFDF600FA21205D11B34C850796CF6539C86AB1F8FF","Turmoil_Data/Managed/UnityEngine.dll|814D2B5942E8BC2C00BBBDA5635B64C092A656E8A3F0363B5AAD56EE4FBC282F","Turmoil_Data/Managed/Newtonsoft.Json.dll|87FA9A30E8406B0CCEE1AC7F44B529228B4D76F7A3549B1A3817FDDA0F5B5B2A","Turmoil_Data/Managed/Facepunch.Steamworks.Win64.dll|E1F03208DDE1291AEF8DCDF961C6DC493C8F18D2339DD54A3DF67ADAB3EE7050","Turmoil_Data/Managed/netstandard.dll|FADA723DE68ECA78DC6E4279EBF1C886810DCD7B4A970290CB7AC068EF04B766","Turmoil_Data/Managed/UnityEngine.UI.dll|A28B3314E8D587991DA83EB7F7096A37DB0CF54676A901CA2FAB570DCB0FB12B","Turmoil_Data/Managed/System.Numerics.dll|8633CE312516585BD70DD5B4213363CB1E581A75A76CF7A4EA3BFDB4F4BCA85D","Turmoil_Data/Managed/System.Runtime.Serialization.dll|C5998C329E93930241728EEF8370496D60A44A3945589320402DB0223C6EF527","Turmoil_Data/globalgamemanagers.assets|4ADA7715F1E7CE66795484C547672F3F0D5FF3BFD06FA25DDF5BF2A1F5089E65"};
    }
}
