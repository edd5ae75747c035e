namespace GarvaRel.Modules.CarTrader
{
    /// <summary>
    /// Startup libraries under the game root, "path|uppercase SHA-256" as in NativeFiles.
    /// </summary>
    internal static class NativeLibraries
    {
        internal static readonly string[] Rows = new string[] { "BepInEx/core/0Harmony.dll|1A21CC03424FC82C3DD1346905D16494536B9595AE4162228D99FB7C285C1031", "BepInEx/core/0Harmony20.dll|C755A5AB2712915A32F9A850D580A8C1B70FF1653BC76600F2767AA8FFCCC663", "BepInEx/core/BepInEx.dll|8255B28902886085C578B9E427D3073C97002DB85176D2090CDEDA90EF14CE70", "BepInEx/core/BepInEx.Harmony.dll|00C8F2AC48593E4D45CE4EB26CE4E68B18113C5C489B38B8BF0850F65830D601", "BepInEx/core/BepInEx.Preloader.dll|55D3895351A9D16B63B6F35F1C01B44AC650979E853D0BD3A442B92A082AF64F", "BepInEx/core/HarmonyXInterop.dll|7CE1342D3AFA0334B59A3E38C0AED15E162B9ABE9D46F95F34BE44AF47F3B493", "BepInEx/core/Mono.Cecil.dll|7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6", "BepInEx/core/Mono.Cecil.Mdb.dll|5896D1898F616701FFF18F3B2C71E6B844D2390EF9F41E1C5FCCCE8CB27C698E", "BepInEx/core/Mono.Cecil.Pdb.dll|174DB44A067F58561510AF746F3CAEB032037762C57A31C8D9EE32DB25174984", "BepInEx/core/Mono.Cecil.Rocks.dll|54AC539FB5DDC8B44C0E9ACD0FCB7324F89D1A072EDF8EBC1B06DD691E3D3927", "BepInEx/core/MonoMod.RuntimeDetour.dll|40E49BB314391CD7BDDC2644F8553EEBA92C194B940836B103DF16955C464E0C", "BepInEx/core/MonoMod.Utils.dll|9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9" };
    }
    /// <summary>
    /// The bound game methods, "hex token|type|signature|IL hex|operand map|locals and EH shape"
    /// (NativeIdentity.Bind). Pinned for the supported game build and not known here, so there are
    /// none: every token lookup then fails and Install refuses.
    /// </summary>
    internal static class NativeBindings
    {
        internal static readonly string[] Rows = new string[0];
    }
}
