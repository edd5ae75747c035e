using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace GarvaRel.Host
{
    /// <summary>
    /// Big Ambitions' own mod API (023): once a city has loaded, the game creates each class marked
    /// [ModEntryOnCityLoad] and awaits OnLoadAsync with a ModContext, its loader having marked the mod
    /// active (ModLifecycleLoader.MarkActive); its frames run; unloading awaits OnUnloadAsync.
    /// Everything is reached by reflection over the part's references (the mod API stand-in), so the
    /// host references no game stand-in. The mod id (and name) is the part's assembly name.
    /// </summary>
    internal sealed class CityLoadModHost : IHostKind
    {
        public string Name { get { return "Big Ambitions mod API (ModEntryOnCityLoad)"; } }

        public bool Recognizes(Assembly part) { return Entries(part).Any(); }

        public void Run(Assembly part, int frames)
        {
            foreach (Type type in Entries(part))
            {
                object entry = Activator.CreateInstance(type);
                MethodInfo load = type.GetMethod("OnLoadAsync"), unload = type.GetMethod("OnUnloadAsync");
                object context = Activator.CreateInstance(load.GetParameters()[0].ParameterType, part.GetName().Name);
                load.GetParameters()[0].ParameterType.Assembly.GetType("BigAmbitions.ModsInternal.ModLifecycleLoader", true).GetMethod("MarkActive").Invoke(null, new object[] { part.GetName().Name, part.GetName().Name });
                Program.Say(type.FullName + ".OnLoadAsync(context ModId " + part.GetName().Name + ")");
                BepInExHost.RunFrames(frames, () => ((Task)load.Invoke(entry, new[] { context })).GetAwaiter().GetResult(), () =>
                {
                    Program.Say(type.FullName + ".OnUnloadAsync()");
                    ((Task)unload.Invoke(entry, null)).GetAwaiter().GetResult();
                });
            }
        }

        static Type[] Entries(Assembly part)
        {
            Type[] types;
            try { types = part.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttributesData().Any(a => a.AttributeType.Name == "ModEntryOnCityLoad")).ToArray();
        }
    }
}
