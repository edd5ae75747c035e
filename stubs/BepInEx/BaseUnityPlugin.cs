// Stand-in for BepInEx 5's BepInEx.BaseUnityPlugin: plain, for running the parts outside the game.
// The constructor reads the class's [BepInPlugin]: Logger is a ManualLogSource named by its Name,
// and Info is the PluginInfo that Chainloader.LoadFrom registered under its GUID (null for a plugin
// made without the Chainloader).
using System;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin), inherit: false);
            if (metadata == null) throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            PluginInfo info;
            if (metadata.GUID != null && Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info)) Info = info;
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }
    }
}
