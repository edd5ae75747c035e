namespace Lanrenix.GameAccess;

/// <summary>One file of a signed package manifest: its safe relative path, size and lowercase SHA-256.</summary>
public sealed record GamePackageFile(string Path, long Size, string Sha256);
