/*
 * Checks that an install under a root folder matches a fixed set of files by SHA-256, that this
 * assembly, Newtonsoft.Json and every loaded assembly named like a listed managed or core file
 * were loaded from the expected paths, and that the plugins folder holds no other DLLs. Verify
 * throws InvalidOperationException at the first failed check and returns normally only when all
 * pass; a listed file that is missing makes File.OpenRead throw instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace GarvaRel.OilEnterprise
{
    internal static class NativeFiles
    {
        /// <summary>
        /// Keys are root-relative paths with forward slashes and values uppercase hex SHA-256; the
        /// ordinal comparer makes key casing matter for the ContainsKey lookups in Verify.
        /// </summary>
        internal static readonly Dictionary<string,string> Originals=new Dictionary<string,string>(StringComparer.Ordinal){
            {"oilenterprise.exe","F58F49C6EA967D6777460A53056A2775A7E8F0919EB5A539B2383D5D2BE9EFFE"},
            {"oilenterprise_Data/Managed/Assembly-CSharp.dll","4310CE88DC002E7B73C7A57ED76DA071BD6A6D669D400441C0AF5BCE83D6646B"},
            {"oilenterprise_Data/Managed/IndustryModel.dll","2CE3A338752EC45110E011F67216A7176C9D04919C10717999CCD68718381358"},
            {"oilenterprise_Data/Managed/Assembly-CSharp-firstpass.dll","229F9608A9F7BB7077ED1381DEB4F6648F40A170324BA8FD9BA4FB4ECDA2252D"},
            {"oilenterprise_Data/Managed/UnityEngine.dll","B9E6E09F285234E8492FAF21B883E095A66FDA04DAF7ABB35A099C31E0DA6E51"},
            {"oilenterprise_Data/Managed/UnityEngine.Networking.dll","0A95F7B717017E78A70E45A2E1D3330950CB289612F4B6E476B96C12B775423B"},
            {"oilenterprise_Data/Managed/mscorlib.dll","CD25A2F5C5BDA4BAA40CF07E34856E1F022FDD22C9CE7829C351686EBE7D6DF7"},
            {"oilenterprise_Data/Managed/System.dll","E83252C3BF11E52990180180619BE96E6042A888908D6C50B82D5408AA2DDB0D"},
            {"oilenterprise_Data/Managed/System.Core.dll","6712ECC84EA7A2B03FC9AEA1376EDB74733725382D948B8953C3BBFDF85253AA"},
            {"oilenterprise_Data/Managed/System.Xml.dll","C8A84F5535E9BAD6CEE6F5E155148515BF254DBC2B98683762DFFD6240CA78B1"},
            {"oilenterprise_Data/Mono/mono.dll","C83263840B50D4998F2E0C26B53D45A0316BD38359F45518C78BF710456ED2FE"},
            {"oilenterprise_Data/Plugins/CSteamworks.dll","8161DFD0DBA2427CA7BFE0A9F0C6151CF39EC9D9EA44F82ACB9BE1FF36CF2597"},
            {"oilenterprise_Data/Plugins/steam_api.dll","586EAA7A024EC2DE2AC1D8732E7D5824F3A6EC1467EA0165023F805C06B49925"}
        };
        /// <summary>
        /// Same format as Originals; only the BepInEx/core entries take part in the loaded-location
        /// check, because that check builds core paths only.
        /// </summary>
        internal static readonly Dictionary<string,string> Libraries=new Dictionary<string,string>(StringComparer.Ordinal){
            {"BepInEx/core/0Harmony.dll","1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031"},
            {"BepInEx/core/0Harmony20.dll","C755A5AB2712915A32F9A850D580A8C1B70FF1653BC76600F2767AA8FFCCC663"},
            {"BepInEx/core/BepInEx.dll","8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70"},
            {"BepInEx/core/BepInEx.Harmony.dll","00C8F2AC48593E4D45CE4EB26CE4E68B18113C5C489B38B8BF0850F65830D601"},
            {"BepInEx/core/BepInEx.Preloader.dll","55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F"},
            {"BepInEx/core/HarmonyXInterop.dll","7CE1342D3AFA0334B59A3E38C0AED15E162B9ABE9D46F95F34BE44AF47F3B493"},
            {"BepInEx/core/Mono.Cecil.dll","7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6"},
            {"BepInEx/core/Mono.Cecil.Mdb.dll","5896D1898F616701FFF18F3B2C71E6B844D2390EF9F41E1C5FCCCE8CB27C698E"},
            {"BepInEx/core/Mono.Cecil.Pdb.dll","174DB44A067F58561510AF746F3CAEB032037762C57A31C8D9EE32DB25174984"},
            {"BepInEx/core/Mono.Cecil.Rocks.dll","54AC539FB5DDC8B44C0E9ACD0FCB7324F89D1A072EDF8EBC1B06DD691E3D3927"},
            {"BepInEx/core/MonoMod.RuntimeDetour.dll","40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C"},
            {"BepInEx/core/MonoMod.Utils.dll","9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9"},
            {"BepInEx/plugins/Lanrenix/Newtonsoft.Json.dll","0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2"}
        };
        internal static void Verify(string root) {
            // Each file is hashed whole with a fresh SHA256 and compared case-sensitively with the
            // table value, so the tables must hold uppercase hex.
            foreach(var group in new[]{Originals,Libraries}) foreach(var p in group) using(var sha=SHA256.Create())using(var file=File.OpenRead(Path.Combine(root,p.Key))) if(BitConverter.ToString(sha.ComputeHash(file)).Replace("-","")!=p.Value)throw new InvalidOperationException("File mismatch: "+p.Key);
            string mine=Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/GarvaRel.OilEnterprise.dll"));
            string json=Path.GetFullPath(Path.Combine(root,"BepInEx/plugins/Lanrenix/Newtonsoft.Json.dll"));
            // An empty Location, as for an assembly loaded from bytes, fails SamePath and so fails
            // this check.
            if(!SamePath(typeof(NativeFiles).Assembly.Location,mine)||!SamePath(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location,json)) throw new InvalidOperationException("Loaded module/JSON location mismatch");
            foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                // Maps a loaded assembly's simple name plus ".dll" to where it would sit in the
                // Managed and BepInEx/core folders.
                string name=assembly.GetName().Name+".dll"; string managed="oilenterprise_Data/Managed/"+name; string core="BepInEx/core/"+name;
                // && binds tighter than ||, so either table's mismatch throws; loaded assemblies
                // whose names appear in neither table are not checked.
                if(Originals.ContainsKey(managed)&&!SamePath(assembly.Location,Path.Combine(root,managed))||Libraries.ContainsKey(core)&&!SamePath(assembly.Location,Path.Combine(root,core))) throw new InvalidOperationException("Loaded dependency location mismatch");
            }
            // Searches all subfolders, so any DLL other than this plugin and the JSON library
            // fails, wherever it sits under plugins.
            foreach(var file in Directory.GetFiles(Path.Combine(root,"BepInEx/plugins"),"*.dll",SearchOption.AllDirectories)) { if(!SamePath(file,mine)&&!SamePath(file,json)) throw new InvalidOperationException("Foreign plugin"); }
        }
        /// <summary>
        /// False when a is null or empty; otherwise full paths are compared ignoring case, so paths
        /// differing only in letter case count as equal.
        /// </summary>
        internal static bool SamePath(string a,string b){return !string.IsNullOrEmpty(a)&&string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}
    }
}
