/*
 * Patches a fixed set of game methods through Harmony and can later check that those patches are
 * still the only ones present. Install resolves each target token through NativeIdentity, picks
 * its hook set with HooksFor, and refuses any target that already carries a patch. It then records
 * the target in Plan and applies the patch, and Intact uses Plan to recheck every target. Prefix
 * opens a Frame with Source.Enter, and that Frame travels as __state to the postfix and finalizer,
 * so each call is bracketed by Enter, Returned and Leave. Transform first proves that the IL it
 * receives still matches the method's original bytes, then inserts Mark and Research calls at
 * returns and at fixed IL offsets.
 */
using System;using System.Linq;using System.Collections.Generic;using System.Reflection;using System.Reflection.Emit;using HarmonyLib;
namespace GarvaRel.Modules.Airborne {
 internal static class NativeHooks {
  /// <summary>
  /// Each target method maps to its hook array, in the slot order prefix, postfix, transpiler,
  /// finalizer, IL manipulator; Intact reads this map to know what each method should carry.
  /// </summary>
  internal static readonly Dictionary<MethodBase,MethodBase[]> Plan=new Dictionary<MethodBase,MethodBase[]>();
  /// <summary>
  /// Distinct drops tokens that appear both here and in Research.Targets.
  /// </summary>
  internal static readonly int[] Targets=new[]{100668080,100668081,100668082,100668086,100668087,100668098,100668504,100668505,100668509,100676098,100676002,100668095,100676019,100670112,100670114,100670115,100670116,100670117,100670119,100670120,100670121,100670122,100676445,100676446,100676447,100676453,100664508,100664509,100664510,100664515,100669350,100669365,100669308,100669147,100669132,100669134,100667048,100667050,100670090,100669418,100669421,100672003,100669409,100669423,100669426,100669428,100669429,100669430}.Concat(Research.Targets).Distinct().ToArray();
  /// <summary>
  /// Returns null when no private static method of that name exists.
  /// </summary>
  static MethodInfo Hook(string name)=>typeof(NativeHooks).GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic);
  /// <summary>
  /// value is true only for a MethodInfo with a non-void return, so constructors get the void
  /// postfix. Clean with own false demands zero patches of every kind before anything is added.
  /// hooks[2] is null only for the bound Load target, which then gets no transpiler. The index n is
  /// passed to each diagnostic step.
  /// </summary>
  internal static void Install(Harmony h){var n=0;foreach(var t in Targets){var method=NativeIdentity.Methods[t];var value=method is MethodInfo&&((MethodInfo)method).ReturnType!=typeof(void);var hooks=HooksFor(t,value);Plugin.Instance.Diagnostics.Target("Install.Clean",n,t,method);if(!Clean(method,hooks,false))throw new InvalidOperationException("Foreign patch on finite native target.");Plugin.Instance.Diagnostics.Target("Install.PlanAdd",n,t,method);Plan.Add(method,hooks);Plugin.Instance.Diagnostics.Target("Install.Patch",n,t,method);h.Patch(method,prefix:new HarmonyMethod((MethodInfo)hooks[0]),postfix:new HarmonyMethod((MethodInfo)hooks[1]),transpiler:hooks[2]==null?null:new HarmonyMethod((MethodInfo)hooks[2]),finalizer:new HarmonyMethod((MethodInfo)hooks[3]));Plugin.Instance.Diagnostics.Succeeded(n);n++;}}
  /// <summary>
  /// The fifth slot is always null, so Clean expects no IL manipulators. The bound Load target gets
  /// an argument-free prefix and a bool postfix without a transpiler, and it must return a value
  /// because LoadResultPostfix binds __result as bool.
  /// </summary>
  internal static MethodBase[] HooksFor(int token,bool value){if(token==100670117){if(!value)throw new InvalidOperationException("Bound Load result missing.");return new MethodBase[]{Hook("PrefixWithoutArguments"),Hook("LoadResultPostfix"),null,Hook("Finalizer"),null};}return new MethodBase[]{Hook("Prefix"),Hook(value?"ResultPostfix":"VoidPostfix"),Hook("Transform"),Hook("Finalizer"),null};}
  /// <summary>
  /// The return is marked only while this call's frame is still Source.Head. The offset passed
  /// depends on the result, and the result is reported in every case.
  /// </summary>
  static void LoadResultPostfix(bool __result,Frame __state){if(__state!=null&&Source.Head==__state)Source.Mark(100670117,__result?248:251,true);Source.Returned(__state,__result);}
  internal static bool Clean(MethodBase target,MethodBase[] allowed,bool own){
   // With no patch info the method is clean before installing (own false), but not when checking
   // our own install, since patches are expected there.
   const string owner="lanrenix.airbornekingdom.singleplayer";var info=Harmony.GetPatchInfo(target);if(info==null)return !own;var groups=new IEnumerable<Patch>[]{info.Prefixes,info.Postfixes,info.Transpilers,info.Finalizers,info.ILManipulators};
   // With own false every group must be empty. With own true, each non-null slot needs exactly one
   // patch whose owner and method both match, and each null slot needs none. For example, the Load
   // target expects zero transpilers.
   for(var i=0;i<5;i++){var patches=groups[i].ToArray();if(patches.Length!=(own&&allowed[i]!=null?1:0))return false;foreach(var p in patches)if(p.owner!=owner||(MethodBase)p.PatchMethod!=allowed[i])return false;}return true;
  }
  /// <summary>
  /// Returns true when Plan is empty.
  /// </summary>
  internal static bool Intact()=>Plan.All(p=>Clean(p.Key,p.Value,true));
  /// <summary>
  /// __state is set to null first, so a failing Enter leaves a null frame. The exception is passed
  /// to Fault and swallowed, so the original method still runs.
  /// </summary>
  static void Prefix(MethodBase __originalMethod,object __instance,object[] __args,out Frame __state){__state=null;try{__state=Source.Enter(NativeIdentity.Token(__originalMethod),__instance,__args);}catch(Exception e){Plugin.Instance?.Fault(e);}}static void PrefixWithoutArguments(MethodBase __originalMethod,object __instance,out Frame __state)=>Prefix(__originalMethod,__instance,new object[0],out __state);
  static void VoidPostfix(Frame __state)=>Source.Returned(__state,null);static void ResultPostfix(object __result,Frame __state)=>Source.Returned(__state,__result);
  /// <summary>
  /// The original exception, or null, is returned unchanged, so Harmony rethrows it as before.
  /// Leave runs before CanPump so the decision sees the finished frame, and hook errors go to
  /// Fault.
  /// </summary>
  static Exception Finalizer(Exception __exception,Frame __state){try{Source.Leave(__state,__exception);var pump=Source.CanPump(__state);Plugin.Instance?.ObserveRuntime(__state,pump);if(pump)Plugin.Instance?.Pump(__state);}catch(Exception e){Plugin.Instance?.Fault(e);}return __exception;}
  /// <summary>
  /// Mark and the hooks below are called only from IL emitted by Transform, so their parameters
  /// must match the stack that Transform prepares.
  /// </summary>
  static void Mark(int token,int offset,bool ret)=>Source.Mark(token,offset,ret);
  static void Restored(object data)=>Source.Restored(data);
  /// <summary>
  /// Emitted just before one target's ret with its bool result and this on the stack. The returned
  /// value replaces the result, which is true if the original was true or ResourceGod allows it.
  /// </summary>
  static bool God(bool native,object owner)=>native||Plugin.Instance!=null&&Plugin.Instance.ResourceGod(owner);
  /// <summary>
  /// Receives the object and the float that were on the stack, and its return value replaces that
  /// float for the native instruction.
  /// </summary>
  static float ResearchProject(object task,float value)=>Research.Project(task,value);
  static void ResearchBeforeStore(int token,object owner,object value)=>Research.BeforeStore(token,owner,value);
  static void ResearchAfterStore(int token,object owner)=>Research.AfterStore(token,owner);
  static void ResearchClear(object variable,object value)=>Research.BeforeClear(variable,value);
  static void ResearchAfterClear()=>Research.AfterClear();
  static void ResearchReward(object list,object building,object manager)=>Research.BeforeReward(list,building,manager);
  static void ResearchAfterReward()=>Research.AfterReward();
  static void ResearchBoundary()=>Research.Boundary();
  /// <summary>
  /// Maps a short branch to its long form by field name, for example "br.s" becomes "br" and
  /// resolves to OpCodes.Br, so the short and long forms compare equal.
  /// </summary>
  static OpCode Branch(OpCode op)=>op.OperandType==OperandType.ShortInlineBrTarget?(OpCode)typeof(OpCodes).GetField(op.Name.Replace(".s","").Replace('.','_'),BindingFlags.Public|BindingFlags.Static|BindingFlags.IgnoreCase).GetValue(null):op;
  /// <summary>
  /// Returns the index of the single instruction carrying the label, and throws if there is none or
  /// more than one.
  /// </summary>
  static int Target(Label label,List<CodeInstruction> source){int found=-1;for(var i=0;i<source.Count;i++)if(source[i].labels.Contains(label)){if(found!=-1)throw new InvalidOperationException("Duplicate branch label.");found=i;}if(found<0)throw new InvalidOperationException("Missing branch label.");return found;}
  /// <summary>
  /// Label values differ between the two lists, so labels, and switch label arrays element by
  /// element, are compared by target index. Locals are compared by index and type, and everything
  /// else with Equals.
  /// </summary>
  static bool Operand(object left,object right,List<CodeInstruction> leftCode,List<CodeInstruction> rightCode){if(left is Label&&right is Label)return Target((Label)left,leftCode)==Target((Label)right,rightCode);if(left is Label[]||right is Label[]){var leftLabels=left as Label[];var rightLabels=right as Label[];if(leftLabels==null||rightLabels==null||leftLabels.Length!=rightLabels.Length)return false;for(var i=0;i<leftLabels.Length;i++)if(Target(leftLabels[i],leftCode)!=Target(rightLabels[i],rightCode))return false;return true;}var leftLocal=left as LocalBuilder;var rightLocal=right as LocalBuilder;if(leftLocal!=null||rightLocal!=null)return leftLocal!=null&&rightLocal!=null&&leftLocal.LocalIndex==rightLocal.LocalIndex&&leftLocal.LocalType==rightLocal.LocalType;return Equals(left,right);}
  internal static List<CodeInstruction> View(IEnumerable<CodeInstruction> source,MethodBase method,out int[] offsets){
   // The table is keyed by OpCode.Value, and a two-byte opcode read after 0xFE is cast to short so
   // it matches that key. Operand widths are 1, 2, 8, or 4 bytes, and a switch takes 4 plus 4 per
   // target, so three targets skip 16 bytes. Each instruction's start is its IL offset.
   var cur=new List<CodeInstruction>(source);var orig=PatchProcessor.GetOriginalInstructions(method); var map=new Dictionary<short,OpCode>();foreach(var f in typeof(OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static)){var op=(OpCode)f.GetValue(null);map[op.Value]=op;}var bytes=method.GetMethodBody().GetILAsByteArray();var starts=new List<int>();for(var index=0;index<bytes.Length;){starts.Add(index);short op=bytes[index++];if(op==0xFE)op=(short)(0xFE00|bytes[index++]);var code=map[op];switch(code.OperandType){case OperandType.ShortInlineBrTarget:case OperandType.ShortInlineI:case OperandType.ShortInlineVar:index+=1;break;case OperandType.InlineVar:index+=2;break;case OperandType.InlineI8:case OperandType.InlineR:index+=8;break;case OperandType.InlineSwitch:index+=4+4*BitConverter.ToInt32(bytes,index);break;default:if(code.OperandType!=OperandType.InlineNone)index+=4;break;}if(index>bytes.Length)throw new InvalidOperationException("Truncated original IL.");}
   // The three counts must match so that offsets[i] describes cur[i].
   if(cur.Count!=starts.Count||orig.Count!=starts.Count)throw new InvalidOperationException("Instruction count changed.");
   // Any change in opcode, operand or exception-block shape throws, so offsets cannot be applied
   // to altered code.
   for(var i=0;i<cur.Count;i++){var now=cur[i];var was=orig[i];if(Branch(now.opcode)!=Branch(was.opcode)||!Operand(now.operand,was.operand,cur,orig)||now.blocks.Count!=was.blocks.Count)throw new InvalidOperationException("Native instruction changed.");for(var j=0;j<now.blocks.Count;j++)if(now.blocks[j].blockType!=was.blocks[j].blockType||now.blocks[j].catchType!=was.blocks[j].catchType)throw new InvalidOperationException("Native EH changed.");}
   offsets=starts.ToArray();return cur;
  }
  /// <summary>
  /// Labels and block starts move to the inserted first instruction, so jumps and try or catch
  /// entries run the new code. EndExceptionBlock stays on the original so the block still closes
  /// after it.
  /// </summary>
  static void Labels(CodeInstruction old,CodeInstruction first){first.labels.AddRange(old.labels);old.labels.Clear();foreach(var b in old.blocks.ToArray())if(b.blockType!=ExceptionBlockType.EndExceptionBlock){first.blocks.Add(b);old.blocks.Remove(b);}}
  /// <summary>
  /// Before each ret, and at one fixed offset, Mark(token, offset, isReturn) is inserted. A
  /// preceding prefix opcode such as tail. would be separated from its instruction, so that case
  /// throws.
  /// </summary>
  static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod,ILGenerator generator){var token=NativeIdentity.Token(__originalMethod);int[] offsets;var source=View(instructions,__originalMethod,out offsets);for(var i=0;i<source.Count;i++){var c=source[i];var off=offsets[i];var ret=c.opcode==OpCodes.Ret;if(ret||(token==100676453&&off==306)){if(i>0&&source[i-1].opcode.OpCodeType==OpCodeType.Prefix)throw new InvalidOperationException("Marker within native prefix group.");var first=new CodeInstruction(OpCodes.Ldc_I4,token);Labels(c,first);yield return first;yield return new CodeInstruction(OpCodes.Ldc_I4,off);yield return new CodeInstruction(ret?OpCodes.Ldc_I4_1:OpCodes.Ldc_I4_0);yield return new CodeInstruction(OpCodes.Call,Hook("Mark"));}if(ret&&token==100669409){yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Call,Hook("God"));}
   // store holds only for Research targets at the listed token and offset pairs.
   var research=Research.IsTarget(token);var store=research&&((token==100670538&&off==2)||(token==100670551&&off==12)||(token==100670533&&off==2)||(token==100670535&&off==2)||(token==100670494&&off==2));
   // Saves the top float, duplicates the value under it, and calls ResearchProject, whose result
   // becomes the float the native instruction consumes.
   if(research&&token==100670557&&off==32){var value=generator.DeclareLocal(typeof(float));var first=new CodeInstruction(OpCodes.Stloc,value);Labels(c,first);yield return first;yield return new CodeInstruction(OpCodes.Dup);yield return new CodeInstruction(OpCodes.Ldloc,value);yield return new CodeInstruction(OpCodes.Call,Hook("ResearchProject"));}
   // c must be a call here. Its first parameter's argument is saved, the value beneath is
   // duplicated, and the hook is called, with this added for reward. Reloading the local restores
   // the stack the call expects.
   var clear=research&&token==100670552&&off==49;var reward=research&&token==100667712&&off==21;if(clear||reward){var method=(MethodInfo)c.operand;var value=generator.DeclareLocal(method.GetParameters()[0].ParameterType);var first=new CodeInstruction(OpCodes.Stloc,value);Labels(c,first);yield return first;yield return new CodeInstruction(OpCodes.Dup);yield return new CodeInstruction(OpCodes.Ldloc,value);if(reward)yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Call,Hook(clear?"ResearchClear":"ResearchReward"));yield return new CodeInstruction(OpCodes.Ldloc,value);}
   // Pushes the token, this and the boxed first argument for BeforeStore, leaving the stack for c
   // untouched.
   if(store){var first=new CodeInstruction(OpCodes.Ldc_I4,token);Labels(c,first);yield return first;yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Ldarg_1);yield return new CodeInstruction(OpCodes.Box,__originalMethod.GetParameters()[0].ParameterType);yield return new CodeInstruction(OpCodes.Call,Hook("ResearchBeforeStore"));}
   // Runs after Mark and before each ret of a Research target.
   if(research&&ret)yield return new CodeInstruction(OpCodes.Call,Hook("ResearchBoundary"));
   yield return c;
   if(store){yield return new CodeInstruction(OpCodes.Ldc_I4,token);yield return new CodeInstruction(OpCodes.Ldarg_0);yield return new CodeInstruction(OpCodes.Call,Hook("ResearchAfterStore"));}
   if(clear)yield return new CodeInstruction(OpCodes.Call,Hook("ResearchAfterClear"));if(reward)yield return new CodeInstruction(OpCodes.Call,Hook("ResearchAfterReward"));
   // Emitted after every call in a Research target.
   if(research&&(c.opcode==OpCodes.Call||c.opcode==OpCodes.Callvirt))yield return new CodeInstruction(OpCodes.Call,Hook("ResearchBoundary"));
   // Duplicates the value that the instruction at offset 1 left, hands the copy to Restored, and
   // keeps the original on the stack.
   if(token==100670121&&off==1){yield return new CodeInstruction(OpCodes.Dup);yield return new CodeInstruction(OpCodes.Call,Hook("Restored"));}
  }
 }
}
}
