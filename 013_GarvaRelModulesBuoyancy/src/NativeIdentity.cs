using System; using System.Collections.Generic; using System.Reflection;

namespace GarvaRel.Modules.Buoyancy
{
 /// <summary>
 /// The game methods the hooks name by metadata token (0x06...). Bind resolves each token of
 /// NativeHooks.Targets in the game assembly, whose file hash NativeFiles pins; a token that does
 /// not resolve throws.
 /// </summary>
 static class NativeIdentity
 {
  internal static readonly Dictionary<int,MethodBase> Methods=new Dictionary<int,MethodBase>();
  internal static void Bind(Assembly game){Methods.Clear();foreach(int token in NativeHooks.Targets)Methods.Add(token,game.ManifestModule.ResolveMethod(token));}
  internal static int Token(MethodBase m){foreach(KeyValuePair<int,MethodBase> pair in Methods)if(pair.Value==m)return pair.Key;throw new InvalidOperationException("Unbound original method identity.");}
 }
}
