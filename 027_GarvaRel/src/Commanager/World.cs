namespace GarvaRel.Commanager
{
    // The ready game a wave proved: its manager, research manager and the save manager it loaded through.
    internal sealed class World
    {
        internal readonly Lifecycle.Wave Wave;
        internal readonly GameManager Manager;
        internal readonly ResearchManager Research;
        private readonly object save;
        internal World(Lifecycle.Wave wave) { Wave = wave; Manager = wave.Manager; Research = wave.Research; save = wave.Save; }
        // The objects are still alive and the manager still loads through the same save manager.
        internal bool Probe()
        {
            return Manager != null && Research != null && save != null &&
                ReferenceEquals(Raw.Get(Manager, "_saveManager"), save);
        }
        // The wave is still the current, unpoisoned one, on the game thread.
        internal bool Pure() { return Lifecycle.Pure(Wave); }
    }
}
