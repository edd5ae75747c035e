// Stand-in for Big Ambitions' mod API (BAModAPI) and its loader's list of active mods: plain, only what
// part 023 names. The context's logger writes to the console; the list holds what MarkActive added.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BAModAPI
{
    /// <summary>Marks the mod class the game creates when a city has loaded.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModEntryOnCityLoad : Attribute
    {
    }

    public abstract class ModBigAmbitionsBase
    {
        public abstract Task OnLoadAsync(ModContext context);

        public abstract Task OnUnloadAsync();
    }

    public sealed class ModContext
    {
        public ModContext(string modId) { ModId = modId; Logger = new ModLogger(modId); }

        public string ModId { get; }

        public ModLogger Logger { get; }
    }

    public sealed class ModLogger
    {
        private readonly string source;

        public ModLogger(string source) { this.source = source; }

        public void Info(string message) { Console.Out.WriteLine("[Info   : " + source + "] " + message); }
    }
}

namespace BigAmbitions.ModsInternal
{
    public static class ModLifecycleLoader
    {
        private static readonly List<ValueTuple<string, string>> active = new List<ValueTuple<string, string>>();

        public static void MarkActive(string id, string name) { active.Add((id, name)); }

        public static List<ValueTuple<string, string>> GetActiveMods() { return new List<ValueTuple<string, string>>(active); }
    }
}
