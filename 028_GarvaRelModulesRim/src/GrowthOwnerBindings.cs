/*
 * Records the values of game, map, pawn and def fields into a Capture so that a later call can
 * tell whether any of them changed. It also lists the methods a feature id depends on, so they can
 * be checked for patches or matched against stored hashes. Raw and Reader read fields through
 * cached emitted delegates. World, Pawn, Registered and FrozenPrepared fill a Capture, and some of
 * them reject unsuitable states first. Capture.Current replays every recorded check, so a Capture
 * must be filled before it is asked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using RimWorld;
using Verse;

namespace GarvaRel.Modules.Rim {
public static class GrowthOwnerBindings {
  /// <summary>
  /// Covers public and non-public, static and instance members; used for the property, method and
  /// nested type lookups below.
  /// </summary>
  private const BindingFlags Any=BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static|BindingFlags.Instance;
  /// <summary>
  /// One delegate per FieldInfo, shared by every Capture; only touched inside Reader's lock.
  /// </summary>
  private static readonly Dictionary<FieldInfo,Func<object,object>> readers=new Dictionary<FieldInfo,Func<object,object>>();
  /// <summary>
  /// Each entry holds a tag, a hexadecimal metadata token and an expected hash, separated by
  /// spaces. Entries are selected when the tag contains a letter, so a "TPC" entry belongs to all
  /// three ids.
  /// </summary>
  private static readonly string[] Bindings=new string[]{
    "P 06000D95 70361DA34090607874681B12BA898A477E47BAAD969CD3DCDA23BD89E041E595",
    "P 06000D98 65F6E2A1A367645BFD963BF65C9651A13591FCAE350486C1BC453F88E895D544",
    "T 0600089B 8FBF12ABBABD089F7D46FD11F303373746B8801B75A91C9C03AF3A198EBB39AA",
    "TPC 0600542F A3EB5EC12DE62794584D6475BC97CB4568051E717F034B389E841F4A7E0658BD",
    "TPC 06005408 D7D089EB043E0BB09877C4BE754BF5471FE941F9FA747C1E93BA3CEC79D2B27B",
    "TPC 0600D29A 6E39B2E109689C7F645D8C7E1F365F17271785D31A17215C8EEA3C27ECF6A4B2",
    "TPC 0600D34C B80D6F2E3076D63C610A906773388F9CD5F4D3656F3279E286FC77746A782F09",
    "TPC 0600D2A5 EAA69174E5CAA346115D0BF2A83E708DAFC10812AA58276333CA242C041E1D71",
    "T 0600CBD4 5F2675C463C5F10C4627726287F3B4F9F00A650E8848DB5CD47C57D9E34BD807",
    "C 06015DB9 BE5D95C17C261FE59CB4C7D83EF612F56808582F33E94F8C6E6127D9C96E83CD",
    "C 06015DBA 7519B0B6CFF8178E23A549ACA3A7E1EC39E165FC946D57890817C056B0947C41",
    "C 060014A9 8C79F8749448A8C3810C29DDBA1557464657612FEABB9E8968DAA4DA9A120594",
    "TPC 060014AB 29843935013CE357633543A6FA778296D637CB7404D984DDEA25CDEC89E89EF8",
    "TPC 060015B2 4B5570EA58AD5CC546A3730DBD5AAA4C3CEE43FE9D775C4DF7D3412C8A37A5C5",
    "TPC 060015EB 94D349233A57E428BD02E1A21206A7ECD0CC65BFA66B5483BEBF853BDA491A04",
    "TPC 060015ED 88D58122ACEF75074FBCA78FD3F3C1D31B16A8842A12E52FFA9BC9BD68B95C31",
    "TPC 06001CFE B7C5D2A9874A0196B3618472BA6B316CC5071505CE2CF2C945CD097B4FFB95BC",
    "TPC 06001D0B 1C715B4B0DC976C9C48C3E40DB59B5E05E99C08712ED37F28997FD9221DB3442",
    "T 06002FD4 560FF497AE492DFEE964F851D31B9B5736FB9FD62B129EFFE8B062E5FF480944",
    "T 06002FD7 E46CA1A83D08B13F03949C6E4CB258255F130A8C5067DC3DC2111383CC53F7B4",
    "T 0600302A F330666BB1C0300858B1390BAB0B6312FCC8D7754A49452DA018E63D4B72D967",
    "T 0600302B D09918DF705C612DDFDF8BF5132F4DDFA81F8E94CDFDE97002C75228B13823C9",
    "T 06003035 050173957398120766CA42DB2268DF2967B542F3286559889E24ABB78F89B905",
    "T 0600334F 548D118640216D1AAE0238EE90CE744B74D9C98A66B1B30F3C88C7EF3F9C7E9A",
    "TPC 0600393E DD54A4CD4F69CE2E2CEE7CA713DDE7115AF30F25D2438F99F2CAB5AAF1EDE4EA",
    "TPC 06003940 5792C53CCC97FDF743BAC6CE93FE4AC3B656C0A6208AAB32C3D042E5B8FE38EA",
    "T 06003941 FDA0E71E692A8EC9E7EFC0D7BE3E2C4A9138A351F89A6B0CFB74E585A53373AC",
    "T 06003942 20B8A3C42C1D8AC6ABC1F0C61AFE2104A11F02E416B63E8829307B5DB87FF672",
    "TPC 06003945 E5CF36534DE5CB25731B8243D859E045F7E39538CAC13D1237695EE0725725DB",
    "TPC 06003947 9D9E0BDCBF7240635BB6D4E2AD2A2E092F62694977DE1D6937DBD0EB48692D90",
    "T 06003965 2C11AE3E08AA4E4B24DC67D2EBA79C77171616D50E727B591CAD8CBC1BD78D21",
    "TPC 06005409 00BAD7DF82861E6680CAE8EBE0896BF5B09CA113A6DC4F78A038896E4C389E2F",
    "TPC 0600540A 728FED1309BDB2649B95552945F71F59F25375621A6BD9BB54FFD3B973897ADC",
    "TPC 0600541B 4A874A2959F88DB9232431ABE740A3670801BC3DC03C12D593879277BB536C6A",
    "T 060061F3 A48E025E3016677CA05EFFE0752EF4E0B5DF037785F56AC07B3563C1F8A6E1E1",
    "T 06008D55 545DEBD3895D6E4E290FCCE50010FE6CB4E91A3288EDD95D34332CE5C3F68748",
    "T 06008D57 668D6E352C4AE9436E781214D22EB1206693EC74EFFDF759140B059EBF18CA1A",
    "T 0600CAFE 9A287F7DBD08ED07801E27B08BA9EED32BC387257451377D934E8229A686F8ED",
    "T 0600CAFF 98E96085174461C8EDD7AF09C28FE7D3CE245E15E04096DCF54A0FE54D9AD270",
    "T 0600CB00 A3955AB3ED1F778F2AB2B494A51433D3FD85F71D485A774D16582ADE835196BC",
    "C 06014EFB 5B86D5F88878A62056979C00DFBC87C9C7876B64D7E059D6D9B60483A3342206",
    "C 06015682 F04B77A5168FB2BCC3DCB6FBD3B9A89FEF48E796430B0EB2B9423A5D03540084",
    "C 06015C6E 183A26D49C72DCD52C143BB362562D7BC933A37B56945DE19EA4465A4E17F1A0",
    "TPC 06015C76 3A85702FAD6A9B72F2DA6AF86B9E9CD7AB35F19E513B7203793AE432FC08144D",
    "T 0600FE93 14B151AA87F4D296106CEA59434BE318EDEE4F627F9D1E4F9C38CA1E9162456B",
    "T 0600516C 104989C137609D0FE853DB2A17510AE28C1E27820F6F88E7CA5D7CF509B0E4C1",
    "T 0600516D 05FFC09366AE902C8A5CED32826BC3D29C92EB5D8AE0F6BAA5701556EAF79ADB"};
  /// <summary>
  /// Returns null for a null target; otherwise the field is looked up by name on the runtime type,
  /// so fields declared only on a subclass can be read. Value-type results come back boxed.
  /// </summary>
  public static object Raw(object target,string name){
    if (target==null) return null;
    return Reader(ColonyOwnerBindings.Field(target.GetType(),name))(target);}
  /// <summary>
  /// Builds one DynamicMethod per field; the final true argument skips visibility checks, which
  /// lets the delegate read private fields. Building happens under the lock, so two threads cannot
  /// both Add the same key, which would throw.
  /// </summary>
  static Func<object,object> Reader(FieldInfo field){
    lock(readers){Func<object,object> read; if (readers.TryGetValue(field,out read)) return read;
      var m=new DynamicMethod("raw_"+field.Name,typeof(object),new Type[]{typeof(object)},typeof(GrowthOwnerBindings),true); var g=m.GetILGenerator();
      // A static field ignores the argument, so read(null) works, as Capture.Static relies on. For
      // a struct declaring type, Unbox yields a pointer into the boxed value, and the field is
      // read from the box itself.
      if (field.IsStatic) g.Emit(OpCodes.Ldsfld,field); else {g.Emit(OpCodes.Ldarg_0); g.Emit(field.DeclaringType.IsValueType?OpCodes.Unbox:OpCodes.Castclass,field.DeclaringType); g.Emit(OpCodes.Ldfld,field);}
      // Boxing lets a single Func<object,object> signature serve every field type.
      if (field.FieldType.IsValueType) g.Emit(OpCodes.Box,field.FieldType); g.Emit(OpCodes.Ret);
      read=(Func<object,object>)m.CreateDelegate(typeof(Func<object,object>)); readers.Add(field,read); return read;}}
  /// <summary>
  /// Each Fields or List call throws InvalidOperationException when its object is null, so a
  /// missing game part aborts the whole capture instead of producing a partial one.
  /// </summary>
  public static Capture World(Game game,Map map)
  { var s=new Capture(); s.Static(typeof(Current),"gameInt");
    s.Fields(game,"maps","currentMapIndex","worldInt"); s.List(game.Maps); s.Fields(map,"info","mapPawns","wasSpawnedViaGravShipLanding");
    s.Fields(map.info,"parent","sizeInt"); var p=map.info.parent; if(p==null) throw new InvalidOperationException("Kartenowner fehlt.");
    // The def is read through Raw rather than a property, so the canBePlayerHome check sees
    // exactly the stored object.
    s.Fields(p,"factionInt","def"); s.Fields(Raw(p,"def"),"canBePlayerHome"); return s;}
  /// <summary>
  /// The pawn must not be null: AllFields tolerates null, but pawn.def does not. The
  /// null-conditional reads let missing sub-objects simply be skipped.
  /// </summary>
  public static void Pawn(Capture s,Pawn pawn)
  { s.AllFields(pawn); s.AllFields(pawn.def); s.AllFields(pawn.def?.race); s.AllFields(pawn.health); s.AllFields(pawn.guest); s.AllFields(pawn.jobs);
    s.AllFields(pawn.jobs?.curDriver); s.AllFields(pawn.mindState); s.AllFields(pawn.mindState?.mentalStateHandler); }
  public static List<JoyKindDef> JoyDefinitions(){return DefDatabase<JoyKindDef>.AllDefsListForReading;}
  public static List<ThingDef> ThingDefinitions(){return DefDatabase<ThingDef>.AllDefsListForReading;}
  /// <summary>
  /// Accepts only the exact closed dictionary type, not a subclass. The key must match exactly once
  /// with a non-null value, otherwise null is returned; for example, a key whose value is null
  /// gives null.
  /// </summary>
  public static List<Thing> Registered(Capture s,Dictionary<ThingDef,List<Thing>> dictionary,ThingDef key)
  { if(dictionary==null || dictionary.GetType()!=typeof(Dictionary<ThingDef,List<Thing>>)) return null;
    List<Thing> found=null; int hits=0;
    foreach(var pair in dictionary) if(pair.Key==key){found=pair.Value; hits++;}
    if(hits!=1||found==null) return null;
    // Records the dictionary's own fields, then adds a check that, when Current runs, re-scans and
    // requires the same list instance under the key exactly once.
    s.AllFields(dictionary);
    s.Check(()=>{int count=0; foreach(var pair in dictionary) if(pair.Key==key){ if(pair.Value!=found)return false; count++;} return count==1;});
    return found; }
  /// <summary>
  /// Hashes the whole file of the assembly that defines Dictionary and accepts either of two
  /// hashes; the hex is uppercase without dashes, matching the constants. Any exception, such as an
  /// unreadable file, yields false.
  /// </summary>
  public static bool DictionaryContract()
  { try { using (var sha=SHA256.Create())
      using (var file=File.OpenRead(typeof(Dictionary<ThingDef,List<Thing>>).Assembly.Location))
      { string hash=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");
        return hash=="62EA68DAF78ED2CC20CF34921DE70CE6DEBF33CF3B59FFA79F4DED29EF5FCFE9" ||
               hash=="5BFFB20E1217BAD314143D7E5C4C809BF9F522E8A0A063C8E7E9B25113DE26EB"; } }
    catch { return false; } }
  /// <summary>
  /// Reads Need.IsFrozen by reflection so that a non-public accessor is found too.
  /// </summary>
  public static bool Frozen(Need_Joy need){return (bool)typeof(Need).GetProperty("IsFrozen",Any).GetValue(need,null);}
  /// <summary>
  /// Returns false unless the pawn's state fits the assumptions below, and records each value it
  /// relies on. The checks are intDormant null, a race present, no CompMechanoid or
  /// CompCanBeDormant among comps, and a need def of exactly type NeedDef.
  /// </summary>
  public static bool FrozenPrepared(Capture s,Pawn pawn,Need_Joy need)
  { if(Raw(need,"intDormant")!=null || pawn.def?.race==null) return false;
    // A null comps list is allowed and simply not recorded.
    var comps=Raw(pawn,"comps") as IList; if(comps!=null){s.List(comps); if(comps.Cast<object>().Any(c=>c is CompMechanoid || c is CompCanBeDormant)) return false;}
    if(need.def==null || need.def.GetType()!=typeof(NeedDef)) return false; s.AllFields(need.def);
    // Only pawns whose need freezes while sleeping, and whose race is not always awake, need the
    // capacity cache checked.
    if(need.def.freezeWhileSleeping && !pawn.def.race.alwaysAwake)
    { var capacities=Raw(pawn.health,"capacities"); if(capacities==null || Raw(capacities,"pawn")!=pawn) return false; s.AllFields(capacities);
      var cache=Raw(capacities,"cachedCapacityLevels"); var values=Raw(cache,"values") as IList;
      // Matching by defName and then requiring Length 1 rejects both a missing def and duplicates.
      var defs=DefDatabase<PawnCapacityDef>.AllDefsListForReading; var list=defs?.Where(d=>d?.defName=="Consciousness").ToArray();
      // The index must fall inside the cache, and PawnCapacityDefOf must hold the same object
      // found in the database.
      if(values==null || list==null || list.Length!=1 || list[0].index>=values.Count || ColonyOwnerBindings.Static(typeof(PawnCapacityDefOf),"Consciousness")!=list[0]) return false;
      s.Static(typeof(PawnCapacityDefOf),"Consciousness"); s.Fields(list[0],"index"); s.Static(typeof(DefDatabase<PawnCapacityDef>),"defsList"); s.List(defs);
      // The cached element's status, converted to int, must equal 2 before the element is
      // recorded.
      s.Fields(cache,"values"); s.List(values); var element=values[list[0].index]; if(element==null || Convert.ToInt32(Raw(element,"status"))!=2) return false; s.AllFields(element); }
    return true; }
  /// <summary>
  /// Yields lazily, so exceptions surface only while a caller enumerates; Intact enumerates inside
  /// its try.
  /// </summary>
  public static IEnumerable<MethodBase> Dependencies(string id)
  { foreach(string item in Bindings) { var part=item.Split(' ');
      // "plant-growth-500" selects "P", which matches the "P" and "TPC" tags; any id other than
      // the two named ones selects "C". Tokens are parsed as hex and resolved in the module that
      // defines Pawn.
      if(part[0].Contains(id=="joy-tolerance-reset"?"T":id=="plant-growth-500"?"P":"C"))
      yield return typeof(Pawn).Module.ResolveMethod(Convert.ToInt32(part[1],16)); }
    // Adds the enumerator and pair members that Registered's foreach over the dictionary uses.
    if (id=="plant-growth-500")
    { var dict=typeof(Dictionary<ThingDef,List<Thing>>); yield return dict.GetMethod("GetEnumerator",Type.EmptyTypes);
      foreach(var type in new[]{typeof(Dictionary<ThingDef,List<Thing>>.Enumerator),typeof(KeyValuePair<ThingDef,List<Thing>>)})
      { foreach(var method in type.GetMethods(Any|BindingFlags.DeclaredOnly)) yield return method;
        foreach(var constructor in type.GetConstructors(Any)) yield return constructor; } }
    // Some methods come out more than once, because Closed and the lines after it yield the same
    // getters. Callers that apply All, such as Intact, are unaffected.
    foreach(var m in Closed(id)) yield return m;
    // The joy id also inherits every dependency of ColonyOwnerBindings for
    // "prisoner-recruit-resistance".
    if(id=="joy-tolerance-reset") { foreach(var m in ColonyOwnerBindings.Dependencies("prisoner-recruit-resistance")) yield return m;
      yield return typeof(DefDatabase<JoyKindDef>).GetProperty("AllDefsListForReading").GetMethod; yield return typeof(DefDatabase<PawnCapacityDef>).GetProperty("AllDefsListForReading").GetMethod;
      var cacheType=typeof(PawnCapacitiesHandler).GetNestedType("CacheElement",Any); yield return typeof(DefMap<,>).MakeGenericType(typeof(PawnCapacityDef),cacheType).GetMethod("get_Item",Any,null,new[]{typeof(PawnCapacityDef)},null); }
    if(id=="plant-growth-500") yield return typeof(DefDatabase<ThingDef>).GetProperty("AllDefsListForReading").GetMethod;
    // Generic method definitions are skipped. Frozen, FrozenPrepared, JoyDefinitions and Pawn
    // belong only to the joy id. Because && binds tighter than ||, ThingDefinitions and Registered
    // belong only to the plant id; for example, Registered with the joy id is left out.
    foreach(var type in new[]{typeof(GrowthOwnerBindings),typeof(Capture)})
    foreach(var m in type.GetMethods(Any|BindingFlags.DeclaredOnly).Where(m=>!m.ContainsGenericParameters))
      if(!new[]{"Frozen","FrozenPrepared","JoyDefinitions","Pawn"}.Contains(m.Name) || id=="joy-tolerance-reset")
        if(m.Name!="ThingDefinitions" && m.Name!="Registered" || id=="plant-growth-500") yield return m;
    // Capture is itself nested here, so its methods appear again alongside those of every other
    // nested type.
    foreach(var type in new[]{typeof(GrowthOwnerBindings),typeof(Capture)}) foreach(var t in type.GetNestedTypes(Any))
      foreach(var m in t.GetMethods(Any|BindingFlags.DeclaredOnly).Where(m=>!m.ContainsGenericParameters)) yield return m;
    foreach(string handler in new[]{"GrowthEntry","GrowthForeign","SelectGrowth","NewEffectEnvironment","EffectTickReady"})
      yield return typeof(Plugin).GetMethod(handler,Any);
    foreach(string method in id=="joy-tolerance-reset"?new[]{"OwnTolerance","MaintainTolerance","OwnNewPawn"}
      :id=="plant-growth-500"?new[]{"OwnPlant"}:new[]{"OwnCaravan"}) yield return typeof(Plugin).GetMethod(method,Any);
  }
  /// <summary>
  /// Only the two named ids yield anything. For the joy id, two generic methods resolved from fixed
  /// tokens are closed over CompMechanoid.
  /// </summary>
  private static IEnumerable<MethodBase> Closed(string id)
  { if(id=="joy-tolerance-reset")
    { yield return ((MethodInfo)typeof(Pawn).Module.ResolveMethod(0x6003C31)).MakeGenericMethod(typeof(CompMechanoid));
      yield return ((MethodInfo)typeof(Pawn).Module.ResolveMethod(0x6003AB8)).MakeGenericMethod(typeof(CompMechanoid));
      yield return typeof(DefDatabase<JoyKindDef>).GetProperty("AllDefsListForReading").GetMethod; yield return typeof(DefDatabase<PawnCapacityDef>).GetProperty("AllDefsListForReading").GetMethod;
      var cacheType=typeof(PawnCapacitiesHandler).GetNestedType("CacheElement",Any); yield return typeof(DefMap<,>).MakeGenericType(typeof(PawnCapacityDef),cacheType).GetMethod("get_Item",Any,null,new[]{typeof(PawnCapacityDef)},null); }
    if(id=="plant-growth-500") yield return typeof(DefDatabase<ThingDef>).GetProperty("AllDefsListForReading").GetMethod; }
  /// <summary>
  /// For the plant id, the dictionary assembly must also match. Each Closed method is compared with
  /// a hash chosen by token or by the name get_Item, and the getters fall through to the final
  /// hash. Any exception yields false.
  /// </summary>
  public static bool Contract(string id) { try {
    return (id!="plant-growth-500" || DictionaryContract())
    && Closed(id).All(m=>DamageProtection.Match(m,m.MetadataToken==0x6003C31?"272BBF5FC7334094A4957A1FCC1520EA93C36EC4661174D4D01EFC3F9A23A54A"
      :m.MetadataToken==0x6003AB8?"6BDD96350F0220BF2C224611A7E75719BFFD0DB8E4402E926B23479C4E15C93A"
      :m.Name=="get_Item"?"60D30EDA5E92485F063B3BC03C1271206FF2B70908F3670591006A45D880E29A":"6ACECC9E306FE32EF1A47CFBF67C912BEB89476FF86719C000850A2CE046CA79"))
    && Bindings.Where(b=>b.Split(' ')[0].Contains(id=="joy-tolerance-reset"?"T":id=="plant-growth-500"?"P":"C")).All(b=>DamageProtection.Match(typeof(Pawn).Module.ResolveMethod(Convert.ToInt32(b.Split(' ')[1],16)),
      b.Split(' ')[2])); } catch { return false; } }
  /// <summary>
  /// Every dependency must satisfy ItemMaintenance.Unpatched; any exception during enumeration or
  /// checking yields false.
  /// </summary>
  public static bool Intact(string id) { try { return Dependencies(id).All(ItemMaintenance.Unpatched); } catch { return false; } }
  /// <summary>
  /// Each check closes over an object, a cached reader and the value read at capture time, and it
  /// keeps references to those objects alive.
  /// </summary>
  public sealed class Capture { readonly List<Func<bool>> checks=new List<Func<bool>>();
    /// <summary>
    /// Null equals only null, and differing runtime types are unequal. Reference types compare by
    /// identity and enums through Int64. Floats and doubles compare by bit pattern, so 0.0f against
    /// -0.0f gives bits 0 and 0x80000000 and is unequal, while identical NaNs are equal.
    /// </summary>
    public static bool SameValue(object a,object b)
    { if (a==null) return b==null;
      var type=a.GetType(); if (b==null || b.GetType()!=type) return false;
      if (!type.IsValueType) return a==b;
      if (type.IsEnum) return Convert.ToInt64(a)==Convert.ToInt64(b);
      if (a is int) return (int)a==(int)b; if (a is bool) return (bool)a==(bool)b; if (a is sbyte) return (sbyte)a==(sbyte)b;
      if (a is byte) return (byte)a==(byte)b; if (a is short) return (short)a==(short)b; if (a is ushort) return (ushort)a==(ushort)b;
      if (a is long) return (long)a==(long)b; if (a is uint) return (uint)a==(uint)b; if (a is ulong) return (ulong)a==(ulong)b;
      if (a is float) { float left=(float)a,right=(float)b; return BitConverter.ToInt32(BitConverter.GetBytes(left),0)==BitConverter.ToInt32(BitConverter.GetBytes(right),0); }
      if (a is double) return BitConverter.DoubleToInt64Bits((double)a)==BitConverter.DoubleToInt64Bits((double)b);
      if (a is char) return (char)a==(char)b;
      // Other structs recurse into their instance fields, so a reference inside a struct is still
      // compared by identity.
      return type.GetFields(Any).Where(f=>!f.IsStatic).All(f=>SameValue(Reader(f)(a),Reader(f)(b))); }
    static bool Same(object a,object b)
    { return SameValue(a,b); }
    /// <summary>
    /// Each named field's value is read now and compared again by Current.
    /// </summary>
    public void Fields(object o,params string[] names)
    { if(o==null) throw new InvalidOperationException("Ownergraph fehlt."); foreach(var n in names) { var read=GrowthOwnerBindings.Reader(ColonyOwnerBindings.Field(o.GetType(),n)); var old=read(o); checks.Add(()=>Same(read(o),old)); } }
    /// <summary>
    /// Walks from the runtime type up to but excluding object; DeclaredOnly at each level visits
    /// each field once, and static fields are filtered out despite the Static flag.
    /// </summary>
    public void AllFields(object o)
    { if(o==null) return; for(var type=o.GetType(); type!=null && type!=typeof(object); type=type.BaseType)
      foreach(var f in type.GetFields(BindingFlags.Instance|BindingFlags.DeclaredOnly|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Where(x=>!x.IsStatic))
      { var read=GrowthOwnerBindings.Reader(f); var old=read(o); checks.Add(()=>Same(read(o),old)); } }
    /// <summary>
    /// Passes null as the target because the emitted reader for a static field ignores its
    /// argument.
    /// </summary>
    public void Static(Type t,string n) { var read=GrowthOwnerBindings.Reader(ColonyOwnerBindings.Field(t,n)); var old=read(null); checks.Add(()=>Same(read(null),old)); }
    /// <summary>
    /// Records the element array together with the list's _items, _size and _version fields, looked
    /// up on its runtime type; the added check then compares the count and every element by
    /// position.
    /// </summary>
    public void List(IList list)
    { if(list==null) throw new InvalidOperationException("Ownerliste fehlt."); var old=list.Cast<object>().ToArray(); Fields(list,"_items","_size","_version");
      checks.Add(()=>list.Count==old.Length && old.Where((v,i)=>!Same(list[i],v)).Count()==0); }
    /// <summary>
    /// The predicate runs each time Current is called.
    /// </summary>
    public void Check(Func<bool> pure) { checks.Add(pure); }
    /// <summary>
    /// All stops at the first failing check, and an empty Capture returns true.
    /// </summary>
    public bool Current() { return checks.All(c=>c()); } }
}}
