using System;
using System.Linq;
using System.Reflection;

namespace GarvaRel.Host
{
    /// <summary>
    /// RimWorld: the game constructs each Verse.Mod subclass of a mod's assembly with the mod's
    /// ModContentPack, then runs the queued long events (and what ExecuteWhenFinished deferred), then
    /// frames. Verse is reached by reflection through the part's own reference (the stand-in's
    /// Assembly-CSharp), so Host references no game stand-in.
    /// </summary>
    internal sealed class RimWorldModHost : IHostKind
    {
        public string Name { get { return "RimWorld Verse.Mod"; } }

        static Type Verse(Assembly part, string name)
        {
            AssemblyName game = part.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "Assembly-CSharp");
            return game == null ? null : Assembly.Load(game).GetType(name);
        }

        static Type[] Mods(Assembly part)
        {
            Type mod = Verse(part, "Verse.Mod");
            return mod == null ? new Type[0] : part.GetTypes().Where(t => mod.IsAssignableFrom(t) && !t.IsAbstract).ToArray();
        }

        public bool Recognizes(Assembly part)
        {
            try { return Mods(part).Length > 0; } catch { return false; }
        }

        public void Run(Assembly part, int frames)
        {
            Type pack = Verse(part, "Verse.ModContentPack");
            object content = Activator.CreateInstance(pack, AppDomain.CurrentDomain.BaseDirectory, "garvarel.standin." + part.GetName().Name.ToLowerInvariant(), part.GetName().Name);
            foreach (Type mod in Mods(part))
            {
                Activator.CreateInstance(mod, content);
                Program.Say("mod constructed: " + mod.FullName);
            }
            Verse(part, "Verse.LongEventHandler").GetMethod("RunQueuedStandIn").Invoke(null, null);
            Program.Say("queued long events run");
            BepInExHost.RunFrames(frames);
        }
    }
}
