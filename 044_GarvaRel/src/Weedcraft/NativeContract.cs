/*
 * Checks at startup that the runtime, the installed game files, selected game and Unity method
 * bodies and every method of this plugin match fixed expectations, then lets later callers
 * re-check that Harmony patches on those methods are still only the allowed ones. Verify must run
 * first: it checks the process and runtime, compares file hashes from NativeFiles, resolves and
 * checks each NativeHashes row, collects the plugin's own methods, and requires every collected
 * method to pass Clean. Surface and Allowed are shared by Verify, Clean and Intact. Intact reports
 * false until Verify has completed without throwing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace GarvaRel.Weedcraft
{
    internal static class NativeContract
    {
        /// <summary>
        /// Every Harmony patch on a checked method must carry this owner id, as tested in Own.
        /// </summary>
        internal const string Id = "lanrenix.weedcraft.campaign";
        /// <summary>
        /// Set only as the last step of Verify, after every check has passed.
        /// </summary>
        internal static bool Verified;
        /// <summary>
        /// Filled by Verify, first with resolved native methods, then with this assembly's methods
        /// and constructors; Intact re-checks this list.
        /// </summary>
        internal static readonly List<MethodBase> Surface = new List<MethodBase>();

        /// <summary>
        /// Each array has four slots: prefix, postfix, transpiler, finalizer; a null slot allows
        /// none of that kind, and a method with no entry may have no patches.
        /// </summary>
        internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();
        internal static Assembly Game => typeof(WOW.WOWManager).Assembly;
        internal static MethodBase Method(int token) => Game.ManifestModule.ResolveMethod(token);
        /// <summary>
        /// BitConverter gives uppercase pairs joined by dashes, so bytes {0x0A, 0xFF} become
        /// "0A-FF" and then "0AFF"; a SHA-256 digest yields 64 hex characters, the form stored in
        /// the rows.
        /// </summary>
        internal static string Hash(byte[] bytes)
        { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        internal static void Verify()
        {
            // IntPtr.Size of 8 means a 64-bit process, and the core library's major version 2
            // identifies the CLR2 runtime.
            if (IntPtr.Size != 8 || typeof(object).Assembly.GetName().Version.Major != 2) throw new InvalidOperationException("Native CLR2/x64 required.");
            // The game assembly sits two folders below the install root, so "../.." reaches it;
            // each row is "relative path|expected hash".
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Game.Location), "../..")); foreach (string row in NativeFiles.Rows)
            { var f = row.Split('|'); string p = Path.Combine(root, f[0]); if (!File.Exists(p) || Hash(File.ReadAllBytes(p)) != f[1]) throw new InvalidOperationException("Native file mismatch: " + f[0]); }
            foreach (string row in NativeHashes.Rows)
            {
                // Columns are assembly file name, hex metadata token such as "0600001A" parsed to
                // 0x0600001A, and for game rows the expected IL hash.
                var p = row.Split('|'); int token = Convert.ToInt32(p[1], 16); MethodBase method = null;
                try
                {
                    // Two Unity types must share one assembly named UnityEngine.CoreModule before
                    // UnityStartupLeaves resolves and checks the token; game rows hash the raw IL
                    // bytes instead.
                    if (p[0] == "UnityEngine.CoreModule.dll") { var a = typeof(UnityEngine.Object).Assembly; if (a != typeof(UnityEngine.DefaultExecutionOrder).Assembly || a.GetName().Name != "UnityEngine.CoreModule") throw new InvalidOperationException("Unity assembly identity changed."); method = UnityStartupLeaves.Resolve(a, token); UnityStartupLeaves.Verify(a, method, token); }
                    else if (p[0] == "Assembly-CSharp.dll") { method = Game.ManifestModule.ResolveMethod(token); var body = method.GetMethodBody(); if (body == null || Hash(body.GetILAsByteArray()) != p[2]) throw new InvalidOperationException(body == null ? "Missing body." : "Raw IL hash changed."); }
                    else throw new InvalidOperationException("Unbound native assembly.");
                    // Reached only after the row's check succeeded.
                    Surface.Add(method);
                } catch (Exception ex) { throw new InvalidOperationException("Native body mismatch: " + p[0] + "/" + p[1] + " target=" + (method == null ? "unresolved" : method.DeclaringType.FullName + "::" + method.Name) + " reason=" + ex.GetType().Name + ": " + ex.Message); }
            }
            // DeclaredOnly keeps inherited methods out; constructor lookup includes static
            // constructors through BindingFlags.Static.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes()) { foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) Surface.Add(method); foreach (ConstructorInfo ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) Surface.Add(ctor); }
            foreach (var method in Surface) if (!Clean(method)) throw new InvalidOperationException("Foreign helper/native patch.");
            Verified = true;
        }
        internal static bool Clean(MethodBase method)
        {
            // No patch info is clean only when no allowance exists; IL manipulators are never
            // accepted.
            var i = Harmony.GetPatchInfo(method); Allowed.TryGetValue(method, out var allowed); if (i == null) return allowed == null; if (i.ILManipulators.Count != 0) return false;
            // Each patch kind must count exactly one where its slot is set and zero otherwise, so
            // {prefix, null, null, null} needs one prefix and nothing else.
            if (allowed != null && (i.Prefixes.Count != (allowed[0] == null ? 0 : 1) || i.Postfixes.Count != (allowed[1] == null ? 0 : 1) || i.Transpilers.Count != (allowed[2] == null ? 0 : 1) || i.Finalizers.Count != (allowed[3] == null ? 0 : 1))) return false;
            foreach (var p in i.Prefixes) if (!Own(p, allowed, 0)) return false;
            foreach (var p in i.Postfixes) if (!Own(p, allowed, 1)) return false;
            foreach (var p in i.Transpilers) if (!Own(p, allowed, 2)) return false;
            foreach (var p in i.Finalizers) if (!Own(p, allowed, 3)) return false;
            return true;
        }
        /// <summary>
        /// A patch counts as allowed only if its owner is Id and it is the exact method in slot k.
        /// </summary>
        static bool Own(Patch p, MethodInfo[] a, int k) => p.owner == Id && a != null && a[k] != null && p.PatchMethod == a[k];
        /// <summary>
        /// Repeats Clean over Surface so patches added after Verify are caught.
        /// </summary>
        internal static bool Intact() { if (!Verified) return false; foreach (var m in Surface) if (!Clean(m)) return false; return true; }
    }
    internal static class NativeFiles
    {
        /// <summary>
        /// Rows use "path relative to install root|uppercase SHA-256 hex", matching Hash output.
        /// </summary>
        internal static readonly string[] Rows = new string[]{
"Mono/EmbedRuntime/mono.dll|C7ADB3C425AB4366D08889E15BE8FDBB8919F6E54C2D2AB62076896CD2E64EF0",
"UnityPlayer.dll|DC8AB3CA325690D4874B1D3D0F89D54A5FD215E3E651A62642FA011AF8BE4020",
"Weedcraft Inc_Data/app.info|CA355AC78E41D9919AC0CA84E0354DB79071F4511FF94C379A2931069900C8FD",
"Weedcraft Inc_Data/boot.config|C194011E34329D24BBCD333ABF2D846DAFB9A48B4B40A55FC79C84297CED409B",
"Weedcraft Inc_Data/globalgamemanagers.assets|18FCF51EDC04931E84223AD61E23ED9D4762172452E75A768F200407533DC74D",
"Weedcraft Inc_Data/globalgamemanagers|7B3C0052A93C50AB1BA8CE1FE56AA57802BF351B511A689E70B8BD583D05D659",
"Weedcraft Inc_Data/level0|F144C26B9C678113263A489FA140B284E3403B3C180B784EDA06F35413FF60AB",
"Weedcraft Inc_Data/level1|3828F82E345C131E6DC66983347A27BD61224B312834F2877E160E105EB3F6A0",
"Weedcraft Inc_Data/level5|A8C205AE6F83993B1DEE790C961EA9C94AB788636FF143F9B927BFFC0962A325",
"Weedcraft Inc_Data/Managed/Assembly-CSharp-firstpass.dll|5C1C123A1D144CA816D814022D6BEDB23506C79C122112A9B7E7B35A469FF3C3",
"Weedcraft Inc_Data/Managed/Assembly-CSharp.dll|16F39E7838E0D3C2F77C023AB7E053A36305464A2B3EC81691E0492A71BFB29B",
"Weedcraft Inc_Data/Managed/mscorlib.dll|DEE1144B1DC5D310DB19A57690282815C15914AAC521E32EF08557F52B10BC08",
"Weedcraft Inc_Data/Managed/System.Core.dll|6F2EF3B48109F4D9E0F932CBC1D6B01054C0D4276DA3BB3BA57B1EF9F73AFA9B",
"Weedcraft Inc_Data/Managed/System.dll|B8517E9E87DB7D45525E5AC82CB4F9DCD77AADB3A8C159D1B1EC0DF3FF388DD6",
"Weedcraft Inc_Data/Managed/UnityEngine.CoreModule.dll|F65BEC39F0D3E75BAC559130775FC7C965BCB3AF03E1B44BC59C004F72F8645F",
"Weedcraft Inc_Data/Managed/UnityEngine.dll|0613DEFCBE1E30BFBA003D1A18E06000D6606FE14958E89752BA4C74CC7DD673",
"Weedcraft Inc_Data/Managed/UnityEngine.UI.dll|6074EDAE7117227C8BD730149D69872417210417CDF0A85E5B135FCCFBA1D2AC",
"Weedcraft Inc_Data/Managed/Unity.TextMeshPro.dll|F699A11651AB51795FABA4939E45957C6EF6CB4CE550BB13DD4B58E36B084577",
"Weedcraft Inc.exe|5FA6FC12BBC8C6416900A058915F5541AD52E9F1C55E373122CCBA098BCFBF9E"};
    }
}
