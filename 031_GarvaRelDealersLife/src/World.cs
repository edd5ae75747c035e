using System;

namespace GarvaRel.DealersLife
{
    /// <summary>
    /// The objects of one running game, taken once a load or save sequence has been proven.
    /// </summary>
    internal sealed class World
    {
        internal object Game, Manager, Level, Service, Director, Animator, Behaviour, Dictionary;
        internal int SceneHandle;

        /// <summary>
        /// The animator and behaviour are those the current attempt verified on this director.
        /// Throws when the snapshot is not current at once.
        /// </summary>
        internal static World Take(object game, object manager, object level, object service, object director, bool alive)
        {
            World world = new World { Game = game, Manager = manager, Level = level, Service = service, Director = director };
            world.Dictionary = Raw.Get(Raw.Get(game, "gameStats"), "stats");
            world.SceneHandle = (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            Attempt source = Lifecycle.Source;
            if (source != null && ReferenceEquals(source.Director, director)) { world.Animator = source.Animator; world.Behaviour = source.Behaviour; }
            if (!world.Current(alive)) throw new InvalidOperationException("Source not current.");
            return world;
        }

        /// <summary>
        /// The game's own roots still hold these objects, in the same active scene. With alive the
        /// director, animator, behaviour and level must not be destroyed either.
        /// </summary>
        internal bool Current(bool alive)
        {
            if (Game == null || Manager == null || Level == null || Service == null || Director == null || Dictionary == null) return false;
            if (!ReferenceEquals(Raw.Get(Manager, "game"), Game) || !ReferenceEquals(Raw.Get(Raw.Get(Game, "gameStats"), "stats"), Dictionary) ||
                !ReferenceEquals(Raw.Static("MainGameDirector", "instance"), Director) || !ReferenceEquals(Raw.Static("GameServicesManager", "_service"), Service) ||
                (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle != SceneHandle) return false;
            return !alive || (Raw.Alive(Director) && Raw.Alive(Animator) && Raw.Alive(Behaviour) && Raw.Alive(Level));
        }
    }
}
