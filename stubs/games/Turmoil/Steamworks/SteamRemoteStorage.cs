// Stand-in for Facepunch.Steamworks' Steamworks.SteamRemoteStorage: part 040 names only the type.
namespace Steamworks
{
    public static class SteamRemoteStorage { }
}
