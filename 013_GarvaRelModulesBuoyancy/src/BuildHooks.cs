using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace GarvaRel.Modules.Buoyancy
{
    /// <summary>
    /// Puts FastBuildTranspiler on the one BuildBuilding method that takes the worker (a Villager)
    /// and calls setBuildTime. Like NativeHooks, it refuses a target that is already patched, and
    /// records its patch in NativeHooks.Plan so that Intact() covers it.
    /// </summary>
    internal static class BuildHooks
    {
        internal static void Install(Harmony h)
        {
            MethodInfo setter=typeof(UnderConstruction).GetMethod("setBuildTime",new[]{typeof(float)});
            MethodBase target=null;
            foreach(MethodInfo m in typeof(BuildBuilding).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly))
            {
                ParameterInfo[] p=m.GetParameters();
                if(p.Length==0||p[0].ParameterType!=typeof(Villager)||m.GetMethodBody()==null)continue;
                if(!PatchProcessor.GetOriginalInstructions(m).Any(x=>FastBuildTranspiler.Matches(x,setter)))continue;
                if(target!=null)throw new InvalidOperationException("Ambiguous build site.");
                target=m;
            }
            if(target==null)throw new InvalidOperationException("Build site absent.");
            MethodBase[] allowed={null,null,typeof(FastBuildTranspiler).GetMethod(nameof(FastBuildTranspiler.Transform)),null,null};
            if(!NativeHooks.Clean(target,allowed,false))throw new InvalidOperationException("Foreign build target patch.");
            NativeHooks.Plan.Add(target,allowed);
            h.Patch(target,null,null,new HarmonyMethod(allowed[2]as MethodInfo),null,null);
        }
    }
}
