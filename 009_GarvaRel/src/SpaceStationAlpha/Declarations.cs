namespace GarvaRel.SpaceStationAlpha {
 /// <summary>
 /// The declared game methods that Bindings binds by MethodDef row: assembly, type, key, shape hash,
 /// row, per-instruction IL offsets, MVID, signature and EH text. The game build's values are not
 /// pinned here, so Hooks.Install and Stores.Install find no bound method and startup refuses.
 /// </summary>
 internal static class Declarations {
  internal static readonly BoundMethod[] Methods=new BoundMethod[0];
 }
}
