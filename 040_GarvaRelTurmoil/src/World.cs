using System.Collections.Generic;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// The running level: Root's model and the replay it runs through, with that replay's command
    /// list. Null while Root is gone or not set up.
    /// </summary>
    internal sealed class World
    {
        internal LevelScript Root;
        internal global::Turmoil.Level Level;
        internal global::Turmoil.Replay Replay;
        internal List<object> Commands;
        internal static World Take()
        {
            LevelScript root=Lifecycle.Root;
            if(!Raw.Alive(root)||!root.Initialised||(object)root.level==null)return null;
            global::Turmoil.Replay replay=Raw.Get(root,"replay") as global::Turmoil.Replay;
            if(replay==null||replay.Commands==null)return null;
            return new World{Root=root,Level=root.level,Replay=replay,Commands=replay.Commands};
        }
        /// <summary>
        /// The same objects: root, level, replay and command list.
        /// </summary>
        internal bool Same(World other)
        {
            return other!=null&&(object)other.Root==(object)Root&&(object)other.Level==(object)Level&&
                (object)other.Replay==(object)Replay&&(object)other.Commands==(object)Commands;
        }
    }
}
