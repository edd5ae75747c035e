namespace GarvaRel.Modules.Airborne {
 /// <summary>
 /// Rows "path under the game folder|SHA-256" of the loader libraries (BepInEx/core) this install
 /// runs with. They are not pinned here, so the table has no rows.
 /// </summary>
 internal static class NativeLibraries { internal static readonly string[] Rows = new string[0]; }
 /// <summary>
 /// Rows "hex token|type|signature|hex IL|operand map|shape" (type, signature, operand map and shape
 /// base64) binding the game methods NativeHooks and Research name. The IL identities of this game's
 /// build are not known here, so the table has no rows and NativeHooks.Install finds no method.
 /// </summary>
 internal static class NativeBindings { internal static readonly string[] Rows = new string[0]; }
}
