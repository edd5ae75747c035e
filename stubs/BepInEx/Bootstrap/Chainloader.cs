// Stand-in for BepInEx 5's BepInEx.Bootstrap.Chainloader: plain, for running the parts outside the game.
// LoadFrom(Assembly) (the stand-in's own entry; BepInEx scans its plugins folder instead) does what
// the Chainloader does for each plugin: registers its PluginInfo under the GUID, then adds the plugin
// as a component of the "BepInEx_Manager" GameObject, which sends Awake and OnEnable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_Log = new ManualLogSource("BepInEx");
        private static GameObject s_ManagerObject;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates every [BepInPlugin] BaseUnityPlugin type of the assembly, in GUID order, and returns
        /// the ones created. A [BepInProcess] filter is logged but not applied: the stand-in has no game
        /// process to match. A plugin whose GUID is already loaded, or whose creation fails, is logged
        /// and skipped.
        /// </summary>
        public static List<BaseUnityPlugin> LoadFrom(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            var created = new List<BaseUnityPlugin>();
            var plugins = PluginTypes(assembly)
                .Select(t => new { Type = t, Metadata = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin), inherit: false) })
                .OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)
                .ToList();
            foreach (var plugin in plugins)
            {
                BepInPlugin metadata = plugin.Metadata;
                if (string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                {
                    s_Log.LogWarning("Skipping " + plugin.Type.FullName + ": its BepInPlugin has no GUID or no valid version.");
                    continue;
                }
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    s_Log.LogWarning("Skipping " + plugin.Type.FullName + ": a plugin with GUID " + metadata.GUID + " is already loaded.");
                    continue;
                }
                string[] processes = Attribute.GetCustomAttributes(plugin.Type, typeof(BepInProcess), inherit: false)
                    .Cast<BepInProcess>().Select(p => p.ProcessName).ToArray();
                if (processes.Length > 0)
                    s_Log.LogInfo("Process filter [" + string.Join(", ", processes) + "] of " + metadata.GUID + " not applied (stand-in, no game process).");
                var info = new PluginInfo(metadata, assembly.Location);
                PluginInfos[metadata.GUID] = info;
                s_Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                if (s_ManagerObject == null) s_ManagerObject = new GameObject("BepInEx_Manager");
                BaseUnityPlugin instance = (BaseUnityPlugin)s_ManagerObject.AddComponent(plugin.Type);
                if (instance == null)
                {
                    PluginInfos.Remove(metadata.GUID);
                    s_Log.LogError("Could not create " + plugin.Type.FullName + "; its plugin is unloaded.");
                    continue;
                }
                info.Instance = instance;
                created.Add(instance);
            }
            return created;
        }

        /// <summary>True if the assembly holds a type LoadFrom would create.</summary>
        public static bool HasPlugins(Assembly assembly) { return PluginTypes(assembly).Any(); }

        static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && Attribute.IsDefined(t, typeof(BepInPlugin), inherit: false));
        }
    }
}
