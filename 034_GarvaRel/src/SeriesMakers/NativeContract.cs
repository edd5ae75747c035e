/*
 * Ties the plugin to one exact game build and guards its own Harmony patches. Verify checks
 * process bitness, runtime version, executable name and SHA-256 hashes of the executable, game
 * assembly and Json assembly. It then hashes the IL of each listed method and caches the method by
 * metadata token, and Method returns only these cached bodies. Patch records which patches this
 * plugin owns on each target. Intact later confirms those patches are still present and that no
 * other patch exists on methods in the watched assemblies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Harmony=HarmonyLib.Harmony;
using HarmonyLib;
using Game;
using Newtonsoft.Json;

namespace GarvaRel.SeriesMakers;

internal static class NativeContract {
 internal const string Id="lanrenix.seriesmakers.singleplayer";
 /// <summary>
 /// Intact returns false until Verify has succeeded.
 /// </summary>
 internal static readonly Assembly Game=typeof(GameManager).Assembly; internal static bool Verified,Sealed;
 internal static readonly Dictionary<int,MethodBase> Bodies=new();
 /// <summary>
 /// Produces uppercase hex with no separators, the form the stored hashes are compared against.
 /// </summary>
 internal static string Hash(byte[] bytes){using var s=SHA256.Create();return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","");}
 /// <summary>
 /// Each row is a hex token with a two-character prefix, a bar, and an IL hash. Any mismatch throws
 /// before Verified is set, and a repeated token would make Dictionary.Add throw.
 /// </summary>
 internal static void Verify(){ var main=Process.GetCurrentProcess().MainModule.FileName; if(IntPtr.Size!=4||typeof(object).Assembly.GetName().Version.Major!=2||Path.GetFileName(main)!="SeriesMakers.exe"||Hash(File.ReadAllBytes(main))!="99CA2FD216E1144A61CD62AFF78348B054888F323539D5242CE0FDE2D1CD27D2"||Hash(File.ReadAllBytes(Game.Location))!="5B924CD56801ADD9F78FE878CDC222B1879D46AB5113806C7A5008F07D7314FB"||Hash(File.ReadAllBytes(typeof(JsonTextReader).Assembly.Location))!="0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2") throw new InvalidOperationException("Series Makers x86/CLR2/build/Json identity differs."); foreach(var row in NativeHashes.Rows){var p=row.Split('|'); var method=Game.ManifestModule.ResolveMethod(Convert.ToInt32(p[0].Substring(2),16)); if(Hash(method.GetMethodBody().GetILAsByteArray())!=p[1])throw new InvalidOperationException("Native IL changed "+p[0]); Bodies.Add(method.MetadataToken,method);} Verified=true;}
 /// <summary>
 /// An unlisted token throws KeyNotFoundException instead of returning null.
 /// </summary>
 internal static MethodBase Method(int token)=>Bodies[token];
 private static List<Patch> All(Patches p){var r=new List<Patch>(); if(p!=null){r.AddRange(p.Prefixes);r.AddRange(p.Postfixes);r.AddRange(p.Transpilers);r.AddRange(p.Finalizers);r.AddRange(p.ILManipulators);} return r;}
 private static readonly Dictionary<MethodBase,List<Patch>> Installed=new();
 /// <summary>
 /// Refuses to patch when the state is not intact. Afterwards it records, for this target, only
 /// patches carrying this Id whose method lives in the plugin's assembly.
 /// </summary>
 internal static void Patch(Harmony h,MethodBase target,string prefix=null,string postfix=null,string transpiler=null,string finalizer=null){ if(!Intact())throw new InvalidOperationException("Foreign patch before installation.");Func<string,HarmonyMethod>m=n=>n==null?null:new HarmonyMethod(typeof(LifecycleHooks),n);h.Patch(target,prefix:m(prefix),postfix:m(postfix),transpiler:m(transpiler),finalizer:m(finalizer));var set=new List<Patch>();foreach(var p in All(Harmony.GetPatchInfo(target)))if(p.owner==Id&&p.PatchMethod.Module.Assembly==typeof(Plugin).Assembly)set.Add(p);Installed[target]=set;}
 internal static bool Intact(){ if(!Verified)return false;
  // Every recorded patch must still exist with the same owner, index and method.
  foreach(var row in Installed){var current=All(Harmony.GetPatchInfo(row.Key));foreach(var p in row.Value){bool found=false;foreach(var q in current)if(q.owner==p.owner&&q.index==p.index&&Same(q.PatchMethod,p.PatchMethod))found=true;if(!found)return false;}}
  // In the other direction, every patch on a method in the watched assemblies must match a
  // recorded one, so a single prefix from another owner makes Intact false.
  foreach(var target in Harmony.GetAllPatchedMethods()){var asm=target.Module.Assembly;var n=asm.GetName().Name;if(asm==Game||asm==typeof(Plugin).Assembly||asm==typeof(object).Assembly||asm==typeof(System.Linq.Enumerable).Assembly||asm==typeof(Uri).Assembly||asm==typeof(JsonTextReader).Assembly||n.StartsWith("UnityEngine",StringComparison.Ordinal))foreach(var p in All(Harmony.GetPatchInfo(target))){List<Patch>set;bool found=false;if(Installed.TryGetValue(target,out set))foreach(var q in set)if(p.owner==q.owner&&p.index==q.index&&Same(p.PatchMethod,q.PatchMethod))found=true;if(!found)return false;}}
  return true;}
 /// <summary>
 /// Compares by module, token and declaring type, so two distinct MethodBase objects for the same
 /// method count as equal.
 /// </summary>
 internal static bool Same(MethodBase a,MethodBase b)=>a!=null&&b!=null&&a.Module==b.Module&&a.MetadataToken==b.MetadataToken&&a.DeclaringType==b.DeclaringType;
}
