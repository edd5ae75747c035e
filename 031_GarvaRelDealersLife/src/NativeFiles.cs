/*
 * Lists game files, relative to the install root, with their expected SHA-256 hashes. VerifyCore
 * splits each row on '|', hashes the file and stops at the first row that is missing or differs.
 */
namespace GarvaRel.DealersLife
{
    internal static class NativeFiles
    {
        /// <summary>
        /// Rows are "path|hash" with forward slashes, which Path.Combine keeps as they are. The
        /// hash is uppercase hex as Hash produces it, so the comparison is exact and
        /// case-sensitive. Rows ending in .dll also require any loaded assembly with that name to
        /// come from this path.
        /// </summary>
        internal static readonly string[] Rows = new string[]
        {
            "Dealer's Life.exe|2B829DA66B530177F661FAD3CBAEC87C03BC17D609A72781959C464601EA2F1B",
            "UnityPlayer.dll|FC749FC75AAF743CF5F666A849A4BB06BCF8F4BF188E1230451F2AC399C8C500",
            "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll|4EA64AA2C09BE86DB7341E5C9001E1266B1CF765A3CECA4D798EFB7B4DCAEC1A",
            "Dealer's Life_Data/Managed/Assembly-CSharp.dll|78923D2611B4227094001A0C09FECE7F0C98F58EBDB1AB3240E321D9F9DA2D7A",
            "Dealer's Life_Data/Managed/mscorlib.dll|6C76E06E6D44CF0F39BF59E6A90770968B70093AD4C1572DFBC5E46E431C5FBF",
            "Dealer's Life_Data/Managed/System.dll|7019D6B6DBFA07CF30F62E7D3CCB969F70CBF001FD72112938FFB535C7F75D81",
            "Dealer's Life_Data/Managed/System.Core.dll|A5E7D47313DA0ECA0B92A901A30498F5E970916FAF63B70B74DD62B09760ED72",
            "Dealer's Life_Data/Managed/netstandard.dll|6AE62E082DC494A2433984177F60CA4DB5FAE69B1F360A8B33754172B310B8C5",
            "Dealer's Life_Data/Managed/UnityEngine.dll|083F6E7F2D65D2ABB4BC2F2C99CCDC80FD2633DA28271FD2E86C30B0E60858C3",
            "Dealer's Life_Data/Managed/UnityEngine.CoreModule.dll|44AD4405922A9C1EBB7AF84C4B2D072A7728ECD26A4CD958B10DE87D81F8746F",
            "Dealer's Life_Data/Managed/Newtonsoft.Json.dll|A56146202232958F46BD6A28B5A7DA166AEA123EE0D646735A46E5C341DFBF1F",
            "Dealer's Life_Data/Managed/AbyteCommons.Runtime.dll|67CF0B08ED8DADBDA5569F893B13F1339A0EF1C78E1CCE2335F09B21432B37B2",
            "Dealer's Life_Data/Managed/UnityEngine.SharedInternalsModule.dll|81C1C46FD787CC3495AE8B2CF18ADBF7EA32B6BE38550B7BECFB96868ACC000C",
            "Dealer's Life_Data/Managed/UnityEngine.AnimationModule.dll|999F9EA931EE7E3AA265D5C5EF3E178DBD4556C7094DBA73EAB33F18E3018B05",
            "Dealer's Life_Data/Managed/com.rlabrecque.steamworks.net.dll|0F83683CFDA960566963CA8D4D510A73C048861F0328F2B4C2A8702692FC0F3E",
            "Dealer's Life_Data/Managed/System.Numerics.dll|AC9224B32355A09F09B706CAB568384F64CF8116825C5911CEF1E13221C61C38",
            "Dealer's Life_Data/Managed/System.Runtime.Serialization.dll|1152EF687DBE39E0CCB6B9A68F6501004415A729072DF29ABAB3BC7C66840217",
        };
    }
}
