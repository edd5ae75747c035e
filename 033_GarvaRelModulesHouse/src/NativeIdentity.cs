using System; using System.Collections.Generic; using System.Reflection;
namespace GarvaRel.Modules.House {
 /// <summary>
 /// Binds the metadata tokens of NativeHooks.Targets and of the three watched constructors to the
 /// game's methods. The tokens only mean something in the assembly NativeFiles pins, so Bind runs
 /// after Contract.Verify.
 /// </summary>
 internal static class NativeIdentity {
  internal static readonly int[] Constructors = { 100852484, 100852487, 100852489 };
  internal static readonly Dictionary<int, MethodBase> Methods = new Dictionary<int, MethodBase>();
  internal static void Bind(Module game){Methods.Clear();foreach(var t in NativeHooks.Targets)Methods.Add(t,game.ResolveMethod(t));foreach(var t in Constructors)Methods.Add(t,game.ResolveMethod(t));}
  /// <summary>
  /// A method of a closed generic type and a closed generic method keep the metadata token of their
  /// definition, so the forms NativeHooks.Closed builds map back to the bound token. Throws when the
  /// method is not bound.
  /// </summary>
  internal static int Token(MethodBase m){MethodBase bound;if(m!=null&&Methods.TryGetValue(m.MetadataToken,out bound)&&bound.Module==m.Module)return m.MetadataToken;throw new InvalidOperationException("Unbound original method identity.");}
 }
}
