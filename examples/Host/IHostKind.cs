using System.Reflection;

namespace GarvaRel.Host
{
    /// <summary>
    /// One kind of host (BepInEx, and later RimWorld's Verse.Mod, Godot's [ModInitializer], the RDR2
    /// script host, an AppDomainManager, a city-load mod entry). Program asks each kind in turn whether
    /// it recognizes the part's assembly and lets the first that does run it.
    /// </summary>
    internal interface IHostKind
    {
        string Name { get; }

        /// <summary>True if the assembly holds the start this host calls.</summary>
        bool Recognizes(Assembly part);

        /// <summary>Creates the start as the host does, runs the frames (or ticks), then shuts it down.</summary>
        void Run(Assembly part, int frames);
    }
}
