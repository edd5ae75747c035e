/*
 * Takes snapshots of object state through reflection and later reports whether any recorded value
 * has changed. Capture stores one slot per instance field, static field or array element, each
 * with the value read at capture time. Current re-reads every slot and compares it with Raw.Same.
 * Raw finds fields by walking up the base-type chain, which also reaches private fields declared
 * on base classes. NativeSources and NativeHashes are fixed string tables, and nothing else in
 * this code reads them.
 */
using System;
using System.Reflection;

namespace GarvaRel.Spinnortality {
 /// <summary>Snapshot of fields and array slots that can later be checked for changes.</summary>
 internal sealed class Capture {
  /// <summary>
  /// A slot with a non-null Array is an element slot read by Index. Otherwise it is a field slot,
  /// and a null Target means a static field.
  /// </summary>
  sealed class Slot { internal object Target; internal object Value; internal FieldInfo Field; internal Array Array; internal int Index; }
  /// <summary>
  /// Slots are kept in capture order, and Current checks them in that same order, stopping at the
  /// first mismatch.
  /// </summary>
  readonly System.Collections.Generic.List<Slot> slots = new System.Collections.Generic.List<Slot>();
  /// <summary>
  /// The field is looked up on the object's runtime type and its bases, so a null object throws
  /// here. The value read is returned so that callers can capture further from it.
  /// </summary>
  internal object Field(object o, string name) { var f = Raw.Field(o.GetType(), name); var v = f.GetValue(o); slots.Add(new Slot { Target = o, Field = f, Value = v }); return v; }
  /// <summary>
  /// Target stays null, so Current later reads the field with GetValue(null) as a static field.
  /// </summary>
  internal object Static(Type t, string name) { var f = Raw.Field(t, name); var v = f.GetValue(null); slots.Add(new Slot { Field = f, Value = v }); return v; }
  /// <summary>
  /// An array longer than 4096 elements is rejected, while an empty array adds no slots. Each
  /// element is stored as read, so a reference-type element only counts as unchanged if the very
  /// same instance is still there.
  /// </summary>
  internal void Array(Array a) { if (a == null || a.Length > 4096) throw new InvalidOperationException("Missing or excessive array"); for (int i = 0; i < a.Length; i++) slots.Add(new Slot { Array = a, Index = i, Value = a.GetValue(i) }); }
  /// <summary>
  /// Records the list object's _items, _size and _version fields, then every element of the _items
  /// array. A replaced element, a resize or a version bump all make Current false. An object
  /// without these fields throws MissingFieldException. If _items is too long, three slots have
  /// already been added before the throw.
  /// </summary>
  internal void List(object list) { if (list == null) throw new InvalidOperationException("Missing list"); var a = (Array)Field(list, "_items"); Field(list, "_size"); Field(list, "_version"); Array(a); }
  /// <summary>
  /// GetFields returns the instance fields visible from the runtime type, but private fields
  /// declared on base classes are not included. Each field is re-resolved by name through
  /// Raw.Field. Array-valued fields are also captured element by element and are subject to the
  /// same 4096 limit.
  /// </summary>
  internal void Fields(object o) { foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (Field(o, f.Name) is Array arr) Array(arr); }
  /// <summary>
  /// Element slots are re-read by index, which cannot go out of range because an array's length is
  /// fixed. With no slots recorded, the method returns true.
  /// </summary>
  internal bool Current() { foreach (var s in slots) if (!Raw.Same(s.Value, s.Array == null ? s.Field.GetValue(s.Target) : s.Array.GetValue(s.Index))) return false; return true; }
 }

 internal static class Raw {
  /// <summary>
  /// DeclaredOnly combined with walking BaseType finds private fields on base classes. When two
  /// types in the chain declare the same name, the most derived one wins. If the whole chain lacks
  /// the field, MissingFieldException is thrown with the name.
  /// </summary>
  internal static FieldInfo Field(Type t, string name) { for (; t != null; t = t.BaseType) { var f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (f != null) return f; } throw new MissingFieldException(name); }
  internal static object Get(object o, string name) { return Field(o.GetType(), name).GetValue(o); }
  internal static object Static(Type t, string name) { return Field(t, name).GetValue(null); }
  /// <summary>
  /// Returns false for null, for any object that is not a UnityEngine.Object, and for one whose
  /// m_CachedPtr field holds IntPtr.Zero.
  /// </summary>
  internal static bool Alive(object o) { return o != null && o is UnityEngine.Object && (IntPtr)Field(typeof(UnityEngine.Object), "m_CachedPtr").GetValue(o) != IntPtr.Zero; }
  /// <summary>
  /// Boxed values from separate GetValue calls are distinct objects, so the reference check only
  /// short-circuits for null on both sides or for a shared reference. The runtime types must match
  /// exactly, so a boxed int 1 and a boxed long 1 compare unequal.
  /// </summary>
  internal static bool Same(object a, object b) {
   if (a == b) return true; if (a == null || b == null || a.GetType() != b.GetType()) return false;
   if (a is int) return (int)a == (int)b;
   if (a is long) return (long)a == (long)b;
   // A float holding NaN is never equal to itself here, so such a slot always reads as changed.
   if (a is float) return (float)a == (float)b;
   if (a is double) return (double)a == (double)b;
   if (a is bool) return (bool)a == (bool)b;
   if (a is IntPtr) return (IntPtr)a == (IntPtr)b;
   // Enums are compared through their numeric value converted to Int64.
   if (a.GetType().IsEnum) return Convert.ToInt64(a) == Convert.ToInt64(b);
   if (a is byte) return (byte)a == (byte)b;
   if (a is short) return (short)a == (short)b;
   if (a is uint) return (uint)a == (uint)b;
   if (a is ulong) return (ulong)a == (ulong)b;
   if (a is char) return (char)a == (char)b;
   if (a is sbyte) return (sbyte)a == (sbyte)b;
   if (a is ushort) return (ushort)a == (ushort)b;
   // Other structs are compared field by field, recursing into each field. Reference-typed fields
   // inside them fall back to reference identity, and a struct with no instance fields always
   // compares equal.
   if (a.GetType().IsValueType) { foreach (var f in a.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!Same(f.GetValue(a), f.GetValue(b))) return false; return true; }
   // Distinct reference-type instances compare unequal even when their contents match. For
   // example, two separate string objects that both hold the same text compare unequal.
   return false;
  }
 }

 internal static class NativeSources {
  /// <summary>
  /// Each row pairs an assembly file name with a 64-digit hex string, separated by a vertical bar.
  /// </summary>
  internal static readonly string[] Rows = new string[] {
   "Assembly-CSharp-firstpass.dll|96F0B94AC1927EFF9127D72AB9F9800E39C306EE8A67BA6E0A48D4AE8811D7CC",
   "mscorlib.dll|4F62764470221505FD236195D6F40B779B619DF1C3D1E7668FD9D21A41793D6E",
   "System.Core.dll|040543B462E8EF966729498C5C15DF90A4B13B0A11442EC9B1D857D2F2FDDD5E",
   "System.dll|CB48981F2D36E3102F84709D7266A052797C669A08E0C26C091B538C7D5FD3D8",
   "UnityEngine.AudioModule.dll|BEB34573681FB395B9FEBA52BC56663DD695B9BBB965E52841318BFBB1B6C999",
   "UnityEngine.CoreModule.dll|3C5430BB78E917C1E2B8C8951E0906214314B7390E1ACE65C23E24B63E590363",
   "UnityEngine.dll|7BD482E8494AABA675ADE29527FA38A2D115D80286DEA74D43C1F3FAF7F81622",
   "UnityEngine.PhysicsModule.dll|AFBF644639230571E4F7C890E28D930A918D159319E19FEC2B40B97A360E2927",
   "UnityEngine.TextRenderingModule.dll|FBD69D33D916BB44E04F64E5CAF5BC30A6CEA7B7149A28411EB9DB822868ED5E",
   "UnityEngine.UI.dll|A96AC860DF32D9C11456617BFD1A452E197CAA8C45DC31848EA340E00C3B1BF8"};
 }
 internal static class NativeHashes {
  /// <summary>
  /// Each row pairs a hex key with a 64-digit hex string, separated by a vertical bar.
  /// </summary>
  internal static readonly string[] Rows = new string[] {
   "0x06000E3E|BAB81889F89CA211852AE5C81D84DA32C9BDBCD3AFFBC62B2A93BD08DE9AFACB",
   "0x06000154|5FDC7B83691F8F2A76B968468390C0961802E6F04AB4D0E6AFD8637C768719FA",
   "0x0600016F|0B73F9965270D205918778985EDA6D14EC5090A422A64EAA5F7047555D4A72E4",
   "0x06000172|7B0E5862B8E449333932136E94469D72C1D2585A4D54797B724F7D48B2219611",
   "0x06000196|DC70F2A74BCCFAD3DAF714D296D1972EB5893A93944405E7C800EB109D4DEFCB",
   "0x060001D8|D7513FD9F4A17A4C802FDA361C0C745CB43825D848D16234104E320015E02B1B",
   "0x060001DA|92E8CAA0731FC24734B3C0C0ACBEF9D7848CB1CC4BE47802218148BAD023ED38",
   "0x060001DC|6EE10B879BFDED4D0B0E7CAA21F6971CC2BB343FD1F71886235A7EF946D95D42",
   "0x060001DE|7ED8019C152ABC1823CF81F0B709F3C214F1A63450E9282AD3B834710B693BE7",
   "0x060001DF|30DD4BB703D26A00067D5054D73C950AB43284C27235858C80F16170398E5643",
   "0x060001E5|FA729D66CC0673EA5B663E97DECD6A809B869EE158058BF9BBFCB5F1BC799109",
   "0x060001E7|1784736450316549B69F4506797FF72DC0919EC79F500C8BA3971388E6A72530",
   "0x060001E9|78DD2AB6B2215937AF8CB2D5DD6176D8EC8C29C29FCA408DDF335E6E3B05B90A",
   "0x060001F3|C43FF173253A5B0E13D3914B6E8D49E2048B9271459B993C9CAB8A647B7E726B",
   "0x060001F5|5D8EE4646C7AEBC342FE3C28E6585F88DD1FE01CFF49FDDA17B10061C4FE1109",
   "0x06000218|0C3ACAF391BFDCAB38163541604457BF893A94D508B5232F208745DCEF5B1AD0",
   "0x0600021C|75AB6B590E9E7D3C0A35C92F50AA6088B56666146F3A4F643A6E2878EFDF6899",
   "0x0600021D|8EF4E2923BF13A4283306628A1553099A51FFE5615C1133BEA8EB6FF23B73A57",
   "0x0600021E|15F44965434D7410400C4011D09FE1B29A88C91873F529BAA7CB93046DCA57A6",
   "0x06000220|D7E2D7B09B174C6364613FB94274B9E2402686E065A20D204C96AE96992D8404",
   "0x06000221|DE09B892646B61AC7AE5B1CDE2B9C5FD3C9B44770E61B9ED0A1B754304A086A7",
   "0x06000222|D8EBE581E97050A74BF85B9A6AA609E4CFD0F281438D86FF53EB2B6BD105F771",
   "0x06000224|4DA044405B2E15CA813D5BBA3924C7E58949A15909481FFD934D21C07A0C01A6",
   "0x0600022F|EC9F006705056C5607A6CCEAE74ABE72C406829025CAF6B5A169AB28C740F5E8",
   "0x0600029B|E89F4078236DEF6A69003A7FD819A81E5180A5749E17D587EC43E20728F690C5",
   "0x060002DD|E97DF4BD6C2ADCB8231BED0C13D1CB02BC610A570454C8647C0374BEC3111237",
   "0x060002DF|BB925D193933BAEC0BC2BB39651F3E426CDB7D6C576F98C5234CB471A15AD1D1",
   "0x060002E7|055D3ECEDE165A4A6552E3AD73A512089AA5DE98AD6E6F2590200E950E9FDADC",
   "0x060002EF|D4855D65AE65CEF3C2123B9728410A7BEDF2861DFFBF50B8F2F8E9F84C3E7527",
   "0x060002F9|DE0832E8D445ED4573F06267357AAE292AE6F64789BC8993D6F160FDB78C8EE0",
   "0x06000333|3EB245D1BC23A7F2C182500E9302C09538EA2A6B1A5215E8E80E176240DA9734",
   "0x06000350|437BE05577F428C4EB3E4B5A8720DE071183ABCA9302610D551E35278DE87206",
   "0x06000352|D31C647A5707073490F23628F43626A9C7E87CBA8795FBC3BDB5C246C3C93931",
   "0x06000353|FA47C93AD59D4BDBDC8CB730E57D80F752CB7AF82E0C903011ECC20C45F49309",
   "0x06000354|7BFD6D765CDD9BE099A182A53A96418BE4D787E6957334EFD4B96E849E19D249",
   "0x0600035B|A844A6BF0328EB56A3C295ADF584719A91D04FF075D622794FC26815F11B8F2C",
   "0x0600039B|C9B8363720706DEF676F6A9598CB3917B833E7684F1ACA0395140430CD020353",
   "0x0600039C|0351ECB8B6B00BC8D7CEDD4C53885549EAACE24D88CB521FDA7586C638A8DAAA",
   "0x0600039F|E7859EC9477D83EFF9F29DB2ECBC5B9F24765B4CAD91D4BC394DA691DDED1256",
   "0x060003CF|A1B321E3D4FBBB2225B2F45265BF773AA859FB9240FE5D7E717ED873C846D104",
   "0x060003D0|FF34C54E18EC4E28223B880FB8BEB2258A41F9C7DE3BC6B95555C6D307ACD2FB",
   "0x060003D1|9632B2C005E143843969A1EE5FA32A45F2047CBA7DA411B6656AD2425AEBCA4B",
   "0x060003D2|1EBFB7F1BF429308B50DEDCD4BE88B263225E0DE90EA3E89686D154A78C08F24",
   "0x060003D3|D29C1FD24548E4D6EDA78E5141BF80F97EED0982C213CD67807A4CDC9C8C99D0",
   "0x060003D4|4E0B1D7FB3319BA2A8BEBFCCC43F232CA73735EE5E6692A70261881B65EA672F",
   "0x060003D7|A6F373C344A8F75C2745A668D39BE539B9793FFC3EE721D3F364961BEF38223F",
   "0x060003DA|CA0DB359384FA9A06A89DEB6BCA20F6334F1A2C0B40ACC95169F5E8E2EA865D5",
   "0x060003EC|2076316617E52F805C51085E53C375D6B4DD0C5903E974451BB48D99712DD664",
   "0x060003FC|EF54B6EDADC61DEA28F46ABA028979F8C33CA76C4096426908BE313D2EA87F9D",
   "0x060003FD|2160C7F483B843A496C0781EB7D5723EAEDCE8AF00015682D40A29AA34E79B10",
   "0x0600049E|FDDA79F9670A8FB85076D227CD0F7D89AAAB589D17A7BF6BDB759CD459E2A6AD",
   "0x0600055D|4BC0D0DD729B40D8BF017D9EA620EC61ADB4182DF89FF0AB6256D37B70D4394A",
   "0x0600055E|0687B3A12486EAFA356E6ECF8B9D1039DA7DC0DB91A417DBB7F32A682B6C6A50",
   "0x0600055F|B0C393DADF8368EB2CA38505B175DCC55BBEB0D7D217B4511E516303004A8480",
   "0x06000E3F|F294E00ABA304657F81B3159372F8FF07CAA1219729B5BDEDC3A74E499852BF9",
   "0x06000E42|F25985319A115390E9DE93D447831A97D513E682D4A1CFF24426B26E6A1BBC23",
   "0x06000E4A|AFCF8E9FDA50E147BA9614AA8307B2C39058A52EE776DAD2B432A82F527B0521",
   "0x06000E4B|7B693332348B9179409AEE584FB0EE1B53C34A7357AA26CCF77AF02030F4BEB5",
   "0x06000E4C|A0AACFE1366464769D9FD5C94857E6C03E5600495A4A3FD53A86EE4A790EEEBF",
   "0x06000E4D|106A95E1D72C906F1C9E8138F02D5A02D0895C11F6834B4584511D926BF1F302",
   "0x06000E4E|450EBD430851C3DA9FBEF8B92DE07DB39B495E89FF308C29CB8AD84A64A9A8D6",
   "0x06000E4F|ADB765E3291E3A12098E165F841ADF33C069A7447CC3026FF375CC92A008E622",
   "0x06000E50|8B5D9E2D0F217F516BB97348B129C85BDB13678E565E4A18887E193C3DEBDE5F",
   "0x06000E55|052159BA70A4CC826EE503CE50E14F938BE3A7CCC6711B538016940F402D889D",
   "0x06000E5E|F615AD448613D4218496BCFB101DCA7D920F519296FFD62588114A0F71DD4047",
   "0x06000EC7|2000864E905A0F303F9DBA633564BD036D9821030DB88F9FD449EAAD2B901692",
   "0x06000EEE|AE3FB01CD092FF868145B01AA6034190E3CBCD83EB23CB4156AC00A5AF0324A6",
   "0x06000F04|134A1C740B1BCC088434893FDAB518B5F50C0F25551E1891EB716BF5B1CE88A8",
   "0x06000F7D|B79AAED5A86CC515B063A6E482B23992E139E9858C96D8A5D4D3007231B86B14",
   "0x06001044|5112BD891CA4B741EA21BC60C1337071423BAAAF0EE001640124B4249B2213FE"};
 }
}
