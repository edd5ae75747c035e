/*
 * Checks at startup that the running process and its managed assemblies match fixed SHA-256
 * hashes. It then resolves a fixed set of game methods by metadata token, verifying each IL body
 * hash, so Harmony patches are applied only to methods whose code is known. Seal snapshots every
 * patch this plugin owns. Intact later compares the live Harmony state against that snapshot and
 * reports the first difference as a bounded text in Mismatch. Verify must run before Method or
 * Patch, Seal after all own patches are applied, and Intact after that. Listeners applies the same
 * bound-method table to delegate subscribers.
 */
using System;
using System.Collections;
using UnityEngine;
using Game.Services;
using Game.Settings;

namespace Lanrenix.Universim {
  internal static class NativeContract {
    internal static readonly System.Reflection.Assembly Game = typeof(GameInfo).Assembly;
    /// <summary>
    /// Becomes true only as the last step of Verify, so any failed check leaves it false and Intact
    /// rejects with kind "unverified".
    /// </summary>
    internal static bool Verified;
    /// <summary>
    /// Reset to empty at the start of every Intact call and filled by Reject or copied from the
    /// loader check when Intact returns false.
    /// </summary>
    internal static string Mismatch = "";
    internal static string Failure = "Waiting for native menu initialization.";
    /// <summary>
    /// Filled only by Bind; keys are the tokens parsed from NativeHashes.Rows, so Method throws
    /// KeyNotFoundException for any token not listed there.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<int, System.Reflection.MethodBase>
      Methods = new System.Collections.Generic.Dictionary<int, System.Reflection.MethodBase>();
    /// <summary>
    /// Snapshot taken by Seal; Intact treats every entry as a patch that must still exist
    /// unchanged.
    /// </summary>
    private static readonly System.Collections.Generic.List<SealItem> seal = new System.Collections.Generic.List<SealItem>();
    private sealed class SealItem {
      internal System.Reflection.MethodBase Target, Method;
      /// <summary>
      /// Kind is the group number produced by Patches: 0 prefix, 1 postfix, 2 transpiler, 3
      /// finalizer, 4 IL manipulator.
      /// </summary>
      internal int Kind, Index, Priority;
      internal string Owner;
      internal string[] Before, After;
      /// <summary>
      /// Matches only when target, group, callback, index, owner, priority and both ordering arrays
      /// all agree, so a changed priority or before/after list counts as a different patch.
      /// </summary>
      internal bool Same(System.Reflection.MethodBase target, HarmonyLib.Patch p, int kind) {
        return Target == target && Kind == kind && Method == (System.Reflection.MethodBase)p.PatchMethod &&
          Index == p.index && Owner == p.owner && Priority == p.priority &&
          System.Linq.Enumerable.SequenceEqual(Before, p.before) && System.Linq.Enumerable.SequenceEqual(After, p.after);
      }
    }
    /// <summary>
    /// Harmony owner id that Seal uses to pick out this plugin's own patches.
    /// </summary>
    internal const string PatchId = "lanrenix.universim.singleplayer";
    /// <summary>
    /// Produces 64 uppercase hex digits with the dashes removed, for example "AB-01" becomes
    /// "AB01"; table values are compared with ordinal string equality, so they must be uppercase
    /// too.
    /// </summary>
    internal static string Hash(byte[] bytes) {
      using (var sha = System.Security.Cryptography.SHA256.Create())
        return System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }
    /// <summary>
    /// GetFullPath normalizes relative parts and ".." segments before an ordinal case-insensitive
    /// comparison, so differently written paths to one file compare equal.
    /// </summary>
    internal static bool SamePath(string a, string b) {
      return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b),
        System.StringComparison.OrdinalIgnoreCase);
    }
    internal static System.Reflection.MethodBase Method(int token) { return Methods[token]; }
    /// <summary>
    /// Clearing first lets Bind run again without Dictionary.Add throwing on keys left from an
    /// earlier call.
    /// </summary>
    internal static void Bind() {
      Methods.Clear();
      foreach (string row in NativeHashes.Rows) {
        var parts = row.Split('|');
        // The token column is hex, so "06002074" parses to 0x06002074, a method-table token in the
        // game's manifest module.
        int token = Convert.ToInt32(parts[0], 16);
        var method = Game.ManifestModule.ResolveMethod(token);
        // A method without a body, or whose IL hash differs, aborts Bind with an exception and
        // leaves Methods holding only the rows processed before it.
        if (method.GetMethodBody() == null || Hash(method.GetMethodBody().GetILAsByteArray()) != parts[1])
          throw new InvalidOperationException("Native IL changed: " + parts[0]);
        Methods.Add(token, method);
      }
    }
    /// <summary>
    /// Checks run from cheapest identity to deepest: pointer size 8 (x64), CLR major version 4,
    /// executable name and hash, assembly locations, dependency file hashes, then method IL via
    /// Bind. Verified is set last, so any throw leaves it false.
    /// </summary>
    internal static void Verify() {
      var main = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
      if (IntPtr.Size != 8 || typeof(object).Assembly.GetName().Version.Major != 4 ||
          !string.Equals(System.IO.Path.GetFileName(main), "The Universim.exe",
            System.StringComparison.OrdinalIgnoreCase) ||
          Hash(System.IO.File.ReadAllBytes(main)) != "356C9AA6DD2A36CB944C5389DD1F388B6A943349D1E1C81EBA16FAFE06BDEF30")
        throw new InvalidOperationException("Unsupported Universim x64/CLR4 process.");
      // Every later file and location check is resolved against this folder, which is derived from
      // the executable's own directory.
      string managed = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(main),
        "The Universim_Data", "Managed");
      // Confirms that the assembly actually loaded is the file hashed below, so the tokens
      // resolved in Bind belong to verified bytes.
      if (!SamePath(Game.Location, System.IO.Path.Combine(managed, "Assembly-CSharp.dll")))
        throw new InvalidOperationException("Game assembly root changed.");
      foreach (string row in NativeHashes.Files) {
        var parts = row.Split('|');
        // ReadAllBytes throws if a listed file is missing, which also stops verification.
        if (Hash(System.IO.File.ReadAllBytes(System.IO.Path.Combine(managed, parts[0]))) != parts[1])
          throw new InvalidOperationException("Native dependency changed: " + parts[0]);
      }
      var jsonAssembly = typeof(Newtonsoft.Json.JsonConvert).Assembly;
      if (jsonAssembly.GetName().Version != new Version(12, 0, 0, 0) ||
          BitConverter.ToString(jsonAssembly.GetName().GetPublicKeyToken()).Replace("-", "").ToLowerInvariant()
            != "30ad4fe6b2a6aeed" ||
          !SamePath(jsonAssembly.Location, System.IO.Path.Combine(managed, "Newtonsoft.Json.dll")))
        throw new InvalidOperationException("Actual JSON12 binding changed.");
      if (!SamePath(typeof(UnityEngine.Time).Assembly.Location,
        System.IO.Path.Combine(managed, "UnityEngine.CoreModule.dll")))
        throw new InvalidOperationException("Actual Unity core binding changed.");
      // Bind runs only after the file hashes pass, so token resolution happens against a game
      // assembly whose bytes are already known.
      Bind();
      OfficialLoaderPatches.BindOnce(System.IO.Path.GetDirectoryName(main));
      Verified = true;
    }
    /// <summary>
    /// Each callback is named by method name on owner; a null name leaves that Harmony slot null,
    /// so that kind of patch is not applied. Method(token) throws unless Verify has already bound
    /// the token.
    /// </summary>
    internal static void Patch(HarmonyLib.Harmony h, int token, Type owner,
        string prefix = null, string postfix = null, string transpiler = null, string finalizer = null) {
      h.Patch(Method(token), prefix == null ? null : new HarmonyLib.HarmonyMethod(owner, prefix),
        postfix == null ? null : new HarmonyLib.HarmonyMethod(owner, postfix),
        transpiler == null ? null : new HarmonyLib.HarmonyMethod(owner, transpiler),
        finalizer == null ? null : new HarmonyLib.HarmonyMethod(owner, finalizer));
    }
    /// <summary>
    /// Yields nothing for a method that has no patch info. The group number rises after every
    /// group, empty or not, so numbering stays stable across calls.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Tuple<HarmonyLib.Patch, int>> Patches(
        System.Reflection.MethodBase method) {
      var info = HarmonyLib.Harmony.GetPatchInfo(method);
      if (info == null) yield break;
      int kind = 0;
      foreach (var group in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers, info.ILManipulators }) {
        foreach (var patch in group)
          yield return System.Tuple.Create(patch, kind);
        kind++;
      }
    }
    /// <summary>
    /// Must run after all own patches are applied; a patch added later is absent from the snapshot
    /// and Intact reports it as unexpected unless the loader allows it.
    /// </summary>
    internal static void Seal() {
      seal.Clear();
      foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
        foreach (var tagged in Patches(method)) {
          var p = tagged.Item1;
          // Requires both this plugin's owner id and a callback from this assembly, so another
          // assembly's patch that reuses the id is not sealed.
          if (p.owner != PatchId || p.PatchMethod.Module.Assembly != typeof(Plugin).Assembly) continue;
          // The ordering arrays are cloned so the snapshot holds its own array instances for the
          // later comparison.
          seal.Add(new SealItem { Target = method, Method = p.PatchMethod, Owner = p.owner,
            Kind = tagged.Item2, Index = p.index, Priority = p.priority,
            Before = (string[])p.before.Clone(), After = (string[])p.after.Clone() });
        }
    }
    /// <summary>
    /// Returns at the first failure in this order: not verified, loader patches changed, own patch
    /// missing or altered, foreign patch present.
    /// </summary>
    internal static bool Intact() {
      Mismatch = "";
      if (!Verified) return Reject("unverified", null, -1, "", -1, 0, null);
      if (!OfficialLoaderPatches.Intact()) {
        Mismatch = Bounded(OfficialLoaderPatches.Mismatch);
        return false;
      }
      // Each sealed patch must still be on its target with identical attributes; a removed or
      // re-prioritized own patch is reported as "missing-own".
      foreach (var expected in seal)
        if (!System.Linq.Enumerable.Any(Patches(expected.Target),
              p => expected.Same(expected.Target, p.Item1, p.Item2)))
          return Reject("missing-own", expected.Target, expected.Kind, expected.Owner, expected.Index,
            expected.Priority, expected.Method);
      // Patches on methods from any other assembly are skipped by the filter below.
      foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods()) {
        var assembly = method.Module.Assembly;
        string name = assembly.GetName().Name;
        // Only methods of the game, this plugin and the core/json frameworks are checked.
        if (!(assembly == Game || assembly == typeof(Plugin).Assembly ||
            name.StartsWith("UnityEngine", System.StringComparison.Ordinal) ||
            name == "mscorlib" || name == "System" || name == "System.Core" || name == "Newtonsoft.Json")) continue;
        foreach (var tagged in Patches(method)) {
          var p = tagged.Item1;
          // A match requires the same target as well, so an own callback moved onto another method
          // still counts as unexpected.
          bool same = System.Linq.Enumerable.Any(seal, s => s.Same(method, p, tagged.Item2));
          if (same || OfficialLoaderPatches.Allowed(method, tagged)) continue;
          return Reject("unexpected", method, tagged.Item2, p.owner, p.index, p.priority, p.PatchMethod);
        }
      }
      return true;
    }
    /// <summary>
    /// Caps text at 192 characters; a 300-character name keeps its first 192, and null becomes
    /// "&lt;null&gt;".
    /// </summary>
    private static string Bounded(string value) { return value == null ? "<null>" : (value.Length <= 192 ? value : value.Substring(0, 192)); }
    /// <summary>
    /// Reading reflection metadata can throw, so any exception is reported by its type name rather
    /// than escaping from Intact.
    /// </summary>
    private static string Describe(System.Reflection.MethodBase method) {
      if (method == null) return "<none>";
      try {
        return Bounded(method.DeclaringType == null ? "<global>" : method.DeclaringType.FullName) + "::" +
          Bounded(method.ToString()) + " [assembly=" + Bounded(method.Module.Assembly.FullName) + ";mvid=" +
          method.Module.ModuleVersionId + ";token=0x" + method.MetadataToken.ToString("X8") + "]";
      } catch (Exception ex) { return "<metadata-unavailable:" + ex.GetType().Name + ">"; }
    }
    private static bool Reject(string kind, System.Reflection.MethodBase target, int group,
        string owner, int index, int priority, System.Reflection.MethodBase callback) {
      Mismatch = "kind=" + kind + ";group=" + group + ";owner=" + Bounded(owner) + ";index=" + index +
        ";priority=" + priority + ";target=" + Describe(target) + ";patch=" + Describe(callback);
      return false;
    }
    /// <summary>
    /// A null delegate has no subscribers and passes. Otherwise every handler must be a game method
    /// with a body that is bound in Methods and is not token 0x06006E64, even though that token is
    /// in Rows.
    /// </summary>
    internal static bool Listeners(Delegate value) {
      if (value == null) return true;
      foreach (var handler in value.GetInvocationList()) {
        if (handler.Method.Module.Assembly != Game || handler.Method.GetMethodBody() == null ||
            !Methods.ContainsKey(handler.Method.MetadataToken) || handler.Method.MetadataToken == 0x06006E64)
          return false;
        // Static handlers have a null Target and skip this check; instance handlers must sit on an
        // object whose type comes from the game assembly.
        if (handler.Target != null && handler.Target.GetType().Assembly != Game) return false;
      }
      return true;
    }
  }
  /// <summary>
  /// Data tables in "key|SHA-256" form: Rows pairs method tokens with IL hashes for Bind, and Files
  /// pairs Managed-folder file names with file hashes for Verify.
  /// </summary>
  internal static class NativeHashes {
    internal static readonly string[] Rows = new[] {
      "06002074|9C0357A1915BE7AF6770F5197ED57EABB4358F00412D1B5437BC714EE8FA0B70",
      "06001787|9F25CFBB860F150BE91AADD5038058615F6C49B248287DBCD99B814A762CCA0F",
      "0600178C|7B3928BEDA18322E6B57071D41B820752F4EC95A183C935F3E2E3E921438F03A",
      "0600178D|FF601577F7EF20AEA6336C6EDF65958A694FEB773D5F8E701EDA280F798D26ED",
      "06001765|7A84FD95AD52D3D05F42D0C80C15FF7F1ADE3F742EFD472484F997601539D4FC",
      "06004191|C8B4B28D3C736F7995E86C642D2B090931A748F428A0B30F77693BF87689B52C",
      "06004194|93B3B0C11B7D6C6157E7EFE22247EC02DA1E9505EA1826FECE9EC206015FFDF8",
      "06004E07|0665807081527B6D58CBF76FADA312A07D8D6119169EFEB5A699ECB3A0F94D00",
      "060049F8|9B6079AEA2C04B4D7707D306C07B88ADEC75E02A3199AACF9F5AE31F49509562",
      "060049F9|3265C68BE86C3FEE5D6914BC6A1845C6E2EAD65272A6AB4F74BAC0C18C8C1222",
      "060049FA|B2BFCA1F069B00B5B82D57BFEEBB541A0C1C4A188998AF6008B6B09F101F8A3A",
      "0600496A|27FEC8BCE969E8479FBB69BFD8AE7EED8D8205FA395C1C9B67BF5605EC1F06E9",
      "0600496B|FCFA88003A7790941D3C9085B1AD0F78493CFACCC719234B0114248F9D99DB0F",
      "0600499E|7FC943DC444C8D5F1B35435D5503E66D716F170111F60E9535910C29C01C2D17",
      "060049C4|AC707CEC0CF1E57005A6A8712D673C4F2CBDF4DE5F40E2CF8DFA1C818E840E83",
      "060049D4|EC46EDD3A26BE993CEE84E8C5A7D8D5517A277F04A2EA99A2D47F163B0703A6E",
      "0600402A|1AB3BF93243E4655F1ABA5C5910997EA57034489A2873EACC977B014742EB92F",
      "06004193|F1BFB4B8161BD5B2BFA6CCFC5382DBDF02080E62BD7F33980DF797463FEFB149",
      "06004339|6CA3B34D0344FD7FA72D448A3F24FAEF6536356A7BA6DB80202551E2E703EB69",
      "06004336|B96240A42C821EDA41309AFC137C08BC6A6401E0DB864C0F8E442593AABD8335",
      "0600178A|4715CECA5ECDB3A039D6EBC88D9C8DA83F55BF878DCF9DC62DBB9A6CC87AE54B",
      "0600179E|642999DDBF9F43B1996CD09F70AE7A50E5052D597F6902DD7A91025AFC3F160C",
      "0600178E|45248983E7516C323C1B889C1C639A77CB6F2DAEAD9875ECCC0B3DD8E46C452D",
      "06004167|AF4E68FE24FE90DBF46F4B30EEBFDC30E977F04E4BE4BEFE08BC069DFE8A224A",
      "06003DCB|A1DC4701B732D261B93F8FD006F9B49BCC1C28DC3CB29EC438B0276EA4C8F4FA",
      "06003DCC|D3AECA47D9A4879FCEC73E7F81961CE2837AC95047EBC147EEC72FB41B6B9D1D",
      "060049F4|5B23A3CF67F8CA678DA1603FBB358C96AE79358C5D7F7FD11E5EBCEF4451AAB6",
      "060047E0|7FE0818FC2B8665577E40F89A52AB59708B31369922B6B5D6DAA6CF7B64B1567",
      "060047E1|B047A59603A803D8E796EE62EFD0E88DE7DDC343B9070200996E418DE0C8B691",
      "06000DE2|CE7E80B4A7AABF5895B90B73F6CBA2365C3958A5AFE7CDF8C78FA9006939E483",
      "06004003|8D8E75BCDD2CDAA1322495558CBAD7DB9BAE6A6442C4972752B325E9F0BFD006",
      "0600203E|D3AA8FAA34C1FC168A94B1948099E4C98A534D06C6B1A8284BA54A92C08AA003",
      "0600203F|85E306292BA452D03698265C372AB45552D60410006E58D58155528635E00F92",
      "060047E3|4061B96A7D299FFD7DB6364C9BE12DD5F7F88C7168B78C8E55BD034FCD7C9B75",
      "06000DD9|9265AE9F870C99BF88A6EF281C4F3452D0B3325FA8626D2E992414CC53C107BB",
      "060014C9|24AA2AE5D3B870B7F96ADC407493C6A9A752E80613CE85AC1B7F783599923C36",
      "060014B5|E3B333E4B39D78DB95B76F84D860D4517BB3B7661483B953669EC29F643005B0",
      "0600126F|FC53B0D30D17C5B33F8E27894C469BE1A56CCC3D318251CEA5B74931EC0B643D",
      "060012D4|9FC29879460D4BCE3033315533A2F963BCF74374E50B587EEE265CFE261E818D",
      "06003326|20CBB974C4690DF2634E9854F5530A8DB1BFD50B229A58294F5A6229498B665F",
      "0600332B|5CDADA618272BBC73A48DBE4B0CE86DEE2C453A8C1D851BE772DE9354FF58512",
      "060012EC|E7A0EFEDEC38ED8E93D6494AF3FADD77B4E1E73634EC0607DE0DB30863C32F57",
      "060076E5|1CE1535619EE01F1CC7C22C13F15B1E6161707C759747DB59F78A9D0FDF2833A",
      "06007B93|470C49504ED52CF8D1F0548A342675E0C334D02EE2F4B386F68D4D30D2824D06",
      "06007B99|31AAE89BE345E1ADBF1B83373CA7AE0D8011113AE79CBED9283526833F2B472E",
      "060012D5|510F9F0A85DED2EF2DB7667E2ADB853A64A0719B00512C5479DDC5A842CCD953",
      "06001274|E3F0A67151C6C7229CE9854E9BA41377943EF81EE9A266DEC2DE4DDA832D3E0E",
      "0600125B|E572707655005F0FC2F35ADD2EC44FD2203C2DAA8864754228D3D0B5719CAD91",
      "0600332D|80D379FE4AF8CFCC728490DB0D80957AB4F9F9253089F2A239E826370943A141",
      "06007B9F|9154D5DD6098B11D54DD1DA4061683405D32D275A6D5507C2072EF291DB00268",
      "06001255|75B7C77CC2921D0E5BAED4DC6FBA987DAD02400BE0E41102F160DF170C1C6515",
      "06006274|80E52527F41D0ED0BD564D5B1DEBA5785021342C72B1D3E145DE2C0A15DB8490",
      "060014B7|46C113C4C58478C347DE55F8D9800132D880B9FD25F9E755DAAA0CBBE6458B8A",
      "06001254|7061EC75C868672B90F2EB1B747F979F5F82FCD87E367E73E2B1AE034469A893",
      "0600136D|64DAB429189F9D6AE3B84A4214A2382FB58CA4989CF8577022E4205AC5FF295C",
      "06001F6F|ACD9F5F8C07B1CB5A30BC3F3A3BC745D341A22ED2766123435C306822B5B0299",
      "06001F71|231CBD5221BFBDA950FBC26CDD3B29BC0A29F959D1E038F5F4D3CFBFE7D7C539",
      "06001F73|CD6864AD41CB3A6A038825818FD7DB565FB12F2D00D57E39E31F29F132C1A722",
      "06001370|A9FCE98D5F076945D1F50A631826BDA70DACCDB0B8E4C2E0341E1998866FD10B",
      "06004A54|667D74047B9B36387D298521B4CA0800E3379768F498DD2CB687A7A1FD36E286",
      "0600379E|7660D48B5658EAEC8351797AFE9046A4147C66EFEF99F0F9BEE759FA26B5F05E",
      "06006E3B|0DAB7E7A67CB734D14BC1285FF1DDC0FB9E88183B7CCF048132E1C27B5C28B1F",
      "06006E3C|A333A7EE9ED9B00F8002C3789B1C46147C475AE6F52F4B47E97FCA85C732CC2B",
      "06006E43|052040C663F6E7114F3CC4C92361A00C41115A14679087F9E384F078826C22AD",
      "06006E3D|885952BF12A75EACEABA30C2723BF402B7893CA9916C3D6A0FDE3941BFB2C141",
      "06006E64|18642E1D7BDD148DDBF6C06867F0661471A3D65DCFCB30036925003D25A96064",
      "060037B9|7FC77DC8E68D16D1AC37DC65136E8689E50B59EACA7D85F0E74A063FE5C07D9B",
      "06003825|0936BF6E83706F8809E4DE3E63D6D99336A8470F0908B6820D44E49712C042F5",
      "06004047|FC28E52F0E9F339A226B9F1982C85F0B98FF5403B3C535DD101C2446B704F7DD",
      "06004166|3F6B255D2B410EB4ABD594B576C333FDB689375779493B437CC97C042F5A124D",
      "06004192|713F145B6AF511B2C6A011073A84EEFD75A001AB1CE0A2EDB80FD7D54BEE2F6F",
      "06006E41|AE9D91F07054314B504D6D4AF02D0429EE46574DA831C260E415BCD42BCE9AB8",
      "06006E44|3C8DEA75D1DBF987AA2C54841EB4A7911829BAE147E51D55C0D85D5242044E30",
      "0600610A|0D8BBABE7BF43FF519DF7CDFB04999E3F209717E61D3BEB98B605A5409741CA2",
      "0600610B|628164CE682F26225FD993013FC1DA47B20342E8BBAC7DDA4326EBC80ECE870B",
      "06001270|4230C9706FD3A0E75C62E6ABA756C9CACE3A06E502C10EF2CA3B77B0E03F0018",
      "06001271|25332A1A4EAB1EEA56A56AA01B683A31963836CB502F039C62456C131099A238",
      "06001272|FDDB0F254C5AFFD891886350C2BA11030A5BCDEBC7293F2D9F7724AAA2A59131",
      "06001273|6ED7401668CC9111D882B2D817C48F03B6772E3DD8384337EB2807E3AA487E8A",
      "060076DB|A464B5D0B9FB4B41D68AE037A324B94D446F4A290FDDC9149A0F8DDD68BE4E77",
      "06004A57|69246BCCB921373B595E198B4148CD893BA0AECF4943BF30BF1529B113E78AED",
      "060012C4|84A0936FF1FBA6D2811D094757231685673447AED2170738872305076026A316",
      "06003323|21184D7C5CCC5F26C5037E7D07FA5041617FB6A73D22C4F1C271AE6F4CDCD651",
      "06003324|A76C375331919604D747C8CE8CFE44995912F18B771821669530E38A6E0468D6",
      "06003327|1099A07B2783B10850AD4AF69DF3C8F346A6888C463D3F17B4EEB81A8BD0B0C2",
      "06003328|136B67FB49D66FA9B484F01DCF5667441297E3D4199DC5D48C802645A1049014",
      "060012ED|59BCC4D3881503DFA62E922EE0A44211D054530D4ABCC604EEA026FC45104B08",
      "060012FF|F53A4A25B740389DF4F66BC825F67A4B05C9F51DB9027526BB90C08D10DA1E02",
      "06003325|A846EC1239D52298F8BB27CE8DB19C7448C31B3EE378B4FDBD21DF1DD1466BEB",
      "0600278B|7503A5C9014FAAFC5BF656584684FF7FF1A0233012DFE74C2C50AABDE7944D97",
      "06002963|8461B7CE20E87280C88738C416B5941A2C7199AE63A471050DBE99A26B4B5C86",
      "060012B0|9D5639DEC7C52CB0AFDA444C4BCFD4D57D441E32B89CD91549F6BA83B0D64230",
      "060012B1|88485F4D1F7336216BD8083CA1BD99E066C12E87B090C2557DA36BAD48E5136C",
      "060012D6|CFADA22FA5414639164787E3BC1CDB204AEFD71299616272810A7CC31C0CFFBA",
      "060060FE|DFE62BCDAEF9F606C10DB9F4B48DBDE15A03852C7816A4A8D650D55FEC9F301E",
      "06000E40|06118D2AC310423EC0545A805B6F4BD63801BE37D7AD1DC2448FD719C3C60680",
      "06001758|D01884F10879370F7C59BDD57937E43D2091A2EB0FB2E5C2C141B955280F1D73",
      "0600332E|3D4489893F62AA58424B5312BC18F22A1DDF40F75C4F5CACBD9B74A2D150E9D7",
      "060049EA|6FE67F510DED6FDCE095CCDC9520D9C4AAD7A66A3B117F367F622D913682528F",
      "060049EB|37148775D785C9E85E821BE7F55A39547016691C5F879D3B4A47125A8696064C",
      "060023C5|EE7665E2D0BCB4F72D4C30E9A56E45F51992F4C69ED22E50B9F3D9896EE3A1EA",
      "060023C7|5C060BFAC4B1E50907E594A90D3D4FBF4BDCD5ECBC129C95B5A65FA7AD289A76",
      "060023F7|A18A40F2FB36A0990BB9967343A9248AAC7D5E7DB80A8A5DED89F8D9C3B07C87",
      "06002402|C1D29FC6FE545B5EB55AD84885C3231E9577ECE7C36B10D7F8C27F0FFFDF09FE",
      "0600240C|0F3F715F87A5314B71D4B6F1EB03E6C6DD54FA521D992761C70243E81E9342C7",
      "060023ED|27A927253428B6B95B5F6DCE1D27D049FA94233A26CC20C6DDDA8852FE12B1A8",
      "06002405|2E0B53D82AB6B07EC966A11A9A447B51831D4190AF96335477355464559035C4",
      "0600284D|ABFC2CD88205CDAA47CCA0124ACAB72A909C82A66137F14B758EB3D95E6D7F0D",
      "06001191|4C6CB4D89BF0108992E4BC300D97D2C61C4A96FB15C33816DC569F7C55E69BD3",
      "0600294D|0BDD9453BAC27D6EE74729330D7DFC31C38BA92A33194F21E2CAFEF2471E2606",
      "06001297|C17BB1E3836E59BF33AED315A36CE8F3B24280B873AC3BB1C611607FE3E9FCB7",
      "06006182|B9AC07FA8FF07E146C9753D6B9A40BC332E515E0187FCFA0649FB11FE2D79DDB"
    };
    internal static readonly string[] Files = new[] {
      "Assembly-CSharp.dll|728086B958C80BA70BCAF47DEA616FC82A5EBE6E7519AAD9CDA10CF6ACDDF452",
      "UnityEngine.CoreModule.dll|772B64EF74ABB26A97F34973780011B9C632908C2EA8EFA977556D3F53F45D27",
      "Newtonsoft.Json.dll|759ACCAA5FB7BDDB54A2CEAB92A3D8AB50750333EC73B62605AEA6165D1CA6DD",
      "mscorlib.dll|6B226D4B6BC520438F81A45CB478B0D13D2187ED679936BF9A2B82978198511C",
      "System.dll|0CBAA8D813E2652700BB7803744EA9C4EAF66070B6428FA2624C1E4EF2B2010F",
      "System.Core.dll|D982F54622EDC2ED4637FE547B70907F589A2AE4DE4B6D604C54EE35F97DCA03"
    };
    /// <summary>
    /// Each token listed here also appears in Rows, so Bind resolves it and verifies its IL hash.
    /// </summary>
    internal static readonly int[] TwitchRetires = new[] { 0x060023C5, 0x060023C7, 0x060023F7, 0x06002402,
      0x0600240C, 0x060023ED, 0x06002405 };
  }
}
