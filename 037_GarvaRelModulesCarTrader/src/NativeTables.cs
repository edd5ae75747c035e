namespace GarvaRel.Modules.CarTrader
{
    /// <summary>
    /// Startup libraries under the game root, "path|uppercase SHA-256" as in NativeFiles. Pinned for
    /// the supported install and not known here, so there are none.
    /// </summary>
    internal static class NativeLibraries
    {
        internal static readonly string[] Rows = new string[0];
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
