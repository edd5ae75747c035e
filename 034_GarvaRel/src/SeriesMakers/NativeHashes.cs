namespace GarvaRel.SeriesMakers;

/// <summary>
/// Each row is a two-character prefix, the hex token of a game method, a bar, then the SHA-256 of
/// its IL. The digests of this build's methods are not known here, so there are no rows.
/// </summary>
internal static class NativeHashes {
 internal static readonly string[] Rows=new string[0];
}
