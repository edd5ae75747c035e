using System.Collections.Generic;
namespace Lanrenix.Hacknet {
  internal static class BootstrapPins {
    /// <summary>
    /// Keys are paths relative to the game folder, and values are SHA-256 digests in upper-case hex
    /// without separators, the form the manager builds before comparing with ordinal equality.
    /// Entries under Lanrenix.Hacknet are also the only assemblies the resolve handler will load,
    /// and each must keep the ".dll" suffix to match.
    /// </summary>
    internal static readonly Dictionary<string,string> Files = new Dictionary<string,string>
    {{ "Hacknet.exe","B4D73A532AC56483C386047CDEA0CE5DBCC18C84678F97765C1D196915397570" },{ "FNA.dll","6595A98F64E15523A1A1AD87B8078F92E86C0B1D2F11B6DCC8A3D3D20A5985D6" },{ "Steamworks.NET.dll","15C6BD220DC369C2F67C5D92107F5F7451AA929995E1B11EDA75F959D5B786C5" },{ "CSteamworks.dll","CDDA95F5ABCD39C4A9FA0A27F8D983D77899230ABD8A4715214DB0B2E90B434C" },{ "Lanrenix.Hacknet/0Harmony.dll","1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031" },{ "Lanrenix.Hacknet/Lanrenix.Hacknet.Runtime.dll","04CAE53DB0CB3D3D872B2CFF405F8F311C41FB2F4B83773B424372306183B40D" },{ "Lanrenix.Hacknet/Mono.Cecil.dll","7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6" },{ "Lanrenix.Hacknet/MonoMod.RuntimeDetour.dll","40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C" },{ "Lanrenix.Hacknet/MonoMod.Utils.dll","9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9" },{ "Lanrenix.Hacknet/Newtonsoft.Json.dll","0F89B82C6B76816B17286951BA83201C71B6611F3E75E907552247DFC72034F2" }};
  }
}
