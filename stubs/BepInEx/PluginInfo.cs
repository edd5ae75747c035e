// Stand-in for BepInEx 5's BepInEx.PluginInfo: plain, for running the parts outside the game.
// Chainloader.LoadFrom fills it: the plugin's attribute, its file and, once created, the instance.
namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, string location) { Metadata = metadata; Location = location; }

        public BepInPlugin Metadata { get; }

        public string Location { get; }

        public BaseUnityPlugin Instance { get; internal set; }
    }
}
