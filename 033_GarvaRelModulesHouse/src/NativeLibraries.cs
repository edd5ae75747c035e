namespace GarvaRel.Modules.House {
 /// <summary>
 /// Each row is a file under BepInEx/core, a '|', then its SHA-256 as 64 uppercase hex digits. The
 /// hashes of this install's loader files are not known here, so there are no rows.
 /// </summary>
 internal static class NativeLibraries { internal static readonly string[] Rows = new string[0]; }
}
