/*
 * Holds a fixed table of relative file paths, each paired with a 64-digit uppercase hexadecimal
 * digest in one pipe-separated string per row; nothing in this file reads or checks the table.
 */
namespace GarvaRel.Modules.Grave;

static class NativeFiles
{
    /// <summary>
    /// Each row holds exactly one pipe, with the relative path before it and the digest after it.
    /// Paths use forward slashes even for nested folders, and some contain spaces. A path
    /// containing a pipe would break any reader that splits rows on that character.
    /// </summary>
    internal static readonly string[] Rows =
    [
        "Graveyard Keeper.exe|68A731A6414AF2EB223A865337CBB7FD4E612838D4005818A632896BCB041FE4",
        "UnityPlayer.dll|7CEC96DDD226F58C1D13EACCBA7C9581B0A4D0F91DFB819DE14501644C597006",
        "Graveyard Keeper_Data/globalgamemanagers|F10CB4858B7F694964F0FA0606C947A7FF2899B4992C074D32F1546742974B85",
        "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll|2D94D744CFBCE3420370C2E16FEAFC3FD2EE4805722B842AA594513693608965",
        "Graveyard Keeper_Data/Managed/Assembly-CSharp-firstpass.dll|9DC6DEF3B7715DD27EEB168DDC0AF47E31C6F38D3FBEE24BF592899392026498",
        "Graveyard Keeper_Data/Managed/Assembly-CSharp.dll|E72E4270E4B88DD0A87CA23C9CF1750AEC4C4A0FEDB40B6D2DAE7902FC9C7FD8",
        "Graveyard Keeper_Data/Managed/com.unity.multiplayer-hlapi.Runtime.dll|E2BB38C07D64E615F54A4E8BA66744AE5D2BBDEC01E3C3ED19FD111288D2A1FE",
        "Graveyard Keeper_Data/Managed/mscorlib.dll|A3118A7DB8073014A66CDA8076882473E21DC7AED711DD3EFC8AD193BB6B9A0B",
        "Graveyard Keeper_Data/Managed/netstandard.dll|FADA723DE68ECA78DC6E4279EBF1C886810DCD7B4A970290CB7AC068EF04B766",
        "Graveyard Keeper_Data/Managed/Newtonsoft.Json.dll|759ACCAA5FB7BDDB54A2CEAB92A3D8AB50750333EC73B62605AEA6165D1CA6DD",
        "Graveyard Keeper_Data/Managed/System.Core.dll|D982F54622EDC2ED4637FE547B70907F589A2AE4DE4B6D604C54EE35F97DCA03",
        "Graveyard Keeper_Data/Managed/System.dll|49D2F95DBAB6F851D620E96475D8443C904259516EDA4BD5D3A77055C0BF96F3",
        "Graveyard Keeper_Data/Managed/UnityEngine.AnimationModule.dll|53D55909CC8F8C82ABEA29AB107B3B8E970975ED951E1EC2791D085AEBABD560",
        "Graveyard Keeper_Data/Managed/UnityEngine.CoreModule.dll|F9E9D9D92998AA326C9469EBDF66CC77A415BBB09F2C7A4C3622991A2EA5F308",
        "Graveyard Keeper_Data/Managed/UnityEngine.dll|C0BC973F065CA709EB7BD22B2A317815A76262194458A69A6A73A5438A067535",
        "Graveyard Keeper_Data/Managed/UnityEngine.Physics2DModule.dll|2E3B65DEE1A1B6BC80FFFAB9C477F5E55D3F5FED9FF5CB1FE5BE8A422F5FDB59",
        "Graveyard Keeper_Data/Managed/UnityEngine.UNETModule.dll|23198E32EEE51C27EA26FE1D8782EDD3E6ABA7A4971C3244CA3247C43213376D",
    ];
}
