namespace GarvaRel.OilEnterprise
{
    static class Declarations
    {
        /// <summary>
        /// One row per game method the plugin patches or calls by row id (IndustryModel 707, 600, 936
        /// and the NativeHooks routes; Assembly-CSharp 632 and the routes; firstpass 1354, 1355 and
        /// the routes), each with its module MVID, signature, EH layout, IL-shape SHA-256 and
        /// instruction offsets. Those are pinned to one build of the game and none are known here,
        /// so the table is empty: Bindings.Initialize binds nothing and every Bindings.Get fails.
        /// </summary>
        internal static readonly BoundMethod[] Methods = new BoundMethod[0];
    }
}
