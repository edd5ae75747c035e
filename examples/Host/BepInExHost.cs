using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GarvaRel.Host
{
    /// <summary>
    /// BepInEx 5 in a Unity game: the Chainloader stand-in adds each [BepInPlugin] to a GameObject
    /// (Awake, OnEnable), the stand-in's player loop runs the frames (Start, Update, LateUpdate), and
    /// shutting down destroys everything (OnDisable, OnDestroy). Exceptions from these messages are
    /// logged by the loop as Unity logs them, and the run goes on.
    /// </summary>
    internal sealed class BepInExHost : IHostKind
    {
        public string Name { get { return "BepInEx 5 plugin"; } }

        public bool Recognizes(Assembly part) { return Chainloader.HasPlugins(part); }

        public void Run(Assembly part, int frames)
        {
            var plugins = Chainloader.LoadFrom(part);
            Program.Say(plugins.Count + " plugin(s) created: " + string.Join(", ", plugins.ConvertAll(p => p.GetType().FullName)));
            RunFrames(frames);
        }

        /// <summary>
        /// Runs before, the frames of the stand-in's player loop, then after; whatever happens, shuts
        /// the loop down. The other Unity-based host kinds run their frames through this too.
        /// </summary>
        internal static void RunFrames(int frames, Action before = null, Action after = null)
        {
            try
            {
                if (before != null) before();
                for (int frame = 1; frame <= frames; frame++)
                {
                    StandInPlayerLoop.RunFrame();
                    Program.Say("frame " + Time.frameCount + " done");
                }
                if (after != null) after();
            }
            finally
            {
                Program.Say("shutting down");
                StandInPlayerLoop.Shutdown();
            }
        }
    }
}
