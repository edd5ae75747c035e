using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarvaRel.Host
{
    /// <summary>
    /// ScriptHookRDR2's .NET script host: it constructs each public RDR2.Script class of a script assembly
    /// (a constructor that throws keeps that script from loading), raises Tick once per game frame and
    /// Aborted when the scripts are unloaded. The stand-in's events are raised through their delegates,
    /// found by reflection, so the host needs no reference to the stand-in.
    /// </summary>
    internal sealed class Rdr2ScriptHost : IHostKind
    {
        public string Name { get { return "RDR2 .NET script"; } }

        public bool Recognizes(Assembly part) { return Scripts(part).Any(); }

        static Type[] Scripts(Assembly part)
        {
            Type[] types;
            try { types = part.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsPublic && !t.IsAbstract && ScriptBase(t) != null).ToArray();
        }

        static Type ScriptBase(Type type)
        {
            for (Type b = type.BaseType; b != null; b = b.BaseType) if (b.FullName == "RDR2.Script") return b;
            return null;
        }

        static void Raise(object script, string name)
        {
            var handler = (EventHandler)ScriptBase(script.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(script);
            handler?.Invoke(script, EventArgs.Empty);
        }

        public void Run(Assembly part, int frames)
        {
            var running = new List<object>();
            foreach (Type type in Scripts(part))
            {
                Program.Say("constructing " + type.FullName);
                try { running.Add(Activator.CreateInstance(type)); }
                catch (TargetInvocationException e) { Program.Say("the script's constructor threw, the script is not loaded: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
            }
            Program.Say(running.Count + " script(s) running");
            for (int frame = 1; frame <= frames; frame++)
            {
                foreach (object script in running)
                {
                    try { Raise(script, "Tick"); }
                    catch (Exception e) { Program.Say("Tick threw " + e); }
                }
                Program.Say("frame " + frame + " done");
            }
            Program.Say("shutting down (Aborted)");
            foreach (object script in running)
            {
                try { Raise(script, "Aborted"); }
                catch (Exception e) { Program.Say("Aborted threw " + e); }
            }
        }
    }
}
