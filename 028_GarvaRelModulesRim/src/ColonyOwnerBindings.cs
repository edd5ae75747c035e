/*
 * Captures reflected field values from the running game and the module that declares Pawn so they
 * can be rechecked later, and tests whether the game methods this module depends on still match
 * stored reference strings and stay unpatched. World and PawnGraph build Snapshot objects whose
 * Current method later reports whether any captured value has changed. RecruitToil matches a
 * chat-with-prisoner toil against the method and closure type resolved from fixed tokens. Contract
 * and Intact pick entries from the Bindings table by feature id; any exception makes them return
 * false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace GarvaRel.Modules.Rim
{
    /// <summary>
    /// Holds only static helpers. Snapshots keep their own state, so several can exist at once.
    /// </summary>
    public static class ColonyOwnerBindings
    {
        /// <summary>
        /// Covers instance and static members of every visibility, so private game fields and
        /// methods can be reached.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Walks from the given type up through its base types, looking at fields declared on each
        /// level, so private fields of a base class are found. Throws MissingFieldException rather
        /// than returning null when no level declares the name.
        /// </summary>
        public static FieldInfo Field(Type t, string name) { for (; t != null; t = t.BaseType) { var f = t.GetField(name, Any | BindingFlags.DeclaredOnly); if (f != null) return f; } throw new MissingFieldException(name); }
        /// <summary>
        /// A null object yields null, but a missing field still throws, so callers get a value or
        /// an exception and never a silent default.
        /// </summary>
        public static object Raw(object o, string name) { return o == null ? null : Field(o.GetType(), name).GetValue(o); }
        public static object Static(Type type, string name) { return Field(type, name).GetValue(null); }
        /// <summary>
        /// Records the static current-game field, the game's map list and index, each map in that
        /// list, and the chain from map to info to parent owner, plus the owner's def flag when the
        /// def is set. It throws if the game, map, info or owner is null, so a returned snapshot
        /// always covers the full chain.
        /// </summary>
        public static Snapshot World(Game game, Map map) { if (game == null || map == null) throw new InvalidOperationException("Welt fehlt."); Snapshot s = new Snapshot(); s.StaticField(typeof(Current), "gameInt"); s.Fields(game, "maps", "currentMapIndex"); s.List(Raw(game, "maps") as IList); s.Fields(map, "info", "wasSpawnedViaGravShipLanding"); var info = Raw(map, "info") ?? throw new InvalidOperationException("Karteninfo fehlt."); s.Fields(info, "parent"); var owner = Raw(info, "parent") ?? throw new InvalidOperationException("Kartenowner fehlt."); s.Fields(owner, "factionInt", "def"); var def = Raw(owner, "def"); if (def != null) s.Fields(def, "canBePlayerHome"); return s; }
        /// <summary>
        /// The pawn must not be null, because Fields calls GetType on its target. Sub-objects are
        /// captured only when present, so a pawn without guest or race data still gives a snapshot
        /// with fewer checks.
        /// </summary>
        public static Snapshot PawnGraph(Pawn pawn) { var s = new Snapshot(); s.Fields(pawn, "mapIndexOrState", "factionInt", "guest", "jobs", "def", "kindDef", "mutant", "health"); if (pawn.health != null) s.Fields(pawn.health, "pawn", "healthState"); if (pawn.guest != null) s.Fields(pawn.guest, "pawn", "hostFactionInt", "guestStatusInt"); if (pawn.def != null) { s.Fields(pawn.def, "race"); if (pawn.def.race != null) s.Fields(pawn.def.race, "intelligence"); } return s; }
        /// <summary>
        /// Resolved once at type load from a fixed metadata token in the module that declares Pawn.
        /// The cast gives null if the token names a constructor rather than a method.
        /// </summary>
        public static readonly MethodInfo RecruitAction = typeof(Pawn).Module.ResolveMethod(0x06007AF8) as MethodInfo;
        public static readonly MethodInfo RecruitDriver = typeof(Pawn).Module.ResolveMethod(0x06007A7B) as MethodInfo;
        /// <summary>
        /// The compiler-generated closure type that holds the callback's captured variables, read
        /// from the resolved method's declaring type.
        /// </summary>
        public static Type RecruitClosure => RecruitAction.DeclaringType;
        /// <summary>
        /// The initAction is read with ?. before the null checks, so a null toil gives false
        /// instead of throwing. The checks short-circuit left to right, so Raw reads the closure's
        /// toil and recruiteeInd fields only after its type is confirmed. Raw throws when a field
        /// is missing. The callback must be a single delegate, and object.Equals compares the boxed
        /// index against TargetIndex.A by value.
        /// </summary>
        public static bool RecruitToil(Pawn actor, Job job, JobDriver_ChatWithPrisoner driver, Toil toil, Pawn recipient) { Action cb = toil?.initAction; return actor != null && job != null && driver != null && toil != null && toil.actor == actor && driver.pawn == actor && driver.job == job && actor.jobs?.curDriver == driver && actor.jobs?.curJob == job && CraftWork.CurrentToil(driver) == toil && job.GetTarget(TargetIndex.A).Thing == recipient && cb != null && cb.GetInvocationList().Length == 1 && ItemMaintenance.SameDefinition(cb.Method, RecruitAction) && cb.Target?.GetType() == RecruitClosure && Raw(cb.Target, "toil") == toil && object.Equals(Raw(cb.Target, "recruiteeInd"), TargetIndex.A); }
        /// <summary>
        /// Each entry has three space-separated parts: a set of letters, a hex metadata token, and
        /// a reference string passed to DamageProtection.Match. An entry can serve several feature
        /// ids, because the letters are tested with Contains.
        /// </summary>
        static readonly string[] Bindings = { "R 06001CB9 6447C823195E6882C4B95B2597203E69BD997D27773E3042DC99D1266473EBB7", "R 06001CCC 053FA02A663A9784D801F10AAC27606B60FC44B423FE7E6C4A7E0C5699CB1177", "R 06001CD1 69A192644C907C942020615E5E5C2BE62AB095FF490DCE6B74DFB009FB9840B5", "R 0600A6D3 1467EE25CCB5E014979A2758B35A6D3B5C549D8E1531B62C44078B10615A3D99", "R 0600A6D5 97FFFCD75090F4DF12F9BAF167FC1E4D4BE457575E3847D8C871FE50E73BF45C", "R 0600A6D4 C44B8182239228E832C1BFFCA37FD0929175028E1003CB6B73008B0266A212EE", "R 0600A6D6 CB156676BE42631D00FF8F8DD7845B38C74EA84D2361E250D4D450236146EEE2", "R 06001CDE 454E3D7B212312C81D1D6DEDE1D958D9D85CE8C7CB2046867906D1D90AA23B05", "R 0600A6D7 E7581E7BCD84019C45473507DC5C85A19D017E346FE2BCB9A9172ACE07C4262F", "R 0600A6D9 B8FD7BED33C9D9A288277C4AC6C5C88C1589E9989E58890B6A6482CC1D290675", "R 0600A6DD EA3E9DB9E719ACB35A1502CE3EA87EC8E4F85C7AC9ED6990BA48ED131E767B6A", "R 0600A6ED B9A55917012279D96D9031EDB67231647C57BAD3873684832E041D7370364CF8", "R 0600C6C6 F413A15BD704A89F896DF761377E4DD5D648F1CD675F7503B67F352A48A4BCC2", "R 06006815 93035F4BC229B0F8EA33DE3736F2B37C986B9BBB809874A0BBC8794F99ACF135", "R 06011438 62B0B173D51CA0EA4319BFDE276C431B698DB383847D2579D9868DA95CD8074A", "R 06007AC5 A659B521A6136DB1F6A1F0CE63B0C6F21029330867ACFF016FDEBDC2F2B429B7", "R 06009DB3 BA984478274627872A5EE96E5B4E1BFFDDA9581FEFC0B9ADDB8128FD45DBA742", "R 06009D78 C3225C2D04E0BFAAB8D0B2A5BD69D8F7431A1250CCA8A41A50FC174CEC6A44D1", "R 06005423 83EF42EEDFE62CF24B6E825AE7D7B1D6A143C481856804AD28AA0EBF07C1FD7D", "R 06001CDC F4D82AF1BDCB6EE617E7D2E1F7624AC65F8ACA7AE9088BC52AFF690705AABDA6", "R 06001CE8 1BC17B4EF587CCFDC490F0CFB3C21FA543F804732FCC4241AFF0AE7E6F85FC5B", "R 0600CE2A A963C3FA1F5235B56EEA6BC88C0F16A8E6056070ECAA56C224905DCB115F54E3", "R 06002537 D023DAC93D24407F644AC6E880710D66ED5D9D9DBF3344DC07098275C21E6820", "R 0600A6DC 8F8142A61FFCF8423E7B0A971043815DD1B17B0EC90DE61525E41A795A49D483", "R 06009D71 266E571004144833A4EBE17B97AE800BFD69CACD4F42F9302D72E5FD37FAF025", "R 06001CD9 A58CFAF96B4DF60820BD798757BF82BD838C71F046724D9063B7080F0EEFED17", "R 06001CD2 C5DD1F1682D8AC0A1FC3ECEDF4BEB0C5A4D4E035F06A37869850FD6EF43F2A61", "R 06001117 C2AD944926012D77B8C910A8BB36366B87E9354EFCF03BF32A185558B72B28E9", "R 06000F25 13F9126A125E2D0B053C6D3B57200B5FDD6468B5BB6EFD35D527AD3F1F978319", "R 06003A42 B5EFDB56B68B98D920BF00F9C1C1BF19BCD60E8B69DFF8757D2696F1C50800D2", "PDR 0600542F A3EB5EC12DE62794584D6475BC97CB4568051E717F034B389E841F4A7E0658BD", "PDR 0600D34C B80D6F2E3076D63C610A906773388F9CD5F4D3656F3279E286FC77746A782F09", "R 0600A6CE F647ABAB52DB79CBD57E0B132600910BC7C48C9A9905B793669194B34DA7594E", "R 06000F23 88326D1DFE1BBF1105FCE0C2549D513B1CBB633E60F1368E711BDE5D4FD93FA5", "R 0600334F 548D118640216D1AAE0238EE90CE744B74D9C98A66B1B30F3C88C7EF3F9C7E9A", "R 06003056 79DCE48C7F4CE009AE3DCDEE3D3B46358647797384AB24F65A585903AD1583BC", "R 06003059 9A34DBF584FF89A444CF36C44E026F28A7907179EE39DDE0C43FFAEE20AB9EAB", "R 0600C9CC 73B8980DA3D46E97761C303ED94B7425C6BE99BC2D85EA00A78861A0D2CC4929", "R 06006914 260EB92C2BF798F03E82053014985FD7139FC606F1CBF72D19F59A6EED0638A9", "PDR 0600D25D 9CC5231F296F15AFC3CA2C98F5791828968E2B9F8BF28CD04FD3C784B20B290B", "PDR 060014B4 853FB585AD14E076146E121B585A3FD2B320D735C34A94983454C84AB6C28E4C", "PDR 060014AB 29843935013CE357633543A6FA778296D637CB7404D984DDEA25CDEC89E89EF8", "PDR 060015EB 94D349233A57E428BD02E1A21206A7ECD0CC65BFA66B5483BEBF853BDA491A04", "DR 06001CFE B7C5D2A9874A0196B3618472BA6B316CC5071505CE2CF2C945CD097B4FFB95BC", "DR 06001D00 663F82A8D04A17C01A302B3EB4962FDFB54F6B61FA67A3CCAE1E8B588D147832", "DR 06001D0B 1C715B4B0DC976C9C48C3E40DB59B5E05E99C08712ED37F28997FD9221DB3442", "DR 06001D1B 663F82A8D04A17C01A302B3EB4962FDFB54F6B61FA67A3CCAE1E8B588D147832", "R 0600302A F330666BB1C0300858B1390BAB0B6312FCC8D7754A49452DA018E63D4B72D967", "R 06003032 328C5B4716AD7838962715479CC2ED0D111C01ACF6763320E19121938B9D01BF", "R 06003033 7A9C33283C8AA5122CBBE3651ACB31E65F6D2665F24561749F089968B94855F0", "R 0600304A F91075D9BF036F9FF465B83BA1E08215DB242AAEA0814D3DF5B5B348C73A1873", "R 0600304B 6C7AF39BB4F72C98B269B63C8EA619F52C1471EFAE7F30A6B69EEA3F682E6B27", "R 0600304F 69601814B54D64889D7C79AC820BE702C4CA1D8B0391C39EA6EEF9AA3B8DC4E6", "R 06003054 2B31BDA29AFF4508BA39F339CFF937CDFF87E419613BCD244FB4A15D6C676C67", "R 06003055 F055798A99C1F6B6F0C35A878A267EFFED20DB46481E1E4136D8FE1798A86F2D", "R 0600305A 88F64F91537DBECC7ACBC03C1D27634B3B6BD9B4C9824CE7C9E5509EF93C53B5", "R 06003064 2C0A2033FFF35C6DA83496E6EDC92C506182E48DFF51D9231F16AFF9CD8DB385", "R 06003083 E802FC8761A00BBC816A067774F564CB798952AE897405B3A974050F2A4FC0B9", "PDR 0600393E DD54A4CD4F69CE2E2CEE7CA713DDE7115AF30F25D2438F99F2CAB5AAF1EDE4EA", "PDR 06003940 5792C53CCC97FDF743BAC6CE93FE4AC3B656C0A6208AAB32C3D042E5B8FE38EA", "PDR 06003945 E5CF36534DE5CB25731B8243D859E045F7E39538CAC13D1237695EE0725725DB", "PDR 0600394F 56FC111AE983F4E90EF2594C72FFC9B615D23D5F67B279ABEEC884DEF22D15D8", "P 06003AB2 066501E2A2C0A1F7132F06B41D74961950ACC870092B48EC6BD7C237FBF251ED", "PDR 06005409 00BAD7DF82861E6680CAE8EBE0896BF5B09CA113A6DC4F78A038896E4C389E2F", "PDR 0600540A 728FED1309BDB2649B95552945F71F59F25375621A6BD9BB54FFD3B973897ADC", "DR 06005412 C989BF5B98F5AA1A2C437380E888ADBD414D32ED4E4E32605E61643A6EF2D8BF", "R 06005DA9 0576329E061DB0590091FC98FDE1B26943C9367525CFB1ABD4BCC562BB0F779D", "R 06007A7B 56682F855544D03408E81A0DAF49EF5DE233093130EE64416A651E573D609B72", "R 06007AF8 6D4F583340A9B723E8419E146AA39502DA496FE7065555D94C6AA6BE5DE43FAA", "R 06009838 0C57D7EE1A00A352F51039FA8F762FC3576ECC2E5983A1031EFE58367270222C", "D 0600AC49 BF70F47D15EA36ABA545B7A21E71069EB9102C6970F734A124C6DD6CE7E4AB7B", "D 0600AC4C 1AB88AB628DA51826B44B406DFED62C8E68C915FC68E2EEA824C25D38D806179", "D 0600AC6B 4A17A006444A84FD167B939D0291EAEE02EC04E2EADADA4C073958F2102D53C1", "DR 0600ACEA 9E1F4E3BDE6DFDD760A03AB0105CC1F61FC125B03FD64A062112B95CBA1D40EF", "P 0600BA22 DC4F430A210641126FA09E107A9EA4EF2DEA654AE409EC0D3C25C37645E73166", "P 0600BAFC 4AF353013431C80C6EA51FB7FE400C813DDADD09BA4DCEE21A0229C6ED4B62EC", "P 0600BB1F C0DC14C04BA8F465DC2B4FEB85D55E3482AC283F28A711321D74E3030A98A6C3", "P 0600BB26 EC73F165E1C998BBA5D6D6044EA51A62EA32C683D1BF336E6F9E61BB7A16FF3C", "P 0600BB28 CCACA482665F7A7636585267252A5B2511D12713B1B4C50DCE2A69C1FFB1A499", "R 0600C9C1 7F3F960D6E59E71318B03CF25223F3CA69283B630E566DEE7912A2FD068E4831", "R 0600C9C3 8B2839942282FC6473B68EF7DD7709894F6675023D5F141E5CCA3217BBF99E29", "R 0600C9C6 E40D8857E90E40E1FD3CC926A9152D5F7336B9F1D41BE4A372B8B0F5B683AE37", "R 0600C9C7 FFBB4380837193A835A38B5C21541EEF0CCE436E239AB8CDEFE5D47EA3411941", "R 0600C9CF F7A22B31E5668CEB70FA09BC9B9BDBDF4DCF661B2520F7FB7676354A8DE0B058", "R 0600C9DA 3A95D40C6A635FE0718CC79D2D0CED08B715E615A16D75CE38071242BEDFE295", "PDR 0600D29A 6E39B2E109689C7F645D8C7E1F365F17271785D31A17215C8EEA3C27ECF6A4B2", "PDR 0600D2A5 EAA69174E5CAA346115D0BF2A83E708DAFC10812AA58276333CA242C041E1D71", "DR 06015C76 3A85702FAD6A9B72F2DA6AF86B9E9CD7AB35F19E513B7203793AE432FC08144D" };
        /// <summary>
        /// The sequence is lazy, so resolution errors surface only while it is enumerated. For
        /// example, id "power-net-budget" selects entries whose first part contains "P", so "PDR
        /// 0600542F" is included but "R 06001CB9" is not. An id other than the two named ones falls
        /// back to "R". Helper methods from this file and GrowthOwnerBindings are always yielded
        /// first. The recruit-specific extras follow only for "prisoner-recruit-resistance".
        /// </summary>
        public static IEnumerable<MethodBase> Dependencies(string id) { foreach (var d in typeof(Snapshot).GetMethods(Any | BindingFlags.DeclaredOnly)) yield return d; foreach (string f in new[] { "Raw", "Reader" }) yield return typeof(GrowthOwnerBindings).GetMethod(f, Any); yield return typeof(GrowthOwnerBindings.Capture).GetMethod("SameValue", Any); foreach (string b in Bindings) if (b.Split(' ')[0].Contains(id == "power-net-budget" ? "P" : id == "random-disease-suppress" ? "D" : "R")) yield return typeof(Pawn).Module.ResolveMethod(Convert.ToInt32(b.Split(' ')[1], 16)); if (id == "prisoner-recruit-resistance") yield return typeof(CraftWork).GetMethod("CurrentToil"); if (id == "prisoner-recruit-resistance") foreach (string m in new[] { "RecruitDefinition", "RecruitMode", "RecruitJobDefinition" }) yield return typeof(Plugin).GetMethod(m, Any); if (id == "prisoner-recruit-resistance") foreach (var m in ClosedRecruit()) yield return m; }
        /// <summary>
        /// Each method is picked by its exact parameter types to select one overload. Contract
        /// pairs the results with its reference strings by position, so the order must stay fixed.
        /// </summary>
        static MethodInfo[] ClosedRecruit() { return new[] { typeof(DefMap<RecordDef, float>).GetMethod("get_Item", Any, null, new[] { typeof(RecordDef) }, null), typeof(Mathf).GetMethod("RoundToInt", Any, null, new[] { typeof(float) }, null), typeof(Mathf).GetMethod("Max", Any, null, new[] { typeof(int), typeof(int) }, null) }; }
        /// <summary>
        /// Resolves every selected token and requires each resolved method to pass Match against
        /// its third part. For the recruit id, the three ClosedRecruit methods must also match
        /// their inline strings, paired by index. A bad token, a failing resolve or any exception
        /// from Match is caught and gives false.
        /// </summary>
        public static bool Contract(string id) { try { return Bindings.Where(b => b.Split(' ')[0].Contains(id == "power-net-budget" ? "P" : id == "random-disease-suppress" ? "D" : "R")).All(b => DamageProtection.Match(typeof(Pawn).Module.ResolveMethod(Convert.ToInt32(b.Split(' ')[1], 16)), b.Split(' ')[2])) && (id != "prisoner-recruit-resistance" || ClosedRecruit().Select((m, i) => DamageProtection.Match(m, new[] { "60D30EDA5E92485F063B3BC03C1271206FF2B70908F3670591006A45D880E29A", "A1F0DDD48D1DF3C1B4A3CDAA676A43F9A35443B3E75E6AE0946A99464F225B95", "6ED9D654191154F08EE8925D588687644B1D298D0F5CD81056C86D8EC192F1CD" }[i])).All(x => x)); } catch { return false; } }
        /// <summary>
        /// Every dependency must pass ItemMaintenance.Unpatched. An exception while enumerating or
        /// checking gives false.
        /// </summary>
        public static bool Intact(string id) { try { return Dependencies(id).All(ItemMaintenance.Unpatched); } catch { return false; } }
        /// <summary>
        /// Each capture stores a closure holding the FieldInfo, the target and the value seen at
        /// capture time. Current reruns all closures, and an empty snapshot counts as current. List
        /// copies the elements, so adding, removing or reordering maps makes the check fail, for
        /// example a count change from 2 to 3. Same compares LocalTargetInfo by thing reference and
        /// cell x, y and z, and passes everything else to Capture.SameValue. Add stores the other
        /// snapshot's bound Current method, so checks added to that snapshot later are also
        /// included.
        /// </summary>
        public sealed class Snapshot { readonly List<Func<bool>> checks = new List<Func<bool>>(); public void Fields(object target, params string[] fields) { foreach (string name in fields) { var f = ColonyOwnerBindings.Field(target.GetType(), name); object value = f.GetValue(target); checks.Add(() => Same(f.GetValue(target), value)); } } public void StaticField(Type type, string name) { var f = ColonyOwnerBindings.Field(type, name); object value = f.GetValue(null); checks.Add(() => Same(f.GetValue(null), value)); } public void List(IList list) { if (list == null) throw new InvalidOperationException("Ownerliste fehlt."); object[] values = list.Cast<object>().ToArray(); checks.Add(() => list.Count == values.Length && values.Where((v, i) => !Same(list[i], v)).Count() == 0); } static bool Same(object a, object b) { if (a is LocalTargetInfo && b is LocalTargetInfo) { var ca = (IntVec3)GrowthOwnerBindings.Raw(a, "cellInt"); var cb = (IntVec3)GrowthOwnerBindings.Raw(b, "cellInt"); return GrowthOwnerBindings.Raw(a, "thingInt") == GrowthOwnerBindings.Raw(b, "thingInt") && ca.x == cb.x && ca.y == cb.y && ca.z == cb.z; } return GrowthOwnerBindings.Capture.SameValue(a, b); } public bool Current() { return checks.All(c => c()); } public void Add(Snapshot other) { checks.Add(other.Current); } }
    }
}
