namespace GarvaRel.Turmoil
{
    /// <summary>
    /// Rows "assembly|hex token|SHA-256 of the method's IL" for the game methods the lifecycle hooks
    /// and transpilers rely on. The IL hashes of this game's build are not known here, so the table
    /// has no rows; the transpilers then refuse their targets.
    /// </summary>
    internal static class NativeHashes
    {
        internal static readonly string[] Rows=new string[0];
    }
    /// <summary>
    /// Rows in NativeHashes' form for the town methods (Verify checks them with NativeHashes). Not
    /// known here: no rows.
    /// </summary>
    internal static class TownHashes
    {
        internal static readonly string[] Rows=new string[0];
    }
}
