/*
 * Binds numeric tokens to methods of a loaded assembly and checks that each bound body still
 * matches a recorded form. Bind reads NativeBindings.Rows, finds each method by type name and
 * Signature string, runs Verify against the expected IL bytes, operand keys and locals/exception
 * shape, then stores it in Methods, where Token later maps a method back to its key. TypeKey and
 * Signature build keys from full names, assembly names and generic arguments, so members are
 * compared by those keys rather than by metadata token values. The row with token 0x060015EC must
 * begin with a fixed BepInEx startup call sequence, which Verify checks and then skips.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
namespace GarvaRel.Modules.CarTrader
{
  internal static class NativeIdentity
  {
    /// <summary>
    /// Filled only by Bind, keyed by the token parsed from each row; Token searches it by value.
    /// </summary>
    internal static readonly Dictionary<int,MethodBase> Methods=new Dictionary<int,MethodBase>();
    private static readonly Dictionary<short,OpCode> Ops=new Dictionary<short,OpCode>();
    /// <summary>
    /// Keyed by OpCode.Value; two-byte opcodes carry negative values, matching the
    /// (short)(0xFE00|b) lookup in Verify.
    /// </summary>
    static NativeIdentity(){foreach(FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Static|BindingFlags.Public)){OpCode o=(OpCode)f.GetValue(null);Ops.Add(o.Value,o);}}
    internal static string TypeKey(Type t)
    {
      // Builds a key from the element type plus a suffix: by-ref adds "&", pointer "*", and an
      // array "[" with rank minus one commas and "]", so a rank-2 array ends in "[,]".
      if(t.IsByRef)return TypeKey(t.GetElementType())+"&";
      if(t.IsPointer)return TypeKey(t.GetElementType())+"*";
      if(t.IsArray)return TypeKey(t.GetElementType())+"["+new string(',',t.GetArrayRank()-1)+"]";
      // Generic parameters are keyed by position only, "!n" for a type's parameter and "!!n" for a
      // method's.
      if(t.IsGenericParameter)return(t.DeclaringMethod==null?"!":"!!")+t.GenericParameterPosition;
      // Named types use FullName, "@" and the assembly's simple name; constructed generics use the
      // definition's name and append their argument keys in angle brackets.
      string result=(t.IsGenericType?t.GetGenericTypeDefinition().FullName:t.FullName)+"@"+t.Assembly.GetName().Name;
      if(t.IsGenericType)result+="<"+string.Join(",",Array.ConvertAll(t.GetGenericArguments(),new Converter<Type,string>(TypeKey)))+">";
      return result;
    }
    /// <summary>
    /// Form is Type::Name&lt;generic args&gt;(param keys):return key#IsStatic; a constructor is not
    /// a MethodInfo and gets the System.Void@mscorlib return.
    /// </summary>
    internal static string Signature(MethodBase m){MethodInfo method=m as MethodInfo;string generic=m.IsGenericMethod?"<"+string.Join(",",Array.ConvertAll(m.GetGenericArguments(),new Converter<Type,string>(TypeKey)))+">":"";return TypeKey(m.DeclaringType)+"::"+m.Name+generic+"("+string.Join(",",Array.ConvertAll(m.GetParameters(),new Converter<ParameterInfo,string>(delegate(ParameterInfo p){return TypeKey(p.ParameterType);})))+"):"+(method==null?"System.Void@mscorlib":TypeKey(method.ReturnType))+"#"+m.IsStatic;}
    /// <summary>
    /// A closed generic method is reduced to its definition before the linear scan; a method not
    /// found in Methods throws.
    /// </summary>
    internal static int Token(MethodBase m){MethodInfo method=m as MethodInfo;if(method!=null&&method.IsGenericMethod&&!method.IsGenericMethodDefinition)m=method.GetGenericMethodDefinition();foreach(var pair in Methods)if(pair.Value==m)return pair.Key;throw new InvalidOperationException("Unbound original method identity.");}
    /// <summary>
    /// Row text fields are Base64 of UTF-8.
    /// </summary>
    internal static string Decode(string s){return Encoding.UTF8.GetString(Convert.FromBase64String(s));}
    internal static MethodBase Find(Assembly assembly,string type,string signature)
    {
      // GetType with throwOnError true fails on a missing type; methods are searched among
      // declared members only, then constructors including static ones.
      Type t=assembly.GetType(type,true);MethodBase result=null;
      // Two members with the same signature string are rejected instead of picking one, and no
      // match at all also throws.
      foreach(MethodBase m in t.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly))if(Signature(m)==signature)
      {if(result!=null)throw new InvalidOperationException("Ambiguous body identity.");result=m;}
      foreach(ConstructorInfo c in t.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static))if(Signature(c)==signature)
      {if(result!=null)throw new InvalidOperationException("Ambiguous ctor identity.");result=c;}
      if(result==null)throw new InvalidOperationException("Bound signature missing: "+signature);return result;
    }
    /// <summary>
    /// Two hex digits per byte, e.g. "0aff" gives {10, 255}; an odd trailing digit is ignored.
    /// </summary>
    private static byte[] Hex(string s){byte[] result=new byte[s.Length/2];for(int i=0;i<result.Length;i++)result[i]=Convert.ToByte(s.Substring(i*2,2),16);return result;}
    internal static void Bind(Assembly assembly)
    {
      // Rebinds from scratch; each row splits on '|' into hex token, Base64 type name, Base64
      // signature, hex expected IL, Base64 operand map and Base64 shape.
      Methods.Clear();foreach(string row in NativeBindings.Rows)
      {
        // Verify runs before Methods.Add, so a failing row throws with earlier rows already
        // stored; a repeated token also throws from Add.
        string[] fields=row.Split('|');int token=Convert.ToInt32(fields[0],16);MethodBase method=Find(assembly,Decode(fields[1]),Decode(fields[2]));Verify(method,Hex(fields[3]),Decode(fields[4]),Decode(fields[5]),token==0x060015EC);Methods.Add(token,method);
      }
    }
    private static Type[] TypeArgs(MethodBase m){return m.DeclaringType.IsGenericType?m.DeclaringType.GetGenericArguments():null;}
    private static Type[] MethodArgs(MethodBase m){return m.IsGenericMethod?m.GetGenericArguments():null;}
    /// <summary>
    /// Turns a metadata token into a key, resolving it in the context method's module with that
    /// method's generic arguments; strings are re-encoded as Base64 UTF-8.
    /// </summary>
    private static string MemberKey(MethodBase context,int token,OperandType kind)
    {
      if(kind==OperandType.InlineString)return "str:"+Convert.ToBase64String(Encoding.UTF8.GetBytes(context.Module.ResolveString(token)));
      if(kind==OperandType.InlineMethod)return "method:"+Signature(context.Module.ResolveMethod(token,TypeArgs(context),MethodArgs(context)));
      if(kind==OperandType.InlineField){FieldInfo f=context.Module.ResolveField(token,TypeArgs(context),MethodArgs(context));return "field:"+TypeKey(f.DeclaringType)+"::"+f.Name+":"+TypeKey(f.FieldType);}
      if(kind==OperandType.InlineType)return "type:"+TypeKey(context.Module.ResolveType(token,TypeArgs(context),MethodArgs(context)));
      // ldtoken may name a type, method or field, each keyed like its own case above; any other
      // member falls through to the throw.
      if(kind==OperandType.InlineTok)
      {
        MemberInfo member=context.Module.ResolveMember(token,TypeArgs(context),MethodArgs(context));
        if(member is Type)return "type:"+TypeKey((Type)member);
        if(member is MethodBase)return "method:"+Signature((MethodBase)member);
        FieldInfo field=member as FieldInfo;if(field!=null)return "field:"+TypeKey(field.DeclaringType)+"::"+field.Name+":"+TypeKey(field.FieldType);
      }
      throw new InvalidOperationException("Unsupported bound token operand.");
    }
    private static int Prefix(MethodBase m,byte[] code)
    {
      // Requires at least 17 bytes laid out as ldnull (0x14), ldc.i4.0 (0x16) and three call
      // (0x28) instructions at offsets 2, 7 and 12, each a one-byte opcode plus a 4-byte token.
      if(code.Length<17||code[0]!=0x14||code[1]!=0x16||code[2]!=0x28||code[7]!=0x28||code[12]!=0x28)throw new InvalidOperationException("Official startup prefix absent.");
      var owners=new[]{"BepInEx.Preloader.PreloaderConsoleListener","BepInEx.Bootstrap.Chainloader","BepInEx.Bootstrap.Chainloader"};
      var names=new[]{"get_LogEvents","Initialize","Start"};var assemblies=new[]{"BepInEx.Preloader","BepInEx","BepInEx"};var arity=new[]{0,3,0};
      var methods=new MethodInfo[3];
      // Tokens sit at 3, 8 and 13, right after each call opcode; each must resolve to the listed
      // static method with that owner, assembly and parameter count.
      for(int i=0;i<3;i++){MethodInfo method=m.Module.ResolveMethod(BitConverter.ToInt32(code,3+5*i)) as MethodInfo;
        if(method==null||method.DeclaringType.FullName!=owners[i]||method.Name!=names[i]||method.DeclaringType.Assembly.GetName().Name!=assemblies[i]||!method.IsStatic||method.GetParameters().Length!=arity[i])throw new InvalidOperationException("Foreign startup prefix.");
        methods[i]=method;
      }
      var parameters=methods[1].GetParameters();
      // Initialize must take (string, bool, ICollection<LogEventArgs>) and return void, Start must
      // return void, and get_LogEvents must return List<LogEventArgs>.
      if(parameters[0].ParameterType!=typeof(string)||parameters[1].ParameterType!=typeof(bool)||parameters[2].ParameterType!=typeof(ICollection<BepInEx.Logging.LogEventArgs>)||methods[0].ReturnType!=typeof(List<BepInEx.Logging.LogEventArgs>)||methods[1].ReturnType!=typeof(void)||methods[2].ReturnType!=typeof(void))
        throw new InvalidOperationException("Foreign startup signature.");
      // The prefix length is returned so Verify compares only the bytes after it and shifts
      // exception offsets by it.
      return 17;
    }
    internal static void Verify(MethodBase m,byte[] expected,string operandMap,string shape,bool startup)
    {
      // Compares the live body after any startup prefix; its remaining length must equal the
      // expected length exactly.
      MethodBody mb=m.GetMethodBody();if(mb==null)throw new InvalidOperationException("Bound body absent.");byte[] live=mb.GetILAsByteArray();int offset=startup?Prefix(m,live):0;if(live.Length-offset!=expected.Length)throw new InvalidOperationException("Native body length changed.");
      // Operand map items are offset:Base64-key pairs separated by ';', the offset being that of
      // the 4-byte operand within the prefix-stripped body.
      var mapped=new Dictionary<int,string>();if(operandMap.Length!=0)foreach(var item in operandMap.Split(';')){string[] pair=item.Split(':');mapped.Add(int.Parse(pair[0]),Decode(pair[1]));}
      // Works on a copy so token bytes can be overwritten without touching the live IL array.
      byte[] copy=new byte[expected.Length];Array.Copy(live,offset,copy,0,copy.Length);
      for(int cursor=0;cursor<copy.Length;)
      {
        short raw=copy[cursor++];if(raw==0xFE)raw=(short)(0xFE00|copy[cursor++]);OpCode op;if(!Ops.TryGetValue(raw,out op))throw new InvalidOperationException("Unknown IL opcode.");
        int operandBytes=0;switch(op.OperandType){case OperandType.ShortInlineBrTarget:case OperandType.ShortInlineI:case OperandType.ShortInlineVar:operandBytes=1;break;case OperandType.InlineVar:operandBytes=2;break;case OperandType.InlineI8:case OperandType.InlineR:operandBytes=8;break;case OperandType.InlineSwitch:operandBytes=4+4*BitConverter.ToInt32(copy,cursor);break;case OperandType.InlineNone:break;case OperandType.InlineMethod:case OperandType.InlinePhi:case OperandType.InlineTok:case OperandType.InlineType:case OperandType.ShortInlineR:default:operandBytes=4;break;}
        // An operand extending past the body end is rejected.
        if(cursor+operandBytes>copy.Length)throw new InvalidOperationException("Truncated bound body.");
        // Each metadata operand needs a map entry whose key matches the resolved member; the
        // expected bytes are then copied in so token values never fail the byte comparison, and
        // the entry is consumed.
        if(op.OperandType==OperandType.InlineString||op.OperandType==OperandType.InlineMethod||op.OperandType==OperandType.InlineField||op.OperandType==OperandType.InlineType||op.OperandType==OperandType.InlineTok)
        {string key;if(!mapped.TryGetValue(cursor,out key)||MemberKey(m,BitConverter.ToInt32(copy,cursor),op.OperandType)!=key)throw new InvalidOperationException("Native operand identity changed: "+Signature(m)+" offset "+cursor);Array.Copy(expected,cursor,copy,cursor,4);mapped.Remove(cursor);}
        // calli signatures have no key form and are refused.
        if(op.OperandType==OperandType.InlineSig)throw new InvalidOperationException("Unbound calli signature.");
        cursor+=operandBytes;
      }
      // Leftover map entries mean the recorded body had a metadata operand at an offset where the
      // live body has none.
      if(mapped.Count!=0)throw new InvalidOperationException("Missing metadata operand.");
      // With tokens normalized, any differing byte is a changed opcode, immediate or branch.
      for(int i=0;i<expected.Length;i++)if(expected[i]!=copy[i])throw new InvalidOperationException("Native opcode/value/branch changed.");
      // Shape starts with the InitLocals flag, then each local as ;L:type key:pinned flag.
      var sb=new StringBuilder();sb.Append(mb.InitLocals?"1":"0");foreach(LocalVariableInfo local in mb.LocalVariables)sb.Append(";L:").Append(TypeKey(local.LocalType)).Append(":").Append(local.IsPinned?"1":"0");
      // Each clause adds ;E:flags,try offset,try length,handler offset,handler length,filter
      // offset or -1,catch type key for typed catches; offsets subtract the prefix length to match
      // the stripped body.
      foreach(ExceptionHandlingClause clause in mb.ExceptionHandlingClauses)sb.Append(";E:").Append((int)clause.Flags).Append(',').Append(clause.TryOffset-offset).Append(',').Append(clause.TryLength).Append(',').Append(clause.HandlerOffset-offset).Append(',').Append(clause.HandlerLength).Append(',').Append(clause.Flags==ExceptionHandlingClauseOptions.Filter?clause.FilterOffset-offset:-1).Append(',').Append(clause.Flags==ExceptionHandlingClauseOptions.Clause?TypeKey(clause.CatchType):"");
      if(sb.ToString()!=shape)throw new InvalidOperationException("Native locals/EH changed.");
    }
  }
}
