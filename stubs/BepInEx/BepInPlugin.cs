// Stand-in for BepInEx 5's BepInEx.BepInPlugin attribute: plain, for running the parts outside the game.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        /// <summary>The version string parsed; null where it does not parse.</summary>
        public Version Version { get; }
    }
}
