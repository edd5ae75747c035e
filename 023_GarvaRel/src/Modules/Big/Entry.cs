/*
 * Mod entry point run on city load: it creates a GameObject kept across scene loads, attaches and
 * initializes a Plugin with the mod id, and logs a startup line. On unload it shuts the plugin
 * down, destroys the object and clears both references.
 */
using System.Threading.Tasks;
using BAModAPI;
using UnityEngine;

namespace GarvaRel.Modules.Big
{
    [ModEntryOnCityLoad]
    public sealed class Entry : ModBigAmbitionsBase
    {
        /// <summary>
        /// Both fields stay null until load and are reset to null on unload.
        /// </summary>
        GameObject owned; Plugin plugin;
        public override Task OnLoadAsync(ModContext context)
        {
            owned = new GameObject("Lanrenix Big Ambitions singleplayer");
            // Keeps the plugin object alive across scene changes until unload destroys it.
            Object.DontDestroyOnLoad(owned);
            plugin = owned.AddComponent<Plugin>();
            plugin.Initialize(context.ModId);
            context.Logger.Info("Lanrenix experimental 0.5.6; built for Steam 25482473. No startup writes.");
            return Task.CompletedTask;
        }
        public override Task OnUnloadAsync()
        {
            // The null checks let unload run safely even if load never completed, and clearing the
            // fields makes a second unload do nothing.
            plugin?.Shutdown();
            if (owned != null) Object.Destroy(owned);
            plugin=null; owned=null; return Task.CompletedTask;
        }
    }
}
