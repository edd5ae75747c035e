// Stand-in for the members BepInEx's HarmonyX has over Lib.Harmony and the parts call: plain, for
// running the parts outside the game. C# 14 extension members; each hands on to Lib.Harmony.
using System;
using System.Collections.ObjectModel;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        private static readonly ReadOnlyCollection<Patch> s_NoPatches = new ReadOnlyCollection<Patch>(Array.Empty<Patch>());

        extension(Harmony harmony)
        {
            /// <summary>Removes every patch this instance's Id owns: Lib.Harmony's UnpatchAll(Id).</summary>
            public void UnpatchSelf() { harmony.UnpatchAll(harmony.Id); }

            /// <summary>
            /// HarmonyX's six-argument Patch. Lib.Harmony has no IL manipulators, so a non-null one is
            /// refused; otherwise it is Lib.Harmony's five-argument Patch.
            /// </summary>
            public MethodInfo Patch(MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
            {
                if (ilmanipulator != null)
                    throw new NotSupportedException("The HarmonyX stand-in has no IL manipulators (Lib.Harmony keeps none); cannot apply " + ilmanipulator.method + ".");
                return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
            }
        }

        extension(Patches patches)
        {
            /// <summary>HarmonyX's IL-manipulator list: always empty, since Lib.Harmony keeps none.</summary>
            public ReadOnlyCollection<Patch> ILManipulators { get { return s_NoPatches; } }
        }
    }
}
