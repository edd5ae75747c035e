namespace GarvaRel.DealersLife
{
    /// <summary>
    /// Loader and library files of this install, as "path relative to the game root|SHA-256". The
    /// hashes of this install's BepInEx files are not known here, so there are no rows.
    /// </summary>
    internal static class NativeLibraries
    {
        internal static readonly string[] Rows = new string[0];
    }
}
