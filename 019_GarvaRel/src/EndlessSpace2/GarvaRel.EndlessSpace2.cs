/*
 * Checks that a game install and the methods about to be patched match fixed fingerprints,
 * throwing InvalidOperationException on the first mismatch. InstructionContract turns a Harmony
 * instruction list into position-independent text and compares its SHA-256 digest with an expected
 * value. It also compares a method's module version id, signature, locals, stack size and
 * exception clauses with a BoundMethod spec. NativeFiles hashes files under the game root against
 * two fixed tables and refuses any plugin DLL other than the expected one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;

namespace GarvaRel.EndlessSpace2 {
/// <summary>
/// Builds stable text keys for types, methods and IL bodies, so that a body can be matched against
/// a stored hash regardless of label objects or short-form opcodes.
/// </summary>
internal static class InstructionContract {
    /// <summary>
    /// Works recursively: a by-ref type adds "&amp;", and an array adds rank-1 commas ("[]" for
    /// rank 1, "[,,]" for rank 3). A generic parameter becomes "!!n" when a method declares it and
    /// "!n" when a type does. A constructed generic type becomes its definition's name plus its
    /// arguments, e.g. List&lt;int&gt; gives
    /// "System.Collections.Generic.List`1&lt;System.Int32&gt;". The '+' of nested types becomes
    /// '/'.
    /// </summary>
    internal static string TypeKey(Type t) { if (t.IsByRef) return TypeKey(t.GetElementType()) + "&"; if (t.IsArray) return TypeKey(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]"; if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "!!" : "!") + t.GenericParameterPosition; if (t.IsGenericType) { Type[] args = t.GetGenericArguments(); string s = t.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<"; for (int i = 0; i < args.Length; i++) { if (i != 0) s += ","; s += TypeKey(args[i]); } return s + ">"; } return t.FullName.Replace('+', '/'); }
    /// <summary>
    /// A member of a constructed generic type is swapped for the definition's member with the same
    /// metadata token. A generic method instance is swapped for its definition. Both steps make the
    /// key independent of type arguments. The result looks like "Ns.Type::Name(P1,P2)"; the return
    /// type is not part of it.
    /// </summary>
    internal static string MethodKey(MethodBase m) { Type dt = m.DeclaringType; if (dt.IsGenericType && !dt.IsGenericTypeDefinition) { Type dtd = dt.GetGenericTypeDefinition(); foreach (ConstructorInfo c in dtd.GetConstructors(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) if (c.MetadataToken == m.MetadataToken) { m = c; break; } foreach (MethodInfo mi in dtd.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) if (mi.MetadataToken == m.MetadataToken) { m = mi; break; } } if (m is MethodInfo && ((MethodInfo)m).IsGenericMethod && !((MethodInfo)m).IsGenericMethodDefinition) m = ((MethodInfo)m).GetGenericMethodDefinition(); string s = (dt.IsGenericType ? dt.GetGenericTypeDefinition().FullName.Replace('+', '/') : dt.FullName.Replace('+', '/')) + "::" + m.Name + "("; ParameterInfo[] ps = m.GetParameters(); for (int i = 0; i < ps.Length; i++) { if (i != 0) s += ","; s += TypeKey(ps[i].ParameterType); } return s + ")"; }
    /// <summary>
    /// Each label is first mapped to the index of the instruction that carries it, and
    /// Dictionary.Add throws if one label sits on two instructions. The ".s" suffix is dropped, and
    /// the implicit forms ldarg.N, ldloc.N, stloc.N, ldc.i4.N and ldc.i4.m1 become the base name
    /// with an explicit operand. For example, ldc.i4.5 and ldc.i4.s 5 both give "ldc.i4 5". The
    /// Ldc_I4_0..8 range test relies on those opcode values being contiguous.
    /// </summary>
    internal static string Shape(List<CodeInstruction> code) { Dictionary<Label,int> i = new Dictionary<Label,int>(); for (int k=0;k<code.Count;k++) foreach (Label l in code[k].labels) i.Add(l,k); List<string> parts = new List<string>(); foreach (CodeInstruction ci in code) { OpCode op = ci.opcode; object o = ci.operand; string t = op.Name; if (t.EndsWith(".s", StringComparison.Ordinal)) t = t.Substring(0,t.Length-2); if (op==OpCodes.Ldarg_0||op==OpCodes.Ldarg_1||op==OpCodes.Ldarg_2||op==OpCodes.Ldarg_3) { o = (int)op.Value - (int)OpCodes.Ldarg_0.Value; t = "ldarg"; } else if (op==OpCodes.Ldloc_0||op==OpCodes.Ldloc_1||op==OpCodes.Ldloc_2||op==OpCodes.Ldloc_3) { o = (int)op.Value - (int)OpCodes.Ldloc_0.Value; t = "ldloc"; } else if (op==OpCodes.Stloc_0||op==OpCodes.Stloc_1||op==OpCodes.Stloc_2||op==OpCodes.Stloc_3) { o = (int)op.Value - (int)OpCodes.Stloc_0.Value; t = "stloc"; } else if (op.Value>=(int)OpCodes.Ldc_I4_0.Value&&op.Value<=(int)OpCodes.Ldc_I4_8.Value) { o = (int)op.Value - (int)OpCodes.Ldc_I4_0.Value; t = "ldc.i4"; } else if (op==OpCodes.Ldc_I4_M1) { o = -1; t = "ldc.i4"; } string s;
      // Methods render through MethodKey and fields as "Type::name:FieldType" using the generic
      // definition. Branch targets render as "@index" of the target instruction, and switch tables
      // as a comma list of those. Locals render by index, other operands by invariant-culture
      // text, and null as empty. A label missing from the map throws KeyNotFoundException. Lines
      // are joined with "\n".
      if (o is MethodBase) s = MethodKey((MethodBase)o); else if (o is FieldInfo) { FieldInfo fi = (FieldInfo)o; Type dt = fi.DeclaringType; if (dt.IsGenericType && !dt.IsGenericTypeDefinition) { foreach (FieldInfo f in dt.GetGenericTypeDefinition().GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) if (f.MetadataToken == fi.MetadataToken) { fi = f; break; } } s = (dt.IsGenericType ? dt.GetGenericTypeDefinition().FullName : dt.FullName).Replace('+', '/') + "::" + fi.Name + ":" + TypeKey(fi.FieldType); } else if (o is Type) s = TypeKey((Type)o); else if (o is Label) s = "@" + i[(Label)o]; else if (o is Label[]) { Label[] l = (Label[])o; string[] rs = new string[l.Length]; for (int k=0;k<l.Length;k++) rs[k]="@"+i[l[k]]; s=string.Join(",",rs); } else if (o is LocalBuilder) s = ((LocalBuilder)o).LocalIndex.ToString(CultureInfo.InvariantCulture); else s = o==null?"":Convert.ToString(o, CultureInfo.InvariantCulture); parts.Add(t + " " + s); } return string.Join("\n", parts.ToArray()); }
    /// <summary>
    /// Hashes the UTF-8 bytes. BitConverter yields uppercase hex, so the result is 64 uppercase
    /// characters with the dashes removed.
    /// </summary>
    internal static string Hash(string value) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
    /// <summary>
    /// Copies the body so it can be indexed. The comparison is ordinal and case-sensitive, so the
    /// expected hash must be uppercase hex. On a mismatch the exception names the method by its
    /// MethodKey.
    /// </summary>
    internal static void Demand(MethodBase method, IEnumerable<CodeInstruction> body, string expected) { if (Hash(Shape(new List<CodeInstruction>(body))) != expected) throw new InvalidOperationException("Originalmethodenkörper/Operand-/Sprungbindung weicht ab: "+MethodKey(method)); }
    /// <summary>
    /// A method with no IL body, such as an abstract or extern one, throws at once. The signature
    /// string has the form "static|ReturnType|InitLocals|MaxStackSize|local types"; constructors
    /// count as returning System.Void. Each exception clause lists its kind, with "Catch" when the
    /// flags are zero, then offsets and lengths. The filter offset appears only for filters,
    /// otherwise -1, and the catch type only for typed catches. All three values must equal the
    /// spec's fields exactly.
    /// </summary>
    internal static void DemandMetadata(MethodBase method, BoundMethod spec) { MethodBody body = method.GetMethodBody(); if (body == null) throw new InvalidOperationException("Methodenkörper fehlt."); List<string> locals = new List<string>(); foreach (LocalVariableInfo l in body.LocalVariables) locals.Add(TypeKey(l.LocalType)); string sig = (method.IsStatic ? "static" : "instance") + "|" + (method is MethodInfo ? TypeKey(((MethodInfo)method).ReturnType) : "System.Void") + "|" + body.InitLocals + "|" + body.MaxStackSize + "|" + string.Join(",", locals.ToArray()); List<string> eh = new List<string>(); foreach (ExceptionHandlingClause c in body.ExceptionHandlingClauses) { string f = (int)c.Flags == 0 ? "Catch" : c.Flags.ToString(); eh.Add(f + ";" + c.TryOffset + ";" + c.TryLength + ";" + c.HandlerOffset + ";" + c.HandlerLength + ";" + ((c.Flags == ExceptionHandlingClauseOptions.Filter ? c.FilterOffset : -1)) + ";" + ((int)c.Flags == 0 ? TypeKey(c.CatchType) : "")); } if (method.Module.ModuleVersionId.ToString() != spec.Mvid || sig != spec.Signature || string.Join("\n", eh.ToArray()) != spec.EH) throw new InvalidOperationException("Originalmodul-/Signatur-/Local-/EH-Bindung weicht ab."); }
}
/// <summary>
/// Verifies files on disk under a game root against fixed SHA-256 tables.
/// </summary>
internal static class NativeFiles {
    /// <summary>
    /// Keys use '/' and are converted to the platform separator before combining with root. A
    /// missing file makes File.OpenRead throw, and the first hash mismatch stops the loop with the
    /// offending key.
    /// </summary>
    private static void Check(string root, Dictionary<string,string> files) { foreach (KeyValuePair<string,string> f in files) { string p = Path.Combine(root, f.Key.Replace('/', Path.DirectorySeparatorChar)); using (SHA256 s = SHA256.Create()) using (FileStream fs = File.OpenRead(p)) if (BitConverter.ToString(s.ComputeHash(fs)).Replace("-", "") != f.Value) throw new InvalidOperationException("Nicht unterstützte oder geänderte Spiel-/Loaderdatei: " + f.Key); } }
    /// <summary>
    /// Runs in order: game files, then loader libraries, then rejects an install that contains
    /// UnityEngine.CoreModule.dll. Finally, any DLL under BepInEx/plugins, searched recursively,
    /// whose full path differs case-insensitively from Lanrenix/GarvaRel.EndlessSpace2.dll causes a
    /// rejection. A missing plugins directory makes Directory.GetFiles throw.
    /// </summary>
    internal static void Verify(string root) { Check(root, Originals); Check(root, Libraries); if (File.Exists(Path.Combine(root, "EndlessSpace2_Data/Managed/UnityEngine.CoreModule.dll"))) throw new InvalidOperationException("Nicht unterstützter Unity-Laufzeitstand."); string plugins = Path.Combine(root, "BepInEx/plugins"); string owner = Path.GetFullPath(Path.Combine(plugins, "Lanrenix/GarvaRel.EndlessSpace2.dll")); foreach(string f in Directory.GetFiles(plugins,"*.dll",SearchOption.AllDirectories)) if (!string.Equals(Path.GetFullPath(f),owner,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Zusätzliches Spielplugin verhindert die sichere Aufnahme."); }
    /// <summary>
    /// Maps game-relative paths, compared ordinally, to uppercase hex SHA-256 digests in the same
    /// format Check produces.
    /// </summary>
    internal static readonly Dictionary<string,string> Originals = new Dictionary<string,string>(StringComparer.Ordinal){{"EndlessSpace2_Data/Managed/Amplitude.dll","1FD9A9AC399739626389E4A61A7D578FF68C1B1FE423D8CFDD0E4D52773238C0"},{"EndlessSpace2_Data/Managed/Amplitude.Endless.Fantasy.dll","C7D6E4A7228C43A88BBD17764A303B14479964E2EBC88146EE0644D09FF84874"},{"EndlessSpace2_Data/Managed/Assembly-CSharp-firstpass.dll","08AA28278EF523FEDBF51F179DC42665C9FFC7358D04A36F572E18172132E4CD"},{"EndlessSpace2_Data/Managed/Assembly-CSharp.dll","504497DC2C43DDE4E2CADC2D008482A9619C8245758AC3887A1CE6E6F58DAC3A"},{"EndlessSpace2_Data/Managed/ICSharpCode.SharpZipLib.dll","3126BEB2430EE0EC3C13F7E70989A9141FAF2C0A4C547585EFF7618905EF159D"},{"EndlessSpace2_Data/Managed/mscorlib.dll","A93E554E0024B4B9970D962014444418232FB8F393347D1B49B3BF65BFD77F30"},{"EndlessSpace2_Data/Managed/Newtonsoft.Json.dll","EFD8CF9A3BC2AB4E15FA33D42771E18D78539759CBF30652DF4C43E6825CE5F0"},{"EndlessSpace2_Data/Managed/System.Core.dll","DF679741888B82195C3433F6689F92226697BA82E68E40C7A3F2B2A678490DCA"},{"EndlessSpace2_Data/Managed/System.Data.dll","5F289E8E9661255A2E3D0C3D1F86012A84255206CAFC4F34EA3DD2E575933797"},{"EndlessSpace2_Data/Managed/System.dll","97B9E1CB58DFD8C57C2680B2DDCD585F37BE95B1ED2152410CF4BA317F508B83"},{"EndlessSpace2_Data/Managed/System.Runtime.Serialization.dll","0F38A0CE522EE966341E3109F5A81634BD55731A4482B986B88DB677AB5E9FFC"},{"EndlessSpace2_Data/Managed/System.Xml.dll","6C3713D4D02FEA04F0A05A1A64E6C5127BE9DB2AE4FBE1C00FBBAE39A8FBE3F9"},{"EndlessSpace2_Data/Managed/System.Xml.Linq.dll","C1275F72A6B3A26897D5154B5BEF760C9959C45269EF5F0541FC0804C09CE2AE"},{"EndlessSpace2_Data/Managed/UnityEngine.dll","CFA079AC3617CEFC9F24A4322A7A51503662106B5B37EECFA568C71F22D3C07F"},{"EndlessSpace2_Data/Mono/mono.dll","B4F3A01A2D7278C1CCC946F0C020BAFA031B75AC00502265350A8C0F4B872E35"},{"EndlessSpace2.exe","FAC29E84036E5744FB72A7D43C19E06CB1012B0804A08206BEE5D3E50C50F9BE"}};
    /// <summary>
    /// Uses the same format for the BepInEx core assemblies. Any replaced or updated loader file
    /// fails the check.
    /// </summary>
    internal static readonly Dictionary<string,string> Libraries = new Dictionary<string,string>(StringComparer.Ordinal){{"BepInEx/core/0Harmony.dll","1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031"},{"BepInEx/core/0Harmony20.dll","C755A5AB2712915A32F9A850D580A8C1B70FF1653BC76600F2767AA8FFCCC663"},{"BepInEx/core/BepInEx.dll","8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70"},{"BepInEx/core/BepInEx.Harmony.dll","00C8F2AC48593E4D45CE4EB26CE4E68B18113C5C489B38B8BF0850F65830D601"},{"BepInEx/core/BepInEx.Preloader.dll","55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F"},{"BepInEx/core/HarmonyXInterop.dll","7CE1342D3AFA0334B59A3E38C0AED15E162B9ABE9D46F95F34BE44AF47F3B493"},{"BepInEx/core/Mono.Cecil.dll","7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6"},{"BepInEx/core/Mono.Cecil.Mdb.dll","5896D1898F616701FFF18F3B2C71E6B844D2390EF9F41E1C5FCCCE8CB27C698E"},{"BepInEx/core/Mono.Cecil.Pdb.dll","174DB44A067F58561510AF746F3CAEB032037762C57A31C8D9EE32DB25174984"},{"BepInEx/core/Mono.Cecil.Rocks.dll","54AC539FB5DDC8B44C0E9ACD0FCB7324F89D1A072EDF8EBC1B06DD691E3D3927"},{"BepInEx/core/MonoMod.RuntimeDetour.dll","40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C"},{"BepInEx/core/MonoMod.Utils.dll","9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9"}};
}
}
