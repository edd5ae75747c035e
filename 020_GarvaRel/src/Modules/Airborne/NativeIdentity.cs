/*
 * Binds recorded metadata tokens to the declared methods and constructors of a loaded assembly,
 * and checks that each bound body still matches a recorded fingerprint. Types and methods are
 * turned into text keys (TypeKey, Signature) so that recorded rows can be matched as strings. Find
 * locates a member by such a key. Verify walks the IL, compares each metadata operand by what it
 * resolves to rather than by its raw token, then compares the remaining bytes and the locals and
 * exception-clause shape. Token only answers for methods that Bind has already placed in Methods.
 */
using System;
namespace GarvaRel.Modules.Airborne {
 /// <summary>
 /// The same binding as 011's NativeIdentity (GarvaRel.Modules.Grave), for this game's assembly.
 /// Binds recorded metadata tokens to reflected methods and checks each method's IL, metadata
 /// operands, locals and exception clauses against recorded values.
 /// </summary>
 internal static class NativeIdentity {
  /// <summary>
  /// Maps a recorded token to its bound method. Bind clears and refills it, and Token scans its
  /// values linearly.
  /// </summary>
  internal static readonly System.Collections.Generic.Dictionary<int, System.Reflection.MethodBase> Methods = new System.Collections.Generic.Dictionary<int, System.Reflection.MethodBase>();
  /// <summary>
  /// Keyed by OpCode.Value. For a two-byte opcode, Value is the 0xFE-prefixed pair wrapped into a
  /// negative short, and Verify builds its lookup key the same way.
  /// </summary>
  private static readonly System.Collections.Generic.Dictionary<short, System.Reflection.Emit.OpCode> Ops = new System.Collections.Generic.Dictionary<short, System.Reflection.Emit.OpCode>();
  /// <summary>
  /// Every public static field of OpCodes holds an OpCode, so the cast holds for each field read
  /// here.
  /// </summary>
  static NativeIdentity(){foreach(var f in typeof(System.Reflection.Emit.OpCodes).GetFields(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)){var o=(System.Reflection.Emit.OpCode)f.GetValue(null);Ops.Add(o.Value,o);}}
  /// <summary>
  /// Builds a type key from the full name and the assembly's simple name, recursing through element
  /// and generic-argument types. For example, List&lt;string&gt; from mscorlib becomes
  /// "System.Collections.Generic.List`1@mscorlib&lt;System.String@mscorlib&gt;". A rank-2 array
  /// appends "[,]", and a generic parameter becomes "!n" for a type parameter or "!!n" for a method
  /// parameter.
  /// </summary>
  internal static string TypeKey(Type t){if(t.IsByRef)return TypeKey(t.GetElementType())+"&"; if(t.IsPointer)return TypeKey(t.GetElementType())+"*"; if(t.IsArray)return TypeKey(t.GetElementType())+"["+new string(',',t.GetArrayRank()-1)+"]"; if(t.IsGenericParameter)return(t.DeclaringMethod==null?"!":"!!")+t.GenericParameterPosition; string b=t.IsGenericType?t.GetGenericTypeDefinition().FullName:t.FullName,k=b+"@"+t.Assembly.GetName().Name; if(t.IsGenericType)k+="<"+string.Join(",",Array.ConvertAll(t.GetGenericArguments(),TypeKey))+">"; return k;}
  /// <summary>
  /// The format is "Decl::Name&lt;margs&gt;(params):Return#IsStatic". A constructor is not a
  /// MethodInfo, so its return is written as System.Void@mscorlib. For example, a static void
  /// M(int) gives "…::M(System.Int32@mscorlib):System.Void@mscorlib#True".
  /// </summary>
  internal static string Signature(System.Reflection.MethodBase m){System.Reflection.MethodInfo mi=m as System.Reflection.MethodInfo;string g=m.IsGenericMethod?"<"+string.Join(",",Array.ConvertAll(m.GetGenericArguments(),TypeKey))+">":"";return TypeKey(m.DeclaringType)+"::"+m.Name+g+"("+string.Join(",",Array.ConvertAll(m.GetParameters(),p=>TypeKey(p.ParameterType)))+"):"+(mi==null?"System.Void@mscorlib":TypeKey(mi.ReturnType))+"#"+m.IsStatic;}
  /// <summary>
  /// A closed generic method is mapped back to its definition first, because Find binds only
  /// declared definitions. An unbound method throws.
  /// </summary>
  internal static int Token(System.Reflection.MethodBase m){System.Reflection.MethodInfo mi=m as System.Reflection.MethodInfo;if(mi!=null&&mi.IsGenericMethod&&!mi.IsGenericMethodDefinition)m=mi.GetGenericMethodDefinition();foreach(var kv in Methods)if(kv.Value==m)return kv.Key;throw new InvalidOperationException("Unbound original method identity.");}
  /// <summary>
  /// Decodes Base64 into UTF-8 text.
  /// </summary>
  internal static string Decode(string s){return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));}
  /// <summary>
  /// The type lookup throws if the type is absent. A cheap name test ("::Name(" or "::Name&lt;")
  /// skips most members before the full Signature is built. Exactly one method or constructor may
  /// match: a second match throws as ambiguous, and no match throws.
  /// </summary>
  internal static System.Reflection.MethodBase Find(System.Reflection.Assembly assembly,string type,string signature){Type t=assembly.GetType(type,true);System.Reflection.MethodBase found=null;foreach(var m in t.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.DeclaredOnly)){if(signature.IndexOf("::"+m.Name+"(",StringComparison.Ordinal)<0&&signature.IndexOf("::"+m.Name+"<",StringComparison.Ordinal)<0)continue;if(Signature(m)==signature){if(found!=null)throw new InvalidOperationException("Ambiguous body identity.");found=m;}}foreach(var c in t.GetConstructors(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Instance)){if(signature.IndexOf("::"+c.Name+"(",StringComparison.Ordinal)<0&&signature.IndexOf("::"+c.Name+"<",StringComparison.Ordinal)<0)continue;if(Signature(c)==signature){if(found!=null)throw new InvalidOperationException("Ambiguous ctor identity.");found=c;}}if(found==null)throw new InvalidOperationException("Bound signature missing: "+signature);return found;}
  /// <summary>
  /// Reads two hex digits per byte; for example, "2A00" becomes {0x2A, 0x00}. With an odd length,
  /// the last character is dropped.
  /// </summary>
  private static byte[] Hex(string s){byte[] b=new byte[s.Length/2];for(int i=0;i<b.Length;i++)b[i]=Convert.ToByte(s.Substring(i*2,2),16);return b;}
  /// <summary>
  /// Row layout: token|type|signature|hex IL|operand map|shape. Only the hex IL field is not
  /// Base64. A method must pass Verify before it is added, and a repeated token throws from Add. The
  /// loader's entrypoint (GameManager.OnEnable, as BepInEx.cfg names it) carries BepInEx's startup
  /// prefix ahead of its own body.
  /// </summary>
  internal static void Bind(System.Reflection.Assembly assembly){Methods.Clear();foreach(string row in NativeBindings.Rows){string[] f=row.Split('|');int token=Convert.ToInt32(f[0],16);System.Reflection.MethodBase m=Find(assembly,Decode(f[1]),Decode(f[2]));Verify(m,Hex(f[3]),Decode(f[4]),Decode(f[5]),m.DeclaringType.FullName=="Tangier.Game.Data.GameManager"&&m.Name=="OnEnable");Methods.Add(token,m);}}
  /// <summary>
  /// Gives the generic context for resolving tokens inside the body, or null when the declaring
  /// type is not generic.
  /// </summary>
  private static Type[] TypeArgs(System.Reflection.MethodBase m){return m.DeclaringType.IsGenericType?m.DeclaringType.GetGenericArguments():null;}
  /// <summary>
  /// Supplies the method's own generic arguments for the same resolution, or null when the method
  /// is not generic.
  /// </summary>
  private static Type[] MethodArgs(System.Reflection.MethodBase m){return m.IsGenericMethod?m.GetGenericArguments():null;}
  /// <summary>
  /// Produces the same text form that the operand map records: "str:" followed by the Base64 of the
  /// string, "method:" followed by the signature, "field:Decl::name:Type", or "type:" followed by
  /// the key. An ldtoken operand may be any of the three member kinds and reuses the matching
  /// prefix.
  /// </summary>
  private static string MemberKey(System.Reflection.MethodBase context,int token,System.Reflection.Emit.OperandType kind){if(kind==System.Reflection.Emit.OperandType.InlineString)return "str:"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(context.Module.ResolveString(token)));if(kind==System.Reflection.Emit.OperandType.InlineMethod)return "method:"+Signature(context.Module.ResolveMethod(token,TypeArgs(context),MethodArgs(context)));if(kind==System.Reflection.Emit.OperandType.InlineField){var f=context.Module.ResolveField(token,TypeArgs(context),MethodArgs(context));return "field:"+TypeKey(f.DeclaringType)+"::"+f.Name+":"+TypeKey(f.FieldType);}if(kind==System.Reflection.Emit.OperandType.InlineType)return "type:"+TypeKey(context.Module.ResolveType(token,TypeArgs(context),MethodArgs(context)));if(kind==System.Reflection.Emit.OperandType.InlineTok){var member=context.Module.ResolveMember(token,TypeArgs(context),MethodArgs(context));if(member is Type)return "type:"+TypeKey((Type)member);if(member is System.Reflection.MethodBase)return "method:"+Signature((System.Reflection.MethodBase)member);var f=member as System.Reflection.FieldInfo;if(f!=null)return "field:"+TypeKey(f.DeclaringType)+"::"+f.Name+":"+TypeKey(f.FieldType);}throw new InvalidOperationException("Unsupported bound token operand.");}
  /// <summary>
  /// The prefix is ldnull, ldc.i4.0, then three calls with 4-byte tokens at offsets 3, 8 and 13,
  /// which is 2 + 3×5 = 17 bytes. The first two instructions and get_LogEvents' list supply the
  /// (string, bool, ICollection) arguments of Initialize. Each callee's type, name, assembly,
  /// staticness and arity is checked, followed by the exact parameter and return types.
  /// </summary>
  private static int Prefix(System.Reflection.MethodBase m,byte[] code){if(code.Length<17||code[0]!=0x14||code[1]!=0x16||code[2]!=0x28||code[7]!=0x28||code[12]!=0x28)throw new InvalidOperationException("Official startup prefix absent.");string[] expectedType={"BepInEx.Preloader.PreloaderConsoleListener","BepInEx.Bootstrap.Chainloader","BepInEx.Bootstrap.Chainloader"};string[] expectedName={"get_LogEvents","Initialize","Start"};string[] expectedAssembly={"BepInEx.Preloader","BepInEx","BepInEx"};int[] expectedArgs={0,3,0};System.Reflection.MethodInfo[] infos=new System.Reflection.MethodInfo[3];for(int i=0;i<3;i++){var s=m.Module.ResolveMethod(BitConverter.ToInt32(code,3+5*i))as System.Reflection.MethodInfo;if(s==null||s.DeclaringType.FullName!=expectedType[i]||s.Name!=expectedName[i]||s.DeclaringType.Assembly.GetName().Name!=expectedAssembly[i]||!s.IsStatic||s.GetParameters().Length!=expectedArgs[i])throw new InvalidOperationException("Foreign startup prefix.");infos[i]=s;}var p=infos[1].GetParameters();if(p[0].ParameterType!=typeof(string)||p[1].ParameterType!=typeof(bool)||p[2].ParameterType!=typeof(System.Collections.Generic.ICollection<BepInEx.Logging.LogEventArgs>)||infos[0].ReturnType!=typeof(System.Collections.Generic.List<BepInEx.Logging.LogEventArgs>)||infos[1].ReturnType!=typeof(void)||infos[2].ReturnType!=typeof(void))throw new InvalidOperationException("Foreign startup signature.");return 17;}
  /// <summary>
  /// The operand map is "offset:Base64;…", with offsets counted after the prefix. Each metadata
  /// operand must resolve to its recorded key, and the expected bytes are then copied over it, so a
  /// renumbered token still passes the byte comparison. Every map entry must be consumed, and calli
  /// is refused. The final byte comparison covers opcodes, immediates and branch displacements. The
  /// shape string is "1" or "0" for InitLocals, then ";L:type:pinned" per local, then
  /// ";E:flags,try,len,handler,len,filter-or--1,catchType" with offsets moved back by the prefix.
  /// Flags 0 marks a typed catch.
  /// </summary>
  internal static void Verify(System.Reflection.MethodBase m,byte[] expected,string operandMap,string shape,bool startup){System.Reflection.MethodBody body=m.GetMethodBody();if(body==null)throw new InvalidOperationException("Bound body absent.");byte[] ilFull=body.GetILAsByteArray();int prefix=startup?Prefix(m,ilFull):0;if(ilFull.Length-prefix!=expected.Length)throw new InvalidOperationException("Native body length changed.");var map=new System.Collections.Generic.Dictionary<int,string>();if(operandMap.Length!=0)foreach(string e in operandMap.Split(';')){string[] x=e.Split(':');map.Add(int.Parse(x[0]),Decode(x[1]));}byte[] il=new byte[expected.Length];Array.Copy(ilFull,prefix,il,0,il.Length);for(int i=0;i<il.Length;){short op=il[i++];if(op==0xFE)op=(short)(0xFE00|il[i++]);System.Reflection.Emit.OpCode o;if(!Ops.TryGetValue(op,out o))throw new InvalidOperationException("Unknown IL opcode.");int len=0;switch(o.OperandType){case System.Reflection.Emit.OperandType.InlineNone:break;case System.Reflection.Emit.OperandType.ShortInlineBrTarget:case System.Reflection.Emit.OperandType.ShortInlineI:case System.Reflection.Emit.OperandType.ShortInlineVar:len=1;break;case System.Reflection.Emit.OperandType.InlineVar:len=2;break;case System.Reflection.Emit.OperandType.InlineI8:case System.Reflection.Emit.OperandType.InlineR:len=8;break;case System.Reflection.Emit.OperandType.InlineSwitch:len=4+4*BitConverter.ToInt32(il,i);break;default:len=4;break;}if(i+len>il.Length)throw new InvalidOperationException("Truncated bound body.");if(o.OperandType==System.Reflection.Emit.OperandType.InlineString||o.OperandType==System.Reflection.Emit.OperandType.InlineMethod||o.OperandType==System.Reflection.Emit.OperandType.InlineField||o.OperandType==System.Reflection.Emit.OperandType.InlineType||o.OperandType==System.Reflection.Emit.OperandType.InlineTok){string expectedMember;if(!map.TryGetValue(i,out expectedMember)||MemberKey(m,BitConverter.ToInt32(il,i),o.OperandType)!=expectedMember)throw new InvalidOperationException("Native operand identity changed: "+Signature(m)+" offset "+i);Array.Copy(expected,i,il,i,4);map.Remove(i);}if(o.OperandType==System.Reflection.Emit.OperandType.InlineSig)throw new InvalidOperationException("Unbound calli signature.");i+=len;}if(map.Count!=0)throw new InvalidOperationException("Missing metadata operand.");for(int i=0;i<expected.Length;i++)if(expected[i]!=il[i])throw new InvalidOperationException("Native opcode/value/branch changed.");var sb=new System.Text.StringBuilder();sb.Append(body.InitLocals?"1":"0");foreach(var v in body.LocalVariables)sb.Append(";L:").Append(TypeKey(v.LocalType)).Append(":").Append(v.IsPinned?"1":"0");foreach(var c in body.ExceptionHandlingClauses)sb.Append(";E:").Append((int)c.Flags).Append(',').Append(c.TryOffset-prefix).Append(',').Append(c.TryLength).Append(',').Append(c.HandlerOffset-prefix).Append(',').Append(c.HandlerLength).Append(',').Append(c.Flags==System.Reflection.ExceptionHandlingClauseOptions.Filter?c.FilterOffset-prefix:-1).Append(',').Append((int)c.Flags==0?TypeKey(c.CatchType):"");if(sb.ToString()!=shape)throw new InvalidOperationException("Native locals/EH changed.");}
 }
}
