using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// Records the towns whose hooked methods (TownHashes) ran in the admitted level; a lifecycle
    /// step that starts or ends a level forgets them.
    /// </summary>
    internal static class TownLifecycle
    {
        private static readonly HashSet<object> towns=new HashSet<object>();
        internal static void External(Kind kind)
        {
            if(kind==Kind.Source||kind==Kind.Reset||kind==Kind.Profile||kind==Kind.Exit||kind==Kind.Destroy)towns.Clear();
        }
        internal static void Install(Harmony harmony)
        {
            MethodInfo seen=typeof(TownLifecycle).GetMethod("Seen",BindingFlags.Static|BindingFlags.NonPublic);
            foreach(string row in TownHashes.Rows)
            {
                string[] cells=row.Split('|');
                MethodBase method=NativeContract.Method(cells[0],Convert.ToInt32(cells[1],16));
                if(!NativeContract.Clean(method))throw new InvalidOperationException("Foreign town patch.");
                NativeContract.Patched.Add(method);
                NativeContract.Allowed.Add(method,new[]{null,seen,null,null});
                harmony.Patch(method,null,new HarmonyMethod(seen));
            }
        }
        private static void Seen(object __instance){if(Plugin.OnThread&&Lifecycle.Admitted&&__instance!=null)towns.Add(__instance);}
    }
}
