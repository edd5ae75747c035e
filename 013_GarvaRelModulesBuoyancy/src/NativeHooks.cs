/*
 * Patches a fixed list of methods, identified by metadata token, with Harmony so that every call
 * to them is reported to Source. It also records the expected patch set so a later check can find
 * added or removed patches. Install must run before Intact, and it runs BuildHooks.Install first.
 * For each target, Prefix opens a Frame, a postfix stores the return value, and Finalizer hands
 * the frame to Source.Leave. Transform checks that the incoming IL still matches the method's
 * original IL, then injects Mark, Store, After and Birth calls keyed by token and original byte
 * offset.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace GarvaRel.Modules.Buoyancy
{
    internal static class NativeHooks
    {
        /// <summary>
        /// Each value holds five slots in Harmony's group order: prefix, postfix, transpiler,
        /// finalizer and IL manipulator, the last always null; Intact compares patch info against
        /// these slots.
        /// </summary>
        internal static readonly Dictionary<MethodBase,MethodBase[]> Plan = new Dictionary<MethodBase,MethodBase[]>();
        /// <summary>
        /// Finds a private static method of this class by name; Harmony reflection returns null if
        /// the name is absent.
        /// </summary>
        private static MethodInfo Hook(string name) => typeof(NativeHooks).GetMethod(name, BindingFlags.Static|BindingFlags.NonPublic);
        internal static MethodBase Closed(MethodBase m) => m;
        internal static readonly int[] Targets = {100664187,100664201,100663546,100667611,100670196,100670190,100670188,100670181,100668337,100663817,100664209,
            100663503,100667130,100667144,100663505,100663510,100672020,100663367,100667480,100667492,100668279,100668280,100668281,100673488,
            100664190,100663810,100668282,100667146,100667148,100667147,100667486,100667485,100669570};
        /// <summary>
        /// A duplicate token, or two tokens resolving to one method, makes Plan.Add throw; Plan
        /// gains its entry before h.Patch runs, so a failing Patch still leaves that entry in Plan.
        /// </summary>
        internal static void Install(Harmony h)
        {
            BuildHooks.Install(h);
            foreach(int token in Targets)
            {
                MethodBase m=Closed(NativeIdentity.Methods[token]);
                // Constructors are not MethodInfo, so they, like void methods, get VoidPostfix.
                bool ret=m is MethodInfo method&&method.ReturnType!=typeof(void);
                MethodBase[] p={Hook("Prefix"),Hook(ret?"ResultPostfix":"VoidPostfix"),Hook("Transform"),Hook("Finalizer"),null};
                // With own false, Clean requires the target to carry no patches at all before this
                // class patches it.
                if(!Clean(m,p,false))throw new InvalidOperationException("Foreign native target patch.");
                Plan.Add(m,p);
                h.Patch(m,new HarmonyMethod(p[0]as MethodInfo),new HarmonyMethod(p[1]as MethodInfo),
                    new HarmonyMethod(p[2]as MethodInfo),new HarmonyMethod(p[3]as MethodInfo),null);
            }
        }
        /// <summary>
        /// With own false, every group must be empty, and a target never patched returns true; with
        /// own true, each group needs exactly one patch where allowed is non-null and none where it
        /// is null, and a target with no patch info returns false. Each patch must also carry the
        /// fixed owner id and the exact allowed method.
        /// </summary>
        internal static bool Clean(MethodBase target,MethodBase[] allowed,bool own)
        {
            Patches info=Harmony.GetPatchInfo(target);
            if(info==null)return!own;
            // Group order matches the slot order of the arrays stored in Plan.
            IEnumerable<Patch>[] groups={info.Prefixes,info.Postfixes,info.Transpilers,info.Finalizers,info.ILManipulators};
            for(int i=0;i<5;i++)
            {
                Patch[] patches=groups[i].ToArray();
                if(patches.Length!=((own&&allowed[i]!=null)?1:0))return false;
                foreach(Patch p in patches)if(p.owner!="lanrenix.buoyancy.singleplayer"||p.PatchMethod!=allowed[i])return false;
            }
            return true;
        }
        /// <summary>
        /// False as soon as any planned target has gained, lost or swapped a patch; an empty Plan
        /// gives true.
        /// </summary>
        internal static bool Intact()
        {
            foreach(KeyValuePair<MethodBase,MethodBase[]> pair in Plan)
                if(!Clean(pair.Key,pair.Value,true))return false;
            return true;
        }
        /// <summary>
        /// __state stays null when Source.Enter throws, so later hooks skip that call; the fault is
        /// reported and swallowed, so the original method still runs.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod,object __instance,object[] __args,out Frame __state)
        {
            __state=null;
            try{__state=Source.Enter(NativeIdentity.Token(__originalMethod),__instance,__args);}
            catch(Exception e){Plugin.Instance?.Fault(e);}
        }
        private static void VoidPostfix(Frame __state){if(__state!=null)__state.Result=null;}
        private static void ResultPostfix(object __result,Frame __state){if(__state!=null)__state.Result=__result;}
        /// <summary>
        /// Runs whether or not the original threw; returning __exception unchanged keeps the
        /// original exception propagating, and returning null would swallow it. Leave also receives
        /// a null frame. The AdmissionLog flush lies outside the try, so its exceptions escape.
        /// </summary>
        private static Exception Finalizer(Exception __exception,Frame __state)
        {
            try{Source.Leave(__state,__state==null?null:__state.Result,__exception);
                if(__state!=null&&__state.Token==100668282)Plugin.Instance?.Pump(__state);}
            catch(Exception e){Plugin.Instance?.Fault(e);}
            if(__state!=null)switch(__state.Token)
            {
                case 100663503:
                case 100667130:
                    AdmissionLog.State.Flush();
                    break;
            }
            return __exception;
        }
        /// <summary>
        /// Targets of injected calls: the IL pushes two int32 values and then a bool, matching
        /// these signatures.
        /// </summary>
        private static void Mark(int token,int offset,bool ret){Source.Mark(token,offset,ret);}
        private static void Store(int token,int offset,bool mutation){Effects.Before(token,offset,mutation);}
        private static void After(int token,int offset){Effects.After(token,offset);}
        private static void Birth(object instance){Source.BirthObject(instance);}
        /// <summary>
        /// Maps a short branch to its long form so that comparison ignores encoding, e.g.
        /// "bge.un.s" gives "bge_un", which IgnoreCase matches to OpCodes.Bge_Un.
        /// </summary>
        private static OpCode Branch(OpCode op)
        {
            if(op.OperandType!=OperandType.ShortInlineBrTarget)return op;
            return(OpCode)typeof(OpCodes).GetField(op.Name.Replace(".s","").Replace('.','_'),
                BindingFlags.Static|BindingFlags.Public|BindingFlags.IgnoreCase).GetValue(null);
        }
        /// <summary>
        /// Labels from different IL generators cannot be compared directly, so a branch target is
        /// identified by the index of the single instruction carrying it.
        /// </summary>
        private static int Target(Label label,List<CodeInstruction> source)
        {
            int found=-1;
            for(int i=0;i<source.Count;i++)if(source[i].labels.Contains(label))
            {
                if(found!=-1)throw new InvalidOperationException("Duplicate branch label.");
                found=i;
            }
            if(found<0)throw new InvalidOperationException("Missing branch label.");
            return found;
        }
        private static bool Operand(object a,object b,List<CodeInstruction> x,List<CodeInstruction> y)
        {
            // Two branches agree when they land on the same instruction index in their own lists.
            if(a is Label&&b is Label)return Target((Label)a,x)==Target((Label)b,y);
            if(a is Label[]||b is Label[])
            {
                var aa=a as Label[];var bb=b as Label[];
                if(aa==null||bb==null||aa.Length!=bb.Length)return false;
                for(int i=0;i<aa.Length;i++)if(Target(aa[i],x)!=Target(bb[i],y))return false;
                return true;
            }
            LocalBuilder l1=a as LocalBuilder;LocalBuilder l2=b as LocalBuilder;
            // Locals are equal when their slot index and type match; a local against any non-local
            // is unequal.
            if(l1!=null||l2!=null)return l1!=null&&l2!=null&&l1.LocalIndex==l2.LocalIndex&&l1.LocalType==l2.LocalType;
            return Equals(a,b);
        }
        /// <summary>
        /// Works on a copy of the incoming instructions and returns that copy together with the
        /// byte offset of each instruction in the method's original IL. It throws if any
        /// instruction, operand or exception block differs from the unpatched method.
        /// </summary>
        internal static List<CodeInstruction> View(IEnumerable<CodeInstruction> source,MethodBase method,out int[] offsets)
        {
            List<CodeInstruction> owned=new List<CodeInstruction>(source);
            // The throwaway DynamicMethod only supplies a generator for labels and locals.
            List<CodeInstruction> original=PatchProcessor.GetOriginalInstructions(method,
                new DynamicMethod("buoyancy_metadata_view",typeof(void),Type.EmptyTypes).GetILGenerator());
            Dictionary<short,OpCode> codes=new Dictionary<short,OpCode>();
            foreach(FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Static|BindingFlags.Public))
            {
                OpCode o=(OpCode)f.GetValue(null);
                codes[o.Value]=o;
            }
            byte[] il=method.GetMethodBody().GetILAsByteArray();
            List<int> starts=new List<int>();
            int p=0;
            while(p<il.Length)
            {
                starts.Add(p);
                // A 0xFE byte begins a two-byte opcode, so 0xFE followed by 0x01 gives 0xFE01.
                short value=il[p++];
                if(value==0xfe)value=(short)(0xfe00|il[p++]);
                OpCode op=codes[value];
                switch(op.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:p+=1;break;
                    case OperandType.InlineVar:p+=2;break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:p+=8;break;
                    // A switch holds a 4-byte count n followed by n 4-byte targets, so n = 3
                    // advances 16 bytes.
                    case OperandType.InlineSwitch:p+=4+4*BitConverter.ToInt32(il,p);break;
                    case OperandType.InlineNone:break;
                    // Remaining operand types, such as tokens, InlineI and InlineBrTarget, are 4
                    // bytes.
                    default:p+=4;break;
                }
                if(p>il.Length)throw new InvalidOperationException("Truncated original IL.");
            }
            if(owned.Count!=starts.Count||original.Count!=starts.Count)
                throw new InvalidOperationException("Instruction count changed.");
            for(int i=0;i<owned.Count;i++)
            {
                CodeInstruction a=owned[i],b=original[i];
                if(Branch(a.opcode)!=Branch(b.opcode)||!Operand(a.operand,b.operand,owned,original)||
                    a.blocks.Count!=b.blocks.Count)throw new InvalidOperationException("Native instruction changed.");
                for(int j=0;j<a.blocks.Count;j++)
                    if(a.blocks[j].blockType!=b.blocks[j].blockType||
                        a.blocks[j].catchType!=b.blocks[j].catchType)
                        throw new InvalidOperationException("Native EH changed.");
            }
            offsets=starts.ToArray();
            return owned;
        }
        /// <summary>
        /// Branches into c and try or handler starts at c move to the injected first instruction,
        /// so the hook runs inside the same region; EndExceptionBlock stays on c so the region
        /// still closes after it.
        /// </summary>
        private static void Labels(CodeInstruction old,CodeInstruction first)
        {
            first.labels.AddRange(old.labels);old.labels.Clear();
            foreach(ExceptionBlock b in old.blocks.ToArray())
                if(b.blockType!=ExceptionBlockType.EndExceptionBlock)
                {
                    first.blocks.Add(b);
                    old.blocks.Remove(b);
                }
        }
        /// <summary>
        /// Only these tokens get Store and After instrumentation; the other targets get only Mark
        /// at each ret and, for two tokens, Birth.
        /// </summary>
        internal static bool EffectToken(int token)
        {
            switch(token)
            {
                case 100664209:case 100664187:case 100664201:case 100667611:case 100663546:
                case 100670188:case 100670181:case 100670190:case 100663817:case 100668337:case 100670196:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// A call counts as mutating unless it is a getter, operator, Mathf member, ContainsKey,
        /// enumeration step, Dispose or ToString; a constructor operand is not a MethodInfo and
        /// gives false.
        /// </summary>
        private static bool CallMutation(CodeInstruction c)
        {
            MethodInfo m=c.operand as MethodInfo;
            if(m==null)return false;
            string n=m.Name;
            if(n.StartsWith("get_",StringComparison.Ordinal)||n=="ContainsKey"||n=="GetEnumerator"||n=="MoveNext"||
                n=="Dispose"||n.StartsWith("op_",StringComparison.Ordinal)||m.DeclaringType==typeof(UnityEngine.Mathf)||
                n=="ToString")return false;
            return true;
        }
        private static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod)
        {
            int token=NativeIdentity.Token(__originalMethod);
            int[] offsets;
            List<CodeInstruction> source=View(instructions,__originalMethod,out offsets);
            for(int i=0;i<source.Count;i++)
            {
                CodeInstruction c=source[i];
                int off=offsets[i];
                bool ret=c.opcode==OpCodes.Ret,field=c.opcode==OpCodes.Stfld,
                    call=c.opcode==OpCodes.Call||c.opcode==OpCodes.Callvirt;
                bool effect=EffectToken(token);
                // For a prefix opcode such as constrained., Store is inserted ahead of the prefix
                // rather than between it and its call.
                bool store=effect&&(field||call||c.opcode.OpCodeType==OpCodeType.Prefix);
                bool beforeCall=call&&i>0&&source[i-1].opcode.OpCodeType==OpCodeType.Prefix;
                // A call directly after a prefix therefore skips its own Store, because code
                // inserted there would separate the prefix from the call it modifies.
                if(beforeCall)store=false;
                if(ret||store)
                {
                    // Pushes token, offset and flag, then calls Mark or Store, which consume all
                    // three, so the stack c sees is unchanged. The flag is 1 for ret, stfld or a
                    // mutating call and 0 otherwise.
                    CodeInstruction first=new CodeInstruction(OpCodes.Ldc_I4,token);
                    Labels(c,first);
                    yield return first;
                    yield return new CodeInstruction(OpCodes.Ldc_I4,off);
                    yield return new CodeInstruction(ret?OpCodes.Ldc_I4_1:(field||CallMutation(c)?OpCodes.Ldc_I4_1:
                        OpCodes.Ldc_I4_0));
                    yield return new CodeInstruction(OpCodes.Call,Hook(ret?"Mark":"Store"));
                }
                yield return c;
                // After follows the executed store or mutating call with the same original offset.
                if(effect&&(field||(call&&CallMutation(c))))
                {
                    yield return new CodeInstruction(OpCodes.Ldc_I4,token);
                    yield return new CodeInstruction(OpCodes.Ldc_I4,off);
                    yield return new CodeInstruction(OpCodes.Call,Hook("After"));
                }
                if(c.opcode==OpCodes.Newobj&&c.operand is ConstructorInfo&&
                    (token==100663510||token==100668281))
                {
                    // The duplicate of the new object is consumed by Birth, leaving the original
                    // on the stack for the code that follows.
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Call,Hook("Birth"));
                }
            }
        }
    }
}
