namespace GarvaRel.OldWorld
{
    /// <summary>
    /// Rows "assembly|hex token|type|signature|hex IL|operand map|shape" (type, signature, operand map
    /// and shape base64) for every game method the plugin binds, read by NativeIdentity.Bind. The IL
    /// and operand identities of this game's build are not known here, so the table has no rows.
    /// </summary>
    static class NativeBindings
    {
        internal static readonly string[] Rows = new string[0];
    }
}
