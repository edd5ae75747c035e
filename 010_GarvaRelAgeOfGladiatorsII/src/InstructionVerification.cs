/*
 * Checks that an IL generator passed with a method still matches that method, and that each
 * variable operand in an emitted instruction names the same argument or local as the method
 * itself. The constructor accepts two kinds of generator: a MonoMod Cecil-backed generator proxy,
 * or exactly the type that DynamicMethod hands out. For the proxy it pins MonoMod.Utils and
 * Mono.Cecil to fixed file locations and SHA-256 hashes, then compares the Cecil method's receiver
 * and parameter types with the reflected method. It keeps the Cecil body, the shim's local map and
 * a type resolver for later calls to Variable. Any mismatch throws InvalidOperationException
 * instead of returning a status.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
namespace GarvaRel.AgeOfGladiatorsII {
 internal sealed class InstructionVerification {
  /// <summary>
  /// body and locals stay null on the plain-generator path, and Variable uses that to skip the
  /// Cecil checks; implicitThis is true when the Cecil method carries its receiver implicitly.
  /// </summary>
  private readonly MethodBase original; private readonly object body; private readonly IDictionary locals; private readonly MethodInfo resolveType; private readonly bool implicitThis;
  private static object Property(object value,string name){return value.GetType().GetProperty(name,BindingFlags.Public|BindingFlags.Instance).GetValue(value,null);}
  /// <summary>
  /// The assembly is accepted only if its simple name matches and it was loaded from name.dll
  /// beside Harmony's own assembly, with paths compared in full form and case-insensitively. The
  /// file at that path is then hashed and compared as uppercase hex with BitConverter.ToString's
  /// dashes removed.
  /// </summary>
  private static Assembly Library(Type type,string name,string hash){Assembly assembly=type.Assembly;string expected=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Harmony).Assembly.Location),name+".dll"));if(assembly.GetName().Name!=name||!string.Equals(Path.GetFullPath(assembly.Location),expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Original generator library location changed.");
   using(SHA256 sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(expected))).Replace("-","")!=hash)throw new InvalidOperationException("Original generator library changed.");return assembly;}
  private Type Resolve(object reference){return (Type)resolveType.Invoke(null,new object[]{reference});}
  /// <summary>
  /// A public Target field marks a generator proxy, and its value must be MonoMod's
  /// CecilILGenerator shim.
  /// </summary>
  internal InstructionVerification(MethodBase method,ILGenerator generator){original=method;if(generator==null)throw new InvalidOperationException("Original generator absent.");Type type=generator.GetType();FieldInfo factory=type.GetField("Target",BindingFlags.Public|BindingFlags.Instance);if(factory!=null){
   object shim=factory.GetValue(generator);Type shimType=shim==null?null:shim.GetType();if(shimType==null||shimType.FullName!="MonoMod.Utils.Cil.CecilILGenerator")throw new InvalidOperationException("Unsupported original generator shim.");Assembly mono=Library(shimType,"MonoMod.Utils","9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9");Type helper=mono.GetType("MonoMod.Utils.Cil.ILGeneratorShim",true);
   // The proxy must be the shim's ProxyType generic definition closed over this exact shim type,
   // so the shim read from Target is the one this generator forwards to.
   if(!type.IsGenericType||type.GetGenericTypeDefinition()!=(Type)helper.GetProperty("ProxyType",BindingFlags.Public|BindingFlags.Static).GetValue(null,null)||type.GetGenericArguments()[0]!=shimType)throw new InvalidOperationException("Unbound original generator proxy.");
   object il=shimType.GetField("IL",BindingFlags.Public|BindingFlags.Instance).GetValue(shim);Assembly cecil=Library(il.GetType(),"Mono.Cecil","7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6");
   resolveType=mono.GetType("MonoMod.Utils.ReflectionHelper",true).GetMethod("ResolveReflection",BindingFlags.Public|BindingFlags.Static,null,new Type[]{cecil.GetType("Mono.Cecil.TypeReference",true)},null);
   // offset is 1 when an instance method's Cecil definition lacks HasThis, so the receiver is
   // listed as an explicit first parameter; for example, an instance method with two parameters
   // then needs three Cecil parameters. A static method may not report HasThis.
   if(resolveType==null)throw new InvalidOperationException("Original generator type resolver absent.");body=Property(il,"Body");object cecilMethod=Property(body,"Method");implicitThis=(bool)Property(cecilMethod,"HasThis");IList parameters=(IList)Property(cecilMethod,"Parameters");ParameterInfo[] actual=method.GetParameters();int offset=method.IsStatic||implicitThis?0:1;if(implicitThis&&method.IsStatic||parameters.Count!=actual.Length+offset)throw new InvalidOperationException("Original generator arguments changed.");
   // A value-type receiver is expected as a by-ref of the declaring type.
   if(offset==1){Type expected=method.DeclaringType;if(expected.IsValueType)expected=expected.MakeByRefType();if(Resolve(Property(parameters[0],"ParameterType"))!=expected)throw new InvalidOperationException("Original generator receiver changed.");}
   for(int index=0;index<actual.Length;index++)if(Resolve(Property(parameters[index+offset],"ParameterType"))!=actual[index].ParameterType)throw new InvalidOperationException("Original generator parameter type changed.");
   // The shim's private _Variables map from LocalBuilder to Cecil variable is kept so Variable can
   // find the Cecil slot behind a local.
   locals=(IDictionary)shimType.GetField("_Variables",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(shim);return;}
  // With no Target field, the generator must be exactly the type DynamicMethod produces; body and
  // locals then stay null.
  DynamicMethod identity=new DynamicMethod("AogGeneratorIdentity",typeof(void),Type.EmptyTypes);ILGenerator identical=identity.GetILGenerator();if(type!=identical.GetType())throw new InvalidOperationException("Unsupported original generator.");implicitThis=false;}
  internal void Variable(OpCode opcode,object operand,int expectedIndex,bool argument){
   // Short-form argument opcodes carry a byte and InlineVar ones carry a short. With an implicit
   // receiver the expected index is lowered by one, so an expected 2 must appear as 1, and then
   // the numeric operand must equal it.
   if(argument){bool wide=opcode.OperandType==OperandType.InlineVar;if(wide?!(operand is short):!(operand is byte))throw new InvalidOperationException("Original variable operand kind changed.");if(implicitThis)expectedIndex=wide?(short)(expectedIndex-1):(byte)(expectedIndex-1);if(Convert.ToInt32(operand)!=expectedIndex)throw new InvalidOperationException("Original variable correspondence changed.");return;}
   // expectedIndex selects a local from the reflected method's own body, so it must lie inside
   // that body's local list.
   LocalBuilder local=operand as LocalBuilder;MethodBody originalBody=original.GetMethodBody();if(local==null||expectedIndex<0||expectedIndex>=originalBody.LocalVariables.Count)throw new InvalidOperationException("Original variable operand kind changed.");LocalVariableInfo expected=originalBody.LocalVariables[expectedIndex];int actualIndex=local.LocalIndex;
   // On the Cecil path the LocalBuilder must be mapped by the shim, and the mapped variable must
   // sit at its own Index in the body's Variables list. That Index replaces LocalIndex for the
   // final comparison.
   if(body!=null){if(!locals.Contains(local))throw new InvalidOperationException("Unbound original local.");object info=locals[local];actualIndex=(int)Property(info,"Index");IList variables=(IList)Property(body,"Variables");if(actualIndex<0||actualIndex>=variables.Count||variables[actualIndex]!=info)throw new InvalidOperationException("Unbound original local.");
   // A pinned Cecil variable type is unwrapped to its element type before resolving, so the type
   // and the pinned flag are compared separately.
   object raw=Property(info,"VariableType");bool actualPinned=(bool)Property(raw,"IsPinned");if(actualPinned)raw=Property(raw,"ElementType");if(Resolve(raw)!=expected.LocalType||actualPinned!=expected.IsPinned)throw new InvalidOperationException("Original generator local type changed.");}
   // Both paths end here: the slot index, the builder's type and its pinned flag must all equal
   // the reflected local.
   if(actualIndex!=expectedIndex||local.LocalType!=expected.LocalType||local.IsPinned!=expected.IsPinned)throw new InvalidOperationException("Original local correspondence changed.");}
 }
}
