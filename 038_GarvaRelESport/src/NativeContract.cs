using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.ESport
{
    /// <summary>
    /// The game: the one loaded Assembly-CSharp, in which each hooked method token is resolved.
    /// Allowed names the patches this plugin may put on each target; Clean and
    /// Intact check that nothing else patches them.
    /// </summary>
    internal static class NativeContract
    {
        internal const string Id = "lanrenix.esport.singleplayer";
        internal static Assembly Game;
        internal static bool Verified;
        internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();

        internal static Type Type(string name) { return Game.GetType(name, true); }

        internal static MethodBase Method(int token)
        {
            if (!Verified) throw new InvalidOperationException("Unbound native method " + token.ToString("X8") + ".");
            return Game.ManifestModule.ResolveMethod(token);
        }

        internal static void Verify()
        {
            Verified = false; Game = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "Assembly-CSharp") { if (Game != null) throw new InvalidOperationException("Duplicate game assembly."); Game = a; }
            if (Game == null) throw new InvalidOperationException("Native game metadata absent.");
            Verified = true;
        }

        /// <summary>
        /// No patches at all, or exactly the Allowed ones of this plugin: one per set slot (prefix,
        /// postfix, transpiler, finalizer), none where the slot is null, and no IL manipulator.
        /// </summary>
        internal static bool Clean(MethodBase target)
        {
            Patches p = Harmony.GetPatchInfo(target);
            if (p == null) return true;
            MethodInfo[] own;
            Allowed.TryGetValue(target, out own);
            if (p.ILManipulators.Count != 0) return false;
            return Own(p.Prefixes, own, 0) && Own(p.Postfixes, own, 1) && Own(p.Transpilers, own, 2) && Own(p.Finalizers, own, 3);
        }

        private static bool Own(IList<Patch> patches, MethodInfo[] own, int slot)
        {
            if (patches.Count == 0) return true;
            return own != null && own[slot] != null && patches.Count == 1 && patches[0].owner == Id && patches[0].PatchMethod == own[slot];
        }

        /// <summary>
        /// Every target this plugin patched still carries exactly its own patches.
        /// </summary>
        internal static bool Intact()
        {
            if (!Verified || Allowed.Count == 0) return false;
            foreach (MethodBase m in Allowed.Keys) if (!Clean(m) || Harmony.GetPatchInfo(m) == null) return false;
            return true;
        }
    }
}
