/*
 * Installs Harmony patches on a fixed list of game methods and routes every call through shared
 * enter/exit bookkeeping. Install resolves each listed id to a method, picks a postfix by its
 * return type, registers the four patch methods with NativeContract, patches it, and after the
 * loop requires NativeContract.Intact. At run time Prefix creates a Call record that Harmony
 * carries as state, and the postfix and Final both lead into End, which finishes that record once.
 * The Transform transpiler injects calls to Mark before returns and selected stores or calls, and
 * to After following selected stores, using offsets parsed from the original IL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;
namespace GarvaRel.Modules.CarTrader
{
  internal static class NativeHooks
  {
    /// <summary>
    /// Per-invocation state handed from Prefix to the postfix and finalizer; Ended is set by the
    /// first End so the second caller returns early.
    /// </summary>
    internal sealed class Call
    {
      internal int Id;
      internal object Owner;
      internal Lifecycle.Scope Scope;
      internal bool Ended;
    }
    /// <summary>
    /// Row numbers of the patched methods; Install ORs each with 0x06000000 to form the method
    /// token, and the position in this array becomes the ordinal reported on failure.
    /// </summary>
    internal static readonly int[] Targets=new[]{5615,5755,5736,5637,5638,318,319,321,323,8490,8491,681,687,675,3524,3525,3528,3531,3605,3640,4750,3864,3840,3866,3933,3934,3932,3762,3760,3885,3883,3606,3596,3597,1301,1302,5851,4662,4708,5029,5030,5521,5952,5956,4299,4301,4306,4307,4325,4327,4308,4310,4311,4313,4314};
    internal static void Install()
    {
      Harmony harmony=new Harmony("lanrenix.cartrader.singleplayer");
      for(int o=0;o<Targets.Length;o++){int a=Targets[o];MethodBase m=NativeContract.Method(0x06000000|a);var s=(MethodInfo)m;
        // Postfix chosen by the original's return type: void goes to PostVoid, bool to PostBool,
        // anything assignable to IEnumerator to PostIterator, and every other type to PostObject.
        string n=s.ReturnType==typeof(void)?"PostVoid":s.ReturnType==typeof(bool)?"PostBool":typeof(IEnumerator).IsAssignableFrom(s.ReturnType)?"PostIterator":"PostObject";
        // Index order is prefix, postfix, transpiler, finalizer; the same array feeds
        // NativeContract.Allowed, the HarmonyMethod arguments and the failure text, so these
        // positions must stay aligned.
        var allowed=new[]{SelectPrefix(a),AccessTools.Method(typeof(NativeHooks),n),AccessTools.Method(typeof(NativeHooks),"Transform"),AccessTools.Method(typeof(NativeHooks),"Final")};
        NativeContract.Allowed.Add(m,allowed);
        // o counts the targets already patched, so a failure reports how many earlier patches
        // succeeded, e.g. the third target fails as Ordinal=3/55 with Successes=2.
        PatchOnce(0x06000000|a,o+1,Targets.Length,o,m,allowed,()=>harmony.Patch(m,new HarmonyMethod(allowed[0]),new HarmonyMethod(allowed[1]),new HarmonyMethod(allowed[2]),new HarmonyMethod(allowed[3])));
      }
      // Checked only after every patch is in place; a failed check aborts startup with an
      // exception.
      if(!NativeContract.Intact())throw new InvalidOperationException("Die Spielroutine wurde verändert.");
    }
    /// <summary>
    /// Target 681 gets the variant without __args, which forwards an empty argument array to
    /// Prefix.
    /// </summary>
    internal static MethodInfo SelectPrefix(int id){return AccessTools.Method(typeof(NativeHooks),id==681?"PrefixWithoutArgs":"Prefix");}
    internal static void PrefixWithoutArgs(MethodBase __originalMethod,object __instance,out Call __state){Prefix(__originalMethod,__instance,new object[0],out __state);}
      internal static void PatchOnce(int token,int ordinal,int total,int successes,MethodBase target,MethodInfo[] patches,Action patch)
      {
        // A patch exception is rethrown wrapped in a diagnostic message, with the original kept as
        // InnerException.
        try{patch();}
        catch(Exception error)
        {
          throw new InvalidOperationException(PatchFailure(token,ordinal,total,successes,target,patches,error),error);
        }
      }
      private static string DiagnosticRead(Func<string> read,int limit)
      {
        // Reading a diagnostic value must not throw: null becomes "<null>", an exception becomes
        // "<unavailable>", and longer text is cut, e.g. 300 chars at limit 256 keep 256 plus
        // "<truncated>".
        try{string value=read()??"<null>";return value.Length<=limit?value:value.Substring(0,limit)+"<truncated>";}
        catch{return "<unavailable>";}
      }
      private static string DiagnosticMethod(MethodBase m){return DiagnosticRead(()=>m.DeclaringType.FullName+"::"+m?.ToString(),256);}
      internal static string PatchFailure(int token,int ordinal,int total,int successes,MethodBase target,MethodInfo[] patches,Exception error)
      {
        try
        {
          var failure=new StringBuilder();
          failure.Append("Hook startup failed; Token=").Append(token.ToString("X8"))
            .Append("; Ordinal=").Append(ordinal).Append('/').Append(total).Append("; Successes=").Append(successes)
            .Append("; Phase=Harmony.Patch; Target=").Append(DiagnosticMethod(target));
          string[]names=new[]{"Prefix","Postfix","Transpiler","Finalizer"};
          for(int i=0;i<names.Length;i++){int index=i;failure.Append("; ").Append(names[i]).Append('=').Append(DiagnosticRead(()=>DiagnosticMethod(patches[index]),288));}
          var chain=new List<Exception>();
          // Walks at most four levels of InnerException; a deeper chain is flagged as depth
          // truncated just below.
          for(Exception cause=error;cause!=null&&chain.Count<4;cause=cause.InnerException)chain.Add(cause);
          for(int i=0;i<chain.Count;i++){Exception cause=chain[i];failure.Append("; Cause[").Append(i).Append("]=").Append(DiagnosticRead(()=>cause.GetType().FullName,96)).Append(": ").Append(DiagnosticRead(()=>cause.Message,384));}
          if(chain.Count==4&&chain[3].InnerException!=null)failure.Append("; Cause=<depth truncated>");
          for(int i=0;i<chain.Count;i++){Exception cause=chain[i];failure.Append("; Stack[").Append(i).Append("]=").Append(DiagnosticRead(()=>cause.StackTrace,256));}
          string diagnostic=failure.ToString();
          // Caps the message at 4096 chars: 4085 chars plus the 11-char "<truncated>" marker gives
          // exactly 4096.
          return diagnostic.Length<=4096?diagnostic:diagnostic.Substring(0,4085)+"<truncated>";
        }
        catch{return "Hook startup failed; diagnostic unavailable.";}
      }
    internal static void Prefix(MethodBase __originalMethod,object __instance,object[] __args,out Call __state)
    {
      // The state is created before the try so the postfix and finalizer still receive it when a
      // check below throws; the id keeps only the low 24 bits, the row number.
      int id=NativeContract.Token(__originalMethod)&0x00FFFFFF;__state=new Call{Id=id,Owner=__instance};
      // A hooked call must run on the thread Plugin.OnThread accepts; otherwise it throws before
      // Lifecycle.Enter runs, and the fault is recorded with phase "prefix" and rethrown.
      try{if(!Plugin.OnThread)throw new InvalidOperationException("Spielhauptthread erforderlich.");
        if(id==318)Lifecycle.LoaderEnter(__instance);
        __state.Scope=Lifecycle.Enter(id,__instance);
        // For 3528 the first argument is compared by reference with the entered scope's
        // Source.Save; a different object retires that source before the effects see the call.
        if(id==3528&&__state.Scope.Source!=null&&__args[0]!=(object)__state.Scope.Source.Save)Lifecycle.Retire(__state.Scope.Source,true);
        if((id==3605||id==3640)&&Lifecycle.Active!=null&&__instance==Lifecycle.Active.Root)Lifecycle.Retire(Lifecycle.Active,true);
        if(id==4750)Plugin.AuthorityRetire();
        if(id==8490&&Lifecycle.Active!=null&&__instance==Lifecycle.Active.Iterator&&!Lifecycle.Active.LoaderDone)Lifecycle.Retire(Lifecycle.Active,true);
        Effects.Enter(id,__instance,__args);
      }catch(Exception error){ActionFault.Capture(error,id,"prefix",-1);throw;}
    }
    internal static void PostVoid(Call __state){End(__state,null,null);}
    internal static void PostBool(Call __state,bool __result){End(__state,__result,null);}
    /// <summary>
    /// Iterator and object results are passed to Lifecycle before End, with a null scope when no
    /// state exists.
    /// </summary>
    internal static void PostIterator(Call __state,IEnumerator __result){Lifecycle.Iterator(__state==null?null:__state.Scope,__result);End(__state,__result,null);}
    internal static void PostObject(Call __state,object __result){Lifecycle.Snapshot(__state==null?null:__state.Scope,__result);End(__state,__result,null);}
    /// <summary>
    /// Harmony runs this finalizer on both normal and faulting exits, after the postfix, so on a
    /// normal return End is reached twice; returning __exception lets a fault propagate.
    /// </summary>
    internal static Exception Final(Call __state,Exception __exception){End(__state,null,__exception);return __exception;}
    // Invariant: Finalizer preserves the original exception while scope and effect guards end once.
    internal static void End(Call state,object result,Exception error)
    {
      // Ended is set before any callee runs, so a throw from Effects.Leave or Lifecycle.Leave
      // cannot lead to a second pass through End.
      if(state==null||state.Ended)return;state.Ended=true;ActionFault.Capture(error,state.Id,"final",-1);
      // Lifecycle.Leave sits in finally so the scope is closed even when Effects.Leave throws;
      // each failure is tagged with its own phase before rethrowing.
      try{Effects.Leave(state.Id,state.Owner,error);}
      catch(Exception failure){ActionFault.Capture(failure,state.Id,"post",-1);throw;}
      finally{try{Lifecycle.Leave(state.Scope,result,error);}catch(Exception failure){ActionFault.Capture(failure,state.Id,"lifecycle-end",-1);throw;}}
    }
    /// <summary>
    /// Target of the calls Transform injects before each terminal instruction, receiving the
    /// method's row id and the IL offset of that instruction.
    /// </summary>
    internal static void Mark(int id,int offset)
    {
      try{Lifecycle.Mark(id,offset);Effects.Mark(id,offset);}
      catch(Exception error){ActionFault.Capture(error,id,"mark",offset);throw;}
    }
    internal static void After(int id,int offset)
    {
      // Runs after the instrumented stores; two fixed points also advance Lifecycle, with 681
      // reporting offset 184 although the hook fires after offset 179.
      try{Effects.After(id,offset);if(id==687&&offset==77)Lifecycle.Mark(id,77);if(id==681&&offset==179)Lifecycle.Mark(id,184);}
      catch(Exception error){ActionFault.Capture(error,id,"after",offset);throw;}
    }
    internal static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> input,MethodBase __originalMethod)
    {
      // Harmony's instruction list must hold exactly one entry per original IL instruction,
      // because offsets[i] is taken as the offset of code[i]; a mismatch aborts the patch.
      var code=new List<CodeInstruction>(input);int[] offsets=Offsets(__originalMethod.GetMethodBody().GetILAsByteArray());if(offsets.Length!=code.Count)throw new InvalidOperationException("Originaler Instruktionsplan verändert.");int token=NativeContract.Token(__originalMethod)&0x00FFFFFF;
      // Terminal points are every ret and, in effect methods, every store or call; the index moves
      // back over prefix opcodes such as constrained. or volatile. so Mark never splits a prefix
      // from its instruction, while the value stays the instruction's own offset.
      var terminal=new Dictionary<int,int>();for(int i=0;i<code.Count;i++)
      {var op=code[i].opcode;if(op==OpCodes.Ret||(IsEffect(token)&&(op==OpCodes.Stfld||op==OpCodes.Stsfld||op==OpCodes.Call||op==OpCodes.Callvirt))){int j=i;while(j>0&&code[j-1].opcode.OpCodeType==OpCodeType.Prefix)j--;terminal.Add(j,offsets[i]);}}
      var output=new List<CodeInstruction>();
      // The first injected instruction takes over the original's labels and block openings, so
      // branches and protected regions that started at that instruction now start at the Mark
      // call.
      for(int i=0;i<code.Count;i++){CodeInstruction item=code[i];int terminalOffset;if(terminal.TryGetValue(i,out terminalOffset)){var t=new CodeInstruction(OpCodes.Ldc_I4,token);MoveEntries(item,t);output.Add(t);output.Add(new CodeInstruction(OpCodes.Ldc_I4,terminalOffset));output.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(NativeHooks),"Mark")));}output.Add(item);
        // After is inserted following every field store in effect methods and following four fixed
        // offsets, so it runs once the value has been written.
        if((IsEffect(token)&&(item.opcode==OpCodes.Stfld||item.opcode==OpCodes.Stsfld))||(token==3864&&(offsets[i]==26||offsets[i]==53))||(token==687&&offsets[i]==77)||(token==681&&offsets[i]==179)){output.Add(new CodeInstruction(OpCodes.Ldc_I4,token));output.Add(new CodeInstruction(OpCodes.Ldc_I4,offsets[i]));output.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(NativeHooks),"After")));}}
      return output;
    }
    /// <summary>
    /// Row ids whose bodies get the extra store/call instrumentation, including the ranges 3932 to
    /// 3934 and 4308 to 4314.
    /// </summary>
    internal static bool IsEffect(int id){return id==3596||id==3597||id==3606||id==3840||id==3864||id==3866||(id>=3932&&id<=3934)||id==3760||id==3762||id==3883||id==3885||id==1301||id==1302||id==5851||id==4662||id==4708||id==5029||id==5030||id==5521||id==5952||id==5956||id==4299||id==4301||id==4306||id==4307||id==4325||id==4327||id>=4308&&id<=4314;}
    // Invariant: transferred labels/regions leave the source.
    private static void MoveEntries(CodeInstruction from,CodeInstruction to)
    {
      to.labels.AddRange(from.labels);from.labels.Clear();
      // End-of-block markers stay on the original instruction so each region still closes where it
      // did; only the other markers move.
      foreach(var block in from.blocks)if(block.blockType!=ExceptionBlockType.EndExceptionBlock)to.blocks.Add(block);
      from.blocks.RemoveAll(b=>b.blockType!=ExceptionBlockType.EndExceptionBlock);
    }
    internal static int[] Offsets(byte[] il)
    {
      // Table from opcode value to OpCode; two-byte opcodes have a negative Value, matching the
      // (short)(0xFE00|b) cast below.
      var ops=new Dictionary<short,OpCode>();foreach(FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static)){OpCode o=(OpCode)f.GetValue(null);ops[o.Value]=o;}
      var result=new List<int>();int cursor=0;
      while(cursor<il.Length)
      {
        // Records each instruction's start offset, then reads a second byte when the first is the
        // 0xFE prefix.
        result.Add(cursor);short raw=il[cursor++];if(raw==0xFE)raw=(short)(0xFE00|il[cursor++]);OpCode op=ops[raw];
        switch(op.OperandType)
        {case OperandType.ShortInlineBrTarget:case OperandType.ShortInlineI:case OperandType.ShortInlineVar:cursor+=1;break;
         case OperandType.InlineVar:cursor+=2;break;
         case OperandType.InlineI8:case OperandType.InlineR:cursor+=8;break;
         // A switch operand is a 4-byte count plus that many 4-byte targets, e.g. 3 targets skip
         // 16 bytes.
         case OperandType.InlineSwitch:int n=BitConverter.ToInt32(il,cursor);cursor+=4+4*n;break;
         case OperandType.InlineNone:break;
         // The 4-byte default also covers long branches, InlineI, InlineString, InlineField and
         // InlineSig.
         case OperandType.InlineMethod:case OperandType.InlinePhi:case OperandType.InlineTok:case OperandType.InlineType:case OperandType.ShortInlineR:default:cursor+=4;break;
        }
      }
      // The walk must land exactly on the body's end; any other result means the operand sizes and
      // the body disagree.
      if(cursor!=il.Length)throw new InvalidOperationException("Originaler IL-Rand ungültig.");
      return result.ToArray();
    }
  }
}
