/*
 * Checks at load time that the running game, its runtime files and the plugin's libraries match
 * recorded SHA-256 hashes and expected install paths. It then builds a list of methods (Surface)
 * whose Harmony patch state must match the per-method registrations in Allowed. VerifyCore walks
 * the recorded method bodies, follows their method and field operands to collect more game methods
 * and type initializers, and adds every plugin method plus the constructors of named game types.
 * Verify clears all shared static state first and again on any exception, so Verified is true only
 * after a complete pass. Intact rechecks the same surface later and leaves a bounded description
 * of the first disagreement in Mismatch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
namespace GarvaRel.AgeOfGladiatorsII { internal static class NativeContract {
 /// <summary>
 /// Harmony owner string that every accepted patch must carry; Patch compares it and rejection
 /// messages report it.
 /// </summary>
 internal const string Id = "lanrenix.ageofgladiatorsii.singleplayer";
 /// <summary>
 /// Game is the single loaded Assembly-CSharp found by VerifyCore; Verified is set only as
 /// VerifyCore's last step.
 /// </summary>
 internal static Assembly Game; internal static bool Verified;
 /// <summary>
 /// BitConverter gives uppercase "AB-CD-..." text, so removing dashes yields 64 uppercase hex
 /// characters, the same form as the recorded rows.
 /// </summary>
 internal static string Hash(byte[] bytes){ using (SHA256 sha = SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""); }
 /// <summary>
 /// Resolves against Game's manifest module, so Game must already be set by VerifyCore.
 /// </summary>
 internal static MethodBase Method(int token){ return Game.ManifestModule.ResolveMethod(token); }
 internal static int Token(MethodBase method){ return method.MetadataToken; } internal static FieldInfo Field(int token){ return Game.ManifestModule.ResolveField(token); } internal static int FieldToken(FieldInfo field){ return field.MetadataToken; } internal static readonly List<MethodBase> Surface=new List<MethodBase>();
 /// <summary>
 /// Each array has four slots in the order prefix, postfix, transpiler, finalizer; a null slot
 /// means no patch of that kind is expected.
 /// </summary>
 internal static readonly Dictionary<MethodBase,MethodInfo[]> Allowed=new Dictionary<MethodBase,MethodInfo[]>();
 /// <summary>
 /// Reset on failure keeps a half-built Surface, Allowed or Game from surviving; the bare throw
 /// rethrows the original exception.
 /// </summary>
 internal static void Verify(){ Reset(); try{ VerifyCore(); }catch{ Reset(); throw; } }
 private static void Reset(){ Verified=false; Game=null; Surface.Clear(); Allowed.Clear(); ProjectHooks.Reset(); ProjectMath.Reset(); }
 private static void VerifyCore(){
  // Requires a 64-bit process and a core library with major version 4.
  if(IntPtr.Size!=8||typeof(object).Assembly.GetName().Version.Major!=4)throw new InvalidOperationException("CLR4/x64 required.");
  // Exactly one assembly named Assembly-CSharp may be loaded; a second match throws.
  foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if(a.GetName().Name=="Assembly-CSharp"){ if(Game!=null)throw new InvalidOperationException("Duplicate game assembly."); Game=a; }
  if(Game==null)throw new InvalidOperationException("Native assembly absent.");
  // gameRoot is two levels above the game assembly's folder. Each NativeFiles row is "relative
  // path|hash"; a missing file or any hash difference throws and names the path.
  string gameRoot=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Location),"../..")); foreach(string row in NativeFiles.Rows){ string[] p=row.Split('|'); string f=Path.Combine(gameRoot,p[0]); if(!File.Exists(f)||Hash(File.ReadAllBytes(f))!=p[1])throw new InvalidOperationException("Native file binding mismatch: "+p[0]); }
  if(Path.GetFullPath(Game.Location)!=Path.GetFullPath(Path.Combine(gameRoot,"AoGII_Data/Managed/Assembly-CSharp.dll")))throw new InvalidOperationException("Foreign native assembly location.");
  // The audio module is located through the declared type of MainAudioController's audio field;
  // GetType with true throws if the type is absent.
  Assembly audio=Game.GetType("ESI.MainAudioController",true).GetField("audio",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).FieldType.Assembly;
  if(Path.GetFullPath(audio.Location)!=Path.GetFullPath(Path.Combine(gameRoot,"AoGII_Data/Managed/UnityEngine.AudioModule.dll")))throw new InvalidOperationException("Foreign loaded audio location.");
  // Order matters: loaded[i] pairs with NativeLibraries.Rows[i], and index 2 (the JSON library) is
  // expected beside the plugin rather than in BepInEx/core.
  Assembly[] loaded={typeof(BepInEx.BaseUnityPlugin).Assembly,typeof(HarmonyLib.Harmony).Assembly,typeof(Newtonsoft.Json.JsonConvert).Assembly};
  if(!string.Equals(Path.GetFullPath(typeof(Plugin).Assembly.Location),Path.GetFullPath(Path.Combine(gameRoot,"BepInEx/plugins/Lanrenix/GarvaRel.AgeOfGladiatorsII.dll")),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Foreign plugin location.");
  for(int i=0;i<loaded.Length;i++){ string[] p=NativeLibraries.Rows[i].Split('|'); string path=Path.GetFullPath(Path.Combine(gameRoot,i==2?"BepInEx/plugins/Lanrenix/"+p[0]:"BepInEx/core/"+p[0]));
   // Both the loaded location (case-insensitive) and the file hash must match the row.
   if(!string.Equals(Path.GetFullPath(loaded[i].Location),path,StringComparison.OrdinalIgnoreCase)||Hash(File.ReadAllBytes(path))!=p[1])throw new InvalidOperationException("Loaded library binding mismatch."); }
  // Each row is "assembly|hex token|IL hash"; a method without a body fails.
  foreach(string row in NativeHashes.Rows){ string[] m=row.Split('|'); int token=System.Convert.ToInt32(m[1],16); MethodBase method; if(m[0]=="UnityEngine.CoreModule") method=UnityStartupLeaf.Resolve(typeof(UnityEngine.Object).Assembly,token,m[2]); else{ if(m[0]!="Assembly-CSharp")throw new InvalidOperationException("Unbound native assembly."); method=Game.ManifestModule.ResolveMethod(token); MethodBody body=method.GetMethodBody(); if(body==null||Hash(body.GetILAsByteArray())!=m[2])throw new InvalidOperationException("Native body changed: "+m[0]+"|"+m[1]+"|"+method);}
   // Every recorded method joins the surface, and its IL is scanned for further game methods to
   // guard.
   Add(method); BindCalls(method); }
  // DeclaredOnly keeps inherited methods out, so only code declared in the plugin's own types is
  // added.
  foreach(Type t in typeof(Plugin).Assembly.GetTypes()){ foreach(MethodInfo m in t.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance|BindingFlags.DeclaredOnly)) Add(m); foreach(ConstructorInfo c in t.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance)) Add(c); }
  // A nested type is named with '+'. TypeInitializer is null when a type has no static
  // constructor, and Add ignores null.
  foreach(string name in new string[]{"Player","Boss","SaveGameData","SaveLoadController","SteamStatsAndAchievements","SteamStatsAndAchievements+Achievement_t","ESI.MainMenuCanvas","ESI.ManagementUI","ESI.HeaderPanel","EndTurnFunctionality","BarracksModule","Research","ESI.BarracksUpgradePanel","ESI.BarracksUpgradeSubPanel","ESI.ResearchSubPanel","ESI.MainAudioController"}){ Type t=Game.GetType(name,true); Add(t.TypeInitializer); foreach(ConstructorInfo c in t.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance)) Add(c); }
  // Any patch present at this point must already match Allowed exactly, or verification fails.
  foreach(MethodBase m in Surface)if(!Clean(m))throw new InvalidOperationException("Foreign native/helper patch before install."); Verified=true; }
 /// <summary>
 /// Skips null and duplicates; Contains is a linear scan of the list.
 /// </summary>
 private static void Add(MethodBase m){ if(m!=null&&!Surface.Contains(m))Surface.Add(m); }
 private static void BindCalls(MethodBase method){
  // Two-byte opcodes have a Value of 0xFExx as a short, which is the same key the decoder below
  // builds from the 0xFE prefix and the next byte.
  Dictionary<short,OpCode> ops=new Dictionary<short,OpCode>(); foreach(FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static)){ OpCode o=(OpCode)f.GetValue(null); ops[o.Value]=o; }
  byte[] il=method.GetMethodBody().GetILAsByteArray(); int i=0;
  while(i<il.Length){ short code=il[i++]; if(code==0xfe)code=(short)(0xfe00|il[i++]); OpCode op=ops[code];
   // Method operands, such as call, callvirt and newobj, that point into the game or audio
   // assembly add the target and its declaring type's static initializer.
   if(op.OperandType==OperandType.InlineMethod){ MethodBase target=method.Module.ResolveMethod(BitConverter.ToInt32(il,i)); if(target.DeclaringType.Assembly==Game||target.DeclaringType.Assembly.GetName().Name=="UnityEngine.AudioModule"){ Add(target); Add(target.DeclaringType.TypeInitializer); } }
   // Field operands only pull in the declaring type's static initializer, since touching a static
   // field can run it.
   if(op.OperandType==OperandType.InlineField){ FieldInfo field=method.Module.ResolveField(BitConverter.ToInt32(il,i)); if(field.DeclaringType.Assembly==Game)Add(field.DeclaringType.TypeInitializer); }
   // Skips the operand by its size. A switch holds a count n followed by n four-byte targets, so
   // n=3 skips 16 bytes. The default of 4 covers tokens, 32-bit constants, long branches and
   // single floats.
   switch(op.OperandType){case OperandType.InlineNone:continue;case OperandType.ShortInlineBrTarget:case OperandType.ShortInlineI:case OperandType.ShortInlineVar:i++;continue;case OperandType.InlineVar:i+=2;continue;case OperandType.InlineI8:case OperandType.InlineR:i+=8;continue;case OperandType.InlineSwitch:int n=BitConverter.ToInt32(il,i);i+=4+4*n;continue;default:i+=4;continue;}}
  // For the method with this exact token, every method and constructor of SteamManager is added as
  // well.
  if(method.MetadataToken==0x0600076C){ Type t=Game.GetType("SteamManager",true); foreach(MethodInfo m in t.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance|BindingFlags.DeclaredOnly))Add(m); foreach(ConstructorInfo c in t.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance))Add(c); } }
 /// <summary>
 /// No patch info is clean only when nothing is registered for the method; any IL manipulator fails
 /// at once.
 /// </summary>
 private static bool PatchSetMatches(MethodBase method){ Patches p=Harmony.GetPatchInfo(method); MethodInfo[] allowed; Allowed.TryGetValue(method,out allowed); if(p==null)return allowed==null; if(p.ILManipulators.Count!=0)return false;
  // Each group's count must equal 1 or 0 according to whether its slot is filled; with no
  // registration this check is skipped, and the per-patch checks below then fail on any patch.
  if(allowed!=null&&(p.Prefixes.Count!=(allowed[0]!=null?1:0)||p.Postfixes.Count!=(allowed[1]!=null?1:0)||p.Transpilers.Count!=(allowed[2]!=null?1:0)||p.Finalizers.Count!=(allowed[3]!=null?1:0)))return false;
  // Every patch must be owned by Id and be the exact registered method for its slot.
  foreach(Patch x in p.Prefixes) if(!Patch(x,allowed,0)) return false; foreach(Patch x in p.Postfixes) if(!Patch(x,allowed,1)) return false; foreach(Patch x in p.Transpilers) if(!Patch(x,allowed,2)) return false; foreach(Patch x in p.Finalizers) if(!Patch(x,allowed,3)) return false; return true; }
 /// <summary>
 /// RejectSurface runs only after a mismatch and returns false on every path; it exists to record
 /// why in Mismatch.
 /// </summary>
 internal static bool Clean(MethodBase method){ return PatchSetMatches(method)||RejectSurface(method); }
 /// <summary>
 /// Caps text at 192 characters so one long name cannot flood Mismatch.
 /// </summary>
 private static string Bounded(string value){ const int limit=192; return value==null?"<null>":(value.Length>limit?value.Substring(0,limit):value); }
 /// <summary>
 /// Metadata lookups can throw on unusual members, so any failure becomes a short placeholder
 /// naming the exception type.
 /// </summary>
 private static string Describe(MethodBase method){ if(method==null)return "<none>"; try{ return Bounded(method.DeclaringType==null?"<global>":method.DeclaringType.FullName)+"::"+Bounded(method.ToString())+" [assembly="+Bounded(method.Module.Assembly.FullName)+";mvid="+method.Module.ModuleVersionId.ToString()+";token=0x"+method.MetadataToken.ToString("X8")+"]"; }catch(Exception ex){return "<metadata-unavailable:"+ex.GetType().Name+">";}}
 /// <summary>
 /// Returns false so callers can return its result directly.
 /// </summary>
 private static bool Reject(string kind,MethodBase target,int group,string owner,int index,int priority,MethodBase callback){ Mismatch="kind="+kind+";group="+group+";owner="+Bounded(owner)+";index="+index+";priority="+priority+";target="+Describe(target)+";patch="+Describe(callback); return false; }
 private static bool RejectSurface(MethodBase method){
  MethodInfo[] allowed;
  Allowed.TryGetValue(method,out allowed);
  Patches info=Harmony.GetPatchInfo(method);
  if(info==null)return Reject("missing-own",method,-1,Id,-1,0,null);
  // Index order matches the Allowed slots; index 4, IL manipulators, is never allowed.
  ReadOnlyCollection<Patch>[] groups={info.Prefixes,info.Postfixes,info.Transpilers,info.Finalizers,info.ILManipulators};
  for(int group=0;group<groups.Length;group++){
   ReadOnlyCollection<Patch> patches=groups[group];
   // own is the expected number of patches in this group, 0 or 1.
   int own=group==4||allowed==null||allowed[group]==null?0:1;
   if(patches.Count<own)return Reject("missing-own",method,group,Id,-1,0,allowed[group]);
   foreach(Patch patch in patches)
    if(group==4||!Patch(patch,allowed,group))return Reject("unexpected",method,group,patch.owner,patch.index,patch.priority,patch.PatchMethod);
   // Reports the first patch beyond the expected count.
   if(patches.Count>own){ Patch extra=patches[own]; return Reject("extra-patch",method,group,extra.owner,extra.index,extra.priority,extra.PatchMethod); } }
  // Reached when no single group explains the failure, so only a generic kind is recorded.
  return Reject("patch-contract-changed",method,-1,"",-1,0,null); }
 private static bool Patch(Patch p,MethodInfo[] a,int kind){ return p.owner==Id && a!=null && a[kind]!=null && p.PatchMethod==a[kind]; }
 /// <summary>
 /// Holds the latest rejection text; Intact clears it before each check.
 /// </summary>
 internal static string Mismatch="";
 /// <summary>
 /// The registration count must equal the sum of the hook tables plus 5. For example, 10 hooks, 3
 /// project hooks and 2 alignment targets give 20. The surface scan stops at the first failing
 /// method, whose reason is left in Mismatch.
 /// </summary>
 internal static bool Intact(){ Mismatch=""; if(!Verified){ Mismatch="kind=unverified"; return false; } int expected=Hooks.Targets.Length+5+ProjectHooks.Targets.Count+Alignment.Targets.Length; if(Allowed.Count!=expected){ Mismatch="kind=registration-count;expected="+expected+";actual="+Allowed.Count+";alignment="+Alignment.Targets.Length; return false; } foreach(MethodBase m in Surface)if(!Clean(m))return false; return true; }
}
/// <summary>
/// Rows are "path relative to game root|uppercase SHA-256 hex"; VerifyCore fails on the first row
/// that does not match.
/// </summary>
internal static class NativeFiles { internal static readonly string[] Rows={"AoGII.exe|05D059DA4D81A46D5396DD3DFE6BF198922D53175C34D7F3C55CF8DEEE915E48",
 "UnityPlayer.dll|2C69CE5FC6481B5E8C725B4BD86CC905C5F20CA2387C7FF0F8943B0AFBA2C594",
 "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll|D18A2C5F69A79FC64E6D1163D697E838A22032A58B2D2824C53170C92985738C",
 "AoGII_Data/globalgamemanagers|0F55F2044F7C8EE30979031E0182C52F11A653ACEBA225003137AEA4B255C8EF",
 "AoGII_Data/app.info|6A9DCC3CB2CC221FA2F6F337A4C13185DCD8A4263E5B8B491CC4089FB9A87378",
 "AoGII_Data/boot.config|6EB7C3AF3D6F052CC5F22091454B79CAF4434C551BDA39A811425D116B1AFDE8",
 "AoGII_Data/Plugins/steam_api64.dll|A0A5AC6DCD3D9255BB9C71BAE3A71B6BF90C56F4FCE46FF0D65533D7EF89B8D8",
 "AoGII_Data/Managed/Assembly-CSharp.dll|ECD66B58072E2C1B4D5B21B856858643107DC7948B984F1FFA82AD276DECAD4E",
 "AoGII_Data/Managed/Assembly-CSharp-firstpass.dll|DB1EFC663945D9450F6636593CA974B4358DFA97B48C7296D72F92B446F365AE",
 "AoGII_Data/Managed/mscorlib.dll|3234FC453651ACD323F9F72006775717659595D34A63D2F982A0342D6D31B5E2",
 "AoGII_Data/Managed/System.dll|3F126C18F4238E16BC652B998D299FF5DAEC1C4590C0458A6E83D62CA2534586",
 "AoGII_Data/Managed/System.Core.dll|C43B351E7AEF5D8BEAEE8CD1F8411B8E3065BCCA2EEBA3D87C85A28A6B61FC7C",
 "AoGII_Data/Managed/UnityEngine.CoreModule.dll|757106761198859A4191C23F0977A8E5E32DC86BB183658152EF8243F18AD6CF",
 "AoGII_Data/Managed/UnityEngine.dll|9AC49F0C4D0B986CEF3A5FB0C2705C0F060695F42D20F5690517D6A40304CE59",
 "AoGII_Data/Managed/netstandard.dll|994BE039EB23DA7B0C14FC2FA2C09B3CA2A73BB330E840275AB8275063716F0E",
 "AoGII_Data/Managed/UnityEngine.UI.dll|A7D42A931B11C5197C941A4EFB7DC0A8A9C313F9C021BEE78846BB0017BA0465",
 "AoGII_Data/Managed/System.Numerics.dll|D93A812E8AD838FBAC39E1D41C170C93CCB5C5434B225201C9B466D5AAA4C05C",
 "AoGII_Data/Managed/System.Runtime.Serialization.dll|120FD2C919F81276C79A56026A33AA7958DA26614913DCE894C304BCAD43EE48",
 "AoGII_Data/Managed/UnityEngine.AudioModule.dll|4744DA2563037CCD2994B81643EABB00579674FE4D018BB622CCFC30F8CA434B"};
}
}
