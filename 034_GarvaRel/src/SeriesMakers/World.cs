using Game;

namespace GarvaRel.SeriesMakers;

/// <summary>
/// The running game's roots, as the update hook last saw its manager: the manager, its SaveGames,
/// the loaded header and the GameData instance. Roots records those references when taken.
/// </summary>
internal sealed class World {
 internal GameManager Manager; internal object Saves,Header,Data; internal Capture Roots;
 /// <summary>
 /// Null while no manager was seen or it has no SaveGames. With live the manager must also be a
 /// live Unity object.
 /// </summary>
 internal static World Take(bool live){ var m=Plugin.Manager; if(m==null||(live&&!Raw.Alive(m)))return null; var roots=new Capture(); var saves=roots.Field(m,"<SaveGames>k__BackingField"); if(saves==null)return null; return new World{Manager=m,Saves=saves,Header=roots.Field(saves,"<Current>k__BackingField"),Data=roots.Static(typeof(GameData),"<Instance>k__BackingField"),Roots=roots}; }
 internal bool Same(World other)=>other!=null&&ReferenceEquals(Manager,other.Manager)&&ReferenceEquals(Saves,other.Saves)&&ReferenceEquals(Header,other.Header)&&ReferenceEquals(Data,other.Data);
}
