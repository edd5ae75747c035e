using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Godot;
using HarmonyLib;

namespace GarvaRel.Host
{
    /// <summary>
    /// A Godot .NET game's mod loader (Slay the Spire 2): for each class marked [ModInitializer("Name")]
    /// it calls that static method once. The engine is not here, so the host stands in for its main loop:
    /// Engine.GetMainLoop() answers a SceneTree the host made, the handlers added to its ProcessFrame
    /// signal are kept, and each frame raises them. Shutting down is the process's exit (ProcessExit).
    /// </summary>
    internal sealed class GodotHost : IHostKind
    {
        static SceneTree mainLoop;
        static Action processFrame;

        public string Name { get { return "Godot mod initializer"; } }

        public bool Recognizes(Assembly part) { return Initializers(part).Any(); }

        static (Type Type, string Method)[] Initializers(Assembly part)
        {
            Type[] types;
            try { types = part.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.SelectMany(t => t.GetCustomAttributesData()
                .Where(a => a.AttributeType.Name == "ModInitializerAttribute" && a.ConstructorArguments.Count == 1)
                .Select(a => (t, (string)a.ConstructorArguments[0].Value))).ToArray();
        }

        public void Run(Assembly part, int frames)
        {
            StandInMainLoop();
            foreach (var (type, method) in Initializers(part))
            {
                Program.Say("calling " + type.FullName + "." + method + "()");
                try { type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes).Invoke(null, null); }
                catch (TargetInvocationException e) { Program.Say("the initializer threw " + e.InnerException); }
            }
            int handlers = processFrame == null ? 0 : processFrame.GetInvocationList().Length;
            Program.Say(handlers + " ProcessFrame handler(s) subscribed");
            for (int frame = 1; frame <= frames; frame++)
            {
                try { processFrame?.Invoke(); }
                catch (Exception e) { Program.Say("ProcessFrame threw " + e); }
                Program.Say("frame " + frame + " done");
            }
            Program.Say("shutting down (process exit)");
        }

        /// <summary>A SceneTree made without its engine object, and Engine.GetMainLoop and SceneTree.ProcessFrame redirected to it.</summary>
        static void StandInMainLoop()
        {
            mainLoop = (SceneTree)RuntimeHelpers.GetUninitializedObject(typeof(SceneTree));
            var harmony = new Harmony("garvarel.host.godot");
            harmony.Patch(AccessTools.Method(typeof(Engine), nameof(Engine.GetMainLoop)), new HarmonyMethod(typeof(GodotHost), nameof(GetMainLoop)));
            harmony.Patch(AccessTools.Method(typeof(SceneTree), "add_ProcessFrame"), new HarmonyMethod(typeof(GodotHost), nameof(AddProcessFrame)));
            harmony.Patch(AccessTools.Method(typeof(SceneTree), "remove_ProcessFrame"), new HarmonyMethod(typeof(GodotHost), nameof(RemoveProcessFrame)));
        }

        static bool GetMainLoop(ref MainLoop __result) { __result = mainLoop; return false; }

        static bool AddProcessFrame(SceneTree __instance, Action value) { if (__instance != mainLoop) return true; processFrame += value; return false; }

        static bool RemoveProcessFrame(SceneTree __instance, Action value) { if (__instance != mainLoop) return true; processFrame -= value; return false; }
    }
}
