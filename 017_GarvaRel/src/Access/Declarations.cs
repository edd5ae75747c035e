namespace GarvaRel.Villagers
{
    static class Declarations
    {
        /// <summary>
        /// One row per Assembly-CSharp method the plugin calls or patches (4248, 4249, the NativeHooks
        /// routes and the ResidentEffects hooks), each with its module MVID, signature, EH layout,
        /// IL-shape SHA-256 and instruction offsets. Those are pinned to one build of the game and
        /// none are known here, so the table is empty: Bindings.Initialize binds nothing and every
        /// Bindings.Get of a method id fails.
        /// </summary>
        internal static readonly BoundMethod[] Methods = new BoundMethod[0];
    }
}
